// Stand-in for Unity's immediate-mode GUI (IMGUI). Nothing is drawn: labels and text fields keep their
// text and screen rect of the last Repaint (EngineLoop.Drawn), buttons and fields answer the queued input.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }
    public enum KeyCode { None = 0, Backspace = 8, Return = 13, Escape = 27, KeypadEnter = 271 }
    public enum FocusType { Keyboard = 1, Passive = 2 }

    public class Event
    {
        public static Event current { get; set; } = new Event { type = EventType.Layout };
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }
        public bool isMouse { get { return type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseDrag || type == EventType.MouseMove; } }
        public void Use() { type = EventType.Used; }
        /// <summary>
        /// In this stub, every control sees the event's own type. Unity may give Ignore here when
        /// another control holds hotControl.
        /// </summary>
        public EventType GetTypeForControl(int controlId) { return type; }
    }

    public class GUIContent
    {
        public string text = "";
        public static GUIContent none { get { return new GUIContent(); } }
    }

    public class GUIStyleState
    {
        public Color textColor;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public int fontSize;
        public bool wordWrap;
        public bool richText;
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState focused = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();
        public RectOffset padding = new RectOffset();

        private float CharWidth { get { return (fontSize > 0 ? fontSize : 13) * 0.5f; } }
        private float LineHeight { get { return (fontSize > 0 ? fontSize : 13) * 1.3f; } }

        // An estimate from the text's length and the font size.
        public Vector2 CalcSize(GUIContent content)
        {
            string[] lines = GUI.Plain(content.text).Split('\n');
            int longest = 0;
            foreach (string line in lines) longest = Math.Max(longest, line.Length);
            return new Vector2(longest * CharWidth + padding.horizontal, lines.Length * LineHeight + padding.vertical);
        }

        public float CalcHeight(GUIContent content, float width)
        {
            if (!wordWrap) return CalcSize(content).y;
            float avail = Math.Max(1f, width - padding.horizontal);
            int count = 0;
            foreach (string line in GUI.Plain(content.text).Split('\n'))
                count += Math.Max(1, (int)Math.Ceiling(line.Length * CharWidth / avail));
            return count * LineHeight + padding.vertical;
        }
    }

    public static class GUIUtility
    {
        internal static int s_nextId;
        public static int keyboardControl { get; set; }
        public static int hotControl { get; set; }

        public static int GetControlID(FocusType focus)
        {
            int id = ++s_nextId;
            if (GUI.s_nextName != null) { GUI.s_names[id] = GUI.s_nextName; GUI.s_nextName = null; }
            return id;
        }
    }

    public static class GUI
    {
        internal static string s_nextName;
        internal static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
        private static readonly Stack<Rect> s_groups = new Stack<Rect>();
        private static Vector2 s_offset;
        private static bool s_selectAll;
        private static readonly Regex RichText = new Regex("</?(b|i|color|size)(=[^>]*)?>");

        /// <summary>
        /// Stored but never read here: behaviours get OnGUI in the order they were added. In Unity,
        /// depth orders the OnGUI calls of different behaviours.
        /// </summary>
        public static int depth { get; set; }
        public static bool enabled { get; set; } = true;
        public static Color color { get; set; } = Color.white;

        internal static string Plain(string text) { return RichText.Replace(text ?? "", ""); }

        internal static void BeginPass()
        {
            GUIUtility.s_nextId = 0;
            s_names.Clear();
            s_groups.Clear();
            s_offset = new Vector2(0f, 0f);
            enabled = true;
            color = Color.white;
        }

        private static void Record(Rect rect, string text)
        {
            if (Event.current.type != EventType.Repaint || string.IsNullOrEmpty(text)) return;
            var screen = new Rect(rect.x + s_offset.x, rect.y + s_offset.y, rect.width, rect.height);
            foreach (Rect group in s_groups) // clipped by every group it is in
                if (screen.yMax <= group.y || screen.y >= group.yMax || screen.xMax <= group.x || screen.x >= group.xMax) return;
            EngineLoop.Drawn.Add(new KeyValuePair<Rect, string>(screen, Plain(text)));
        }

        public static void Label(Rect position, string text, GUIStyle style) { Record(position, text); }

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            GUIUtility.GetControlID(FocusType.Passive);
            Record(position, content.text);
            Event e = Event.current;
            // A MouseUp inside the rect is enough here, even with no MouseDown on the button.
            // Unity's button takes hotControl on MouseDown and returns true only on a MouseUp
            // while it still holds it.
            if (enabled && e.type == EventType.MouseUp && position.Contains(e.mousePosition)) { e.Use(); return true; }
            return false;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Keyboard);
            Event e = Event.current;
            if (enabled && e.type == EventType.MouseDown && position.Contains(e.mousePosition))
            {
                GUIUtility.keyboardControl = id;
                s_selectAll = true; // a click selects the whole text, so typing replaces it
                e.Use();
            }
            else if (enabled && e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                // There is no cursor in this stub, so Backspace always removes the last character
                // and typing always appends. Unity's field edits at its cursor.
                if (e.keyCode == KeyCode.Backspace) { text = s_selectAll || text.Length == 0 ? "" : text.Substring(0, text.Length - 1); s_selectAll = false; e.Use(); }
                else if (e.character != '\0' && !char.IsControl(e.character))
                {
                    if (s_selectAll) text = "";
                    s_selectAll = false;
                    if (text.Length < maxLength) text += e.character;
                    e.Use();
                }
            }
            Record(position, text);
            return text;
        }

        public static void SetNextControlName(string name) { s_nextName = name; }

        public static string GetNameOfFocusedControl()
        {
            return s_names.TryGetValue(GUIUtility.keyboardControl, out string name) ? name : "";
        }

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static void BeginGroup(Rect position)
        {
            s_offset = new Vector2(s_offset.x + position.x, s_offset.y + position.y);
            s_groups.Push(new Rect(s_offset.x, s_offset.y, position.width, position.height));
            Event.current.mousePosition = new Vector2(Event.current.mousePosition.x - position.x, Event.current.mousePosition.y - position.y);
        }

        public static void EndGroup()
        {
            Rect group = s_groups.Pop();
            s_offset = s_groups.Count > 0 ? new Vector2(s_groups.Peek().x, s_groups.Peek().y) : new Vector2(0f, 0f);
            Event.current.mousePosition = new Vector2(Event.current.mousePosition.x + group.x - s_offset.x, Event.current.mousePosition.y + group.y - s_offset.y);
        }
    }
}
