/*
 * Tests how the mod reads the title menu, its sub-pages (settings, gallery, music room, story
 * replay, shop choice, custom shop) and the save/load page. Each test lays out the game's sprites
 * on a Controller with small helpers, then walks the screen with Down presses and compares what
 * was spoken against Loc lookups. Button, Text, Script, Args and Jump build controls and the
 * game's click descriptors; Root registers 7000 as the top modal, and Frame and Page hang a page
 * beneath it. SaveLoad writes two saves into SaveRoot and wires the page, slot and yes/no scripts,
 * so deleting and saving can be checked against the files left on disk and the events sent.
 */
using Il2CppNVLMaker;
using UnityEngine;
using Xunit;

namespace BunnyEShopAccess.Tests;

/// <summary>The title page, its sub-pages (gallery, music room, replay, shop choice) and the save/load page.</summary>
public class TitleSaveTests
{
    /// <summary>A button with its click action and, when given, its image 10001.</summary>
    private static ButtonControl Button(Controller c, int index, SerializableControl parent, IScriptValue? click, string? image = null)
    {
        var button = c.Create<ButtonControl>(index, parent);
        button.OnClick = click;
        if (image != null) c.Create<SpriteControl>(10001, button, detached: true)._file = image;
        return button;
    }

    /// <summary>A laid-out text; the game makes some of them navigable.</summary>
    private static TextSpriteExControl Text(Controller c, int index, SerializableControl parent, string text,
        bool detached = false, bool navigable = false)
    {
        var row = c.Create<TextSpriteExControl>(index, parent, detached);
        row._text = text;
        row.ApplyText();
        // Only rows passed with navigable are registered with the input manager; the others are
        // read through the control that owns them.
        if (navigable) c._inputMgr.Register(row);
        return row;
    }

    /// <summary>A script array of strings and dictionaries, as the game's click descriptors are.</summary>
    private static ScriptArray Script(params object[] items)
    {
        var array = new ScriptArray();
        // Values that are already script values are added unchanged; anything else must be a
        // string, or the cast throws.
        foreach (var item in items) array.Add(item as IScriptValue ?? ScriptData.Create((string)item));
        return array;
    }

    private static ScriptDictionary Args(string key, string value)
    {
        var args = new ScriptDictionary();
        args[key] = ScriptData.Create(value);
        return args;
    }

    private static ScriptArray Jump(string target) => Script(target, "", "jump", "", "", "1");

    /// <summary>The sub-pages' root 7000, the top modal.</summary>
    private static SpriteControl Root(Controller c)
    {
        var root = c.Create<SpriteControl>(7000);
        c._inputMgr.RegisterModal(root.UID);
        return root;
    }

    /// <summary>The frame 7001 of a page under root 7000; the game makes it navigable as the page's heading.</summary>
    private static SpriteControl Frame(Controller c, string file)
    {
        var frame = c.Create<SpriteControl>(7001, Root(c));
        frame._file = file;
        frame.OnClick = ScriptData.Create(file);
        return frame;
    }

    /// <summary>The shared sub-page frame: root 7000 on top, its back button 7009, then the page's buttons.</summary>
    private static SpriteControl Page(Controller c, string back, params (int Index, IScriptValue Click)[] buttons)
    {
        var root = Root(c);
        Button(c, 7009, root, ScriptData.Create(back));
        foreach (var (index, click) in buttons) Button(c, index, root, click);
        return root;
    }

    /// <summary>Takes the focus away as the game does while it redraws; returns where the focus is a frame later.</summary>
    private static int Refocus(Game game)
    {
        // CancelNav drops the focus, and the following frame lets the mod choose where focus
        // returns.
        game.Input.CancelNav();
        game.Frame();
        return game.Input._focus.Index;
    }

    /// <summary>Presses Down the given times and returns what each press spoke.</summary>
    private static List<string> Walk(Game game, int presses) =>
        Enumerable.Range(0, presses).Select(_ => string.Join("|", game.Frame(KeyCode.DownArrow))).ToList();

