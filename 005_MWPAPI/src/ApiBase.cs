/*
 * Provides a shared base for API classes: it serializes logging, performance counters, data files
 * and a watchdog timestamp behind separate mutexes. API_Logger builds a dated log file name and
 * queues a LogItem. A lazily started background thread then drains the queue and appends each line
 * to disk, writing a machine-info header first when the file is new. CPUtest must run before
 * AvailableRAM and CurrentCpuUsage can report anything but -1. Further helpers cover Base64 and
 * MD5 strings, a tick-derived hash, and directory access rules.
 */
namespace MWP_API
{
    using System;

    public class ApiBase
    {
        /// <summary>
        /// Sixty seconds, in milliseconds.
        /// </summary>
        public const int WATCHDOG_TOUT_mS = 60000;
        protected string m_ExePath = "";
        protected const double RESTART_MINS = 60.0;
        protected string m_ServerIP;
        protected int m_CmndPort;
        protected int m_CmndPort2;
        protected int m_EventPort;
        protected int m_HandShakePort;
        protected bool m_HideWindow;
        protected bool m_StartServer;
        protected int m_RestartState;
        protected MWPapp app;
        protected bool m_StartedOnce;
        protected System.DateTime m_GoIdleDT = default(System.DateTime);
        /// <summary>
        /// These static fields are shared by every instance and subclass in the process.
        /// </summary>
        protected static MWPapi m_api = null;
        protected static MWPcmndSock m_CmndSock = null;
        /// <summary>
        /// Both counters are created by CPUtest and read under m_PerfMutex; null means creation
        /// failed or has not happened yet.
        /// </summary>
        protected static System.Diagnostics.PerformanceCounter cpuCounter;
        protected static System.Diagnostics.PerformanceCounter ramCounter;
        protected static string m_DataPath = "";
        protected static string m_LogPath = "";
        public static bool m_ServerRunningOnStart = false;
        public static string m_EXEname = "MailWasherProApp.exe";
        protected static MWPevents m_EventSink = null;
        protected static string m_LastError = "";
        protected static string m_VersionInfo = "";
        protected static System.DateTime Startdatetime = new System.DateTime(2001, 1, 1);
        private static System.DateTime Lastdatetime = new System.DateTime(2001, 1, 1);
        /// <summary>
        /// Guards Lastdatetime only.
        /// </summary>
        protected static System.Threading.Mutex m_WatchDogMutex = new System.Threading.Mutex();
        /// <summary>
        /// Serializes log file naming and directory creation with the DataPath file helpers. A
        /// Mutex is reentrant for its owning thread, so helpers holding it can still call
        /// API_Logger.
        /// </summary>
        protected static System.Threading.Mutex m_LogMutex = new System.Threading.Mutex();
        protected static System.DateTime m_PersitsSet = default(System.DateTime);
        /// <summary>
        /// Guards the two counters and m_CpuTarget.
        /// </summary>
        private static System.Threading.Mutex m_PerfMutex = new System.Threading.Mutex();
        protected static float m_CpuTarget = 100f;
        protected static System.Threading.Thread m_LogThread = null;
        /// <summary>
        /// Guards m_LogQue, the only state shared between callers and the logger thread.
        /// </summary>
        protected static System.Threading.Mutex m_LogThreadMutex = new System.Threading.Mutex();
        /// <summary>
        /// Volatile so the logger thread's loop sees the flag that Shutdown sets.
        /// </summary>
        private static volatile bool m_LoggerThreadStop = false;
        /// <summary>
        /// Used as a FIFO: items are added at the end and removed from index 0, so lines are
        /// written in the order they were queued.
        /// </summary>
        private static System.Collections.Generic.List<MWP_API.ApiBase.LogItem> m_LogQue = new System.Collections.Generic.List<MWP_API.ApiBase.LogItem>();
        /// <summary>
        /// Names of the 32 ASCII control characters, indexed by code 0 to 31, for DisplayString.
        /// </summary>
        private static readonly string[] LowNames = new string[] {
            "NUL", "SOH", "STX", "ETX", "EOT", "ENQ", "ACK", "BEL",
            "BS", "HT", "LF", "VT", "FF", "CR", "SO", "SI",
            "DLE", "DC1", "DC2", "DC3", "DC4", "NAK", "SYN", "ETB",
            "CAN", "EM", "SUB", "ESC", "FS", "GS", "RS", "US"
        };

