/*
 * Diagnostic coroutines that drive the event VM and the live game, writing results to a log file.
 * HealProbeRoutine walks every map, runs each event in four choice modes against a hurt test party
 * and records any run that raised health or stun. SheetTour stocks a test inventory on Dilmun,
 * captures screenshots of the character sheet, auto-arranges and undoes, checks scroll-to-spell
 * mapping and casts every combat spell. Whistler runs every event on map 109 in each mode, then
 * walks out of the start cell. Each routine appends to the same log path and yields so the work
 * spreads over frames.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DragonWars.Vm;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        IEnumerator HealProbeRoutine(string logPath)
        {
            // One host and VM are reused for every run; the loop clears the host's text and flags
            // and calls vm.Reset before each run so one event's results cannot leak into the next.
            var host = new HealHost();
            DwVm vm = new DwVm(dwData, host);
            int events = 0, healerEvents = 0, helped = 0;
            foreach (var m in file.maps)
            {
                // The VM numbers maps 70 below the file ids, so file map 109 becomes VM map 39.
                int mapId = m.id - 70;
                // the first cell of each event number on this map
                var cells = new Dictionary<int, Vector2Int>();
                for (int y = 0; y < m.height; y++)
                    for (int x = 0; x < m.width; x++)
                    {
                        // A zero means the cell has no event; scanning row by row keeps only the
                        // first cell for each event number, so each event runs once per mode
                        // however many cells carry it.
                        int n = m.Byte2(x, y);
                        if (n != 0 && !cells.ContainsKey(n)) cells[n] = new Vector2Int(x, y);
                    }
                foreach (var ce in cells)
                {
                    events++;
                    bool healer = false;
                    // run the event once per choice mode with a hurt party
                    for (int taken = 0; taken < 4; taken++)
                    {
                        // The mode is handed to the host, which the comment above calls the choice
                        // mode, so each event is tried with four different answers.
                        host.Mode = taken;
                        host.Text.Length = 0;
                        host.Healer = host.Shop = host.Tavern = host.Fight = host.Door = false;
                        // Totals start at zero each mode, so if setup throws before they are
                        // filled the run compares zeros and is not counted as help.
                        int before = 0, stun0 = 0, afterH = 0, afterS = 0;
                        int gold0 = 0, gold1 = 0;
                        try
                        {
                            vm.Reset();
                            vm.MaxSteps = 30000;
                            vm.LoadMap(mapId);
                            vm.R[DwVm.RMap] = (byte)mapId;
                            vm.R[DwVm.RPartySize] = 4;
                            // The VM stores rows flipped: with a map 16 high, grid row 2 becomes
                            // 13.
                            vm.R[DwVm.RY] = (byte)(m.height - 1 - ce.Value.y);
                            vm.R[DwVm.RX] = (byte)ce.Value.x;
                            vm.R[DwVm.RArmedEvent] = 0;
                            vm.R[DwVm.RCurEvent] = (byte)ce.Key;
                            for (int i = 0; i < 4; i++)
                            {
                                int o = i * MemberSize;
                                // Each member's first six bytes get "Hero 1" with the high bit set
                                // on every character.
                                for (int j = 0; j < 6; j++) vm.PartyMem[o + j] = (byte)("Hero 1"[j] | 0x80);
                                // Offset 20 is summed as health and 24 as stun below; every member
                                // starts at 2 health and 1 stun, so the party totals are 8 and 4.
                                SetU16(vm.PartyMem, o + 20, 2);
                                SetU16(vm.PartyMem, o + 22, 40);
                                SetU16(vm.PartyMem, o + 24, 1);
                                SetU16(vm.PartyMem, o + 26, 20);
                                vm.PartyMem[o + 79] = 1;
                            }
                            vm.PartyMem[GoldOff] = 244;
                            vm.PartyMem[0x56] = 1; // party size
                            for (int i = 0; i < 4; i++) { before += U16(vm.PartyMem, i * MemberSize + 20); stun0 += U16(vm.PartyMem, i * MemberSize + 24); }
                            // The starting gold is kept so the log shows whether the event charged
                            // the party.
                            gold0 = U16(vm.PartyMem, GoldOff);
                            // Event n runs in slot n + 1.
                            vm.RunSlot(ce.Key + 1);
                        }
                        catch (Exception) { }
                        // These sums are taken even after an exception, so an event that healed
                        // and then failed still counts.
                        for (int i = 0; i < 4; i++) { afterH += U16(vm.PartyMem, i * MemberSize + 20); afterS += U16(vm.PartyMem, i * MemberSize + 24); }
                        gold1 = U16(vm.PartyMem, GoldOff);
                        if (host.Healer) healer = true;
                        // A run counts as help when total health or stun rose; a 2 to 40 heal on
                        // all four members reads 8->160.
                        if (afterH > before || afterS > stun0)
                        {
                            helped++;
                            string msg = host.Text.ToString().Replace("\r", " ").Replace("\n", " ");
                            // on the first mode, hurt the party again and run the event a second time
                            string d = "";
                            if (taken == 0)
                            {
                                try
                                {
                                    // The party is reset to the same hurt values before the
                                    // repeat, so "health 8->" in the log is the true starting
                                    // total.
                                    for (int i = 0; i < 4; i++) { SetU16(vm.PartyMem, i * MemberSize + 20, 2); SetU16(vm.PartyMem, i * MemberSize + 24, 1); }
                                    // The repeat skips vm.Reset, so VM state left by the first run
                                    // carries over, showing whether the event behaves differently
                                    // on a second visit.
                                    int again = 0; vm.RunSlot(ce.Key + 1);
                                    for (int i = 0; i < 4; i++) again += U16(vm.PartyMem, i * MemberSize + 20);
                                    d = ", a second visit: health 8->" + again;
                                }
                                catch (Exception) { d = ", a second visit threw"; }
                            }
                            // Line breaks in the event text become spaces and the text is cut to
                            // 200 characters so each run stays on one log line.
                            System.IO.File.AppendAllText(logPath, "HEAL map " + m.id + " cell " + ce.Value.x + "," + ce.Value.y + " event " + ce.Key + " mode " + taken + d + (host.Healer ? " (healer routine)" : "") + ": health " + before + "->" + afterH + ", stun " + stun0 + "->" + afterS + ", gold " + gold0 + "->" + gold1 + " | " + (msg.Length > 200 ? msg.Substring(0, 200) : msg) + Environment.NewLine);
                        }
                    }
                    // The healer flag gathers across all four modes, so an event is listed once if
                    // any mode reached the host's healer routine.
                    if (healer) { healerEvents++; System.IO.File.AppendAllText(logPath, "healer routine on map " + m.id + " event " + ce.Key + Environment.NewLine); }
                }
                // Yielding once per map keeps the scan from stalling a single frame.
                yield return null;
            }
            System.IO.File.AppendAllText(logPath, "healprobe done: " + events + " events, " + healerEvents + " healer events, " + helped + " runs that raised Health or Stun" + Environment.NewLine);
        }

        // Tour of the character sheet on Dilmun: an item list, item details,
        // auto-arranging, the spell book, field casts and every combat spell.
        IEnumerator SheetTour(string logPath)
        {
            // Exploring and unpaused, with places closed and the HUD shown, so the screenshots
            // capture the normal view.
            state = State.Explore; SetPaused(false); placesOpen = false; tourHideHud = false;
            int island = Array.FindIndex(file.maps, mp => mp.id == 70);
            LoadMap(island, -1, -1);
            // The real-time wait lets the map finish loading before the sheet opens.
            yield return new WaitForSecondsRealtime(0.8f);
            beatOpenFlag = false;
            // Marking the beat as seen and clearing the open flag keeps its scene off the
            // screenshots.
            beatsSeen.Add("dilmun");
            // a test inventory for the third member
            var p = party[2];
            p.items.Clear();
            p.items.Add(MakeItem("Sunlight", false, 0, true));
            p.items.Add(MakeItem("Shield@&", true, 2, false));
            p.items.Add(MakeItem("Dragon Ston", false, 0, false));
            p.items.Add(MakeItem("Helm", true, 1, false));
            p.items.Add(MakeItem("Healing@#", false, 0, true));
            p.items.Add(MakeItem("Cloak Arcane", false, 0, true));
            p.items.Add(MakeItem("Chain Arm.@#", true, 7, false));
            // Item 6 is the chain armor added above, so the member starts with it worn.
            p.armor = p.items[6];
            p.items.Add(new Item { name = "Pretty Key", scroll = "" });
            p.items.Add(new Item { name = "Battle Axe", isWeapon = true, skill = Skill.Axes, dmin = 3, dmax = 12, strReq = 12, scroll = "" });
            // Stats derived from items and armor are recomputed after the list and armor change,
            // before anything reads them.
            p.Recompute(true);
            // the item list
            sheetHero = 2; sheetOpen = true;
            yield return new WaitForSecondsRealtime(0.5f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/sheet_list.png");
            // the detail view of a few entries
            int[] show = { 6, 4, 2, 8 };
            for (int k = 0; k < show.Length; k++)
            {
                int ix = show[k];
                detailItem = p.items[ix];
                yield return new WaitForSecondsRealtime(0.3f);
                yield return ShotTo("E:/Unity/DragonWars/Tour/sheet_item" + ix + ".png");
                System.IO.File.AppendAllText(logPath, "describe " + p.items[ix].Title + ": " + DescribeItem(p, p.items[ix]).Replace("\n", " | ") + "\n");
            }
            // auto-arrange, logging every member before, after and after undoing
            Action<string> dump = tag =>
            {
                foreach (var h in party)
                    System.IO.File.AppendAllText(logPath, tag + " " + h.name + " (STR " + h.str + ", magic " + h.KnowsMagic +
                        "): weapon " + h.Weapon.Title + ", worn " + h.WornText + ", AC " + h.Ac +
                        ", items " + h.items.Count + " [" + string.Join("; ", h.items.ConvertAll(t => t.Title).ToArray()) + "]\n");
            };
            dump("before");
            // AutoArrange may move items between members, so screenshots are taken of member 0 and
            // member 2 before UndoArrange restores the party.
            AutoArrange();
            sheetHero = 0;
            yield return new WaitForSecondsRealtime(0.4f);
            dump("after");
            yield return ShotTo("E:/Unity/DragonWars/Tour/sheet_arranged0.png");
            sheetHero = 2;
            yield return new WaitForSecondsRealtime(0.3f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/sheet_arranged2.png");
            UndoArrange();
            dump("undone");
            // every scroll name must map to a spell
            int miss = 0;
            string[] all = ("Air Summon|Armor of Lt.|Battle Power|Beast Call@\"|Big Chill@#|Brambles@\"|Charger|Charm@$|Cloak Arcane|Cowardice|Create Wall@|Cure All|Dazzle@#|DazzleT|Death Curse@|Disarm Trap|Disarm@$|Earth Summon|Elvar's Fire|Exorcism@&|Fire Blast@\"|Fire Column|Fire Light@#|Fire Storm@$|Fire Summon|Greater Heal|Group Heal@#|Guidance|Healing@#|Holy Aim|Ice Chill@#|Inferno|Insct.Plague|Insect Plag.|InvokeSpirit|Kill Ray@$|Lesser Heal@|Luck@$|Mage Fire@#|Mage Light|Major Heal.@|Mit. Bless|Mystic Might|Poogs Vortex|Radiance|Rage of Mit.|Rev. Glamour|Sala's Swift|Scare@&|Sense Traps@|Soften Stone|Sum. Salam.|Sun Stroke|Sunlight|Vorn's Guard|Water Sum.@#|Whirl Wind|Wood Spirit@|Zak's Speed@").Split('|');
            // A scroll name is counted missing only when Spells.ForScroll returns null; each one
            // is logged by name.
            foreach (var nm in all) if (Spells.ForScroll(nm) == null) { miss++; System.IO.File.AppendAllText(logPath, "UNMAPPED scroll " + nm + "\n"); }
            System.IO.File.AppendAllText(logPath, "scrolls mapped: " + (all.Length - miss) + "/" + all.Length + ", spells in game " + Spells.All.Length + "\n");
            // the fourth member learns every spell
            var m = party[3];
            m.spells.Clear();
            m.spells.AddRange(Spells.All);
            // Power and max power are set equal so the field casts below have enough to spend.
            m.power = m.maxPower = 60;
            m.health = 3;
            party[0].health = 10;
            Skill[] magics = { Skill.LowMagic, Skill.HighMagic, Skill.SunMagic, Skill.DruidMagic };
            // Level 4 in each of the four magic skills should let the member cast every spell in
            // the book.
            foreach (var k in magics) m.skills[k] = 4;
            m.health = m.maxHealth;
            sheetHero = 3; detailItem = null;
            detailSpell = Spells.ByName("Cloak Arcane");
            sheetSpellPage = 0;
            yield return new WaitForSecondsRealtime(0.4f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/sheet_spells1.png");
            // cast the field spells and log their effect
            CastField(m, detailSpell);
            System.IO.File.AppendAllText(logPath, "cast Cloak Arcane: cloakSteps " + cloakSteps + " power " + m.power + "\n");
            CastField(m, Spells.ByName("Mage Light"));
            System.IO.File.AppendAllText(logPath, "cast Mage Light: lightSteps " + lightSteps + "\n");
            CastField(m, Spells.ByName("Heal"));
            System.IO.File.AppendAllText(logPath, "cast Heal: T-Rex " + party[0].health + "/" + party[0].maxHealth + "\n");
            sheetSpellPage = 1;
            detailSpell = Spells.ByName("Summon Salamander");
            yield return new WaitForSecondsRealtime(0.4f);
            yield return ShotTo("E:/Unity/DragonWars/Tour/sheet_spells2.png");

            // in combat, cast every combat spell once and log any error
            sheetOpen = false;
            StartCombat();
            yield return new WaitForSecondsRealtime(0.6f);
            int cast = 0, fail = 0;
            foreach (var sp in Spells.All)
            {
                if (!sp.InCombat) continue;
                // A spell may kill the last foe, so a fresh monster is added whenever none is
                // alive and every cast has a target.
                if (!foes.Exists(f => f.Alive)) foes.Add(new Monster(Bestiary.Surface[3]));
                try
                {
                    // Power is refilled to 60 before each cast so the run tests spell code rather
                    // than running dry.
                    m.power = 60;  // full power for every cast
                    // Variable spells are cast at level 2, others at their fixed power; the target
                    // is the first living foe and the first member is the ally.
                    CastSpell(m, sp, sp.variable ? 2 : sp.power, foes.Find(f => f.Alive), party[0]);
                    cast++;
                }
                catch (Exception e) { fail++; System.IO.File.AppendAllText(logPath, "CAST ERROR " + sp.name + ": " + e.Message + "\n"); }
            }
            System.IO.File.AppendAllText(logPath, "combat spells cast " + cast + ", errors " + fail + "; " +
                "buffs on T-Rex: str " + party[0].buffStr + " dex " + party[0].buffDex + " ac " + party[0].buffAc +
                " av " + party[0].buffAv + " dv " + party[0].buffDv + "\n");
            // Clearing foes and actors and returning to Explore ends the test fight.
            foes.Clear(); ClearActors(); state = State.Explore;
        }

        // Runs every event on map 109 in each choice mode and logs what it
        // says, then walks north out of the start cell and takes a shot.
        IEnumerator Whistler(string logPath)
        {
            {
                // The block scope limits the scan's locals, so the walk below uses only the game's
                // own state.
                int mapId = 109;
                MapData map = Array.Find(file.maps, m => m.id == mapId);
                var host = new HealHost();
                var vm = new DwVm(dwData, host);
                var cells = new Dictionary<int, Vector2Int>();
                // Key -1 is added before the scan and runs in slot 0, tied to the start cell at
                // 0,2.
                cells[-1] = new Vector2Int(0, 2);
                for (int y = 0; y < map.height; y++)
                    for (int x = 0; x < map.width; x++)
                    {
                        int n = map.Byte2(x, y);
                        if (n != 0 && !cells.ContainsKey(n)) cells[n] = new Vector2Int(x, y);
                    }
                foreach (var ce in cells)
                {
                    for (int mode = 0; mode < 4; mode++)
                    {
                        host.Mode = mode;
                        host.Text.Length = 0;
                        // Changes is appended to each log line, so clearing it here keeps entries
                        // from earlier runs out.
                        host.Changes.Length = 0;
                        host.Fight = host.Door = false;
                        try
                        {
                            vm.Reset();
                            vm.MaxSteps = 30000;
                            vm.LoadMap(mapId - 70);
                            vm.R[DwVm.RMap] = (byte)(mapId - 70);
                            vm.R[DwVm.RPartySize] = 4;
                            vm.R[DwVm.RY] = (byte)(map.height - 1 - ce.Value.y);
                            vm.R[DwVm.RX] = (byte)ce.Value.x;
                            // Unlike the heal probe, a facing is set and no health, gold or party
                            // size is written; only names are filled in.
                            vm.R[DwVm.RFacing] = 1;
                            for (int i = 0; i < 4; i++)
                                for (int j = 0; j < 6; j++) vm.PartyMem[i * MemberSize + j] = (byte)("Hero 1"[j] | 0x80);
                            vm.RunSlot(ce.Key + 1);
                        }
                        catch (Exception e) { host.Text.Append(" <" + e.Message + ">"); }
                        System.IO.File.AppendAllText(logPath, "map " + mapId + " event " + ce.Key + " at " + ce.Value.x + "," + ce.Value.y + " mode " + mode + ": " + host.Text.ToString().Replace("\r", " ").Replace("\n", " ") + (host.Door ? " [door/stairs]" : "") + (host.Fight ? " [fight]" : "") + host.Changes + Environment.NewLine);
                    }
                }
                state = State.Explore; SetPaused(false); tourHideHud = false;
                // After the VM runs, the real map is loaded so the walk happens in the live game.
                LoadMap(Array.FindIndex(file.maps, m => m.id == 109), -1, -1);
            }
            // Any running script is aborted so it cannot move the party before the position is
            // set.
            AbortScript();
            state = State.Explore;
            // Placing the party at 0,2 facing direction 0 and snapping camera position and
            // rotation skips the usual move easing.
            gx = 0; gy = 2; dir = 0;
            targetPos = EyePos(0, 2);
            targetYaw = yaw = 0f;
            cam.transform.position = targetPos;
            cam.transform.rotation = Quaternion.identity;
            yield return new WaitForSecondsRealtime(0.5f);
            // One step in direction 0 moves the party north from the start cell.
            Step(0);
            yield return new WaitForSecondsRealtime(1f);
            // The log shows the position after one second and the last message line, or "-" if the
            // log is empty.
            System.IO.File.AppendAllText(logPath, "walk north from 0,2 on map 109: now at " + gx + "," + gy + ", last message: " + (log.Count > 0 ? log[log.Count - 1] : "-") + Environment.NewLine);
            yield return ShotTo("E:/Unity/DragonWars/Tour/closet_out.png");
            yield return null;
        }
    }
}
