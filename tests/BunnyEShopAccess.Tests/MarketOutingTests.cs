/*
 * Builds mock game pages on a test Controller and drives them through Game, one key press per
 * frame. The pages covered are the market list, the purchase count window, the market chart, the
 * news trend, chat, Sunday, the talent market, the game shop and the city page. Each layout
 * builder creates controls by index under their parents, registers modals, and wires click events,
 * Events entries, script Functions and global variables. Each test then opens the page with Open
 * or new Game and walks keys with Walk. It checks the spoken Loc strings, the focused index, and
 * the events the controller received.
 */
using Il2CppNVLMaker;
using UnityEngine;
using Xunit;

namespace BunnyEShopAccess.Tests;

public class MarketOutingTests
{
    /// <summary>
    /// Assigns through the indexer, so a key given twice keeps its last value.
    /// </summary>
    private static ScriptDictionary Dict(params (string Key, IScriptValue Value)[] items)
    {
        var dictionary = new ScriptDictionary();
        foreach (var (key, value) in items) dictionary[key] = value;
        return dictionary;
    }

    /// <summary>
    /// Keeps the strings in order, because readers index into these click arrays: element 3 holds a
    /// jump expression and element 4 a category number.
    /// </summary>
    private static ScriptArray Array(params string[] items)
    {
        var array = new ScriptArray();
        foreach (var item in items) array.Add(ScriptData.Create(item));
        return array;
    }

    private static IScriptValue S(string value) => ScriptData.Create(value);

    /// <summary>
    /// Only a TextSpriteExControl gets ApplyText; a plain TextSpriteControl keeps just the raw
    /// _text. Controls are created detached unless the caller says otherwise.
    /// </summary>
    private static T Text<T>(Controller controller, int index, SerializableControl parent, string text, bool detached = true)
        where T : TextSpriteControl, new()
    {
        var control = controller.Create<T>(index, parent, detached);
        control._text = text;
        control.TryCast<TextSpriteExControl>()?.ApplyText();
        return control;
    }

    /// <summary>
    /// The default index 10001 is the one Card relies on for its image.
    /// </summary>
    private static SpriteControl Image(Controller controller, SerializableControl parent, string file, int index = 10001)
    {
        var image = controller.Create<SpriteControl>(index, parent, detached: true);
        image._file = file;
        return image;
    }

    /// <summary>A modal page root: the sprite is registered as the top modal layer.</summary>
    private static SpriteControl Modal(Controller controller, int index, SerializableControl? parent = null)
    {
        var page = controller.Create<SpriteControl>(index, parent);
        controller._inputMgr.RegisterModal(page.UID);
        return page;
    }

    /// <summary>Presses each key in a frame of its own and checks what that frame spoke, where a text is given.</summary>
    private static void Walk(Game game, params (KeyCode Key, string? Spoken)[] steps)
    {
        // Each step is its own Frame, so presses never share a frame; a null Spoken still presses
        // the key but checks nothing.
        foreach (var (key, spoken) in steps)
        {
            var said = game.Frame(key);
            if (spoken != null) Assert.Contains(spoken, said);
        }
    }

    private const KeyCode Up = KeyCode.UpArrow, Down = KeyCode.DownArrow, Enter = KeyCode.Return;

    /// <summary>Loads the page and checks where focus starts and what this page spoke on opening.</summary>
    private static Game Open(Action<Controller> layout, string file, int? focus, string spoken)
    {
        // Game.Spoken is read statically, so counting it first and skipping that many entries
        // keeps speech from earlier tests out of the check; speech from a further 200 wait is
        // added.
        int before = Game.Spoken.Count();
        var game = new Game(layout, file);
        var said = Game.Spoken.Skip(before).Concat(game.Wait(200)).ToList();
        // With no focus, `_focus?.Index` is null, which matches a null focus argument.
        Assert.Equal(focus, game.Input._focus?.Index);
        Assert.Contains(spoken, said);
        return game;
    }

    // ---- Market ----

    private static string Category(int n) => Loc.Get("product_category_" + n);

