/*
 * Drives the mod through small game scenes and checks both what it speaks and which game events it
 * raises. Each test lays out a scene with the helpers here, which create modal pages, buttons with
 * click and enter scripts, text labels and rows of digit images on a Controller, and loads it
 * through Game. It then presses keys one frame at a time and compares the spoken lines with
 * strings from Loc.Get. Received reads back the events the controller got, so a test can show that
 * a key ran a game action or was kept from reaching it. Steps depend on order, since each key
 * starts from the focus the previous one left.
 */
using Il2CppNVLMaker;
using UnityEngine;
using Xunit;

namespace BunnyEShopAccess.Tests;

/// <summary>The main page, shop information, results, warehouse, menu, quests, manual, settings and voice.</summary>
public class MainPageTests
{
    /// <summary>
    /// Registers the new sprite's UID with the input manager as a modal; every page in these tests
    /// is rooted on such a sprite, and a null parent makes it a top-level page.
    /// </summary>
    private static SpriteControl Modal(Controller c, int index, SerializableControl? parent = null)
    {
        var root = c.Create<SpriteControl>(index, parent);
        c._inputMgr.RegisterModal(root.UID);
        return root;
    }

    /// <summary>
    /// click names the OnClick script and enter the optional OnEnter script; an image adds a
    /// detached sprite child at index 10001 holding that file name, which is how the menu, report
    /// and voice buttons are told apart.
    /// </summary>
    private static ButtonControl Button(Controller c, int index, SerializableControl parent, string click,
        string? enter = null, string? image = null)
    {
        var button = c.Create<ButtonControl>(index, parent);
        if (image != null) c.Create<SpriteControl>(10001, button, detached: true)._file = image;
        button.OnClick = ScriptData.Create(click);
        if (enter != null) button.OnEnter = ScriptData.Create(enter);
        return button;
    }

    /// <summary>
    /// Unlike Game.Text this makes a plain TextSpriteControl and sets its text without ApplyText;
    /// navigable registers it with the input manager so focus can land on it.
    /// </summary>
    private static TextSpriteControl Text(Controller c, int index, SerializableControl parent, string text,
        bool navigable = false)
    {
        var label = c.Create<TextSpriteControl>(index, parent);
        label._text = text;
        if (navigable) c._inputMgr.Register(label);
        return label;
    }

    /// <summary>
    /// The events in the order the controller received them, as strings; tests compare the whole
    /// list or check that a name is absent.
    /// </summary>
    private static List<string> Received(Game game) => game.Controller.Received.Select(r => r.Event.AsString()).ToList();

    /// <summary>Presses each key in a frame of its own and checks that the frame spoke the line given.</summary>
    private static void Walk(Game game, params (KeyCode Key, string Spoken)[] steps)
    {
        // Each side is prefixed with the key, so a failing step names its key; lines spoken in one
        // frame are joined with "|", so an expected "" means the frame spoke nothing.
        foreach (var (key, spoken) in steps)
            Assert.Equal($"{key}: {spoken}", $"{key}: {string.Join("|", game.Frame(key))}");
    }

    /// <summary>Main page 2000 with its status frame 2051 and business buttons, made in a scrambled order.</summary>
    private static SpriteControl MainPage(Controller c)
    {
        // Buttons are made in the order menu, save, market, item, research, unlike their indices
        // 2002 to 2005 and 2216, so J47 can show the mod orders them by index; each gets click
        // main_<name> and enter edubtn_<name>.
        var page = Modal(c, 2000);
        c.Create<SpriteControl>(2051, page)._file = "edu_status_frame";
        foreach (var (index, name) in new[] { (2004, "menu"), (2216, "save"), (2005, "market"), (2003, "item"), (2002, "research") })
            Button(c, index, page, "main_" + name, "edubtn_" + name);
        return page;
    }

    /// <summary>The in-game menu: page 7000 with its buttons in container 7100, each with its image.</summary>
    private static void GameMenu(Controller c)
    {
        var box = c.Create<ButtonControl>(7100, Modal(c, 7000));
        // Created out of index order; J53 shows the mod places title and back last whatever their
        // indices.
        foreach (var (index, action, image) in new[]
        {
            (7108, "menu_back", "menu_btn_16"), (7106, "menu_totitle", "menu_btn_25"), (7103, "menu_load", "menu_btn_10"),
            (7104, "menu_other", "menu_btn_28"), (7105, "menu_hide", "menu_btn_04"),
        })
            Button(c, index, box, action, image: image);
        // An empty menu_save event gives the menu's save row, which has no button of its own,
        // something to raise.
        c.Events["menu_save"] = new ScriptDictionary();
    }

