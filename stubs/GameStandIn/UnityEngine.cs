// Stand-in for UnityEngine (CoreModule, UI, InputLegacy, SceneManagement): objects, the scene tree,
// the frame loop and the frame's input state.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public class Object : Il2CppSystem.Object
    {
        private static readonly List<Object> Live = new();
        private bool _destroyed;

        public Object() { Live.Add(this); }

        public string name { get; set; } = "";

        /// <summary>Destroys the object at once (Unity defers it to the frame's end; nothing here reads the gap).</summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj.OnDestroy();
        }

        private protected virtual void OnDestroy()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        internal static Object[] All() => Live.ToArray();

        public static implicit operator bool(Object exists) => exists is not null && !exists._destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xAlive = x, yAlive = y;
            if (!xAlive || !yAlive) return xAlive == yAlive;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => Pointer.GetHashCode();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        /// <summary>A component goes by its game object's name.</summary>
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Called once a frame by the player loop while the behaviour is enabled and active.</summary>
        protected internal virtual void Update() { }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            _components.Add(transform);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => this && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        public T GetComponent<T>() => _components.Where(c => c).OfType<T>().FirstOrDefault();

        /// <summary>Searches this object and its active descendants, depth first.</summary>
        public T GetComponentInChildren<T>()
        {
            if (!activeInHierarchy) return default;
            var own = GetComponent<T>();
            if (own != null) return own;
            foreach (var child in transform.Children)
            {
                var found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }

        private protected override void OnDestroy()
        {
            foreach (var child in transform.Children.ToArray()) Destroy(child.gameObject);
            foreach (var component in _components.ToArray()) Destroy(component);
            transform.SetParent(null);
            base.OnDestroy();
        }

        internal IEnumerable<Component> Components => _components;
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform _parent;

        public Transform parent => _parent ? _parent : null;
        public Vector3 position { get; set; }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent)
        {
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
    }

    public sealed class Resources
    {
        /// <summary>Every live object of the type, inactive ones too.</summary>
        public static Il2CppArrayBase<Object> FindObjectsOfTypeAll(Il2CppSystem.Type type) =>
            new Il2CppReferenceArray<Object>(Object.All().Where(o => type.ManagedType.IsInstanceOfType(o)).ToArray());
    }

    /// <summary>The keyboard as the frame sees it: keys that went down this frame, and keys held.</summary>
    public sealed class Input
    {
        private static readonly HashSet<KeyCode> Queued = new();
        private static readonly HashSet<KeyCode> Holding = new();
        private static HashSet<KeyCode> _down = new();
        private static HashSet<KeyCode> _held = new();

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetKey(KeyCode key) => _held.Contains(key);

        /// <summary>The device's side: the keys go down in the next frame and are released after it.</summary>
        public static void Press(params KeyCode[] keys) => Queued.UnionWith(keys);

        /// <summary>The device's side: a key held across frames (it goes down in the next frame).</summary>
        public static void Hold(KeyCode key, bool held)
        {
            if (!held) { Holding.Remove(key); return; }
            if (Holding.Add(key)) Queued.Add(key);
        }

        internal static void BeginFrame()
        {
            _down = new HashSet<KeyCode>(Queued);
            _held = new HashSet<KeyCode>(Queued.Union(Holding));
            Queued.Clear();
        }
    }

    public sealed class Application
    {
        public static bool isFocused { get; set; } = true;
    }

    public sealed class Time
    {
        public static int frameCount { get; internal set; }
        public static float deltaTime { get; set; } = 1f / 60f;
        /// <summary>Seconds since start-up, advanced by deltaTime every frame.</summary>
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>
    /// One frame: the input of the frame, every active behaviour's Update with the loader's Update
    /// hook, then the loader's LateUpdate hook after every script's Update.
    /// </summary>
    public static class PlayerLoop
    {
        public static event System.Action Updating;
        public static event System.Action LateUpdating;

        public static void RunFrame()
        {
            Time.frameCount++;
            Time.unscaledTime += Time.deltaTime;
            Input.BeginFrame();
            foreach (var behaviour in Object.All().OfType<MonoBehaviour>())
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy)
                    behaviour.Update();
            Updating?.Invoke();
            LateUpdating?.Invoke();
        }
    }

    /// <summary>Values are Unity's real KeyCode values.</summary>
    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Slash = 47,
        O = 111,
        S = 115,
        Delete = 127,
        KeypadPeriod = 266,
        KeypadDivide = 267,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        Insert = 277,
        Home = 278,
        End = 279,
        PageUp = 280,
        PageDown = 281,
        F10 = 291,
        CapsLock = 301,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        LeftWindows = 311,
        RightWindows = 312,
    }
}

namespace UnityEngine.Events
{
    public class UnityEventBase : Il2CppSystem.Object
    {
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<System.Action> _listeners = new();
        public void AddListener(System.Action call) => _listeners.Add(call);
        public void Invoke() { foreach (var call in _listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : UnityEngine.MonoBehaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class Selectable : UnityEngine.EventSystems.UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public bool IsInteractable() => interactable && enabled;
    }

    public class Button : Selectable
    {
        public ButtonClickedEvent onClick { get; } = new();

        public class ButtonClickedEvent : UnityEngine.Events.UnityEvent
        {
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Raised with the build index and name once a loaded scene's objects exist.</summary>
        public static event System.Action<int, string> sceneLoaded;

        /// <summary>Destroys every object of the old scene, lays out the new one, then reports it loaded.</summary>
        public static void LoadScene(int buildIndex, string sceneName, System.Action layout)
        {
            foreach (var obj in UnityEngine.Object.All().OfType<GameObject>().Where(o => o.transform.parent == null))
                UnityEngine.Object.Destroy(obj);
            foreach (var obj in UnityEngine.Object.All())
                UnityEngine.Object.Destroy(obj);
            layout?.Invoke();
            sceneLoaded?.Invoke(buildIndex, sceneName);
        }
    }
}
