/*
 * Builds 256×256 facade textures for six house variants, in a tidy form (Make) and a run-down form
 * (MakeSlum). Each method fills a Pix canvas with a base colour, paints the variant's frame,
 * openings and details with Pix's Fill, Line, Frame and Disc and the Window or SlumWindow helpers,
 * then adds the Foundation plinth and an eave. It finishes with a whole-image shading pass and
 * copies the pixels into a mipmapped Texture2D. Row 0 of the canvas is the bottom of the texture,
 * so the plinth sits at low y and the eave in the top rows. Randomness comes from System.Random
 * instances seeded from the inputs, and each method draws from its generator in a fixed order, so
 * adding or removing one draw shifts every later random detail.
 */
using System;
using UnityEngine;

namespace DragonWars
{
    /// <summary>Procedural timber-frame plaster facades for medieval houses, plus a
    /// run-down version of each. Everything is derived from the variant and the
    /// seed alone, so the same inputs always give the same texture.</summary>
    public static class Facades
    {
        /// <summary>
        /// The switches in Make and MakeSlum handle variants 0 to 5; any other variant skips the
        /// switch and gets only the base colour, plinth, eave and shading.
        /// </summary>
        public const int Variants = 6;
        /// <summary>
        /// Dark frame wood for posts, braces, mullions and the eave; TimberLight is the paler wood
        /// used for window surrounds and the rowhouse posts.
        /// </summary>
        static readonly Color Timber = new Color(0.27f, 0.17f, 0.10f, 1f);
        static readonly Color TimberLight = new Color(0.40f, 0.27f, 0.16f, 1f);

        /// <summary>
        /// The double modulo keeps the index in 0..5 even for negative seeds: seed -1 gives -1 % 6
        /// = -1, then (-1 + 6) % 6 = 5.
        /// </summary>
        public static Color PlasterFor(int seed)
        {
            Color[] pal =
            {
                new Color(0.93f, 0.88f, 0.74f, 1f), new Color(0.86f, 0.72f, 0.45f, 1f),
                new Color(0.82f, 0.50f, 0.36f, 1f), new Color(0.75f, 0.82f, 0.68f, 1f),
                new Color(0.70f, 0.78f, 0.86f, 1f), new Color(0.95f, 0.93f, 0.88f, 1f),
            };
            return pal[((seed % pal.Length) + pal.Length) % pal.Length];
        }