    [Fact]
    public void J45_TheItemAndMenuButtonsTheGameTookOutOfNavigationComeBack()
    {
        var game = new Game(c =>
        {
            MainPage(c);
            // Item 2003 and menu 2004 are taken out of navigation here, yet the walk below still
            // reaches both.
            foreach (var index in new[] { 2003, 2004 }) c.GetSprite(index).TryCast<ButtonControl>()!.IsNavDisabled = true;
        });
        // The first DownArrow lands on research 2002, whose speech is not checked; the next
        // reaches item, and End reaches menu.
        game.Frame(KeyCode.DownArrow);
        Walk(game, (KeyCode.DownArrow, Loc.Get("event_business_item")), (KeyCode.End, Loc.Get("event_business_menu")));
        Assert.Equal(2004, game.Input._focus.Index);
    }

    [Fact]
    public void J47_BusinessButtonsRunByIndexWithSaveHiddenAndMenuLast()
    {
        var game = new Game(c => MainPage(c));
        // The order is research 2002, item 2003, market 2005, then menu 2004 last; save 2216 is
        // never read, and a fifth DownArrow speaks nothing and leaves focus on menu.
        Walk(game,
            (KeyCode.DownArrow, Loc.Get("event_business_research")),
            (KeyCode.DownArrow, Loc.Get("event_business_item")),
            (KeyCode.DownArrow, Loc.Get("event_business_market")),
            (KeyCode.DownArrow, Loc.Get("event_business_menu")),
            (KeyCode.DownArrow, ""));
        Assert.Equal(2004, game.Input._focus.Index);
    }

    [Fact]
    public void J46_CtrlSSavesAndCtrlOOpensTheMenuAndItsLoadPage()
    {
        var game = new Game(c =>
        {
            MainPage(c);
            // The main_menu script builds the game menu when it runs, so Ctrl+O can be followed
            // into the menu it opens.
            c.Scripts["main_menu"] = _ => GameMenu(c);
        });
        game.Frame(KeyCode.LeftControl, KeyCode.S);
        Assert.Equal(new[] { "main_save" }, Received(game));
        // Ctrl+O raises main_menu; after two more frames menu_load has followed, so the events
        // read main_save, main_menu, menu_load in that order.
        game.Frame(KeyCode.LeftControl, KeyCode.O);
        game.Frame();
        game.Frame();
        Assert.Equal(new[] { "main_save", "main_menu", "menu_load" }, Received(game));
    }

    [Fact]
    public void J53_TheMenuStartsOnTheVirtualSaveRowAndKeepsTitleAndBackLast()
    {
        var game = new Game(GameMenu);
        // On load focus is on container 7100, which stands for the save row, and the save row's
        // label is the last line spoken.
        Assert.Equal((7100, Loc.Get("event_menu_save")), (game.Input._focus.Index, Game.Spoken.Last()));
        // End goes to the back row and one UpArrow from there reaches title, so title and back
        // close the list; Home returns to the save row.
        Walk(game,
            (KeyCode.DownArrow, Loc.Get("game_menu_load")),
            (KeyCode.UpArrow, Loc.Get("event_menu_save")),
            (KeyCode.End, Loc.Get("game_menu_return")),
            (KeyCode.UpArrow, Loc.Get("event_menu_title")),
            (KeyCode.UpArrow, Loc.Get("game_menu_catalog")),
            (KeyCode.Home, Loc.Get("event_menu_save")));
        // Return on the save row raises the menu_save event GameMenu set up.
        game.Frame(KeyCode.Return);
        Assert.Equal(new[] { "menu_save" }, Received(game));
    }

    /// <summary>A row of digit images, laid out right to left so that only their positions give the order.</summary>
    private static void Digits(Controller c, int index, SerializableControl frame, string prefix, string digits)
    {
        var row = Text(c, index, frame, "", navigable: true);
        // Digits are made last first, and only x = 10 * i restores their order: for "1205" the
        // glyph "5" is created first at x 30 and "1" last at x 0, so reading by creation would
        // give 5021.
        for (int i = digits.Length - 1; i >= 0; i--)
        {
            var glyph = c.Create<SpriteControl>(10001, row, detached: true);
            glyph._file = prefix + digits[i];
            glyph.transform.position = new Vector3(10 * i, 0);
        }
    }

