/*
 * Ambience plays looping, non-positional background layers, each an AudioSource on one root object
 * that persists across scene loads. Set turns a map's look and id into target weights for those
 * layers. Tick, called every frame, fades each layer toward its weight times Volume and the duck
 * factor, and plays occasional drips underground. PlaceHum adds positional loops and sets their
 * volume each Update from the camera's distance, scaled by the same Volume and Duck, and for crowd
 * clips by CrowdLevel. Clips load from Resources on first use.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DragonWars
{
    public static class Ambience
    {
        /// <summary>
        /// Read once from PlayerPrefs key "ambVol", defaulting to 0.7; the drip gain in Tick
        /// divides by 0.7, so at the default volume a drip plays at 0.35.
        /// </summary>
        public static float Volume = PlayerPrefs.GetFloat("ambVol", 0.7f);
        /// <summary>
        /// Tick eases this toward its crowd argument at 1.2 per second, and PlaceHum scales only
        /// "crowd" and "village" hums by it.
        /// </summary>
        public static float CrowdLevel = 1f;
        public static float Duck = 1f;           // whatever else is playing gets out of the way

        /// <summary>
        /// target is the mix weight before Volume, mute and duck are applied; the source's volume
        /// chases target in Tick.
        /// </summary>
        private class Layer { public AudioSource src; public float target; }
        private static readonly Dictionary<string, Layer> layers = new Dictionary<string, Layer>();
        private static Dictionary<string, AudioClip> clips;
        private static GameObject root;
        private static bool underground;
        /// <summary>
        /// Seconds until the next underground drip; the first one comes 6 seconds after going
        /// underground.
        /// </summary>
        private static float dripTimer = 6f;

        private static void Init()
        {
            // Rebuilds when the root has been destroyed, and clears layers because their sources
            // lived on the old root.
            if (clips != null && root != null) return;
            layers.Clear();
            clips = new Dictionary<string, AudioClip>();
            // Keyed by clip name; if two clips share a name, the later one loaded wins.
            foreach (var c in Resources.LoadAll<AudioClip>("DragonWars/ambience")) clips[c.name] = c;
            root = new GameObject("Ambience");
            Object.DontDestroyOnLoad(root);
        }

        public static AudioClip Clip(string name)
        {
            Init();
            // Unknown names return null, and every caller here skips the sound in that case.
            clips.TryGetValue(name, out var c);
            return c;
        }

        /// <summary>
        /// Each look has a general mix, and specific map ids swap in their own mix; for example,
        /// Town with id 80 gives sea 0.45 and birds 0.1. Any look not listed gets only deepwind at
        /// 0.22.
        /// </summary>
        private static void Mix(Dictionary<string, float> w, DungeonBuilder.Look look, int id)
        {
            switch (look)
            {
                case DungeonBuilder.Look.Town:
                    if (id == 71) { w["forest_wind"] = 0.2f; w["trickle"] = 0.16f; w["deepwind"] = 0.1f; break; }
                    if (id == 72 || id == 94 || id == 99 || id == 107) { w["forest_wind"] = 0.3f; break; }
                    if (id == 80 || id == 96 || id == 98) { w["sea"] = 0.45f; w["birds"] = 0.1f; break; }
                    w["birds"] = 0.16f; w["forest_wind"] = 0.08f; break;
                case DungeonBuilder.Look.Bridge:
                    w["stream"] = 0.6f; w["birds"] = 0.12f;
                    if (id == 77 || id == 82) w["sea"] = 0.3f;
                    break;
                case DungeonBuilder.Look.Wilds:
                    if (id == 70) { w["sea"] = 0.5f; w["forest_wind"] = 0.25f; w["birds"] = 0.15f; }
                    else if (id == 74) { w["howl"] = 0.4f; w["forest_wind"] = 0.2f; }
                    else if (id == 102) { w["forest_wind"] = 0.45f; w["howl"] = 0.15f; }
                    else { w["forest_wind"] = 0.5f; w["birds"] = 0.3f; }
                    break;
                case DungeonBuilder.Look.Ruins:
                    if (id == 84) { w["howl"] = 0.4f; }
                    else if (id == 91) { w["sea"] = 0.35f; w["forest_wind"] = 0.2f; }
                    else w["forest_wind"] = 0.35f;
                    break;
                default:
                    w["deepwind"] = 0.22f; break;
            }
        }

        public static void Set(DungeonBuilder.Look look, int mapId)
        {
            Init();
            var want = new Dictionary<string, float>();
            Mix(want, look, mapId);
            // Drips in Tick depend on this flag, even when no layer is playing.
            underground = DungeonBuilder.Indoor(mapId);

            // fade what isn't wanted, bring up what is, and start missing layers lazily
            foreach (var l in layers) l.Value.target = 0f;
            // Layers missing from the new mix keep target 0 and fade out, but their sources stay
            // and can be reused later.
            foreach (var w in want)
            {
                if (!layers.TryGetValue(w.Key, out var l))
                {
                    var clip = Clip(w.Key);
                    // A name with no clip is skipped, so that layer never exists.
                    if (clip == null) continue;
                    var src = root.AddComponent<AudioSource>();
                    src.clip = clip; src.loop = true; src.playOnAwake = false;
                    // The source starts silent so that Tick fades it in rather than cutting it in.
                    src.spatialBlend = 0f; src.volume = 0f; src.priority = 200;
                    src.time = Random.value * clip.length;      // so layers don't start in phase
                    src.Play();
                    l = new Layer { src = src };
                    layers[w.Key] = l;
                }
                // An existing layer keeps its playback position and just gets a new target.
                l.target = w.Value;
            }
        }

        public static string Describe()
        {
            var sb = new StringBuilder();
            // Lists the layers that are either wanted or still audible while fading out.
            foreach (var l in layers)
                if (l.Value.src != null && (l.Value.target > 0 || l.Value.src.volume > 0.001f))
                    sb.Append(l.Key + " " + l.Value.src.volume.ToString("0.00") + (l.Value.src.isPlaying ? "" : "(paused)") + "  ");
            return sb.ToString().Trim();
        }

        public static void Tick(float duck, float crowd = 1f)
        {
            Duck = duck;
            CrowdLevel = Mathf.MoveTowards(CrowdLevel, crowd, Time.unscaledDeltaTime * 1.2f);
            // Duck and CrowdLevel are updated even when this early return is taken, so PlaceHum
            // keeps seeing current values.
            if (layers.Count == 0 && !underground) return;
            float dt = Time.unscaledDeltaTime;
            foreach (var kv in layers)
            {
                var l = kv.Value;
                if (l.src == null) continue;
                // fades run in unscaled time
                float want = l.target * (Sfx.Muted ? 0f : Volume) * duck;
                // At 0.3 per second, a layer with target 0.5 at volume 0.7 and duck 1 rises from 0
                // to 0.35 in about 1.2 seconds.
                l.src.volume = Mathf.MoveTowards(l.src.volume, want, dt * 0.3f);
                // pause a silent source and resume it when it's wanted again
                if (l.target <= 0f && l.src.volume <= 0.001f && l.src.isPlaying) l.src.Pause();
                else if (l.target > 0f && !l.src.isPlaying) l.src.UnPause();
            }
            // While ducked below 0.6, the drip timer stops counting down.
            if (underground && duck > 0.6f)
            {
                dripTimer -= dt;
                // The next drip comes 5 to 13 seconds later, at a random pitch from 0.8 to 1.3.
                if (dripTimer <= 0f) { Sfx.Play("drip", 0.35f * Volume / 0.7f, Random.Range(0.8f, 1.3f)); dripTimer = Random.Range(5f, 13f); }
            }
        }
    }

    // A positional looping sound tied to a place; its volume follows the camera's distance to it.
    public class PlaceHum : MonoBehaviour
    {
        public float baseVolume = 0.5f;
        public float minDistance = 2f;
        public float maxDistance = 14f;

        /// <summary>
        /// Registry of enabled hums, kept by OnEnable and OnDisable, which Describe walks.
        /// </summary>
        private static readonly List<PlaceHum> all = new List<PlaceHum>();
        private bool isCrowd;

        /// <summary>
        /// Does nothing if the clip is missing; the position is set after parenting, so worldPos is
        /// in world space.
        /// </summary>
        public static void Add(Transform parent, Vector3 worldPos, string clipName, float volume, float minDistance, float maxDistance)
        {
            var clip = Ambience.Clip(clipName);
            if (clip == null) return;
            var go = new GameObject("Hum " + clipName);
            go.transform.SetParent(parent, false);
            go.transform.position = worldPos;
            var src = go.AddComponent<AudioSource>();
            src.clip = clip; src.loop = true;
            src.spatialBlend = 1f; src.dopplerLevel = 0f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 1f;
            src.maxDistance = 500f;      // attenuation is done by hand in Level
            src.volume = 0f;
            src.time = Random.value * clip.length;
            src.playOnAwake = false;
            src.priority = 190;
            src.Play();
            var hum = go.AddComponent<PlaceHum>();
            hum.baseVolume = volume; hum.minDistance = minDistance; hum.maxDistance = maxDistance;
            // Only these two clip names follow Ambience.CrowdLevel.
            hum.isCrowd = clipName == "crowd" || clipName == "village";
        }

        private void OnEnable() { all.Add(this); }
        private void OnDisable() { all.Remove(this); }
        private void Start() { src = GetComponent<AudioSource>(); }
        private AudioSource src;

        private float Level(Vector3 listener)
        {
            // With min 2 and max 14, distance 8 gives g = 6/12 = 0.5 and a gain of 0.5. Distances
            // of 2 or less give 1, and 14 or more give 0; the Max keeps the division finite when
            // min equals max.
            float t = Vector3.Distance(listener, transform.position);
            float g = Mathf.Clamp01((maxDistance - t) / Mathf.Max(0.01f, maxDistance - minDistance));
            return g * g * (3f - 2f * g);                         // smoothstep, so leaving the place doesn't cut it off
        }

        private void Update()
        {
            var cam = Camera.main;
            if (src == null || cam == null) return;
            float v = baseVolume * Level(cam.transform.position) * (Sfx.Muted ? 0f : Ambience.Volume) * Ambience.Duck
                      * (isCrowd ? Ambience.CrowdLevel : 1f);
            src.volume = v;
            // A near-silent hum is paused rather than stopped, so it resumes where it left off.
            if (v < 0.002f) { if (src.isPlaying) src.Pause(); }
            else if (!src.isPlaying) src.UnPause();
        }

        // what is actually sounding, and where from
        public static string Describe()
        {
            var cam = Camera.main;
            if (cam == null) return "";
            var sb = new StringBuilder();
            foreach (var h in all)
            {
                if (h == null) continue;
                // Reports base volume times distance gain only, so the value ignores mute, Volume,
                // Duck and CrowdLevel.
                float v = h.baseVolume * h.Level(cam.transform.position);
                if (v > 0.002f) sb.Append(h.name.Replace("Hum ", "") + "@" + Vector3.Distance(cam.transform.position, h.transform.position).ToString("0.0") + "m=" + v.ToString("0.00") + "  ");
            }
            return sb.Length > 0 ? sb.ToString().Trim() : "(silent)";
        }
    }
}
