using HarmonyLib;
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

/// <summary>
/// Prevent native focus entry while an outing transition is still pending.
/// </summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.EnterNav))]
internal static class OutingGameEnterPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(InputManager __instance, ref bool __result)
    {
        if (!OutingGameNavigationHandler.IsPending(__instance)) return true;
        // Report that no focus was entered and skip the native EnterNav while the outing
        // transition is pending.
        __result = false;
        return false;
    }
}
