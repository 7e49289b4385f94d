/*
 * Makes the weekly report page (root 3000) readable as a fixed list of rows. Fields names each
 * row's text anchor and, where it has them, a value and a change control. TryGetPage accepts the
 * page only when it is the topmost modal, has the report frame and the OK button, and shows every
 * field with non-empty text. Update drops dead rows from KnownRows and, on each new page pointer,
 * records the anchors and enters the first row. SelectScope replaces the navigation list with the
 * anchors plus the OK button, TryGetLabel builds the spoken text, and the patches block Focus and
 * consume confirm on report rows.
 */
using Il2CppNVLMaker;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BunnyEShopAccess;
internal static partial class WeeklyReportNavigationHandler
{
    /// <summary>
    /// Zero for Value or Change means the row has no such control; code tests for != 0.
    /// </summary>
    private sealed record Field(int Anchor, int Value = 0, int Change = 0);

    // Row order is authored data, not mixed screen coordinates.
    private static readonly Field[] Fields =
    [
        new(3012, 3032),
        new(3013, 3033),
        new(3014, 3034),

        // The rank itself is the artwork asset name.
        new(3022),

        new(3020),
        new(3015, 3035),

        // Spoken as goods name, current sales, then change percentage.
        new(3016, 3037, 3038),
        new(3017, 3039, 3040),
        new(3018, 3041, 3042),
        new(3019, 3043, 3044)
    ];

    private static SerializableControl? _page;
    /// <summary>
    /// Anchor controls by native pointer; they are remembered on page entry and in SelectScope.
    /// </summary>
    private static readonly Dictionary<IntPtr, SerializableControl> KnownRows = [];
    /// <summary>
    /// Rank artwork names already warned about, so each unknown name logs once until Reset.
    /// </summary>
    private static readonly HashSet<string> UnreadableRanks = new(StringComparer.Ordinal);
    internal static void Update(InputManager input)
    {
        // Dead pointers are gathered first because a dictionary cannot be changed while it is
        // enumerated.
        var lost = new List<IntPtr>();
        foreach (var known in KnownRows)
        {
            var row = known.Value;
            if (GameAccess.PointerOf(row) == IntPtr.Zero || !row)
                lost.Add(known.Key);
        }
        foreach (var pointer in lost)
            KnownRows.Remove(pointer);
        // Selection and the opening announcement belong only to this page.
        if (!TryGetPage(input, out var page, out var back)) { _page = null; return; }
        if (GameAccess.PointerOf(_page) == GameAccess.PointerOf(page)) return;
        _page = page;
        foreach (var field in Fields)
            Remember(input._controller.GetSprite(field.Anchor));
        // Enter the first result row.
        var entered = input.EnterNav(input._controller.GetSprite(Fields[0].Anchor));
        DebugLogger.Log(LogCategory.Handler, "WeeklyReport",
            $"initial content;root={page.UID};entered={entered}");
        if (!entered)
        {
            DebugLogger.Warning("The native weekly-report content could not receive focus.");
            ScreenReader.Say(Loc.Get("weekly_report_focus_failed"), interrupt: true);
        }
    }

    private static bool IsShown(SerializableControl? control, SerializableControl root) =>
        control is not null && control && control.Visible &&
        control.gameObject.activeInHierarchy && control.Alpha >= 1f &&
        TitlePageNavigationHandler.BelongsTo(control, root);

    private static bool TryGetPage(InputManager input,
        out SerializableControl page, out ButtonControl back)
    {
        page = null!;
        back = null!;
        if (!input.EnableNavigation || input._controller is null || input._navs is null ||
            input._modals is null || input._modals.Count == 0) return false;
        var controller = input._controller;
        var candidate = controller.GetSprite(3000);
        var frame = controller.GetSprite(3001)?.TryCast<SpriteControl>();
        var button = controller.GetSprite(3003)?.TryCast<ButtonControl>();
        // The root must be the topmost modal, with the report frame art and an OK button that is
        // shown, valid, registered and shows the OK artwork.
        if (candidate is null || !candidate || !candidate.Visible ||
            !candidate.gameObject.activeInHierarchy ||
            input._modals[^1] != candidate.UID ||
            frame?._file != "edu_weekly_report_frame" ||
            !IsShown(frame, candidate) || !IsShown(button, candidate) ||
            !input.IsValidNav(button) || !input.IsRegistered(button) ||
            button.GetDetached(0)?.TryCast<SpriteControl>()?._file !=
                "edu_btn_result_ok_a")
            return false;
        foreach (var field in Fields)
        {
            // Rank is artwork, not text.
            var expected = controller.GetSprite(field.Anchor);
            if (!IsShown(expected, candidate) || !input.IsValidNav(expected)) return false;
            // The rank row 3022 is artwork, so only the other anchors need non-empty text.
            if (field.Anchor != 3022 &&
                GameplayResultHandler.ReadText(controller, field.Anchor, candidate).Length == 0)
                return false;
            if (field.Value != 0)
            {
                if (!IsShown(controller.GetSprite(field.Value), candidate) ||
                    GameplayResultHandler.ReadText(controller, field.Value, candidate).Length == 0)
                    return false;
            }
            if (field.Change != 0)
            {
                if (!IsShown(controller.GetSprite(field.Change), candidate) ||
                    GameplayResultHandler.ReadText(controller, field.Change, candidate).Length == 0)
                    return false;
            }
        }
        page = candidate;
        back = button;
        return true;
    }

