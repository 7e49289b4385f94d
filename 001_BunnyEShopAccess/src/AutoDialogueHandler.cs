/*
 * Per-frame key check that flips the native automatic-dialogue mode when F10 or keypad period is
 * pressed without modifiers while the window has focus. It requires the input manager and its
 * controller, waiter and monitor objects, leaves the key alone while a text input box has focus,
 * hands the flip to AutoDialoguePolicy with SubtitleAdvanceHandler as the setter, and speaks the
 * outcome. Any exception is logged and reported with the same unavailable message as a controller
 * that is not ready.
 */
using System;
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess {
    /// <summary>Toggles the native automatic-dialogue mode.</summary>
    internal static class AutoDialogueHandler {
        internal static void Update(GameAccess access) {
            bool pressed = Input.GetKeyDown(KeyCode.F10)
                           || Input.GetKeyDown(KeyCode.KeypadPeriod);
            if (!AutoDialoguePolicy.ShouldHandle(
                    Application.isFocused,
                    MenuBoundaryNavigationHandler.HasModifier(),
                    pressed
                )) {
                return;
            }

            try {
                // A missing piece gives spoken unavailable feedback instead of a silent return.
                if (access == null
                    || !access.TryGetInputManager(out InputManager input)
                    || input?._controller == null
                    || input._controller._waiter == null
                    || input._controller._monitors == null) {
                    DebugLogger.Warning(
                        "Automatic dialogue requested before the native controller is ready."
                    );
                    ScreenReader.Say(
                        Loc.Get("auto_dialogue_unavailable"),
                        interrupt: true
                    );
                    return;
                }

                // Native input still owns the chat text while this box is open.
                if (input._focus?.TryCast<InputBoxControl>() != null) {
                    return;
                }

                Controller controller = input._controller;
                // IsAutoMode is read before and after the setter runs, so a setter that had no
                // effect comes back as Unchanged and is spoken as unavailable.
                AutoDialoguePolicy.Result result =
                    AutoDialoguePolicy.Toggle(controller.IsAutoMode, enabled =>
                        SubtitleAdvanceHandler.SetNativeMode(controller, enabled));
                DebugLogger.Log(
                    LogCategory.Handler,
                    "AutoDialogue",
                    $"result={result}"
                );
                // Unchanged is also logged as a warning, which separates it in the log from a
                // missing controller.
                if (result == AutoDialoguePolicy.Result.Unchanged) {
                    DebugLogger.Warning(
                        "Native automatic dialogue mode did not change after the toggle request."
                    );
                }
                SubtitleAdvanceHandler.AnnounceToggle(
                    controller,
                    result == AutoDialoguePolicy.Result.Enabled
                        ? "auto_dialogue_enabled"
                        : result == AutoDialoguePolicy.Result.Disabled
                            ? "auto_dialogue_disabled"
                            : "auto_dialogue_unavailable"
                );
            } catch (Exception ex) {
                DebugLogger.Error("Native automatic dialogue toggle failed", ex);
                ScreenReader.Say(
                    Loc.Get("auto_dialogue_unavailable"),
                    interrupt: true
                );
            }
        }
    }
}
