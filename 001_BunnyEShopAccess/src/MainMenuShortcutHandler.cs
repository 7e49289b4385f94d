/*
 * Runs each frame and acts only while the game window has focus, the main page is found, and no
 * input box holds focus. A shortcut fires only with Control held and none of Alt, Shift, Windows,
 * Insert or Caps Lock. Each target button must pass every check before it is clicked; otherwise a
 * spoken unavailable message is given.
 */
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess;

/// <summary>Adds Ctrl+S and Ctrl+O shortcuts that click the main page's native save and menu buttons.</summary>
internal static class MainMenuShortcutHandler
{
    internal static void Update(InputManager input)
    {
        if (!Application.isFocused ||
            !ShopInformationHandler.TryGetMainPage(input, out SerializableControl? mainRoot) ||
            input._focus?.TryCast<InputBoxControl>() is not null)
            return;
        bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl),
            modifier = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ||
                Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ||
                Input.GetKey(KeyCode.LeftWindows) || Input.GetKey(KeyCode.RightWindows) ||
                Input.GetKey(KeyCode.Insert) || Input.GetKey(KeyCode.CapsLock);
        if (!ctrl || modifier)
            return;
        // If both keys go down in the same frame, save wins.
        bool save = Input.GetKeyDown(KeyCode.S), load = Input.GetKeyDown(KeyCode.O);
        if (!save && !load)
            return;

        const int saveButton = 2216, menuButton = 2004;
        int button = save ? saveButton : menuButton;
        string expectedEvent = save ? "edubtn_save" : "edubtn_menu";
        ButtonControl? control = input._controller.GetSprite(button)?.TryCast<ButtonControl>();
        // The sprite index alone is not trusted: its OnEnter event name, visibility, enabled
        // state, main-page membership, navigability and click sendability must all pass, or the
        // shortcut is refused aloud.
        if (control == null || !control || control.OnEnter?.AsString() != expectedEvent ||
            !control.Visible || !control.gameObject.activeInHierarchy || control.Disabled ||
            !TitlePageNavigationHandler.BelongsTo(control, mainRoot) ||
            !input.IsValidNav(control) || !input._controller.IsEventSendable(control.OnClick))
        {
            DebugLogger.Warning("The native main-page action " + expectedEvent + " is unavailable.");
            ScreenReader.Say(Loc.Get("main_shortcut_unavailable"), true);
            return;
        }
        // Ctrl+O tells the game menu handler that a load was asked for before the menu button is
        // clicked.
        if (load && !save)
            GameMenuNavigationHandler.RequestLoadFromMain();
        control.SendClick();
        DebugLogger.Log(LogCategory.Handler, "MainMenuShortcut",
            "action=" + (save ? "save" : "load") + ";native=" + expectedEvent);
    }
}
