/*
 * Implements part of a mail client that talks to POP3, tagged-response and Exchange servers over a
 * socket. It also has helpers that turn app URIs into file paths, split bracketed value lists,
 * pull status tokens and header fields out of raw responses, and rebuild a folder tree from flat
 * folder paths. Public operations hand their arguments to small closure or runner objects and wrap
 * them with AsyncInfo.Run, so callers get WinRT IAsyncAction or IAsyncOperation results. Private
 * Task methods each start a state machine struct that carries this client and the call's
 * arguments. The fields connectionSettings, socket, folderDelimiter and the session flags are
 * shared by all of these, and Close resets the flags and releases the socket.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Windows.Foundation;
using Windows.Networking.Sockets;
using Windows.Security.Cryptography.Certificates;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.ApplicationModel;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Turns a bare file name, a package-relative path or an ms-appx or ms-appdata URI into an
        /// absolute file system path with backslash separators. Values that match none of these
        /// forms, such as "C:\x" or an http URL, come back unchanged. The prefix comparisons use a
        /// case-sensitive string.Compare overload, so an upper-case scheme is not mapped.
        /// </summary>
        internal string ResolveAppPath(string value)
        {
            string url = value;

            // A value with no slash or backslash is treated as a file directly under the install
            // folder, so "logo.png" becomes "<InstalledLocation>\logo.png". An empty value also
            // takes this branch and yields the install path followed by a backslash.
            int n = url.IndexOfAny("\\/".ToCharArray());
            if (n == -1)
            {
                url = Package.Current.InstalledLocation.Path + "\\" + url;
                url = url.Replace("/", "\\");
                return url;
            }

            if (url.IndexOf(":") == -1 && url.Length > 0)
            {
                if (url[0] == '/')
                {
                    url = "ms-appx://" + url;
                }
                else
                {
                    url = "ms-appx:///" + url;
                }
            }

            if (string.Compare(url, 0, "ms-appx:/", 0, "ms-appx:/".Length) == 0)
            {
                url = url.Substring("ms-appx:/".Length);
                int i = 0;
                for (i = 0; i < url.Length; i++)
                {
                    if (url[i] != '\\' && url[i] != '/')
                    {
                        break;
                    }
                }

                if (i > 0)
                {
                    url = url.Substring(i);
                }

                url = Package.Current.InstalledLocation.Path + "\\" + url;
                url = url.Replace("/", "\\");
            }
            else if (string.Compare(url, 0, "ms-appdata:///local/", 0, "ms-appdata:///local/".Length) == 0)
            {
                // The local, temp and roaming branches all work the same way: the full prefix is
                // removed and the rest is appended to the matching ApplicationData folder path.
                // Any other ms-appdata folder name is left as a URI.
                url = url.Substring("ms-appdata:///local/".Length);

                url = ApplicationData.Current.LocalFolder.Path + "\\" + url;
                url = url.Replace("/", "\\");
            }
            else if (string.Compare(url, 0, "ms-appdata:///temp/", 0, "ms-appdata:///temp/".Length) == 0)
            {
                url = url.Substring("ms-appdata:///temp/".Length);

                url = ApplicationData.Current.TemporaryFolder.Path + "\\" + url;
                url = url.Replace("/", "\\");
            }
            else if (string.Compare(url, 0, "ms-appdata:///roaming/", 0, "ms-appdata:///roaming/".Length) == 0)
            {
                url = url.Substring("ms-appdata:///roaming/".Length);

                url = Windows.Storage.ApplicationData.Current.RoamingFolder.Path + "\\" + url;
                url = url.Replace("/", "\\");
            }

            return url;
        }

        /// <summary>
        /// Splits source at separator characters, but keeps each group opened by a char of
        /// openChars and closed by the char at the same index in closeChars as one piece. Same-kind
        /// brackets inside a group nest, and an opener preceded by a backslash is skipped. Pieces
        /// are trimmed of whitespace and separators, and empty pieces are dropped. Null or empty
        /// source gives an empty array. Example with open "(", close ")" and separator ",": "a, (b,
        /// c), d" gives "a", "(b, c)" and "d", because the comma inside the group is not searched
        /// for.
        /// </summary>
        private static string[] SplitValues(string source, string openChars, string closeChars, string separators)
        {
            string[] empty = new string[0];

            if (source == null || source.Length == 0)
            {
                return empty;
            }

            List<string> array = new List<string>();
            ByteCursor start = (ByteCursor)source;
            ByteCursor current = start.Clone();
            int num = 0;
            // text holds the characters the search stops at. Outside a group these are the
            // separators and openers; inside a group, only that group's opener and closer, which
            // is what makes separators inside brackets invisible.
            string text = string.Format("{0}{1}", separators, openChars);
            ByteCursor openCursor = (ByteCursor)openChars;
            ByteCursor separatorCursor = (ByteCursor)separators;
            // openChar and closeChar remember the pair of the group being scanned, and num counts
            // its nesting depth.
            byte openChar = 0;
            byte closeChar = 0;
            // text2 is non-empty only while inside a group, so an opener seen then deepens the
            // nesting instead of starting a new pair.
            string text2 = "";
            while ((current = current.IndexOfString(text)) != null)
            {
                ByteCursor found = openCursor.IndexOfByte(current.Peek());
                // Checked first, so an opener with a backslash (byte 92) just before it is stepped
                // over both outside and inside a group and never changes the depth.
                if (found != null && current.Position > 0 && current.PeekAt(-1) == 92)
                {
                    current++;
                }
                else if (found != null && text2.Length == 0)
                {
                    openChar = current.Peek();
                    // found - openCursor is the opener's offset in openChars and picks the closer
                    // at the same offset, so the two strings must be aligned and closeChars at
                    // least as long as openChars.
                    closeChar = Convert.ToByte(closeChars[found - openCursor]);
                    text = string.Format("{0}{1}", Convert.ToChar(openChar), Convert.ToChar(closeChar));
                    text2 = text;
                    current++;
                    num++;
                }
                else
                {
                    if (current.Peek() == closeChar)
                    {
                        num--;
                        current++;
                    }
                    else if (current.Peek() == openChar)
                    {
                        num++;
                        current++;
                    }

                    // A piece ends only when the depth is back to zero and the current byte is a
                    // separator or a zero byte, which the code treats as end of input. A closer
                    // followed by other text keeps the scan going, so "(a)b, c" yields "(a)b".
                    if (num <= 0 && (current.Peek() == 0 || separatorCursor.IndexOfByte(current.Peek()) != null))
                    {
                        text2 = "";
                        text = string.Format("{0}{1}", separators, openChars);
                        // The piece runs from start up to, but not including, the separator at
                        // current.
                        string text3 = start.ReadString(current - start).Trim(" \r\n\t".ToCharArray());
                        text3 = text3.Trim(separators.ToCharArray());
                        if (text3.Length > 0)
                        {
                            array.Add(text3);
                        }

                        if (current.Peek() == 0)
                        {
                            // Clearing start stops the tail code after the loop from adding the
                            // final piece a second time.
                            start = null;
                            break;
                        }

                        current++;
                        start = current.Clone();
                    }
                }
            }

            // Text after the last separator, including an unclosed group, becomes the last piece.
            if (start != null)
            {
                string text4 = start.ToString().Trim(" \r\n\t".ToCharArray());
                text4 = text4.Trim(separators.ToCharArray());
                if (text4.Length > 0)
                {
                    array.Add(text4);
                }
            }

            int count = array.Count;
            string[] result = new string[count];
            for (int i = 0; i < count; i++)
            {
                result[i] = array[i];
            }

            return result;
        }

        /// <summary>
        /// Starts the error-report state machine with only this client set. State -1 marks it as
        /// not yet run, Builder.Start runs it synchronously up to its first pending await, and the
        /// returned Task completes when the machine finishes. Every private Task method below
        /// follows this same start pattern.
        /// </summary>
        private Task ReportErrorAsync(Exception error, Exception innerError, Exception lastError, string message)
        {
            ErrorReportStateMachine stateMachine = default(ErrorReportStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Client = this;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);

            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Extracts the status token from a server response line. The result depends on the
        /// protocol, on response and on whether tag is empty. The tag's text is never compared, and
        /// state, error and context are not read.
        /// </summary>
        private string ParseResponseTag(string tag, string response, object state, Exception error, object context)
        {
            // An empty response counts as a failure in the protocol's own terms: "-ERR" for POP3
            // and "BAD" for the others.
            if (response.Length == 0)
            {
                if (connectionSettings.Protocol == ServerProtocol2.Pop3)
                {
                    return "-ERR";
                }
                else
                {
                    return "BAD";
                }
            }

            // For POP3 the status is the first word, so "+OK 2 320" gives "+OK". A one-word reply
            // is returned whole after trimming. A reply that starts with whitespace gives an empty
            // word, which becomes "-ERR".
            if (connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                int num2 = response.IndexOfAny(" \t\r\n".ToCharArray());
                string text2 = "";
                if (num2 == -1)
                {
                    text2 = response.TrimEnd(" \t\r\n".ToCharArray());
                }
                else
                {
                    text2 = response.Substring(0, num2).TrimEnd(" \t\r\n".ToCharArray());
                }

                if (text2.Length == 0)
                {
                    text2 = "-ERR";
                }

                return text2;
            }

            // In the tagged form, a line without any whitespace has no status field and is
            // reported as "BAD", even a lone "OK".
            int num3 = response.IndexOfAny(" \t\r\n".ToCharArray());
            if (num3 == -1)
            {
                return "BAD";
            }

            string text = "";
            // With no tag, the first word is returned, for example "*" from "* OK ready". If the
            // line starts with whitespace, the whole response is returned instead.
            if (tag.Length == 0)
            {
                text = response.Substring(0, num3).TrimEnd(" \t\r\n".ToCharArray());
                if (text.Length == 0)
                {
                    text = response;
                }

                return text;
            }
            else
            {
                // With a tag, the word after the first separator is the status, so "A001 OK LOGIN
                // completed" gives "OK". Two adjacent separators make that word empty, and it
                // becomes "BAD".
                num3++;
                int startIndex = num3;
                num3 = response.IndexOfAny(" \t\r\n".ToCharArray(), startIndex);
                if (num3 == -1)
                {
                    text = response.Substring(startIndex).TrimEnd(" \t\r\n".ToCharArray());
                }
                else
                {
                    text = response.Substring(startIndex, num3 - startIndex).TrimEnd(" \t\r\n".ToCharArray());
                }

                if (text.Length == 0)
                {
                    text = "BAD";
                }

                return text;
            }
        }

        /// <summary>
        /// Starts the command state machine with the command text and its tag. The Task's string
        /// result comes from that machine.
        /// </summary>
        private Task<string> ExecuteCommandAsync(string command, string tag)
        {
            ExecuteCommandStateMachine stateMachine = default(ExecuteCommandStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder<string>.Create();
            stateMachine.Client = this;
            stateMachine.Command = command;
            stateMachine.Tag = tag;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);

            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Returns the last complete line in buffer, including its trailing line feed (byte 10),
        /// decoded as UTF-8, and sets lineStart to its first byte. The backward scan stops at
        /// start. Example: "a\nbc\n" with start 0 finds the line feed at index 1, so lineStart
        /// becomes 2 and "bc\n" is returned. The buffer must be non-empty.
        /// </summary>
        private string ReadUtf8Line(int start, byte[] buffer, ref int lineStart)
        {
            // A buffer that does not end in a line feed holds no complete line, so "" is returned
            // and lineStart is left as it was.
            if (buffer[buffer.Length - 1] != 10)
            {
                return "";
            }

            for (int num = buffer.Length - 2; num >= start; num--)
            {
                if (buffer[num] == 10)
                {
                    lineStart = num + 1;
                    return Encoding.UTF8.GetString(buffer, lineStart, buffer.Length - lineStart);
                }

                // With no earlier line feed between start and the end, the whole span from start
                // is one line. A buffer that is only a single line feed skips the loop and returns
                // "".
                if (num == start)
                {
                    lineStart = num;
                    return Encoding.UTF8.GetString(buffer, lineStart, buffer.Length - lineStart);
                }
            }

            return "";
        }

        /// <summary>
        /// Starts the line-reading state machine with the terminator it should read up to.
        /// </summary>
        private Task<string> ReadLineAsync(string terminator)
        {
            ReadLineStateMachine stateMachine = default(ReadLineStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder<string>.Create();
            stateMachine.Owner = this;
            stateMachine.Terminator = terminator;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        private Task<CommandResponse> ConnectAsync3(string address)
        {
            ConnectStateMachine stateMachine = default(ConnectStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder<CommandResponse>.Create();
            stateMachine.Client = this;
            stateMachine.Input = address;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Wraps a runner that holds the text and this client as a WinRT IAsyncAction.
        /// AsyncInfo.Run passes a cancellation token to the runner's Run method.
        /// </summary>
        private IAsyncAction SendTextAsync(string text)
        {
            StringSendRunner runner = new StringSendRunner();
            runner.Text = text;
            runner.Client = this;
            return AsyncInfo.Run(new Func<CancellationToken, Task>(runner.Run));
        }

        /// <summary>
        /// The byte counterpart of SendTextAsync, with the data held by a ByteSendRunner.
        /// </summary>
        private IAsyncAction SendDataAsync(byte[] data)
        {
            ByteSendRunner runner = new ByteSendRunner();
            runner.Client = this;
            runner.Data = data;
            return AsyncInfo.Run(new Func<CancellationToken, Task>(runner.Run));
        }

        private Task WriteBytesAsync(byte[] data)
        {
            WriteBytesStateMachine stateMachine = default(WriteBytesStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Client = this;
            stateMachine.Data = data;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        private Task WriteChunkAsync(byte[] data)
        {
            WriteChunkStateMachine stateMachine = default(WriteChunkStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Client = this;
            stateMachine.Data = data;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Starts the read state machine with the requested byte count. The result is the byte
        /// array it produces.
        /// </summary>
        private Task<byte[]> ReadBytesAsync(int count)
        {
            ReadBytesStateMachine stateMachine = default(ReadBytesStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder<byte[]>.Create();
            stateMachine.Client = this;
            stateMachine.Count = count;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        private Task<byte[]> ReadResponseAsync()
        {
            ReadResponseStateMachine stateMachine = default(ReadResponseStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder<byte[]>.Create();
            stateMachine.Client = this;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Builds header fields from the bytes of data starting at offset. A line whose following
        /// line starts with a space or tab (bytes 32 and 9) is folded into the same field, and
        /// lines without a colon are dropped.
        /// </summary>
        private HeaderCollection2 ParseHeaders(byte[] data, int offset)
        {
            HeaderCollection2 headers = new HeaderCollection2();
            ByteCursor cursor = (ByteCursor)data;
            cursor = cursor + offset;
            // When FindNextLineLenient returns a position, only the bytes between offset and it
            // are copied into a new block. That copy is capped at 20480 bytes.
            ByteCursor next = cursor.FindNextLineLenient();
            byte[] block = null;
            int maxSize = 20480;
            if (next != null)
            {
                int size = next - cursor;
                if (size >= maxSize)
                {
                    size = maxSize;
                }

                block = new byte[size];
                System.Buffer.BlockCopy(data, cursor.Position, block, 0, size);
                cursor = (ByteCursor)block;
            }

            // The second cap also covers the case where no such position was found, so no more
            // than 20480 bytes are ever scanned.
            if (cursor.Remaining > maxSize)
            {
                block = new byte[maxSize];
                System.Buffer.BlockCopy(cursor.Buffer, cursor.Position, block, 0, maxSize);
                cursor = (ByteCursor)block;
            }

            ByteCursor lineStart = cursor.Clone();
            next = lineStart.Clone();
            while ((next = next.FindLineEnd()) != null)
            {
                // lineStart only moves when the next line does not begin with whitespace. A folded
                // field such as "Subject: a\r\n b" therefore stays one string, and only its outer
                // ends are trimmed.
                if (next.Current != 32 && next.Current != 9)
                {
                    string line = lineStart.ReadString(next - lineStart).Trim("\r\n \t".ToCharArray());
                    if (line.Length > 0 && line.IndexOf(":") != -1)
                    {
                        headers.Add(new HeaderField(line));
                    }

                    lineStart = next;
                }
            }

            // The text after the last line end becomes the final field, so the last header needs
            // no trailing line break.
            if (lineStart != null)
            {
                string rest = lineStart.ToString().Trim("\r\n \t".ToCharArray());
                if (rest.Length > 0 && rest.IndexOf(":") != -1)
                {
                    headers.Add(new HeaderField(rest));
                }
            }

            return headers;
        }

        /// <summary>
        /// Starts an AppendTextStateMachine with the given text and this client.
        /// </summary>
        private Task SetCurrentFolderAsync(string text)
        {
            AppendTextStateMachine stateMachine = default(AppendTextStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Client = this;
            stateMachine.Text = text;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);

            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Starts a ConnectStateMachine2 with the given account settings as its Endpoint.
        /// </summary>
        private Task SetServerAsync(AccountSettings server)
        {
            ConnectStateMachine2 stateMachine = default(ConnectStateMachine2);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Client = this;
            stateMachine.Endpoint = server;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Like ReportErrorAsync, the machine receives only this client and not sender or error.
        /// </summary>
        private Task HandleErrorAsync(object sender, Exception error)
        {
            ErrorHandlerStateMachine stateMachine = default(ErrorHandlerStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Client = this;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Resets the session flags, drops the cookies and disposes the socket. All exceptions are
        /// swallowed, so Close can be called at any point. Because socket is set to null after
        /// disposal, a second call only resets the flags again.
        /// </summary>
        public void Close()
        {
            try
            {
                isCommandPending = false;
                isDisposed = false;
                isFetching = false;
                isAuthenticated = false;
                isAuthenticated2 = false;
                cookies = null;
                if (socket != null)
                {
                    socket.Dispose();
                    socket = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The Exchange EWS and WebDAV protocols report isAuthenticated without checking any
        /// socket. Every other protocol also needs a live socket and reports isAuthenticated2.
        /// After Close, both paths give false.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                ServerProtocol2 protocol = connectionSettings.Protocol;
                if (protocol == ServerProtocol2.ExchangeEWS || protocol == ServerProtocol2.ExchangeWebDAV)
                {
                    return isAuthenticated;
                }

                if (socket != null)
                {
                    return isAuthenticated2;
                }

                return false;
            }
        }

        /// <summary>
        /// Only stores and returns connectTimeout. Nothing here checks the range of the value.
        /// </summary>
        public int Timeout
        {
            get
            {
                return connectTimeout;
            }
            set
            {
                connectTimeout = value;
            }
        }

        public AccountSettings CurrentMailServer
        {
            get
            {
                return connectionSettings;
            }
        }

        /// <summary>
        /// Clears isCommandPending before the refresh starts, so the refresh does not see a command
        /// left pending from earlier.
        /// </summary>
        public IAsyncAction RefreshFoldersAsync()
        {
            isCommandPending = false;
            return AsyncInfo.Run(new Func<CancellationToken, Task>(RefreshFoldersCoreAsync));
        }

        /// <summary>
        /// Fills subFolders with the direct children of parentPath and then recurses into each
        /// child, rebuilding a tree from flat FullPath values. Example with delimiter '/' and
        /// folders "INBOX", "INBOX/Work" and "INBOX/Work/2": the root pass keeps only "INBOX", and
        /// the "INBOX" pass keeps "INBOX/Work". Each level scans the whole list.
        /// </summary>
        private void CollectSubfolders(List<MailFolder> allFolders, List<MailFolder> subFolders, string parentPath)
        {
            // Clearing first lets a repeat call rebuild a folder's children without creating
            // duplicates.
            subFolders.Clear();
            int number = allFolders.Count;
            for (int i = 0; i < number; i++)
            {
                MailFolder folder = allFolders[i];
                string text = folder.FullPath;
                // A folder qualifies only if it is longer than parentPath, and, when parentPath is
                // non-empty, starts with it under a case-insensitive match followed directly by
                // the delimiter. An empty parentPath accepts any non-empty path.
                if (text.Length <= parentPath.Length || !(parentPath.Length == 0 || string.Compare(text, 0, parentPath, 0, parentPath.Length, StringComparison.OrdinalIgnoreCase) == 0 && (text.Length <= parentPath.Length || text[parentPath.Length] == folderDelimiter)))
                {
                    continue;
                }

                // A further delimiter after the parent's part marks a grandchild, which is left
                // for the deeper call. The one exception is a delimiter in the last position,
                // which is treated as a trailing mark.
                int num = text.IndexOf(folderDelimiter, parentPath.Length + 1);
                if (num != -1 && num != text.Length - 1)
                {
                    continue;
                }

                subFolders.Add(folder);
                // The trailing delimiter is removed before recursing, so "A/" searches its
                // children with "A" as the parent.
                if (num == text.Length - 1)
                {
                    text = text.Substring(0, text.Length - 1);
                }

                CollectSubfolders(allFolders, folder.SubFolders, text);
            }
        }

        /// <summary>
        /// Reports whether line ends with a literal length marker of the form "{digits}". When it
        /// does, position is set to the index of the '{'. For example, "BODY[] {342}" returns true.
        /// "{}" and "{12a}" return false, but "{12a}" still sets position before returning.
        /// </summary>
        private bool TryParseLiteralLength(string line, ref int position)
        {
            int num = line.LastIndexOf('{');
            if (num == -1)
            {
                return false;
            }

            // At least one character must sit between the last '{' and the final character, which
            // rules out "{}" and a line that ends with '{'.
            if (num + 1 >= line.Length - 1)
            {
                return false;
            }

            if (line[line.Length - 1] != '}')
            {
                return false;
            }

            bool flag = false;
            // Every character between the braces must be a digit. The first non-digit stops the
            // loop with flag false.
            for (int i = num + 1; i < line.Length - 1; i++)
            {
                char c = line[i];
                if (c >= '0' && c <= '9')
                {
                    flag = true;
                    continue;
                }

                flag = false;
                break;
            }

            position = num;
            return flag;
        }

        /// <summary>
        /// Wraps GetFoldersCoreAsync so the caller gets an IAsyncOperation holding the folder list.
        /// </summary>
        public IAsyncOperation<IList<MailFolder>> GetFoldersAsync()
        {
            return AsyncInfo.Run(new Func<CancellationToken, Task<IList<MailFolder>>>(GetFoldersCoreAsync));
        }

        private Task<IList<MailFolder>> LoadFoldersAsync()
        {
            GetFoldersStateMachine stateMachine = default(GetFoldersStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder<IList<MailFolder>>.Create();
            stateMachine.Client = this;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// The runner holds this client and the folder, and its CheckFolderAsync supplies the bool
        /// result.
        /// </summary>
        public IAsyncOperation<bool> ExistFolderAsync(MailFolder folder)
        {
            var runner = new ExistFolderRunner();
            runner.Client = this;
            runner.Folder = folder;
            return AsyncInfo.Run(new Func<CancellationToken, Task<bool>>(runner.CheckFolderAsync));
        }

        private Task<bool> CheckFolderExistsAsync(MailFolder folder)
        {
            CheckFolderStateMachine stateMachine = default(CheckFolderStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.Client = this;
            stateMachine.Folder = folder;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// The closure's RunGetPath produces the string result for the given folder.
        /// </summary>
        public IAsyncOperation<string> GetImap4FolderUIDAsync(MailFolder folder)
        {
            var closure = new FolderPathClosure();
            closure.Client = this;
            closure.Folder = folder;
            return AsyncInfo.Run(new Func<CancellationToken, Task<string>>(closure.RunGetPath));
        }

        /// <summary>
        /// Starts the folder UID state machine with the folder it should look up.
        /// </summary>
        private Task<string> GetFolderUidAsync(MailFolder folder)
        {
            FolderUidStateMachine stateMachine = default(FolderUidStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder<string>.Create();
            stateMachine.Client = this;
            stateMachine.Folder = folder;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Wraps a closure over this client and the folder as an IAsyncAction. The operation has no
        /// result value.
        /// </summary>
        public IAsyncAction SelectFolderAsync(MailFolder folder)
        {
            var closure = new FolderTaskClosure();
            closure.Client = this;
            closure.Folder = folder;
            return AsyncInfo.Run(new Func<CancellationToken, Task>(closure.RunFolderAction));
        }

        private Task SelectFolderInternalAsync(MailFolder folder)
        {
            OpenFolderStateMachine stateMachine = default(OpenFolderStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Client = this;
            stateMachine.Folder = folder;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// ReadOnlyArray marks data as an input-only array for WinRT callers. The closure carries
        /// the folder and data to RunAppendData.
        /// </summary>
        public IAsyncAction AppendAsync(MailFolder folder, [ReadOnlyArray] byte[] data)
        {
            var closure = new AppendDataClosure();
            closure.Client = this;
            closure.Folder = folder;
            closure.Data = data;
            return AsyncInfo.Run(new Func<CancellationToken, Task>(closure.RunAppendData));
        }

        private Task AppendInternalAsync(MailFolder folder, byte[] data)
        {
            AppendMessageStateMachine stateMachine = default(AppendMessageStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Client = this;
            stateMachine.Folder = folder;
            stateMachine.Data = data;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// This overload also carries flags and an internal date for the appended message.
        /// </summary>
        public IAsyncAction AppendExAsync(MailFolder folder, [ReadOnlyArray] byte[] data, string flags, DateTimeOffset dt)
        {
            var runner = new AppendExRunner();
            runner.Client = this;
            runner.Folder = folder;
            runner.Data = data;
            runner.Flags = flags;
            runner.InternalDate = dt;
            return AsyncInfo.Run(new Func<CancellationToken, Task>(runner.RunAppendWithDate));
        }

        /// <summary>
        /// Starts AppendDatedStateMachine with the folder, data, flags and internal date.
        /// </summary>
        private Task AppendExInternalAsync(MailFolder folder, byte[] data, string flags, DateTimeOffset internalDate)
        {
            AppendDatedStateMachine stateMachine = default(AppendDatedStateMachine);
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.Client = this;
            stateMachine.Folder = folder;
            stateMachine.Data = data;
            stateMachine.Flags = flags;
            stateMachine.InternalDate = internalDate;
            stateMachine.State = -1;
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Same as the dated overload, but without an internal date. The closure's fields are
        /// lower-case, unlike the other closures.
        /// </summary>
        public IAsyncAction AppendExAsync(MailFolder folder, [ReadOnlyArray] byte[] data, string flags)
        {
            var closure = new AppendClosure();
            closure.client = this;
            closure.folder = folder;
            closure.data = data;
            closure.flags = flags;
            return AsyncInfo.Run(new Func<CancellationToken, Task>(closure.RunAppend));
        }

        private Task AppendWithFlagsAsync(MailFolder folder, byte[] data, string flags)
        {
            AppendStateMachine stateMachine = default(AppendStateMachine);
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.client = this;
            stateMachine.folder = folder;
            stateMachine.data = data;
            stateMachine.flags = flags;
            stateMachine.state = -1;
            stateMachine.builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Carries the message info as entry and the destination as folder in a CopyClosure, which
        /// runs through RunCopy.
        /// </summary>
        public IAsyncAction MoveAsync(MailInfo info, MailFolder destFolder)
        {
            var closure = new CopyClosure();
            closure.client = this;
            closure.entry = info;
            closure.folder = destFolder;
            return AsyncInfo.Run(new Func<CancellationToken, Task>(closure.RunCopy));
        }
    }
}
