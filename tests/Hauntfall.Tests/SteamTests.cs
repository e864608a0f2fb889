/*
 * Starts a host, reads its lobby code from the output, then starts a client with a random name
 * that joins by that code. The test then checks the host's next screen lists that name as a
 * waiting investigator.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Hauntfall.Tests
{
    // Steam multiplayer through the stand-in Steam client: a host and a client, two processes driven through stdin.
    public class SteamTests
    {
        /// <summary>
        /// Polls every 200 ms for up to 60 seconds and returns capture group 1, so each pattern
        /// needs a group. The from offset skips earlier output.
        /// </summary>
        static string Await(Player player, string pattern, int from = 0)
        {
            for (var clock = Stopwatch.StartNew(); clock.Elapsed.TotalSeconds < 60; Thread.Sleep(200))
            {
                var match = Regex.Match(player.Output.Substring(from), pattern);
                if (match.Success) return match.Groups[1].Value;
            }
            throw new TimeoutException("no " + pattern + "\n" + player.Output + player.Errors);
        }
        [Fact]
        public void ClientJoinsTheHostsLobbyByCode()
        {
            string name = "BOB" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using var host = new Player("");
            host.Process.StandardInput.Write("wait 2\npress F3\nwait 1\nclick HOST STEAM LOBBY\nwait 3\nscreen\n"); host.Process.StandardInput.Flush();
            string code = Await(host, @"LOBBY CODE: (\d+)");
            using var client = new Player("", $"wait 2\npress F3\nwait 1\nfield 1 {name}\nwait 1\nclick STEAM FRIENDS\nwait 1\nfield 1 {code}\nwait 1\nclick Join code\nwait 5\nscreen\nwait 30\nquit\n");
            Await(client, "(" + name + @" \(YOU\))");
            // Records the current output length so the final match only sees the screen printed
            // after the join.
            int seen = host.Output.Length;
            // Closing stdin after quit ends the host's input, so it exits after drawing the last
            // screen.
            host.Process.StandardInput.Write("screen\nquit\n"); host.Process.StandardInput.Close();
            Assert.Matches("\n" + name + "\r?\nINVESTIGATOR / WAITING", Await(host, "(?s)(=== screen ===.*=== end screen ===)", seen));
        }
    }
}
