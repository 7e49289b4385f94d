/*
 * Lets the history log be read one line at a time through a single focusable layer.
 * HistoryNavigationHandler finds the page as the topmost modal 8000 with background
 * "history_frame", layer 8011 and a "log_return" Back 8009, and presents only the layer and Back
 * as the navigation scope. It keeps its own row index, where row r is history stack line
 * count-1-r, and draws the chosen row on the layer through DrawHistory. Update enters a new page
 * once and enters again after a covering modal goes; Move and Boundary step between readable rows
 * and Back, skipping blank lines through HistoryRowNavigationPolicy. Harmony prefixes withhold Up
 * and Down key events from the script, keep the layer out of native Focus, and send confirm on the
 * layer to ReadOnlyConfirmationHandler.
 */
using HarmonyLib;
using Il2CppNVLMaker;
using Il2CppNVLMaker.Components;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BunnyEShopAccess
{
    /// <summary>Keeps History arrows whenever the page, layer, registration, and native row identities match.</summary>
    internal static class HistoryInputPolicy
    {
        /// <summary>
        /// True only for key down or repeat events on Up or Down whose script callback is
        /// "*update_key" while history is on top; for example ("joykeyrepeat", "*update_key",
        /// "Down") is owned and a "Left" key is not.
        /// </summary>
        internal static bool OwnsDirection(bool historyIsTop, string eventName, string callback, string key) =>
            historyIsTop && (eventName == "joykeydown" || eventName == "joykeyrepeat") &&
            callback == "*update_key" && (key == "Up" || key == "Down");
    }

    /// <summary>The native layer stores one newest-first line stack; this class never mutates history.</summary>
    internal static partial class HistoryNavigationHandler
    {
        private static SerializableControl _page;
        private static HistoryLayerControl _layer;
        private static ButtonControl _back;
        /// <summary>
        /// Selected row in row numbering, drawn on the layer; -1 means no readable row.
        /// </summary>
        private static int _row;
        /// <summary>
        /// Set when Back was the last target, so resuming and End land on Back rather than a row.
        /// </summary>
        private static bool _returnSelected;
        /// <summary>
        /// Set when a known page stops matching, e.g. under another modal, so Update enters it
        /// again when it returns.
        /// </summary>
        private static bool _suspended;
        /// <summary>
        /// True once entry was tried for the current page, even if it failed.
        /// </summary>
        private static bool _entryAttempted;
        private static bool _readFailureReported;
        /// <summary>
        /// Incremented on each selection of a layer row and on Reset.
        /// </summary>
        internal static long FocusRevision { get; private set; }

        /// <summary>
        /// All outputs stay null unless the page is topmost, its frame, layer and Back belong to
        /// it, and the layer and Back are navigable.
        /// </summary>
        private static bool TryGetPage(InputManager input, out SerializableControl page, out HistoryLayerControl layer, out ButtonControl back)
        {
            page = null; layer = null; back = null;
            if (input._controller is null || input._navs is null || input._modals is null || input._modals.Count == 0) return false;
            SerializableControl candidate = input._controller.GetSprite(8000);
            SpriteControl background = input._controller.GetSprite(8001)?.TryCast<SpriteControl>();
            HistoryLayerControl historyLayer = input._controller.GetSprite(8011)?.TryCast<HistoryLayerControl>();
            ButtonControl action = input._controller.GetSprite(8009)?.TryCast<ButtonControl>();
            if (candidate is null || !candidate || !candidate.Visible || !candidate.gameObject.activeInHierarchy ||
                input._modals[^1] != candidate.UID || background?._file != "history_frame" ||
                !TitlePageNavigationHandler.BelongsTo(background, candidate) || historyLayer is null ||
                !input.IsValidNav(historyLayer) || !TitlePageNavigationHandler.BelongsTo(historyLayer, candidate) ||
                action?.OnClick?.AsString() != "log_return" || !input.IsValidNav(action) ||
                !TitlePageNavigationHandler.BelongsTo(action, candidate)) return false;
            page = candidate; layer = historyLayer; back = action;
            return true;
        }

        private static bool IsCurrent(InputManager input) =>
            TryGetPage(input, out SerializableControl page, out _, out _) && GameAccess.PointerOf(page) == GameAccess.PointerOf(_page);

        /// <summary>The layer stands for every history row, so only the layer itself is the body.</summary>
        internal static bool IsBody(SerializableControl control) =>
            control is not null && _layer is not null && GameAccess.PointerOf(control) == GameAccess.PointerOf(_layer);

        /// <summary>
        /// Takes a newly opened page once and selects its newest readable line. While another modal
        /// covers the page it is suspended; on its return the selection is entered again unless focus
        /// is still on the layer or Back.
        /// </summary>
        internal static void Update(InputManager input)
        {
            // A destroyed page is forgotten, so a new page is entered even at a reused pointer.
            if (_page is not null && !_page)
            {
                // Forgetting the page also resets _entryAttempted, so the next matching page is
                // entered from scratch.
                _page = null;
                _entryAttempted = false;
            }
            if (!TryGetPage(input, out SerializableControl page, out HistoryLayerControl layer, out ButtonControl back))
            {
                // Only a page seen before can be suspended; with none known there is nothing to
                // resume.
                if (_page is not null) _suspended = true;
                return;
            }
            // A different page pointer means a new page, so entry is attempted again.
            if (GameAccess.PointerOf(page) != GameAccess.PointerOf(_page)) _entryAttempted = false;
            _page = page; _layer = layer; _back = back;
            // Already entered and never covered: nothing to do this frame.
            if (_entryAttempted && !_suspended) return;
            bool resumed = _entryAttempted;
            // Set before Select, so a failed entry is reported once rather than retried every frame.
            _entryAttempted = true;
            _suspended = false;
            // A first entry selects the highest readable row, scanning down from count-1; a resume
            // selects again only if focus has left both the layer and Back, picking Back when it
            // was chosen last, else the saved row.
            if (!resumed) Select(input, FindReadable(input, input._controller.GetHistory().Count - 1, -1));
            else if (!IsBody(input._focus) && GameAccess.PointerOf(input._focus) != GameAccess.PointerOf(_back))
                Select(input, _returnSelected ? ContentCount(input) : _row);
        }

        /// <summary>
        /// Reads the "label" of the script callback registered for the event and applies the
        /// policy; false whenever navigation is off or this page is not the current one.
        /// </summary>
        internal static bool OwnsDirection(InputManager input, string eventName, string key)
        {
            if (!(eventName == "joykeydown" || eventName == "joykeyrepeat") || !input.EnableNavigation || !IsCurrent(input)) return false;
            ScriptDictionary callback = input._controller.GetEvent(eventName)?.TryCast<ScriptDictionary>();
            string callbackName = callback is not null && callback.ContainsKey("label") ? callback["label"].AsString() : null;
            return HistoryInputPolicy.OwnsDirection(true, eventName, callbackName, key);
        }

        /// <summary>
        /// At least 1, so with an empty history Back sits at index 1 and a row target of -1 still
        /// focuses the layer.
        /// </summary>
        private static int ContentCount(InputManager input) => Math.Max(1, input._controller.GetHistory().Count);

        /// <summary>
        /// A row is readable when its stack line is not empty and its content is not whitespace.
        /// </summary>
        private static int FindReadable(InputManager input, int start, int direction)
        {
            HistoryManager history = input._controller.GetHistory();
            int count = history.Count;
            return HistoryRowNavigationPolicy.Find(count, start, direction, row =>
            {
                HistoryManager.Line data = history.GetDataAtLine(count - 1 - row);
                return !data.IsEmpty() && !string.IsNullOrWhiteSpace(data.GetContent());
            });
        }

        internal static void SelectScope(InputManager input, List<SerializableControl> controls)
        {
            if (!IsCurrent(input)) return;
            controls.Clear(); controls.Add(_layer); controls.Add(_back);
        }

        /// <summary>
        /// Returns true whenever the page is current, even when nothing moves. Down steps to the
        /// next readable row, or to Back after the last one; e.g. count 5, _row 2, row 3 blank and
        /// row 4 readable go to 4, then from 4 to Back at 5. Up from Back returns to the highest
        /// readable row; Up from a row stops at the lowest readable row.
        /// </summary>
        internal static bool Move(InputManager input, int offset)
        {
            if (!IsCurrent(input)) return false;
            int count = ContentCount(input);
            bool backSelected = GameAccess.PointerOf(input._focus) == GameAccess.PointerOf(_back);
            if (offset > 0)
            {
                if (backSelected) return true;
                // With no readable row (_row -1), Down goes straight to Back.
                int next = _row < 0 ? -1 : FindReadable(input, _row + 1, 1);
                Select(input, next < 0 ? count : next);
            }
            else if (backSelected)
            {
                Select(input, FindReadable(input, input._controller.GetHistory().Count - 1, -1));
            }
            else if (_row >= 0)
            {
                int next = FindReadable(input, _row - 1, -1);
                if (next >= 0) Select(input, next);
            }
            return true;
        }

        /// <summary>
        /// Home targets the lowest readable row, scanning up from 0; End targets ContentCount,
        /// which Select turns into Back.
        /// </summary>
        internal static bool Boundary(InputManager input, bool home)
        {
            if (!IsCurrent(input)) return false;
            int target = home ? FindReadable(input, 0, 1) : ContentCount(input);
            // Repeated End remains a clamp on Back; only Home wraps from Back to the newest readable row.
            if (input._focus is null || (home ? !IsBody(input._focus) || _row != target : !_returnSelected)) Select(input, target);
            return true;
        }

        /// <summary>
        /// A target at or beyond ContentCount selects Back; anything else is clamped to
        /// -1..count-1, drawn on the layer when not -1, and focuses the layer. Example: count 0
        /// gives ContentCount 1, so a target of -1 focuses the layer with _row -1 and draws
        /// nothing.
        /// </summary>
        private static void Select(InputManager input, int target)
        {
            int count = ContentCount(input);
            _returnSelected = target >= count;
            // Cleared for each selection, so each new selection can report its own failure once.
            _readFailureReported = false;
            SerializableControl next;
            if (_returnSelected) next = _back;
            else
            {
                _row = Math.Clamp(target, -1, count - 1);
                if (_row >= 0) _layer.DrawHistory(_row);
                next = _layer;
                FocusRevision++;
            }
            bool entered = input.EnterNav(next);
            DebugLogger.Log(LogCategory.Handler, "HistoryNavigation", $"row={_row},return={_returnSelected},entered={entered}");
            if (!entered) ReportFailure(true);
        }

        /// <summary>
        /// Back reads its return label; the layer reads the first line sprite that DrawHistory
        /// filled, or the empty label when no row is selected or the history is empty.
        /// </summary>
        internal static bool TryGetLabel(SerializableControl control, out string label)
        {
            label = string.Empty;
            if (_back is not null && GameAccess.PointerOf(control) == GameAccess.PointerOf(_back))
            {
                label = Loc.Get("history_return");
                return true;
            }
            if (!IsBody(control) || !control || control._controller is null) return false;
            if (_row < 0 || control._controller.GetHistory().Count == 0)
            {
                label = Loc.Get("history_empty");
                return true;
            }
            Il2CppSystem.Collections.Generic.List<HistoryLayerControl.LineSprite> visuals = _layer._sprites;
            TextSpriteExControl visual = visuals is not null && visuals.Count > 0 ? visuals[0]?.sprite?.TryCast<TextSpriteExControl>() : null;
            TextEx text = visual?._innertxt;
            if (visual is null || !visual || !visual.Visible || !visual.gameObject.activeInHierarchy || text is null)
            {
                // A read failure while building a label is logged but not spoken, since the
                // failure label itself is returned.
                ReportFailure(announce: false);
                label = Loc.Get("history_read_failed");
                return true;
            }
            // Takes the whole text of the line, from character 0 to Count, before sanitizing; an
            // empty result gives the blank label.
            string body = TextSanitizer.Clean(text.GetSubText(0, text.Count));
            label = body.Length == 0 ? Loc.Get("history_blank") : Loc.Get("dialog_text", body);
            return true;
        }

        internal static bool CanReview(InputManager input) => IsCurrent(input) && IsBody(input._focus);
        /// <summary>
        /// Reports at most once until the next Select clears the flag; announce false only logs.
        /// </summary>
        private static void ReportFailure(bool announce = true)
        {
            if (_readFailureReported) return;
            _readFailureReported = true;
            DebugLogger.Warning("The native history layer could not provide a readable focus row.");
            if (announce) ScreenReader.Say(Loc.Get("history_read_failed"), true);
        }

        /// <summary>
        /// _row returns to 0 and FocusRevision still advances, so anything holding the old revision
        /// sees a change.
        /// </summary>
        internal static void Reset()
        {
            _page = null; _layer = null; _back = null; _row = 0; _returnSelected = false; _suspended = false;
            _entryAttempted = false; _readFailureReported = false; FocusRevision++;
        }
    }

    /// <summary>
    /// Applies only to the SendEvent overload with a string name and ScriptDictionary parameters.
    /// </summary>
    [HarmonyPatch(typeof(Controller), nameof(Controller.SendEvent), typeof(string), typeof(ScriptDictionary))]
    internal static class HistoryDirectionEventPatch
    {
        [HarmonyPrefix]
        static bool Prefix(Controller __instance, string name, ScriptDictionary param, ref bool __result)
        {
            // Events other than key down or repeat, or without a "key" entry, pass straight to the
            // script.
            if (!(name == "joykeydown" || name == "joykeyrepeat") || param is null || !param.ContainsKey("key")) return true;
            InputManager input = __instance.GetInput();
            if (input is null || !HistoryNavigationHandler.OwnsDirection(input, name, param["key"].AsString())) return true;
            // Skipping the original with a false result keeps an owned Up or Down from reaching
            // the script while history is current.
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
    internal static class HistoryFocusPatch
    {
        /// <summary>
        /// Native Focus is skipped only for the history layer.
        /// </summary>
        [HarmonyPrefix] static bool Prefix(SerializableControl sc) => !HistoryNavigationHandler.IsBody(sc);
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
    internal static class HistoryConfirmPatch
    {
        [HarmonyPrefix]
        static bool Prefix(InputManager __instance)
        {
            // The cheap checks on focus and keys run before CanReview, which looks the page up
            // again.
            if (!__instance.EnableNavigation || !HistoryNavigationHandler.IsBody(__instance._focus) || __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed())
                return true;
            if (!HistoryNavigationHandler.CanReview(__instance)) return true;
            return ReadOnlyConfirmationHandler.Consume(__instance, "History");
        }
    }

    internal static class HistoryRowNavigationPolicy
    {
        /// <summary>
        /// Scans from start one step at a time in direction while inside 0..count-1 and returns the
        /// first readable row, or -1 when none is found or start is out of range. Example: count 4,
        /// start 3, direction -1, rows 3 and 2 blank, row 1 readable, returns 1. Any direction
        /// other than -1 or 1 throws.
        /// </summary>
        internal static int Find(int count, int start, int direction, Func<int, bool> isReadable)
        {
            if (direction is not (-1 or 1)) throw new ArgumentOutOfRangeException(nameof(direction));
            for (int row = start; row >= 0 && row < count; row += direction)
                if (isReadable(row)) return row;
            return -1;
        }
    }
}
