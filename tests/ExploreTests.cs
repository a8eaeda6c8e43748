using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace DragonWars.Tests
{
    public class ExploreTests
    {
        // A save of one hero at (x, y) facing dir; steps 1: the next ten steps roll no random encounter
        // (one may come every 4th step from the 8th on).
        internal static PlayerRun WithSave(string name, int map, int x, int y, int dir, PlayerRun run = null)
        {
            // When run is given, this save is added to it, so one run can hold two saves.
            return (run ?? new PlayerRun()).With(name, $"{{\"map\":{map},\"gx\":{x},\"gy\":{y},\"dir\":{dir},\"steps\":1,"
                + "\"heroes\":[{\"name\":\"Aldric\",\"str\":17,\"dex\":14,\"intel\":8,\"spr\":10,\"health\":37,\"stun\":18}]}");
        }

        // The HUD's facing, cell and step count on each screen of the run.
        internal static string[] Huds(PlayerRun run) =>
            Regex.Matches(run.Out, @"Facing \w   cell \d+,\d+   steps \d+").Select(m => m.Value).ToArray();

        internal static MapData Map(int id) => MapFile.Load().maps.First(m => m.id == id);

        // Presses of a move key toward d from (x, y), as maps.json's walls allow: 1 wall and 3 soft stone hold.
        static int Walk(MapData m, ref int x, ref int y, int d, int presses)
        {
            int n = 0;
            // Only bit 0 of the edge is tested, so types 1 and 3 hold while 0 and 2 pass. The loop
            // stops at the first edge that holds, and n counts the cells entered.
            for (; n < presses && (DungeonBuilder.EdgeType(m, x, y, d) & 1) == 0; n++) { x += new[] { 0, 1, 0, -1 }[d]; y += new[] { -1, 0, 1, 0 }[d]; }
            return n;
        }

        [Fact]
        public void OnTheStartMapTheKeysWalkAndTurnAndAWallStopsTheParty()
        {
            // Return starts a new game. D turns east without taking a step, so the second four W
            // presses walk east.
            var run = new PlayerRun().Play("wait 1;key Return;wait 1;screen;key W;key W;key W;key W;key D;key W;key W;key W;key W;wait 1;screen;quit");
            var hud = Huds(run);
            Assert.True(hud.Length == 2, run.Out + run.Err);
            var start = Regex.Match(hud[0], @"Facing N   cell (\d+),(\d+)   steps 0");
            Assert.True(start.Success, hud[0]);
            int x = int.Parse(start.Groups[1].Value), y = int.Parse(start.Groups[2].Value);
            var map = Map(71);
            // East starts where north ended, since x and y are passed by ref.
            int north = Walk(map, ref x, ref y, 0, 4), east = Walk(map, ref x, ref y, 1, 4);
            Assert.True(east < 4, "the walk east should meet a wall in maps.json");
            // Only cells entered count as steps; turns and presses into the wall add none.
            Assert.Equal($"Facing E   cell {x},{y}   steps {north + east}", hud[1]);
            Assert.DoesNotContain("Exception", run.Err);
        }

        [Fact]
        public void AnIllusoryWallLetsThePartyThroughSoftStoneHoldsAndALoadBringsBackOnlyTheSavedMaps()
        {
            var map = Map(86);
            int cells = map.width * map.height;
            int soft = Enumerable.Range(0, cells).First(i => (map.cells[i * 3] & 3) == 3);     // west side of the cell
            // The first cell with bit 2 of its first int set. save1 stands on it facing west (3).
            int secret = Enumerable.Range(0, cells).First(i => (map.cells[i * 3] & 4) != 0);
            var run = WithSave("save1.json", 86, secret % map.width, secret / map.width, 3);
            // One cell west of the soft stone, facing east (1), so W presses into it. Both saves
            // assume their cell is not in column 0.
            WithSave("quicksave.json", 86, soft % map.width - 1, soft / map.width, 1, run);
            // Four screens but three HUDs are checked, so one of the screens after J shows no HUD
            // line.
            run.Play("wait 1;click Load game;click Slot 1;wait 0.5;key W;wait 0.5;screen;key J;wait 0.3;screen;key J;key F9;wait 0.5;key W;wait 0.5;screen;quit");
            var hud = Huds(run);
            Assert.True(hud.Length == 3, run.Out + run.Err);
            // Through the secret side to the west: x is one less, and steps are 2, the saved 1
            // plus this one.
            Assert.Equal($"Facing W   cell {secret % map.width - 1},{secret / map.width}   steps 2", hud[0]);
            // The same cell and the same steps as saved, because the soft stone held.
            Assert.Equal($"Facing E   cell {soft % map.width - 1},{soft / map.width}   steps 1", hud[2]);
            // The map the title stood on is no land the loaded game has walked.
            Assert.Contains("Lands you have walked: Land 16.", run.Out);
            Assert.DoesNotContain("Exception", run.Err);
        }
    }

    [CollectionDefinition("Builds", DisableParallelization = true)]
    public class BuildsCollection { }

    // Builds the maps in this process: never beside other tests that make engine objects.
    [Collection("Builds")]
    public class MapBuildTests
    {
        [Fact]
        public void EachMapBuildsForItsLookWithMeshesAndItsOwnPieces()
        {
            // Each map id with a piece its look must build; only 86 gets a Roof.
            foreach (var (id, piece) in new[] { (70, "Treeline"), (71, "Slum"), (86, "Roof") })
            {
                var root = DungeonBuilder.Build(ExploreTests.Map(id), DungeonBuilder.Indoor(id));
                // More than 100 meshes with vertices, inactive children included.
                Assert.True(root.GetComponentsInChildren<MeshFilter>(true).Count(f => f.sharedMesh != null && f.sharedMesh.vertices.Length > 0) > 100, "map " + id);
                Assert.NotNull(root.transform.Find(piece));
                Assert.Equal(id == 86, root.transform.Find("Roof") != null);
                UnityEngine.Object.Destroy(root);
            }
        }

        [Fact]
        public void ACampsTentsStandOnTheGround()
        {
            var cell = new GameObject("Cell");
            Scenery.Landmark(cell.transform, Vector3.zero, "Camp", 0);
            var tents = cell.GetComponentsInChildren<MeshFilter>().Where(f => f.name == "Cone").ToArray();
            Assert.Equal(3, tents.Length);
            foreach (var t in tents) Assert.Equal(0f, t.transform.position.y, 3);     // the cone's base, as its doorway's
            UnityEngine.Object.Destroy(cell);
        }

        [Fact]
        public void DrawnArtIsWhole()
        {
            // The rowhouse's ground-floor arch over the window at x 34..79: both halves in timber, not the plaster.
            var front = Facades.Make(1, 7);
            // Columns 34 + b and 79 - b mirror each other across the arch, and blue under 0.25 is
            // taken as timber.
            for (int b = 5; b < 18; b++)
                Assert.True(front.GetPixel(34 + b, 211).b < 0.25f && front.GetPixel(79 - b, 211).b < 0.25f, "arch column " + b);
            // A portrait's parts overlap without a see-through seam: the head's rim crosses the torso, yet the middle stays solid.
            var art = ProceduralArt.MonsterPortrait(new MonsterType("Horned", 10, 3, 10, new Color(0.6f, 0.4f, 0.3f), 2, 1f));
            // Rows 40 to 139 of the middle column must be all but opaque.
            for (int y = 40; y < 140; y++) Assert.True(art.GetPixel(art.width / 2, y).a > 0.99f, "seam at " + y);
        }

        [Fact]
        public void OnPurgatoryAStrikeBrightensTheSunOnlyWithTheLightningSwitchOnAndTheThunderSoundsEitherWay()
        {
            var cam = new GameObject("Camera").AddComponent<Camera>();
            cam.tag = "MainCamera";
            var root = DungeonBuilder.Build(ExploreTests.Map(71), false);
            var sky = root.GetComponentInChildren<SkyDirector>();
            var sun = root.transform.Find("Sun").GetComponent<Light>();
            // Each frame is 1/30 s.
            Action<int> frames = n => { for (int i = 0; i < n; i++) { Runtime.BeginFrame(1f / 30f); Runtime.Update(); Runtime.EndFrame(); } };
            // With flashes off, a strike must leave the sun as it was and still bring the thunder.
            SkyDirector.Flashes = false;
            frames(1);
            float calm = sun.intensity;
            sky.Strike();
            frames(1);
            Assert.Equal(calm, sun.intensity);
            // 142 frames in all, about 4.7 s: past the 4.5 s lag and short of 5 s.
            frames(140);     // the thunder lags the light by up to 4.5 s; the storm's own first strike comes after 5 s
            Assert.True(sky.GetComponent<AudioSource>().isPlaying);
            SkyDirector.Flashes = true;
            sky.Strike();
            frames(1);
            Assert.True(sun.intensity > calm * 1.5f, sun.intensity + " after a strike, " + calm + " before");
            UnityEngine.Object.Destroy(root);
            UnityEngine.Object.Destroy(cam.gameObject);
            Runtime.EndFrame();
        }
    }
}
