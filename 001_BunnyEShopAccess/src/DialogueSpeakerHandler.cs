/*
 * Takes a speaker name only for voiced lines in window index -2. The name is read from sprite 4001
 * when it is the visible direct child of the visible text_name_frame sprite 4000. Whatever is
 * found, possibly empty, goes to DialogueSpeakerFormatter.
 */
using Il2CppNVLMaker;
using Il2CppInterop.Runtime.InteropTypes;

namespace BunnyEShopAccess;

internal static class DialogueSpeakerHandler
{
    internal static string Format(TextWindowExControl window, string text, bool hasVoice)
    {
        var speaker = "";
        if (hasVoice && window.Index == -2 &&
            window._controller is { } controller &&
            controller.GetSprite(4000)?.TryCast<SpriteControl>() is { } frame && frame && frame._file == "text_name_frame" &&
            controller.GetSprite(4001)?.TryCast<TextSpriteExControl>() is { } nameControl && nameControl &&
            nameControl.ParentControl?.Pointer == frame.Pointer &&
            frame.Visible && frame.Alpha > 0 && frame.gameObject.activeInHierarchy &&
            nameControl.Visible && nameControl.Alpha > 0 && nameControl.gameObject.activeInHierarchy)
            speaker = nameControl._innertxt?._text ?? nameControl._text;
        return DialogueSpeakerFormatter.Format(text, hasVoice, speaker);
    }
}
