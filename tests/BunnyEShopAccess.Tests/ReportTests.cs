/*
 * Checks how report and result screens are read: the story weekly report, the free-mode daily and
 * weekly reports with their sales details, the harvest report, the ending summary and the weekly
 * star panel. Helpers build each screen from sprites, text fields and buttons under a modal root,
 * placing captions and values by index through Game.Text. Tests press keys through Frame and
 * compare the returned speech with Loc strings. Some layouts also install script labels, functions
 * and global variables, so that opening or closing the sales details changes the page the way the
 * game would.
 */
using Il2Cpp;
using Il2CppEnhancedUI.EnhancedScroller;
using Il2CppNVLMaker;
using Il2CppTMPro;
using UnityEngine;
using Xunit;

namespace BunnyEShopAccess.Tests;

public class ReportTests
{
    private const KeyCode Down = KeyCode.DownArrow, Up = KeyCode.UpArrow, Enter = KeyCode.Return;

    /// <summary>An artwork sprite; one with a click action is navigable.</summary>
    private static SpriteControl Sprite(Controller c, int index, SerializableControl? parent, string file, string? click = null)
    {
        var sprite = c.Create<SpriteControl>(index, parent);
        sprite._file = file;
        // Only a sprite given a click action gets OnClick, which is what makes it navigable.
        if (click != null) sprite.OnClick = ScriptData.Create(click);
        return sprite;
    }

    /// <summary>A button with its action and its image as detached part 10001.</summary>
    private static ButtonControl Button(Controller c, int index, SerializableControl parent, string click, string image = "")
    {
        var button = c.Create<ButtonControl>(index, parent);
        button.OnClick = ScriptData.Create(click);
        // The image part is always created, with an empty file when no image is given.
        c.Create<SpriteControl>(10001, button, detached: true)._file = image;
        return button;
    }

    /// <summary>The story weekly report: root 3000 as the top modal, frame 3001, fields and OK 3003.</summary>
    private static void WeeklyReport(Controller c, string rank)
    {
        var root = Sprite(c, 3000, null, "");
        c._inputMgr.RegisterModal(root.UID);
        var frame = Sprite(c, 3001, root, "edu_weekly_report_frame");
        // Each pair is a caption index and its value index. A value of 0, as for 3020, means a
        // caption with no value.
        foreach (var (anchor, value) in new[] { (3012, 3032), (3013, 3033), (3014, 3034), (3020, 0), (3015, 3035) })
        {
            Game.Text(c, anchor, frame, "项目" + anchor, true);
            if (value != 0) Game.Text(c, value, frame, "1" + value);
        }
        // Product rows 3016 to 3019 each take two values: 3037+2k for the amount and 3038+2k for
        // the change. Row 3019 (k=3) uses 3043 and 3044.
        for (int anchor = 3016; anchor <= 3019; anchor++)
        {
            Game.Text(c, anchor, frame, "商品" + anchor, true);
            Game.Text(c, 3037 + (anchor - 3016) * 2, frame, "12");
            Game.Text(c, 3038 + (anchor - 3016) * 2, frame, "+5%");
        }
        // The rank is artwork whose file name carries the letter. rank_b is expected as B, and
        // rank_bb gives the unreadable message.
        Sprite(c, 3022, frame, rank, "rank");
        Button(c, 3003, root, "result_ok", "edu_btn_result_ok_a");
    }

    [Theory]
    [InlineData("weekly_store_rank_b", "weekly_report_rank")]
    [InlineData("weekly_store_rank_bb", "weekly_report_rank_unreadable")]
    public void StoryWeeklyReportEntersTheFirstRowAndReadsTheRankArtwork(string rank, string key)
    {
        var game = new Game(c => WeeklyReport(c, rank));
        Assert.Equal(3012, game.Input._focus.Index);
        // Focus starts on field 3012, read together with its value 13032, which is 1 followed by
        // the value's index.
        Assert.Equal(Loc.Get("weekly_report_entry", Loc.Get("weekly_report_value", "项目3012", "13032")), Game.Spoken.Last());
        game.Frame(Down);
        game.Frame(Down);
        Assert.Equal([Loc.Get(key, "B")], game.Frame(Down));
        // Confirm on a report row is read-only: the rank's action never reaches the game.
        game.Frame(Enter);
        Assert.DoesNotContain(game.Controller.Received, sent => sent.Event.AsString() == "rank");
        game.Frame(KeyCode.End);
        // Up from the last item reaches product row 3019, read as value plus change.
        Assert.Equal([Loc.Get("weekly_report_change", Loc.Get("weekly_report_value", "商品3019", "12"), "+5%")], game.Frame(Up));
    }

