namespace MWP_API
{
    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using System.Xml;

    /// <summary>
    /// The API's facade and start. StartApi builds the command socket, the event socket and the
    /// MWPapp, launches the back-end app and hand-shakes with it; the regex filter and settings
    /// calls go to the back end as commands. The front end builds its MWPevents subclass first
    /// (the event sink), and MWPlogs and RegExFilters on this object.
    /// </summary>
    public class MWPapi : ApiBase
    {
        private static volatile bool m_IntenalServerReady = false;
        private static volatile bool m_CachingActive = false;
        private static bool m_ExtraLogging = false;
        private static bool m_WatchDogState = false;
        private MWPeventSock m_EventSock = null;
        private Thread m_MonitorThread = null;
        private volatile bool m_MonitorStop = false;

        public MWPapi()
        {
            m_api = this;
        }

        /// <summary>True once the back end has answered POLLREADY; commands wait for it.</summary>
        public static bool IntenalServerReady
        {
            get { return m_IntenalServerReady; }
            set { m_IntenalServerReady = value; }
        }

        public static bool CachingActive
        {
            get { return m_CachingActive; }
            set { m_CachingActive = value; }
        }

        public static bool ExtraLogging
        {
            get { return m_ExtraLogging; }
            set { m_ExtraLogging = value; }
        }

        /// <summary>Flips the watchdog state on each tick from the back end and returns it.</summary>
        public static bool WatchDogToggle()
        {
            m_WatchDogState = !m_WatchDogState;
            return m_WatchDogState;
        }

        public MWPapp App
        {
            get { return app; }
        }

        public MWPcmndSock CmndSock
        {
            get { return m_CmndSock; }
        }

        /// <summary>
        /// Launches ExePath+ExeName (unless it runs already) on the given ports and hand-shakes.
        /// Returns MWPapp.LaunchServer's result: 1 started, 2 already running, -1 no hand-shake.
        /// </summary>
        public int StartApi(string ExePath, string ExeName, string DataPath, bool HideWindow, string ServerIP, int CmndPort, int CmndPort2, int EventPort, int HandShakePort, int StartToutSeconds)
        {
            m_ExePath = ExePath;
            m_ServerIP = ServerIP;
            m_CmndPort = CmndPort;
            m_CmndPort2 = CmndPort2;
            m_EventPort = EventPort;
            m_HandShakePort = HandShakePort;
            m_HideWindow = HideWindow;
            m_StartServer = true;
            InitApi(DataPath);
            m_CmndSock = new MWPcmndSock(this, ServerIP, CmndPort, CmndPort2);
            m_EventSock = new MWPeventSock(this, ServerIP, EventPort, HandShakePort, m_CmndSock);
            app = new MWPapp(this, m_CmndSock, m_EventSock);
            int result = app.LaunchServer(ExePath, ExeName, DataPath, HideWindow, CmndPort, CmndPort2, EventPort, HandShakePort, StartToutSeconds, CalcHash());
            m_StartedOnce = true;
            StartMonitor();
            return result;
        }

        /// <summary>Joins the back end through the in-process bridge and hand-shakes: 1 ready, -1 not.</summary>
        public int StartApi(MWPBridgeDLL BridgeDll, string DataPath, int StartToutSeconds)
        {
            m_StartServer = false;
            InitApi(DataPath);
            m_CmndSock = new MWPcmndSock(this, BridgeDll);
            m_EventSock = new MWPeventSock(this, BridgeDll, m_CmndSock);
            app = new MWPapp(this, m_CmndSock, m_EventSock);
            int result = app.DoHandshake(StartToutSeconds, CalcHash());
            StartMonitor();
            return result;
        }

        private void InitApi(string DataPath)
        {
            Startdatetime = DateTime.Now;
            ResetLastDateTime();
            IntenalServerReady = false;
            m_DataPath = DataPath;
            m_LogPath = DataPath;
            m_MonitorStop = false;
            CPUtest();
            API_Logger("MWPapi.StartApi()", eLogLevel.info, "StartApi() called, data path " + DataPath);
        }

        /// <summary>Quits the back end (MWPapp.MWPquit) and stops the API's own threads.</summary>
        public void StopApi(int Timeout_Secs)
        {
            m_MonitorStop = true;
            if (app != null)
            {
                app.MWPquit(Timeout_Secs);
            }
            IntenalServerReady = false;
            if (m_StartServer)
            {
                // The event thread sees its stop flag after its next datagram: an empty one wakes it.
                using (UdpClient wake = new UdpClient())
                {
                    wake.Send(new byte[] { 0 }, 1, "127.0.0.1", m_EventPort);
                }
                // It logs its exit; a line logged after Shutdown waits until the logger starts again.
                Thread.Sleep(250);
            }
            Shutdown();
            m_LogThread = null;
        }

        // Once a second while the back end is ready: raises OnWatchDogTimeout when no watchdog tick
        // came for WATCHDOG_TOUT_mS, persists the settings hourly and sends the CPU load every 10 s.
        private void StartMonitor()
        {
            m_MonitorThread = new Thread(new ThreadStart(MonitorThreadProc));
            m_MonitorThread.IsBackground = true;
            m_MonitorThread.Start();
        }

