using Il2CppNVLMaker;
using UnityEngine;
using Xunit;

namespace BunnyEShopAccess.Tests;

public class DialogueTests
{
    /// <summary>The dialogue as the game lays it out: name frame 4000 with name 4001, text window -2.</summary>
    private static TextWindowExControl Dialogue(Controller controller)
    {
        // The name frame has no parent, and its _file is the only thing that marks it as the name
        // frame.
        var frame = controller.Create<SpriteControl>(4000);
        frame._file = "text_name_frame";
        // The speaker name is a child of the frame; the tests expect this name in the
        // dialog_speaker_text form.
        controller.Create<TextSpriteExControl>(4001, frame)._text = "兔牙";
        // Index -2 is the window that the "waittext -2" commands in these tests name.
        return controller.Create<TextWindowExControl>(-2);
    }

    /// <summary>A system tip: box at index, tips frame at index + 1, its text at index + 12.</summary>
    private static TextSpriteExControl Tip(Controller controller, int index, string text)
    {
        var box = controller.Create<SpriteControl>(index);
        var frame = controller.Create<SpriteControl>(index + 1, box);
        frame._file = "tips_frame";
        // The body hangs under the frame, not the box, so the chain from body to box is body,
        // frame, box.
        var body = controller.Create<TextSpriteExControl>(index + 12, frame);
        body._text = text;
        body.ApplyText();
        // Without registration IsValidNav rejects the body, so it could never take the focus in
        // the notice test.
        controller._inputMgr.Register(body);
        return body;
    }

    /// <summary>
    /// The form the mod uses for a line spoken without its speaker's name.
    /// </summary>
    private static string Said(string text) => Loc.Get("dialog_text", text);

    /// <summary>Runs frames of game time (1/60 s each).</summary>
    private static void Run(Game game, int frames)
    {
        for (int i = 0; i < frames; i++) game.Frame();
    }

    [Fact]
    public void NewDialogueIsSpokenWithTheNameOnlyWhenItsHistoryLineIsVoiced()
    {
        // Assigned inside the setup callback, which the Game constructor runs before the next line
        // reads window.
        TextWindowExControl window = null!;
        var game = new Game(c => window = Dialogue(c));
        window._text = "早上好。";
        // A history entry with a voice file makes this the voiced case, so the speaker's name is
        // spoken with the text.
        game.Controller.History.Add("早上好。", "v1.ogg");
        Assert.Equal([Loc.Get("dialog_speaker_text", "兔牙", "早上好。")], game.Wait(250));
        // Only the appended part is new; the voiced history line does not match it.
        window._text = "早上好。今天也要加油。";
        // The unvoiced appended part comes without the name.
        Assert.Equal([Said("今天也要加油。")], game.Wait(250));
    }

    [Fact]
    public void SystemTipsSpeakOnTheirOwnAndUnderTheMainPageOnlyInTheRestContexts()
    {
        Context rest = null!;
        var game = new Game(c =>
        {
            Tip(c, 1000, "仓库已满");
            // The context is kept so its File can be switched to a rest file later in the test.
            c._executor._contexts.contexts.Add(rest = new Context { File = "main" });
            c._executor._contexts.contexts.Add(new Context { File = "macro_self" });
        });
        // The first tip has no modal layer above it and is spoken during setup.
        Assert.Contains(Said("仓库已满"), Game.Spoken);
        var page = game.Controller.Create<SpriteControl>(2000);
        // Page 2000 becomes the top modal layer, and the tip laid out next is not its descendant.
        game.Controller._inputMgr.RegisterModal(page.UID);
        Tip(game.Controller, 4000, "休息一下");
        // While the context is "main", the tip under the main page stays silent.
        Assert.Empty(game.Wait(250));
        // Renaming the same context to a rest file is enough for the same tip to be spoken.
        rest.File = "event_rest";
        Assert.Equal([Said("休息一下")], game.Wait(250));
    }

