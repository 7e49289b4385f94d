/*
 * Intercepts the "market_item" event while the market page is shown and sets the global temporary
 * flag "select_market_type" to 0 before the native event runs. If that flag is unavailable, the
 * event is cancelled, reported as not sent, and the failure is announced.
 */
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

using HarmonyLib;

/// <summary>Makes the market management button request the global category listing.</summary>
[HarmonyPatch(typeof(Controller),
    nameof(Controller.SendEvent), typeof(IScriptValue), typeof(ScriptDictionary))]
internal static class MarketManagementHandler
{
    [HarmonyPrefix]
    private static bool Prefix(Controller __instance, IScriptValue val, ref bool __result)
    {
        // Events other than "market_item", or this event off the market page, run natively
        // unchanged.
        if (val?.TryCast<ScriptDataString>()?.AsString() != "market_item"
            || !MarketNavigationHandler.TryGetPage(__instance.GetInput(), out _))
            return true;
        // The flag lives in the "tf" dictionary among the executor's global variables.
        ScriptDictionary variables = __instance._executor?._contexts?.global?.variables;
        ScriptDictionary temporaryFlags = variables != null && variables.ContainsKey("tf")
            ? variables["tf"]?.TryCast<ScriptDictionary>() : null;
        if (temporaryFlags == null || !temporaryFlags.ContainsKey("select_market_type"))
        {
            DebugLogger.Warning("The native market management category parameter is unavailable.");
            ScreenReader.Say(Loc.Get("market_read_failed"), interrupt: true);
            __result = false;
            return false;
        }
        // The value is replaced, and returning true lets the native event run with it.
        temporaryFlags["select_market_type"] = ScriptData.Create(0).Cast<IScriptValue>();
        DebugLogger.Log(LogCategory.Handler, nameof(MarketManagementHandler),
            "Opening native management with all categories.");
        return true;
    }
}