    /// <summary>The title page as TitleTests lays it out, with the given buttons.</summary>
    private static Action<Controller> Title(params (int Index, string? Action)[] buttons) => c =>
    {
        // t_start and t_load get their own images; every other action, and a button with no
        // action, gets titlebtn_a_3.
        var logo = c.Create<SpriteControl>(1000);
        var menu = c.Create<SpriteControl>(1001, logo);
        foreach (var (index, action) in buttons)
            Button(c, index, menu, action == null ? null : ScriptData.Create(action),
                action == "t_start" ? "titlebtn_a_5" : action == "t_load" ? "titlebtn_a_4" : "titlebtn_a_3");
    };

    [Fact]
    public void TitleButtonsReadTheirActionsWithOptionsAndExitLast()
    {
        // 5002 and 5003 have no click action and read as story and free mode by their index. The
        // start button is read on entry, so the walk of ten presses begins at load and puts
        // options and exit last, whatever their indexes.
        var game = new Game(Title((1011, "t_start"), (1012, "t_load"), (1013, "t_exit"), (1014, "t_option"),
            (1015, "t_extra"), (1016, "t_url"), (1017, "t_self"), (1018, "t_bgmlist"), (1019, "t_cgmode"),
            (5002, null), (5003, null)), "title");
        Assert.Equal(new[]
        {
            "event_title_load", "event_title_extra", "event_title_site", "event_title_self", "event_bgm_list",
            "event_cg_mode", "navigation_mode_story", "navigation_mode_free", "event_title_options", "event_title_exit",
        }.Select(key => Loc.Get(key)), Walk(game, 10));
    }

    [Fact]
    public void ASubPageIsEnteredAtItsFirstRowAndGetsItsFocusBack()
    {
        // Back 7009 is created before the page buttons, yet focus enters at 7021, the first of
        // them.
        var game = new Game(c => Page(c, "btn_return",
            (7021, ScriptData.Create("btn_setting")), (7022, ScriptData.Create("btn_manual"))), "title");
        Assert.Equal(7021, game.Input._focus.Index);
        Assert.Equal(Loc.Get("event_settings_basic"), Game.Spoken.Last());
        Assert.Equal(Loc.Get("event_settings_manual"), Walk(game, 1)[0]);
        // After the focus is dropped on 7022, the mod puts it back on 7022.
        Assert.Equal(7022, Refocus(game));
    }

    [Fact]
    public void GalleryAndMusicRoomButtonsReadWhatTheyDo()
    {
        // cgbtn_0 and cgbtn_1 read as images 1 and 2, a callback carrying page 2 reads as that
        // page, and back comes last.
        var game = new Game(c => Page(c, "cg_return", (7101, ScriptData.Create("cgbtn_0")), (7102, ScriptData.Create("cgbtn_1")),
            (7202, Script("*cgpage", "", "callback", "CGGoPage(2)", Args("page", "2")))), "title");
        var spoken = new List<string> { Game.Spoken.Last() };
        spoken.AddRange(Walk(game, 3));
        var c = game.Controller;
        // The gallery root is removed and a music-room page is built in its place; its pause
        // checkbox reads as resume, followed by stop and back.
        c.Remove(c.GetSprite(7000));
        c.Create<CheckBoxControl>(7301, Page(c, "bgm_return"))._onchanged = ScriptData.Create("bgm_pause");
        Button(c, 7302, c.GetSprite(7000), ScriptData.Create("bgm_stop"));
        spoken.AddRange(game.Frame());
        spoken.AddRange(Walk(game, 2));
        Assert.Equal(new[]
        {
            Loc.Get("gallery_image", 1), Loc.Get("gallery_image", 2), Loc.Get("gallery_page", "2"), Loc.Get("event_back"),
            Loc.Get("music_resume"), Loc.Get("event_bgm_stop"), Loc.Get("event_back"),
        }, spoken);
    }

