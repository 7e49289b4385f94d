/*
 * Tests the accessibility mod's startup and free-mode research features through the Game harness:
 * localisation lookups, screen-reader output and speech-state polling, the loaded notice and the
 * loader console setting, log cleanup timing and retention, and how the research overview and
 * project pages are read. Game builds a scene from a layout callback, runs frames with optional
 * key presses and returns what each frame spoke, while Game.Spoken keeps the running speech log.
 * Overview and Projects lay out the game's sprites on a Controller, and Project builds the text a
 * project row should read, so the page tests compare speech against Loc lookups. The log tests
 * replace LogMaintenanceHandler's private static _schedule by reflection to make a cleanup pass
 * due at once.
 */
using System.Reflection;
using Il2CppNVLMaker;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using State = BunnyEShopAccess.SubtitleSpeechPolicy.State;

namespace BunnyEShopAccess.Tests;

public class StartupResearchTests
{
    [Fact]
    public void LocalisationLooksUpFormatsAndFallsBack()
    {
        // Two arguments fill both placeholders of the template.
        Assert.Equal("研究投入，1,000", Loc.Get("free_research_value", "研究投入", "1,000"));
        // With too few arguments the template comes back unformatted rather than throwing.
        Assert.Equal("{0}，{1}", Loc.Get("free_research_value", "研究投入"));
        // An unknown key is returned as it stands, and its arguments are ignored.
        Assert.Equal("no_such_key", Loc.Get("no_such_key", 1));
        Assert.True(Loc.TryGetEventLabel("T_LOAD", out string load));
        Assert.Equal(Loc.Get("event_title_load"), load);
        // A save-slot label takes its slot from the trailing digit plus one, so sl_btn0 reads as
        // slot 1, while a bare sl_btn with no digit gets no label at all.
        Assert.True(Loc.TryGetEventLabel("sl_btn0", out string slot));
        Assert.Equal(Loc.Get("event_save_slot", 1), slot);
        Assert.False(Loc.TryGetEventLabel("sl_btn", out _));
        // Navigation labels are keyed by sprite index; 5003 maps to the free-mode entry.
        Assert.True(Loc.TryGetNavigationLabel(5003, out string mode));
        Assert.Equal(Loc.Get("navigation_mode_free"), mode);
    }

    [Fact]
    public void ReaderSpeaksWithTokensAndNeverFallsBackToSapi()
    {
        ScreenReader.Initialize();
        Assert.True(ScreenReader.IsAvailable);
        // SayTracked returns a positive token when it speaks; text that is only whitespace returns
        // 0 and leaves LastOutput at the previous token.
        long token = ScreenReader.SayTracked("第007天");
        Assert.True(token > 0);
        Assert.Equal(0, ScreenReader.SayTracked("  "));
        Assert.Equal(token, ScreenReader.LastOutput);
        try
        {
            // With the reader set to none, re-initialising leaves no reader available and speech
            // returns 0, yet LastOutput still moves past the earlier token, so a call is recorded
            // even when nothing is voiced.
            Game.WithReader("none", () =>
            {
                ScreenReader.Shutdown();
                ScreenReader.Initialize();
                Assert.False(ScreenReader.IsAvailable);
                Assert.Equal(0, ScreenReader.SayTracked("你好"));
                Assert.True(ScreenReader.LastOutput > token);
            });
        }
        finally
        {
            // Re-initialising after WithReader, even when an assertion inside it failed, puts a
            // working reader back for the later assertion and the other tests.
            ScreenReader.Shutdown();
            ScreenReader.Initialize();
        }
        Assert.True(ScreenReader.IsAvailable);
    }