    /// <summary>
    /// The free-mode reports: root 3000 with columns 3100 and 3200 (the right one the native modal), their
    /// frames 3101 and 3201, and the confirm button under the right frame.
    /// </summary>
    private static (SpriteControl Left, SpriteControl Right) Columns(Controller c, string frame, int confirm)
    {
        var root = Sprite(c, 3000, null, "");
        var left = Sprite(c, 3100, root, "");
        var right = Sprite(c, 3200, root, "");
        // Only the right column is registered as modal. The free-report tests then expect root
        // 3000 to be the top modal instead.
        c._inputMgr.RegisterModal(right.UID);
        // The left frame's file gets _left and the right frame's _right appended to the given
        // name.
        var columns = (Sprite(c, 3101, left, frame + "_left", "frame"), Sprite(c, 3201, right, frame + "_right", "detail"));
        Button(c, confirm, columns.Item2, "report_ok", "edu_btn_result_ok_a");
        return columns;
    }

    /// <summary>The free daily report with today's settled sales; its details script opens the sales list.</summary>
    private static void DailyReport(Controller c, bool settled)
    {
        var (left, right) = Columns(c, "dlc_daily_report_frame", 3211);
        for (int i = 3112; i <= 3118; i++)
        {
            Game.Text(c, i, left, "项目" + i, true);
            // Caption i has its value at i+20 with text i-3100, so caption 3112 pairs with 3132,
            // which reads 12.
            Game.Text(c, i + 20, left, (i - 3100).ToString());
        }
        foreach (var i in new[] { 3212, 3214, 3215 }) Game.Text(c, i, right, "项目" + i, true);
        Game.Text(c, 3213, right, "8");
        Game.Text(c, 3216, right, "9");
        Game.Text(c, 3218, right, "研究进度", true);
        // An arrow-separated pair, expected to be spoken as its old and new values.
        Game.Text(c, 3219, right, "1,200->1,500");
        var tf = new ScriptDictionary();
        // The day's sales list exists only when settled; without it, the details refuse to open.
        if (settled) tf["SalesReportDetailToday"] = new ScriptArray();
        c._executor._contexts.global.variables["tf"] = tf;
        c.Functions["saveSystemEvent"] = _ => new ScriptDictionary();
        // closepanel starts at *report_close, and *start repoints it to *detail_close before
        // opening the list. The details test expects *report_close back after the list closes.
        c.Events["closepanel"] = new ScriptDictionary { ["label"] = ScriptData.Create("*report_close") };
        c.Scripts["*start"] = _ =>
        {
            c.Events["closepanel"]["label"] = ScriptData.Create("*detail_close");
            SalesDetails(c, ("苹果", "3"));
        };
        // Closing the details removes page 7000 and leaves the report.
        c.Scripts["*detail_close"] = _ => c.Remove(c.GetSprite(7000));
    }

    /// <summary>Sales details: page 7000, frame 7001 as the modal, prefab 7002 with its scroller cells, close 7011.</summary>
    private static void SalesDetails(Controller c, params (string Name, string Count)[] cells)
    {
        // Page 7000 is created inline as the frame's parent, and only frame 7001 is registered as
        // modal.
        var frame = Sprite(c, 7001, Sprite(c, 7000, null, ""), "edu_result_frame");
        c._inputMgr.RegisterModal(frame.UID);
        var body = c.Create<PrefabControl>(7002, frame);
        body._file = "SalesReportDetailPrefab.prefab";
        c._inputMgr.Register(body);
        var scroller = body.gameObject.AddComponent<EnhancedScroller>();
        // The prefab's SalesReportDetailPrefab component points at the scroller that holds the
        // cells.
        body.gameObject.AddComponent<SalesReportDetailPrefab>().scroll_setting = new ScrollSetting { scroller = scroller };
        foreach (var (name, count) in cells)
        {
            // Each cell is a SalesReportButton with item name and sale count text components,
            // added to the scroller in order.
            var cell = new GameObject("Cell").AddComponent<SalesReportButton>();
            cell.transform.SetParent(body.transform);
            cell.text_ItemName = cell.gameObject.AddComponent<TextMeshProUGUI>();
            cell.text_ItemName.text = name;
            cell.text_itemSaleCount = cell.gameObject.AddComponent<TextMeshProUGUI>();
            cell.text_itemSaleCount.text = count;
            scroller.Cells.Add(cell);
        }
        scroller.Refresh();
        Button(c, 7011, frame, "closepanel");
    }

