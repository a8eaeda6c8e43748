/*
 * Shows the decoded map file through Unity's immediate-mode GUI. The selected map is rasterised
 * into a point-filtered texture at 16 pixels per cell, then drawn scaled and panned to the right
 * of a 330-pixel sidebar. The flags needsRebuild and needsFit defer the texture rebuild and the
 * fit to the next map-view pass, so key handlers, sidebar buttons and SelectMap only set them.
 * Each OnGUI pass serves one mode: walk mode while a WalkMode exists, otherwise the portrait
 * gallery, otherwise the map view. The first pass starts walk mode on the second map.
 */
using UnityEngine;

namespace DragonWars
{
    // Map viewer: draws the decoded maps with a sidebar, a portrait gallery and a walk mode.
    public class MapViewer : MonoBehaviour
    {
        private const int CellPx = 16;
        private const float SidebarWidth = 330f;

        // Floor colour per cell type (high nibble of byte1, masked to 0-7).
        private static readonly Color32[] Floor =
        {
            new Color32(18, 18, 18, 255),
            new Color32(30, 60, 30, 255),
            new Color32(25, 45, 90, 255),
            new Color32(60, 50, 20, 255),
            new Color32(70, 30, 30, 255),
            new Color32(45, 30, 70, 255),
            new Color32(20, 70, 70, 255),
            new Color32(70, 70, 70, 255),
        };

        // Wall colour per nibble value: 1=white, 2=light blue, 3=yellow.
        private static readonly Color32[] Wall =
        {
            default,
            new Color32(255, 255, 255, 255),
            new Color32(80, 200, 255, 255),
            new Color32(255, 200, 60, 255),
        };

        private static readonly Color32 EventColor = new Color32(255, 60, 60, 255);
        /// <summary>
        /// This colour is written into the pixel buffer by plain assignment, not blended with the
        /// floor colour beneath it.
        /// </summary>
        private static readonly Color32 GridColor = new Color32(255, 255, 255, 18);

        private MapFile file;
        private int index;
        private Texture2D tex;
        /// <summary>
        /// Screen pixels per texture pixel.
        /// </summary>
        private float zoom = 1f;
        /// <summary>
        /// Screen position of the texture's top-left corner.
        /// </summary>
        private Vector2 pan;
        private bool showWalls = true, showFloor = true, showEvents = true, showGrid = false;
        /// <summary>
        /// autoWalk is consumed on the first OnGUI pass.
        /// </summary>
        private bool needsRebuild = true, needsFit = true, autoWalk = true;
        private Vector2 listScroll, textScroll, galleryScroll;
        private bool showGallery;
        private Texture2D[] portraits;
        private Rect mapArea;  // screen rect where the map is drawn (right of sidebar)

        private WalkMode walk;       // non-null while walk mode is active

        /// <summary>
        /// Every caller runs from OnGUI after its check that maps is non-empty.
        /// </summary>
        private MapData Current => file.maps[index];

        // Bootstrap: any scene can host the viewer without editing the scene file.
        [RuntimeInitializeOnLoadMethod]
        private static void Boot()
        {
            // Creates the viewer only when the player was launched with a -mapviewer argument and
            // no viewer exists yet.
            if (FindObjectOfType<MapViewer>() == null && System.Array.IndexOf(System.Environment.GetCommandLineArgs(), "-mapviewer") >= 0)
                new GameObject("Dragon Wars Map Viewer").AddComponent<MapViewer>();
        }

        private void Awake()
        {
            file = MapFile.Load();
            // A missing file only logs an error here. OnGUI repeats the same check on every pass
            // and shows a message instead of drawing.
            if (file == null || file.maps == null || file.maps.Length == 0)
                Debug.LogError("No maps found. Run Tools/export_dragonwars.py to create Assets/Resources/DragonWars/maps.json.");
            var cam = Camera.main;
            if (cam != null)
            {
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.06f, 0.06f, 0.07f);
            }
        }

        private void SelectMap(int i)
        {
            // Wraps in both directions: with 10 maps, -1 becomes 9 and 10 becomes 0. Callers pass
            // index ± 1 or a list position.
            index = (i + file.maps.Length) % file.maps.Length;
            needsRebuild = needsFit = true;
        }