        /// <summary>variant: 0 hall, 1 rowhouse, 2 inn, 3 mill, 4 chapel, 5 grove.</summary>
        public static Texture2D Make(int variant, int seed)
        {
            // Offsetting the seed by variant * 3 gives houses that share a seed different plaster;
            // seed 2 with variant 1 gives PlasterFor(5), the last tint.
            Color plaster = PlasterFor(seed + variant * 3);
            var t = new Pix(256, plaster);
            // r is used by the mill's stone shading and then by the grain of the final pass, so
            // both must draw from it in this order to reproduce a texture.
            var r = new System.Random(seed * 17 + variant);
            // The glass colour also paints shutters and awning stripes; the same double modulo
            // keeps the index in 0..3 for negative sums.
            Color glass = new[]
            {
                new Color(0.28f, 0.45f, 0.35f), new Color(0.30f, 0.40f, 0.62f),
                new Color(0.60f, 0.25f, 0.20f), new Color(0.20f, 0.30f, 0.25f)
            }[((seed + variant) % 4 + 4) % 4];
            switch (variant)
            {
                case 0:
                    // Long hall: corner and centre posts, braces, two upper windows
                    // with shutters and window boxes and one low window.
                    t.Fill(0, 30, 8, 256, Timber); t.Fill(124, 30, 132, 256, Timber); t.Fill(248, 30, 256, 256, Timber);
                    t.Fill(0, 118, 256, 126, Timber);                    // low cross brace
                    t.Fill(0, 30, 256, 36, Timber);                      // eaves brace
                    // Since y grows toward the top, each pair of diagonals meets at the centre
                    // post at its higher end, 118 for the lower pair and 190 for the upper pair.
                    t.Line(8, 36, 124, 118, 6, Timber); t.Line(132, 118, 248, 36, 6, Timber);
                    t.Line(8, 126, 124, 190, 5, Timber); t.Line(248, 126, 132, 190, 5, Timber);
                    // The flags after the colour are shutters, lit, arch and flowerBox; the two
                    // windows at y 52 get shutters and a box under the sill, the one at 140 is
                    // bare.
                    Window(t, 38, 52, 50, 46, glass, true, false, false, true);
                    Window(t, 168, 52, 50, 46, glass, true, false, false, true);
                    Window(t, 100, 140, 56, 44, glass, false, false, false, false);
                    break;
                case 1:
                    // Rowhouse: upper jetty on a bearer with joist ends, two plain
                    // windows below it and two arched, shuttered ones above.
                    t.Fill(0, 30, 8, 256, TimberLight); t.Fill(248, 30, 256, 256, TimberLight);
                    t.Fill(0, 118, 256, 128, Timber);                    // upper band
                    Window(t, 34, 50, 52, 56, glass, false, false, false, false);   // upper jetty
                    Window(t, 170, 50, 52, 56, glass, false, false, false, false);  // upper jetty
                    // These two sit higher on the texture than the pair at y 50 and get shutters
                    // and an arched head.
                    Window(t, 34, 150, 46, 54, glass, true, false, true, false);    // ground left
                    Window(t, 176, 150, 46, 54, glass, true, false, true, false);
                    t.Fill(14, 134, 242, 140, Timber);                   // jetty bearer
                    // Joist ends are 3 px wide every 14 px, from x 20 to 230 (16 of them), and run
                    // from the band at 118 up to the bearer at 134.
                    for (int x = 20; x < 242; x += 14) t.Fill(x, 118, x + 3, 134, Timber);
                    break;
                case 2:
                    // Inn: a wide lit window with mullions, a striped scalloped
                    // awning, a framed sign board and two small windows.
                    t.Fill(24, 36, 232, 124, TimberLight);               // window frame
                    t.Fill(30, 42, 226, 118, new Color(1.0f, 0.82f, 0.50f, 1f));
                    // This overwrites the whole amber fill with a glow that dims upward: f is 1 at
                    // y 42 and about 0.46 at y 117 (1 - 75/140).
                    for (int y = 42; y < 118; y++)
                        for (int x = 30; x < 226; x++)
                        {
                            float f = 1f - (y - 42) / 140f;
                            t.p[y * 256 + x] = new Color(1.0f * f, 0.78f * f, 0.45f * f, 1f);
                        }
                    // Mullions fall at x 30, 68, 106, 144, 182 and 220.
                    for (int x = 30; x < 226; x += 38) t.Fill(x, 42, x + 3, 118, Timber);
                    t.Fill(30, 79, 226, 82, Timber);                     // transom
                    // Sixteen 16 px awning strips alternate glass colour and cream; a radius-8
                    // disc centred on each strip's bottom edge at y 124 hangs a half disc down to
                    // 116, which makes the scallops.
                    for (int x = 0; x < 256; x += 16)
                    {
                        t.Fill(x, 124, x + 16, 150, x / 16 % 2 == 0 ? glass : new Color(0.93f, 0.90f, 0.82f, 1f));
                        t.Disc(x + 8, 124, 8, x / 16 % 2 == 0 ? glass : new Color(0.93f, 0.90f, 0.82f, 1f));
                    }
                    t.Fill(60, 158, 196, 192, new Color(0.20f, 0.12f, 0.07f, 1f));
                    // The gold frame lies inside the board's edges, 4 px thick.
                    t.Frame(60, 158, 196, 192, 4, new Color(0.70f, 0.55f, 0.20f, 1f));
                    Window(t, 40, 200, 40, 30, glass, false, false, false, false);
                    Window(t, 176, 200, 40, 30, glass, false, false, false, false);
                    break;
                case 3:
                    // Mill: stone ashlar in offset courses of varying shade, two
                    // barred arched openings and corner quoins.
                    for (int row = 0; row < 12; row++)
                    {
                        // Odd courses start 24 px further left, half a stone, so the joints
                        // stagger; Max(0, x) clips the first stone of those courses at the left
                        // edge.
                        int off = (row % 2) * 24;
                        // row * 37 % 5 cycles 0, 2, 4, 1, 3, so neighbouring courses get different
                        // shades between 0.80 and 1.00, and r then varies each stone by 0.92 to
                        // 1.06.
                        float shade = 0.80f + (row * 37 % 5) * 0.05f;
                        for (int x = -off; x < 256; x += 48)
                        {
                            Color c = new Color(0.55f * shade, 0.54f * shade, 0.52f * shade)
                                      * (0.92f + (float)r.NextDouble() * 0.14f);
                            // Insetting each stone 1 px at both sides and using 17 of its 18 rows
                            // leaves joints in the plaster base colour; the top course ends at 245
                            // and the eave later covers the rest.
                            t.Fill(Mathf.Max(0, x) + 1, 30 + row * 18, Mathf.Min(256, x + 48) - 1, 30 + row * 18 + 17,
                                new Color(c.r, c.g, c.b, 1f));
                        }
                    }
                    // Openings sit at x 50 and 150, each with a 4 px stone surround.
                    for (int x = 50; x < 200; x += 100)
                    {
                        t.Fill(x - 4, 120, x + 36, 180, new Color(0.35f, 0.34f, 0.33f, 1f));
                        t.Fill(x, 124, x + 32, 172, new Color(0.05f, 0.06f, 0.09f, 1f));
                        // Four 2 px bars stand 8 px apart inside the 32 px opening.
                        for (int b = 0; b < 4; b++) t.Fill(x + 4 + b * 8, 124, x + 6 + b * 8, 172, new Color(0.25f, 0.22f, 0.20f, 1f));
                        // A radius-16 dark disc centred on the opening's top edge gives it a round
                        // head reaching up to y 188.
                        t.Disc(x + 16, 172, 16, new Color(0.05f, 0.06f, 0.09f, 1f));
                    }
                    t.Fill(0, 30, 6, 256, new Color(0.40f, 0.38f, 0.36f, 1f));
                    t.Fill(250, 30, 256, 256, new Color(0.40f, 0.38f, 0.36f, 1f));
                    break;
                case 4:
                    // Chapel: posts, a cross beam and a centre post, two lit upper
                    // windows, two shuttered lower ones with boxes, a small round window.
                    t.Fill(0, 30, 8, 256, Timber); t.Fill(248, 30, 256, 256, Timber);
                    // The centre post runs only from the plinth top at 30 up to this beam.
                    t.Fill(0, 128, 256, 136, Timber);
                    t.Fill(120, 30, 136, 128, Timber);                   // centre post
                    // The pair at y 52 are lit, amber and without a glint; the pair at 160 get
                    // shutters and window boxes.
                    Window(t, 30, 52, 62, 54, glass, false, true, false, false);
                    Window(t, 164, 52, 62, 54, glass, false, true, false, false);
                    Window(t, 40, 160, 44, 44, glass, true, false, false, true);
                    Window(t, 172, 160, 44, 44, glass, true, false, false, true);
                    t.Disc(128, 180, 9, new Color(1.0f, 0.85f, 0.40f, 1f));   // round window
                    // This 3 px strip rises from just above the round window's top edge at 189 to
                    // 220.
                    t.Fill(127, 188, 130, 220, Timber);
                    break;
                case 5:
                    // Grove: a shuttered window half-swallowed by a noisy mound of
                    // foliage, with the foliage kept clear around the window.
                    Window(t, 100, 80, 56, 60, glass, true, false, false, true);
                    for (int x = 0; x < 256; x++)
                    {
                        // The mound top per column is 70 plus up to about 120 of slow noise plus
                        // up to about 25 of faster noise, so it lands around y 70 to 215; adding
                        // the seed shifts the sampling so each seed gets its own skyline.
                        float top = 70f + 120f * Mathf.PerlinNoise(x * 0.018f + seed, 3.3f)
                                  + 25f * Mathf.PerlinNoise(x * 0.080f, seed);
                        // Rows 30 to 241 keep leaves off the plinth and out of the top rows.
                        for (int y = 30; y < 242; y++)
                        {
                            float depth = top - y;                    // >0 = inside the mound
                            if (depth < 0f) continue;                 // above the mound
                            float g = Mathf.PerlinNoise(x * 0.16f + seed, y * 0.16f);
                            // In the top 14 px of the mound, pixels whose noise is under a
                            // threshold stay plaster; the threshold drops from 0.55 at the edge to
                            // 0.29 at depth 13, so the edge is holey and fills in deeper down.
                            if (depth < 14f && g < 0.55f - depth * 0.02f) continue;   // ragged edge
                            // The cleared box, x 89..167 and y 67..149, covers the window and its
                            // 5 px frame with a margin, but not the shutters beside it.
                            if (x > 88 && x < 168 && y > 66 && y < 150) continue;     // the window
                            float leaf = 0.5f + g * 0.9f;
                            Color deep = new Color(0.10f, 0.30f, 0.10f);
                            Color lit = new Color(0.35f, 0.62f, 0.22f);
                            // g * 1.4 - 0.2 clamped picks the shade: g up to about 0.14 gives the
                            // deep green, g from about 0.86 the lit green.
                            Color col = Color.Lerp(deep, lit, Mathf.Clamp01(g * 1.4f - 0.2f));
                            // Brightness is 0.75 + 0.25 * (0.5 + 0.9g), so about 0.875 to 1.1.
                            t.p[y * 256 + x] = col * (0.75f + 0.25f * leaf);
                            // Multiplying a Color also scales alpha, so alpha is reset to 1 here.
                            t.p[y * 256 + x] = new Color(t.p[y * 256 + x].r, t.p[y * 256 + x].g, t.p[y * 256 + x].b, 1f);
                        }
                    }
                    break;
            }
            // The plinth covers rows 0..29 and the eave the top 14 rows, so variant detail in
            // those bands is hidden.
            Foundation(t, seed);
            Eave(t);

            // Macro mottle, a vertical light gradient, and speckle grain.
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Mottle is slow noise giving 0.90 to about 1.08; light runs from 0.80 at y 0
                    // to 1.0 from y 60 up; grain is 0.96 to 1.04 per pixel.
                    float mottle = 0.90f + 0.18f * Mathf.PerlinNoise(x * 0.030f + seed * 0.5f, y * 0.030f);
                    float light = 0.80f + 0.20f * Mathf.Clamp01(y / 60f);
                    float grain = 0.96f + (float)r.NextDouble() * 0.08f;
                    Color c = t.p[y * 256 + x];
                    // The factors multiply, so the darkest plinth pixel gets about 0.90 * 0.80 *
                    // 0.96 ≈ 0.69 of its colour.
                    float k = mottle * light * grain;
                    t.p[y * 256 + x] = new Color(c.r * k, c.g * k, c.b * k, 1f);
                }
            // The texture has mipmaps and clamps at its edges; SetPixels fills the CPU copy and
            // Apply uploads it and builds the mip chain, so Apply must come last.
            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.SetPixels(t.p);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Scales only the colour channels and sets alpha to 1, unlike Color's own multiply.
        /// </summary>
        static Color Mul(Color c, float k) { return new Color(c.r * k, c.g * k, c.b * k, 1f); }

