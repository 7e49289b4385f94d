using HarmonyLib;
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

internal static partial class FreeResearchSelectionReturnHandler
{
    /// <summary>
    /// The overview, the frame and the index needed to return after a project is accepted.
    /// </summary>
    internal sealed record Request(SerializableControl Overview,
        SpriteControl Frame, int Index);

    /// <summary>
    /// Only one return is pending at a time. A newer acceptance replaces it.
    /// </summary>
    private static Request _pending;

    internal static void Reset() => _pending = null;

    internal static void Accepted(Request request) => _pending = request;

    private static void ReportFailure()
    {
        DebugLogger.Warning("Selected research project could not return through its native Back action.");
        ScreenReader.Say(Loc.Get("free_research_return_failed"), true);
    }
}

[HarmonyPatch(typeof(Controller), nameof(Controller.SendEvent), new System.Type[]
{
    typeof(IScriptValue), typeof(ScriptDictionary)
})]
internal static class FreeResearchSelectionAcceptedPatch
{
    // The request is captured before the event runs, because handling the event can change the
    // page.
    [HarmonyPrefix]
    private static void Prefix(Controller __instance, IScriptValue val,
        out FreeResearchSelectionReturnHandler.Request __state)
    {
        __state = FreeResearchSelectionReturnHandler.Capture(__instance, val);
    }

    [HarmonyPostfix]
    private static void Postfix(bool __result,
        FreeResearchSelectionReturnHandler.Request __state)
    {
        // The request is stored only when SendEvent reports success.
        if (__result && __state != null)
        {
            FreeResearchSelectionReturnHandler.Accepted(__state);
        }
    }
}
