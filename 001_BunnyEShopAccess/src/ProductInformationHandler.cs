/*
 * Presents a temporary pane over the product listing page that reads up to three activity rows
 * aloud. A Right arrow press makes Update remember the current focus, build the shared Rows list
 * and move focus into it. While the pane owns the page, SelectGroup limits navigation to Rows,
 * TryGetLabel supplies their spoken text, and the focus patch keeps native Focus away from them.
 * Confirming on Back or cancelling calls RestoreAction, which returns focus to the remembered
 * control and clears Rows.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppNVLMaker;
using UnityEngine;
namespace BunnyEShopAccess;
// The shelf list builds, shows, and hides this modal before submitting selection, so keep a temporary live reader.
internal static partial class ProductInformationHandler {
    /// <summary>
    /// Text is the formatted wording read in place of the control's native text. Rows are matched
    /// to controls by native pointer, not by reference.
    /// </summary>
    private sealed record ReviewRow(SerializableControl Control, string Text);
    /// <summary>
    /// After any capture, the list holds the heading first, then the activity rows or the empty
    /// placeholder, then Back. It therefore always has at least three entries, so Rows[1] always
    /// exists.
    /// </summary>
    static readonly List<ReviewRow> Rows = [];
    static SerializableControl _page, _returnAction;
    static bool _active, _restoreOnResume;
    /// <summary>
    /// Rises when the pane opens and on each NotifyBrowse call while focus is on a pane row, so
    /// readers see a counter that changes on every such move.
    /// </summary>
    internal static long FocusRevision { get; private set; }

    internal static void NotifyBrowse(InputManager input) { if (CanReview(input)) FocusRevision++; }

    /// <summary>
    /// The pane lives on the product listing page 7000; its activity frame is the 7800 header,
    /// which holds the activity rows 7801 to 7803.
    /// </summary>
    static bool TryGetPage(InputManager input, out SerializableControl page, out SerializableControl activity) {
        page = activity = null;
        if (!ProductListingHandler.IsPage(input)) return false;
        page = input._controller.GetSprite(7000);
        activity = input._controller.GetSprite(7800);
        return true;
    }

    /// <summary>
    /// Right arrow opens the pane: the current focus is kept as the return action, the rows are
    /// read, and focus enters the first row after the heading. An open pane or the product details
    /// message keeps the key.
    /// </summary>
    internal static void Update(InputManager input) {
        // Only a fresh Right arrow press without modifiers opens the pane. It never opens while
        // the pane is already open for this page or while the product details message is current.
        if (!Application.isFocused || MenuBoundaryNavigationHandler.HasModifier() || !Input.GetKeyDown(KeyCode.RightArrow) ||
            OwnsGroup(input) || ProductDetailsMessageHandler.IsCurrent(input) || !TryGetPage(input, out var page, out var activity)) return;
        // Captured before the rows are read, because FindReturnAction rejects any control that is
        // already a pane row.
        _returnAction = FindReturnAction(input);
        CaptureVisibleRows(input, activity);
        _page = page;
        _active = true;
        FocusRevision++;
        // Rows[1] skips the heading and lands on the first activity row or on the empty
        // placeholder.
        var entered = input.EnterNav(Rows[1].Control);
        DebugLogger.Log(LogCategory.Handler, "ProductInformation", $"open;rows={Rows.Count};entered={entered}");
        if (entered) return;
        // When entry fails, all pane state is dropped so OwnsGroup stops claiming the page.
        Reset();
        ReportFailure();
    }

    /// <summary>
    /// While the pane is open, navigation holds only its rows, heading first and Back last.
    /// </summary>
    internal static void SelectGroup(InputManager input, List<SerializableControl> controls) {
        // Leaves the caller's list untouched unless the pane is open on the same page object it
        // was opened on.
        if (!OwnsGroup(input)) return;
        controls.Clear();
        foreach (var row in Rows) controls.Add(row.Control);
    }

    internal static bool TryGetLabel(SerializableControl control, out string label) {
        label = string.Empty;
        if (control is null || !control || control._controller is null || !OwnsGroup(control._controller.GetInput())) return false;
        var pointer = GameAccess.PointerOf(control);
        foreach (var row in Rows) if (GameAccess.PointerOf(row.Control) == pointer) { label = row.Text; return true; }
        return false;
    }

    internal static void RefreshLive(InputManager input) {
        if (!OwnsGroup(input) || !TryGetPage(input, out _, out var activity)) return;
        // Whether focus was on a pane row must be checked against the old rows, before
        // CaptureVisibleRows replaces them.
        var wasInformation = IsInformation(input._focus);
        CaptureVisibleRows(input, activity);
        // If the refreshed rows no longer contain the focused control, focus moves back to the
        // first activity row.
        if (wasInformation && !IsInformation(input._focus) && !input.EnterNav(Rows[1].Control)) ReportFailure();
    }

    static SerializableControl FindReturnAction(InputManager input) {
        // Falls back to the first top-level control when the current focus is missing, invalid or
        // already inside the pane. The pooled list is released in the finally block even when it
        // is empty.
        if (input._focus is not null && input.IsValidNav(input._focus) && !IsInformation(input._focus)) return input._focus;
        var controls = input.GetTopControls();
        try {
            return controls is { Count: > 0 } ? controls[0] : null;
        } finally {
            if (controls is not null) ListPool<SerializableControl>.Release(controls);
        }
    }

    static void CaptureVisibleRows(InputManager input, SerializableControl activity) {
        Rows.Clear();
        for (var index = 7801; index <= 7803; index++) {
            var label = input._controller.GetSprite(index)?.TryCast<TextSpriteControl>();
            // A row is kept only if it is visible, active, non-transparent, navigable, inside the
            // activity frame, and its native text can be formatted.
            if (label is { } row && row.Visible && row.gameObject.activeInHierarchy && row.Alpha > 0f && input.IsValidNav(row) &&
                TitlePageNavigationHandler.BelongsTo(row, activity) && ProductActivityFormatter.TryFormat(row._text, out var text))
                Rows.Add(new(row, text));
        }
        // Sorts by descending world y so higher rows come first. For example, rows at y 2.0, 0.5
        // and 1.2 are read in the order 2.0, 1.2, 0.5.
        Rows.Sort((left, right) => right.Control.transform.position.y.CompareTo(left.Control.transform.position.y));
        // With no readable rows, the activity frame itself stands in so the pane still has an
        // entry to focus.
        if (Rows.Count == 0) Rows.Add(new(activity, Loc.Get("product_activity_empty")));
        Rows.Insert(0, new(activity.ParentControl, Loc.Get("product_activity_heading")));
        // Back is always last and uses control 7009, the only row on which ConfirmReturn acts.
        Rows.Add(new(input._controller.GetSprite(7009), Loc.Get("event_back")));
    }

    internal static bool IsInformation(SerializableControl control) {
        var pointer = GameAccess.PointerOf(control);
        // A zero pointer means there is no control, so it never matches a row.
        if (pointer == IntPtr.Zero) return false;
        foreach (var row in Rows) if (GameAccess.PointerOf(row.Control) == pointer) return true;
        return false;
    }

    internal static void ConfirmReturn(InputManager input) {
        if (!CanReview(input)) return;
        // Only Enter or keypad Enter on the Back row closes the pane. Other confirmations on a row
        // are consumed by the confirm patch and do nothing.
        if (input._focus?.Index == 7009 && Application.isFocused && !MenuBoundaryNavigationHandler.HasModifier() &&
            (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))) RestoreAction(input);
    }

    /// <summary>
    /// Returns true only when the pane was open, which tells the caller the cancel was used.
    /// </summary>
    internal static bool CancelPane(InputManager input) {
        if (!OwnsGroup(input)) return false;
        RestoreAction(input);
        return true;
    }

    static void RestoreAction(InputManager input) {
        // Cleared first, so OwnsGroup is false from here on even if restoring fails.
        _active = false;
        // No attempt is made unless the remembered control still exists and is navigable;
        // otherwise failure is reported.
        var restored = _returnAction is not null && _returnAction && input.IsValidNav(_returnAction) && input.EnterNav(_returnAction);
        Rows.Clear();
        DebugLogger.Log(LogCategory.Handler, "ProductInformation", $"restore={restored};navigation={input.GetNav()}");
        if (!restored) ReportFailure();
    }

    static void ReportFailure() {
        DebugLogger.Warning("Product activity navigation could not enter or restore a native control.");
        ScreenReader.Say(Loc.Get("product_activity_failed"), true);
    }

    internal static void Reset() { Rows.Clear(); _page = _returnAction = null; _active = _restoreOnResume = false; }
    /// <summary>
    /// The page is compared by pointer, so ownership ends once the listing page becomes a different
    /// object.
    /// </summary>
    internal static bool OwnsGroup(InputManager input) => _active && TryGetPage(input, out var page, out _) && GameAccess.PointerOf(page) == GameAccess.PointerOf(_page);
    internal static bool CanReview(InputManager input) => OwnsGroup(input) && IsInformation(input._focus);
}

/// <summary>
/// Returning false skips native Focus for every pane row, including the heading and Back.
/// </summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
internal static class ProductInformationFocusPatch { [HarmonyPrefix] static bool Prefix(SerializableControl sc) => !ProductInformationHandler.IsInformation(sc); }

// Swallow confirmation on finish text before InputManager.Focus triggers its native return action.
internal static class ProductInformationConfirmPatch {
    internal static bool Handle(InputManager __instance) {
        // Returns false, leaving input to the game, unless focus is on a pane row, cancel is not
        // pressed and confirm is pressed.
        if (!ProductInformationHandler.CanReview(__instance) || __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed()) return false;
        ProductInformationHandler.ConfirmReturn(__instance);
        // The confirmation is consumed whether or not ConfirmReturn closed the pane.
        ReadOnlyConfirmationHandler.Consume(__instance, "ProductInformation");
        return true;
    }
}
