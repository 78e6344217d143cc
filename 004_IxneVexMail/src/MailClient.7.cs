/*
 * Drives a text mail protocol session over a stream socket, with one branch for POP3 and another
 * for tagged commands. Each command is built into previousCommand, written through ConnectAsync3,
 * WriteBytesAsync and SendRawAsync, and then answered through SendCommandAsync. ReadServerGreeting
 * must run before AuthenticateCram5 on POP3, because it stores the greeting timestamp that the
 * APOP digest uses. Writes made before isLoggedIn is set are copied into conversationBuffer and
 * passed to AuthenticateAsync. While isSelected is set, writes also raise progress events.
 */
using Windows.Foundation;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Security.Cryptography.Core;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxneVexMail
{
    #region WinRT Support
    internal sealed partial class MailClient : global::IxneVexMail.MailClientBase
    {
        /// <summary>
        /// Holds the angle-bracketed timestamp from the POP3 greeting, and stays empty until
        /// ReadServerGreeting sets it.
        /// </summary>
        private string apopTimestamp = string.Empty;

        /// <summary>
        /// Returns the text from the first '&lt;' to the next '&gt;', brackets included, so "+OK
        /// ready &lt;12.34@host&gt;" gives "&lt;12.34@host&gt;". A null greeting, or one missing
        /// either bracket, gives an empty string.
        /// </summary>
        private static string ExtractApopTimestamp(string greeting)
        {
            if (greeting == null)
                return string.Empty;
            int start = greeting.IndexOf('<');
            if (start < 0)
                return string.Empty;
            int end = greeting.IndexOf('>', start);
            if (end < 0)
                return string.Empty;
            return greeting.Substring(start, end - start + 1);
        }

        private async Task AuthenticateCram5(ClientSettings settings)
        {
            if (settings.Protocol == ServerProtocol.Pop3)
            {
                // APOP hashes the stored timestamp followed by the password, so an empty timestamp
                // reduces this to an MD5 of the password alone.
                var passwordBuffer = Windows.Security.Cryptography.CryptographicBuffer.CreateFromByteArray(System.Text.Encoding.UTF8.GetBytes(apopTimestamp + settings.Password));
                var hash = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5).CreateHash();
                hash.Append(passwordBuffer);
                var hashBuffer = hash.GetValueAndReset();
                byte[] digest = null;
                CryptographicBuffer.CopyToByteArray(hashBuffer, out digest);
                // Writes the 16-byte digest as 32 lowercase hex characters, two per byte.
                StringBuilder hex = new StringBuilder();
                for (int i = 0; i < digest.Length; i++)
                {
                    byte ch = digest[i];
                    hex.Append(ch.ToString("x2"));
                }

                previousCommand = string.Format("APOP {0} {1}\r\n", settings.User, hex.ToString());

                await this.ConnectAsync3(previousCommand);

                // An empty tag makes SendCommandAsync read exactly one line, which is enough for a
                // POP3 "+OK" or "-ERR" reply.
                CommandResponse response = await this.SendCommandAsync("");
                if (response.Name[0] != '+')
                    throw new MailException("0", response.Value);
            }
            else
            {
                //AUTH CRAM-MD5
                string tag = string.Format("A{0}", NextCommandTag().ToString("d4"));
                // The tag has the form "A" plus a four-digit counter, such as "A0007", and the
                // final tagged status line is matched against it.
                previousCommand = string.Format("{0} AUTHENTICATE CRAM-MD5\r\n", tag);
                await this.ConnectAsync3(previousCommand);

                // Passing "+" as the tag makes SendCommandAsync keep reading until a line begins
                // with '+', which is the continuation carrying the challenge.
                CommandResponse response = await this.SendCommandAsync("+");
                if (response.Value[0] != '+')
                    throw new MailException("0", response.Value);

                // The Base64 text in response.Name is decoded into the raw challenge, which is
                // then keyed with the UTF-8 password.
                byte[] challenge = System.Convert.FromBase64String(response.Name);
                byte[] key = System.Text.Encoding.UTF8.GetBytes(settings.Password);
                byte[] digest = new byte[16];

                // Compute the CRAM-MD5 digest.
                ComputeHmacMd5(challenge, key, digest);

                // Setup Strings.
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < digest.Length; i++)
                {
                    byte ch = digest[i];
                    sb.Append(ch.ToString("x2"));
                }
                // The reply is the user name, a space and the hex digest, Base64-encoded as one
                // line with no tag.
                string answer = string.Format("{0} {1}", settings.User, sb.ToString());

                byte[] answerBytes = System.Text.Encoding.UTF8.GetBytes(answer);

                previousCommand = string.Format("{0}\r\n", System.Convert.ToBase64String(answerBytes));

                await this.ConnectAsync3(previousCommand);

                // Waits for the line that starts with the tag and accepts it only if the token
                // begins with "OK", ignoring case.
                response = await this.SendCommandAsync(tag);

                if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    throw new MailException("0", response.Value);
            }
        }

        private async Task ReadServerGreeting()
        {
            // On POP3 the "*" tag still reads a single line. Otherwise, lines are read until one
            // starts with "*".
            CommandResponse response = await this.SendCommandAsync("*");
            if (mailServer.Protocol == ServerProtocol.Pop3)
            {
                if (response.Name[0] != '+')
                    throw new MailException("0", response.Value);
                // Keeps the timestamp for the APOP branch of AuthenticateCram5.
                apopTimestamp = ExtractApopTimestamp(response.Value);
            }
            else if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                throw new MailException("0", response.Value);
        }

        private async Task NegotiateSession()
        {
            if( mailServer.Protocol == ServerProtocol.Pop3 )
            {
                // POP3 asks for TLS with an untagged STLS and checks only for a leading '+'.
                previousCommand = string.Format("STLS\r\n");

                await this.ConnectAsync3(previousCommand);
                
                CommandResponse response = await this.SendCommandAsync("");
                if (response.Name[0] != '+')                
                    throw new MailException("0", response.Value);
            }
            else
            {
                // The other protocol uses a tagged STARTTLS and waits for its own tagged
                // completion line.
                string tag = string.Format("A{0}", NextCommandTag().ToString("d4"));
                previousCommand = string.Format("{0} STARTTLS\r\n", tag);

                await this.ConnectAsync3(previousCommand);

                CommandResponse response = await this.SendCommandAsync(tag);

                if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    throw new MailException("0", response.Value);
            }
        }

        // IO functions        
        private async Task<CommandResponse> SendCommandAsync(string tag)
        {
            CommandResponse response = new CommandResponse();
            StringBuilder sb = new StringBuilder();

            // POP3 replies and untagged reads take one line, and the whole line serves as both the
            // token source and the Value.
            if (tag.Length == 0 || mailServer.Protocol == ServerProtocol.Pop3)
            {
                sb.Append(await this.ReadLineAsync("\n"));

                response.Name = ExtractResponseToken(tag, sb.ToString(), null, null, null);
                response.Value = sb.ToString();
                return response;
            }

            // Reads line after line, accumulating them all in sb, until the last line within a
            // read starts with the tag, compared case-insensitively. That text becomes the Value,
            // so untagged lines before it are kept.
            while ( true )
            {
                string line = await this.ReadLineAsync("\n");

                sb.Append(line);
                // Scans backward from the character before the trailing newline to find where the
                // last line starts. For "A0001 OK\r\n", no earlier '\n' exists, so i reaches 0 and
                // the whole string is compared. A one-character read skips this loop and reading
                // continues.
                for (int i = line.Length - 2; i >= 0; i--)
                {
                    if (line[i] == '\n' || i == 0)
                    {
                        int start = (i == 0) ? 0 : i + 1;
                        string lastLine = line.Substring(start, line.Length - start);
                        if (string.Compare(lastLine, 0, tag, 0, tag.Length, StringComparison.OrdinalIgnoreCase) != 0)
                            break;

                        response.Name = ExtractResponseToken(tag, lastLine, null, null, null);
                        response.Value = sb.ToString();
                        return response;
                    }
                }
            }
        }

        // Write function
        private IAsyncAction ConnectAsync3(string text)
        {
            // Wraps the UTF-8 bytes of the command text and WriteBytesAsync into a WinRT
            // IAsyncAction.
            return AsyncInfo.Run(token =>
            {
                byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
                return this.WriteBytesAsync(data);
            });
        }

        // Write function
        private IAsyncAction SendDataAsync(byte[] data)
        {
            return AsyncInfo.Run(token => this.WriteBytesAsync(data));
        }

        // Write function
        private async Task WriteBytesAsync(byte[] data)
        {
            int offset = 0;
            int remaining = data.Length;
            // Data is sent in slices of at most 8194 bytes. For example, 20000 bytes go out as
            // 8194, 8194 and 3612.
            int chunkLimit = 8194;
            int chunkSize = 0;

            while (remaining > 0)
            {
                if (remaining > chunkLimit)
                    chunkSize = chunkLimit;
                else
                    chunkSize = remaining;

                // While isSelected is set, the last slice has "\r\n.\r\n" appended, which ends the
                // data with a lone dot line. That text is also recorded and passed to
                // AuthenticateAsync.
                if (isSelected && remaining <= chunkSize)
                {
                    byte[] terminator = new byte[] { 13, 10, 46, 13, 10 };
                    byte[] chunk = new byte[chunkSize + 5];
                    System.Buffer.BlockCopy(data, offset, chunk, 0, chunkSize);
                    System.Buffer.BlockCopy(terminator, 0, chunk, chunkSize, terminator.Length);
                    await this.SendRawAsync(chunk);
                    offset += chunk.Length;
                    remaining -= chunk.Length;

                    conversationBuffer.Append("\r\n.\r\n");
                    await AuthenticateAsync("\r\n.\r\n");
                }
                else
                {
                    byte[] chunk = new byte[chunkSize];
                    System.Buffer.BlockCopy(data, offset, chunk, 0, chunkSize);
                    await this.SendRawAsync(chunk);
                    offset += chunk.Length;
                    remaining -= chunk.Length;
                }

                if (isSelected)
                {
                    // connectionState accumulates the bytes sent and is capped at retryCount,
                    // which is reported as the total. These two fields form the progress pair
                    // given to handlers.
                    connectionState = connectionState + chunkSize;
                    if (connectionState >= retryCount)
                        connectionState = retryCount;

                    // Gets the current invocation list from the WinRT event token table for
                    // sendingDataStreamTokens. A null list means no handler is registered.
                    EventHandler<TransferProgress> handler = EventRegistrationTokenTable<EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref sendingDataStreamTokens).InvocationList;
                    if (handler != null)
                    {
                        TransferProgress progress = new TransferProgress();
                        progress.DataTransfer = connectionState;
                        progress.Total = retryCount;
                        handler(this, progress);
                    }
                }
            }
        }

        // Write function
        private async Task SendRawAsync(byte[] data)
        {
            // A null or empty buffer is neither written nor recorded.
            if (data == null || data.Length == 0)
                return;

            DataWriter writer = new DataWriter();
            writer.WriteBytes(data);

            CancellationTokenSource timeoutSource = new CancellationTokenSource();
            uint written = 0;

            try
            {
                // The timeout field is in seconds and is converted to milliseconds here. A caller
                // token, when present, is linked so that either the token or the timeout stops the
                // write.
                timeoutSource.CancelAfter(timeout * 1000);
                if (cancellationToken == CancellationToken.None)
                    written = await this.socket.OutputStream.WriteAsync(writer.DetachBuffer()).AsTask(timeoutSource.Token);
                else
                {
                    var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
                    written = await this.socket.OutputStream.WriteAsync(writer.DetachBuffer()).AsTask(cts.Token);
                }
            }
            catch (TaskCanceledException)
            {
                // Which source fired decides the message: a timeout gives the connection-failure
                // text, while anything else is reported as a cancellation.
                if (timeoutSource.IsCancellationRequested)
                    throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                else
                    throw new Exception("Operation was cancelled!");
            }

            // A write that reports zero bytes is treated as a connection closed by the remote
            // host.
            if (written == 0)
                throw new Exception("An existing connection was forcibly closed by the remote host. (Exception from HRESULT: 0x80072746)");

            // Until the session is logged in, each written buffer is decoded as UTF-8, appended to
            // conversationBuffer and passed to AuthenticateAsync.
            if (!isLoggedIn)
            {
                string s = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
                conversationBuffer.Append(s);
                await AuthenticateAsync(s);
            }
        }
    }
    #endregion
}