    /// <summary>The story replay page: categories 7500, characters 7300, stories 7102 under frame 7001.</summary>
    private static void Replay(Controller c)
    {
        var frame = Frame(c, "dlc_eventreplay_frame");
        var categories = c.Create<SpriteControl>(7500, frame);
        foreach (var (index, name) in new[] { (7501, "萝卜店"), (7502, "其他") })
            Button(c, index, categories, Script("*update_tab", "", "callback", $"SetReplayMainType('{name}')",
                Args("index", index.ToString()), "", ""), $"dlc_eventreplay_{name}_a").Value = index == 7501 ? 2 : 0;
        Button(c, 7301, c.Create<SpriteControl>(7300, frame), Script("*update_list", "", "callback", "ReplaySubGoPage(0)",
            Args("index", "7301"), "", ""), "dlc_eventreplay_char_兔牙");
        var stories = c.Create<SpriteControl>(7102, frame);
        // Titles have the form No.N then a name, which replay_story receives as its number and
        // name. A locked row (Value 3, no click) reads only its number, and an unlocked row titled
        // only ？？？ reads as a failure.
        foreach (var (index, title, locked) in new[] { (7400, "No.1 开店", false), (7401, "No.2 ？？？", true), (7402, "No.3 ？？？", false) })
        {
            var story = Button(c, index, stories, locked ? null : ScriptData.Create("replay_play"));
            story.Value = locked ? 3 : 0;
            var data = c.Create<SpriteControl>(10001, story, detached: true);
            data._file = "dlc_eventreplay_data";
            Text(c, 10005, data, title, detached: true);
        }
        Button(c, 7009, frame, ScriptData.Create("replay_return"));
    }

    [Fact]
    public void ReplayRowsReadInOrderAndTheHeadingIsReadOnly()
    {
        var game = new Game(Replay, "free_event_replay");
        // The frame 7001 gets focus first and is read as the heading; Return on it must not send
        // the frame's file name as an event.
        Assert.Equal(7001, game.Input._focus.Index);
        Assert.Equal(Loc.Get("event_title_self"), Game.Spoken.Last());
        game.Frame(KeyCode.Return);
        game.Frame();
        Assert.DoesNotContain(game.Controller.Received, sent => sent.Event.AsString() == "dlc_eventreplay_frame");
        Assert.Equal(new[]
        {
            Loc.Get("replay_selected", Loc.Get("replay_category", "萝卜店")), Loc.Get("replay_category", "其他"),
            Loc.Get("replay_character", "兔牙"), Loc.Get("replay_story", 1, "开店"), Loc.Get("replay_locked", 2),
            Loc.Get("replay_read_failed"), Loc.Get("event_back"),
        }, Walk(game, 7));
        Assert.Equal(7009, Refocus(game));
    }

    [Fact]
    public void InitialShopChoicesReadTheShopTheirImageAndTypeAgreeOn()
    {
        var game = new Game(c =>
        {
            var list = c.Create<SpriteControl>(3001, c.Create<SpriteControl>(3000));
            list._file = "bgmlist_frame";
            // The first three buttons' images and types agree. 3005, with image 4 and type 99,
            // reads as the custom shop, and 3006, with image 4 and type 4, reads as an unknown
            // button by its index.
            foreach (var (index, image, type) in new[] { (3002, 1, 1), (3003, 2, 2), (3004, 3, 3), (3005, 4, 99), (3006, 4, 4) })
                Button(c, index, list, Script("*selected", "", "jump", $"f.init_shop_type={type}", "", ""), $"dlc_shoptype_{image}_a");
        });
        Assert.Equal(new[]
        {
            Loc.Get("initial_shop_tuya"), Loc.Get("initial_shop_miaoye"), Loc.Get("initial_shop_naitang"),
            Loc.Get("initial_shop_custom"), Loc.Get("unknown_button", 3006),
        }, Walk(game, 5));
    }

