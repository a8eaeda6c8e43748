/*
 * Spawn turns an effect path into a live particle object: it loads the prefab from Resources under
 * ETFX, keeps it in a static cache keyed by path, places an instance facing the camera, scales it
 * and schedules its removal. The constants are the usual paths passed in.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
	// ETFX particle prefabs, played at combat events. Chosen for a low-poly light-and-shadow
	// world: crisp, geometry-ish bursts rather than soft white puffs.
	public static class Vfx
	{
		/// <summary>
		/// Paths are relative to Resources/ETFX; Spawn adds that prefix, so these must not include
		/// it.
		/// </summary>
		public const string Blood      = "Prefabs/Combat/Blood/Red/BloodSplatDirectional";
		public const string Punch      = "Prefabs/Combat/Brawling/Toon/Directional/ToonPunchMedium";
		public const string Slash      = "Prefabs/Combat/Sword/Hit/SwordHit/SwordHitRed";
		public const string Crit       = "Prefabs/Combat/Sword/Hit/SwordHitCritical/SwordHitRedCritical";
		public const string Fire       = "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire";
		public const string Frost      = "Prefabs/Combat/Explosions/FrostExplosion/FrostExplosion";
		public const string Sun        = "Prefabs/Combat/Explosions/StarIntenseExplosion/StarIntenseExplosionOrange";
		public const string Nature     = "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen";
		public const string Heal       = "Prefabs/Interactive/Healing/HealOnce";
		public const string Buff       = "Prefabs/Combat/Magic/Buff/MagicBuffBlue";
		public const string FoeDeath   = "Prefabs/Combat/Death/Souls/SoulEvilDeath";
		public const string HeroDeath  = "Prefabs/Combat/Death/Souls/SoulGenericDeath";
		public const string Shield     = "Prefabs/Combat/Shield/ShieldSoftBlue";
		public const string Stars      = "Prefabs/Combat/Brawling/Stun/StunnedCirclingStarsSimple";
		public const string LevelUp    = "Prefabs/Interactive/Level Up/Nova/LevelupNovaYellow";
		public const string Coins      = "Prefabs/Interactive/Money/Coins/GoldCoinBlast";

		/// <summary>
		/// Lives for the whole run; a path that failed to load is cached as null, so Resources is
		/// asked only once for it.
		/// </summary>
		static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();

		public static GameObject Spawn(string name, Vector3 pos, Camera cam, float scale = 1f, float life = 4f)
		{
			if (!cache.TryGetValue(name, out var prefab))
				cache[name] = prefab = Resources.Load<GameObject>("ETFX/" + name);
			if (prefab == null) return null;
			// The effect's forward axis points back at the camera, so directional bursts spray
			// toward the viewer.
			var rot = cam != null ? Quaternion.LookRotation(-cam.transform.forward) : Quaternion.identity;
			var go = Object.Instantiate(prefab, pos, rot);
			// Multiplies the prefab's own scale: scale 2 on a prefab authored at 0.5 gives 1.
			go.transform.localScale *= scale;
			// Removed after life seconds whether or not its particles have finished.
			Object.Destroy(go, life);
			return go;
		}
	}
}