        private void Rebuild()
        {
            var map = Current;
            // Texture size in pixels: a 32 by 24 map gives 512 by 384.
            int w = map.width * CellPx, h = map.height * CellPx;
            var px = new Color32[w * h];

            void Put(int x, int y, Color32 c)
            {
                // Texture2D pixel rows run bottom-up, so cell row 0 lands in the top image row and
                // map y grows downward on screen. This matches the top-down y that HoverText and
                // StartWalk derive from the mouse.
                px[(h - 1 - y) * w + x] = c;  // location y-up -> image row flip
            }

            // Fills rw by rh pixels starting at (x0, y0) in the map's downward coordinates. Every
            // call here keeps the rectangle inside a single cell, so indexes stay within the
            // buffer.
            void Rect(int x0, int y0, int rw, int rh, Color32 c)
            {
                for (int j = y0; j < y0 + rh; j++)
                    for (int i = x0; i < x0 + rw; i++)
                        Put(i, j, c);
            }

            for (int y = 0; y < map.height; y++)
            {
                for (int x = 0; x < map.width; x++)
                {
                    int bx = x * CellPx, by = y * CellPx;
                    // Only the high nibble picks the floor colour. Byte1 0x5A gives type 5. The &
                    // 0x07 on the next line folds 8-15 back onto 0-7, so 0xC3 (type 12) also uses
                    // colour 4. With the floor hidden, every cell uses Floor[0].
                    int type = map.Byte1(x, y) >> 4;  // type is the HIGH nibble
                    Rect(bx, by, CellPx, CellPx, showFloor ? Floor[type & 0x07] : Floor[0]);
                    if (showGrid)
                    {
                        // Each grid line covers only the top row or left column of its cell, so
                        // neighbouring cells share a single line.
                        Rect(bx, by, CellPx, 1, GridColor);
                        Rect(bx, by, 1, CellPx, GridColor);
                    }
                    // Any non-zero byte2 marks the cell. The 4 by 4 square at offset 6 covers
                    // pixels 6-9 of 16, which centres it.
                    if (showEvents && map.Byte2(x, y) != 0)
                        Rect(bx + 6, by + 6, 4, 4, EventColor);
                }
            }

            // Walls are drawn after the floors, grid and event marks, so a wall covers the grid
            // line on the same edge. Each wall is a 2-pixel strip along the cell's top (north) or
            // left (west) edge.
            if (showWalls)
            {
                for (int y = 0; y < map.height; y++)
                {
                    for (int x = 0; x < map.width; x++)
                    {
                        // Wall values index the four-entry Wall table; 0 means no wall and is
                        // skipped.
                        int n = map.NorthWall(x, y), wv = map.WestWall(x, y);
                        if (n != 0)
                            Rect(x * CellPx, y * CellPx, CellPx, 2, Wall[n]);
                        if (wv != 0)
                            Rect(x * CellPx, y * CellPx, 2, CellPx, Wall[wv]);
                    }
                }
            }

            // Unity textures hold native memory that garbage collection alone does not release, so
            // the previous texture is destroyed before it is replaced.
            if (tex != null)
                Destroy(tex);
            // Point filtering keeps cell edges sharp at any zoom, and the texture has no mipmaps.
            tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            tex.SetPixels32(px);
            tex.Apply();
            needsRebuild = false;
        }

        // Fit map to the area right of the sidebar, centered.
        private void Fit()
        {
            // Keeps the aspect ratio with a 10-pixel margin. On a 1280 by 720 screen with a 512 by
            // 512 texture, the area is 930 by 700 and zoom = min(1.82, 1.37) = 1.37. The map is
            // then 700 pixels square, with pan (455, 10). This reads tex, so it must run after
            // Rebuild.
            float areaW = Mathf.Max(Screen.width - SidebarWidth - 20f, 100f);
            float areaH = Screen.height - 20f;
            zoom = Mathf.Min(areaW / tex.width, areaH / tex.height);
            pan = new Vector2(
                SidebarWidth + 10f + (areaW - tex.width * zoom) * 0.5f,
                10f + (areaH - tex.height * zoom) * 0.5f);
            needsFit = false;
        }

        private void OnGUI()
        {
            if (file == null || file.maps == null || file.maps.Length == 0)
            {
                GUI.Label(new Rect(20, 20, 800, 40), "No maps found - run Tools/export_dragonwars.py first.");
                return;
            }

            // Runs once. It selects the second map (or the only one) and enters walk mode before
            // any texture is built. mapArea is still empty at this point, so StartWalk passes -1,
            // -1.
            if (autoWalk)
            {
                autoWalk = false;
                index = Mathf.Min(1, file.maps.Length - 1);
                needsRebuild = needsFit = true;
                StartWalk();
            }

            if (walk != null)
            {
                // WalkMode.OnGUI returning false ends the walk. The next pass shows the map view
                // and rebuilds if the flags set above are still pending.
                if (!walk.OnGUI())
                    walk = null;
                return;
            }

            if (showGallery)
            {
                HandleGalleryKey();
                DrawGallery();
                return;
            }

            // Rebuild must come before Fit, which reads the texture size.
            if (needsRebuild)
                Rebuild();
            if (needsFit)
                Fit();

            // Recomputed on every pass so window resizes take effect. HandleInput, HoverText and
            // StartWalk use it to tell the map from the sidebar.
            mapArea = new Rect(SidebarWidth, 0, Screen.width - SidebarWidth, Screen.height);

            // Input is handled before drawing, so a zoom or pan shows in the same pass.
            HandleInput();
            GUI.DrawTexture(new Rect(pan.x, pan.y, tex.width * zoom, tex.height * zoom), tex, ScaleMode.StretchToFill, false);
            DrawSidebar();
        }

