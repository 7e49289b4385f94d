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
        /// <summary>Seconds a held key waits before its first repeat, then between repeats.</summary>
        private const float RepeatDelay = 0.4f;
        private const float RepeatInterval = 0.08f;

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
                $"index={slider.Index}, before={before}, after={slider.Value}");
            ScreenReader.Say(Loc.Get("slider_changed_value", slider.Value));
        }

        private static bool IsHeld(InputManager.KeyStatus status) =>
            status is InputManager.KeyStatus.Press or InputManager.KeyStatus.Hold;

        /// <summary>
        /// Null unless the control is a live slider with a change event, which Describe reads.
        /// </summary>
        internal static SliderControl? GetSlider(SerializableControl control)
        {
            var slider = control?.TryCast<SliderControl>();
            return slider != null && slider && slider._onchanged != null ? slider : null;
        }

        /// <summary>
        /// Left or Right on a focused slider steps it once at once, and again while the key is held
        /// after the repeat delay. Releasing the key or moving the focus starts over.
        /// </summary>
        internal static void Update(InputManager input)
        {
            var slider = input.EnableNavigation && Application.isFocused &&
                !MenuBoundaryNavigationHandler.HasModifier() ? GetSlider(input._focus) : null;
            bool left = IsHeld(input.GetJoyKeyStatus(InputManager.JoyKey.Left));
            bool right = IsHeld(input.GetJoyKeyStatus(InputManager.JoyKey.Right));
            // Both arrows together count as neither.
            int direction = slider == null || left == right ? 0 : left ? -1 : 1;
            var focus = GameAccess.PointerOf(slider);
            float now = Time.unscaledTime;
            if (direction == 0)
            {
                _direction = 0;
                _focus = IntPtr.Zero;
                return;
            }
            bool repeat = direction == _direction && focus == _focus;
            if (repeat && now < _nextRepeat) return;
            _nextRepeat = now + (repeat ? RepeatInterval : RepeatDelay);
            _direction = direction;
            _focus = focus;
            Adjust(slider, direction);
        }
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
