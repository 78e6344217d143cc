/*
 * Downloads the raw bytes of one message over whichever protocol the connection settings name, and
 * FetchMailAsync turns those bytes into a loaded MailMessage. Exchange EWS and WebDAV are handed
 * to other methods. POP3 sends TOP or RETR and reads until the CRLF.CRLF terminator. Every other
 * protocol selects the default folder once, sends an IMAP UID FETCH and reads until the tagged
 * completion line. Both streaming paths grow one byte buffer as chunks arrive, log the status line
 * and a "[Data Stream n]" placeholder instead of the body to conversationBuilder, and raise the
 * receiving-data-stream event with running byte counts; isSecure is set after the fetch command is
 * sent and cleared on every exit, including thrown exceptions.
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
        /// Returns message bytes with protocol framing removed: headerOnly asks for the header only
        /// (POP3 "TOP n 0", IMAP BODY.PEEK[HEADER]), otherwise for the whole message. mail.Index
        /// addresses the POP3 message and mail.UIDL the IMAP one, while mail.Size sizes the first
        /// buffer and, for POP3, decides when polling for late data starts. Failures surface as
        /// MailException with code "0", or as whatever the reads throw.
        /// </summary>
        private async Task<byte[]> GetRawMessageAsync(MailInfo mail, bool headerOnly)
        {
            // EWS and WebDAV return straight from their helpers, outside the try block, so this
            // method does not touch isSecure for them.
            if (this.connectionSettings.Protocol == ServerProtocol2.ExchangeEWS)
            {
                return await this.GetMimeBytesAsync(mail, headerOnly);
            }
            if (this.connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                return await this.GetItemBytesAsync(mail, headerOnly);
            }

            try
            {
                // dataTransfer counts body bytes reported to progress handlers; total starts at
                // the reported size and is raised whenever dataTransfer passes it, so Total is
                // never below DataTransfer.
                int dataTransfer = 0;
                int total = mail.Size;
                if (this.connectionSettings.Protocol == ServerProtocol2.Pop3)
                {
                    this.lastCommand = headerOnly ? string.Format("TOP {0} 0\r\n", mail.Index) : string.Format("RETR {0}\r\n", mail.Index);
                    // Example: a reported size of 1000 gives 9192 bytes and a 10 MB message gives
                    // 4202496; a header-only read of a message over 256 KiB starts at 262144
                    // instead. The array has one spare byte beyond bufsize.
                    int bufsize = GetInitialBufferSize(mail.Size);
                    if (headerOnly && mail.Size > 262144)
                    {
                        bufsize = 262144;
                    }
                    byte[] data = new byte[bufsize + 1];
                    int totalread = 0;
                    await this.SendTextAsync(this.lastCommand);
                    // isSecure stays set until a return or a throw below clears it.
                    this.isSecure = true;
                    byte[] bytesRead = await this.ReadResponseAsync();
                    // A POP3 reply starting with '+' is success; anything else is logged, passed
                    // to SetCurrentFolderAsync and thrown as the exception message.
                    if (bytesRead[0] != '+')
                    {
                        string text = Encoding.UTF8.GetString(bytesRead, 0, bytesRead.Length);
                        this.conversationBuilder.Append(text);
                        await this.SetCurrentFolderAsync(text);
                        this.isSecure = false;
                        throw new MailException("0", Encoding.UTF8.GetString(bytesRead, 0, bytesRead.Length));
                    }
                    // eof holds the index of the first line feed, the end of the status line;
                    // until it is found the body start is unknown and no progress is reported.
                    bool loop = true;
                    int eof = -1;
                    while (loop)
                    {
                        int skiplen = 0;
                        // Grows by 512 KiB, or to exactly what is needed plus 1024 when one chunk
                        // is larger. Example: bufsize 9192, totalread 9000 and a 600000-byte chunk
                        // give 533480, still too small, so bufsize becomes 610024.
                        if (totalread + bytesRead.Length >= bufsize)
                        {
                            bufsize += 512 * 1024;
                            if (bufsize <= totalread + bytesRead.Length)
                            {
                                bufsize = totalread + bytesRead.Length + 1024;
                            }
                            byte[] bytesCache = new byte[bufsize + 1];
                            Buffer.BlockCopy(data, 0, bytesCache, 0, data.Length);
                            data = bytesCache;
                        }
                        Buffer.BlockCopy(bytesRead, 0, data, totalread, bytesRead.Length);
                        totalread += bytesRead.Length;
                        // The status line may arrive split across chunks, so the search repeats on
                        // the accumulated data until a line feed appears; skiplen is set only in
                        // the pass that finds it.
                        if (eof == -1)
                        {
                            eof = this.FindFirstLineFeed(data, totalread, null);
                            if (eof != -1)
                            {
                                skiplen = eof + 1;
                                byte[] receivedLine = new byte[eof + 1];
                                Buffer.BlockCopy(data, 0, receivedLine, 0, eof + 1);
                                string line = Encoding.UTF8.GetString(receivedLine, 0, receivedLine.Length);
                                this.conversationBuilder.Append(line);
                                await this.SetCurrentFolderAsync(line);
                            }
                        }
                        // Ends the loop once at least five bytes follow the status line and the
                        // data ends in CR LF '.' CR LF, the POP3 multi-line terminator.
                        if (totalread - eof - 1 >= 5 && eof != -1 && data[totalread - 1] == 10 && data[totalread - 5] == 13 && data[totalread - 4] == 10 && data[totalread - 3] == 46 && data[totalread - 2] == 13 && data[totalread - 1] == 10)
                        {
                            loop = false;
                        }
                        // The event fires only for full-message reads and only after the status
                        // line is known.
                        EventHandler<DataStreamEventArgs> handler = EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.receivingDataStreamTokens).InvocationList;
                        if (!headerOnly && eof != -1 && EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.receivingDataStreamTokens).InvocationList != null)
                        {
                            // Normally the progress step is the chunk length; in the pass that
                            // found the status line it is every byte after that line, and the
                            // final pass drops the five terminator bytes. Example: a first chunk
                            // holding a 20-byte status line and 500 body bytes reports 520 - 20 =
                            // 500.
                            int len = bytesRead.Length;
                            if (skiplen != 0)
                            {
                                len = totalread - skiplen;
                            }
                            if (!loop)
                            {
                                len -= 5;
                            }
                            if (len > 0)
                            {
                                dataTransfer += len;
                                if (total < dataTransfer)
                                {
                                    total = dataTransfer;
                                }
                                handler(this, new DataStreamEventArgs
                                {
                                    DataTransfer = dataTransfer,
                                    Total = total,
                                    Info = mail
                                });
                            }
                        }
                        if (!loop)
                        {
                            // The log records only the body length, without the terminator, not
                            // the body itself.
                            this.conversationBuilder.Append(string.Format("[Data Stream {0}]\r\n.\r\n", totalread - eof - 1 - 5));
                            await this.SetCurrentFolderAsync(string.Format("[Data Stream {0}]\r\n.\r\n", totalread - eof - 1 - 5));
                            break;
                        }
                        byte[] pending = null;
                        // Once at least mail.Size bytes follow the status line without a
                        // terminator, and while the buffer field is empty, ReadBytesAsync(100) is
                        // polled instead of a blocking read. A non-null result becomes the next
                        // chunk; after 101 null polls the loop stops without a terminator and what
                        // was read is returned. If the buffer field is not empty,
                        // ReadResponseAsync is used as usual.
                        if (totalread - (eof + 1) >= mail.Size)
                        {
                            int retries = 0;
                            while (this.buffer.Length == 0)
                            {
                                pending = await this.ReadBytesAsync(100);
                                if (pending != null)
                                {
                                    break;
                                }
                                retries++;
                                if (retries > 100)
                                {
                                    loop = false;
                                    break;
                                }
                            }
                        }
                        if (!loop)
                        {
                            break;
                        }
                        if (pending != null)
                        {
                            bytesRead = pending;
                        }
                        else
                        {
                            bytesRead = await this.ReadResponseAsync();
                        }
                    }
                    // Body length is everything after the status line, clamped to zero; if no line
                    // feed was ever found, eof is -1 and the body starts at offset 0.
                    int validLen = totalread - (eof + 1);
                    if (validLen < 0)
                    {
                        validLen = 0;
                    }
                    // Strips the longest trailing run matching the end of CR LF '.' CR LF,
                    // stopping at the first mismatch: a normal finish removes all five bytes,
                    // while data ending "x\r\n" loses only two.
                    if (validLen >= 5)
                    {
                        byte[] footer = new byte[] { 13, 10, 46, 13, 10 };
                        for (int i = 0; i < 5; i++)
                        {
                            if (data[totalread - i - 1] != footer[4 - i])
                            {
                                break;
                            }
                            validLen--;
                        }
                    }
                    // The body range between status line and terminator goes through
                    // RemoveDotStuffing, and its result is what callers receive.
                    byte[] result = this.RemoveDotStuffing(data, eof + 1, validLen);
                    this.isSecure = false;
                    return result;
                }
                else
                {
                    // Tags are "A" plus a four-digit counter, so 7 becomes "A0007"; each command
                    // below takes a fresh tag.
                    string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
                    CommandResponse response = null;
                    // SELECT runs only while isFetching is false and the client is not disposed;
                    // isFetching is set after the first OK, so later fetches skip it.
                    if (!this.isDisposed && !this.isFetching)
                    {
                        string folder = this.defaultFolder;
                        // When isFolderSelected is set, backslashes in the folder name are doubled
                        // (a\b is sent as a\\b); otherwise the name goes out unchanged.
                        if (this.isFolderSelected)
                        {
                            this.lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, folder.Replace("\\", "\\\\"));
                        }
                        else
                        {
                            this.lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, folder);
                        }
                        await this.SendTextAsync(this.lastCommand);
                        response = await this.ConnectAsync3(tag);
                        // Success means the response's UserName begins with OK, compared
                        // case-insensitively; otherwise its Password member becomes the exception
                        // message.
                        if (string.Compare(response.UserName, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            throw new MailException("0", response.Password);
                        }
                        this.isFetching = true;
                    }
                    // For a full read of a message whose size is zero, FLAGS are fetched first to
                    // fill mail.Imap4Flags.
                    if (!headerOnly && mail.Size == 0)
                    {
                        tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
                        this.lastCommand = string.Format("{0} UID FETCH {1} (FLAGS)\r\n", tag, mail.UIDL);
                        await this.SendTextAsync(this.lastCommand);
                        response = await this.ConnectAsync3(tag);
                        if (string.Compare(response.UserName, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            throw new MailException("0", response.Password);
                        }
                        ByteCursor cursor = (ByteCursor)response.Password;
                        string line = "";
                        // Scans response lines until the tagged line; lines without FETCH are
                        // skipped, and the first FETCH line ends the scan whether or not FLAGS are
                        // found in it, leaving Imap4Flags unchanged when they are not.
                        while (this.TryReadToken(cursor, ref line))
                        {
                            if (string.Compare(line, 0, tag, 0, tag.Length, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                break;
                            }
                            // Searching an upper-cased copy matches FETCH and FLAGS in any case;
                            // the positions found are then applied to the original line, keeping
                            // flag names as sent.
                            ByteCursor fetch = (ByteCursor)line.ToUpper();
                            fetch = ByteCursor.FindSequence(fetch, "FETCH ");
                            if (fetch == null)
                            {
                                cursor += line.Length;
                                continue;
                            }
                            fetch += "FETCH ".Length;
                            while (fetch.Current == ' ' || fetch.Current == '\t' || fetch.Current == '(')
                            {
                                fetch++;
                            }
                            ByteCursor flags = ByteCursor.FindSequence(fetch, "FLAGS ");
                            if (flags == null)
                            {
                                break;
                            }
                            flags += "FLAGS ".Length;
                            ByteCursor end = flags.IndexOfChar(')');
                            if (end == null)
                            {
                                break;
                            }
                            // Example: "* 3 FETCH (FLAGS (\Seen \Flagged) UID 42)" yields "(\Seen
                            // \Flagged" up to the first ')', trimmed to "\Seen \Flagged" and
                            // stored as "(\Seen \Flagged)".
                            string value = line.Substring(flags.Position, end - flags).Trim("()".ToCharArray());
                            mail.Imap4Flags = string.Format("({0})", value);
                            break;
                        }
                    }
                    tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
                    if (headerOnly)
                    {
                        // BODY.PEEK reads the message without the server setting the \Seen flag as
                        // a side effect.
                        this.lastCommand = string.Format("{0} UID FETCH {1} (BODY.PEEK[HEADER])\r\n", tag, mail.UIDL);
                    }
                    else
                    {
                        this.lastCommand = string.Format("{0} UID FETCH {1} (BODY.PEEK[])\r\n", tag, mail.UIDL);
                    }
                    // Same buffer sizing as the POP3 path, including the 256 KiB start for large
                    // header-only reads.
                    int bufsize = GetInitialBufferSize(mail.Size);
                    if (headerOnly && mail.Size > 262144)
                    {
                        bufsize = 262144;
                    }
                    byte[] data = new byte[bufsize + 1];
                    int totalread = 0;
                    await this.SendTextAsync(this.lastCommand);
                    this.isSecure = true;
                    byte[] bytesRead = await this.ReadResponseAsync();
                    // An untagged '*' line is expected first; anything else is logged and thrown
                    // with an invalid-UID prefix.
                    if (bytesRead[0] != '*')
                    {
                        string text = Encoding.UTF8.GetString(bytesRead, 0, bytesRead.Length);
                        this.conversationBuilder.Append(text);
                        await this.SetCurrentFolderAsync(text);
                        this.isSecure = false;
                        string error = "NO The specified message uid is invalid; ";
                        error += Encoding.UTF8.GetString(bytesRead, 0, bytesRead.Length);
                        throw new MailException("0", error);
                    }
                    // literalSize starts as the reported size, with negatives as 0, and is
                    // replaced by the {n} literal length from the first line when that parses as a
                    // non-negative integer; a parse failure keeps the reported size. Example: "* 1
                    // FETCH (UID 42 BODY[] {1834}" gives 1834.
                    int literalSize = Math.Max(mail.Size, 0);
                    bool loop = true;
                    int eof = -1;
                    while (loop)
                    {
                        if (totalread + bytesRead.Length >= bufsize)
                        {
                            bufsize += 512 * 1024;
                            if (bufsize <= totalread + bytesRead.Length)
                            {
                                bufsize = totalread + bytesRead.Length + 1024;
                            }
                            byte[] bytesCache = new byte[bufsize + 1];
                            // Only the filled part of the old buffer is copied.
                            Buffer.BlockCopy(data, 0, bytesCache, 0, totalread);
                            data = bytesCache;
                        }
                        int skiplen = 0;
                        Buffer.BlockCopy(bytesRead, 0, data, totalread, bytesRead.Length);
                        totalread += bytesRead.Length;
                        if (eof == -1)
                        {
                            eof = this.FindFirstLineFeed(data, totalread, null);
                            if (eof != -1)
                            {
                                byte[] firstLine = new byte[eof + 1];
                                Buffer.BlockCopy(data, 0, firstLine, 0, firstLine.Length);
                                ByteCursor lineCursor = (ByteCursor)firstLine;
                                ByteCursor brace = lineCursor.IndexOfChar('{');
                                if (brace != null)
                                {
                                    brace++;
                                    lineCursor = brace.Clone();
                                    brace = lineCursor.IndexOfChar('}');
                                    if (brace != null)
                                    {
                                        string sizeText = lineCursor.ReadString(brace - lineCursor).Trim();
                                        try
                                        {
                                            int parsedSize = int.Parse(sizeText);
                                            if (parsedSize >= 0)
                                            {
                                                literalSize = parsedSize;
                                            }
                                        }
                                        catch (Exception)
                                        {
                                        }
                                    }
                                }
                                skiplen = eof + 1;
                            }
                        }
                        // Only when the data after the first line ends in a line feed is the last
                        // complete line compared with this command's tag; a line such as "A0009 OK
                        // FETCH completed" for tag A0009 ends the loop.
                        if (totalread - eof - 1 >= 1 && eof != -1 && data[totalread - 1] == 10)
                        {
                            int lastLine = this.FindLastLineFeed(data, totalread - 1, null, null);
                            if (lastLine != -1)
                            {
                                byte[] tail = new byte[totalread - lastLine - 1];
                                Buffer.BlockCopy(data, lastLine + 1, tail, 0, tail.Length);
                                if (string.Compare(Encoding.UTF8.GetString(tail, 0, tail.Length), 0, tag, 0, tag.Length, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    loop = false;
                                }
                            }
                        }
                        EventHandler<DataStreamEventArgs> handler = EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.receivingDataStreamTokens).InvocationList;
                        // Progress works as in POP3 but excludes bytes beyond the literal, such as
                        // the closing parenthesis and the tagged line. Example: literalSize 1000
                        // with 1040 bytes after the first line subtracts 40.
                        if (EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.receivingDataStreamTokens).InvocationList != null && !headerOnly && eof != -1)
                        {
                            int len = bytesRead.Length;
                            if (skiplen != 0)
                            {
                                len = totalread - skiplen;
                            }
                            if (totalread - eof - 1 > literalSize)
                            {
                                len -= totalread - eof - 1 - literalSize;
                            }
                            if (len > 0)
                            {
                                dataTransfer += len;
                                if (total < dataTransfer)
                                {
                                    total = dataTransfer;
                                }
                                handler(this, new DataStreamEventArgs
                                {
                                    DataTransfer = dataTransfer,
                                    Total = total,
                                    Info = mail
                                });
                            }
                        }
                        // The log gets a placeholder with the literal length; any text after the
                        // literal, such as ")" and the tagged OK line, is then logged and passed
                        // to SetCurrentFolderAsync.
                        if (!loop)
                        {
                            int remaining = totalread - eof - 1 - literalSize;
                            this.conversationBuilder.Append(string.Format("[Data Stream {0}]\r\n", literalSize));
                            await this.SetCurrentFolderAsync(string.Format("[Data Stream {0}]\r\n", literalSize));
                            if (remaining > 0)
                            {
                                byte[] trailer = new byte[remaining];
                                Buffer.BlockCopy(data, eof + 1 + literalSize, trailer, 0, remaining);
                                string text = Encoding.UTF8.GetString(trailer, 0, trailer.Length);
                                this.conversationBuilder.Append(text);
                                await this.SetCurrentFolderAsync(text);
                            }
                            break;
                        }
                        bytesRead = await this.ReadResponseAsync();
                    }
                    // The result is clamped to between zero and literalSize bytes after the first
                    // line, so bytes past the literal are left out.
                    int size = totalread - (eof + 1);
                    if (size < 0)
                    {
                        size = 0;
                    }
                    if (size > literalSize)
                    {
                        size = literalSize;
                    }
                    byte[] message = new byte[size];
                    Buffer.BlockCopy(data, eof + 1, message, 0, message.Length);
                    this.isSecure = false;
                    return message;
                }
            }
            catch (Exception)
            {
                // Any failure, including the MailExceptions thrown above, clears isSecure before
                // being rethrown with its original stack.
                this.isSecure = false;
                throw;
            }
        }

        /// <summary>
        /// Downloads the full message, overwrites info.Size with the byte count actually returned,
        /// and loads the bytes into a MailMessage built with licenseKey.
        /// </summary>
        private async Task<MailMessage> FetchMailAsync(MailInfo info)
        {
            MailMessage mail = new MailMessage(this.licenseKey);
            byte[] data = await this.GetRawMessageAsync(info, false);
            info.Size = data.Length;
            mail.Load(data);
            return mail;
        }

        /// <summary>
        /// Caps preallocation at 4 MiB plus 8 KiB of headroom, so larger messages rely on the
        /// growth step in the read loops; negative sizes count as zero, giving 8192.
        /// </summary>
        private static int GetInitialBufferSize(int reportedSize)
        {
            const int maxPreallocatedSize = 4 * 1024 * 1024;
            if (reportedSize < 0)
            {
                reportedSize = 0;
            }
            return Math.Min(reportedSize, maxPreallocatedSize) + 8192;
        }
    }
}
