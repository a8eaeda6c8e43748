/*
 * Defines monster species as stat templates and creates battle instances from them. Each
 * MonsterType is built by its constructor, and the chained Stats call in the same expression then
 * overwrites its combat values. A Monster keeps a reference to its type, rolls its own hit points,
 * asks for a portrait texture and holds per-fight state such as skipped rounds and modifiers.
 * Bestiary holds the surface and underworld rosters, plus a keyword table that ForText uses to map
 * an encounter line to a species.
 */
using System;
using UnityEngine;

namespace DragonWars
{
    public class MonsterType
    {
        public string name;
        public int hp, attack, xp, ac;     // per-battle species stats
        public int av = 3, dv = 3;         // attack and defence values
        public int dmin = 1, dmax = 4;     // damage range per blow
        public Color color;          // shade for the placeholder portrait
        public int horns;
        public float size;
        public int shape;            // body shape index for the placeholder portrait

        public MonsterType(string name, int hp, int attack, int xp, Color color, int horns, float size, int shape = 1)
        {
            this.name = name;
            // dmax starts from attack, raised to at least 2 (attack 1 gives 2, attack 8 gives 8).
            // Every table entry in Bestiary then replaces it through Stats.
            this.dmax = Mathf.Max(2, attack);
            this.hp = hp;
            this.attack = attack;
            this.xp = xp;
            this.color = color;
            this.horns = horns;
            this.size = size;
            this.shape = shape;
        }

        /// <summary>
        /// Overwrites the five combat values in place and returns the same instance. This lets it
        /// be chained onto the constructor inside an array or field initializer.
        /// </summary>
        public MonsterType Stats(int av, int dv, int ac, int dmin, int dmax)
        {
            this.av = av; this.dv = dv; this.ac = ac; this.dmin = dmin; this.dmax = dmax;
            return this;
        }
    }

    /// <summary>
    /// Each instance is one combatant. Its hit points and modifiers change during a fight, while
    /// the shared MonsterType stays untouched.
    /// </summary>
    public class Monster
    {
        public MonsterType type;
        public int hp;
        public Texture2D art;
        public int skip;             // rounds to skip
        public int avMod, dvMod;     // attack and defence modifiers
        public bool disarmed;

        public bool Alive => hp > 0;

        // Applies a hit; returns the damage taken (armour soaks ac points, at least 1 gets through).
        public int TakeHit(int raw)
        {
            // Armour subtracts from the raw blow but never lowers it below 1. Raw 5 against ac 2
            // deals 3; raw 1 against ac 2 still deals 1. hp can drop below zero, and Alive reads
            // anything at or under 0 as dead.
            int taken = Mathf.Max(1, raw - type.ac);
            hp -= taken;
            return taken;
        }

        public Monster(MonsterType t)
        {
            type = t;
            // Random.Range with int arguments excludes its upper bound, so the bonus runs from 0
            // to hp/3. An Ogre (24) starts with 24 to 32 hit points, and a Vermin Swarm (6) with 6
            // to 8.
            hp = t.hp + UnityEngine.Random.Range(0, t.hp / 3 + 1);
            art = ProceduralArt.MonsterPortrait(t);
        }
    }

    // Encounter atmosphere: scans encounter lines for theme keywords
    // and picks the first opponent whose theme fits the prose.
    public static class Bestiary
    {
        // Surface encounters.
        public static readonly MonsterType[] Surface = new[]
        {   // hp, attack, xp, colour, horns, size, shape; then AV, DV, armour, damage range
            new MonsterType("Road Bandit", 9, 4, 40, new Color(0.70f, 0.45f, 0.30f), 0, 0.80f, 1).Stats(3, 3, 0, 1, 4),
            new MonsterType("Marsh Serpent", 11, 4, 50, new Color(0.30f, 0.75f, 0.35f), 0, 0.90f, 2).Stats(3, 4, 0, 1, 4),
            new MonsterType("Mad Cultist", 10, 5, 55, new Color(0.65f, 0.30f, 0.70f), 0, 0.85f, 3).Stats(4, 3, 0, 2, 5),
            new MonsterType("Ogre", 24, 8, 120, new Color(0.45f, 0.55f, 0.35f), 0, 1.10f, 1).Stats(4, 2, 1, 3, 8),
        };

