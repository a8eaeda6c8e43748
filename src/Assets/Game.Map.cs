/*
 * Moves the party over a grid map and keeps the 3D dungeon, the camera, the automap and the
 * per-map explored grid in step with where it stands. LoadMap picks the map and a start cell, then
 * hands over to RebuildDungeon; Step moves one cell, OnArrive runs whatever that cell sets off,
 * and Reveal marks the cells in sight and redraws the minimap. Walls come from Edge, and Secret
 * lets illusory ones through; EdgeKey gives each side shared by two cells one key. Field spells
 * change the light, the step counters or the walls themselves, writing wall changes into both the
 * map and the VM's memory. Story beats open when their condition holds, print their text over time
 * and close on a key, and coroutines at the end drive fights, saves, loads and visits and log what
 * came of them.
 */
using System.Collections;
using System.Collections.Generic;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    /// <summary>
    /// The running game: first-person movement through the dungeon, combat, the opening.
    /// </summary>
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Replaces the 3D dungeon for the current map and redoes everything that hangs off it:
        /// markers, trap marks and the minimap.
        /// </summary>
        void RebuildDungeon()
        {
            // The old dungeon object is destroyed first, so repeated rebuilds do not pile up
            // copies in the scene.
            if (dungeon != null) Destroy(dungeon);
            bool indoor = DungeonBuilder.Indoor(map.id);
            dungeon = DungeonBuilder.Build(map, indoor);
            // The pools are parented to the new dungeon, so this has to come after Build; map id
            // 70 never gets them, even when it is not indoors.
            if (map.id != 70 && !indoor) AddSplashWater();
            PruneSpentPlaces();
            BuildMarkers();
            ShowTrapMarks();
            RebuildMinimap();
        }

        // Puts the party on map file.maps[index] at (x, y); -1, -1 is the open cell nearest the middle.
        void LoadMap(int index, int x, int y)
        {
            mapIndex = index;
            map = file.maps[index];
            // A map seen before keeps its explored grid, so exploring picks up where it stopped; a
            // first visit starts with every cell unexplored.
            if (!exploredByMap.TryGetValue(map.id, out explored)) explored = new bool[map.width, map.height];
            // This search runs only when x is negative, because x < 0 is part of the loop
            // condition. It keeps the cell with the smallest distance in steps from the middle.
            // For example, on a 16 by 16 map the middle is (8, 8), and a cell at (7, 9) scores 2.
            // The comparison is strict, so on a tie the first cell in row order wins. If no cell
            // qualifies, gx and gy keep whatever they held before.
            for (int cy = 0, best = int.MaxValue; x < 0 && cy < map.height; cy++)
                for (int cx = 0; cx < map.width; cx++)
                {
                    int far = Mathf.Abs(cx - map.width / 2) + Mathf.Abs(cy - map.height / 2);
                    // A cell must have at least two open sides and a zero Byte2, the value
                    // OnArrive uses to look up a cell's way to another map.
                    if (far < best && OpenCount(cx, cy) >= 2 && map.Byte2(cx, cy) == 0) { best = far; gx = cx; gy = cy; }
                }
            if (x >= 0) { gx = x; gy = y; }
            secretDoors = false;
            // Only sides 0 and 3 are checked, because Secret stores sides 1 and 2 on the
            // neighbour, so every side is covered. The flag lets the glamour spell tell a map with
            // no illusions from one with none nearby.
            for (int i = 0; i < map.width * map.height; i++) secretDoors |= Secret(i % map.width, i / map.width, 0) || Secret(i % map.width, i / map.width, 3);
            // Clearing the reference here means RebuildDungeon finds nothing left to destroy.
            if (dungeon != null) { Destroy(dungeon); dungeon = null; }
            BuildPlaces();
            RebuildDungeon();
            DungeonBuilder.Atmosphere(map.id, cam, torch);
            Ambience.Set(DungeonBuilder.LookFor(map.id), map.id);
            // Position and target are set to the same point, so the camera jumps rather than
            // glides, and Moving() is false straight away.
            targetPos = EyePos(gx, gy);
            cam.transform.position = targetPos;
            hotDirty = true;
            Reveal();
        }

        /// <summary>
        /// The eye sits 1.25 units above the centre of the cell.
        /// </summary>
        Vector3 EyePos(int x, int y)
        {
            return DungeonBuilder.CellCenter(x, y) + new Vector3(0f, 1.25f, 0f);
        }

        // The wall type on side d of (x, y): 0 open, 1 wall, 2 door, 3 soft stone.
        int Edge(int x, int y, int d)
        {
            return Scenery.EdgeType(map, x, y, d);
        }

        // An illusory wall: bit 2 of the side's nibble. It looks and maps as wall until revealed, but lets the party through.
        bool Secret(int x, int y, int d)
        {
            // The south and east sides are stored on the neighbour, as its north (0) or west (3)
            // side. For example, side 2 of (5, 5) is read as side 0 of (5, 6).
            if (d == 2) { y++; d = 0; } else if (d == 1) { x++; d = 3; }
            // A side that normalises to a cell off the map, such as the south side of the bottom
            // row, is never illusory.
            if (x < 0 || y < 0 || x >= map.width || y >= map.height) return false;
            // The north side uses the high nibble and the west side the low one, testing bit value
            // 4 in each. With Byte0 = 0x40, the north side is illusory and the west side is not.
            return (map.Byte0(x, y) >> (d == 0 ? 4 : 0) & 4) != 0;
        }

        int EdgeKey(int x, int y, int d)
        {
            // Normalises the side as Secret does, so both cells sharing a side get the same key.
            // On a 10-wide map, side 2 of (2, 3) becomes side 0 of (2, 4), which gives (4*10+2)*4
            // = 168, the same as side 0 of (2, 4) itself.
            return d == 2 ? EdgeKey(x, y + 1, 0) : d == 1 ? EdgeKey(x + 1, y, 3) : (y * map.width + x) * 4 + d;
        }

        /// <summary>
        /// Open sides and doors let the party through. Walls and soft stone block it unless the
        /// side is illusory.
        /// </summary>
        bool Blocked(int x, int y, int d)
        {
            int e = Edge(x, y, d);
            return e != 0 && e != 2 && !Secret(x, y, d);
        }

        /// <summary>
        /// Counts the passable sides of a cell, 0 to 4; LoadMap uses it to keep the start out of
        /// dead ends.
        /// </summary>
        int OpenCount(int x, int y)
        {
            int n = 0;
            for (int d = 0; d < 4; d++) if (!Blocked(x, y, d)) n++;
            return n;
        }

        // Marks the illusory walls within radius as seen; -1 when there is no map.
        int RevealSecrets(int radius)
        {
            // The -1 lets the glamour spell tell "no map" apart from "nothing new found".
            if (map == null) return -1;
            // The set of revealed sides is kept per map id, so reveals last across visits and
            // redraws.
            if (!shownSecrets.TryGetValue(map.id, out var set)) shownSecrets[map.id] = set = new HashSet<int>();
            int n = 0;
            // Covers a square of radius cells around the party, clamped to the map.
            for (int y = Mathf.Max(0, gy - radius); y <= Mathf.Min(map.height - 1, gy + radius); y++)
                for (int x = Mathf.Max(0, gx - radius); x <= Mathf.Min(map.width - 1, gx + radius); x++)
                    for (int d = 0; d < 4; d += 3)
                        if (Secret(x, y, d) && set.Add(EdgeKey(x, y, d))) n++;
            return n;
        }

        bool Moving()
        {
            // Still moving while the camera is more than 0.01 units from its target (squared
            // 0.0001) or its yaw is more than half a degree off.
            return (cam.transform.position - targetPos).sqrMagnitude > 0.0001f || Mathf.Abs(Mathf.DeltaAngle(yaw, targetYaw)) > 0.5f;
        }

        // The camera eases toward the cell and the facing the party has moved to.
        void Glide()
        {
            // Moves 8 units a second and turns 450 degrees a second, so a 90-degree turn takes
            // about 0.2 s.
            cam.transform.position = Vector3.MoveTowards(cam.transform.position, targetPos, 8f * Time.deltaTime);
            yaw = Mathf.MoveTowardsAngle(yaw, targetYaw, 450f * Time.deltaTime);
            cam.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
            cam.fieldOfView = BaseFov;
        }

        // One step toward d; a step off the map's edge asks about the way out, if the map has one.
        void Step(int d)
        {
            // A blocked side costs nothing: no step is counted and nothing triggers.
            if (Blocked(gx, gy, d)) return;
            int nx = gx + Dx[d], ny = gy + Dy[d];
            // Walking off the map never moves the party here. If the map has an edge transfer, it
            // takes over; otherwise the step is simply dropped.
            if (nx < 0 || ny < 0 || nx >= map.width || ny >= map.height)
            {
                var t = FindEdge(map.id);
                if (t != null) BeginTransfer(t, d);
                return;
            }
            gx = nx; gy = ny; lastStepDir = d;
            steps++; stepsSinceFight++;
            // Bandage waits, cloak and light all count down one per step taken, not per second.
            foreach (var h in party) if (h.bandageWait > 0) h.bandageWait--;
            if (cloakSteps > 0) cloakSteps--;
            // The light bonus ends on the step its counter reaches zero. The Light spell's 5 gives
            // a range of 16 for 400 steps, then 11 again.
            if (lightSteps > 0 && --lightSteps == 0) lightBonus = 0f;
            torch.range = 11f + lightBonus;
            targetPos = EyePos(gx, gy);
            Sfx.Play(stepGroup, 0.5f, 1f);
            OnArrive();
        }

        // What the cell the party now stands on sets off: its script (or, with no scripts, its recorded
        // way to another map), and now and then a wandering band.
        void OnArrive()
        {
            Reveal();
            hotDirty = true;
            // With ScriptsOn, recorded cell transfers are ignored, and the step script decides
            // what the cell does.
            var t = ScriptsOn ? null : FindCell(map.id, map.Byte2(gx, gy));
            if (t != null) BeginTransfer(t, lastStepDir);
            else RunStepScript(gx, gy, lastStepDir);
            // A wandering band needs the party exploring with nothing else pending, at least 8
            // steps since the last fight, and a step count divisible by 4, followed by a 30% roll.
            // So steps 12, 16, 20 and so on each get a chance.
            if (state == State.Explore && !ScriptRunning && pendingTransfer == null
                && stepsSinceFight >= 8 && steps % 4 == 0 && UnityEngine.Random.value < 0.3f)
                QueueCombat(null, null);
        }

        // Cells in sight along the open sides count as explored.
        void Reveal()
        {
            // Sees up to two cells in each direction, stopping at the first blocked side, which is
            // checked from the cell reached so far.
            explored[gx, gy] = true;
            for (int d = 0; d < 4; d++)
                for (int k = 0, x = gx, y = gy; k < 2 && !Blocked(x, y, d); k++)
                {
                    x += Dx[d]; y += Dy[d];
                    // A look past the map edge stops there instead of indexing outside the grid.
                    if (x < 0 || y < 0 || x >= map.width || y >= map.height) break;
                    explored[x, y] = true;
                }
            // Storing the array back lets LoadMap find this map's progress again.
            exploredByMap[map.id] = explored;
            RebuildMinimap();
        }

        // The automap: MiniScale pixels a cell, MiniPad cells of border, explored cells with their walls,
        // the places and sensed traps on them, and the party with its facing.
        void RebuildMinimap()
        {
            if (map == null) return;
            // The texture is the map plus MiniPad cells of border on every side, each cell
            // MiniScale pixels wide.
            int w = (map.width + 2 * MiniPad) * MiniScale, h = (map.height + 2 * MiniPad) * MiniScale;
            // The texture is reused while the size fits. A map of another size replaces it, and
            // the old texture is destroyed first.
            if (miniTex == null || miniTex.width != w || miniTex.height != h)
            {
                if (miniTex != null) Destroy(miniTex);
                miniTex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            }
            var px = new Color32[w * h];
            // Every pixel starts as the dark background, so unexplored cells and the border stay
            // dark.
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(12, 11, 16, 255);
            // Paints an fw by fh rectangle at offset (ox, oy) inside cell (cx, cy)'s square. Rows
            // are flipped with h - 1 - ..., because Texture2D rows count from the bottom, so map
            // row 0 appears at the top.
            System.Action<int, int, int, int, int, int, Color32> fill = (cx, cy, ox, oy, fw, fh, c) =>
            {
                for (int j = 0; j < fh; j++)
                    for (int i = 0; i < fw; i++)
                        px[(h - 1 - ((cy + MiniPad) * MiniScale + oy + j)) * w + (cx + MiniPad) * MiniScale + ox + i] = c;
            };
            // Either set may be null for a map with no reveals or sensed traps; the checks below
            // allow for that.
            shownSecrets.TryGetValue(map.id, out var shown);
            sensedTraps.TryGetValue(map.id, out var sensed);
            var wall = new Color32(220, 214, 200, 255);
            var door = new Color32(190, 140, 70, 255);
            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width; x++)
                {
                    if (!explored[x, y]) continue;
                    fill(x, y, 0, 0, MiniScale, MiniScale, new Color32(70, 66, 60, 255));
                    for (int d = 0; d < 4; d++)
                    {
                        int e = Edge(x, y, d);
                        if (e == 0) continue;
                        // Doors and revealed illusory sides use the door colour. An unrevealed
                        // illusory side stays the wall colour, so the map does not give it away.
                        var c = e == 2 || (Secret(x, y, d) && shown != null && shown.Contains(EdgeKey(x, y, d))) ? door : wall;
                        // North and south sides are full-width strips MiniWall high, east and west
                        // ones full-height strips MiniWall wide. East and south strips are pushed
                        // to the far edge of the square.
                        fill(x, y, d == 1 ? MiniScale - MiniWall : 0, d == 2 ? MiniScale - MiniWall : 0,
                            d == 0 || d == 2 ? MiniScale : MiniWall, d == 1 || d == 3 ? MiniScale : MiniWall, c);
                    }
                    // A place shows as a 3 by 3 dot coloured by its kind.
                    if (placeAt.TryGetValue(y * map.width + x, out var p)) fill(x, y, 3, 3, 3, 3, KindColor[p.kind]);
                    // A sensed trap is drawn on the same square after the place, so a trap hides a
                    // place dot on its cell.
                    if (sensed != null && sensed.Contains(y * map.width + x)) fill(x, y, 3, 3, 3, 3, new Color32(255, 40, 30, 255));
                }
            // The party is a 5 by 5 square, with one pixel three pixels out toward its facing.
            fill(gx, gy, 2, 2, 5, 5, new Color32(255, 230, 90, 255));
            fill(gx, gy, 4 + Dx[dir] * 3, 4 + Dy[dir] * 3, 1, 1, new Color32(255, 230, 90, 255));
            // Nothing shows until Apply uploads the pixels.
            miniTex.SetPixels32(px);
            miniTex.Apply();
        }

        // Outdoors, the cells under a wetness trigger get a sheet of moving water.
        void AddSplashWater()
        {
            // The material is made only when the first splash cell turns up, then shared by every
            // pool.
            Material mat = null;
            for (int y = 0; y < map.height; y++)
                for (int x = 0; x < map.width; x++)
                {
                    if (!IsSplash(x, y)) continue;
                    if (mat == null) mat = new Material(Shader.Find("Standard")) { mainTexture = ProceduralArt.Water(new Color(.05f, .18f, .4f), new Color(.55f, .78f, .95f), 3) };
                    var pool = GameObject.CreatePrimitive(PrimitiveType.Plane);
                    // The plane's collider is removed, leaving only its mesh and renderer.
                    Destroy(pool.GetComponent<Collider>()); pool.name = "Splash";
                    pool.transform.SetParent(dungeon.transform, false);
                    // The pool is raised 0.02 units above the cell centre, so it sits just over
                    // the floor.
                    pool.transform.position = DungeonBuilder.CellCenter(x, y) + new Vector3(0f, 0.02f, 0f);
                    // Unity's built-in plane is 10 units across, so scaling it by Cell/10 makes it
                    // one cell wide.
                    pool.transform.localScale = new Vector3(DungeonBuilder.Cell / 10f, 1f, DungeonBuilder.Cell / 10f);
                    pool.GetComponent<MeshRenderer>().sharedMaterial = mat;
                    pool.AddComponent<DungeonBuilder.WaterScroll>().mat = mat;
                }
        }

        // The ORIGINAL DRAGON.EXE keeps the map grids in ITS memory, so changes the original
        // spells/doors make to walls (Frost's frozen cliffs, blasted rock, an opened door) are in
        // the VM's bank and must come from there, not from the .MAZ on disk.
        void SyncMapsFromVm()
        {
            // Without a VM, the maps keep what was loaded from disk.
            if (vm == null) return;
            // VM table entry i belongs to map id 70 + i, so entries 0 to 39 cover ids 70 to 109.
            for (int i = 0; i < 40; i++)
            {
                var info = vm.Data.GetMap(i);
                var m = System.Array.Find(file.maps, mm => mm.id == 70 + i);
                if (info == null || m == null) continue; // the towns aren't in the table: those are ours
                byte[] b = vm.Mem(info.Resource);
                if (b == null) continue;
                // Copies three bytes per cell, stopping early if the resource ends. A 16 by 16 map
                // takes 768 bytes.
                for (int k = 0; k < m.width * m.height * 3 && info.GridOffset + k < b.Length; k++)
                    m.cells[k] = b[info.GridOffset + k];
            }
        }

        /// <summary>
        /// Heal-one, heal-all and field spells can be used outside a fight; DescribeSpell uses this
        /// to say which button applies.
        /// </summary>
        static bool FieldCastable(SpellDef sp)
        {
            return  sp.kind == SpellKind.HealOne || sp.kind == SpellKind.HealAll
                 || sp.kind == SpellKind.Field;
        }

        /// <summary>
        /// Any school not listed, Druid or otherwise, is named "Druid Magic".
        /// </summary>
        static string SchoolName(Skill s)
        {
            switch (s)
            {
                case Skill.LowMagic: return "Low Magic";
                case Skill.SunMagic: return "Sun Magic";
                case Skill.HighMagic: return "High Magic";
                default: return "Druid Magic";
            }
        }

        // What a spell is, what it does, what it costs, and whether this character can cast it.
        string DescribeSpell(Hero h, SpellDef sp)
        {
            var s = new System.Text.StringBuilder();
            // A variable-cost spell shows the most Power this hero can put in right now, from
            // MaxInvest, instead of a fixed cost.
            s.Append(SchoolName(sp.school) + ". Costs "
                + (sp.variable ? "1 or more Power (more power, more effect, up to twice "
                    + h.name + "'s skill: " + h.MaxInvest(sp) + " now)"
                    : sp.power + " Power") + ".\n");
            // Capitalises the first letter of the note, so a note must have at least one
            // character.
            s.Append(char.ToUpperInvariant(sp.note[0]) + sp.note.Substring(1) + ".\n");
            if (sp.kind == SpellKind.Summon)
                s.Append("Cast it in a fight: the summoned ally strikes a foe each round for 4 rounds "
                    + "(stronger with more skill).");
            else if (FieldCastable(sp)) s.Append("Use the Cast button here; healing spells go to whoever is most hurt.");
            else s.Append("Cast it in a fight with the Spell button.");
            // The skill warning is added after the usage line, so the text still says how the
            // spell would be cast.
            if (!h.KnowsMagic || h.SkillLv(sp.school) == 0)
                s.Append("\n" + h.name + " lacks the skill to cast it.");
            return s.ToString();
        }

        /// <summary>Tears out the part of line d of (x, y) that the cell's own walls block
        /// (the single cell walls only, in this version).</summary>
        void OpenEdge(int x, int y, int d)
        {
            // Normalises south and east sides onto the neighbour, as Secret does, so the bits
            // cleared are the ones Edge and Secret read.
            int cx = x, cy = y;
            bool hor = (d == 0 || d == 2);
            if (d == 2) cy++; else if (d == 1) cx++;
            // Cells are three bytes each, and this is the first byte of the cell, the one holding
            // both side nibbles.
            int i = (cy * map.width + cx) * 3;
            // Clears only the two low bits of the chosen nibble, leaving the illusory bit (4)
            // alone. For the west side, 0x23 becomes 0x20.
            map.cells[i] = hor ? map.cells[i] & ~0x30 : map.cells[i] & ~0x03;
            // The same byte is written into the VM's grid (table entry map id minus 70), so a
            // later SyncMapsFromVm does not put the wall back.
            if (vm != null) { var mi = vm.Data.GetMap(map.id - 70); var bytes = mi != null ? vm.Mem(mi.Resource) : null; if (bytes != null && mi.GridOffset + i < bytes.Length) bytes[mi.GridOffset + i] = (byte)map.cells[i]; }
        }

        /// <summary>The original game's field spells: light, soft stone, and the like.</summary>
        void CastField(Hero h, SpellDef sp)
        {
            // On the field, a variable spell always costs 1.
            int pw = sp.variable ? 1 : sp.power;
            // These checks return before any Power is spent.
            if (!h.Conscious) { SheetSay(h.name + " is in no state to cast."); return; }
            if (!h.KnowsMagic || h.SkillLv(sp.school) == 0) { SheetSay(h.name + " lacks the skill for " + sp.name + "."); return; }
            if (h.power < pw) { SheetSay(h.name + " has too little Power for " + sp.name + " (" + pw + " needed, " + h.power + " left)."); return; }
            // Healing spells go to whoever needs them most.
            Hero hurt = null;
            // Finds the most hurt living member by whole percent of health. With 30/40 (75)
            // against 10/20 (50), the second one wins; on a tie, the earlier member stays.
            foreach (var m in party)
                if (m.Alive && m.health < m.maxHealth && (hurt == null || m.health * 100 / m.maxHealth < hurt.health * 100 / hurt.maxHealth)) hurt = m;
            switch (sp.kind)
            {
                case SpellKind.HealOne:
                    // With no one hurt, nothing is spent.
                    if (hurt == null) { SheetSay("No one is hurt."); return; }
                    int r1 = RollSpell(sp, pw); hurt.Heal(r1); h.power -= pw;
                    SheetSay(h.name + " casts " + sp.name + " on " + hurt.name + ": +" + r1 + " health.");
                    Sfx.Play("heal", 0.8f, 1f); break;
                case SpellKind.HealAll:
                    if (hurt == null) { SheetSay("No one is hurt."); return; }
                    // Each living member rolls separately, so the amounts healed differ.
                    foreach (var m in party) if (m.Alive) m.Heal(RollSpell(sp, pw));
                    h.power -= pw; SheetSay(h.name + " casts " + sp.name + ": the party is mended.");
                    Sfx.Play("heal", 0.8f, 1f); break;
                default:
                    switch (sp.special)
                    {
                        case "light":
                            // Step adds lightBonus to the torch range and counts lightSteps down.
                            // A new light replaces the old one instead of adding to it.
                            lightBonus = 5f; lightSteps = 400; h.power -= pw;
                            SheetSay("A soft light follows the party for a while.");
                            Sfx.Play("buff", 0.7f, 1f); break;
                        case "light2":
                            lightBonus = 9f; lightSteps = 800; h.power -= pw;
                            SheetSay("A brilliant light surrounds the party and lasts a long while.");
                            Sfx.Play("buff", 0.7f, 1f); break;
                        case "cloak":
                            // cloakSteps also counts down in Step; the combat code reads it.
                            cloakSteps = 400; h.power -= pw;
                            SheetSay("The party's outlines blur: +2 AC in the fights ahead, for a while.");
                            Sfx.Play("buff", 0.7f, 1f); break;
                        case "compass":
                            h.power -= pw;
                            // dir indexes the names in the order 0 north, 1 east, 2 south, 3 west.
                            SheetSay("You face " + (new[] { "north", "east", "south", "west" })[dir]
                                + ", at column " + gx + ", row " + gy + " of this land.");
                            Sfx.Play("buff", 0.5f, 1f); break;
                        case "stone":
                        {
                            // Soft Stone: the wall just ahead is torn out.
                            if (map == null || Edge(gx, gy, dir) != 3)
                            { SheetSay("There is no soft stone ahead to remove, so no Power was spent."); return; }
                            OpenEdge(gx, gy, dir);
                            h.power -= pw; SheetSay("The stone ahead crumbles away.");
                            Sfx.Play("buff", 0.7f, 1f); sheetOpen = false;
                            // LoadMap reloads the same map at the party's cell so the dungeon and
                            // places are rebuilt without the wall. The facing is saved and put
                            // back, and the yaw is snapped so the camera faces the opened side.
                            int keep = dir;
                            LoadMap(mapIndex, gx, gy); dir = keep;
                            targetYaw = yaw = dir * 90f;
                            break;
                        }
                        case "traps":
                        {
                            if (map == null) break;
                            // This case serves two spells, told apart by name.
                            if (sp.name == "Disarm Trap")
                            {
                                if (!DisarmTrapHere())
                                { SheetSay("There is no trap underfoot or just ahead, so no Power was spent."); return; }
                                h.power -= pw; Sfx.Play("buff", 0.7f, 1f);
                                SheetSay(h.name + " springs the trap safely: it will never harm the party.");
                            }
                            else
                            {
                                // A map with no traps at all costs nothing; a map with traps costs
                                // Power even if none are within 6 cells.
                                if (trapCells.Count == 0)
                                { SheetSay("You sense no traps on this map, so no Power was spent."); return; }
                                h.power -= pw; Sfx.Play("buff", 0.7f, 1f);
                                int n = SenseTraps(6);
                                SheetSay(n > 0 ? "You sense " + n + " trap" + (n > 1 ? "s" : "")
                                    + " nearby: they are ringed in red." : "No new traps within reach.");
                            }
                            break;
                        }
                        case "glamour":
                        {
                            // The reveal runs before the check. Power is kept only when the map
                            // has no illusory sides or no map is loaded; a map that has some
                            // elsewhere is charged even when n is 0.
                            int n = RevealSecrets(4);
                            if (!secretDoors || n < 0) { SheetSay("There are no illusions to dispel here, so no Power was spent."); return; }
                            h.power -= pw; Sfx.Play("buff", 0.7f, 1f);
                            SheetSay(n > 0 ? "The glamour lifts: " + n + " hidden door"
                                + (n > 1 ? "s" : "") + " now show on your map."
                                : "The glamour lifts, and there is nothing hidden near.");
                            RebuildMinimap();
                            break;
                        }
                        case "charge":
                            // No Power is spent here.
                            SheetSay("None of your items hold a charge that could be refilled, so no Power was spent.");
                            break;
                        default:
                            SheetSay(sp.name + " has nothing to act on in this version, so no Power was spent.");
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Read-only view of the beat flag for other code.
        /// </summary>
        bool beatOpen { get { return beatOpenFlag; } }
        void BeatsGuard()
        {
            // A beat left open while the game is outside Explore is closed. A first showing is
            // also unmarked as seen, so BeatsTick opens it again later; a replay just closes.
            if (!beatOpenFlag || state == State.Explore) return;
            // Another modal window won the screen: yield, and the beat comes back later (a beat
            // counts as seen only once the player has read it).
            beatOpenFlag = false;
            if (!beatReplay && beat != null) beatsSeen.Remove(beat.id);
        }

        void BeatsTick()
        {
            // Waits for a calm moment: exploring, a map loaded, the HUD not hidden for the tour,
            // and the camera at rest.
            if (beatOpenFlag || state != State.Explore || map == null || tourHideHud || Moving()) return;
            // Beats are tried in list order, and at most one opens per call.
            foreach (var b in Beats)
            {
                if (beatsSeen.Contains(b.id) || !b.when(this)) continue;
                // Marked seen as it opens; BeatsGuard takes the mark back if the beat gets
                // interrupted.
                beatsSeen.Add(b.id);
                beat = b; beatStart = Time.unscaledTime; beatOpenFlag = true; beatReplay = false;
                Say(b.title + ".");
                Debug.Log("[Story] beat " + b.id + " opened");
                return;
            }
        }

        void BeatInput()
        {
            // Ignore the keys held down while walking into the place.
            if (Time.unscaledTime - beatStart < 1.5f) return;
            // A key or a left click only counts once 1.5 s have passed since the beat opened.
            if (!Input.anyKeyDown && !Input.GetMouseButtonDown(0)) return;
            // Moving beatStart 1000 s back makes BeatShown return the whole text, so the first
            // press completes the text and a second press closes the beat.
            if (BeatShown() < beat.text.Length) { beatStart = Time.unscaledTime - 1000f; return; } // first press finishes the print-out
            beatOpenFlag = false;
        }

        int BeatShown()
        {
            // Text starts 0.8 s after opening and runs at 55 characters a second. At 2.8 s, (2.0 *
            // 55) gives 110 characters. Before 0.8 s the value is negative, and DrawBeat treats it
            // as 0.
            return beat != null ? Mathf.Min(beat.text.Length, (int)(((Time.unscaledTime - beatStart) - 0.8f) * 55f)) : 0;
        }

        void DrawBeat()
        {
            if (!beatOpenFlag || beat == null || state != State.Explore) return;
            if (beatTitle == null)
            {
                beatTitle = new GUIStyle(title) { fontSize = 34 };
                beatText = new GUIStyle(body) { fontSize = 19, wordWrap = true, alignment = TextAnchor.UpperCenter };
                beatText.normal.textColor = new Color(0.93f, 0.9f, 0.82f);
            }
            // Everything fades in together over 0.7 s.
            float t = Mathf.Clamp01((Time.unscaledTime - beatStart) / 0.7f);
            // Positions are in a 1280 by 720 layout.
            GUI.color = new Color(0, 0, 0, 0.72f * t); GUI.DrawTexture(new Rect(0, 0, 1280, 720), white);
            GUI.color = new Color(0.07f, 0.05f, 0.04f, 0.9f * t); GUI.DrawTexture(new Rect(0, 190, 1280, 330), white);
            GUI.color = new Color(0.85f, 0.65f, 0.3f, t);
            GUI.DrawTexture(new Rect(0, 190, 1280, 2), white); GUI.DrawTexture(new Rect(0, 518, 1280, 2), white);
            GUI.color = new Color(1, 1, 1, t);
            GUI.Label(new Rect(140, 205, 1000, 56), beat.title, beatTitle);
            GUI.color = new Color(0.85f, 0.65f, 0.3f, t); GUI.DrawTexture(new Rect(540, 268, 200, 2), white);
            GUI.color = new Color(1, 1, 1, t);
            GUI.Label(new Rect(210, 284, 860, 200), beat.text.Substring(0, BeatShown() < 0 ? 0 : BeatShown()), beatText);
            // Once the text is complete, the prompt blinks: shown for 0.9 s of every 1.4 s.
            if (BeatShown() >= beat.text.Length && Mathf.Repeat(Time.unscaledTime, 1.4f) < 0.9f)
            {
                GUI.color = new Color(0.7f, 0.7f, 0.72f, t);
                GUI.Label(new Rect(140, 482, 1000, 28), "press any key", new GUIStyle(small) { alignment = TextAnchor.MiddleCenter });
            }
            GUI.color = Color.white;
        }

        // Saves from before the beats existed: a place already seen is a beat already told.
        void MigrateBeats()
        {
            // A beat tied to a map counts as told if that map was explored. "shadow" counts once
            // six or more maps were explored, and "ban" once a town was visited; any other beat
            // without a map stays untold.
            foreach (var b in Beats)
                if (b.map != 0 ? exploredByMap.ContainsKey(b.map) : (b.id == "shadow" ? exploredByMap.Count >= 6
                    : b.id == "ban" && TownVisited()))
                    beatsSeen.Add(b.id);
        }

        bool TownVisited()
        {
            foreach (int id in exploredByMap.Keys)
                if (id != 70 && id != 71 && DungeonBuilder.LookFor(id) == DungeonBuilder.Look.Town) return true;
            return false;
        }

        List<Beat> BeatsLearned()
        {
            var l = new List<Beat>();
            // Beats come back in list order, not the order they were seen.
            foreach (var b in Beats) if (beatsSeen.Contains(b.id)) l.Add(b);
            return l;
        }

        /// <summary>
        /// beatReplay keeps BeatsGuard from unmarking a beat that was already seen.
        /// </summary>
        void ReplayBeat(Beat b) { beat = b; beatStart = Time.unscaledTime; beatOpenFlag = true; beatReplay = true; journalOpen = false; }

        /// <summary>A PNG of the screen as it is now, for the story tour to catch.</summary>
        IEnumerator ShotTo(string path)
        {
            // Waits for the end of the frame so ReadPixels captures the frame after it has been
            // drawn.
            yield return new WaitForEndOfFrame();
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0);
            tex.Apply();
            System.IO.File.WriteAllBytes(path, tex.EncodeToPNG());
            // The texture is destroyed once written, so repeated shots do not leak textures.
            Destroy(tex);
        }

        void Pose(int x, int y, int d)
        {
            // Unlike Step, this snaps position and facing, with no glide and no arrival script.
            gx = x; gy = y; dir = d;
            targetPos = EyePos(x, y);
            targetYaw = yaw = d * 90f;
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.Euler(0, yaw, 0);
            Reveal();
        }


        /// <summary>The parts of the game that carry over from wherever you were when you saved,
        /// so a load can be checked for them coming back.</summary>
        string Snapshot()
        {
            var s = new System.Text.StringBuilder();
            // The map, the cell, the facing, gold and steps open the string, followed by one line
            // per hero.
            s.Append("map" + map.id + "@" + gx + "," + gy + "/" + dir + " gold" + gold + " steps" + steps);
            foreach (var h in party)
            {
                s.Append("\n  " + h.name + " L" + h.level + " xp" + h.xp + " pts" + h.charPoints + " S" + h.str
                    + " D" + h.dex + " I" + h.intel + " P" + h.spr + " HB" + h.healthBonus + " mh" + h.maxHealth
                    + " hp" + h.health + " stun" + h.stun + " items" + h.items.Count + " w:" + (h.weapon != null ? h.weapon.name : "-")
                    + " a:" + (h.armor != null ? h.armor.name : "-") + " spells" + h.spells.Count + " skills:");
                var ks = new List<int>();
                // Skills are packed as skill number * 100 + level and sorted, so dictionary order
                // does not change the string. Skill 3 at level 2 gives 302.
                foreach (var kv in h.skills) ks.Add((int)kv.Key * 100 + kv.Value);
                ks.Sort();
                s.Append(string.Join(",", ks));
            }
            return s.ToString();
        }
        IEnumerator ProgressTest(string logPath)
        {
            // Each result is appended to the log file as its own line.
            System.Action<string> L = r => System.IO.File.AppendAllText(logPath, "progress: " + r + "\n");
            yield return new WaitForSecondsRealtime(0.5f);
            state = State.Explore; SetPaused(false); sheetOpen = false;
            // A fight needs a map to fight on: the first base.
            LoadMap(System.Array.FindIndex(file.maps, m => m.id == 71), -1, -1);
            yield return new WaitForSecondsRealtime(0.6f);
            Hero hero = party[0];
            foreach (var h in party) { h.health = h.maxHealth; h.stun = h.maxStun; h.power = h.maxPower; }

            // === 1. A fight, and what comes of it.
            int lvBefore = hero.level, ptsBefore = hero.charPoints, logBefore = log.Count;
            // Puts the hero 3 xp short of the next level, so the fight should level them up.
            hero.xp = Mathf.Max(0, hero.XpToNext - 3);
            L("level " + hero.level + ", xp " + hero.xp + "/" + hero.XpToNext + ", points " + hero.charPoints + " - starting a fight");
            StartCombat();
            autoFight = true;
            float t = 0;
            // autoFight is set again every frame, and the wait gives up after 150 s.
            while (state == State.Combat && t < 150f) { t += Time.unscaledDeltaTime; autoFight = true; yield return null; }
            yield return new WaitForSecondsRealtime(0.8f);
            bool defeat = state == State.Defeat;
            string msgs = "";
            for (int i = logBefore; i < log.Count; i++) if (log[i].Contains("reaches level") || log[i].StartsWith("Victory")) msgs += " [" + log[i] + "]";
            L("fight over after " + t.ToString("0") + "s, state " + state + (defeat ? " (DEFEAT)" : "") + "; level " + lvBefore + " -> " + hero.level
              + ", points " + ptsBefore + " -> " + hero.charPoints + ", xp " + hero.xp + "/" + hero.XpToNext + "; messages:" + msgs);
            // Passes only if each level gained added exactly 2 points.
            L(hero.level > lvBefore && hero.charPoints == ptsBefore + 2 * (hero.level - lvBefore)
                ? "PASS level up awards +2 points per level" : "FAIL level up");
            L(System.IO.File.Exists(SavePath(0)) ? "PASS autosave written after the fight" : "FAIL no autosave after the fight");
            // After a defeat the party respawns before the game goes on.
            if (defeat) { Respawn(); state = State.Explore; }
            state = State.Explore;
            SetPaused(false);

            // === 2. Buying attributes and skills, and points never going negative.
            hero.charPoints += 8;
            int s0 = hero.str, p0 = hero.charPoints, sw0 = hero.SkillLv(Skill.Swords),
                hb0 = hero.healthBonus, mh0 = hero.maxHealth;
            // Attribute index 0 is checked against str, and index 4 against the health bonus and
            // max health.
            bool a1 = BuyAttribute(hero, 0), a2 = BuyAttribute(hero, 4), a3 = BuySkill(hero, Skill.Swords);
            L((a1 && hero.str == s0 + 1 ? "PASS" : "FAIL") + " +Strength (" + s0 + " -> " + hero.str + ")");
            L((a2 && hero.healthBonus == hb0 + 1 && hero.maxHealth > mh0 ? "PASS" : "FAIL")
                + " +Health (max " + mh0 + " -> " + hero.maxHealth + ")");
            L((a3 && hero.SkillLv(Skill.Swords) == sw0 + 1 ? "PASS" : "FAIL") + " +Swords skill ("
                + sw0 + " -> " + hero.SkillLv(Skill.Swords) + "), points " + p0 + " -> " + hero.charPoints);
            // Six more raises of attribute 1, more than the points left can pay for.
            BuyAttribute(hero, 1); BuyAttribute(hero, 1); BuyAttribute(hero, 1);
            BuyAttribute(hero, 1); BuyAttribute(hero, 1); BuyAttribute(hero, 1);
            // More raises than the points left can pay for.
            L((hero.charPoints >= 0 ? "PASS" : "FAIL") + " points never go negative (" + hero.charPoints + " left)");

            // === 3. The character sheet, and the save/load round trip.
            sheetOpen = true; sheetHero = 0; yield return new WaitForSecondsRealtime(0.4f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/progress_sheet.png");
            sheetOpen = false;
            // Values unlikely to be present by chance, so a load that drops them shows up in the
            // snapshot.
            party[1].items.Add(Items.Dragonstone()); gold = 321; party[2].xp = 17;
            string before = Snapshot();
            string vmBefore = vm != null ? System.Convert.ToBase64String(vm.SaveState()) : "";
            bool saved = WriteSave(2);
            // Wipes the party, gold, map and step count, so only a working load can bring the
            // snapshot back.
            foreach (var h in party) { h.level = 1; h.xp = 0; h.charPoints = 0; h.str = 3; h.skills.Clear(); h.items.Clear();
                h.weapon = h.armor = null; h.spells.Clear(); h.healthBonus = 0; h.name = "X"; }
            gold = 0;
            LoadMap(System.Array.FindIndex(file.maps, m => m.id == 90), -1, -1); steps = 999;
            if (vm != null) { vm.R[DwVm.RMap] = 99; vm.R[DwVm.RPartySize] = 1; }   // scramble the original scripts' state too
            yield return new WaitForSecondsRealtime(0.3f);
            bool loaded = LoadSlot(2);
            yield return new WaitForSecondsRealtime(0.3f);
            string after = Snapshot();
            L("save " + saved + ", load " + loaded);
            if (vm != null)
                L((System.Convert.ToBase64String(vm.SaveState()) == vmBefore
                    ? "PASS" : "FAIL") + " the original scripts' state (quest flags, registers) came back too");
            if (before == after) L("PASS everything came back exactly: " + before.Replace("\n", " ||"));
            else { L("FAIL the loaded game differs"); L("before: " + before.Replace("\n", " ||")); L("after:  " + after.Replace("\n", " ||")); }
            // Slot 0 is the autosave written after the fight.
            bool la = LoadSlot(0);
            yield return new WaitForSecondsRealtime(0.3f);
            L((la && party[0].level >= lvBefore ? "PASS" : "FAIL") + " autosave loads (level " + party[0].level + ")");
            OpenSlots(false); yield return new WaitForSecondsRealtime(0.4f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/progress_load.png");
            slotsOpen = false;
            L("done");
        }

        /// <summary>Wait for a running script, fight or window to be dismissed the way a player
        /// would, ending it after maxSeconds.</summary>
        IEnumerator DismissScript(float maxSeconds)
        {
            float t = 0;
            // Each frame answers whatever is pending the way a player would: a fight is emptied,
            // and a yes/no gets no. A menu or key request gets a fixed key code, and a line
            // request gets an empty string.
            while ((ScriptRunning || state == State.Script || scriptFinishing || state == State.Combat) && t < maxSeconds)
            {
                t += Time.unscaledDeltaTime;
                if (state == State.Combat) { foes.Clear(); ClearActors();
                    if (ScriptRunning) ScriptFightOver(true); else state = State.Explore; }
                else if (scriptFinishing) FinishScript();
                else if (sh.Pending == ScriptHost.YesNoReq) { sh.YesAnswer = false; sh.Release(); }
                else if (sh.Pending == ScriptHost.MenuReq) { sh.KeyAnswer = 155; sh.Release(); }
                else if (sh.Pending == ScriptHost.Key) { sh.KeyAnswer = 141; sh.Release(); }
                else if (sh.Pending == ScriptHost.Line) { sh.LineAnswer = ""; sh.Release(); }
                yield return null;
            }
            // A script still running when time runs out is aborted, and the state is forced back
            // to Explore.
            if (ScriptRunning) AbortScript();
            if (state != State.Explore) state = State.Explore;
            yield return new WaitForSecondsRealtime(0.1f);
        }

        /// <summary>Stand by a place, talk to it (a walk so Transfers fire their onarrival too),
        /// and report what came of it.</summary>
        IEnumerator VisitPlace(Place p, int id, int ax, int ay, int ad)
        {
            // Starts from the approach cell, then walks onto the place so its arrival effects
            // fire.
            Pose(ax, ay, ad);
            yield return new WaitForSecondsRealtime(0.15f);
            int logBefore = log.Count, flashBefore = flashCount;
            hotDirty = true;
            InteractTick();
            WalkTo(p, false);
            float t = 0;
            bool arrived = false;
            // Waits up to 8 s for the party to stand on the place, stopping early if the state
            // leaves Explore.
            while (t < 8f)
            {
                t += Time.unscaledDeltaTime; yield return null;
                // Arrived once the party stands on the place.
                if (gx == p.x && gy == p.y) { arrived = true; break; }
                if (state != State.Explore) break;
            }
            float t2 = 0;
            // Then gives the place up to 1.4 s to react: a window, a fight, a map change or a
            // flash.
            while (t2 < 1.4f && state != State.Script && !scriptFinishing && state != State.Combat
                && map.id == id && flashCount <= flashBefore) { t2 += Time.unscaledDeltaTime; yield return null; }
            yield return new WaitForSecondsRealtime(0.1f);
            // Snapshot before dismissing.
            string search = sh.Snapshot().Replace("\n", " | ").Trim();
            var newLog = new System.Text.StringBuilder();
            for (int i = logBefore; i < log.Count; i++)
                if (!log[i].StartsWith("You head for") && !log[i].StartsWith("You go to speak")) newLog.Append(log[i] + " / ");
            // Outcomes are checked in order of priority: a map change first, then a fight, a
            // window, a flash, new log lines, and finally silence.
            if (map.id != id) talkOutcome = "MOVED to map " + map.id;
            else if (state == State.Combat) talkOutcome = "FIGHT";
            else if (state == State.Script || scriptFinishing)
                talkOutcome = "WINDOW [" + (search.Length > 60 ? search.Substring(0, 60) + "..." : search) + "]";
            else if (flashCount > flashBefore) talkOutcome = "FLASH [" + (log.Count > logBefore ? log[log.Count - 1] : "?") + "]";
            else if (newLog.Length > 0) talkOutcome = "LOG [" + newLog + "]";   // Appended lines the talk produced, if any.
            else talkOutcome = "SILENT";
            // A visit that never reached the place has the movement and script state appended, so
            // the cause can be traced from the log.
            if (!arrived) talkOutcome += " (never arrived) {state " + state + ", walk steps left " + walkDirs.Count
                + ", script running " + ScriptRunning + ", finishing " + scriptFinishing + ", encounter pending " + encounterPending
                + ", transfer " + (pendingTransfer != null) + ", at " + gx + "," + gy + " wanted " + p.x + "," + p.y
                + ", moving " + Moving() + ", paused " + paused + ", resume " + (resumeTarget != null) + "}";
            yield return DismissScript(6f);
        }
    }
}
