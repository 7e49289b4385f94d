using HarmonyLib;
using Il2CppNVLMaker;
using static Il2CppNVLMaker.InputManager;

namespace BunnyEShopAccess;

/// <summary>Labels and confirms the read-only talent-market surface on the opening shop scene.</summary>
internal static partial class TalentMarketNavigationHandler
{
    // Read-only text rows added to the page's navigation scope, keyed by native pointer.
    private static readonly Dictionary<nint, SerializableControl> _information = new();

    // The page root that last received the initial heading focus.
    private static SerializableControl? _enteredPage;

    /// <summary>
    /// Forgets the cached rows and the entered page, so the next page root that Update sees gets
    /// heading focus again.
    /// </summary>
    internal static void Reset()
    {
        _information.Clear();
        _enteredPage = null;
    }

    private static bool HasContext(InputManager input, string file)
    {
        // A missing link anywhere in the controller, executor and context chain counts as no
        // matching context.
        if (input._controller?._executor?._contexts?.contexts is not { } contexts) return false;
        foreach (var context in contexts)
            if (context.GetFile() == file) return true;
        return false;
    }

    /// <summary>
    /// A row counts as shown only when fully opaque, so a row still fading in (alpha below 1) is
    /// left out.
    /// </summary>
    private static bool Shown(SerializableControl? row) =>
        row is not null && row && row.Visible && row.Alpha >= 1f &&
        row.gameObject.activeInHierarchy;

    private static string? ActionKey(SerializableControl? row)
    {
        // Only a six-entry click script with the expected trailing entries yields a label key;
        // anything else returns null, so TryGetLabel gives no label.
        if (row?.TryCast<ButtonControl>()?.OnClick?.TryCast<ScriptArray>() is not { } action ||
            action.Count != 6 || action[4]?.AsString() != "" || action[5]?.AsString() != "1")
            return null;

        return TalentMarketLabelPolicy.ActionKey(
            row.GetDetachedByIndex(10001)?.TryCast<SpriteControl>()?._file,
            action[0]?.AsString(), action[1]?.AsString(),
            action[2]?.AsString(), action[3]?.AsString());
    }

    private static string? CardKey(SerializableControl? row)
    {
        if (row?.TryCast<ButtonControl>() is { } sold && sold.Disabled && sold.OnClick is null)
            return TalentMarketLabelPolicy.ArtworkKey(
                sold.GetDetachedByIndex(10001)?.TryCast<SpriteControl>()?._file);
        return ActionKey(row);
    }

    /// <summary>
    /// The talent-market root: frame 2001 under owner 2000, the topmost modal, in a place_sanhe
    /// scene whose cards 2002, 2003 and 2011 carry the market artwork. Readiness is left to Page.
    /// </summary>
    private static bool Surface(InputManager input, out SerializableControl? root)
    {
        root = null;
        if (input._controller is null || input._modals is null || input._modals.Count == 0 ||
            NativeExitPopupHandler.BlocksGameplay(input) || !HasContext(input, "place_sanhe")) return false;
        var owner = input._controller.GetSprite(2000);
        var frame = input._controller.GetSprite(2001);
        if (owner is null || !owner || owner.UID != input._modals[^1] || frame is null || !frame ||
            GameAccess.PointerOf(frame.ParentControl) != GameAccess.PointerOf(owner)) return false;
        foreach (var index in new[] { 2002, 2003, 2011 })
            if (TalentMarketLabelPolicy.ArtworkKey(input._controller.GetSprite(index)
                ?.GetDetachedByIndex(10001)?.TryCast<SpriteControl>()?._file!) is null) return false;
        root = frame;
        return true;
    }