    /// <summary>
    /// The market page: 7000, modal 7001, item list 7500 with rows under 7102 (columns category, name, market
    /// stock, purchase price, held), the 全部 anchor 7800 with one trend per category, 商品管理 and 返回.
    /// </summary>
    private static void Market(Controller c)
    {
        // The modal 7001 hangs under page root 7000, and the item list frame 7500 hangs under that
        // modal.
        var modal = Modal(c, 7001, c.Create<SpriteControl>(7000));
        var frame = c.Create<SpriteControl>(7500, modal);
        frame._file = "dlc_market_itemlist_frame";
        frame.OnClick = ScriptData.Null;
        var list = c.Create<SpriteControl>(7102, frame);
        // Each tuple is the row index, the item id passed to itemButtonClickExp, a category number
        // and a name; the event name comes from index - 7103, so 7103 gives shopbtn_0 and 7104
        // gives shopbtn_1.
        foreach (var (index, item, category, name) in new[] { (7103, 12, 1, "键盘"), (7104, 13, 2, "鼠标") })
        {
            var row = c.Create<ButtonControl>(index, list);
            row.OnClick = S("shopbtn_" + (index - 7103));
            c.Events["shopbtn_" + (index - 7103)] = Dict(("label", S("*buy")),
                ("exp", S($"itemButtonClickExp({item},{index});tf.select_market_type=2")));
            // Columns are split by `<tab=N>\t`: category, name, stock 50, price 1,200, held 3.
            // MarketRow expects the name first and the category second.
            Text<TextSpriteControl>(c, 10002, row,
                $"{Category(category)}<tab=80>\t{name}<tab=160>\t50<tab=240>\t1,200<tab=320>\t3");
        }
        // Only id "12" yields 键盘; row 7104 passes 13 and gets 其他, which does not match its shown
        // name.
        c.Functions["getItemInfo"] = args => Dict(("name", S(args[0].AsString() == "12" ? "键盘" : "其他")));
        // A fixed 1500, which the first row reads back as "1,500".
        c.Functions["getItemPrice"] = args => ScriptData.Create(1500);
        var all = c.Create<ButtonControl>(7800, modal);
        all.OnClick = S("market_all");
        // Trends 7801 to 7803 sit under 7800 with events market_type_1 to market_type_3; each
        // holds an image, its category text and "↑", and the ↑ is expected as
        // product_trend_up_small.
        for (int n = 1; n <= 3; n++)
        {
            var trend = c.Create<ButtonControl>(7800 + n, all);
            trend.OnClick = S("market_type_" + n);
            var content = Image(c, trend, "dlc_market_trend");
            Text<TextSpriteControl>(c, 10003, content, Category(n));
            Text<TextSpriteControl>(c, 10004, content, "↑");
        }
        c.Create<ButtonControl>(7008, modal).OnClick = S("market_item");
        c.Create<ButtonControl>(7009, modal).OnClick = S("market_return");
        // tf.select_market_type starts at 3; the management test expects 0 by the time market_item
        // runs.
        c._executor._contexts.global.variables["tf"] = Dict(("select_market_type", ScriptData.Create(3)));
    }

    /// <summary>
    /// Builds the expected row reading: name, category, 50, 1,200, 3, the retail text, then the
    /// up-trend suffix.
    /// </summary>
    private static string MarketRow(string name, int category, string retail) =>
        Loc.Get("market_product_row", name, Category(category), "50", "1,200", "3", retail)
        + Loc.Get("product_trend_up_small");

    [Fact]
    public void MarketRowsReadTheirColumnsAndRetailPriceThenManageAndBack()
    {
        // Focus opens on row 7103, and its retail price is 1,500 from getItemPrice.
        var game = Open(Market, "main", 7103, MarketRow("键盘", 1, Loc.Get("market_current_retail", "1,500")));
        // The second row's quote names another item, so its retail price is not read under its name.
        Walk(game, (Down, MarketRow("鼠标", 2, Loc.Get("market_current_retail_unavailable"))),
            (Down, Loc.Get("market_manage")), (Down, Loc.Get("event_back")));
        // Three Downs go 7104, 7008, 7009; the focus ends on 返回.
        Assert.Equal(7009, game.Input._focus.Index);
    }

