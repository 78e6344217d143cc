/*
 * Bridges the client's Task-based mail operations to Windows Runtime async actions and operations,
 * and turns an IMAP ENVELOPE string into raw header bytes. Each public async member wraps one
 * internal Task method in AsyncInfo.Run, so WinRT callers get an IAsyncAction or IAsyncOperation
 * while the internal method does the actual work. EnvelopeToMailData splits the envelope into its
 * fields and runs the address fields through ParseAddressList. ParseAddressList formats each
 * address structure with FormatAddress, and the resulting CRLF-terminated header lines are encoded
 * as UTF-8. FormatImapDate builds day-MON-yyyy text in the IMAP date form.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// AsyncInfo.Run hands the lambda a cancellation token, but the token is not forwarded, so
        /// the inner task runs without it; the WinRT action completes when the returned task does.
        /// The same pattern repeats in each lambda wrapper below. This overload passes the date
        /// along to AppendFullAsync.
        /// </summary>
        public Windows.Foundation.IAsyncAction AppendExAsync(MailFolder folder, [ReadOnlyArray()] Byte[] data, String flags, DateTimeOffset dt)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) => {
                    Task a = AppendFullAsync(folder, data, flags, dt);
                    return a;
                }
            );
        }

        /// <summary>
        /// Same as the overload above but without a date, so it routes to AppendWithFlagsAsync
        /// instead of AppendFullAsync.
        /// </summary>
        public Windows.Foundation.IAsyncAction AppendExAsync(MailFolder folder, [ReadOnlyArray()] Byte[] data, String flags)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) => {
                Task a = AppendWithFlagsAsync(folder, data, flags);
                return a;
            }
            );
        }

        public Windows.Foundation.IAsyncAction MoveAsync(MailInfo info, MailFolder destFolder)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) => {
                    Task a = MoveMailAsync(info, destFolder);
                    return a;
                }
            );
        }

        public Windows.Foundation.IAsyncAction CopyAsync(MailInfo info, MailFolder destFolder)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) => {
                    Task a = CopyMailAsync(info, destFolder);
                    return a;
                }
            );
        }

        public Windows.Foundation.IAsyncAction RenameFolderAsync(MailFolder folder, String newName)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) => {
                    Task a = RenameFolderInternalAsync(folder, newName);
                    return a;
                }
            );
        }

        /// <summary>
        /// Uses the generic AsyncInfo.Run overload, so the MailFolder the inner task produces
        /// becomes the operation's result.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<MailFolder> CreateFolderAsync(MailFolder root, String folderName)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) => {
                    Task<MailFolder> a = CreateFolderInternalAsync(root, folderName);
                    return a;
                }
            );
        }

        public Windows.Foundation.IAsyncAction DeleteFolderAsync(MailFolder folder)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) => {
                    Task a = DeleteFolderInternalAsync(folder);
                    return a;
                }
            );
        }

        public Windows.Foundation.IAsyncAction SubscribeFolderAsync(MailFolder folder)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) => {
                    Task a = SubscribeFolderInternalAsync(folder);
                    return a;
                }
            );
        }

        public Windows.Foundation.IAsyncAction UnsubscribeFolderAsync(MailFolder folder)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) => {
                    Task a = UnsubscribeFolderInternalAsync(folder);
                    return a;
                }
            );
        }

        /// <summary>
        /// The condition string is handed unchanged to SearchMailInternalAsync; any parsing or
        /// validation happens there.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<IList<MailInfo>> SearchMailAsync(String condition)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) => {
                    Task<IList<MailInfo>> a = SearchMailInternalAsync(condition);
                    return a;
                }
            );
        }

        public Windows.Foundation.IAsyncOperation<IList<MailInfo>> GetMailInfosAsync()
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) =>
            {
                Task<IList<MailInfo>> a = GetMailInfosInternalAsync();
                return a;
            }
            );
        }

        /// <summary>
        /// Builds only a header block with no body. Each non-empty, non-NIL envelope field becomes
        /// one header line, and the result ends with a blank line, so it can stand as a message
        /// with an empty body. A null Envelope fails at Trim with a NullReferenceException.
        /// </summary>
        public static Byte[] EnvelopeToMailData([System.Runtime.InteropServices.In] String Envelope)
        {
            // Trim removes any run of '(', ')', space, tab, CR and LF from both ends, not just one
            // enclosing pair. This strips the outer envelope parentheses before the text is split
            // into top-level items.
            string[] arrItems = SplitArguments(Envelope.Trim("() \t\r\n".ToCharArray()));
            // Ten items are required because the fields are read by fixed position in IMAP
            // ENVELOPE order: date, subject, from, sender, reply-to, to, cc, bcc, in-reply-to,
            // message-id. Any extra items are ignored.
            if (arrItems.Length < 10)
            {
                throw new Exception("Invalid Envelope String!");
            }

            String date = arrItems[0].Trim("\"".ToCharArray());
            String subject = arrItems[1].Trim("\"".ToCharArray());
            // From, Sender and Reply-To pass true, so only the first address of each list is kept;
            // To, Cc and Bcc pass false and keep every address.
            String from = ParseAddressList(arrItems[2], true);
            String sender = ParseAddressList(arrItems[3], true);
            String replyTo = ParseAddressList(arrItems[4], true);
            String to = ParseAddressList(arrItems[5], false);
            String cc = ParseAddressList(arrItems[6], false);
            String bcc = ParseAddressList(arrItems[7], false);
            String inReplyTo = arrItems[8].Trim("\"".ToCharArray());
            String messageID = arrItems[9].Trim("\"".ToCharArray());


            // Each header below is written only when its value is non-empty and not the IMAP NIL
            // atom, compared case-insensitively, so absent fields leave no empty header lines.
            StringBuilder sbHeader = new StringBuilder();

            //check date;
            if (date.Length > 0 && String.Compare(date, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sbHeader.Append("Date: ");
                sbHeader.Append(date);
                sbHeader.Append("\r\n");
            }

            if (subject.Length > 0 && String.Compare(subject, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sbHeader.Append("Subject: ");
                sbHeader.Append(subject);
                sbHeader.Append("\r\n");
            }

            if (from.Length > 0 && String.Compare(from, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sbHeader.Append("From: ");
                sbHeader.Append(from);
                sbHeader.Append("\r\n");
            }

            if (sender.Length > 0 && String.Compare(sender, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sbHeader.Append("Sender: ");
                sbHeader.Append(sender);
                sbHeader.Append("\r\n");
            }

            if (replyTo.Length > 0 && String.Compare(replyTo, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sbHeader.Append("Reply-To: ");
                sbHeader.Append(replyTo);
                sbHeader.Append("\r\n");
            }

            if (to.Length > 0 && String.Compare(to, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sbHeader.Append("To: ");
                sbHeader.Append(to);
                sbHeader.Append("\r\n");
            }

            if (cc.Length > 0 && String.Compare(cc, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sbHeader.Append("Cc: ");
                sbHeader.Append(cc);
                sbHeader.Append("\r\n");
            }

            if (bcc.Length > 0 && String.Compare(bcc, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sbHeader.Append("Bcc: ");
                sbHeader.Append(bcc);
                sbHeader.Append("\r\n");
            }

            if (inReplyTo.Length > 0 && String.Compare(inReplyTo, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sbHeader.Append("In-Reply-To: ");
                sbHeader.Append(inReplyTo);
                sbHeader.Append("\r\n");
            }

            if (messageID.Length > 0 && String.Compare(messageID, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sbHeader.Append("Message-ID: ");
                sbHeader.Append(messageID);
                sbHeader.Append("\r\n");
            }

            // The double CRLF ends the header section. MIME-Version is added even when every other
            // field was NIL.
            sbHeader.Append("MIME-Version: 1.0\r\n\r\n");
            return System.Text.Encoding.UTF8.GetBytes(sbHeader.ToString());
        }

        /// <summary>
        /// Turns one envelope address-list item into header text. With bAll true it returns only
        /// the first formatted address. With false it joins all formatted addresses, dropping any
        /// that FormatAddress returns as empty.
        /// </summary>
        private static String ParseAddressList(String strItem, bool bAll)
        {
            string strItemTrim = strItem.Trim(" \t".ToCharArray());
            string strFirstItem = strItemTrim;

            if (strItemTrim.Length == 0)
            {
                return strItemTrim;
            }

            // A list arrives as a parenthesized group of address structures, for example (("N" NIL
            // "u" "h")). When the first non-blank character after the opening '(' is another '(',
            // the outer layer is peeled; otherwise the text is used as is.
            if (strItemTrim[0] == '(')
            {
                // start index
                int i = 1;
                for (; i < strItemTrim.Length; i++)
                {
                    if (strItemTrim[i] == ' ' || strItemTrim[i] == '\t')
                    {
                        continue;
                    }
                    else if (strItemTrim[i] == '(')
                    {
                        // Tracing the example: i is 1, so the substring starts at the inner '('
                        // and gives ("N" NIL "u" "h")). Cutting at the last ')' then leaves ("N"
                        // NIL "u" "h"). If no ')' is found, the substring from i is kept.
                        strFirstItem = strFirstItem.Substring(i);
                        int pos = strFirstItem.LastIndexOf(")");
                        if (pos < 0)
                        {
                            break;
                        }

                        strFirstItem = strFirstItem.Substring(0, pos);
                        break;
                    }
                    else
                    {
                        break;
                    }
                }
            }

            // Each entry of the split is treated as one address structure. An empty split returns
            // the peeled text unformatted.
            String[] arrItem = SplitArguments(strFirstItem);
            if (arrItem.Length == 0)
            {
                return strFirstItem;
            }

            if (bAll)
            {
                return FormatAddress(arrItem[0]);
            }

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < arrItem.Length; i++)
            {
                String address = FormatAddress(arrItem[i]);

                if (address.Length > 0)
                {
                    sb.Append(address);
                    // Addresses are separated by a comma, CRLF and a tab, which folds a long To or
                    // Cc header onto continuation lines.
                    sb.Append(",\r\n\t");
                }
            }

            // Trim strips the separator left after the last address; a kept address always starts
            // with a quote or '<', so nothing is lost at the front. With no valid addresses the
            // result is empty, and EnvelopeToMailData then omits the header.
            return sb.ToString().Trim(",\r\n\t".ToCharArray());
        }

        /// <summary>
        /// Formats one IMAP address structure, whose fields are display name, source route, mailbox
        /// and host; the route at index 1 is ignored. Returns an empty string for NIL, for fewer
        /// than four fields, or for a NIL host, which also drops IMAP group start and end markers.
        /// </summary>
        private static String FormatAddress(String address)
        {
            String strAddress = address.Trim("() \t".ToCharArray());

            if (String.Compare(strAddress, "NIL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "";
            }

            String[] arrAddr = SplitArguments(strAddress);
            if (arrAddr.Length < 4)
            {
                return "";
            }

            String pre = arrAddr[0].Trim("\"".ToCharArray());
            String name = arrAddr[2].Trim("\"".ToCharArray());
            String host = arrAddr[3].Trim("\"".ToCharArray());

            if (String.Compare(host, "NIL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "";
            }

            if (String.Compare(pre, "NIL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                pre = "";
            }

            // A NIL or empty display name gives the bare form, so (NIL NIL "u" "h") becomes <u@h>,
            // while ("N" NIL "u" "h") becomes "N" <u@h>.
            if (pre.Length > 0)
            {
                return String.Format("\"{0}\" <{1}@{2}>", pre, name, host);
            }
            else
            {
                return String.Format("<{0}@{1}>", name, host);
            }
        }

        /// <summary>
        /// Only clears the authenticated flag; nothing is fetched here.
        /// </summary>
        public void RefreshMailInfos()
        {
            authenticated = false;
        }

        /// <summary>
        /// GetCountAsync is passed as a method group, so unlike the lambda wrappers it receives the
        /// cancellation token that AsyncInfo.Run supplies.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<int> GetMailCountAsync()
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run<int>(GetCountAsync);
        }

        public Windows.Foundation.IAsyncAction RefreshFolderUIDAsync(MailFolder oFolder)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run((token) =>
            {
                Task a = RefreshFolderUidInternalAsync(oFolder);
                return a;
            }
            );
        }

        /// <summary>
        /// Month runs from 1 to 12, so Month - 1 indexes the upper-case abbreviation table. The day
        /// is not padded while the year is padded to four digits: day 5 prints as 5, month 3 maps
        /// to MAR, and year 987 prints as 0987.
        /// </summary>
        private String FormatImapDate(DateTimeOffset dateTime)
        {
            String[] arrMonth = new String[] {
                "JAN",
                "FEB",
                "MAR",
                "APR",
                "MAY",
                "JUN",
                "JUL",
                "AUG",
                "SEP",
                "OCT",
                "NOV",
                "DEC"
            };

            return String.Format("{0}-{1}-{2}", dateTime.Day, arrMonth[dateTime.Month - 1], dateTime.Year.ToString("d4"));
        }

        /// <summary>
        /// QuitAsync2 is passed as a method group and so receives the cancellation token, unlike
        /// the lambda wrappers.
        /// </summary>
        public Windows.Foundation.IAsyncAction LogoutAsync()
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(QuitAsync2);
        }
    }
}
