using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;

namespace Hauntfall.Tests
{
    // The solo jobs played through the host's stdin (DESIGN.md jobs 2-5): each test sends commands, then `screen`, and reads what was drawn.
    // Walks end against walls and tables where they can, so a late frame does not move the player off course.
    public class SoloPlayTests
    {
        /// <summary>
        /// One game process per test, kept alive across batches; screens counts every `screen` sent
        /// so far.
        /// </summary>
        sealed class Session : IDisposable
        {
            readonly Player player; int screens;
            public Session(string user, string home = null)
            {
                var env = new Dictionary<string, string> { ["HAUNTFALL_STANDIN_STEAM_USER"] = "solo-" + user };
                // HOME and XDG_DATA_HOME both point inside the given folder, so saved settings
                // land where a later session with the same folder reads them back.
                if (home != null) { env["HOME"] = home; env["XDG_DATA_HOME"] = Path.Combine(home, "data"); }
                player = new Player("", null, env);
            }
            // Sends the commands (one a line), then `screen`, and returns what the screens of this batch printed (a `screen` among the commands too).
            public string Do(string commands)
            {
                player.Process.StandardInput.Write(commands.Trim() + "\nscreen\n"); player.Process.StandardInput.Flush();
                // first is the index of this batch's first screen. With 2 screens already sent and
                // one `screen` among the commands, screens becomes 4 and first is 2.
                int first = screens; screens += 1 + commands.Split('\n').Count(l => l.Trim() == "screen");
                for (var until = DateTime.UtcNow.AddSeconds(90); ; Thread.Sleep(50))
                {
                    string o = player.Output; int end = -1, start = -1;
                    // Finds end markers in order up to the newest one awaited; start is the header
                    // just before this batch's first end marker.
                    for (int i = 0; i < screens && (end = o.IndexOf("=== end screen ===", end + 1, StringComparison.Ordinal)) >= 0; i++) if (i == first) start = o.LastIndexOf("=== screen ===", end, StringComparison.Ordinal);
                    // end stays non-negative only once every awaited screen has printed. The last
                    // end marker is left out, so splitting on it yields one piece per screen.
                    if (end >= 0 && start >= 0) return o.Substring(start, end - start);
                    // Gives up after 90 s or when the process exits; the exception carries
                    // everything printed.
                    if (DateTime.UtcNow > until || player.Process.HasExited) throw new TimeoutException(o + player.Errors);
                }
            }
            /// <summary>
            /// Any "Exception" on stderr fails the test even if the exit code is 0.
            /// </summary>
            public int Quit() { player.Process.StandardInput.WriteLine("quit"); player.Process.StandardInput.Flush(); int code = player.Wait(30); Assert.DoesNotContain("Exception", player.Errors); return code; }
            public void Dispose() => player.Dispose();
        }
        /// <summary>
        /// Times(3, "press E") gives three "press E" lines.
        /// </summary>
        static string Times(int n, string line) => string.Concat(Enumerable.Repeat(line + "\n", n));
        static void Has(string text, string screen) => Assert.True(screen.Contains(text), "missing '" + text + "' in\n" + screen);

