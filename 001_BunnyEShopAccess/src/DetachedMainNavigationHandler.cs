/*
 * Keeps navigation away from the detached main-screen buttons listed in
 * DetachedMainNavigationPolicy while sprite 2000 is absent. Filter strips them from a list, and
 * Update cancels navigation if focus already sits on one. A first-priority EnterNav prefix refuses
 * them and makes EnterNav report false.
 */
using System.Collections.Generic;
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

internal static class DetachedMainNavigationHandler
{
    internal static bool Exclude(InputManager input, SerializableControl control) =>
        control != null && control && Exclude(control, input._controller.GetSprite(2000) != null);

    /// <summary>
    /// A control that is not a ClickableControl passes a null event, which matches no policy entry.
    /// </summary>
    private static bool Exclude(SerializableControl control, bool mainRootExists) =>
        DetachedMainNavigationPolicy.Exclude(
            mainRootExists,
            control.Index,
            control.TryCast<ClickableControl>()?.OnEnter?.AsString()
        );

    internal static void Filter(InputManager input, List<SerializableControl> controls)
    {
        var mainRootExists = input._controller.GetSprite(2000) != null;

        if (!mainRootExists)
        {
            controls.RemoveAll(control => Exclude(control, mainRootExists));
        }
    }

    internal static void Update(InputManager input)
    {
        if (!Exclude(input, input._focus)) return;
        DebugLogger.Log(LogCategory.Handler, "DetachedMainNavigation", $"Cancel detached focus={input._focus.Index}");
        input.CancelNav();
    }
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), nameof(InputManager.EnterNav))]
internal static class DetachedMainEnterPatch
{
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool Prefix(InputManager __instance, SerializableControl target, ref bool __result)
    {
        if (!DetachedMainNavigationHandler.Exclude(__instance, target)) return true;
        __result = false;
        return false;
    }
}
