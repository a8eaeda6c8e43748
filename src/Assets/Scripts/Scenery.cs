/*
 * Builds villagers out of Unity primitive shapes. A role and an integer seed pick the colours, the
 * robed or legged body and the role props, and the finished limb joints go to a Folk component.
 * Materials come from Lit, which caches them by quantized colour and gloss so figures with
 * matching colours share one material. Prim makes each collider-less piece under a joint
 * transform. Panic and Calm prune destroyed entries from the shared allFolk list before telling
 * villagers to flee or return, and FleeRoute plans up to five map-grid steps away from the party.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// Hand-authored dressing meshes built from primitives, with no art dependencies.
    /// </summary>
    public static partial class Scenery
    {
        /// <summary>
        /// Paper-doll people, built from primitives. Colours per figure give crowds
        /// variety without art assets, and the roles below give the village its
        /// culture: merchants, a priest, guards, thieves, and spirits.
        /// </summary>
        public static GameObject Person(Transform parent, Vector3 pos, float yaw,
            int seed, Role role)
        {
            // The root is named after the role, e.g. "Person Guard", so each figure's role shows
            // in the hierarchy.
            var p = new GameObject("Person " + role);
            p.transform.SetParent(parent, false);
            p.transform.localPosition = pos;
            p.transform.localRotation = Quaternion.Euler(0, yaw, 0);
            // Size varies with the seed: seed % 7 runs 0..6, giving scales 0.94 to 1.09; seed 10
            // gives 3, so 0.94 + 0.075 = 1.015.
            p.transform.localScale = Vector3.one * (0.94f + (seed % 7) * 0.025f);
            // Spirits, thieves, priests and guards wear a fixed uniform colour; citizens and
            // merchants draw from the Cloth palette by seed.
            Color cloth = role == Role.Spirit ? new Color(0.7f, 0.85f, 1f)
                : role == Role.Thief ? new Color(0.18f, 0.18f, 0.22f)
                : role == Role.Priest ? new Color(0.40f, 0.12f, 0.50f)
                : role == Role.Guard ? new Color(0.35f, 0.15f, 0.12f)
                : Cloth[seed % Cloth.Length];
            // Skin uses seed / 3 and hair uses seed / 5, so they vary apart from cloth; seed 14
            // picks cloth 14 % Cloth.Length, skin 4 % Skin.Length and hair 2 % Hair.Length.
            Color skin = Skin[(seed / 3) % Skin.Length];
            // Spirits get Glow materials for cloth and skin, while every other role uses the
            // shared Lit palette.
            var cm = role == Role.Spirit ? Glow(cloth) : Lit(cloth, 0.1f);
            var sm = role == Role.Spirit ? Glow(skin * 0.9f + new Color(0.1f, 0.15f, 0.2f)) : Lit(skin, 0.2f);
            var hm = Lit(Hair[(seed / 5) % Hair.Length], 0.1f);
            var leg = Lit(role == Role.Guard ? new Color(0.22f, 0.22f, 0.28f)
                : new Color(0.30f, 0.22f, 0.16f), 0.1f);
            var boot = Lit(new Color(0.22f, 0.14f, 0.09f), 0.15f);
            var metal = Lit(new Color(0.65f, 0.67f, 0.72f), 0.5f);
            var wood = Lit(new Color(0.4f, 0.27f, 0.15f), 0.1f);

            // Every body part hangs under this "Body" child, so the root keeps the placement, yaw
            // and scale while Folk gets the body transform to animate.
            var body = new GameObject("Body").transform;
            body.SetParent(p.transform, false);
            // Priests and spirits are always robed, citizens when seed % 3 == 0 and merchants when
            // the seed is even; seed 6 gives a robed figure in either of those roles.
            bool robed = role == Role.Priest || role == Role.Spirit
                || (role == Role.Citizen && seed % 3 == 0)
                || (role == Role.Merchant && seed % 2 == 0);
            // The leg joints stay null for robed figures, and Folk.Init receives those nulls.
            Transform lL = null, lR = null;
            if (robed)
            {
                // Robes replace the legs: one skirt reads as a garment.
                Prim(PrimitiveType.Cylinder, body, new Vector3(0, 0.38f, 0),
                    new Vector3(0.62f, 0.38f, 0.50f), cm, "Robe skirt");
                Prim(PrimitiveType.Cylinder, body, new Vector3(0, 0.03f, 0),
                    new Vector3(0.64f, 0.03f, 0.52f), Lit(cloth * 0.6f, 0.1f), "Hem");
                Prim(PrimitiveType.Capsule, body, new Vector3(0, 1.0f, 0),
                    new Vector3(0.44f, 0.36f, 0.30f), cm, "Robe chest");
                // s takes only -1 and +1, mirroring each piece to the left and right side by its
                // sign.
                for (int s = -1; s <= 1; s += 2)
                    Prim(PrimitiveType.Cube, body, new Vector3(0.10f * s, 0.0f, 0.24f),
                        new Vector3(0.11f, 0.05f, 0.18f), boot, "Shoe");
            }
            else
            {
                for (int s = -1; s <= 1; s += 2)
                {
                    // Each leg gets its own pivot at hip height 0.8 with the capsule and boot hung
                    // below, so rotating this transform swings the whole leg about the hip.
                    var scl = new GameObject(s < 0 ? "LegL" : "LegR").transform;
                    scl.SetParent(body, false);
                    scl.localPosition = new Vector3(0.10f * s, 0.8f, 0);
                    Prim(PrimitiveType.Capsule, scl, new Vector3(0, -0.36f, 0),
                        new Vector3(0.16f, 0.37f, 0.16f), leg, "Leg");
                    Prim(PrimitiveType.Cube, scl, new Vector3(0, -0.74f, 0.04f),
                        new Vector3(0.14f, 0.10f, 0.26f), boot, "Boot");
                    if (s < 0) lL = scl; else lR = scl;
                }
                Prim(PrimitiveType.Capsule, body, new Vector3(0, 1.08f, 0),
                    new Vector3(0.42f, 0.34f, 0.27f), cm, "Torso");
                Prim(PrimitiveType.Cylinder, body, new Vector3(0, 0.84f, 0),
                    new Vector3(0.40f, 0.03f, 0.28f), boot, "Belt");
                Prim(PrimitiveType.Cube, body, new Vector3(0, 0.84f, 0.15f),
                    new Vector3(0.07f, 0.06f, 0.02f), Lit(new Color(0.8f, 0.7f, 0.3f), 0.6f), "Buckle");
            }
            // Shoulders and neck are shared by both body styles, built after either branch.
            Prim(PrimitiveType.Sphere, body, new Vector3(0, 1.30f, 0),
                new Vector3(0.52f, 0.20f, 0.30f), cm, "Shoulders");
            Prim(PrimitiveType.Cylinder, body, new Vector3(0, 1.43f, 0),
                new Vector3(0.10f, 0.05f, 0.10f), sm, "Neck");

            Transform aL = null, aR = null;
            for (int s = -1; s <= 1; s += 2)
            {
                var arm = new GameObject(s < 0 ? "ArmL" : "ArmR").transform;
                arm.SetParent(body, false);
                // The arm pivots at the shoulder, 1.30 up, with the hand 0.43 below, so rotating
                // the joint swings the hand.
                arm.localPosition = new Vector3(0.27f * s, 1.30f, 0);
                Prim(PrimitiveType.Capsule, arm, new Vector3(0, -0.20f, 0),
                    new Vector3(0.10f, 0.20f, 0.10f), cm, "Arm");
                Prim(PrimitiveType.Sphere, arm, new Vector3(0, -0.43f, 0),
                    Vector3.one * 0.09f, sm, "Hand");
                // A 6 degree splay about z tilts the left arm by -6 and the right by +6, holding
                // both hands slightly away from the body.
                arm.localRotation = Quaternion.Euler(0, 0, 6 * s);
                if (s < 0) aL = arm; else aR = arm;
            }

            // The head is its own transform at 1.62, so the face and any headgear parented to it
            // move together.
            var head = new GameObject("Head").transform;
            head.SetParent(body, false);
            head.localPosition = new Vector3(0, 1.62f, 0);
            Prim(PrimitiveType.Sphere, head, Vector3.zero,
                new Vector3(0.25f, 0.28f, 0.26f), sm, "Head");
            Prim(PrimitiveType.Sphere, head, new Vector3(0, -0.03f, 0.125f),
                new Vector3(0.05f, 0.06f, 0.06f), Lit(skin * 0.93f, 0.1f), "Nose");
            // The eye materials come from Lit, so every figure reuses the same white and black
            // instances.
            var whiteMat = Lit(new Color(0.95f, 0.95f, 0.92f), 0.1f);
            var pupilMat = Lit(Color.black, 0.1f);
            for (int s = -1; s <= 1; s += 2)
            {
                Prim(PrimitiveType.Sphere, head, new Vector3(0.055f * s, 0.03f, 0.105f),
                    new Vector3(0.05f, 0.04f, 0.03f), whiteMat, "Eye");
                Prim(PrimitiveType.Sphere, head, new Vector3(0.055f * s, 0.03f, 0.122f),
                    new Vector3(0.022f, 0.022f, 0.012f), pupilMat, "Pupil");
                Prim(PrimitiveType.Cube, head, new Vector3(0.058f * s, 0.075f, 0.11f),
                    new Vector3(0.065f, 0.012f, 0.010f), hm, "Brow");
            }
            Prim(PrimitiveType.Cube, head, new Vector3(0, -0.07f, 0.115f),
                new Vector3(0.06f, 0.012f, 0.010f), Lit(skin * 0.6f, 0.1f), "Mouth");

            // Role attire: headgear, tools and livery that read at a glance.
            switch (role)
            {
                // Guard weapons hang on the arm joints so they follow the arms; aL and aR are
                // always set, because both arms are built for every role.
                case Role.Guard:
                    Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.07f, -0.005f),
                        new Vector3(0.29f, 0.20f, 0.30f), metal, "Helmet");
                    Prim(PrimitiveType.Cube, head, new Vector3(0, 0.0f, 0.14f),
                        new Vector3(0.025f, 0.14f, 0.015f), metal, "Nasal");
                    // Prim places the rim at the head origin, and the chained assignment then
                    // lifts it 0.04 to sit on the helmet.
                    Prim(PrimitiveType.Cylinder, head, new Vector3(0, 0, 0),
                        new Vector3(0.30f, 0.015f, 0.31f), metal, "Rim").transform
                        .localPosition = new Vector3(0, 0.04f, 0);
                    Prim(PrimitiveType.Capsule, head, new Vector3(0, 0.22f, -0.04f),
                        new Vector3(0.04f, 0.10f, 0.04f), Lit(new Color(0.75f, 0.1f, 0.1f), 0.1f), "Plume");
                    Prim(PrimitiveType.Cylinder, aR, new Vector3(0.05f, -0.2f, 0.06f),
                        new Vector3(0.035f, 1.2f, 0.035f), wood, "Spear");
                    Prim(PrimitiveType.Cube, aR, new Vector3(0.05f, 1.0f, 0.06f),
                        new Vector3(0.07f, 0.26f, 0.030f), metal, "Spearhead");
                    // The shield is a flat cylinder turned 90 degrees about x so its face points
                    // forward instead of up.
                    Prim(PrimitiveType.Cylinder, aL, new Vector3(-0.10f, -0.2f, 0.10f),
                        new Vector3(0.36f, 0.02f, 0.36f), Lit(new Color(0.6f, 0.12f, 0.1f), 0.1f), "Shield").transform
                        .localRotation = Quaternion.Euler(90, 0, 0);
                    Prim(PrimitiveType.Sphere, aL, new Vector3(-0.10f, -0.2f, 0.13f),
                        Vector3.one * 0.08f, Lit(new Color(0.85f, 0.7f, 0.25f), 0.5f), "Boss");
                    Prim(PrimitiveType.Cube, body, new Vector3(0, 1.0f, 0.145f),
                        new Vector3(0.20f, 0.30f, 0.020f), Lit(new Color(0.75f, 0.65f, 0.2f), 0.1f), "Tabard");
                    break;
                case Role.Spirit:
                    Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.03f, -0.03f),
                        new Vector3(0.34f, 0.34f, 0.34f), cm, "Hood");
                    // This adds to the position set at the top, so spirits hover 0.30 above the
                    // given point.
                    p.transform.localPosition += Vector3.up * 0.30f;
                    // A cold light at chest height sells the ghost.
                    var lg = new GameObject("SpiritLight").AddComponent<Light>();
                    lg.transform.SetParent(body, false);
                    lg.transform.localPosition = new Vector3(0, 1.2f, 0.3f);
                    lg.type = LightType.Point; lg.range = 4f;
                    lg.intensity = 0.7f;
                    lg.color = new Color(0.5f, 0.7f, 1f);
                    break;
                case Role.Priest:
                    Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.03f, -0.03f),
                        new Vector3(0.34f, 0.34f, 0.34f), cm, "Hood");
                    Prim(PrimitiveType.Cylinder, aR, new Vector3(0.05f, 0.1f, 0.05f),
                        new Vector3(0.035f, 0.95f, 0.035f), wood, "Staff");
                    // The orb's Sprites/Default material is created here and not taken from the
                    // Lit cache, so each priest gets a separate instance.
                    Prim(PrimitiveType.Sphere, aR, new Vector3(0.05f, 1.08f, 0.05f),
                        Vector3.one * 0.12f, new Material(Shader.Find("Sprites/Default"))
                        { color = new Color(0.7f, 0.5f, 1f) }, "Orb");
                    Prim(PrimitiveType.Cube, body, new Vector3(0, 1.0f, 0.15f),
                        new Vector3(0.09f, 0.40f, 0.020f), Lit(new Color(0.9f, 0.8f, 0.3f), 0.5f), "Stole");
                    break;
                case Role.Thief:
                    Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.03f, -0.03f),
                        new Vector3(0.33f, 0.31f, 0.33f), cm, "Hood");
                    Prim(PrimitiveType.Cube, head, new Vector3(0, -0.06f, 0.11f),
                        new Vector3(0.20f, 0.08f, 0.030f), cm, "Mask");
                    Prim(PrimitiveType.Cube, aR, new Vector3(0, -0.52f, 0.08f),
                        new Vector3(0.030f, 0.22f, 0.015f), metal, "Dagger");
                    Prim(PrimitiveType.Sphere, body, new Vector3(-0.24f, 0.8f, -0.1f),
                        new Vector3(0.14f, 0.12f, 0.10f), Lit(new Color(0.7f, 0.6f, 0.2f), 0.1f), "Purse");
                    break;
                case Role.Merchant:
                    // Market traders: a brimmed cap or a broad turban.
                    if (seed % 2 == 0)
                    {
                        Prim(PrimitiveType.Cylinder, head, new Vector3(0, 0.12f, 0),
                            new Vector3(0.40f, 0.015f, 0.40f), cm, "Brim");
                        Prim(PrimitiveType.Cylinder, head, new Vector3(0, 0.20f, 0),
                            new Vector3(0.24f, 0.08f, 0.24f), cm, "Hat");
                    }
                    else
                    {
                        Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.10f, 0),
                            new Vector3(0.30f, 0.20f, 0.30f),
                            Lit(new Color(0.85f, 0.8f, 0.65f), 0.1f), "Turban");
                    }
                    // Apron over the front, and a purse at the waist.
                    Prim(PrimitiveType.Cube, body, new Vector3(0, 0.62f, 0.16f),
                        new Vector3(0.30f, 0.50f, 0.020f), Lit(new Color(0.9f, 0.88f, 0.8f), 0.1f), "Apron");
                    Prim(PrimitiveType.Sphere, body, new Vector3(0.22f, 0.8f, 0.14f),
                        new Vector3(0.12f, 0.10f, 0.10f), Lit(new Color(0.8f, 0.65f, 0.2f), 0.6f), "Purse");
                    break;
                default: // commoners, the everywhere folk
                    // Commoner headwear comes from seed % 4: 0 is a straw hat, 1 hair and beard, 2
                    // long hair, 3 a cap. Seed 12 gives a robed citizen with a straw hat.
                    int hat = seed % 4;
                    if (hat == 0)
                    {
                        Prim(PrimitiveType.Cylinder, head, new Vector3(0, 0.10f, 0),
                            new Vector3(0.42f, 0.015f, 0.42f), Lit(new Color(0.8f, 0.7f, 0.4f), 0.1f), "Straw brim");
                        Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.14f, 0),
                            new Vector3(0.22f, 0.12f, 0.22f), Lit(new Color(0.8f, 0.7f, 0.4f), 0.1f), "Straw hat");
                    }
                    else if (hat == 1)
                    {
                        Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.07f, -0.01f),
                            new Vector3(0.28f, 0.20f, 0.29f), hm, "Hair");
                        Prim(PrimitiveType.Sphere, head, new Vector3(0, -0.12f, 0.06f),
                            new Vector3(0.18f, 0.16f, 0.14f), hm, "Beard");
                    }
                    else if (hat == 2)
                    {
                        Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.05f, -0.02f),
                            new Vector3(0.29f, 0.26f, 0.30f), hm, "Hair");
                        Prim(PrimitiveType.Capsule, head, new Vector3(0, -0.15f, -0.10f),
                            new Vector3(0.20f, 0.18f, 0.10f), hm, "Long hair");
                    }
                    else
                    {
                        Prim(PrimitiveType.Sphere, head, new Vector3(0, 0.06f, -0.01f),
                            new Vector3(0.27f, 0.20f, 0.28f), cm, "Cap");
                    }
                    // The carried item uses the same seed % 4 as the headwear, so bearded
                    // commoners always carry a sack, capped ones a basket and the rest nothing.
                    if (seed % 4 == 1)
                        Prim(PrimitiveType.Sphere, body, new Vector3(0.28f, 0.72f, 0.05f),
                            new Vector3(0.30f, 0.22f, 0.26f),
                            Lit(new Color(0.72f, 0.64f, 0.45f), 0.1f), "Sack");
                    else if (seed % 4 == 3)
                        Prim(PrimitiveType.Cylinder, aR, new Vector3(0, -0.5f, 0.12f),
                            new Vector3(0.26f, 0.10f, 0.26f), Lit(new Color(0.6f, 0.45f, 0.25f), 0.1f), "Basket");
                    break;
            }

            // Folk is added last so Init receives every joint built above, and the role is set
            // before Init runs.
            var folk = p.AddComponent<Folk>();
            folk.role = role;
            folk.Init(body, head, aL, aR, lL, lR, seed);
            return p;
        }

        /// <summary>Dialogue for the market: what each role has to say.</summary>
        private static string[] PhrasesFor(Role r)
        {
            // Each call allocates a new array, so a caller may keep or change the returned lines
            // without affecting other callers.
            switch (r)
            {
                case Role.Merchant: return new[] {
                    "Fresh goods, fresh goods!", "The finest wares in Dilmun!",
                    "Step right up, strangers!", "A bargain for you, friend.",
                    "Coin buys more here than anywhere."};
                case Role.Guard: return new[] {
                    "Move along.", "Keep the peace, outlander.",
                    "No drawn blades in the streets.", "Papers, if you please."};
                case Role.Priest: return new[] {
                    "May the gods watch over you.", "Irkalla sees all.",
                    "Mind your soul, traveler."};
                case Role.Thief: return new[] {
                    "Psst... looking for something?", "Nice purse you have there.",
                    "Keep walking, friend."};
                case Role.Spirit: return new[] {"Beware...", "The dead remember."};
                default: return new[] {
                    "Mind the cutpurses.", "Strange folk, these outlanders.",
                    "The dragons are hungry again...", "Keep your head down.",
                    "Is it market day already?"};
            }
        }

        /// <summary>
        /// Alarm: every villager within 'radius' of the given point flees from it.
        /// </summary>
        public static void Panic(Vector3 from, float radius = 40f)
        {
            // Unity reports destroyed objects as equal to null, so pruning first keeps the loop
            // from calling Flee on a destroyed villager.
            allFolk.RemoveAll(f => f == null);
            foreach (var f in allFolk)
            {
                // Squared distances skip the square root; with the default 40 the test is against
                // 1600, and a villager at exactly the radius is skipped.
                if ((f.transform.position - from).sqrMagnitude >= radius * radius) continue;
                f.Flee(from);
            }
        }

        /// <summary>Reverse panic: every villager returns.</summary>
        public static void Calm()
        {
            // The same pruning as Panic, so Return only reaches live villagers.
            allFolk.RemoveAll(f => f == null);
            foreach (var f in allFolk) f.Return();
        }

        /// <summary>
        /// Escape route away from the party: up to five steps through open edges,
        /// each to the neighbouring cell farthest from the party, with a little
        /// randomness in the choice and never stepping straight back.
        /// </summary>
        private static List<Vector3> FleeRoute(Vector3 from, Vector3 party)
        {
            var route = new List<Vector3>();
            // With no map the route is empty, which a caller gets from every other dead end too.
            if (Map == null) return route;
            // World positions map to grid cells by dividing by the cell size and rounding; rows
            // are counted along negative z, so the row uses -z.
            int fc = Mathf.RoundToInt(from.x / DungeonBuilder.Cell);
            int fr = Mathf.RoundToInt(-from.z / DungeonBuilder.Cell);
            int tc = Mathf.RoundToInt(party.x / DungeonBuilder.Cell);
            int tr = Mathf.RoundToInt(-party.z / DungeonBuilder.Cell);
            // dx and dz are column and row offsets for direction d, the same d passed to EdgeType:
            // 0 is row -1, 1 column +1, 2 row +1, 3 column -1.
            int[] dx = { 0, 1, 0, -1 };
            int[] dz = { -1, 0, 1, 0 };
            // px and pz hold the previous cell; starting at -999 means no real cell matches it on
            // the first step.
            int px = -999, pz = -999;
            for (int step = 0; step < 5; step++)
            {
                // best stays -1 until an open neighbour is found; the very low bestD lets the
                // first candidate always win.
                int best = -1; float bestD = -1e9f;
                for (int d = 0; d < 4; d++)
                {
                    if (EdgeType(Map, fc, fr, d) != EdgeTypes.Open) continue;
                    int nc = fc + dx[d], nr = fr + dz[d];
                    if (nc < 0 || nr < 0 || nc >= Map.width || nr >= Map.height) continue;
                    if (nc == px && nr == pz) continue;
                    // This is the squared grid distance from the party plus up to 1.5 of noise, so
                    // neighbours whose distances differ by 1 (say 8 and 9) can swap, while a gap
                    // above 1.5 never does.
                    float dist = (nc - tc) * (nc - tc) + (nr - tr) * (nr - tr) + Random.value * 1.5f;
                    if (dist > bestD) { bestD = dist; best = d; }
                }
                // A cell with no open, in-bounds neighbour except the one just left ends the route
                // early, so it may hold fewer than five points.
                if (best < 0) break;
                // Only the immediately previous cell is barred, so a route can still return to a
                // cell visited two or more steps earlier.
                px = fc; pz = fr;
                fc += dx[best]; fr += dz[best];
                // Each waypoint is jittered up to 0.3 on x and z around the cell centre, so
                // fleeing villagers don't line up exactly.
                route.Add(DungeonBuilder.CellCenter(fc, fr)
                    + new Vector3(Random.Range(-0.3f, 0.3f), 0, Random.Range(-0.3f, 0.3f)));
            }
            return route;
        }

        // ---- deterministic hashing (stable, no Random.State dependence) ----

        private static int Hash(int x, int y, int salt)
        {
            // unchecked lets the large multiplications wrap around instead of throwing if the
            // project compiles with overflow checking.
            unchecked
            {
                // Coordinates and salt are multiplied by large constants and XORed, then mixed
                // with shifts and a multiply, so the same inputs give the same value every run,
                // independent of UnityEngine.Random.
                int h = x * 73856093 ^ y * 19349663 ^ salt * 83492791;
                h = (h ^ (h >> 13)) * 1274126177;
                h ^= h >> 16;
                // Clearing the sign bit makes the result non-negative, so the % 1000 in Rand01
                // never yields a negative value.
                return h & 0x7fffffff;
            }
        }

        /// <summary>
        /// Results fall in 0.000 to 0.999 in steps of 0.001.
        /// </summary>
        private static float Rand01(int x, int y, int salt) =>
            (Hash(x, y, salt) % 1000) / 1000f;

        /// <summary>
        /// Shared material for a lit solid colour, cached by colour and gloss so
        /// props of the same colour share one material.
        /// </summary>
        public static Material Lit(Color c, float gloss = 0.1f)
        {
            // Grim drabbing happens before the key is built, so the cache stores the drabbed
            // colour under its own key.
            if (Grim) c = Drab(c);
            // The key packs red, green and blue quantized to 0..255 and gloss times 100. Colour
            // (0.4, 0.27, 0.15) with gloss 0.1 gives 102, 69, 38 and 10. Alpha is not in the key,
            // so colours differing only in alpha share one material.
            long key = ((long)Mathf.RoundToInt(c.r * 255f) << 40)
                     | ((long)Mathf.RoundToInt(c.g * 255f) << 32)
                     | ((long)Mathf.RoundToInt(c.b * 255f) << 24)
                     | ((long)Mathf.RoundToInt(gloss * 100f) << 8);
            // A cached entry that has since been destroyed compares as null, so it is rebuilt and
            // replaced.
            if (litCache.TryGetValue(key, out var m) && m != null) return m;
            var mat = LitUnique(c, gloss);
            litCache[key] = mat;
            return mat;
        }

        /// <summary>A material this caller owns outright. Shared palette materials
        /// ('Lit') are for surfaces nothing ever changes.</summary>
        public static Material LitUnique(Color c, float gloss = 0.1f)
        {
            // The shader is looked up once and kept in litShader, falling back to Legacy Diffuse
            // when Standard is not found.
            if (litShader == null)
                litShader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            var m = new Material(litShader) { color = c };
            // Gloss is only set when the shader has _Glossiness, which the Standard shader does
            // and Legacy Diffuse does not.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", gloss);
            return m;
        }

        /// <summary>
        /// Static-batches everything built under 'parent'. If batching fails, a
        /// warning is logged and the pieces stay as they are.
        /// </summary>
        public static void Combine(Transform parent)
        {
            // Any exception from batching is caught and logged with the parent's name, so scene
            // building carries on with unbatched pieces.
            try { StaticBatchingUtility.Combine(parent.gameObject); }
            catch (System.Exception e)
            { Debug.LogWarning("Static batching skipped for " + parent.name + ": " + e.Message); }
        }

        // Simple primitive prop without a collider.
        // 'name' just labels the instance in the hierarchy.
        private static GameObject Prim(PrimitiveType t, Transform parent,
            Vector3 pos, Vector3 scale, Material mat, string name = null)
        {
            // CreatePrimitive always adds a collider; Object.Destroy removes it at the end of the
            // frame, not at once.
            var o = GameObject.CreatePrimitive(t);
            Object.Destroy(o.GetComponent<Collider>());
            if (name != null) o.name = name;
            o.transform.SetParent(parent, false);
            o.transform.localPosition = pos;
            o.transform.localScale = scale;
            // sharedMaterial assigns the given material without copying it, so cached Lit
            // materials stay shared across all pieces.
            o.GetComponent<Renderer>().sharedMaterial = mat;
            return o;
        }
    }
}
