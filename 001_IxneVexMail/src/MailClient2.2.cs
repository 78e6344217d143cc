/*
 * Exposes the mail client's operations as Windows Runtime async actions and operations, and turns
 * an IMAP-style ENVELOPE string into raw header bytes. Each public async method wraps a matching
 * internal task with AsyncInfo.Run. For headers, EnvelopeToMailData splits the envelope into ten
 * positional fields. It sends the six address fields through ParseAddressList, which hands each
 * address to FormatAddress, and writes each field that is present as a header line. ReConnectAsync
 * relies on Close running before ConnectAsync is called with the stored connectionSettings.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Collections.Generic;
using System.Text;
using Windows.Foundation;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        public Windows.Foundation.IAsyncAction CopyAsync(MailInfo info, MailFolder destFolder)
        {
            // The cancellation token supplied by AsyncInfo.Run is never passed on, here or in the
            // other wrappers, so cancelling the returned action does not reach the internal task.
            return AsyncInfo.Run(token => CopyMailInternalAsync(info, destFolder));
        }

        public Windows.Foundation.IAsyncAction RenameFolderAsync(MailFolder folder, String newName)
        {
            return AsyncInfo.Run(token => RenameFolderInternalAsync(folder, newName));
        }

        public Windows.Foundation.IAsyncOperation<MailFolder> CreateFolderAsync(MailFolder root, String folderName)
        {
            return AsyncInfo.Run<MailFolder>(token => CreateFolderInternalAsync(root, folderName));
        }

        public Windows.Foundation.IAsyncAction DeleteFolderAsync(MailFolder folder)
        {
            return AsyncInfo.Run(token => DeleteFolderInternalAsync(folder));
        }

        public Windows.Foundation.IAsyncAction SubscribeFolderAsync(MailFolder folder)
        {
            return AsyncInfo.Run(token => SubscribeFolderInternalAsync(folder));
        }

        public Windows.Foundation.IAsyncAction UnsubscribeFolderAsync(MailFolder folder)
        {
            return AsyncInfo.Run(token => UnsubscribeFolderInternalAsync(folder));
        }

        public Windows.Foundation.IAsyncOperation<System.Collections.Generic.IList<MailInfo>> SearchMailAsync(String condition)
        {
            return AsyncInfo.Run<System.Collections.Generic.IList<MailInfo>>(token => SearchMailInternalAsync(condition));
        }

        public Windows.Foundation.IAsyncOperation<System.Collections.Generic.IList<MailInfo>> GetMailInfosAsync()
        {
            return AsyncInfo.Run<System.Collections.Generic.IList<MailInfo>>(token => GetMailInfosInternalAsync());
        }

        /// <summary>
        /// Gives an empty string for blank input. With first set, it returns only the first
        /// address, formatted; otherwise it returns every non-empty formatted address, joined by a
        /// comma, CRLF and tab so that the header value folds onto continuation lines.
        /// </summary>
        private static string ParseAddressList(string src, bool first)
        {
            String szSrc = src.Trim(" \t".ToCharArray());

            if (szSrc.Length == 0)
            {
                return szSrc;
            }

            // Unwraps a nested list such as ((a)(b)): it skips blanks after the outer '(', and if
            // another '(' follows, it keeps the text from there up to but not including the last
            // ')'. For ((x)) this leaves (x). Any other shape is left unchanged.
            if (szSrc.ToCharArray()[0] == '(')
            {
                int iPos = 1;
                while (true)
                {
                    if (iPos >= szSrc.Length)
                    {
                        break;
                    }

                    if (szSrc.ToCharArray()[iPos] == ' ' || szSrc.ToCharArray()[iPos] == '\t')
                    {
                        iPos++;
                        continue;
                    }

                    if (szSrc.ToCharArray()[iPos] != '(')
                    {
                        break;
                    }

                    szSrc = szSrc.Substring(iPos);
                    int iPos2 = szSrc.LastIndexOf(")");
                    // With no closing parenthesis the text is kept from the inner '(' onward,
                    // without cutting.
                    if (iPos2 == -1)
                    {
                        break;
                    }
                    szSrc = szSrc.Substring(0, iPos2);
                    break;
                }
            };

            String[] addresses = SplitTokens(szSrc);
            // When SplitTokens yields nothing, the trimmed text itself is returned rather than an
            // empty string.
            if (addresses.Length == 0)
            {
                return szSrc;
            }

            if(first)
            {
                return FormatAddress(addresses[0]);
            }

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < addresses.Length; i++)
            {
                String tempAddr = FormatAddress(addresses[i]);
                if (tempAddr.Length > 0)
                {
                    sb.Append(tempAddr);
                    sb.Append(",\r\n\t");
                }
            };

            // Trim removes the separator left after the last address. It is safe at the start too,
            // because each formatted address begins with a quote or '<'.
            return sb.ToString().Trim(",\r\n\t".ToCharArray());
        }

        /// <summary>
        /// Turns one parenthesised address into display form, or into an empty string when it
        /// cannot. The text needs at least four tokens: token 0 is the display name, 2 the mailbox
        /// and 3 the host, while token 1 is ignored. For example "Ann" NIL "mbox" "host" gives
        /// "Ann" &lt;mbox@host&gt;, and a NIL name gives just &lt;mbox@host&gt;.
        /// </summary>
        private static string FormatAddress(string src)
        {
            String szSrc = src.Trim("() \t".ToCharArray());
            if (String.Compare(szSrc, "NIL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "";
            }

            String[] parts = SplitTokens(szSrc);
            if (parts.Length < 4)
            {
                return "";
            }

            String szDispName = parts[0].Trim('\"');
            String szEmailName = parts[2].Trim('\"');
            String szHost = parts[3].Trim('\"');

            // An address whose host is NIL produces no output, whatever its name and mailbox hold.
            if (String.Compare(szHost, "NIL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "";
            }

            if (String.Compare(szDispName, "NIL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                szDispName = "";
            }

            if (szDispName.Length > 0)
            {
                return "\"" + szDispName + "\" <" + szEmailName + "@" + szHost + ">";
            }
            else
            {
                return "<" + szEmailName + "@" + szHost + ">";
            }
        }

        /// <summary>
        /// Builds a header-only message from the envelope. Tokens are read by position: date,
        /// subject, from, sender, reply-to, to, cc, bcc, in-reply-to and message-id. Any tokens
        /// after the tenth are ignored.
        /// </summary>
        public static byte[] EnvelopeToMailData([In] String Envelope)
        {
            String[] lstResults = SplitTokens(Envelope.Trim("() \t\r\n".ToCharArray()));
            // Fewer than ten tokens cannot be mapped by position, so a plain Exception is thrown
            // instead of returning partial headers.
            if (lstResults.Length < 10)
            {
                throw new Exception("Invalid Envelope String!");
            }

            String szDate = lstResults[0].Trim('\"');
            String szSubject = lstResults[1].Trim('\"');
            // From, Sender and Reply-To keep only their first address, while To, Cc and Bcc keep
            // them all.
            String szFrom = ParseAddressList(lstResults[2], true);
            String szSender = ParseAddressList(lstResults[3], true);
            String szReplyTo = ParseAddressList(lstResults[4], true);
            String szTo = ParseAddressList(lstResults[5], false);
            String szCc = ParseAddressList(lstResults[6], false);
            String szBcc = ParseAddressList(lstResults[7], false);
            String szInReplyTo = lstResults[8].Trim('\"');
            String szMessageID = lstResults[9].Trim('\"');

            StringBuilder sb = new StringBuilder();

            // Each header is written only when its value is non-empty and not NIL. A missing field
            // therefore drops that header line rather than writing an empty one.
            if (szDate.Length > 0 && String.Compare(szDate, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("Date: ");
                sb.Append(szDate);
                sb.Append("\r\n");
            }

            if (szSubject.Length > 0 && String.Compare(szSubject, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("Subject: ");
                sb.Append(szSubject);
                sb.Append("\r\n");
            }

            if (szFrom.Length > 0 && String.Compare(szFrom, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("From: ");
                sb.Append(szFrom);
                sb.Append("\r\n");
            }

            if (szSender.Length > 0 && String.Compare(szSender, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("Sender: ");
                sb.Append(szSender);
                sb.Append("\r\n");
            }

            if (szReplyTo.Length > 0 && String.Compare(szReplyTo, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("Reply-To: ");
                sb.Append(szReplyTo);
                sb.Append("\r\n");
            }

            if (szTo.Length > 0 && String.Compare(szTo, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("To: ");
                sb.Append(szTo);
                sb.Append("\r\n");
            }

            if (szCc.Length > 0 && String.Compare(szCc, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("Cc: ");
                sb.Append(szCc);
                sb.Append("\r\n");
            }

            if (szBcc.Length > 0 && String.Compare(szBcc, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("Bcc: ");
                sb.Append(szBcc);
                sb.Append("\r\n");
            }

            if (szInReplyTo.Length > 0 && String.Compare(szInReplyTo, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("In-Reply-To: ");
                sb.Append(szInReplyTo);
                sb.Append("\r\n");
            }

            if (szMessageID.Length > 0 && String.Compare(szMessageID, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("Message-ID: ");
                sb.Append(szMessageID);
                sb.Append("\r\n");
            }

            // The extra CRLF ends the header block with a blank line, so the bytes read as a
            // complete message with an empty body.
            sb.Append("MIME-Version: 1.0\r\n\r\n");

            string result = sb.ToString();
            return System.Text.Encoding.UTF8.GetBytes(result);
        }

        /// <summary>
        /// Only clears isDisposed; no mail data is reloaded here.
        /// </summary>
        public void RefreshMailInfos()
        {
            isDisposed = false;
        }

        public Windows.Foundation.IAsyncOperation<int> GetMailCountAsync()
        {
            return AsyncInfo.Run<int>(token => LoadMailCountAsync());
        }

        public Windows.Foundation.IAsyncAction RefreshFolderUIDAsync(MailFolder oFolder)
        {
            return AsyncInfo.Run(token => RefreshFolderUIDInternalAsync(oFolder));
        }

        /// <summary>
        /// Produces day-MON-year: the day is unpadded, the month is indexed Month-1 into the
        /// uppercase table, and the year always has four digits. For example day 5 and month 3 give
        /// 5-MAR-, and a year of 987 is written 0987.
        /// </summary>
        private string FormatEnvelopeDate(DateTimeOffset d)
        {
            string[] astrMonth = new String[] { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
            return String.Format("{0}-{1}-{2}", d.Day, astrMonth[d.Month - 1], d.Year.ToString("d4"));
        }

        public Windows.Foundation.IAsyncAction LogoutAsync()
        {
            return AsyncInfo.Run(token => LogoutInternalAsync());
        }

        public Windows.Foundation.IAsyncAction UndeleteAsync(MailInfo info)
        {
            return AsyncInfo.Run(token => UndeleteInternalAsync(info));
        }

        public Windows.Foundation.IAsyncAction MarkAsReadAsync(MailInfo info, Boolean read)
        {
            return AsyncInfo.Run(token => MarkAsReadInternalAsync(info, read));
        }

        public Windows.Foundation.IAsyncAction ChangeMailFlagsAsync(MailInfo info, String flags)
        {
            return AsyncInfo.Run(token => ChangeMailFlagsInternalAsync(info, flags));
        }

        public Windows.Foundation.IAsyncAction ExpungeAsync()
        {
            return AsyncInfo.Run(token => ExpungeInternalAsync());
        }

        public Windows.Foundation.IAsyncAction QuitAsync()
        {
            return AsyncInfo.Run(token => QuitInternalAsync());
        }

        public Windows.Foundation.IAsyncAction ResetAsync()
        {
            return AsyncInfo.Run(token => ResetInternalAsync());
        }

        public Windows.Foundation.IAsyncAction ReConnectAsync()
        {
            // Close runs at once on the calling thread, before the returned action starts. The new
            // connection reuses connectionSettings from the earlier connect.
            Close();
            return ConnectAsync(connectionSettings);
        }
    }
}
