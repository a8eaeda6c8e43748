namespace DragonWars.Vm {
    /// <summary>
    /// The code library a far call is mapped to.
    /// </summary>
    public enum DwLib {
        /// <summary>
        /// As the first member, Unknown is the zero value, so a new DwFarCall has this Kind until
        /// it is set.
        /// </summary>
        Unknown,
        Fight,
        Door,
        Ship,
        Stairs,
        ReadParagraph,
        PartyEffect,
        Healer,
        Shop,
        Tavern,
        LootList,
        LootOther,
        Other,
    }

    /// <summary>
    /// A far call made by a script, handed to the host.
    /// </summary>
    public sealed class DwFarCall {
        public int Resource;
        public int Offset;
        public DwLib Kind;
        public int CallerResource;
        public int ParamStart;
        public int InlineLength;
    }
}
