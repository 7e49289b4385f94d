/*
 * Lets keyboard navigation read the manual page as one list: the instruction rows first, then the
 * page's action buttons. TryGetPage recognizes the page only when it is the topmost modal with the
 * expected background and frame images, a visible content sprite and a registered return button.
 * Update selects the first row when a new body appears and restores the selection after another
 * modal covered the page. Move, Boundary and SelectScope serve outside navigation, and TryGetLabel
 * gives the selected row's text. Two Harmony prefixes stop the game from focusing the body itself
 * and send confirm presses on it to read-only confirmation.
 */
using HarmonyLib;
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

/// <summary>Holds the manual page's instruction rows and its expected images.</summary>
internal static class ManualContentPolicy
{
    /// <summary>
    /// Localization keys in navigation order; rows 0 to Count-1 index this array, so Read throws
    /// for any index outside it.
    /// </summary>
    private static readonly string[] RowKeys =
    {
        "manual_ctrl", "manual_history", "manual_fullscreen", "manual_quit",
        "manual_save", "manual_load", "manual_auto", "manual_menu",
        "manual_resize", "manual_resolution"
    };

    internal static int Count { get { return RowKeys.Length; } }

    /// <summary>
    /// Both file names must match exactly; a null for either one fails.
    /// </summary>
    internal static bool MatchesImages(string? background, string? content)
    {
        return background == "option_manual_bg" && content == "option_manual_frame_v2";
    }

    internal static string Read(int row)
    {
        return Loc.Get(RowKeys[row]);
    }
}

internal static partial class ManualNavigationHandler
{
    /// <summary>
    /// Incremented on each row selection and on Reset, so code can tell a new row from the body
    /// simply staying focused.
    /// </summary>
    internal static long FocusRevision { get; private set; }
    private static SerializableControl? _page;
    /// <summary>
    /// Every instruction row focuses this one sprite; its pointer identifies the current manual
    /// instance.
    /// </summary>
    private static SpriteControl? _body;
    /// <summary>
    /// Combined cursor: 0 to Count-1 for rows, Count and above for action buttons in GetActions
    /// order.
    /// </summary>
    private static int _selection;
    /// <summary>
    /// Set when the page vanishes while a body is known, e.g. under another modal.
    /// </summary>
    private static bool _suspended;

    /// <summary>
    /// Every condition must hold. For example, when another modal is pushed on top, the last modal
    /// UID no longer equals the root, so the page counts as absent and the out values stay null.
    /// </summary>
    private static bool TryGetPage(InputManager input, out SerializableControl page,
        out SpriteControl body)
    {
        page = null!;
        body = null!;
        if (input._controller == null || input._navs == null || input._modals == null ||
            input._modals.Count == 0)
            return false;
        SerializableControl root = TitlePageNavigationHandler.GetPageRoot(input);
        SpriteControl? background =
            input._controller.GetSprite(7001)?.TryCast<SpriteControl>();
        SpriteControl? content =
            input._controller.GetSprite(7050)?.TryCast<SpriteControl>();
        ButtonControl? close =
            input._controller.GetSprite(7009)?.TryCast<ButtonControl>();
        if (root is null || !root || input._modals[input._modals.Count - 1] != root.UID ||
            !ManualContentPolicy.MatchesImages(background?._file, content?._file) ||
            background is null || content is null || !TitlePageNavigationHandler.BelongsTo(background, root) ||
            !TitlePageNavigationHandler.BelongsTo(content, root) ||
            content.Alpha <= 0f || !input.IsValidNav(content) ||
            close?.OnClick?.AsString() != "btn_return" || !input.IsValidNav(close) ||
            !input.IsRegistered(close))
            return false;
        page = root;
        body = content;
        return true;
    }

    /// <summary>
    /// True only when the page is present now and its root pointer equals the one Update stored, so
    /// a page Update has not yet adopted is not navigated.
    /// </summary>
    private static bool IsCurrent(InputManager input)
    {
        return _page is not null && TryGetPage(input, out SerializableControl page, out SpriteControl _) &&
            GameAccess.PointerOf(page) == GameAccess.PointerOf(_page);
    }

