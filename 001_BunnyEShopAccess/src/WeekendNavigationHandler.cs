/*
 * Gives screen-reader access to the Sunday weekend page, whose root is sprite 2000 with heading
 * 2022 and five cards. WeekendLabelPolicy maps card artwork to a name and a localized activity,
 * and checks that an action button's click script and hover hint match its card. The heading and
 * any locked cards go into _information and, together with the registered action buttons, are
 * moved to the front of the navigation list. Update enters the heading once for each page pointer.
 * The patches block native Focus on informational rows, pass confirm on them to
 * ReadOnlyConfirmationHandler, and refuse EnterNav and other input while the page exists but is
 * not ready.
 */
using Il2CppNVLMaker;
using Il2CppInterop.Runtime;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BunnyEShopAccess;
// Shared weekday policy and control readers.
internal static class WeekendLabelPolicy
{
    /// <summary>
    /// Unknown or null artwork gives empty name and label and returns false; name is the literal
    /// that the script expression and hint are compared with.
    /// </summary>
    internal static bool TryGetCard(string? image, out string name, out string label)
    {
        (name, var key) = image switch
        {
            "dlc_weekend_tuya" => ("兔牙", "weekend_tuya"),
            "dlc_weekend_miaoye" => ("喵爷", "weekend_miaoye"),
            "dlc_weekend_naitang" => ("奶糖", "weekend_naitang"),
            "dlc_weekend_yanwang" => ("阎王", "weekend_yanwang"),
            "dlc_weekend_rest" => ("休息", "weekend_rest"),
            _ => (string.Empty, string.Empty)
        };
        // Label is localized only for a known card; otherwise it stays empty.
        label = key.Length is 0 ? string.Empty : Loc.Get(key);
        return key.Length is not 0;
    }

    /// <summary>
    /// All six parts must match: the card is known, the target is "*return", the file is empty, the
    /// kind is "jump", the expression is exactly f.sunday_action=' + name + ', and the hint equals
    /// the name.
    /// </summary>
    internal static bool IsAction(string? image, string? target, string? file,
        string? kind, string? expression, string? hint) =>
        TryGetCard(image, out var name, out _) && target == "*return" &&
        file == "" && kind == "jump" &&
        expression == "f.sunday_action='" + name + "'" && hint == name;
}

// Makes only the live Sunday scene's static informational controls focusable.
internal static partial class WeekendNavigationHandler
{
    /// <summary>
    /// Heading and locked cards recorded by SelectScope, keyed by native pointer.
    /// </summary>
    private static readonly Dictionary<IntPtr, SerializableControl> _information = [];
    /// <summary>
    /// Page pointer already entered by Update, so each page instance gets one initial entry.
    /// </summary>
    private static SerializableControl? _enteredPage;

    internal static void Reset() { _information.Clear(); _enteredPage = null; }

    /// <summary>
    /// The bare row test rejects destroyed Unity objects; a row must also be fully opaque and
    /// active in the hierarchy.
    /// </summary>
    private static bool Shown(SerializableControl? row) =>
        row is not null && row && row.Visible && row.Alpha >= 1 && row.gameObject.activeInHierarchy;

    // Card artwork: a locked card's own image, otherwise the button's image 10001.
    private static string? Image(SerializableControl row) =>
        row.TryCast<ButtonControl>() is { } button
            ? button.GetDetachedByIndex(10001)?.TryCast<SpriteControl>()?._file
            : row.TryCast<SpriteControl>()?._file;

    // Page 2000 must be the topmost modal and hold heading 2022 and the five Sunday cards.
    private static bool Surface(InputManager input, out SerializableControl? page)
    {
        page = null;
        var controller = input._controller;
        if (controller is null || input._modals is null || input._modals.Count == 0 ||
            NativeExitPopupHandler.BlocksGameplay(input)) return false;
        // The root must be the topmost modal; the heading need only belong to it, while each card
        // must also carry known card artwork.
        var root = controller.GetSprite(2000);
        if (root is null || !root || input._modals[^1] != root.UID) return false;
        foreach (var index in new[] { 2022, 2002, 2003, 2004, 2005, 2006 })
        {
            var row = controller.GetSprite(index);
            if (row is null || !TitlePageNavigationHandler.BelongsTo(row, root) ||
                (index != 2022 && !WeekendLabelPolicy.TryGetCard(Image(row), out _, out _))) return false;
        }
        page = root;
        return true;
    }

    // Ready once the executor is idle, nothing waits, no popup shows and every row is fully shown.
    private static bool Page(InputManager input, out SerializableControl? page)
    {
        // On top of Surface, the page must have navigation on, an idle executor, no active waiter
        // and no popup showing.
        if (!Surface(input, out page) || !input.EnableNavigation || input._navs is null ||
            !input._controller._executor.IsStable() || input._controller._waiter?._waiting is not null ||
            input._controller._popupMgr?.IsShowing() == true) return false;
        foreach (var index in new[] { 2022, 2002, 2003, 2004, 2005, 2006 })
            if (!Shown(input._controller.GetSprite(index))) return false;
        return true;
    }

    internal static bool IsInformation(SerializableControl? row) =>
        row is not null && row && _information.ContainsKey(GameAccess.PointerOf(row));