        private void HandleInput()
        {
            var e = Event.current;
            bool inMap = mapArea.Contains(e.mousePosition);

            if (e.type == EventType.ScrollWheel && inMap)
            {
                float before = zoom;
                // Each wheel step scales zoom by 1.15 (scrolling up zooms in), clamped to 0.05-12.
                // pan then moves so the texture point under the cursor stays put. With the cursor
                // at x 500, pan.x 400 and zoom going from 1 to 1.15, pan.x becomes 500 - 100 ×
                // 1.15 = 385.
                zoom = Mathf.Clamp(zoom * (e.delta.y < 0 ? 1.15f : 1f / 1.15f), 0.05f, 12f);
                pan = e.mousePosition - (e.mousePosition - pan) * (zoom / before);
                e.Use();
            }
            else if (e.type == EventType.MouseDrag && inMap && (e.button == 1 || e.button == 2))
            {
                // Only right or middle button drags inside the map area pan the view.
                pan += e.delta;
                e.Use();
            }
            else if (e.type == EventType.KeyDown)
            {
                switch (e.keyCode)
                {
                    // Brackets and arrows both step through maps. Display toggles mark the texture
                    // for rebuild, while R only refits.
                    case KeyCode.RightBracket:
                    case KeyCode.RightArrow: SelectMap(index + 1); break;
                    case KeyCode.LeftBracket:
                    case KeyCode.LeftArrow: SelectMap(index - 1); break;
                    case KeyCode.W: showWalls = !showWalls; needsRebuild = true; break;
                    case KeyCode.F: showFloor = !showFloor; needsRebuild = true; break;
                    case KeyCode.E: showEvents = !showEvents; needsRebuild = true; break;
                    case KeyCode.G: showGrid = !showGrid; needsRebuild = true; break;
                    case KeyCode.R: needsFit = true; break;
                    case KeyCode.P: showGallery = true; break;
                    case KeyCode.Return:
                    case KeyCode.KeypadEnter: StartWalk(); break;
                }
            }
        }

        private void DrawSidebar()
        {
            var map = Current;
            GUI.Box(new Rect(0, 0, SidebarWidth, Screen.height), GUIContent.none);
            GUILayout.BeginArea(new Rect(10, 10, SidebarWidth - 20, Screen.height - 20));

            GUILayout.Label($"<b>Map {index + 1}/{file.maps.Length}</b>   resource {map.id}   {map.width} x {map.height}",
                new GUIStyle(GUI.skin.label) { richText = true, fontSize = 14 });

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("< Prev")) SelectMap(index - 1);
            if (GUILayout.Button("Next >")) SelectMap(index + 1);
            if (GUILayout.Button("Fit")) needsFit = true;
            if (GUILayout.Button("Portraits (P)")) showGallery = true;
            if (GUILayout.Button("WALK (Enter)")) StartWalk();
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();
            Toggle(ref showWalls, "Walls (W)");
            Toggle(ref showFloor, "Floor (F)");
            Toggle(ref showEvents, "Events (E)");
            Toggle(ref showGrid, "Grid (G)");
            GUILayout.EndHorizontal();

