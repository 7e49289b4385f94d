/*
 * Labels gallery controls for the screen reader after InitialShopLabelResolver has had the first
 * chance. cgbtn_ buttons become numbered images, and CGGoPage script actions become page labels.
 */
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

internal static class TitlePageLabelResolver
{
    internal static bool TryResolve(SerializableControl control, out string label)
    {
        label = string.Empty;
        if (InitialShopLabelResolver.TryResolve(control, out label)) return true;
        var button = control.TryCast<ButtonControl>();

        // Gallery buttons send cgbtn_N; the label counts images from one.
        if (button?.OnClick?.AsString() is string action &&
            action.StartsWith("cgbtn_") &&
            int.TryParse(action.AsSpan(6), out var image))
        {
            // For example, cgbtn_0 is announced as image 1 and cgbtn_4 as image 5.
            label = Loc.Get("gallery_image", image + 1);
            return true;
        }

        // The action must be a script array with at least five entries. Its fourth entry must
        // start a CGGoPage( call, and its fifth must be a dictionary holding page. That page value
        // is passed to the label as written.
        var scriptAction = button?.OnClick?.TryCast<ScriptArray>();
        if (scriptAction is not null && scriptAction.Count > 4 &&
            scriptAction[3]?.AsString().StartsWith("CGGoPage(") == true &&
            scriptAction[4]?.TryCast<ScriptDictionary>() is { } arguments &&
            arguments.ContainsKey("page"))
        {
            label = Loc.Get("gallery_page", arguments["page"].AsString());
            return true;
        }
        return false;
    }
}
