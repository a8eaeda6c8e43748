// Stand-in for Unity's player loop internals: the frame hooks the Player calls, object lifecycle, coroutines, destroy and clone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.StandIn
{
    public static class Runtime
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float at)> doomed = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static bool dirty;

        public static bool QuitRequested { get; internal set; }

        public static void BeginFrame(float dt) => Time.Advance(dt);

        public static void Update()
        {
            foreach (var mb in Behaviours.ToArray())
                if (!mb.started && mb.live)
                {
                    mb.started = true;
                    if (Call(mb, "Start") is IEnumerator e) StartCoroutine(mb, e);
                }
            Send("Update");
            foreach (var co in coroutines.ToArray())
            {
                if (co.done || co.steppedFrame == Time.frameCount || co.wait is WaitForEndOfFrame) continue;
                if (!co.owner.gameObject.activeInHierarchy || co.owner.destroyed) { co.done = true; continue; }
                bool ready = co.wait switch
                {
                    WaitForSeconds _ => Time.time >= co.resumeAt,
                    Coroutine c => c.done,
                    AsyncOperation op => op.isDone,
                    _ => true
                };
                if (ready) Step(co);
            }
            coroutines.RemoveAll(c => c.done);
            Send("LateUpdate");
        }

        public static void Send(string method)
        {
            foreach (var mb in Behaviours.ToArray())
                if (mb.live && mb.started && !mb.destroyed) Call(mb, method);
        }

        public static void EndFrame()
        {
            foreach (var co in coroutines.ToArray())
                if (!co.done && co.wait is WaitForEndOfFrame)
                {
                    if (co.owner.destroyed || !co.owner.gameObject.activeInHierarchy) co.done = true;
                    else Step(co);
                }
            // Pending Destroy calls take effect only here, after the end-of-frame coroutines above
            // have resumed. Unity carries out a delayed Destroy after the Update loop and before
            // rendering. So an owner destroyed this frame still resumes its WaitForEndOfFrame
            // coroutine here, unlike in Unity.
            var due = doomed.FindAll(d => d.at <= Time.time);
            doomed.RemoveAll(d => d.at <= Time.time);
            foreach (var d in due) if (!d.obj.destroyed) DestroyNow(d.obj);
            if (dirty)
            {
                dirty = false;
                Objects.RemoveAll(g => g.destroyed);
                Behaviours.RemoveAll(b => b.destroyed);
                coroutines.RemoveAll(c => c.done);
            }
        }

        static object Call(MonoBehaviour mb, string name)
        {
            var type = mb.GetType();
            if (!methods.TryGetValue((type, name), out var mi))
            {
                for (var t = type; mi == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = mi;
            }
            if (mi == null) return null;
            try { return mi.Invoke(mb, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        // Awake once the object is active, then OnEnable/OnDisable as enabled-and-active changes; deactivation stops coroutines.
        internal static void Refresh(GameObject root, Component only = null)
        {
            if (only != null) { Refresh((MonoBehaviour)only); return; }
            foreach (var c in root.comps.ToArray()) if (c is MonoBehaviour mb) Refresh(mb);
            foreach (var ch in root.transform.children.ToArray()) Refresh(ch.gameObject);
        }
        static void Refresh(MonoBehaviour mb)
        {
            if (mb.destroyed) return;
            if (!mb.awoken && mb.gameObject.activeInHierarchy) { mb.awoken = true; Call(mb, "Awake"); }
            bool act = mb.gameObject.activeInHierarchy && !mb.destroyed;
            bool should = act && mb.enabled;
            if (should && !mb.live) { mb.live = true; Call(mb, "OnEnable"); }
            else if (!should && mb.live) { mb.live = false; Call(mb, "OnDisable"); }
            if (!act) StopCoroutines(mb, null);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var co in coroutines)
                if (co.owner == (object)owner && (routine == null || co.stack.Contains(routine))) co.done = true;
        }

        static void Step(Coroutine co)
        {
            co.steppedFrame = Time.frameCount;
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (!more)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) co.done = true;
                    continue;
                }
                var y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                if (y is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
                return;
            }
        }

        internal static void MarkDestroy(Object o, float t) => doomed.Add((o, Time.time + t));

        internal static void DestroyNow(Object o)
        {
            dirty = true;
            if (o is GameObject g)
            {
                foreach (var ch in g.transform.children.ToArray()) DestroyNow(ch.gameObject);
                foreach (var c in g.comps.ToArray()) if (!(c is Transform)) DestroyNow(c);
                g.transform.parent?.children.Remove(g.transform);
                g.transform.destroyed = true;
                g.destroyed = true;
            }
            else if (o is Transform) Debug.LogError("Destroying the transform component is not permitted.");
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.live) { mb.live = false; Call(mb, "OnDisable"); }
                    if (mb.awoken) Call(mb, "OnDestroy");
                    StopCoroutines(mb, null);
                }
                c.gameObject.comps.Remove(c);
                c.destroyed = true;
            }
            else o.destroyed = true;
        }

        internal static Object Clone(Object original, Transform parent, bool placed, Vector3 pos, Quaternion rot)
        {
            var src = original is Component oc ? oc.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            var g = CloneTree(src, parent, map);
            g.name = src.name + "(Clone)";
            if (parent == null) { g.transform.localPosition = src.transform.position; g.transform.localRotation = src.transform.rotation; }
            if (placed) { g.transform.position = pos; g.transform.rotation = rot; }
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            g.active = src.active;
            Refresh(g);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { tag = src.tag };
            g.active = parent != null && map.ContainsKey(parent) && src.active;
            map[src] = g; map[src.transform] = g.transform;
            g.transform.SetParent(parent, false);
            g.transform.localPosition = src.transform.localPosition;
            g.transform.localRotation = src.transform.localRotation;
            g.transform.localScale = src.transform.localScale;
            foreach (var c in src.comps)
                if (!(c is Transform))
                {
                    var n = (Component)Activator.CreateInstance(c.GetType(), true);
                    n.gameObject = g; g.comps.Add(n);
                    if (n is MonoBehaviour mb) Behaviours.Add(mb);
                    map[c] = n;
                }
            foreach (var ch in src.transform.children) CloneTree(ch.gameObject, g.transform, map);
            return g;
        }

        // Unity's own components keep all their data; scripts copy public and [SerializeField] fields
        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            bool engine = from.GetType().Assembly == typeof(Object).Assembly;
            for (var t = from.GetType(); t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!engine && (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))) continue;
                    var v = f.GetValue(from);
                    if (v is Object o && map.TryGetValue(o, out var m)) v = m;
                    else if (v is Array a && !engine)
                    {
                        var copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var me)) copy.SetValue(me, i);
                        v = copy;
                    }
                    // Script fields other than arrays are copied by reference, so a List or a
                    // [Serializable] class field is shared between the original and the clone,
                    // whereas Unity's Instantiate gives the clone its own copy. Fields of types
                    // Unity does not serialize, such as a Dictionary, are copied here as well.
                    f.SetValue(to, v);
                }
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
        }
    }
}