    /// <summary>
    /// The root is ready: a stable executor with no wait or popup, the root shown and navigable,
    /// and each card shown inside it with a recognised action or sold-out artwork.
    /// </summary>
    private static bool Page(InputManager input, out SerializableControl? root)
    {
        if (!Surface(input, out root) || !input.EnableNavigation || input._navs is null ||
            !input._controller._executor.IsStable() || input._controller._waiter?._waiting is not null ||
            input._controller._popupMgr?.IsShowing() == true || !Shown(root) || !input.IsValidNav(root!))
            return false;
        foreach (var index in new[] { 2002, 2003, 2011 })
        {
            var card = input._controller.GetSprite(index);
            if (!Shown(card) || !TitlePageNavigationHandler.BelongsTo(card, root) || CardKey(card) is null)
                return false;
        }
        return true;
    }

    /// <summary>True for a row cached as read-only information; destroyed rows never match.</summary>
    internal static bool IsInformation(SerializableControl? row) =>
        row is not null && row && _information.ContainsKey(GameAccess.PointerOf(row));

    /// <summary>Identifies the turn-in outcome this handler must not fall back to.</summary>
    internal static bool IsResult(InputManager input) =>
        Surface(input, out _) &&
        SystemTipSubtitleHandler.TryGetVisibleBody(input, out _);

    /// <summary>Identifies the public selection state before the player has switched to the table.</summary>
    internal static bool IsPending(InputManager input) =>
        Surface(input, out _) && !IsResult(input) && !Page(input, out _);

    internal static void SelectScope(InputManager input, List<SerializableControl> rows)
    {
        // The result check runs before the page check, so the scope is emptied in the result state
        // and nothing there is navigable.
        if (IsResult(input))
        {
            rows.Clear();
            return;
        }
        // With no page, the caller's list is left as it was.
        if (!Page(input, out var root)) return;
        rows.Clear();

        // The page root goes in first, so it is the first row in scope and is cached as
        // information.
        AddInformation(input, rows, root);

        // Text rows are added only when shown, inside this root, and holding non-empty text.
        foreach (var index in new[] { 2012, 2013, 2304 })
        {
            var sprite = input._controller.GetSprite(index)?.TryCast<TextSpriteExControl>();
            if (Shown(sprite) && TitlePageNavigationHandler.BelongsTo(sprite, root) &&
                sprite!._innertxt is { Count: > 0 } text && text) AddInformation(input, rows, sprite);
        }

        // Action buttons follow the information rows; disabled or frozen ones are skipped.
        foreach (var index in new[] { 2002, 2003, 2011 })
        {
            var action = input._controller.GetSprite(index)?.TryCast<ButtonControl>();
            if (Shown(action) && input.IsValidNav(action!) &&
                !action!.Disabled && !action.IsFreezed)
                rows.Add(action);
        }
    }

    private static void AddInformation(InputManager input, List<SerializableControl> rows,
        SerializableControl row)
    {
        // Rows the native input rejects are neither cached nor added, so the cache only holds rows
        // that passed IsValidNav.
        if (!input.IsValidNav(row)) return;
        // Keying by native pointer makes a repeated scope build overwrite the same entry instead
        // of adding a duplicate.
        _information[GameAccess.PointerOf(row)] = row;
        rows.Add(row);
    }

    internal static void Update(InputManager input)
    {
        if (IsResult(input))
        {
            // Focus is cancelled on every frame in which it is held during the result state.
            if (input._focus is not null) input.CancelNav();
            return;
        }

        // Heading focus is entered once per page root, compared by native pointer so a new wrapper
        // for the same root does not trigger it again.
        if (!Page(input, out var root) || GameAccess.PointerOf(root) == GameAccess.PointerOf(_enteredPage)) return;
        // Latched before EnterNav, so a failed entry is announced once and not retried every
        // frame.
        _enteredPage = root;

        // Fills the information cache before focus enters the root; the list itself is thrown
        // away.
        SelectScope(input, new List<SerializableControl>());
        var entered = input.EnterNav(root!);
        DebugLogger.Log(LogCategory.Handler, "TalentMarket",
            $"Initial heading;uid={root!.UID};entered={entered}");
        if (!entered)
        {
            DebugLogger.Warning("The talent-market heading could not receive native focus.");
            ScreenReader.Say(Loc.Get("talent_focus_failed"));
        }
    }

