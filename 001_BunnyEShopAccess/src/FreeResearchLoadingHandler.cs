
/*
 * Treats the research screen as pending while its surface exists but its page is not yet complete.
 * During that time, native navigation entry and updates are held back so focus cannot land on a
 * half-built page. Both patches run early among prefixes.
 */
namespace BunnyEShopAccess;

internal static class FreeResearchLoadingHandler
{
    /// <summary>
    /// Pending means TryGetSurface succeeds while TryGetPage still fails.
    /// </summary>
    internal static bool IsPending(Il2CppNVLMaker.InputManager input) =>
        FreeResearchNavigationHandler.TryGetSurface(
            input,
            out _,
            out _) &&
        !FreeResearchNavigationHandler.TryGetPage(
            input,
            out _,
            out _);
}

[HarmonyLib.HarmonyPatch(
    typeof(Il2CppNVLMaker.InputManager),
    nameof(Il2CppNVLMaker.InputManager.EnterNav))]
internal static class FreeResearchLoadingEnterPatch
{
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool Prefix(
        Il2CppNVLMaker.InputManager __instance,
        ref bool __result)
    {
        // While the screen is pending, EnterNav is skipped and reports false, so callers see the
        // focus attempt as failed.
        if (!FreeResearchLoadingHandler.IsPending(__instance)) return true;
        __result = false;
        return false;
    }
}

[HarmonyLib.HarmonyPatch(
    typeof(Il2CppNVLMaker.InputManager),
    nameof(Il2CppNVLMaker.InputManager.UpdateNavigation))]
internal static class FreeResearchLoadingConfirmPatch
{
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool Prefix(Il2CppNVLMaker.InputManager __instance) =>
        !FreeResearchLoadingHandler.IsPending(__instance) ||
        __instance.CancelKeyPressed();
}
