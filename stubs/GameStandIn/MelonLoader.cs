// Stand-in for MelonLoader: the mod base class and the loader's console log.
using System;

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

    public static class MelonLogger
    {
        public static void Msg(string txt) => Console.Out.WriteLine("[MelonLoader] " + txt);
        public static void Warning(string txt) => Console.Out.WriteLine("[MelonLoader] [Warning] " + txt);
        public static void Error(string txt) => Console.Out.WriteLine("[MelonLoader] [Error] " + txt);
    }
}