    [Fact]
    public void FreeDailyReportWidensToTheRootAndPairsCaptionsWithValues()
    {
        var game = new Game(c => DailyReport(c, true), "free_daily_report");
        // The root 3000, not the registered right column, ends up as the last modal.
        Assert.Equal(game.Controller.GetSprite(3000).UID, game.Input._modals[^1]);
        Assert.Equal(3101, game.Input._focus.Index);
        Assert.Equal(Loc.Get("free_daily_heading"), Game.Spoken.Last());
        // Down from the heading reads the first caption and value. End lands on confirm, Up from
        // there on the details row, and Up again on the progress split into old and new.
        Assert.Equal([Loc.Get("free_daily_value", "项目3112", "12")], game.Frame(Down));
        Assert.Equal([Loc.Get("free_daily_confirm")], game.Frame(KeyCode.End));
        Assert.Equal([Loc.Get("report_details")], game.Frame(Up));
        Assert.Equal([Loc.Get("free_research_progress_change", "研究进度", "1,200", "1,500")], game.Frame(Up));
    }

    [Fact]
    public void DetailsOpenTodaysSalesAndClosingThemReturnsToTheAnchor()
    {
        var game = new Game(c => DailyReport(c, true), "free_daily_report");
        game.Frame(KeyCode.End);
        game.Frame(Up);
        // Enter on details sends a call event for *start in report_detail. Its handler opens the
        // sales list, whose first row is spoken last.
        Assert.Equal(Loc.Get("sales_report_row", "苹果", "3"), game.Frame(Enter).Last());
        var call = EventExtensions.CreateEventArgs(game.Controller.Received[^1].Event.TryCast<ScriptArray>()!);
        Assert.Equal(("*start", "report_detail", "call"),
            (call.GetString("label", ""), call.GetString("file", ""), call.GetString("type", "")));
        game.Frame(KeyCode.End);
        // Enter on the close row speaks the details row and returns focus to right frame 3201.
        Assert.Equal([Loc.Get("report_details")], game.Frame(Enter));
        Assert.Equal(3201, game.Input._focus.Index);
        Assert.Equal("*report_close", game.Controller.Events["closepanel"].GetString("label", ""));
    }

    [Fact]
    public void DetailsRefuseToOpenWithoutTheSettledSalesList()
    {
        var game = new Game(c => DailyReport(c, false), "free_daily_report");
        game.Frame(KeyCode.End);
        game.Frame(Up);
        Assert.Equal([Loc.Get("free_daily_details_failed")], game.Frame(Enter));
        // No ScriptArray event was sent, so no call was attempted.
        Assert.DoesNotContain(game.Controller.Received, sent => sent.Event.TryCast<ScriptArray>() != null);
        Assert.Equal(3201, game.Input._focus.Index);
    }

    [Fact]
    public void SalesDetailsWalkTheScrolledRowsThenTheCloseRow()
    {
        // Six rows with counts 10 to 15.
        var game = new Game(c => SalesDetails(c, Enumerable.Range(0, 6).Select(i => ("商品" + i, (10 + i).ToString())).ToArray()));
        Assert.Equal(7002, game.Input._focus.Index);
        Assert.Equal(Loc.Get("sales_report_row", "商品0", "10"), Game.Spoken.Last());
        Assert.Equal([Loc.Get("sales_report_row", "商品1", "11")], game.Frame(Down));
        game.Frame(KeyCode.End);
        Assert.Equal(7011, game.Input._focus.Index);
        // The sixth row lies outside the five shown until the scroller jumps to it.
        Assert.Equal([Loc.Get("sales_report_row", "商品5", "15")], game.Frame(Up));
        Assert.Equal([Loc.Get("sales_report_row", "商品0", "10")], game.Frame(KeyCode.Home));
    }

    [Theory]
    [InlineData("", "sales_report_empty")]
    [InlineData(" ", "sales_report_read_failed")]
    public void SalesDetailsSayWhenTheListIsEmptyOrARowUnreadable(string name, string key)
    {
        // An empty name builds no cells and gives the empty message; a blank name builds one
        // unreadable cell.
        new Game(c => SalesDetails(c, name.Length == 0 ? [] : [(name, "1")]));
        Assert.Equal(Loc.Get(key), Game.Spoken.Last());
    }

