/*
 * Adds the speaker name only to voiced lines with a name, and only when the text does not already
 * start with that name and a full-width or ASCII colon.
 */
using System;

namespace BunnyEShopAccess;

internal static class DialogueSpeakerFormatter
{
    internal static string Format(string text, bool hasVoice, string displayedName)
    {
        var speaker = TextSanitizer.Clean(displayedName ?? "");
        return !hasVoice || speaker.Length == 0 || text.Length == 0 || text.StartsWith(speaker + "：", StringComparison.Ordinal) || text.StartsWith(speaker + ":", StringComparison.Ordinal)
            ? Loc.Get("dialog_text", text)
            : Loc.Get("dialog_speaker_text", speaker, text);
    }
}
