/*
 * Folder and message operations (copy, rename, create, delete, subscribe) that each branch on the
 * server protocol. POP3 is rejected with a MailException, while the two Exchange protocols are
 * handed to other methods. Otherwise the method builds one tagged IMAP command line, stores it in
 * previousCommand, sends it through ConnectAsync3 and reads the tagged reply with
 * SendCommandAsync. When isSecure is set, backslashes in folder paths are doubled before the path
 * is quoted. Once the server accepts a folder command, the cached folder tree (the flat folders
 * list, publicFolders and each folder's subFolders) is changed to match.
 */
namespace IxneVexMail
{
    internal sealed partial class MailClient : global::IxneVexMail.MailClientBase {
        /// <summary>
        /// Copies one message into folder. EWS uses AddMailItemCoreAsync and WebDAV uses
        /// SaveMessageAsync. The remaining branch issues UID COPY, which leaves the source message
        /// in place.
        /// </summary>
        async internal System.Threading.Tasks.Task CopyCoreAsync(global::IxneVexMail.MailInfo mail, global::IxneVexMail.MailFolder folder) {
            if (this.mailServer.Protocol == global::IxneVexMail.Protocol.POP3) {
                throw new global::IxneVexMail.MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (this.mailServer.Protocol == global::IxneVexMail.Protocol.ExchangeEWS) {
                await this.AddMailItemCoreAsync(mail, folder);
            }
            else if (this.mailServer.Protocol == global::IxneVexMail.Protocol.ExchangeWebDAV) {
                await this.SaveMessageAsync(mail, folder);
            }
            else {
                CommandResponse response;
                string tag;
                // Each command takes a fresh tag: if NextCommandTag yields 7, the tag is "A0007".
                // Values above 9999 simply print more digits.
                tag = "A" + this.NextCommandTag().ToString("d4");
                // While both authenticated and disposing are false, defaultFolder is SELECTed
                // before the copy. Setting disposing afterwards makes later copies skip this step.
                if (!this.authenticated && !this.disposing) {
                    string selectPath = this.defaultFolder;
                    if (this.isSecure) {
                        // Doubling turns a path such as a\b into a\\b inside the quoted string.
                        // Without isSecure the path is sent unchanged.
                        this.previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, selectPath.Replace("\\", "\\\\"));
                    }
                    else {
                        this.previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, selectPath);
                    }
                    await this.ConnectAsync3(this.previousCommand);
                    response = await this.SendCommandAsync(tag);
                    // Only the first two characters of response.Name are compared, ignoring case.
                    // Any reply not starting with OK throws, using response.Value as the message.
                    if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0) {
                        throw new global::IxneVexMail.MailException("0", response.Value);
                    }
                    this.disposing = true;
                }
                tag = "A" + this.NextCommandTag().ToString("d4");
                // mail.UIDL is sent as the UID argument of UID COPY.
                string targetPath = folder.ServerPath;
                if (this.isSecure) {
                    this.previousCommand = string.Format("{0} UID COPY {1} \"{2}\"\r\n", tag, mail.UIDL, targetPath.Replace("\\", "\\\\"));
                }
                else {
                    this.previousCommand = string.Format("{0} UID COPY {1} \"{2}\"\r\n", tag, mail.UIDL, targetPath);
                }
                await this.ConnectAsync3(this.previousCommand);
                response = await this.SendCommandAsync(tag);
                // Unlike the other commands here, the copy fails only on a BAD or NO reply. Any
                // other reply name is treated as success.
                if (string.Compare(response.Name, 0, "BAD", 0, "BAD".Length, global::System.StringComparison.OrdinalIgnoreCase) == 0) {
                    throw new global::IxneVexMail.MailException("0", response.Value);
                }
                else if (string.Compare(response.Name, 0, "NO", 0, "NO".Length, global::System.StringComparison.OrdinalIgnoreCase) == 0) {
                    throw new global::IxneVexMail.MailException("0", response.Value);
                }
            }
        }
        /// <summary>
        /// Renames a folder in place, keeping its parent. EWS goes through MoveFolderAsync and
        /// WebDAV through RenameFolderAsync2.
        /// </summary>
        async internal System.Threading.Tasks.Task RenameFolderCoreAsync(global::IxneVexMail.MailFolder folder, string newName) {
            if (this.mailServer.Protocol == global::IxneVexMail.Protocol.POP3) {
                throw new global::IxneVexMail.MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (this.mailServer.Protocol == global::IxneVexMail.Protocol.ExchangeEWS) {
                await this.MoveFolderAsync(folder, newName);
            }
            else if (this.mailServer.Protocol == global::IxneVexMail.Protocol.ExchangeWebDAV) {
                await this.RenameFolderAsync2(folder, newName);
            }
            else {
                string serverPath;
                string tag;
                int index;
                string newServerPath;
                CommandResponse response;
                serverPath = folder.ServerPath;
                newServerPath = "";
                // The parent part of the server path is kept, separator included. For example,
                // Inbox/Old with separator / and newName New gives Inbox/ plus the encoded New.
                // With no separator present, the new path is just the encoded name.
                index = serverPath.LastIndexOf(this.folderSeparator);
                if (index != -1) {
                    newServerPath = serverPath.Substring(0, index + 1);
                }
                tag = "A" + this.NextCommandTag().ToString("d4");
                // Only newName is run through EncodeFolderName. The kept prefix is already in
                // server form.
                newServerPath += global::IxneVexMail.MailClient.EncodeFolderName(newName, this.folderSeparator);
                if (this.isSecure) {
                    this.previousCommand = string.Format("{0} RENAME \"{1}\" \"{2}\"\r\n", tag, serverPath.Replace("\\", "\\\\"), newServerPath.Replace("\\", "\\\\"));
                }
                else {
                    this.previousCommand = string.Format("{0} RENAME \"{1}\" \"{2}\"\r\n", tag, serverPath, newServerPath);
                }
                await this.ConnectAsync3(this.previousCommand);
                response = await this.SendCommandAsync(tag);
                if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0) {
                    throw new global::IxneVexMail.MailException("0", response.Value);
                }
                string newFullPath;
                // Both prefixes are taken from the old paths before the folder's fields are
                // overwritten, so descendants can still be matched against the old names. The
                // trailing separator keeps a sibling such as Inbox/Older from matching Inbox/Old.
                string oldFullPrefix = folder.fullPath + this.folderSeparator;
                string oldServerPrefix = serverPath + this.folderSeparator;
                newFullPath = "";
                // The display path is rebuilt with the raw newName, not the encoded one. So
                // Inbox/Old becomes Inbox/New while serverPath gets the encoded form.
                index = folder.fullPath.LastIndexOf(this.folderSeparator);
                if (index != -1) {
                    newFullPath += folder.fullPath.Substring(0, index + 1);
                }
                newFullPath += newName;
                folder.fullPath = newFullPath;
                folder.name = newName;
                folder.serverPath = newServerPath;
                // A cached folder is moved only when its fullPath matches the old display prefix
                // (ignoring case) and its serverPath matches the old server prefix (exactly). For
                // example, Inbox/Old/Sub becomes Inbox/New/Sub in both paths.
                foreach (global::IxneVexMail.MailFolder child in this.folders) {
                    if (child != folder && child.fullPath.StartsWith(oldFullPrefix, global::System.StringComparison.OrdinalIgnoreCase) && child.serverPath.StartsWith(oldServerPrefix, global::System.StringComparison.Ordinal)) {
                        child.fullPath = newFullPath + this.folderSeparator + child.fullPath.Substring(oldFullPrefix.Length);
                        child.serverPath = newServerPath + this.folderSeparator + child.serverPath.Substring(oldServerPrefix.Length);
                    }
                }
                // The flag is cleared only after the server accepted the rename and the cache was
                // updated.
                this.folderRefreshPending = false;
            }
        }
        /// <summary>
        /// Creates a folder under parentFolder, or at the top level when parentFolder is null. EWS
        /// delegates to FetchItemCoreAsync and WebDAV to ResolveItemCoreAsync.
        /// </summary>
        async internal System.Threading.Tasks.Task<global::IxneVexMail.MailFolder> CreateFolderCoreAsync(global::IxneVexMail.MailFolder parentFolder, string name) {
            if (this.mailServer.Protocol == global::IxneVexMail.Protocol.POP3) {
                throw new global::IxneVexMail.MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (this.mailServer.Protocol == global::IxneVexMail.Protocol.ExchangeEWS) {
                return await this.FetchItemCoreAsync(parentFolder, name);
            }
            else if (this.mailServer.Protocol == global::IxneVexMail.Protocol.ExchangeWebDAV) {
                return await this.ResolveItemCoreAsync(parentFolder, name);
            }
            else {
                string tag;
                string fullPath;
                string serverPath;
                CommandResponse response;
                tag = "A" + this.NextCommandTag().ToString("d4");
                fullPath = "";
                serverPath = "";
                // With parent server and display path Inbox and name Work, both paths become
                // Inbox/Work, with the server segment encoded. Without a parent, the server path
                // is just the encoded name and the display path is the name itself.
                if (parentFolder != null) {
                    serverPath = parentFolder.ServerPath;
                    fullPath = parentFolder.FullPath;
                    serverPath = serverPath + this.folderSeparator;
                    fullPath = fullPath + this.folderSeparator;
                    serverPath += global::IxneVexMail.MailClient.EncodeFolderName(name, this.folderSeparator);
                    fullPath += name;
                }
                else {
                    serverPath = global::IxneVexMail.MailClient.EncodeFolderName(name, this.folderSeparator);
                    fullPath = name;
                }
                string createPath = serverPath;
                if (this.isSecure) {
                    this.previousCommand = string.Format("{0} CREATE \"{1}\"\r\n", tag, createPath.Replace("\\", "\\\\"));
                }
                else {
                    this.previousCommand = string.Format("{0} CREATE \"{1}\"\r\n", tag, createPath);
                }
                await this.ConnectAsync3(this.previousCommand);
                response = await this.SendCommandAsync(tag);
                // A rejected CREATE throws before any local folder object exists, so the cache is
                // left unchanged.
                if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0) {
                    throw new global::IxneVexMail.MailException("0", response.Value);
                }
                // The new folder is linked into the parent's subFolders, or into publicFolders at
                // top level, and is always added to the flat folders list. Its subscribed flag is
                // not set here.
                global::IxneVexMail.MailFolder folder;
                folder = new global::IxneVexMail.MailFolder();
                folder.serverPath = serverPath;
                folder.separator = this.folderSeparator;
                folder.fullPath = fullPath;
                folder.name = name;
                if (parentFolder != null) {
                    parentFolder.subFolders.Add(folder);
                }
                else {
                    this.publicFolders.Add(folder);
                }
                this.folders.Add(folder);
                return folder;
            }
        }
        /// <summary>
        /// Deletes a folder on the server, then unlinks it from the cache. EWS uses
        /// DeleteFolderAsync2 and WebDAV uses ReleaseItemCoreAsync.
        /// </summary>
        async internal System.Threading.Tasks.Task DeleteFolderCoreAsync(global::IxneVexMail.MailFolder folder) {
            if (this.mailServer.Protocol == global::IxneVexMail.Protocol.POP3) {
                throw new global::IxneVexMail.MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (this.mailServer.Protocol == global::IxneVexMail.Protocol.ExchangeEWS) {
                await this.DeleteFolderAsync2(folder);
            }
            else if (this.mailServer.Protocol == global::IxneVexMail.Protocol.ExchangeWebDAV) {
                await this.ReleaseItemCoreAsync(folder);
            }
            else {
                string tag;
                string serverPath;
                CommandResponse response;
                int count;
                int separatorIndex;
                global::System.Collections.Generic.List<global::IxneVexMail.MailFolder> siblings;
                tag = "A" + this.NextCommandTag().ToString("d4");
                serverPath = folder.ServerPath;
                if (this.isSecure) {
                    this.previousCommand = string.Format("{0} DELETE \"{1}\"\r\n", tag, serverPath.Replace("\\", "\\\\"));
                }
                else {
                    this.previousCommand = string.Format("{0} DELETE \"{1}\"\r\n", tag, serverPath);
                }
                await this.ConnectAsync3(this.previousCommand);
                response = await this.SendCommandAsync(tag);
                // If the server refuses the DELETE, the exception is thrown before the cache is
                // touched.
                if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0) {
                    throw new global::IxneVexMail.MailException("0", response.Value);
                }
                // Only the first entry whose FullPath matches, ignoring case, is removed. The
                // break right after RemoveAt means the cached count and the shifted indexes are
                // never used past the removal.
                count = this.folders.Count;
                for (int i = 0; i < count; i++) {
                    if (string.Compare(this.folders[i].FullPath, folder.FullPath, global::System.StringComparison.OrdinalIgnoreCase) == 0) {
                        this.folders.RemoveAt(i);
                        break;
                    }
                }
                // The sibling list is found by looking up the parent's display path in folders.
                // For Inbox/Work the lookup is for Inbox. A path with no separator, or a parent
                // not found in the cache, leaves siblings as publicFolders.
                separatorIndex = folder.FullPath.LastIndexOf(this.folderSeparator);
                siblings = this.publicFolders;
                if (separatorIndex != -1) {
                    string parentPath;
                    parentPath = folder.FullPath.Substring(0, separatorIndex);
                    count = this.folders.Count;
                    for (int i = 0; i < count; i++) {
                        global::IxneVexMail.MailFolder candidate;
                        candidate = this.folders[i];
                        if (string.Compare(candidate.FullPath, parentPath, global::System.StringComparison.OrdinalIgnoreCase) == 0) {
                            siblings = candidate.subFolders;
                            break;
                        }
                    }
                }
                // As above, only the first matching entry is removed from the sibling list. The
                // loop stops immediately after removing it.
                count = siblings.Count;
                for (int i = 0; i < count; i++) {
                    if (string.Compare(siblings[i].FullPath, folder.FullPath, global::System.StringComparison.OrdinalIgnoreCase) == 0) {
                        siblings.RemoveAt(i);
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Subscribes a folder. Every protocol except the IMAP branch throws a MailException.
        /// </summary>
        async internal System.Threading.Tasks.Task SubscribeFolderCoreAsync(global::IxneVexMail.MailFolder folder) {
            if (this.mailServer.Protocol == global::IxneVexMail.Protocol.POP3) {
                throw new global::IxneVexMail.MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (this.mailServer.Protocol == global::IxneVexMail.Protocol.ExchangeEWS) {
                throw new global::IxneVexMail.MailException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            }
            else if (this.mailServer.Protocol == global::IxneVexMail.Protocol.ExchangeWebDAV) {
                throw new global::IxneVexMail.MailException("0", "-ERR ExchangeWebDAV protocol doesn't support the operation!");
            }
            else {
                // An already subscribed folder sends nothing and consumes no command tag.
                if (folder.Subscribed == false) {
                    string tag;
                    string serverPath;
                    CommandResponse response;
                    tag = "A" + this.NextCommandTag().ToString("d4");
                    serverPath = folder.ServerPath;
                    if (this.isSecure) {
                        this.previousCommand = string.Format("{0} SUBSCRIBE \"{1}\"\r\n", tag, serverPath.Replace("\\", "\\\\"));
                    }
                    else {
                        this.previousCommand = string.Format("{0} SUBSCRIBE \"{1}\"\r\n", tag, serverPath);
                    }
                    await this.ConnectAsync3(this.previousCommand);
                    response = await this.SendCommandAsync(tag);
                    if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0) {
                        throw new global::IxneVexMail.MailException("0", response.Value);
                    }
                    // The local flag is set only after the server answers OK, so a failed
                    // SUBSCRIBE leaves it false.
                    folder.subscribed = true;
                }
            }
        }
    }
}
