/*
 * Drives a simulated product screen with key presses and checks what is spoken, which control
 * holds focus and which events reach the game. LayOut builds the page from controls, registered
 * event expressions and script handlers that stand in for the game's reactions: selecting a row,
 * rebuilding the description, flipping a row's shelf state, or recreating the type button.
 * LayOutActivity, LayOutCatalog and LayOutPromotion build variants of this page. Each test
 * constructs a Game over one layout, sends keys through Frame, and compares the returned speech
 * with Loc strings built from the same data the layout used.
 */
using Il2CppNVLMaker;
using UnityEngine;
using Xunit;

namespace BunnyEShopAccess.Tests;

public class ProductTests
{
    /// <summary>
    /// Three products, of which only the middle one is listed (and it is out of stock). Row and
    /// several tests index this array, so reordering it changes the expected speech and counts.
    /// </summary>
    private static readonly (string Name, bool Listed, string Stock)[] Shelf =
        { ("兔子玩偶", false, "12"), ("胡萝卜", true, "无货"), ("草帽", false, "3") };

    /// <summary>
    /// Wraps an expression as the exp entry of an event dictionary; the layout uses it for the row
    /// click calls and the shelf requests.
    /// </summary>
    private static ScriptDictionary Exp(string exp) => new() { ["exp"] = ScriptData.Create(exp) };

    private static ButtonControl Button(Controller c, SerializableControl parent, int index, string action, string? icon = null)
    {
        var button = c.Create<ButtonControl>(index, parent);
        button.OnClick = ScriptData.Create(action);
        // The image sits on detached child 10001. A button given no icon gets no such child at
        // all.
        if (icon != null) c.Create<SpriteControl>(10001, button, detached: true)._file = icon;
        return button;
    }

    /// <summary>Page 7000, shown as the top modal layer.</summary>
    private static SpriteControl Page(Controller c)
    {
        var page = c.Create<SpriteControl>(7000);
        c._inputMgr.RegisterModal(page.UID);
        return page;
    }

    private static void Icon(Controller c, SerializableControl parent, string file, int frame)
    {
        // The index is 10020 plus the frame, so the category icon (frame 3) and the restock icon
        // (frame 5) on one row get the distinct indices 10023 and 10025.
        var icon = c.Create<SpriteControl>(10020 + frame, parent, detached: true);
        icon._file = file;
        icon._frame = frame;
    }