        [Fact]
        public void InvestigatorTakesToolsWalksInUsesTheHouseAndRecordsAClue()
        {
            using var s = new Session("investigator");
            s.Do("wait 1\nclick PLAY AS INVESTIGATOR\nwait 1");
            // Camp: face west, step to the tool table, crouch and sidestep along it pressing E: the first three tools are taken.
            string camp = s.Do("look 54.497 0\nhold W 0.286\nwait 0.5\nlook -42.857 0\nhold W 1\nwait 1.1\nhold LeftControl 3.5\nwait 0.6\nlook 0 -5.38\nhold D 1.3\n" + Times(160, "press E") + "wait 0.5");
            Has("CARRY 3 / 3", camp);
            Has("Sweeping 87.5–108 MHz", s.Do("press 3\nwait 0.2"));
            string drop = s.Do("press 4\nwait 0.1\npress Q\nwait 0.3");
            Has("Journal dropped", drop); Has("CARRY 2 / 3", drop);
            // West to the yard fence, diagonally to the porch, north to the front door; open it and walk in.
            Has("E / Open Front door", s.Do("look 42.857 5.38\nhold W 3\nwait 3.1\nlook 65.505 0\nhold W 4.1\nwait 4.3\nlook -22.648 0\nhold W 1\nwait 1.1"));
            Has("HIDDEN / Light is leaking", s.Do("press E\nwait 1.5\nhold W 1.089\nwait 1.2\nlook -42.857 0\nhold W 0.41\nwait 0.6\npress E\nwait 0.3"));
            Has("HIDDEN / Stay dark", s.Do("press F\nwait 0.3"));
            // One batch: stamina refills in about a second, so the crouch follows the sprint's screen without waiting on the test.
            string[] sprint = s.Do("press E\nwait 0.3\npress F\nlook 85.714 0\nhold LeftShift W 0.767\nwait 0.9\nscreen\nhold LeftControl 1\nwait 0.5").Split("=== end screen ===");
            Has("SPRINT", sprint[0]); Has("CROUCHED / quiet steps", sprint[1]);
            // North into the room divider: the wall holds the player in the parlor, then east into its corner.
            Assert.StartsWith("=== screen ===\nPARLOR", s.Do("wait 0.6\nlook -42.857 0\nhold W 3\nwait 3.1\nlook 42.857 0\nhold W 1.5\nwait 1.6").Replace("\r", ""));
            Has("E / Switch off room lights", s.Do("look 42.857 0\nhold W 0.5\nwait 0.6\nlook -3.333 -4.05\nwait 0.2"));
            Has("E / Switch on room lights", s.Do("press E\nwait 0.3"));
            // The door may already stand open; E is pressed only when the prompt offers to open
            // it.
            if (s.Do("look 46.190 4.05\nhold W 0.714\nwait 0.9\nlook -42.857 0\nhold W 1.118\nwait 1.3\nlook -42.857 0\nwait 0.2").Contains("E / Open PARLOR door")) s.Do("press E\nwait 1.5");
            // Through the hall (east wall, then west wall past any door leaf) to the fuse panel.
            Has("E / Main power off", s.Do("hold W 2\nwait 2.1\nlook -42.857 0\nhold W 1.07\nwait 1.2\nlook -42.857 0\nhold W 1.5\nwait 1.6\nlook 42.857 0\nhold W 1.357\nwait 1.5\nlook -42.857 0\nwait 0.2"));
            Has("E / Main power on", s.Do("press E\nwait 0.3"));
            if (s.Do("press E\nwait 0.3\nlook 42.857 0\nhold W 1.143\nwait 1.3\nlook -42.857 0\nwait 0.2").Contains("E / Open KITCHEN door")) s.Do("press E\nwait 1.5");
            // Into the kitchen, south to its corner, then toward the keepsake candle.
            string candle = s.Do("hold W 0.45\nwait 0.6\nlook -42.857 0\nhold W 2.5\nwait 2.6\nlook -42.857 0\nhold W 0.6\nwait 0.7\nlook 121.27 0\nhold W 0.43\nwait 0.6\nlook 0 -8.57\nwait 0.2");
            Has("flame", candle);
            // The candle may start lit or out, and E toggles it, so the expected prompt is the
            // opposite of the one shown.
            Has(candle.Contains("Extinguish flame") ? "E / Relight flame" : "E / Extinguish flame", s.Do("press E\nwait 0.3"));
            Has("SpiritBox placed and active", s.Do("press 3\nlook 0 -20\nwait 0.2\npress E\nwait 0.3"));
            Has("[Select: Silver bell]", s.Do("press Tab\nwait 0.2"));
            Has("[✓  Silver bell]", s.Do("click Silver bell\nwait 0.2"));
            s.Do("press Tab\nwait 0.2");
            // After the safe minute the Banshee answers the spirit box beside the player.
            string clue = "";
            // At most 50 four-second waits for the clue count, so the test fails after that rather
            // than hanging.
            for (int i = 0; i < 50 && !clue.Contains("1 / 2 clues"); i++) clue = s.Do("wait 4");
            Has("1 / 2 clues", clue);
            Assert.Equal(0, s.Quit());
        }

