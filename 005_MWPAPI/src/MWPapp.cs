/*
 * Starts or finds the local server process, waits until it answers a ready poll over the command
 * socket, and later asks it to quit and then kills it. LaunchServer checks for a running process,
 * starts one through StartProcess when none is found, then calls DoHandshake. DoHandshake repeats
 * PollReady until a version string comes back, then calls SetServerReady. MWPquit shuts the event
 * socket, sends QUIT, waits and finishes with MWPkillProcess. All process lookups go through
 * NameStartsWith, a prefix match on process names, and stored settings are replayed to the server
 * by PersistSettings.
 */
namespace MWP_API
{
    using System;
    using System.Diagnostics;
    using System.Threading;
    using System.Xml;

    public class MWPapp : ApiBase
    {
        private MWPcmndSock m_CmndSock;
        private MWPeventSock m_EventSock;

        /// <summary>
        /// The api object goes into ApiBase.m_api, which is written through the type name and so is
        /// shared by every ApiBase-derived object, not just this one.
        /// </summary>
        public MWPapp(MWP_API.MWPapi api, MWP_API.MWPcmndSock CmndSock, MWP_API.MWPeventSock EventSock)
        {
            ApiBase.m_api = api;
            m_CmndSock = CmndSock;
            m_EventSock = EventSock;
        }

        public void Shutdown()
        {
        }

        /// <summary>
        /// This is a prefix match, so "MWPapp" also matches any process whose name begins with it.
        /// The match is case-sensitive.
        /// </summary>
        public static bool ProcessRunning(string EXEname)
        {
            foreach (Process process in Process.GetProcesses())
            {
                if (NameStartsWith(process, EXEname))
                {
                    return true;
                }
            }
            return false;
        }

