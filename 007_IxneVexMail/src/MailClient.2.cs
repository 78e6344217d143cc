/*
 * Exposes mail-client operations to Windows Runtime callers by wrapping internal Start and
 * dispatch tasks in AsyncInfo.Run, so each public method returns an IAsyncAction or
 * IAsyncOperation. It also turns an IMAP ENVELOPE string into a block of RFC-style header lines,
 * encoded as UTF-8. EnvelopeToMailData splits the envelope into fields and sends each address
 * field through FormatAddressField. FormatAddressField then sends each mailbox through
 * FormatMailbox. FormatImapDate builds the day-month-year text that IMAP date criteria use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;

namespace IxneVexMail
{
    internal sealed partial class MailClient : ClientBase
    {
        /// <summary>
        /// ReadOnlyArray marks the byte array as input-only for the Windows Runtime projection, so
        /// callers pass the message bytes in and get nothing back through the array.
        /// </summary>
        public IAsyncAction AppendExAsync(MailFolder folder, [ReadOnlyArray] byte[] data, string flags)
        {
            // AsyncInfo.Run adapts the awaited Task into a Windows Runtime action, so an exception
            // thrown by StartAppend shows up to the caller as a failed action.
            return AsyncInfo.Run(async (token) =>
            {
                await StartAppend(folder, data, flags);
            });
        }
        public IAsyncAction MoveAsync(MailInfo info, MailFolder destFolder)
        {
            return AsyncInfo.Run(async (token) =>
            {
                await StartMove(info, destFolder);
            });
        }
        public IAsyncAction CopyAsync(MailInfo info, MailFolder destFolder)
        {
            return AsyncInfo.Run(async (token) =>
            {
                await StartCopy(info, destFolder);
            });
        }
        public IAsyncAction RenameFolderAsync(MailFolder folder, string newName)
        {
            return AsyncInfo.Run(async (token) =>
            {
                await StartRenameFolder(folder, newName);
            });
        }
        /// <summary>
        /// The MailFolder that StartCreateFolder yields is passed through as the result of the
        /// operation.
        /// </summary>
        public IAsyncOperation<MailFolder> CreateFolderAsync(MailFolder root, string folderName)
        {
            return AsyncInfo.Run(async (token) =>
            {
                return await StartCreateFolder(root, folderName);
            });
        }
        public IAsyncAction DeleteFolderAsync(MailFolder folder)
        {
            return AsyncInfo.Run(async (token) =>
            {
                await StartDeleteFolder(folder);
            });
        }
        public IAsyncAction SubscribeFolderAsync(MailFolder folder)
        {
            return AsyncInfo.Run(async (token) =>
            {
                await StartSubscribeFolder(folder);
            });
        }
        public IAsyncAction UnsubscribeFolderAsync(MailFolder folder)
        {
            return AsyncInfo.Run(async (token) =>
            {
                await StartUnsubscribeFolder(folder);
            });
        }
        /// <summary>
        /// The condition string goes to StartSearchMail unchanged, and the matching MailInfo list
        /// is that call's result.
        /// </summary>
        public IAsyncOperation<IList<MailInfo>> SearchMailAsync(string condition)
        {
            return AsyncInfo.Run(async (token) =>
            {
                return await StartSearchMail(condition);
            });
        }
        public IAsyncOperation<IList<MailInfo>> GetMailInfosAsync()
        {
            // The method group is passed directly, so GetAttachmentsAsync must take a
            // CancellationToken and return a Task of IList<MailInfo>.
            return AsyncInfo.Run<IList<MailInfo>>(GetAttachmentsAsync);
        }
        /// <summary>
        /// Removes parentheses and whitespace from both ends, splits the rest into arguments, and
        /// maps the first ten to Date, Subject, From, Sender, Reply-To, To, Cc, Bcc, In-Reply-To
        /// and Message-ID in that order. A header is written only when its value is non-empty and
        /// is not NIL in any letter case.
        /// </summary>
        public static byte[] EnvelopeToMailData([In] string Envelope)
        {
            var strs = SplitArguments(Envelope.Trim("() \t\r\n".ToCharArray()));

            // Fewer than ten fields throws. Any fields after the tenth are ignored.
            if (strs.Length < 10)
            {
                throw new Exception("Invalid Envelope String!");
            }

            // Only the quotes at the two ends are removed, so a subject such as "Hi" becomes Hi
            // and any inner quotes stay.
            var sDate = (strs[0].Trim("\"".ToCharArray()));
            var sSubject = (strs[1].Trim("\"".ToCharArray()));
            var sFrom = FormatAddressField(strs[2], true);
            var sSender = FormatAddressField(strs[3], true);
            var sReplyTo = FormatAddressField(strs[4], true);
            var sTo = FormatAddressField(strs[5], false);
            var sCc = FormatAddressField(strs[6], false);
            var sBcc = FormatAddressField(strs[7], false);
            var sInreplyTo = (strs[8].Trim("\"".ToCharArray()));
            var sMesssagID = (strs[9].Trim("\"".ToCharArray()));

            StringBuilder sb = new StringBuilder();

            if (string.Compare(sDate, "NIL", StringComparison.OrdinalIgnoreCase) != 0 && sDate.Length > 0)
            {
                sb.Append("Date: ");
                sb.Append(sDate);
                sb.Append("\r\n");
            }

            if (sSubject.Length > 0 && string.Compare(sSubject, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("Subject: ");
                sb.Append(sSubject);
                sb.Append("\r\n");
            }

            if (sFrom.Length > 0 && string.Compare(sFrom, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("From: ");
                sb.Append(sFrom);
                sb.Append("\r\n");
            }

            if (sSender.Length > 0 && string.Compare(sSender, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("Sender: ");
                sb.Append(sSender);
                sb.Append("\r\n");
            }

            if (sReplyTo.Length > 0 && string.Compare(sReplyTo, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("Reply-To: ");
                sb.Append(sReplyTo);
                sb.Append("\r\n");
            }

            if (sTo.Length > 0 && string.Compare(sTo, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("To: ");
                sb.Append(sTo);
                sb.Append("\r\n");
            }

            if (sCc.Length > 0 && string.Compare(sCc, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("Cc: ");
                sb.Append(sCc);
                sb.Append("\r\n");
            }

            if (sBcc.Length > 0 && string.Compare(sBcc, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("Bcc: ");
                sb.Append(sBcc);
                sb.Append("\r\n");
            }

            if (sInreplyTo.Length > 0 && string.Compare(sInreplyTo, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("In-Reply-To: ");
                sb.Append(sInreplyTo);
                sb.Append("\r\n");
            }

            if (sMesssagID.Length > 0 && string.Compare(sMesssagID, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                sb.Append("Message-ID: ");
                sb.Append(sMesssagID);
                sb.Append("\r\n");
            }

            // This line is always written and the blank line ends the header block. An envelope
            // whose fields are all NIL therefore still yields one MIME-Version header.
            sb.Append("MIME-Version: 1.0\r\n\r\n");
            return Encoding.UTF8.GetBytes(sb.ToString());
        }
        /// <summary>
        /// Returns an empty or blank field unchanged. Otherwise it strips one outer list layer and
        /// formats either the first mailbox or all of them.
        /// </summary>
        private static string FormatAddressField(string adds, bool bOnlyOne)
        {
            // remove outer '(' and ')' 
            var sAdds = adds.Trim(" \t".ToCharArray());

            if (sAdds.Length == 0)
            {
                return sAdds;
            }

            var cursor = (BufferCursor)sAdds;
            // Unwrapping happens only when the value starts with '(' and the next non-blank
            // character is another '('. A bare NIL skips this and goes straight to splitting.
            if (cursor.Current == '(')
            {
                cursor++;
                while (!cursor.IsAtEnd)
                {
                    if (cursor.Current == ' ' || cursor.Current == '\t')
                    {
                        cursor++;
                        continue;
                    }

                    if (cursor.Current == '(')
                    {
                        // For ((NIL NIL "a" "b")), the text is cut from the inner '(' and then up
                        // to its last ')', which leaves (NIL NIL "a" "b") as a single mailbox list
                        // for SplitArguments.
                        sAdds = sAdds.Substring(cursor.Position);
                        int iPos1 = sAdds.LastIndexOf(")");
                        if (iPos1 != -1) sAdds = sAdds.Substring(0, iPos1);
                    }
                    break;
                }
            }

            var strs = SplitArguments(sAdds);

            // If splitting yields nothing, the trimmed text itself is returned.
            if (strs.Length == 0)
            {
                return sAdds;
            }

            if (bOnlyOne)
            {
                return FormatMailbox(strs[0]);
            }

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < strs.Length; i++)
            {
                var adds2 = FormatMailbox(strs[i]);
                // Mailboxes that FormatMailbox rejects, such as NIL or a group marker with a NIL
                // host, are dropped and leave no separator.
                if (adds2.Length <= 0)
                {
                    continue;
                }

                sb.Append(adds2);
                // A comma, a line break and a tab fold each address onto its own continuation
                // line.
                sb.Append(",\r\n\t");
            }

            // Removes the trailing separator. A formatted mailbox starts with a quote or '<', so
            // the trim does not eat into the first address.
            return sb.ToString().Trim(",\r\n\t".ToCharArray());
        }
        private static string FormatMailbox(string add)
        {
            var data = add.Trim("() \t".ToCharArray());

            if (string.Compare(data, "NIL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "";
            }

            var adds = SplitArguments(data);
            // Fewer than four parts gives an empty result, and callers treat that as no address.
            if (adds.Length < 4)
            {
                return "";
            }

            var sDispName = adds[0].Trim("\"".ToCharArray());
            var sEmailID = adds[2].Trim("\"".ToCharArray());
            var sHost = adds[3].Trim("\"".ToCharArray());
            // A NIL host returns an empty string, so no address with a dangling @ is ever written.
            if (string.Compare(sHost, "NIL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "";
            }

            // A NIL display name falls back to the bare form <mailbox@host>.
            if (string.Compare(sDispName, "NIL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                sDispName = "";
            }

            if (sDispName.Length > 0)
            {
                return String.Format("\"{0}\" <{1}@{2}>", sDispName, sEmailID, sHost);
            }
            else
            {
                return String.Format("<{0}@{1}>", sEmailID, sHost);
            }
        }
        public void RefreshMailInfos()
        {
            // Only clears autoLogin. Nothing is fetched or refreshed in this method.
            autoLogin = false;
        }

        public IAsyncOperation<int> GetMailCountAsync()
        {
            // DispatchByProtocolAsync must accept a CancellationToken and produce the integer
            // count.
            return AsyncInfo.Run<int>(DispatchByProtocolAsync);
        }
        public IAsyncAction RefreshFolderUIDAsync(MailFolder oFolder)
        {
            return AsyncInfo.Run(async (token) =>
            {
                await StartRefreshFolderUid(oFolder);
            });
        }

        /// <summary>
        /// Date.Month runs from 1 to 12, so Month - 1 indexes the twelve-entry table. The day is
        /// not zero-padded, and the year is padded to four digits.
        /// </summary>
        private string FormatImapDate(DateTimeOffset date)
        {
            var month = new string[] { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
            string sImapDate = String.Format("{0}-{1}-{2}", date.Day, month[date.Month - 1], date.Year.ToString("d4"));
            return sImapDate;
        }
        public IAsyncAction LogoutAsync()
        {
            // DisconnectAsync is passed as a method group, so it must take a CancellationToken and
            // return a Task.
            return AsyncInfo.Run(DisconnectAsync);
        }
        public IAsyncAction UndeleteAsync(MailInfo info)
        {
            return AsyncInfo.Run(async (token) =>
            {
                await StartUndeleteCore(info);
            });
        }
    }
}
