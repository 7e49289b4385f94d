// Stand-in for the game engine's keyboard navigation (Il2CppNVLMaker.InputManager): the focus, the
// navigable controls, modal layers and the confirm, cancel and direction keys.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppNVLMaker
{
    public class InputManager : Il2CppSystem.Object
    {
        public enum KeyStatus { None, Press, Hold }
        public enum JoyKey { Up, Down, Left, Right }

        public Controller _controller { get; internal set; }
        public SerializableControl _focus { get; private set; }
        public Il2CppSystem.Collections.Generic.List<int> _modals { get; } = new();
        public Il2CppSystem.Collections.Generic.List<SerializableControl> _navs { get; } = new();
        public bool EnableNavigation { get; set; } = true;

        /// <summary>Shows focus entering (focus true) or leaving (false) a control: its enter and leave events.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Focus(SerializableControl sc, bool focus = true)
        {
            var clickable = sc?.TryCast<ClickableControl>();
            if (focus) clickable?.SendEnter();
            else clickable?.SendLeave();
        }

        /// <summary>The game's per-frame input: cancel, confirm, then the direction keys.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateNavigation()
        {
            if (!EnableNavigation) return;
            if (_focus is not null && !_focus) _focus = null;
            if (CancelKeyPressed()) _controller.OnRightClick();
            else if (ConfirmKeyPressed())
            {
                if (!_controller.OnConfirmKeyOverride() && _focus) Submit(_focus);
            }
            else HandleNavKey();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool EnterNav(SerializableControl target)
        {
            if (!IsValidNav(target)) return false;
            var previous = _focus;
            _focus = target;
            if (previous && previous != target) Focus(previous, false);
            Focus(target, true);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ConfirmKeyPressed() =>
            Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter) || Input.GetKeyDown(KeyCode.Space);

        /// <summary>
        /// A pooled list of the navigable controls of the top layer, less those taken out of keyboard
        /// navigation (IsNavDisabled); give it back with ListPool.Release.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<SerializableControl> GetTopControls()
        {
            var list = ListPool<SerializableControl>.Get();
            foreach (var control in _navs.Items.Where(IsValidNav))
                if (control.TryCast<ClickableControl>()?.IsNavDisabled != true) list.Add(control);
            return list;
        }

        /// <summary>Registered, shown, enabled, and inside the top modal layer when there is one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsValidNav(SerializableControl sc)
        {
            if (!sc || !sc.Visible || sc.Disabled || !sc.gameObject.activeInHierarchy || !IsRegistered(sc)) return false;
            var clickable = sc.TryCast<ClickableControl>();
            if (clickable != null && clickable.TryCast<SpriteControl>() != null && clickable.OnClick == null) return false;
            if (_modals.Count == 0) return true;
            int top = _modals[_modals.Count - 1];
            for (var layer = sc; layer; layer = layer.ParentControl)
                if (layer.UID == top) return true;
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Submit(SerializableControl sc)
        {
            var clickable = sc?.TryCast<ClickableControl>();
            if (clickable && !clickable.IsFreezed && !clickable.Disabled) clickable.SendClick();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int HorizontalPressed() => Input.GetKeyDown(KeyCode.RightArrow) ? 1 : Input.GetKeyDown(KeyCode.LeftArrow) ? -1 : 0;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int HorizontalRepeat() => Input.GetKey(KeyCode.RightArrow) ? 1 : Input.GetKey(KeyCode.LeftArrow) ? -1 : 0;

        /// <summary>
        /// A direction key goes to the screen's "joykeydown"/"joykeyrepeat" script when it has one;
        /// otherwise Up/Left and Down/Right move the focus through the top controls.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleNavKey()
        {
            foreach (JoyKey key in new[] { JoyKey.Up, JoyKey.Down, JoyKey.Left, JoyKey.Right })
            {
                var status = GetJoyKeyStatus(key);
                if (status == KeyStatus.None) continue;
                string eventName = status == KeyStatus.Press ? "joykeydown" : "joykeyrepeat";
                if (_controller.GetEvent(eventName) != null)
                {
                    var param = new ScriptDictionary();
                    param["key"] = ScriptData.Create(key.ToString());
                    _controller.SendEvent(eventName, param);
                    continue;
                }
                if (status != KeyStatus.Press) continue;
                var controls = GetTopControls();
                try
                {
                    if (controls.Count == 0) continue;
                    int current = _focus ? controls.IndexOf(_focus) : -1;
                    int step = key is JoyKey.Up or JoyKey.Left ? -1 : 1;
                    int target = current < 0 ? 0 : System.Math.Max(0, System.Math.Min(controls.Count - 1, current + step));
                    EnterNav(controls[target]);
                }
                finally { ListPool<SerializableControl>.Release(controls); }
            }
        }

        public bool CancelKeyPressed() => Input.GetKeyDown(KeyCode.Escape);

        /// <summary>Drops the focus.</summary>
        public void CancelNav()
        {
            var previous = _focus;
            _focus = null;
            if (previous) Focus(previous, false);
        }

        /// <summary>The focused control's navigation id (its sprite index), or -1.</summary>
        public int GetNav() => _focus ? _focus.Index : -1;

        public bool IsRegistered(SerializableControl sc) => sc is not null && _navs.Contains(sc);

        public void RegisterModal(int uid) => _modals.Add(uid);

        public KeyStatus GetJoyKeyStatus(JoyKey key)
        {
            var code = key switch
            {
                JoyKey.Up => KeyCode.UpArrow,
                JoyKey.Down => KeyCode.DownArrow,
                JoyKey.Left => KeyCode.LeftArrow,
                _ => KeyCode.RightArrow,
            };
            return Input.GetKeyDown(code) ? KeyStatus.Press : Input.GetKey(code) ? KeyStatus.Hold : KeyStatus.None;
        }

        /// <summary>The game's side: makes a control navigable.</summary>
        public void Register(SerializableControl sc) { if (!_navs.Contains(sc)) _navs.Add(sc); }

        internal void Forget(SerializableControl sc)
        {
            _navs.Remove(sc);
            _modals.Remove(sc.UID);
            if (_focus == sc || ReferenceEquals(_focus, sc)) _focus = null;
        }
    }

    public static class ListPool<T>
    {
        private static readonly System.Collections.Generic.Stack<Il2CppSystem.Collections.Generic.List<T>> Pool = new();

        public static Il2CppSystem.Collections.Generic.List<T> Get() => Pool.Count > 0 ? Pool.Pop() : new();

        public static void Release(Il2CppSystem.Collections.Generic.List<T> list)
        {
            list.Clear();
            if (!Pool.Contains(list)) Pool.Push(list);
        }
    }
}
