/*
 * Copies a message into another folder and creates, renames, deletes or subscribes to mail
 * folders, choosing the path by the current server's protocol. Each method rejects POP3 outright
 * and hands the Exchange EWS and WebDAV cases to other async methods. Any other protocol gets a
 * tagged IMAP-style command, which is stored in lastCommand, sent through LoginAsync and answered
 * by ExecuteCommandAsync using the same tag; a failing status becomes a ServerException. After a
 * successful command, the cached folder objects and lists (folders, subscribedFolders, parent
 * subFolders) are updated by hand so the local tree matches the server. All methods share the tag
 * counter, isCancelled (which switches to backslash-doubled quoting) and folderDelimiter.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

#endregion

namespace IxneVexMail
{
    internal sealed partial class MailClient : ClientBase
    {
        private async Task StartCopyMail(MailInfo mailinfo, MailFolder mailbox)
        {
            // POP3 is rejected before any network traffic, with a message in POP3's -ERR style.
            if (this.currentServer.Protocol == ProtocolType.Pop3)
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");

            // Both Exchange variants return here without sending any IMAP command; only the final
            // branch builds one.
            if (this.currentServer.Protocol == ProtocolType.ExchangeEWS)
                await this.SaveMailAsync(mailinfo, mailbox);
            else if (this.currentServer.Protocol == ProtocolType.ExchangeWebDAV)
                await this.MoveMailAsync(mailinfo, mailbox);
            else
            {
                ImapResponse rs = null;
                // The tag is "A" plus the counter padded to at least four digits, e.g. 7 becomes
                // "A0007" and 12345 stays "A12345"; ExecuteCommandAsync is given the same string
                // to match the reply.
                string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));

                // Unless autoLogin is set or isClosing is already true, defaultFolder is SELECTed
                // before the copy. Setting isClosing afterwards means later copies skip this step.
                if (!this.autoLogin && !this.isClosing)
                {
                    string selected = this.defaultFolder;
                    // With isCancelled set, backslashes in the name are doubled inside the quoted
                    // string, e.g. a\b is sent as "a\\b".
                    if (this.isCancelled)
                        this.lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag,
                            selected.Replace("\\", "\\\\"));
                    else
                        this.lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, selected);

                    await this.LoginAsync(this.lastCommand);
                    rs = await this.ExecuteCommandAsync(tag);
                    // Only the first two characters of the status are compared,
                    // case-insensitively; anything other than OK aborts before the copy is
                    // attempted.
                    if (String.Compare(rs.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        throw new ServerException("0", rs.Value);
                    }

                    this.isClosing = true;
                }

                // A fresh tag is needed because the SELECT, if sent, used the previous one.
                tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
                string path = mailbox.ServerPath;
                if (this.isCancelled)
                    this.lastCommand = string.Format("{0} UID COPY {1} \"{2}\"\r\n", tag,
                        mailinfo.UIDL, path.Replace("\\", "\\\\"));
                else
                    this.lastCommand = string.Format("{0} UID COPY {1} \"{2}\"\r\n", tag, mailinfo.UIDL, path);

                await this.LoginAsync(this.lastCommand);
                rs = await this.ExecuteCommandAsync(tag);
                // Unlike the other commands, COPY is only rejected on BAD or NO; any other status
                // is accepted as success.
                if (String.Compare(rs.Name, 0, "BAD", 0, "BAD".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    throw new ServerException("0", rs.Value);
                }

                if (String.Compare(rs.Name, 0, "NO", 0, "NO".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    throw new ServerException("0", rs.Value);
                }
            }
        }

        /// <summary>
        /// Returns the new folder, either from the Exchange helpers or built locally after the
        /// server accepts CREATE.
        /// </summary>
        private async Task<MailFolder> StartCreateFolder(MailFolder parentmailbox, string newfolder)
        {
            if (this.currentServer.Protocol == ProtocolType.Pop3)
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");

            if (this.currentServer.Protocol == ProtocolType.ExchangeEWS)
                return await this.RenderMailAsync(parentmailbox, newfolder);
            else if (this.currentServer.Protocol == ProtocolType.ExchangeWebDAV)
                return await this.ParseMailAsync(parentmailbox, newfolder);
            else
            {
                ImapResponse rs;
                string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
                string path = "";
                string fullPath = "";
                // Under a parent, the server path is the parent's ServerPath plus the delimiter
                // plus the encoded name, while fullPath uses the raw name. For example, parent
                // "INBOX", delimiter '/' and "Work" give fullPath "INBOX/Work".
                if (parentmailbox != null)
                {
                    path = parentmailbox.ServerPath;
                    fullPath = parentmailbox.FullPath;
                    path += this.folderDelimiter.ToString();
                    fullPath += this.folderDelimiter.ToString();
                    path += MailClient.EncodeFolderPath(newfolder, this.folderDelimiter);
                    fullPath += newfolder;
                }
                else
                {
                    // With no parent, the folder is created at top level from the encoded name
                    // alone.
                    path = MailClient.EncodeFolderPath(newfolder, this.folderDelimiter);
                    fullPath = newfolder;
                }


                string box = path;
                if (this.isCancelled)
                    this.lastCommand = string.Format("{0} CREATE \"{1}\"\r\n", tag, box.Replace("\\", "\\\\"));
                else
                    this.lastCommand = string.Format("{0} CREATE \"{1}\"\r\n", tag, box);

                await this.LoginAsync(this.lastCommand);
                rs = await this.ExecuteCommandAsync(tag);
                if (String.Compare(rs.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new ServerException("0", rs.Value);
                }

                // The folder object is built from the values just sent, not read back from the
                // server, so its serverPath is exactly the string used in CREATE.
                MailFolder mb = new MailFolder();
                mb.serverPath = path;
                mb.delimiter = this.folderDelimiter;
                mb.fullPath = fullPath;
                mb.name = newfolder;

                // A top-level folder goes into subscribedFolders, a child into its parent's
                // subFolders; in both cases it is also appended to the flat folders list.
                if (parentmailbox != null)
                    parentmailbox.subFolders.Add(mb);
                else
                    this.subscribedFolders.Add(mb);

                this.folders.Add(mb);
                return mb;
            }
        }

        /// <summary>
        /// Only the last path segment changes; the folder keeps its place in the hierarchy.
        /// </summary>
        private async Task StartRenameFolder(MailFolder mailEx, string newName)
        {
            if (this.currentServer.Protocol == ProtocolType.Pop3)
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");

            if (this.currentServer.Protocol == ProtocolType.ExchangeEWS)
                await this.SubmitFolderAsync(mailEx, newName);
            else if (this.currentServer.Protocol == ProtocolType.ExchangeWebDAV)
                await this.SubmitMessageAsync(mailEx, newName);
            else
            {
                ImapResponse rs;
                string oldPath = mailEx.ServerPath;
                // Everything up to and including the last delimiter is kept, e.g. "INBOX/Old"
                // renamed to "New" with '/' becomes "INBOX/" plus the encoded "New". A path with
                // no delimiter is replaced by the encoded name alone.
                int nPos = oldPath.LastIndexOf(this.folderDelimiter);
                string newPath = "";
                if (nPos != -1)
                    newPath = oldPath.Substring(0, nPos + 1) + MailClient.EncodeFolderPath(newName, this.folderDelimiter);
                else
                {
                    newPath = MailClient.EncodeFolderPath(newName, this.folderDelimiter);
                }


                string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
                if (this.isCancelled)
                    this.lastCommand = string.Format("{0} RENAME \"{1}\" \"{2}\"\r\n", tag,
                        oldPath.Replace("\\", "\\\\"), newPath.Replace("\\", "\\\\"));
                else
                    this.lastCommand = string.Format("{0} RENAME \"{1}\" \"{2}\"\r\n", tag, oldPath, newPath);

                await this.LoginAsync(this.lastCommand);
                rs = await this.ExecuteCommandAsync(tag);
                if (String.Compare(rs.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new ServerException("0", rs.Value);
                }

                // Update mailbox object
                string calcPath = "";
                // fullPath is recomputed the same way but with the unencoded name, so it stays in
                // display form.
                nPos = mailEx.fullPath.LastIndexOf(this.folderDelimiter);
                if (nPos != -1)
                {
                    calcPath += mailEx.fullPath.Substring(0, nPos + 1);
                }
                calcPath += newName;

                mailEx.fullPath = calcPath;
                mailEx.name = newName;
                mailEx.serverPath = newPath;
                // Only this MailFolder's fields change; subfolders keep paths with the old prefix,
                // and foldersRefreshed is cleared.
                this.foldersRefreshed = false;
            }
        }

        /// <summary>
        /// After the server accepts DELETE, the folder is removed from the flat list and from its
        /// parent's collection.
        /// </summary>
        private async Task StartDeleteFolder(MailFolder mailbox)
        {
            if (this.currentServer.Protocol == ProtocolType.Pop3)
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");

            if (this.currentServer.Protocol == ProtocolType.ExchangeEWS)
                await this.SaveItemAsync(mailbox);
            else if (this.currentServer.Protocol == ProtocolType.ExchangeWebDAV)
                await this.ValidateMailAsync(mailbox);
            else
            {
                ImapResponse rs;
                string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));

                string path = mailbox.ServerPath;
                if (this.isCancelled)
                    this.lastCommand = string.Format("{0} DELETE \"{1}\"\r\n", tag,
                        path.Replace("\\", "\\\\"));
                else
                    this.lastCommand = string.Format("{0} DELETE \"{1}\"\r\n", tag, path);

                await this.LoginAsync(this.lastCommand);
                rs = await this.ExecuteCommandAsync(tag);
                if (String.Compare(rs.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new ServerException("0", rs.Value);
                }

                // The first entry whose FullPath matches case-insensitively is removed; breaking
                // at once keeps the loop from indexing past the shortened list.
                int count = this.folders.Count;
                for (int i = 0; i < count; i++)
                {
                    if (String.Compare(this.folders[i].FullPath, mailbox.FullPath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        this.folders.RemoveAt(i);
                        break;
                    }
                }

                // The parent is found by dropping the last segment, e.g. "INBOX/Work/Old" gives
                // "INBOX/Work". With no delimiter, or no such parent in folders, the top-level
                // subscribedFolders list is searched instead.
                int nPos = mailbox.FullPath.LastIndexOf(this.folderDelimiter);
                List<MailFolder> parentCollectoin = this.subscribedFolders;

                if (nPos != -1)
                {
                    string parentPath = mailbox.FullPath.Substring(0, nPos);
                    count = this.folders.Count;
                    for (int i = 0; i < count; i++)
                    {
                        MailFolder parentBox = this.folders[i];
                        if (String.Compare(parentBox.FullPath, parentPath, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            parentCollectoin = parentBox.subFolders;
                            break;
                        }
                    }
                }

                // Only the first matching child is removed from the chosen collection.
                count = parentCollectoin.Count;
                for (int i = 0; i < count; i++)
                {
                    if (String.Compare(parentCollectoin[i].FullPath, mailbox.FullPath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        parentCollectoin.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sends SUBSCRIBE only for a folder not already marked subscribed.
        /// </summary>
        private async Task StartSubscribeFolder(MailFolder mailbox)
        {
            if (this.currentServer.Protocol == ProtocolType.Pop3)
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");

            // The Exchange protocols are rejected here rather than delegated, so only the final
            // path reaches the server.
            if (this.currentServer.Protocol == ProtocolType.ExchangeEWS)
                throw new ServerException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            else if (this.currentServer.Protocol == ProtocolType.ExchangeWebDAV)
                throw new ServerException("0", "-ERR ExchangeWebDAV protocol doesn't support the operation!");

            // An already-subscribed folder makes this a no-op: no tag is used and nothing is sent.
            if (!mailbox.Subscribed)
            {
                ImapResponse rs;
                string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));

                string path = mailbox.ServerPath;
                if (this.isCancelled)
                    this.lastCommand = string.Format("{0} SUBSCRIBE \"{1}\"\r\n", tag,
                        path.Replace("\\", "\\\\"));
                else
                    this.lastCommand = string.Format("{0} SUBSCRIBE \"{1}\"\r\n", tag, path);

                await this.LoginAsync(this.lastCommand);
                rs = await this.ExecuteCommandAsync(tag);
                if (String.Compare(rs.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new ServerException("0", rs.Value);
                }

                // The local flag is set only after an OK status, so a failure leaves it unchanged.
                mailbox.subscribed = true;
            }
        }
    }
}