    /// <summary>
    /// The product page as the game lays it out: page 7000 (top modal), filter anchor 7001, activity header 7800,
    /// the native type, stock, batch and shelf buttons, name 7603, rows itembtn_N in list 7100 with their name
    /// columns 10002, shelf state 10016, category and restock icons, and back 7009. A row's click selects it and
    /// rebuilds description 7604; the shelf buttons then act on it; a refresh rebuilds type button 7705.
    /// </summary>
    internal static void LayOut(Controller c, params (string Name, bool Listed, string Stock)[] products)
    {
        var input = c._inputMgr;
        var page = Page(c);
        var settings = new ScriptDictionary();
        // Installs settings as global variable f. The stock filter handler writes fliter_soldout
        // into it, and J65 reads it back through the same path.
        c._executor._contexts.global.variables["f"] = settings;
        input.Register(c.Create<SerializableControl>(7001, page));
        input.Register(c.Create<SerializableControl>(7800, page));
        Button(c, page, 7705, "btn_choose_type");
        Button(c, page, 7703, "btn_fliter_only");
        Button(c, page, 7704, "btn_fliter_all");
        Button(c, page, 7701, "item_btn3");
        Button(c, page, 7702, "item_btn4");
        Button(c, page, 7204, "item_btn1", "dlc_warehouse_上架商品_a");
        Button(c, page, 7205, "item_btn2", "dlc_warehouse_下架商品_a");
        var name = c.Create<TextSpriteControl>(7603, page);
        var list = c.Create<SerializableControl>(7100, page);
        // Each row's shelf state label is kept here so that the item_btn1 and item_btn2 handlers
        // can rewrite the selected row's text.
        var states = new TextSpriteControl[products.Length];
        // Shared by every row click handler and both shelf handlers. It stays -1 until a row's
        // click script runs, and the shelf handlers index states with it, so a row click must come
        // first.
        int selected = -1;
        for (int i = 0; i < products.Length; i++)
        {
            // A per-iteration copy for the closure. The for loop's i is one variable across
            // iterations, so capturing it would give every handler the final count.
            int item = i;
            var (title, listed, stock) = products[i];
            var row = c.Create<SpriteControl>(i, list, detached: true);
            row.OnClick = ScriptData.Create("itembtn_" + i);
            row.OnEnter = ScriptData.Create("itementer_" + i);
            // The name column holds tab-separated fields after the tab tag: name, trend arrow,
            // stock, 300, ---, an empty field, 0 and the weekday. Row expects these same values in
            // the spoken row.
            c.Create<TextSpriteControl>(10002, row, detached: true)._text = $"<tab=0>{title}\t↑\t{stock}\t300\t---\t\t0\t周三";
            states[i] = c.Create<TextSpriteControl>(10016, row, detached: true);
            states[i]._text = listed ? "上架" : "下架";
            Icon(c, row, "tyitemtypeicon", 3);
            Icon(c, row, "item_onsaleday", 5);
            // The item id is 20 plus the row, and the second argument is the row index, so row 1
            // gets itemButtonClickExp(21,1).
            c.Events["itembtn_" + i] = Exp($"itemButtonClickExp({20 + i},{i})");
            // Clicking a row records the selection, writes the name into 7603, creates and
            // registers a fresh description 7604, and points both shelf button events at this
            // row's item id.
            c.Scripts["itembtn_" + i] = _ =>
            {
                selected = item;
                name._text = title;
                var body = c.Create<TextSpriteControl>(7604, page);
                body._text = title + "的介绍";
                input.Register(body);
                // The shelf requests name item 20 plus the row. J63 overwrites item_btn1 with
                // another id after this runs, to make the request fail.
                c.Events["item_btn1"] = Exp($"putOnShelf({20 + item});playSE('tysound_sys18');");
                c.Events["item_btn2"] = Exp($"putOffShelf({20 + item});playSE('tysound_sys18');");
            };
        }
        c.Scripts["item_btn1"] = _ => states[selected]._text = "上架";
        c.Scripts["item_btn2"] = _ => states[selected]._text = "下架";
        // Both the refresh label and the stock filter recreate type button 7705.
        c.Scripts["*update_item"] = _ => Button(c, page, 7705, "btn_choose_type");
        c.Scripts["btn_fliter_only"] = _ =>
        {
            settings["fliter_soldout"] = ScriptData.True;
            Button(c, page, 7705, "btn_choose_type");
        };
        Button(c, page, 7009, "item_return");
    }

    /// <summary>
    /// Expected speech for shelf row i, with an optional override of its listed state. The ??
    /// operator binds tighter than ?:, so an explicit listed value replaces the shelf's value
    /// before the key is chosen. The category, trend, arrival and restock-day parts pair with the
    /// icons and the column text that LayOut writes.
    /// </summary>
    private static string Row(int i, bool? listed = null) =>
        Loc.Get("product_row", Shelf[i].Name, Loc.Get(listed ?? Shelf[i].Listed ? "product_listed" : "product_unlisted"),
            Loc.Get("product_row_category", Loc.Get("product_category_3")), "300", Loc.Get("purchase_price_none"),
            Shelf[i].Stock, "0")
        + Loc.Get("product_trend_up_small") + Loc.Get("product_arrival", "周三")
        + Loc.Get("product_restock_days", Loc.Get("product_restock_day_1") + "、" + Loc.Get("product_restock_day_3"));

    /// <summary>
    /// Identifies focus by the focused clickable's OnClick string. The result is empty when nothing
    /// is focused or the focus is not clickable.
    /// </summary>
    private static string Focused(Game game) => game.Input._focus?.TryCast<ClickableControl>()?.OnClick?.AsString() ?? "";

    /// <summary>
    /// This is a substring match, so it also finds names embedded in longer expressions, such as
    /// the refresh fragment checked in J65.
    /// </summary>
    private static bool Received(Game game, string text) =>
        game.Controller.Received.Exists(sent => sent.Event.AsString().Contains(text));