    private static void ShopInformation(Controller c)
    {
        // The rows hang off status frame 2051 from MainPage, fetched as its detached child; 2123
        // is an empty label that never shows up among the rows.
        var frame = MainPage(c).GetDetachedByIndex(2051).TryCast<SpriteControl>()!;
        frame.OnClick = ScriptData.Create("edu_status");
        Digits(c, 2124, frame, "num-", "1205");
        Text(c, 2123, frame, "", navigable: true);
        Text(c, 2066, frame, "88", navigable: true);
        Digits(c, 2125, frame, "largenum-", "3");
        Digits(c, 2127, frame, "largenum-", "5");
        // The walk in J48 expects this income as 5678, so the fraction is dropped, not rounded to
        // 5679.
        c.Functions["getSalesThisWeek"] = _ => ScriptData.Create(5678.9);
    }

    [Fact]
    public void J48_RightOpensTheShopInformationRowsAndReturnOrEscapeGoesBack()
    {
        var game = new Game(ShopInformation);
        // Two DownArrows bring focus to item 2003; RightArrow then opens the rows beside it.
        game.Frame(KeyCode.DownArrow);
        game.Frame(KeyCode.DownArrow);
        string Row(string key, string value) => Loc.Get("shop_value", Loc.Get(key), value);
        // The rows come in the order cash, weekly income, fans, week, day, back; Return on back
        // leaves them with focus restored to item.
        Walk(game,
            (KeyCode.RightArrow, Loc.Get("shop_information_heading")),
            (KeyCode.DownArrow, Row("shop_cash", "1205")),
            (KeyCode.DownArrow, Row("shop_weekly_income", Loc.Get("shop_income_amount", "5678"))),
            (KeyCode.DownArrow, Row("shop_fans", "88")),
            (KeyCode.DownArrow, Row("shop_week", "3")),
            (KeyCode.DownArrow, Row("shop_day", "5")),
            (KeyCode.DownArrow, Loc.Get("event_back")),
            (KeyCode.Return, Loc.Get("event_business_item")));
        Assert.Equal(2003, game.Input._focus.Index);
        game.Frame(KeyCode.RightArrow);
        game.Frame(KeyCode.DownArrow);
        // Escape from inside the rows also goes back to item, and neither way runs main_item.
        Assert.Equal(new[] { Loc.Get("event_business_item") }, game.Frame(KeyCode.Escape));
        Assert.Equal(2003, game.Input._focus.Index);
        Assert.DoesNotContain("main_item", Received(game));
    }

    [Fact]
    public void ShopInformationReadsItsTextRowsUnderTheFreeModeFrameToo()
    {
        var game = new Game(c =>
        {
            ShopInformation(c);
            // Swaps in the free-mode frame; the third row down is still fans, read from the same
            // text label.
            c.GetSprite(2051).TryCast<SpriteControl>()!._file = "dlc_status_frame";
        });
        game.Frame(KeyCode.DownArrow);
        game.Frame(KeyCode.DownArrow);
        game.Frame(KeyCode.RightArrow);
        game.Frame(KeyCode.DownArrow);
        game.Frame(KeyCode.DownArrow);
        Assert.Equal(new[] { Loc.Get("shop_value", Loc.Get("shop_fans"), "88") }, game.Frame(KeyCode.DownArrow));
    }

    [Fact]
    public void J49_TheOperationResultHoldsItsWaitUntilEnterAndReReadsOnArrows()
    {
        var game = new Game(c =>
        {
            // An operation result panel 2300 with its frame and two lines of result text, none of
            // them navigable.
            var root = c.Create<SpriteControl>(2300, Modal(c, 2000));
            c.Create<SpriteControl>(2301, root)._file = "edu_animate_frame";
            Text(c, 2200, root, "进货成功");
            Text(c, 2201, root, "仓库已满");
        });
        var waiter = game.Controller._waiter;
        // Starts a 0.1 second wait; the mod must keep it open past that time.
        waiter.RunCmd(game.Controller, "wait 0.1");
        // Within 400 ms of frames both lines are spoken as one dialog line joined by "。", then a
        // continue prompt, and the waiter still holds its wait.
        Assert.Equal(new[] { Loc.Get("dialog_text", "进货成功。仓库已满"), Loc.Get("operation_result_continue") }, game.Wait(400));
        Assert.NotNull(waiter._waiting);
        // UpArrow reads the result again, the third argument left empty.
        Assert.Equal(new[] { Loc.Get("operation_result_review", "进货成功", "仓库已满", "") }, game.Frame(KeyCode.UpArrow));
        // Return releases the wait the mod held.
        game.Frame(KeyCode.Return);
        Assert.Null(waiter._waiting);
    }