        /// <summary>
        /// Returns without writing for coordinates off the canvas or a weight of zero or less, so
        /// callers may walk past the edges; otherwise each channel moves toward c by a, which
        /// Mathf.Lerp clamps to 1, and alpha is set to 1.
        /// </summary>
        static void Blend(Pix t, int x, int y, Color c, float a)
        {
            if (x < 0 || y < 0 || x >= t.N || y >= t.N || a <= 0f) return;
            Color b = t.p[y * t.N + x];
            t.p[y * t.N + x] = new Color(Mathf.Lerp(b.r, c.r, a), Mathf.Lerp(b.g, c.g, a), Mathf.Lerp(b.b, c.b, a), 1f);
        }

        /// <summary>Flakes the plaster off in noise-shaped patches from row y0 up to
        /// just under the eave, showing dark brick beneath, with a faint soot rim
        /// round each patch. A larger amount bares more of the wall.</summary>
        static void Peel(Pix t, int seed, float amount, int y0)
        {
            int N = t.N;
            // Stops at row N - 14, where the eave's dark line starts.
            for (int y = y0; y < N - 14; y++)
                for (int x = 0; x < N; x++)
                {
                    // Two octaves of noise, the second at 0.3 weight, give n of roughly 0 to 1.3,
                    // shifted per seed.
                    float n = Mathf.PerlinNoise(x * 0.050f + seed * 1.7f, y * 0.060f + seed * 0.3f)
                              + 0.3f * Mathf.PerlinNoise(x * 0.150f, y * 0.150f + seed);
                    // A patch appears where n exceeds 1.18 - amount; amount 0.5 gives a threshold
                    // of 0.68, and a higher amount lowers it and bares more wall.
                    float grime = n - (1.18f - amount);
                    if (grime > 0f)
                    {
                        Color brick = Slum.Brick(x / (float)N * 2.2f, y / (float)N * 2.2f);
                        Color plas = new Color(brick.r * 0.52f, brick.g * 0.38f, brick.b * 0.34f, 1f);
                        // Near the patch edge the brick is darker: the blend weight is 1 - grime *
                        // 14, so grime 0 gives the 0.55-darkened colour and grime from about 0.07
                        // gives the plain tinted brick.
                        t.p[y * N + x] = Color.Lerp(plas, Mul(plas, 0.55f), Mathf.Clamp01(1f - grime * 14f));
                    }
                    else if (grime > -0.035f) Blend(t, x, y, Soot, 0.22f);
                }
        }

        /// <summary>Hairline cracks: drifting random walks running downward, with
        /// occasional hairlines branching off them. A walk stops just above the
        /// plinth.</summary>
        static void Cracks(Pix t, System.Random rng, int count)
        {
            for (int k = 0; k < count; k++)
            {
                // Cracks start in columns 10 to N - 11 and rows 60 to N - 21.
                float x = rng.Next(10, t.N - 10), y = rng.Next(60, t.N - 20);
                float dir = (float)(rng.NextDouble() - 0.5) * 0.8f;
                // A walk lasts 30 to 99 steps unless it reaches the plinth first.
                int len = 30 + rng.Next(70);
                for (int i = 0; i < len; i++)
                {
                    // x moves by the drift plus up to ±0.9 of jitter; y falls by 0.6 to 1.8 per
                    // step, so every walk heads down toward the plinth.
                    x += dir + (float)(rng.NextDouble() - 0.5) * 1.8f;
                    y -= 0.6f + (float)rng.NextDouble() * 1.2f;
                    // The drift itself wanders by up to ±0.25 per step and is held within ±1.2.
                    dir = Mathf.Clamp(dir + (float)(rng.NextDouble() - 0.5) * 0.5f, -1.2f, 1.2f);
                    Blend(t, (int)x, (int)y, Soot, 0.7f);
                    // On about one step in three the crack is widened by a fainter pixel on its
                    // right.
                    if (rng.Next(3) == 0) Blend(t, (int)x + 1, (int)y, Soot, 0.35f);
                    if (rng.Next(40) == 0)
                    {
                        // a hairline branches off sideways
                        float xx = x, yy = y;
                        // NextDouble() - 0.3 ranges from -0.3 to 0.7, so a branch drifts right by
                        // about 0.3 px per step on average while falling 0.7 px, for 12 steps.
                        for (int j = 0; j < 12; j++) { xx += (float)(rng.NextDouble() - 0.3) * 1.5f; yy -= 0.7f; Blend(t, (int)xx, (int)yy, Soot, 0.55f); }
                    }
                    // The check comes after drawing, so a walk ends once it has dropped below row
                    // 32, just above the plinth top at 30.
                    if (y < 32) break;
                }
            }
        }