    [Fact]
    public void J60_RowsAreReadInFullAndFocusSendsTheHover()
    {
        // Focus starts on the first row, and its full row text is spoken before any key is
        // pressed.
        var game = new Game(c => LayOut(c, Shelf));
        Assert.Equal("itembtn_0", Focused(game));
        Assert.Equal(Row(0), Game.Spoken.Last());
        Assert.Contains(Row(1), game.Frame(KeyCode.DownArrow));
        Assert.Equal("itembtn_1", Focused(game));
        Assert.True(Received(game, "itementer_1"));
        // The list's own direction script does not get the arrow keys.
        game.Controller.Events["joykeydown"] = new ScriptDictionary { ["label"] = ScriptData.Create("*update_key") };
        // Although a joykeydown label is registered, SendEvent reports false and nothing is
        // recorded in Received.
        Assert.False(game.Controller.SendEvent("joykeydown", new ScriptDictionary { ["key"] = ScriptData.Create("Down") }));
        Assert.False(Received(game, "joykeydown"));
    }

    /// <summary>
    /// Expected details speech for row 0, built from its name and the text its click script writes
    /// into 7604.
    /// </summary>
    private static readonly string Details = Loc.Get("product_details_content", "兔子玩偶", "兔子玩偶的介绍");

    [Fact]
    public void J61_EnterSelectsTheProductAndOpensItsDetails()
    {
        var game = new Game(c => LayOut(c, Shelf));
        // Return clicks the focused row. One more Frame is needed before the rebuilt description
        // is spoken and 7604 takes focus.
        game.Frame(KeyCode.Return);
        Assert.True(Received(game, "itembtn_0"));
        Assert.Contains(Loc.Get("product_details_full", Details), game.Frame());
        Assert.Equal(7604, game.Input._focus.Index);
    }

    [Fact]
    public void J61_DetailsThatCannotTakeFocusAreReportedAndFocusStays()
    {
        var game = new Game(c =>
        {
            LayOut(c, Shelf);
            // Appended to the row's click script, so the new description is disabled right after
            // it is created.
            c.Scripts["itembtn_0"] += _ => c.GetSprite(7604)!.Disabled = true;
        });
        Assert.Contains(Loc.Get("product_details_message_failed"), game.Frame(KeyCode.Return));
        Assert.Equal("itembtn_0", Focused(game));
    }

    [Fact]
    public void J62_TheDetailsReadTitleAndContentAndEnterReturnsToTheProduct()
    {
        var game = new Game(c => LayOut(c, Shelf));
        game.Frame(KeyCode.Return);
        // An extra frame lets the details open before the keys move within them.
        game.Frame();
        Assert.Contains(Loc.Get("product_details_title"), game.Frame(KeyCode.UpArrow));
        Assert.Contains(Details, game.Frame(KeyCode.End));
        // Return inside the details goes back, re-reads the row and restores focus to it.
        Assert.Contains(Row(0), game.Frame(KeyCode.Return));
        Assert.Equal("itembtn_0", Focused(game));
    }

    [Fact]
    public void J63_SpaceListsTheProductThroughTheGamesShelfButton()
    {
        var game = new Game(c => LayOut(c, Shelf));
        // Space clicks the row and then the shelf button, as both Received checks show. The
        // updated row is spoken only after Wait(200).
        game.Frame(KeyCode.Space);
        game.Frame();
        Assert.True(Received(game, "itembtn_0"));
        Assert.True(Received(game, "item_btn1"));
        Assert.Contains(Row(0, listed: true), game.Wait(200));
        Assert.Equal("itembtn_0", Focused(game));
    }

    [Theory]
    [InlineData(true, "product_listing_unavailable")]
    [InlineData(false, "product_listing_failed")]
    public void J63_AShelfRequestTheGameCannotTakeIsSpoken(bool noButton, string key)
    {
        var game = new Game(c =>
        {
            LayOut(c, Shelf);
            // Disabling 7204 makes listing unavailable. The other case repoints the listing
            // request at item 99, which is not the selected row's id 20. In neither case does
            // item_btn1 reach the game.
            if (noButton) c.GetSprite(7204)!.Disabled = true;
            else c.Scripts["itembtn_0"] += _ => c.Events["item_btn1"] = Exp("putOnShelf(99);playSE('tysound_sys18');");
        });
        game.Frame(KeyCode.Space);
        Assert.Contains(Loc.Get(key), game.Frame());
        Assert.False(Received(game, "item_btn1"));
    }

