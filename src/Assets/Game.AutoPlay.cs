using System;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>Drives the game unattended, leaving screenshots and a log behind.</summary>
        IEnumerator AutoPlay()
        {
            // AutoDir is joined to file names by plain concatenation, so it has to end with a path
            // separator; CreateDirectory does nothing when the folder already exists.
            Directory.CreateDirectory(AutoDir);
            SaveDirOverride = AutoDir + "saves";
            string logPath = AutoDir + "log.txt";
            // WriteAllText truncates, so each run's log starts empty.
            File.WriteAllText(logPath, "autoplay start\n");
            // The handler is an anonymous lambda that is never unsubscribed, so warnings and
            // errors keep going to this log for the rest of the session.
            Application.logMessageReceived += (msg, stack, type) =>
            {
                if (type == LogType.Exception || type == LogType.Error || type == LogType.Warning)
                    File.AppendAllText(logPath, type + ": " + msg + "\n" + stack + "\n");
            };
            foreach (var beat in Beats)
                beatsSeen.Add(beat.id);
            // AutoWatch loops forever alongside this routine and stops only when the component's
            // coroutines stop.
            StartCoroutine(AutoWatch(logPath));

            // Scaled waits stop counting while the time scale is zero; the paused stretches
            // further down use the realtime form.
            yield return new WaitForSeconds(1.5f);
            yield return Shot("01_title");

            state = State.Explore;
            yield return new WaitForSeconds(1f);
            yield return Shot("02_explore");

            // walk ten steps, turning away from each solid cell
            for (int i = 0; i < 10 && state == State.Explore; i++)
            {
                while (Moving() && state == State.Explore) yield return null;
                // dir runs 0-3 and (dir + 1) & 3 wraps it: 3 becomes 0. targetYaw is never wrapped
                // and keeps growing by 90 per turn.
                if (Blocked(gx, gy, dir))
                { dir = (dir + 1) & 3; targetYaw += 90f; }        // turn away from a solid cell
                else
                    Step(dir);
                // One frame passes so the step has begun before Moving() is polled again.
                yield return null;
            }

            // queue a wild encounter and let the last step finish
            if (state == State.Explore)
            {
                // QueueCombat does nothing while another encounter is queued or outside Explore,
                // and the fight itself waits for movement to end.
                QueueCombat(null, null);
            }
            while (Moving() && state == State.Explore) yield return null;
            yield return new WaitForSeconds(0.4f);
            yield return Shot("03_walk");

            // turn until a wall is dead ahead
            for (int t = 0; t < 4 && state == State.Explore; t++)
            {
                // At most four quarter turns. If all four sides are open, the party ends facing
                // where it started, with targetYaw 360 further on.
                if (!Blocked(gx, gy, dir)) { dir = (dir + 1) & 3; targetYaw += 90f; continue; }
                break;
            }
            while (Moving() && state == State.Explore) yield return null;

            // start a fight if the walk did not find one
            if (state != State.Combat) StartCombat();
            yield return new WaitForSeconds(0.5f);
            yield return Shot("04_combat");

            // the attack command and its targeting; then the first live foe is hit
            pending = Pending.Attack;
            yield return new WaitForSeconds(0.3f);
            yield return Shot("04b_target");
            pending = Pending.Attack;
            BeginAction(Pending.Attack, 2);
            // A hit lands only if BeginAction left an action pending and combat is still on; the
            // first live foe in list order takes it.
            if (state == State.Combat && pending != Pending.None)
            {
                foreach (var q in foes)
                    if (q.Alive)
                    { Resolve(q); break; }
            }
            yield return new WaitForSeconds(0.5f);
            yield return Shot("05_after_attack");

            // the options flow: pause, the option menu, then the leave prompt
            SetPaused(true);
            optionsOpen = true;
            yield return new WaitForSecondsRealtime(0.4f);
            yield return Shot("07_options");
            optionsOpen = false;
            confirmQuit = true;
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Shot("08_quit");
            SetPaused(false);

            // leave combat and load another map
            foes.Clear();
            ClearActors();
            state = State.Explore;
            // The jump five maps on happens only when that index exists; otherwise the current map
            // stays.
            if (mapIndex + 5 < file.maps.Length) LoadMap(mapIndex + 5, -1, -1);
            yield return new WaitForSeconds(1f);
            yield return Shot("06_other_map");
            LoadMap(0, 13, 26);
            dir = 2;
            // Facing and yaw go together at 90 degrees per step of dir: 2 is 180, 1 is 90, 3 is
            // 270. Setting yaw as well as targetYaw keeps the camera from swinging round.
            yaw = targetYaw = 180f;
            yield return new WaitForSeconds(0.4f);
            Step(2);
            yield return AnswerPrompt(logPath, "door prompt", "09_door_prompt");
            yield return new WaitForSeconds(0.8f);
            File.AppendAllText(logPath, "entered: map " + map.id + " cell " + gx + "," + gy + " facing " + dir + "\n");
            yield return Shot("10_inside");

            LoadMap(1, 26, 33);
            dir = 2;
            yaw = targetYaw = 180f;
            yield return new WaitForSeconds(0.4f);
            Step(2);
            yield return AnswerPrompt(logPath, "exit prompt", "11_leave_prompt");
            yield return new WaitForSeconds(0.8f);
            File.AppendAllText(logPath, "left: map " + map.id + " cell " + gx + "," + gy + " facing " + dir + "\n");

            // the journey survives a close and reopen of a slot
            LoadMap(0, 20, 20);
            dir = 1;
            yaw = targetYaw = 90f;
            gold = 123;
            party[0].xp = 7;
            party[1].name = "Renamed";
            party[2].items.Add(Items.Random(0f));
            party[2].weapon = party[2].items[0];
            // before and after list the same fields in the same order, so the two log lines can be
            // compared column by column.
            string before = map.id + "," + gx + "," + gy + "," + dir + ",gold" + gold + ",xp" + party[0].xp + "," + party[1].name + "," + party[2].items.Count + "," + (party[2].weapon != null ? party[2].weapon.name : "-");
            // Every logged field is changed between the write and the load, so a matching after
            // line can only have come from slot 3.
            bool wrote = WriteSave(3);
            LoadMap(2, -1, -1);
            gold = 0;
            party[0].xp = 0;
            party[1].name = "Mira";
            party[2].items.Clear();
            party[2].weapon = null;
            bool restored = LoadSlot(3);
            string after = map.id + "," + gx + "," + gy + "," + dir + ",gold" + gold + ",xp" + party[0].xp + "," + party[1].name + "," + party[2].items.Count + "," + (party[2].weapon != null ? party[2].weapon.name : "-");
            File.AppendAllText(logPath, "save " + wrote + " load " + restored + "\n  before: " + before + "\n  after:  " + after + "\n");

            // the load menu
            yield return new WaitForSeconds(0.3f);
            OpenSlots(false);
            paused = false;
            yield return new WaitForSecondsRealtime(0.3f);
            yield return Shot("12_load_menu");
            slotsOpen = false;

            // a shop scene, answering each of its prompts
            foreach (int evId in new[] { 23 })
            {
                if (ScriptsOn)
                {
                    LoadMap(1, -1, -1);
                    state = State.Explore;
                    SetPaused(false);
                    int cx = -1, cy = -1;
                    // Row-major search: the first matching cell in reading order wins, and the
                    // outer test ends the search after the row with the match.
                    for (int y = 0; y < map.height && cx < 0; y++)
                        for (int x = 0; x < map.width; x++)
                            if (map.Byte2(x, y) == evId) { cx = x; cy = y; break; }
                    // continue moves on to the next event id when no cell on this map carries it.
                    if (cx < 0) { File.AppendAllText(logPath, "no cell for event " + evId + "\n"); continue; }

                    placesOpen = true;
                    dir = 0;
                    yaw = targetYaw = 0f;
                    gx = cx;
                    // Two rows south of the event cell, facing dir 0, clamped to the last row: cy
                    // 5 gives gy 7, and a cell on the bottom row keeps gy there.
                    gy = Mathf.Min(map.height - 1, cy + 2);
                    targetPos = EyePos(gx, gy);
                    cam.transform.position = targetPos;
                    cam.transform.rotation = Quaternion.identity;
                    Reveal();
                    StringBuilder here = new StringBuilder();
                    for (int i = 0; i < places.Count && i < 8; i++)
                        here.Append("\n   " + places[i].x + "," + places[i].y + " k" + places[i].kind + " " + places[i].label);
                    File.AppendAllText(logPath, "places on map " + map.id + ": " + places.Count + here + "\n");
                    yield return new WaitForSecondsRealtime(0.4f);
                    yield return Shot("14_places");
                    placesOpen = false;
                    int itemsBefore = 0;
                    foreach (var h in party) itemsBefore += h.items.Count;
                    gold = 200;            // enough to buy and still hold some back to sell
                    // Back onto the event cell itself before its script runs.
                    gx = cx; gy = cy;
                    File.AppendAllText(logPath, "event " + evId + " cell " + cx + "," + cy + " gold " + gold + " items " + itemsBefore
                        + " templates " + itemTemplates.Count + "\n");

                    RunStepScript(cx, cy, 0);
                    // A script that only shows text ends up in the finishing state and is closed
                    // here, before any prompt is answered.
                    if (scriptFinishing)
                    {
                        yield return new WaitForSecondsRealtime(0.3f);
                        File.AppendAllText(logPath, "text only: " + sh.Snapshot().Replace("\n", " | ") + "\n");
                        yield return Shot("13_text_" + evId);
                        FinishScript();
                    }
                    // At most nine prompts. Each gets up to 3 s of unscaled time to appear, and
                    // the loop ends as soon as none does.
                    for (int t = 0; t < 9 && (ScriptRunning || sh.Pending > 0); t++)
                    {
                        float w = 0f;
                        while (w < 3f && sh.Pending <= 0 && ScriptRunning) { w += Time.unscaledDeltaTime; yield return null; }
                        if (sh.Pending <= 0) break;
                        yield return new WaitForSecondsRealtime(0.2f);
                        File.AppendAllText(logPath, "prompt " + t + " type " + sh.Pending + ": " + sh.Snapshot().Replace("\n", " | ") + "\n");
                        yield return Shot("13_shop_" + evId + "_" + t);
                        if (sh.Pending == ScriptHost.YesNoReq) { sh.YesAnswer = true; sh.Release(); }
                        else if (sh.Pending == ScriptHost.MenuReq)
                        {
                            // Answers carry the high bit (0x80 | Lo). The first Item or Range
                            // entry wins; failing that, a Party entry gives 0xB1.
                            int key = 0x8d;    // the first item or party key, falling back to return
                            foreach (var en in sh.MenuSpec.Entries)
                                if (en.Kind == DwMenuKind.Item || en.Kind == DwMenuKind.Range)
                                { key = 0x80 | en.Lo; break; }
                                else if (en.Kind == DwMenuKind.Party) { key = 0xB1; break; }
                            sh.KeyAnswer = key; sh.Release();
                        }
                        else if (sh.Pending == ScriptHost.Line) { sh.LineAnswer = "1"; sh.Release(); }
                        else { sh.KeyAnswer = 0x8d; sh.Release(); }
                        yield return new WaitForSecondsRealtime(0.2f);
                    }
                    // Anything still running after the last answer is aborted so the next test
                    // starts from a stopped script.
                    if (ScriptRunning) AbortScript();
                    yield return new WaitForSecondsRealtime(0.5f);
                    int itemsAfter = 0;
                    foreach (var h in party) itemsAfter += h.items.Count;
                    File.AppendAllText(logPath, "after shop: gold " + gold + " items " + itemsAfter + " state " + state + "\n");

                    // push the host state into the VM image, write an armour record
                    // after the first hero's items, and read back what the VM now reports
                    SyncToVm(0, 0, 0);
                    var top = party[0];
                    int count = top.items.Count;
                    byte[] rec = RecordFromItem(new Item { name = "Leather Arm." });
                    // SyncToVm has to come first so the image holds the current party. The record
                    // goes to the first slot after member 0's items: with 3 items it lands at
                    // ItemOff + 3 * ItemSize.
                    Array.Copy(rec, 0, vm.PartyMem, ItemOff + count * ItemSize, ItemSize);
                    string tmpl = BitConverter.ToString(rec, 0, 12);
                    SyncFromVm();
                    // party[0] is read again so the log shows what SyncFromVm left in the array,
                    // not the earlier reference.
                    top = party[0];
                    File.AppendAllText(logPath, "armor test: template " + tmpl + " items " + top.items.Count
                        + " armor " + (top.armor != null ? top.armor.name + " ac" + top.armor.ac : "none")
                        + " Ac " + top.Ac + "\n");
                }
            }

            // single events probed in turn; then the party pane and a companion's sheet
            if (ScriptsOn)
            {
                // 'A' forces the answer to the first menu of that probe only.
                yield return ProbeEvent(logPath, 71, 21, false, 'A');
                yield return ProbeEvent(logPath, 72, 21, false);
                yield return ProbeEvent(logPath, 72, 10, false);
                yield return ProbeEvent(logPath, 74, 6, false);
                yield return ProbeEvent(logPath, 78, 17, false);
                yield return ProbeEvent(logPath, 79, 8, false);

                // a cell change noted outside the VM, applied directly
                int bx = -1, by = -1;
                // The search starts at row 1 and takes the first cell with a wall on side 0.
                for (int y = 1; y < map.height && bx < 0; y++)
                    for (int x = 0; x < map.width; x++)
                        if (Blocked(x, y, 0)) { bx = x; by = y; break; }
                var oldDungeon = dungeon;
                bool wasBlocked = Blocked(bx, by, 0);
                // Cells are three bytes each, row-major: cell (2,1) on a map 10 wide starts at (1
                // * 10 + 2) * 3 = 36.
                int cell = (by * map.width + bx) * 3;
                // The row is counted from the bottom here: on a map 16 high, by 1 becomes 15. Only
                // the low four bits of the first byte are passed.
                NoteCellChange(map.id - 70, bx, (map.height - 1 - by), (byte)(map.cells[cell] & 0x0f), (byte)map.cells[cell + 1], (byte)map.cells[cell + 2]);
                bool visible = ApplyCellChanges();   // direct, not via the step guard
                File.AppendAllText(logPath, "cell change test: cell " + bx + "," + by + " wall ahead " + wasBlocked
                    + " -> " + Blocked(bx, by, 0) + ", map rebuilt " + (dungeon != oldDungeon)
                    + ", visible " + visible + "\n");
                // the first hero gains experience; the whole party is logged
                var t0 = party[0];
                int lv0 = t0.level;
                // GainXp reports whether a level was gained; the log also shows the xp and points
                // left after it.
                bool levelled = t0.GainXp(450);
                var share = new StringBuilder();
                foreach (var h in party)
                    share.Append("\n   " + h.name + (h.companion ? " (companion)" : "") + " lv" + h.level
                        + " hp " + h.health + "/" + h.maxHealth + " str" + h.str + " dex" + h.dex
                        + " pts " + h.charPoints + " items " + h.items.Count);
                File.AppendAllText(logPath, "party now " + party.Length + ": level " + lv0 + " -> " + t0.level
                    + " (levelled " + levelled + ", xp left " + t0.xp + ", points " + t0.charPoints + ")" + share + "\n");

                state = State.Explore;
                sheetOpen = false;
                yield return new WaitForSecondsRealtime(0.4f);
                yield return Shot("15_companions");
                sheetOpen = true;
                sheetHero = 3;
                yield return new WaitForSecondsRealtime(0.3f);
                yield return Shot("16_sheet_companion");
                sheetOpen = false;
            }

            // ambush events: step onto an event-7 cell and answer until the
            // script and any fight it starts are over
            for (int i = 0; i < 3 && ScriptsOn; i++)
            {
                state = State.Explore;
                SetPaused(false);
                sheetOpen = false;
                LoadMap(1, -1, -1);
                int cx = -1, cy = -1;
                for (int y = 0; y < map.height && cx < 0; y++)
                    for (int x = 0; x < map.width; x++)
                        if (map.Byte2(x, y) == 7) { cx = x; cy = y; break; }
                // break, not continue: once no event-7 cell is found, the remaining passes are
                // skipped too.
                if (cx < 0) { File.AppendAllText(logPath, "ambush test: no event-7 cell left on this map\n"); break; }
                // Full health and stun each pass, so the quick-fight stop for a badly hurt hero
                // does not end the ambush early.
                foreach (var h in party) { h.health = h.maxHealth; h.stun = h.maxStun; }
                gx = cx; gy = cy;
                targetPos = EyePos(gx, gy);
                cam.transform.position = targetPos;
                RunStepScript(cx, cy, 0);
                float wait = 0f;
                bool fought = false;
                // Capped at 90 s of unscaled time, in case a script or fight never ends.
                while ((ScriptRunning || state == State.Script || state == State.Combat || scriptFinishing) && wait < 90f)
                {
                    wait += Time.unscaledDeltaTime;
                    if (state == State.Combat)
                    {
                        fought = true;
                        // AutoFightTick clears autoFight when a fight ends, so it is set again
                        // each time combat is seen.
                        if (!autoFight) autoFight = true;   // autoplay fights on its own
                    }
                    if (scriptFinishing) FinishScript();
                    else if (sh.Pending == ScriptHost.YesNoReq) { sh.YesAnswer = true; sh.Release(); }
                    else if (sh.Pending == ScriptHost.Key || sh.Pending == ScriptHost.MenuReq) { sh.KeyAnswer = 0x8d; sh.Release(); }
                    yield return null;
                }
                File.AppendAllText(logPath, "ambush test " + i + ": cell " + cx + "," + cy + " fought=" + fought
                    + " event byte now " + map.Byte2(cx, cy) + " (0 = used up), state " + state
                    + ", " + wait.ToString("0.0") + "s\n");
            }
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;

            // the overworld by the water, one step onward
            LoadMap(0, 13, 29);
            dir = 3;
            yaw = targetYaw = 270f;
            targetPos = EyePos(gx, gy);
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.Euler(0, 270f, 0f);
            yield return new WaitForSecondsRealtime(0.5f);
            yield return Shot("17_overworld_sea");
            Step(3);
            yield return new WaitForSecondsRealtime(0.5f);
            File.AppendAllText(logPath, "sea step: state " + state + ", cell " + gx + "," + gy + "\n");
            yield return Shot("18_after_sea_step");

            // a second try from another shore cell, watched for five seconds
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;
            LoadMap(0, 10, 27);
            dir = 3;
            yaw = targetYaw = 270f;
            targetPos = EyePos(gx, gy);
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.Euler(0, 270f, 0f);
            yield return new WaitForSecondsRealtime(0.3f);
            while (Moving() && state == State.Explore) yield return null;
            Step(3);
            // Two steps are issued back to back with no wait between them.
            Step(3);
            float watch = 0f;
            float nextLog = 0f;
            int shots = 0;
            // About ten log lines over 5 s, one every 0.5 s. At most one screenshot, taken only
            // once the script state has lasted past 1 s.
            while (watch < 5f)
            {
                watch += Time.unscaledDeltaTime;
                if (watch >= nextLog)
                {
                    nextLog += 0.5f;
                    int hp = 0;
                    foreach (var h in party) hp += h.health;
                    File.AppendAllText(logPath, "sea watch " + watch.ToString("0.0") + "s: state " + state + " pending "
                        + sh.Pending + " running " + ScriptRunning + " finishing " + scriptFinishing
                        + " cell " + gx + " partyHP " + hp + " text [" + sh.Snapshot().Replace("\n", "|") + "]\n");
                }
                if (state == State.Script && shots < 1 && watch > 1f)
                {
                    shots++;
                    yield return Shot("19_sea_prompt");
                }
                yield return null;
            }
            File.AppendAllText(logPath, "sea walk end: cell " + gx + "," + gy + " state " + state + "\n");
            state = State.Explore;
            SetPaused(false);
            sheetOpen = false;

            // a full fight: the party is healed and an encounter started;
            // autoFight then picks every action
            foreach (var h in party) { h.health = h.maxHealth; h.stun = h.maxStun; }
            StartCombat();
            // StartCombat resets autoFight to false, so it has to be set after the call.
            autoFight = true;
            nextLog = 0f;
            // nextLog is reused here as the elapsed fight time, capped at 90 s.
            while (state == State.Combat && nextLog < 90f)
            {
                nextLog += Time.unscaledDeltaTime;
                yield return null;
            }
            var hps = new StringBuilder();
            foreach (var h in party) hps.Append(" " + h.name + " " + h.health + "/" + h.maxHealth);
            File.AppendAllText(logPath, "quick fight: state " + state + " after " + nextLog.ToString("0.0")
                + "s, autoFight " + autoFight + ";" + hps + "\n");

            File.AppendAllText(logPath, "autoplay done; map " + map.id + " cell " + gx + "," + gy + "\n");
        }

        IEnumerator AutoWatch(string logPath)
        {
            // Logs every 3 s of real time until the coroutine is stopped.
            while (true)
            {
                yield return new WaitForSecondsRealtime(3f);
                File.AppendAllText(logPath, "watch: state " + state + " map " + map.id + " cell " + gx + "," + gy
                    + " dir " + dir + " moving " + Moving() + " (pos " + (cam.transform.position - targetPos).magnitude
                    .ToString("0.00") + ", yaw " + Mathf.DeltaAngle(yaw, targetYaw).ToString("0.0") + ") encPending "
                    + encounterPending + " paused " + paused + " script " + ScriptRunning + " pending "
                    + (ScriptsOn ? sh.Pending : -1) + "\n");
            }
        }

        IEnumerator AnswerPrompt(string logPath, string label, string shot)
        {
            float t = 0f;
            // Waits up to 5 s for a VM prompt when scripts run, or for a pending transfer when
            // they do not.
            while (t < 5f && !(ScriptsOn ? sh.Pending > 0 : pendingTransfer != null))
            {
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            string got = ScriptsOn ? sh.Snapshot().Replace("\n", " ").Trim()
                : pendingTransfer != null ? pendingTransfer.prompt : "NONE";
            File.AppendAllText(logPath, label + ": [" + got + "] pending=" + (ScriptsOn ? sh.Pending : -9) + "\n");
            yield return Shot(shot);
            if (ScriptsOn)
            {
                if (sh.Pending == ScriptHost.YesNoReq) { sh.YesAnswer = true; sh.Release(); }
                else if (sh.Pending == ScriptHost.Key || sh.Pending == ScriptHost.MenuReq) { sh.KeyAnswer = 0x8d; sh.Release(); }
            }
            else AcceptTransfer();
        }

        // ---- run one event, answer everything, log it -------------
        IEnumerator ProbeEvent(string logPath, int mapId, int evId, bool lastKey, char force = '\0')
        {
            // The map is looked up by id, not by index; an unknown id or scripts being off ends
            // the probe without logging.
            int idx = Array.FindIndex(file.maps, m => m.id == mapId);
            if (idx < 0 || !ScriptsOn) yield break;
            LoadMap(idx, -1, -1);
            state = State.Explore;
            SetPaused(false);
            int cx = -1, cy = -1;
            for (int y = 0; y < map.height && cx < 0; y++)
                for (int x = 0; x < map.width; x++)
                    if (map.Byte2(x, y) == evId) { cx = x; cy = y; break; }
            // dispatched means no cell carries the event. A cell walled on side 0 and open on side
            // 2 is used instead, searching from row 1.
            bool dispatched = cx < 0;
            if (dispatched)
            {
                for (int y = 1; y < map.height && cx < 0; y++)
                    for (int x = 0; x < map.width; x++)
                        if (Blocked(x, y, 0) && !Blocked(x, y, 2)) { cx = x; cy = y; break; }
                if (cx < 0) { File.AppendAllText(logPath, "probe " + mapId + ":" + evId + " no cell and no wall\n"); yield break; }
            }
            gx = cx; gy = cy;
            targetPos = EyePos(gx, gy);
            cam.transform.position = targetPos;
            int wallBytes = 0;
            // The sum of every cell byte is a cheap change check, compared with the sum after the
            // script.
            for (int i = 0; i < map.cells.Length; i++) wallBytes += map.cells[i];
            File.AppendAllText(logPath, "probe " + mapId + ":" + evId + " cell " + cx + "," + cy + " lastKey=" + lastKey + "\n");
            if (dispatched)
            {
                // no cell carries the event: run its slot directly, standing at a wall
                SyncToVm(cx, cy, 0);
                // Script slot numbers are one above event ids.
                int slotNo = evId + 1;
                StartScript(() => vm.RunSlot(slotNo));
            }
            else
                RunStepScript(cx, cy, 0);
            if (scriptFinishing)
            {
                yield return new WaitForSecondsRealtime(0.2f);
                File.AppendAllText(logPath, "  text: " + sh.Snapshot().Replace("\n", " | ") + "\n");
                FinishScript();
            }
            for (int t = 0; t < 14 && (ScriptRunning || sh.Pending > 0); t++)
            {
                float w = 0f;
                while (w < 3f && sh.Pending <= 0 && ScriptRunning) { w += Time.unscaledDeltaTime; yield return null; }
                if (sh.Pending <= 0) break;
                yield return new WaitForSecondsRealtime(0.15f);
                File.AppendAllText(logPath, "  prompt " + t + " type " + sh.Pending + ": " + sh.Snapshot().Replace("\n", " | ") + "\n");
                if (sh.Pending == ScriptHost.YesNoReq) { sh.YesAnswer = true; sh.Release(); }
                else if (sh.Pending == ScriptHost.MenuReq)
                {
                    int key = 0x8d;
                    // With lastKey the scan runs through every entry, so the last Item, Range or
                    // Party entry decides the key; otherwise the first does.
                    foreach (var h in sh.MenuSpec.Entries)
                        if (h.Kind == DwMenuKind.Item || h.Kind == DwMenuKind.Range) { key = 0x80 | h.Lo; if (!lastKey) break; }
                        else if (h.Kind == DwMenuKind.Party) { key = 0xB1; if (!lastKey) break; }
                    // force overrides only the answer to the first prompt (t == 0).
                    if (force != '\0' && t == 0) key = 0x80 | force;
                    // key & 0x7f drops the high bit to show the answer as a character.
                    File.AppendAllText(logPath, "    (menu keys: " + string.Join(",", sh.MenuSpec.Entries.ConvertAll(e => e.Kind + ":" + (char)e.Lo)) + "; answering " + (char)(key & 0x7f) + ")\n");
                    sh.KeyAnswer = key; sh.Release();
                }
                else if (sh.Pending == ScriptHost.Line) { sh.LineAnswer = "1"; sh.Release(); }
                else { sh.KeyAnswer = 0x8d; sh.Release(); }
                yield return new WaitForSecondsRealtime(0.15f);
            }
            if (ScriptRunning) AbortScript();
            yield return new WaitForSecondsRealtime(0.4f);
            int wallsAfter = 0;
            for (int i = 0; i < map.cells.Length; i++) wallsAfter += map.cells[i];
            File.AppendAllText(logPath, "  done: wall-byte sum " + wallBytes + " -> " + wallsAfter
                + ", vm party size " + vm.R[DwVm.RPartySize] + " (game " + party.Length + "), state " + state + "\n");
        }
    }
}
