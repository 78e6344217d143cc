/*
 * Exposes the client's mail operations as Windows Runtime async objects and rebuilds header bytes
 * from an IMAP ENVELOPE string. Each public async method copies its arguments into locals and
 * hands a lambda to AsyncInfo.Run, which calls a matching core or helper method and turns its
 * result into an IAsyncAction or IAsyncOperation. Only GetMailInfosAsync, GetMailCountAsync and
 * LogoutAsync pass the cancellation token on; the other wrappers ignore it. EnvelopeToMailData
 * splits the envelope into ten fields and passes the address fields through ParseAddressList,
 * which uses FormatAddress for each address.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Windows.Foundation;

namespace IxneVexMail
{
    public sealed partial class MailClient : MailClientBase
    {
        #region NativeDelimited

        /// <summary>
        /// Passes DateTimeOffset.MinValue as the date argument, so callers of this wrapper cannot
        /// choose a date for the appended message.
        /// </summary>
        public IAsyncAction AppendExAsync(MailFolder folder, [System.Runtime.InteropServices.WindowsRuntime.ReadOnlyArray] byte[] data, String flags)
        {
            MailFolder targetFolder = folder;
            byte[] mailData = data;
            String mailFlags = flags;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
                (cancellationToken) => AppendExCoreAsync(targetFolder, mailData, mailFlags, DateTimeOffset.MinValue));
        }

        public IAsyncAction MoveAsync(MailInfo info, MailFolder folder)
        {
            MailInfo mailInfo = info;
            MailFolder targetFolder = folder;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
                (cancellationToken) => MoveCoreAsync(mailInfo, targetFolder));
        }

        public IAsyncAction CopyAsync(MailInfo info, MailFolder folder)
        {
            MailInfo mailInfo = info;
            MailFolder targetFolder = folder;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
                (cancellationToken) => CopyCoreAsync(mailInfo, targetFolder));
        }

        public IAsyncAction RenameFolderAsync(MailFolder folder, String newName)
        {
            MailFolder targetFolder = folder;
            String folderName = newName;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
                (cancellationToken) => RenameFolderCoreAsync(targetFolder, folderName));
        }

        public IAsyncOperation<MailFolder> CreateFolderAsync(MailFolder parentFolder, String name)
        {
            MailFolder targetFolder = parentFolder;
            String folderName = name;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
                (cancellationToken) => CreateFolderCoreAsync(targetFolder, folderName));
        }

        public IAsyncAction DeleteFolderAsync(MailFolder folder)
        {
            MailFolder targetFolder = folder;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
                (cancellationToken) => DeleteFolderCoreAsync(targetFolder));
        }

        public IAsyncAction SubscribeFolderAsync(MailFolder folder)
        {
            MailFolder targetFolder = folder;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
                (cancellationToken) => SubscribeFolderCoreAsync(targetFolder));
        }

        public IAsyncAction UnsubscribeFolderAsync(MailFolder folder)
        {
            MailFolder targetFolder = folder;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
                (cancellationToken) => UnsubscribeFolderCoreAsync(targetFolder));
        }

        public IAsyncOperation<IList<MailInfo>> SearchMailAsync(String criteria)
        {
            String searchCriteria = criteria;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
                (cancellationToken) => SearchMailCoreAsync(searchCriteria));
        }

        /// <summary>
        /// The token from AsyncInfo.Run reaches GetMessagesAsync, so cancelling the returned
        /// operation is seen by the fetch.
        /// </summary>
        public IAsyncOperation<IList<MailInfo>> GetMailInfosAsync()
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
                (cancellationToken) => GetMessagesAsync(cancellationToken));
        }

        /// <summary>
        /// Builds a header block from an IMAP ENVELOPE, whose fields come in the fixed order date,
        /// subject, from, sender, reply-to, to, cc, bcc, in-reply-to, message-id; throws a plain
        /// Exception if fewer than ten tokens are found.
        /// </summary>
        public static byte[] EnvelopeToMailData([System.Runtime.InteropServices.In]String env)
        {
            // Trim strips every parenthesis and whitespace character from both ends, not just one
            // pair, before SplitTokens divides the list into its fields.
            String[] tokenstring = SplitTokens(env.Trim("() \t\r\n".ToCharArray()));
            if (tokenstring.Length < 10)
            {
                throw new Exception("Invalid Envelope String!");
            }

            String date = tokenstring[0].Trim("\"".ToCharArray());
            String subject = tokenstring[1].Trim("\"".ToCharArray());
            // From, Sender and Reply-To keep only the first address (single = true); To, Cc and
            // Bcc keep every address.
            String from = ParseAddressList(tokenstring[2], true);
            String sender = ParseAddressList(tokenstring[3], true);
            String reply_to = ParseAddressList(tokenstring[4], true);
            String to = ParseAddressList(tokenstring[5], false);
            String cc = ParseAddressList(tokenstring[6], false);
            String bcc = ParseAddressList(tokenstring[7], false);
            String in_reply_to = tokenstring[8].Trim("\"".ToCharArray());
            String message_id = tokenstring[9].Trim("\"".ToCharArray());

            StringBuilder data = new StringBuilder();
            // Each header is written only when its value is non-empty and not the IMAP NIL atom,
            // compared case-insensitively, so absent fields leave no empty header lines.
            if (date.Length > 0 && String.Compare(date, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                data.Append("Date: ");
                data.Append(date);
                data.Append("\r\n");
            }
            if (subject.Length > 0 && String.Compare(subject, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                data.Append("Subject: ");
                data.Append(subject);
                data.Append("\r\n");
            }
            if (from.Length > 0 && String.Compare(from, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                data.Append("From: ");
                data.Append(from);
                data.Append("\r\n");
            }
            if (sender.Length > 0 && String.Compare(sender, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                data.Append("Sender: ");
                data.Append(sender);
                data.Append("\r\n");
            }
            if (reply_to.Length > 0 && String.Compare(reply_to, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                data.Append("Reply-To: ");
                data.Append(reply_to);
                data.Append("\r\n");
            }
            if (to.Length > 0 && String.Compare(to, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                data.Append("To: ");
                data.Append(to);
                data.Append("\r\n");
            }
            if (cc.Length > 0 && String.Compare(cc, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                data.Append("Cc: ");
                data.Append(cc);
                data.Append("\r\n");
            }
            if (bcc.Length > 0 && String.Compare(bcc, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                data.Append("Bcc: ");
                data.Append(bcc);
                data.Append("\r\n");
            }
            if (in_reply_to.Length > 0 && String.Compare(in_reply_to, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                data.Append("In-Reply-To: ");
                data.Append(in_reply_to);
                data.Append("\r\n");
            }
            if (message_id.Length > 0 && String.Compare(message_id, "NIL", StringComparison.OrdinalIgnoreCase) != 0)
            {
                data.Append("Message-ID: ");
                data.Append(message_id);
                data.Append("\r\n");
            }

            // The blank line after MIME-Version ends the header section, so the bytes form a
            // message with headers and an empty body.
            data.Append("MIME-Version: 1.0\r\n\r\n");
            return Encoding.UTF8.GetBytes(data.ToString());
        }

        /// <summary>
        /// Turns one envelope address-list field into header text: an empty field comes back empty,
        /// and a field whose tokens SplitTokens cannot separate comes back as the trimmed input.
        /// </summary>
        static String ParseAddressList(String env, bool single)
        {
            String tmpenv = env.Trim(" \t".ToCharArray());
            if (tmpenv.Length == 0)
            {
                return tmpenv;
            }

            ByteCursor state = (ByteCursor)tmpenv;
            // When the field opens with "(" and, after spaces or tabs, another "(", the text is
            // cut from that inner "(" up to, but not including, the last ")". For example,
            // ((A)(B)) becomes (A)(B), one parenthesised group per address.
            if (state.ch == '(')
            {
                state++;
                while (!state.IsEof)
                {
                    if (state.ch == ' ' || state.ch == '\t')
                    {
                        state++;
                        continue;
                    }

                    if (state.ch != '(')
                    {
                        break;
                    }

                    // state.offset is the position of the inner "(" within tmpenv, so the
                    // Substring drops the outer "(" and any whitespace after it.
                    tmpenv = tmpenv.Substring(state.offset);
                    int pos = tmpenv.LastIndexOf(")");
                    if (pos == -1)
                    {
                        break;
                    }

                    tmpenv = tmpenv.Substring(0, pos);
                    break;
                }
            }

            String[] address_container = SplitTokens(tmpenv);
            if (address_container.Length == 0)
            {
                return tmpenv;
            }

            if (single)
            {
                return FormatAddress(address_container[0]);
            }

            // for multiple 
            StringBuilder address = new StringBuilder();
            // Addresses that FormatAddress rejects return an empty string and are skipped, so they
            // add no stray separator.
            for (int m = 0; m < address_container.Length; m++)
            {
                String one_address = FormatAddress(address_container[m]);
                if (one_address.Length > 0)
                {
                    address.Append(one_address);
                    // The ",\r\n\t" separator puts each further address on a folded continuation
                    // line that starts with a tab.
                    address.Append(",\r\n\t");
                }
            }

            // Trim removes the separator left after the last address; a list with no usable
            // address gives an empty string, which EnvelopeToMailData then omits.
            return address.ToString().Trim(",\r\n\t".ToCharArray());
        }

        /// <summary>
        /// Formats one ENVELOPE address (name, route, mailbox, host). Token [1] is never read, and
        /// NIL input or fewer than four tokens gives an empty string.
        /// </summary>
        static String FormatAddress(String env)
        {
            String tmpenv = env.Trim("() \t".ToCharArray());
            if (String.Compare(tmpenv, "NIL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "";
            }

            String[] tokenstring = SplitTokens(tmpenv);
            if (tokenstring.Length < 4)
            {
                return "";
            }

            String name = tokenstring[0].Trim("\"".ToCharArray());
            String mailbox_name = tokenstring[2].Trim("\"".ToCharArray());
            String host_name = tokenstring[3].Trim("\"".ToCharArray());
            // An address with a NIL host is dropped as a whole, whatever its name or mailbox.
            if (String.Compare(host_name, "NIL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return "";
            }

            if (String.Compare(name, "NIL", StringComparison.OrdinalIgnoreCase) == 0)
            {
                name = "";
            }

            if (name.Length > 0)
            {
                return String.Format("\"{0}\" <{1}@{2}>", name, mailbox_name, host_name);
            }
            else
            {
                return String.Format("<{0}@{1}>", mailbox_name, host_name);
            }
        }

        /// <summary>
        /// Only clears the authenticated flag; nothing here contacts the server or changes a cached
        /// list.
        /// </summary>
        public void RefreshMailInfos()
        {
            this.authenticated = false;
        }

        /// <summary>
        /// Passes the cancellation token through to GetMailCountAsync2.
        /// </summary>
        public IAsyncOperation<int> GetMailCountAsync()
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
                (cancellationToken) => GetMailCountAsync2(cancellationToken));
        }

        public IAsyncAction RefreshFolderUIDAsync(MailFolder folder)
        {
            MailFolder mailFolder = folder;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
              (cancellationToken) => RefreshFolderUIDCoreAsync(mailFolder));
        }

        /// <summary>
        /// Builds a day-month-year string with an upper-case English month abbreviation. The day is
        /// not zero-padded and the year is padded to four digits, so day 7, month 2, year 42 gives
        /// "7-FEB-0042".
        /// </summary>
        String FormatDate(DateTimeOffset s)
        {
            String[] months = { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
            // s.Month runs from 1 to 12, so subtracting 1 maps it onto the twelve-entry months
            // array.
            return String.Format("{0}-{1}-{2}", s.Day, months[s.Month - 1], s.Year.ToString("d4"));
        }

        /// <summary>
        /// The returned action runs FlushAsync with the cancellation token; this method issues no
        /// other command.
        /// </summary>
        public IAsyncAction LogoutAsync()
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
              (cancellationToken) => FlushAsync(cancellationToken));
        }

        public IAsyncAction UndeleteAsync(MailInfo info)
        {
            MailInfo mailInfo = info;
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(
                (cancellationToken) => UndeleteCoreAsync(mailInfo));
        }
        #endregion
    }
}
