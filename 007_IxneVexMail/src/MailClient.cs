/*
 * Holds the text-parsing, path-mapping, folder-tree and connection helpers of the mail client,
 * plus WinRT async entry points that wrap internal Task methods with AsyncInfo.Run. Command and
 * response text is tokenized with bracket and quote awareness, status words are pulled from
 * response lines, IMAP literal size markers are detected, and header blocks are split into
 * HeaderField entries. The protocol of currentServer decides how responses and connection state
 * are treated. Close resets the shared connection fields (socket, connectedState, cookies and the
 * login and refresh flags) that IsConnected and the async operations depend on.
 */
namespace IxneVexMail
{
    internal sealed partial class MailClient : global::IxneVexMail.ClientBase
    {
        /// <summary>
        /// Splits on spaces and tabs but keeps each group in double quotes, parentheses, square,
        /// curly or angle brackets together as one token, brackets included.
        /// </summary>
        private static string[] SplitArguments(string text)
        {
            return SplitTokens(text, "\"([{<", "\")]}>", " \t");
        }

        /// <summary>
        /// Walks the text from delimiter to delimiter, tracking one active bracket pair and its
        /// nesting depth, and cuts a token only at a separator or the zero byte that ends the text
        /// while depth is zero. Example: FETCH (FLAGS UID) "a b" gives FETCH, (FLAGS UID) and "a
        /// b".
        /// </summary>
        private static string[] SplitTokens(string text, string openChars, string closeChars, string separators)
        {
            // Null or empty input gives an empty array, never null.
            if ((text == null) || (text.Length == 0))
            {
                return new string[0];
            }

            var tokens = new global::System.Collections.Generic.List<string>();
            var start = (BufferCursor)text;
            var cursor = start.Clone();
            var depth = 0;
            // The search set starts as separators plus openers and is narrowed to one pair while
            // inside a group.
            var delimiters = string.Format("{0}{1}", separators, openChars);
            var openCursor = (BufferCursor)openChars;
            var separatorCursor = (BufferCursor)separators;
            byte openChar = 0;
            byte closeChar = 0;
            string activePair = string.Empty;
            BufferCursor match;
            string token;
            while ((cursor = cursor.IndexOfString(delimiters)) != (BufferCursor)null)
            {
                // A match is found only for an opening character; match minus openCursor is its
                // index in openChars, which picks the closer at the same index.
                match = openCursor.IndexOfByte(cursor.Peek());
                // An opener right after a backslash (byte 92) is stepped over, so an escaped quote
                // neither opens nor closes a group.
                if ((match != (BufferCursor)null) && (cursor.Position > 0) && (cursor.PeekAt(-1) == 92))
                {
                    cursor++;
                    continue;
                }
                else if ((match != (BufferCursor)null) && (activePair.Length == 0))
                {
                    openChar = cursor.Peek();
                    // For example '[' is at index 2 of openChars, so closeChar becomes ']'.
                    closeChar = global::System.Convert.ToByte(closeChars[match - openCursor]);
                    delimiters = string.Format("{0}{1}", global::System.Convert.ToChar(openChar), global::System.Convert.ToChar(closeChar));
                    activePair = delimiters;
                    cursor++;
                    depth++;
                    continue;
                }
                else
                {
                    // For double quotes openChar equals closeChar, so this test wins and quotes
                    // never nest; for other pairs a repeated opener raises depth, keeping ((a) b)
                    // as one token.
                    if (cursor.Peek() == closeChar)
                    {
                        depth--;
                        cursor++;
                    }
                    else if (cursor.Peek() == openChar)
                    {
                        depth++;
                        cursor++;
                    }

                    // Depth zero alone does not end a token: the next byte must be a separator or
                    // zero, otherwise the token runs on.
                    if (depth <= 0)
                    {
                        if ((cursor.Peek() == 0) || (separatorCursor.IndexOfByte(cursor.Peek()) != (BufferCursor)null))
                        {
                            activePair = string.Empty;
                            delimiters = string.Format("{0}{1}", separators, openChars);
                            // Text from start to cursor is trimmed of whitespace, then of
                            // separators; empty pieces from runs of separators are dropped.
                            token = start.ReadText(cursor - start).Trim(" \r\n\t".ToCharArray());
                            token = token.Trim(separators.ToCharArray());
                            if (token.Length > 0)
                            {
                                tokens.Add(token);
                            }

                            if (cursor.Peek() == 0)
                            {
                                // Clearing start stops the tail below from adding the last token a
                                // second time.
                                start = (BufferCursor)null;
                                break;
                            }

                            cursor++;
                            start = cursor.Clone();
                        }
                    }
                }
            }

            string rest;
            // Text after the last cut, including an unclosed group, becomes the final token: a (b
            // c gives a and (b c.
            if (start != (BufferCursor)null)
            {
                rest = start.ToString().Trim(" \r\n\t".ToCharArray());
                rest = rest.Trim(separators.ToCharArray());
                if (rest.Length > 0)
                {
                    tokens.Add(rest);
                }
            }

            return tokens.ToArray();
        }

