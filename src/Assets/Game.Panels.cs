using System;
using System.Collections.Generic;
using System.IO;
using DragonWars.Vm;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        private void DrawHelp() {
            if (!helpOpen) return;
            var w = new Rect(390, 110, 500, 80 + HelpKeys.Length * 34 + 50);
            GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), shadeTex);
            Box(w);
            Box(w);
            GUI.Label(new Rect(w.x, w.y + 12, w.width, 44), "Controls", new GUIStyle(title) { fontSize = 32 });
            var lk = new GUIStyle(bold) { alignment = TextAnchor.MiddleRight }; lk.normal.textColor = new Color(1f, 0.85f, 0.4f);
            for (int i = 0; i < HelpKeys.Length; i++) {
                float y = w.y + 70 + i * 34;
                GUI.Label(new Rect(w.x + 20, y, 170, 30), HelpKeys[i][0], lk);
                GUI.Label(new Rect(w.x + 206, y, w.width - 220, 30), HelpKeys[i][1], small);
            }
            GUI.Label(new Rect(w.x, w.yMax - 38, w.width, 28), "F1 or Esc to close", new GUIStyle(small) { alignment = TextAnchor.MiddleCenter });
        }

        // ------------------------------------------------------------------
        // Places to go: auto-walk, the hotkey, and the clickable-world layer
        // ------------------------------------------------------------------

        // Is this box's first event a wetness trigger? Those boxes are never
        // walked through, so walking toward one would step you into the water.
        private bool IsSplash(int x, int y)
        {
            int occ = map.Byte2(x, y);
            // With scripts off or no VM, no tile is ever treated as wetness.
            if (occ == 0 || !ScriptsOn || vm == null) return false;
            // The set of wetness events is cached per map id and rebuilt only when the map
            // changes. Nothing refreshes it if the VM's memory for the same map changes.
            if (splashMap != map.id) {
                splashMap = map.id;
                splashEvents = new HashSet<int>();
                var mem = vm.Mem(map.id);
                for (int ev = 1; ev < 256; ev++) {
                    // Event ev is looked up in slot ev + 1. Only events 1..255 are scanned.
                    int off = vm.SlotOffset(map.id, ev + 1);
                    // An event counts only if its slot opens with exactly these four bytes. Bounds
                    // are checked first, so missing memory or a short slot yields no events rather
                    // than an exception.
                    if (mem != null && off >= 0 && off + 3 < mem.Length && mem[off] == 0x58 && mem[off + 1] == 0x08 && mem[off + 2] == 0x03 && mem[off + 3] == 0)
                        splashEvents.Add(ev);
                }
            }
            return splashEvents.Contains(occ);
        }

        // Dijkstra over walkable tiles. A plain step costs 10; stepping onto
        // a tile with an occupancy box (a door or building wall) costs 250
        // more unless it is the goal, so routes go around buildings instead
        // of through them. Tiles under a wetness trigger are never entered.
        private void Distances(int sx, int sy, int goalX, int goalY,
            out int[] dist, out int[] from)
        {
            int w = map.width, h = map.height;
            dist = new int[w * h];
            from = new int[w * h];
            for (int i = 0; i < dist.Length; i++) { dist[i] = int.MaxValue; from[i] = -1; }
            // Queue keys pack the distance into the high 32 bits and the cell index into the low
            // 32, so the set's minimum is the nearest cell. A cell can sit in the set under
            // several distances, since entries are never removed on improvement. Example: distance
            // 30 at cell 517 is (30 << 32) | 517.
            var pq = new SortedSet<long>();   // (dist << 32) | cell index
            dist[sy * w + sx] = 0;
            pq.Add(0L | (long)(sy * w + sx));
            while (pq.Count > 0)
            {
                long top = pq.Min; pq.Remove(top);
                int d = (int)(top >> 32);
                int cell = (int)(top & 0xFFFFFFFFL);
                // An entry whose distance is above the recorded best was superseded by a later,
                // shorter push. Skipping it stands in for a decrease-key.
                if (d > dist[cell]) continue;       // stale entry
                int cx = cell % w, cy = cell / w;
                for (int d4 = 0; d4 < 4; d4++) {
                    if (Blocked(cx, cy, d4)) continue;
                    int nx = cx + Dx[d4], ny = cy + Dy[d4];
                    if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                    // A wetness tile is never entered, even as the goal. A place standing on one
                    // therefore comes out unreachable.
                    if (IsSplash(nx, ny)) continue;
                    // The goal is exempt from the 250 surcharge, so a door picked as a destination
                    // costs only its 10. With goal (-1,-1) no tile is exempt.
                    int cost = 10 + (map.Byte2(nx, ny) != 0 && (nx != goalX || ny != goalY) ? 250 : 0);
                    int nd = d + cost;
                    int ni = ny * w + nx;
                    if (nd < dist[ni]) {
                        dist[ni] = nd;
                        from[ni] = d4;
                        // The index goes through uint so its bits fill only the low half of the
                        // key and never touch the distance bits.
                        pq.Add(((long)nd << 32) | (uint)ni);
                    }
                }
            }
        }

        // Shortest route (direction list) from (sx,sy) to (tx,ty); null if
        // unreachable. Empty list means "you're already standing at the
        // goal".
        private List<int> FindPath(int sx, int sy, int tx, int ty)
        {
            // Checked before running Distances, so standing on the goal never costs a search.
            if (sx == tx && sy == ty) return new List<int>();
            Distances(sx, sy, tx, ty, out int[] dist, out int[] from);
            int w = map.width;
            int goalIdx = ty * w + tx;
            if (dist[goalIdx] == int.MaxValue) return null;
            var dirs = new List<int>();
            int px = tx, py = ty;
            while (px != sx || py != sy)
            {
                // from[] holds the direction used to enter each cell. Stepping back against it
                // walks from the goal to the start, and a reachable goal guarantees the chain ends
                // there.
                int r = from[py * w + px];       // direction toward here
                dirs.Add(r);
                px -= Dx[r]; py -= Dy[r];
            }
            // Directions were collected goal-first, so they are reversed into walking order.
            dirs.Reverse();
            return dirs;
        }

        private void Turn(int d)
        {
            // s is the relative turn in quarters. The +4 keeps the subtraction non-negative before
            // masking. Example: dir 3, d 0 gives (0-3+4)&3 = 1, a +90 turn. s == 0 changes no yaw
            // but still rebuilds the minimap.
            int s = (d - dir + 4) & 3;
            if (s == 1) targetYaw += 90f; else if (s == 3) targetYaw -= 90f; else if (s == 2) targetYaw += 180f;
            dir = d;
            RebuildMinimap();
        }

        // Starts the walk. Does NOT touch scripts or resolve payoffs - that
        // all still happens in one place, OnArrive(), once the walk actually
        // completes, so far-away triggers behave the same as they would for
        // ordinary step-by-step movement.
        private void WalkTo(Place p, bool resume = false)
        {
            if (state != State.Explore || p == null) return;
            // Only a fresh walk resets the retry count. A resumed walk keeps counting toward the
            // limit of five.
            if (!resume) { resumeTries = 0; resumeTarget = null; }
            var dirs = FindPath(gx, gy, p.x, p.y);
            if (dirs == null) { Say($"There is no way through to the {p.label.ToLowerInvariant()} from here."); return; }
            sheetOpen = false;
            if (dirs.Count == 0) {
                // Already standing on it: resolve right now, same as a step
                // with nothing to step over.
                lastStepDir = dir;
                if (ScriptsOn && !ScriptRunning) vm.R[DwVm.RArmedEvent] = 0;
                OnArrive();
                return;
            }
            walkDirs.Clear(); walkDirs.AddRange(dirs); walkTarget = p;
            Say(p.kind == 4 ? $"You go to speak with the {p.label.ToLowerInvariant()}." : $"You head for: {p.label}.");
        }

        private void InteractTick()
        {
            // This timer runs on scaled time, so pruning stops while paused (timeScale 0).
            pruneTimer -= Time.deltaTime; if (pruneTimer <= 0) { pruneTimer = 0.6f; PruneSpentPlaces(); }
            // The hotkey pick is recomputed only when map, position or facing change since the
            // last ComputeHot.
            if (hotMap != map.id || hotGx != gx || hotGy != gy || hotDir != dir) hotDirty = true;

            // ---- walking to a place you picked ----
            // Any move key cancels it and hands control back (as does a
            // pending door/transfer or encounter).
            if (walkDirs.Count > 0)
            {
                bool pressedMove = Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow)
                                 || Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.Q) || Input.GetKeyDown(KeyCode.LeftArrow)
                                 || Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow)
                                 || Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.RightArrow)
                                 || Input.GetKeyDown(KeyCode.E) || Input.GetKeyDown(KeyCode.Escape);
                // Escape counts as a move key here and also drops any pending resume. A transfer
                // or encounter only stops the walk, leaving the resume target set.
                if (pressedMove || pendingTransfer != null || encounterPending) { walkDirs.Clear(); walkTarget = null; if (pressedMove) resumeTarget = null; }
                else if (!Moving())
                {
                    int nd = walkDirs[0];
                    // Facing and stepping never happen in the same tick: turn now, step once
                    // Moving() is false again.
                    if (dir != nd) Turn(nd);     // quarter-turn this tick, step on the next once settled
                    else { walkDirs.RemoveAt(0); Step(nd);
                        // Something the step set off stops the walk; if we
                        // haven't arrived yet, remember where we were going.
                        if (state != State.Explore || ScriptRunning || pendingTransfer != null || map == null) {
                            // A resume target is kept only if the step didn't already land on the
                            // place.
                            if (walkTarget != null && (gx != walkTarget.x || gy != walkTarget.y)) resumeTarget = walkTarget;
                            walkDirs.Clear(); walkTarget = null;
                        }
                    }
                }
                if (walkDirs.Count == 0) { walkTarget = null; hotDirty = true; }
                // While walking, the hotkey below can't start a second walk.
                return;   // no hand-keyed hotkey activation mid-walk
            }

            // Resume a walk that something along the way interrupted, once
            // everything has settled - unless a move key takes over.
            if (resumeTarget != null)
            {
                if (Input.GetKeyDown(KeyCode.W) || Input.GetKeyDown(KeyCode.UpArrow)
                 || Input.GetKeyDown(KeyCode.A) || Input.GetKeyDown(KeyCode.Q) || Input.GetKeyDown(KeyCode.LeftArrow)
                 || Input.GetKeyDown(KeyCode.S) || Input.GetKeyDown(KeyCode.DownArrow)
                 || Input.GetKeyDown(KeyCode.D) || Input.GetKeyDown(KeyCode.RightArrow)
                 || Input.GetKeyDown(KeyCode.E)) resumeTarget = null;
                else if (!Moving() && !ScriptRunning && !scriptFinishing && pendingTransfer == null && !encounterPending && !sheetOpen) { var rp = resumeTarget; resumeTarget = null; if (resumeTries++ < 5) { WalkTo(rp, true); return; } }
            }

            if (hotDirty) ComputeHot();

            // ---- the hotkey ----
            if (Input.GetKeyDown(KeyCode.Space) || Input.GetKeyDown(KeyCode.F))
            {
                if (hot != null && !sheetOpen && !placesOpen && !chartOpen && !journalOpen && pendingTransfer == null) WalkTo(hot);
            }
        }

        // Picks the hotkey's place: the nearest reachable one within nine
        // steps, with places ahead of you preferred. Places that can't be
        // reached at all are marked sealed.
        private void ComputeHot()
        {
            hotDirty = false;
            hotMap = map.id; hotGx = gx; hotGy = gy; hotDir = dir;
            hot = null; hotDist = 0;
            sealedPlaces.Clear();
            if (places.Count == 0) return;
            // Passing goal (-1,-1) leaves no tile exempt from the building surcharge.
            Distances(gx, gy, -1, -1, out int[] dist, out _);
            foreach (var pl in places)
                if (dist[pl.y * map.width + pl.x] == int.MaxValue && (pl.x != gx || pl.y != gy)) sealedPlaces.Add(pl);
            int best = int.MaxValue;
            foreach (var pl in places) {
                if (pl.x == gx && pl.y == gy) continue;
                int d = dist[pl.y * map.width + pl.x];
                if (d == int.MaxValue) continue;
                int steps = (d - 250) / 10;
                // Kind 6 places are never the hotkey's pick, though they still get clickable
                // hotspots.
                if (steps > 9 || pl.kind == 6) continue;
                int ox = pl.x - gx, oy = pl.y - gy;
                // A positive dot product of the offset with the facing vector means the place lies
                // in front.
                bool ahead = ox * Dx[dir] + oy * Dy[dir] > 0;
                // The ahead bonus (12) outweighs one step (10). Example: 3 steps ahead scores 18
                // and beats 2 steps behind at 20.
                int score = steps * 10 - (ahead ? 12 : 0);
                if (score < best) { best = score; hot = pl; hotDist = steps; }
            }
        }

        private static Rect Pill(float cx, float y, float w) => new Rect(cx - w * 0.5f, y, w, 32f);

        private void DrawInteractHint()
        {
            if (state != State.Explore || sheetOpen || placesOpen || pendingTransfer != null) return;
            bool walking = walkDirs.Count > 0 && walkTarget != null;
            if (!walking && hot == null) return;
            string text = walking ? $"Walking to: {walkTarget.label}     (any move key stops)"
                : VerbFor(hot) + (hotDist > 1 ? $"     {hotDist} steps" : "");
            Color kc = walking ? new Color(0.92f, 0.9f, 0.85f) : KindColor[hot.kind];
            var keyStyle = bold;
            // bold is shared with other panels, so its colour and alignment are saved here and
            // restored at the end.
            var oldCol = keyStyle.normal.textColor; var oldAl = keyStyle.alignment;
            // Example: a 20-character hint with the key badge is 20 * 9.2 + 120 = 304 wide,
            // clamped to 280..800.
            float pw = Mathf.Clamp(text.Length * 9.2f + (walking ? 40f : 120f), 280, 800);
            var pill = Pill(640, 504, pw);
            pill.height = 36;
            GUI.DrawTexture(pill, panel);
            GUI.color = kc;
            GUI.DrawTexture(new Rect(pill.x, pill.y, 4, pill.height), white);
            GUI.DrawTexture(new Rect(pill.xMax - 4, pill.y, 4, pill.height), white);
            GUI.color = Color.white;
            float textX = pill.x + 14;
            if (!walking) {
                var keyBox = new Rect(pill.x + 12, pill.y + 6, 62, 24);
                GUI.color = new Color(kc.r, kc.g, kc.b, 0.9f); GUI.DrawTexture(keyBox, white); GUI.color = Color.white;
                keyStyle.alignment = TextAnchor.MiddleCenter; keyStyle.normal.textColor = new Color(0.08f, 0.07f, 0.09f);
                GUI.Label(keyBox, "SPACE", keyStyle);
                textX = pill.x + 84;
            }
            keyStyle.alignment = TextAnchor.MiddleLeft; keyStyle.normal.textColor = kc;
            GUI.Label(new Rect(textX, pill.y, pill.xMax - textX - 8, pill.height), text, keyStyle);
            keyStyle.normal.textColor = oldCol; keyStyle.alignment = oldAl;
        }

        // Every known place gets a clickable hotspot where it projects on
        // screen from the main camera, so hotspots and the drawn world never
        // disagree. Sealed places (unreachable from here) are skipped.
        private void DrawInteractSpots()
        {
            if (state != State.Explore || sheetOpen || placesOpen || pendingTransfer != null ||
                cam == null || places.Count == 0) return;
            // GUI is laid out on a 1280x720 canvas scaled to screen height and centred
            // horizontally. Example: at 2560x1080, scale 1.5 and offX (2560 - 1920) / 2 = 320.
            float scale = Screen.height / 720f;
            float offX = (Screen.width - 1280 * scale) * 0.5f;
            Place hit = null; Rect hr = default;
            foreach (var pl in places) {
                if (sealedPlaces.Contains(pl)) continue;
                Vector3 s = cam.WorldToScreenPoint(pl.anchor);
                // A small z is behind or almost at the camera, and beyond 16 units the place is
                // too far to click.
                if (s.z < 0.8f || s.z > 16) continue;
                // Screen y is flipped because WorldToScreenPoint measures from the bottom and GUI
                // from the top.
                float gx = (s.x - offX) / scale, gy = (Screen.height - s.y) / scale;
                // Big rectangular hit area sitting over the drawn place -
                // far easier to click than a thin silhouette, bigger the
                // closer it is.
                float sz = Mathf.Clamp(230f / s.z, 44f, 170f);
                // Example: at z 2 the box is 115 wide and 149.5 tall, starting 11.5 above the
                // projected point.
                var hb = new Rect(gx - sz * 0.5f, gy - sz * 0.1f, sz, sz * 1.3f);
                if (hb.center.y < 110f || hb.center.y > 540f || hb.center.x > 1050f || hb.center.x < 5) continue;
                // Return at once: WalkTo may change state, and the remaining hotspots shouldn't
                // draw this frame.
                if (GUI.Button(hb, GUIContent.none, GUIStyle.none)) { WalkTo(pl); return; }
                if (hb.Contains(Event.current.mousePosition)) { hit = pl; hr = hb; }
            }
            if (hit != null) {
                GUI.color = KindColor[hit.kind];
                GUI.DrawTexture(new Rect(hr.x, hr.y, hr.width, 2), white);
                GUI.DrawTexture(new Rect(hr.x, hr.yMax - 2, hr.width, 2), white);
                GUI.DrawTexture(new Rect(hr.x, hr.y, 2, hr.height), white);
                GUI.DrawTexture(new Rect(hr.xMax - 2, hr.y, 2, hr.height), white);
                GUI.color = Color.white;
                string lab = "Click: " + VerbFor(hit);
                // small is a shared style; its alignment is changed only for this label and set
                // back to left below.
                var pillStyle = small; pillStyle.alignment = TextAnchor.MiddleCenter;
                var pill = Pill(Mathf.Clamp(hr.center.x, 200f, 880f), Mathf.Max(112f, hr.y - 36), lab.Length * 9f + 30);
                GUI.DrawTexture(pill, panel);
                GUI.Label(pill, lab, pillStyle);
                pillStyle.alignment = TextAnchor.MiddleLeft;
            }
        }

        private void JournalInput()
        {
            // Leaving Explore always closes the journal, so it never reopens by itself on return.
            if (state != State.Explore) { journalOpen = false; return; }
            if (Input.GetKeyDown(KeyCode.J)) { journalOpen = !journalOpen; return; }
            if (journalOpen && Input.GetKeyDown(KeyCode.Escape)) journalOpen = false;
        }

        // Story-so-far progression, stage 0..3, driven by exploredByMap: how
        // many lands have been walked, and whether any of them is a land
        // other than maps 70 and 71.
        private int StoryStage()
        {
            int walkable = 0; bool scripted = false;
            foreach (var kv in exploredByMap) { walkable++; if (kv.Key != 70 && kv.Key != 71) scripted = true; }
            // Examples: nothing explored or only map 70 gives 0; maps 70 and 71 give 1; 70 plus
            // any other gives 2; six or more lands including another gives 3.
            if (walkable <= 1 && !scripted) return 0;
            if (!scripted) return 1;
            if (walkable < 6) return 2;
            return 3;
        }

        private void DrawJournal()
        {
            if (!journalOpen || state != State.Explore) return;
            GUI.color = new Color(0, 0, 0, 0.75f); GUI.DrawTexture(new Rect(0, 0, 1280, 720), white); GUI.color = Color.white;
            var r = new Rect(240, 60, 800, 580);
            Box(r);
            GUI.Label(new Rect(r.x + 20, r.y + 12, r.width - 40, 34), "Journal   (J / Esc: close)", bold);

            // Story so far, revealed by how far you've actually gotten.
            string[] chapters = {
                "Survive the slums of Purgatory. You have only your wits and your fists: find work, find friends, find something to wear and something to swing.",
                "Find a way out of Purgatory. Its gates are watched, but every wall has a weak place, and someone in the slums knows the way.",
                "Cross Dilmun. The City States are none too friendly with one another, and the formal practice of magic is outlawed: sway hearts and minds as you travel.",
                "Topple Namtar, the Beast from the Pit. Vengeance must be yours."
            };
            int stage = StoryStage();
            float y0 = r.y + 60;
            for (int i = 0; i < chapters.Length; i++) {
                bool done = i < stage, cur = i == stage;
                GUI.color = done ? new Color(0.55f, 0.8f, 0.5f) : (cur ? new Color(1f, 0.9f, 0.5f) : new Color(0.7f, 0.7f, 0.75f));
                GUI.Label(new Rect(r.x + 24, y0, 26, 24), done ? "x" : (cur ? ">" : "-"), small);
                GUI.Label(new Rect(r.x + 54, y0, r.width - 80, 70), chapters[i], small);
                GUI.color = Color.white;
                y0 += 80;
            }

            // The lands walked so far, then the story beats you've been
            // shown, each of which can be read again.
            var names = new List<string>();
            // An unnamed land falls back to its id minus 70, e.g. 73 shows as "Land 3".
            foreach (var kv in exploredByMap) names.Add(LandNames.TryGetValue(kv.Key, out var nm) ? nm : $"Land {kv.Key - 70}");
            GUI.Label(new Rect(r.x + 24, y0 + 6, r.width - 48, 70), "Lands you have walked: " + string.Join(", ", names) + ".", small);

            var beats = BeatsLearned();
            if (beats.Count > 0) {
                GUI.Label(new Rect(r.x + 24, y0 + 62, r.width - 48, 24), "What you have learned (click one to read it again):", small);
                float ry = y0 + 90;
                float bx = r.x + 24;
                foreach (var b in beats) {
                    // Simple left-to-right flow, wrapping by eyeballed width -
                    // never enough beats/titles this size to need real layout.
                    float w = 24 + b.title.Length * 8.5f;
                    if (bx + w > r.xMax - 24) { bx = r.x + 24; ry += 32; }
                    // Stop drawing after a replay, since it can change what the journal should
                    // show.
                    if (GUI.Button(new Rect(bx, ry, w, 28), b.title, button)) { ReplayBeat(b); return; }
                    bx += w + 8;
                }
            }
        }

        // Pausing sets Time.timeScale to 0, which stops everything driven by
        // scaled time, while the pause menu itself stays usable.
        private void SetPaused(bool p) { paused = p; optionsOpen = false; confirmQuit = false; Time.timeScale = p ? 0f : 1f; }

        // ESC priority: stop the quick fight, close the save slots, cancel a
        // pending transfer, back out of the pause menu, close the combat spell
        // list or pending choice, close a sheet, and otherwise pause. A running
        // script ignores it.
        private void HandleEscape()
        {
            if (!Input.GetKeyDown(KeyCode.Escape)) return;
            if (!paused && autoFight) {
                // The escape key for the auto-fighter: stops it.
                autoFight = false; Say("Quick fight stopped.");
                return;
            }
            if (slotsOpen) { slotsOpen = false; return; }
            // A running script swallows Escape unless paused, but the quick fight and save slots
            // above still close first.
            if (!paused && state == State.Script) return;
            if (!paused && pendingTransfer != null) { pendingTransfer = null; return; }
            if (paused) {
                if (confirmQuit) { confirmQuit = false; return; }
                if (optionsOpen) { CloseOptions(); return; }
                SetPaused(false); return;
            }
            if (state == State.Combat && spellMenu) {
                // The list is ONE level: closing it puts you back in the fight.
                spellMenu = false;
                return;
            }
            if (state == State.Combat && pending != Pending.None)
                { pending = Pending.None; return; }
            if (sheetOpen) { sheetOpen = false; return; }
            SetPaused(true);
        }

        // Open the game's walkthrough PDF with the OS's own handler, so
        // there's a place INSIDE the game to find the manual. Candidate spots:
        // the remembered path, next to the game, and GOG's usual install
        // folders on every fixed drive.
        private void OpenManual()
        {
            var candidates = new List<string>();
            string remembered = PlayerPrefs.GetString("manualPath", "");
            // A remembered path is tried before any default location.
            if (remembered.Length > 0) candidates.Add(remembered);
            candidates.Add(Path.Combine(Application.dataPath, "../Manual.pdf"));
            try {
                foreach (var drv in DriveInfo.GetDrives()) {
                    if (drv.DriveType != DriveType.Fixed) continue;
                    candidates.Add(drv.Name + @"Program Files (x86)\GOG Galaxy\Games\Dragon Wars\Manual.pdf");
                    candidates.Add(drv.Name + @"GOG Games\Dragon Wars\Manual.pdf");
                    candidates.Add(drv.Name + @"Program Files (x86)\GOG.com\Dragon Wars\Manual.pdf");
                }
            }
            catch (Exception) { /* drive enumeration can fail on odd systems; just skip */ }
            foreach (var c in candidates) {
                if (!File.Exists(c)) continue;
                // The first file found is remembered so later opens try it first.
                PlayerPrefs.SetString("manualPath", c);
                // Built as a file URL with forward slashes so the OS opens it with its PDF
                // handler.
                Application.OpenURL("file:///" + Path.GetFullPath(c).Replace('\\', '/'));
                return;
            }
            manualNote = "Manual.pdf not found. Put a copy next to the game, or read paragraphs by clicking them in the story text.";
            manualNoteUntil = Time.realtimeSinceStartup + 8f;
        }

        private static void QuitGame()
        {
            // Restored before quitting so a quit from the pause menu doesn't leave time stopped.
            Time.timeScale = 1f;
            Application.Quit();
        }

        private void OnDestroy()
        {
            // timeScale is global in Unity and outlives this object, so it is restored here.
            Time.timeScale = 1f;   // in case we destroyed ourselves mid-pause
        }

        // ------------------------------------------------------------------
        // Pause menu
        // ------------------------------------------------------------------

        private void DrawPause()
        {
            GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), shadeTex);       // dim the scene behind it
            if (confirmQuit) { DrawQuitConfirm(); return; }

            var r = optionsOpen ? new Rect(410, 24, 460, 676) : new Rect(430, 80, 420, 546);
            Box(r); Box(r);
            GUI.Label(new Rect(r.x, r.y + 14, r.width, 50), optionsOpen ? "Options" : "Paused", new GUIStyle(title) { fontSize = 36 });

            if (!optionsOpen)
            {
                if (GUI.Button(new Rect(r.x + 60, r.y + 90,  r.width - 120, 52), "Resume", button)) SetPaused(false);
                if (GUI.Button(new Rect(r.x + 60, r.y + 156, r.width - 120, 52), "Save game", button)) OpenSlots(true);
                if (GUI.Button(new Rect(r.x + 60, r.y + 222, r.width - 120, 52), "Load game", button)) OpenSlots(false);
                if (GUI.Button(new Rect(r.x + 60, r.y + 288, r.width - 120, 52), "Options", button)) optionsOpen = true;
                if (GUI.Button(new Rect(r.x + 60, r.y + 354, r.width - 120, 52), "Read the manual (PDF)", button)) OpenManual();
                if (GUI.Button(new Rect(r.x + 60, r.y + 420, r.width - 120, 52), "Quit game", button)) confirmQuit = true;
                if (manualNote.Length > 0 && Time.realtimeSinceStartup < manualNoteUntil)
                    GUI.Label(new Rect(r.x + 20, r.y + 476, r.width - 40, 22), manualNote, new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, wordWrap = true });
                var srt = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
                GUI.Label(new Rect(r.x, r.y + 506, r.width, 28), "Esc to resume", srt);
                return;
            }

            // --- options screen ---
            float x = r.x + 40, w = r.width - 80;
            GUI.Label(new Rect(x, r.y + 74, w, 24), $"Master volume   {Mathf.RoundToInt(Sfx.Master * 100)}%", small);
            float nm = GUI.HorizontalSlider(new Rect(x, r.y + 100, w, 20), Sfx.Master, 0f, 1f);
            // A preference is written only when the slider actually moved, not on every repaint.
            if (!Mathf.Approximately(nm, Sfx.Master)) { Sfx.Master = nm; PlayerPrefs.SetFloat("masterVol", nm); }
            // Music, effects and ambience each have their own slider.
            GUI.Label(new Rect(x, r.y + 128, w, 24), $"Music volume   {Mathf.RoundToInt(Music.Volume * 100)}%", small);
            float mv = GUI.HorizontalSlider(new Rect(x, r.y + 154, w, 20), Music.Volume, 0f, 1f);
            if (!Mathf.Approximately(mv, Music.Volume)) { Music.Volume = mv; PlayerPrefs.SetFloat("musicVol", mv); }
            GUI.Label(new Rect(x, r.y + 182, w, 24), $"Effects volume   {Mathf.RoundToInt(Sfx.Volume * 100)}%", small);
            float ev = GUI.HorizontalSlider(new Rect(x, r.y + 208, w, 20), Sfx.Volume, 0f, 1f);
            if (!Mathf.Approximately(ev, Sfx.Volume)) { Sfx.Volume = ev; PlayerPrefs.SetFloat("sfxVol", ev); }
            GUI.Label(new Rect(x, r.y + 236, w, 24), $"Ambience volume (wind, water, crowds)   {Mathf.RoundToInt(Ambience.Volume * 100)}%", small);
            float av = GUI.HorizontalSlider(new Rect(x, r.y + 262, w, 20), Ambience.Volume, 0f, 1f);
            if (!Mathf.Approximately(av, Ambience.Volume)) { Ambience.Volume = av; PlayerPrefs.SetFloat("ambVol", av); }
            // Built once on first use, inside OnGUI where GUI.skin is available, then reused.
            if (togStyle == null) { // the default toggle text is GREY - nearly invisible
                togStyle = new GUIStyle(GUI.skin.toggle) { fontSize = 16 };
                Color lit = new Color(0.92f, 0.9f, 0.85f);
                foreach (var ss in new[] { togStyle.normal, togStyle.hover, togStyle.active, togStyle.focused, togStyle.onNormal, togStyle.onHover, togStyle.onActive, togStyle.onFocused })
                    ss.textColor = lit;
            }
            bool mz = GUI.Toggle(new Rect(x, r.y + 296, w / 2f, 28), Music.Muted, "  Mute music (M)", togStyle);
            if (mz != Music.Muted) Music.Muted = mz;
            bool sz = GUI.Toggle(new Rect(x + w / 2f, r.y + 296, w / 2f, 28), Sfx.Muted, "  Mute effects + ambience (X)", togStyle);
            if (sz != Sfx.Muted) Sfx.Muted = sz;
            bool isFull = Screen.fullScreen;
            bool fs = GUI.Toggle(new Rect(x, r.y + 328, w, 28), isFull, "  Fullscreen", togStyle);
            // Switching by mode rather than Screen.fullScreen picks borderless fullscreen.
            if (fs != isFull) Screen.fullScreenMode = fs ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            bool fla = GUI.Toggle(new Rect(x, r.y + 360, w, 28), SkyDirector.Flashes, "  Lightning flashes in storms", togStyle);
            if (fla != SkyDirector.Flashes) SkyDirector.Flashes = fla;
            bool share = GUI.Toggle(new Rect(x, r.y + 392, w, 28), UpdateChecker.SharingEnabled, "  Share anonymous usage stats", togStyle);
            if (share != UpdateChecker.SharingEnabled) UpdateChecker.SharingEnabled = share;
            GUI.Label(new Rect(x + 22, r.y + 416, w - 22, 20), "version, play time, top level, map - no names, no personal data", new GUIStyle(small) { fontSize = 12 });
            float ly = r.y + 448;
            GUI.Label(new Rect(x, ly, w - 110, 26), "Party names", bold);
            if (GUI.Button(new Rect(x + w - 100, ly, 100, 28), "Reset", small)) for (int i = 0; i < party.Length; i++) party[i].name = defaultNames[i];
            for (int i = 0; i < party.Length; i++)
            {
                GUI.color = party[i].color;
                GUI.Label(new Rect(x, ly + 32 + i * 31, 90, 28), $"Hero {i + 1}", small);
                GUI.color = Color.white;
                // Names are capped at 16 characters by the field.
                party[i].name = GUI.TextField(new Rect(x + 90, ly + 32 + i * 31, w - 90, 28), party[i].name, 16, button);
            }
            if (GUI.Button(new Rect(r.x + 60, r.y + 626, r.width - 120, 40), "Back", button)) CloseOptions();
        }
    }
}
