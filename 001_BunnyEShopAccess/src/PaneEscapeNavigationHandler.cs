using UnityEngine;

using Key = UnityEngine.KeyCode;

namespace BunnyEShopAccess;

/// <summary>
/// Edge-triggered Esc dispatcher for the mod's panes. One press closes at most
/// one pane; the key stays consumed until it is released.
/// </summary>
internal static class PaneEscapeNavigationHandler
{
    private static bool _consumedPress;

    internal static bool Handle(Il2CppNVLMaker.InputManager input)
    {
        // Releasing Escape clears the latch, so the next press can close another pane.
        if (!UnityEngine.Input.GetKey(Key.Escape))
        {
            _consumedPress = false;
            return false;
        }
        // Still held after a press closed a pane: keep swallowing it until release.
        if (_consumedPress) return true;
        bool pressed = UnityEngine.Application.isFocused
                       && !MenuBoundaryNavigationHandler.HasModifier()
                       && UnityEngine.Input.GetKeyDown(Key.Escape);
        if (!pressed) return false;

        // The order sets priority: shop, then product information, then filter pane. Only the
        // first that closes consumes the press.
        _consumedPress = ShopInformationHandler.CancelPane(input)
                         || ProductInformationHandler.CancelPane(input)
                         || ProductFilterPaneHandler.CancelPane(input);
        return _consumedPress;
    }
}
