/*
 * Voiced only when a voice file is set and the non-empty history text equals either the whole
 * window text or its new part.
 */
using System;

namespace BunnyEShopAccess;

internal static class DialogueVoicePolicy
{
    internal static bool HasMatchingVoice(string currentText, string newText, string historyText, string voiceFile) =>
        !string.IsNullOrWhiteSpace(voiceFile) &&
        !string.IsNullOrEmpty(historyText) &&
        (string.Equals(historyText, currentText, StringComparison.Ordinal) ||
         string.Equals(historyText, newText, StringComparison.Ordinal));
}
