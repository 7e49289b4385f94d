/*
 * Folds the product page's filter checkboxes and two batch actions into one anchor control that
 * navigation lists first, tracking the selected header cell in _cell. Prepare resolves the anchor
 * from ProductFilterPaneHandler and resets state whenever the page sprite changes, so most entry
 * points call it first. LateUpdate enters focus on the first product result the first time a page
 * is seen, and after a suspension it restores the last remembered focus. Move, Boundary and
 * HandleHorizontal turn arrow keys into cell changes through ProductHeaderGridPolicy, each ending
 * in Select, which re-enters the anchor so its label is read again. HandleInput toggles a filter
 * through the pane or starts ProductBatchListingHandler from a batch cell.
 */
using System.Collections.Generic;

using Key = UnityEngine.KeyCode;

namespace BunnyEShopAccess;

/// <summary>
/// Present the product page's filter checkboxes and batch list/unlist actions
/// as a two-column header grid on one anchor control placed first in
/// navigation. Down leaves for the products; entering the page focuses the
/// first result.
/// </summary>
internal static class ProductFilterCheckboxHandler
{
    /// <summary>
    /// Page and filter panel sprite indices. ListCell is the batch-list cell, and the unlist cell
    /// is ListCell + 1.
    /// </summary>
    private const int PagePanel = 7000;
    private const int FilterPanel = 7705;
    private const int ListCell = 4;

    private static Il2CppNVLMaker.SerializableControl? _page;
    private static Il2CppNVLMaker.SerializableControl? _anchor;
    // Selected header cell; starts at the batch list cell.
    private static int _cell = ListCell;
    /// <summary>
    /// Last valid focus, used to restore position after a suspension.
    /// </summary>
    private static Il2CppNVLMaker.SerializableControl? _lastFocus;
    /// <summary>
    /// True when a new page has been seen and the first product result has not yet been entered.
    /// </summary>
    private static bool _initial;
    /// <summary>
    /// True when the anchor vanished while a page was tracked, so focus is re-entered once the
    /// anchor is back.
    /// </summary>
    private static bool _suspended;

    private static IReadOnlyList<string> Keys => ProductFilterPolicy.CheckboxKeys;

    /// <summary>
    /// Native pointer comparison; two nulls are never the same.
    /// </summary>
    private static bool Same(Il2CppNVLMaker.SerializableControl? a, Il2CppNVLMaker.SerializableControl? b)
        => a is not null && b is not null && GameAccess.PointerOf(a) == GameAccess.PointerOf(b);

    private static bool Prepare(Il2CppNVLMaker.InputManager input)
    {
        Il2CppNVLMaker.SerializableControl? group = ProductFilterPaneHandler.CheckboxAnchor(input);
        if (group is null) return false;
        Il2CppNVLMaker.SerializableControl page = input._controller.GetSprite(PagePanel);
        // A different page sprite drops all per-page state and schedules a first entry.
        if (!Same(page, _page))
        {
            Reset();
            _page = page;
            _initial = true;
        }
        _anchor = group;
        return true;
    }

    internal static bool IsFocused(Il2CppNVLMaker.InputManager input)
        => Prepare(input) && Same(input._focus, _anchor);

    /// <summary>
    /// Example: with _cell 4 this is true for list and false for unlist, which needs _cell 5.
    /// </summary>
    internal static bool IsBatchFocused(Il2CppNVLMaker.InputManager input, bool list)
        => IsFocused(input)
           && _cell == ListCell + (list ? 0 : 1);

    internal static bool HandleHorizontal(Il2CppNVLMaker.InputManager input)
    {
        if (!IsFocused(input)) return false;
        // Once the anchor is focused, horizontal input is consumed even when ignored, so native
        // navigation never moves off it sideways.
        if (ProductFilterPaneHandler.IsPending || !UnityEngine.Application.isFocused
            || MenuBoundaryNavigationHandler.HasModifier()) return true;
        bool left = UnityEngine.Input.GetKeyDown(Key.LeftArrow);
        bool right = UnityEngine.Input.GetKeyDown(Key.RightArrow);
        // Left and right together, or either while Up or Down is held, does nothing.
        if (left == right || UnityEngine.Input.GetKey(Key.UpArrow)
            || UnityEngine.Input.GetKey(Key.DownArrow)) return true;
        int next = ProductHeaderGridPolicy.Horizontal(_cell, left ? -1 : 1);
        if (next != _cell) Select(input, next);
        return true;
    }

