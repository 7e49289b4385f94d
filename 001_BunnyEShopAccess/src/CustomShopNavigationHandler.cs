/*
 * Builds the navigation order and spoken labels for the custom-shop page. TryGetSurface checks
 * that sprite 7001 with the shop frame asset sits directly under page 7000 and that page 7000 is
 * the topmost modal. TryGetPage adds readiness checks on top of that. Update enters navigation
 * once per frame instance. SelectScope lists the rows, and TryGetLabel turns each row into text.
 * The Information dictionary of registered rows is shared with the two Harmony prefixes at the
 * end, which read it through IsInformation.
 */
using System;
using System.Collections.Generic;
using Il2CppNVLMaker;
using Il2CppInterop.Runtime.InteropTypes;

namespace BunnyEShopAccess;

internal static partial class CustomShopNavigationHandler
{
    /// <summary>
    /// Indices of attribute rows, appended after the traits in this order; each one is kept only if
    /// it has text.
    /// </summary>
    private static readonly int[] Attributes = [7515, 7516, 7517, 7518, 7519, 7520, 7532, 7533, 7534, 7535, 7537, 7539];
    /// <summary>
    /// Rows registered by AddInformation, keyed by native pointer; entries leave only through
    /// Destroying or Reset.
    /// </summary>
    private static readonly Dictionary<nint, SerializableControl> Information = [];
    /// <summary>
    /// The root Update last entered; comparing pointers with it limits the initial focus to once
    /// per frame instance.
    /// </summary>
    private static SerializableControl _enteredRoot;

    internal static void Reset()
    {
        Information.Clear();
        _enteredRoot = null;
    }

    /// <summary>
    /// The implicit bool check rejects a destroyed object before its properties are read.
    /// </summary>
    private static bool Shown(SerializableControl row) =>
        row != null && row && row.Visible && row.Alpha > 0 && row.gameObject.activeInHierarchy;

    /// <summary>
    /// The custom-shop frame 7001 sits directly under page 7000, which must be the topmost modal.
    /// Readiness is not checked here.
    /// </summary>
    private static bool TryGetSurface(InputManager input, out SpriteControl frame)
    {
        frame = null;
        if (input._controller == null || input._modals == null || input._modals.Count == 0) return false;
        var page = input._controller.GetSprite(7000);
        var candidate = input._controller.GetSprite(7001)?.TryCast<SpriteControl>();
        // The parent and modal checks compare native pointers and UIDs rather than wrapper
        // objects.
        if (page == null || !page || candidate == null || !candidate || candidate._file != "dlc_shoptype_self_frame" ||
            GameAccess.PointerOf(candidate.ParentControl) != GameAccess.PointerOf(page) ||
            input._modals[input._modals.Count - 1] != page.UID) return false;
        frame = candidate;
        return true;
    }

    /// <summary>
    /// The frame is the page root once it is fully shown and navigable, the executor is idle,
    /// nothing waits, and the three footer buttons are navigable under it.
    /// </summary>
    private static bool TryGetPage(InputManager input, out SerializableControl root)
    {
        root = null;
        // Full opacity is required, so a frame whose Alpha is still below 1 is only pending.
        if (!TryGetSurface(input, out var frame) || !input.EnableNavigation || input._navs == null ||
            !Shown(frame) || frame.Alpha < 1f || !input.IsValidNav(frame) || !input._controller._executor.IsStable() ||
            input._controller._waiter?._waiting != null) return false;
        // Any of the three footer buttons failing rejects the whole page.
        foreach (var index in new[] { 7502, 7503, 7504 })
        {
            var button = input._controller.GetSprite(index);
            if (!Shown(button) || ActionKey(button) == null || !input.IsValidNav(button) ||
                !TitlePageNavigationHandler.BelongsTo(button, frame)) return false;
        }
        root = frame;
        return true;
    }

    internal static bool IsInformation(SerializableControl row) =>
        row != null && Information.ContainsKey(GameAccess.PointerOf(row));