        /// <summary>Rain streaks running down from under the eave, fading as they
        /// go, and a damp stain rising from the plinth that is green-tinted when
        /// asked for.</summary>
        static void Stains(Pix t, System.Random rng, int streaks, bool green)
        {
            int N = t.N;
            for (int s = 0; s < streaks; s++)
            {
                int x0 = rng.Next(N);
                // Streaks start between rows N - 75 and N - 16, below the eave's dark line, and
                // run downward.
                int y0 = N - 16 - rng.Next(60);
                int len = 40 + rng.Next(150);
                int width = 2 + rng.Next(5);
                // Starting strength is 0.25 to 0.55; width is 2 to 6 px and length 40 to 189 rows.
                float a0 = 0.25f + (float)rng.NextDouble() * 0.30f;
                for (int i = 0; i < len; i++)
                {
                    // Strength falls linearly to zero at the streak's end and is scaled by noise
                    // to between 0.6 and 1.0 of that.
                    float fade = a0 * (1f - i / (float)len) * (0.6f + 0.4f * Mathf.PerlinNoise(x0 * 0.3f, i * 0.05f));
                    // A sine of the row gives each streak a sideways wobble of up to ±2 px,
                    // phase-shifted by its index.
                    int cx = x0 + (int)(Mathf.Sin(i * 0.07f + s) * 2f);
                    // Weight falls off across the width: for width 4, dx runs from -2 to 2 and the
                    // outer columns get 1 - 2/3.4 ≈ 0.41 of the centre's weight.
                    for (int dx = -width / 2; dx <= width / 2; dx++)
                        Blend(t, cx + dx, y0 - i, new Color(0.08f, 0.07f, 0.04f), fade * (1f - Mathf.Abs(dx) / (width * 0.6f + 1f)));
                }
            }
            // The damp stain covers rows 30 to 99; its weight is 0.25 to 0.65 at row 30, half that
            // by row 65, and zero at row 100.
            for (int y = 30; y < 100; y++)
                for (int x = 0; x < N; x++)
                {
                    float n = Mathf.PerlinNoise(x * 0.04f + 11f, y * 0.06f);
                    float a = Mathf.Clamp01((100 - y) / 70f) * (0.25f + n * 0.4f);
                    Blend(t, x, y, green ? new Color(0.08f, 0.14f, 0.07f) : new Color(0.07f, 0.06f, 0.04f), a);
                }
        }

        // ---- run-down variants: heavier wear, damaged openings, soot. ----------

        /// <summary>state: 0 boarded over, 1 cracked glass, 2 dark empty opening,
        /// 3 a single leaning plank, 4 bricked up, 5 barred. States 1 to 3 also
        /// get a soot plume above the opening.</summary>
        static void SlumWindow(Pix t, int x, int y, int w, int h, int state, int seed)
        {
            // Seeding from the seed and the position gives each window its own boards, bricks and
            // lintel specks.
            var rng = new System.Random(seed * 13 + x + y * 7);
            // A 5 px darkened-wood surround, then a near-black opening; state 2 has no case below
            // and keeps only these two fills.
            t.Fill(x - 5, y - 5, x + w + 5, y + h + 5, Mul(RotLight, 0.8f));
            t.Fill(x, y, x + w, y + h, new Color(0.03f, 0.035f, 0.045f, 1f));
            switch (state)
            {
                case 0:
                    for (int b = 0; b < 3; b++)
                    {
                        // Three boards are spaced h / 3 apart; tilt, from -6 to 6, raises one end
                        // and lowers the other.
                        int by = y + 4 + b * (h / 3), tilt = rng.Next(-6, 7);
                        Color sil = Mul(RotLight, 0.8f + (float)rng.NextDouble() * 0.5f);
                        // Each board is 8 px thick and reaches 8 px past both sides of the
                        // surround, with its own shade of wood.
                        t.Line(x - 8, by + tilt, x + w + 8, by - tilt + 2, 8, sil);
                        t.Line(x - 8, by + tilt + 3, x + w + 8, by - tilt + 5, 1, Soot);
                        // Pale 1 px discs at both ends act as nail heads.
                        t.Disc(x - 2, by + tilt, 1, new Color(0.55f, 0.50f, 0.45f, 1f));
                        t.Disc(x + w + 2, by - tilt + 2, 1, new Color(0.55f, 0.50f, 0.45f, 1f));
                    }
                    break;
                case 1:
                    // Pale lines from the corners and the top edge mark breaks in the glass.
                    t.Line(x, y + h, x + w / 3, y + h - 12, 2, new Color(0.35f, 0.40f, 0.45f, 1f));   // cracks
                    t.Line(x + w, y + h, x + w - w / 3, y + h - 14, 2, new Color(0.30f, 0.36f, 0.42f, 1f));
                    t.Line(x, y, x + 8, y + 10, 2, new Color(0.30f, 0.34f, 0.40f, 1f));
                    t.Line(x + w / 2, y, x + w / 2 - 4, y + 7, 1, new Color(0.35f, 0.40f, 0.45f, 1f));
                    // A 2 px soot bar splits the pane down the middle.
                    t.Fill(x + w / 2 - 1, y, x + w / 2 + 1, y + h, Soot);
                    break;
                case 3:
                    t.Line(x + w + 6, y + h, x + w + 6, y + h - 6, 1, Soot);
                    // A 12 px greenish plank leans from just outside the top-right corner down to
                    // near the bottom-left of the opening.
                    t.Line(x + w + 6, y + h, x + w - 6, y + 4, 12, Mul(new Color(0.28f, 0.35f, 0.30f, 1f), 0.8f));
                    t.Line(x + w + 6, y + h, x + w - 6, y + 4, 1, Soot);
                    break;
                case 4:
                    // Brick infill: courses 6 px apart with every other course shifted 6 px left,
                    // bricks 12 px wide with 1 px mortar, clipped to the opening's sides by Max
                    // and Min.
                    for (int b = 0; b < h / 6 + 1; b++)
                        for (int xi = -(b % 2 * 6); xi < w; xi += 12)
                            t.Fill(Mathf.Max(x, x + xi) + 1, y + b * 6 + 1, Mathf.Min(x + w, x + xi + 12) - 1, y + b * 6 + 5,
                                Mul(new Color(0.55f, 0.36f, 0.28f, 1f), 0.8f + (float)rng.NextDouble() * 0.3f));
                    break;
                case 5:
                    // Bars are 3 px wide every 8 px, starting 4 px in, with one cross bar at
                    // mid-height.
                    for (int cx = x + 4; cx < x + w; cx += 8)
                        t.Fill(cx, y, cx + 3, y + h, new Color(0.30f, 0.17f, 0.10f, 1f));
                    t.Fill(x, y + h / 2, x + w, y + h / 2 + 3, new Color(0.30f, 0.17f, 0.10f, 1f));
                    break;
            }
            // lintel
            t.Fill(x - 7, y - 8, x + w + 7, y - 5, new Color(0.32f, 0.30f, 0.28f, 1f));
            // C# evaluates arguments left to right, so s is assigned before s + 4 reads it; the
            // six specks copy the pixel at row y - 3 in column x, which lies in the surround band,
            // onto the stone band.
            for (int b = 0, s; b < 6; b++)
                t.Fill(s = x - 7 + rng.Next(w + 10), y - 8, s + 4, y - 5, Mul(t.p[(y - 3) * t.N + Mathf.Clamp(x, 0, t.N - 1)], 1f));
            // soot plume above the opening
            if (state == 1 || state == 2 || state == 3)
                for (int cy = y + h + 4; cy < y + h + 46; cy++)
                    for (int cx = x - 6 - (cy - y - h) / 3; cx < x + w + 6 + (cy - y - h) / 3; cx++)
                        Blend(t, cx, cy, Soot, 0.45f * (1f - (cy - y - h - 4) / 42f)
                              * Mathf.PerlinNoise(cx * 0.2f, cy * 0.15f + seed));
        }

