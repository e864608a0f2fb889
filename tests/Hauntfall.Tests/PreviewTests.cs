/*
 * Runs each preview mode in batch mode and checks three things: the ScreenCapture lines on stdout
 * match the expected path list exactly and in order, the exit code is 0, and stderr has no
 * "Exception".
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Hauntfall.Tests
{
    public class PreviewTests
    {
        // Each self-ending preview steps through every shot, asks ScreenCapture for each path in order, and quits with 0.
        [Theory]
        [InlineData("-hauntfall-atmosphere-preview -hauntfall-capture-atmosphere", "0.16-{0}", 8)]
        [InlineData("-hauntfall-surface-preview", "0.18.1-surfaces-{0}", 5)]
        [InlineData("-hauntfall-polish-preview", "0.18.1-house-{0}", 7)]
        [InlineData("-hauntfall-tension-preview", "0.18-tension-{0}", 10)]
        [InlineData("-hauntfall-vision-preview", "0.16-{0}", 0)] // 0: the two named shots, night vision then heat sight
        [InlineData("-hauntfall-house-preview -hauntfall-capture-house", "0.18.1-house-{0}", 5)]
        public void PreviewCapturesEveryShotAndQuits(string flags, string name, int shots)
        {
            var (code, output, errors) = Player.Run("-batchmode " + flags, null, 90, new System.Collections.Generic.Dictionary<string, string> { ["HAUNTFALL_STANDIN_STEAM_USER"] = "preview-" + flags.GetHashCode() });
            string dir = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "Hauntfall_Data", "../../../../Builds/Screenshots"));
            // With 5 shots and "0.18.1-surfaces-{0}", the names are 0 to 4, giving surfaces-0.png
            // through surfaces-4.png.
            var names = shots == 0 ? new object[] { "night-vision", "heat-sight" } : Enumerable.Range(0, shots).Cast<object>().ToArray();
            var expected = names.Select(n => "ScreenCapture.CaptureScreenshot: " + dir + "/" + string.Format(name, n) + ".png");
            // Carriage returns are trimmed so Windows line endings still compare equal. Other
            // output lines are ignored, but an extra or missing capture fails the test.
            var printed = output.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.StartsWith("ScreenCapture."));
            Assert.Equal(expected, printed);
            Assert.Equal(0, code);
            Assert.DoesNotContain("Exception", errors);
        }
    }
}
