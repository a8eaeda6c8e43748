// Stand-in for the Unity player: calls the game's [RuntimeInitializeOnLoadMethod] methods, runs frames on a fixed step and takes its commands from standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;

/// <summary>
/// Runs the game headless: it applies -screen-width and -screen-height, invokes the game assembly's
/// RuntimeInitializeOnLoadMethod methods, then reads one command per line from standard input. Each
/// command queues key, mouse or character events and advances frames of a fixed 1/30 s, where every
/// queued event gets its own Layout and OnGUI pass before the frame's closing Layout and Repaint.
/// </summary>
static class Player
{
    const float Step = 1f / 30f;
    static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
    static readonly List<(EventType type, KeyCode key, char ch)> events = new List<(EventType, KeyCode, char)>();
    static string typed = "";

    static void Main(string[] args)
    {
        for (int i = 0; i + 1 < args.Length; i++)
            if (args[i] == "-screen-width") GuiHost.SetScreen(int.Parse(args[i + 1]), Screen.height);
            else if (args[i] == "-screen-height") GuiHost.SetScreen(Screen.width, int.Parse(args[i + 1]));
        var boots = Assembly.Load("Assembly-CSharp").GetTypes()
            .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>())).Where(b => b.a != null)
            .OrderBy(b => b.a.loadType == RuntimeInitializeLoadType.AfterSceneLoad ? 1 : 0).ToList();
        foreach (var (m, _) in boots)
            try { m.Invoke(null, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        Frame();
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            int sp = line.IndexOf(' ');
            string cmd = sp < 0 ? line : line.Substring(0, sp), arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            switch (cmd)
            {
                case "wait": Run(float.Parse(arg, CultureInfo.InvariantCulture)); break;
                case "key": Press(Key(arg)); break;
                case "hold":
                    string[] p = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    KeyCode k = Key(p[0]);
                    if (k != KeyCode.None) { held.Add(k); events.Add((EventType.KeyDown, k, '\0')); }
                    Run(float.Parse(p[1], CultureInfo.InvariantCulture));
                    held.Remove(k);
                    Frame();
                    break;
                case "click":
                    if (!GuiHost.Find(arg, out Vector2 at)) { Console.WriteLine("click: nothing on screen shows \"" + arg + "\""); Frame(); break; }
                    if (!Click(at)) Console.WriteLine("click: no control took the click on \"" + arg + "\"");
                    break;
                case "slide":
                    string[] q = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (!GuiHost.Slider(int.Parse(q[0]), float.Parse(q[1], CultureInfo.InvariantCulture), out Vector2 on)) { Console.WriteLine("slide: no slider " + q[0] + " on screen"); Frame(); break; }
                    if (!Click(on)) Console.WriteLine("slide: no control took the press on slider " + q[0]);
                    break;
                case "type":
                    foreach (char c in arg) { events.Add((EventType.KeyDown, KeyCode.None, c)); typed = c.ToString(); Frame(); }
                    if (arg.Length == 0) Frame();
                    break;
                case "screen":
                    Console.WriteLine("--- screen");
                    foreach (string t in GuiHost.Texts) Console.WriteLine(t);
                    Console.WriteLine("---");
                    Frame();
                    break;
                case "quit": return;
                case "": break;
                default: Console.Error.WriteLine("player: unknown command: " + line); Frame(); break;
            }
        }
    }

    // A key by its KeyCode name, or a single character ("1", "y") by the key that types it.
    static KeyCode Key(string name)
    {
        if (name.Length == 1 && Enum.IsDefined(typeof(KeyCode), (int)char.ToLowerInvariant(name[0]))) return (KeyCode)char.ToLowerInvariant(name[0]);
        if (Enum.TryParse(name, true, out KeyCode k) && Enum.IsDefined(k)) return k;
        Console.Error.WriteLine("player: unknown key: " + name);
        return KeyCode.None;
    }

    // Down for one frame (Unity sends the key's event, then its character's), up the next; true when a GUI control used an event.
    // A press and release of the mouse at a point of the screen; true when a control took it.
    static bool Click(Vector2 at)
    {
        GuiHost.Mouse = at;
        events.Add((EventType.MouseDown, KeyCode.None, '\0'));
        events.Add((EventType.MouseUp, KeyCode.None, '\0'));
        return Press(KeyCode.Mouse0);
    }

    static bool Press(KeyCode k)
    {
        if (k == KeyCode.None) { Frame(); return false; }
        held.Add(k);
        if (k < KeyCode.Mouse0) events.Add((EventType.KeyDown, k, '\0'));
        if ((int)k >= 32 && (int)k < 127) { events.Add((EventType.KeyDown, KeyCode.None, (char)k)); typed = ((char)k).ToString(); }
        bool used = Frame();
        held.Remove(k);
        Frame();
        return used;
    }

    static void Run(float seconds)
    {
        for (int n = Math.Max(1, (int)Math.Round(seconds / Step)); n > 0; n--) Frame();
    }

    static bool Frame()
    {
        GuiHost.SetInput(held, typed);
        typed = "";
        Runtime.BeginFrame(Step);
        Runtime.Update();
        bool used = false;
        foreach (var (type, key, ch) in events) { Pass(EventType.Layout); used |= Pass(type, key, ch); }
        events.Clear();
        Pass(EventType.Layout);
        Pass(EventType.Repaint);
        Runtime.EndFrame();
        if (Runtime.QuitRequested) { Console.Out.Flush(); Environment.Exit(0); }
        Thread.Sleep(2);
        return used;
    }

    static bool Pass(EventType type, KeyCode key = KeyCode.None, char ch = '\0')
    {
        GuiHost.BeginPass(type, key, ch);
        Runtime.Send("OnGUI");
        return GuiHost.EndPass();
    }
}
