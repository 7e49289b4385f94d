/*
 * Gives screen-reader navigation to the weekly-star quest and result panel. TryGetSurface finds
 * the panel inside the topmost modal. TryGetPage goes further and waits until the script is idle
 * and every row in QuestOrder or ProgressOrder is shown with text. Once per new page, Update
 * registers those rows in Information through SelectScope and moves navigation focus to the
 * heading. TryGetLabel then composes spoken text for the rows and the confirm button. The
 * Information map is shared with two Harmony prefixes, which skip native focus for registered rows
 * and route Confirm on them, and Destroying removes rows as they go.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess;

internal static partial class WeeklyStarNavigationHandler
{
    /// <summary>
    /// Quest rows in navigation order: 2501 is the panel heading, 2512 is a single text, and 2513,
    /// 2516 and 2519 each start a three-sprite goal, such as 2513 to 2515.
    /// </summary>
    private static readonly int[] QuestOrder =
    {
        2501, 2512, 2513, 2516, 2519
    };

    /// <summary>
    /// Result rows in navigation order. 2514, 2516 and 2518 pair with the next sprite and with
    /// state sprites 2522, 2523 and 2524, while the rest are single texts, with 2537 read before
    /// 2536.
    /// </summary>
    private static readonly int[] ProgressOrder =
    {
        2512,
        2514, 2516, 2518,
        2513,
        2532, 2533, 2534, 2535, 2537, 2536
    };

    /// <summary>
    /// Rows registered by SelectScope, keyed by native pointer so that different wrapper objects
    /// for one sprite match; entries stay until Destroying or Reset removes them.
    /// </summary>
    private static readonly Dictionary<nint, SerializableControl> Information = new();
    /// <summary>
    /// Page that last received initial focus, so Update moves focus only once per page.
    /// </summary>
    private static SerializableControl _enteredPage;

    internal static void Reset()
    {
        Information.Clear();
        _enteredPage = null;
    }

    /// <summary>
    /// The Unity bool check catches destroyed objects that are still non-null references, and a row
    /// with alpha below 1 counts as hidden.
    /// </summary>
    private static bool Shown(SerializableControl row) =>
        row is not null && row && row.Visible && row.Alpha >= 1f &&
        row.gameObject.activeInHierarchy;

    /// <summary>
    /// The star panel 2501, quest or result artwork, inside the topmost modal, whether or not its
    /// rows are ready yet.
    /// </summary>
    internal static bool TryGetSurface(InputManager input, out SpriteControl page)
    {
        page = null;
        // Fails with no controller or no modals, or while the native exit popup blocks gameplay.
        if (input._controller is null || input._modals is null || input._modals.Count == 0 ||
            NativeExitPopupHandler.BlocksGameplay(input)) return false;
        var panel = input._controller.GetSprite(2501)?.TryCast<SpriteControl>();
        if (panel is null || !panel ||
            panel._file?.StartsWith("dlc_weekly_star_panel", StringComparison.Ordinal) != true) return false;
        // The panel or one of its parents must be the topmost modal.
        for (SerializableControl layer = panel; layer is not null && layer; layer = layer.ParentControl)
        {
            // Walking up the parents, any layer whose UID equals the last modal UID accepts the
            // panel; a panel under a lower modal is refused.
            if (layer.UID != input._modals[^1]) continue;
            page = panel;
            return true;
        }
        return false;
    }

    /// <summary>
    /// The surface once the script is idle and every row its labels read is shown with text, the
    /// result page with state sprites 2522 to 2524, and a confirm button: next page 2503, or else
    /// 2502.
    /// </summary>
    internal static bool TryGetPage(InputManager input, out SpriteControl page, out ButtonControl confirm)
    {
        page = null;
        confirm = null;
        if (!TryGetSurface(input, out var panel) || !input.EnableNavigation || input._navs is null)
            return false;
        var controller = input._controller;
        // Waiting for a stable executor and no pending waiter keeps rows that are still changing
        // from being read.
        if (controller._executor is null || !controller._executor.IsStable() ||
            controller._waiter?._waiting is not null || !Shown(panel)) return false;
        var result = panel._file == "dlc_weekly_star_panel_result";
        // Every listed row must pass, so one hidden, foreign or empty row fails the whole page
        // rather than giving a partial list.
        foreach (var index in result ? ProgressOrder : QuestOrder)
        {
            var row = controller.GetSprite(index);
            if (!Shown(row) || !input.IsValidNav(row) || !TitlePageNavigationHandler.BelongsTo(row, panel))
                return false;
            // The panel is the quest heading and has no text of its own.
            if (index == 2501) continue;
            // A goal spans index to index + 2; a progress row spans index and index + 1.
            var span = result ? (index is 2514 or 2516 or 2518 ? 2 : 1) : (index == 2512 ? 1 : 3);
            for (var offset = 0; offset < span; offset++)
            {
                var text = controller.GetSprite(index + offset)?.TryCast<TextSpriteExControl>();
                if (!Shown(text) || !TitlePageNavigationHandler.BelongsTo(text, panel) ||
                    SystemTipSubtitleHandler.Read(text).Length == 0) return false;
            }
            // State sprite for a progress row: 2514 gives 2522, 2516 gives 2523, 2518 gives 2524.
            if (span == 2 && !Shown(controller.GetSprite(2522 + (index - 2514) / 2)?.TryCast<SpriteControl>()))
                return false;
        }
        // 2503 is tried first, so a usable next-page button wins over 2502.
        foreach (var index in new[] { 2503, 2502 })
        {
            var button = controller.GetSprite(index)?.TryCast<ButtonControl>();
            if (!Shown(button) || !input.IsValidNav(button) || !TitlePageNavigationHandler.BelongsTo(button, panel))
                continue;
            page = panel;
            confirm = button;
            return true;
        }
        return false;
    }

    internal static bool IsInformation(SerializableControl row) =>
        row is not null && Information.ContainsKey(GameAccess.PointerOf(row));

    internal static void Update(InputManager input)
    {
        // Forget a page that Unity has destroyed.
        if (_enteredPage is not null && !_enteredPage) _enteredPage = null;
        // Returns while the page is not ready or is the one already entered.
        if (!TryGetPage(input, out var sprite, out _) ||
            GameAccess.PointerOf(sprite) == GameAccess.PointerOf(_enteredPage)) return;

        _enteredPage = sprite;
        var rows = new List<SerializableControl>();
        // The list is thrown away; only the side effect of registering the rows in Information is
        // used.
        SelectScope(input, rows);
        // The result page starts on text 2512 instead of the panel, which has no text.
        var heading = sprite._file == "dlc_weekly_star_panel_result"
            ? input._controller.GetSprite(2512)
            : sprite;
        var entered = input.EnterNav(heading);
        DebugLogger.Log(LogCategory.Handler, "WeeklyStar",
            $"Initial heading;uid={sprite.UID};entered={entered}");
        if (!entered)
        {
            DebugLogger.Warning("The native weekly-star heading could not receive focus.");
            ScreenReader.Say(Loc.Get("weekly_star_focus_failed"), true);
        }
    }

    internal static void SelectScope(InputManager input, List<SerializableControl> rows)
    {
        if (!TryGetPage(input, out var page, out var confirm)) return;
        // Removing earlier page rows and the confirm button first keeps repeated calls from adding
        // them twice.
        rows.RemoveAll(row => IsInformation(row) ||
                              GameAccess.PointerOf(row) == GameAccess.PointerOf(confirm));
        var visible = new List<SerializableControl>();
        var order = page._file == "dlc_weekly_star_panel_result" ? ProgressOrder : QuestOrder;
        foreach (var index in order)
        {
            var item = input._controller.GetSprite(index);
            // Assignment by key overwrites, so registering the same pointer again adds no entry.
            Information[GameAccess.PointerOf(item)] = item;
            visible.Add(item);
        }
        // The list ends up as the page rows in order, then any remaining rows, then confirm last.
        rows.InsertRange(0, visible);
        rows.Add(confirm);
    }

    internal static bool TryGetLabel(SerializableControl row, out string label)
    {
        label = string.Empty;
        // Fails for a destroyed row, a row without a controller, or while the page is not ready.
        if (!row || row._controller is null ||
            !TryGetPage(row._controller.GetInput(), out var page, out var confirm)) return false;

        if (GameAccess.PointerOf(row) == GameAccess.PointerOf(confirm))
            label = Loc.Get(confirm.Index == 2503 ? "weekly_star_next" : "weekly_star_confirm");
        else if (GameAccess.PointerOf(row) == GameAccess.PointerOf(page))
            label = Loc.Get("weekly_star_heading");
        else if (IsInformation(row))
        {
            var controller = row._controller;
            if (page._file == "dlc_weekly_star_panel_result")
            {
                if (row.Index is 2514 or 2516 or 2518)
                {
                    // For example, row 2516 reads sprite 2523; any file other than the complete
                    // artwork reads as incomplete.
                    var state = controller.GetSprite(2522 + (row.Index - 2514) / 2)
                        .Cast<SpriteControl>()._file == "dlc_weekly_star_complete"
                        ? "weekly_star_complete" : "weekly_star_incomplete";
                    // Combines texts index and index + 1, such as 2514 and 2515, with the state.
                    label = Loc.Get("weekly_star_progress",
                        Text(row.Index), Text(row.Index + 1), Loc.Get(state));
                }
                else
                    label = Loc.Get("dialog_text", Text(row.Index));
            }
            else
            {
                // A goal such as 2513 reads texts 2513, 2514 and 2515; the panel 2501 was already
                // handled as the heading.
                label = row.Index == 2512
                    ? Loc.Get("dialog_text", Text(row.Index))
                    : Loc.Get("weekly_star_goal",
                        Text(row.Index), Text(row.Index + 1), Text(row.Index + 2));
            }

            string Text(int index) => SystemTipSubtitleHandler.Read(
                controller.GetSprite(index).TryCast<TextSpriteExControl>());
        }
        else return false;
        return true;
    }

    /// <summary>
    /// True only while focus sits on a registered row and the page is ready.
    /// </summary>
    internal static bool CanConfirmInformation(InputManager input) =>
        IsInformation(input._focus) && TryGetPage(input, out _, out _);

    internal static void Destroying(SerializableControl row)
    {
        if (!IsInformation(row)) return;
        // Cancels navigation first when the dying row holds focus, so focus is not left on a
        // destroyed sprite.
        if (row._controller?.GetInput() is { } input &&
            GameAccess.PointerOf(input._focus) == GameAccess.PointerOf(row)) input.CancelNav();
        Information.Remove(GameAccess.PointerOf(row));
    }
}

/// <summary>
/// Returning false skips native Focus for registered rows; other controls are focused as usual.
/// </summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
internal static class WeeklyStarFocusPatch
{
    [HarmonyPrefix]
    private static bool Prefix(SerializableControl sc) => !WeeklyStarNavigationHandler.IsInformation(sc);
}

// Read Confirm only while the weekly-star page owns focus. Cancel, arrows, and
// mouse focus therefore retain their native meaning elsewhere.
[HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
internal static class WeeklyStarConfirmPatch
{
    /// <summary>
    /// The native update runs unless focus is on a page row, Cancel is not pressed and Confirm is;
    /// only then is Consume called, and its result decides whether the native update still runs.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(InputManager __instance) =>
        !WeeklyStarNavigationHandler.CanConfirmInformation(__instance) ||
        __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed() ||
        ReadOnlyConfirmationHandler.Consume(__instance, "WeeklyStar");
}
