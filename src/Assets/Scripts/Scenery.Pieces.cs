/*
 * Builds the scenery object for one special place on a map cell out of Unity primitives, lit
 * materials and labels. Piece turns the cell's edges into a facing, places and turns a new root,
 * and then hands that root to the builder for the place's kind: Stall, Chest, Sight, DoorSign, or
 * the shared person and bone helpers. Sight and RoleFor both read lower-cased label and
 * description text and take the first keyword group that matches, so the order of their checks
 * settles any overlap. Each builder places its parts in the root's local space, so the root must
 * be placed and turned before they run.
 */
using System;
using UnityEngine;
namespace DragonWars
{
    public static partial class Scenery
    {
        /// The piece standing for a place of kind 1-6 (door, shop, trouble, someone,
        /// treasure, sight) on its cell, backed onto a door for a door, else onto a
        /// wall where the cell has one. Only a labelled piece shows its name; anchor is
        /// the point over it that its hotspot and marker use.
        public static GameObject Piece(Transform parent, MapData m, int x, int y, int kind, int sub, string label, string said, int seed, out Vector3 anchor, bool labelled)
        {
            // The root is parented with worldPositionStays false, so the local position and
            // rotation set below are taken relative to the parent.
            Transform f = new GameObject("Piece " + label).transform; f.SetParent(parent, false);
            // A face of -1 means no backing edge has been found yet; both loops stop as soon as
            // face is set.
            int face = -1;
            // A door (kind 1) first runs pass 0, which accepts only an edge of type 2, and falls
            // back to pass 1 if none is found; every other kind starts at pass 1, which accepts
            // type 1 or 3.
            for (int pass = kind == 1 ? 0 : 1; pass < 2 && face < 0; pass++)
                for (int k = 0; k < 4 && face < 0; k++)
                {
                    // Directions are tried from seed & 3 upward, wrapping round, so the seed
                    // decides which edge wins when several qualify; seed 6 tries 2, 3, 0, 1. The
                    // mask keeps d in 0-3 even for a negative seed.
                    int d = (k + seed) & 3, e = EdgeType(m, x, y, d);
                    // The conditional binds more loosely than ||, so pass 1 tests (e == 1 || e ==
                    // 3) as one condition.
                    if (pass == 0 ? e == 2 : e == 1 || e == 3) face = d;
                }
            bool wall = face >= 0;
            f.localPosition = DungeonBuilder.CellCenter(x, y);
            // With no backing edge the piece still turns by a seed-chosen quarter, (seed & 3)
            // times 90 degrees, so unbacked pieces do not all face one way.
            f.localRotation = Quaternion.Euler(0f, (wall ? face : seed & 3) * 90f, 0f);
            // An empty name makes DoorSign and Stall draw no label.
            string name = labelled ? label : "";
            // top is the anchor's height above the cell; a sight keeps 1.5, and every other case
            // sets a height just over what it builds.
            float top = 1.5f;
            switch (kind)
            {
                case 1: DoorSign(f, seed, name, wall); top = 2.3f; break;
                case 2: Stall(f, seed, sub, name); top = 1.8f; break;
                case 4:
                    // The role is read from both the label and what the person says, so a word in
                    // either one can make them a guard, priest and so on.
                    Person(f, new Vector3(0f, 0f, 0.6f), 180f, seed, RoleFor(label + " " + said));
                    if (labelled) Label(f, new Vector3(0f, 2.3f, 0.6f), label, new Color(0.95f, 0.95f, 0.85f), 0.9f, 8f, 14, false, true);
                    top = 1.7f; break;
                case 5:
                    // Sub 9 marks a spent treasure, which gets an iron lock instead of a gold one.
                    Chest(f, seed, sub == 9);
                    if (labelled) Label(f, new Vector3(0f, 1.2f, 0.6f), label, new Color(1f, 0.85f, 0.4f), 0.8f, 8f, 14, false, true);
                    top = 0.6f; break;
                // Sub 1 turns the sight into a freestanding notice sign; labelled decides whether
                // its name plate appears.
                case 6: Sight(f, seed, label, said, labelled, sub == 1); break;
                // Kind 3 and any kind outside 1-6 land here and get a bone pile.
                default: BonePile(f, new Vector3(0f, 0f, 0.5f), seed); top = 0.4f; break;
            }
            // The anchor is converted to world space half a unit forward of the cell centre, so it
            // already includes the position and turn set above.
            anchor = f.TransformPoint(new Vector3(0f, top, 0.5f));
            return f.gameObject;
        }
        // A trader's counter under a striped awning on two posts, the keeper behind
        // it (a priest keeps a healer's), barrels at an inn, the name over it all.
        static void Stall(Transform r, int seed, int sub, string name)
        {
            Material wood = Lit(new Color(0.42f, 0.28f, 0.16f), 0.1f);
            Color[] awn = { new Color(0.7f, 0.15f, 0.12f), new Color(0.15f, 0.35f, 0.6f), new Color(0.2f, 0.5f, 0.25f), new Color(0.8f, 0.6f, 0.15f) };
            // The seed picks one of the four awning colours; seed 6 gives index 2, the green.
            // Shader.Find returns null when a shader is not available, which is why the legacy
            // diffuse shader is the fallback.
            Material cloth = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse")) { mainTexture = StripeTexture(awn[seed % awn.Length]) };
            Prim(PrimitiveType.Cube, r, new Vector3(0, 0.45f, 0.4f), new Vector3(1.4f, 0.9f, 0.35f), wood, "Counter");
            for (int s = -1; s <= 1; s += 2)
                Prim(PrimitiveType.Cylinder, r, new Vector3(0.68f * s, 1.1f, 0.3f), new Vector3(0.07f, 1.1f, 0.07f), wood, "Post");
            // The awning is tilted 12 degrees about its width, and it sits 2.2 up, above the tops
            // of the posts.
            Prim(PrimitiveType.Cube, r, new Vector3(0, 2.2f, 0.55f), new Vector3(1.6f, 0.04f, 0.9f), cloth, "Awning").transform.localRotation = Quaternion.Euler(-12f, 0, 0);
            // Sub 1 puts a priest behind the counter and any other sub a merchant; sub 2 also sets
            // a barrel at each side.
            Person(r, new Vector3(0, 0, 0.78f), 180f, seed, sub == 1 ? Role.Priest : Role.Merchant);
            if (sub == 2)
                for (int s = -1; s <= 1; s += 2) Barrel(r, new Vector3(0.75f * s, 0, 0.75f), wood, Lit(new Color(0.22f, 0.22f, 0.25f), 0.4f));
            // Only a named stall gets a floating label.
            if (name.Length > 0)
                Label(r, new Vector3(0, 2.75f, 0.5f), name, new Color(1f, 0.9f, 0.55f), 1.2f, 10f, 14, false, true);
        }
        // A banded chest; an unopened treasure's lock glints gold.
        static void Chest(Transform r, int seed, bool spent)
        {
            Material wood = Lit(new Color(0.40f, 0.25f, 0.13f), 0.1f);
            Material iron = Lit(new Color(0.22f, 0.22f, 0.25f), 0.4f);
            Transform c = new GameObject("Chest").transform; c.SetParent(r, false);
            // The chest sits 0.6 forward and is yawed by seed % 21 - 10 degrees, which is -10 to
            // 10 for a non-negative seed; seed 25 gives 4 - 10 = -6 degrees.
            c.localPosition = new Vector3(0f, 0f, 0.6f); c.localRotation = Quaternion.Euler(0f, seed % 21 - 10f, 0f);
            Prim(PrimitiveType.Cube, c, new Vector3(0, 0.22f, 0), new Vector3(0.8f, 0.44f, 0.5f), wood, "Box");
            // A cylinder turned 90 degrees about z lies along the chest's width, which makes the
            // rounded lid.
            Prim(PrimitiveType.Cylinder, c, new Vector3(0, 0.44f, 0), new Vector3(0.5f, 0.4f, 0.5f), wood, "Lid").transform.localRotation = Quaternion.Euler(0, 0, 90);
            for (int s = -1; s <= 1; s += 2)
                Prim(PrimitiveType.Cube, c, new Vector3(0.26f * s, 0.35f, 0), new Vector3(0.06f, 0.7f, 0.54f), iron, "Band");
            // The lock sits at z -0.26, just proud of the box's front face at -0.25.
            Prim(PrimitiveType.Cube, c, new Vector3(0, 0.4f, -0.26f), new Vector3(0.1f, 0.12f, 0.03f), spent ? iron : Lit(new Color(0.85f, 0.68f, 0.22f), 0.6f), "Lock");
        }
        /// <summary>
        /// Builds the model for a sight under its own child root. plate adds a floating name over
        /// the model, and notice replaces the whole model with a freestanding sign.
        /// </summary>
        static void Sight(Transform f, int seed, string label, string said, bool plate = true, bool notice = false)
        {
            Transform r = new GameObject("Sight " + label).transform; r.SetParent(f, false);
            // A notice returns here, before any material is made, and it shows text only when
            // plate is set.
            if (notice) { DoorSign(r, seed, plate ? label : "", false); return; }
            // Keywords match anywhere in the label plus the description, and the branches are
            // tried in order, so text such as "statue by the well" builds a statue and never a
            // well.
            string name = (label + " " + said).ToLowerInvariant();
            Material stone = Lit(new Color(0.40f, 0.39f, 0.37f), 0.1f);
            Material dark = Lit(new Color(0.24f, 0.24f, 0.25f), 0.1f);
            Lit(new Color(0.35f, 0.45f, 0.3f), 0.1f);
            Material water = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse"))
            { mainTexture = ProceduralArt.Water(new Color(0.06f,0.25f,0.40f), new Color(0.6f,0.85f,0.95f), 7) };
            // Glossiness is set only when the chosen shader has that property, since the fallback
            // shader may not. The texture then tiles 1.5 times across the pool.
            if (water.HasProperty("_Glossiness")) water.SetFloat("_Glossiness", 0.9f);
            water.mainTextureScale = new Vector2(1.5f, 1.5f);

            if (name.Contains("statue") || name.Contains("image") || name.Contains("idol") || name.Contains("pedestal") || name.Contains("totem"))
            {
                // A dwarf is scaled to 0.8 of the height and 1.35 times the width; the torso
                // centre drops from 1.62 to about 1.30, and its width grows from 0.56 to about
                // 0.76.
                bool dwarf = name.Contains("dwarf");
                // Any of the beast words adds a pair of horns, tilted outward by 28 degrees on
                // each side.
                bool beast = name.Contains("beast") || name.Contains("enkidu") || name.Contains("horn");
                Material carved = Lit(new Color(0.44f, 0.45f, 0.43f), 0.15f);
                Material filled = Lit(new Color(0.30f, 0.30f, 0.30f), 0.1f);
                float k = dwarf ? 0.8f : 1f, w = dwarf ? 1.35f : 1f;
                Prim(PrimitiveType.Cube, r, new Vector3(0, 0.3f, 0.6f), new Vector3(0.95f, 0.6f, 0.95f), filled, "Plinth");
                Prim(PrimitiveType.Cube, r, new Vector3(0, 0.65f, 0.6f), new Vector3(0.8f, 0.1f, 0.8f), carved, "Plinth cap");
                for (int i = -1; i <= 1; i += 2)
                    Prim(PrimitiveType.Capsule, r, new Vector3(0.14f * i * w, 1f * k + 0.1f, 0.6f), new Vector3(0.2f * w, 0.42f * k, 0.2f), carved, "Leg");
                Prim(PrimitiveType.Capsule, r, new Vector3(0, 1.62f * k, 0.6f), new Vector3(0.56f * w, 0.5f * k, 0.34f), carved, "Torso");
                Prim(PrimitiveType.Cube, r, new Vector3(0, 1.38f * k, 0.6f), new Vector3(0.5f * w, 0.08f, 0.3f), filled, "Belt");
                for (int i = -1; i <= 1; i += 2)
                {
                    GameObject arm = Prim(PrimitiveType.Capsule, r, new Vector3(0.38f * i * w, 1.55f * k, 0.66f), new Vector3(0.14f, 0.32f * k, 0.14f), carved, "Arm");
                    // Each arm is pitched 25 degrees and rolled 12 degrees, mirrored by i, so the
                    // pair splay out evenly.
                    arm.transform.localRotation = Quaternion.Euler(-25f, 0, 12f * i);
                }
                Prim(PrimitiveType.Sphere, r, new Vector3(0, 2.18f * k, 0.6f), new Vector3(0.3f, 0.34f, 0.3f), carved, "Head");
                if (dwarf)
                {
                    // The beard and helm follow the height scale k but not the width scale w.
                    Prim(PrimitiveType.Sphere, r, new Vector3(0, 1.92f * k, 0.7f), new Vector3(0.28f, 0.42f, 0.22f), carved, "Beard");
                    Prim(PrimitiveType.Sphere, r, new Vector3(0, 2.30f * k, 0.6f), new Vector3(0.34f, 0.2f, 0.34f), filled, "Helm");
                }
                if (beast) for (int i = -1; i <= 1; i += 2)
                {
                    var horn = Prim(PrimitiveType.Capsule, r, new Vector3(0.15f * i, 2.45f * k, 0.6f), new Vector3(0.06f, 0.22f, 0.06f), carved, "Horn");
                    horn.transform.localRotation = Quaternion.Euler(0, 0, -28f * i);
                }
                // Eyes sit at z 0.74, at the front of the head sphere, whose radius of 0.15
                // reaches to 0.75. Text containing "no eyes" leaves them off.
                if (!name.Contains("no eyes")) for (int i = -1; i <= 1; i += 2)
                    Prim(PrimitiveType.Sphere, r, new Vector3(0.07f * i, 2.20f * k, 0.74f), new Vector3(0.05f, 0.04f, 0.03f), Lit(new Color(0.1f,0.1f,0.1f), 0.1f), "Eye");
            }
            else if (name.Contains("pond") || name.Contains("pool") || name.Contains("well") || name.Contains("fountain"))
            {
                // A stone brink around a disc of water, with a roof, rope and bucket over a well or fountain.
                Prim(PrimitiveType.Cylinder, r, new Vector3(0, 0.09f, 0.55f), new Vector3(1.45f, 0.09f, 1.45f), stone, "Basin");
                // A basin cylinder of height scale 0.09 is 0.18 tall, so the water at 0.20 lies
                // just over its rim.
                var pool = Prim(PrimitiveType.Quad, r, new Vector3(0, 0.20f, 0.55f), new Vector3(1.25f, 1.25f, 1f), water, "Water");
                // A quad faces along its own -z, so turning it 90 degrees about x lays it flat,
                // facing up.
                pool.transform.localRotation = Quaternion.Euler(90f, 0, 0);
                // The scroller is given the same material instance that the quad renders with, so
                // any change it makes shows on this water.
                pool.AddComponent<DungeonBuilder.WaterScroll>().mat = water;
                // The sound uses r.position in world space, which is correct only because Piece
                // places and turns the root before it calls Sight.
                PlaceHum.Add(r, r.position + new Vector3(0f, 0.30f, 0f), "trickle", 0.26f, 1.5f, 8f);
                // Only a fountain or well gets the posts, roof, rope and bucket; a pond or pool is
                // just the basin, the water and the ring of stones.
                if (name.Contains("fountain") || name.Contains("well"))
                {
                    for (int i = -1; i <= 1; i += 2) Prim(PrimitiveType.Cylinder, r, new Vector3(0.5f * i, 0.9f, 0.55f), new Vector3(0.09f, 0.7f, 0.09f), Lit(new Color(0.4f,0.27f,0.15f), 0.1f), "Post");
                    Prim(PrimitiveType.Cube, r, new Vector3(0, 1.75f, 0.55f), new Vector3(1.3f, 0.06f, 0.9f), Lit(new Color(0.55f,0.25f,0.18f), 0.1f), "Roof");
                    Prim(PrimitiveType.Cylinder, r, new Vector3(0, 1.45f, 0.55f), new Vector3(0.02f, 0.3f, 0.02f), dark, "Rope");
                    Prim(PrimitiveType.Cylinder, r, new Vector3(0, 1.10f, 0.55f), new Vector3(0.2f, 0.12f, 0.2f), Lit(new Color(0.42f,0.28f,0.16f), 0.1f), "Bucket");
                }
                for (int i = 0; i < 9; i++)
                {
                    // Nine stones ring the basin 0.72 from its centre, one every 40 degrees; stone
                    // 2 sits at 80 degrees.
                    float a = i / 9f * Mathf.PI * 2f;
                    Prim(PrimitiveType.Sphere, r, new Vector3(Mathf.Cos(a) * 0.72f, 0.16f, 0.55f + Mathf.Sin(a) * 0.72f), new Vector3(0.3f, 0.24f, 0.3f), stone, "Stone");
                }
            }
            else if (name.Contains("altar") || name.Contains("shrine"))
            {
                Prim(PrimitiveType.Cube, r, new Vector3(0, 0.45f, 0.6f), new Vector3(1.2f, 0.9f, 0.55f), stone, "Altar");
                Prim(PrimitiveType.Cube, r, new Vector3(0, 0.95f, 0.6f), new Vector3(1.35f, 0.1f, 0.7f), dark, "Slab");
                // Both candles share a single flame material.
                var flameMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = FlameTexture() };
                for (int i = -1; i <= 1; i += 2)
                {
                    Prim(PrimitiveType.Cylinder, r, new Vector3(0.45f * i, 1.15f, 0.6f), new Vector3(0.07f, 0.15f, 0.07f), Lit(new Color(0.95f,0.92f,0.8f), 0.1f), "Candle");
                    // Each flame is a quad that faces the camera. It has its own point light as a
                    // child, and Flicker is handed that light to vary.
                    var fl = Prim(PrimitiveType.Quad, r, new Vector3(0.45f * i, 1.42f, 0.6f), new Vector3(0.14f, 0.2f, 1f), flameMat, "Flame");
                    fl.AddComponent<Billboard>();
                    var l = new GameObject("CandleLight").AddComponent<Light>(); l.transform.SetParent(fl.transform, false);
                    l.type = LightType.Point; l.range = 4f; l.intensity = 0.6f; l.color = new Color(1f, 0.7f, 0.4f);
                    fl.AddComponent<Flicker>().light = l;
                }
            }
            else if (name.Contains("grave") || name.Contains("tomb") || name.Contains("coffin") || name.Contains("sarcoph"))
            {
                Prim(PrimitiveType.Cube, r, new Vector3(0, 0.3f, 0.6f), new Vector3(0.8f, 0.6f, 1.5f), stone, "Sarcophagus");
                Prim(PrimitiveType.Cube, r, new Vector3(0, 0.66f, 0.6f), new Vector3(0.9f, 0.14f, 1.6f), dark, "Lid");
                // Two unnamed bars cross on the lid, one running 0.5 along its length and one 0.4
                // across it.
                Prim(PrimitiveType.Cube, r, new Vector3(0, 0.78f, 0.9f), new Vector3(0.08f, 0.1f, 0.5f), stone, null);
                Prim(PrimitiveType.Cube, r, new Vector3(0, 0.78f, 0.85f), new Vector3(0.4f, 0.1f, 0.08f), stone, null);
            }
            else if (name.Contains("corpse") || name.Contains("skeleton"))
            {
                Material bone = Lit(new Color(0.9f, 0.88f, 0.78f), 0.1f);
                Prim(PrimitiveType.Sphere, r, new Vector3(-0.3f, 0.12f, 0.6f), new Vector3(0.24f, 0.22f, 0.26f), bone, "Skull");
                // The ribs step 0.04 along x and z and each turns 20 degrees further, from 0 to
                // 60, while the 90-degree roll lays them flat.
                for (int i = 0; i < 4; i++)
                    Prim(PrimitiveType.Capsule, r, new Vector3(0.05f + i * 0.04f, 0.06f, 0.5f + i * 0.04f), new Vector3(0.04f, 0.25f, 0.04f), bone, "Rib")
                        .transform.localRotation = Quaternion.Euler(0, 20 * i, 90);
                for (int i = -1; i <= 1; i += 2)
                    Prim(PrimitiveType.Capsule, r, new Vector3(0.5f, 0.05f, 0.45f + i * 0.2f), new Vector3(0.06f, 0.4f, 0.06f), bone, "Bone")
                        .transform.localRotation = Quaternion.Euler(0, 15 * i, 90);
            }
            else if (name.Contains("throne"))
            {
                Material gold = Lit(new Color(0.8f, 0.65f, 0.2f), 0.6f);
                Prim(PrimitiveType.Cube, r, new Vector3(0, 0.4f, 0.6f), new Vector3(0.8f, 0.8f, 0.7f), dark, "Seat");
                Prim(PrimitiveType.Cube, r, new Vector3(0, 1.3f, 0.35f), new Vector3(0.8f, 1.6f, 0.15f), dark, "Back");
                Prim(PrimitiveType.Cube, r, new Vector3(0, 2.15f, 0.35f), new Vector3(0.9f, 0.14f, 0.2f), gold, "Crest");
            }
            else if (name.Contains("mirror"))
            {
                Prim(PrimitiveType.Cube, r, new Vector3(0, 1.1f, 0.3f), new Vector3(1f, 1.8f, 0.08f), Lit(new Color(0.6f,0.5f,0.2f), 0.6f), "Frame");
                Prim(PrimitiveType.Cube, r, new Vector3(0, 1.1f, 0.34f), new Vector3(0.84f, 1.64f, 0.02f), Lit(new Color(0.75f,0.85f,0.95f), 1f), "Glass");
            }
            else if (name.Contains("pit"))
            {
                // A near-black disc stands for the pit's depth, and eight stones ring it, one
                // every 45 degrees.
                Prim(PrimitiveType.Cylinder, r, new Vector3(0, 0.02f, 0.55f), new Vector3(1.3f, 0.02f, 1.3f), Lit(new Color(0.02f,0.02f,0.03f), 0.1f), "Pit");
                for (int i = 0; i < 8; i++)
                {
                    float a = i / 8f * Mathf.PI * 2f;
                    Prim(PrimitiveType.Sphere, r, new Vector3(Mathf.Cos(a) * 0.72f, 0.12f, 0.55f + Mathf.Sin(a) * 0.72f), new Vector3(0.3f, 0.24f, 0.3f), stone, "Stone");
                }
            }
            else if (name.Contains("cave"))
            {
                // A mouth in a low hillside rather than a block of the same stone.
                Material soil = Lit(new Color(0.32f, 0.3f, 0.28f), 0.1f);
                Prim(PrimitiveType.Sphere, r, new Vector3(0, 0.9f, 0.65f), new Vector3(2.2f, 1.9f, 1.4f), soil, "Hillside");
                // The mouth is a flattened near-black sphere at the front of the hillside, set
                // between two soil jambs.
                Prim(PrimitiveType.Sphere, r, new Vector3(0, 0.70f, 0f), new Vector3(1f, 1.3f, 0.2f), Lit(new Color(0.01f,0.01f,0.02f), 0.1f), "Mouth");
                for (int i = -1; i <= 1; i += 2)
                    Prim(PrimitiveType.Sphere, r, new Vector3(0.62f * i, 0.5f, 0.12f), new Vector3(0.6f, 1f, 0.5f), soil, "Jamb");
            }
            else
            {
                // Text that matches none of the keyword groups gets a tilted standing stone with a
                // glowing rune.
                Prim(PrimitiveType.Cube, r, new Vector3(0, 1.1f, 0.6f), new Vector3(0.55f, 2.2f, 0.4f), stone, "Standing stone").transform.localRotation = Quaternion.Euler(0f, 8f, 3f);
                Prim(PrimitiveType.Cube, r, new Vector3(0, 0.1f, 0.6f), new Vector3(0.9f, 0.2f, 0.7f), dark, "Base");
                Material rune = new Material(Shader.Find("Sprites/Default")) { color = new Color(0.5f, 0.8f, 1f, 0.8f) };
                Prim(PrimitiveType.Quad, r, new Vector3(0, 1.4f, 0.39f), new Vector3(0.18f, 0.5f, 1f), rune, "Rune").AddComponent<Billboard>();
            }
            // The name plate floats at 2.7 over the model whichever branch built it, a notice
            // excepted.
            if (plate)
                Label(r, new Vector3(0, 2.7f, 0.5f), label, new Color(0.85f, 0.8f, 1f), 0.7f, 5f, 12, false, true);
        }
        static void DoorSign(Transform f, int seed, string label, bool wall)
        {
            Transform r = new GameObject("DoorSign").transform; r.SetParent(f, false);
            Material wood = Lit(new Color(0.34f, 0.22f, 0.12f), 0.1f);
            Material iron = Lit(new Color(0.22f, 0.22f, 0.25f), 0.4f);
            // The glow colour, and below it the lantern light's range, intensity and colour, all
            // depend on Grim; when Grim is set the light is more orange, shorter-reaching and
            // dimmer.
            Material glow = new Material(Shader.Find("Sprites/Default"))
            { color = Grim ? new Color(0.95f, 0.5f, 0.22f, 1f) : new Color(1f, 0.82f, 0.45f, 1f) };
            if (wall)
            {
                // On a wall the name hangs under an iron bracket beside a lit lantern.
                Prim(PrimitiveType.Cube, r, new Vector3(0, 2.75f, 0.35f), new Vector3(0.05f, 0.05f, 0.7f), iron, "Bracket");
                Label(r, new Vector3(0, 2.4f, 0.55f), label, new Color(1f, 0.9f, 0.55f), 1.2f, 10f, 14, false, false);
                var lantern = Prim(PrimitiveType.Sphere, r, new Vector3(0.9f, 2.2f, 0.12f), new Vector3(0.22f, 0.3f, 0.22f), glow, "Lantern");
                var l = new GameObject("DoorLight").AddComponent<Light>(); l.transform.SetParent(lantern.transform, false);
                l.type = LightType.Point; l.range = Grim ? 4.2f : 5f; l.intensity = Grim ? 0.6f : 0.8f;
                l.color = Grim ? new Color(1f, 0.5f, 0.25f) : new Color(1f, 0.78f, 0.45f);
                lantern.AddComponent<Flicker>().light = l;
                // Returning here keeps a wall sign from also getting a signpost.
                return;
            }
            // Elsewhere a wooden signpost, with the name floating above it when there is one.
            Prim(PrimitiveType.Cylinder, r, new Vector3(0.6f, 1.1f, 0.2f), new Vector3(0.1f, 1.1f, 0.1f), wood, "Signpost");
            Prim(PrimitiveType.Cube, r, new Vector3(0.6f, 1.9f, 0.2f), new Vector3(0.22f, 0.12f, 0.12f), wood, null);
            if (!string.IsNullOrEmpty(label))
                Label(r, new Vector3(0.6f, 2.2f + LabelHeight(label, 1.1f, 14) * 0.5f + 0.06f, 0.2f), label, new Color(1f, 0.9f, 0.55f), 1.1f, 10f, 14, false, true);
        }
        static Material Glow(Color c)
        {
            // The Standard shader uses _EmissionColor only when the _EMISSION keyword is on, so
            // both steps are needed. The emission is 0.55 of the base colour.
            var m = LitUnique(c, 0.3f);
            m.EnableKeyword("_EMISSION");
            m.SetColor("_EmissionColor", c * 0.55f);
            return m;
        }
        /// <summary>
        /// Returns the role for the first keyword group found in the text, with null treated as
        /// empty. Order decides ties, so "ghost guard" becomes a Spirit and "shrine guard" a Guard,
        /// and text that matches no group, empty text included, gives a Peasant.
        /// </summary>
        public static Role RoleFor(string text)
        {
            string n = (text ?? "").ToLowerInvariant();
            if (n.Contains("spirit") || n.Contains("fairy") || n.Contains("ghost") || n.Contains("wraith") || n.Contains("specter") || n.Contains("phantom")) return Role.Spirit;
            if (n.Contains("guard") || n.Contains("soldier") || n.Contains("militia") || n.Contains("official") || n.Contains("captain") || n.Contains("officer")) return Role.Guard;
            if (n.Contains("priest") || n.Contains("shrine") || n.Contains("cultist") || n.Contains("wizard") || n.Contains("mage") || n.Contains("monk") || n.Contains("pilgrim") || n.Contains("healer") || n.Contains("nun") || n.Contains("sorcer")) return Role.Priest;
            if (n.Contains("thief") || n.Contains("rogue") || n.Contains("beggar") || n.Contains("urchin") || n.Contains("pickpocket")) return Role.Thief;
            if (n.Contains("merchant") || n.Contains("vendor") || n.Contains("trader") || n.Contains("shopkeeper") || n.Contains("barkeep") || n.Contains("innkeeper") || n.Contains("bartender")) return Role.Merchant;
            return Role.Peasant;
        }
    }
}
