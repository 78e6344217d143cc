/*
 * Reads raw chunks from a stream socket, collects decoded text until a terminator string appears,
 * appends log text to a file, and opens the socket connection to a server. Both chunk readers load
 * up to 8192 bytes under a timer-based cancellation source, linked with the cancellationToken
 * field when that field is set. They then append the decoded text to conversationBuffer and pass
 * it to AuthenticateAsync. ExecuteCommandAsync and ReadLineAsync build their results from
 * ReadResponseAsync calls and compare the tail of the collected text with the terminator after
 * each chunk. ConnectToServerAsync replaces the socket field that the readers use, resets the
 * conversation state and raises the connected event after a successful connect.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage;
using Windows.Storage.Streams;

namespace IxneVexMail
{
    internal sealed partial class MailClient : MailClientBase
    {
        /// <summary>
        /// Takes its timeout in milliseconds. If that timer expires, it returns null instead of
        /// throwing, so callers must check for null.
        /// </summary>
        private async Task<byte[]> ReadBytesAsync(int timeoutMs)
        {
            DataReader reader = new DataReader(socket.InputStream);
            // With Partial, LoadAsync completes as soon as any data arrives, up to the 8192-byte
            // limit, rather than waiting for the full amount.
            reader.InputStreamOptions = InputStreamOptions.Partial;
            uint num = 0u;
            byte[] buffer = null;
            CancellationTokenSource cancelSource = new CancellationTokenSource();
            try
            {
                cancelSource.CancelAfter(timeoutMs);
                // The linked source is only needed when an outer token exists. Without one, only
                // the timer can cancel the load.
                if (cancellationToken == CancellationToken.None)
                {
                    num = await reader.LoadAsync(8192u).AsTask(cancelSource.Token);
                }
                else
                {
                    CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancelSource.Token);
                    num = await reader.LoadAsync(8192u).AsTask(cancellationTokenSource.Token);
                }
            }
            catch (TaskCanceledException)
            {
                CancellationToken token = cancelSource.Token;
                // Only the local timer's token is checked, so a timeout produces null. A
                // cancellation from the outer token alone leaves it unset and becomes an
                // exception.
                if (token.IsCancellationRequested)
                {
                    return null;
                }
                throw new Exception("Operation was cancelled!");
            }
            // A completed load of zero bytes means the remote side closed the stream, which is
            // reported as an error rather than as an empty result.
            if (num == 0u)
            {
                throw new Exception("An existing connection was forcibly closed by the remote host. (Exception from HRESULT: 0x80072746)");
            }
            buffer = new byte[num];
            reader.ReadBytes(buffer);
            // Detaching keeps the socket's input stream open when this reader is discarded, so the
            // next call can attach a new reader to the same stream.
            reader.DetachStream();
            string text = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            conversationBuffer.Append(text);
            await AuthenticateAsync(text);
            return buffer;
        }

        /// <summary>
        /// Same steps as ReadBytesAsync, but the timeout comes from the timeout field in seconds
        /// (for example 30 becomes 30000 ms). An expired timer throws instead of returning null.
        /// </summary>
        private async Task<byte[]> ReadChunkWithTimeoutAsync()
        {
            DataReader reader = new DataReader(socket.InputStream);
            reader.InputStreamOptions = InputStreamOptions.Partial;
            uint num = 0u;
            byte[] buffer = null;
            CancellationTokenSource cancelSource = new CancellationTokenSource();
            try
            {
                cancelSource.CancelAfter(timeout * 1000);
                if (cancellationToken == CancellationToken.None)
                {
                    num = await reader.LoadAsync(8192u).AsTask(cancelSource.Token);
                }
                else
                {
                    CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancelSource.Token);
                    num = await reader.LoadAsync(8192u).AsTask(cancellationTokenSource.Token);
                }
            }
            catch (TaskCanceledException)
            {
                CancellationToken token = cancelSource.Token;
                // A true value here means the local timer fired, as opposed to cancellation by the
                // caller's token.
                if (token.IsCancellationRequested)
                {
                    throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                }
                throw new Exception("Operation was cancelled!");
            }
            if (num == 0u)
            {
                throw new Exception("An existing connection was forcibly closed by the remote host. (Exception from HRESULT: 0x80072746)");
            }
            buffer = new byte[num];
            reader.ReadBytes(buffer);
            reader.DetachStream();
            string text = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            conversationBuffer.Append(text);
            await AuthenticateAsync(text);
            return buffer;
        }

        /// <summary>
        /// The prefix is checked before anything is read, because the first pass appends an empty
        /// string. With prefix "250 OK\r\n" and terminator "\r\n", it returns at once without
        /// reading.
        /// </summary>
        private async Task<string> ExecuteCommandAsync(string prefix, string terminator)
        {
            System.Text.StringBuilder textBuilder = new System.Text.StringBuilder();
            textBuilder.Append(prefix);
            bool readMore = false;
            while (true)
            {
                string text = "";
                if (readMore)
                {
                    byte[] result2 = await ReadResponseAsync();
                    text = System.Text.Encoding.UTF8.GetString(result2, 0, result2.Length);
                }
                // From the second pass on, each iteration awaits one more response chunk and
                // appends it.
                readMore = true;
                textBuilder.Append(text);
                // The length guard keeps the ToString offset from going negative while the
                // collected text is still shorter than the terminator.
                if (textBuilder.Length < terminator.Length || string.Compare(textBuilder.ToString(textBuilder.Length - terminator.Length, terminator.Length), terminator) != 0)
                    continue;
                break;
            }
            return textBuilder.ToString();
        }

        /// <summary>
        /// The check here looks at the tail of all text read so far. A terminator split across two
        /// chunks, or a chunk that is exactly the terminator, ends the loop.
        /// </summary>
        private async Task<string> ReadLineAsync(string terminator)
        {
            // Unlike ExecuteCommandAsync, this starts empty and always reads at least one chunk
            // before testing for the terminator.
            System.Text.StringBuilder textBuilder = new System.Text.StringBuilder();
            while (true)
            {
                byte[] result2 = await ReadResponseAsync();
                string text = System.Text.Encoding.UTF8.GetString(result2, 0, result2.Length);
                textBuilder.Append(text);
                if (textBuilder.Length >= terminator.Length && string.Compare(textBuilder.ToString(textBuilder.Length - terminator.Length, terminator.Length), terminator) == 0)
                    break;
            }
            return textBuilder.ToString();
        }

        private async Task AppendTextToFileAsync(string text)
        {
            // A null or empty logFileName turns file logging off. The method then returns without
            // touching storage.
            if (logFileName == null || logFileName.Length == 0)
            {
                return;
            }
            try
            {
                string path = logFileName;
                path = ResolvePath(path);
                // Splits at the last slash or backslash. For example, "C:\logs\a.txt" gives folder
                // "C:\logs" and file name "a.txt". A path with no separator yields -1, which makes
                // Substring throw inside the try.
                int num = path.LastIndexOfAny("\\/".ToCharArray());
                string folderPath = path.Substring(0, num);
                string fileName = path.Substring(num + 1);
                StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(folderPath);
                // OpenIfExists lets repeated calls add to one file instead of replacing it or
                // failing on an existing name.
                StorageFile file = await folder.CreateFileAsync(fileName, CreationCollisionOption.OpenIfExists);
                await FileIO.AppendTextAsync(file, text, UnicodeEncoding.Utf8);
            }
            catch (Exception)
            {
            }
        }

        private async Task ConnectToServerAsync(ClientSettings endpoint)
        {
            // Any earlier socket is closed, and the login flag, conversation log and
            // previousCommand are reset, so each connection starts with fresh state.
            Close();
            isLoggedIn = false;
            conversationBuffer.Remove(0, conversationBuffer.Length);
            previousCommand = "";
            conversationBuffer.Append("Resolving server ...\r\n");
            // The log shows mailServer, while the actual connect below uses the endpoint argument.
            conversationBuffer.Append(mailServer.ToConversationString());
            conversationBuffer.Append("\r\n");
            await AuthenticateAsync(conversationBuffer.ToString());
            try
            {
                string text2 = string.Format("Create socket stream ...\r\n");
                conversationBuffer.Append(text2);
                await AuthenticateAsync(text2);
                socket = new StreamSocket();
            }
            catch (Exception exception)
            {
                string text3 = string.Format("{0}\r\n", new object[] { exception.Message });
                conversationBuffer.Append(text3);
                throw exception;
            }
            CancellationTokenSource connectCancel = new CancellationTokenSource();
            try
            {
                conversationBuffer.Append("Start to connecting ... \r\n");
                await AuthenticateAsync("Start to connecting ... \r\n");
                string text4 = string.Format("{0}, {1}\r\n", new object[] { endpoint.Server, endpoint.Port });
                conversationBuffer.Append(text4);
                await AuthenticateAsync(text4);
                // The timeout field is in seconds. The timer starts just before the HostName is
                // built and the connect begins.
                connectCancel.CancelAfter(timeout * 1000);
                HostName hostName = new HostName(endpoint.Server);
                if (cancellationToken == CancellationToken.None)
                {
                    // The port number is passed as its decimal string, the service-name form that
                    // ConnectAsync takes.
                    await socket.ConnectAsync(hostName, string.Format("{0}", endpoint.Port)).AsTask(connectCancel.Token);
                }
                else
                {
                    CancellationTokenSource cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, connectCancel.Token);
                    await socket.ConnectAsync(hostName, string.Format("{0}", endpoint.Port)).AsTask(cancellationTokenSource.Token);
                }
                conversationBuffer.Append("Connected\r\n\r\n");
                await AuthenticateAsync("Connected\r\n\r\n");
            }
            catch (TaskCanceledException)
            {
                // Tells an expired connect timer apart from cancellation by the caller's token.
                // Each case gets its own message.
                if (connectCancel.IsCancellationRequested)
                {
                    throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                }
                throw new Exception("Operation was cancelled!");
            }
            catch (Exception exception2)
            {
                // Other connect errors are recorded in the conversation log before being rethrown.
                string text = string.Format("{0}\r\n", new object[] { exception2.Message });
                conversationBuffer.Append(text);
                throw exception2;
            }
            // The token table's InvocationList is null when no handler is registered, hence the
            // check before the event is raised.
            EventHandler<DeliveryStatus> invocationList = EventRegistrationTokenTable<EventHandler<DeliveryStatus>>.GetOrCreateEventRegistrationTokenTable(ref connectedTokens).InvocationList;
            if (invocationList != null)
            {
                invocationList(this, new DeliveryStatus
                {
                    Status = "Connected"
                });
            }
        }
    }
}
