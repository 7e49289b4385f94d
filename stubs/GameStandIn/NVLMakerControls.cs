// Stand-in for the game engine's controls (Il2CppNVLMaker): the sprites, buttons, texts and other
// controls that a script lays out on a screen.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace Il2CppNVLMaker
{
    public class SerializableControl : UnityEngine.MonoBehaviour
    {
        internal readonly List<SerializableControl> Detached = new();

        public int Index { get; set; }
        public int UID { get; internal set; }
        public bool Visible { get; set; } = true;
        public float Alpha { get; set; } = 1f;
        public bool Disabled { get; set; }
        public bool ignoreTouch { get; set; }
        public SerializableControl ParentControl { get; internal set; }
        public Controller _controller { get; internal set; }
        public SerializableControl _enterNav { get; set; }
        public SerializableControl _navParent { get; set; }

        /// <summary>The first descendant with this index.</summary>
        public SerializableControl GetDetachedByIndex(int index)
        {
            foreach (var child in Detached.Where(c => c))
            {
                if (child.Index == index) return child;
                var found = child.GetDetachedByIndex(index);
                if (found) return found;
            }
            return null;
        }

        /// <summary>The direct child at this position.</summary>
        public SerializableControl GetDetached(int index)
        {
            var children = Detached.Where(c => c).ToList();
            return index >= 0 && index < children.Count ? children[index] : null;
        }
    }

    public class ClickableControl : SerializableControl
    {
        public IScriptValue OnClick { get; set; }
        public IScriptValue OnEnter { get; set; }
        public IScriptValue OnLeave { get; set; }
        public bool IsFreezed { get; set; }
        public bool IsNavDisabled { get; set; }

        public void SendClick() { if (OnClick != null) _controller.SendEvent(OnClick, new ScriptDictionary()); }
        public void SendEnter() { if (OnEnter != null) _controller.SendEvent(OnEnter, new ScriptDictionary()); }
        public void SendLeave() { if (OnLeave != null) _controller.SendEvent(OnLeave, new ScriptDictionary()); }
    }

    public class SpriteControl : ClickableControl
    {
        public string _file { get; set; } = "";
        /// <summary>The frame of the sprite sheet that shows, and whether the sheet plays as an animation.</summary>
        public int _frame { get; set; }
        public bool _playing { get; set; }
    }

    public class ButtonControl : ClickableControl
    {
        /// <summary>The button's state image (0 normal; the game uses 2 and 3 for selected and locked states).</summary>
        public int Value { get; set; }
    }

    public class CheckBoxControl : ClickableControl
    {
        public bool Value { get; set; }
        public IScriptValue _onchanged { get; set; }
    }

    public class SliderControl : SerializableControl
    {
        private int _value;
        public int Minimum { get; set; }
        public int Maximum { get; set; } = 100;

        /// <summary>Clamped to the range; a change sends _onchanged.</summary>
        public int Value
        {
            get => _value;
            set
            {
                int clamped = System.Math.Max(Minimum, System.Math.Min(Maximum, value));
                if (clamped == _value) return;
                _value = clamped;
                if (_onchanged != null) _controller.SendEvent(_onchanged, new ScriptDictionary());
            }
        }
        public IScriptValue _onchanged { get; set; }
    }

    public class InputBoxControl : SerializableControl
    {
        public string _text { get; set; } = "";
    }

    public class PrefabControl : SerializableControl
    {
        public string _file { get; set; } = "";
    }

    public class TextSpriteControl : SerializableControl
    {
        public string _text { get; set; } = "";
    }

    public class TextSpriteExControl : TextSpriteControl
    {
        public TextEx _innertxt { get; set; }

        /// <summary>Lays the control's text out into its inner text.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyText()
        {
            if (!_innertxt) _innertxt = gameObject.AddComponent<TextEx>();
            _innertxt._text = _text;
        }
    }

    public class TextWindowControl : SerializableControl
    {
        public string _text { get; set; } = "";
    }

    public class TextWindowExControl : SerializableControl
    {
        public string _text { get; set; } = "";
        public TextEx _innertxt { get; set; }
    }

    public class HistoryLayerControl : SerializableControl
    {
        public Il2CppSystem.Collections.Generic.List<LineSprite> _sprites { get; } = new();

        /// <summary>
        /// Draws the history from this row on, one row into each line sprite. Rows run oldest first, while
        /// history line 0 is the latest, so row r shows line Count - 1 - r.
        /// </summary>
        public void DrawHistory(int line)
        {
            var history = _controller.GetHistory();
            for (int i = 0; i < _sprites.Count; i++)
            {
                var text = _sprites[i].sprite?.TryCast<TextSpriteControl>();
                if (text == null) continue;
                text._text = line + i < history.Count ? history.GetDataAtLine(history.Count - 1 - line - i).GetContent() : "";
                text.TryCast<TextSpriteExControl>()?.ApplyText();
            }
        }

        public class LineSprite : Il2CppSystem.Object
        {
            public SerializableControl sprite { get; set; }
        }
    }

    /// <summary>The engine's rich text: _text holds the markup, GetSubText the plain characters.</summary>
    public class TextEx : UnityEngine.MonoBehaviour
    {
        public string _text { get; set; } = "";
        private string Plain => Regex.Replace(_text ?? "", "<[^>]*>", "");
        public int Count => Plain.Length;
        public string GetSubText(int start, int end)
        {
            var plain = Plain;
            start = System.Math.Max(0, System.Math.Min(start, plain.Length));
            end = System.Math.Max(start, System.Math.Min(end, plain.Length));
            return plain.Substring(start, end - start);
        }
    }
}

namespace Il2CppNVLMaker.Components
{
    public static class Components_NamespaceAnchor { }
}
