/*
 * Interprets the map scripts: bytecode held in resources from a DwData image is decoded and
 * executed against a 1 KB register file, an 8 KB party block, a byte stack and copies of the
 * resources made on first use, and every screen, input and library effect is handed to an IDwHost.
 * Run and RunSlot enter code with the caller's code, data, offset and stack saved, and restore
 * them afterwards. Execute loops over opcodes until its frame returns, the engine quits or the
 * step ceiling is hit. Map cells are read and written in place in the cached map resource, and the
 * step and trigger entry points choose slots from the map's event table and run them. SaveState
 * and LoadState serialise the registers, the party block and only those bytes of cached resources
 * that differ from the loaded image.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace DragonWars.Vm
{
    /// <summary>
    /// The map script interpreter.
    /// </summary>
    public sealed class DwVm
    {
        // ---- register file layout ---------------------------------------------------------

        public const int RY = 0x00;          // party Y (row, south-up)
        /// <summary>
        /// Coordinates are single bytes, so stepping below zero wraps to 255; CellLookup and
        /// MoveParty read 0x80 and above as negative.
        /// </summary>
        public const int RX = 0x01;          // party X (column)
        public const int RMap = 0x02;        // displayed map number
        /// <summary>
        /// MoveParty uses only the low two bits; OpGetCell and OpSetCell treat any value other than
        /// 0, 1 or 2 as west.
        /// </summary>
        public const int RFacing = 0x03;     // 0 N, 1 E, 2 S, 3 W
        public const int RMapData = 0x04;    // map number whose data is wanted
        public const int RMember = 0x06;     // current party member
        public const int RItem = 0x07;       // current item slot
        /// <summary>
        /// Reset leaves 0xff here, so Say records nothing until a script clears bit 7. The first
        /// printed character is then stored with bit 7 set, which stops any further recording.
        /// </summary>
        public const int RFirstChar = 0x08;  // high bit = the intro text has begun
        public const int RCondText = 0x09;   // nonzero selects the flagged conditional text
        /// <summary>
        /// Six consecutive registers, one per member. Reset fills them with 0, 2, 4 … 10, so member
        /// m's data begins at 0x200 * m in PartyMem.
        /// </summary>
        public const int RPage0 = 0x0a;      // page number of each member's data
        public const int RPartySize = 0x1f;
        public const int RMapW = 0x21;
        public const int RMapH = 0x22;
        public const int RMapFlags = 0x23;   // bit1 = wrap at the edge
        /// <summary>
        /// While the cell's event equals this value, StepOnCell skips that event's entry slot. Op
        /// 0x73 copies RCurEvent here, and any step onto a different event clears it.
        /// </summary>
        public const int RArmedEvent = 0x3e; // event armed against re-entry
        public const int RCurEvent = 0x3f;   // event of the cell last entered
        public const int RMapRes = 0x56;     // map resource
        public const int RLoadedMap = 0x57;  // map number behind the cache
        public const int RDataRes = 0x5a;    // data resource of the map
        public const int RLoadedData = 0x5b;
        public const int RAction = 0x85;     // the key a trigger test reads
        public const int RActionFlag = 0x88; // 1 while an action is pending
        /// <summary>
        /// Op 0x8d fills it with up to 30 characters that have bit 7 set, followed by 0x8d;
        /// ParseLineNumber reads it back.
        /// </summary>
        public const int RLineBuf = 0xc6;    // 31-byte line-number entry buffer

        /// <summary>
        /// SetMulResult and ParseLineNumber write a 32-bit value as two words, the low word here
        /// and the high word at 0x39; DivCommon adds the remainder word at 0x3b.
        /// </summary>
        public const int RMul = 0x37;        // multiply / divide low word
        // high word at 0x39; the remainder of a divide goes to 0x3b

        // status bits
        public const int CarryBit = 0x01, ZeroBit = 0x40, SignBit = 0x80;

        /// <summary>
        /// In narrow mode only the low byte B is meant. LoadA zeroes the high byte, while SetA and
        /// the narrow immediate logic ops leave it untouched.
        /// </summary>
        public ushort A;        // A:B held in one word
        public byte   X;
        /// <summary>
        /// Compares, arithmetic, tests and yes/no prompts set these bits; the branch opcodes
        /// 0x41–0x47 read them.
        /// </summary>
        public byte   Flags;    // CF ZF SF
        /// <summary>
        /// Makes immediates, register stores and A 16-bit. Ops 0x00 and 0x01 switch it, and Run,
        /// ForEachParty and ForEachItem force it narrow.
        /// </summary>
        public bool   Wide;
        /// <summary>
        /// RW, SetRW and StoreR mask indices with 0x3ff, so a word at 0x3ff wraps round to R[0].
        /// </summary>
        public readonly byte[] R = new byte[0x400];

        /// <summary>
        /// The constructor puts DwNullHost in place of a null host.
        /// </summary>
        public IDwHost Host;

        public DwData Data { get; private set; }

        public int ScriptRes { get { return scriptRes; } }
        public int DataRes { get { return dataRes; } }
        /// <summary>
        /// Offset of the next opcode byte in cs. A host that handles a far call or an unknown op
        /// can read it or move it.
        /// </summary>
        public int Si { get { return si; } set { si = value; } }

        public bool Carry { get { return (Flags & CarryBit) != 0; } set { if (value) Flags |= CarryBit; else Flags &= unchecked((byte)~CarryBit); } }
        public bool Zero { get { return (Flags & ZeroBit) != 0; } set { if (value) Flags |= ZeroBit; else Flags &= unchecked((byte)~ZeroBit); } }

        /// <summary>A runaway-protection ceiling on executed instructions.</summary>
        public int MaxSteps = 2000000;
        /// <summary>
        /// Counts every executed opcode across all runs and is never reset. steps, by contrast,
        /// restarts when an outermost Run begins, so all the nested runs it makes share one
        /// MaxSteps budget.
        /// </summary>
        public long TotalSteps;
        /// <summary>
        /// Number of Run calls active right now; LoadState sets it back to zero.
        /// </summary>
        public int Depth;
        /// <summary>
        /// cs is the code being executed and ds is the resource that data addressing reads. Both
        /// are the cached arrays from Mem, so writes through ds persist.
        /// </summary>
        byte[] cs;
        byte[] ds;
        int si;
        /// <summary>
        /// Index of the top of the stack. The stack grows down from stack.Length, and Execute
        /// compares sp with its frame mark to tell a pending far return from its own exit.
        /// </summary>
        int sp;
        long steps;

        /// <summary>
        /// Reset runs last, so the register defaults are in place before any script runs.
        /// </summary>
        public DwVm(DwData data, IDwHost host)
        {
            Data = data;
            Host = host ?? new DwNullHost();
            Reset();
        }

        /// <summary>
        /// Clears every register, the party block and the resource cache, so earlier patches to
        /// resources are lost. The step counters and the current script and data resources are left
        /// as they are.
        /// </summary>
        public void Reset()
        {
            Array.Clear(R, 0, R.Length);
            Array.Clear(PartyMem, 0, PartyMem.Length);
            mem.Clear();
            A = 0; X = 0; Flags = 0; Wide = false;
            sp = stack.Length;
            Quit = false;
            Depth = 0;
            // Member m's page register gets 2m, which puts members 0x200 bytes apart.
            for (int m = 0; m < 6; m++) R[RPage0 + m] = (byte)(m * 2);
            R[RMap] = 0xff;
            R[RLoadedMap] = 0xff;
            R[RMapRes] = 0xff;
            R[RDataRes] = 0xff;
            R[RLoadedData] = 0xff;
            R[RFirstChar] = 0xff;       // first_text
        }

        // ---- memory --------------------------------------------------------------------

        readonly Dictionary<int, byte[]> mem = new Dictionary<int, byte[]>();

        /// <summary>A resource laid out for reading in place. Taken from the loaded image and kept,
        /// so a patch the game makes to its own data is still there afterwards.</summary>
        public byte[] Mem(int id)
        {
            // The first request clones Data's bytes into the cache. Every later request returns
            // that same array, so each write through it is seen by all readers and by SaveState.
            byte[] m;
            if (mem.TryGetValue(id, out m)) return m;
            var src = Data.Get(id);
            // A missing resource is not cached, so every request asks Data again.
            if (src == null) return null;
            m = (byte[])src.Clone();
            mem[id] = m;
            return m;
        }

        /// <summary>
        /// Code must exist: a missing script resource throws, reporting the current offset.
        /// </summary>
        void SetScriptRes(int id)
        {
            var m = Mem(id);
            if (m == null)
                throw new DwVmException("script resource " + id + " not available", id, si);
            scriptRes = id;
            cs = m;
        }

        void SetDataRes(int id)
        {
            var m = Mem(id);
            dataRes = id;
            // A missing data resource is allowed. The empty array makes DsB read 0 and DsSetB drop
            // writes, while dataRes still records the requested id, and op 0x02 pushes that id.
            ds = m ?? new byte[0];
        }

        /// <summary>
        /// Offsets out of range, including negative ones, read as 0; DsW builds a little-endian
        /// word from two such reads.
        /// </summary>
        int DsB(int off) { return (ds != null && off >= 0 && off < ds.Length) ? ds[off] : 0; }
        int DsW(int off) { return DsB(off) | (DsB(off + 1) << 8); }
        void DsSetB(int off, int v)
        {
            if (ds != null && off >= 0 && off < ds.Length) ds[off] = (byte)v;
        }

        /// <summary>A byte of any loaded resource.</summary>
        int FarB(int res, int off)
        {
            // Goes through Mem, so reading a resource that was never used loads it into the cache.
            // A missing resource or offset reads 0, and FarSetB drops the write.
            var m = Mem(res);
            return (m != null && off >= 0 && off < m.Length) ? m[off] : 0;
        }
        void FarSetB(int res, int off, int v)
        {
            var m = Mem(res);
            if (m != null && off >= 0 && off < m.Length) m[off] = (byte)v;
        }

        /// <summary>
        /// Little-endian word. The high byte's index is masked on its own, so RW(0x3ff) pairs
        /// R[0x3ff] with R[0].
        /// </summary>
        int RW(int i) { return R[i & 0x3ff] | (R[(i + 1) & 0x3ff] << 8); }
        void SetRW(int i, int v) { R[i & 0x3ff] = (byte)v; R[(i + 1) & 0x3ff] = (byte)(v >> 8); }

        // ---- the party block ------------------------------------------------------------

        public readonly byte[] PartyMem = new byte[0x2000];
        /// <summary>
        /// Ops 0x1e and 0x9f set it just before Execute returns; Reset and LoadState clear it.
        /// </summary>
        public bool Quit;
        /// <summary>
        /// Offsets wrap at 0x2000, so a word read at 0x1fff takes its high byte from offset 0.
        /// </summary>
        int PB(int off) { return PartyMem[off & 0x1fff]; }
        int PW(int off) { return PB(off) | (PB(off + 1) << 8); }

        // ---- A is 16 bits, B its low byte, and operand sizes follow the width flag ------

        void LoadA(int v) { A = (ushort)(Wide ? (v & 0xffff) : (v & 0xff)); }
        /// <summary>
        /// Unlike LoadA, the narrow form replaces only the low byte and keeps the high one. With A
        /// = 0x1234, SetA(0x56) gives 0x1256 in narrow mode and 0x0056 in wide mode.
        /// </summary>
        void SetA(int v) { A = (ushort)((A & 0xff00) | (v & 0xff)); if (Wide) A = (ushort)((A & 0xff) | (v & 0xff00)); }
        /// <summary>
        /// Writes one byte in narrow mode and a little-endian word in wide mode.
        /// </summary>
        void StoreR(int i, int v)
        {
            R[i & 0x3ff] = (byte)v;
            if (Wide) R[(i + 1) & 0x3ff] = (byte)(v >> 8);
        }

        // ---- the party block ------------------------------------------------------------

        // Each member's data starts at the page its page register names.
        int PageBase(int member) { return (R[RPage0 + member & 0x3ff] << 8); }
        /// <summary>
        /// Offset of byte off in the selected member's page. PageBase shifts the page register left
        /// by 8, so page 2 gives 0x200.
        /// </summary>
        int PcAddr(int off) { return PageBase(R[RMember]) + off; }

        // 12 items of 23 bytes after the 0xec-byte header.
        public const int ItemBase = 0xec, ItemSize = 23, ItemSlots = 12;
        /// <summary>
        /// Worked example: page 2, item slot 3, off 11 gives 0x200 + 0xec + 23 * 3 + 11 = 0x33c.
        /// </summary>
        int ItemAddr(int off) { return PageBase(R[RMember]) + ItemBase + ItemSize * R[RItem] + off; }

        /// <summary>The way a 65816 compare sets the flags: N on the difference's sign bit, C as
        /// unsigned greatness-or-equal, Z on equality.</summary>
        void SetCmp(int a, int b, bool wide)
        {
            // Narrow example: comparing 5 with 7 gives d = 0xfe, so C is clear (5 < 7), Z is clear
            // and N is set, and branch 0x41 is taken. Equal values set both C and Z.
            int m = wide ? 0xffff : 0xff, neg = wide ? 0x8000 : 0x80;
            int d = (a - b) & m;
            Flags = (byte)(((a & m) < (b & m) ? 0 : CarryBit)
                           | (d == 0 ? ZeroBit : 0)
                           | ((d & neg) != 0 ? SignBit : 0));
        }

        /// <summary>N and Z from the value, C untouched.</summary>
        void SetTest(int v, bool wide)
        {
            // The value is masked to the width first, so in narrow mode A = 0x1200 tests as zero.
            int m = wide ? 0xffff : 0xff, neg = wide ? 0x8000 : 0x80;
            v &= m;
            Flags = (byte)((Flags & CarryBit) | (v == 0 ? ZeroBit : 0) | ((v & neg) != 0 ? SignBit : 0));
        }

        // ---- the stack ------------------------------------------------------------------

        readonly byte[] stack = new byte[8192];
        /// <summary>
        /// Pushes move sp down and pops move it up. Passing either end throws, reporting the
        /// current resource and offset.
        /// </summary>
        void PushB(int v) { if (sp <= 0) throw new DwVmException("stack overflow", scriptRes, si); stack[--sp] = (byte)v; }
        int PopB() { if (sp >= stack.Length) throw new DwVmException("stack underflow", scriptRes, si); return stack[sp++]; }
        /// <summary>
        /// The high byte is pushed first, so the low byte is on top and PopW reads it first. Near
        /// calls (0x53/0x54) and the far-call frame use this same order.
        /// </summary>
        void PushW(int v) { PushB(v >> 8); PushB(v); }
        int PopW() { return PopB() | (PopB() << 8); }

        // ---- map cells ------------------------------------------------------------------

        /// <summary>Point the engine at map <paramref name="mapNo"/>.</summary>
        public void LoadMap(int mapNo)
        {
            // An unknown map throws before any register is touched. The displayed and loaded map
            // registers are made equal, which StepOnCell and RunTriggers require; the map flags
            // register is not set here.
            var map = Data.GetMap(mapNo);
            if (map == null) throw new DwVmException("no such map " + mapNo, -1, 0);
            R[RMap] = (byte)mapNo;
            R[RMapData] = (byte)mapNo;
            R[RLoadedMap] = (byte)mapNo;
            R[RMapRes] = (byte)map.Resource;
            R[RLoadedData] = (byte)mapNo;
            // The data resource number is MapDataResourceBase plus the map number.
            R[RDataRes] = (byte)(DwData.MapDataResourceBase + mapNo);
            R[RMapW] = (byte)map.Width;
            R[RMapH] = (byte)map.Height;
        }

        /// <summary>
        /// Keyed by RLoadedMap, not RMap, so cell access follows the map behind the cache.
        /// </summary>
        public DwMapInfo CurrentMap { get { return Data.GetMap(R[RLoadedMap]); } }

        /// <summary>Work out where in the loaded resource a cell lives, applying the map's edge
        /// rule. Gives the byte offset, or -1, and returns whether the position was clipped.</summary>
        bool CellLookup(int x, int y, out int ptr)
        {
            var map = CurrentMap;
            ptr = -1;
            // With no current map there is no offset, and the position counts as clipped.
            if (map == null) return true;
            bool clipped = false;
            int w = map.Width, h = map.Height;
            // Coordinates are signed bytes, so 0x80 and above count as negative. With wrapping,
            // width 10 and x = 0xff give ((255 - 256) % 10 + 10) % 10 = 9. Without wrapping, x =
            // 0xff clamps to 0 and x = 12 clamps to 9, and both are reported as clipped.
            x &= 0xff; y &= 0xff;
            if ((R[RMapFlags] & 2) != 0) // repeats at its edge
            {
                if (h > 0) y = y < 0x80 ? (y % h) : (((y - 256) % h) + h) % h;
                if (w > 0) x = x < 0x80 ? (x % w) : (((x - 256) % w) + w) % w;
            }
            else
            {
                if (y >= h) { clipped = true; y = y < 0x80 ? (h - 1) : 0; }
                if (x >= w) { clipped = true; x = x < 0x80 ? (w - 1) : 0; }
            }
            // The grid is stored the other way up to the coordinates: stored row = (h-1) - y.
            int storedRow = (h - 1) - y;
            // Three bytes per cell, w cells per row. Example: h = 8 and w = 10 at x 4, y 0 give
            // stored row 7 and ptr = GridOffset + (70 + 4) * 3 = GridOffset + 222.
            ptr = map.GridOffset + ((storedRow * w + x) * 3);
            return clipped;
        }

        /// <summary>The cell as three bytes.</summary>
        public bool GetCellRaw(int x, int y, out byte b0, out byte b1, out byte b2)
        {
            // A clipped position yields three zero bytes and true, so cells beyond an edge that
            // does not wrap read as empty, not as the clamped edge cell.
            int ptr;
            bool clipped = CellLookup(x, y, out ptr);
            b0 = b1 = b2 = 0;
            if (clipped || ptr < 0) return true;
            var m = Mem(CurrentMap.Resource);
            b0 = m[ptr]; b1 = m[ptr + 1]; b2 = m[ptr + 2];
            return false;
        }

        /// <summary>
        /// Writes one nibble of a cell's first byte; with hi, the low four bits of v go into the
        /// high nibble. Clipped positions are ignored.
        /// </summary>
        void CellNibble(int x, int y, bool hi, int v)
        {
            int ptr;
            if (CellLookup(x, y, out ptr) || ptr < 0) return;
            var m = Mem(CurrentMap.Resource);
            m[ptr] = (byte)(hi ? ((m[ptr] & 0x0f) | (v << 4)) : ((m[ptr] & 0xf0) | (v & 0x0f)));
        }

        /// <summary>
        /// Turns the byte offset back into map coordinates, so after wrapping or clamping the host
        /// is told about the stored cell, not the position asked for. Unlike GetCellRaw, it does
        /// not skip clipped positions.
        /// </summary>
        void NotifyCell(int x, int y)
        {
            int ptr;
            CellLookup(x, y, out ptr);
            if (ptr < 0) return;
            var m = Mem(CurrentMap.Resource);
            var map = CurrentMap; int offset = (ptr - map.GridOffset) / 3;
            int storedRow = offset / map.Width;
            int mx = offset % map.Width;
            Host.MapCellChanged(map.MapNo, mx, map.Height - 1 - storedRow, m[ptr], m[ptr + 1], m[ptr + 2]);
        }

        // ---- get_cell / set_cell, 0x6f and 0x70 -----------------------------------------
        // op 0x6f is get_cell, 0x70 is set_cell. The operand names the destination (get) or the
        // source (set). reg 0x03: 0=N 1=E 2=S 3=W.

        void OpGetCell(int dst)
        {
            // Facing north returns the party cell's bytes as stored. For the other facings the
            // first byte is rebuilt from nibbles of this cell, the east cell (x+1) and the south
            // cell (y-1). East: high = east's low nibble, low = own high nibble. South: high =
            // south's high nibble, low = east's low nibble. West: high = own low nibble, low =
            // south's high nibble. Example, facing east: own 0xab and east 0x0c give 0xca.
            int x = R[RX], y = R[RY];
            byte b0, b1, b2;
            GetCellRaw(x, y, out b0, out b1, out b2);
            int f = R[RFacing];
            if (f != 0)
            {
                byte e0, e1, e2, s0, s1, s2;
                // A neighbour beyond an edge that does not wrap reads as zero, so it adds zero
                // nibbles.
                GetCellRaw(x + 1, y, out e0, out e1, out e2);
                GetCellRaw(x, y - 1, out s0, out s1, out s2);
                int xl = e0 & 15;
                int s = ((s0 & 0xf0) | xl);        // the bits the neighbouring cells contribute
                int b0i = b0;
                if (f == 1) b0i = ((s << 4) | (b0i >> 4)) & 0xff;
                else if (f == 2) b0i = s & 0xff;   // facing south: those bits alone
                else b0i = ((b0i << 4) | (s >> 4)) & 0xff;
                b0 = (byte)b0i;
            }
            R[dst & 0x3ff] = b0;
            R[(dst + 1) & 0x3ff] = b1;
            R[(dst + 2) & 0x3ff] = b2;
        }

        /// <summary>
        /// Bytes 1 and 2 go straight to the party cell. Byte 0 is split back into nibbles in the
        /// reverse of OpGetCell's layout for the same facing, so a get followed by a set with the
        /// same facing leaves all three cells as they were.
        /// </summary>
        void OpSetCell(int src)
        {
            int x = R[RX], y = R[RY];
            int a = R[src & 0x3ff], b = R[(src + 1) & 0x3ff], c = R[(src + 2) & 0x3ff];
            int ptr;
            bool clipped = CellLookup(x, y, out ptr);
            if (!clipped && ptr >= 0)
            {
                var m = Mem(CurrentMap.Resource);
                m[ptr + 1] = (byte)b; m[ptr + 2] = (byte)c;
            }
            int f = R[RFacing];
            if (f == 0) { if (!clipped && ptr >= 0) Mem(CurrentMap.Resource)[ptr] = (byte)a; }
            else if (f == 1) { if (!clipped) CellNibble(x, y, true, a & 0x0f); CellNibble(x + 1, y, false, a >> 4); }
            else if (f == 2) { CellNibble(x + 1, y, false, a & 0x0f); CellNibble(x, y - 1, true, a >> 4); }
            else { if (!clipped) CellNibble(x, y, false, a >> 4); CellNibble(x, y - 1, true, a & 0x0f); }
            // Only the party's cell is reported to the host, and only after all the writes.
            NotifyCell(x, y);
        }

        /// <summary>The event slot under the party, for the step triggers.</summary>
        public int CellEventAtParty()
        {
            // The third cell byte. It is zero outside the map or with no map, since GetCellRaw
            // zeroes clipped cells, and StepOnCell and RunTriggers treat zero as no event.
            byte b0, b1, b2;
            GetCellRaw(R[RX], R[RY], out b0, out b1, out b2);
            return b2;
        }

        /// <summary>Where slot <paramref name="slot"/> of a loaded map resource starts.</summary>
        public int SlotOffset(int mapRes, int slot)
        {
            // The map number is the resource number less MapResourceBase. The event table holds
            // little-endian 16-bit offsets, two bytes per slot; a slot out of range or an unknown
            // map gives -1.
            var map = Data.GetMap(mapRes - DwData.MapResourceBase);
            if (map == null || slot < 0 || slot >= map.SlotCount) return -1;
            var m = Mem(mapRes);
            return m[map.EventTableOffset + 2 * slot] | (m[map.EventTableOffset + 2 * slot + 1] << 8);
        }

        /// <summary>Run the code at <paramref name="offset"/> in <paramref name="res"/> until the
        /// frame returns or the engine quits.</summary>
        public void Run(int res, int offset)
        {
            // The step budget restarts only for an outermost call, so nested runs from far calls,
            // loops and triggers all count against the same MaxSteps.
            if (Depth == 0) steps = 0;
            // The caller's code and data resources, offset and stack pointer are saved here and
            // put back in the finally block. A nested run thus leaves its caller where it was even
            // when it throws, and anything it left on the stack is dropped.
            int ps = scriptRes, pd = dataRes, psi = si, psp = sp;
            byte[] pcs = cs, pds = ds;
            Depth++;
            try
            {
                // Code and data both start out as res; ops 0x03 and 0x57 and far calls can change
                // them during the run.
                SetScriptRes(res); SetDataRes(res);
                si = offset;
                Wide = false; A &= 0xff;
                // psp becomes the frame mark that op 0x59 compares against.
                Execute(psp);
            }
            finally
            {
                Depth--;
                sp = psp;
                scriptRes = ps; dataRes = pd; si = psi; cs = pcs; ds = pds;
                Wide = false; A &= 0xff;
            }
        }

        /// <summary>Run slot <paramref name="slot"/> of the current map's script.</summary>
        public void RunSlot(int slot)
        {
            // Slots come from the map resource named by RMapRes; a bad slot throws instead of
            // running nothing.
            int res = R[RMapRes];
            int off = SlotOffset(res, slot);
            if (off < 0) throw new DwVmException("bad map slot " + slot, res, 0);
            Run(res, off);
        }

        // ---- op 0x71: step on cell -------------------------------------------------

        /// <summary>If the party sits on an event cell that is not armed, run the event's entry;
        /// in any case run the step slot.</summary>
        public void StepOnCell()
        {
            // Does nothing unless the displayed map and the loaded map agree.
            if (R[RMap] != R[RLoadedMap]) return;
            int ev = CellEventAtParty();
            // Example: standing on event 5 while 5 is armed skips its entry and runs only slot 0.
            // Stepping onto event 7 clears the arm, records 7 and runs slot 8 before slot 0.
            // Stepping onto event 0 also clears the arm.
            if (ev != R[RArmedEvent])
            {
                R[RArmedEvent] = 0;
                if (ev != 0)
                {
                    R[RCurEvent] = (byte)ev;
                    RunSlot(ev + 1);   // event entry; may arm re-entry
                    // When the entry changes maps, the step slot is not run either.
                    if (R[RMap] != R[RLoadedMap]) return; // map changed under us
                }
            }
            RunSlot(0);               // step slot
        }

        // ---- op 0x72: run the cell triggers ----------------------------------------

        public void RunTriggers()
        {
            // Carry starts clear. A triggered slot that returns with carry set stops the scan, and
            // carry stays set.
            Carry = false;
            if (R[RMap] != R[RLoadedMap]) return;
            int ev = CellEventAtParty();
            var res = Mem(R[RMapRes]);
            int off = SlotOffset(R[RMapRes], 1); // trigger table starts at slot 1
            if (off < 0) return;
            // Record layouts: 0xff ends the table. [0xfe, slot] always fires, with no event test.
            // [0xfd, event, slot] needs only its event test. [0x80, item, event, slot] needs
            // RActionFlag set and, unless item is 0xff, a matching selected item. Any other first
            // byte is a key, [key, event, slot], which fires when it equals RAction. An event byte
            // of 0 matches any cell, and slot s runs map slot s + 1.
            int guard = 0;
            // The guard caps the scan at 4096 records, and the length check stops it at the end of
            // the resource.
            while (off < res.Length && guard++ < 4096)
            {
                int rec = off;
                int len = 3;
                int m = res[off++];
                if (m > 0xfe) break;  // 0xff = end of the table
                bool fire = true;
                if (m == 0xfe)
                {
                    fire = true;
                }
                else if (m == 0xfd) { /* unconditional */ }
                else if (m == 0x80)
                {
                    len = 4;
                    if (R[RActionFlag] == 0) fire = false;
                    else
                    {
                        int wanted = res[off++];
                        if (wanted != 0xff) fire = ItemMatches(wanted);
                    }
                }
                else
                {
                    fire = (m == R[RAction]);
                }
                if (fire)
                {
                    if (m != 0xfe)
                    {
                        int evTest = res[off++];
                        if (evTest != 0 && evTest != ev) fire = false;
                    }
                    if (fire)
                    {
                        int slot = res[off++];
                        RunSlot(slot + 1);
                        if (Carry) return;
                    }
                }
                // The next record is found from the record's start and its fixed length, not from
                // the bytes read so far, since a record that fails early reads fewer bytes.
                off = rec + len;
            }
        }

        /// <summary>Does the selected item match item <paramref name="type"/> of the map's data?</summary>
        bool ItemMatches(int type)
        {
            // Bytes 6–7 of the map's data resource hold the offset of a table of 16-bit item
            // offsets. Item bytes 1 to 22 are compared with the selected party item slot, skipping
            // byte 7; byte 0 is never compared. From position 11 on, a matching party byte without
            // bit 7 ends the comparison as a match.
            var d = Mem(R[RDataRes]);
            if (d == null || d.Length < 8) return false;
            // item_data[0]+2*type, then compare up to 22 bytes, skipping byte 7, until a byte
            // disagrees; from byte 11 on, a party byte without its high bit ends the match.
            int t = (d[6] | (d[7] << 8)) + type * 2;
            // Example: with the table at 0x100, type 3 reads its entry word from 0x106–0x107.
            if (t + 1 >= d.Length) return false;
            int itemOff = d[t] | (d[t + 1] << 8);
            int want = itemOff, pc = ItemAddr(0);
            int n = 0;
            while (true)
            {
                // Both pointers move forward before the compare, so the first byte compared is
                // offset 1.
                n++; want++; pc++;
                if (n == 7) continue;             // skipped for equality
                // Item bytes past the end of the data read as 0.
                int b = want < d.Length ? d[want] : 0;
                if (b != PB(pc)) return false;
                if (n >= 22) break;
                if (n >= 11 && (PB(pc) & 0x80) == 0) break;
            }
            return true;
        }

        /// <summary>Resolve the conditional sections of a string: text after '/' is kept only when
        /// <paramref name="flag"/> is set, text after '\' only when it is clear; the other mark
        /// switches sections, and the opening mark again closes the section.</summary>
        public static string ResolveConditional(string raw, bool flag)
        {
            // A string with neither mark is returned as it is.
            if (raw.IndexOf('/') < 0 && raw.IndexOf('\\') < 0) return raw;
            var o = new StringBuilder();
            int i = 0, n = raw.Length;
            // Example with flag clear: a/bc/d gives ad, because text after '/' is hidden; with
            // flag set it gives abcd. Marks are never copied, and a section with no closing mark
            // runs to the end of the string.
            while (i < n)
            {
                char ch = raw[i++];
                if (ch == '/' || ch == '\\')
                {
                    char key = ch;
                    // mask 0 means keep: '/' starts at 0x80 and '\' at 0, and a set flag flips
                    // either one.
                    int mask = ch == '/' ? 0x80 : 0;
                    if (flag) mask ^= 0x80;
                    while (i < n)
                    {
                        ch = raw[i++];
                        if (ch == key) break;
                        if (ch == '\\') { key = ch; mask = 0; if (flag) mask ^= 0x80; }
                        else if (ch == '/') { key = ch; mask = 0x80; if (flag) mask ^= 0x80; }
                        else if (mask == 0) o.Append(ch);
                    }
                    continue;
                }
                o.Append(ch);
            }
            return o.ToString();
        }

        void Say(string raw)
        {
            // RCondText selects the resolution, but RFirstChar records the raw first character,
            // marks included; a leading newline is stored as 13.
            string text = ResolveConditional(raw, R[RCondText] != 0);
            if ((R[RFirstChar] & 0x80) == 0 && raw.Length > 0) // about to print the intro
                R[RFirstChar] = (byte)(((raw[0] == '\n') ? 13 : raw[0]) | 0x80);
            Host.Print(text);
        }

        /// <summary>A number in decimal.</summary>
        static string Decimal(long v) { return v.ToString(CultureInfo.InvariantCulture); }

        /// <summary>Text whose bytes carry bit 7 up to the last one.</summary>
        string HighBitString(byte[] m, int off)
        {
            // Reads at most 0x40 bytes. Example: 0xC1 0xC2 0x43 gives ABC, the byte without bit 7
            // being the last letter. A zero byte ends the text without adding anything, and bytes
            // out of range read as zero.
            var sb = new StringBuilder();
            for (int i = off; i < off + 0x40; i++)
            {
                int w = (m != null && i >= 0 && i < m.Length) ? m[i] : 0;
                if (w == 0) break;              // names the game writes back end in a zero, not a plain last letter
                sb.Append((char)(w & 0x7f));
                if ((w & 0x80) == 0) break;
            }
            return sb.ToString();
        }

        // ---- far calls out of the script resource ----------------------------------

        /// <summary>Which library routine a far call lands on, by resource and offset.</summary>
        public static DwLib Classify(int res, int off)
        {
            // A plain lookup on resource number and entry offset. Any pair not listed is Other,
            // except resource 11, where every offset but 15 is LootOther.
            switch (res)
            {
                case 3:
                    if (off == 0x00000) return DwLib.Fight;
                    return DwLib.Other;
                case 5:
                    switch (off)
                    {
                        case 0: case 3: case 6: case 9: return DwLib.Stairs;
                        default: return DwLib.Other;
                    }
                case 8:
                    switch (off)
                    {
                        case 6: return DwLib.Door;
                        case 0: case 30: return DwLib.Ship;
                        case 21: case 24: return DwLib.ReadParagraph;
                        case 18: case 27: return DwLib.PartyEffect;
                        default: return DwLib.Other;
                    }
                case 9:
                    if (off == 0) return DwLib.Tavern;
                    return DwLib.Other;
                case 10:
                    if (off == 0) return DwLib.Shop;
                    return DwLib.Other;
                case 17:
                    if (off == 0) return DwLib.Healer;
                    return DwLib.Other;
                case 11:
                    return off == 15 ? DwLib.LootList : DwLib.LootOther;
                default:
                    return DwLib.Other;
            }
        }

        /// <summary>The length of the inline operands a library call expects, where that can be
        /// told from the code; -1 otherwise.</summary>
        int InlineLength(DwFarCall c)
        {
            // Lengths are measured in the calling code from ParamStart, the byte after the far
            // call's own operands. An index past the end of the code is caught and reported as -1,
            // and kinds not listed here also give -1.
            var m = cs;
            int p = c.ParamStart;
            try
            {
                switch (c.Kind)
                {
                    case DwLib.Door:
                    {
                        // a 13-byte block, then a text of its own
                        int l;
                        // Door: 13 bytes, then an encoded text whose length DecodeText reports.
                        Data.DecodeText(m, p + 13, out l);
                        return 13 + l;
                    }
                    case DwLib.PartyEffect:
                        return 4;
                    case DwLib.ReadParagraph:
                        return 2;
                    case DwLib.Healer:
                    case DwLib.Tavern:
                    {
                        // Healer and Tavern begin with an absolute offset in the calling resource
                        // where their operands end, so the length is that offset minus ParamStart;
                        // offset 0x0c of resource 11 works the same way.
                        int end = m[p] | (m[p + 1] << 8);
                        return end - p;
                    }
                    case DwLib.LootOther:
                        return c.Offset == 0x0000c ? ((m[p] | (m[p + 1] << 8)) - p) : -1;
                    case DwLib.Shop:
                    {
                        // Shop: the third operand byte n gives 5 bytes when n is 1 and 3 + 4n
                        // otherwise, so n = 2 gives 11.
                        int type = m[p + 2];
                        return type == 1 ? 5 : (3 + 4 * type);
                    }
                    case DwLib.LootList:
                    {
                        // Loot list: two header bytes, then two-byte entries, then an 0xff byte.
                        // Example: ParamStart 100, entries at 102 and 104, 0xff at 106 gives 7.
                        int q = p + 2;
                        while (q < m.Length && m[q] != 0xff) q += 2;
                        return q + 1 - p;
                    }
                }
            }
            catch (IndexOutOfRangeException) { }
            return -1;
        }

        // ---- instruction decode, little-endian -------------------------------------

        int U8()
        {
            // Reading past the code throws, so a jump outside the resource is caught at the next
            // fetch.
            if (si < 0 || si >= cs.Length) throw new DwVmException("script ran off the end of resource", scriptRes, si);
            return cs[si++];
        }
        int U16() { return U8() | (U8() << 8); }
        /// <summary>
        /// Immediates are one byte in narrow mode and a little-endian word in wide mode.
        /// </summary>
        int Imm() { return Wide ? U16() : U8(); }

        /// <summary>Hand an unhandled opcode and its operands to the host.</summary>
        void Unknown(int op, int nOperands)
        {
            // Operand bytes are consumed before the host is called, so execution resumes after
            // them; every caller here passes zero.
            var o = new byte[nOperands];
            for (int i = 0; i < nOperands; i++) o[i] = (byte)U8();
            Host.UnknownOp(this, op, o);
        }

        /// <summary>Execute until a return; 0x59 returns once the stack is back at
        /// <paramref name="frame"/> (the stack depth at the time).</summary>
        void Execute(int frame)
        {
            while (true)
            {
                // Every opcode counts toward steps and TotalSteps before it is decoded, and going
                // past MaxSteps throws. at keeps the opcode's own offset for error reports.
                if (++steps > MaxSteps)
                    throw new DwVmException("step limit exceeded", scriptRes, si);
                TotalSteps++;
                int at = si;
                int op = U8();
                switch (op)
                {
                    // ---- width, stack, push/pop data segment -----------------------
                    case 0x9f: Quit = true; Host.Quit(); return;
                    // 0x00 and 0x01 switch the width; narrowing also clears A's high byte.
                    case 0x00: Wide = true; break;
                    case 0x01: Wide = false; A &= 0xff; break;
                    // 0x02 and 0x03 save and restore the data resource by number on the stack;
                    // 0x04 pushes the code resource number.
                    case 0x02: PushB(dataRes); break;
                    case 0x03: SetDataRes(PopB()); break;
                    case 0x04: PushB(scriptRes); break;

                    // ---- register and immediate loads / stores -----------------------
                    case 0x05: X = R[U8()]; break;
                    case 0x06: X = (byte)U8(); break;
                    case 0x07: X = 0; break;
                    case 0x08: R[U8()] = X; break;
                    // Immediate load into B. In narrow mode A's high byte is kept, unlike the
                    // register and data loads below, which go through LoadA.
                    case 0x09: A = (ushort)((A & 0xff00) | U8()); if (Wide) A = (ushort)((A & 0xff) | (U8() << 8)); break;
                    case 0x0a: LoadA(RW(U8())); break;
                    case 0x0b: LoadA(RW(U8() + X)); break;
                    // 0x0c–0x0e read from the data resource at an absolute offset, at that offset
                    // plus X, or at a register word plus X.
                    case 0x0c: LoadA(DsW(U16())); break;
                    case 0x0d: LoadA(DsW(U16() + X)); break;
                    case 0x0e: LoadA(DsW(RW(U8()) + X)); break;
                    case 0x0f:
                    {
                        // Far pointer: the word at reg gives the offset (X is added), and the byte
                        // at reg + 2 names the resource, which need not be loaded yet.
                        int reg = U8(), off = RW(reg) + X;
                        int seg = R[(reg + 2) & 0x3ff];
                        LoadA(FarB(seg, off) | (FarB(seg, off + 1) << 8));
                        break;
                    }
                    // A register word plus an immediate byte offset, without X.
                    case 0x10: { int reg = U8(); LoadA(DsW(RW(reg) + U8())); break; }

                    // The index is an operand byte, so reg + 1 stays inside R.
                    case 0x11: { int reg = U8(); R[reg] = 0; if (Wide) R[reg + 1] = 0; break; }
                    case 0x12: StoreR(U8(), A); break;
                    case 0x13: StoreR(U8() + X, A); break;
                    // 0x14–0x18 store A into the data resource, mirroring the loads: absolute,
                    // absolute plus X, register word plus X, far pointer, register word plus
                    // immediate.
                    case 0x14: { bool w = Wide; int off = U16(); DsSetB(off, A); if (w) DsSetB(off + 1, A >> 8); break; }
                    case 0x15: { bool w = Wide; int off = U16() + X; DsSetB(off, A); if (w) DsSetB(off + 1, A >> 8); break; }
                    case 0x16: { int reg = U8(), off = RW(reg) + X; DsSetB(off, A); if (Wide) DsSetB(off + 1, A >> 8); break; }
                    case 0x17:
                    {
                        int reg = U8(), off = RW(reg) + X, seg = R[(reg + 2) & 0x3ff];
                        FarSetB(seg, off, A); if (Wide) FarSetB(seg, off + 1, A >> 8);
                        break;
                    }
                    case 0x18: { int reg = U8(), off = RW(reg) + U8(); DsSetB(off, A); if (Wide) DsSetB(off + 1, A >> 8); break; }

                    // Moves a byte or a word from one register to another.
                    case 0x19: { int src = U8(), dst = U8(); int v = RW(src); StoreR(dst, v); break; }
                    case 0x1a: { int reg = U8(); R[reg] = (byte)U8(); if (Wide) R[reg + 1] = (byte)U8(); break; }
                    // Copies within the data resource, with source and destination as absolute
                    // offsets.
                    case 0x1b: { bool w = Wide; int src = U16(), dst = U16(); int v = DsW(src); DsSetB(dst, v); if (w) DsSetB(dst + 1, v >> 8); break; }
                    case 0x1c: { bool w = Wide; int off = U16(); DsSetB(off, U8()); if (w) DsSetB(off + 1, U8()); break; }

                    // ---- block copy between the party block and the data resource --------
                    case 0x1d: BlockCopy(); break;

                    // ---- end of the engine -----------------------------------------------
                    case 0x1e: Quit = true; Host.Quit(); return;

                    // ---- unhandled --------------------------------------------------------
                    case 0x1f: Unknown(op, 0); break;

                    // ---- register moves ---------------------------------------------------
                    case 0x21: X = (byte)A; break;
                    case 0x22: A = X; break;
                    // The increment carries into the next register only in wide mode.
                    case 0x23: { int reg = U8(); R[reg]++; if (R[reg] == 0 && Wide) R[reg + 1]++; break; }
                    case 0x24: LoadA(A + 1); break;
                    case 0x25: X++; break;
                    // A narrow decrement writes only the low byte, so 0x00 becomes 0xff and reg +
                    // 1 is untouched.
                    case 0x26: { int reg = U8(); int v = (RW(reg) - 1) & 0xffff; R[reg] = (byte)v; if (Wide) R[reg + 1] = (byte)(v >> 8); break; }
                    case 0x27: LoadA(A - 1); break;
                    case 0x28: X--; break;
                    case 0x29: { int reg = U8(); int v = RW(reg) << 1; R[reg] = (byte)v; if (Wide) R[reg + 1] = (byte)(v >> 8); break; }
                    case 0x2a: LoadA(A << 1); break;
                    case 0x2b: X <<= 1; break;
                    // A narrow shift uses the low byte alone, so no bits of reg + 1 shift in.
                    case 0x2c: { int reg = U8(); int v = (Wide ? RW(reg) : R[reg]) >> 1; R[reg] = (byte)v; if (Wide) R[reg + 1] = (byte)(v >> 8); break; }
                    case 0x2d: A >>= 1; break;
                    case 0x2e: X >>= 1; break;

                    // ---- arithmetic --------------------------------------------------------
                    case 0x2f: AddA(RW(U8())); break;
                    // 0x2f–0x32 add or subtract a register word or an immediate in the current
                    // width, and set only carry.
                    case 0x30: AddA(Imm()); break;
                    case 0x31: SubA(RW(U8())); break;
                    case 0x32: SubA(Imm()); break;
                    // Multiplies A by the 32-bit value in reg .. reg + 3; 0x34 uses an immediate
                    // as the low word and zero as the high word.
                    case 0x33: { int reg = U8(); DoMul((uint)RW(reg), (uint)RW(reg + 2)); break; }
                    case 0x34: MulImm(Imm()); break;
                    // 0x35 divides the 32-bit value in the four registers from the operand by A;
                    // 0x36 divides A by an immediate.
                    case 0x35: DivR(U8()); break;
                    case 0x36: DivImm(Imm()); break;

                    // ---- logic -----------------------------------------------------------
                    case 0x37: A = (ushort)(A & RW(U8())); break;
                    // In narrow mode the immediate AND, OR and XOR forms change only the low byte
                    // of A.
                    case 0x38: { int imm = Imm(); if (Wide) A = (ushort)(A & imm); else A = (ushort)((A & 0xff00) | (A & imm & 0xff)); break; }
                    case 0x39: LoadA(RW(U8()) | A); break;
                    case 0x3a: { int imm = Imm(); if (Wide) A = (ushort)(A | imm); else A = (ushort)((A & 0xff00) | ((A | imm) & 0xff)); break; }
                    case 0x3b: LoadA(RW(U8()) ^ A); break;
                    case 0x3c: { int imm = Imm(); if (Wide) A = (ushort)(A ^ imm); else A = (ushort)((A & 0xff00) | ((A ^ imm) & 0xff)); break; }

                    // ---- compare -----------------------------------------------------------
                    case 0x3d: { int reg = U8(); int other = Wide ? RW(reg) : R[reg]; SetCmp(A, other, Wide); break; }
                    // Narrow compares use one register byte and wide compares a word; the X
                    // compares 0x3f and 0x40 are always 8-bit.
                    case 0x3e: SetCmp(A, Imm(), Wide); break;
                    case 0x3f: { int reg = U8(); SetCmp(X, R[reg], false); break; }
                    case 0x40: SetCmp(X, U8(), false); break;

                    // ---- branches ----------------------------------------------------------
                    case 0x41: { int t = U16(); if ((Flags & CarryBit) == 0) si = t; break; }
                    // Branch targets are absolute offsets in the current code resource. After a
                    // compare, 0x41 jumps when less (unsigned), 0x42 when greater or equal, 0x43
                    // when strictly greater, 0x44 when equal and 0x45 when not equal; 0x46 and
                    // 0x47 test the sign bit.
                    case 0x42: { int t = U16(); if ((Flags & CarryBit) != 0) si = t; break; }
                    case 0x43: { int t = U16(); if ((Flags & (CarryBit | ZeroBit)) == CarryBit) si = t; break; }
                    case 0x44: { int t = U16(); if ((Flags & ZeroBit) != 0) si = t; break; }
                    case 0x45: { int t = U16(); if ((Flags & ZeroBit) == 0) si = t; break; }
                    case 0x46: { int t = U16(); if ((Flags & SignBit) != 0) si = t; break; }
                    case 0x47: { int t = U16(); if ((Flags & SignBit) == 0) si = t; break; }

                    // Test-and-set on bit 7 of a register: Z is set only when the bit was clear,
                    // so the first run sees Z and later runs do not.
                    case 0x48: { int reg = U8(); Zero = false; if ((R[reg] & SignBit) == 0) { R[reg] |= SignBit; Zero = true; } break; }

                    // Loop counter: with X = 2 the branch is taken twice (X at 1 and at 0) and
                    // falls through when X wraps to 0xff, so the body runs X + 1 times.
                    case 0x49: { int t = U16(); X--; if (X != 0xff) si = t; break; }
                    // Counts X up and branches back until X equals the limit operand.
                    case 0x4a: { X++; int lim = U8(); int t = U16(); if (X != lim) si = t; break; }

                    // 0x4b sets carry and 0x4c clears it.
                    case 0x4b: Flags |= CarryBit; break;
                    case 0x4c: Flags &= unchecked((byte)~CarryBit); break;
                    case 0x4d:
                    {
                        // Scales a 16-bit random number by A and keeps the high word. With A = 6,
                        // 0x8000 gives 3 and 0xffff gives 5, so a nonzero A yields 0 .. A-1; in
                        // narrow mode SetA keeps A's high byte.
                        int rnd = Host.Random16() & 0xffff;
                        int hi = (int)(((long)rnd * A) >> 16);
                        SetA(hi);
                        break;
                    }

                    // The bit number comes from A's low byte and the base register from the
                    // operand; 0x4e sets the bit, 0x4f clears it and 0x50 tests it into Z.
                    case 0x4e: { int mask = BitSpec(A & 0xff, U8(), out int a); R[a] |= (byte)mask; break; }
                    case 0x4f: { int mask = BitSpec(A & 0xff, U8(), out int a); R[a] &= (byte)~mask; break; }
                    case 0x50: { int mask = BitSpec(A & 0xff, U8(), out int a); SetTestBit(R[a] & mask); break; }

                    // Finds the maximum of the data bytes arr .. arr + X - 1.
                    case 0x51: MaxScan(U16()); break;

                    // ---- call and return -----------------------------------------------------
                    case 0x52: si = U16(); break;
                    // Near call: the return offset is pushed as a word and 0x54 pops it; 0x52 is
                    // the plain jump. All three stay inside the current code resource.
                    case 0x53:
                    {
                        int target = U16();
                        PushW(si);
                        si = target;
                        break;
                    }
                    case 0x54: si = PopW(); break;

                    // Pop into A. Narrow mode pops one byte into B and keeps the high byte; wide
                    // mode pops the low byte and then the high byte, undoing 0x56.
                    case 0x55: { int v = PopB(); if (Wide) v |= PopB() << 8; SetA(v); break; }
                    case 0x56: if (Wide) PushB(A >> 8); PushB(A); break;

                    // Far jump: code and data both switch to resource n, and nothing is pushed.
                    case 0x57:
                    {
                        int n = U8(), target = U16();
                        SetScriptRes(n);
                        SetDataRes(n);
                        si = target;
                        break;
                    }
                    case 0x58: FarCall(); break;
                    case 0x59:
                    {
                        // A far call pushes four bytes, so fewer than four above the frame mark
                        // means none of this frame's far calls is pending and the frame itself
                        // returns. Otherwise the pad byte, the caller's resource and the return
                        // offset are popped, and code and data both go back to that resource.
                        if (frame - sp < 4)   // back at the frame's own level
                            return;
                        PopB();
                        int n = PopB();
                        si = PopW();
                        SetScriptRes(n);
                        SetDataRes(n);
                        break;
                    }

                    case 0x5a: return;         // return to the frame's caller

                    // ---- map cells ----------------------------------------------------------
                    case 0x5b:
                    {
                        // Zeroes the event byte of the party's cell and tells the host; a clipped
                        // position clears the clamped edge cell.
                        int ptr; CellLookup(R[RX], R[RY], out ptr);
                        if (ptr >= 0) { var m = Mem(CurrentMap.Resource); m[ptr + 2] = 0; NotifyCell(R[RX], R[RY]); }
                        break;
                    }

                    // ---- party block -----------------------------------------------------------
                    case 0x5c: ForEachParty(U16()); break;
                    // 0x5d–0x61 address the selected member's page. The bit forms take the bit
                    // number from A's low byte and count from the byte at the operand offset.
                    case 0x5d: { int off = U8(); SetA(PW(PcAddr(off))); break; }
                    case 0x5e: { int off = U8(); PartyMem[PcAddr(off) & 0x1fff] = (byte)A; if (Wide) PartyMem[(PcAddr(off) + 1) & 0x1fff] = (byte)(A >> 8); break; }
                    case 0x5f:
                    {
                        int mask = BitSpec(A & 0xff, U8(), out int a);
                        PartyMem[(PageBase(R[RMember]) + a) & 0x1fff] |= (byte)mask;
                        break;
                    }
                    case 0x60:
                    {
                        int mask = BitSpec(A & 0xff, U8(), out int a);
                        PartyMem[(PageBase(R[RMember]) + a) & 0x1fff] &= (byte)~mask;
                        break;
                    }
                    case 0x61:
                    {
                        int mask = BitSpec(A & 0xff, U8(), out int a);
                        SetTestBit(PB(PageBase(R[RMember]) + a) & mask);
                        break;
                    }
                    // Finds the first member whose byte at offset w is at least v.
                    case 0x62: { int w = U8(), v = U8(); FindPc(w, v); break; }

                    // ---- party items -----------------------------------------------------------
                    case 0x63: ForEachItem(U16()); break;
                    case 0x64: GiveItem(); break;
                    // Compares the selected item with item type A of the map data; Z is set on a
                    // match.
                    case 0x65: { Zero = false; if (ItemMatches(A & 0xff)) Zero = true; break; }
                    case 0x66: { int reg = U8(); SetTest(Wide ? RW(reg) : R[reg], Wide); break; }
                    case 0x67: RemoveItem(); break;
                    case 0x68: { int off = U8(); SetA(PW(ItemAddr(off))); break; }
                    case 0x69: { int off = U8(); PartyMem[ItemAddr(off) & 0x1fff] = (byte)A; if (Wide) PartyMem[(ItemAddr(off) + 1) & 0x1fff] = (byte)(A >> 8); break; }

                    // ---- party inside a box ------------------------------------------------------
                    case 0x6a:
                    {
                        // Box test: Z is set when the first and third operands bracket Y and the
                        // second and fourth bracket X, inclusive. For example 2, 3, 5, 8 matches Y
                        // 2–5 and X 3–8.
                        int t = U8(), r = U8(), b = U8(), l = U8();
                        Zero = false;
                        if (R[RY] < t) break;
                        if (R[RX] < r) break;
                        if (b < R[RY]) break;
                        if (l < R[RX]) break;
                        Zero = true;
                        break;
                    }

                    // ---- party movement -----------------------------------------------------------
                    case 0x6b: MoveParty((R[RFacing] ^ 2) & 0xff); break;
                    // 0x6b steps backward, flipping bit 1 of the facing; 0x6c steps forward.
                    case 0x6c: MoveParty(R[RFacing]); break;
                    case 0x6d: case 0x6e: Unknown(op, 0); break;

                    case 0x6f: OpGetCell(U8()); break;
                    case 0x70: OpSetCell(U8()); break;
                    case 0x71: StepOnCell(); break;
                    case 0x72: RunTriggers(); break;

                    // ---- cell event arming / window -------------------------------------------------
                    case 0x73: R[RArmedEvent] = R[RCurEvent]; break;
                    case 0x74: { int a = U8(), b = U8(), c = U8(), d = U8(); Host.OpenWindow(a, b, c, d); break; }
                    case 0x75: Host.CloseWindow(); break;

                    // ---- dialog ------------------------------------------------------------------------
                    case 0x76: Host.ClearText(); break;
                    // Inline text follows the opcode, and si skips its encoded length; 0x77 clears
                    // the text area first.
                    case 0x77: case 0x78:
                    {
                        if (op == 0x77) Host.ClearText();
                        int len;
                        string t = Data.DecodeText(cs, si, out len);
                        si += len;
                        Say(t);
                        break;
                    }
                    case 0x79: case 0x7a:
                    {
                        if (op == 0x79) Host.ClearText();
                        int len;
                        // Text in the data resource at A. A moves past it, so a following 0x79 or
                        // 0x7a prints the next string.
                        string t = Data.DecodeText(ds, A, out len);
                        A = (ushort)(A + len);
                        Say(t);
                        break;
                    }
                    case 0x7b:
                    {
                        int len;
                        string t = Data.DecodeText(cs, si, out len);
                        si += len;
                        Host.PrintTitle(ResolveConditional(t, R[RCondText] != 0));
                        break;
                    }
                    case 0x7c:
                    {
                        int len;
                        string t = Data.DecodeText(ds, A, out len);
                        A = (ushort)(A + len);
                        Host.PrintTitle(ResolveConditional(t, R[RCondText] != 0));
                        break;
                    }
                    case 0x7d: Host.Print(HighBitString(PartyMem, PcAddr(0))); break;   // the selected member
                    case 0x7e: Host.Print(HighBitString(PartyMem, ItemAddr(11))); break; // the selected item
                    case 0x7f: Host.Print(HighBitString(ds, A)); break;                  // A indexes the data resource

                    case 0x80:
                    {
                        // The host gets the opcode, zero and the operand byte; 0x95 and 0x96 call
                        // the same method with A and X, or with zeros.
                        Host.SetCursor(op, 0, U8());
                        break;
                    }
                    case 0x81:
                    {
                        Host.Print(Decimal(A));
                        break;
                    }
                    case 0x82:
                    {
                        int reg = U8();
                        // Prints the unsigned 32-bit value in reg .. reg + 3.
                        long v = ((long)RW(reg)) | (((long)RW(reg + 2)) << 16);
                        Host.Print(Decimal(v));
                        break;
                    }
                    case 0x83:
                    {
                        // Prints A as characters, the high byte first in wide mode.
                        if (Wide) PrintChar(A >> 8);
                        PrintChar(A & 0xff);
                        break;
                    }
                    case 0x84: Unknown(op, 0); break;
                    case 0x85: Unknown(op, 0); break;

                    case 0x86: Unknown(op, 0); break;

                    case 0x87: Unknown(op, 0); break;
                    case 0x88:
                    {
                        Host.WaitKey();
                        Host.ClearText();
                        break;
                    }
                    case 0x89: OpMenu(); break;
                    case 0x8a: Host.ShowPicture(A); break;
                    case 0x8b: Host.RedrawView(); break;
                    case 0x8c:
                    {
                        bool yes = Host.YesNo();
                        // Yes sets C and Z and no sets only N, so 0x42 or 0x44 branch on yes and
                        // 0x41 or 0x45 on no.
                        Flags = (byte)(yes ? (CarryBit | ZeroBit) : SignBit);
                        break;
                    }
                    case 0x8d:
                    {
                        // Host input (at most 8 characters are asked for) is stored with bit 7
                        // set, capped at 30 bytes, and closed by 0x8d, which is 13 with bit 7 set.
                        // A null line stores only the terminator.
                        string line = Host.ReadLine(8) ?? "";
                        int i = 0;
                        while (i < line.Length && i < 0x1e) { R[RLineBuf + i] = (byte)(line[i] | 0x80); i++; }
                        R[RLineBuf + i] = 0x8d;
                        break;
                    }
                    case 0x8f: ParseLineNumber(); break;
                    case 0x90: Host.Sound(U8()); break;
                    case 0x91: Unknown(op, 0); break;
                    case 0x92: Unknown(op, 0); break;

                    // 0x93 and 0x94 save and restore X on the stack.
                    case 0x93: PushB(X); break;
                    case 0x94: X = (byte)PopB(); break;
                    case 0x95: Host.SetCursor(op, A, X); break;
                    case 0x96: Host.SetCursor(op, 0, 0); break;

                    // Like 0x5d and 0x5e, but the member offset is indexed by X.
                    case 0x97: { int off = U8(); SetA(PW(PcAddr(off + X))); break; }
                    case 0x98: { int off = U8(); PartyMem[PcAddr(off + X) & 0x1fff] = (byte)A; if (Wide) PartyMem[(PcAddr(off + X) + 1) & 0x1fff] = (byte)(A >> 8); break; }

                    case 0x99: SetTest(A, Wide); break;
                    case 0x9a:
                    {
                        int reg = U8();
                        R[reg] = 0xff; if (Wide) R[reg + 1] = 0xff;
                        break;
                    }
                    // 0x9b–0x9d take both the bit number and the base register as operands, not
                    // from A.
                    case 0x9b: { int bit = U8(), b = U8(); int m = BitSpec(bit, b, out int a); R[a] |= (byte)m; break; }
                    case 0x9c: { int bit = U8(), b = U8(); int m = BitSpec(bit, b, out int a); R[a] &= (byte)~m; break; }
                    case 0x9d: { int bit = U8(), b = U8(); int m = BitSpec(bit, b, out int a); SetTestBit(R[a] & m); break; }

                    case 0x9e: Unknown(op, 0); break;
                    default:
                        // at is the opcode's own offset, since si has already moved past it.
                        throw new DwVmException("illegal opcode 0x" + op.ToString("x2"), scriptRes, at);
                }
            }
        }

        /// <summary>adx_bx_a: add in the current width.</summary>
        void AddA(int v)
        {
            // Carry reports unsigned overflow of the current width. Narrow example: low byte 0xf0
            // plus 0x20 gives 0x10 with carry set, and the high byte is kept.
            int full;
            if (Wide)
            {
                full = A + (v & 0xffff);
                A = (ushort)full;
                SetCarryOnly(full > 0xffff);
            }
            else
            {
                int r = (A & 0xff) + (v & 0xff);
                A = (ushort)((A & 0xff00) | (r & 0xff));
                SetCarryOnly(r > 0xff);
            }
        }

        /// <summary>
        /// Carry is set when there is no borrow. In narrow mode 3 - 5 gives low byte 0xfe with
        /// carry clear, and 5 - 3 gives 2 with carry set.
        /// </summary>
        void SubA(int v)
        {
            int r;
            if (Wide)
            {
                r = A - (v & 0xffff);
                SetCarryOnly(r >= 0);
                A = (ushort)r;
            }
            else
            {
                r = (A & 0xff) - (v & 0xff);
                SetCarryOnly(r >= 0);
                A = (ushort)((A & 0xff00) | (r & 0xff));
            }
        }

        /// <summary>
        /// Changes only carry, leaving Z and N from the last compare or test.
        /// </summary>
        void SetCarryOnly(bool c) { Flags = (byte)((Flags & unchecked((byte)~CarryBit)) | (c ? CarryBit : 0)); }

        /// <summary>Set Z/N from a bit test result, C untouched.</summary>
        void SetTestBit(int res)
        {
            // N follows bit 7 of the masked result, so testing a byte's bit 0 (mask 0x80) sets N
            // when that bit is set, as well as clearing Z.
            Flags = (byte)((Flags & CarryBit) | (res == 0 ? ZeroBit : 0) | ((res & SignBit) != 0 ? SignBit : 0));
        }

        /// <summary>Bit <paramref name="bit"/> counted from the MSB of byte
        /// <paramref name="baseIdx"/> onward: returns its mask and gives the byte in
        /// <paramref name="addr"/>.</summary>
        int BitSpec(int bit, int baseIdx, out int addr)
        {
            // Example: bit 10 with base 0x40 gives address 0x41 and mask 0x20, since bit 0 is the
            // high bit of the base byte.
            bit &= 0xff;
            addr = (bit >> 3) + baseIdx;
            return (0x80 >> (bit & 7));
        }

        /// <summary>Store a 32-bit result at 0x37/0x39 and its low word in A.</summary>
        void SetMulResult(uint v32)
        {
            // The low word also goes to A through SetA, so in narrow mode only its low byte
            // reaches B.
            SetRW(RMul, (int)(v32 & 0xffff));
            SetRW(0x39, (int)(v32 >> 16));
            SetA((int)(v32 & 0xffff));
        }

        void MulImm(int imm) { DoMul((uint)(imm & 0xffff), 0); }

        uint ReadR32(int b) { return (uint)(RW(b) | (RW(b + 2) << 16)); }

        /// <summary>
        /// The product is taken modulo 2^32: A times the low word, plus A times the high word
        /// shifted left 16. Example: A = 300 and operand 0x00010002 give 600 + (300 &lt;&lt; 16) =
        /// 0x012C0258, so 0x37 holds 0x0258 and 0x39 holds 0x012C.
        /// </summary>
        void DoMul(uint lo16, uint hi16)
        {
            uint a = A;
            uint prod = lo16 * a + (hi16 * a << 16);
            SetMulResult(prod);
        }

        /// <summary>
        /// Division by zero gives quotient 0xffffffff and remainder 0 instead of throwing. Example:
        /// 1000 / 7 stores 142 at 0x37 and 6 at 0x3b.
        /// </summary>
        void DivCommon(uint dividend, uint divisor)
        {
            uint q, r;
            if (divisor == 0) { q = 0xffffffffu; r = 0; }
            else { q = dividend / divisor; r = dividend % divisor; }
            SetRW(0x3b, (int)r);
            SetMulResult(q);
        }

        void DivR(int b) { DivCommon(ReadR32(b), A); }
        void DivImm(int imm) { DivCommon(A, (uint)(imm & 0xffff)); }

        void MaxScan(int arr)
        {
            // Scans from index X - 1 down to 0, and ties go to the lower index because of >=.
            // Example: X = 3 over bytes 4, 9, 9 gives A = 9 and X = 1. With X = 0 nothing is read,
            // A becomes 0 and X stays the same.
            int x = X;
            A = 0;
            while (true)
            {
                x = (x - 1) & 0xff;
                if (x == 0xff) break;
                int v = DsB(arr + x);
                if (v >= (A & 0xff)) { A = (ushort)v; X = (byte)x; }
            }
        }

        /// <summary>Copy 0x700 bytes between the party block from 0xe00 and the data resource at
        /// A; the high bit of X picks the direction.</summary>
        void BlockCopy()
        {
            // 0xe * 0x80 is 0x700 bytes, so the party side is 3584 .. 3583 + 0x700, that is 0xe00
            // .. 0x14ff. On the data side, reads out of range give 0 and writes out of range are
            // dropped.
            const int Bytes = 0xe * 0x80;
            if ((X & 0x80) == 0)          // data resource <- party block
                for (int i = 0; i < Bytes; i += 1)
                    DsSetB(A + i, PartyMem[3584 + i]);
            else                          // party block <- data resource
                for (int i = 0; i < Bytes; i++)
                    PartyMem[3584 + i] = (byte)DsB(A + i);
        }

        // ---- helpers ---------------------------------------------------------------

        /// <summary>The print of one character: a carriage return starts a new line, and
        /// characters below 0x20 are dropped.</summary>
        void PrintChar(int v)
        {
            // Bit 7 is dropped first, so 0x8d prints a newline just as 13 does.
            int c = v & 0x7f;
            if (c == 13) { Host.Print("\n"); return; }
            if (c >= 0x20) Host.Print(((char)c).ToString());
        }

        /// <summary>Step the party one cell; on a map that repeats at its edge the position
        /// wraps.</summary>
        void MoveParty(int facing)
        {
            // North increases Y and east increases X. Without wrapping, the byte registers simply
            // wrap (0 minus 1 is 255), and CellLookup clamps such a value to 0.
            switch (facing & 3)
            {
                case 0: R[RY]++; break;
                case 1: R[RX]++; break;
                case 2: R[RY]--; break;
                default: R[RX]--; break;
            }
            if ((R[RMapFlags] & 2) != 0)        // repeats: modular bounds
            {
                var map = CurrentMap;
                if (map != null)
                {
                    int y = R[RY], x = R[RX];
                    // Example: width 16, moving west from x 0 gives 255, then ((255 - 256) % 16 +
                    // 16) % 16 = 15.
                    y = y < 0x80 ? (y % map.Height) : (((y - 256) % map.Height) + map.Height) % map.Height;
                    x = x < 0x80 ? (x % map.Width) : (((x - 256) % map.Width) + map.Width) % map.Width;
                    R[RY] = (byte)y; R[RX] = (byte)x;
                }
            }
        }

        void ForEachParty(int target)
        {
            // Forces narrow width, then runs target once for each member from 0 to RPartySize - 1
            // as a nested Run that keeps the caller's stack. The selected member is restored
            // afterwards and si goes back to just after the operand; an empty party runs nothing.
            Wide = false; A &= 0xff;
            int mysi = si;
            if (R[RPartySize] != 0)
            {
                int saved = R[RMember];
                R[RMember] = 0;
                do
                {
                    Run(scriptRes, target);
                    R[RMember]++;
                } while (R[RMember] < R[RPartySize]);
                R[RMember] = (byte)saved;
            }
            si = mysi;
        }

        /// <summary>
        /// Slots whose byte 11 is zero are skipped. If a run returns with carry set, the loop stops
        /// with RItem on that slot and carry still set; otherwise carry is cleared and RItem ends
        /// at 12.
        /// </summary>
        void ForEachItem(int target)
        {
            Wide = false; A &= 0xff;
            int mysi = si;
            R[RItem] = 0;
            do
            {
                if (PB(ItemAddr(11)) != 0)
                {
                    Run(scriptRes, target);
                    if ((Flags & CarryBit) != 0) { si = mysi; return; } // carry stops the loop
                }
                R[RItem]++;
            } while (R[RItem] < ItemSlots);
            Flags &= unchecked((byte)~CarryBit);
            si = mysi;
        }

        /// <summary>
        /// Leaves RMember on the member found, with carry clear. If none qualifies, carry is set
        /// and RMember is the last member tried; member 0 is always tested, even with an empty
        /// party.
        /// </summary>
        void FindPc(int off, int val)
        {
            int m = 0;
            bool found = false;
            do
            {
                R[RMember] = (byte)m;
                if (PB(PageBase(m) + off) >= val) { found = true; break; }
                m++;
            } while (m < R[RPartySize]);
            if (found) Flags &= unchecked((byte)~CarryBit);
            else Flags |= CarryBit;
        }

        /// <summary>
        /// Copies 23 bytes from the data resource at A into the first slot whose byte 11 is zero,
        /// and selects that slot. Z clear means no slot was free, and nothing changed.
        /// </summary>
        void GiveItem()
        {
            for (int slot = 0; slot < ItemSlots; slot++)
            {
                int addr = PageBase(R[RMember]) + ItemBase + ItemSize * slot;
                if (PB(addr + 11) == 0)
                {
                    for (int i = 0; i < ItemSize; i++)
                        PartyMem[(addr + i) & 0x1fff] = (byte)DsB(A + i);
                    R[RItem] = (byte)slot;
                    Zero = true;                // a free slot was filled
                    return;
                }
            }
            Zero = false;                       // all twelve slots were taken
        }

        /// <summary>
        /// Example: removing slot 3 moves slots 4..11 down to 3..10 and zeroes slot 11. RItem is
        /// left unchanged.
        /// </summary>
        void RemoveItem()
        {
            // copy down from the selected slot and clear the last
            int item = R[RItem];
            int addr = PageBase(R[RMember]) + ItemBase;
            for (; item < ItemSlots - 1; item++)
                for (int i = 0; i < ItemSize; i++)
                    PartyMem[(addr + item * ItemSize + i) & 0x1fff] = PartyMem[(addr + (item + 1) * ItemSize + i) & 0x1fff];
            for (int i = 0; i < ItemSize; i++)
                PartyMem[(addr + (ItemSlots - 1) * ItemSize + i) & 0x1fff] = 0;
        }

        /// <summary>Read decimal digits out of the line-number entry buffer into 0x37..0x3a; a
        /// value past 32 bits saturates.</summary>
        void ParseLineNumber()
        {
            // Skips leading spaces (0x20 once bit 7 is dropped), then reads digits up to the first
            // non-digit, such as the 0x8d terminator. Example: " 42" gives 42 at 0x37 and 0 at
            // 0x39. A value past 0xffffffff stores 0xffffffff, and A is not changed.
            uint v = 0;
            int i = 0;
            bool over = false;
            while ((R[RLineBuf + i] & 0x7f) == 0x20) i++; // bytes had the high bit set
            while (true)
            {
                int ch = (R[RLineBuf + i] & 0x7f); i++;
                // XOR with '0' maps the ten digits, and only them, to 0..9; every other 7-bit
                // character gives more than 9.
                int d = ch ^ '0';
                if (d > 9) break;
                ulong x = (ulong)v * 10 + (uint)d;
                if (x > 0xffff0000ul + 0xffff) { over = true; break; }
                v = (uint)x;
            }
            if (over) v = 0xffffffffu;
            SetRW(RMul, (int)(v & 0xffff));
            SetRW(0x39, (int)(v >> 16));
        }

        // ---- 0x89, menu -------------------------------------------------------------

        void OpMenu()
        {
            // The flags word follows the opcode. Bit 0x1000 adds a mask byte, bit 0x40 means there
            // is no table, and bit 2 keeps letter case.
            int flags = U16();

            // parse the structure into a spec object for IDwHost.Menu
            var spec = new DwMenuSpec { Flags = flags };
            if ((flags & 0x1000) != 0) spec.Mask = U8();
            spec.NoTable = (flags & 0x40) != 0;

            if (spec.NoTable)
            {
                // no table: the choice goes to A
                int r = Host.Menu(spec);
                // Only the low byte of the host's result is kept, and execution goes on right
                // after the flags and mask.
                A = (ushort)(r & 0xff);
                return;
            }

            // read the table
            int p = si;
            // Table entries are read from si. 0 with a target ends the table as a default, and
            // 0xff ends it as a reprompt. 1 and 2 with a target are party and confirm entries, and
            // 0x80 and 0x81 are skipped (3 and 4 bytes). A byte below 0x80 starts a range: lo, hi,
            // target. Any other byte with bit 7 is one key with a target. Targets are
            // little-endian offsets in the current code.
            while (true)
            {
                if (p >= cs.Length) throw new DwVmException("unterminated menu table", scriptRes, p);
                int m = cs[p];
                var e = new DwMenuEntry();
                if (m == 0) { e.Kind = DwMenuKind.Default; e.Target = cs[p + 1] | (cs[p + 2] << 8); p += 3; spec.Entries.Add(e); break; }
                if (m == 0xff) { e.Kind = DwMenuKind.Reprompt; p++; spec.Entries.Add(e); break; }
                if (m == 1) { e.Kind = DwMenuKind.Party; e.Target = cs[p + 1] | (cs[p + 2] << 8); p += 3; }
                else if (m == 2) { e.Kind = DwMenuKind.Confirm; e.Target = cs[p + 1] | (cs[p + 2] << 8); p += 3; }
                else if (m == 0x80) { e.Kind = DwMenuKind.Skip; p += 3; }
                else if (m == 0x81) { e.Kind = DwMenuKind.Skip; p += 4; }
                else if ((m & 0x80) == 0) { e.Kind = DwMenuKind.Range; e.Lo = m; e.Hi = (cs[p + 1] & 0x7f); e.Target = cs[p + 2] | (cs[p + 3] << 8); p += 4; }
                else { e.Kind = DwMenuKind.Key; e.Lo = e.Hi = (m & 0x7f); e.Target = cs[p + 1] | (cs[p + 2] << 8); p += 3; }
                spec.Entries.Add(e);
            }

            // loop until an entry is satisfied
            for (int attempt = 0; attempt < 10000; attempt++)
            {
                int r = Host.Menu(spec) & 0xff;
                // Unless flags bit 2 is set, lowercase letters with bit 7 (0xe1–0xfa) fold to
                // uppercase by clearing 0x20, so 0xe1 becomes 0xc1.
                if ((spec.Flags & 2) == 0 && r >= 0xe1 && r <= 0xfa) r &= 0xdf;
                // Entries are tried in table order, and the first satisfied one wins: A gets the
                // response and execution jumps to its target. A default entry matches anything,
                // and a reprompt entry never matches, so the host is asked again.
                foreach (var e in spec.Entries)
                {
                    bool sat = false;
                    switch (e.Kind)
                    {
                        case DwMenuKind.Default: sat = true; break;
                        case DwMenuKind.Reprompt: break;  // last entry: a fresh prompt
                        case DwMenuKind.Key: sat = ((r & 0x7f) == e.Lo && (r & 0x80) != 0); break;
                        case DwMenuKind.Range: sat = r >= (e.Lo | 0x80) && r <= (e.Hi | 0x80); break;
                        case DwMenuKind.Confirm: sat = (r == 1); break;
                        case DwMenuKind.Party:
                        {
                            // Response 0xb1 picks member 0, 0xb2 member 1, and so on. The member
                            // must exist and have none of the mask bits set in its byte at 0x4c.
                            int member = r - 0xb1; // the slot chosen
                            if (member >= 0 && member < R[RPartySize] && (PB(PageBase(member) + 0x4c) & spec.Mask) == 0)
                            {
                                sat = true;
                                R[RMember] = (byte)member;
                            }
                            break;
                        }
                    }
                    if (sat)
                    {
                        A = (ushort)r;
                        si = e.Target;
                        return;
                    }
                }
            }
            // After 10000 prompts with no match, the menu throws instead of looping forever.
            throw new DwVmException("menu never satisfied", scriptRes, si);
        }

        // ---- far calls ---------------------------------------------------------------

        /// <summary>A far call into another resource's code. The host may handle a library
        /// routine itself, and then its inline operands are skipped where their length is known;
        /// otherwise the interpreter runs the target.</summary>
        void FarCall()
        {
            // ParamStart is the offset just after the call's own operands, where any inline
            // operands of the routine begin.
            int n = U8(), target = U16();
            var call = new DwFarCall
            {
                Resource = n,
                Offset = target,
                Kind = Classify(n, target),
                CallerResource = scriptRes,
                ParamStart = si,
            };
            call.InlineLength = InlineLength(call);
            // When the host handles the call, execution goes on after the inline operands if their
            // length is known, or just after the call operands when it is -1.
            if (Host.OnFarCall(this, call))
            {
                if (call.InlineLength >= 0) si = call.ParamStart + call.InlineLength;
                return;
            }
            // Otherwise a four-byte frame is pushed: the return offset word, the caller's
            // resource, then a zero pad byte. Op 0x59 pops them in reverse, and the callee runs
            // with code and data both from resource n.
            PushW(si);
            PushB(scriptRes);
            PushB(0);
            SetScriptRes(n);
            SetDataRes(n);
            si = target;
        }

        /// <summary>The registers, the party block, and every resource that differs from the
        /// image as loaded, stored as changed runs. 'DWVS'.</summary>
        public byte[] SaveState()
        {
            // Layout, little-endian: the four magic bytes, version 1 as a word, the 0x400
            // registers, A as a word, X, Flags and the 0x2000-byte party block. Then comes a word
            // count of changed resources, each written as id, length and run-count words followed
            // by offset and length word pairs with their bytes. The stack, the width, the offset
            // and the current resources are not saved.
            using (var ms = new MemoryStream())
            using (var w = new BinaryWriter(ms))
            {
                w.Write(new byte[] { (byte)'D', (byte)'W', (byte)'V', (byte)'S' });
                w.Write((ushort)1);
                w.Write(R);
                w.Write(A); w.Write(X); w.Write(Flags);
                w.Write(PartyMem);

                // only resources that differ from what the image file holds
                var dirty = new List<int>();
                // A cached resource counts as changed when the image has none, the length differs,
                // or any byte differs.
                foreach (var kv in mem)
                {
                    var orig = Data.Get(kv.Key);
                    if (orig == null || orig.Length != kv.Value.Length) { dirty.Add(kv.Key); continue; }
                    for (int i = 0; i < orig.Length; i++)
                        if (orig[i] != kv.Value[i]) { dirty.Add(kv.Key); break; }
                }
                w.Write((ushort)dirty.Count);
                foreach (int id in dirty)
                {
                    var orig = Data.Get(id);
                    var cur = mem[id];
                    // store the changed runs against the original by offset
                    var runs = new List<Tuple<int, int>>();
                    // A run starts at a differing byte and extends until two bytes in a row match
                    // the original, so a single matching byte between changes stays inside the
                    // run. Example: original 00 00 00 00 00 and current 01 00 02 00 00 give one
                    // run at offset 0 of length 3. With no original, the whole array is one run.
                    for (int i = 0; i < cur.Length;)
                    {
                        if (orig != null && i < orig.Length && orig[i] == cur[i]) { i++; continue; }
                        int s = i;
                        while (i < cur.Length && (orig == null || i >= orig.Length || orig[i] != cur[i] || i + 1 >= cur.Length || orig[i + 1] != cur[i + 1])) i++;
                        runs.Add(Tuple.Create(s, i - s));
                    }
                    w.Write((ushort)id);
                    w.Write((ushort)cur.Length);
                    w.Write((ushort)runs.Count);
                    foreach (var r in runs)
                    {
                        w.Write((ushort)r.Item1); w.Write((ushort)r.Item2);
                        w.Write(cur, r.Item1, r.Item2);
                    }
                }
                return ms.ToArray();
            }
        }

        public void LoadState(byte[] blob)
        {
            // A wrong magic or version throws FormatException before anything is changed.
            using (var ms = new MemoryStream(blob))
            using (var r = new BinaryReader(ms))
            {
                var magic = r.ReadBytes(4);
                if (magic.Length != 4 || magic[0] != 'D' || magic[1] != 'W' || magic[2] != 'V' || magic[3] != 'S')
                    throw new FormatException("not a DWVS state blob");
                if (r.ReadUInt16() != 1) throw new FormatException("unsupported state version");
                // The cache is cleared first, so every resource the blob does not list goes back
                // to the image on its next use.
                mem.Clear();
                r.Read(R, 0, R.Length);
                A = r.ReadUInt16();
                X = r.ReadByte(); Flags = r.ReadByte();
                r.Read(PartyMem, 0, PartyMem.Length);
                int dirty = r.ReadUInt16();
                for (int i = 0; i < dirty; i++)
                {
                    int id = r.ReadUInt16();
                    int len = r.ReadUInt16();
                    int runs = r.ReadUInt16();
                    var orig = Data.Get(id);
                    var arr = new byte[len];
                    // Each listed resource is rebuilt from the image's bytes, and the stored runs
                    // are then copied over them.
                    if (orig != null) Array.Copy(orig, arr, Math.Min(len, orig.Length));
                    for (int k = 0; k < runs; k++)
                    {
                        int off = r.ReadUInt16(), l = r.ReadUInt16();
                        r.Read(arr, off, l);
                    }
                    mem[id] = arr;
                }
                // No script is left running: the stack is emptied, the width narrowed and the
                // current code and data resources unset, so execution has to start again through
                // Run.
                Wide = false; sp = stack.Length; Depth = 0; Quit = false;
                scriptRes = dataRes = -1; cs = ds = null;
            }
        }

        /// <summary>Convenience: is a register flag bit set?</summary>
        public bool GetFlag(int bit, int baseReg)
        {
            // Public access to BitSpec's bit numbering, where bit 0 is the high bit of baseReg.
            // Example: bit 9 with base 0x20 is bit 0x40 of R[0x21].
            int a;
            int m = BitSpec(bit, baseReg, out a);
            return (R[a] & m) != 0;
        }

        public void SetFlag(int bit, int baseReg, bool value)
        {
            int a;
            int m = BitSpec(bit, baseReg, out a);
            if (value) R[a] |= (byte)m;
            else R[a] &= (byte)~m;
        }

        /// <summary>
        /// -1 means no resource is selected; LoadState puts both back to -1.
        /// </summary>
        int scriptRes = -1, dataRes = -1;
    }
}
