using System;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Hauntfall.Tests
{
    public class MultiplayerVoiceTests
    {
        // Sends stdin commands, then `screen` until the output after this point shows `expected`.
        static string Screen(Player player, string expected, params string[] commands)
        {
            int from = player.Output.Length;
            foreach (string command in commands) player.Process.StandardInput.WriteLine(command);
            for (int i = 0; i < 40; i++)
            {
                player.Process.StandardInput.WriteLine("wait 0.5\nscreen");
                Thread.Sleep(500);
                string seen = player.Output.Substring(from);
                if (seen.Contains(expected)) return seen;
            }
            throw new Xunit.Sdk.XunitException("never shown: " + expected + "\n" + player.Output.Substring(from) + player.Errors);
        }

        [Fact]
        public void DirectIpJoinNeedsTheCodeAndStartsAContract()
        {
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            using var host = new Player(""); using var client = new Player("");
            string code = Regex.Match(Screen(host, "ACCESS CODE: ", "click MULTIPLAYER", "field 4 " + port, "click HOST DIRECT IP"), @"ACCESS CODE: (\d+)").Groups[1].Value;
            Screen(client, "Incorrect access code.", "click MULTIPLAYER", "field 1 ALICE", "field 2 127.0.0.1", "field 3 000000", "field 4 " + port, "click JOIN DIRECT IP");
            Screen(client, "ALICE (YOU)", "field 3 " + code, "click JOIN DIRECT IP", "wait 2", "click Ready");
            Assert.Contains("ALICE\nINVESTIGATOR / READY", Screen(host, "[START CONTRACT]"));
            Screen(host, "ENTITY / ", "click START CONTRACT");
            Screen(client, "CARRY 0 / 3");
        }

        // Boots the game in this process (static engine state), so it runs alone.
        [Collection("In-process engine")]
        public class InProcess
        {
            [Fact]
            public void LocalPreviewInABootedGame()
            {
                Environment.SetEnvironmentVariable("HAUNTFALL_STANDIN_STEAM_USER", "preview-" + Environment.ProcessId);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(Player.Home, "in-process"));
                EngineLoop.DestroyAllNow(); UnityPlayer.Placeholders.Register();
                EngineLoop.Boot(typeof(HauntGame).Assembly);
                try
                {
                    for (int i = 0; i < 10; i++) EngineLoop.Frame(1 / 60.0, i == 0);
                    VoiceChecks.LocalPreview(HauntGame.Instance.Voice, (ok, label) => Assert.True(ok, label));
                }
                finally { EngineLoop.DestroyAllNow(); }
            }
        }
    }
    [CollectionDefinition("In-process engine", DisableParallelization = true)] public class InProcessEngine { }
}