            GUILayout.Label("Maps");
            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(120f));
            for (int i = 0; i < file.maps.Length; i++)
            {
                // Each map is a toggle drawn as a button. Clicking the already selected one
                // returns false and is ignored, so exactly one map stays selected.
                bool selected = GUILayout.Toggle(i == index,
                    $"res {file.maps[i].id}  ({file.maps[i].width}x{file.maps[i].height})",
                    GUI.skin.button);
                if (selected && i != index) SelectMap(i);
            }
            GUILayout.EndScrollView();

            GUILayout.Space(6);
            GUILayout.Label(HoverText());

            GUILayout.Space(6);
            GUILayout.Label($"Encounter text ({map.strings.Length})");
            textScroll = GUILayout.BeginScrollView(textScroll);
            foreach (string line in map.strings)
            {
                // Line breaks inside an encounter string are flattened so each entry fits one
                // label.
                GUILayout.Label("- " + line.Replace("\n", " "));
                GUILayout.Space(2);
            }
            GUILayout.EndScrollView();

            GUILayout.EndArea();
        }

        private void StartWalk()
        {
            // Portraits are loaded once and shared with the gallery. Whichever of StartWalk or
            // DrawGallery loads them first sets their filter mode: bilinear here, point there.
            if (portraits == null)
            {
                portraits = Resources.LoadAll<Texture2D>("DragonWars/sprites");
                foreach (var p in portraits)
                    p.filterMode = FilterMode.Bilinear;
            }

            // Start on the cell under the mouse in the map view.
            var mp = Event.current.mousePosition;
            // Same screen-to-cell conversion as HoverText: subtract pan, divide by zoom, then by
            // 16 pixels per cell. Cells beyond the map edges are not clamped here; only a mouse
            // outside the map area gives (-1, -1).
            int px = Mathf.FloorToInt((mp.x - pan.x) / zoom / CellPx);
            int py = Mathf.FloorToInt((mp.y - pan.y) / zoom / CellPx);
            if (!mapArea.Contains(mp))
                px = py = -1;

            walk = new WalkMode(Current, portraits, px, py);
        }

        private void HandleGalleryKey()
        {
            var e = Event.current;
            // P or Escape leaves the gallery. The KeyDown event is consumed so no other control
            // handles it this pass.
            if (e.type == EventType.KeyDown && (e.keyCode == KeyCode.P || e.keyCode == KeyCode.Escape))
            {
                showGallery = false;
                e.Use();
            }
        }

        private void DrawGallery()
        {
            if (portraits == null)
            {
                portraits = Resources.LoadAll<Texture2D>("DragonWars/sprites");
                foreach (var p in portraits)
                    p.filterMode = FilterMode.Point;
            }

            GUI.Box(new Rect(0, 0, Screen.width, Screen.height), GUIContent.none);
            GUILayout.BeginArea(new Rect(10, 10, Screen.width - 20, Screen.height - 20));

            GUILayout.BeginHorizontal();
            GUILayout.Label($"<b>Portraits ({portraits.Length})</b> - decoded from DATA1/DATA2 resources 140-254",
                new GUIStyle(GUI.skin.label) { richText = true, fontSize = 14 });
            if (GUILayout.Button("Back to maps (P)", GUILayout.Width(160)))
                showGallery = false;
            GUILayout.EndHorizontal();

            galleryScroll = GUILayout.BeginScrollView(galleryScroll);

            // Montage: lay the portraits out in wrapping rows.
            float x = 0f, y = 0f, rowH = 0f;
            // Tiles are placed absolutely at 0.75 scale, each with a 16-pixel caption strip
            // beneath. When a tile would pass the right edge, it starts a new row 6 pixels below
            // the tallest tile of the previous row.
            const float scale = 0.75f;
            float area = Screen.width - 50f;

            foreach (var p in portraits)
            {
                float w = p.width * scale;
                float h = p.height * scale + 16f;
                if (x + w > area)
                {
                    x = 0f;
                    y += rowH + 6f;
                    rowH = 0f;
                }
                GUI.DrawTexture(new Rect(x, y + 4f, w, h - 16f), p, ScaleMode.ScaleToFit, true);
                GUI.Label(new Rect(x, y + 4f + h - 16f, w, 16f), p.name.Replace("sprite_", ""));
                x += w + 6f;
                rowH = Mathf.Max(rowH, h);
            }
            // GUI.DrawTexture and GUI.Label take no layout space, so this reserves the full
            // montage height as the scroll view's content size.
            GUILayout.Space(y + rowH + 20f);
            GUILayout.EndScrollView();

            GUILayout.EndArea();
        }

        /// <summary>
        /// Requests a rebuild only when the checkbox value actually changes, so the texture is not
        /// rebuilt on every GUI pass.
        /// </summary>
        private void Toggle(ref bool value, string label)
        {
            bool now = GUILayout.Toggle(value, label);
            if (now != value)
            {
                value = now;
                needsRebuild = true;
            }
        }

        private string HoverText()
        {
            var map = Current;
            var mp = Event.current.mousePosition;
            if (!mapArea.Contains(mp))
                return "Hover a cell for details.";
            int x = Mathf.FloorToInt((mp.x - pan.x) / zoom / CellPx);
            int y = Mathf.FloorToInt((mp.y - pan.y) / zoom / CellPx);
            // Positions outside the map, including the area left or above it, fall back to the
            // hint text.
            if (x < 0 || y < 0 || x >= map.width || y >= map.height)
                return "Hover a cell for details.";

            // The three cell bytes are printed as two-digit hex.
            return $"Cell ({x}, {y})\n" +
                   $"north wall {map.NorthWall(x, y)}   west wall {map.WestWall(x, y)}\n" +
                   $"bytes  {map.Byte0(x, y):X2} {map.Byte1(x, y):X2} {map.Byte2(x, y):X2}";
        }
    }
}
