/*
 * Uploads a raw message into a mail folder and moves messages between folders, choosing the route
 * from m_server.Protocol: POP3 is refused with an exception, the two Exchange protocols are handed
 * to the _EWS and _O365 helpers, and every other protocol falls through to an IMAP-style APPEND.
 * The APPEND path follows a fixed order: build a tagged command announcing a literal of
 * content.Length bytes, send it, require a '+' continuation line, send the bytes with the shared
 * skip flag and read counters set, then read the tagged reply and accept it only when its status
 * starts with OK. The three AppendMailBoxAsync overloads differ only in whether a flag list and an
 * internal date are added to the command. Moving is done as a copy followed by a delete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient2
    {
        /// <summary>
        /// Appends content with no flags or date; ReadExpectedAsync later matches the tagged reply
        /// against the same tag that prefixes the command.
        /// </summary>
        public async Task AppendMailBoxAsync(MailFolder2 folder, byte[] content)
        {
            if (m_server.Protocol == ServerProtocol2.Pop3)
            {
                throw new EwsServiceException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (m_server.Protocol == ServerProtocol2.ExchangeEWS)
            {
                await AppendToMailBoxAsync_EWS(folder, content);
                return;
            }
            else if (m_server.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                await AppendToMailBoxAsync_O365(folder, content);
                return;
            }

            // GetTagID is formatted to at least four digits, so an ID of 7 gives the tag A0007 and
            // 12345 gives A12345.
            string tag = "A" + this.GetTagID().ToString("d4");
            string remotePath = folder.ServerPath;
            // When IsBackSlashToBeEscaped holds, each backslash inside the quoted mailbox name is
            // doubled, so Inbox\Sub is sent as Inbox\\Sub; the {n} part announces a literal, e.g.
            // {512} for a 512-byte message.
            if (this.IsBackSlashToBeEscaped)
            {
                m_strCommand = String.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, remotePath.Replace(@"\", @"\\"), content.Length);
            }
            else
            {
                m_strCommand = String.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, remotePath, content.Length);
            }

            await SendCommandAsync(m_strCommand);
            string str = await ReadLineAsync("\n");
            // The server must answer the literal announcement with a line starting with '+' before
            // any message bytes go out; any other first character means the APPEND was refused,
            // and that line becomes the exception message.
            if (str[0] != '+')
            {
                throw new EwsServiceException("0", str);
            }

            // Before the upload the skip flag is set and the counters are primed with zero bytes
            // read and the whole content length remaining; the skip flag is cleared again
            // afterwards.
            m_bSkipReceivedData = true;
            m_iReadDataFromStream = 0;
            m_iRemainReadDataLength = content.Length;

            await SendAsync(content);

            m_bSkipReceivedData = false;

            // An extra CRLF is sent only when m_bHasReceivedDataInBuffer is set after the upload.
            if (m_bHasReceivedDataInBuffer)
            {
                await SendCommandAsync("\r\n");
            }

            // Read APPEND response
            CommandResponse response = await ReadExpectedAsync(tag);

            // Only the first two characters of Status are compared, case-insensitively, so OK and
            // ok both succeed, while NO, BAD or anything else throws with the reply text.
            if (String.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new EwsServiceException("0", response.Text);
            }
        }

        /// <summary>
        /// Works like the first overload but can add a parenthesised flag list; flagsList is not
        /// passed to the Exchange routes.
        /// </summary>
        public async Task AppendMailBoxAsync(MailFolder2 folder, byte[] content, string flagsList)
        {
            if (m_server.Protocol == ServerProtocol2.Pop3)
            {
                throw new EwsServiceException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (m_server.Protocol == ServerProtocol2.ExchangeEWS)
            {
                await AppendToMailBoxAsync_EWS(folder, content);
                return;
            }
            else if (m_server.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                await AppendToMailBoxAsync_O365(folder, content);
                return;
            }

            string tag = "A" + this.GetTagID().ToString("d4");
            string remotePath = folder.ServerPath;
            string flagstring = String.Empty;
            if (flagsList != null)
            {
                // Outer parentheses, spaces and tabs are trimmed, so (\Seen \Flagged) and \Seen
                // \Flagged both yield \Seen \Flagged, which is then wrapped in exactly one pair of
                // parentheses.
                flagstring = flagsList.Trim('(', ')', ' ', '\t');
            }

            // A null list, or one that is empty after trimming, leaves the flag part out of the
            // command entirely.
            if (flagstring.Length > 0)
            {
                if (this.IsBackSlashToBeEscaped)
                {
                    m_strCommand = String.Format("{0} APPEND \"{1}\" ({2}) {{{3}}}\r\n", tag, remotePath.Replace(@"\", @"\\"), flagstring, content.Length);
                }
                else
                {
                    m_strCommand = String.Format("{0} APPEND \"{1}\" ({2}) {{{3}}}\r\n", tag, remotePath, flagstring, content.Length);
                }
            }
            else
            {
                if (this.IsBackSlashToBeEscaped)
                {
                    m_strCommand = String.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, remotePath.Replace(@"\", @"\\"), content.Length);
                }
                else
                {
                    m_strCommand = String.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, remotePath, content.Length);
                }
            }

            await SendCommandAsync(m_strCommand);

            string str = await ReadLineAsync("\n");
            if (str[0] != '+')
            {
                throw new EwsServiceException("0", str);
            }

            m_bSkipReceivedData = true;
            m_iReadDataFromStream = 0;
            m_iRemainReadDataLength = content.Length;

            await SendAsync(content);

            if (m_bHasReceivedDataInBuffer)
            {
                await SendCommandAsync("\r\n");
            }

            m_bSkipReceivedData = false;

            // Read APPEND response
            CommandResponse response = await ReadExpectedAsync(tag);

            if (String.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new EwsServiceException("0", response.Text);
            }
        }

        /// <summary>
        /// Adds both flags and an internal date to the command; an empty flag list still produces
        /// (), and neither the flags nor the date reach the Exchange routes.
        /// </summary>
        internal async Task AppendMailBoxAsync(MailFolder2 folder, byte[] content, string flagsList, System.DateTimeOffset imapInternalDate)
        {
            if (m_server.Protocol == ServerProtocol2.Pop3)
            {
                throw new EwsServiceException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (m_server.Protocol == ServerProtocol2.ExchangeEWS)
            {
                await AppendToMailBoxAsync_EWS(folder, content);
                return;
            }
            else if (m_server.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                await AppendToMailBoxAsync_O365(folder, content);
                return;
            }

            string tag = "A" + this.GetTagID().ToString("d4");
            string remotePath = folder.ServerPath;
            string flagstring = flagsList.Trim('(', ')', ' ', '\t');
            // The en-US culture keeps month abbreviations in English; zzz renders the offset as,
            // for example, +02:00, and removing the character three places from the end drops its
            // colon to give +0200.
            string date = imapInternalDate.ToString("dd-MMM-yyyy HH:mm:ss zzz", new CultureInfo("en-US"));
            date = date.Remove(date.Length - 3, 1); // remove the colon in the time zone offset

            if (this.IsBackSlashToBeEscaped)
            {
                m_strCommand = String.Format("{0} APPEND \"{1}\" ({2}) \"{3}\" {{{4}}}\r\n", tag, remotePath.Replace(@"\", @"\\"), flagstring, date, content.Length);
            }
            else
            {
                m_strCommand = String.Format("{0} APPEND \"{1}\" ({2}) \"{3}\" {{{4}}}\r\n", tag, remotePath, flagstring, date, content.Length);
            }

            await SendCommandAsync(m_strCommand);

            string str = await ReadLineAsync("\n");
            if (str[0] != '+')
            {
                throw new EwsServiceException("0", str);
            }

            m_bSkipReceivedData = true;
            m_iReadDataFromStream = 0;
            m_iRemainReadDataLength = content.Length;

            await SendAsync(content);

            if (m_bHasReceivedDataInBuffer)
            {
                await SendCommandAsync("\r\n");
            }

            m_bSkipReceivedData = false;

            // Read APPEND response
            CommandResponse response = await ReadExpectedAsync(tag);

            if (String.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new EwsServiceException("0", response.Text);
            }
        }

        public async Task MoveMailAsync(MailFolder info, MailFolder2 folder)
        {
            if (m_server.Protocol == ServerProtocol2.Pop3)
            {
                throw new EwsServiceException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (m_server.Protocol == ServerProtocol2.ExchangeEWS)
            {
                await MoveMailAsync_EWS(info, folder);
                return;
            }
            else if (m_server.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                await MoveMailAsync_O365(info, folder);
                return;
            }

            // If CopyMailAsync throws, DeleteAsync is never reached, so the message stays in its
            // original folder.
            await CopyMailAsync(info, folder);
            await DeleteAsync(info);
        }
    }
}
