/*
 * Keeps a persistent record of which mail messages, identified by server and UIDL, have already
 * been downloaded and to which local file. UidlEntry holds one record and serialises itself as a
 * quoted comma-separated line; UidlStore loads such lines from a file, indexes them by "server
 * uidl" key and by lower-cased local file name, and writes the surviving records back. Removal is
 * a soft delete: entries are flagged and dropped from both indexes but stay in the list until
 * Clear or LoadAsync. SyncUIDL compares a server's current message list with the store and removes
 * records for messages no longer present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;
using System.IO;

namespace IxneVexMail
{
    /// <summary>
    /// One download record; GlobalIdentifier is the key UidlStore uses in its UIDL index.
    /// </summary>
    internal sealed class UidlEntry : IUIDLItem
    {
        /// <summary>
        /// Soft-delete flag set by UidlStore's remove methods; flagged entries are skipped when
        /// saving and when looking up.
        /// </summary>
        internal bool isDeleted;
        int m_flags;
        string m_uidl = "";
        string m_server = "";
        string m_globalIdentifier = "";
        string m_localFile = "";
        DateTimeOffset m_downloadTime = DateTime.Now;

        public UidlEntry() { }

        public UidlEntry(string server, string uidl, string localFile, DateTimeOffset downloadTime, int flags)
        {
            m_server = server;
            m_uidl = uidl;
            // Stored lower-cased so that FindLocalFile, which lower-cases its argument, matches
            // regardless of case; a null localFile throws here.
            m_localFile = localFile.ToLower();
            m_downloadTime = downloadTime;
            m_flags = flags;
            // Key is server and UIDL joined by one space, e.g. server "pop.host#user1#1" and UIDL
            // "ab12" give "pop.host#user1#1 ab12".
            m_globalIdentifier = string.Format("{0} {1}", server, uidl);
        }

        public string UIDL
        {
            get
            {
                return m_uidl;
            }
        }

        public string ServerIdentifier
        {
            get
            {
                return m_server;
            }
        }

        public string GlobalIdentifier
        {
            get
            {
                return m_globalIdentifier;
            }
        }


        public string FileName
        {
            get
            {
                return m_localFile;
            }
        }

        public string LocalFileName
        {
            get
            {
                return m_localFile;
            }
        }

        public System.DateTimeOffset DownloadTime
        {
            get
            {
                return m_downloadTime;
            }
            set
            {
                m_downloadTime = value;
            }
        }

        public int Flags
        {
            get
            {
                return m_flags;
            }

            set
            {
                m_flags = value;
            }
        }


        /// <summary>
        /// Produces the line format ParseUIDL reads back: server, UIDL, file and time quoted, flags
        /// unquoted, with the time written as "yyyy-MM-dd HH:mm:ss".
        /// </summary>
        public override String ToString()
        {
            return string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",{4}",
                ServerIdentifier, UIDL,
                LocalFileName, DownloadTime.ToString("yyyy-MM-dd HH:mm:ss"),
                Flags);
        }
    }

    /// <summary>
    /// In-memory UIDL database backed by a text file with one record per line.
    /// </summary>
    internal sealed class UidlStore : IUIDLManager
    {
        /// <summary>
        /// Every entry loaded or added, including soft-deleted ones and duplicates read from the
        /// file.
        /// </summary>
        private List<UidlEntry> m_infos = new List<UidlEntry>();
        private Dictionary<string, UidlEntry> m_uidlMap = new Dictionary<string, UidlEntry>();
        /// <summary>
        /// Keyed by lower-cased local file name, because UidlEntry lower-cases it.
        /// </summary>
        private Dictionary<string, UidlEntry> m_fileNameMap = new Dictionary<string, UidlEntry>();
        private string m_uidlFile = "";
        /// <summary>
        /// Number of soft-deleted entries still in m_infos, subtracted in Count.
        /// </summary>
        private int m_removedCount = 0;

        public string UIDLFile
        {
            get
            {
                return m_uidlFile;
            }
        }


        /// <summary>
        /// Any read or parse exception is swallowed, leaving whatever lines were parsed before the
        /// failure.
        /// </summary>
        async Task ParseFileAsync(string fileName)
        {
            try
            {
                string content = await LicenseChecker.ReadStringFromFileAsync(fileName, System.Text.Encoding.UTF8);
                var lines = content.Split("\n".ToCharArray());
                foreach (var line in lines)
                {
                    // Removes the '\r' left by CRLF line endings after splitting on '\n'.
                    string item = line.Trim(" \r\n\t".ToCharArray());
                    ParseUIDL(item);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lines with fewer than five fields, such as blank lines, are ignored.
        /// </summary>
        private void ParseUIDL(string uidl)
        {
            string[] items = ParseLine(uidl);
            if (items.Length < 5)
                return;
            string server = items[0];
            string user = items[1];
            string injectedFile = items[2];
            // The second field holds the message UIDL.
            string serial = user;
            DateTime downloadTime = DateTime.Now;
            // If parsing fails, TryParse sets the out value to DateTime.MinValue; likewise a bad
            // flags field becomes 0.
            DateTime.TryParse(items[3], out downloadTime);
            int flags = 0;
            int.TryParse(items[4], out flags);

            UidlEntry info = new UidlEntry(server, serial, injectedFile,
                downloadTime, flags);
            m_infos.Add(info);

            // Duplicate keys keep the first entry in each index, though every line is appended to
            // m_infos.
            if (!m_uidlMap.ContainsKey(info.GlobalIdentifier))
            {
                m_uidlMap.Add(info.GlobalIdentifier, info);
            }

            if (m_fileNameMap.ContainsKey(info.LocalFileName))
                return;

            m_fileNameMap.Add(info.LocalFileName, info);
        }

        /// <summary>
        /// Builds the server part of every key, e.g. server "Pop.Host", user "User1", protocol
        /// value 1 give "pop.host#user1#1".
        /// </summary>
        private static string GetGlobalIdentifier(AccountSettings server)
        {
            return string.Format("{0}#{1}#{2}",
                    server.Server.ToLower(),
                    server.User.ToLower(),
                    (int)server.Protocol);
        }

        static bool IsChar(char[] a, char s)
        {
            foreach (char t in a)
            {
                if (t == s)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Splits on ',' or ';' outside double quotes; quotes are kept while scanning so separators
        /// inside them stay part of the field, then trimmed from each field's ends.
        /// </summary>
        static string[] ParseLine(string line)
        {
            List<string> args = new List<string>();
            StringBuilder sb = new StringBuilder();
            // The outer loop runs once, for the double-quote character.
            foreach (char ch in "\"".ToCharArray())
            {
                bool bIsInQuoted = false;
                for (int i = 0; i < line.Length; i++)
                {
                    char c = line[i];
                    if (c == ch)
                    {
                        sb.Append(c);
                        bIsInQuoted = !bIsInQuoted;
                        continue;
                    }
                    else if (!bIsInQuoted && IsChar(",;".ToCharArray(), c))
                    {
                        if (IsChar(",;".ToCharArray(), c) == false)
                            sb.Append(c);
                        // Empty fields between adjacent separators are still added, keeping field
                        // positions stable.
                        string token = sb.ToString().Trim(" \t\r\n\"".ToCharArray());
                        args.Add(token);
                        sb.Length = 0;
                        continue;
                    }

                    sb.Append(c);
                }

                // A final field is added only if non-empty, so a trailing separator yields no
                // extra empty field.
                if (sb.Length > 0)
                {
                    string item = sb.ToString().Trim(" \t\r\n\"".ToCharArray());
                    args.Add(item);
                }
            }

            return args.ToArray();
        }


        /// <summary>
        /// Failures such as a missing folder are swallowed and nothing is written.
        /// </summary>
        async Task WriteToFileAsync(string fileName, byte[] content)
        {
            try
            {
                // A path with no '\' or '/' gives -1 here, so Substring throws and the write is
                // silently skipped.
                int idxFolder = fileName.LastIndexOfAny("\\/".ToCharArray());
                string folderPath = fileName.Substring(0, idxFolder);
                string name = fileName.Substring(idxFolder + 1);

                StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(folderPath);
                // ReplaceExisting makes each save overwrite the whole file.
                StorageFile fileObject = await folder.CreateFileAsync(name, CreationCollisionOption.ReplaceExisting);
                using (var s = await fileObject.OpenStreamForWriteAsync())
                {
                    s.Write(content, 0, content.Length);
                    s.Dispose();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// The path is recorded and the store cleared synchronously, before the returned action
        /// starts reading.
        /// </summary>
        public Windows.Foundation.IAsyncAction LoadAsync(string fileName)
        {
            m_uidlFile = fileName;
            this.Clear();

            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) =>
            {
                return ParseFileAsync(m_uidlFile);
            });
        }

        /// <summary>
        /// The file content is built now, so changes made after this call are not part of that
        /// save.
        /// </summary>
        public Windows.Foundation.IAsyncAction UpdateAync()
        {
            var self = this;
            System.Text.StringBuilder sb = new System.Text.StringBuilder(m_infos.Count * 256);
            foreach (UidlEntry info in m_infos)
            {
                // Soft-deleted entries are left out, so they disappear from the file on the next
                // load.
                if (info.isDeleted)
                    continue;

                sb.Append(info.ToString());
                sb.Append("\r\n");
            }

            byte[] content = System.Text.UTF8Encoding.UTF8.GetBytes(sb.ToString());
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) =>
            {
                return self.WriteToFileAsync(self.m_uidlFile, content);
            });
        }

        /// <summary>
        /// Call with the full current message list for the account; any stored, non-deleted entry
        /// of that account whose UIDL is absent from infos is removed.
        /// </summary>
        public void SyncUIDL(AccountSettings server, [System.Runtime.InteropServices.WindowsRuntime.ReadOnlyArray] MailInfo[] infos)
        {
            string serverIdentifier = GetGlobalIdentifier(server);
            Dictionary<string, int> arrIdx = new Dictionary<string, int>();
            for (int i = 0; i < infos.Length; i++)
            {
                string key = string.Format("{0} {1}", serverIdentifier, infos[i].UIDL);
                // Only the key set is used; the stored index value is not read.
                arrIdx[key] = i;
            }

            for (int i = 0; i < m_infos.Count; i++)
            {
                UidlEntry info = m_infos[i];
                // Entries of other accounts are left untouched; the account match ignores case.
                if (info.isDeleted || (string.Compare(info.ServerIdentifier, serverIdentifier, StringComparison.OrdinalIgnoreCase) != 0))
                    continue;

                if (arrIdx.ContainsKey(info.GlobalIdentifier))
                    continue;

                // RemoveUIDL does not shrink m_infos, so the index loop stays valid.
                this.RemoveUIDL(info);
            }
        }

        public UidlEntry AddUIDL(AccountSettings server, string uidl, string localFile)
        {
            return AddUIDL(server, uidl, localFile, 0);
        }

        /// <summary>
        /// If the key already exists, the existing entry is returned unchanged and the given file
        /// and flags are ignored.
        /// </summary>
        public UidlEntry AddUIDL(AccountSettings server, string uidl, string localFile, int flags)
        {
            string serverIdentifier = GetGlobalIdentifier(server);
            string key = string.Format("{0} {1}", serverIdentifier, uidl);
            if (m_uidlMap.ContainsKey(key))
                return m_uidlMap[key];

            UidlEntry info = new UidlEntry(serverIdentifier, uidl, localFile, DateTime.Now, flags);
            m_infos.Add(info);
            // Indexer assignment lets a new entry replace any earlier mapping for the same local
            // file name.
            m_uidlMap[info.GlobalIdentifier] = info;
            m_fileNameMap[info.LocalFileName] = info;
            return info;
        }

        /// <summary>
        /// Looks up by the entry's key and removes whatever entry that key maps to; unknown keys do
        /// nothing.
        /// </summary>
        public void RemoveUIDL(UidlEntry itemToRemove)
        {
            string key = itemToRemove.GlobalIdentifier;
            UidlEntry info = null;
            if (m_uidlMap.ContainsKey(key))
            {
                info = m_uidlMap[key];
            }

            if (info == null)
                return;

            info.isDeleted = true;
            m_removedCount++;
            m_uidlMap.Remove(key);
            m_fileNameMap.Remove(info.LocalFileName);
        }

        /// <summary>
        /// Same soft delete as above, addressed by account and UIDL.
        /// </summary>
        public void RemoveUIDL(AccountSettings server, string uidl)
        {
            string key = string.Format("{0} {1}", GetGlobalIdentifier(server), uidl);
            if (!m_uidlMap.ContainsKey(key))
                return;

            UidlEntry info = m_uidlMap[key];
            info.isDeleted = true;
            m_removedCount++;
            m_uidlMap.Remove(key);
            m_fileNameMap.Remove(info.LocalFileName);
        }


        /// <summary>
        /// Also resets the removed count so Count returns to zero.
        /// </summary>
        public void Clear()
        {
            m_infos.Clear();
            m_uidlMap.Clear();
            m_fileNameMap.Clear();
            m_removedCount = 0;
        }

        /// <summary>
        /// Counts live entries, e.g. ten loaded with three removed gives 7.
        /// </summary>
        public int Count
        {
            get
            {
                return m_infos.Count - m_removedCount;
            }
        }

        /// <summary>
        /// Returns null when the key is unknown or the entry is soft-deleted.
        /// </summary>
        public UidlEntry FindUIDL(AccountSettings server, string uidl)
        {
            string key = string.Format("{0} {1}", GetGlobalIdentifier(server), uidl);

            if (!m_uidlMap.ContainsKey(key))
                return null;

            UidlEntry info = m_uidlMap[key];
            if (info == null)
                return null;

            if (info.isDeleted)
                return null;

            return info;
        }

        public UidlEntry FindLocalFile(string fileName)
        {
            // A null name is looked up as the empty string.
            string key = fileName;
            if (fileName != null)
                key = fileName.ToLower();
            else
                key = "";

            if (!m_fileNameMap.ContainsKey(key))
                return null;

            UidlEntry info = m_fileNameMap[key];
            if (info == null)
                return null;

            if (info.isDeleted)
                return null;

            return info;
        }

    }
}
