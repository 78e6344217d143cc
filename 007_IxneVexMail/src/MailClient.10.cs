/*
 * Carries out mailbox operations for several protocols: IMAP unsubscribe and search-then-fetch, a
 * POP3 STAT count, and an Exchange EWS GetFolder total count. Each IMAP step builds a tagged
 * command into lastCommand, hands it to LoginAsync, then reads the reply with ExecuteCommandAsync
 * and the same tag. Any reply whose name does not begin with "OK" becomes a ServerException.
 * Search and fetch replies are scanned piece by piece with BufferCursor until the tagged
 * completion line. Folder paths are checked by QuoteImapFolderPath before being quoted into
 * commands, and SOAP values are entity-escaped before being placed in XML.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text;
using System.Globalization;

using Windows.Security.Cryptography;
using Windows.Networking.Connectivity;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

using System.Net.Http;
using System.Net.Http.Headers;

using Windows.Security.Credentials;
using Windows.Foundation.Collections;
using Windows.Data.Xml.Dom;
using System.Runtime.CompilerServices;


namespace IxneVexMail
{
    public sealed partial class MailClient
    {
        /// <summary>
        /// Unsubscribe the specified mail box folder
        /// </summary>
        /// <param name="folder">The folder to unsubscribe</param>
        /// <returns> The awaitable task</returns>
        async private Task UnsubscribeInternal(MailFolder folder)
        {
            // Not supported
            if (currentServer.Protocol == ProtocolType.POP3)
            {
                // POP3, EWS and WebDAV servers are rejected before any command is sent, each with
                // code "0" and an "-ERR" text shaped like a POP3 error reply; any other protocol
                // continues to the IMAP command.
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (currentServer.Protocol == ProtocolType.ExchangeEWS)
            {
                throw new ServerException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            }
            else if (currentServer.Protocol == ProtocolType.ExchangeWebDAV)
            {
                throw new ServerException("0", "-ERR ExchangeWebDAV protocol doesn't support the operation!");
            }

            // A folder not marked subscribed sends nothing and returns without error.
            if (folder.Subscribed)
            {
                // The tag is "A" plus the next counter value padded to four digits, so a counter
                // of 7 gives "A0007".
                string TAG = string.Format("A{0}", NextCommandTag().ToString("d4"));

                string ServerPath = folder.ServerPath;
                lastCommand = string.Format("{0} UNSUBSCRIBE \"{1}\"\r\n", TAG, QuoteImapFolderPath(ServerPath));

                await LoginAsync(lastCommand);

                // The same tag is passed so the reply reader can recognise the tagged completion
                // line that ends this command's output.
                ImapResponse response = await ExecuteCommandAsync(TAG);

                // Only the first two characters of the response name are compared,
                // case-insensitively, so NO or BAD replies throw with the server's text.
                if (String.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new ServerException("0", response.Value);
                }

                // The local flag is cleared only after the server answers OK, so a failed command
                // leaves the folder still marked subscribed.
                folder.subscribed = false;
            }

        }

        /// <summary>
        /// Returns the mail infos loaded for the current folder
        /// </summary>
        /// <returns></returns>
        async private Task<IList<MailInfo>> GetMailInfosInternal()
        {
            // The body runs at most once, because the notice it appends is far shorter than the
            // cap of 4,194,304 characters.
            while (conversationBuilder.Length > 1024 * 1024 * 4)
            {
                conversationBuilder.Remove(0, conversationBuilder.Length);
                conversationBuilder.Append("Too many content in Conversation (more than 4MB), clear now.\r\n");
            }

            isOpen = false;
            await StartFault(null, null, false);

            // The returned list is new but holds the same MailInfo objects as mailboxItems, so
            // adding or removing entries does not change mailboxItems, while edits to an item do.
            int mailcount = mailboxItems.Count;
            List<MailInfo> infos = new List<MailInfo>();
            for (int i = 0; i < mailcount; i++)
            {
                infos.Add(mailboxItems[i]);
            }
            return infos;
        }

        async private Task<IList<MailInfo>> StartSearchMail(string UIDs)
        {
            // Not supported
            if (currentServer.Protocol == ProtocolType.POP3)
            {
                throw new ServerException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            else if (currentServer.Protocol == ProtocolType.ExchangeEWS)
            {
                throw new ServerException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            }
            else if (currentServer.Protocol == ProtocolType.ExchangeWebDAV)
            {
                throw new ServerException("0", "-ERR ExchangeWebDAV protocol doesn't support the operation!");
            }

            string TAG = string.Format("A{0}", NextCommandTag().ToString("d4"));

            // Select specific mail box folder
            string path = defaultFolder;
            // The search always runs against defaultFolder, which must be selected before UID
            // SEARCH can apply.
            lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", TAG, QuoteImapFolderPath(path));

            await LoginAsync(lastCommand);
            ImapResponse response = await ExecuteCommandAsync(TAG);

            if (String.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new ServerException("0", response.Value);
            }

            TAG = string.Format("A{0}", NextCommandTag().ToString("d4"));

            // UID SEARCH
            if (UIDs != null && UIDs.IndexOfAny("\r\n".ToCharArray()) >= 0)
            {
                throw new ArgumentException("Search criteria must not contain line breaks.", "UIDs");
            }
            // The criteria go into the command verbatim, for example "UNSEEN" or "ALL"; only CR
            // and LF are refused, because either would end this command line early.
            lastCommand = string.Format("{0} UID SEARCH {1}\r\n", TAG, UIDs);

            await LoginAsync(lastCommand);

            response = await ExecuteCommandAsync(TAG);

            if (String.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new ServerException("0", response.Value);
            }

            // < * SEARCH 16 21 26 30 33 44 46 109 110 124 130 131 133 138 141 142
            BufferCursor pos = (BufferCursor)response.Value;

            // queryID receives each piece of the reply in turn; the start value set beside it is
            // not read in this loop.
            string queryID = "";
            int start = 1;

            string uids = "";

            // Reading stops at the first piece beginning with this command's tag, which is the
            // completion line rather than data.
            while (TryReadQuotedString(pos, ref queryID))
            {
                if (String.Compare(queryID, 0, TAG, 0, TAG.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    break;
                }

                // An uppercase copy is searched so that "search" in any case is found, and the
                // text after the keyword is added to uids.
                BufferCursor temp_uidl = (BufferCursor)queryID.ToUpper();

                BufferCursor search = BufferCursor.FindString(temp_uidl, "SEARCH ");

                if (search == null)
                {
                    pos += queryID.Length;
                    continue;
                }

                search += "SEARCH ".Length;

                // Spaces, tabs and an opening parenthesis after the keyword are skipped so only
                // the UID list is kept.
                for (; search.Current == ' ' || search.Current == '\t' || search.Current == '('; search++);

                uids += search.ToString();

                pos += queryID.Length;
            }


            List<MailInfo> list = new List<MailInfo>();

            if (imap4UidOnly)
            {
                // In UID-only mode no FETCH is sent: each non-empty token becomes a MailInfo
                // holding just its UIDL, with Index counting from 0.
                string[] searchItems = uids.Split(" \r\n".ToCharArray());
                int index = 0;
                for (int i = 0; i < searchItems.Length; i++)
                {
                    string str = searchItems[i].Trim();

                    if (str.Length > 0)
                    {
                        MailInfo info = new MailInfo();
                        info.UIDL = str;
                        info.Index = index;
                        index++;
                        list.Add(info);
                    }
                }

                int len = list.Count;
                List<MailInfo> tmp = new List<MailInfo>();

                for (int i = 0; i < len; i++)
                {
                    tmp.Add(list[i]);
                }

                return tmp;
            }

            // Surrounding line breaks, parentheses and blanks are removed so the list starts and
            // ends on a UID.
            uids = uids.Trim("\r\n() \t".ToCharArray());

            List<string> items = new List<string>();

            // The list is cut into chunks of at least 4096 characters, split at the first space at
            // or after that offset; with 5000 characters and a space at 4100, the first chunk is
            // characters 0 to 4099 and the rest starts at 4101.
            int maxUIDLen = 4096;

            while (uids.Length > maxUIDLen)
            {
                int nextSpacePos = uids.IndexOf(" ", maxUIDLen);

                if (nextSpacePos < 0)
                {
                    // When no space follows the offset, the whole remainder stays one chunk.
                    break;
                }

                string uid = uids.Substring(0, nextSpacePos).Trim();
                uids = uids.Substring(nextSpacePos + 1).Trim();

                if (uid.Length > 0)
                {
                    items.Add(uid);
                }
            }

            // Whatever is left after chunking becomes the last item; an empty one is skipped
            // below.
            items.Add(uids);

            for (int i = 0; i < items.Count(); i++)
            {
                uids = items.ElementAt(i);
                if (uids.Length <= 0)
                {
                    continue;
                }

                // Spaces become commas to form an IMAP UID set, so "16 21 26" becomes "16,21,26".
                uids = uids.Replace(" ", ",");

                TAG = string.Format("A{0}", NextCommandTag().ToString("d4"));

                // Each chunk gets its own tag and one UID FETCH asking for the UID, byte size and
                // flags of every message in the set.
                lastCommand = string.Format("{0} UID FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", TAG, uids);

                await LoginAsync(lastCommand);

                response = await ExecuteCommandAsync(TAG);

                if (String.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new ServerException("0", response.Value);
                }

                pos = (BufferCursor)response.Value;

                queryID = "";
                start = 1;

                while (TryReadQuotedString(pos, ref queryID))
                {
                    if (String.Compare(queryID, 0, TAG, 0, TAG.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        break;
                    }

                    // Keywords are matched in an uppercase copy, so positions found there also
                    // index the original piece.
                    BufferCursor temp_uidl = (BufferCursor)queryID.ToUpper();

                    BufferCursor fetch = BufferCursor.FindString(temp_uidl, "FETCH ");

                    if (fetch == null)
                    {
                        pos += queryID.Length;
                        continue;
                    }

                    fetch += "FETCH ".Length;

                    for (; fetch.Current == ' ' || fetch.Current == '\t' || fetch.Current == '('; fetch++);

                    MailInfo mail = new MailInfo();
                    BufferCursor uid = BufferCursor.FindString(fetch, "UID ");
                    string txt;

                    if (uid != null)
                    {
                        uid += "UID ".Length;

                        // The UID value ends at the first " )" after it, or at the end of the
                        // piece when none is found; the cursor difference gives its length.
                        BufferCursor temp = uid.IndexOfString(" )");

                        if (temp != null)
                        {
                            txt = uid.ReadText(temp - uid);
                        }
                        else
                        {
                            txt = uid.ToString();
                        }

                        txt = txt.Trim(" )\t".ToCharArray());

                        mail.UIDL = txt;
                    }

                    uid = BufferCursor.FindString(fetch, "RFC822.SIZE ");

                    if (uid != null)
                    {
                        uid += "RFC822.SIZE ".Length;

                        BufferCursor temp = uid.IndexOfString(" )");

                        if (temp != null)
                        {
                            txt = uid.ReadText(temp - uid);
                        }
                        else
                        {
                            txt = uid.ToString();
                        }

                        txt = txt.Trim(" )\t".ToCharArray());

                        // A size that does not parse is ignored, leaving Size at its default.
                        try
                        {
                            mail.Size = int.Parse(txt);
                        }
                        catch (Exception) { }
                    }

                    uid = BufferCursor.FindString(fetch, "FLAGS ");

                    if (uid != null)
                    {
                        uid += "FLAGS ".Length;


                        BufferCursor posEnd = uid.IndexOfChar(')');

                        if (posEnd != null)
                        {
                            // The flag text is cut from the original piece at the same position to
                            // keep its case, so "FLAGS (\Seen \Answered)" yields "(\Seen
                            // \Answered)" after trimming and rewrapping.
                            var str = queryID.Substring(uid.Position, posEnd - uid).Trim("()".ToCharArray());
                            mail.imap4Flags = String.Format(CultureInfo.CurrentCulture, "({0})", str);
                        }
                    }

                    // Index counts from 1 within the current FETCH batch, unlike the 0-based
                    // numbering in UID-only mode.
                    mail.Index = start;
                    ++start;
                    list.Add(mail);

                    pos += queryID.Length;
                }
            }


            int len2 = list.Count;
            List<MailInfo> tmp2 = new List<MailInfo>();

            for (int i = 0; i < len2; i++)
            {
                tmp2.Add(list[i]);
            }

            return tmp2;
        }

        // STAT command
        async private Task<int> GetMailCountInternal()
        {
            // The POP3 STAT command carries no tag, so an empty tag is passed when reading the
            // reply.
            lastCommand = string.Format("STAT\r\n");

            await LoginAsync(lastCommand);

            ImapResponse response = await ExecuteCommandAsync("");

            // A POP3 success reply starts with "+", as in "+OK"; anything else throws with the
            // reply text.
            if (response.Name[0] != '+')
            {
                throw new ServerException("0", response.Value);
            }

            var reply = response.Value;

            // With a reply such as "+OK 12 34567", the text after the first blank is trimmed to
            // "12 34567" and the token before its next blank, 12, is returned; a reply lacking
            // that second blank throws.
            var pos = reply.IndexOfAny(" \t".ToCharArray());

            if (pos == -1)
            {
                throw new ServerException("0", response.Value);
            }

            var items = reply.Substring(pos).Trim(" \t".ToCharArray());

            pos = items.IndexOfAny(" \t".ToCharArray());

            if (pos == -1)
            {
                throw new ServerException("0", response.Value);
            }

            return int.Parse(items.Substring(0, pos).Trim(" \t".ToCharArray()));
        }

        // GetFolder API call
        async private Task<int> GetTotalMailCount()
        {
            // A copy of the current server supplies the URL and credentials for this request.
            MailServer server = this.currentServer.Copy();
            string domain = BuildServiceUrl(server);

            string folderRequest = "";

            // The inbox is named with a DistinguishedFolderId, compared case-insensitively; any
            // other defaultFolder value is sent as an EWS folder id.
            if (String.Compare(this.defaultFolder, "inbox", StringComparison.OrdinalIgnoreCase) == 0)
            {
                this.currentServer = server.Copy();
                // A non-empty Alias adds a Mailbox element, so the inbox of that address is
                // queried instead of the signed-in user's own.
                if (server.Alias.Length > 0)
                {
                    folderRequest += "<FolderIds><t:DistinguishedFolderId Id=\"inbox\">";
                    folderRequest += String.Format(CultureInfo.CurrentCulture, "<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", EscapeSoapXmlValue(server.Alias));
                    folderRequest += "</t:DistinguishedFolderId></FolderIds>";
                }
                else
                {
                    folderRequest += "<FolderIds><t:DistinguishedFolderId Id=\"inbox\" />";
                    folderRequest += "</FolderIds>";
                }
            }
            else
            {
                // The id is escaped because it is placed inside a double-quoted XML attribute.
                folderRequest = String.Format(CultureInfo.CurrentCulture, "<FolderIds><t:FolderId Id=\"{0}\"/></FolderIds>", EscapeSoapXmlValue(this.defaultFolder));
            }

            // The request asks for the Default folder shape, which includes the TotalCount element
            // read below.
            string strSoapReq = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">" +
                "<soap:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/>" +
                "</soap:Header>" +
                "<soap:Body>" +
                "<GetFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">" +
                "<FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>" +
                    folderRequest +
                "</GetFolder>" +
                "</soap:Body>" +
                "</soap:Envelope>";

            byte[] bytes = Encoding.UTF8.GetBytes(strSoapReq);
            // The request body is sent as UTF-8 bytes, and the returned body text is parsed as XML
            // below.
            string responseBody = await AuthenticateAsync(domain, server.User, server.Password, bytes);


            XmlDocument xmlFolderShapeResponse = new XmlDocument();
            xmlFolderShapeResponse.LoadXml(responseBody);

            // The prefixes registered here must match those used in the paths given to
            // SelectSingleNodeNS.
            PropertySet xmlNSManager = new PropertySet();
            xmlNSManager.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xmlNSManager.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xmlNSManager.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            var root = xmlFolderShapeResponse.DocumentElement;
            var nodeResponseCode = root.SelectSingleNodeNS(BuildSoapResponsePath("GetFolder", "m:ResponseCode"), xmlNSManager);

            // A missing ResponseCode element is treated as success.
            string responseCode = "NoError";
            if (nodeResponseCode != null)
            {
                responseCode = nodeResponseCode.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // A code that does not begin with "NoError" throws, carrying the server's MessageText
            // or "Server Error" when none is given.
            if (String.Compare(responseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                var nodeMessage = root.SelectSingleNodeNS(BuildSoapResponsePath("GetFolder", "m:MessageText"), xmlNSManager);
                string msg = "Server Error";
                if (nodeMessage != null)
                {
                    msg = nodeMessage.InnerText;
                }

                throw new ServerException(responseCode, msg);
            }

            // The folder's TotalCount text is trimmed and parsed as the returned message count.
            int count = int.Parse(root.SelectSingleNodeNS(BuildSoapResponsePath("GetFolder", "m:Folders/t:Folder/t:TotalCount"), xmlNSManager).InnerText.Trim(" \t\r\n".ToCharArray()));
            return count;
        }

        /// <summary>
        /// Prepares a folder path to sit between double quotes in an IMAP command, refusing line
        /// breaks in every case.
        /// </summary>
        private string QuoteImapFolderPath(string path)
        {
            if (path.IndexOfAny("\r\n".ToCharArray()) >= 0)
            {
                throw new ArgumentException("Folder path must not contain line breaks.", "path");
            }

            if (isCancelled)
            {
                // Backslashes are doubled before quotes are escaped, so the added backslashes are
                // not doubled again; a\b"c becomes a\\b\"c.
                return path.Replace("\\", "\\\\").Replace("\"", "\\\"");
            }

            if (path.IndexOf('"') >= 0)
            {
                // In this branch the path is returned unchanged, so any quote is refused rather
                // than escaped.
                throw new ArgumentException("Folder path must not contain quotes.", "path");
            }

            return path;
        }

        /// <summary>
        /// All five predefined XML entities are escaped, so one result fits both element text and a
        /// double-quoted attribute.
        /// </summary>
        private static string EscapeSoapXmlValue(string value)
        {
            // The ampersand is replaced first so that the entities produced by the later
            // replacements are not escaped again. For example, "<" becomes "&lt;" rather than
            // "&amp;lt;".
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;")
                .Replace("\"", "&quot;").Replace("'", "&apos;");
        }
    }
}
