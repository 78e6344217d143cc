/*
 * Moves raw bytes and text over the client's socket and records the traffic. Writes go through
 * WriteBytesAsync, which splits the payload into chunks for WriteChunkAsync and, while isBusy is
 * set, appends the end-of-data terminator and raises progress events. Reads come from
 * ReadResponseAsync or ReadBytesAsync, each loading at most 8192 bytes, while
 * ReadUntilTerminatorAsync and ReadTaggedResponseAsync keep reading until a reply is complete.
 * Every read and every non-secure write is appended to conversationBuilder and passed to
 * SetCurrentFolderAsync. Each socket call gets its own timeout source, linked with the client-wide
 * cancellationToken when that token is set.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Returns the parsed tag line in UserName and the full raw text read in Password.
        /// </summary>
        internal async Task<CommandResponse> ReadTaggedResponseAsync(string tag)
        {
            CommandResponse response = new CommandResponse();
            StringBuilder buffer = new StringBuilder();

            // With no tag, or on POP3, a single line is the whole reply, so one read is enough.
            if (tag.Length == 0 || connectionSettings.Protocol == ServerProtocol.Pop3)
            {
                buffer.Append(await ReadLineAsync("\n"));
                response.UserName = ParseResponseTag(tag, buffer.ToString(), null, null, null);
                response.Password = buffer.ToString();
                return response;
            }

            while (true)
            {
                string text = await ReadLineAsync("\n");
                buffer.Append(text);

                // Starting at Length - 2 skips the read's own trailing newline, so the scan finds
                // the start of the last line in this chunk. A chunk shorter than two characters
                // skips the scan and another read follows.
                for (int i = text.Length - 2; i >= 0; i--)
                {
                    if (text[i] == '\n' || i == 0)
                    {
                        int start = i == 0 ? 0 : i + 1;
                        string line = text.Substring(start, text.Length - start);
                        // Only the last line of each read is checked. If it does not begin with
                        // the tag (ignoring case), the break goes back to read more, so untagged
                        // lines just pile up in buffer.
                        if (string.Compare(line, 0, tag, 0, tag.Length, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            break;
                        }

                        response.UserName = ParseResponseTag(tag, line, null, null, null);
                        response.Password = buffer.ToString();
                        return response;
                    }
                }
            }
        }

        /// <summary>
        /// Sends data in chunks of at most 8194 bytes. For 10000 bytes that is 8194, then 1806.
        /// Empty data sends nothing, not even the terminator.
        /// </summary>
        internal async Task WriteBytesAsync(byte[] data)
        {
            int offset = 0;
            int remaining = data.Length;
            int chunkSize = 8194;
            int chunkLength = 0;

            while (remaining > 0)
            {
                if (remaining > chunkSize)
                {
                    chunkLength = chunkSize;
                }
                else
                {
                    chunkLength = remaining;
                }

                // On the last chunk while isBusy, the five bytes "\r\n.\r\n" are added to the same
                // write. Counting them in remaining pushes it below zero, which ends the loop.
                if (isBusy && remaining <= chunkLength)
                {
                    byte[] terminator = new byte[] { 13, 10, 46, 13, 10 };
                    byte[] chunk = new byte[chunkLength + 5];
                    Buffer.BlockCopy(data, offset, chunk, 0, chunkLength);
                    Buffer.BlockCopy(terminator, 0, chunk, chunkLength, terminator.Length);
                    await WriteChunkAsync(chunk);
                    offset += chunk.Length;
                    remaining -= chunk.Length;
                    conversationBuilder.Append("\r\n.\r\n");
                    await SetCurrentFolderAsync("\r\n.\r\n");
                }
                else
                {
                    byte[] chunk = new byte[chunkLength];
                    Buffer.BlockCopy(data, offset, chunk, 0, chunkLength);
                    await WriteChunkAsync(chunk);
                    offset += chunk.Length;
                    remaining -= chunk.Length;
                }

                // Progress counts payload bytes only, not the terminator, and is capped at
                // retryCount, which is also reported as the total.
                if (isBusy)
                {
                    bufferSize = bufferSize + chunkLength;
                    if (bufferSize >= retryCount)
                    {
                        bufferSize = retryCount;
                    }

                    // Reads the current subscribers from the WinRT event token table. The event is
                    // raised only if there is at least one.
                    EventHandler<DataStreamEventArgs> handler = EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref sendingDataStreamTokens).InvocationList;
                    if (handler != null)
                    {
                        DataStreamEventArgs args = new DataStreamEventArgs();
                        args.DataTransfer = bufferSize;
                        args.Total = retryCount;
                        handler.Invoke(this, args);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one buffer and waits at most connectTimeout seconds, converted to milliseconds.
        /// </summary>
        internal async Task WriteChunkAsync(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return;
            }

            DataWriter writer = new DataWriter();
            writer.WriteBytes(data);
            CancellationTokenSource cancelSource = new CancellationTokenSource();
            uint written = 0u;

            try
            {
                cancelSource.CancelAfter(connectTimeout * 1000);
                // The local timeout is always in force. When a client-wide token exists, the two
                // are linked so either one can stop the write.
                if (cancellationToken == CancellationToken.None)
                {
                    written = await socket.OutputStream.WriteAsync(writer.DetachBuffer()).AsTask(cancelSource.Token);
                }
                else
                {
                    CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancelSource.Token);
                    written = await socket.OutputStream.WriteAsync(writer.DetachBuffer()).AsTask(linkedSource.Token);
                }
            }
            catch (TaskCanceledException)
            {
                // Tells the timeout apart from outside cancellation: only the local source knows
                // whether its own timer fired.
                if (cancelSource.IsCancellationRequested)
                {
                    throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                }
                throw new Exception("Operation was cancelled!");
            }

            // A write that reports zero bytes is treated as the remote host closing the
            // connection.
            if (written == 0u)
            {
                throw new Exception("An existing connection was forcibly closed by the remote host. (Exception from HRESULT: 0x80072746)");
            }

            // Secure sessions skip the conversation log and the SetCurrentFolderAsync call for
            // outgoing data.
            if (!isSecure)
            {
                string text = Encoding.UTF8.GetString(data, 0, data.Length);
                conversationBuilder.Append(text);
                await SetCurrentFolderAsync(text);
            }
        }

        /// <summary>
        /// Unlike ReadResponseAsync, the timeout here is in milliseconds, and running out of time
        /// returns null instead of throwing, so callers must check for null.
        /// </summary>
        internal async Task<byte[]> ReadBytesAsync(int timeout)
        {
            DataReader reader = new DataReader(socket.InputStream);
            // Partial lets LoadAsync finish as soon as any bytes arrive, up to 8192, instead of
            // waiting for the full count.
            reader.InputStreamOptions = InputStreamOptions.Partial;
            uint count = 0u;
            byte[] buffer = null;
            CancellationTokenSource cancelSource = new CancellationTokenSource();

            try
            {
                cancelSource.CancelAfter(timeout);
                if (cancellationToken == CancellationToken.None)
                {
                    count = await reader.LoadAsync(8192u).AsTask(cancelSource.Token);
                }
                else
                {
                    CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancelSource.Token);
                    count = await reader.LoadAsync(8192u).AsTask(linkedSource.Token);
                }
            }
            catch (TaskCanceledException)
            {
                if (cancelSource.Token.IsCancellationRequested)
                {
                    return null;
                }
                throw new Exception("Operation was cancelled!");
            }

            // Zero bytes loaded means the stream ended, which is reported as the host closing the
            // connection.
            if (count == 0u)
            {
                throw new Exception("An existing connection was forcibly closed by the remote host. (Exception from HRESULT: 0x80072746)");
            }

            buffer = new byte[(int)count];
            reader.ReadBytes(buffer);
            // Detaching leaves socket.InputStream open when this reader is disposed, so later
            // reads can build new readers on the same stream.
            reader.DetachStream();
            // Incoming data is always logged, whether or not the session is secure.
            string text = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            conversationBuilder.Append(text);
            await SetCurrentFolderAsync(text);
            return buffer;
        }

        /// <summary>
        /// Reads one batch of up to 8192 bytes within connectTimeout seconds. Unlike
        /// ReadBytesAsync, a timeout throws here.
        /// </summary>
        internal async Task<byte[]> ReadResponseAsync()
        {
            DataReader reader = new DataReader(socket.InputStream);
            reader.InputStreamOptions = InputStreamOptions.Partial;
            uint count = 0u;
            byte[] buffer = null;
            CancellationTokenSource cancelSource = new CancellationTokenSource();

            try
            {
                cancelSource.CancelAfter(connectTimeout * 1000);
                if (cancellationToken == CancellationToken.None)
                {
                    count = await reader.LoadAsync(8192u).AsTask(cancelSource.Token);
                }
                else
                {
                    CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancelSource.Token);
                    count = await reader.LoadAsync(8192u).AsTask(linkedSource.Token);
                }
            }
            catch (TaskCanceledException)
            {
                if (cancelSource.Token.IsCancellationRequested)
                {
                    throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                }
                throw new Exception("Operation was cancelled!");
            }

            if (count == 0u)
            {
                throw new Exception("An existing connection was forcibly closed by the remote host. (Exception from HRESULT: 0x80072746)");
            }

            buffer = new byte[(int)count];
            reader.ReadBytes(buffer);
            reader.DetachStream();
            string text = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            conversationBuilder.Append(text);
            await SetCurrentFolderAsync(text);
            return buffer;
        }

        /// <summary>
        /// Builds text from received plus further reads until the whole text ends with terminator,
        /// then returns all of it.
        /// </summary>
        internal async Task<string> ReadUntilTerminatorAsync(string received, string terminator)
        {
            StringBuilder textBuilder = new StringBuilder();
            textBuilder.Append(received);
            bool readMore = false;

            while (true)
            {
                string text = "";
                // The first pass reads nothing. If received already ends with the terminator, for
                // example "* OK\r\n" with "\r\n", the method returns without touching the socket.
                if (readMore)
                {
                    byte[] data = await ReadResponseAsync();
                    text = Encoding.UTF8.GetString(data, 0, data.Length);
                }

                readMore = true;
                textBuilder.Append(text);
                // Text shorter than the terminator cannot end with it, so the loop reads again.
                if (textBuilder.Length < terminator.Length)
                {
                    continue;
                }

                if (string.Compare(textBuilder.ToString(textBuilder.Length - terminator.Length, terminator.Length), terminator) == 0)
                {
                    return textBuilder.ToString();
                }
            }
        }
    }
}
