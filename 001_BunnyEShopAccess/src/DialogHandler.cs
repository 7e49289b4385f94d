/*
 * Polls active dialogue windows and system tips, works out what text is new, and queues
 * announcements. The last text seen in each window is stored by native pointer. A line that grows
 * yields only its appended part, while a replaced line is read whole. The speech policy decides
 * whether a poll may announce and whether each line is read. Voice and speaker lookups shape the
 * wording of each announcement.
 */
using System;
using System.Collections.Generic;
using Il2CppNVLMaker;
using Il2CppInterop.Runtime.InteropTypes;

namespace BunnyEShopAccess;

/// <summary>
/// Vocal speakers are announced only when voice identity matches. Unmatched voice
/// paths, narration, and any direct speaker label are left uninterpreted by design.
/// </summary>
public sealed class DialogHandler
{
    /// <summary>
    /// Without force, Update polls at most every 100 ms; ObserveToggle and Reset clear the deadline
    /// so the next call polls.
    /// </summary>
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(100);
    private readonly GameAccess _gameAccess;
    private readonly DialogueSpeechPolicy _speechPolicy;
    /// <summary>
    /// An empty string marks a window seen blank, so its next text counts as wholly new.
    /// </summary>
    private readonly Dictionary<nint, string> _lastTextByWindow = [];
    private readonly SystemTipSubtitleHandler _systemTips = new();
    private DateTime _nextPollUtc;

    internal DialogHandler(GameAccess gameAccess, DialogueSpeechPolicy speechPolicy)
    {
        _gameAccess = gameAccess;
        _speechPolicy = speechPolicy;
    }

    internal void ObserveToggle() => _nextPollUtc = DateTime.MinValue;

    /// <summary>
    /// Storing a manually read line means the next poll finds no change and does not repeat it.
    /// </summary>
    internal void ObserveManualRead(TextWindowExControl window, string text) =>
        _lastTextByWindow[GameAccess.PointerOf(window)] = text;

    internal void ObserveManualTipRead(TextSpriteControl body, string text) =>
        _systemTips.ObserveManualRead(body, text);

    public void Update(InputManager input, bool force = false)
    {
        if (!force && DateTime.UtcNow < _nextPollUtc) return;
        _nextPollUtc = DateTime.UtcNow.Add(PollInterval);
        // When this is false, text is still stored as a baseline but nothing is queued.
        var includeExisting = _speechPolicy.BeginSnapshot();
        var aliveWindows = new HashSet<nint>();
        var pendingSpeech = new List<(TextWindowExControl Window, string Line, string Announcement)>();
        try
            {
                foreach (var window in _gameAccess.FindAll<TextWindowExControl>())
                {
                    if (!window.gameObject.activeInHierarchy) continue;
                    var windowPointer = GameAccess.PointerOf(window);
                    if (windowPointer == IntPtr.Zero) continue;
                    aliveWindows.Add(windowPointer);
                    // Inner text is preferred over the window's own text.
                    var currentText = TextSanitizer.Clean(window._innertxt?._text ?? window._text);
                    if (string.IsNullOrEmpty(currentText))
                    {
                        _lastTextByWindow[windowPointer] = string.Empty;
                        continue;
                    }

                    _lastTextByWindow.TryGetValue(windowPointer, out var previousText);
                    if (string.Equals(previousText, currentText, StringComparison.Ordinal)) continue;
                    var newText = GetNewText(previousText, currentText);
                    _lastTextByWindow[windowPointer] = currentText;
                    if (!includeExisting || string.IsNullOrEmpty(newText)) continue;
                    var hasVoice = DialogueVoiceHandler.HasVoice(window, currentText, newText);
                    var shouldAnnounce = _speechPolicy.ShouldRead(hasVoice, newText);
                    DebugLogger.Log(LogCategory.Handler, "DialogueSpeech", $"mode={_speechPolicy.Mode};voiced={hasVoice};announce={shouldAnnounce}");
                    if (shouldAnnounce)
                    {
                        pendingSpeech.Add((
                            window,
                            currentText,
                            DialogueSpeakerHandler.Format(window, newText, hasVoice)
                        ));
                    }
                }

                // Windows not seen in this poll lose their stored text, so a reopened window
                // starts fresh.
                RemoveClosedWindows(aliveWindows);
                var tip = _systemTips.Observe(input, includeExisting);
                if (tip.Length > 0 && _speechPolicy.ShouldRead(false, tip))
                    pendingSpeech.Add((null, tip, Loc.Get("dialog_text", tip)));
            }
            catch (Exception exception)
            {
                DebugLogger.Error("读取对话文字失败", exception);
                return;
            }

            // Only the first queued item interrupts speech, so several windows and a tip can all
            // be read in one poll.
            for (var index = 0; index < pendingSpeech.Count; index++)
            {
                var item = pendingSpeech[index];
                if (item.Window != null)
                {
                    SubtitleAdvanceHandler.Say(
                        item.Window,
                        item.Line,
                        item.Announcement,
                        interrupt: index == 0
                    );
                }
                else
                {
                    ScreenReader.Say(item.Announcement, interrupt: index == 0);
                }
            }
    }

    public void Reset()
    {
        _lastTextByWindow.Clear();
        _systemTips.Reset();
        _nextPollUtc = DateTime.MinValue;
    }

    /// <summary>
    /// For example, "Hello" followed by "Hello there" gives "there". A whitespace-only suffix trims
    /// to empty, which Update does not announce.
    /// </summary>
    private static string GetNewText(string previousText, string currentText)
    {
        if (!string.IsNullOrEmpty(previousText) && currentText.StartsWith(previousText, StringComparison.Ordinal))
            return currentText.Substring(previousText.Length).Trim();

        return currentText;
    }

    private void RemoveClosedWindows(HashSet<nint> aliveWindows)
    {
        var remove = new List<nint>();
        foreach (var candidate in _lastTextByWindow.Keys)
        {
            if (!aliveWindows.Contains(candidate)) remove.Add(candidate);
        }

        foreach (var candidate in remove) _lastTextByWindow.Remove(candidate);
    }
}
