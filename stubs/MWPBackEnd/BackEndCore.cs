// Stand-in for the back-end app that MWP_API launches and drives (the real app can't be had here).
// BackEndCore is its command handling, shared by the stand-in process (Program.cs: TCP command
// ports, UDP events) and by the in-process bridge stand-in (stubs/MWPBridgeDLL). It keeps the regex
// filters, groups, settings and log accounts it is sent, works on the log folders (logs_MM-dd-yyyy)
// and the mail folders under the data path, and raises its events through EventOut.
namespace MWPBackEnd
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;

    public class BackEndCore
    {
        public const string AppVersion = "1.0.0";
        public const string DbVersion = "1";
        private const string Ack = "<RESPONSE>ACK</RESPONSE>";
        private static readonly Encoding Cp1252 = Encoding.GetEncoding(1252);

        private readonly string m_DataPath;
        private readonly string m_Key;
        private readonly object m_Lock = new object();
        private readonly List<string[]> m_Filters = new List<string[]>();
        private readonly List<string[]> m_TestFilters = new List<string[]>();
        private readonly List<string> m_Groups = new List<string>();
        private readonly List<string> m_TestGroups = new List<string>();
        private readonly Dictionary<string, string> m_Settings = new Dictionary<string, string>();
        private readonly Dictionary<string, string[]> m_LogAccounts = new Dictionary<string, string[]>();
        private readonly Dictionary<string, string> m_Previews = new Dictionary<string, string>();
        private Timer m_Watchdog;

        /// <summary>Receives each event as XML: &lt;EVENT&gt;&lt;NAME&gt;X&lt;/NAME&gt;&lt;X&gt;...&lt;/X&gt;&lt;/EVENT&gt;.</summary>
        public Action<string> EventOut;
        public volatile bool QuitRequested;
        public int CpuLoad = -1;

        public BackEndCore(string DataPath)
        {
            m_DataPath = DataPath;
            m_Key = Md5(Environment.MachineName + "|" + DataPath);
        }

        /// <summary>Sends the NOTIFY -1 watchdog tick every Milliseconds.</summary>
        public void StartWatchdog(int Milliseconds)
        {
            m_Watchdog = new Timer(delegate { Notify(-1, "", "watchdog"); }, null, Milliseconds, Milliseconds);
        }

        public void Stop()
        {
            QuitRequested = true;
            if (m_Watchdog != null) m_Watchdog.Dispose();
        }

        /// <summary>Handles one command line and returns the reply body.</summary>
        public string Handle(string Cmnd)
        {
            string[] a = Cmnd.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length < 2) return Fail("Unknown command " + Cmnd.Trim());
            try
            {
                lock (m_Lock)
                {
                    Log(a[0] + " " + a[1]);
                    switch (a[0] + " " + a[1])
                    {
                        case "MWPCMND POLLREADY": return PollReady(a);
                        case "MWPCMND QUIT": Stop(); return Ack;
                        case "MWPCMND CURRENTCPU": CpuLoad = int.Parse(a[2]); Log("CURRENTCPU " + CpuLoad); return Ack;
                        case "MWPCMND DBMETRICS": return DbMetrics();
                        case "MWPCMND FETCH": return Fetch(a[2]);
                        case "MWPCMND DELETE": return Delete(a[2], a[3]);
                        case "MWPCMND SEND": return Send(a[2]);
                        case "LOGS PING": return Ack;
                        case "LOGS PRUNE": return Prune(int.Parse(a[2]));
                        case "LOGS AUTOACCOUNT":
                        case "LOGS MANUALACCOUNT": return SetLogAccount(a);
                        case "LOGS AUTOPREV":
                        case "LOGS MANUALPREV": return Preview(a);
                        case "LOGS AUTOSEND":
                        case "LOGS MANUALSEND": return SendLogs(a[1].Replace("SEND", ""));
                        case "SETTINGS SET": m_Settings[a[2]] = FromB64(a[3]); return Ack;
                        case "SETTINGS GET": return m_Settings.ContainsKey(a[2]) ? m_Settings[a[2]] : Fail("No setting " + a[2]);
                    }
                    if (a[0] == "REGEX") return RegEx(a);
                    return Fail("Unknown command " + a[0] + " " + a[1]);
                }
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }
        }

        // The key must be an MD5 in hex followed by the client's tick in hex. The hash returned is
        // this back end's own: MD5 of its key and the client's key. It has no unlock code to match.
        private string PollReady(string[] a)
        {
            if (a.Length < 3 || a[2].Length < 33 || !Regex.IsMatch(a[2], "^[0-9a-f]+$"))
                return Fail("POLLREADY key is not valid");
            return "<RESPONSE><APPVER>" + AppVersion + "</APPVER><DBVER>" + DbVersion + "</DBVER><SKEY>" + m_Key
                + "</SKEY><SHASH>" + Md5(m_Key + a[2]) + "</SHASH></RESPONSE>";
        }

        private string DbMetrics()
        {
            string verFile = Path.Combine(m_DataPath, "dbversion.dat");
            string from = File.Exists(verFile) ? File.ReadAllText(verFile).Trim() : DbVersion;
            string cache = Path.Combine(m_DataPath, "cache");
            string mail = Path.Combine(m_DataPath, "mail");
            return "<DB_METRICS><FROM_VERSION>" + Esc(from) + "</FROM_VERSION><TO_VERSION>" + DbVersion + "</TO_VERSION>"
                + "<CACHECOUNT>" + (Directory.Exists(cache) ? Directory.GetFiles(cache).Length : 0) + "</CACHECOUNT>"
                + "<CORPUSCOUNT>" + (Directory.Exists(mail) ? Directory.GetFiles(mail, "*.eml", SearchOption.AllDirectories).Length : 0) + "</CORPUSCOUNT>"
                + "<FRIENDSCOUNT>" + CountLines("friends.txt") + "</FRIENDSCOUNT><BLACKCOUNT>" + CountLines("blacklist.txt") + "</BLACKCOUNT></DB_METRICS>";
        }

        private int CountLines(string Name)
        {
            string f = Path.Combine(m_DataPath, Name);
            return File.Exists(f) ? File.ReadAllLines(f).Count(l => l.Trim() != "") : 0;
        }

        // Fetches the .eml files of DataPath/mail/<account>, then washes them through the regex filters.
        private string Fetch(string Account)
        {
            string dir = Path.Combine(Path.Combine(m_DataPath, "mail"), Account);
            if (!Directory.Exists(dir))
            {
                string msg = "No mailbox for account " + Account;
                Raise("MWPEXCEPTION", "SOURCE", "FETCH", "AID", Account, "MESSAGE", msg);
                return Fail(msg);
            }
            string[] files = Directory.GetFiles(dir, "*.eml");
            Array.Sort(files, StringComparer.Ordinal);
            Notify(0x13, Account, "fetch start");
            var mails = new List<Dictionary<string, string>>();
            foreach (string f in files)
            {
                var m = ReadMail(f, Account);
                mails.Add(m);
                Raise("MWPFETCHMAIL", "UID", m["UID"], "ACCOUNT_TEXT", Account, "ACCOUNT", Account, "DATE", m["DATE"], "FROM", m["FROM"],
                    "TO", m["TO"], "SUBJECT", m["SUBJECT"], "SIZE", m["SIZE"], "USER", Account);
            }
            string n = files.Length.ToString();
            Raise("MWPFETCHDONE", "ACCOUNT", Account, "EMAILSINDROP", n, "MAXTOFETCH", n, "EMAILSFETCHED", n);
            Notify(0x14, Account, "fetch stop");
            Notify(0x15, Account, "wash start");
            foreach (var m in mails)
            {
                string name = Matches(m) ? "MWP_REGEX_MAIL" : "MWPWASHEDMAIL";
                Raise(name, "UID", m["UID"], "ACCOUNT", Account, "DATE", m["DATE"], "FROM", m["FROM"], "TO", m["TO"],
                    "SUBJECT", m["SUBJECT"], "SIZE", m["SIZE"], "USER", Account);
            }
            Raise("MWPWASHDONE", "ACCOUNT", Account, "EMAILSINDROP", n, "MAXTOWASH", n, "EMAILSWASHED", n);
            Notify(0x16, Account, "wash stop");
            return Ack;
        }

        private string Delete(string Account, string Uid)
        {
            string dir = Path.Combine(Path.Combine(m_DataPath, "mail"), Account);
            string f = Path.Combine(dir, Uid + ".eml");
            if (!File.Exists(f)) return Fail("No mail " + Uid + " in " + Account);
            var m = ReadMail(f, Account);
            File.Delete(f);
            Raise("MWPDELETEMAIL", "UID", Uid, "ACCOUNT", Account, "DATE", m["DATE"], "FROM", m["FROM"], "TO", m["TO"],
                "SUBJECT", m["SUBJECT"], "SIZE", m["SIZE"], "USER", Account);
            Raise("MWPDELETEDONE", "ACCOUNT", Account, "EMAILSINDROP", (Directory.GetFiles(dir, "*.eml").Length + 1).ToString(),
                "MAXTODELETE", "1", "EMAILSDELETED", "1");
            return Ack;
        }

        // Sends the mails waiting in DataPath/outbox: each is moved to DataPath/sent.
        private string Send(string Account)
        {
            string outbox = Path.Combine(m_DataPath, "outbox");
            string sent = Path.Combine(m_DataPath, "sent");
            string[] files = Directory.Exists(outbox) ? Directory.GetFiles(outbox, "*.eml") : new string[0];
            Directory.CreateDirectory(sent);
            foreach (string f in files)
            {
                var m = ReadMail(f, Account);
                File.Move(f, Path.Combine(sent, Path.GetFileName(f)));
                Raise("MWPSENTMAIL", "UID", m["UID"], "ACCOUNT", Account, "FROM", m["FROM"], "TO", m["TO"],
                    "SUBJECT", m["SUBJECT"], "SIZE", m["SIZE"], "USER", Account);
            }
            Raise("MWPSENDDONE", "ACCOUNT", Account, "MAXTOSEND", files.Length.ToString(), "EMAILSSENT", files.Length.ToString());
            return Ack;
        }

        private static Dictionary<string, string> ReadMail(string File_, string Account)
        {
            var m = new Dictionary<string, string> { { "UID", Path.GetFileNameWithoutExtension(File_) }, { "DATE", "" }, { "FROM", "" }, { "TO", "" }, { "SUBJECT", "" } };
            string text = File.ReadAllText(File_);
            int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (split < 0) split = text.IndexOf("\n\n", StringComparison.Ordinal);
            string head = split < 0 ? text : text.Substring(0, split);
            foreach (string line in head.Split('\n'))
            {
                int c = line.IndexOf(':');
                if (c <= 0) continue;
                string key = line.Substring(0, c).Trim().ToUpperInvariant();
                if (m.ContainsKey(key) && key != "UID") m[key] = line.Substring(c + 1).Trim();
            }
            m["HEADER"] = head;
            m["BODY"] = split < 0 ? "" : text.Substring(split).Trim();
            m["SIZE"] = new FileInfo(File_).Length.ToString();
            return m;
        }

        // A filter hits when its regex matches one (OR), all (AND) or none (NOT) of its fields.
        private bool Matches(Dictionary<string, string> Mail)
        {
            foreach (string[] f in m_Filters)
            {
                var fields = f.Skip(4).ToList();
                Func<string, bool> hit = delegate (string field)
                {
                    string value;
                    if (field == "email") value = Mail["HEADER"] + "\n\n" + Mail["BODY"];
                    else if (!Mail.TryGetValue(field.ToUpperInvariant(), out value)) return false;
                    return Regex.IsMatch(value, f[1], RegexOptions.IgnoreCase);
                };
                bool match = f[2] == "AND" ? fields.Count > 0 && fields.All(hit) : f[2] == "NOT" ? !fields.Any(hit) : fields.Any(hit);
                if (match) return true;
            }
            return false;
        }

        private IEnumerable<DirectoryInfo> LogFolders()
        {
            var dir = new DirectoryInfo(m_DataPath);
            return dir.Exists ? dir.GetDirectories("logs_*") : new DirectoryInfo[0];
        }

        // Deletes the logs_MM-dd-yyyy folders older than Days days; 0 prunes nothing.
        private string Prune(int Days)
        {
            int pruned = 0;
            if (Days > 0)
            {
                foreach (DirectoryInfo d in LogFolders())
                {
                    DateTime dt;
                    if (DateTime.TryParseExact(d.Name.Substring(5), "MM-dd-yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt)
                        && dt < DateTime.Today.AddDays(-Days))
                    {
                        d.Delete(true);
                        pruned++;
                    }
                }
            }
            Log("PRUNED " + pruned);
            return Ack;
        }

        // LOGS xACCOUNT <server> <port> <tls> <user> <pass> <to> <reply> <ssl>
        private string SetLogAccount(string[] a)
        {
            if (a.Length != 10) return Fail("Log account needs 8 values");
            m_LogAccounts[a[1].Replace("ACCOUNT", "")] = a.Skip(2).ToArray();
            return Ack;
        }

        // LOGS xPREV <lines> <b64 title> <n> <MM-dd-yyyy>... <b64 extra> <machine>: the last lines of each log of those days.
        private string Preview(string[] a)
        {
            string kind = a[1].Replace("PREV", "");
            if (!m_LogAccounts.ContainsKey(kind)) return Fail("No " + kind + " log account");
            int lines = int.Parse(a[2]);
            int n = int.Parse(a[4]);
            var sb = new StringBuilder();
            sb.Append(FromB64(a[3])).Append("\r\n").Append(FromB64(a[5 + n])).Append("Machine: ").Append(a[6 + n]).Append("\r\n");
            for (int i = 0; i < n; i++)
            {
                string dir = Path.Combine(m_DataPath, "logs_" + a[5 + i]);
                if (!Directory.Exists(dir)) continue;
                string[] logs = Directory.GetFiles(dir, "*.log");
                Array.Sort(logs, StringComparer.Ordinal);
                foreach (string log in logs)
                {
                    sb.Append("==== ").Append(a[5 + i]).Append(' ').Append(Path.GetFileName(log)).Append("\r\n");
                    string[] all = ReadShared(log);
                    foreach (string l in all.Skip(Math.Max(0, all.Length - lines))) sb.Append(l).Append("\r\n");
                }
            }
            m_Previews[kind] = sb.ToString();
            return m_Previews[kind];
        }

        // Sends the prepared preview: it is written as a mail to DataPath/outbox, to the account's address.
        private string SendLogs(string Kind)
        {
            if (!m_LogAccounts.ContainsKey(Kind) || !m_Previews.ContainsKey(Kind)) return Fail("No " + Kind + " log preview");
            string[] acc = m_LogAccounts[Kind];
            string outbox = Path.Combine(m_DataPath, "outbox");
            Directory.CreateDirectory(outbox);
            string file = Path.Combine(outbox, "log_" + Kind.ToLowerInvariant() + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + ".eml");
            File.WriteAllText(file, "From: " + acc[6] + "\r\nTo: " + acc[5] + "\r\nSubject: " + Kind + " log lines\r\n\r\n" + m_Previews[Kind]);
            m_Previews.Remove(Kind);
            Raise("MWPMESSAGE", "SOURCE", "LOGS", "AID", Kind, "MESSAGE", "Log lines queued for " + acc[5]);
            return Ack;
        }

        private string RegEx(string[] a)
        {
            bool test = a[1].StartsWith("TEST");
            List<string[]> filters = test ? m_TestFilters : m_Filters;
            List<string> groups = test ? m_TestGroups : m_Groups;
            switch (test ? a[1].Substring(4) : a[1])
            {
                case "LIST":
                    var sb = new StringBuilder("<REGEXLIST>");
                    foreach (string[] f in filters) sb.Append(FilterXml(f));
                    foreach (string g in groups) sb.Append("<GROUP>").Append(Esc(g)).Append("</GROUP>");
                    return sb.Append("</REGEXLIST>").ToString();
                case "GET":
                    string[] one = filters.FirstOrDefault(f => f[0] == FromB64(a[2]));
                    return one == null ? Fail("No filter " + FromB64(a[2])) : FilterXml(one);
                case "ADD":
                case "SYNC":
                    foreach (string b64 in a.Skip(2))
                    {
                        string[] f = FromB64(b64).TrimEnd('\n').Split('\n');
                        if (f.Length < 4) return Fail("Filter needs name, regex, action and exit flag");
                        new Regex(f[1]);
                        filters.RemoveAll(x => x[0] == f[0]);
                        filters.Add(f);
                    }
                    return Ack;
                case "DELETE": filters.RemoveAll(x => x[0] == FromB64(a[2])); return Ack;
                case "CLEAR": filters.Clear(); return Ack;
                case "GROUPSCLEAR": groups.Clear(); return Ack;
                case "GROUPS": groups.AddRange(a.Skip(2).Select(FromB64)); return Ack;
            }
            return Fail("Unknown command REGEX " + a[1]);
        }

        private static string FilterXml(string[] f)
        {
            var sb = new StringBuilder("<FILTER><NAME>" + Esc(f[0]) + "</NAME><REGEX>" + Esc(f[1]) + "</REGEX><BOOL_ACTION_TEXT>" + f[2]
                + "</BOOL_ACTION_TEXT><EXIT_ON_HIT>" + f[3] + "</EXIT_ON_HIT><FIELDS>");
            foreach (string field in f.Skip(4)) sb.Append("<FIELD>").Append(Esc(field)).Append("</FIELD>");
            return sb.Append("</FIELDS></FILTER>").ToString();
        }

        private void Notify(int Id, string Aid, string Msg)
        {
            Raise("MWPNOTIFY", "NOTIFYID", Id.ToString(), "ADDMSG", Msg, "AID", Aid);
        }

        private void Raise(string Name, params string[] KeyValues)
        {
            var sb = new StringBuilder("<EVENT><NAME>" + Name + "</NAME><" + Name + ">");
            for (int i = 0; i + 1 < KeyValues.Length; i += 2)
                sb.Append('<').Append(KeyValues[i]).Append('>').Append(Esc(KeyValues[i + 1])).Append("</").Append(KeyValues[i]).Append('>');
            sb.Append("</" + Name + "></EVENT>");
            Action<string> sink = EventOut;
            if (sink != null) sink(sb.ToString());
        }

        /// <summary>Appends a line to this back end's own log, DataPath/logs_MM-dd-yyyy/MWPapp.log.</summary>
        public void Log(string Line)
        {
            try
            {
                string dir = Path.Combine(m_DataPath, "logs_" + DateTime.Now.ToString("MM-dd-yyyy", CultureInfo.InvariantCulture));
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "MWPapp.log"), DateTime.Now.ToString("HH:mm:ss.fff") + "\t" + Line + "\r\n");
            }
            catch (IOException)
            {
            }
        }

        private static string[] ReadShared(string File_)
        {
            using (var fs = new FileStream(File_, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
                return sr.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string Fail(string Msg)
        {
            return "<EXCEPTION>" + Esc(Msg) + "</EXCEPTION>";
        }

        // The reply goes out in cp1252: a character that cp1252 lacks goes as a character reference,
        // which the client's XML reader turns back into the character.
        private static string Esc(string s)
        {
            var sb = new StringBuilder();
            string e = SecurityElement.Escape(s);
            for (int i = 0; i < e.Length; i += char.IsSurrogatePair(e, i) ? 2 : 1)
            {
                string c = e.Substring(i, char.IsSurrogatePair(e, i) ? 2 : 1);
                sb.Append(Cp1252.GetString(Cp1252.GetBytes(c)) == c ? c : "&#" + char.ConvertToUtf32(c, 0) + ";");
            }
            return sb.ToString();
        }

        private static string FromB64(string s)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(s));
        }

        private static string Md5(string s)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(s)).Select(b => b.ToString("x2")));
        }
    }
}