    [Fact]
    public void J50_TheDailyReportIsReadFirstThenItsDetailsAndContinueButtons()
    {
        var game = new Game(c =>
        {
            // Daily report page 3000 with five plain text fields and a navigable body.
            var page = Modal(c, 3000);
            c.Create<SpriteControl>(3001, page)._file = "edu_result_frame";
            foreach (var (index, text) in new[] { (3016, "晴"), (3017, "气温"), (3032, "兔子"), (3033, "3"), (3034, "20度") })
                Text(c, index, page, text);
            // The body is registered before its buttons, so the game's own list already holds it.
            Text(c, 3015, page, "第2天", navigable: true);
            Button(c, 3002, page, "result_detail", image: "edu_btn_result_detail_a");
            Button(c, 3003, page, "result_ok", image: "edu_btn_result_ok_a");
        });
        // Focus starts on the body, and the report is spoken as one line taking the body, then
        // 3032, 3017, 3034, 3016 and 3033, an order unlike their indices.
        Assert.Equal((3015, Loc.Get("daily_report", "第2天", "兔子", "气温", "20度", "晴", "3")), (game.Input._focus.Index, Game.Spoken.Last()));
        Walk(game,
            (KeyCode.DownArrow, Loc.Get("report_details")),
            (KeyCode.DownArrow, Loc.Get("report_continue")));
    }

    [Fact]
    public void J51_TheAfterSalesRequestIsReadBeforeItsAgreeAndRefuseChoices()
    {
        var game = new Game(c =>
        {
            // The request text 2312 is created after both buttons, yet focus starts on it and the
            // whole request is read first.
            var frame = c.Create<SpriteControl>(2301, Modal(c, 2300));
            frame._file = "service_form_frame";
            Button(c, 2302, frame, "service_agree", "edubtn_service_agree");
            Button(c, 2303, frame, "service_refuse", "edubtn_service_refuse");
            Text(c, 2312, frame, "兔子小姐", navigable: true);
            foreach (var (index, text) in new[] { (2313, "胡萝卜"), (2314, "退款"), (2315, "不新鲜") }) Text(c, index, frame, text);
        });
        Assert.Equal((2312, Loc.Get("after_sales_request", "兔子小姐", "胡萝卜", "退款", "不新鲜")), (game.Input._focus.Index, Game.Spoken.Last()));
        Walk(game,
            (KeyCode.DownArrow, Loc.Get("event_service_agree")),
            (KeyCode.DownArrow, Loc.Get("event_service_refuse")));
        // After two DownArrows focus is on refuse, so Return raises service_refuse.
        game.Frame(KeyCode.Return);
        Assert.Contains("service_refuse", Received(game));
    }

    /// <summary>A value the game's native getters hand back: a plain value, neither a number nor a string.</summary>
    private sealed class NativeValue(string text) : IScriptValue
    {
        /// <summary>
        /// AsString returns the text as given; the warehouse getters return this to give values
        /// that are neither numbers nor strings.
        /// </summary>
        public override string AsString() => text;
    }

    /// <summary>The warehouse submenu 2300 over page 2000, entered in the game's navigation tree through its frame 2301.</summary>
    private static void Warehouse(Controller c)
    {
        // Page 2000 is not modal; submenu 2300 is, and frame 2301 carries a detached title image
        // at index 20001.
        var page = c.Create<SpriteControl>(2000);
        var back = Modal(c, 2300, page);
        var frame = c.Create<SpriteControl>(2301, back);
        frame._file = "edu_submenu_frame";
        frame.OnClick = ScriptData.Create("submenu_manage");
        c.Create<SpriteControl>(20001, frame, detached: true)._file = "edu_submenu_title_manage";
        Button(c, 2302, back, "warehouse_expand");
        (page._enterNav, frame._navParent) = (frame, page);
        // Both getters answer NativeValue, spoken as current capacity 12 of 50; J52's companion
        // theory shows a plain number or a missing getter reads as unavailable.
        c.Functions["getStorageItemAmount"] = _ => new NativeValue("12");
        c.Functions["getWareHouseAmount"] = _ => new NativeValue("50");
    }

