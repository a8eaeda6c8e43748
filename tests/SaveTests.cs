/*
 * Drives the game through PlayerRun command scripts to check saving and loading. It covers slot
 * saves and quick saves putting the party back where it was, unreadable or invalid saves being
 * shown empty or refused, version-1 saves getting renumbered skills, and options in
 * playerprefs.txt carrying into the next run. Each test reads printed screens from run.Out or
 * run.Screen, errors from run.Err, and files from the persistent folder under run.Dir. Places
 * pulls one HUD block per printed screen, so positions can be compared in print order.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace DragonWars.Tests
{
    public class SaveTests
    {
        // The HUD's place lines of each screen a run printed: map, facing, cell, steps, gold.
        static string[] Places(PlayerRun run)
        {
            // The dot does not cross a newline, so each match is exactly the three lines from the
            // Map line to the Gold line, one match per printed screen.
            var ms = Regex.Matches(run.Out, @"Map \d+ .*\nFacing .*\nGold \d+");
            var all = new string[ms.Count];
            for (int i = 0; i < all.Length; i++) all[i] = ms[i].Value;
            return all;
        }

        [Fact]
        public void SavingToASlotAndLoadingItPutsThePartyBackAndSoDoTheQuickKeys()
        {
            var run = new PlayerRun().Play("wait 1;key Return;hold W 0.7;key Escape;click Save game;click Slot 1;screen;click Close;"
                + "click Resume;hold W 0.7;key F6;wait 0.3;screen;key Escape;click Load game;click Slot 1;wait 0.5;screen;"
                + "key F9;wait 0.5;screen;quit");
            var at = Places(run);
            // Four screens are printed: after the slot save, after the quick save (F6), after
            // loading slot 1 and after the quick load (F9). The full output is the failure message
            // if the count differs.
            Assert.True(at.Length == 4, run.Out);
            Assert.Contains("Saved to slot 1.", run.Out);
            Assert.True(File.Exists(Path.Combine(run.Dir, "persistent", "save1.json")));
            // The second walk must have moved the party, or the next checks could not tell which
            // save was loaded.
            Assert.NotEqual(at[0], at[1]);
            // Loading slot 1 returns to the first place and F9 returns to the quick-saved one, so
            // each save kept its own position.
            Assert.Equal(at[0], at[2]);
            Assert.Equal(at[1], at[3]);
            Assert.DoesNotContain("Exception", run.Err);
        }

        [Fact]
        public void ASaveThatCannotBeReadIsShownEmptyOrRefused()
        {
            // Slot 1 is not JSON at all. Slot 2 parses but names map 999, and it is refused only
            // when clicked.
            var run = new PlayerRun().With("save1.json", "not json {");
            run.With("save2.json", "{\"map\":999,\"heroes\":[{\"name\":\"X\"}]}");
            run.Play("wait 1;click Load game;click Slot 2;wait 0.3;screen;quit");
            Assert.Contains("Could not read save 1", run.Err);
            Assert.Contains("Slot 1\nempty", run.Screen);
            Assert.Contains("That save can't be read.", run.Screen);
            // Load game is still on screen after the refusal.
            Assert.Contains("Load game", run.Screen);
        }

        [Fact]
        public void AVersionOneSaveHasItsSkillIdsRenumbered()
        {
            // Before version 2, skill ids counted from 0: 14 was Swords, 0 Bandage. No version field: version 1.
            var run = new PlayerRun().With("save1.json", "{\"map\":70,\"gx\":8,\"gy\":20,\"dir\":1,\"gold\":77,\"beats\":[\"dilmun\"],\"heroes\":[{\"name\":\"Old Hero\","
                + "\"str\":15,\"dex\":12,\"intel\":10,\"spr\":10,\"health\":20,\"level\":2,\"skillIds\":[14,0],\"skillLevels\":[3,2]}]}");
            // Key C brings up the screen listing the hero's skills, so the renumbered skills show
            // with their levels.
            run.Play("wait 1;click Load game;click Slot 1;wait 0.5;key C;wait 0.3;screen;quit");
            Assert.Contains("Map 70", run.Screen);
            Assert.Contains("cell 8,20", run.Screen);
            Assert.Contains("Gold 77", run.Screen);
            Assert.Contains("Swords  3", run.Screen);
            Assert.Contains("Bandage  2", run.Screen);
        }

        [Fact]
        public void TheOptionsAreKeptForTheNextRun()
        {
            var first = new PlayerRun()
                .Play("wait 1;key Return;key Escape;click Options;slide 2 0.25;click Lightning;click Mute music;click Mute effects;click Share anonymous;click Aldric;type Bob;click Back;quit");
            // The second run starts from a copy of the first run's playerprefs.txt, so whatever it
            // shows can only come from that file.
            var second = new PlayerRun().With("playerprefs.txt", File.ReadAllText(Path.Combine(first.Dir, "persistent", "playerprefs.txt")));
            second.Play("wait 1;key Return;key Escape;click Options;screen;click Lightning;click Mute music;click Mute effects;quit");
            // The 0.25 set on slider 2 comes back as 25% music volume, and the typed text was
            // appended to the hero's name, not put in its place.
            Assert.Contains("Music volume   25%", second.Screen);
            Assert.Contains("AldricBob", second.Screen);
            Assert.Contains("usage stats are off", second.Err);
            // The switches showed what was kept: clicking them turns the flashes back on and the sound back up.
            string prefs = File.ReadAllText(Path.Combine(second.Dir, "persistent", "playerprefs.txt"));
            Assert.Contains("int lightning=1", prefs);
            Assert.Contains("int musicMuted=0", prefs);
            Assert.Contains("int sfxMuted=0", prefs);
        }
    }
}
