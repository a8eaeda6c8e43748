/*
 * Loads a packed scripts file into lookup tables and decodes bit-packed text from its resources.
 * Load checks a "DWSC" tag and version 1, then reads little-endian fields in order: a resource
 * count, a 128-byte character table, a map count with 9-byte map records, then that many resource
 * records. Each resource record is a 16-bit id, a 32-bit length and its payload. Maps are keyed by
 * map number and resources by id. DecodeText reads its codes through the CharTable filled by Load,
 * so it needs a loaded instance.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DragonWars.Vm
{
    public sealed class DwMapInfo
    {
        public int MapNo, Width, Height, GridOffset, EventTableOffset, SlotCount;
        /// <summary>
        /// Resource id for the map's bytecode, e.g. MapNo 3 gives resource 73.
        /// </summary>
        public int Resource => DwData.MapResourceBase + MapNo;
    }

    /// <summary>
    /// Parsed view of a scripts.bytes blob: bytecode resources keyed by resource id, map grids, and the common text decoder
    /// (5-bit codes, 31 prefixes a 6-bit escape, flag 30 = next letter uppercase).
    /// </summary>
    public sealed class DwData
    {
        public const int MapResourceBase = 70;      // DW path 0x26cf0
        public const int MapDataResourceBase = 30;  // DW path 0x26d57: base of the common/dialog (.DAT) resource group
        readonly Dictionary<int, byte[]> res = new Dictionary<int, byte[]>();
        readonly Dictionary<int, DwMapInfo> maps = new Dictionary<int, DwMapInfo>();
        public byte[] CharTable = new byte[128];

        public IEnumerable<int> ResourceIds => res.Keys;
        public IEnumerable<DwMapInfo> Maps => maps.Values;
        /// <summary>
        /// Unknown ids give null rather than throwing, so callers must check.
        /// </summary>
        public byte[] Get(int id) => res.TryGetValue(id, out var a) ? a : null;
        public bool Has(int id) => res.ContainsKey(id);
        public DwMapInfo GetMap(int mapNo) => maps.TryGetValue(mapNo, out var m) ? m : null;

        public static DwData Load(byte[] blob)
        {
            // The minimum length covers only the fixed header; a truncated map or resource record
            // fails later with an index or Array.Copy exception, not FormatException.
            if (blob == null || blob.Length < 140 || blob[0] != 'D' || blob[1] != 'W' || blob[2] != 'S' || blob[3] != 'C')
                throw new FormatException("not a DWSC scripts.bytes file");
            DwData d = new DwData();
            int p = 4;
            int version = U16(blob, p); p += 2;
            if (version != 1) throw new FormatException("unsupported scripts.bytes version " + version);
            int count = U16(blob, p); p += 2;
            Array.Copy(blob, p, d.CharTable, 0, 128); p += 128;
            int nMaps = U16(blob, p); p += 2;
            for (int i = 0; i < nMaps; i++)
            {
                // Record layout: one byte each for map number, width and height, then three 16-bit
                // values at +3, +5 and +7.
                var m = new DwMapInfo { MapNo = blob[p], Width = blob[p + 1], Height = blob[p + 2],
                    GridOffset = U16(blob, p + 3), EventTableOffset = U16(blob, p + 5), SlotCount = U16(blob, p + 7) };
                // A repeated map number replaces the earlier record.
                p += 9; d.maps[m.MapNo] = m;
            }
            for (int i = 0; i < count; i++)
            {
                // The 32-bit length is cast to int, so a value of 2^31 or more turns negative and
                // the array allocation throws.
                int id = U16(blob, p), len = (int)U32(blob, p + 2); p += 6;
                byte[] a = new byte[len];
                Array.Copy(blob, p, a, 0, len); p += len;
                // A repeated id replaces the earlier payload.
                d.res[id] = a;
            }
            return d;
        }

        /// <summary>
        /// Little-endian: bytes 0x34, 0x12 read as 0x1234.
        /// </summary>
        static int U16(byte[] b, int p) => b[p] | (b[p + 1] << 8);
        static uint U32(byte[] b, int p) => (uint)(b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24));

        /// <summary>Decode bytecode text at byte offset `offset` of resource `mem` (bit stream starts right there).</summary>
        public string DecodeText(byte[] mem, int offset, out int consumed)
        {
            int p = 0; // bit cursor from offset
            var sb = new StringBuilder();
            bool upper = false;
            // A null array gives zero bytes, so the first read fails and the result is an empty
            // string with consumed 0.
            int total = mem == null ? 0 : mem.Length - offset;
            Func<int, int> next = n =>
            {
                int v = 0;
                for (int i = 0; i < n; i++)
                {
                    // Running past the data mid-code returns -1, which ends decoding.
                    int bi = p >> 3; if (bi >= total || bi < 0) return -1;
                    // Bits are taken most significant first within each byte.
                    v = (v << 1) | ((mem[offset + bi] >> (7 - (p & 7))) & 1); p++;
                }
                return v;
            };
            while (true)
            {
                int c = next(5);
                // Code 0 terminates the string; -1 means the data ran out.
                if (c <= 0) break;
                if (c == 30) { upper = true; continue; }
                // An escape reaches table slots 30 to 93; e.g. escape value 5 reads slot 35.
                if (c == 31) { int e = next(6); if (e < 0) break; c = e + 30; }
                if (c >= 0x80) c = 0x7f;
                // The top bit of each table entry is dropped, and 13 becomes a newline (10).
                int k = CharTable[c] & 0x7f;
                char ch = (char)(k == 13 ? 10 : k);
                // The uppercase flag covers only the next character and is cleared even when that
                // character is not a letter.
                if (upper && char.IsLetter(ch)) ch = char.ToUpperInvariant(ch);
                upper = false;
                sb.Append(ch);
            }
            // Bits read, including the terminating code, are rounded up to whole bytes: 13 bits
            // count as 2.
            consumed = (p + 7) / 8;
            return sb.ToString();
        }
    }
}
