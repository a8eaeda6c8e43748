// Stand-in for Unity's immediate-mode GUI (GUI, GUIUtility, ScaleMode): nothing is drawn; a pass notes the texts it shows, and its controls answer the pass's mouse and key event as Unity's do.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public static class GUIUtility
    {
        public static int keyboardControl;
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            Vector3 p = pivot + GUI.origin;
            GUI.matrix = GUI.matrix * Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one) * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one);
        }
    }

    public static class GUI
    {
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static Color color = Color.white;
        public static bool enabled = true;
        public static int depth;
        static GUISkin skinNow;
        public static GUISkin skin { get => skinNow ??= new GUISkin(); set => skinNow = value; }

        // Pass state: group origin and clip (clip in screen space), control ids, the texts drawn.
        internal static Vector2 origin;
        static Rect clip;
        static readonly Stack<(Vector2, Rect)> groups = new Stack<(Vector2, Rect)>();
        static int ids, hot;
        static string nextName, wantFocus;
        static readonly Dictionary<string, int> names = new Dictionary<string, int>();
        static readonly List<int> fields = new List<int>();
        internal static readonly List<(string text, Rect rect, bool control)> drawn = new List<(string, Rect, bool)>();
        internal static readonly List<Rect> sliders = new List<Rect>();

        internal static void Begin()
        {
            matrix = Matrix4x4.identity; color = Color.white; enabled = true;
            origin = Vector2.zero; clip = new Rect(0, 0, Screen.width, Screen.height); groups.Clear();
            ids = 0; nextName = null; names.Clear(); fields.Clear(); drawn.Clear(); sliders.Clear();
            GUILayout.Reset();
        }

        internal static void End(EventType pass)
        {
            if (pass == EventType.Repaint && !fields.Contains(GUIUtility.keyboardControl)) GUIUtility.keyboardControl = 0;
            if (pass == EventType.MouseUp) hot = 0;
        }

        internal static Vector2 ToLocal(Vector2 screen) => (Vector2)matrix.inverse.MultiplyPoint3x4(screen) - origin;

        static Rect Cut(Rect a, Rect b)
        {
            float x = Mathf.Max(a.x, b.x), y = Mathf.Max(a.y, b.y);
            return new Rect(x, y, Mathf.Max(0f, Mathf.Min(a.xMax, b.xMax) - x), Mathf.Max(0f, Mathf.Min(a.yMax, b.yMax) - y));
        }

        // The visible part of r on the screen; the text is noted when something of it shows.
        static Rect Note(Rect r, string text, bool control)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x + origin.x, r.y + origin.y)), b = matrix.MultiplyPoint3x4(new Vector3(r.xMax + origin.x, r.yMax + origin.y));
            Rect s = Cut(new Rect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Abs(b.x - a.x), Mathf.Abs(b.y - a.y)), clip);
            if (!string.IsNullOrEmpty(text) && color.a > 0f && s.width > 0f && s.height > 0f) drawn.Add((text, s, control));
            return s;
        }

        static int Id()
        {
            int id = ++ids;
            if (nextName == null) return id;
            names[nextName] = id;
            if (nextName == wantFocus) { GUIUtility.keyboardControl = id; wantFocus = null; }
            nextName = null;
            return id;
        }

        // A button takes the mouse-down on it and fires on the mouse-up, as Unity's hot control does.
        static bool Press(Rect r, string text)
        {
            int id = Id();
            Rect s = Note(r, text, true);
            Event e = Event.current;
            if (e == null || !enabled) return false;
            bool over = s.Contains(e.screenMouse);
            if (e.type == EventType.MouseDown && over) { hot = id; e.Use(); }
            else if (e.type == EventType.MouseUp && hot == id) { hot = 0; e.Use(); return over; }
            return false;
        }

        public static void Label(Rect r, string text) => Note(r, text, false);
        public static void Label(Rect r, string text, GUIStyle style) => Note(r, style.Plain(new GUIContent(text)), false);
        public static void Label(Rect r, GUIContent content, GUIStyle style) => Note(r, style.Plain(content), false);
        public static void Box(Rect r, GUIContent content) => Note(r, content.text, false);
        /// <summary>
        /// The style is ignored, so the button is only hit-tested and its text noted, never drawn
        /// as Unity's styled button is.
        /// </summary>
        public static bool Button(Rect r, string text, GUIStyle style) => Press(r, text);
        public static bool Button(Rect r, GUIContent content, GUIStyle style) => Press(r, content.text);
        public static bool Toggle(Rect r, bool value, string text, GUIStyle style) => Press(r, text) ? !value : value;

        // A press on the track takes the value under the mouse, a drag while held follows it.
        public static float HorizontalSlider(Rect r, float value, float leftValue, float rightValue)
        {
            int id = Id();
            Rect s = Note(r, null, true);
            if (color.a > 0f && s.width > 0f && s.height > 0f) sliders.Add(s);
            Event e = Event.current;
            if (e != null && enabled && (e.type == EventType.MouseDown && s.Contains(e.screenMouse) || e.type == EventType.MouseDrag && hot == id))
            {
                hot = id;
                value = leftValue + (rightValue - leftValue) * (e.mousePosition.x - r.x) / r.width;
                e.Use();
            }
            else if (e != null && enabled && e.type == EventType.MouseUp && hot == id) { hot = 0; e.Use(); }
            return Mathf.Clamp(value, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
        }

        // Keys go to the focused field.
        public static string TextField(Rect r, string text, int maxLength, GUIStyle style)
        {
            int id = Id();
            text ??= "";
            fields.Add(id);
            Event e = Event.current;
            if (e != null && enabled && e.type == EventType.MouseDown && Note(r, null, true).Contains(e.screenMouse)) { GUIUtility.keyboardControl = id; e.Use(); }
            else if (e != null && enabled && e.type == EventType.KeyDown && GUIUtility.keyboardControl == id)
            {
                // Only Backspace at the end and printable characters appended at the end are
                // handled; Unity's field also keeps a cursor and selection and takes keys such as
                // Delete and the arrows, which do nothing here.
                if (e.keyCode == KeyCode.Backspace && text.Length > 0) { text = text.Substring(0, text.Length - 1); e.Use(); }
                else if (e.character >= ' ' && text.Length < maxLength) { text += e.character; e.Use(); }
            }
            Note(r, text, true);
            return text;
        }

        public static void SetNextControlName(string name) => nextName = name;

        public static void FocusControl(string name)
        {
            wantFocus = null;
            if (string.IsNullOrEmpty(name)) GUIUtility.keyboardControl = 0;
            else if (names.TryGetValue(name, out int id)) GUIUtility.keyboardControl = id;
            else wantFocus = name;
        }

        public static void BeginGroup(Rect r)
        {
            groups.Push((origin, clip));
            clip = Note(r, null, false);
            origin += r.position;
        }

        public static void EndGroup() => (origin, clip) = groups.Pop();

        /// <summary>
        /// The texture calls draw nothing and note no text, unlike Unity, which renders the image.
        /// </summary>
        public static void DrawTexture(Rect r, Texture image) { }
        public static void DrawTexture(Rect r, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture image, Rect texCoords) { }
    }
}
