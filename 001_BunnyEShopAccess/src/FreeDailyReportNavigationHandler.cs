/*
 * Gives screen-reader navigation to the native daily report page that the script file named
 * free_daily_report shows. The page is taken over only once every panel, frame, text and the
 * confirm button are fully shown and filled. Update is called with the input manager: it checks
 * the page with TryGetPage, widens the modal scope to the whole page, and focuses the heading once
 * for each page instance. SelectScope builds the row list in the order it is read. It also records
 * each information row in Information, keyed by native pointer. TryGetLabel, the focus and confirm
 * patches, and Destroying all rely on that shared set.
 */
namespace BunnyEShopAccess;

internal static partial class FreeDailyReportNavigationHandler
{
    /// <summary>
    /// Every one of these texts must be a shown child of its frame and hold non-empty text before
    /// the page counts as ready. Indices below 3200 are checked against the left frame and the rest
    /// against the right frame.
    /// </summary>
    private static readonly int[] RequiredText =
    [
        3112, 3113, 3114, 3115, 3116, 3117, 3118,
        3132, 3133, 3134, 3135, 3136, 3137, 3138,
        3212, 3213, 3214, 3215, 3216,
    ];

    /// <summary>
    /// Sets the reading order of the fixed information rows. A row is skipped when the input
    /// manager rejects it as a navigation target.
    /// </summary>
    private static readonly int[] InformationOrder =
    [
        3101,
        3112, 3113, 3114, 3115, 3116, 3117, 3118,
        3212, 3214, 3215,
    ];
    /// <summary>
    /// Keyed by the native pointer rather than the managed wrapper, so any wrapper of the same
    /// control is found. Entries are added only in SelectScope and removed only in Destroying or
    /// Reset.
    /// </summary>
    private static readonly Dictionary<nint, Il2CppNVLMaker.SerializableControl> Information = [];
    /// <summary>
    /// Holds the page that has already had its initial focus, so the heading is entered once per
    /// page instance and not on every call.
    /// </summary>
    private static Il2CppNVLMaker.SerializableControl _enteredPage;

    internal static void Reset()
    {
        Information.Clear();
        _enteredPage = null;
        FreeDailyDetailsHandler.Reset();
    }

    /// <summary>
    /// Requires full opacity, so a page still fading in at Alpha 0.5 is not treated as shown.
    /// </summary>
    private static bool Shown(Il2CppNVLMaker.SerializableControl row) =>
        row != null &&
        row is not null and { Visible: true, Alpha: >= 1f } &&
        row.gameObject.activeInHierarchy;

    /// <summary>
    /// Compares native pointers, so two distinct wrappers of one parent still match.
    /// </summary>
    private static bool ChildOf(Il2CppNVLMaker.SerializableControl row, Il2CppNVLMaker.SerializableControl parent) =>
        Shown(row) &&
        GameAccess.PointerOf(row.ParentControl) == GameAccess.PointerOf(parent);

    private static string DetailText(Il2CppNVLMaker.Controller controller, int index) =>
        SystemTipSubtitleHandler
            .Read(controller.GetSprite(index).TryCast<Il2CppNVLMaker.TextSpriteExControl>());

    /// <summary>
    /// Checks run in three stages: input state, then script executor state, then the control tree.
    /// The out values are set only when every check passes.
    /// </summary>
    private static bool TryGetPage(
        Il2CppNVLMaker.InputManager input,
        out Il2CppNVLMaker.SerializableControl root,
        out Il2CppNVLMaker.ButtonControl confirm)
    {
        root = null;
        confirm = null;
        if (!input.EnableNavigation || input._controller is null ||
            input._navs is null || input._modals is null ||
            input._modals.Count == 0 ||
            NativeExitPopupHandler.BlocksGameplay(input))
        {
            return false;
        }

        var controller = input._controller;
        var executor = controller._executor;
        var contexts = executor?._contexts?.contexts;
        // Rejects the page unless the newest script context belongs to free_daily_report, the
        // executor is stable and no waiter is pending. This keeps a page that is still being built
        // from being taken over.
        if (executor is null || contexts is null || contexts.Count == 0 ||
            contexts[^1].GetFile() != "free_daily_report" ||
            !executor.IsStable() || controller._waiter?._waiting is not null)
        {
            return false;
        }

        var page = controller.GetSprite(3000);
        var left = controller.GetSprite(3100);
        var right = controller.GetSprite(3200);
        var leftFrame = controller.GetSprite(3101)?.TryCast<Il2CppNVLMaker.SpriteControl>();
        var rightFrame = controller.GetSprite(3201)?.TryCast<Il2CppNVLMaker.SpriteControl>();
        var button = controller.GetSprite(3211)?.TryCast<Il2CppNVLMaker.ButtonControl>();
        // The tree must run from page to both panels to both frames, each frame must use its
        // expected image file, and the button must sit in the right frame. The button must also be
        // a valid, registered navigation target whose detached child 10001 uses the expected
        // button image.
        if (!Shown(page) || !ChildOf(left, page) || !ChildOf(right, page) ||
            !ChildOf(leftFrame, left) ||
            leftFrame._file != "dlc_daily_report_frame_left" ||
            !ChildOf(rightFrame, right) ||
            rightFrame._file != "dlc_daily_report_frame_right" ||
            !ChildOf(button, rightFrame) ||
            !input.IsValidNav(button) ||
            !input.IsRegistered(button) ||
            button.GetDetachedByIndex(10001)?
                .TryCast<Il2CppNVLMaker.SpriteControl>()?._file !=
            "edu_btn_result_ok_a")
        {
            return false;
        }

        // Any other modal on top, such as another popup, makes the page not current.
        var activeModal = input._modals[^1];
        if (activeModal != page.UID && activeModal != right.UID) return false;

        // An empty text means the text has not been applied yet, so the page is not ready.
        foreach (var index in RequiredText)
        {
            var text = controller.GetSprite(index)?
                .TryCast<Il2CppNVLMaker.TextSpriteExControl>();
            if (!ChildOf(text, index < 3200 ? leftFrame : rightFrame) ||
                SystemTipSubtitleHandler.Read(text).Length == 0)
            {
                return false;
            }
        }

        root = page;
        confirm = button;
        return true;
    }

