/*
 * Shows a first-person view of a MapData grid and moves through it cell by cell. Position, facing
 * and step count are the only movement state; OnGUI, called once per GUI event, turns key presses
 * into Move or turn calls, sets the dirty flag, re-renders the 320x200 texture only when that flag
 * is set, then draws it scaled with a status line. Move checks walls through Edge and may open an
 * encounter prompt that blocks movement until dismissed. Render paints ceiling and floor, then
 * casts one ray per column across cell edges. OnGUI returns false on Escape so the caller can
 * leave this mode.
 */
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// First-person dungeon crawl: raycast wall slices from the map's wall edges with floor shading from the byte-1 code.
    /// Movement and random encounter prompts; no combat or events yet.
    /// </summary>
    public class WalkMode
    {
        /// <summary>
        /// Direction index 0 to 3 in this order; y grows southward.
        /// </summary>
        static readonly int[] Dx = { 0, 1, 0, -1 };
        static readonly int[] Dy = { -1, 0, 1, 0 }; // N, E, S, W
        /// <summary>
        /// Indexed by wall value; Render clamps to 1..3, so entry 0 is never drawn.
        /// </summary>
        static readonly Color32[] WallCol = { new Color32(0, 0, 0, 0), new Color32(190, 190, 200, 255), new Color32(70, 130, 220, 255), new Color32(230, 180, 60, 255) };
        /// <summary>
        /// Indexed by bits 4..6 of the cell's Byte1.
        /// </summary>
        static readonly Color32[] FloorCol =
        {
            new Color32(40, 40, 40, 255), new Color32(40, 90, 40, 255), new Color32(40, 70, 130, 255), new Color32(90, 75, 30, 255),
            new Color32(100, 45, 45, 255), new Color32(70, 45, 100, 255), new Color32(30, 100, 100, 255), new Color32(100, 100, 100, 255)
        };

        const int W = 320, H = 200;
        readonly MapData map;
        readonly Texture2D[] portraits;
        readonly Texture2D fb;
        /// <summary>
        /// Rows are stored bottom-up because SetPixels32 starts at the texture's bottom row.
        /// </summary>
        readonly Color32[] px = new Color32[W * H];
        int x, y, dir, steps;
        string message = "Arrows/WASD: move and turn.  Q/E: strafe.  Esc: back to map.";
        /// <summary>
        /// Starts true so the first OnGUI call renders.
        /// </summary>
        bool dirty = true;
        Texture2D encounterPortrait;   // non-null while an encounter prompt is up
        string encounterText;

        // portraits: pictures shown when a random encounter starts. startX/startY out of range = auto-pick a spot.
        public WalkMode(MapData m, Texture2D[] portraits, int startX, int startY)
        {
            fb = new Texture2D(W, H, TextureFormat.RGBA32, false);
            fb.filterMode = FilterMode.Point;
            map = m; this.portraits = portraits;
            // If FindStart finds no suitable cell, the position stays at the default (0,0).
            if (startX < 0 || startY < 0 || startX >= m.width || startY >= m.height) FindStart(); else { x = startX; y = startY; }
        }

        /// <summary>
        /// Widens a Manhattan-distance ring around the centre and rescans the whole grid for each
        /// ring, taking the first qualifying cell in row-major order; ring width+height reaches
        /// every cell.
        /// </summary>
        void FindStart()
        {
            // open cell with two or more open edges, near the middle
            for (int ring = 0; ring < map.width + map.height; ring++)
                for (int yy = 0; yy < map.height; yy++)
                    for (int xx = 0; xx < map.width; xx++)
                    {
                        if (Mathf.Abs(xx - map.width / 2) + Mathf.Abs(yy - map.height / 2) > ring) continue;
                        if (OpenCount(xx, yy) >= 2) { x = xx; y = yy; return; }
                    }
        }

        int OpenCount(int cx, int cy)
        {
            int n = 0;
            for (int d = 0; d < 4; d++) if (!Blocked(cx, cy, d)) n++;
            return n;
        }

        /// <summary>
        /// Each cell holds only its north and west walls, so south is the north wall of the cell
        /// below and east the west wall of the cell to the right; e.g. east of (2,5) is
        /// WestWall(3,5). Anything off the grid counts as wall 1.
        /// </summary>
        int Edge(int cx, int cy, int d)
        {
            if (cx < 0 || cy < 0 || cx >= map.width || cy >= map.height) return 1;
            if (d == 0) return map.NorthWall(cx, cy);
            if (d == 3) return map.WestWall(cx, cy);
            if (d == 2) return cy + 1 < map.height ? map.NorthWall(cx, cy + 1) : 1;
            return cx + 1 < map.width ? map.WestWall(cx + 1, cy) : 1;
        }

        bool Blocked(int cx, int cy, int d) { return Edge(cx, cy, d) != 0; }

        void Move(int d)
        {
            // A blocked move changes neither position nor step count.
            if (Blocked(x, y, d)) { message = "Blocked."; return; }
            x += Dx[d]; y += Dy[d]; steps++; dirty = true; message = "";
            // Checked on steps 4, 8, 12 and so on, each with a 30% chance.
            if (steps % 4 == 0 && Random.value < 0.30f) StartEncounter();
        }

        /// <summary>
        /// With no portraits, encounterPortrait stays null, and OnGUI shows a prompt only when it
        /// is set, so only the text is chosen.
        /// </summary>
        void StartEncounter()
        {
            if (portraits != null && portraits.Length > 0)
                encounterPortrait = portraits[Random.Range(0, portraits.Length)];
            // Newlines are flattened because the label adds its own line breaks after this text.
            encounterText = map.strings != null && map.strings.Length > 0
                ? map.strings[Random.Range(0, map.strings.Length)].Replace("\n", " ")
                : "Something stirs in the dark...";
        }

        // Raw key events: GetKey misses taps briefly faster than a frame.
        public bool OnGUI()
        {
            Event e = Event.current;
            if (e.type == EventType.KeyDown)
            {
                // While the prompt is up, movement keys do nothing and only these four keys are
                // consumed.
                if (encounterPortrait != null)
                {
                    // Fight or run both close the prompt.
                    if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.Space || e.keyCode == KeyCode.F || e.keyCode == KeyCode.R)
                    {
                        message = e.keyCode == KeyCode.R ? "You slip away." : "Combat is not decoded yet - you drive them off.";
                        encounterPortrait = null;
                        e.Use();
                    }
                }
                else
                {
                    switch (e.keyCode)
                    {
                        case KeyCode.Escape: return false;                       // hand control back to the map picker
                        case KeyCode.W: case KeyCode.UpArrow: Move(dir); break;
                        // Adding 2 and masking with 3 reverses direction, e.g. E(1) to W(3).
                        case KeyCode.S: case KeyCode.DownArrow: Move((dir + 2) & 3); break;
                        case KeyCode.Q: Move((dir + 3) & 3); break;              // strafe left
                        case KeyCode.E: Move((dir + 1) & 3); break;              // strafe right
                        // Adding 3 mod 4 turns left, e.g. N(0) to W(3).
                        case KeyCode.A: case KeyCode.LeftArrow: dir = (dir + 3) & 3; dirty = true; break;
                        case KeyCode.D: case KeyCode.RightArrow: dir = (dir + 1) & 3; dirty = true; break;
                    }
                    // Every key press is consumed here, including unmapped keys.
                    e.Use();
                }
            }
            if (dirty) { Render(); dirty = false; }

            GUI.Box(new Rect(0, 0, Screen.width, Screen.height), GUIContent.none);
            // Keeps 40px of horizontal and 120px of vertical margin for the status text; e.g. at
            // 1280x720, min(3.875, 3.0) gives a 960x600 view.
            float scale = Mathf.Min((Screen.width - 40f) / W, (Screen.height - 120f) / H);
            Rect r = new Rect((Screen.width - W * scale) * 0.5f, 10, W * scale, H * scale);
            GUI.DrawTexture(r, fb, ScaleMode.StretchToFill, false);

            if (encounterPortrait != null)
            {
                // Portrait replaces the view, big, keeping its aspect.
                float ph = r.height * 0.7f, pw = ph * encounterPortrait.width / encounterPortrait.height;
                Rect pr = new Rect(r.center.x - pw * 0.5f, r.yMax - ph - 6, pw, ph);
                GUI.DrawTexture(pr, Texture2D.blackTexture, ScaleMode.StretchToFill, false);
                GUI.DrawTexture(pr, encounterPortrait, ScaleMode.ScaleToFit, true);
            }

            GUIStyle st = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = true };
            string d = "NESW"[dir].ToString();
            GUI.Label(new Rect(r.x, r.yMax + 8, r.width, 90),
                encounterPortrait != null
                    ? encounterText + "\n\n[Enter] Fight   [R] Run"
                    : "Map res " + map.id + "   cell (" + x + "," + y + ")   facing " + d + "   steps " + steps + "\n" + message, st);
            return true;
        }

        void Render()
        {
            // The whole floor takes the colour of the viewer's cell only.
            Color32 floor = FloorCol[(map.Byte1(x, y) >> 4) & 7];
            // The top half is a flat ceiling; the bottom half fades from near-black at the horizon
            // (yy 100, t 0) toward the floor colour at the bottom (yy 199, t about 0.99).
            for (int yy = 0; yy < H; yy++)
                for (int xx = 0; xx < W; xx++)
                    px[(H - 1 - yy) * W + xx] = yy < H / 2
                        ? new Color32(14, 14, 24, 255)
                        : Color32.Lerp(new Color32(10, 10, 10, 255), floor, (yy - H / 2) / (float)(H / 2));

            // The plane is perpendicular to facing: facing N (0,-1) gives plane (0.66,0), so the
            // right of the screen looks east.
            float dx = Dx[dir], dy = Dy[dir], planeX = -dy * 0.66f, planeY = dx * 0.66f; // camera plane ~66 deg FOV
            for (int col = 0; col < W; col++)
            {
                // Runs from -1 at the left column to just under +1 at the right.
                float cameraX = 2f * col / W - 1f;
                float rayX = dx + planeX * cameraX, rayY = dy + planeY * cameraX;
                int mapX = x, mapY = y;
                float dDx = rayX == 0 ? 1e30f : Mathf.Abs(1f / rayX), dDy = rayY == 0 ? 1e30f : Mathf.Abs(1f / rayY);
                int sx = rayX < 0 ? -1 : 1, sy = rayY < 0 ? -1 : 1;
                // The viewer is at the cell centre, so the first edge on each axis is half a cell
                // away along the ray.
                float sdx = 0.5f * dDx, sdy = 0.5f * dDy;
                int hit = 0; bool ySide = false; float perp = 0;
                // At most 40 edge crossings; a ray that hits nothing leaves the column as ceiling
                // and floor only.
                for (int step = 0; step < 40 && hit == 0; step++)
                {
                    // Tests the edge the ray leaves through and enters the next cell only if that
                    // edge is open; perp keeps the ray distance at that crossing.
                    if (sdx < sdy) { hit = Edge(mapX, mapY, sx < 0 ? 3 : 1); perp = sdx; sdx += dDx; if (hit == 0) mapX += sx; ySide = false; }
                    else { hit = Edge(mapX, mapY, sy < 0 ? 0 : 2); perp = sdy; sdy += dDy; if (hit == 0) mapY += sy; ySide = true; }
                }
                if (hit == 0 || perp <= 0.01f) continue;
                // e.g. perp 0.5 gives 360, clamped to 200; perp 2.5 gives 72.
                int h = Mathf.Min(H, (int)(180f / perp));
                // e.g. perp 0.5 gives 1.09, clamped to 1, and perp 5 gives 0.55; north and south
                // faces get 70% of that.
                float shade = Mathf.Clamp01(1.15f - perp * 0.12f) * (ySide ? 0.7f : 1f);
                // Wall values above 3 use the last colour.
                Color32 c = WallCol[Mathf.Clamp(hit, 1, 3)];
                Color32 wall = new Color32((byte)(c.r * shade), (byte)(c.g * shade), (byte)(c.b * shade), 255);
                Color32 wallDark = new Color32((byte)(wall.r * 0.75f), (byte)(wall.g * 0.75f), (byte)(wall.b * 0.75f), 255);
                int top = (H - h) / 2;
                for (int yy = top; yy < top + h; yy++)
                {
                    // Darkens the rows where (yy-top)*8/h changes, giving eight horizontal lines
                    // per wall, plus a block pattern where (col/6 + yy/12) is a multiple of 7.
                    bool band = (yy - top) * 8 / Mathf.Max(h, 1) != (yy - top + 1) * 8 / Mathf.Max(h, 1) || ((col / 6 + yy / 12) % 7 == 0);
                    px[(H - 1 - yy) * W + col] = band ? wallDark : wall; // flip rows back to top-down
                }
            }
            // SetPixels32 only fills the CPU copy; Apply uploads it so the next DrawTexture shows
            // it.
            fb.SetPixels32(px);
            fb.Apply();
        }
    }
}
