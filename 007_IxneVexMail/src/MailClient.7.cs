/*
 * Builds and caches a mailbox's folder list, and checks, inspects or records a chosen folder, with
 * a separate path for each protocol. The refresh method fills the shared folders and
 * subscribedFolders lists and sets foldersRefreshed, so later calls reuse the cache until that
 * flag is cleared. For IMAP, each command gets a tag from NextCommandTag. The command text is
 * stored in lastCommand and passed to LoginAsync, then ExecuteCommandAsync is awaited with the
 * same tag to get the response. GetFoldersAsync runs the refresh first and returns a copy of the
 * subscribed list.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.Foundation;

namespace IxneVexMail
{
    internal sealed partial class MailClient : ClientBase
    {
        private async Task LogErrorAsync(object sender, Exception error)
        {
            // The cached result is reused. Because foldersRefreshed is only set on success, a call
            // that throws part way leaves the lists cleared or partly filled, and the next call
            // rebuilds them.
            if (foldersRefreshed)
            {
                return;
            }

            // POP3 has no folder list, so the lists are left untouched and the refresh is marked
            // done.
            if (currentServer.Protocol == ProtocolType.Pop3)
            {
                foldersRefreshed = true;
                return;
            }

            folders.Clear();
            subscribedFolders.Clear();

            if (currentServer.Protocol == ProtocolType.ExchangeEWS)
            {
                // With connectedState set the filter is MailFilter.None, otherwise MailFilter.All.
                // The returned list replaces subscribedFolders, and folders stays empty.
                subscribedFolders = await ListMailsFilteredAsync(currentServer, "", null, connectedState ? MailFilter.None : MailFilter.All);
                foldersRefreshed = true;
                return;
            }

            if (currentServer.Protocol == ProtocolType.ExchangeWebDAV)
            {
                subscribedFolders = await ListMailsAsync(currentServer, "", null, connectedState ? MailFilter.None : MailFilter.All);
                foldersRefreshed = true;
                return;
            }

            // The tag is "A" plus the counter padded to four digits, so counter 7 gives "A0007".
            string tag = String.Format("A{0}", NextCommandTag().ToString("d4"));
            lastCommand = $"{tag} LIST \"\" \"*\"\r\n";
            await LoginAsync(lastCommand);
            ImapResponse response = await ExecuteCommandAsync(tag);
            if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new ServerException("0", response.Value);
            }

            string[] args = response.Value.Split('\n');
            int nLines = args.Length;
            String strTempLine = "";
            // The last element from the split is skipped. strTempLine carries text across lines so
            // that one entry split over several lines is joined before parsing.
            for (int i = 0; i < nLines - 1; i++)
            {
                String strTrimedLine = args[i].TrimEnd("\r\n".ToCharArray());

                int nASCII = -1;
                // When a literal size is reported, only that many leading characters of the line
                // are kept, and the loop moves on to append the next line before tokenizing.
                if (TryParseLiteralSize(strTrimedLine, ref nASCII))
                {
                    strTrimedLine = strTrimedLine.Substring(0, nASCII);
                    strTempLine += strTrimedLine;
                    continue;
                }
                else
                {
                    strTempLine += strTrimedLine;
                }
                string[] token = SplitArguments(strTempLine);
                // An accumulated line with fewer than five tokens is dropped and the buffer is
                // reset.
                if (token.Length < 5)
                {
                    strTempLine = "";
                    continue;
                }

                string sAttributes = token[2];

                string sFolder = token[4].Trim("\"".ToCharArray());
                // With more than five tokens, the name runs from the last occurrence of token 4 to
                // the end of the line, so a name broken into several tokens is kept whole.
                if (token.Length > 5)
                {
                    int pos = strTempLine.LastIndexOf(sFolder);
                    if (pos != -1)
                    {
                        sFolder = strTempLine.Substring(pos).Trim("\"".ToCharArray());
                    }
                }

                strTempLine = "";

                // When isCancelled is set, doubled backslashes are collapsed. The commands below
                // double them again when sending a path.
                if (isCancelled)
                {
                    // \ will act as escape character too
                    sFolder = sFolder.Replace("\\\\", "\\");
                }

                string sName = DecodeMailboxName(sFolder, IntPtr.Zero, null);

                //empty folder name, do not add
                if (sName.Length == 0)
                {
                    continue;
                }

                string sDisplayName = sFolder;

                if (sDisplayName.Length > 0)
                {
                    if (sDisplayName[0] == '"')
                    {
                        sDisplayName = sDisplayName.Trim("\"".ToCharArray());
                    }
                }

                // The short name is the text after the last delimiter. With '/' as the delimiter,
                // "INBOX/Work" gives "Work", while "INBOX/" (delimiter at the end) and "INBOX"
                // keep the whole name.
                int nChar = sName.LastIndexOf(folderDelimiter);

                string sShortName = sName;
                if (nChar != -1)
                {
                    if (nChar != (sName.Length - 1))
                    {
                        sShortName = sName.Substring(nChar + 1);
                    }
                }

                MailFolder folder = new MailFolder();
                folder.DisplayName = sDisplayName;
                folder.Separator = folderDelimiter;
                folder.Attributes = sAttributes;
                folder.ServerName = sName;
                folder.Name = sShortName;

                // The attribute check is case-insensitive because the attributes are upper-cased
                // before the search.
                if (folder.Attributes.ToUpper().IndexOf("NOSELECT") != -1)
                {
                    folder.NoSelect = true;
                }

                folders.Add(folder);
            }

            tag = String.Format("A{0}", NextCommandTag().ToString("d4"));
            lastCommand = $"{tag} LSUB \"\" \"*\"\r\n";
            await LoginAsync(lastCommand);

            response = await ExecuteCommandAsync(tag);
            if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new ServerException("0", response.Value);
            }
            args = response.Value.Split('\n');
            nLines = args.Length;

            // Only folders added by LIST are searched. A subscribed name with no LIST entry sets
            // no flag and adds no folder.
            int nTotal = folders.Count;

            strTempLine = "";

            for (int i = 0; i < nLines - 1; i++)
            {
                String temp = args[i].TrimEnd("\r\n".ToCharArray());

                int nASCII = -1;
                if (TryParseLiteralSize(temp, ref nASCII))
                {
                    temp = temp.Substring(0, nASCII);
                    strTempLine += temp;
                    continue;
                }
                else
                {
                    strTempLine += temp;
                }

                string[] token = SplitArguments(strTempLine);
                if (token.Length < 5)
                {
                    strTempLine = "";
                    continue;
                }

                string sFolder = token[4].Trim("\"".ToCharArray());
                if (token.Length > 5)
                {
                    int pos = strTempLine.LastIndexOf(sFolder);
                    if (pos != -1)
                    {
                        sFolder = strTempLine.Substring(pos).Trim("\"".ToCharArray());
                    }
                }

                strTempLine = "";

                if (isCancelled)
                {
                    // \ will act as escape character too
                    sFolder = sFolder.Replace("\\\\", "\\");
                }

                string sName = DecodeMailboxName(sFolder, IntPtr.Zero, null);

                for (int j = 0; j < nTotal; j++)
                {
                    MailFolder folder = folders[j];
                    // Matching is case-insensitive, and only the first match is flagged.
                    if (String.Compare(folder.FullPath, sName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        folder.LSUB = true;
                        break;
                    }
                }
            }
            // This runs after the LSUB flags are set, so subscribedFolders is built from the
            // complete, flagged list.
            CollectSubFolders(folders, subscribedFolders, "");
            foldersRefreshed = true;
        }

        internal async Task<IList<MailFolder>> GetFoldersAsync()
        {
            // Both arguments are null because the refresh reads neither of them.
            await LogErrorAsync(null, null);
            int total = subscribedFolders.Count;
            // The caller gets a new list, so changing it does not alter the cached
            // subscribedFolders.
            var ret = new List<MailFolder>();
            for (int i = 0; i < total; i++)
            {
                ret.Add(subscribedFolders[i]);
            }
            return ret;
        }

        private async Task<bool> FolderExistsAsync(MailFolder folder)
        {
            if (currentServer.Protocol == ProtocolType.Pop3)
            {
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            // For EWS and WebDAV, the folder counts as existing when the call completes and as
            // missing when it throws any exception.
            if (currentServer.Protocol == ProtocolType.ExchangeEWS)
            {
                try
                {
                    await RemoveMailAsync(folder);
                    return true;
                }
                catch (Exception)
                {
                }
                return false;
            }

            if (currentServer.Protocol == ProtocolType.ExchangeWebDAV)
            {
                try
                {
                    await UpdateMailAsync(folder);
                    return true;
                }
                catch (Exception)
                {
                }
                return false;
            }

            string tag = String.Format("A{0}", NextCommandTag().ToString("d4"));
            string sServerPath = folder.ServerPath;
            // When isCancelled is set, backslashes in the path are doubled before sending.
            if (isCancelled)
            {
                lastCommand = String.Format("{0} LIST \"\" \"{1}\"\r\n", tag, sServerPath.Replace("\\", "\\\\"));
            }
            else
            {
                lastCommand = String.Format("{0} LIST \"\" \"{1}\"\r\n", tag, sServerPath);
            }
            await LoginAsync(lastCommand);
            ImapResponse response = await ExecuteCommandAsync(tag);
            // The result is true only when the response text starts with an untagged '*' line,
            // that is, the server listed a matching mailbox.
            return response.Value[0] == '*';
        }

        private async Task<string> GetFolderUidAsync(MailFolder folder)
        {
            // Only IMAP4 is accepted, so EWS and WebDAV fail here too.
            if (currentServer.Protocol != ProtocolType.Imap4)
            {
                throw new ServerException("0", "-ERR POP3/EWS/WebDAV protocol doesn't support the operation!");
            }

            string tag = String.Format("A{0}", NextCommandTag().ToString("d4"));
            if (isCancelled)
            {
                lastCommand = String.Format("{0} SELECT \"{1}\"\r\n", tag, folder.ServerPath.Replace("\\", "\\\\"));
            }
            else
            {
                lastCommand = String.Format("{0} SELECT \"{1}\"\r\n", tag, folder.ServerPath);
            }
            await LoginAsync(lastCommand);
            ImapResponse response = await ExecuteCommandAsync(tag);
            if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new ServerException("0", response.Value);
            }

            string sUid = "";
            // isClosing is cleared only after the SELECT succeeds, and is left as it was when the
            // response is not OK.
            isClosing = false;
            int pos = response.Value.IndexOf("UIDVALIDITY");
            if (pos == -1)
            {
                return sUid;
            }

            // The value is the token after "UIDVALIDITY", cut at the first ']', ')', space or line
            // break. For example, "[UIDVALIDITY 12345] ok" gives "12345". An empty string is
            // returned when the keyword or any terminator is missing.
            sUid = response.Value.Substring(pos + "UIDVALIDITY".Length).Trim(" \t\r\n".ToCharArray());
            pos = sUid.IndexOfAny("])\r\n\t ".ToCharArray());
            if (pos == -1)
            {
                sUid = "";
            }
            else
            {
                sUid = sUid.Substring(0, pos).Trim(" \t\r\n])".ToCharArray());
            }
            return sUid;
        }

        private async Task SelectFolderInternalAsync(MailFolder folder)
        {
            if (currentServer.Protocol == ProtocolType.Pop3)
            {
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            // These three flags are reset before any protocol branch, so they are cleared even
            // when the IMAP command below fails.
            autoLogin = false;
            isClosing = false;
            isAuthenticated = false;

            if (currentServer.Protocol == ProtocolType.ExchangeEWS || currentServer.Protocol == ProtocolType.ExchangeWebDAV)
            {
                // EWS and WebDAV make no server call. The folder's UID becomes defaultFolder, and
                // isAuthenticated takes its EWSPublicFolder flag.
                selectedFolder = folder.FullPath;
                defaultFolder = folder.UID;
                isAuthenticated = folder.EWSPublicFolder;
                return;
            }

            // For IMAP, the path is checked with a LIST command. selectedFolder and defaultFolder
            // change only after an OK reply, and a non-OK reply throws with them unchanged.
            string tag = String.Format("A{0}", NextCommandTag().ToString("d4"));
            string sServerPath = folder.ServerPath;
            if (isCancelled)
            {
                lastCommand = String.Format("{0} LIST \"\" \"{1}\"\r\n", tag, sServerPath.Replace("\\", "\\\\"));
            }
            else
            {
                lastCommand = String.Format("{0} LIST \"\" \"{1}\"\r\n", tag, sServerPath);
            }
            await LoginAsync(lastCommand);
            ImapResponse response = await ExecuteCommandAsync(tag);
            if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new ServerException("0", response.Value);
            }

            selectedFolder = folder.FullPath;
            defaultFolder = folder.ServerPath;
        }
    }
}
