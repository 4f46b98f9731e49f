// Stand-in for Windows 7 SP1: makes Mono report "Microsoft Windows NT 6.1.7601 Service Pack 1",
// then runs a program in this process. Usage: mono Win7.exe Program.exe [arguments]; the program
// is looked up beside this launcher, so the launcher sits in the program's own output folder.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Win7
{
    static class Launcher
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: Win7.exe Program.exe [arguments]");
                return 1;
            }
            // Mono takes its own Win32 code paths (process pipes, the Windows Forms driver) when
            // the platform ID says Windows, and those fail here, so the platform ID stays Unix.
            // The version, service pack and version string are those of Windows 7 SP1.
            OperatingSystem windows7 = new OperatingSystem(Environment.OSVersion.Platform, new Version(6, 1, 7601, 65536));
            typeof(OperatingSystem).GetField("_servicePack", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(windows7, "Service Pack 1");
            typeof(OperatingSystem).GetField("_versionString", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(windows7, "Microsoft Windows NT 6.1.7601 Service Pack 1");
            // Mono keeps Environment.OSVersion in this private static field once built.
            typeof(Environment).GetField("os", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, windows7);

            Assembly program = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, args[0]));
            string[] programArgs = new string[args.Length - 1];
            Array.Copy(args, 1, programArgs, 0, programArgs.Length);
            try
            {
                object exitCode = program.EntryPoint.Invoke(null, new object[] { programArgs });
                return exitCode is int ? (int)exitCode : 0;
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }
    }
}
