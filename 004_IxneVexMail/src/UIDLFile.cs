using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Storage;

namespace IxneVexMail
{
    sealed class UidlEntry : UidlItemBase
    {
        /// <summary>
        /// UIDL string
        /// </summary>
        public string UIDL
        {
            get { return m_sUIDL; }
        }

        /// <summary>
        /// Email server address
        /// </summary>
        public string ServerIdentifier
        {
            get { return m_sServerAddress; }
        }

        /// <summary>
        /// the combined string of server address and UIDL
        /// </summary>
        public string GlobalIdentifier
        {
            get { return m_sCombineKey; }
        }

        /// <summary>
        /// the local file path
        /// </summary>
        public string FileName
        {
            get { return m_sLocalFileName; }
        }

        /// <summary>
        /// the local file path
        /// </summary>
        public string LocalFileName
        {
            get { return m_sLocalFileName; }
        }

        /// <summary>
        /// download time
        /// </summary>
        public DateTimeOffset DownloadTime
        {
            get { return m_dt; }
            set { m_dt = value; }
        }

        /// <summary>
        /// additional flag field
        /// </summary>
        public int Flags
        {
            get { return m_lFlags; }
            set { m_lFlags = value; }
        }

        /// <summary>
        /// Convert UIDL to string
        /// </summary>
        /// <returns>string presentation of UIDL</returns>
        public override string ToString()
        {
            // Line format read back by ParseLine: server key, UIDL, file name and time are
            // double-quoted, flags are not. A comma or semicolon inside a quoted field is kept,
            // but a double quote inside a value would toggle quoting on reload and split the line
            // wrongly.
            return string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",{4}",
                this.ServerIdentifier, this.UIDL,
                this.LocalFileName, this.DownloadTime.ToString("yyyy-MM-dd HH:mm:ss"), this.Flags);
        }

        public UidlEntry()
        {
        }

        public UidlEntry(string server, string uidl, string localfilename,
            DateTimeOffset dt, int flags)
        {
            m_sServerAddress = server;
            m_sUIDL = uidl;
            // The file name is stored lowercased so FindLocalFile can match regardless of case;
            // FileName therefore returns the lowercased path, and a null name throws here.
            m_sLocalFileName = localfilename.ToLower();
            m_dt = dt;
            m_lFlags = flags;
            // Same "server uidl" layout built in AddUIDL, RemoveUIDL, FindUIDL and SyncUIDL;
            // changing the separator here breaks every lookup.
            m_sCombineKey = string.Format("{0} {1}", server, uidl);
        }

