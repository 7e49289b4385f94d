using Il2CppNVLMaker;

namespace BunnyEShopAccess;

/// <summary>
/// Identifies the native title sub-pages that share one page frame.
/// </summary>
internal sealed class TitlePageNavigationHandler
{
    private string _entrySignature = string.Empty;
    private SerializableControl? _lastFocus;
    private SerializableControl? _saveLoadContent;
    private nint _pagePointer;
    private bool _hadPage;

    internal static SerializableControl? GetPageRoot(InputManager input)
    {
        var root = input._controller.GetSprite(7000);
        var back = input._controller.GetSprite(7009)?.TryCast<ButtonControl>();
        // The frame counts only when it is visible and active and its back button sits under it.
        if (root is null || back is null || !root.Visible || !root.gameObject.activeInHierarchy ||
            !BelongsTo(back, root)) return null;

        var action = back.OnClick?.AsString();
        // These return actions claim the frame with no further check.
        if (action is "bgm_return" or "cg_return" or "sl_return") return root;
        // A present quest root also claims the frame, whatever the back action.
        if (QuestNavigationHandler.GetRoot(input) is not null) return root;

        // The item return action owns the frame only for the read-only item viewer.
        var description = input._controller.GetSprite(7500)?.TryCast<SpriteControl>();
        // item_return alone is not enough; the read-only item frame must also be under the root.
        if (action == "item_return" && description?._file == "item_readonly_frame" &&
            BelongsTo(description, root)) return root;

        // The settings page pairs its Return button with the adjacent settings button.
        var setting = input._controller.GetSprite(7021)?.TryCast<ButtonControl>();
        // Any other back action, or btn_return without the settings button under the root, means
        // no title page.
        if (action != "btn_return" || setting?.OnClick?.AsString() != "btn_setting" ||
            !BelongsTo(setting, root)) return null;
        return root;
    }

    internal static bool BelongsTo(SerializableControl? control, SerializableControl? root)
    {
        // The control itself is checked first, so a root belongs to itself.
        for (var current = control; current is not null; current = current.ParentControl)
            if (GameAccess.PointerOf(current) == GameAccess.PointerOf(root)) return true;
        return false;
    }

    internal void Reset()
    {
        _lastFocus = null;
        _saveLoadContent = null;
        _pagePointer = IntPtr.Zero;
        _hadPage = false;
        _entrySignature = string.Empty;
    }
}
