using HarmonyLib;
using Il2CppNVLMaker;

namespace BunnyEShopAccess
{
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
    internal static class NativePopupNavigationPatch
    {
        /// <summary>
        /// Priority 801 runs this before the result prefix at Priority.First (800), so a blocking
        /// exit popup takes precedence.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(801)]
        private static bool Prefix(InputManager __instance) => !NativeExitPopupHandler.BlocksGameplay(__instance);
    }
}
