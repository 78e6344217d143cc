/*
 * Marks a mail as deleted on the server, choosing the command by the server's protocol, and sets
 * mail.Deleted only after that step returns without a failure. EWS uses RemoveMailCoreAsync and
 * WebDAV uses StoreMailCoreAsync. POP3 sends DELE with the mail's index. Any other protocol is
 * handled as IMAP: the default folder is selected first when needed, then the \Deleted flag is
 * stored by UID. A rejected reply throws MailException, which leaves Deleted false.
 */
using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient : MailClientBase
    {
        private async Task DeleteCoreAsync(MailInfo mail)
        {
            switch (mailServer.Protocol)
            {
                case Protocol.ExchangeEWS:
                    {
                        await RemoveMailCoreAsync(mail);
                        mail.Deleted = true;
                    }
                    break;
                case Protocol.ExchangeWebDAV:
                    {
                        await StoreMailCoreAsync(mail);
                        mail.Deleted = true;
                    }
                    break;
                case Protocol.POP3:
                    {
                        // POP3 identifies the message by its index in the current session, not by
                        // its UIDL.
                        previousCommand = String.Format("DELE {0}\r\n", mail.Index);

                        await ConnectAsync3(previousCommand);
                        CommandResponse response = await SendCommandAsync("");

                        // POP3 success replies begin with "+", as in "+OK".
                        if (response.Name[0] != '+')
                            throw new MailException("0", response.Value);

                        mail.Deleted = true;
                    }
                    break;
                default:
                    {
                        String sCommand;

                        // Tags are "A" plus a four-digit counter, so a counter of 7 gives "A0007".
                        sCommand = String.Format("A{0}", NextCommandTag().ToString("d4"));

                        // The SELECT runs only while both flags are false. Setting disposing
                        // afterwards makes later calls skip it.
                        if (authenticated == false
                            && disposing == false)
                        {
                            String strFolder = defaultFolder;

                            // Only on a secure connection are backslashes in the folder name
                            // doubled, so "a\b" is sent as "a\\b".
                            if (isSecure)
                            {
                                previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", sCommand, strFolder.Replace(@"\", @"\\"));
                            }
                            else
                            {
                                previousCommand = String.Format("{0} SELECT \"{1}\"\r\n", sCommand, strFolder);
                            }

                            await ConnectAsync3(previousCommand);
                            CommandResponse response = await SendCommandAsync(sCommand);

                            // Only the first two characters are compared, ignoring case, so "ok"
                            // also counts as success.
                            if (String.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                            {
                                throw new MailException("0", response.Value);
                            }
                            
                            disposing = true;
                        }
                        
                        sCommand = String.Format("A{0}", NextCommandTag().ToString("d4"));

                        // SILENT asks the server not to return the updated flags. No EXPUNGE is
                        // sent, so the message is flagged but not removed.
                        previousCommand = String.Format("{0} UID STORE {1} +FLAGS.SILENT (\\Deleted)\r\n", sCommand, mail.UIDL);
                        await ConnectAsync3(previousCommand);
                        CommandResponse tokenResponse = await SendCommandAsync(sCommand);

                        if (String.Compare(tokenResponse.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                        {
                            throw new MailException("0", tokenResponse.Value);
                        }

                        // Adds \Deleted to the local copy of the flags so it matches the server.
                        mail.ImapFlags = BuildParenthesizedList(mail.ImapFlags, "\\Deleted", null, null);
                        mail.Deleted = true;
                    }
                    break;
            }
        }
    }
}
