// Stand-in for PowerMgmt.exe, the tool that sets the Intel AMT alarm clock. There is no AMT
// device here: it records the alarm it was asked to set in AmtAlarm.txt beside itself and prints
// what it set. The password given with -a is never recorded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace PowerMgmt
{
    static class Program
    {
        static int Main(string[] args)
        {
            Dictionary<string, string> switches = new Dictionary<string, string>();
            string user = null;
            try
            {
                for (int i = 0; i < args.Length; i += 2)
                {
                    if (args[i] == "-a")
                    {
                        // The password, args[i + 2], must be there but is not kept.
                        user = args[i + 1];
                        if (i + 2 >= args.Length)
                        {
                            throw new FormatException();
                        }
                        i++;
                    }
                    else
                    {
                        switches.Add(args[i], args[i + 1]);
                    }
                }
                string[] clock = switches["-c"].Split(':');
                DateTime alarm = new DateTime(Int(switches["-y"]), Int(switches["-m"]), Int(switches["-d"]), Int(clock[0]), Int(clock[1]), 0);
                int occurrence = Int(switches["-o"]);
                int tls = Int(switches["-s"]);
                if (switches["-p"] != "1" || occurrence > 1 || tls > 1 || switches.Count != 7)
                {
                    throw new FormatException();
                }
                string line = "Alarm clock set for " + alarm.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)
                    + (occurrence == 1 ? ", recurring" : ", once")
                    + (tls == 1 ? ", TLS" : ", non-TLS")
                    + (user == null ? ", Kerberos" : ", Digest user " + user);
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AmtAlarm.txt"), line + Environment.NewLine);
                Console.WriteLine(line);
                return 0;
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is KeyNotFoundException || e is ArgumentException)
            {
                Console.Error.WriteLine("Usage: PowerMgmt.exe -p 1 -m M -d D -y YYYY -c H:M -o 0|1 -s 0|1 [-a user password]");
                return 2;
            }
        }

        static int Int(string value)
        {
            return int.Parse(value, NumberStyles.None, CultureInfo.InvariantCulture);
        }
    }
}