        public ApiBase()
        {
        }

        public static float AvailableRAM()
        {
            m_PerfMutex.WaitOne();
            // -1 signals that no RAM counter is available.
            float ram = ramCounter == null ? -1f : ramCounter.NextValue();
            m_PerfMutex.ReleaseMutex();
            return ram;
        }

        /// <summary>
        /// Creates both counters under the lock; if either constructor throws, both are set to
        /// null, so the readers report -1 rather than half-set state.
        /// </summary>
        public void CPUtest()
        {
            m_PerfMutex.WaitOne();
            try
            {
                cpuCounter = new System.Diagnostics.PerformanceCounter();
                cpuCounter.CategoryName = "Processor";
                cpuCounter.CounterName = "% Processor Time";
                cpuCounter.InstanceName = "_Total";
                ramCounter = new System.Diagnostics.PerformanceCounter("Memory", "Available MBytes");
            }
            catch
            {
                ramCounter = null;
                cpuCounter = null;
            }
            m_PerfMutex.ReleaseMutex();
        }

        public static float CurrentCpuUsage()
        {
            m_PerfMutex.WaitOne();
            // On a rate counter such as processor time, the first NextValue after creation returns
            // 0, so a meaningful value needs an earlier sample.
            float cpu = cpuCounter == null ? -1f : cpuCounter.NextValue();
            m_PerfMutex.ReleaseMutex();
            return cpu;
        }