    internal static bool OwnsPage(InputManager input)
    {
        return TryGetPage(input, out SerializableControl _, out SpriteControl _);
    }

    internal static bool IsBody(SerializableControl? control)
    {
        return control is not null && _body is not null &&
            GameAccess.PointerOf(control) == GameAccess.PointerOf(_body);
    }

    /// <summary>
    /// Selects row 0 once for every new manual body. While another modal covers the page it is
    /// suspended; on its return the selection is entered again unless focus is still on the page.
    /// </summary>
    internal static void Update(InputManager input)
    {
        if (!TryGetPage(input, out SerializableControl page, out SpriteControl body))
        {
            // Only a page seen before is marked suspended; if none is known, nothing changes.
            if (_body is not null)
                _suspended = true;
            return;
        }
        // A destroyed body is never the current one, even at a reused pointer.
        bool known = _body is not null && _body &&
            GameAccess.PointerOf(body) == GameAccess.PointerOf(_body);
        _page = page;
        // The known body with no interruption needs no work this frame.
        if (known && !_suspended)
            return;
        _suspended = false;
        List<SerializableControl> actions = GetActions(input);
        if (!known)
        {
            _body = body;
            Select(input, 0, actions);
        }
        else if (CurrentIndex(input, actions) < 0)
            Select(input, _selection, actions);
    }

    /// <summary>
    /// Returns the buttons present among three, in fixed order, each checked by index, click event,
    /// membership in _page and registration. A missing button is left out, which shifts the indices
    /// of the buttons after it.
    /// </summary>
    private static List<SerializableControl> GetActions(InputManager input)
    {
        var result = new List<SerializableControl>();
        var specs = new[] {
            (id: 7021, target: "btn_setting"),
            (id: 7023, target: "btn_voicesetting"),
            (id: 7009, target: "btn_return")
        };
        foreach (var spec in specs)
        {
            ButtonControl? control =
                input._controller.GetSprite(spec.id)?.TryCast<ButtonControl>();
            if (control is not null && control.OnClick?.AsString() == spec.target &&
                TitlePageNavigationHandler.BelongsTo(control, _page) &&
                input.IsValidNav(control) && input.IsRegistered(control))
                result.Add(control);
        }
        return result;
    }

    /// <summary>
    /// Replaces the caller's list with the body followed by the action buttons, but only while the
    /// page is current; otherwise the list is left as given.
    /// </summary>
    internal static void SelectScope(InputManager input, List<SerializableControl> controls)
    {
        if (!IsCurrent(input))
            return;
        controls.Clear();
        controls.Add(_body!);
        controls.AddRange(GetActions(input));
    }

    private static int CurrentIndex(InputManager input, List<SerializableControl> actions)
    {
        // Body focus has its own cursor; transient nulls fail closed.
        if (IsBody(input._focus))
            return _selection;
        // The button at position i maps to Count + i; e.g. with ten rows the second button is
        // index 11.
        for (int i = 0; i < actions.Count; i++)
        {
            if (GameAccess.PointerOf(actions[i]) == GameAccess.PointerOf(input._focus))
                return ManualContentPolicy.Count + i;
        }
        return -1;
    }

    /// <summary>
    /// Returns true whenever the page is current, even at an end, so the key counts as handled.
    /// From unknown focus, forward goes to row 0 and backward to the last entry. Otherwise the
    /// target is clamped; e.g. ten rows and three buttons give last = 12, and current 9 with +1
    /// goes to 10, the first button.
    /// </summary>
    internal static bool Move(InputManager input, int offset)
    {
        if (!IsCurrent(input))
            return false;
        List<SerializableControl> actions = GetActions(input);
        int last = ManualContentPolicy.Count + actions.Count - 1;
        int current = CurrentIndex(input, actions);
        int target = current < 0
            ? (offset > 0 ? 0 : last)
            : Math.Clamp(current + offset, 0, last);
        if (target != current)
            Select(input, target, actions);
        return true;
    }