    [Fact]
    public void SlashCyclesTheSubtitleModesAndSkipsTheTextOnScreenOnce()
    {
        TextWindowExControl window = null!;
        var game = new Game(c => window = Dialogue(c));
        window._text = "甲。";
        // Slash moves the mode from enabled to partial; the line already on screen is then not
        // read.
        Assert.Equal([Loc.Get("subtitles_partial")], game.Frame(KeyCode.Slash));
        Assert.Empty(game.Wait(250));
        window._text = "乙。";
        Assert.Equal([Said("乙。")], game.Wait(250));
        // Only this line is voiced, so in partial mode it stays silent while the unvoiced "乙。" was
        // read.
        game.Controller.History.Add("丙。", "v1.ogg");
        window._text = "丙。";
        Assert.Empty(game.Wait(250));
        // KeypadDivide advances the same cycle, from partial to disabled, in which no new line is
        // read.
        Assert.Equal([Loc.Get("subtitles_disabled")], game.Frame(KeyCode.KeypadDivide));
        window._text = "丁。";
        Assert.Empty(game.Wait(250));
        // The cycle closes back at enabled.
        Assert.Equal([Loc.Get("subtitles_enabled")], game.Frame(KeyCode.Slash));
    }

    /// <summary>A voiced line on screen and spoken, its voice playing, and the game's text wait on it.</summary>
    private static (Game, ChannelEntry) SpokenLine(string voice = "")
    {
        TextWindowExControl window = null!;
        var game = new Game(c => window = Dialogue(c));
        var controller = game.Controller;
        window._text = "早上好。";
        controller.History.Add("早上好。", voice);
        // The voice channel carries the history line's file name; the auto-dialogue test holds the
        // wait until this channel's IsStopped is set.
        var channel = new ChannelEntry { FileName = voice };
        controller.Sound._channels.Add(channel);
        // Lets the line be read before the text wait starts.
        game.Wait(250);
        // The reader speaks on a worker thread, which a busy machine can start late.
        for (int tries = 0; ScreenReader.ReadSpeechState() == SubtitleSpeechPolicy.State.Busy && tries < 300; tries++) Thread.Sleep(10);
        // Starts the game's text wait on window -2, the wait that auto dialogue is expected to
        // release.
        controller._waiter.RunCmd(controller, "waittext -2");
        return (game, channel);
    }

    [Fact]
    public void F10TogglesAutoDialogueAndTheLineThenAdvancesAsSoonAsItIsRead()
    {
        var (game, _) = SpokenLine();
        Assert.Equal([Loc.Get("auto_dialogue_enabled")], game.Frame(KeyCode.F10));
        Assert.True(game.Controller.IsAutoMode());
        // The line was read already, so the first frame after enabling releases the wait.
        game.Frame();
        Assert.Null(game.Controller._waiter._waiting);
        // KeypadPeriod toggles auto dialogue the same way as F10.
        Assert.Equal([Loc.Get("auto_dialogue_disabled")], game.Frame(KeyCode.KeypadPeriod));
        Assert.False(game.Controller.IsAutoMode());
    }

    [Fact]
    public void AutoDialogueHoldsTheWaitWhileTheLinesVoicePlays()
    {
        var (game, voice) = SpokenLine("v1.ogg");
        game.Frame(KeyCode.F10);
        // Thirty frames are half a second of game time, and the wait is still held because the
        // voice has not stopped.
        Run(game, 30);
        Assert.NotNull(game.Controller._waiter._waiting);
        voice.IsStopped = true;
        game.Frame();
        Assert.Null(game.Controller._waiter._waiting);
    }

    /// <summary>
    /// WithReader runs the body with a reader that cannot report the end of speech; enabling auto
    /// dialogue then adds a second announcement.
    /// </summary>
    [Fact]
    public void AReaderThatCannotReportTheEndOfALineIsNamedAndTheLineAdvancesNatively() => Game.WithReader("JAWS", () =>
    {
        var (game, _) = SpokenLine();
        Assert.Equal([Loc.Get("auto_dialogue_enabled"), Loc.Get("auto_dialogue_completion_unsupported")],
            game.Frame(KeyCode.F10));
        game.Frame();
        Assert.Null(game.Controller._waiter._waiting);
    });

    [Fact]
    public void UpReadsTheCurrentSubtitleAgainWithItsSpeaker()
    {
        var (game, _) = SpokenLine("v1.ogg");
        Assert.Equal([Loc.Get("dialog_speaker_text", "兔牙", "早上好。")], game.Frame(KeyCode.UpArrow));
        // The repeat does not lead to the line being read once more.
        Assert.Empty(game.Wait(250));
    }

