/*
 * Speaks subtitle text through NVDA's controller client on a worker thread and lets the caller
 * poll each subtitle's progress by ticket. TryStart checks that NVDA answers, optionally cancels
 * current speech, records the ticket as Busy and queues Speak. Speak sends the text to braille,
 * then its SSML form to speech, and finally marks the ticket Idle or Failed. _gate guards _ticket
 * and _state, which the caller's thread and the worker share. The worker rechecks the ticket
 * before each step and writes state only while its ticket is still current, so a newer TryStart or
 * Invalidate wins.
 */
using System;

namespace BunnyEShopAccess
{
    internal sealed class NvdaSubtitleSpeech
    {
        private readonly INvdaController _controller;
        /// <summary>
        /// Queues a callback and reports whether it was accepted. The default hands it to the
        /// thread pool, and the constructor accepts another function in its place.
        /// </summary>
        private readonly Func<System.Threading.WaitCallback, bool> _queueWorker;
        /// <summary>
        /// Zero means no subtitle is tracked, and Invalidate resets to it.
        /// </summary>
        private long _ticket;
        private readonly object _gate = new object();
        private SubtitleSpeechPolicy.State _state = SubtitleSpeechPolicy.State.Unsupported;

        internal NvdaSubtitleSpeech(INvdaController controller,
            Func<System.Threading.WaitCallback, bool> queueWorker = null)
        {
            _controller = controller;
            _queueWorker = queueWorker ?? (callback => System.Threading.ThreadPool.QueueUserWorkItem(callback));
        }

        internal bool TryStart(long ticket, string text, bool interrupt)
        {
            try
            {
                // A nonzero result from either call ends with false before the ticket or state
                // change, so ReadState still reports the previous subtitle.
                if (_controller.GetProcessId(out _) != 0) return false;
                if (interrupt && _controller.CancelSpeech() != 0) return false;
            }
            catch (Exception ex)
            {
                DebugLogger.Error("NVDA subtitle completion probe failed", ex);
                return false;
            }
            lock (_gate)
            {
                // Set before queueing, so a ReadState call made right after TryStart returns Busy
                // even if the worker has not run yet.
                _ticket = ticket; _state = SubtitleSpeechPolicy.State.Busy;
            }
            string ssml = ToSsml(text);
            if (!_queueWorker(new System.Threading.WaitCallback(delegate
            {
                Speak(ticket, text, ssml);
            })))
            {
                // Without this the ticket would stay Busy, with no worker ever to finish it.
                Invalidate();
                DebugLogger.Warning("NVDA subtitle worker could not be queued.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Example: after TryStart(5, ...), ReadState(5) gives Busy and ReadState(4) gives
        /// Superseded; after Invalidate, any ticket gives Unsupported.
        /// </summary>
        internal SubtitleSpeechPolicy.State ReadState(long ticket)
        {
            // With no subtitle tracked, the Unsupported set by Invalidate lets the caller ask Tolk.
            lock (_gate) return ticket == _ticket || _ticket == 0 ? _state : SubtitleSpeechPolicy.State.Superseded;
        }

        internal void Invalidate()
        {
            lock (_gate)
            {
                _ticket = 0; _state = SubtitleSpeechPolicy.State.Unsupported;
            }
        }

        private void Speak(long ticket, string text, string ssml)
        {
            // A later TryStart or Invalidate may have replaced the ticket before the worker ran,
            // and then nothing is output.
            lock (_gate) if (_ticket != ticket) return;
            try
            {
                try
                {
                    // A braille failure is only logged, and speech still follows.
                    int brailleResult = _controller.BrailleMessage(text);
                    if (brailleResult != 0)
                        DebugLogger.Warning($"NVDA braille output failed: {brailleResult}.");
                }
                catch (Exception ex)
                {
                    DebugLogger.Error("NVDA braille output failed", ex);
                }
                // Checked again because a newer subtitle may start while the braille call runs,
                // and stale text is then not spoken.
                lock (_gate) if (_ticket != ticket) return;
                int result = _controller.SpeakSsml(ssml);
                // Guarded by the ticket, so an old subtitle that finishes late cannot overwrite
                // the newer subtitle's Busy state.
                lock (_gate)
                    if (_ticket == ticket)
                        _state = result == 0 ? SubtitleSpeechPolicy.State.Idle
                            : SubtitleSpeechPolicy.State.Failed;
                if (result != 0)
                    DebugLogger.Warning($"NVDA subtitle speech did not complete: {result}.");
            }
            catch (Exception ex)
            {
                DebugLogger.Error("NVDA subtitle speech failed", ex);
                lock (_gate) if (_ticket == ticket) _state = SubtitleSpeechPolicy.State.Failed;
            }
        }

        private static string ToSsml(string text)
        {
            // Keeps valid surrogate pairs together and drops characters XML does not allow, such
            // as lone surrogates. The result is then escaped, so "a<b" becomes
            // "<speak>a&lt;b</speak>".
            var speech = new System.Text.StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char value = text[i];
                // A high surrogate with no low surrogate after it fails IsXmlChar and is dropped,
                // so "x" followed by a lone high surrogate becomes "x".
                if (char.IsHighSurrogate(value) && i + 1 < text.Length
                    && char.IsLowSurrogate(text[i + 1]))
                {
                    speech.Append(value); speech.Append(text[++i]);
                }
                else if (System.Xml.XmlConvert.IsXmlChar(value)) speech.Append(value);
            }
            return "<speak>" + System.Security.SecurityElement.Escape(
                speech.ToString()) + "</speak>";
        }
    }

    /// <summary>
    /// Each method forwards to the NVDA controller client library and returns its status code,
    /// which NvdaSubtitleSpeech treats as success only when it is 0.
    /// </summary>
    internal sealed class NativeNvdaController : INvdaController
    {
        [System.Runtime.InteropServices.DllImport("BunnyNvdaControllerClient32.dll",
            EntryPoint = "nvdaController_getProcessId")]
        private static extern int GetProcessIdNative(out uint processId);
        [System.Runtime.InteropServices.DllImport("BunnyNvdaControllerClient32.dll",
            EntryPoint = "nvdaController_cancelSpeech")]
        private static extern int CancelSpeechNative();
        [System.Runtime.InteropServices.DllImport("BunnyNvdaControllerClient32.dll",
            EntryPoint = "nvdaController_brailleMessage",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int BrailleMessageNative(string text);
        [System.Runtime.InteropServices.DllImport("BunnyNvdaControllerClient32.dll",
            EntryPoint = "nvdaController_speakSsml",
            CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SpeakSsmlNative(string ssml, int symbolLevel,
            int priority, bool asynchronous);

        public int GetProcessId(out uint processId)
        { return GetProcessIdNative(out processId); }

        public int CancelSpeech() { return CancelSpeechNative(); }

        public int BrailleMessage(string text)
        { return BrailleMessageNative(text); }

        public int SpeakSsml(string ssml)
        {
            // asynchronous is false, so the call returns after speaking. Speak relies on this to
            // mark the subtitle Idle.
            return SpeakSsmlNative(ssml, -1,
                0, false);
        }
    }
}
