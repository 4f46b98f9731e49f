// Stand-in for Windows 7 SP1: makes Mono report Win32NT 6.1.7601, then runs a program in this
// process. Usage: mono Win7.exe Program.exe [arguments]; the program is looked up beside this
// launcher, so it sits in the program's own output folder.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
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
            // Windows Forms picks its X11 or Win32 driver from the reported OS, so it is started
            // while the runtime still reports Unix.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DISPLAY")))
            {
                Type xplatUI = Type.GetType("System.Windows.Forms.XplatUI, System.Windows.Forms, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", true);
                RuntimeHelpers.RunClassConstructor(xplatUI.TypeHandle);
            }
            // Mono keeps Environment.OSVersion in this private static field once built.
            typeof(Environment).GetField("os", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new OperatingSystem(PlatformID.Win32NT, new Version(6, 1, 7601, 65536)));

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
