/*
 * Builds a small title screen through the test controller, then checks that the mod announces
 * itself, starts with focus on the start button, speaks the load button after a Down press, and
 * sends that button's action once Return is pressed.
 */
using Il2CppNVLMaker;
using UnityEngine;
using Xunit;

namespace BunnyEShopAccess.Tests;

public class TitleTests
{
    /// <summary>The title page as the game lays it out: logo 1000, menu 1001, buttons with their images.</summary>
    internal static void LayOut(Controller controller)
    {
        var logo = controller.Create<SpriteControl>(1000);
        var menu = controller.Create<SpriteControl>(1001, logo);
        foreach (var (index, action, image) in new[]
        {
            (1011, "t_start", "titlebtn_a_5"), (1012, "t_load", "titlebtn_a_4"), (1014, "t_option", "titlebtn_a_3"),
        })
        {
            var button = controller.Create<ButtonControl>(index, menu);
            button.OnClick = ScriptData.Create(action);
            // Each button gets its own sprite child at index 10001, created detached, whose _file
            // holds the button image name.
            controller.Create<SpriteControl>(10001, button, detached: true)._file = image;
        }
    }

    [Fact]
    public void TheModAnnouncesItselfAndStartGetsTheFirstFocus()
    {
        var game = new Game(LayOut, "title");
        Assert.Contains(Loc.Get("mod_loaded"), Game.Spoken);
        Assert.Equal(1011, game.Input._focus.Index);
        // Frame returns a sequence of strings, so they are joined to search for the load button's
        // text in one string.
        Assert.Contains(Loc.Get("event_title_load"), string.Join("|", game.Frame(KeyCode.DownArrow)));
        Assert.Equal(1012, game.Input._focus.Index);
        game.Frame(KeyCode.Return);
        // An empty frame follows Return before Received is checked.
        game.Frame();
        Assert.Contains(game.Controller.Received, sent => sent.Event.AsString() == "t_load");
    }
}
