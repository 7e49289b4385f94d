/*
 * Runs before each native wait-manager tick and returns false to freeze the current wait while a
 * subtitle, operation result or research notice is still held.
 */
using HarmonyLib;
using Il2CppNVLMaker;

namespace BunnyEShopAccess {
    [HarmonyPatch(typeof(WaitManager), nameof(WaitManager.NVLMaker_ITickableControl_Tick))]
    internal static class AccessibleWaitHandler {
        [HarmonyPrefix]
        private static bool Prefix(WaitManager __instance, Controller controller) {
            WaitRequest wait = __instance._waiting;
            // Skip mode passing an on-click wait is never held.
            if (wait == null || (controller._flagSkipMode && wait.onclick)) {
                return true;
            }
            if (SubtitleAdvanceHandler.IsHeld(wait, controller)) {
                return false;
            }
            WaitTimeRequest request = wait.TryCast<WaitTimeRequest>();
            // Only timed waits are checked against the two notice holds; other wait kinds tick
            // normally.
            return request == null || (
                !OperationResultWaitHandler.IsHeld(request)
                && !ResearchNoticeWaitHandler.IsHeld(request)
            );
        }
    }
}
