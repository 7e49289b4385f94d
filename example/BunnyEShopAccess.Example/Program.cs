/*
 * Builds a title page with five buttons when scene 0 loads, then loops without end. On each pass
 * it turns every waiting console key into a key press and runs one frame.
 */
using Il2CppNVLMaker;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;

// Lays out the game's title page in the stand-in, loads the mod as the loader does, then runs frames while it
// reads keys typed on the terminal. What the mod speaks appears on the console. Ctrl+Q quits.
var host = MelonHost.Load(typeof(BunnyEShopAccess.Main).Assembly);
SceneManager.LoadScene(0, "Title", () =>
{
    var controller = new Controller();
    new GameObject("LoadingManager").AddComponent<LoadingManager>()._controller = controller;
    controller._executor._contexts.contexts.Add(new Context { File = "title" });
    var logo = controller.Create<SpriteControl>(1000);
    logo._file = "title_logo";
    var menu = controller.Create<SpriteControl>(1001, logo);
    foreach (var (index, action, image) in new[]
    {
        (1011, "t_start", "titlebtn_a_5"), (1012, "t_load", "titlebtn_a_4"), (1013, "t_exit", "titlebtn_a_1"),
        (1014, "t_option", "titlebtn_a_3"), (1015, "t_extra", "titlebtn_a_2"),
    })
    {
        var button = controller.Create<ButtonControl>(index, menu);
        button.OnClick = ScriptData.Create(action);
        // Each button gets a detached child sprite at index 10001 that names the button's own
        // image.
        controller.Create<SpriteControl>(10001, button, detached: true)._file = image;
        // The script registered under each action prints that action's name, for example "[game]
        // t_start".
        controller.Scripts[action] = _ => Console.WriteLine("[game] " + action);
    }
});
Console.WriteLine("Arrows move, Enter confirms, Escape cancels, F10 toggles auto dialogue, / and the mod's other keys work; Ctrl+Q quits.");
var keys = new Dictionary<ConsoleKey, KeyCode>
{
    [ConsoleKey.UpArrow] = KeyCode.UpArrow, [ConsoleKey.DownArrow] = KeyCode.DownArrow,
    [ConsoleKey.LeftArrow] = KeyCode.LeftArrow, [ConsoleKey.RightArrow] = KeyCode.RightArrow,
    [ConsoleKey.Enter] = KeyCode.Return, [ConsoleKey.Escape] = KeyCode.Escape, [ConsoleKey.Spacebar] = KeyCode.Space,
    [ConsoleKey.F10] = KeyCode.F10, [ConsoleKey.Divide] = KeyCode.KeypadDivide, [ConsoleKey.Oem2] = KeyCode.Slash,
    [ConsoleKey.Home] = KeyCode.Home, [ConsoleKey.End] = KeyCode.End, [ConsoleKey.Delete] = KeyCode.Delete,
    [ConsoleKey.Insert] = KeyCode.Insert, [ConsoleKey.O] = KeyCode.O, [ConsoleKey.S] = KeyCode.S,
};
while (true)
{
    // All waiting keys are read before the frame, so keys typed between two frames are pressed in
    // the same frame.
    while (Console.KeyAvailable)
    {
        var key = Console.ReadKey(true);
        if (key.Key == ConsoleKey.Q && key.Modifiers.HasFlag(ConsoleModifiers.Control))
        {
            host.Quit();
            return;
        }
        // Matching the typed character accepts a slash from whatever key produces it. Other keys
        // go by the table, and keys that are not in the table are ignored.
        if (key.KeyChar == '/') UnityEngine.Input.Press(KeyCode.Slash);
        else if (keys.TryGetValue(key.Key, out var code)) UnityEngine.Input.Press(code);
    }
    PlayerLoop.RunFrame();
    // A 16 ms pause gives close to 60 frames a second.
    Thread.Sleep(16);
}