        [Fact]
        public void GhostAbilityKeysAnswerWhatTheHudPromisesAgainstTheBotTeam()
        {
            using var s = new Session("ghost");
            string hud = s.Do("wait 1\nclick PLAY AS THE GHOST\nwait 1");
            Has("ENTITY / Banshee", hud); Has("1 manifest  2 disturb  3 device  4 mark  5 possess  6 whisper  7 deceive  F slam  B fuse  Q hunt", hud);
            // In the safe minute each ability names what it still needs.
            foreach (var (key, says) in new[] { ("1", "Manifestation requires 18 power"), ("2", "Observation only until 01:00"), ("3", "Devices are protected"),
                ("4", "Mark needs the safe period to end"), ("5", "Possession: Wraith/Revenant"), ("6", "Whispers unlock after"), ("7", "Quarry's false call: 30 power"),
                ("T", "Scares need 18 power"), ("H", "Heat sight: Revenant or Banshee"), ("Q", "Hunt requires level 4"), ("F", "Face an open door within 2.6m") })
                Has(says, s.Do("press " + key + "\nwait 0.2"));
            Has("N night vision ON", s.Do("press N\nwait 0.2"));
            Has("T cast / Crossing apparition", s.Do("press 9\nwait 0.2"));
            Has("T cast / Doorway watcher", s.Do("press 8\nwait 0.2"));
            string later = hud;
            // Waits in 3 s steps, at most 30, until the HUD no longer shows the safe period.
            for (int i = 0; i < 30 && later.Contains("SAFE /"); i++) later = s.Do("wait 3");
            // Past the safe minute the entity acts on the house: a loose object (or a flame) near its haunt.
            string act = s.Do("press 2\nwait 0.3");
            Assert.True(act.Contains("Object disturbed") || act.Contains("Disturbance witnessed") || act.Contains("flame gutters out"), act);
            Assert.Equal(0, s.Quit());
        }

        [Fact]
        public void MenuCyclesGhostTypesAndCharactersAndThePauseMenuResumesOrReturns()
        {
            using var s = new Session("menu");
            // The "\\n" matches a backslash and an n as drawn on screen, not a line break.
            Has("Field investigator 1\\nF5", s.Do("wait 1"));
            foreach (var kind in new[] { "WRAITH", "REVENANT", "POLTERGEIST", "BANSHEE" }) Has("[SOLO GHOST: " + kind + " [G]]", s.Do("press G\nwait 0.1"));
            // Clicking also advances the kind, wrapping from Banshee to Wraith; the ghost started
            // later must be a Wraith.
            Has("[SOLO GHOST: WRAITH [G]]", s.Do("click SOLO GHOST\nwait 0.1"));
            // Nine presses of F5 go through every character and wrap back to the first.
            foreach (var name in new[] { "Field investigator 2", "Field investigator 3", "Field investigator 4", "Veiled girl", "The Burnt", "Hazmat apparition", "Ashen revenant", "Banshee sculpt / rig pending", "Field investigator 1" })
                Has(name + "\\nF5", s.Do("press F5\nwait 0.1"));
            Has("FIELD CAMP", s.Do("click PLAY AS INVESTIGATOR\nwait 1.2"));
            string paused = s.Do("press Escape\nwait 0.3");
            Has("CONTRACT PAUSED", paused); Has("[Resume]", paused); Has("[Return to menu [M]]", paused);
            // The clock is the line ending in "·  Esc"; First throws if no such line was drawn.
            string Clock(string screen) => screen.Split('\n').First(l => l.EndsWith("·  Esc"));
            Assert.Equal(Clock(paused), Clock(s.Do("wait 2")));   // the contract stands still while paused
            string resumed = s.Do("click Resume\nwait 1.5");
            Assert.DoesNotContain("CONTRACT PAUSED", resumed); Assert.NotEqual(Clock(paused), Clock(resumed));
            Has("[01   PLAY AS INVESTIGATOR", s.Do("press Escape\nwait 0.3\nclick Return to menu\nwait 0.3"));
            Has("ENTITY / Wraith", s.Do("click PLAY AS THE GHOST\nwait 1"));
            Assert.Equal(0, s.Quit());
        }

