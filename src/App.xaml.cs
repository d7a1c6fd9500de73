/*
 * Parses slash-separated command-line switches, then decides at startup whether to open the update
 * window or exit. When an oem id is given, it builds a single-instance client keyed by that id. A
 * second copy brings the running process's window to the front and quits. The first copy reads a
 * flag from a per-oem encrypted settings file, then either opens the window at once when forced or
 * first checks the per-user registry settings for automatic updates and the time since the last
 * check. Each path that ends without a shown window releases the client before Shutdown; a shown
 * window receives the client instead.
 */
using System;
using System.Windows;
using System.IO;
using System.Diagnostics;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Ops;
using System.Text;
using System.Linq;

namespace UpdateApplication
{
    ///<summary>
    ///Interaction logic for App.xaml
    ///</summary>
    public partial class App : Application
    {
        /// <summary>
        /// Win32 call used only to raise the window of an already running copy of the program.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Set only by an "oem" switch; while it stays null, Application_Startup shuts down at
        /// once.
        /// </summary>
        private string oemID = null;
        /// <summary>
        /// Set by the "force" switch; Application_Startup then skips the registry and interval
        /// checks, and OpenUpdateApp shows the window whatever Update decided.
        /// </summary>
        public static bool forceUpdate = false;
        /// <summary>
        /// Set by the "silent" switch and handed to each MainWindow this class creates.
        /// </summary>
        private bool silentRun = false;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Arguments are rejoined with spaces so switches are split on '/' rather than on
            // argument boundaries, e.g. args "/oem=ABC" and "/force" become "/oem=ABC /force",
            // which splits into "", "oem=ABC " and "force"; the empty first piece falls to the
            // default case.
            string joinedArgs = string.Empty;
            foreach (string s in e.Args)
                joinedArgs += s + " ";
            joinedArgs = joinedArgs.TrimEnd();

            string[] allArguments = joinedArgs.Split('/');
            string[] commArgs;
            foreach (string arg in allArguments)
            {
                // Trimming drops the space left between switches; the key is matched
                // case-insensitively while the value keeps its case, and any text after a second
                // '=' is dropped.
                commArgs = arg.Trim().Split('=');
                // An "oem" part with no '=' gives no oem id.
                switch (commArgs[0].ToLower())
                {
                    case "oem":
                        this.oemID = commArgs.Length > 1 ? commArgs[1] : null;
                        break;
                    case "force":
                        forceUpdate = true;
                        break;
                    case "silent":
                        this.silentRun = true;
                        break;
                    default:
                        break;
                }
            }
            // Parsing finishes before base.OnStartup raises the Startup event, so a Startup
            // handler already sees the fields set.
            base.OnStartup(e);
        }

