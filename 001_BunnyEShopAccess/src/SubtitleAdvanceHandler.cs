/*
 * In auto-dialogue mode, keeps text and voice waits from expiring while the screen reader is still
 * on the announced subtitle, or while the voice clip matching the visible line still plays. Say
 * records the spoken window and text and starts the speech policy on the reader's output id.
 * Reading rechecks that output and the window text and queries the reader's state, clearing
 * tracking on any mismatch, unsupported reader or failure. SetNativeMode switches the controller's
 * auto mode and recomputes the current text wait's duration. Toggle announcements made
 * mid-subtitle are deferred through Update until reading ends.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess;

/// <summary>Owns native auto-dialogue advancement and its subtitle-first announcements.</summary>
internal static class SubtitleAdvanceHandler
{
    /// <summary>
    /// Holds the output id of the tracked subtitle and decides, from the reader's state, whether
    /// that subtitle is still being read.
    /// </summary>
    private static readonly SubtitleSpeechPolicy Speech = new();
    /// <summary>
    /// Window and text of the last subtitle given to Say; tracking lasts only while SameText still
    /// matches them.
    /// </summary>
    private static TextWindowExControl? _spokenWindow;
    private static string _spokenText = "";
    private static DialogHandler? _dialog;
    /// <summary>
    /// The wait IsHeld last saw, compared by native pointer so each new wait triggers exactly one
    /// dialogue poll.
    /// </summary>
    private static WaitRequest? _observedWait;
    /// <summary>
    /// The voice channel captured for a visible line, with that line's window and cleaned text;
    /// IsHeld drops it once the channel stops or the text changes.
    /// </summary>
    private static TextWindowExControl? _voiceWindow;
    private static string _voiceText = "";
    private static ChannelEntry? _voice;
    /// <summary>
    /// A toggle announcement key deferred while a subtitle was being read, plus the reader's
    /// LastOutput at that moment, so any later output cancels it.
    /// </summary>
    private static string? _pendingAnnouncement;
    private static long _announcementOutput;
    /// <summary>
    /// Makes the unsupported-reader warning log once per Reset and queues its spoken notice for the
    /// next Update.
    /// </summary>
    private static bool _unsupportedReported;
    private static bool _unsupportedNoticePending;

    /// <summary>
    /// Without this call _dialog stays null and IsHeld skips its immediate dialogue poll.
    /// </summary>
    internal static void Initialize(DialogHandler dialog) => _dialog = dialog;

    /// <summary>
    /// _announcementOutput is left as is because it is only read while a key is pending;
    /// _unsupportedReported is cleared so the warning can fire again.
    /// </summary>
    internal static void Reset()
    {
        Speech.Reset();
        _spokenWindow = null;
        _spokenText = "";
        _observedWait = null;
        _voiceWindow = null;
        _voiceText = "";
        _voice = null;
        _pendingAnnouncement = null;
        _unsupportedReported = false;
        _unsupportedNoticePending = false;
    }

    // Use the post-action subtitle, not the pre-action reading message.
    internal static void Say(TextWindowExControl window, string fullText, string announcement, bool interrupt)
    {
        // The tracked output id ties Speech to this utterance; any later reader output makes
        // Reading treat the subtitle as finished.
        long output = ScreenReader.SaySubtitleTracked(announcement, interrupt);
        _spokenWindow = window;
        _spokenText = fullText;
        Speech.Start(output);
    }

    /// <summary>
    /// Prefers the inner text control when present, and cleans it; SameText compares in this
    /// cleaned form, so the text passed to Say must match it or tracking ends at once.
    /// </summary>
    private static string Text(TextWindowExControl window)
        => TextSanitizer.Clean(window._innertxt?._text ?? window._text);

    /// <summary>
    /// The bare window check is Unity's object test, which is false once the native object is
    /// destroyed.
    /// </summary>
    private static bool SameText(TextWindowExControl? window, string text)
        => window != null && window &&
           window.Visible &&
           window.gameObject.activeInHierarchy &&
           Text(window) == text;

    /// <summary>
    /// Returns true only while the policy says the reader is still on the tracked, still-visible
    /// subtitle. Currency is checked before the reader's state, so a stale subtitle never causes
    /// the unsupported or failed branches.
    /// </summary>
    private static bool Reading(Controller controller)
    {
        bool currentText = SameText(_spokenWindow, _spokenText);
        if (!Speech.IsCurrent(ScreenReader.LastOutput, currentText))
        {
            Speech.Reset();
            return false;
        }

        // Unsupported resets without changing the mode; Failed also turns native mode off and
        // speaks a notice.
        SubtitleSpeechPolicy.State state = ScreenReader.ReadSpeechState();
        if (state == SubtitleSpeechPolicy.State.Unsupported)
        {
            Speech.Reset();
            if (!_unsupportedReported)
            {
                _unsupportedReported = true;
                _unsupportedNoticePending = true;
                DebugLogger.Warning("The active reader cannot report subtitle completion; native playback remains in use.");
            }
            return false;
        }
        if (state == SubtitleSpeechPolicy.State.Failed)
        {
            Speech.Reset();
            // Fail open to the previous native-clock mode without advancing this subtitle.
            SetNativeMode(controller, false);
            _pendingAnnouncement = null;
            ScreenReader.Say(Loc.Get("auto_dialogue_completion_failed"), true);
            return false;
        }

        return Speech.Observe(ScreenReader.LastOutput, currentText, state);
    }

    /// <summary>
    /// While a subtitle is being read, the key is stored instead of spoken so it does not cut the
    /// subtitle off. Otherwise it is spoken at once, except that "enabled" stays silent when the
    /// controller did not actually enter auto mode.
    /// </summary>
    internal static void AnnounceToggle(Controller controller, string key)
    {
        if (Reading(controller))
        {
            _pendingAnnouncement = key;
            _announcementOutput = ScreenReader.LastOutput;
        }
        else
        {
            _pendingAnnouncement = null;
            if (key == "auto_dialogue_enabled" && !controller.IsAutoMode()) return;
            ScreenReader.Say(Loc.Get(key), true);
        }
    }

    internal static void Update(InputManager input)
    {
        if (_unsupportedNoticePending)
        {
            _unsupportedNoticePending = false;
            // Silent toggles must not lose this persistence warning.
            ScreenReader.SayQueued(Loc.Get("auto_dialogue_completion_unsupported"));
        }
        if (_pendingAnnouncement == null) return;
        // The deferred key must still match the controller's real mode; a toggle that was reverted
        // is dropped.
        string expected = input._controller.IsAutoMode() ? "auto_dialogue_enabled" : "auto_dialogue_disabled";
        if (_pendingAnnouncement != expected || input._controller._flagSkipMode ||
            _announcementOutput != ScreenReader.LastOutput || !SameText(_spokenWindow, _spokenText))
        {
            // Never collide with dialogue, a selection read, or another UI announcement after this brief window.
            _pendingAnnouncement = null;
            return;
        }
        // Keep waiting while the subtitle is still being read; the key is spoken on the first
        // frame Reading turns false.
        if (Reading(input._controller)) return;
        string? announcement = _pendingAnnouncement;
        _pendingAnnouncement = null;
        if (announcement != null) ScreenReader.Say(Loc.Get(announcement), true);
    }

    /// <summary>
    /// In auto mode, holds a text or voice wait while the reader is still on the tracked subtitle
    /// or the voice captured for the visible line still plays. A newly seen wait polls the dialogue
    /// at once, so its line is spoken and tracked before the wait can run out.
    /// </summary>
    internal static bool IsHeld(WaitRequest wait, Controller controller)
    {
        // Outside auto mode, in skip mode, or for any wait other than a text-time or sound-stop
        // wait, nothing is ever held.
        if (!controller.IsAutoMode() || controller._flagSkipMode ||
            (wait.TryCast<WaitTextTimeRequest>() == null && wait.TryCast<WaitSoundStopRequest>() == null))
            return false;
        if (GameAccess.PointerOf(_observedWait) != GameAccess.PointerOf(wait))
        {
            _observedWait = wait;
            InputManager? input = controller.GetInput();
            if (_dialog != null && input != null) _dialog.Update(input, true);
        }
        // The captured voice counts only while its line is still on screen.
        if (_voice != null && (_voice.IsStopped || !SameText(_voiceWindow, _voiceText)))
        {
            _voice = null;
            _voiceWindow = null;
        }
        // Reading runs first so a finished subtitle clears its tracking even while voice plays.
        return Reading(controller) || _voice != null;
    }

    /// <summary>
    /// Returns the first listed text window that is alive, visible, active and non-empty. It
    /// returns null when the modal list is missing or non-empty, a popup is showing, or the wait
    /// has no indices.
    /// </summary>
    private static TextWindowExControl? CurrentWindow(Controller controller, WaitTextTimeRequest request)
    {
        // A modal or popup must stay on the current subtitle until explicitly closed.
        InputManager input = controller.GetInput();
        // input?._modals being null also covers a missing input.
        if (input?._modals == null || input._modals.Count > 0 ||
            (controller._popupMgr?.IsShowing() ?? false) || request.indices == null) return null;
        foreach (int index in request.indices)
        {
            var window = controller.GetSprite(index)?.TryCast<TextWindowExControl>();
            if (window != null && window && window.Visible &&
                window.gameObject.activeInHierarchy && Text(window).Length > 0)
            {
                return window;
            }
        }
        return null;
    }

    internal static void SetNativeMode(Controller controller, bool enabled)
    {
        // Reads the wait once, so the enabled and disabled paths both act on the same wait object.
        WaitRequest? waiting = controller._waiter._waiting;
        var textWait = waiting?.TryCast<WaitTextTimeRequest>();
        TextWindowExControl? window = textWait == null ? null : CurrentWindow(controller, textWait);
        InputManager? input = controller.GetInput();
        // A voice wait qualifies only when the modal list exists and is empty and no popup is
        // showing.
        bool autoVoice = waiting?.TryCast<WaitSoundStopRequest>() != null &&
            input?._modals?.Count == 0 &&
            (controller._popupMgr?.IsShowing() ?? false) is false;

        if (!enabled)
        {
            controller.SetAutoMode(false);
            // The exact type-name test excludes subclasses that TryCast would also accept. The
            // duration is recomputed from a fresh text-wait request now that auto mode is off.
            if (window != null && waiting.GetIl2CppType().Name == nameof(WaitTextTimeRequest))
                textWait!.duration = TextManager.CreateTextWaitRequest(controller, 0, false)!.duration;
            _voice = null;
            _voiceWindow = null;
            return;
        }

        if (window == null && !autoVoice)
        {
            // Preserve native voice/page waits that are not subtitle-window waits.
            controller.SetAutoMode(true);
            return;
        }
        // Voice is captured only when a subtitle window exists; a lone voice wait enables auto
        // mode without tracking any channel.
        if (window != null) CaptureCurrentVoice(controller, window);

        // Do not bypass native onclick callbacks; only disable the script-pad wake-up.
        bool previousOnClick = waiting!.onclick;
        waiting.onclick = false;
        // finally restores onclick even if SetAutoMode throws.
        try { controller.SetAutoMode(true); }
        finally { waiting.onclick = previousOnClick; }
        // The pointer check skips the rewrite when the waiter holds a different wait after
        // SetAutoMode.
        if (window != null && waiting.GetIl2CppType().Name == nameof(WaitTextTimeRequest) &&
            GameAccess.PointerOf(controller._waiter._waiting) == GameAccess.PointerOf(waiting))
            textWait!.duration = TextManager.CreateTextWaitRequest(controller, 0, false)!.duration;
    }

    private static void CaptureCurrentVoice(Controller controller, TextWindowExControl window)
    {
        // Track only voice proven to belong to the visible line.
        _voice = null;
        _voiceWindow = null;
        HistoryManager? history = controller.GetHistory();
        if (history == null || history.Count == 0) return;
        var line = history.GetDataAtLine(0);
        string text = Text(window);
        if (!DialogueVoicePolicy.HasMatchingVoice(text, text,
            TextSanitizer.Clean(line.GetContent()), line.voice))
            return;
        var channels = controller.GetSound()?._channels;
        if (channels == null)
        {
            DebugLogger.Warning("Native voice channels unavailable while enabling automatic dialogue.");
            ScreenReader.Say(Loc.Get("subtitle_voice_unavailable"), true);
            return;
        }
        var enumerator = channels.GetEnumerator();
        while (enumerator.MoveNext())
        {
            var channel = enumerator.Current;
            if (channel.FileName == line.voice && !channel.IsStopped)
            {
                _voice = channel;
                _voiceWindow = window;
                _voiceText = text;
                return;
            }
        }
    }
}
