// Stand-in for Unity's Texture, Texture2D and ImageConversion: real pixels, PNG encoding and decoding.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public TextureWrapMode wrapMode { get => wrapModeU; set { wrapModeU = value; wrapModeV = value; } }
        public int anisoLevel { get; set; } = 1;
    }

    public class Texture2D : Texture
    {
        internal Color32[] px;
        public TextureFormat format { get; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        /// <summary>
        /// mipChain is ignored and only the full-size pixels are kept, whereas Unity allocates a
        /// mipmap chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height; this.format = format;
            px = new Color32[width * height];
            if (format == TextureFormat.RGB24) for (int i = 0; i < px.Length; i++) px[i].a = 255;
        }

        static Texture2D black;
        public static Texture2D blackTexture => black ??= new Texture2D(4, 4) { name = "UnityBlack" };

        Color32 Store(Color32 c) { if (format == TextureFormat.RGB24) c.a = 255; return c; }
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge here, while Unity's GetPixel
        /// clamps or repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => px[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) px[y * width + x] = Store(c); }
        public void SetPixels(Color[] colors) { for (int i = 0; i < px.Length; i++) px[i] = Store(colors[i]); }
        public void SetPixels32(Color32[] colors) { for (int i = 0; i < px.Length; i++) px[i] = Store(colors[i]); }
        /// <summary>
        /// Empty here, while Unity uploads the pixels to the GPU in Apply; SetPixel and GetPixel
        /// share one array, so changes are readable without it.
        /// </summary>
        public void Apply() { }
        // nothing is rendered, so there is nothing to read back: the pixels stay as they are
        public void ReadPixels(Rect source, int destX, int destY) { }

        internal void Replace(int w, int h, Color32[] pixels) { width = w; height = h; px = pixels; }
    }

    public static class ImageConversion
    {
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            int n = alpha ? 4 : 3, w = tex.width, h = tex.height;
            var raw = new byte[(w * n + 1) * h];
            for (int y = 0; y < h; y++)
            {
                int o = y * (w * n + 1) + 1;
                for (int x = 0; x < w; x++)
                {
                    var c = tex.px[(h - 1 - y) * w + x];
                    raw[o++] = c.r; raw[o++] = c.g; raw[o++] = c.b;
                    if (alpha) raw[o++] = c.a;
                }
            }
            var z = new MemoryStream();
            using (var zs = new ZLibStream(z, CompressionLevel.Optimal, true)) zs.Write(raw);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var ihdr = new byte[13];
            BE(ihdr, 0, (uint)w); BE(ihdr, 4, (uint)h); ihdr[8] = 8; ihdr[9] = (byte)(alpha ? 6 : 2);
            Chunk(png, "IHDR", ihdr); Chunk(png, "IDAT", z.ToArray()); Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>
        /// Only PNG data is decoded here. JPG bytes, which Unity's LoadImage also accepts, return
        /// false, as does any PNG that DecodePng rejects, and in both cases the texture is left
        /// unchanged.
        /// </summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            try
            {
                var (w, h, pixels) = DecodePng(data);
                tex.Replace(w, h, pixels);
                return true;
            }
            catch (Exception) { return false; }
        }

        // 8-bit PNG of any colour type, not interlaced
        static (int, int, Color32[]) DecodePng(byte[] d)
        {
            if (d.Length < 8 || d[0] != 137 || d[1] != 80 || d[2] != 78 || d[3] != 71) throw new InvalidDataException("not a PNG");
            int w = 0, h = 0, type = 0; byte[] plte = null, trns = null;
            var idat = new MemoryStream();
            for (int p = 8; p + 8 <= d.Length;)
            {
                int len = (int)RBE(d, p); string kind = System.Text.Encoding.ASCII.GetString(d, p + 4, 4); int s = p + 8;
                if (kind == "IHDR")
                {
                    w = (int)RBE(d, s); h = (int)RBE(d, s + 4); type = d[s + 9];
                    if (d[s + 8] != 8 || d[s + 12] != 0) throw new NotSupportedException("only 8-bit, non-interlaced PNG");
                }
                else if (kind == "PLTE") plte = d[s..(s + len)];
                else if (kind == "tRNS") trns = d[s..(s + len)];
                else if (kind == "IDAT") idat.Write(d, s, len);
                else if (kind == "IEND") break;
                p = s + len + 4;
            }
            int n = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => throw new NotSupportedException("PNG colour type " + type) };
            int stride = w * n;
            var raw = new MemoryStream();
            idat.Position = 0;
            using (var zs = new ZLibStream(idat, CompressionMode.Decompress)) zs.CopyTo(raw);
            var f = raw.ToArray();
            var cur = new byte[stride]; var prev = new byte[stride];
            var px = new Color32[w * h];
            for (int y = 0; y < h; y++)
            {
                int o = y * (stride + 1), filter = f[o];
                for (int i = 0; i < stride; i++)
                {
                    int a = i >= n ? cur[i - n] : 0, b = prev[i], c = i >= n ? prev[i - n] : 0, x = f[o + 1 + i];
                    cur[i] = (byte)(filter switch { 1 => x + a, 2 => x + b, 3 => x + (a + b) / 2, 4 => x + Paeth(a, b, c), _ => x });
                }
                for (int i = 0; i < w; i++)
                {
                    int k = i * n; Color32 c;
                    if (type == 3) { int e = cur[k]; c = new Color32(plte[e * 3], plte[e * 3 + 1], plte[e * 3 + 2], trns != null && e < trns.Length ? trns[e] : (byte)255); }
                    else if (n <= 2) c = new Color32(cur[k], cur[k], cur[k], n == 2 ? cur[k + 1] : (byte)255);
                    else c = new Color32(cur[k], cur[k + 1], cur[k + 2], n == 4 ? cur[k + 3] : (byte)255);
                    px[(h - 1 - y) * w + i] = c;
                }
                (cur, prev) = (prev, cur);
            }
            return (w, h, px);
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }

        static void BE(byte[] b, int o, uint v) { b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }
        static uint RBE(byte[] b, int o) => (uint)(b[o] << 24 | b[o + 1] << 16 | b[o + 2] << 8 | b[o + 3]);

        static uint[] crcTable;
        static void Chunk(Stream s, string kind, byte[] data)
        {
            if (crcTable == null)
            {
                crcTable = new uint[256];
                for (uint i = 0; i < 256; i++) { uint c = i; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; crcTable[i] = c; }
            }
            var head = new byte[8]; BE(head, 0, (uint)data.Length); System.Text.Encoding.ASCII.GetBytes(kind, 0, 4, head, 4);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < 8; i++) crc = crcTable[(crc ^ head[i]) & 0xFF] ^ (crc >> 8);
            foreach (var b in data) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4]; BE(tail, 0, ~crc);
            s.Write(head); s.Write(data); s.Write(tail);
        }
    }
}