    [Fact]
    public void J64_UpFromTheFirstProductEntersTheHeaderGridAndSpaceTogglesTheStockFilter()
    {
        var game = new Game(c => LayOut(c, Shelf));
        // Up from the first row focuses anchor 7001 at the batch list cell. The header acts as a
        // grid: Right, Home and Down move between its cells as the following asserts show.
        Assert.Contains(Loc.Get("product_batch_list"), game.Frame(KeyCode.UpArrow));
        Assert.Equal(7001, game.Input._focus.Index);
        Assert.Contains(Loc.Get("product_batch_unlist"), game.Frame(KeyCode.RightArrow));
        Assert.Contains(Loc.Get("product_show_listed"), game.Frame(KeyCode.Home));
        Assert.Contains(Loc.Get("product_in_stock"), game.Frame(KeyCode.DownArrow));
        // Space on the stock cell adds the checked suffix and clicks btn_fliter_only.
        Assert.Contains(Loc.Get("product_in_stock") + Loc.Get("product_filter_checked"), game.Frame(KeyCode.Space));
        Assert.True(Received(game, "btn_fliter_only"));
    }

    [Fact]
    public void J65_TheListedFilterHidesUnlistedRowsAndTheClosingPageClearsTheSoldOutFlag()
    {
        var game = new Game(c => LayOut(c, Shelf));
        game.Frame(KeyCode.UpArrow);
        game.Frame(KeyCode.Home);
        // Checking the listed-only cell sends a refresh expression containing
        // tf.updated_itemtype=-1;.
        Assert.Contains(Loc.Get("product_show_listed") + Loc.Get("product_filter_checked"), game.Frame(KeyCode.Space));
        Assert.True(Received(game, "tf.updated_itemtype=-1;"));
        // With the filter on, the row reached here is row 1, the only listed product. The next
        // Down passes over unlisted row 2 to back 7009.
        game.Frame(KeyCode.DownArrow);
        game.Frame(KeyCode.DownArrow);
        game.Frame(KeyCode.DownArrow);
        Assert.Equal("itembtn_1", Focused(game));
        game.Frame(KeyCode.DownArrow);
        Assert.Equal("item_return", Focused(game));
        var settings = game.Controller._executor._contexts.global.variables["f"].TryCast<ScriptDictionary>()!;
        // The sold-out flag is set by hand, then page 7000 is removed; afterwards the flag reads
        // false.
        settings["fliter_soldout"] = ScriptData.True;
        game.Controller.Remove(game.Controller.GetSprite(7000));
        Assert.False(settings.GetBool("fliter_soldout", true));
    }

    [Fact]
    public void J65_ARowWithAnUnreadableShelfStateClearsTheFilter()
    {
        var game = new Game(c => LayOut(c, Shelf));
        game.Frame(KeyCode.UpArrow);
        game.Frame(KeyCode.Home);
        game.Frame(KeyCode.Space);
        // Row 2's shelf state becomes text that is neither listed nor unlisted. Moving Down then
        // reports a filter failure, and the listed-only cell is read again without the checked
        // suffix.
        game.Controller.GetSprite(7100).GetDetached(2).GetDetachedByIndex(10016).TryCast<TextSpriteControl>()!._text = "待定";
        Assert.Contains(Loc.Get("product_filter_failed"), game.Frame(KeyCode.DownArrow));
        Assert.Equal(Loc.Get("product_show_listed"), game.Frame(KeyCode.UpArrow).Last());
    }

    [Fact]
    public void J66_LeftOpensTheCategoryPaneAndEnterAppliesTheCategory()
    {
        var game = new Game(c => LayOut(c, Shelf));
        game.Frame(KeyCode.DownArrow);
        // Left from a row opens the category pane at 7001, starting with All. End reaches the
        // pane's back item, and Up from there lands on category 18.
        Assert.Contains(Loc.Get("product_category_all"), game.Frame(KeyCode.LeftArrow));
        Assert.Equal(7001, game.Input._focus.Index);
        Assert.Contains(Loc.Get("product_category_1"), game.Frame(KeyCode.DownArrow));
        Assert.Contains(Loc.Get("product_filter_back"), game.Frame(KeyCode.End));
        Assert.Contains(Loc.Get("product_category_18"), game.Frame(KeyCode.UpArrow));
        game.Frame(KeyCode.Return);
        game.Frame();
        // Enter on a category sends ItemGoPage with its number plus the refresh expression, and
        // focus returns to the first row.
        Assert.True(Received(game, "ItemGoPage(18);tf.updated_itemtype=-1;"));
        Assert.Equal("itembtn_0", Focused(game));
    }

