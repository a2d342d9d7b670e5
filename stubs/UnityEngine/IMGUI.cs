// Stand-in for Unity's immediate-mode GUI, which needs the engine to draw: here it records what a
// pass draws instead. Each pass keeps the text of every label, button and field in drawing order,
// one line per horizontal group with its cells joined by " | ". A button returns true once after
// the host clicked its text; a text field takes what the host typed as its text and keeps the
// focus under its control name until a click elsewhere.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseUp, Layout, Repaint }

    public enum TextAnchor { UpperLeft, MiddleLeft, MiddleCenter, MiddleRight }

    public enum FontStyle { Normal, Bold, Italic }

    public enum TextClipping { Overflow, Clip }

    public sealed class Event
    {
        public static Event current { get; } = new Event();

        public EventType type { get; set; }
    }

    public sealed class RectOffset
    {
        public int left, right, top, bottom;

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }
    }

    public sealed class GUIContent
    {
        public static readonly GUIContent none = new GUIContent("");

        public GUIContent(string text)
        {
            this.text = text;
        }

        public string text { get; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public static GUIStyle none { get; } = new GUIStyle();

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            clipping = other.clipping;
            padding = other.padding;
            margin = other.margin;
            border = other.border;
            normal = Copy(other.normal);
            hover = Copy(other.hover);
            active = Copy(other.active);
            focused = Copy(other.focused);
        }

        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset margin { get; set; } = new RectOffset(0, 0, 0, 0);
        public RectOffset border { get; set; } = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();

        // One line of text at the font size; nothing is measured.
        public float CalcHeight(GUIContent content, float width) => fontSize + padding.top + padding.bottom;

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
    }

    public sealed class GUISkin
    {
        public GUIStyle horizontalScrollbar { get; } = new GUIStyle();
        public GUIStyle verticalScrollbar { get; } = new GUIStyle();
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static readonly List<string> Lines = new List<string>();
        private static List<string> _cells;
        private static string _nextControlName;
        private static string _focused;
        private static string _clicked;
        private static string _typed;

        public static Matrix4x4 matrix { get; set; }

        public static GUISkin skin { get; } = new GUISkin();

        // The host's side: a pass begins, and what the last one drew is read back.
        public static void BeginPass(EventType type)
        {
            Event.current.type = type;
            Lines.Clear();
            _cells = null;
        }

        public static IReadOnlyList<string> Drawn => Lines;

        // Taken by the button with that text in the next input pass. A click lands outside the
        // text field, so the field loses the focus.
        public static void Click(string text)
        {
            _clicked = text;
            _focused = null;
        }

        // The text of the next text field drawn in an input pass, which then has the focus.
        public static void Type(string text) => _typed = text;

        /// <summary>
        /// The window function runs at once and the rect comes back as given, while Unity's
        /// GUI.Window returns the rect where the window now is after any dragging.
        /// </summary>
        public static Rect Window(int id, Rect rect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            func(id);
            return rect;
        }

        public static void Label(Rect rect, string text, GUIStyle style) => Record(text);

        public static void SetNextControlName(string name) => _nextControlName = name;

        public static string GetNameOfFocusedControl() => _focused ?? "";

        /// <summary>
        /// This does nothing here, while in Unity it lets the player drag the window by this rect.
        /// </summary>
        public static void DragWindow(Rect rect)
        {
        }

        internal static bool Button(string text)
        {
            Record(text);
            if (!IsInputPass || _clicked != text)
            {
                return false;
            }
            _clicked = null;
            return true;
        }

        internal static string TextField(string text, int maxLength)
        {
            string name = _nextControlName;
            _nextControlName = null;
            if (IsInputPass && _typed != null)
            {
                text = _typed.Length > maxLength ? _typed.Substring(0, maxLength) : _typed;
                _typed = null;
                _focused = name;
            }
            Record(text);
            return text;
        }

        internal static void BeginGroup() => _cells = new List<string>();

        internal static void EndGroup()
        {
            if (_cells.Count > 0)
            {
                Lines.Add(string.Join(" | ", _cells));
            }
            _cells = null;
        }

        internal static void Record(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                (_cells ?? Lines).Add(text);
            }
        }

        private static bool IsInputPass => Event.current.type != EventType.Layout && Event.current.type != EventType.Repaint;
    }

    public static class GUILayout
    {
        public static void BeginHorizontal() => GUI.BeginGroup();
        public static void EndHorizontal() => GUI.EndGroup();

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => GUI.Record(content.text);

        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Button(text);

        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options) => GUI.TextField(text, maxLength);

        /// <summary>
        /// The position comes back unchanged and nothing scrolls, unlike Unity, which returns the
        /// position after the user has scrolled.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical,
                                              GUIStyle horizontalScrollbar, GUIStyle verticalScrollbar) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void Space(float pixels)
        {
        }

        /// <summary>
        /// The sizes are ignored and each option is empty, so, unlike in Unity, no width or height
        /// reaches the layout.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// This is always an empty rect here, unlike Unity, which gives the rect of the last
        /// control laid out.
        /// </summary>
        public static Rect GetLastRect() => new Rect();
    }
}
