/*
 * Sets read state and flags on messages, expunges, and ends the session for a client that branches
 * on its configured protocol (POP3, IMAP, Exchange EWS or WebDAV). The IMAP paths take a tag from
 * NextCommandTag, send the command with SendTextAsync, read the tagged reply through
 * ConnectAsync3, and throw MailException when the reply line does not begin with OK. The two flag
 * methods share isDisposed and isFetching. While both are false they first SELECT defaultFolder
 * and then set isFetching, so later calls skip the SELECT until ExpungeInternalAsync clears both.
 * QuitInternalAsync may expunge before LOGOUT, then raises the disconnecting event and calls
 * Close.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        private async Task SetReadStateAsync(MailInfo info, bool read)
        {
            // The POP3 check comes before the equality check, so POP3 throws even when the
            // requested state already matches.
            if (this.connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            // An unchanged state returns without any server traffic.
            if (info.Read == read)
            {
                return;
            }
            // Read is assigned only after the awaited call completes, so an exception leaves the
            // cached state untouched.
            if (this.connectionSettings.Protocol == ServerProtocol2.ExchangeEWS)
            {
                await this.SetDeletedFlagInternalAsync(info, read);
                info.Read = read;
                return;
            }
            if (this.connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                await this.SetSeenFlagInternalAsync(info, read);
                info.Read = read;
                return;
            }

            CommandResponse srv_result = null;
            // The counter is zero-padded to four digits, so a NextCommandTag value of 7 yields the
            // tag A0007, which ConnectAsync3 uses to find the matching reply.
            string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
            // SELECT is sent only while both flags are false. Setting isFetching below makes
            // following calls reuse the selected folder.
            if (!(this.isDisposed || this.isFetching))
            {
                // CR and LF are stripped so the folder name cannot end the command line early.
                string text = this.defaultFolder.Replace("\r", "").Replace("\n", "");
                // Backslashes are doubled inside the quoted name only when isFolderSelected is
                // set; otherwise the name is sent as is.
                if (this.isFolderSelected)
                {
                    this.lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, text.Replace("\\", "\\\\"));
                }
                else
                {
                    this.lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, text);
                }
                await this.SendTextAsync(this.lastCommand);
                srv_result = await this.ConnectAsync3(tag);
                // Only the first two characters are compared, ignoring case. A line "ok
                // [READ-WRITE]" passes, while "NO ..." or "BAD ..." throws with the response text.
                if (string.Compare(srv_result.line, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", srv_result.text);
                }
                this.isFetching = true;
            }

            tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
            // +FLAGS and -FLAGS add or remove only \Seen and leave other flags alone. SILENT asks
            // the server not to echo the resulting flags back.
            if (read)
            {
                this.lastCommand = string.Format("{0} UID STORE {1} +FLAGS.SILENT (\\Seen)\r\n", tag, info.UIDL);
            }
            else
            {
                this.lastCommand = string.Format("{0} UID STORE {1} -FLAGS.SILENT (\\Seen)\r\n", tag, info.UIDL);
            }
            await this.SendTextAsync(this.lastCommand);
            srv_result = await this.ConnectAsync3(tag);
            if (string.Compare(srv_result.line, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", srv_result.text);
            }

            // The cached flags string and Read are changed only after the server accepted the
            // STORE.
            if (!read)
            {
                info.flags = RemoveListItem(info.flags, "\\Seen", null, null);
            }
            else
            {
                info.flags = NormalizeParentheses(info.flags, "\\Seen", null, null);
            }
            info.Read = read;
        }

        /// <summary>
        /// Replaces the message's whole flag set on an IMAP server and rederives Read and Deleted
        /// from the new set.
        /// </summary>
        private async Task ChangeMailFlagsInternalAsync(MailInfo info, string flags)
        {
            if (this.connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (this.connectionSettings.Protocol == ServerProtocol2.ExchangeEWS || this.connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                throw new MailException("0", "500 Exchange Web Service or WebDAV protocol doesn't support the operation!");
            }

            CommandResponse srv_result = null;
            string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
            if (!(this.isDisposed || this.isFetching))
            {
                string text = this.defaultFolder.Replace("\r", "").Replace("\n", "");
                if (this.isFolderSelected)
                {
                    this.lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, text.Replace("\\", "\\\\"));
                }
                else
                {
                    this.lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, text);
                }
                await this.SendTextAsync(this.lastCommand);
                srv_result = await this.ConnectAsync3(tag);
                if (string.Compare(srv_result.line, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", srv_result.text);
                }
                this.isFetching = true;
            }

            tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
            // Surrounding parentheses, spaces and tabs are trimmed before the flags are rewrapped.
            // For example, "(\Seen \Flagged)" is sent as FLAGS.SILENT (\Seen \Flagged).
            this.lastCommand = string.Format("{0} UID STORE {1} FLAGS.SILENT ({2})\r\n", tag, info.UIDL, flags.Trim("() \t".ToCharArray()).Replace("\r", "").Replace("\n", ""));
            await this.SendTextAsync(this.lastCommand);
            srv_result = await this.ConnectAsync3(tag);
            if (string.Compare(srv_result.line, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", srv_result.text);
            }

            info.flags = flags.Trim("() \t".ToCharArray());
            // Matching on the uppercased string means "\seen" or "\Deleted" in any case sets the
            // corresponding property.
            string upperFlags = flags.ToUpper();
            if (upperFlags.IndexOf("\\SEEN") != -1)
            {
                info.Read = true;
            }
            else
            {
                info.Read = false;
            }
            if (upperFlags.IndexOf("\\DELETED") != -1)
            {
                info.Deleted = true;
            }
            else
            {
                info.Deleted = false;
            }
        }

        private async Task ExpungeInternalAsync()
        {
            if (this.connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (this.connectionSettings.Protocol == ServerProtocol2.ExchangeEWS || this.connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                throw new MailException("0", "-ERR Exchange EWS/WebDAV protocol doesn't support the operation!");
            }

            // Clearing both flags makes the next flag change send SELECT again before its STORE.
            this.isDisposed = false;
            this.isFetching = false;
            string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
            this.lastCommand = string.Format("{0} EXPUNGE\r\n", tag);
            await this.SendTextAsync(this.lastCommand);
            CommandResponse srv_result = await this.ConnectAsync3(tag);
            if (string.Compare(srv_result.line, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", srv_result.text);
            }
        }

        private async Task QuitInternalAsync()
        {
            CommandResponse srv_result = null;
            // POP3 replies carry no tag, so the empty tag is passed, and success is judged by a
            // leading '+'.
            if (this.connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                this.lastCommand = "QUIT\r\n";
                await this.SendTextAsync(this.lastCommand);
                srv_result = await this.ConnectAsync3("");
                if (srv_result.line[0] != '+')
                {
                    throw new MailException("0", srv_result.text);
                }
            }
            else if (this.connectionSettings.Protocol == ServerProtocol2.Imap4)
            {
                // An expunge runs first when mailAddresses holds entries or a folder has been
                // selected for flag changes.
                if (this.mailAddresses.Count > 0 || this.isFetching)
                {
                    await this.ExpungeInternalAsync();
                }
                string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
                this.lastCommand = string.Format("{0} LOGOUT\r\n", tag);
                await this.SendTextAsync(this.lastCommand);
                srv_result = await this.ConnectAsync3(tag);
                if (string.Compare(srv_result.line, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", srv_result.text);
                }
            }
            else
            {
                // For the Exchange protocols no command is sent; only the authenticated state is
                // cleared.
                this.isAuthenticated = false;
            }

            // InvocationList is null when no handler is registered. A failed reply above throws
            // before this point, so neither the event nor Close runs in that case.
            EventHandler<ConnectionEventArgs> invocationList = EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.disconnectingTokens).InvocationList;
            if (invocationList != null)
            {
                ConnectionEventArgs args = new ConnectionEventArgs();
                args.Status = "Disconnecting ...";
                invocationList(this, args);
            }
            // Close runs after the handlers have seen the Disconnecting status.
            this.Close();
        }
    }
}
