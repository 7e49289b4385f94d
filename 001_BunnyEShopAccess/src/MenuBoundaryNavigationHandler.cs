/*
 * Handles Home and End in menus by moving focus to the first or last control. Each specialised
 * screen handler in turn may claim the key first, and the first one that returns true ends the
 * frame. Only when none claims it is the generic top-level control list used. The pooled list from
 * GetTopControls is always given back to the pool.
 */
namespace BunnyEShopAccess;

internal static class MenuBoundaryNavigationHandler
{
    internal static void Update(Il2CppNVLMaker.InputManager input)
    {
        bool wantsFirst = UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Home);
        bool wantsLast = UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.End);
        // Equal values mean neither key or both keys were pressed this frame, and neither case has
        // a direction.
        if (wantsFirst == wantsLast) return;
        if (!UnityEngine.Application.isFocused || input._navs == null) return;
        bool textInput = input._focus?.TryCast<Il2CppNVLMaker.InputBoxControl>() != null;
        bool modified = HasModifier();
        // Holding a modifier or editing a text box leaves Home and End to their usual meaning.
        if (!input.EnableNavigation || textInput || modified) return;
        ProductInformationHandler.NotifyBrowse(input);
        // The order is the priority: a screen earlier in this chain keeps the key even if a later
        // handler would also accept it.
        if (HistoryNavigationHandler.Boundary(input, wantsFirst)) return;
        if (OutingGameNavigationHandler.Boundary(input, wantsFirst)) return;
        if (ChatNavigationHandler.Boundary(input, wantsFirst)) return;
        if (MarketChartNavigationHandler.Boundary(input, wantsFirst)) return;
        if (MarketPurchaseHandler.Boundary(input, wantsFirst)) return;
        if (VoiceSettingsNavigationHandler.Boundary(input, wantsFirst)) return;
        if (ProductFilterCheckboxHandler.Boundary(input, wantsFirst)) return;
        if (ProductFilterPaneHandler.Boundary(input, wantsFirst)) return;
        if (SalesDetailsNavigationHandler.Boundary(input, wantsFirst)) return;
        if (ManualNavigationHandler.Boundary(input, wantsFirst)) return;
        // Only Home is offered to the game menu's virtual row, so End falls through to the generic
        // list.
        if (wantsFirst && GameMenuNavigationHandler.HomeVirtualRow(input)) return;

        var controls = input.GetTopControls();
        if (controls == null) return;
        try
        {
            // A negative result means there is no valid target, for example an empty list.
            int target = MenuNavigationPolicy.BoundaryIndex(controls.Count, wantsFirst,
                wantsLast, input.EnableNavigation, textInput, modified);
            if (target < 0) return;
            // Pressing the key again while already on the boundary control does nothing and writes
            // no log entry.
            if (GameAccess.PointerOf(controls[target]) == GameAccess.PointerOf(input._focus)) return;
            bool entered = input.EnterNav(controls[target]);
            // The virtual-row state is cleared only when the focus really moved to a native
            // control.
            if (entered) GameMenuNavigationHandler.LeavingVirtualRow();
            DebugLogger.Log(LogCategory.Handler, "MenuBoundary",
                $"key={(wantsFirst ? "Home" : "End")}, entered={entered}, navigation={input.GetNav()}");
        }
        finally
        {
            Il2CppNVLMaker.ListPool<Il2CppNVLMaker.SerializableControl>.Release(controls);
        }
    }

    /// <summary>
    /// Insert and Caps Lock count as modifiers just like Shift, Ctrl, Alt and the Windows keys, so
    /// Home and End with any of them held are ignored.
    /// </summary>
    internal static bool HasModifier() => UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftShift) ||
        UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightShift) ||
        UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftControl) ||
        UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightControl) ||
        UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftAlt) ||
        UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightAlt) ||
        UnityEngine.Input.GetKey(UnityEngine.KeyCode.Insert) ||
        UnityEngine.Input.GetKey(UnityEngine.KeyCode.CapsLock) ||
        UnityEngine.Input.GetKey(UnityEngine.KeyCode.LeftWindows) ||
        UnityEngine.Input.GetKey(UnityEngine.KeyCode.RightWindows);
}
