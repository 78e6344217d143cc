/*
 * Copies messages and creates, deletes, renames and subscribes mail folders by branching on the
 * configured server protocol. POP3 is rejected with a MailException, Exchange EWS and WebDAV are
 * handed to their own helper methods, and any other protocol is served by building tagged IMAP
 * commands. Each IMAP path takes a tag from GetTag, writes the command into the shared sCmd field,
 * sends it with SendCommand and reads the tagged reply with ReceiveResponse before it changes
 * local state. When u_TextMode is set, backslashes in mailbox paths are doubled before quoting.
 * After a successful reply, folder objects and the m_allFolders, subFolders and m_FolderList
 * collections are updated to match the server.
 */
namespace IxneVexMail
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Copies one message, addressed by its UIDL value as a UID, into the target folder, first
        /// selecting the current mailbox sMailBox when needed.
        /// </summary>
        public async Task CopyAsync(MailInfo oMail, global::MailFolder folder)
        {
            if (this.m_Server.Protocol == ServerProtocol2.POP3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (this.m_Server.Protocol == ServerProtocol2.ExchangeEWS)
            {
                await EWSCopy(oMail, folder);
            }
            else if (this.m_Server.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                await ExchangeWebDAVCopy(oMail, folder);
            }
            else
            {
                CommandResponse strRet;

                string strTag;

                // Tags are "A" plus the GetTag number padded to at least four digits: 7 gives
                // "A0007", while 12345 gives "A12345".
                strTag = string.Format("A{0}", this.GetTag().ToString("d4"));

                // SELECT is sent at most once while bSELECT stays true, and it is skipped entirely
                // when bReadOnly is set.
                if (!this.bReadOnly && this.bSELECT == false)
                {
                    if (this.u_TextMode)
                    {
                        // In text mode each backslash is doubled, so a mailbox a\b is sent as
                        // "a\\b" inside the quotes.
                        this.sCmd = string.Format("{0} SELECT \"{1}\"\r\n", strTag, this.sMailBox.Replace(@"\", @"\\"));
                    }
                    else
                    {
                        this.sCmd = string.Format("{0} SELECT \"{1}\"\r\n", strTag, this.sMailBox);
                    }

                    await this.SendCommand(this.sCmd);

                    strRet = await this.ReceiveResponse(strTag);

                    // Only the first two characters of Status are compared, ignoring case, so "ok"
                    // also passes. On failure bSELECT stays false, so the next copy tries SELECT
                    // again.
                    if (string.Compare(strRet.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        throw new MailException("0", strRet.Text);
                    }

                    this.bSELECT = true;
                }

                // A second tag lets the COPY reply be matched apart from the SELECT reply.
                strTag = string.Format("A{0}", this.GetTag().ToString("d4"));

                var newPath = folder.ServerPath;

                if (this.u_TextMode)
                {
                    this.sCmd = string.Format("{0} UID COPY {1} \"{2}\"\r\n", strTag, oMail.UIDL, newPath.Replace(@"\", @"\\"));
                }
                else
                {
                    this.sCmd = string.Format("{0} UID COPY {1} \"{2}\"\r\n", strTag, oMail.UIDL, newPath);
                }

                await this.SendCommand(this.sCmd);

                var ret = await ReceiveResponse(strTag);

                // Here only statuses starting with BAD or NO throw. Any other status counts as
                // success, whereas the other commands in this class require OK.
                if (string.Compare(ret.Status, 0, "BAD", 0, "BAD".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    throw new MailException("0", ret.Text);
                }

                if (string.Compare(ret.Status, 0, "NO", 0, "NO".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    throw new MailException("0", ret.Text);
                }
            }
        }

        /// <summary>
        /// Creates a folder under parent, or at the top level when parent is null, and returns the
        /// new local MailFolder after the server accepts CREATE.
        /// </summary>
        public async Task<global::MailFolder> CreateAsync(global::MailFolder parent, string name)
        {
            if (this.m_Server.Protocol == ServerProtocol2.POP3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (this.m_Server.Protocol == ServerProtocol2.ExchangeEWS)
            {
                return await EWSCreateFolder(parent, name);
            }
            else if (this.m_Server.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                return await ExchangeWebDAVCreateFolder(parent, name);
            }
            else
            {
                var path = "";
                var fullname = "";

                if (parent != null)
                {
                    path = parent.ServerPath;
                    fullname = parent.FullPath;
                    // Example with delimiter '/', parent ServerPath and FullPath "INBOX", and name
                    // "Work": path becomes "INBOX/" plus MakeServerPath("Work", '/'), and fullname
                    // becomes "INBOX/Work". Only the server path goes through MakeServerPath; the
                    // full path keeps the raw name.
                    path = path + this.u_DelimiterChar.ToString();
                    fullname = fullname + this.u_DelimiterChar.ToString();
                    path += MakeServerPath(name, this.u_DelimiterChar);
                    fullname += name;
                }
                else
                {
                    path = MakeServerPath(name, this.u_DelimiterChar);
                    fullname = name;
                }

                string strTag = string.Format("A{0}", this.GetTag().ToString("d4"));

                var newpath = path;

                if (this.u_TextMode)
                {
                    this.sCmd = string.Format("{0} CREATE \"{1}\"\r\n", strTag, newpath.Replace(@"\", @"\\"));
                }
                else
                {
                    this.sCmd = string.Format("{0} CREATE \"{1}\"\r\n", strTag, newpath);
                }

                await this.SendCommand(this.sCmd);

                CommandResponse strRet = await this.ReceiveResponse(strTag);

                // A failed CREATE throws before any local object is built, so the folder lists
                // stay unchanged.
                if (string.Compare(strRet.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", strRet.Text);
                }

                global::MailFolder newFolder = new global::MailFolder();

                newFolder.serverPath = path;
                newFolder.delimiter = this.u_DelimiterChar;
                newFolder.fullPath = fullname;
                newFolder.name = name;

                // The new folder is attached to the parent's subFolders, or to the root list
                // m_allFolders, and is always appended to the flat m_FolderList.
                if (parent != null)
                {
                    parent.subFolders.Add(newFolder);
                }
                else
                {
                    m_allFolders.Add(newFolder);
                }

                this.m_FolderList.Add(newFolder);

                return newFolder;   
            }
        }

        /// <summary>
        /// Deletes the folder on the server, then removes it from m_FolderList and from the child
        /// list of its parent.
        /// </summary>
        public async Task DeleteAsync(global::MailFolder folder)
        {
            if (this.m_Server.Protocol == ServerProtocol2.POP3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (this.m_Server.Protocol == ServerProtocol2.ExchangeEWS)
            {
                await EWSDeleteFolder(folder);
            }
            else if (this.m_Server.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                await ExchangeWebDAVDeleteFolder(folder);
            }
            else
            {
                int i;

                var path = folder.ServerPath;
                var imapServerPathDelimiter = this.u_DelimiterChar;

                string strTag = string.Format("A{0}", this.GetTag().ToString("d4"));

                var newpath = path;

                if (this.u_TextMode)
                {
                    this.sCmd = string.Format("{0} DELETE \"{1}\"\r\n", strTag, newpath.Replace(@"\", @"\\"));
                }
                else
                {
                    this.sCmd = string.Format("{0} DELETE \"{1}\"\r\n", strTag, newpath);
                }

                await this.SendCommand(this.sCmd);

                CommandResponse strRet = await this.ReceiveResponse(strTag);

                if (string.Compare(strRet.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", strRet.Text);
                }

                int nFolderCount = this.m_FolderList.Count;

                // The count is taken before the loop. The break right after RemoveAt stops the
                // loop before a shifted or out-of-range index is read, and only the first
                // case-insensitive FullPath match is removed.
                for (i = 0; i < nFolderCount; ++i)
                {
                    if (string.Compare(m_FolderList[i].FullPath, folder.FullPath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        m_FolderList.RemoveAt(i);
                        break;
                    }
                }

                // The parent's full path is the text before the last delimiter. For
                // "INBOX/Work/Old" with '/', it is "INBOX/Work", and that folder's subFolders list
                // is searched.
                int posEnd = folder.FullPath.LastIndexOf(imapServerPathDelimiter);

                // With no delimiter, or with no parent found in m_FolderList, the root list
                // m_allFolders is searched instead.
                List<global::MailFolder> subFolderList = this.m_allFolders;

                if (posEnd != -1)
                {
                    string s = folder.FullPath.Substring(0, posEnd);
                    // The count is read again because the deleted folder was just removed from
                    // m_FolderList.
                    nFolderCount = this.m_FolderList.Count;

                    for (i = 0; i < nFolderCount; ++i)
                    {
                        global::MailFolder f_item = m_FolderList[i];

                        if (string.Compare(f_item.FullPath, s, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            subFolderList = f_item.subFolders;
                            break;
                        }
                    }
                }

                nFolderCount = subFolderList.Count;

                for (i = 0; i < nFolderCount; ++i)
                {
                    if (string.Compare(subFolderList[i].FullPath, folder.FullPath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        subFolderList.RemoveAt(i);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Renames a folder within its current parent by keeping the server path up to the last
        /// delimiter and replacing the final segment.
        /// </summary>
        public async Task RenameAsync(global::MailFolder folder, string newName)
        {
            if (this.m_Server.Protocol == ServerProtocol2.POP3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (this.m_Server.Protocol == ServerProtocol2.ExchangeEWS)
            {
                await EWSRenameFolder(folder, newName);
            }
            else if (this.m_Server.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                await ExchangeWebDAVRenameFolder(folder, newName);
            }
            else
            {
                string path = folder.ServerPath;

                string newPath = "";
                // Example: ServerPath "INBOX/Old", '/', newName "New" gives "INBOX/" plus
                // MakeServerPath("New", '/'). With no delimiter, newPath is just the encoded new
                // name.
                int index = path.LastIndexOf(this.u_DelimiterChar);

                if (index != -1)
                {
                    newPath = path.Substring(0, index + 1);
                }

                string strTag = string.Format("A{0}", this.GetTag().ToString("d4"));

                newPath = newPath + MakeServerPath(newName, this.u_DelimiterChar);

                // Both escaped forms are computed every time but are used only in text mode.
                var p1 = path.Replace(@"\", @"\\");
                var p2 = newPath.Replace(@"\", @"\\");

                if (this.u_TextMode)
                {
                    this.sCmd = string.Format("{0} RENAME \"{1}\" \"{2}\"\r\n", strTag, p1, p2);
                }
                else
                {
                    this.sCmd = string.Format("{0} RENAME \"{1}\" \"{2}\"\r\n", strTag, path, newPath);
                }

                await this.SendCommand(this.sCmd);

                CommandResponse strRes = await this.ReceiveResponse(strTag);

                if (string.Compare(strRes.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", strRes.Text);
                }

                // Local fields change only after the server answers OK, so a failed RENAME leaves
                // the folder object as it was. The full path is rebuilt the same way from
                // fullPath, using the raw newName.
                string newFullPath = "";
                index = folder.fullPath.LastIndexOf(this.u_DelimiterChar);

                if (index != -1)
                {
                    newFullPath = newFullPath + folder.fullPath.Substring(0, index + 1);
                }

                newFullPath += newName;

                folder.fullPath = newFullPath;
                folder.name = newName;
                folder.serverPath = newPath;

                this.bReachBottom = false;
            }
        }

        /// <summary>
        /// Subscribes a folder on the server. Unlike the other operations here, both Exchange
        /// protocols throw as well as POP3.
        /// </summary>
        public async Task SubscribeAsync(global::MailFolder folder)
        {
            
            if (this.m_Server.Protocol == ServerProtocol2.POP3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (this.m_Server.Protocol == ServerProtocol2.ExchangeEWS)
            {
                throw new MailException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            }
            else if (this.m_Server.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                throw new MailException("0", "-ERR ExchangeWebDAV protocol doesn't support the operation!");
            }
            else
            {
                // An already-subscribed folder returns at once, without using a tag or sending
                // anything.
                if (folder.Subscribed)
                {
                    return;
                }
                
                string strTag = string.Format("A{0}", this.GetTag().ToString("d4"));

                var p2 = folder.ServerPath;
                if (this.u_TextMode)
                {
                    this.sCmd = string.Format("{0} SUBSCRIBE \"{1}\"\r\n", strTag, p2.Replace(@"\", @"\\"));
                }
                else
                {
                    this.sCmd = string.Format("{0} SUBSCRIBE \"{1}\"\r\n", strTag, p2);
                }

                await this.SendCommand(this.sCmd);

                CommandResponse strRes = await this.ReceiveResponse(strTag);
                if (string.Compare(strRes.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", strRes.Text);
                }

                // The flag is set only after an OK reply, so a failed SUBSCRIBE can be tried again
                // later.
                folder.subscribed = true;
            }
        }
    };
}
