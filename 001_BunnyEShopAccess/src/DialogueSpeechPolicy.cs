/*
 * Holds the speech mode, which each Toggle moves from All to Unvoiced to Off and back to All. In
 * Unvoiced mode, only lines without a recorded voice that contain some character other than
 * whitespace or punctuation are read.
 */
using System;

namespace BunnyEShopAccess;

internal sealed class DialogueSpeechPolicy
{
    private bool _skipNextSnapshot;

    internal SpeechMode Mode { get; private set; }
    internal string AnnouncementKey => Mode switch
    {
        SpeechMode.All => "subtitles_enabled",
        SpeechMode.Unvoiced => "subtitles_partial",
        _ => "subtitles_disabled"
    };

    internal enum SpeechMode { All, Unvoiced, Off }

    internal void Toggle()
    {
        Mode = Mode switch
        {
            SpeechMode.All => SpeechMode.Unvoiced,
            SpeechMode.Unvoiced => SpeechMode.Off,
            _ => SpeechMode.All
        };
        _skipNextSnapshot = true;
    }

    /// <summary>
    /// After a toggle, this returns false once, so text already on screen becomes the baseline
    /// instead of being read.
    /// </summary>
    internal bool BeginSnapshot()
    {
        var result = Mode != SpeechMode.Off && !_skipNextSnapshot;
        _skipNextSnapshot = false;
        return result;
    }

    internal bool ShouldRead(bool hasRecordedVoice, string newText)
    {
        return Mode == SpeechMode.All || (Mode == SpeechMode.Unvoiced && !hasRecordedVoice && HasContent(newText));
    }

    private static bool HasContent(string text)
    {
        foreach (var character in text)
        {
            if (!char.IsWhiteSpace(character) && !char.IsPunctuation(character)) return true;
        }

        return false;
    }
}
