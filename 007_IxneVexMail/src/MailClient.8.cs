/*
 * Uploads a raw message into a mail folder, or moves a message between folders, choosing the path
 * by the server's protocol. POP3 is rejected with a ServerException, and the two Exchange
 * protocols hand off to their own helpers. Any other protocol is driven as an IMAP APPEND: a
 * tagged command announcing a literal of data.Length bytes, a wait for the '+' continuation, the
 * raw bytes, an optional bare CRLF, and a check that the tagged reply starts with OK. The three
 * append variants differ only in whether a flag list and an internal date go into the command, and
 * a move is built from a copy followed by a delete.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient : ClientBase
    {
        /// <summary>
        /// Appends data with no flags or date. For EWS and WebDAV the folder and bytes go straight
        /// to the matching helper, and none of the IMAP steps below run.
        /// </summary>
        internal async Task StartAppendData(MailFolder folder, byte[] data)
        {
            if (currentServer.Protocol == ProtocolType.Pop3)
            {
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (currentServer.Protocol == ProtocolType.ExchangeEWS)
            {
                await SendMailDataAsync(folder, data);
                return;
            }
            if (currentServer.Protocol == ProtocolType.ExchangeWebDAV)
            {
                await WriteMailAsync(folder, data);
                return;
            }

            // The tag is "A" plus the counter padded to four digits, so 7 becomes "A0007". The
            // same tag is later passed to ExecuteCommandAsync to match the completion reply.
            string commandTag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            string strTmp = folder.ServerPath;
            // When isCancelled is set, backslashes in the folder path are doubled before the path
            // goes inside the quoted string; otherwise the path is used as is.
            if (isCancelled)
            {
                // The {n} literal count is the byte length of data, not a character count, because
                // the server reads exactly that many octets after the continuation.
                lastCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", commandTag, strTmp.Replace("\\", "\\\\"), data.Length);
            }
            else
            {
                lastCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", commandTag, strTmp, data.Length);
            }
            await LoginAsync(lastCommand);

            string strResult = await ReadLineAsync("\n");
            // A reply that does not begin with '+' means the server refused the literal, so that
            // line becomes the exception text and no message bytes are sent.
            if (strResult[0] != '+')
            {
                throw new ServerException("0", strResult);
            }
            // useStartTls is held true only around the raw send of the literal bytes and is
            // cleared afterwards.
            useStartTls = true;
            lastResponseSize = 0;
            responseLength = data.Length;
            await SendRawAsync(data);
            useStartTls = false;
            if (crlfAfterAppend)
            {
                await LoginAsync("\r\n");
            }

            // Only the first two characters of the reply name are compared, ignoring case; any
            // other status, such as NO or BAD, throws with the reply value.
            ImapResponse ret = await ExecuteCommandAsync(commandTag);
            if (string.Compare(ret.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new ServerException("0", ret.Value);
            }
        }

        internal async Task StartAppendEx(MailFolder folder, byte[] data, string flags, DateTimeOffset date)
        {
            if (currentServer.Protocol == ProtocolType.Pop3)
            {
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (currentServer.Protocol == ProtocolType.ExchangeEWS)
            {
                await SendMailDataAsync(folder, data);
                return;
            }
            if (currentServer.Protocol == ProtocolType.ExchangeWebDAV)
            {
                await WriteMailAsync(folder, data);
                return;
            }

            string commandTag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            string strTmp = folder.ServerPath;
            // Line breaks are removed and surrounding parentheses, spaces and tabs are trimmed so
            // the list can be wrapped once; "(\Seen)\r\n" becomes "\Seen". An empty flags string
            // still yields "()" in this variant.
            string strFlags = flags.Replace("\r", "").Replace("\n", "").Trim("() \t".ToCharArray());
            CultureInfo oCultureInfo = new CultureInfo("en-US");
            // The en-US culture keeps the month abbreviation in English whatever the thread
            // culture is.
            string strTmp2 = date.ToString("dd-MMM-yyyy HH:mm:ss zzz", oCultureInfo);
            // The offset fills the last six characters, so this removes its colon: "+05:30"
            // becomes "+0530", the zone form used in an IMAP date-time.
            strTmp2 = strTmp2.Remove(strTmp2.Length - 3, 1);
            if (isCancelled)
            {
                lastCommand = string.Format("{0} APPEND \"{1}\" ({2}) \"{3}\" {{{4}}}\r\n", commandTag, strTmp.Replace("\\", "\\\\"), strFlags, strTmp2, data.Length);
            }
            else
            {
                lastCommand = string.Format("{0} APPEND \"{1}\" ({2}) \"{3}\" {{{4}}}\r\n", commandTag, strTmp, strFlags, strTmp2, data.Length);
            }
            await LoginAsync(lastCommand);

            string strResult = await ReadLineAsync("\n");
            if (strResult[0] != '+')
            {
                throw new ServerException("0", strResult);
            }
            useStartTls = true;
            lastResponseSize = 0;
            responseLength = data.Length;
            await SendRawAsync(data);
            if (crlfAfterAppend)
            {
                await LoginAsync("\r\n");
            }
            useStartTls = false;

            ImapResponse ret = await ExecuteCommandAsync(commandTag);
            if (string.Compare(ret.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new ServerException("0", ret.Value);
            }
        }

        internal async Task StartAppend(MailFolder folder, byte[] data, string flags)
        {
            if (currentServer.Protocol == ProtocolType.Pop3)
            {
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (currentServer.Protocol == ProtocolType.ExchangeEWS)
            {
                await SendMailDataAsync(folder, data);
                return;
            }
            if (currentServer.Protocol == ProtocolType.ExchangeWebDAV)
            {
                await WriteMailAsync(folder, data);
                return;
            }

            string commandTag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            string strTmp = folder.ServerPath;
            string strFlags = flags.Replace("\r", "").Replace("\n", "").Trim("() \t".ToCharArray());
            // Unlike StartAppendEx, an empty flag list is left out of the command entirely rather
            // than sent as "()".
            if (strFlags.Length > 0)
            {
                if (isCancelled)
                {
                    lastCommand = string.Format("{0} APPEND \"{1}\" ({2}) {{{3}}}\r\n", commandTag, strTmp.Replace("\\", "\\\\"), strFlags, data.Length);
                }
                else
                {
                    lastCommand = string.Format("{0} APPEND \"{1}\" ({2}) {{{3}}}\r\n", commandTag, strTmp, strFlags, data.Length);
                }
            }
            else if (isCancelled)
            {
                lastCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", commandTag, strTmp.Replace("\\", "\\\\"), data.Length);
            }
            else
            {
                lastCommand = string.Format("{0} APPEND \"{1}\" {{{2}}}\r\n", commandTag, strTmp, data.Length);
            }
            await LoginAsync(lastCommand);

            string strResult = await ReadLineAsync("\n");
            if (strResult[0] != '+')
            {
                throw new ServerException("0", strResult);
            }
            useStartTls = true;
            lastResponseSize = 0;
            responseLength = data.Length;
            await SendRawAsync(data);
            if (crlfAfterAppend)
            {
                await LoginAsync("\r\n");
            }
            useStartTls = false;

            ImapResponse ret = await ExecuteCommandAsync(commandTag);
            if (string.Compare(ret.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new ServerException("0", ret.Value);
            }
        }

        /// <summary>
        /// Moves a message. POP3 throws, and the Exchange protocols use their own helpers.
        /// </summary>
        internal async Task StartMove(MailInfo info, MailFolder folder)
        {
            if (currentServer.Protocol == ProtocolType.Pop3)
            {
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (currentServer.Protocol == ProtocolType.ExchangeEWS)
            {
                await AppendMailAsync(info, folder);
                return;
            }
            if (currentServer.Protocol == ProtocolType.ExchangeWebDAV)
            {
                await SendMessageAsync(info, folder);
                return;
            }

            // For IMAP the move is a copy followed by a delete. If StartCopy throws, DeleteAsync
            // is never reached, so the source message stays where it was.
            await StartCopy(info, folder);
            await DeleteAsync(info);
        }
    }
}
