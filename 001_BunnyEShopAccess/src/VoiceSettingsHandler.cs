/*
 * Recognises voice-settings rows and their actions in the native control tree. A row is a button
 * whose detached child 0 is a sprite with a voicesetting_chara_ file that has an event label. An
 * action is a control attached to a sprite whose parent is such a row.
 */
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

/// <summary>Shared native geometry for the voice-settings chara cards and two-button rows.</summary>
internal static class VoiceSettingsHandler
{
    internal static bool TryGetRow(SerializableControl control, out ButtonControl row, out string name)
    {
        row = control.TryCast<ButtonControl>();
        var image = row?.GetDetached(0)?.TryCast<SpriteControl>();
        name = "";
        return image?._file is { } file && file.StartsWith("voicesetting_chara_")
            && Loc.TryGetEventLabel(file, out name);
    }

    internal static bool TryGetAction(SerializableControl control, out ButtonControl? row,
        out string name, out bool isSwitch)
    {
        row = null;
        name = "";
        // A checkbox counts only as the sprite's detached child 10005, and any other control only
        // as child 10002. Any other child of the sprite is rejected.
        isSwitch = control.TryCast<CheckBoxControl>() is not null;
        var action = control.ParentControl;
        if (action?.TryCast<SpriteControl>() is null || action.ParentControl is null) return false;
        if (!TryGetRow(action.ParentControl, out row, out name) || row is null) return false;
        var detachedIndex = isSwitch ? 10005 : 10002;
        return GameAccess.PointerOf(action.GetDetachedByIndex(detachedIndex)) == GameAccess.PointerOf(control);
    }
}
