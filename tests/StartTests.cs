/*
 * Plays from the title: the intro text must print before Begin, and Return must start play on map
 * 71 with no steps and no exception logged.
 */
using Xunit;

namespace DragonWars.Tests
{
    public class StartTests
    {
        [Fact]
        public void TheTitleShowsTheIntroAndAKeyBeginsPlayOnTheStartMap()
        {
            var run = new PlayerRun().Play("wait 1;screen;key Return;wait 1;screen;quit");
            int begin = run.Out.IndexOf("Begin");
            Assert.True(begin > 0 && run.Out.IndexOf("Oceana is a drowning world") < begin, run.Out);
            Assert.Contains("Map 71", run.Screen);
            Assert.Contains("steps 0", run.Screen);
            Assert.DoesNotContain("Exception", run.Err);
        }
    }
}