    [Fact]
    public void FreeWeeklyReportReadsHeadingThenFieldsWithValueAndChange()
    {
        var game = new Game(c =>
        {
            var (left, right) = Columns(c, "dlc_weekly_report_frame", 3202);
            foreach (var (title, value, change) in new[]
            {
                (3112, 3117, 0), (3113, 3119, 0), (3114, 3132, 0), (3115, 3134, 0), (3212, 3217, 3232),
                (3213, 3218, 3233), (3214, 3219, 3234), (3215, 3220, 3235), (3216, 3236, 0),
            })
            {
                // Titles under 3200 go in the left column and the rest in the right. 3216 holds
                // the rank letter b and every other value is 7, while entries with a third index
                // also get a +1% change.
                var column = title < 3200 ? left : right;
                Game.Text(c, title, column, "项目" + title, true);
                Game.Text(c, value, column, title == 3216 ? "b" : "7");
                if (change != 0) Game.Text(c, change, column, "+1%");
            }
        }, "free_weekly_report");
        Assert.Equal(game.Controller.GetSprite(3000).UID, game.Input._modals[^1]);
        Assert.Equal(3101, game.Input._focus.Index);
        Assert.Equal(Loc.Get("free_weekly_heading"), Game.Spoken.Last());
        Assert.Equal([Loc.Get("weekly_report_value", "项目3112", "7")], game.Frame(Down));
        Assert.Equal([Loc.Get("free_weekly_confirm")], game.Frame(KeyCode.End));
        // The rank letter is spoken upper-cased.
        Assert.Equal([Loc.Get("weekly_report_value", "项目3216", "B")], game.Frame(Up));
        Assert.Equal([Loc.Get("weekly_report_change", Loc.Get("weekly_report_value", "项目3215", "7"), "+1%")], game.Frame(Up));
    }

    [Fact]
    public void HarvestReportReadsHeadingItemsThenReturns()
    {
        var game = new Game(c =>
        {
            var root = Sprite(c, 7000, null, "");
            c._inputMgr.RegisterModal(root.UID);
            Sprite(c, 7001, root, "harvest_frame", "frame");
            var list = Sprite(c, 7102, root, "");
            // Rows are created as 7111 and then 7110, and 7111 lacks a count. The first Down reads
            // 7110, and the next reports the failure for 7111.
            foreach (var (index, name, count) in new[] { (7111, "梨", ""), (7110, "苹果", "3") })
            {
                var group = c.Create<SpriteControl>(10001, c.Create<ButtonControl>(index, list), detached: true);
                c.Create<TextSpriteControl>(10002, group, detached: true)._text = name;
                c.Create<TextSpriteControl>(10003, group, detached: true)._text = count;
            }
            Button(c, 7009, root, "harvest_return");
        });
        Assert.Equal(7001, game.Input._focus.Index);
        Assert.Equal(Loc.Get("harvest_heading"), Game.Spoken.Last());
        Assert.Equal([Loc.Get("harvest_row", "苹果", "3")], game.Frame(Down));
        Assert.Equal([Loc.Get("harvest_read_failed")], game.Frame(Down));
        // A third Down reaches return 7009. Enter plus one frame sends harvest_return, and focus
        // stays on it.
        game.Frame(Down);
        game.Frame(Enter);
        game.Frame();
        Assert.Equal(7009, game.Input._focus.Index);
        Assert.Contains(game.Controller.Received, sent => sent.Event.AsString() == "harvest_return");
    }