    /// <summary>
    /// True while the surface exists but the page is not ready; the UpdateNavigation prefix skips
    /// native navigation during that gap.
    /// </summary>
    internal static bool IsPending(InputManager input) =>
        TryGetSurface(input, out _) && !TryGetPage(input, out _);

    /// <summary>
    /// Matches a footer button by a six-entry jump script whose target must agree with the asset of
    /// child 10001. For example, dlc_shoptype_back_a with *return yields event_back, while a
    /// mismatched pair yields null.
    /// </summary>
    private static string ActionKey(SerializableControl row)
    {
        var button = row.TryCast<ButtonControl>();
        var action = button?.OnClick?.TryCast<ScriptArray>();
        if (action == null || action.Count != 6 ||
            action[1]?.AsString() != "" || action[2]?.AsString() != "jump" ||
            action[3]?.AsString() != "" || action[4]?.AsString() != "" ||
            action[5]?.AsString() != "1") return null;
        var file = button.GetDetachedByIndex(10001)?.TryCast<SpriteControl>()?._file;
        var target = action[0]?.AsString();
        return file switch
        {
            "dlc_shoptype_confirm_a" when target == "*ok" => "initial_shop_confirm",
            "dlc_shoptype_back_a" when target == "*return" => "event_back",
            "dlc_shoptype_reset_a" when target == "*reset" => "custom_shop_reset",
            _ => null
        };
    }

    /// <summary>
    /// For example, Index 8003 must have OnClick soplistbtn_3, parent 7102 and child 10001 showing
    /// the feature asset.
    /// </summary>
    internal static bool IsTrait(SerializableControl row)
    {
        if (row == null || !row || row.Index < 8000 ||
            row.ParentControl?.Index != 7102 ||
            row.ParentControl.ParentControl?.ParentControl?.TryCast<SpriteControl>()?._file != "dlc_shoptype_self_frame") return false;
        var button = row.TryCast<ButtonControl>();
        return button?.OnClick?.AsString() == "soplistbtn_" + (row.Index - 8000) &&
               row.GetDetachedByIndex(10001)?.TryCast<SpriteControl>()?._file == "dlc_shoptype_feature_a";
    }

    /// <summary>
    /// Returns empty for anything that is not a live text-sprite control, so callers can test
    /// Length.
    /// </summary>
    private static string Read(SerializableControl row) =>
        row?.TryCast<TextSpriteExControl>() is { } control && control
            ? SystemTipSubtitleHandler.Read(control) : string.Empty;

    internal static void Update(InputManager input)
    {
        if (!TryGetPage(input, out var root) || GameAccess.PointerOf(root) == GameAccess.PointerOf(_enteredRoot)) return;
        _enteredRoot = root;
        // Runs only to register the information rows; the list itself is discarded.
        SelectScope(input, []);
        var entered = input.EnterNav(input._controller.GetSprite(7001));
        DebugLogger.Log(LogCategory.Handler, "CustomShop", $"Initial heading;root={root.UID};entered={entered}");
        // _enteredRoot is already set at this point, so a failed entry is not retried for this
        // root.
        if (!entered)
        {
            DebugLogger.Warning("Custom-shop heading could not receive focus.");
            ScreenReader.Say(Loc.Get("custom_shop_focus_failed"));
        }
    }

    /// <summary>
    /// The order is heading and two information rows, traits by Index, the Attributes rows, then
    /// footers 7504, 7502, 7503. Rows is left untouched if the page is not ready.
    /// </summary>
    internal static void SelectScope(InputManager input, List<SerializableControl> rows)
    {
        if (!TryGetPage(input, out var root)) return;
        rows.Clear();
        AddInformation(input, root, rows, 7001);
        AddInformation(input, root, rows, 7513);
        AddInformation(input, root, rows, 7514);
        var traits = new List<SerializableControl>();
        foreach (var row in input._navs)
            if (IsTrait(row) && Shown(row) && input.IsValidNav(row)) traits.Add(row);
        traits.Sort((left, right) => left.Index.CompareTo(right.Index));
        rows.AddRange(traits);
        foreach (var attribute in Attributes) AddInformation(input, root, rows, attribute);
        // The footer buttons need no checks here, because TryGetPage already required all three to
        // be shown and navigable.
        rows.Add(input._controller.GetSprite(7504));
        rows.Add(input._controller.GetSprite(7502));
        rows.Add(input._controller.GetSprite(7503));
    }

