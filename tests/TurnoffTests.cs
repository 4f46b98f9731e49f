/*
 * xUnit tests that copy the Turnoff build into a fresh directory, write one or more task XML files
 * into a tasks folder, and run Turnoff.exe with environment settings that point at that folder and
 * at a request file. Each test checks the exit code, any shutdown command the program records, and
 * sometimes Turnoff.log. TaskStore must run before Launch.Run, because the program reads the task
 * folder when it starts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class TurnoffTests
    {
        /// <summary>
        /// A task store holding a task, by default an enabled Shutdown task, and where the
        /// shutdown stand-in records its requests.
        /// </summary>
        static Dictionary<string, string> TaskStore(string dir, string trigger, DateTime startBoundary, bool enabled = true, string name = "Shutdown")
        {
            // The trigger argument becomes the element name inside Triggers, so CalendarTrigger
            // and TimeTrigger tasks share one layout.
            Directory.CreateDirectory(Path.Combine(dir, "tasks"));
            File.WriteAllText(Path.Combine(dir, "tasks", name),
                "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n<Task version=\"1.2\">\n  <Triggers>\n    <" + trigger + ">\n"
                + "      <StartBoundary>" + startBoundary.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) + "</StartBoundary>\n"
                + "      <Enabled>" + (enabled ? "true" : "false") + "</Enabled>\n    </" + trigger + ">\n  </Triggers>\n</Task>\n");
            // Later calls for the same directory add task files to the same folder, so the
            // settings from the first call still apply to them.
            return new Dictionary<string, string>
            {
                { "SCHTASKS_STORE", Path.Combine(dir, "tasks") },
                { "SHUTDOWN_REQUESTS", Path.Combine(dir, "shutdown-requests.txt") },
            };
        }

        [Fact]
        public void ZeroMinutesPowersOffAtOnce()
        {
            string dir = Launch.CopyOutput("002_Turnoff/src");
            Launch.Result result = Launch.Run(dir, "Turnoff.exe", "0", TaskStore(dir, "CalendarTrigger", DateTime.Now));
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("shutdown /p /f", Launch.Recorded(dir, "shutdown-requests.txt"));
        }

        [Fact]
        public void OneTimeTaskADayLateExits()
        {
            string dir = Launch.CopyOutput("002_Turnoff/src");
            // The start boundary is one day and one minute in the past.
            Dictionary<string, string> settings = TaskStore(dir, "TimeTrigger", DateTime.Now.AddDays(-1).AddMinutes(-1));
            // A task query slower than a second, as on a loaded machine.
            File.WriteAllText(Path.Combine(dir, "schtasks.exe"), "#!/bin/sh\nsleep 2\nexec " + Path.Combine(Launch.RepoRoot, "stubs", "windows", "schtasks.exe") + " \"$@\"\n");
            Process.Start("chmod", "+x " + Path.Combine(dir, "schtasks.exe")).WaitForExit();
            // The test directory comes first on PATH, so this slow script is found before the one
            // in stubs/windows.
            settings["PATH"] = dir + ":" + Path.Combine(Launch.RepoRoot, "stubs", "windows") + ":" + Environment.GetEnvironmentVariable("PATH");
            Launch.Result result = Launch.Run(dir, "Turnoff.exe", "0", settings);
            Assert.Equal(1, result.ExitCode);
            Assert.Equal("", Launch.Recorded(dir, "shutdown-requests.txt"));
            Assert.Contains("Exiting. Due to later time", File.ReadAllText(Path.Combine(dir, "Turnoff.log")));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DisabledShutdownTaskIsPassedOver(bool taskFollows)
        {
            string dir = Launch.CopyOutput("002_Turnoff/src");
            // This Shutdown task is written with Enabled set to false.
            Dictionary<string, string> settings = TaskStore(dir, "TimeTrigger", DateTime.Now.AddDays(-1), false);
            if (taskFollows)
            {
                // The Update task lands in the same tasks folder, and its returned settings are
                // discarded because they match the first ones.
                TaskStore(dir, "TimeTrigger", DateTime.Now.AddDays(-1), true, "Update");
            }
            Launch.Result result = Launch.Run(dir, "Turnoff.exe", "0", settings);
            Assert.Equal(0, result.ExitCode);
            Assert.Contains("shutdown /p /f", Launch.Recorded(dir, "shutdown-requests.txt"));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SilentPowersOffOnlyWhenNobodyIsSignedIn(bool signedIn)
        {
            string dir = Launch.CopyOutput("002_Turnoff/src");
            List<Process> session = new List<Process>();
            if (signedIn)
            {
                foreach (string name in new[] { "winlogon", "explorer" })
                {
                    // The copies of /bin/sleep run as processes named winlogon and explorer for
                    // 120 seconds, and the finally block kills them.
                    File.Copy("/bin/sleep", Path.Combine(dir, name));
                    session.Add(Process.Start(Path.Combine(dir, name), "120"));
                }
            }
            try
            {
                Launch.Result result = Launch.Run(dir, "Turnoff.exe", "-s", TaskStore(dir, "CalendarTrigger", DateTime.Now));
                Assert.Equal(0, result.ExitCode);
                // Splitting on "shutdown " and taking the last piece turns "shutdown /p /f" into
                // "/p /f". An empty file splits into a single "", so a signed-in run must record
                // nothing.
                Assert.Equal(signedIn ? "" : "/p /f", Launch.Recorded(dir, "shutdown-requests.txt").Trim().Split(new[] { "shutdown " }, StringSplitOptions.None).Last());
            }
            finally
            {
                session.ForEach(process => process.Kill());
            }
        }

        [Fact]
        public void LogPastTwoThousandLinesStartsAtABegin()
        {
            string dir = Launch.CopyOutput("002_Turnoff/src");
            List<string> log = Enumerable.Range(1, 2100).Select(line => "line " + line).ToList();
            log[49] = "run 1 - Turnoff: Begin";
            log[149] = "run 2 - Turnoff: Begin";
            File.WriteAllLines(Path.Combine(dir, "Turnoff.log"), log);

            Launch.Run(dir, "Turnoff.exe", "0", TaskStore(dir, "TimeTrigger", DateTime.Now.AddDays(-1)));

            string[] trimmed = File.ReadAllLines(Path.Combine(dir, "Turnoff.log"));
            // Starting at run 1 would leave 2051 old lines and starting at run 2 leaves 1951, so
            // the test expects the cut at the first Begin that keeps at most 2000.
            Assert.Equal("run 2 - Turnoff: Begin", trimmed[0]);
            // 1952 is the 1951 kept lines plus one line from this run.
            Assert.Equal(1952, trimmed.Length);
            Assert.Contains("Exiting. Due to later time", trimmed[1951]);
        }
    }
}
