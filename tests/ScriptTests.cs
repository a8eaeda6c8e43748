/*
 * Checks map events two ways: directly, by running the events of scripts.bytes in a fresh DwVm per
 * cell with a scripted Host, and through the game, by writing a quick save beside an event's cell
 * that PlayerRun loads with F9 before stepping in with W. Grid, Find and Beside work on grids in
 * north-row-first order with 3 bytes a cell. Step turns a cell index into the south-counted row
 * and column it stores before StepOnCell. Find locates an event by the words it prints, Beside
 * picks an open neighbour and the facing that enters the cell, and SavedAt places a hero there, so
 * no test hard-codes a cell number.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using DragonWars.Vm;
using Xunit;

namespace DragonWars.Tests
{
    // Map scripts and travel: the events of scripts.bytes in DwVm, and through the player.
    public class ScriptTests
    {
        static readonly string Res = Path.Combine(PlayerRun.Resources, "DragonWars");
        static readonly DwData Data = DwData.Load(File.ReadAllBytes(Path.Combine(Res, "scripts.bytes")));   // each VM copies what it changes
        /// <summary>
        /// Step offsets for directions 0 to 3 are north (y falls, since rows run north first),
        /// east, south and west. A direction's opposite is (d + 2) &amp; 3.
        /// </summary>
        static readonly int[] Dx = { 0, 1, 0, -1 }, Dy = { -1, 0, 1, 0 };

        // Answers as the test sets them; keeps the text and the cells the script changed.
        sealed class Host : DwNullHost
        {
            public string Text = "", Line = "";
            public bool Yes;
            /// <summary>
            /// Counts every Menu call, so a test can tell a refused key (the menu asked again) from
            /// an accepted one.
            /// </summary>
            public int Menus;
            public readonly Queue<int> Keys = new Queue<int>();
            public readonly List<int[]> Changed = new List<int[]>();
            public override void Print(string text) { Text += text; }
            public override bool YesNo() { return Yes; }
            /// <summary>
            /// Keys come back in the order queued. When the queue runs dry the fixed 155 is
            /// returned, so an event that asks more menus than were queued still finishes.
            /// </summary>
            public override int Menu(DwMenuSpec spec) { Menus++; return Keys.Count > 0 ? Keys.Dequeue() : 155; }
            public override string ReadLine(int maxLen) { return Line; }
            /// <summary>
            /// Only x, y and the first cell byte are kept. The rows are as the VM gives them,
            /// counted from the south, which the opened-wall test converts back.
            /// </summary>
            public override void MapCellChanged(int mapNo, int x, int y, byte b0, byte b1, byte b2) { Changed.Add(new[] { x, y, b0 }); }
        }

        // The grid of map id (3 bytes a cell, north row first, as maps.json), with its width.
        static byte[] Grid(int id, out int w)
        {
            // The data indexes maps from id 70, so map 71 is entry 1. The grid is copied out of
            // the map's resource from GridOffset, leaving Data's bytes untouched.
            var m = Data.GetMap(id - 70);
            w = m.Width;
            var g = new byte[m.Width * m.Height * 3];
            Array.Copy(Data.Get(m.Resource), m.GridOffset, g, 0, g.Length);
            return g;
        }

        // A fresh VM with the party on cell k of map id, the cell's event run.
        static void Step(int id, int k, Host h)
        {
            var vm = new DwVm(Data, h);
            var m = Data.GetMap(id - 70);
            vm.LoadMap(id - 70);
            // k / Width is the row counted from the north, and the stored row counts from the
            // south. On a map 32 wide and 32 high, k = 65 is grid row 2, column 1, so R[0] gets 29
            // and R[1] gets 1.
            vm.R[0] = (byte)(m.Height - 1 - k / m.Width);
            vm.R[1] = (byte)(k % m.Width);
            vm.StepOnCell();
        }

        // The cell of map id whose event says the words (asked nothing, it answers no and Esc).
        static int Find(int id, string words)
        {
            var g = Grid(id, out int w);
            for (int k = 0; k < g.Length / 3; k++)
            {
                var h = new Host();
                // A third byte of 0 means the cell has no event to run.
                if (g[k * 3 + 2] == 0) continue;
                // Each cell gets a new Host and, through Step, a new VM, so one event's text or
                // answers cannot leak into the next. The first matching cell in grid order wins.
                Step(id, k, h);
                if (h.Text.Contains(words)) return k;
            }
            throw new InvalidOperationException("no event says " + words);
        }

        // A quick save that puts one hero on map id at cell k, facing dir.
        static PlayerRun SavedAt(int id, int k, int dir, PlayerRun run = null)
        {
            // Grid is called only for the map's width, which is needed to split k into gx and gy.
            Grid(id, out int w);
            run ??= new PlayerRun();
            string file = Path.Combine(run.Dir, "persistent", "quicksave.json");
            // A quick save already in the run's persistent folder (as Carrying or an earlier F6
            // leaves) is reused, so its other fields stay and only the place below is overwritten.
            // Otherwise one plain hero is saved.
            var s = File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : JsonNode.Parse("{\"beats\":[\"dilmun\"],\"heroes\":"
                + "[{\"name\":\"Ana\",\"str\":14,\"dex\":12,\"intel\":10,\"spr\":10,\"health\":30,\"level\":1}]}");
            // gx and gy count rows from the north as Grid does, unlike the rows Step stores.
            s["map"] = id; s["gx"] = k % w; s["gy"] = k / w; s["dir"] = dir;
            return run.With("quicksave.json", s.ToJsonString());
        }

        // The open cell beside cell k of map id from which a step in direction dir enters it.
        static int Beside(int id, int k, out int dir)
        {
            var g = Grid(id, out int w);
            // The height is the grid's cell count divided by its width.
            int x = k % w, y = k / w, h = g.Length / 3 / w;
            for (int d = 0; d < 4; d++)
            {
                int nx = x + Dx[d], ny = y + Dy[d];
                if (nx < 0 || ny < 0 || nx >= w || ny >= h) continue;
                // North is the high nibble of this cell's first byte and west is its low nibble.
                // South is the high nibble of the cell below, and east is the low nibble of the
                // cell to the right. Walls to the south or east are read from the neighbour.
                int side = d == 0 ? g[k * 3] >> 4 : d == 3 ? g[k * 3] : d == 2 ? g[(k + w) * 3] >> 4 : g[(k + 1) * 3];
                // Low two bits of 0 mean the side is open, and the party then stands on the
                // neighbour facing back. For example, a neighbour to the north (d = 0) gives dir
                // 2, a step south into k.
                if ((side & 3) == 0) { dir = (d + 2) & 3; return ny * w + nx; }
            }
            throw new InvalidOperationException("no way into cell " + k);
        }

        [Fact]
        public void WalkingOntoTheSignShowsItsText()
        {
            // Aldric goes by a 14-letter name, longer than the 12 the script's member record holds.
            var run = new PlayerRun().Play("wait 1;key Return;key Escape;click Options;click Aldric;type the Bold;click Back;key Escape;"
                + "wait 1;key P;wait 0.5;click Read the sign;wait 4;screen;key Return;wait 0.5;screen;quit");
            // The sign's text reaches the output, and afterwards the full 14-letter name is still
            // on screen, not cut to the record's 12.
            Assert.Contains("WELCOME TO PURGATORY. MIND YOUR PURSE.\" Someone has scratched underneath", run.Out);
            Assert.Contains("Aldricthe Bold", run.Screen);
            Assert.DoesNotContain("joins the party", run.Out);
            Assert.Contains("(press any key or click)", run.Out);
            // The key-press prompt was printed on the first screen but is gone from the last one,
            // after Return.
            Assert.DoesNotContain("(press any key or click)", run.Screen);
        }

        // One hero carrying items, as a quick save's heroes.
        static PlayerRun Carrying(string items) => new PlayerRun().With("quicksave.json", "{\"beats\":[\"dilmun\"],\"heroes\":[{\"name\":\"Ana\","
            + "\"str\":14,\"dex\":12,\"intel\":10,\"spr\":10,\"health\":30,\"level\":1,\"armorIndex\":0,\"items\":[" + items + "]}]}");

        [Fact]
        public void GearWithALongNameIsStillWornAfterAnEvent()
        {
            int sign = Find(71, "MIND YOUR PURSE");
            int from = Beside(71, sign, out int dir);
            // The armour's 14-letter name is longer than the script record's 12. After the event,
            // AC 2 shows it is still worn, and no "Ana gets" shows it was not handed back as a new
            // item.
            var run = SavedAt(71, from, dir, Carrying("{\"name\":\"Leather Scraps\",\"isArmor\":true,\"ac\":2}"));
            run.Play("wait 1;key F9;wait 1;key W;wait 1;key Return;wait 0.5;screen;quit");
            Assert.Contains("MIND YOUR PURSE", run.Out);
            Assert.Contains("AC 2  Lv 1", run.Screen);
            Assert.DoesNotContain("Ana gets", run.Out);
        }

        [Fact]
        public void TheRustyKeyOpensItsDoorForGoodAndOnAnotherEventNothingHappens()
        {
            int door = Find(71, "its lock red with rust"), sign = Find(71, "MIND YOUR PURSE");
            Grid(71, out int w);
            var run = SavedAt(71, door + 1, 3, Carrying("{\"name\":\"Rusty Key\"}"));     // east of the door cell, the door in its west wall
            // After the key is used the party is quick saved and loaded, then walks west again.
            // Ending one column west of the door cell shows the opened door survived the save.
            run.Play("wait 1;key F9;wait 1;key W;wait 1;key Return;key C;wait 0.3;click Use here;wait 0.5;screen;key Return;"
                + "key F6;wait 0.3;key F9;wait 1;key W;wait 1;screen;quit");
            Assert.Contains("The rusty key grinds round in the lock", run.Out);
            Assert.Contains("cell " + (door % w - 1) + "," + door / w, run.Screen);
            int from = Beside(71, sign, out int dir);
            // From beside the sign, the same key has no door to open.
            run = SavedAt(71, from, dir, Carrying("{\"name\":\"Rusty Key\"}")).Play("wait 1;key F9;wait 1;key W;wait 1;key Return;key C;wait 0.3;"
                + "click Use here;wait 0.5;screen;quit");
            Assert.Contains("Nothing happens.", run.Screen);
        }

        [Fact]
        public void YesAndNoTakeTheirOwnBranch()
        {
            int beggar = Find(71, "beggar");
            var yes = new Host { Yes = true };
            Step(71, beggar, yes);
            Assert.Contains("one word: MERCY", yes.Text);
            var no = new Host();
            Step(71, beggar, no);
            Assert.Contains("Nor would I", no.Text);
            Assert.DoesNotContain("MERCY", no.Text);
        }

        [Fact]
        public void AMenuRefusesAKeyItHasNoOptionForAndEscWalksOn()
        {
            int woman = Find(71, "old woman");
            var h = new Host();
            // Each key is the letter with the top bit set. D comes first and must be refused, so
            // the menu asks again; two menus are counted before B is taken.
            h.Keys.Enqueue(128 | 'D'); h.Keys.Enqueue(128 | 'B');
            Step(71, woman, h);
            Assert.Equal(2, h.Menus);
            Assert.Contains("the damp goes out of your bones", h.Text);
            // With no queued keys, the menu gets Menu's fixed answer and the event ends with her
            // going back to her smoke.
            var esc = new Host();
            Step(71, woman, esc);
            Assert.Contains("goes back to her smoke", esc.Text);
        }

        [Fact]
        public void TheTypedWordOpensTheArchAndOnlyTheWord()
        {
            int guard = Find(71, "\"Word?\"");
            var g = Grid(71, out int w);
            // Bits 0x30 are the north side's low two bits as Beside reads them, so the guard's
            // north side starts closed.
            Assert.True((g[guard * 3] & 0x30) != 0, "the arch is shut");
            int from = Beside(71, guard, out int dir);
            var run = SavedAt(71, from, dir).Play("wait 1;key F9;wait 1;key W;wait 1;type pity;key Return;wait 1;screen;key Return;"
                + "wait 0.5;key S;wait 0.5;key W;wait 1;type mercy;key Return;wait 1;screen;key Return;wait 0.5;key W;wait 0.5;screen;"
                + "key S;wait 1;screen;quit");
            // seen[1] follows the word pity, seen[2] the word mercy, seen[3] the walk on, and
            // seen[4] the step back south.
            var seen = run.Out.Split("--- screen");
            Assert.Contains("\"Wrong,\" he says", seen[1]);
            Assert.Contains("He lifts the bar", seen[2]);
            // One row north of the guard cell means the party went through the opened arch.
            Assert.Contains("cell " + guard % w + "," + (guard / w - 1), seen[3]);
            // Back on the guard's cell, the word is not asked for again.
            Assert.DoesNotContain("Word?", seen[4]);
        }

        [Fact]
        public void TheGateAndTheRoadNorthMoveThePartyToTheOtherMap()
        {
            var doors = JsonNode.Parse(File.ReadAllText(Path.Combine(Res, "transfers.json")))["transfers"].AsArray();
            JsonNode door = null, edge = null;
            // door is the last transfer from map 71 with a positive event number. edge is the last
            // of the remaining transfers whose number is negative.
            foreach (var t in doors) if ((int)t["from"] == 71 && (int)t["ev"] > 0) door = t; else if ((int)t["ev"] < 0) edge = t;
            var g = Grid(71, out int w);
            int gate = -1;
            // The gate is the last cell in grid order whose event byte equals the transfer's ev.
            for (int k = 0; k < g.Length / 3; k++) if (g[k * 3 + 2] == (int)door["ev"]) gate = k;
            int from = Beside(71, gate, out int dir);
            var run = SavedAt(71, from, dir).Play("wait 1;key F9;wait 1;key W;wait 1;screen;key Y;wait 1;screen;quit");
            // The gate asks with Y for yes, and pressing Y moves the party to the door's target
            // map.
            Assert.Contains((string)door["prompt"] + "?\nYes  (Y)", run.Out);
            Assert.Contains("Map " + door["to"], run.Screen);
            int fromMap = (int)edge["from"];
            g = Grid(fromMap, out w);
            int rim = 0;
            while ((g[rim * 3] & 0x30) != 0) rim++;
            run = SavedAt(fromMap, rim, 0).Play("wait 1;key F9;wait 1;key W;wait 0.5;screen;key Escape;wait 0.5;screen;key W;wait 0.5;key Return;wait 1;screen;quit");
            var seen = run.Out.Split("--- screen");
            // seen[1] holds the road's prompt with Enter for yes. After Escape, seen[2] has no
            // prompt and the same map, and the second step with Return moves the party to edge's
            // target.
            Assert.Contains((string)edge["prompt"] + "?\nYes  (Enter)", seen[1]);
            Assert.DoesNotContain("Yes  (Enter)", seen[2]);
            Assert.Contains("Map " + fromMap + " ", seen[2]);
            Assert.Contains("Map " + edge["to"], run.Screen);
        }

        [Fact]
        public void AnOpenedWallStaysOpenThroughASaveAndALoad()
        {
            int lever = Find(86, "lever");
            var h = new Host();
            Step(86, lever, h);
            var g = Grid(86, out int w);
            int wall = -1, b0 = 0;
            foreach (var c in h.Changed)
            {
                int k = (g.Length / 3 / w - 1 - c[1]) * w + c[0];      // the VM counts rows from the south
                if (g[k * 3] != c[2]) { wall = k; b0 = c[2]; }      // the cell whose walls changed
            }
            int from = Beside(86, lever, out int dir);
            // F6 after the lever writes the quick save that the next run reads.
            var run = SavedAt(86, from, dir).Play("wait 1;key F9;wait 1;key W;wait 1;key Return;wait 0.5;key F6;wait 0.5;screen;quit");
            Assert.Contains("Quick saved.", run.Out);
            // If the 0x30 bits (the north side as Beside reads it) changed, the party starts on
            // the cell to the north facing south (2). Otherwise it starts on the cell to the west
            // facing east (1).
            bool north = (g[wall * 3] & 0x30) != (b0 & 0x30);
            // Passing run makes SavedAt reuse that quick save with only the place changed, so
            // reaching the wall cell shows the opening survived the save and the load.
            SavedAt(86, north ? wall - w : wall - 1, north ? 2 : 1, run).Play("wait 1;key F9;wait 1;key W;wait 1;screen;quit");
            Assert.Contains("cell " + (wall % w) + "," + (wall / w), run.Screen);
        }
    }
}
