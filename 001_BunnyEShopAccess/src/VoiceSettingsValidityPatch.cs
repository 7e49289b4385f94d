/*
 * Harmony postfix on InputManager.IsValidNav. When the native check rejects an enabled, visible
 * and active control that is a voice-row action, the result becomes the validity of that action's
 * row button.
 */
using HarmonyLib;
using Il2CppNVLMaker;

namespace BunnyEShopAccess;

/// <summary>Lets a visible voice-row action inherit the native navigability of its row.</summary>
[HarmonyPatch(typeof(InputManager), nameof(InputManager.IsValidNav),
    new Type[] { typeof(SerializableControl) })]
internal static class VoiceSettingsValidityPatch
{
    [HarmonyPostfix]
    private static void Postfix(InputManager __instance, SerializableControl sc, ref bool __result)
    {
        // Results that are already valid, and hidden, disabled or inactive controls, keep the
        // native answer.
        if (__result || sc is null || sc.Disabled || !sc.Visible || !sc.gameObject.activeInHierarchy)
            return;
        if (VoiceSettingsHandler.TryGetAction(sc, out var row, out _, out _) && row is not null)
            __result = __instance.IsValidNav(row);
    }
}
