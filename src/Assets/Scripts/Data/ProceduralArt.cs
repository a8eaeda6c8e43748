/*
 * Generates textures in code by filling a Color array in nested pixel loops and uploading it once
 * with SetPixels and Apply. The surface and foliage makers shade one base colour with noise driven
 * by the seed, so a given seed reproduces the same image. Monster portraits work differently:
 * capsule shapes are collected into a list and rasterized back to front, and then eye glows are
 * blended on through the shared Put helper. Pixel row 0 is the bottom of the image, so larger y
 * values sit higher in every layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    // All textures are baked at startup — no image assets required.
    public static class ProceduralArt
    {
        // ------------------------------------------------------------------ surfaces
        public static Texture2D Bricks(Color baseColor, int seed)
        {
            // 64x64 with mipmaps and Repeat wrap, so the brick pattern tiles across a surface.
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Bilinear;
            var rng = new System.Random(seed);
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // There are four courses of 16 px, and odd courses shift by 16 px, half of a 32 px
                // brick, to make the running bond. Example: at y=20, x=10 the pixel is in row 1,
                // so xx=(10+16)%32=26, which is inside a brick.
                int row = y / 16;
                int off = (row % 2) * 16;
                int xx = (x + off) % 32;
                // Mortar is a 2 px line at each brick's left end and along the bottom of each
                // course.
                bool mortar = (xx < 2) || (y % 16 < 2);
                // Picks one of five tone steps per brick, from 0.82 to 1.00 for non-negative
                // seeds. Example with seed 0, row 1, x=20: the brick index is 36/32=1,
                // (7+13+0)%5=0, so tone is 0.82.
                float tone = 0.82f + (((x + off) / 32) * 7 + row * 13 + seed) % 5 * 0.045f;
                // Adds per-pixel speckle between 0.92 and 1.08.
                float shade = 0.92f + (float)rng.NextDouble() * 0.16f;
                // Mortar ignores tone and speckle and is a flat 45 % of the base colour.
                float m = mortar ? 0.45f : tone * shade;
                px[y * 64 + x] = new Color(baseColor.r * m, baseColor.g * m, baseColor.b * m, 1f);
            }
            // Apply uploads the pixels and builds the mipmaps requested in the constructor.
            t.SetPixels(px); t.Apply();
            return t;
        }

        public static Texture2D Flagstones(Color baseColor, int seed)
        {
            var t = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Bilinear;
            var rng = new System.Random(seed);
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // Stones are 32 px squares, four per tile, with 2 px of grout along their left and
                // bottom edges.
                bool grout = (x % 32 < 2) || (y % 32 < 2);
                // Stones get no tone of their own, only per-pixel noise from 0.8 to 1.05, so they
                // can come out slightly brighter than the base colour.
                float m = grout ? 0.5f : 0.8f + (float)rng.NextDouble() * 0.25f;
                px[y * 64 + x] = new Color(baseColor.r * m, baseColor.g * m, baseColor.b * m, 1f);
            }
            t.SetPixels(px); t.Apply();
            return t;
        }

        /// <summary>
        /// Callers that need a different wrap mode override it after this returns, as Facade does.
        /// </summary>
        static Texture2D NewTex(int n)
        {
            var t = new Texture2D(n, n, TextureFormat.RGBA32, true);
            t.wrapMode = TextureWrapMode.Repeat; t.filterMode = FilterMode.Bilinear;
            return t;
        }

        // Staggered wooden planks (rows of offset joints) with grain.
        public static Texture2D Planks(Color baseColor, int seed)
        {
            const int n = 64;
            var t = NewTex(n); var rng = new System.Random(seed);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
            {
                int row = y / 16;
                // Each 16 px row is one plank course with its own tone, from 0.78 to 1.02 in five
                // steps for non-negative seeds.
                float tone = 0.78f + (row * 37 + seed) % 5 * 0.06f;
                for (int x = 0; x < n; x++)
                {
                    // A 1 px seam runs along the bottom of each course, plus one end joint per
                    // course where x+row*23 is a multiple of 64. That puts the joint at x=0 in row
                    // 0, x=41 in row 1, x=18 in row 2 and x=59 in row 3.
                    bool joint = (y % 16 < 1) || ((x + row * 23) % 64 < 1);
                    // fine grain along the plank
                    float grain = 0.93f + 0.07f * Mathf.Sin(x * 0.4f + row * 3f) + (float)rng.NextDouble() * 0.05f;
                    // Joints are a flat 35 % of the base colour.
                    float m = joint ? 0.35f : tone * grain;
                    px[y * n + x] = new Color(baseColor.r * m, baseColor.g * m, baseColor.b * m, 1f);
                }
            }
            t.SetPixels(px); t.Apply();
            return t;
        }

        // 128x128 clamped facade: tile bands, plaster, a lit window with side panels and edge posts.
        public static Texture2D Facade(Color plaster, Color tiles, int seed)
        {
            const int n = 128;
            // Uses Clamp because the image is one whole facade panel, not a repeating surface.
            var t = NewTex(n); t.wrapMode = TextureWrapMode.Clamp;
            var rng = new System.Random(seed);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Drawn for every pixel, even ones later painted a flat colour, so the random
                // value at each pixel position stays fixed.
                float noise = 0.93f + (float)rng.NextDouble() * 0.10f;
                Color c;
                // The bands by height are: tile band 0–15, plaster 16–97, baseboard 98–101,
                // decorative strip 102–127. The y>=102 test must come before y>=98, or the
                // baseboard would swallow the strip.
                if (y < 16)                                    // dark tile band
                {
                    // Makes a checkerboard of 16x8 tiles in which alternate tiles are pulled 15 %
                    // toward black.
                    float seam = ((x / 16 + y / 8) % 2) * 0.15f;
                    c = Color.Lerp(new Color(0.42f, 0.40f, 0.38f), Color.black, seam) * noise;
                }
                else if (y >= 102)                             // decorative tile strip
                {
                    // Alternates 8x6 tiles between 80 % and 100 % of the tile colour.
                    float d = 0.80f + 0.20f * ((x / 8 + y / 6) % 2);
                    c = tiles * d * noise;
                }
                else if (y >= 98)
                {
                    c = new Color(0.25f, 0.17f, 0.10f);        // baseboard
                }
                else
                {
                    c = plaster * noise;                       // arid plaster wash
                }
                // a lit window embrasure on the middle of the facade
                if (x > 44 && x < 84 && y > 52 && y < 92)
                {
                    // The embrasure spans x 45–83 and y 53–91. A 3 px frame rims it, and columns
                    // 63 and 64 form a central mullion.
                    bool frame = x < 48 || x > 80 || y < 56 || y > 88 || x == 63 || x == 64;
                    // The interior brightens upward: the factor is 1+5/60≈1.08 at y=57 and 1.6 at
                    // y=88.
                    c = frame ? new Color(0.30f, 0.20f, 0.12f)
                              : new Color(0.10f, 0.13f, 0.20f) * (1f + (y - 52) / 60f);  // dim lit interior
                }
                else if (y > 48 && y < 96 && ((x > 32 && x <= 44) || (x >= 84 && x < 96)))
                {
                    // green panels either side of the window
                    c = new Color(0.30f, 0.45f, 0.35f) * noise;
                }
                // wooden posts at the left and right edges
                if (x < 5 || x > 122)
                {
                    // Posts cover columns 0–4 and 123–127 and paint over anything set earlier, but
                    // only between the tile band and the baseboard.
                    if (y >= 16 && y < 98) c = new Color(0.30f, 0.20f, 0.12f) * noise;
                }
                // Multiplying a Color by noise also scales its alpha, so alpha is reset to 1 here.
                px[y * n + x] = new Color(c.r, c.g, c.b, 1f);
            }
            t.SetPixels(px); t.Apply();
            return t;
        }

        // Seamless water: finite sums of sines over U/V (wraps exactly).
        public static Texture2D Water(Color deep, Color crest, int seed)
        {
            const int n = 256;
            var t = NewTex(n);
            var px = new Color[n * n];
            // u and v cover one full period across the texture, and every frequency below is a
            // whole number, so each sine term repeats exactly at the edges.
            float tau = Mathf.PI * 2f;
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float u = x / (float)n * tau, v = y / (float)n * tau;
                float w1 = Mathf.Sin(u * 2f + Mathf.Sin(v * 3f + seed) * 1.3f + Mathf.Sin(v) * 0.8f);
                float w2 = Mathf.Sin(v * 2f + Mathf.Sin(u * 3f - seed) * 1.1f);
                float w3 = Mathf.Sin((u + v) * 3f + Mathf.Sin(u * 2f - v) * 1.5f);
                // Averaging the three terms keeps h within -1..1.
                float h = (w1 + w2 + w3) / 3f;                       // -1..1
                // This is bright only where the weighted mix of w1 and w3 is near zero. A mix of
                // 0.05 gives 0.95^14≈0.49, but 0.2 gives only 0.8^14≈0.04, so foam forms thin
                // lines.
                float crestMask = Mathf.Pow(1f - Mathf.Abs(w1 * 0.6f + w3 * 0.4f), 14f);
                // The base colour runs from pure deep at h=-1 to deep shifted 35 % toward crest at
                // h=1.
                Color c = Color.Lerp(deep, Color.Lerp(deep, crest, 0.35f), 0.5f + 0.5f * h);
                c = Color.Lerp(c, crest, crestMask * 0.55f);          // foam crests
                px[y * n + x] = new Color(c.r, c.g, c.b, 1f);
            }
            // No random generator is used; the seed only shifts sine phases. anisoLevel 4 keeps
            // the surface sharper at grazing view angles.
            t.SetPixels(px); t.Apply(); t.anisoLevel = 4;
            return t;
        }

        // Seamless irregular cobblestones: jittered Voronoi stones with worn edges and moss
        // in the grout.
        public static Texture2D Cobbles(Color baseColor, int seed)
        {
            const int n = 256;
            var t = NewTex(n); var px = new Color[n * n];
            var rng = new System.Random(seed * 13 + 5);
            // An 8x8 grid of cells, each holding one stone centre.
            const int cells = 8;
            var sx = new float[cells, cells]; var sy = new float[cells, cells];
            var base_ = new float[cells, cells];
            for (int cy = 0; cy < cells; cy++)
                for (int cx = 0; cx < cells; cx++)
                {
                    // Each centre is jittered within the middle 60 % of its cell and stored in
                    // 0..1 texture units.
                    sx[cx, cy] = (cx + 0.2f + (float)rng.NextDouble() * 0.6f) / cells;
                    sy[cx, cy] = (cy + 0.2f + (float)rng.NextDouble() * 0.6f) / cells;
                    // Sets a per-stone brightness between 0.72 and 1.17.
                    base_[cx, cy] = 0.72f + (float)rng.NextDouble() * 0.45f;
                }
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                float u = x / (float)n, v = y / (float)n;
                int cellX = Mathf.FloorToInt(u * cells), cellY = Mathf.FloorToInt(v * cells);
                float d1 = 9f, d2 = 9f; int bestX = 0, bestY = 0;
                for (int oy = -1; oy <= 1; oy++)
                    for (int ox = -1; ox <= 1; ox++)
                    {
                        // Neighbour indices wrap around the grid, so edge cells see stones from
                        // the opposite edge and the pattern tiles.
                        int wx = ((cellX + ox) % cells + cells) % cells;
                        int wy = ((cellY + oy) % cells + cells) % cells;
                        // The floor term moves a wrapped centre into the neighbouring copy of the
                        // tile. Example: cellX=7 with ox=1 gives wx=0 and floor(8/8)=1, so the
                        // centre is sx[0,wy]+1, to the right of the pixel. cellX=0 with ox=-1
                        // gives wx=7 and an offset of -1.
                        float px_ = sx[wx, wy] + Mathf.Floor((cellX + ox) / (float)cells);
                        float py_ = sy[wx, wy] + Mathf.Floor((cellY + oy) / (float)cells);
                        float d = Mathf.Sqrt((u - px_) * (u - px_) + (v - py_) * (v - py_));
                        // Tracks the nearest (d1) and second-nearest (d2) distances; the nearest
                        // stone's indices select its brightness.
                        if (d < d1) { d2 = d1; d1 = d; bestX = wx; bestY = wy; }
                        else if (d < d2) d2 = d;
                    }
                // The gap between the two nearest distances, in cell units; for example, a raw gap
                // of 0.01 becomes 0.08.
                float edge = (d2 - d1) * cells;               // small near seams
                // Edges under 0.16 darken toward grout. For example, edge 0.08 gives groove 0.5
                // and a stone factor of lerp(0.38,1,0.5)=0.69.
                float groove = Mathf.Clamp01(edge / 0.16f);   // hard stone/grout step
                // Rises from 0.9 at the seam to 1.08 once edge reaches 0.7, so stone centres read
                // slightly domed.
                float worn = 0.9f + 0.18f * Mathf.Clamp01(edge / 0.7f);
                // These draws continue the same generator after the centres are placed.
                float noise = 0.93f + (float)rng.NextDouble() * 0.10f;
                float stone = base_[bestX, bestY] * worn * noise * Mathf.Lerp(0.38f, 1f, groove);
                Color c = baseColor * stone;
                // Moss appears only in grooves and only where the Perlin value exceeds 0.4375, the
                // point at which p*1.6-0.7 turns positive.
                float moss = (1f - groove) * Mathf.Clamp01(Mathf.PerlinNoise(x * 0.05f + seed, y * 0.05f) * 1.6f - 0.7f);
                // Blends in at most 60 % moss colour.
                c = Color.Lerp(c, new Color(0.22f, 0.32f, 0.16f) * 0.9f, moss * 0.6f);
                px[y * n + x] = new Color(c.r, c.g, c.b, 1f);
            }
            t.SetPixels(px); t.Apply(); t.anisoLevel = 4;
            return t;
        }

        // ------------------------------------------------------------------ nature
        // Small tileable mottling for ground foliage (grass / heather).
        public static Texture2D Foliage(Color baseColor, int seed, bool grass)
        {
            const int n = 64;
            var t = NewTex(n); var rng = new System.Random(seed);
            var px = new Color[n * n];
            for (int y = 0; y < n; y++)
            for (int x = 0; x < n; x++)
            {
                // Grass samples noise at nearly twice the heather frequency, giving finer
                // mottling.
                float p = Mathf.PerlinNoise(x * (grass ? 0.35f : 0.18f) + seed, y * (grass ? 0.35f : 0.18f) + seed * 0.7f);
                float m = 0.55f + p * 0.7f + (float)rng.NextDouble() * 0.08f;
                if (!grass && p > 0.66f) m *= 1.25f;      // flowering tufts on the heather
                // Channels are capped at 1 because m can exceed it. Example: heather with p=0.7
                // gives m of 1.04–1.12, and the 1.25 boost lifts that to 1.30–1.40.
                px[y * n + x] = new Color(Mathf.Min(1f, baseColor.r * m), Mathf.Min(1f, baseColor.g * m), Mathf.Min(1f, baseColor.b * m), 1f);
            }
            t.SetPixels(px); t.Apply();
            return t;
        }

        // ------------------------------------------------------------------ monsters
        // 128x160 full-body front view of a monster, baked by rasterizing overlapping capsules in
        // portrait space. The body shape picks the profile, the palette follows the creature's
        // colour, and two glows mark the eyes.
        public static Texture2D MonsterPortrait(MonsterType m)
        {
            const int W = 128, H = 160;
            // Unlike the surface textures, this one has no mipmaps.
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            var px = new Color[W * H];
            // Size scales radii and most horizontal offsets, but most y coordinates stay fixed, so
            // bigger monsters grow wider rather than taller.
            float sc = m.size;
            float cx = 0.5f * W;
            var caps = new List<Cap>();
            Color body = m.color, dark = m.color * 0.55f, belly = Color.Lerp(m.color, new Color(0.8f, 0.65f, 0.5f), 0.55f);
            // Shape 2 draws a serpent, shape 3 a brute, and any other value the default body.
            if (m.shape == 2)
            {
                // Serpent: a tapering S-curve of segments.
                var pts = new[] {
                    new Vector2(cx - 30f, 20f), new Vector2(cx + 20f, 28f), new Vector2(cx + 34f, 52f),
                    new Vector2(cx, 70f), new Vector2(cx - 30f, 92f), new Vector2(cx - 16f, 120f), new Vector2(cx + 6f, 134f) };
                // Six segments taper the radius by 1.4 per point, from 15 down to 6.6 before size
                // scaling.
                for (int i = 0; i < pts.Length - 1; i++)
                    caps.Add(new Cap(pts[i], pts[i + 1], (15f - i * 1.4f) * sc, (15f - (i + 1) * 1.4f) * sc, body));
                // pts[6] is the head; the eye glows below use its x of cx+6 and y of 134.
                caps.Add(new Cap(pts[6], pts[6] + new Vector2(14f, 6f), 8f * sc, 6f * sc, body * 1.15f));            // head tip
            }
            else if (m.shape == 3)
            {
                // Squat brute: wide body, splayed arms, head with an open mouth.
                caps.Add(new Cap(new Vector2(cx, 18f), new Vector2(cx, 82f), 36f * sc, 18f * sc, dark));
                caps.Add(new Cap(new Vector2(cx - 26f * sc, 78f), new Vector2(cx - 40f * sc, 52f), 8f * sc, 7f * sc, dark));
                caps.Add(new Cap(new Vector2(cx + 26f * sc, 78f), new Vector2(cx + 40f * sc, 52f), 8f * sc, 7f * sc, dark));
                caps.Add(new Cap(new Vector2(cx, 98f), new Vector2(cx, 108f), 20f * sc, 16f * sc, body));
                // Listed after the head so it paints over it.
                caps.Add(new Cap(new Vector2(cx, 102f), new Vector2(cx, 106f), 11f * sc, 10f * sc, Color.black));     // mouth
            }
            else
            {
                // Default body: two legs, torso, two arms, head, tail and horns.
                caps.Add(new Cap(new Vector2(cx - 12f * sc, 8f), new Vector2(cx - 12f * sc, 60f), 10f * sc, 8f * sc, dark));
                caps.Add(new Cap(new Vector2(cx + 12f * sc, 8f), new Vector2(cx + 12f * sc, 60f), 10f * sc, 8f * sc, dark));
                caps.Add(new Cap(new Vector2(cx, 58f), new Vector2(cx, 100f), 24f * sc, 28f * sc, body));            // chest/torso
                caps.Add(new Cap(new Vector2(cx - 30f * sc, 92f), new Vector2(cx - 40f * sc, 58f), 9f * sc, 7f * sc, body * 0.85f));
                caps.Add(new Cap(new Vector2(cx + 30f * sc, 92f), new Vector2(cx + 42f * sc, 62f), 9f * sc, 7f * sc, body * 0.85f));
                caps.Add(new Cap(new Vector2(cx, 104f), new Vector2(cx, 130f), 14f * sc, 17f * sc, belly));           // head + snout
                // Tail radii are not multiplied by size.
                caps.Add(new Cap(new Vector2(cx + 44f * sc, 50f), new Vector2(cx + 50f * sc, 118f), 3f, 2.5f, new Color(0.8f, 0.82f, 0.88f))); // tail
                for (int i = 0; i < m.horns; i++)          // horns alternate sides and grow longer
                {
                    float side = (i % 2 == 0) ? -1f : 1f;
                    // Reach grows every second horn: horns 0 and 1 get 1, horns 2 and 3 get 1.5.
                    // Horn 2 therefore ends at y 165, past the top row, so its tip is cut off.
                    float reach = 1f + (i / 2) * 0.5f;
                    caps.Add(new Cap(new Vector2(cx + side * 10f * sc, 138f), new Vector2(cx + side * (20 + 4 * i) * sc, 138f + 18f * reach), 5f * sc, 1.5f, new Color(0.88f, 0.84f, 0.72f)));
                }
            }
            for (int y = 0; y < H; y++)
            {
                for (int x = 0; x < W; x++)
                {
                    // Samples at pixel centres.
                    var p = new Vector2(x + 0.5f, y + 0.5f);
                    Color c = new Color(0, 0, 0, 0);
                    foreach (var cap in caps)
                    {
                        Vector2 ab = cap.b - cap.a;
                        // Projects the pixel onto the segment, clamped to its ends; the 0.001
                        // floor avoids dividing by zero for a zero-length segment.
                        float u = Mathf.Clamp01(Vector2.Dot(p - cap.a, ab) / Mathf.Max(0.001f, ab.sqrMagnitude));
                        Vector2 q = cap.a + ab * u;
                        float r = Mathf.Lerp(cap.ra, cap.rb, u);
                        float d = (p - q).magnitude;
                        if (d >= r) continue;
                        // Alpha ramps from 0 at the outline to 1 at 1.5 px inside, which
                        // antialiases the silhouette.
                        float edge = Mathf.Clamp01((r - d) / 1.5f);
                        // Shading goes from 0.62 at the rim to 1.0 on the axis. The horizontal
                        // offset term darkens the right side, and the sine adds faint horizontal
                        // banding.
                        float shade = 0.62f + 0.38f * (1f - d / r) - 0.22f * ((p.x - q.x) / r) + 0.06f * Mathf.Sin(y * 0.5f);
                        // A later cap fully replaces the colour of earlier ones while alpha keeps
                        // the maximum, so list order acts as painter's order.
                        c = new Color(cap.col.r * shade, cap.col.g * shade, cap.col.b * shade, Mathf.Max(c.a, edge));
                    }
                    px[y * W + x] = c;
                }
            }
            // Eye glows.
            float ey = m.shape == 2 ? 134f : (m.shape == 3 ? 107f + 13f * sc : 122f);
            float hx = (m.shape == 2) ? cx + 6f : cx;
            // Glows are added after rasterization so they sit on top of the body.
            Glow(px, W, H, (int)(hx - 5f * sc), (int)ey, 4, new Color(1f, 0.85f, 0.30f));
            Glow(px, W, H, (int)(hx + 5f * sc), (int)ey, 4, new Color(1f, 0.85f, 0.30f));
            t.SetPixels(px); t.Apply();
            return t;
        }

        /// <summary>
        /// A tapered capsule: segment a→b with radius ra at a, rb at b, and a fill colour.
        /// </summary>
        struct Cap { public Vector2 a, b; public float ra, rb; public Color col; public Cap(Vector2 a, Vector2 b, float ra, float rb, Color col) { this.a = a; this.b = b; this.ra = ra; this.rb = rb; this.col = col; } }

        static void Put(Color[] px, int W, int H, int x, int y, Color c)
        {
            // Writes outside the image are dropped, so glows near a border are clipped.
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            // Over a fully transparent pixel it starts from c itself, so the invisible black
            // background never darkens the glow; otherwise it blends the existing colour toward c
            // by c.a.
            Color e = px[y * W + x], o = Color.Lerp(e.a > 0f ? e : c, c, c.a);     // over what is there
            o.a = Mathf.Max(e.a, c.a);
            px[y * W + x] = o;
        }

        static void Glow(Color[] px, int W, int H, int cx, int cy, int r, Color c)
        {
            for (int dy = -r; dy <= r; dy++)
                for (int dx = -r; dx <= r; dx++)
                {
                    // k is the distance normalized to the radius, and square corners outside the
                    // circle are skipped.
                    float k = Mathf.Sqrt(dx * dx + dy * dy) / r;
                    if (k > 1f) continue;
                    // Alpha falls from c.a at the centre to 0.5 at the rim. With c.a=1, k=0.5
                    // gives 0.75.
                    Put(px, W, H, cx + dx, cy + dy, Color.Lerp(c, new Color(c.r, c.g, c.b, 0.5f), k));
                }
        }

        public static Texture2D Solid(Color c)
        {
            // A 1x1 texture of one colour; Point filtering keeps it unblended.
            var t = new Texture2D(1, 1); t.filterMode = FilterMode.Point; t.SetPixel(0, 0, c); t.Apply();
            return t;
        }
    }
}
