using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars {
	// One sky: a climate plus the picture it paints. Light, ground, sun and air
	// colour describe the mood; the key names the picture, bundled as
	// "DragonWars/sky/<key>". A standalone material may be named as well.
	public class SkyDef {
		public string material;              // standalone material path, or null
		public string key;                   // picture to paint with
		public Color horizon;                // fog / camera clear
		public Color ambient;                // ambient light
		public Color sunColor;
		public float sunElevation;           // degrees above the horizon
		public float sunYaw;
		public float sunIntensity;
		public bool stars;
		public Color tint = Color.white;     // multiplier on the picture
		public float exposure = 1f;          // brightness on the picture
		public SkyDef(string key, string material, Color horizon, Color ambient,
			Color sunColor, float sunElevation, float sunYaw, float sunIntensity) {
			this.key = key;
			this.material = material;
			this.horizon = horizon;
			this.ambient = ambient;
			this.sunColor = sunColor;
			this.sunElevation = sunElevation;
			this.sunYaw = sunYaw;
			this.sunIntensity = sunIntensity;
		}

		// The fog / ambient colours graded by tint and exposure, clamped.
		public Color ShownHorizon { get { return Shown(horizon); } }
		public Color ShownAmbient { get { return Shown(ambient); } }

		/// <summary>
		/// Each channel is clamped to 0..1: a horizon of 0.6 with tint 1.1 and exposure 2.1 gives
		/// 1.386, shown as 1.
		/// </summary>
		Color Shown(Color c) {
			return new Color(Mathf.Clamp01(c.r * tint.r * exposure),
							 Mathf.Clamp01(c.g * tint.g * exposure),
							 Mathf.Clamp01(c.b * tint.b * exposure), 1);
		}
		// The same grade unclamped, as a multiplier for the picture.
		public Color Gain { get { return new Color(tint.r * exposure, tint.g * exposure,
			tint.b * exposure, 1); } }
		// A graded copy of this sky, same picture and climate. Arguments left at
		// their defaults keep the original sun.
		public SkyDef With(Color tint, float exposure, float sunIntensity = -1f,
			Color? sunColor = null, float sunElevation = -999f) {
			// Every field is a string, a bool, a float or a Color, so the copy shares nothing that
			// can change under the original.
			SkyDef s = (SkyDef)MemberwiseClone();
			s.tint = tint;
			s.exposure = exposure;
			// Sentinels: a negative intensity, no colour, or an elevation at or below -900 keeps
			// the original. An intensity of 0 is applied.
			if (sunIntensity >= 0) s.sunIntensity = sunIntensity;
			if (sunColor.HasValue) s.sunColor = sunColor.Value;
			if (sunElevation > -900) s.sunElevation = sunElevation;
			return s;
		}
	}

	// One stop on a sky's journey: which sky, for how long to sit there, and
	// how long to blend to the next stop.
	public class SkyStep {
		public SkyDef sky;
		public float hold;       // seconds exactly this sky
		public float fade;       // seconds blending into the next
		public SkyStep(SkyDef sky, float hold, float fade) {
			this.sky = sky;
			this.hold = hold;
			this.fade = fade;
		}
	}

	// How a level's sky moves: which skies to pass through, at what pace,
	// how fast the dome turns, and how often storms strike.
	public class SkyProgram {
		public SkyStep[] steps;
		public float turn = 0.25f;       // deg/s: the whole dome slowly turns
		public float stormGap = 0f;      // >0: random strikes start this often (s)
		public float stormPower = 1f;
		public SkyDef First { get { return steps[0].sky; } }
		public float Length {
			get { float s = 0; foreach (SkyStep t in steps) s += t.hold + t.fade; return s; }
		}

		public SkyProgram(float turn, float stormGap, params SkyStep[] steps) {
			this.turn = turn;
			this.stormGap = stormGap;
			this.steps = steps;
		}

		// Where a clock starting at 0 is, any time - the same answer for the
		// same clock, looping over the whole programme.
		public void At(float seconds, out SkyDef a, out SkyDef b, out float f) {
			float total = Length;
			// Loops the programme. Day 300+50, BlueSunset 130+60, ColdSunset 90+60 gives 690 s; at
			// 320 s, t is 20 into Day's 50 s fade, so x = 0.4 and f = 0.352.
			float t = total > 0 ? seconds % total : 0;
			for (int i = 0; i < steps.Length; i++) {
				SkyStep st = steps[i];
				if (t < st.hold) { a = b = st.sky; f = 0; return; }
				t -= st.hold;
				// The last step fades into step 0, closing the loop. A single-step programme never
				// fades and shows its one sky throughout.
				if (t < st.fade && steps.Length > 1) {
					a = st.sky; b = steps[(i + 1) % steps.Length].sky;
					float x = t / st.fade;
					f = x * x * (3 - 2 * x);      // ease in and out
					return;
				}
				t -= st.fade;
			}
			// Reached when t lands in a lone step's unused fade time, or on float rounding at the
			// very end.
			a = b = steps[0].sky; f = 0;
		}
	}

	// The sky: one shared look for every level, each outdoor level with its
	// own programme of skies.
	public static class Skies {
		// --- the SkyBlend shader ------------------------------------------
		// Two pictures blended, tinted and rotated on the GPU.
		static Material blendMat;      // the shared shader material
		// Pictures live at "DragonWars/sky/<key>" and load on demand.
		static readonly Dictionary<string, Texture2D> pictures = new Dictionary<string, Texture2D>();
		// Shows one sky on both halves of the blend, unblended and unrotated.
		public static void Prime(SkyDef d) {
			Material m = BlendMaterial();
			if (m == null || d == null) return;
			Texture2D t = Picture(d.key);
			m.SetTexture("_TexA", t); m.SetTexture("_TexB", t);
			m.SetColor("_TintA", d.Gain); m.SetColor("_TintB", d.Gain);
			m.SetFloat("_Blend", 0f);
			m.SetFloat("_Flash", 0f);
			m.SetFloat("_Rotation", 0f);
		}

		public static Texture2D Picture(string key) {
			if (string.IsNullOrEmpty(key)) return null;
			Texture2D t;
			// Unity's null check also catches a texture unloaded since caching, which is then
			// loaded again.
			if (pictures.TryGetValue(key, out t) && t != null) return t;
			try {
				t = Resources.Load<Texture2D>("DragonWars/sky/" + key);
			} catch (Exception) { t = null; }
			if (t != null) {
				// Horizontal repeat lets the picture wrap around the dome's seam; vertical clamp
				// stops the top and bottom bleeding into each other.
				t.wrapModeU = TextureWrapMode.Repeat;
				t.wrapModeV = TextureWrapMode.Clamp;
				pictures[key] = t;
			}
			return t;
		}

		// Every cached picture the programme does not use is unloaded.
		public static void Keep(SkyProgram p) {
			HashSet<string> keep = new HashSet<string>();
			// A null programme keeps nothing, so every cached picture is unloaded. Graded skies
			// share their base sky's key and picture.
			if (p != null) foreach (SkyStep st in p.steps) {
				keep.Add(st.sky.key);
			}
			List<string> drop = new List<string>();
			foreach (KeyValuePair<string, Texture2D> kv in pictures)
				if (!keep.Contains(kv.Key)) drop.Add(kv.Key);
			foreach (string k in drop) {
				// Resources-owned: Destroy() does not unload these - only
				// UnloadAsset does, which is what actually frees the pixels.
				if (pictures[k] != null) Resources.UnloadAsset(pictures[k]);
				pictures.Remove(k);
			}
		}

		public static Material BlendMaterial() {
			if (blendMat != null) return blendMat;
			Shader sh = null;
			try { sh = Shader.Find("DragonWars/SkyBlend"); } catch (Exception) { }
			// Not cached when the shader is missing, so each call looks for it again.
			if (sh == null) return null;
			Material m = new Material(sh);
			m.name = "SkyBlend";
			return blendMat = m;
		}
		public static bool Available(SkyDef d) { return d != null && !string.IsNullOrEmpty(d.key)
			&& BlendMaterial() != null && Picture(d.key) != null; }

		// Each distinct material gets its own copy, so tinting it never
		// touches the bundled original.
		static readonly Dictionary<string, Material> copies = new Dictionary<string, Material>();
		public static Material Load(SkyDef def) {
			if (def == null || string.IsNullOrEmpty(def.material)) return null;
			Material m;
			// Cached per material path, so two SkyDefs naming the same path share one copy.
			if (copies.TryGetValue(def.material, out m) && m != null) return m;
			try {
				Material src = Resources.Load<Material>(def.material);
				if (src == null) return null;
				m = new Material(src);
				m.name = src.name + " (copy)";
				copies[def.material] = m;
				return m;
			} catch (Exception) { return null; }
		}

		// --- the climates --------------------------------------------------
		public static readonly SkyDef Day = new SkyDef("day",
			"DragonWars/skies/cartoon/Day_BlueSky_Nothing",
			new Color(150f/255, 202f/255, 241f/255), new Color(0.50f, 0.56f, 0.64f),
			new Color(1.0f, 0.96f, 0.85f), 50f, -35f, 0.85f);
		public static readonly SkyDef BlueSunset = new SkyDef("bluesunset",
			"DragonWars/skies/epic_bluesunset/Epic_BlueSunset",
			new Color(0.451f, 0.522f, 0.635f), new Color(0.40f, 0.45f, 0.58f),
			new Color(1.0f, 0.72f, 0.50f), 12f, 179f, 0.80f);
		public static readonly SkyDef ColdSunset = new SkyDef("coldsunset",
			"DragonWars/skies/cold_sunset/Cold Sunset",
			new Color(0.643f, 0.655f, 0.682f), new Color(0.45f, 0.47f, 0.52f),
			new Color(1.0f, 0.75f, 0.58f), 15f, 179f, 0.75f);
		public static readonly SkyDef Pink = new SkyDef("pink",
			"DragonWars/skies/epic_pink/Epic_GloriousPink",
			new Color(180f/255, 162f/255, 188f/255), new Color(0.50f, 0.46f, 0.55f),
			new Color(1.0f, 0.80f, 0.85f), 12f, 182f, 0.75f);
		public static readonly SkyDef Overcast = new SkyDef("overcast",
			"DragonWars/skies/overcast/AllSky_Overcast4_Low",
			new Color(171f/255, 168f/255, 165f/255), new Color(0.50f, 0.50f, 0.50f),
			new Color(0.85f, 0.87f, 0.90f), 55f, 151f, 0.50f);
		public static readonly SkyDef Night = new SkyDef("night",
			"DragonWars/skies/night/AllSky_Night_MoonBurst Equirect",
			new Color(0.09f, 30f/255, 38f/255), new Color(0.17f, 0.20f, 0.30f),
			new Color(0.6f, 0.7f, 1.0f), 22f, 271f, 0.6f) { stars = true };
		public static readonly SkyDef DeepDusk = new SkyDef("deepdusk",
			null,
			new Color(40f/255, 30f/255, 38f/255), new Color(0.131f, 0.098f, 0.132f),
			new Color(1f, 0.5f, 0.3f), 8f, 271f, 0.6f);
		public static readonly SkyDef Planet = new SkyDef("planet",
			null,
			new Color(73f/255, 58f/255, 54f/255), new Color(0.18f, 0.187f, 0.227f),
			new Color(1.0f, 0.85f, 0.7f), 10f, 269f, 0.65f) { stars = true };
		public static readonly SkyDef Orbit = new SkyDef("orbit",
			null,
			new Color(32f/255, 30f/255, 32f/255), new Color(0.2f, 0.2f, 0.24f),
			new Color(1.0f, 0.95f, 0.90f), 30f, 345f, 0.6f) { stars = true };

		// --- graded forms of the same pictures -----------------------------
		static readonly SkyDef Ember = DeepDusk.With(new Color(1.10f, 0.72f, 0.55f), 2.1f, 0.5f,
			new Color(1f, 0.44f, 0.22f), 7f);
		/// <summary>
		/// Static initialisers run in text order, so every graded form must come after the climate
		/// it copies.
		/// </summary>
		static readonly SkyDef Smog = Overcast.With(new Color(0.95f, 0.82f, 0.56f), 0.72f, 0.42f,
			new Color(0.95f, 0.66f, 0.40f), 20f);
		static readonly SkyDef Moonlit = Night.With(new Color(1.1f, 1.1f, 1.2f), 1.5f);
		static readonly SkyDef BloodMoon = DeepDusk.With(new Color(1.15f, 0.70f, 0.65f), 2.3f, 0.5f,
			new Color(1f, 0.40f, 0.30f), 14f);
		static readonly SkyDef OrbitLit = Orbit.With(Color.white, 1.6f);
		static readonly SkyDef PlanetLit = Planet.With(Color.white, 1.5f);

		// The scene's own fog and ambient, which the sky's colours are mixed into.
		public static Color BaseFog;
		public static Color BaseAmbient;
		public static float FogMix = 0.85f;     // the sky only guides the haze
		public static float AmbientMix = 0.65f;

		#region level programmes
		public static SkyProgram ProgramFor(DungeonBuilder.Look look, int id) {
			// Indoor levels get no programme, and Pick then returns null.
			if (DungeonBuilder.Indoor(id)) return null;   // indoors: no sky programme
			switch (id) {
				case 70: // a long day into sunset and cold sunset
					return new SkyProgram(0.25f, 0f,
						new SkyStep(Day,        300f, 50f),
						new SkyStep(BlueSunset, 130f, 60f),
						new SkyStep(ColdSunset,  90f, 60f));
				// ember and smog, with a storm
				case 71:
					return new SkyProgram(0.2f, 24f,
						new SkyStep(Ember, 240f, 70f),
						new SkyStep(Smog,  130f, 60f));
				case 72:
				case 94:
				case 107:
					return new SkyProgram(0.2f, 0f,
						new SkyStep(Overcast,   240f, 50f),
						new SkyStep(ColdSunset,  90f, 60f));
				case 74:
					return new SkyProgram(0.15f, 0f,
						new SkyStep(ColdSunset, 200f, 60f),
						new SkyStep(PlanetLit,  80f, 70f));
				case 75:
				case 85:
					return new SkyProgram(0.2f, 0f,
						new SkyStep(Overcast,  200f, 50f),
						new SkyStep(BloodMoon,  90f, 60f));
				case 77:
					return new SkyProgram(0.25f, 0f,
						new SkyStep(BlueSunset, 240f, 50f),
						new SkyStep(Pink,        90f, 60f));
				case 80: case 96: case 98:
					return new SkyProgram(0.25f, 0f,
						new SkyStep(BlueSunset, 200f, 50f),
						new SkyStep(Pink,        90f, 60f),
						new SkyStep(ColdSunset,  60f, 60f));
				case 99:
					return new SkyProgram(0.25f, 0f,
						new SkyStep(BlueSunset, 220f, 50f),
						new SkyStep(Overcast,    80f, 60f));
			// planet and orbit alternate, each change a fade
			case 82: case 83:
				return new SkyProgram(0.12f, 0f,
					new SkyStep(PlanetLit, 200f, 80f),
					new SkyStep(OrbitLit,  120f, 80f));
				// moonlight and blood moon, with a storm
				case 84:
					return new SkyProgram(0.1f, 70f,
						new SkyStep(Moonlit,  260f, 70f),
						new SkyStep(BloodMoon,  90f, 60f));
				case 91:
					return new SkyProgram(0.2f, 0f,
						new SkyStep(BlueSunset, 200f, 50f),
						new SkyStep(Overcast,    70f, 60f));
				case 93:
					return new SkyProgram(0.15f, 0f,
						new SkyStep(Pink,    200f, 60f),
						new SkyStep(Moonlit,  90f, 70f));
				case 102:
					return new SkyProgram(0.2f, 0f,
						new SkyStep(ColdSunset, 170f, 60f),
						new SkyStep(Pink,        80f, 60f));
				// Levels without their own case take a programme from their look.
				default:
					switch (look) {
						case DungeonBuilder.Look.Bridge:
							return new SkyProgram(0.25f, 0f,
								new SkyStep(Day,        300f, 50f),
								new SkyStep(BlueSunset, 100f, 60f));
						case DungeonBuilder.Look.Ruins:
							return new SkyProgram(0.2f, 0f,
								new SkyStep(Overcast,   240f, 50f),
								new SkyStep(ColdSunset,  80f, 60f));
						default:
							return new SkyProgram(0.25f, 0f,
								new SkyStep(Day,        300f, 50f),
								new SkyStep(BlueSunset, 110f, 60f));
					}
			}
		}

		public static SkyDef Pick(DungeonBuilder.Look look, int id) {
			SkyProgram p = ProgramFor(look, id);
			return p == null ? null : p.First;
		}
		#endregion
	}

	// Slowly turns the scene's skybox material, if it has a rotation.
	public class SkySpin : MonoBehaviour {
		void Update() {
			Material m = RenderSettings.skybox;
			if (m != null && m.HasProperty("_Rotation"))
				m.SetFloat("_Rotation", Time.time * 0.7f % 360f);
		}
	}

	// Plays a level's sky programme forward from the moment the level opens,
	// blending sky to sky and turning the dome; fog, ambient light, camera
	// clear colour, hills and sun follow the result. Lightning, thunder and
	// shooting stars live here too.
	public class SkyDirector : MonoBehaviour {
		public static SkyDirector Active;            // the current level's, or null

		SkyProgram prog;
		Light sun;
		Material hills, sky;
		Camera cam;

		float clock;             // seconds into the program
		float turnAngle;         // deg: the dome's own slow turn
		SkyDef shownA, shownB;
		int idA, idB, idTintA, idTintB, idBlend, idRot, idFlash;

		// --- the weather ---------------------------------------------------
		float nextStrike;        // when the next flash is due
		float flash;             // current flash strength
		struct Pulse { public float at, peak; }
		readonly List<Pulse> pulses = new List<Pulse>();   // a storm, not a strobe
		public static bool Flashes {     // the options' lightning switch
			get { return PlayerPrefs.GetInt("lightning", 1) != 0; }
			set { PlayerPrefs.SetInt("lightning", value ? 1 : 0); }
		}
		float thunderAt = -1, thunderVol;    // when the rumble is due, and how loud
		AudioSource thunderSrc;              // lives on the director: gone with the level
		static AudioClip[] thunderClips;
		float nextMeteor;                    // when the next shooting star may appear
		static Texture2D meteorTex;          // head bright, tail fades
		/// <summary>
		/// Each streak owns its material, so fading one never touches another.
		/// </summary>
		sealed class Streak {                // one body burning across the dome
			public Transform t; public Material m;
			public float born, life, az, el, daz, del;
		}
		readonly List<Streak> meteors = new List<Streak>();
		public SkyDef CurrentA { get { return shownA; } }
		public SkyDef CurrentB { get { return shownB; } }
		public float Clock { get { return clock; } }
		public SkyProgram Program { get { return prog; } }

		public void Init(SkyProgram program, Light sunLight, Material hillsMat, Camera camera) {
			prog = program; sun = sunLight; hills = hillsMat; cam = camera;
			sky = Skies.BlendMaterial();
			idA = Shader.PropertyToID("_TexA");
			idB = Shader.PropertyToID("_TexB");
			idTintA = Shader.PropertyToID("_TintA");
			idTintB = Shader.PropertyToID("_TintB");
			idBlend = Shader.PropertyToID("_Blend");
			idRot = Shader.PropertyToID("_Rotation");
			idFlash = Shader.PropertyToID("_Flash");
			// With no storm the first strike is pushed effectively forever, and Weather never
			// strikes anyway.
			nextStrike = Time.time + (prog.stormGap > 0 ? UnityEngine.Random.Range(5f, 12f) : 1e9f);
			nextMeteor = Time.time + UnityEngine.Random.Range(6f, 16f);   // not the instant a level opens
			// The newest director becomes Active, and only this programme's pictures stay loaded.
			Active = this;
			// Only this program's pictures stay resident.
			Skies.Keep(prog);
		}
		void OnDestroy() { if (Active == this) Active = null;
			foreach (Streak s in meteors) {        // their own materials, not the sky's
				if (s.t != null) Destroy(s.t.gameObject);
				if (s.m != null) Destroy(s.m); } }

		// Jumps the programme clock, e.g. to match another machine.
		public void Seek(float seconds) { clock = seconds; }

		// A strike: if flashes are on, one to three pulses of light; then
		// thunder after a random delay, quieter the further away.
		public void Strike(float power = 1f) {
			float now = Time.time;
			if (Flashes) {
				// Pulses decay as exp(-age / 0.085): to 37% after 85 ms, to about 5% after 0.25 s.
				pulses.Add(new Pulse { at = now, peak = 1.0f * power });
				if (UnityEngine.Random.value < 0.85f) pulses.Add(new Pulse { at = now + 0.15f, peak = 0.6f * power });
				if (UnityEngine.Random.value < 0.5f) pulses.Add(new Pulse { at = now + 0.33f, peak = 0.9f * power });
			}
			float far = UnityEngine.Random.Range(0.6f, 4.5f);
			// A new strike before the rumble replaces its time and volume, so only the latest
			// thunder plays.
			thunderAt = now + far;
			// Volume falls from 0.9 at no delay to 0.3 at 4.5 s. A 2.25 s delay gives 0.6, times
			// power clamped to 0.4..1.2.
			thunderVol = Mathf.Lerp(0.9f, 0.3f, far / 4.5f) * Mathf.Clamp(power, 0.4f, 1.2f);
		}

		void Update() {
			// Does nothing until Init has run, or while the SkyBlend shader is missing.
			if (prog == null || sky == null) return;
			float dt = Time.deltaTime;
			clock += dt;
			SkyDef a, b;
			float f;
			prog.At(clock, out a, out b, out f);
			// Compared by reference: graded copies are distinct objects, so a switch to one
			// re-uploads even when the picture is the same. A missing picture leaves the previous
			// texture bound but still sets the tint.
			if (a != shownA) {                       // upload only on change
				Texture2D ta = Skies.Picture(a.key);
				if (ta != null) sky.SetTexture(idA, ta);
				sky.SetColor(idTintA, a.Gain);
				shownA = a;
			}
			if (b != shownB) {
				Texture2D tb = Skies.Picture(b.key);
				if (tb != null) sky.SetTexture(idB, tb);
				sky.SetColor(idTintB, b.Gain);
				shownB = b;
			}

			turnAngle = (turnAngle + prog.turn * dt) % 360f;
			sky.SetFloat(idBlend, f);
			sky.SetFloat(idRot, turnAngle);     // the whole dome turns, sun and all

			Weather(a, b, f);

			// A flash lights the whole scene: the sky, the fog, the ambient
			// light and the sun.
			float lit = Mathf.Clamp(flash, 0f, 1.3f);
			sky.SetFloat(idFlash, lit);
			Color hz = Color.Lerp(a.ShownHorizon, b.ShownHorizon, f);
			Color amb = Color.Lerp(a.ShownAmbient, b.ShownAmbient, f);
			Color fog = Color.Lerp(Skies.BaseFog, hz, Skies.FogMix);
			Color ambient = Color.Lerp(Skies.BaseAmbient, amb, Skies.AmbientMix);
			if (lit > 0.001f) {
				fog = Color.Lerp(fog, new Color(0.62f, 0.66f, 0.82f), Mathf.Clamp01(lit * 0.45f));
				ambient += new Color(0.30f, 0.32f, 0.44f) * lit;
			}
			RenderSettings.fogColor = fog;
			RenderSettings.ambientLight = ambient;
			if (cam != null) cam.backgroundColor = fog;
			// The hills follow the sky's horizon, half-way to their own earth tone.
			if (hills != null)
				hills.color = Color.Lerp(hz, new Color(0.18f, 0.24f, 0.28f), 0.5f);

			if (sun != null) {
				Color sc = Color.Lerp(a.sunColor, b.sunColor, f);
				// A flash tints the sun toward a cold white and brightens it.
				sun.color = lit > 0.001f ? Color.Lerp(sc, new Color(0.80f, 0.86f, 1f), Mathf.Clamp01(lit)) : sc;
				sun.intensity = Mathf.Lerp(a.sunIntensity, b.sunIntensity, f) * (1f + lit * 1.3f);
				// Subtracting the dome's turn keeps the sun on the same spot of the painted
				// picture as the dome rotates.
				sun.transform.rotation = Quaternion.Euler(
					Mathf.Lerp(a.sunElevation, b.sunElevation, f),
					Mathf.LerpAngle(a.sunYaw, b.sunYaw, f) - turnAngle, 0f);
			}
		}

		// The programme's own storm, the flash pulses, the thunder, and the
		// shooting stars.
		void Weather(SkyDef a, SkyDef b, float f) {
			float now = Time.time;
			if (prog.stormGap > 0f && now >= nextStrike) {     // the programme's own storm
				Strike(prog.stormPower);
				// The gap varies from 0.5 to 1.7 times stormGap: a 24 s gap gives 12 to 40.8 s
				// between strikes.
				nextStrike = now + prog.stormGap * UnityEngine.Random.Range(0.5f, 1.7f);
			}
			float flash = 0f;
			for (int k = pulses.Count - 1; k >= 0; k--) {
				float age = now - pulses[k].at;
				if (age > 1.5f) { pulses.RemoveAt(k); continue; }
				// Later pulses of a strike wait here until their time comes.
				if (age < 0f) continue;
				flash += pulses[k].peak * Mathf.Exp(-age / 0.085f);
			}
			this.flash = flash;
			// sound travels: thunder lags the light
			if (thunderAt > 0f && now >= thunderAt) { thunderAt = -1f; Rumble(thunderVol); }
			if (thunderSrc != null) thunderSrc.volume = Sfx.Muted ? 0f : 1f;   // X mutes the effects, rolling thunder too

			// shooting stars only under a starry sky, at most two at a time
			float starry = Mathf.Lerp(a.stars ? 1f : 0f, b.stars ? 1f : 0f, f);
			// During a fade from a starless sky into a starry one, stars start only once f passes
			// 0.6.
			if (starry > 0.6f && now >= nextMeteor && meteors.Count < 2) {
				SpawnStreak();
				nextMeteor = now + UnityEngine.Random.Range(12f, 38f);
			}
			for (int k = meteors.Count - 1; k >= 0; k--) {
				Streak s = meteors[k];
				float life = (now - s.born) / s.life;
				if (life >= 1f) {
					if (s.t != null) Destroy(s.t.gameObject);
					if (s.m != null) Destroy(s.m);
					meteors.RemoveAt(k);
					continue;
				}
				Vector3 pos = Dome(s.az + s.daz * life, s.el + s.del * life);
				Vector3 ahead = Dome(s.az + s.daz * (life + 0.04f), s.el + s.del * (life + 0.04f));
				// Dome positions are unit length; 0.46 places the quad inside the director's unit
				// dome.
				s.t.localPosition = pos * 0.46f;
				// Faces the quad inward with its up axis along the path, so the bright head leads
				// and the tail trails.
				s.t.localRotation = Quaternion.LookRotation(-pos, (ahead - pos).normalized);
				// The sine is 0 at birth and death and 1 at half-life; a sky still partly starless
				// also dims the streak.
				float alpha = Mathf.Sin(life * Mathf.PI) * (starry > 0.99f ? 1f : starry);
				s.m.color = new Color(1f, 0.95f, 0.85f, alpha);
			}
		}

		// A shooting star: a quad on the inside of the dome, bright at the head
		// and fading down its tail.
		void SpawnStreak() {
			if (meteorTex == null) {
				Texture2D t = new Texture2D(4, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
				for (int y = 0; y < 64; y++) for (int x = 0; x < 4; x++) {
					float tail = y / 63f;                      // 0 at the tail end, 1 at the head
					// a bright core with feathered edges
					float core = 1 - Mathf.Abs(x - 1.5f) / 1.5f;
					// Alpha at the head (y = 63) is 1 in the two middle columns, which reach 0.867
					// with core + 0.2; the outer columns keep 0.2. It falls off as tail^2.2 toward
					// y = 0.
					t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Pow(tail, 2.2f) * Mathf.Clamp01(core + 0.2f)));
				}
				t.Apply(); meteorTex = t;
			}
			GameObject g = GameObject.CreatePrimitive(PrimitiveType.Quad);
			// The primitive's collider is removed so the streak never takes part in physics.
			Destroy(g.GetComponent<Collider>()); g.name = "Shooting star";
			g.transform.SetParent(transform, false);
			g.transform.localScale = new Vector3(0.0035f, 0.05f, 1f);
			Material m = new Material(Shader.Find("Sprites/Default")) { mainTexture = meteorTex, color = new Color(1, 1, 1, 0) };
			g.GetComponent<Renderer>().sharedMaterial = m;
			float dir = UnityEngine.Random.value < 0.5f ? -1f : 1f;    // left or right across the dome
			meteors.Add(new Streak { t = g.transform, m = m, born = Time.time, life = UnityEngine.Random.Range(0.7f, 1.1f), az = UnityEngine.Random.Range(0f, 360f), el = UnityEngine.Random.Range(28f, 66f), daz = dir * UnityEngine.Random.Range(16f, 32f), del = -UnityEngine.Random.Range(5f, 15f) });
		}
		static Vector3 Dome(float azimuth, float elevation) { return Quaternion.Euler(0f, azimuth, 0f) * (Quaternion.Euler(-elevation, 0f, 0f) * Vector3.forward); }

		// THUNDER: deep and rolling, not a hiss - low-passed noise in a few
		// rolls, played through one source.
		void Rumble(float volume) {
			// Three fixed seeds give the same three clips every run, built once and shared by all
			// directors.
			if (thunderClips == null)
				thunderClips = new[] { MakeThunder(11), MakeThunder(23), MakeThunder(37) };
			if (thunderSrc == null) {
				// The source sits on the director, so a rumble still playing ends with the level.
				thunderSrc = gameObject.AddComponent<AudioSource>();
				thunderSrc.spatialBlend = 0f; thunderSrc.priority = 140; thunderSrc.playOnAwake = false;
			}
			// Clamped to 0..1. With Ambience.Volume at 0.7 and Duck at 1 the clip plays at 0.9
			// times the volume asked.
			thunderSrc.PlayOneShot(thunderClips[UnityEngine.Random.Range(0, thunderClips.Length)],
				Mathf.Clamp01(volume * 0.9f * Ambience.Volume / 0.7f * Ambience.Duck));
		}
		static AudioClip MakeThunder(int seed) {
			// 22050 Hz for 6.5 s: 143,325 mono samples.
			int rate = 22050, n = (int)(rate * 6.5f);
			float[] d = new float[n];
			System.Random rng = new System.Random(seed);
			// rumbles roll over the horizon one after another
			int rolls = 3 + rng.Next(3);
			float[] at = new float[rolls], amp = new float[rolls];
			for (int r = 0; r < rolls; r++) {
				at[r] = r == 0 ? 0f : at[r - 1] + 0.3f + (float)rng.NextDouble() * 0.9f;
				amp[r] = r == 0 ? 1f : Mathf.Max(0.25f, 0.95f - r * 0.18f + (float)rng.NextDouble() * 0.25f);
			}
			float l1 = 0f, l2 = 0f, l3 = 0f;
			// Starting above zero keeps the division below finite even for an all-silent clip.
			float peak = 0.0001f;
			for (int i = 0; i < n; i++) {
				float t = i / (float)rate;
				float env = 0f;
				for (int r = 0; r < rolls; r++) {
					float u = t - at[r];
					if (u <= 0) continue;
					// Each roll rises as 1 - exp(-28u), about 95% within 0.11 s, then halves about
					// every 0.55 s.
					env += amp[r] * Mathf.Exp(-u * 1.25f) * (1f - Mathf.Exp(-u * 28f));
				}
				// low-passed noise, two stages: body, then a lower boom
				float w = (float)(rng.NextDouble() * 2 - 1);
				// A leaky integrator over the white noise: the body of the sound.
				l1 = (l1 + 0.035f * w) / 1.035f;
				// Two one-pole low-passes in a row: the lower boom.
				l2 += (w - l2) * 0.05f;
				l3 += (l2 - l3) * 0.1f;
				float v = (l1 * 7f + l3 * 2.4f) * env;
				d[i] = v;
				peak = Mathf.Max(peak, Mathf.Abs(v));
			}
			// Scales the loudest sample to 0.9.
			float norm = 0.9f / peak;
			// The last third of a second fades linearly to zero, so the clip never ends on a
			// click.
			int taper = rate / 3;
			for (int i = 0; i < n; i++) {
				d[i] *= norm;
				if (i > n - taper) d[i] *= (n - i) / (float)taper;
			}
			AudioClip c = AudioClip.Create("thunder", n, 1, rate, false);
			c.SetData(d, 0);
			return c;
		}
	}
}