        [Fact]
        public void DisplaySettingsKeepOrRevertAndTheKeptChoiceIsBackAfterARestart()
        {
            // One folder per test process, emptied first so a setting saved by an earlier run
            // cannot satisfy the restart check.
            string home = Path.Combine(Path.GetTempPath(), "hauntfall-solo-display-" + Environment.ProcessId);
            if (Directory.Exists(home)) Directory.Delete(home, true);
            using (var s = new Session("display", home))
            {
                Has("Current: 1280 × 800 · Windowed", s.Do("wait 1\npress F2\nwait 0.2"));
                string d = s.Do("press RightArrow\nwait 0.1\npress UpArrow\nwait 0.1");
                Has("1600 × 900", d); Has("[Borderless fullscreen   ↔]", d);
                d = s.Do("press Return\nwait 0.1");
                Has("Current: 1600 × 900 · Fullscreen", d); Has("Reverting in 15 seconds", d); Has("[-Keep changes [Enter]-]", d);
                Has("Display setting saved.", s.Do("wait 0.6\nclick Keep changes\nwait 0.2"));
                // A second change is applied and then reverted, so the restart must still show the
                // kept 1600 × 900.
                Has("Current: 1920 × 1080 · Fullscreen", s.Do("press RightArrow\nwait 0.1\npress Return\nwait 0.6"));
                d = s.Do("click Revert\nwait 0.2");
                Has("Previous display setting restored.", d); Has("Current: 1600 × 900 · Fullscreen", d);
                Assert.Equal(0, s.Quit());
            }
            // A new process on the same folder: only the saved setting can bring 1600 × 900 back.
            using (var s = new Session("display", home))
            {
                Has("Current: 1600 × 900 · Fullscreen", s.Do("wait 1\npress F2\nwait 0.2"));
                Assert.Equal(0, s.Quit());
            }
        }

        // Boots the game in this process (static engine state), so it runs alone.
        [Collection("In-process engine")]
        public class InProcess
        {
            [Fact]
            public void TheFourObjectiveStationsShowTheirLiveInstructions()
            {
                // These variables are set on the test process itself, because the game boots
                // inside it.
                Environment.SetEnvironmentVariable("HAUNTFALL_STANDIN_STEAM_USER", "objectives-" + Environment.ProcessId);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Player.Home, "in-process"));
                // Clears objects left by any earlier in-process boot before booting; finally
                // clears them again for the next test.
                EngineLoop.DestroyAllNow(); UnityPlayer.Placeholders.Register();
                EngineLoop.Boot(typeof(HauntGame).Assembly);
                try
                {
                    Input.StartReading(new StringReader("click PLAY AS INVESTIGATOR"));
                    // At most 200 frames of 1/60 s for the click to start play.
                    for (int i = 0; i < 200 && !HauntGame.Instance.Playing; i++) { Thread.Sleep(10); EngineLoop.Frame(1 / 60.0, i == 0); }
                    // Twenty more frames run after play starts, before the labels are read.
                    for (int i = 0; i < 20; i++) EngineLoop.Frame(1 / 60.0, false);
                    var labels = UnityEngine.Object.FindObjectsByType<TextMesh>(FindObjectsSortMode.None).Where(t => t.name == "Live objective instructions").ToList();
                    // Exactly four stations, and at least one shows the idle relay instruction.
                    Assert.Equal(4, labels.Count); Assert.Contains(labels, t => t.text.Contains("HOLD C / RELAY IDLE"));
                }
                finally { EngineLoop.DestroyAllNow(); }
            }
        }
    }
}
