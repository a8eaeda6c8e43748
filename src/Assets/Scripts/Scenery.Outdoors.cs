/*
 * Builds the outdoor dressing for a map under a given root: a camera-following sky with a sun
 * light, a ring of low hills, scattered props, bridge railings and a forest treeline. SkyAndSun
 * either hands an authored sky program to SkyDirector or SkySpin, or paints its own gradient
 * sphere with clouds and a Horizon ring. Props, BridgeProps and Treeline walk every map cell and
 * pick cells, corners and variants from Hash of the cell coordinates, so one map always gets the
 * same layout. Each builds its pieces from the small shape helpers and passes its group to
 * Combine. The cone mesh and cloud texture are built once and cached in static fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars
{
    public static partial class Scenery
    {
        static void HangingLantern(Transform parent, Vector3 p, Material glow)
        {
            // Cylinder primitives are two units tall at scale 1, so a Y scale of 0.25 gives a
            // 0.5-unit chain centred 0.28 above the lantern, spanning about 0.03 to 0.53 above it.
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 0.28f, new Vector3(0.02f, 0.25f, 0.02f), Lit(Color.black, 0.1f), "Chain");
            GameObject lit = Prim(PrimitiveType.Sphere, parent, p, new Vector3(0.26f, 0.34f, 0.26f), glow, "Lantern");
            // The point light is parented to the lantern sphere with worldPositionStays false, so
            // it sits at the sphere's centre. Flicker gets a reference to this light, which Lamp's
            // light does not.
            Light l = new GameObject("LanternLight").AddComponent<Light>();
            l.transform.SetParent(lit.transform, false);
            l.type = LightType.Point; l.range = 7f; l.intensity = 1.1f;
            l.color = new Color(1f, 0.78f, 0.45f);
            lit.AddComponent<Flicker>().light = l;
        }

        /// <summary>
        /// Returns without building anything when there is no main camera, because every sky piece
        /// is set to follow that camera. The authored path returns early, so the gradient sphere,
        /// clouds and fallback sun are built only when no usable authored sky exists.
        /// </summary>
        public static void SkyAndSun(GameObject root, DungeonBuilder.Look look, int mapId)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            SkyProgram program = Skies.ProgramFor(look, mapId);
            SkyDef sky = program != null ? program.First : null;
            // dome comes from Skies.Available. When it is false, the check below still accepts the
            // sky if Skies.Load returns a value. Short-circuiting means Load is only called when
            // dome is false.
            bool dome = Skies.Available(sky);

            // The three gradient colours (zenith, middle band, bottom) come from the look, with
            // map-specific overrides for maps 84 and 71. They are only used by the fallback
            // gradient sky below.
            Color zen, mid, bot;
            switch (look)
            {
                case DungeonBuilder.Look.Wilds: zen = new Color(0.32f, 0.50f, 0.80f); mid = new Color(0.72f, 0.82f, 0.86f); bot = new Color(0.50f, 0.62f, 0.55f); break;
                case DungeonBuilder.Look.Ruins: if (mapId == 84) { zen = new Color(0.14f, 0.16f, 0.26f); mid = new Color(0.42f, 0.42f, 0.50f); bot = new Color(0.28f, 0.30f, 0.36f); } else { zen = new Color(0.40f, 0.50f, 0.68f); mid = new Color(0.82f, 0.80f, 0.76f); bot = new Color(0.55f, 0.55f, 0.56f); } break;
                case DungeonBuilder.Look.Bridge: zen = new Color(0.28f, 0.52f, 0.88f); mid = new Color(0.78f, 0.86f, 0.94f); bot = new Color(0.62f, 0.74f, 0.86f); break;
                default: if (mapId == 71) { zen = new Color(0.36f, 0.34f, 0.36f); mid = new Color(0.62f, 0.50f, 0.40f); bot = new Color(0.40f, 0.36f, 0.33f); } else { zen = new Color(0.30f, 0.50f, 0.82f); mid = new Color(0.90f, 0.84f, 0.72f); bot = new Color(0.66f, 0.62f, 0.55f); } break;
            }

            /* An authored sky replaces the gradient sphere entirely. */
            if (sky != null && (dome || Skies.Load(sky) != null))
            {
                // The rig is scaled to 140, so the Horizon ring's radius of 0.47 lands about 66
                // units from the camera.
                const float rig = 140f;
                GameObject skyGo = new GameObject("SkyRig");
                skyGo.transform.SetParent(root.transform, false);
                skyGo.transform.localScale = Vector3.one * rig;
                skyGo.AddComponent<SkyFollow>().target = cam.transform;
                // Hill colour is the authored horizon colour (ShownHorizon for dome skies) blended
                // halfway toward a dark blue-grey. The returned material is passed to SkyDirector
                // along with the sun.
                Material hills = Horizon(skyGo.transform, Color.Lerp(dome ? sky.ShownHorizon : sky.horizon, new Color(0.18f, 0.24f, 0.28f), 0.5f), mapId);
                GameObject sunGo = new GameObject("Sun");
                sunGo.transform.SetParent(root.transform, false);
                Light sun = sunGo.AddComponent<Light>();
                // Euler X is elevation above the horizon and Y is compass yaw. Both come from the
                // first sky definition in the program.
                sunGo.transform.rotation = Quaternion.Euler(sky.sunElevation, sky.sunYaw, 0f);
                sun.type = LightType.Directional;
                sun.color = sky.sunColor;
                sun.intensity = sky.sunIntensity;
                sun.shadows = LightShadows.Soft;
                sun.shadowStrength = 0.65f;

                // Dome skies are driven by SkyDirector, which is initialised with the program,
                // sun, hill material and camera. Loaded non-dome skies only get a SkySpin.
                if (dome)
                {
                    SkyDirector d = skyGo.AddComponent<SkyDirector>();
                    d.Init(program, sun, hills, cam);
                }
                else
                {
                    skyGo.AddComponent<SkySpin>();
                }
                return;
            }

            // A 4-pixel-wide, 128-row strip: every column gets the same colour, so the gradient
            // varies only along V. Clamp wrapping stops the top and bottom rows bleeding into each
            // other.
            Texture2D strip = new Texture2D(4, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            // Seeding with the map id makes cloud placement repeat exactly for the same map.
            System.Random rnd = new System.Random(mapId);
            for (int y = 0; y < 128; y++)
            {
                // Rows below the middle stay the bottom colour. Lerping bot to bot gives bot at
                // any t. Rows 0.5 to 0.62 blend bottom to middle, and the rest blend middle to
                // zenith. The 0.7 power pushes that last blend toward the zenith early. For
                // example, y=100 gives t≈0.787, a fraction of 0.44, and a weight of about 0.56.
                float t = y / 127f;
                Color c;
                if (t < 0.5f) c = Color.Lerp(bot, bot, 0f);
                else if (t < 0.62f) c = Color.Lerp(bot, mid, (t - 0.5f) / 0.12f);
                else c = Color.Lerp(mid, zen, Mathf.Pow((t - 0.62f) / 0.38f, 0.7f));
                for (int x = 0; x < 4; x++) strip.SetPixel(x, y, c);
            }
            strip.Apply();
            Material skyMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = strip };
            // Render queue 1000 draws the sky first. The hills use 1001 and the clouds 1002, so
            // the layers always stack sky, hills, clouds.
            skyMat.renderQueue = 1000;
            GameObject skySphere = Prim(PrimitiveType.Sphere, root.transform, Vector3.zero, Vector3.one * 140f, skyMat, "Sky");
            skySphere.AddComponent<SkyFollow>().target = cam.transform;

            // Forest maps get faint clouds at alpha 0.25, and other looks get 0.8. The texture is
            // the shared cached CloudTexture, so all clouds share one material.
            Material cloudMat = new Material(Shader.Find("Sprites/Default")) { mainTexture = CloudTexture(), color = new Color(1, 1, 1, look == DungeonBuilder.Look.Forest ? 0.25f : 0.8f) };
            cloudMat.renderQueue = 1002;
            for (int i = 0; i < 9; i++)
            {
                GameObject cloud = Prim(PrimitiveType.Quad, skySphere.transform, Vector3.zero, Vector3.one, cloudMat, "Cloud");
                // The nine clouds are spaced 40 degrees apart around the full circle, each
                // jittered by 0 to 29 degrees of extra yaw.
                float yaw = i * 40f + rnd.Next(0, 30);
                // The negative X rotation tilts forward upward by 18 to 57 degrees, so every cloud
                // sits above the horizon. The yaw is applied after the tilt.
                Vector3 d = Quaternion.Euler(0, yaw, 0) * Quaternion.Euler(-(18f + rnd.Next(0, 40)), 0, 0) * Vector3.forward;
                // At 0.46 the clouds sit just inside the sphere's 0.5 radius and in front of the
                // sky surface. Because they are parented to the sphere, they inherit its 140
                // scale.
                cloud.transform.localPosition = d * 0.46f;
                // LookRotation(-d) points each quad's forward axis back toward the sphere's
                // centre.
                cloud.transform.localRotation = Quaternion.LookRotation(-d);
                cloud.transform.localScale = new Vector3(0.28f, 0.10f, 1f);
            }

            // Horizon hills are skipped on forest maps (map 71 excepted), which get a treeline
            // instead. Bridge and Wilds get bluish tints, and the rest a dusty mauve.
            if (look != DungeonBuilder.Look.Forest || mapId == 71) Horizon(skySphere.transform, look == DungeonBuilder.Look.Bridge ? new Color(0.45f, 0.58f, 0.72f) : look == DungeonBuilder.Look.Wilds ? new Color(0.38f, 0.50f, 0.55f) : new Color(0.50f, 0.45f, 0.45f), mapId);

            /* Sunlight, soft shadows. */
            GameObject light = new GameObject("Sun");
            light.transform.SetParent(root.transform, false);
            Light sun2 = light.AddComponent<Light>();
            sun2.type = LightType.Directional;
            // Map 71 gets a low 28-degree warm orange sun. All other maps get a 48-degree pale sun
            // from yaw -35.
            light.transform.rotation = Quaternion.Euler(mapId == 71 ? 28f : 48f, -35f, 0f);
            sun2.color = mapId == 71 ? new Color(1f, 0.7f, 0.5f) : new Color(1f, 0.95f, 0.82f);
            // Forest maps other than 71 are dimmed to 0.30 intensity, and every other case uses
            // 0.82.
            sun2.intensity = look == DungeonBuilder.Look.Forest && mapId != 71 ? 0.30f : 0.82f;
            sun2.shadows = LightShadows.Soft;
            sun2.shadowStrength = 0.65f;
        }

        /// Jagged mountain ring hugging the horizon.
        static Material Horizon(Transform sky, Color color, int seed)
        {
            // The ring is a strip of 97 samples around the circle, each adding a bottom and a top
            // vertex. That makes 194 vertices and 96 quads. Sample 96 lands at 2π, on the same
            // point as sample 0, which closes the ring.
            var v = new List<Vector3>();
            var col = new List<Color>();
            var ix = new List<int>();
            const float r = 0.47f;
            for (int s = 0; s <= 96; s++)
            {
                float a = s / 96f * Mathf.PI * 2f;
                // Two octaves of Perlin noise are sampled on circles of radius 2 and 9 in noise
                // space, so the outline joins seamlessly where the angle wraps. The seed shifts
                // the sampling point, giving each map its own skyline.
                float h = Mathf.PerlinNoise(Mathf.Cos(a) * 2f + seed, Mathf.Sin(a) * 2f) * 0.8f + Mathf.PerlinNoise(Mathf.Cos(a) * 9f, Mathf.Sin(a) * 9f + seed) * 0.2f;
                // For h between 0 and 1, peaks range from 0.015 to 0.215 in sky units. The 1.6
                // power flattens low values into valleys and keeps the peaks sharp.
                float height = 0.015f + Mathf.Pow(h, 1.6f) * 0.20f;
                Vector3 dir = new Vector3(Mathf.Sin(a), 0, Mathf.Cos(a));
                // The bottom vertex dips 0.01 below the horizon plane so no gap shows at the base.
                // The vertex alpha of 0.9 is multiplied by the material colour under
                // Sprites/Default.
                v.Add(dir * r + Vector3.down * 0.01f); col.Add(new Color(1, 1, 1, 0.9f));
                v.Add(dir * r + Vector3.up * height); col.Add(new Color(1, 1, 1, 0.9f));
                // Quad s uses vertices 2s to 2s+3, split into two triangles. The guard stops the
                // last sample from indexing past the end.
                if (s < 96) { int q = s * 2; ix.AddRange(new[] { q, q + 1, q + 2, q + 1, q + 3, q + 2 }); }
            }
            Mesh msh = new Mesh();
            msh.SetVertices(v); msh.SetColors(col); msh.SetTriangles(ix, 0);
            GameObject go = new GameObject("Hills");
            go.transform.SetParent(sky, false);
            go.AddComponent<MeshFilter>().sharedMesh = msh;
            Material hillMat = new Material(Shader.Find("Sprites/Default")) { color = color };
            // Queue 1001 puts the hills after the sky sphere (1000) and before the clouds (1002).
            // The material is returned so the caller can hand it on, as SkyAndSun does for
            // SkyDirector.
            hillMat.renderQueue = 1001;
            go.AddComponent<MeshRenderer>().sharedMaterial = hillMat;
            return hillMat;
        }

        static Texture2D CloudTexture()
        {
            // Built once and cached in cloudTex, so every later call returns the same texture.
            if (cloudTex != null) return cloudTex;
            cloudTex = new Texture2D(128, 48, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            for (int y = 0; y < 48; y++)
                for (int x = 0; x < 128; x++)
                {
                    // nx and ny map the texture to roughly -1..1 around its centre, giving an
                    // elliptical mask.
                    float nx = (x - 64f) / 64f, ny = (y - 24f) / 24f;
                    float n = Mathf.PerlinNoise(x * 0.09f + 3, y * 0.14f + 7) * 0.7f + Mathf.PerlinNoise(x * 0.25f, y * 0.3f) * 0.3f;
                    // Alpha is an elliptical falloff multiplied by a noise threshold. The ellipse
                    // is 1 near the middle and 0 wherever nx²+1.6·ny² reaches 1. Noise below 0.38
                    // is fully transparent and reaches full opacity near 0.71. For example, n=0.5
                    // at the centre gives an alpha of 0.36.
                    float a = Mathf.Clamp01((1f - (nx * nx + ny * ny * 1.6f)) * 1.6f) * Mathf.Clamp01((n - 0.38f) * 3f);
                    cloudTex.SetPixel(x, y, new Color(1, 1, 1, a));
                }
            cloudTex.Apply();
            return cloudTex;
        }

        /* ---- Props: authored, sparse, and always at cell corners/walls so no room
           center or route path is ever occupied. ---- */

        public static void Props(GameObject root, MapData m, DungeonBuilder.Look look)
        {
            // Forest maps get no cell props here. Bridge maps get only railings and lanterns from
            // BridgeProps.
            if (look == DungeonBuilder.Look.Forest || look == DungeonBuilder.Look.Bridge)
            {
                if (look == DungeonBuilder.Look.Bridge) BridgeProps(root, m);
                return;
            }
            bool ruins = look == DungeonBuilder.Look.Ruins;
            Transform p = new GameObject("Props").transform;
            p.SetParent(root.transform, false);
            Material wood = Lit(new Color(0.42f, 0.28f, 0.16f));
            Material woodDark = Lit(new Color(0.30f, 0.20f, 0.12f));
            Material iron = Lit(new Color(0.25f, 0.25f, 0.28f), 0.4f);
            Material leaf = Lit(new Color(0.22f, 0.5f, 0.2f));
            Material leaf2 = Lit(new Color(0.30f, 0.58f, 0.24f));
            Material needle = Lit(new Color(0.12f, 0.34f, 0.2f));
            Material glow = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.82f, 0.45f, 1f) };
            Material stone = Lit(new Color(0.55f, 0.4f, 0.22f));
            Material stoneL = Lit(new Color(0.72f, 0.64f, 0.45f));
            for (int y = 0; y < m.height; y++)
            {
                for (int xx = 0; xx < m.width; xx++)
                {
                    // Cells whose Byte2 is non-zero never get a prop.
                    if (m.Byte2(xx, y) != 0) continue;
                    int h = Hash(xx, y, m.id);
                    // Shift binds before the mask, so this reads bits 4 to 6 of Byte1, giving a
                    // value from 0 to 7.
                    int biome = m.Byte1(xx, y) >> 4 & 7;
                    // The rate is the chance out of 100 that a cell gets a prop. Map 70 uses its
                    // biome value: 0 gives none, 1 gives 16, and others 30. Map 74 raises the rate
                    // to 55.
                    int rate = look == DungeonBuilder.Look.Wilds ? 40 : 42;
                    if (m.id == 70)
                    {
                        if (biome == 0) continue;
                        rate = biome == 1 ? 16 : 30;
                    }
                    else if (m.id == 74) rate = 55;
                    if (h % 100 >= rate) continue;
                    Vector3 c = DungeonBuilder.CellCenter(xx, y);
                    // Bits 3 and 4 of the hash choose the X and Z signs, and the inset pushes the
                    // prop into one of the cell's four corners. For example, h=24 sets both bits,
                    // which places the prop at +inset on both axes.
                    float side = (h >> 3 & 1) == 0 ? -1 : 1;
                    float sideZ = (h >> 4 & 1) == 0 ? -1 : 1;
                    float inset = look == DungeonBuilder.Look.Wilds ? 0.8f : 0.68f;
                    Vector3 pos = new Vector3(c.x + side * inset, 0, c.z + sideZ * inset);
                    // Wilds picks from 4 kinds and other looks from 8. The yaw uses the bits above
                    // bit 9, so the choices stay independent of the corner bits.
                    int kind = (h >> 6) % (look == DungeonBuilder.Look.Wilds ? 4 : 8);
                    float yaw = (h >> 9) % 360;

                    if (ruins)
                    {
                        // In ruins, kinds 1, 4 and 7 become broken columns and every other kind
                        // becomes a rock.
                        if (kind % 3 == 1)
                        {
                            GameObject col = Prim(PrimitiveType.Cylinder, p, pos + Vector3.up * 0.7f, new Vector3(0.45f, 0.7f, 0.45f), Lit(new Color(0.58f, 0.57f, 0.54f)), "Broken column");
                            // The Y scale set here replaces the one passed to Prim. Its height is
                            // 0.5 plus 0.9 times Rand01 with salt 9.
                            col.transform.localScale = new Vector3(0.45f, 0.5f + Rand01(xx, y, 9) * 0.9f, 0.45f);
                        }
                        else Rock(p, pos, yaw, 0.4f + Rand01(xx, y, 6) * 0.4f);
                        continue;
                    }
                    if (look == DungeonBuilder.Look.Wilds)
                    {
                        // On map 74, and in biome 2 of map 70, kinds 0 to 2 become large rocks, so
                        // those areas read as rocky.
                        bool rocky = m.id == 74 || (m.id == 70 && biome == 2);
                        float depth = 0.8f + Rand01(xx, y, 5) * 0.35f;
                        if (rocky && kind != 3) Rock(p, pos, yaw, 0.5f + Rand01(xx, y, 6) * 0.9f);
                        else if (kind == 3) Rock(p, pos, yaw, 0.35f + Rand01(xx, y, 6) * 0.3f);
                        else if ((h >> 14 & 3) == 0) Bush(p, pos, leaf2, 0.6f + Rand01(xx, y, 8) * 0.5f);
                        else if (m.id == 74 || (h >> 12 & 1) == 0) Pine(p, pos, needle, wood, depth);
                        else Tree(p, pos, leaf, leaf2, wood, depth);
                        continue;
                    }

                    switch (kind)
                    {
                        // The second barrel is shifted by -side on X, so it sits toward the cell
                        // centre rather than further out.
                        case 0: case 1: // barrels, kind 1 doubled
                            Barrel(p, pos, wood, iron);
                            if (kind == 1) Barrel(p, pos + new Vector3(-side * 0.42f, 0, 0.05f), wood, iron);
                            break;
                        case 2: // crate, half-stack
                            Crate(p, pos, yaw, stone);
                            // When hash bit 12 is set, a smaller cube is stacked on top and turned
                            // 25 degrees more than the crate.
                            if ((h >> 12 & 1) == 1)
                                Prim(PrimitiveType.Cube, p, pos + Vector3.up * 0.55f, new Vector3(0.4f, 0.40f, 0.4f), stone).transform.localRotation = Quaternion.Euler(0, yaw + 25, 0);
                            break;
                        case 3: Lamp(p, pos, woodDark, glow); break;
                        case 4:
                            Prim(PrimitiveType.Sphere, p, pos + Vector3.up * 0.2f, new Vector3(0.55f, 0.4f, 0.45f), stoneL);
                            Prim(PrimitiveType.Sphere, p, pos + new Vector3(-side * 0.3f, 0.15f, 0.2f), new Vector3(0.45f, 0.32f, 0.4f), stoneL);
                            break; // sack
                        case 5: Tree(p, pos, leaf, leaf2, wood, 0.7f); break;
                        case 6: Cart(p, pos, yaw, woodDark, wood); break;
                        default: Crate(p, pos, yaw, stone); break;
                    }
                }
            }
            // Combine is handed the whole Props group only after every cell has been placed.
            Combine(p);
        }

        static void Barrel(Transform parent, Vector3 p, Material wood, Material iron)
        {
            // At a Y scale of 0.4 the cylinder is 0.8 tall and centred at 0.4, so it stands on the
            // ground. The two hoops are slightly wider (0.55 against 0.52), so they stand proud of
            // the staves.
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 0.4f, new Vector3(0.52f, 0.4f, 0.52f), wood, "Barrel");
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 0.25f, new Vector3(0.55f, 0.025f, 0.55f), iron);
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 0.58f, new Vector3(0.55f, 0.025f, 0.55f), iron);
        }

        static void Crate(Transform parent, Vector3 p, float yaw, Material m)
        {
            // A cube 0.6 high centred 0.3 above the point rests on the floor.
            Prim(PrimitiveType.Cube, parent, p + Vector3.up * 0.30f, new Vector3(0.62f, 0.60f, 0.62f), m, "Crate")
                .transform.localRotation = Quaternion.Euler(0, yaw, 0);
        }

        static void Lamp(Transform parent, Vector3 p, Material post, Material glow)
        {
            // The post is 2.4 tall, from the ground to 2.4. The cap sits at 2.5 and the lantern
            // hangs just under it at 2.3.
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 1.2f, new Vector3(0.09f, 1.2f, 0.09f), post, "Lamp post");
            Prim(PrimitiveType.Cube, parent, p + Vector3.up * 2.5f, new Vector3(0.30f, 0.07f, 0.30f), post);
            GameObject lit = Prim(PrimitiveType.Sphere, parent, p + Vector3.up * 2.3f, new Vector3(0.24f, 0.32f, 0.24f), glow, "Lantern");
            // The light is parented to the lantern sphere at its centre. It has a shorter range
            // and lower intensity than HangingLantern's light, and no Flicker.
            Light l = new GameObject("LampLight").AddComponent<Light>();
            l.transform.SetParent(lit.transform, false);
            l.type = LightType.Point; l.range = 5f; l.intensity = 0.8f;
            l.color = new Color(1f, 0.80f, 0.50f);
            l.transform.localScale = Vector3.one;
        }

        static void Tree(Transform parent, Vector3 p, Material leaf, Material leaf2, Material bark, float s)
        {
            // Every part is scaled by s. The trunk is 2s tall and starts at the ground, and the
            // three crown spheres cluster between about 2.45s and 3.2s.
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 1.0f * s, new Vector3(0.28f * s, 1.0f * s, 0.28f * s), bark, "Trunk");
            Prim(PrimitiveType.Sphere, parent, p + Vector3.up * 2.6f * s, new Vector3(1.7f, 1.4f, 1.7f) * s, leaf, "Crown");
            Prim(PrimitiveType.Sphere, parent, p + new Vector3(0.45f * s, 3.2f * s, 0.2f * s), new Vector3(1.2f, 1.0f, 1.2f) * s, leaf2);
            Prim(PrimitiveType.Sphere, parent, p + new Vector3(-0.4f * s, 2.45f * s, -0.3f * s), new Vector3(1.1f, 0.9f, 1.1f) * s, leaf2);
        }

        /// Cone: base at y=0, apex at y=1, unit footprint, apex pointing +Y.
        static Mesh Cone()
        {
            // The mesh is cached in coneMesh and shared by every Pine tier.
            if (coneMesh != null) return coneMesh;
            var vs = new List<Vector3>();
            var ts = new List<int>();
            vs.Add(new Vector3(0, 1f, 0));             // apex
            vs.Add(new Vector3(0, 0, 0));              // base center
            const int seg = 10;
            for (int i = 0; i < seg; i++)
            {
                float a = i / (float)seg * Mathf.PI * 2f;
                vs.Add(new Vector3(Mathf.Cos(a) * 0.5f, 0, Mathf.Sin(a) * 0.5f));
            }
            for (int i = 0; i < seg; i++)
            {
                // The modulo wraps the last segment back to the first ring vertex, index 2. The
                // side and base triangles use opposite winding, so one faces outward and the other
                // faces down. Ten segments give 20 triangles.
                int a = 2 + i, b = 2 + (i + 1) % seg;
                ts.Add(0); ts.Add(b); ts.Add(a);       // side
                ts.Add(1); ts.Add(a); ts.Add(b);       // base
            }
            coneMesh = new Mesh();
            coneMesh.SetVertices(vs);
            coneMesh.SetTriangles(ts, 0);
            coneMesh.RecalculateNormals();
            return coneMesh;
        }

        /// Evergreen: four tapering cone tiers on a bare trunk.
        static void Pine(Transform parent, Vector3 p, Material needles, Material bark, float s)
        {
            Prim(PrimitiveType.Cylinder, parent, p + Vector3.up * 0.8f * s, new Vector3(0.22f * s, 0.8f * s, 0.22f * s), bark, "Trunk");
            for (int i = 0; i < 4; i++)
            {
                GameObject tier = new GameObject("Boughs");
                tier.transform.SetParent(parent, false);
                // Each tier is narrower and shorter than the one below it. At s=1, widths are 1.7,
                // 1.32, 0.94 and 0.56 and heights are 1.25 to 0.95. Tier bases rise by 0.7 from
                // 1.15, so each tier overlaps the next.
                float w = (1.7f - i * 0.38f) * s;
                float tall = (1.25f - i * 0.1f) * s;
                tier.transform.localPosition = p + Vector3.up * ((1.15f + i * 0.7f) * s);
                tier.transform.localScale = new Vector3(w * 0.9f, tall, w * 0.9f);
                // The tiers use the shared Cone mesh directly instead of Prim.
                tier.AddComponent<MeshFilter>().sharedMesh = Cone();
                tier.AddComponent<MeshRenderer>().sharedMaterial = needles;
            }
        }

        static void Bush(Transform parent, Vector3 p, Material leaf, float s)
        {
            // The three spheres sit at -0.28s, 0 and +0.28s on X. The middle one is lifted 0.10
            // and set 0.16s back. That lift is not scaled by s.
            for (int i = 0; i < 3; i++)
                Prim(PrimitiveType.Sphere, parent, p + new Vector3((i - 1) * 0.28f * s, 0.28f * s + (i % 2) * 0.10f, (i % 2) * 0.16f * s), new Vector3(0.7f, 0.55f, 0.65f) * s, leaf, "Bush");
        }

        static void Rock(Transform parent, Vector3 p, float yaw, float s)
        {
            // The sphere is 0.8s tall and centred at 0.35s, so its bottom sinks slightly below
            // ground.
            Prim(PrimitiveType.Sphere, parent, p + Vector3.up * s * 0.35f, new Vector3(1.4f, 0.8f, 1.1f) * s, Lit(new Color(0.30f, 0.29f, 0.27f)), "Rock").transform.localRotation = Quaternion.Euler(0, yaw, 0);
        }

        static void Cart(Transform parent, Vector3 p, float yaw, Material dark, Material wood)
        {
            // A parent transform carries the position and yaw, so every part below is laid out in
            // cart-local space and turns with it.
            Transform c = new GameObject("Cart").transform;
            c.SetParent(parent, false);
            c.localPosition = p;
            c.localRotation = Quaternion.Euler(0, yaw, 0);
            Prim(PrimitiveType.Cube, c, new Vector3(0, 0.5f, 0), new Vector3(1.2f, 0.12f, 0.7f), wood);
            Prim(PrimitiveType.Cube, c, new Vector3(0, 0.75f, 0.33f), new Vector3(1.2f, 0.40f, 0.06f), wood);
            Prim(PrimitiveType.Cube, c, new Vector3(0, 0.75f, -0.33f), new Vector3(1.2f, 0.40f, 0.06f), wood);
            // The wheels are cylinders rotated 90 degrees on X so their axles run along Z. At
            // diameter 0.7, centred 0.38 high, they clear the ground by 0.03.
            for (int s = -1; s <= 1; s += 2)
                Prim(PrimitiveType.Cylinder, c, new Vector3(0, 0.38f, 0.42f * s), new Vector3(0.7f, 0.04f, 0.7f), dark).transform.localRotation = Quaternion.Euler(90, 0, 0);
            Prim(PrimitiveType.Cube, c, new Vector3(-1.1f, 0.46f, 0), new Vector3(1f, 0.06f, 0.08f), dark);
        }

        // Railing on exposed deck edges: a top rail, a rope run, eave beam, corner posts; a glowing lantern on every other cell.
        static void BridgeProps(GameObject root, MapData m)
        {
            Transform bp = new GameObject("BridgeProps").transform;
            bp.SetParent(root.transform, false);
            Material wood = Lit(new Color(0.30f, 0.20f, 0.12f));
            Material glow = new Material(Shader.Find("Sprites/Default")) { color = new Color(1f, 0.82f, 0.45f, 1f) };
            Material rope = Lit(new Color(0.55f, 0.45f, 0.30f));
            // deck is indexed [x, y], the same way as the loops. Cells outside the deck mask get
            // no railing and no lantern.
            bool[,] deck = DungeonBuilder.DeckMask(m);
            // Direction e indexes these offsets: 0 is y-1, 1 is x+1, 2 is y+1 and 3 is x-1.
            int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
            const float half = 1f;
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                {
                    if (!deck[x, y]) continue;
                    Vector3 c = DungeonBuilder.CellCenter(x, y);
                    for (int e = 0; e < 4; e++)
                    {
                        int nx = x + dx[e], ny = y + dy[e];
                        bool wallSide = nx < 0 || ny < 0 || nx >= m.width || ny >= m.height;
                        int edge = EdgeType(m, x, y, e);
                        // Railing where the edge is neither bare (0) nor bank (2), or the neighbour is off the deck.
                        if (wallSide || (edge == 0 || edge == 2) && deck[nx, ny]) continue;
                        bool ns = e == 0 || e == 2; // seam runs west-east when exposed north/south
                        // half is the half-width of a cell, so a rail is 2 units long. Pieces sit
                        // 0.05 inside the cell edge.
                        Vector3 off = Dir3[e] * (half - 0.05f);
                        Vector3 span = ns ? Vector3.right : Vector3.forward;
                        // Parapet: a top rail and a rope run.
                        Prim(PrimitiveType.Cube, bp, c + off + Vector3.up * 0.98f, ns ? new Vector3(half * 2, 0.07f, 0.09f) : new Vector3(0.09f, 0.07f, half * 2), wood, "Rail");
                        Prim(PrimitiveType.Cube, bp, c + off + Vector3.up * 0.62f, ns ? new Vector3(half * 2, 0.03f, 0.03f) : new Vector3(0.03f, 0.03f, half * 2), rope, "Rope");
                        // Eave beam, corner posts and balusters.
                        Prim(PrimitiveType.Cube, bp, c + off + Vector3.up * 2.62f, ns ? new Vector3(half * 2, 0.16f, 0.16f) : new Vector3(0.16f, 0.16f, half * 2), wood, "Eave beam");
                        // The two pillars stand at ±0.97 along the edge and are 2.7 tall, from the
                        // ground up to the eave beam.
                        for (int side = -1; side <= 1; side += 2)
                            Prim(PrimitiveType.Cylinder, bp, c + off + span * (0.97f * side) + Vector3.up * 1.35f, new Vector3(0.16f, 1.35f, 0.16f), wood, "Pillar");
                        // The four balusters are evenly spaced at -0.75, -0.25, 0.25 and 0.75
                        // along the edge and are 1.0 tall.
                        for (int k = 0; k < 4; k++)
                            Prim(PrimitiveType.Cube, bp, c + off + span * (-0.75f + k * 0.5f) + Vector3.up * 0.5f, new Vector3(0.05f, 1.0f, 0.05f), wood, "Baluster");
                    }
                    // A hanging lantern on every other cell.
                    if ((x + y) % 2 == 0)
                        HangingLantern(bp, new Vector3(c.x, 2.35f, c.z), glow);
                }
            // Combine runs once, after all rails and lanterns exist.
            Combine(bp);
        }

        // Forest: dense tree ring hugging the boundary walls.
        public static void Treeline(GameObject root, MapData m)
        {
            Transform t = new GameObject("Treeline").transform;
            t.SetParent(root.transform, false);
            Material leaf = Lit(new Color(0.16f, 0.38f, 0.16f));
            Material leaf2 = Lit(new Color(0.22f, 0.45f, 0.2f));
            Material bark = Lit(new Color(0.34f, 0.23f, 0.14f));
            float inset = 1f;
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                {
                    Vector3 c = DungeonBuilder.CellCenter(x, y);
                    // Only the north and west walls of each cell are read. Wall values 0 and 2 get
                    // no trees.
                    for (int e = 0; e < 2; e++) // N and W edges
                    {
                        int wt = e == 0 ? m.NorthWall(x, y) : m.WestWall(x, y);
                        if (wt == 0 || wt == 2) continue;
                        for (int s = 0; s < 2; s++)
                        {
                            // The hash uses doubled coordinates, so each edge and slot gets its
                            // own value. The fixed salt 313 keeps the treeline layout the same on
                            // every map. Values of h%10 of 8 or 9 are skipped, which keeps about
                            // four slots in five.
                            int h = Hash(x * 2 + s, y * 2 + e, 313);
                            if (h % 10 > 7) continue;
                            // The two slots sit at ±0.45 along the edge, jittered by -0.12 to
                            // +0.108. The doubling below turns these into positions along the
                            // two-unit edge.
                            float along = (s == 0 ? -0.45f : 0.45f) + ((h >> 4) % 20 - 10) * 0.012f;
                            Vector3 pos = e == 0 ? new Vector3(c.x + along * 2f, 0, c.z + inset) : new Vector3(c.x - inset, 0, c.z + along * 2f);
                            // Tree scale ranges from 1.0 to 1.495, taken from hash bits 8 and up.
                            Tree(t, pos, leaf, leaf2, bark, 1.0f + (h >> 8) % 100 / 100f * 0.5f);
                        }
                    }
                }
            Combine(t);
        }
    }
}
