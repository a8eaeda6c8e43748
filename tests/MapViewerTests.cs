/*
 * Starts the player with -mapviewer and walks the start map. It then opens the list of the three
 * maps, steps to map 86 and toggles its layers, views the three portraits, walks map 86, and
 * returns to the list. Each step is checked on its printed screen.
 */
using Xunit;

namespace DragonWars.Tests
{
    public class MapViewerTests
    {
        [Fact]
        public void TheViewerWalksTheStartMapThenBrowsesTheMapsAndPortraitsAndWalksAgain()
        {
            var run = new PlayerRun().Play("wait 0.5;key W;key D;key W;key D;key W;wait 0.2;screen;key Escape;wait 0.2;screen;"
                + "key RightArrow;key W;key F;key E;key G;wait 0.2;screen;click Portraits (P);wait 0.2;screen;"
                + "key Escape;key Return;wait 0.2;screen;key Escape;wait 0.2;screen;quit", "-mapviewer");
            var s = run.Out.Split("--- screen");
            Assert.True(s.Length == 7, run.Out + run.Err);
            Assert.Matches(@"Map res 71   cell \(\d+,\d+\)   facing S   steps [1-9]", s[1]);
            // The list is ordered 70, 71, 86, so the start map, 71, is 2/3.
            Assert.Matches(@"Map 2/3(</b>)?   resource 71 .*\n(.*\n)*res 70 .*\nres 71 .*\nres 86 ", s[2]);
            Assert.Matches(@"Map 3/3(</b>)?   resource 86 (.*\n)*Walls \(W\)\nFloor \(F\)\nEvents \(E\)\nGrid \(G\)", s[3]);
            Assert.Matches(@"Portraits \(3\)(.*\n)*1\n2\n3\n---", s[4]);
            Assert.Contains("Map res 86   cell (", s[5]);
            Assert.Matches(@"Map 3/3(</b>)?   resource 86", s[6]);
            // The viewer's own "Map res" header is expected throughout, never the game's "Map 71
            // (" form.
            Assert.DoesNotContain("Map 71   (", run.Out);
            Assert.DoesNotContain("Exception", run.Err);
        }
    }
}
