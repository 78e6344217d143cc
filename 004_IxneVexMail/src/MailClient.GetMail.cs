/*
 * Fetches one message's raw bytes from the mail server, choosing the route by protocol. Exchange
 * EWS and WebDAV go to other helpers. POP3 sends TOP or RETR and reads until the CRLF.CRLF
 * terminator. IMAP selects the default folder once, may fetch flags, then issues UID FETCH and
 * reads until the tagged completion line. Both socket paths collect chunks in a growable buffer,
 * log the first reply line and a data-size summary to conversationBuffer and AuthenticateAsync,
 * and raise TransferProgress events on full reads. GetMailCoreAsync parses the bytes into a
 * MailMessage, and GetMailAsync wraps that as a WinRT async operation.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;

namespace IxneVexMail
{
    internal sealed partial class MailClient : MailClientBase
    {
        /// <summary>
        /// Returns the message without protocol framing. For POP3 the status line and trailing
        /// terminator are cut off and dot-stuffing is undone by UnstuffDotLines. For IMAP it
        /// returns the bytes after the first reply line, capped at the literal size the server
        /// announced. headerOnly asks the server for the header only.
        /// </summary>
        internal async Task<byte[]> GetRawMailCoreAsync(MailInfo info, bool headerOnly)
        {
            if (this.mailServer.Protocol == Protocol.ExchangeEWS)
            {
                return await GetMailStreamCoreAsync(info, headerOnly);
            }
            else if (this.mailServer.Protocol == Protocol.ExchangeWebDAV)
            {
                // Retrieve message content
                return await GetRawMailBytesCoreAsync(info, headerOnly);
            }

            // Declared outside the try so the catch block can drop the buffer reference before
            // rethrowing.
            byte[] byRecv = null;

            try
            {
                int nLineCount;
                int nBufferSize;
                int nTotalSize;
                int nDTSize;
                string sBuff;
                byte[] byOneChar = null;

                // nDTSize counts bytes already reported as progress. nTotalSize starts at the
                // expected size but is raised later if more data arrives, so a reported total
                // never falls below the transferred count.
                nDTSize = 0;
                nTotalSize = info.Size;

                if (this.mailServer.Protocol == Protocol.Pop3)
                {
                    if (headerOnly)
                        this.previousCommand = string.Format("TOP {0} 0\r\n", info.Index);
                    else
                        this.previousCommand = string.Format("RETR {0}\r\n", info.Index);

                    // Expected size plus 8192 bytes of slack for the status line and framing. A
                    // header-only read of a large message caps the start size, since the buffer
                    // grows on demand anyway. Example: Size 1,000,000 gives 1,008,192 for a full
                    // read and 262144 for headerOnly.
                    nBufferSize = (info.Size + 8192);
                    // we need only header info
                    if (headerOnly && info.Size > 262144)
                        nBufferSize = 262144;

                    byRecv = new byte[nBufferSize + 1];
                    nLineCount = 0;

                    // ConnectAsync3 is given the command text; the reply is then read one chunk at
                    // a time with ReadResponseAsync.
                    await this.ConnectAsync3(this.previousCommand);

                    // isLoggedIn stays true for the whole transfer and is reset on the success
                    // return, on the error throw and in the catch block.
                    this.isLoggedIn = true;
                    byOneChar = await this.ReadResponseAsync();

                    // 0x2b is '+', the first byte of a POP3 "+OK" reply. Any other reply is logged
                    // and thrown as a MailException carrying the reply text.
                    if (byOneChar[0] != 0x2b)
                    {
                        sBuff = System.Text.Encoding.UTF8.GetString(byOneChar, 0, byOneChar.Length);
                        this.conversationBuffer.Append(sBuff);
                        await this.AuthenticateAsync(sBuff);

                        this.isLoggedIn = false;
                        throw new MailException("0", System.Text.Encoding.UTF8.GetString(byOneChar, 0, byOneChar.Length));
                    }
                    else
                    {
                        // cr is the index of the first LF, which ends the status line; the message
                        // body starts at cr + 1. It stays -1 until that LF has arrived.
                        int cr = -1;
                        bool endParse = false;

                        while (!endParse)
                        {
                            int nBodyStartPos;
                            int nDataSize;

                            nBodyStartPos = 0;
                            nDataSize = 0;

                            // Growth step: add 512KB, or, if the new chunk still would not fit,
                            // size to exactly what is needed plus 1024. Example: buffer 10000,
                            // filled 9000, chunk 600000 gives 534288, which is too small, so the
                            // size becomes 610024.
                            if (nLineCount + byOneChar.Length >= nBufferSize)
                            {
                                nBufferSize = nBufferSize + 0x80000; //512KB
                                if (nBufferSize <= nLineCount + byOneChar.Length)
                                {
                                    nBufferSize = nLineCount + byOneChar.Length + 1024;
                                }

                                byte[] myRecv = new byte[nBufferSize + 1];

                                // The whole old array is copied; it always fits because the new
                                // array is larger.
                                Buffer.BlockCopy(byRecv, 0, myRecv, 0, byRecv.Length);
                                byRecv = myRecv;
                            }

                            Buffer.BlockCopy(byOneChar, 0, byRecv, nLineCount, byOneChar.Length);
                            nLineCount += byOneChar.Length;

                            if (cr == -1)
                            {
                                // Searched again on each chunk until found, so a status line split
                                // across two chunks is still located.
                                cr = this.FindFirstLineFeed(byRecv, nLineCount, null);

                                if (cr != -1)
                                {
                                    // Nonzero only on the chunk where the status line ends, so
                                    // progress for that chunk counts only the bytes after it.
                                    nBodyStartPos = cr + 1;

                                    byte[] byLine = new byte[cr + 1];
                                    Buffer.BlockCopy(byRecv, 0, byLine, 0, cr + 1);

                                    sBuff = System.Text.Encoding.UTF8.GetString(byLine, 0, byLine.Length);
                                    this.conversationBuffer.Append(sBuff);

                                    await this.AuthenticateAsync(sBuff);
                                }
                            }

                            // The end is reached when at least five bytes follow the status line
                            // and the buffer ends with CR LF '.' CR LF.
                            if (nLineCount - cr - 1 >= 5 && cr != -1 && byRecv[nLineCount - 1] == 0x0a && byRecv[nLineCount - 5] == 0x0d && byRecv[nLineCount - 4] == 0x0a
                                && byRecv[nLineCount - 3] == 0x2e && byRecv[nLineCount - 2] == 0x0d && byRecv[nLineCount - 1] == 0x0a)
                            {
                                endParse = true;
                            }

                            // The handler list is fetched from the WinRT token table on every
                            // chunk; it is null when nobody subscribed, and then no progress is
                            // raised.
                            EventHandler<TransferProgress> pEA = EventRegistrationTokenTable<EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref this.receivingDataStreamTokens).InvocationList;
                            if (!headerOnly && cr != -1 && pEA != null)
                            {
                                nDataSize = byOneChar.Length;
                                if (nBodyStartPos != 0)
                                {
                                    nDataSize = (nLineCount - nBodyStartPos);
                                }

                                if (endParse)
                                {
                                    // The five terminator bytes are not message data. Example: a
                                    // final 100-byte chunk is reported as 95.
                                    nDataSize = nDataSize - 5;
                                }

                                if (nDataSize > 0)
                                {
                                    nDTSize = nDTSize + nDataSize;
                                    if (nTotalSize < nDTSize)
                                        nTotalSize = nDTSize;

                                    TransferProgress evnt = new TransferProgress();
                                    evnt.DataTransfer = nDTSize;
                                    evnt.Total = nTotalSize;
                                    evnt.Info = info;
                                    pEA(this, evnt);
                                }
                            }

                            if (endParse)
                            {
                                // Only a size summary is logged, never the message content; the
                                // size is the byte count after the status line minus the
                                // terminator.
                                this.conversationBuffer.Append(string.Format("[Data Stream {0}]\r\n.\r\n", (nLineCount - cr - 1 - 5)));
                                await this.AuthenticateAsync(string.Format("[Data Stream {0}]\r\n.\r\n", nLineCount - cr - 1 - 5));
                            }
                            else
                            {
                                byte[] byExtra = null;

                                // Once the body already holds at least the expected size but no
                                // terminator has been seen, the loop polls for extra bytes. If
                                // none arrive after the retry limit, parsing ends without a
                                // terminator.
                                if (nLineCount - (cr + 1) >= info.Size)
                                {
                                    // Timeout for 10 seconds
                                    int timeoutCount = 0;

                                    // When pendingData already holds bytes, ReadBytesAsync is not
                                    // called and byExtra stays null, so the next chunk comes from
                                    // ReadResponseAsync.
                                    while (this.pendingData.Length == 0 && (byExtra = await this.ReadBytesAsync(100)) == null)
                                    {
                                        timeoutCount++;
                                        if (timeoutCount > 100)
                                        {
                                            endParse = true;
                                            break;
                                        }
                                    }
                                }

                                if (!endParse)
                                {
                                    if (byExtra != null)
                                    {
                                        byOneChar = byExtra;
                                    }
                                    else
                                    {
                                        byOneChar = await this.ReadResponseAsync();
                                    }
                                }
                            }
                        }

                        // Body length is everything after the status line, clamped at zero.
                        int nStreamSize = nLineCount - (cr + 1);
                        if (nStreamSize < 0)
                            nStreamSize = 0;

                        if (nStreamSize >= 5)
                        {
                            byte[] byTail = new byte[5];
                            byTail[0] = 0x0d;	// Get over of Tail
                            byTail[1] = 0x0a;
                            byTail[2] = 0x2e;
                            byTail[3] = 0x0d;
                            byTail[4] = 0x0a;

                            // Walks back from the end, comparing each byte with the tail pattern,
                            // and stops at the first mismatch. Example: data ending in "x\r\n"
                            // matches LF and CR, fails at 'x', and loses 2 bytes.
                            for (int i = 0; i < 5; i++)
                            {
                                if (byRecv[nLineCount - i - 1] != byTail[4 - i])
                                    break;

                                nStreamSize--;
                            }

                        }

                        // Undoes POP3 dot-stuffing on the body region only, starting just after
                        // the status line.
                        byte[] byMailData = this.UnstuffDotLines(byRecv, cr + 1, nStreamSize);

                        this.isLoggedIn = false;
                        return byMailData;
                    }
                }
                else
                {
                    // Send select cmd for mail folder 
                    string strCmdPrefix;
                    // Each IMAP command gets a fresh tag, e.g. counter 7 gives "A0007". The end of
                    // a response is found by matching a line against this tag.
                    strCmdPrefix = string.Format("A{0}", this.NextCommandTag().ToString("d4"));

                    // SELECT runs only while both flags are false. disposing is set true after a
                    // successful SELECT, so later calls on this instance skip it.
                    if (!this.authenticated && !this.disposing)
                    {
                        string sFolderName = this.defaultFolder;
                        if (sFolderName != null)
                        {
                            // CR and LF are removed so the folder name cannot end the command line
                            // early.
                            sFolderName = sFolderName.Replace("\r", string.Empty).Replace("\n", string.Empty);
                        }

                        if (this.isSecure)
                        {
                            // In the isSecure branch, backslashes are doubled for the quoted
                            // string and a null folder becomes empty; the other branch inserts the
                            // name unchanged.
                            this.previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", strCmdPrefix, (sFolderName ?? string.Empty).Replace("\\", "\\\\"));
                        }
                        else
                        {
                            this.previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", strCmdPrefix, sFolderName);
                        }

                        await this.ConnectAsync3(this.previousCommand);

                        CommandResponse response = await this.SendCommandAsync(strCmdPrefix);

                        // Only the first two characters of the reply status are compared with
                        // "OK", ignoring case; any other status throws with the reply value.
                        if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            throw new MailException("0", response.Value);
                        }

                        this.disposing = true;
                    }

                    //Try to get flags of e-mail in IMAP.
                    if (!headerOnly && (info.Size == 0))
                    {
                        // A full fetch of a message with unknown size (Size 0) first reads its
                        // flags with UID FETCH (FLAGS) and stores them in info.ImapFlags.
                        strCmdPrefix = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
                        this.previousCommand = string.Format("{0} UID FETCH {1} (FLAGS)\r\n", strCmdPrefix, info.UIDL);

                        await this.ConnectAsync3(this.previousCommand);

                        CommandResponse response = await this.SendCommandAsync(strCmdPrefix);

                        if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            throw new MailException("0", response.Value);
                        }

                        // Lines are read from the reply until the tagged completion line, which
                        // ends the scan.
                        ByteCursor pIR = (ByteCursor)response.Value;
                        string sLine = "";

                        // to the end of line.
                        while (this.TryReadLine(pIR, ref sLine))
                        {
                            if (string.Compare(sLine, 0, strCmdPrefix, 0, strCmdPrefix.Length, StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                //end of read
                                break;
                            }

                            // "FETCH " is searched in an uppercased copy; when it is absent, pIR
                            // moves past the line and the next line is read.
                            ByteCursor pFind = (ByteCursor)sLine.ToUpper();

                            pFind = ByteCursor.km(pFind, "FETCH ");

                            if (pFind == null)
                            {
                                pIR += sLine.Length;
                                continue;
                            }

                            pFind += "FETCH ".Length;

                            // Skips spaces, tabs and opening parentheses between FETCH and its
                            // data items.
                            while (pFind.ckt == ' ' || pFind.ckt == '\t' || pFind.ckt == '(')
                                pFind++;

                            ByteCursor p = ByteCursor.km(pFind, "FLAGS ");

                            if (p == null)
                            {
                                //No more mailbox information?
                                break;
                            }

                            p += "FLAGS ".Length;
                            ByteCursor endFind;
                            endFind = p.ju(')');

                            if (endFind == null)
                                break;

                            // The text is cut from the original-case line using the cursor
                            // positions. Parentheses at either end are trimmed and exactly one
                            // pair added back, so ImapFlags always reads "(...)". Only the first
                            // line that carries flags is used.
                            string flags = sLine.Substring(p.cks, endFind - p).Trim("()".ToCharArray());

                            info.ImapFlags = string.Format("({0})", flags);
                            break;
                        }
                    }

                    // Send FETCH command to Get email
                    strCmdPrefix = string.Format("A{0}", this.NextCommandTag().ToString("d4"));

                    // BODY.PEEK reads the message without setting the \Seen flag on the server.
                    if (headerOnly)
                        this.previousCommand = string.Format("{0} UID FETCH {1} (BODY.PEEK[HEADER])\r\n", strCmdPrefix, info.UIDL);
                    else
                        this.previousCommand = string.Format("{0} UID FETCH {1} (BODY.PEEK[])\r\n", strCmdPrefix, info.UIDL);

                    // Same sizing as the POP3 path: expected size plus slack, capped for
                    // header-only reads of large messages.
                    nBufferSize = (info.Size + 8192);
                    // we need only header info
                    if (headerOnly && info.Size > 262144)
                        nBufferSize = 262144;

                    byRecv = new byte[nBufferSize + 1];
                    nLineCount = 0;

                    await this.ConnectAsync3(this.previousCommand);

                    this.isLoggedIn = true;
                    byOneChar = await this.ReadResponseAsync();
                    // 0x2A is '*', which starts an untagged FETCH reply. Any other first reply
                    // means the UID fetch failed, and the text is prefixed with a NO message
                    // before it is thrown.
                    if (byOneChar[0] != 0x2A)
                    {
                        sBuff = System.Text.Encoding.UTF8.GetString(byOneChar, 0, byOneChar.Length);
                        this.conversationBuffer.Append(sBuff);
                        await this.AuthenticateAsync(sBuff);

                        this.isLoggedIn = false;
                        string sTemp = "NO The specified message uid is invalid; ";
                        sTemp += System.Text.Encoding.UTF8.GetString(byOneChar, 0, byOneChar.Length);
                        throw new MailException("0", sTemp);
                    }
                    else
                    {
                        // Starts at the expected size and is replaced by the literal count the
                        // server sends in braces on the first line, e.g. "{1234}" gives 1234. If
                        // the number does not parse, the expected size is kept.
                        int nBodySize = info.Size;

                        bool endParse = false;
                        int pos = -1;

                        while (!endParse)
                        {
                            int tpos = 0;

                            if (nLineCount + byOneChar.Length >= nBufferSize)
                            {
                                nBufferSize = nBufferSize + 0x80000; //512KB
                                if (nBufferSize <= nLineCount + byOneChar.Length)
                                {
                                    nBufferSize = nLineCount + byOneChar.Length + 1024;
                                }

                                byte[] myRecv = new byte[nBufferSize + 1];

                                // Only the filled part of the old buffer is copied.
                                Buffer.BlockCopy(byRecv, 0, myRecv, 0, nLineCount);
                                byRecv = myRecv;
                            }

                            Buffer.BlockCopy(byOneChar, 0, byRecv, nLineCount, byOneChar.Length);
                            nLineCount += byOneChar.Length;

                            // Get message bosy size from IMAP server
                            if (pos == -1)
                            {
                                // pos marks the end of the first reply line; the message literal
                                // starts right after it.
                                pos = this.FindFirstLineFeed(byRecv, nLineCount, null);

                                if (pos != -1)
                                {
                                    byte[] lby = new byte[pos + 1];
                                    Buffer.BlockCopy(byRecv, 0, lby, 0, lby.Length);

                                    ByteCursor ltr = (ByteCursor)lby;
                                    ByteCursor ltr2;

                                    ltr2 = ltr.ju('{');

                                    if (ltr2 != null)
                                    {
                                        ltr2++;
                                        ltr = ltr2.js();
                                        ltr2 = ltr.ju('}');

                                        if (ltr2 != null)
                                        {
                                            string sCount = ltr.ko(ltr2 - ltr).Trim();
                                            try
                                            {
                                                // get fact size of message body in IMAP server
                                                nBodySize = int.Parse(sCount);
                                            }
                                            catch (Exception)
                                            {
                                            }
                                        }
                                    }

                                    // tpos marks where data begins inside the chunk that held the
                                    // first line, so that chunk's progress excludes the line.
                                    tpos = pos + 1;
                                }
                            }


                            // Whenever the buffer ends with LF, the last complete line is checked
                            // against the command tag; a match means the tagged completion line
                            // has arrived.
                            if (nLineCount - pos - 1 >= 1 && pos != -1 && byRecv[nLineCount - 1] == 0x0A)
                            {
                                int lastCmd = this.FindLastLineFeed(byRecv, nLineCount - 1, null, null);

                                if (lastCmd != -1)
                                {
                                    byte[] by = new byte[nLineCount - lastCmd - 1];
                                    Buffer.BlockCopy(byRecv, lastCmd + 1, by, 0, by.Length);

                                    //End of line
                                    if (string.Compare(System.Text.Encoding.UTF8.GetString(by, 0, by.Length), 0, strCmdPrefix, 0, strCmdPrefix.Length, StringComparison.OrdinalIgnoreCase) == 0)
                                    {
                                        endParse = true;
                                    }
                                }
                            }

                            EventHandler<TransferProgress> pEA = EventRegistrationTokenTable<EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref this.receivingDataStreamTokens).InvocationList;
                            if (pEA != null && !headerOnly && pos != -1)
                            {
                                int nPerSize = byOneChar.Length;
                                if (tpos != 0)
                                {
                                    nPerSize = nLineCount - tpos;
                                }

                                // Bytes past the literal, such as the closing parenthesis and the
                                // tagged line, are left out of progress. Example: nBodySize 1000,
                                // pos 30, filled 1050 gives 1019 bytes after the line, so 19 are
                                // removed.
                                if (nLineCount - pos - 1 > nBodySize)
                                {
                                    nPerSize = nPerSize - (nLineCount - pos - 1 - nBodySize);
                                }

                                if (nPerSize > 0)
                                {
                                    nDTSize = nDTSize + nPerSize;
                                    if (nTotalSize < nDTSize)
                                    {
                                        nTotalSize = nDTSize;
                                    }

                                    TransferProgress evnt = new TransferProgress();
                                    evnt.DataTransfer = nDTSize;
                                    evnt.Total = nTotalSize;
                                    evnt.Info = info;
                                    pEA(this, evnt);
                                }
                            }

                            if (endParse)
                            {
                                // bodysize is the count of trailing bytes after the literal. They
                                // are logged as text after the size summary.
                                int bodysize = nLineCount - pos - 1 - nBodySize;

                                this.conversationBuffer.Append(string.Format("[Data Stream {0}]\r\n", nBodySize));
                                await this.AuthenticateAsync(string.Format("[Data Stream {0}]\r\n", nBodySize));

                                if (bodysize > 0)
                                {
                                    byte[] by = new byte[bodysize];
                                    Buffer.BlockCopy(byRecv, pos + 1 + nBodySize, by, 0, bodysize);
                                    string strTmp;
                                    strTmp = System.Text.Encoding.UTF8.GetString(by, 0, by.Length);
                                    this.conversationBuffer.Append(strTmp);
                                    await this.AuthenticateAsync(strTmp);
                                }
                            }

                            if (!endParse)
                            {
                               byOneChar = await this.ReadResponseAsync();
                            }
                        }

                        // The result is the bytes after the first line, clamped to between 0 and
                        // the literal size, which drops the trailing protocol text.
                        int nStreamSize = nLineCount - (pos + 1);
                        if (nStreamSize < 0)
                            nStreamSize = 0;

                        if (nStreamSize > nBodySize)
                            nStreamSize = nBodySize;

                        byte[] byMailData = new byte[nStreamSize];

                        Buffer.BlockCopy(byRecv, pos + 1, byMailData, 0, byMailData.Length);

                        byRecv = null;

                        this.isLoggedIn = false;
                        return byMailData;
                    }
                }

            }
            catch (System.Exception e)
            {
                // Any failure, including a MailException thrown above, resets the login state and
                // drops the buffer before rethrowing.
                this.isLoggedIn = false;
                byRecv = null;
                throw e;
            }
        }

        internal async Task<MailMessage> GetMailCoreAsync(MailInfo info)
        {
            // Always a full retrieval. info.Size is overwritten with the real length of the bytes
            // received before they are parsed.
            MailMessage pMail = new MailMessage(this.hostName);
            byte[] data = await GetRawMailCoreAsync(info, false);
            info.Size = data.Length;
            pMail.Load(data);
            return pMail;
        }

        public IAsyncOperation<MailMessage> GetMailAsync(MailInfo info)
        {
            // The WinRT cancellation token is stored in an instance field before the fetch starts,
            // so a later call replaces the token used by an earlier one.
            return AsyncInfo.Run(token =>
            {
                this.cancellationToken = token;
                return this.GetMailCoreAsync(info);
            });
        }
    }
}
