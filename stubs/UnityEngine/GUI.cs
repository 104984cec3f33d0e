// Stand-in for Unity: immediate-mode GUI. Nothing is drawn; each OnGUI pass records, in order, the
// text of every label, box, button, toggle, choice and window title (rich-text tags stripped), and a
// click queued for a text is reported by the first enabled control with that text in the next pass.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseDrag, Repaint, Layout, Used }
    public enum TextAnchor { UpperLeft, UpperCenter }
    public enum FontStyle { Normal, Bold }
    public enum ScaleMode { StretchToFill, ScaleToFit }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public Vector2 mousePosition;
        public Vector2 delta;
        public void Use() => type = EventType.Used;
    }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public string text;
        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Only these five settings are copied; Unity's copy constructor copies every setting of
        /// the style.
        /// </summary>
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            richText = other.richText;
            fontSize = other.fontSize;
            wordWrap = other.wordWrap;
            fontStyle = other.fontStyle;
        }
        public TextAnchor alignment;
        public bool richText, wordWrap;
        public int fontSize = 13;
        public FontStyle fontStyle;

        /// <summary>Lines the text takes at this width (a character is half the font size wide), each font size plus 4 px.</summary>
        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = Mathf.Max(1, (int)(width / (fontSize * 0.5f)));
            int lines = GUI.Strip(content.text).Split('\n').Sum(l => wordWrap ? 1 + l.Length / perLine : 1);
            return lines * (fontSize + 4f);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public class GUILayoutOption
    {
        internal float width = 100f, height = 20f;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin { get; } = new GUISkin();
        public static Color color = Color.white, backgroundColor = Color.white;
        public static bool enabled = true;

        internal static List<string> s_shown = new List<string>(), s_pass = new List<string>();
        internal static string s_click;
        internal static Rect s_picture;
        internal static readonly Queue<Event> s_events = new Queue<Event>();
        private static float _y;
        private static Rect _last;

        internal static string Strip(string text) => Regex.Replace(text ?? "", "<[^<>]+>", "");

        internal static void BeginPass()
        {
            s_pass = new List<string>();
            Event.current = s_events.Count > 0 ? s_events.Dequeue() : new Event { type = EventType.Repaint };
            enabled = true;
            _y = 0f;
        }

        internal static void EndPass()
        {
            s_shown = s_pass;
            s_click = null;
            Event.current = null;
        }

        internal static void Show(string text)
        {
            text = Strip(text).Trim();
            if (text.Length > 0) s_pass.Add(text);
        }

        /// <summary>Records the control and reports the queued click if it is the first enabled control with that text.</summary>
        internal static bool Clicked(string text)
        {
            Show(text);
            if (!enabled || s_click == null || Strip(text).Trim() != s_click) return false;
            s_click = null;
            return true;
        }

        /// <summary>Stacks the controls one under the other.</summary>
        internal static Rect Next(float width, float height)
        {
            _last = new Rect(0f, _y, width, height);
            _y += height;
            return _last;
        }

        internal static Rect Next(GUILayoutOption[] options) =>
            Next(options.Select(o => o.width).DefaultIfEmpty(100f).Max(), options.Select(o => o.height).DefaultIfEmpty(20f).Max());

        internal static Rect Last => _last;

        public static void Box(Rect position, GUIContent content) => Show(content.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Show(content.text);
        public static void DrawTexture(Rect position, Texture image) { }

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode)
        {
            if (image is RenderTexture) s_picture = position;
        }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }
        /// <summary>
        /// Nothing happens here; in Unity, dragging inside this rect moves the window.
        /// </summary>
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption { width = width, height = 0f };
        /// <summary>
        /// Here MinWidth gives the same fixed width as Width; in Unity it sets only a lower bound
        /// and lets the control grow.
        /// </summary>
        public static GUILayoutOption MinWidth(float width) => Width(width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption { width = 0f, height = height };

        /// <summary>
        /// Unity returns the window's rect after layout and any drag; this stub always returns
        /// clientRect as it came in.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, GUI.WindowFunction func, string text)
        {
            GUI.Show(text);
            func(id);
            return clientRect;
        }

        public static void Label(string text, params GUILayoutOption[] options) { GUI.Show(text); GUI.Next(options); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Label(text, options);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Next(options);
            return GUI.Clicked(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Button(text, options) ? !value : value;

        public static int SelectionGrid(int selected, string[] texts, int xCount, params GUILayoutOption[] options)
        {
            GUI.Next(options);
            for (int i = 0; i < texts.Length; i++)
                if (GUI.Clicked(texts[i])) selected = i;
            return selected;
        }

        /// <summary>
        /// The value always comes back unchanged here, since no drag reaches the slider; Unity
        /// returns the value the user dragged to.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            GUI.Next(options);
            return value;
        }

        public static void Space(float pixels) => GUI.Next(0f, pixels);
        public static void FlexibleSpace() { }
        /// <summary>
        /// Horizontal and vertical groups have no effect here, so controls inside a horizontal
        /// group still stack one under the other through Next; Unity lays them side by side.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        /// <summary>
        /// The scroll position always comes back unchanged here; Unity returns the position after
        /// the user scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => GUI.Next(width, height);
        public static Rect GetLastRect() => GUI.Last;
    }
}