    internal static void Update(Il2CppNVLMaker.InputManager input)
    {
        // The details handler is updated first, before this page's own state.
        FreeDailyDetailsHandler.Update(input);
        // The implicit bool test is false for a destroyed control, so a stale page reference is
        // dropped before pointers are compared.
        if (_enteredPage is not null && !_enteredPage) _enteredPage = null;
        if (!TryGetPage(
                input,
                out var root,
                out var confirm)) return;

        // When only the right panel is the top modal, the page UID is registered on top of it. The
        // navigation scope then covers the whole page.
        if (input._modals[^1] != root.UID)
        {
            input.RegisterModal(root.UID);
            DebugLogger.Log(
                LogCategory.Handler,
                "FreeDailyReport",
                $"Expanded native report scope;root={root.UID}");
        }

        // A new page instance has a different pointer, so reopening the report focuses the heading
        // again.
        if (GameAccess.PointerOf(root) == GameAccess.PointerOf(_enteredPage)) return;
        _enteredPage = root;

        // Enter the heading directly instead of under Page's fixed upward origin.
        SelectScope(input, []);
        // The list passed to SelectScope just above is thrown away. The call is made for its side
        // effect of recording rows in Information, so the heading is already known as an
        // information row when EnterNav focuses it.
        var entered = input.EnterNav(input._controller.GetSprite(3101));
        DebugLogger.Log(
            LogCategory.Handler,
            "FreeDailyReport",
            $"Initial heading;root={root.UID};entered={entered}");
        if (!entered)
        {
            DebugLogger.Warning("The native free daily report heading could not receive focus.");
            ScreenReader.Say(Loc.Get("free_daily_focus_failed"), true);
        }
    }

    /// <summary>
    /// Leaves the list untouched unless the page is the top modal, so Update must register the
    /// modal first. Rows come in this order: fixed information rows, then optional right-frame
    /// texts, then rows added by the details handler, then the confirm button last.
    /// </summary>
    internal static void SelectScope(
        Il2CppNVLMaker.InputManager input,
        List<Il2CppNVLMaker.SerializableControl> rows)
    {
        if (!TryGetPage(
                input,
                out var root,
                out var confirm) ||
            input._modals[^1] != root.UID) return;
        rows.Clear();
        foreach (var index in InformationOrder)
        {
            var row = input._controller.GetSprite(index);
            if (!input.IsValidNav(row)) continue;
            Information[GameAccess.PointerOf(row)] = row;
            rows.Add(row);
        }

        // These texts are optional: each is added only when it is a shown child of frame 3201, a
        // valid navigation target, and non-empty.
        foreach (var index in new[] { 3217, 3218, 3220, 3221 })
        {
            var text = input._controller.GetSprite(index)?
                .TryCast<Il2CppNVLMaker.TextSpriteExControl>();
            var parent = input._controller.GetSprite(3201);
            if (!ChildOf(text, parent) || !input.IsValidNav(text) ||
                SystemTipSubtitleHandler.Read(text).Length == 0) continue;
            // 3218 also needs its companion 3219, because its label combines the two through
            // DailyProgress.
            if (index == 3218)
            {
                var pair = input._controller.GetSprite(3219)?
                    .TryCast<Il2CppNVLMaker.TextSpriteExControl>();
                if (!ChildOf(pair, parent) ||
                    SystemTipSubtitleHandler.Read(pair).Length == 0) continue;
            }

            Information[GameAccess.PointerOf(text)] = text;
            rows.Add(text);
        }
        FreeDailyDetailsHandler.Append(input, rows);
        rows.Add(confirm);
    }