    /// <summary>
    /// Every index except heading 7001 also needs non-empty text before it is registered.
    /// </summary>
    private static void AddInformation(InputManager input, SerializableControl root, List<SerializableControl> rows, int index)
    {
        var row = input._controller.GetSprite(index);
        if (!Shown(row) || !input.IsValidNav(row) || !TitlePageNavigationHandler.BelongsTo(row, root) ||
            (index != 7001 && Read(row).Length == 0)) return;
        Information[GameAccess.PointerOf(row)] = row;
        rows.Add(row);
    }

    internal static bool TryGetLabel(SerializableControl row, out string label)
    {
        label = string.Empty;
        if (!row || !TryGetPage(row._controller.GetInput(), out var root) || !TitlePageNavigationHandler.BelongsTo(row, root)) return false;
        if (IsTrait(row))
        {
            var item = row.GetDetachedByIndex(10001);
            var marker = item?.GetDetachedByIndex(10009);
            if (item == null || marker == null) return false;
            // The marker's visibility picks the selected wording; the two texts come from children
            // 10003 and 10005.
            label = Loc.Get(marker.Visible ? "custom_shop_trait_selected" : "custom_shop_trait", Read(item.GetDetachedByIndex(10003)), Read(item.GetDetachedByIndex(10005)));
            return true;
        }
        if (IsInformation(row))
        {
            if (row.Index == 7001) label = Loc.Get("custom_shop_heading");
            else if (row.Index is 7535 or 7537 or 7539)
            {
                // 7535, 7537 and 7539 map to 0, 1 and 2. The title sprite at 7523+inheritance must
                // match, and the value is read from Index+1.
                var inheritance = (row.Index - 7535) / 2;
                // For example, 7537 gives inheritance 1, so sprite 7524 must be dlc_ngp_title_02;
                // otherwise the row gets no label.
                if (row._controller.GetSprite(7523 + inheritance)?.TryCast<SpriteControl>()?._file != "dlc_ngp_title_0" + (inheritance + 1)) return false;
                label = Loc.Get("custom_shop_inherited", Loc.Get("custom_shop_inherit_" + inheritance), Read(row), Read(row._controller.GetSprite(row.Index + 1)));
            }
            else label = Loc.Get("dialog_text", Read(row));
            return true;
        }
        var action = ActionKey(row);
        if (action == null) return false;
        label = Loc.Get(action);
        return true;
    }

    /// <summary>
    /// For an information row, focus is cancelled before the row is dropped from Information.
    /// </summary>
    internal static void Destroying(SerializableControl row)
    {
        if (GameAccess.PointerOf(row) == GameAccess.PointerOf(_enteredRoot)) _enteredRoot = null;
        if (!IsInformation(row)) return;
        var input = row._controller.GetInput();
        if (GameAccess.PointerOf(input._focus) == GameAccess.PointerOf(row)) input.CancelNav();
        Information.Remove(GameAccess.PointerOf(row));
    }
}

/// <summary>
/// Returning false skips the native Focus call for registered information rows.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
internal static class CustomShopFocusPatch
{
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(SerializableControl sc) => !CustomShopNavigationHandler.IsInformation(sc);
}

[HarmonyLib.HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
internal static class CustomShopConfirmPatch
{
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(InputManager __instance)
    {
        if (CustomShopNavigationHandler.IsPending(__instance)) return false;
        // If cancel is pressed together with confirm, the native update runs unchanged.
        if (!CustomShopNavigationHandler.IsInformation(__instance._focus) || !CustomShopNavigationHandler.TryGetLabel(__instance._focus, out _) ||
            __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed()) return true;
        return ReadOnlyConfirmationHandler.Consume(__instance, "CustomShop");
    }
}
