/*
 * Toggles the dialogue speech policy when Slash or keypad Divide is pressed while the window has
 * focus and no modifier is held, then logs and speaks the new mode. Returns whether the key was
 * consumed.
 */
using UnityEngine;

namespace BunnyEShopAccess;

/// <summary>Recognizes the isolated automatic-dialogue shortcut.</summary>
internal static class SubtitleToggleHandler
{
    internal static bool Update(DialogueSpeechPolicy policy)
    {
        bool pressed = Input.GetKeyDown(KeyCode.Slash) || Input.GetKeyDown(KeyCode.KeypadDivide);
        if (!Application.isFocused || MenuBoundaryNavigationHandler.HasModifier() || !pressed) return false;
        policy.Toggle();
        DebugLogger.Log(LogCategory.Handler, "SubtitleToggle", $"mode={policy.Mode}");
        ScreenReader.Say(Loc.Get(policy.AnnouncementKey), true);
        return true;
    }
}
