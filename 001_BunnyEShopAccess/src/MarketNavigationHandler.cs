/*
 * Recognises the native market item-list page, supplies spoken labels for its filter controls,
 * product rows and buttons, orders its navigable controls, and keeps focus on the page across
 * modal changes. TryGetPage is the gate the other entry points check first. Update tracks the page
 * by native pointer in the shared _page, _lastFocus and _suspended fields, and Reset clears all
 * three. Order lets the filter handler adjust the control list, then sorts it by Rank with the
 * native index as the tie-break.
 */
using System.Collections.Generic;
using Il2CppNVLMaker;

namespace BunnyEShopAccess
{
    internal static partial class MarketNavigationHandler
    {
        /// <summary>
        /// Page sprite last seen through TryGetPage, compared by native pointer to tell a new page
        /// from the same one.
        /// </summary>
        private static SerializableControl _page;
        /// <summary>
        /// Last control on the page that held valid focus, used to restore focus when the page
        /// shows again.
        /// </summary>
        private static SerializableControl _lastFocus;
        /// <summary>
        /// Set while the page is still shown but is not the current page; cleared once focus is
        /// back on it.
        /// </summary>
        private static bool _suspended;

        internal static bool TryGetPage(InputManager input, out SerializableControl page)
        {
            page = null;
            // Without a controller or any open modal there is no top modal to compare against, so
            // the page cannot be current.
            if (input._controller == null || input._modals == null || input._modals.Count == 0)
            {
                return false;
            }
            var candidate = input._controller.GetSprite(7000);
            var modal = input._controller.GetSprite(7001);
            var frame = input._controller.GetSprite(7500)?.TryCast<SpriteControl>();
            var back = input._controller.GetSprite(7009)?.TryCast<ButtonControl>();
            // The page counts only if its modal is the last entry of _modals, the frame sprite
            // shows the item-list file, and the Back button with the market_return action is
            // navigable, with frame and Back both belonging to the candidate.
            if (candidate == null || !candidate || !candidate.Visible ||
                !candidate.gameObject.activeInHierarchy ||
                modal == null || input._modals[input._modals.Count - 1] != modal.UID ||
                frame?._file != "dlc_market_itemlist_frame" ||
                !TitlePageNavigationHandler.BelongsTo(frame, candidate) ||
                back?.OnClick?.AsString() != "market_return" || !input.IsValidNav(back) ||
                !TitlePageNavigationHandler.BelongsTo(back, candidate))
            {
                return false;
            }
            page = candidate;
            return true;
        }

        /// <summary>
        /// A product row is a button under parent index 7102 that belongs to the item-list frame
        /// and whose action is shopbtn_ followed by a non-negative integer; shopbtn_12 passes,
        /// shopbtn_ or shopbtn_x does not.
        /// </summary>
        internal static bool IsProduct(SerializableControl control)
        {
            if (control == null || !control || control._controller == null)
            {
                return false;
            }
            string action = control.TryCast<ButtonControl>()?.OnClick?.AsString();
            var frame = control._controller.GetSprite(7500)?.TryCast<SpriteControl>();
            return frame?._file == "dlc_market_itemlist_frame" &&
                   control.ParentControl?.Index == 7102 &&
                   TitlePageNavigationHandler.BelongsTo(control, frame) &&
                   action != null && action.StartsWith("shopbtn_", System.StringComparison.Ordinal) &&
                   int.TryParse(action.Substring(8), out int itemId) && itemId >= 0;
        }

        /// <summary>
        /// Labels are tried in order: filter controls, then product rows, then the Back and manage
        /// buttons; a control that is not on the current page gets no label and false.
        /// </summary>
        internal static bool TryGetLabel(SerializableControl control, out string label)
        {
            label = string.Empty;
            if (!control || control._controller == null ||
                !TryGetPage(control._controller.GetInput(), out var page) ||
                !TitlePageNavigationHandler.BelongsTo(control, page))
            {
                return false;
            }
            if (MarketFilterHandler.TryGetLabel(control, out label))
            {
                return true;
            }
            if (IsProduct(control))
            {
                // The row label is the formatted columns, with the retail price read for the
                // displayed name, plus the trend text; if the columns cannot be read or formatted,
                // the failure message is used, but the row still reports a label.
                label = TryReadColumns(control, out var columns) &&
                        MarketRowFormatter.TryFormatColumns(columns, out label, name =>
                            MarketRetailPriceHandler.Read(control, name)) ?
                        label + MarketFilterHandler.ReadProductTrend(control) :
                        Loc.Get("market_read_failed");
                return true;
            }
            string action = control.TryCast<ButtonControl>()?.OnClick?.AsString();
            if (action == "market_return")
            {
                label = Loc.Get("event_back");
            }
            else if (action == "market_item")
            {
                label = Loc.Get("market_manage");
            }
            // Any other control on the page ends with an empty label and false.
            return label.Length > 0;
        }

