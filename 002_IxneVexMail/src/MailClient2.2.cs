/*
 * Runs the connection side of a mail client over a WinRT StreamSocket, and chooses behaviour from
 * serverSettings.Protocol: POP3, ExchangeWebDAV, or tagged replies such as "A001 OK done". Public
 * members reach WinRT callers by wrapping private Task methods or small context objects in
 * AsyncInfo.Run. Each private Task method builds a state machine struct, gives it this client as
 * owner plus its own arguments, and starts it through an AsyncTaskMethodBuilder. Reply text goes
 * through parsing helpers that split arguments, pick status words, detect a trailing {n} count,
 * read a header block and decode the last line of a buffer. The connection flags, cookies and
 * socket are shared state that Close resets together, and IsConnected and ExtractResponseToken
 * both read serverSettings.Protocol.
 */
using IxneVexMail;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Reads and writes timeoutMs directly, with no range check, so zero or negative values are
        /// kept exactly as given.
        /// </summary>
        public int Timeout
        {
            get { return timeoutMs; }
            set { timeoutMs = value; }
        }

        /// <summary>
        /// Read-only here: there is no setter, so serverSettings can only be changed from inside
        /// the class.
        /// </summary>
        public EwsConnectionSettings CurrentMailServer
        {
            get { return serverSettings; }
        }

        /// <summary>
        /// Decides IsConnected under ExchangeWebDAV, where the socket is not consulted at all.
        /// </summary>
        private bool isSecureConnection;
        /// <summary>
        /// Decides IsConnected for every protocol other than ExchangeWebDAV, but only once socket
        /// is non-null; Close clears it.
        /// </summary>
        private bool isAuthenticated;
        /// <summary>
        /// A separate flag from isAuthenticated; Close clears both.
        /// </summary>
        private bool authenticated;
        /// <summary>
        /// Null means no socket connection; Close disposes it and sets it back to null.
        /// </summary>
        private Windows.Networking.Sockets.StreamSocket socket;
        private bool foldersLoaded;
        private bool isPolling;
        private System.Net.CookieCollection cookies;
        private int timeoutMs;
        /// <summary>
        /// Splits a folder's FullPath into levels in CollectFolders; it keeps its value across
        /// Close.
        /// </summary>
        private char folderSeparator;
        private EwsConnectionSettings serverSettings;
        
        public bool IsConnected
        {
            get
            {
                // ExchangeWebDAV answers from isSecureConnection alone. Any other protocol returns
                // false without a socket and otherwise returns isAuthenticated, so an open but
                // unauthenticated socket still counts as not connected.
                ServerProtocol2 eProtocol = serverSettings.Protocol;
                if (eProtocol == ServerProtocol2.ExchangeWebDAV)
                {
                    return isSecureConnection;
                }
                else if (socket == null)
                {
                    return false;
                }

                return isAuthenticated;
            }
        }
        
        /// <summary>
        /// Starts a ResponseCheckStateMachine with this client as owner and returns its Task. Start
        /// runs the machine synchronously up to its first pending await, so the returned Task may
        /// already be complete.
        /// </summary>
        private System.Threading.Tasks.Task HandleErrorAsync(System.Exception connectError, string strDescription, System.Exception e)
        {
            ResponseCheckStateMachine stateMachine = default(ResponseCheckStateMachine);
            stateMachine.owner = this;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.state = -1;
            AsyncTaskMethodBuilder builder = stateMachine.builder;
            builder.Start(ref stateMachine);
            // The Task is read from the machine's own builder field rather than from the local
            // copy. The builder is a struct, and the machine's copy is the one that Start drives.
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Opener and closer are matched by position: '(' at index 1 of the openers pairs with ')'
        /// at index 1 of the closers. Spaces and tabs end an argument only outside a group.
        /// </summary>
        private static string[] SplitArguments(string strSource)
        {
            return SplitQuoted(strSource, "\"([{<", "\")]}>", " \t");
        }

        private static string[] SplitQuoted(string data, string delStart, string delEnd, string firstTokenDel)
        {
            // Null or empty input gives an empty array, never null.
            string[] str_array = new string[0];
            if (data == null)
            {
                return str_array;
            }

            if (data.Length == 0)
            {
                return str_array;
            }

            List<string> lstTemp = new List<string>();
            ResponseContext tkn = (ResponseContext)data;
            ResponseContext tokenCurrent = tkn.NextToken();
            int nDepth = 0;

            string strDelPairs = String.Format("{0}{1}", firstTokenDel, delStart);

            ResponseContext tokPre = (ResponseContext)delStart;
            ResponseContext tokAfter = (ResponseContext)firstTokenDel;

            byte firstToken = 0;
            byte endToken = 0;
            string firstEndToken = "";

            while ((tokenCurrent = tokenCurrent.FindToken(strDelPairs)) != null)
            {
                ResponseContext tokFound = tokPre.FindToken(tokenCurrent.GetChar());

                // An opener whose previous byte is 92 is stepped over and does not open a group.
                if (tokFound != null
                    && tokenCurrent.Offset > 0
                    && tokenCurrent.CharAt(-1) == 92)
                {
                    tokenCurrent++;
                }
                else if (tokFound != null && firstEndToken.Length == 0)
                {
                    firstToken = tokenCurrent.GetChar();
                    // The offset of the found opener within delStart selects the closer at the
                    // same offset in delEnd.
                    endToken = Convert.ToByte(delEnd[tokFound - tokPre]);
                    strDelPairs = String.Format("{0}{1}", Convert.ToChar(firstToken), Convert.ToChar(endToken));

                    firstEndToken = strDelPairs;

                    tokenCurrent++;

                    nDepth++;
                }
                else
                {
                    // The closer is checked before the opener. For quotes, where both are '"', a
                    // second '"' therefore closes the group instead of nesting deeper.
                    if (tokenCurrent.GetChar() == endToken)
                    {
                        nDepth--;
                        tokenCurrent++;
                    }
                    else if (tokenCurrent.GetChar() == firstToken)
                    {
                        nDepth++;
                        tokenCurrent++;
                    }

                    // Back at depth zero the search set is restored. An argument ends only if the
                    // next character is 0 or a separator, so "(a)b" stays one argument.
                    if (nDepth <= 0)
                    {
                        firstEndToken = "";
                        strDelPairs = String.Format("{0}{1}", firstTokenDel, delStart);
                        if (tokenCurrent.GetChar() == 0 || tokAfter.FindToken(tokenCurrent.GetChar()) != null)
                        {
                            firstEndToken = "";
                            strDelPairs = String.Format("{0}{1}", firstTokenDel, delStart);

                            // Takes the text from the argument start up to the current position,
                            // trims whitespace and then the separators. Empty results are dropped,
                            // so runs of spaces never produce empty entries.
                            string str = tkn.Substring(tokenCurrent - tkn).Trim(" \r\n\t".ToCharArray());
                            str = str.Trim(firstTokenDel.ToCharArray());

                            if (str.Length > 0)
                            {
                                lstTemp.Add(str);
                            }

                            if (tokenCurrent.GetChar() == 0)
                            {
                                tkn = null;
                                break;
                            }

                            tokenCurrent++;
                            tkn = tokenCurrent.NextToken();
                        }
                    }
                }
            }

            // Whatever follows the last completed argument becomes the final entry. This includes
            // an unclosed group, which the loop leaves when no closer is found.
            if (tkn != null)
            {
                string str2 = tkn.ToString().Trim(" \r\n\t".ToCharArray());
                str2 = str2.Trim(firstTokenDel.ToCharArray());

                if (str2.Length > 0)
                {
                    lstTemp.Add(str2);
                }
            }

            int count = lstTemp.Count;
            str_array = new string[count];

            for (int i = 0; i < count; i++)
            {
                str_array[i] = lstTemp[i];
            }

            return str_array;
        }

        /// <summary>
        /// Starts a StartTlsStateMachine with this client as owner and returns its Task.
        /// </summary>
        private System.Threading.Tasks.Task LogErrorAsync(System.Exception connectError, System.Exception e, System.Exception ex, string strDescription)
        {
            StartTlsStateMachine stateMachine = default(StartTlsStateMachine);
            stateMachine.owner = this;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.state = -1;
            AsyncTaskMethodBuilder builder = stateMachine.builder;
            builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Picks the status word from a reply line. An empty line gives "-ERR" under POP3 and "BAD"
        /// otherwise, and POP3 lines give their first word. For the other protocols, an empty
        /// strDescription returns the first word and a non-empty one the second; "A001 OK done"
        /// gives "A001" or "OK" respectively. A line with no whitespace at all gives "BAD".
        /// </summary>
        private string ExtractResponseToken(string strDescription, string strLine, object strData, Exception e, object strTag)
        {
            if (strLine.Length <= 0)
            {
                switch (serverSettings.Protocol)
                {
                    case ServerProtocol2.POP3:
                        return "-ERR";
                    default:
                        return "BAD";
                }
            }

            // POP3 replies are judged by their first word. A line that starts with whitespace
            // yields an empty word, which becomes "-ERR".
            if (serverSettings.Protocol == ServerProtocol2.POP3)
            {
                int nIndex = strLine.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' });
                string strTemp = "";
                if (nIndex == -1)
                {
                    strTemp = strLine.TrimEnd(new char[] { ' ', '\t', '\r', '\n' });
                }
                else
                {
                    strTemp = strLine.Substring(0, nIndex).TrimEnd(new char[] { ' ', '\t', '\r', '\n' });
                }

                if (strTemp.Length == 0)
                {
                    strTemp = "-ERR";
                }

                return strTemp;
            }

            // For the other protocols a line with no whitespace at all gives "BAD".
            int nPos = strLine.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' });
            if (nPos == -1)
            {
                return "BAD";
            }

            string strResponse = "";

            if (strDescription.Length == 0)
            {
                strResponse = strLine.Substring(0, nPos).TrimEnd(new char[] { ' ', '\t', '\r', '\n' });
                if (strResponse.Length == 0)
                {
                    // An empty first word happens only when the line starts with whitespace. The
                    // whole untrimmed line is then returned, so " OK" gives " OK".
                    strResponse = strLine;
                }

                return strResponse;
            }

            // Skips exactly one separator. "A001  OK" with two spaces finds whitespace right at
            // tempStart, leaves an empty word and returns "BAD".
            nPos++;
            int tempStart = nPos;
            nPos = strLine.IndexOfAny(new char[] { ' ', '\t', '\r', '\n' }, tempStart);
            if (nPos == -1)
            {
                // No whitespace after the second word: the rest of the line is the token, so "A001
                // OK" gives "OK".
                strResponse = strLine.Substring(tempStart).TrimEnd(" \t\r\n".ToCharArray());
            }
            else
            {
                strResponse = strLine.Substring(tempStart, nPos - tempStart).TrimEnd(new char[] { ' ', '\t', '\r', '\n' });
            }

            if (strResponse.Length == 0)
            {
                strResponse = "BAD";
            }
            return strResponse;
        }

        /// <summary>
        /// Returns "" and leaves pnBconsume unchanged unless the last byte is 10. Otherwise it
        /// scans back from the second-to-last byte, no further than index count, for an earlier 10.
        /// For bytes a,b,10,c,d,10 with count 0 it finds 10 at index 2, sets pnBconsume to 3 and
        /// decodes "cd" plus the final 10 as UTF-8.
        /// </summary>
        private string DecodeUtf8Tail(int count, byte[] pdwBuffer, ref int pnBconsume)
        {
            byte chRead = pdwBuffer[pdwBuffer.Length - 1];

            if (chRead == 10)
            {
                for (int i = pdwBuffer.Length - 2; i >= count; i--)
                {
                    byte p = pdwBuffer[i];
                    int q = 10;
                    if (p == q)
                    {
                        pnBconsume = i + 1;
                        return System.Text.Encoding.UTF8.GetString(pdwBuffer, pnBconsume, pdwBuffer.Length - pnBconsume);
                    }

                    if (i != count)
                    {
                        continue;
                    }
                    // No earlier 10 down to count: decoding starts at count, which may include
                    // bytes from before the current line.
                    pnBconsume = i;
                   
                    return System.Text.Encoding.UTF8.GetString(pdwBuffer, pnBconsume, pdwBuffer.Length - pnBconsume);
                }
            }

            return "";
        }

        /// <summary>
        /// Passes str to ReadLineStateMachine as expectedTag, and the returned task carries that
        /// machine's CommandResponse.
        /// </summary>
        private System.Threading.Tasks.Task<CommandResponse> ExecuteCommandAsync(string str)
        {
            ReadLineStateMachine stateMachine = default(ReadLineStateMachine);
            stateMachine.owner = this;
            stateMachine.expectedTag = str;
            stateMachine.builder = AsyncTaskMethodBuilder<CommandResponse>.Create();
            stateMachine.state = -1;
            AsyncTaskMethodBuilder<CommandResponse> builder = stateMachine.builder;
            builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Wraps the send as a WinRT IAsyncAction. The context object carries the text and owner,
        /// and AsyncInfo.Run supplies the cancellation token to SendTextAsync.
        /// </summary>
        private Windows.Foundation.IAsyncAction SendCommandAsync(string strData)
        {
            SendTextContext context = new SendTextContext();
            context.text = strData;
            context.owner = this;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(new Func<CancellationToken, Task>(context.SendTextAsync));
        }

        /// <summary>
        /// Same WinRT wrapping as SendCommandAsync, but for raw bytes through SendBytesContext.
        /// </summary>
        private Windows.Foundation.IAsyncAction SendDataAsync(byte[] buffer)
        {
            SendBytesContext context = new SendBytesContext();
            context.owner = this;
            context.data = buffer;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(new Func<CancellationToken, Task>(context.SendBytesAsync));
        }

        /// <summary>
        /// Starts WriteChunksStateMachine with the buffer as data.
        /// </summary>
        private System.Threading.Tasks.Task WriteBytesAsync(byte[] buffer)
        {
            WriteChunksStateMachine stateMachine = default(WriteChunksStateMachine);
            stateMachine.owner = this;
            stateMachine.data = buffer;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.state = -1;
            AsyncTaskMethodBuilder builder = stateMachine.builder;
            builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        /// <summary>
        /// Starts WriteBytesStateMachine with the buffer as payload.
        /// </summary>
        private System.Threading.Tasks.Task WriteDataAsync(byte[] buffer)
        {
            WriteBytesStateMachine stateMachine = default(WriteBytesStateMachine);
            stateMachine.owner = this;
            stateMachine.payload = buffer;
            stateMachine.builder = AsyncTaskMethodBuilder.Create();
            stateMachine.state = -1;
            AsyncTaskMethodBuilder builder = stateMachine.builder;
            builder.Start(ref stateMachine);
            return stateMachine.builder.Task;
        }

        private System.Threading.Tasks.Task<byte[]> ReadBytesAsync(int count)
        {
            ReadBytesStateMachine stateMachine = default(ReadBytesStateMachine);
            stateMachine.Owner = this;
            // The count argument is stored in the machine's TimeoutMs field.
            stateMachine.TimeoutMs = count;
            stateMachine.Builder = AsyncTaskMethodBuilder<byte[]>.Create();
            stateMachine.State = -1;
            AsyncTaskMethodBuilder<byte[]> builder = stateMachine.Builder;
            builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// Takes no arguments; ReadChunkWithTimeoutStateMachine works only from the owner's state.
        /// </summary>
        private System.Threading.Tasks.Task<byte[]> ReadResponseAsync()
        {
            ReadChunkWithTimeoutStateMachine stateMachine = default(ReadChunkWithTimeoutStateMachine);
            stateMachine.Owner = this;
            stateMachine.Builder = AsyncTaskMethodBuilder<byte[]>.Create();
            stateMachine.State = -1;
            AsyncTaskMethodBuilder<byte[]> builder = stateMachine.Builder;
            builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        private System.Threading.Tasks.Task<string> SendLineAsync(string pchCommand, string strDesc)
        {
            // pchCommand becomes the machine's Terminator and strDesc its InitialText.
            ReadUntilTerminatorStateMachine stateMachine = default(ReadUntilTerminatorStateMachine);
            stateMachine.Owner = this;
            stateMachine.Terminator = pchCommand;
            stateMachine.InitialText = strDesc;
            stateMachine.Builder = AsyncTaskMethodBuilder<string>.Create();
            stateMachine.State = -1;
            AsyncTaskMethodBuilder<string> builder = stateMachine.Builder;
            builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        private System.Threading.Tasks.Task<string> ReadLineAsync(string szLine)
        {
            ReadUntilSuffixStateMachine stateMachine = default(ReadUntilSuffixStateMachine);
            stateMachine.Owner = this;
            // szLine becomes the machine's Suffix.
            stateMachine.Suffix = szLine;
            stateMachine.Builder = AsyncTaskMethodBuilder<string>.Create();
            stateMachine.State = -1;
            AsyncTaskMethodBuilder<string> builder = stateMachine.Builder;
            builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        private MimeHeaders ParseHeaders(byte[] pSource, int len)
        {
            MimeHeaders headers = new MimeHeaders();
            ResponseContext cur = (ResponseContext)pSource;
            // Parsing starts len bytes into pSource, so any bytes before that offset are skipped.
            cur = cur + len;

            ResponseContext tokTemp = cur.NextSegment();

            byte[] tempBuf = null;

            // Caps the header text at 20480 bytes. Headers past that point are not returned, and a
            // header cut at the cap is added in its truncated form.
            const int StepLength = 20 * 1024;

            if (tokTemp != null)
            {
                // The distance to the next segment is copied into a fresh buffer, capped at
                // StepLength. A 30000-byte block keeps only its first 20480 bytes.
                int nLeft = tokTemp - cur;
                if (nLeft >= StepLength)
                {
                    nLeft = StepLength;
                }

                tempBuf = new byte[nLeft];
                Buffer.BlockCopy(pSource, cur.Offset, tempBuf, 0, nLeft);
                cur = (ResponseContext)tempBuf;
            }

            if (cur.Length > StepLength)
            {
                tempBuf = new byte[StepLength];
                Buffer.BlockCopy(cur.Data, cur.Offset, tempBuf, 0, StepLength);
                cur = (ResponseContext)tempBuf;
            }
                
            ResponseContext tokLine = cur.NextToken();
            ResponseContext tokLineNext = tokLine.NextToken();

            while ((tokLineNext = tokLineNext.NextLine()) != null)
            {
                // A line that starts with a space or tab continues the previous header, as in
                // folded mail headers, so it only extends the text collected since tokLine.
                if (tokLineNext.Char != ' '
                    && tokLineNext.Char != '\t')
                {
                    // The text from tokLine up to the new line start becomes one header, including
                    // any folded continuations. Lines without ':' are dropped.
                    string strLine = tokLine.Substring(tokLineNext - tokLine).Trim("\r\n \t".ToCharArray());

                    if (strLine.Length > 0 && strLine.IndexOf(":") != -1)
                    {
                        HeaderPair header = new HeaderPair(strLine);
                        headers.Add(header);
                    }
                    tokLine = tokLineNext;
                }
            }

            if (tokLine == null)
            {
                return headers;
            }

            // The loop adds a header only when the next one starts, so the last header is handled
            // here.
            string strLine1 = tokLine.ToString().Trim("\r\n \t".ToCharArray());
            if (strLine1.Length <= 0)
            {
                return headers;
            }

            if (strLine1.IndexOf(":") == -1)
            {
                return headers;
            }

            HeaderPair lastHeader = new HeaderPair(strLine1);
            headers.Add(lastHeader);

            return headers;
        }

        /// <summary>
        /// A name with no '/' or '\' goes straight under the package install folder, so "a.txt"
        /// becomes "&lt;install path&gt;\a.txt". An empty string also takes this branch and yields
        /// the install path plus "\".
        /// </summary>
        internal string ResolveAppPath(string strFile)
        {
            int nPos = strFile.IndexOfAny(@"\/".ToCharArray());
            if (nPos == -1)
            {
                string strWindowsFile = Windows.ApplicationModel.Package.Current.InstalledLocation.Path
                    + "\\" + strFile;
                strFile = strWindowsFile;

                strFile = strFile.Replace(@"/", @"\");
                return strFile;
            }

            if (strFile.IndexOf(":") == -1 && strFile.Length > 0)
            {
                if (strFile[0] == '/')
                {
                    strFile = "ms-appx://" + strFile;
                }
                else
                {
                    strFile = "ms-appx:///" + strFile;
                }
            }

            if (string.Compare(strFile, 0, "ms-appx:/", 0, 9) == 0)
            {
                strFile = strFile.Substring(9);

                int nOffset = 0;
                for (nOffset = 0; nOffset < strFile.Length; nOffset++)
                {
                    if (strFile[nOffset] != '\\' && strFile[nOffset] != '/')
                    {
                        break;
                    }
                }

                if (nOffset > 0)
                {
                    strFile = strFile.Substring(nOffset);
                }

                strFile = Windows.ApplicationModel.Package.Current.InstalledLocation.Path
                    + "\\" + strFile;

                strFile = strFile.Replace(@"/", @"\");
            }

            // The compared lengths 20, 19 and 22 equal the lengths of the three ms-appdata
            // prefixes, so each branch strips exactly its prefix before joining the remainder to
            // the matching app data folder.
            if (string.Compare(strFile, 0, "ms-appdata:///local/", 0, 20) == 0)
            {
                strFile = strFile.Substring(20);
                strFile = Windows.Storage.ApplicationData.Current.LocalFolder.Path
                    + "\\" + strFile;

                strFile = strFile.Replace(@"/", @"\");
            }
            else if (string.Compare(strFile, 0, "ms-appdata:///temp/", 0, 19) == 0)
            {
                strFile = strFile.Substring(19);
                strFile = Windows.Storage.ApplicationData.Current.TemporaryFolder.Path
                    + "\\" + strFile;

                strFile = strFile.Replace(@"/", @"\");
            }
            else if (string.Compare(strFile, 0, "ms-appdata:///roaming/", 0, 22) == 0)
            {
                strFile = strFile.Substring(22);
                strFile = Windows.Storage.ApplicationData.Current.RoamingFolder.Path
                    + "\\" + strFile;

                strFile = strFile.Replace(@"/", @"\");
            }

            // Anything else is returned unchanged. For example "C:\x" contains a backslash and a
            // ':' and matches no prefix.
            return strFile;
        }

        /// <summary>
        /// Starts AppendTextToFileStateMachine with strAuthHost as its Text.
        /// </summary>
        private System.Threading.Tasks.Task SendRawAsync(string strAuthHost)
        {
            AppendTextToFileStateMachine stateMachine = default(AppendTextToFileStateMachine);
            stateMachine.Owner = this;
            stateMachine.Text = strAuthHost;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.State = -1;
            AsyncTaskMethodBuilder builder = stateMachine.Builder;
            builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }
        
        /// <summary>
        /// Starts ConnectToServerStateMachine with mailServer as its Endpoint.
        /// </summary>
        private System.Threading.Tasks.Task SetServerAsync(EwsConnectionSettings mailServer)
        {
            ConnectToServerStateMachine stateMachine = default(ConnectToServerStateMachine);
            stateMachine.Owner = this;
            stateMachine.Endpoint = mailServer;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.State = -1;
            AsyncTaskMethodBuilder builder = stateMachine.Builder;
            builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        public void Close()
        {
            // Clears every session flag and the cookies before disposing the socket. Any exception
            // is swallowed, so Close never throws. Calling it twice only resets the flags again.
            // timeoutMs, serverSettings and folderSeparator are kept.
            try
            {
                foldersLoaded = false;
                authenticated = false;
                isPolling = false;
                isSecureConnection = false;
                isAuthenticated = false;
                cookies = null;

                if (socket != null)
                {
                    socket.Dispose();
                    socket = null;
                }
            }
            catch (System.Exception)
            {
            }
        }

        public Windows.Foundation.IAsyncAction RefreshFoldersAsync()
        {
            // foldersLoaded is cleared first, before ExecuteAsync is handed to AsyncInfo.Run.
            foldersLoaded = false;

            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(new Func<CancellationToken, Task>(ExecuteAsync));
        }

        private bool TryParseCount(string str, ref int nIndex)
        {
            int nLeft = str.LastIndexOf('{');
            if (nLeft == -1)
            {
                return false;
            }

            if (nLeft + 1 >= str.Length - 1)
            {
                return false;
            }

            if (str[str.Length - 1] != '}')
            {
                return false;
            }

            bool bDigits = false;
            for (int nRight = nLeft + 1; nRight < str.Length - 1; nRight++)
            {
                char ch = str[nRight];
                if (ch >= '0' && ch <= '9')
                {
                    bDigits = true;
                }
                else
                {
                    bDigits = false;
                    break;
                }
            }

            nIndex = nLeft;
            return bDigits;
        }

        /// <summary>
        /// Starts FetchMessageListStateMachine with this client as Client.
        /// </summary>
        private System.Threading.Tasks.Task LogFailureAsync(object asyncState, System.Exception e)
        {
            FetchMessageListStateMachine stateMachine = default(FetchMessageListStateMachine);
            stateMachine.Client = this;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.State = -1;
            AsyncTaskMethodBuilder builder = stateMachine.Builder;
            builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }
        
        /// <summary>
        /// Builds a tree from the flat list. sortedList receives only the direct children of
        /// strParent, and each child's SubFolderList is filled recursively. Every level rescans the
        /// whole list.
        /// </summary>
        private void CollectFolders(System.Collections.Generic.List<MailFolder2> list, System.Collections.Generic.List<MailFolder2> sortedList, string strParent)
        {
            sortedList.Clear();

            int c = list.Count;
            for (int i = 0; i < c; i++)
            {
                MailFolder2 f = list[i];
                string str = f.FullPath;
                // A child must be longer than strParent and either sit at the top level or start
                // with strParent, case-insensitively, followed by folderSeparator. With separator
                // '/' and parent "INBOX", "INBOX/A" qualifies but "INBOXES" does not.
                if (str.Length > strParent.Length && ((strParent.Length == 0) || (string.Compare(str, 0, strParent, 0, strParent.Length, StringComparison.OrdinalIgnoreCase) == 0 && (str.Length <= strParent.Length || str[strParent.Length] == this.folderSeparator))))
                {
                    int nPos = str.IndexOf(this.folderSeparator, strParent.Length + 1);

                    // A further separator makes it a grandchild and it is skipped. With parent ""
                    // the search starts at index 1, so "INBOX/A" is left for the "INBOX" level. A
                    // single trailing separator is still allowed.
                    if (nPos != -1 && nPos != str.Length - 1)
                    {
                        continue;
                    }

                    sortedList.Add(f);

                    if (nPos == str.Length - 1)
                    {
                        // The trailing separator is dropped so the recursion compares children
                        // against the bare path.
                        str = str.Substring(0, str.Length - 1);
                    }

                    this.CollectFolders(list, f.SubFolderList, str);
                }
                else
                {
                    continue;
                }
            }

            return;
        }

        public Windows.Foundation.IAsyncOperation<System.Collections.Generic.IList<MailFolder2>> GetFoldersAsync()
        {
            // Exposes GetEntriesAsync as a WinRT IAsyncOperation over the folder list.
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<IList<MailFolder2>>(new Func<CancellationToken, Task<IList<MailFolder2>>>(GetEntriesAsync));
        }

        /// <summary>
        /// Starts CopyFolderListMachine with this client as Client.
        /// </summary>
        private System.Threading.Tasks.Task<System.Collections.Generic.IList<MailFolder2>> LoadFoldersAsync()
        {
            CopyFolderListMachine stateMachine = default(CopyFolderListMachine);
            stateMachine.Client = this;
            stateMachine.Builder = AsyncTaskMethodBuilder<IList<MailFolder2>>.Create();
            stateMachine.State = -1;
            AsyncTaskMethodBuilder<IList<MailFolder2>> builder = stateMachine.Builder;
            builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// CheckFolderContext carries the client and folder into CheckFolderAsync, which
        /// AsyncInfo.Run calls with its cancellation token.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<bool> ExistFolderAsync(MailFolder2 folder)
        {
            CheckFolderContext context = new CheckFolderContext();
            context.Client = this;
            context.Folder = folder;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<bool>(new Func<CancellationToken, Task<bool>>(context.CheckFolderAsync));
        }

        /// <summary>
        /// Starts FolderExistsMachine for the given folder.
        /// </summary>
        private System.Threading.Tasks.Task<bool> CheckFolderExistsAsync(MailFolder2 folder)
        {
            FolderExistsMachine stateMachine = default(FolderExistsMachine);
            stateMachine.Client = this;
            stateMachine.Folder = folder;
            stateMachine.Builder = AsyncTaskMethodBuilder<bool>.Create();
            stateMachine.State = -1;
            AsyncTaskMethodBuilder<bool> builder = stateMachine.Builder;
            builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// SelectFolderContext carries the client and folder into GetUidValidityAsync.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> GetImap4FolderUIDAsync(MailFolder2 folder)
        {
            SelectFolderContext context = new SelectFolderContext();
            context.Client = this;
            context.Folder = folder;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<string>(new Func<CancellationToken, Task<string>>(context.GetUidValidityAsync));
        }

        /// <summary>
        /// Starts SelectUidValidityMachine for the given folder.
        /// </summary>
        private System.Threading.Tasks.Task<string> ReadFolderUidAsync(MailFolder2 folder)
        {
            SelectUidValidityMachine stateMachine = default(SelectUidValidityMachine);
            stateMachine.Client = this;
            stateMachine.Folder = folder;
            stateMachine.Builder = AsyncTaskMethodBuilder<string>.Create();
            stateMachine.State = -1;
            AsyncTaskMethodBuilder<string> builder = stateMachine.Builder;
            builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// FolderSyncContext carries the client and folder into RunFolderAsync.
        /// </summary>
        public Windows.Foundation.IAsyncAction SelectFolderAsync(MailFolder2 folder)
        {
            FolderSyncContext context = new FolderSyncContext();
            context.Client = this;
            context.Folder = folder;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(new Func<CancellationToken, Task>(context.RunFolderAsync));
        }

        /// <summary>
        /// Starts ResolveFolderPathMachine for the given folder.
        /// </summary>
        private System.Threading.Tasks.Task SelectFolderCoreAsync(MailFolder2 folder)
        {
            ResolveFolderPathMachine stateMachine = default(ResolveFolderPathMachine);
            stateMachine.Client = this;
            stateMachine.Folder = folder;
            stateMachine.Builder = AsyncTaskMethodBuilder.Create();
            stateMachine.State = -1;
            AsyncTaskMethodBuilder builder = stateMachine.Builder;
            builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        /// <summary>
        /// [ReadOnlyArray] marks data as input-only for WinRT callers. The array goes to
        /// UploadBytesContext with the folder, and UploadAsync runs under AsyncInfo.Run.
        /// </summary>
        public Windows.Foundation.IAsyncAction AppendAsync(MailFolder2 folder, [ReadOnlyArray] byte[] data)
        {
            UploadBytesContext context = new UploadBytesContext();
            context.Client = this;
            context.Folder = folder;
            context.Data = data;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(new Func<CancellationToken, Task>(context.UploadAsync));
        }
    }
}
