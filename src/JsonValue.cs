using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BRATAVIK.Idavoll
{
    /// <summary>
    /// A JSON document, read and written by the rule table, the reset history and the ledger.
    /// Indexers never return null: a missing member or position reads as absent, and every As*
    /// returns its fallback for an absent or wrongly typed value. Object members keep the order
    /// they were written in.
    /// </summary>
    public sealed class JsonValue
    {
        /// <summary>
        /// Absent marks a missing member or position, and Null an explicit null. Both print as
        /// null.
        /// </summary>
        private enum Kind { Absent, Null, Bool, Number, Text, Array, Object }

        /// <summary>
        /// One shared instance answers every absent read, so anything written into it would show up
        /// on all of them.
        /// </summary>
        private static readonly JsonValue Missing = new JsonValue(Kind.Absent);

        private readonly Kind _kind;
        private bool _bool;
        private double _number;
        private string _text;
        private readonly List<JsonValue> _items = new List<JsonValue>();
        private readonly List<KeyValuePair<string, JsonValue>> _members = new List<KeyValuePair<string, JsonValue>>();

        private JsonValue(Kind kind) { _kind = kind; }

        public static JsonValue NewObject() { return new JsonValue(Kind.Object); }
        public static JsonValue NewArray() { return new JsonValue(Kind.Array); }
        /// <summary>
        /// Null text becomes an explicit JSON null rather than a string.
        /// </summary>
        public static JsonValue String(string text) { return text == null ? new JsonValue(Kind.Null) : new JsonValue(Kind.Text) { _text = text }; }
        private static JsonValue Number(double n) { return new JsonValue(Kind.Number) { _number = n }; }
        private static JsonValue Bool(bool b) { return new JsonValue(Kind.Bool) { _bool = b }; }

        public JsonValue Set(string key, string value) { return Set(key, String(value)); }
        public JsonValue Set(string key, double value) { return Set(key, Number(value)); }
        public JsonValue Set(string key, bool value) { return Set(key, Bool(value)); }

        /// <summary>Adds or replaces a member and returns this object, for chaining.</summary>
        public JsonValue Set(string key, JsonValue value)
        {
            // A null value is stored as an explicit JSON null, so the indexers never hand back
            // null.
            var member = new KeyValuePair<string, JsonValue>(key, value ?? new JsonValue(Kind.Null));
            // A repeated key replaces the value in place and keeps its first position; the search
            // is linear in the member count.
            int at = _members.FindIndex(m => m.Key == key);
            if (at >= 0) _members[at] = member; else _members.Add(member);
            return this;
        }

        public JsonValue Add(JsonValue value)
        {
            _items.Add(value ?? new JsonValue(Kind.Null));
            return this;
        }

        public JsonValue this[string key]
        {
            get
            {
                foreach (var m in _members) if (m.Key == key) return m.Value;
                return Missing;
            }
        }

        public JsonValue this[int index]
        {
            get { return index >= 0 && index < _items.Count ? _items[index] : Missing; }
        }

        /// <summary>
        /// A scalar has no items, so its count is 0.
        /// </summary>
        public int Count { get { return _kind == Kind.Object ? _members.Count : _items.Count; } }

        public IReadOnlyList<KeyValuePair<string, JsonValue>> Members { get { return _members; } }

        /// <summary>
        /// The cast truncates toward zero, so 2.9 reads as 2 and -2.9 as -2.
        /// </summary>
        public int AsInt(int fallback) { return _kind == Kind.Number && Math.Abs(_number) <= int.MaxValue ? (int)_number : fallback; }
        /// <summary>
        /// The 9.2e18 bound stays below long.MaxValue (about 9.22e18), so the cast cannot overflow.
        /// </summary>
        public long AsLong(long fallback) { return _kind == Kind.Number && Math.Abs(_number) < 9.2e18 ? (long)_number : fallback; }
        public double AsDouble(double fallback) { return _kind == Kind.Number ? _number : fallback; }
        public bool AsBool(bool fallback) { return _kind == Kind.Bool ? _bool : fallback; }
        public string AsString(string fallback) { return _kind == Kind.Text ? _text : fallback; }

        // ------------------------------------------------------------------ reading

        /// <summary>Throws JsonException on anything that is not one whole JSON value.</summary>
        public static JsonValue Parse(string text)
        {
            if (text == null) throw new JsonException("no text");
            int at = 0;
            JsonValue v = ReadValue(text, ref at);
            SkipSpace(text, ref at);
            // Text left after the value fails, so "1 2" is rejected rather than read as 1.
            if (at < text.Length) throw new JsonException("unexpected '" + text[at] + "' at position " + at);
            return v;
        }

        /// <summary>Null on text that will not parse.</summary>
        public static JsonValue TryParse(string text)
        {
            // Null text also lands here, since Parse throws JsonException for it.
            try { return Parse(text); }
            catch (JsonException) { return null; }
        }

        private static void SkipSpace(string s, ref int at)
        {
            while (at < s.Length && char.IsWhiteSpace(s[at])) at++;
        }

        private static JsonValue ReadValue(string s, ref int at)
        {
            SkipSpace(s, ref at);
            if (at >= s.Length) throw new JsonException("unexpected end of text");
            char c = s[at];
            if (c == '{') return ReadObject(s, ref at);
            if (c == '[') return ReadArray(s, ref at);
            if (c == '"') return String(ReadString(s, ref at));
            if (Literal(s, ref at, "true")) return Bool(true);
            if (Literal(s, ref at, "false")) return Bool(false);
            if (Literal(s, ref at, "null")) return new JsonValue(Kind.Null);

            int start = at;
            while (at < s.Length && "+-0123456789.eE".IndexOf(s[at]) >= 0) at++;
            double n;
            if (at == start || !double.TryParse(s.Substring(start, at - start), NumberStyles.Float, CultureInfo.InvariantCulture, out n))
                throw new JsonException("unexpected '" + c + "' at position " + start);
            return Number(n);
        }

        private static bool Literal(string s, ref int at, string word)
        {
            // Matches a prefix only. A letter that follows, as in "trueX", fails at the next
            // comma, bracket or end-of-text check.
            if (string.CompareOrdinal(s, at, word, 0, word.Length) != 0) return false;
            at += word.Length;
            return true;
        }

        private static void Expect(string s, ref int at, char c)
        {
            SkipSpace(s, ref at);
            if (at >= s.Length || s[at] != c) throw new JsonException("expected '" + c + "' at position " + at);
            at++;
        }

        private static JsonValue ReadObject(string s, ref int at)
        {
            JsonValue o = NewObject();
            at++;
            SkipSpace(s, ref at);
            if (at < s.Length && s[at] == '}') { at++; return o; }
            while (true)
            {
                SkipSpace(s, ref at);
                if (at >= s.Length || s[at] != '"') throw new JsonException("expected a member name at position " + at);
                string key = ReadString(s, ref at);
                Expect(s, ref at, ':');
                // With a duplicate member name the last value wins, held at the position of the
                // name's first appearance.
                o.Set(key, ReadValue(s, ref at));
                SkipSpace(s, ref at);
                if (at < s.Length && s[at] == ',') { at++; continue; }
                Expect(s, ref at, '}');
                return o;
            }
        }

        private static JsonValue ReadArray(string s, ref int at)
        {
            JsonValue a = NewArray();
            at++;
            SkipSpace(s, ref at);
            if (at < s.Length && s[at] == ']') { at++; return a; }
            while (true)
            {
                a.Add(ReadValue(s, ref at));
                SkipSpace(s, ref at);
                if (at < s.Length && s[at] == ',') { at++; continue; }
                Expect(s, ref at, ']');
                return a;
            }
        }

        private static string ReadString(string s, ref int at)
        {
            StringBuilder sb = new StringBuilder();
            at++;
            while (true)
            {
                if (at >= s.Length) throw new JsonException("unterminated string");
                char c = s[at++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (at >= s.Length) throw new JsonException("unterminated string");
                char e = s[at++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        int code;
                        // Four hex digits give one UTF-16 unit. A surrogate pair arrives as two
                        // escapes and rejoins in order.
                        if (at + 4 > s.Length || !int.TryParse(s.Substring(at, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                            throw new JsonException("bad \\u escape at position " + at);
                        sb.Append((char)code);
                        at += 4;
                        break;
                    // Covers \", \\ and \/, each of which stands for the character itself.
                    default: sb.Append(e); break;
                }
            }
        }

        // ------------------------------------------------------------------ writing

        /// <summary>Indented by two spaces; whole numbers print without a fraction.</summary>
        public string ToPrettyString()
        {
            StringBuilder sb = new StringBuilder();
            Write(sb, 0);
            return sb.ToString();
        }

        private void Write(StringBuilder sb, int depth)
        {
            // Children sit one level deeper, and the closing bracket takes the first 2*depth
            // spaces. At depth 1, items are indented 4 and the bracket 2.
            string pad = new string(' ', 2 * depth + 2);
            switch (_kind)
            {
                case Kind.Bool: sb.Append(_bool ? "true" : "false"); break;
                case Kind.Number:
                    // Whole numbers below 9.2e18 print as a long, so 3.0 writes "3". Other numbers
                    // use the round-trip format, so 0.1 writes "0.1".
                    sb.Append(_number == Math.Floor(_number) && Math.Abs(_number) < 9.2e18
                        ? ((long)_number).ToString(CultureInfo.InvariantCulture)
                        : _number.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case Kind.Text: Quote(sb, _text); break;
                case Kind.Array:
                    if (_items.Count == 0) { sb.Append("[]"); break; }
                    sb.Append("[\n");
                    for (int i = 0; i < _items.Count; i++)
                    {
                        sb.Append(pad);
                        _items[i].Write(sb, depth + 1);
                        sb.Append(i + 1 < _items.Count ? ",\n" : "\n");
                    }
                    sb.Append(pad, 0, 2 * depth).Append(']');
                    break;
                case Kind.Object:
                    if (_members.Count == 0) { sb.Append("{}"); break; }
                    sb.Append("{\n");
                    for (int i = 0; i < _members.Count; i++)
                    {
                        sb.Append(pad);
                        Quote(sb, _members[i].Key);
                        sb.Append(": ");
                        _members[i].Value.Write(sb, depth + 1);
                        sb.Append(i + 1 < _members.Count ? ",\n" : "\n");
                    }
                    sb.Append(pad, 0, 2 * depth).Append('}');
                    break;
                default: sb.Append("null"); break;
            }
        }

        private static void Quote(StringBuilder sb, string text)
        {
            sb.Append('"');
            foreach (char c in text)
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c == '\n') sb.Append("\\n");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            sb.Append('"');
        }
    }
}