    [Fact]
    public void MarketCategoryFilterKeepsTheMatchingRowsOrTheEmptyRow()
    {
        var game = new Game(Market);
        // The pane lists 全部 and then the categories; Enter applies one and focus goes to its first product.
        Walk(game, (KeyCode.LeftArrow, Loc.Get("product_show_all")), (Down, null), (Down, null),
            (Enter, MarketRow("鼠标", 2, Loc.Get("market_current_retail_unavailable"))), (Up, null));
        // The other category's row is left out: Up stays, Down goes on to 商品管理.
        Assert.Equal(7104, game.Input._focus.Index);
        // The pane opens again on the category last applied; the next one has no products.
        Walk(game, (Down, Loc.Get("market_manage")), (KeyCode.LeftArrow, null), (Down, null),
            (Enter, Loc.Get("market_no_category_products")));
        // With an empty category, focus falls back to the list frame 7500.
        Assert.Equal(7500, game.Input._focus.Index);
        // A trend the game focuses toggles its category off with Enter; focus goes to the first product.
        game.Input.EnterNav(game.Controller.GetSprite(7803));
        Assert.Contains(Loc.Get("market_filter_empty", Category(3) + Loc.Get("product_trend_up_small")), game.Frame());
        game.Frame(Enter);
        Assert.Equal(7103, game.Input._focus.Index);
    }

    [Fact]
    public void MarketManagementOpensOnAllCategories()
    {
        string? seen = null;
        var game = new Game(c =>
        {
            Market(c);
            // Captures tf.select_market_type at the moment the market_item script runs.
            c.Scripts["market_item"] = _ => seen = c.EvalScript("tf.select_market_type", null).AsString();
        });
        // The trailing KeyCode.None frame gives the sent market_item script a frame to run in.
        Walk(game, (Down, null), (Down, Loc.Get("market_manage")), (Enter, null), (KeyCode.None, null));
        Assert.Equal("0", seen);
    }

    [Fact]
    public void MarketManagementWithoutItsCategoryVariableIsNotSentAndSaysSo()
    {
        // Replacing tf with an empty dictionary removes select_market_type, so the manage press
        // cannot read it.
        var game = new Game(c => { Market(c); c._executor._contexts.global.variables["tf"] = new ScriptDictionary(); });
        Walk(game, (Down, null), (Down, Loc.Get("market_manage")), (Enter, Loc.Get("market_read_failed")));
        Assert.Empty(game.Controller.Received);
    }

    /// <summary>
    /// The quantity window 7701 on modal 7700 over the market, its buttons named by action; the game's
    /// buttons change the count and log their clicks.
    /// </summary>
    private static void Purchase(Controller c, List<string> clicks, params string[] buttons)
    {
        // Builds on Market, so the quantity window's modal 7700 is created after, and sits over,
        // the market modal.
        Market(c);
        var body = c.Create<PrefabControl>(7701, Modal(c, 7700));
        body._file = "ItemCountPrefab.prefab";
        c._inputMgr.Register(body);
        // The window component is parented under the prefab body 7701, so it is found beneath that
        // control.
        var window = new GameObject("ItemCountWindow").AddComponent<Il2Cpp.ItemCountWindow>();
        window.transform.SetParent(body.transform);
        Il2CppTMPro.TextMeshProUGUI Tmp(string text)
        {
            var tmp = new GameObject("text").AddComponent<Il2CppTMPro.TextMeshProUGUI>();
            tmp.text = text;
            return tmp;
        }
        (window.text_PurchaseCount, window.text_ItemName, window.text_Max, window.text_Ok) = (Tmp("0"), Tmp("键盘"), Tmp("最大"), Tmp("购买"));
        // Buttons are parented in the given order.
        foreach (var name in buttons)
        {
            var button = new GameObject(name).AddComponent<UnityEngine.UI.Button>();
            button.transform.SetParent(window.transform);
            // The count after the seven-character prefix sets the step: btn_add10 gives +10 and
            // btn_sub1 gives -1. btn_max, btn_clear, btn_ok and btn_close get 0, so they only log
            // the click.
            int step = name.StartsWith("btn_add") ? int.Parse(name[7..]) : name.StartsWith("btn_sub") ? -int.Parse(name[7..]) : 0;
            button.onClick.AddListener(() =>
            {
                clicks.Add(name);
                // Clamped at 0: from 0, btn_sub10 leaves 0.
                window.PurchaseCount = Math.Max(0, window.PurchaseCount + step);
                // The displayed text is updated as well, since the reader takes the count from
                // text_PurchaseCount.
                window.text_PurchaseCount.text = window.PurchaseCount.ToString();
            });
        }
        // The purchase reads use item 12, money 10000, market price 1200 and limits 0 to 99999999;
        // setLimit hands back its first argument.
        c._executor._contexts.global.variables["f"] = Dict(("cur_item_id", ScriptData.Create(12)));
        c.Functions["getTotalMoney"] = _ => ScriptData.Create(10000);
        c.Functions["getItemMarketPrice"] = _ => ScriptData.Create(1200);
        c.Functions["getFlagInfo"] = _ => Dict(("min", ScriptData.Create(0)), ("max", ScriptData.Create(99999999)));
        c.Functions["setLimit"] = args => args[0];
    }

