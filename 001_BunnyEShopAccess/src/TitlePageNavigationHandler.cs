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

    /// <summary>
    /// Enters the first control once per page and entry signature, restores the last focus when the
    /// page is on top again without a valid focus, and re-enters the save/load list once the game
    /// has drawn a new one.
    /// </summary>
    internal void Update(InputManager input)
    {
        var root = GetPageRoot(input);
        if (root is null)
        {
            // Leaving the sub-pages forgets them, so the next opening is entered again.
            if (_hadPage) Reset();
            return;
        }
        _hadPage = true;
        // While another modal covers the page, everything recorded is kept for its return.
        if (!input.EnableNavigation || input._modals is null || input._modals.Count == 0 ||
            input._modals[input._modals.Count - 1] != root.UID) return;
        var saveLoad = SaveLoadPageHandler.IsCurrentPage(input);
        var content = saveLoad ? input._controller.GetSprite(7099) : null;
        // After a page request the old list stays on screen until the new one is drawn.
        if (saveLoad && SaveLoadPageHandler.IsAwaitingPageContent(content!)) return;

        var back = input._controller.GetSprite(7009)?.TryCast<ButtonControl>();
        var signature = back?.OnClick?.AsString() + "|" + GameAccess.PointerOf(input._controller.GetSprite(7001));
        var focus = input._focus;
        var focused = focus is not null && focus && BelongsTo(focus, root) && input.IsValidNav(focus);
        SerializableControl? target;
        if (GameAccess.PointerOf(root) != _pagePointer || signature != _entrySignature)
        {
            _pagePointer = GameAccess.PointerOf(root);
            _entrySignature = signature;
            _saveLoadContent = content;
            _lastFocus = null;
            // A focus the game or a page handler already placed on the page is kept.
            target = focused ? null : First(input, null);
        }
        else if (saveLoad && GameAccess.PointerOf(content) != GameAccess.PointerOf(_saveLoadContent))
        {
            _saveLoadContent = content;
            // A row destroyed with the old list is found again by its index; otherwise the new list
            // is entered at its start.
            target = First(input, _lastFocus is not null && !_lastFocus ? _lastFocus : null);
        }
        else
            target = focused ? null : First(input, _lastFocus);

        if (target is null)
        {
            if (focused) _lastFocus = focus;
            return;
        }
        _lastFocus = target;
        var entered = input.EnterNav(target);
        DebugLogger.Log(LogCategory.Handler, "TitlePage",
            $"entry;page={root.UID};signature={signature};target={target.Index};entered={entered}");
    }

    /// <summary>
    /// The top control with the index of previous, or the first top control.
    /// </summary>
    private static SerializableControl? First(InputManager input, SerializableControl? previous)
    {
        var top = input.GetTopControls();
        try
        {
            if (top is null || top.Count == 0) return null;
            if (previous is not null)
                foreach (var control in top)
                    if (control.Index == previous.Index) return control;
            return top[0];
        }
        finally
        {
            if (top is not null) ListPool<SerializableControl>.Release(top);
        }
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
