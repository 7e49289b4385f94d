/*
 * Decides voicing from the newest history entry. A missing history manager is logged and spoken on
 * every call and counts as unvoiced.
 */
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

internal static class DialogueVoiceHandler
{
    internal static bool HasVoice(TextWindowExControl window, string currentText, string newText)
    {
        var history = window._controller?.GetHistory();
        if (history == null)
        {
            DebugLogger.Warning("The active dialogue window has no native history manager for voice identity.");
            ScreenReader.Say(Loc.Get("subtitle_voice_unavailable"));
            return false;
        }
        if (history.Count == 0) return false;
        var line = history.GetDataAtLine(0);
        return DialogueVoicePolicy.HasMatchingVoice(currentText, newText, TextSanitizer.Clean(line.GetContent()), line.voice);
    }
}
