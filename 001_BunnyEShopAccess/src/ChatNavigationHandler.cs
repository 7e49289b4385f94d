/*
 * Makes the native chat submenu navigable by focusing its frame as a single anchor and tracking a
 * virtual row, where row 0 is the question text, rows 1 to 3 the character buttons and row 4 the
 * back button. Page revalidates the whole surface on every call; Update enters focus once per new
 * frame instance, Move and Boundary change the row, TryGetLabel speaks it and HandleConfirm clicks
 * the selected button. The Harmony patches keep native focus off the anchor, add keyboard submit,
 * and block native EnterNav while the page is still settling, and Destroying drops all state when
 * the frame goes away.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess {
    /// <summary>Exposes native chat characters and always-available actions.</summary>
    internal static class ChatNavigationHandler {
        /// <summary>
        /// Frame currently used as the focus anchor; null until Update sees a ready page, and
        /// cleared by Reset.
        /// </summary>
        private static SpriteControl _page;
        /// <summary>
        /// Virtual row in 0 to 4: 0 is the question text, 1 to 3 the characters, 4 the back button.
        /// </summary>
        private static int _row;
        /// <summary>
        /// Increments on every applied row change, so its value differs for each new selection;
        /// Reset returns it to 0.
        /// </summary>
        internal static long FocusRevision { get; private set; }

        internal static void Reset() {
            _page = null;
            _row = 0;
            FocusRevision = 0;
        }

        /// <summary>
        /// Compares native pointers rather than managed wrappers, so two wrappers around the same
        /// native control are equal; null on either side is never equal.
        /// </summary>
        private static bool Same(
            SerializableControl a,
            SerializableControl b
        ) {
            return a != null && b != null && GameAccess.PointerOf(a) == GameAccess.PointerOf(b);
        }

        /// <summary>
        /// The implicit bool check also rejects destroyed Unity objects that are not yet null
        /// references.
        /// </summary>
        private static bool Shown(SerializableControl row) {
            return row != null && row && row.Visible
                   && row.Alpha > 0f
                   && row.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Only checks that the chat frame, sprite 2301, is a child of root 2300, that the root is
        /// the top modal and that no exit popup blocks play; readiness is left to Page.
        /// </summary>
        private static bool Surface(
            InputManager input,
            out SpriteControl frame
        ) {
            frame = null;
            Controller controller = input._controller;
            if (controller == null
                || input._modals == null || input._modals.Count == 0
                || NativeExitPopupHandler.BlocksGameplay(input)) {
                return false;
            }

            SerializableControl root = controller.GetSprite(
                2300
            );
            SpriteControl controlFrame = controller.GetSprite(
                2301
            )?.TryCast<SpriteControl>();
            if (root == null || !root || controlFrame == null
                || !controlFrame || controlFrame._file != "dlc_submenu_chat_frame"
                || !Same(controlFrame.ParentControl, root)
                || input._modals[input._modals.Count - 1] != root.UID) {
                return false;
            }

            frame = controlFrame;
            return true;
        }

        /// <summary>
        /// The click must be exactly a six-element script array of target, empty, jump, the
        /// expected expression, empty and 1; any other shape or value rejects the button.
        /// </summary>
        private static bool Action(
            ButtonControl button,
            string target,
            string expression
        ) {
            ScriptArray action = button.OnClick?.TryCast<ScriptArray>();
            if (action == null || action.Count != 6
                || action[0]?.AsString() != target
                || action[1]?.AsString() != ""
                || action[2]?.AsString() != "jump"
                || action[3]?.AsString() != expression
                || action[4]?.AsString() != ""
                || action[5]?.AsString() != "1") {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a localization key for the card, or null when the button does not match the
        /// expected shape, which makes Page refuse the whole screen.
        /// </summary>
        private static string CardKey(ButtonControl button) {
            string image = button.GetDetachedByIndex(10001)?.TryCast<SpriteControl>()?._file;
            // Sprite 2316 is the back button: it must show the cancel image, be enabled and jump
            // to *clsubmenu with an empty expression.
            if (button.Index == 2316) {
                return image != "text_cancel_normal" || button.Disabled
                       || !Action(button, "*clsubmenu", "")
                    ? null
                    : "event_back";
            }

            // The character number comes from the index offset, e.g. 2303 gives 1 and 2305 gives
            // 3.
            int character = button.Index - 2302;
            // A talked-with character is locked natively and keeps its text but loses its command.
            bool talked = button.Disabled && button.OnClick == null;
            string key = ChatLabelPolicy.Key(image, character, talked);
            // An untalked card must also be enabled, jump to *chat with f.submenubtn set to its
            // number and hover with edusub5_hint plus that number; a talked card is accepted on
            // its image alone.
            return key == null
                   || (!talked
                       && (button.Disabled
                           || !Action(
                               button,
                               "*chat",
                               "f.submenubtn=" + character
                           )
                           || button.OnEnter?.AsString()
                           != "edusub5_hint" + character))
                ? null
                : key;
        }

        /// <summary>
        /// Full readiness check run on each use, so any change in native state turns every public
        /// method into a no-op on its next call.
        /// </summary>
        private static bool Page(
            InputManager input,
            out SpriteControl frame
        ) {
            if (!Surface(input, out frame) || !input.EnableNavigation
                || input._navs == null) {
                return false;
            }

            Controller controller = input._controller;
            Contexts contexts = controller._executor?._contexts;
            // The top script context must be edu_main_ui and stable, with no pending wait or
            // popup, and the frame fully opaque and navigable; a frame still fading in counts as
            // pending.
            if (contexts?.contexts == null || contexts.contexts.Count == 0
                || contexts.Top()?.GetFile() != "edu_main_ui"
                || !controller._executor.IsStable()
                || controller._waiter?._waiting != null
                || (controller._popupMgr?.IsShowing() ?? false)
                || !Shown(frame) || frame.Alpha < 1f
                || !input.IsValidNav(frame)) {
                return false;
            }

            // All four buttons must pass; one missing or unrecognised card means the page is not
            // ready.
            int[] indices = {
                2303,
                2304,
                2305,
                2316
            };
            foreach (int index in indices) {
                ButtonControl button = controller.GetSprite(index)
                    ?.TryCast<ButtonControl>();
                if (!Shown(button) || !Same(button.ParentControl, frame)
                    || CardKey(button) == null) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True while the chat frame is the top modal but not yet fully ready, the window in which
        /// the patches below suppress native navigation.
        /// </summary>
        internal static bool IsPending(InputManager input) {
            return Surface(input, out _) && !Page(input, out _);
        }

        /// <summary>
        /// The match is by native pointer against the cached frame, so it stays false until Update
        /// has run.
        /// </summary>
        internal static bool IsAnchor(SerializableControl row) {
            return _page != null && _page && Same(row, _page);
        }

        /// <summary>
        /// Focus is re-entered only when a different frame instance appears, so a reopened menu
        /// starts again at row 0 while the same page is left alone.
        /// </summary>
        internal static void Update(InputManager input) {
            if (!Page(input, out SpriteControl page) || Same(page, _page)) {
                return;
            }
            _page = page;
            _row = 0;
            Select(input, 0);
        }

        /// <summary>
        /// While the page is ready the navigable rows shrink to the single frame; otherwise the
        /// list is not touched.
        /// </summary>
        internal static void SelectScope(
            InputManager input,
            List<SerializableControl> rows
        ) {
            if (!Page(input, out SpriteControl page)) {
                return;
            }
            rows.Clear();
            rows.Add(page);
        }

        private static void Select(InputManager input, int row) {
            if (!Page(input, out SpriteControl page)) {
                return;
            }

            // Rows are clamped, not wrapped: moving up from 0 stays at 0 and moving down from 4
            // stays at 4.
            int clampedRow = Math.Clamp(row, 0, 4);
            // A clamped repeat while already on the anchor does nothing, so pressing past an edge
            // neither bumps FocusRevision nor re-enters focus.
            if (clampedRow == _row && IsAnchor(input._focus)) {
                return;
            }
            _row = clampedRow;
            FocusRevision++;
            // ChatEnterPatch lets this EnterNav through, because Page has just confirmed the page
            // is no longer pending.
            bool entered = input.EnterNav(page);
            DebugLogger.Log(
                LogCategory.Handler,
                "Chat",
                $"row={_row};entered={entered}"
            );
            if (!entered) {
                DebugLogger.Warning(
                    "The native chat page could not receive accessible focus."
                );
                ScreenReader.Say(Loc.Get("chat_focus_failed"), interrupt: true);
            }
        }

        /// <summary>
        /// Returns false without moving when focus is elsewhere or the page is not ready.
        /// </summary>
        internal static bool Move(InputManager input, int offset) {
            if (!Page(input, out _) || !IsAnchor(input._focus)) {
                return false;
            }
            Select(input, _row + offset);
            return true;
        }

        /// <summary>
        /// Home selects row 0 and any other request row 4, whatever the current focus, as long as
        /// the page is ready.
        /// </summary>
        internal static bool Boundary(InputManager input, bool home) {
            if (!Page(input, out _)) {
                return false;
            }
            Select(input, home ? 0 : 4);
            return true;
        }

        /// <summary>
        /// Maps rows 1 to 3 to sprites 2303 to 2305 and any other non-zero row to the back button
        /// 2316; row 0 has no button.
        /// </summary>
        private static ButtonControl SelectedButton(InputManager input) {
            return _row == 0 ? null : input._controller.GetSprite(_row switch {
                1 => 2303,
                2 => 2304,
                3 => 2305,
                _ => 2316
            })?.TryCast<ButtonControl>();
        }

        /// <summary>
        /// Labels the anchor by its current row and also a button of the frame focused directly;
        /// any control outside this page returns false.
        /// </summary>
        internal static bool TryGetLabel(
            SerializableControl control,
            out string label
        ) {
            label = string.Empty;
            if (control._controller == null
                || !Page(control._controller.GetInput(), out SpriteControl page)) {
                return false;
            }

            InputManager input = control._controller.GetInput();
            if (IsAnchor(control) && _row == 0) {
                label = Loc.Get("chat_question");
                return true;
            }

            ButtonControl button = IsAnchor(control)
                ? SelectedButton(input)
                : control.TryCast<ButtonControl>();
            string key = button != null
                         && Same(button.ParentControl, page)
                ? CardKey(button)
                : null;
            if (key == null) {
                return false;
            }
            label = Loc.Get(key);
            // A disabled card is wrapped in the already-talked phrase; a disabled back button
            // never gets here because CardKey rejects it.
            if (button.Disabled) {
                label = Loc.Get("chat_already_talked", label);
            }
            return true;
        }

        /// <summary>
        /// Confirm is handled only on the anchor with confirm pressed and cancel not pressed, so a
        /// cancel press is left to the native path.
        /// </summary>
        internal static bool HandleConfirm(InputManager input) {
            if (!IsAnchor(input._focus) || !Page(input, out _)
                || input.CancelKeyPressed() || !input.ConfirmKeyPressed()) {
                return false;
            }

            // Row 0 or an unusable button still counts as handled after the key is consumed, so a
            // confirm on the question text does nothing further.
            ButtonControl button = SelectedButton(input);
            if (button == null || button.Disabled || button.IsFreezed
                || !input.IsValidNav(button)) {
                // The native page has no keyboard submit handler, so suppress Wait's Space fallback too.
                ReadOnlyConfirmationHandler.Consume(input, "Chat");
                return true;
            }

            button.SendClick();
            DebugLogger.Log(
                LogCategory.Handler,
                "Chat",
                $"Submitted native button;index={button.Index}"
            );
            return true;
        }

        /// <summary>
        /// Called before the native controller destroys a control; when that control is the anchor
        /// frame, focus on it is cancelled first and then all state resets so the next page starts
        /// fresh.
        /// </summary>
        internal static void Destroying(SerializableControl row) {
            if (!IsAnchor(row)) {
                return;
            }
            InputManager input = row._controller?.GetInput();
            if (input != null && IsAnchor(input._focus)) {
                input.CancelNav();
            }
            Reset();
        }
    }

    /// <summary>Keeps natively unnavigable chat controls away from normal focus.</summary>
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
    internal static class ChatFocusPatch {
        /// <summary>
        /// Returning false skips native Focus for the anchor frame, so those calls never land on
        /// it.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(SerializableControl sc) {
            return !ChatNavigationHandler.IsAnchor(sc);
        }
    }

    /// <summary>Supplies keyboard submission to the static native chat buttons.</summary>
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
    internal static class ChatConfirmPatch {
        /// <summary>
        /// Runs first among prefixes on UpdateNavigation: while the page is pending the native
        /// update is skipped entirely, and once ready a handled confirm skips it as well.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(InputManager __instance) {
            if (__instance.CancelKeyPressed()) {
                // Back stays with the native path; never consume it here.
                return true;
            }
            if (ChatNavigationHandler.IsPending(__instance)) {
                return false;
            }
            return !ChatNavigationHandler.HandleConfirm(__instance);
        }
    }

    /// <summary>Prevents the native chat page from overwriting its cached return anchor.</summary>
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.EnterNav))]
    internal static class ChatEnterPatch {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(
            InputManager __instance,
            ref bool __result
        ) {
            // Outside the pending window the native method runs unchanged; inside it the call
            // reports false without running.
            if (!ChatNavigationHandler.IsPending(__instance)) {
                return true;
            }
            __result = false;
            return false;
        }
    }
}
