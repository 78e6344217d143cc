/*
 * Keeps an in-memory index of downloaded messages, keyed by server plus UIDL and by local file
 * name, and saves it as one CSV line per record. LoadAsync clears the store, then parses the file
 * line by line through _SplitCSVWithHead and _AddItem. AddUIDL, RemoveUIDL and SyncUIDL change the
 * list and both dictionaries together, and UpdateAync writes the live records back through Save to
 * the path LoadAsync stored. Removal is soft: records stay in m_Items flagged as deleted, and
 * m_nRemoved counts them so Count reports only live ones. With the path still empty, Save throws,
 * so LoadAsync has to run before UpdateAync.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using System.Runtime.InteropServices.WindowsRuntime;
namespace IxneVexMail 
{
    public sealed class UIDLManager
    {
        /// <summary>
        /// Holds records in load and add order, deleted ones included; a removed record leaves both
        /// dictionaries but stays here.
        /// </summary>
        List<UIDLItem> m_Items = new List<UIDLItem>();
        Dictionary<string, UIDLItem> m_dictUIDLs = new Dictionary<string, UIDLItem>();
        /// <summary>
        /// Keys are lowercased local file names, matching what the UIDLItem constructor stores.
        /// </summary>
        Dictionary<string, UIDLItem> m_dictLocalFiles = new Dictionary<string, UIDLItem>();

        private string m_strFileName = "";
        /// <summary>
        /// Number of records flagged deleted in m_Items; Count subtracts it.
        /// </summary>
        private int m_nRemoved = 0;

        public UIDLManager()
        {

        }

        public string UIDLFile
        {
            get
            {
                return m_strFileName;
            }
        }

        private async Task LoadUIDLFile(string v)
        {
            try
            {
                // Any read or parse failure is swallowed by the catch below, so a missing or
                // unreadable file leaves an empty store instead of failing the load.
                string strContent = await LicenseChecker.ReadStringFromFileAsync(v, Encoding.UTF8);

                // Lines are split on LF and trimmed, so the CRLF endings written by UpdateAync
                // read back cleanly.
                foreach (var content in strContent.Split("\n".ToCharArray()))
                {
                    string line = content.Trim(" \r\n\t".ToCharArray());
                    _AddItem(line);
                }
            }
            catch
            {
            }
        }

        public IAsyncAction LoadAsync(string fileName)
        {
            // Clear and the path assignment run synchronously, before the asynchronous read
            // begins.
            Clear();
            m_strFileName = fileName;

            return AsyncInfo.Run(cancellationToken => LoadUIDLFile(m_strFileName)); 
        }


        private void _AddItem(string strItem)
        {
            string[] items = _SplitCSVWithHead(strItem);

            // Blank or malformed lines give fewer than five fields and are skipped.
            if (items.Length < 5)
                return;
           
            string serverId = items[0];
            string uidl = items[1];
            string localFile = items[2];
            DateTime dt = DateTime.Now;
            // If parsing fails, TryParse sets dt to DateTime.MinValue, so the Now value assigned
            // above does not survive; int.TryParse likewise sets 0.
            DateTime.TryParse(items[3], out dt);
            int nFlags = 0;
            int.TryParse(items[4], out nFlags);

            UIDLItem item = new UIDLItem(serverId, uidl, localFile, dt, nFlags);
            m_Items.Add(item);

            // The first record with a given key wins in each dictionary; a later duplicate is
            // still appended to m_Items.
            if (!m_dictUIDLs.ContainsKey(item.GlobalIdentifier))
            {
                m_dictUIDLs.Add(item.GlobalIdentifier, item);
            }

            if (!m_dictLocalFiles.ContainsKey(item.LocalFileName))
                m_dictLocalFiles.Add(item.LocalFileName, item);
        }

        /// <summary>
        /// Builds the store's server key. For example, server "Pop.Host", user "User1" and protocol
        /// value 1 give "pop.host#user1#1".
        /// </summary>
        static string _GetServerKey(MailServer server)
        {
            return string.Format("{0}#{1}#{2}", server.Server.ToLower(), server.User.ToLower(), (int)server.Protocol);
        }

        static bool _Contains(char[] chars, char c)
        {
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] == c)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Splits one line on commas or semicolons that are outside double quotes, then trims
        /// whitespace and quotes from the ends of each field. For example, "a,b","c",x yields a,b,
        /// then c, then x.
        /// </summary>
        static string[] _SplitCSVWithHead(string strItem)
        {
            List<string> items = new List<string>();

            var content = new StringBuilder();

            char cQ = '\u0022';

            char[] split = new char[] { ',', ';' };
            char[] trim2 = new char[] { ' ', '\t', '\r', '\n', '\u0022' };

            bool inQuotes = false;
            int i = 0;

            while (i < strItem.Length)
            {
                char aChar = strItem[i];
                i++;

                // The quote is kept in the field and only toggles whether separators count;
                // Trim(trim2) removes it later from the field's ends.
                if (aChar == cQ)
                {
                    content.Append(aChar);
                    inQuotes = !inQuotes;
                }
                else if (!inQuotes && _Contains(split, aChar))
                {
                    string strSection = content.ToString().Trim(trim2);
                    items.Add(strSection);

                    content.Length = 0;
                }
                else
                {
                    content.Append(aChar);
                }
            }

            // A trailing empty field is not added, so "a,b," gives two fields.
            if (content.Length > 0)
            {
                string strLast = content.ToString().Trim(trim2);
                items.Add(strLast);
            }

            return items.ToArray();
        }

        /// <summary>
        /// The path is split at its last slash or backslash to get the folder and the file name; a
        /// path with neither throws, and that error reaches the caller like any write failure.
        /// </summary>
        private async Task Save(string v, byte[] updated)
        {
            try
            {
                int nEnd = v.LastIndexOfAny("\\/".ToCharArray());
                string strParent = v.Substring(0, nEnd);
                string strName = v.Substring(nEnd + 1);

                var folder = await StorageFolder.GetFolderFromPathAsync(strParent);
                var file = await folder.CreateFileAsync(strName, CreationCollisionOption.ReplaceExisting);
                var stream = await file.OpenStreamForWriteAsync();

                using(stream)
                {
                    stream.Write(updated, 0, updated.Length);
                    stream.Dispose();
                }
            }
            catch
            {
                throw;
            }
        }


        public IAsyncAction UpdateAync()
        {
            // Serializes at call time, so changes made after this call do not reach this write.
            StringBuilder sb = new StringBuilder(m_Items.Count * 256);

            for (int i = 0; i < m_Items.Count; i++)
            {
                var item = m_Items[i];
                if (item.isDeleted)
                    continue;

                sb.Append(item.ToString());
                sb.Append("\r\n");
            }

            var updated = Encoding.UTF8.GetBytes(sb.ToString());

            // The byte snapshot is captured here; the file is written when the returned action
            // runs.
            return AsyncInfo.Run(cancellationToken => Save(m_strFileName, updated));
        }

        /// <summary>
        /// Soft-removes every live record for this server whose UIDL is absent from the server's
        /// current list. Records of other servers are left alone.
        /// </summary>
        public void SyncUIDL(MailServer server, [ReadOnlyArray()] MailInfo[] infos)
        {
            var key = _GetServerKey(server);
            Dictionary<string, int> serverDict = new Dictionary<string, int>();

            for (int i = 0; i < infos.Length; i++)
            {
                // Must match the GlobalIdentifier format from UIDLItem: the key, a space, then the
                // UIDL.
                string uidl = string.Format("{0} {1}", key, infos[i].UIDL);
                serverDict[uidl] = i;
            }

            for (int i = 0; i < m_Items.Count; i++)
            {
                UIDLItem item = m_Items[i];

                if (item.isDeleted)
                    continue;

                // The server part is compared ignoring case, but the dictionary lookup below is
                // case-sensitive.
                if (string.Compare(item.ServerIdentifier, key, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }

                if (serverDict.ContainsKey(item.GlobalIdentifier))
                    continue;
                else
                {
                    // RemoveUIDL only flags the record and leaves m_Items unchanged, so this loop
                    // can keep indexing it.
                    RemoveUIDL(item);
                }
            }
        }

        public UIDLItem AddUIDL(MailServer server, string uidl, string localFile)
        {
            return AddUIDL(server, uidl, localFile, 0);
        }

        public UIDLItem AddUIDL(MailServer server, string uidl, string localFile, int flags)
        {
            string key = _GetServerKey(server);
            string gUIDL = string.Format("{0} {1}", key, uidl);

            // An existing live record is returned unchanged, and the localFile and flags passed in
            // are ignored.
            if (m_dictUIDLs.ContainsKey(gUIDL))
            {
                return m_dictUIDLs[gUIDL];
            }
            else
            {
                var newItem = new UIDLItem(key, uidl, localFile, DateTime.Now, flags);
                m_Items.Add(newItem);
                m_dictUIDLs[newItem.GlobalIdentifier] = newItem;
                // Overwrites any earlier entry for the same lowercased file name.
                m_dictLocalFiles[newItem.LocalFileName] = newItem;
                return newItem;
            }
        }

        /// <summary>
        /// Looks up by GlobalIdentifier, so the stored record is flagged even when a different
        /// instance with the same identifier is passed.
        /// </summary>
        public void RemoveUIDL(UIDLItem itemToRemove)
        {
            string gUIDL = itemToRemove.GlobalIdentifier;

            // A second removal of the same key returns here, so m_nRemoved counts each record only
            // once.
            if (!m_dictUIDLs.ContainsKey(gUIDL))
                return;

            UIDLItem item = m_dictUIDLs[gUIDL];

            if (item == null)
                return;

            item.isDeleted = true;
            m_nRemoved++;

            m_dictUIDLs.Remove(gUIDL);

            m_dictLocalFiles.Remove(item.LocalFileName);
        }

        public void RemoveUIDL(MailServer server, string uidl)
        {
            string key = _GetServerKey(server);
            string gUIDL = string.Format("{0} {1}", key, uidl);

            if (!m_dictUIDLs.ContainsKey(gUIDL))
                return;

            UIDLItem item = m_dictUIDLs[gUIDL];

            item.isDeleted = true;
            m_nRemoved++;

            m_dictUIDLs.Remove(gUIDL);

            m_dictLocalFiles.Remove(item.LocalFileName);
        }

        /// <summary>
        /// Keeps m_strFileName, so a later UpdateAync still writes to the path from the last load.
        /// </summary>
        public void Clear()
        {
            m_Items.Clear();
            m_dictUIDLs.Clear();
            m_dictLocalFiles.Clear();
            m_nRemoved = 0;
        }

        public int Count
        {
            get
            {
                // Live records only, for example five loaded, two removed gives 3.
                return m_Items.Count - m_nRemoved;
            }
        }

        public UIDLItem FindUIDL(MailServer server, string uidl)
        {
            string key = _GetServerKey(server);
            string gUIDL = string.Format("{0} {1}", key, uidl);

            if (m_dictUIDLs.ContainsKey(gUIDL))
            {
                var item = m_dictUIDLs[gUIDL];
                if (item == null)
                    return null;

                // Deleted records normally leave the dictionary already; this check also hides any
                // that remain.
                if (item.isDeleted)
                    return null;

                return item;
            }

            return null;
        }

        public UIDLItem FindLocalFile(string fileName)
        {
            string lwrFileName = fileName;

            // A null name is looked up as the empty string.
            if (fileName != null)
            {
                lwrFileName = fileName.ToLower();
            }
            else
            {
                lwrFileName = "";
            }

            if (m_dictLocalFiles.ContainsKey(lwrFileName))
            {
                var item = m_dictLocalFiles[lwrFileName];
                if (item == null)
                    return null;

                if (item.isDeleted)
                    return null;

                return item;
            }

            return null;
        }
    }
}
