// Stand-in for the game engine's script values, event descriptors and expression evaluation (Il2CppNVLMaker).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Il2CppNVLMaker
{
    public class IScriptValue : Il2CppSystem.Object
    {
        public virtual string AsString() => "";
        public virtual bool TestNull() => false;
        public virtual bool AsBool() => true;
        public virtual ScriptValueType GetValueType() => ScriptValueType.Value;
    }

    public enum ScriptValueType
    {
        Int,
        Number,
        String,
        Value,
    }

    /// <summary>A plain value: a whole number, a number, a string, or null.</summary>
    public class ScriptData : IScriptValue
    {
        internal readonly object Data;
        internal ScriptData(object data) { Data = data; }

        public static ScriptData True { get; } = new(1L);
        public static ScriptData False { get; } = new(0L);
        public static ScriptData Null { get; } = new(null);
        public static ScriptData Create(string value) => new ScriptDataString(value);
        public static ScriptData Create(int value) => new((long)value);
        public static ScriptData Create(double value) => new(value);

        public override string AsString() => Data switch
        {
            null => "",
            double d => d.ToString(CultureInfo.InvariantCulture),
            long l => l.ToString(CultureInfo.InvariantCulture),
            _ => Data.ToString(),
        };
        public override bool TestNull() => Data == null;
        public override bool AsBool() => Data switch
        {
            null => false,
            long l => l != 0,
            double d => d != 0,
            string s => s.Length != 0 && s != "0",
            _ => true,
        };
        public override ScriptValueType GetValueType() => Data switch
        {
            long => ScriptValueType.Int,
            double => ScriptValueType.Number,
            string => ScriptValueType.String,
            _ => ScriptValueType.Value,
        };
    }

    public class ScriptDataString : ScriptData
    {
        internal ScriptDataString(string value) : base(value ?? "") { }
    }

    public class ScriptArray : IScriptValue
    {
        private readonly Il2CppSystem.Collections.Generic.List<IScriptValue> _items = new();
        public ScriptArray() { }
        public int Count => _items.Count;
        public IScriptValue this[int index] => _items[index];
        public void Add(IScriptValue value) => _items.Add(value);
        public Il2CppSystem.Collections.Generic.List<IScriptValue>.Enumerator GetEnumerator() => _items.GetEnumerator();
        public override string AsString() => "[" + string.Join(",", Enumerable.Range(0, Count).Select(i => _items[i].AsString())) + "]";
    }

    public class ScriptDictionary : IScriptValue
    {
        private readonly Il2CppSystem.Collections.Generic.Dictionary<string, IScriptValue> _items = new();
        public ScriptDictionary() { }

        /// <summary>A missing key reads as the null value.</summary>
        public IScriptValue this[string key]
        {
            get => _items.TryGetValue(key, out var value) ? value : ScriptData.Null;
            set => _items[key] = value;
        }
        public bool ContainsKey(string key) => _items.ContainsKey(key);
        public bool GetBool(string key, bool defaultValue) => _items.TryGetValue(key, out var value) ? value.AsBool() : defaultValue;
        public string GetString(string key, string defaultValue) => _items.TryGetValue(key, out var value) ? value.AsString() : defaultValue;
        public IScriptValue Clone()
        {
            var copy = new ScriptDictionary();
            foreach (var pair in _items.Items) copy[pair.Key] = pair.Value;
            return copy;
        }
        public Il2CppSystem.Collections.Generic.Dictionary<string, IScriptValue>.Enumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>An event descriptor: the script label it runs, its file, its type and expression.</summary>
    public class Event : Il2CppSystem.Object
    {
        public Event(string name, ScriptDictionary args)
        {
            this.name = name;
            file = args?.GetString("file", "") ?? "";
            label = args?.GetString("label", "") ?? "";
            type = args?.GetString("type", "") ?? "";
            exp = args?.GetString("exp", "") ?? "";
            enable = args?.GetBool("enable", true) ?? false;
        }
        public string name { get; }
        public string file { get; }
        public string label { get; }
        public string type { get; }
        public string exp { get; }
        public bool enable { get; }
    }

    public static class EventExtensions
    {
        private static readonly string[] Fields = { "label", "file", "type", "exp", "args", "enable", "target" };

        /// <summary>Turns the positional array [label, file, type, exp, args, enable, target] into a descriptor.</summary>
        public static ScriptDictionary CreateEventArgs(ScriptArray array)
        {
            var descriptor = new ScriptDictionary();
            for (int i = 0; i < Fields.Length && i < array.Count; i++) descriptor[Fields[i]] = array[i];
            return descriptor;
        }
    }

    /// <summary>Evaluates the engine's script expressions: literals, variables, calls, members, arrays, + - * / and (int) casts.</summary>
    internal sealed class ScriptExpression
    {
        private readonly string _text;
        private readonly Controller _controller;
        private readonly ScriptDictionary _param;
        private int _at;

        private ScriptExpression(string text, Controller controller, ScriptDictionary param)
        {
            _text = text; _controller = controller; _param = param;
        }

        internal static IScriptValue Evaluate(string text, Controller controller, ScriptDictionary param)
        {
            var parser = new ScriptExpression(text, controller, param);
            var value = parser.Sum();
            parser.Skip();
            if (parser._at != text.Length) throw new FormatException("Unexpected '" + text[parser._at] + "' in " + text);
            return value;
        }

        private void Skip() { while (_at < _text.Length && char.IsWhiteSpace(_text[_at])) _at++; }
        private bool Take(string token)
        {
            Skip();
            if (string.CompareOrdinal(_text, _at, token, 0, token.Length) != 0) return false;
            _at += token.Length;
            return true;
        }
        private void Expect(string token) { if (!Take(token)) throw new FormatException("Expected '" + token + "' in " + _text); }

        private IScriptValue Sum()
        {
            var left = Product();
            while (true)
            {
                if (Take("+")) left = Add(left, Product());
                else if (Take("-")) left = Arithmetic(left, Product(), (a, b) => a - b);
                else return left;
            }
        }

        private IScriptValue Product()
        {
            var left = Unary();
            while (true)
            {
                if (Take("*")) left = Arithmetic(left, Unary(), (a, b) => a * b);
                else if (Take("/")) left = ScriptData.Create(Number(left) / Number(Unary()));
                else return left;
            }
        }

        private IScriptValue Unary()
        {
            if (Take("-")) return Arithmetic(ScriptData.Create(0), Unary(), (a, b) => a - b);
            if (Take("(int)")) return ScriptData.Create((int)Math.Truncate(Number(Unary())));
            var value = Primary();
            while (true)
            {
                if (Take(".")) value = value.TryCast<ScriptDictionary>()?[Name()] ?? ScriptData.Null;
                else if (Take("["))
                {
                    var key = Sum();
                    Expect("]");
                    var array = value.TryCast<ScriptArray>();
                    value = array != null ? array[(int)Number(key)] : value.TryCast<ScriptDictionary>()?[key.AsString()] ?? ScriptData.Null;
                }
                else return value;
            }
        }

        private IScriptValue Primary()
        {
            Skip();
            if (_at >= _text.Length) throw new FormatException("Unexpected end of " + _text);
            char c = _text[_at];
            if (c == '(') { _at++; var inner = Sum(); Expect(")"); return inner; }
            if (c == '[')
            {
                _at++;
                var array = new ScriptArray();
                if (!Take("]")) { do array.Add(Sum()); while (Take(",")); Expect("]"); }
                return array;
            }
            if (c == '\'' || c == '"')
            {
                int end = _text.IndexOf(c, _at + 1);
                if (end < 0) throw new FormatException("Unterminated string in " + _text);
                var literal = _text.Substring(_at + 1, end - _at - 1);
                _at = end + 1;
                return ScriptData.Create(literal);
            }
            if (char.IsDigit(c))
            {
                int start = _at;
                while (_at < _text.Length && (char.IsDigit(_text[_at]) || _text[_at] == '.')) _at++;
                var digits = _text.Substring(start, _at - start);
                return digits.Contains('.') ? ScriptData.Create(double.Parse(digits, CultureInfo.InvariantCulture)) : new ScriptData(long.Parse(digits, CultureInfo.InvariantCulture));
            }
            var name = Name();
            if (!Take("(")) return Variable(name);
            var args = new List<IScriptValue>();
            if (!Take(")")) { do args.Add(Sum()); while (Take(",")); Expect(")"); }
            return Call(name, args.ToArray());
        }

        private string Name()
        {
            Skip();
            int start = _at;
            while (_at < _text.Length && (char.IsLetterOrDigit(_text[_at]) || _text[_at] == '_')) _at++;
            if (start == _at) throw new FormatException("Expected a name in " + _text);
            return _text.Substring(start, _at - start);
        }

        /// <summary>The call's parameters first, then the game's global variables.</summary>
        private IScriptValue Variable(string name)
        {
            if (_param != null && _param.ContainsKey(name)) return _param[name];
            var global = _controller._executor._contexts.global.variables;
            return global.ContainsKey(name) ? global[name] : ScriptData.Null;
        }

        private IScriptValue Call(string name, IScriptValue[] args)
        {
            if (name == "eval") return Evaluate(args[0].AsString(), _controller, _param);
            if (name == "format")
                return ScriptData.Create(string.Format(CultureInfo.InvariantCulture, args[0].AsString(),
                    args.Skip(1).Select(a => a.TryCast<ScriptData>()?.Data ?? a.AsString()).ToArray()));
            if (!_controller.Functions.TryGetValue(name, out var function))
                throw new MissingMethodException("Unknown script function " + name);
            return function(args) ?? ScriptData.Null;
        }

        private static IScriptValue Add(IScriptValue a, IScriptValue b) =>
            a.GetValueType() == ScriptValueType.String || b.GetValueType() == ScriptValueType.String
                ? ScriptData.Create(a.AsString() + b.AsString())
                : Arithmetic(a, b, (x, y) => x + y);

        private static IScriptValue Arithmetic(IScriptValue a, IScriptValue b, Func<double, double, double> op)
        {
            double result = op(Number(a), Number(b));
            return a.GetValueType() == ScriptValueType.Int && b.GetValueType() == ScriptValueType.Int
                ? new ScriptData((long)result)
                : ScriptData.Create(result);
        }

        private static double Number(IScriptValue value) =>
            double.TryParse(value.AsString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : 0;
    }
}
