/*
 * Holds the game's spell catalogue and answers lookups by spell name and by scroll name. Thirteen
 * public definitions and a second private table built through a defaulting helper are joined, on
 * first use, into one cached array, with the thirteen first. Name lookup and scroll lookup both
 * search that array in that order, so the first match wins. Scroll lookup cuts the name at '@' and
 * keeps only its letters. It then tries an alias table, then an exact match on squashed spell
 * names, then a prefix match.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DragonWars
{
    /// <summary>
    /// Every spell: the thirteen the book opens with, and the rest, discovered later
    /// or learned from scrolls. Each entry names its school, what it does, its power
    /// cost and the values it works with.
    /// </summary>
    public static class Spells
    {
        // --- the thirteen the book opens with ---------------------------------------------

        public static readonly SpellDef MageFire = new SpellDef
        {
            name = "Mage Fire", school = Skill.LowMagic, kind = SpellKind.FoeOne,
            lo = 1, hi = 8, power = 2, note = "1-8 damage, one foe",
        };
        public static readonly SpellDef Charm = new SpellDef
        {
            name = "Charm", school = Skill.LowMagic, kind = SpellKind.AvOne,
            lo = 1, hi = 2, bonus = 1, power = 3, note = "+1 AV this fight, heals 1-2",
        };
        public static readonly SpellDef LesserHeal = new SpellDef
        {
            name = "Lesser Heal", school = Skill.LowMagic, kind = SpellKind.HealOne,
            lo = 1, hi = 4, power = 2, note = "heal 1-4",
        };
        public static readonly SpellDef Luck = new SpellDef
        {
            name = "Luck", school = Skill.LowMagic, kind = SpellKind.DvOne,
            bonus = 2, power = 3, note = "+2 DV this fight",
        };
        /// <summary>
        /// Sets no power, unlike the fixed-cost entries. The variable flag marks the range as
        /// damage per power spent, as the note reads, and the variable entries in More pass 0 power
        /// explicitly.
        /// </summary>
        public static readonly SpellDef ElvarsFire = new SpellDef
        {
            name = "Elvar's Fire", school = Skill.HighMagic, kind = SpellKind.FoeAll,
            lo = 1, hi = 6, variable = true, note = "1-6 per power to every foe",
        };
        public static readonly SpellDef IceChill = new SpellDef
        {
            name = "Ice Chill", school = Skill.HighMagic, kind = SpellKind.FoeOne,
            lo = 4, hi = 24, power = 6, note = "4-24 damage, one foe",
        };
        public static readonly SpellDef SunStroke = new SpellDef
        {
            name = "Sun Stroke", school = Skill.SunMagic, kind = SpellKind.FoeOne,
            lo = 1, hi = 8, variable = true, note = "1-8 per power, one foe",
        };
        public static readonly SpellDef SunLight = new SpellDef
        {
            name = "Sun Light", school = Skill.SunMagic, kind = SpellKind.HealOne,
            lo = 1, hi = 6, power = 3, note = "heal 1-6",
        };
        public static readonly SpellDef HolyAim = new SpellDef
        {
            name = "Holy Aim", school = Skill.SunMagic, kind = SpellKind.AvAll,
            bonus = 2, power = 5, note = "+2 AV for the party",
        };
        public static readonly SpellDef ArmorOfLight = new SpellDef
        {
            name = "Armor of Light", school = Skill.SunMagic, kind = SpellKind.AcOne,
            bonus = 2, power = 6, note = "+2 AC this fight",
        };
        public static readonly SpellDef DeathCurse = new SpellDef
        {
            name = "Death Curse", school = Skill.DruidMagic, kind = SpellKind.FoeOne,
            lo = 3, hi = 18, power = 6, note = "3-18 damage, one foe",
        };
        public static readonly SpellDef GreaterHealing = new SpellDef
        {
            name = "Greater Healing", school = Skill.DruidMagic, kind = SpellKind.HealOne,
            lo = 1, hi = 6, power = 4, note = "heal 1-6",
        };
        public static readonly SpellDef CureAll = new SpellDef
        {
            name = "Cure All", school = Skill.DruidMagic, kind = SpellKind.HealAll,
            lo = 1, hi = 8, power = 6, note = "heal 1-8 for the whole party",
        };

        /// <summary>
        /// Static field initializers run in textual order, so this array must stay below the
        /// thirteen fields it lists. Placed above them, it would capture nulls. Its order is also
        /// the first part of the search order used by All.
        /// </summary>
        static readonly SpellDef[] Core =
        {
            MageFire, Charm, LesserHeal, Luck,
            ElvarsFire, IceChill, SunStroke, SunLight, HolyAim, ArmorOfLight, DeathCurse,
            GreaterHealing, CureAll,
        };

        // --- the rest, as the reader discovers them ---------------------------------------

        const Skill Low = Skill.LowMagic, High = Skill.HighMagic, Sun = Skill.SunMagic, Druid = Skill.DruidMagic;
        /// <summary>
        /// Every entry goes through S, so any named argument left out takes S's default: 0 for lo,
        /// hi, bonus and turns, false for the flags, null for special and Stat.Av for stat. For
        /// example, Scare and Insect Plague give no stat and so carry Stat.Av, which matches
        /// Scare's "+2 AV" note. Special tags are not unique: "traps" and "stone" each appear on
        /// two spells.
        /// </summary>
        static readonly SpellDef[] More =
        {
            S("Disarm", Low, SpellKind.DisarmOne, 4, "one foe loses its weapon (claws are unaffected)"),
            S("Mage Light", Low, SpellKind.Field, 2, "light for a while, cast from the sheet", special: "light"),
            S("Zak's Speed", Low, SpellKind.StatAll, 10, "+15 Dexterity for the party this fight", bonus: 15, stat: Stat.Dex),
            S("Prison", Low, SpellKind.StunAll, 8, "pins every foe for the whole fight", turns: 6),
            S("Kill Ray", Low, SpellKind.FoeOne, 15, "10-80 damage, one foe", lo: 10, hi: 80),
            S("Fire Light", High, SpellKind.FoeOne, 0, "1-8 per power, one foe", lo: 1, hi: 8, variable: true),
            S("Poog's Vortex", High, SpellKind.FoeAll, 0, "2-8 per power, every foe", lo: 2, hi: 8, variable: true),
            S("Big Chill", High, SpellKind.FoeAll, 12, "4-24 damage to every foe", lo: 4, hi: 24),
            S("Mystic Might", High, SpellKind.StatOne, 4, "+8 Strength this fight", bonus: 8, stat: Stat.Str),
            S("Cowardice", High, SpellKind.StunAll, 3, "frightened foes lose 2 turns", turns: 2),
            S("Dazzle", High, SpellKind.StunOne, 3, "one foe loses 2 turns", turns: 2),
            S("Reveal Glamour", High, SpellKind.Field, 2, "dispels illusions, cast from the sheet", special: "glamour"),
            S("Vorn's Guard", High, SpellKind.StatAll, 6, "+2 AC for the party this fight", bonus: 2, stat: Stat.Ac),
            S("Sala's Swift", High, SpellKind.StatOne, 5, "+8 Dexterity this fight", bonus: 8, stat: Stat.Dex),
            S("Group Heal", High, SpellKind.HealAll, 6, "heal 1-6 for the whole party", lo: 1, hi: 6),
            S("Air Summon", High, SpellKind.Summon, 4, "conjures an air elemental"),
            S("Earth Summon", High, SpellKind.Summon, 4, "conjures an earth elemental"),
            S("Water Summon", High, SpellKind.Summon, 4, "conjures a water elemental"),
            S("Fire Summon", High, SpellKind.Summon, 4, "conjures a fire elemental"),
            S("Sense Traps", High, SpellKind.Field, 2, "guides you past traps, cast from the sheet", special: "traps"),
            S("Cloak Arcane", High, SpellKind.Field, 4, "+2 AC for the party in the next fights, cast from the sheet", special: "cloak"),
            S("Rage of Mithras", Sun, SpellKind.FoeOne, 0, "1-6 per power, one foe at long range", lo: 1, hi: 6, variable: true),
            S("Fire Storm", Sun, SpellKind.FoeAll, 20, "6-36 damage to every foe", lo: 6, hi: 36),
            S("Column of Fire", Sun, SpellKind.StunAll, 5, "flames hold the foes back for 2 turns", turns: 2),
            S("Exorcism", Sun, SpellKind.FoeAll, 5, "6-36 damage to the undead only", lo: 6, hi: 36, undeadOnly: true),
            S("Wrath of Mithras", Sun, SpellKind.FoeAll, 0, "1-4 per power, every foe", lo: 1, hi: 4, variable: true),
            S("Inferno", Sun, SpellKind.FoeAll, 0, "2-6 per power, every foe", lo: 2, hi: 6, variable: true),
            S("Battle Power", Sun, SpellKind.StatAll, 8, "+10 Strength for the party this fight", bonus: 10, stat: Stat.Str),
            S("Mithra's Bless", Sun, SpellKind.StatAll, 5, "+3 DV for the party this fight", bonus: 3, stat: Stat.Dv),
            S("Light Flash", Sun, SpellKind.StunAll, 6, "blinded foes lose 2 turns", turns: 2),
            S("Heal", Sun, SpellKind.HealOne, 4, "heal 2-8", lo: 2, hi: 8),
            S("Major Heal", Sun, SpellKind.HealAll, 6, "heal 1-6 for the whole party", lo: 1, hi: 6),
            S("Charger", Sun, SpellKind.Field, 8, "recharges a magic item, cast from the sheet", special: "charge"),
            S("Disarm Trap", Sun, SpellKind.Field, 2, "springs a trap safely, cast from the sheet", special: "traps"),
            S("Guidance", Sun, SpellKind.Field, 1, "tells you which way you face, cast from the sheet", special: "compass"),
            S("Radiance", Sun, SpellKind.Field, 4, "the best light spell, cast from the sheet", special: "light2"),
            S("Summon Salamander", Sun, SpellKind.Summon, 4, "conjures a salamander"),
            S("Fire Blast", Druid, SpellKind.FoeAll, 12, "4-24 damage to every foe", lo: 4, hi: 24),
            S("Insect Plague", Druid, SpellKind.WeakenAll, 4, "foes lose 2 AV and DV this fight", bonus: 2),
            S("Whirlwind", Druid, SpellKind.StunAll, 4, "the wind pushes foes away for 1 turn", turns: 1),
            S("Scare", Druid, SpellKind.StatAll, 4, "+2 AV for the party this fight", bonus: 2),
            S("Brambles", Druid, SpellKind.StunAll, 5, "a thorn barrier holds the foes for 1 turn", turns: 1),
            S("Create Wall", Druid, SpellKind.Field, 5, "raises a wall of stone, cast from the sheet", special: "stone"),
            S("Soften Stone", Druid, SpellKind.Field, 6, "removes certain walls, cast from the sheet", special: "stone"),
            S("Beast Call", Druid, SpellKind.Summon, 4, "calls a beast"),
            S("Wood Spirit", Druid, SpellKind.Summon, 4, "raises an ally of wood and bramble"),
            S("Invoke Spirit", Druid, SpellKind.Summon, 4, "summons a friendly spirit"),
        };

        /// <summary>
        /// Assigns every field of SpellDef that the table uses, defaults included, so entries
        /// differ only in the arguments passed. The positional order is name, school, kind, power,
        /// note, and the rest are named.
        /// </summary>
        static SpellDef S(string name, Skill school, SpellKind kind, int power, string note,
            int lo = 0, int hi = 0, bool variable = false, int bonus = 0, Stat stat = Stat.Av,
            int turns = 0, string special = null, bool undeadOnly = false)
        {
            return new SpellDef
            {
                name = name, school = school, kind = kind, power = power, note = note,
                lo = lo, hi = hi, variable = variable, bonus = bonus, stat = stat,
                turns = turns, special = special, undeadOnly = undeadOnly,
            };
        }

        /// <summary>
        /// Cache for All, null until the first read of All fills it.
        /// </summary>
        static SpellDef[] all;
        public static SpellDef[] All
        {
            get
            {
                // The first read joins Core and then More into one new array. Later reads return
                // that same array instance, so all lookups share one array.
                if (all == null)
                {
                    var list = new List<SpellDef>(Core);
                    list.AddRange(More);
                    all = list.ToArray();
                }
                return all;
            }
        }

        public static SpellDef ByName(string name)
        {
            // Exact, case-sensitive match on the display name, returning null when nothing
            // matches. ForScroll relies on this to resolve alias targets, so each alias value must
            // equal a name here character for character.
            return Array.Find(All, s => s.name == name);
        }

        /// <summary>
        /// The scrolls offer spells under their own names, some of which do not match the
        /// spell list, so the scrolls carry their own alias table.
        /// </summary>
        static readonly Dictionary<string, string> ScrollAliases = new Dictionary<string, string>
        {
            { "armoroflt", "Armor of Light" }, { "firecolumn", "Column of Fire" },
            { "greaterheal", "Greater Healing" }, { "insctplague", "Insect Plague" },
            { "insectplag", "Insect Plague" }, { "invokespirit", "Invoke Spirit" },
            { "mitbless", "Mithra's Bless" }, { "poogsvortex", "Poog's Vortex" },
            { "rageofmit", "Rage of Mithras" }, { "revglamour", "Reveal Glamour" },
            { "salasswift", "Sala's Swift" }, { "sumsalam", "Summon Salamander" },
            { "watersum", "Water Summon" }, { "whirlwind", "Whirlwind" },
            { "dazzlet", "Dazzle" }, { "healing", "Heal" }, { "sunlight", "Sun Light" },
            { "disarmtrap", "Disarm Trap" }, { "majorheal", "Major Heal" }, { "lesserheal", "Lesser Heal" },
        };

        /// <summary>
        /// Reduces text to its letters, lowercased with the invariant culture. For example,
        /// "Mithra's Bless" becomes "mithrasbless" and "Armor of Light" becomes "armoroflight".
        /// Spaces, digits and punctuation drop out, which is why the alias keys are written in this
        /// squashed form; a key with any other character could never match.
        /// </summary>
        static string Squash(string t)
        {
            var b = new StringBuilder();
            // A null input becomes empty, so the loop runs zero times and the result is "".
            t = t ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                // char.IsLetter also accepts non-ASCII letters, so those survive the squash,
                // lowercased.
                if (char.IsLetter(c)) b.Append(char.ToLowerInvariant(c));
            }
            return b.ToString();
        }

        /// <summary>Which spell a scroll teaches, read from its name (anything after an '@' is ignored).</summary>
        public static SpellDef ForScroll(string scrollName)
        {
            // A null name gives -1 here and an '@' at index 0 fails the test below, so in both
            // cases the whole name is squashed. For example, "@x" keeps its "x".
            int at = scrollName == null ? -1 : scrollName.IndexOf('@');
            // Example: "Sun Light@3" has '@' at index 9, so "Sun Light" is kept and squashes to
            // "sunlight".
            string key = Squash(at > 0 ? scrollName.Substring(0, at) : scrollName);
            // Names with no letters, such as "@", "123" or null, end here with null before any
            // table is searched.
            if (key.Length == 0) return null;

            string alias;
            // The alias table is checked first and its result is returned outright, even ahead of
            // an exact match. It covers scroll names that the later steps cannot resolve. For
            // example, "dazzlet" is longer than "dazzle", so it would fail both the exact and the
            // prefix match.
            if (ScrollAliases.TryGetValue(key, out alias)) return ByName(alias);

            // Squashes each spell's name afresh on every call and compares it whole with the key.
            // The first hit in Core-then-More order is returned.
            SpellDef exact = Array.Find(All, s => Squash(s.name) == key);
            if (exact != null) return exact;

            // Keys under five letters get no prefix match. For example, "fire" returns null here
            // instead of picking one of the several spells whose squashed names begin with it.
            if (key.Length < 5) return null;                      // too short to match by prefix
            // Returns the first spell, in Core-then-More order, whose squashed name begins with
            // the key, or null if none does. For example, "disar" prefixes both "disarm" and
            // "disarmtrap", and Disarm comes first in More, so Disarm is returned.
            return Array.Find(All, s => Squash(s.name).StartsWith(key));
        }
    }
}