    internal static void Prepend(Il2CppNVLMaker.InputManager input,
                                 List<Il2CppNVLMaker.SerializableControl> controls)
    {
        if (!Prepare(input)) return;
        // Any existing copy of the anchor is removed before it is inserted at index 0, so it
        // appears exactly once and first.
        controls.RemoveAll(c => Same(c, _anchor));
        controls.Insert(0, _anchor!);
    }

    internal static void LateUpdate(GameAccess access, Il2CppNVLMaker.InputManager input)
    {
        if (!Prepare(input))
        {
            // Losing the anchor while a page is tracked marks a suspension for the next successful
            // Prepare.
            if (_page is not null) _suspended = true;
            return;
        }
        // Waits while the filter pane is busy or the executor is still running events.
        if (ProductFilterPaneHandler.IsPending || !input._controller._executor.IsStable()) return;
        Il2CppNVLMaker.SerializableControl? panel = input._controller.GetSprite(FilterPanel);
        if (panel is null || !panel
            || !TitlePageNavigationHandler.BelongsTo(panel, _page!)) return;

        // Remember valid user focus; re-enter only on first entry or after a
        // suspension.
        if (!_initial && input._focus != null && input.IsValidNav(input._focus))
        {
            _lastFocus = input._focus;
            _suspended = false;
            return;
        }
        // With valid focus already recorded above, nothing needs re-entering.
        if (!_initial && !_suspended) return;

        ProductNavigationHandler.Refresh(access, input);
        var topControls = input.GetTopControls();
        try
        {
            // At least two controls are needed, so that a product can follow the header.
            if (topControls is null || topControls.Count < 2) return;
            Il2CppNVLMaker.SerializableControl target = ProductFilterPaneHandler.FirstResult(topControls);
            // After a suspension the remembered control wins if it is still listed; otherwise the
            // first result is used.
            if (!_initial)
                foreach (var control in topControls)
                    if (Same(control, _lastFocus)) { target = control; break; }
            // Cleared before entering, so a failed entry is reported once rather than retried
            // every frame.
            _initial = _suspended = false;
            _lastFocus = target;
            bool entered = input.EnterNav(target);
            DebugLogger.Log(LogCategory.Handler, "ProductFilterCheckbox",
                $"entry={target.Index};entered={entered}");
            if (!entered) ReportFailure();
        }
        finally
        {
            if (topControls is not null) Il2CppNVLMaker.ListPool<Il2CppNVLMaker.SerializableControl>.Release(topControls);
        }
    }

    internal static bool Move(Il2CppNVLMaker.InputManager input, int offset)
    {
        if (!Prepare(input)) return false;
        if (ProductFilterPaneHandler.IsPending) return true;
        if (Same(input._focus, _anchor))
        {
            // Moving down past the header's last row returns false so native navigation moves onto
            // the products.
            if (ProductHeaderGridPolicy.LeavesForProducts(_cell, offset)) return false;
            int next = ProductHeaderGridPolicy.Vertical(_cell, offset);
            if (next != _cell) Select(input, next);
            return true;
        }

        var topControls = input.GetTopControls();
        try
        {
            if (topControls is null || topControls.Count < 2) return false;
            // Up from index 1, the first control after the anchor, goes back into the header at
            // the cell FromProducts chooses.
            if (offset < 0 && Same(input._focus, topControls[1]))
            {
                Select(input, ProductHeaderGridPolicy.FromProducts(_cell));
                return true;
            }
            // With no focus at all, the first result is entered instead of letting native
            // navigation guess.
            if (input._focus == null)
            {
                if (!input.EnterNav(ProductFilterPaneHandler.FirstResult(topControls))) ReportFailure();
                return true;
            }
        }
        finally
        {
            if (topControls is not null) Il2CppNVLMaker.ListPool<Il2CppNVLMaker.SerializableControl>.Release(topControls);
        }
        // Any other focused product keeps native vertical navigation.
        return false;
    }

