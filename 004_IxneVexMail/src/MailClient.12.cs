/*
 * Implements folder unsubscription, message search, cached-list retrieval and count queries for a
 * mail client whose behaviour depends on mailServer.Protocol. The IMAP command paths all follow
 * the same steps. Each builds a tag ("A" plus NextCommandTag padded to four digits), stores the
 * full command in previousCommand and hands it to ConnectAsync3. It then awaits SendCommandAsync
 * with the same tag and raises a MailException when the reply name does not start with OK. Search
 * selects defaultFolder, runs UID SEARCH and, unless imap4UidOnly is set, fetches UID, size and
 * flags in chunked UID FETCH commands to fill MailInfo records. The message count parses a POP3
 * STAT reply, while the folder count posts an EWS GetFolder SOAP envelope and reads TotalCount
 * from the XML reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.Streams;
#pragma warning disable 108 // new keyword hiding
#pragma warning disable 414 // Field assigned but not used.
#pragma warning disable 162 // Unreachable code detected.
#pragma warning disable 219 // Variable assigned but not used.
#pragma warning disable 67  // Event never used.

namespace IxneVexMail
{
    internal sealed partial class MailClient : global::IxneVexMail.MailClientBase
    {
        /// <summary>
        /// Pop3, ExchangeEWS and ExchangeWebDAV are rejected with MailException code "0". Any other
        /// protocol goes on to send an IMAP UNSUBSCRIBE.
        /// </summary>
        private async global::System.Threading.Tasks.Task UnsubscribeFolderCoreAsync(global::IxneVexMail.MailFolder folder)
        {
            if (this.mailServer.Protocol == global::IxneVexMail.Protocol.Pop3)
            {
                throw new global::IxneVexMail.MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (this.mailServer.Protocol == global::IxneVexMail.Protocol.ExchangeEWS)
            {
                throw new global::IxneVexMail.MailException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            }
            if (this.mailServer.Protocol == global::IxneVexMail.Protocol.ExchangeWebDAV)
            {
                throw new global::IxneVexMail.MailException("0", "-ERR ExchangeWebDAV protocol doesn't support the operation!");
            }
            // A folder not marked Subscribed returns without any server traffic, so a second call
            // sends nothing.
            if (!folder.Subscribed)
                return;
            // The tag is zero-padded to at least four digits, e.g. counter 12 gives "A0012".
            // SendCommandAsync gets the same tag so the reply can be matched to this command.
            var ctag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
            string par = folder.ServerPath;
            string word;
            // When isSecure is set, every backslash in the path is doubled before the path is
            // quoted, e.g. a\b is sent as a\\b. Otherwise the path goes out unchanged.
            if (this.isSecure)
                word = par.Replace("\\", "\\\\");
            else
                word = par;
            this.previousCommand = string.Format("{0} UNSUBSCRIBE \"{1}\"\r\n", ctag, word);
            await this.ConnectAsync3(this.previousCommand);
            global::IxneVexMail.MailClient.CommandResponse result = await this.SendCommandAsync(ctag);
            // Only the first two characters of result.Name are compared, ignoring case. Any other
            // reply throws with result.Value as the message.
            if (string.Compare(result.Name, 0, "OK", 0, "OK".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new global::IxneVexMail.MailException("0", result.Value);
            }
            // kw is cleared only after the server accepted the command. A failure throws before
            // this line, leaving the folder unchanged.
            folder.kw = false;
        }

        /// <summary>
        /// Returns MailInfo records for the messages in defaultFolder that match an IMAP search
        /// expression. It uses three stages: SELECT, UID SEARCH, then optionally chunked UID FETCH.
        /// </summary>
        private async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IList<global::IxneVexMail.MailInfo>> SearchMailCoreAsync(string criteria)
        {
            if (this.mailServer.Protocol == global::IxneVexMail.Protocol.Pop3)
            {
                throw new global::IxneVexMail.MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            if (this.mailServer.Protocol == global::IxneVexMail.Protocol.ExchangeEWS)
            {
                throw new global::IxneVexMail.MailException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            }
            if (this.mailServer.Protocol == global::IxneVexMail.Protocol.ExchangeWebDAV)
            {
                throw new global::IxneVexMail.MailException("0", "-ERR ExchangeWebDAV protocol doesn't support the operation!");
            }
            var ctag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
            // The search always runs in defaultFolder, which is selected again on every call.
            string path = this.defaultFolder;
            string word;
            if (this.isSecure)
                word = path.Replace("\\", "\\\\");
            else
                word = path;
            this.previousCommand = string.Format("{0} SELECT \"{1}\"\r\n", ctag, word);
            await this.ConnectAsync3(this.previousCommand);
            global::IxneVexMail.MailClient.CommandResponse result = await this.SendCommandAsync(ctag);
            if (string.Compare(result.Name, 0, "OK", 0, "OK".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new global::IxneVexMail.MailException("0", result.Value);
            }
            ctag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
            // criteria is inserted verbatim after UID SEARCH, so the caller must pass valid IMAP
            // search syntax such as UNSEEN.
            this.previousCommand = string.Format("{0} UID SEARCH {1}\r\n", ctag, criteria);
            await this.ConnectAsync3(this.previousCommand);
            result = await this.SendCommandAsync(ctag);
            if (string.Compare(result.Name, 0, "OK", 0, "OK".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new global::IxneVexMail.MailException("0", result.Value);
            }
            // The reply value is read line by line as a ByteCursor. Reading stops at the line
            // beginning with ctag, which ends the tagged reply.
            global::IxneVexMail.ByteCursor pszBuf = (global::IxneVexMail.ByteCursor)result.Value;
            string ph = "";
            int iLine = 1;
            string seq = "";
            while (this.TryReadLine(pszBuf, ref ph))
            {
                if (string.Compare(ph, 0, ctag, 0, ctag.Length, global::System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    break;
                }
                // The cursor moves past the line just read so the next TryReadLine starts after
                // it.
                pszBuf = pszBuf + ph.Length;
                {
                    // Matching runs on an upper-cased copy, so a lower-case "search" keyword is
                    // found too.
                    global::IxneVexMail.ByteCursor pUpperBuffer = (global::IxneVexMail.ByteCursor)ph.ToUpper();
                    global::IxneVexMail.ByteCursor pos = global::IxneVexMail.ByteCursor.km(pUpperBuffer, "SEARCH ");
                    if (pos == null)
                        continue;
                    // After the keyword, spaces, tabs and '(' are skipped, and the rest of the
                    // line from there is appended to seq.
                    pos = pos + "SEARCH ".Length;
                    while (pos.ckt == ' ' || pos.ckt == '\t' || pos.ckt == '(')
                    {
                        pos++;
                    }
                    seq += pos.ToString();
                    continue;
                }
            }
            var msgList = new global::System.Collections.Generic.List<global::IxneVexMail.MailInfo>();
            // In UID-only mode no FETCH is sent. Each non-empty token split on space, CR or LF
            // becomes an item holding only UIDL and a zero-based Index, e.g. "4 7 9" gives indices
            // 0, 1 and 2.
            if (this.imap4UidOnly)
            {
                var ids = seq.Split(" \r\n".ToCharArray());
                int index = 0;
                for (int i = 0; i < ids.Length; i++)
                {
                    string uidl = ids[i].Trim();
                    if (uidl.Length > 0)
                    {
                        var item = new global::IxneVexMail.MailInfo();
                        item.UIDL = uidl;
                        item.Index = index;
                        index++;
                        msgList.Add(item);
                    }
                }
                // A new list is returned, so later changes to msgList do not reach the caller.
                int count = msgList.Count;
                var list = new global::System.Collections.Generic.List<global::IxneVexMail.MailInfo>();
                for (int i = 0; i < count; i++)
                {
                    list.Add(msgList[i]);
                }
                return list;
            }
            // Surrounding CR, LF, parentheses, spaces and tabs are trimmed so chunking and comma
            // replacement see only the UID list.
            seq = seq.Trim("\r\n() \t".ToCharArray());
            // Each pass cuts at the first space at or after offset 4096. For example, a
            // 5000-character seq with a space at 4100 yields chunk 0–4099, and the rest starts at
            // 4101. If no space follows offset 4096, the loop stops and the remainder stays one
            // longer chunk.
            const int MAX_UIDl_CMD_BUFFER = 4096;
            var seqList = new global::System.Collections.Generic.List<string>();
            while (seq.Length > MAX_UIDl_CMD_BUFFER)
            {
                int pos = seq.IndexOf(" ", MAX_UIDl_CMD_BUFFER);
                if (pos < 0)
                    break;
                string curseq = seq.Substring(0, pos).Trim();
                seq = seq.Substring(pos + 1).Trim();
                if (curseq.Length > 0)
                {
                    seqList.Add(curseq);
                }
            }
            // The leftover is always added, even when empty. Empty chunks are skipped inside the
            // fetch loop.
            seqList.Add(seq);
            for (int l = 0; l < seqList.Count; l++)
            {
                seq = seqList[l];
                if (seq.Length <= 0)
                    continue;
                // Spaces become commas, turning "4 7 9" into the UID set "4,7,9".
                seq = seq.Replace(" ", ",");
                ctag = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
                this.previousCommand = string.Format("{0} UID FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", ctag, seq);
                await this.ConnectAsync3(this.previousCommand);
                result = await this.SendCommandAsync(ctag);
                if (string.Compare(result.Name, 0, "OK", 0, "OK".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new global::IxneVexMail.MailException("0", result.Value);
                }
                // The FETCH reply is walked the same way as the search reply, up to the tagged
                // line.
                pszBuf = (global::IxneVexMail.ByteCursor)result.Value;
                // Index numbering continues from the items already gathered by earlier chunks.
                iLine = msgList.Count + 1;
                string szLine = "";
                while (this.TryReadLine(pszBuf, ref szLine))
                {
                    if (string.Compare(szLine, 0, ctag, 0, ctag.Length, global::System.StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        break;
                    }
                    pszBuf = pszBuf + szLine.Length;
                    {
                        global::IxneVexMail.ByteCursor pUpperBuffer = (global::IxneVexMail.ByteCursor)szLine.ToUpper();
                        // Only lines containing FETCH in the upper-cased copy produce an item.
                        // Other untagged lines are skipped.
                        global::IxneVexMail.ByteCursor pos = global::IxneVexMail.ByteCursor.km(pUpperBuffer, "FETCH ");
                        if (pos == null)
                        {
                            continue;
                        }
                        pos = pos + "FETCH ".Length;
                        while (pos.ckt == ' ' || pos.ckt == '\t' || pos.ckt == '(')
                        {
                            pos++;
                        }
                        var item = new global::IxneVexMail.MailInfo();
                        string uid;
                        global::IxneVexMail.ByteCursor pTagBuf;
                        global::IxneVexMail.ByteCursor end;
                        // The text after "UID " is taken up to the jz(" )") position when one is
                        // returned, else to the line end. It is then trimmed of spaces, ')' and
                        // tabs.
                        pTagBuf = global::IxneVexMail.ByteCursor.km(pos, "UID ");
                        if (pTagBuf != null)
                        {
                            pTagBuf = pTagBuf + "UID ".Length;
                            end = pTagBuf.jz(" )");
                            if (end != null)
                                uid = pTagBuf.ko(end - pTagBuf);
                            else
                                uid = pTagBuf.ToString();
                            uid = uid.Trim(" )\t".ToCharArray());
                            item.UIDL = uid;
                        }
                        string num;
                        pTagBuf = global::IxneVexMail.ByteCursor.km(pos, "RFC822.SIZE ");
                        if (pTagBuf != null)
                        {
                            pTagBuf = pTagBuf + "RFC822.SIZE ".Length;
                            end = pTagBuf.jz(" )");
                            if (end != null)
                                num = pTagBuf.ko(end - pTagBuf);
                            else
                                num = pTagBuf.ToString();
                            num = num.Trim(" )\t".ToCharArray());
                            // A size that is not numeric or overflows int is ignored, leaving Size
                            // at its default, and the item is still added.
                            try
                            {
                                item.Size = int.Parse(num);
                            }
                            catch (global::System.Exception)
                            {
                            }
                        }
                        string strFlags;
                        pTagBuf = global::IxneVexMail.ByteCursor.km(pos, "FLAGS ");
                        if (pTagBuf != null)
                        {
                            pTagBuf = pTagBuf + "FLAGS ".Length;
                            end = pTagBuf.ju(')');
                            if (end != null)
                            {
                                // The flag text is cut from the original-case line so flag names
                                // keep their case. It is stripped of parentheses and re-wrapped,
                                // e.g. \Seen \Flagged becomes (\Seen \Flagged).
                                strFlags = szLine.Substring(pTagBuf.cks, end - pTagBuf).Trim("()".ToCharArray());
                                item.bcs = string.Format("({0})", strFlags);
                            }
                        }
                        // An item missing UID, size or flags is still added with those fields
                        // unset. On the first chunk, numbering starts at 1.
                        item.Index = iLine;
                        iLine++;
                        msgList.Add(item);
                        continue;
                    }
                }
            }
            {
                // The gathered items are copied into a fresh list for the caller.
                int size = msgList.Count;
                var list = new global::System.Collections.Generic.List<global::IxneVexMail.MailInfo>();
                for (int i = 0; i < size; i++)
                {
                    list.Add(msgList[i]);
                }
                return list;
            }
        }

        /// <summary>
        /// Trims the conversation log, runs HandleFaultAsync, then returns a snapshot of the
        /// attachments collection.
        /// </summary>
        private async global::System.Threading.Tasks.Task<global::System.Collections.Generic.IList<global::IxneVexMail.MailInfo>> GetCachedMessagesAsync()
        {
            // A log longer than 4 × 1024 × 1024 characters is emptied and replaced by a single
            // note line, so it cannot keep growing.
            if (this.conversationBuffer.Length > (4 * 1024 * 1024))
            {
                this.conversationBuffer.Remove(0, this.conversationBuffer.Length);
                this.conversationBuffer.Append("Too many content in Conversation (more than 4MB), clear now.\r\n");
            }
            // isActive is cleared and HandleFaultAsync is awaited with null arguments before the
            // list is read.
            this.isActive = false;
            await this.HandleFaultAsync(null, null, false);
            // Only the list is new; the MailInfo objects in it are the same instances held in
            // attachments.
            int size = this.attachments.Count;
            var list = new global::System.Collections.Generic.List<global::IxneVexMail.MailInfo>();
            for (int i = 0; i < size; i++)
            {
                list.Add(this.attachments[i]);
            }
            return list;
        }

        /// <summary>
        /// Sends POP3 STAT untagged, so SendCommandAsync gets an empty tag.
        /// </summary>
        private async global::System.Threading.Tasks.Task<int> GetMessageCountAsync()
        {
            this.previousCommand = string.Format("STAT\r\n");
            await this.ConnectAsync3(this.previousCommand);
            global::IxneVexMail.MailClient.CommandResponse result = await this.SendCommandAsync("");
            // The first character of the reply name must be '+'. A reply starting with '-' throws
            // with result.Value.
            if (result.Name[0] != '+')
            {
                throw new global::IxneVexMail.MailException("0", result.Value);
            }
            string statstr = result.Value;
            // For a value shaped like "+OK 3 1200", the text after the first gap is "3 1200", and
            // the token before its next gap is "3". A value with fewer than two gaps throws.
            int pos = statstr.IndexOfAny(" \t".ToCharArray());
            if (pos == -1)
            {
                throw new global::IxneVexMail.MailException("0", result.Value);
            }
            string word = statstr.Substring(pos).Trim(" \t".ToCharArray());
            pos = word.IndexOfAny(" \t".ToCharArray());
            if (pos == -1)
            {
                throw new global::IxneVexMail.MailException("0", result.Value);
            }
            // int.Parse throws FormatException when that token is not numeric.
            int iCount = int.Parse(word.Substring(0, pos).Trim(" \t".ToCharArray()));
            return iCount;
        }

        /// <summary>
        /// Builds an EWS GetFolder request for defaultFolder, posts it and returns the folder's
        /// TotalCount.
        /// </summary>
        private async global::System.Threading.Tasks.Task<int> GetFolderCountAsync()
        {
            int rl;
            // The request uses a copy ki of the server settings, and the service URL comes from
            // BuildServiceUrl(ki).
            global::IxneVexMail.ClientSettings ki = this.mailServer.Copy();
            string su = global::IxneVexMail.MailClient.BuildServiceUrl(ki);
            string sPath = "";
            // defaultFolder equal to "inbox" in any case maps to the distinguished inbox folder.
            // When Alias is set, a Mailbox element targets that address's inbox. Any other value
            // is used directly as an EWS FolderId.
            if (string.Compare(this.defaultFolder, "inbox", global::System.StringComparison.OrdinalIgnoreCase) == 0)
            {
                this.mailServer = ki.Copy();
                if (ki.Alias.Length > 0)
                {
                    sPath += "<FolderIds><t:DistinguishedFolderId Id=\"inbox\">";
                    sPath += string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", ki.Alias);
                    sPath += "</t:DistinguishedFolderId></FolderIds>";
                }
                else
                {
                    sPath += "<FolderIds><t:DistinguishedFolderId Id=\"inbox\" />";
                    sPath += "</FolderIds>";
                }
            }
            else
            {
                sPath = string.Format("<FolderIds><t:FolderId Id=\"{0}\"/></FolderIds>", this.defaultFolder);
            }
            string sr = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string ss = "";
            // BuildSoapHeader appends the SOAP header and fills ss by reference. ss is then passed
            // with the credentials and AuthType to PostRequestAsync.
            sr += this.BuildSoapHeader(ki, ref ss);
            sr = string.Concat(sr, "<s:Body><GetFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>", sPath, "</GetFolder></s:Body></s:Envelope>");
            byte[] buffer = global::System.Text.Encoding.UTF8.GetBytes(sr);
            string strResponse = await this.PostRequestAsync(su, ki.User, ki.Password, ki.AuthType, buffer, ss);
            global::Windows.Data.Xml.Dom.XmlDocument xml = new global::Windows.Data.Xml.Dom.XmlDocument();
            xml.LoadXml(strResponse);
            // The s, t and m prefixes are registered so the XPath strings from BuildXPath, which
            // use m: and t:, resolve against the EWS namespaces.
            global::Windows.Foundation.Collections.PropertySet nsManager = new global::Windows.Foundation.Collections.PropertySet();
            ((global::System.Collections.Generic.IDictionary<string, object>)nsManager).Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ((global::System.Collections.Generic.IDictionary<string, object>)nsManager).Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ((global::System.Collections.Generic.IDictionary<string, object>)nsManager).Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            var tnode = xml.DocumentElement;
            var node = tnode.SelectSingleNodeNS(global::IxneVexMail.MailClient.BuildXPath("GetFolder", "m:ResponseCode"), nsManager);
            // A missing ResponseCode counts as success. The check compares only the first seven
            // characters against NoError, ignoring case.
            string strStatusCode = "NoError";
            if (node != null)
            {
                strStatusCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }
            if (string.Compare(strStatusCode, 0, ("NoError"), 0, ("NoError").Length, global::System.StringComparison.OrdinalIgnoreCase) != 0)
            {
                // On failure, MessageText (or "Server Error" when absent) is thrown with the
                // response code as the MailException code.
                node = tnode.SelectSingleNodeNS(global::IxneVexMail.MailClient.BuildXPath("GetFolder", "m:MessageText"), nsManager);
                string strMessageText = "Server Error";
                if (node != null)
                {
                    strMessageText = node.InnerText;
                }
                throw new global::IxneVexMail.MailException(strStatusCode, strMessageText);
            }
            // TotalCount is read from the returned Folder element, then trimmed and parsed, e.g. "
            // 128\r\n" gives 128.
            string szTotalCount = tnode.SelectSingleNodeNS(global::IxneVexMail.MailClient.BuildXPath("GetFolder", "m:Folders/t:Folder/t:TotalCount"), nsManager).InnerText;
            rl = int.Parse(szTotalCount.Trim(" \t\r\n".ToCharArray()));
            return rl;
        }
    }
}
