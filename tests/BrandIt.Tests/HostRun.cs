// Runs the start (the console host) as its own process with a script of commands, in a fresh
// folder, and hands back what it printed. Each run is a new game session, as a player's would be.
using System;
using System.Diagnostics;
using System.IO;

namespace BrandIt.Tests
{
    public sealed class HostRun
    {
        public string Folder { get; } = Directory.CreateTempSubdirectory("brandit-").FullName;
        public string UserData => Path.Combine(Folder, "UserData");

        /// <summary>Runs the commands (one a line) and returns everything printed.</summary>
        public string Run(string script, params string[] options)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Folder, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
            foreach (string o in options) start.ArgumentList.Add(o);
            using Process p = Process.Start(start);
            p.StandardInput.Write(script.Replace("; ", "\n") + "\nquit\n");
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            if (!p.WaitForExit(120_000)) { p.Kill(); throw new TimeoutException(output); }
            return output + err.Result;
        }

        /// <summary>Writes a preferences file as a player would before starting.</summary>
        public void Prefs(string text)
        {
            Directory.CreateDirectory(UserData);
            File.WriteAllText(Path.Combine(UserData, "MelonPreferences.cfg"), text);
        }
    }
}
