/*
 * Implements the IMAP4 side of the mail client agent: flag and folder maintenance, mailbox
 * listing, message download and message listing. Each public operation first calls CheckConnected,
 * then writes one IMAP command with SendCommand and reads the untagged reply lines with
 * CheckResponse, parsing them with ResponseParser. Message-level operations call
 * EnsureFolderSelected or GetMessageCount, which issues SELECT on CurrentFolder and sets
 * m_FolderSelected, so that UID commands run against a selected mailbox. Downloads hand the
 * literal bytes to m_IO directly between FreeBuff and AllocBuff so the line parser does not
 * consume message data.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Security;

namespace IxneVexMail
{
    internal partial class Imap4ClientAgent : IClientAgent
    {
        /// <summary>
        /// Sends the command only when info.Deleted is true, or when m_client._IMAP4UIDOnly is set
        /// whatever the mark. It then clears \Deleted on the server and in all three local copies
        /// of the state (Deleted, Flags, IMAP4MailFlags). The .SILENT form asks the server not to
        /// echo the new flags, so the local copies are updated by hand here.
        /// </summary>
        public void UpMailFlags(MailInfo info)
        {
            string body;

            CheckConnected();

            if (info.Deleted == false)
            {
                if (m_client._IMAP4UIDOnly == false)
                {
                    return;
                }
            }

            EnsureFolderSelected();

            body = string.Format("UID STORE {0} -FLAGS.SILENT (\\Deleted)", info.UIDL);

            SendCommand(body);

            CheckResponse();

            info.Deleted = false;

            info.Flags &= ~MailFlagsType.Deleted;

            info.IMAP4MailFlags = ModifyFlagContent(info.IMAP4MailFlags, "\\Deleted", false);
        }

        /// <summary>
        /// The path is quoted after PepUtil.ConvertChars. Any failure reply surfaces from
        /// CheckResponse rather than being caught.
        /// </summary>
        public void DeleteFolder(Imap4Folder folder)
        {
            CheckConnected();

            SendCommand(string.Format("DELETE \"{0}\"", PepUtil.ConvertChars(folder.ServerPath)));

            CheckResponse();
        }

        /// <summary>
        /// Issues LIST with the exact path as the pattern and treats any untagged reply line as
        /// existence. CheckConnected sits outside the try, so a missing connection still throws,
        /// but any exception from the send or the reply yields false.
        /// </summary>
        public bool FolderExist(Imap4Folder folder)
        {
            string command;

            CheckConnected();

            command = string.Format("LIST \"\" \"{0}\"", PepUtil.ConvertChars(folder.ServerPath));

            try
            {
                SendCommand(command);

                return CheckResponse().Length > 0;
            }
            catch
            {
                return false;
            }
        }

        #region IClientAgent Members

        /// <summary>
        /// EXPUNGE permanently removes the messages flagged \Deleted in the selected mailbox, which
        /// is why EnsureFolderSelected runs first.
        /// </summary>
        public void ExpungeFolder()
        {
            CheckConnected();

            EnsureFolderSelected();

            SendCommand("EXPUNGE");

            CheckResponse();
        }

        public CategoryCollection FetchMessageCategory(MailInfo info)
        {
            throw new MailServerException("BAD", "BAD IMAP protocol doesn't support the operation!");
        }

        public Imap4Folder[] GetPublicFolders()
        {
            throw new MailServerException("BAD", "BAD IMAP protocol doesn't support the operation!");
        }

        /// <summary>
        /// A MailServerException from LSUB gives an empty array, so GetMailboxes still returns
        /// folders, just with none marked as subscribed.
        /// </summary>
        private LiteralString[] GetSubscribedMailboxes()
        {
            try
            {
                SendCommand("LSUB \"\" \"*\"");

                return CheckResponse();
            }
            catch (MailServerException)
            {
                return new LiteralString[0];
            }
        }

        /// <summary>
        /// Builds a folder tree from LIST "*" and marks subscriptions from LSUB. The table is keyed
        /// case-insensitively by ServerPath, and the first entry for a path wins. Only folders with
        /// an empty ParentPath are returned; all others are attached to their parent's SubItems.
        /// </summary>
        public Imap4Folder[] GetMailboxes()
        {
            CheckConnected();

            var folderTable = new Dictionary<string, Imap4Folder>(StringComparer.OrdinalIgnoreCase);

            SendCommand("LIST \"\" \"*\"");

            LiteralString[] mailboxes = CheckResponse();

            int i;
            for (i = 0; i < mailboxes.Length; i++)
            {
                Imap4Folder folder;
                folder = ParseImap4Folder(mailboxes[i]);
                if (!folderTable.ContainsKey(folder.ServerPath))
                {
                    folderTable.Add(folder.ServerPath, folder);
                }
            }

            LiteralString[] subMailboxes = GetSubscribedMailboxes();

            for (i = 0; i < subMailboxes.Length; i++)
            {
                // An LSUB name that is not among the LIST results is ignored.
                string subPath = GetMailboxListedName(subMailboxes[i]);

                if (folderTable.ContainsKey(subPath))
                {
                     folderTable[subPath].Subscribed = true;
                }
            }
            
            List<Imap4Folder> decodedFolders = new List<Imap4Folder>();
            foreach (string path in folderTable.Keys)
            {
                Imap4Folder folder = folderTable[path];

                // No sub folder, just add
                if (String.IsNullOrEmpty(folder.ParentPath))
                {
                    if (String.Compare(folder.ServerPath, "Inbox", true) == 0)
                    {
                        folder.Inbox = true;
                    }
                    decodedFolders.Add(folder);
                    continue;
                }

                // Parents are shared objects in the table, so a child can be attached before or
                // after its parent is visited. A child whose parent path was not listed is dropped
                // from the result.
                if (folderTable.ContainsKey(folder.ParentPath))
                {
                    folderTable[folder.ParentPath].SubItems.Add(folder);
                }
            }

            return decodedFolders.ToArray();
        }

        /// <summary>
        /// Reads a line shaped like `* LIST (\HasChildren) "/" "Work"`: the tag, the LIST keyword,
        /// the attribute list, then the delimiter, which is skipped in favour of m_Delimiter, and
        /// finally the name.
        /// </summary>
        private Imap4Folder ParseImap4Folder(LiteralString resp)
        {
            ResponseParser parser = new ResponseParser(resp);

            parser.SkipTag();

            parser.Token();

            string[] folderInfo = parser.ReadList();

            parser.Token();

            Imap4Folder folder = new Imap4Folder((string)parser.Token().Value, m_Delimiter);

            StringBuilder sb = new StringBuilder();

            // If neither \HasChildren nor \HasNoChildren appears, m_bHasSubItems keeps the value
            // set by the constructor.
            for (int i = 0; i < folderInfo.Length; i++)
            {
                if (String.Compare(folderInfo[i], @"\Noselect", true) == 0)
                {
                    folder.NoSelect = true;
                }
                else if (String.Compare(folderInfo[i], @"\HasChildren", true) == 0)
                {
                    folder.m_bHasSubItems = true;
                }
                else if (String.Compare(folderInfo[i], @"\HasNoChildren", true) == 0)
                {
                    folder.m_bHasSubItems = false;
                }

                sb.Append(folderInfo[i]);
                sb.Append(" ");
            }

            // Attributes are space-joined and the trailing space is trimmed, e.g. ["\HasChildren",
            // "\Noselect"] gives "\HasChildren \Noselect".
            folder.IMAP4FolderFlags = sb.ToString().Trim();

            return folder;
        }

        /// <summary>
        /// Uses the same token walk as ParseImap4Folder and returns only the mailbox name, for LSUB
        /// lines.
        /// </summary>
        private string GetMailboxListedName(LiteralString resp)
        {
            ResponseParser parser = new ResponseParser(resp);

            parser.SkipTag();

            parser.Token();

            parser.ReadList();

            parser.Token();
            
            return (string)parser.Token().Value;
        }

        /// <summary>
        /// BODY.PEEK[] fetches the whole message without setting \Seen on the server.
        /// </summary>
        public Mail DownloadMail(MailInfo info)
        {
            ResponseParser responseParser = null;

            CheckConnected();

            EnsureFolderSelected();

            SendCommand(string.Format("UID FETCH {0} (UID BODY.PEEK[])", info.UIDL));

            responseParser = new ResponseParser(m_IO.AllocBuff(2048));

            // For a reply such as `* 12 FETCH (UID 5 BODY[] {4523}`, this skips `*`, the sequence
            // number and FETCH, then scans inside the list until the literal size token.
            responseParser.SkipTag();

            responseParser.Token();

            responseParser.Token();

            responseParser.EnterList();

            ResponseToken token = new ResponseToken(TokenType.NONE, null);

            while (token.Type != TokenType.ENV_DATA)
            {
                token = responseParser.NextToken();

                if (token.Type == TokenType.NONE)
                {
                    throw new MailServerException("BAD", "BAD unexpected FETCH response!");
                }
            }

            // The ENV_DATA value is the literal length, e.g. {4523} gives a 4523-byte array.
            byte[] data = new byte[(int)token.Value];

            // The line buffer is released so the raw literal bytes are read straight into data. It
            // is reallocated afterwards so CheckResponse can consume the closing parenthesis and
            // the tagged completion. This order is required.
            m_IO.FreeBuff();

            m_IO.ReceiveMailData(info, data, 0, data.Length);

            m_IO.AllocBuff(2048);

            CheckResponse();

            Mail ret = m_client.DecodeMailData(data);

            // Size is taken from the bytes received, replacing any value from the listing.
            info.Size = data.Length;

            return ret;
        }

        /// <summary>
        /// Always sends SELECT, even if a folder is already selected, and records the selection for
        /// later EnsureFolderSelected calls. It returns the first parsable EXISTS count, or 0 if
        /// none is found.
        /// </summary>
        public int GetMessageCount()
        {
            CheckConnected();
            
            int count;

            count = 0;

            SendCommand(string.Format("SELECT \"{0}\"", PepUtil.ConvertChars(CurrentFolder)));

            LiteralString[] respEntries = CheckResponse();

            m_FolderSelected = true;

            for (int i = 0; i < respEntries.Length; i++)
            {
                string entry = respEntries[i].ToString().ToUpper();

                int pos = entry.IndexOf(" EXISTS");

                if (pos == -1)
                {
                    continue;
                }

                // For "* 172 EXISTS", the text before " EXISTS" is "* 172", and the text after the
                // first space is "172".
                entry = entry.Substring(0, pos).Trim();

                pos = entry.IndexOf(' ');

                if (pos == -1)
                {
                    continue;
                }

                entry = entry.Substring(pos + 1);

                if (ClientAgentUtil.TryParseInt32(entry, out count))
                {
                    return count;
                }
            }

            return count;
        }

        /// <summary>
        /// Works like DownloadMail but fetches only the header section. It returns the raw bytes
        /// without decoding them and does not update info.Size.
        /// </summary>
        public byte[] DownloadMailHeader(MailInfo info)
        {
            ResponseParser responseParser = null;

            CheckConnected();

            EnsureFolderSelected();

            SendCommand(string.Format("UID FETCH {0} (UID BODY.PEEK[HEADER])", info.UIDL));

            responseParser = new ResponseParser(m_IO.AllocBuff(2048));

            responseParser.SkipTag();

            responseParser.Token();

            responseParser.Token();

            responseParser.EnterList();

            ResponseToken token = new ResponseToken(TokenType.NONE, null);

            while (token.Type != TokenType.ENV_DATA)
            {
                token = responseParser.NextToken();

                if (token.Type == TokenType.NONE)
                {
                    throw new MailServerException("BAD", "BAD unexpected FETCH response!");
                }
            }

            byte[] data = new byte[(int)token.Value];

            m_IO.FreeBuff();

            m_IO.ReceiveData(data, 0, data.Length, true);

            m_IO.AllocBuff(2048);

            CheckResponse();

            return data;
        }

        private MailInfo[] GetMailInfoListBySearchKey(string searchKey, bool bPop)
        {
            CheckConnected();

            List<string> uids = new List<string>();

            // CHARSET UTF-8 is declared only when m_Utf8 is set, so non-ASCII search values depend
            // on that setting.
            string command = m_Utf8 ? string.Format("UID SEARCH CHARSET UTF-8 {0}", searchKey) : string.Format("UID SEARCH {0}", searchKey);

            SendCommand(command);

            LiteralString[] respEntries = CheckResponse();

            for (int i = 0; i < respEntries.Length; i++)
            {
                ResponseParser parser = new ResponseParser(respEntries[i]);

                parser.SkipTag();

                // Only SEARCH lines are used, e.g. `* SEARCH 3 7 9`. Every ATOM token after the
                // keyword is collected as a UID.
                if (String.Compare(parser.Token().Value.ToString(), "SEARCH", true) != 0)
                {
                    continue;
                }

                while (true)
                {
                    ResponseToken token = parser.NextToken();

                    if (token.Type == TokenType.NONE)
                    {
                        break;
                    }

                    if (token.Type == TokenType.ATOM)
                    {
                        uids.Add((string)token.Value);
                    }
                }
            }

            return GetMailInfoList(uids.ToArray(), bPop);
        }

        /// <summary>
        /// In UID-only mode no command is sent: each UID becomes a MailInfo with only UIDL and a
        /// 1-based Index. An empty array returns an empty result either way.
        /// </summary>
        private MailInfo[] GetMailInfoList(string[] seqRange, bool bPop)
        {
            LiteralString[] respEntries;
            List<MailInfo> list = new List<MailInfo>();
            string command;

            if (m_client._IMAP4UIDOnly)
            {
                int i;

                for (i = 0; i < seqRange.Length; i++)
                {
                    MailInfo info = new MailInfo();

                    list.Add(info);

                    info.UIDL = seqRange[i];
                    info.Index = i + 1;
                }

                return list.ToArray();
            }

            // UIDs are sent in batches of at most 1024 per UID FETCH, e.g. 2500 UIDs go out as
            // 1024, 1024 and 452. The trailing comma is trimmed off each list.
            int segment_size = 1024;

            int rest = seqRange.Length;
            int start = 0;
            while (rest > 0)
            {
                command = "UID FETCH ";

                int numCount;
                if (rest > segment_size)
                {
                    numCount = segment_size;
                }
                else
                {
                    numCount = rest;
                }

                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < numCount; i++)
                {
                    sb.Append(seqRange[start++]);
                    sb.Append(",");
                }

                if (bPop)
                {
                    command += string.Format("{0} (UID RFC822.SIZE FLAGS ENVELOPE)", sb.ToString().Trim(new char[] { ' ', '\t', '\r', '\n', ',' }));
                }
                else
                {
                    command += string.Format("{0} (UID RFC822.SIZE FLAGS)", sb.ToString().Trim(new char[] { ' ', '\t', '\r', '\n', ',' }));
                }

                SendCommand(command);

                respEntries = CheckResponse();

                foreach (LiteralString entry in respEntries)
                {
                    MailInfo info = GetMailInfo(entry, bPop);

                    if (info == null)
                    {
                        continue;
                    }

                    // Index continues across batches from list.Count, and lines GetMailInfo
                    // rejects use no number.
                    info.Index = list.Count + 1;

                    list.Add(info);
                }

                sb.Remove(0, sb.Length);

                rest -= numCount;
            }

            return list.ToArray();
        }

        /// <summary>
        /// The public entry point for listing messages, without envelope data.
        /// </summary>
        public MailInfo[] GetMailInfosEx(GetMailInfosParamType enumType)
        {
            return GetMailInfoList(enumType, false);
        }

        private MailInfo[] GetMailInfoList(GetMailInfosParamType enumType, bool bPop)
        {
            CheckConnected();

            List<MailInfo> list = new List<MailInfo>();
            // GetMessageCount also performs the SELECT that the later FETCH depends on. An empty
            // mailbox returns at once without further commands.
            if (GetMessageCount() == 0)
            {
                return list.ToArray();
            }

            // Uses search key to get the UIDs
            string searchKey = enumType.GetSearchKey();

            // A search key takes precedence over the ranges; after it, SeqRange beats UIDRange,
            // and with neither, "1:*" lists every message by sequence number.
            if (!String.IsNullOrEmpty(searchKey))
            {
                return GetMailInfoListBySearchKey(searchKey, bPop);
            }

            string command = string.Format("FETCH 1:*");

            if (enumType.HasSeqRange)
            {
                command = string.Format("FETCH {0}", enumType.SeqRange);
            }
            else
            {
                if (enumType.HasUIDRange)
                {
                    command = string.Format("UID FETCH {0}", enumType.UIDRange);
                }
            }

            // Envelope data is requested whenever bPop is set. Otherwise UID-only mode fetches
            // just UIDs, while normal mode adds size and flags.
            if (bPop)
            {
                command += " (UID RFC822.SIZE FLAGS ENVELOPE)";
            }
            else
            {
                if (!m_client._IMAP4UIDOnly)
                {
                    command += " (UID RFC822.SIZE FLAGS)";
                }
                else
                {
                    command += " (UID)";
                }
            }

            SendCommand(command);

            LiteralString[] respEntries = CheckResponse();

            for (int i = 0; i < respEntries.Length; i++)
            {
                MailInfo info = GetMailInfo(respEntries[i], bPop);

                if (info != null)
                {
                    info.Index = list.Count + 1;
                    list.Add(info);
                }
            }

            return list.ToArray();
        }

        #endregion
    }
}
