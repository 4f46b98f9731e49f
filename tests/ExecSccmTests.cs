/*
 * Runs ExecSccm end to end through Launch, each test in a fresh copy of its build output. The
 * tests check the exit code, the console output, the log, and the alarm line that PowerMgmt writes
 * to AmtAlarm.txt. Repository writes the class files that the System.Management stub reads, with
 * schedule tokens built by Token. Some tests also set TZ, LANG or LC_ALL to vary the time zone and
 * culture of the run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Xunit;

namespace Tests
{
    public class ExecSccmTests
    {
        static readonly Dictionary<string, string> NoSettings = new Dictionary<string, string>();

        /// <summary>A schedule token: start date and time, type, and the type's own fields.</summary>
        internal static ulong Token(DateTime start, int type, ulong fields)
        {
            // Minute takes bits 58 to 63, hour 53 to 57, day 48 to 52, month 44 to 47, and year
            // minus 1970 bits 38 to 43, so only years 1970 to 2033 fit. The type starts at bit 19,
            // and the fields are ORed in below it unchecked. Each cast comes before its shift, and
            // shifts bind tighter than |.
            return (ulong)start.Minute << 58 | (ulong)start.Hour << 53 | (ulong)start.Day << 48 | (ulong)start.Month << 44
                | (ulong)(start.Year - 1970) << 38 | (ulong)type << 19 | fields;
        }

        static string NonRecurring(DateTime start)
        {
            // Type 1 with no fields, as 16 zero-padded uppercase hex digits, the width Repository
            // relies on when it joins tokens.
            return Token(start, 1, 0).ToString("X16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Writes a WMI repository for the stand-in: software distributions as
        /// "ID|manufacturer or empty|expiry or empty", each with the schedule tokens that follow it.
        /// </summary>
        static Dictionary<string, string> Repository(string dir, params string[][] advertisements)
        {
            // The folders mirror the namespace root\ccm\Policy\Machine; the scheduler class lives
            // in its actualconfig child.
            string machine = Path.Combine(dir, "wmi", "root", "ccm", "Policy", "Machine");
            Directory.CreateDirectory(Path.Combine(machine, "actualconfig"));
            List<string> distributions = new List<string>();
            List<string> schedules = new List<string>();
            foreach (string[] advertisement in advertisements)
            {
                // Split always gives three entries, so "PS5||" yields an ID and two empty strings,
                // and neither optional line is written.
                string[] fields = advertisement[0].Split('|');
                // The ID comes first so that it names the instance in the path the stub builds.
                distributions.Add("ADV_AdvertisementID=" + fields[0]);
                if (fields[1].Length > 0)
                {
                    distributions.Add("PKG_Manufacturer=" + fields[1]);
                }
                if (fields[2].Length > 0)
                {
                    // The 14-digit yyyyMMddHHmmss expiry is completed to WMI datetime form, and
                    // ADV_ExpirationTimeIsGMT is written as FALSE.
                    distributions.Add("ADV_ExpirationTime=" + fields[2] + ".000000+000");
                    distributions.Add("ADV_ExpirationTimeIsGMT=FALSE");
                }
                // A blank line ends one instance in the class file.
                distributions.Add("");
                // Each schedule's message ID begins with its advertisement's ID.
                schedules.Add("ScheduledMessageID=" + fields[0] + "-PS100001-6F6BCC28");
                // Every token after index 0 is joined with no separator into one Triggers entry,
                // so two tokens give 32 hex digits.
                schedules.Add("Triggers[]=SimpleTokens;Tokens=" + string.Join("", advertisement, 1, advertisement.Length - 1));
                schedules.Add("");
            }
            File.WriteAllLines(Path.Combine(machine, "CCM_SoftwareDistribution.txt"), distributions);
            File.WriteAllLines(Path.Combine(machine, "actualconfig", "CCM_Scheduler_ScheduledMessage.txt"), schedules);
            return new Dictionary<string, string> { { "WMI_REPOSITORY", Path.Combine(dir, "wmi") } };
        }

        /// <summary>
        /// Each bad command line must exit with 1, print its own message and print the usage line.
        /// </summary>
        [Theory]
        [InlineData("-o 1", "Missing required -s switch")]
        [InlineData("-o 2 -s 0", "Invalid Input for -o")]
        [InlineData("-o 1 -s 0 -w 45", "Window delay must be less than 30 minutes")]
        [InlineData("-o 1 -s 0 -w", "Window delay must be in integer for minutes")]
        public void BadCommandLinePrintsMessageAndUsage(string arguments, string message)
        {
            string dir = Launch.CopyOutput("001_ExecSccm/src");
            Launch.Result result = Launch.Run(dir, "ExecSccm.exe", arguments, NoSettings);
            Assert.Equal(1, result.ExitCode);
            Assert.Contains(message, result.Output);
            Assert.Contains("Usage: ExecSccm.exe -o 0:1 -s 0:1", result.Output);
        }

        [Fact]
        public void UnsignedPowerMgmtIsRefused()
        {
            string dir = Launch.CopyOutput("001_ExecSccm/src");
            // Replaces the PowerMgmt.exe copied from bin with the build from the obj folder, which
            // must fail the signature check.
            File.Copy(Path.Combine(Launch.Intermediate("stubs/PowerMgmt"), "PowerMgmt.exe"), Path.Combine(dir, "PowerMgmt.exe"), true);
            Launch.Result result = Launch.Run(dir, "ExecSccm.exe", "-o 1 -s 0 -w 10", NoSettings);
            Assert.Equal(1, result.ExitCode);
            Assert.Contains("Files did not pass Digital Signature Checks", result.Output);
            // An empty record means PowerMgmt never ran.
            Assert.Equal("", Launch.Recorded(dir, "AmtAlarm.txt"));
        }

        [Theory]
        [InlineData("-a admin secret", "Digest user admin")]
        [InlineData("", "Kerberos")]
        public void SetsAlarmBeforeEarliestPowerOnRun(string credentials, string authentication)
        {
            DateTime today = DateTime.Today;
            string dir = Launch.CopyOutput("001_ExecSccm/src");
            // PS1 matches: POWERON with an expiry a year away. Its tokens are yesterday (past),
            // +3d 10:00, +1d 05:17 and +2d. PS2's mixed-case PowerOn at +1d 08:00 is later anyway.
            // PS3 and PS5 have other or no manufacturers. PS4 expired in 2024, so its earlier
            // 01:00 must be ignored.
            Dictionary<string, string> settings = Repository(dir,
                new[] { "PS1|POWERON|" + today.AddYears(1).ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "000000",
                    NonRecurring(today.AddDays(-1)), NonRecurring(today.AddDays(3).AddHours(10)), NonRecurring(today.AddDays(1).AddHours(5).AddMinutes(17)), NonRecurring(today.AddDays(2)) },
                new[] { "PS2|PowerOn|", NonRecurring(today.AddDays(1).AddHours(8)), NonRecurring(today.AddDays(-2)) },
                new[] { "PS3|Contoso|", NonRecurring(today.AddDays(1)) },
                new[] { "PS5||", NonRecurring(today.AddDays(1)) },
                new[] { "PS4|POWERON|20240101000000", NonRecurring(today.AddDays(1).AddHours(1)) });

            Launch.Result result = Launch.Run(dir, "ExecSccm.exe", "-o 1 -s 0 -w 10 " + credentials, settings);

            Assert.Equal(0, result.ExitCode);
            Assert.Contains("Success is scheduling next wakeup", result.Output);
            // 05:17 tomorrow minus the 10-minute window from -w 10 gives 05:07.
            string expected = today.AddDays(1).AddHours(5).AddMinutes(7).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            // -o 1 shows as recurring and -s 0 as non-TLS; the -a switch decides Digest or
            // Kerberos.
            Assert.Equal("Alarm clock set for " + expected + ", recurring, non-TLS, " + authentication, Launch.Recorded(dir, "AmtAlarm.txt").Trim());
            // The password given with -a must never reach the log.
            Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(dir, "ExecSccm.log")));
        }

        [Theory]
        [InlineData("UTC")]
        [InlineData("America/New_York")]
        public void NoPowerOnScheduleEndsBeforePowerMgmt(string timeZone)
        {
            string dir = Launch.CopyOutput("001_ExecSccm/src");
            // Only a Contoso distribution exists, so no power-on schedule is found.
            Dictionary<string, string> settings = Repository(dir, new[] { "PS3|Contoso|", NonRecurring(DateTime.Today.AddDays(1)) });
            // TZ sets the time zone Mono runs in, so the same failure is checked with and without
            // a UTC offset.
            settings["TZ"] = timeZone;

            Launch.Result result = Launch.Run(dir, "ExecSccm.exe", "-o 0 -s 1", settings);

            Assert.Equal(1, result.ExitCode);
            Assert.Contains("Alarm time with window of time is earlier than current time", result.Output);
            Assert.Equal("", Launch.Recorded(dir, "AmtAlarm.txt"));
        }

        [Fact]
        public void GmtScheduleIsSetInLocalTime()
        {
            DateTime utc = DateTime.SpecifyKind(DateTime.Today.AddDays(1).AddHours(6), DateTimeKind.Utc);
            string dir = Launch.CopyOutput("001_ExecSccm/src");
            // Field value 1 sets the lowest bit, which the test name treats as a GMT schedule.
            Dictionary<string, string> settings = Repository(dir, new[] { "PS1|POWERON|", Token(utc, 1, 1).ToString("X16", CultureInfo.InvariantCulture) });
            settings["TZ"] = "America/New_York";

            Launch.Result result = Launch.Run(dir, "ExecSccm.exe", "-o 0 -s 1 -w 0", settings);

            // With -w 0 nothing is subtracted, so 06:00 UTC is expected as 01:00 under EST or
            // 02:00 under EDT.
            DateTime local = TimeZoneInfo.ConvertTimeFromUtc(utc, TimeZoneInfo.FindSystemTimeZoneById("America/New_York"));
            Assert.StartsWith("Alarm clock set for " + local.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture), Launch.Recorded(dir, "AmtAlarm.txt"));
        }

        [Fact]
        public void ExpiryDateIsReadWhateverTheCulture()
        {
            DateTime tomorrow = DateTime.Today.AddDays(1);
            string dir = Launch.CopyOutput("001_ExecSccm/src");
            Dictionary<string, string> settings = Repository(dir,
                new[] { "PS1|POWERON|" + (tomorrow.Year + 1) + "1220000000", NonRecurring(tomorrow.AddHours(6)) });
            // en_GB writes dates day first. The expiry must still be read so that the distribution
            // counts as unexpired and the run exits with 0.
            settings["LANG"] = "en_GB.UTF-8";
            settings["LC_ALL"] = "en_GB.UTF-8";

            Launch.Result result = Launch.Run(dir, "ExecSccm.exe", "-o 0 -s 1 -w 0", settings);

            Assert.Equal(0, result.ExitCode);
            Assert.StartsWith("Alarm clock set for " + tomorrow.AddHours(6).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + ", once, TLS", Launch.Recorded(dir, "AmtAlarm.txt"));
        }
    }
}
