/*
 * Treats the weekly star page as loading while its surface exists but TryGetPage still fails.
 * During that time EnterNav reports false without running, and native navigation runs only when
 * cancel is pressed, so focus is not placed on result forms that are stale or not yet ready.
 */
using Il2CppNVLMaker;

namespace BunnyEShopAccess;
// Keeps its native try-again focus out of stale/unowned result forms.
internal static class WeeklyStarLoadingHandler
{
    internal static bool IsPending(InputManager input) =>
        WeeklyStarNavigationHandler.TryGetSurface(input, out _) &&
        !WeeklyStarNavigationHandler.TryGetPage(input, out _, out _);
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), nameof(InputManager.EnterNav))]
internal static class WeeklyStarLoadingEnterPatch
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(InputManager __instance, ref bool __result)
    {
        if (!WeeklyStarLoadingHandler.IsPending(__instance)) return true;
        __result = false;
        return false;
    }
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
internal static class WeeklyStarLoadingConfirmPatch
{
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(InputManager __instance) =>
        !WeeklyStarLoadingHandler.IsPending(__instance) || __instance.CancelKeyPressed();
}