    /// <summary>
    /// Heading, locked cards and action cards of the live page. An action card reads its activity
    /// only when its click sets f.sunday_action to the card and its hover hint names it; otherwise
    /// the activity is reported as unreadable.
    /// </summary>
    internal static bool TryGetLabel(SerializableControl row, out string label)
    {
        label = string.Empty;
        // The row must belong to the ready page and be fully shown itself.
        if (!row || row._controller is null || !Page(row._controller.GetInput(), out var page) ||
            !TitlePageNavigationHandler.BelongsTo(row, page) || !Shown(row)) return false;
        if (row.Index == 2022)
        {
            label = Loc.Get("weekend_heading");
            return true;
        }
        var image = Image(row);
        if (!WeekendLabelPolicy.TryGetCard(image, out var name, out var activity)) return false;
        if (Locked(row))
        {
            label = Loc.Get("weekend_locked", name);
            return true;
        }
        // An unlocked card that is not a button has no readable action.
        if (row.TryCast<ButtonControl>() is not { } button) return false;
        var action = button.OnClick?.TryCast<ScriptArray>();
        // The first four click-script entries and the hover hint must pass IsAction; otherwise the
        // card's name is spoken with weekend_hint_unavailable.
        label = action is { Count: >= 4 } && WeekendLabelPolicy.IsAction(image,
            action[0]?.AsString(), action[1]?.AsString(), action[2]?.AsString(),
            action[3]?.AsString(), button.OnEnter?.AsString())
            ? activity : Loc.Get("weekend_hint_unavailable", name);
        return true;
    }

    // Only Sunday's live page may be waiting for its one-time heading entry.
    internal static bool IsPending(InputManager input) =>
        Surface(input, out var page) && !Page(input, out page);

    // Locked cards expose detached image 10001.
    private static bool Locked(SerializableControl row)
    {
        // Buttons are never locked; a locked card is a sprite with known card art and the locked
        // image as detached 10001.
        if (row.TryCast<ButtonControl>() is not null) return false;
        return WeekendLabelPolicy.TryGetCard(row.TryCast<SpriteControl>()?._file, out _, out _) &&
            row.GetDetachedByIndex(10001)?.TryCast<SpriteControl>()?._file == "dlc_weekend_locked";
    }

    internal static void SelectScope(InputManager input, List<SerializableControl> rows)
    {
        if (!Page(input, out var page)) return;
        var scoped = new List<SerializableControl>();
        // Heading and locked cards are always kept and recorded, and action cards only when
        // registered, all in fixed order. If 2003 is locked and the rest are registered buttons,
        // the list starts 2022, 2002 to 2006, with 2022 and 2003 in _information.
        foreach (var index in new[] { 2022, 2002, 2003, 2004, 2005, 2006 })
        {
            var row = input._controller.GetSprite(index);
            var scope = index == 2022 || Locked(row);
            if (!scope && !input.IsRegistered(row)) continue;
            if (scope) _information[GameAccess.PointerOf(row)] = row;
            rows.RemoveAll(existing => GameAccess.PointerOf(existing) == GameAccess.PointerOf(row));
            scoped.Add(row);
        }
        // Scoped rows go to the front; rows not listed here keep their places after them.
        rows.InsertRange(0, scoped);
    }

    internal static void Update(InputManager input)
    {
        // Runs once for each page pointer.
        if (!Page(input, out var page) ||
            GameAccess.PointerOf(page) == GameAccess.PointerOf(_enteredPage)) return;
        _enteredPage = page;
        // A throwaway list is passed only to fill _information before the heading is entered.
        SelectScope(input, []);
        var entered = input.EnterNav(input._controller.GetSprite(2022));
        DebugLogger.Log(LogCategory.Handler, "Weekend",
            $"Initial heading;uid={page.UID};entered={entered}");
        // A failed entry is logged and also spoken, since nothing else would tell the user.
        if (!entered)
        {
            DebugLogger.Warning("Sunday heading could not receive native focus.");
            ScreenReader.Say(Loc.Get("weekend_focus_failed"), interrupt: true);
        }
    }

    internal static bool CanConfirmInformation(InputManager input) =>
        IsInformation(input._focus) && Page(input, out _);

    internal static void Destroying(SerializableControl row)
    {
        // Forgetting the destroyed page lets a rebuilt page be entered again.
        if (GameAccess.PointerOf(row) == GameAccess.PointerOf(_enteredPage)) _enteredPage = null;
        if (!IsInformation(row)) return;
        var input = row._controller?.GetInput();
        // Native focus is dropped before a focused informational row is destroyed.
        if (input is not null && GameAccess.PointerOf(input._focus) == GameAccess.PointerOf(row))
            input.CancelNav();
        _information.Remove(GameAccess.PointerOf(row));
    }
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
internal static class WeekendFocusPatch
{
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(SerializableControl sc) => !WeekendNavigationHandler.IsInformation(sc);
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
internal static class WeekendConfirmPatch
{
    /// <summary>
    /// Priority.First runs this prefix ahead of normal-priority ones. Cancel always passes through,
    /// and while the page is pending every other input is swallowed.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool Prefix(InputManager __instance)
    {
        // Cancel is checked first, so it reaches native navigation even while the page is pending.
        if (__instance.CancelKeyPressed()) return true;
        if (WeekendNavigationHandler.IsPending(__instance)) return false;
        if (!WeekendNavigationHandler.CanConfirmInformation(__instance) || !__instance.ConfirmKeyPressed())
            return true;
        // Reached only when an informational row on the ready page has focus and confirm is
        // pressed.
        return ReadOnlyConfirmationHandler.Consume(__instance, "Weekend");
    }
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), nameof(InputManager.EnterNav))]
internal static class WeekendEnterPatch
{
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
    private static bool Prefix(InputManager __instance, ref bool __result)
    {
        // While pending, EnterNav reports failure and the native method is skipped.
        if (!WeekendNavigationHandler.IsPending(__instance)) return true;
        __result = false;
        return false;
    }
}