        private void MonitorThreadProc()
        {
            int cpuTicks = 0;
            while (!m_MonitorStop)
            {
                Thread.Sleep(1000);
                if (!IntenalServerReady || m_MonitorStop)
                {
                    continue;
                }
                try
                {
                    int quietMs = (int)(DateTime.Now - GetLastDateTime()).TotalMilliseconds;
                    if (quietMs > WATCHDOG_TOUT_mS)
                    {
                        API_Logger("MWPapi.Monitor", eLogLevel.error, "No watchdog tick for " + quietMs.ToString() + " mS");
                        ResetLastDateTime();
                        if (m_EventSink != null)
                        {
                            m_EventSink.OnWatchDogTimeout(m_EventSink, quietMs);
                        }
                    }
                    if (DateTime.UtcNow >= m_PersitsSet)
                    {
                        m_PersitsSet = DateTime.UtcNow.AddMinutes(RESTART_MINS);
                        app.PersistSettings();
                    }
                    if (cpuTicks-- <= 0)
                    {
                        cpuTicks = 9;
                        SendCPUload();
                    }
                }
                catch (Exception ex)
                {
                    API_Logger("MWPapi.Monitor", eLogLevel.error, ex.Message);
                }
            }
        }

        public string SendCommand(string Cmnd, int Tout_mS)
        {
            return m_CmndSock.SendCmnd(Cmnd, Tout_mS);
        }

        public void APIlog(string Source, eLogLevel LogLevel, string Message)
        {
            API_Logger(Source, LogLevel, Message);
        }

        //------------------------------------------------------------
        // regex filters: "REGEX <verb> [args] ", a filter in the form of RegExFilter.ToBase64String, a name (GET, DELETE) in base64 of its UTF-8
        //------------------------------------------------------------
        public string GetRegExList()
        {
            return SendCommand("REGEX LIST ", Settings.DefaultCommandSendTout_mS);
        }

        public string GetRegEx(string FilterName)
        {
            return SendCommand("REGEX GET " + ToBase64String(FilterName) + " ", Settings.DefaultCommandSendTout_mS);
        }

        public string AddRegEx(RegExFilter rx)
        {
            return SendCommand("REGEX ADD " + rx.ToBase64String().Trim() + " ", Settings.DefaultCommandSendTout_mS);
        }

        public string DeleteRegEx(string FilterName)
        {
            return SendCommand("REGEX DELETE " + ToBase64String(FilterName) + " ", Settings.DefaultCommandSendTout_mS);
        }

        public string ClearAllRegEx()
        {
            return SendCommand("REGEX CLEAR ", Settings.DefaultCommandSendTout_mS);
        }

        public string SyncAllRegEx(List<RegExFilter> Filters)
        {
            return SendCommand("REGEX SYNC " + FiltersB64(Filters), Settings.DefaultCommandSendTout_mS);
        }

        public string ClearFilterGroups()
        {
            return SendCommand("REGEX GROUPSCLEAR ", Settings.DefaultCommandSendTout_mS);
        }

        public string SyncFilterGroups(List<string> Groups)
        {
            return SendCommand("REGEX GROUPS " + GroupsB64(Groups), Settings.DefaultCommandSendTout_mS);
        }

        public string ClearTestFilterGroups()
        {
            return SendCommand("REGEX TESTGROUPSCLEAR ", Settings.DefaultCommandSendTout_mS);
        }

        public string ClearTestRegEx()
        {
            return SendCommand("REGEX TESTCLEAR ", Settings.DefaultCommandSendTout_mS);
        }

        public string SyncTestFilter(List<RegExFilter> Filters)
        {
            return SendCommand("REGEX TESTSYNC " + FiltersB64(Filters), Settings.DefaultCommandSendTout_mS);
        }

        public string SyncTestFilterGroups(List<string> Groups)
        {
            return SendCommand("REGEX TESTGROUPS " + GroupsB64(Groups), Settings.DefaultCommandSendTout_mS);
        }

        private static string FiltersB64(List<RegExFilter> Filters)
        {
            string args = "";
            foreach (RegExFilter rx in Filters)
            {
                args += rx.ToBase64String().Trim() + " ";
            }
            return args;
        }

        private string GroupsB64(List<string> Groups)
        {
            string args = "";
            foreach (string group in Groups)
            {
                args += ToBase64String(group) + " ";
            }
            return args;
        }

        //------------------------------------------------------------
        // settings: "SETTINGS SET <name> <base64 UTF-8 xml> "
        //------------------------------------------------------------
        public string SetBayesianKnobsXml(XmlDocument doc)
        {
            return SetXml("BayesianKnobs", doc);
        }

        public string SetBlockedEncodingKnobsXml(XmlDocument doc)
        {
            return SetXml("BlockedEncodingKnobs", doc);
        }

        public string SetFirstAlertKnobsXml(XmlDocument doc)
        {
            return SetXml("FirstAlertKnobs", doc);
        }

        public string SetRBLknobsXml(XmlDocument doc)
        {
            return SetXml("RBLknobs", doc);
        }

        public string SetThreadingKnobsXml(XmlDocument doc)
        {
            return SetXml("ThreadingKnobs", doc);
        }

        public string SetSettingXml(XmlDocument doc)
        {
            return SetXml("Setting", doc);
        }

        private string SetXml(string Name, XmlDocument doc)
        {
            return SendCommand("SETTINGS SET " + Name + " " + ToBase64String(doc.OuterXml) + " ", Settings.DefaultCommandSendTout_mS);
        }
    }
}
