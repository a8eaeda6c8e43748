/*
 * Checks the places list, which gives each place as steps by compass from the party, such as "2 S
 * 3 E  -  Talk to the beggar". Clicking a row walks there and runs its event, and Space walks
 * round walls to the nearest place once no page is open. Sealed rows lead nowhere. Entering the
 * wilds opens a story card that the journal keeps. Arrival cells are checked by replaying a row's
 * steps with CellOf.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace DragonWars.Tests
{
    public class PlacesTests
    {
        // Where a row of the places list points: "2 S 3 E  -  Talk to the beggar" from (x, y).
        static string CellOf(string row, int x, int y)
        {
            // Only the text before "  -  " holds steps. Each "n D" moves from the start, with any
            // letter other than N, S or E taken as west. From (5, 5), "2 S 3 E" gives y 7 and x 8,
            // so the result is "8,7".
            foreach (Match m in Regex.Matches(row.Split("  -  ")[0], @"(\d+) ([NSEW])"))
            {
                int n = int.Parse(m.Groups[1].Value);
                switch (m.Groups[2].Value) { case "N": y -= n; break; case "S": y += n; break; case "E": x += n; break; default: x -= n; break; }
            }
            return x + "," + y;
        }

        [Fact]
        public void ThePlacesListShowsTheMapsPlacesAndClickingOneWalksThereAndRunsItsEvent()
        {
            var run = new PlayerRun().Play("wait 1;key Return;wait 1;key P;wait 0.3;screen;click Talk to the;wait 3;screen;quit");
            var rows = Regex.Matches(run.Out, @"^.*  -  (Talk to the|Read the sign|Browse|Visit the|Leave|Look at).*$", RegexOptions.Multiline);
            Assert.True(rows.Count >= 5, run.Out);
            var hud = ExploreTests.Huds(run);
            var start = Regex.Match(hud[0], @"cell (\d+),(\d+)");
            var row = rows.First(r => r.Value.Contains("Talk to the")).Value;
            Assert.Contains("cell " + CellOf(row, int.Parse(start.Groups[1].Value), int.Parse(start.Groups[2].Value)) + " ", hud[1]);
            // Its event has the screen: a page to read, a question or a menu.
            Assert.Matches(@"press any key or click|Yes  \(Y\)|click an option", run.Screen);
            Assert.DoesNotContain("Exception", run.Err);
        }

        [Fact]
        public void SpaceWalksAroundAWallToTheNearestPlaceNotWhileAPageIsOpenAndASealedPlaceIsNotOffered()
        {
            // In the mine, west of the wall north of (4, 7): the ladder up is reached only round it, the altar not at all.
            Assert.Equal(1, DungeonBuilder.EdgeType(ExploreTests.Map(86), 4, 7, 0));
            // The script clicks the sealed row, then presses Space with the help page open and
            // closes it, and only then presses Space to walk.
            var run = ExploreTests.WithSave("quicksave.json", 86, 4, 7, 0).Play("wait 1;key F9;wait 0.5;screen;key P;wait 0.3;screen;"
                + "click (sealed;wait 0.5;key P;key F1;key space;wait 1;key Escape;wait 0.3;screen;key space;wait 4;screen;quit");
            var hint = Regex.Match(run.Out, @"SPACE\n(.*?)     (\d+) steps");
            Assert.True(hint.Success, run.Out);
            var row = Regex.Match(run.Out, @"^.*  -  " + Regex.Escape(hint.Groups[1].Value) + "$", RegexOptions.Multiline);
            Assert.Matches(@"  -  .*   \(sealed: no way in from here\)", run.Out);
            // Nothing before the last screen may start a walk: neither the sealed row nor Space
            // under the open page.
            Assert.DoesNotContain("You head for", run.Out.Substring(0, run.Out.LastIndexOf("--- screen")));
            var hud = ExploreTests.Huds(run);
            Assert.True(hud.Length == 4 && hud.Take(3).All(h => h == "Facing N   cell 4,7   steps 1"), run.Out);
            // "Facing N   " is 11 characters, so the substring starts at "cell". The steps are the
            // saved 1 plus the walk length from the Space hint.
            Assert.Equal($"cell {CellOf(row.Value, 4, 7)}   steps {1 + int.Parse(hint.Groups[2].Value)}", hud[3].Substring(11));
            Assert.Contains(hint.Groups[1].Value + "?", run.Screen);
        }

        [Fact]
        public void EnteringTheWildsTheFirstTimeOpensItsStoryCardAndTheJournalKeepsIt()
        {
            // Two steps south from the gate yard of Purgatory onto its south gate.
            var run = ExploreTests.WithSave("quicksave.json", 71, 26, 32, 2).Play("wait 1;key F9;wait 0.5;key W;key W;wait 1;screen;"
                + "key Y;wait 3;screen;wait 6;key Return;key Return;wait 0.5;screen;key J;wait 0.3;screen;quit");
            // Four screens plus the text before the first one make five pieces: the gate question,
            // the wilds with the card, the card closed after two Returns, and the journal.
            var s = run.Out.Split("--- screen");
            Assert.True(s.Length == 5, run.Out + run.Err);
            Assert.Contains("Leave Purgatory by the south gate?", s[1]);
            Assert.DoesNotContain("Beyond the Walls", s[1]);
            Assert.Matches(@"Map 70 (.*\n)*Beyond the Walls\nThe slum is behind you", s[2]);
            Assert.DoesNotContain("The slum is behind you", s[3]);
            Assert.Contains("What you have learned (click one to read it again):\nBeyond the Walls", s[4]);
            Assert.DoesNotContain("Exception", run.Err);
        }
    }
}
