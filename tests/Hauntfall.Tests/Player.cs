using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Hauntfall.Tests
{
    // Runs the built player host (stubs/UnityPlayer) as its own process, the way a user starts the game.
    public sealed class Player : IDisposable
    {
        public readonly Process Process;
        readonly StringBuilder output = new StringBuilder(), errors = new StringBuilder();
        public Player(string arguments, string stdin = null, Dictionary<string, string> environment = null)
        {
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "UnityPlayer.dll") + "\" " + arguments)
            { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
            start.Environment["HOME"] = Home;
            start.Environment["XDG_DATA_HOME"] = Path.Combine(Home, "data");
            start.Environment["HAUNTFALL_STANDIN_STEAM_USER"] = "player-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Caller entries are applied after the defaults, so they can replace HOME,
            // XDG_DATA_HOME or the Steam user.
            if (environment != null) foreach (var pair in environment) start.Environment[pair.Key] = pair.Value;
            Process = new Process { StartInfo = start };
            Process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            Process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
            Process.Start(); Process.BeginOutputReadLine(); Process.BeginErrorReadLine();
            // Closing stdin after the script marks the end of input. Callers that keep typing
            // commands pass null, so the stream stays open.
            if (stdin != null) { Process.StandardInput.Write(stdin); Process.StandardInput.Close(); }
        }
        // Each test class gets a clean home, so PlayerPrefs from one run don't leak into another test's run.
        public static string Home = Path.Combine(Path.GetTempPath(), "hauntfall-tests-" + Environment.ProcessId);
        public string Output { get { lock (output) return output.ToString(); } }
        public string Errors { get { lock (errors) return errors.ToString(); } }
        public int Wait(int seconds)
        {
            // On timeout the whole process tree is killed, and the exception carries everything
            // printed so far for diagnosis.
            if (!Process.WaitForExit(seconds * 1000)) { Process.Kill(true); throw new TimeoutException("player did not exit in " + seconds + " s\n" + Output + Errors); }
            // The untimed wait, after the timed one succeeded, lets the asynchronous output
            // handlers finish, so Output is complete before it is read.
            Process.WaitForExit();
            return Process.ExitCode;
        }
        public static (int code, string output, string errors) Run(string arguments, string stdin = null, int seconds = 120, Dictionary<string, string> environment = null)
        {
            using var player = new Player(arguments, stdin, environment);
            int code = player.Wait(seconds);
            return (code, player.Output, player.Errors);
        }
        /// <summary>
        /// The process can exit between the HasExited check and Kill, which throws
        /// InvalidOperationException; that case is ignored.
        /// </summary>
        public void Dispose() { try { if (!Process.HasExited) Process.Kill(true); } catch (InvalidOperationException) { } Process.Dispose(); }
    }
}
