/*
 * Tests core navigation on simple built pages through Game frames. They cover how focus is read
 * (event labels, text, checkbox state, index, input box), Up and Down without wrap, Home and End,
 * back going last, popups emptying the list, question pages, swallowed Enter, focus leaving
 * removed controls, and half-built pages.
 */
using Il2CppNVLMaker;
using UnityEngine;
using Xunit;

namespace BunnyEShopAccess.Tests;

public class NavigationTests
{
    /// <summary>
    /// The expected focus reading of a localised key.
    /// </summary>
    private static string Focus(string key) => Loc.Get("focus_item", Loc.Get(key));

    /// <summary>A plain page of the game: root 1500 and buttons with the given click events, in layout order.</summary>
    private static ButtonControl[] Page(Controller controller, params string?[] clicks)
    {
        // Root 1500 with buttons 1501, 1502… in order; a null click leaves OnClick unset.
        var page = controller.Create<SpriteControl>(1500);
        return clicks.Select((click, i) =>
        {
            var button = controller.Create<ButtonControl>(1501 + i, page);
            if (click != null) button.OnClick = ScriptData.Create(click);
            return button;
        }).ToArray();
    }

    [Fact]
    public void FocusIsReadFromEventLabelsTextsCheckboxStatesNavigationIdsAndInputBoxes()
    {
        ButtonControl[] buttons = null!;
        CheckBoxControl box = null!;
        var game = new Game(c =>
        {
            buttons = Page(c, "swapleft", null, null);
            var text = c.Create<TextSpriteExControl>(10002, buttons[1], detached: true);
            // The markup is expected to be dropped: the reading is just 上架.
            text._text = "<b>上架</b>";
            text.ApplyText();
            box = c.Create<CheckBoxControl>(1510, buttons[0].ParentControl);
            // The checkbox is read by its _onchanged event name.
            box._onchanged = ScriptData.Create("set_window");
            // 5002 has no event or text; its expected reading comes from its index alone.
            c.Create<ButtonControl>(5002, buttons[0].ParentControl);
            var input = c.Create<InputBoxControl>(1511, buttons[0].ParentControl);
            input._text = "兔子";
            c._inputMgr.Register(input);
        });
        Assert.Equal(new[] { Focus("event_swap_left") }, game.Frame(KeyCode.DownArrow));
        Assert.Equal(new[] { Loc.Get("focus_item", "上架") }, game.Frame(KeyCode.DownArrow));
        // A button with no event or text falls back to unknown_button with its index.
        Assert.Equal(new[] { Loc.Get("focus_item", Loc.Get("unknown_button", buttons[2].Index)) }, game.Frame(KeyCode.DownArrow));
        Assert.Equal(new[] { Loc.Get("focus_item", Loc.Get("checkbox_unchecked", Loc.Get("set_window"))) }, game.Frame(KeyCode.DownArrow));
        // Changing the focused checkbox without a key makes the next frame read it again; a frame
        // with no change says nothing.
        box.Value = true;
        Assert.Equal(new[] { Loc.Get("focus_item", Loc.Get("checkbox_checked", Loc.Get("set_window"))) }, game.Frame());
        Assert.Empty(game.Frame());
        Assert.Equal(new[] { Focus("navigation_mode_story") }, game.Frame(KeyCode.DownArrow));
        Assert.Equal(new[] { Loc.Get("focus_item", Loc.Get("input_value", "兔子")) }, game.Frame(KeyCode.DownArrow));
    }

    [Fact]
    public void UpAndDownStepWithoutWrappingAndLeftRightDoNothing()
    {
        ButtonControl[] buttons = null!;
        var game = new Game(c => buttons = Page(c, "swapleft", "swapright"));
        // From no focus, Up lands on the last button, and Down from there stays put.
        game.Frame(KeyCode.UpArrow);
        Assert.Equal(buttons[1], game.Input._focus);
        game.Frame(KeyCode.DownArrow);
        Assert.Equal(buttons[1], game.Input._focus);
        Assert.Empty(game.Frame(KeyCode.RightArrow));
        game.Frame(KeyCode.LeftArrow);
        Assert.Equal(buttons[1], game.Input._focus);
        Assert.Equal(new[] { Focus("event_swap_left") }, game.Frame(KeyCode.UpArrow));
        game.Frame(KeyCode.UpArrow);
        Assert.Equal(buttons[0], game.Input._focus);
    }