    /// <summary>
    /// The grid order the dialog is walked in.
    /// </summary>
    private static readonly string[] PurchaseButtons =
        { "btn_add1", "btn_add10", "btn_sub1", "btn_sub10", "btn_max", "btn_clear", "btn_ok", "btn_close" };

    [Fact]
    public void PurchaseDialogWalksItsGridAndPressesTheGameButtons()
    {
        var clicks = new List<string>();
        string Action(string name, int count) => Loc.Get("market_purchase_action", name, count);
        // Opening focuses 7701 on "add 1" with count 0.
        var game = Open(c => Purchase(c, clicks, PurchaseButtons), "main", 7701, Action(Loc.Get("market_increase", 1), 0));
        // The count the game shows after the press is read again at the next poll.
        Assert.Contains(Action(Loc.Get("market_increase", 1), 1), game.Frame(Enter).Concat(game.Wait(300)));
        // Right moves along the row (add 10, then 最大); Down goes to minimum, then to the total:
        // label 购买, count 1, 1 × 1200 = 1200. Enter presses ok, and End goes to back.
        Walk(game, (KeyCode.RightArrow, Action(Loc.Get("market_increase", 10), 1)), (KeyCode.RightArrow, Action("最大", 1)),
            (Down, Action(Loc.Get("market_minimum"), 1)), (Down, Loc.Get("market_purchase_total", "购买", 1, 1200)),
            (Enter, null), (KeyCode.End, Loc.Get("event_back")));
        // Only the add-1 and ok presses reached the buttons; End did not click close.
        Assert.Equal(new[] { "btn_add1", "btn_ok" }, clicks);
        // The dialog's buttons are pressed directly, so no script event goes to the controller.
        Assert.Empty(game.Controller.Received);
    }

    [Fact]
    public void PurchaseDialogWithoutAClearButtonIsReportedAndLeftToTheGame()
    {
        var clicks = new List<string>();
        // Without btn_clear the dialog is reported unreadable: no focus, and market_read_failed is
        // spoken.
        var game = Open(c => Purchase(c, clicks, PurchaseButtons.Where(name => name != "btn_clear").ToArray()), "main",
            null, Loc.Get("market_read_failed"));
        // With no focus, Right and Enter press nothing.
        Walk(game, (KeyCode.RightArrow, null), (Enter, null));
        Assert.Empty(clicks);
    }

    /// <summary>
    /// The market chart: categories 7301-7303 under 7102, the chart prefab and 返回 7009; a category's
    /// *choose callback redraws the chart with that category's weekly index.
    /// </summary>
    private static void Chart(Controller c)
    {
        var page = c.Create<SpriteControl>(7000);
        var list = c.Create<SpriteControl>(7102, page);
        for (int n = 1; n <= 3; n++)
        {
            var category = c.Create<ButtonControl>(7300 + n, list);
            // The category number sits at element 4 of the *choose callback array.
            category.OnClick = Array("*choose", "", "callback", "", n.ToString(), "1", "");
            Text<TextSpriteControl>(c, 10004, Image(c, category, "dlc_market_chat_typebtn_a"), Category(n));
        }
        c.Create<ButtonControl>(7009, page).OnClick = S("chart_return");
        var body = c.Create<PrefabControl>(7200, page);
        c._inputMgr.Register(body);
        var view = new GameObject("MarketChartPrefab").AddComponent<Il2Cpp.MarketChartPrefab>();
        view.transform.SetParent(body.transform);
        view._title = view.gameObject.AddComponent<Il2Cpp.ChartTitle>();
        var data = new GameObject("chart").AddComponent<Il2CppChartUtil.ChartData>();
        data.transform.SetParent(view.transform);
        var serie = new Il2CppChartUtil.Serie();
        data.series.Add(serie);
        c.Scripts["*choose"] = _ =>
        {
            // c.Received[^1] is the event just sent; its element 4 selects the category to draw.
            int n = int.Parse(c.Received[^1].Event.TryCast<ScriptArray>()![4].AsString());
            view._title.Text = Category(n) + " 大盘走势";
            data.categories.Clear();
            serie.data.Clear();
            // Two weeks of value n*10 + week + 0.5: category 1 gives 11.5 and 12.5, category 2
            // gives 21.5 and 22.5. The category reading quotes the last week.
            for (int week = 1; week <= 2; week++)
            {
                data.categories.Add(week.ToString());
                serie.data.Add(new Il2CppChartUtil.SerieData { value = n * 10 + week + 0.5f });
            }
        };
    }

