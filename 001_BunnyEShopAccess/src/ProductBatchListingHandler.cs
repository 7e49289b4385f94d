/*
 * Runs one batch of listing or unlisting over the product rows visible when it starts, feeding
 * them one at a time to ProductListingHandler at executor event boundaries. Start snapshots the
 * rows whose shelf status differs from the target, along with the page sprite and the filter
 * pane's focus revision. UpdateAtEventBoundary queues the next row only while no item is waiting,
 * and CompleteItem, passed as the callback, clears the wait and counts the outcome. OwnsRequest
 * ties the batch to that page, revision and focused batch cell; once any of these changes, the
 * next boundary resets silently. All state is static, so at most one batch exists at a time.
 */
using System;
using System.Collections.Generic;

namespace BunnyEShopAccess;

/// <summary>
/// Drive a batch of native listing or unlisting actions over the visible
/// product rows. Failed or cancelled items stop the batch.
/// </summary>
internal static class ProductBatchListingHandler
{
    /// <summary>
    /// Sprite index of the product page; its identity is compared by native pointer, not by
    /// reference.
    /// </summary>
    private const int PagePanel = 7000;
    private const int StatusDetachedIndex = 10016;
    /// <summary>
    /// Status text of a listed row, compared after TextSanitizer.Clean; Unlisted is the other
    /// target.
    /// </summary>
    private const string Listed = "上架";
    private const string Unlisted = "下架";

    /// <summary>
    /// Non-null marks a running batch; Start refuses to begin while it is set.
    /// </summary>
    private static Il2CppNVLMaker.SerializableControl? _page;
    private static readonly List<Il2CppNVLMaker.SpriteControl> Rows = new();
    private static long _focusRevision;
    private static bool _list;
    /// <summary>
    /// True from the moment QueueBatch accepts a row until CompleteItem runs; it blocks queuing a
    /// second row meanwhile.
    /// </summary>
    private static bool _waiting;
    /// <summary>
    /// Advanced only when QueueBatch accepts, so while an item is waiting it already points one
    /// past that item.
    /// </summary>
    private static int _next;
    private static int _changed;
    private static int _unavailable;

    internal static bool OwnsRequest(Il2CppNVLMaker.InputManager input)
    {
        // The second _page test is Unity's truth check, which fails once the native object is
        // destroyed. The batch also stops owning the request if the filter pane's revision moved,
        // the pane is pending, or the matching batch cell lost focus.
        return _page is not null
               && _page
               && GameAccess.PointerOf(_page) == GameAccess.PointerOf(input._controller.GetSprite(PagePanel))
               && _focusRevision == ProductFilterPaneHandler.FocusRevision
               && !ProductFilterPaneHandler.IsPending
               && ProductFilterCheckboxHandler.IsBatchFocused(input, _list);
    }

    internal static void Start(Il2CppNVLMaker.InputManager input, bool list)
    {
        // A running batch or a busy single listing blocks a new start.
        if (_page is not null || ProductListingHandler.IsBusy) return;
        if (!ProductFilterCheckboxHandler.IsBatchFocused(input, list)) return;

        var targets = new List<Il2CppNVLMaker.SpriteControl>();
        // Rows are deduplicated by native pointer, so a control listed twice is queued once.
        var unique = new HashSet<nint>();
        var controls = input.GetTopControls();
        try
        {
            foreach (var control in controls)
            {
                if (!ProductNavigationHandler.IsProductRow(control)
                    || ProductNavigationHandler.IsCatalogRow(control)) continue;
                var status = control.GetDetachedByIndex(StatusDetachedIndex)
                                 ?.TryCast<Il2CppNVLMaker.TextSpriteControl>();
                // A hidden or inactive status control reads as empty text.
                string current = status is not null && status && status.Visible
                                 && status.gameObject.activeInHierarchy
                    ? TextSanitizer.Clean(status._text)
                    : string.Empty;
                // One unreadable status aborts the whole batch before anything is queued or any
                // state is committed.
                if (!ProductFilterPolicy.IsKnown(current))
                {
                    DebugLogger.Warning("Batch shelf snapshot contains an unreadable native status; no action was queued.");
                    ScreenReader.Say(Loc.Get("product_batch_failed"), interrupt: true);
                    return;
                }
                // Skip a row already at the target.
                if (current != (list ? Listed : Unlisted)
                    && unique.Add(GameAccess.PointerOf(control)))
                    targets.Add(control.TryCast<Il2CppNVLMaker.SpriteControl>());
            }
        }
        finally
        {
            // The pooled list is released even on the early return above.
            Il2CppNVLMaker.ListPool<Il2CppNVLMaker.SerializableControl>.Release(controls);
        }

        if (targets.Count == 0)
        {
            ScreenReader.Say(Loc.Get(list ? "product_batch_no_list" : "product_batch_no_unlist"), interrupt: true);
            return;
        }
        // State is committed only after the snapshot passed every row check.
        _page = input._controller.GetSprite(PagePanel);
        _focusRevision = ProductFilterPaneHandler.FocusRevision;
        _list = list;
        Rows.AddRange(targets);
        DebugLogger.Log(LogCategory.Handler, "ProductBatch",
            $"start;list={list};targets={Rows.Count};page={_page!.UID}");
    }

