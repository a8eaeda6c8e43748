/*
 * Checks music and ambience. One test reads the [Audio] lines a selftest run writes to stderr; the
 * others drive Music and Ambience frame by frame. Frames advances Runtime by 1/30 s before each
 * tick, and Source finds a track by its clip name.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace DragonWars.Tests
{
    public class SoundTests
    {
        static void Frames(int n, System.Action tick)
        {
            for (int i = 0; i < n; i++) { Runtime.BeginFrame(1f / 30f); tick(); }
        }

        static AudioSource Source(string clip) =>
            Object.FindObjectsOfType<AudioSource>().FirstOrDefault(s => s.clip != null && s.clip.name == clip);

        [Fact]
        public void UnderSelftestTheMusicFollowsTheStateAndMAndXMuteIt()
        {
            var run = new PlayerRun().Play("wait 6;key Return;wait 1;key W;wait 4;key M;key X;wait 5;quit", "-selftest");
            // Each line gives the track, whether music is muted, and the loudest source. audit[1]
            // comes on the title, audit[2] in play, and audit[3] after M and X.
            var audit = Regex.Matches(run.Err, @"\[Audio\] music '(\w*)' .* muted (\w+); sources playing \d+ \(loudest ([\d.]+)\)")
                .Select(m => (track: m.Groups[1].Value, muted: m.Groups[2].Value, loudest: m.Groups[3].Value)).ToList();
            Assert.True(audit.Count >= 4, run.Err);
            // 1.00: the start map's storm may be rolling its thunder then
            Assert.Contains(audit[1], new[] { ("title", "False", "0.45"), ("title", "False", "1.00") });
            Assert.Contains(audit[2], new[] { ("game", "False", "0.45"), ("game", "False", "1.00") });
            // After M and X the music is muted and nothing sounds.
            Assert.Equal(("game", "True", "0.00"), audit[3]);
            Assert.Matches(@"Sfx: loaded [1-9]\d* sound groups", run.Err);
            Assert.DoesNotContain("Exception", run.Err);
        }

        [Fact]
        public void ATrackFadesInToItsLevelAndTheOneItReplacesFadesOutAndPausesUntilPickedAgain()
        {
            Music.Volume = 1f;
            Frames(18, () => Music.Tick("title"));
            var title = Source("01_Title Screen");
            // 18 frames is 0.6 s, which leaves the title partway to its level. After 48 frames
            // (1.6 s) it reaches 0.45.
            Assert.InRange(title.volume, 0.2f, 0.25f);
            Frames(30, () => Music.Tick("title"));
            Assert.Equal(0.45f, title.volume, 3);
            Frames(45, () => Music.Tick("game"));
            var game = Source("02_In-Game BGM");
            // After 1.5 s on the game track, the title is at 0 and paused, and the game track is
            // at 0.45.
            Assert.Equal((0f, false), (title.volume, title.isPlaying));
            Assert.Equal((0.45f, true), (game.volume, game.isPlaying));
            Frames(3, () => Music.Tick("title"));
            // Picking the title again sets it playing within 3 frames.
            Assert.True(title.isPlaying && title.volume > 0f);
        }

        [Fact]
        public void TheMapsAmbienceLayersComeUpAndTheLastMapsFadeOut()
        {
            Ambience.Volume = 1f;
            Ambience.Set(DungeonBuilder.LookFor(71), 71);
            Frames(30, () => Ambience.Tick(1f));
            // After 30 frames, map 71's three layers are listed in this order.
            Assert.Matches(@"^forest_wind \S+  trickle \S+  deepwind \S+$", Ambience.Describe());
            Ambience.Set(DungeonBuilder.LookFor(70), 70);
            Frames(60, () => Ambience.Tick(1f));
            // After 60 frames on map 70 only its own layers remain, at their levels, and map 71's
            // have faded out of the list.
            Assert.Equal("forest_wind 0.25  sea 0.50  birds 0.15", Ambience.Describe());
        }
    }
}