    [Fact]
    public void J52_TheCapacityRowIsEnteredOnceAndReadWhileTheOtherRowsStayReachable()
    {
        var game = new Game(Warehouse);
        // Focus starts on the capacity row 2301, and its reading is the last line spoken.
        Assert.Equal((2301, Loc.Get("warehouse_current_capacity", "12", "50")), (game.Input._focus.Index, Game.Spoken.Last()));
        // DownArrow and one more frame reach expand 2302; UpArrow returns to the capacity row and
        // reads it again.
        game.Frame(KeyCode.DownArrow);
        game.Frame();
        Assert.Equal(2302, game.Input._focus.Index);
        Assert.Equal(new[] { Loc.Get("warehouse_current_capacity", "12", "50") }, game.Frame(KeyCode.UpArrow));
        // Return on the capacity row does not run the frame's submenu_manage click.
        game.Frame(KeyCode.Return);
        Assert.DoesNotContain("submenu_manage", Received(game));
    }

    [Fact]
    public void J54_QuestRowsReadTheirRefreshedDetailsBetweenTheTabsAndClose()
    {
        var game = new Game(c =>
        {
            // Quest page 7000 with rows 7401 to 7403, each holding a detached group 10001 with its
            // name text at 10004.
            var root = Modal(c, 7000);
            c.Create<SpriteControl>(7001, root)._file = "quest_frame";
            Button(c, 7009, root, "task_return");
            foreach (var (row, name, details) in new[] { (0, "送货", "把胡萝卜送到村口"), (1, "？？？", ""), (2, "进货", "买十根胡萝卜") })
            {
                var button = Button(c, 7401 + row, root, "task_click" + row, "taskbtn_" + row);
                var group = c.Create<SpriteControl>(10001, button, detached: true);
                c.Create<TextSpriteControl>(10004, group, detached: true)._text = name;
                // Each row's enter script writes the title 7201 and details 7202 only when run, so
                // the details spoken must come after that script; row 1 has empty details and is
                // skipped in the walk.
                c.Scripts["taskbtn_" + row] = _ => { Text(c, 7201, root, name + "（1/2）"); Text(c, 7202, root, details); };
            }
            // The tabs are made last, yet focus starts on tab 7301.
            foreach (var tab in new[] { 7301, 7302, 7303 }) Button(c, tab, root, "task_tab" + tab);
        });
        Assert.Equal(7301, game.Input._focus.Index);
        // Two DownArrows pass tabs 7302 and 7303; the next reaches the first quest row.
        game.Frame(KeyCode.DownArrow);
        game.Frame(KeyCode.DownArrow);
        Walk(game,
            (KeyCode.DownArrow, Loc.Get("quest_details", "送货（1/2）", "把胡萝卜送到村口")),
            (KeyCode.DownArrow, Loc.Get("quest_details", "进货（1/2）", "买十根胡萝卜")),
            (KeyCode.DownArrow, Loc.Get("event_back")));
        // UpArrow from back lands on row 7403, and Return there does not raise task_click2.
        game.Frame(KeyCode.UpArrow);
        game.Frame(KeyCode.Return);
        Assert.Equal(7403, game.Input._focus.Index);
        Assert.DoesNotContain("task_click2", Received(game));
    }

    /// <summary>The settings page 7000 with its Settings tab 7021; a test adds the rest and Return 7009 last.</summary>
    private static SpriteControl SettingsPage(Controller c)
    {
        // Each settings test adds its own controls after tab 7021, ending with a Return button at
        // 7009.
        var root = Modal(c, 7000);
        Button(c, 7021, root, "btn_setting");
        return root;
    }