    /// <summary>
    /// Returns false when the page is not current or the row is unknown. The confirm button and the
    /// details anchor are matched before the information rows.
    /// </summary>
    internal static bool TryGetLabel(
        Il2CppNVLMaker.SerializableControl row,
        out string label)
    {
        label = string.Empty;
        if (!row || row._controller is null ||
            !TryGetPage(
                row._controller.GetInput(),
                out var root,
                out var confirm)) return false;

        if (GameAccess.PointerOf(row) == GameAccess.PointerOf(confirm))
        {
            label = Loc.Get("free_daily_confirm");
            return true;
        }
        if (FreeDailyDetailsHandler.IsAnchor(row))
        {
            label = Loc.Get("report_details");
            return true;
        }
        if (!IsInformation(row)) return false;
        var controller = row._controller;
        // Left value rows pair with the text 20 indices higher, for example 3112 with 3132. Right
        // rows pair with the next index, for example 3212 with 3213 and 3215 with 3216. 3214 is
        // read alone, and any other recorded row is read as plain dialog text.
        label = row.Index switch
        {
            3101 => Loc.Get("free_daily_heading"),
            3112 => Loc.Get(
                "free_daily_value",
                DetailText(controller, 3112),
                DetailText(controller, 3132)),
            3113 => Loc.Get(
                "free_daily_value",
                DetailText(controller, 3113),
                DetailText(controller, 3133)),
            3114 => Loc.Get(
                "free_daily_value",
                DetailText(controller, 3114),
                DetailText(controller, 3134)),
            3115 => Loc.Get(
                "free_daily_value",
                DetailText(controller, 3115),
                DetailText(controller, 3135)),
            3116 => Loc.Get(
                "free_daily_value",
                DetailText(controller, 3116),
                DetailText(controller, 3136)),
            3117 => Loc.Get(
                "free_daily_value",
                DetailText(controller, 3117),
                DetailText(controller, 3137)),
            3118 => Loc.Get(
                "free_daily_value",
                DetailText(controller, 3118),
                DetailText(controller, 3138)),
            3212 => Loc.Get(
                "free_daily_value",
                DetailText(controller, 3212),
                DetailText(controller, 3213)),
            3214 => Loc.Get(
                "free_daily_added_sales",
                DetailText(controller, 3214)),
            3215 => Loc.Get(
                "free_daily_value",
                DetailText(controller, 3215),
                DetailText(controller, 3216)),
            3218 => FreeResearchFormatter.DailyProgress(
                DetailText(controller, 3218),
                DetailText(controller, 3219)),
            _ => Loc.Get("dialog_text", DetailText(controller, row.Index)),
        };
        return true;
    }

    /// <summary>
    /// Only checks membership; it does not check whether the page is still current.
    /// </summary>
    internal static bool IsInformation(Il2CppNVLMaker.SerializableControl row) =>
        row is not null && Information.ContainsKey(GameAccess.PointerOf(row));

    internal static bool OwnsInformation(Il2CppNVLMaker.InputManager input) =>
        IsInformation(input._focus) &&
        TryGetPage(input, out _, out _);

    internal static bool IsCurrent(Il2CppNVLMaker.InputManager input) =>
        TryGetPage(input, out _, out _);

    /// <summary>
    /// A focused row is released with CancelNav before it is forgotten, so focus does not stay on a
    /// removed control.
    /// </summary>
    internal static void Destroying(Il2CppNVLMaker.SerializableControl row)
    {
        FreeDailyDetailsHandler.Destroying(row);
        if (!IsInformation(row)) return;
        if (row._controller is not null && row._controller.GetInput() is { } input &&
            GameAccess.PointerOf(input._focus) == GameAccess.PointerOf(row))
        {
            input.CancelNav();
        }
        Information.Remove(GameAccess.PointerOf(row));
    }
}

/// <summary>
/// Returning false skips the native Focus for information rows and the details anchor.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(Il2CppNVLMaker.InputManager), nameof(Il2CppNVLMaker.InputManager.Focus))]
internal static class FreeDailyReportFocusPatch
{
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(Il2CppNVLMaker.SerializableControl sc) =>
        !FreeDailyReportNavigationHandler.IsInformation(sc) &&
        !FreeDailyDetailsHandler.IsAnchor(sc);
}

[HarmonyLib.HarmonyPatch(
    typeof(Il2CppNVLMaker.InputManager),
    nameof(Il2CppNVLMaker.InputManager.UpdateNavigation))]
internal static class FreeDailyReportConfirmPatch
{
    /// <summary>
    /// Confirm on the details anchor opens the details and skips native navigation for that call.
    /// Confirm on an information row lets ReadOnlyConfirmationHandler decide whether native
    /// navigation runs. Every other case, including a pressed cancel key, runs the native code.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    private static bool Prefix(Il2CppNVLMaker.InputManager __instance)
    {
        if (FreeDailyDetailsHandler.IsAnchor(__instance._focus) &&
            FreeDailyReportNavigationHandler.IsCurrent(__instance) &&
            !__instance.CancelKeyPressed() &&
            __instance.ConfirmKeyPressed())
        {
            FreeDailyDetailsHandler.Open(__instance);
            return false;
        }

        if (!FreeDailyReportNavigationHandler.OwnsInformation(__instance) ||
            __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed())
            return true;

        return ReadOnlyConfirmationHandler.Consume(__instance, "FreeDailyReport");
    }
}
