/*
 * Sends a whole script on stdin, which is then closed, and checks that the menu screen is drawn
 * first, then the camp with an empty carry count, exiting cleanly.
 */
using Xunit;

namespace Hauntfall.Tests
{
    public class StartTests
    {
        [Fact]
        public void MenuIsDrawnAndPlayAsInvestigatorStartsAContract()
        {
            var (code, output, errors) = Player.Run("", "wait 2\nscreen\nclick PLAY AS INVESTIGATOR\nwait 2\nscreen\nquit\n");
            Assert.Equal(0, code);
            int menu = output.IndexOf("[01   PLAY AS INVESTIGATOR"), camp = output.IndexOf("FIELD CAMP");
            Assert.True(menu >= 0 && output.Contains("[02   PLAY AS THE GHOST") && output.Contains("[MULTIPLAYER"), output);
            // Positions after the menu show these lines came from the second screen, not the
            // first.
            Assert.True(camp > menu && output.IndexOf("CARRY 0 / 3") > menu, output);
            Assert.DoesNotContain("Exception", errors);
        }
    }
}