        /// <summary>
        /// Builds one line per character for inspecting hidden characters. For "A\n" it gives
        /// "String length: 2", then "A U+0041", then "&lt;LF&gt; U+000a". Codes below 32 are named
        /// from LowNames, above 127 are flagged, and 127 itself falls into the plain branch.
        /// </summary>
        public static string DisplayString(string text)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append(string.Format("String length: {0}\r\n", text.Length));
            foreach (char c in text)
            {
                if (c < ' ')
                {
                    sb.Append(string.Format("<{0}> U+{1:x4}\r\n", LowNames[(int)c], (int)c));
                }
                else if (c > 127)
                {
                    sb.Append(string.Format("(Possibly non-printable) U+{0:x4}\r\n", (int)c));
                }
                else
                {
                    sb.Append(string.Format("{0} U+{1:x4}\r\n", c, (int)c));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the whole file at DataPath plus FileName, joined with no separator, so DataPath
        /// must carry its own trailing separator. Any failure is logged and gives "".
        /// </summary>
        public static string FromFile(System.String FileName)
        {
            try
            {
                try
                {
                    m_LogMutex.WaitOne();
                    string path = string.Format("{0}{1}", DataPath, FileName);
                    // The false argument turns off byte-order-mark detection for the reader.
                    System.IO.StreamReader reader = new System.IO.StreamReader(path, false);
                    string data = reader.ReadToEnd();
                    reader.Close();
                    return data;
                }
                catch (Exception ex)
                {
                    API_Logger("ApiBase.FromFile", eLogLevel.error, ex.Message);
                }
            }
            finally
            {
                m_LogMutex.ReleaseMutex();
            }
            return "";
        }

        public static float TargetCpuUsage()
        {
            m_PerfMutex.WaitOne();
            float target = m_CpuTarget;
            m_PerfMutex.ReleaseMutex();
            return target;
        }

        /// <summary>
        /// The stored target is only read back through TargetCpuUsage; nothing in this class acts
        /// on it.
        /// </summary>
        public static void SetTargetCpuUsage(float f)
        {
            m_PerfMutex.WaitOne();
            m_CpuTarget = f;
            m_PerfMutex.ReleaseMutex();
        }

        /// <summary>
        /// Overwrites the file at DataPath plus FileName with fdata; failures are logged and not
        /// rethrown.
        /// </summary>
        public static void ToFile(System.String FileName, System.String fdata)
        {
            try
            {
                try
                {
                    m_LogMutex.WaitOne();
                    string path = string.Format("{0}{1}", DataPath, FileName);
                    System.IO.StreamWriter writer = new System.IO.StreamWriter(path, false);
                    writer.Write(fdata);
                    writer.Close();
                }
                catch (Exception ex)
                {
                    API_Logger("ApiBase.ToFile", eLogLevel.error, ex.Message);
                }
            }
            finally
            {
                m_LogMutex.ReleaseMutex();
            }
        }

        public static string DataPath {
            get {
                return m_DataPath;
            }
        }

        public static string LogPath {
            get {
                return m_LogPath;
            }
        }

        public string LastError {
            get {
                return m_LastError;
            }
        }

        /// <summary>
        /// Reads and stamps go through m_WatchDogMutex so a reader never sees a half-written value.
        /// </summary>
        protected static System.DateTime GetLastDateTime()
        {
            m_WatchDogMutex.WaitOne();
            System.DateTime dt = Lastdatetime;
            m_WatchDogMutex.ReleaseMutex();
            return dt;
        }

        protected static void ResetLastDateTime()
        {
            m_WatchDogMutex.WaitOne();
            Lastdatetime = System.DateTime.Now;
            m_WatchDogMutex.ReleaseMutex();
        }

        public static void API_Logger(string Source, MWP_API.eLogLevel LogLevel, string Message)
        {
            API_Logger(Source, LogLevel, Message, "");
        }

        /// <summary>
        /// Does no file writing itself: it starts the logger thread on first use, ensures the day's
        /// folder exists, picks the file name and queues the line. Every exception is swallowed, so
        /// logging never throws to the caller.
        /// </summary>
        public static void API_Logger(string Source, MWP_API.eLogLevel LogLevel, string Message, string Fname)
        {
            try
            {
                try
                {
                    m_LogMutex.WaitOne();
                    if (m_LogThread == null)
                    {
                        m_LoggerThreadStop = false;
                        // A new Thread is a foreground thread by default, so the process stays
                        // alive until the stop flag ends this loop.
                        m_LogThread = new System.Threading.Thread(new System.Threading.ThreadStart(LoggerThreadProc));
                        m_LogThread.Priority = System.Threading.ThreadPriority.BelowNormal;
                        m_LogThread.Start();
                    }
                    System.DateTime now = System.DateTime.Now;
                    // Folder name is LogPath plus "logs_" and the zero-padded month, day and
                    // four-digit year; month 3, day 7 gives logs_03-07- followed by the year. Each
                    // day gets a new folder.
                    string dir = string.Format("{0}logs_{1}-{2}-{3}", LogPath, now.Month.ToString("00"), now.Day.ToString("00"), now.Year.ToString("0000"));
                    if (!System.IO.Directory.Exists(dir))
                    {
                        System.IO.Directory.CreateDirectory(dir);
                    }
                    string fname = string.Format("{0}\\MWPapi.log", dir);
                    // An empty Fname selects the shared MWPapi.log; otherwise the name gets ".log"
                    // appended in the same folder.
                    if (Fname != "")
                    {
                        fname = string.Format("{0}\\{1}.log", dir, Fname);
                    }
                    LogLine(fname, now, Source, Message);
                }
                catch
                {
                }
            }
            finally
            {
                m_LogMutex.ReleaseMutex();
            }
        }

        private static void LogLine(string fname, System.DateTime dt, string Source, string Msg)
        {
            LogLine(fname, dt, Source, Msg, false);
        }

        private static void LogLineDirect(string fname, System.DateTime dt, string Source, string Msg)
        {
            LogLine(fname, dt, Source, Msg, true);
        }

        /// <summary>
        /// The queued path is used by callers; the direct path is used only by the logger thread,
        /// so one thread does all appending. A direct line reads date, tab, time to milliseconds,
        /// tab, Source left-aligned in 24 columns, tab, message, CRLF.
        /// </summary>
        private static void LogLine(string fname, System.DateTime dt, string Source, string Msg, bool Direct)
        {
            if (!Direct)
            {
                PushLogItem(new LogItem(fname, dt, Source, Msg));
                return;
            }
            // The true argument appends; the file is created if absent.
            System.IO.StreamWriter writer = new System.IO.StreamWriter(fname, true);
            string line = string.Format("{0}-{1}-{2} \t", dt.Month.ToString("00"), dt.Day.ToString("00"), dt.Year.ToString("0000"));
            line += string.Format("{0}:{1}:{2}.{3}\t{4,-24}\t{5}\r\n", dt.Hour.ToString("00"), dt.Minute.ToString("00"), dt.Second.ToString("00"), dt.Millisecond.ToString("000"), Source, Msg);
            writer.Write(line);
            writer.Close();
        }

        private static void PushLogItem(MWP_API.ApiBase.LogItem li)
        {
            m_LogThreadMutex.WaitOne();
            try
            {
                try
                {
                    m_LogQue.Add(li);
                }
                catch
                {
                }
            }
            finally
            {
                m_LogThreadMutex.ReleaseMutex();
            }
        }

        private static MWP_API.ApiBase.LogItem PopLogItem()
        {
            m_LogThreadMutex.WaitOne();
            // Stays null when the queue is empty, which tells the logger thread to sleep.
            LogItem item = null;
            try
            {
                try
                {
                    if (m_LogQue.Count > 0)
                    {
                        item = m_LogQue[0];
                        m_LogQue.RemoveAt(0);
                    }
                }
                catch
                {
                }
            }
            finally
            {
                m_LogThreadMutex.ReleaseMutex();
            }
            return item;
        }

        private static int LogItemQueSize()
        {
            m_LogThreadMutex.WaitOne();
            int size = 0;
            try
            {
                try
                {
                    size = m_LogQue.Count;
                }
                catch
                {
                }
            }
            finally
            {
                m_LogThreadMutex.ReleaseMutex();
            }
            return size;
        }

        /// <summary>
        /// Polls the queue, sleeping 1 ms whenever it is empty. After the stop flag is set, items
        /// still queued are not written.
        /// </summary>
        private static void LoggerThreadProc()
        {
            try
            {
                while (!m_LoggerThreadStop)
                {
                    LogItem item = PopLogItem();
                    if (item != null)
                    {
                        try
                        {
                            string fname = item.m_fname;
                            // The header block goes only into a file that does not yet exist, so
                            // each new log file starts with the machine, user, OS, CPU count, free
                            // RAM and current CPU figures.
                            if (!System.IO.File.Exists(fname))
                            {
                                string machineName = Environment.MachineName;
                                string userName = Environment.UserName;
                                string osVersion = Environment.OSVersion.ToString();
                                int cpuCount = Environment.ProcessorCount;
                                // These return -1 if CPUtest has not created the counters.
                                float ram = AvailableRAM();
                                float cpu = CurrentCpuUsage();
                                LogLineDirect(fname, item.m_dt, "System", "==================================================");
                                LogLineDirect(fname, item.m_dt, "System", string.Format("MachineName: {0}", machineName));
                                LogLineDirect(fname, item.m_dt, "System", string.Format("UserName: {0}", userName));
                                LogLineDirect(fname, item.m_dt, "System", string.Format("OSVersion: {0}", osVersion));
                                LogLineDirect(fname, item.m_dt, "System", string.Format("CPUcount: {0}", cpuCount));
                                LogLineDirect(fname, item.m_dt, "System", string.Format("AvailableRAM: {0}", ram));
                                LogLineDirect(fname, item.m_dt, "System", string.Format("CpuUsage: {0}", cpu));
                                LogLineDirect(fname, item.m_dt, "System", "==================================================");
                            }
                            LogLineDirect(item.m_fname, item.m_dt, item.m_Source, item.m_Msg);
                        }
                        catch
                        {
                            // A line that cannot be written is dropped; the logger goes on with the next.
                        }
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(1);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Asks the logger thread to stop, then waits one second so it can finish the item in hand.
        /// </summary>
        protected void Shutdown()
        {
            try
            {
                m_LoggerThreadStop = true;
                System.Threading.Thread.Sleep(1000);
            }
            catch (Exception ex)
            {
                MWPevents.SendMWPexception(ex.Source, ex.StackTrace, ex.Message, "");
            }
        }

        /// <summary>
        /// Checks DataPath plus FileName under m_LogMutex; any exception is logged and gives false.
        /// </summary>
        public static bool FileExists(System.String FileName)
        {
            try
            {
                try
                {
                    m_LogMutex.WaitOne();
                    string path = string.Format("{0}{1}", DataPath, FileName);
                    return System.IO.File.Exists(path);
                }
                catch (Exception ex)
                {
                    API_Logger("ApiBase.FileExists", eLogLevel.error, ex.Message);
                }
            }
            finally
            {
                m_LogMutex.ReleaseMutex();
            }
            return false;
        }

        public System.TimeSpan TimeSinceStartup()
        {
            // Measured from Startdatetime in local time ticks.
            return new System.TimeSpan(System.DateTime.Now.Ticks - Startdatetime.Ticks);
        }

        /// <summary>
        /// The load is truncated toward zero, so 37.8 sends "MWPCMND CURRENTCPU 37 " with a
        /// trailing space; with no counter it sends -1.
        /// </summary>
        protected void SendCPUload()
        {
            float cpu = CurrentCpuUsage();
            string cmnd = "MWPCMND CURRENTCPU ";
            cmnd = cmnd + ((int)cpu).ToString() + " ";
            m_CmndSock.SendCmnd(cmnd);
        }

        /// <summary>
        /// Encodes the text as UTF-8 before Base64, so FromBase64String reverses it exactly.
        /// </summary>
        protected string ToBase64String(string clear)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(clear);
            return Convert.ToBase64String(bytes);
        }

        protected string FromBase64String(string sb64)
        {
            // Throws FormatException if the input is not valid Base64.
            byte[] bytes = Convert.FromBase64String(sb64);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Reads the directory's ACL, adds one rule for Account, and writes the whole ACL back;
        /// despite its name, FileName must be a directory path.
        /// </summary>
        protected static void AddDirectorySecurity(System.String FileName, System.String Account, System.Security.AccessControl.FileSystemRights Rights, System.Security.AccessControl.AccessControlType ControlType)
        {
            System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(FileName);
            System.Security.AccessControl.DirectorySecurity security = dirInfo.GetAccessControl();
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Account, Rights, ControlType));
            dirInfo.SetAccessControl(security);
        }

        /// <summary>
        /// Removes a rule matching the same account, rights and type, then writes the ACL back.
        /// </summary>
        protected static void RemoveDirectorySecurity(System.String FileName, System.String Account, System.Security.AccessControl.FileSystemRights Rights, System.Security.AccessControl.AccessControlType ControlType)
        {
            System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(FileName);
            System.Security.AccessControl.DirectorySecurity security = dirInfo.GetAccessControl();
            security.RemoveAccessRule(new System.Security.AccessControl.FileSystemAccessRule(Account, Rights, ControlType));
            dirInfo.SetAccessControl(security);
        }

        /// <summary>
        /// Returns 32 lowercase hex characters. Text is encoded as ASCII, so characters above 127
        /// become '?' before hashing.
        /// </summary>
        public static string MD5(string clear)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
            byte[] hash = md5.ComputeHash(System.Text.Encoding.ASCII.GetBytes(clear));
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (byte b in hash)
            {
                sb.Append(b.ToString("x2").ToLower());
            }
            return sb.ToString();
        }

        /// <summary>
        /// TickCount in hex, with no padding: 255 gives "ff", and 32 hex-digest characters are then
        /// added per tick character, 64 in all. Each added character is a digest character XORed
        /// with the tick character, with its low bit forced to 1. The result is a 32-character
        /// digest followed by the tick, so the tick can be read back after the first 32 characters.
        /// </summary>
        protected string CalcHash()
        {
            string tick = Environment.TickCount.ToString("x");
            string mixed = "spam";
            string tickHash = MD5(tick);
            for (int k = 0; k < tick.Length; k++)
            {
                for (int l = 0; l < 32; l++)
                {
                    mixed += (char)((tickHash[l] ^ tick[k]) | 1);
                }
            }
            return MD5(mixed) + tick;
        }

        /// <summary>
        /// One queued log line: target file, time stamp, source and message, as captured at the
        /// call so a later write keeps the original time.
        /// </summary>
        internal class LogItem
        {
            public string m_fname = "";
            public System.DateTime m_dt = System.DateTime.Now;
            public string m_Source = "";
            public string m_Msg = "";

            public LogItem(string fname, System.DateTime dt, string Source, string Msg)
            {
                m_fname = fname;
                m_dt = dt;
                m_Source = Source;
                m_Msg = Msg;
            }
        }
    }
}
