/*
 * Drives keyboard and screen-reader navigation of the native sales-details report. TryGetPage
 * recognizes the page by its sprites, top modal, prefab body and close button. Update takes a new
 * page, selects its first row, and reselects the saved position after another modal has covered
 * it. The body is one navigation control whose row index _row moves through Move and Boundary,
 * with one extra position past the last row for the close button. Select scrolls the native
 * scroller, bumps FocusRevision and enters navigation, and TryGetLabel reads the item name and
 * sale count from the matching visible cell.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2Cpp;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppEnhancedUI.EnhancedScroller;
using Il2CppNVLMaker;

namespace BunnyEShopAccess
{
    internal static partial class SalesDetailsNavigationHandler
    {
        private static SerializableControl _page;
        private static PrefabControl _body;
        private static SalesReportDetailPrefab _view;
        private static ButtonControl _back;
        private static int _row;
        private static bool _returnSelected;
        /// <summary>
        /// Marks a page that has been taken; while it is set, Update does not take the same page
        /// again.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Set when a taken page stops matching TryGetPage, for example under another modal, so its
        /// return reselects the saved position.
        /// </summary>
        private static bool _suspended;
        /// <summary>
        /// Limits failure reports to one until the next Select.
        /// </summary>
        private static bool _failureReported;

        /// <summary>
        /// Increases on each row change and on Reset, so a change of focused row shows as a
        /// different value.
        /// </summary>
        internal static long FocusRevision { get; private set; }
        private static bool TryGetPage(InputManager input, out SerializableControl page,
            out PrefabControl body, out ButtonControl back)
        {
            page = null;
            body = null;
            back = null;
            if (input._controller is null || input._navs == null || input._modals == null ||
                input._modals.Count == 0)
            {
                return false;
            }
            var candidate = input._controller.GetSprite(7000);
            var frame = input._controller.GetSprite(7001)?.TryCast<SpriteControl>();
            var prefabControl = input._controller.GetSprite(7002)?.TryCast<PrefabControl>();
            var close = input._controller.GetSprite(7011)?.TryCast<ButtonControl>();
            // Every check must hold: a visible, active page 7000 whose result frame is the topmost
            // modal, and a navigable sales prefab body and a "closepanel" close button, both
            // inside the page.
            if (candidate is null || !candidate || !candidate.Visible ||
                !candidate.gameObject.activeInHierarchy || frame?._file != "edu_result_frame" ||
                !TitlePageNavigationHandler.BelongsTo(frame, candidate) ||
                input._modals[input._modals.Count - 1] != frame.UID ||
                prefabControl?._file != "SalesReportDetailPrefab.prefab" ||
                !input.IsValidNav(prefabControl) ||
                !TitlePageNavigationHandler.BelongsTo(prefabControl, candidate) ||
                close?.OnClick?.AsString() != "closepanel" || !input.IsValidNav(close) ||
                !TitlePageNavigationHandler.BelongsTo(close, candidate))
            {
                return false;
            }
            page = candidate;
            body = prefabControl;
            back = close;
            return true;
        }

        private static bool IsCurrent(InputManager input)
        {
            return _initialized && TryGetPage(input, out var page, out _, out _) &&
                GameAccess.PointerOf(page) == GameAccess.PointerOf(_page);
        }

        internal static bool IsBody(SerializableControl control) =>
            control is not null && _body is not null &&
            GameAccess.PointerOf(control) == GameAccess.PointerOf(_body);

        /// <summary>
        /// Takes a newly opened page once and selects its first row. While another modal covers
        /// the page it is suspended, and on its return the same position is selected again.
        /// </summary>
        internal static void Update(InputManager input)
        {
            // A destroyed page leaves nothing to follow.
            if (_initialized && !_page)
            {
                Reset();
                return;
            }
            if (!TryGetPage(input, out var page, out var body, out var back))
            {
                if (_initialized)
                    _suspended = true;
                return;
            }
            if (_initialized && GameAccess.PointerOf(page) == GameAccess.PointerOf(_page))
            {
                if (_suspended)
                {
                    _suspended = false;
                    // After a cover, selects the close button again if it was selected, otherwise
                    // the saved row.
                    Select(input, _returnSelected ? ContentCount : _row);
                }
                return;
            }
            var view = body.GetComponentInChildren<SalesReportDetailPrefab>();
            // Without a scroller no row can be read, and the page is not taken. The check repeats
            // on later updates, but ReportFailure speaks only once.
            if (view is null || !view || view.scroll_setting?.scroller is null)
            {
                ReportFailure();
                return;
            }
            _page = page;
            _body = body;
            _view = view;
            _back = back;
            _initialized = true;
            _suspended = false;
            Select(input, 0);
        }

        /// <summary>
        /// Positions 0 to ContentCount − 1 are rows, and ContentCount is the close button. With no
        /// cells the count is still 1, so position 0 is the empty body and 1 is the close button.
        /// </summary>
        private static int ContentCount => Math.Max(1, _view.scroll_setting.scroller.NumberOfCells);

        internal static void SelectScope(InputManager input, List<SerializableControl> controls)
        {
            if (!IsCurrent(input))
                return;
            controls.Clear();
            controls.Add(_body);
            controls.Add(_back);
        }

        internal static bool Move(InputManager input, int offset)
        {
            if (!IsCurrent(input))
                return false;
            // Example: with 5 rows and focus on the close button, before is 5, so moving up by 1
            // gives row 4. Moving down from row 4 gives 5, the close button, and further moves
            // clamp at 5.
            var before = GameAccess.PointerOf(input._focus) == GameAccess.PointerOf(_back)
                ? ContentCount : _row;
            var target = Math.Clamp(before + offset, 0, ContentCount);
            // An unchanged target reselects only when nothing has focus, so a move past an edge
            // does nothing.
            if (target != before || input._focus is null)
                Select(input, target);
            return true;
        }

        internal static bool Boundary(InputManager input, bool home)
        {
            if (!IsCurrent(input))
                return false;
            // Home reselects unless the body is focused at row 0; End reselects unless the close
            // button is already selected.
            if (input._focus is null || (home ? !IsBody(input._focus) || _row != 0 : !_returnSelected))
                Select(input, home ? 0 : ContentCount);
            return true;
        }

        private static void Select(InputManager input, int target)
        {
            // Targets at or past ContentCount select the close button and leave _row unchanged;
            // other targets are clamped into the row range, scrolled to, and counted in
            // FocusRevision.
            _returnSelected = target >= ContentCount;
            _failureReported = false;
            if (!_returnSelected)
            {
                _row = Math.Clamp(target, 0, ContentCount - 1);
                DrawSelected();
                FocusRevision++;
            }
            var entered = input.EnterNav(_returnSelected ? _back : _body);
            DebugLogger.Log(LogCategory.Handler, "SalesDetailsNavigation",
                $"row={_row},return={_returnSelected},entered={entered}");
            if (!entered)
                ReportFailure();
        }

        private static void DrawSelected()
        {
            var scroller = _view.scroll_setting.scroller;
            // Jumps immediately to the row with no tween, and only when cells exist.
            if (scroller.NumberOfCells > 0)
            {
                scroller.JumpToDataIndex(_row, 0.0f, 0.0f, true,
                    EnhancedScroller.TweenType.immediate, 0.0f, null,
                    EnhancedScroller.LoopJumpDirectionEnum.Closest);
            }
        }

        internal static bool TryGetLabel(SerializableControl control, out string label)
        {
            label = string.Empty;
            if (!IsBody(control) || !control || control._controller is null ||
                !IsCurrent(control._controller.GetInput()))
            {
                return false;
            }
            var scroller = _view.scroll_setting.scroller;
            // With no cells, the body is read as an empty report rather than as a failure.
            if (scroller.NumberOfCells == 0)
            {
                label = Loc.Get("sales_report_empty");
                return true;
            }
            var visual = scroller.GetCellViewAtDataIndex(_row)?.TryCast<SalesReportButton>();
            var item = TextSanitizer.Clean(visual?.text_ItemName?.text);
            var count = TextSanitizer.Clean(visual?.text_itemSaleCount?.text);
            // The cell must be alive, active and bound to the selected row, with both texts
            // non-empty; otherwise a failure label is returned. ReportFailure stays silent here
            // because the label already carries the failure.
            if (visual is null || !visual || !visual.gameObject.activeInHierarchy ||
                visual.dataIndex != _row ||
                item.Length == 0 || count.Length == 0)
            {
                ReportFailure(false);
                label = Loc.Get("sales_report_read_failed");
                return true;
            }
            label = Loc.Get("sales_report_row", item, count);
            return true;
        }

        internal static bool CanReview(InputManager input)
        {
            return IsCurrent(input) && IsBody(input._focus);
        }

        private static void ReportFailure(bool announce = true)
        {
            if (_failureReported)
                return;
            _failureReported = true;
            DebugLogger.Warning("The native sales-details scroller could not provide a readable focus row.");
            if (announce)
                ScreenReader.Say(Loc.Get("sales_report_read_failed"), true);
        }

        internal static void Reset()
        {
            _page = null;
            _body = null;
            _view = null;
            _back = null;
            _row = 0;
            _returnSelected = false;
            _initialized = false;
            _suspended = false;
            _failureReported = false;
            // Bumping the revision on Reset makes a change of page show even when no row is
            // selected.
            FocusRevision++;
        }
    }
}
