/*
 * Fetches one message's raw bytes for MailClient2, picking the transport from m_server.Protocol.
 * For POP3 and IMAP a command is sent, then chunks from ReceiveAsync are appended to a growing
 * buffer, the first line is split off as the server's status line, and reading stops at the
 * protocol's end marker. While a full body arrives, progress is raised through m_progressChanged
 * with running and expected byte counts. m_isReceiving is set while a POP3 or IMAP read is under
 * way and is cleared when it ends or throws. GetMailAsync turns the bytes into a parsed
 * MailMessage.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// With headerOnly set, POP3 and IMAP ask only for the header section; otherwise the whole
        /// message is returned. EWS and WebDAV downloads are delegated before the try block, so
        /// only the POP3 and IMAP paths get the m_isReceiving reset below.
        /// </summary>
        internal async Task<byte[]> DownloadMessageAsync(MailFolder item, bool headerOnly)
        {
            if (m_server.Protocol == ServerProtocol2.ExchangeEWS)
            {
                return await DownloadEwsMessageAsync(item, headerOnly);
            }

            if (m_server.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                return await DownloadWebDavMessageAsync(item, headerOnly);
            }

            try
            {
                // Every protocol other than the three checked here takes the IMAP path.
                if (m_server.Protocol == ServerProtocol2.Pop3)
                {
                    return await ReceivePop3MessageAsync(item, headerOnly);
                }

                return await ReceiveImapMessageAsync(item, headerOnly);
            }
            catch (Exception)
            {
                // The receive helpers clear m_isReceiving only on their own error exits, so any
                // other exception, such as a failed ReceiveAsync, would leave the flag set; the
                // original exception is rethrown unchanged.
                m_isReceiving = false;
                throw;
            }
        }

        /// <summary>
        /// item.Size is overwritten with the byte count actually downloaded, so a listing estimate
        /// is replaced by the real size before the bytes are parsed.
        /// </summary>
        internal async Task<MailMessage> GetMailAsync(MailFolder item)
        {
            MailMessage message = new MailMessage(m_licenseCode);
            byte[] data = await DownloadMessageAsync(item, false);
            item.Size = data.Length;
            message.Load(data);
            return message;
        }

        private async Task<byte[]> ReceivePop3MessageAsync(MailFolder item, bool headerOnly)
        {
            int transferred = 0;
            int total = item.Size;

            // The POP3 TOP command with 0 lines returns only the header; RETR returns the whole
            // message. Both refer to the message by its index in the mailbox.
            m_command = headerOnly
                ? string.Format("TOP {0} 0\r\n", new object[] { item.Index })
                : string.Format("RETR {0}\r\n", new object[] { item.Index });

            // The 8192 bytes of headroom leave room for the status line and the terminator on top
            // of the expected size. For a header-only fetch of a large message the first
            // allocation is capped at 256 KiB, because only a small part of it will arrive.
            int capacity = item.Size + 8192;
            if (headerOnly && item.Size > 262144)
            {
                capacity = 262144;
            }

            byte[] buffer = new byte[capacity + 1];
            int length = 0;

            await SendCommandAsync(m_command);
            m_isReceiving = true;
            byte[] chunk = await ReceiveAsync();
            // A POP3 positive reply starts with '+'. Anything else is logged and turned into an
            // exception before the loop starts.
            if (chunk[0] != (byte)'+')
            {
                string reply = Encoding.UTF8.GetString(chunk, 0, chunk.Length);
                m_log.Append(reply);
                await LogAsync(reply);
                m_isReceiving = false;
                throw new EwsServiceException("0", reply);
            }

            bool reading = true;
            int headerEnd = -1;
            while (reading)
            {
                int dataStart = 0;
                // When the next chunk will not fit, capacity grows by 512 KiB. A chunk larger than
                // that grows it to fit the chunk plus 1024 bytes. The extra +1 byte is always kept
                // on top of the capacity.
                if (length + chunk.Length >= capacity)
                {
                    capacity += 524288;
                    if (capacity <= length + chunk.Length)
                    {
                        capacity = length + chunk.Length + 1024;
                    }

                    byte[] grown = new byte[capacity + 1];
                    Buffer.BlockCopy(buffer, 0, grown, 0, buffer.Length);
                    buffer = grown;
                }

                Buffer.BlockCopy(chunk, 0, buffer, length, chunk.Length);
                length += chunk.Length;

                if (headerEnd == -1)
                {
                    // Until the status line is complete, each new chunk is scanned again.
                    // headerEnd is the index returned by FindLineEnd, and the body starts at
                    // headerEnd + 1. The status line is logged on its own, separate from the body.
                    headerEnd = FindLineEnd(buffer, length, null);
                    if (headerEnd != -1)
                    {
                        dataStart = headerEnd + 1;
                        byte[] statusLine = new byte[headerEnd + 1];
                        Buffer.BlockCopy(buffer, 0, statusLine, 0, statusLine.Length);
                        string status = Encoding.UTF8.GetString(statusLine, 0, statusLine.Length);
                        m_log.Append(status);
                        await LogAsync(status);
                    }
                }

                // A multi-line POP3 reply ends with CR LF '.' CR LF (bytes 13 10 46 13 10). This
                // check only counts once at least five bytes follow the status line, so the
                // terminator cannot overlap the status line.
                if (length - headerEnd - 1 >= 5 && headerEnd != -1
                    && buffer[length - 5] == 13 && buffer[length - 4] == 10
                    && buffer[length - 3] == 46 && buffer[length - 2] == 13
                    && buffer[length - 1] == 10)
                {
                    reading = false;
                }

                EventHandler<TransferProgress> handler = EventRegistrationTokenTable<EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref m_progressChanged).InvocationList;
                // Progress covers body bytes only. In the chunk that completes the status line,
                // only the bytes after it count. In the final chunk, the 5 terminator bytes are
                // excluded. Example: a 200-byte first chunk whose status line ends at index 19
                // reports 180 bytes. If more data arrives than item.Size predicted, Total is
                // raised to match.
                if (!headerOnly && headerEnd != -1 && handler != null)
                {
                    int count = chunk.Length;
                    if (dataStart != 0)
                    {
                        count = length - dataStart;
                    }

                    if (!reading)
                    {
                        count -= 5;
                    }

                    if (count > 0)
                    {
                        transferred += count;
                        if (total < transferred)
                        {
                            total = transferred;
                        }

                        TransferProgress progress = new TransferProgress();
                        progress.DataTransfer = transferred;
                        progress.Total = total;
                        progress.Info = item;
                        handler(this, progress);
                    }
                }

                if (!reading)
                {
                    // The log records the body length minus the terminator in place of the body
                    // itself.
                    string trailer = string.Format("[Data Stream {0}]\r\n.\r\n", new object[] { length - headerEnd - 1 - 5 });
                    m_log.Append(trailer);
                    await LogAsync(trailer);
                    break;
                }

                byte[] pending = null;
                // Once at least item.Size body bytes are in but no terminator has been seen, the
                // loop polls with a 100 timeout instead of blocking. After more than 100 empty
                // polls in a row it stops and keeps what it has. When m_pendingData already holds
                // bytes, no polling happens and ReceiveAsync is used.
                if (length - (headerEnd + 1) >= item.Size)
                {
                    int attempts = 0;
                    while (m_pendingData.Length == 0 && (pending = await ReceiveWithTimeoutAsync(100)) == null)
                    {
                        attempts++;
                        if (attempts > 100)
                        {
                            reading = false;
                            break;
                        }
                    }
                }

                if (!reading)
                {
                    break;
                }

                if (pending != null)
                {
                    chunk = pending;
                }
                else
                {
                    chunk = await ReceiveAsync();
                }
            }

            // This clamp to 0 covers a buffer that ends before the status line does.
            int dataLength = length - (headerEnd + 1);
            if (dataLength < 0)
            {
                dataLength = 0;
            }

            // Trailing bytes are compared backwards against the terminator and dropped while they
            // match. A stream cut off by the poll limit that ends in plain CR LF loses just those
            // 2 bytes, because the '.' check then fails.
            if (dataLength >= 5)
            {
                byte[] terminator = new byte[] { 13, 10, 46, 13, 10 };
                for (int i = 0; i < 5; i++)
                {
                    if (buffer[length - i - 1] != terminator[4 - i])
                    {
                        break;
                    }

                    dataLength--;
                }
            }

            // RemoveDotStuffing gets only the body range, from after the status line up to the
            // terminator.
            byte[] result = RemoveDotStuffing(buffer, headerEnd + 1, dataLength);
            m_isReceiving = false;
            return result;
        }

        private async Task<byte[]> ReceiveImapMessageAsync(MailFolder item, bool headerOnly)
        {
            int transferred = 0;
            int total = item.Size;

            // Each IMAP tag is 'A' followed by a four-digit counter, for example A0007. The same
            // tag marks the server's final line for that command.
            string tag = string.Format("A{0}", new object[] { NextTagNumber().ToString("d4") });
            // The folder is selected once, and later downloads skip the SELECT while
            // m_isFolderSelected stays true. When m_escapeBackslash is set, backslashes in the
            // path are doubled inside the quoted name.
            if (!m_selectNotRequired && !m_isFolderSelected)
            {
                string folder = m_folderPath;
                if (m_escapeBackslash)
                {
                    m_command = string.Format("{0} SELECT \"{1}\"\r\n", new object[] { tag, folder.Replace("\\", "\\\\") });
                }
                else
                {
                    m_command = string.Format("{0} SELECT \"{1}\"\r\n", new object[] { tag, folder });
                }

                await SendCommandAsync(m_command);
                CommandResponse selectResponse = await ReadResponseAsync(tag);
                // Only the first two characters of the status are compared with OK, ignoring case.
                if (string.Compare(selectResponse.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new EwsServiceException("0", selectResponse.Text);
                }

                m_isFolderSelected = true;
            }

            // Flags are fetched first only for a full download whose item.Size is 0.
            if (!headerOnly && item.Size == 0)
            {
                tag = string.Format("A{0}", new object[] { NextTagNumber().ToString("d4") });
                m_command = string.Format("{0} UID FETCH {1} (FLAGS)\r\n", new object[] { tag, item.UIDL });
                await SendCommandAsync(m_command);
                CommandResponse flagsResponse = await ReadResponseAsync(tag);
                if (string.Compare(flagsResponse.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new EwsServiceException("0", flagsResponse.Text);
                }

                MimeString text = (MimeString)flagsResponse.Text;
                string line = "";
                // The loop stops at the tagged completion line. Lines without FETCH are skipped.
                // Only the first FETCH line that has a FLAGS item is used, and the loop breaks
                // after it whether or not parsing works. Example: for "* 1 FETCH (UID 5 FLAGS
                // (\Seen))" the text between "FLAGS " and the first ')' is "(\Seen". With the
                // brackets trimmed this gives "\Seen", which is stored as "(\Seen)".
                while (ReadLine(text, ref line))
                {
                    if (string.Compare(line, 0, tag, 0, tag.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        break;
                    }

                    MimeString position = (MimeString)line.ToUpper();
                    position = MimeString.Find(position, "FETCH ");
                    if (position == null)
                    {
                        text += line.Length;
                        continue;
                    }

                    position += "FETCH ".Length;
                    while (position.Current == ' ' || position.Current == '\t' || position.Current == '(')
                    {
                        position++;
                    }

                    MimeString flagsStart = MimeString.Find(position, "FLAGS ");
                    if (flagsStart == null)
                    {
                        break;
                    }

                    flagsStart += "FLAGS ".Length;
                    MimeString flagsEnd = flagsStart.IndexOf(')');
                    if (flagsEnd == null)
                    {
                        break;
                    }

                    string flags = line.Substring(flagsStart.Position, flagsEnd - flagsStart).Trim("()".ToCharArray());
                    item.Flags = string.Format("({0})", new object[] { flags });
                    break;
                }
            }

            tag = string.Format("A{0}", new object[] { NextTagNumber().ToString("d4") });
            // BODY.PEEK, unlike BODY, does not set the \Seen flag on the server, so downloading
            // does not mark the message as read. The command uses the UID rather than the sequence
            // number.
            if (headerOnly)
            {
                m_command = string.Format("{0} UID FETCH {1} (BODY.PEEK[HEADER])\r\n", new object[] { tag, item.UIDL });
            }
            else
            {
                m_command = string.Format("{0} UID FETCH {1} (BODY.PEEK[])\r\n", new object[] { tag, item.UIDL });
            }

            int capacity = item.Size + 8192;
            if (headerOnly && item.Size > 262144)
            {
                capacity = 262144;
            }

            byte[] buffer = new byte[capacity + 1];
            int length = 0;

            await SendCommandAsync(m_command);
            m_isReceiving = true;
            byte[] chunk = await ReceiveAsync();
            // The FETCH data must start with an untagged '*' response. Any other first chunk, such
            // as a tagged NO for an unknown UID, is logged and raised with its text added.
            if (chunk[0] != (byte)'*')
            {
                string reply = Encoding.UTF8.GetString(chunk, 0, chunk.Length);
                m_log.Append(reply);
                await LogAsync(reply);
                m_isReceiving = false;
                string message = "NO The specified message uid is invalid; ";
                message += Encoding.UTF8.GetString(chunk, 0, chunk.Length);
                throw new EwsServiceException("0", message);
            }

            // literalSize starts at item.Size and is replaced by the size the server announces in
            // braces on the first line. For example, "* 3 FETCH (UID 42 BODY[] {1523}" gives 1523.
            // If the number cannot be parsed, item.Size is kept.
            int literalSize = item.Size;
            bool reading = true;
            int headerEnd = -1;
            while (reading)
            {
                if (length + chunk.Length >= capacity)
                {
                    capacity += 524288;
                    if (capacity <= length + chunk.Length)
                    {
                        capacity = length + chunk.Length + 1024;
                    }

                    byte[] grown = new byte[capacity + 1];
                    // Unlike the POP3 loop, growth here copies only the filled length, not the
                    // whole old buffer.
                    Buffer.BlockCopy(buffer, 0, grown, 0, length);
                    buffer = grown;
                }

                int dataStart = 0;
                Buffer.BlockCopy(chunk, 0, buffer, length, chunk.Length);
                length += chunk.Length;

                if (headerEnd == -1)
                {
                    headerEnd = FindLineEnd(buffer, length, null);
                    if (headerEnd != -1)
                    {
                        byte[] firstLine = new byte[headerEnd + 1];
                        Buffer.BlockCopy(buffer, 0, firstLine, 0, firstLine.Length);
                        MimeString lineText = (MimeString)firstLine;
                        MimeString brace = lineText.IndexOf('{');
                        if (brace != null)
                        {
                            brace++;
                            lineText = brace.Remainder();
                            brace = lineText.IndexOf('}');
                            if (brace != null)
                            {
                                string sizeText = lineText.Copy(brace - lineText).Trim();
                                try
                                {
                                    literalSize = int.Parse(sizeText);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }

                        dataStart = headerEnd + 1;
                    }
                }

                // Reading ends when the buffer ends in LF and the last complete line starts with
                // this command's tag. The final status is not checked here.
                if (length - headerEnd - 1 >= 1 && headerEnd != -1 && buffer[length - 1] == 10)
                {
                    int lineStart = FindLineStart(buffer, length - 1, null, null);
                    if (lineStart != -1)
                    {
                        byte[] lastLine = new byte[length - lineStart - 1];
                        Buffer.BlockCopy(buffer, lineStart + 1, lastLine, 0, lastLine.Length);
                        if (string.Compare(Encoding.UTF8.GetString(lastLine, 0, lastLine.Length), 0, tag, 0, tag.Length, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            reading = false;
                        }
                    }
                }

                EventHandler<TransferProgress> handler = EventRegistrationTokenTable<EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref m_progressChanged).InvocationList;
                if (handler != null && !headerOnly && headerEnd != -1)
                {
                    int count = chunk.Length;
                    if (dataStart != 0)
                    {
                        count = length - dataStart;
                    }

                    // Bytes past the literal, such as the closing parenthesis and the tagged line,
                    // are subtracted so progress counts message bytes only.
                    if (length - headerEnd - 1 > literalSize)
                    {
                        count -= length - headerEnd - 1 - literalSize;
                    }

                    if (count > 0)
                    {
                        transferred += count;
                        if (total < transferred)
                        {
                            total = transferred;
                        }

                        TransferProgress progress = new TransferProgress();
                        progress.DataTransfer = transferred;
                        progress.Total = total;
                        progress.Info = item;
                        handler(this, progress);
                    }
                }

                if (!reading)
                {
                    // The literal is logged only as its size. Whatever follows it, usually the
                    // closing parenthesis and the tagged completion line, is logged as text.
                    int trailing = length - headerEnd - 1 - literalSize;
                    string marker = string.Format("[Data Stream {0}]\r\n", new object[] { literalSize });
                    m_log.Append(marker);
                    await LogAsync(marker);
                    if (trailing > 0)
                    {
                        byte[] tail = new byte[trailing];
                        Buffer.BlockCopy(buffer, headerEnd + 1 + literalSize, tail, 0, trailing);
                        string tailText = Encoding.UTF8.GetString(tail, 0, tail.Length);
                        m_log.Append(tailText);
                        await LogAsync(tailText);
                    }

                    break;
                }

                chunk = await ReceiveAsync();
            }

            // The returned bytes are the literal alone. Anything after literalSize bytes past the
            // first line is cut off, and the count is clamped at 0.
            int dataLength = length - (headerEnd + 1);
            if (dataLength < 0)
            {
                dataLength = 0;
            }

            if (dataLength > literalSize)
            {
                dataLength = literalSize;
            }

            byte[] data = new byte[dataLength];
            Buffer.BlockCopy(buffer, headerEnd + 1, data, 0, data.Length);
            m_isReceiving = false;
            return data;
        }
    }
}
