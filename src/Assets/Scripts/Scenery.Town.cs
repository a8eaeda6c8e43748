/*
 * Builds procedural town and slum set dressing from a MapData grid: fountains, chimneys, pennant
 * lines, wall torches with flickering lights, text labels on rounded plates, and slum ground
 * decals. Each placement is decided per cell from wall values (EdgeType, NorthWall, WestWall), a
 * zero Byte2, and a Hash of the cell coordinates with a fixed salt. Pennant, flame, text and plate
 * helpers cache what they build in static fields and return the cached object on later calls.
 * Label and LabelHeight run the same trim, wrap and size arithmetic, so a caller can reserve room
 * for a plate before creating it. SlumScene runs ground decals, wall decals, props and ash in that
 * order under one "Slum" object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DragonWars {
    public static partial class Scenery {
        /// <summary>
        /// Builds one fountain under a new child of parent. The parts are placed in local space and
        /// stacked from the basin at y 0.22 to the finial at y 1.45.
        /// </summary>
        private static void Fountain(Transform parent, Vector3 c) {
            Material stone = Lit(new Color(0.46f, 0.45f, 0.42f), 0.1f), dark = Lit(new Color(0.32f, 0.31f, 0.3f), 0.1f);
            // Falls back to the legacy diffuse shader when Standard is not found. Each fountain
            // gets its own water material instance.
            Material water = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse")) {
                mainTexture = ProceduralArt.Water(new Color(0.06f, 0.25f, 0.4f), new Color(0.65f, 0.88f, 0.98f), 11)
            };
            // The guard is needed because the legacy fallback shader has no _Glossiness property.
            if (water.HasProperty("_Glossiness")) water.SetFloat("_Glossiness", 0.9f);
            // SetParent with false, then a world position, puts the fountain at c whatever the
            // parent's transform is.
            Transform t = new GameObject("Fountain").transform; t.SetParent(parent, false); t.position = c;
            Prim(PrimitiveType.Cylinder, t, new Vector3(0, 0.22f, 0), new Vector3(1.7f, 0.22f, 1.7f), stone, "Basin");
            GameObject w = Prim(PrimitiveType.Quad, t, new Vector3(0, 0.45f, 0), new Vector3(1.5f, 1.5f, 1f), water, "Water");
            // A Quad's visible face points along -Z. A 90 degree turn about X points it up, so the
            // water is seen from above.
            w.transform.localRotation = Quaternion.Euler(90, 0, 0);
            // WaterScroll gets this fountain's own material, so it animates only this water.
            w.AddComponent<DungeonBuilder.WaterScroll>().mat = water;
            Prim(PrimitiveType.Cylinder, t, new Vector3(0, 0.75f, 0), new Vector3(0.28f, 0.45f, 0.28f), dark, "Pillar");
            Prim(PrimitiveType.Cylinder, t, new Vector3(0, 1.22f, 0), new Vector3(0.8f, 0.05f, 0.8f), stone, "Bowl");
            Prim(PrimitiveType.Sphere, t, new Vector3(0, 1.45f, 0), new Vector3(0.26f, 0.36f, 0.26f), dark, "Finial");
            Material drip = Lit(new Color(0.75f, 0.9f, 1f), 0.9f);
            // Eight drips sit 45 degrees apart on a 0.5 radius ring. For example, i = 2 gives a =
            // PI/2 and a drip at local (0, 0.95, 0.5).
            for (int i = 0; i < 8; i++) {
                float a = i / 8f * Mathf.PI * 2;
                Prim(PrimitiveType.Sphere, t, new Vector3(Mathf.Cos(a) * 0.5f, 0.95f, Mathf.Sin(a) * 0.5f), new Vector3(0.05f, 0.1f, 0.05f), drip, "Drip");
            }
            PlaceHum.Add(t, c + Vector3.up * 0.8f, "fountain", 0.30f, 1.5f, 12f);
        }
        // Town dressing: up to three fountains in open squares, chimneys on
        // roofs, and lines of pennants strung between two facing walls.
        public static void TownExtras(GameObject root, MapData m) {
            // Everything this method makes hangs under one TownExtras object, so it can be removed
            // as a unit.
            var tx = new GameObject("TownExtras").transform; tx.SetParent(root.transform, false);
            Material cobble = Lit(new Color(0.42f, 0.30f, 0.26f), 0.1f), wood = Lit(new Color(0.5f, 0.40f, 0.28f), 0.1f);
            Color[] palette = { new Color(0.8f,0.2f,0.2f), new Color(0.95f,0.75f,0.2f), new Color(0.2f,0.45f,0.75f),
                new Color(0.3f,0.65f,0.35f), new Color(0.95f,0.95f,0.9f) };
            // Builds five pennant materials, one per palette colour, once per call; all pennants
            // share them.
            Material[] pennants = new Material[palette.Length];
            for (int i = 0; i < palette.Length; i++)
                pennants[i] = new Material(Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse")) { color = palette[i] };
            // The chimney is offset by this from the cell centre along +Z. That is the same
            // distance the torch code uses for a north wall.
            float eave = 1f;
            int fountains = 0;
            // The scan skips border cells so the 3x3 neighbour check stays inside the map. The
            // inner condition stops placing once three fountains exist.
            for (int cy = 1; cy < m.height - 1; cy++)
                for (int cx = 1; cx < m.width - 1 && fountains < 3; cx++) {
                    // A candidate needs a zero Byte2, all four edges Open, and zero Byte2 in all
                    // eight neighbours as well.
                    bool ok = m.Byte2(cx, cy) == 0;
                    for (int d = 0; d < 4 && ok; d++) if (EdgeType(m, cx, cy, d) != EdgeTypes.Open) ok = false;
                    for (int dy = -1; dy <= 1 && ok; dy++)
                        for (int dx = -1; dx <= 1; dx++) if (m.Byte2(cx + dx, cy + dy) != 0) ok = false;
                    // Only about one candidate in four, chosen by hash, gets a fountain.
                    if (ok && Hash(cx, cy, 313) % 4 == 0) { Fountain(tx, DungeonBuilder.CellCenter(cx, cy)); fountains++; }
                }
            // This second pass covers every cell, border included.
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++) {
                    Vector3 c = DungeonBuilder.CellCenter(x, y);
                    // Chimney on a roof.
                    int nw0 = m.NorthWall(x, y);
                    // NorthWall values 0 and 2 never get a chimney. Other values get one when the
                    // hash is divisible by 7.
                    if (nw0 != 0 && nw0 != 2 && Hash(x, y, 77) % 7 == 0) {
                        // The shaft is 1.1 tall and centred at rh + 0.62, so it spans rh + 0.07 to
                        // rh + 1.17. The cap at +0.58 covers rh + 1.16 to rh + 1.24 and sits on
                        // top.
                        float rh = DungeonBuilder.TownH(x, y, 0);
                        // One hash bit picks a side, 0.4 left or right of the cell centre.
                        Vector3 p = new Vector3(c.x + (Hash(x,y,5)%2==0? .4f:-.4f), rh + 0.62f, c.z + eave);
                        Prim(PrimitiveType.Cube, tx, p, new Vector3(0.34f, 1.1f, 0.34f), cobble, "Chimney");
                        Prim(PrimitiveType.Cube, tx, p + Vector3.up*0.58f, new Vector3(0.42f,0.08f,0.42f), cobble, null);
                    }
                    // Banners: a line strung between two walls that face each other.
                    var at = EdgeType(m, x, y, 3); bool ww = at == 1 || at == 3;
                    at = EdgeType(m, x, y, 1); bool we = at == 1 || at == 3;
                    at = EdgeType(m, x, y, 0); bool wn = at == 1 || at == 3;
                    at = EdgeType(m, x, y, 2); bool ws = at == 1 || at == 3;
                    // A line goes up only in a corridor cell: walls on exactly one opposite pair
                    // of sides. The rope runs between those two walls.
                    bool acrossX = ww && we && !wn && !ws, acrossZ = wn && ws && !ww && !we;
                    // About one qualifying cell in five, with zero Byte2, gets a line.
                    if ((acrossX || acrossZ) && Hash(x, y, 91) % 5 == 0 && m.Byte2(x, y) == 0) {
                        float hy = 2.55f;
                        Vector3 along = acrossX ? Vector3.right : Vector3.forward;
                        // The rope is 2 long, a full cell width, so it meets both walls.
                        Prim(PrimitiveType.Cube, tx, c + Vector3.up * hy, acrossX ? new Vector3(2f,0.02f,0.02f) : new Vector3(0.02f,0.02f,2f),
                            wood, "Banner rope");
                        for (int i = 0; i < 5; i++) {
                            var g = new GameObject("Pennant"); g.transform.SetParent(tx, false);
                            // Pennants sit at -0.8, -0.4, 0, 0.4 and 0.8 along the rope. They are
                            // 0.01 below its centre, so each flat top (mesh y = 0) hangs from the
                            // rope.
                            g.transform.position = c + along*(-0.8f + i*0.4f) + Vector3.up*(hy - 0.01f);
                            g.transform.rotation = acrossX ? Quaternion.Euler(0, 90, 0) : Quaternion.identity;
                            g.AddComponent<MeshFilter>().sharedMesh = Pennant();
                            // Each pennant's colour comes from Hash(x, y, i) mod 5, so colours
                            // vary along one line.
                            g.AddComponent<MeshRenderer>().sharedMaterial = pennants[Hash(x,y,i)%palette.Length];
                        }
                    }
                }
        }

        // Double-sided triangular pennant, shared by all banners.
        private static Mesh Pennant() {
            // A single mesh is built on first use and shared by every pennant.
            if (pennantMesh != null) return pennantMesh;
            pennantMesh = new Mesh();
            // The triangle is 0.34 wide at y = 0 and comes to a point 0.4 below.
            pennantMesh.SetVertices(new[]{ new Vector3(-0.17f,0,0), new Vector3(0.17f,0,0), new Vector3(0,-0.4f,0) });
            // The same triangle is listed in both windings, so it draws from either side.
            pennantMesh.SetTriangles(new[]{0,1,2, 2,1,0}, 0);
            pennantMesh.RecalculateNormals();
            return pennantMesh;
        }

        // Wall torches: an iron bracket and a billboarded flame with a
        // flickering point light, on a north or west wall of some cells.
        public static void Torches(GameObject root, MapData m) {
            var tx = new GameObject("Torches").transform; tx.SetParent(root.transform, false);
            Material iron = Lit(new Color(0.18f, 0.18f, 0.2f), 0.4f);
            Material flame = new Material(Shader.Find("Sprites/Default")) { mainTexture = FlameTexture() };
            // Half a cell width. A torch sits 0.12 in from the wall, at 1 - 0.12 from the centre.
            float half = 1f;
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++) {
                    // Only cells whose hash is divisible by 6 get a torch.
                    int h = Hash(x, y, 91);
                    if (h % 6 != 0) continue;
                    int nw = m.NorthWall(x, y), ww = m.WestWall(x, y);
                    Vector3 c = DungeonBuilder.CellCenter(x, y);
                    Vector3 p;
                    // A north wall is preferred. When the cell has both walls, the bit h/6 % 2
                    // picks one. For example, h = 12 gives 2, even, so north; h = 18 gives 3, odd,
                    // so west.
                    if (nw != 0 && (ww == 0 || h / 6 % 2 == 0)) p = new Vector3(c.x, 1.55f, c.z + half - 0.12f);
                    else if (ww != 0) p = new Vector3(c.x - half + 0.12f, 1.55f, c.z);
                    else continue;
                    // The bracket hangs 0.1 below the torch point. The flame quad is 0.12 above
                    // it.
                    Prim(PrimitiveType.Cube, tx, p + Vector3.down * 0.1f, new Vector3(0.1f, 0.3f, 0.1f), iron, "Torch bracket");
                    GameObject f = Prim(PrimitiveType.Quad, tx, p + Vector3.up * 0.12f, new Vector3(0.38f, 0.5f, 1f), flame, "Flame");
                    f.AddComponent<Billboard>();
                    Light light = new GameObject("TorchLight").AddComponent<Light>();
                    // The light is a child of the flame, so it moves with it. Flicker on the flame
                    // is given this light to drive.
                    light.transform.SetParent(f.transform, false);
                    light.type = LightType.Point;
                    light.range = 6f;
                    light.intensity = 1f;
                    light.color = new Color(1f, 0.6f, 0.28f);
                    f.AddComponent<Flicker>().light = light;
                    light.gameObject.AddComponent<NearOnly>();
                }
        }

        // Flame texture for the torches: a flame-shaped alpha mask, pale at
        // the core and turning orange-red toward the edges and the tip.
        private static Texture2D FlameTexture() {
            // The texture is generated on the first call and cached; later torches reuse it.
            if (flameTex != null) return flameTex;
            const int w = 32, h = 48;
            // Clamp wrap stops the bilinear filter bleeding the tip into the base.
            flameTex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) {
                    float ty = y / (float)h;                                        // 0 = base, toward 1 = tip
                    float dx = (x - w*0.5f) / (w*0.5f);                             // -1..1 across
                    // bulge is the flame's half-width at height ty. It rises from 0 at the base to
                    // about 0.75 near mid-height, then falls to 0 at the tip.
                    float bulge = Mathf.Sin(Mathf.Clamp01(ty*1.05f)*Mathf.PI) * (1f - ty*0.5f);
                    // Worked example: at ty = 0.5, bulge is about 0.748. A pixel with |dx| = 0.6
                    // gives edge of about 0.80 and alpha of about (1.2 - 0.80) * 0.9 = 0.36.
                    float edge = Mathf.Abs(dx) / Mathf.Max(0.05f, bulge);           // >1 outside the flame body
                    // The second factor fades the whole texture toward the top, down to 0.4 at the
                    // last row.
                    float alpha = Mathf.Clamp01(1.2f - edge) * Mathf.Clamp01(1.4f - ty);
                    // The colour goes from the pale core to orange-red as edge and height grow. It
                    // is fully orange-red once edge * 0.8 + ty * 0.7 reaches 1.
                    Color c = Color.Lerp(new Color(1f,0.95f,0.6f), new Color(1f,0.35f,0.05f), Mathf.Clamp01(edge*0.8f + ty*0.7f));
                    flameTex.SetPixel(x, y, new Color(c.r, c.g, c.b, alpha));
                }
            // Apply uploads the pixels set above. Without it the texture would not show them.
            flameTex.Apply();
            return flameTex;
        }

        // Height of the plate that Label puts behind the same text.
        public static float LabelHeight(string text, float worldWidth = 1.2f, int wrap = 14) {
            // This must stay in step with Label: the same trimming of spaces and trailing '?', and
            // the same wrap width.
            string[] lines = Wrap(text.Trim().TrimEnd('?'), wrap).Split('\n');
            // longest starts at 1, so empty text gives one unit rather than a division by zero.
            int longest = 1; foreach (string l in lines) longest = Mathf.Max(longest, l.Length);
            // Worked example: "Hello world" with the defaults is one 11-character line. 1.2 / 38.5
            // * 7.04 = 0.219, plus 0.16 gives 0.379.
            return worldWidth / (longest * 3.5f) * 6.4f * 1.1f * lines.Length + 0.16f; // matches the plate height in Label
        }
        // A text label with a dark rounded plate behind it, wrapped to at
        // most `wrap` characters per line. `tail` adds a pointer under the
        // plate; with `billboard` off the label keeps a fixed facing.
        public static GameObject Label(Transform parent, Vector3 pos, string text, Color color,
                                       float worldWidth = 1.2f, float maxDist = 9f, int wrap = 14, bool tail = false, bool billboard = true) {
            // Leading and trailing spaces and any trailing question marks are dropped before
            // wrapping.
            text = Wrap(text.Trim().TrimEnd('?'), wrap);
            string[] lines = text.Split('\n');
            int longest = 1; foreach (string l in lines) longest = Mathf.Max(longest, l.Length);
            // The character size scales with the longest line, so every label's text fills the
            // same worldWidth.
            float pointSize = worldWidth / (longest * 3.5f);   // the font draws longest-line chars 3.5 units wide per text unit
            // lineHeight times the line count, plus 0.16, is the plate height. LabelHeight repeats
            // this.
            float lineHeight = pointSize * 6.4f * 1.1f;
            var go = new GameObject("Label"); go.transform.SetParent(parent, false); go.transform.localPosition = pos;
            var tm = go.AddComponent<TextMesh>();
            tm.text = text; tm.anchor = TextAnchor.MiddleCenter; tm.alignment = TextAlignment.Center;
            tm.characterSize = pointSize; tm.fontSize = 64; tm.color = color;
            Font f = null;
            // Builtin font names are tried in turn, with any exception swallowed. The last resort
            // is an OS Arial font.
            try { f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); } catch (System.Exception) { }
            if (f == null) try { f = Resources.GetBuiltinResource<Font>("Arial.ttf"); } catch (System.Exception) { }
            if (f == null) f = Font.CreateDynamicFontFromOSFont("Arial", 32);
            tm.font = f;
            // TextMesh brings its own MeshRenderer, which this lookup relies on.
            go.GetComponent<MeshRenderer>().sharedMaterial = TextMaterial(f);
            // The plate: a gold rounded-rectangle outline around a near-black
            // fill, coloured by its vertices, just behind the text. Meshes of
            // the same size are shared across labels.
            var bg = new GameObject("Plate"); bg.transform.SetParent(go.transform, false);
            // The plate sits 0.02 along local z from the text, so the two do not z-fight.
            bg.transform.localPosition = new Vector3(0, 0, 0.02f);
            // The plate is 0.24 wider than the text width and 0.16 taller than the lines.
            bg.AddComponent<MeshFilter>().sharedMesh = RoundedPlate(worldWidth + 0.24f,
                lineHeight*lines.Length + 0.16f, tail);
            bg.AddComponent<MeshRenderer>().sharedMaterial = PlateMaterial();
            var bb = go.AddComponent<Billboard>(); bb.maxDist = maxDist;
            // A fixed-facing label stops rotating and is turned 180 degrees about Y instead.
            if (!billboard) {
                bb.rotate = false;
                go.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            }
            return go;
        }
        // Label text uses the program's own text shader with the font's
        // atlas when that shader is present; Font.textureRebuilt keeps the
        // atlas current. Without it the font's own material is used.
        private static Material TextMaterial(Font f) {
            // The cache is keyed on the font. Passing a different font builds a new material and
            // replaces the cached one.
            if (textMat != null && textFont == f) return textMat;
            var sh = Shader.Find("DragonWars/LabelText");
            // When the shader is missing, nothing is cached, so each call searches for it again.
            if (sh == null) return f.material;
            textMat = new Material(sh) { mainTexture = f.material.mainTexture };
            textFont = f;
            // After Unity rebuilds the font's dynamic atlas, this takes the atlas texture
            // reference again, so the label material draws the current glyphs.
            Font.textureRebuilt += font => { if (font == textFont && textMat != null) textMat.mainTexture = font.material.mainTexture; };
            return textMat;
        }
        private static Material PlateMaterial() {
            // One material serves all plates. Sprites/Default shows the vertex colours that give
            // the plate its gold border and dark fill.
            if (plateMat == null) plateMat = new Material(Shader.Find("Sprites/Default"));
            return plateMat;
        }
        // Points around a rounded rectangle, counter-clockwise, with
        // `seg` + 1 samples per corner.
        private static List<Vector3> RoundedRing(float w, float h, float r, int seg) {
            var ring = new List<Vector3>();
            // hw and hh are the centres of the corner arcs. They clamp to zero when r reaches half
            // the width or height.
            float hw = Mathf.Max(0f, w*0.5f - r), hh = Mathf.Max(0f, h*0.5f - r);
            // The quadrants run top-right, top-left, bottom-left, bottom-right. Each arc covers
            // q*90 to q*90 + 90 degrees.
            float[] sx = { 1, -1, -1,  1 }, sy = { 1, 1, -1, -1 };
            for (int q=0; q<4; q++)
                for (int k=0; k<=seg; k++) {
                    // With seg = 8 the step is 11.25 degrees, giving 9 points per corner and 36 in
                    // the ring. The gap between two corners becomes a straight side.
                    float a = (q*90 + k*90f/seg) * Mathf.Deg2Rad;
                    ring.Add(new Vector3(sx[q]*hw + Mathf.Cos(a)*r, sy[q]*hh + Mathf.Sin(a)*r, 0));
                }
            return ring;
        }
        private static Mesh RoundedPlate(float w, float h, bool tail) {
            // The key rounds to hundredths, so sizes within about 0.005 share one mesh.
            string key = Mathf.RoundToInt(w*100f) + "x" + Mathf.RoundToInt(h*100f) + (tail ? "t" : "");
            Mesh existing;
            // The != null test also catches a cached mesh that Unity has destroyed; that mesh is
            // rebuilt.
            if (plateMeshes.TryGetValue(key, out existing) && existing != null) return existing;
            // The corner radius is at most 0.17 and stays just under half the shorter side, so
            // short plates still round correctly.
            float r = Mathf.Min(0.17f, Mathf.Min(h*0.5f - 0.002f, w*0.5f - 0.002f));
            // The inner ring is inset by 0.03 on each side. Its radius is 0.03 smaller, but never
            // below 0.01.
            var outer = RoundedRing(w, h, r, 8); var inner = RoundedRing(w - 0.06f, h - 0.06f, Mathf.Max(0.01f, r - 0.03f), 8);
            Color gold = new Color(0.92f, 0.74f, 0.36f, 1f), black = new Color(0.10f, 0.07f, 0.05f, 0.95f);
            var verts = new List<Vector3>(); var cols = new List<Color>(); var tris = new List<int>();
            int n = outer.Count;
            for (int i=0; i<n; i++) { verts.Add(outer[i]); cols.Add(gold); }
            for (int i=0; i<n; i++) { verts.Add(inner[i]); cols.Add(gold); }
            // The border is a strip of two triangles per ring step between outer point i and inner
            // point i. Index n + i addresses the inner copy.
            for (int i=0; i<n; i++) { int a=i, b=(i+1)%n; tris.Add(a); tris.Add(b); tris.Add(n+a); tris.Add(n+a); tris.Add(b); tris.Add(n+b); }
            int center = verts.Count; verts.Add(Vector3.zero); cols.Add(black);
            // The fill uses a second copy of the inner ring coloured black. Shared vertices would
            // blend gold into the fill.
            int fillStart = verts.Count; for (int i=0; i<n; i++) { verts.Add(inner[i]); cols.Add(black); }
            // The fill is a fan from the centre vertex over consecutive inner points.
            for (int i=0; i<n; i++) { tris.Add(center); tris.Add(fillStart+i); tris.Add(fillStart+(i+1)%n); }
            if (tail) { // downward pointer under the bottom edge
                float by = -h*0.5f;
                int t = verts.Count;
                // The gold pointer is 0.18 wide and tips 0.11 below the bottom edge. It overlaps
                // the plate by 0.002 to avoid a seam.
                verts.Add(new Vector3(-0.09f, by + 0.002f, 0)); verts.Add(new Vector3(0.09f, by + 0.002f, 0)); verts.Add(new Vector3(0, by - 0.11f, 0));
                for (int j=0; j<3; j++) cols.Add(gold);
                tris.Add(t); tris.Add(t+1); tris.Add(t+2);
                int u = verts.Count;
                // A smaller black triangle, added after the gold one, fills the pointer. It leaves
                // a gold rim about 0.03 wide.
                verts.Add(new Vector3(-0.06f, by + 0.03f + 0.002f, 0)); verts.Add(new Vector3(0.06f, by + 0.03f + 0.002f, 0)); verts.Add(new Vector3(0, by - 0.075f, 0));
                for (int j=0; j<3; j++) cols.Add(black);
                tris.Add(u); tris.Add(u+1); tris.Add(u+2);
            }
            var mesh = new Mesh { name = "RoundedPlate " + key };
            mesh.SetVertices(verts); mesh.SetColors(cols); mesh.SetTriangles(tris, 0);
            // Only bounds are computed. The vertex-coloured sprite shader needs no normals.
            mesh.RecalculateBounds();
            plateMeshes[key] = mesh;
            return mesh;
        }
        // Greedy word wrap on single spaces; long words stay whole.
        private static string Wrap(string s, int width) {
            string[] words = s.Split(' ');
            var sb = new System.Text.StringBuilder();
            int col = 0;
            foreach (string w in words) {
                // Worked example: width 14, "the old mill road". After "mill", col is 12; 12 + 1 +
                // 4 > 14 breaks, giving "the old mill\nroad". A word at col 0 is added even if too
                // long.
                if (col + 1 + w.Length > width && col > 0) { sb.Append('\n'); col = 0; }
                else if (col > 0) { sb.Append(' '); col++; }
                sb.Append(w); col += w.Length;
            }
            return sb.ToString();
        }
        // Striped texture for banners: two-pixel stripes of the colour and cream.
        private static Texture2D StripeTexture(Color c) {
            // When Grim is set, the stripe colour is drabbed first. Each call creates a new,
            // uncached texture.
            if (Grim) c = Drab(c);
            var t = new Texture2D(16,4,TextureFormat.RGBA32,false) { filterMode=FilterMode.Point, wrapMode=TextureWrapMode.Repeat };
            for (int x=0;x<16;x++) for (int y=0;y<4;y++)
                t.SetPixel(x,y, (x/2)%2==0 ? c : new Color(0.93f,0.9f,0.82f));
            t.Apply(); return t;
        }
        // Half-desaturated, darker and browner version of a colour.
        public static Color Drab(Color c) {
            // Weights 0.3, 0.59 and 0.11 give a luminance grey. The colour moves 55% toward it,
            // then blue is cut most. Pure red becomes (0.492, 0.125, 0.112).
            float grey = c.r * 0.3f + c.g * 0.59f + c.b * 0.11f;
            Color mixed = Color.Lerp(c, new Color(grey, grey, grey), 0.55f);
            return new Color(mixed.r * 0.8f, mixed.g * 0.76f, mixed.b * 0.68f, c.a);
        }

        // ---- Slum ----

        // The slum dressing: ground decals, wall decals, props and falling ash.
        public static void SlumScene(GameObject root, MapData m, List<DungeonBuilder.SlumEdgeInfo> edges) {
            var sx = new GameObject("Slum").transform; sx.SetParent(root.transform, false);
            // Ground decals are built first, then wall decals from edges, then props, then the
            // ash.
            SlumGround(sx, m);
            SlumDecals(sx, edges);
            SlumProps(sx, m, edges);
            AshFall(sx);
        }

        /// <summary>
        /// Reads 10 bits of h starting at shift, scaled to 0..1; 1023 maps to 1. Nearby shifts
        /// overlap bits, so their values are related.
        /// </summary>
        private static float R01(int h, int shift) { return ((h >> shift) & 1023) / 1023f; }

        private static void SlumGround(Transform parent, MapData m) {
            // Three decal layers (stains, sewage, puddles); each quad's
            // rotation, offset and size come from bits of a cell hash.
            var stains = new Slum.DecalMesh(); var sewage = new Slum.DecalMesh(); var wet = new Slum.DecalMesh();
            var white = Color.white;
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++) {
                    Vector3 c = DungeonBuilder.CellCenter(x, y);
                    // cl is bits 4-6 of Byte1, 0..7. Only cl == 0 allows the open-ground slurry
                    // patch.
                    int h = Hash(x, y, 6100), cl = (m.Byte1(x, y) >> 4) & 7;
                    // One rotation per cell is shared by that cell's stain, slurry and puddle
                    // quads.
                    float rot = R01(h, 3) * 360f;
                    Vector3 du = Quaternion.Euler(0, rot, 0) * Vector3.right,
                            dv = Quaternion.Euler(0, rot, 0) * Vector3.forward;
                    // Some cells: a stain smudged into the stone.
                    if (h % 100 < 24) stains.Quad(c + new Vector3((R01(h,5) - .5f)*0.9f, 0.006f, (R01(h,9) - .5f)*0.9f),
                        du, dv, Vector3.up, 2.2f + R01(h,13)*1.6f, 2f + R01(h,17)*1.4f,
                        new Vector4(0, 0, 1, 1), white);
                    // Sewage and puddles are laid only where Byte2 is zero.
                    if (m.Byte2(x, y) != 0) continue;
                    // Sewage runs along corridors between two facing walls;
                    // elsewhere the odd slurry patch on open ground.
                    var kn = EdgeType(m, x, y, 0); bool n0 = kn == 1 || kn == 3;
                    kn = EdgeType(m, x, y, 2); bool s0 = kn == 1 || kn == 3;
                    kn = EdgeType(m, x, y, 1); bool e0 = kn == 1 || kn == 3;
                    kn = EdgeType(m, x, y, 3); bool w0 = kn == 1 || kn == 3;
                    // ax means walls on sides 0 and 2 only, so the run follows X. az means walls
                    // on sides 1 and 3 only, so it follows Z.
                    bool ax = n0 && s0 && !e0 && !w0, az = e0 && w0 && !n0 && !s0;
                    // Hashing x >> 1 and y >> 1 makes 2x2 cell blocks pass or fail together, so
                    // runs stay continuous. An 85% per-cell test then leaves some gaps.
                    if ((ax || az) && Hash(x >> 1, y >> 1, 6200) % 100 < 55 && h % 100 < 85) {
                        Vector3 along = ax ? Vector3.right : Vector3.forward, across = ax ? Vector3.forward : Vector3.right;
                        // off is 0 to 2.59 in steps of 0.37. It shifts the strip's u range so
                        // neighbouring runs do not line up.
                        float off = (h % 8) * 0.37f;             // offset into the animated strip
                        float span = 0.50f + R01(h,7) * 0.35f;
                        // The run quad is 2.04 long, a little over a cell, so neighbours overlap.
                        // It is shifted up to 0.175 across the corridor.
                        sewage.Quad(c + Vector3.up*0.011f + across*((R01(h,19) - .5f)*0.35f), along, across,
                            Vector3.up, 2.04f, span,
                            new Vector4(off, 0, off + 1, 1), white);
                    } else if (cl == 0 && h % 3 == 0)
                        sewage.Quad(c + Vector3.up*0.011f, du, dv, Vector3.up, 2.1f,
                            0.7f, new Vector4(.2f, 0, 1.2f, 1), white);
                    // The odd damp patch large as a rug.
                    if ((h >> 4) % 100 < 22)
                        wet.Quad(c + new Vector3((R01(h,21) - .5f) * 1f, 0.016f, (R01(h,25) - .5f) * 1f), du, dv,
                                 Vector3.up, 0.8f + R01(h,11) * 1.1f, 0.7f + R01(h,15) * 0.8f,
                                 new Vector4(0, 0, 1, 1), white);
                }
            // Each layer becomes one object per layer, with its own texture and decal material.
            stains.Spawn(parent, "Stains", Slum.DecalMaterial(Slum.MudTexture(), white, .05f));
            var streak = Slum.DecalMaterial(Slum.StripTexture(), white, .40f);
            var sewageObj = sewage.Spawn(parent, "Sewage", streak);
            // The Creep component is given the same material as the sewage and only added when
            // Spawn returned an object.
            if (sewageObj != null) sewageObj.AddComponent<Slum.Creep>().mat = streak;
            wet.Spawn(parent, "Puddles", Slum.DecalMaterial(Slum.SludgeTexture(), white, .42f));
        }
    }
}