        /// <summary>
        /// For POP3 the whole line is the status, and an empty line gives -ERR. For other protocols
        /// an empty tag gives the first word (* from * OK ready), and a non-empty tag gives the
        /// second (OK from A001 OK done). Only whether tag is empty matters; its value is not
        /// compared with the line.
        /// </summary>
        private string ParseResponseLine(string tag, string line, object state, global::System.Exception error, object context)
        {
            if (line.Length == 0)
            {
                if (this.currentServer.Protocol == ProtocolType.Pop3)
                {
                    return "-ERR";
                }

                return "BAD";
            }

            int index;
            if (this.currentServer.Protocol == ProtocolType.Pop3)
            {
                return line;
            }

            // A line with no whitespace at all, such as OK alone, yields BAD.
            index = line.IndexOfAny(" \t\r\n".ToCharArray());
            if (index == -1)
            {
                return "BAD";
            }

            string status = string.Empty;
            if (tag.Length == 0)
            {
                status = line.Substring(0, index).TrimEnd(" \t\r\n".ToCharArray());
                // A line that starts with whitespace has an empty first word, so the whole line is
                // returned.
                if (status.Length == 0)
                {
                    status = line;
                }

                return status;
            }

            // statusStart is just past the first whitespace; with two spaces, as in A1  OK, the
            // second word is empty and BAD is returned.
            index += 1;
            int statusStart = index;
            index = line.IndexOfAny(" \t\r\n".ToCharArray(), statusStart);
            if (index == -1)
            {
                status = line.Substring(statusStart).TrimEnd(" \t\r\n".ToCharArray());
            }
            else
            {
                status = line.Substring(statusStart, index - statusStart).TrimEnd(" \t\r\n".ToCharArray());
            }

            if (status.Length == 0)
            {
                status = "BAD";
            }

            return status;
        }

        /// <summary>
        /// Returns the last line of data, with its final LF, and sets offset to where that line
        /// begins, looking no earlier than start. Data not ending in LF gives an empty string and
        /// leaves offset unchanged. Example: a\nOK\n with start 0 stops at the LF at index 1, so
        /// offset becomes 2 and the result is OK\n.
        /// </summary>
        private string ReadTrailingText(int start, byte[] data, ref int offset)
        {
            if (data[data.Length - 1] != 10)
            {
                return string.Empty;
            }

            for (int index = data.Length - 2; index >= start; index--)
            {
                if (data[index] == 10)
                {
                    offset = index + 1;
                    return global::System.Text.Encoding.UTF8.GetString(data, offset, data.Length - offset);
                }

                // With no earlier LF down to start, everything from start on counts as the line.
                if (index == start)
                {
                    offset = index;
                    return global::System.Text.Encoding.UTF8.GetString(data, offset, data.Length - offset);
                }
            }

            // Reached when start is past Length - 2, for example a lone \n with start 0; offset
            // stays unchanged.
            return string.Empty;
        }