        /// <summary>A sagging line from (x0,y0) to (x1,y1) with three rags of drab
        /// cloth hanging from it, their hems ragged.</summary>
        static void Rags(Pix t, int x0, int y0, int x1, int y1, System.Random rng)
        {
            Color cord = new Color(0.12f, 0.10f, 0.08f, 1f);
            // Thirty-six straight segments approximate the curve.
            const int S = 36;
            Vector2 p = new Vector2(x0, y0);
            for (int i = 1; i <= S; i++)
            {
                float f = i / (float)S;
                // Subtracting sin(f·π) * 10 lowers the cord most at the middle, 10 px below the
                // straight line between the ends.
                Vector2 q = new Vector2(Mathf.Lerp(x0, x1, f), Mathf.Lerp(y0, y1, f) - Mathf.Sin(f * Mathf.PI) * 10f);
                t.Line((int)p.x, (int)p.y, (int)q.x, (int)q.y, 1, cord);
                p = q;
            }
            // Drab, desaturated cloth colours.
            Color[] cloth =
            {
                new Color(0.42f, 0.40f, 0.36f, 1f), new Color(0.33f, 0.27f, 0.22f, 1f),
                new Color(0.50f, 0.46f, 0.40f, 1f), new Color(0.30f, 0.32f, 0.30f, 1f)
            };
            for (int n = 1; n < 4; n++)
            {
                // Rags hang near the quarter points, each nudged by up to ±0.03 of the span.
                float f = n / 4f + (float)(rng.NextDouble() - 0.5) * 0.06f;
                int cx = (int)Mathf.Lerp(x0, x1, f);
                // The same sag formula puts each rag's top on the cord.
                int cy = (int)(Mathf.Lerp(y0, y1, f) - Mathf.Sin(f * Mathf.PI) * 10f);
                // Each rag is 10 to 19 px wide and 14 to 31 px long.
                int w = 10 + rng.Next(10), hgt = 14 + rng.Next(18);
                Color col = cloth[rng.Next(cloth.Length)];
                for (int dy = 0; dy < hgt; dy++)
                    for (int dx = 0; dx < w; dx++)
                    {
                        // In the bottom four rows, one pixel in five is skipped to fray the hem.
                        if (dy > hgt - 5 && (dx + dy * 3) % 5 == 0) continue;
                        // Rows run downward from just below the cord and shift one pixel right
                        // every 6 rows; a weight of 1 makes Blend a plain write that skips
                        // off-canvas pixels.
                        Blend(t, cx - w / 2 + dx + dy / 6, cy - 2 - dy,
                              Mul(col, 0.85f + 0.2f * Mathf.PerlinNoise(dx * 0.4f + n, dy * 0.4f)), 1f);
                    }
            }
        }

