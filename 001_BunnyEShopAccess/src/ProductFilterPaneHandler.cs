/*
 * Presents the product list's category choices as one accessible group, opened with Left Arrow on
 * either the listing page or a market page. Prepare finds the page and its anchor and empty-result
 * sprites, resets all state when the page object changes, and is called first by most entry
 * points. Arrow moves step through ProductFilterPaneState, the anchor is relabeled for the
 * selected key, and confirming returns focus, sets a market category at once, or queues a listing
 * key. An Executor.ExecuteEvents prefix sends the queued key. LateUpdate then waits for sprite
 * 7705 to be rebuilt and the executor to settle before refreshing navigation and restoring focus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppNVLMaker;
using UnityEngine;
using UnityEngine.UI;

namespace BunnyEShopAccess
{
    // Exports the game's native product-list actions as a single accessible group.
    internal static partial class ProductFilterPaneHandler
    {
        /// <summary>
        /// Holds the option keys and the selected key for the open pane.
        /// </summary>
        private static readonly ProductFilterPaneState State = new();
        /// <summary>
        /// _returnRow is the focus before the pane opened. _previousTypeButton is sprite 7705 as it
        /// was just before a command was sent.
        /// </summary>
        private static SerializableControl _page, _anchor, _empty, _returnRow, _previousTypeButton;
        /// <summary>
        /// _submitted marks a pending key as already sent. _returnToCheckboxes marks a key that
        /// came from QueueCheckbox rather than from the pane.
        /// </summary>
        private static bool _market, _submitted, _returnToCheckboxes;
        /// <summary>
        /// Non-null from queueing until the refresh completes or is rejected. Meanwhile it blocks
        /// moves, confirmation and further queueing.
        /// </summary>
        private static string _pendingKey;
        /// <summary>
        /// Increases on every Select and NotifyFocusChanged, so other handlers can compare values
        /// to detect a focus change.
        /// </summary>
        internal static long FocusRevision { get; private set; }
        internal static bool IsPending => _pendingKey != null;
        internal static void NotifyFocusChanged() => FocusRevision++;
        /// <summary>
        /// Returns null on market pages, while the pane is open, or while the information handler
        /// owns the group.
        /// </summary>
        internal static SerializableControl CheckboxAnchor(InputManager input) { if (!Prepare(input) || _market || State.Active || ProductInformationHandler.OwnsGroup(input)) return null; return _anchor; }
        /// <summary>
        /// A second key is ignored while one is still pending.
        /// </summary>
        internal static void QueueCheckbox(string key) { if (_pendingKey != null) return; _returnToCheckboxes = true; _pendingKey = key; }
        private static bool Same(SerializableControl a, SerializableControl b) => a != null && b != null && GameAccess.PointerOf(a) == GameAccess.PointerOf(b);

        /// <summary>
        /// A market page is preferred. Otherwise the listing page's sprite 7000 is used.
        /// </summary>
        private static bool Prepare(InputManager input) {
            if (ProductDetailsMessageHandler.IsCurrent(input)) return false;
            var market = MarketNavigationHandler.TryGetPage(input, out var page);
            if (!market) { if (!ProductListingHandler.IsPage(input)) return false; page = input._controller.GetSprite(7000); }
            // A new page object resets everything, including the checkbox and batch listing
            // handlers.
            if (!Same(page, _page)) { Reset(); _page = page; _market = market; }
            // Sprite numbers differ by page kind: 7800 is the anchor on a market page but the
            // empty sprite on the listing page.
            var anchor = input._controller.GetSprite(market ? 7800 : 7001);
            var empty = input._controller.GetSprite(market ? 7500 : 7800);
            // If either sprite fails these checks, this returns false and the earlier _anchor and
            // _empty stay as they were.
            if (anchor == null || !anchor || empty == null || !empty || !input.IsValidNav(anchor) || !input.IsValidNav(empty) || !TitlePageNavigationHandler.BelongsTo(anchor, page) || !TitlePageNavigationHandler.BelongsTo(empty, page)) return false;
            _anchor = anchor; _empty = empty; return true;
        }
        internal static bool IsAnchor(SerializableControl control) => Same(control, _anchor) || Same(control, _empty);
        internal static bool IsCurrent(InputManager input) => Prepare(input) && State.Active;

        // Hold announcements while a filter command is pending.
        internal static bool SuppressSpeech(InputManager input) => _pendingKey != null && Prepare(input);

        /// <summary>
        /// The listing gives 20 options: all, type:1 to type:18, back. A market gives all, the 18
        /// localized category names, then any other categories read from rows in ordinal order,
        /// then back. Names matching a localized category are removed from the observed set so they
        /// are not listed twice.
        /// </summary>
        private static void SetOptions(InputManager input) {
            List<string> values = new() { "all" };
            if (!_market) for (var i = 1; i <= 18; i++) values.Add("type:" + i);
            else {
                SortedSet<string> observed = new(StringComparer.Ordinal);
                foreach (var row in input._navs) if (row && input.IsValidNav(row) && (MarketFilterHandler.TryReadTrend(row, out var category, out _) || MarketNavigationHandler.TryReadCategory(row, out category))) observed.Add(category);
                for (var i = 1; i <= 18; i++) { var display = Loc.Get("product_category_" + i); observed.Remove(display); values.Add("market:" + display); }
                foreach (var display in observed) values.Add("market:" + display);
            }
            values.Add("back"); State.SetOptions(values);
        }

        /// <summary>
        /// Returning true claims the frame's input for the pane.
        /// </summary>
        internal static bool Update(InputManager input) {
            if (_page != null && !_page) Reset();
            if (!Prepare(input) || !input.EnableNavigation || ProductInformationHandler.OwnsGroup(input)) return false;
            if (!Application.isFocused || MenuBoundaryNavigationHandler.HasModifier() || input._focus?.TryCast<InputBoxControl>() != null) return false;
            var opening = Input.GetKeyDown(KeyCode.LeftArrow);
            // If Right Arrow is also pressed in the same frame, the pane does not open.
            var queueInspection = Input.GetKeyDown(KeyCode.RightArrow);
            if (State.Active) return true;
            if (_pendingKey != null) return true;
            if (!opening || queueInspection) return false;
            // The focus is remembered for back or cancel. SetOptions keeps the previous key when
            // it is still offered.
            _returnRow = input._focus; SetOptions(input); State.Active = true; Select(input); return true;
        }

        // Reselect only after the game no longer mutates the page.
        internal static void LateUpdate(GameAccess access, InputManager input) {
            // Reselects the anchor if focus was lost while open, but only once the executor is
            // stable.
            if (!Prepare(input)) return;
            if (State.Active && _pendingKey == null && input._focus == null && input._controller._executor.IsStable()) Select(input);
            if (_pendingKey == null || !_submitted) return;
            var current = input._controller.GetSprite(7705);
            // Completion waits for a sprite 7705 object distinct from the one recorded before
            // sending, and for a stable executor.
            if (current == null || !current || Same(current, _previousTypeButton) || !input._controller._executor.IsStable()) return;
            ProductNavigationHandler.Refresh(access, input); _pendingKey = null; _submitted = false; _previousTypeButton = null;
            // Checkbox commands hand focus back to the checkbox handler, and pane commands focus
            // the first result.
            if (_returnToCheckboxes) { _returnToCheckboxes = false; ProductFilterCheckboxHandler.RestoreAfterRefresh(input); return; }
            ReturnToProducts(input, true);
        }

        /// <summary>
        /// Sends a pending command once, on the executor of the tracked page's controller. The type
        /// button is remembered first, so LateUpdate can tell when the refresh rebuilt it. A rejected
        /// command is dropped, and focus stays where it is.
        /// </summary>
        internal static void SubmitAtEventBoundary(Executor executor) {
            if (_pendingKey == null || _submitted || _page == null || !_page) return;
            var input = _page._controller?.GetInput();
            // Only the executor of the tracked page's controller sends the key. The second null
            // test is needed because Prepare may reset and clear the key.
            if (input == null || GameAccess.PointerOf(input._controller._executor) != GameAccess.PointerOf(executor) || !Prepare(input) || _pendingKey == null) return;
            _previousTypeButton = input._controller.GetSprite(7705);
            // A rejected command clears all pending state, so LateUpdate never waits for a
            // rebuild.
            if (ProductFilterHandler.Submit(input, _pendingKey)) _submitted = true; else { _pendingKey = null; _returnToCheckboxes = false; _previousTypeButton = null; }
        }

        /// <summary>
        /// While open, the navigable list is the anchor alone. Otherwise both sprites are hidden,
        /// and the empty sprite is put first only when no product remains.
        /// </summary>
        internal static void SelectScope(InputManager input, List<SerializableControl> controls) {
            if (!Prepare(input) || ProductInformationHandler.OwnsGroup(input)) return;
            if (State.Active) { controls.Clear(); controls.Add(_anchor); return; }
            controls.RemoveAll(c => Same(c, _anchor) || Same(c, _empty));
            if (!controls.Exists(IsProduct)) controls.Insert(0, _empty);
        }
        private static bool IsProduct(SerializableControl control) => _market ? MarketNavigationHandler.IsProduct(control) : ProductNavigationHandler.IsProductRow(control) && !ProductNavigationHandler.IsCatalogRow(control);

        /// <summary>
        /// While a key is pending, moves are swallowed without changing the selection.
        /// </summary>
        internal static bool Move(InputManager input, int offset) { if (!IsCurrent(input)) return false; if (_pendingKey == null && State.Move(offset)) Select(input); return true; }
        internal static bool Boundary(InputManager input, bool home) { if (!IsCurrent(input)) return false; if (_pendingKey == null && State.Boundary(home)) Select(input); return true; }
        private static void Select(InputManager input) { FocusRevision++; if (!input.EnterNav(_anchor)) ReportFailure("Could not enter the filter group."); DebugLogger.Log(LogCategory.Handler, "ProductFilterPane", $"key={State.Key};market={_market}"); }

        internal static bool TryGetLabel(SerializableControl control, out string label) {
            label = string.Empty; if (!control || control._controller == null || !Prepare(control._controller.GetInput()) || ProductInformationHandler.OwnsGroup(control._controller.GetInput())) return false;
            // While closed, only the empty sprite gets a label.
            if (!State.Active) { if (!Same(control, _empty)) return false; label = Loc.Get("market_no_category_products"); return true; }
            if (!Same(control, _anchor)) return false;
            // Key prefixes are "type:" (5 characters) and "market:" (7), so "market:X" passes "X"
            // to DescribeCategory.
            label = State.Key switch { "all" => Loc.Get(_market ? "product_show_all" : "product_category_all"), "back" => Loc.Get("product_filter_back"), _ when State.Key.StartsWith("type:", StringComparison.Ordinal) => Loc.Get("product_category_" + State.Key[5..]), _ => MarketFilterHandler.DescribeCategory(control._controller.GetInput(), State.Key[7..]) };
            return true;
        }

        internal static bool HandleInput(InputManager input) {
            if (!Prepare(input) || ProductInformationHandler.OwnsGroup(input)) return false;
            // While closed, a confirm on the empty sprite is claimed so the game does not act on
            // it.
            if (!State.Active) return Same(input._focus, _empty) && input.ConfirmKeyPressed() && !input.CancelKeyPressed();
            if (input.CancelKeyPressed()) return false; if (!input.ConfirmKeyPressed()) return false;
            // Confirm is consumed but ignored unless Return or KeypadEnter went down this frame
            // with no modifier.
            if (_pendingKey != null || !Application.isFocused || MenuBoundaryNavigationHandler.HasModifier() || (!Input.GetKeyDown(KeyCode.Return) && !Input.GetKeyDown(KeyCode.KeypadEnter))) return true;
            // Back returns to the remembered row. A market category applies at once and focuses
            // the first result. A listing key waits for the event boundary.
            if (State.Key == "back") ReturnToProducts(input, false);
            else if (_market) { MarketFilterHandler.SetCategory(State.Key == "all" ? null : State.Key[7..]); ReturnToProducts(input, true); }
            else _pendingKey = State.Key;
            return true;
        }

        internal static bool CancelPane(InputManager input) { if (!IsCurrent(input) || ProductInformationHandler.OwnsGroup(input)) return false; if (_pendingKey == null) ReturnToProducts(input, false); return true; }

        /// <summary>
        /// The list comes from a pool and is released in finally, even on the early return. With
        /// first false, the remembered row wins when it is still present.
        /// </summary>
        private static void ReturnToProducts(InputManager input, bool first) {
            State.Active = false; var controls = input.GetTopControls();
            try {
                if (controls == null || controls.Count == 0) { ReportFailure("The product result list was empty."); return; }
                var target = FirstResult(controls); if (!first) foreach (var control in controls) if (Same(control, _returnRow)) { target = control; break; }
                if (!input.EnterNav(target)) ReportFailure("Could not focus the product result."); DebugLogger.Log(LogCategory.Handler, "ProductFilterPane", $"result={target.Index};first={first}");
            } finally { if (controls != null) ListPool<SerializableControl>.Release(controls); }
        }
        /// <summary>
        /// Falls back to the first control when no product or empty sprite is found, which assumes
        /// a non-empty list.
        /// </summary>
        internal static SerializableControl FirstResult(Il2CppSystem.Collections.Generic.List<SerializableControl> controls) { foreach (var control in controls) if (IsProduct(control) || Same(control, _empty)) return control; return controls[0]; }

        private static void ReportFailure(string reason) { DebugLogger.Warning(reason); ScreenReader.Say(Loc.Get("product_filter_failed"), true); }

        internal static void Reset() { State.Reset(); _previousTypeButton = null; _returnRow = null; _empty = null; _anchor = null; _page = null; _market = _submitted = false; _returnToCheckboxes = false; _pendingKey = null; ProductFilterCheckboxHandler.Reset(); ProductBatchListingHandler.Reset(); }
    }

    /// <summary>
    /// A false prefix skips the game's Focus for the anchor and the empty sprite.
    /// </summary>
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))] internal static class ProductFilterPaneFocusPatch { [HarmonyPrefix] private static bool Prefix(SerializableControl sc) => !ProductFilterPaneHandler.IsAnchor(sc); }

    [HarmonyPatch(typeof(Executor), nameof(Executor.ExecuteEvents))]
    internal static class ProductFilterPaneEventBoundaryPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Executor __instance) => ProductFilterPaneHandler.SubmitAtEventBoundary(__instance);
    }

    internal sealed class ProductFilterPaneState
    {
        private readonly List<string> _keys = new();
        internal bool Active { get; set; }
        internal string Key { get; private set; } = "all";

        internal void SetOptions(IEnumerable<string> keys) {
            _keys.Clear(); _keys.AddRange(keys);
            if (!_keys.Contains(Key)) Key = _keys.Count > 0 ? _keys[0] : "all";
        }
        internal bool Move(int offset) => Select(Math.Clamp(_keys.IndexOf(Key) + offset, 0, _keys.Count - 1));
        internal bool Boundary(bool home) => Select(home ? 0 : _keys.Count - 1);
        /// <summary>
        /// Returns false for an out-of-range index, an empty list, or an unchanged key. For
        /// example, Move(-1) on the first key clamps to index 0 and changes nothing.
        /// </summary>
        private bool Select(int index) {
            if (index < 0 || index >= _keys.Count || _keys[index] == Key) return false;
            Key = _keys[index]; return true;
        }
        internal void Reset() { _keys.Clear(); Key = "all"; Active = false; }
    }
}