        public int Timeout
        {
            get
            {
                return this.timeout;
            }

            set
            {
                this.timeout = value;
            }
        }

        public MailServer CurrentMailServer
        {
            get
            {
                return this.currentServer;
            }
        }

        /// <summary>
        /// Builds a HeaderCollection from the bytes at offset, parsing at most the first 20480
        /// bytes. A line that begins with a space or tab is a folded continuation, as in RFC 5322,
        /// and stays with the field before it. Lines without a colon are dropped.
        /// </summary>
        private HeaderCollection ParseHeaders(byte[] data, int offset)
        {
            HeaderCollection headers = new HeaderCollection();
            var cursor = (BufferCursor)data;
            cursor = cursor + offset;
            // When ReadLineTrimmed returns a cursor, only the bytes up to it are copied, capped at
            // maxSize, and parsing continues on that copy.
            BufferCursor end = cursor.ReadLineTrimmed();
            byte[] buffer = null;
            int maxSize = 20480;
            if (end != (BufferCursor)null)
            {
                var length = end - cursor;
                if (length >= maxSize)
                {
                    length = maxSize;
                }

                buffer = new byte[length];
                global::System.Buffer.BlockCopy(data, cursor.Position, buffer, 0, length);
                cursor = (BufferCursor)buffer;
            }

            // The cap also applies when no end was found and parsing would otherwise run over the
            // rest of data.
            if (cursor.Remaining > maxSize)
            {
                buffer = new byte[maxSize];
                global::System.Buffer.BlockCopy(cursor.Bytes, cursor.Position, buffer, 0, maxSize);
                cursor = (BufferCursor)buffer;
            }

            var lineStart = cursor.Clone();
            end = lineStart.Clone();
            string line;
            HeaderField field;
            while ((end = end.FindBodyStart()) != (BufferCursor)null)
            {
                // lineStart is not moved on a folded line, so the continuation becomes part of the
                // same field text.
                if ((end.Current != 32) && (end.Current != 9))
                {
                    line = lineStart.ReadText(end - lineStart).Trim("\r\n \t".ToCharArray());
                    if ((line.Length > 0) && (line.IndexOf(":") != -1))
                    {
                        field = new HeaderField(line);
                        headers.Add(field);
                    }

                    lineStart = end;
                }
            }

            // Whatever follows the last boundary is parsed as one more field if it has a colon.
            if (lineStart == (BufferCursor)null)
            {
                return headers;
            }

            string rest = lineStart.ToString().Trim("\r\n \t".ToCharArray());
            if ((rest.Length > 0) && (rest.IndexOf(":") != -1))
            {
                HeaderField lastField = new HeaderField(rest);
                headers.Add(lastField);
            }

            return headers;
        }

