// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUILayoutUtility, GUILayoutOption, GUIStyle,
// GUIStyleState, GUIContent, GUISkin, RectOffset, Event, EventType, TextAnchor, FontStyle, TextClipping).
// Nothing is rendered. Each frame runs the OnGUI passes Layout, a mouse pass (only when a click is
// pending), a MouseDrag pass (only when a drag is pending: the first window calling GUI.DragWindow
// moves by it) and Repaint; the Repaint pass records the text of every label, button, toggle, field and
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
        internal static Vector2? pendingDrag, dragThisPass;
        internal static Vector2 dragged;    // what GUI.DragWindow moved the window being drawn by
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
            dragThisPass = pendingDrag;
            pendingDrag = null;
            if (dragThisPass != null) Pass(all, EventType.MouseDrag);
            dragThisPass = null;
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
        MouseUp = 1, MouseDrag = 3, Repaint = 7, Layout = 8, Ignore = 11, Used = 12
    }

    public sealed class Event
    {
        /// <summary>
        /// Outside OnGUI this stub leaves an event of type Ignore in place, whereas Unity's
        /// Event.current is null there.
        /// </summary>
        public static Event current { get; set; } = new Event { type = EventType.Ignore };

        public EventType type { get; set; }

        public void Use() => type = EventType.Used;
    }

    /// <summary>
    /// Only three anchors exist here, numbered from 0. In Unity, MiddleLeft is 3 and the Upper and
    /// Lower anchors exist too, so a cast from an int picks a different anchor in this stub.
    /// </summary>
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }

    public enum FontStyle { Normal, Bold }

    /// <summary>
    /// Unity's TextClipping also has Overflow as 0, with Clip as 1, while here Clip is 0.
    /// </summary>
    public enum TextClipping { Clip }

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
            // Only normal, hover and onNormal are copied, because this stub has no active, focused
            // or other on-states, which Unity's GUIStyle carries and copies as well.
            normal = other.normal.Copy(); hover = other.hover.Copy();
            onNormal = other.onNormal.Copy();
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping;
        }

        public static GUIStyle none => new GUIStyle { name = "none" };

        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState onNormal { get; set; } = new GUIStyleState();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }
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

        public override string ToString() => "GUIStyle '" + name + "'";
    }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }

        public static GUIContent none => new GUIContent("");

        public string text { get; set; } = "";
    }

    public sealed class GUISkin : ScriptableObject
    {
        public GUIStyle box { get; set; } = new GUIStyle { name = "box" };
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", normal = new GUIStyleState { textColor = new Color(0.9f, 0.9f, 0.9f) } };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 4, 4) };
        public GUIStyle window { get; set; } = new GUIStyle { name = "window" };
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
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        internal static void ResetState()
        {
            enabled = true;
            changed = false;
            color = contentColor = Color.white;
            matrix = Matrix4x4.identity;
        }

        /// <summary>
        /// The style and x are ignored, and y is taken exactly as passed. Neither GUI.matrix nor an
        /// enclosing window's position shifts it, unlike Unity, where both move the drawn rect.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => IMGUI.Record(text, position.y);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => IMGUI.Record(content?.text, position.y);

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

        internal static bool LayoutToggle(bool value, string text)
        {
            IMGUI.Record((value ? "[x] " : "[ ] ") + text);
            return IMGUI.Clicked(text) ? !value : value;
        }

        internal static string LayoutTextField(string text)
        {
            IMGUI.Record("[" + text + "]");
            return text;
        }

        public static void DrawTexture(Rect position, Texture image) { }

        public static void DragWindow() => DragWindow(default);
        public static void DragWindow(Rect position)
        {
            if (IMGUI.dragThisPass is Vector2 d) IMGUI.dragged = d;
            IMGUI.dragThisPass = null;
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Width and Height options are created, but none of the layout calls in this stub read
        /// them. Controls therefore take no size from them, unlike in Unity's layout.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => IMGUI.Record(text);

        public static bool Button(string text, params GUILayoutOption[] options) => Button(new GUIContent(text), GUI.skin.button, options);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Button(new GUIContent(text), style, options);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
            => GUI.LayoutButton(content);

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => GUI.LayoutToggle(value, text);

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
        {
            if (text != null && maxLength > 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            return GUI.LayoutTextField(text);
        }

        // Nobody drags it; the value shown is kept within the slider's ends.
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) =>
            Mathf.Clamp(value, Math.Min(leftValue, rightValue), Math.Max(leftValue, rightValue));

        /// <summary>
        /// Space always adds to the vertical cursor, even inside a horizontal group, where Unity
        /// adds horizontal space instead.
        /// </summary>
        public static void Space(float pixels) => IMGUI.layoutY += pixels;
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) => IMGUI.BeginHorizontal();
        public static void EndHorizontal() => IMGUI.EndHorizontal();

        /// <summary>
        /// The position comes back unchanged and nothing is clipped, so every control inside is
        /// recorded. Unity's scroll view shows only what fits its rect and moves with the user's
        /// scrolling.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }

        // The window function runs at once; its title is recorded first. A zero size is given a nominal
        // one. It is moved by a GUI.DragWindow drag.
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
            IMGUI.dragged = default;
            try { func(id); }
            finally { GUI.matrix = m; }
            float used = IMGUI.layoutY;
            IMGUI.layoutY = y;
            screenRect.position += IMGUI.dragged;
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
    }
}
