using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The combat numbers: Attack Value against Defence Value gives the chance to strike;
    /// damage is rolled from the weapon and reduced by armour; every blow lands on health
    /// and stun alike.
    /// </summary>
    public static class Rules
    {
        public const int StrCost = 1, IntCost = 1, DexCost = 2, SprCost = 2, HealthCost = 2;

        /// <summary>Strike chance from AV against DV.</summary>
        public static float HitChance(int av, int dv)
        {
            // Even AV and DV give 55%, and each point of difference moves it 7%. The clamp is
            // reached at +6 (0.97 to 0.95) and at -7 (0.06 to 0.10), so no strike is certain or
            // hopeless.
            return Mathf.Clamp(0.55f + 0.07f * (av - dv), 0.10f, 0.95f);
        }

        /// <summary>
        /// Cost of raising a skill at the instructor: opening a skill costs the first figure,
        /// every later level the second. Magic costs most, fighting and subterfuge skills
        /// less, every other skill least.
        /// </summary>
        public static int SkillCost(Skill s, int currentLevel)
        {
            int first, steep;
            switch (s)
            {
                case Skill.LowMagic: first = 5; steep = 2; break;
                case Skill.HighMagic:
                case Skill.SunMagic:
                case Skill.DruidMagic: first = 10; steep = 2; break;
                case Skill.Swords:
                case Skill.TwoHanders:
                case Skill.Maces:
                case Skill.Thrown:
                case Skill.Bows:
                case Skill.Crossbows:
                case Skill.Axes:
                case Skill.Flails:
                case Skill.Hiding:
                case Skill.Lockpick:
                case Skill.Bandage: first = 2; steep = 2; break;
                default: first = 1; steep = 1; break;
            }
            // Only level 0 is treated apart; every later level costs the same flat amount.
            return currentLevel == 0 ? first : steep;
        }

        public static string SkillName(Skill s)
        {
            if (s == Skill.TwoHanders) return "Two-handers";
            var t = new StringBuilder(s.ToString());
            // Walking backwards keeps the letters still to be visited in place as spaces are
            // inserted. Index 0 gets no space, so "LowMagic" becomes "Low Magic". Two-handers is
            // special-cased above for its hyphen.
            for (int i = t.Length - 1; i > 0; i--)
                if (char.IsUpper(t[i])) t.Insert(i, ' ');
            return t.ToString();
        }

        /// <summary>
        /// Experience needed for the next level, by level; past the end of the table the
        /// last entry holds.
        /// </summary>
        public static readonly int[] XpTable = { 100, 300, 600, 1000, 1500, 2100, 2800, 3600, 4500, 5500, 6600 };
    }

    /// <summary>One character: the statistics, skills and spells of Dragon Wars.</summary>
    public class Hero
    {
        public string name;
        public Color color;
        public int str = 10, dex = 10, intel = 10, spr = 10;
        public int level = 1;
        public int xp;
        public int healthBonus;                     // instructor improvement, Health line
        public int charPoints;                      // points gained on levelling
        public bool companion;

        public int health, maxHealth;
        public int stun, maxStun;
        /// <summary>
        /// The pool that magic is cast from.
        /// </summary>
        public int power, maxPower;

        public readonly Dictionary<Skill, int> skills = new Dictionary<Skill, int>();
        public readonly List<SpellDef> spells = new List<SpellDef>();
        public readonly List<Item> items = new List<Item>();
        public Item weapon;

        /// <summary>The worn place for body armour.</summary>
        public Item armor;
        /// <summary>The other worn places.</summary>
        public Item shield, helm, cloak;

        // conditions that last for one fight
        public int buffAv, buffDv, buffAc, buffStr, buffDex;
        public bool defending;
        public int bandageWait;                     // turns before bandage can be used again

        public bool Alive { get { return health > 0; } }
        /// <summary>
        /// A living hero at 0 stun is out of the fight but not dead.
        /// </summary>
        public bool Conscious { get { return health > 0 && stun > 0; } }
        /// <summary>
        /// Level 1 needs 100; level 12 and beyond all need 6600.
        /// </summary>
        public int XpToNext { get { return Rules.XpTable[Mathf.Clamp(level - 1, 0, Rules.XpTable.Length - 1)]; } }

        /// <summary>
        /// A skill never learned reads as level 0.
        /// </summary>
        public int SkillLv(Skill s) { int v; return skills.TryGetValue(s, out v) ? v : 0; }

        /// <summary>
        /// With no weapon the shared Fists are used.
        /// </summary>
        public Item Weapon { get { return weapon ?? Items.Fists; } }

        /// <summary>
        /// The hero's base share of an Attack Value: a quarter of Dexterity.
        /// </summary>
        public int BaseAv { get { return (dex + buffDex) / 4; } }

        /// <summary>
        /// Defending adds 2 to DV.
        /// </summary>
        public int Dv { get { return (dex + buffDex) / 4 + buffDv + (defending ? 2 : 0); } }

        public int Ac { get { return ArmorValue + buffAc; } }

        /// <summary>
        /// Armour from all four worn places.
        /// </summary>
        public int ArmorValue
        {
            get
            {
                return (armor != null ? armor.ac : 0) + (shield != null ? shield.ac : 0)
                    + (helm != null ? helm.ac : 0) + (cloak != null ? cloak.ac : 0);
            }
        }

        /// <summary>The piece in one worn place (Item.ArmorSlot's order):
        /// 0 body, 1 shield, 2 helm, 3 cloak.</summary>
        public Item WornIn(int slot)
        {
            switch (slot)
            {
                case 3: return cloak;
                case 2: return helm;
                case 1: return shield;
                default: return armor;
            }
        }

        /// <summary>Is this piece in any of the worn places?</summary>
        public bool IsWorn(Item it)
        {
            // This compares by reference, and a null never counts as worn.
            return it != null && (it == armor || it == shield || it == helm || it == cloak);
        }

        /// <summary>Put a piece on in the place its name decides (Item.ArmorSlot); whatever
        /// was there is replaced.</summary>
        public void Wear(Item it)
        {
            // Nothing is added to or removed from items, so the piece put aside stays carried.
            // isArmor is not checked.
            switch (it.ArmorSlot)
            {
                case 1: shield = it; break;
                case 2: helm = it; break;
                case 3: cloak = it; break;
                default: armor = it; break;
            }
        }

        /// <summary>Take a piece off, from whichever place holds it.</summary>
        public void TakeOff(Item it)
        {
            // Each place is checked, so nothing depends on the piece sitting where its name would
            // put it.
            if (armor == it) armor = null;
            if (shield == it) shield = null;
            if (helm == it) helm = null;
            if (cloak == it) cloak = null;
        }

        /// <summary>
        /// Clear any worn place whose piece the hero no longer carries.
        /// </summary>
        public void PruneWorn()
        {
            // Call this after items leave the list, so no piece that is gone keeps adding to AC.
            if (armor != null && !items.Contains(armor)) armor = null;
            if (shield != null && !items.Contains(shield)) shield = null;
            if (helm != null && !items.Contains(helm)) helm = null;
            if (cloak != null && !items.Contains(cloak)) cloak = null;
        }

        /// <summary>How many of the worn places are filled - 0 to 4.</summary>
        public int WornCount
        {
            get { return (armor != null ? 1 : 0) + (shield != null ? 1 : 0) + (helm != null ? 1 : 0) + (cloak != null ? 1 : 0); }
        }

        /// <summary>The worn pieces by title, comma-separated, or "none".</summary>
        public string WornText
        {
            get
            {
                var bits = new List<string>();
                foreach (Item i in new[] { armor, shield, helm, cloak })
                    if (i != null) bits.Add(i.Title);
                return bits.Count == 0 ? "none" : string.Join(", ", bits);
            }
        }

        /// <summary>Weapon AV: the base share plus the weapon's skill level, the weapon's own
        /// bonus and any fight bonus.</summary>
        public int WeaponAv { get { return BaseAv + SkillLv(Weapon.skill) + Weapon.avBonus + buffAv; } }

        /// <summary>Attack Value for a spell: the base share plus the school's skill level,
        /// a quarter of Intelligence above 10 and any fight bonus.</summary>
        public int SpellAv(Skill school)
        {
            // Integer division truncates toward zero. Intelligence 13 adds 0, 14 adds 1, 7 adds 0
            // and 6 takes 1 away.
            return BaseAv + SkillLv(school) + (intel - 10) / 4 + buffAv;
        }

        /// <summary>The most power the hero may put into a spell: the fixed cost, or for a
        /// variable spell twice the school's skill level, capped by the power at hand.</summary>
        public int MaxInvest(SpellDef sp)
        {
            // Example: school level 3 and 10 power allow up to 6; with 4 power, 4.
            return sp.variable ? Mathf.Min(power, 2 * SkillLv(sp.school)) : sp.power;
        }

        // --- the sheet of one hero -------------------------------------------------------
        public bool KnowsMagic { get { return SkillLv(Skill.LowMagic) > 0; } }

        public bool CanCast(SpellDef sp)
        {
            // Low Magic is needed for any school. A variable spell needs at least 1 power to
            // invest; a fixed one needs its full cost.
            return sp.InCombat && Conscious && KnowsMagic && SkillLv(sp.school) > 0
                && MaxInvest(sp) >= (sp.variable ? 1 : sp.power)
                && power >= (sp.variable ? 1 : sp.power);
        }

        /// <summary>A hero built directly, for reserve members with hand-written sheets.</summary>
        public static Hero Make(string name, Color color, int str, int dex, int intel, int spr,
            params object[] skillAndSpells)
        {
            var h = new Hero { name = name, color = color, str = str, dex = dex, intel = intel, spr = spr };
            for (int i = 0; i < skillAndSpells.Length; i++)
            {
                // Each Skill must be followed by its int level, which ++i consumes. Anything that
                // is neither Skill nor SpellDef is skipped.
                if (skillAndSpells[i] is Skill)
                    h.skills[(Skill)skillAndSpells[i]] = (int)skillAndSpells[++i];
                else if (skillAndSpells[i] is SpellDef)
                    h.spells.Add((SpellDef)skillAndSpells[i]);
            }
            // With fill set, the hero starts at full health, stun and power.
            h.Recompute(fill: true);
            return h;
        }

        /// <summary>
        /// Health from Strength and Spirit, stun half of health, power twice Spirit for
        /// anyone with a magic skill; current values are capped at the new maxima.
        /// </summary>
        public void UpdateMaxima()
        {
            // Maxima never fall below 1. Example: Strength 17 and Spirit 10 give 37 health and 18
            // stun.
            maxHealth = Mathf.Max(1, str + spr + 10 + healthBonus);
            maxStun = Mathf.Max(1, maxHealth / 2);
            // The sum of all four magic skills is compared with 0 before ?: applies.
            maxPower = SkillLv(Skill.LowMagic) + SkillLv(Skill.HighMagic)
                + SkillLv(Skill.SunMagic) + SkillLv(Skill.DruidMagic) > 0 ? spr * 2 : 0;
            health = Mathf.Min(health, maxHealth);
            stun = Mathf.Min(stun, maxStun);
            power = Mathf.Min(power, maxPower);
        }

        public void Recompute(bool fill)
        {
            // The old maxima are kept so a change in a maximum moves the current value by the same
            // amount. A wounded hero who gains 1 maximum health gains 1 health and stays wounded.
            // Stun is only capped.
            int oldMaxHealth = maxHealth, oldMaxPower = maxPower;
            maxHealth = str + spr + 10 + healthBonus;
            maxStun = maxHealth / 2;
            maxPower = SkillLv(Skill.LowMagic) + SkillLv(Skill.HighMagic)
                + SkillLv(Skill.SunMagic) + SkillLv(Skill.DruidMagic) > 0 ? spr * 2 : 0;
            if (fill) { health = maxHealth; stun = maxStun; power = maxPower; }
            else
            {
                health += maxHealth - oldMaxHealth;
                power += maxPower - oldMaxPower;
                stun = Mathf.Min(stun, maxStun);
            }
        }

        /// <summary>
        /// Damage roll: the weapon's die plus one point per three Strength over what the
        /// weapon requires; a mighty blow deals half as much again plus one.
        /// </summary>
        public int RollDamage(bool mighty)
        {
            Item w = Weapon;
            // Random.Range over ints excludes its upper end, hence +1. Example: a Cudgel (2-5, STR
            // 11) at Strength 17 adds 2 and rolls 4-7; a mighty 6 becomes 10.
            int d = UnityEngine.Random.Range(w.dmin, w.dmax + 1)
                + Mathf.Max(0, str + buffStr - w.strReq) / 3;
            return mighty ? Mathf.RoundToInt(d * 1.5f) + 1 : d;
        }

        /// <summary>Absorb one blow: armour is taken off the raw roll, at least 1 lands,
        /// on health and stun alike.</summary>
        public int TakeHit(int raw)
        {
            // At least 1 lands however heavy the armour. Health and stun fall by the same amount
            // and stop at 0.
            int d = Mathf.Max(1, raw - Ac);
            health = Mathf.Max(0, health - d);
            stun = Mathf.Max(0, stun - d);
            return d;
        }

        public void Heal(int n)
        {
            // The dead are not healed.
            if (!Alive) return;
            health = Mathf.Min(maxHealth, health + n);
            stun = Mathf.Min(maxStun, stun + n);
        }

        /// <summary>End of combat: stun comes back in full for the living; fighting
        /// conditions are cleared.</summary>
        public void EndCombat()
        {
            buffAv = buffDv = buffAc = buffStr = buffDex = 0;
            defending = false;
            // The dead keep their stun as it is.
            if (Alive) stun = maxStun;
        }

        /// <summary>Award experience; returns true when a level was gained.</summary>
        public bool GainXp(int amount)
        {
            xp += amount;
            return CheckLevel();
        }

        /// <summary>
        /// Rise in level while the experience reaches the next threshold; each level spends
        /// its threshold and earns character points.
        /// </summary>
        public bool CheckLevel()
        {
            bool any = false;
            // This is a loop, so one large award can gain several levels. XpToNext is read before
            // level rises, so each level spends its own threshold. Example: 450 xp at level 1
            // reaches level 3 with 50 left and 4 points.
            while (xp >= XpToNext)
            {
                xp -= XpToNext;
                level++;
                charPoints += 2;
                any = true;
            }
            return any;
        }

        public static Hero[] StartingParty()
        {
            return new[]
            {
                Make("Aldric", new Color(0.9f, 0.45f, 0.3f), 17, 14, 8, 10,
                    new object[] { Skill.Maces, 1, Skill.Fistfighting, 1, Skill.Climb, 1 }),
                Make("Mira", new Color(0.45f, 0.85f, 0.4f), 11, 17, 11, 10,
                    new object[] { Skill.Lockpick, 1, Skill.Hiding, 1, Skill.Swords, 1, Skill.TownLore, 1 }),
                Make("Brother Tam", new Color(0.95f, 0.9f, 0.5f), 11, 10, 11, 15,
                    new object[] { Skill.Bandage, 1, Skill.LowMagic, 1, Skill.SunMagic, 1,
                        Spells.LesserHeal, Spells.SunLight, Spells.SunStroke }),
                Make("Zeva", new Color(0.6f, 0.5f, 1f), 8, 8, 16, 13,
                    new object[] { Skill.LowMagic, 2, Skill.ArcaneLore, 1, Spells.MageFire, Spells.Charm, Spells.Luck }),
            };
        }
    }
}
