/*
 * Logs in to a POP3 or IMAP mail server and sends and receives protocol lines over a WinRT stream
 * socket. Authenticate, StartTLS and AuthenticateOauth each follow the same pattern: they store
 * the outgoing line in lastCommand, send it through LoginAsync, then read the reply with
 * ExecuteCommandAsync and throw ServerException when the reply is not a success. Outgoing data is
 * split into chunks by WriteBytesAsync and written by SendDataAsync under a timeout. Shared fields
 * such as currentServer, useStartTls, useSsl and conversationBuilder decide the framing, progress
 * reporting and logging.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;


namespace IxneVexMail
{
    internal sealed partial class MailClient : ClientBase
    {
        /// <summary>
        /// For POP3, sends APOP with the user name and the lowercase hex MD5 of the password's
        /// UTF-8 bytes, then expects a single reply line starting with '+'. Otherwise it runs a
        /// tagged CRAM-MD5 exchange and expects a tagged OK.
        /// </summary>
        async System.Threading.Tasks.Task Authenticate(MailServer server)
        {
            if (server.Protocol == ServerProtocol.POP3)
            {
                // Use MD5 for hash
                CryptographicHash md5 = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5).CreateHash();
                md5.Append(CryptographicBuffer.CreateFromByteArray(Encoding.UTF8.GetBytes(server.Password)));
                byte[] md5Bytes = null;
                CryptographicBuffer.CopyToByteArray(md5.GetValueAndReset(), out md5Bytes);
                var md5Builder = new StringBuilder();
                // Each byte becomes two lowercase hex digits, so the 16-byte digest gives a
                // 32-character string.
                for (int intCounter = 0; intCounter < md5Bytes.Length; ++intCounter)
                {
                    byte v = md5Bytes[intCounter];
                    md5Builder.Append(v.ToString("x2"));
                }

                lastCommand = string.Format("APOP {0} {1}\r\n", server.User, md5Builder.ToString());
                await LoginAsync(lastCommand);

                // An empty command makes ExecuteCommandAsync read exactly one line.
                ImapResponse response = await ExecuteCommandAsync("");
                if (response.Name[0] != '+')
                    throw new ServerException("0", response.Value);
            }
            else
            {
                // The tag is "A" followed by the counter padded to four digits, so a counter of 7
                // gives "A0007".
                string tag = "A" + this.NextCommandTag().ToString("d4");
                lastCommand = string.Format("{0} AUTHENTICATE CRAM-MD5\r\n", tag);
                await LoginAsync(lastCommand);

                // Passing "+" makes the reader wait for a line beginning with '+', which is the
                // server's continuation line carrying the challenge.
                ImapResponse rr = await ExecuteCommandAsync("+");
                if (rr.Value[0] != '+')
                    throw new ServerException("0", rr.Value);

                // Let server know AUTH CRAM-MD5 command was accepted.
                // now let's decode the server-supplied Base64 encoded challenge.
                string challenge = rr.Name;

                // decode the challenge
                byte[] serverChallenge = System.Convert.FromBase64String(challenge);

                // Prepare the key.
                byte[] k = System.Text.Encoding.UTF8.GetBytes(server.Password);

                // Buffer to calc HMAC.
                byte[] derivedKey = new byte[16];

                // Derive the hmac
                ComputeHmacMd5(serverChallenge, k, derivedKey);
                // Same hex encoding as the POP3 branch, applied here to the 16-byte HMAC result.
                var hashedStr = new StringBuilder();
                for (int intCounter = 0; intCounter < derivedKey.Length; ++intCounter)
                {
                    byte v = derivedKey[intCounter];
                    hashedStr.Append(v.ToString("x2"));
                }
                // The reply is "user hexdigest", and it is sent as one Base64 line.
                string result = string.Format("{0} {1}", server.User, hashedStr.ToString());
                byte[] s2 = System.Text.Encoding.UTF8.GetBytes(result);
                // Convert to BASE64.
                lastCommand = string.Format("{0}\r\n", System.Convert.ToBase64String(s2));

                await LoginAsync(lastCommand);

                // Waits for the line that starts with this exchange's tag and then requires OK at
                // its start.
                rr = await ExecuteCommandAsync(tag);

                if (System.String.Compare(rr.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    throw new ServerException("0", rr.Value);
            }
        }

        /// <summary>
        /// Sends nothing itself; it only reads the next server reply. POP3 needs a '+' line. Any
        /// other protocol needs the matched line's name to start with OK.
        /// </summary>
        async System.Threading.Tasks.Task AuthenticateOauth()
        {
            var rr = await ExecuteCommandAsync("*");
            if (currentServer.Protocol == ServerProtocol.POP3)
            {
                if (rr.Name[0] != '+')
                    throw new ServerException("0", rr.Value);
            }
            else
            {
                // MUST respond with OK when completing the XOAUTH2 SASL authentication

                if (System.String.Compare(rr.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    throw new ServerException("0", rr.Value);
            }

        }

        /// <summary>
        /// Asks the server to begin TLS: POP3 sends STLS and expects '+', while IMAP sends a tagged
        /// STARTTLS and expects a tagged OK.
        /// </summary>
        internal async System.Threading.Tasks.Task StartTLS()
        {
            if (currentServer.Protocol == ServerProtocol.POP3)
            {
                lastCommand = string.Format("STLS\r\n");
                await LoginAsync(lastCommand);

                ImapResponse response = await ExecuteCommandAsync("");
                if (response.Name[0] != '+')
                    throw new ServerException("0", response.Value);
            }
            else
            {
                // send STARTTLS <CRLF>
                string tag = "A" + this.NextCommandTag().ToString("d4");
                lastCommand = string.Format("{0} STARTTLS\r\n", tag);
                await LoginAsync(lastCommand);

                ImapResponse rr = await ExecuteCommandAsync(tag);
                if (System.String.Compare(rr.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    throw new ServerException("0", rr.Value);
            }

            return;
        }

        /// <summary>
        /// Returns the parsed line that matched in Name and every text read in Value. For POP3, or
        /// when command is empty, it reads a single line. Otherwise it keeps reading until the last
        /// line of a received block starts with command, compared case-insensitively.
        /// </summary>
        async System.Threading.Tasks.Task<ImapResponse> ExecuteCommandAsync(string command)
        {
            var response = new ImapResponse();
            var buffer = new StringBuilder();

            if (command.Length == 0 || currentServer.Protocol == ServerProtocol.POP3)
            {
                buffer.Append(await ReadLineAsync("\n"));
                response.Name = ParseResponseLine(command, buffer.ToString(), null, null, null);
                response.Value = buffer.ToString();
                return response;
            }

            while (true)
            {
                string text = await ReadLineAsync("\n");
                buffer.Append(text);

                // look at the last line of the received block
                for (int i = text.Length - 2; i >= 0; i--)
                {
                    // At i == 0 there is no earlier newline, so the whole block counts as the last
                    // line.
                    if (text[i] == '\n' || i == 0)
                    {
                        int start = i == 0 ? 0 : i + 1;
                        string lastLine = text.Substring(start, text.Length - start);
                        if (string.Compare(lastLine, 0, command, 0, command.Length, StringComparison.OrdinalIgnoreCase) != 0)
                            break;

                        response.Name = ParseResponseLine(command, lastLine, null, null, null);
                        response.Value = buffer.ToString();
                        return response;
                    }
                }
            }
        }

        /// <summary>
        /// Wraps WriteBytesAsync of the text's UTF-8 bytes as a WinRT IAsyncAction. The supplied
        /// cancellation token is not used.
        /// </summary>
        IAsyncAction LoginAsync(string text)
        {
            return AsyncInfo.Run(token => WriteBytesAsync(Encoding.UTF8.GetBytes(text)));
        }

        IAsyncAction SendRawAsync(byte[] data)
        {
            return AsyncInfo.Run(token => WriteBytesAsync(data));
        }

        /// <summary>
        /// Writes data in chunks of at most 8194 bytes, so 20000 bytes go out as 8194, 8194 and
        /// 3612.
        /// </summary>
        async System.Threading.Tasks.Task WriteBytesAsync(byte[] data)
        {
            int offset = 0;
            int remaining = data.Length;
            int chunkLimit = 8194;
            int chunkSize = 0;

            while (remaining > 0)
            {
                if (remaining > chunkLimit)
                    chunkSize = chunkLimit;
                else
                    chunkSize = remaining;

                // When useStartTls is set, the final chunk is copied into a buffer five bytes
                // longer, with the end-of-data marker after the payload.
                if (useStartTls && remaining <= chunkSize)
                {
                    // last chunk gets the end-of-data marker
                    byte[] terminator = new byte[] { 13, 10, 46, 13, 10 };
                    byte[] chunk = new byte[chunkSize + 5];
                    System.Buffer.BlockCopy(data, offset, chunk, 0, chunkSize);
                    System.Buffer.BlockCopy(terminator, 0, chunk, chunkSize, terminator.Length);
                    await SendDataAsync(chunk);
                    offset += chunk.Length;
                    remaining -= chunk.Length;

                    conversationBuilder.Append("\r\n.\r\n");
                    await SendLineAsync("\r\n.\r\n");
                }
                else
                {
                    byte[] chunk = new byte[chunkSize];
                    System.Buffer.BlockCopy(data, offset, chunk, 0, chunkSize);
                    await SendDataAsync(chunk);
                    offset += chunk.Length;
                    remaining -= chunk.Length;
                }

                // Progress adds up chunk sizes and is capped at responseLength before being
                // reported, so listeners never see a value above the total.
                if (useStartTls)
                {
                    lastResponseSize = lastResponseSize + chunkSize;
                    if (lastResponseSize >= responseLength)
                        lastResponseSize = responseLength;

                    // Handlers come from the event's registration token table. With none
                    // registered, no event is raised.
                    EventHandler<DataStreamEventArgs> handler = EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref sendingDataStreamTokens).InvocationList;
                    if (handler != null)
                    {
                        handler(this, new DataStreamEventArgs { DataTransfer = lastResponseSize, Total = responseLength });
                    }
                }
            }
        }

        /// <summary>
        /// Writes one buffer to the socket's output stream. Null or empty buffers are skipped.
        /// </summary>
        async System.Threading.Tasks.Task SendDataAsync(byte[] buffer)
        {
            if (buffer == null || buffer.Length == 0)
                return;

            DataWriter writer = new DataWriter();
            writer.WriteBytes(buffer);

            var cts = new System.Threading.CancellationTokenSource();
            uint bytesWritten = 0;

            try
            {
                // The timeout field is multiplied by 1000 because CancelAfter takes milliseconds.
                cts.CancelAfter(this.timeout * 1000);
                // With no caller token, only the timeout can cancel the write. Otherwise a linked
                // source lets either the caller or the timeout cancel it.
                if (cancelToken == System.Threading.CancellationToken.None)
                {
                    bytesWritten = await socket.OutputStream.WriteAsync(writer.DetachBuffer()).AsTask(cts.Token);
                }
                else
                {
                    // https://msdn.microsoft.com/en-us/library/dd997364.aspx
                    var linked = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancelToken, cts.Token);
                    bytesWritten = await socket.OutputStream.WriteAsync(writer.DetachBuffer()).AsTask(linked.Token);
                }
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                // The timeout source tells the two cases apart: if it fired, a timeout-worded
                // exception is thrown, and otherwise a cancellation message is used.
                if (cts.IsCancellationRequested)
                    throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                else
                    throw new Exception("Operation was cancelled!");
            }

            // bytesWritten == 0 means the remote socket was closed forcefully
            if (bytesWritten == 0)
                throw new Exception("An existing connection was forcibly closed by the remote host. (Exception from HRESULT: 0x80072746)");

            // Without SSL, the sent bytes are decoded as UTF-8, appended to the conversation log
            // and also passed to SendLineAsync.
            if (!useSsl)
            {
                var ds = Encoding.UTF8.GetString(buffer, 0, buffer.Length);
                conversationBuilder.Append(ds);

                await SendLineAsync(ds);
            }
        }
    }
}