    [Fact]
    public void InitialShopDetailsEnterTheFirstRowAndEndWithConfirmAndBack()
    {
        var game = new Game(c =>
        {
            var root = Root(c);
            // The texts are created as question, second week, first week; the walk reads the first
            // week before the second, then confirm and back.
            foreach (var (index, text) in new[] { (7012, "就选这家店吗？"), (7013, "第二周销量 40"), (7014, "首周销量 30") })
                Text(c, index, root, text, navigable: true);
            Button(c, 7040, root, Jump("*ok"), "dlc_shoptype_confirm_a");
            Button(c, 7041, root, Jump("*return"), "dlc_shoptype_back_a");
        });
        Assert.Equal(7012, game.Input._focus.Index);
        Assert.Equal("就选这家店吗？", Game.Spoken.Last());
        Assert.Equal(new[] { "首周销量 30", "第二周销量 40", Loc.Get("initial_shop_confirm"), Loc.Get("event_back") },
            Walk(game, 4));
        game.Frame(KeyCode.Return);
        // Return on back sends its descriptor, whose first field is *return.
        Assert.Equal("*return", game.Controller.Received.Last().Event.TryCast<ScriptArray>()![0].AsString());
    }

    [Fact]
    public void CustomShopReadsItsRowsInOrderAndASelectedTrait()
    {
        var game = new Game(c =>
        {
            var frame = Frame(c, "dlc_shoptype_self_frame");
            // The trait button's detached item 10001 holds the name 10003, the price 10005 and a
            // hidden marker 10009; clicking runs soplistbtn_0, which shows the marker.
            var trait = Button(c, 8000, c.Create<SpriteControl>(7102, c.Create<SpriteControl>(7101, frame)),
                ScriptData.Create("soplistbtn_0"), "dlc_shoptype_feature_a");
            var item = trait.GetDetachedByIndex(10001);
            Text(c, 10003, item, "招牌", detached: true);
            Text(c, 10005, item, "500", detached: true);
            var marker = c.Create<SpriteControl>(10009, item, detached: true);
            marker.Visible = false;
            c.Scripts["soplistbtn_0"] = _ => marker.Visible = true;
            Text(c, 7513, frame, "初始资金 1000", navigable: true);
            Text(c, 7515, frame, "客流 3", navigable: true);
            c.Create<SpriteControl>(7523, frame)._file = "dlc_ngp_title_01";
            Text(c, 7535, frame, "2 名", navigable: true);
            Text(c, 7536, frame, "300");
            foreach (var (index, target, image) in new[] { (7502, "*ok", "confirm"), (7503, "*return", "back"), (7504, "*reset", "reset") })
                Button(c, index, frame, Jump(target), $"dlc_shoptype_{image}_a");
        });
        Assert.Equal(Loc.Get("custom_shop_heading"), Game.Spoken.Last());
        Assert.Equal(new[] { "初始资金 1000", Loc.Get("custom_shop_trait", "招牌", "500") }, Walk(game, 2));
        game.Frame(KeyCode.Return);
        // After Return, the trait is read again as selected once its marker is visible.
        Assert.Contains(Loc.Get("custom_shop_trait_selected", "招牌", "500"), game.Wait(300));
        // The inherited row is read from the title image 7523 with the texts 7535 and 7536 as one
        // entry; reset comes before confirm and back even though it was created last.
        Assert.Equal(new[]
        {
            "客流 3", Loc.Get("custom_shop_inherited", Loc.Get("custom_shop_inherit_0"), "2 名", "300"),
            Loc.Get("custom_shop_reset"), Loc.Get("initial_shop_confirm"), Loc.Get("event_back"),
        }, Walk(game, 5));
    }

