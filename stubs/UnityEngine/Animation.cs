// Stand-in for Unity's animation types (Animator, AnimationClip, Playables, AnimationPlayableOutput): handles that keep their state, nothing is posed.
using UnityEngine.Playables;

namespace UnityEngine
{
    public class AnimationClip : Object
    {
        public float length { get; set; }
    }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }
    }
}

namespace UnityEngine.Playables
{
    public enum DirectorUpdateMode { DSPClock, GameTime, UnscaledGameTime, Manual }

    public struct PlayableGraph
    {
        internal class Handle { public bool alive = true; public string name; public DirectorUpdateMode mode; }
        internal Handle handle;
        public static PlayableGraph Create(string name) => new PlayableGraph { handle = new Handle { name = name } };
        public bool IsValid() => handle != null && handle.alive;
        public void SetTimeUpdateMode(DirectorUpdateMode mode) => handle.mode = mode;
        /// <summary>
        /// Evaluate does nothing in this stub, while Unity's evaluates the graph and writes the
        /// resulting pose to the Animators it outputs to.
        /// </summary>
        public void Evaluate(float deltaTime) { }
        public void Destroy() { if (handle != null) handle.alive = false; }
    }
}

namespace UnityEngine.Animations
{
    public struct AnimationClipPlayable
    {
        class State { public PlayableGraph graph; public AnimationClip clip; public bool alive = true, footIK = true; public double speed = 1, time; }
        State s;
        public static AnimationClipPlayable Create(PlayableGraph graph, AnimationClip clip) => new AnimationClipPlayable { s = new State { graph = graph, clip = clip } };
        public bool IsValid() => s != null && s.alive && s.graph.IsValid();
        public void Destroy() { if (s != null) s.alive = false; }
        public void SetApplyFootIK(bool on) => s.footIK = on;
        public void SetSpeed(double speed) => s.speed = speed;
        public void SetTime(double time) => s.time = time;
    }

    public struct AnimationPlayableOutput
    {
        class State { public Animator target; public AnimationClipPlayable source; }
        State s;
        /// <summary>
        /// The graph and name are ignored here, whereas Unity creates the output inside that graph
        /// under that name.
        /// </summary>
        public static AnimationPlayableOutput Create(PlayableGraph graph, string name, Animator target) => new AnimationPlayableOutput { s = new State { target = target } };
        public void SetSourcePlayable(AnimationClipPlayable source) => s.source = source;
    }
}
