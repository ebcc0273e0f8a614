// Part of the Unity engine stand-in: IMGUI (GUI, GUILayout, styles, Event) that records each control instead of drawing it.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine.StandIn
{
    public static partial class Gui
    {
        public struct Control
        {
            public string Kind;
            public string Text;
        }

        private static List<Control> _last = new List<Control>(), _frame = new List<Control>();
        private static string _click, _type, _clickNow, _typeNow;

        public static IReadOnlyList<Control> LastFrame => _last;

        public static void Click(string text) => _click = Strip(text);
        public static void Type(string text) => _type = text;
        public static string Print() => string.Join("\n", _last.Select(c => c.Kind + ": " + c.Text));

        internal static string Strip(string text) => Regex.Replace(text ?? "", "</?(color|b|i|size)(=[^>]*)?>", "");

        // A click or typed text is offered to the next frame's OnGUI passes only.
        internal static void BeginFrame()
        {
            _frame = new List<Control>();
            _clickNow = _click;
            _typeNow = _type;
            _click = _type = null;
        }

        internal static void EndFrame()
        {
            _last = _frame;
            _clickNow = _typeNow = null;
        }

        // Each OnGUI call starts from the default GUI state.
        internal static void BeginCall()
        {
            GUI.matrix = Matrix4x4.identity;
            GUI.color = GUI.backgroundColor = GUI.contentColor = Color.white;
            GUI.enabled = true;
        }

        internal static void Add(string kind, string text) => _frame.Add(new Control { Kind = kind, Text = Strip(text) });

        internal static bool Button(string kind, string text)
        {
            Add(kind, text);
            if (_clickNow == null || _clickNow != Strip(text)) return false;
            _clickNow = null;
            return true;
        }

        internal static string TextField(string text)
        {
            if (_typeNow != null)
            {
                text = _typeNow;
                _typeNow = null;
                GUI.changed = true;
            }
            Add("TextField", text);
            return text;
        }
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    // One pass per frame, seen as a Repaint; the mouse is never over anything.
    public sealed partial class Event
    {
        public static Event current { get; set; } = new Event();
        public EventType type { get; set; } = EventType.Repaint;
        public Vector2 mousePosition { get; set; } = new Vector2(-1f, -1f);
        public KeyCode keyCode { get; set; }
        public int button { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }

        public void Use() => type = EventType.Used;
    }

    public partial class GUIContent
    {
        /// <summary>
        /// Builds a new empty content on every read, where Unity hands back one shared static
        /// instance, so changes made to it are not kept here.
        /// </summary>
        public static GUIContent none => new GUIContent("");

        public GUIContent()
        {
        }

        public GUIContent(string text) => this.text = text;

        public GUIContent(string text, Texture image) : this(text) => this.image = image;

        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";
    }

    public partial class RectOffset
    {
        public RectOffset()
        {
        }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;

        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public partial class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public partial class GUIStyle
    {
        public GUIStyle()
        {
        }

        // A deep copy: changing the new style leaves the original (e.g. a skin style) alone.
        public GUIStyle(GUIStyle other)
        {
            name = other.name;
            normal = other.normal.Copy();
            hover = other.hover.Copy();
            active = other.active.Copy();
            focused = other.focused.Copy();
            onNormal = other.onNormal.Copy();
            border = other.border.Copy();
            margin = other.margin.Copy();
            padding = other.padding.Copy();
            font = other.font;
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            wordWrap = other.wordWrap;
            richText = other.richText;
            fixedWidth = other.fixedWidth;
            fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth;
            stretchHeight = other.stretchHeight;
        }

        /// <summary>
        /// Gives a fresh style on every read; Unity keeps one shared instance, so edits made to
        /// GUIStyle.none persist there but are lost here.
        /// </summary>
        public static GUIStyle none => new GUIStyle();

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; } = true;
        public bool stretchHeight { get; set; }

        public static implicit operator GUIStyle(string str) => GUI.skin.FindStyle(str) ?? new GUIStyle();
    }

    public partial class GUISkin : ScriptableObject
    {
        public Font font { get; set; }
        public GUIStyle box { get; set; } = Style("box", 4);
        public GUIStyle label { get; set; } = Style("label", 0);
        public GUIStyle button { get; set; } = Style("button", 4);
        public GUIStyle toggle { get; set; } = Style("toggle", 0);
        public GUIStyle textField { get; set; } = Style("textfield", 3);
        public GUIStyle textArea { get; set; } = Style("textarea", 3);
        public GUIStyle window { get; set; } = Style("window", 8);

        private static GUIStyle Style(string name, int pad) => new GUIStyle
        {
            name = name,
            normal = { textColor = new Color(0.9f, 0.9f, 0.9f) },
            padding = new RectOffset(pad, pad, pad, pad),
            margin = new RectOffset(4, 4, 4, 4)
        };

        public GUIStyle FindStyle(string styleName) => new[] { box, label, button, toggle, textField, textArea, window }.FirstOrDefault(s => s.name == styleName);
    }

    public sealed partial class GUILayoutOption
    {
        internal readonly string _kind;
        internal readonly object _value;

        internal GUILayoutOption(string kind, object value)
        {
            _kind = kind;
            _value = value;
        }
    }

    public partial class GUI
    {
        private static GUISkin _skin;

        public static GUISkin skin
        {
            get => _skin ?? (_skin = ScriptableObject.CreateInstance<GUISkin>());
            set => _skin = value;
        }

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }

        public static void Label(Rect position, string text) => StandIn.Gui.Add("Label", text);
        public static void Label(Rect position, string text, GUIStyle style) => StandIn.Gui.Add("Label", text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => StandIn.Gui.Add("Label", content?.text);
        public static void Box(Rect position, string text) => StandIn.Gui.Add("Box", text);
        public static void Box(Rect position, string text, GUIStyle style) => StandIn.Gui.Add("Box", text);
        /// <summary>
        /// Position and style are ignored. The result is true only when a click queued through
        /// StandIn.Gui.Click names this text once rich-text tags are stripped, and only for the
        /// first such button in the frame. Unity instead tests for a mouse click inside the
        /// position rect.
        /// </summary>
        public static bool Button(Rect position, string text) => StandIn.Gui.Button("Button", text);
        public static bool Button(Rect position, string text, GUIStyle style) => StandIn.Gui.Button("Button", text);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => StandIn.Gui.Button("Button", content?.text);
        /// <summary>
        /// Typed text replaces the whole field value at once and sets GUI.changed; Unity edits the
        /// value key by key at a caret inside the rect.
        /// </summary>
        public static string TextField(Rect position, string text) => StandIn.Gui.TextField(text);
        public static string TextField(Rect position, string text, GUIStyle style) => StandIn.Gui.TextField(text);
        /// <summary>
        /// Flips the value only when a queued click names this text, as Button does; Unity toggles
        /// on a mouse click inside the rect.
        /// </summary>
        public static bool Toggle(Rect position, bool value, string text) => StandIn.Gui.Button("Toggle", text) ? !value : value;
        /// <summary>
        /// Empty body: nothing is drawn or recorded, whereas Unity draws the texture scaled into
        /// the rect.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image)
        {
        }
    }

    public partial class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => StandIn.Gui.Add("Label", text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => StandIn.Gui.Add("Label", text);
        public static void Box(string text, params GUILayoutOption[] options) => StandIn.Gui.Add("Box", text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => StandIn.Gui.Add("Box", text);
        public static bool Button(string text, params GUILayoutOption[] options) => StandIn.Gui.Button("Button", text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => StandIn.Gui.Button("Button", text);
        public static string TextField(string text, params GUILayoutOption[] options) => StandIn.Gui.TextField(text);
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => StandIn.Gui.TextField(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => StandIn.Gui.Button("Toggle", text) ? !value : value;
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => StandIn.Gui.Button("Toggle", text) ? !value : value;

        // Layout groups only shape where controls would be drawn, so they record nothing.
        public static void Space(float pixels)
        {
        }

        public static void FlexibleSpace()
        {
        }

        public static void BeginArea(Rect screenRect)
        {
        }

        public static void BeginArea(Rect screenRect, GUIStyle style)
        {
        }

        public static void EndArea()
        {
        }

        public static void BeginHorizontal(params GUILayoutOption[] options)
        {
        }

        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndHorizontal()
        {
        }

        public static void BeginVertical(params GUILayoutOption[] options)
        {
        }

        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
        {
        }

        public static void EndVertical()
        {
        }

        /// <summary>
        /// Returns the position it was given, since nothing scrolls here; Unity returns the
        /// position as changed by the user's scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;

        public static void EndScrollView()
        {
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption("MaxWidth", maxWidth);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand);
    }

    public partial class GUILayoutUtility
    {
        // No layout is computed: the rect has the asked width (Width option or style), at the origin.
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            var w = options?.FirstOrDefault(o => o._kind == "Width")?._value as float? ?? style?.fixedWidth ?? 0f;
            return new Rect(0f, 0f, w, style != null && style.fixedHeight > 0f ? style.fixedHeight : 20f);
        }
    }
}
