/*
 * Draws the exploration screen with Unity's immediate-mode GUI: info panels, a minimap window cut
 * from a padded texture, the party cards, the message log, and then the chart, journal, beat and
 * help overlays on top. It also rearranges gear on the character sheet. One action sorts a single
 * hero's pack and another pools and redistributes the whole party's items; both store snapshots in
 * arrangeUndo, which UndoArrange can restore once. The chart of map 70 is a texture painted from
 * the explored grid, and a distance table cached per party position decides which of its named
 * places can be walked to. Chest contents are turned into hex strings for the save and back, with
 * both directions holding a lock on chestStash.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        // ---- exploration HUD ----

        private void DrawHud()
        {
            Box(new Rect(10f, 10f, 300f, 56f));
            GUI.Label(new Rect(20f, 14f, 290f, 24f), "Map " + map.id + "   (" + map.width + " x " + map.height + ")", bold);
            // dir indexes "NESW", so 0 to 3 give north, east, south and west; it must stay in that
            // range for the one-character Substring.
            GUI.Label(new Rect(20f, 36f, 290f, 24f), "Facing " + "NESW".Substring(dir, 1) + "   cell " + gx + "," + gy + "   steps " + steps, small);
            // On map 70 the bar widens from 380 to 480 to fit the extra "T: chart" hint, matching
            // the map check in ChartAvailable.
            Box(new Rect(10f, 70f, map.id == 70 ? 480 : 380, 28f));
            GUI.Label(new Rect(20f, 72f, 470f, 24f), "Gold " + gold + "    Space: visit   C: sheet   P: places   J: journal   F1: help" + (map.id == 70 ? "   T: chart" : ""), small);
            if (placesOpen)
                DrawPlaces();
            DrawInteractHint();

            // Minimap: a 15-cell window around the party; the texture has a 9-cell border.
            Rect mini = new Rect(1064f, 14f, 200f, 200f);
            Box(new Rect(mini.x - 6f, mini.y - 6f, mini.width + 12f, mini.height + 12f));
            // The minimap texture is the map plus MiniPad cells on every side, so its size in
            // cells is width + 2 * MiniPad by height + 2 * MiniPad.
            int texW = map.width + 2 * MiniPad;
            int texH = map.height + 2 * MiniPad;
            int half = 7;
            int span = 2 * half + 1;
            // The window starts half cells left of the party's padded column, so the party sits in
            // the middle of the 15 cells. Y is flipped because texture coordinates count up from
            // the bottom while gy counts down. Example: width 32 and MiniPad 9 give texW 50; at gx
            // 0 the window starts at (0 + 9 - 7) / 50 = 0.04 and spans 15 / 50 = 0.3.
            GUI.DrawTextureWithTexCoords(mini, miniTex, new Rect((float)(gx + MiniPad - half) / texW, 1f - (float)(gy + MiniPad + half + 1) / texH, (float)span / texW, (float)span / texH));

            for (int i = 0; i < party.Length; i++)
                DrawCard(party[i], CardRect(i), IsActing(i));

            Rect logRect = new Rect(904f, 556f, 366f, 154f);
            Box(logRect);
            GUILayout.BeginArea(new Rect(logRect.x + 8f, logRect.y + 6f, logRect.width - 16f, logRect.height - 12f));
            logScroll = GUILayout.BeginScrollView(logScroll);
            // Only the newest 14 of the up to 200 kept lines are laid out.
            for (int i = Mathf.Max(0, log.Count - 14); i < log.Count; i++)
                GUILayout.Label(log[i], small);
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            // These overlays are drawn after everything else so they paint over the HUD.
            DrawChart();
            DrawJournal();
            DrawBeat();
            DrawHelp();
        }

        /// <summary>
        /// Fills the fraction v / max of the bar, clamped to 0..1. Mathf.Max(1, max) keeps a zero
        /// max from dividing by zero. Example: v 30 and max 40 fill 75% of r.width; a negative v
        /// shows an empty bar and any v above max a full one.
        /// </summary>
        private void Meter(Rect r, int v, int max, Texture2D fill)
        {
            GUI.DrawTexture(r, hpBack);
            GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01((float)v / Mathf.Max(1, max)), r.height), fill);
        }

        private void Box(Rect r)
        {
            GUI.DrawTexture(r, panel);
        }

        // A line for the message log; the log panel follows the newest.
        private void Say(string m)
        {
            // Dropping the oldest line caps the log at 200 entries.
            log.Add(m);
            if (log.Count > 200)
                log.RemoveAt(0);
            // GUILayout clamps the oversized scroll offset to the bottom of the content, so the
            // next layout shows the newest line.
            logScroll.y = float.MaxValue;
        }

        // ---- arranging gear on the character sheet ----

        private void SheetSay(string m)
        {
            Say(m);
            sheetNote = m;
            sheetNoteAt = Time.unscaledTime;
        }

        /// <summary>
        /// Restores every snapshot's pack contents and five equipment slots. arrangeUndo is then
        /// null, so only one step can be undone. The detail and give selections are cleared because
        /// the items they point at may now be somewhere else.
        /// </summary>
        private void UndoArrange()
        {
            if (arrangeUndo == null)
                return;
            foreach (ArrangeSnapshot snap in arrangeUndo)
            {
                snap.hero.items.Clear();
                snap.hero.items.AddRange(snap.items);
                snap.hero.weapon = snap.weapon;
                snap.hero.armor = snap.armor;
                snap.hero.shield = snap.shield;
                snap.hero.helm = snap.helm;
                snap.hero.cloak = snap.cloak;
            }
            arrangeUndo = null;
            detailItem = null;
            giveItem = null;
            SheetSay("Gear put back the way it was.");
        }

        /// <summary>
        /// Reorders one hero's pack without changing what is worn. A pack under two items, or one
        /// already in order, returns early and leaves any earlier undo in place.
        /// </summary>
        private void SortGear()
        {
            Hero h = party[sheetHero];
            if (h.items.Count < 2)
            {
                SheetSay(h.name + " is not carrying enough to sort.");
                return;
            }
            ArrangeSnapshot before = new ArrangeSnapshot
            {
                hero = h, items = new List<Item>(h.items), weapon = h.weapon, armor = h.armor,
                shield = h.shield, helm = h.helm, cloak = h.cloak
            };

            // The original index is the final tiebreak, so the comparison never ties. List.Sort is
            // not stable, and without this, equal items could swap places and count as a change.
            Dictionary<Item, int> position = new Dictionary<Item, int>();
            for (int i = 0; i < h.items.Count; i++)
                position[h.items[i]] = i;

            // Weapon 0, armour 1, scroll 2, Dragonstone 3, anything else 4. The tests run in that
            // order, so an item flagged as both weapon and armour counts as a weapon.
            int KindOrder(Item it) => it.isWeapon ? 0 : it.isArmor ? 1 : it.IsScroll ? 2 : it.IsDragonstone ? 3 : 4;

            List<Item> sorted = new List<Item>(h.items);
            sorted.Sort((a, b) =>
            {
                // b is compared with a so that equipped items (true) come before unequipped ones
                // (false).
                int cmp = IsEquipped(h, b).CompareTo(IsEquipped(h, a));
                if (cmp == 0)
                    cmp = KindOrder(a).CompareTo(KindOrder(b));
                // Armour of equal rank is grouped by slot number, and only then by title.
                if (cmp == 0 && a.isArmor && b.isArmor)
                    cmp = a.ArmorSlot.CompareTo(b.ArmorSlot);
                if (cmp == 0)
                    cmp = string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
                if (cmp == 0)
                    return position[a].CompareTo(position[b]);
                return cmp;
            });

            bool changed = false;
            // Items are compared by reference, position by position; both lists hold the same
            // items, so their counts always match.
            for (int i = 0; i < sorted.Count; i++)
            {
                if (sorted[i] != h.items[i])
                {
                    changed = true;
                    break;
                }
            }
            if (!changed)
            {
                SheetSay(h.name + "'s pack is already in order.");
                return;
            }

            // The undo is recorded only once the pack really changes, and it replaces any earlier
            // undo.
            arrangeUndo = new List<ArrangeSnapshot> { before };
            h.items.Clear();
            h.items.AddRange(sorted);
            detailItem = null;
            giveItem = null;
            SheetSay("Sorted " + h.name + "'s pack: worn gear first, then weapons, armour, scrolls, Dragonstones and the rest.");
        }

        /// <summary>
        /// Pools every member's items and hands them out greedily in phases: weapons, armour,
        /// scrolls, Dragonstones, then the rest. Each member may be handed at most PackLimit items.
        /// After that, every pack and slot is rebuilt from the plan. A snapshot of every member is
        /// taken first, replacing the previous undo.
        /// </summary>
        private void AutoArrange()
        {
            const int PackLimit = 12;
            int n = party.Length;
            arrangeUndo = new List<ArrangeSnapshot>();
            foreach (Hero hero in party)
            {
                arrangeUndo.Add(new ArrangeSnapshot
                {
                    hero = hero, items = new List<Item>(hero.items), weapon = hero.weapon, armor = hero.armor,
                    shield = hero.shield, helm = hero.helm, cloak = hero.cloak
                });
            }

            List<Item> all = new List<Item>();
            // Remembers which member each item came from, for Fallback, the rebuild and the count
            // of moved items.
            Dictionary<Item, int> owner = new Dictionary<Item, int>();
            for (int i = 0; i < n; i++)
            {
                foreach (Item it in party[i].items)
                {
                    all.Add(it);
                    owner[it] = i;
                }
            }

            // Where each item goes, and how many items each member has been handed so far.
            Dictionary<Item, int> dest = new Dictionary<Item, int>();
            int[] load = new int[n];

            bool HasRoom(int hero) => load[hero] < PackLimit;

            // Records a destination only while the member's load is under 12. On failure the item
            // stays unassigned and goes back to its owner in the rebuild.
            bool Give(Item it, int hero)
            {
                if (!HasRoom(hero))
                    return false;
                dest[it] = hero;
                load[hero]++;
                return true;
            }

            // The original owner if there is room, else the least loaded member who has some.
            int Fallback(int from)
            {
                if (HasRoom(from))
                    return from;
                int best = from;
                for (int i = 0; i < n; i++)
                {
                    if (HasRoom(i) && (best == from || load[i] < load[best]))
                        best = i;
                }
                return best;
            }

            Dictionary<Item, int> wield = new Dictionary<Item, int>();
            Dictionary<Item, int> wear = new Dictionary<Item, int>();
            int weaponsOn = 0, armourOn = 0, scrollsSent = 0, scrollsKept = 0;

            // Weapons: repeatedly hand out the single biggest improvement over bare fists.
            List<Item> weapons = all.FindAll(it => it.isWeapon);
            bool[] armed = new bool[n];
            // Each pass scores every unassigned weapon for every alive, unarmed member with room,
            // hands out the single largest gain and marks that member armed. The loop ends when no
            // gain exceeds 0.01. Weapons that beat nobody's fists are left for the final pass.
            while (true)
            {
                Item best = null;
                int bestHero = -1;
                float bestGain = 0.01f;
                foreach (Item w in weapons)
                {
                    if (dest.ContainsKey(w))
                        continue;
                    for (int i = 0; i < n; i++)
                    {
                        if (armed[i] || !party[i].Alive || !HasRoom(i))
                            continue;
                        // Members with power count only 60% of the gain. Example: a raw gain of 10
                        // counts as 6 for them, so a member without power gaining 7 gets the
                        // weapon first.
                        float gain = (WeaponScore(w, party[i]) - WeaponScore(Items.Fists, party[i])) * (party[i].maxPower > 0 ? 0.6f : 1f);
                        if (gain > bestGain)
                        {
                            bestGain = gain;
                            best = w;
                            bestHero = i;
                        }
                    }
                }
                if (best == null)
                    break;
                Give(best, bestHero);
                // Recorded so the rebuild equips the weapon on this member; Give has just
                // succeeded, so the item does land there.
                wield[best] = bestHero;
                armed[bestHero] = true;
                weaponsOn++;
            }

            // Armour: the best piece for each slot goes to whoever fights in front.
            List<int> rank = new List<int>();
            for (int i = 0; i < n; i++)
                rank.Add(i);
            // Sorts by FrontRank, highest first. Example: no power, str 15, health 40 scores 1000
            // + 45 + 40 = 1085; with power, str 10, health 30 scores 30 + 30 = 60.
            rank.Sort((a, b) => FrontRank(party[b]).CompareTo(FrontRank(party[a])));
            // For each of the four slots the pieces are sorted by ac, highest first, and dealt
            // down the ranking one per member. A dead or full member is skipped and the piece goes
            // to the next one. Pieces left over when the ranking runs out go to the final pass.
            for (int slot = 0; slot < 4; slot++)
            {
                List<Item> pieces = all.FindAll(it => it.isArmor && it.ArmorSlot == slot);
                pieces.Sort((a, b) => b.ac.CompareTo(a.ac));
                int next = 0;
                foreach (int hero in rank)
                {
                    if (next >= pieces.Count)
                        break;
                    if (party[hero].Alive && HasRoom(hero) && Give(pieces[next], hero))
                    {
                        wear[pieces[next]] = hero;
                        armourOn++;
                        next++;
                    }
                }
            }

            // Scrolls: to the most skilled caster who can still learn the spell.
            foreach (Item scroll in all.FindAll(it => it.IsScroll))
            {
                // A scroll goes to a member with room who knows magic, has a level in the spell's
                // school and lacks the spell. The highest level wins; among equal levels the
                // lighter load wins, and the earliest member wins a full tie. An unknown spell or
                // no candidate leaves the scroll for the final pass and counts it as kept.
                SpellDef spell = Spells.ForScroll(scroll.scroll);
                int target = -1;
                if (spell != null)
                {
                    for (int i = 0; i < n; i++)
                    {
                        Hero hero = party[i];
                        if (!HasRoom(i) || !hero.KnowsMagic || hero.SkillLv(spell.school) == 0 || hero.spells.Contains(spell))
                            continue;
                        if (target < 0
                            || hero.SkillLv(spell.school) > party[target].SkillLv(spell.school)
                            || hero.SkillLv(spell.school) == party[target].SkillLv(spell.school) && load[i] < load[target])
                            target = i;
                    }
                }
                if (target >= 0)
                {
                    Give(scroll, target);
                    scrollsSent++;
                }
                else
                {
                    scrollsKept++;
                }
            }

            // Dragonstones: to the least loaded member with power to restore.
            foreach (Item stone in all.FindAll(it => it.IsDragonstone))
            {
                int target = -1;
                for (int i = 0; i < n; i++)
                {
                    if (party[i].maxPower > 0 && HasRoom(i) && (target < 0 || load[i] < load[target]))
                        target = i;
                }
                if (target >= 0)
                    Give(stone, target);
            }

            // Everything still unassigned goes to its owner or, if the owner is full, through
            // Fallback to the lightest member with room.
            foreach (Item it in all)
            {
                if (!dest.ContainsKey(it))
                    Give(it, Fallback(owner[it]));
            }

            int moved = 0;
            // Every slot is emptied, so anything worn before but not in the plan ends up carried,
            // not worn.
            foreach (Hero hero in party)
            {
                hero.items.Clear();
                hero.weapon = null;
                hero.armor = null;
                hero.shield = null;
                hero.helm = null;
                hero.cloak = null;
            }
            // Refills the packs in pooled order, so each pack keeps the relative order its items
            // had, taken member by member.
            foreach (Item it in all)
            {
                int to = dest.ContainsKey(it) ? dest[it] : owner[it];
                party[to].items.Add(it);
                if (to != owner[it])
                    moved++;
                // An item is equipped only if its planned wielder or wearer is the member it
                // actually landed with.
                if (wield.TryGetValue(it, out int wielder) && wielder == to)
                    party[to].weapon = it;
                if (wear.TryGetValue(it, out int wearer) && wearer == to)
                    party[to].Wear(it);
            }

            detailItem = null;
            giveItem = null;
            // Each count picks a singular or plural word. Example: weaponsOn 1 gives "1 weapon"
            // and armourOn 3 gives "3 armour pieces".
            string msg = "Gear sorted: " + weaponsOn + " weapon" + (weaponsOn == 1 ? "" : "s") + " and " + armourOn + " armour piece" + (armourOn == 1 ? "" : "s") + " put on, " + moved + " item" + (moved == 1 ? "" : "s") + " changed hands";
            if (scrollsSent > 0)
                msg = msg + ", " + scrollsSent + " scroll" + (scrollsSent == 1 ? "" : "s") + " sent to a caster who can learn " + (scrollsSent == 1 ? "it" : "them");
            if (scrollsKept > 0)
                msg = msg + "; " + scrollsKept + " scroll" + (scrollsKept == 1 ? "" : "s") + " nobody can use yet stayed put";
            SheetSay(msg + ".");
        }

        // Fighters before casters, then the strongest and toughest.
        private static float FrontRank(Hero h)
        {
            // Any member without power gets a flat 1000, then three times strength plus maximum
            // health is added.
            return (h.maxPower > 0 ? 0f : 1000f) + h.str * 3f + h.maxHealth;
        }

        // ---- the chart of Dilmun ----  (map 70 only)

        private bool ChartAvailable
        {
            // Needs a loaded map with id 70 while exploring; the HUD's "T: chart" hint uses the
            // same map test.
            get { return map != null && map.id == 70 && state == State.Explore; }
        }

        private void ChartInput()
        {
            // Leaving map 70 or the explore state closes the chart, so it never reopens by itself.
            if (!ChartAvailable)
            {
                chartOpen = false;
                return;
            }
            if (Input.GetKeyDown(KeyCode.T))
            {
                chartOpen = !chartOpen;
                if (chartOpen)
                {
                    // The texture is repainted on every opening, so cells explored since the last
                    // opening show up.
                    BuildChart();
                    return;
                }
            }
            else if (chartOpen && Input.GetKeyDown(KeyCode.Escape))
            {
                chartOpen = false;
            }
        }

        // Paints the island at 8 pixels a cell: noise-blurred coastlines inked in brown, terrain
        // colours where the party has been and plain paper elsewhere.
        private void BuildChart()
        {
            int w = map.width;
            int h = map.height;
            int texW = w * 8;
            int texH = h * 8;
            // The previous texture is destroyed before being replaced, so its memory is released.
            if (chartTex != null) Destroy(chartTex);
            chartTex = new Texture2D(texW, texH, TextureFormat.RGBA32, false);
            chartTex.filterMode = FilterMode.Bilinear;
            chartTex.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[texW * texH];
            Color[] ground =
            {
                new Color(0.55f, 0.66f, 0.72f), new Color(0.62f, 0.68f, 0.38f), new Color(0.74f, 0.6f, 0.36f),
                new Color(0.5f, 0.6f, 0.34f), new Color(0.42f, 0.52f, 0.3f), new Color(0.62f, 0.6f, 0.55f),
                new Color(0.72f, 0.68f, 0.58f), new Color(0.8f, 0.78f, 0.7f)
            };
            Color paper = new Color(0.9f, 0.82f, 0.62f);
            Color ink = new Color(0.22f, 0.13f, 0.07f);

            // Bits 4 to 6 of Byte1 give a terrain index from 0 to 7 into ground. Index 0 and every
            // cell off the map count as not land.
            Func<int, int, int> cellFt = (cx, cy) =>
                cx < 0 || cy < 0 || cx >= w || cy >= h ? 0 : map.Byte1(cx, cy) >> 4 & 7;
            Func<float, float, float> noise = (a, b) =>
                Mathf.PerlinNoise(a * 0.11f + 7.3f, b * 0.11f + 1.9f);
            // Two noise fields move the sample point by up to about 4.5 pixels each way before the
            // cell lookup, so coastlines wobble instead of following cell squares.
            Func<float, float, bool> land = (fx, fy) =>
            {
                float ox = (noise(fx, fy) - 0.5f) * 9f;
                float oy = (noise(fx + 50f, fy + 20f) - 0.5f) * 9f;
                return cellFt(Mathf.FloorToInt((fx + ox) / 8f), Mathf.FloorToInt((fy + oy) / 8f)) != 0;
            };

            for (int row = 0; row < texH; row++)
            {
                for (int col = 0; col < texW; col++)
                {
                    int cx = col / 8;
                    // Example: texH 256 and row 0 (the texture's bottom) give cy (255) / 8 = 31,
                    // the map's last row.
                    int cy = (texH - 1 - row) / 8;
                    float fy = texH - 1 - row;
                    bool isLand = land(col, fy);
                    int ft = cellFt(cx, cy);
                    // Unexplored land is painted as pale paper; the bounds test guards the
                    // explored lookup.
                    bool seen = cx < w && cy < h && explored[cx, cy];
                    // Adds fine grain of about ±0.05 and coarse mottling of about ±0.08, applied
                    // to red and green and at 80% to blue.
                    float grain = (noise(col * 1.7f, fy * 1.7f) - 0.5f) * 0.1f + (noise(col * 0.18f, fy * 0.18f) - 0.5f) * 0.16f;

                    Color c;
                    if (!isLand)
                    {
                        c = Color.Lerp(paper, ground[0], 0.5f);
                        // Sparse hatch strokes on the water: one in nine diagonal bands, and only
                        // where a third noise sample exceeds 0.5.
                        if ((col / 5 + (int)fy / 3) % 9 == 0 && noise(col * 0.5f, fy * 0.5f) > 0.5f)
                            c = Color.Lerp(c, ink, 0.12f);
                    }
                    else
                    {
                        c = seen ? Color.Lerp(paper, ground[ft], 0.62f) : Color.Lerp(paper, new Color(0.96f, 0.9f, 0.74f), 0.5f);
                    }

                    bool edge = false;
                    // A pixel is on an edge when the land test changes two pixels away in any of
                    // the four directions. The land side is inked at 80% and the water side at
                    // 12%.
                    for (int k = 0; k < 4; k++)
                    {
                        float dx = k == 0 ? 2f : k == 1 ? -2f : 0f;
                        float dy = k == 2 ? 2f : k == 3 ? -2f : 0f;
                        if (land(col + dx, fy + dy) != isLand)
                            edge = true;
                    }
                    if (edge)
                        c = Color.Lerp(c, ink, isLand ? 0.8f : 0.12f);

                    c = new Color(Mathf.Clamp01(c.r + grain), Mathf.Clamp01(c.g + grain), Mathf.Clamp01(c.b + grain * 0.8f), 1f);
                    // Pixels are stored row by row from the texture's bottom row, the order
                    // SetPixels32 expects.
                    pixels[row * texW + col] = c;
                }
            }
            chartTex.SetPixels32(pixels);
            // Apply uploads the pixel data to the GPU; without it the drawn texture would not show
            // the new pixels.
            chartTex.Apply();
        }

        /// <summary>
        /// Draws the text in the halo style at six one-pixel offsets, then in ink on top, so it
        /// stays readable over any colour. The caller's GUI.color is put back afterwards.
        /// </summary>
        private static void ChartLabel(Rect r, string t, GUIStyle ink, GUIStyle halo)
        {
            Color keep = GUI.color;
            Vector2[] offsets =
            {
                new Vector2(-1f, 0f), new Vector2(1f, 0f), new Vector2(0f, -1f),
                new Vector2(0f, 1f), new Vector2(-1f, -1f), new Vector2(1f, 1f)
            };
            foreach (Vector2 d in offsets)
                GUI.Label(new Rect(r.x + d.x, r.y + d.y, r.width, r.height), t, halo);
            GUI.Label(r, t, ink);
            GUI.color = keep;
        }

        /// <summary>
        /// Draws an ink cross with a 6-pixel square of the kind's colour, dimmed by 15%, on top.
        /// kind is clamped into KindColor's range. Unreachable places use faded brown and grey
        /// instead.
        /// </summary>
        private void ChartMark(Vector2 c, int kind, bool reach)
        {
            GUI.color = reach ? ChartInk : new Color(0.2f, 0.11f, 0.05f, 0.4f);
            GUI.DrawTexture(new Rect(c.x - 5f, c.y - 1f, 10f, 3f), white);
            GUI.DrawTexture(new Rect(c.x - 1f, c.y - 5f, 3f, 10f), white);
            GUI.color = reach ? KindColor[Mathf.Clamp(kind, 0, KindColor.Length - 1)] * new Color(0.85f, 0.85f, 0.85f, 1f) : new Color(0.55f, 0.5f, 0.4f);
            GUI.DrawTexture(new Rect(c.x - 3f, c.y - 3f, 6f, 6f), white);
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws full arms of length 2r and diagonal arms of 1.2r, rotated 45 degrees about c. It
        /// restores GUI.matrix so later drawing is not rotated, then adds a red tip and "N" above
        /// the north arm.
        /// </summary>
        private void ChartCompass(Vector2 c, float r)
        {
            GUI.color = ChartInk;
            GUI.DrawTexture(new Rect(c.x - 1f, c.y - r, 3f, r * 2f), white);
            GUI.DrawTexture(new Rect(c.x - r, c.y - 1f, r * 2f, 3f), white);
            Matrix4x4 keep = GUI.matrix;
            GUIUtility.RotateAroundPivot(45f, c);
            GUI.DrawTexture(new Rect(c.x - 1f, c.y - r * 0.6f, 2f, r * 1.2f), white);
            GUI.DrawTexture(new Rect(c.x - r * 0.6f, c.y - 1f, r * 1.2f, 2f), white);
            GUI.matrix = keep;
            GUI.color = new Color(0.7f, 0.15f, 0.1f);
            GUI.DrawTexture(new Rect(c.x - 4f, c.y - r - 7f, 8f, 8f), white);
            GUI.color = Color.white;
            GUI.Label(new Rect(c.x - 10f, c.y - r - 26f, 20f, 18f), "N", inkStyle);
        }

        // A place label cut down to its name: "Enter Purgatory ahead." -> "Purgatory".
        private static string ChartName(string l)
        {
            if (string.IsNullOrEmpty(l))
                return "";
            l = l.Trim().TrimEnd(',', '.', ':', '?', '!');
            foreach (string prefix in new[] { "Enter ", "Approach ", "Leave ", "Go to " })
            {
                if (l.StartsWith(prefix))
                    l = l.Substring(prefix.Length);
            }
            int ahead = l.IndexOf(" ahead", StringComparison.OrdinalIgnoreCase);
            if (ahead > 0)
                l = l.Substring(0, ahead);
            l = l.Trim().TrimEnd(',', '.');
            if (l.Length == 0)
                return "";
            return char.ToUpperInvariant(l[0]) + l.Substring(1);
        }

        /// <summary>
        /// Darkens the 1280x720 GUI area and scales the map to fit 1100 by 540. Example: a 64x32
        /// map gives min(17.19, 16.875) = 16.875, a 1080x540 sheet starting at x 100.
        /// </summary>
        private void DrawChart()
        {
            if (!chartOpen || !ChartAvailable)
                return;
            if (chartTex == null)
                BuildChart();

            GUI.color = new Color(0f, 0f, 0f, 0.8f);
            GUI.DrawTexture(new Rect(0f, 0f, 1280f, 720f), white);
            GUI.color = Color.white;
            float scale = Mathf.Min(1100f / map.width, 540f / map.height);
            Rect sheet = new Rect((1280f - map.width * scale) / 2f, 70f, map.width * scale, map.height * scale);

            // The bold centred ink style is created once and reused by the compass.
            if (inkStyle == null)
            {
                inkStyle = new GUIStyle(small) { fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
                inkStyle.normal.textColor = ChartInk;
            }
            GUIStyle labelInk = new GUIStyle(small) { fontStyle = FontStyle.Bold };
            labelInk.normal.textColor = ChartInk;
            GUIStyle labelHalo = new GUIStyle(labelInk);
            labelHalo.normal.textColor = new Color(0.93f, 0.86f, 0.68f);

            // Frame, then the painted sheet.
            GUI.color = new Color(0.28f, 0.17f, 0.09f);
            GUI.DrawTexture(new Rect(sheet.x - 12f, sheet.y - 12f, sheet.width + 24f, sheet.height + 24f), white);
            GUI.color = new Color(0.55f, 0.38f, 0.18f);
            GUI.DrawTexture(new Rect(sheet.x - 6f, sheet.y - 6f, sheet.width + 12f, sheet.height + 12f), white);
            GUI.color = Color.white;
            GUI.DrawTexture(sheet, chartTex);
            GUI.Label(new Rect(sheet.x, 20f, sheet.width, 32f), "The Chart of Dilmun - click a named place to set out for it; pale ones lie across the water   (T / Esc: close)", small);
            ChartCompass(new Vector2(sheet.xMax - 52f, sheet.yMax - 62f), 30f);

            // The distance table is recomputed only after the party moves. An entry of
            // int.MaxValue at y * width + x marks a cell that cannot be reached.
            if (chartDist == null || chartFrom.x != gx || chartFrom.y != gy)
            {
                int[] prev;
                Distances(gx, gy, -1, -1, out chartDist, out prev);
                chartFrom = new Vector2Int(gx, gy);
            }

            HashSet<string> named = new HashSet<string>();
            Place hover = null;
            bool hoverReach = false;
            foreach (Place l in places)
            {
                // Unexplored, unlabelled and passage places get no mark. Places whose shortened
                // names repeat are skipped, so only the first one in places order is drawn.
                if (!explored[l.x, l.y] || string.IsNullOrEmpty(l.label) || l.label == "passage" || l.label == "Passage")
                    continue;
                string name = ChartName(l.label);
                if (name.Length == 0 || !named.Add(name))
                    continue;

                Vector2 at = new Vector2(sheet.x + (l.x + 0.5f) * scale, sheet.y + (l.y + 0.5f) * scale);
                Rect mark = new Rect(at.x - 5f, at.y - 5f, 10f, 10f);
                Rect text = new Rect(at.x + 8f, at.y - 11f, 170f, 22f);
                // The hover area covers the marker and the full label width.
                bool over = new Rect(mark.x - 4f, text.y, text.xMax - mark.x + 4f, text.height).Contains(Event.current.mousePosition);
                bool reach = chartDist[l.y * map.width + l.x] != int.MaxValue;
                ChartMark(at, l.kind, reach);
                // Unreachable labels are faded to 45% alpha, or 70% while hovered.
                GUI.color = !reach ? new Color(1f, 1f, 1f, over ? 0.7f : 0.45f) : Color.white;
                ChartLabel(text, name, labelInk, labelHalo);
                if (over && reach)
                {
                    GUI.color = new Color(0.65f, 0.1f, 0.05f);
                    // The underline assumes about 7.2 pixels per character, capped at the
                    // 170-pixel label width.
                    GUI.DrawTexture(new Rect(text.x + 2f, text.y + 19f, Mathf.Min(text.width, name.Length * 7.2f), 2f), white);
                }
                GUI.color = Color.white;
                if (over)
                {
                    hover = l;
                    hoverReach = reach;
                }
            }

            // The party's own square.
            Vector2 you = new Vector2(sheet.x + (gx + 0.5f) * scale, sheet.y + (gy + 0.5f) * scale);
            GUI.color = ChartInk;
            GUI.DrawTexture(new Rect(you.x - 8f, you.y - 8f, 16f, 16f), white);
            GUI.color = new Color(0.8f, 0.15f, 0.08f);
            GUI.DrawTexture(new Rect(you.x - 6f, you.y - 6f, 12f, 12f), white);
            GUI.color = Color.white;
            ChartLabel(new Rect(you.x + 10f, you.y - 11f, 120f, 22f), "Your party", labelInk, labelHalo);

            // Only a left click on a hovered place acts: a reachable place closes the chart and
            // starts the walk, while any other place shows a note for 3.5 seconds. Using the event
            // stops the click from reaching other controls.
            if (hover != null && Event.current.type == EventType.MouseDown && Event.current.button == 0)
            {
                if (hoverReach)
                {
                    chartOpen = false;
                    WalkTo(hover, false);
                }
                else
                {
                    chartNote = "You cannot get to " + ChartName(hover.label) + " from here - it lies across the water.";
                    chartNoteUntil = Time.unscaledTime + 3.5f;
                    Sfx.Play("whoosh", 0.3f, 0.6f);
                }
                Event.current.Use();
            }

            // The note stays visible until the unscaled time passes chartNoteUntil.
            if (chartNote.Length > 0 && Time.unscaledTime < chartNoteUntil)
            {
                Rect note = new Rect(sheet.x + 40f, sheet.yMax - 52f, sheet.width - 80f, 34f);
                GUI.color = new Color(0.16f, 0.09f, 0.05f, 0.92f);
                GUI.DrawTexture(note, white);
                GUI.color = Color.white;
                GUIStyle noteStyle = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
                noteStyle.normal.textColor = new Color(1f, 0.9f, 0.6f);
                GUI.Label(note, chartNote, noteStyle);
            }
        }

        // ---- chests in the save file ----

        private static string Hex(byte[] b)
        {
            // Two lowercase hex digits per byte; example: {0x0A, 0xFF} gives "0aff".
            StringBuilder sb = new StringBuilder(b.Length * 2);
            foreach (byte x in b)
                sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        private static byte[] Unhex(string s)
        {
            // Odd-length input drops its last character. A non-hex pair makes Convert.ToByte
            // throw, which ChestsFromSave catches.
            byte[] bytes = new byte[s.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return bytes;
        }

        /// <summary>
        /// Copies each non-empty chest into parallel arrays, with record i's hex string in recs[i]
        /// and its quantity in qty[i]. The lock guards against changes to chestStash from other
        /// code that locks it.
        /// </summary>
        private SaveChest[] ChestsToSave()
        {
            List<SaveChest> list = new List<SaveChest>();
            lock (chestStash)
            {
                foreach (KeyValuePair<string, List<StashItem>> kv in chestStash)
                {
                    if (kv.Value.Count == 0)
                        continue;
                    SaveChest chest = new SaveChest { key = kv.Key, recs = new string[kv.Value.Count], qty = new int[kv.Value.Count] };
                    for (int i = 0; i < kv.Value.Count; i++)
                    {
                        chest.recs[i] = Hex(kv.Value[i].rec);
                        chest.qty[i] = kv.Value[i].qty;
                    }
                    list.Add(chest);
                }
            }
            return list.ToArray();
        }

        private void ChestsFromSave(SaveChest[] chests)
        {
            lock (chestStash)
            {
                // The stash is cleared first, so a null array restores no chests at all.
                chestStash.Clear();
                if (chests == null)
                    return;
                foreach (SaveChest chest in chests)
                {
                    if (chest == null || chest.key == null || chest.recs == null || chest.qty == null)
                        continue;
                    List<StashItem> items = new List<StashItem>();
                    // Only pairs present in both arrays are read, so any extra records or
                    // quantities are ignored.
                    for (int i = 0; i < chest.recs.Length && i < chest.qty.Length; i++)
                    {
                        try
                        {
                            byte[] rec = Unhex(chest.recs[i]);
                            // A record is kept only if it is exactly ItemSize bytes with a
                            // positive quantity.
                            if (rec.Length == ItemSize && chest.qty[i] > 0)
                                items.Add(new StashItem { rec = rec, qty = chest.qty[i] });
                        }
                        catch (Exception)
                        {
                            // A damaged record is skipped.
                        }
                    }
                    if (items.Count > 0)
                        chestStash[chest.key] = items;
                }
            }
        }

        /// <summary>
        /// Matches the weapon and the four worn slots by exact, case-sensitive name; a null hero
        /// gives false.
        /// </summary>
        private static bool WearsName(Hero h, string name)
        {
            if (h == null)
                return false;
            if (h.weapon != null && h.weapon.name == name)
                return true;
            for (int slot = 0; slot < 4; slot++)
            {
                Item worn = h.WornIn(slot);
                if (worn != null && worn.name == name)
                    return true;
            }
            return false;
        }
    }
}
