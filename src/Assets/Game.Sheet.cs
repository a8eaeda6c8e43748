/*
 * Draws the party sheet and the in-combat spell menu with Unity's immediate-mode GUI, and applies
 * what the player clicks: buying attributes and skills with character points, equipping gear,
 * learning scrolls, using Dragonstones, giving items and bandaging. Because the layout is rebuilt
 * and clicks are tested on every call, the draw methods keep their choices in shared fields of the
 * partial Game class, such as spellPage, invest, sheetHero, detailItem, detailSpell and giveItem.
 * DrawSheet returns at once after any action that reshapes a hero's pack, so the rest of that call
 * never draws from a list that just changed. Floating text, the defeat screen, a logging routine
 * that replays a saved VM state, and the F1 help toggle live here too.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using DragonWars.Vm;

namespace DragonWars
{
    public partial class Game : MonoBehaviour
    {
        /// <summary>
        /// Lists only combat-usable spells, seven to a page, in a box that grows upward from above
        /// m: with 3 spells it is 3*40+44 = 164 px tall and its top sits at m.y - 174.
        /// </summary>
        void DrawSpellMenu(Hero h, Rect m)
        {
            List<SpellDef> list = h.spells.FindAll(sp => sp.InCombat);
            // Ceiling division with a floor of one page: 0 or 7 spells give 1 page, 8 give 2; the
            // clamp pulls spellPage back into range if the list shrank.
            int pages = Mathf.Max(1, (list.Count + 6) / 7);
            spellPage = Mathf.Clamp(spellPage, 0, pages - 1);
            int start = spellPage * 7;
            // n is 0 when no spell is usable in combat, so the box holds only its header row.
            int n = Mathf.Min(7, list.Count - start);
            Rect r = new Rect(m.x, m.y - 10 - n * 40 - 44, m.width, n * 40 + 44);
            Box(r);
            // The invest stepper appears only if some variable spell's school is known; the plus
            // button caps invest at the hero's current power, the minus button floors it at 1.
            if (list.Exists(sp => sp.variable && h.SkillLv(sp.school) > 0))
            {
                GUI.Label(new Rect(r.x + 14, r.y + 8, 200, 26), "Power to invest:", small);
                if (GUI.Button(new Rect(r.x + 150, r.y + 6, 30, 28), "-", button)) invest = Mathf.Max(1, invest - 1);
                GUI.Label(new Rect(r.x + 188, r.y + 8, 30, 26), invest.ToString(), bold);
                if (GUI.Button(new Rect(r.x + 214, r.y + 6, 30, 28), "+", button)) invest = Mathf.Min(h.power, invest + 1);
            }
            if (pages > 1)
            {
                if (GUI.Button(new Rect(r.xMax - 270, r.y + 6, 50, 28), "<", button)) spellPage = Mathf.Max(0, spellPage - 1);
                GUI.Label(new Rect(r.xMax - 216, r.y + 8, 70, 26), (spellPage + 1) + "/" + pages, small);
                if (GUI.Button(new Rect(r.xMax - 176, r.y + 6, 50, 28), ">", button)) spellPage = Mathf.Min(pages - 1, spellPage + 1);
            }
            if (GUI.Button(new Rect(r.xMax - 94, r.y + 6, 80, 28), "Back", button)) spellMenu = false;
            for (int i = 0; i < n; i++)
            {
                SpellDef sp = list[start + i];
                // A variable spell shows invest clamped to 1..MaxInvest, e.g. invest 9 with
                // MaxInvest 4 shows 4, and MaxInvest 0 still shows 1; fixed spells show their own
                // power.
                int amt = sp.variable ? Mathf.Clamp(invest, 1, Mathf.Max(1, h.MaxInvest(sp))) : sp.power;
                // Uncastable spells are drawn greyed out; GUI.enabled is reset after the loop so
                // the controls drawn later stay active.
                GUI.enabled = h.CanCast(sp);
                if (GUI.Button(new Rect(r.x + 14, r.y + 40 + i * 40, r.width - 28, 36),
                    sp.name + "  (" + amt + " pow)   " + sp.note, button)) PickSpell(sp);
            }
            GUI.enabled = true;
        }

        /// <summary>
        /// Each floater rises 55 px per unit of age unless marked still, and fades as alpha = 1.3 -
        /// age: fully opaque up to age 0.3 and gone at 1.3.
        /// </summary>
        void DrawFloaters()
        {
            if (floaters.Count == 0) return;
            // The style is built on first use from GUI.skin, which Unity only lets code read
            // during GUI calls.
            if (floatStyle == null)
                floatStyle = new GUIStyle(GUI.skin.label)
                {
                    fontSize = 30,
                    fontStyle = FontStyle.Bold,
                    alignment = TextAnchor.MiddleCenter,
                    wordWrap = false,
                };
            foreach (var f in floaters)
            {
                // Width is the measured text plus 24 px of padding, but never under 160 px.
                float w = Mathf.Max(160, floatStyle.CalcSize(new GUIContent(f.text)).x + 24);
                Rect r = new Rect(f.pos.x - w / 2, f.pos.y - 18 - (f.still ? 0 : f.age * 55), w, 36);
                float a = Mathf.Clamp01(1.3f - f.age);
                // dark shadow behind, then the colour on top
                floatStyle.normal.textColor = new Color(0, 0, 0, a);
                GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), f.text, floatStyle);
                floatStyle.normal.textColor = new Color(f.color.r, f.color.g, f.color.b, a);
                GUI.Label(r, f.text, floatStyle);
            }
        }

        void DrawDefeat()
        {
            // The tint rectangle reaches far past the layout on both sides, so it also covers the
            // edges of wide screens.
            GUI.DrawTexture(new Rect(-2000, 0, 5300, 720), redTex);
            GUIStyle big = new GUIStyle(title) { fontSize = 40 };
            GUI.Label(new Rect(140, 250, 1000, 80), "The party has fallen", big);
            GUIStyle c = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
            GUI.Label(new Rect(140, 340, 1000, 40), "Press Enter to be dragged back to the start (half your gold is gone)", c);
        }

        /// <summary>
        /// Index 0-4 maps to strength, dexterity, intelligence, spirit and the health bonus, with
        /// costs in the same order as DrawSheet's table; a bad index or too few points returns
        /// false and changes nothing.
        /// </summary>
        bool BuyAttribute(Hero h, int i)
        {
            int[] cost = { Rules.StrCost, Rules.DexCost, Rules.IntCost, Rules.SprCost, Rules.HealthCost };
            if (i < 0 || i > 4 || h.charPoints < cost[i]) return false;
            if (i == 0) h.str++;
            else if (i == 1) h.dex++;
            else if (i == 2) h.intel++;
            else if (i == 3) h.spr++;
            else h.healthBonus++;
            h.charPoints -= cost[i];
            // Derived stats are recomputed after each purchase so the sheet shows the new values
            // on its next draw.
            h.Recompute(false);
            return true;
        }

        /// <summary>
        /// The price depends on the current level; Merchant can never be bought, 20 is the cap, and
        /// the three higher schools need at least one level of Low Magic. DrawSheet's canBuy
        /// repeats these rules, so the two must change together.
        /// </summary>
        bool BuySkill(Hero h, Skill s)
        {
            int lv = h.SkillLv(s);
            int cost = Rules.SkillCost(s, lv);
            bool needsLow = s == Skill.HighMagic || s == Skill.SunMagic || s == Skill.DruidMagic;
            if (s == Skill.Merchant || h.charPoints < cost || lv >= 20 || (needsLow && h.SkillLv(Skill.LowMagic) <= 0)) return false;
            h.skills[s] = lv + 1;
            h.charPoints -= cost;
            h.Recompute(false);
            return true;
        }

        /// <summary>
        /// Builds plain text by item kind: weapon, armour, scroll, Dragonstone, and anything else
        /// as a curio; worn counts both the weapon in hand and worn armour.
        /// </summary>
        string DescribeItem(Hero h, Item it)
        {
            StringBuilder b = new StringBuilder();
            bool worn = it == h.weapon || h.IsWorn(it);
            if (it.isWeapon)
            {
                b.Append("A weapon. Damage " + it.dmin + "-" + it.dmax + ", fought with the " + Rules.SkillName(it.skill) + " skill" +
                    (it.avBonus != 0 ? ", attack value " + (it.avBonus > 0 ? "+" : "") + it.avBonus : "") + ".\n");
                // The bonus is integer division by three: strength 16 against a requirement of 10
                // shows +2, and equal strength shows +0.
                b.Append("Strength above " + it.strReq + " adds bonus damage (" + h.name + " has " + h.str + (h.str < it.strReq ? ", so no bonus" : ", a bonus of +" + ((h.str - it.strReq) / 3)) + ").\n");
                Item cur = h.Weapon;
                // The comparison with the weapon in hand is added only when the described weapon
                // is not that one.
                if (!worn && cur != null) b.Append("The " + cur.Title + " in hand does " + cur.dmin + "-" + cur.dmax + ".\n");
                b.Append(worn ? "In hand now. Unequip goes back to bare fists." : "Equip puts it in hand.");
            }
            else if (it.isArmor)
            {
                // The slot number indexes both the slot names and the hero's worn items.
                int slot = it.ArmorSlot;
                Item cur = h.WornIn(slot);
                b.Append("A " + Item.SlotNames[slot] + ". Adds " + it.ac + " to armour class, so blows land less often and do less harm.\n");
                b.Append("Armour of different kinds stacks: a shield, a helm and a cloak go on over body armour.\n");
                if (cur != null && cur != it) b.Append("The " + cur.Title + " in that place gives AC " + cur.ac + ".\n");
                b.Append(worn ? "Worn now." : "Equip wears it" + (cur != null ? " in place of the " + cur.Title : "") + ".");
            }
            else if (it.IsScroll)
            {
                // ForScroll can return null, which selects the fallback sentence below.
                SpellDef sp = Spells.ForScroll(it.scroll);
                b.Append("A spell scroll. Reading it teaches the spell for good, and the scroll crumbles.\n");
                if (sp != null)
                    b.Append(sp.name + ": " + sp.note + ", costs " + sp.Cost + ". Needs " +
                        (sp.school == Skill.LowMagic ? "Low Magic" : Rules.SkillName(sp.school) + " and Low Magic") +
                        (h.spells.Contains(sp) ? ". " + h.name + " already knows it." : (h.SkillLv(sp.school) > 0 ? ". " + h.name + " has the skill." : ". " + h.name + " does not have the skill yet.")));
                else
                    b.Append("Its magic is not understood yet; that spell is not in this version.");
            }
            else if (it.IsDragonstone)
                b.Append("A Dragonstone. Using it restores a character's Power in full; Power never comes back by itself. It is used up.");
            else
                b.Append("A curio or plot item with no stats. It may matter in the right place: stand there and choose Use here to try it.");
            return b.ToString();
        }

        /// <summary>
        /// Three columns: stats and bandaging at x+20, skills at x+310, items and the detail
        /// read-out at x+780.
        /// </summary>
        void DrawSheet()
        {
            GUI.DrawTexture(new Rect(-2000, -10, 5300, 740), shadeTex);
            Rect frame = new Rect(60, 20, 1160, 670);
            Box(frame);
            Box(frame);
            // one tab per hero, narrowing as the party grows
            float tw = Mathf.Min(146, 928f / Mathf.Max(1, party.Length) - 6);
            // With 4 heroes 928/4 - 6 = 226, so tabs stay at the 146 cap; with 7 they narrow to
            // about 126.6.
            for (int i = 0; i < party.Length; i++)
            {
                // Only the selected hero's tab is tinted with that hero's colour.
                GUI.color = i == sheetHero ? party[i].color : Color.white;
                if (GUI.Button(new Rect(frame.x + 12 + i * (tw + 6), frame.y + 12, tw, 32), party[i].name, button)) sheetHero = i;
            }
            GUI.color = Color.white;
            Hero h = party[sheetHero];
            GUI.Label(new Rect(frame.x + 1000, frame.y + 16, 150, 28), "C / Tab: close", small);
            // These three buttons rearrange every pack, so the call returns before anything is
            // drawn from the old lists.
            if (GUI.Button(new Rect(frame.x + 20, frame.yMax - 50, 190, 36), "Auto-assign Gear", button)) { AutoArrange(); return; }
            if (GUI.Button(new Rect(frame.x + 216, frame.yMax - 50, 130, 36), "Sort Gear", button)) { SortGear(); return; }
            if (arrangeUndo != null && GUI.Button(new Rect(frame.x + 352, frame.yMax - 50, 70, 36), "Undo", button))
            {
                UndoArrange();
                return;
            }
            // The note stays up for 9 seconds of unscaled time, so it still expires while the
            // game's time scale is zero.
            if (sheetNote != null && Time.unscaledTime - sheetNoteAt < 9f)
            {
                // a soft glow behind the note
                GUI.color = new Color(1, 0.85f, 0.4f, 0.14f);
                GUI.DrawTexture(new Rect(frame.x + 432f, frame.yMax - 52f, 708f, 40f), white);
                GUI.color = Color.white;
                GUIStyle gs = new GUIStyle(small) {
                    wordWrap = true, fontSize = 14, fontStyle = FontStyle.Bold
                };
                gs.normal.textColor = new Color(1f, 0.9f, 0.55f);
                GUI.Label(new Rect(frame.x + 440f, frame.yMax - 52f, 692f, 40f), sheetNote, gs);
            }
            float x = frame.x + 20, y = frame.y + 60;
            GUI.Label(new Rect(x, y, 330, 26), "Level " + h.level + "    XP " + h.xp + "/" + h.XpToNext + "    Points " + h.charPoints, bold);
            y += 32;
            string[] an = { "Strength", "Dexterity", "Intelligence", "Spirit", "Health" };
            int[] cost = { Rules.StrCost, Rules.DexCost, Rules.IntCost, Rules.SprCost, Rules.HealthCost };
            for (int i = 0; i < 5; i++)
            {
                // The fifth row shows maxHealth, while buying it raises healthBonus.
                int v = i == 0 ? h.str : i == 1 ? h.dex : i == 2 ? h.intel : i == 3 ? h.spr : h.maxHealth;
                GUI.Label(new Rect(x, y, 190, 24), an[i] + "  " + v, body);
                // The button is greyed out when points are short; BuyAttribute checks the cost
                // again anyway.
                GUI.enabled = h.charPoints >= cost[i];
                if (GUI.Button(new Rect(x + 190, y, 80, 24), "+  (" + cost[i] + ")", small)) BuyAttribute(h, i);
                GUI.enabled = true;
                y += 28;
            }
            y += 8;
            string[] lines = {
                "Health " + h.health + "/" + h.maxHealth, "Stun " + h.stun + "/" + h.maxStun,
                "Power " + h.power + "/" + h.maxPower, "AV " + h.WeaponAv + "   DV " + h.Dv + "   AC " + h.Ac,
                "Weapon: " + h.Weapon.Title, "Worn: " + h.WornText
            };
            foreach (string L in lines)
            { GUI.Label(new Rect(x, y, 270, 24), L, small); y += 22; }
            var small12 = new GUIStyle(small) { fontSize = 12, wordWrap = true };
            small12.normal.textColor = new Color(0.7f, 0.68f, 0.78f);
            GUI.Label(new Rect(x, y - 2, 270, 48),
                "Power is twice Spirit for those who know magic. It never comes back by itself; a Dragonstone restores it.",
                small12);
            y += 52;

            // Picks the living member with the lowest integer health percentage: at 30/60 = 50 and
            // 45/50 = 90 the first is picked, and ties keep the earlier member.
            Hero hurt = null; int hp = 100;
            foreach (var o in party) if (o.Alive && o.health < o.maxHealth)
                {
                    int q = o.health * 100 / o.maxHealth;
                    if (hurt == null || q < hp) { hurt = o; hp = q; }
                }
            int bl = h.SkillLv(Skill.Bandage);
            // Enabled only for a living hero who has the skill, has no wait left and has someone
            // hurt to treat, so hurt is never null when the button fires.
            GUI.enabled = h.Alive && bl > 0 && h.bandageWait == 0 && hurt != null;
            if (GUI.Button(new Rect(x, y, 270, 34), bl == 0 ? "Bandage (needs the skill)"
                : h.bandageWait > 0 ? "Bandage ready in " + h.bandageWait + " steps"
                : "Bandage " + (hurt != null ? hurt.name : "no one hurt"), button))
            {
                // Random.Range with integers excludes the top value, so this heals 2-4 plus 2 per
                // level: level 3 gives 8-10; the 25 set next is what the label reports as steps.
                int gained = UnityEngine.Random.Range(2, 5) + 2 * bl;
                hurt.Heal(gained);
                h.bandageWait = 25;
                Say(h.name + " bandages " + hurt.name + ": +" + gained + " health.");
            }
            GUI.enabled = true;

            x = frame.x + 310; y = frame.y + 60;
            GUI.Label(new Rect(x, y, 330, 26), "Skills   (+ buys a level; cost in points)", bold);
            y += 30;
            float colY = y;
            int col = 0;
            // Fourteen skills fill a column; the fifteenth and later move 232 px to the right.
            foreach (Skill s in (Skill[])Enum.GetValues(typeof(Skill)))
            {
                int lv = h.SkillLv(s); int c = Rules.SkillCost(s, lv);
                bool needsLow = s == Skill.HighMagic || s == Skill.SunMagic || s == Skill.DruidMagic;
                // These are the same rules as in BuySkill, used here only to grey out the button.
                bool canBuy = s != Skill.Merchant && h.charPoints >= c && lv < 20 && (!needsLow || h.SkillLv(Skill.LowMagic) > 0);
                float cx = x + (col >= 14 ? 232 : 0);
                float cy = colY + (col % 14) * 24;
                GUI.Label(new Rect(cx, cy, 150, 24), Rules.SkillName(s) + (lv > 0 ? "  " + lv : ""), lv > 0 ? bold : small);
                // Merchant is listed with its level but has no buy button.
                if (s != Skill.Merchant)
                {
                    GUI.enabled = canBuy;
                    if (GUI.Button(new Rect(cx + 150, cy + 1, 64, 22), "+ (" + c + ")", small)) BuySkill(h, s);
                    GUI.enabled = true;
                }
                col++;
            }
            // spells, paged three across so none run off the panel
            float sy = colY + 336 + 14;
            GUI.Label(new Rect(x, sy, 360, 26), "Spells   (click one to read about it)", bold);
            sy += 28;
            if (h.spells.Count == 0) GUI.Label(new Rect(x, sy, 440, 24), "None. Magic is learned from scrolls.", small);
            // Eighteen spells to a page, three columns of six: slot i goes to column i/6 and row
            // i%6, so slot 13 lands in column 2, row 1.
            int spPages = Mathf.Max(1, (h.spells.Count + 17) / 18);
            sheetSpellPage = Mathf.Clamp(sheetSpellPage, 0, spPages - 1);
            if (spPages > 1)
            {
                if (GUI.Button(new Rect(x + 340, sy - 28, 34, 24), "<", small)) sheetSpellPage = Mathf.Max(0, sheetSpellPage - 1);
                GUI.Label(new Rect(x + 378, sy - 27, 50, 24), (sheetSpellPage + 1) + "/" + spPages, small);
                if (GUI.Button(new Rect(x + 410, sy - 28, 34, 24), ">", small)) sheetSpellPage = Mathf.Min(spPages - 1, sheetSpellPage + 1);
            }
            var smallL = new GUIStyle(small) { alignment = TextAnchor.MiddleLeft, fontSize = 13 };
            for (int i = 0; i < 18; i++)
            {
                int idx = sheetSpellPage * 18 + i;
                if (idx >= h.spells.Count) break;
                SpellDef s = h.spells[idx];
                Rect sr = new Rect(x + (i / 6) * 142, sy + (i % 6) * 24, 140, 22);
                bool shown = s == detailSpell;
                if (shown) { GUI.color = new Color(1, 0.85f, 0.4f, 0.22f); GUI.DrawTexture(sr, white); GUI.color = Color.white; }
                // Clicking the spell already shown hides it, and choosing a spell clears the
                // chosen item so only one read-out is open.
                if (GUI.Button(sr, s.name, smallL)) { detailSpell = shown ? null : s; detailItem = null; }
            }
            // Drops the chosen spell when it is not in this hero's list, for example after
            // switching tabs.
            if (detailSpell != null && !h.spells.Contains(detailSpell)) detailSpell = null;

            x = frame.x + 780; y = frame.y + 60;
            GUI.Label(new Rect(x, y, 380, 26), "Items (" + h.items.Count + "/12)   click one to read about it", bold);
            y += 28;
            if (h.items.Count == 0) { GUI.Label(new Rect(x, y, 360, 24), "Nothing. Namtar's men took it all.", small); y += 24; }
            GUIStyle wrap = new GUIStyle(small) { alignment = TextAnchor.MiddleLeft };
            for (int i = 0; i < h.items.Count; i++)
            {
                Item it = h.items[i];
                // Worn gear gets a trailing star in its button.
                bool worn = it == h.weapon || h.IsWorn(it);
                bool shown = it == detailItem;
                if (shown) { GUI.color = new Color(1, 0.85f, 0.4f, 0.22f); GUI.DrawTexture(new Rect(x - 4, y, 372, 24), white); GUI.color = Color.white; }
                if (GUI.Button(new Rect(x, y, 160, 24), it.Title + (worn ? " *" : ""), wrap)) { detailItem = shown ? null : it; detailSpell = null; }
                // Curios get no action label, so no action button is drawn for them.
                string act = it.IsDragonstone ? "Use" : it.IsScroll ? "Learn" : ((it.isWeapon || it.isArmor) ? (worn ? "Unequip" : "Equip") : null);
                // Give only matters with someone to give to
                if (party.Length > 1 && GUI.Button(new Rect(x + 245, y, 54, 24), "Give", small)) giveItem = ReferenceEquals(giveItem, it) ? null : it;
                // Use here is offered only for items with no other action, and only while
                // CanUseHere is true; the call returns because using an item can change the pack.
                if (CanUseHere && !it.isWeapon && !it.isArmor && !it.IsScroll && !it.IsDragonstone && GUI.Button(new Rect(x + 303, y, 74, 24), "Use here", small))
                {
                    UseItemHere(sheetHero, i);
                    return;
                }
                if (act != null && GUI.Button(new Rect(x + 165, y, 76, 24), act, small))
                {
                    detailItem = null;
                    if (it.IsScroll)
                    {
                        SpellDef sp = Spells.ForScroll(it.scroll);
                        if (sp == null) SheetSay("You cannot make sense of the " + it.Title + " scroll yet.");
                        else if (!h.KnowsMagic || h.SkillLv(sp.school) == 0)
                            SheetSay(h.name + " lacks the skill (" + (sp.school == Skill.LowMagic ? "Low Magic" : sp.school + " and Low Magic") + ") to learn " + sp.name + ".");
                        else if (h.spells.Contains(sp)) SheetSay(h.name + " already knows " + sp.name + ".");
                        else
                        {
                            // After RemoveAt the next item slides into index i; i-- makes the
                            // loop's i++ land on it, otherwise it would be skipped in this pass.
                            h.spells.Add(sp); h.items.RemoveAt(i); i--;
                            SheetSay(h.name + " learns " + sp.name + " (" + sp.Cost + "): " + sp.note + ".");
                            Sfx.Play("levelup", 0.6f, 1.0f);
                        }
                    }
                    else if (it.IsDragonstone)
                    {
                        // The stone fills power to its maximum and is used up, with the same index
                        // step-back as a learned scroll.
                        h.power = h.maxPower;
                        h.items.RemoveAt(i);
                        SheetSay(h.name + " drinks the Dragonstone's light; Power restored to " + h.maxPower + ".");
                        i--;
                    }
                    else if (it.isWeapon)
                    { h.weapon = worn ? null : it; SheetSay(h.name + (worn ? " puts away the " : " takes up the ") + it.Title + (worn ? "." : ". AV " + h.WeaponAv + ".")); }
                    else if (it.isArmor)
                    {
                        if (worn) h.TakeOff(it); else h.Wear(it);
                        SheetSay(h.name + (worn ? " takes off the " : " puts on the ") + it.Title + ". AC " + h.Ac + ".");
                    }
                }
                y += 26;
            }
            // Drops choices that point to items no longer in this hero's pack, such as a scroll
            // just learned or an item from another hero's tab.
            if (detailItem != null && !h.items.Contains(detailItem)) detailItem = null;
            if (giveItem != null && !h.items.Contains(giveItem)) giveItem = null;
            if (giveItem != null)
            {
                // hand this item to another member of the party
                GUI.Label(new Rect(x, y + 4, 330, 24), "Give " + giveItem.name + " to:", bold);
                y += 30;
                float px = x;
                // One button for each other hero, 90 px apart; after the fourth, px reaches x+360,
                // which is past x+300, so a new row starts.
                for (int j = 0; j < party.Length; j++)
                {
                    if (j == sheetHero) continue;
                    Hero o = party[j];
                    bool full = o.items.Count >= PackSize;
                    // Heroes whose pack is full or who are dead cannot receive.
                    GUI.enabled = !full && o.Alive;
                    if (GUI.Button(new Rect(px, y, 86, 26), o.name + (full ? " (full)" : ""), small))
                    {
                        // The giver stops wielding or wearing the item before it moves, so it is
                        // not still equipped from another hero's pack.
                        if (ReferenceEquals(giveItem, h.weapon)) h.weapon = null;
                        h.TakeOff(giveItem);
                        h.items.Remove(giveItem);
                        o.items.Add(giveItem);
                        SheetSay(h.name + " gives " + giveItem.Title + " to " + o.name + ".");
                        Sfx.Play("found", 0.4f, 1f);
                        giveItem = null;
                        // Enabled state is restored before returning, since the rest of the call
                        // is skipped.
                        GUI.enabled = true;
                        return;
                    }
                    GUI.enabled = true;
                    px += 90;
                    if (px > x + 300) { px = x; y += 30; }
                }
                y += 32;
            }
            // a read-out for whichever thing was clicked last
            if (detailItem != null || detailSpell != null)
            {
                y += 10;
                // The read-out box stretches down to 56 px above the frame's bottom, clear of the
                // bottom buttons.
                Rect box = new Rect(x - 6, y, 380, frame.yMax - y - 56);
                GUI.color = new Color(1, 1, 1, 0.07f);
                GUI.DrawTexture(box, white);
                GUI.color = Color.white;
                GUI.Label(new Rect(x, y + 4, 250, 26), detailItem != null ? detailItem.Title : detailSpell.name, bold);
                GUIStyle ds = new GUIStyle(small) { wordWrap = true, fontSize = 14 };
                ds.normal.textColor = new Color(0.9f, 0.9f, 0.85f);
                // Only spells that FieldCastable accepts get a Cast button, which shows 1 as the
                // cost for variable spells.
                if (detailSpell != null && FieldCastable(detailSpell))
                {
                    if (GUI.Button(new Rect(x + 256, y + 3, 112, 26), "Cast (" + (detailSpell.variable ? 1 : detailSpell.power) + ")", button))
                    {
                        CastField(h, detailSpell);
                        return;
                    }
                }
                GUI.Label(new Rect(x, y + 32, box.width - 14, box.height - 36),
                    detailItem != null ? DescribeItem(h, detailItem) : DescribeSpell(h, detailSpell), ds);
            }
        }

        /// <summary>
        /// Reads save1.json from the persistent data path and base64-decodes its vm field into a
        /// snapshot, then runs a separate DwVm with a HealHost eight times, once for each of four
        /// facings with the armed-event register at 0 or 2. Each run places the party on map 72 and
        /// appends one log line; the routine yields a single null at the end, so all runs finish in
        /// its first step.
        /// </summary>
        IEnumerator FireTestTour(string logPath)
        {
            byte[] snap = Convert.FromBase64String(JsonUtility.FromJson<SaveData>(System.IO.File.ReadAllText(
                System.IO.Path.Combine(Application.persistentDataPath, "save1.json"))).vm);
            var host = new HealHost();
            var vm2 = new DwVm(dwData, host);
            MapData m72 = Array.Find(file.maps, m => m.id == 72);
            for (int f = 0; f < 4; f++)
                for (int arm = 0; arm < 2; arm++)
                {
                    // Host buffers and the VM are cleared before every run, so each run starts
                    // from the same snapshot and logs only its own text.
                    host.Mode = Probe.None; host.Text.Length = 0; host.Changes.Length = 0;
                    vm2.Reset(); vm2.LoadState(snap); vm2.MaxSteps = 30000;
                    // Sums the little-endian word at offset 20 of each of four member records; the
                    // log labels these sums health.
                    int hBefore = 0; for (int i = 0; i < 4; i++) hBefore += U16(vm2.PartyMem, i * MemberSize + 20);
                    // Y is counted from the map's bottom edge: a height of 20 gives row 14;
                    // registers hold bytes, hence the casts.
                    vm2.R[DwVm.RY] = (byte)((m72.height - 1) - 5); vm2.R[DwVm.RX] = 10; vm2.R[DwVm.RFacing] = (byte)f;
                    vm2.R[DwVm.RArmedEvent] = (byte)(arm == 1 ? 2 : 0); vm2.R[DwVm.RCurEvent] = 2;
                    string verdict = "";
                    // An exception is caught and its message is logged, so one failing run still
                    // writes its line and the loop goes on.
                    try { vm2.RunSlot(3); } catch (Exception e) { verdict = " <" + e.Message + ">"; }
                    int hAfter = 0; for (int i = 0; i < 4; i++) hAfter += U16(vm2.PartyMem, i * MemberSize + 20);
                    System.IO.File.AppendAllText(logPath, "campfire on the real save: facing " + f + " armed " + arm +
                        ": health " + hBefore + "->" + hAfter + " | " + host.Text.ToString().Replace("\r", " ").Replace("\n", " ") + verdict + Environment.NewLine);
                }
            yield return null;
        }

        /// <summary>
        /// Little-endian read: bytes 0x34, 0x12 give 0x1234 = 4660; SetU16 writes the low byte
        /// first, and bits above 16 are lost in the byte casts.
        /// </summary>
        static int U16(byte[] m, int off) { return m[off] | (m[off + 1] << 8); }
        static void SetU16(byte[] m, int off, int v) { m[off] = (byte)(v & 0xFF); m[off + 1] = (byte)(v >> 8); }

        void HelpInput()
        {
            // F1 toggles help anywhere but the title screen, and only while no GUI control holds
            // keyboard focus, so typing in a field does not toggle it.
            if (Input.GetKeyDown(KeyCode.F1) && state != State.Title && GUIUtility.keyboardControl == 0)
            { helpOpen = !helpOpen; return; }
            if (helpOpen && Input.GetKeyDown(KeyCode.Escape)) { helpOpen = false; return; }
        }
    }
}
