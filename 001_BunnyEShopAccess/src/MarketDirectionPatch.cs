/*
 * Harmony prefix on Controller.SendEvent that lets every event through except a joystick Up or
 * Down press or repeat on the market item page, and only when the event bound to that name is a
 * dictionary whose label is *update_key.
 */
using HarmonyLib;
using Il2CppNVLMaker;

namespace BunnyEShopAccess
{
    // On the market page the native *update_key handler for Up/Down is suppressed.
    [HarmonyPatch(typeof(Controller), "SendEvent", new[] { typeof(string), typeof(ScriptDictionary) })]
    internal static class MarketDirectionPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Controller __instance, string name, ScriptDictionary param, ref bool __result)
        {
            // Only key-down and key-repeat events that carry a key name are candidates; any other
            // event runs the original method.
            if (name != "joykeydown" && name != "joykeyrepeat" ||
                param == null || !param.ContainsKey("key"))
            {
                return true;
            }
            var input = __instance.GetInput();
            if (input == null || !input.EnableNavigation ||
                !MarketNavigationHandler.TryGetPage(input, out _) ||
                param["key"].AsString() is not ("Up" or "Down") || __instance.GetEvent(name)?.TryCast<ScriptDictionary>() is not ScriptDictionary directionalEvent ||
                !directionalEvent.ContainsKey("label") || directionalEvent["label"].AsString() != "*update_key")
            {
                return true;
            }
            // Returning false skips the original SendEvent, and the caller receives false as its
            // result.
            __result = false;
            return false;
        }
    }
}
