/*
 * Hides the game's confirm-key check in two cases. On a virtual save focus, Enter triggers the
 * save activation at most once per frame. The check is also hidden when a popup, a non-text focus
 * or a wait screen is current while the window is unfocused, a modifier is held or Space is down.
 */
using HarmonyLib;
using UnityEngine;
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

// Captures the decision keys while a popup, a virtual save focus or a wait screen is current.
internal static class KeyboardConfirmationHandler
{
    internal static bool IsBlocked(InputManager input)
    {
        Controller controller = input._controller;
        bool popupVisible = controller?._popupMgr?.IsShowing() == true;
        // Any non-null focus that is not a text input box counts here, as long as navigation is
        // enabled.
        bool virtualSaveFocus = input.EnableNavigation
            && input._focus is not null
            && input._focus.TryCast<InputBoxControl>() is null;
        bool waitVisible = OperationResultWaitHandler.IsCurrent(input);
        // Visibility alone does not block. For example, a showing popup in a focused window with
        // no modifier or Space held lets the game's own confirm run.
        return (popupVisible || virtualSaveFocus || waitVisible)
            && (!Application.isFocused || MenuBoundaryNavigationHandler.HasModifier()
                || Input.GetKey(KeyCode.Space));
    }
}

[HarmonyPatch(typeof(InputManager), nameof(InputManager.ConfirmKeyPressed))]
internal static class KeyboardConfirmationPatch
{
    /// <summary>
    /// Holds the frame of the last activation; -1 can never equal a frame count, so the first press
    /// always passes.
    /// </summary>
    private static int _lastVirtualSaveFrame = -1;

    [HarmonyPrefix]
    private static bool Prefix(InputManager __instance, ref bool __result)
    {
        if (GameMenuNavigationHandler.IsVirtualSaveFocus(__instance))
        {
            // The same key press may be seen in several calls; bound it to one validation per frame.
            if (Application.isFocused && !MenuBoundaryNavigationHandler.HasModifier()
                && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)))
            {
                if (_lastVirtualSaveFrame != Time.frameCount)
                {
                    _lastVirtualSaveFrame = Time.frameCount;
                    GameMenuNavigationHandler.ActivateVirtualSave(__instance);
                }
            }
            // Reporting false and skipping the original hides every confirm on the virtual save
            // focus from the game, Enter included.
            __result = false;
            return false;
        }

        if (!KeyboardConfirmationHandler.IsBlocked(__instance))
        {
            // Returning true runs the game's own ConfirmKeyPressed unchanged.
            return true;
        }
        __result = false;
        return false;
    }
}
