using System;
using System.Collections.Generic;

namespace DragonWars.Vm
{
    /// <summary>
    /// One input directive inside a &lt;$MENU&gt;…&lt;ENDMENU&gt; block.
    /// </summary>
    public enum DwMenuKind { Key, Range, Party, Confirm, Default, Reprompt, Skip, Item = Key, Action = Key }

    public struct DwMenuEntry
    {
        public DwMenuKind Kind;
        public int Lo, Hi;   // Range is Lo..Hi
        public int Target;
    }

    /// <summary>
    /// A $MENU input spec.
    /// </summary>
    public sealed class DwMenuSpec
    {
        public List<DwMenuEntry> Entries = new List<DwMenuEntry>();
        public int Flags;
        public int Mask;
        public bool NoTable;

        /// <summary>
        /// True if a Key or Range entry covers the given key.
        /// </summary>
        public bool Matches(int key7)
        {
            for (int i = 0; i < Entries.Count; i++) {
                var e = Entries[i];
                if (e.Kind == DwMenuKind.Key || e.Kind == DwMenuKind.Range) {
                    if (key7 >= e.Lo && key7 <= e.Hi) return true;
                }
            }
            return false;
        }
    }
}
