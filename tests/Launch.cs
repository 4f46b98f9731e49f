using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

// One program at a time: under Mono, Turnoff's LoggedOn fails when a process it lists ends before
// its name is read, as the tests' own short-lived processes would.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Runs a program as its users run it here: a copy of its output folder, started through the
    /// Windows 7 launcher under Mono, with the stand-ins' settings in the environment.
    /// </summary>
    static class Launch
    {
        public static readonly string RepoRoot = FindRepoRoot();
        static readonly string Configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;

        static string FindRepoRoot()
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Programs.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }

        public static string Output(string project)
        {
            return Path.Combine(RepoRoot, project, "bin", Configuration, "net48");
        }

        public static string Intermediate(string project)
        {
            return Path.Combine(RepoRoot, project, "obj", Configuration, "net48");
        }

        /// <summary>Copies a program's build output to a new folder of its own.</summary>
        public static string CopyOutput(string project)
        {
            string dir = Path.Combine(Path.GetTempPath(), "programs-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            foreach (string file in Directory.GetFiles(Output(project)))
            {
                // Only the build's programs and libraries: not what earlier runs wrote there.
                if (file.EndsWith(".exe") || file.EndsWith(".dll") || file.EndsWith(".so"))
                {
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
                }
            }
            return dir;
        }

        /// <summary>What a stand-in recorded in a file of the run's folder; empty when nothing.</summary>
        public static string Recorded(string dir, string fileName)
        {
            string file = Path.Combine(dir, fileName);
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        public static Result Run(string dir, string program, string arguments, Dictionary<string, string> environment)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "Win7.exe " + program + " " + arguments);
            start.WorkingDirectory = dir;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            // The Windows command stand-ins come first, so this machine's own shutdown is never reached.
            start.EnvironmentVariables["PATH"] = Path.Combine(RepoRoot, "stubs", "windows") + ":" + Environment.GetEnvironmentVariable("PATH");
            start.EnvironmentVariables["WINTRUST_ROOTS"] = Path.Combine(RepoRoot, "stubs", "PowerMgmt", "bin", "signing", "trusted.pem");
            foreach (KeyValuePair<string, string> variable in environment)
            {
                start.EnvironmentVariables[variable.Key] = variable.Value;
            }
            using (Process process = Process.Start(start))
            {
                var error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                if (!process.WaitForExit(120000))
                {
                    process.Kill();
                }
                return new Result { ExitCode = process.ExitCode, Output = output + error.Result };
            }
        }

        public class Result
        {
            public int ExitCode;
            public string Output;
        }
    }
}