    [Fact]
    public void NvdaSubtitleRunsOnAWorkerAndCompletes()
    {
        ScreenReader.Initialize();
        Game.WithReader("NVDA", () =>
        {
            Assert.True(ScreenReader.SaySubtitleTracked("你好") > 0);
            // The NVDA subtitle is spoken on a worker, so the state is polled every 10 ms for at
            // most 100 tries, about a second, until it leaves Busy.
            State state = ScreenReader.ReadSpeechState();
            for (int tries = 0; state == State.Busy && tries < 100; tries++)
            {
                Thread.Sleep(10);
                state = ScreenReader.ReadSpeechState();
            }
            Assert.Equal(State.Idle, state);
        });
    }

    [Theory]
    [InlineData("ZDSR", "Idle")]
    [InlineData("JAWS", "Unsupported")]
    public void OtherReadersAnswerThroughZdsrOrAreUnsupported(string reader, string expected)
    {
        ScreenReader.Initialize();
        // ZDSR reports Idle right after a subtitle with no polling, and JAWS reports Unsupported;
        // the state is compared by its name because the expected values come in as strings.
        Game.WithReader(reader, () =>
        {
            Assert.True(ScreenReader.SaySubtitleTracked("你好") > 0);
            Assert.Equal(expected, ScreenReader.ReadSpeechState().ToString());
        });
    }

    [Fact]
    public void ModLoadedIsSpokenOnceAndTheLoaderConsoleStaysHidden()
    {
        // Constructing a Game starts the mod: its loaded notice must be spoken exactly once, and
        // UserData/Loader.cfg must then contain hide_console = true.
        new Game(_ => { });
        Assert.Single(Game.Spoken, Loc.Get("mod_loaded"));
        string config = File.ReadAllText(Path.Combine(MelonEnvironment.MelonBaseDirectory, "UserData", "Loader.cfg"));
        Assert.Contains("hide_console = true", config);
    }

