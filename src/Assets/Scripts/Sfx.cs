using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
	// Pooled one-shots. Clips live at Resources/DragonWars/sfx/<group>_<variant>,
	// so call sites ask by group and get a random variant — swapping the stock packs
	// for custom recordings is a matter of dropping new files in, not rewriting code.
	public static class Sfx
	{
		/// <summary>
		/// Built once by Init and never refilled; clips added to Resources later are not picked up
		/// while the game runs.
		/// </summary>
		static Dictionary<string, AudioClip[]> groups;
		static AudioSource[] pool;
		static int next;

		static void Init()
		{
			if (groups != null) return;
			var all = new Dictionary<string, List<AudioClip>>();
			foreach (var c in Resources.LoadAll<AudioClip>("DragonWars/sfx"))
			{
				// Group is the name up to the last underscore: "sword_swing_2" goes to
				// "sword_swing". A name with no underscore, or one only at index 0, is a group on
				// its own.
				int us = c.name.LastIndexOf('_');
				string g = us > 0 ? c.name.Substring(0, us) : c.name;
				if (!all.TryGetValue(g, out var l)) all[g] = l = new List<AudioClip>();
				l.Add(c);
			}
			groups = new Dictionary<string, AudioClip[]>();
			foreach (var kv in all) groups[kv.Key] = kv.Value.ToArray();

			Debug.Log("Sfx: loaded " + groups.Count + " sound groups; listeners in scene: "
				+ Object.FindObjectsOfType<AudioListener>().Length
				+ (AudioListener.pause ? " (PAUSED)" : "") + " volume " + AudioListener.volume);

			var go = new GameObject("Sfx");
			Object.DontDestroyOnLoad(go);
			pool = new AudioSource[10];
			for (int i = 0; i < pool.Length; i++)
			{
				pool[i] = go.AddComponent<AudioSource>();
				pool[i].playOnAwake = false;
				pool[i].spatialBlend = 0f; // 2D, always
			}
		}

		/// <summary>
		/// Read from PlayerPrefs only once, when the class first loads.
		/// </summary>
		public static float Volume = PlayerPrefs.GetFloat("sfxVol", 1f);
		public static float Master = PlayerPrefs.GetFloat("masterVol", 1f);
		public static bool  Muted        // the options' effects switch, kept between runs
		{
			get { return PlayerPrefs.GetInt("sfxMuted", 0) != 0; }
			set { PlayerPrefs.SetInt("sfxMuted", value ? 1 : 0); }
		}

		public static void Play(string group, float volume = 1f, float pitch = 1f)
		{
			// Checked before Init, so nothing is loaded or pooled while effects are muted.
			if (Muted) return;
			Init();
			if (!groups.TryGetValue(group, out var clips) || clips.Length == 0) return;
			// Ten sources used in turn; an eleventh overlapping sound shares a source with the
			// first.
			var src = pool[next];
			next = (next + 1) % pool.Length;
			src.pitch = pitch * Random.Range(0.94f, 1.06f); // variation: no two swings sound identical
			src.PlayOneShot(clips[Random.Range(0, clips.Length)], volume * Volume);
		}
	}
}
