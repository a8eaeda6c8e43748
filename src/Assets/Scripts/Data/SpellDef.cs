namespace DragonWars
{
    // A single-school spell: one effect, cost paid in pow at cast time. Field spells
    // cannot be cast in combat.
    public class SpellDef
    {
        public string name, note;
        public Skill school;
        public bool NeedsFoe { get { return kind == SpellKind.Bolt || kind == SpellKind.StunOne || kind == SpellKind.DisarmOne; } }
        public bool InCombat { get { return kind != SpellKind.Field; } }
        public bool NeedsAlly { get { return kind == SpellKind.HealOne || kind == SpellKind.AvOne || kind == SpellKind.DvOne || kind == SpellKind.AcOne || kind == SpellKind.StatOne; } }
        public SpellKind kind;
        public int lo, hi, power;         // roll range and pow cost
        public int bonus, turns;
        public Stat stat;
        public string special;            // field spells implemented as named effects
        public bool undeadOnly, variable; // variable spells spend all available pow
        public string Cost { get { return variable ? "1+ pow" : power + " pow"; } }
    }
}