    [Fact]
    public void MarketChartReadsEachCategoryAndWalksItsWeeks()
    {
        var game = Open(Chart, "main", 7301, Loc.Get("market_chart_category", Category(1), "12.5"));
        game.Frame(Down);
        // The category is read once the game has redrawn the chart for it.
        Assert.Contains(Loc.Get("market_chart_category", Category(2), "22.5"), game.Wait(200));
        // Right enters the chart title, Down reads week 1 (21.5), End goes to 返回, and Left returns
        // to category 7302.
        Walk(game, (KeyCode.RightArrow, Category(2) + " 大盘走势"), (Down, Loc.Get("market_chart_point", "1", "21.5")),
            (KeyCode.End, Loc.Get("event_back")), (KeyCode.LeftArrow, null));
        Assert.Equal(7302, game.Input._focus.Index);
        // Received holds exactly the choose events for categories 1 and 2, so returning to 7302
        // sent nothing new.
        Assert.Equal(new[] { "1", "2" }, game.Controller.Received.Select(sent => sent.Event.TryCast<ScriptArray>()![4].AsString()));
    }

    [Fact]
    public void MarketChartThatCannotBeReadForOneCategoryReadsItsNameAndMovesOn()
    {
        var game = Open(c =>
        {
            Chart(c);
            // Keeps the original draw so the wrapper can run it first, then empty category 2's
            // points.
            var draw = c.Scripts["*choose"];
            // The game draws category 2's chart without points.
            c.Scripts["*choose"] = parameters =>
            {
                draw(parameters);
                if (c.Received[^1].Event.TryCast<ScriptArray>()![4].AsString() == "2")
                    c.GetSprite(7200).GetComponentInChildren<Il2CppChartUtil.ChartData>().series[0].data.Clear();
            };
        }, "main", 7301, Loc.Get("market_chart_category", Category(1), "12.5"));
        game.Frame(Down);
        // With no points, the category falls back to its name as dialog text.
        Assert.Contains(Loc.Get("dialog_text", Category(2)), game.Wait(200));
        game.Frame(Down);
        Assert.Contains(Loc.Get("market_chart_category", Category(3), "32.5"), game.Wait(200));
        Walk(game, (KeyCode.RightArrow, Category(3) + " 大盘走势"));
    }

    /// <summary>The news chart: phone 1000 > mask 1001 > 1002 > heading 1003 with title/trend rows, waiting for a click.</summary>
    private static void News(Controller c)
    {
        // The heading 1003 sits under phone 1000, mask 1001 and 1002; rows 1004 and 1005 each hold
        // a title and a trend arrow.
        var phone = c.Create<SpriteControl>(1000);
        phone._file = "phone_frame";
        phone.OnClick = ScriptData.Null;
        var mask = c.Create<SpriteControl>(1001, phone);
        mask._file = "phone_mask";
        var heading = c.Create<SpriteControl>(1003, c.Create<SpriteControl>(1002, mask));
        heading._file = "dlcnewspic_info";
        heading.OnClick = ScriptData.Null;
        foreach (var (index, title, trend) in new[] { (1004, "电子产品", "↑"), (1005, "食品", "↓") })
        {
            var content = c.Create<SpriteControl>(10001, c.Create<ButtonControl>(index, heading), detached: true);
            Text<TextSpriteExControl>(c, 10003, content, title);
            Text<TextSpriteExControl>(c, 10004, content, trend);
        }
        // waitclick leaves the waiter waiting; the continue step is expected to clear it.
        c._waiter.RunCmd(c, "waitclick");
    }

    [Fact]
    public void NewsTrendReadsHeadingRowsAndContinues()
    {
        var game = Open(News, "macro_news", 1003, Loc.Get("news_trend_heading"));
        // The unchecked second Down is the 食品 row.
        Walk(game, (Down, Loc.Get("news_trend_row", "电子产品", Loc.Get("product_trend_up_small"))), (Down, null),
            (Down, Loc.Get("news_trend_continue")), (Enter, null));
        // Enter on continue has ended the game's wait and cleared focus.
        Assert.Null(game.Controller._waiter._waiting);
        Assert.Null(game.Input._focus);
    }