    /// <summary>
    /// Home goes to row 0; End goes to the last action button or, when no buttons are present, the
    /// last row.
    /// </summary>
    internal static bool Boundary(InputManager input, bool home)
    {
        if (!IsCurrent(input))
            return false;
        List<SerializableControl> actions = GetActions(input);
        int target = home ? 0 : ManualContentPolicy.Count + actions.Count - 1;
        if (CurrentIndex(input, actions) != target)
            Select(input, target, actions);
        return true;
    }

    private static void Select(InputManager input, int target,
        List<SerializableControl> actions)
    {
        // Clamped so a saved selection still fits after buttons disappear.
        _selection = Math.Clamp(target, 0, ManualContentPolicy.Count + actions.Count - 1);
        bool content = _selection < ManualContentPolicy.Count;
        // The body stays focused across rows, so the revision is the only thing that marks a row
        // change.
        if (content)
            FocusRevision++;
        // Any row focuses the body; a button index is mapped back to its list position by
        // subtracting Count.
        bool entered = input.EnterNav(content ? _body! : actions[_selection - ManualContentPolicy.Count]);
        DebugLogger.Log(LogCategory.Handler, "ManualNavigation",
            $"selection={_selection},content={content},entered={entered}");
        if (!entered)
        {
            DebugLogger.Warning("The native manual control could not receive focus.");
            ScreenReader.Say(Loc.Get("manual_focus_failed"), true);
        }
    }

    /// <summary>
    /// Answers only for the current body, and finds the input manager through the control's own
    /// controller.
    /// </summary>
    internal static bool TryGetLabel(SerializableControl control, out string label)
    {
        label = string.Empty;
        if (!IsBody(control) || !control || control._controller is null ||
            !IsCurrent(control._controller.GetInput()))
            return false;
        // Reached when a button index is saved while the body holds focus.
        if (_selection >= ManualContentPolicy.Count)
        {
            // A finite, registered body must never identify itself as an unnamed control.
            DebugLogger.Warning("Manual content focus does not have a corresponding instruction row.");
            label = Loc.Get("manual_focus_failed");
            return true;
        }
        label = ManualContentPolicy.Read(_selection);
        return true;
    }

    internal static bool CanReview(InputManager input)
    {
        return IsCurrent(input) && IsBody(input._focus);
    }

    /// <summary>
    /// Forgets the page and body, so the next Update treats the manual as new and selects row 0.
    /// </summary>
    internal static void Reset()
    {
        _page = null;
        _body = null;
        _selection = 0;
        _suspended = false;
        FocusRevision++;
    }
}

/// <summary>
/// Returning false skips the original Focus call whenever its argument is the manual body.
/// </summary>
[HarmonyPatch(typeof(InputManager), "Focus")]
internal static class ManualFocusPatch
{
    [HarmonyPrefix]
    private static bool Prefix(SerializableControl sc) => !ManualNavigationHandler.IsBody(sc);
}

/// <summary>
/// UpdateNavigation runs as usual unless navigation is enabled, the body is focused, cancel is not
/// pressed, confirm is pressed and the page is current; in that case
/// ReadOnlyConfirmationHandler.Consume decides whether the original runs.
/// </summary>
[HarmonyPatch(typeof(InputManager), "UpdateNavigation")]
internal static class ManualConfirmPatch
{
    [HarmonyPrefix]
    private static bool Prefix(InputManager __instance)
    {
        if (!__instance.EnableNavigation || !ManualNavigationHandler.IsBody(__instance._focus) ||
            __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed())
            return true;
        if (!ManualNavigationHandler.CanReview(__instance))
            return true;
        return ReadOnlyConfirmationHandler.Consume(__instance, "Manual");
    }
}
