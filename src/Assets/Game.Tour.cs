/*
 * Runs scripted tours of the live game that drive it through set scenes and write plain-text logs
 * and screenshots. Tour runs each tour coroutine in turn, waits for it to finish, and then quits
 * the game. Every tour works on the same class fields: state, pause, the sheet and places panels,
 * the HUD flag, the party and the current map. So each one resets those fields and loads its map
 * by index before acting, clearing whatever an earlier tour left open. TalkTest visits places
 * before and after a save and load, and the other tours cover healers, shops, chart travel, foe
 * placement and sky programmes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars {
public partial class Game : MonoBehaviour {

    /// <summary>
    /// Visits every offered place of the listed maps, then saves and loads and visits again,
    /// logging one line per place and a closing TOTAL line.
    /// </summary>
    IEnumerator TalkTest(string logPath, List<int> ids) {
        // Each result line is appended to the log with a "talk: " prefix, so one log file can hold
        // several runs.
        Action<string> L = t => System.IO.File.AppendAllText(logPath, "talk: " + t + "\n");
        // An empty id list means every map in file order, and it is filled into the caller's own
        // list.
        if (ids.Count == 0) foreach (var mp in file.maps) ids.Add(mp.id);

        // total counts places visited, silent counts first visits that said nothing, gone counts
        // places dropped after use, and bugs counts silent first visits plus silent second visits.
        int total = 0, silent = 0, gone = 0, bugs = 0;

        // A person who says nothing, offered once: after one visit the
        // prompt must be gone from the places.
        int i75 = Array.FindIndex(file.maps, m => m.id == 75);
        // This whole check is skipped when no map has id 75.
        if (i75 >= 0) {
            // The clone is taken before anything runs, so the copy before the visit and the copy
            // after it both return the cells to this same content even if the visit writes into
            // them.
            var pristine75 = (int[])file.maps[i75].cells.Clone();
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            tourHideHud = false;
            vm.Reset();
            // Array.Copy writes back into the existing cells array rather than assigning a new
            // one.
            Array.Copy(pristine75, file.maps[i75].cells, pristine75.Length);
            LoadMap(i75, -1, -1);
            yield return null;
            // The fake place is added to both the list and the placeAt lookup, keyed by y * width
            // + x. For example, (15,9) on a 32-wide map gives 9*32+15 = 303, the same key the
            // dropped check tests afterwards.
            var fake = new Place { x = 15, y = 9, ev = 18, kind = 4, label = "Man",
                said = "(a person the game wrongly offers)" };
            places.Add(fake);
            placeAt[fake.y * map.width + fake.x] = fake;
            int fd = -1, fx = 0, fy = 0;
            // The standing cell for direction k is the place minus that step, so a step in
            // direction k from it lands on the place. The first in-bounds cell that Blocked allows
            // wins, and the loop ends once fd is set.
            for (int k = 0; k < 4 && fd < 0; k++) {
                int cx = fake.x - Dx[k], cy = fake.y - Dy[k];
                if (cx < 0 || cy < 0 || cx >= map.width || cy >= map.height || Blocked(cx, cy, k)) continue;
                fx = cx; fy = cy; fd = k;
            }
            // Only log lines added during this visit are gathered, starting from this index.
            int logBefore = log.Count;
            yield return VisitPlace(fake, 75, fx, fy, fd);
            // The prompt counts as dropped only if it is gone from both the list and the lookup.
            bool dropped = !places.Contains(fake) && !placeAt.ContainsKey(fake.y * map.width + fake.x);
            string said = "";
            for (int k = logBefore; k < log.Count; k++) said += log[k] + " / ";
            // PASS needs both conditions: the prompt is dropped and the visit outcome starts with
            // "LOG".
            L((dropped && talkOutcome.StartsWith("LOG") ? "PASS" : "FAIL") +
                " a person who says nothing loses the prompt after one try (visit: " + talkOutcome +
                ", prompt dropped " + dropped + "; log: " + said + ")");
            Array.Copy(pristine75, file.maps[i75].cells, pristine75.Length);
        }

        foreach (int id in ids) {
            // An id with no matching map is skipped without a log line.
            int i = Array.FindIndex(file.maps, mm => mm.id == id);
            if (i < 0) continue;
            var pristine = (int[])file.maps[i].cells.Clone();

        // A fresh game's places: the ones offered are each visited in turn.
        state = State.Explore;
        SetPaused(false);
        sheetOpen = false;
        tourHideHud = false;
        vm.Reset();
        Array.Copy(pristine, file.maps[i].cells, pristine.Length);
        // Clearing exploredByMap along with vm.Reset makes this scan see a fresh game.
        exploredByMap.Clear();
        LoadMap(i, -1, -1);
        yield return null;
        var fresh = new List<Vector2Int>();
        // Places of kind 0 and 1 are left out. Positions are kept rather than Place objects
        // because each visit reloads the map and finds the place again by its coordinates.
        foreach (var p in places) if (p.kind != 1 && p.kind != 0) fresh.Add(new Vector2Int(p.x, p.y));
        L("map " + id + ": " + fresh.Count + " places offered in a fresh game, " +
            quietPlaces.Count + " standing quiet");

        foreach (var at in fresh) {
            // Each place is read from a game where nothing is mid-air and
            // the map's cells are whole.
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            foes.Clear();
            ClearActors();
            walkDirs.Clear();
            resumeTarget = null;
            pendingTransfer = null;
            encounterPending = false;
            floaters.Clear();
            // Health and stun are refilled so damage from one visit cannot carry into the next.
            foreach (var h in party) { h.health = h.maxHealth; h.stun = h.maxStun; }
            // A running script is aborted before the VM reset, and the map's cells are restored,
            // so each visit starts from the same ground.
            if (ScriptRunning) AbortScript();
            scriptFinishing = false;
            vm.Reset();
            Array.Copy(pristine, file.maps[i].cells, pristine.Length);
            LoadMap(i, -1, -1);
            var p = places.Find(q => q.x == at.x && q.y == at.y);
            // A place seen in the first scan but missing after this reload is logged and skipped,
            // and it is not counted in total.
            if (p == null) { L("map " + id + " (" + at.x + "," + at.y + ") is not offered in a fresh game"); continue; }
            int d = -1, fx = 0, fy = 0;
            for (int k = 0; k < 4 && d < 0; k++) {
                int cx = p.x - Dx[k], cy = p.y - Dy[k];
                if (cx < 0 || cy < 0 || cx >= map.width || cy >= map.height || Blocked(cx, cy, k)) continue;
                fx = cx; fy = cy; d = k;
            }
            // A place with no usable neighbour cell is logged and skipped, and it is not counted
            // either.
            if (d < 0) { L("map " + id + " " + p.label + " (" + p.x + "," + p.y + "): no open cell beside it"); continue; }
            string head = "map " + id + " " + KindName[p.kind] + " '" + p.label + "' at " +
                p.x + "," + p.y + " ev " + p.ev;
            // The probe text is cut to 60 characters plus "..." to keep the log line short.
            string saidProbe = p.said.Length > 60 ? p.said.Substring(0, 60) + "..." : p.said;
            yield return VisitPlace(p, id, fx, fy, d);
            string first = talkOutcome;
            total++;
            // The party is refilled again and Defeat is turned back to Explore, so the save and
            // the second visit start from exploration.
            foreach (var h in party) { h.health = h.maxHealth; h.stun = h.maxStun; }
            if (state == State.Defeat) state = State.Explore;
            // A silent first visit counts toward both silent and bugs.
            bool silent1 = first.StartsWith("SILENT");
            if (silent1) { silent++; bugs++; }

            // After one visit, a save and a load: a place still offered is
            // visited again, and one that is silent then is a bug.
            bool offeredNow = places.Exists(q => q.x == p.x && q.y == p.y);
            // offeredNow is taken before the save so that the gone message can tell a place
            // removed by the visit from one removed only by the load. The 0.15 s real-time wait
            // lets the loaded game settle before the lookup.
            WriteSave(2);
            LoadSlot(2);
            yield return new WaitForSecondsRealtime(0.15f);
            var q2 = places.Find(q => q.x == p.x && q.y == p.y);
            string again;
            // "(only after the load)" is added when the place was still listed just before saving.
            if (q2 == null) { again = "not offered any more" + (offeredNow ? " (only after the load)" : ""); gone++; }
            else {
                vm.R[DwVm.RArmedEvent] = 0;
                // The second visit reuses the same standing cell and direction as the first.
                yield return VisitPlace(q2, id, fx, fy, d);
                again = "offered again: " + talkOutcome;
                // Being offered again and then saying nothing is the bug this test is looking for.
                if (talkOutcome.StartsWith("SILENT")) { bugs++; again += "   <-- BUG: offered, then silent"; }
            }
            L(head + ": first " + first + " | " + again + " | probe said: " + saidProbe +
                (p.info.Length > 0 ? " | " + p.info : ""));
            // A screenshot is taken only for places that were silent on their first visit.
            if (silent1)
                yield return ShotTo("E:/Unity/DragonWars/Tour/silent_" + id + "_" + p.x + "_" + p.y + ".png");
        }
            // The map's cells are restored once all of its places are done.
            Array.Copy(pristine, file.maps[i].cells, pristine.Length);
        }
        L("TOTAL " + total + " places offered in a fresh game, " + silent + " silent the first time, " +
            gone + " not offered any more after being used (and a save and load), " + bugs + " BUG lines");
    }

    /// <summary>
    /// Runs the tours strictly one after another, each finishing before the next begins.
    /// pendingTransfer is cleared before and after so that no map change is carried into or out of
    /// the run.
    /// </summary>
    IEnumerator Tour() {
        const string dir = TourDir;
        System.IO.Directory.CreateDirectory(dir);
        pendingTransfer = null;
        yield return HealTour(dir + "heal.txt");
        yield return ShopTour(dir + "shop.txt");
        yield return SheetTour(dir + "sheet.txt");
        yield return ShipTour(dir + "ship.txt");
        yield return StreetTour(dir + "street.txt", 90);
        yield return FoeFloorTour(dir + "foefloor.txt");
        yield return ChartTour(dir + "chart.txt");
        // The sky tour covers only these six map ids. A missing id is skipped inside SkyTour.
        yield return SkyTour(dir + "skytour.txt", new List<int> { 70, 71, 75, 77, 90, 97 });
        pendingTransfer = null;
        yield return new WaitForSecondsRealtime(0.2f);
        // A short real-time pause comes before quitting.
        TourQuit();
    }

    // The tour is over: the game ends by itself.
    void TourQuit() {
        QuitGame();
    }

    IEnumerator ChartTour(string logPath) {
        int i70 = Array.FindIndex(file.maps, m => m.id == 70);
        // With no map of id 70 the chart tour does nothing.
        if (i70 < 0) yield break;
        state = State.Explore;
        SetPaused(false);
        sheetOpen = false;
        placesOpen = false;
        LoadMap(i70, -1, -1);
        yield return new WaitForSecondsRealtime(1f);
        // Only the left half of the columns is marked explored, using integer division. A width of
        // 33 gives columns 0 to 15.
        for (int y = 0; y < map.height; y++) for (int x = 0; x < map.width / 2; x++) explored[x, y] = true;
        tourHideHud = false;
        chartOpen = true;
        BuildChart();
        chartDist = null;
        yield return new WaitForSecondsRealtime(0.5f);
        yield return ShotTo("E:/Unity/DragonWars/Tour/70_chart.png");
        chartOpen = false;
        journalOpen = true;
        yield return new WaitForSecondsRealtime(0.3f);
        yield return ShotTo("E:/Unity/DragonWars/Tour/70_journal.png");
        journalOpen = false;
        // Poses facing direction 0 on the first place whose label contains "Lansk". If there is
        // none, the pose stays where it was.
        foreach (var pl in places) if (pl.label != null && pl.label.Contains("Lansk")) { Pose(pl.x, pl.y, 0); break; }
        yield return new WaitForSecondsRealtime(0.5f);
        chartOpen = true;
        chartDist = null;
        yield return new WaitForSecondsRealtime(0.4f);
        yield return ShotTo("E:/Unity/DragonWars/Tour/70_chart_land.png");
        chartOpen = false;
        // Every place gets a reach line from the current cell, with either the path length or NO.
        foreach (var tp in places) {
            var path = FindPath(gx, gy, tp.x, tp.y);
            System.IO.File.AppendAllText(logPath, "  reach " + tp.label + " (" + tp.x + "," + tp.y + "): " +
                (path == null ? "NO" : path.Count + " steps") + "\n");
        }
        Place dest = null;
        // The destination is the first kind-1 place that is explored, is not the current cell, and
        // has a path.
        foreach (var pl in places) if (pl.kind == 1 && explored[pl.x, pl.y] && (pl.x != gx || pl.y != gy) && FindPath(gx, gy, pl.x, pl.y) != null) { dest = pl; break; }
        if (dest != null) {
            int sx = gx, sy = gy;
            WalkTo(dest, false);
            System.IO.File.AppendAllText(logPath, "  after WalkTo: walkDirs " + walkDirs.Count +
                " state " + state + " paused " + paused + " enc " + encounterPending +
                " sheet " + sheetOpen + " pend " + (pendingTransfer != null) + "\n");
            var trace = new System.Text.StringBuilder();
            int lx = -1, ly = -1;
            // Polls every 0.1 s for up to 25 s, which is about 250 polls, until the walker stands
            // on the destination. A cell and its Byte2 value are written to the trace only when
            // the position changes.
            for (float t = 0; t < 25f && (gx != dest.x || gy != dest.y); t += 0.1f) {
                if (gx != lx || gy != ly) {
                    trace.Append(gx + "," + gy + "(ev" + map.Byte2(gx, gy) + ") ");
                    lx = gx; ly = gy;
                }
                yield return new WaitForSecondsRealtime(0.1f);
            }
            System.IO.File.AppendAllText(logPath, "  trace: " + trace + "\n");
            // walkDirs[0] is read only when the list is non-empty, and "-" or -1 stand in
            // otherwise.
            System.IO.File.AppendAllText(logPath, "  end: walkDirs " + walkDirs.Count + " moving " + Moving() +
                " dir " + dir + " first " + (walkDirs.Count > 0 ? walkDirs[0] : -1) +
                " blocked " + (walkDirs.Count > 0 ? Blocked(gx, gy, walkDirs[0]).ToString() : "-") +
                " map " + map.id + " steps " + steps + " state " + state + " tourHide " + tourHideHud + "\n");
            System.IO.File.AppendAllText(logPath, "chart travel to " + dest.label + ": " + sx + "," + sy +
                " -> " + gx + "," + gy + " (wanted " + dest.x + "," + dest.y + ")\n");
        }
        // The first hero's items are replaced by two random ones and the first is equipped, so the
        // give screen always has an item to show.
        party[0].items.Clear();
        party[0].items.Add(Items.Random(0));
        party[0].items.Add(Items.Random(0));
        party[0].weapon = party[0].items[0];
        // Any script or transfer started by the walk is cleared before the sheet opens with
        // giveItem set.
        AbortScript(); state = State.Explore; pendingTransfer = null;
        sheetHero = 0; sheetOpen = true; giveItem = party[0].items[0];
        yield return new WaitForSecondsRealtime(0.4f);
        yield return ShotTo("E:/Unity/DragonWars/Tour/70_give.png");
        sheetOpen = false; giveItem = null;
        System.IO.File.AppendAllText(logPath, "chart shot, places " + places.Count + "\n");
    }

    // Foes on the floor at three spots of one map, with the ground under
    // each logged, then every creature the game names against one floor.
    IEnumerator FoeFloorTour(string logPath) {
        // With no map of id 90 this tour does nothing. The later lines still load that map by
        // index.
        if (!Array.Exists(file.maps, m => m.id == 90)) yield break;
        state = State.Explore;
        SetPaused(false);
        sheetOpen = false;
        placesOpen = false;
        tourHideHud = false;
        LoadMap(Array.FindIndex(file.maps, m => m.id == 90), -1, -1);
        beatsSeen.Add("ban"); beatsSeen.Add("dilmun");
        // Each triple is x, y and facing, passed straight to Pose.
        int[][] perch = { new[] { 2, 14, 3 }, new[] { 13, 3, 1 }, new[] { 8, 5, 3 } };
        int n = 0;
        foreach (var p in perch) {
            AbortScript();
            state = State.Explore;
            foes.Clear(); ClearActors();
            Pose(p[0], p[1], p[2]);
            yield return new WaitForSecondsRealtime(0.4f);
            StartCombat();
            yield return new WaitForSecondsRealtime(1.2f);
            foreach (var act in actors) {
                if (act == null) continue;
                float floor = float.NaN;
                // The ray starts 3 units above the actor and runs down for 10 units, so it finds
                // ground up to 7 units below the actor's origin. A miss is logged as NaN.
                if (Physics.Raycast(act.transform.position + Vector3.up * 3f, Vector3.down, out var hit, 10f))
                    floor = hit.point.y;
                System.IO.File.AppendAllText(logPath, "foefloor spot " + n + " " + act.foe.type.name +
                    ": " + act.DebugFloor() + ", ground under it " + floor.ToString("0.00") + ", stageDepth " +
                    stageDepth.ToString("0.00") + ", pitch " + combatPitch.ToString("0.0") + ", cam y " +
                    cam.transform.position.y.ToString("0.00") + "\n");
            }
            yield return ShotTo("E:/Unity/DragonWars/Tour/foefloor_" + n + ".png");
            n++;
        }
        // Every creature the game ever names, one at a time against the
        // same floor.
        var types = new List<MonsterType>();
        // The type list holds both bestiaries, then any type ForText finds in a map string.
        // Contains drops duplicates, and maps with null strings are skipped.
        types.AddRange(Bestiary.Surface);
        types.AddRange(Bestiary.Underworld);
        foreach (var m in file.maps) if (m.strings != null) foreach (var s in m.strings) {
            var t = Bestiary.ForText(s);
            if (t != null && !types.Contains(t)) types.Add(t);
        }
        AbortScript();
        state = State.Explore;
        foes.Clear(); ClearActors();
        Pose(8, 5, 3);
        StartCombat();
        yield return new WaitForSecondsRealtime(0.5f);
        int shown = 0;
        foreach (var t in types) {
            // Types with no model are skipped and not counted in shown.
            if (Foe3D.ModelFor(t, out float _) == null) continue;
            // The foe list is replaced by a single monster of this type before spawning, so
            // actors[0] is that monster.
            foes.Clear(); foes.Add(new Monster(t));
            SpawnActors();
            yield return new WaitForSecondsRealtime(0.25f);
            var a = actors.Count > 0 ? actors[0] : null;
            System.IO.File.AppendAllText(logPath, "foeall " + t.name + ": soles above floor " +
                (a != null ? a.SoleHeight().ToString("0.00") : "n/a") + Environment.NewLine);
            // shown is incremented after the test, so shots fall on the 1st, 5th, 9th and later
            // types, and their files are named 1, 5, 9 and so on.
            if (shown++ % 4 == 0) yield return ShotTo("E:/Unity/DragonWars/Tour/foeall_" + shown + ".png");
        }
        foes.Clear(); ClearActors();
        state = State.Explore;
    }

    IEnumerator HealTour(string logPath) {
        // Just runs the healer tour with the same log path.
        yield return HealerTour(logPath);
    }

    // The first healer of the listed maps: the party is hurt, walks up,
    // and each prompt the healer shows is answered and photographed.
    IEnumerator HealerTour(string logPath) {
        // Only map 71 is listed, and the yield break at the end stops after the first map that has
        // a healer.
        foreach (int mid in new[] { 71 }) {
            int i = Array.FindIndex(file.maps, m => m.id == mid);
            if (i < 0) continue;
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            placesOpen = false;
            LoadMap(i, -1, -1);
            yield return new WaitForSecondsRealtime(1.2f);
            Place healer = null;
            // The healer is the first place with kind 2 and sub 1.
            foreach (var p in places) if (p.kind == 2 && p.sub == 1) { healer = p; break; }
            if (healer == null) {
                System.IO.File.AppendAllText(logPath, "map " + mid + ": no healer" + Environment.NewLine);
                continue;
            }
            tourHideHud = false;
            gold = 500;
            foreach (var h in party) {
                // The party is set to a quarter of its maximum, at least 1. A maximum of 10 gives
                // 2, and 3 gives max(1, 0) = 1.
                h.health = Mathf.Max(1, h.maxHealth / 4);
                h.stun = Mathf.Max(1, h.maxStun / 4);
            }
            System.IO.File.AppendAllText(logPath, "map " + mid + " healer '" + healer.label + "' ev " + healer.ev +
                " hp before " + party[0].health + "/" + party[0].maxHealth + " gold " + gold + Environment.NewLine);
            Pose(healer.x, healer.y, 0);
            yield return new WaitForSecondsRealtime(0.4f);
            WalkTo(healer, false);
            for (int step = 0; step < 9; step++) {
                // Waits up to 4 s in 0.1 s steps for a running script with a pending request. On
                // timeout the step is still logged and photographed.
                for (float t = 0; t < 4f && (state != State.Script || sh == null || sh.Pending == ScriptHost.None); t += 0.1f)
                    yield return new WaitForSecondsRealtime(0.1f);
                System.IO.File.AppendAllText(logPath, "  step " + step + " state " + state + " pending " +
                    (sh != null ? sh.Pending : -9) + " text: " +
                    (sh != null ? sh.Snapshot().Replace("\n", " | ") : "-") + Environment.NewLine);
                yield return ShotTo(TourDir + mid + "_heal_" + step + ".png");
                // The loop stops once no request is pending, or after nine steps.
                if (sh == null || sh.Pending == ScriptHost.None) break;
                if (sh.Pending == ScriptHost.MenuReq) {
                    // Finds the first line whose first non-space text is a letter or digit
                    // followed by ")" and a space, such as "  b) Buy" giving b.
                    var choice = Regex.Match(sh.Snapshot(), @"(?m)^\s*([A-Za-z0-9])\)\s");
                    string[] ls = sh.Snapshot().Split('\n');
                    // As a fallback, the first non-blank line after the first blank line is used.
                    int blank = Array.FindIndex(ls, l => l.Trim().Length == 0);
                    string afterBlank = blank >= 0
                        ? Array.Find(ls, l => Array.IndexOf(ls, l) > blank && l.Trim().Length > 0) : null;
                    // From step 4 on the answer is 155. Before that it is the option character in
                    // upper case with bit 128 set, so b becomes 66 | 128 = 194. Failing both, it
                    // is the first character after the blank line, and 141 if nothing is found.
                    sh.KeyAnswer = step >= 4 ? 155
                        : choice.Success ? 128 | char.ToUpperInvariant(choice.Groups[1].Value[0])
                        : afterBlank != null ? 128 | char.ToUpperInvariant(afterBlank.Trim()[0]) : 141;
                } else if (sh.Pending == ScriptHost.YesNoReq) {
                    sh.YesAnswer = true;
                } else {
                    sh.KeyAnswer = 141;
                }
                // Release comes after the answer is set, so the script reads it when it resumes.
                sh.Release();
                yield return new WaitForSecondsRealtime(0.8f);
            }
            yield return new WaitForSecondsRealtime(1f);
            System.IO.File.AppendAllText(logPath, "  after: state " + state + " hp " + party[0].health + "/" +
                party[0].maxHealth + " stun " + party[0].stun + " gold " + gold + Environment.NewLine);
            yield break;
        }
    }

    // The first shop of one map, walked up to, with a fixed run of keys
    // answering its prompts.
    IEnumerator ShopTour(string logPath) {
        int i71 = Array.FindIndex(file.maps, m => m.id == 71);
        state = State.Explore;
        SetPaused(false);
        sheetOpen = false;
        placesOpen = false;
        LoadMap(i71, -1, -1);
        yield return new WaitForSecondsRealtime(1f);
        tourHideHud = false;
        gold = 500;
        Place shop = null;
        // The shop is the first kind-2 place of any sub value, so it may be a healer.
        foreach (var p in places) if (p.kind == 2) { shop = p; break; }
        if (shop == null) {
            System.IO.File.AppendAllText(logPath, "no shop" + Environment.NewLine);
            yield break;
        }
        Pose(shop.x, shop.y, 0);
        yield return new WaitForSecondsRealtime(0.4f);
        WalkTo(shop, false);
        // Runs at most eleven steps, answering with a fixed key per step: four set codes, then 155
        // from step 4 on. Polling and stopping work as in the healer tour.
        for (int step = 0; step < 11; step++) {
            for (float t = 0; t < 4f && (state != State.Script || sh == null || sh.Pending == ScriptHost.None); t += 0.1f)
                yield return new WaitForSecondsRealtime(0.1f);
            System.IO.File.AppendAllText(logPath, "shop step " + step + " pending " + (sh != null ? sh.Pending : -9) +
                " title '" + (sh != null ? sh.Title : "") + "' text: " +
                (sh != null ? sh.Snapshot().Replace("\n", " | ") : "-") + Environment.NewLine);
            yield return ShotTo("E:/Unity/DragonWars/Tour/71_shop_" + step + ".png");
            // Gold and the first hero's item names are logged after each step to show what each
            // answer bought or sold.
            System.IO.File.AppendAllText(logPath, "  gold " + gold + " T-Rex items: " +
                string.Join(",", party[0].items.ConvertAll(it => it.name)) + Environment.NewLine);
            if (sh == null || sh.Pending == ScriptHost.None) break;
            sh.KeyAnswer = step == 0 ? 177 : step == 1 ? 194 : step == 2 ? 193 : step == 3 ? 193 : 155;
            sh.Release();
            yield return new WaitForSecondsRealtime(0.6f);
        }
    }

    IEnumerator SkyTour(string logPath, List<int> ids) {
        // Each listed map's sky programme: every sky, every fade and a
        // lightning strike photographed.
        foreach (var id in ids) {
            int i = Array.FindIndex(file.maps, m => m.id == id);
            if (i < 0) continue;
            state = State.Explore; SetPaused(false);
            sheetOpen = false; placesOpen = false;
            LoadMap(i, -1, -1);
            tourHideHud = true;
            yield return new WaitForSecondsRealtime(1.2f);
            var director = SkyDirector.Active;
            // Without an active sky director the map is logged and skipped.
            if (director == null) {
                System.IO.File.AppendAllText(logPath, "sky " + id + ": no sky director (indoors, or the baked pictures are missing)\n");
                continue;
            }
            var prog = director.Program;
            // The walker faces the first open direction.
            int d = 0;
            // The walker faces the first unblocked direction, or direction 0 if all four are
            // blocked.
            for (int k = 0; k < 4; k++) if (!Blocked(gx, gy, k)) { d = k; break; }
            Pose(gx, gy, d);
            float t = 0f;
            // Each step takes its hold and then its fade on the timeline. Shots are taken at
            // mid-hold, t + hold/2, and mid-fade, t + hold + fade/2. With hold 10 and fade 4, step
            // 0 is shot at 5 and 12, and step 1 starts at 14.
            for (int k = 0; k < prog.steps.Length; k++) {
                var st = prog.steps[k];
                director.Seek(t + st.hold * 0.5f);
                yield return new WaitForSecondsRealtime(0.5f);
                yield return ShotTo(TourDir + id + "_sky" + k + "_" + st.sky.key + ".png");
                // Fade shots are taken only when the programme has more than one sky.
                if (prog.steps.Length > 1) {
                    director.Seek(t + st.hold + st.fade * 0.5f);
                    yield return new WaitForSecondsRealtime(0.5f);
                    yield return ShotTo(TourDir + id + "_sky" + k + "_fade.png");
                }
                t += st.hold + st.fade;
            }
            // The programme is rewound to 0 before the strike. The 0.05 s wait is short so the
            // shot catches the flash.
            director.Seek(0f);
            yield return new WaitForSecondsRealtime(0.4f);
            director.Strike(1.2f);
            yield return new WaitForSecondsRealtime(0.05f);
            yield return ShotTo(TourDir + id + "_flash.png");
            // Map 71 also gets a storm shot from a fixed pose and facing.
            if (id == 71) {
                Pose(24, 8, 1);
                director.Seek(0f);
                yield return new WaitForSecondsRealtime(0.4f);
                director.Strike(1.1f);
                yield return new WaitForSecondsRealtime(0.045f);
                yield return ShotTo(TourDir + "71_storm.png");
            }
            System.IO.File.AppendAllText(logPath, "sky " + id + ": " + prog.steps.Length + " skies, storm gap " +
                prog.stormGap + " s, programme " + prog.Length.ToString("0") + " s\n");
        }
    }
}
}
