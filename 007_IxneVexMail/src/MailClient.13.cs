/*
 * Changes message state on the mail server and mirrors it in cached MailInfo objects: setting or
 * clearing the read flag, replacing a message's IMAP flags, expunging, undoing deletion marks and
 * logging out. For IMAP each operation builds a tagged command line, stores it in lastCommand,
 * passes it to LoginAsync and reads the tagged reply through ExecuteCommandAsync. A
 * ServerException is thrown unless the reply name begins with OK. Flag changes first SELECT the
 * default folder unless autoLogin or isClosing is set, then set isClosing so later calls skip that
 * step; ExpungeCoreAsync clears both flags. POP3 and Exchange are rejected or handled separately
 * in each operation.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Networking.Sockets;
using Windows.Networking;
using Windows.Storage.Streams;

namespace IxneVexMail
{
    /// <summary>
    /// Mail client object class
    /// </summary>
    public sealed partial class MailClient : ClientBase
    {
        /// <summary>
        /// Marks the mail as read or unread
        /// </summary>
        private async Task _MarkAsRead(MailInfo mail, Boolean isRead)
        {
            // POP3 has no per-message flags, so the call fails before any state is touched.
            if (this.currentServer.Protocol == ProtocolType.Pop3)
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");

            // No server round trip is made when the cached state already matches; for IMAP this
            // also leaves imap4Flags unchanged.
            if (mail.Read == isRead)
                return;

            // The Exchange paths delegate to StartSetRead or StartSetFlag and update only Read on
            // return; imap4Flags is left as it is.
            if (this.currentServer.Protocol == ProtocolType.ExchangeEWS)
            {
                await this.StartSetRead(mail, isRead);
                mail.Read = isRead;
                return;
            }
            else if (this.currentServer.Protocol == ProtocolType.ExchangeWebDAV)
            {
                await this.StartSetFlag(mail, isRead);
                mail.Read = isRead;
                return;
            }

            ImapResponse answer = null;
            string ltag = "A{0}";

            // NextCommandTag is formatted to four digits, so tag 7 becomes "A0007"; this tag is
            // used only for the SELECT below, and a fresh one is taken for the STORE.
            ltag = String.Format(ltag, this.NextCommandTag().ToString("d4"));

            // The folder is selected only once: after a successful SELECT, isClosing is set, so
            // later flag changes skip this step until ExpungeCoreAsync clears it. With autoLogin
            // set the step is skipped as well.
            if (!this.autoLogin && !this.isClosing)
            {
                string folder = this.defaultFolder;
                // When isCancelled is set, each backslash in the folder name is doubled before
                // quoting, so Inbox\Work is sent as "Inbox\\Work"; otherwise the name is inserted
                // verbatim.
                if (this.isCancelled)
                {
                    this.lastCommand = String.Format("{0} SELECT \"{1}\"\r\n", ltag, folder.Replace("\\", "\\\\"));
                }
                else
                {
                    this.lastCommand = String.Format("{0} SELECT \"{1}\"\r\n", ltag, folder);
                }

                await this.LoginAsync(this.lastCommand);

                answer = await this.ExecuteCommandAsync(ltag);

                // Only the first two characters of the reply name are compared, ignoring case, so
                // "OK" or "ok" passes; anything else throws with the reply text.
                if (String.Compare(answer.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    throw new ServerException("0", answer.Value);

                this.isClosing = true;
            }

            ltag = String.Format("A{0}", this.NextCommandTag().ToString("d4"));

            // The message is addressed by its UIDL value through UID STORE; +FLAGS or -FLAGS adds
            // or removes only \Seen and leaves the other flags in place, and .SILENT asks the
            // server not to echo the updated flags.
            if (isRead)
            {
                this.lastCommand = String.Format("{0} UID STORE {1} +FLAGS.SILENT (\\Seen)\r\n", ltag, mail.UIDL);
            }
            else
            {
                this.lastCommand = String.Format("{0} UID STORE {1} -FLAGS.SILENT (\\Seen)\r\n", ltag, mail.UIDL);
            }

            await this.LoginAsync(this.lastCommand);

            answer = await this.ExecuteCommandAsync(ltag);

            if (String.Compare(answer.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                throw new ServerException("0", answer.Value);

            // The cached flag list changes only after the server accepted the STORE, so a failure
            // leaves imap4Flags and Read as they were.
            if (isRead)
            {
                mail.imap4Flags = ParenthesizeList(mail.imap4Flags, "\\Seen", null, null);
            }
            else
            {
                mail.imap4Flags = RemoveListItem(mail.imap4Flags, "\\Seen", null, null);
            }

            mail.Read = isRead;
            return;
        }

        /// <summary>
        /// STORE FLAGS command
        /// </summary>
        private async Task ChangeMailFlagsCoreAsync(MailInfo mail, string flags)
        {
            if (this.currentServer.Protocol == ProtocolType.Pop3)
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");

            // Unlike _MarkAsRead, this operation has no Exchange path at all.
            if (this.currentServer.Protocol == ProtocolType.ExchangeEWS || this.currentServer.Protocol == ProtocolType.ExchangeWebDAV)
                throw new ServerException("0", "500 Exchange Web Service or WebDAV protocol doesn't support the operation!");

            ImapResponse answer = null;
            string ltag = "A{0}";

            ltag = String.Format(ltag, this.NextCommandTag().ToString("d4"));

            if (!this.autoLogin && !this.isClosing)
            {
                string folder = this.defaultFolder;
                if (this.isCancelled)
                {
                    this.lastCommand = String.Format("{0} SELECT \"{1}\"\r\n", ltag, folder.Replace("\\", "\\\\"));
                }
                else
                {
                    this.lastCommand = String.Format("{0} SELECT \"{1}\"\r\n", ltag, folder);
                }

                await this.LoginAsync(this.lastCommand);

                answer = await this.ExecuteCommandAsync(ltag);

                if (String.Compare(answer.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    throw new ServerException("0", answer.Value);

                this.isClosing = true;
            }

            ltag = String.Format("A{0}", this.NextCommandTag().ToString("d4"));

            // Outer parentheses, spaces and tabs are trimmed and line breaks removed, so "(\Seen
            // \Flagged)\r\n" becomes "\Seen \Flagged"; removing CR and LF keeps the caller's text
            // from ending the IMAP command line early.
            string flagList = flags.Trim("() \t".ToCharArray()).Replace("\r", "").Replace("\n", "");
            // FLAGS.SILENT without + or - replaces the whole flag set, so any flag missing from
            // the list is cleared on the server.
            this.lastCommand = String.Format("{0} UID STORE {1} FLAGS.SILENT ({2})\r\n", ltag, mail.UIDL, flagList);

            await this.LoginAsync(this.lastCommand);

            answer = await this.ExecuteCommandAsync(ltag);

            if (String.Compare(answer.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                throw new ServerException("0", answer.Value);

            // After success the cache stores the trimmed list, and Read and Deleted are recomputed
            // rather than left as they were.
            mail.imap4Flags = flagList;

            // The search runs on the untrimmed input in upper case, so \seen and \SEEN both set
            // Read; when a flag is absent its property becomes false.
            string upperFlags = flags.ToUpper();
            if (upperFlags.IndexOf("\\SEEN") != -1)
            {
                mail.Read = true;
            }
            else
            {
                mail.Read = false;
            }

            if (upperFlags.IndexOf("\\DELETED") != -1)
            {
                mail.Deleted = true;
            }
            else
            {
                mail.Deleted = false;
            }
        }

        /// <summary>
        /// EXPUNGE command
        /// </summary>
        private async Task ExpungeCoreAsync()
        {
            if (this.currentServer.Protocol == ProtocolType.Pop3)
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");

            if (this.currentServer.Protocol == ProtocolType.ExchangeEWS || this.currentServer.Protocol == ProtocolType.ExchangeWebDAV)
                throw new ServerException("0", "-ERR Exchange EWS/WebDAV protocol doesn't support the operation!");

            // Clearing both flags makes the next flag operation issue SELECT again before its
            // STORE.
            this.autoLogin = false;
            this.isClosing = false;

            string ltag = "A{0}";
            ltag = String.Format(ltag, this.NextCommandTag().ToString("d4"));
            // EXPUNGE is sent without a preceding SELECT and acts on the folder the server
            // currently has selected, permanently removing messages marked \Deleted there.
            this.lastCommand = String.Format("{0} EXPUNGE\r\n", ltag);
            await this.LoginAsync(this.lastCommand);

            ImapResponse answer = await this.ExecuteCommandAsync(ltag);

            if (String.Compare(answer.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new ServerException("0", answer.Value);
            }
        }

        /// <summary>
        /// LOGOUT command
        /// </summary>
        private async Task _Quit()
        {
            ImapResponse answer = null;

            // POP3 replies begin with +OK or -ERR, so only the first character of the reply name
            // is checked; an empty tag is passed because POP3 commands are untagged.
            if (this.currentServer.Protocol == ProtocolType.Pop3)
            {
                this.lastCommand = String.Format("QUIT\r\n", new object[0]);
                await this.LoginAsync(this.lastCommand);
                answer = await this.ExecuteCommandAsync("");
                if (answer.Name[0] != '+')
                {
                    throw new ServerException("0", answer.Value);
                }
            }
            else if (this.currentServer.Protocol == ProtocolType.Imap4)
            {
                // Pending deletions are expunged before LOGOUT when messages are cached or a flag
                // operation has selected a folder; if EXPUNGE fails, the exception skips LOGOUT
                // and Close.
                if (this.mailboxItems.Count > 0 || this.isClosing)
                {
                    await this.ExpungeCoreAsync();
                }

                string ltag = "A{0}";
                ltag = String.Format(ltag, this.NextCommandTag().ToString("d4"));

                this.lastCommand = String.Format("{0} LOGOUT\r\n", ltag);
                await this.LoginAsync(this.lastCommand);

                answer = await this.ExecuteCommandAsync(ltag);
                if (String.Compare(answer.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new ServerException("0", answer.Value);
                }
            }
            else
            {
                // For the Exchange protocols nothing is sent; only connectedState is cleared.
                this.connectedState = false;
            }

            // Handlers registered in disconnectingTokens are fetched as one invocation list; with
            // none registered it is null and no event is raised.
            EventHandler<ConnectedEventArgs> progressHandler = EventRegistrationTokenTable<EventHandler<ConnectedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.disconnectingTokens).InvocationList;
            if (progressHandler != null)
            {
                ConnectedEventArgs e = new ConnectedEventArgs();
                e.Status = "Disconnecting ...";
                progressHandler.Invoke(this, e);
            }

            // Close is reached on every protocol path that does not throw.
            this.Close();
        }

        /// <summary>
        /// RSET command
        /// </summary>
        private async Task _ResetMessages()
        {
            ImapResponse answer = null;

            // RSET asks the POP3 server to drop its deletion marks; the reply is checked as for
            // QUIT, and the cached items are not changed.
            if (this.currentServer.Protocol == ProtocolType.Pop3)
            {
                this.lastCommand = String.Format("RSET\r\n", new object[0]);
                await this.LoginAsync(this.lastCommand);
                answer = await this.ExecuteCommandAsync("");
                if (answer.Name[0] != '+')
                    throw new ServerException("0", answer.Value);
                return;
            }
            else if (this.currentServer.Protocol == ProtocolType.Imap4)
            {
                int i;
                int loops;
                string ltag;

                // With nothing cached there is nothing to undo, and no command is sent.
                if (this.mailboxItems.Count == 0)
                    return;

                ltag = "A{0}";
                ltag = String.Format(ltag, this.NextCommandTag().ToString("d4"));

                if (!this.autoLogin && !this.isClosing)
                {
                    string folder = this.defaultFolder;
                    if (this.isCancelled)
                    {
                        this.lastCommand = String.Format("{0} SELECT \"{1}\"\r\n", ltag, folder.Replace("\\", "\\\\"));
                    }
                    else
                    {
                        this.lastCommand = String.Format("{0} SELECT \"{1}\"\r\n", ltag, folder);
                    }

                    await this.LoginAsync(this.lastCommand);

                    answer = await this.ExecuteCommandAsync(ltag);

                    if (String.Compare(answer.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                        throw new ServerException("0", answer.Value);

                    this.isClosing = true;
                }

                ltag = "A{0}";
                ltag = String.Format(ltag, this.NextCommandTag().ToString("d4"));

                // STORE 1:* addresses every message in the folder by sequence number rather than
                // UID and removes \Deleted from all of them, undoing deletions not yet expunged.
                this.lastCommand = String.Format("{0} STORE 1:* -FLAGS.SILENT (\\Deleted)\r\n", ltag);

                await this.LoginAsync(this.lastCommand);

                answer = await this.ExecuteCommandAsync(ltag);

                if (String.Compare(answer.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new ServerException("0", answer.Value);
                }

                // The cache is brought in line: every cached item loses \Deleted from its flag
                // list and gets Deleted false, whether or not it was marked.
                loops = this.mailboxItems.Count;

                for (i = 0; i < loops; i++)
                {
                    MailInfo mail = this.mailboxItems[i];
                    mail.imap4Flags = RemoveListItem(mail.imap4Flags, "\\Deleted", null, null);
                    mail.Deleted = false;
                }
            }

            // The Exchange protocols reach this point without sending anything.
            return;
        }
    }
}
