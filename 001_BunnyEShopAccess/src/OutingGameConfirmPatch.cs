/*
 * Harmony prefix on InputManager.UpdateNavigation: cancel input always reaches native navigation,
 * a pending outing transition skips it, and a confirm the outing handler takes suppresses it.
 */
using HarmonyLib;
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

[HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
internal static class OutingGameConfirmPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(InputManager __instance)
    {
        if (__instance.CancelKeyPressed()) return true;
        if (OutingGameNavigationHandler.IsPending(__instance)) return false;
        return !OutingGameNavigationHandler.HandleConfirm(__instance);
    }
}
