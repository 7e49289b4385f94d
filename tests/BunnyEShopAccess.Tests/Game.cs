using System.Runtime.InteropServices;
using Il2CppNVLMaker;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BunnyEShopAccess.Tests;

/// <summary>
/// Runs the mod as the loader runs it: loaded once through the stand-in loader, then a scene that a test lays
/// out, and frames in which the game does its work and the mod its OnUpdate and OnLateUpdate.
/// </summary>
internal sealed class Game
{
    private const string Speech = "[MelonLoader] [SR] ";
    private static readonly StringWriter Log = new();
    private static MelonHost? _host;

    internal Controller Controller { get; }
    internal InputManager Input => Controller._inputMgr;

    /// <summary>Everything the mod has spoken since it was loaded.</summary>
    internal static IEnumerable<string> Spoken => Lines(0);

    /// <summary>Loads a scene laid out by <paramref name="layout"/>, with <paramref name="file"/> as the running script.</summary>
    internal Game(Action<Controller> layout, string file = "main")
    {
        if (_host is null)
        {
            Console.SetOut(Log);
            MelonEnvironment.MelonBaseDirectory = Directory.CreateTempSubdirectory("game").FullName;
            _host = MelonHost.Load(typeof(Main).Assembly);
        }
        Controller controller = null!;
        SceneManager.LoadScene(1, "Game", () =>
        {
            controller = new Controller { SaveRoot = Directory.CreateTempSubdirectory("save").FullName };
            new GameObject("LoadingManager").AddComponent<LoadingManager>()._controller = controller;
            controller._executor._contexts.contexts.Add(new Context { File = file });
            layout(controller);
        });
        Controller = controller;
        // Main's handlers wait two seconds after a scene loads.
        Thread.Sleep(2100);
        Frame();
    }

    /// <summary>Presses the keys for one frame, runs it, and returns what the mod spoke in it.</summary>
    internal List<string> Frame(params KeyCode[] keys)
    {
        int start = Log.GetStringBuilder().Length;
        UnityEngine.Input.Press(keys);
        PlayerLoop.RunFrame();
        return Lines(start).ToList();
    }

    /// <summary>Runs frames for the given time, the mod's polls being timed; returns what was spoken.</summary>
    internal List<string> Wait(int milliseconds)
    {
        var spoken = new List<string>();
        for (var end = DateTime.UtcNow.AddMilliseconds(milliseconds); DateTime.UtcNow < end; Thread.Sleep(20))
            spoken.AddRange(Frame());
        return spoken;
    }

    /// <summary>A text sprite with its text laid out; nav makes it navigable as the game's scripts do.</summary>
    internal static TextSpriteExControl Text(Controller c, int index, SerializableControl parent, string text, bool nav = false)
    {
        var control = c.Create<TextSpriteExControl>(index, parent);
        control._text = text;
        control.ApplyText();
        if (nav) c._inputMgr.Register(control);
        return control;
    }

    [DllImport("libc.so.6")]
    private static extern int setenv(string name, string value, int overwrite);

    /// <summary>The stand-in readers read BUNNY_SCREEN_READER at each call: runs the action with that reader.</summary>
    internal static void WithReader(string reader, Action action)
    {
        string? before = Environment.GetEnvironmentVariable("BUNNY_SCREEN_READER");
        setenv("BUNNY_SCREEN_READER", reader, 1);
        try { action(); }
        finally { setenv("BUNNY_SCREEN_READER", before ?? "", 1); }
    }

    private static IEnumerable<string> Lines(int start) =>
        Log.ToString()[start..].Split('\n').Where(line => line.StartsWith(Speech))
            .Select(line => line[Speech.Length..].TrimEnd('\r'));
}
