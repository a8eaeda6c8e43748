/*
 * Runs a hero's turn in a turn-based fight and draws the combat screen. DrawCombat offers Attack,
 * Mighty, Spell, Defend, Flee and Quick; attacks and foe spells set a pending mode, and clicking a
 * monster (or BeginAction, when only one foe lives) calls Resolve, which strikes or casts and then
 * calls EndHeroTurn. EndHeroTurn clears the pending state and starts AfterHeroTurn, which waits
 * and then calls Victory if no foe lives or NextActor otherwise. The fields pending, spell,
 * spellPower, spellMenu, busy, actor, order, foes, party and the summoned-ally fields carry state
 * between these calls. Victory, a successful Flee and Respawn all empty the foe list and return to
 * exploring.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DragonWars
{
    public partial class Game
    {
        #region Combat actions

        // ---------- combat actions ----------

        void Strike(Hero h, Monster m, bool mighty)
        {
            // Mighty lowers AV by 2 before the hit roll, and RollDamage gets the flag as well.
            // Random.value lies in 0..1, so HitChance works as the probability of hitting, and a
            // result of 1 or more always hits.
            int av = h.WeaponAv - (mighty ? 2 : 0);
            if (Random.value > Rules.HitChance(av, m.type.dv + m.dvMod))
            {
                Say(h.name + " misses " + m.type.name + ".");
                Sfx.Play("whoosh", 0.8f); Float("miss", FoeGui(m, -0.6f), new Color(0.8f, 0.8f, 0.85f), false);
                return;
            }
            // The amount reported and shown is what TakeHit returns, not the raw roll.
            int d = m.TakeHit(h.RollDamage(mighty));
            Say(h.name + (mighty ? " lands a mighty blow on " : " hits ") + m.type.name + " for " + d + (m.Alive ? "." : " - it dies!"));
            // Only swords, axes and two-handers count as blades. Any other skill gets the punch
            // sound and no blood.
            bool blade = h.Weapon.skill == Skill.Swords || h.Weapon.skill == Skill.Axes || h.Weapon.skill == Skill.TwoHanders;
            Sfx.Play(blade ? (mighty ? "chop" : "stab") : "punch");
            if (blade) Sfx.Play("splat", 0.6f);
            // A mighty hit always shows the critical sword effect, whatever the weapon.
            Vfx.Spawn(mighty ? "Prefabs/Combat/Sword/Hit/SwordHitCritical/SwordHitRedCritical"
                          : (blade ? "Prefabs/Combat/Sword/Hit/SwordHit/SwordHitRed" : "Prefabs/Combat/Brawling/Toon/Directional/ToonPunchMedium"),
                FoePos(m), cam, 0.8f);
            if (blade) Vfx.Spawn("Prefabs/Combat/Blood/Red/BloodSplatDirectional", FoePos(m), cam, 0.7f);
            FoeHurt(m, d);
        }

        /// <summary>
        /// Called when a monster is clicked. SpellFoe casts the stored spell, and both Attack and
        /// Mighty go to Strike. The turn ends on every path.
        /// </summary>
        void Resolve(Monster target)
        {
            Hero h = Acting;
            if (pending == Pending.SpellFoe) CastSpell(h, spell, spellPower, target, null);
            else Strike(h, target, pending == Pending.Mighty);
            EndHeroTurn();
        }

        /// <summary>
        /// Called from DrawCard while pending is SpellAlly. It uses the spell and spellPower that
        /// PickSpell stored.
        /// </summary>
        void ResolveAlly(Hero ally)
        {
            CastSpell(Acting, spell, spellPower, null, ally);
            EndHeroTurn();
        }

        /// <summary>
        /// With exactly one living foe the action resolves at once against it, with no click
        /// needed. Otherwise pending stays set until DrawCombat gets a click on a monster. With
        /// zero foes nothing resolves.
        /// </summary>
        void BeginAction(Pending p, int alive)
        {
            pending = p;
            if (alive == 1)
                foreach (Monster m in foes)
                    if (m.Alive) { Resolve(m); break; }
        }

        // ---------- spells ----------

        static int RollSpell(SpellDef sp, int p)
        {
            // Integer Random.Range leaves out its upper bound, hence hi + 1. A fixed spell rolls
            // once. A variable spell rolls once per invested point, so lo 2, hi 4 and p 3 gives
            // 6..12, and p of zero or less gives 0.
            if (!sp.variable) return Random.Range(sp.lo, sp.hi + 1);
            int total = 0;
            for (int i = 0; i < p; i++) total += Random.Range(sp.lo, sp.hi + 1);
            return total;
        }

        static string AttackVfx(SpellDef sp)
        {
            // Ice Chill is tested before the school checks, so it shows frost whatever its school.
            if (sp == Spells.IceChill) return "Prefabs/Combat/Explosions/FrostExplosion/FrostExplosion";
            if (sp.school == Skill.SunMagic) return "Prefabs/Combat/Explosions/StarIntenseExplosion/StarIntenseExplosionOrange";
            if (sp.school == Skill.DruidMagic) return "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen";
            return "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire";
        }

        // A sound cue that matches the blast.
        static string AttackSfx(SpellDef sp)
        {
            // Checks run in the same order as AttackVfx, so each sound stays paired with its
            // blast.
            if (sp == Spells.IceChill) return "ice";
            if (sp.school == Skill.SunMagic) return "sun";
            if (sp.school == Skill.DruidMagic) return "druid";
            return "fire";
        }

        void SpellHit(Hero h, SpellDef sp, int p, Monster f)
        {
            // Uses the hero's spell AV for the spell's school, with the same hit test as Strike.
            int av = h.SpellAv(sp.school);
            if (Random.value > Rules.HitChance(av, f.type.dv + f.dvMod))
            {
                Say(h.name + "'s " + sp.name + " misses " + f.type.name + ".");
                Sfx.Play("whoosh", 0.7f, 0.7f); Float("miss", FoeGui(f, -0.6f), new Color(0.8f, 0.8f, 0.85f), false);
                return;
            }
            int dmg = RollSpell(sp, p);
            // Damage is taken straight off hp rather than through TakeHit as in Strike, so the
            // reported amount is the full roll.
            f.hp -= dmg;
            Say(h.name + "'s " + sp.name + " hits " + f.type.name + " for " + dmg + (f.Alive ? "." : " - it dies!"));
            Vfx.Spawn(AttackVfx(sp), FoePos(f), cam, 0.9f);
            FoeHurt(f, dmg);
        }

        void HealFx(Hero a, int n)
        {
            // The party index places both the effect and the floating number, which sits 40 pixels
            // above the card centre.
            int ix = Array.IndexOf(party, a);
            Vfx.Spawn("Prefabs/Interactive/Healing/HealOnce", HeroFxPos(ix), cam, 0.7f);
            Float("+" + n, CardCentre(ix) + new Vector2(0, -40), new Color(0.5f, 1f, 0.55f), false);
        }

        void BuffFx(Hero a) { Vfx.Spawn("Prefabs/Combat/Magic/Buff/MagicBuffBlue", HeroFxPos(Array.IndexOf(party, a)), cam, 0.7f); }

        static bool IsUndead(Monster f)
        {
            // Case-insensitive substring test on the type name, so "Skeleton Warrior" matches
            // "skeleton". Any name containing "bone" also counts. The word array is built anew on
            // every call.
            string n = f.type.name.ToLowerInvariant();
            foreach (string w in new[] { "wraith", "skeleton", "zombie", "ghost", "undead", "ghoul", "mummy", "vampire", "lich", "spectre", "shade", "revenant", "bone" })
                if (n.Contains(w)) return true;
            return false;
        }

        static void ApplyStat(Hero a, SpellDef sp)
        {
            // Bonuses add to what is already there, so repeated casts stack. Any other stat value
            // does nothing.
            switch (sp.stat)
            {
                case Stat.Av: a.buffAv += sp.bonus; break;
                case Stat.Dv: a.buffDv += sp.bonus; break;
                case Stat.Ac: a.buffAc += sp.bonus; break;
                case Stat.Str: a.buffStr += sp.bonus; break;
                case Stat.Dex: a.buffDex += sp.bonus; break;
            }
        }

        /// <summary>
        /// Strength and Dexterity are spelled out. Other stats use the enum name in upper case, so
        /// a bonus of 2 to Stat.Av reads "+2 AV".
        /// </summary>
        static string StatWords(SpellDef sp) => "+" + sp.bonus + " " + (sp.stat == Stat.Str ? "Strength" : (sp.stat == Stat.Dex ? "Dexterity" : sp.stat.ToString().ToUpperInvariant()));

        void SpellStun(Hero h, SpellDef sp, Monster f)
        {
            // Resist chance falls by 0.012 per point of the foe type's base hp and rises by 0.01
            // per point of intel above 10, clamped to 0.3..0.92. A base of 20 hp against intel 14
            // gives 0.9 - 0.24 + 0.04 = 0.70. A base of 60 hp against intel 10 clamps up to 0.3.
            float chance = Mathf.Clamp(0.9f - f.type.hp * 0.012f + (h.intel - 10) * 0.01f, 0.3f, 0.92f);
            if (Random.value > chance) { Say(f.type.name + " shrugs off " + sp.name + "."); Float("resists", FoeGui(f, -0.6f), new Color(0.8f, 0.8f, 0.85f), false); return; }
            // Holds do not stack: skip 3 with a 2-turn spell stays at 3.
            f.skip = Mathf.Max(f.skip, sp.turns);
            Say(f.type.name + " is held by " + sp.name + " (" + sp.turns + (sp.turns == 1 ? " turn)." : " turns)."));
            Vfx.Spawn("Prefabs/Combat/Magic/Buff/MagicBuffBlue", FoePos(f), cam, 0.7f);
        }

        static string SummonName(string spell)
        {
            // Matches the exact spell name. Any other name yields "ally".
            switch (spell)
            {
                case "Air Summon": return "air elemental";
                case "Earth Summon": return "earth elemental";
                case "Water Summon": return "water elemental";
                case "Fire Summon": return "fire elemental";
                case "Summon Salamander": return "salamander";
                case "Beast Call": return "wild beast";
                case "Wood Spirit": return "wood spirit";
                case "Invoke Spirit": return "friendly spirit";
                default: return "ally";
            }
        }

        // A summoned ally strikes a random living foe and fades when its turns run out.
        void AllyStrike()
        {
            List<Monster> alive = foes.FindAll(f => f.Alive);
            // Does nothing once the summon's turns are spent or when no foe lives.
            if (allyTurns <= 0 || alive.Count == 0) return;
            Monster target = alive[Random.Range(0, alive.Count)];
            // Damage runs from max(2, allyMax/3) to allyMax inclusive, so allyMax 14 gives 4..14.
            int dmg = Random.Range(Mathf.Max(2, allyMax / 3), allyMax + 1);
            target.hp -= dmg;
            // When this reaches 0 the message says the ally fades, and later calls return early.
            allyTurns--;
            Say("The " + allyName + " strikes " + target.type.name + " for " + dmg + (target.Alive ? "." : " - it dies!") + (allyTurns == 0 ? " It fades away." : ""));
            Vfx.Spawn(allyFx, FoePos(target), cam, 0.9f);
            FoeHurt(target, dmg);
        }

        void CastSpell(Hero h, SpellDef sp, int p, Monster foe, Hero ally)
        {
            // Power is spent before any roll, so a miss, a resist or an empty target list still
            // costs it. Variable spells cost the invested points and fixed spells cost sp.power.
            h.power -= sp.variable ? p : sp.power;
            // The sound is chosen by category before the switch, so it plays once even when the
            // spell touches many targets.
            bool harm = sp.kind == SpellKind.FoeOne || sp.kind == SpellKind.FoeAll;
            bool heal = sp.kind == SpellKind.HealOne || sp.kind == SpellKind.HealAll;
            Sfx.Play(harm ? AttackSfx(sp) : (heal ? "heal" : "buff"), 0.9f);
            switch (sp.kind)
            {
                case SpellKind.FoeOne: SpellHit(h, sp, p, foe); break;
                case SpellKind.FoeAll:
                    int any = 0;
                    // Each living foe gets its own hit and damage roll, and undeadOnly spells skip
                    // foes that fail IsUndead. any counts the foes actually targeted.
                    foreach (Monster f in foes) if (f.Alive) if (!sp.undeadOnly || IsUndead(f)) { SpellHit(h, sp, p, f); any++; }
                    if (any == 0) Say(h.name + "'s " + sp.name + " finds nothing here to harm.");
                    break;
                case SpellKind.HealOne:
                {
                    // The ally cases read the hero passed by ResolveAlly, and foe cases the
                    // monster passed by Resolve. Both are null when PickSpell casts directly.
                    int n = RollSpell(sp, p);
                    ally.Heal(n); HealFx(ally, n);
                    Say(h.name + " casts " + sp.name + " on " + ally.name + ": +" + n + " health.");
                    break;
                }
                case SpellKind.HealAll:
                {
                    // Each living hero rolls healing separately. Dead heroes are skipped.
                    foreach (Hero a in party) if (a.Alive) { int n = RollSpell(sp, p); a.Heal(n); HealFx(a, n); }
                    Say(h.name + " casts " + sp.name + "; the party is mended.");
                    break;
                }
                case SpellKind.AvOne:
                    ally.buffAv += sp.bonus; BuffFx(ally);
                    // An AV buff whose damage range is set (hi above 0) also heals its target.
                    if (sp.hi > 0) { int n = RollSpell(sp, p); ally.Heal(n); HealFx(ally, n); }
                    Say(h.name + " casts " + sp.name + " on " + ally.name + "."); break;
                case SpellKind.DvOne: ally.buffDv += sp.bonus; BuffFx(ally); Say(h.name + " casts " + sp.name + " on " + ally.name + "."); break;
                case SpellKind.AcOne: ally.buffAc += sp.bonus; BuffFx(ally); Say(h.name + " casts " + sp.name + " on " + ally.name + "."); break;
                // Only living heroes receive the party-wide buff.
                case SpellKind.AvAll: foreach (Hero a in party) if (a.Alive) { a.buffAv += sp.bonus; BuffFx(a); } Say(h.name + " casts " + sp.name + " over the party."); break;
                case SpellKind.StatOne: ApplyStat(ally, sp); BuffFx(ally); Say(h.name + " casts " + sp.name + " on " + ally.name + ": " + StatWords(sp) + "."); break;
                case SpellKind.StatAll: foreach (Hero a in party) if (a.Alive) { ApplyStat(a, sp); BuffFx(a); } Say(h.name + " casts " + sp.name + ": " + StatWords(sp) + " for the party."); break;
                case SpellKind.StunOne: SpellStun(h, sp, foe); break;
                // Each living foe rolls its own resistance through SpellStun.
                case SpellKind.StunAll: foreach (Monster f in foes) if (f.Alive) SpellStun(h, sp, f); break;
                case SpellKind.WeakenAll:
                    // There is no resist roll here. Lowering dvMod lowers the DV used by the hit
                    // tests in Strike and SpellHit, so weakened foes are easier to hit.
                    foreach (Monster f in foes) if (f.Alive) { f.avMod -= sp.bonus; f.dvMod -= sp.bonus; Vfx.Spawn("Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen", FoePos(f), cam, 0.7f); }
                    Say(h.name + " casts " + sp.name + ": the foes are weakened.");
                    break;
                case SpellKind.Summon:
                {
                    // A new summon overwrites the ally fields, so only one summoned ally exists at
                    // a time. allyMax is 8 plus 3 per school skill level: level 2 gives 14.
                    allyName = SummonName(sp.name);
                    allyTurns = 4;
                    allyMax = 8 + 3 * h.SkillLv(sp.school);
                    allyFx = sp.school == Skill.DruidMagic ? "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionGreen"
                           : (sp.school == Skill.SunMagic ? "Prefabs/Combat/Explosions/StarIntenseExplosion/StarIntenseExplosionOrange"
                           : "Prefabs/Combat/Explosions/MagicSoftExplosion/MagicSoftExplosionFire");
                    Say(h.name + " casts " + sp.name + ": a " + allyName + " joins the fight for 4 rounds.");
                    BuffFx(h);
                    break;
                }
                case SpellKind.DisarmOne:
                {
                    // Case-insensitive name test. Serpents, dogs and vermin cannot be disarmed,
                    // but the power is already spent.
                    if (foe.type.name.IndexOf("serpent", StringComparison.OrdinalIgnoreCase) >= 0 || foe.type.name.IndexOf("dog", StringComparison.OrdinalIgnoreCase) >= 0
                        || foe.type.name.IndexOf("vermin", StringComparison.OrdinalIgnoreCase) >= 0)
                    { Say(foe.type.name + " fights with teeth and claws; there is nothing to disarm."); break; }
                    foe.disarmed = true;
                    Say(h.name + " disarms " + foe.type.name + "; it fights with bare hands now.");
                    Vfx.Spawn("Prefabs/Combat/Magic/Buff/MagicBuffBlue", FoePos(foe), cam, 0.7f);
                    break;
                }
            }
        }

        void PickSpell(SpellDef sp)
        {
            Hero h = Acting;
            // Invested points are clamped to at least 1 and at most MaxInvest, so invest 7 with
            // MaxInvest 5 gives 5. Fixed spells always use sp.power.
            int p = sp.variable ? Mathf.Clamp(invest, 1, h.MaxInvest(sp)) : sp.power;
            spell = sp; spellPower = p; spellMenu = false;
            // Foe spells go through BeginAction, so a lone foe is hit at once. Ally spells wait
            // for a card click. Everything else casts now and ends the turn.
            if (sp.NeedsFoe) BeginAction(Pending.SpellFoe, foes.FindAll(f => f.Alive).Count);
            else if (sp.NeedsAlly) pending = Pending.SpellAlly;
            else { CastSpell(h, sp, p, null, null); EndHeroTurn(); }
        }

        void EndHeroTurn()
        {
            // Also closes the spell menu, so the next actor starts from the main buttons.
            pending = Pending.None; spell = null; spellMenu = false;
            StartCoroutine(AfterHeroTurn());
        }

        IEnumerator AfterHeroTurn()
        {
            // busy hides targeting and buttons in DrawCombat during the pause. The win is judged
            // before the wait, which is longer after a win.
            busy = true;
            bool won = !foes.Exists(f => f.Alive);
            yield return new WaitForSeconds(won ? 1.0f : 0.6f);
            busy = false;
            // If something else has ended combat during the wait, such as Respawn switching to
            // Explore, the coroutine stops here.
            if (state != State.Combat) yield break;
            if (won) Victory(); else NextActor();
        }

        void Victory()
        {
            int xp = 0, g = 0;
            // Gold per foe is 0..xp/3+1 inclusive, so a foe worth 9 xp gives 0..3.
            foreach (Monster f in foes) { xp += f.type.xp; g += Random.Range(0, f.type.xp / 3 + 2); }
            // Experience is split among living heroes with integer division: 100 xp over 3 heroes
            // gives 33 each, and the remainder is lost. Max(1, ...) avoids dividing by zero.
            int alive = 0; foreach (Hero h in party) if (h.Alive) alive++;
            // EndCombat runs on every hero, dead or alive, before experience is handed out.
            foreach (Hero h in party) h.EndCombat();
            gold += g;
            Say("Victory! " + (xp / Mathf.Max(1, alive)) + " experience each" + (g > 0 ? ", " + g + " gold" : "") + ".");
            if (g > 0) { Sfx.Play("coin", 0.7f); Vfx.Spawn("Prefabs/Interactive/Money/Coins/GoldCoinBlast", cam.transform.position + cam.transform.forward * 2.5f + Vector3.down * 0.6f, cam, 0.6f); }
            for (int i = 0; i < party.Length; i++)
            {
                Hero h = party[i];
                // Only living heroes gain experience. A true result from GainXp triggers the
                // level-up message and effects.
                if (h.Alive && h.GainXp(xp / Mathf.Max(1, alive)))
                {
                    Say(h.name + " reaches level " + h.level + "! (+2 points: press C)");
                    Sfx.Play("levelup", 0.8f); Vfx.Spawn("Prefabs/Interactive/Level Up/Nova/LevelupNovaYellow", HeroFxPos(i) + Vector3.down * 0.2f, cam, 0.5f);
                }
            }
            Scavenge();
            // 6% chance of a bonus Dragonstone.
            if (Random.value < 0.06f) GiveItem(Items.Dragonstone());
            // The fight is cleared and the state set to Explore before Autosave, so the save holds
            // the post-combat world.
            foes.Clear(); ClearActors();
            state = State.Explore;
            Autosave();
            ScriptFightOver(true);
        }

        void Flee()
        {
            // 60% chance to escape. Escaping gives no experience or gold, makes no autosave, and
            // passes false to ScriptFightOver.
            if (Random.value < 0.6f)
            {
                Say("You slip away into the dark.");
                Sfx.Play("whoosh", 0.8f);
                foreach (Hero h in party) h.EndCombat();
                foes.Clear(); ClearActors();
                state = State.Explore;
                ScriptFightOver(false);
            }
            else
            {
                Say("You cannot escape!");
                actor = order.Length - 1;          // skip the rest of the order
                NextActor();
            }
        }

        void Respawn()
        {
            // Every hero, dead ones included, is restored to full health, stun and power.
            foreach (Hero h in party) { h.health = h.maxHealth; h.stun = h.maxStun; h.power = h.maxPower; h.EndCombat(); }
            // Integer halving: 7 gold becomes 3.
            gold /= 2;
            AbortScript();
            // busy is cleared because a pending AfterHeroTurn stops at its state check without
            // running its own reset.
            foes.Clear(); ClearActors(); busy = false; LoadMap(1, -1, -1); state = State.Explore;
            Say("Battered and robbed of hope, you crawl back to where it began.");
        }

        #endregion

        #region Combat

        // ---------- combat ----------

        void Bar(Rect r, int v, int max, Texture2D fill, string label)
        {
            // The label is drawn after the meter, so it sits on top of the fill.
            Meter(r, v, max, fill);
            GUI.Label(r, label, tiny);
        }

        void DrawCard(Hero h, Rect r, bool active)
        {
            // Styles and textures are built on first draw, because GUI.skin is only usable inside
            // OnGUI.
            if (tiny == null)
            {
                tiny = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleLeft, padding = new RectOffset(3, 0, 0, 0) };
                tiny.normal.textColor = Color.white;
            }
            if (stunFill == null) stunFill = ProceduralArt.Solid(new Color(0.85f, 0.7f, 0.2f));
            Box(r);
            // The acting hero gets a 4-pixel strip in its colour at the left edge.
            if (active)
            {
                GUI.color = h.color;
                GUI.DrawTexture(new Rect(r.x, r.y, 4, r.height), white);
                GUI.color = Color.white;
            }
            GUI.color = h.Alive ? h.color : Color.gray;
            GUI.Label(new Rect(r.x + 12, r.y + 2, r.width - 16, 24), h.name + (!h.Alive ? "  (dead)" : (!h.Conscious ? "  (out)" : "")), bold);
            GUI.color = Color.white;
            const float bw = 13;
            // Cards shorter than 80 pixels show only name, health and stun.
            if (r.height < 80) // thin party strip: health, stun
            {
                Bar(new Rect(r.x + 12, r.y + 30, r.width - 24, bw), h.health, h.maxHealth, hpFill, "Health " + h.health + "/" + h.maxHealth + "   Lv " + h.level);
                Bar(new Rect(r.x + 12, r.y + 45, r.width - 24, bw - 2), h.stun, h.maxStun, stunFill, "Stun " + h.stun + "/" + h.maxStun);
                int ix = Array.IndexOf(party, h);
                // The red overlay's alpha scales with heroFlash: 0.45 gives 0.55 alpha, falling as
                // the value drops.
                if (ix >= 0 && heroFlash[ix] > 0f) { GUI.color = new Color(1f, 0.1f, 0.1f, heroFlash[ix] / 0.45f * 0.55f); GUI.DrawTexture(r, white); GUI.color = Color.white; }
                // An invisible button over the whole card makes it the target for ally spells.
                // Dead heroes cannot be picked.
                if (pending == Pending.SpellAlly && h.Alive && GUI.Button(r, GUIContent.none, GUIStyle.none)) ResolveAlly(h);
                return;
            }
            GUI.Label(new Rect(r.x + 12, r.y + 24, r.width - 16, 20), "AV " + h.WeaponAv + "  DV " + h.Dv + "  AC " + h.Ac + "  Lv " + h.level + (h.charPoints > 0 ? " +" + h.charPoints : ""), small);
            Bar(new Rect(r.x + 12, r.y + 48, r.width - 24, bw), h.health, h.maxHealth, hpFill, "Health " + h.health + "/" + h.maxHealth);
            Bar(new Rect(r.x + 12, r.y + 63, r.width - 24, bw - 2), h.stun, h.maxStun, stunFill, "Stun " + h.stun + "/" + h.maxStun);
            Bar(new Rect(r.x + 12, r.y + 76, r.width - 24, bw - 2), h.power, h.maxPower, mpFill, "Power " + h.power + "/" + h.maxPower);
            // Names the single worn piece, or counts them when there are several.
            GUI.Label(new Rect(r.x + 12, r.y + 89, r.width - 16, 18), h.Weapon.Title + (h.WornCount == 1 ? ", " + h.WornText : (h.WornCount > 1 ? ", " + h.WornCount + " armour pieces" : "")), tiny);
            int j = Array.IndexOf(party, h);
            if (j >= 0 && heroFlash[j] > 0f) { GUI.color = new Color(1f, 0.1f, 0.1f, heroFlash[j] / 0.45f * 0.55f); GUI.DrawTexture(r, white); GUI.color = Color.white; }
            if (pending == Pending.SpellAlly && h.Alive && GUI.Button(r, GUIContent.none, GUIStyle.none)) ResolveAlly(h);
        }

        void DrawCombat()
        {
            int foeCount = 0;
            // The count of living foes lets BeginAction pick the lone target automatically.
            foreach (Monster m in foes) if (m.Alive) foeCount++;
            GUIStyle ctr = new GUIStyle(bold) { alignment = TextAnchor.UpperCenter };
            for (int i = 0; i < foes.Count; i++)
            {
                Monster f = foes[i];
                if (!f.Alive) continue;
                Vector2 here = FoeGui(f, -0.725f * f.type.size);
                // The name sits 52 pixels above the foe's top, kept at least 6 pixels from the
                // screen edge.
                Vector2 nc = new Vector2(here.x, Mathf.Max(6, here.y - 52));
                GUIStyle ol = new GUIStyle(ctr);
                ol.normal.textColor = new Color(0, 0, 0, 0.9f);
                // Four copies offset by 1.5 pixels in near-black form an outline before the normal
                // label is drawn on top.
                foreach (Vector2 o in new[] { new Vector2(-1.5f, 0), new Vector2(1.5f, 0), new Vector2(0, -1.5f), new Vector2(0, 1.5f) })
                    GUI.Label(new Rect(nc.x - 100 + o.x, nc.y + o.y, 200, 24), f.type.name, ol);
                GUI.Label(new Rect(nc.x - 100, nc.y, 200, 24), f.type.name, ctr);
                // The bar's maximum is the type's hp plus a third, so a type with 30 hp uses a
                // scale of 40.
                Meter(new Rect(nc.x - 70, nc.y + 26, 140, 10), f.hp, f.type.hp + f.type.hp / 3, hpFill);
                if ((pending == Pending.Attack || pending == Pending.Mighty || pending == Pending.SpellFoe) && !busy)
                {
                    Vector2 body = FoeGui(f, 0f);
                    Vector2 top = FoeGui(f, -0.725f * f.type.size);
                    Vector2 bottom = FoeGui(f, 0.725f * f.type.size);
                    float side = bottom.y - top.y;
                    // The click box is as tall as the projected foe and 80% as wide, centred on
                    // its body: a span of 100 gives 80 by 100.
                    Rect hit = new Rect(body.x - side * 0.4f, top.y, side * 0.8f, side);
                    bool hover = hit.Contains(Event.current.mousePosition);
                    GUI.color = new Color(1f, 0.9f, 0.4f, hover ? 0.35f : 0.12f);
                    GUI.DrawTexture(hit, white);
                    GUI.color = Color.white;
                    GUIStyle prompt = new GUIStyle(ctr);
                    prompt.normal.textColor = hover ? Color.white : new Color(1f, 0.9f, 0.45f);
                    GUI.Label(new Rect(body.x - 80, (top.y + bottom.y) * 0.5f - 13, 160, 26), hover ? "Click to attack" : "Target", prompt);
                    // Stops drawing this frame once the turn has been resolved.
                    if (GUI.Button(hit, GUIContent.none, GUIStyle.none)) { Resolve(f); return; }
                }
            }
            // During the post-turn pause only a placeholder is shown and no input is taken.
            if (busy)
            {
                Box(new Rect(440, 520, 400, 40));
                GUI.Label(new Rect(460, 526, 360, 30), "...", bold);
                return;
            }
            // Nothing more is drawn when actor does not index order.
            if (actor < 0 || actor >= order.Length) return;
            Hero h = Acting;
            Rect p = new Rect(290, 466, 610, 120);
            // While waiting for a target only the hint and Cancel are shown. Cancel clears pending
            // without spending the turn, and no power has been deducted yet.
            if (pending != Pending.None)
            {
                p = new Rect(300, 530, 600, 50);
                Box(p);
                string hint = (pending == Pending.SpellAlly ? "click an ally's card" : "click a monster");
                GUI.Label(new Rect(p.x + 14, p.y + 12, p.width - 160, 26), h.name + ": " + hint, bold);
                if (GUI.Button(new Rect(p.xMax - 130, p.y + 6, 116, 38), "Cancel", button)) pending = Pending.None;
                return;
            }
            Box(p);
            GUI.Label(new Rect(p.x + 14, p.y + 6, p.width - 28, 26), h.name + "'s turn", bold);
            if (spellMenu) { DrawSpellMenu(h, p); return; }
            float x = p.x + 14;
            if (GUI.Button(new Rect(x, p.y + 40, 92, 44), "Attack", button)) BeginAction(Pending.Attack, foeCount);
            if (GUI.Button(new Rect(x + 98, p.y + 40, 92, 44), "Mighty", button)) BeginAction(Pending.Mighty, foeCount);
            // Spell is greyed out unless the hero can cast at least one known spell. GUI.enabled
            // is restored right after so later buttons stay active.
            GUI.enabled = h.spells.Exists(sp => h.CanCast(sp));
            // Starts the investment at 1 or more.
            if (GUI.Button(new Rect(x + 196, p.y + 40, 92, 44), "Spell", button)) { spellMenu = true; invest = Mathf.Max(1, invest); }
            GUI.enabled = true;
            if (GUI.Button(new Rect(x + 294, p.y + 40, 92, 44), "Defend", button))
            {
                h.defending = true; Say(h.name + " braces (+2 DV)."); Sfx.Play("armorhit", 0.7f, 0.8f);
                // order holds party indices, which is what HeroFxPos expects.
                Vfx.Spawn("Prefabs/Combat/Shield/ShieldSoftBlue", HeroFxPos(order[actor]), cam, 0.6f);
                EndHeroTurn();
                return;
            }
            if (GUI.Button(new Rect(x + 392, p.y + 40, 92, 44), "Flee", button)) { Flee(); return; }
            if (GUI.Button(new Rect(x + 490, p.y + 40, 92, 44), "Quick", button))
            {
                // Sets the flag and returns without ending the turn.
                autoFight = true; Say("Quick fight: everyone attacks until it's over or someone is badly hurt (Esc stops).");
                return;
            }
            Rect w = new Rect(p.x + 14, p.y + 90, p.width - 28, 24);
            GUI.Label(w, "Weapon: " + h.Weapon.Title + "  (AV " + h.WeaponAv + ", " + h.Weapon.dmin + "-" + h.Weapon.dmax + ")   Mighty: -2 AV, +50% damage   Quick: auto-attack", small);
        }
        #endregion
    }
}
