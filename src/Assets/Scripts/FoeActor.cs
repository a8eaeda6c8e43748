using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
	// A foe standing in the world itself. Foes listed in Foe3D get a rigged model,
	// scaled so that it is Monster height tall with its soles on the floor; all others
	// are a billboard quad showing their painting (painting aspect × height), drawn
	// with the sprite shader. Dying plays the death clip and sinks the model, or
	// topples and fades the painting; then the object is destroyed.
	public class FoeActor : MonoBehaviour
	{
		public Monster foe;
		Material mat;
		Vector3 home, toCamera;
		Vector3 baseScale;
		float phase, lungeT, flashT;
		public Vector3 Home => home;
		public bool Dying => deadT >= 0f;

		/// <summary>
		/// pos is the foe's centre, and the floor lies height/2 below it.
		/// </summary>
		public static FoeActor Create(Monster m, Vector3 pos, Camera cam, float height)
		{
			float scale;
			var model = Foe3D.ModelFor(m.type, out scale);
			GameObject go;
			if (model != null)
				go = new GameObject();
			else
			{
				go = GameObject.CreatePrimitive(PrimitiveType.Quad);
				Object.Destroy(go.GetComponent<Collider>()); // primitives carry their own collider; we want none
			}
			go.name = "Foe " + m.type.name;
			go.transform.position = pos;
			var a = go.AddComponent<FoeActor>();
			a.foe = m;
			a.home = pos;
			a.toCamera = -cam.transform.forward; // Vector3.back when the camera looks straight ahead
			a.phase = Random.value * 6f;

			if (model != null)
			{
				// Faces the camera on the ground plane only, so the model stands upright.
				var outward = new Vector3(a.toCamera.x, 0f, a.toCamera.z);
				go.transform.rotation = Quaternion.LookRotation(
					outward.sqrMagnitude > 0.001f ? outward.normalized : Vector3.back);

				var rig = Object.Instantiate(model.prefab, go.transform);
				rig.transform.localPosition = Vector3.zero;
				rig.transform.localRotation = Quaternion.identity;
				rig.transform.localScale    = Vector3.one;
				a.model = FoeModel.Attach(rig, model, a.phase * 0.2f);
				a.model.Pose(); // first frame now — otherwise the measurement below catches an unposed mesh

				// Real height straight from the rendered mesh — clip roots and imported
				// scales wander, and a foe is as tall as height × the table's scale says.
				bool seen = false;
				Bounds b = default;
				foreach (var r in rig.GetComponentsInChildren<Renderer>())
				{
					if (!seen) { b = r.bounds; seen = true; }
					else b.Encapsulate(r.bounds);
				}
				// With no renderer, or a flat one, 1.8 is taken as the unscaled height.
				float naturalH = seen && b.size.y > 0.01f ? b.size.y : 1.8f;
				// The mesh is scaled to height × the table's scale. With height 2, scale 1.5 and a
				// measured 1.8, k is about 1.67.
				float k = height * scale / naturalH;
				// Packs author the sole at different heights, so measure the lowest
				// vertex rather than trusting Bounds.min.
				float naturalMin = seen
					? LowestVertexY(rig, b.min.y)
					: 0f;
				// This is the sole's offset from the actor's centre before scaling. The rig sits
				// at go's origin, and go's origin is pos.
				float naturalSole = seen ? naturalMin - pos.y : 0f;
				Debug.Log("Foe3D " + m.type.name + ": height " + naturalH + " feet " + naturalSole + " scale " + k
					+ " renderers " + rig.GetComponentsInChildren<Renderer>().Length);
				rig.transform.localScale = Vector3.one * k;
				// The sole lands on floorY. With height 2, naturalSole −0.9 and k 1.1, local y is
				// −1 + 0.99 = −0.01, and the scaled sole sits at pos.y − 1.
				rig.transform.localPosition = new Vector3(0f, -height * 0.5f - naturalSole * k, 0f);
				// The extra 0.6 s leaves time for the sink after the clip ends.
				a.deathTime = a.model.DeathLength + 0.6f;
				a.modelRoot = rig.transform;
				a.floorY    = pos.y - height * 0.5f;
				a.kScale    = k;
				a.rends     = rig.GetComponentsInChildren<Renderer>();
				// every bone the rig's own skins drive
				var boneSet = new HashSet<Transform>();
				foreach (var sm in rig.GetComponentsInChildren<SkinnedMeshRenderer>())
					foreach (var bn in sm.bones)
						if (bn != null) boneSet.Add(bn);
				// Duplicates shared by several skins collapse in the set. SettleOnFloor reads
				// these bones.
				a.bones = new Transform[boneSet.Count];
				boneSet.CopyTo(a.bones);
				return a;
			}
			go.transform.rotation = cam.transform.rotation; // flat against the view
			// A 64×128 painting at height 2 gives a 1×2 quad.
			float aspect = (float)m.art.width / m.art.height;
			go.transform.localScale = new Vector3(height * aspect, height, 1);
			a.baseScale = go.transform.localScale;
			a.floorY = pos.y - height * 0.5f; // where "dead" puts its feet: the hero's ground
			a.billboardH = height;
			a.camRot = cam.transform.rotation;
			a.side = Random.value < 0.5f ? -1f : 1f; // topples either way
			a.deathTime = 1.3f;

			// Each actor gets its own material, so a flash tints only this foe. OnDestroy frees
			// it.
			a.mat = new Material(Shader.Find("Sprites/Default")) { mainTexture = m.art };
			go.GetComponent<Renderer>().material = a.mat;
			return a;
		}

		public void Lunge() { lungeT = LungeTime; if (model != null) model.Attack(); }
		public void Flash() { flashT = FlashTime; if (model != null) model.Hit(); }
		public void Die()
		{
			// A second call neither restarts the timer nor replays the clip.
			if (deadT < 0f)
			{
				deadT = 0f;
				if (model != null) model.Die();
			}
		}

		const float LungeTime = 0.35f, FlashTime = 0.3f;
		float deadT = -1f;
		float deathTime = 0.9f;
		FoeModel model;
		Transform modelRoot;
		Transform[] bones;
		Renderer[] rends;
		float kScale = 1f;
		float floorY;
		float billboardH;
		float side = 1f;
		Quaternion camRot;

		void Update()
		{
			float dt = Time.deltaTime;
			bool live = model != null;

			// --- motion ---------------------------------------------------------
			Vector3 pos = home + (live ? Vector3.zero : Vector3.up * Mathf.Sin(Time.time * 1.6f + phase) * 0.03f);
			float scale = 1f;
			if (lungeT > 0)
			{
				lungeT -= dt;
				// k rises from 0 to 1 at mid-lunge and back to 0 as lungeT runs out.
				float k = Mathf.Sin(Mathf.PI * (1 - Mathf.Max(0, lungeT) / LungeTime));
				pos += toCamera * k * (live ? 0.15f : 0.3f); // a model swings short; texels don't
				scale = 1f + (live ? 0f : k * 0.12f);
			}
			if (!live) transform.localScale = baseScale * scale;
			Color c = Color.white;
			if (flashT > 0)
			{
				flashT -= dt;
				float k = Mathf.Clamp01(flashT / FlashTime);
				c = Color.Lerp(Color.white, new Color(1f, 0.25f, 0.2f, 1f), k); // red bite, then settle
				if (!live) pos += transform.right * Mathf.Sin(Time.time * 70f) * 0.06f * k; // a little shudder
			}
			if (deadT >= 0)
			{
				deadT += dt;
				float t = Mathf.Clamp01(deadT / deathTime);
				if (!live)
				{
					// Topple pinned to the floor so a lean can never read as hovering: the
					// plane rotates about its bottom edge, which stays on the ground.
					var topple = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(deadT / 0.55f)) * 86f * side; // never quite prone
					var rot = camRot * Quaternion.Euler(0f, 0f, topple);
					// The centre sits half a height up the rotated axis from the floor point, so
					// the bottom edge stays on floorY, lifted 2 cm.
					pos = new Vector3(home.x, floorY, home.z) + rot * Vector3.up * (billboardH * 0.5f) + Vector3.up * 0.02f;
					transform.rotation = rot;
					// The fade runs from 0.55 s to deathTime, for example 0.75 s with deathTime
					// 1.3. The Max keeps the divisor above zero.
					c.a = 1f - Mathf.Clamp01((deadT - 0.55f) / Mathf.Max(0.1f, deathTime - 0.55f));
				}
				else if (t > 0.75f)
				{
					// Sinking starts at 75% of deathTime and reaches 0.6 below home at the end.
					pos += Vector3.down * (t - 0.75f) * 2.4f; // a model burrows; the painting evaporates
				}
				if (deadT >= deathTime)
				{
					Destroy(gameObject);
					return;
				}
			}
			transform.position = pos;

			// --- floor contact --------------------------------------------------
			// A clip's rest is wherever its artist left the root; once the death clip
			// is under way, the model is drawn down until its feet meet the floor.
			if (deadT > 0.04f && live && modelRoot != null)
				SettleOnFloor(dt);

			if (mat != null) mat.color = c;
		}

		void SettleOnFloor(float dt)
		{
			// Lowest bone the rig's skins drive; lacking bones, the renderers' bounds.
			float foot = float.MaxValue, mesh = float.MaxValue;
			if (bones != null)
				foreach (var b in bones)
					if (b != null && b.position.y < foot) foot = b.position.y;
			// Bounds count only when no bone was found.
			if (foot == float.MaxValue && rends != null)
				foreach (var r in rends)
					if (r != null && r.bounds.min.y + 0.1f * kScale < mesh) mesh = r.bounds.min.y + 0.1f * kScale;
			float floor = foot < float.MaxValue ? foot : mesh;
			// The gap closes at a fraction per frame, at least 3 m/s; inside 4 mm the pose holds still.
			if (floor == float.MaxValue) return;
			// The target is floorY lifted by 0.1 × kScale, the same lift the bounds path adds. The
			// root only ever moves down, never up.
			float drop = floor - (floorY + 0.1f * kScale);
			if (drop > 0.004f)
				modelRoot.position += Vector3.down *
					Mathf.Min(drop, Mathf.Max(drop * 0.45f, 3f * dt));
		}

		// Minimum Y over every mesh vertex in world space — skinned (baked so the
		// current pose counts) and static alike.
		public static float LowestVertexY(GameObject root, float fallback)
		{
			float min = float.MaxValue;
			var baked = new Mesh();
			foreach (var sm in root.GetComponentsInChildren<SkinnedMeshRenderer>())
			{
				// The baked mesh already carries the renderer's scale, so the matrix below uses
				// unit scale to keep from scaling twice.
				sm.BakeMesh(baked, true);
				var m = Matrix4x4.TRS(sm.transform.position, sm.transform.rotation, Vector3.one);
				foreach (var v in baked.vertices)
				{
					float y = m.MultiplyPoint3x4(v).y;
					if (y < min) min = y;
				}
			}
			foreach (var mr in root.GetComponentsInChildren<MeshRenderer>())
			{
				var f = mr.GetComponent<MeshFilter>();
				if (f == null || f.sharedMesh == null) continue;
				// A shared mesh is unscaled, so the full local-to-world matrix applies here.
				var m = mr.transform.localToWorldMatrix;
				foreach (var v in f.sharedMesh.vertices)
				{
					float y = m.MultiplyPoint3x4(v).y;
					if (y < min) min = y;
				}
			}
			// The scratch mesh is freed each call, so repeated measuring allocates nothing that
			// lasts.
			Object.Destroy(baked);
			return min < float.MaxValue ? min : fallback;
		}

		// World height of the lowest vertex above the floor, measured right now —
		// i.e. including whatever the current pose is doing to the feet.
		public float SoleHeight()
		{
			// A billboard has no model root, so the answer is NaN.
			if (modelRoot == null) return float.NaN;
			return LowestVertexY(modelRoot.gameObject, float.NaN) - floorY;
		}

		public string DebugFloor()
		{
			float foot = float.MaxValue, mesh = float.MaxValue;
			if (bones != null) foreach (var b in bones) if (b != null && b.position.y < foot) foot = b.position.y;
			if (rends != null) foreach (var r in rends) if (r != null && r.bounds.min.y < mesh) mesh = r.bounds.min.y;
			return "soles above floor " + SoleHeight().ToString("0.00")
				+ ", lowest bone " + foot.ToString("0.00")
				+ ", lowest bounds " + mesh.ToString("0.00")
				+ ", floor " + floorY.ToString("0.00")
				+ ", bones " + (bones != null ? bones.Length : 0);
		}

		void OnDestroy()
		{
			if (mat != null) Destroy(mat);
		}
	}
}