        /// <summary>
        /// A product row keeps its tab-separated columns (category, name, market stock, purchase
        /// price, held stock) in the text of detached child 10002. Text without tab stops is not
        /// read.
        /// </summary>
        private static bool TryReadColumns(SerializableControl control, out List<string> columns)
        {
            columns = null;
            var text = control.GetDetachedByIndex(10002)?.TryCast<TextSpriteControl>();
            if (text == null || !text || text._text == null || !text._text.Contains("<tab="))
            {
                return false;
            }
            columns = ProductRowFormatter.ReadColumns(text._text);
            return true;
        }

        internal static bool TryReadCategory(SerializableControl control, out string category)
        {
            category = string.Empty;
            // The category is taken only from rows whose columns also format, so a malformed row
            // returns false instead of a stray first column.
            if (!IsProduct(control) || !TryReadColumns(control, out var columns) ||
                !MarketRowFormatter.TryFormatColumns(columns, out _, null))
            {
                return false;
            }
            category = TextSanitizer.Clean(columns[0]);
            return true;
        }

        internal static void Order(InputManager input, List<SerializableControl> controls)
        {
            if (!TryGetPage(input, out _))
            {
                return;
            }
            // Filter changes are applied before sorting, so the ranks see the final set of
            // controls.
            MarketFilterHandler.Apply(input, controls);
            // For example, a product at index 3 sorts before a product at index 9, and both come
            // before the manage button (rank 2) and the Back button (rank 5).
            controls.Sort((a, b) => Rank(a) != Rank(b) ? Rank(a).CompareTo(Rank(b)) : a.Index.CompareTo(b.Index));
        }

        private static int Rank(SerializableControl control)
        {
            // 0-4 are the native vertical action order; 5 is the Back button. An empty
            // track under the filtered title is only the anchor replaced by result rows.
            if (IsProduct(control) || MarketFilterHandler.IsEmptyAnchor(control))
            {
                return 0;
            }
            if (MarketFilterHandler.IsAnchor(control))
            {
                return 3;
            }
            if (MarketFilterHandler.TryReadTrend(control, out _, out _))
            {
                return 4;
            }
            string action = control.TryCast<ButtonControl>()?.OnClick?.AsString();
            // Remaining buttons rank 1, the manage button market_item 2 and Back 5.
            return action == "market_item" ? 2 : action == "market_return" ? 5 : 1;
        }

        /// <summary>
        /// Remembers the last focused control of the page. When the page is first seen, or shows
        /// again after another modal covered it, focus that is not on the page goes back to the
        /// remembered control, or to the first control of the ordered list.
        /// </summary>
        internal static void Update(InputManager input)
        {
            if (!TryGetPage(input, out var page))
            {
                // A page that is still shown is only covered; a page that is gone is forgotten.
                var shown = input._controller?.GetSprite(7000);
                // Comparing native pointers ties the remembered page to the exact sprite now at
                // 7000; a hidden, missing or different sprite means the page is gone.
                if (_page != null && (shown == null || !shown.Visible ||
                    GameAccess.PointerOf(shown) != GameAccess.PointerOf(_page)))
                {
                    Reset();
                }
                else if (_page != null)
                {
                    _suspended = true;
                }
                return;
            }
            // A different page pointer counts as entering, and focus remembered from the old page
            // is dropped.
            bool entered = GameAccess.PointerOf(page) != GameAccess.PointerOf(_page);
            if (entered)
            {
                _page = page;
                _lastFocus = null;
            }
            var focus = input._focus;
            // Valid focus already on the page is only remembered, which also ends any suspension.
            if (focus != null && focus && input.IsValidNav(focus) &&
                TitlePageNavigationHandler.BelongsTo(focus, page))
            {
                _lastFocus = focus;
                _suspended = false;
                return;
            }
            // Focus off the page is corrected only on entry or after the page was covered;
            // otherwise it is left where it is.
            if (!entered && !_suspended)
            {
                return;
            }
            _suspended = false;
            // The remembered control is reused only while it still exists and is navigable;
            // otherwise the first of GetTopControls is tried.
            var target = _lastFocus != null && _lastFocus && input.IsValidNav(_lastFocus) ? _lastFocus : null;
            if (target == null)
            {
                var controls = input.GetTopControls();
                if (controls != null && controls.Count > 0)
                {
                    target = controls[0];
                }
                if (controls != null)
                {
                    // The list comes from a pool and goes back to it once its first entry is read.
                    ListPool<SerializableControl>.Release(controls);
                }
            }
            bool restored = target != null && input.EnterNav(target);
            DebugLogger.Log(LogCategory.Handler, "Market",
                $"entered={entered};target={target?.Index};restored={restored}");
            if (restored)
            {
                _lastFocus = target;
            }
            else
            {
                DebugLogger.Warning("The native market page could not receive focus.");
                // A failed restore is logged and announced to the screen reader.
                ScreenReader.Say(Loc.Get("market_read_failed"), true);
            }
        }

        /// <summary>
        /// Forgets the page, its last focus and the suspension, so the next sighting counts as
        /// entering.
        /// </summary>
        internal static void Reset()
        {
            _page = null;
            _lastFocus = null;
            _suspended = false;
        }
    }
}
