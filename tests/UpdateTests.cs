// Job 12: the update check through the player, against the stand-in update server (stubs/UpdateServer).
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace DragonWars.Tests
{
    public class UpdateTests
    {
        // Serves a manifest for `latest` (with `sha`, or the download's true hash) and a small download, plays the game
        // as version `ours` (downloads land in run.Dir), and returns what the server printed.
        static string Serve(PlayerRun run, string latest, string sha, string ours, string commands)
        {
            string dir = Path.Combine(run.Dir, "server");
            Directory.CreateDirectory(dir);
            // The 4096 bytes come from a fixed seed, so the download is the same each run and its
            // hash can be taken here for the manifest.
            byte[] setup = new byte[4096];
            new Random(12).NextBytes(setup);
            File.WriteAllBytes(Path.Combine(dir, "setup.exe"), setup);
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "UpdateServer.dll"));
            psi.ArgumentList.Add(dir);
            using (var server = Process.Start(psi))
            {
                // The server prints its base address as its first line. The manifest can only be
                // written after that, with the address joined straight to setup.exe.
                string url = server.StandardOutput.ReadLine();
                File.WriteAllText(Path.Combine(dir, "latest.json"), "{\"version\":\"" + latest + "\",\"url\":\"" + url + "setup.exe\",\"sha256\":\""
                    + (sha ?? Convert.ToHexStringLower(SHA256.HashData(setup))) + "\"}");
                // These are set before play: the server to ask, the version to claim, and TMPDIR
                // under run.Dir, where the download is looked for.
                run.Env["DW_UPDATE_URL"] = url;
                run.Env["DW_VERSION"] = ours;
                run.Env["TMPDIR"] = run.Dir;
                // Kill in finally stops the server even when Play throws. The requests it printed
                // after its address are read once it has stopped.
                try { run.Play(commands); }
                finally { server.Kill(); }
                return server.StandardOutput.ReadToEnd();
            }
        }

        [Fact]
        public void NewerVersionIsOfferedDownloadedAndCheckedWithTheLaunchQuery()
        {
            var run = new PlayerRun();
            string asked = Serve(run, "1.10.0", null, "1.9.0", "wait 2;screen;click Update now;wait 3;screen;click Later;wait 0.5;screen;quit");
            string[] screens = run.Out.Split("--- screen");
            Assert.Contains("A newer version is out", screens[1]);
            Assert.Contains("Latest is v1.10.0", screens[1]);
            Assert.Contains("Later", screens[1]);
            Assert.Contains("GET /setup.exe", asked);
            Assert.Contains("Could not start the installer", screens[2]);   // the hash matched; a Windows setup cannot start here
            // After Later, the offer is gone.
            Assert.DoesNotContain("A newer version is out", screens[3]);
            // The launch check asks for latest.json with all these query fields, with hex ids of
            // 16 and 8 digits and v taken from DW_VERSION.
            Assert.Matches(@"GET /latest\.json\?t=\d+&e=launch&id=[0-9a-f]{16}&s=[0-9a-f]{8}&v=1\.9\.0&up=\d+&ia=\d+&lv=\d+&m=\d+", asked);
        }

        [Fact]
        public void SameVersionIsNotOffered()
        {
            var run = new PlayerRun();
            Serve(run, "1.10.0", null, "1.10.0", "wait 2;screen;quit");
            Assert.Contains("[Usage] anonymous usage stats are on", run.Err);   // the manifest came back
            Assert.DoesNotContain("A newer version is out", run.Screen);
        }

        [Fact]
        public void DamagedDownloadIsRefusedAndRemoved()
        {
            var run = new PlayerRun();
            // The manifest gives a hash other than the download's, so the file must be refused and
            // must not be left in run.Dir.
            Serve(run, "1.10.0", new string('0', 64), "1.9.0", "wait 2;click Update now;wait 3;screen;quit");
            Assert.Contains("The download was damaged. Try again.", run.Screen);
            Assert.False(File.Exists(Path.Combine(run.Dir, "DragonWars-Setup-1.10.0.exe")));
        }
    }
}