    [Theory]
    [InlineData("macro_shoptitle", "ending_summary_value", "统计3012", "100")]
    [InlineData("macro_free_ending", "ending_summary_award", "最佳店铺", "3")]
    public void EndingSummaryReadsRankAndRowsAndContinueClicks(string file, string key, string name, string value)
    {
        var game = new Game(c =>
        {
            // A pending click wait, which Enter on continue clears, as the final Null check shows.
            c._waiter._waiting = new WaitClickRequest { onclick = true };
            var root = Sprite(c, 3000, null, "", "click");
            Sprite(c, 3001, root, "ending_frame", "frame");
            // The rank file ends in s+ and is expected as S+.
            Sprite(c, 3023, root, "endshoprank_s+", "rank");
            // Ten statistics, 3012 to 3021, each with its value at index plus 22.
            for (int i = 3012; i <= 3021; i++)
            {
                Game.Text(c, i, root, "统计" + i, true);
                Game.Text(c, i + 22, root, "100");
            }
            Game.Text(c, 3032, root, "总评", true);
            Game.Text(c, 3033, root, "优秀");
            // Award row 3101 under 3100 holds a name part 10001 and a count part 10002 reading x
            // 3. The free ending expects the name and 3.
            var award = Sprite(c, 3101, Sprite(c, 3100, root, ""), "", "award");
            foreach (var (index, text) in new[] { (10001, "最佳店铺"), (10002, "x 3") })
            {
                var part = c.Create<TextSpriteExControl>(index, award, detached: true);
                part._text = text;
                part.ApplyText();
            }
        }, file);
        Assert.Equal(3001, game.Input._focus.Index);
        Assert.Equal(Loc.Get("ending_summary_heading"), Game.Spoken.Last());
        Assert.Equal([Loc.Get("ending_summary_rank", "S+")], game.Frame(Down));
        Assert.Equal([Loc.Get(key, name, value)], game.Frame(Down));
        Assert.Equal([Loc.Get("ending_summary_continue")], game.Frame(KeyCode.End));
        game.Frame(Enter);
        Assert.Null(game.Controller._waiter._waiting);
    }

    /// <summary>The weekly star panel 2501 as the modal: quest goals or result progress, then confirm or next page.</summary>
    private static void WeeklyStar(Controller c, bool result, string lastGoal)
    {
        var panel = Sprite(c, 2501, null, result ? "dlc_weekly_star_panel_result" : "dlc_weekly_star_panel_quest", "panel");
        c._inputMgr.RegisterModal(panel.UID);
        // Rows flagged for navigation: the result view's goal and progress texts, or four rows in
        // the quest view.
        int[] rows = result ? [2512, 2514, 2516, 2518, 2513, 2532, 2533, 2534, 2535, 2536, 2537] : [2512, 2513, 2516, 2519];
        for (int i = 2512; i <= 2537; i++)
            if (i is < 2522 or > 2524) Game.Text(c, i, panel, i == 2521 ? lastGoal : "文" + i, rows.Contains(i));
        for (int i = 0; i < 3; i++)
            Sprite(c, 2522 + i, panel, i == 0 ? "dlc_weekly_star_complete" : "dlc_weekly_star_incomplete");
        // The result view confirms with 2502, while the quest view's 2503 is read as the next
        // page.
        Button(c, result ? 2502 : 2503, panel, "star_ok");
    }

    [Fact]
    public void WeeklyStarBlocksInputWhileLoadingThenReadsGoalsAndNextPage()
    {
        var game = new Game(c => WeeklyStar(c, false, ""));
        // While goal 2521 is empty, no focus is set and keys produce no speech. Once it gets text
        // and ApplyText, the next frame speaks the heading and focuses the panel.
        Assert.Empty(game.Frame(Down));
        Assert.Null(game.Input._focus);
        var goal = game.Controller.GetSprite(2521).TryCast<TextSpriteExControl>()!;
        goal._text = "10";
        goal.ApplyText();
        Assert.Equal([Loc.Get("weekly_star_heading")], game.Frame());
        Assert.Equal(2501, game.Input._focus.Index);
        Assert.Equal([Loc.Get("dialog_text", "文2512")], game.Frame(Down));
        // A goal row is spoken with the three consecutive texts 2513 to 2515.
        Assert.Equal([Loc.Get("weekly_star_goal", "文2513", "文2514", "文2515")], game.Frame(Down));
        Assert.Equal([Loc.Get("weekly_star_next")], game.Frame(KeyCode.End));
    }

    [Fact]
    public void WeeklyStarResultStartsOnItsFirstRowAndReadsEachGoalsState()
    {
        var game = new Game(c => WeeklyStar(c, true, ""));
        Assert.Equal(2512, game.Input._focus.Index);
        // Each progress row combines two texts with the state of the matching sprite.
        Assert.Equal([Loc.Get("weekly_star_progress", "文2514", "文2515", Loc.Get("weekly_star_complete"))], game.Frame(Down));
        Assert.Equal([Loc.Get("weekly_star_progress", "文2516", "文2517", Loc.Get("weekly_star_incomplete"))], game.Frame(Down));
        Assert.Equal([Loc.Get("weekly_star_confirm")], game.Frame(KeyCode.End));
    }
}
