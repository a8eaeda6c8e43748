using System;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// A thing that can be carried, worn, wielded or read.
    /// </summary>
    [Serializable]
    public class Item
    {
        public string name;
        public bool isWeapon;
        public bool isArmor;
        public bool dragonstone;              // restores spell power
        public string scroll;                 // a spell scroll teaches this spell by name
        public int dmin, dmax;                // damage die, weapons only
        public int strReq;                    // Strength required to use it well
        public int avBonus;                   // added to the wielder's AV
        public int ac;                        // armour
        public Skill skill = Skill.Fistfighting;

        /// <summary>The four worn places: body, shield, helm, cloak.</summary>
        public static readonly string[] SlotNames = { "body armour", "shield", "helm", "cloak" };

        public bool IsScroll { get { return !string.IsNullOrEmpty(scroll); } }

        /// <summary>
        /// A dragonstone restores its bearer's spell power; the flag or the name marks it.
        /// </summary>
        public bool IsDragonstone
        {
            // Any name beginning "Dragon Ston" counts, so a stone without the flag is still found.
            // The flag alone works as well.
            get { return dragonstone || (name != null && name.StartsWith("Dragon Ston")); }
        }

        /// <summary>
        /// What the item is called on a page and a button: the name without anything
        /// behind an '@'.
        /// </summary>
        public string Title
        {
            get
            {
                if (IsDragonstone) return "Dragonstone";
                int at = name == null ? -1 : name.IndexOf('@');
                // An '@' at index 0 is not cut, so the whole name shows. A null name stays null.
                // Example: "Mace @x" gives "Mace".
                return at > 0 ? name.Substring(0, at).TrimEnd() : name;
            }
        }

        /// <summary>
        /// Which worn place an armour piece takes, read from its name: shields, helms and
        /// cloaks by name; anything else is body armour.
        /// </summary>
        public int ArmorSlot
        {
            get
            {
                string n = name ?? "";
                bool Has(string w) { return n.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0; }
                // Order matters: a name matching more than one list takes the first, shield before
                // helm before cloak. Matching is a case-insensitive substring, so "Helmet" counts
                // as a helm.
                if (Has("Shield") || Has("Buckler")) return 1;
                if (Has("Helm") || Has("Coif") || Has("Casque")) return 2;
                if (Has("Cloak")) return 3;
                return 0;                     // the body
            }
        }

        /// <summary>
        /// One line describing the item: a weapon's damage, skill, AV bonus and Strength need;
        /// armour's AC; a dragonstone's effect; a scroll's spell.
        /// </summary>
        public string Blurb
        {
            get
            {
                // A scroll is described by its spell even if other flags are set. A dragonstone
                // comes before weapon or armour.
                if (IsScroll) return "teaches " + scroll;
                if (IsDragonstone) return "restores a character's Power";
                if (isWeapon)
                    return dmin + "-" + dmax + " dmg, " + skill
                        + (avBonus != 0 ? ", AV " + (avBonus > 0 ? "+" : "") + avBonus : "")
                        + ", STR " + strReq;
                if (isArmor) return "AC " + ac;
                return "";
            }
        }
    }

    /// <summary>
    /// The kit.
    /// </summary>
    public static class Items
    {
        /// <summary>
        /// A fresh dragonstone.
        /// </summary>
        public static Item Dragonstone()
        {
            return new Item { name = "Dragonstone", dragonstone = true };
        }

        /// <summary>
        /// A random find: a dragonstone at the given chance, otherwise a copy of a scrap
        /// from the pile.
        /// </summary>
        public static Item Random(float dragonstoneChance)
        {
            // A chance of 0 never gives a dragonstone.
            if (UnityEngine.Random.value < dragonstoneChance) return Dragonstone();
            Item s = Scraps[UnityEngine.Random.Range(0, Scraps.Length)];
            // Each find is a new object, since worn places are matched by reference and changes to
            // one find must not reach the shared scrap. Only the fields scraps use are copied.
            return new Item
            {
                name = s.name, isWeapon = s.isWeapon, isArmor = s.isArmor, skill = s.skill,
                dmin = s.dmin, dmax = s.dmax, strReq = s.strReq, avBonus = s.avBonus, ac = s.ac,
            };
        }

        /// <summary>
        /// This is the shared instance that Hero.Weapon returns when nothing is wielded.
        /// </summary>
        public static readonly Item Fists = new Item
        {
            name = "Fists", isWeapon = true, skill = Skill.Fistfighting, dmin = 1, dmax = 3, strReq = 6
        };

        /// <summary>
        /// The cheap weapons and armour in the scrap pile.
        /// </summary>
        public static readonly Item[] Scraps =
        {
            new Item { name = "Stick",         isWeapon = true, skill = Skill.Maces,   dmin = 1, dmax = 3, strReq = 8 },
            new Item { name = "Rusty Knife",   isWeapon = true, skill = Skill.Swords,  dmin = 1, dmax = 4, strReq = 8 },
            new Item { name = "Broken Bottle", isWeapon = true, skill = Skill.Swords,  dmin = 1, dmax = 3, strReq = 6, avBonus = 1 },
            new Item { name = "Sling",         isWeapon = true, skill = Skill.Thrown,  dmin = 1, dmax = 4, strReq = 6 },
            new Item { name = "Cudgel",        isWeapon = true, skill = Skill.Maces,   dmin = 2, dmax = 5, strReq = 11 },
            new Item { name = "Rope-belted Rags", isArmor = true, ac = 1 },
            new Item { name = "Leather Scraps",   isArmor = true, ac = 2 },
        };
    }
}
