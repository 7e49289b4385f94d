/*
 * Gives the in-game menu (sprite 7000 as top modal, load 7103 and back 7108 under button container
 * 7100) its spoken labels and an extra Save row. GameMenuLabelPolicy maps a button's click action
 * and image file to a sort rank and a localized label. The handler treats container 7100 as a
 * virtual save row: it is placed first, spoken as Save, and activated by sending the native
 * menu_save event. Update places the initial focus once per menu root, either by submitting a
 * pending load request, by returning to Load, or by entering the first row. Each change of
 * _virtualSaveActive increments FocusRevision so callers can notice focus moving on or off the
 * virtual row.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess;

internal static class GameMenuLabelPolicy
{
    /// <summary>
    /// Both action and image must match; "menu_totitle" with menu_btn_25 ranks 1 and "menu_back"
    /// with menu_btn_16 ranks 2, so back sorts last and everything else keeps rank 0.
    /// </summary>
    internal static int TailRank(string? action, string? image) =>
        action switch
        {
            "menu_totitle" when image == "menu_btn_25" => 1,
            "menu_back" when image == "menu_btn_16" => 2,
            _ => 0
        };

    /// <summary>
    /// OrderBy is stable: ranks [2, 0, 1, 0] give the two rank-0 items in their original order,
    /// then rank 1, then rank 2.
    /// </summary>
    internal static List<T> Order<T>(IEnumerable<T> items, Func<T, int> tailRank) =>
        items.OrderBy(tailRank).ToList();

    /// <summary>
    /// Only these four action and image pairs resolve; anything else returns false with an empty
    /// label, and isReturn is true only for the back button.
    /// </summary>
    internal static bool TryResolve(string? action, string? image,
        out string label, out bool isReturn)
    {
        string? key = (action, image) switch
        {
            ("menu_load", "menu_btn_10") => "game_menu_load",
            ("menu_back", "menu_btn_16") => "game_menu_return",
            ("menu_other", "menu_btn_28") => "game_menu_quests",
            ("menu_hide", "menu_btn_04") => "game_menu_catalog",
            _ => null
        };
        isReturn = key == "game_menu_return";
        label = key == null ? string.Empty : Loc.Get(key);
        return key != null;
    }
}

internal static class GameMenuNavigationHandler
{
    /// <summary>
    /// Menu root whose initial focus was already handled; Update skips while this same live root is
    /// on screen.
    /// </summary>
    private static SerializableControl? _enteredFirst;
    /// <summary>
    /// Container 7100 when it can take focus, else null; rewritten on every TryGetVirtualRow call.
    /// </summary>
    private static SerializableControl? _virtualSave;
    /// <summary>
    /// True while focus is on the virtual row; changed only through SetVirtualSaveActive so the
    /// revision stays in step.
    /// </summary>
    private static bool _virtualSaveActive;
    private static long _focusRevision;
    private static bool _pendingLoadFromMain;
    /// <summary>
    /// Set when the load page is opened from this menu, so the menu's next initial focus goes back
    /// to Load.
    /// </summary>
    private static bool _openingLoad;
    private static bool _openingSave;

    internal static long FocusRevision => _focusRevision;

    internal static void RequestLoadFromMain() => _pendingLoadFromMain = true;

    /// <summary>
    /// Requires the flag, a live stored container, a recognized menu, and native focus on that
    /// exact container.
    /// </summary>
    internal static bool IsVirtualSaveFocus(InputManager input)
    {
        return _virtualSaveActive && _virtualSave is not null && _virtualSave &&
            TryGetMenu(input, out _, out _, out _) &&
            GameAccess.PointerOf(input._focus) ==
                GameAccess.PointerOf(_virtualSave);
    }

    internal static void LeavingVirtualRow() => SetVirtualSaveActive(false);

    private static void SetVirtualSaveActive(bool active)
    {
        // Repeating the current value does not bump the revision.
        if (_virtualSaveActive == active) return;
        _virtualSaveActive = active;
        _focusRevision++;
    }

    internal static void ActivateVirtualSave(InputManager input)
    {
        if (!IsVirtualSaveFocus(input)) return;
        // Both the sendable check and the send must succeed; otherwise the user hears that saving
        // is unavailable and nothing is submitted.
        if (!input._controller.IsEventSendable("menu_save") ||
            !input._controller.SendEvent("menu_save", null))
        {
            DebugLogger.Warning("The native in-game Save event is unavailable.");
            ScreenReader.Say(Loc.Get("game_menu_save_unavailable"), interrupt: true);
            return;
        }
        DebugLogger.Log(LogCategory.Handler, "GameMenuNavigation",
            "Submitted native menu_save event.");
        _openingSave = true;
    }

    /// <summary>
    /// The button must be live, a direct child of container 7100, belong to root, carry exactly
    /// this click action, and show this image as detached sprite 10001.
    /// </summary>
    private static bool Matches(ButtonControl? button,
        SerializableControl root, string action, string image)
    {
        if (button is null || !button ||
            button.ParentControl?.Index != 7100 ||
            !TitlePageNavigationHandler.BelongsTo(button, root) ||
            button.OnClick?.AsString() != action)
            return false;
        return button.GetDetachedByIndex(10001)?.TryCast<SpriteControl>()?._file ==
            image;
    }

    private static bool ContainsPointer(
        IEnumerable<SerializableControl> items, SerializableControl target)
    {
        // Identity is by native pointer, since two wrappers of one control are different managed
        // objects.
        nint pointer = GameAccess.PointerOf(target);
        foreach (SerializableControl item in items)
            if (GameAccess.PointerOf(item) == pointer) return true;
        return false;
    }

    private static bool ContainsPointer(
        Il2CppSystem.Collections.Generic.List<SerializableControl> items,
        SerializableControl target)
    {
        nint pointer = GameAccess.PointerOf(target);
        for (int i = 0; i < items.Count; i++)
            if (GameAccess.PointerOf(items[i]) == pointer) return true;
        return false;
    }

    /// <summary>
    /// The virtual save row is carried by the menu's button container 7100, which is not a menu
    /// button itself. It exists only while the container can take focus.
    /// </summary>
    private static bool TryGetVirtualRow(InputManager input, out SerializableControl? root,
        out ButtonControl? load)
    {
        // Side effect: _virtualSave becomes null whenever the menu is not recognized or the
        // container is not navigable, so later checks see no virtual row.
        _virtualSave = TryGetMenu(input, out root, out load, out _) &&
            load!.ParentControl is { } container && input.IsValidNav(container) ? container : null;
        return _virtualSave is not null;
    }

    private static bool EnterVirtualRow(InputManager input)
    {
        // The active flag is set only after EnterNav succeeds.
        if (_virtualSave is null || !_virtualSave || !input.EnterNav(_virtualSave))
            return false;
        SetVirtualSaveActive(true);
        return true;
    }

    /// <summary>
    /// Puts the virtual save row first and load right after it; the other rows keep their order.
    /// Outside the menu the list is returned unchanged.
    /// </summary>
    internal static List<SerializableControl> SaveLoadFirst(InputManager input,
        List<SerializableControl> ordered)
    {
        // Also unchanged when load is not in the list. Example: [back, container, load, quests]
        // becomes [container, load, back, quests].
        if (!TryGetVirtualRow(input, out _, out ButtonControl? load) ||
            !ContainsPointer(ordered, load!))
            return ordered;
        List<SerializableControl> result = [_virtualSave!, load!];
        foreach (SerializableControl item in ordered)
            if (GameAccess.PointerOf(item) != GameAccess.PointerOf(_virtualSave) &&
                GameAccess.PointerOf(item) != GameAccess.PointerOf(load))
                result.Add(item);
        return result;
    }

    /// <summary>
    /// Takes an Up or Down move only when it lands on the virtual save row; every other move is
    /// left to the generic list walk, which clears the row when it enters another control.
    /// </summary>
    internal static bool MoveVirtualRow(InputManager input, int offset)
    {
        if (!TryGetVirtualRow(input, out _, out _)) return false;
        // The list comes from a pool and is released in the finally block on every path.
        Il2CppSystem.Collections.Generic.List<SerializableControl> controls = input.GetTopControls();
        try
        {
            if (controls is null) return false;
            int current = -1;
            for (int i = 0; i < controls.Count && current < 0; i++)
                if (GameAccess.PointerOf(controls[i]) == GameAccess.PointerOf(input._focus))
                    current = i;
            // Same start rule as the list walk: without a focus in the list, Down starts at the
            // first row and Up at the last.
            int target = current < 0 ? (offset > 0 ? 0 : controls.Count - 1) : current + offset;
            // Example: controls [container, load, back] with focus on load (index 1): offset -1
            // gives 0 and enters the virtual row; offset +1 gives 2 and returns false. A landed
            // move returns true even if entering failed, so the key is still consumed.
            if (target < 0 || target >= controls.Count ||
                GameAccess.PointerOf(controls[target]) != GameAccess.PointerOf(_virtualSave))
                return false;
            bool entered = EnterVirtualRow(input);
            DebugLogger.Log(LogCategory.Handler, "GameMenuNavigation",
                $"virtual save row;offset={offset};entered={entered}");
            return true;
        }
        finally
        {
            if (controls is not null) ListPool<SerializableControl>.Release(controls);
        }
    }

    /// <summary>
    /// Home on the menu goes to the virtual save row, which is always the first row.
    /// </summary>
    internal static bool HomeVirtualRow(InputManager input)
    {
        // Returns true whenever the row exists, so Home is consumed even when focus is already
        // there or entering fails.
        if (!TryGetVirtualRow(input, out _, out _)) return false;
        if (!IsVirtualSaveFocus(input))
        {
            bool entered = EnterVirtualRow(input);
            DebugLogger.Log(LogCategory.Handler, "GameMenuNavigation",
                $"virtual save row;key=Home;entered={entered}");
        }
        return true;
    }

    /// <summary>
    /// Once per menu: a load requested from the main page opens the native load action; otherwise
    /// focus enters the first row, or the row whose page was just left.
    /// </summary>
    internal static void Update(InputManager input)
    {
        // Skips when there is no menu, or when this live root was already handled.
        if (!TryGetMenu(input, out SerializableControl? root, out ButtonControl? load, out _) ||
            (_enteredFirst is not null && _enteredFirst &&
                GameAccess.PointerOf(_enteredFirst) == GameAccess.PointerOf(root)))
            return;
        if (_pendingLoadFromMain)
        {
            // Waits until the menu's own script has settled and the load action can be sent.
            if (!input._controller.IsEventSendable(load!.OnClick)) return;
            _pendingLoadFromMain = false;
            // Records the root so the menu is not handled again, and marks the load page as opened
            // so the menu returns to Load afterwards.
            _enteredFirst = root;
            _openingLoad = true;
            load.SendClick();
            DebugLogger.Log(LogCategory.Handler, "GameMenuNavigation",
                "Submitted native menu_load event for the main-page shortcut.");
            return;
        }
        Il2CppSystem.Collections.Generic.List<SerializableControl> controls = input.GetTopControls();
        try
        {
            // An empty list returns without recording the root, so the next call retries.
            if (controls is null || controls.Count == 0) return;
            // A menu shown again after its load page returns to Load. Otherwise the first row is
            // entered, which is the virtual save row whenever it exists, also after a save.
            bool returnToLoad = _openingLoad && ContainsPointer(controls, load!);
            bool virtualRow = !returnToLoad && _virtualSave is not null &&
                GameAccess.PointerOf(controls[0]) == GameAccess.PointerOf(_virtualSave);
            _enteredFirst = root;
            _openingLoad = false;
            _openingSave = false;
            bool entered = virtualRow ? EnterVirtualRow(input) : input.EnterNav(returnToLoad ? load! : controls[0]);
            // Entering a real row clears the virtual flag; a failed entry leaves it as it was.
            if (entered && !virtualRow) LeavingVirtualRow();
            DebugLogger.Log(LogCategory.Handler, "GameMenuNavigation",
                $"initial focus;menu={root!.UID};load={returnToLoad};virtual={virtualRow};entered={entered}");
            if (!entered)
            {
                DebugLogger.Warning("The in-game menu's first row could not receive focus.");
                ScreenReader.Say(Loc.Get("game_menu_focus_failed"), interrupt: true);
            }
        }
        finally
        {
            if (controls is not null) ListPool<SerializableControl>.Release(controls);
        }
    }

    internal static void Reset()
    {
        _enteredFirst = null;
        _virtualSave = null;
        SetVirtualSaveActive(false);
        _pendingLoadFromMain = false;
        _openingLoad = false;
        _openingSave = false;
    }

    private static bool TryGetMenu(InputManager input,
        out SerializableControl? root, out ButtonControl? load,
        out ButtonControl? back)
    {
        // Sprites are looked up before the checks, so the out values are filled even when the
        // result is false.
        root = input._controller.GetSprite(7000);
        load = input._controller.GetSprite(7103)?.TryCast<ButtonControl>();
        back = input._controller.GetSprite(7108)?.TryCast<ButtonControl>();
        return input.EnableNavigation && input._modals != null &&
            input._modals.Count != 0 && root is not null && root &&
            root.Visible && root.gameObject.activeInHierarchy &&
            input._modals[^1] == root.UID &&
            Matches(load, root, "menu_load", "menu_btn_10") &&
            Matches(back, root, "menu_back", "menu_btn_16") &&
            input.IsValidNav(load) && input.IsValidNav(back);
    }

    /// <summary>
    /// Gives 0 to anything that is not a live button of container 7100 on menu page 7000; otherwise
    /// the policy decides the rank.
    /// </summary>
    internal static int TailRank(SerializableControl control)
    {
        ButtonControl? button = control.TryCast<ButtonControl>();
        if (button is null || !button ||
            button._controller is null ||
            button.ParentControl?.Index != 7100) return 0;
        SerializableControl? page = button._controller.GetSprite(7000);
        if (page is null || !TitlePageNavigationHandler.BelongsTo(button, page))
            return 0;
        string? action = button.OnClick?.AsString();
        SpriteControl? image =
            button.GetDetachedByIndex(10001)?.TryCast<SpriteControl>();
        return GameMenuLabelPolicy.TailRank(action, image?._file);
    }

    internal static bool TryDescribe(SerializableControl control,
        out string label, out bool isReturn)
    {
        label = string.Empty; isReturn = false;
        // The container is spoken as Save only while the virtual flag is active; otherwise it
        // falls through to the button checks.
        if (_virtualSaveActive && _virtualSave is not null &&
            GameAccess.PointerOf(control) == GameAccess.PointerOf(_virtualSave))
        {
            label = Loc.Get("event_menu_save"); return true;
        }
        ButtonControl? button = control.TryCast<ButtonControl>();
        if (button is null || button.ParentControl?.Index != 7100)
            return false;
        SerializableControl? page = button._controller.GetSprite(7000);
        if (page is null || !TitlePageNavigationHandler.BelongsTo(button, page))
            return false;
        string? action = button.OnClick?.AsString();
        SpriteControl? image =
            button.GetDetachedByIndex(10001)?.TryCast<SpriteControl>();
        // Returns false for buttons the policy does not know, so other describers can still handle
        // them.
        return GameMenuLabelPolicy.TryResolve(action, image?._file,
            out label, out isReturn);
    }
}
