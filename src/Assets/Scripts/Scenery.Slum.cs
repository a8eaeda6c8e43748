/*
 * Builds the slum's set dressing from the map, choosing every placement, size and tilt from
 * integer hashes of cell or wall-edge coordinates, so the same map is dressed the same way on each
 * load. SlumDecals walks the wall edges and gathers poster and graffiti quads for both faces into
 * two decal meshes, which are spawned once at the end. SlumProps scans the grid and gives each
 * qualifying cell at most one prop chosen by a hash band, then passes over the burnt edges to add
 * smoke and embers. Static geometry goes under one parent that is handed to Combine, while lights,
 * particles and moving parts go under another. AshFall is independent and needs a main camera; the
 * remaining methods each assemble a single prop from primitives.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>Atmospheric set dressing, built from the map at load time. This part
    /// dresses the slum: decals on its walls, wreckage and small fires on its open cells,
    /// and ash drifting around the camera.
    /// </summary>
    public static partial class Scenery
    {
        // Graffiti and posters are decals: thin quads just off the slum walls, on both
        // faces of each wall edge, facing outward from the wall.
        static void SlumDecals(Transform parent, List<DungeonBuilder.SlumEdgeInfo> edges)
        {
            // Both atlas calls return a texture along with per-entry UV rectangles and size
            // ratios. The ratios are used in opposite senses below: graffiti height is width
            // divided by gScale, while poster height is width multiplied by pScale.
            Texture2D graf = Slum.Graffiti(out var gUV, out var gScale);
            Texture2D post = Slum.Posters(out var pUV, out var pScale);
            // Quads from every edge accumulate in these two builders, so all the posters become
            // one object and all the graffiti another, each with a single material.
            var ink = new Slum.DecalMesh();
            var paper = new Slum.DecalMesh();
            foreach (var e in edges)
            {
                if (e.door || e.height < 1.0f) continue; // never in a door frame or on a low wall
                // span is the edge's length along its running axis, and every u below is measured
                // from a0 within it.
                float span = e.a1 - e.a0;
                // Side 0 dresses the face looking toward the positive axis and side 1 the face
                // toward the negative one, so each face of a wall gets its own decals.
                for (int side = 0; side < 2; side++)
                {
                    // Folding side into the first argument as hx * 2 + side gives each face of the
                    // edge its own hash. The 7100 salt differs from the salts the props use on the
                    // same coordinates.
                    int h = Hash(e.hx * 2 + side, e.hy, e.side + 7100);
                    float fx = side == 0 ? 1f : -1f;
                    // An edge running along X has faces looking along Z, and otherwise along X.
                    // For a normal of (0,0,1), the cross product with up gives right = (-1,0,0).
                    Vector3 normal = e.alongX ? new Vector3(0, 0, fx) : new Vector3(fx, 0, 0);
                    Vector3 right = Vector3.Cross(normal, Vector3.up);
                    // At turns a distance u along the edge and a height y into a world point on
                    // the wall plane at the edge's fixed coordinate.
                    System.Func<float, float, Vector3> At = (u, y) => e.alongX
                        ? new Vector3(e.a0 + u, y, e.fix)
                        : new Vector3(e.fix, y, e.a0 + u);

                    // Posters on walls that aren't burnt: usually none or one, sometimes
                    // three, pasted up around head height.
                    if (e.kind != Slum.Kind.Burnt && pUV != null && pUV.Length > 0)
                    {
                        // About 36 faces in 100 get one poster, and a different byte of the hash
                        // overrides that to three on about 12 in 100. A face therefore shows zero,
                        // one or three posters, never two.
                        int pn = (h % 100) < 36 ? 1 : 0;
                        if (((h >> 8) % 100) < 12) pn = 3;
                        for (int k = 0; k < pn; k++)
                        {
                            // Each poster in a group picks its own atlas entry, so a group of
                            // three can mix designs.
                            int j = Hash(e.hx + k, e.hy, h + 31 * k) % pUV.Length;
                            // Width is 0.5 plus up to 0.32 scaled by R01, and height then follows
                            // from the chosen entry's ratio.
                            float pw = 0.5f + R01(h, 3 + k * 3) * 0.32f;
                            float ph = pw * pScale[j];
                            // The centre lands between 30% and 70% of the span. In a group of
                            // three, (k - 1) * 0.16 * pn shifts the posters by -0.48, 0 and +0.48,
                            // while a lone poster shifts by -0.16. The clamp keeps a margin of
                            // half ph plus 0.05 from each end.
                            float u = Mathf.Clamp(span * (0.3f + 0.4f * R01(h, 5 + k * 2))
                                + (k - 1) * 0.16f * pn, ph * 0.5f + 0.05f, span - ph * 0.5f - 0.05f);
                            // Heights start between about 1.15 and 2.05 and step up 0.06 per
                            // poster. The clamp keeps half the width plus 0.5 above the floor and
                            // half the width plus 0.1 below the wall top.
                            float y = Mathf.Clamp(1.15f + R01(h, 9 + k) * 0.9f + k * 0.06f,
                                0.5f + pw * 0.5f, e.height - pw * 0.5f - 0.1f);
                            // Rolls each poster up to 7 degrees either way about the wall normal.
                            var tilt = Quaternion.AngleAxis((R01(h, 11 + k) - 0.5f) * 14f, normal);
                            float shade = 0.36f + R01(h, 13 + k) * 0.26f; // dark paper
                            // Each poster stands 0.012 off the wall plus 0.003 per index, so the
                            // posters in a group stack in order. The tint keeps red highest and
                            // blue lowest.
                            paper.Quad(At(u, y) + normal * (0.012f + k * 0.003f), tilt * right, tilt * Vector3.up,
                                normal, ph, pw, pUV[j],
                                new Color(shade, shade * 0.92f, shade * 0.8f, 1f));
                        }
                    }

                    // Graffiti on about a quarter of the wall faces, kept hand-sized.
                    if ((h >> 4) % 100 < 27 && gUV != null && gUV.Length > 0)
                    {
                        // Mixing side into the second argument lets the two faces of one edge pick
                        // different designs.
                        int j = Hash(e.hx, e.hy + side, h + 77) % gUV.Length;
                        // Graffiti width starts between 0.85 and 1.75, and the height cap below
                        // can shrink it.
                        float gw = 0.85f + R01(h, 7) * 0.9f;
                        // Example: gw 1.5 with a ratio of 1.0 gives gh 1.5, which is above the
                        // 1.15 cap, so gh becomes 1.15 and gw is recomputed to 1.15 to keep the
                        // design's proportions.
                        float gh = gw / gScale[j];
                        if (gh > 1.15f) { gh = 1.15f; gw = gh * gScale[j]; } // stay hand-sized
                        float u = Mathf.Clamp(span * (0.25f + 0.5f * R01(h, 15)),
                            gw * 0.5f + 0.05f, span - gw * 0.5f - 0.05f);
                        // Graffiti ranges from 0.75 to 2.25 in height, clamped to half its height
                        // plus 0.45 above the floor and half its height plus 0.08 below the top.
                        float y = Mathf.Clamp(0.75f + R01(h, 19) * 1.5f,
                            0.45f + gh * 0.5f, e.height - gh * 0.5f - 0.08f);
                        var tilt = Quaternion.AngleAxis((R01(h, 23) - 0.5f) * 16f, normal);
                        // Graffiti varies by alpha, from 0.78 to 0.98, rather than by colour, so
                        // the texture's own colours are left as drawn.
                        float shade = 0.78f + R01(h, 27) * 0.2f;
                        // At 0.02 off the wall, graffiti stands further out than any poster. A
                        // poster's offset tops out at 0.018 for the third of a group, so paint
                        // overlapping paper sits in front of it.
                        ink.Quad(At(u, y) + normal * 0.02f, tilt * right, tilt * Vector3.up, normal,
                            gw, gh, gUV[j], new Color(1f, 1f, 1f, shade));
                    }
                }
            }
            // Both meshes are spawned only after every edge has been processed. Their materials
            // differ only in the texture and the final argument.
            paper.Spawn(parent, "Posters", Slum.DecalMaterial(post, Color.white, 0.12f));
            ink.Spawn(parent, "Graffiti", Slum.DecalMaterial(graf, Color.white, 0.08f));
        }

        /// <summary>
        /// Fills open cells with wreckage and small animated details, then adds smoke and embers
        /// along burnt walls. Everything under the Wreckage parent is passed to Combine at the end,
        /// so any prop that flickers, moves or carries a light is parented to Fires instead.
        /// </summary>
        static void SlumProps(Transform parent, MapData m, List<DungeonBuilder.SlumEdgeInfo> edges)
        {
            var still = new GameObject("Wreckage").transform; still.SetParent(parent, false);
            var live = new GameObject("Fires").transform; live.SetParent(parent, false);
            // Weathered, dim materials shared by all the wreckage.
            var rotWood = Lit(new Color(0.30f, 0.2f, 0.12f));
            var rotWoodDark = Lit(new Color(0.2f, 0.14f, 0.09f));
            var rotPost = Lit(new Color(0.22f, 0.2f, 0.19f), 0.35f);
            var rag = Lit(new Color(0.42f, 0.27f, 0.2f));
            var bone = Lit(new Color(0.5f, 0.46f, 0.4f));
            Lit(new Color(0.34f, 0.33f, 0.31f));
            // Garbage and Washing both index this array, and Washing reads index 2 directly, so
            // the array needs at least three entries.
            var junk = new[]
            {
                Lit(new Color(0.36f, 0.33f, 0.28f)), Lit(new Color(0.28f, 0.25f, 0.2f)),
                Lit(new Color(0.22f, 0.24f, 0.2f))
            };
            var charred = Lit(new Color(0.15f, 0.12f, 0.1f));
            var fires = new List<Vector3>(); // burning barrels placed so far, kept apart
            // reach is the distance from a cell's centre to the side a chain hangs against; the
            // chain itself sits 0.06 inside that distance.
            float reach = 1f;
            // Cells are visited row by row. This matters for the fire limit, because earlier rows
            // claim the fire spots first.
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                {
                    // Only cells whose Byte2 value is zero are dressed; every other cell is
                    // skipped.
                    if (m.Byte2(x, y) != 0) continue;
                    // r picks one band in the chain of tests below. For example, r = 150 passes
                    // the 70 and 125 tests and lands in the crate band.
                    int h = Hash(x, y, 7300);
                    int r = h % 1000;
                    Vector3 c = DungeonBuilder.CellCenter(x, y);
                    // Deterministic "randomness": a free running sign and a decision per cell.
                    // Off-centre reads better than dead centre, which looks like placement.
                    float so = ((h >> 3) & 1) == 0 ? -1 : 1;
                    // so and to come from separate hash bits and pick one of four diagonal
                    // quadrants, 0.66 from the centre on each axis. yaw takes a whole number from
                    // 0 to 359 drawn from higher bits.
                    float to = ((h >> 4) & 1) == 0 ? -1 : 1;
                    float yaw = (h >> 9) % 360;
                    Vector3 p = new Vector3(c.x + so * 0.66f, 0, c.z + to * 0.66f);

                    // A cell closed on two opposite sides and open on the other two is an
                    // alley, running north-south or east-west.
                    bool deadN = EdgeType(m, x, y, 0) is 1 or 3, deadS = EdgeType(m, x, y, 2) is 1 or 3;
                    // Edge types 1 and 3 both count as closed. Going by the variable names, the
                    // index passed to EdgeType is read as 0 north, 1 east, 2 south and 3 west.
                    bool deadE = EdgeType(m, x, y, 1) is 1 or 3, deadW = EdgeType(m, x, y, 3) is 1 or 3;
                    // Only exactly two opposite closed sides make an alley. A cell closed on three
                    // or four sides, or on two adjacent ones, matches neither test.
                    bool nsDead = deadN && deadS && !deadE && !deadW, ewDead = deadE && deadW && !deadN && !deadS;

                    // Band widths out of 1000 are rubble 70, broken barrel 55, crate 40, garbage
                    // 55, dead tree 15, fire 23, bones 42, cart 20, lamp 30, washing 50, gibbet 12
                    // and chain 38. Cells with r of 450 or more get nothing.
                    if (r < 70)
                        RubbleHeap(still, p, h, rag, bone, rotWoodDark);
                    else if (r < 125)
                        BrokenBarrel(still, p, yaw, rotWood, rotPost, rotWoodDark);
                    else if (r < 165)
                    {
                        // A plank is leaned against the crate, turned by the same yaw and rolled
                        // 14 degrees.
                        Crate(still, p, yaw, rotWoodDark);
                        Prim(PrimitiveType.Cube, still, p + new Vector3(0.38f, 0.07f, 0.1f),
                            new Vector3(0.5f, 0.05f, 0.1f), rotWood, "Plank").transform.localRotation =
                            Quaternion.Euler(0f, yaw, 14f);
                    }
                    else if (r < 220)
                    {
                        Garbage(still, p, h, junk, rotWood);
                        // Seven in ten garbage piles get a rat, placed on the side of the pile
                        // away from the cell's quadrant offset.
                        if (((h >> 7) % 10) < 7)
                            Rodent(live, p + new Vector3(-so * 0.4f, 0f, -to * 0.3f), h);
                    }
                    else if (r < 235)
                        DeadTree(still, p, 0.8f + R01(h, 11) * 0.5f, charred, h);
                    else if (r < 258 && fires.Count < 11 && NoneNear(fires, p, 7.0f))
                    {
                        // Reaching this point means r is between 235 and 257, there are fewer than
                        // 11 fires, and none lies within 7. A cell in this band that fails the
                        // count or spacing test falls through to the bone pile branch, since its r
                        // is still below 300.
                        fires.Add(p);
                        BurningBarrel(still, live, p, rotWood, rotPost);
                    }
                    else if (r < 300)
                        BonePile(still, p + new Vector3(0.1f, 0f, 0.05f), h);
                    else if (r < 320)
                        Cart(still, p, yaw, rotWoodDark, rotWood);
                    else if (r < 350)
                        BrokenLamp(still, p, h, rotWoodDark, rotPost);
                    else if (r < 400)
                    {
                        // Washing is placed at the cell centre rather than the offset point, and
                        // only in alley cells; any other cell in this band stays empty.
                        if (nsDead || ewDead) Washing(still, c, nsDead, h, junk);
                    }
                    else if (r < 412)
                        Gibbet(still, live, p, h, rotWoodDark, rotPost);
                    else if (r < 450)
                    {
                        // A chain hangs from the first closed side found.
                        for (int k = 0; k < 4; k++)
                        {
                            // Starting from a hash-chosen side and wrapping with & 3 checks all
                            // four sides once each. A cell closed on several sides therefore does
                            // not always hang its chain on the same one.
                            int o = (k + (h >> 5)) & 3;
                            int et = EdgeType(m, x, y, o);
                            if (et == 1 || et == 3)
                            {
                                // The chain's top is 2.35 up, just inside the closed side along
                                // Dir3[o], and its length runs from 0.7 to 1.18 in steps of 0.12.
                                HangingChain(still, c + Dir3[o] * (reach - 0.06f) +
                                    Vector3.up * 2.35f, 0.7f + (h % 5) * 0.12f);
                                break;
                            }
                        }
                    }
                }

            // Smoke rises above about a third of the burnt walls.
            foreach (var e in edges)
            {
                if (e.kind != Slum.Kind.Burnt) continue;
                // This uses salt 7400 plus the edge's side, while embers use 7500, so whether an
                // edge smokes and whether it glows are separate picks.
                int bh = Hash(e.hx, e.hy, 7400 + e.side);
                if (bh % 100 >= 34) continue;
                // The emitter sits over the middle of the edge, 0.5 above the wall top.
                Vector3 ems = e.alongX
                    ? new Vector3((e.a0 + e.a1) * 0.5f, e.height + 0.5f, e.fix)
                    : new Vector3(e.fix, e.height + 0.5f, (e.a0 + e.a1) * 0.5f);
                Smoke(live, ems, 2.2f, 5f, new Color(0.1f, 0.095f, 0.09f), 2.2f, 9f);
            }
            // Embers glow beside some of the burnt walls.
            foreach (var e in edges)
            {
                if (e.kind != Slum.Kind.Burnt) continue;
                int bh = Hash(e.hx, e.hy, 7500 + e.side);
                if (bh % 100 >= 28) continue;
                // Embers hashes the edge again to choose which face gets the light.
                Embers(live, e);
            }
            // Combine runs once, after all the still geometry exists; the Fires parent is left as
            // placed.
            Combine(still);
        }

        // A small rat, animated by the Rat component.
        static void Rodent(Transform parent, Vector3 p, int hs)
        {
            // Each rat creates its own two materials rather than sharing them.
            var matRat = Lit(new Color(0.2f, 0.17f, 0.14f));
            var pale = Lit(new Color(0.42f, 0.3f, 0.28f));
            // The root takes world position p after parenting, and the parts are laid out relative
            // to it with the head toward local +Z.
            var rat = new GameObject("Rat").transform;
            rat.SetParent(parent, false);
            rat.position = p;
            Prim(PrimitiveType.Sphere, rat, new Vector3(0f, 0.05f, 0f),
                new Vector3(0.1f, 0.08f, 0.22f), matRat, "Body");
            Prim(PrimitiveType.Sphere, rat, new Vector3(0f, 0.055f, 0.13f),
                new Vector3(0.065f, 0.055f, 0.09f), matRat, "Head");
            Prim(PrimitiveType.Sphere, rat, new Vector3(0f, 0.05f, 0.185f),
                new Vector3(0.02f, 0.02f, 0.03f), pale, "Nose");
            // Rotating 90 degrees about X lays the cylinder along local Z, so the tail trails
            // behind the body at -0.2.
            Prim(PrimitiveType.Cylinder, rat, new Vector3(0f, 0.035f, -0.2f),
                new Vector3(0.012f, 0.1f, 0.012f), pale, "Tail").transform.localRotation =
                Quaternion.Euler(90f, 0f, 0f);
            // Init receives the spawn point and this cell's hash.
            rat.gameObject.AddComponent<Rat>().Init(p, hs);
        }

        // -- props -----------------------------------------------------------------------

        // A flickering orange light just off a burnt wall, on a side picked by hash.
        static void Embers(Transform parent, DungeonBuilder.SlumEdgeInfo e)
        {
            // The lowest bit of this hash picks which face of the wall gets the light.
            int h = Hash(e.hx, e.hy, e.side + 91);
            Vector3 toward = e.alongX ? new Vector3(0, 0, (h & 1) == 0 ? 1 : -1)
                : new Vector3((h & 1) == 0 ? 1 : -1, 0, 0);
            Vector3 wall = e.alongX
                ? new Vector3((e.a0 + e.a1) * 0.5f, 0.7f, e.fix)
                : new Vector3(e.fix, 0.7f, (e.a0 + e.a1) * 0.5f);
            var go = new GameObject("Embers");
            go.transform.SetParent(parent, false);
            // Moving 0.8 along toward places the light in front of the chosen face, 0.7 up at the
            // edge's midpoint, rather than inside the wall.
            go.transform.position = wall + toward * 0.8f;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.range = 5.5f;
            light.intensity = 0.9f;
            light.color = new Color(1f, 0.36f, 0.12f);
            // Flicker is given the light it drives, and NearOnly sits on the same object.
            go.AddComponent<Flicker>().light = light;
            go.AddComponent<NearOnly>();
        }

        // Ash drifting down around the camera: a box of slow billboard flakes that follows
        // it, simulated in world space so the flakes stay behind as it moves.
        static void AshFall(Transform parent)
        {
            var cam = Camera.main;
            // Camera.main is null when no enabled camera is tagged MainCamera, and in that case no
            // ash is made.
            if (cam == null) return;
            var go = new GameObject("Ash");
            go.transform.SetParent(parent, false);
            go.AddComponent<SkyFollow>().target = cam.transform;
            var ps = go.AddComponent<ParticleSystem>();
            // A freshly added ParticleSystem may already be playing. Stopping and clearing it
            // first means the settings below are in place before the single Play at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.loop = true; main.playOnAwake = true;
            main.maxParticles = 170;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(7f, 12f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.02f, 0.15f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.03f, 0.075f);
            // Each flake's start colour is picked between a translucent grey and a more opaque
            // orange.
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.6f, 0.57f, 0.54f, 0.6f), new Color(1f, 0.5f, 0.18f, 0.85f));
            var em = ps.emission;
            // Steady state is roughly rate times lifetime: 15 per second living 7 to 12 seconds
            // gives 105 to 180 flakes, so the cap of 170 can trim the top end.
            em.rateOverTime = 15f;
            var sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Box;
            // The box is 16 by 16 across and 5 tall, raised 2, so it spans from 0.5 below to 4.5
            // above the Ash object's origin.
            sh.scale = new Vector3(16f, 5f, 16f);
            sh.position = new Vector3(0f, 2f, 0f);
            var vel = ps.velocityOverLifetime;
            // World-space velocity pushes every flake toward +X by 0.15 to 0.5 and down by 0.12 to
            // 0.45, with a small Z drift either way.
            vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World;
            vel.x = new ParticleSystem.MinMaxCurve(0.15f, 0.5f);
            vel.y = new ParticleSystem.MinMaxCurve(-0.45f, -0.12f);
            vel.z = new ParticleSystem.MinMaxCurve(-0.2f, 0.2f);
            var pr = go.GetComponent<ParticleSystemRenderer>();
            // Each call creates a new material that carries the smoke texture.
            pr.sharedMaterial = new Material(Shader.Find("Sprites/Default"))
                { mainTexture = Slum.SmokeTexture() };
            pr.renderMode = ParticleSystemRenderMode.Billboard;
            ps.Play();
        }

        // True when no point in the list lies within dist of p.
        static bool NoneNear(List<Vector3> pts, Vector3 p, float dist)
        {
            // Comparing squared distances avoids a square root: with dist 7, any point nearer than
            // 49 squared units rejects p. An empty list returns true.
            foreach (var q in pts)
                if ((q - p).sqrMagnitude < dist * dist) return false;
            return true;
        }

        // A heap of tumbled lumps with two beams thrown across it.
        static void RubbleHeap(Transform parent, Vector3 p, int hs, Material brick, Material plaster,
            Material wood)
        {
            // hs modulo 5 gives between 5 and 9 lumps.
            int n = 5 + hs % 5;
            for (int k = 0; k < n; k++)
            {
                // The angle covers a full turn in radians, and the radius reaches up to 0.4 around
                // p.
                float a = R01(hs, 3 + k) * 6.28f, rad = R01(hs, 5 + k) * 0.4f;
                float sz = 0.14f + R01(hs, 7 + k) * 0.3f;
                // Lumps 0, 3 and 6 take the plaster material and the rest take brick. SlumProps
                // passes rag, bone and the dark rotten wood as brick, plaster and wood.
                Material m = (k % 3 == 0) ? plaster : brick;
                // Lift is sz * 0.35 + 0.14 - rad * 0.2, so lumps near the middle sit higher and
                // the heap forms a mound: 0.14 extra at the centre, 0.06 at radius 0.4.
                Prim(PrimitiveType.Cube, parent,
                    p + new Vector3(Mathf.Cos(a) * rad, sz * 0.35f + (0.14f - rad * 0.2f), Mathf.Sin(a) * rad),
                    new Vector3(sz * (1f + R01(hs, 9 + k)), sz * 0.7f, sz * (0.8f + R01(hs, 11 + k) * 0.8f)),
                    m, "Rubble").transform.localRotation = Quaternion.Euler(
                    R01(hs, 13 + k) * 40f - 20f, R01(hs, 15 + k) * 180f, R01(hs, 17 + k) * 40f - 20f);
            }
            // Each of the two beams sits within 0.25 of p on both axes, 0.3 up, is 0.7 to 1.2
            // long, and is pitched, turned and rolled by hash.
            for (int k = 0; k < 2; k++)
                Prim(PrimitiveType.Cube, parent,
                    p + new Vector3(R01(hs, 19 + k) * 0.5f - 0.25f, 0.3f, R01(hs, 21 + k) * 0.5f - 0.25f),
                    new Vector3(0.07f, 0.05f, 0.7f + R01(hs, 23 + k) * 0.5f), wood, "Beam")
                    .transform.localRotation = Quaternion.Euler(R01(hs, 25 + k) * 40f - 10f,
                    R01(hs, 27 + k) * 180f, R01(hs, 29 + k) * 24f - 12f);
        }

        // Toppled and staved in: a tipped-over barrel, its lid lying flat beside it and
        // three loose staves on the ground.
        static void BrokenBarrel(Transform parent, Vector3 p, float yaw, Material wood, Material iron,
            Material rotten)
        {
            // yaw is a whole number from 0 to 359, so the pitch runs from 78 to 107 degrees. For
            // example, yaw 100 gives 78 + 10 = 88, a barrel nearly on its side.
            Prim(PrimitiveType.Cylinder, parent, p + new Vector3(0, 0.22f, 0), new Vector3(0.52f, 0.3f, 0.52f),
                wood, "Barrel").transform.localRotation = Quaternion.Euler(78f + yaw % 30f, yaw, 0f);
            // The lid sits 0.3 out on both axes and uses the darker material.
            Prim(PrimitiveType.Cylinder, parent, p + new Vector3(0.3f, 0.015f, 0.3f),
                new Vector3(0.5f, 0.012f, 0.5f), rotten, "Lid"); // laid flat on the ground
            // The staves lie at x -0.35, -0.25 and -0.15, 0.3 behind p, each turned 23 degrees
            // further than the last.
            for (int k = 0; k < 3; k++) // loose staves
                Prim(PrimitiveType.Cube, parent, p + new Vector3(-0.35f + k * 0.1f, 0.03f, -0.3f),
                    new Vector3(0.05f, 0.025f, 0.5f), wood, "Stave").transform.localRotation =
                    Quaternion.Euler(0f, yaw + k * 23f, 0f);
        }

        // Garbage pile: lumps of dark rubbish and one plank.
        static void Garbage(Transform parent, Vector3 p, int hs, Material[] rag, Material wood)
        {
            // Four to six lumps alternate between sphere and cube, and the material cycles through
            // the array with a modulo, so any array with at least one entry works.
            for (int k = 0; k < 4 + hs % 3; k++)
            {
                float a = R01(hs, 3 + k * 2) * 6.28f, rad = R01(hs, 4 + k * 2) * 0.35f;
                float sz = 0.16f + R01(hs, 6 + k) * 0.22f;
                // Each lump is raised by 0.4 of its size, slightly more than half of its
                // 0.7-scaled height, and gets a random turn and a roll of up to 15 degrees.
                Prim(k % 2 == 0 ? PrimitiveType.Sphere : PrimitiveType.Cube, parent,
                    p + new Vector3(Mathf.Cos(a) * rad, sz * 0.4f, Mathf.Sin(a) * rad),
                    new Vector3(sz * 1.3f, sz * 0.7f, sz), rag[k % rag.Length], "Rubbish")
                    .transform.localRotation = Quaternion.Euler(0f, R01(hs, 8 + k) * 180f,
                    R01(hs, 10 + k) * 30f - 15f);
            }
            // A single plank is laid over the pile at 0.2 height.
            Prim(PrimitiveType.Cube, parent, p + new Vector3(0.1f, 0.2f, -0.1f),
                new Vector3(0.07f, 0.04f, 0.8f), wood, "Plank").transform.localRotation =
                Quaternion.Euler(12f, R01(hs, 12) * 180f, 8f);
        }

        // Leafless tree: a leaning trunk and five bent branches in the charred material,
        // scaled by s so a field of them varies in height.
        static void DeadTree(Transform parent, Vector3 p, float s, Material bark, int hs)
        {
            // Unity's cylinder is two units tall at scale one, so a y scale of 1.15s centred at
            // 1.1s spans about -0.05s to 2.25s. The trunk leans up to 6 degrees on two axes.
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 1.1f * s,
                new Vector3(0.2f * s, 1.15f * s, 0.2f * s), bark, "Trunk")
                .transform.localRotation = Quaternion.Euler(R01(hs, 3) * 12f - 6f, 0f, R01(hs, 5) * 12f - 6f);
            for (int k = 0; k < 5; k++)
            {
                float a = R01(hs, 7 + k) * 360f;
                // Branch heights climb from 1.3s to 2.42s in steps of 0.28s.
                float yy = 1.3f + k * 0.28f;
                // 0.0174 converts degrees to radians approximately. The offset along (sin a, cos
                // a) matches the yaw a in the rotation, so each branch is pushed 0.3s out on the
                // bearing it leans toward.
                Prim(PrimitiveType.Cylinder, parent, p + new Vector3(
                    Mathf.Sin(a * 0.0174f) * 0.3f * s, yy * s, Mathf.Cos(a * 0.0174f) * 0.3f * s),
                    new Vector3(0.05f * s, 0.5f * s, 0.05f * s), bark, "Branch")
                    .transform.localRotation = Quaternion.Euler(50f, a, 0f);
            }
        }

        // The lit variant: a barrel with a flame, a flickering light and smoke.
        static void BurningBarrel(Transform still, Transform live, Vector3 p, Material wood, Material iron)
        {
            // The barrel body goes under still, to be combined; the flame, light and smoke go
            // under live.
            Barrel(still, p, wood, iron);
            var flame = new Material(Shader.Find("Sprites/Default"))
                { mainTexture = FlameTexture() };
            // Each fire creates its own flame material. The quad is 0.62 by 0.85 and centred 0.95
            // above the barrel's base point.
            var f = Prim(PrimitiveType.Quad, live, p + Vector3.up * 0.95f,
                new Vector3(0.62f, 0.85f, 1f), flame, "Flame");
            // The flame always faces the camera.
            f.AddComponent<Billboard>();
            // The light is a child of the flame quad, so it turns with the billboard and sits 0.3
            // back along the quad's local Z.
            var l = new GameObject("FireLight").AddComponent<Light>();
            l.transform.SetParent(f.transform, false);
            l.transform.localPosition = new Vector3(0f, 0.1f, -0.3f);
            l.type = LightType.Point;
            l.range = 8.5f;
            l.intensity = 1.5f;
            l.color = new Color(1f, 0.55f, 0.22f);
            // Flicker sits on the flame but drives the child light, while NearOnly sits on the
            // light's own object.
            f.AddComponent<Flicker>().light = l;
            l.gameObject.AddComponent<NearOnly>();
            // Smoke rising from the fire.
            Smoke(live, p + Vector3.up * 1.1f, 0.5f, 7f, new Color(0.16f, 0.15f, 0.14f), 0.9f, 4f);
        }

        // A leaning lamp post with its broken lantern hanging askew.
        static void BrokenLamp(Transform parent, Vector3 p, int hs, Material post, Material iron)
        {
            // The post spans 0 to 2.2 in height (cylinder height 2 times 1.1) and leans 9 to 17
            // degrees about Z.
            Prim(PrimitiveType.Cylinder, parent, p + new Vector3(0.1f, 1.1f, 0f),
                new Vector3(0.09f, 1.1f, 0.09f), post, "Lamp post").transform.localRotation =
                Quaternion.Euler(0f, 0f, 9f + R01(hs, 3) * 8f);
            // The lantern sits 2 up and 0.45 out on +X, rolled 30 degrees.
            Prim(PrimitiveType.Cube, parent, p + new Vector3(0.45f, 2f, 0f),
                new Vector3(0.26f, 0.06f, 0.26f), iron, "Broken lantern").transform.localRotation =
                Quaternion.Euler(0f, 0f, 30f);
        }

        // Washing strung along an alley: a cord overhead with three rags hanging from it.
        static void Washing(Transform parent, Vector3 c, bool alleyX, int hs, Material[] rag)
        {
            // along is the axis the rags are strung on, and it matches the cord's long axis chosen
            // from the same flag.
            Vector3 along = alleyX ? Vector3.forward : Vector3.right;
            // The cord is a 2-unit bar 2.35 up across the cell centre, drawn in rag[2].
            Prim(PrimitiveType.Cube, parent, c + Vector3.up * 2.35f,
                alleyX ? new Vector3(0.015f, 0.015f, 2f) : new Vector3(2f, 0.015f, 0.015f), rag[2], "Cord");
            for (int k = 0; k < 3; k++)
            {
                // Each rag hangs between 0.55 and 0.85 tall.
                float drop = 0.55f + R01(hs, 7 + k) * 0.3f;
                // The rags sit at -0.55, 0 and +0.55 along the cord, each jittered by up to 0.1.
                // They are centred 2.05 up, so a full 0.85 drop reaches from about 1.63 to 2.48
                // and overlaps the cord at 2.35.
                Prim(PrimitiveType.Cube, parent,
                    c + Vector3.up * 2.05f + along * (-0.55f + k * 0.55f + (R01(hs, 3 + k) - 0.5f) * 0.2f),
                    alleyX ? new Vector3(0.012f, drop, 0.34f) : new Vector3(0.34f, drop, 0.012f),
                    rag[k % rag.Length], "Rag").transform.localRotation =
                    Quaternion.Euler(R01(hs, 11 + k) * 14f - 7f, 0f, R01(hs, 13 + k) * 10f - 5f);
            }
        }

        // A gibbet: a post with an arm and a brace, and a cage hanging from the arm with a
        // body inside.
        static void Gibbet(Transform still, Transform live, Vector3 p, int hs, Material wood, Material iron)
        {
            // The post is centred at 1.5 with a y scale of 1.5, so it stands from the ground up to
            // 3.
            Prim(PrimitiveType.Cylinder, still, p + Vector3.up * 1.5f, new Vector3(0.14f, 1.5f, 0.14f),
                wood, "Gibbet post");
            // The arm spans x -0.05 to 0.95 at height 2.95, near the post's top. The brace below
            // it is rolled 40 degrees between post and arm.
            Prim(PrimitiveType.Cube, still, p + new Vector3(0.45f, 2.95f, 0f), new Vector3(1f, 0.1f, 0.1f),
                wood, "Gibbet arm");
            Prim(PrimitiveType.Cube, still, p + new Vector3(0.2f, 2.7f, 0f), new Vector3(0.7f, 0.07f, 0.07f),
                wood, "Brace").transform.localRotation = Quaternion.Euler(0f, 0f, 40f);
            // The cage centre hangs 0.85 out under the arm at height 2. The chain, centred 0.55
            // above that with height 0.9, runs from 2.1 to 3.0 and so meets the arm at 2.95.
            Vector3 cage = p + new Vector3(0.85f, 2f, 0f);
            // The chain runs from the arm down to the top of the cage.
            Prim(PrimitiveType.Cylinder, still, cage + Vector3.up * 0.55f,
                new Vector3(0.02f, 0.45f, 0.02f), iron, "Chain");
            for (int k = 0; k < 8; k++) // bars around the sides, bands top, middle and bottom
            {
                // Eight bars sit at 45-degree steps on a 0.26 radius, each spanning 0.46 above and
                // below the cage centre.
                float a = k / 8f * 6.2832f;
                Prim(PrimitiveType.Cylinder, still, cage + new Vector3(Mathf.Cos(a) * 0.26f,
                    0f, Mathf.Sin(a) * 0.26f), new Vector3(0.025f, 0.46f, 0.025f), iron, "Bar");
            }
            // Three bands at -0.3, 0 and +0.3, each 0.56 across, ring the 0.52-wide circle of
            // bars.
            for (int k = -1; k <= 1; k++)
                Prim(PrimitiveType.Cylinder, still, cage + Vector3.up * (k * 0.3f),
                    new Vector3(0.56f, 0.012f, 0.56f), iron, "Band");
            // Each gibbet creates its own bone and dark materials.
            var bone = Lit(new Color(0.8f, 0.77f, 0.66f));
            var dark = Lit(new Color(0.18f, 0.15f, 0.12f));
            Prim(PrimitiveType.Sphere, still, cage + new Vector3(0f, 0.2f, 0f),
                new Vector3(0.15f, 0.17f, 0.16f), bone, "Skull");
            Prim(PrimitiveType.Capsule, still, cage + new Vector3(0f, -0.05f, 0f),
                new Vector3(0.16f, 0.2f, 0.1f), dark, "Body");
            // k takes only -1 and +1, mirroring one arm and one leg to each side of the body.
            for (int k = -1; k <= 1; k += 2)
            {
                Prim(PrimitiveType.Capsule, still, cage + new Vector3(k * 0.12f, -0.02f, 0f),
                    new Vector3(0.04f, 0.16f, 0.04f), bone, "Arm").transform.localRotation =
                    Quaternion.Euler(0f, 0f, k * 18f);
                Prim(PrimitiveType.Capsule, still, cage + new Vector3(k * 0.06f, -0.3f, 0f),
                    new Vector3(0.045f, 0.17f, 0.045f), bone, "Leg").transform.localRotation =
                    Quaternion.Euler(0f, 0f, k * 6f);
            }
        }
    }
}