    [Fact]
    public void J55_TheManualReadsTenInstructionRowsThenItsButtons()
    {
        var game = new Game(c =>
        {
            var root = SettingsPage(c);
            c.Create<SpriteControl>(7001, root)._file = "option_manual_bg";
            var body = c.Create<SpriteControl>(7050, root);
            (body._file, body.OnClick) = ("option_manual_frame_v2", ScriptData.Create("manual_body"));
            Button(c, 7023, root, "btn_voicesetting");
            Button(c, 7009, root, "btn_return");
        });
        // Focus starts on the body and speaks its first instruction; Up from the voice tab passes
        // the basic tab to the last instruction, so the instruction rows come before the tabs.
        Assert.Equal((7050, Loc.Get("manual_ctrl")), (game.Input._focus.Index, Game.Spoken.Last()));
        Walk(game,
            (KeyCode.DownArrow, Loc.Get("manual_history")),
            (KeyCode.End, Loc.Get("event_back")),
            (KeyCode.UpArrow, Loc.Get("event_settings_voice")),
            (KeyCode.UpArrow, Loc.Get("event_settings_basic")),
            (KeyCode.UpArrow, Loc.Get("manual_resolution")),
            (KeyCode.Home, Loc.Get("manual_ctrl")));
        game.Frame(KeyCode.Return);
        Assert.DoesNotContain("manual_body", Received(game));
    }

    [Fact]
    public void J56_SettingsTabsAndTogglesReadTheirStateAndOneReturnRemains()
    {
        var game = new Game(c =>
        {
            var root = SettingsPage(c);
            Button(c, 7022, root, "btn_manual");
            foreach (var (index, setting, on) in new[] { (7011, "set_window", true), (7012, "set_allskip", false) })
            {
                var box = c.Create<CheckBoxControl>(index, root);
                (box._onchanged, box.OnClick, box.Value) = (ScriptData.Create(setting), ScriptData.Create(setting), on);
                c.Scripts[setting] = _ => box.Value = !box.Value;
            }
            // Two Return buttons 7024 and 7009; the walk reaches only one back row, at 7009.
            Button(c, 7024, root, "btn_return");
            Button(c, 7009, root, "btn_return");
        });
        Assert.Equal((7021, Loc.Get("event_settings_basic")), (game.Input._focus.Index, Game.Spoken.Last()));
        Walk(game,
            (KeyCode.DownArrow, Loc.Get("event_settings_manual")),
            (KeyCode.DownArrow, Loc.Get("checkbox_checked", Loc.Get("set_window"))),
            (KeyCode.Return, Loc.Get("checkbox_unchecked", Loc.Get("set_window"))),
            (KeyCode.DownArrow, Loc.Get("checkbox_unchecked", Loc.Get("set_allskip"))),
            (KeyCode.DownArrow, Loc.Get("event_back")));
        Assert.Equal(7009, game.Input._focus.Index);
    }

    [Fact]
    public void J57_ArrowsStepTheFocusedSliderAndRepeatOnlyAfterTheDelay()
    {
        var game = new Game(c =>
        {
            // Slider 7030 at 50 under the settings page; Return 7009 is added to the same page.
            var slider = c.Create<SliderControl>(7030, SettingsPage(c));
            (slider._onchanged, slider.Value) = (ScriptData.Create("set_bgmvol"), 50);
            Button(c, 7009, c.GetSprite(7000), "btn_return");
        });
        var slider = game.Controller.GetSprite(7030).TryCast<SliderControl>()!;
        Walk(game,
            (KeyCode.DownArrow, Loc.Get("slider_value", Loc.Get("set_bgmvol"), 50)),
            (KeyCode.RightArrow, Loc.Get("slider_changed_value", 51)));
        // After 20 held frames the value is back to 50, one step from 51 with no repeat yet; 40
        // more frames bring it to 41 to 47, so repeats start only after a delay.
        UnityEngine.Input.Hold(KeyCode.LeftArrow, true);
        for (int i = 0; i < 20; i++) game.Frame();
        int afterDelay = slider.Value;
        for (int i = 0; i < 40; i++) game.Frame();
        UnityEngine.Input.Hold(KeyCode.LeftArrow, false);
        Assert.Equal(50, afterDelay);
        Assert.InRange(slider.Value, 41, 47);
        // Return on a slider changes nothing and speaks a hint.
        Assert.Equal(new[] { Loc.Get("slider_hint") }, game.Frame(KeyCode.Return));
    }

