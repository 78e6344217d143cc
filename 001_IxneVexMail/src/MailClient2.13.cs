/*
 * Marks messages as deleted, or undoes those marks, on the mail server and keeps the matching
 * local MailInfo state in step. POP3 and IMAP commands pass through shared state: the text goes
 * into lastCommand, is written with SendTextAsync, and the reply is read with ConnectAsync3, which
 * gets the IMAP tag or an empty string for POP3. For IMAP, a SELECT is sent only while isFetching
 * is false, and isFetching is then set, so later calls reuse the open folder. Local flags change
 * only after the server accepts the command.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// For POP3 this sends RSET, which drops every deletion mark made in the session; for IMAP
        /// it clears \Deleted on all messages and in the local list; other protocols are left
        /// untouched.
        /// </summary>
        async internal Task RealDelete()
        {
            CommandResponse strResponse = null;

            if (connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                lastCommand = "RSET\r\n";

                await SendTextAsync(lastCommand);

                strResponse = await ConnectAsync3("");
                // POP3 success replies begin with '+' and errors with '-'.
                if (strResponse.Status[0] != '+') throw new MailException("0", strResponse.Text);
            }
            else if (connectionSettings.Protocol == ServerProtocol2.Imap4)
            {
                // With no messages loaded, nothing is sent to an IMAP server.
                if (mailAddresses.Count > 0)
                {
                    // Tags come from a counter, so value 7 gives "A0007"; d4 pads to at least four
                    // digits.
                    string TagName = String.Format("A{0}", NextCommandTag().ToString("d4"));

                    if (!isDisposed && !isFetching)
                    {
                        string folder = defaultFolder;

                        if (isFolderSelected)
                        {
                            // IMAP quoted strings need backslashes escaped, so a folder named a\b
                            // is sent as "a\\b".
                            lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", TagName, folder.Replace("\\", "\\\\"));
                        }
                        else
                        {
                            lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", TagName, folder);
                        }

                        await SendTextAsync(lastCommand);

                        strResponse = await ConnectAsync3(TagName);

                        // Only the first two characters are checked, ignoring case, so "OK" or
                        // "ok" passes while "NO" or "BAD" throws.
                        if (String.Compare(strResponse.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            throw new MailException("0", strResponse.Text);
                        }

                        isFetching = true;
                    }

                    TagName = String.Format("A{0}", NextCommandTag().ToString("d4"));

                    // 1:* covers every message in the folder, and .SILENT asks the server not to
                    // echo the new flags, so only the tagged reply is read.
                    lastCommand = String.Format("{0} STORE 1:* -FLAGS.SILENT (\\Deleted)\r\n", TagName);

                    await SendTextAsync(lastCommand);

                    strResponse = await ConnectAsync3(TagName);

                    if (String.Compare(strResponse.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        throw new MailException("0", strResponse.Text);
                    }

                    // This mirrors the server change so the local list no longer shows any message
                    // as deleted.
                    int count = mailAddresses.Count;

                    for (int i = 0; i < count; i++)
                    {
                        mailAddresses[i].Flags = RemoveListItem(mailAddresses[i].Flags, "\\Deleted", null, null);
                        mailAddresses[i].Deleted = false;
                    }
                }
            }
        }

        /// <summary>
        /// Marks one item deleted. EWS and WebDAV return early without using the POP3/IMAP session.
        /// </summary>
        internal async Task DeleteInternalAsync(MailInfo item)
        {
            // Delete exchange ews item 
            if (connectionSettings.Protocol == ServerProtocol2.ExchangeEWS)
            {
                await RemoveMailAsync(item);
                item.Deleted = true;
                return;
            }

            // Delete exchange webdav item 
            if (connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                await ClearCacheAsync(item);
                item.Deleted = true;
                return;
            }

            CommandResponse strResponse = null;

            if (connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                // POP3 DELE takes the message number within the session, which is item.Index.
                lastCommand = string.Format("DELE {0}\r\n", item.Index);

                await SendTextAsync(lastCommand);

                strResponse = await ConnectAsync3("");
                if (strResponse.Status[0] != '+') throw new MailException("0", strResponse.Text);
                item.Deleted = true;
            }
            else
            {
                string TagName = String.Format("A{0}", NextCommandTag().ToString("d4"));

                if (!isDisposed && !isFetching)
                {
                    string folder = defaultFolder;

                    if (isFolderSelected)
                    {
                        lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", TagName, folder.Replace("\\", "\\\\"));
                    }
                    else
                    {
                        lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", TagName, folder);
                    }

                    await SendTextAsync(lastCommand);

                    strResponse = await ConnectAsync3(TagName);

                    if (String.Compare(strResponse.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        throw new MailException("0", strResponse.Text);
                    }

                    isFetching = true;
                }

                TagName = String.Format("A{0}", NextCommandTag().ToString("d4"));

                // UID STORE targets item.UIDL, so the right message is flagged even if sequence
                // numbers shift; +FLAGS adds \Deleted.
                lastCommand = String.Format("{0} UID STORE {1} +FLAGS.SILENT (\\Deleted)\r\n", TagName, item.UIDL);

                await SendTextAsync(lastCommand);

                strResponse = await ConnectAsync3(TagName);

                if (String.Compare(strResponse.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", strResponse.Text);
                }

                // This line runs only after the OK check, so a rejected command leaves item.Flags
                // and item.Deleted unchanged.
                item.Flags = NormalizeParentheses(item.Flags, "\\Deleted", null, null);
                item.Deleted = true;
            }
        }
    }
}
