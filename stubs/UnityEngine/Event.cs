// Stand-in for Unity's UnityEngine.Event and EventType: the input event an OnGUI pass handles, its mouse in the current GUI space.
namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type;
        public KeyCode keyCode;
        public char character;
        public int button;
        public Vector2 delta;
        internal Vector2 screenMouse;
        public Vector2 mousePosition => GUI.ToLocal(screenMouse);
        public void Use() => type = EventType.Used;
    }
}