    [Fact]
    public void J58_TheVoiceGridMovesByRowAndColumnOverPreviewAndSwitch()
    {
        var game = new Game(c =>
        {
            var root = SettingsPage(c);
            Button(c, 7009, root, "btn_return");
            // Card 7302 is made before 7301; each holds a detached group 10010 with a preview
            // button 10002 and a checkbox 10005, whose true value is read as disabled.
            foreach (var (index, id, off) in new[] { (7302, "miaoye", true), (7301, "tuya", false) })
            {
                var card = Button(c, index, root, "voice_card", image: "voicesetting_chara_" + id);
                var actions = c.Create<SpriteControl>(10010, card, detached: true);
                Button(c, 10002, actions, "voice_preview_" + id);
                c.Create<CheckBoxControl>(10005, actions, detached: true).Value = off;
            }
        });
        string tuya = Loc.Get("voice_name_tuya"), miaoye = Loc.Get("voice_name_miaoye");
        // DownArrow lands on tuya's preview, RightArrow moves to its switch, DownArrow stays in
        // the switch column onto miaoye, and Home goes back to the first preview.
        Walk(game,
            (KeyCode.DownArrow, Loc.Get("voice_preview", tuya)),
            (KeyCode.RightArrow, Loc.Get("voice_enabled", tuya)),
            (KeyCode.DownArrow, Loc.Get("voice_disabled", miaoye)),
            (KeyCode.Home, Loc.Get("voice_preview", tuya)));
    }

    [Theory]
    [InlineData(false, KeyCode.LeftShift, null)]
    [InlineData(true, KeyCode.None, "main_shortcut_unavailable")]
    public void ShortcutsNeedPlainCtrlAndAnAvailableButton(bool saveDisabled, KeyCode extra, string? spoken)
    {
        // Ctrl+Shift+S speaks nothing, and with save disabled Ctrl+S speaks that the shortcut is
        // unavailable; KeyCode.None is passed as the extra key there, and main_save is raised in
        // neither case.
        var game = new Game(c => MainPage(c).GetDetachedByIndex(2216).Disabled = saveDisabled);
        Assert.Equal(spoken is null ? [] : new[] { Loc.Get(spoken) }, game.Frame(KeyCode.LeftControl, extra, KeyCode.S));
        Assert.DoesNotContain("main_save", Received(game));
    }

    [Fact]
    public void UnreadableShopValuesAreSpokenAsUnreadable()
    {
        var game = new Game(c =>
        {
            ShopInformation(c);
            // The second glyph's name gets a suffix that is not a digit, and removing the income
            // getter leaves income with no value.
            c.GetSprite(2124).GetDetached(1).TryCast<SpriteControl>()!._file = "num-,";
            c.Functions.Remove("getSalesThisWeek");
        });
        // One DownArrow then RightArrow opens the rows; both cash and income are spoken as
        // unreadable rather than skipped.
        game.Frame(KeyCode.DownArrow);
        game.Frame(KeyCode.RightArrow);
        string unreadable = Loc.Get("shop_unreadable_value");
        Walk(game,
            (KeyCode.DownArrow, Loc.Get("shop_value", Loc.Get("shop_cash"), unreadable)),
            (KeyCode.DownArrow, Loc.Get("shop_value", Loc.Get("shop_weekly_income"), unreadable)));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AWarehouseGetterThatFailsOrAnswersANumberReadsAsUnavailable(bool number)
    {
        var game = new Game(c =>
        {
            Warehouse(c);
            // A plain number or a missing getter both make the capacity row speak as unavailable.
            if (number) c.Functions["getWareHouseAmount"] = _ => ScriptData.Create(50);
            else c.Functions.Remove("getWareHouseAmount");
        });
        Assert.Equal((2301, Loc.Get("warehouse_capacity_unavailable")), (game.Input._focus.Index, Game.Spoken.Last()));
    }

    [Fact]
    public void TheVirtualSaveRowSaysSoWhenTheGameCannotTakeTheSaveEvent()
    {
        var game = new Game(GameMenu);
        // While the executor is running the game cannot take the save event, so Return speaks that
        // saving is unavailable and raises no menu_save.
        game.Controller._executor.Running = true;
        Assert.Equal(new[] { Loc.Get("game_menu_save_unavailable") }, game.Frame(KeyCode.Return));
        Assert.DoesNotContain("menu_save", Received(game));
    }
}