    [Fact]
    public void OldLogsAreDeletedAndAFailedCleanupIsSpokenOnce()
    {
        var game = new Game(_ => { });
        string logs = Path.Combine(MelonEnvironment.MelonBaseDirectory, "MelonLoader", "Logs");
        // Both files are backdated 30 days; only the dated name may be deleted, and Latest.log
        // must survive at any age.
        string old = Path.Combine(logs, "24-1-2_3-4-5.log"), latest = Path.Combine(logs, "Latest.log");
        foreach (string path in new[] { old, latest })
        {
            File.WriteAllText(path, "");
            File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddDays(-30));
        }
        // A fresh schedule makes the next pass due at once, because a new schedule's first
        // TryBegin succeeds at TimeSpan.Zero; game.Wait then gives that pass time to run.
        FieldInfo schedule = typeof(LogMaintenanceHandler).GetField("_schedule", BindingFlags.NonPublic | BindingFlags.Static)!;
        schedule.SetValue(null, new LogCleanupSchedule());
        game.Wait(200);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(latest));
        // A linked Logs folder faults the pass; the notice is spoken once.
        Directory.Move(logs, logs + ".real");
        Directory.CreateSymbolicLink(logs, logs + ".real");
        try
        {
            schedule.SetValue(null, new LogCleanupSchedule());
            var spoken = game.Wait(200);
            // A second fresh schedule forces a second failing pass, and the failure notice still
            // appears only once across both waits.
            schedule.SetValue(null, new LogCleanupSchedule());
            spoken.AddRange(game.Wait(200));
            Assert.Single(spoken, Loc.Get("log_maintenance_failed"));
        }
        finally
        {
            // The link is deleted first so that the real folder can be moved back to its own name
            // for the tests that follow.
            Directory.Delete(logs);
            Directory.Move(logs + ".real", logs);
        }
    }

    [Fact]
    public void CleanupRunsAtOnceThenAtMostHourly()
    {
        var schedule = new LogCleanupSchedule();
        // A new schedule runs at once; after that it refuses at 59 minutes and runs again at 60.
        Assert.True(schedule.TryBegin(TimeSpan.Zero));
        Assert.False(schedule.TryBegin(TimeSpan.FromMinutes(59)));
        Assert.True(schedule.TryBegin(TimeSpan.FromMinutes(60)));
    }

    [Fact]
    public void RetentionDeletesOnlyDatedLogsOlderThanAWeek()
    {
        string root = Directory.CreateTempSubdirectory("base").FullName;
        string logs = Directory.CreateDirectory(Path.Combine(root, "MelonLoader", "Logs")).FullName;
        var now = new DateTime(2026, 12, 13, 12, 0, 0, DateTimeKind.Utc);
        // Each file's age in days and whether it must survive: 8 days is deleted, exactly 7 is
        // kept, and a name with 13 in its second field, Latest.log and a .txt file are all kept
        // even at 30 days.
        var files = new (string Name, int Days, bool Kept)[]
        {
            ("24-1-2_3-4-5.log", 8, false), ("24-1-2_3-4-6.log", 7, true), ("24-13-2_3-4-5.log", 30, true),
            ("Latest.log", 30, true), ("24-1-2_3-4-5.txt", 30, true),
        };
        foreach (var (name, days, _) in files)
        {
            File.WriteAllText(Path.Combine(logs, name), "");
            File.SetLastWriteTimeUtc(Path.Combine(logs, name), now.AddDays(-days));
        }
        // A symbolic link with a dated name is neither deleted nor counted; it becomes the single
        // error, leaving Deleted at 1.
        File.CreateSymbolicLink(Path.Combine(logs, "24-1-1_1-1-1.log"), Path.Combine(logs, "Latest.log"));
        var result = LogFileRetention.Clean(root, now);
        Assert.Equal(1, result.Deleted);
        Assert.Single(result.Errors);
        Assert.True(File.Exists(Path.Combine(logs, "24-1-1_1-1-1.log")));
        foreach (var (name, _, kept) in files)
            Assert.Equal(kept, File.Exists(Path.Combine(logs, name)));
    }

    [Theory]
    [InlineData("relative")]
    [InlineData("/")]
    [InlineData("link")]
    public void MaintenanceRefusesRelativeRootAndLinkedBases(string kind)
    {
        // relative and / are passed as the base path unchanged; link builds a game folder that is
        // a symbolic link to another temp directory and gives it a UserData folder.
        string path = kind;
        if (kind == "link")
        {
            path = Path.Combine(Directory.CreateTempSubdirectory("link").FullName, "game");
            Directory.CreateSymbolicLink(path, Directory.CreateTempSubdirectory("target").FullName);
            Directory.CreateDirectory(Path.Combine(path, "UserData"));
            // Persist must refuse the linked base before anything is written, so no Loader.cfg
            // appears through the link.
            Assert.Throws<IOException>(() => LoaderConsoleSettings.Persist(path));
            Assert.False(File.Exists(Path.Combine(path, "UserData", "Loader.cfg")));
        }
        Assert.Throws<IOException>(() => LogFileRetention.Clean(path, DateTime.UtcNow));
    }

    [Fact]
    public void ConsoleSettingTurnsOnKeepingCommentsAndOtherTables()
    {
        // Only hide_console in the console table changes, so its trailing comment, the comment
        // above it and the loader table all remain.
        const string original = "[console]\n# while loading\nhide_console = false # default\n\n[loader]\ndebug_mode = true\n";
        string hidden = LoaderConsoleSettings.Hide(original);
        Assert.Contains("# while loading", hidden);
        Assert.Contains("hide_console = true # default", hidden);
        Assert.Contains("debug_mode = true", hidden);
        // Hiding text that is already hidden returns the same string instance instead of a
        // rewritten copy.
        Assert.Same(hidden, LoaderConsoleSettings.Hide(hidden));
    }

    [Fact]
    public void TheGameIsFoundAgainAfterItsManagerGoesAndNothingRunsRightAfterASceneLoad()
    {
        // Loading edu_main_ui with the research overview puts the mod straight into Navigating.
        var game = new Game(Overview, "edu_main_ui");
        Assert.Equal(AccessStateManager.State.Navigating, AccessStateManager.Current);
        var manager = (LoadingManager)Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<LoadingManager>())[0];
        // Destroying the LoadingManager drops the mod back to WaitingForGame on the next frame; a
        // new LoadingManager bound to the same controller lets the following frame find the game
        // again.
        UnityEngine.Object.Destroy(manager.gameObject);
        game.Frame();
        Assert.Equal(AccessStateManager.State.WaitingForGame, AccessStateManager.Current);
        new GameObject("LoadingManager").AddComponent<LoadingManager>()._controller = game.Controller;
        game.Frame();
        Assert.Equal(AccessStateManager.State.Navigating, AccessStateManager.Current);
        // LoadScene runs the callback, which builds a new controller and overview in the next
        // scene; right after the load the state is still WaitingForGame, and a Down press speaks
        // nothing even though a game is present.
        SceneManager.LoadScene(2, "Next", () =>
        {
            var next = new Controller();
            next._executor._contexts.contexts.Add(new Context { File = "edu_main_ui" });
            new GameObject("LoadingManager").AddComponent<LoadingManager>()._controller = next;
            Overview(next);
        });
        Assert.Equal(AccessStateManager.State.WaitingForGame, AccessStateManager.Current);
        Assert.Empty(game.Frame(KeyCode.DownArrow));
        Assert.Equal(AccessStateManager.State.WaitingForGame, AccessStateManager.Current);
    }

    /// <summary>
    /// Builds the game's six-field click descriptor: the label, an empty field, the kind (jump or
    /// callback here), then three empty fields.
    /// </summary>
    private static ScriptArray Act(string label, string kind)
    {
        var command = new ScriptArray();
        foreach (string part in new[] { label, "", kind, "", "", "" }) command.Add(ScriptData.Create(part));
        return command;
    }

    /// <summary>
    /// The free mode HUD (2000 with 2051) and the research overview 2300/2301 as the game lays them out; 2302
    /// opens the project page, whose 2511 closes it again.
    /// </summary>
    private static void Overview(Controller c)
    {
        var menu = c.Create<SpriteControl>(2000);
        c.Create<SpriteControl>(2051, menu)._file = "dlc_status_frame";
        var page = c.Create<SpriteControl>(2300);
        // Page 2300 is registered as a modal, as the game does for the overview.
        c._inputMgr.RegisterModal(page.UID);
        var frame = c.Create<SpriteControl>(2301, page);
        frame._file = "edu_submenu_frame";
        frame.OnClick = ScriptData.Create("edu_submenu_frame");
        c.Create<SpriteControl>(20001, frame, detached: true)._file = "edu_submenu_title_research";
        // The last Game.Text argument is false only for the amount 2315, which the investment row
        // 2314 reads together with its label.
        foreach (var (index, text) in new[]
        {
            (2312, "当前研究项目：直播技巧 Lv2"), (2313, "当前研究进度：--/--"), (2314, "研究投入："), (2315, "1,000"),
            (2316, "研究经费消耗：100/天"),
        })
            Game.Text(c, index, frame, text, index != 2315);
        var change = c.Create<ButtonControl>(2302, frame);
        change.OnClick = Act("*projects", "jump");
        change.OnEnter = ScriptData.Create("edusub_research_change_hint");
        c.Create<ButtonControl>(2305, frame).OnClick = Act("*speed", "jump");
        c.Create<ButtonControl>(2311, frame).OnClick = Act("*clsubmenu", "jump");
        // *projects builds the project page when the change button jumps; *return removes page
        // 2500 and sets the top context's file back to edu_main_ui.
        c.Scripts["*projects"] = _ => Projects(c);
        c.Scripts["*return"] = _ =>
        {
            c.Remove(c.GetSprite(2500));
            c._executor._contexts.Top().File = "edu_main_ui";
        };
    }

    private static readonly string[] ProjectNames = { "直播技巧", "萝卜产量", "产品研发", "萝卜口味", "毅力修行" };

    /// <summary>The project page 2500/2501: projects 2502-2506 (the last locked), the current one marked, stop and back.</summary>
    private static void Projects(Controller c)
    {
        var page = c.Create<SpriteControl>(2500);
        c._inputMgr.RegisterModal(page.UID);
        var frame = c.Create<SpriteControl>(2501, page);
        frame._file = "dlc_research_project_frame";
        frame.OnClick = ScriptData.Create("dlc_research_project_frame");
        // The five project buttons are 2502 to 2506, set 100 apart on x, and only the fifth is
        // disabled; each one's name, level and progress texts sit at 2512, 2517 and 2537 plus the
        // project number.
        for (int project = 0; project < 5; project++)
        {
            var button = c.Create<ButtonControl>(2502 + project, frame);
            button.OnClick = Act("*select", "callback");
            button.Disabled = project == 4;
            button.transform.position = new Vector3(100 * project, 0);
            c.Create<SpriteControl>(10001, button, detached: true)._file = "dlc_research_project_" + ProjectNames[project];
            Game.Text(c, 2512 + project, frame, ProjectNames[project], true);
            Game.Text(c, 2517 + project, frame, "当前等级 Lv" + (project + 1));
            Game.Text(c, 2537 + project, frame, "进度 30/100");
        }
        var marker = c.Create<SpriteControl>(2522, frame);
        marker._file = "dlc_research_project_current";
        c.Create<ButtonControl>(2510, frame).OnClick = Act("*stop", "callback");
        c.Create<ButtonControl>(2511, frame).OnClick = Act("*return", "jump");
        // The top context's file is switched to free_research_system once the project page exists.
        c._executor._contexts.Top().File = "free_research_system";
    }

    /// <summary>What a project row reads: the first is the current project, the last is locked.</summary>
    private static string Project(int project)
    {
        // Name, localised level (project + 1) and the raw progress text; project 0 then gets the
        // selected suffix and project 4 the not-selectable one, so Project(4) is the fifth name at
        // level 5 marked as not selectable.
        string text = Loc.Get("free_research_project", ProjectNames[project],
            Loc.Get("free_research_current_level", project + 1), "进度 30/100");
        return project is 0 or 4
            ? Loc.Get("free_research_append", text, Loc.Get(project == 0 ? "free_research_selected" : "free_research_not_selectable"))
            : text;
    }

    [Fact]
    public void ResearchOverviewAndProjectPagesAreRead()
    {
        var game = new Game(Overview, "edu_main_ui");
        // Focus starts on the first row 2312, and the trailing Lv2 in its text is read as the
        // localised level 2.
        Assert.Equal(2312, game.Input._focus.Index);
        Assert.Equal("当前研究项目：直播技巧 " + Loc.Get("free_research_level", 2), Game.Spoken.Last());
        // The --/-- progress reads as a no-progress message, the investment row joins 2314 with
        // its amount 2315, and the daily cost row keeps only the number 100.
        Assert.Equal(new[] { Loc.Get("free_research_no_progress") }, game.Frame(KeyCode.DownArrow));
        Assert.Equal(new[] { Loc.Get("free_research_value", "研究投入", "1,000") }, game.Frame(KeyCode.DownArrow));
        Assert.Equal(new[] { Loc.Get("free_research_daily_cost", "100") }, game.Frame(KeyCode.DownArrow));
        Assert.Equal(new[] { Loc.Get("free_research_change") }, game.Frame(KeyCode.DownArrow));
        // Return on the change button runs *projects, and focus lands on the current project 2502,
        // which is read with its selected marker.
        Assert.Equal(new[] { Project(0) }, game.Frame(KeyCode.Return));
        Assert.Equal(2502, game.Input._focus.Index);
    }

    [Fact]
    public void LockedProjectsAreReadOnlyARebuiltPageKeepsTheLastOneAndLoadingBlocksInput()
    {
        // Both pages are built and the scene file is free_research_system, so entry speaks the
        // first project row.
        var game = new Game(c => { Overview(c); Projects(c); }, "free_research_system");
        Assert.Equal(Project(0), Game.Spoken.Last());
        // Three Downs reach the fourth project; the next one reads the locked fifth project and
        // leaves focus on its name text 2516 rather than on the disabled button.
        for (int project = 1; project < 4; project++) game.Frame(KeyCode.DownArrow);
        Assert.Equal(new[] { Project(4) }, game.Frame(KeyCode.DownArrow));
        Assert.Equal(2516, game.Input._focus.Index);
        // Rebuilding the page makes new sprites; the next frame puts focus back on the same row
        // and reads it again.
        Projects(game.Controller);
        Assert.Equal(new[] { Project(4) }, game.Frame());
        Assert.Equal(2516, game.Input._focus.Index);
        // While the controller waits for a click, Down and Return speak nothing and focus does not
        // move.
        game.Controller._waiter._waiting = new WaitClickRequest { onclick = true };
        Assert.Empty(game.Frame(KeyCode.DownArrow));
        Assert.Empty(game.Frame(KeyCode.Return));
        Assert.Equal(2516, game.Input._focus.Index);
        game.Controller._waiter._waiting = null;
        // With the wait cleared, Down leaves the locked row for the stop button.
        Assert.Equal(new[] { Loc.Get("free_research_stop") }, game.Frame(KeyCode.DownArrow));
    }

    [Fact]
    public void LeftAndRightOnTheInvestmentRowGoToTheGameAndTheNewAmountIsSpoken()
    {
        var game = new Game(Overview, "edu_main_ui");
        var c = game.Controller;
        // Two Downs move from 2312 to the investment row 2314.
        game.Frame(KeyCode.DownArrow);
        game.Frame(KeyCode.DownArrow);
        // A screen without the key event cannot adjust it.
        Assert.Equal(new[] { Loc.Get("free_research_adjust_failed") }, game.Frame(KeyCode.RightArrow));
        // An event and a script named joykeydown let the arrow keys be sent to the game; the
        // script sets the amount to 900 for Left and to 1,100 for any other key.
        c.Events["joykeydown"] = new ScriptDictionary();
        c.Scripts["joykeydown"] = param =>
        {
            var amount = (TextSpriteExControl)c.GetSprite(2315);
            amount._text = param["key"].AsString() == "Left" ? "900" : "1,100";
            amount.ApplyText();
        };
        game.Frame(KeyCode.LeftArrow);
        // The frame after the key speaks only the new amount, and focus stays on 2314.
        Assert.Equal(new[] { "900" }, game.Frame());
        Assert.Equal(2314, game.Input._focus.Index);
        // The sent joykeydown event carries the key name Left.
        Assert.Equal("Left", c.Received.Last(sent => sent.Event.AsString() == "joykeydown").Param["key"].AsString());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void ChoosingAProjectReturnsToTheChangeButtonOrSaysItCouldNot(bool backCloses)
    {
        var game = new Game(Overview, "edu_main_ui");
        // Without a *return script, choosing a project cannot close the page.
        if (!backCloses) game.Controller.Scripts.Remove("*return");
        // Four Downs reach the change button; Return opens the projects, Down moves to the second
        // project and Return chooses it.
        for (int row = 0; row < 4; row++) game.Frame(KeyCode.DownArrow);
        game.Frame(KeyCode.Return);
        Assert.Equal(new[] { Project(1) }, game.Frame(KeyCode.DownArrow));
        game.Frame(KeyCode.Return);
        // With *return the page closes and focus goes back to the change button 2302; without it
        // focus stays on 2503 and the failure is spoken, and in both cases a [*return,,jump,,,]
        // event has been sent.
        Assert.Equal(new[] { Loc.Get(backCloses ? "free_research_change" : "free_research_return_failed") }, game.Frame());
        Assert.Equal(backCloses ? 2302 : 2503, game.Input._focus.Index);
        Assert.Contains(game.Controller.Received, sent => sent.Event.AsString() == "[*return,,jump,,,]");
    }
}
