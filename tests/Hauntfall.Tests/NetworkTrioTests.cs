/*
 * Runs each of the game's three networked self-checks as three batch-mode processes on the row's
 * fixed loopback port. A run passes only if every process exits with code 0 and prints its OK
 * line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading;
using Xunit;

namespace Hauntfall.Tests
{
    // The host-and-two-clients check runners over loopback TCP: the host first, then two clients once it listens;
    // the second run gives the host the flag that makes the first client the ghost.
    public class NetworkTrioTests
    {
        [Theory]
        [InlineData("-hauntfall-net-host-test", "-hauntfall-net-client-test", "-hauntfall-net-remote-ghost-test", 17877, "HAUNTFALL_NET")]
        [InlineData("-hauntfall-tension-net-host", "-hauntfall-tension-net-client", "-hauntfall-tension-net-remote", 17878, "HAUNTFALL_TENSION_NET")]
        [InlineData("-hauntfall-polish-net-host", "-hauntfall-polish-net-client", "-hauntfall-polish-net-remote", 17879, "HAUNTFALL_POLISH_NET")]
        public void HostAndTwoClientsRunToTheirOkLines(string host, string client, string remote, int port, string ok)
        {
            // The first pass adds no flag; the second appends the row's remote flag to the host's
            // arguments only.
            foreach (string ghost in new[] { "", " " + remote })
            {
                // Each role gets its own home and data folder and a user name that also differs
                // between the two passes.
                Func<string, Dictionary<string, string>> env = who => new() { ["HAUNTFALL_STANDIN_STEAM_USER"] = ok + ghost + who,
                    ["HOME"] = Path.Combine(Player.Home, ok + who), ["XDG_DATA_HOME"] = Path.Combine(Player.Home, ok + who) };
                using var h = new Player("-batchmode " + host + ghost, environment: env("host"));
                // Clients start once the port has a listener, the host has exited, or about 30 s
                // have passed.
                for (int i = 0; i < 300 && !h.Process.HasExited && !IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == port); i++) Thread.Sleep(100);
                using var a = new Player("-batchmode " + client, environment: env("a"));
                using var b = new Player("-batchmode " + client, environment: env("b"));
                // For the first row the host must print HAUNTFALL_NET_HOST_OK and each client
                // HAUNTFALL_NET_CLIENT_OK.
                foreach (var (p, line) in new[] { (h, "_HOST_OK"), (a, "_CLIENT_OK"), (b, "_CLIENT_OK") })
                    Assert.True(p.Wait(120) == 0 && p.Output.Contains(ok + line), ghost + "\n" + p.Output + p.Errors);
            }
        }
    }
}
