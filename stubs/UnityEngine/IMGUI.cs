// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUILayoutUtility, GUILayoutOption, GUIStyle,
// GUIStyleState, GUIContent, GUISkin, RectOffset, Event, EventType, TextAnchor, FontStyle, TextClipping).
// Nothing is rendered. Each frame runs the OnGUI passes Layout, a mouse pass (only when a click is
// pending) and Repaint; the Repaint pass records the text of every label, button, toggle, field, box and
// window (a horizontal group on one line). In the mouse pass the first enabled button or toggle whose
// text contains the pending click text is the one clicked; if the Layout pass just before saw an
// enabled control whose whole text is the click text, the first such control is clicked instead (so
// "click Timing" hits the Timing button, not an earlier card that mentions Timing).
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    internal static class IMGUI
    {
        internal static string pendingClick;
        internal static string screenText = "";
        static string clickThisPass;
        static string clickLooking;     // the pending click text while the Layout pass looks for a whole-text match
        static bool clickExact;         // a whole-text match was seen: only such a control is clicked
        static readonly StringBuilder text = new StringBuilder();
        static readonly List<string> line = new List<string>();
        static int horizontalDepth;
        static float? lineY;
        static string lastAbsText;
        static float lastAbsY;
        internal static float layoutY;
        static readonly Regex Tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.Compiled);

        internal static void RunPasses(List<MonoBehaviour> all)
        {
            string click = pendingClick;
            pendingClick = null;
            clickLooking = click;
            clickExact = false;
            Pass(all, EventType.Layout);
            clickLooking = null;
            if (click != null)
            {
                clickThisPass = click;
                Input.held.Add(KeyCode.Mouse0);
                Pass(all, EventType.MouseUp);
                Input.held.Remove(KeyCode.Mouse0);
                clickThisPass = null;
            }
            text.Clear();
            lastAbsText = null;
            Pass(all, EventType.Repaint);
            FlushLine();
            screenText = text.ToString();
        }

        static void Pass(List<MonoBehaviour> all, EventType type)
        {
            foreach (MonoBehaviour mb in all)
            {
                if (!EngineLoop.Runs(mb) || !mb.started) continue;
                Event.current = new Event { type = type };
                GUI.ResetState();
                horizontalDepth = 0;
                layoutY = 0;
                EngineLoop.Invoke(mb, mb.Messages.onGUI);
                FlushLine();
            }
            Event.current = new Event { type = EventType.Ignore };
        }

        internal static string Plain(string s) => s == null ? "" : Tags.Replace(s, "");

        // Records a control's text during Repaint. Layout controls in a horizontal group share a line;
        // absolutely placed controls (GUI.*) at the same height share a line too.
        internal static void Record(string s) => Record(s, null);

        internal static void Record(string s, float? y)
        {
            if (Event.current == null || Event.current.type != EventType.Repaint) return;
            s = Plain(s).Replace("\n", " ").Trim();
            if (s.Length == 0) return;
            if (y.HasValue)
            {
                // The same text drawn again a pixel or two off (a drop shadow) shows as one.
                if (s == lastAbsText && Math.Abs(y.Value - lastAbsY) < 3f) return;
                lastAbsText = s;
                lastAbsY = y.Value;
                float row = (float)Math.Round(y.Value);
                if (lineY != row) FlushLine();
                lineY = row;
                line.Add(s);
                return;
            }
            if (lineY.HasValue) FlushLine();
            if (horizontalDepth > 0) line.Add(s);
            else text.AppendLine(s);
        }

        internal static void BeginHorizontal()
        {
            if (lineY.HasValue) FlushLine();
            horizontalDepth++;
        }

        internal static void EndHorizontal()
        {
            if (horizontalDepth > 0) horizontalDepth--;
            if (horizontalDepth == 0) FlushLine();
        }

        static void FlushLine()
        {
            if (line.Count > 0 && Event.current != null && Event.current.type == EventType.Repaint)
                text.AppendLine(string.Join("  ", line));
            line.Clear();
            lineY = null;
        }

        // True once, for the first clickable control in the mouse pass whose text matches.
        internal static bool Clicked(string s)
        {
            if (clickLooking != null && s != null && Event.current != null && Event.current.type == EventType.Layout
                && GUI.enabled && string.Equals(Plain(s).Trim(), clickLooking.Trim(), StringComparison.OrdinalIgnoreCase))
                clickExact = true;
            if (clickThisPass == null || Event.current == null || Event.current.type != EventType.MouseUp || !GUI.enabled)
                return false;
            if (clickThisPass.Length == 0 || s == null) return false;
            if (clickExact)
            {
                if (!string.Equals(Plain(s).Trim(), clickThisPass.Trim(), StringComparison.OrdinalIgnoreCase)) return false;
            }
            else if (s.IndexOf(clickThisPass, StringComparison.OrdinalIgnoreCase) < 0
                && Plain(s).IndexOf(clickThisPass, StringComparison.OrdinalIgnoreCase) < 0) return false;
            clickThisPass = null;
            GUI.changed = true;
            Event.current.Use();
            return true;
        }
    }

    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12,
        ValidateCommand = 13, ExecuteCommand = 14, DragExited = 15, ContextClick = 16,
        MouseEnterWindow = 20, MouseLeaveWindow = 21
    }

    public sealed class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Ignore };

        public EventType type { get; set; }
        public EventType rawType => type;
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public bool shift { get; set; }
        public bool control { get; set; }
        public bool alt { get; set; }
        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.MouseMove;
        public bool isKey => type == EventType.KeyDown || type == EventType.KeyUp;

        public void Use() => type = EventType.Used;
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public enum TextClipping { Overflow, Clip }

    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = Color.black;

        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
        }

        public static GUIStyle none => new GUIStyle { name = "none" };

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public GUIStyleState onHover { get; set; } = new GUIStyleState();
        public GUIStyleState onActive { get; set; } = new GUIStyleState();
        public GUIStyleState onFocused { get; set; } = new GUIStyleState();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public RectOffset border { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public bool stretchWidth { get; set; }
        public bool stretchHeight { get; set; }
        public float lineHeight => (fontSize > 0 ? fontSize : 13) + 3;

        // No font here: a fixed-pitch estimate (half the font size per character, one line height per line).
        public Vector2 CalcSize(GUIContent content)
        {
            string s = richText ? IMGUI.Plain(content?.text) : content?.text ?? "";
            string[] lines = s.Split('\n');
            int longest = 0;
            foreach (string l in lines) longest = Math.Max(longest, l.Length);
            float size = fontSize > 0 ? fontSize : 13;
            return new Vector2(longest * size * 0.55f + padding.horizontal, lines.Length * lineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width) => CalcSize(content).y;

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public class GUIContent
    {
        public GUIContent() { }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
        public GUIContent(Texture image) { this.image = image; }
        public GUIContent(GUIContent src) { text = src.text; tooltip = src.tooltip; image = src.image; }

        public static GUIContent none => new GUIContent("");

        public string text { get; set; } = "";
        public string tooltip { get; set; } = "";
        public Texture image { get; set; }
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 4, 4) };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle textArea { get; set; } = new GUIStyle { name = "textarea" };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
        public GUIStyle horizontalSlider { get; set; } = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb { get; set; } = new GUIStyle { name = "horizontalsliderthumb" };
        public GUIStyle scrollView { get; set; } = new GUIStyle { name = "scrollview" };
    }

    public sealed class GUILayoutOption
    {
        internal readonly string kind;
        internal readonly float value;
        internal GUILayoutOption(string kind, float value) { this.kind = kind; this.value = value; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin defaultSkin;

        public static GUISkin skin
        {
            get { return defaultSkin ?? (defaultSkin = ScriptableObject.CreateInstance<GUISkin>()); }
            set { defaultSkin = value; }
        }

        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static string tooltip { get; set; } = "";

        internal static void ResetState()
        {
            enabled = true;
            changed = false;
            color = contentColor = backgroundColor = Color.white;
            matrix = Matrix4x4.identity;
        }

        public static void Label(Rect position, string text) => IMGUI.Record(text, position.y);
        public static void Label(Rect position, string text, GUIStyle style) => IMGUI.Record(text, position.y);
        public static void Label(Rect position, GUIContent content) => IMGUI.Record(content?.text, position.y);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => IMGUI.Record(content?.text, position.y);

        public static void Box(Rect position, string text) => IMGUI.Record(text, position.y);
        public static void Box(Rect position, string text, GUIStyle style) => IMGUI.Record(text, position.y);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => IMGUI.Record(content?.text, position.y);

        public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
        public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
        public static bool Button(Rect position, GUIContent content) => Button(position, content, skin.button);
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            IMGUI.Record(content?.text, position.y);
            return IMGUI.Clicked(content?.text);
        }

        internal static bool LayoutButton(GUIContent content)
        {
            IMGUI.Record(content?.text);
            return IMGUI.Clicked(content?.text);
        }

        public static bool Toggle(Rect position, bool value, string text) => Toggle(position, value, text, skin.toggle);
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            IMGUI.Record((value ? "[x] " : "[ ] ") + text, position.y);
            return IMGUI.Clicked(text) ? !value : value;
        }

        internal static bool LayoutToggle(bool value, string text)
        {
            IMGUI.Record((value ? "[x] " : "[ ] ") + text);
            return IMGUI.Clicked(text) ? !value : value;
        }

        public static string TextField(Rect position, string text)
        {
            IMGUI.Record("[" + text + "]", position.y);
            return text;
        }

        internal static string LayoutTextField(string text)
        {
            IMGUI.Record("[" + text + "]");
            return text;
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
            => GUILayout.Window(id, clientRect, func, text);

        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }

        public static void FocusControl(string name) { }
        public static void SetNextControlName(string name) { }
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption("MinWidth", minWidth);
        public static GUILayoutOption MaxWidth(float maxWidth) => new GUILayoutOption("MaxWidth", maxWidth);
        public static GUILayoutOption MinHeight(float minHeight) => new GUILayoutOption("MinHeight", minHeight);
        public static GUILayoutOption MaxHeight(float maxHeight) => new GUILayoutOption("MaxHeight", maxHeight);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand ? 1 : 0);

        public static void Label(string text, params GUILayoutOption[] options) => IMGUI.Record(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => IMGUI.Record(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => IMGUI.Record(content?.text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => IMGUI.Record(content?.text);
        public static void Label(Texture image, params GUILayoutOption[] options) { }

        public static void Box(string text, params GUILayoutOption[] options) => IMGUI.Record(text);
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) => IMGUI.Record(text);
        public static void Box(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => IMGUI.Record(content?.text);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Button(content, GUI.skin.button, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.LayoutButton(content);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.LayoutToggle(value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.LayoutToggle(value, text);

        public static string TextField(string text, params GUILayoutOption[] options) => GUI.LayoutTextField(text);
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            if (text != null && maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            return GUI.LayoutTextField(text);
        }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.LayoutTextField(text);

        // Nobody drags it; the value shown is kept within the slider's ends.
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            Mathf.Clamp(value, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));

        public static void Space(float pixels) => IMGUI.layoutY += pixels;
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) => IMGUI.BeginHorizontal();
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) => IMGUI.BeginHorizontal();
        public static void EndHorizontal() => IMGUI.EndHorizontal();
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }

        // The window function runs at once; its title is recorded first. A zero size is given a nominal one.
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
            => Window(id, screenRect, func, new GUIContent(text), GUI.skin.window, options);

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, params GUILayoutOption[] options)
            => Window(id, screenRect, func, content, GUI.skin.window, options);

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, GUIStyle style, params GUILayoutOption[] options)
            => Window(id, screenRect, func, new GUIContent(text), style, options);

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            IMGUI.Record(content?.text);
            float y = IMGUI.layoutY;
            IMGUI.layoutY = 0;
            Matrix4x4 m = GUI.matrix;
            try { func(id); }
            finally { GUI.matrix = m; }
            float used = IMGUI.layoutY;
            IMGUI.layoutY = y;
            if (screenRect.height <= 0) screenRect.height = Math.Max(20f, used);
            if (screenRect.width <= 0) screenRect.width = 100f;
            return screenRect;
        }
    }

    public static class GUILayoutUtility
    {
        // No layout engine: rects are stacked downwards.
        public static Rect GetRect(float width, float height)
        {
            var r = new Rect(0, IMGUI.layoutY, width, height);
            IMGUI.layoutY += height;
            return r;
        }

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) => GetRect(width, height);

        public static Rect GetLastRect() => new Rect(0, IMGUI.layoutY, 0, 0);
    }
}
