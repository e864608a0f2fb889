/*
 * Drives the game end to end for multiplayer and voice. Some tests start separate game processes
 * (Player), steer them through stdin commands and read back their screen text. One test checks the
 * transport alone over a raw socket. The nested InProcess tests boot the engine inside the test
 * process itself. Each networked test takes a loopback port the system reports free, hosts on it,
 * and has the others join with the access code the host displays.
 */
using System;
using System.Diagnostics;
using System.IO;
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
            // Only output written after this point counts, so text left by earlier commands can't
            // satisfy the check.
            int from = player.Output.Length;
            foreach (string command in commands) player.Process.StandardInput.WriteLine(command);
            for (int i = 0; i < 40; i++)
            {
                // Each round asks for half a second of game time and a fresh screen dump; 40
                // rounds of 500 ms allow about 20 s before the test fails, showing everything
                // printed since it began.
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
            // Binding port 0 lets the system pick a port; stopping the listener frees it for the
            // game host to listen on.
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            using var host = new Player(""); using var client = new Player("");
            // The host's access code is the digit run after "ACCESS CODE: " on its screen.
            string code = Regex.Match(Screen(host, "ACCESS CODE: ", "click MULTIPLAYER", "field 4 " + port, "click HOST DIRECT IP"), @"ACCESS CODE: (\d+)").Groups[1].Value;
            // A join with the wrong code 000000 must be refused before the real code is tried.
            Screen(client, "Incorrect access code.", "click MULTIPLAYER", "field 1 ALICE", "field 2 127.0.0.1", "field 3 000000", "field 4 " + port, "click JOIN DIRECT IP");
            Screen(client, "ALICE (YOU)", "field 3 " + code, "click JOIN DIRECT IP", "wait 2", "click Ready");
            // The host lists the client with its role and ready state before it offers to start.
            Assert.Contains("ALICE\nINVESTIGATOR / READY", Screen(host, "[START CONTRACT]"));
            Screen(host, "ENTITY / ", "click START CONTRACT");
            // The client is in the contract once its carry counter shows zero of three.
            Screen(client, "CARRY 0 / 3");
        }

        // A client that stops reading: once the host's queue for it overflows, the link is closed and the game is told it is lost.
        [Fact]
        public void APeerThatStopsReadingIsReportedLostWhenItsQueueOverflows()
        {
            var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
            using var host = new NetTransport(); host.Listen(port, true);
            using var peer = new TcpClient(); peer.Connect(IPAddress.Loopback, port);
            NetTransport.Event item = null;
            // Polls until a connected event arrives, sleeping 20 ms only when nothing is queued;
            // 250 tries bound the sleeps to about 5 s.
            for (int i = 0; i < 250 && item?.Kind != "connected"; i++) if (!host.Poll(out item)) Thread.Sleep(20);
            Assert.Equal("connected", item?.Kind);
            string state = new string('x', 60000);
            // 1000 sends of 60,000 characters, about 60 million in all, go to a peer that never
            // reads, so the host's outgoing queue for it has to overflow.
            for (int i = 0; i < 1000; i++) host.Send(item.Id, state);
            // The same variable is reused, so this loop waits for a later event whose kind is
            // lost.
            for (int i = 0; i < 250 && item?.Kind != "lost"; i++) if (!host.Poll(out item)) Thread.Sleep(20);
            Assert.Equal("lost", item?.Kind);
        }

        // Boots the game in this process (static engine state), so it runs alone.
        [Collection("In-process engine")]
        public class InProcess
        {
            [Fact]
            public void LocalPreviewInABootedGame()
            {
                // The game booted below runs under this per-process user name and its own data
                // folder, apart from any player processes.
                Environment.SetEnvironmentVariable("HAUNTFALL_STANDIN_STEAM_USER", "preview-" + Environment.ProcessId);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", System.IO.Path.Combine(Player.Home, "in-process"));
                // Clears objects left by an earlier in-process test, then registers the
                // placeholder assets again before booting.
                EngineLoop.DestroyAllNow(); UnityPlayer.Placeholders.Register();
                EngineLoop.Boot(typeof(HauntGame).Assembly);
                try
                {
                    // Ten frames at 1/60 s each; the second argument is true only on the first.
                    for (int i = 0; i < 10; i++) EngineLoop.Frame(1 / 60.0, i == 0);
                    var voice = HauntGame.Instance.Voice; VoiceChecks.LocalPreview(voice, (ok, label) => Assert.True(ok, label));
                    float gain = voice.InputGain, volume = voice.Volume;   // F4 draws a − for PLAYBACK VOLUME, then one for MIC GAIN
                    Input.StartReading(new StringReader("press F4\nclick − #2"));
                    // Commands are read in the background, so frames keep running, up to 200 of
                    // them 10 ms apart, until the mic gain changes.
                    for (int i = 0; i < 200 && voice.InputGain == gain; i++) { Thread.Sleep(10); EngineLoop.Frame(1 / 60.0, false); }
                    // One click lowers the gain by 0.25 and leaves playback volume alone, which
                    // shows the second − was the one hit.
                    Assert.Equal(gain - .25f, voice.InputGain); Assert.Equal(volume, voice.Volume);
                }
                finally { EngineLoop.DestroyAllNow(); }
            }

            // This process is a client listening; a host and a speaker (its microphone a generated voiced WAV) are processes.
            // The speaker holds V beside the listener (heard), then again once the listener walked 13 m away (not heard).
            [Fact]
            public void SpeechReachesANearListenerAndNotAFarOne()
            {
                string wav = Path.Combine(Player.Home, "speech.wav"); Directory.CreateDirectory(Player.Home);
                using (var w = new BinaryWriter(File.Create(wav)))   // 16 kHz 16-bit mono, 2 s: a 150 Hz buzz, 4 syllables a second
                {
                    w.Write("RIFF"u8); w.Write(64036); w.Write("WAVEfmt "u8); w.Write(16); w.Write(65537); w.Write(16000); w.Write(32000); w.Write(1048578); w.Write("data"u8); w.Write(64000);
                    // Harmonics 1 to 8 of 150 Hz at 1/h strength, times an envelope swinging
                    // between 0.2 and 1.0 four times a second. The harmonic sum can't exceed 1 +
                    // 1/2 + … + 1/8 ≈ 2.72, so 6000 times it stays within a short's 32767.
                    for (int i = 0; i < 32000; i++) { double t = i / 16000.0, s = 0; for (int h = 1; h < 9; h++) s += Math.Sin(300 * h * Math.PI * t) / h; w.Write((short)(6000 * s * (.6 + .4 * Math.Sin(8 * Math.PI * t)))); }
                }
                var free = new TcpListener(IPAddress.Loopback, 0); free.Start();
                int port = ((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
                // Only the speaker gets the WAV file as its microphone.
                using var host = new Player(""); using var speaker = new Player("", environment: new() { ["HAUNTFALL_STANDIN_MICROPHONE"] = wav });
                string code = Regex.Match(Screen(host, "ACCESS CODE: ", "click MULTIPLAYER", "field 4 " + port, "click HOST DIRECT IP"), @"ACCESS CODE: (\d+)").Groups[1].Value;
                Environment.SetEnvironmentVariable("HAUNTFALL_STANDIN_STEAM_USER", "listener-" + Environment.ProcessId);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Player.Home, "in-process"));
                EngineLoop.DestroyAllNow(); UnityPlayer.Placeholders.Register();
                EngineLoop.Boot(typeof(HauntGame).Assembly);
                // at carries this player's position out of the frame thread for the distance check
                // below.
                var game = HauntGame.Instance; bool stop = false; Vector3 at = default;   // frames run in real time on their own thread
                // Each frame is given the real time elapsed since the previous one; last starts at
                // 0, so only the first call passes true.
                var frames = new Thread(() => { var clock = Stopwatch.StartNew(); for (double last = 0, now; !stop; last = now, at = game.PlayerPosition, Thread.Sleep(15)) EngineLoop.Frame((now = clock.Elapsed.TotalSeconds) - last, last == 0); });
                // Checks every 100 ms and fails after about 10 s.
                void Until(Func<bool> done) { for (int i = 0; !done(); i++) { Assert.True(i < 100, "timed out"); Thread.Sleep(100); } }
                try
                {
                    frames.Start();
                    Input.StartReading(new StringReader($"click MULTIPLAYER\nfield 1 LISTENER\nfield 2 127.0.0.1\nfield 3 {code}\nfield 4 {port}\nclick JOIN DIRECT IP"));
                    // Ready is sent only once this game has its lobby member.
                    Until(() => game.Net.LocalMember != null); Input.StartReading(new StringReader("click Ready"));
                    Screen(speaker, "SPEAKER (YOU)", "click MULTIPLAYER", "field 1 SPEAKER", "field 2 127.0.0.1", "field 3 " + code, "field 4 " + port, "click JOIN DIRECT IP", "wait 2", "click Ready");
                    Screen(host, "[START CONTRACT]"); Screen(host, "ENTITY / ", "click START CONTRACT");
                    Until(() => game.Net.InMatch);
                    Screen(speaker, "MIC LIVE", "hold V 3"); Until(() => game.Voice.ReceivedFrames > 10);
                    // Walks backwards until more than 13 m separate this player from the first
                    // team member that isn't local.
                    Input.StartReading(new StringReader("hold S 6")); Until(() => Vector3.Distance(at, game.Team.Find(a => a.PeerId != game.Net.LocalId).Position) > 13);
                    int heard = game.Voice.ReceivedFrames;
                    // The speaker talks again, and three seconds later not one more voice frame
                    // may have arrived.
                    Screen(speaker, "MIC LIVE", "hold V 3"); Thread.Sleep(3000);
                    Assert.Equal(heard, game.Voice.ReceivedFrames);
                }
                finally { stop = true; frames.Join(); EngineLoop.DestroyAllNow(); }
            }
        }
    }
    /// <summary>
    /// DisableParallelization keeps the classes in this collection from running alongside other
    /// tests, since they share the engine's static state.
    /// </summary>
    [CollectionDefinition("In-process engine", DisableParallelization = true)] public class InProcessEngine { }
}
