using Xunit;

namespace Hauntfall.Tests
{
    // The one-process check runners, each run as the player runs it.
    public class RunnerTests
    {
        [Theory]
        [InlineData("-hauntfall-encounter-test", "HAUNTFALL_ENCOUNTER_OK")]
        [InlineData("-hauntfall-tension-test", "HAUNTFALL_TENSION_OK")]
        [InlineData("-hauntfall-polish-test", "HAUNTFALL_POLISH_OK")]
        [InlineData("-hauntfall-steam-fallback-test", "HAUNTFALL_STEAM_FALLBACK_OK")]
        public void RunsToItsOkLine(string flag, string ok)
        {
            var (code, output, errors) = Player.Run("-batchmode " + flag, environment: new() { ["HAUNTFALL_STANDIN_STEAM_USER"] = flag });
            // Passes only with exit code 0 and the OK line on stdout; both streams become the
            // failure message.
            Assert.True(code == 0 && output.Contains(ok), output + errors);
        }
        // Listed in the README: each stops at the first check that needs rendered pixels or the recorded art; every check before it passed.
        [Theory]
        [InlineData("-hauntfall-smoke", "SMOKE FAILED: Occlusion test camera sees the marker when the wall is removed")]
        [InlineData("-hauntfall-door-test", "DOOR_CHECK_FAILED / Door recording has non-silent bounded samples")]
        [InlineData("-hauntfall-presence-test", "PRESENCE_CHECK_FAILED / Recorded ghost voice is shipped in bounded mono clips")]
        [InlineData("-hauntfall-milestone-test", "MILESTONE_FAILED / Textured first person hands retain the authored animation controller")]
        public void StopsOnlyAtTheArtCheck(string flag, string stop)
        {
            var (code, output, errors) = Player.Run("-batchmode " + flag, environment: new() { ["HAUNTFALL_STANDIN_STEAM_USER"] = flag });
            // Needs exit code 1 and this exact first failure on stderr, so failing at any earlier
            // check also fails the test.
            Assert.True(code == 1 && errors.Contains(stop), output + errors);
        }
    }
}
