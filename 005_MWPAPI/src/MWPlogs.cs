/*
 * Manages the client side of log handling through a marker file and space-separated LOGS commands.
 * The marker file records the start date of a run, and finding it at the next start means the
 * previous run did not end through Shutdown or ResetCrashFlag. Commands for pruning, account
 * setup, preview and sending go through the MWPapi held in a static field. The constructor must
 * run first, because it sets that MWPapi and the marker path used by the static Shutdown and
 * ResetCrashFlag, and it checks for the marker before creating it. Account setup records whether
 * the server acknowledged, and the preview methods refuse to run until it has. A per-instance list
 * of log dates chooses which days a preview covers, and file and command work is serialized by
 * ApiBase.m_LogMutex, which a thread already holding it may take again.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;

namespace MWP_API
{
    /// <summary>
    /// Snapshot of one log folder: its creation time and the count of files directly inside it are
    /// read once in the constructor, so later changes to the folder are not reflected.
    /// </summary>
    public class MWPlogFolders
    {
        private int m_FileCount;
        private DateTime m_FolderDate;
        private DirectoryInfo m_FolderInfo;

        public MWPlogFolders(DirectoryInfo FolderInfo)
        {
            m_FolderInfo = FolderInfo;
            m_FolderDate = FolderInfo.CreationTime;
            // GetFiles without a search option counts only top-level files, not files in
            // subfolders.
            m_FileCount = FolderInfo.GetFiles().Length;
        }

        public int FileCount
        {
            get { return m_FileCount; }
        }

        public DateTime FolderDate
        {
            get { return m_FolderDate; }
        }

        public DirectoryInfo FolderInfo
        {
            get { return m_FolderInfo; }
        }
    }

    public class MWPlogs : ApiBase
    {
        /// <summary>
        /// Static, so the most recently constructed MWPlogs decides which MWPapi the static
        /// Shutdown and ResetCrashFlag use for commands and logging.
        /// </summary>
        static private MWPapi m_mwapi = null;
        /// <summary>
        /// Per-instance list of the dates whose logs a preview includes; it is guarded by
        /// m_LogDateMutex rather than by the shared log mutex.
        /// </summary>
        private List<DateTime> m_LogDates = new List<DateTime>();
        private System.Threading.Mutex m_LogDateMutex = new System.Threading.Mutex();
        /// <summary>
        /// Set only by DetectCrashedFlag at construction; ResetCrashFlag and Shutdown delete the
        /// marker file but leave this flag as it was.
        /// </summary>
        static bool m_ItCrashed = false;
        /// <summary>
        /// These two flags hold the outcome of the last SetupAutoLogAccount or
        /// SetupManualLogAccount reply in this process. They start false and gate the preview
        /// methods through CheckAutoAccountSettings and CheckManualAccountSettings.
        /// </summary>
        static bool m_AutoLogAccountSet = false;
        static bool m_ManualLogAccountSet = false;
        /// <summary>
        /// Full path of the marker file, built in the constructor from ApiBase.m_DataPath; it is
        /// static so the static methods can reach it.
        /// </summary>
        static string m_ShutdownFile = "";

        public bool ItCrashed
        {
            get 
            {
                // Read under the shared log mutex, the same lock DetectCrashedFlag writes under.
                ApiBase.m_LogMutex.WaitOne();
                bool RetVal = MWPlogs.m_ItCrashed;
                ApiBase.m_LogMutex.ReleaseMutex();
                return RetVal;
            }
        }

        public MWPlogs(MWPapi mwapi)
        {
            m_mwapi = mwapi;
            m_ShutdownFile = ApiBase.m_DataPath + "mwpstart.dat";
            // Detection must come before SetStartDate, because SetStartDate creates the marker
            // when it is missing; in the reverse order the file would always be found and a crash
            // always reported.
            DetectCrashedFlag();
            SetStartDate();
        }

        ~MWPlogs()
        {
        }

        /// <summary>
        /// get count and date created for each folder
        /// </summary>
        /// <returns></returns>
        public List<MWPlogFolders> GetLogFileMetrics()
        {
            // Held for the whole scan, so the folders are not listed while other log operations on
            // this mutex are running.
            ApiBase.m_LogMutex.WaitOne();

            //if it does not exist, create it first.
            if (Directory.Exists(LogPath) == false)
            {
                // Creating the folder when it is absent means a fresh install yields an empty list
                // rather than an error from reading a missing directory.
                Directory.CreateDirectory(LogPath);
            }

            List<MWPlogFolders> RetVal = new List<MWPlogFolders>();
            DirectoryInfo dir = new DirectoryInfo(LogPath);
            // Only direct subfolders whose names start with "log" are included; other folders and
            // loose files in LogPath are ignored.
            DirectoryInfo[] LogDayFolders = dir.GetDirectories("log*");

            foreach (DirectoryInfo folder in LogDayFolders)
            {
                RetVal.Add(new MWPlogFolders(folder));
            }

            ApiBase.m_LogMutex.ReleaseMutex();

            return RetVal;
        }

        


        /// <summary>
        /// assumes the x.dat files are in order for sending
        /// </summary>
        public DateTime AddStoredCrashDate()
        {
            // Unlike AddLogDate, this appends without checking whether the same day is already
            // listed. The mutex is taken here and again inside GetStoredCrashDate; a thread that
            // owns a Mutex can acquire it again, and each WaitOne has a matching release.
            m_LogDateMutex.WaitOne();
            DateTime UsageDate = GetStoredCrashDate();
            m_LogDates.Add(UsageDate);
            m_LogDateMutex.ReleaseMutex();
            return UsageDate;
        }
        
        public DateTime GetStoredCrashDate()
        {
            m_LogDateMutex.WaitOne();
            // The marker file holds "MM-dd-yyyy". Swapping the first two fields gives "dd/MM/yyyy"
            // for the parse. For example, "03-07-2024" becomes "07/03/2024", which is 7 March. If
            // there is no marker file, GetCrashDate returns today's date.
            string [] Fields = GetCrashDate().Split(new Char[] {'-'});
            string FormattedDate = Fields[1] + "/" + Fields[0] + "/" + Fields[2];

            CultureInfo provider = CultureInfo.InvariantCulture;
            // A single "d" also accepts the two-digit day that the swap produces, so "07/03/2024"
            // parses; under InvariantCulture the date separator "/" is a literal slash.
            string format = "d/MM/yyyy";
            // If ParseExact throws, the empty catch leaves this at the current date and time.
            DateTime UsageDate = DateTime.Now;
            try
            {
                UsageDate = DateTime.ParseExact(FormattedDate, format, provider);
            }
            catch (Exception) { }
            m_LogDateMutex.ReleaseMutex();
            return UsageDate;
        }

        public void ClearLogDateList()
        {
            m_LogDateMutex.WaitOne();
            m_LogDates.Clear();
            m_LogDateMutex.ReleaseMutex();
        }

        public List<DateTime> GetLogDateList()
        {
            m_LogDateMutex.WaitOne();
            // This returns the live list, not a copy, so callers such as the preview methods see
            // dates added after the call.
            List<DateTime> RetVal = m_LogDates;
            m_LogDateMutex.ReleaseMutex();
            return RetVal;
        }

        public void AddLogDate(DateTime dt)
        {
            m_LogDateMutex.WaitOne();
            // Duplicates are judged by calendar day only: adding 10:00 and then 15:00 of the same
            // day keeps just the first entry, with its time.
            if (m_LogDates.Exists(delegate(System.DateTime d) { return d.Date == dt.Date; }) == false)
            {
                m_LogDates.Add(dt);
            }
            m_LogDateMutex.ReleaseMutex();
        }

        /// <summary>
        /// 0 won't do any pruning, 1 and above will prune the API Log
        /// </summary>
        public string PruneLogs(int DaysBeforeToday)
        {
            ApiBase.m_LogMutex.WaitOne();
            try
            {
                string cmd = "LOGS PRUNE ";
                // For example, 7 gives "LOGS PRUNE 7 ", sent with three times the default timeout,
                // which is 30000 ms.
                cmd = cmd + DaysBeforeToday.ToString() + " ";
                string result = m_mwapi.SendCommand(cmd, Settings.DefaultCommandSendTout_mS * 3);
                return result;
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
                // Failures come back as the exception message instead of being rethrown, so
                // callers must compare the result with the reply they expect.
                return e.Message;
            }
            finally
            {
                ApiBase.m_LogMutex.ReleaseMutex();
            }
        }

        public string SetupAutoLogAccount(
            string Server,
            Int32 Port,
            bool UseSSL,
            bool UseTLS,
            string User,
            string Pass,
            string ToEmailAddress,
            string ReplyEmailAddress)
        {
            // These checks throw before the mutex is taken, and only empty strings are rejected
            // here.
            if (Server == "")
            {
                throw new Exception("Empty Server");
            }

            if (User == "")
            {
                // An empty user or password becomes "X", so the space-separated command still
                // carries a token in that position.
                User = "X";
            }

            if (Pass == "")
            {
                Pass = "X";
            }

            if (ToEmailAddress == "")
            {
                throw new Exception("Empty ToEmailAddress name");   
            }

            if (ReplyEmailAddress == "")
            {
                throw new Exception("Empty ReplyEmailAddress name");       
            }

            ApiBase.m_LogMutex.WaitOne();

            try
            {
                string cmd = "LOGS AUTOACCOUNT ";

                cmd = cmd + Server + " ";
                cmd = cmd + Port.ToString() + " ";
                // Fields go in the order server, port, TLS flag, user, password, to-address,
                // reply-address, SSL flag; for example, port 587 with TLS only gives "LOGS
                // AUTOACCOUNT host 587 1 user pass to reply 0 ".
                if (UseTLS)
                {
                    cmd += "1 ";
                }
                else
                {
                    cmd += "0 ";
                }
                cmd = cmd + User + " ";
                cmd = cmd + Pass + " ";
                cmd = cmd + ToEmailAddress + " ";
                cmd = cmd + ReplyEmailAddress + " ";

                if (UseSSL)
                {
                    cmd += "1 ";
                }
                else
                {
                    cmd += "0 ";
                }
     
                string result = m_mwapi.SendCommand(cmd,Settings.DefaultCommandSendTout_mS);

                // Only the exact ACK reply marks the account as set. Any other reply clears the
                // flag, so a failed reconfiguration also blocks AutoLogPreview.
                if (result == "<RESPONSE>ACK</RESPONSE>")
                {
                    m_AutoLogAccountSet = true;
                }
                else
                {
                    m_AutoLogAccountSet = false;
                }

                return result;
            }
            catch(Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
                // An exception from sending leaves m_AutoLogAccountSet unchanged and comes back as
                // its message text.
                return e.Message;
            }
            finally
            {
                ApiBase.m_LogMutex.ReleaseMutex();
            }
      
        }

        /// <summary>
        /// mwp.exe calls this to see if itcrashed last time it ran
        /// </summary>
        private void DetectCrashedFlag()
        {
            ApiBase.m_LogMutex.WaitOne();

            //must reselt mwpstart.dat from mwp clean shutdown
            if (File.Exists(m_ShutdownFile) == true)
            {
                // SetStartDate writes the marker and Shutdown or ResetCrashFlag removes it, so
                // finding it at construction means the previous run ended without either of them.
                m_ItCrashed = true;
            }
            else
            {
                m_ItCrashed = false;
            }

            ApiBase.m_LogMutex.ReleaseMutex();
        }

        /// <summary>
        /// Uses the same validation, command layout and ACK handling as SetupAutoLogAccount, but
        /// sends LOGS MANUALACCOUNT and records the outcome in m_ManualLogAccountSet, which
        /// ManualLogPreview checks.
        /// </summary>
        public string SetupManualLogAccount(
            string Server,
            Int32 Port,
            bool UseSSL,
            bool UseTLS,
            string User,
            string Pass,
            string ToEmailAddress,
            string ReplyEmailAddress)
        {
            if (Server == "")
            {
                throw new Exception("Empty Server");
            }

            if (User == "")
            {
                User = "X";
            }

            if (Pass == "")
            {
                Pass = "X";
            }

            if (ToEmailAddress == "")
            {
                throw new Exception("Empty ToEmailAddress name");
            }

            if (ReplyEmailAddress == "")
            {
                throw new Exception("Empty ReplyEmailAddress name");
            }

            ApiBase.m_LogMutex.WaitOne();

            try
            {
                string cmd = "LOGS MANUALACCOUNT ";

                cmd = cmd + Server + " ";
                cmd = cmd + Port.ToString() + " ";
                if (UseTLS)
                {
                    cmd += "1 ";
                }
                else
                {
                    cmd += "0 ";
                }
                cmd = cmd + User + " ";
                cmd = cmd + Pass + " ";
                cmd = cmd + ToEmailAddress + " ";
                cmd = cmd + ReplyEmailAddress + " ";

                if (UseSSL)
                {
                    cmd += "1 ";
                }
                else
                {
                    cmd += "0 ";
                }

                string result = m_mwapi.SendCommand(cmd, Settings.DefaultCommandSendTout_mS);

                if (result == "<RESPONSE>ACK</RESPONSE>")
                {
                    m_ManualLogAccountSet = true;
                }
                else
                {
                    m_ManualLogAccountSet = false;
                }

                return result;
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
                return e.Message;
            }
            finally
            {
                ApiBase.m_LogMutex.ReleaseMutex();
            }

        }

        public string ManualLogPreview(
            int NumLines,
            string AdditionalText,
            string SupportID)
        {
            ApiBase.m_LogMutex.WaitOne();

            try
            {
                // Throws when no manual account has been acknowledged; the catch below turns that
                // into an empty result.
                CheckManualAccountSettings();

                List<DateTime> LogDates = GetLogDateList();

                //at least 1 log date for the prevewi
                if (LogDates.Count < 1)
                {
                    // LogDates is the same list object as m_LogDates, so after this call its Count
                    // is 1 and today's date goes into the command.
                    AddLogDate(DateTime.Now);
                }

                // The count comes first, then each date as MM-dd-yyyy; for example, two dates give
                // "2 03-07-2024 03-08-2024 ".
                string sDates = LogDates.Count.ToString() + " ";

                foreach (DateTime dt in LogDates)
                {
                    sDates = sDates + String.Format("{0}-{1}-{2}", dt.Month.ToString("00"), dt.Day.ToString("00"), dt.Year.ToString("0000")) + " "; 
                }

                if (SupportID.Length < 1)
                {
                    // An empty support ID is replaced with a fixed title before it is encoded.
                    SupportID = "Mailwasher Support Message";
                }

                string MachineName = System.Environment.MachineName;
                string UserName = System.Environment.UserName;
                string OSVersion = System.Environment.OSVersion.ToString();
                int CPUcount = System.Environment.ProcessorCount;
                float RAMavailable = ApiBase.AvailableRAM();
                // The caller's text is followed by a blank line and then the machine details, one
                // per line.
                string sExtra = AdditionalText + "\r\n\r\n";
                sExtra += String.Format("MachineName: {0}\r\n", MachineName);
                sExtra += String.Format("UserName: {0}\r\n", UserName);
                sExtra += String.Format("OSVersion: {0}\r\n", OSVersion);
                sExtra += String.Format("CPUcount: {0}\r\n", CPUcount);
                sExtra += String.Format("AvailableRAM: {0}\r\n", RAMavailable);

                //LOGS MANUALPREV <count_of_lines> <B64-UTF8-Title>  <count_of_dates>  "m-d-yyyy" "m-d-yyyy" "m-d-yyyy" <B64-Extra> <filename>

                string cmd = "LOGS MANUALPREV ";
                cmd = cmd + NumLines.ToString() + " ";
                cmd = cmd + ToBase64String(SupportID) + " ";
                cmd += sDates;
                // The extra block contains spaces and line breaks, so it is sent as the Base64 of
                // its UTF-8 bytes, which has neither and leaves the command's space-separated
                // fields intact.
                cmd = cmd + Convert.ToBase64String(Encoding.UTF8.GetBytes(sExtra)) + " ";
                // Spaces in the machine name become underscores, so it stays a single final token.
                cmd = cmd + MachineName.Replace(' ', '_') + " ";

                string result = m_mwapi.SendCommand(cmd, Settings.DefaultCommandSendTout_mS * 3); // these xfers are big, so 30 seconds
                // An empty reply counts as failure. Because the catch also returns "", callers
                // learn only whether the call succeeded, and the cause goes to APIlog.
                if (result == "")
                {
                    throw new Exception("ManualSendLogLines Failed");
                }

                return result;
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
                return "";
            }
            finally
            {
                ApiBase.m_LogMutex.ReleaseMutex();
            }

        }

        public bool ManualSendLogLines()
        {
            ApiBase.m_LogMutex.WaitOne();

            try
            {
                string cmd = "LOGS MANUALSEND ";

                string result = m_mwapi.SendCommand(cmd,Settings.DefaultCommandSendTout_mS*3); // these xfers are big, so 30 seconds
                // Any reply other than the exact ACK string throws into the catch, so the method
                // returns true only on ACK.
                if (result != "<RESPONSE>ACK</RESPONSE>")
                {
                    throw new Exception("ManualSendLogLines Failed");
                }

                return true;
            }
            catch(Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
                return false;
            }
            finally
            {
                ApiBase.m_LogMutex.ReleaseMutex();
            }

        }

        public string AutoLogPreview(
            int NumLines,
            string AdditionalText,
            string SupportID)
        {
            ApiBase.m_LogMutex.WaitOne();

            try
            {
                // Requires an acknowledged auto account; without one the method logs the error and
                // returns "".
                CheckAutoAccountSettings();

                List<DateTime> LogDates = GetLogDateList();

                //at least 1 log date for the prevewi
                if (LogDates.Count < 1)
                {
                    // With no dates listed, falls back to the date stored in the marker file, or
                    // today when the file is missing.
                    AddStoredCrashDate();
                }

                // The dates and extra block are built the same way as in ManualLogPreview; only
                // the command verb and the fallback date differ.
                string sDates = LogDates.Count.ToString() + " ";

                foreach (DateTime dt in LogDates)
                {
                    sDates = sDates + String.Format("{0}-{1}-{2}", dt.Month.ToString("00"), dt.Day.ToString("00"), dt.Year.ToString("0000")) + " ";
                }

                if (SupportID.Length < 1)
                {
                    SupportID = "Mailwasher Support Message";
                }

                string MachineName = System.Environment.MachineName;
                string UserName = System.Environment.UserName;
                string OSVersion = System.Environment.OSVersion.ToString();
                int CPUcount = System.Environment.ProcessorCount;
                float RAMavailable = ApiBase.AvailableRAM();
                string sExtra = AdditionalText + "\r\n\r\n";
                sExtra += String.Format("MachineName: {0}\r\n", MachineName);
                sExtra += String.Format("UserName: {0}\r\n", UserName);
                sExtra += String.Format("OSVersion: {0}\r\n", OSVersion);
                sExtra += String.Format("CPUcount: {0}\r\n", CPUcount);
                sExtra += String.Format("AvailableRAM: {0}\r\n", RAMavailable);

                //LOGS AUTOPREV <count_of_lines> <B64-UTF8-Title>  <count_of_dates>  "m-d-yyyy" "m-d-yyyy" "m-d-yyyy" <B64-Extra> <filename>

                string cmd = "LOGS AUTOPREV ";
                cmd = cmd + NumLines.ToString() + " ";
                cmd = cmd + ToBase64String(SupportID) + " ";
                cmd += sDates;
                cmd = cmd + Convert.ToBase64String(Encoding.UTF8.GetBytes(sExtra)) + " ";
                cmd = cmd + MachineName.Replace(' ', '_') + " ";

                string result = m_mwapi.SendCommand(cmd, Settings.DefaultCommandSendTout_mS * 3); // these xfers are big, so 30 seconds
                if (result == "")
                {
                    throw new Exception("ManualSendLogLines Failed");
                }

                return result;
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
                return "";
            }
            finally
            {
                ApiBase.m_LogMutex.ReleaseMutex();
            }

        }

        /// <summary>
        /// Works like ManualSendLogLines but sends LOGS AUTOSEND: it returns true only for an exact
        /// ACK, and false after logging any other reply or exception.
        /// </summary>
        public bool AutoSendLogLines()
        {
            ApiBase.m_LogMutex.WaitOne();

            try
            {
                string cmd = "LOGS AUTOSEND ";

                string result = m_mwapi.SendCommand(cmd, Settings.DefaultCommandSendTout_mS * 3); // these xfers are big, so 30 seconds

                if (result != "<RESPONSE>ACK</RESPONSE>")
                {
                    throw new Exception("AutoSendLogLines Failed");
                }

                return true;
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
                return false;
            }
            finally
            {
                ApiBase.m_LogMutex.ReleaseMutex();
            }

        }

        private void CheckAutoAccountSettings()
        {
            // The flag is static, so an acknowledged setup from any MWPlogs instance in this
            // process satisfies the check.
            if (m_AutoLogAccountSet == false)
            {
                throw new Exception("Auto logging SMTP account not setup"); 
            }
        }

        private void CheckManualAccountSettings()
        {
            if (m_ManualLogAccountSet == false)
            {
                throw new Exception("Manual logging SMTP account not setup");
            }
        }

        /// <summary>
        /// only writes one
        /// </summary>
        public void SetStartDate()
        {
            ApiBase.m_LogMutex.WaitOne();
            try
            {
                DateTime now = DateTime.Now;
                string filename = m_ShutdownFile;
                // The file is written only when it is absent, so after a run that left it behind,
                // the older start date is kept for GetCrashDate to report.
                if( File.Exists(filename) == false)
                {
                    StreamWriter sw = new StreamWriter(filename, false);
                    // Written as zero-padded MM-dd-yyyy; for example, 3 July 2024 becomes
                    // "07-03-2024", which GetStoredCrashDate splits on '-'.
                    string sDate = String.Format("{0}-{1}-{2}", now.Month.ToString("00"), now.Day.ToString("00"), now.Year.ToString("0000"));                    
                    sw.Write(sDate);
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
            }
            finally
            {
                ApiBase.m_LogMutex.ReleaseMutex();
            }

        }

        /// <summary>
        /// Returns the first line of the marker file, or today's date in the same MM-dd-yyyy form
        /// when the file is missing or reading it throws.
        /// </summary>
        string GetCrashDate()
        {
            ApiBase.m_LogMutex.WaitOne();
            DateTime now = DateTime.Now;
            string sDate = String.Format("{0}-{1}-{2}", now.Month.ToString("00"), now.Day.ToString("00"), now.Year.ToString("0000"));
            try
            {
                string filename = m_ShutdownFile;
                if (File.Exists(filename) == true)
                {
                    StreamReader sr = new StreamReader(filename);
                    sDate = sr.ReadLine();
                    sr.Close();
                }
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
            }
            finally
            {
                ApiBase.m_LogMutex.ReleaseMutex();
            }
            return sDate;
        }

        /// <summary>
        /// only writes one, called from Windows Shutdown, but only once or we lose file.
        /// </summary>
        static public void Shutdown()
        {
            // Relies on the static m_mwapi and m_ShutdownFile, so an MWPlogs must have been
            // constructed before this is called.
            ApiBase.m_LogMutex.WaitOne();
            try
            {
                DateTime now = DateTime.Now;
                string filename = m_ShutdownFile;

                //ping server, if we get a reponse , mwp.exe is terminating, lets delete the mwpstart.dat file.
                string cmd = "LOGS PING ";
                string result = m_mwapi.SendCommand(cmd, Settings.DefaultCommandSendTout_mS * 3);
                // The marker is deleted only after the server answers the ping with ACK; otherwise
                // the exception is logged, the file stays, and the next construction reports a
                // crash.
                if (result != "<RESPONSE>ACK</RESPONSE>")
                {
                    throw new Exception("The server application failed to respond in MWPlogs.Shutdown()");
                }

                if(File.Exists(filename) == true)
                {
                    File.Delete(filename);
                }

            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
            }
            finally
            {
                ApiBase.m_LogMutex.ReleaseMutex();
            }

        }

        /// <summary>
        /// called when auto send_log is true, and shutdown is performed normally
        /// </summary>
        static public void ResetCrashFlag()
        {
            // Unlike Shutdown, this deletes the marker without contacting the server first.
            ApiBase.m_LogMutex.WaitOne();
            try
            {
                string filename = m_ShutdownFile;
                if (File.Exists(filename) == true)
                {
                    File.Delete(filename);
                }
            }
            catch (Exception e)
            {
                m_mwapi.APIlog("MWP_API", eLogLevel.error, e.Message);
            }
            finally
            {
                ApiBase.m_LogMutex.ReleaseMutex();
            }
        }

    }
}
