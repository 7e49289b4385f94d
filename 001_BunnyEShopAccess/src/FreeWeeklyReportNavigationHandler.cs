/*
 * Makes the free weekly report page reachable by keyboard focus and readable by a screen reader.
 * TryGetPage is the gate for everything else: it accepts the page only when "free_weekly_report"
 * is the top script context, the executor is stable, no wait is pending, and the panel, both
 * halves, both frames, the confirm button and every formatter field text are shown under their
 * expected parents. Update widens the modal scope to the panel and focuses the left heading once
 * per panel. SelectScope lists the rows and records them in Information. TryGetLabel turns
 * recorded rows into speech, and the two Harmony prefixes guard native Focus and Confirm for those
 * rows.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess;

internal static partial class FreeWeeklyReportNavigationHandler
{
    /// <summary>
    /// Rows accepted by SelectScope, keyed by native pointer rather than by wrapper; entries leave
    /// through Destroying or Reset.
    /// </summary>
    private static readonly Dictionary<nint, SerializableControl> Information = [];
    /// <summary>
    /// Panel whose initial heading focus was already placed, so Update does this only once per
    /// panel instance.
    /// </summary>
    private static SerializableControl? _enteredPage;

    internal static void Reset()
    {
        Information.Clear();
        _enteredPage = null;
    }

    /// <summary>
    /// Alpha must be at least 1, so a panel that is still fading in is not treated as shown.
    /// </summary>
    private static bool Shown(SerializableControl? row) =>
        row is not null && row && row.Visible &&
        row.Alpha >= 1f && row.gameObject.activeInHierarchy;

    /// <summary>
    /// Parents are compared by native pointer; a missing or collected parent gives zero and never
    /// matches a live parent.
    /// </summary>
    private static bool ChildOf(SerializableControl? row, SerializableControl parent) =>
        Shown(row) && GameAccess.PointerOf(row!.ParentControl) ==
        GameAccess.PointerOf(parent);

    /// <summary>
    /// Both out values stay null unless every check passes, so true means the page is fully built
    /// and ready.
    /// </summary>
    private static bool TryGetPage(InputManager input,
        out SerializableControl? root, out ButtonControl? confirm)
    {
        root = null; confirm = null;
        // Requires navigation on, at least one modal open, and no exit popup blocking play.
        if (!input.EnableNavigation || input._controller is null ||
            input._navs == null || input._modals == null ||
            input._modals.Count == 0 || NativeExitPopupHandler.BlocksGameplay(input))
            return false;
        Controller controller = input._controller;
        Executor? executor = controller._executor;
        // The report script must be the top context on the executor stack, so the same sprites
        // under another script are not claimed.
        var stack = executor?._contexts?.contexts;
        if (executor is null || stack == null || stack.Count == 0 ||
            stack[^1].GetFile() != "free_weekly_report" || !executor.IsStable() ||
            controller._waiter?._waiting is not null) return false;

        // Fixed sprite indices: 3000 panel, 3100 and 3200 the halves, 3101 and 3201 their frames,
        // 3202 the confirm button. The ! reads after each ChildOf are reached only when ChildOf
        // already returned true, which it never does for null.
        SerializableControl panel = controller.GetSprite(3000)!;
        SerializableControl left = controller.GetSprite(3100)!;
        SerializableControl right = controller.GetSprite(3200)!;
        SpriteControl? leftFrame = controller.GetSprite(3101)?.TryCast<SpriteControl>();
        SpriteControl? rightFrame = controller.GetSprite(3201)?.TryCast<SpriteControl>();
        ButtonControl? button = controller.GetSprite(3202)?.TryCast<ButtonControl>();
        if (!Shown(panel) || !ChildOf(left, panel) || !ChildOf(right, panel) ||
            !ChildOf(leftFrame, left) || leftFrame!._file != "dlc_weekly_report_frame_left" ||
            !ChildOf(rightFrame, right) || rightFrame!._file != "dlc_weekly_report_frame_right" ||
            !ChildOf(button, rightFrame) || !input.IsValidNav(button!) ||
            !input.IsRegistered(button!) ||
            button!.GetDetachedByIndex(10001)?.TryCast<SpriteControl>()?._file !=
                "edu_btn_result_ok_a")
            return false;

        // The topmost modal may be the panel or only its right half; Update then registers the
        // panel so both halves are in scope.
        int modal = input._modals[^1];
        if (modal != panel.UID && modal != right.UID) return false;
        foreach (FreeWeeklyReportFormatter.Field field in
            FreeWeeklyReportFormatter.Fields)
        {
            // A title index below 3200 is looked up under the left frame, anything else under the
            // right. A Change of 0 means the field has no change text to require.
            SerializableControl parent = field.Title < 3200 ? leftFrame! : rightFrame!;
            if (!HasText(controller, field.Title, parent) ||
                !HasText(controller, field.Value, parent) ||
                field.Change != 0 && !HasText(controller, field.Change, parent))
                return false;
        }
        root = panel; confirm = button; return true;
    }

    /// <summary>
    /// True only for a text control shown directly under parent whose read text is non-empty.
    /// </summary>
    private static bool HasText(Controller controller, int index,
        SerializableControl parent)
    {
        TextSpriteExControl? text = controller.GetSprite(index)
            ?.TryCast<TextSpriteExControl>();
        return ChildOf(text, parent) && SystemTipSubtitleHandler.Read(text).Length != 0;
    }

    internal static void Update(InputManager input)
    {
        // A panel that was destroyed is forgotten, so a rebuilt report gets its heading focus
        // again.
        if (_enteredPage is not null && !_enteredPage)
            _enteredPage = null;
        if (!TryGetPage(input, out SerializableControl? root,
            out ButtonControl? confirm)) return;
        // Promotes the panel to top modal when the right half was on top.
        if (input._modals[^1] != root!.UID)
        {
            input.RegisterModal(root.UID);
            DebugLogger.Log(LogCategory.Handler, "FreeWeeklyReport",
                $"Expanded native report scope;root={root.UID}");
        }
        // Same panel as last time: focus was already placed and is not forced again.
        if (GameAccess.PointerOf(root) == GameAccess.PointerOf(_enteredPage))
            return;

        _enteredPage = root;
        // Called with a throwaway list only to record the rows in Information before focus enters
        // the heading.
        SelectScope(input, []);
        bool entered = input.EnterNav(input._controller!.GetSprite(3101));
        DebugLogger.Log(LogCategory.Handler, "FreeWeeklyReport",
            $"Initial heading;root={root.UID};entered={entered}");
        if (!entered)
        {
            DebugLogger.Warning("The native free weekly report heading could not receive focus.");
            ScreenReader.Say(Loc.Get("weekly_report_focus_failed"), interrupt: true);
        }
    }

    /// <summary>
    /// Rows come in reading order: heading frame 3101, each field title, then confirm. Does nothing
    /// when the page is not recognized or the panel is not the top modal. Confirm is appended
    /// without being recorded, so it keeps native Focus and Confirm handling.
    /// </summary>
    internal static void SelectScope(InputManager input,
        List<SerializableControl> rows)
    {
        if (!TryGetPage(input, out SerializableControl? root,
            out ButtonControl? confirm) || input._modals[^1] != root!.UID) return;
        rows.Clear();
        Add(input._controller!.GetSprite(3101));
        foreach (FreeWeeklyReportFormatter.Field field in
            FreeWeeklyReportFormatter.Fields)
            Add(input._controller!.GetSprite(field.Title));
        rows.Add(confirm!);

        void Add(SerializableControl? row)
        {
            // Rows failing IsValidNav are neither recorded nor listed.
            if (!input.IsValidNav(row)) return;
            Information[GameAccess.PointerOf(row!)] = row!;
            rows.Add(row!);
        }
    }

    internal static bool TryGetLabel(SerializableControl? row, out string label)
    {
        label = string.Empty;
        // `!row` uses Unity's check for a destroyed object.
        if (!row || row!._controller is null ||
            !TryGetPage(row._controller.GetInput(), out _, out ButtonControl? confirm))
            return false;
        // The confirm button gets a fixed label even though it is not in Information.
        if (GameAccess.PointerOf(row) == GameAccess.PointerOf(confirm))
        {
            label = Loc.Get("free_weekly_confirm"); return true;
        }
        if (!IsInformation(row)) return false;
        if (row.Index == 3101) { label = Loc.Get("free_weekly_heading"); return true; }
        foreach (FreeWeeklyReportFormatter.Field field in
            FreeWeeklyReportFormatter.Fields)
        {
            if (field.Title == row.Index)
            {
                // The formatter receives a reader for any sprite index, so it can pull the value
                // and change texts that belong with this title.
                label = FreeWeeklyReportFormatter.Format(field, index =>
                    SystemTipSubtitleHandler.Read(row._controller!.GetSprite(index)
                        .TryCast<TextSpriteExControl>()));
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Only checks the record, not whether the page is still up; OwnsInformation adds that.
    /// </summary>
    internal static bool IsInformation(SerializableControl? row) =>
        row is not null && Information.ContainsKey(GameAccess.PointerOf(row));

    internal static bool OwnsInformation(InputManager input) =>
        IsInformation(input._focus) && TryGetPage(input, out _, out _);

    /// <summary>
    /// Cancels native navigation first if the dying row holds focus, so focus is not left on a
    /// destroyed object.
    /// </summary>
    internal static void Destroying(SerializableControl row)
    {
        if (!IsInformation(row)) return;
        InputManager? input = row._controller?.GetInput();
        if (input is not null &&
            GameAccess.PointerOf(input._focus) == GameAccess.PointerOf(row))
            input.CancelNav();
        Information.Remove(GameAccess.PointerOf(row));
    }
}

[HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
internal static class FreeWeeklyReportFocusPatch
{
    /// <summary>
    /// A Harmony prefix returning false skips the original, so native Focus never runs for recorded
    /// rows.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(SerializableControl sc) =>
        !FreeWeeklyReportNavigationHandler.IsInformation(sc);
}

[HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
internal static class FreeWeeklyReportConfirmPatch
{
    [HarmonyPrefix]
    private static bool Prefix(InputManager __instance)
    {
        // Only Confirm without Cancel, on a recorded row of a live report, is diverted; Consume's
        // result becomes the prefix result, so true still lets native UpdateNavigation run.
        if (!FreeWeeklyReportNavigationHandler.OwnsInformation(__instance) ||
            __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed())
            return true;
        return ReadOnlyConfirmationHandler.Consume(__instance, "FreeWeeklyReport");
    }
}