    /// <summary>
    /// The save page: Return 7009, previous/next, page buttons 7200-7202 (auto page 0, manual 1 and 2) and the
    /// slot list 7099 of manual page 1, which each page request redraws from the saves in SaveRoot (slots 6, 8).
    /// </summary>
    private static void SaveLoad(Controller c)
    {
        // Slots 6 and 8 have saves before the page is built, so page 1 shows save texts on rows 0
        // and 2.
        c._saveMgr.SaveSlot(c, 6, "六");
        c._saveMgr.SaveSlot(c, 8, "八");
        var root = Page(c, "sl_return", (7011, ScriptData.Create("sl_prev")), (7012, ScriptData.Create("sl_next")));
        for (int page = 0; page < 3; page++)
        {
            int shown = page;
            // Each page button's callback redraws the slot list for its page; shown is copied
            // because the for variable is shared by every iteration, and without the copy each
            // script would see 3.
            Button(c, 7200 + page, root, Script($"*slpage{page}", "", "callback", $"SLGoPage({page})", Args("page", $"{page}")));
            c.Scripts[$"*slpage{page}"] = _ => SlotList(c, root, shown);
        }
        c.Scripts["sl_return"] = _ => c.Remove(root);
        // *askyesno builds the modal question 9000, whose text 9002 is the msg argument, with yes
        // 9003 and no 9004; either answer only removes the question.
        c.Scripts["*askyesno"] = param =>
        {
            var question = c.Create<SpriteControl>(9000);
            c._inputMgr.RegisterModal(question.UID);
            var frame = c.Create<SpriteControl>(9001, question);
            frame._file = "yesno_frame";
            c.Create<TextSpriteControl>(9002, frame)._text = param["msg"].AsString();
            Button(c, 9003, question, ScriptData.Create("ynbtn_yes"));
            Button(c, 9004, question, ScriptData.Create("ynbtn_no"));
        };
        c.Scripts["ynbtn_yes"] = c.Scripts["ynbtn_no"] = _ => c.Remove(c.GetSprite(9000));
        SlotList(c, root, 1);
    }

    private static void SlotList(Controller c, SerializableControl root, int page)
    {
        var list = c.Create<SpriteControl>(7099, root);
        for (int row = 0; row < 6; row++)
        {
            // The slot is 6 * page + row, so on page 1 row 0 is slot 6 and row 2 is slot 8.
            int slot = 6 * page + row;
            var button = Button(c, row, list, ScriptData.Create("sl_btn" + row));
            var slotEvent = Args("label", "*slplace");
            slotEvent["file"] = ScriptData.Create("save");
            slotEvent["type"] = ScriptData.Create("call");
            // The exp names both the row and the slot; the foreign delete case edits it to name
            // another row and slot.
            slotEvent["exp"] = ScriptData.Create($"tf.navSl={row};tf.recentSaveNum={slot}");
            c.Events["sl_btn" + row] = slotEvent;
            // A row gets the save text 10002 only when its .nvlsav file exists; rows without one
            // are read as numbered slots.
            if (File.Exists(Path.Combine(c.SaveRoot, slot + ".nvlsav"))) Text(c, 10002, button, $"存档{slot}", detached: true);
        }
    }

    [Fact]
    public void SaveSlotsComeBeforePagesAndAPageRequestEntersTheNewList()
    {
        var game = new Game(SaveLoad, "save");
        // Entry reads row 0's save text. Empty rows read as slot row + 1, so row 1 is slot 2, and
        // then come the pages 0 to 2, previous, next and back.
        Assert.Equal("存档6", Game.Spoken.Last());
        Assert.Equal(new[]
        {
            Loc.Get("event_save_slot", 2), "存档8", Loc.Get("event_save_slot", 4), Loc.Get("event_save_slot", 5),
            Loc.Get("event_save_slot", 6), Loc.Get("save_page_auto", 0), Loc.Get("save_page_manual", 1),
            Loc.Get("save_page_manual", 2), Loc.Get("event_previous_page"), Loc.Get("event_next_page"), Loc.Get("event_back"),
        }, Walk(game, 11));
        var c = game.Controller;
        // Return on page 2's button redraws the list, and focus enters row 0, which has no save
        // there and reads as slot 1.
        c._inputMgr.EnterNav(c.GetSprite(7202));
        game.Frame();
        Assert.Equal(new[] { Loc.Get("event_save_slot", 1) }, game.Frame(KeyCode.Return));
        Assert.Same(c.GetSprite(0), game.Input._focus);
    }

