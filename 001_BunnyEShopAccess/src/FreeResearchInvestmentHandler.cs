
namespace BunnyEShopAccess;

internal static class FreeResearchInvestmentHandler
{
    /// <summary>
    /// This holds the last 2315 text applied while the 2314 row had focus.
    /// </summary>
    private static Il2CppNVLMaker.TextSpriteExControl _changed;

    internal static void Reset() => _changed = null;

    private static bool OwnsInput(Il2CppNVLMaker.InputManager input) =>
        input._focus?.Index == 2314 &&
        FreeResearchNavigationHandler.OwnsInformation(input) &&
        FreeResearchNavigationHandler.TryGetPage(
            input,
            out var frame,
            out var projects) && !projects;

    /// <summary>
    /// Left or Right on the 2314 row goes to the screen's native key event, which the game uses to
    /// change the investment; the mod's navigation no longer passes these keys on. A missing or
    /// refused event is announced.
    /// </summary>
    internal static void HandleHorizontal(Il2CppNVLMaker.InputManager input)
    {
        if (!UnityEngine.Application.isFocused ||
            MenuBoundaryNavigationHandler.HasModifier() || !OwnsInput(input)) return;
        var left = UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.LeftArrow);
        var right = UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.RightArrow);
        if (left == right || UnityEngine.Input.GetKey(UnityEngine.KeyCode.UpArrow) ||
            UnityEngine.Input.GetKey(UnityEngine.KeyCode.DownArrow)) return;
        var param = new Il2CppNVLMaker.ScriptDictionary();
        param["key"] = Il2CppNVLMaker.ScriptData.Create(left ? "Left" : "Right");
        var controller = input._controller;
        var sent = controller.GetEvent("joykeydown") != null &&
            controller.SendEvent("joykeydown", param);
        DebugLogger.Log(LogCategory.Handler, "FreeResearch",
            $"investment key={(left ? "Left" : "Right")};sent={sent}");
        if (sent) return;
        DebugLogger.Warning("The native research investment could not be adjusted.");
        ScreenReader.Say(Loc.Get("free_research_adjust_failed"), true);
    }

    /// <summary>
    /// Speaks the new 2315 amount once the page is ready again. The change is dropped when
    /// focus has left the 2314 row.
    /// </summary>
    internal static void Update(Il2CppNVLMaker.InputManager input)
    {
        if (_changed == null) return;
        if (input._focus?.Index != 2314)
        {
            _changed = null;
            return;
        }
        if (!OwnsInput(input)) return;
        var text = _changed;
        _changed = null;
        ScreenReader.Say(SystemTipSubtitleHandler.Read(text), true);
    }

    internal static void TextApplied(
        Il2CppNVLMaker.TextSpriteExControl text)
    {
        // A change is recorded only while the 2314 information row holds focus. Every other text
        // update is ignored.
        if (text.Index != 2315) return;
        var focus = text._controller.GetInput()?._focus;
        if (focus?.Index == 2314 &&
            FreeResearchNavigationHandler.IsInformation(focus))
            _changed = text;
    }
}

[HarmonyLib.HarmonyPatch(
    typeof(Il2CppNVLMaker.TextSpriteExControl),
    nameof(Il2CppNVLMaker.TextSpriteExControl.ApplyText))]
internal static class FreeResearchInvestmentTextPatch
{
    /// <summary>
    /// This runs after every ApplyText, so value changes made by the game itself are seen.
    /// </summary>
    [HarmonyLib.HarmonyPostfix]
    private static void Postfix(Il2CppNVLMaker.TextSpriteExControl __instance) =>
        FreeResearchInvestmentHandler.TextApplied(__instance);
}
