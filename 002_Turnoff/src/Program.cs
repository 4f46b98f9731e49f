/*
 * Decides at startup whether a shutdown should go ahead, then starts one. It exports the scheduled
 * tasks as XML through schtasks and finds the first enabled task whose lines mention Shutdown. It
 * works out that task's start time and goes ahead only if the program started before that time, at
 * it, or less than two minutes after it, or if no such task is found; file errors lead to retries.
 * It then requires a Windows NT 6.1.76 or 6.2 version string and reads the single argument. -s
 * powers off at once only when LoggedOn sees no user session, a non-negative minute count or no
 * argument (treated as 1) opens TurnoffForm, and anything else shows the usage text and returns 1;
 * WriteLog records every step.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Diagnostics;
using System.Threading;

namespace Turnoff
{
    /// <summary>
    /// Holds the whole run in Main, with two helpers: one looks for a user session and one keeps a
    /// size-limited log.
    /// </summary>
    static class Program
    {
        /// <summary>
        /// Set from the arguments before the first WriteLog call; it picks which log file is
        /// written and sends Main down the immediate power-off path.
        /// </summary>
        static bool Silent;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            // Captured once before the retry loop, so the 30-second waits below do not move the
            // time that is compared with the task's start.
            DateTime currenttime = DateTime.Now;
            // Doubles as the loop's exit: the go-ahead cases set it straight to 6, while file
            // errors count it up one at a time.
            int tries = 0;
        
            try
            {
                // With no arguments, args[0] throws and the catch below leaves Silent false; "-s"
                // and "-S" both match.
                if (args[0].ToUpper(CultureInfo.CurrentCulture).Equals("-S"))
                {
                    Silent = true;
                }
                else
                {
                    Silent = false;
                }
            }
            catch (IndexOutOfRangeException)
            {
                Silent = false;
            }

            do
            {
                try
                {
                    // The old export is removed first so a failed query cannot leave a stale file
                    // to be read; each cmd process is waited for, as Start does not wait.
                    Process.Start("cmd.exe", "/c del /f \"" + Path.Combine(Application.StartupPath, "tasks.xml") + "\"").WaitForExit();
                    // Goes through cmd.exe because the > redirection needs a shell; the XML lands
                    // beside the executable, where the next line reads it.
                    Process.Start("cmd.exe", "/c schtasks.exe /query /xml > \"" + Path.Combine(Application.StartupPath, "tasks.xml") + "\"").WaitForExit();
                    // A file the query never created surfaces here as FileNotFoundException; other
                    // read failures surface as IOException, and each has its own catch below.
                    string[] xmlfile = File.ReadAllLines(Path.Combine(Application.StartupPath, "tasks.xml"));

                    // Stays true until an enabled match is found; false also ends the outer scan.
                    bool needtoreadxml = true;
                    string xmlLine;
                    bool isdaily = false;
                    // If no enabled Shutdown task is found, this value is taken after currenttime,
                    // so the comparison below comes out negative or zero and the run goes ahead.
                    DateTime earliesttime = DateTime.Now;
                    // Walks the exported XML line by line and stops at the first task whose name
                    // line contains "Shutdown" and that has an Enabled>true line before its </Task>.
                    for (int i = 0; i < xmlfile.Count(); i++)
                    {
                        xmlLine = xmlfile[i];

                        // A plain, case-sensitive substring test, so any line containing Shutdown
                        // starts a candidate, not just a name element.
                        if (xmlLine.Contains("Shutdown"))
                        {


                            // The inner loop keeps advancing the same index i, so the outer loop
                            // carries on after the lines already consumed; a task with no
                            // Enabled>true line ends at its </Task> and what was read of it is
                            // dropped.
                            do
                            {
                                i++;
                                xmlLine = xmlfile[i];

                                // This must be seen on a line before StartBoundary to take effect,
                                // since the boundary is parsed on the line where it appears.
                                if (xmlLine.Contains("CalendarTrigger"))
                                {
                                    isdaily = true;
                                }

                                if (xmlLine.Contains("StartBoundary"))
                                {
                                    // For a line like
                                    // <StartBoundary>yyyy-mm-ddT22:30:00</StartBoundary>, the
                                    // splits give the date part, then hours "22" and minutes "30";
                                    // seconds are dropped.
                                    string[] tagParts = xmlLine.Split(">".ToCharArray());
                                    string[] valueParts = tagParts[1].Split("<".ToCharArray());
                                    string[] dateAndTime = valueParts[0].Split("T".ToCharArray());
                                    string[] hoursAndMinutes = dateAndTime[1].Split(":".ToCharArray());

                                    if (isdaily == true)
                                    {
                                        // A daily trigger uses only the time of day, placed on
                                        // today's date, so a 22:30 daily task is compared against
                                        // 22:30 today.
                                        earliesttime = DateTime.Parse(DateTime.Now.Year + "/" + DateTime.Now.Month + "/" + DateTime.Now.Day + " " + hoursAndMinutes[0] + ":" + hoursAndMinutes[1], CultureInfo.CurrentCulture);
                                    }
                                    else
                                    {
                                        // A non-daily trigger keeps the date written in the XML
                                        // together with its hour and minute.
                                        earliesttime = DateTime.Parse(dateAndTime[0] + " " + hoursAndMinutes[0] + ":" + hoursAndMinutes[1], CultureInfo.CurrentCulture);
                                    }
                                }

                                // A line containing Enabled>true marks the current candidate as
                                // the chosen task; the inner loop then stops after this line.
                                if (xmlLine.Contains("Enabled>true"))
                                {
                                    needtoreadxml = false;
                                }


                            } while (needtoreadxml == true && !xmlLine.Contains("</Task>"));
                            // The candidate was not enabled, so its daily flag and parsed time are
                            // cleared before the scan goes on.
                            if (needtoreadxml == true)
                            {
                                isdaily = false;
                                earliesttime = DateTime.Now;
                            }
                        }

                        // Stops at the first enabled match, so later Shutdown tasks are never
                        // considered.
                        if (needtoreadxml == false)
                        {
                            break;
                        }
                    }



                    // A negative or zero result means the program started before or at the task's
                    // time; both go ahead.
                    int comp = DateTime.Compare(currenttime, earliesttime);

                    if (comp < 0)
                    {
                        // Setting 6 ends the retry loop and lets execution continue to the OS
                        // check.
                        tries = 6;
                    }
                    else if (comp == 0)
                    {
                        tries = 6;
                    }
                    else if (comp > 0)
                    {
                        // Always positive in this branch, since currenttime is later than
                        // earliesttime.
                        TimeSpan timediff = currenttime.Subtract(earliesttime);
                        // A gap of an hour or more, whole days included, exits; so does one of 2
                        // minutes or more; one of 1 minute 59 seconds goes ahead.
                        if (timediff.TotalHours >= 1)
                        {
                            // Returns 1 without shutting down.
                            Application.Exit();
                            WriteLog(DateTime.Now + " - Turnoff: Exiting. Due to later time. CurrentTime is " + currenttime.ToString() + " and Scheduledtask is " + earliesttime.ToString());
                            return 1;
                        }
                        else if (timediff.Minutes < 2)
                        {
                            // Less than two minutes late counts as on time and goes ahead.
                            tries = 6;
                        }
                        else
                        {
                            // Between 2 and 59 minutes late, the run also returns 1 without
                            // shutting down.
                            Application.Exit();
                            WriteLog(DateTime.Now + " - Turnoff: Exiting. Due to later time. CurrentTime is " + currenttime.ToString() + " and Scheduledtask is " + earliesttime.ToString());
                            return 1;
                        }
                    }

                }
                catch (FileNotFoundException)
                {
                    // This catch must stay ahead of the IOException one, because
                    // FileNotFoundException derives from IOException; this path retries at once,
                    // with no wait.
                    tries++;
                    // The fifth missing file ends the run; IOException retries below wait 30
                    // seconds, share the same counter and end the run when it reaches 6.
                    if (tries == 5)
                    {
                        Console.WriteLine("Issues creating xml file");
                        WriteLog(DateTime.Now + " - Turnoff: Exiting since xml file cannot be created");
                        return 1;
                    }

                }
                catch (IOException)
                {
                    // Waits 30 seconds before the export is tried again.
                    Thread.Sleep(30000);
                    tries++;
                    if (tries == 6)
                    {
                        Console.WriteLine("Issues reading xml file");
                        WriteLog(DateTime.Now + " - Turnoff: Exiting since xml file cannot be read");
                        return 1;
                    }
                }
            } while (tries < 6);

            string usage = "Invalid parameter found.  Usage: TurnOff.exe [x] or Turnoff.exe -s. x is the number of minutes to shutdown.  Defaults to 1 minute. Or -s to run silently and now";
            // Writes the marker line that the log trimming in WriteLog uses as the start of a run.
            WriteLog(DateTime.Now + " - Turnoff: Begin");

            // The version string must contain "NT 6.1.76" or "NT 6.2"; the single | between the
            // two Contains calls evaluates both sides.
            if (!(Environment.OSVersion.ToString().ToUpper(CultureInfo.CurrentCulture).Contains("MICROSOFT WINDOWS NT 6.1.76") | Environment.OSVersion.ToString().ToUpper(CultureInfo.CurrentCulture).Contains("MICROSOFT WINDOWS NT 6.2")))
            {
                // DefaultDesktopOnly shows the box on the active desktop.
                MessageBox.Show("OS Version not supported.", "Turnoff.exe", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                Console.WriteLine("OS Version not supported.  Must be Windows 7 and found " + Environment.OSVersion.ToString());
                WriteLog(DateTime.Now + " - Turnoff: OS Version not supported.  Only supported Windows 7.  Found " + Environment.OSVersion.ToString());
                return 1;
            }

            Console.WriteLine("OS Version supported");
            WriteLog(DateTime.Now + " - Turnoff: OS Version supported.  Found " + Environment.OSVersion.ToString());

            try
            {
                // The result is discarded; the call is there for the args[0] access, which throws
                // when there are no arguments and sends control to the outer catch that defaults
                // to 1 minute.
                string.IsNullOrEmpty(args[0]);

                try
                {
                    // args[0] is known to exist here, so the inner catches handle only errors that
                    // come after this point.
                    WriteLog(DateTime.Now + " - Turnoff.exe " + args[0]);
                    if (args.Length == 1)
                    {
                        // Silent is true only when the argument was -s or -S, so that path returns
                        // here before the numeric conversion is attempted.
                        if (Silent == true)
                        {
                            if (LoggedOn() == false)
                            {
                                WriteLog(DateTime.Now + " - Turnoff: -s switch used and no user is logged on so executing.");
                                // shutdown /p turns the machine off with no countdown, and /f
                                // forces open applications to close.
                                Process.Start("shutdown", "/p /f");
                                return 0;
                            }
                            else
                            {
                                WriteLog(DateTime.Now + " - Turnoff: -s switch used but user is logged in so exiting.");
                                return 0;
                            }



                        }

                        // A non-numeric argument such as "abc" throws FormatException, and one
                        // beyond the Int32 range throws OverflowException; both are caught below
                        // and show the usage text. Zero is accepted.
                        int numberofMinutes = Convert.ToInt32(args[0], CultureInfo.CurrentCulture);
                        if (numberofMinutes < 0)
                        {
                            MessageBox.Show(usage, "Turnoff.exe", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                            Console.WriteLine("Invalid parameter.  Negative minute not allowed");
                            WriteLog(DateTime.Now + " - Turnoff: Invalid parameter.  Inputted a negative minute amount.");
                            return 1;
                        }
                        else
                        {
                            Application.EnableVisualStyles();
                            Application.SetCompatibleTextRenderingDefault(false);
                            // The whole argument array is passed on; Application.Run blocks until
                            // the form closes, so "Completed" is logged afterwards.
                            Application.Run(new TurnoffForm(args));
                            WriteLog(DateTime.Now + " Turnoff: Completed");
                        }
                    }
                    else
                    {
                        // Reached only with two or more arguments, since with none the earlier
                        // args[0] access has already thrown.
                        Console.WriteLine("Invalid input.  Too many inputs.");
                        WriteLog(DateTime.Now + " - Turnoff.exe: Invalid input.  Too many inputs.");
                        MessageBox.Show(usage, "Turnoff.exe", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                        Application.Exit();
                        return 1;

                    }
                }
                catch (IndexOutOfRangeException)
                {
                    // The three inner catches all log, show the usage text and return 1.
                    Console.WriteLine("Invalid input");
                    WriteLog(DateTime.Now + " - Turnoff.exe: Invalid input.");
                    MessageBox.Show(usage, "Turnoff.exe", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    Application.Exit();
                    return 1;
                }
                catch (FormatException)
                {
                    Console.WriteLine("Invalid input");
                    WriteLog(DateTime.Now + " - Turnoff.exe: Invalid input.");
                    MessageBox.Show(usage, "Turnoff.exe", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    Application.Exit();
                    return 1;
                }
                catch (OverflowException)
                {
                    Console.WriteLine("Invalid input");
                    WriteLog(DateTime.Now + " - Turnoff.exe: Invalid input.");
                    MessageBox.Show(usage, "Turnoff.exe", MessageBoxButtons.OK, MessageBoxIcon.Asterisk, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    Application.Exit();
                    return 1;
                }
            }
            catch (IndexOutOfRangeException)
            {
                // Only a missing argument reaches here; it builds a one-element array holding "1",
                // so TurnoffForm gets the same shape as a single user-supplied minute count.
                WriteLog(DateTime.Now + " - Turnoff.exe ");
                WriteLog(DateTime.Now + " - Turnoff: Found no inputs.  Defaulting to 1 minute.");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                string[] timeOut = new string[1];
                timeOut[0] = "1";
                Application.Run(new TurnoffForm(timeOut));
                WriteLog(DateTime.Now + " Turnoff: Completed");
            }

            Application.Exit();
            return 0;
        }

        /// <summary>
        /// Returns true only when some process name contains "winlogon" and some process name
        /// contains "explorer" (lower-cased substring tests); each matching process also writes a
        /// log line.
        /// </summary>
        public static bool LoggedOn()
        {
            Process[] prs = Process.GetProcesses();
            bool winlogon = false;
            bool explorer = false;

            foreach (Process pr in prs)
            {
                if (pr.ProcessName.ToLower(CultureInfo.CurrentCulture).Contains("winlogon"))
                {
                    WriteLog(DateTime.Now + ": LoggedOn - found winlogon");
                    winlogon = true;
                }
                if (pr.ProcessName.ToLower(CultureInfo.CurrentCulture).Contains("explorer"))
                {
                    WriteLog(DateTime.Now + ": LoggedOn - found explore");
                    explorer = true;
                }
            }

            // Both flags are needed; either one alone counts as no user logged on.
            if (winlogon & explorer)
            {
                WriteLog(DateTime.Now + ": LoggedOn - Found both winlogon and explorer");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each call first counts the lines of the current log; over 2000 lines, the file is
        /// trimmed and this call's message closes it.
        /// </summary>
        public static void WriteLog(string information)
        {
            // Which file is used depends on Silent, so -s runs keep a separate log from
            // interactive runs.
            string logPath = "";

            if (Silent == true)
            {
                logPath = Path.Combine(Application.StartupPath, "TurnoffLO.log");

            }
            else
            {
                logPath = Path.Combine(Application.StartupPath, "Turnoff.log");
            }

            int counter = 0;
            try
            {
                // Counts every line of the current log; a missing file counts as zero and is
                // created later by the append.
                using (StreamReader reader = File.OpenText(logPath))
                {
                    while (reader.ReadLine() != null)
                    {
                        counter++;
                    }
                }
            }
            catch (FileNotFoundException)
            {
                counter = 0;
            }
            if (counter > 2000)
            {
                // Both log files share this temporary name; it is deleted once its content has
                // been copied over the log.
                string tempFile = Path.Combine(Application.StartupPath, "Turnoff_tmp.log");
                string line = null;
                int lineNumber = 0;
                int linesToDrop = 0;
                bool found = false;
                // For example, at 2005 lines the first 5 lines are dropped, and copying starts at
                // the first "Turnoff: Begin" line after them.
                linesToDrop = counter - 2000;

                using (StreamReader reader = new StreamReader(logPath))
                {
                    using (StreamWriter writer = new StreamWriter(tempFile))
                    {
                        while ((line = reader.ReadLine()) != null)
                        {
                            lineNumber++;
                            // Once a Begin marker past the dropped range is found, every later
                            // line is kept, so the trimmed log always starts at a run boundary. If
                            // there is no such marker, only the new message survives.
                            if (lineNumber > linesToDrop & (line.Contains("Turnoff: Begin") | found == true))
                            {
                                found = true;
                                writer.WriteLine(line);
                            }
                        }
                        writer.WriteLine(information);
                    }
                }

                // The old log is deleted before the copy because File.Copy without overwrite fails
                // if the target exists.
                File.Delete(logPath);
                File.Copy(tempFile, logPath);
                File.Delete(tempFile);
                return;
            }
            // The true argument opens the log for appending, creating it if it is absent.
            StreamWriter logWriter = new StreamWriter(logPath, true);
            logWriter.WriteLine(information);
            logWriter.Close();
        }
    }
}
