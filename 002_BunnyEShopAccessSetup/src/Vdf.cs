/*
 * Parses Steam's nested key/value text format into a tree of Vdf nodes. Parse hands the text to a
 * VdfParser, whose Read loop pulls key and value pairs from Token and recurses on each unquoted
 * opening brace. Malformed input raises InvalidDataException. Each node keeps its pairs in file
 * order, and String and Object look up a key without regard to case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BunnyEShopAccess.Setup
{
    internal sealed class Vdf
    {
        /// <summary>
        /// Duplicate keys are kept in file order, and each value is either a string or a nested
        /// Vdf.
        /// </summary>
        internal readonly List<KeyValuePair<string, object>> Values = new List<KeyValuePair<string, object>>();

        /// <summary>
        /// Only the first pair with a matching key counts. If that pair holds an object, String
        /// returns null even when a later pair with the same key holds a string; Object behaves the
        /// same way in reverse.
        /// </summary>
        internal string String(string key) => Values
            .Where(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Value as string)
            .FirstOrDefault();

        internal Vdf Object(string key) => Values
            .Where(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Value as Vdf)
            .FirstOrDefault();

        internal static Vdf Parse(string text)
        {
            return new VdfParser(text).Read(false, 0);
        }

        private sealed class VdfParser
        {
            private readonly string _text;
            private int _position;
            /// <summary>Whether the last token was quoted, so a quoted "{" or "}" is text, not a brace.</summary>
            private bool _quoted;

            internal VdfParser(string text) { _text = text; }

            /// <summary>
            /// Returns null at end of text. Whitespace, a byte-order mark and // comments up to the
            /// end of the line are skipped first. An unquoted brace is always a one-character token,
            /// and an unquoted token ends at whitespace or a brace.
            /// </summary>
            private string Token()
            {
                while (_position < _text.Length)
                {
                    if (char.IsWhiteSpace(_text[_position]) || _text[_position] == '\uFEFF')
                    {
                        _position++;
                        continue;
                    }
                    // Comments are recognised only between tokens, so // inside a quoted string
                    // stays as text.
                    if (_position + 1 < _text.Length && _text[_position] == '/' && _text[_position + 1] == '/')
                    {
                        while (_position < _text.Length && _text[_position] != '\n') _position++;
                        continue;
                    }
                    break;
                }
                if (_position == _text.Length) return null;
                char ch = _text[_position++];
                _quoted = ch == '"';
                if (ch == '{' || ch == '}') return ch.ToString();
                StringBuilder builder = new StringBuilder();
                if (ch == '"')
                {
                    while (_position < _text.Length)
                    {
                        char c = _text[_position++];
                        if (c == '"') return builder.ToString();
                        // A backslash is an escape only before another backslash or a quote. Other
                        // backslashes stay, so the quoted text C:\\Games yields C:\Games, while \n
                        // stays as two characters.
                        if (c == '\\' && _position < _text.Length && (_text[_position] == '\\' || _text[_position] == '"'))
                            c = _text[_position++];
                        builder.Append(c);
                    }
                    throw new InvalidDataException("Steam 配置的引号未闭合。");
                }
                builder.Append(ch);
                while (_position < _text.Length && !char.IsWhiteSpace(_text[_position]) && _text[_position] != '{' && _text[_position] != '}')
                    builder.Append(_text[_position++]);
                return builder.ToString();
            }

            internal Vdf Read(bool nested, int depth)
            {
                // The root is depth 0 and each nested object adds one, so an object nested 33
                // levels deep is rejected.
                if (depth > 32) throw new InvalidDataException("Steam 配置嵌套过深。");
                Vdf result = new Vdf();
                string key;
                while ((key = Token()) != null)
                {
                    if (key == "}" && !_quoted)
                    {
                        if (!nested) throw new InvalidDataException("Steam 配置括号不匹配。");
                        return result;
                    }
                    // Reading the value overwrites _quoted, so the key's quoting is saved first.
                    bool keyQuoted = _quoted;
                    string value = Token();
                    // This rejects an unquoted opening brace used as a key, a key with no value
                    // before the end of text, and an unquoted closing brace used as a value.
                    if (key == "{" && !keyQuoted || value == null || value == "}" && !_quoted) throw new InvalidDataException("Steam 配置格式无效。");
                    result.Values.Add(new KeyValuePair<string, object>(key, value == "{" && !_quoted ? (object)Read(true, depth + 1) : value));
                }
                // Reaching the end of text inside a nested object means a closing brace is
                // missing; at the top level, it ends the parse normally.
                if (nested) throw new InvalidDataException("Steam 配置括号未闭合。");
                return result;
            }
        }
    }
}
