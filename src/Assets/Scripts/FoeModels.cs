using System;
using UnityEngine;

namespace DragonWars
{
	// The model library — a ScriptableObject holding prefab → clip links; the table
	// in Foe3D decides which foe gets which entry.
	public class FoeModels : ScriptableObject
	{
		[Serializable] public class Entry
		{
			public string key;        // what Foe3D asks for
			public GameObject prefab; // skeleton + mesh
			public AnimationClip idle, hit, attack, death;
		}

		public Entry[] entries = new Entry[0];

		public Entry Find(string key)
		{
			// Null entries are skipped, and the first entry with a matching key wins, so later
			// duplicates are never returned.
			foreach (var e in entries) if (e != null && e.key == key) return e;
			return null;
		}

		static FoeModels loaded;
		/// <summary>
		/// Once tried, a failed load is never retried, and Get keeps returning null for the rest of
		/// the session.
		/// </summary>
		static bool tried;

		// Loaded once, on first ask — a missing asset simply means nothing downstream
		// ever finds a model.
		public static FoeModels Get()
		{
			if (!tried)
			{
				tried = true;
				loaded = Resources.Load<FoeModels>("DragonWars/FoeModels");
			}
			return loaded;
		}
	}
}