    [Fact]
    public void AHintIsAddedOnceTheGameHasWrittenItWithTheResearchLevelOrTheFee()
    {
        TextSpriteExControl hint = null!;
        var game = new Game(c =>
        {
            var main = c.Create<SpriteControl>(2000);
            var frame = c.Create<SpriteControl>(2051, main);
            frame._file = "edu_status_frame";
            // The research level "3级" is read from the status frame and combined with the hint
            // text.
            c.Create<TextSpriteControl>(2062, frame)._text = "3级";
            hint = c.Create<TextSpriteExControl>(2401, main);
            foreach (var (index, click, enter) in new[] { (2101, "swapup", "edusub1_hint1"), (2102, "swapright", "edusub0_hint2") })
            {
                var button = c.Create<ButtonControl>(index, main);
                button.OnClick = ScriptData.Create(click);
                button.OnEnter = ScriptData.Create(enter);
            }
            // The Events entry lets the hover event run the script that writes the hint.
            c.Events["edusub1_hint1"] = new ScriptDictionary();
            c.Scripts["edusub1_hint1"] = _ => { hint._text = "研究<b>初级</b>课程"; hint.ApplyText(); };
        });
        Assert.Equal(new[] { Loc.Get("focus_item", Loc.Get("focus_with_context", Loc.Get("event_swap_up"),
            Loc.Get("research_current_status", "3级", "研究初级课程"))) }, game.Frame(KeyCode.DownArrow));
        // 2102's hint is not written yet, so nothing is spoken until the fee text appears and the
        // next frame reads it.
        Assert.Empty(game.Frame(KeyCode.DownArrow));
        hint._text = "本次推送费用为12.5元。";
        hint.ApplyText();
        Assert.Equal(new[] { Loc.Get("focus_item", Loc.Get("focus_with_context", Loc.Get("event_swap_right"),
            Loc.Get("advertising_price", "12.5"))) }, game.Frame());
    }

    [Fact]
    public void HomeAndEndJumpToTheEndsButNotWithAModifier()
    {
        ButtonControl[] buttons = null!;
        var game = new Game(c => buttons = Page(c, "swapleft", "swapright", "swapup"));
        Assert.Equal(new[] { Focus("event_swap_up") }, game.Frame(KeyCode.End));
        game.Frame(KeyCode.Home);
        Assert.Equal(buttons[0], game.Input._focus);
        // With Shift held, End is ignored.
        game.Frame(KeyCode.LeftShift, KeyCode.End);
        Assert.Equal(buttons[0], game.Input._focus);
    }

    [Fact]
    public void BackGoesLastAndAPopupEmptiesTheList()
    {
        // btn_return is first in layout but is reached last.
        var game = new Game(c => Page(c, "btn_return", "swapleft"));
        Assert.Equal(new[] { Focus("event_swap_left") }, game.Frame(KeyCode.DownArrow));
        Assert.Equal(new[] { Focus("event_back") }, game.Frame(KeyCode.DownArrow));
        var panel = new GameObject("ExitPanel");
        game.Controller._popupMgr._exitPanel = panel;
        // With the exit panel set, the top control list is empty; the list goes back to ListPool
        // afterwards.
        var controls = game.Input.GetTopControls();
        Assert.Equal(0, controls.Count);
        ListPool<SerializableControl>.Release(controls);
        panel.SetActive(false);
    }

    /// <summary>The game's yes/no question: modal 9000, frame 9001 with the question 9002 and 9005, then Yes 9003 and No 9004.</summary>
    private static void Question(Controller c)
    {
        var root = c.Create<SpriteControl>(9000);
        c._inputMgr.RegisterModal(root.UID);
        var frame = c.Create<SpriteControl>(9001, root);
        frame._file = "yesno_frame";
        var text = c.Create<TextSpriteControl>(9002, frame);
        text._text = "确定要删除存档吗？";
        c.Create<TextSpriteControl>(9005, frame)._text = "删除后无法恢复";
        var yes = c.Create<ButtonControl>(9003, root);
        yes.OnClick = ScriptData.Create("ynbtn_yes");
        c.Create<TextSpriteControl>(10002, yes, detached: true)._text = "是";
        c.Create<ButtonControl>(9004, root).OnClick = ScriptData.Create("ynbtn_no");
        // Only the question text 9002 is registered; 9005 is read along with it.
        c._inputMgr.Register(text);
    }

