// Stand-in for the Unity player's hold on input and IMGUI: the player sets each frame's keys and mouse, runs the OnGUI passes and reads what the last Repaint drew.
using System;
using System.Collections.Generic;

namespace UnityEngine.StandIn
{
    public static class GuiHost
    {
        static EventType pass;
        static List<(string text, Rect rect, bool control)> shown = new List<(string, Rect, bool)>();
        static List<Rect> sliders = new List<Rect>();

        public static void SetScreen(int width, int height) { Screen.width = width; Screen.height = height; }

        // The keys held this frame, mouse buttons as Mouse0...; GetKeyDown and GetKeyUp are the change since the last frame.
        public static void SetInput(ICollection<KeyCode> held, string typed)
        {
            Input.down = new HashSet<KeyCode>(held);
            Input.down.ExceptWith(Input.held);
            Input.up = new HashSet<KeyCode>(Input.held);
            Input.up.ExceptWith(held);
            Input.held = new HashSet<KeyCode>(held);
            Input.inputString = typed;
        }

        // Mouse position in screen pixels, top left origin (GUI's convention).
        public static Vector2 Mouse { get => Input.mouse; set => Input.mouse = value; }

        public static void BeginPass(EventType type, KeyCode key = KeyCode.None, char character = '\0')
        {
            pass = type;
            GUI.Begin();
            Event.current = new Event { type = type, keyCode = key, character = character, screenMouse = Input.mouse };
        }

        // Ends the pass; true when something used its event.
        public static bool EndPass()
        {
            bool used = Event.current.type == EventType.Used;
            Event.current = null;
            GUI.End(pass);
            if (pass == EventType.Repaint) { shown = new List<(string, Rect, bool)>(GUI.drawn); sliders = new List<Rect>(GUI.sliders); }
            return used;
        }

        public static IEnumerable<string> Texts { get { foreach (var d in shown) yield return d.text; } }

        // Where to click for TEXT on the last Repaint: the first control that shows it, else the first text that does.
        public static bool Find(string text, out Vector2 at)
        {
            foreach (bool control in new[] { true, false })
                foreach (var d in shown)
                    if (d.control == control && d.text.Contains(text, StringComparison.Ordinal)) { at = d.rect.center; return true; }
            at = default;
            return false;
        }

        // Where to press FRACTION along the N-th slider (1-based) of the last Repaint, halfway down it.
        public static bool Slider(int n, float fraction, out Vector2 at)
        {
            at = default;
            if (n < 1 || n > sliders.Count) return false;
            Rect r = sliders[n - 1];
            at = new Vector2(r.x + fraction * r.width, r.center.y);
            return true;
        }
    }
}