        /// <summary>
        /// Maps a name or app URI to a Windows file path. A bare name resolves into the install
        /// folder. Relative paths without a colon become ms-appx URIs and are then mapped to the
        /// install folder. ms-appdata local, temp and roaming URIs map to those folders, and
        /// anything else is returned as given.
        /// </summary>
        internal string ResolvePath(string path)
        {
            if (path.IndexOfAny("\\/".ToCharArray()) == -1)
            {
                path = global::Windows.ApplicationModel.Package.Current.InstalledLocation.Path + "\\" + path;
                path = path.Replace("/", "\\");
                return path;
            }

            if ((path.IndexOf(":") == -1) && (path.Length > 0))
            {
                if (path[0] == '/')
                {
                    path = "ms-appx://" + path;
                }
                else
                {
                    path = "ms-appx:///" + path;
                }
            }

            if (string.Compare(path, 0, "ms-appx:/", 0, "ms-appx:/".Length) == 0)
            {
                path = path.Substring("ms-appx:/".Length);
                int skip = 0;
                for (; skip < path.Length; skip++)
                {
                    if ((path[skip] != '\\') && (path[skip] != '/'))
                    {
                        break;
                    }
                }

                if (skip > 0)
                {
                    path = path.Substring(skip);
                }

                path = global::Windows.ApplicationModel.Package.Current.InstalledLocation.Path + "\\" + path;
                path = path.Replace("/", "\\");
            }

            if (string.Compare(path, 0, "ms-appdata:///local/", 0, "ms-appdata:///local/".Length) == 0)
            {
                path = path.Substring("ms-appdata:///local/".Length);
                path = global::Windows.Storage.ApplicationData.Current.LocalFolder.Path + "\\" + path;
                path = path.Replace("/", "\\");
                return path;
            }

            if (string.Compare(path, 0, "ms-appdata:///temp/", 0, "ms-appdata:///temp/".Length) == 0)
            {
                path = path.Substring("ms-appdata:///temp/".Length);
                path = global::Windows.Storage.ApplicationData.Current.TemporaryFolder.Path + "\\" + path;
                path = path.Replace("/", "\\");
                return path;
            }

            if (string.Compare(path, 0, "ms-appdata:///roaming/", 0, "ms-appdata:///roaming/".Length) == 0)
            {
                path = path.Substring("ms-appdata:///roaming/".Length);
                path = global::Windows.Storage.ApplicationData.Current.RoamingFolder.Path + "\\" + path;
                path = path.Replace("/", "\\");
                return path;
            }

            // Paths containing a colon that match no scheme, such as drive paths, come back
            // untouched, with their slashes left as they are.
            return path;
        }

        public bool IsConnected
        {
            get
            {
                // Exchange protocols go by the flag alone; the others also need a live socket.
                if ((this.currentServer.Protocol == ProtocolType.ExchangeEWS) || (this.currentServer.Protocol == ProtocolType.ExchangeWebDAV))
                {
                    return this.connectedState;
                }

                if (this.socket == (global::Windows.Networking.Sockets.StreamSocket)null)
                {
                    return false;
                }

                return this.connectedState;
            }
        }

        public void Close()
        {
            // The flags and cookies are cleared before the socket is disposed, so they are reset
            // even if Dispose throws; in that case the exception is swallowed and socket keeps its
            // old reference.
            try
            {
                this.foldersRefreshed = false;
                this.autoLogin = false;
                this.connectedState = false;
                this.isConnecting = false;
                this.isClosing = false;
                this.cookies = (global::System.Net.CookieCollection)null;
                if (this.socket != (global::Windows.Networking.Sockets.StreamSocket)null)
                {
                    this.socket.Dispose();
                }

                this.socket = (global::Windows.Networking.Sockets.StreamSocket)null;
            }
            catch (global::System.Exception)
            {
            }
        }

        public global::Windows.Foundation.IAsyncAction RefreshFoldersAsync()
        {
            // The flag is cleared before the operation starts, so LogonAsync runs with it false;
            // the cancellation token from AsyncInfo.Run is passed on to LogonAsync.
            this.foldersRefreshed = false;
            return global::System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(LogonAsync);
        }

        /// <summary>
        /// Detects an IMAP literal marker such as {342} at the very end of text. Returns true only
        /// if the braces are last, with one or more characters between them that are all digits.
        /// </summary>
        private bool TryParseLiteralSize(string text, ref int position)
        {
            int brace = text.LastIndexOf('{');
            if (brace == -1)
            {
                return false;
            }

            // Needs at least one character between the braces, so {} fails here.
            if ((brace + 1) >= (text.Length - 1))
            {
                return false;
            }

            if (text[text.Length - 1] != '}')
            {
                return false;
            }

            var isNumber = false;
            for (var index = brace + 1; index < (text.Length - 1); index++)
            {
                var current = text[index];
                if (current >= '0' && current <= '9')
                {
                    isNumber = true;
                }
                else
                {
                    isNumber = false;
                    break;
                }
            }

            // position is set to the brace once the shape checks pass, even if the digit check
            // failed, so callers must test the return value.
            position = brace;
            return isNumber;
        }

