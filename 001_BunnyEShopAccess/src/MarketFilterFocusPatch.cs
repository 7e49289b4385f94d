using Il2CppNVLMaker;

namespace BunnyEShopAccess;

using HarmonyLib;

/// <summary>Exposes the all/category market filter as descriptive values over unchanged rows.</summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
internal static class MarketFilterFocusPatch
{
    /// <summary>
    /// Returning false skips native Focus for the all-anchor and the empty row.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(SerializableControl sc)
        => !MarketFilterHandler.IsAnchor(sc) && !MarketFilterHandler.IsEmptyAnchor(sc);
}
