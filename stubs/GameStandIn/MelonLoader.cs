// Stand-in for MelonLoader: the mod base class, the mod's registration attribute, the loader's console log,
// and the loader's part in running a mod (create it, apply its Harmony patches, drive its lifecycle).
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace MelonLoader
{
    public abstract class MelonBase
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnApplicationQuit() { }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    /// <summary>Names the assembly's mod class; the loader loads only an assembly that carries it.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public static class MelonLogger
    {
        public static void Msg(string txt) => Console.Out.WriteLine("[MelonLoader] " + txt);
        public static void Warning(string txt) => Console.Out.WriteLine("[MelonLoader] [Warning] " + txt);
        public static void Error(string txt) => Console.Out.WriteLine("[MelonLoader] [Error] " + txt);
    }

    /// <summary>
    /// The loader's part: creates the mod that MelonInfo names, applies every [HarmonyPatch] class of its
    /// assembly, initializes it, then calls it on each scene load and, each frame, OnUpdate in the Update
    /// phase and OnLateUpdate after it; Quit ends it.
    /// </summary>
    public sealed class MelonHost
    {
        private readonly Harmony _harmony;

        private MelonHost(MelonMod mod, Harmony harmony) { Mod = mod; _harmony = harmony; }

        public MelonMod Mod { get; }

        public static MelonHost Load(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new BadImageFormatException(assembly.GetName().Name + " carries no MelonInfo attribute.");
            // The loader's own folders in the game folder.
            Directory.CreateDirectory(Path.Combine(Utils.MelonEnvironment.MelonBaseDirectory, "UserData"));
            Directory.CreateDirectory(Path.Combine(Utils.MelonEnvironment.MelonBaseDirectory, "MelonLoader", "Logs"));
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            MelonLogger.Msg(info.Name + " v" + info.Version + " by " + info.Author);
            var harmony = new Harmony(assembly.GetName().Name);
            harmony.PatchAll(assembly);
            var host = new MelonHost(mod, harmony);
            mod.OnInitializeMelon();
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += mod.OnSceneWasLoaded;
            UnityEngine.PlayerLoop.Updating += mod.OnUpdate;
            UnityEngine.PlayerLoop.LateUpdating += mod.OnLateUpdate;
            return host;
        }

        public void Quit()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= Mod.OnSceneWasLoaded;
            UnityEngine.PlayerLoop.Updating -= Mod.OnUpdate;
            UnityEngine.PlayerLoop.LateUpdating -= Mod.OnLateUpdate;
            Mod.OnApplicationQuit();
            Mod.OnDeinitializeMelon();
            _harmony.UnpatchAll(_harmony.Id);
        }
    }
}

namespace MelonLoader.Utils
{
    /// <summary>
    /// The loader's folders. MelonBaseDirectory holds MelonLoader/, Mods/ and UserData/; it is the game's
    /// folder, here the folder of the running program unless a host sets another.
    /// </summary>
    public static class MelonEnvironment
    {
        public static string MelonBaseDirectory { get; set; } = AppContext.BaseDirectory;
    }
}
