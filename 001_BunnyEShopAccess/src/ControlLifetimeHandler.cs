/*
 * Hooks the native controller's control destruction and, before it runs, looks up the control by
 * UID and passes it to each stateful navigation handler's Destroying method so each can drop
 * cached references to it. A UID that is unknown or maps to null is only logged.
 */
using HarmonyLib;
using Il2CppNVLMaker;

namespace BunnyEShopAccess {
    /// <summary>Releases stateful handlers before the game destroys their row owner.</summary>
    [HarmonyPatch(typeof(Controller), nameof(Controller.OnDestroyControl))]
    internal static class ControlLifetimeHandler {
        /// <summary>
        /// A void prefix never skips the native method, so destruction still proceeds after the
        /// handlers run.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(Controller __instance, int uid) {
            Il2CppSystem.Collections.Generic.Dictionary<int, SerializableControl> uids =
                __instance._uids;
            if (uids == null || !uids.TryGetValue(uid, out SerializableControl control)
                || control == null) {
                DebugLogger.Log(
                    LogCategory.Handler,
                    "ControlLifetime",
                    $"No registered control for destruction uid={uid}."
                );
                return;
            }

            // Each handler is called for every destroyed control, in this order, and has to ignore
            // controls it does not own, as ChatNavigationHandler does through IsAnchor.
            WarehouseCapacityNavigationHandler.Destroying(control);
            EndingSummaryNavigationHandler.Destroying(control);
            FreeDailyReportNavigationHandler.Destroying(control);
            FreeWeeklyReportNavigationHandler.Destroying(control);
            FreeResearchNavigationHandler.Destroying(control);
            HarvestReportNavigationHandler.Destroying(control);
            InitialShopDetailsNavigationHandler.Destroying(control);
            CustomShopNavigationHandler.Destroying(control);
            ChatNavigationHandler.Destroying(control);
            ReplayNavigationHandler.Destroying(control);
            MarketChartNavigationHandler.Destroying(control);
            NewsTrendNavigationHandler.Destroying(control);
            OutingCityNavigationHandler.Destroying(control);
            WeeklyStarNavigationHandler.Destroying(control);
            WeekendNavigationHandler.Destroying(control);
            TalentMarketNavigationHandler.Destroying(control);
            OutingGameNavigationHandler.Destroying(control);
            ProductFilterHandler.Destroying(control);
        }
    }
}