    /// <summary>Returns labels only for rows owned by the live talent-market selection.</summary>
    internal static bool TryGetLabel(SerializableControl row, out string label)
    {
        label = "";
        if (!row || row._controller == null) return false;
        var input = row._controller.GetInput();

        // The body text of a yesno_frame dialog in the place_sanhe context is read as dialog text
        // even when the talent page is not present.
        if (row.Index == 9002 &&
            HasContext(input, "place_sanhe") &&
            ModalContentNavigationHandler.IsBody(row) && input.IsValidNav(row) &&
            (row.ParentControl?.TryCast<SpriteControl>()?._file) == "yesno_frame")
        {
            label = Loc.Get("dialog_text",
                SystemTipSubtitleHandler.Read(row.Cast<TextSpriteControl>()));
            return true;
        }

        // Rows outside the live page root get no label from here.
        if (!Page(input, out var root) || !TitlePageNavigationHandler.BelongsTo(row, root))
            return false;

        if (GameAccess.PointerOf(row) == GameAccess.PointerOf(root))
        {
            label = Loc.Get("talent_heading");
            return true;
        }
        if (IsInformation(row))
        {
            // Index 2012 and 2013 each have their own key; any other information row is read as
            // talent_dialogue.
            var key = row.Index == 2012 ? "talent_cash" :
                row.Index == 2013 ? "talent_pending" : "talent_dialogue";
            label = Loc.Get(key, SystemTipSubtitleHandler.Read(row.Cast<TextSpriteControl>()));
            return true;
        }

        var action = ActionKey(row);
        if (action is null) return false;
        label = Loc.Get(action);
        return true;
    }

    /// <summary>True when a read-only information row of the live page has focus.</summary>
    internal static bool CanConfirmInformation(InputManager input) =>
        IsInformation(input._focus) && Page(input, out _);

    /// <summary>Release cached objects when the native route is destroyed.</summary>
    internal static void Destroying(SerializableControl row)
    {
        // Clearing the entered page lets a later root at the same pointer receive heading focus
        // again.
        if (GameAccess.PointerOf(row) == GameAccess.PointerOf(_enteredPage)) _enteredPage = null;
        if (!IsInformation(row)) return;
        var input = row?._controller?.GetInput();
        // Focus held by the destroyed row is cancelled before its cache entry is dropped.
        if (input is not null && GameAccess.PointerOf(input._focus) == GameAccess.PointerOf(row))
            input.CancelNav();
        _information.Remove(GameAccess.PointerOf(row));
    }
}

/// <summary>Keeps native focus off the read-only information rows.</summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
internal static class TalentMarketFocusPatch
{
    /// <summary>
    /// Returning false skips the native Focus call entirely for information rows.
    /// </summary>
    [HarmonyPrefix]
    private static bool Prefix(SerializableControl? sc) =>
        !TalentMarketNavigationHandler.IsInformation(sc);
}

/// <summary>Runs before InputManager's navigation update. Blocks it while the selection is
/// pending and consumes confirm on a read-only information row.</summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
internal static class TalentMarketConfirmPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(InputManager __instance)
    {
        // Cancel always reaches native handling, even while the selection is pending.
        if (__instance.CancelKeyPressed()) return true;
        // While pending, the whole native navigation update is skipped.
        if (TalentMarketNavigationHandler.IsPending(__instance)) return false;
        if (!TalentMarketNavigationHandler.CanConfirmInformation(__instance) ||
            !__instance.ConfirmKeyPressed()) return true;
        // The consumer's result decides whether the native update still runs after a confirm on an
        // information row.
        return ReadOnlyConfirmationHandler.Consume(__instance, "TalentMarket");
    }
}

/// <summary>Refuses native focus entry while the pending or result state is shown.</summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.EnterNav))]
internal static class TalentMarketEnterPatch
{
    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    private static bool Prefix(InputManager __instance, ref bool __result)
    {
        if (!TalentMarketNavigationHandler.IsPending(__instance) &&
            !TalentMarketNavigationHandler.IsResult(__instance)) return true;
        // Reports the entry as failed to the caller while skipping the native method.
        __result = false;
        return false;
    }
}
