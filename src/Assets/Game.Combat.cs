/*
 * Handles chests you can store items in and the turn-based battle screen. A chest visit loops a
 * menu in ChestSession. ChestPut moves a raw item record out of a member's pack bytes in PartyMem
 * into chestStash, which is keyed by map and cell and guarded by lock. ChestTake moves a record
 * back into the first free slot. A fight starts in StartCombat. It sizes the stage with
 * ComputeStage and frames the camera with ComputeCombatCamera before SpawnActors places the foes,
 * then BuildOrder and NextActor walk the party's turns until EnemyPhaseRoutine runs the foes and
 * starts the next round.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game
    {
        // ---------------- chests ----------------

        // Slots of a member's pack that may go into a chest: the first copy
        // of anything the member wears stays with them.
        List<int> StowableSlots(DwVm v, int i, out int carried)
        {
            var slots = new List<int>();
            byte[] b = v.PartyMem;
            int baseOff = i * MemberSize;
            carried = 0;
            var firstOf = new Dictionary<string, int>();
            Hero h = i < party.Length ? party[i] : null;
            for (int s = 0; s < ItemSlots; s++)
            {
                int off = baseOff + ItemOff + s * ItemSize;
                // A record whose byte 11 is zero counts as an empty slot here and throughout the
                // chest code.
                if (b[off + 11] == 0) continue;
                carried++;
                string name = RecordName(b, off);
                // firstOf remembers the first slot of each name, so only that slot is held back
                // for a worn item. With two Swords and one worn, the second Sword can still go in.
                bool first = !firstOf.ContainsKey(name);
                if (first) firstOf[name] = s;
                if (!(WearsName(h, name) & first)) slots.Add(s);
            }
            return slots;
        }

        // Shows the text and waits for one of the keys; Escape and Enter come
        // back as themselves.
        char ChestAsk(ScriptHost host, string text, string keys)
        {
            // Each allowed key becomes a single-key menu entry whose range is just that character.
            var spec = new DwMenuSpec { Flags = 32768 };
            foreach (char k in keys)
                spec.Entries.Add(new DwMenuEntry { Kind = DwMenuKind.Key, Lo = k, Hi = k });
            // Any answer that is not a listed key, Escape or Enter redraws the text and asks
            // again.
            while (true)
            {
                host.ClearText();
                host.Print(text);
                int r = host.Menu(spec);
                if (r == 155) return ChestEsc;
                if (r == 141) return '\r';
                // The top bit is masked off and the result upper-cased, so a lower-case press
                // matches an upper-case key in the list.
                char c = char.ToUpperInvariant((char)(r & 127));
                if (keys.IndexOf(c) >= 0) return c;
            }
        }

        /// <summary>
        /// Asks who puts something in, then which item, then moves it to the stash. Returns the
        /// line for the next menu, or an empty string when cancelled.
        /// </summary>
        string ChestPut(ScriptHost host, DwVm v, string key)
        {
            byte[] b = v.PartyMem;
            // The party-size register is clamped to 1..MaxParty, so a zero or out-of-range
            // register still lists at least one member.
            int count = Mathf.Clamp(v.R[DwVm.RPartySize], 1, MaxParty);
            var menu = new StringBuilder("Who puts something in?\n\n");
            string keys = "";
            for (int m = 0; m < count; m++)
            {
                var slots = StowableSlots(v, m, out _);
                if (slots.Count == 0) continue;
                // Member keys are digits from '1'. The member index is recovered below as who -
                // '1'.
                char k = (char)('1' + m);
                keys += k;
                menu.Append(k).Append(") ").Append(MemberName(b, m * MemberSize)).Append("   (").Append(slots.Count).Append(" can go in)\n");
            }
            if (keys.Length == 0) return "Nobody is carrying anything that can go in.";
            // With only one member able to stow, they are picked without asking.
            char who = keys.Length == 1 ? keys[0] : ChestAsk(host, menu.ToString(), keys);
            if (who == ChestEsc || who == '\r') return "";
            int mem = who - '1';
            var stowable = StowableSlots(v, mem, out _);
            var list = new StringBuilder(MemberName(b, mem * MemberSize) + " puts in what?\n\n");
            string itemKeys = "";
            for (int s = 0; s < ItemSlots; s++)
            {
                int off = mem * MemberSize + ItemOff + s * ItemSize;
                if (b[off + 11] == 0) continue;
                string name = RecordName(b, off);
                if (stowable.Contains(s))
                {
                    // Letters follow the slot index, so they can skip. If slot B is equipped, the
                    // list shows A and C, and what - 'A' gives the slot back directly.
                    char k = (char)('A' + s);
                    itemKeys += k;
                    list.Append(k).Append(") ").Append(name).Append('\n');
                }
                else list.Append("   - ").Append(name).Append("  (equipped)\n");
            }
            char what = ChestAsk(host, list.ToString(), itemKeys);
            if (what == ChestEsc || what == '\r') return "";
            int slot = what - 'A';
            int listOff = mem * MemberSize + ItemOff;
            var rec = new byte[ItemSize];
            // The record is copied out before the pack shifts over it. The later name lookup reads
            // this copy.
            Array.Copy(b, listOff + slot * ItemSize, rec, 0, ItemSize);
            // The rest of the pack closes up over the gap.
            for (int j = slot; j < 11; j++)
                Array.Copy(b, listOff + (j + 1) * ItemSize, b, listOff + j * ItemSize, ItemSize);
            Array.Clear(b, listOff + 11 * ItemSize, ItemSize);
            lock (chestStash)
            {
                if (!chestStash.TryGetValue(key, out var stored))
                {
                    stored = new List<StashItem>();
                    chestStash[key] = stored;
                }
                // Records are matched byte for byte through their hex. Identical records stack by
                // raising qty, and records differing in any byte stay separate entries.
                var same = stored.Find(it => Hex(it.rec) == Hex(rec));
                if (same != null) same.qty++;
                else stored.Add(new StashItem { rec = rec, qty = 1 });
            }
            return MemberName(b, mem * MemberSize) + " puts the " + RecordName(rec, 0) + " in the chest.";
        }

        /// <summary>
        /// Lists the chest's stored entries, asks which one and who takes it, then moves one copy
        /// into that member's first empty slot. Returns the result line or an empty string.
        /// </summary>
        string ChestTake(ScriptHost host, DwVm v, string key)
        {
            byte[] b = v.PartyMem;
            int count = Mathf.Clamp(v.R[DwVm.RPartySize], 1, MaxParty);
            List<StashItem> stored;
            lock (chestStash)
                if (!chestStash.TryGetValue(key, out stored)) return "";
            var menu = new StringBuilder("Take which one back?\n\n");
            string keys = "";
            lock (chestStash)
                for (int q = 0; q < stored.Count && q < 26; q++)
                {
                    char k = (char)('A' + q);
                    keys += k;
                    menu.Append(k).Append(") ").Append(RecordName(stored[q].rec, 0));
                    if (stored[q].qty > 1) menu.Append("   x").Append(stored[q].qty);
                    menu.Append('\n');
                }
            if (keys.Length == 0) return "";
            char pick = ChestAsk(host, menu.ToString(), keys);
            if (pick == ChestEsc || pick == '\r') return "";
            int index = pick - 'A';
            var who = new StringBuilder("Who takes it?\n\n");
            string whoKeys = "";
            for (int m = 0; m < count; m++)
            {
                int free = 0;
                for (int s = 0; s < ItemSlots; s++)
                    if (b[m * MemberSize + ItemOff + s * ItemSize + 11] == 0) free++;
                char k = (char)('1' + m);
                if (free > 0)
                {
                    whoKeys += k;
                    who.Append(k).Append(") ").Append(MemberName(b, m * MemberSize)).Append("   (").Append(free).Append(" free)\n");
                }
                else who.Append("   - ").Append(MemberName(b, m * MemberSize)).Append("  (pack is full)\n");
            }
            if (whoKeys.Length == 0) return "Everyone is carrying too much.";
            // With one member who has room, that member takes the item without being asked.
            char taker = whoKeys.Length == 1 ? whoKeys[0] : ChestAsk(host, who.ToString(), whoKeys);
            if (taker == ChestEsc || taker == '\r') return "";
            int mem = taker - '1';
            byte[] rec;
            lock (chestStash)
            {
                // The index is checked again under the lock after the menus. If it is past the end
                // of the list, nothing is taken.
                if (index >= stored.Count) return "";
                // A clone goes into the pack so the stash entry keeps its own bytes while qty
                // stays above zero.
                rec = (byte[])stored[index].rec.Clone();
                // One copy leaves the stash, and the entry is dropped when its count reaches zero.
                if (--stored[index].qty <= 0) stored.RemoveAt(index);
            }
            // whoKeys only held members with a free slot, so this loop finds one for the chosen
            // member.
            for (int s = 0; s < ItemSlots; s++)
            {
                int off = mem * MemberSize + ItemOff + s * ItemSize;
                if (b[off + 11] == 0)
                {
                    Array.Copy(rec, 0, b, off, ItemSize);
                    break;
                }
            }
            return MemberName(b, mem * MemberSize) + " takes the " + RecordName(rec, 0) + ".";
        }

        // True when the chest's event script only hands out item lists that
        // are already used up.
        public static bool ChestListEmpty(DwVm v, DwData data, int resource, int ev)
        {
            // Returns false if the resource has no code or slot ev + 1 starts outside it.
            byte[] code = v.Mem(resource);
            if (code == null) return false;
            int start = v.SlotOffset(resource, ev + 1);
            if (start < 0 || start >= code.Length) return false;
            bool found = false, allEmpty = true;
            // Scans at most 400 bytes from the slot start for byte 88, then 11, a kind byte of 12
            // or 15, then 0. The list byte sits at p + 8, after an encoded text for kind 12.
            for (int p = start; p + 8 < code.Length && p < start + 400; p++)
            {
                if (code[p] != 88 || code[p + 1] != 11 || code[p + 3] != 0) continue;
                int kind = code[p + 2];
                if (kind != 12 && kind != 15) continue;
                int at = p + 8;
                if (kind == 12)
                {
                    data.DecodeText(code, at, out int len);
                    at += len;
                }
                if (at < code.Length)
                {
                    found = true;
                    // A list byte of 255 counts as used up. Any other value makes the chest not
                    // empty.
                    if (code[at] != 255) allEmpty = false;
                }
            }
            // Both must hold: at least one list found and every found list at 255. A script with
            // no matches gives false.
            return found & allEmpty;
        }

        /// <summary>
        /// Runs one visit to the chest at cell x, y. It loops the menu until the party leaves, or
        /// hands over to the cell's own script when the chest is opened.
        /// </summary>
        internal void ChestSession(int x, int y, bool spent, int ev)
        {
            ScriptHost host = sh;
            DwVm v = vm;
            // Each cell of each map has its own stash, keyed as map:x:y.
            string key = map.id + ":" + x + ":" + y;
            string last = "";
            // Plain stays on while the menu shows and is turned off before the cell's script runs.
            host.Plain = true;
            // A chest whose item lists are all used up is treated as already spent, and
            // chestToStore is set.
            if (!spent && ChestListEmpty(v, dwData, map.id, ev))
            {
                spent = true;
                chestToStore = true;
            }
            while (true)
            {
                // Counts copies, not entries, so a stack of three adds three.
                int stored = 0;
                lock (chestStash)
                    if (chestStash.TryGetValue(key, out var items))
                        foreach (var it in items) stored += it.qty;
                bool canPut = false;
                int count = Mathf.Clamp(v.R[DwVm.RPartySize], 1, MaxParty);
                for (int m = 0; m < count && !canPut; m++)
                    canPut = StowableSlots(v, m, out _).Count > 0;
                // With nothing to stow, nothing stored and no result to show, the menu is skipped.
                // A spent chest just says it is empty, and an unspent one runs its script at once.
                if (!canPut && stored == 0 && last.Length == 0)
                {
                    host.ClearText();
                    if (spent)
                    {
                        host.Print("An empty chest.\n");
                        return;
                    }
                    host.Plain = false;
                    v.StepOnCell();
                    return;
                }
                var menu = new StringBuilder();
                // The outcome of the last put or take heads the redrawn menu.
                if (last.Length > 0) menu.Append(last).Append("\n\n");
                menu.Append(stored > 0 ? "A chest with things stored in it:" : spent ? "An empty chest:" : "A chest:").Append("\n\n");
                string keys = "";
                if (!spent) { menu.Append("A) Open it\n"); keys += "A"; }
                if (canPut) { menu.Append("B) Put an item in\n"); keys += "B"; }
                if (stored > 0) { menu.Append("C) Take one back (").Append(stored).Append(" stored)\n"); keys += "C"; }
                menu.Append("D) Leave it\n");
                keys += "D";
                char choice = ChestAsk(host, menu.ToString(), keys);
                // Enter picks Open on an unspent chest and Leave on a spent one.
                if (choice == '\r') choice = spent ? 'D' : 'A';
                if (choice == 'A')
                {
                    host.ClearText();
                    host.Plain = false;
                    // host.Seen is cleared under the lock on host.Text before the cell's script
                    // runs.
                    lock (host.Text) host.Seen.Length = 0;
                    v.StepOnCell();
                    return;
                }
                if (choice == 'D' || choice == ChestEsc)
                {
                    host.ClearText();
                    return;
                }
                // Put and take return to this loop, so the party can stow or take several items in
                // one visit.
                last = choice == 'B' ? ChestPut(host, v, key) : ChestTake(host, v, key);
            }
        }

        // ---------------- battle screen ----------------

        Hero Acting => party[order[actor]];
        /// <summary>
        /// True only in combat, while not busy, for the hero whose party index is at the current
        /// turn position.
        /// </summary>
        bool IsActing(int i) => state == State.Combat && !busy && actor >= 0 && actor < order.Length && order[actor] == i;

        // The gui is laid out in 1280x720 units, scaled to the screen height
        // and centred across its width.
        float GuiScale => Screen.height / 720f;
        /// <summary>
        /// Leftover width is split evenly on both sides. At 2560x1080 the scale is 1.5, the gui
        /// spans 1920 pixels and starts at x 320.
        /// </summary>
        float GuiOffsetX => (Screen.width - 1280f * GuiScale) * 0.5f;
        /// <summary>
        /// Gui y grows downward and screen y upward, hence the flip against Screen.height.
        /// </summary>
        Vector2 GuiToScreen(Vector2 g) => new Vector2(GuiOffsetX + g.x * GuiScale, Screen.height - g.y * GuiScale);
        /// <summary>
        /// The inverse of GuiToScreen, so the two round-trip a point.
        /// </summary>
        Vector2 ScreenToGui(Vector3 s) => new Vector2((s.x - GuiOffsetX) / GuiScale, (Screen.height - s.y) / GuiScale);

        // Party cards: four along the bottom, the rest down the right side.
        static Rect CardRect(int i)
        {
            // Members from index 4 stack in a right-hand column from y 232, 68 units apart.
            if (i >= 4) return new Rect(1004f, 232 + (i - 4) * 68, 262f, 62f);
            // Cards 0 to 3 start at x 10, 232, 454 and 676 along the bottom.
            return new Rect(10 + i * 222, 598f, 214f, 112f);
        }
        static Vector2 CardCentre(int i)
        {
            Rect r = CardRect(i);
            // Bottom cards use a fixed y of 640, above their rect centre of 654. Side cards use
            // their true centre.
            return new Vector2(r.center.x, i < 4 ? 640f : r.center.y);
        }

        Vector3 HeroFxPos(int i)
        {
            // Effects appear 30 gui units above the card point, 2.2 world units in front of the
            // camera.
            Vector2 g = GuiToScreen(CardCentre(i) + new Vector2(0, -30));
            return cam.ScreenToWorldPoint(new Vector3(g.x, g.y, 2.2f));
        }
        /// <summary>
        /// Returns null when no actor was spawned for the monster.
        /// </summary>
        FoeActor ActorOf(Monster m) => actors.Find(a => a != null && a.foe == m);
        Vector3 FoePos(Monster m)
        {
            var a = ActorOf(m);
            // Without an actor, a point FoeDepth straight ahead stands in. Either way the result
            // is pulled 0.3 times foeK toward the camera.
            return (a != null ? a.Home : cam.transform.position + cam.transform.forward * FoeDepth)
                + cam.transform.forward * -0.3f * foeK;
        }
        Vector2 FoeGui(Monster m, float below)
        {
            var a = ActorOf(m);
            // A negative below raises the point. FoeHurt's -0.6 puts numbers 0.6 times foeK above
            // the foe's home.
            Vector3 p = (a != null ? a.Home : cam.transform.position + cam.transform.forward * FoeDepth)
                + Vector3.down * below * foeK;
            return ScreenToGui(cam.WorldToScreenPoint(p));
        }

        // Battle damage numbers drifting up from a point; gui space so they
        // share the card coordinates of the party panel.
        void Float(string text, Vector2 gui, Color c, bool still = false)
            => floaters.Add(new Floater { text = text, pos = gui, color = c, still = still });

        /// <summary>
        /// Runs every frame of combat: auto-fight first, then the timers for card flashes, floating
        /// numbers and camera shake count down.
        /// </summary>
        void CombatTick()
        {
            AutoFightTick();
            float dt = Time.deltaTime;
            for (int i = 0; i < heroFlash.Length; i++)
                heroFlash[i] = Mathf.Max(0f, heroFlash[i] - dt);
            // Walks backward so RemoveAt does not skip the next entry. Floaters older than 1.3
            // seconds go, and the rest are written back aged.
            for (int i = floaters.Count - 1; i >= 0; i--)
            {
                var f = floaters[i];
                f.age += dt;
                if (f.age > 1.3f) floaters.RemoveAt(i);
                else floaters[i] = f;
            }
            if (shakeT > 0f)
            {
                shakeT -= dt;
                // The jitter shrinks linearly with shakeT from 0.025 at 0.3 seconds. Once shakeT
                // runs out, the camera lands on its rest position with no jitter.
                cam.transform.position = targetPos + (state == State.Combat ? CombatOffset : Vector3.zero)
                            + (shakeT > 0 ? UnityEngine.Random.insideUnitSphere * 0.025f * (shakeT / 0.3f)
                               : Vector3.zero);
            }
        }

        // Foes right in front and either side; the sides only where the
        // passage is open there.
        void ComputeStage()
        {
            // How far ahead the foe has room to stand.
            int open = 0; int cx = gx, cy = gy;
            // Counts at most 2 open cells ahead.
            while (open < 2 && !Blocked(cx, cy, dir))
            {
                cx += Dx[dir]; cy += Dy[dir]; open++;
            }
            // With 0, 1 or 2 open cells this gives 0.65 raised to 0.9, then 2.65, then 4.65, each
            // capped at FoeDepth.
            stageDepth = Mathf.Clamp(1f + open * 2f - 0.35f, 0.9f, FoeDepth);
            // foeK scales foe size, spacing and offsets to the shallower stage.
            foeK = stageDepth / FoeDepth;
            // Pitches down toward a point 0.72 times foeK high at the stage depth, kept between 0
            // and 45 degrees.
            combatPitch = Mathf.Clamp(Mathf.Atan2(targetPos.y + CrouchOffset.y - 0.72f * foeK, stageDepth) * Mathf.Rad2Deg, 0f, 45f);

            // A side is open only when no wall blocks it for as far as the
            // foes can stand.
            stageLeft = stageRight = true;
            cx = gx; cy = gy;
            // Checks the cells out to about half the stage depth. At depth 2.65 that rounds to 1,
            // limited by open.
            int checked_ = Mathf.Min(open, Mathf.RoundToInt(stageDepth / 2f));
            for (int s = 0; s <= checked_; s++)
            {
                // The + binds before &, so this is (dir + 3) & 3, the left-hand wall. dir + 1
                // below gives the right.
                if (Blocked(cx, cy, dir + 3 & 3)) stageLeft = false;
                if (Blocked(cx, cy, dir + 1 & 3)) stageRight = false;
                cx += Dx[dir]; cy += Dy[dir];
            }
            // Capacity is 1 to 3 and caps the foe count in StartCombat.
            stageCapacity = 1 + (stageLeft ? 1 : 0) + (stageRight ? 1 : 0);
        }

        void SpawnActors()
        {
            ClearActors();
            var t = cam.transform;
            var offsets = new List<float>();
            // One foe, or exactly one open side, uses the centre first, then any open side. A
            // single foe therefore always stands in the centre.
            if (foes.Count == 1 || stageLeft != stageRight)
            {
                offsets.Add(0f);
                if (stageLeft) offsets.Add(-1f);
                if (stageRight) offsets.Add(1f);
            }
            else if (stageLeft && stageRight)
            {
                // With both sides open, two foes stand at plus and minus 0.55 and three spread to
                // -1, 0 and 1.
                if (foes.Count == 2) { offsets.Add(-0.55f); offsets.Add(0.55f); }
                else { offsets.Add(-1f); offsets.Add(0f); offsets.Add(1f); }
            }
            else offsets.Add(0f);
            for (int i = 0; i < foes.Count; i++)
            {
                // A foe beyond the offsets reuses the last one. Spacing grows with size above 1:
                // offset 1, foeK 0.5 and size 1.4 give 1.19.
                float side = offsets[Mathf.Min(i, offsets.Count - 1)] * 2f * foeK
                             * Mathf.Max(1f, 0.85f * foes[i].type.size);
                // Height by size, shrunk with a shallow stage but never
                // below 0.8 of it.
                float height = 2.1f * foes[i].type.size * Mathf.Max(foeK, 0.8f);
                var p = new Vector3(targetPos.x, t.position.y, targetPos.z) + t.forward * stageDepth + t.right * side;
                // The actor's height is centred at half its height above y 0.
                p.y = height * 0.5f;
                actors.Add(FoeActor.Create(foes[i], p, cam, height));
            }
        }

        /// <summary>
        /// Destroys every spawned foe object and empties the list. Called before spawning and on
        /// defeat.
        /// </summary>
        void ClearActors() { foreach (var a in actors) if (a != null) Destroy(a.gameObject); actors.Clear(); }

        // The combat view sits at the crouch, pulled back along the facing
        // by combatBack.
        Vector3 CombatOffset
            => CrouchOffset - Quaternion.Euler(0, targetYaw, 0) * Vector3.forward * combatBack;

        // Where the camera sits in a fight: pulled back as far as the open
        // cells behind allow to frame the tallest foe, and where that is not
        // enough the lens widens.
        void ComputeCombatCamera()
        {
            // Starts at 1, so small foes still get room for a size-1 creature.
            float tallest = 1f;
            foreach (var m in foes) tallest = Mathf.Max(tallest, m.type.size);
            float height = 2.1f * tallest * Mathf.Max(foeK, 0.8f);
            // Frames fully when the camera sits 1.7 heights from the foes.
            float standoff = 1.7f * height;           // what full framing needs
            float room = Mathf.Max(0f, standoff - stageDepth);

            // How far the view can pull back through open cells behind.
            int passage = 0; int bx = gx, by = gy; int bd = dir + 2 & 3;
            // Counts at most 2 open cells behind the party, looking the opposite way to dir.
            while (passage < 2 && !Blocked(bx, by, bd)) { bx += Dx[bd]; by += Dy[bd]; passage++; }
            // Backs off only as far as needed, up to 0.85 with no open cell, 2.85 with one, or
            // 4.85 with two.
            combatBack = Mathf.Min(room, passage * 2f + 0.85f);

            float depth = stageDepth + combatBack;
            // When still too close, the field of view widens instead. Height 2.1 at depth 2.5
            // gives about 74 degrees, kept between BaseFov and 105.
            combatFov = depth >= standoff ? BaseFov
                : Mathf.Clamp(2f * Mathf.Atan(0.9f * height / depth) * Mathf.Rad2Deg, BaseFov, 105f);

            float halfTan = Mathf.Tan(combatFov * 0.5f * Mathf.Deg2Rad);
            // Looks down at the foes' mid-height and adds a small extra tilt that grows with the
            // lens width, clamped to -8..45 degrees.
            combatPitch = Mathf.Clamp(
                (Mathf.Atan2(targetPos.y + CrouchOffset.y - 0.5f * height, depth)
                 + Mathf.Atan(0.18f * halfTan)) * Mathf.Rad2Deg,
                -8f, 45f);
        }

        /// <summary>
        /// Runs quick fight from CombatTick, making one attack per call whenever a hero's turn is
        /// waiting.
        /// </summary>
        void AutoFightTick()
        {
            if (!autoFight) return;

            bool foeStanding = foes.Exists(f => f.Alive);
            // Quick fight turns itself off once combat ends or no foe is left alive.
            if (state != State.Combat || !foeStanding) { autoFight = false; return; }
            // Waits while a phase runs, no hero is up, or the player has an action or spell menu
            // open.
            if (busy || actor < 0 || actor >= order.Length || pending != Pending.None || spellMenu) return;

            // Stop short of something bad.
            foreach (var h in party)
            {
                // Integer check for below 35 percent: 34 of 100 health stops quick fight, 35 does
                // not.
                if (h.Alive && h.health * 100 < h.maxHealth * 35)
                { autoFight = false; Say("Quick fight stops: " + h.name + " is badly hurt."); return; }
            }

            // Press on with the most straightforward thing: the drawn weapon.
            pending = Pending.Attack;
            // Hits the living foe with the least hp. OrderBy is stable, so ties go to the earliest
            // in foes, and at least one foe is alive here.
            Resolve(foes.Where(f => f.Alive).OrderBy(f => f.hp).First());
        }

        void Scavenge()
        {
            // Rolls a random item with a 0.12 argument and hands it to the party.
            GiveItem(Items.Random(0.12f));
        }
        static float WeaponScore(Item w, Hero h)
            => (w.dmin + w.dmax) / 2f + h.SkillLv(w.skill) * 1.5f + w.avBonus
               + Mathf.Max(0, h.str - w.strReq) / 3f;

        /// <summary>
        /// Gives the item to the best living member with room, then equips it when it is an
        /// upgrade.
        /// </summary>
        void GiveItem(Item it)
        {
            Hero best = null; float score = float.MinValue;
            foreach (var h in party)
                if (h.Alive && h.items.Count < PackSize)
                {
                    // Weapons go to the highest WeaponScore, which adds average damage, 1.5 per
                    // skill level, the attack bonus and a third of any strength above the
                    // requirement. Anything else goes to the member carrying least. Ties keep the
                    // earlier member.
                    float s = it.isWeapon ? WeaponScore(it, h) : -h.items.Count;
                    if (s > score) { best = h; score = s; }
                }
            // With every living pack full at PackSize, the item is left behind.
            if (best == null) { Say("Your packs are full; you leave the " + it.name + " behind."); return; }
            best.items.Add(it);
            string note = "";
            // A weapon is taken up only when it outscores the current one for the same hero.
            // Armour goes on when that slot is empty or its ac is higher.
            if (it.isWeapon && WeaponScore(it, best) > WeaponScore(best.Weapon, best))
            { best.weapon = it; note = " and takes it up"; }
            else if (it.isArmor && (best.WornIn(it.ArmorSlot) == null || it.ac > best.WornIn(it.ArmorSlot).ac))
            { best.Wear(it); note = " and puts it on"; }
            Say(best.name + " finds " + it.name + note + ".");
            Sfx.Play("found", 0.7f, 1f);
        }

        // ---------------- combat ----------------

        // An encounter waits until the party has finished moving.
        void QueueCombat(string line, MonsterType themed)
        {
            // encounterPending stops a second wait from starting while one is running, and nothing
            // starts outside exploring.
            if (encounterPending || state != State.Explore) return;
            encounterPending = true;
            StartCoroutine(CombatWhenSettled(line, themed));
        }
        IEnumerator CombatWhenSettled(string line, MonsterType themed)
        {
            while (Moving()) yield return null;
            encounterPending = false;
            // The state is checked again, since it may have changed while the party was still
            // moving.
            if (state == State.Explore) StartCombat(line, themed);
        }

        void StartCombat()
            => StartCombat(null, null);
        /// <summary>
        /// Resets the fight state, picks the foes, sizes the stage, places the camera and foes,
        /// then starts the first turn.
        /// </summary>
        void StartCombat(string line, MonsterType themed)
        {
            foes.Clear();
            stepsSinceFight = 0;
            sheetOpen = false;
            autoFight = false;
            allyTurns = 0;
            yaw = targetYaw;
            combatBack = 0f;
            // The camera is placed at the crouch facing straight along targetYaw before the combat
            // framing is applied.
            cam.transform.position = targetPos + CrouchOffset;
            cam.transform.rotation = Quaternion.Euler(0, targetYaw, 0);
            // Most of the time the foe comes from a line of the map's text
            // that names a creature of the bestiary.
            if (themed == null && map.strings != null && UnityEngine.Random.value < 0.7f)
            {
                var genuine = new List<string>();
                foreach (var s in map.strings) if (Bestiary.ForText(s) != null) genuine.Add(s);
                if (genuine.Count > 0)
                {
                    line = genuine[UnityEngine.Random.Range(0, genuine.Count)];
                    themed = Bestiary.ForText(line);
                }
            }

            ComputeStage();
            // 1-3 foes, but never more than the stage holds.
            int count = Mathf.Min(UnityEngine.Random.Range(1, 4), stageCapacity);

            {
                if (themed != null)
                {
                    for (int i = 0; i < count; i++) foes.Add(new Monster(themed));
                    Say(line.Replace("\n", " ").Trim());
                }
                else
                {
                    // Monsters get harder the further in you go.
                    var table = map.id <= 74 ? Bestiary.Surface : Bestiary.Underworld;
                    // The tier rises every 40 steps and every 8 maps past 70. With 100 steps on
                    // map 78 that is 2 + 1 = 3, clamped to the table.
                    int maxTier = Mathf.Clamp(steps / 40 + (map.id - 70) / 8, 0, table.Length - 1);
                    for (int i = 0; i < count; i++)
                        foes.Add(new Monster(table[UnityEngine.Random.Range(0, maxTier + 1)]));
                    Say(foes.Count == 1 ? "A " + foes[0].type.name + " blocks your path!"
                                        : foes.Count + " foes close in!");
                }
                state = State.Combat; pending = Pending.None; spell = null; spellMenu = false;
                busy = false; spellPage = 0;
                // While the cloak lasts, each hero's armour buff is raised to at least 2.
                if (cloakSteps > 0) foreach (var h in party) h.buffAc = Mathf.Max(h.buffAc, 2);
                // The order matters: ComputeStage set stageDepth and foeK, the camera must be in
                // place, and only then does SpawnActors read its position and facing.
                ComputeCombatCamera();
                cam.transform.position = targetPos + CombatOffset;
                SpawnActors();
                // The roar or growl follows the first foe's size.
                Sfx.Play(foes[0].type.size >= 1.1f ? "mroar" : "mgrowl", 0.8f, 1f);
                BuildOrder();
                // NextActor moves actor from -1 to the first conscious hero.
                NextActor();
            }
        }

        void BuildOrder()
        {
            var act = new List<int>();
            for (int i = 0; i < party.Length; i++) if (party[i].Conscious) act.Add(i);
            // Highest dex acts first. Equal dex keeps party order.
            act.Sort((a, b) =>
            {
                int cmp = party[b].dex.CompareTo(party[a].dex);
                return cmp != 0 ? cmp : a.CompareTo(b);
            });
            order = act.ToArray();
            // actor starts at -1 so the next NextActor lands on the first entry.
            actor = -1;
            foreach (var h in party) h.defending = false;
        }
        void NextActor()
        {
            actor++;
            while (actor < order.Length && !party[order[actor]].Conscious) actor++;
            if (actor >= order.Length) EnemyPhase();
        }

        void EnemyPhase()
        {
            StartCoroutine(EnemyPhaseRoutine());
        }
        IEnumerator EnemyPhaseRoutine()
        {
            // busy holds off hero turns and quick fight until the phase ends.
            busy = true;
            yield return new WaitForSeconds(0.3f);

            // Allies strike first; if that finishes the foes, the fight is won.
            if (allyTurns > 0)
            {
                AllyStrike();
                yield return new WaitForSeconds(0.7f);
                // If allies finish every foe, the phase ends in victory before any foe acts.
                if (!foes.Exists(x => x.Alive)) { busy = false; if (state == State.Combat) Victory(); yield break; }
            }

            // Iterates a copy so the list can change during the waits.
            foreach (var foe in foes.ToArray())
            {
                if (!foe.Alive || state != State.Combat) continue;
                // A held foe uses up one of its skipped turns instead of attacking.
                if (foe.skip > 0) { foe.skip--; Say(foe.type.name + " cannot act."); Float("held", FoeGui(foe, -0.6f), new Color(0.75f, 0.85f, 1f)); yield return new WaitForSeconds(0.35f); continue; }
                var alive = new List<Hero>();
                foreach (var h in party) if (h.Conscious) alive.Add(h);
                if (alive.Count == 0) break;
                // Each foe picks a random conscious hero, so two foes can hit the same one.
                Hero target = alive[UnityEngine.Random.Range(0, alive.Count)];

                int ti = Array.IndexOf(party, target);
                var fa = ActorOf(foe);
                if (fa != null) fa.Lunge();
                Sfx.Play(foe.type.size >= 1.1f ? "mroar" : "mgrowl", 0.75f, 1f);
                yield return new WaitForSeconds(0.28f);
                // The swing misses when the roll is above the hit chance from the foe's attack
                // value and the hero's defence.
                if (UnityEngine.Random.value > Rules.HitChance(foe.type.av + foe.avMod, target.Dv))
                {
                    Say(foe.type.name + " swings at " + target.name + " and misses.");
                    Sfx.Play("whoosh", 0.8f, 1f);
                    Float("miss", CardCentre(ti) + new Vector2(0, -40), new Color(0.8f, 0.8f, 0.85f));
                }
                else
                {
                    // A disarmed foe deals 1 or 2. Otherwise damage runs dmin to dmax inclusive.
                    int hit = foe.disarmed ? UnityEngine.Random.Range(1, 3)
                                           : UnityEngine.Random.Range(foe.type.dmin, foe.type.dmax + 1);
                    // TakeHit's return value, not the roll, is what the message and floating
                    // number show.
                    int net = target.TakeHit(hit);
                    Say(foe.type.name + " hits " + target.name + " for " + net
                        + (!target.Alive ? " - " + target.name + " dies!"
                           : !target.Conscious ? " - " + target.name + " is knocked out." : "."));
                    HeroHurt(target, ti, net);
                }
                yield return new WaitForSeconds(0.55f);
            }

            // The fight goes on while anyone is still conscious.
            bool up = false;
            foreach (var h in party) if (h.Conscious) up = true;
            busy = false;
            if (!up)
            {
                // With nobody conscious, the fight ends in defeat and the foes and the running
                // script are cleared.
                state = State.Defeat;
                Say("The party has fallen.");
                ClearActors();
                AbortScript();
                yield break;
            }
            // A new round: the order is rebuilt from whoever is still conscious, and turns start
            // again.
            BuildOrder(); NextActor();
        }

        void HeroHurt(Hero t, int index, int net)
        {
            // The 0.3 second shake matches the 0.3 divisor in CombatTick, so the jitter starts at
            // full size and fades out.
            heroFlash[index] = 0.45f; shakeT = 0.3f;
            Sfx.Play(t.ArmorValue > 0 ? "armorhit" : "punch", 0.9f, 1f);
            Sfx.Play("hgrunt", 0.8f, 1f);
            Vfx.Spawn("Prefabs/Combat/Blood/Red/BloodSplatDirectional", HeroFxPos(index), cam, 0.5f, 4f);
            Float("-" + net, CardCentre(index) + new Vector2(0, -40), new Color(1f, 0.35f, 0.3f));
            // A dead hero gets the death sound and soul effect, and a knocked-out one gets
            // circling stars a little higher.
            if (!t.Alive) { Sfx.Play("mdie", 0.8f, 1.3f); Vfx.Spawn("Prefabs/Combat/Death/Souls/SoulGenericDeath", HeroFxPos(index), cam, 0.6f, 4f); }
            else if (!t.Conscious) Vfx.Spawn("Prefabs/Combat/Brawling/Stun/StunnedCirclingStarsSimple",
                                              HeroFxPos(index) + Vector3.up * 0.3f, cam, 0.5f, 4f);
        }
        /// <summary>
        /// Flashes the foe and shows the damage number above it. A dead foe gets death sounds, an
        /// extra sound when large, a soul effect and its actor's death.
        /// </summary>
        void FoeHurt(Monster m, int dmg)
        {
            var a = ActorOf(m);
            if (a != null) a.Flash();
            Float("-" + dmg, FoeGui(m, -0.6f), new Color(1f, 0.85f, 0.3f));
            if (m.Alive) Sfx.Play("mhurt", 0.85f, 1f);
            else
            {
                Sfx.Play("mdie", 0.9f, 1f);
                if (m.type.size >= 1.1f) Sfx.Play("deathbig", 0.7f, 1f);
                Vfx.Spawn("Prefabs/Combat/Death/Souls/SoulEvilDeath", FoePos(m), cam, 0.8f, 4f);
                if (a != null) a.Die();
            }
        }
    }
}
