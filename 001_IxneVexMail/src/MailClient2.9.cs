/*
 * Renames, creates, deletes, subscribes and unsubscribes mail folders, and defines small closure
 * classes that each hold a client and its arguments and forward to one of these methods. Each
 * operation rejects POP3 and hands Exchange EWS and WebDAV connections to other client methods, or
 * rejects them for subscription. Otherwise it builds a tagged IMAP command, stores it in
 * lastCommand, sends it with SendTextAsync and reads the tagged reply through ConnectAsync3. A
 * reply whose status does not begin with OK raises MailException with the server message. Only
 * after a successful reply are the MailFolder objects and the mailInfoCache and pendingMailInfos
 * lists updated, so a failed command leaves them as they were.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Renames a folder on the server and then updates the same MailFolder instance in place,
        /// so callers holding a reference see the new name, full path and server path.
        /// </summary>
        private async Task RenameFolderInternalAsync(MailFolder folder, string newName)
        {
            // Protocol checks run first so that no command tag is used and nothing is sent for
            // POP3 or Exchange connections.
            if (connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (connectionSettings.Protocol == ServerProtocol2.ExchangeEWS)
            {
                await SetFlagAsync(folder, newName);
                return;
            }
            if (connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                await SetHeaderAsync(folder, newName);
                return;
            }

            // The new server path keeps the parent part of the old one, including the trailing
            // delimiter, and replaces only the last segment; for example "INBOX/Old" with
            // delimiter '/' and new name "New" becomes "INBOX/" plus the encoded "New".
            string serverPath = folder.ServerPath;
            string newServerPath = "";
            // When there is no delimiter, the folder is top level and the new server path is only
            // the encoded new name.
            int index = serverPath.LastIndexOf(folderDelimiter);
            if (index != -1)
            {
                newServerPath = serverPath.Substring(0, index + 1);
            }
            // Tags are "A" followed by the counter padded to at least four digits, e.g. 7 gives
            // "A0007"; counters above 9999 simply produce more digits.
            string commandTag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            newServerPath += EncodeMailboxName(newName, folderDelimiter);
            // While a folder is selected, backslashes are doubled as well as quotes being escaped;
            // otherwise only double quotes are escaped inside the quoted mailbox names.
            if (isFolderSelected)
            {
                lastCommand = string.Format("{0} RENAME \"{1}\" \"{2}\"\r\n", commandTag, serverPath.Replace("\\", "\\\\").Replace("\"", "\\\""), newServerPath.Replace("\\", "\\\\").Replace("\"", "\\\""));
            }
            else
            {
                lastCommand = string.Format("{0} RENAME \"{1}\" \"{2}\"\r\n", commandTag, serverPath.Replace("\"", "\\\""), newServerPath.Replace("\"", "\\\""));
            }
            await SendTextAsync(lastCommand);
            // ConnectAsync3 is given the same tag so the reply it returns is the one that
            // completes this command.
            CommandResponse response = await ConnectAsync3(commandTag);
            // Only the first two characters of Status are compared, ignoring case, so "ok" passes
            // and any status not starting with OK, such as "NO" or "BAD", throws.
            if (string.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.Message);
            }

            // The display full path is rebuilt the same way as the server path but with the
            // unencoded new name, so fullPath and serverPath can differ for names that need
            // encoding.
            string fullPath = "";
            index = folder.fullPath.LastIndexOf(folderDelimiter);
            if (index != -1)
            {
                fullPath += folder.fullPath.Substring(0, index + 1);
            }
            fullPath += newName;
            folder.fullPath = fullPath;
            folder.name = newName;
            folder.serverPath = newServerPath;
            // The pending flag is cleared only once the folder fields have been updated after an
            // OK reply.
            isCommandPending = false;
        }

        /// <summary>
        /// Holds the client and arguments for a folder creation; Execute forwards them to
        /// CreateFolderInternalAsync and the token is not passed on.
        /// </summary>
        private sealed class CreateFolderClosure
        {
            public MailClient2 Owner;

            public MailFolder Folder;

            public string NewName;

            internal Task<MailFolder> Execute(CancellationToken cancellationToken)
            {
                return Owner.CreateFolderInternalAsync(Folder, NewName);
            }
        }

        /// <summary>
        /// Creates a folder under parentFolder, or at the top level when parentFolder is null, and
        /// returns a new MailFolder already linked into the local folder tree.
        /// </summary>
        private async Task<MailFolder> CreateFolderInternalAsync(MailFolder parentFolder, string name)
        {
            if (connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (connectionSettings.Protocol == ServerProtocol2.ExchangeEWS)
            {
                return await GetItemByIdAsync(parentFolder, name);
            }
            if (connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                return await GetItemAsync(parentFolder, name);
            }

            string commandTag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            string fullPath = "";
            string serverPath = "";
            // For a child folder both paths are the parent's path plus the delimiter plus the
            // name; e.g. parent "INBOX", delimiter '.', name "Work" gives "INBOX.Work", with the
            // server path using the encoded name.
            if (parentFolder != null)
            {
                serverPath = parentFolder.ServerPath;
                fullPath = parentFolder.FullPath;
                serverPath += folderDelimiter.ToString();
                fullPath += folderDelimiter.ToString();
                serverPath += EncodeMailboxName(name, folderDelimiter);
                fullPath += name;
            }
            else
            {
                serverPath = EncodeMailboxName(name, folderDelimiter);
                fullPath = name;
            }

            if (isFolderSelected)
            {
                lastCommand = string.Format("{0} CREATE \"{1}\"\r\n", commandTag, serverPath.Replace("\\", "\\\\").Replace("\"", "\\\""));
            }
            else
            {
                lastCommand = string.Format("{0} CREATE \"{1}\"\r\n", commandTag, serverPath.Replace("\"", "\\\""));
            }
            await SendTextAsync(lastCommand);
            CommandResponse response = await ConnectAsync3(commandTag);
            if (string.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.Message);
            }

            // The new folder object is built only after the server reports OK.
            MailFolder folder = new MailFolder();
            folder.serverPath = serverPath;
            folder.delimiter = folderDelimiter;
            folder.fullPath = fullPath;
            folder.name = name;
            // A child goes into its parent's subFolders and a top-level folder into mailInfoCache;
            // in both cases it is also added to pendingMailInfos.
            if (parentFolder != null)
            {
                parentFolder.subFolders.Add(folder);
            }
            else
            {
                mailInfoCache.Add(folder);
            }
            pendingMailInfos.Add(folder);
            return folder;
        }

        /// <summary>
        /// Holds the client and folder for a deletion; Execute forwards them to
        /// DeleteFolderInternalAsync.
        /// </summary>
        private sealed class DeleteFolderClosure
        {
            public MailClient2 Owner;

            public MailFolder Folder;

            internal Task Execute(CancellationToken cancellationToken)
            {
                return Owner.DeleteFolderInternalAsync(Folder);
            }
        }

        /// <summary>
        /// Deletes a folder on the server, then removes it from pendingMailInfos and from its
        /// parent's list, all matches done by full path ignoring case.
        /// </summary>
        private async Task DeleteFolderInternalAsync(MailFolder folder)
        {
            if (connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (connectionSettings.Protocol == ServerProtocol2.ExchangeEWS)
            {
                await ParseItemAsync(folder);
                return;
            }
            if (connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                await MarkAsReadAsync2(folder);
                return;
            }

            string commandTag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            string serverPath = folder.ServerPath;
            if (isFolderSelected)
            {
                lastCommand = string.Format("{0} DELETE \"{1}\"\r\n", commandTag, serverPath.Replace("\\", "\\\\").Replace("\"", "\\\""));
            }
            else
            {
                lastCommand = string.Format("{0} DELETE \"{1}\"\r\n", commandTag, serverPath.Replace("\"", "\\\""));
            }
            await SendTextAsync(lastCommand);
            CommandResponse response = await ConnectAsync3(commandTag);
            if (string.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.Message);
            }

            // Only the first entry whose full path matches is removed; the break also stops the
            // loop after RemoveAt shifts the list.
            int count = pendingMailInfos.Count;
            for (int i = 0; i < count; i++)
            {
                if (string.Compare(pendingMailInfos[i].FullPath, folder.FullPath, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    pendingMailInfos.RemoveAt(i);
                    break;
                }
            }

            // The list to remove from defaults to mailInfoCache for top-level folders; for nested
            // ones the parent is looked up in pendingMailInfos by the path before the last
            // delimiter.
            int index = folder.FullPath.LastIndexOf(folderDelimiter);
            List<MailFolder> folders = mailInfoCache;
            if (index != -1)
            {
                string parentPath = folder.FullPath.Substring(0, index);
                count = pendingMailInfos.Count;
                for (int i = 0; i < count; i++)
                {
                    MailFolder parent = pendingMailInfos[i];
                    if (string.Compare(parent.FullPath, parentPath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // If no parent with that path is in pendingMailInfos, the removal falls
                        // back to mailInfoCache.
                        folders = parent.subFolders;
                        break;
                    }
                }
            }

            // Removes at most one matching folder from the chosen list.
            count = folders.Count;
            for (int i = 0; i < count; i++)
            {
                if (string.Compare(folders[i].FullPath, folder.FullPath, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    folders.RemoveAt(i);
                    break;
                }
            }
        }

        /// <summary>
        /// Holds the client and folder; Execute forwards them to SubscribeFolderInternalAsync.
        /// </summary>
        private sealed class DeleteFolderClosure2
        {
            public MailClient2 Owner;

            public MailFolder Folder;

            internal Task Execute(CancellationToken cancellationToken)
            {
                return Owner.SubscribeFolderInternalAsync(Folder);
            }
        }

        /// <summary>
        /// Subscribes a folder over IMAP; any Exchange protocol is rejected with MailException
        /// instead of being delegated.
        /// </summary>
        private async Task SubscribeFolderInternalAsync(MailFolder folder)
        {
            if (connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (connectionSettings.Protocol == ServerProtocol2.ExchangeEWS)
            {
                throw new MailException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            }
            if (connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                throw new MailException("0", "-ERR ExchangeWebDAV protocol doesn't support the operation!");
            }
            // An already subscribed folder returns at once, sending nothing and using no command
            // tag.
            if (folder.Subscribed)
            {
                return;
            }

            string commandTag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            string serverPath = folder.ServerPath;
            if (isFolderSelected)
            {
                lastCommand = string.Format("{0} SUBSCRIBE \"{1}\"\r\n", commandTag, serverPath.Replace("\\", "\\\\").Replace("\"", "\\\""));
            }
            else
            {
                lastCommand = string.Format("{0} SUBSCRIBE \"{1}\"\r\n", commandTag, serverPath.Replace("\"", "\\\""));
            }
            await SendTextAsync(lastCommand);
            CommandResponse response = await ConnectAsync3(commandTag);
            if (string.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.Message);
            }
            // The local flag is set only after the server accepts the command.
            folder.subscribed = true;
        }

        /// <summary>
        /// Holds the client and folder; Execute forwards them to UnsubscribeFolderInternalAsync.
        /// </summary>
        private sealed class SubscribeFolderClosure
        {
            public MailClient2 Owner;

            public MailFolder Folder;

            internal Task Execute(CancellationToken cancellationToken)
            {
                return Owner.UnsubscribeFolderInternalAsync(Folder);
            }
        }

        /// <summary>
        /// Mirrors the subscribe method: it rejects POP3 and Exchange, skips folders that are not
        /// subscribed, and clears the flag after an OK reply.
        /// </summary>
        private async Task UnsubscribeFolderInternalAsync(MailFolder folder)
        {
            if (connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (connectionSettings.Protocol == ServerProtocol2.ExchangeEWS)
            {
                throw new MailException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            }
            if (connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                throw new MailException("0", "-ERR ExchangeWebDAV protocol doesn't support the operation!");
            }
            if (!folder.Subscribed)
            {
                return;
            }

            string commandTag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            string serverPath = folder.ServerPath;
            if (isFolderSelected)
            {
                lastCommand = string.Format("{0} UNSUBSCRIBE \"{1}\"\r\n", commandTag, serverPath.Replace("\\", "\\\\").Replace("\"", "\\\""));
            }
            else
            {
                lastCommand = string.Format("{0} UNSUBSCRIBE \"{1}\"\r\n", commandTag, serverPath.Replace("\"", "\\\""));
            }
            await SendTextAsync(lastCommand);
            CommandResponse response = await ConnectAsync3(commandTag);
            if (string.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.Message);
            }
            folder.subscribed = false;
        }

        /// <summary>
        /// Holds the client and a path string; Execute passes the path to SearchMailInternalAsync
        /// and returns its list.
        /// </summary>
        private sealed class ListFoldersClosure
        {
            public MailClient2 Owner;

            public string Path;

            internal Task<IList<MailInfo>> Execute(CancellationToken cancellationToken)
            {
                return Owner.SearchMailInternalAsync(Path);
            }
        }
    }
}