    [Fact]
    public void EscapeHidingTheSubtitleWindowAndTheClickRestoringItAreAnnounced()
    {
        var game = new Game(c =>
        {
            Dialogue(c)._text = "早上好。";
            c._waiter.RunCmd(c, "waittext -2");
            // The game's Escape: a temporary rclick context with one clickable modal; its click returns.
            WaitRequest? held = null;
            SpriteControl? cover = null;
            // Registers a rightclick event so the script below acts as the game's Escape handler.
            c.Events["rightclick"] = new ScriptDictionary();
            // Stores and clears the pending wait, pushes an "rclick" context and puts up sprite
            // 9000 as a clickable modal layer over the window.
            c.Scripts["rightclick"] = _ =>
            {
                held = c._waiter._waiting;
                c._waiter._waiting = null;
                c._executor._contexts.contexts.Add(new Context { File = "rclick" });
                cover = c.Create<SpriteControl>(9000);
                cover.OnClick = ScriptData.Create("click");
                c._inputMgr.RegisterModal(cover.UID);
            };
            // The click event jumps to "*return" in rclick, whose script pops the context, removes
            // the cover and gives the stored wait back.
            var click = new ScriptDictionary();
            click["file"] = ScriptData.Create("rclick");
            click["label"] = ScriptData.Create("*return");
            click["type"] = ScriptData.Create("jump");
            c.Events["click"] = click;
            c.Scripts["*return"] = _ =>
            {
                c._executor._contexts.contexts.RemoveAt(c._executor._contexts.contexts.Count - 1);
                c.Remove(cover!);
                c._waiter._waiting = held;
            };
        });
        game.Controller._waiter._waiting.TryCast<WaitTextTimeRequest>()!.duration = 60;
        // Escape is heard as the subtitle window being hidden.
        Assert.Contains(Loc.Get("subtitle_window_hidden"), game.Frame(KeyCode.Escape));
        // Clicking runs the "*return" script, which gives the stored wait back.
        game.Controller.OnClick();
        // One frame later the window is announced as shown again.
        Assert.Contains(Loc.Get("subtitle_window_shown"), game.Frame());
    }

    /// <summary>The backlog page 8000: frame 8001, history layer 8011 with one line sprite, Back 8009.</summary>
    private static void Backlog(Controller controller, params string[] lines)
    {
        // Every line goes into History, including empty ones.
        foreach (var line in lines) controller.History.Add(line);
        var page = controller.Create<SpriteControl>(8000);
        controller.Create<SpriteControl>(8001, page)._file = "history_frame";
        var layer = controller.Create<HistoryLayerControl>(8011, page);
        controller._inputMgr.Register(layer);
        // Only one detached line sprite is laid out, however many lines History holds.
        layer._sprites.Add(new HistoryLayerControl.LineSprite { sprite = controller.Create<TextSpriteExControl>(8012, layer, detached: true) });
        controller.Create<ButtonControl>(8009, page).OnClick = ScriptData.Create("log_return");
        // The page becomes the top modal layer, which limits navigation to its descendants.
        controller._inputMgr.RegisterModal(page.UID);
    }

    [Fact]
    public void TheBacklogOpensOnTheNewestLineAndStepsOverBlankLinesToBack()
    {
        var game = new Game(c => Backlog(c, "第一句", "", "第三句"));
        // The history layer takes the focus at once, and the newest line is read.
        Assert.Equal(8011, game.Input._focus.Index);
        Assert.Equal(Said("第三句"), Game.Spoken.Last());
        // Up goes from the third line to the first, stepping over the empty second one.
        Assert.Equal([Said("第一句")], game.Frame(KeyCode.UpArrow));
        Assert.Equal([Said("第三句")], game.Frame(KeyCode.DownArrow));
        // Down past the newest line reaches the Back button 8009.
        Assert.Equal([Loc.Get("history_return")], game.Frame(KeyCode.DownArrow));
        // Home and End jump to the oldest line and to Back.
        Assert.Equal([Said("第一句")], game.Frame(KeyCode.Home));
        Assert.Equal([Loc.Get("history_return")], game.Frame(KeyCode.End));
        game.Frame(KeyCode.Return);
        game.Frame();
        // After Return and one more frame, the only event the controller received is Back's
        // log_return.
        Assert.Equal(["log_return"], game.Controller.Received.Select(sent => sent.Event.AsString()));
    }

    [Fact]
    public void AnEmptyBacklogSaysSo()
    {
        new Game(c => Backlog(c));
        // With no lines in History the page reports that it is empty.
        Assert.Equal(Loc.Get("history_empty"), Game.Spoken.Last());
    }

    /// <summary>The operating page's research button 2207, which ties notices to the page.</summary>
    private static void OperatingPage(Controller controller) =>
        controller.Create<ButtonControl>(2207).OnEnter = ScriptData.Create("edubtn_research");

