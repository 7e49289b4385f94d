/*
 * Reads one education HUD value by sprite index. The value is accepted only when frame 2051 shows
 * one of the two status assets under the page, and the value sprite is visible under that frame
 * with non-empty cleaned text. Otherwise a localized unreadable placeholder is returned.
 */
using System.Collections.Generic;
using Il2CppNVLMaker;
using Il2CppInterop.Runtime.InteropTypes;

namespace BunnyEShopAccess;

internal static class EducationStatusHandler
{
    private static readonly HashSet<int> Unreadable = [];

    internal static string ReadHud(Controller controller, SerializableControl page, int index)
    {
        var frame = controller.GetSprite(2051)?.TryCast<SpriteControl>();
        var value = controller.GetSprite(index)?.TryCast<TextSpriteControl>();
        if (frame != null && frame && (frame._file == "edu_status_frame" || frame._file == "dlc_status_frame") &&
            frame.Visible && frame.gameObject.activeInHierarchy && frame.Alpha > 0 &&
            TitlePageNavigationHandler.BelongsTo(frame, page) &&
            value != null && value && value.Visible && value.gameObject.activeInHierarchy && value.Alpha > 0 &&
            TitlePageNavigationHandler.BelongsTo(value, frame))
        {
            var text = TextSanitizer.Clean(value._text);
            if (text.Length > 0)
            {
                Unreadable.Remove(index);
                return text;
            }
        }
        // Each failing index warns once and can warn again only after a successful read.
        if (Unreadable.Add(index)) DebugLogger.Warning($"The current education HUD value is unreadable: index={index}.");
        return Loc.Get("shop_unreadable_value");
    }
}
