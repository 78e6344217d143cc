/*
 * Keeps a persistent record of which POP/IMAP message UIDLs have already been downloaded for each
 * mail account, and which local file each went to. UidlManager loads the record from a quoted,
 * comma-separated text file, keeps each entry in a list and two lookup maps, and writes the live
 * entries back with UpdateAync. Removal only flags an entry and drops it from both maps, so
 * removed entries stay in the list until Clear or the next load, and the next save leaves them
 * out. LoadAsync clears all state before reading, so it should come before any adds or lookups.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Storage;

namespace IxneVexMail
{
    /// <summary>
    /// One downloaded message: the account key, the server UIDL, the lowercased local file path, a
    /// download time and flags, plus a soft-delete flag that UidlManager sets.
    /// </summary>
    [Windows.Foundation.Metadata.MarshalingBehavior(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute((uint)0x5000002)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x5000002)]
    internal sealed class UidlItem : UidlItemBase
    {
        public UidlItem()
        {
        }

        public UidlItem(string serverIdentifier, string uidl, string localFile, 
            DateTimeOffset downloadTime, int flags)
        {
            m_serverIdentifier = serverIdentifier;
            m_uidl = uidl;
            // Lowercasing here pairs with FindLocalFile, which lowercases its argument, so file
            // lookups ignore case.
            m_fileName = localFile.ToLower();
            m_downloadTime = downloadTime;
            m_Flags = flags;
            // Same "account uidl" key format that UidlManager builds in AddUIDL, FindUIDL and
            // SyncUIDL; the two must stay identical or lookups miss.
            m_GlobalIdentifier = string.Format("{0} {1}", serverIdentifier, uidl);
        }

        public string UIDL
        {
            get { return m_uidl; }
        }

        public string ServerIdentifier
        {
            get { return m_serverIdentifier; }
        }

        public string GlobalIdentifier
        {
            get { return m_GlobalIdentifier; }
        }

        public string FileName
        {
            get { return m_fileName; }
        }

        public string LocalFileName
        {
            get { return m_fileName; }
        }

        public DateTimeOffset DownloadTime
        {
            get { return m_downloadTime; }
            set { m_downloadTime = value; }
        }

        public int Flags
        {
            get { return m_Flags; }
            set { m_Flags = value; }
        }

        public override string ToString()
        {
            // Produces one record line in the format ParseLine reads back, five fields in order,
            // e.g. "acct","U1","file","time",2, with quotes around the first four.
            return string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",{4}",
                ServerIdentifier,
                UIDL,
                LocalFileName,
                DownloadTime.ToString("yyyy-MM-dd HH:mm:ss"),
                Flags);
        }

        string m_uidl = "";
        string m_serverIdentifier = "";
        string m_GlobalIdentifier = "";
        string m_fileName = "";
        DateTimeOffset m_downloadTime = DateTime.Now;
        int m_Flags = 0;
        internal bool IsDeleted = false;
    }

    /// <summary>
    /// Loads, queries, updates and saves the UIDL record; m_Items owns every entry, while m_uidlMap
    /// and m_fileMap index only entries that are not removed.
    /// </summary>
    [Windows.Foundation.Metadata.MarshalingBehavior(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.ThreadingAttribute(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.VersionAttribute((uint)0x5000002)]
    [Windows.Foundation.Metadata.ActivatableAttribute(0x5000002)]
    internal sealed class UidlManager : UidlManagerBase
    {
        public UidlManager()
        {
        }

        /// <summary>
        ///  File name to be loaded or saved
        /// </summary>
        public string UIDLFile
        {
            get { return m_UIDLFile; }
        }

        /// <summary>
        /// Any read or parse error is swallowed, so a missing or unreadable file leaves the manager
        /// empty rather than failing the load.
        /// </summary>
        async Task LoadTask(string fileName)
        {
            try
            {
                string data = await ClientNative.ReadTextAsync(fileName, Encoding.UTF8);
                string[] lines = data.Split("\n".ToCharArray());
                foreach (string line in lines)
                {
                    // Trimming the CR handles files saved with CRLF, as UpdateAync writes them.
                    string l1 = line.Trim(" \r\n\t".ToCharArray());
                    LoadLine(l1);
                }
            }
            catch
            {
            }
        }

        public Windows.Foundation.IAsyncAction LoadAsync(string fileName)
        {
            Clear();
            m_UIDLFile = fileName;
            // The file name is stored before the task starts because LoadFileTask reads it from
            // the field.
            return AsyncInfo.Run(new Func<System.Threading.CancellationToken, Task>(LoadFileTask));
        }

        void LoadLine(string line)
        {
            string[] toks = ParseLine(line);
            // Blank or short lines give fewer than five tokens and are skipped without error.
            if (toks.Length < 5)
            {
                return;
            }

            string serverIdentifier = toks[0];
            string uidl = toks[1];
            string localFile = toks[2];
            DateTime dt = DateTime.Now;
            DateTime.TryParse(toks[3], out dt);
            int flags = 0;
            // A flags value that does not parse becomes 0.
            Int32.TryParse(toks[4], out flags);

            UidlItem item = new UidlItem(serverIdentifier, uidl,
                localFile, dt, flags);

            // Every parsed line goes into the list, but for duplicate keys or files only the first
            // line is indexed in each map.
            m_Items.Add(item);

            if (!m_uidlMap.ContainsKey(item.GlobalIdentifier))
                m_uidlMap.Add(item.GlobalIdentifier,
                    item);

            if (!m_fileMap.ContainsKey(item.LocalFileName))
                m_fileMap.Add(item.LocalFileName,
                    item);
        }

        /// <summary>
        /// Builds the account key "server#user#protocol", where protocol is the enum's integer
        /// value; server and user are lowercased so the same account matches whatever case the
        /// caller uses.
        /// </summary>
        static string GetServerInfo(MailServer server)
        {
            return string.Format("{0}#{1}#{2}",
                server.Server.ToLower(),
                server.User.ToLower(),
                (int)server.Protocol);
        }

        static bool Contains(char[] arr, char ch)
        {
            for (int i = 0; i < arr.Length; ++i)
            {
                if (arr[i] == ch)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Splits on ',' or ';' outside quotes, then trims spaces, tabs, CR, LF and quote marks
        /// from the ends of each field. Trace for "a,b","c",3: the quote opens, "a,b" is kept
        /// because the comma is quoted, the closing quote and the next comma end the field as a,b,
        /// then c and finally 3 come from the text left after the loop. Two separators in a row
        /// give an empty field.
        /// </summary>
        static string[] ParseLine(string line)
        {
            List<string> arrItem = new List<string>();
            StringBuilder builder = new StringBuilder();
            char quote = '"';
            char[] sep = { ' ', '\t', '\r', '\n', '"' };
            char[] sep3 = { ',', ';' };
            char[] sep2 = { ',', ';', '"' };

            bool quoted = false;
            int i = 0;
            while (i < line.Length)
            {
                char c = line[i++];
                if (c == quote)
                {
                    builder.Append(c);
                    // Quote marks are kept in the builder and removed later by Trim, so only
                    // quotes inside a field survive.
                    quoted = !quoted;
                    continue;
                }
                else if (!quoted)
                {
                    if (Contains(sep2, c))
                    {
                        if (!Contains(sep3, c))
                        {
                            builder.Append(c);
                        }

                        string val = builder.ToString()
                            .Trim(sep);
                        arrItem.Add(val);
                        builder.Length = 0;
                        continue;
                    }
                }

                builder.Append(c);
            }

            if (builder.Length > 0)
            {
                string val = builder.ToString()
                    .Trim(sep);
                arrItem.Add(val);
            }

            return arrItem.ToArray();
        }

        async Task SaveTask(string fileName, byte[] data)
        {
            try
            {
                // With no slash or backslash in the path, pos is -1 and Substring throws; the
                // catch rethrows it, so the error reaches whoever awaits the save.
                int pos = fileName.LastIndexOfAny("\\/".ToCharArray());
                string dir = fileName.Substring(0, pos);
                string name = fileName.Substring(pos + 1);

                StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(dir);
                // ReplaceExisting overwrites the whole file, so each save is a full rewrite and
                // not an append.
                StorageFile file = await folder.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
                using (Stream stream = await file.OpenStreamForWriteAsync())
                {
                    stream.Write(data, 0, data.Length);
                    stream.Dispose();
                }
            }
            catch
            { throw; }
        }   


        /// <summary>
        /// Pairs the manager with a byte snapshot so the async save writes the content as it was
        /// when UpdateAync was called.
        /// </summary>
        sealed class SaveContext
        {
            public UidlManager Owner = null;
            public byte[] Data = null;
            internal Task SaveAsync(System.Threading.CancellationToken cancel)
            {
                return Owner.SaveTask(Owner.m_UIDLFile, Data);
            }
        }  

        public Windows.Foundation.IAsyncAction UpdateAync()
        {
            SaveContext task = new SaveContext();
            task.Owner = this;

            // 256 characters per entry is only a starting capacity; the builder still grows for
            // longer lines.
            System.Text.StringBuilder builder = new System.Text.StringBuilder(
                m_Items.Count * 256);

            for (int i = 0; i < m_Items.Count; i++)
            {
                UidlItem item = m_Items[i];
                // Removed entries are left out here, which is how soft deletes become permanent in
                // the file.
                if (!item.IsDeleted)
                {
                    builder.Append(item.ToString());
                    builder.Append("\r\n");
                }
            }

            byte[] arr = System.Text.Encoding.UTF8.GetBytes(builder.ToString());
            task.Data = arr;

            return AsyncInfo.Run(new Func<System.Threading.CancellationToken, Task>(task.SaveAsync));
        }

        /// <summary>
        /// Reconciles with the UIDL list the server reports now: every live entry for this account
        /// whose UIDL is absent from infos is removed. Entries for other accounts are untouched,
        /// and UIDLs in infos with no local entry are not added.
        /// </summary>
        public void SyncUIDL(MailServer server,
            [ReadOnlyArray] MailInfo[] infos)
        {
            string serverIdentifier = GetServerInfo(server);

            Dictionary<string, int> uidlindex = new Dictionary<string, int>();
            for (int i = 0; i < infos.Length; ++i)
            {
                string key = string.Format("{0} {1}",
                    serverIdentifier,
                    infos[i].UIDL);

                uidlindex[key] = i;
            }

            for (int i = 0; i < m_Items.Count; i++)
            {
                UidlItem item = m_Items[i];
                // The account match ignores case, but the key lookup below is case-sensitive on
                // the stored identifier.
                if (item.IsDeleted ||
                    string.Compare(item.ServerIdentifier, serverIdentifier, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }

                if (!uidlindex.ContainsKey(item.GlobalIdentifier))
                {
                    // item need be deleted
                    RemoveUIDL(item);
                    continue;
                }
            }
        }

        public UidlItem AddUIDL(MailServer server, string uidl, string localFile)
        {
            return AddUIDL(server, uidl, localFile, 0);
        }

        public UidlItem AddUIDL(MailServer server, string uidl, string localFile, int flags)
        {
            string serverIdentifier = GetServerInfo(server);
            string globalIdentifier = string.Format("{0} {1}",
                serverIdentifier,
                uidl);

            // check if already exists
            if (m_uidlMap.ContainsKey(globalIdentifier))
            {
                // An existing entry is returned unchanged; the localFile and flags passed in are
                // ignored.
                return m_uidlMap[globalIdentifier];
            }

            UidlItem itemToAdd =
                new UidlItem(serverIdentifier, uidl, localFile,
                            DateTime.Now, flags);

            // add item to list
            m_Items.Add(itemToAdd);

            m_uidlMap[itemToAdd.GlobalIdentifier] = itemToAdd;
            // Overwrites any earlier mapping for the same file, so the newest entry wins a file
            // lookup.
            m_fileMap[itemToAdd.LocalFileName] = itemToAdd;

            return itemToAdd;
        }

        public void RemoveUIDL(UidlItem itemToRemove)
        {
            UidlItem item;
            // Looks up by key rather than trusting the passed object, so the entry that gets
            // flagged is the indexed one.
            m_uidlMap.TryGetValue(itemToRemove.GlobalIdentifier, out item);
            if (item == null)
            {
                // Returning early when the key is gone keeps m_deleledCnt from counting the same
                // entry twice, which Count depends on.
                return;
            }

            item.IsDeleted = true;
            m_deleledCnt++;

            m_uidlMap.Remove(itemToRemove.GlobalIdentifier);
            // Removes the file mapping by name even if that name now maps to a different entry.
            m_fileMap.Remove(item.LocalFileName);
        }

        public void RemoveUIDL(MailServer server, string uidl)
        {
            string globalIdentifier = GetServerInfo(server) + " " + uidl;
            if (!m_uidlMap.ContainsKey(globalIdentifier))
            {
                return;
            }

            UidlItem item = m_uidlMap[globalIdentifier];
            item.IsDeleted = true;
            m_deleledCnt++;

            m_uidlMap.Remove(globalIdentifier);
            m_fileMap.Remove(item.LocalFileName);
        }

        public void Clear()
        {
            m_Items.Clear();
            m_uidlMap.Clear();
            m_fileMap.Clear();
            m_deleledCnt = 0;
        }

        public int Count
        {
            // Count of live entries, valid only while each removed entry is counted once in
            // m_deleledCnt.
            get { return m_Items.Count - m_deleledCnt; }
        }

        public UidlItem FindUIDL(MailServer server,
            string uidl)
        {
            string globalIdentifier = string.Format("{0} {1}",
                GetServerInfo(server),
                uidl);

            if (m_uidlMap.ContainsKey(globalIdentifier))
            {
                UidlItem item = m_uidlMap[globalIdentifier];
                if (item == null || item.IsDeleted)
                    return null;
                else
                    return item;
            }

            return null;
        }

        public UidlItem FindLocalFile(string fileName)
        {
            if (fileName == null)
                fileName = "";

            string file = fileName.ToLower();
            if (m_fileMap.ContainsKey(file))
            {
                UidlItem item = m_fileMap[file];
                if (item == null || item.IsDeleted)
                    return null;
                else
                    return item;
            }
            else
            {
                return null;
            }
        }

        Task LoadFileTask(System.Threading.CancellationToken cancel)
        {
            return LoadTask(m_UIDLFile);
        }

        private List<UidlItem> m_Items = new List<UidlItem>();
        /// <summary>
        /// Keyed by GlobalIdentifier; holds only entries that are not removed.
        /// </summary>
        private Dictionary<string, UidlItem> m_uidlMap =
            new Dictionary<string, UidlItem>();
        /// <summary>
        /// Keyed by lowercased local file name; holds only entries that are not removed.
        /// </summary>
        private Dictionary<string, UidlItem> m_fileMap =
            new Dictionary<string, UidlItem>();
        private string m_UIDLFile = "";
        /// <summary>
        /// Number of flagged entries still in m_Items; reset only by Clear.
        /// </summary>
        int m_deleledCnt = 0;
    }
}
