/*
 * Folder existence checks, folder UIDVALIDITY lookup, folder selection and message upload, each
 * branching on the connection's protocol. POP3 is rejected with a MailException, and EWS and
 * WebDAV are handed to other client methods. For IMAP, each method takes a tag from
 * NextCommandTag, stores the command in lastCommand, sends it with SendTextAsync and reads the
 * tagged reply with ConnectAsync3. When isFolderSelected is set, backslashes in the folder path
 * are doubled before quoting.
 */
using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    // Provides client functionality for the Mail protocols
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// For EWS and WebDAV, existence is judged only by whether the delegated call completes;
        /// any exception it throws is swallowed and turned into false.
        /// </summary>
        private async Task<bool> ExistFolderInternalAsync(MailFolder server)
        {
            if (this.connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (this.connectionSettings.Protocol == ServerProtocol2.ExchangeEWS)
            {
                try
                {
                    await this.DeleteMessageAsync(server);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }
            else if (this.connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                try
                {
                    await this.SendMailAsync(server);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            // Tags take the form "A" plus the counter padded to at least four digits, so a counter
            // of 7 gives "A0007".
            string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
            string remoteFolder = server.ServerPath;
            if (this.isFolderSelected)
            {
                // A path "a\b" is sent as "a\\b" in this branch, while the else branch sends it
                // unchanged.
                this.lastCommand = string.Format("{0} LIST \"\" \"{1}\"\r\n", tag, remoteFolder.Replace("\\", "\\\\"));
            }
            else
            {
                this.lastCommand = string.Format("{0} LIST \"\" \"{1}\"\r\n", tag, remoteFolder);
            }

            await SendTextAsync(this.lastCommand);
            CommandResponse response = await ConnectAsync3(tag);
            // Only a reply whose value starts with an untagged '*' line counts as an existing
            // folder; a bare tagged completion yields false.
            return response.Value[0] == '*';
        }

        /// <summary>
        /// Works only over IMAP4: it sends SELECT for the folder and pulls the UIDVALIDITY value
        /// out of the reply text.
        /// </summary>
        private async Task<string> GetFolderUidAsync(MailFolder server)
        {
            if (this.connectionSettings.Protocol != ServerProtocol2.Imap4)
            {
                throw new MailException("0", "-ERR POP3/EWS/WebDAV protocol doesn't support the operation!");
            }

            string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
            if (this.isFolderSelected)
            {
                lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, server.ServerPath.Replace("\\", "\\\\"));
            }
            else
            {
                lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, server.ServerPath);
            }

            await SendTextAsync(this.lastCommand);

            CommandResponse response = await ConnectAsync3(tag);
            // Only the first two characters of the status are compared, case-insensitively; any
            // non-OK reply throws with the reply text.
            if (string.Compare(response.Name, 0, "OK", 0, 2, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.Value);
            }

            string validity = "";

            this.isFetching = false;

            int pos = response.Value.IndexOf("UIDVALIDITY");

            if (pos != -1)
            {
                // Trace: "... [UIDVALIDITY 3857529045] ..." becomes "3857529045] ..." after the
                // skip and trim, and the cut at ']' leaves "3857529045".
                validity = response.Value.Substring(pos + "UIDVALIDITY".Length).Trim(" \t\r\n".ToCharArray());
                pos = validity.IndexOfAny("])\r\n\t ".ToCharArray());
                if (pos != -1)
                {
                    validity = validity.Substring(0, pos).Trim(" \t\r\n])".ToCharArray());
                }
                else
                {
                    // With no closing delimiter after the number, the result falls back to an
                    // empty string, which is also returned when the token is absent.
                    validity = "";
                }
            }

            return validity;
        }

        /// <summary>
        /// Selects a remote folder so that its messages can be accessed.
        /// </summary>
        /// <param name="server">Remote mailbox folder.</param>
        /// <returns>No object or value is returned by this method when it completes.</returns>
        private async Task SelectFolderInternalAsync(MailFolder server)
        {
            if (this.connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            // These flags are cleared before any protocol branch runs, so a failed IMAP check
            // below still leaves them reset.
            this.isDisposed = false;
            this.isFetching = false;
            this.isLogoutPending = false;
            // ews, webdav
            if (this.connectionSettings.Protocol == ServerProtocol2.ExchangeEWS || this.connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                // ews, webdav
                this.selectedFolder = server.FullPath;
                // EWS and WebDAV selection makes no server call: the folder's UID becomes
                // defaultFolder and the public-folder flag is copied into isLogoutPending.
                this.defaultFolder = server.UID;
                this.isLogoutPending = server.EWSPublicFolder;
            }
            else
            {
                // imap
                string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
                string remoteFolder = server.ServerPath;
                if (this.isFolderSelected)
                {
                    this.lastCommand = string.Format("{0} LIST \"\" \"{1}\"\r\n", tag, remoteFolder.Replace("\\", "\\\\"));
                }
                else
                {
                    this.lastCommand = string.Format("{0} LIST \"\" \"{1}\"\r\n", tag, remoteFolder);
                }

                await SendTextAsync(this.lastCommand);

                // The IMAP folder is checked with LIST, not SELECT. Only an OK reply updates
                // selectedFolder and defaultFolder, so on failure the earlier selection stays.
                CommandResponse response = await ConnectAsync3(tag);
                if (string.Compare(response.Name, 0, "OK", 0, 2, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", response.Value);
                }

                this.selectedFolder = server.FullPath;
                // imap 
                this.defaultFolder = server.ServerPath;
            }
        }

        /// <summary>
        /// Appends a new message to a remote folder without actually sending or sends the message.
        /// </summary>
        /// <param name="server">Remote mailbox folder.</param>
        /// <param name="mail">Email message data. The byte stream must follow the RFC 821/RFC 2822 standard.</param>
        /// <returns>No object or value is returned by this method when it completes.</returns>
        private async Task AppendInternalAsync(MailFolder server, byte[] mail)
        {
            if (this.connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            if (this.connectionSettings.Protocol == ServerProtocol2.ExchangeEWS)
            {
                await this.WriteItemContentAsync(server, mail);
                return;
            }
            else if (this.connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                await this.WriteBytesAsync(server, mail);
                return;
            }

            string tag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
            string MailboxName = server.ServerPath;

            if (this.isFolderSelected)
            {
                // The doubled braces yield a literal byte count: a 512-byte message into INBOX
                // with tag A0008 sends "A0008 APPEND "INBOX" {512}" followed by CRLF.
                this.lastCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, MailboxName.Replace("\\", "\\\\"), mail.Length);
            }
            else
            {
                this.lastCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, MailboxName, mail.Length);
            }

            await SendTextAsync(this.lastCommand);

            string szResp = await ReadLineAsync("\n");

            // The server must answer with a '+' continuation before the message bytes may be sent;
            // any other line is thrown as the error text.
            if (szResp[0] != '+')
            {
                throw new MailException("0", szResp);
            }

            // isBusy stays set only while the raw message bytes are written. bufferSize is zeroed
            // and retryCount is set to the message length first.
            this.isBusy = true;
            this.bufferSize = 0;
            this.retryCount = mail.Length;

            await SendDataAsync(mail);

            this.isBusy = false;

            // This optional CRLF ends the APPEND command line after the literal, before the tagged
            // completion is awaited.
            if (this.crlfAfterAppend)
            {
                await SendTextAsync("\r\n");
            }

            CommandResponse response = await ConnectAsync3(tag);
            if (string.Compare(response.Name, 0, "OK", 0, 2, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.Value);
            }
        }
    }
}
