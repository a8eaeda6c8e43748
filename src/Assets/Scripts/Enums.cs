/*
 * Declares stat, skill and spell-kind codes used across DragonWars.
 */
namespace DragonWars {
    public enum Stat { Av, Dv, Ac, Str, Dex }
    public enum Skill {
        /// <summary>
        /// Later skills count up from 32, so CaveLore is 33 and Thrown is 58.
        /// </summary>
        ArcaneLore = 32, CaveLore, ForestLore, MountainLore, TownLore,
        Bandage, Climb, Fistfighting, Hiding, Lockpick, Pickpocket, Swim, Tracker,
        Bureaucracy, DruidMagic, HighMagic, LowMagic, Merchant, SunMagic,
        Axes, Flails, Maces, Swords, TwoHanders, Bows, Crossbows, Thrown
    }
    /// <summary>
    /// Bolt aliases FoeOne; both are 0 and FoeAll is 1.
    /// </summary>
    public enum SpellKind { FoeOne = 0, Bolt = FoeOne, FoeAll, HealOne, HealAll, AvOne, DvOne, AvAll, AcOne,
        StatOne, StatAll, StunOne, StunAll, WeakenAll, DisarmOne, Summon, Field }
}
