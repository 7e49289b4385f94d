/*
 * Adds a readable information view to the game's status page. While that page is the topmost
 * modal, Update runs every frame, rebuilds a list of rows from fixed sprite indices, and on a
 * Right arrow press saves the focused native action and moves navigation into the first row. Each
 * row is spoken as a label with its value, read from HUD text, from digit sprites, or from the
 * weekly income handler. Enter on the saved action's return row, or Escape, moves focus back and
 * closes the view. SelectGroup, TryGetLabel, IsInformation and IsWeeklyIncome all read the Rows
 * from the latest Update, and the Harmony patches skip native Focus on rows and divert confirm
 * presses made on them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.Runtime;
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess
{
    internal static class ShopInformationHandler
    {
        /// <summary>
        /// Text rows carry values; Heading and Return rows speak only their label; WeeklyIncome
        /// defers to ShopWeeklyIncomeHandler.
        /// </summary>
        private enum InfoKind { Text, Heading, WeeklyIncome, Return }
        /// <summary>
        /// A non-null DigitPrefix marks a value drawn as image glyphs and is handed to
        /// HudDigitFormatter with the glyph file names.
        /// </summary>
        private sealed record InfoRow(SerializableControl Control, string Label, string? DigitPrefix, InfoKind Kind);

        private static readonly List<InfoRow> Rows = new();
        /// <summary>
        /// Pointers of digit rows already warned about; a successful read removes the entry, so a
        /// row that fails, recovers and fails again warns twice.
        /// </summary>
        private static readonly HashSet<IntPtr> UnreadableDigits = new();
        /// <summary>
        /// Incremented only by RestoreAction, each time the view closes.
        /// </summary>
        internal static long FocusRevision { get; private set; }
        private static GameAccess _access = null!;
        private static SerializableControl _page = null!;
        /// <summary>
        /// The native control that had focus when the view opened; it is both the return row and
        /// the focus target on closing.
        /// </summary>
        private static SerializableControl _returnAction = null!;
        private static bool _informationActive;

        /// <summary>
        /// True only when no result wait is current, navigation is on, sprite 2000 is live, visible
        /// and the topmost modal, sprite 2051 is a visible sprite inside it showing one of the two
        /// frame files, and sprite 2003 is a navigable button whose OnEnter is "edubtn_item"; page
        /// stays null otherwise.
        /// </summary>
        internal static bool TryGetMainPage(InputManager input, out SerializableControl page)
        {
            page = null!;
            if (OperationResultWaitHandler.IsCurrent(input)) return false;
            if (!input.EnableNavigation || input._navs == null || input._modals == null ||
                input._modals.Count == 0) return false;
            // Another modal opened above this page makes the check fail, and Update then resets
            // the view.
            var candidate = input._controller.GetSprite(2000);
            if (candidate == null || !candidate || !candidate.Visible ||
                !candidate.gameObject.activeInHierarchy ||
                input._modals[input._modals.Count - 1] != candidate.UID)
                return false;
            var nativeFrame = input._controller.GetSprite(2051)?.TryCast<SpriteControl>();
            var back = input._controller.GetSprite(2003)?.TryCast<ButtonControl>();
            var frame = nativeFrame?._file;
            if ((frame != "edu_status_frame" && frame != "dlc_status_frame") ||
                !nativeFrame!.Visible || !nativeFrame.gameObject.activeInHierarchy ||
                !TitlePageNavigationHandler.BelongsTo(nativeFrame, candidate) ||
                back == null || back.OnEnter?.AsString() != "edubtn_item" ||
                !input.IsValidNav(back))
                return false;
            page = candidate;
            return true;
        }

        private static void Add(InputManager input, int index, string label,
            string? digitPrefix = null, InfoKind kind = InfoKind.Text)
        {
            // Controls that are missing, not navigable or outside _page are skipped silently, so
            // Rows can hold fewer entries than RefreshRows lists.
            var control = input._controller.GetSprite(index);
            if (control != null && input.IsValidNav(control) &&
                TitlePageNavigationHandler.BelongsTo(control, _page))
                Rows.Add(new InfoRow(control, label, digitPrefix, kind));
        }

        private static void RefreshRows(InputManager input)
        {
            Rows.Clear();
            // With the second frame file, the capacity and research rows use their "free" labels
            // instead.
            var expansionFrame = input._controller.GetSprite(2051)
                ?.TryCast<SpriteControl>()?._file == "dlc_status_frame";
            Add(input, 2051, "shop_information_heading", null, InfoKind.Heading);
            Add(input, 2124, "shop_cash", "num-");
            Add(input, 2123, "shop_weekly_income", null, InfoKind.WeeklyIncome);
            Add(input, 2066, "shop_fans");
            Add(input, 2069, "shop_orders");
            Add(input, 2067, "shop_reputation");
            Add(input, 2065, expansionFrame ? "shop_free_capacity" : "shop_capacity");
            Add(input, 2068, "shop_products");
            Add(input, 2070, "shop_disputes");
            Add(input, 2062, "shop_yield");
            Add(input, 2063, "shop_taste");
            Add(input, 2064, expansionFrame ? "shop_free_research" : "shop_research");
            Add(input, 2125, "shop_week", "largenum-");
            Add(input, 2127, "shop_day", "largenum-");
            // The return row is appended last, and only while the view is open and the saved
            // action is still live and navigable.
            if (_informationActive && _returnAction != null && _returnAction &&
                input.IsValidNav(_returnAction))
                Rows.Add(new InfoRow(_returnAction, "event_back", null, InfoKind.Return));
        }

        /// <summary>
        /// Rows are rebuilt every frame while the main page is shown. Right arrow opens the view:
        /// the focused native action becomes the return row and focus enters the first row. Leaving
        /// the main page, or a rebuilt one, drops the view.
        /// </summary>
        internal static void Update(GameAccess access, InputManager input)
        {
            _access = access;
            if (!TryGetMainPage(input, out var page))
            {
                // Leaving the page clears all state, an open view included, without moving focus.
                if (_page is not null) Reset();
                return;
            }
            // A page rebuilt as a different native object drops the view and the warning set.
            if (GameAccess.PointerOf(page) != GameAccess.PointerOf(_page)) Reset();
            _page = page;
            // Opening needs a closed view, a focused window, no modifier, Right pressed this frame
            // and focus not already on a row; any other frame only refreshes the rows.
            if (_informationActive || !Application.isFocused || MenuBoundaryNavigationHandler.HasModifier() ||
                !Input.GetKeyDown(KeyCode.RightArrow) || IsInformation(input._focus))
            {
                RefreshRows(input);
                return;
            }
            // Focus is saved and the flag set before RefreshRows, because the return row is added
            // only while _informationActive is true.
            _returnAction = input._focus;
            _informationActive = true;
            RefreshRows(input);
            // When there are no rows or EnterNav refuses, the view still counts as open.
            var entered = Rows.Count > 0 && input.EnterNav(Rows[0].Control);
            DebugLogger.Log(LogCategory.Handler, "ShopInformation",
                $"open={entered};navigation={input.GetNav()}");
            // The view stays open, so Home still reaches its first row.
            if (!entered) ReportFailure();
        }

        /// <summary>
        /// While the view is open on the main page, navigation holds only its rows, in reading
        /// order.
        /// </summary>
        internal static void SelectGroup(InputManager input, List<SerializableControl> controls)
        {
            // When closed or off the main page, the native list is left untouched; otherwise it is
            // replaced by the rows in the order RefreshRows added them.
            if (!_informationActive || !TryGetMainPage(input, out _)) return;
            controls.Clear();
            foreach (var row in Rows) controls.Add(row.Control);
        }

        /// <summary>
        /// The heading and the return row read their label alone; every other row reads "label,
        /// value" through shop_value.
        /// </summary>
        internal static bool TryGetLabel(SerializableControl control, out string label)
        {
            label = string.Empty;
            var pointer = GameAccess.PointerOf(control);
            if (pointer == IntPtr.Zero) return false;
            foreach (var row in Rows)
            {
                // The first matching row wins; a return row is ignored while the view is closed.
                if (GameAccess.PointerOf(row.Control) != pointer ||
                    (row.Kind == InfoKind.Return && !_informationActive)) continue;
                label = row.Kind switch
                {
                    InfoKind.Heading or InfoKind.Return => Loc.Get(row.Label),
                    InfoKind.WeeklyIncome => Loc.Get("shop_value", Loc.Get(row.Label),
                        ShopWeeklyIncomeHandler.Read(row.Control)),
                    _ => Loc.Get("shop_value", Loc.Get(row.Label), ReadValue(row))
                };
                return true;
            }
            return false;
        }

        /// <summary>
        /// A digit row reads the images drawn inside its control; any other row reads its HUD
        /// text. An unreadable digit row warns once until it reads again.
        /// </summary>
        private static string ReadValue(InfoRow row)
        {
            // Plain rows read HUD text by control index through EducationStatusHandler.
            if (row.DigitPrefix == null)
                return EducationStatusHandler.ReadHud(row.Control._controller, _page, row.Control.Index);
            var pointer = GameAccess.PointerOf(row.Control);
            var glyphs = new List<(float X, string File)>();
            // Every visible, non-transparent, active sprite inside the row except the row's own
            // control is collected with its world x position for HudDigitFormatter.
            foreach (var sprite in _access.FindAll<SpriteControl>())
                if (GameAccess.PointerOf(sprite) != pointer && sprite.Visible && sprite.Alpha > 0 &&
                    sprite.gameObject.activeInHierarchy && TitlePageNavigationHandler.BelongsTo(sprite, row.Control))
                    glyphs.Add((sprite.transform.position.x, sprite._file));
            if (HudDigitFormatter.TryRead(glyphs, row.DigitPrefix, out var digits))
            {
                UnreadableDigits.Remove(pointer);
                return digits;
            }
            // HashSet.Add is true only for a new pointer, so each run of failures logs one
            // warning.
            if (UnreadableDigits.Add(pointer))
                DebugLogger.Warning($"The shop information digits are unreadable: index={row.Control.Index}.");
            return Loc.Get("shop_unreadable_value");
        }

        internal static bool IsInformation(SerializableControl? control)
        {
            // A null control gives a zero pointer and never matches.
            var pointer = GameAccess.PointerOf(control);
            if (pointer == IntPtr.Zero) return false;
            foreach (var row in Rows)
            {
                // The return row only counts while the information view is active.
                if (row.Kind == InfoKind.Return && !_informationActive) continue;
                if (GameAccess.PointerOf(row.Control) == pointer) return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike IsInformation, this ignores whether the view is open, since only return rows
        /// depend on that.
        /// </summary>
        internal static bool IsWeeklyIncome(SerializableControl? control)
        {
            var pointer = GameAccess.PointerOf(control);
            if (pointer == IntPtr.Zero) return false;
            foreach (var row in Rows)
                if (row.Kind == InfoKind.WeeklyIncome && GameAccess.PointerOf(row.Control) == pointer)
                    return true;
            return false;
        }

        internal static void ConfirmReturn(InputManager input)
        {
            // Acts only when the view is open, focus is on the saved action, the window is focused
            // and no modifier is held; then Enter or keypad Enter this frame closes the view.
            if (!_informationActive || GameAccess.PointerOf(input._focus) !=
                    GameAccess.PointerOf(_returnAction) ||
                !Application.isFocused || MenuBoundaryNavigationHandler.HasModifier()) return;
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
                RestoreAction(input);
        }

        /// <summary>
        /// Escape closes only an open view on the main page, and the press is consumed then.
        /// </summary>
        internal static bool CancelPane(InputManager input)
        {
            // Returning true tells the caller the Escape press was used.
            if (!_informationActive || !TryGetMainPage(input, out _)) return false;
            RestoreAction(input);
            return true;
        }

        private static void RestoreAction(InputManager input)
        {
            // Cleared before EnterNav, so IsInformation no longer claims the saved action and a
            // later Focus on it is not skipped by the prefix.
            _informationActive = false;
            FocusRevision++;
            if (_returnAction != null && _returnAction && input.IsValidNav(_returnAction))
            {
                var entered = input.EnterNav(_returnAction);
                DebugLogger.Log(LogCategory.Handler, "ShopInformation",
                    $"restore={entered};navigation={input.GetNav()}");
                if (!entered) ReportFailure();
            }
            else ReportFailure();
            // Rows are dropped after focus moves; the next Update rebuilds them without the return
            // row.
            Rows.Clear();
        }

        private static void ReportFailure()
        {
            DebugLogger.Warning("Shop information navigation could not enter the requested native control.");
            ScreenReader.Say(Loc.Get("shop_navigation_failed"));
        }

        /// <summary>
        /// FocusRevision and _access are kept.
        /// </summary>
        internal static void Reset()
        {
            Rows.Clear();
            UnreadableDigits.Clear();
            _page = null!;
            _returnAction = null!;
            _informationActive = false;
        }
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
    internal static class ShopInformationFocusPatch
    {
        /// <summary>
        /// Returning false skips native Focus for any current row control; every other control
        /// focuses normally.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(SerializableControl sc) => !ShopInformationHandler.IsInformation(sc);
    }

    [HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
    internal static class ShopInformationConfirmPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(InputManager __instance)
        {
            // Only a confirm press without cancel, on a row, while the main page is shown, is
            // taken over; all else runs the native UpdateNavigation.
            if (!ShopInformationHandler.IsInformation(__instance._focus) ||
                !ShopInformationHandler.TryGetMainPage(__instance, out _) ||
                __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed()) return true;
            // ConfirmReturn closes the view only when focus is on the return row; the value from
            // ReadOnlyConfirmationHandler.Consume decides whether native navigation still runs.
            ShopInformationHandler.ConfirmReturn(__instance);
            return ReadOnlyConfirmationHandler.Consume(__instance, "ShopInformation");
        }
    }
}