    // ---- Chat, Sunday, talent market, outings ----

    /// <summary>A card button with its image 10001 and a six-entry jump.</summary>
    private static ButtonControl Card(Controller c, int index, SerializableControl parent, string image, params string[] jump)
    {
        // The image takes the default index 10001. A card with no jump gets no click and is
        // disabled.
        var card = c.Create<ButtonControl>(index, parent);
        Image(c, card, image);
        card.OnClick = jump.Length > 0 ? Array(jump) : null;
        card.Disabled = jump.Length == 0;
        return card;
    }

    /// <summary>A shown text row the game lays out at an index and makes navigable.</summary>
    private static void Line(Controller c, int index, SerializableControl parent, string text) =>
        c._inputMgr.Register(Text<TextSpriteExControl>(c, index, parent, text, detached: false));

    /// <summary>The card clicks the game received (hover events are plain names).</summary>
    private static List<ScriptArray> Clicks(Game game) =>
        game.Controller.Received.Select(sent => sent.Event.TryCast<ScriptArray>()).OfType<ScriptArray>().ToList();

    /// <summary>
    /// The chat submenu: cards 2303 and 2305 jump with their f.submenubtn value, 2304 has no jump,
    /// and 2316 closes the submenu.
    /// </summary>
    private static void Chat(Controller c)
    {
        var frame = c.Create<SpriteControl>(2301, Modal(c, 2300));
        frame._file = "dlc_submenu_chat_frame";
        frame.OnClick = ScriptData.Null;
        Card(c, 2303, frame, "dlc_聊天_兔牙_默认", "*chat", "", "jump", "f.submenubtn=1", "", "1").OnEnter = S("edusub5_hint1");
        Card(c, 2304, frame, "dlc_聊天_喵爷_已聊过");
        Card(c, 2305, frame, "dlc_聊天_奶糖_默认", "*chat", "", "jump", "f.submenubtn=3", "", "1").OnEnter = S("edusub5_hint3");
        Card(c, 2316, frame, "text_cancel_normal", "*clsubmenu", "", "jump", "", "", "1");
    }

    [Fact]
    public void ChatPageReadsItsRowsOnOneAnchorAndClicksTheChosenCard()
    {
        // Real focus stays on the frame 2301 while the arrows step through the card rows.
        var game = Open(Chat, "edu_main_ui", 2301, Loc.Get("chat_question"));
        // Enter on a character already talked with sends nothing; on 奶糖 it clicks that card.
        Walk(game, (Down, Loc.Get("chat_character_1")), (Down, Loc.Get("chat_already_talked", Loc.Get("chat_character_2"))),
            (Enter, null), (KeyCode.End, Loc.Get("event_back")), (Up, null), (Enter, null));
        Assert.Equal(2301, game.Input._focus.Index);
        // Only the 奶糖 card was clicked; its element 3 names f.submenubtn=3.
        Assert.Equal("f.submenubtn=3", Assert.Single(Clicks(game))[3].AsString());
    }

    private static void Sunday(Controller c)
    {
        var page = Modal(c, 2000);
        c.Create<SpriteControl>(2022, page).OnClick = ScriptData.Null;
        // Each activity card jumps to *return, setting f.sunday_action to its name, with that name
        // as its hover event.
        foreach (var (index, image, name) in new[] { (2002, "tuya", "兔牙"), (2003, "miaoye", "喵爷"), (2004, "naitang", "奶糖"), (2006, "rest", "休息") })
            Card(c, index, page, "dlc_weekend_" + image, "*return", "", "jump", $"f.sunday_action='{name}'").OnEnter = S(name);
        // 2005 is a plain sprite with a locked overlay image, not a button, so it has no click.
        var locked = c.Create<SpriteControl>(2005, page);
        locked._file = "dlc_weekend_yanwang";
        locked.OnClick = ScriptData.Null;
        Image(c, locked, "dlc_weekend_locked");
    }

