/*
 * Replaces the game's navigation-key handling with one-step list movement. The HandleNavKey prefix
 * calls Move, which turns the direction state into an offset and offers it to a fixed chain of
 * screen-specific handlers, where the first to return true consumes it. If none does, focus steps
 * through the top controls by index. The horizontal press and repeat checks are forced to zero, so
 * the native left/right branch does nothing.
 */
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess;

internal static class LinearNavigationHandler
{
    public static void Move(InputManager inputManager)
    {
        // With the window unfocused or a modifier held, no movement happens at all.
        if (!Application.isFocused || MenuBoundaryNavigationHandler.HasModifier())
        {
            return;
        }

        // Left and right are read, but the policy ignores them, so only up and down decide the
        // offset.
        int offset = LinearNavigationPolicy.GetOffset(
            IsActive(inputManager.GetJoyKeyStatus(InputManager.JoyKey.Up)),
            IsActive(inputManager.GetJoyKeyStatus(InputManager.JoyKey.Down)),
            IsActive(inputManager.GetJoyKeyStatus(InputManager.JoyKey.Left)),
            IsActive(inputManager.GetJoyKeyStatus(InputManager.JoyKey.Right)));
        if (offset == 0)
        {
            return;
        }

        // This runs before the handler chain, so it sees every nonzero move, whichever handler
        // takes it.
        ProductInformationHandler.NotifyBrowse(inputManager);

        // Order matters: the chain stops at the first true, so an earlier handler shadows later
        // ones for the same input.
        if (HistoryNavigationHandler.Move(inputManager, offset))
        {
            return;
        }

        if (OutingGameNavigationHandler.Move(inputManager, offset))
        {
            return;
        }

        if (ChatNavigationHandler.Move(inputManager, offset))
        {
            return;
        }

        if (MarketChartNavigationHandler.Move(inputManager, offset))
        {
            return;
        }

        if (MarketPurchaseHandler.Move(inputManager, offset))
        {
            return;
        }

        if (VoiceSettingsNavigationHandler.Move(inputManager, offset))
        {
            return;
        }

        if (ProductFilterCheckboxHandler.Move(inputManager, offset))
        {
            return;
        }

        if (ProductFilterPaneHandler.Move(inputManager, offset))
        {
            return;
        }

        if (SalesDetailsNavigationHandler.Move(inputManager, offset))
        {
            return;
        }

        if (ManualNavigationHandler.Move(inputManager, offset))
        {
            return;
        }

        if (GameMenuNavigationHandler.MoveVirtualRow(inputManager, offset))
        {
            return;
        }

        // This point is reached only when no specialised handler claimed the move.
        Il2CppSystem.Collections.Generic.List<SerializableControl> controls = inputManager.GetTopControls();
        if (controls is null)
        {
            return;
        }

        try
        {
            int count = controls.Count;
            if (count == 0)
            {
                return;
            }

            nint focus = GameAccess.PointerOf(inputManager._focus);
            int current = FindIndex(controls, focus);
            // With no focus in the list, down starts at index 0 and up at the last index.
            // Otherwise the step is relative, so a focus at 2 with offset -1 targets 1.
            int target = current < 0 ? (offset > 0 ? 0 : count - 1) : current + offset;
            // Movement stops at the ends instead of wrapping, so a down move at index count-1
            // returns without change.
            if (target < 0 || target >= count)
            {
                return;
            }

            SerializableControl control = controls[target];
            if (control is null)
            {
                return;
            }

            bool entered = inputManager.EnterNav(control);
            // The virtual row is left only when the game accepted the new focus.
            if (entered)
            {
                GameMenuNavigationHandler.LeavingVirtualRow();
            }
            DebugLogger.Log(LogCategory.Handler, "LinearNavigation",
                $"offset={offset}, from={current}, to={target}, count={count}, entered={entered}, navigation={inputManager.GetNav()}");
        }
        finally
        {
            // Once the null check has passed, the pooled list is released on every path, including
            // the early returns inside try.
            ListPool<SerializableControl>.Release(controls);
        }
    }

    private static int FindIndex(Il2CppSystem.Collections.Generic.List<SerializableControl> controls, nint focusPointer)
    {
        // A null focus pointer cannot match any control, so the search is skipped.
        if (focusPointer == System.IntPtr.Zero)
        {
            return -1;
        }
        for (int i = 0; i < controls.Count; i++)
        {
            if (GameAccess.PointerOf(controls[i]) == focusPointer)
            {
                return i;
            }
        }
        return -1;
    }

    private static bool IsActive(InputManager.KeyStatus status)
    {
        // Both a fresh press and a held key count, so holding a direction yields an offset on each
        // call.
        return status == InputManager.KeyStatus.Press || status == InputManager.KeyStatus.Hold;
    }
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), "HorizontalPressed")]
internal static class HorizontalNavigationPressedPatch
{
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(ref int __result)
    {
        // Silence the native left/right navigation branch; only the mod drives focus movement.
        __result = 0;
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), "HorizontalRepeat")]
internal static class HorizontalNavigationRepeatPatch
{
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(ref int __result)
    {
        // As with the press patch, a zero result keeps held left/right from moving focus natively.
        __result = 0;
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), "HandleNavKey")]
internal static class LinearNavigationMovementPatch
{
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(InputManager __instance)
    {
        LinearNavigationHandler.Move(__instance);
        // Returning false skips the game's own HandleNavKey entirely.
        return false;
    }
}
