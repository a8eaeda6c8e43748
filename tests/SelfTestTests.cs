using System.IO;
using Xunit;

namespace DragonWars.Tests
{
    // Job 10: -selftest with autoplay.flag beside the game plays it unattended and leaves its log and pictures.
    public class SelfTestTests
    {
        [Fact]
        public void AutoPlayRunsToItsEndAndLeavesLogAndPictures()
        {
            var run = new PlayerRun();
            // run.Dir stays in front of the path only where "E:/..." is not a rooted path.
            string root = Path.Combine(run.Dir, "E:/Unity/DragonWars"), dir = Path.Combine(root, "AutoPlay");
            Directory.CreateDirectory(root);
            File.WriteAllText(Path.Combine(root, "autoplay.flag"), "");
            // about 25 s of fixed waits, and two fights that AutoPlay lets run up to 90 s each
            run.Play("wait 210", "-selftest");
            string log = File.ReadAllText(Path.Combine(dir, "log.txt"));
            Assert.Contains("autoplay done", log);
            Assert.Contains("quick fight: state Explore", log);
            Assert.DoesNotMatch("Exception|Error", log + run.Err);
            foreach (var shot in new[] { "01_title", "02_explore", "03_walk", "04_combat", "05_after_attack" })
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(dir, shot + ".png"))[..4]);
        }
    }
}
