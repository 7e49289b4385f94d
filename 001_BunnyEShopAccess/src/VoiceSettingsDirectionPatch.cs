/*
 * Harmony prefix on Controller.SendEvent. While navigation is enabled and the voice-settings grid
 * is current, it swallows arrow-key joykeydown and joykeyrepeat events bound to the voice page's
 * key callback. It reports false without running the native handler, and every other event passes
 * through.
 */
using HarmonyLib;
using Il2CppNVLMaker;
using static Il2CppNVLMaker.InputManager;

namespace BunnyEShopAccess;

/// <summary>Suppress the native direction callback only for scripted voice-grid movement.</summary>
[HarmonyPatch(typeof(Controller), nameof(Controller.SendEvent),
    new Type[] { typeof(string), typeof(ScriptDictionary) })]
internal static class VoiceSettingsDirectionPatch
{
    [HarmonyPrefix]
    private static bool Prefix(Controller __instance, string name, ScriptDictionary param,
        ref bool __result)
    {
        // The cheap name and parameter checks run first, so unrelated events skip the page lookup.
        if ((name != "joykeydown" && name != "joykeyrepeat") || param is null || !param.ContainsKey("key"))
            return true;
        var input = __instance.GetInput();
        if (input is not null && input.EnableNavigation && VoiceSettingsNavigationHandler.IsCurrent(input))
        {
            var script = __instance.GetEvent(name)?.TryCast<ScriptDictionary>();
            // The callback name comes from the label entry of the registered event script. When
            // that entry is missing it is null, and OwnsDirection rejects it.
            string? callback = script is not null && script.ContainsKey("label")
                ? script["label"].AsString() : null;
            if (VoiceSettingsGridPolicy.OwnsDirection(name, callback, param["key"].AsString()))
            {
                __result = false;
                return false;
            }
        }
        return true;
    }
}
