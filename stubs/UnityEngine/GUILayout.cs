// Stand-in for Unity's GUILayout and GUILayoutOption: areas, rows and scroll views that place controls one after another, drawn through GUI.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GUILayoutOption { internal float width = -1f, height = -1f; }

    public static class GUILayout
    {
        const float Gap = 4f;
        class Frame { public Rect r; public bool row, group; public float at, across; public int id; }
        static readonly Stack<Frame> frames = new Stack<Frame>();
        static readonly Dictionary<int, float> contentHeight = new Dictionary<int, float>();
        static int scrollViews;

        internal static void Reset() { frames.Clear(); scrollViews = 0; frames.Push(new Frame { r = new Rect(0, 0, Screen.width, Screen.height) }); }

        // The next rect of the innermost frame: rows run left to right, columns top to bottom and stretch across.
        static Rect Next(float w, float h)
        {
            Frame f = frames.Peek();
            // In a column every control spans the frame's full width, so a Width option has no
            // effect there, while Unity honours it.
            Rect r = f.row ? new Rect(f.r.x + f.at, f.r.y, w, h) : new Rect(f.r.x, f.r.y + f.at, f.r.width, h);
            f.at += (f.row ? r.width : r.height) + Gap;
            f.across = Mathf.Max(f.across, f.row ? r.height : r.width);
            return r;
        }

        /// <summary>
        /// Controls are placed in one pass as each call comes in, whereas Unity measures everything
        /// in the Layout event and places it in the events that follow.
        /// </summary>
        static Rect Place(GUIContent c, GUIStyle style, GUILayoutOption[] options)
        {
            Vector2 size = style.CalcSize(c);
            float w = size.x, h = -1f;
            foreach (GUILayoutOption o in options) { if (o.width >= 0f) w = o.width; if (o.height >= 0f) h = o.height; }
            if (h < 0f) h = frames.Peek().row || !style.wordWrap ? size.y : style.CalcHeight(c, frames.Peek().r.width);
            return Next(w, h);
        }

        static void Push(Rect r, bool row, bool group)
        {
            if (group) GUI.BeginGroup(r);
            frames.Push(new Frame { r = group ? new Rect(0, 0, r.width, r.height) : r, row = row, group = group });
        }

        static Frame Pop()
        {
            Frame f = frames.Pop();
            if (f.group) GUI.EndGroup();
            return f;
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption { width = width };
        public static GUILayoutOption Height(float height) => new GUILayoutOption { height = height };

        public static void Label(string text, params GUILayoutOption[] options) => Label(text, GUI.skin.label, options);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Label(Place(new GUIContent(text), style, options), text, style);
        public static bool Button(string text, params GUILayoutOption[] options) => GUI.Button(Place(new GUIContent(text), GUI.skin.button, options), text, GUI.skin.button);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Toggle(value, text, GUI.skin.toggle, options);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => GUI.Toggle(Place(new GUIContent(text), style, options), value, text, style);

        public static void Space(float pixels) => frames.Peek().at += pixels;

        public static void BeginArea(Rect screenRect) => Push(screenRect, false, true);
        public static void EndArea() => Pop();

        public static void BeginHorizontal()
        {
            Frame f = frames.Peek();
            Push(f.row ? new Rect(f.r.x + f.at, f.r.y, 0f, f.r.height) : new Rect(f.r.x, f.r.y + f.at, f.r.width, 0f), true, false);
        }

        public static void EndHorizontal()
        {
            Frame f = Pop();
            Next(f.at - Gap, f.across);
        }

        // A scroll view takes the height asked for, else the rest of its frame; its content is shifted by the scroll position.
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            Frame f = frames.Peek();
            float h = f.r.height - f.at;
            foreach (GUILayoutOption o in options) if (o.height >= 0f) h = o.height;
            // as in Unity, past the layout pass the position stays within the content it laid out
            int id = scrollViews++;
            if (Event.current.type != EventType.Layout && contentHeight.TryGetValue(id, out float content)) scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, content - h));
            // No scrollbars are drawn and the view's width is never narrowed for them, unlike
            // Unity, which shows scrollbars when the content overflows.
            Push(Next(f.r.width, h), false, true);
            frames.Peek().r.position = -scrollPosition;
            frames.Peek().id = id;
            return scrollPosition;
        }

        public static void EndScrollView() { Frame f = Pop(); contentHeight[f.id] = f.at - Gap; }
    }
}