    [Fact]
    public void SundayPageFocusesItsHeadingReadsLockedCardsAndClicksActivities()
    {
        var game = Open(Sunday, "main", 2022, Loc.Get("weekend_heading"));
        // Rows go 兔牙, 喵爷, 奶糖, the locked card and 休息; Enter on the locked card sends nothing.
        Walk(game, (Down, Loc.Get("weekend_tuya")), (Down, null), (Down, null), (Down, Loc.Get("weekend_locked", "阎王")),
            (Enter, null), (Down, Loc.Get("weekend_rest")), (Enter, null));
        Assert.Equal("f.sunday_action='休息'", Assert.Single(Clicks(game))[3].AsString());
    }

    /// <summary>
    /// The talent market or the game shop: frame 2001 on modal 2000 with cards 2002 and 2003, back 2011, cash
    /// 2012, 2013 (pending after-sales or warehouse capacity) and the character's line 2304.
    /// </summary>
    private static void Shop(Controller c, bool talent)
    {
        var frame = c.Create<SpriteControl>(2001, Modal(c, 2000));
        (frame._file, frame.OnClick) = ("empty", ScriptData.Null);
        // The talent market gets *deal and *outsourcing; the shop gets *draw99 and a 2003 card
        // without a jump, which is disabled.
        Card(c, 2002, frame, talent ? "dlc_map_紧急处理售后_b" : "dlc_map_九十九连抽_b", talent ? "*deal" : "*draw99", "", "jump", "", "", "1");
        if (talent) Card(c, 2003, frame, "dlc_map_长期售后外包_b", "*outsourcing", "", "jump", "", "", "1");
        else Card(c, 2003, frame, "dlc_map_九百九连抽_b");
        Card(c, 2011, frame, "dlc_shoptype_back_a", "*return", "", "jump", "", "", "1");
        Line(c, 2012, frame, "5000");
        Line(c, 2013, frame, "3");
        Line(c, 2304, frame, "售后堆成山了？");
    }

    [Fact]
    public void TalentMarketReadsHeadingCashPendingAndLineThenItsActions()
    {
        var game = Open(c => Shop(c, talent: true), "place_sanhe", 2001, Loc.Get("talent_heading"));
        Walk(game, (Down, Loc.Get("talent_cash", "5000")), (Down, Loc.Get("talent_pending", "3")),
            (Down, Loc.Get("talent_dialogue", "售后堆成山了？")), (Enter, null), (Down, Loc.Get("talent_urgent")), (Enter, null));
        Assert.Equal("*deal", Assert.Single(Clicks(game))[0].AsString());
    }

    [Fact]
    public void OutingShopReadsPageCashCapacityAndCardsOnOneAnchor()
    {
        var game = Open(c => Shop(c, talent: false), "free_ui_gacha", 2001, Loc.Get("outing_gameshop"));
        // End goes to back, and Up reaches 2003, read as unavailable; Enter sends nothing there,
        // and one more Up reaches *draw99.
        Walk(game, (Down, Loc.Get("talent_cash", "5000")), (Down, Loc.Get("outing_capacity", "3")),
            (KeyCode.End, Loc.Get("event_back")), (Up, Loc.Get("outing_action_unavailable", Loc.Get("outing_draw990"))),
            (Enter, null), (Up, Loc.Get("outing_draw99")), (Enter, null));
        Assert.Equal("*draw99", Assert.Single(Clicks(game))[0].AsString());
    }

    /// <summary>
    /// The city page select_place: frame 7001 on modal 7000 with the current city 7006, ← 7007, → 7008, the place
    /// list 7002 with one place and 返回 7009; story-mode place art, or free-mode art.
    /// </summary>
    private static void City(Controller c, bool free)
    {
        var frame = c.Create<SpriteControl>(7001, Modal(c, 7000));
        (frame.OnClick, frame.IsNavDisabled) = (ScriptData.Null, true);
        var heading = c.Create<SpriteControl>(7006, frame);
        (heading._file, heading.OnClick) = ("dlc_现在地名_深渊市", ScriptData.Null);
        // ← and → send *switch_city as callbacks; 返回 jumps to *return.
        foreach (var (index, name, label, type) in new[] { (7007, "selplace_left", "*switch_city", "callback"),
                     (7008, "selplace_right", "*switch_city", "callback"), (7009, "selplace_return", "*return", "jump") })
        {
            c.Create<ButtonControl>(index, frame).OnClick = S(name);
            c.Events[name] = Dict(("label", S(label)), ("type", S(type)));
        }
        var place = c.Create<ButtonControl>(7010, c.Create<SpriteControl>(7002, frame));
        place.OnClick = S("placebtn_1");
        // The place click sends placebtn_1, whose exp calls placeButtonClickExp(3).
        c.Events["placebtn_1"] = Dict(("label", S("*return")), ("type", S("jump")), ("exp", S("placeButtonClickExp(3)")));
        // The art prefix separates free-mode from story-mode places; only the story text carries
        // stars.
        string art = free ? "dlc_mapbutton_" : "mapbtn_";
        Text<TextSpriteControl>(c, 10003, Image(c, place, art + "normal"), free ? "【商店街】" : "【商店街】 ★★★☆☆");
        Image(c, place, art + "over", 10002);
        // Returns ["2","5"], read as 2 of 5 collected.
        c.Functions["itemCollectionRate"] = _ => Array("2", "5");
    }

