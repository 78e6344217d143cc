/*
 * Implements the connection, logging and folder-listing steps of a mail client. ConnectSocketAsync
 * closes any old connection, clears the conversation text, and opens a socket with a timeout. Each
 * step is recorded in conversationBuilder and appended to the log file through
 * SetCurrentFolderAsync. ReadLineAsync gathers decoded server chunks until a terminator ends the
 * text. GetFolderListAsync calls HandleErrorAsync, which fills mailInfoCache only while
 * isCommandPending is false. For IMAP it sends LIST, then LSUB to mark subscribed folders, and
 * sets the flag so later calls reuse the cache.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Reads server chunks until the decoded text gathered so far ends with terminator; the
        /// test runs on the whole buffer, so a terminator split across two chunks is detected.
        /// </summary>
        private async Task<string> ReadLineAsync(string terminator)
        {
            StringBuilder buffer = new StringBuilder();

            while (true)
            {
                byte[] data = await ReadResponseAsync();
                string s = Encoding.UTF8.GetString(data, 0, data.Length);

                buffer.Append(s);

                // The end of the gathered text is tested, so a read that delivers only the
                // terminator also ends the loop.
                if (buffer.Length < terminator.Length)
                    continue;

                // The last terminator.Length characters are compared. With terminator "\r\n",
                // chunks "+OK\r" and "\n" give "+OK\r\n", whose last two characters match, so the
                // loop stops.
                if (String.Compare(buffer.ToString(buffer.Length - terminator.Length, terminator.Length), terminator) == 0)
                    break;
            }

            // The result keeps the terminator and any text that arrived before it in the same
            // chunks.
            return buffer.ToString();
        }

        /// <summary>
        /// Appends content to the file named by logFileName, resolved through ResolveAppPath. It
        /// does nothing when no log name is set, and any failure is swallowed so logging never
        /// interrupts the connection.
        /// </summary>
        private async Task SetCurrentFolderAsync(string content)
        {
            if (String.IsNullOrEmpty(logFileName) || logFileName.Length == 0)
                return;

            try
            {
                string path = this.ResolveAppPath(logFileName);
                // The path splits at its last slash or backslash, so "C:\logs\mail.txt" gives dir
                // "C:\logs" and name "mail.txt". With no separator, index is -1, Substring throws,
                // and the catch below drops the entry.
                int index = path.LastIndexOfAny("\\/".ToCharArray());
                string dir = path.Substring(0, index);
                string name = path.Substring(index + 1);

                StorageFolder folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(dir);
                // OpenIfExists keeps the existing file, so successive calls add to one growing
                // log.
                StorageFile file = await folder.CreateFileAsync(name, CreationCollisionOption.OpenIfExists);

                await Windows.Storage.FileIO.AppendTextAsync(file, content, Windows.Storage.Streams.UnicodeEncoding.Utf8);
            }
            catch (Exception)
            {
            }
        }

        private async Task ConnectSocketAsync(AccountSettings server)
        {
            // The previous socket is closed, and the secure flag, conversation text and last
            // command are reset, so each connect starts a fresh transcript.
            Close();
            isSecure = false;
            conversationBuilder.Remove(0, conversationBuilder.Length);
            lastCommand = "";

            conversationBuilder.Append("Resolving server ...\r\n");
            conversationBuilder.Append(connectionSettings.ToConversationString());
            conversationBuilder.Append("\r\n");

            // The full transcript so far (the resolving notice and connection settings) goes to
            // the log before any network work.
            await SetCurrentFolderAsync(conversationBuilder.ToString());

            try
            {
                conversationBuilder.Append(string.Format("Create socket stream ...\r\n"));

                await SetCurrentFolderAsync(string.Format("Create socket stream ...\r\n"));

                socket = new StreamSocket();
            }
            catch (Exception ex)
            {
                // The message is added to the transcript before rethrowing, so callers reading the
                // conversation see why socket creation failed.
                String notice = string.Format("{0}\r\n", ex.Message);
                conversationBuilder.Append(notice);
                throw ex;
            }

            CancellationTokenSource cancellationSource = new CancellationTokenSource();

            try
            {
                conversationBuilder.Append("Start to connecting ... \r\n");

                await SetCurrentFolderAsync("Start to connecting ... \r\n");

                string notice = string.Format("{0}, {1}\r\n", server.Server, server.Port);
                conversationBuilder.Append(notice);

                await SetCurrentFolderAsync(notice);

                // connectTimeout is in seconds; 30 gives a 30000 ms timer that cancels the connect
                // attempt.
                cancellationSource.CancelAfter(connectTimeout * 1000);
                HostName hostname = new Windows.Networking.HostName(server.Server);

                // With no caller token only the timer can cancel the connect. Otherwise a linked
                // source lets either the caller or the timer cancel it.
                if (cancellationToken == CancellationToken.None)
                {
                    await socket.ConnectAsync(hostname, string.Format("{0}", server.Port)).AsTask(cancellationSource.Token);
                }
                else
                {
                    CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancellationSource.Token);
                    await socket.ConnectAsync(hostname, string.Format("{0}", server.Port)).AsTask(cts.Token);
                }

                conversationBuilder.Append("Connected\r\n\r\n");

                await SetCurrentFolderAsync("Connected\r\n\r\n");
            }
            catch (TaskCanceledException)
            {
                // Which source fired decides the message: the timer gives a timeout error, and
                // anything else is reported as a caller cancellation.
                if (cancellationSource.IsCancellationRequested)
                    throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                else
                    throw new Exception("Operation was cancelled!");
            }
            catch (Exception ex)
            {
                String notice = string.Format("{0}\r\n", ex.Message);
                conversationBuilder.Append(notice);
                throw ex;
            }

            // The invocation list comes from the WinRT event-registration table and is null when
            // no handler is registered, hence the check.
            EventHandler<ConnectionEventArgs> connectedEvent = EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref connectedTokens).InvocationList;
            if (connectedEvent != null) connectedEvent(this, new ConnectionEventArgs() { Status = "Connected" });
        }

        private async Task HandleErrorAsync(object sender, Exception error)
        {
            CommandResponse ret = null;
            string tag;
            string line;
            string[] lines;
            int nCount;

            // The folder list is built only while isCommandPending is false; once it is set, later
            // calls return at once and reuse mailInfoCache.
            if (isCommandPending == false)
            {
                // For POP3 no folders are requested; the flag is set and the cache is left as it
                // is.
                if (connectionSettings.Protocol == ServerProtocol2.Pop3)
                {
                    isCommandPending = true;
                }
                else
                {
                    pendingMailInfos.Clear();
                    mailInfoCache.Clear();

                    if (connectionSettings.Protocol == ServerProtocol2.ExchangeEWS)
                    {
                        // Exchange protocols fill the cache straight from the item query.
                        // isAuthenticated chooses SearchFilter.All over AllInSubFolders.
                        mailInfoCache = await GetItemsAsync(connectionSettings, "", null, isAuthenticated ? SearchFilter.All : SearchFilter.AllInSubFolders);
                        isCommandPending = true;
                    }
                    else if (connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
                    {
                        mailInfoCache = await GetMailItemsAsync(connectionSettings, "", null, isAuthenticated ? SearchFilter.All : SearchFilter.AllInSubFolders);
                        isCommandPending = true;
                    }
                    else
                    {
                        ret = null;

                        // Tags are "A" plus a four-digit counter, so a counter value of 7 gives
                        // "A0007". ConnectAsync3 reads the reply for this tag.
                        tag = string.Format("A{0}", NextCommandTag().ToString("d4"));
                        lastCommand = string.Format("{0} LIST \"\" \"*\"\r\n", tag);

                        await SendTextAsync(lastCommand);

                        ret = await ConnectAsync3(tag);

                        // The status must begin with OK, case-insensitively; NO or BAD raises a
                        // MailException with the server text.
                        if (String.Compare(ret.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                            throw new MailException("0", ret.Text);

                        lines = ret.Text.Split('\n');
                        nCount = lines.Length;
                        line = "";

                        // The last element after the split is not parsed.
                        for (int i = 0; i < nCount - 1; i++)
                        {
                            string strTemp = lines[i].TrimEnd("\r\n".ToCharArray());
                            int nTemp = -1;

                            // When a line carries a literal length, only its first nTemp
                            // characters are kept and the next line is appended before parsing.
                            // This joins a name sent as a literal to its LIST line.
                            if (TryParseLiteralLength(strTemp, ref nTemp))
                            {
                                strTemp = strTemp.Substring(0, nTemp);
                                line += strTemp;
                                continue;
                            }
                            else
                            {
                                line += strTemp;
                            }

                            string[] pairs = SplitTokens(line);
                            // A line with fewer than five tokens is dropped along with any text
                            // joined onto it.
                            if (pairs.Length < 5)
                            {
                                line = "";
                                continue;
                            }

                            string name = pairs[4].Trim("\"".ToCharArray());
                            // More than five tokens means the name was split. It is then taken
                            // from the last place token 4 appears in the line to the line's end,
                            // with quotes trimmed.
                            if (pairs.Length > 5)
                            {
                                int k = line.LastIndexOf(name);

                                if (k != -1)
                                    name = line.Substring(k).Trim("\"".ToCharArray());
                            }

                            line = "";

                            if (isFolderSelected == true)
                            {
                                // While isFolderSelected is true, doubled backslashes in the raw
                                // name become single ones before decoding.
                                name = name.Replace("\\\\", "\\");
                            }

                            // Names are decoded from modified UTF-7; a name that decodes to empty
                            // is skipped.
                            string path = DecodeModifiedUtf7(name, IntPtr.Zero, null);
                            if (path.Length == 0)
                                continue;

                            string fullName = name;
                            if (fullName.Length > 0 && fullName[0] == '"')
                                fullName = fullName.Trim("\"".ToCharArray());

                            int k2 = path.LastIndexOf(folderDelimiter);
                            string baseName = path;

                            // The display name is the part after the last delimiter unless the
                            // delimiter ends the path. With "/", "Inbox/Work" gives "Work", but
                            // "Inbox/" keeps the whole path.
                            if (k2 != -1)
                            {
                                if (k2 != path.Length - 1)
                                {
                                    baseName = path.Substring(k2 + 1);
                                }
                            }

                            MailFolder folder = new MailFolder();

                            folder.ServerPath = fullName;
                            folder.Delimiter = folderDelimiter;
                            folder.Attributes = pairs[2];
                            folder.DecodedPath = path;
                            folder.DisplayName = baseName;
                            // Attributes are matched case-insensitively, so "\Noselect" and
                            // "\NOSELECT" both mark a folder that cannot be selected.
                            if (folder.Attributes.ToUpper().IndexOf("NOSELECT") != -1)
                                folder.IsNoSelect = true;

                            pendingMailInfos.Add(folder);
                        }

                        tag = string.Format("A{0}", NextCommandTag().ToString("d4"));
                        lastCommand = string.Format("{0} LSUB \"\" \"*\"\r\n", tag);

                        await SendTextAsync(lastCommand);

                        ret = await ConnectAsync3(tag);

                        if (String.Compare(ret.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                            throw new MailException("0", ret.Text);

                        lines = ret.Text.Split('\n');
                        nCount = lines.Length;
                        // Only folders gathered from LIST are searched; LSUB adds none.
                        int totalFolder = pendingMailInfos.Count;
                        line = "";

                        for (int i = 0; i < nCount - 1; i++)
                        {
                            string strTemp = lines[i].TrimEnd("\r\n".ToCharArray());
                            int nTemp = -1;

                            if (TryParseLiteralLength(strTemp, ref nTemp))
                            {
                                strTemp = strTemp.Substring(0, nTemp);
                                line += strTemp;
                                continue;
                            }
                            else
                            {
                                line += strTemp;
                            }

                            string[] pairs = SplitTokens(line);
                            if (pairs.Length < 5)
                            {
                                line = "";
                                continue;
                            }

                            string name = pairs[4].Trim("\"".ToCharArray());
                            if (pairs.Length > 5)
                            {
                                int k = line.LastIndexOf(name);

                                if (k != -1)
                                    name = line.Substring(k).Trim("\"".ToCharArray());
                            }

                            line = "";

                            if (isFolderSelected == true)
                            {
                                name = name.Replace("\\\\", "\\");
                            }

                            string path = DecodeModifiedUtf7(name, IntPtr.Zero, null);

                            for (int j = 0; j < totalFolder; j++)
                            {
                                MailFolder f = pendingMailInfos[j];

                                // A subscribed name marks the first LIST folder whose FullPath
                                // equals the decoded path, ignoring case. Names with no match are
                                // ignored.
                                if (String.Compare(f.FullPath, path, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    f.IsSubscribed = true;
                                    break;
                                }
                            }
                        }

                        // The flat list is handed to CollectSubfolders with an empty root to fill
                        // mailInfoCache, and only then is the flag set. A failure above leaves it
                        // false, so the next call retries.
                        CollectSubfolders(pendingMailInfos, mailInfoCache, "");
                        isCommandPending = true;
                    }
                }
            }
        }

        private async Task<IList<MailFolder>> GetFolderListAsync()
        {
            // Both arguments are unused by HandleErrorAsync; the call only makes sure the cache is
            // filled.
            await HandleErrorAsync(null, null);

            int nCount = mailInfoCache.Count;
            List<MailFolder> folders = new List<MailFolder>();

            // The cached folders are copied into a new list, so changes a caller makes to the
            // returned list do not change the cache. The folder objects themselves are shared.
            for (int i = 0; i < nCount; i++)
            {
                folders.Add(mailInfoCache[i]);
            }

            return folders;
        }
    }
}
