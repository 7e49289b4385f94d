/*
 * Makes the warehouse manage page's capacity frame a navigable, read-only row. Prepend puts that
 * frame first in the navigation list and records it by native pointer in KnownRows. Update enters
 * it once for each page instance and can try to restore focus once. TryGetLabel speaks the
 * capacity, which WarehouseCapacityStatusHandler reads through two script getters. The patches
 * stop native Focus on a recorded frame and pass confirm on it to ReadOnlyConfirmationHandler,
 * while Destroying and Reset drop the stored state.
 */
using Il2CppNVLMaker;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace BunnyEShopAccess;
// Makes the game's existing output row focusable, speakable, and inert.
internal static partial class WarehouseCapacityNavigationHandler
{
    /// <summary>
    /// Frame last passed to EnterNav; its pointer is compared with the live frame's pointer to tell
    /// a new page instance from the same one.
    /// </summary>
    private static SerializableControl? _enteredFrame;
    /// <summary>
    /// Recorded frame that held focus while the same frame stayed entered; RestoreFocus returns
    /// focus to it.
    /// </summary>
    private static SerializableControl? _lastFocus;
    /// <summary>
    /// Allows one RestoreFocus try for each entry, so focus is not pulled back every frame.
    /// </summary>
    private static bool _restoreAttempted;
    /// <summary>
    /// Native pointer to frame; Prepend fills it, Destroying removes entries and Reset clears it,
    /// and every check goes through the pointer key.
    /// </summary>
    private static readonly Dictionary<IntPtr, SerializableControl> KnownRows = [];
    // Merely returns the live warehouse managing page for native initialization.
    internal static bool TryGetPage(
        InputManager input,
        out SerializableControl frame,
        out SerializableControl page)
    {
        frame = null!;
        page = null!;
        // Navigation has to be on, the input lists present and a modal open, and the exit popup
        // must not block gameplay.
        if (!input.EnableNavigation || input._controller is null || input._navs is null || input._modals is null ||
            input._modals.Count == 0 || NativeExitPopupHandler.BlocksGameplay(input))
            return false;
        // The back sprite must be visible, topmost among modals and owned by the background; the
        // candidate must be the submenu frame art, fully opaque, valid for navigation and owned by
        // the back sprite. The bare !x tests reject destroyed Unity objects that are not yet null.
        var back = input._controller.GetSprite(2300);
        var background = input._controller.GetSprite(2000);
        var candidate = input._controller.GetSprite(2301)?.TryCast<SpriteControl>();
        if (back is null || !back || background is null || !background || !background.Visible ||
            !background.gameObject.activeInHierarchy || !back.Visible ||
            !back.gameObject.activeInHierarchy || input._modals[^1] != back.UID ||
            !TitlePageNavigationHandler.BelongsTo(back, background) ||
            candidate is null || !candidate || candidate._file != "edu_submenu_frame" ||
            !candidate.Visible || !candidate.gameObject.activeInHierarchy ||
            candidate.Alpha < 1f || !input.IsValidNav(candidate) ||
            !TitlePageNavigationHandler.BelongsTo(candidate, back))
            return false;
        // The detached title tells the manage page apart from other submenus that share the same
        // frame art.
        var title = candidate.GetDetachedByIndex(20001)?.TryCast<SpriteControl>();
        if (title?._file != "edu_submenu_title_manage")
            return false;
        frame = candidate;
        page = background;
        return true;
    }
    // Do not use TryGetPage here: a newly replayed page must first initialize selection.
    internal static bool OwnsRemembered(InputManager input) =>
        input.EnableNavigation && input._controller is not null && input._navs is not null &&
        input._modals is not null && input._modals.Count > 0 && !NativeExitPopupHandler.BlocksGameplay(input) &&
        input._focus is { } row && row._controller == input._controller &&
        KnownRows.TryGetValue(GameAccess.PointerOf(row), out var known) &&
        GameAccess.PointerOf(known) == GameAccess.PointerOf(row) &&
        row.TryCast<SpriteControl>() is { _file: "edu_submenu_frame" } &&
        row is { Visible: true, enabled: true, ignoreTouch: false, Alpha: >= 1f } &&
        row.gameObject.activeInHierarchy &&
        row.GetDetachedByIndex(20001)?.TryCast<SpriteControl>() is { _file: "edu_submenu_title_manage" };
    internal static void Prepend(InputManager input, List<SerializableControl> controls)
    {
        // Removing any copy by pointer before inserting keeps the frame in the list once, and
        // always first.
        if (!TryGetPage(input, out var frame, out _)) return;
        KnownRows[GameAccess.PointerOf(frame)] = frame;
        controls.RemoveAll(candidate => GameAccess.PointerOf(candidate) == GameAccess.PointerOf(frame));
        controls.Insert(0, frame);
    }
    // Navigation can be disabled while gray-box flow controls stay hidden.
    // Re-enter once so the normal page entrance can replay through native controls.
    internal static void EnsureEntered(InputManager input)
    {
        // Leaving the page clears everything, including KnownRows.
        if (!TryGetPage(input, out var frame, out var page)) { Reset(); return; }
        // A new frame pointer means a new page, so a remembered focus from the old one is dropped;
        // on the same frame a focus that rests on the recorded frame is kept.
        if (_enteredFrame == null || GameAccess.PointerOf(_enteredFrame) != GameAccess.PointerOf(frame))
        {
            _lastFocus = null;
        }
        else if (IsInformation(input._focus))
        {
            _lastFocus = input._focus;
        }
        // Entry held if the page's _enterNav is still this frame and the frame's nav parent is
        // still the page; then only one restore try is made when focus has left the frame.
        if (_enteredFrame != null &&
            GameAccess.PointerOf(page._enterNav) == GameAccess.PointerOf(_enteredFrame) &&
            GameAccess.PointerOf(_enteredFrame._navParent) == GameAccess.PointerOf(page))
        {
            if (!IsInformation(input._focus) && !_restoreAttempted)
            {
                _restoreAttempted = true;
                RestoreFocus(input);
            }
            return;
        }
        // First entry or lost entry: record the frame and reset restore state before entering
        // again.
        _enteredFrame = frame;
        _lastFocus = null;
        _restoreAttempted = false;
        input.EnterNav(input._controller.GetSprite(2301));
    }
    /// <summary>
    /// Runs in the late phase, after the game's own navigation, so a live page is entered once
    /// through its capacity frame.
    /// </summary>
    internal static void Update(InputManager input) => EnsureEntered(input);
    /// <summary>
    /// Only a frame that Prepend stored counts; a null or dead control has pointer zero and never
    /// does.
    /// </summary>
    internal static bool IsInformation(SerializableControl? control) =>
        KnownRows.ContainsKey(GameAccess.PointerOf(control));
    /// <summary>
    /// The capacity is read only while focus rests on a remembered frame.
    /// </summary>
    internal static bool TryGetLabel(SerializableControl control, out string label)
    {
        label = string.Empty;
        var input = control._controller?.GetInput();
        // Both tests are needed: IsInformation accepts any stored pointer, while OwnsRemembered
        // checks that the row is still live and focused on its page.
        if (input is null || !IsInformation(control) || !OwnsRemembered(input)) return false;
        label = WarehouseCapacityStatusHandler.Read(input);
        return true;
    }
    internal static void Destroying(SerializableControl row)
    {
        // Forgetting the destroyed frame lets a rebuilt page be entered again, even at a reused
        // pointer.
        if (GameAccess.PointerOf(row) == GameAccess.PointerOf(_enteredFrame)) _enteredFrame = null;
        // Only recorded frames go on to the focus and dictionary cleanup.
        if (!IsInformation(row)) return;
        var input = row._controller?.GetInput();
        // Native focus is dropped before the focused frame is destroyed.
        if (input is not null && GameAccess.PointerOf(input._focus) == GameAccess.PointerOf(row))
            input.CancelNav();
        KnownRows.Remove(GameAccess.PointerOf(row));
    }
    internal static void RestoreFocus(InputManager input)
    {
        // Focus is only restored to a control that is still valid, registered and on the same
        // controller.
        if (_lastFocus != null && input.IsValidNav(_lastFocus) && input.IsRegistered(_lastFocus) &&
            _lastFocus._controller == input._controller)
            input.Focus(_lastFocus);
    }
    internal static void Reset()
    {
        _enteredFrame = null;
        _lastFocus = null;
        _restoreAttempted = false;
        KnownRows.Clear();
    }
}