    [Fact]
    public void CityPageFocusesTheCurrentCityThenArrowsPlacesAndReturn()
    {
        var game = Open(c => City(c, free: false), "select_place", 7006,
            Loc.Get("outing_city_heading", Loc.Get("outing_city_abyss")));
        // Enter on the heading sends nothing; on → it sends the game's event.
        Walk(game, (Enter, null), (Down, Loc.Get("outing_city_previous")), (Down, Loc.Get("outing_city_next")), (Enter, null),
            (Down, Loc.Get("outing_collection", "【商店街】", 2, 5)), (Down, Loc.Get("outing_city_return")));
        // Only → reached the game; Enter on the heading sent nothing.
        Assert.Equal("selplace_right", Assert.Single(game.Controller.Received).Event.AsString());
    }

    [Fact]
    public void FreeModePlaceCountsDistinctItemsOnTheMarket()
    {
        var game = new Game(c =>
        {
            City(c, free: true);
            var item = (int id) => Dict(("itemid", ScriptData.Create(id)));
            ScriptArray Items(params ScriptDictionary[] items)
            {
                var array = new ScriptArray();
                foreach (var entry in items) array.Add(entry);
                return array;
            }
            var globals = c._executor._contexts.global.variables;
            // GameMode 1, with the free-mode art, leads the count to use the tf map data and
            // isOnMarket instead of itemCollectionRate.
            globals["f"] = Dict(("GameMode", ScriptData.Create(1)));
            // 北区 lists items 5 and 6, and 南区 lists 5 again plus an entry with no itemid. Distinct
            // ids are 5 and 6, so the total is 2, and only 5 is on the market, so 1 of 2.
            globals["tf"] = Dict(("eventlist_free_map_label", Dict(("商店街",
                Dict(("北区", Items(item(5), item(6))), ("南区", Items(item(5), new ScriptDictionary())))))));
            c.Functions["getPlaceInfo"] = _ => Dict(("name", S("商店街")));
            c.Functions["isOnMarket"] = args => ScriptData.Create(args[0].AsString() == "5" ? 1 : 0);
        }, "select_place");
        Walk(game, (Down, null), (Down, null), (Down, Loc.Get("outing_collection", "【商店街】", 1, 2)));
    }

    [Theory]
    [InlineData("edu_main_ui", 2301)]
    [InlineData("weekend", 2022)]
    [InlineData("place_sanhe", 2001)]
    [InlineData("free_ui_gacha", 2001)]
    [InlineData("select_place", 7006)]
    public void PagesTakeNoInputWhileTheGameIsStillBusy(string file, int heading)
    {
        var game = new Game(c =>
        {
            // Picks the layout for each page file; any other file is the shop, as the talent
            // market only for place_sanhe.
            Action<Controller> layout = file switch
            {
                "edu_main_ui" => Chat, "weekend" => Sunday, "select_place" => city => City(city, free: false),
                _ => shop => Shop(shop, talent: file == "place_sanhe")
            };
            layout(c);
            // The pending waitclick stands for the game still being busy.
            c._waiter.RunCmd(c, "waitclick");
        }, file);
        // Enter neither reaches the game's wait nor places focus.
        Walk(game, (Enter, null), (Down, null));
        Assert.NotNull(game.Controller._waiter._waiting);
        Assert.Null(game.Input._focus);
        // Clearing the wait by hand lets the next frame place focus on the page's heading.
        game.Controller._waiter._waiting = null;
        game.Frame();
        Assert.Equal(heading, game.Input._focus.Index);
    }
}
