/*
 * Works out when the machine next has to wake for a software distribution whose package
 * manufacturer is POWERON, then passes that time, less a lead window, to PowerMgmt.exe to set as
 * an alarm. Main runs the steps in a fixed order: OS version check, signature check of
 * PowerMgmt.exe, ParseInput, GetTokens, then PowerMgmt, and it stops with exit code 1 at the first
 * one that fails. All of these steps share the static Config object. ParseInput fills in the
 * switches, GetTokens sets Token for each schedule token and then SetAlarm, and PowerMgmt reads
 * them back. Each schedule token is a 64-bit hex value that SMS_ST_Base.Create decodes into one of
 * five schedule kinds, and the kind's NextEvent gives the next run time. WriteLog appends each
 * step to ExecSccm.log beside the executable and trims the file once it grows past 2000 lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Management;
using System.Diagnostics;
using System.Globalization;

namespace ExecSccm
{
    /// <summary>
    /// Keeps the whole run in static members, so the steps pass data only through Config and their
    /// bool results.
    /// </summary>
    internal class Program
    {

        #region Input structure
        /// <summary>
        /// Carries the parsed switches and the computed alarm between the steps; Main creates
        /// exactly one instance and stores it in Config.
        /// </summary>
        public class Input
        {
            /// <summary>
            /// Minutes that PowerMgmt subtracts from the alarm; ParseInput keeps 0 through 30 and
            /// sets 5 when -w is absent.
            /// </summary>
            public Int32 Window;
            /// <summary>
            /// 0 or 1 from -o, passed through unchanged as the -o value of PowerMgmt.exe.
            /// </summary>
            public Int32 Reoccurance;
            /// <summary>
            /// 0 or 1 from -s, passed through unchanged as the -s value of PowerMgmt.exe.
            /// </summary>
            public Int32 TLSSetting;
            /// <summary>
            /// Empty when -a was not given, and PowerMgmt then builds its command line without -a.
            /// </summary>
            public string UserName;
            public string Password;
            /// <summary>
            /// Earliest upcoming run found by GetTokens, in local time; PowerMgmt moves it back by
            /// Window and sends the result.
            /// </summary>
            public DateTime SetAlarm;
            /// <summary>
            /// The 16-character hex schedule token being evaluated; GetTokens sets it just before
            /// each call to EarliestTimeForOneTask, which takes its input only from here.
            /// </summary>
            public string Token;
        }

        #endregion

        #region Static Variables

        /// <summary>
        /// Null until Main creates it, so ParseInput, GetTokens and PowerMgmt may only run after
        /// that assignment.
        /// </summary>
        static Input Config;

        #endregion

        #region performDigitalSigCheck
        /// <summary>
        /// Returns false, after logging, when the WinTrust check rejects PowerMgmt.exe in the
        /// startup folder; that is the only file checked, and Main stops with exit code 1 on false.
        /// </summary>
        static bool CheckDigitalSignatures()
        {
            bool isSignatureVerified = true;
            if (!DigitalCheck.WinTrust.WinVerifyTrust(Path.Combine(Application.StartupPath, "PowerMgmt.exe")))
            {
                WriteLog(DateTime.Now.ToString() + " - CheckDigitalSignature: PowerMgmt.exe has signing or verfication issues");
                isSignatureVerified = false;
            }

            return isSignatureVerified;
        }
        #endregion

        #region Parse input

        /// <summary>
        /// Validates the arguments into Config. It returns true only when -o and -s were both given
        /// with 0 or 1 and nothing else was wrong. Each problem is logged as it is found, and on
        /// any error the usage text is printed once at the end. Each switch consumes the argument
        /// after it, and -a consumes two, so the loop index is advanced inside the cases.
        /// </summary>
        public static bool ParseInput(string[] inputs)
        {
            string sCmdline = "";
            bool gotWindow = false;
            bool gotOccurrence = false;
            bool gotTLSSettings = false;
            bool gotDigest = false;
            bool error = false;
            // With no arguments the command line is still logged, and the count test below then
            // also reports too few inputs.
            if (inputs.Length == 0)
            {
                WriteLog(DateTime.Now + " ParseInput: Command line: ExecSccm.exe ");
                WriteLog(DateTime.Now + " ParseInput: No input. exiting.");
                Console.WriteLine("No inputs found.");
                error = true;
            }
            else
            {
                for (int i = 0; i < inputs.Length; i++)
                {
                    // The logged copy of the command line hides the second value after -a. For -o
                    // 1 -s 0 -a admin pw, index 5 has -a at index 3, so it is written as
                    // <Password>.
                    if (i >= 2 && inputs[i - 2].ToLower(CultureInfo.CurrentCulture) == "-a")
                    {
                        sCmdline = sCmdline + " <Password>";
                    }
                    else
                    {
                        sCmdline = sCmdline + " " + inputs[i];
                    }
                }
                WriteLog(DateTime.Now + " ParseInput: Command line: ExecSccm.exe " + sCmdline);
            }
            // Four arguments is the least that can hold -o and -s with their values. Nine is the
            // most, with -w, -o and -s taking two each and -a taking three.
            if (inputs.Length > 9)
            {
                WriteLog(DateTime.Now + " ParseInput: Too many inputs found.");
                Console.WriteLine("Too many inputs found");
                error = true;

            }
            else if (inputs.Length < 4)
            {
                WriteLog(DateTime.Now + " ParseInput: Not enough inputs found");
                Console.WriteLine("Not enough inputs found");
                error = true;
            }
            else
            {
                for (int i = 0; i < inputs.Length; i++)
                {
                    switch (inputs[i].ToLower(CultureInfo.CurrentCulture))
                    {
                        case "-w":
                            // Steps onto the value. When -w is the last argument, reading
                            // inputs[i] throws IndexOutOfRangeException, which the catch below
                            // reports as a bad value.
                            i++;
                            if (error)
                            {
                                break;
                            }
                            if (gotWindow)
                            {
                                Console.WriteLine("Invalid Input for -w");
                                WriteLog(DateTime.Now + " - ParseInput: Found a the wake in minutes early switch used twice.  Need only one inputted.");
                                error = true;
                                break;
                                
                            }
                            else
                            {
                                try
                                {
                                    WriteLog(DateTime.Now + " - ParseInput: -w " + inputs[i]);
                                    // Convert.ToInt32 throws FormatException on text such as 5m
                                    // and OverflowException beyond the Int32 range; both are
                                    // caught below and set error.
                                    Int32 local_window = Convert.ToInt32(inputs[i], CultureInfo.CurrentCulture);
                                    // Values 0 through 30 are kept, because only values greater
                                    // than 30 are refused.
                                    if (local_window < 0)
                                    {
                                        WriteLog(DateTime.Now + " ParseInput: Window delay must be in positve integer for minutes");
                                        Console.WriteLine("Window delay must be in positive integer for minutes");
                                        error = true;
                                        break;
                                    }
                                    else if (local_window > 30)
                                    {
                                        WriteLog(DateTime.Now + " ParseInput: Window delay must be less than 30 minutes");
                                        Console.WriteLine("Window delay must be less than 30 minutes");
                                        error = true;
                                        break;
                                    }
                                    else
                                    {
                                        Config.Window = local_window;
                                        gotWindow = true;
                                        break;
                                    }

                                }
                                catch (IndexOutOfRangeException)
                                {
                                    WriteLog(DateTime.Now + " ParseInput: Window delay must be in integer for minutes");
                                    Console.WriteLine("Window delay must be in integer for minutes");
                                    error = true;
                                    break;
                                }
                                catch (FormatException)
                                {
                                    WriteLog(DateTime.Now + " ParseInput: Window delay must be in integer for minutes");
                                    Console.WriteLine("Window delay must be in integer for minutes");
                                    error = true;
                                    break;
                                }
                                catch (OverflowException) {
                                    WriteLog(DateTime.Now + " ParseInput: Window delay must be in integer for minutes");
                                    Console.WriteLine("Window delay must be in integer for minutes");
                                    error = true;
                                    break;
                                }
                            }
                        // Same pattern as -w, except that only 0 and 1 are accepted.
                        case "-o":
                            i++;
                            if (error)
                            {
                                break;
                            }
                            if (gotOccurrence)
                            {
                                Console.WriteLine("Invalid Input for -o");
                                WriteLog(DateTime.Now + " - ParseInput: Found a the occurrence switch used twice.  Need only one inputted.");
                                error = true;
                                break;
                                
                            } 
                           
                            try
                            {
                                WriteLog(DateTime.Now + " - ParseInput: -o " + inputs[i]);
                                Config.Reoccurance = Convert.ToInt32(inputs[i], CultureInfo.CurrentCulture);
                                // Config.Reoccurance is assigned before this test, so a refused
                                // value stays in Config, but error makes ParseInput return false.
                                if ((Config.Reoccurance.Equals(0)) | (Config.Reoccurance.Equals(1)))
                                {
                                    gotOccurrence = true;
                                    break;
                                }
                                else
                                {
                                    Console.WriteLine("Invalid Input for -o");
                                    WriteLog(DateTime.Now + " - ParseInput: Occurrence switch does not have a valid input.");
                                    error = true;
                                    break;
                                }
                            }
                            catch (IndexOutOfRangeException)
                            {
                                Console.WriteLine("Invalid Input for -o");
                                WriteLog(DateTime.Now + " - ParseInput: Unable to compare occurrence bit.");
                                error = true;
                                break;
                            }
                            catch (FormatException)
                            {
                                Console.WriteLine("Invalid Input for -o");
                                WriteLog(DateTime.Now + " - ParseInput: Unable to convert input to -o.");
                                error = true;
                                break;
                            }
                            catch (OverflowException)
                            {
                                Console.WriteLine("Invalid Input for -o");
                                WriteLog(DateTime.Now + " - ParseInput: Unable to convert input to -o.");
                                error = true;
                                break;
                            }
                        case "-s":
                            // Here the error test comes before i++. After an earlier error, i
                            // stays on the switch, the next pass reads its value as a switch, and
                            // default sets error again.
                            if (error)
                            {
                                break;
                            }
                            i++;
                            if (gotTLSSettings)
                            {
                                Console.WriteLine("Invalid input for -s");
                                WriteLog(DateTime.Now + " - ParseInput: Found more than one tls switch.  Need only one inputted.");
                                error = true;
                                break;
                                
                            }
                            try
                            {
                                WriteLog(DateTime.Now + " - ParseInput: -s " + inputs[i]);
                                // As with -o, anything other than 0 or 1 is refused after being
                                // stored.
                                Config.TLSSetting = Convert.ToInt32(inputs[i], CultureInfo.CurrentCulture);
                                if ((Config.TLSSetting.Equals(1)) | (Config.TLSSetting.Equals(0)))
                                {
                                    gotTLSSettings = true;
                                    break;
                                }
                                else
                                {
                                    Console.WriteLine("Invalid input for -s");
                                    WriteLog(DateTime.Now + " - ParseInput: TLS setting is not 1 or 0.  Please use correct switch.");
                                    error = true;
                                    break;
                                }
                            }
                            catch (IndexOutOfRangeException)
                            {
                                Console.WriteLine("Invalid input for -s");
                                WriteLog(DateTime.Now + " - ParseInput: Unable to store tls settings.");
                                error = true;
                                break;
                            }
                            catch (FormatException)
                            {
                                Console.WriteLine("Invalid input for -s");
                                WriteLog(DateTime.Now + " - ParseInput: Unable to store tls settings.");
                                error = true;
                                break;
                            }
                            catch (OverflowException)
                            {
                                Console.WriteLine("Invalid input for -s");
                                WriteLog(DateTime.Now + " - ParseInput: Unable to store tls settings.");
                                error = true;
                                break;
                            }
                        // Takes two values, user name then password. Giving -a at all selects
                        // digest credentials.
                        case "-a":
                            if (error)
                            {
                                break;
                            }
                            i++;
                            if (gotDigest)
                            {
                                Console.WriteLine("Invalid input for -a");
                                WriteLog(DateTime.Now + " - ParseInput: Found more than one digest switch.  Need only one inputted.");
                                error = true;
                                break;
                                
                            }
                            try
                            {
                                WriteLog(DateTime.Now + " - ParseInput: -a " + inputs[i]);
                                // The user name is logged above and the password is not; the outer
                                // catch fires when -a is the last argument.
                                Config.UserName = inputs[i];
                                i++;
                                // The inner try tells a missing password apart from a missing user
                                // name, which the outer catch handles.
                                try
                                {
                                    Config.Password = inputs[i];
                                    gotDigest = true;
                                    WriteLog(DateTime.Now + " - ParseInput: Setting to Digest");
                                    break;
                                }
                                catch (IndexOutOfRangeException)
                                {
                                    Console.WriteLine("Missing information for Digest");
                                    WriteLog(DateTime.Now + " - ParseInput: Digest account selected but no password sent in with user account.");
                                    error = true;
                                    break;
                                }
                            }
                            catch (IndexOutOfRangeException)
                            {
                                Console.WriteLine("-a was used in the command line with no input. If using Kerberos, do not use -a.  If using Digest, please input AMT username and password.");
                                WriteLog(DateTime.Now + " - ParseInput: Missing input for -a.");
                                error = true;
                                break;
                            }
                        // Any argument in switch position that is not -w, -o, -s or -a, including
                        // a stray value, sets error; the loop still walks through the rest.
                        default:
                            Console.WriteLine("Invalid parameter found");
                            WriteLog(DateTime.Now + " ParseInput: Invalid parameter found");
                            error = true;
                            break;
                    }
                }
            }

            // Both required switches are checked even when the count test failed, so too few
            // arguments also reports them as missing.
            if (!gotOccurrence)
            {
                Console.WriteLine("Missing required -o switch");
                WriteLog(DateTime.Now + " ParseInput: -o is required and was not found");
                error = true;
            }
            if (!gotTLSSettings)
            {
                Console.WriteLine("Missing required -s switch");
                WriteLog(DateTime.Now + " ParseInput: -s is required and was not found");
                error = true;
            }

            // The usage text is printed once, however many errors were found.
            if (error == true)
            {
                Console.WriteLine("");
                Console.WriteLine("Usage: ExecSccm.exe -o 0:1 -s 0:1 [-a admin password] [-w min before wakeup]");
                Console.WriteLine("-o 0             Single Occurrence");
                Console.WriteLine("-o 1             Reoccurring Occurrence");
                Console.WriteLine("-s 0             Connect to AMT using Non-TLS");
                Console.WriteLine("-s 1             Connection to AMT using TLS");
                Console.WriteLine("-a admin pwd     If using Digest, include AMT user name and password. If using Kerberos, do not use this parameter");
                Console.WriteLine("-w min           Number of minutes to set alarm before earliest patch.  Defaults to 5 minutes");
                return false;

            }
            else
            {
                if (gotWindow.Equals(false))
                {
                    // Defaults are applied only on success: a Window of 5 when -w was absent.
                    Config.Window = 5;
                }
                //no digest switch found
                if (!gotDigest)
                {
                    // Empty strings rather than null, so the IsNullOrEmpty test in PowerMgmt finds
                    // no credentials and leaves -a out.
                    Config.UserName = "";
                    Config.Password = "";
                }
                return true;
            }

        }


        #endregion

        /// <summary>
        /// Returns 0 only when the alarm reached PowerMgmt.exe and it printed output. Any failing
        /// step returns 1, and the steps after it do not run.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            WriteLog(DateTime.Now + " ExecSccm - Begin");
            #region Parse Input

            // Created before any step so that ParseInput has an object to write into.
            Config = new Input();


            //Check if Windows version is supported.
            if (!Environment.OSVersion.ToString().ToUpper(CultureInfo.CurrentCulture).Contains("MICROSOFT WINDOWS NT 6.1.76"))
            {
                // The whole OSVersion string is upper-cased and searched for the version text. Any
                // other system stops here with 1 before the arguments are read.
                Console.WriteLine("OS Version not supported.  Must be Windows 7 and found " + Environment.OSVersion.ToString());
                WriteLog(DateTime.Now + " - OS Version not supported.  Must be Windows 7 and found " + Environment.OSVersion.ToString());
                return 1;
            }
            else
            {
                WriteLog(DateTime.Now + " - OS Version supported.  Found Windows 7 version " + Environment.OSVersion.ToString());
            }


            //Check signatures on files
            if (!CheckDigitalSignatures())
            {
                // Only a console message here, because CheckDigitalSignatures has already logged
                // the reason.
                Console.WriteLine("Files did not pass Digital Signature Checks");
                return 1;
            }
            if (!ParseInput(args))
            {
                return 1;
            }
            // GetTokens returns false only when creating a WMI scope or searcher throws
            // ManagementException. Finding no matching schedule still returns true.
            if (!GetTokens())
            {
                return 1;
            }

            // PowerMgmt also refuses an alarm that is already past once the window is subtracted.
            if (!PowerMgmt())
            {
                return 1;
            }

            //We're done with no issues.
            WriteLog(DateTime.Now + " - ExecSCCM: Success");
            return 0;
            #endregion
        }

        #region Parse through advertisements to find earliest.
        /// <summary>
        /// Works in two WMI passes. The first collects the IDs of advertisements that have not
        /// expired and whose PKG_Manufacturer is POWERON. The second reads the scheduler messages,
        /// keeps those whose ID prefix matches one of those IDs, and decodes every 16-character
        /// schedule token in their first trigger. The earliest upcoming run among the tokens ends
        /// up in Config.SetAlarm, in local time.
        /// </summary>
        public static bool GetTokens()
        {
            // UTC now, used for the expiry test; the token comparisons below use its local form.
            DateTime now = DateTime.Now.ToUniversalTime();
            
            //Get advertisment list
            List<string> listAdvertisements = new List<string>();
            //Querying CCM_SoftwareDistribution for the Advertisments
            ManagementScope scope;
            try
            {
                scope = new ManagementScope("root\\ccm\\Policy\\Machine");
            }
            catch (ManagementException e)
            {
                Console.WriteLine("Failed to connect", e.Message);
                WriteLog(DateTime.Now + " - GetTokens: Failed to connect with " + e.Message);
                return false;
            }
            ManagementObjectSearcher searcher;
            try
            {
                searcher = new ManagementObjectSearcher(scope,
                new WqlObjectQuery("SELECT * FROM CCM_SoftwareDistribution"));
            }
            catch (ManagementException e)
            {
                Console.WriteLine("Failed to make query: ", e.Message);
                WriteLog(DateTime.Now + " - GetTokens: Failed to make query with error " + e.Message);
                return false;

            }
            
            // Each row is one software distribution policy. A row with an expiry time is dropped
            // once it has expired, and a row without one needs only the manufacturer match.
            foreach (ManagementObject queryObj in searcher.Get())
            {
                Console.WriteLine(queryObj.ToString());
                WriteLog(DateTime.Now + " - GetTokens: Received First SoftwareDistribution Object.  " + queryObj.ToString());
                // An advertisement without a manufacturer is read as an empty one and skipped.
                string sPKGFlag = queryObj["PKG_Manufacturer"] as String ?? "";
                if (queryObj["ADV_ExpirationTime"] != null)
                {
                    DateTime expDate;
                    string exptime = queryObj["ADV_ExpirationTime"] as String;
                    // ADV_ExpirationTime is a WMI datetime string. The part before the dot holds
                    // yyyyMMddHHmmss, which the substrings below split into year (0-3), month
                    // (4-5), day (6-7) and hour, minute and second (8-13).
                    string notime = exptime.Split('.')[0];
                    // The GMT flag sets the time base. A GMT expiry is already UTC, and a local
                    // one is converted to UTC, so both are compared against UTC now.
                    if (Convert.ToBoolean(queryObj["ADV_ExpirationTimeIsGMT"] as String, CultureInfo.CurrentCulture))
                    {
                        // The rebuilt string is parsed with the invariant culture, whose date
                        // order is month/day/year whatever the machine's culture.
                        expDate = DateTime.Parse(notime.Substring(4, 2) + "/" + notime.Substring(6, 2) + "/" + notime.Substring(0, 4) + " "
                            + notime.Substring(8, 2) + ":" + notime.Substring(10, 2) + ":" + notime.Substring(12, 2), CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        // Parsed as local time, then turned into UTC.
                        expDate = DateTime.Parse(notime.Substring(4, 2) + "/" + notime.Substring(6, 2) + "/" + notime.Substring(0, 4) + " "
                            + notime.Substring(8, 2) + ":" + notime.Substring(10, 2) + ":" + notime.Substring(12, 2), CultureInfo.InvariantCulture).ToUniversalTime();
                    }
                    // CompareTo compares ticks only and ignores Kind, so the UTC value parsed
                    // without a Kind still lines up with UTC now. An expiry equal to now counts as
                    // expired.
                    if (expDate.CompareTo(now) > 0)
                    {
                        // Only advertisements whose PKG_Manufacturer is POWERON, in any case, are
                        // kept.
                        if (sPKGFlag.ToUpper(CultureInfo.CurrentCulture).Equals("POWERON"))
                        {
                            listAdvertisements.Add(queryObj["ADV_AdvertisementID"] as String);
                            Console.WriteLine("Added advertisement: " + queryObj["ADV_AdvertisementID"]);
                        }
                        else
                        {
                            WriteLog(DateTime.Now + " - GetTokens: Advertisement not expired but does not match Flag so skipping " + (queryObj["ADV_AdvertisementID"] as String));
                            Console.Write("Missing Flag so skipping " + (queryObj["ADV_AdvertisementID"] as String));
                        }

                    }
                    else
                    {
                        WriteLog(DateTime.Now + " - GetTokens: Expired Advertisement " + (queryObj["ADV_AdvertisementID"] as String));
                        Console.Write("Expired Advertisement " + (queryObj["ADV_AdvertisementID"] as String));
                    }
                }

                else if (sPKGFlag.ToUpper(CultureInfo.CurrentCulture).Equals("POWERON"))
                {
                    
                    // With no expiry time the advertisement counts as live, and only the
                    // manufacturer decides.
                    listAdvertisements.Add(queryObj["ADV_AdvertisementID"] as String);
                    Console.WriteLine("Added advertisement: " + queryObj["ADV_AdvertisementID"]);
                }
                else
                {
                    WriteLog(DateTime.Now + " - GetTokens: Advertisement not expired but does not match Flag so skipping " + (queryObj["ADV_AdvertisementID"] as String));
                    Console.Write("Missing Flag so skipping " + (queryObj["ADV_AdvertisementID"] as String));
                }
            }
             
            try
            {
                // The schedule messages live in the child namespace actualconfig under the same
                // path.
                scope = new ManagementScope("root\\ccm\\Policy\\Machine\\actualconfig");
            }
            catch (ManagementException e)
            {
                Console.WriteLine("Failed to connect", e.Message);
                WriteLog(DateTime.Now + " - GetTokens: Failed to connect with " + e.Message);
                return false;
            }
            try
            {
                searcher = new ManagementObjectSearcher(scope,
                    new WqlObjectQuery("SELECT * FROM CCM_Scheduler_ScheduledMessage"));
            }
            catch (ManagementException e)
            {
                Console.WriteLine("Failed to make query: ", e.Message);
                WriteLog(DateTime.Now + " - GetTokens: Failed to make query with error " + e.Message);
                return false;

            }
            // If no matching schedule is found, first stays at the current local time. PowerMgmt
            // then subtracts the window and treats that as already past.
            DateTime first = DateTime.Now;
            // Becomes true once a saved time is at or after now. From then on, later tokens can
            // only replace it with an earlier upcoming time.
            bool firstRun = false;
            foreach (ManagementObject queryObj in searcher.Get())
            {
                Console.WriteLine("Schedule is " + queryObj.ToString());
                WriteLog(DateTime.Now + " - GetTokens: ScheduledMessage is " + queryObj.ToString());
                // The part of ScheduledMessageID before the first '-' is compared with the
                // advertisement IDs collected above.
                string sPkgID = (queryObj["ScheduledMessageID"] as String).Split('-')[0];
                if (listAdvertisements.Contains(sPkgID))
                {
                    Console.WriteLine("PKGID found is " + sPkgID);
                    WriteLog(DateTime.Now + " - GetTokens: Package ID is " + sPkgID);
                    string[] listTriggers = queryObj["Triggers"] as String[];
                    // Only the first trigger is read. Its text between the first '=' and any next
                    // '=' is taken as a run of 16-character hex tokens.
                    string strTrig = listTriggers[0];
                    string[] triggerParts = strTrig.Split('=');
                    string sScheduledToken = triggerParts[1];
                    Console.WriteLine("ScheduledToken is " + sScheduledToken);
                    WriteLog(DateTime.Now + " - GetTokens: ScheduledToken is " + sScheduledToken);
                    // Each token is 16 hex digits holding one 64-bit schedule, so a 32-character
                    // string gives tokens at offsets 0 and 16.
                    for (int i = 0; i < sScheduledToken.Length; i = i + 16)
                    {
                        string token = sScheduledToken.Substring(i, 16);
                        Console.WriteLine("16bit token is " + token);
                        WriteLog(DateTime.Now + " GetTokens: 16bit token is " + token);
                        // Must be set before EarliestTimeForOneTask, which reads the token only
                        // from Config.
                        Config.Token = token;
                        // While firstRun is false, each new token replaces first outright, even
                        // when the new time is later than the old past one.
                        if (!firstRun)
                        {
                            first = EarliestTimeForOneTask();
                            Console.WriteLine("Saving First Date/Time stamp " + first);
                            WriteLog(DateTime.Now + " - GetTokens: First Date saved is " + first);
                            // A time already past, such as a one-time schedule that has run, is
                            // kept only until a later token gives one that is not.
                            firstRun = DateTime.Compare(first, now.ToLocalTime()) >= 0;
                        }
                        else
                        {
                            // The new candidate is computed against the current time again for
                            // each token.
                            DateTime newTime = EarliestTimeForOneTask();
                            //DateTime.Compare(t1, t2) where t1 = first and t2 = newTime
                            //Returns - an integer indicating whether first instant occurs before, at the same time, or after second instant, as indicated in the following table.
                            //0		                                                        first is the same time as second.
                            //Less than zero	                                            first is earlier than second.
                            //Greater than zero	                                            first is later than second.
                            int comparison = DateTime.Compare(first, newTime);
                            // A past time never replaces the saved one. Otherwise the earlier of
                            // the two wins and a tie keeps first. With first at 10:00 and newTime
                            // at 09:30, both ahead of now, comparison is positive and 09:30 is
                            // saved; with newTime at 11:00 it is negative and 10:00 stays.
                            if (DateTime.Compare(newTime, now.ToLocalTime()) < 0)
                            {
                                Console.WriteLine("No change is made on returned token.  Skipping since past: " + newTime);
                                WriteLog(DateTime.Now + " - GetTokens: Save previous Date/Time. New token is earlier than now.  No change.  Skipping: " + newTime);
                            }
                            else if (comparison < 0)
                            {
                                Console.WriteLine("No change is made on returned token.  Skipping since Later: " + newTime);
                                WriteLog(DateTime.Now + " - GetTokens: Save previous Date/Time. New token is later than current saved.  No change.  Skipping: " + newTime);
                            }
                            else if (comparison == 0)
                            {
                                Console.WriteLine("No change is made on returned token.  Skipping since same time: " + newTime);
                                WriteLog(DateTime.Now + " - GetTokens: Save previous Date/Time. New token is same as current saved.  No change. Skipping: " + newTime);

                            }
                            else
                            {
                                Console.WriteLine("Time is earlier so saving that as new date time.  So saving this date as new date/time: " + newTime);
                                WriteLog(DateTime.Now + " - GetTokens: Update Date/Time. New token is earlier than current saved.  Saving this date: " + newTime);
                                first = newTime;
                            }

                            
                        }
                    }

                    

                }
            }
            Console.WriteLine("Final Date/Time found is " + first);
            WriteLog(DateTime.Now + " - GetTokens: Final Date/Time found is " + first);
            // Always assigned, including the default of the current time when nothing matched.
            Config.SetAlarm = first;
            
            return true;

        }
        #endregion

        /// <summary>
        /// Parses Config.Token as hex into 64 bits, decodes it with SMS_ST_Base.Create, and asks
        /// for its first run no earlier than now. Text that is not hex throws FormatException from
        /// UInt64.Parse, and an unknown type throws ArgumentException from Create. Neither is
        /// caught here, in GetTokens or in Main.
        /// </summary>
        public static DateTime EarliestTimeForOneTask()
        {
            DateTime now = DateTime.Now;
            UInt64 token = UInt64.Parse(Config.Token, NumberStyles.HexNumber, CultureInfo.CurrentCulture);
            SMS_ST_Base schedule = SMS_ST_Base.Create(token);
            // A token with the GMT flag holds UTC times, so its next run is found against UTC now
            // and returned in local time. Otherwise the "no earlier than" bound is local
            // DateTime.Now, while GetTokens compares expiry dates in UTC.
            if (schedule.IsGMT == 1)
            {
                // NextEvent returns a value with no Kind, so it is marked UTC before ToLocalTime
                // converts it.
                return DateTime.SpecifyKind(schedule.NextEvent(now.ToUniversalTime()), DateTimeKind.Utc).ToLocalTime();
            }
            // Without the GMT flag the decoded times are read as local, and so is the result.
            return schedule.NextEvent(now);
        }

        #region Program obtaining ALARM_CLOCK_EVENTS with date format from calcture to get length of month
        /// <summary>
        /// Decodes the fields that all schedule tokens share, each read with ExtractBits from the
        /// 64-bit value: bit 0 is the GMT flag, bits 19-21 the type, bits 22-37 the duration and
        /// bits 38-63 the start time. Create picks the subclass that matches the type. The
        /// recurring subclasses read their own fields from bits 3-18, and all subclasses override
        /// NextEvent.
        /// </summary>
        public class SMS_ST_Base
        {
            /// <summary>
            /// Values come from bits 19-21 and start at 1, so 0, 6 and 7 match no member and make
            /// Create throw.
            /// </summary>
            public enum SMS_ST_Type : int
            {
                NonRecurring = 1,
                RecurInterval,
                RecurWeekly,
                RecurMonthlyByWeekday,
                RecurMonthlyByDate,
            }
            /// <summary>
            /// Returns bits posStart through posEnd, both inclusive, shifted down to bit 0. The
            /// mask is made by cutting both ends off an all-ones value. For 19..21, MaxValue
            /// &gt;&gt; 19 leaves 45 ones, &lt;&lt; 61 keeps the top 3 of them, and &gt;&gt; 42
            /// moves those to bits 19-21; masking and shifting right by 19 then gives 0 to 7. A
            /// reversed range or bounds outside 0..63 throw.
            /// </summary>
            protected static int ExtractBits(UInt64 value, int posStart, int posEnd)
            {
                if (posStart > posEnd)
                {
                    WriteLog(DateTime.Now + " ExtractedBits - Start bit is past the end bit.");
                    throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "start {0} > end {1}", posStart, posEnd));
                }
                else if (posStart < 0 || posStart > 63)
                {
                    throw new ArgumentOutOfRangeException(string.Format(CultureInfo.CurrentCulture, "start {0} is not between 0 and 63", posStart));
                }
                else if (posEnd < 0 || posEnd > 63)
                {
                    throw new ArgumentOutOfRangeException(string.Format(CultureInfo.CurrentCulture, "end {0} is not between 0 and 63", posEnd));
                }
                else
                {
                    UInt64 mask = UInt64.MaxValue;
                    mask >>= posStart;
                    mask <<= posStart + 64 - posEnd - 1;
                    mask >>= (64 - posEnd - 1);
                    return Convert.ToInt32((value & mask) >> posStart);
                }
            }
            /// <summary>
            /// Reads the shared fields only. The DateTime constructor throws
            /// ArgumentOutOfRangeException when the start month is 0 or above 12, or when the day
            /// does not exist in that month.
            /// </summary>
            protected SMS_ST_Base(UInt64 value)
            {
                IsGMT = ExtractBits(value, 0, 0);
                Type = (SMS_ST_Type)ExtractBits(value, 19, 21);
                // The four-argument TimeSpan takes days, hours and minutes, from 5, 5 and 6 bits;
                // seconds are always 0.
                Duration = new TimeSpan(
                    ExtractBits(value, 22, 26),
                    ExtractBits(value, 27, 31),
                    ExtractBits(value, 32, 37),
                    0);
                // The year is a 6-bit offset (0 to 63) added to 1970. Month, day, hour and minute
                // follow in 4, 5, 5 and 6 bits, seconds are 0, and the Kind is left Unspecified.
                StartTime = new DateTime(1970 + ExtractBits(value, 38, 43),
                    ExtractBits(value, 44, 47),
                    ExtractBits(value, 48, 52),
                    ExtractBits(value, 53, 57),
                    ExtractBits(value, 58, 63),
                    0);
            }
            /// <summary>
            /// Builds a base instance only to read Type, then builds the matching subclass from the
            /// same value, which decodes the shared fields a second time.
            /// </summary>
            public static SMS_ST_Base Create(UInt64 value)
            {
                SMS_ST_Base sms_Base = new SMS_ST_Base(value);
                switch (sms_Base.Type)
                {
                    case SMS_ST_Type.NonRecurring:
                        sms_Base = new SMS_ST_NonRecurring(value);
                        break;
                    case SMS_ST_Type.RecurInterval:
                        sms_Base = new SMS_ST_RecurInterval(value);
                        break;
                    case SMS_ST_Type.RecurWeekly:
                        sms_Base = new SMS_ST_RecurWeekly(value);
                        break;
                    case SMS_ST_Type.RecurMonthlyByWeekday:
                        sms_Base = new SMS_ST_RecurMonthlyByWeekday(value);
                        break;
                    case SMS_ST_Type.RecurMonthlyByDate:
                        sms_Base = new SMS_ST_RecurMonthlyByDate(value);
                        break;
                    default:
                        // Reached for type values 0, 6 and 7.
                        throw new ArgumentException(string.Format(
                            CultureInfo.CurrentCulture,
                            "value type does not represent a valid SMS_ST type",
                            sms_Base.Type));
                }
                return sms_Base;
            }
            /// <summary>
            /// The base answer is StartTime whatever the bound, which is the non-recurring
            /// behaviour. A start already past is returned as it is, and GetTokens then treats it
            /// as past.
            /// </summary>
            public virtual DateTime NextEvent(DateTime noEarlierThanDate)
            {

                return StartTime;
            }
            /// <summary>
            /// The start time and the GMT flag print side by side with no separator, so a start is
            /// followed directly by True or False.
            /// </summary>
            public override string ToString()
            {
                return string.Format(CultureInfo.CurrentCulture,
                    "Type: {0}, Start: {1}{2}, Duration: {3}",
                    Type,
                    StartTime,
                    Convert.ToBoolean(IsGMT),
                    Duration);
            }
            /// <summary>
            /// 1 when the times in the token are UTC, otherwise 0; EarliestTimeForOneTask switches
            /// on it.
            /// </summary>
            public int IsGMT { get; private set; }
            public SMS_ST_Type Type { get; private set; }
            public TimeSpan Duration { get; private set; }
            public DateTime StartTime { get; private set; }
        }
        /// <summary>
        /// A single run at StartTime.
        /// </summary>
        public class SMS_ST_NonRecurring : SMS_ST_Base
        {
            public SMS_ST_NonRecurring(UInt64 value)
                : base(value)
            {
            }

            public override DateTime NextEvent(DateTime noEarlierThanDate)
            {
                return base.NextEvent(noEarlierThanDate);
            }
        }
        /// <summary>
        /// Repeats every DaySpan days, HourSpan hours and MinuteSpan minutes from StartTime.
        /// </summary>
        public class SMS_ST_RecurInterval : SMS_ST_Base
        {
            public int DaySpan { get; private set; }
            public int HourSpan { get; private set; }
            public int MinuteSpan { get; private set; }
            public SMS_ST_RecurInterval(UInt64 value)
                : base(value)
            {
                // Days come from bits 3-7, hours from 8-12 and minutes from 13-18.
                DaySpan = ExtractBits(value, 3, 7);
                HourSpan = ExtractBits(value, 8, 12);
                MinuteSpan = ExtractBits(value, 13, 18);
            }

            public override string ToString()
            {
                return string.Format(CultureInfo.CurrentCulture,
                    "Span (dd.hh:mm): {0}.{1}:{2}, {3}",
                    DaySpan,
                    HourSpan,
                    MinuteSpan,
                    base.ToString());
            }
            /// <summary>
            /// Steps forward from StartTime one whole interval at a time until the bound is
            /// reached, so every result stays in step with StartTime. With StartTime at 08:00, a
            /// 6-hour span and a bound of 15:10 on the same day, it goes 08:00, 14:00, 20:00 and
            /// returns 20:00. A bound that falls exactly on a step returns that step.
            /// </summary>
            public override DateTime NextEvent(DateTime noEarlierThanDate)
            {
                TimeSpan timeSpan = new TimeSpan(DaySpan, HourSpan, MinuteSpan, 0);
                DateTime nextEvent = StartTime;
                while (nextEvent.Ticks < noEarlierThanDate.Ticks)
                {
                    nextEvent = nextEvent.Add(timeSpan);
                }
                return nextEvent;
            }
        }
        /// <summary>
        /// Repeats on one weekday every WeeklyInterval weeks.
        /// </summary>
        public class SMS_ST_RecurWeekly : SMS_ST_Base
        {
            public int WeeklyInterval { get; private set; }
            public int DayOfWeek { get; private set; }
            public SMS_ST_RecurWeekly(UInt64 value)
                : base(value)
            {
                // The interval comes from bits 13-15 and the weekday from bits 16-18, counting 1
                // to 7 from Sunday.
                WeeklyInterval = ExtractBits(value, 13, 15);
                DayOfWeek = ExtractBits(value, 16, 18);
            }

            public override string ToString()
            {
                return string.Format(CultureInfo.CurrentCulture,
                    "Every {0}th week, on {1}, {2}",
                    WeeklyInterval,
                    (System.DayOfWeek)DayOfWeek,
                    base.ToString());
            }
            public override DateTime NextEvent(DateTime noEarlierThanDate)
            {
                DateTime nextEvent = StartTime;
                // This first moves to the first matching weekday on or after StartTime. Only then
                // does it step in whole periods. DayOfWeek uses 1 for Sunday, one more than
                // System.DayOfWeek.
                while ((int)nextEvent.DayOfWeek + 1 != DayOfWeek)
                {
                    nextEvent = nextEvent.AddDays(1);
                }
                // For example, a StartTime on a Wednesday with DayOfWeek 2 (Monday) first moves 5
                // days to the Monday. This loop then adds 7 * WeeklyInterval days until the date
                // is not before the bound.
                while (nextEvent.Ticks < noEarlierThanDate.Ticks)
                {
                    nextEvent = nextEvent.AddDays(7 * WeeklyInterval);
                }
                return nextEvent;
            }
        }
        /// <summary>
        /// Repeats on the WeekOrder-th given weekday of every MonthlyInterval-th month.
        /// </summary>
        public class SMS_ST_RecurMonthlyByWeekday : SMS_ST_Base
        {
            public int WeekOrder { get; private set; }
            public int MonthlyInterval { get; private set; }
            public int DayOfWeek { get; private set; }
            public SMS_ST_RecurMonthlyByWeekday(UInt64 value)
                : base(value)
            {
                // WeekOrder comes from bits 9-11, the interval from 12-15 and the weekday from
                // 16-18.
                WeekOrder = ExtractBits(value, 9, 11);
                MonthlyInterval = ExtractBits(value, 12, 15);
                DayOfWeek = ExtractBits(value, 16, 18);
            }

            public override string ToString()
            {
                return string.Format(CultureInfo.CurrentCulture,
                    "Every {0}th {1} of every {2}th month, {3}",
                    WeekOrder,
                    (System.DayOfWeek)DayOfWeek,
                    MonthlyInterval,
                    base.ToString());
            }
            public override DateTime NextEvent(DateTime noEarlierThanDate)
            {
                // The first candidate is that weekday in StartTime's own month, which can fall
                // before StartTime; the loop compares only against the bound.
                DateTime nextEvent = NthWeekdayOfMonth(StartTime);
                while (nextEvent.Ticks < noEarlierThanDate.Ticks)
                {
                    // Each step moves MonthlyInterval months and then recomputes the weekday in
                    // the new month, so the day number does not carry over from month to month.
                    nextEvent = nextEvent.AddMonths(MonthlyInterval);
                    nextEvent = NthWeekdayOfMonth(nextEvent);
                }
                return nextEvent;
            }
            /// <summary>
            /// Returns the WeekOrder-th DayOfWeek of startTime's month, at startTime's time of day.
            /// If the 1st is a Thursday and the target is Tuesday (3) with WeekOrder 2, it walks to
            /// Tuesday the 6th and adds 7 days to give the 13th.
            /// </summary>
            private DateTime NthWeekdayOfMonth(DateTime startTime)
            {
                
                // Starts from the 1st of the month and keeps the time of day; seconds are kept
                // here too, though decoded start times always have 0.
                DateTime nextEvent = new DateTime(startTime.Year, startTime.Month, 1, startTime.Hour, startTime.Minute, startTime.Second);
                // DayOfWeek uses 1 for Sunday, one more than System.DayOfWeek.
                while ((int)nextEvent.DayOfWeek + 1 != DayOfWeek)
                {
                    nextEvent = nextEvent.AddDays(1);
                }
                // WeekOrder 0 is the last such weekday of the month. WeekOrder 5 adds 28 days and
                // can run into the next month.
                if (WeekOrder > 0)
                {
                    nextEvent = nextEvent.AddDays((WeekOrder - 1) * 7);
                }
                else
                {
                    // Keeps adding weeks while the next week stays in the same month, which ends
                    // on the last such weekday.
                    while (nextEvent.AddDays(7).Month == nextEvent.Month)
                    {
                        nextEvent = nextEvent.AddDays(7);
                    }
                }
                return nextEvent;
            }
        }
        /// <summary>
        /// Repeats on day MonthDay of every MonthlyInterval-th month, where 0 means the last day.
        /// </summary>
        public class SMS_ST_RecurMonthlyByDate : SMS_ST_Base
        {
            public int MonthlyInterval { get; private set; }
            public int MonthDay { get; private set; }
            public SMS_ST_RecurMonthlyByDate(UInt64 value)
                : base(value)
            {
                // The interval comes from bits 10-13 and the day from 14-18.
                MonthlyInterval = ExtractBits(value, 10, 13);
                MonthDay = ExtractBits(value, 14, 18);
            }

            public override string ToString()
            {
                return string.Format(CultureInfo.CurrentCulture,
                    "Every {0}th month on the {1}th day of the month, {2}",
                    MonthlyInterval,
                    MonthDay,
                    base.ToString());
            }
            /// <summary>
            /// For MonthDay 0, neither loop below runs, so firstEvent stays StartTime and the
            /// last-day step in the do loop does the work. With MonthDay 15 and StartTime on the
            /// 20th, the second loop walks back to the 15th of the same month. That day is before
            /// StartTime, and the do loop's first pass still uses it.
            /// </summary>
            public override DateTime NextEvent(DateTime noEarlierThanDate)
            {
                DateTime nextEvent = StartTime;
                // Moves the day onto MonthDay within StartTime's month. If that month is shorter
                // than MonthDay, the day wraps into the next month and the loop goes on into
                // following months until it matches. A MonthDay of 0 is the last day of the month.
                while (nextEvent.Day < MonthDay)
                {
                    nextEvent = nextEvent.AddDays(1);
                }
                while (MonthDay > 0 && nextEvent.Day > MonthDay)
                {
                    nextEvent = nextEvent.AddDays(-1);
                }
                DateTime firstEvent = nextEvent;
                int months = 0;
                do
                {
                    // AddMonths clamps to the month's last day, for example 31 Jan + 1 month gives
                    // 28 or 29 Feb, so each step counts from the first event and a clamped day is
                    // not kept for later months. An interval of 0 loops forever.
                    nextEvent = firstEvent.AddMonths(months);
                    if (MonthDay == 0)
                    {
                        // Moves to the last day of the month, for example by 2 days from day 28 of
                        // a 30-day month.
                        nextEvent = nextEvent.AddDays(DateTime.DaysInMonth(nextEvent.Year, nextEvent.Month) - nextEvent.Day);
                    }
                    // The first pass uses an offset of 0, so the first candidate is firstEvent
                    // itself.
                    months += MonthlyInterval;
                }
                while (nextEvent.Ticks < noEarlierThanDate.Ticks);
                return nextEvent;
            }
        }
        #endregion

        /// <summary>
        /// Counts the lines of the existing log on every call. It then appends information, or,
        /// above 2000 lines, rewrites the file trimmed. A missing log counts as 0 lines and the
        /// append creates it; other I/O errors are not caught here.
        /// </summary>
        public static void WriteLog(string information)
        {
            #region Logging
            string log_path = Path.Combine(Application.StartupPath, "ExecSccm.log");
            Int32 lines = 0;
            try
            {
                using (StreamReader log_file = System.IO.File.OpenText(log_path))
                {
                    while (log_file.ReadLine() != null)
                    {
                        lines++;
                    }
                }
            }
            catch (FileNotFoundException)
            {
                lines = 0;
            }

            // When the log has grown past 2000 lines it is trimmed instead of appended to. The
            // oldest lines are dropped, and the kept part starts at the next "ExecSccm - Begin"
            // line, so a run is never cut in half. The message that triggered the trim closes the
            // trimmed log.
            if (lines > 2000)
            {
                string temp_file = Path.Combine(Application.StartupPath, "ExecSccm_tmp.log");
                string readText = null;
                Int32 loop = 0;
                Int32 delete = 0;
                Boolean wroteStart = false;
                delete = lines - 2000;
                using (StreamReader sr = new StreamReader(log_path))
                {
                    using(StreamWriter sw = new StreamWriter(temp_file))
                    {

                        while ((readText = sr.ReadLine()) != null)
                        {
                            loop++;
                            if ((loop > delete) & ((readText.Contains("ExecSccm - Begin")) || (wroteStart == true)))
                            {
                                wroteStart = true;
                                sw.WriteLine(readText);

                            }

                        }
                        // Written inside the same writer, so the new message is the last line of
                        // the trimmed file.
                        sw.WriteLine(information);

                    }
                    
                }
                // The temp file is copied over the deleted log and then removed. If the kept part
                // holds no Begin line, only the new message remains.
                System.IO.File.Delete(log_path);
                System.IO.File.Copy(temp_file, log_path);
                System.IO.File.Delete(temp_file);
            }
            else
            {
                // Opened in append mode, which creates the file when it does not exist.
                StreamWriter wLog = new StreamWriter(log_path, true);
                wLog.WriteLine(information);
                wLog.Close();
            }
            #endregion
        }

        #region Program to start PowerMgmt.exe to calc AmtAlarm and send down to AMT device

        /// <summary>
        /// Quotes one argument so that standard Windows command-line parsing splits it back out
        /// unchanged. A non-empty value with no space, tab or quote goes out as it is. Otherwise
        /// the value is wrapped in quotes, backslashes just before a quote are doubled and the
        /// quote is escaped, and trailing backslashes are doubled so the closing quote still ends
        /// the argument. For example, p w\ becomes "p w\\", a"b becomes "a\"b", and an empty string
        /// becomes "".
        /// </summary>
        static string QuoteArgument(string value)
        {
            if (value.Length > 0 && value.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0)
            {
                return value;
            }
            StringBuilder quoted = new StringBuilder("\"");
            // Backslashes are held back until the next character shows whether they come before a
            // quote; elsewhere they pass through one for one.
            int backslashes = 0;
            foreach (char ch in value)
            {
                if (ch == '\\')
                {
                    backslashes++;
                    continue;
                }
                if (ch == '"')
                {
                    quoted.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    quoted.Append('\\', backslashes);
                }
                quoted.Append(ch);
                backslashes = 0;
            }
            // Doubled because the closing quote follows them.
            quoted.Append('\\', backslashes * 2);
            quoted.Append('"');
            return quoted.ToString();
        }

        /// <summary>
        /// Moves SetAlarm back by Window minutes, refuses a result earlier than now, builds the
        /// arguments for PowerMgmt.exe from the alarm and the switches, and runs it with no window.
        /// It returns true only when the tool printed something to standard output. The exit code
        /// of the process is not read.
        /// </summary>
        public static bool PowerMgmt()
        {
            //Get current dirtory
            string powerMgmt = Path.Combine(Application.StartupPath, "PowerMgmt.exe");

            //check if PowerMgmt.exe file exists
            if (!System.IO.File.Exists(powerMgmt))
            {
                WriteLog(DateTime.Now + " - PowerMgmt: Cannot find file PowerMgmt.exe in current directory");
                Console.WriteLine("Cannot find file PowerMgmt.exe in current directory");
                return false;
            }
            // Changes SetAlarm itself, so after this Config holds the alarm actually sent. With
            // SetAlarm at 14:00 and Window 5, the alarm becomes 13:55.
            Config.SetAlarm = Config.SetAlarm.AddMinutes(-(Config.Window));
            int comparison = DateTime.Compare(Config.SetAlarm, DateTime.Now);
            //DateTime.Compare(t1, t2) where t1 = first and t2 = newTime
            //Returns - an integer indicating whether first instant(alarm instant) occurs before, at the same time, or after second instant, as indicated in the following table.
            //0		                                                        first is the same time as second.
            //Less than zero	                                            first is earlier than second.
            //Greater than zero	                                            first is later than second.
            if (comparison < 0)
            {
                //Alarm time is earlier than current time.
                WriteLog(DateTime.Now + " - PowerMgmt: Alarm time with window of time is earlier than current time. Exiting.");
                Console.WriteLine("Alarm time with window of time is earlier than current time.  Please choose a different window of time.");
                return false;
            }
            string cmdline;

            //kerberos is chosen if username and password arg are empty.
            if (string.IsNullOrEmpty(Config.UserName))
            {
                // Month, day, hour and minute are plain integers with no padding, so 09:05 is sent
                // as -c 9:5. The value sent is the local time of the alarm.
                cmdline = "-p 1 -m " + Config.SetAlarm.Month + " -d " + Config.SetAlarm.Day + " -y " + Config.SetAlarm.Year +
                    " -c " + Config.SetAlarm.Hour + ":" + Config.SetAlarm.Minute + " -o " + Config.Reoccurance + " -s " + Config.TLSSetting;
                WriteLog(DateTime.Now + " - PowerMgmt: Cmdline to PowerMgmt.exe " + cmdline);
            }
            else
            {
                // Only the user name and the password are quoted, because the other values are
                // numbers and never contain spaces.
                cmdline = "-p 1 -m " + Config.SetAlarm.Month + " -d " + Config.SetAlarm.Day + " -y " + Config.SetAlarm.Year +
                    " -c " + Config.SetAlarm.Hour + ":" + Config.SetAlarm.Minute + " -o " + Config.Reoccurance + " -s " + Config.TLSSetting + " -a " + QuoteArgument(Config.UserName) + " " + QuoteArgument(Config.Password);
                // The log line rebuilds the same arguments with <Password> in place of the
                // password.
                WriteLog(DateTime.Now + " - PowerMgmt: Cmdline to PowerMgmt.exe -p 1 -m " + Config.SetAlarm.Month + " -d " +
                    Config.SetAlarm.Day + " -y " + Config.SetAlarm.Year + " -c " + Config.SetAlarm.Hour + ":" + Config.SetAlarm.Minute + 
                    " -o " + Config.Reoccurance + " -s " + Config.TLSSetting + " -a " + Config.UserName + " <Password>" );

            }



            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = powerMgmt;
            start.Arguments = cmdline;
            // UseShellExecute must be false for RedirectStandardOutput to work. ReadToEnd below
            // then waits until the tool closes its output.
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                using (StreamReader reader = process.StandardOutput)
                {
                    string result = reader.ReadToEnd();
                    // Any non-empty output counts as success, whatever it says. Empty output
                    // returns false, and Main exits with 1.
                    if (!string.IsNullOrEmpty(result))
                    {
                        WriteLog(DateTime.Now + " - PowerMgmt: PowerMgmt.exe " + result);
                        Console.WriteLine("Success is scheduling next wakeup");
                    }
                    else
                    {
                        WriteLog(DateTime.Now + " - PowerMgmt: Unable to execute PowerMgmt.exe");
                        Console.WriteLine("Unable to schedule new wakeup");
                        return false;
                    }

                }
            }

            return true;
        }

     
        #endregion


    }



}
