/*
 * Makes the two free research screens keyboard navigable and readable. TryGetPage accepts a screen
 * only when it is on top, the game is idle, and the script, frames, buttons and text rows are all
 * built, so callers retry until it is ready. SelectScope then picks the rows to navigate. Update
 * enters native navigation once for each frame object and, within a project session, returns to
 * the last project. Read-only text rows are tracked by native pointer in Information, which the
 * two patches use to block native focus and confirm; Destroying must run as such a row goes away.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2CppNVLMaker;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace BunnyEShopAccess;

internal static partial class FreeResearchNavigationHandler
{
    /// <summary>
    /// Overview text rows that are added as read-only information; 2315 is not navigable and is
    /// only read into the label of 2314.
    /// </summary>
    private static readonly int[] OverviewRows = { 2312, 2313, 2314, 2316 };
    /// <summary>
    /// Image name suffixes for project buttons 2502 to 2506 in order: entry i must match the image
    /// of button 2502 + i.
    /// </summary>
    private static readonly string[] ProjectImages =
    {
        "直播技巧", "萝卜产量", "产品研发", "萝卜口味", "毅力修行"
    };
    /// <summary>
    /// Keyed by native pointer, so any managed wrapper of the same control finds its entry; Reset
    /// clears it and Destroying removes entries one by one.
    /// </summary>
    private static readonly Dictionary<nint, SerializableControl> Information = new();
    /// <summary>
    /// Frames whose initial focus has already been entered; a rebuilt frame has a new pointer and
    /// so gets initial focus again.
    /// </summary>
    private static SpriteControl _enteredOverview;
    private static SpriteControl _enteredProjects;
    /// <summary>
    /// True from the first project page entry until the overview is seen, so reopening the project
    /// page restores _lastProjectIndex.
    /// </summary>
    private static bool _projectSession;
    /// <summary>
    /// Always held as a button index (2502 to 2506, 2510 or 2511), with name rows 2512 to 2516
    /// mapped back by subtracting 10; 2502 is the first project.
    /// </summary>
    private static int _lastProjectIndex = 2502;

    internal static void Reset()
    {
        FreeResearchSelectionReturnHandler.Reset();
        Information.Clear();
        _enteredOverview = null;
        _enteredProjects = null;
        _projectSession = false;
        _lastProjectIndex = 2502;
    }

    /// <summary>
    /// The implicit bool on row checks that the native object is still alive, which the null test
    /// alone does not.
    /// </summary>
    private static bool Shown(SerializableControl row) =>
        row != null && row && row.Visible && row.Alpha >= 1 && row.gameObject.activeInHierarchy;

    /// <summary>
    /// Only a direct child counts, compared by native pointer rather than by wrapper identity.
    /// </summary>
    private static bool Child(SerializableControl row, SerializableControl frame) =>
        Shown(row) &&
        GameAccess.PointerOf(row.ParentControl) == GameAccess.PointerOf(frame);

    private static bool Action(ButtonControl button, string label, string kind)
    {
        // The click script must have at least six entries, with the label first, an empty second
        // entry and the kind third, for example "*stop", "", "callback".
        ScriptArray command = button?.OnClick?.TryCast<ScriptArray>();
        return command != null && command.Count >= 6 &&
            command[0]?.AsString() == label && command[1]?.AsString() == "" &&
            command[2]?.AsString() == kind;
    }

    private static bool HasFreeModeHud(Controller controller)
    {
        SerializableControl menu = controller.GetSprite(2000);
        SpriteControl marker = controller.GetSprite(2051)
            ?.TryCast<SpriteControl>();
        return menu != null && menu && marker != null && marker &&
            marker._file == "dlc_status_frame" &&
            TitlePageNavigationHandler.BelongsTo(marker, menu);
    }

    /// <summary>
    /// Finds the research frame on the topmost page before it is ready: the project frame 2501
    /// under page 2500, or the research submenu frame 2301 under page 2300, both only with the
    /// free mode HUD present. TryGetPage adds the readiness checks.
    /// </summary>
    internal static bool TryGetSurface(InputManager input,
        out SpriteControl surface, out bool projects)
    {
        surface = null;
        projects = false;
        Controller controller = input._controller;
        if (controller == null || input._modals == null ||
            input._modals.Count == 0 ||
            NativeExitPopupHandler.BlocksGameplay(input) ||
            !HasFreeModeHud(controller))
        {
            return false;
        }
        // The last entry of _modals is the topmost page and is compared to the page's UID.
        int top = input._modals[input._modals.Count - 1];
        SerializableControl page = controller.GetSprite(2500);
        bool onProjects = page != null && page.UID == top;
        // The project page 2500 is tried first; otherwise the overview page 2300 must be the top
        // one.
        if (!onProjects) page = controller.GetSprite(2300);
        SpriteControl frame = controller.GetSprite(onProjects ? 2501 : 2301)
            ?.TryCast<SpriteControl>();
        // The shared submenu frame counts only with the research title, so other submenus keep
        // native handling.
        if (page == null || page.UID != top || frame == null ||
            GameAccess.PointerOf(frame.ParentControl) != GameAccess.PointerOf(page) ||
            frame._file != (onProjects ? "dlc_research_project_frame" : "edu_submenu_frame") ||
            (!onProjects && frame.GetDetachedByIndex(20001)?.TryCast<SpriteControl>()?._file !=
                "edu_submenu_title_research"))
        {
            return false;
        }
        surface = frame;
        projects = onProjects;
        return true;
    }

    internal static bool IsInformation(SerializableControl row) =>
        row != null && Information.ContainsKey(GameAccess.PointerOf(row));

    internal static bool TryGetPage(InputManager input,
        out SpriteControl frame, out bool projects)
    {
        frame = null;
        projects = false;
        // Adds readiness to TryGetSurface: navigation on, no popup, a stable executor with nothing
        // waiting, the script file that belongs to the page, and every control that is later read
        // or cast.
        if (!input.EnableNavigation || input._controller == null ||
            input._navs == null || input._modals == null ||
            input._modals.Count == 0 ||
            NativeExitPopupHandler.BlocksGameplay(input))
        {
            return false;
        }
        Controller controller = input._controller;
        if (controller._popupMgr?.IsShowing() == true) return false;
        Context context = controller._executor?._contexts?.Top();
        if (context == null || !controller._executor.IsStable() ||
            controller._waiter?._waiting != null)
        {
            return false;
        }
        string file = context.GetFile();
        if (!TryGetSurface(input, out SpriteControl surface, out projects) ||
            file != (projects ? "free_research_system" : "edu_main_ui"))
        {
            return false;
        }
        int pageIndex = projects ? 2500 : 2300;
        SerializableControl page = controller.GetSprite(pageIndex);
        if (!Shown(page) || input._modals[input._modals.Count - 1] != page.UID ||
            surface == null || !Child(surface, page) ||
            !input.IsValidNav(surface))
        {
            return false;
        }
        if (projects)
        {
            if (surface._file != "dlc_research_project_frame") return false;
            // Each project needs its button with the right image and three readable rows; for
            // example, project 2 checks button 2504 and rows 2514, 2519 and 2539.
            for (int project = 0; project < ProjectImages.Length; project++)
            {
                ButtonControl button = controller.GetSprite(2502 + project)
                    ?.TryCast<ButtonControl>();
                SpriteControl image = button
                    ?.GetDetachedByIndex(10001)?.TryCast<SpriteControl>();
                if (!Child(button, surface) ||
                    image?._file != "dlc_research_project_" + ProjectImages[project])
                {
                    return false;
                }
                int[] readableRows = { 2512, 2517, 2537 };
                foreach (int rowIndex in readableRows)
                {
                    if (!Readable(controller, surface,
                        rowIndex + project))
                    {
                        return false;
                    }
                }
            }
            if (!Action(controller.GetSprite(2510)?.TryCast<ButtonControl>(),
                    "*stop", "callback") ||
                !Action(controller.GetSprite(2511)?.TryCast<ButtonControl>(),
                    "*return", "jump"))
            {
                return false;
            }
        }
        else
        {
            if (surface._file != "edu_submenu_frame" ||
                surface.GetDetachedByIndex(20001)
                    ?.TryCast<SpriteControl>()?._file !=
                    "edu_submenu_title_research" ||
                controller.GetSprite(2302)?.TryCast<ClickableControl>()
                    ?.OnEnter?.AsString() != "edusub_research_change_hint" ||
                !Action(controller.GetSprite(2311)?.TryCast<ButtonControl>(),
                    "*clsubmenu", "jump"))
            {
                return false;
            }
            // This includes 2315, because TryGetLabel reads it for the 2314 label.
            for (int index = 2312; index <= 2316; index++)
            {
                if (!Readable(controller, surface, index)) return false;
            }
        }
        frame = surface;
        return true;
    }

    private static bool Readable(Controller c, SpriteControl frame, int index)
    {
        TextSpriteExControl row = c.GetSprite(index)?
            .TryCast<TextSpriteExControl>();
        // A row is readable only when its inner text is alive and the text that is read back is
        // not empty.
        return Child(row, frame) && row._innertxt != null && row._innertxt &&
            SystemTipSubtitleHandler.Read(row).Length > 0;
    }

    /// <summary>
    /// Uses Cast, not TryCast, so it must only get indexes that TryGetPage has already checked as
    /// text rows.
    /// </summary>
    private static string Read(Controller c, int index) =>
        SystemTipSubtitleHandler.Read(c.GetSprite(index).Cast<TextSpriteExControl>());

    private static void Add(InputManager input, List<SerializableControl> rows,
        SerializableControl row, bool information)
    {
        // Hidden rows and rows that native navigation rejects are skipped; a repeated row only
        // overwrites its Information entry.
        if (!Shown(row) || !input.IsValidNav(row)) return;
        if (information)
            Information[GameAccess.PointerOf(row)] = row;
        rows.Add(row);
    }

    internal static void SelectScope(InputManager input,
        List<SerializableControl> rows)
    {
        if (!TryGetPage(input, out SpriteControl frame, out bool projects))
            return;
        Controller c = input._controller;
        // The list is cleared only after the page has been checked, so on a page that isn't ready
        // the caller's rows stay untouched.
        rows.Clear();
        if (projects)
        {
            for (int project = 0; project < ProjectImages.Length; project++)
            {
                ButtonControl button = c.GetSprite(2502 + project)
                    .Cast<ButtonControl>();
                // A disabled project button is replaced by its name row 2512 + project, which is
                // marked as information so the project can still be reached and read.
                Add(input, rows,
                    button.Disabled ? c.GetSprite(2512 + project) : button,
                    button.Disabled);
            }
            Add(input, rows, c.GetSprite(2510), false);
            Add(input, rows, c.GetSprite(2511), false);
        }
        else
        {
            foreach (int index in OverviewRows)
                Add(input, rows, c.GetSprite(index), true);
            Add(input, rows, c.GetSprite(2302), false);
            Add(input, rows, c.GetSprite(2305), false);
            Add(input, rows, c.GetSprite(2311), false);
        }
    }

    internal static void Update(InputManager input)
    {
        // A pending return after a project has been chosen takes over until it is done.
        if (FreeResearchSelectionReturnHandler.Update(input)) return;
        if (!TryGetPage(input, out SpriteControl frame, out bool projects))
            return;
        if (!projects) _projectSession = false;
        if (GameAccess.PointerOf(projects ? _enteredProjects : _enteredOverview) ==
            GameAccess.PointerOf(frame))
        {
            // While on the same project frame, the focus is tracked; for example, focus on name
            // row 2514 stores 2504.
            if (projects && input._focus != null && Child(input._focus, frame))
            {
                _lastProjectIndex = input._focus.Index >= 2512 &&
                    input._focus.Index <= 2516
                    ? input._focus.Index - 10 : input._focus.Index;
            }
            return;
        }
        List<SerializableControl> rows = new();
        SelectScope(input, rows);
        // With no rows, no frame is recorded, so a later call tries again.
        if (rows.Count == 0) return;
        SerializableControl target = rows[0];
        if (projects)
        {
            if (_projectSession)
            {
                // The last match wins; stored index 2503 also matches name row 2513 when that
                // button is disabled and its row stands in for it.
                foreach (SerializableControl row in rows)
                {
                    if (row.Index == _lastProjectIndex ||
                        (row.Index >= 2512 && row.Index <= 2516 &&
                         row.Index - 10 == _lastProjectIndex))
                    {
                        target = row;
                    }
                }
            }
            _projectSession = true;
            _enteredProjects = frame;
            _lastProjectIndex = target.Index >= 2512 && target.Index <= 2516
                ? target.Index - 10 : target.Index;
        }
        else
        {
            _enteredOverview = frame;
        }
        // The frame is recorded before EnterNav, so a failure is spoken once per frame rather than
        // on every call.
        bool entered = input.EnterNav(target);
        DebugLogger.Log(LogCategory.Handler, "FreeResearch",
            $"projects={projects};frame={frame.UID};target={target.Index};entered={entered}");
        if (!entered)
        {
            DebugLogger.Warning("The native free research page could not receive initial focus.");
            ScreenReader.Say(Loc.Get("free_research_focus_failed"), true);
        }
    }

    internal static bool TryGetLabel(SerializableControl row, out string label)
    {
        label = string.Empty;
        // Rows off the ready page, or not directly under its frame, get no label from here.
        if (!row || row._controller == null ||
            !TryGetPage(row._controller.GetInput(), out SpriteControl frame,
                out bool projects) ||
            !Child(row, frame))
        {
            return false;
        }
        Controller c = row._controller;
        if (!projects)
        {
            if (IsInformation(row))
            {
                // Row 2314 is spoken together with the text of 2315; the other rows pass an empty
                // second part.
                label = FreeResearchFormatter.Overview(row.Index, Read(c, row.Index),
                    row.Index == 2314 ? Read(c, 2315) : "");
            }
            else if (row.Index == 2302)
            {
                label = Loc.Get("free_research_change");
            }
            else if (row.Index == 2305)
            {
                label = Loc.Get("free_research_speed");
            }
            else if (row.Index == 2311)
            {
                label = Loc.Get("event_back");
            }
        }
        else
        {
            // The project comes from a button (2502 to 2506) or from an information name row (2512
            // to 2516); for example, 2514 gives project 2, and anything else gives -1.
            int project = row.Index >= 2502 && row.Index <= 2506
                ? row.Index - 2502
                : row.Index >= 2512 && row.Index <= 2516 && IsInformation(row)
                ? row.Index - 2512 : -1;
            if (project >= 0)
            {
                ButtonControl button = c.GetSprite(2502 + project).Cast<ButtonControl>();
                SpriteControl marker = c.GetSprite(2522)?.TryCast<SpriteControl>();
                // The project is current when marker 2522 with the current image sits at exactly
                // the button's position.
                bool current = Child(marker, frame) &&
                    marker._file == "dlc_research_project_current" &&
                    marker.transform.position.x == button.transform.position.x &&
                    marker.transform.position.y == button.transform.position.y;
                // The description row 2532 + project is optional, so when it is not under the
                // frame an empty string is passed.
                TextSpriteExControl description = c.GetSprite(2532 + project)
                    ?.TryCast<TextSpriteExControl>();
                label = FreeResearchFormatter.Project(Read(c, 2512 + project),
                    Read(c, 2517 + project), Read(c, 2537 + project),
                    Child(description, frame)
                        ? SystemTipSubtitleHandler.Read(description) : "",
                    current, !button.Disabled);
            }
            else if (row.Index == 2510)
            {
                label = Loc.Get("free_research_stop");
            }
            else if (row.Index == 2511)
            {
                label = Loc.Get("event_back");
            }
        }
        // Rows that match no case leave the label empty, so the method returns false.
        return label.Length > 0;
    }

    internal static bool OwnsInformation(InputManager input) =>
        IsInformation(input._focus) &&
        TryGetPage(input, out _, out _);

    internal static void Destroying(SerializableControl row)
    {
        // Focus is cancelled before the entry is removed, so navigation does not stay on a
        // destroyed row.
        if (!IsInformation(row)) return;
        InputManager input = row._controller?.GetInput();
        if (input != null && GameAccess.PointerOf(input._focus) ==
            GameAccess.PointerOf(row))
        {
            input.CancelNav();
        }
        Information.Remove(GameAccess.PointerOf(row));
    }
}

/// <summary>
/// Returning false from the prefix skips the native Focus call for information rows.
/// </summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.Focus))]
internal static class FreeResearchFocusPatch
{
    [HarmonyPrefix]
    private static bool Prefix(SerializableControl sc) =>
        !FreeResearchNavigationHandler.IsInformation(sc);
}

/// <summary>
/// The native update runs as usual unless an information row has focus, Cancel is not pressed and
/// Confirm is pressed; then Consume's result decides whether it runs.
/// </summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.UpdateNavigation))]
internal static class FreeResearchConfirmPatch
{
    [HarmonyPrefix]
    private static bool Prefix(InputManager __instance)
    {
        if (!FreeResearchNavigationHandler.OwnsInformation(__instance) ||
            __instance.CancelKeyPressed() || !__instance.ConfirmKeyPressed())
        {
            return true;
        }
        return ReadOnlyConfirmationHandler.Consume(__instance, "FreeResearch");
    }
}