        // Opponents that encounter text is matched against.
        private static readonly MonsterType Loon = new MonsterType("Bushy-haired Loon", 8, 4, 30, new Color(0.75f, 0.6f, 0.4f), 0, 0.85f, 1).Stats(3, 3, 0, 1, 4);
        private static readonly MonsterType Drunk = new MonsterType("Rowdy Drunk", 9, 4, 25, new Color(0.7f, 0.5f, 0.45f), 0, 0.9f, 1).Stats(2, 2, 0, 1, 4);
        private static readonly MonsterType Feverish = new MonsterType("Fever-crazed Man", 8, 4, 30, new Color(0.65f, 0.7f, 0.5f), 0, 0.85f, 3).Stats(3, 2, 0, 1, 5);
        private static readonly MonsterType Vermin = new MonsterType("Vermin Swarm", 6, 3, 20, new Color(0.45f, 0.35f, 0.25f), 0, 0.8f, 2).Stats(4, 5, 0, 1, 3);
        private static readonly MonsterType Dog = new MonsterType("Big Dog", 12, 5, 45, new Color(0.55f, 0.4f, 0.3f), 0, 0.9f, 2).Stats(4, 4, 0, 2, 5);
        private static readonly MonsterType SerpentMan = new MonsterType("Serpent Man", 14, 5, 80, new Color(0.3f, 0.7f, 0.45f), 0, 1.0f, 1).Stats(4, 3, 1, 2, 6);
        private static readonly MonsterType Tree = new MonsterType("Angry Tree", 20, 6, 90, new Color(0.35f, 0.5f, 0.25f), 0, 1.15f, 1).Stats(3, 1, 2, 2, 7);
        private static readonly MonsterType Militia = new MonsterType("Crazed Militiaman", 11, 5, 50, new Color(0.6f, 0.55f, 0.35f), 0, 0.95f, 1).Stats(4, 3, 1, 2, 5);
        private static readonly MonsterType Guard = new MonsterType("Purgatory Guard", 14, 6, 70, new Color(0.5f, 0.55f, 0.65f), 0, 1.0f, 1).Stats(5, 3, 2, 2, 6);
        private static readonly MonsterType Slave = new MonsterType("Desperate Slave", 8, 3, 25, new Color(0.6f, 0.5f, 0.45f), 0, 0.85f, 1).Stats(2, 2, 0, 1, 3);
        private static readonly MonsterType Wraith = new MonsterType("Ash Wraith", 18, 7, 150, new Color(0.45f, 0.5f, 0.9f), 0, 1.0f, 3).Stats(6, 5, 0, 3, 7);
        private static readonly MonsterType Bandit = new MonsterType("Road Bandit", 9, 4, 40, new Color(0.7f, 0.45f, 0.3f), 0, 0.8f, 1).Stats(3, 3, 0, 1, 4);
        private static readonly MonsterType Snake = new MonsterType("Marsh Serpent", 11, 4, 50, new Color(0.3f, 0.75f, 0.35f), 0, 0.9f, 2).Stats(3, 4, 0, 1, 4);

        // Prose theme keywords to opponents.
        private static readonly (string key, MonsterType type)[] Themes =
        {
            ("loon", Loon), ("drunk", Drunk), ("fever", Feverish), ("vermin", Vermin), ("dogs", Dog),
            ("serpent men", SerpentMan), ("trees", Tree), ("militia", Militia), ("the guard", Guard),
            ("slaves", Slave), ("wraith", Wraith), ("bandits", Bandit), ("snakes", Snake),
        };

        // Underworld encounters.
        public static readonly MonsterType[] Underworld =
        {
            new MonsterType("Bone Walker", 16, 6, 100, new Color(0.85f, 0.85f, 0.8f), 0, 0.9f, 1).Stats(5, 3, 1, 2, 6),
            new MonsterType("Ash Wraith", 18, 7, 150, new Color(0.45f, 0.5f, 0.9f), 0, 1.0f, 3).Stats(6, 5, 0, 3, 7),
            new MonsterType("Horned Warden", 32, 9, 250, new Color(0.85f, 0.25f, 0.2f), 2, 1.15f, 1).Stats(7, 4, 3, 4, 9),
            new MonsterType("Spawn of Namtar", 46, 12, 400, new Color(0.9f, 0.55f, 0.15f), 3, 1.25f, 1).Stats(8, 5, 3, 5, 12),
        };

        /// <summary>
        /// Lower-cases the line once and tests each key as a plain substring in table order, so the
        /// earlier entry wins a tie. A line mentioning both drunk and dogs yields Rowdy Drunk. A
        /// key inside a longer word also matches. Plural keys such as bandits are not found in a
        /// line that only says bandit. Returns null when no key occurs.
        /// </summary>
        public static MonsterType ForText(string line)
        {
            var lower = line.ToLowerInvariant();
            foreach (var (key, type) in Themes)
                if (lower.Contains(key))
                    return type;
            return null;
        }
    }

}