        public static Texture2D MakeSlum(int variant, int seed)
        {
            // This one generator feeds the variant's details, Rags, SlumEave, the grain pass,
            // Stains and Cracks in that order.
            var rng = new System.Random(seed * 29 + variant * 11 + 3);
            Color[] pal =
            {
                new Color(0.46f, 0.41f, 0.33f, 1f), new Color(0.38f, 0.36f, 0.32f, 1f),
                new Color(0.43f, 0.34f, 0.27f, 1f), new Color(0.33f, 0.36f, 0.33f, 1f),
                new Color(0.48f, 0.44f, 0.35f, 1f), new Color(0.36f, 0.34f, 0.35f, 1f)
            };
            // The same seed + variant * 3 mix and double modulo as PlasterFor, over a darker
            // palette.
            Color plasterC = pal[((seed + variant * 3) % pal.Length + pal.Length) % pal.Length];
            Color Undressed = new Color(0.17f, 0.15f, 0.14f, 1f);
            // The burned-out variant 4 starts from a near-black base instead of plaster.
            var t = new Pix(256, variant == 4 ? Undressed : plasterC);
            // This flag gives the damp stain in Stains its green tint, for variants 0 and 3.
            bool stone = variant == 3 || variant == 0;

            switch (variant)
            {
                case 0: // Long hall, run down: rotten frame and flaking plaster,
                    // a boarded and a bricked-up upper window, cracked glass below.
                    Peel(t, seed, 0.50f, 34);                          // flaking plaster
                    t.Fill(0, 30, 8, 256, Rot);
                    t.Fill(124, 30, 132, 256, Rot);
                    t.Fill(248, 30, 256, 256, Rot);
                    t.Fill(0, 118, 256, 126, Rot);
                    t.Fill(0, 30, 256, 36, Rot);
                    t.Line(8, 36, 124, 118, 6, Rot); t.Line(132, 118, 248, 36, 5, Rot);
                    t.Line(8, 126, 124, 190, 5, Rot); t.Line(248, 126, 132, 190, 5, Rot);
                    // Each window gets a different seed offset, so its boards, bricks and plume
                    // noise differ.
                    SlumWindow(t, 38, 52, 50, 46, 0, seed);               // boarded
                    SlumWindow(t, 168, 52, 50, 46, 4, seed + 1);          // bricked up
                    SlumWindow(t, 100, 140, 56, 44, 1, seed + 2);         // cracked glass, low
                    break;
                case 1: // Rowhouse, run down: damaged windows, a sagging beam, missing joist ends
                    Peel(t, seed, 0.38f, 34);
                    t.Fill(0, 30, 8, 256, RotLight);
                    t.Fill(248, 30, 256, 256, RotLight);
                    t.Fill(0, 118, 256, 128, Rot);
                    SlumWindow(t, 34, 50, 52, 56, 2, seed);               // empty opening
                    SlumWindow(t, 170, 50, 52, 56, 1, seed + 1);          // cracked glass
                    SlumWindow(t, 34, 150, 46, 54, 3, seed + 2);          // leaning plank
                    SlumWindow(t, 176, 150, 46, 54, 0, seed + 3);         // boarded
                    // The beam falls from 136 at the left end to 131 at the centre, then rises to
                    // 142 on the right.
                    t.Line(14, 136, 128, 131, 5, new Color(0.30f, 0.17f, 0.10f, 1f));   // sagging beam
                    t.Line(128, 131, 242, 142, 5, new Color(0.30f, 0.17f, 0.10f, 1f));
                    // Joist ends sit every 15 px, one in three is left out, and those right of x
                    // 128 start 4 px higher to follow the beam.
                    for (int x = 22; x < 242; x += 15)
                        if (rng.Next(3) != 0) t.Fill(x, 120 + (x > 128 ? 4 : 0), x + 3, 134, new Color(0.28f, 0.16f, 0.09f, 1f));
                    Rags(t, 92, 196, 168, 190, rng);                    // washing line
                    break;
                case 2: // Inn, run down: the big window filled with sheet metal,
                    // a broken awning, a barred and a cracked small window
                    Peel(t, seed, 0.30f, 34);                          // briefest weathering
                    t.Fill(24, 36, 232, 124, RotLight);
                    // Metal fills the frame's inside, sampled at 1/120 scale and tinted warm by
                    // cutting green and blue more than red.
                    for (int y = 40; y < 122; y++)
                        for (int x = 28; x < 228; x++)
                        {
                            Color c = Slum.Metal(x / 120f, y / 120f);
                            t.p[y * 256 + x] = new Color(c.r * 0.78f, c.g * 0.62f, c.b * 0.50f, 1f);
                        }
                    t.Fill(28, 116, 228, 122, Mul(Rot, 1.2f));
                    for (int x = 0; x < 256; x += 16)
                    {
                        // shorten is drawn even for strips that end up missing, so the generator
                        // advances the same way whatever the outcome; a kept strip's lower end is
                        // at 142 - shorten, between 109 and 134.
                        int shorten = 8 + rng.Next(26);
                        if (rng.Next(4) != 0)
                        {
                            Color c = (x / 16) % 2 == 0 ? new Color(0.36f, 0.30f, 0.26f, 1f) : new Color(0.50f, 0.46f, 0.40f, 1f);
                            t.Fill(x, 124 - shorten + 18, x + 15, 150, c);
                            t.Fill(x, 140, x + 15, 150, c);
                        }
                    }
                    t.Fill(56, 160, 200, 194, new Color(0.12f, 0.09f, 0.06f, 1f));
                    t.Frame(56, 160, 200, 194, 3, Mul(RotLight, 0.9f));
                    // A 2 px stroke across the dark board.
                    t.Line(64, 172, 120, 176, 2, new Color(0.30f, 0.26f, 0.20f, 1f));
                    SlumWindow(t, 40, 204, 40, 30, 5, seed);               // barred
                    SlumWindow(t, 176, 204, 40, 30, 1, seed + 1);          // cracked glass
                    break;
                case 3: // Mill: dark stone courses with lost stones, barred windows
                    for (int row = 0; row < 12; row++)
                    {
                        int off = (row % 2) * 24;
                        // The same course pattern as the tidy mill, but darker, with shades
                        // between 0.46 and 0.64.
                        float shade = 0.46f + (row * 37 % 5) * 0.045f;
                        for (int x = -off; x < 256; x += 48)
                        {
                            // About one stone in fourteen is left as a dark hole; continue skips
                            // that stone's shade draw, which also changes what later draws return.
                            if (rng.Next(14) == 0)
                            {
                                t.Fill(Mathf.Max(0, x) + 1, 30 + row * 18, Mathf.Min(256, x + 48) - 1, 30 + row * 18 + 17,
                                    new Color(0.04f, 0.04f, 0.045f, 1f));   // lost stone
                                continue;
                            }
                            Color c = new Color(0.46f * shade, 0.45f * shade, 0.43f * shade)
                                      * (0.90f + (float)rng.NextDouble() * 0.20f);
                            t.Fill(Mathf.Max(0, x) + 1, 30 + row * 18, Mathf.Min(256, x + 48) - 1, 30 + row * 18 + 17,
                                new Color(c.r, c.g, c.b, 1f));
                        }
                    }
                    SlumWindow(t, 50, 70, 32, 50, 5, seed);
                    SlumWindow(t, 150, 70, 32, 50, 5, seed + 1);
                    SlumWindow(t, 50, 160, 32, 44, 5, seed + 2);
                    SlumWindow(t, 150, 160, 32, 44, 2, seed + 3);          // empty, lower
                    t.Fill(0, 30, 6, 256, new Color(0.30f, 0.29f, 0.27f, 1f));
                    t.Fill(250, 30, 256, 256, new Color(0.30f, 0.29f, 0.27f, 1f));
                    break;
                case 4: // Chapel, burned out: soot-black frame, ember flecks, empty windows
                    Peel(t, seed, 0.55f, 34);                          // most of the face gone
                    t.Fill(0, 30, 10, 256, Soot);
                    t.Fill(246, 30, 256, 256, Soot);
                    t.Fill(0, 118, 256, 126, Soot);
                    t.Line(10, 36, 120, 118, 7, Soot);
                    t.Line(246, 36, 136, 118, 6, Soot);
                    // Forty flecks land in rows 36 to 235 at half strength.
                    for (int a = 0; a < 40; a++)                        // ember flecks
                    {
                        int x = rng.Next(256), y = 36 + rng.Next(200);
                        Blend(t, x, y, new Color(0.45f, 0.17f, 0.04f, 1f), 0.5f);
                    }
                    SlumWindow(t, 30, 56, 56, 56, 2, seed);
                    SlumWindow(t, 168, 56, 56, 56, 2, seed + 1);
                    SlumWindow(t, 98, 150, 60, 60, 2, seed + 2);
                    // The soot weight rises from zero at row 130 to 0.5 by row 220, broken up by
                    // noise.
                    for (int y = 130; y < 242; y++)                     // soot darkening toward the eave
                        for (int x = 0; x < 256; x++)
                            Blend(t, x, y, Soot, 0.5f * Mathf.Clamp01((y - 130) / 90f) * Mathf.PerlinNoise(x * 0.04f + seed, y * 0.05f));
                    break;
                case 5: // Shack: vertical boards on the left, horizontal planks in the
                    // middle, sheet metal on the right, a dark door and a small
                    // window with a washing line, and a scatter of flecks.
                    for (int x0 = 0; x0 < 256; )
                    {
                        if (x0 > 96) break;
                        Color c = Mul(RotLight, 0.7f + (float)rng.NextDouble() * 0.7f);
                        t.Fill(x0, 30, Mathf.Min(96, x0 + 12), 242 - rng.Next(10), c);
                        t.Fill(x0 + 11, 30, x0 + 12, 242, Soot);
                        x0 += 14 + rng.Next(8);
                    }
                    // Planks 13 px tall are laid every 15 to 22 px between x 96 and 170, each with
                    // a soot line along its lower edge.
                    for (int y0 = 30; y0 < 242; )
                    {
                        Color c = Mul(Rot, 0.8f + (float)rng.NextDouble() * 0.8f);
                        t.Fill(96, y0, Mathf.Min(242, 170), Mathf.Min(242, y0 + 13), c);
                        t.Fill(96, y0, 170, y0 + 1, Soot);
                        y0 += 15 + rng.Next(8);
                    }
                    for (int y2 = 30; y2 < 242; y2++)
                        for (int x2 = 170; x2 < 256; x2++)
                        {
                            Color cc = Slum.Metal(x2 / 100f, y2 / 100f);
                            t.p[y2 * 256 + x2] = new Color(cc.r * 0.75f, cc.g * 0.6f, cc.b * 0.5f, 1f);
                        }
                    // The dark door gets a soot frame and a diagonal brace.
                    t.Fill(104, 120, 164, 190, new Color(0.07f, 0.07f, 0.08f, 1f));
                    t.Frame(104, 120, 164, 190, 2, Soot);
                    t.Line(104, 120, 164, 190, 1, Soot);
                    t.Fill(40, 60, 90, 104, new Color(0.03f, 0.035f, 0.04f, 1f));
                    t.Frame(40, 60, 90, 104, 3, Rot);
                    // The washing line runs along the small window's top edge, so the rags hang
                    // down over it.
                    Rags(t, 40, 104, 90, 100, rng);
                    for (int i = 0; i < 24; i++)
                        t.Disc(rng.Next(256), 36 + rng.Next(190), 1, new Color(0.6f, 0.55f, 0.5f, 1f));
                    break;
            }

            // Foundation seeds its own generator from the seed alone, so the plinth specks match
            // the tidy texture made with the same seed.
            Foundation(t, seed);
            SlumEave(t, rng);

            // Baked grime, darker toward the plinth, with grain.
            for (int y = 0; y < 256; y++)
                for (int x = 0; x < 256; x++)
                {
                    // Grime comes from Slum.Grime at 1.7 repeats across the face, shifted by the
                    // seed.
                    float grime = Slum.Grime(x / 256f * 1.7f + seed * 0.07f, y / 256f * 1.7f);
                    float up = 0.5f + 0.5f * Mathf.Clamp01(y / 120f);
                    float grain = 0.94f + (float)rng.NextDouble() * 0.10f;
                    Color c = t.p[y * 256 + x];
                    // Grime is clamped to 0.5..1.25 and up goes from 0.5 at row 0 to 1 from row
                    // 120 up; with grime 1, grain 1 and variant 0, a row-0 pixel gets k = 1 * 0.5
                    // * 0.7 = 0.35, while variant 4 uses 0.90 since its base is already dark.
                    float k = Mathf.Clamp(grime, 0.5f, 1.25f) * up * grain * (variant == 4 ? 0.90f : 0.70f);
                    // Green and blue are reduced slightly more than red, giving a warm cast.
                    t.p[y * 256 + x] = new Color(c.r * k, c.g * k * 0.99f, c.b * k * 0.95f, 1f);
                }
            // Stains and cracks come after the grime pass, so it does not darken them; variant 4
            // gets 5 streaks and 4 cracks, the others 14 and 8.
            Stains(t, rng, variant == 4 ? 5 : 14, stone);
            Cracks(t, rng, variant == 4 ? 4 : 8);

            var tex = new Texture2D(256, 256, TextureFormat.RGBA32, true);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            tex.SetPixels(t.p);
            tex.Apply();
            return tex;
        }

