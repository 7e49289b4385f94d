/*
 * Filters the accessible product list on the listing page by a shelf mode and an out-of-stock
 * flag, and drives the game's own filter commands. Update tracks the listing page and remembers a
 * focused product row. Apply strips batch and native filter buttons from the control list, then
 * drops product rows that the current filters exclude. Submit either sends the native stock event
 * or builds a refresh event in RefreshNative, and commits the new state only when the game accepts
 * it. A Harmony patch on Controller.SendEvent watches the native stock buttons, and Destroying
 * clears the native stock setting when the tracked page closes.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using MelonLoader;
using Il2CppNVLMaker;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Tomlet;
using Tomlet.Attributes;
using Tomlet.Models;
using UnityEngine;
using UnityEngine.UI;

namespace BunnyEShopAccess
{
    internal static partial class ProductFilterHandler
    {
        /// <summary>
        /// _page is the sprite 7000 object Update last saw. _retainedRow is a product row that
        /// Apply reports to ProductFilterPolicy.Include as retained, alongside the current focus.
        /// </summary>
        private static SerializableControl _page, _retainedRow;
        private static ProductFilterMode _mode = ProductFilterMode.All;
        private static bool _outOfStockOnly;
        /// <summary>
        /// Native pointer identity: two wrappers of one object are the same, and null on either side
        /// never is.
        /// </summary>
        private static bool Same(SerializableControl a, SerializableControl b) => a != null && b != null && GameAccess.PointerOf(a) == GameAccess.PointerOf(b);

        /// <summary>
        /// Resets when the tracked page was destroyed (Unity's false test) or when sprite 7000 is
        /// now a different object. It returns early while a details message, a review or the filter
        /// pane is current, so their focus never replaces the retained row.
        /// </summary>
        internal static void Update(InputManager input)
        {
            if (_page != null && (!_page || !Same(_page, input._controller.GetSprite(7000))))
                Reset();
            if (!ProductListingHandler.IsPage(input)) return;
            _page = input._controller.GetSprite(7000);
            if (ProductDetailsMessageHandler.IsCurrent(input) || ProductInformationHandler.CanReview(input) || ProductFilterPaneHandler.IsCurrent(input)) return;
            // A null focus keeps the retained row, so only a move to another control forgets it.
            if (input._focus != null && !Same(input._focus, _retainedRow)) _retainedRow = null;
            // A row is retained only under a shelf mode, and only if it is a product row that is
            // not a catalog row.
            if (_mode != ProductFilterMode.All && ProductNavigationHandler.IsProductRow(input._focus) && !ProductNavigationHandler.IsCatalogRow(input._focus)) _retainedRow = input._focus;
        }

        internal static void Apply(InputManager input, List<SerializableControl> controls)
        {
            if (!ProductListingHandler.IsPage(input)) return;
            // Batch actions and the native type and stock buttons are removed on every listing
            // page, even when no filter is active.
            controls.RemoveAll(c => ProductFilterPolicy.IsBatchAction(c.Index, c.TryCast<ButtonControl>()?.OnClick?.AsString()) || c.TryCast<ButtonControl>()?.OnClick?.AsString() is "btn_choose_type" or "btn_fliter_only" or "btn_fliter_all");
            if (_mode == ProductFilterMode.All && !_outOfStockOnly) return;
            foreach (var control in controls)
                if (ProductNavigationHandler.IsProductRow(control) && !ProductNavigationHandler.IsCatalogRow(control))
                {
                    // Each check clears its own flag at the first unreadable row, so each failure
                    // is spoken once per pass. Removal below then runs without the filter that
                    // could not be read.
                    if (_mode != ProductFilterMode.All && !ProductFilterPolicy.IsKnown(ReadState(control))) { _mode = ProductFilterMode.All; ReportFailure("A current product has no recognized displayed shelf state; the accessible shelf filter was cleared."); }
                    if (_outOfStockOnly && !TryReadOutOfStock(control, out _)) { _outOfStockOnly = false; ReportFailure("A current product has no recognized displayed stock field; the accessible stock filter was cleared."); }
                }
            // A row is removed when Include rejects its shelf state for the mode, or when the
            // stock filter is on and the row reads as not out of stock.
            controls.RemoveAll(row => ProductNavigationHandler.IsProductRow(row) && !ProductNavigationHandler.IsCatalogRow(row) && (!ProductFilterPolicy.Include(ReadState(row), Same(row, _retainedRow) || Same(row, input._focus), _mode) || (_outOfStockOnly && TryReadOutOfStock(row, out var stock) && !stock)));
        }

        /// <summary>
        /// Reads child 10002 only while it is live, visible and active in the hierarchy. Otherwise
        /// the formatter gets null text and decides the result.
        /// </summary>
        private static bool TryReadOutOfStock(SerializableControl row, out bool outOfStock) {
            TextSpriteControl valueControl = null;
            if (row.GetDetachedByIndex(10002)?.TryCast<TextSpriteControl>() is TextSpriteControl value && value && value.Visible && value.gameObject.activeInHierarchy) valueControl = value;
            return ProductRowFormatter.TryReadOutOfStock(valueControl?._text, out outOfStock);
        }

        /// <summary>
        /// Returns an empty string when child 10016 is missing, destroyed, hidden or inactive.
        /// </summary>
        private static string ReadState(SerializableControl row) {
            if (row.GetDetachedByIndex(10016)?.TryCast<TextSpriteControl>() is not TextSpriteControl state || !state || !state.Visible || !state.gameObject.activeInHierarchy) return string.Empty;
            return TextSanitizer.Clean(state._text);
        }

        /// <summary>
        /// Only "stock" and "empty" go to the native stock event. Every other key goes through a
        /// refresh expression.
        /// </summary>
        internal static bool Submit(InputManager input, string key) {
            try {
                var mode = _mode;
                if (key is "stock" or "empty") {
                    if (!TryReadStock(input, out var stock)) return false;
                    var requested = key == "stock" ? ProductStockFilterMode.InStock : ProductStockFilterMode.OutOfStock;
                    // The current mode combines the native flag with the reader's out-of-stock
                    // override, and the requested mode is toggled against it.
                    var next = ProductFilterPolicy.ToggleStock(ProductFilterPolicy.StockMode(stock, _outOfStockOnly), requested);
                    var accepted = input._controller.SendEvent(ScriptData.Create(ProductFilterPolicy.StockEvent(next)).Cast<IScriptValue>(), new ScriptDictionary());
                    // The override is written only after the game accepts the event.
                    if (!accepted) ReportFailure("The native stock filter was rejected."); else _outOfStockOnly = next == ProductStockFilterMode.OutOfStock;
                    return accepted;
                }
                var expression = ProductFilterPolicy.RefreshExpression(key);
                // The new mode is held in a local and committed below only after the refresh
                // succeeds. An unrecognized key or a rejected refresh leaves _mode unchanged.
                if (key is "listed" or "unlisted") mode = ProductFilterPolicy.Toggle(_mode, key == "listed" ? ProductFilterMode.Listed : ProductFilterMode.Unlisted);
                if (expression == null) { ReportFailure("Unrecognized accessible product filter."); return false; }
                if (!RefreshNative(input._controller, expression)) { ReportFailure("The native product filter refresh was rejected."); return false; }
                // The retained row is dropped because the refresh rebuilds the list.
                _retainedRow = null; _mode = mode; DebugLogger.Log(LogCategory.Handler, "ProductFilter", $"key={key};mode={_mode};focus={input.GetNav()}"); return true;
            } catch (Exception ex) { DebugLogger.Error("The native product list refresh failed.", ex); ScreenReader.Say(Loc.Get("product_filter_failed"), true); return false; }
        }

        /// <summary>
        /// Builds the array label, file, type, expression, empty dictionary, true, empty string. It
        /// parses this back through the game's Event constructor and checks that each field lands
        /// where expected before sending. A mismatch throws, and Submit catches and reports it.
        /// </summary>
        private static bool RefreshNative(Controller controller, string expression) {
            var data = new ScriptArray();
            foreach (var value in new[] { "*update_item", "item", "callback", expression }) data.Add(ScriptData.Create(value).Cast<IScriptValue>());
            data.Add(new ScriptDictionary().Cast<IScriptValue>()); data.Add(ScriptData.True.Cast<IScriptValue>()); data.Add(ScriptData.Create(string.Empty).Cast<IScriptValue>());
            var call = new Il2CppNVLMaker.Event(string.Empty, EventExtensions.CreateEventArgs(data));
            if (call.file != "item" || call.label != "*update_item" || call.type != "callback" || call.exp != expression || !call.enable) throw new InvalidOperationException("Native product refresh descriptor validation failed.");
            return controller.SendEvent(data.Cast<IScriptValue>(), new ScriptDictionary());
        }

        // Reacting to the native stock mode is narrower than refreshing: it only resets the readable per-product override, leaving the shelf filter untouched.
        internal static void ObserveStockFilter() { _retainedRow = null; _outOfStockOnly = false; DebugLogger.Log(LogCategory.Handler, "ProductFilter", "Native stock filter changed; shelf filter preserved, reader stock override cleared."); }

        /// <summary>
        /// Non-stock keys describe with a stock value of false, so only stock keys need a readable
        /// native setting.
        /// </summary>
        internal static string DescribeCheckbox(InputManager input, string key) {
            var stock = false;
            if (key is "stock" or "empty" && !TryReadStock(input, out stock)) return Loc.Get("product_filter_failed");
            return ProductFilterPolicy.CheckboxLabel(key, _mode, ProductFilterPolicy.StockMode(stock, _outOfStockOnly));
        }

        /// <summary>
        /// Reads "fliter_soldout" from the script value "f", defaulting to false when the entry is
        /// absent. Any exception is logged, spoken and returns false.
        /// </summary>
        private static bool TryReadStock(InputManager input, out bool stock) {
            stock = false;
            try {
                var settings = input._controller.EvalScript("f", null)?.TryCast<ScriptDictionary>();
                if (settings == null) { ReportFailure("Native product UI settings are unavailable."); return false; }
                stock = settings.GetBool("fliter_soldout", false); return true;
            } catch (Exception ex) { DebugLogger.Error("Reading native product stock filter failed", ex); ScreenReader.Say(Loc.Get("product_filter_failed"), true); return false; }
        }

        private static void ReportFailure(string reason) { DebugLogger.Warning(reason); ScreenReader.Say(Loc.Get("product_filter_failed"), true); }

        /// <summary>
        /// Clears all shared state, returning to no shelf filter and no stock override.
        /// </summary>
        internal static void Reset() { _page = null; _retainedRow = null; _mode = ProductFilterMode.All; _outOfStockOnly = false; }

        /// <summary>
        /// Acts only for the tracked page. It writes False straight into the global "f" dictionary,
        /// with no event, and then resets whether or not that write happened.
        /// </summary>
        internal static void Destroying(SerializableControl row) {
            if (!Same(row, _page)) return;
            var variables = row._controller?._executor?._contexts?.global?.variables;
            var settings = variables != null && variables.ContainsKey("f") ? variables["f"]?.TryCast<ScriptDictionary>() : null;
            if (settings == null) { ReportFailure("The closing product page has no native UI settings; its stock filter could not be cleared."); }
            else { settings["fliter_soldout"] = ScriptData.False.Cast<IScriptValue>(); DebugLogger.Log(LogCategory.Handler, "ProductFilter", "Closed operational page; native and reader stock filters cleared."); }
            Reset();
        }
    }

    /// <summary>
    /// The prefix records before the call whether a native stock button was sent on a listing page.
    /// </summary>
    [HarmonyPatch(typeof(Controller), nameof(Controller.SendEvent), typeof(IScriptValue), typeof(ScriptDictionary))]
    internal static class ProductFilterStockPatch
    {
        [HarmonyPrefix] private static void Prefix(Controller __instance, IScriptValue val, out bool __state) { var key = val?.TryCast<ScriptDataString>()?.AsString(); __state = key is "btn_fliter_only" or "btn_fliter_all" && ProductListingHandler.IsPage(__instance.GetInput()); }
        /// <summary>
        /// The postfix clears the reader's override only when the game accepted that event.
        /// </summary>
        [HarmonyPostfix] private static void Postfix(bool __state, bool __result) { if (__state && __result) ProductFilterHandler.ObserveStockFilter(); }
    }
}
