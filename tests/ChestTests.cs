/*
 * Loads a quick save that puts Ana, with a pebble and 5 gold, beside the chest whose event byte is
 * 8 on map 71. It then plays the chest through: taking its gold and scroll, putting the scroll
 * back, taking it out again, and checking the inventory. Each of the six printed screens is
 * asserted on.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace DragonWars.Tests
{
    public class ChestTests
    {
        [Fact]
        public void TheChestInPurgatoryGivesItsScrollThenKeepsWhatIsPutInIt()
        {
            // Ana, with a pebble and 5 gold, beside the chest of map 71 (event 8 in make_scripts.py), facing it.
            var map = MapFile.Load().maps.First(m => m.id == 71);
            // Each cell takes three bytes and the third is its event, so k is the first cell with
            // event 8, at x = k % w, y = k / w.
            int w = map.width, k = Enumerable.Range(0, map.cells.Length / 3).First(i => map.cells[i * 3 + 2] == 8);
            int[] dx = { 0, 1, 0, -1 }, dy = { -1, 0, 1, 0 };
            // d is the first side of the chest cell whose edge bits are 0. North and west come
            // from the high and low nibble of the cell's own first byte, south from the north edge
            // of the cell below, and east from the west edge of the cell to the right.
            int d = Enumerable.Range(0, 4).First(s => ((s == 0 ? map.cells[k * 3] >> 4 : s == 3 ? map.cells[k * 3]
                : s == 2 ? map.cells[(k + w) * 3] >> 4 : map.cells[(k + 1) * 3]) & 3) == 0);
            var run = new PlayerRun().With("quicksave.json", $"{{\"map\":71,\"gx\":{k % w + dx[d]},"
                + $"\"gy\":{k / w + dy[d]},\"dir\":{(d + 2) & 3},\"steps\":1,\"gold\":5,\"version\":2,\"heroes\":[{{\"name\":\"Ana\","
                + "\"str\":14,\"dex\":12,\"intel\":10,\"spr\":10,\"health\":30,\"stun\":15,\"level\":1,\"items\":[{\"name\":\"Pebble\"}]}]}");
            run.Play("wait 1;key F9;wait 1;key P;wait 0.3;screen;key W;wait 1;screen;key A;wait 1;key Return;wait 0.5;screen;"
                + "key S;wait 0.5;key W;wait 1;key B;wait 0.5;key B;wait 0.5;screen;key C;wait 0.5;key A;wait 0.5;screen;"
                + "key D;wait 0.5;key C;wait 0.3;screen;quit");
            // The text before the first screen makes one extra piece, so six screens give seven
            // pieces.
            var s = run.Out.Split("--- screen");
            Assert.True(s.Length == 7, run.Out + run.Err);
            Assert.Contains("Open: treasure", s[1]);
            Assert.Contains("A chest:\n \nA) Open it\nB) Put an item in\n", s[2]);
            Assert.Contains("There are 12 gold pieces inside. You find: Les", s[3]);
            Assert.Contains("Ana gets Lesser Heal.", s[3]);
            // The saved 5 gold plus the chest's 12 gives 17.
            Assert.Contains("Gold 17 ", s[3]);
            Assert.Contains("Ana puts the Lesser Heal in the chest.\n \nA chest with things stored in it:\n", s[4]);
            Assert.DoesNotContain("A) Open it", s[4]);
            Assert.Contains("Ana takes the Lesser Heal.\n \nAn empty chest:", s[5]);
            Assert.Contains("Items (2/12)", s[6]);
            Assert.Contains("Lesser Heal\nLearn", s[6]);
        }
    }
}