    [Fact]
    public void J67_SpaceOnTheBatchCellListsEveryUnlistedProduct()
    {
        var game = new Game(c => LayOut(c, Shelf));
        game.Frame(KeyCode.UpArrow);
        game.Frame(KeyCode.Space);
        // The batch spreads over several frames, so twelve frames of speech are gathered. Rows 0
        // and 2 are unlisted, which gives a count of 2 and two item_btn1 clicks.
        Assert.Contains(Loc.Get("product_batch_listed", 2), Enumerable.Range(0, 12).SelectMany(_ => game.Frame()).ToList());
        Assert.Equal(2, game.Controller.Received.Count(sent => sent.Event.AsString() == "item_btn1"));
    }

    [Fact]
    public void J67_ABatchWithNothingToChangeSaysSo()
    {
        var game = new Game(c => LayOut(c, ("胡萝卜", true, "无货")));
        game.Frame(KeyCode.UpArrow);
        // A shelf whose only product is already listed leaves the batch nothing to change.
        Assert.Contains(Loc.Get("product_batch_no_list"), game.Frame(KeyCode.Space));
    }

    /// <summary>The product page with activity rows 7801 and 7802 under header 7800, the top one first.</summary>
    private static void LayOutActivity(Controller c)
    {
        LayOut(c, Shelf);
        for (int i = 1; i <= 2; i++)
        {
            // Rows sit at y 9 and 8, so 7801 is above 7802 and is read first. The newline splits
            // each text into the two values of product_activity_row.
            var row = c.Create<TextSpriteControl>(7800 + i, c.GetSprite(7800));
            row._text = "活动" + i + "\n折扣" + i;
            row.transform.position = new Vector3(0, 10 - i);
            c._inputMgr.Register(row);
        }
    }

    [Fact]
    public void J68_RightOpensTheActivityPaneAndEnterOnBackReturns()
    {
        var game = new Game(LayOutActivity);
        Assert.Contains(Loc.Get("product_activity_row", "活动1", "折扣1"), game.Frame(KeyCode.RightArrow));
        Assert.Contains(Loc.Get("product_activity_row", "活动2", "折扣2"), game.Frame(KeyCode.DownArrow));
        // After the last activity row comes a back item. Enter on it returns to the first product
        // without sending item_return.
        Assert.Contains(Loc.Get("event_back"), game.Frame(KeyCode.DownArrow));
        game.Frame(KeyCode.Return);
        Assert.Equal("itembtn_0", Focused(game));
        Assert.False(Received(game, "item_return"));
    }

    [Fact]
    public void J68_AnEmptyActivityFrameIsReadAsNone()
    {
        var game = new Game(c => LayOut(c, Shelf));
        // With no activity rows, Right speaks the empty message and leaves focus on header 7800.
        Assert.Contains(Loc.Get("product_activity_empty"), game.Frame(KeyCode.RightArrow));
        Assert.Equal(7800, game.Input._focus.Index);
        game.Frame(KeyCode.Escape);
        Assert.Equal("itembtn_0", Focused(game));
    }

    [Fact]
    public void J69_EscClosesOnePanePerPressBeforeTheGameGetsIt()
    {
        var game = new Game(c =>
        {
            LayOut(c, Shelf);
            // Registers an empty rightclick event so that its delivery shows up in Received.
            c.Events["rightclick"] = new ScriptDictionary();
        });
        game.Frame(KeyCode.DownArrow);
        game.Frame(KeyCode.LeftArrow);
        // The first Esc closes the category pane and restores row 1 without passing rightclick on.
        // Only a later Esc, with no pane open, reaches the game.
        game.Frame(KeyCode.Escape);
        Assert.Equal("itembtn_1", Focused(game));
        Assert.False(Received(game, "rightclick"));
        game.Frame();
        game.Frame(KeyCode.Escape);
        Assert.True(Received(game, "rightclick"));
    }

    /// <summary>The read-only catalog: frame 7500 in page 7000 with rows item_readonly_btn_N and their category icons; the second is unnamed.</summary>
    private static void LayOutCatalog(Controller c)
    {
        var page = Page(c);
        var frame = c.Create<SpriteControl>(7500, page);
        frame._file = "item_readonly_frame";
        // The middle name is the unnamed one, so Down from row 0 goes straight to row 2.
        string[] names = { "兔子玩偶", "？？？", "草帽" };
        for (int i = 0; i < names.Length; i++)
        {
            var row = c.Create<SpriteControl>(i, frame, detached: true);
            row.OnClick = ScriptData.Create("item_readonly_btn_" + i);
            c.Create<TextSpriteControl>(10002, row, detached: true)._text = $"<tab=0>{names[i]}\t100\t200\t---\t周二";
            Icon(c, row, "tyitemtypeicon", 1);
        }
        Button(c, page, 7009, "item_return");
    }

