// Stand-in for Unity's immediate-mode GUI (IMGUI). GUI records every control drawn in a frame
// (kind, text, style, enabled) and plays queued user input: a click on a button by its text, text
// typed into a field by its control name. Screen() prints what was drawn, one row per line.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyle
    {
        public static readonly GUIStyle none = new GUIStyle("none");
        public string name;
        public GUIStyle(string name) { this.name = name; }

        /// <summary>Sixteen pixels a line, a line every seven pixels of width.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = Math.Max(1, (int)(width / 7f)), lines = 0;
            foreach (string l in (content?.text ?? string.Empty).Split('\n')) lines += 1 + l.Length / perLine;
            return lines * 16f;
        }
    }

    public static class GUI
    {
        sealed class Control { public string Kind, Text, Style; public bool Enabled; public float X, Y; }

        static readonly List<Control> _drawn = new List<Control>();
        static readonly Stack<Vector2> _offsets = new Stack<Vector2>();
        static Vector2 _offset;
        static string _nextName, _focused;
        static int _unnamed, _seen;
        static string _clickText, _typeName, _typeText;
        static int _clickIndex;

        public static bool enabled = true;
        public static bool changed;

        /// <summary>Queues a click on the n-th button (from 1) that shows this text.</summary>
        public static void Click(string text, int n = 1) { _clickText = text; _clickIndex = n; }

        /// <summary>Queues typing: the field with this control name gets this text and the focus.</summary>
        public static void Type(string controlName, string text) { _typeName = controlName; _typeText = text; }

        /// <summary>Starts a frame: forgets what was drawn.</summary>
        public static void BeginFrame()
        {
            _drawn.Clear();
            _offsets.Clear();
            _offset = new Vector2(0f, 0f);
            _unnamed = 0;
            _seen = 0;
            enabled = true;
        }

        /// <summary>Input queued that no control took in the frame just drawn, then forgotten.</summary>
        public static string Unused()
        {
            string left = _clickText != null ? "no enabled button '" + _clickText + "' to click"
                : _typeName != null ? "no field named '" + _typeName + "'" : null;
            _clickText = _typeName = _typeText = null;
            return left;
        }

        public static void SetNextControlName(string name) { _nextName = name; }

        public static string GetNameOfFocusedControl() { return _focused ?? string.Empty; }

        public static void Label(Rect r, string text, GUIStyle style) { Record("label", r, text, style); }

        public static bool Button(Rect r, string text, GUIStyle style)
        {
            Record("button", r, text, style);
            if (_clickText == null || text != _clickText || ++_seen != _clickIndex || !enabled) return false;
            _clickText = null;
            _focused = null;
            changed = true;
            return true;
        }

        public static string TextField(Rect r, string text, GUIStyle style)
        {
            string name = _nextName ?? "field" + (++_unnamed);
            _nextName = null;
            if (_typeName == name && enabled)
            {
                text = _typeText;
                _focused = name;
                _typeName = _typeText = null;
                changed = true;
            }
            Record("field", r, name + ": " + text, style);
            return text;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scroll, Rect view, GUIStyle horizontal, GUIStyle vertical)
        {
            _offsets.Push(_offset);
            _offset = new Vector2(_offset.x + position.x - scroll.x, _offset.y + position.y - scroll.y);
            return scroll;
        }

        public static void EndScrollView() { _offset = _offsets.Count > 0 ? _offsets.Pop() : new Vector2(0f, 0f); }

        static void Record(string kind, Rect r, string text, GUIStyle style)
        {
            _drawn.Add(new Control { Kind = kind, Text = text ?? string.Empty, Style = style?.name, Enabled = enabled, X = r.x + _offset.x, Y = r.y + _offset.y });
        }

        /// <summary>What the last frame drew: controls that stand within ten pixels of each other's
        /// height share a row, left to right. Buttons print as [text] (* when drawn in an "On"
        /// style, "disabled" when GUI.enabled was off), fields as {name: text}.</summary>
        public static string Screen()
        {
            List<Control> all = new List<Control>(_drawn);
            all.Sort((a, b) => a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.X.CompareTo(b.X));
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < all.Count;)
            {
                List<Control> row = new List<Control>();
                float top = all[i].Y;
                while (i < all.Count && all[i].Y - top < 10f) row.Add(all[i++]);
                row.Sort((a, b) => a.X.CompareTo(b.X));
                List<string> cells = new List<string>();
                foreach (Control c in row)
                {
                    string on = c.Style != null && c.Style.EndsWith("On", StringComparison.Ordinal) ? "*" : string.Empty;
                    cells.Add(c.Kind == "button" ? "[" + c.Text + "]" + on + (c.Enabled ? string.Empty : " disabled")
                            : c.Kind == "field" ? "{" + c.Text + "}" : c.Text.TrimEnd());
                }
                sb.AppendLine(string.Join("  ", cells));
            }
            return sb.ToString();
        }
    }
}
