/*
 * Builds and queries the client's folder cache across the POP3, IMAP4, Exchange EWS and Exchange
 * WebDAV protocols. HandleErrorAsync refills the cache at most once, guarded by the
 * folderRefreshPending flag. For IMAP it sends LIST, then LSUB, turns each reply line into a
 * MailFolder in folders, marks the subscribed ones, and passes the list to CollectFolders.
 * GetFolderListAsync runs that refresh and returns a new list holding publicFolders. The other
 * methods each build one tagged IMAP command from a folder's ServerPath, store it in
 * previousCommand, pass it to ConnectAsync3, and read the reply with SendCommandAsync under the
 * same tag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

#pragma warning disable 1591 // disable warning CS1591 : Missing XML comment for publicly visible type or member

namespace IxneVexMail
{
    /// <summary>
    /// IMAP4/POP3/Exchange EWS/Exchange WebDAV Client Class. 
    /// </summary>
    /// <remarks>
    /// Use this class to retrieve email from an IMAP4/POP3/Exchange EWS/Exchange WebDAV server.
    /// </remarks>
    internal sealed partial class MailClient
    {
        /// <summary>
        /// Returns at once while folderRefreshPending is set, so only the first call after the flag
        /// is cleared does any work; neither argument is read.
        /// </summary>
        async Task HandleErrorAsync(object sender, Exception error)
        {
            if (folderRefreshPending)
            {
                return;
            }

            // POP3 only sets the flag and leaves both lists exactly as they were.
            if (mailServer.Protocol == Protocol.POP3)
            {
                folderRefreshPending = true;
                return;
            }

            // Both lists are emptied before any command is sent, so a failing IMAP reply leaves
            // them empty with the flag still false, and the next call runs the refresh again.
            folders.Clear();
            publicFolders.Clear();

            if (mailServer.Protocol == Protocol.ExchangeEWS)
            {
                // The connected field picks a Deep or Shallow filter, and the returned list
                // replaces publicFolders as a whole.
                var apiFolders = await SearchMailItemsCoreAsync(mailServer, "", null, connected ? MailFilter.Deep : MailFilter.Shallow);
                publicFolders = apiFolders;
                folderRefreshPending = true;
                return;
            }
            else if (mailServer.Protocol == Protocol.ExchangeWebDAV)
            {
                var apiFolders = await ListMailItemsCoreAsync(mailServer, "", null, connected ? MailFilter.Deep : MailFilter.Shallow);
                publicFolders = apiFolders;
                folderRefreshPending = true;
                return;
            }

            CommandResponse				answer;	
            string						strTag = null;

            // The tag is "A" plus the counter padded to four digits, so 7 gives "A0007" and 12345
            // gives "A12345".
            strTag = String.Format("A{0}", NextCommandTag().ToString("d4"));
            // The empty reference and the "*" pattern ask for every mailbox.
            previousCommand = String.Format("{0} LIST \"\" \"*\"\r\n", strTag);
            await ConnectAsync3(previousCommand);

            answer = await SendCommandAsync(strTag);				

            
            // Only the first two characters of the reply name are compared, ignoring case, so any
            // name starting with "OK" counts as success.
            if (String.Compare(answer.Name, 0, "OK", 0, 
                "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", answer.Value);
            }
                    
            // The loop stops one short of the split length, so the text after the final newline is
            // never parsed.
            string[] lines =  answer.Value.Split('\n');
                
            int nCount = lines.Length;
            string strItem = "";

            for(int i = 0; i < nCount - 1; i++)
            {
                string strResult = lines[i].TrimEnd("\r\n".ToCharArray());
                int delimit = -1;
                // When a line ends in a literal length marker, only the text before the marker is
                // kept and the next line is appended to it, so a name sent as a literal is
                // tokenized together with its LIST line.
                if(TryParseLiteralLength(strResult, ref delimit))
                {
                    strResult = strResult.Substring(0, delimit);
                    strItem = strItem + strResult;
                    continue;
                }
                else
                {
                    strItem = strItem + strResult;
                }

                string[] segments = SplitTokens(strItem);
                
                // A line with fewer than five tokens is dropped. Elsewhere, token 2 is read as the
                // flags and token 4 as the mailbox name.
                if(segments.Length < 5)
                {
                    strItem = "";
                    continue;
                }

                string path = segments[4].Trim("\"".ToCharArray());
                
                // With more than five tokens, the name is taken from the last place token 4 occurs
                // in the raw line through to its end. This keeps any further pieces that
                // SplitTokens split off.
                if(segments.Length > 5)
                {
                    int index = strItem.LastIndexOf(path);
                    if(index != -1)
                    {
                        path = strItem.Substring(index).Trim("\"".ToCharArray());
                    }
                }

                strItem = "";

                // Under isSecure, doubled backslashes are collapsed. This undoes the doubling that
                // the LIST and SELECT commands below apply when sending paths.
                if (isSecure)
                {
                    path = path.Replace("\\\\", "\\");
                }

                string fullPath = DecodeFolderName(path, IntPtr.Zero, null);

                // Names that decode to an empty string get no MailFolder.
                if (fullPath.Length == 0)
                {
                    continue;
                }

                // displayName keeps the undecoded server text without quotes, while fullPath holds
                // the decoded form.
                string fullName = path;

                if(fullName.Length > 0 && fullName[0] == '\"')
                {
                    fullName = fullName.Trim("\"".ToCharArray());
                }

                // With '/' as separator, "INBOX/Work" yields name "Work". A trailing separator, as
                // in "INBOX/", or no separator at all keeps the whole path.
                int pos = fullPath.LastIndexOf(folderSeparator);
                string name = fullPath;
                if(pos != -1 && pos != fullPath.Length - 1)
                {
                    name = fullPath.Substring(pos + 1);
                }

                MailFolder folder = new MailFolder();
                folder.displayName = fullName;
                folder.delimiter = folderSeparator;
                folder.flags = segments[2];
                folder.fullPath = fullPath;
                folder.name = name;

                // Any flag text containing NOSELECT in any case marks the folder as not
                // selectable.
                if(folder.flags.ToUpper().IndexOf("NOSELECT") != -1)
                {
                    folder.noSelect = true;
                }

                folders.Add(folder);
            }

            strTag = String.Format("A{0}", NextCommandTag().ToString("d4"));
            previousCommand = String.Format("{0} LSUB \"\" \"*\"\r\n", strTag);
            await ConnectAsync3(previousCommand);

            answer = await SendCommandAsync(strTag);

            if (String.Compare(answer.Name, 0, "OK", 0,
                "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", answer.Value);
            }

            lines = answer.Value.Split('\n');

            nCount = lines.Length;
            // Only the folders added by the LIST pass are searched when LSUB entries are matched.
            int nLsub = folders.Count;

            strItem = "";

            // Same parsing as the LIST loop, but an empty decoded name is not skipped. The name is
            // compared case-insensitively with FullPath, and only the first match is marked
            // subscribed.
            for (int i = 0; i < nCount - 1; i++)
            {
                string strResult = lines[i].TrimEnd("\r\n".ToCharArray());
                int delimit = -1;
                if (TryParseLiteralLength(strResult, ref delimit))
                {
                    strResult = strResult.Substring(0, delimit);
                    strItem = strItem + strResult;
                    continue;
                }
                else
                {
                    strItem = strItem + strResult;
                }

                string[] segments = SplitTokens(strItem);

                if (segments.Length < 5)
                {
                    strItem = "";
                    continue;
                }

                string path = segments[4].Trim("\"".ToCharArray());

                if (segments.Length > 5)
                {
                    int index = strItem.LastIndexOf(path);
                    if (index != -1)
                    {
                        path = strItem.Substring(index).Trim("\"".ToCharArray());
                    }
                }

                strItem = "";

                if (isSecure)
                {
                    path = path.Replace("\\\\", "\\");
                }

                string fullPath = DecodeFolderName(path, IntPtr.Zero, null);

                for (int j = 0; j < nLsub; j++)
                {
                    MailFolder folder = folders[j];
                    if (String.Compare(folder.FullPath, fullPath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        folder.subscribed = true;
                        break;
                    }
                }
            }

            // The LIST results and the emptied publicFolders are handed to CollectFolders with an
            // empty string.
            CollectFolders(folders, publicFolders, "");
            // The flag is set only after both LIST and LSUB replied OK.
            folderRefreshPending = true;
        }

        async Task<IList<MailFolder>> GetFolderListAsync()
        {
            await HandleErrorAsync(null, null);

            // Copies the references into a new list, so adding or removing entries in the result
            // leaves publicFolders unchanged; the MailFolder objects themselves are shared.
            int nCount = publicFolders.Count;
            List<MailFolder> result = new List<MailFolder>();
            for (int i = 0; i < nCount; i++)
            {
                result.Add(publicFolders[i]);
            }
            return result;
        }

        async Task<bool> FolderExistsAsync(MailFolder folder)
        {
            if (mailServer.Protocol == Protocol.POP3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            // For EWS, a folder exists if ArchiveItemCoreAsync completes for it; any exception
            // from that call yields false.
            if (mailServer.Protocol == Protocol.ExchangeEWS)
            {
                try
                {
                    await ArchiveItemCoreAsync(folder);
                    return true;
                }
                catch (Exception)
                {
                }
                return false;
            }

            // For WebDAV the same test uses PurgeItemCoreAsync.
            if (mailServer.Protocol == Protocol.ExchangeWebDAV)
            {
                try
                {
                    await PurgeItemCoreAsync(folder);
                    return true;
                }
                catch (Exception)
                {
                }
                return false;
            }

            CommandResponse answer;

            string strTag = String.Format("A{0}", NextCommandTag().ToString("d4"));

            // CR and LF are removed so the path cannot end the command line early; a null
            // ServerPath becomes an empty string.
            string path = (folder.ServerPath ?? "").Replace("\r", "").Replace("\n", "");

            if (isSecure)
            {
                previousCommand = String.Format("{0} LIST \"\" \"{1}\"\r\n", strTag, path.Replace("\\", "\\\\"));
            }
            else
            {
                previousCommand = String.Format("{0} LIST \"\" \"{1}\"\r\n", strTag, path);
            }

            await ConnectAsync3(previousCommand);

            answer = await SendCommandAsync(strTag);

            // The reply status is not checked here; the answer depends only on whether the reply
            // text begins with an untagged '*' LIST line.
            if (answer.Value[0] == '*')
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only IMAP is accepted. The method sends SELECT for the folder and returns the
        /// UIDVALIDITY value from the reply, or an empty string if there is none.
        /// </summary>
        private async Task<string> GetFolderUidAsync(MailFolder folder)
        {
            if (mailServer.Protocol != Protocol.Imap4)
            {
                throw new MailException("0", "-ERR POP3/EWS/WebDAV protocol doesn't support the operation!");
            }

            CommandResponse answer;

            string strTag = String.Format("A{0}", NextCommandTag().ToString("d4"));
            string path = (folder.ServerPath ?? "").Replace("\r", "").Replace("\n", "");

            if (isSecure)
            {
                previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", strTag, path.Replace("\\", "\\\\"));
            }
            else
            {
                previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", strTag, path);
            }

            await ConnectAsync3(previousCommand);

            answer = await SendCommandAsync(strTag);

            if (String.Compare(answer.Name, 0, "OK", 0, 
                "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", answer.Value);
            }

            string strUIDValidity = "";

            // disposing is reset only after SELECT replied OK.
            disposing = false;

            int pos = answer.Value.IndexOf("UIDVALIDITY");
            if (pos == -1)
            {
                return strUIDValidity;
            }

            // For reply text "[UIDVALIDITY 12345] ok", the text after the keyword is trimmed to
            // "12345] ok". It is then cut at the ']' to give "12345".
            strUIDValidity = answer.Value.Substring(pos + "UIDVALIDITY".Length).Trim(" \t\r\n".ToCharArray());

            pos = strUIDValidity.IndexOfAny("])\r\n\t ".ToCharArray());
            // If no ']', ')', whitespace or newline follows the value, for example when
            // "UIDVALIDITY 12345" ends the reply, the result is empty.
            if (pos == -1)
            {
                strUIDValidity = "";
            }
            else
            {
                strUIDValidity = strUIDValidity.Substring(0, pos).Trim(" \t\r\n])".ToCharArray());
            }

            return strUIDValidity;
        }

        /// <summary>
        /// Records the folder as the current selection. EWS and WebDAV only store state; IMAP first
        /// confirms the path with a LIST command (not SELECT) and stores state only after OK.
        /// </summary>
        async Task SelectFolderCoreAsync(MailFolder folder)
        {
            if (mailServer.Protocol == Protocol.POP3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            // These three fields are reset before the protocol branch, so a failed IMAP LIST
            // leaves them false while selectedFolder keeps its previous value.
            authenticated = false;
            disposing = false;
            isDataStreamOpen = false;
            if (mailServer.Protocol == Protocol.ExchangeEWS || mailServer.Protocol == Protocol.ExchangeWebDAV)
            {
                selectedFolder = folder.FullPath;
                defaultFolder = folder.UID;
                // isDataStreamOpen is set from EWSPublicFolder for both EWS and WebDAV.
                isDataStreamOpen = folder.EWSPublicFolder;
            }
            else
            {
                CommandResponse answer;

                string strTag = String.Format("A{0}", NextCommandTag().ToString("d4"));
                string path = (folder.ServerPath ?? "").Replace("\r", "").Replace("\n", "");

                if (isSecure)
                {
                    previousCommand = String.Format("{0} LIST \"\" \"{1}\"\r\n", strTag, path.Replace("\\", "\\\\"));
                }
                else
                {
                    previousCommand = String.Format("{0} LIST \"\" \"{1}\"\r\n", strTag, path);
                }

                await ConnectAsync3(previousCommand);

                answer = await SendCommandAsync(strTag);

                if (String.Compare(answer.Name, 0, "OK", 0,
                    "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", answer.Value);
                }

                selectedFolder = folder.FullPath;
                // IMAP stores ServerPath in defaultFolder, whereas EWS and WebDAV store the folder
                // UID.
                defaultFolder = folder.ServerPath;
            }
        }
    }
}
#pragma warning restore 1591
