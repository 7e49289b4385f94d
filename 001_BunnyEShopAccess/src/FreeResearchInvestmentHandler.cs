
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
            out var save,
            out var confirm) && !confirm;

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