/// <summary>
/// Returning false skips native Focus for a recorded frame.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
internal static class WarehouseCapacityFocusPatch
{
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(SerializableControl sc)
        => !WarehouseCapacityNavigationHandler.IsInformation(sc);
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
internal static class WarehouseCapacityConfirmPatch
{
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(InputManager __instance)
    {
        // Native navigation runs unless focus is on a recorded frame of the live page and confirm
        // is pressed without cancel.
        if (!WarehouseCapacityNavigationHandler.IsInformation(__instance._focus) ||
            !WarehouseCapacityNavigationHandler.TryGetPage(__instance, out _, out _) ||
            __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed())
            return true;
        return ReadOnlyConfirmationHandler.Consume(__instance, "WarehouseCapacity");
    }
}

internal static class WarehouseCapacityStatusHandler
{
    /// <summary>
    /// Set after the first failure is logged and cleared by the next good read, so a lasting
    /// failure logs once.
    /// </summary>
    private static bool _failureReported;
    /// <summary>
    /// Pending while a recorded frame has focus and the script executor is still busy.
    /// </summary>
    internal static bool IsPending(InputManager input, SerializableControl? focus) =>
        WarehouseCapacityNavigationHandler.IsInformation(focus) &&
        !input._controller._executor.IsStable();
    internal static string Read(InputManager input)
    {
        try
        {
            // Evaluates both getters in one script array; anything but two Value-type entries
            // counts as unavailable. With amount 12 and limit 50, the result is
            // warehouse_current_capacity filled with "12" and "50".
            var values = input._controller.EvalScript("[getStorageItemAmount(),getWareHouseAmount()]", null)?
                .TryCast<ScriptArray>();
            if (values is null || values.Count != 2 ||
                values[0] is not { } amount ||
                values[1] is not { } outputLimit ||
                amount.GetValueType() != ScriptValueType.Value ||
                outputLimit.GetValueType() != ScriptValueType.Value)
                return Unavailable();
            _failureReported = false;
            return Loc.Get("warehouse_current_capacity",
                amount.AsString(), outputLimit.AsString());
        }
        catch (Exception exception) { return Unavailable(exception); }
    }
    private static string Unavailable(Exception? exception = null)
    {
        if (!_failureReported)
        {
            if (exception is null)
                DebugLogger.Warning("The native warehouse getters returned an unsupported capacity value.");
            else DebugLogger.Error("The native warehouse capacity getters failed", exception);
            _failureReported = true;
        }
        return Loc.Get("warehouse_capacity_unavailable");
    }
}