    internal static void SelectScope(InputManager input, List<SerializableControl> controls)
    {
        if (!TryGetPage(input, out var page, out var back))
            return;
        // The whole list is replaced, so only report rows and then the OK button can be navigated.
        controls.Clear();
        foreach (var field in Fields)
        {
            var row = input._controller.GetSprite(field.Anchor);
            Remember(row);
            controls.Add(row);
        }
        controls.Add(back);
    }

    private static void Remember(SerializableControl row) =>
        KnownRows[GameAccess.PointerOf(row)] = row;

    internal static bool IsInformation(SerializableControl? control) =>
        control is not null && KnownRows.ContainsKey(GameAccess.PointerOf(control));

    internal static bool OwnsInput(InputManager input) =>
        TryGetPage(input, out _, out _);

    internal static bool TryGetLabel(SerializableControl control, out string label)
    {
        label = string.Empty;
        if (!IsInformation(control) || !TryGetPage(control._controller.GetInput(), out var root, out _))
            return false;
        var controller = control._controller;
        foreach (var field in Fields)
        {
            // The control is matched to its field by native index.
            if (field.Anchor != control.Index)
                continue;
            if (field.Anchor == 3022)
            {
                var file = control.TryCast<SpriteControl>()?._file ?? string.Empty;
                const string prefix = "weekly_store_rank_";
                // Accepted only as the prefix plus one lowercase letter: "weekly_store_rank_b" is
                // spoken as rank "B"; any other name gives the unreadable text.
                if (file.StartsWith(prefix, StringComparison.Ordinal) && file.Length == prefix.Length + 1 &&
                    file[^1] is >= 'a' and <= 'z')
                    label = Loc.Get("weekly_report_rank", file[prefix.Length..].ToUpperInvariant());
                else
                {
                    if (UnreadableRanks.Add(file))
                        DebugLogger.Warning($"Unknown native weekly rank artwork: {file}.");
                    label = Loc.Get("weekly_report_rank_unreadable");
                }
                return true;
            }
            var name = GameplayResultHandler.ReadText(controller, field.Anchor, root);
            // A row without a value uses dialog_text; a change is added around the value text, and
            // the first row is wrapped in weekly_report_entry.
            label = field.Value == 0 ? Loc.Get("dialog_text", name) :
                Loc.Get("weekly_report_value", name, GameplayResultHandler.ReadText(controller, field.Value, root));
            if (field.Change != 0)
                label = Loc.Get("weekly_report_change", label,
                    GameplayResultHandler.ReadText(controller, field.Change, root));
            if (field.Anchor == Fields[0].Anchor)
                label = Loc.Get("weekly_report_entry", label);
            return true;
        }
        // An index missing from Fields has no label.
        return false;
    }

    internal static void Reset()
    {
        _page = null;
        KnownRows.Clear();
        UnreadableRanks.Clear();
    }
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
internal static class WeeklyReportFocusPatch
{
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(SerializableControl sc) =>
        !WeeklyReportNavigationHandler.IsInformation(sc);
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
internal static class WeeklyReportConfirmPatch
{
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(InputManager __instance)
    {
        // Confirm is consumed only on a report row while the page owns input, and never when
        // cancel is pressed.
        if (!WeeklyReportNavigationHandler.IsInformation(__instance._focus) ||
            !WeeklyReportNavigationHandler.OwnsInput(__instance) ||
            __instance.CancelKeyPressed() ||
            !__instance.ConfirmKeyPressed()) return true;
        return ReadOnlyConfirmationHandler.Consume(__instance, "WeeklyReport");
    }
}
