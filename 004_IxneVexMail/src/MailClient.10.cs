/*
 * Stores a raw message into a mail folder, and moves a message between folders, choosing the route
 * by the server's protocol. POP3 is refused with a MailException. The Exchange protocols hand the
 * work to their own save or update helpers. Every other protocol gets an IMAP APPEND with a
 * byte-count literal. The client waits for the server's continuation line, streams the bytes, then
 * reads the tagged reply. The three append variants differ only in whether flags and an internal
 * date are added to the command. Move is built from copy followed by delete.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxneVexMail
{
    sealed partial class MailClient : MailClientBase
    {
        /// <summary>
        /// Appends the message with no flags or date; previousCommand keeps the command line that
        /// was sent.
        /// </summary>
        private async Task AppendMessageCoreAsync(MailFolder folder, byte[] content)
        {
            // The POP3 check runs before any network traffic, so nothing is sent for an
            // unsupported protocol.
            if (this.mailServer.Protocol == Protocol.POP3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            if (this.mailServer.Protocol == Protocol.ExchangeEWS)
            {
                await this.SaveMailItemBytesCoreAsync(folder, content);
            }
            else if (this.mailServer.Protocol == Protocol.ExchangeWebDAV)
            {
                await this.StoreBytesAsync(folder, content);
            }
            else
            {
                // The tag pairs the final reply with this command; a counter value of 7 gives
                // "A0007".
                string tag = "A" + this.NextCommandTag().ToString("d4");
                string serverPath = folder.ServerPath;

                // When isSecure is set, each backslash in the folder path is doubled inside the
                // quoted name; otherwise the path is sent unchanged.
                if (isSecure)
                {
                    this.previousCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, serverPath.Replace("\\", "\\\\"), content.Length);
                }
                else
                {
                    this.previousCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, serverPath, content.Length);
                }

                await this.ConnectAsync3(this.previousCommand);
                // The "{n}" literal announces content.Length bytes, and the client must not send
                // them until the server answers with a line starting with '+'.
                string line = await this.ReadLineAsync("\n");

                if (line[0] != '+')
                {
                    // Any other first character means the server rejected the command, and that
                    // line becomes the exception text.
                    throw new MailException("0", line);
                }

                // isSelected stays true only while the literal bytes are being sent.
                // connectionState and retryCount are set from the content length just before those
                // bytes go out.
                isSelected = true;

                connectionState = 0;
                retryCount = content.Length;

                await this.SendDataAsync(content);

                isSelected = false;

                // crlfAfterAppend adds a bare CRLF after the literal to end the APPEND command
                // line.
                if (this.crlfAfterAppend)
                {
                    await this.ConnectAsync3("\r\n");
                }

                CommandResponse result = await this.SendCommandAsync(tag);

                // Only the first two characters of the reply name are compared, ignoring case, so
                // "OK" or "ok" passes and "NO" or "BAD" throws with the reply's text.
                if (string.Compare(result.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", result.Value);
                }
            }
        }

        /// <summary>
        /// Same exchange as the plain append, but with optional IMAP flags placed before the
        /// literal.
        /// </summary>
        private async Task AppendCoreAsync(MailFolder folder, byte[] content, string flags)
        {
            if (this.mailServer.Protocol == Protocol.POP3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            if (this.mailServer.Protocol == Protocol.ExchangeEWS)
            {
                await this.SaveMailItemBytesCoreAsync(folder, content);
            }
            else if (this.mailServer.Protocol == Protocol.ExchangeWebDAV)
            {
                await this.StoreBytesAsync(folder, content);
            }
            else
            {
                string tag = "A" + this.NextCommandTag().ToString("d4");
                string serverPath = folder.ServerPath;
                // Outer parentheses, spaces and tabs are trimmed, so "(\Seen \Flagged)" becomes
                // "\Seen \Flagged" and is wrapped again in one pair of parentheses.
                string trimmedFlags = flags.Trim("() \t".ToCharArray());

                // Flags that are empty after trimming drop the parenthesised list from the command
                // entirely.
                if (trimmedFlags.Length > 0)
                {
                    if (isSecure)
                    {
                        this.previousCommand = string.Format("{0} APPEND \"{1}\" ({2}) {{{3}}}\r\n", tag, serverPath.Replace("\\", "\\\\"), trimmedFlags, content.Length);
                    }
                    else
                    {
                        this.previousCommand = string.Format("{0} APPEND \"{1}\" ({2}) {{{3}}}\r\n", tag, serverPath, trimmedFlags, content.Length);
                    }
                }
                else
                {
                    if (isSecure)
                    {
                        this.previousCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, serverPath.Replace("\\", "\\\\"), content.Length);
                    }
                    else
                    {
                        this.previousCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", tag, serverPath, content.Length);
                    }
                }

                await this.ConnectAsync3(this.previousCommand);

                string line = await this.ReadLineAsync("\n");

                if (line[0] != '+')
                {
                    throw new MailException("0", line);
                }

                isSelected = true;

                connectionState = 0;
                retryCount = content.Length;

                await this.SendDataAsync(content);

                if (this.crlfAfterAppend)
                {
                    await this.ConnectAsync3("\r\n");
                }

                isSelected = false;

                CommandResponse result = await this.SendCommandAsync(tag);

                if (string.Compare(result.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", result.Value);
                }
            }
        }

        /// <summary>
        /// Adds an internal date after the flag list. Here the parentheses are always written, so
        /// empty flags produce "()".
        /// </summary>
        private async Task AppendExCoreAsync(MailFolder folder, byte[] content, string flags, DateTimeOffset date)
        {
            if (this.mailServer.Protocol == Protocol.POP3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            if (this.mailServer.Protocol == Protocol.ExchangeEWS)
            {
                await this.SaveMailItemBytesCoreAsync(folder, content);
            }
            else if (this.mailServer.Protocol == Protocol.ExchangeWebDAV)
            {
                await this.StoreBytesAsync(folder, content);
            }
            else
            {
                string tag = "A" + this.NextCommandTag().ToString("d4");
                string serverPath = folder.ServerPath;
                string trimmedFlags = flags.Trim("() \t".ToCharArray());
                var culture = new System.Globalization.CultureInfo("en-US");
                // The en-US culture keeps the month abbreviation in English whatever the machine's
                // locale.
                string dateText = date.ToString("dd-MMM-yyyy HH:mm:ss zzz", culture);
                // "zzz" yields an offset such as "+05:30". Removing the character three places
                // from the end drops its colon, giving "+0530" as in IMAP date-time.
                dateText = dateText.Remove(dateText.Length - 3, 1);

                if (isSecure)
                {
                    this.previousCommand = string.Format("{0} APPEND \"{1}\" ({2}) \"{3}\" {{{4}}}\r\n", tag, serverPath.Replace("\\", "\\\\"), trimmedFlags, dateText, content.Length);
                }
                else
                {
                    this.previousCommand = string.Format("{0} APPEND \"{1}\" ({2}) \"{3}\" {{{4}}}\r\n", tag, serverPath, trimmedFlags, dateText, content.Length);
                }

                await this.ConnectAsync3(this.previousCommand);
                string line = await this.ReadLineAsync("\n");

                if (line[0] != '+')
                {
                    throw new MailException("0", line);
                }

                isSelected = true;

                connectionState = 0;
                retryCount = content.Length;

                await this.SendDataAsync(content);

                if (this.crlfAfterAppend)
                {
                    await this.ConnectAsync3("\r\n");
                }

                isSelected = false;

                CommandResponse result = await this.SendCommandAsync(tag);

                if (string.Compare(result.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", result.Value);
                }
            }
        }

        /// <summary>
        /// Moves a message to another folder: the Exchange protocols update the item in place, and
        /// other protocols copy it and then delete it.
        /// </summary>
        private async Task MoveCoreAsync(MailInfo mailInfo, MailFolder folder)
        {
            if (this.mailServer.Protocol == Protocol.POP3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            if (this.mailServer.Protocol == Protocol.ExchangeEWS)
            {
                await this.UpdateMailItemCoreAsync(mailInfo, folder);
            }
            else if (this.mailServer.Protocol == Protocol.ExchangeWebDAV)
            {
                await this.UpdateMessageAsync(mailInfo, folder);
            }
            else
            {
                // Delete runs only after the copy completes; if the copy throws, the original
                // message is left where it was.
                await this.CopyCoreAsync(mailInfo, folder);

                await this.DeleteAsync(mailInfo);
            }
        }
    }
}