    [Fact]
    public void AQuestionIsReadWithoutItsButtonTextsBeforeItsButtons()
    {
        var game = new Game(Question);
        Assert.Equal(9002, game.Input._focus.Index);
        // The question is read with 9005 appended after "。", without the 是 button text.
        Assert.Equal(Loc.Get("focus_item", "确定要删除存档吗？。删除后无法恢复"), Game.Spoken.Last());
        Assert.Equal(new[] { Focus("event_yes") }, game.Frame(KeyCode.DownArrow));
        game.Frame(KeyCode.UpArrow);
        Assert.Equal(9002, game.Input._focus.Index);
    }

    [Fact]
    public void EnterIsSwallowedWithAModifierOrSpace()
    {
        var game = new Game(c => Page(c, "swapleft"));
        game.Frame(KeyCode.DownArrow);
        // Neither Shift+Enter nor Space clicks.
        game.Frame(KeyCode.LeftShift, KeyCode.Return);
        game.Frame(KeyCode.Space);
        Assert.DoesNotContain(game.Controller.Received, sent => sent.Event.AsString() == "swapleft");
        game.Frame(KeyCode.Return);
        Assert.Contains(game.Controller.Received, sent => sent.Event.AsString() == "swapleft");
    }

    /// <summary>The story replay page, as far as its heading goes: modal 7000, frame 7001 and its close button 7009.</summary>
    private static ButtonControl Replay(Controller c, float alpha)
    {
        var surface = c.Create<SpriteControl>(7000);
        c._inputMgr.RegisterModal(surface.UID);
        var frame = c.Create<SpriteControl>(7001, surface);
        frame._file = "dlc_eventreplay_frame";
        frame.OnClick = ScriptData.Null;
        // The frame's alpha decides whether the page counts as fully built.
        frame.Alpha = alpha;
        var close = c.Create<ButtonControl>(7009, frame);
        close.OnClick = ScriptData.Create("replay_return");
        close.OnLeave = ScriptData.Create("replay_leave");
        // rightclick is registered so Escape has an event to send.
        c.Events["rightclick"] = new ScriptDictionary();
        return close;
    }

    [Fact]
    public void FocusLeavesARowBeforeTheGameDestroysIt()
    {
        ButtonControl close = null!;
        var game = new Game(c => close = Replay(c, 1f), "free_event_replay");
        game.Frame(KeyCode.DownArrow);
        Assert.Equal(close, game.Input._focus);
        // Removing the focused control clears focus and sends its OnLeave.
        game.Controller.Remove(close);
        Assert.Null((object?)game.Input._focus);
        Assert.Contains(game.Controller.Received, sent => sent.Event.AsString() == "replay_leave");
    }

    [Fact]
    public void DetachedMainButtonsLoseFocusAndLeaveTheListOnceTheMainRootIsGone()
    {
        ButtonControl item = null!, menu = null!, other = null!;
        SpriteControl main = null!;
        var game = new Game(c =>
        {
            main = c.Create<SpriteControl>(2000);
            item = c.Create<ButtonControl>(2003);
            item.OnEnter = ScriptData.Create("edubtn_item");
            menu = c.Create<ButtonControl>(2004);
            menu.OnEnter = ScriptData.Create("edubtn_chat");
            other = c.Create<ButtonControl>(2500);
            other.OnClick = ScriptData.Create("swapleft");
        });
        game.Frame(KeyCode.DownArrow);
        Assert.Equal(item, game.Input._focus);
        // Once root 2000 is gone, 2003 with its edubtn_item event is dropped and refused by
        // EnterNav.
        game.Controller.Remove(main);
        game.Frame();
        Assert.Null((object?)game.Input._focus);
        Assert.False(game.Input.EnterNav(item));
        // Only the index paired with its own button is kept off: 2004 with another button's event stays.
        game.Frame(KeyCode.DownArrow);
        Assert.Equal(menu, game.Input._focus);
        game.Frame(KeyCode.DownArrow);
        Assert.Equal(other, game.Input._focus);
    }

    [Fact]
    public void AHalfBuiltPageTakesNoInputButCancel()
    {
        ButtonControl close = null!;
        // At alpha 0.5, Down speaks nothing and EnterNav fails; only Escape still sends
        // rightclick.
        var game = new Game(c => close = Replay(c, 0.5f), "free_event_replay");
        Assert.Empty(game.Frame(KeyCode.DownArrow));
        Assert.False(game.Input.EnterNav(close));
        Assert.Null((object?)game.Input._focus);
        game.Frame(KeyCode.Escape);
        Assert.Contains(game.Controller.Received, sent => sent.Event.AsString() == "rightclick");
        close.ParentControl.Alpha = 1f;
        // With alpha 1, the next frame focuses the frame 7001.
        game.Frame();
        Assert.Equal(7001, game.Input._focus.Index);
    }
}
