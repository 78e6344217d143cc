/*
 * Downloads one message's raw bytes from the current server and wraps them into a MailMessage.
 * Exchange protocols are handed to other fetch methods, while POP3 and IMAP send a command and
 * append each received chunk to a growing buffer until the protocol's end marker appears. The
 * status line and trailing server text are logged, but the message body is logged only as a "[Data
 * Stream n]" placeholder, and progress handlers are raised as bytes arrive. For POP3 the closing
 * CRLF.CRLF is trimmed before the body goes to UnstuffDotLines. For IMAP the {n} literal size
 * bounds the returned bytes, and the useSsl flag set for the transfer is cleared again before any
 * return or rethrow.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient : ClientBase
    {
        /// <summary>
        /// Returns the message, or only its header when headeronly is true, without the protocol's
        /// status line or end marker; any exception is rethrown after the flag and buffer are
        /// reset.
        /// </summary>
        private async System.Threading.Tasks.Task<byte[]> FetchRawMailAsync(MailInfo mailinfo, bool headeronly)
        {
            // Exchange EWS and WebDAV never reach the socket loop below, so nothing after this
            // point applies to them.
            if (this.currentServer.Protocol == ProtocolType.ExchangeEWS)
            {
                return await this.FetchMailDataAsync(mailinfo, headeronly);
            }
            else if (this.currentServer.Protocol == ProtocolType.ExchangeWebDAV)
            {
                return await this.FetchMailBodyAsync(mailinfo, headeronly);
            }

            byte[] mailBuffer = null;

            try
            {

                int todo = 0;
                int total = mailinfo.Size;
                if (this.currentServer.Protocol == ProtocolType.POP3)
                {
                    if (headeronly) // Use TOP command if only header
                        this.lastCommand = String.Format("TOP {0} 0\r\n", mailinfo.Index);
                    else
                        this.lastCommand = String.Format("RETR {0}\r\n", mailinfo.Index);

                    // Avoid to allocate too much memory buffer if only header is needed.
                    int total_capacity = mailinfo.Size + 8192;
                    // Capacity is the declared size plus 8192 bytes of slack, but a header-only
                    // fetch is capped at 262144; e.g. Size 1,000,000 gives 1,008,192 for a full
                    // fetch and 262144 for a header fetch.
                    if (headeronly && mailinfo.Size > 262144)
                        total_capacity = 262144; // Max header size 256K
                    mailBuffer = new byte[total_capacity + 1];
                    int mailbuffer_used;

                    mailbuffer_used = 0;
                    // The command is passed to LoginAsync before the first response is read, and
                    // the flag stays set until every exit below.
                    await this.LoginAsync(this.lastCommand);
                    this.useSsl = true;

                    byte[] response = await this.ReadResponseAsync();

                    // A POP3 reply that does not start with '+' is logged, echoed and raised as a
                    // ServerException with the reply text.
                    if (response[0] != (byte)'+') // Expect "+OK"
                    {
                        string str_response = Encoding.UTF8.GetString(response, 0, response.Length);
                        this.conversationBuilder.Append(str_response);
                        await this.SendLineAsync(str_response);

                        this.useSsl = false;
                        throw new ServerException("0", Encoding.UTF8.GetString(response, 0, response.Length));
                    }

                    bool reading = true;
                    // pos is the index of the status line's final newline in mailBuffer, -1 until
                    // found; message data starts at pos + 1.
                    int pos = -1;

                    do
                    {
                        int response_header_len = 0;

                        // When the next chunk would reach capacity, 512K is added, or more if one
                        // chunk alone is larger: used 900,000, chunk 700,000, capacity 1,000,000
                        // gives 1,524,288, still too small, so capacity becomes 1,601,024.
                        if (mailbuffer_used + response.Length >= total_capacity) // more than specific byte
                        {
                            // increase buffer space
                            total_capacity += 512 * 1024; // Add extra 512k capacity

                            if (total_capacity <= mailbuffer_used + response.Length)
                            {
                                // It means that in one packet that is more than 512K.
                                total_capacity = mailbuffer_used + response.Length + 1024;
                            }
                            byte[] newBuffer = new byte[total_capacity + 1];
                            System.Buffer.BlockCopy(mailBuffer, 0, newBuffer, 0, mailBuffer.Length);
                            mailBuffer = newBuffer;
                        }

                        System.Buffer.BlockCopy(response, 0, mailBuffer, mailbuffer_used, response.Length);

                        mailbuffer_used += response.Length;

                        if (pos == -1)
                        {
                            // The status line is looked for in the whole buffer, so it is still
                            // found when it is split across chunks; once found it is logged and
                            // response_header_len marks that this chunk held it.
                            pos = this.FindNewLine(mailBuffer, mailbuffer_used, null);
                            if (pos != -1)
                            {
                                response_header_len = pos + 1;

                                byte[] response_header = new byte[pos + 1];
                                System.Buffer.BlockCopy(mailBuffer, 0, response_header, 0, pos + 1);

                                string str_response = Encoding.UTF8.GetString(response_header, 0, response_header.Length);
                                this.conversationBuilder.Append(str_response);

                                await this.SendLineAsync(str_response);
                            }
                        }

                        // Reading ends only once at least five bytes follow the status line and
                        // the buffer ends in CR LF . CR LF.
                        if (mailbuffer_used - pos - 1 >= 5 && pos != -1 /*header readed*/
                            && mailBuffer[mailbuffer_used - 1] == '\n' && mailBuffer[mailbuffer_used - 5] == '\r'
                            && mailBuffer[mailbuffer_used - 4] == '\n' && mailBuffer[mailbuffer_used - 3] == '.'
                            && mailBuffer[mailbuffer_used - 2] == '\r' && mailBuffer[mailbuffer_used - 1] == '\n')
                        {
                            reading = false; // Mail data end with .(CRLF)
                        }

                        {
                            // Progress handlers are read from the token table on every chunk and
                            // are raised only for full fetches once the status line is known.
                            var progress = EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.receivingDataStreamTokens).InvocationList;
                            if (!headeronly && pos != -1 && progress != null)
                            {
                                // For the chunk that held the status line only the bytes after it
                                // count, e.g. a 100-byte first chunk with a 20-byte status line
                                // reports 80; the final chunk drops the 5 end-marker bytes.
                                int recv = response.Length;

                                if (response_header_len != 0)
                                    recv = mailbuffer_used - response_header_len;

                                if (!reading)
                                    recv -= 5; // escape '\r\n.\r\n'

                                if (recv > 0)
                                {
                                    todo += recv;

                                    if (total < todo)
                                    {
                                        total = todo;
                                    }

                                    progress(this, new DataStreamEventArgs { DataTransfer = todo, Total = total, Info = mailinfo });
                                }
                            }
                        }

                        // The log gets the body length, not the body; continue jumps to the loop
                        // test, which exits because reading is false.
                        if (reading == false)
                        {
                            string streamInfo = String.Format("[Data Stream {0}]\r\n.\r\n", mailbuffer_used - pos - 1 - 5);
                            this.conversationBuilder.Append(streamInfo);
                            await this.SendLineAsync(streamInfo);
                            continue; // Loop end
                        }

                        // A part of mail had been readed. Let's continue to read it.

                        byte[] partResponse = null;

                        // Once the bytes after the status line reach the declared size without an
                        // end marker, short reads are polled; a nonempty pendingBytes or a
                        // returned chunk resumes normal reading, and 101 empty polls stop the loop
                        // with whatever is buffered.
                        if (mailbuffer_used - (pos + 1) >= mailinfo.Size) // More data than declared size 
                        {
                            int wait_count = 0;
                            while (true)
                            {
                                if (this.pendingBytes.Length != 0)
                                    break;

                                partResponse = await this.ReadBytesAsync(100); // Try to read back more 
                                if (partResponse != null)
                                    break;

                                wait_count++;

                                if (wait_count > 100) // time out
                                {
                                    reading = false;
                                    break;
                                }
                            }
                        }

                        if (!reading)
                            continue;

                        if (partResponse != null)
                            response = partResponse;
                        else
                            response = await this.ReadResponseAsync();
                    } while (reading);

                    // mailSize is the count of bytes after the status line, clamped so it is never
                    // negative.
                    int mailSize = mailbuffer_used - (pos + 1);

                    if (mailSize < 0)
                        mailSize = 0;

                    // Bytes are compared from the end backwards against CRLF.CRLF and trimmed one
                    // at a time; the first mismatch stops trimming, so at most five bytes are
                    // removed.
                    if (mailSize >= 5)
                    {
                        // we have read extra data that should be removed.
                        byte[] other_cmd = new byte[5] { 13, 10, 46, 13, 10 /* CRLF.CRLF */ };

                        for (int i = 0; i < 5; i++)
                        {
                            if (mailBuffer[mailbuffer_used - 1 - i] != other_cmd[5 - 1 - i])
                                break;

                            mailSize -= 1;
                        }
                    }

                    // Only the region after the status line, minus the trimmed tail, is handed to
                    // UnstuffDotLines, whose result is returned.
                    byte[] retMailData = this.UnstuffDotLines(mailBuffer, pos + 1, mailSize);

                    this.useSsl = false;
                    return retMailData;
                }

                // IMAP commands are tagged "A" plus a four-digit counter, e.g. 7 gives "A0007";
                // the same tag identifies the tagged completion line.
                string commandHeader = String.Format("A{0}", this.NextCommandTag().ToString("d4"));

                // The default folder is selected once; isClosing is set after a successful SELECT
                // so later fetches skip it, and when isCancelled is true backslashes in the folder
                // name are doubled.
                if (!this.autoLogin && !this.isClosing)
                {
                    String readcmd = this.defaultFolder;

                    if (this.isCancelled == true)
                    {
                        this.lastCommand = String.Format("{0} SELECT \"{1}\"\r\n",
                            commandHeader, readcmd.Replace("\\", "\\\\"));
                    }
                    else
                    {
                        this.lastCommand = String.Format("{0} SELECT \"{1}\"\r\n", commandHeader, readcmd);
                    }

                    await this.LoginAsync(this.lastCommand);

                    ImapResponse msg_r = await this.ExecuteCommandAsync(commandHeader);

                    // Only the first two characters of the response name are compared with "OK",
                    // ignoring case.
                    if (String.Compare(msg_r.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        throw new ServerException("0", msg_r.Value);
                    }

                    this.isClosing = true;
                }

                // A full fetch of a message whose Size is 0 first requests its FLAGS and stores
                // them in imap4Flags.
                if (headeronly == false && mailinfo.Size == 0)
                {
                    // Read mail flags info
                    commandHeader = String.Format("A{0}", this.NextCommandTag().ToString("d4"));

                    this.lastCommand = String.Format("{0} UID FETCH {1} (FLAGS)\r\n",
                            commandHeader, mailinfo.UIDL);

                    await this.LoginAsync(this.lastCommand);

                    ImapResponse msg_r = await this.ExecuteCommandAsync(commandHeader);

                    if (String.Compare(msg_r.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        throw new ServerException("0", msg_r.Value);
                    }

                    // Strings are read from the response until the tagged line; lines without
                    // "FETCH " are skipped, and the first FETCH line carrying "FLAGS " is parsed
                    // and ends the loop.
                    BufferCursor line_pos = (BufferCursor)msg_r.Value;
                    string temp_pos = "";
                    while (true)
                    {
                        if (!this.TryReadQuotedString(line_pos, ref temp_pos)) break;

                        if (String.Compare(temp_pos, 0, commandHeader, 0, commandHeader.Length, StringComparison.OrdinalIgnoreCase) == 0)
                            break;

                        // The search runs on an upper-cased copy, but the flags are cut from
                        // temp_pos, so their case is kept.
                        BufferCursor temp_p = (BufferCursor)temp_pos.ToUpper();

                        temp_p = BufferCursor.FindString(temp_p, "FETCH ");
                        if (temp_p == null)
                        {
                            // line end with '}'
                            line_pos += temp_pos.Length;
                            continue;
                        }

                        temp_p += "FETCH ".Length;

                        while (temp_p.Current == ' ' || temp_p.Current == '\t' || temp_p.Current == '(')
                        {
                            // skip ' ', '\t' or '('
                            temp_p++;
                        }

                        BufferCursor flags_p = BufferCursor.FindString(temp_p, "FLAGS ");

                        if (flags_p == null)
                            break;

                        flags_p += "FLAGS ".Length;

                        BufferCursor flags_end = flags_p.IndexOfChar(')');

                        if (flags_end == null)
                            break;

                        // Text runs from after "FLAGS " to the first ')', then is stripped of
                        // parentheses and rewrapped: "* 3 FETCH (FLAGS (\Seen))" stores "(\Seen)".
                        string strFlags = temp_pos.Substring(flags_p.Position, flags_end - flags_p).Trim("()".ToCharArray());

                        mailinfo.imap4Flags = String.Format("({0})", strFlags);

                        break;
                    }
                }

                commandHeader = String.Format("A{0}", this.NextCommandTag().ToString("d4"));

                // BODY.PEEK is used so that, per IMAP, fetching does not set the \Seen flag.
                if (headeronly == true)
                {
                    this.lastCommand = String.Format("{0} UID FETCH {1} (BODY.PEEK[HEADER])\r\n",
                            commandHeader, mailinfo.UIDL);
                }
                else
                {
                    this.lastCommand = String.Format("{0} UID FETCH {1} (BODY.PEEK[])\r\n",
                            commandHeader, mailinfo.UIDL);
                }

                // Sized the same way as the POP3 buffer, with the 256K cap for header-only
                // fetches.
                int dim = mailinfo.Size + 8192;
                if (headeronly == true && mailinfo.Size > 262144)
                    dim = 262144; // Max header size 256K

                mailBuffer = new byte[dim + 1];
                int ml = 0;

                await this.LoginAsync(this.lastCommand);

                this.useSsl = true;

                // The first chunk must start with '*' (the untagged FETCH reply); otherwise the
                // reply is logged and raised with a "NO ... invalid" prefix.
                byte[] t_response = await this.ReadResponseAsync();

                // Response :
                // * <size> FETCH (UID 110 RFC822.HEADER....)....<CRLF>A### OK ...<CRLF> response.
                if (t_response[0] != '*')
                {
                    string str_response = Encoding.UTF8.GetString(t_response, 0, t_response.Length);
                    this.conversationBuilder.Append(str_response);

                    await this.SendLineAsync(str_response);

                    this.useSsl = false;
                    string errorText = "NO The specified message uid is invalid; ";
                    errorText += Encoding.UTF8.GetString(t_response, 0, t_response.Length);
                    throw new ServerException("0", errorText);
                }

                // literal_size defaults to the declared size and is replaced by the {n} count from
                // the first line when that parses; a parse failure keeps the default.
                int literal_size = mailinfo.Size;

                bool fetching = true;

                int start_pos = -1;

                int header_len = 0;

                do
                {
                    // Growth follows the POP3 rule but copies only the ml bytes in use.
                    if (ml + t_response.Length >= dim) // more than specific byte
                    {
                        // increase buffer space
                        dim += 512 * 1024; // Add extra 512k capacity

                        if (dim <= ml + t_response.Length)
                        {
                            // It means that within one packet that is more than 512K.
                            dim = ml + t_response.Length + 1024;
                        }

                        byte[] newBuffer = new byte[dim + 1];
                        System.Buffer.BlockCopy(mailBuffer, 0, newBuffer, 0, ml);
                        mailBuffer = newBuffer;
                    }

                    // Reset on every chunk, so only the chunk in which the first line is found
                    // excludes that line from progress.
                    header_len = 0;

                    System.Buffer.BlockCopy(t_response, 0, mailBuffer, ml, t_response.Length);

                    ml += t_response.Length;

                    if (start_pos == -1)
                    {
                        // The first line, e.g. "* 5 FETCH (UID 110 BODY[] {2048}", yields 2048
                        // from between the braces, and the literal starts at start_pos + 1.
                        start_pos = this.FindNewLine(mailBuffer, ml, null); // get literal string size

                        if (start_pos != -1)
                        {
                            byte[] temp_start = new byte[start_pos + 1];
                            System.Buffer.BlockCopy(mailBuffer, 0, temp_start, 0, temp_start.Length);

                            BufferCursor temp_size = (BufferCursor)temp_start;
                            BufferCursor pos_s2 = temp_size.IndexOfChar('{');

                            if (pos_s2 != null)
                            {
                                pos_s2++;
                                temp_size = pos_s2.Clone();

                                pos_s2 = temp_size.IndexOfChar('}');
                                if (pos_s2 != null)
                                {
                                    string strLiteralSize = temp_size.ReadText(pos_s2 - temp_size).Trim();

                                    try
                                    {
                                        literal_size = Int32.Parse(strLiteralSize);
                                    }
                                    catch (Exception)
                                    { }
                                }
                            }

                            header_len = start_pos + 1;
                        }
                    }

                    // Whenever the buffer ends in '\n', the last line is checked; a line that
                    // starts with this command's tag, such as "A0008 OK FETCH completed", ends the
                    // fetch.
                    if (ml - start_pos - 1 >= 1 && start_pos != -1 && mailBuffer[ml - 1] == '\n')
                    {
                        int line_start = this.FindNewLineBackward(mailBuffer, ml - 1, null, null);
                        if (line_start != -1)
                        {
                            byte[] last_line = new byte[ml - line_start - 1];
                            System.Buffer.BlockCopy(mailBuffer, line_start + 1, last_line, 0, last_line.Length);

                            if (String.Compare(Encoding.UTF8.GetString(last_line, 0, last_line.Length), 0,
                                commandHeader, 0, commandHeader.Length, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                fetching = false; // Mail data end with A### OK (Success...<CRLF>)
                            }
                        }
                    }

                    {
                        var progress = EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.receivingDataStreamTokens).InvocationList;
                        if (progress != null && !headeronly && start_pos != -1)
                        {
                            int recv = t_response.Length;

                            if (header_len != 0)
                                recv = ml - header_len;

                            // Bytes past the literal are subtracted: with literal 2048 and 2100
                            // bytes after the first line, 52 bytes of closing text are not
                            // reported.
                            if (ml - start_pos - 1 > literal_size)
                            {
                                recv -= (ml - start_pos - 1 - literal_size);
                            }

                            if (recv > 0)
                            {
                                todo += recv;

                                if (total < todo)
                                {
                                    total = todo;
                                }

                                progress(this, new DataStreamEventArgs { DataTransfer = todo, Total = total, Info = mailinfo });
                            }
                        }
                    }

                    if (fetching == false)
                    {
                        // whole mail text received, log the mail tail.
                        int extra_len = ml - start_pos - 1 - literal_size;

                        string streamInfo = String.Format("[Data Stream {0}]\r\n", literal_size);
                        this.conversationBuilder.Append(streamInfo);
                        await this.SendLineAsync(streamInfo);

                        if (extra_len > 0)
                        {
                            byte[] extra_data = new byte[extra_len];
                            System.Buffer.BlockCopy(mailBuffer, start_pos + 1 + literal_size, extra_data, 0, extra_len);
                            string extra_str = Encoding.UTF8.GetString(extra_data, 0, extra_data.Length);
                            this.conversationBuilder.Append(extra_str);
                            await this.SendLineAsync(extra_str);
                        }
                    }

                    if (fetching == true)
                    {
                        // Let's continue to receiving mail data.
                        t_response = await this.ReadResponseAsync();
                    }
                } while (fetching);

                // The returned length is clamped between 0 and literal_size, so trailing server
                // text is never returned even if more was buffered.
                int send_pos = ml - (start_pos + 1);
                if (send_pos < 0)
                    send_pos = 0;

                if (send_pos > literal_size)
                    send_pos = literal_size;

                byte[] retData = new byte[send_pos];
                System.Buffer.BlockCopy(mailBuffer, start_pos + 1, retData, 0, retData.Length);

                mailBuffer = null;

                this.useSsl = false;
                return retData;
            }
            catch (Exception ep)
            {
                // The flag is cleared and the buffer dropped before rethrowing, matching the
                // cleanup on the normal return paths.
                this.useSsl = false;
                mailBuffer = null;
                throw ep;
            }

        }

        /// <summary>
        /// Fetches the whole message and overwrites Size with the actual byte count; a nonzero
        /// count also means later full IMAP fetches with this info skip the FLAGS request.
        /// </summary>
        private async System.Threading.Tasks.Task<MailMessage> FetchMailAsync(MailInfo mailinfo)
        {
            MailMessage mail = new MailMessage(this.serverAddress);
            byte[] data = await this.FetchRawMailAsync(mailinfo, false);
            mailinfo.Size = data.Length;
            mail.Load(data);

            return mail;
        }
    }
}
