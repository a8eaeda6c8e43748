/*
 * Dresses a built map with townsfolk, floor clutter, cobwebs and entrance landmarks, and draws the
 * small procedural textures these use. Randomness comes from the map id, a per-cell Hash or a
 * caller's seed, so the same inputs give the same scene. The textures are drawn on first request,
 * kept in static fields and shared by every later caller. DungeonDressing passes over every cell
 * once: it puts props under a "Dressing" holder, combines that holder, and gathers cobweb
 * triangles into lists that become one separate mesh under the root. Landmark picks a builder from
 * the map label, and each builder assembles its structure from Prim, Lit and Cone pieces.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public static partial class Scenery
    {
        // ---------- townsfolk ----------

        static Texture2D webTex;
        public static int ChatCount;
        public static bool Quiet;
        public static MapData Map;
        /// <summary>
        /// Null until PuddleTexture first runs. After that every puddle material uses this same
        /// texture.
        /// </summary>
        static Texture2D puddleTex;
        /// <summary>
        /// Null until RingTexture first runs. After that every ground ring samples this same
        /// texture.
        /// </summary>
        static Texture2D ringTex;
        static Shader litShader;
        static Texture2D cloudTex;
        static Mesh coneMesh;
        static Mesh pennantMesh;
        static Texture2D flameTex;
        static Material textMat;
        static Font textFont;
        public static bool Grim;

        /// Places up to count townsfolk on open floor cells; each one wanders
        /// from its starting cell and can chat with others.
        public static void Crowd(GameObject root, MapData m, int count)
        {
            // The holder is created before the floor check, so a map with no usable floor still
            // gets an empty "Crowd" child.
            var holder = new GameObject("Crowd").transform;
            holder.SetParent(root.transform, false);

            // A cell qualifies when Byte2 is zero and at least one of its edges is open, which
            // excludes cells walled in on all four sides.
            var floors = new List<Vector2Int>();
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                    if (m.Byte2(x, y) == 0 && OpenCount(m, x, y) >= 1) floors.Add(new Vector2Int(x, y));
            if (floors.Count == 0) return;
            // At most one person per six candidate cells, so 50 cells allow 8 people and fewer
            // than 6 cells allow none.
            count = Mathf.Min(count, floors.Count / 6);
            // Seeding from the map id gives a map the same crowd on every build. The draws below
            // must stay in this order, or every later person changes.
            var rng = new System.Random(m.id * 977);

            for (int i = 0; i < count; i++)
            {
                // Cells are drawn with replacement, so two people can start on the same cell.
                var c = floors[rng.Next(floors.Count)];
                int seed = rng.Next(1000, 99999);
                int rollR = rng.Next(100);
                // With rollR in 0..99 the bands are 0–54 Resident, 55–74 Shopkeeper, 75–87
                // Soldier, 88–94 Innkeeper and 95–99 Noble. For example, 80 gives a Soldier.
                Role r = rollR < 55 ? Role.Resident : rollR < 75 ? Role.Shopkeeper
                       : rollR < 88 ? Role.Soldier : rollR < 95 ? Role.Innkeeper : Role.Noble;

                Vector3 pos = DungeonBuilder.CellCenter(c.x, c.y);
                // The facing is one of four quarter turns. Person is expected to attach the Folk
                // component read on the next line.
                var go = Person(holder, pos, rng.Next(4) * 90f, seed, r);
                var folk = go.GetComponent<Folk>();
                folk.faceCamera = false;
                folk.chatter = true;
                var walk = go.AddComponent<Walker>();
                // The Walker is started with the map, the starting cell, the Folk and the same
                // seed, so its wandering is tied to this person.
                walk.Init(m, c.x, c.y, folk, seed);
                // When the Folk raises onReturn, the walker's ResetHome runs.
                folk.onReturn = walk.ResetHome;
            }
        }

        /// Number of open edges around a cell.
        static int OpenCount(MapData m, int x, int y)
        {
            int n = 0;
            // Counts only edges that EdgeType reports as EdgeTypes.Open. The result is 0 to 4.
            for (int d = 0; d < 4; d++) if (EdgeType(m, x, y, d) == EdgeTypes.Open) n++;
            return n;
        }

        // ---------- puddles ----------

        static Texture2D PuddleTexture()
        {
            if (puddleTex != null) return puddleTex;
            puddleTex = new Texture2D(64, 64, TextureFormat.RGBA32, true)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                // Pixel centres are mapped to -1..1 on each axis, so dist is 0 at the middle and
                // about 1 at the middle of each edge.
                float u = (x + 0.5f) / 64f * 2f - 1f, v = (y + 0.5f) / 64f * 2f - 1f;
                float dist = Mathf.Sqrt(u * u + v * v);
                // Perlin noise moves the outer edge between about 0.8 and 0.94 of the radius, so
                // the rim is irregular instead of a perfect circle.
                float wobble = 0.8f + 0.14f * Mathf.PerlinNoise(x * 0.18f + 3, y * 0.18f);
                // Alpha is 0.7 inside wobble-0.28 and falls smoothly to 0 at wobble. With wobble
                // 0.9, a pixel at dist 0.5 is still at 0.7 and one at 0.9 is clear.
                float a = (1f - EdgeStep(wobble - 0.28f, wobble, dist)) * 0.7f;
                // Water colour, lighter toward the middle.
                var col = Color.Lerp(new Color(0.05f, 0.08f, 0.12f), new Color(0.2f, 0.28f, 0.36f),
                                     Mathf.Clamp01(1f - dist) * 0.6f);
                float hx = u + 0.3f, hy = v - 0.3f;    // highlight spot up-left
                // The highlight is centred at u=-0.3, v=0.3 with radius 0.28, and is brightest at
                // its centre.
                float hl = Mathf.Clamp01(1f - Mathf.Sqrt(hx * hx + hy * hy) / 0.28f);
                col = Color.Lerp(col, new Color(0.75f, 0.82f, 0.9f), hl * 0.55f);
                px[y * 64 + x] = new Color(col.r, col.g, col.b, a);
            }
            puddleTex.SetPixels(px);
            // Apply uploads the pixels and builds the mipmaps requested in the constructor.
            // Without it the SetPixels data is never shown.
            puddleTex.Apply();
            return puddleTex;
        }

        /// <summary>
        /// A smoothstep: 0 at or below e0, 1 at or above e1, and an S-curve between them.
        /// EdgeStep(0, 1, 0.25) is 0.25·0.25·(3-0.5) = 0.15625.
        /// </summary>
        static float EdgeStep(float e0, float e1, float x)
        {
            float t = Mathf.Clamp01((x - e0) / (e1 - e0));
            return t * t * (3f - 2f * t);
        }

        // ---------- floor rings ----------

        /// A flat ring on the floor round point c, in a material of its own so that
        /// RingPulse can breathe its size and alpha.
        public static GameObject GroundRing(Transform parent, Vector3 c, Color color)
        {
            // Each ring gets its own material, so RingPulse can change its colour and alpha
            // without touching other rings. Only the texture is shared.
            var mat = new Material(Shader.Find("Sprites/Default")) { mainTexture = RingTexture(), color = color };
            // The quad sits 0.02 above the point so it is not drawn into the floor surface.
            var ring = Prim(PrimitiveType.Quad, parent, c + Vector3.up * 0.02f, Vector3.one, mat, "Ring");
            // Turning the quad 90° about X lays it flat with its visible face pointing up.
            ring.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            ring.AddComponent<RingPulse>().Init(mat, color);
            return ring;
        }

        static Texture2D RingTexture()
        {
            if (ringTex != null) return ringTex;
            ringTex = new Texture2D(64, 64, TextureFormat.RGBA32, true)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float u = (x + 0.5f) / 64f * 2f - 1f, v = (y + 0.5f) / 64f * 2f - 1f;
                // band is the distance from the circle at radius 0.8 in the same -1..1 space the
                // puddle uses.
                float band = Mathf.Abs(Mathf.Sqrt(u * u + v * v) - 0.8f);   // a band at 0.8 of the radius
                // The pixels are white, so the material colour sets the hue. Alpha is 1 where band
                // ≤ 0.04 (radius 0.76–0.84) and fades to 0 by band 0.14 (radius 0.66 and 0.94).
                px[y * 64 + x] = new Color(1f, 1f, 1f, 1f - EdgeStep(0.04f, 0.14f, band));
            }
            ringTex.SetPixels(px);
            ringTex.Apply();
            return ringTex;
        }

        // ---------- spider webs ----------
        // A shared corner-web texture for the cobweb triangles, so all webs in
        // the dungeon go into one mesh with one material.

        static Texture2D WebTexture()
        {
            if (webTex != null) return webTex;
            webTex = new Texture2D(128, 128, TextureFormat.RGBA32, true)
                { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            var px = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // u and v run 0..1 from the texel at the web's corner. Only the triangle u+v ≤
                    // 0.98 is drawn, matching the triangle UVs given in DungeonDressing.
                    float u = x / 127f, v = y / 127f;
                    float a = 0f;
                    if (u + v <= 0.98f)
                    {
                        // Radial web lines plus concentric rings with a slight wobble.
                        float dist = Mathf.Sqrt(u * u + v * v);
                        float ang = Mathf.Atan2(v, u);               // 0..PI/2
                        // s6 is whole at every 15°, which gives seven spokes from 0° to 90°
                        // inclusive.
                        float s6 = ang / (Mathf.PI / 2f) * 6f;
                        // The angle gap to the nearest spoke times dist approximates the distance
                        // across the spoke. This keeps spoke lines about the same width from the
                        // corner outward.
                        float radial = Mathf.Abs(s6 - Mathf.Round(s6)) * (Mathf.PI / 2f / 6f) * dist;
                        a = Mathf.Max(a, 1f - EdgeStep(0f, 0.014f, radial));
                        float wob = 1f + 0.05f * Mathf.Sin(ang * 12f);
                        float ringsN = 6.5f;
                        // Rings are about 1/6.5 ≈ 0.154 apart in dist, and the sine pushes them in
                        // and out by 5% so they sag between spokes.
                        float ring = Mathf.Abs(dist * wob * ringsN - Mathf.Round(dist * wob * ringsN)) / ringsN;
                        // No rings within 0.1 of the corner, where they would crowd into a blot.
                        if (dist > 0.1f) a = Mathf.Max(a, (1f - EdgeStep(0f, 0.01f, ring)) * 0.8f);
                        // Alpha is full up to u+v ≈ 0.897 and falls to 0 at 0.98, so the web does
                        // not end on a hard diagonal.
                        a *= Mathf.Clamp01((0.98f - u - v) * 12f);   // fade before the triangle hypotenuse
                    }
                    // A pale colour at 60% of the computed alpha, so even the densest strands stay
                    // partly see-through.
                    px[y * 128 + x] = new Color(0.92f, 0.92f, 0.95f, a * 0.6f);
                }
            webTex.SetPixels(px);
            webTex.Apply();
            return webTex;
        }

        // ---------- decoration props (static, part of the dungeon build) ----------

        /// A skull with jaw, scattered long bones and a few ribs.
        static void BonePile(Transform parent, Vector3 p, int seed)
        {
            var bone = Lit(new Color(0.86f, 0.84f, 0.74f));
            // The same seed gives the same scatter, and DungeonDressing passes the cell hash, so a
            // cell's bones stay the same between builds.
            var rng = new System.Random(seed);
            Prim(PrimitiveType.Sphere, parent, p + new Vector3(0.12f, 0.10f, 0.05f), new Vector3(0.22f, 0.20f, 0.24f), bone, "Skull");
            Prim(PrimitiveType.Sphere, parent, p + new Vector3(0.20f, 0.09f, 0.14f), new Vector3(0.10f, 0.05f, 0.07f), Lit(new Color(0.12f,0.10f,0.08f)), "Jaw");
            for (int i = 0; i < 6; i++)          // long bones, scattered
            {
                // Long bones fall within x -0.3..0.3 and z -0.1..0.4 of p, and are 0.2 to 0.35
                // long on their y scale.
                var l = Prim(PrimitiveType.Capsule, parent, p + new Vector3((float)rng.NextDouble() * 0.6f - 0.3f, 0.04f,
                    (float)rng.NextDouble() * 0.5f - 0.1f), new Vector3(0.05f, 0.2f + (float)rng.NextDouble() * 0.15f, 0.05f), bone, "Bone");
                // About 90° on X lays each capsule on the floor. A tilt of up to ±10° and a random
                // heading keep the bones from lining up.
                l.transform.localRotation = Quaternion.Euler(90 + (float)rng.NextDouble() * 20f - 10f, (float)rng.NextDouble() * 180f, 0);
            }
            for (int i = 0; i < 4; i++)          // rib bones
            {
                var r = Prim(PrimitiveType.Capsule, parent, p + new Vector3(-0.25f + i * 0.07f, 0.10f, -0.15f),
                             new Vector3(0.035f, 0.17f, 0.035f), bone, "Rib");
                // Four ribs 0.07 apart, leaning 70°, 76°, 82° and 88°, which fans them out.
                r.transform.localRotation = Quaternion.Euler(0, 0, 70 + i * 6f);
            }
        }

        /// A chain hanging from an anchor at the top, ending in a shackle.
        static void HangingChain(Transform parent, Vector3 top, float length)
        {
            var rust = Lit(new Color(0.20f, 0.20f, 0.23f), 0.5f);
            // Links are spaced 0.09 apart. A length of 0.7 gives round(7.78) = 8 links.
            int links = Mathf.RoundToInt(length / 0.09f);
            for (int i = 0; i < links; i++)
            {
                // Odd links swap their x and z thickness, so neighbouring links sit at right
                // angles like a real chain.
                Prim(PrimitiveType.Cube, parent, top + Vector3.down * (i * 0.09f + 0.05f),
                    i % 2 == 0 ? new Vector3(0.055f, 0.1f, 0.018f) : new Vector3(0.018f, 0.1f, 0.055f), rust, "Link");
            }
            // The shackle hangs 0.1 below the last link spacing, at 0.82 below top for 8 links.
            // With zero length it still appears 0.1 below the anchor.
            Prim(PrimitiveType.Cube, parent, top + Vector3.down * (links * 0.09f + 0.1f), new Vector3(0.16f, 0.03f, 0.03f), rust, "Shackle");
            Prim(PrimitiveType.Cylinder, parent, top + Vector3.up * 0.02f, new Vector3(0.1f, 0.025f, 0.1f), rust, "Anchor");
        }

        static Material plateMat;

        /// A hanging cloth banner on a rod, against the wall in direction dirIdx.
        static void WallBanner(Transform parent, Vector3 cellCenter, int dirIdx, Color cloth, int seed)
        {
            var b = new GameObject("Banner").transform;
            b.SetParent(parent, false);
            // The banner frame sits 0.95 from the cell centre toward the wall d and 1.75 above it.
            b.position = cellCenter + Dir3[dirIdx] * 0.95f + Vector3.up * 1.75f;
            // The frame faces back into the cell, so local +Z points away from the wall. Each z
            // offset below moves a part slightly further from the wall.
            b.rotation = Quaternion.LookRotation(-Dir3[dirIdx], Vector3.up);
            var wood = Lit(new Color(0.25f, 0.17f, 0.1f)); var cl = Lit(cloth);
            Prim(PrimitiveType.Cube, b, new Vector3(0, 0.62f, 0), new Vector3(0.7f, 0.045f, 0.05f), wood, "Rod");
            Prim(PrimitiveType.Cube, b, new Vector3(0, 0f, 0.012f), new Vector3(0.52f, 1.15f, 0.015f), cl, "Cloth");
            // A square turned 45° under the cloth forms the pointed tail.
            Prim(PrimitiveType.Cube, b, new Vector3(0, -0.66f, 0.012f), new Vector3(0.28f, 0.28f, 0.015f), cl, "Tip")
                .transform.localRotation = Quaternion.Euler(0, 0, 45);
            var gold = Lit(new Color(0.8f, 0.65f, 0.25f), 0.5f);
            // The thin cylinder turned 90° on X becomes a flat disc facing the cell. Its z of
            // 0.024 puts it in front of the cloth at 0.012, and the mark at 0.03 sits in front of
            // the disc.
            Prim(PrimitiveType.Cylinder, b, new Vector3(0, 0.12f, 0.024f), new Vector3(0.2f, 0.006f, 0.2f), gold, "Emblem")
                .transform.localRotation = Quaternion.Euler(90, 0, 0);
            Prim(PrimitiveType.Cube, b, new Vector3(0, 0.12f, 0.03f), new Vector3(0.06f, 0.22f, 0.006f), cl, "Mark");
        }

        // ---------- dungeon dressing ----------

        /// Scatters clutter over the floor cells (bones, barrels, crates, rocks,
        /// puddles, chains, banners) and builds one mesh of corner cobwebs.
        public static void DungeonDressing(GameObject root, MapData m)
        {
            var holder = new GameObject("Dressing").transform;
            holder.SetParent(root.transform, false);
            DungeonBuilder.Palette(m.id, out _, out _, out _, out _);
            var bannerCols = new[] { new Color(0.55f, 0.1f, 0.1f), new Color(0.12f, 0.2f, 0.5f),
                                     new Color(0.15f, 0.4f, 0.2f), new Color(0.4f, 0.12f, 0.45f) };
            var barrelWood = Lit(new Color(0.34f, 0.22f, 0.12f));
            var hoop = Lit(new Color(0.25f, 0.25f, 0.28f), 0.4f);
            var crateWood = Lit(new Color(0.45f, 0.32f, 0.18f));
            var puddleMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = PuddleTexture() };
            // The offset from the cell centre used to reach the cobweb corners.
            float half = 1f;

            var webVerts = new List<Vector3>();
            var webUvs = new List<Vector2>();
            var webTris = new List<int>();
            // Each call adds one triangle with its own three vertices, with UVs (0,0) at the first
            // point, (1,0) at the second and (0,1) at the third. This puts WebTexture's corner at
            // the wall corner.
            Action<Vector3, Vector3, Vector3> addWeb = (a, b, d) =>
            {
                int start = webVerts.Count;
                webVerts.Add(a); webVerts.Add(b); webVerts.Add(d);
                webUvs.Add(new Vector2(0f, 0f)); webUvs.Add(new Vector2(1f, 0f)); webUvs.Add(new Vector2(0f, 1f));
                webTris.Add(start); webTris.Add(start + 1); webTris.Add(start + 2);
            };

            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                {
                    Vector3 c = DungeonBuilder.CellCenter(x, y);
                    // One hash per cell drives the choice of prop. Different bit ranges of it
                    // (h>>3, >>4, >>5, >>7, >>8, >>9) pick offset, side, angle and colour, so
                    // these vary separately.
                    int h = Hash(x, y, 505);
                    var wall = new bool[4];
                    int walls = 0;
                    for (int d = 0; d < 4; d++)
                    {
                        int e = EdgeType(m, x, y, d);
                        // Edge codes 1 and 3 both count as wall for placing props here.
                        wall[d] = e == 1 || e == 3;
                        if (wall[d]) walls++;
                    }

                    // Cobwebs in the upper corners between two walls.
                    for (int d = 0; d < 4; d++)
                    {
                        // Each d is checked together with the next index, which wraps to 0 after
                        // 3, to form one corner.
                        int d2 = (d + 1) % 4;
                        // About one qualifying corner in three gets a web. This loop runs before
                        // the Byte2 check, so webs also appear on cells that get no floor props.
                        if (wall[d] && wall[d2] && Hash(x, y, 600 + d) % 3 == 0)
                        {
                            // The web leg length is 0.6 to 1.0 in steps of 0.1.
                            float size = 0.6f + Hash(x, y, 700 + d) % 5 * 0.1f;
                            Vector3 corner = c + Dir3[d] * half + Dir3[d2] * half + Vector3.up * 2.5f;
                            Vector3 alongA = corner - Dir3[d2] * size;
                            Vector3 alongB = corner - Dir3[d] * size;
                            Vector3 down = corner + Vector3.down * size;
                            // One triangle lies on each of the two walls. Each is pulled 0.02 off
                            // its wall into the cell so it shows in front of the wall face.
                            addWeb(corner - Dir3[d] * 0.02f, alongA - Dir3[d] * 0.02f, down - Dir3[d] * 0.02f);
                            addWeb(corner - Dir3[d2] * 0.02f, alongB - Dir3[d2] * 0.02f, down - Dir3[d2] * 0.02f);
                        }
                    }

                    // Props go only on cells whose Byte2 is zero.
                    if (m.Byte2(x, y) != 0) continue;

                    // Cells with three or four walls count as dead ends. Half of them, by hash,
                    // get a bone pile, and the `continue` skips the random roll for them.
                    if (walls >= 3 && h % 2 == 0)
                    {
                        // Dead end: bones against the back wall.
                        int open = 0;
                        // open ends up as the last side without a wall. With four walls it stays
                        // 0.
                        for (int d = 0; d < 4; d++) if (!wall[d]) open = d;
                        // Moving away from the open side puts the bones near the back wall.
                        BonePile(holder, c - Dir3[open] * 0.55f + new Vector3(0.1f, 0f, 0.1f), h);
                        continue;
                    }

                    // Bands of roll: 0–3 bones, 4–9 barrels, 10–13 crates, 14–19 rock, 20–24
                    // puddle, 25–27 chain, 28–32 banner, and 33–99 nothing.
                    int roll = h % 100;
                    if (roll < 4)
                    {
                        // Bones, barrels and crates use one side from bits 4–5 and are skipped if
                        // that side has no wall. They do not try another side.
                        int d = (h >> 4) & 3;
                        if (wall[d]) BonePile(holder, c + Dir3[d] * 0.7f, h);
                    }
                    else if (roll < 10)
                    {
                        int d = (h >> 4) & 3;
                        if (wall[d])
                        {
                            Barrel(holder, c + Dir3[d] * 0.7f + Dir3[(d + 1) & 3] * 0.2f, barrelWood, hoop);
                            // Rolls 4–6 add a second barrel beside the first, so about half of
                            // barrel cells get a pair.
                            if (roll < 7)
                                Barrel(holder, c + Dir3[d] * 0.62f - Dir3[(d + 1) & 3] * 0.35f, barrelWood, hoop);
                        }
                    }
                    else if (roll < 14)
                    {
                        int d = (h >> 4) & 3;
                        if (wall[d])
                        {
                            Crate(holder, c + Dir3[d] * 0.7f, (h >> 8) % 90, crateWood);
                            // Rolls 10 and 11 stack a smaller box on the crate, 0.62 up.
                            if (roll < 12)
                                Prim(PrimitiveType.Cube, holder, c + Dir3[d] * 0.7f + Vector3.up * 0.62f, new Vector3(0.45f, 0.45f, 0.45f), crateWood, "Crate")
                                    .transform.localRotation = Quaternion.Euler(0f, (h >> 8) % 60, 0f);
                        }
                    }
                    else if (roll < 20)
                    {
                        // The offset is (−4..4)·0.12, so the rock stays within 0.48 of the centre
                        // on each axis. Its size is 0.28 to 0.46.
                        Rock(holder, c + new Vector3(((h >> 3) % 9 - 4) * 0.12f, 0f, ((h >> 7) % 9 - 4) * 0.12f), h % 360, 0.28f + h % 4 * 0.06f);
                    }
                    else if (roll < 25)
                    {
                        // The quad lies flat 0.015 above the floor and up to 0.36 off centre. It
                        // is 0.9 to 1.5 long and 0.65 to 1.05 wide, with a random heading.
                        Prim(PrimitiveType.Quad, holder, c + new Vector3(((h >> 3) % 7 - 3) * 0.12f, 0.015f, ((h >> 7) % 7 - 3) * 0.12f),
                             new Vector3(0.9f + h % 4 * 0.2f, 0.65f + h % 3 * 0.2f, 1f), puddleMat, "Puddle")
                            .transform.localRotation = Quaternion.Euler(90f, h % 180, 0f);
                    }
                    else if (roll < 28)
                    {
                        // The chain hangs from 2.5 up, the same height as the cobweb corners,
                        // within 0.4 of the centre. It is 0.7 to 1.15 long.
                        HangingChain(holder, c + new Vector3(((h >> 3) % 5 - 2) * 0.2f, 2.5f, ((h >> 7) % 5 - 2) * 0.2f), 0.7f + h % 4 * 0.15f);
                    }
                    else if (roll < 33)
                    {
                        // Unlike the other wall props, banners try all four sides in turn,
                        // starting from the side in bits 5–6, and use the first wall found.
                        for (int k = 0; k < 4; k++)
                        {
                            int d = (k + (h >> 5)) & 3;
                            if (wall[d])
                            {
                                WallBanner(holder, c, d, bannerCols[(h >> 9) % bannerCols.Length], h);
                                break;
                            }
                        }
                    }
                }

            // Combine runs once, after every prop has been put under holder. The cobwebs are
            // parented to root instead, so they are not part of this call.
            Combine(holder);

            // A map with no cobweb corners gets no Cobwebs object.
            if (webVerts.Count > 0)
            {
                var mesh = new Mesh { name = "Webs" };
                mesh.SetVertices(webVerts);
                mesh.SetUVs(0, webUvs);
                mesh.SetTriangles(webTris, 0);
                mesh.RecalculateBounds();
                var webs = new GameObject("Cobwebs");
                webs.transform.SetParent(root.transform, false);
                webs.AddComponent<MeshFilter>().sharedMesh = mesh;
                // One material and one mesh hold every web in the dungeon.
                webs.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = WebTexture() };
            }
        }

        // ---------- entry landmarks ----------

        /// Entrance structure picked from the map's label: dock, camp, ruin
        /// circle, grove, peak or gatehouse, set off toward a corner of the cell.
        public static void Landmark(Transform parent, Vector3 cellCenter, string label, int seed)
        {
            // A null label is treated as empty. An empty label or "passage" adds nothing.
            string l = (label ?? "").ToLowerInvariant();
            if (l == "passage" || l.Length == 0) return;
            var g = new GameObject("Landmark " + label).transform;
            g.SetParent(parent, false);
            // Seed bits 0 and 1 pick one of the four diagonal corners, 0.6 out on each axis. For
            // example, seed 2 gives (-0.6, 0, 0.6), and yaw (2 % 4)·90 = 180°.
            float sx = (seed & 1) == 0 ? -1f : 1f;
            float sz = (seed & 2) == 0 ? -1f : 1f;
            g.position = cellCenter + new Vector3(sx * 0.6f, 0f, sz * 0.6f);
            g.rotation = Quaternion.Euler(0f, (seed % 4) * 90f, 0f);

            // The order of these checks decides ties. "forest camp" becomes a camp because "camp"
            // is tested before "forest".
            if (l.Contains("dock") || l.Contains("cove")) Dock(g, seed);
            else if (l.Contains("camp")) Camp(g, seed);
            else if (l.Contains("ruin")) RuinCircle(g, seed);
            else if (l.Contains("forest") || l.Contains("wood") || l.Contains("preserve") || l.Contains("valley")) Grove(g, seed);
            else if (l.Contains("nisir") || l.Contains("mountain")) Peak(g, seed);
            else if (l.Contains("bridge") || l.Contains("leave")) UnityEngine.Object.Destroy(g.gameObject);
            else Gatehouse(g, seed);   // settlements, gates, landings, crossings
        }

        static void Gatehouse(Transform g, int seed)
        {
            var stones = new[] { new Color(0.85f, 0.78f, 0.60f), new Color(0.80f, 0.55f, 0.40f),
                                 new Color(0.75f, 0.80f, 0.70f), new Color(0.80f, 0.80f, 0.82f) };
            // seed % 4 picks the stone colour for the houses, and seed >> 2 picks the flag colour
            // from other bits.
            var stone = Lit(stones[seed % stones.Length], 0.1f);
            var dark = Lit(new Color(0.55f, 0.53f, 0.50f), 0.1f);
            var cone = Lit(new Color(0.70f, 0.28f, 0.20f), 0.1f);
            var void_ = Lit(new Color(0.08f, 0.07f, 0.08f), 0.1f);   // dark interior
            var flagC = new[] { new Color(0.80f, 0.15f, 0.15f), new Color(0.95f, 0.75f, 0.20f),
                                new Color(0.20f, 0.40f, 0.80f), new Color(0.20f, 0.60f, 0.30f) };
            // A gate wall with merlons and a dark archway, a tower with a cone
            // roof and a flag, and two small houses behind.
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.7f, 0f), new Vector3(1.7f, 1.4f, 0.6f), dark, "Gate wall");
            // Five merlons along the wall top, 0.36 apart, from x -0.72 to 0.72.
            for (int m = -2; m <= 2; m++)
                Prim(PrimitiveType.Cube, g, new Vector3(m * 0.36f, 1.5f, 0f), new Vector3(0.2f, 0.22f, 0.6f), dark, "Merlon");
            // The wall is 0.6 deep around z=0, so its front face is at -0.3. The archway sits 0.01
            // in front of that face.
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.45f, -0.31f), new Vector3(0.6f, 0.9f, 0.04f), void_, "Archway");
            // Unity's cylinder primitive is two units tall, so a y scale of 1.6 centred at 1.6
            // stands the tower from the ground to 3.2, where the roof cone is placed.
            Prim(PrimitiveType.Cylinder, g, new Vector3(1.0f, 1.6f, 0.10f), new Vector3(0.85f, 1.6f, 0.85f), dark, "Tower");
            Cone(g, new Vector3(1.0f, 3.2f, 0.10f), new Vector3(1.05f, 1.2f, 1.05f), cone);
            Prim(PrimitiveType.Cylinder, g, new Vector3(1.0f, 4.1f, 0.10f), new Vector3(0.04f, 0.55f, 0.04f),
                 Lit(new Color(0.3f, 0.2f, 0.1f)), "Pole");
            var fl = Prim(PrimitiveType.Cube, g, new Vector3(1.3f, 4.35f, 0.10f), new Vector3(0.5f, 0.3f, 0.02f),
                          Lit(flagC[(seed >> 2) % flagC.Length], 0.1f), "Flag");
            fl.AddComponent<Sway>();
            // Two houses, at (-0.9, 0.7) and (-0.7, 1.2), each with a cone roof.
            for (int h = 0; h < 2; h++)
            {
                float hx = -0.9f + h * 0.2f, hz = 0.7f + h * 0.5f;
                Prim(PrimitiveType.Cube, g, new Vector3(hx, 0.4f, hz), new Vector3(0.9f, 0.8f, 0.8f), stone, "House");
                Cone(g, new Vector3(hx, 1.15f, hz), new Vector3(1.15f, 0.7f, 1f), cone);
            }
        }

        static void Cone(Transform parent, Vector3 pos, Vector3 scale, Material mat)
        {
            var go = new GameObject("Cone");
            go.transform.SetParent(parent, false);
            // The object is lowered by half the given height. Callers pass the height they want
            // the cone centred on, as they do for Prim.
            go.transform.localPosition = pos - new Vector3(0f, scale.y * 0.5f, 0f);
            go.transform.localScale = scale;
            // All cones share the one mesh from Cone(). Only the material and the transform
            // differ.
            go.AddComponent<MeshFilter>().sharedMesh = Cone();
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        // ---------- landmark variants ----------

        static void Dock(Transform g, int seed)
        {
            var wood = Lit(new Color(0.42f, 0.29f, 0.17f));
            var pier = Lit(new Color(0.55f, 0.40f, 0.24f));
            var sailCloth = Lit(new Color(0.92f, 0.90f, 0.82f));
            // Planked pier running into the cell.
            Prim(PrimitiveType.Cube, g, new Vector3(0f, 0.22f, 0.6f), new Vector3(0.7f, 0.08f, 2.4f), pier, "Pier");
            // Four pairs of piles at z -0.4, 0.3, 1.0 and 1.7, one under each side of the pier.
            for (int i = 0; i < 4; i++)
            {
                Prim(PrimitiveType.Cylinder, g, new Vector3(-0.3f, 0.1f, -0.4f + i * 0.7f), new Vector3(0.09f, 0.18f, 0.09f), wood, "Pile");
                Prim(PrimitiveType.Cylinder, g, new Vector3(0.3f, 0.1f, -0.4f + i * 0.7f), new Vector3(0.09f, 0.18f, 0.09f), wood, "Pile");
            }
            // Little boat at the pier end + mast/sail.
            Prim(PrimitiveType.Sphere, g, new Vector3(0.95f, 0.18f, 0.7f), new Vector3(0.7f, 0.40f, 1.7f), wood, "Hull");
            Prim(PrimitiveType.Cylinder, g, new Vector3(0.95f, 1.4f, 0.75f), new Vector3(0.05f, 1.2f, 0.05f), wood, "Mast");
            var sail = Prim(PrimitiveType.Cube, g, new Vector3(0.95f, 1.5f, 0.55f), new Vector3(0.03f, 1.3f, 0.9f), sailCloth, "Sail");
            sail.AddComponent<Sway>();
            Prim(PrimitiveType.Cube, g, new Vector3(-0.3f, 0.7f, -0.6f), new Vector3(0.45f, 0.35f, 0.04f), pier, "Sign").transform.localRotation = Quaternion.Euler(0, 0, 4f);
        }

        static void Camp(Transform g, int seed)
        {
            var tent = new[] { new Color(0.75f, 0.65f, 0.45f), new Color(0.55f, 0.24f, 0.20f), new Color(0.30f, 0.45f, 0.30f) };
            var dark = Lit(new Color(0.09f, 0.065f, 0.05f));
            // Three small tents around a campfire.
            for (int i = 0; i < 3; i++)
            {
                // Angles 0.4, 2.5 and 4.6 rad are about 120° apart, so the tents ring the fire at
                // radius 1.
                float a = i * 2.1f + 0.4f;
                var dir = new Vector3(Mathf.Cos(a) * 1.0f, 0f, Mathf.Sin(a) * 1.0f);
                Cone(g, dir + new Vector3(0, 0.65f, 0), new Vector3(1.4f, 1.3f, 1.4f), Lit(tent[i]));
                var door = -dir.normalized;
                Prim(PrimitiveType.Quad, g, dir + door * 0.52f + new Vector3(0, 0.36f, 0), new Vector3(0.32f, 0.66f, 1f), dark, "Doorway")
                    .transform.localRotation = Quaternion.LookRotation(-(door * 0.883f + Vector3.up * 0.469f));
            }
            var log = Lit(new Color(0.30f, 0.20f, 0.12f));
            for (int i = 0; i < 4; i++)
                Prim(PrimitiveType.Cylinder, g, new Vector3(0, 0.08f, 0), new Vector3(0.07f, 0.3f, 0.07f), log, "Log").transform.localRotation = Quaternion.Euler(90, i * 45f, 0);
            // Campfire: little flicker quad + light (shared flame texture).
            var flameMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = FlameTexture() };
            // The flame quad gets a new material, but the texture from FlameTexture is shared.
            var flame = Prim(PrimitiveType.Quad, g, new Vector3(0, 0.4f, 0), new Vector3(0.5f, 0.7f, 1f), flameMat, "Fire");
            flame.AddComponent<Billboard>();
            var lightGO = new GameObject("FireLight");
            lightGO.transform.SetParent(flame.transform, false);
            var lt = lightGO.AddComponent<Light>();
            lt.type = LightType.Point; lt.range = 6f; lt.intensity = 0.9f; lt.color = new Color(1f, 0.6f, 0.3f);
            // Flicker is given the child light, which hangs under the flame so it moves with it.
            flame.AddComponent<Flicker>().light = lt;
        }

        static void RuinCircle(Transform g, int seed)
        {
            var stone = Lit(new Color(0.50f, 0.49f, 0.46f));
            var stone2 = Lit(new Color(0.34f, 0.33f, 0.31f));
            for (int i = 0; i < 5; i++)
            {
                // Five columns 72° apart on a circle of radius 1.
                float a = i / 5f * Mathf.PI * 2f;
                // Heights run 1.2 to 2.7 from two seed bits per column. Shifting by i makes
                // neighbouring columns share a bit. For example, seed 6 gives column 1 (6>>1)&3 =
                // 3, so 2.7.
                float h = 1.2f + ((seed >> i) & 3) * 0.5f;
                Prim(PrimitiveType.Cylinder, g, new Vector3(Mathf.Cos(a) * 1.0f, h * 0.5f, Mathf.Sin(a) * 1.0f),
                     new Vector3(0.38f, h * 0.5f, 0.38f), i % 2 == 0 ? stone : stone2, "Column");
                Prim(PrimitiveType.Cylinder, g, new Vector3(Mathf.Cos(a) * 1.0f, 0.1f, Mathf.Sin(a) * 1.0f),
                     new Vector3(0.5f, 0.1f, 0.5f), stone2, "Base");
            }
            // The lintel rests at 2.6, tilted across the ring near the first column, as if fallen.
            Prim(PrimitiveType.Cube, g, new Vector3(Mathf.Cos(0f) * 1.0f - 0.5f, 2.6f, 0.4f), new Vector3(1.4f, 0.28f, 0.4f), stone, "Lintel")
                .transform.localRotation = Quaternion.Euler(0, 40, 6);
            // Old rubble at the ring's edge.
            for (int i = 0; i < 4; i++)
                Rock(g, new Vector3(Mathf.Cos(i * 1.7f) * 1.6f, 0, Mathf.Sin(i * 1.7f) * 1.6f), i * 50f, 0.35f);
        }

        static void Grove(Transform g, int seed)
        {
            var leaf = Lit(new Color(0.18f, 0.42f, 0.18f));
            var leaf2 = Lit(new Color(0.26f, 0.50f, 0.22f));
            var needle = Lit(new Color(0.12f, 0.32f, 0.18f));
            var bark = Lit(new Color(0.34f, 0.23f, 0.14f));
            // A close stand of broadleaves and pines, undergrowth at their feet.
            for (int i = 0; i < 5; i++)
            {
                // Five trees roughly 72° apart. The whole ring is turned by (seed&7)·0.3 rad, and
                // each tree stands 0.9 to 1.65 out.
                float a = i * 1.26f + (seed & 7) * 0.3f, d = 0.9f + ((seed >> i) & 3) * 0.25f;
                var pos = new Vector3(Mathf.Cos(a) * d, 0f, Mathf.Sin(a) * d);
                // Tree scale is 0.75 to 1.11. Even indices give three broadleaves and odd ones
                // give two pines.
                float s = 0.75f + ((seed >> (i + 2)) & 3) * 0.12f;
                if (i % 2 == 0) Tree(g, pos, leaf, leaf2, bark, s);
                else Pine(g, pos, needle, bark, s);
            }
            for (int i = 0; i < 3; i++)
                Bush(g, new Vector3(Mathf.Cos(i * 2.1f + 0.6f) * 0.5f, 0f, Mathf.Sin(i * 2.1f + 0.6f) * 0.5f), leaf2, 0.5f + i * 0.1f);
        }

        static void Peak(Transform g, int seed)
        {
            var rock = Lit(new Color(0.42f, 0.40f, 0.38f));
            var snow = Lit(new Color(0.92f, 0.93f, 0.96f), 0.3f);
            // A crag under a cap of snow, a lesser shoulder beside it and scree at its foot.
            float h = 2.6f + (seed & 3) * 0.3f;
            Cone(g, new Vector3(0f, h * 0.5f, 0.3f), new Vector3(2.4f, h, 2.2f), rock);
            // The snow cap is a narrower cone, 0.3 of the crag's height, centred at 0.85 of it, so
            // it covers the top of the crag.
            Cone(g, new Vector3(0f, h * 0.85f, 0.3f), new Vector3(0.8f, h * 0.3f, 0.74f), snow);
            Cone(g, new Vector3(-1.0f, 0.8f, -0.2f), new Vector3(1.5f, 1.6f, 1.4f), rock);
            for (int i = 0; i < 4; i++)
                Rock(g, new Vector3(Mathf.Cos(i * 1.9f) * 1.5f, 0f, Mathf.Sin(i * 1.9f) * 1.5f), i * 70f, 0.25f + i * 0.05f);
        }
    }
}