        static void SlumEave(Pix t, System.Random rng)
        {
            Eave(t);
            // Each 6 px step has a one-in-seven chance of a soot patch 6 to 27 px wide over the
            // eave; after a patch x jumps past it, so patches do not overlap.
            for (int x = 0; x < t.N; x += 6)                       // soot along the eave
                if (rng.Next(7) == 0)
                {
                    int w = 6 + rng.Next(22);
                    t.Fill(x, t.N - 12, Mathf.Min(t.N, x + w), t.N, Mul(Soot, 1.4f));
                    x += w;
                }
        }

        /// <summary>
        /// Rot and RotLight are the dark and paler worn woods of the run-down faces; Soot is the
        /// near-black used for seams, cracks, stains and plumes.
        /// </summary>
        static readonly Color Rot = new Color(0.16f, 0.11f, 0.07f, 1f);
        static readonly Color RotLight = new Color(0.27f, 0.19f, 0.12f, 1f);
        static readonly Color Soot = new Color(0.05f, 0.045f, 0.04f, 1f);

        static void Window(Pix t, int x, int y, int w, int h, Color glass, bool shutters, bool lit, bool arch, bool flowerBox)
        {
            // Shutters are each w / 2 wide, 4 px from the opening, painted in the glass colour
            // before the frame.
            if (shutters) { t.Fill(x - w / 2 - 4, y, x - 4, y + h, glass); t.Fill(x + w + 4, y, x + w + w / 2 + 4, y + h, glass); }
            t.Fill(x - 5, y - 5, x + w + 5, y + h + 5, TimberLight);
            // Lit glazing is amber; unlit is dark blue and gets a glint below.
            Color g = lit ? new Color(1.0f, 0.82f, 0.45f, 1f) : new Color(0.12f, 0.16f, 0.24f, 1f);
            t.Fill(x, y, x + w, y + h, g);
            if (arch)
                for (int b = 0; b < w; b++)
                {
                    // Each column of the arch is a semicircle height scaled by 0.7 and drawn above
                    // the opening's top edge; for w 46 the radius is 23, the end column gets
                    // (int)(√(529 - 506.25) * 0.7) = 3 and the middle column 16.
                    int d = (int)(Mathf.Sqrt(w / 2f * (w / 2f) - (b - w / 2f + 0.5f) * (b - w / 2f + 0.5f)) * 0.7f);
                    t.Fill(x + b, y + h, x + b + 1, y + h + d, TimberLight);
                }
            if (!lit) t.Line(x + 3, y + h - 3, x + w / 2, y + 4, 3, new Color(0.30f, 0.38f, 0.50f, 1f));  // glint
            // A 2 px mullion and a 2 px transom cross at the centre of the glazing.
            t.Fill(x + w / 2 - 1, y, x + w / 2 + 1, y + h, Timber);
            t.Fill(x, y + h / 2 - 1, x + w, y + h / 2 + 1, Timber);
            // A grey stone band lies 5 to 8 px below the opening.
            t.Fill(x - 7, y - 8, x + w + 7, y - 5, new Color(0.62f, 0.60f, 0.55f, 1f));
            if (flowerBox)
            {
                // The box hangs under that band, rows y - 20 to y - 9.
                t.Fill(x - 6, y - 20, x + w + 6, y - 8, new Color(0.35f, 0.22f, 0.12f, 1f));
                // Seeded from the position, so a given window always gets the same plants.
                var r = new System.Random(x * 31 + y);
                // One plant every 5 px, so w 50 gives 10 plants, each a radius-3 leaf disc with a
                // radius-2 petal disc on top.
                for (int f = 0; f < w / 5; f++)
                {
                    Color petal = new[] {
                        new Color(0.85f, 0.15f, 0.20f, 1f), new Color(0.95f, 0.80f, 0.20f, 1f),
                        new Color(0.90f, 0.50f, 0.70f, 1f), new Color(0.95f, 0.95f, 0.95f, 1f) }[r.Next(4)];
                    t.Disc(x - 2 + f * 5 + r.Next(3), y - 8 + r.Next(3), 3, new Color(0.25f, 0.50f, 0.20f, 1f));
                    t.Disc(x - 2 + f * 5 + r.Next(3), y - 6 + r.Next(4), 2, petal);
                }
            }
        }

