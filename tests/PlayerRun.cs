using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace DragonWars.Tests
{
    // Plays the game in the player stand-in as a player would: commands on standard input,
    // the screens on standard output, the log on standard error. Each run has a folder of its own.
    public sealed class PlayerRun
    {
        /// <summary>
        /// DW_RESOURCES wins when set. Otherwise the search climbs from the test binary's folder
        /// and throws if no parent holds src/Assets/Resources.
        /// </summary>
        public static readonly string Resources = Environment.GetEnvironmentVariable("DW_RESOURCES") ?? Find(Path.Combine("src", "Assets", "Resources"));
        /// <summary>
        /// A random 8-character folder per run keeps saves and PlayerPrefs from leaking between
        /// runs.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "dw-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        public string Out = "", Err = "";
        public readonly Dictionary<string, string> Env = new Dictionary<string, string>();   // more settings for the player

        public PlayerRun() { Directory.CreateDirectory(Path.Combine(Dir, "persistent")); }

        // A file in the run's persistent folder (a save, the PlayerPrefs), there when the game starts.
        public PlayerRun With(string name, string text)
        {
            File.WriteAllText(Path.Combine(Dir, "persistent", name), text);
            return this;
        }

        public PlayerRun Play(string commands, params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = Dir, RedirectStandardInput = true,
                RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Player.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["DW_RESOURCES"] = Resources;
            psi.Environment["DW_PERSISTENT"] = Path.Combine(Dir, "persistent");
            // These are applied after the two defaults, so Env can override them.
            foreach (var e in Env) psi.Environment[e.Key] = e.Value;
            using (var p = Process.Start(psi))
            {
                // Standard error is drained in the background while standard output is read.
                // Reading one after the other could stall once the game fills the other pipe.
                var err = p.StandardError.ReadToEndAsync();
                // Each ';' becomes a line, so every command is one line. Closing input marks the
                // end of the commands.
                p.StandardInput.Write(commands.Replace(';', '\n') + "\n");
                p.StandardInput.Close();
                Out = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Err = err.Result;
            }
            return this;
        }

        // The text of the last `screen` the run printed.
        public string Screen
        {
            get
            {
                int at = Out.LastIndexOf("--- screen", StringComparison.Ordinal);
                // With no screen printed this is empty. Otherwise the text begins with the marker
                // itself.
                return at < 0 ? "" : Out.Substring(at);
            }
        }

        static string Find(string rel)
        {
            for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent)
                if (Directory.Exists(Path.Combine(d.FullName, rel))) return Path.Combine(d.FullName, rel);
            throw new DirectoryNotFoundException(rel);
        }
    }
}
