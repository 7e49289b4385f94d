/*
 * Sends spoken text to the running screen reader through Tolk, with a tracked subtitle path
 * through NvdaSubtitleSpeech and a query for whether speech has finished. Initialize loads Tolk
 * once with the SAPI fallback disabled and records whether speech is available; while it is not,
 * output calls log the text but return 0 and call nothing native. Each non-blank Say, and every
 * Stop and Shutdown, bumps the _lastOutput counter and invalidates the subtitle controller, so a
 * token from SayTracked or SaySubtitleTracked names the latest utterance only until the next such
 * call. ReadSpeechState asks the subtitle controller about the latest token, then a second native
 * library's speak state. Shutdown clears both flags so Initialize can load again.
 */
using Il2Cpp;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;
using Il2CppNVLMaker;
using MelonLoader;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using Il2CppTMPro;
using Il2CppInterop.Runtime.Runtime;
using HarmonyLib;


namespace BunnyEShopAccess
{
    public static class ScreenReader
    {

        // 导入 Tolk.dll
        [DllImport("Tolk.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Tolk_Load();

        [DllImport("Tolk.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Tolk_TrySAPI([MarshalAs(UnmanagedType.I1)] bool enabled);

        [DllImport("Tolk.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Tolk_Unload();

        [DllImport("Tolk.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Tolk_IsLoaded();

        [DllImport("Tolk.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Tolk_HasSpeech();

        [DllImport("Tolk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Tolk_Output(string text, [MarshalAs(UnmanagedType.I1)] bool interrupt);

        [DllImport("Tolk.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        private static extern bool Tolk_Silence();


        /// <summary>
        /// Returns a pointer to a wide string naming the detected reader; a zero pointer becomes
        /// null through PtrToStringUni, which then matches no name comparison.
        /// </summary>
        [DllImport("Tolk.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr Tolk_DetectScreenReader();

        /// <summary>
        /// This StdCall entry lives in a separate DLL that is bound on first call, so a missing or
        /// mismatched DLL surfaces as an exception caught in ReadSpeechState.
        /// </summary>
        [DllImport("ZDSRAPI.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern int GetSpeakState();

        private static bool _available = false;
        private static bool _initialized = false;
        /// <summary>
        /// Utterance counter; SayCore returns its new value as the token, and Stop and Shutdown
        /// advance it so any outstanding token becomes stale.
        /// </summary>
        private static long _lastOutput;
        private static readonly NvdaSubtitleSpeech NvdaSubtitles =
            new NvdaSubtitleSpeech(new NativeNvdaController(), null);

        internal static long LastOutput => _lastOutput;

        /// <summary>
        /// Order of decisions: Failed when unavailable; the subtitle controller's answer for the
        /// latest token unless it is Unsupported; otherwise the second library, where 3 maps to
        /// Busy, 4 to Idle, and anything else or an exception to Failed.
        /// </summary>
        internal static SubtitleSpeechPolicy.State ReadSpeechState()
        {
            if (!_available) return SubtitleSpeechPolicy.State.Failed;

            var native = NvdaSubtitles.ReadState(_lastOutput);
            if (native != SubtitleSpeechPolicy.State.Unsupported)
                return native;

            try
            {
                // A different reader gives Unsupported rather than Failed, so callers can tell
                // "cannot ask" from "asking failed".
                if (Marshal.PtrToStringUni(Tolk_DetectScreenReader()) != "ZDSR")
                    return SubtitleSpeechPolicy.State.Unsupported;

                var state = GetSpeakState();
                if (state == 3) return SubtitleSpeechPolicy.State.Busy;
                if (state == 4) return SubtitleSpeechPolicy.State.Idle;
                DebugLogger.Warning($"Screen-reader completion query failed: {state}.");
            }
            catch (Exception ex)
            {
                DebugLogger.Error("Screen-reader completion query failed", ex);
            }
            return SubtitleSpeechPolicy.State.Failed;
        }

        // 检查是否可用
        public static bool IsAvailable => _available;

        public static void Initialize()
        {
            // After one attempt, successful or not, the finally block leaves _initialized true, so
            // trying again needs Shutdown first.
            if (_initialized) return;

            try
            {
                Tolk_TrySAPI(false);
                Tolk_Load();
                // Both must hold: Tolk loaded and the detected reader able to speak.
                _available = Tolk_IsLoaded() && Tolk_HasSpeech();

                if (_available)
                {
                    var screenReaderPtr = Tolk_DetectScreenReader();
                    // A zero pointer or null string is logged as "Unknown".
                    string screenReader = screenReaderPtr == IntPtr.Zero
                        ? "Unknown"
                        : Marshal.PtrToStringUni(screenReaderPtr) ?? "Unknown";
                    MelonLogger.Msg($"检测到屏幕阅读器: {screenReader}");
                }
                else
                {
                    MelonLogger.Warning("Tolk 已加载，但没有检测到可用的语音输出。请先启动屏幕阅读器。");
                }
            }
            catch (DllNotFoundException e)
            {
                _available = false;
                MelonLogger.Error($"缺少 Tolk 或其 x86 依赖: {e.Message}");
            }
            catch (BadImageFormatException e)
            {
                _available = false;
                MelonLogger.Error($"Tolk 或读屏桥接 DLL 的架构不是 x86: {e.Message}");
            }
            catch (Exception e)
            {
                _available = false;
                MelonLogger.Error($"初始化屏幕阅读器失败: {e}");
            }
            finally
            {
                // Set in finally so a failed load is not retried on every call.
                _initialized = true;
            }
        }

        public static void Say(string text, bool interrupt = true)
            => SayTracked(text, interrupt);

        internal static long SayTracked(string text, bool interrupt = true)
            => SayCore(text, interrupt, subtitle: false);

        internal static long SaySubtitleTracked(string text, bool interrupt = true)
            => SayCore(text, interrupt, subtitle: true);

        private static long SayCore(string text, bool interrupt, bool subtitle)
        {
            // Blank or null text returns 0 without advancing the counter, so the previous token
            // stays current.
            if (string.IsNullOrWhiteSpace(text)) return 0;

            text = SpeechTextFormatter.Format(text);
            DebugLogger.LogScreenReader(text);

            // The counter advances even when output is unavailable or later fails; for example, if
            // a call returned token 5, a following failed call moves _lastOutput to 6 and returns
            // 0, and ReadSpeechState now asks about 6.
            long token = ++_lastOutput;
            NvdaSubtitles.Invalidate();
            if (!_available) return 0;

            try
            {
                // Subtitles go to NVDA first. Only when NVDA did not
                // accept this narration do we fall back to Tolk.
                if (subtitle
                    && Marshal.PtrToStringUni(Tolk_DetectScreenReader()) == "NVDA"
                    && NvdaSubtitles.TryStart(token, text, interrupt))
                {
                    // All three conditions must hold: a subtitle request, the detected reader name
                    // equal to the literal, and TryStart accepting the token.
                    return token;
                }

                // A refused output returns 0 although the counter has already moved.
                if (!Tolk_Output(text, interrupt))
                {
                    DebugLogger.Warning("Tolk 拒绝了语音输出请求。");
                    return 0;
                }
                return token;
            }
            catch (Exception e)
            {
                DebugLogger.Error("屏幕阅读器输出失败", e);
                return 0;
            }
        }

        /// <summary>
        /// Non-interrupting output is queued after current speech instead of cutting it off.
        /// </summary>
        public static void SayQueued(string text) => Say(text, interrupt: false);

        public static void Stop()
        {
            // Advanced before the availability check, so tracked speech is treated as superseded
            // even when nothing native is called.
            ++_lastOutput;
            NvdaSubtitles.Invalidate();
            if (!_available) return;

            try
            {
                if (!Tolk_Silence())
                    DebugLogger.Warning("Tolk 未能停止当前语音。");
            }
            catch (Exception e)
            {
                DebugLogger.Error("停止屏幕阅读器语音失败", e);
            }
        }

        public static void Shutdown()
        {
            ++_lastOutput;
            NvdaSubtitles.Invalidate();
            // If Initialize never ran, only the counter and subtitle invalidation take effect.
            if (!_initialized) return;

            try
            {
                Tolk_Unload();
            }
            catch (Exception e)
            {
                DebugLogger.Error("卸载 Tolk 失败", e);
            }
            finally
            {
                // Cleared in finally so a later Initialize reloads Tolk even if unloading threw.
                _available = false;
                _initialized = false;
            }
        }
    }
}
