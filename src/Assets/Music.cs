/*
 * Plays background music by key, driven entirely by Tick, which expects to be called every frame
 * with the wanted key. Tracks are created lazily on one persistent host object and cached. On each
 * Tick, every cached track's volume moves toward its target at a fixed rate; silent tracks are
 * paused and the audible one is unpaused. The mute switch and volume live in PlayerPrefs, and the
 * M and X keys toggle music and sound-effect muting.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    // Background music: one looping source per song. The current track fades to a fixed
    // level; the others fade out and pause, resuming where they left off when picked again.
    public static class Music
    {
        /// <summary>
        /// Maps the keys passed to Tick onto clip names under Resources/DragonWars/music. A key not
        /// listed here plays nothing.
        /// </summary>
        private static readonly Dictionary<string, string> files = new Dictionary<string, string>
        {
            { "title", "01_Title Screen" },
            { "game", "02_In-Game BGM" },
            { "combat", "03_Combat" },
            { "ending", "04_Ending" },
        };

        private const float Fade = 1.2f;          // seconds for a full fade
        private const float Level = 0.45f;        // resting volume of the playing track

        /// <summary>
        /// A null value records a clip that failed to load, so Resources.Load is not retried. Keys
        /// missing from files are never cached.
        /// </summary>
        private static readonly Dictionary<string, Track> tracks = new Dictionary<string, Track>();
        private static GameObject host;
        /// <summary>
        /// Starts empty, so the first Tick with any key counts as a change.
        /// </summary>
        private static string current = "";
        public static bool Muted                  // the options' music switch, kept between runs
        {
            get { return PlayerPrefs.GetInt("musicMuted", 0) != 0; }
            set { PlayerPrefs.SetInt("musicMuted", value ? 1 : 0); }
        }
        /// <summary>
        /// Read once from PlayerPrefs when the class initialises; this class never writes it back.
        /// </summary>
        public static float Volume;               // mirrors the saved volume pref (0…1)

        private static float nextAudit;           // diagnostics: periodic dump under -selftest
        private static readonly bool audit = System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-selftest") >= 0;

        private class Track
        {
            public AudioSource src;
            public float vol;           // current fade volume
            public bool started;        // playback begins once, ever
        }

        /// <summary>
        /// The saved volume defaults to 1 when no pref exists.
        /// </summary>
        static Music() => Volume = PlayerPrefs.GetFloat("musicVol", 1f);

        // Resolves the named track's source, loading it on first use.
        private static Track Get(string key)
        {
            if (tracks.TryGetValue(key, out Track t))
                return t;
            if (!files.TryGetValue(key, out string file))
                return null;
            var clip = Resources.Load<AudioClip>("DragonWars/music/" + file);
            if (clip == null)
            {
                tracks[key] = null;
                return null;
            }
            if (host == null)
            {
                host = new GameObject("Music");
                // A single host carries every source and survives scene loads, so music keeps
                // playing across scenes.
                Object.DontDestroyOnLoad(host);
            }
            var src = host.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            // Sources start silent and stopped; Tick starts them and sets their volume.
            src.playOnAwake = false;
            src.spatialBlend = 0f;
            src.volume = 0f;
            Track result = new Track { src = src };
            tracks[key] = result;
            return result;
        }

        // Under -selftest, logs what the audio engine sees every five seconds.
        private static void Audit()
        {
            // nextAudit starts at 0, so the first call under -selftest logs at once. Unscaled time
            // keeps the five-second interval steady while the game is paused.
            if (!audit || Time.unscaledTime < nextAudit)
                return;
            nextAudit = Time.unscaledTime + 5f;
            int playing = 0;
            float loudest = 0f;
            foreach (var s in Object.FindObjectsOfType<AudioSource>())
                if (s.isPlaying)
                {
                    playing++;
                    loudest = Mathf.Max(loudest, s.volume);
                }
            var cfg = AudioSettings.GetConfiguration();
            Debug.Log($"[Audio] music '{current}' volume pref {Volume} muted {Muted}; " +
                      $"sources playing {playing} (loudest {loudest:0.00}); " +
                      $"sfx pref {Sfx.Volume} ambience pref {Ambience.Volume}; " +
                      $"listener volume {AudioListener.volume} paused {AudioListener.pause}; " +
                      $"output {cfg.sampleRate} Hz {cfg.speakerMode}");
        }

        public static void Tick(string want)
        {
            // keyboardControl 0 means no GUI control has keyboard focus, so typing M or X into a
            // text field does not toggle muting.
            if (Input.GetKeyDown(KeyCode.M) && GUIUtility.keyboardControl == 0)
                Muted = !Muted;
            if (Input.GetKeyDown(KeyCode.X) && GUIUtility.keyboardControl == 0)
                Sfx.Muted = !Sfx.Muted;

            // Sfx.Master scales every sound the game makes.
            AudioListener.volume = Sfx.Master;
            Audit();

            if (want != current)
            {
                current = want;
                Track t = Get(want);
                // Play is used only the first time a track is wanted. After that the fade loop
                // resumes it with UnPause, so it continues from where it was paused.
                if (t != null && !t.started)
                {
                    t.started = true;
                    t.src.Play();
                }
            }

            // Unscaled delta time lets fades run while timeScale is zero.
            float dt = Time.unscaledDeltaTime;
            foreach (var kv in tracks)
            {
                Track t = kv.Value;
                if (t == null)
                    continue;
                float target = (!Muted && kv.Key == current) ? Level * Volume : 0f;
                // The step is Level per Fade seconds, so a full fade from 0 to 0.45 takes 1.2 s.
                // At Volume 0.5 the target is 0.225, reached in 0.6 s. Every track but the current
                // one, or all tracks when muted, heads to 0.
                t.vol = Mathf.MoveTowards(t.vol, target, dt / Fade * Level);
                t.src.volume = t.vol;
                // A track is paused only once it is fully silent, which keeps its playback
                // position. The wanted track is unpaused as soon as its target rises above 0.
                if (t.vol <= 0f && target <= 0f && t.src.isPlaying)
                    t.src.Pause();
                else if (target > 0f && !t.src.isPlaying)
                    t.src.UnPause();
            }
        }
    }
}
