using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    public class ExecSccmTests
    {
        static readonly Dictionary<string, string> NoSettings = new Dictionary<string, string>();

        [Theory]
        [InlineData("-o 1", "Missing required -s switch")]
        [InlineData("-o 2 -s 0", "Invalid Input for -o")]
        [InlineData("-o 1 -s 0 -w 45", "Window delay must be less than 30 minutes")]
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
            File.Copy(Path.Combine(Launch.Intermediate("stubs/PowerMgmt"), "PowerMgmt.exe"), Path.Combine(dir, "PowerMgmt.exe"), true);
            Launch.Result result = Launch.Run(dir, "ExecSccm.exe", "-o 1 -s 0 -w 10", NoSettings);
            Assert.Equal(1, result.ExitCode);
            Assert.Contains("Files did not pass Digital Signature Checks", result.Output);
            Assert.False(File.Exists(Path.Combine(dir, "AmtAlarm.txt")));
        }
    }
}
