using Il2CppNVLMaker;
using HarmonyLib;

namespace BunnyEShopAccess;

/// <summary>Exposes native chart categories and point values as discrete values.</summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
internal static class MarketChartFocusPatch
{
    /// <summary>
    /// Returning false skips native Focus for the chart body only; every other control is focused
    /// natively.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(SerializableControl sc) =>
        !MarketChartNavigationHandler.IsBody(sc);
}

[HarmonyPatch(typeof(InputManager), "UpdateNavigation")]
internal static class MarketChartConfirmPatch
{
    /// <summary>
    /// When HandleConfirm has consumed the confirm press, native UpdateNavigation is skipped for
    /// that frame.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(InputManager __instance) =>
        !MarketChartNavigationHandler.HandleConfirm(__instance);
}

/// <summary>Stops the native chart's internal reverse remote-control target.</summary>
[HarmonyPatch(typeof(Controller), nameof(Controller.SendEvent), typeof(string),
    typeof(ScriptDictionary))]
internal static class MarketChartDirectionPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Controller __instance, string name, ScriptDictionary param,
        ref bool __result)
    {
        // Only Up and Down joystick key events are inspected; every other event runs natively.
        if (name != "joykeydown" && name != "joykeyrepeat") return true;
        if (param == null || !param.ContainsKey("key")) return true;
        string key = param["key"].AsString();
        if (key != "Up" && key != "Down") return true;
        InputManager input = __instance.GetInput();
        // The event is blocked only while the chart page is tracked and the event's registered
        // handler has the label "*update_key"; other handlers of the same event still run.
        if (input == null || !input.EnableNavigation
            || !MarketChartNavigationHandler.TryGetPage(input, out _)
            || __instance.GetEvent(name)?.TryCast<ScriptDictionary>() is not { } values
            || !values.ContainsKey("label") || values["label"].AsString() != "*update_key")
            return true;
        // Setting __result to false reports the event as not sent to the caller.
        __result = false;
        return false;
    }
}