        private string m_sUIDL = "";
        private string m_sServerAddress = "";
        private string m_sCombineKey = "";
        private string m_sLocalFileName = "";
        private DateTimeOffset m_dt = DateTime.Now;
        internal bool IsDeleted = false;
        private int m_lFlags = 0;
    }

    sealed class UidlStore : UidlStoreBase
    {
        /// <summary>
        /// UIDL file path
        /// </summary>
        public string UIDLFile
        {
            get { return m_sUIDLFile; }
        }

        private async Task StartLoad(string s)
        {
            try
            {
                // open the uidl file
                string txt = await IdGenerator.ReadTextAsync(s, Encoding.UTF8);
                string[] lines = txt.Split("\n".ToCharArray());
                foreach(string line in lines)
                {
                    string txtline = line.Trim(" \r\n\t".ToCharArray());                
                    ParseLine(txtline);                
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Load UIDL file
        /// </summary>
        /// <param name="s">UIDL file path</param>
        /// <returns></returns>
        public Windows.Foundation.IAsyncAction LoadAsync(string s)
        {
            m_sUIDLFile = s;
            // Clearing happens before the async read starts, so lookups made before the action
            // completes see a partial store.
            Clear();
            return AsyncInfo.Run(
                (cancellationToken) =>
                {
                    return StartLoad(m_sUIDLFile);
                });            
        }

        private void ParseLine(string s)
        {
            // parse csv seperated by comma ','
            string[] fields = SplitColumns(s);

            // need at least 5 fields
            if (fields.Length < 5)
                return;

            string server = fields[0];
            string uidl = fields[1];
            string filename = fields[2];

            // If the time field does not parse, TryParse leaves dt at its default value, not the
            // current time.
            DateTime dt = DateTime.Now;
            DateTime.TryParse(fields[3], out dt);

            int flags = 0;
            // An unparsable flags field leaves flags at 0.
            int.TryParse(fields[4], out flags);
            
            UidlEntry uidlItem = new UidlEntry(server, uidl, filename, dt, flags);
            m_list.Add(uidlItem);

            // insert into hashtable for remote UIDL index
            if (m_uiHash.ContainsKey(uidlItem.GlobalIdentifier) == false)
                m_uiHash.Add(uidlItem.GlobalIdentifier, uidlItem);
            
            // insert into hashtable for local file index
            if (m_filenameHash.ContainsKey(uidlItem.LocalFileName) == false)
                m_filenameHash.Add(uidlItem.LocalFileName, uidlItem);
        }

        private static string GenerateUniqueKey(ClientSettings s)
        {
            // Account key, e.g. server "Mail.Example.com", user "Bob", protocol value 1 gives
            // "mail.example.com#bob#1"; this is what is stored as ServerIdentifier, not the bare
            // server address.
            return String.Format("{0}#{1}#{2}", s.Server.ToLower(), s.User.ToLower(), (int)s.Protocol);
        }

        private static bool IsOneOf(char[] CharArray, char c)
        {
            for (int i = 0; i < CharArray.Length; i++)
            {
                if (CharArray[i] == c)
                {
                    return true;
                }
            }
            return false;
        }

        private static string[] SplitColumns(string s)
        {
            List<string> strArray = new List<string>();
            StringBuilder oneField = new StringBuilder();
            bool bInQuoted = false;
            char chDoubleQuote = (char)34;
            foreach (char ch in s)
            {                
                // ignore all separator chars in double-quoted string
                if (ch == chDoubleQuote)
                {
                    // The quote is kept in the field text and stripped by the trim at the end of
                    // the field, which also removes quotes a value begins or ends with.
                    oneField.Append(ch);
                    bInQuoted = !bInQuoted;                    
                    continue;
                }

                // Both comma and semicolon separate fields outside quotes.
                if (bInQuoted == false && IsOneOf(new char[] { ',', ';' }, ch ))
                {
                    // add it!
                    if ( IsOneOf(new char[] { ',', ';', '"' }, ch ) == false )
                    {
                        oneField.Append(ch);
                    }

                    string fieldValue = oneField.ToString().Trim(new char[] { ' ', '\t', '\r', '\n', '"' });
                    strArray.Add(fieldValue);
                    
                    oneField.Length = 0;
                    continue;
                }

                oneField.Append(ch);
            }

            // A trailing empty field after a final separator is not added, so "a,b," yields two
            // fields.
            if (oneField.Length > 0)
            {
                string lastFieldValue = oneField.ToString().Trim(new char[] { ' ', '\t', '\r', '\n', '"' });
                strArray.Add(lastFieldValue);
            }

            return strArray.ToArray();
        }

        private async Task UpdateUIDLFile(string sFile, byte[] data)
        {
            try
            {
                // Splits the path at the last slash or backslash; with neither, n is -1, Substring
                // throws and the catch drops the save silently.
                int n = sFile.LastIndexOfAny("\\/".ToCharArray());                        
                string path = sFile.Substring(0, n);
                string filename = sFile.Substring(n + 1);

                StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(path);
                // ReplaceExisting rewrites the whole file on each save, so the file always mirrors
                // the live entries.
                StorageFile file = await folder.CreateFileAsync(filename, Windows.Storage.CreationCollisionOption.ReplaceExisting);

                using (Stream uidlStream = await file.OpenStreamForWriteAsync())
                {
                    uidlStream.Write(data, 0, data.Length);
                    uidlStream.Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Save the current UIDL records to file
        /// </summary>
        /// <returns></returns>
        public Windows.Foundation.IAsyncAction UpdateAync()
        {            
            // Capacity guess of 256 characters per record; the buffer still grows if a line is
            // longer.
            StringBuilder sb = new StringBuilder(m_list.Count * 256);

            for (int i = 0; i < m_list.Count; i++)
            {
                UidlEntry uidlItem = (UidlEntry)m_list[i];

                // Entries flagged as removed are dropped here, so a removal only reaches disk on
                // the next save.
                if (uidlItem.IsDeleted)
                    continue;

                sb.Append(uidlItem.ToString());
                sb.Append("\r\n");
            }

            // The text is encoded before the async action runs, so later changes to the store do
            // not affect this save.
            byte[] data = Encoding.UTF8.GetBytes(sb.ToString());
            return AsyncInfo.Run(
                (cancellationToken) =>
                {
                    return UpdateUIDLFile(m_sUIDLFile, data);
                });            
        }

        public void SyncUIDL(ClientSettings s, [ReadOnlyArray] MailInfo[] uidls)
        {
            string serverIdentifier = GenerateUniqueKey(s);            
            Dictionary<string, int> dict = new Dictionary<string, int>();

            for (int i = 0; i < uidls.Length; i++)
            {
                string item = String.Format("{0} {1}", serverIdentifier, uidls[i].UIDL);
                dict[item] = i;
            }

            // remove any items in our cached uidl list that no longer exist on server                                                
            // go through our cache
            for (int i = 0; i < m_list.Count; i++)
            {
                UidlEntry uidlItem = (UidlEntry)m_list[i];

                // Only entries of the same server/user/protocol key are checked, compared
                // case-insensitively, so records of other accounts kept in the same file survive a
                // sync.
                if (uidlItem.IsDeleted == true ||
                    string.Compare(uidlItem.ServerIdentifier, serverIdentifier, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }

                // if server not contain the uidl, we can remove from cache
                if (dict.ContainsKey(uidlItem.GlobalIdentifier) == false)
                {
                    RemoveUIDL(uidlItem);
                }
            }
        }

        /// <summary>
        /// Add a new UIDL
        /// </summary>
        /// <param name="s">email server</param>
        /// <param name="uidl">UIDL string</param>
        /// <param name="filename">Local file path of the UIDL string</param>
        /// <returns>UidlEntry object</returns>
        public UidlEntry AddUIDL(ClientSettings s, string uidl, string filename)
        {
            return AddUIDL(s, uidl, filename, 0);
        }

        public UidlEntry AddUIDL(ClientSettings s, string uidl, string filename, int flags)
        {
            string serverIdentifier = GenerateUniqueKey(s);

            // the combined server address and uidl string
            string combineKey = string.Format("{0} {1}", serverIdentifier, uidl);

            // Adding an existing UIDL for the same account returns the live entry unchanged,
            // keeping its original file name and flags.
            if (m_uiHash.ContainsKey(combineKey) == true)
                return m_uiHash[combineKey];

            UidlEntry uidlItem = new UidlEntry(serverIdentifier, uidl, filename, DateTime.Now, flags);
            m_list.Add(uidlItem);

            // add into hashtable via combined server address and uidl string
            m_uiHash[uidlItem.GlobalIdentifier] = uidlItem;

            // add into hashtable via local file
            m_filenameHash[uidlItem.LocalFileName] = uidlItem;

            return uidlItem;
        }

        /// <summary>
        /// Remove UIDL with UIDL interface object
        /// </summary>
        /// <param name="uidl">UIDL interface object</param>
        public void RemoveUIDL(UidlEntry uidl)
        {
            string key = uidl.GlobalIdentifier;

            // remove by key index
            UidlEntry uidlItem = null;
            // Looks up by key, not by reference: passing a stale entry with the same key flags
            // whichever entry is currently indexed.
            m_uiHash.TryGetValue(key, out uidlItem);

            if (uidlItem == null)
                return;

            uidlItem.IsDeleted = true;
            m_removed++;

            m_uiHash.Remove(key);
            
            // remove from m_filenameHash by local file
            m_filenameHash.Remove(uidlItem.LocalFileName);
        }

        /// <summary>
        /// Remove UIDL with EmailServer and uidl string
        /// </summary>
        /// <param name="s">email server</param>
        /// <param name="uidl">UIDL</param>
        public void RemoveUIDL(ClientSettings s, string uidl)
        {
            string key = string.Format("{0} {1}", GenerateUniqueKey(s), uidl);

            // remove by key index            
            if (m_uiHash.ContainsKey(key) == false)
                return;

            UidlEntry uidlItem = m_uiHash[key];

            uidlItem.IsDeleted = true;
            m_removed++;

            m_uiHash.Remove(key);
            
            // remove from m_filenameHash by local file
            m_filenameHash.Remove(uidlItem.LocalFileName);
        }

        /// <summary>
        /// Clear all existing UIDL records
        /// </summary>
        public void Clear()
        {
            m_list.Clear();
            m_uiHash.Clear();
            m_filenameHash.Clear();
            m_removed = 0;
        }

        /// <summary>
        /// Return the UIDL records' count
        /// </summary>
        public int Count
        {
            get
            {
                // Removed entries stay in m_list flagged IsDeleted, so the live count subtracts
                // them; m_removed must rise exactly once per entry flagged, which is why
                // RemoveUIDL returns early when the key is not indexed.
                return m_list.Count - m_removed;
            }
        }

        /// <summary>
        /// Find UIDL record via EmailServer info and UIDL string
        /// return UidlEntry object if found, or else return null
        /// </summary>
        /// <param name="s">email server</param>
        /// <param name="uidl">UIDL</param>
        /// <returns>UidlEntry type</returns>
        public UidlEntry FindUIDL(ClientSettings s, string uidl)
        {
            string key = string.Format("{0} {1}", GenerateUniqueKey(s), uidl);

            // find by key index
            if (m_uiHash.ContainsKey(key) == false)
                return null;

            UidlEntry uidlItem = m_uiHash[key];

            // Dictionary values are never null when added through this class; this and the
            // IsDeleted test only guard.
            if (uidlItem == null)
                return null;

            if (uidlItem.IsDeleted)
                return null;

            return uidlItem;
        }

        /// <summary>
        /// Find UidlEntry via the local file path
        /// </summary>
        /// <param name="s">the local file path</param>
        /// <returns>UidlEntry type</returns>
        public UidlEntry FindLocalFile(string s)
        {
            string sLowercase = "";
            // A null path is looked up as an empty string.
            if (s != null)
                sLowercase = s.ToLower();

            if (m_filenameHash.ContainsKey(sLowercase) == false)
                return null;

            UidlEntry uidlItem = m_filenameHash[sLowercase];

            if (uidlItem == null)
                return null;

            if (uidlItem.IsDeleted)
                return null;

            return uidlItem;
        }

        private List<UidlEntry> m_list = new List<UidlEntry>();
        private Dictionary<string, UidlEntry> m_uiHash = new Dictionary<string, UidlEntry>();
        private Dictionary<string, UidlEntry> m_filenameHash = new Dictionary<string, UidlEntry>();
        
        private string m_sUIDLFile = "";
        private int m_removed = 0;
    }
}
