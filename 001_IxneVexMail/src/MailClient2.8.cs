/*
 * Stores a message into a folder and copies or moves messages between folders, choosing the path
 * from connectionSettings.Protocol on each call. POP3 is refused with a MailException, the
 * Exchange EWS and WebDAV values are handed to other members of the class, and any other protocol
 * is driven as IMAP text commands. On the IMAP path each command gets a fresh tag and is kept in
 * lastCommand. It is sent with SendTextAsync, and ConnectAsync3 reads the reply for that tag,
 * whose status decides whether a MailException is thrown. The append methods send the message as
 * an IMAP literal and write its bytes only after the server's continuation line, while the move
 * path uses isFetching so its SELECT is issued once.
 */
using System;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : global::IxneVexMail.IMailClient
    {
        #region Append async

        /// <summary>
        /// Appends mailContent to oFolder with flags and an explicit internal date; on the IMAP
        /// path this is one APPEND with a literal, while the Exchange paths pass on only the folder
        /// and the bytes.
        /// </summary>
        private async System.Threading.Tasks.Task AppendWithDateAsync(global::IxneVexMail.MailFolder oFolder, byte[] mailContent, string flags, DateTimeOffset date)
        {
            if (this.connectionSettings.Protocol == global::IxneVexMail.ServerProtocol2.POP3)
                throw new global::IxneVexMail.MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            else if (this.connectionSettings.Protocol == global::IxneVexMail.ServerProtocol2.ExchangeEWS)
                await WriteItemContentAsync(oFolder, mailContent);
            else if (this.connectionSettings.Protocol == global::IxneVexMail.ServerProtocol2.ExchangeWebDAV)
                await WriteBytesAsync(oFolder, mailContent);
            else
            {
                // Tags are "A" plus the counter padded to at least four digits, so 7 gives "A0007"
                // and 12345 gives "A12345".
                string sTag = "A" + NextCommandTag().ToString("d4");

                string sFolder = oFolder.ServerPath;
                // Only the outer parentheses, spaces and tabs are stripped, so "(\Seen \Draft)"
                // becomes "\Seen \Draft" and the format below adds one pair of parentheses back.
                string sFlags = flags.Trim("() \t".ToCharArray());

                // A fixed en-US culture keeps the MMM month abbreviation in English whatever the
                // thread culture is.
                var c = new System.Globalization.CultureInfo("en-US");
                string sDate = date.ToString("dd-MMM-yyyy HH:mm:ss zzz", c);
                // zzz writes the offset as "+02:00"; removing the character three from the end
                // drops that colon, giving the "+0200" zone form that IMAP date-time uses.
                sDate = sDate.Remove(sDate.Length - 3, 1);

                // When isFolderSelected is set, backslashes in the path are doubled inside the
                // quoted string; otherwise the path is sent unchanged.
                if (isFolderSelected)
                {
                    // {{{4}}} renders as "{N}", where N is the byte count of mailContent,
                    // announcing an IMAP literal of exactly that many bytes.
                    lastCommand = string.Format("{0} APPEND \"{1}\" ({2}) \"{3}\" {{{4}}}\r\n",
                        sTag, sFolder.Replace("\\", "\\\\"), sFlags, sDate, mailContent.Length);
                }
                else
                {
                    lastCommand = string.Format("{0} APPEND \"{1}\" ({2}) \"{3}\" {{{4}}}\r\n",
                        sTag, sFolder, sFlags, sDate, mailContent.Length);
                }

                await SendTextAsync(lastCommand);
                // The server must answer the literal announcement with a continuation line
                // starting with '+' before any message bytes go out; any other reply becomes the
                // MailException text and nothing is written.
                var s = await ReadLineAsync("\n");
                if (s[0] != '+')
                {
                    throw new global::IxneVexMail.MailException("0", s);
                }

                // isBusy stays true only while the literal bytes and the optional CRLF are
                // written, with bufferSize reset and retryCount set to the message length first.
                isBusy = true;
                bufferSize = 0;
                retryCount = mailContent.Length;
                await SendDataAsync(mailContent);

                // The APPEND command line is still open after the literal, so the CRLF that ends
                // it is written here when crlfAfterAppend is set.
                if (crlfAfterAppend)
                {
                    await SendTextAsync("\r\n");
                }

                isBusy = false;
                // Only a tagged status starting with OK, in any letter case, counts as success.
                var response = await ConnectAsync3(sTag);

                if (string.Compare(response.m_sStatus, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new global::IxneVexMail.MailException("0", response.m_sResponse);
                }
            }
        }

        /// <summary>
        /// Runs the same IMAP exchange as AppendWithDateAsync without a date; when flags trim to
        /// nothing, the parenthesised flag list is left out of the command.
        /// </summary>
        private async System.Threading.Tasks.Task AppendWithFlagsAsync(global::IxneVexMail.MailFolder oFolder, byte[] mailContent, string flags)
        {
            if (this.connectionSettings.Protocol == global::IxneVexMail.ServerProtocol2.POP3)
                throw new global::IxneVexMail.MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            else if (this.connectionSettings.Protocol == global::IxneVexMail.ServerProtocol2.ExchangeEWS)
                await WriteItemContentAsync(oFolder, mailContent);
            else if (this.connectionSettings.Protocol == global::IxneVexMail.ServerProtocol2.ExchangeWebDAV)
                await WriteBytesAsync(oFolder, mailContent);
            else
            {
                string sTag = "A" + NextCommandTag().ToString("d4");

                string sFolder = oFolder.ServerPath;
                string sFlags = flags.Trim("() \t".ToCharArray());

                // Flags of "()" or "  " trim to an empty string and select the shorter form, as in
                // A0001 APPEND "Box" {N}.
                if (sFlags.Length > 0)
                {
                    if (isFolderSelected)
                    {
                        lastCommand = string.Format("{0} APPEND \"{1}\" ({2}) {{{3}}}\r\n",
                            sTag, sFolder.Replace("\\", "\\\\"), sFlags, mailContent.Length);
                    }
                    else
                    {
                        lastCommand = string.Format("{0} APPEND \"{1}\" ({2}) {{{3}}}\r\n",
                            sTag, sFolder, sFlags, mailContent.Length);
                    }
                }
                else if (isFolderSelected)
                {
                    lastCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n",
                        sTag, sFolder.Replace("\\", "\\\\"), mailContent.Length);
                }
                else
                {
                    lastCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n",
                        sTag, sFolder, mailContent.Length);
                }

                await SendTextAsync(lastCommand);
                var s = await ReadLineAsync("\n");
                if (s[0] != '+')
                {
                    throw new global::IxneVexMail.MailException("0", s);
                }

                isBusy = true;
                bufferSize = 0;
                retryCount = mailContent.Length;
                await SendDataAsync(mailContent);

                if (crlfAfterAppend)
                {
                    await SendTextAsync("\r\n");
                }

                isBusy = false;
                var response = await ConnectAsync3(sTag);

                if (string.Compare(response.m_sStatus, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new global::IxneVexMail.MailException("0", response.m_sResponse);
                }
            }
        }

        #endregion

        #region Copy async  
        /// <summary>
        /// On IMAP MoveMailInternalAsync issues the UID COPY; the source message stays in place.
        /// </summary>
        private async System.Threading.Tasks.Task CopyMailInternalAsync(global::IxneVexMail.MailInfo oMail, global::IxneVexMail.MailFolder oFolder)
        {
            // Exchange EWS copies through CopyItemAsync and WebDAV through ReplaceItemAsync; every
            // other protocol takes the IMAP path.
            if (this.connectionSettings.Protocol == global::IxneVexMail.ServerProtocol2.POP3)
                throw new global::IxneVexMail.MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            else if (this.connectionSettings.Protocol == global::IxneVexMail.ServerProtocol2.ExchangeEWS)
                await CopyItemAsync(oMail, oFolder);
            else if (this.connectionSettings.Protocol == global::IxneVexMail.ServerProtocol2.ExchangeWebDAV)
                await ReplaceItemAsync(oMail, oFolder);
            else
            {
                // Any MailException from the SELECT or the UID COPY propagates unchanged to the
                // caller.
                await MoveMailInternalAsync(oMail, oFolder);
            }
        }

        /// <summary>
        /// On Exchange, moves oMail into oFolder through MoveItemAsync or UpdateItemAsync; on IMAP,
        /// selects defaultFolder when needed and then sends UID COPY with oMail.UIDL.
        /// </summary>
        private async System.Threading.Tasks.Task MoveMailInternalAsync(global::IxneVexMail.MailInfo oMail, global::IxneVexMail.MailFolder oFolder)
        {
            if (this.connectionSettings.Protocol == global::IxneVexMail.ServerProtocol2.POP3)
                throw new global::IxneVexMail.MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            else if (this.connectionSettings.Protocol == global::IxneVexMail.ServerProtocol2.ExchangeEWS)
                await MoveItemAsync(oMail, oFolder);
            else if (this.connectionSettings.Protocol == global::IxneVexMail.ServerProtocol2.ExchangeWebDAV)
                await UpdateItemAsync(oMail, oFolder);
            else
            {
                string sTag;
                CommandResponse response;
                //Send Command to IMAP Server
                sTag = "A" + NextCommandTag().ToString("d4");
                // The SELECT runs only while the client is not disposed and isFetching is false,
                // and setting isFetching after a successful SELECT makes later calls go straight
                // to the copy.
                if (!isDisposed && !isFetching)
                {
                    // defaultFolder is selected, not the folder of the message, so UIDL must name
                    // a message in that mailbox for UID COPY to find it.
                    string sRootPath = defaultFolder;
                    if (isFolderSelected)
                        lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", sTag, sRootPath.Replace("\\", "\\\\"));
                    else
                        lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", sTag, sRootPath);

                    await SendTextAsync(lastCommand);
                    response = await ConnectAsync3(sTag);

                    // A failed SELECT throws before isFetching is set, so the next call tries the
                    // SELECT again.
                    if (string.Compare(response.m_sStatus, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        throw new global::IxneVexMail.MailException("0", response.m_sResponse);
                    }

                    isFetching = true;
                }

                // A new tag is drawn here because the SELECT reply has already used the previous
                // one.
                sTag = "A" + NextCommandTag().ToString("d4");
                string sTargetPath = oFolder.ServerPath;
                if (isFolderSelected)
                    lastCommand = string.Format("{0} UID COPY {1} \"{2}\"\r\n", sTag, oMail.UIDL, sTargetPath.Replace("\\", "\\\\"));
                else
                    lastCommand = string.Format("{0} UID COPY {1} \"{2}\"\r\n", sTag, oMail.UIDL, sTargetPath);

                await SendTextAsync(lastCommand);
                response = await ConnectAsync3(sTag);

                // Only BAD and NO statuses throw; OK or any other status returns normally.
                if (string.Compare(response.m_sStatus, 0, "BAD", 0, "BAD".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    throw new global::IxneVexMail.MailException("0", response.m_sResponse);
                }
                else if (string.Compare(response.m_sStatus, 0, "NO", 0, "NO".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    throw new global::IxneVexMail.MailException("0", response.m_sResponse);
                }
            }
        }
        #endregion
    }
}