        /// <summary>
        /// Fills subFolders with the direct children of parentPath found in the flat list, then
        /// recurses into each child's own SubFolders. With delimiter / and parent INBOX, INBOX/Work
        /// is added and INBOX/Work/Old is left for the next level; with an empty parent, only
        /// top-level names such as INBOX are taken.
        /// </summary>
        private void CollectSubFolders(global::System.Collections.Generic.List<MailFolder> allFolders, global::System.Collections.Generic.List<MailFolder> subFolders, string parentPath)
        {
            subFolders.Clear();
            int count = allFolders.Count;
            for (int index = 0; index < count; index++)
            {
                MailFolder folder = allFolders[index];
                string path = folder.FullPath;
                // Skips paths no longer than the parent, paths not starting with it (ignoring
                // case), and paths where the parent prefix is not followed by the delimiter.
                if ((path.Length <= parentPath.Length) || ((parentPath.Length != 0) && ((string.Compare(path, 0, parentPath, 0, parentPath.Length, global::System.StringComparison.OrdinalIgnoreCase) != 0) || ((path.Length > parentPath.Length) && (path[parentPath.Length] != this.folderDelimiter)))))
                {
                    continue;
                }

                // A further delimiter means a deeper descendant, unless it is a trailing one.
                var separator = path.IndexOf(this.folderDelimiter, parentPath.Length + 1);
                if ((separator != -1) && (separator != (path.Length - 1)))
                {
                    continue;
                }

                subFolders.Add(folder);
                // The trailing delimiter is removed so the children's prefix check lines up with
                // the delimiter that follows it.
                if (separator == (path.Length - 1))
                {
                    path = path.Substring(0, path.Length - 1);
                }

                this.CollectSubFolders(allFolders, folder.SubFolders, path);
            }
        }

        public global::Windows.Foundation.IAsyncOperation<global::System.Collections.Generic.IList<MailFolder>> GetFoldersAsync()
        {
            // GetMessagesAsync runs as the method group, so it receives the cancellation token.
            return global::System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<global::System.Collections.Generic.IList<MailFolder>>(GetMessagesAsync);
        }

        public global::Windows.Foundation.IAsyncOperation<bool> ExistFolderAsync(MailFolder folder)
        {
            // This lambda, and those of the methods below, ignores the token, so a WinRT cancel
            // request does not reach the inner call.
            return global::System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<bool>((global::System.Threading.CancellationToken token) => this.FolderExistsAsync(folder));
        }

        public global::Windows.Foundation.IAsyncOperation<string> GetImap4FolderUIDAsync(MailFolder folder)
        {
            return global::System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>((global::System.Threading.CancellationToken token) => this.GetFolderUidAsync(folder));
        }

        public global::Windows.Foundation.IAsyncAction SelectFolderAsync(MailFolder folder)
        {
            return global::System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((global::System.Threading.CancellationToken token) => this.SelectFolderInternalAsync(folder));
        }

        /// <summary>
        /// ReadOnlyArray marks data as input only across the WinRT boundary; changes made to it
        /// inside are not guaranteed to reach the caller.
        /// </summary>
        public global::Windows.Foundation.IAsyncAction AppendAsync(MailFolder folder, [global::System.Runtime.InteropServices.WindowsRuntime.ReadOnlyArray] byte[] data)
        {
            return global::System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((global::System.Threading.CancellationToken token) => this.AppendDataAsync(folder, data));
        }

        /// <summary>
        /// flags and dt are passed to AppendDataExAsync together with the folder and data.
        /// </summary>
        public global::Windows.Foundation.IAsyncAction AppendExAsync(MailFolder folder, [global::System.Runtime.InteropServices.WindowsRuntime.ReadOnlyArray] byte[] data, string flags, global::System.DateTimeOffset dt)
        {
            return global::System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((global::System.Threading.CancellationToken token) => this.AppendDataExAsync(folder, data, flags, dt));
        }
    }
}