    [Fact]
    public void DeletingASlotRemovesItsFilesAndRedrawsTheList()
    {
        var game = new Game(SaveLoad, "save");
        var c = game.Controller;
        // Two Downs reach row 2 (slot 8); Delete asks a question that numbers the slot 3, one more
        // than the row.
        Walk(game, 2);
        game.Frame(KeyCode.Delete);
        game.Frame();
        Assert.Equal(Loc.Get("delete_save_question", 3), c.GetSprite(9002).TryCast<TextSpriteControl>()!._text);
        // The first Down from the question moves to yes; the no case presses Down once more.
        game.Frame(KeyCode.DownArrow);
        var spoken = game.Frame(KeyCode.Return).Concat(game.Frame()).Concat(game.Frame()).ToList();
        // Only slot 6's save and image are left, so both files of slot 8 were deleted, and focus
        // returns to row 2 of the redrawn list.
        Assert.Equal(new[] { "6.nvlsav", "nvlmaker_save6.jpg" }, Directory.GetFiles(c.SaveRoot).Select(Path.GetFileName).Order());
        Assert.Equal(new[] { Loc.Get("delete_save_done_focus", Loc.Get("event_save_slot", 3)) }, spoken);
        Assert.Same(c.GetSprite(2), game.Input._focus);
    }

    /// <summary>
    /// No deletes nothing; a save that changes while asked, or a slot whose event names another row, is
    /// kept and the failure said.
    /// </summary>
    [Theory]
    [InlineData("no")]
    [InlineData("changed")]
    [InlineData("foreign")]
    public void DeletingKeepsTheSaveUnlessYesConfirmsTheSameSlot(string fault)
    {
        var game = new Game(SaveLoad, "save");
        var c = game.Controller;
        var spoken = Walk(game, 2);
        // In the foreign case row 2's event names row 1, and the question is never asked; in the
        // changed case the save is rewritten while the question is up.
        if (fault == "foreign") c.Events["sl_btn2"]["exp"] = ScriptData.Create("tf.navSl=1;tf.recentSaveNum=8");
        spoken.AddRange(game.Frame(KeyCode.Delete).Concat(game.Frame()));
        if (fault == "changed") File.WriteAllText(Path.Combine(c.SaveRoot, "8.nvlsav"), "九");
        game.Frame(KeyCode.DownArrow);
        if (fault == "no") game.Frame(KeyCode.DownArrow);
        spoken.AddRange(game.Frame(KeyCode.Return).Concat(game.Frame()).Concat(game.Frame()));
        // Slot 8's image survives in every case; the failure is spoken in all cases except no.
        Assert.True(File.Exists(Path.Combine(c.SaveRoot, "nvlmaker_save8.jpg")));
        Assert.Equal(fault != "no", spoken.Contains(Loc.Get("delete_save_failed")));
        Assert.Equal(fault != "foreign", c.Received.Any(sent => sent.Event.AsString().Contains("*askyesno")));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AManualSaveReturnsThroughTheNativeReturnOrSaysItCannot(bool returnDisabled)
    {
        var game = new Game(SaveLoad, "save");
        var c = game.Controller;
        // The slot script overwrites save 6 and may disable Return 7009.
        c.Scripts["sl_btn0"] = _ =>
        {
            c._saveMgr.SaveSlot(c, 6, "新");
            c.GetSprite(7009).Disabled = returnDisabled;
        };
        var spoken = game.Frame(KeyCode.Return).Concat(game.Frame()).ToList();
        // When Return works the mod sends sl_return and the page closes; when it is disabled the
        // mod says so and root 7000 stays.
        Assert.Equal(returnDisabled, spoken.Contains(Loc.Get("save_return_unavailable")));
        Assert.Equal(returnDisabled, c.GetSprite(7000) != null);
        Assert.Equal(!returnDisabled, c.Received.Any(sent => sent.Event.AsString() == "sl_return"));
    }
}