    [Fact]
    public void J70_CatalogRowsAreReadAndUnnamedOnesSkipped()
    {
        var game = new Game(LayOutCatalog);
        // Expected catalog speech: name, the two numeric columns, the no-price text for ---, and
        // the arrival day.
        string Catalog(string name) => Loc.Get("catalog_row", name, "100", "200", Loc.Get("purchase_price_none")) + Loc.Get("product_arrival", "周二");
        Assert.Equal("item_readonly_btn_0", Focused(game));
        Assert.Equal(Catalog("兔子玩偶"), Game.Spoken.Last());
        Assert.Contains(Catalog("草帽"), game.Frame(KeyCode.DownArrow));
        Assert.Equal("item_readonly_btn_2", Focused(game));
        // Enter speaks the details: the category expected for icon frame 1, and the no-description
        // text, since catalog rows have no 7604.
        Assert.Contains(Loc.Get("catalog_details", "草帽", Loc.Get("product_category_self_grown"), Loc.Get("catalog_no_description")),
            game.Frame(KeyCode.Return));
    }

    /// <summary>
    /// The promotion choice: page 7000 with heading 7001 (edu_result_frame, title 20001), list 7102 of product
    /// buttons (item group 10001: name 10002, stock 10003; value 2 is the chosen one), confirm 7007, back 7009.
    /// </summary>
    private static void LayOutPromotion(Controller c)
    {
        var page = Page(c);
        var heading = c.Create<SpriteControl>(7001, page);
        heading._file = "edu_result_frame";
        heading.OnClick = ScriptData.Create("selitem_frame");
        c.Create<SpriteControl>(20001, heading, detached: true)._file = "select_sale_item_stitle";
        var list = c.Create<SerializableControl>(7102, page);
        foreach (var (index, name, stock, value) in new[] { (1, "兔子玩偶", "12", 2), (2, "草帽", "3", 0) })
        {
            var button = c.Create<ButtonControl>(index, list, detached: true);
            // The first button carries value 2 and is read with the selected template; the second
            // has 0.
            button.Value = value;
            // Both buttons are flagged off native navigation, yet the Down presses in J71 still
            // reach them.
            button.IsNavDisabled = true;
            var item = c.Create<SerializableControl>(10001, button, detached: true);
            c.Create<TextSpriteControl>(10002, item, detached: true)._text = name;
            c.Create<TextSpriteControl>(10003, item, detached: true)._text = stock;
        }
        Button(c, page, 7007, "item_btn1", "edu_btn_result_ok_a");
        Button(c, page, 7009, "selitem_return");
    }

    [Fact]
    public void J71_ThePromotionChoiceReadsHeadingProductsAndConfirm()
    {
        var game = new Game(LayOutPromotion);
        Assert.Equal(Loc.Get("promotion_selection_heading"), Game.Spoken.Last());
        Assert.Equal(7001, game.Input._focus.Index);
        Assert.Contains(Loc.Get("promotion_selection_product_selected", "兔子玩偶", "12"), game.Frame(KeyCode.DownArrow));
        Assert.Contains(Loc.Get("promotion_selection_product", "草帽", "3"), game.Frame(KeyCode.DownArrow));
        Assert.Contains(Loc.Get("promotion_selection_confirm"), game.Frame(KeyCode.DownArrow));
        // The game's own joykeydown Up is not delivered while this page is read.
        Assert.False(game.Controller.SendEvent("joykeydown", new ScriptDictionary { ["key"] = ScriptData.Create("Up") }));
    }

    [Fact]
    public void J71_AProductWithoutItsStockIsReportedUnreadable()
    {
        var game = new Game(c =>
        {
            LayOutPromotion(c);
            // One product's stock text is emptied. The Down that reaches it speaks the read
            // failure instead of the row.
            c.GetSprite(7102).GetDetached(1).GetDetachedByIndex(10003).TryCast<TextSpriteControl>()!._text = "";
        });
        game.Frame(KeyCode.DownArrow);
        Assert.Contains(Loc.Get("promotion_selection_read_failed"), game.Frame(KeyCode.DownArrow));
    }
}