    internal static bool Boundary(Il2CppNVLMaker.InputManager input, bool home)
    {
        if (!Prepare(input)) return false;
        if (ProductFilterPaneHandler.IsPending) return true;
        // Home selects the header's first cell; End is left to the product list.
        if (!home) return false;
        // Select still runs when cell 0 is already chosen but focus sits on a product, moving
        // focus back up.
        if (_cell != 0 || !Same(input._focus, _anchor))
            Select(input, 0);
        return true;
    }

    private static void Select(Il2CppNVLMaker.InputManager input, int cell)
    {
        _cell = cell;
        // The anchor is recorded as the last focus so that a later suspension restores the header.
        _lastFocus = _anchor;
        ProductFilterPaneHandler.NotifyFocusChanged();
        if (!input.EnterNav(_anchor!)) ReportFailure();
        DebugLogger.Log(LogCategory.Handler, "ProductFilterCheckbox",
            $"cell={_cell};row={_cell / 2};column={_cell % 2}");
    }

    internal static void RestoreAfterRefresh(Il2CppNVLMaker.InputManager input)
    {
        // Re-selects the current cell, re-entering the anchor after the native list is rebuilt.
        if (Prepare(input)) Select(input, _cell);
    }

    internal static bool TryGetLabel(Il2CppNVLMaker.SerializableControl? control, out string label)
    {
        label = string.Empty;
        if (control is null || !control || control._controller == null
            || !Prepare(control._controller.GetInput()) || !Same(control, _anchor))
            return false;
        // Filter cells are described through the pane using their key, and the two batch cells by
        // fixed labels.
        label = ProductHeaderGridPolicy.IsFilter(_cell)
            ? ProductFilterHandler.DescribeCheckbox(control._controller.GetInput(), Keys[_cell])
            : Loc.Get(_cell == ListCell ? "product_batch_list" : "product_batch_unlist");
        return true;
    }

    internal static bool HandleInput(Il2CppNVLMaker.InputManager input)
    {
        if (!IsFocused(input) || input.CancelKeyPressed()) return false;
        // Nothing is handled unless Space is held or the native confirm fired; cancel is always
        // left to other handlers.
        if (!UnityEngine.Input.GetKey(Key.Space) && !input.ConfirmKeyPressed()) return false;
        if (ProductFilterPaneHandler.IsPending || !UnityEngine.Application.isFocused
            || MenuBoundaryNavigationHandler.HasModifier()) return true;
        bool enter = UnityEngine.Input.GetKeyDown(Key.Return)
                     || UnityEngine.Input.GetKeyDown(Key.KeypadEnter);
        // Activation depends on the policy for this cell given a fresh Space press or a fresh
        // Enter press; a held key does nothing but is still consumed.
        if (ProductHeaderGridPolicy.Activates(_cell, UnityEngine.Input.GetKeyDown(Key.Space), enter))
        {
            if (ProductHeaderGridPolicy.IsFilter(_cell))
                ProductFilterPaneHandler.QueueCheckbox(Keys[_cell]);
            else ProductBatchListingHandler.Start(input, _cell == ListCell);
        }
        return true;
    }

    private static void ReportFailure()
    {
        DebugLogger.Warning("Could not focus the operational product filter header/result.");
        ScreenReader.Say(Loc.Get("product_filter_failed"), interrupt: true);
    }

    internal static void Reset()
    {
        _lastFocus = null;
        _anchor = null;
        _page = null;
        // The cell returns to the batch-list cell, as at startup.
        _cell = ListCell;
        _initial = _suspended = false;
    }
}
