// Stand-in for the game engine's core (Il2CppNVLMaker): the controller that owns a screen's controls,
// its events and scripts, the executor, waits, popups, saves, history, sound and the loading manager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Il2CppNVLMaker
{
    public class Controller : Il2CppSystem.Object
    {
        private int _nextUid;
        private readonly Dictionary<int, SerializableControl> _sprites = new();

        public Controller()
        {
            _inputMgr = new InputManager { _controller = this };
            _executor = new Executor();
            _waiter = new WaitManager();
            _saveMgr = new SaveManager();
            _popupMgr = new UnityEngine.GameObject("PopupManager").AddComponent<PopupManager>();
        }

        public InputManager _inputMgr { get; }
        public Executor _executor { get; }
        public WaitManager _waiter { get; }
        public PopupManager _popupMgr { get; }
        public SaveManager _saveMgr { get; }
        public Il2CppSystem.Collections.Generic.Dictionary<int, SerializableControl> _uids { get; } = new();
        public bool _flagSkipMode { get; set; }
        /// <summary>The engine's variable monitors.</summary>
        public Il2CppSystem.Object _monitors { get; set; } = new Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object>();

        /// <summary>The game's event table: event name to descriptor (label, file, type, exp, ...).</summary>
        public Dictionary<string, ScriptDictionary> Events { get; } = new();
        /// <summary>The game's scripts: what runs for an event, by event name or by descriptor label.</summary>
        public Dictionary<string, Action<ScriptDictionary>> Scripts { get; } = new();
        /// <summary>The game's script functions that expressions call.</summary>
        public Dictionary<string, Func<IScriptValue[], IScriptValue>> Functions { get; } = new();
        /// <summary>Every event the game received, in order: the event name or descriptor, and its parameters.</summary>
        public List<(IScriptValue Event, ScriptDictionary Param)> Received { get; } = new();
        public HistoryManager History { get; } = new();
        public SoundManager Sound { get; } = new();
        public string SaveRoot { get; set; } = Path.Combine(Path.GetTempPath(), "nvlmaker-save");
        public bool AutoMode { get; private set; }

        /// <summary>
        /// The game's side: creates a control at an index, on top of the screen or inside a parent. A sprite
        /// takes its index in the screen's sprite table (GetSprite), replacing the one there; a detached part
        /// of its parent (an image or text of a button, a row's cells) is found only through the parent.
        /// </summary>
        public T Create<T>(int index, SerializableControl parent = null, bool detached = false) where T : SerializableControl, new()
        {
            var gameObject = new UnityEngine.GameObject(typeof(T).Name + index);
            if (parent) gameObject.transform.SetParent(parent.transform);
            var control = gameObject.AddComponent<T>();
            control.Index = index;
            control.UID = ++_nextUid;
            control._controller = this;
            control.ParentControl = parent ? parent : null;
            _uids[control.UID] = control;
            if (parent) parent.Detached.Add(control);
            if (!detached)
            {
                if (_sprites.TryGetValue(index, out var old) && old) Remove(old);
                _sprites[index] = control;
            }
            if (control is ClickableControl or SliderControl) _inputMgr.Register(control);
            return control;
        }

        /// <summary>The game's side: removes a control and everything inside it.</summary>
        public void Remove(SerializableControl control)
        {
            if (!control) return;
            foreach (var child in control.Detached.ToArray()) Remove(child);
            OnDestroyControl(control.UID);
            UnityEngine.Object.Destroy(control.gameObject);
        }

        /// <summary>
        /// The game's frame: input (while a popup shows, the confirm key goes to the confirm override
        /// first), waits, then the events queued this frame.
        /// </summary>
        public void Update()
        {
            if (_popupMgr.IsShowing() && _inputMgr.ConfirmKeyPressed()) OnConfirmKeyOverride();
            _inputMgr.UpdateNavigation();
            _waiter.NVLMaker_ITickableControl_Tick(this);
            _executor.ExecuteEvents();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendEvent(string name, ScriptDictionary param) =>
            !string.IsNullOrEmpty(name) && Accept(ScriptData.Create(name), param);

        /// <summary>Accepts an event name or a positional descriptor array and queues its script.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool SendEvent(IScriptValue val, ScriptDictionary param) =>
            val != null && !val.TestNull() && Accept(val, param);

        private bool Accept(IScriptValue val, ScriptDictionary param)
        {
            Received.Add((val, param));
            var array = val.TryCast<ScriptArray>();
            string name = array == null ? val.AsString() : "";
            var descriptor = array != null ? EventExtensions.CreateEventArgs(array) : GetEvent(name)?.TryCast<ScriptDictionary>();
            string label = descriptor?.GetString("label", "") ?? "";
            if (Scripts.TryGetValue(name, out var script) || Scripts.TryGetValue(label, out script))
                _executor.Queue(() => script(param ?? new ScriptDictionary()));
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDestroyControl(int uid)
        {
            if (!_uids.TryGetValue(uid, out var control)) return;
            _uids.Remove(uid);
            if (_sprites.TryGetValue(control.Index, out var top) && ReferenceEquals(top, control)) _sprites.Remove(control.Index);
            _inputMgr.Forget(control);
        }

        /// <summary>Confirm first advances a wait that a click releases; true when it did.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool OnConfirmKeyOverride()
        {
            var waiting = _waiter._waiting;
            if (waiting == null || !waiting.onclick) return false;
            _waiter.OnClick();
            return true;
        }

        public SerializableControl GetSprite(int index) => _sprites.TryGetValue(index, out var control) && control ? control : null;
        public InputManager GetInput() => _inputMgr;
        public IScriptValue GetEvent(string name) => name != null && Events.TryGetValue(name, out var descriptor) ? descriptor : null;
        public IScriptValue EvalScript(string script, ScriptDictionary param) => ScriptExpression.Evaluate(script, this, param);
        public bool IsEventSendable(string name) => !string.IsNullOrEmpty(name) && _executor.IsStable();
        public bool IsEventSendable(IScriptValue val) => val != null && !val.TestNull() && _executor.IsStable();
        public HistoryManager GetHistory() => History;
        public SoundManager GetSound() => Sound;
        public string GetSaveRoot() => SaveRoot;
        public bool IsAutoMode() => AutoMode;
        public void SetAutoMode(bool auto) => AutoMode = auto;

        /// <summary>A left click: releases a wait for a click, or sends the screen's "click" event.</summary>
        public void OnClick()
        {
            if (_waiter._waiting != null) _waiter.OnClick();
            else if (GetEvent("click") != null) SendEvent("click", new ScriptDictionary());
        }

        /// <summary>A right click: sends the screen's "rightclick" event.</summary>
        public void OnRightClick()
        {
            if (GetEvent("rightclick") != null) SendEvent("rightclick", new ScriptDictionary());
        }
    }

    public class Executor : Il2CppSystem.Object
    {
        private readonly Queue<Action> _pending = new();

        public Contexts _contexts { get; } = new();
        /// <summary>Set while a script runs outside the event queue.</summary>
        public bool Running { get; set; }
        public bool IsStable() => !Running && _pending.Count == 0;

        internal void Queue(Action script) => _pending.Enqueue(script);

        /// <summary>Runs the events queued so far: the event boundary of the frame.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExecuteEvents()
        {
            for (int count = _pending.Count; count > 0 && _pending.Count > 0; count--) _pending.Dequeue()();
        }
    }

    public class Contexts : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<Context> contexts { get; } = new();
        public Context global { get; } = new();
        public Context Top() => contexts.Count > 0 ? contexts[contexts.Count - 1] : global;
    }

    public class Context : Il2CppSystem.Object
    {
        public ScriptDictionary variables { get; } = new();
        public string File { get; set; } = "";
        public string GetFile() => File;
    }

    public class WaitManager : Il2CppSystem.Object
    {
        public WaitRequest _waiting { get; set; }

        /// <summary>Releases the current wait only when it accepts a click.</summary>
        public void OnClick()
        {
            if (_waiting != null && _waiting.onclick) _waiting = null;
        }

        /// <summary>One frame of the current wait: a timed wait counts down and ends by itself.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void NVLMaker_ITickableControl_Tick(Controller controller)
        {
            if (_waiting is not { } wait) return;
            if (controller._flagSkipMode && wait.onclick) { _waiting = null; return; }
            if (wait.Elapse(UnityEngine.Time.deltaTime)) _waiting = null;
        }

        /// <summary>
        /// Runs a wait command: "waitclick", "wait SECONDS", "waittext INDEX" (the text at that
        /// sprite index) or "waitsound".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RunCmd(Controller controller, string cmd)
        {
            var parts = (cmd ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            _waiting = parts.FirstOrDefault() switch
            {
                "waitclick" => new WaitClickRequest { onclick = true },
                "wait" => new WaitTimeRequest { duration = float.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture) },
                "waittext" => TextManager.CreateTextWaitRequest(controller, int.Parse(parts[1]), true),
                "waitsound" => new WaitSoundStopRequest { Sound = controller.Sound },
                _ => _waiting,
            };
        }
    }

    public class WaitRequest : Il2CppSystem.Object
    {
        public bool onclick { get; set; }
        internal virtual bool Elapse(float seconds) => false;
    }

    public class WaitTimeRequest : WaitRequest
    {
        public float duration { get; set; }
        internal override bool Elapse(float seconds) => (duration -= seconds) <= 0;
    }

    public class WaitTextTimeRequest : WaitRequest
    {
        public float duration { get; set; }
        public Il2CppStructArray<int> indices { get; set; } = new();
        internal override bool Elapse(float seconds) => (duration -= seconds) <= 0;
    }

    public class WaitClickRequest : WaitRequest
    {
    }

    /// <summary>Ends once no sound channel plays any more.</summary>
    public class WaitSoundStopRequest : WaitRequest
    {
        internal SoundManager Sound;
        internal override bool Elapse(float seconds) => Sound == null || Sound._channels.Items.All(c => c.IsStopped);
    }

    public static class TextManager
    {
        public const float SecondsPerCharacter = 0.05f;

        /// <summary>A wait lasting as long as the text at this sprite index takes to show.</summary>
        public static WaitTextTimeRequest CreateTextWaitRequest(Controller controller, int index, bool flag)
        {
            var text = controller.GetSprite(index);
            string shown = text?.TryCast<TextWindowExControl>()?._text ?? text?.TryCast<TextSpriteControl>()?._text ?? "";
            return new WaitTextTimeRequest { onclick = flag, duration = shown.Length * SecondsPerCharacter, indices = new Il2CppStructArray<int>(index) };
        }
    }

    public class PopupManager : UnityEngine.MonoBehaviour
    {
        public UnityEngine.GameObject _exitPanel { get; set; }
        public UnityEngine.GameObject _videoSkipPanel { get; set; }
        /// <summary>Set once the player confirmed the exit popup.</summary>
        public bool ExitConfirmed { get; private set; }

        public bool IsShowing() => (_exitPanel && _exitPanel.activeSelf) || (_videoSkipPanel && _videoSkipPanel.activeSelf);
        public string GetTextFromPanel(UnityEngine.GameObject panel) => panel ? panel.GetComponentInChildren<Il2CppTMPro.TMP_Text>()?.text : null;

        public void OnButtonYes()
        {
            if (_exitPanel && _exitPanel.activeSelf) ExitConfirmed = true;
            HidePopups();
        }

        public void OnButtonNo() => HidePopups();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowExitPopups() { if (_exitPanel) _exitPanel.SetActive(true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ShowVideoSkipPopups() { if (_videoSkipPanel) _videoSkipPanel.SetActive(true); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HidePopups()
        {
            if (_exitPanel) _exitPanel.SetActive(false);
            if (_videoSkipPanel) _videoSkipPanel.SetActive(false);
        }
    }

    public class SaveManager : Il2CppSystem.Object
    {
        public string GetSlotFile(int slot) => slot + ".nvlsav";

        /// <summary>Writes the slot's save file and its thumbnail into the save folder.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SaveSlot(Controller controller, int slot, string name)
        {
            string root = controller.GetSaveRoot();
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, GetSlotFile(slot)), name ?? "");
            File.WriteAllBytes(Path.Combine(root, "nvlmaker_save" + slot + ".jpg"), new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 });
        }
    }

    public class HistoryManager : Il2CppSystem.Object
    {
        private readonly List<Line> _lines = new();

        public int Count => _lines.Count;
        public Line GetDataAtLine(int line) => line >= 0 && line < _lines.Count ? _lines[line] : null;

        /// <summary>The game's side: records a shown line. Line 0 is always the latest.</summary>
        public void Add(string content, string voice = "") => _lines.Insert(0, new Line(content, voice));

        public class Line : Il2CppSystem.Object
        {
            private readonly string _content;
            internal Line(string content, string voice) { _content = content ?? ""; this.voice = voice ?? ""; }
            public string voice { get; }
            public string GetContent() => _content;
            public bool IsEmpty() => _content.Length == 0;
        }
    }

    public class SoundManager : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<ChannelEntry> _channels { get; } = new();
    }

    public class ChannelEntry : Il2CppSystem.Object
    {
        public string FileName { get; set; } = "";
        public bool IsStopped { get; set; }
    }

    /// <summary>The scene's entry object; each frame it runs the controller's frame.</summary>
    public class LoadingManager : UnityEngine.MonoBehaviour
    {
        public Controller _controller { get; set; }

        protected internal override void Update() => _controller?.Update();
    }
}
