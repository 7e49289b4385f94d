using System;
using HarmonyLib;
using Il2CppNVLMaker;
using UnityEngine;

namespace BunnyEShopAccess
{
    // Reads a SliderControl's current value and label, and steps it.
    internal static class SettingsSliderHandler
    {
        private static float _nextRepeat;
        private static int _direction;
        private static IntPtr _focus;

        internal static string Describe(SliderControl slider)
        {
            // The label is looked up by the name of the slider's change event. Its success result
            // is not checked.
            Loc.TryGetEventLabel(slider._onchanged.AsString(), out var label);
            return Loc.Get("slider_value", label, slider.Value);
        }

        internal static void Adjust(SliderControl slider, int direction)
        {
            var before = slider.Value;
            // Direction is added as is, for example +1 or -1. The value is read back after
            // assignment, so whatever the control stores is what gets logged and spoken.
            slider.Value = before + direction;
            DebugLogger.Log(LogCategory.Handler, "SettingsSlider",
                $"index={((SerializableControl)slider).Index}, before={before}, after={slider.Value}");
            ScreenReader.Say(Loc.Get("slider_changed_value", slider.Value));
        }

        private static bool IsHeld(InputManager.KeyStatus status) =>
            status is InputManager.KeyStatus.Press or InputManager.KeyStatus.Hold;
    }

    // Sliders have no submit action of their own; replace the submit path
    // with a short pointer toward the arrow keys.
    [HarmonyPatch(typeof(InputManager), nameof(InputManager.Submit))]
    internal static class SettingsSliderSubmitPatch
    {
        /// <summary>
        /// Returning false skips the native Submit for sliders and speaks a hint. Every other
        /// control passes through.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(SerializableControl sc)
        {
            var slider = SettingsSliderHandler.GetSlider(sc);
            if (slider == null) return true;
            ScreenReader.Say(Loc.Get("slider_hint"));
            return false;
        }
    }
}
