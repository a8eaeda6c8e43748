using UnityEngine;
using System.Collections.Generic;

namespace DragonWars
{
	// Enemy name → rigged character. The name is the whole mapping: nothing else
	// needs to know which foes have a model.
	//
	// A foe without an entry here just keeps its painted sprite, so the move from
	// paper to bone costs nothing until we want it.
	public static class Foe3D
	{
		/// <summary>
		/// Keys must match MonsterType names exactly. Several foes share one model key and differ
		/// only by scale, e.g. "Ogre" is orc_02 drawn at 1.25 times the size of a "Purgatory
		/// Guard".
		/// </summary>
		static readonly Dictionary<string, (string key, float scale)> map = new Dictionary<string, (string, float)>()
		{
			// --- the wilds, by daylight -------------------------------------------------
			{ "Road Bandit",       ("goblin_01",   1.0f) },
			{ "Bushy-haired Loon", ("goblin_02",   1.0f) },
			{ "Rowdy Drunk",       ("zombie_01",   1.0f) },
			{ "Fever-crazed Man",  ("zombie_02",   1.0f) },
			{ "Desperate Slave",   ("zombie_01",   0.95f)},

			// --- the purgatory circuit -------------------------------------------------
			{ "Mad Cultist",       ("elf dark_01", 1.0f) },
			{ "Serpent Man",       ("elf dark_02", 1.0f) },
			{ "Crazed Militiaman", ("orc_01",      0.95f)},

			// --- gatekeepers and named fodder -------------------------------------------
			{ "Purgatory Guard",   ("orc_02",      1.0f) },
			{ "Ogre",              ("orc_02",      1.25f)},
			{ "Horned Warden",     ("orc_01",      1.35f)},
			{ "Spawn of Namtar",   ("orc_02",      1.5f) },
			{ "Bone Walker",       ("skeleton_01", 1.0f) },
			{ "Ash Wraith",        ("skeleton_02", 1.05f)},
		};

		// scale is returned separately so the model lands at the size the old billboard had —
		// heights differ per character, and tuning belongs in this table.
		public static FoeModels.Entry ModelFor(MonsterType t, out float scale)
		{
			// Set before any early return, so a caller that gets null still reads a scale of 1.
			scale = 1f;
			var lib = FoeModels.Get();
			if (lib == null || !map.TryGetValue(t.name, out var hit)) return null;
			var e = lib.Find(hit.key);
			// A foe falls back to its sprite here too, when the library lacks the key or the entry
			// has no prefab.
			if (e == null || e.prefab == null) return null;
			scale = hit.scale;
			return e;
		}
	}
}