    /// <summary>
    /// Queues the next row once the previous one has completed; a row the listing handler does not
    /// take yet is offered again at the next boundary. When every row is done, the changed and
    /// restricted counts are spoken and the batch ends. A batch that lost its request ends silently.
    /// </summary>
    internal static void UpdateAtEventBoundary(Il2CppNVLMaker.Executor executor)
    {
        // The waiting flag keeps a queued item from being overtaken; only the boundary after its
        // callback continues.
        if (_page is null || _waiting) return;
        var controller = _page._controller;
        // Only the executor that owns the page's controller advances the batch.
        if (controller is null
            || GameAccess.PointerOf(controller._executor) != GameAccess.PointerOf(executor)) return;
        var input = controller.GetInput();
        if (!OwnsRequest(input))
        {
            Reset();
            return;
        }
        if (_next < Rows.Count)
        {
            // If the listing handler declines the row, _next stays put and the same row is offered
            // at the next boundary.
            if (ProductListingHandler.QueueBatch(input, Rows[_next], _list, CompleteItem))
            {
                _waiting = true;
                _next++;
            }
            return;
        }
        // Reached once every row has completed; for example 3 rows with 2 Changed and 1
        // Unavailable give the listed message with 2, followed by the restricted message with 1.
        string summary = Loc.Get(_list ? "product_batch_listed" : "product_batch_unlisted", _changed);
        if (_unavailable > 0) summary += Loc.Get("product_batch_restricted", _unavailable);
        DebugLogger.Log(LogCategory.Handler, "ProductBatch",
            $"done;changed={_changed};unavailable={_unavailable}");
        // Reset runs before speaking, so the summary is spoken once and the next boundary finds no
        // batch.
        Reset();
        ScreenReader.Say(summary, interrupt: true);
    }

    private static void CompleteItem(ProductListingOutcome outcome)
    {
        _waiting = false;
        DebugLogger.Log(LogCategory.Handler, "ProductBatch", $"item={_next};outcome={outcome}");
        // Outcomes other than the four named ones only clear the wait, and the batch moves on.
        if (outcome == ProductListingOutcome.Changed) _changed++;
        else if (outcome == ProductListingOutcome.Unavailable) _unavailable++;
        else if (outcome is ProductListingOutcome.Cancelled or ProductListingOutcome.Failed)
        {
            // Cancelled ends the batch silently; Failed also announces failure. Counts gathered so
            // far are discarded unspoken.
            Reset();
            if (outcome == ProductListingOutcome.Failed)
                ScreenReader.Say(Loc.Get("product_batch_failed"), interrupt: true);
        }
    }

    internal static void Reset()
    {
        // Also withdraws any request still held by the listing handler, so an item whose callback
        // never came is not left queued.
        ProductListingHandler.CancelBatchRequest();
        Rows.Clear();
        _page = null;
        _focusRevision = 0;
        _waiting = _list = false;
        _next = _changed = _unavailable = 0;
    }
}
