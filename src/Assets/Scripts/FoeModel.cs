using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

namespace DragonWars
{
	// Pick-a-clip over a tiny Playables graph — deliberately not an Animator controller,
	// whose transitions would fight the clip requested. This plays exactly that clip,
	// loops idle, returns to idle after a one-shot and holds the last frame of a death.
	// The Actor drives it through Idle/Hit/Attack/Die, and Pose() right after creation.
	public class FoeModel : MonoBehaviour
	{
		PlayableGraph graph;
		AnimationPlayableOutput output;
		AnimationClipPlayable idle, hit, attack, death, current;

		AnimationClip cIdle, cHit, cAttack, cDeath, currentClip;
		float t;
		bool dead;

		/// <summary>
		/// These fallback lengths apply when a clip is absent, so callers still get a nonzero wait.
		/// </summary>
		public float DeathLength => cDeath != null ? cDeath.length : 0.8f;
		public float AttackLength => cAttack != null ? cAttack.length : 0.5f;

		public static FoeModel Attach(GameObject go, FoeModels.Entry e, float phase)
		{
			var m = go.AddComponent<FoeModel>();

			// One Animator for the whole prefab, whichever skeleton it happens to carry.
			var anim = go.GetComponentInChildren<Animator>();
			if (anim == null) anim = go.AddComponent<Animator>();
			anim.runtimeAnimatorController = null; // we own the pose now — the controller layer fights the graph
			anim.applyRootMotion = false;

			m.cIdle = e.idle; m.cHit = e.hit; m.cAttack = e.attack; m.cDeath = e.death;

			m.graph = PlayableGraph.Create("Foe " + go.name);
			m.graph.SetTimeUpdateMode(DirectorUpdateMode.Manual); // time is advanced by hand in Update
			m.output = AnimationPlayableOutput.Create(m.graph, "out", anim);

			m.Play(e.idle, loop: true);
			// Must come after Play, which resets t to 0.
			m.t = phase; // foes don't breathe in unison
			return m;
		}

		AnimationClipPlayable Make(AnimationClip c)
		{
			var p = AnimationClipPlayable.Create(graph, c);
			p.SetApplyFootIK(false);
			p.SetSpeed(0); // we drive time explicitly, so holds and paused moments stay still
			return p;
		}

		void Play(AnimationClip c, bool loop)
		{
			if (c == null || !graph.IsValid()) return;
			// The previous playable is destroyed before the new one is made, so each switch leaves
			// only one clip in the graph.
			if (current.IsValid()) current.Destroy();
			current = Make(c);
			currentClip = c;
			output.SetSourcePlayable(current);
			t = 0; this.loop = loop;
		}

		// Hold the (re)bound model on its first frame. Evaluate is what finally puts
		// the mesh into that pose before anyone measures it.
		public void Pose()
		{
			if (!graph.IsValid() || !current.IsValid()) return;
			current.SetTime(0);
			graph.Evaluate(0);
		}

		public void Idle() { if (!dead) Play(cIdle, loop: true); }
		/// <summary>
		/// Hit and Attack do nothing when their clip is missing, so the current clip carries on.
		/// </summary>
		public void Hit()  { if (!dead && cHit != null)    Play(cHit, loop: false); }
		public void Attack(){ if (!dead && cAttack != null) Play(cAttack, loop: false); }
		public void Die()
		{
			if (dead) return;
			dead = true;
			// With no death clip, the current clip keeps playing, and later Idle/Hit/Attack calls
			// are ignored.
			if (cDeath != null) Play(cDeath, loop: false);
		}

		bool loop = true;

		void Update()
		{
			if (!graph.IsValid() || currentClip == null) return;
			t += Time.deltaTime;
			// The 0.05 floor keeps a zero-length clip from making the modulo below divide by zero.
			float len = Mathf.Max(0.05f, currentClip.length);
			// A looping clip wraps: with t at 2.3 and a 1-second clip, playback resumes at 0.3.
			if (loop) t %= len;
			else if (t >= len)
			{
				// Holding just short of the end keeps the final death frame instead of wrapping
				// back to the start.
				if (dead) t = len - 0.001f; // corpses stay down
				else Play(cIdle, loop: true);
			}
			if (current.IsValid()) current.SetTime(Mathf.Min(t, len));
			graph.Evaluate(0);
		}

		void OnDestroy()
		{
			// A PlayableGraph is not freed with the component and has to be destroyed explicitly.
			if (graph.IsValid()) graph.Destroy();
		}
	}
}
