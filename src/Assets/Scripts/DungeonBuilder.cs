/*
 * Builds the 3D level for one map and sets its lighting. Each cell contributes floor quads, its
 * own north and west edges as walls, doors or town facades, plus ceilings and roofs. These pieces
 * accumulate in Batch buffers grouped by material, and each non-empty batch is turned into one
 * mesh object under a single root. The map id picks a Look through LookFor, which steers edge
 * heights, textures, sky and extra scenery; Atmosphere derives fog, ambient light, skybox and
 * torch strength from the same id. Per-cell and per-edge variety comes from Hash, so the same map
 * rebuilds the same geometry. Slum town maps use static state: BeginSlum sets it before any edge
 * is added, AddEdge routes town edges to SlumEdge while it is set, and SpawnSlum uses it before
 * Build clears it.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DragonWars
{
    public class DungeonBuilder
    {
        /// <summary>
        /// Cell is the world width of one grid cell and sets the cell spacing in CellCenter. Height
        /// is the wall height for the dungeon look and the ceiling height for roofed maps.
        /// </summary>
        public const float Cell = 2f, Height = 2.5f;
        /// <summary>
        /// Offsets by direction index d: 0 steps to y-1, 1 to x+1, 2 to y+1, 3 to x-1. These match
        /// the cases in EdgeType, where d 2 reads the next row's north wall and d 1 reads the next
        /// column's west wall.
        /// </summary>
        static readonly int[] DX = { 0, 1, 0, -1 }, DY = { -1, 0, 1, 0 };
        /// <summary>
        /// One record per edge built by SlumEdge. BeginSlum empties it, and nothing else does, so
        /// it keeps the last slum map's edges after Build returns.
        /// </summary>
        public static readonly List<SlumEdgeInfo> SlumEdges = new List<SlumEdgeInfo>();
        /// <summary>
        /// Non-null only between BeginSlum and the end of a grim Build. AddEdge checks it to send
        /// town edges to SlumEdge.
        /// </summary>
        static SlumBatches slumBatches;
        /// <summary>
        /// Map size saved by BeginSlum so SlumEdge can spot edges on the first row or column or on
        /// the virtual cells past the far sides.
        /// </summary>
        static int slumW, slumH;

        public enum Look { Dungeon, Town, Wilds, Bridge, Ruins, Forest }
        /// <summary>
        /// Where one slum edge lies and what it became. a0..a1 is its span along the run axis, fix
        /// is its fixed coordinate across that axis, and height is hmax from SlumEdge: the full
        /// wall height for standing kinds, the tallest segment for collapsed walls, and the lowest
        /// segment for burnt ones.
        /// </summary>
        public struct SlumEdgeInfo
        {
            public bool alongX, door; public float a0, a1, fix, height;
            public int hx, hy, side; public Slum.Kind kind;
        }
        /// <summary>
        /// Maps an id to a Look by fixed membership tests, checked in this order; any id not listed
        /// gets Dungeon. For example, 84 returns Ruins and 60 returns Dungeon.
        /// </summary>
        public static Look LookFor(int id)
        {
            if (id == 73 || id == 77 || id == 81 || id == 82 || id == 83) return Look.Bridge;
            if (id == 71 || id == 72 || id == 76 || id == 78 || id == 79 || id == 80 ||
                id == 87 || id == 90 || id == 94 || id == 95 || id == 96 || id == 98 ||
                id == 99 || id == 107 || id == 108) return Look.Town;
            if (id == 70 || id == 74 || id == 93 || id == 100 || id == 102) return Look.Wilds;
            if (id == 75 || id == 84 || id == 85 || id == 91) return Look.Ruins;
            return Look.Dungeon;
        }
        /// <summary>
        /// True only for ids above 71 that fall through to Dungeon, so a Dungeon-look id of 71 or
        /// less counts as outdoors. Build uses this for the ceiling and torches, and its negation
        /// decides whether to add sky and sun.
        /// </summary>
        public static bool Indoor(int id) { return id > 71 && LookFor(id) == Look.Dungeon; }

        /// <summary>Lighting by room kind.</summary>
        public static void Palette(int id, out Color wall, out Color floor, out Color fog, out Color ambient)
        {
            // kind selects one of six tint sets; a few ids are pinned to a set, and all other ids
            // spread across sets by hash.
            int kind;
            switch (id)
            {
                case 88: kind = 4; break;
                case 86: kind = 2; break;
                case 89: case 97: kind = 3; break;
                case 92: case 104: kind = 1; break;
                case 101: case 105: kind = 5; break;
                case 109: kind = 2; break;
                // Hash clears the sign bit, so this is always 0..5. A result of 0 falls to the
                // default torchlight branch.
                default: kind = Hash(id, 7, 11) % 6; break;
            }
            switch (kind)
            {
                // wall and floor colours are multiplied into the brick and flagstone textures in
                // Build. fog and ambient feed Atmosphere's default branch.
                case 1: // pale blue
                    wall = new Color(0.70f, 0.8f, 1f); floor = new Color(0.75f, 0.82f, 1f);
                    fog = new Color(0.02f, 0.03f, 0.06f); ambient = new Color(0.12f, 0.14f, 0.20f); break;
                case 2: // viridian
                    wall = new Color(0.72f, 1f, 0.7f); floor = new Color(0.7f, 0.95f, 0.7f);
                    fog = new Color(0.02f, 0.05f, 0.03f); ambient = new Color(0.10f, 0.17f, 0.12f); break;
                case 3: // ember
                    wall = new Color(0.92f, 0.72f, 0.66f); floor = new Color(0.92f, 0.78f, 0.72f);
                    fog = new Color(0.05f, 0.025f, 0.025f); ambient = new Color(0.18f, 0.12f, 0.11f); break;
                case 4: // cool stone
                    wall = new Color(0.62f, 0.62f, 0.76f); floor = new Color(0.55f, 0.55f, 0.68f);
                    fog = new Color(0.025f, 0.025f, 0.06f); ambient = new Color(0.13f, 0.13f, 0.21f); break;
                case 5: // winter
                    wall = new Color(1f, 0.97f, 0.88f); floor = new Color(0.95f, 0.93f, 0.85f);
                    fog = new Color(0.05f, 0.05f, 0.05f); ambient = new Color(0.17f, 0.17f, 0.16f); break;
                default: // dungeon torchlight
                    wall = Color.white; floor = Color.white;
                    fog = new Color(0.030f, 0.020f, 0.040f); ambient = new Color(0.14f, 0.13f, 0.17f); break;
            }
        }

        /// <summary>World mood per look: fog, ambient light, sky and torch strength.</summary>
        public static void Atmosphere(int id, Camera cam, Light torch)
        {
            // Each non-dungeon look gets fixed fog and ambient values. Dungeon-look ids take
            // theirs from Palette, so the same room tint drives walls and lighting.
            Look look = LookFor(id);
            Color fog, amb;
            float fogD, tor;
            switch (look)
            {
                case Look.Bridge:
                    fog = new Color(0.62f, 0.74f, 0.86f); amb = new Color(0.62f, 0.66f, 0.72f);
                    fogD = 0.035f; tor = 0.3f; break;
                case Look.Town:
                    fog = new Color(0.66f, 0.62f, 0.55f); amb = new Color(0.58f, 0.55f, 0.52f);
                    fogD = 0.030f; tor = 0.6f; break;
                case Look.Ruins:
                    // Within Ruins, id 84 alone gets darker blue-grey fog and ambient.
                    fog = id == 84 ? new Color(0.30f, 0.32f, 0.38f) : new Color(0.55f, 0.55f, 0.56f);
                    amb = id == 84 ? new Color(0.28f, 0.30f, 0.36f) : new Color(0.42f, 0.42f, 0.44f);
                    fogD = 0.045f; tor = 0.8f; break;
                case Look.Wilds:
                    fog = new Color(0.55f, 0.66f, 0.7f); amb = new Color(0.38f, 0.44f, 0.46f);
                    fogD = 0.050f; tor = 0.5f; break;
                default:
                    Palette(id, out var w, out var f, out fog, out amb);
                    // These two ids get thinner fog, a stronger torch and ambient scaled by 1.6.
                    // For example, id 88 has Palette kind 4, so its ambient RGB of (0.13, 0.13,
                    // 0.21) becomes (0.208, 0.208, 0.336).
                    bool amberDark = id == 88 || id == 97;
                    fogD = amberDark ? 0.040f : 0.075f;
                    tor = amberDark ? 2.6f : 1.6f;
                    if (amberDark) amb *= 1.6f;
                    break;
            }
            // The mix weights are static on Skies, so they are reset here on every call. Without
            // this reset, a previous slum map's lower weights would carry over.
            Skies.FogMix = 0.85f; Skies.AmbientMix = 0.65f;
            // The slum override replaces the look's values whatever the Look is, including
            // non-town looks that Build does not treat as grim.
            if (Slum.Is(id))
            {
                // Dirt-grey overcast with close weak light, mixing less of the sky colours in.
                fog = new Color(0.30f, 0.25f, 0.21f);
                amb = new Color(0.27f, 0.25f, 0.24f);
                fogD = 0.082f; tor = 1.2f; Skies.FogMix = 0.55f; Skies.AmbientMix = 0.5f;
            }
            SkyDef sky = Skies.Pick(look, id);
            // The base colours are stored on Skies before any dome material is prepared, so Skies
            // holds this map's colours, not the previous map's.
            Skies.BaseFog = fog; Skies.BaseAmbient = amb;
            bool dome = Skies.Available(sky);
            // A dome sky uses the blend material. Otherwise a sky definition's own material is
            // loaded, and a null sky leaves no skybox.
            Material skyMat = dome ? Skies.BlendMaterial()
                : sky != null ? Skies.Load(sky) : null;
            if (dome) Skies.Prime(sky);
            if (skyMat != null && cam != null)
            {
                RenderSettings.skybox = skyMat;
                cam.clearFlags = CameraClearFlags.Skybox;
                // The final fog moves toward the sky's horizon colour by FogMix. At 0.85 it is 85
                // percent horizon; a slum map uses 0.55, keeping more of its dirt-grey base.
                // Ambient follows the same rule with AmbientMix.
                fog = Color.Lerp(fog, dome ? sky.ShownHorizon : sky.horizon, Skies.FogMix);
                amb = Color.Lerp(amb, dome ? sky.ShownAmbient : sky.ambient, Skies.AmbientMix);
            }
            else
            {
                // With no skybox the camera clears to a solid colour, and the fog colour is
                // assigned to it below so the background blends into the distant fog.
                RenderSettings.skybox = null;
                if (cam != null) cam.clearFlags = CameraClearFlags.SolidColor;
            }
            RenderSettings.fog = true;
            // Exponential-squared fog keeps exp(-(distance*density)^2) of a surface's colour. At
            // density 0.075, a wall 10 units away keeps exp(-0.5625), about 57 percent.
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            RenderSettings.fogDensity = fogD;
            RenderSettings.fogColor = fog;
            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = amb;
            if (cam != null) cam.backgroundColor = fog;
            if (torch != null) torch.intensity = tor;
        }

        /// <summary>Origin of cell (x,y) in world space. +x east, -z south.</summary>
        public static Vector3 CellCenter(int cx, int cy)
        {
            // Grid y grows toward negative world z. Cell (3,2) centres at (6,0,-4), and its
            // corners lie Cell/2 either side on x and z.
            return new Vector3(cx * Cell, 0f, -cy * Cell);
        }

        internal static int Hash(int x, int y, int salt)
        {
            // Mixes the three inputs with large odd multipliers that wrap on overflow, then
            // xor-shifts. The final mask clears the sign bit, so every caller's % result is
            // non-negative.
            int h = x * 73856093 ^ y * 19349663 ^ salt * 83492791;
            int t = (h ^ (h >> 13)) * 1274126177; return (t ^ (t >> 16)) & 0x7fffffff;
        }
        /// <summary>Individually-built town buildings: each outside edge can stand a
        /// different height so quarters read as a town rather than a maze lobby.</summary>
        public static float TownH(int x, int y, int side) { return 2.75f + Hash(x, y, side) % 4 * 0.35f; }
        /// <summary>
        /// Ruin walls are 0.9 plus 0..5 steps of 0.25, so 0.9 to 2.15 units tall. The +9 salt keeps
        /// these heights independent of TownH for the same edge.
        /// </summary>
        static float RuinH(int x, int y, int side) { return 0.9f + Hash(x, y, side + 9) % 6 * 0.25f; }
        static int FacadeVar(int x, int y, int side)
        {
            // Edges come in pairs along a building (b and b+1 share a facade), so key
            // the facade on the shared box, not the map edge or same texture would
            // repeat back to back down the length of every street.
            int bx = side == 0 ? x >> 1 : x, by = side == 0 ? y : y >> 1;
            // The result 0..5 indexes Build's six facade batches.
            return Hash(bx, by, side + 40) % 6;
        }
        /// <summary>
        /// Town and Ruins heights vary per edge. Wilds and Bridge use fixed low heights, and every
        /// other look uses the dungeon Height.
        /// </summary>
        static float EdgeH(Look look, int x, int y, int side)
        {
            switch (look) { case Look.Town: return TownH(x, y, side);
                             case Look.Ruins: return RuinH(x, y, side);
                             case Look.Wilds: return 1.0f; case Look.Bridge: return 0.95f; }
            return Height;
        }

        /// <summary>
        /// Returns the wall code on side d of a cell: 0 open, 2 door, other values wall types. Any
        /// cell outside the map, or a side beyond the last row or column, reads as 1 (solid). South
        /// and east sides read the neighbour's north or west wall, so both cells see the same value
        /// for a shared edge.
        /// </summary>
        public static int EdgeType(MapData m, int cx, int cy, int d)
        {
            if (cx < 0 || cy < 0 || cx >= m.width || cy >= m.height) return 1;
            switch (d)
            {
                case 0: return m.NorthWall(cx, cy);
                case 3: return m.WestWall(cx, cy);
                case 2: return cy + 1 < m.height ? m.NorthWall(cx, cy + 1) : 1;
                default: return cx + 1 < m.width ? m.WestWall(cx + 1, cy) : 1;
            }
        }
        /// <summary>
        /// Open edges (0) and doors (2) can be crossed.
        /// </summary>
        static bool Passable(MapData m, int cx, int cy, int d)
        { int t = EdgeType(m, cx, cy, d); return t == 0 || t == 2; }

        /// <summary>Cells of the bridge's deck: the largest open component of the map
        /// rather than the first open cell.</summary>
        public static bool[,] DeckMask(MapData m)
        {
            // comp holds a component id per cell, with 0 meaning not yet visited. size[0] is a
            // placeholder so ids start at 1 and can index size directly.
            var comp = new int[m.width, m.height];
            var size = new List<int> { 0 };
            // Row-major scan that starts a breadth-first flood from every unvisited cell.
            // Walled-off single cells still get their own component.
            for (int y0 = 0; y0 < m.height; y0++)
                for (int x0 = 0; x0 < m.width; x0++)
                    if (comp[x0, y0] == 0)
                    {
                        int id = size.Count; size.Add(0);
                        comp[x0, y0] = id; var q = new Queue<Vector2Int>(); q.Enqueue(new Vector2Int(x0, y0));
                        while (q.Count > 0)
                        {
                            var p = q.Dequeue(); size[id]++;
                            for (int d = 0; d < 4; d++)
                                if (Passable(m, p.x, p.y, d))
                                {
                                    int nx = p.x + DX[d], ny = p.y + DY[d];
                                    // Passable reads the same wall from both cells, so moves are
                                    // symmetric and each cell joins exactly one component.
                                    if (nx >= 0 && ny >= 0 && nx < m.width && ny < m.height && comp[nx, ny] == 0)
                                    { comp[nx, ny] = id; q.Enqueue(new Vector2Int(nx, ny)); }
                                }
                        }
                    }
            // The strict comparison keeps the earlier id on a tie, which is the component whose
            // first cell comes first in row-major order. A map with no cells skips every loop and
            // returns an empty mask.
            int best = 1;
            for (int id = 2; id < size.Count; id++) if (size[id] > size[best]) best = id;
            var m2 = new bool[m.width, m.height];
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                    m2[x, y] = comp[x, y] == best;
            return m2;
        }

        /// <summary>Planks run along the open axis: N/S open -> east-west bars.</summary>
        public static bool DeckRunsNS(MapData m, bool[,] deck, int cx, int cy)
        {
            // ns is set when the cell opens north or south onto another deck cell, and ew likewise
            // for east and west.
            bool ns = (Passable(m, cx, cy, 0) && cy > 0 && deck[cx, cy - 1]) ||
                      (Passable(m, cx, cy, 2) && cy + 1 < m.height && deck[cx, cy + 1]);
            bool ew = (Passable(m, cx, cy, 1) && cx + 1 < m.width && deck[cx + 1, cy]) ||
                      (Passable(m, cx, cy, 3) && cx > 0 && deck[cx - 1, cy]);
            // Open only along N/S gives true, and open both ways lets a hash bit choose. Open only
            // east-west, or not open at all, gives false, and Build then lays floor[1] planks the
            // other way.
            return (ns && !ew) || (ns && ew && (Hash(cx, cy, 3) & 1) == 0);
        }

        public static GameObject Build(MapData m, bool roofed)
        {
            // Everything below branches on the Look and on grim, and both follow from the map id
            // alone.
            Look look = LookFor(m.id);
            roofed = Indoor(m.id);
            // grim needs both a slum id and the Town look. A slum id under another look only
            // changes Atmosphere, not the geometry.
            bool grim = Slum.Is(m.id) && look == Look.Town;
            Scenery.Grim = grim;
            // Clearing slumBatches on non-grim builds stops AddEdge from routing edges to SlumEdge
            // with a previous map's state.
            if (grim) BeginSlum(m); else slumBatches = null;
            var root = new GameObject("Dungeon");
            Scenery.Map = m;

            // Wall batches are indexed by wall code clamped to 1..3 in AddEdge. Index 0 is never
            // filled, and the material loop starts at 1.
            var walls = new Batch[4]; for (int i = 0; i < 4; i++) walls[i] = new Batch();
            var facade = new Batch[6]; for (int i = 0; i < facade.Length; i++) facade[i] = new Batch();
            var trim = new Batch(); var doors = new Batch();
            // Floor batches 0..7 match the three-bit variant taken from Byte1. Batch 0 also holds
            // water and pond cells, and batch 1 holds east-west bridge planks.
            var floor = new Batch[8]; for (int i = 0; i < 8; i++) floor[i] = new Batch();
            var deck = new Batch(); var ceil = new Batch(); var roofs = new Batch();
            // Roofs over the bridge decking.
            var bridgeRoof = new Batch();
            float w2 = Cell / 2f;
            // Only bridge maps need the deck mask. It stays null otherwise and is read only inside
            // bridge branches.
            var deckCells = look == Look.Bridge ? DeckMask(m) : null;

            for (int cy = 0; cy < m.height; cy++)
            {
                for (int cx = 0; cx < m.width; cx++)
                {
                    Vector3 c = CellCenter(cx, cy);
                    // The four corners of the cell, in order round its perimeter at ground level,
                    // as Batch.Emit expects.
                    var nw = new Vector3(c.x - w2, 0, c.z - w2);
                    var sw = new Vector3(c.x - w2, 0, c.z + w2);
                    var se = new Vector3(c.x + w2, 0, c.z + w2);
                    var ne = new Vector3(c.x + w2, 0, c.z - w2);

                    if (look == Look.Bridge)
                    {
                        // Deck cells get planks, laid in one of two directions as DeckRunsNS
                        // decides. Non-deck cells become water with world-space UVs at 1/14, so
                        // the water texture runs on across neighbouring cells.
                        if (deckCells[cx, cy])
                        {
                            if (DeckRunsNS(m, deckCells, cx, cy)) deck.QuadT(nw, sw, se, ne);
                            else floor[1].Quad(nw, sw, se, ne, 1, 1);   // bars run east-west
                            // A pitched roof over each deck cell, ridge along the deck.
                            if (DeckRunsNS(m, deckCells, cx, cy))
                                RoofX(bridgeRoof, c.x, c.z - w2, c.z + w2, 0.95f, 2.65f, 1.45f);
                            else RoofZ(bridgeRoof, c.x - w2, c.x + w2, c.z, 0.95f, 2.65f, 1.45f);
                        }
                        else floor[0].QuadWorld(nw, sw, se, ne, 1f / 14f);  // drowned cell
                    }
                    else
                    {
                        // The floor variant is bits 4 to 6 of Byte1. For example, 0x35 gives
                        // (0x35>>4)&7 = 3, so the cell goes into floor[3].
                        int fhash = m.Byte1(cx, cy);
                        int fvar = (fhash >> 4) & 7;
                        // Map 70's variant-0 cells become pond water. Grim maps use world UVs at
                        // 1/4, so their ground texture repeats every 4 units, two cells. All other
                        // floors map the whole texture onto each cell.
                        if (m.id == 70 && fvar == 0)
                            floor[0].QuadWorld(nw, sw, se, ne, 1f / 14f);   // pond
                        else if (grim)
                            floor[fvar].QuadWorld(nw, sw, se, ne, 1f / 4f);
                        else
                            floor[fvar].Quad(nw, sw, se, ne, 1, 1);
                    }
                    // The ceiling is a flat quad at Height over every cell of a roofed map,
                    // whatever its walls.
                    if (roofed) ceil.Quad(new Vector3(nw.x, Height, nw.z), new Vector3(sw.x, Height, sw.z),
                                          new Vector3(se.x, Height, se.z), new Vector3(ne.x, Height, ne.z), 1, 1);

                    // Bridge maps get floors and decking only; no edges are built.
                    if (look == Look.Bridge) continue;

                    // Each cell builds only its own north and west edges, so every interior edge
                    // is made once. The rows and columns on the far sides are closed separately
                    // below.
                    int nE = m.NorthWall(cx, cy), wE = m.WestWall(cx, cy);
                    // Side 0 marks north edges, which run along x at the cell's +z boundary. Side
                    // 1 marks west edges, which run along z at its -x boundary.
                    if (nE != 0) AddEdge(look, walls, facade, trim, doors, roofs, true, nE,
                        c.x - w2, c.x + w2, c.z + w2, cx, cy, 0);
                    if (wE != 0) AddEdge(look, walls, facade, trim, doors, roofs, false, wE,
                        c.z - w2, c.z + w2, c.x - w2, cx, cy, 1);
                    if (look != Look.Wilds)
                    {
                        // Outside Wilds, an open edge on the first row or column gets a doorway
                        // (code 2) rather than being left as a gap. Wilds maps keep those edges
                        // open.
                        if (cy == 0 && nE == 0) AddEdge(look, walls, facade, trim, doors, roofs, true, 2,
                            c.x - w2, c.x + w2, c.z + w2, cx, cy, 0);
                        if (cx == 0 && wE == 0) AddEdge(look, walls, facade, trim, doors, roofs, false, 2,
                            c.z - w2, c.z + w2, c.x - w2, cx, cy, 1);
                    }
                    // No cell lies past the last row or column to supply those edges, so a solid
                    // code-1 wall is added there and keyed to the virtual cell cy+1 or cx+1.
                    if (cy == m.height - 1) AddEdge(look, walls, facade, trim, doors, roofs, true, 1,
                        c.x - w2, c.x + w2, c.z - w2, cx, cy + 1, 0);
                    if (cx == m.width - 1) AddEdge(look, walls, facade, trim, doors, roofs, false, 1,
                        c.z - w2, c.z + w2, c.x + w2, cx + 1, cy, 1);
                }
            }

            // Wall tints per level region: keep the dungeon's recognisable stone look.
            Color[] tints = { Color.white, new Color(0.85f, 0.8f, .72f), new Color(0.72f, 0.5f, .3f), new Color(0.95f, .78f, .4f) };
            // Gives each wall code a texture by look. Dungeon bricks combine a per-code tint with
            // Palette's wall colour. Spawn skips any batch that stayed empty, such as all of them
            // on Town maps, where edges go to facades.
            for (int i = 1; i < 4; i++)
            {
                Texture2D t;
                if (look == Look.Wilds) t = i == 2
                        ? ProceduralArt.Planks(new Color(0.55f, 0.38f, 0.22f), 3)
                        : ProceduralArt.Foliage(new Color(0.20f, 0.46f, 0.20f), 5 * i, false);
                else if (look == Look.Ruins)
                    t = ProceduralArt.Bricks(new Color(0.5f, .5f, .48f) * (i == 2 ? 0.8f : 1f), 13 * i);
                else if (look == Look.Town)
                    t = ProceduralArt.Planks(new Color(0.62f, 0.40f, 0.22f), 3);
                else
                    { Palette(m.id, out var wall, out _, out _, out _); t = ProceduralArt.Bricks(tints[i] * wall, 11 * i); }
                Spawn(root, "Walls" + i, walls[i], MakeMaterial(t, 1));
            }
            // Only facade variants that received quads get a material. Its seed is id*5+variant,
            // so map 90 variant 2 uses seed 452.
            for (int i = 0; i < facade.Length; i++)
                if (facade[i].v.Count > 0)
                    Spawn(root, "Facade" + i, facade[i], MakeMaterial(
                        grim ? Facades.MakeSlum(i, m.id * 5 + i) : Facades.Make(i, m.id * 5 + i), 1));
            Spawn(root, "Trim", trim, MakeMaterial(ProceduralArt.Bricks(
                grim ? new Color(.40f, .37f, .34f) : new Color(0.66f, 0.64f, 0.6f), 77), 1));
            Spawn(root, "Doors", doors, MakeMaterial(ProceduralArt.Planks(
                grim ? new Color(.28f,.18f,.11f) : new Color(0.5f, 0.32f, 0.18f), 12), 1));
            var floorTints = new[] { new Color(0.55f, .55f, .55f), new Color(0.35f, .6f, .3f),
                                     new Color(0.3f, 0.45f, .75f), new Color(0.65f, 0.55f, .35f),
                                     new Color(0.7f, 0.4f, .35f), new Color(0.55f, 0.4f, .7f),
                                     new Color(0.35f, .65f, .65f), new Color(.65f, .65f, .65f) };
            // Floor textures are chosen by look and variant. Town cobbles shift 25 percent toward
            // the variant's tint, except variants 0 and 3, which keep the base colour.
            for (int i = 0; i < 8; i++)
                if (floor[i].v.Count > 0)
                {
                    Texture2D t; bool water = false;
                    if (grim) t = Slum.GroundTexture();
                    else if (look == Look.Town)
                        t = ProceduralArt.Cobbles(Color.Lerp(new Color(0.66f, 0.62f, 0.56f), floorTints[i],
                            i == 0 || i == 3 ? 0f : 0.25f), 5 + i);
                    else if (look == Look.Wilds && m.id == 70 && i == 0)
                    { t = ProceduralArt.Water(new Color(.05f, .18f, .4f), new Color(.55f, .78f, .95f), 3); water = true; }
                    else if (look == Look.Wilds && m.id == 70 && i == 2)
                        t = ProceduralArt.Foliage(new Color(.5f, .42f, .3f), 5 + i, true);
                    else if (look == Look.Wilds)
                        t = ProceduralArt.Foliage(i == 3 || i == 4 ? new Color(.42f, .34f, .22f) : new Color(.20f, .40f, .16f), 5 + i, true);
                    else if (look == Look.Ruins)
                        t = (i == 0 || i == 7) ? ProceduralArt.Cobbles(new Color(.5f, .5f, .48f), 5 + i)
                                               : ProceduralArt.Foliage(new Color(.24f, .40f, .20f), 5 + i, true);
                    else if (look == Look.Bridge)
                    {
                        if (i == 1) t = ProceduralArt.Planks(new Color(0.55f, 0.38f, 0.22f), 2);
                        else { t = ProceduralArt.Water(new Color(.05f, .20f, .38f), new Color(.6f, .82f, .95f), 5); water = true; }
                    }
                    else
                    { Palette(m.id, out _, out var f, out _, out _);
                      t = ProceduralArt.Flagstones(floorTints[i] * f, 5 + i); }
                    // MakeMaterial's smooth factor gives water a glossiness of 0.72 (0.08*9)
                    // against 0.08 for every other surface.
                    var fm = MakeMaterial(t, water ? 9 : 1);
                    // On grim maps, Slum supplies each variant's tint and gloss, overriding the
                    // material defaults.
                    if (grim) { fm.color = Slum.GroundTint(i); if (fm.HasProperty("_Glossiness")) fm.SetFloat("_Glossiness", Slum.GroundGloss(i)); }
                    var go = Spawn(root, "Floor" + i, floor[i], fm);
                    // Spawn returns null for an empty batch, so only a built water object gets a
                    // WaterScroll on its shared material. On bridge maps that water drops 0.45
                    // below the deck level.
                    if (water && go != null)
                    {
                        go.AddComponent<WaterScroll>().mat = go.GetComponent<MeshRenderer>().sharedMaterial;
                        // Bankside water sits below the bank's own ground plane.
                        if (look == Look.Bridge) go.transform.position = new Vector3(0, -0.45f, 0);
                    }
                }
            // DeckNS holds the deck cells that run north-south; the planks with rotated UVs were
            // added through QuadT.
            if (deck.v.Count > 0)
                Spawn(root, "DeckNS", deck, MakeMaterial(ProceduralArt.Planks(new Color(0.55f, 0.38f, 0.22f), 2), 1));
            if (roofed) Spawn(root, "Roof", ceil, MakeMaterial(ProceduralArt.Flagstones(
                new Color(.4f, .38f, .42f), 99), 1));
            if (roofs.v.Count > 0) Spawn(root, "Roofs", roofs, MakeMaterial(ProceduralArt.Cobbles(new Color(.7f, .3f, .2f), 21), 1));
            if (bridgeRoof.v.Count > 0)
                Spawn(root, "BridgeRoof", bridgeRoof, MakeMaterial(ProceduralArt.Planks(
                    new Color(0.34f, 0.22f, 0.14f), 41), 1));

            if (grim) SpawnSlum(root);
            // This condition is the exact negation of Indoor, so every map except an indoor
            // dungeon gets sky and sun.
            if (look != Look.Dungeon || m.id <= 71) Scenery.SkyAndSun(root, look, m.id);
            if (!grim) Scenery.Props(root, m, look);
            if (look == Look.Bridge)
            {
                // A Unity plane is 10 units square, so scale 20 makes it 200 units across, centred
                // on the map. At -0.47 it sits just under the bankside water at -0.45, and its
                // texture is repeated 14 times each way.
                Vector3 mid = CellCenter(m.width / 2, m.height / 2);
                var river = GameObject.CreatePrimitive(PrimitiveType.Plane);
                // Object.Destroy removes the collider at the end of the frame, leaving the river
                // purely visual.
                Object.Destroy(river.GetComponent<Collider>()); river.name = "River";
                river.transform.SetParent(root.transform, false);
                river.transform.position = new Vector3(mid.x, -0.47f, mid.z);
                river.transform.localScale = new Vector3(20f, 1f, 20f);
                var riverMat = MakeMaterial(ProceduralArt.Water(new Color(.05f, .20f, .38f),
                    new Color(.6f, .82f, .95f), 5), 9);
                riverMat.mainTextureScale = new Vector2(14f, 14f);
                river.GetComponent<MeshRenderer>().sharedMaterial = riverMat;
                river.AddComponent<WaterScroll>().mat = riverMat;
                AddBridgeDetails(root, m, deckCells);
            }
            if (look == Look.Town)
            {
                if (grim) Scenery.SlumScene(root, m, SlumEdges); else Scenery.TownExtras(root, m);
                // Crowd size is map area / 55 clamped to 5..18. A 20x16 map gives 320/55 = 5, and
                // a 40x30 map gives 21, cut to 18.
                Scenery.Crowd(root, m, Mathf.Clamp(m.width * m.height / 55, 5, 18));
            }
            // SpawnSlum has already used the slum batches, so clearing them here ends slum routing
            // for any later edges.
            if (grim) slumBatches = null;
            if (look == Look.Wilds) Scenery.Treeline(root, m);
            if (Indoor(m.id)) { Scenery.Torches(root, m); Scenery.DungeonDressing(root, m); }
            return root;
        }

        /// <summary>
        /// Growing vertex, UV and index lists for one mesh. Every piece of level geometry passes
        /// through one of these before Spawn turns it into an object.
        /// </summary>
        sealed class Batch
        {
            public readonly List<Vector3> v = new List<Vector3>();
            public readonly List<Vector2> uv = new List<Vector2>();
            public readonly List<int> tri = new List<int>();

            void Emit(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
            {
                // Each quad is written twice, the second time in reverse order, so it shows from
                // both sides. Each quad therefore costs 8 vertices and 4 triangles. The two copies
                // have separate vertices, so RecalculateNormals gives each face its own normals.
                for (int pass = 0; pass < 2; pass++)
                {
                    int i = v.Count;
                    if (pass == 0)
                    { v.Add(a); v.Add(b); v.Add(c); v.Add(d); uv.Add(ua); uv.Add(ub); uv.Add(uc); uv.Add(ud); }
                    else
                    { v.Add(d); v.Add(c); v.Add(b); v.Add(a); uv.Add(ud); uv.Add(uc); uv.Add(ub); uv.Add(ua); }
                    // Fan triangulation (i,i+1,i+2) and (i,i+2,i+3) assumes a, b, c and d go round
                    // the quad in order.
                    tri.Add(i); tri.Add(i + 1); tri.Add(i + 2);
                    tri.Add(i); tri.Add(i + 2); tri.Add(i + 3);
                }
            }

            /// <summary>
            /// The texture repeats uScale times from a to b and vScale times from b to c.
            /// </summary>
            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float uScale, float vScale)
            {
                Emit(a, b, c, d,
                     new Vector2(0, 0), new Vector2(uScale, 0), new Vector2(uScale, vScale), new Vector2(0, vScale));
            }

            /// <summary>UVs taken from world position, so neighbouring cells share one
            /// texture density and tile without seams.</summary>
            public void QuadWorld(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float scale)
            {
                Emit(a, b, c, d,
                     new Vector2(a.x, a.z) * scale, new Vector2(b.x, b.z) * scale,
                     new Vector2(c.x, c.z) * scale, new Vector2(d.x, d.z) * scale);
            }

            /// <summary>
            /// Maps a sub-rectangle of the texture. Split or partial walls use it so each piece
            /// shows the texture region a full wall would show at that spot.
            /// </summary>
            public void QuadRect(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float u0, float v0, float u1, float v1)
            {
                Emit(a, b, c, d, new Vector2(u0, v0), new Vector2(u1, v0), new Vector2(u1, v1), new Vector2(u0, v1));
            }

            public void Box(Vector3 c, Vector3 s)
            {
                // h is the half-size, and the eight corners are named by their sign on x, y and z.
                // UVs repeat once per 2 units, so a 0.45-wide face gets 0.225.
                var h = s * 0.5f;
                var v000 = c + new Vector3(-h.x, -h.y, -h.z); var v100 = c + new Vector3(h.x, -h.y, -h.z);
                var v110 = c + new Vector3(h.x, h.y, -h.z); var v010 = c + new Vector3(-h.x, h.y, -h.z);
                var v001 = c + new Vector3(-h.x, -h.y, h.z); var v101 = c + new Vector3(h.x, -h.y, h.z);
                var v111 = c + new Vector3(h.x, h.y, h.z); var v011 = c + new Vector3(-h.x, h.y, h.z);
                Quad(v000, v100, v110, v010, s.x * 0.5f, s.y * 0.5f);
                Quad(v101, v001, v011, v111, s.x * 0.5f, s.y * 0.5f);
                Quad(v001, v000, v010, v011, s.z * 0.5f, s.y * 0.5f);
                Quad(v100, v101, v111, v110, s.z * 0.5f, s.y * 0.5f);
                Quad(v010, v110, v111, v011, s.x * 0.5f, s.z * 0.5f);
                Quad(v001, v101, v100, v000, s.x * 0.5f, s.z * 0.5f);
            }

            /// <summary>
            /// The UVs here are turned a quarter turn from Quad's, so the plank texture runs across
            /// the other axis without a second texture.
            /// </summary>
            public void QuadT(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                Emit(a, b, c, d,
                     new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(1f, 0f));
            }

            public Mesh ToMesh()
            {
                // 32-bit indices let one batch pass 65,535 vertices. At 8 vertices per quad, that
                // limit would be reached at 8,192 quads, which a large floor batch can exceed.
                var m = new Mesh { indexFormat = IndexFormat.UInt32 };
                m.SetVertices(v); m.SetUVs(0, uv); m.SetTriangles(tri, 0);
                m.RecalculateNormals(); m.RecalculateBounds(); return m;
            }
        }

        static void AddEdge(Look look, Batch[] walls, Batch[] facade, Batch trim, Batch leaves, Batch gables, bool alongX, int type,
            float a0, float a1, float fix, int hx, int hy, int side)
        {
            // On grim maps every town edge is handed to SlumEdge. The leaves batch (Build's doors)
            // and facade batches are passed on, and the gables batch is not used.
            if (slumBatches != null && look == Look.Town) { SlumEdge(facade, trim, leaves, alongX, type, a0, a1, fix, hx, hy, side); return; }
            float hh = EdgeH(look, hx, hy, side);
            bool door = type == 2;
            // In the wild, doorways stand at 2.6 rather than the 1.0 Wilds wall height.
            if (look == Look.Wilds & door) hh = 2.6f;
            // Town edges get a facade quad or a TownDoor, then a pitched roof of their own. They
            // never touch the walls batches.
            if (look == Look.Town)
            {
                int fv = FacadeVar(hx, hy, side);
                if (door) { TownDoor(facade[fv], trim, leaves, alongX, a0, a1, fix, hh); }
                else if (alongX) facade[fv].Quad(new Vector3(a0, 0, fix), new Vector3(a1, 0, fix),
                     new Vector3(a1, hh, fix), new Vector3(a0, hh, fix), 1, 1);
                else facade[fv].Quad(new Vector3(fix, 0, a0), new Vector3(fix, 0, a1),
                     new Vector3(fix, hh, a1), new Vector3(fix, hh, a0), 1, 1);
                // Each building gets a pitched roof of its own height this side, so the town
                // skyline breaks up instead of reading as one flat-topped wall contour.
                float r = 0.85f + Hash(hx, hy, side + 5) % 3 * 0.18f;
                // The roof's eaves sit at the facade top, 0.5 either side of the wall, and its
                // ridge is 0.85, 1.03 or 1.21 above them.
                if (alongX) RoofZ(gables, a0, a1, fix, r, hh, 0.5f);
                else RoofX(gables, fix, a0, a1, r, hh, 0.5f);
                return;
            }
            // vScale of hh/2 repeats the wall texture once per 2 units of height, the same rate as
            // across, so a 2.5-high wall shows it 1.25 times.
            float vScale = hh * 0.5f;
            // Codes above 3 share walls[3]. Build only calls this with non-zero codes, so index 0
            // is never chosen.
            var b = walls[Mathf.Clamp(type, 1, 3)];
            if (door)
            {
                if (alongX) DoorZ(b, a0, a1, fix, hh, vScale);
                else DoorX(b, fix, a0, a1, hh, vScale);
                return;
            }
            if (alongX) b.Quad(new Vector3(a0, 0, fix), new Vector3(a1, 0, fix), new Vector3(a1, hh, fix), new Vector3(a0, hh, fix), 1, vScale);
            else b.Quad(new Vector3(fix, 0, a0), new Vector3(fix, 0, a1), new Vector3(fix, hh, a1), new Vector3(fix, hh, a0), 1, vScale);
            if (look == Look.Ruins && !door)
            {
                // Collapsed wall: a few upright fragments on top and some slumped stone
                // along its base.
                int rnd = Hash(hx, hy, side + 70);
                // Between 1 and 3 fragments. Each takes a 4-bit position u across the span, inset
                // 0.2 from the ends, a height from 0.18 to 0.53 and a width from 0.30 to 0.58. Its
                // box centre sits half its height above the wall top.
                int frags = 1 + rnd % 3;
                for (int f = 0; f < frags; f++)
                {
                    float u = (rnd >> (3 + f * 4) & 15) / 15f;
                    float fh = 0.18f + ((rnd >> (5 + f * 3)) & 7) * 0.05f;
                    float fw = 0.30f + ((rnd >> (2 + f * 5)) & 7) * 0.04f;
                    float t = Mathf.Lerp(a0 + 0.2f, a1 - 0.2f, u);
                    Vector3 fc = alongX ? new Vector3(t, hh + fh * 0.5f, fix) : new Vector3(fix, hh + fh * 0.5f, t);
                    b.Box(fc, alongX ? new Vector3(fw, fh, 0.34f) : new Vector3(0.34f, fh, fw));
                }
                // About one edge in three gets a two-stone slump beside its base. Bit 3 chooses
                // which face it falls against, 0.3 out from the wall.
                if (rnd % 3 == 0)
                {
                    float t = Mathf.Lerp(a0 + 0.3f, a1 - 0.3f, (rnd >> 9 & 7) / 7f);
                    float off = ((rnd & 8) == 0) ? 0.30f : -0.30f;
                    Vector3 sc = alongX ? new Vector3(t, 0.13f, fix + off) : new Vector3(fix + off, 0.13f, t);
                    b.Box(sc, new Vector3(0.45f, 0.26f, 0.40f));
                    b.Box(sc + new Vector3(0.18f, 0.20f, 0.10f), new Vector3(0.28f, 0.24f, 0.28f));
                }
            }
        }

        static void TownDoor(Batch face, Batch trim, Batch leaves, bool alongX, float a0, float a1, float fix, float hh)
        {
            // L is the edge length, 2 for a full cell. P maps a distance along the edge and a
            // height to world space for either orientation.
            float L = a1 - a0;
            System.Func<float, float, Vector3> P = (float u, float y) =>
                alongX ? new Vector3(a0 + u, y, fix) : new Vector3(fix, y, a0 + u);
            // Stone jambs and lintel, with the facade carried on above the lintel.
            trim.Quad(P(0f, 0f), P(0.32f, 0f), P(0.32f, hh), P(0f, hh), 0.16f, hh * 0.5f);
            // The jambs are 0.32 wide and full height, and the lintel runs from 2.30 to 2.68.
            trim.Quad(P(L - 0.32f, 0f), P(L, 0f), P(L, hh), P(L - 0.32f, hh), 0.16f, hh * 0.5f);
            trim.Quad(P(0.32f, 2.30f), P(L - 0.32f, 2.30f), P(L - 0.32f, 2.6799998f), P(0.32f, 2.6799998f), 0.7f, 0.20f);
            // The facade strip above the lintel takes the matching part of the texture. With L=2
            // and hh=3.45, u runs 0.16 to 0.84 and v from 0.777 to 1. The strip needs hh above
            // 2.68, which TownH's 2.75 minimum gives.
            face.QuadRect(P(0.32f, 2.6799998f), P(L - 0.32f, 2.6799998f), P(L - 0.32f, hh), P(0.32f, hh),
                0.32f / L, 2.6799998f / hh, 1f - 0.32f / L, 1f);
            // A door leaf swung open from the first jamb, outward.
            Vector3 out_ = alongX ? new Vector3(0, 0, -1) : new Vector3(1, 0, 0);
            Vector3 along = alongX ? new Vector3(1, 0, 0) : new Vector3(0, 0, 1);
            // The leaf is 0.66 wide, hinged at the inner edge of the first jamb and swung 78
            // degrees from the wall line toward out_. It stands from 0.03 to 2.25 high, just under
            // the lintel.
            float ang = 78f * Mathf.Deg2Rad, rad = 0.66f;
            Vector3 tb = P(0.32f, 0f);
            Vector3 tt = tb + along * Mathf.Cos(ang) * rad + out_ * Mathf.Sin(ang) * rad;
            leaves.Quad(tb + Vector3.up * 0.03f, tt + Vector3.up * 0.03f,
                tt + Vector3.up * 2.25f, tb + Vector3.up * 2.25f, 1f, 1f);
        }

        /// <summary>
        /// Ridge along x at z, raised r above eaves at height y, which sit w either side. The last
        /// two quads repeat a corner, so they draw as triangular gable ends.
        /// </summary>
        static void RoofZ(Batch b, float x0, float x1, float z, float r, float y, float w)
        {
            b.Quad(new Vector3(x0, y, z - w), new Vector3(x1, y, z - w), new Vector3(x1, y + r, z), new Vector3(x0, y + r, z), 2, 1);
            b.Quad(new Vector3(x0, y, z + w), new Vector3(x1, y, z + w), new Vector3(x1, y + r, z), new Vector3(x0, y + r, z), 2, 1);
            b.Quad(new Vector3(x0, y, z - w), new Vector3(x0, y, z + w), new Vector3(x0, y + r, z), new Vector3(x0, y + r, z), 1, 1);
            b.Quad(new Vector3(x1, y, z - w), new Vector3(x1, y, z + w), new Vector3(x1, y + r, z), new Vector3(x1, y + r, z), 1, 1);
        }
        /// <summary>
        /// Same as RoofZ with the ridge along z at x, used for edges and deck cells that run in
        /// that direction.
        /// </summary>
        static void RoofX(Batch b, float x, float z0, float z1, float r, float y, float w)
        {
            b.Quad(new Vector3(x - w, y, z0), new Vector3(x - w, y, z1), new Vector3(x, y + r, z1), new Vector3(x, y + r, z0), 2, 1);
            b.Quad(new Vector3(x + w, y, z0), new Vector3(x + w, y, z1), new Vector3(x, y + r, z1), new Vector3(x, y + r, z0), 2, 1);
            b.Quad(new Vector3(x - w, y, z0), new Vector3(x + w, y, z0), new Vector3(x, y + r, z0), new Vector3(x, y + r, z0), 1, 1);
            b.Quad(new Vector3(x - w, y, z1), new Vector3(x + w, y, z1), new Vector3(x, y + r, z1), new Vector3(x, y + r, z1), 1, 1);
        }
        static void DoorZ(Batch b, float x0, float x1, float z, float hh, float vs)
        {
            // Each jamb takes 20 percent of the span and the lintel fills the top fifth. On a
            // 2-unit edge of height 2.5 that leaves an opening 1.2 wide and 2.0 high.
            float jam = (x1 - x0) * 0.2f; float li = hh * 0.8f;
            b.Quad(new Vector3(x0, 0, z), new Vector3(x0 + jam, 0, z), new Vector3(x0 + jam, hh, z), new Vector3(x0, hh, z), 0.2f, vs);
            b.Quad(new Vector3(x1 - jam, 0, z), new Vector3(x1, 0, z), new Vector3(x1, hh, z), new Vector3(x1 - jam, hh, z), 0.2f, vs);
            b.Quad(new Vector3(x0 + jam, li, z), new Vector3(x1 - jam, li, z), new Vector3(x1 - jam, hh, z), new Vector3(x0 + jam, hh, z), .6f, vs * .2f);
        }
        static void DoorX(Batch b, float x, float z0, float z1, float hh, float vs)
        {
            // Same layout as DoorZ for edges that run along z.
            float jam = (z1 - z0) * 0.2f; float li = hh * 0.8f;
            b.Quad(new Vector3(x, 0, z0), new Vector3(x, 0, z0 + jam), new Vector3(x, hh, z0 + jam), new Vector3(x, hh, z0), 0.2f, vs);
            b.Quad(new Vector3(x, 0, z1 - jam), new Vector3(x, 0, z1), new Vector3(x, hh, z1), new Vector3(x, hh, z1 - jam), 0.2f, vs);
            b.Quad(new Vector3(x, li, z0 + jam), new Vector3(x, li, z1 - jam), new Vector3(x, hh, z1 - jam), new Vector3(x, hh, z0 + jam), .6f, vs * .2f);
        }

        static Material MakeMaterial(Texture2D tex, float smooth)
        {
            // Uses the Standard shader, falling back to Legacy Diffuse when it is not found.
            var shader = Shader.Find("Standard") ?? Shader.Find("Legacy Shaders/Diffuse");
            var mat = new Material(shader) { mainTexture = tex };
            // Only shaders with a _Glossiness property take the 0.08*smooth value; others ignore
            // it.
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.08f * smooth);
            return mat;
        }

        static void AddBridgeDetails(GameObject root, MapData m, bool[,] deck)
        {
            var plank = MakeMaterial(ProceduralArt.Planks(new Color(0.45f, 0.30f, 0.18f), 4), 1);
            for (int y = 0; y < m.height; y++)
                for (int x = 0; x < m.width; x++)
                {
                    // Piers go only under deck cells where x+y is even, a checkerboard, so at most
                    // every other cell has one.
                    if (!deck[x, y] || (x + y) % 2 != 0) continue;
                    var c = CellCenter(x, y);
                    bool ns = DeckRunsNS(m, deck, x, y);
                    var pl = GameObject.CreatePrimitive(PrimitiveType.Cube);
                    Object.Destroy(pl.GetComponent<Collider>());
                    pl.transform.SetParent(root.transform, false);
                    pl.transform.position = new Vector3(c.x, -0.75f, c.z);
                    // The piers are centred at -0.75 and 1.5 tall, spanning -1.5 to 0. The
                    // 2.2-long side lies across the deck, on x for north-south decks and on z
                    // otherwise.
                    pl.transform.localScale = ns ? new Vector3(2.2f, 1.5f, 0.45f) : new Vector3(0.45f, 1.5f, 2.2f);
                    pl.GetComponent<MeshRenderer>().sharedMaterial = plank;
                }
        }

        static GameObject Spawn(GameObject root, string name, Batch b, Material mat)
        {
            // An empty batch produces no object and returns null, so callers must check the result
            // before using it.
            if (b.v.Count == 0) return null;
            var go = new GameObject(name);
            go.transform.SetParent(root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = b.ToMesh();
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        // -------------------- slum redress --------------------

        sealed class SlumBatches
        {
            /// <summary>
            /// rubble holds broken stone, beams holds rafters, joists and burnt scraps, metal holds
            /// iron roofs and roof holds rotten roofs. Each becomes one mesh in SpawnSlum.
            /// </summary>
            public readonly Batch rubble = new Batch(), beams = new Batch(), metal = new Batch(), roof = new Batch();
        }

        static void BeginSlum(MapData m)
        {
            // This must run before any edge is added, since AddEdge tests slumBatches and SlumEdge
            // reads slumW and slumH.
            slumBatches = new SlumBatches(); slumW = m.width; slumH = m.height; SlumEdges.Clear();
        }

        static void SpawnSlum(GameObject root)
        {
            Texture2D brick = null, metal = null;
            // Textures under Resources are used when present. An exception is swallowed, so a null
            // texture falls back to a procedural one below.
            try
            {
                brick = Resources.Load<Texture2D>("DragonWars/slum/brick");
                metal = Resources.Load<Texture2D>("DragonWars/slum/metal");
            }
            catch (System.Exception) { }
            var rubbleMat = MakeMaterial(brick != null ? brick : ProceduralArt.Bricks(
                new Color(.40f, .33f, .28f), 31), 1);
            // The tint multiplies the texture, darkening the rubble whichever texture was used.
            rubbleMat.color = new Color(0.58f, 0.50f, 0.45f);
            Spawn(root, "Rubble", slumBatches.rubble, rubbleMat);
            Spawn(root, "Beams", slumBatches.beams,
                MakeMaterial(ProceduralArt.Planks(new Color(.19f, .13f, .09f), 14), 1));
            Spawn(root, "RoofsRotten", slumBatches.roof, MakeMaterial(
                ProceduralArt.Cobbles(new Color(.24f, .19f, .16f), 21), 1));
            var hatch = MakeMaterial(metal != null ? metal : ProceduralArt.Planks(
                new Color(.5f, .3f, .2f), 5), 1);
            hatch.color = new Color(0.78f, 0.62f, 0.5f);
            // Iron roofs get 0.25 glossiness where the shader supports it, against 0.08 elsewhere.
            if (hatch.HasProperty("_Glossiness")) hatch.SetFloat("_Glossiness", 0.25f);
            Spawn(root, "RoofsIron", slumBatches.metal, hatch);
        }

        static void Chunk(Batch b, Vector3 c, Vector3 size, float yaw, float tilt)
        {
            // Like Batch.Box, but every corner is rotated about the centre by tilt (about x) and
            // yaw (about y). Rubble can then lie at angles.
            var rot = Quaternion.Euler(tilt, yaw, 0f);
            var he = size * 0.5f;
            Vector3 P(float x, float y, float z) { return c + rot * new Vector3(x * he.x, y * he.y, z * he.z); }
            var v000 = P(-1, -1, -1); var v100 = P(1, -1, -1); var v110 = P(1, 1, -1); var v010 = P(-1, 1, -1);
            var v001 = P(-1, -1, 1); var v101 = P(1, -1, 1); var v111 = P(1, 1, 1); var v011 = P(-1, 1, 1);
            b.Quad(v000, v100, v110, v010, size.x * .5f, size.y * .5f);
            b.Quad(v101, v001, v011, v111, size.x * .5f, size.y * .5f);
            b.Quad(v001, v000, v010, v011, size.z * .5f, size.y * .5f);
            b.Quad(v100, v101, v111, v110, size.z * .5f, size.y * .5f);
            b.Quad(v010, v110, v111, v011, size.x * .5f, size.z * .5f);
            b.Quad(v001, v101, v100, v000, size.x * .5f, size.z * .5f);
        }

        static void Bar(Batch b, Vector3 a, Vector3 c, float thick)
        {
            Vector3 d = c - a; float len = d.magnitude;
            // Beams shorter than 0.02 are skipped, since the direction would be unstable.
            if (len < .02f) return;
            d /= len;
            // The helper axis changes when the beam is nearly vertical, so the cross product does
            // not collapse to zero.
            Vector3 up = Mathf.Abs(d.y) > .9f ? Vector3.right : Vector3.up;
            // n and m are perpendicular half-width offsets, giving a square cross-section thick
            // wide.
            Vector3 n = Vector3.Cross(d, up).normalized * (thick * .5f);
            Vector3 m = Vector3.Cross(d, n).normalized * (thick * .5f);
            Vector3 b0 = a - n - m, b1 = a + n - m, b2 = a + n + m, b3 = a - n + m;
            Vector3 c0 = c - n - m, c1 = c + n - m, c2 = c + n + m, c3 = c - n + m;
            float h = len * .5f;
            // Only the four long sides are built, with no end caps. V repeats once per 2 units of
            // length.
            b.Quad(b0, b1, c1, c0, .2f, h); b.Quad(b1, b2, c2, c1, .2f, h);
            b.Quad(b2, b3, c3, c2, .2f, h); b.Quad(b3, b0, c0, c3, .2f, h);
        }

        static void SlumEdge(Batch[] facade, Batch trim, Batch leaves, bool alongX, int type,
            float a0, float a1, float fix, int hx, int hy, int side)
        {
            // Local helper mapping distance along the edge and height to world space, as in
            // TownDoor.
            Vector3 P(float along, float up)
            {
                return alongX ? new Vector3(a0 + along, up, fix) : new Vector3(fix, up, a0 + along);
            }
            bool door = type == 2;
            // Slum walls use the same per-edge heights as ordinary town buildings, 2.75 to 3.80.
            float y = TownH(hx, hy, side);
            float L = a1 - a0;
            // Edges on the first row or column, or keyed to the virtual cells past the far sides,
            // count as rim.
            bool edge = hx <= 0 || hy <= 0 || hx >= slumW || hy >= slumH;
            // Doorways always stand, and all other edges take a kind from Slum.
            Slum.Kind k = door ? Slum.Kind.Standing : Slum.EdgeKind(hx, hy, side, edge);
            if (edge && k == Slum.Kind.Collapsed) k = Slum.Kind.Holed;   // map rim never lands
            int v = Slum.Variant(hx, hy, side, k);
            int h = Hash(hx, hy, side + 91);
            // The generator is seeded from this edge's hash, so each rebuild gives the same rubble
            // and beams.
            var rng = new System.Random(h);
            // into is the side debris falls to, +1 or -1 across the wall, picked by the low bit of
            // h.
            Vector3 into = alongX ? new Vector3(0, 0, (h & 1) == 0 ? 1 : -1)
                                  : new Vector3((h & 1) == 0 ? 1 : -1, 0, 0);
            float hmax = y;
            switch (k)
            {
                case Slum.Kind.Collapsed:
                {
                    // drop is 0.85 to 2.05. Each of the four segments tops out at drop times 0.5
                    // to 1.3, clamped to 0.3..y-0.4. For example, drop 2.05 with the largest
                    // factor gives 2.665, cut to 2.35 when y is 2.75.
                    float drop = 0.85f + h % 7 * 0.2f;
                    hmax = 0;
                    for (int s = 0; s < 4; s++)
                    {
                        float c0 = L * s / 4f, c1 = L * (s + 1) / 4f;
                        float top = Mathf.Clamp(drop * (0.5f + ((h >> (2 + s * 3)) & 7) / 7f * 0.8f), 0.3f, y - 0.4f);
                        // V runs only to top/y, so a short segment shows the lower part of the
                        // facade rather than a squashed whole.
                        facade[v].QuadRect(P(c0, 0), P(c1, 0), P(c1, top), P(c0, top), c0 / L, 0, c1 / L, top / y);
                        hmax = Mathf.Max(hmax, top);
                        float mid = (c0 + c1) * .5f;
                        // Two times in three a small rotated stone sits on the segment's broken
                        // top.
                        if (rng.Next(3) != 0)
                            Chunk(slumBatches.rubble, P(mid, top + 0.03f),
                                new Vector3(0.12f + (float)rng.NextDouble() * 0.14f,
                                            0.06f + (float)rng.NextDouble() * 0.10f,
                                            0.20f),
                                (float)rng.NextDouble() * 80f - 40f, (float)rng.NextDouble() * 24f - 12f);
                    }
                    // Five to nine heaps lie along the base, 0.1 to 0.65 out on the into side,
                    // each resting on the ground at half its height.
                    int heaps = 5 + h % 5;
                    for (int u = 0; u < heaps; u++)
                    {
                        float t2 = L * (0.05f + (float)rng.NextDouble() * 0.9f);
                        float off = 0.1f + (float)rng.NextDouble() * 0.55f;
                        var sz = new Vector3(0.18f + (float)rng.NextDouble() * 0.40f,
                                             0.10f + (float)rng.NextDouble() * 0.30f,
                                             0.18f + (float)rng.NextDouble() * 0.35f);
                        Chunk(slumBatches.rubble, P(t2, sz.y * .5f) + into * off, sz,
                            (float)rng.NextDouble() * 180f, (float)rng.NextDouble() * 30f - 15f);
                    }
                    // One collapsed edge in three also gets a fallen beam leaning from low at one
                    // end to higher at the other.
                    if (h % 3 == 0)
                        Bar(slumBatches.beams, P(L * 0.15f, .12f) + into * 0.25f,
                                      P(L * 0.8f, .6f) + into * 0.7f, .13f);
                    break;
                }
                case Slum.Kind.Burnt:
                {
                    // The char line ch is 0.8 to 1.0 of the wall height. Five segments reach 0.72
                    // to 1.0 of it, capped at y, and hmax keeps the lowest.
                    float ch = y * (0.8f + h % 5 * 0.05f);
                    hmax = ch;
                    for (int s = 0; s < 5; s++)
                    {
                        float c0 = L * s / 5f, c1 = L * (s + 1) / 5f;
                        float top = Mathf.Min(y, ch * (0.72f + (float)rng.NextDouble() * 0.28f));
                        facade[v].QuadRect(P(c0, 0), P(c1, 0), P(c1, top), P(c0, top), c0 / L, 0, c1 / L, top / y);
                        hmax = Mathf.Min(hmax, top);
                    }
                    // Two or three charred joists stick up from the char line, leaning a little
                    // across or along the wall.
                    int joists = 2 + h % 2;
                    for (int t = 0; t < joists; t++)
                    {
                        float c = L * (0.12f + (float)rng.NextDouble() * 0.76f);
                        float side2 = ((float)rng.NextDouble() - .5f) * .9f;
                        float len = .6f + (float)rng.NextDouble() * 1.4f;
                        Vector3 o = P(c, ch);
                        Bar(slumBatches.beams, o, o + (alongX ? new Vector3(side2 * .4f, len, side2) : new Vector3(side2, len, side2 * .4f)), .10f);
                    }
                    // Four to six flat charred planks lie on the ground beside the wall.
                    int scraps = 4 + h % 3;
                    for (int i = 0; i < scraps; i++)
                    {
                        float t2 = L * (0.05f + (float)rng.NextDouble() * 0.9f);
                        float off = 0.1f + (float)rng.NextDouble() * 0.5f;
                        var sz = new Vector3(0.5f + (float)rng.NextDouble() * 0.5f,
                                             0.07f + (float)rng.NextDouble() * 0.10f,
                                             0.10f + (float)rng.NextDouble() * 0.10f);
                        Chunk(slumBatches.beams, P(t2, sz.y * .5f + .02f) + into * off, sz,
                            (float)rng.NextDouble() * 180f, (float)rng.NextDouble() * 10f);
                    }
                    break;
                }
                default:
                    // Standing and holed edges keep a full facade or a door. Only a holed roof
                    // loses bays.
                    if (door) TownDoor(facade[v], trim, leaves, alongX, a0, a1, fix, y);
                    else facade[v].Quad(P(0, 0), P(L, 0), P(L, y), P(0, y), 1, 1);
                    SlumRoof(alongX, a0, a1, fix, y, h, k == Slum.Kind.Holed);
                    break;
            }
            // The record stores the kind actually built, after the rim rule, with the height
            // worked out above.
            SlumEdges.Add(new SlumEdgeInfo { alongX = alongX, a0 = a0, a1 = a1, fix = fix,
                hx = hx, hy = hy, side = side, kind = k, door = door, height = hmax });
        }

        static void SlumRoof(bool alongX, float a0, float a1, float fix, float y, int hs, bool holed)
        {
            // The ridge rises 0.85, 1.03 or 1.21. droop, 0 to 0.28, lowers the roof steadily
            // toward the far end, u=L.
            float ridge = 0.85f + (hs % 3) * 0.18f, w = 0.5f, L = a1 - a0;
            float droop = ((hs >> 12) % 5) * 0.07f;
            Vector3 Eave(int slope, float u)
            {
                float h = y - droop * (u / L);
                if (!alongX) return new Vector3(fix + (slope == 0 ? -w : w), h, a0 + u);
                return new Vector3(a0 + u, h, fix + (slope == 0 ? -w : w));
            }
            Vector3 Ridge(float u)
            {
                float h = y + ridge - droop * (u / L);
                if (!alongX) return new Vector3(fix, h, a0 + u);
                return new Vector3(a0 + u, h, fix);
            }
            // Some roofs are iron sheet; a holed roof leaves up to three of its six bays
            // open, showing only their rafters, picked from this edge's own seed.
            bool iron = (hs >> 4) % 10 < 3;
            Batch roof = iron ? slumBatches.metal : slumBatches.roof;
            int drawn = 0;
            // Each set bit marks an open bay. One is always set, a second two times in three and a
            // third one time in four. They can land on the same bay, so one to three bays open.
            if (holed)
            {
                drawn |= 1 << (hs % 6);
                if (((hs >> 8) % 3) != 0) drawn |= 1 << ((hs >> 3) % 6);
                if (((hs >> 10) % 4) == 0) drawn |= 1 << ((hs >> 6) % 6);
            }
            for (int slope = 0; slope < 2; slope++)
                for (int k = 0; k < 3; k++)
                {
                    // Bays are numbered slope*3+k, matching the bits of drawn. Open bays show two
                    // rafters and a purlin 45 percent of the way up.
                    float u0 = L * k / 3f, u1 = L * (k + 1) / 3f;
                    if ((drawn & (1 << (slope * 3 + k))) != 0)
                    {
                        Bar(slumBatches.beams, Eave(slope, u0), Ridge(u0), .08f);
                        Bar(slumBatches.beams, Eave(slope, u1), Ridge(u1), .08f);
                        Bar(slumBatches.beams, Vector3.Lerp(Eave(slope, u0), Ridge(u0), .45f),
                                      Vector3.Lerp(Eave(slope, u1), Ridge(u1), .45f), .06f);
                    }
                    else roof.Quad(Eave(slope, u0), Eave(slope, u1), Ridge(u1), Ridge(u0), 1.4f, 1);
                }
            // The ridge beam goes on every roof, holed or not.
            Bar(slumBatches.beams, Ridge(0), Ridge(L), .10f);
            // Only intact roofs get their two triangular gable ends, made as quads with a repeated
            // ridge corner.
            if (!holed)
            {
                // gable end faces above the wall plane
                roof.Quad(Eave(0, 0f), Eave(1, 0f), Ridge(0), Ridge(0), 1f, 1f);
                roof.Quad(Eave(0, L), Eave(1, L), Ridge(L), Ridge(L), 1f, 1f);
            }
        }

        /// <summary>
        /// Slides a material's texture with time so water appears to flow.
        /// </summary>
        public sealed class WaterScroll : MonoBehaviour
        {
            public Material mat;
            /// <summary>
            /// The offset moves 0.012 per second on u and 0.007 on v. It is set on the shared
            /// material, so every renderer using it scrolls together.
            /// </summary>
            void Update() { if (mat != null) mat.mainTextureOffset = new Vector2(Time.time * 0.012f, Time.time * 0.007f); }
        }
    }
}
