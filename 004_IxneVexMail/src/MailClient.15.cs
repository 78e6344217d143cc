/*
 * Runs mailbox commands on a MailClient: marking a message read or unread, replacing its flags,
 * expunging, clearing deletion marks and quitting. The IMAP paths share one pattern. If
 * authenticated and disposing are both false, a tagged SELECT of defaultFolder goes first and
 * disposing is set true. Each command is stored in previousCommand and passed to ConnectAsync3,
 * and the response from SendCommandAsync must have a Name starting with OK, or a MailException
 * carrying its Value is thrown. The local MailInfo fields rawFlags, Read and Deleted change only
 * after the server accepts the command.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Metadata;

namespace IxneVexMail
{
    using System.Runtime.CompilerServices;

    internal sealed partial class MailClient : MailClientBase
    {
        public async Task MarkAsReadAsync(MailInfo mail, bool flag)
        {
            // POP3 is rejected before the current state is checked and before anything is sent.
            if (this.mailServer.Protocol == Protocol.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            // If the message is already in the requested state, the method returns without
            // contacting the server, so repeating a call with the same flag sends nothing.
            if (mail.Read == flag)
            {
                return;
            }

            if (this.mailServer.Protocol == Protocol.ExchangeEWS)
            {
                // Exchange protocols go through MarkReadCoreAsync, and Read is set only after it
                // completes, so an exception leaves Read unchanged.
                await this.MarkReadCoreAsync(mail, flag);
                mail.Read = flag;
            }
            else if (this.mailServer.Protocol == Protocol.ExchangeWebDAV)
            {
                await this.MarkReadCoreAsync(mail, flag);
                mail.Read = flag;
            }
            else
            {
                CommandResponse response = null;
                // Tags are an A followed by the counter padded to four digits, so NextCommandTag()
                // returning 7 gives A0007.
                string command = String.Format("A{0:d4}", this.NextCommandTag());

                // SELECT is sent only when both fields are false. After it succeeds, disposing is
                // set true, so later calls in this file skip the SELECT until ExpungeCoreAsync
                // clears both fields.
                if (this.authenticated == false && this.disposing == false)
                {

                    string mailfolder = this.defaultFolder;
                    // When isSecure is true, every backslash in the folder name is doubled, so
                    // Inbox\Work is sent as "Inbox\\Work". Otherwise the name is quoted as it is.
                    if (this.isSecure == true)
                    {
                        this.previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", command, mailfolder.Replace("\\", "\\\\"));
                    }
                    else
                    {
                        this.previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", command, mailfolder);
                    }

                    await this.ConnectAsync3(this.previousCommand);
                    response = await this.SendCommandAsync(command);

                    // Only the first two characters of Name are compared, ignoring case, so both
                    // ok and OKAY count as success.
                    if (String.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        throw new MailException("0", response.Value);
                    }

                    this.disposing = true;
                }


                command = String.Format("A{0:d4}", this.NextCommandTag());

                // +FLAGS adds \Seen and -FLAGS removes it, with mail.UIDL used as the UID. By the
                // IMAP standard, .SILENT stops the server from sending the updated flags back.
                if (flag == true)
                {
                    this.previousCommand = String.Format("{0} UID STORE {1} +FLAGS.SILENT (\\Seen)\r\n", command, mail.UIDL);
                }
                else
                {
                    this.previousCommand = String.Format("{0} UID STORE {1} -FLAGS.SILENT (\\Seen)\r\n", command, mail.UIDL);
                }

                await this.ConnectAsync3(this.previousCommand);
                response = await this.SendCommandAsync(command);
                if (String.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", response.Value);
                }
                // rawFlags is edited only after the server replies OK, which keeps the local copy
                // in step with the server.
                if (flag == false)
                {
                    mail.rawFlags = RemoveToken(mail.rawFlags, "\\Seen", null, null);
                }
                else
                {
                    mail.rawFlags = BuildParenthesizedList(mail.rawFlags, "\\Seen", null, null);
                }
                mail.Read = flag;
            }
        }

        /// <summary>
        /// Sends EXPUNGE over IMAP only; QuitAsync calls it before LOGOUT.
        /// </summary>
        private async Task ExpungeCoreAsync()
        {
            if (this.mailServer.Protocol == Protocol.Pop3 )
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            if (this.mailServer.Protocol == Protocol.ExchangeEWS || this.mailServer.Protocol == Protocol.ExchangeWebDAV)
            {
                throw new MailException("0", "-ERR Exchange EWS/WebDAV protocol doesn't support the operation!");
            }

            // Both fields are cleared before EXPUNGE is sent, so the next flag change in this file
            // selects the folder again, even if the EXPUNGE then fails.
            this.authenticated = false;
            this.disposing = false;

            string command = String.Format("A{0:d4}", this.NextCommandTag());

            this.previousCommand = String.Format("{0} EXPUNGE\r\n", command);
            
            await this.ConnectAsync3(this.previousCommand);

            CommandResponse response = await this.SendCommandAsync(command);
            if (String.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.Value);
            }
        }


        public async Task QuitAsync()
        {
            CommandResponse response = null;

            if (this.mailServer.Protocol == Protocol.Pop3 )
            {
                // POP3 replies begin with +OK or -ERR, so only the leading '+' is checked. The tag
                // passed to SendCommandAsync is empty because POP3 commands carry no tag.
                this.previousCommand = String.Format("QUIT\r\n");
                await this.ConnectAsync3(this.previousCommand);
                response = await this.SendCommandAsync("");
                if (response.Name[0] != '+')
                {
                    throw new MailException("0", response.Value);
                }
            }
            else if (this.mailServer.Protocol == Protocol.Imap4 )
            {
                // EXPUNGE runs first when attachments holds any item or disposing is true, so
                // messages flagged \Deleted are removed before LOGOUT.
                if (this.attachments.Count > 0 || this.disposing == true)
                {
                    await this.ExpungeCoreAsync();
                }

                String command = String.Format("A{0:d4}", this.NextCommandTag());

                this.previousCommand = String.Format("{0} LOGOUT\r\n", command);
                await this.ConnectAsync3(this.previousCommand);
                response = await this.SendCommandAsync(command);
                if (String.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", response.Value);
                }
            }
            else
            {
                // Other protocols send nothing here and are only marked as disconnected.
                this.connected = false;
            }

            // Handlers registered through the WinRT token table receive a "Disconnecting ..."
            // status before Close(); if none are registered, nothing is raised. This point is
            // reached only if the protocol step above did not throw.
            EventHandler<DeliveryStatus> handler = EventRegistrationTokenTable<EventHandler<DeliveryStatus>>.GetOrCreateEventRegistrationTokenTable(ref this.disconnectingTokens).InvocationList;
            if (handler != null)
            {
                MailClient sender = this;
                DeliveryStatus args = new DeliveryStatus();
                args.Status = "Disconnecting ...";
                handler(sender, args);
            }
            
            Close();
        }

        private async Task ChangeMailFlagsCoreAsync(MailInfo mail, String flags)
        {
            if (this.mailServer.Protocol == Protocol.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            // Unlike MarkAsReadAsync, this method has no Exchange path.
            if (this.mailServer.Protocol == Protocol.ExchangeEWS || this.mailServer.Protocol == Protocol.ExchangeWebDAV)
            {
                throw new MailException("0", "500 Exchange Web Service or WebDAV protocol doesn't support the operation!");
            }

            CommandResponse response = null;
            string command = String.Format("A{0:d4}", this.NextCommandTag());

            if (this.authenticated == false && this.disposing == false)
            {
                string mailfolder = this.defaultFolder;
                if (this.isSecure == true)
                {
                    this.previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", command, mailfolder.Replace("\\", "\\\\"));
                }
                else
                {
                    this.previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", command, mailfolder);
                }

                await this.ConnectAsync3(this.previousCommand);
                response = await this.SendCommandAsync(command);

                if (String.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", response.Value);
                }

                this.disposing = true;
            }

            command = String.Format("A{0:d4}", this.NextCommandTag());

            // Outer parentheses, spaces and tabs are trimmed and CR and LF are removed before the
            // flags are rewrapped. For example, "(\Seen \Flagged)" with UIDL 42 becomes A0008 UID
            // STORE 42 FLAGS.SILENT (\Seen \Flagged). Because FLAGS without + or - replaces the
            // whole set, any flag not listed is cleared on the server.
            this.previousCommand = String.Format("{0} UID STORE {1} FLAGS.SILENT ({2})\r\n", command, mail.UIDL, flags.Trim("() \t".ToCharArray()).Replace("\r", "").Replace("\n", ""));
            
            await this.ConnectAsync3(this.previousCommand);
            response = await this.SendCommandAsync(command);
            if (String.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.Value);
            }

            // The flags are stored without the outer parentheses, so "(\Seen \Flagged)" becomes
            // \Seen \Flagged.
            mail.rawFlags = flags.Trim("() \t".ToCharArray());
            // Read and Deleted come from a case-insensitive substring search of the new list. A
            // list that contains \seen sets Read true, and a flag that is absent sets its property
            // false, matching the replacement done on the server.
            string upperflags = flags.ToUpper();
            if (upperflags.IndexOf("\\SEEN") != -1)
            {
                mail.Read = true;
            }
            else
            {
                mail.Read = false;
            }

            if (upperflags.IndexOf("\\DELETED") != -1)
            {
                mail.Deleted = true;
            }
            else
            {
                mail.Deleted = false;
            }
        }

        /// <summary>
        /// Reset all mail items to undeleted status as soon as possible
        /// </summary>
        public async Task ResetAsync()
        {
            CommandResponse response = null;

            // For POP3, RSET is sent, and the reply only has to start with '+'.
            if (this.mailServer.Protocol == Protocol.Pop3 )
            {
                this.previousCommand = String.Format("RSET\r\n");
                await this.ConnectAsync3(this.previousCommand);
                response = await this.SendCommandAsync("");
                if (response.Name[0] != '+')
                {
                    throw new MailException("0", response.Value);
                }
            }
            else if (this.mailServer.Protocol == Protocol.Imap4 )
            {
                // On IMAP, nothing is sent when attachments is empty. Other protocols do nothing
                // in this method.
                if (this.attachments.Count != 0)
                {
                    string command = String.Format("A{0:d4}", this.NextCommandTag());

                    if (this.authenticated == false && this.disposing == false)
                    {

                        string mailfolder = this.defaultFolder;
                        if (this.isSecure == true)
                        {
                            this.previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", command, mailfolder.Replace("\\", "\\\\"));
                        }
                        else
                        {
                            this.previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", command, mailfolder);
                        }

                        await this.ConnectAsync3(this.previousCommand);
                        response = await this.SendCommandAsync(command);
                        if (String.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            throw new MailException("0", response.Value);
                        }
                        this.disposing = true;
                    }


                    command = String.Format("A{0:d4}", this.NextCommandTag());

                    // 1:* is the IMAP sequence set from the first message to the last, so \Deleted
                    // is removed from every message in the selected folder, not only from the
                    // items in attachments.
                    this.previousCommand = String.Format("{0} STORE 1:* -FLAGS.SILENT (\\Deleted)\r\n", command);

                    await this.ConnectAsync3(this.previousCommand);
                    response = await this.SendCommandAsync(command);
                    if (String.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        throw new MailException("0", response.Value);
                    }
                    // The local copies are then updated to match: each item in attachments loses
                    // its \Deleted token from rawFlags and has Deleted set false.
                    int count = this.attachments.Count;
                    for (int i = 0; i < count; i++)
                    {
                        MailInfo mail = this.attachments[i];
                        mail.rawFlags = RemoveToken(mail.rawFlags, "\\Deleted", null, null);
                        mail.Deleted = false;
                    }
                }
            }
        }


    }
}
