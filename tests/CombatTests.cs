/*
 * Plays fights against the bandits' ambush on map 70 from quick saves whose party is written out
 * field by field, and reads the printed screens and the log. Pure-rule tests call Rules, Hero and
 * Monster directly for hit chance, damage, armour, casting and healing. Ambush can slip past the
 * bandits, so it replays a run up to six times; every fight test goes through it.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace DragonWars.Tests
{
    public class CombatTests
    {
        // The bandits' ambush: event 3 of the wilds (map 70) in make_scripts.py; the party stands a cell south of it, facing it.
        static readonly int[] Bandits = FindEvent(70, 3);

        /// <summary>
        /// Reads maps.json directly, keeps every third cell value (the event bytes) in order, and
        /// turns the index of ev into x = i % w, y = i / w.
        /// </summary>
        static int[] FindEvent(int id, int ev)
        {
            var m = JsonDocument.Parse(File.ReadAllText(Path.Combine(PlayerRun.Resources, "DragonWars", "maps.json")))
                .RootElement.GetProperty("maps").EnumerateArray().First(e => e.GetProperty("id").GetInt32() == id);
            int w = m.GetProperty("width").GetInt32(), i = m.GetProperty("cells").EnumerateArray().Select(c => c.GetInt32())
                .Where((c, k) => k % 3 == 2).ToList().IndexOf(ev);
            return new[] { i % w, i / w };
        }

        // A hero of a quick save: Strength and Spirit 40 (health 90, power 80), Low Magic at `magic` (48 is its id).
        static string Member(string name, int dex, int health, int magic = 0, string spell = "")
            => $"{{\"name\":\"{name}\",\"str\":40,\"dex\":{dex},\"intel\":16,\"spr\":40,\"health\":{health},\"stun\":45,\"power\":{(magic > 0 ? 80 : 0)},"
               + $"\"level\":1,\"skillIds\":[{(magic > 0 ? 48 : 39)}],\"skillLevels\":[{System.Math.Max(1, magic)}],\"spells\":[\"{spell}\"]}}";

        /// <summary>
        /// Aldric starts at 60 of 90 health so that a heal shows, and Zeva's Dexterity of 44 is the
        /// highest; the first screen expects her turn.
        /// </summary>
        static readonly string Strong = Member("Aldric", 40, 60) + "," + Member("Mira", 41, 90) + ","
            + Member("Brother Tam", 42, 90, 1, "Lesser Heal") + "," + Member("Zeva", 44, 90, 2, "Mage Fire");

        // Loads the quick save at the title (F9) and steps onto the bandits. Outside towns the party slips past them one time
        // in four (ScriptHost.OnFarCall); such a run is played again.
        static PlayerRun Ambush(string heroes, string then, params string[] args)
        {
            // The run is returned at the first try without the slip-past line, or at the sixth try
            // whatever it printed. The save puts the party one cell south of the bandits facing
            // north, so W steps onto them.
            for (int tries = 1; ; tries++)
            {
                var run = new PlayerRun().With("quicksave.json", $"{{\"version\":2,\"map\":70,\"gx\":{Bandits[0]},"
                    + $"\"gy\":{Bandits[1] + 1},\"dir\":0,\"gold\":10,\"beats\":[\"dilmun\"],\"heroes\":[{heroes}]}}");
                run.Play("wait 1;key F9;wait 0.5;key W;wait 1.5;screen;" + then + ";quit", args);
                if (!run.Out.Contains("You slip past unnoticed") || tries == 6) return run;
            }
        }

        static string[] Screens(PlayerRun run) => run.Out.Split("--- screen").Skip(1).ToArray();
        /// <summary>
        /// The cards' Health and Gold readings, in screen order, so two screens can be compared
        /// card by card.
        /// </summary>
        static string[] Cards(string screen) => Regex.Matches(screen, @"Health \d+/\d+|Gold \d+").Select(m => m.Value).ToArray();

        [Fact]
        public void AFightOnTheWildsIsWonWithMageFireAndBlowsAndTheScriptKeepsWhatItLeft()
        {
            // Seven screens: the ambush, the spell list closed, Mage Fire cast, the ally choice
            // closed, the heal, victory after Quick, and the script's message after Return.
            var run = Ambush(Strong, "click Spell;key Escape;wait 0.1;screen;click Spell;click Mage Fire;click Target;wait 1;screen;"
                + "click Spell;click Lesser Heal;key Escape;wait 0.1;screen;click Spell;click Lesser Heal;click Aldric;wait 1;screen;wait 2;"
                + "click Quick;wait 8;screen;key Return;wait 1;screen", "-selftest");
            var s = Screens(run);
            Assert.True(s.Length == 7, run.Out);
            Assert.Contains("Road Bandit", s[0]);
            Assert.Contains("Zeva's turn", s[0]);
            Assert.Contains("Attack", s[1]);                                   // Esc closed the spell list
            Assert.DoesNotContain("Back", s[1]);
            Assert.Matches(@"Zeva's Mage Fire (hits Road Bandit for \d+|misses Road Bandit)", s[2]);
            // Zeva's saved power of 80 drops to 78 after one Mage Fire.
            Assert.Contains("Power 78/80", s[2]);
            Assert.Contains("Brother Tam's turn", s[3]);                       // Esc closed the choice of an ally
            Assert.DoesNotContain("click an ally", s[3]);
            var healed = Regex.Match(s[4], @"Brother Tam casts Lesser Heal on Aldric: \+(\d) health");
            // Aldric's card must read 60 plus the healed amount out of 90; for a heal of 5 that is
            // Health 65/90.
            Assert.Contains("Health " + (60 + int.Parse(healed.Groups[1].Value)) + "/90", s[4]);
            Assert.Matches(@"(Mira|Aldric|Zeva|Brother Tam) hits Road Bandit for \d+", run.Out);
            var won = Regex.Match(s[5], @"Victory! \d+ experience each(, (\d+) gold)?\.");
            Assert.True(won.Success, s[5]);
            Assert.Matches(@"\w+ finds [\w -]+", s[5]);
            // The saved 10 gold plus any gold the victory line names; with no gold in that line it
            // stays Gold 10.
            Assert.Contains("Gold " + (10 + (won.Groups[2].Success ? int.Parse(won.Groups[2].Value) : 0)), s[5]);
            Assert.Contains("These bandits will collect no more tolls.", s[6]);
            Assert.Equal(Cards(s[5]), Cards(s[6]));                            // the script read the party back as the fight left it
            Assert.DoesNotMatch(@"\n-\d+\n", s[6]);                            // the blows' numbers have drifted away
            Assert.Contains("[Audio] music 'combat'", run.Err);
            Assert.DoesNotContain("Exception", run.Err);
        }

        [Fact]
        public void TheChanceToHitGrowsWithAttackOverDefenceButNeverReachesNoneOrCertain()
        {
            // From 3 against 3 to 5 against 3 the chance rises by 0.14. The last two asserts show
            // the top and bottom it is held to.
            Assert.Equal(0.55f, Rules.HitChance(3, 3), 4);
            Assert.Equal(0.69f, Rules.HitChance(5, 3), 4);
            Assert.Equal(0.95f, Rules.HitChance(40, 0), 4);
            Assert.Equal(0.10f, Rules.HitChance(0, 40), 4);
        }

        [Fact]
        public void ABlowMissesWhenTheRollIsOverTheChanceAndAHitLosesTheFoesArmourButNeverAllOfIt()
        {
            const float roll = 0.5f;                                           // a blow misses when the roll is over the chance
            Assert.False(roll > Rules.HitChance(3, 3));
            Assert.True(roll > Rules.HitChance(2, 3));
            var h = new Hero { name = "H", str = 16, weapon = new Item { name = "Club", isWeapon = true, dmin = 4, dmax = 4, strReq = 10 } };
            // With dmin and dmax both 4 the weapon roll is fixed, so 6 and 10 are exact for
            // Strength 16 and a Strength need of 10.
            Assert.Equal(6, h.RollDamage(false));
            Assert.Equal(10, h.RollDamage(true));
            var foe = new Monster(new MonsterType("F", 2, 4, 10, Color.gray, 0, 1f).Stats(3, 3, 2, 1, 4));
            Assert.Equal(2, foe.hp);                                           // 2 + a roll of 0 to 2 / 3
            Assert.Equal(1, foe.TakeHit(1));
            Assert.True(foe.Alive);
            Assert.Equal(4, foe.TakeHit(6));
            Assert.False(foe.Alive);
            var target = Hero.Make("T", Color.white, 10, 10, 10, 10);
            target.armor = new Item { name = "Jerkin", isArmor = true, ac = 2 };
            // A blow of 5 against armour 2 lands as 3. That takes health and stun each 3 down, and
            // the next blow of 14 lands as 12, emptying the 12 stun while health stays above 0.
            Assert.Equal(3, target.TakeHit(5));
            Assert.Equal((27, 12), (target.health, target.stun));               // health and stun alike
            target.TakeHit(14);
            Assert.True(target.Alive && !target.Conscious);                   // knocked out
        }

        [Fact]
        public void ASpellNeedsItsSchoolAndThePowerAndHealingStopsAtTheMaximumAndNotForTheDead()
        {
            var zeva = Hero.Make("Z", Color.white, 8, 8, 16, 13, Skill.LowMagic, 2, Spells.MageFire, Spells.ElvarsFire);
            Assert.True(zeva.CanCast(Spells.MageFire));
            Assert.False(zeva.CanCast(Spells.ElvarsFire));                     // High Magic not learned
            zeva.power = 1;
            // With power 1 Mage Fire cannot be paid for; one cast cost 2 in the fight above.
            Assert.False(zeva.CanCast(Spells.MageFire));
            zeva.health = 20; zeva.stun = 3;
            zeva.Heal(4);
            Assert.Equal((24, 7), (zeva.health, zeva.stun));
            zeva.Heal(40);
            Assert.Equal((zeva.maxHealth, zeva.maxStun), (zeva.health, zeva.stun));
            zeva.health = 0;
            zeva.Heal(4);
            Assert.Equal(0, zeva.health);
        }

        [Fact]
        public void AFledFightLeavesTheBanditsWaiting()
        {
            // Eight flee attempts, each followed by 3 s, before Return and the last screen.
            var run = Ambush(Strong, string.Concat(Enumerable.Repeat("click Flee;wait 3;", 8)) + "key Return;wait 1;screen");
            Assert.Contains("You slip away into the dark.", run.Out);
            Assert.Contains("Map 70", run.Screen);
            Assert.DoesNotContain("Flee", run.Screen);
            Assert.DoesNotContain("These bandits will collect no more tolls.", run.Out);
            Assert.DoesNotContain("Exception", run.Err);
        }

        [Fact]
        public void ALostFightEndsOnTheDefeatScreenAndEnterDragsThePartyBackToTheStart()
        {
            const string weak = "{\"name\":\"Aldric\",\"str\":1,\"dex\":1,\"intel\":10,\"spr\":1,\"health\":1,\"stun\":1,\"level\":1}";
            // A single hero with every stat at 1 defends eight times while the bandits strike.
            var run = Ambush(weak, string.Concat(Enumerable.Repeat("click Defend;wait 3.5;", 8)) + "screen;key Return;wait 1;screen");
            var s = Screens(run);
            Assert.Contains("The party has fallen", s[1]);
            Assert.Contains("Press Enter", s[1]);
            Assert.Matches(@"Road Bandit hits Aldric for \d+ - Aldric dies!", s[1]);
            Assert.Contains("Battered and robbed of hope", s[2]);
            Assert.Contains("Map 71", s[2]);
            // The party comes back on map 71 with 5 of the saved 10 gold and a full Health 12/12.
            Assert.Contains("Gold 5", s[2]);
            Assert.Contains("Health 12/12", s[2]);
            Assert.DoesNotContain("Exception", run.Err);
        }
    }
}
