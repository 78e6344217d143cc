/*
 * Runs the text side of a POP3 or IMAP session over m_socket. ReadGreeting checks the server's
 * first line and, for POP3, keeps the bracketed timestamp that OPenConnection later hashes for
 * APOP; for IMAP, OPenConnection runs a CRAM-MD5 exchange instead. Receive(string) reads reply
 * lines, either one line or until a line starts with a given tag. SendData splits outgoing bytes
 * into chunks written by Receive(byte[]), appends the end-of-message marker during uploads and
 * raises progress events, while sent text is mirrored into m_ADRawMessage.
 */
using IxneVexMail;
using System;
using System.Text;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Storage.Streams;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Set by ReadGreeting, angle brackets included, or left empty when the greeting carries
        /// none; if it is empty, the APOP digest covers the password alone.
        /// </summary>
        private string m_ApopTimestamp = "";

        /// <summary>
        /// For POP3 the digest is the lowercase hex MD5 of timestamp plus password, sent as "APOP
        /// user digest" in a single round trip and accepted only on a reply starting with '+'.
        /// </summary>
        private async Task OPenConnection(EwsConnectionSettings config)
        {
            if (config.Protocol == POPProtocol.POP3)
            {
                CryptographicHash md5 = HashAlgorithmProvider.OpenAlgorithm(HashAlgorithmNames.Md5).CreateHash();

                md5.Append(CryptographicBuffer.CreateFromByteArray(Encoding.UTF8.GetBytes(m_ApopTimestamp + config.Password)));

                byte[] pwdHash;
                CryptographicBuffer.CopyToByteArray(md5.GetValueAndReset(), out pwdHash);

                StringBuilder hashBuilder = new StringBuilder();
                for (int i = 0; i < pwdHash.Length; i++)
                    hashBuilder.Append(pwdHash[i].ToString("x2"));

                m_LastCommand = String.Format("APOP {0} {1}\r\n", config.User, hashBuilder.ToString());
                await Send(m_LastCommand);
                CommandResponse r = await Receive("");
                if (r.Response[0] != '+') throw new EwsServiceException("0", r.ServerResponse);

                return;
            }

            // Tags are "A" plus a four-digit zero-padded counter, so counter 7 gives "A0007"; the
            // same tag later identifies the final tagged reply.
            string cmd = String.Format("A{0}", NextCommandTag().ToString("d4"));
            m_LastCommand = String.Format("{0} AUTHENTICATE CRAM-MD5\r\n", cmd);
            await Send(m_LastCommand);

            // Waits for the "+" continuation line, whose Response is base64-decoded below into the
            // challenge bytes.
            CommandResponse y = await Receive("+");
            if (y.ServerResponse[0] != '+') throw new EwsServiceException("0", y.ServerResponse);

            byte[] data = Convert.FromBase64String(y.Response);
            byte[] key = Encoding.UTF8.GetBytes(config.Password);

            // cram_md5 fills this 16-byte buffer, the size of an MD5 digest, from the challenge
            // and the UTF-8 password key.
            byte[] hash = new byte[16];

            cram_md5(data, key, hash);

            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < hash.Length; i++)
                builder.Append(hash[i].ToString("x2"));

            // The answer is "user hexdigest", sent base64-encoded as a single line.
            string sChallenge = String.Format("{0} {1}", config.User, builder.ToString());

            byte[] bChallenge = Encoding.UTF8.GetBytes(sChallenge);

            m_LastCommand = String.Format("{0}\r\n", Convert.ToBase64String(bChallenge));

            await Send(m_LastCommand);
            // Reads lines until one begins with this command's tag, then requires its text to
            // begin with OK, ignoring case.
            y = await Receive(cmd);

            if (String.Compare(y.Response, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                throw new EwsServiceException("0", y.ServerResponse);
        }

        private async Task ReadGreeting()
        {
            CommandResponse result = await Receive("*");

            if (m_Server.Protocol == POPProtocol.POP3)
            {
                if (result.Response[0] != '+')
                    throw new EwsServiceException("0", result.ServerResponse);

                // Takes the first '<' and the first '>' after it: "+OK ready <abc>" gives "<abc>",
                // and a '<' with no later '>' leaves the timestamp empty.
                int lt = result.ServerResponse.IndexOf('<');
                int gt = lt < 0 ? -1 : result.ServerResponse.IndexOf('>', lt);
                m_ApopTimestamp = (lt >= 0 && gt > lt) ? result.ServerResponse.Substring(lt, gt - lt + 1) : "";
            }
            else if (String.Compare(result.Response, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                throw new EwsServiceException("0", result.ServerResponse);
        }

        /// <summary>
        /// Only asks the server to start TLS, with STLS for POP3 or a tagged STARTTLS otherwise,
        /// and checks that it was accepted; the socket is not switched to TLS in this method.
        /// </summary>
        private async Task Login()
        {
            if (m_Server.Protocol == POPProtocol.POP3)
            {
                m_LastCommand = string.Format("STLS\r\n");
                await Send(m_LastCommand);

                CommandResponse r = await Receive("");

                if (r.Response[0] != '+')
                    throw new EwsServiceException("0", r.ServerResponse);
            }
            else
            {
                string cmd = String.Format("A{0}", NextCommandTag().ToString("d4"));

                m_LastCommand = String.Format("{0} STARTTLS\r\n", cmd);
                await Send(m_LastCommand);

                CommandResponse r = await Receive(cmd);

                if (String.Compare(r.Response, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    throw new EwsServiceException("0", r.ServerResponse);
            }
        }

        private async Task<CommandResponse> Receive(string singleResponse)
        {
            CommandResponse result = new CommandResponse();
            StringBuilder builder = new StringBuilder();

            // POP3 replies and empty-tag calls read exactly one line, so multi-line replies are
            // not gathered here.
            if (singleResponse.Length == 0 || m_Server.Protocol == POPProtocol.POP3)
            {
                StringBuilder builderTemp = builder;
                string buffer = await ReadLineAsync("\n");
                builderTemp.Append(buffer);
                result.Response = TrimData(singleResponse, builder.ToString(), null, null, null);
                result.ServerResponse = builder.ToString();

                return result;
            }

            while (true)
            {
                string buffer2 = await ReadLineAsync("\n");
                builder.Append(buffer2);
                // Scans back from the character before the final one to find where the last line
                // in buffer2 starts, either after an earlier newline or at index 0. For "A0003 OK
                // done\r\n" there is no earlier newline, so the whole string is tested against the
                // tag. A non-matching line breaks out to read the next one, and builder keeps
                // every line for ServerResponse.
                for (int i = buffer2.Length - 2; i >= 0; i--)
                {
                    if (buffer2[i] == '\n' || i == 0)
                    {
                        int start = i == 0 ? 0 : i + 1;

                        string line = buffer2.Substring(start, buffer2.Length - start);

                        if (String.Compare(line, 0, singleResponse, 0, singleResponse.Length, StringComparison.OrdinalIgnoreCase) != 0)
                            break;

                        result.Response = TrimData(singleResponse, line, null, null, null);
                        result.ServerResponse = builder.ToString();
                        return result;
                    }
                }
            }
        }

        private async Task SendData(byte[] data)
        {
            int offset = 0;
            int remaining = data.Length;
            // With this size, 20000 bytes go out as 8194, 8194 and 3612.
            int chunkSize = 8194;
            int count = 0;

            while (remaining > 0)
            {
                if (remaining > chunkSize)
                    count = chunkSize;
                else
                    count = remaining;

                byte[] chunk;
                // On the last chunk of an upload the bytes CR LF '.' CR LF are appended so payload
                // and end marker go out in one write; the marker is then also added to the raw
                // copy and passed to Write.
                if (m_IsUploading && remaining <= count)
                {
                    byte[] eom = new byte[] { 0x0d, 0x0a, 0x2e, 0x0d, 0x0a };
                    chunk = new byte[count + 5];
                    Buffer.BlockCopy(data, offset, chunk, 0, count);
                    Buffer.BlockCopy(eom, 0, chunk, count, eom.Length);
                    await Receive(chunk);

                    // Both counters step by the whole chunk including the marker, so remaining
                    // reaches zero or below and the loop ends.
                    offset += chunk.Length;
                    remaining -= chunk.Length;

                    m_ADRawMessage.Append("\r\n.\r\n");
                    await this.Write("\r\n.\r\n");
                }
                else
                {
                    chunk = new byte[count];
                    Buffer.BlockCopy(data, offset, chunk, 0, count);
                    await Receive(chunk);

                    offset += chunk.Length;
                    remaining -= chunk.Length;
                }

                if (m_IsUploading)
                {
                    // Progress counts only payload bytes, not the marker, and is clamped so it
                    // never exceeds m_TotalBytes.
                    m_Transferred = m_Transferred + count;
                    if (m_Transferred >= m_TotalBytes)
                        m_Transferred = m_TotalBytes;

                    // Reads the subscribed delegates from the WinRT token table; a null list means
                    // no subscriber, so no progress object is built.
                    EventHandler<TransferProgress> handler = EventRegistrationTokenTable<EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref m_ProgressHandlers).InvocationList;
                    if (handler != null)
                    {
                        TransferProgress progress = new TransferProgress();
                        progress.DataTransfer = m_Transferred;
                        progress.Total = m_TotalBytes;
                        handler(this, progress);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the bytes to the socket's output stream; null or empty input writes nothing.
        /// </summary>
        private async Task Receive(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                return;

            DataWriter writer = new DataWriter();

            writer.WriteBytes(bytes);

            uint bTotalReceived = 0;
            using (var cts = new CancellationTokenSource())
            {
                try
                {
                    // m_pTimeout is in seconds, so 30 becomes a 30000 ms limit.
                    cts.CancelAfter(m_pTimeout * 1000);

                    // When a caller token is set it is linked with the timeout, so either one
                    // stops the write.
                    if (m_Cancellation == CancellationToken.None)
                        bTotalReceived = await m_socket.OutputStream.WriteAsync(writer.DetachBuffer()).AsTask(cts.Token);
                    else
                    {
                        using (var cts2 = CancellationTokenSource.CreateLinkedTokenSource(m_Cancellation, cts.Token))
                        {
                            bTotalReceived = await m_socket.OutputStream.WriteAsync(writer.DetachBuffer()).AsTask(cts2.Token);
                        }
                    }
                }
                catch (TaskCanceledException)
                {
                    // The timeout source being cancelled marks a timeout; otherwise the
                    // cancellation came from m_Cancellation.
                    if (cts.IsCancellationRequested)
                    {
                        throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                    }
                    else
                    {
                        throw new Exception("Operation was cancelled!");
                    }
                }
            }

            // A write that reports zero bytes is treated as a closed connection.
            if (bTotalReceived == 0)
            {
                throw new Exception("An existing connection was forcibly closed by the remote host. (Exception from HRESULT: 0x80072746)");
            }

            // Unless m_isHeader is set, the sent bytes are decoded as UTF-8, appended to
            // m_ADRawMessage and passed to Write as a text copy of what was sent.
            if (m_isHeader == false)
            {
                string sReceived = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                m_ADRawMessage.Append(sReceived);
                await this.Write(sReceived);
            }

            return;
        }
    }
}
