/*
 * Reads mailbox state from an IMAP or POP3 server and fills the shared mailAddresses list with
 * MailInfo entries. Each IMAP method builds a tagged command (for example "A0007"), sends it with
 * SendTextAsync and reads the reply through ConnectAsync3. Any reply whose status does not begin
 * with OK becomes a MailException. ConnectImapAsync selects the default folder and then either
 * parses a FETCH listing itself or hands filtered requests to CloseInternalAsync, which builds a
 * SEARCH from fetchOptions. ConnectPop3Async pairs LIST sizes with UIDL identifiers by line
 * position.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Selects defaultFolder and reads the message count from the EXISTS line of the reply,
        /// returning 0 when no count can be found or parsed.
        /// </summary>
        private async Task<int> GetImapMailCountAsync()
        {
            string s = "A{0}";
            int tag = NextCommandTag();
            // The "d4" format pads the counter to four digits, so tag 7 gives "A0007"; values
            // above 9999 simply get longer.
            string commandTag = string.Format(s, tag.ToString("d4"));
            string taggedCmd = defaultFolder;
            if (isFolderSelected)
            {
                lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", commandTag, taggedCmd.Replace("\\", "\\\\"));
            }
            else
            {
                lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", commandTag, taggedCmd);
            }

            await SendTextAsync(lastCommand);
            CommandResponse recvResult = await ConnectAsync3(commandTag);
            // Only the first two characters of Status are compared, ignoring case, so any status
            // beginning with "ok" passes.
            if (string.Compare(recvResult.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", recvResult.Text);
            }

            string statusText = recvResult.Text.ToUpper();
            int pos0 = statusText.IndexOf(" EXISTS");
            if (pos0 == -1)
            {
                return 0;
            }

            // Keeps the text before " EXISTS" and takes its last space-separated word: "* 23
            // EXISTS" becomes "* 23", then "23".
            statusText = statusText.Substring(0, pos0).Trim();
            pos0 = statusText.LastIndexOf(" ");
            if (pos0 == -1)
            {
                return 0;
            }

            statusText = statusText.Substring(pos0).Trim();
            int totalMessages = 0;
            try
            {
                // A non-numeric word is swallowed here and the method returns 0.
                totalMessages = int.Parse(statusText);
            }
            catch (Exception)
            {
            }

            return totalMessages;
        }

        /// <summary>
        /// Selects the given folder and copies the UIDVALIDITY value from the reply into
        /// folder.UIDValidity; if the value is missing, the folder is left unchanged.
        /// </summary>
        private async Task RefreshFolderUIDInternalAsync(MailFolder folder)
        {
            // Only IMAP can serve this request; POP3 and both Exchange protocols are rejected
            // before anything is sent.
            if (connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            if (connectionSettings.Protocol == ServerProtocol2.ExchangeEWS || connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                throw new MailException("0", "-ERR Exchange EWS/WebDAV protocol doesn't support the operation!");
            }

            string s = "A{0}";
            int tag = NextCommandTag();
            string commandTag = string.Format(s, tag.ToString("d4"));
            string taggedCmd = folder.ServerPath;
            if (isFolderSelected)
            {
                lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", commandTag, taggedCmd.Replace("\\", "\\\\"));
            }
            else
            {
                lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", commandTag, taggedCmd);
            }

            await SendTextAsync(lastCommand);
            CommandResponse recvResult = await ConnectAsync3(commandTag);
            if (string.Compare(recvResult.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", recvResult.Text);
            }

            // The reply is upper-cased before searching, so the stored value is upper-case too.
            string statusText = recvResult.Text.ToUpper();
            int pos0 = statusText.IndexOf("UIDVALIDITY ");
            if (pos0 == -1)
            {
                return;
            }

            statusText = statusText.Substring(pos0 + "UIDVALIDITY ".Length).Trim();
            // The value ends at the first space, bracket, parenthesis, tab or line break:
            // "[UIDVALIDITY 3857529045] UIDS VALID" yields "3857529045". Without such a
            // terminator, nothing is stored.
            pos0 = statusText.IndexOfAny(" ])\r\n\t".ToCharArray());
            if (pos0 == -1)
            {
                return;
            }

            statusText = statusText.Substring(0, pos0);
            folder.UIDValidity = statusText;
        }

        /// <summary>
        /// Replaces mailAddresses with the results of a server-side search whose criteria come from
        /// fetchOptions.
        /// </summary>
        private async Task CloseInternalAsync()
        {
            mailAddresses.Clear();
            string taggedCmd = "ALL ";
            // A sequence range takes precedence over a UID range, and NewOnly (UNSEEN) takes
            // precedence over ReadOnly (SEEN).
            if ((fetchOptions.GetMailInfosOptions & FetchFilter.SeqRange) == FetchFilter.SeqRange)
            {
                taggedCmd += fetchOptions.SeqRange;
                taggedCmd += " ";
            }
            else if ((fetchOptions.GetMailInfosOptions & FetchFilter.UIDRange) == FetchFilter.UIDRange)
            {
                taggedCmd += string.Format("UID {0} ", fetchOptions.UIDRange);
            }

            if ((fetchOptions.GetMailInfosOptions & FetchFilter.NewOnly) == FetchFilter.NewOnly)
            {
                taggedCmd += "UNSEEN ";
            }
            else if ((fetchOptions.GetMailInfosOptions & FetchFilter.ReadOnly) == FetchFilter.ReadOnly)
            {
                taggedCmd += "SEEN ";
            }

            if (fetchOptions.SenderContains.Length > 0)
            {
                // Backslashes are escaped before quotes so that the backslashes added for quotes
                // are not doubled; sender a"b becomes FROM "a\"b".
                taggedCmd += string.Format("FROM \"{0}\" ", fetchOptions.SenderContains.Replace("\\", "\\\\").Replace("\"", "\\\""));
            }

            if (fetchOptions.SubjectContains.Length > 0)
            {
                taggedCmd += string.Format("SUBJECT \"{0}\" ", fetchOptions.SubjectContains.Replace("\\", "\\\\").Replace("\"", "\\\""));
            }

            if ((fetchOptions.GetMailInfosOptions & FetchFilter.DateRange) == FetchFilter.DateRange)
            {
                // SINCE and BEFORE are added only when they differ from the DateTime extremes, so
                // either end of the range can be left open.
                if (fetchOptions.DateRange.SINCE > (DateTimeOffset)DateTime.MinValue)
                {
                    taggedCmd += string.Format("SINCE {0} ", FormatEnvelopeDate(fetchOptions.DateRange.SINCE));
                }

                if (fetchOptions.DateRange.BEFORE < (DateTimeOffset)DateTime.MaxValue)
                {
                    taggedCmd += string.Format("BEFORE {0} ", FormatEnvelopeDate(fetchOptions.DateRange.BEFORE));
                }
            }

            // Removes the trailing space left by the last criterion, giving for example "ALL
            // UNSEEN FROM \"x\"".
            taggedCmd = taggedCmd.TrimEnd();
            IList<MailInfo> reslist = await SearchMailAsync(taggedCmd);

            int count = reslist.Count;
            for (int i = 0; i < count; i++)
            {
                mailAddresses.Add(reslist[i]);
            }
        }

        /// <summary>
        /// Selects defaultFolder and loads one MailInfo per message into mailAddresses, through
        /// either a FETCH listing or a search when any content filter is set.
        /// </summary>
        private async Task ConnectImapAsync()
        {
            string s = "A{0}";
            int tag = NextCommandTag();
            string commandTag = string.Format(s, tag.ToString("d4"));
            string taggedCmd = defaultFolder;
            if (isFolderSelected)
            {
                lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", commandTag, taggedCmd.Replace("\\", "\\\\"));
            }
            else
            {
                lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", commandTag, taggedCmd);
            }

            await SendTextAsync(lastCommand);
            CommandResponse recvResult = await ConnectAsync3(commandTag);
            if (string.Compare(recvResult.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", recvResult.Text);
            }

            // A folder reporting " 0 EXISTS" needs no FETCH; isDisposed is set and the list is
            // left as it is.
            if (recvResult.Text.ToUpper().IndexOf(" 0 EXISTS\r\n") != -1)
            {
                isDisposed = true;
                return;
            }

            s = "A{0}";
            int nexttag = NextCommandTag();
            commandTag = string.Format(s, nexttag.ToString("d4"));
            // Starts with every message (1:*); imap4UidOnly narrows the requested items to UID
            // alone, so size and flags stay at their defaults.
            lastCommand = string.Format("{0} FETCH 1:* (UID RFC822.SIZE FLAGS)\r\n", commandTag);
            if (imap4UidOnly)
            {
                lastCommand = string.Format("{0} FETCH 1:* (UID)\r\n", commandTag);
            }

            // Subject, sender, read-state and date filters cannot be written as a FETCH, so any of
            // them switches to the SEARCH path.
            bool clientSearchMode = false;
            if (fetchOptions.SubjectContains.Length > 0)
            {
                clientSearchMode = true;
            }
            else if (fetchOptions.SenderContains.Length > 0)
            {
                clientSearchMode = true;
            }
            else if ((fetchOptions.GetMailInfosOptions & FetchFilter.NewOnly) == FetchFilter.NewOnly)
            {
                clientSearchMode = true;
            }
            else if ((fetchOptions.GetMailInfosOptions & FetchFilter.ReadOnly) == FetchFilter.ReadOnly)
            {
                clientSearchMode = true;
            }
            else if ((fetchOptions.GetMailInfosOptions & FetchFilter.DateRange) == FetchFilter.DateRange)
            {
                clientSearchMode = true;
            }

            if (clientSearchMode)
            {
                // This path returns without setting isDisposed, unlike the FETCH and empty-folder
                // paths.
                await CloseInternalAsync();
                return;
            }

            // A sequence range replaces 1:* in a plain FETCH, while a UID range switches to UID
            // FETCH so the numbers are read as UIDs.
            if ((fetchOptions.GetMailInfosOptions & FetchFilter.SeqRange) == FetchFilter.SeqRange)
            {
                lastCommand = string.Format("{0} FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", commandTag, fetchOptions.SeqRange);
                if (imap4UidOnly)
                {
                    lastCommand = string.Format("{0} FETCH {1} (UID)\r\n", commandTag, fetchOptions.SeqRange);
                }
            }
            else if ((fetchOptions.GetMailInfosOptions & FetchFilter.UIDRange) == FetchFilter.UIDRange)
            {
                lastCommand = string.Format("{0} UID FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", commandTag, fetchOptions.UIDRange);
                if (imap4UidOnly)
                {
                    lastCommand = string.Format("{0} UID FETCH {1} (UID)\r\n", commandTag, fetchOptions.UIDRange);
                }
            }

            await SendTextAsync(lastCommand);
            recvResult = await ConnectAsync3(commandTag);
            if (string.Compare(recvResult.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", recvResult.Text);
            }

            ByteCursor respons = (ByteCursor)recvResult.Text;
            string sLine = "";
            int lineIndex = 1;
            // Reads the reply one line at a time and stops at the line carrying this command's
            // tag, which ends the FETCH data.
            while (TryReadToken(respons, ref sLine))
            {
                if (string.Compare(sLine, 0, commandTag, 0, commandTag.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    break;
                }

                // Searches an upper-cased copy so keyword matching ignores case; lines without
                // "FETCH " are stepped over.
                ByteCursor onelineTxt = (ByteCursor)sLine.ToUpper();
                onelineTxt = ByteCursor.FindSequence(onelineTxt, "FETCH ");
                if (onelineTxt == null)
                {
                    respons += sLine.Length;
                }
                else
                {
                    onelineTxt += "FETCH ".Length;
                    // Skips the spaces, tabs and opening parenthesis that follow FETCH, so the
                    // item search starts inside the item list.
                    for (; onelineTxt.Current == ' ' || onelineTxt.Current == '\t' || onelineTxt.Current == '('; onelineTxt++)
                    {
                    }

                    MailInfo pMailInfo = new MailInfo();
                    ByteCursor nPos = ByteCursor.FindSequence(onelineTxt, "UID ");
                    if (nPos != null)
                    {
                        nPos += "UID ".Length;
                        ByteCursor nEnd0 = nPos.IndexOfString(" )");
                        // The UID runs up to the next space or ')' or, if neither follows, to the
                        // end of the line; stray separators are trimmed.
                        string uid = nEnd0 == null ? nPos.ToString() : nPos.ReadString(nEnd0 - nPos);
                        uid = uid.Trim(" )\t".ToCharArray());
                        pMailInfo.UIDL = uid;
                    }

                    nPos = ByteCursor.FindSequence(onelineTxt, "RFC822.SIZE ");
                    if (nPos != null)
                    {
                        nPos += "RFC822.SIZE ".Length;
                        ByteCursor nEnd = nPos.IndexOfString(" )");
                        string size = nEnd == null ? nPos.ToString() : nPos.ReadString(nEnd - nPos);
                        size = size.Trim(" )\t".ToCharArray());
                        try
                        {
                            // An unparsable size is swallowed and Size keeps its default.
                            pMailInfo.Size = int.Parse(size);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    nPos = ByteCursor.FindSequence(onelineTxt, "FLAGS ");
                    if (nPos != null)
                    {
                        nPos += "FLAGS ".Length;
                        ByteCursor nEnd1 = nPos.IndexOfChar(')');
                        if (nEnd1 != null)
                        {
                            // The flag text is cut from the original-case line so the flags keep
                            // their server casing. "FLAGS (\Seen))" gives "(\Seen" up to the first
                            // ')', which is trimmed to "\Seen" and stored as "(\Seen)".
                            string strflag = sLine.Substring(nPos.Position, nEnd1 - nPos).Trim("()".ToCharArray());
                            pMailInfo.Flags = string.Format("({0})", strflag);
                        }
                    }

                    // Read and Deleted come from the \SEEN and \DELETED flags, compared without
                    // regard to case.
                    string strflags = pMailInfo.Flags.ToUpper();
                    if (strflags.IndexOf("\\SEEN") != -1)
                    {
                        pMailInfo.Read = true;
                    }

                    if (strflags.IndexOf("\\DELETED") != -1)
                    {
                        pMailInfo.Deleted = true;
                    }

                    // Index counts FETCH lines in this reply starting at 1, not the server's
                    // sequence numbers; a range of 5:7 still yields indexes 1 to 3.
                    pMailInfo.Index = lineIndex;
                    lineIndex++;
                    mailAddresses.Add(pMailInfo);
                    // Moves the cursor past the line just parsed so the next read begins at the
                    // following line.
                    respons += sLine.Length;
                }
            }

            isDisposed = true;
        }

        /// <summary>
        /// Builds mailAddresses from a POP3 LIST (sizes) and then a UIDL (identifiers), matching
        /// the two listings by line position.
        /// </summary>
        private async Task ConnectPop3Async()
        {
            lastCommand = "LIST\r\n";
            await SendTextAsync(lastCommand);
            string response = await ReadLineAsync("\n");
            // The status line must begin with '+'; any other reply is raised as a MailException
            // holding the server text.
            if (response[0] != '+')
            {
                throw new MailException("0", response);
            }

            int pos0 = response.IndexOf('\n');
            string remainder = "";
            // Data that arrived after the status line is kept and passed to ExecuteCommandAsync
            // together with the terminator string, so no lines are lost.
            if (pos0 != -1 && pos0 != response.Length - 1)
            {
                remainder = response.Substring(pos0 + 1);
            }

            response = await ExecuteCommandAsync(".\r\n", remainder);
            string[] lines = response.Split("\n".ToCharArray());
            int count = lines.Length;
            // The last split element, which holds whatever follows the final newline, is never
            // parsed; a line starting with '.' ends the listing.
            for (int i = 0; i < count - 1; i++)
            {
                string line = lines[i];
                if (line.Length == 0)
                {
                    continue;
                }

                if (line[0] == '.')
                {
                    break;
                }

                int sep = line.IndexOfAny(" \t".ToCharArray());
                if (sep == -1)
                {
                    throw new MailException("", response);
                }

                // The size is the text after the first space or tab, so "3 1200\r" gives 1200. A
                // missing separator or a non-numeric size fails the whole listing.
                string sizeText = line.Substring(sep + 1).Trim(" \t\r\n".ToCharArray());
                int size = 0;
                try
                {
                    size = int.Parse(sizeText);
                }
                catch (Exception)
                {
                    throw new MailException("", response);
                }

                MailInfo pMailInfo = new MailInfo();
                pMailInfo.Size = size;
                // Index is the line's position plus one, not the message number written on the
                // line; skipped empty lines still use up a position.
                pMailInfo.Index = i + 1;
                mailAddresses.Add(pMailInfo);
            }

            lastCommand = "UIDL\r\n";
            await SendTextAsync(lastCommand);
            response = await ReadLineAsync("\n");
            if (response[0] != '+')
            {
                throw new MailException("0", response);
            }

            pos0 = response.IndexOf('\n');
            remainder = "";
            if (pos0 != -1 && pos0 != response.Length - 1)
            {
                remainder = response.Substring(pos0 + 1);
            }

            response = await ExecuteCommandAsync(".\r\n", remainder);
            string[] uidLines = response.Split("\n".ToCharArray());
            count = uidLines.Length;
            int mailCount = mailAddresses.Count;
            for (int i = 0; i < count - 1; i++)
            {
                string line = uidLines[i];
                if (line.Length == 0)
                {
                    continue;
                }

                if (line[0] == '.')
                {
                    break;
                }

                // A UIDL line is matched to the LIST entry at the same position, and extra lines
                // raise an error. The pairing is correct only if mailAddresses held no entries
                // before the LIST loop.
                if (i >= mailCount)
                {
                    throw new MailException("0", response);
                }

                int sep = line.IndexOfAny(" \t".ToCharArray());
                if (sep == -1)
                {
                    throw new MailException("", response);
                }

                string uid = line.Substring(sep + 1).Trim(" \t\r\n".ToCharArray());
                MailInfo pMailInfo = mailAddresses[i];
                // POP3 reports no flags, so every listed message is marked read and not deleted.
                pMailInfo.Read = true;
                pMailInfo.Deleted = false;
                pMailInfo.UIDL = uid;
            }
        }
    }
}