        // A process that ends between GetProcesses() and ProcessName (Mono reads the name late) has no name: it is not running.
        private static bool NameStartsWith(Process process, string name)
        {
            try
            {
                return process.ProcessName.StartsWith(name);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns 1 when it started the process, 2 when a matching process was already running,
        /// and -1 when the handshake failed. ExeName is kept in m_EXEname for the later quit and
        /// kill calls.
        /// </summary>
        public int LaunchServer(string ExePath, string ExeName, string DataPath, bool HideWindow, int CmndPort, int CmndPort2, int EventPort, int ShellPort, int StartToutSeconds, string spam)
        {
            m_EXEname = ExeName;
            int result;
            m_ServerRunningOnStart = false;
            // The "MWPapp" check runs first, so in this case m_ServerRunningOnStart stays false
            // and the handshake still runs.
            if (ProcessRunning("MWPapp"))
            {
                result = 2;
            }
            else if (ProcessRunning(m_EXEname))
            {
                // An already running ExeName is marked and returned at once, with no handshake and
                // no SetServerReady.
                m_ServerRunningOnStart = true;
                return 2;
            }
            else
            {
                result = 1;
                // The bool from StartProcess is not checked. Whether the server came up is judged
                // only by the handshake below.
                StartProcess(ExePath, ExeName, DataPath, HideWindow, CmndPort, CmndPort2, EventPort, ShellPort);
            }
            if (DoHandshake(StartToutSeconds, spam) < 0)
            {
                result = -1;
            }
            return result;
        }

        private bool StartProcess(string ExePath, string ExeName, string DataPath, bool HideWindow, int CmndPort, int CmndPort2, int EventPort, int ShellPort)
        {
            // Spaces in both paths become '#', so each path stays a single space-separated
            // argument. The four port numbers follow in a fixed order.
            string args = ExePath.Replace(' ', '#') + " " + DataPath.Replace(' ', '#');
            args = args + " " + CmndPort.ToString() + " " + CmndPort2.ToString() + " " + EventPort.ToString() + " " + ShellPort.ToString();
            ExePath = ExePath.Replace('#', ' ');
            // The executable path is ExePath followed directly by ExeName, so ExePath must already
            // end with a directory separator.
            ProcessStartInfo startInfo = new ProcessStartInfo(ExePath + ExeName, args);
            startInfo.ErrorDialog = true;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardError = false;
            startInfo.RedirectStandardInput = false;
            startInfo.RedirectStandardOutput = false;
            startInfo.CreateNoWindow = HideWindow;
            Process process = new Process();
            process.StartInfo = startInfo;
            API_Logger("StartProcess", eLogLevel.info, "START PROCESS " + ExeName);
            bool started = process.Start();
            API_Logger("StartProcess", eLogLevel.info, "PROCESS STARTED " + ExeName);
            return started;
        }

        public int DoHandshake(int StartToutSeconds, string spam)
        {
            // There are ten polls per second of timeout. For example, 20 gives 200 polls with a
            // 100 ms sleep between them, plus the time each poll itself takes. A value of 0 or
            // less runs no poll and leads straight to the failure branch.
            int tries = StartToutSeconds * 10;
            string response = "";
            // tries is decremented before the test, so exactly StartToutSeconds*10 polls can run.
            while (response == "" && (tries = tries - 1) >= 0)
            {
                response = PollReady(spam);
                if (response != "")
                {
                    break;
                }
                Thread.Sleep(100);
            }
            // An empty response means every poll failed. The caller gets -1, an exception event is
            // raised and m_LastError is set.
            if (response == "")
            {
                API_Logger("LaunchServer", eLogLevel.error, "MWPapp failed to respond to POLLREADY command request for 20 seconds ");
                MWPevents.SendMWPexception("LaunchServer", "", "MWPapp failed to respond to POLLREADY command request for 20 seconds ", "");
                m_LastError = "MWPapp failed to respond to version command request for 20 seconds ";
                return -1;
            }
            // This is reached only after a non-empty version string, which is also what marks the
            // server ready.
            SetServerReady();
            return 1;
        }

        internal void SetServerReady()
        {
            TimeSpan elapsed = TimeSinceStartup();
            API_Logger("MWP_API::" + GetType().ToString(), eLogLevel.info, "SERVER APP POLLREADY SIGNAL RECEIVED " + elapsed.Minutes.ToString() + " Minutes " + elapsed.Seconds.ToString() + "." + elapsed.Milliseconds.ToString() + " Seconds AFTER StartApi() WAS CALLED");
            // This sets the process-wide ready flag before the OnServerReady event fires, so
            // handlers already see the flag set.
            MWPapi.IntenalServerReady = true;
            MWPevents.TriggerOnServerReady(elapsed);
        }

        public string PollReady(string spam)
        {
            XmlDocument doc = new XmlDocument();
            TimeSpan elapsed = TimeSinceStartup();
            try
            {
                string version = "version_api_" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                API_Logger("MWP_API::" + GetType().ToString(), eLogLevel.info, "SEND POLLREADY REQUEST AT " + elapsed.Minutes.ToString() + " Minutes " + elapsed.Seconds.ToString() + "." + elapsed.Milliseconds.ToString() + " Seconds");
                // A spam shorter than 32 characters throws here. The catch below turns that into
                // "", the same as a failed poll.
                string expectedHash = spam.Substring(0, 32);
                string cmnd = "MWPCMND POLLREADY " + spam;
                string reply = m_CmndSock.SendCmnd(cmnd, 500);
                doc.LoadXml(reply);
                // An EXCEPTION root counts as not ready yet, so DoHandshake keeps polling.
                if (doc.SelectSingleNode("EXCEPTION") != null)
                {
                    return "";
                }
                version = version + "_app_" + doc.SelectSingleNode("RESPONSE/APPVER").InnerText;
                version = version + "_db_" + doc.SelectSingleNode("RESPONSE/DBVER").InnerText;
                string serverKey = doc.SelectSingleNode("RESPONSE/SKEY").InnerText;
                string serverHash = doc.SelectSingleNode("RESPONSE/SHASH").InnerText;
                // A mismatch between SHASH and the first 32 characters of spam is only logged, and
                // the version is returned either way.
                if (!serverHash.EndsWith("0c101966") && expectedHash != serverHash)
                {
                    API_Logger("MWP_API::" + GetType().ToString(), eLogLevel.info, "INVALID UNLOCK CODE " + elapsed.Minutes.ToString() + " Minutes " + elapsed.Seconds.ToString() + "." + elapsed.Milliseconds.ToString() + " Seconds");
                }
                return version;
            }
            catch (Exception)
            {
                // Any failure, whether socket, XML parse or missing node, returns "", which
                // DoHandshake treats as retry.
                API_Logger("MWP_API::" + GetType().ToString(), eLogLevel.info, "POLLREADY FAILED AT " + elapsed.Minutes.ToString() + " Minutes " + elapsed.Seconds.ToString() + "." + elapsed.Milliseconds.ToString() + " Seconds");
                return "";
            }
        }

        public void MWPquit(int Timeout_Secs)
        {
            API_Logger("MWPapi.MWPquit()", eLogLevel.info, "MWPquit Method Called");
            string exeName = m_EXEname;
            // The event socket is shut down and released first, so no events arrive while the
            // server quits.
            if (m_EventSock != null)
            {
                m_EventSock.Shutdown();
            }
            m_EventSock = null;
            // A negative timeout skips the polite QUIT and kills the process at once.
            if (Timeout_Secs < 0)
            {
                MWPkillProcess();
                return;
            }
            // QUIT is sent at most once, and only if a process matching ExeName or "MWPapp" is
            // found.
            foreach (Process process in Process.GetProcesses())
            {
                if (NameStartsWith(process, exeName) || NameStartsWith(process, "MWPapp"))
                {
                    m_CmndSock.SendCmnd("MWPCMND QUIT ");
                    break;
                }
            }
            int secondsLeft = Timeout_Secs;
            API_Logger("MWPapi.MWPquit()", eLogLevel.info, "Waiting for server app to terminate ");
            // The pre-decrement gives Timeout_Secs-1 checks about one second apart. For example, 5
            // gives checks at secondsLeft 4, 3, 2 and 1. A value of 0 or 1 gives none and is
            // logged as a timeout.
            while ((secondsLeft = secondsLeft - 1) > 0)
            {
                bool running = false;
                foreach (Process process in Process.GetProcesses())
                {
                    if (NameStartsWith(process, exeName))
                    {
                        running = true;
                    }
                }
                if (!running)
                {
                    API_Logger("MWPapi.MWPquit()", eLogLevel.info, "Server app to terminated " + secondsLeft.ToString() + " with seconds to go");
                    break;
                }
                Thread.Sleep(1000);
            }
            // This is reached with secondsLeft at 0 only when the loop ran out without seeing the
            // process exit.
            if (secondsLeft <= 0)
            {
                API_Logger("MWPapi.MWPquit()", eLogLevel.error, "Timeout waiting for server app to terminate ");
            }
            // The kill runs in both cases. After a clean exit it finds no match and does nothing.
            MWPkillProcess();
        }

        internal void MWPkillProcess()
        {
            string exeName = m_EXEname;
            try
            {
                foreach (Process process in Process.GetProcesses())
                {
                    // Only the first process matching ExeName is killed, and "MWPapp" is not
                    // searched. Errors such as access denied or the process having already exited
                    // are logged rather than thrown.
                    if (NameStartsWith(process, exeName))
                    {
                        API_Logger("MWPkillProcess()", eLogLevel.info, "Process.Kill() Called For " + process.ProcessName);
                        process.Kill();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                API_Logger("MWPkillProcess()", eLogLevel.info, "Process.Kill()  exception " + ex.Message);
            }
        }

        public void PersistSettings()
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                // One XmlDocument is reused, and each LoadXml replaces its previous content. The
                // files are applied in this fixed order, and any missing file is simply skipped.
                if (FileExists("BayesianKnobs.Xml"))
                {
                    doc.LoadXml(FromFile("BayesianKnobs.Xml"));
                    m_api.SetBayesianKnobsXml(doc);
                }
                if (FileExists("BlockedEncodingKnobs.Xml"))
                {
                    doc.LoadXml(FromFile("BlockedEncodingKnobs.Xml"));
                    m_api.SetBlockedEncodingKnobsXml(doc);
                }
                if (FileExists("FirstAlertKnobs.Xml"))
                {
                    doc.LoadXml(FromFile("FirstAlertKnobs.Xml"));
                    m_api.SetFirstAlertKnobsXml(doc);
                }
                if (FileExists("RBLknobs.Xml"))
                {
                    doc.LoadXml(FromFile("RBLknobs.Xml"));
                    m_api.SetRBLknobsXml(doc);
                }
                if (FileExists("ThreadingKnobs.Xml"))
                {
                    doc.LoadXml(FromFile("ThreadingKnobs.Xml"));
                    m_api.SetThreadingKnobsXml(doc);
                }
                if (FileExists("Setting.Xml"))
                {
                    doc.LoadXml(FromFile("Setting.Xml"));
                    m_api.SetSettingXml(doc);
                }
                // The text file's contents are sent as a raw command, with 30000 as the timeout
                // argument.
                if (FileExists("AutoLogAccount.txt"))
                {
                    string autoLog = FromFile("AutoLogAccount.txt");
                    m_CmndSock.SendCmnd(autoLog, 30000);
                }
                if (FileExists("ManualLogAccount.txt"))
                {
                    string manualLog = FromFile("ManualLogAccount.txt");
                    m_CmndSock.SendCmnd(manualLog, 30000);
                }
            }
            catch (Exception ex)
            {
                // Because everything runs in one try, the first failure stops all the files after
                // it.
                API_Logger("MWPapi.PersistSettings()", eLogLevel.error, ex.Message);
            }
        }
    }
}