    [Fact]
    public void AGameplayNoticeTakesTheFocusReadsAgainOnDownAndEnterClicksIt()
    {
        TextSpriteExControl body = null!;
        var game = new Game(c =>
        {
            OperatingPage(c);
            body = Tip(c, 1000, "今天的订单已完成");
            c._waiter.RunCmd(c, "waitclick");
        });
        // Under a click wait on the operating page, the notice body takes the focus.
        Assert.Same(body, game.Input._focus);
        // Down reads the notice again and leaves the focus where it was.
        Assert.Equal([Said("今天的订单已完成")], game.Frame(KeyCode.DownArrow));
        Assert.Same(body, game.Input._focus);
        game.Frame(KeyCode.Return);
        // Enter on the notice ends the click wait.
        Assert.Null(game.Controller._waiter._waiting);
    }

    [Fact]
    public void OnlyAResearchNoticeWaitIsHeldUntilEnter()
    {
        var context = new Context { File = "macro_simulation" };
        // With type 日常, the notice's wait is not held.
        context.variables["type"] = ScriptData.Create("日常");
        var game = new Game(c =>
        {
            OperatingPage(c);
            Tip(c, 1000, "研究完成");
            c._executor._contexts.contexts.Add(context);
        });
        var controller = game.Controller;
        controller._waiter.RunCmd(controller, "wait 0.1");
        // Twelve frames of 1/60 s are 0.2 s, twice the 0.1 s wait, so an unheld wait has ended by
        // then.
        Run(game, 12);
        Assert.Null(controller._waiter._waiting);
        // With type 产量提升, the same 0.1 s wait outlasts the twelve frames until Enter is pressed.
        context.variables["type"] = ScriptData.Create("产量提升");
        controller._waiter.RunCmd(controller, "wait 0.1");
        Run(game, 12);
        Assert.NotNull(controller._waiter._waiting);
        game.Frame(KeyCode.Return);
        Assert.Null(controller._waiter._waiting);
    }

    /// <summary>The popup's panel (hidden until shown) with its question text.</summary>
    private static GameObject Panel(Controller controller, string question)
    {
        var panel = new GameObject("Panel");
        // The panel sits under the popup manager's transform.
        panel.transform.SetParent(controller._popupMgr.transform);
        var text = new GameObject("Text");
        text.transform.SetParent(panel.transform);
        text.AddComponent<Il2CppTMPro.TextMeshProUGUI>().text = question;
        // The panel starts inactive and stays hidden until the popup is shown.
        panel.SetActive(false);
        return panel;
    }

    [Fact]
    public void TheExitPopupIsReadRowByRowAndEnterAnswersItAlone()
    {
        var game = new Game(c =>
        {
            c.Create<ButtonControl>(1011).OnClick = ScriptData.Create("t_start");
            c._popupMgr._exitPanel = Panel(c, "确定要退出游戏吗？");
        }, "title");
        // The game's focus is on the start button before the popup opens.
        game.Input.EnterNav(game.Controller.GetSprite(1011));
        var popup = game.Controller._popupMgr;
        popup.ShowExitPopups();
        Assert.Equal(Said("确定要退出游戏吗？"), Game.Spoken.Last());
        // Down moves from the question to Yes, End goes to No, and Up goes back to Yes.
        Assert.Equal([Loc.Get("event_yes")], game.Frame(KeyCode.DownArrow));
        Assert.Equal([Loc.Get("event_no")], game.Frame(KeyCode.End));
        Assert.Equal([Loc.Get("event_yes")], game.Frame(KeyCode.UpArrow));
        // Moving through the popup's rows leaves the game's own focus on button 1011.
        Assert.Equal(1011, game.Input._focus.Index);
        game.Frame(KeyCode.Return);
        game.Frame();
        Assert.True(popup.ExitConfirmed);
        Assert.False(popup.IsShowing());
        // Enter answered the popup alone, and the start button underneath sent no event.
        Assert.Empty(game.Controller.Received);
    }

    [Fact]
    public void APopupWithoutAReadableQuestionSaysSoAndEnterOnTheQuestionKeepsItOpen()
    {
        // A question of only a space counts as unreadable.
        var game = new Game(c => c._popupMgr._videoSkipPanel = Panel(c, " "));
        var popup = game.Controller._popupMgr;
        popup.ShowVideoSkipPopups();
        Assert.Equal(Loc.Get("native_confirmation_unavailable"), Game.Spoken.Last());
        game.Frame(KeyCode.Return);
        // Enter with the focus on the question row does not close the popup.
        Assert.True(popup.IsShowing());
    }
}