        /// <summary>
        /// The app stays alive only when OpenUpdateApp shows a window; every other branch ends in
        /// Shutdown.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            if (this.oemID != null)
            {
                // The instance name is the oem id plus a fixed suffix.
                SingleClient singleClient = new SingleClient(oemID + "UpdateApplication");
                if (!singleClient.existingClient)
                {
                    // GetCTMInfo returns null when the file is missing, its header does not match
                    // or the key is absent; only an exact "1" goes on, and anything else quits
                    // without UI.
                    string isActive = GetCTMInfo(this.oemID, "CCU");
                    if (isActive != null && isActive.Equals("1"))
                    {
                        if (forceUpdate)
                        {
                            if (!OpenUpdateApp(this.oemID, singleClient, true))
                            {
                                singleClient.releaseMutex();
                                this.Shutdown();
                                return;
                            }
                        }
                        else
                        {
                            string keyAgent = @"SOFTWARE\Prilaria\novaPDF 8\" + oemID;

                            RegistryKey subKey = Registry.CurrentUser.OpenSubKey(keyAgent);

                            // Defaults used when the per-user key is missing: automatic updates
                            // on, weekly interval, no recorded last check.
                            string automaticUpdate = "1";
                            string checkUpdateInterval = "W";
                            string lastUpdate = null;

                            bool resetAutomaticUpdate = false;
                            bool resetUpdateInterval = false;
                            // A missing value makes GetValue return null and ToString throw; the
                            // catch flags the value for rewriting while the local keeps its
                            // default.
                            try { if (subKey != null) { automaticUpdate = subKey.GetValue("AutomaticUpdate").ToString(); } }
                            catch (Exception) { resetAutomaticUpdate = true; }
                            try { if (subKey != null) { checkUpdateInterval = subKey.GetValue("UpdateInterval").ToString(); } }
                            catch (Exception) { resetUpdateInterval = true; }

                            // A missing date leaves lastUpdate null, which is treated below as
                            // never checked.
                            try { if (subKey != null) { lastUpdate = subKey.GetValue("UpdateDate").ToString(); } }
                            catch (Exception) { }
                            if (subKey != null) { subKey.Close(); }

                            // Registry.SetValue creates the key if needed and stores the default
                            // as a string value.
                            if (resetAutomaticUpdate)
                            {
                                string keyAutomaticUpdate = @"HKEY_CURRENT_USER\SOFTWARE\Prilaria\novaPDF 8\" + oemID;
                                Registry.SetValue(keyAutomaticUpdate, "AutomaticUpdate", 1, RegistryValueKind.String);
                            }

                            if (resetUpdateInterval)
                            {
                                string keyUpdateInterval = @"HKEY_CURRENT_USER\SOFTWARE\Prilaria\novaPDF 8\" + oemID;
                                Registry.SetValue(keyUpdateInterval, "UpdateInterval", "W", RegistryValueKind.String);
                            }
                            // With no key, the default "1" applies; with a key, only a trimmed "1"
                            // lets the check go ahead.
                            if (subKey == null || (subKey != null && automaticUpdate.Trim().Equals("1")))
                            {
                                // "D" means 1 day, "W" 7 and "M" 30; any other code keeps 7.
                                int updateInterval = 7;
                                if (checkUpdateInterval.Trim().Equals("D"))
                                {
                                    updateInterval = 1;
                                }
                                else if (checkUpdateInterval.Trim().Equals("W"))
                                {
                                    updateInterval = 7;
                                }
                                else if (checkUpdateInterval.Trim().Equals("M"))
                                {
                                    updateInterval = 30;
                                }
                                // A blank or absent date counts as never checked, so the window is
                                // opened.
                                if (lastUpdate != null && lastUpdate.Trim() != string.Empty)
                                {
                                    bool convert = true;
                                    DateTime lastCheck = DateTime.MinValue;
                                    try
                                    {
                                        // Parsing uses the current culture; a failed parse, or one
                                        // that gives DateTime.MinValue, is handled like no date
                                        // and opens the window.
                                        lastCheck = Convert.ToDateTime(lastUpdate);
                                    }
                                    catch (Exception)
                                    {
                                        convert = false;
                                    }
                                    if (convert && lastCheck != DateTime.MinValue)
                                    {
                                        // The check is due once the last check plus the interval
                                        // is not after now, e.g. a check 10 days ago under "W" is
                                        // 3 days overdue and opens the window, while under "M" it
                                        // is 20 days early and the app exits.
                                        if (lastCheck.AddDays(updateInterval).CompareTo(DateTime.Now) <= 0)
                                        {
                                            //interval ok
                                            if (!OpenUpdateApp(this.oemID, singleClient, true))
                                            {
                                                singleClient.releaseMutex();
                                                this.Shutdown();
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            //too soon
                                            singleClient.releaseMutex();
                                            this.Shutdown();
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        if (!OpenUpdateApp(this.oemID, singleClient, true))
                                        {
                                            singleClient.releaseMutex();
                                            this.Shutdown();
                                            return;
                                        }
                                    }
                                }
                                else
                                {
                                    if (!OpenUpdateApp(this.oemID, singleClient, true))
                                    {
                                        singleClient.releaseMutex();
                                        this.Shutdown();
                                        return;
                                    }
                                }
                            }
                            else
                            {
                                //automatic update is turned off
                                singleClient.releaseMutex();
                                this.Shutdown();
                                return;
                            }
                        }
                    }
                    else
                    {
                        // The flag read from the settings file is not "1", so the client is
                        // released and the app quits without UI.
                        singleClient.releaseMutex();
                        this.Shutdown();
                        return;
                    }
                }
                else
                {
                    // Finds the running instance by process name, skipping this one; if its window
                    // handle is zero the foreground call does nothing.
                    Process[] processes = Process.GetProcessesByName("UpdateApplication")
                        .Where(p => p.Id != Process.GetCurrentProcess().Id).ToArray();
                    // With no other process of that name, this copy just quits.
                    if (processes.Length > 0)
                    {
                        SetForegroundWindow(processes[0].MainWindowHandle);
                    }
                    this.Shutdown();
                    return;
                }
            }
            else
            {
                // Without an oem id there is no settings file or registry key to read, so nothing
                // runs.
                this.Shutdown();
            }
        }

        /// <summary>
        /// Runs Update on a new MainWindow before deciding whether to show it; false tells the
        /// caller to release the client and shut down. The title is prefixed with the file's "CPN"
        /// value, and a null value leaves only a leading space.
        /// </summary>
        private bool OpenUpdateApp(string oemID, SingleClient client, bool checkUpdate)
        {
            MainWindow startWindow = new MainWindow(client, oemID, silentRun);
            startWindow.Title = GetCTMInfo(oemID, "CPN") + " " + startWindow.Title;
            startWindow.Update(checkUpdate);
            if (forceUpdate || startWindow.showWindow)
            {
                startWindow.Show();
                return true;
            }
            return false;
            
        }

        /// <summary>
        /// Reads a UTF-16 file named after the oem id, inside a folder of the same name under
        /// common application data. The file must begin with "NCTM#01"; those seven characters are
        /// dropped and the rest is decrypted. The decrypted text holds one "key=value" pair per
        /// line. Returns null on any miss.
        /// </summary>
        private string GetCTMInfo(string oemID, string info)
        {
            string[] allLines;
            string result = null;
            string ctmPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Prilaria\\novaPDF 8\\" + oemID + "\\" + oemID + ".ctm";
            if (File.Exists(ctmPath))
            {
                string ctm = File.ReadAllText(ctmPath, Encoding.Unicode);
                if (ctm.StartsWith("NCTM#"))
                {
                    if (ctm.StartsWith("NCTM#01"))
                    {
                        ctm = CryptUtil.NovaCryptUtil.DecryptString(
                                ctm.Substring(7),
                                "CTM_DECRYPTION_KEY_PLACEHOLDER"
                                );
                        // Lines are split on '\n' only; the Trim calls below remove any trailing
                        // '\r'.
                        allLines = ctm.Split('\n');

                        foreach (string line in allLines)
                        {
                            if (line.Contains('='))
                            {
                                // The key is the text before the first '=', the value is the text
                                // between the first and second '=', and the first matching line
                                // wins.
                                string lineKey = line.Split('=')[0].Trim();
                                string lineValue = line.Split('=')[1].Trim();
                                if (lineKey.Equals(info.Trim()))
                                {
                                    result = lineValue;
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }
    }
}
