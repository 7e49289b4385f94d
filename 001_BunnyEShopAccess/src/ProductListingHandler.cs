/*
 * Changes a product's shelf state, for one product or for a batch, by sending the game's own
 * events. HandleSpace or QueueBatch stores a pending row and request flags in shared static
 * fields. The Executor.ExecuteEvents prefix then calls Update once per event pass for that row's
 * controller. Update works in stages: confirm the request is still current, select the row by
 * sending its click event if the details show another product, wait for the details to rebuild,
 * then send the list or unlist button event. Every exit goes through Finish or Reset, which clear
 * all fields; batch requests also report an outcome to their callback.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using HarmonyLib;
using Il2CppNVLMaker;
using UnityEngine;
namespace BunnyEShopAccess;
// The native Space-key list has no accessible meaning, so expose its on-shelf or off-shelf action.
internal static partial class ProductListingHandler {
    /// <summary>
    /// Non-null while a request is in progress, which blocks HandleSpace and QueueBatch from
    /// starting another.
    /// </summary>
    static SpriteControl _pendingRow;
    // Native selection and details update are processed by separate script events.
    static bool _selectionSubmitted;
    /// <summary>
    /// Description sprite 7604 as it was before the row click was sent. While 7604 is still that
    /// same object, the details are treated as not yet updated.
    /// </summary>
    static SerializableControl _previousDescription;
    /// <summary>
    /// Focus at request time; the request is cancelled as soon as focus moves elsewhere.
    /// </summary>
    static SerializableControl _requestFocus;
    /// <summary>
    /// Null for a Space request, which toggles the current state. A batch request sets true to list
    /// or false to unlist.
    /// </summary>
    static bool? _requestedList;
    /// <summary>
    /// Set only for batch requests after the button event is sent, so the next pass can report
    /// whether the state changed.
    /// </summary>
    static bool _actionSubmitted;
    /// <summary>
    /// Batch completion callback. Null marks a single Space request, which speaks its errors
    /// instead of reporting them.
    /// </summary>
    static Action<ProductListingOutcome> _completed;
    internal static bool IsBusy => _pendingRow is not null;

    static bool Shown(SerializableControl control) => control is not null && control && control.Visible && control.Alpha > 0 && control.gameObject.activeInHierarchy;

    internal static bool IsPage(InputManager input) {
        if (!input.EnableNavigation || input._controller is null || input._navs is null || input._modals is null || input._modals.Count == 0 || input._controller._popupMgr?.IsShowing() == true) return false;
        var page = input._controller.GetSprite(7000);
        var backButton = input._controller.GetSprite(7009)?.TryCast<ButtonControl>();
        var header = input._controller.GetSprite(7800);
        // The page counts only when 7000 is the topmost modal and both its Back button (bound to
        // item_return) and header 7800 are shown inside it.
        if (Shown(page) && input._modals[^1] == page.UID && Shown(backButton) && backButton.OnClick?.AsString() == "item_return" && input.IsValidNav(backButton) && TitlePageNavigationHandler.BelongsTo(backButton, page)) return Shown(header) && TitlePageNavigationHandler.BelongsTo(header, page);
        return false;
    }

    static bool IsFocusedProduct(InputManager input, SerializableControl row) => IsPage(input) && Shown(row) && !row.Disabled && ProductNavigationHandler.IsProductRow(row) && !ProductNavigationHandler.IsCatalogRow(row) && input.IsValidNav(row) && GameAccess.PointerOf(input._focus) == GameAccess.PointerOf(row);

    internal static bool HandleSpace(InputManager input) {
        if (!Application.isFocused || MenuBoundaryNavigationHandler.HasModifier() || !Input.GetKey(KeyCode.Space) || !IsFocusedProduct(input, input._focus)) return false;
        // Space is swallowed for as long as it is held on a focused product. A request starts only
        // on the key-down frame and only when none is pending.
        if (Input.GetKeyDown(KeyCode.Space) && _pendingRow is null) { _requestFocus = _pendingRow = input._focus.TryCast<SpriteControl>(); _selectionSubmitted = false; _previousDescription = null; }
        return true;
    }

    internal static bool QueueBatch(InputManager input, SpriteControl row, bool list, Action<ProductListingOutcome> completed) {
        // Rejected while another request is pending or when the batch control is not focused.
        if (IsBusy || !ProductFilterCheckboxHandler.IsBatchFocused(input, list)) return false;
        _pendingRow = row; _requestFocus = input._focus; _requestedList = list; _completed = completed;
        _selectionSubmitted = _actionSubmitted = false; _previousDescription = null;
        return true;
    }

    /// <summary>
    /// A single request also needs the row to remain the focused product; a batch request defers to
    /// ProductBatchListingHandler.OwnsRequest.
    /// </summary>
    static bool IsRequestCurrent(InputManager input, SpriteControl row) => IsPage(input) && Shown(row) && !row.Disabled && input.IsValidNav(row) && TitlePageNavigationHandler.BelongsTo(row, input._controller.GetSprite(7000)) && GameAccess.PointerOf(input._focus) == GameAccess.PointerOf(_requestFocus) && (_completed is null ? IsFocusedProduct(input, row) : ProductBatchListingHandler.OwnsRequest(input));

    /// <summary>
    /// Runs a pending request before the executor runs its queued events. The executor must be the
    /// one of the requested row's controller.
    /// </summary>
    internal static void UpdateAtEventBoundary(Executor executor) {
        var controller = _pendingRow?._controller;
        // Executors of other controllers are ignored, so the request advances only on its own
        // controller's event pass.
        if (controller is null || GameAccess.PointerOf(controller._executor) != GameAccess.PointerOf(executor)) return;
        Update(controller.GetInput());
    }

    static void Update(InputManager input) {
        var row = _pendingRow;
        if (row is null) return;
        if (!IsRequestCurrent(input, row)) { Finish(ProductListingOutcome.Cancelled); return; }
        // Each bare return below keeps the request pending, so the same stage is retried on the
        // next event pass.
        if (!input._controller.IsEventSendable(row.OnClick)) return;
        var nameLabel = input._controller.GetSprite(7603)?.TryCast<TextSpriteControl>();
        var nameCell = row.GetDetachedByIndex(10002)?.TryCast<TextSpriteControl>();
        if (!Shown(nameCell) || string.IsNullOrEmpty(nameCell._text)) { Fail("The requested product has no readable name."); return; }
        var columns = ProductRowFormatter.ReadColumns(nameCell._text);
        // The name cell must split into at least seven columns; the first column is the product
        // name and must not be empty.
        if (columns.Count < 7 || columns[0].Length == 0) { Fail("The requested product has unrecognized native columns."); return; }
        var name = columns[0];
        var stateLabel = row.GetDetachedByIndex(10016)?.TryCast<TextSpriteControl>();
        var currentState = Shown(stateLabel) ? TextSanitizer.Clean(stateLabel._text) : string.Empty;
        // Only the two known native state strings are accepted; any other text ends the request as
        // failed.
        if (currentState is not("上架" or "下架")) { Fail("The requested product has an unrecognized native shelf state."); return; }
        // With no requested direction, the action toggles: a product in state "下架" is listed and
        // one in "上架" is unlisted.
        var list = _requestedList ?? currentState == "下架";
        // After a batch submit, the outcome is read from the state label: Changed if it now shows
        // the target state, otherwise Unchanged.
        if (_actionSubmitted) { Finish(currentState == (list ? "上架" : "下架") ? ProductListingOutcome.Changed : ProductListingOutcome.Unchanged); return; }
        // A batch item already in its target state ends as Unchanged without sending anything.
        if (_requestedList is not null && currentState == (list ? "上架" : "下架")) { Finish(ProductListingOutcome.Unchanged); return; }
        // Button 7204 with event item_btn1 lists and 7205 with item_btn2 unlists; TryGetLabel
        // checks the same pairs.
        var button = input._controller.GetSprite(list ? 7204 : 7205)?.TryCast<ButtonControl>();
        var icon = button?.GetDetachedByIndex(10001)?.TryCast<SpriteControl>();
        var action = list ? "item_btn1" : "item_btn2";
        var selectedProduct = input._controller.GetEvent(row.OnClick.AsString())?.TryCast<ScriptDictionary>();
        var selectedButton = input._controller.GetEvent(action)?.TryCast<ScriptDictionary>();
        // The details belong to this row only if name label 7603 inside page 7000 shows exactly
        // the row's first column.
        var currentName = Shown(nameLabel) && TitlePageNavigationHandler.BelongsTo(nameLabel, input._controller.GetSprite(7000)) && TextSanitizer.Clean(nameLabel._text) == name;
        var matchingAction = selectedProduct is not null && selectedButton is not null && selectedProduct.ContainsKey("exp") && selectedButton.ContainsKey("exp") &&
            ProductListingPolicy.MatchesProduct(selectedProduct["exp"].AsString(), row.Index, selectedButton["exp"].AsString(), list);
        // The list order differs from the selected product, so what must be checked is the event expression of the requested row.
        if (!_selectionSubmitted && (!currentName || !matchingAction)) {
            if (!input._controller.IsEventSendable(row.OnClick)) return;
            var previousDescription = input._controller.GetSprite(7604);
            // The row click is sent at most once per request. After that, _selectionSubmitted
            // keeps this branch from running again, and later checks either wait or fail.
            if (input._controller.SendEvent(row.OnClick, new())) {
                _selectionSubmitted = true;
                _previousDescription = previousDescription;
                input._controller.OnClick();
            }
            return;
        }
        // After the selection click, waits while 7604 is still the object it was before the click.
        if (_selectionSubmitted && _previousDescription is not null && GameAccess.PointerOf(_previousDescription) == GameAccess.PointerOf(input._controller.GetSprite(7604))) return;
        // Keeps waiting until the name label shows the requested product.
        if (!currentName) return;
        // Any problem with the button's visibility, enabled state, navigability, event name or
        // icon file ends the request as Unavailable. This is spoken aloud only for Space requests.
        if (!Shown(button) || button.Disabled || !input.IsValidNav(button) || !TitlePageNavigationHandler.BelongsTo(button, input._controller.GetSprite(7000)) ||
            button.OnClick?.AsString() != action || icon?._file != (list ? "dlc_warehouse_上架商品_a" : "dlc_warehouse_下架商品_a")) {
            var incremental = _completed is not null;
            DebugLogger.Log(LogCategory.Handler, "ProductListing", $"unavailable native button;row={row.Index}");
            Finish(ProductListingOutcome.Unavailable);
            if (!incremental) ScreenReader.Say(Loc.Get("product_listing_unavailable"), true);
            return;
        }
        // The row has already been selected by this point, so a mismatch ends the request instead
        // of selecting again.
        if (!matchingAction) { Fail("The native shelf action does not match the requested product."); return; }
        if (!input._controller.IsEventSendable(button.OnClick)) return;
        // The native controller completes both the state event and its completion/input update safely.
        if (input._controller.SendEvent(button.OnClick, new())) {
            DebugLogger.Log(LogCategory.Handler, "ProductListing", $"submit={action};row={row.Index};uid={row.UID}");
            // A Space request ends right after sending. Only batch requests stay pending so the
            // result can be checked on the next pass.
            if (_completed is null) Reset();
            else _actionSubmitted = true;
            input._controller.OnClick();
        }
    }

    static void Fail(string reason) {
        // Read before Finish, because Reset clears _completed.
        var incremental = _completed is not null;
        DebugLogger.Warning(reason);
        Finish(ProductListingOutcome.Failed);
        if (!incremental) ScreenReader.Say(Loc.Get("product_listing_failed"), true);
    }

    /// <summary>
    /// The callback is read before Reset clears it and invoked afterwards, so it can queue the next
    /// batch item without IsBusy refusing it.
    /// </summary>
    static void Finish(ProductListingOutcome result) { var completed = _completed; Reset(); completed?.Invoke(result); }

    /// <summary>
    /// A pending Space request is left untouched.
    /// </summary>
    internal static void CancelBatchRequest() { if (_completed is not null) Reset(); }

    internal static bool TryGetLabel(SerializableControl control, out string label) {
        label = string.Empty;
        if (!Shown(control) || control._controller is null || !IsPage(control._controller.GetInput()) ||
            !TitlePageNavigationHandler.BelongsTo(control, control._controller.GetSprite(7000))) return false;
        var button = control.TryCast<ButtonControl>();
        var icon = button?.GetDetachedByIndex(10001)?.TryCast<SpriteControl>();
        // A button is labelled only when its index, event name and icon file all match. Otherwise
        // the label stays empty and the method returns false.
        if (control.Index == 7204 && button?.OnClick?.AsString() == "item_btn1" && icon?._file == "dlc_warehouse_上架商品_a") label = Loc.Get("product_listing_list");
        if (control.Index == 7205 && button?.OnClick?.AsString() == "item_btn2" && icon?._file == "dlc_warehouse_下架商品_a") label = Loc.Get("product_listing_unlist");
        return label.Length > 0;
    }

    internal static void RemoveActionFocus(InputManager input, List<SerializableControl> controls) {
        if (!IsPage(input)) return;
        // Drops the native list and unlist buttons from this page's navigation candidates.
        controls.RemoveAll(control => TryGetLabel(control, out _));
    }

    internal static void Reset() {
        _pendingRow = null; _selectionSubmitted = false; _previousDescription = null;
        _requestFocus = null; _requestedList = null; _completed = null; _actionSubmitted = false;
    }
}

[HarmonyPatch(typeof(Executor), nameof(Executor.ExecuteEvents))]
internal static class ProductListingEventBoundaryPatch {
    /// <summary>
    /// On every event pass, the batch handler runs before the single-row handler.
    /// </summary>
    [HarmonyPrefix] static void Prefix(Executor __instance) { ProductBatchListingHandler.UpdateAtEventBoundary(__instance); ProductListingHandler.UpdateAtEventBoundary(__instance); }
}

[HarmonyPatch(typeof(Controller), nameof(Controller.SendEvent), [typeof(string), typeof(ScriptDictionary)])]
internal static class ProductListingDirectionPatch {
    [HarmonyPrefix] static bool Prefix(Controller __instance, string name, ScriptDictionary param, ref bool __result) {
        // Only key-down and key-repeat events that carry a key parameter are examined; all other
        // events run natively.
        if (name is not ("joykeydown" or "joykeyrepeat") || param is null || !param.ContainsKey("key")) return true;
        var input = __instance.GetInput();
        if (input is null || !ProductListingHandler.IsPage(input)) return true;
        var key = param["key"].AsString();
        // Up and Down always qualify. Left and Right qualify only while the product details
        // message is current or a filter checkbox is focused.
        if (key is not ("Up" or "Down") && !((ProductDetailsMessageHandler.IsCurrent(input) || ProductFilterCheckboxHandler.IsFocused(input)) && key is "Left" or "Right")) return true;
        // The send is skipped only when the named event's definition has the label *update_key.
        // Setting __result to false tells the caller nothing was sent.
        if (__instance.GetEvent(name)?.TryCast<ScriptDictionary>() is not { } repeat || !repeat.ContainsKey("label") || repeat["label"].AsString() != "*update_key") return true;
        // Keep repeated product-list directions available across notch/safe-area edges, where Unity's native repeat conditions can stop.
        __result = false; return false;
    }
}

internal static class ProductListingPolicy {
    static readonly Regex RowExpression = new(@"\AitemButtonClickExp\(([0-9]+),([0-9]+)\)\z", RegexOptions.CultureInvariant);
    static readonly Regex ActionExpression = new(@"\Aput(On|Off)Shelf\(([0-9]+)\);playSE\('tysound_sys18'\);\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns false for null expressions or for any text that does not match its pattern from
    /// start to end.
    /// </summary>
    internal static bool MatchesProduct(string rowExpression, int rowIndex, string actionExpression, bool list) {
        if (rowExpression is null || actionExpression is null) return false;
        var rowMatch = RowExpression.Match(rowExpression);
        var actionMatch = ActionExpression.Match(actionExpression);
        // For example, "itemButtonClickExp(12,7003)" with rowIndex 7003 and
        // "putOnShelf(12);playSE('tysound_sys18');" with list true matches. Using putOffShelf, a
        // rowIndex of 7004, or a first number other than 12 in the action would not match.
        return rowMatch.Success && actionMatch.Success && int.TryParse(rowMatch.Groups[2].Value, out var index) && index == rowIndex &&
            rowMatch.Groups[1].Value == actionMatch.Groups[2].Value && actionMatch.Groups[1].Value == (list ? "On" : "Off");
    }
}