        /// <summary>The shared plinth band at the bottom of every face.</summary>
        static void Foundation(Pix t, int seed)
        {
            // Seeded from the seed alone, so tidy and run-down textures made with the same seed
            // share these specks.
            var rng = new System.Random(seed);
            t.Fill(0, 0, t.N, 30, new Color(0.46f, 0.43f, 0.40f, 1f));
            for (int row = 0; row < 3; row++)
            {
                // Three 10 px courses with vertical joints every 40 px, shifted 20 px on the
                // middle course, and a 1 px bed joint along the bottom of each course.
                for (int x = -(row % 2) * 20; x < t.N; x += 40)
                    t.Fill(Mathf.Max(0, x), row * 10, Mathf.Max(0, x) + 1, row * 10 + 10, new Color(0.20f, 0.19f, 0.18f, 1f));
                t.Fill(0, row * 10, t.N, row * 10 + 1, new Color(0.20f, 0.19f, 0.18f, 1f));
            }
            // Sixty specks of radius 1 or 2 land in rows 0 to 27.
            for (int i = 0; i < 60; i++) t.Disc(rng.Next(t.N), rng.Next(28), 1 + rng.Next(2), new Color(0.38f, 0.36f, 0.34f, 1f));
        }

        static void Eave(Pix t)
        {
            // The top 12 rows are timber, with a 2 px darker line just under them.
            t.Fill(0, t.N - 12, t.N, t.N, Timber);                            // deep eave
            t.Fill(0, t.N - 14, t.N, t.N - 12, new Color(0.15f, 0.10f, 0.06f, 1f));
        }

        /// <summary>
        /// A square canvas stored row by row, pixel (x, y) at p[y * N + x], with row 0 at the
        /// bottom as Texture2D.SetPixels expects; p cannot be reassigned, but its pixels are
        /// written directly by Make and MakeSlum.
        /// </summary>
        sealed class Pix
        {
            public readonly Color[] p;
            public readonly int N;
            public Pix(int n, Color c) { N = n; p = new Color[n * n]; for (int i = 0; i < p.Length; i++) p[i] = c; }
            /// <summary>
            /// Fills the half-open rectangle [x0, x1) × [y0, y1), clipped to the canvas; it draws
            /// nothing when x1 ≤ x0 or y1 ≤ y0.
            /// </summary>
            public void Fill(int x0, int y0, int x1, int y1, Color c)
            {
                for (int y = Mathf.Max(0, y0); y < Mathf.Min(N, y1); y++)
                    for (int x = Mathf.Max(0, x0); x < Mathf.Min(N, x1); x++) p[y * N + x] = c;
            }
            public void Frame(int x0, int y0, int x1, int y1, int t, Color c)
            {
                // The four bands lie inside the rectangle, t px thick.
                Fill(x0, y0, x1, y0 + t, c); Fill(x0, y1 - t, x1, y1, c); Fill(x0, y0, x0 + t, y1, c); Fill(x1 - t, y0, x1, y1, c);
            }
            public void Line(int x0, int y0, int x1, int y1, int t, Color c)
            {
                // Steps along the longer axis with integer interpolation; a zero-length line still
                // stamps once.
                int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0)); if (steps == 0) steps = 1;
                for (int i = 0; i <= steps; i++)
                {
                    int x = x0 + (x1 - x0) * i / steps, y = y0 + (y1 - y0) * i / steps;
                    // Each step stamps a t × t square: t 1 covers the point alone, t 5 covers x -
                    // 2 to x + 2.
                    Fill(x - t / 2, y - t / 2, x + (t + 1) / 2, y + (t + 1) / 2, c);
                }
            }
            public void Disc(int cx, int cy, int r, Color c)
            {
                // Inclusive radius, clipped to the canvas; r 1 gives a five-pixel plus shape.
                for (int y = cy - r; y <= cy + r; y++)
                    for (int x = cx - r; x <= cx + r; x++)
                        if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r && x >= 0 && y >= 0 && x < N && y < N)
                            p[y * N + x] = c;
            }
        }
    }
}
