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

    /// <summary>
    /// The request whose native Back has been sent, so Back is sent once per request.
    /// </summary>
    private static Request _returning;

    private static void ReportFailure()
    {
        DebugLogger.Warning("Selected research project could not return through its native Back action.");
        ScreenReader.Say(Loc.Get("free_research_return_failed"), true);
    }

    /// <summary>
    /// A request is made only when the event is the click script of an enabled project button
    /// (2502 to 2506) on the ready project page. Focus returns to 2302, the button that opened
    /// the project page.
    /// </summary>
    internal static Request Capture(Controller controller, IScriptValue val)
    {
        if (val == null) return null;
        for (int index = 2502; index <= 2506; index++)
        {
            ButtonControl button = controller.GetSprite(index)?.TryCast<ButtonControl>();
            if (button == null || button.Disabled ||
                GameAccess.PointerOf(button.OnClick) != GameAccess.PointerOf(val))
            {
                continue;
            }
            if (!FreeResearchNavigationHandler.TryGetPage(controller.GetInput(),
                    out SpriteControl frame, out bool projects) || !projects)
            {
                return null;
            }
            return new Request(controller.GetSprite(2300), frame, 2302);
        }
        return null;
    }

    /// <summary>
    /// True while a return is pending and the page is busy or being left. Once the project page
    /// is ready, its native Back (2511) is sent once; a Back that is refused or leaves the page in
    /// place is reported. Back on the same overview, focus goes to the request's index; a rebuilt
    /// overview is left to the navigation handler.
    /// </summary>
    internal static bool Update(InputManager input)
    {
        Request request = _pending;
        if (request == null) return false;
        if (!FreeResearchNavigationHandler.TryGetPage(input, out SpriteControl frame,
                out bool projects))
        {
            return true;
        }
        Controller controller = input._controller;
        if (!projects)
        {
            _pending = null;
            if (GameAccess.PointerOf(controller.GetSprite(2300)) !=
                GameAccess.PointerOf(request.Overview))
            {
                return false;
            }
            bool entered = input.EnterNav(controller.GetSprite(request.Index));
            DebugLogger.Log(LogCategory.Handler, "FreeResearch",
                $"returned;target={request.Index};entered={entered}");
            if (!entered)
            {
                DebugLogger.Warning("The native free research page could not receive initial focus.");
                ScreenReader.Say(Loc.Get("free_research_focus_failed"), true);
            }
            return true;
        }
        // Another project page means the request is stale.
        if (GameAccess.PointerOf(frame) != GameAccess.PointerOf(request.Frame))
        {
            _pending = null;
            return false;
        }
        // TryGetPage has checked that 2511 is a button with the *return jump.
        ButtonControl back = controller.GetSprite(2511).Cast<ButtonControl>();
        if (ReferenceEquals(_returning, request) ||
            !controller.SendEvent(back.OnClick, new ScriptDictionary()))
        {
            _pending = null;
            ReportFailure();
            return false;
        }
        _returning = request;
        return true;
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
