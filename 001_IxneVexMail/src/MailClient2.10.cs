/*
 * Lists messages and counts them over several mail protocols. GetMailInfosAsync works only over
 * IMAP: it selects the default folder, runs a UID SEARCH, and then either returns the bare UIDs or
 * fetches UID, size and flags in batches of about 4096 characters of UIDs. GetMailInfosExAsync
 * caps the conversation log, resets the ready flag and returns a snapshot of the mailAddresses
 * list. The private helpers read a message count over POP3 STAT, an EWS GetFolder request or a
 * WebDAV SEARCH. Every IMAP command records its text in lastCommand and takes a fresh tag from
 * NextCommandTag, and ConnectAsync3 is awaited with that tag right after each send.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace IxneVexMail
{
    internal sealed partial class MailClient2
    {
        /// <summary>
        /// Gets Messages Collection.
        /// </summary>
        public async Task<IList<MailInfo>> GetMailInfosAsync(string criteria)
        {
            // Only IMAP gets past these three checks: POP3, EWS and WebDAV each throw before any
            // command is sent.
            if (connectionSettings.Protocol == ServerProtocol2.Pop3)
            {
                throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
            }

            if (connectionSettings.Protocol == ServerProtocol2.ExchangeEWS)
            {
                throw new MailException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            }

            if (connectionSettings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                throw new MailException("0", "-ERR ExchangeWebDAV protocol doesn't support the operation!");
            }

            // The tag is "A" plus the counter padded to four digits, so a counter value of 7 gives
            // "A0007". The tagged completion line is later matched against it.
            string tag = string.Format("A{0}", NextCommandTag().ToString("d4"));

            string folder = defaultFolder;
            // When isFolderSelected is true, backslashes in the folder name are doubled inside the
            // quoted string; otherwise the name is sent unchanged.
            if (isFolderSelected)
            {
                lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, folder.Replace("\\", "\\\\"));
            }
            else
            {
                lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", tag, folder);
            }

            await SendTextAsync(lastCommand);

            CommandResponse reply = await ConnectAsync3(tag);
            // Only the first two characters of the reply status are compared with "OK", ignoring
            // case; any other status throws with the server's response text.
            if (String.Compare(reply.Command, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", reply.RespText);
            }

            tag = string.Format("A{0}", NextCommandTag().ToString("d4"));

            // The criteria string is put into the command verbatim, so the caller must pass valid
            // IMAP search syntax.
            lastCommand = string.Format("{0} UID SEARCH {1}\r\n",
                    tag, criteria);

            await SendTextAsync(lastCommand);

            reply = await ConnectAsync3(tag);
            if (String.Compare(reply.Command, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", reply.RespText);
            }

            // The cursor walks the whole response, and each token read is treated as one line.
            ByteCursor cursor = (ByteCursor)reply.RespText;

            string line = "";
            int nIndex = 1;
            string criteriaResults = "";
            // Reading stops at the tagged completion line. Untagged lines with no "SEARCH " are
            // skipped by moving the cursor past them.
            while (TryReadToken(cursor, ref line))
            {
                if (String.Compare(line, 0, tag, 0, tag.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    break;
                }

                ByteCursor point = (ByteCursor)line.ToUpper();
                point = ByteCursor.FindSequence(point, "SEARCH ");
                if (point == null)
                {
                    cursor += line.Length;
                    continue;
                }

                point += "SEARCH ".Length;

                // Spaces, tabs and an opening parenthesis after the keyword are skipped, so only
                // the UID list is kept.
                for (; (point.Current == ' ' || point.Current == '\t' || point.Current == '('); point++)
                { }

                // The rest of every SEARCH line is appended; for "* SEARCH 4 9 12" this adds "4 9
                // 12".
                criteriaResults += point.ToString();
                cursor += line.Length;
            }

            List<MailInfo> mails = new List<MailInfo>();
            // In UID-only mode no FETCH is sent. Each non-empty token becomes a MailInfo holding
            // only its UIDL and a zero-based Index.
            if (imap4UidOnly)
            {
                // Use UIDL to seach messages
                string[] aUID = criteriaResults.Split(' ', '\r', '\n');
                int index = 0;
                for (int j = 0; j < aUID.Length; j++)
                {
                    string strUIDL = aUID[j].Trim();

                    if (strUIDL.Length > 0)
                    {
                        MailInfo info = new MailInfo();
                        info.UIDL = strUIDL;
                        info.Index = index;
                        index++;

                        mails.Add(info);
                    }
                }

                int iCount = mails.Count;

                // The caller receives a new list built from the collected entries.
                List<MailInfo> ms = new List<MailInfo>();

                for (int j = 0; j < iCount; j++)
                {
                    ms.Add(mails[j]);
                }

                return ms;
            }

            // Use UID to seach messages, then fetch size and flags information
            criteriaResults = criteriaResults.Trim("\r\n() \t".ToCharArray());
            // Each entry will hold one space-separated run of UIDs to be sent in a single FETCH.
            List<string> uidGroups = new List<string>();

            // The string is cut at the first space at or after position 4096, so no UID is split.
            // If no space follows that point, the loop stops and the rest is kept whole.
            int nPos = 4096; // one query holds about 4096 characters of UIDs
            while (criteriaResults.Length > nPos)
            {
                int nSpace = criteriaResults.IndexOf(" ", nPos);
                if (nSpace < 0)
                {
                    break;
                }

                string uid = criteriaResults.Substring(0, nSpace).Trim();
                criteriaResults = criteriaResults.Substring(nSpace + 1).Trim();

                if (uid.Length > 0)
                {
                    uidGroups.Add(uid);
                }
            }

            // The remainder is added even when empty; empty groups are skipped when sending.
            uidGroups.Add(criteriaResults);

            for (int k = 0; k < uidGroups.Count; k++)
            {
                criteriaResults = uidGroups[k];

                if (criteriaResults.Length <= 0)
                {
                    continue;
                }

                // Spaces become commas to form an IMAP sequence set, so "4 9 12" becomes "4,9,12".
                criteriaResults = criteriaResults.Replace(" ", ",");

                tag = string.Format("A{0}", NextCommandTag().ToString("d4"));

                lastCommand = string.Format("{0} UID FETCH {1} (UID RFC822.SIZE FLAGS)\r\n",
                    tag, criteriaResults);

                await SendTextAsync(lastCommand);

                reply = await ConnectAsync3(tag);
                if (String.Compare(reply.Command, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new MailException("0", reply.RespText);
                }

                cursor = (ByteCursor)reply.RespText;

                line = "";
                // Index keeps counting across batches and starts at 1. If the first batch adds 3
                // entries, the second batch starts at 4.
                nIndex = mails.Count + 1;
                while (TryReadToken(cursor, ref line))
                {
                    if (String.Compare(line, 0, tag, 0, tag.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        break;
                    }

                    ByteCursor point = (ByteCursor)line.ToUpper();
                    point = ByteCursor.FindSequence(point, "FETCH ");
                    if (point == null)
                    {
                        cursor += line.Length;
                        continue;
                    }
                    point += "FETCH ".Length;

                    for (; (point.Current == ' ' || point.Current == '\t' || point.Current == '('); point++)
                    { }

                    // Each FETCH line becomes one MailInfo. An item missing from the line leaves
                    // that field at its default.
                    MailInfo info = new MailInfo();
                    ByteCursor ps = ByteCursor.FindSequence(point, "UID ");
                    if (ps != null)
                    {
                        ps += "UID ".Length;
                        // The value runs up to the position IndexOfString reports, or to the end
                        // of the line when that is null. Trailing spaces, parentheses and tabs are
                        // then trimmed.
                        ByteCursor pe = ps.IndexOfString(" )");
                        string strUID = "";
                        if (pe == null)
                        {
                            strUID = ps.ToString();
                        }
                        else
                        {
                            strUID = ps.ReadString(pe - ps);
                        }

                        strUID = strUID.Trim(" )\t".ToCharArray());

                        info.UIDL = strUID;
                    }

                    ps = ByteCursor.FindSequence(point, "RFC822.SIZE ");
                    if (ps != null)
                    {
                        ps += "RFC822.SIZE ".Length;
                        ByteCursor pe = ps.IndexOfString(" )");
                        string strSize = "";
                        if (pe == null)
                        {
                            strSize = ps.ToString();
                        }
                        else
                        {
                            strSize = ps.ReadString(pe - ps);
                        }

                        strSize = strSize.Trim(" )\t".ToCharArray());

                        // A size that fails to parse is ignored, and Size keeps its default.
                        try
                        {
                            info.Size = Int32.Parse(strSize);
                        }
                        catch (Exception)
                        { }
                    }

                    ps = ByteCursor.FindSequence(point, "FLAGS ");
                    if (ps != null)
                    {
                        ps += "FLAGS ".Length;
                        ByteCursor pe = ps.IndexOfChar(')');
                        if (pe != null)
                        {
                            // The flags are cut from the original-case line at the position found
                            // in the uppercased copy, so their case is kept. They are then
                            // re-wrapped in parentheses, for example "(\Seen \Flagged)".
                            string flags = line.Substring(ps.Position, pe - ps).Trim("()".ToCharArray());
                            info.Flags = String.Format("({0})", flags);
                        }
                    }

                    info.Index = nIndex;
                    nIndex++;

                    mails.Add(info);

                    cursor += line.Length;
                }
            }

            int iMsgCount = mails.Count;

            // As in the UID-only path, a new list is returned.
            List<MailInfo> msgs = new List<MailInfo>();

            for (int j = 0; j < iMsgCount; j++)
            {
                msgs.Add(mails[j]);
            }

            return msgs;
        }


        /// <summary>
        /// Gets Messages Collection.
        /// </summary>
        public async Task<IList<MailInfo>> GetMailInfosExAsync()
        {
            // Once the log passes 1024 * 4096 characters (4,194,304), it is emptied and replaced
            // by a single notice line.
            if (conversationBuilder.Length > 1024 * 4096)
            {
                conversationBuilder.Remove(0, conversationBuilder.Length);
                conversationBuilder.Append("Too many content in Conversation (more than 4MB), clear now.\r\n");
            }

            isReady = false;

            await LogErrorAsync(null, null, false);

            // The result is a separate list, so changes the caller makes to it do not touch
            // mailAddresses.
            int iCount = mailAddresses.Count;

            List<MailInfo> msgs = new List<MailInfo>();

            for (int i = 0; i < iCount; i++)
            {
                msgs.Add(mailAddresses[i]);
            }

            return msgs;
        }

        /// <summary>
        /// Sends STAT and reads the first number after the status word. For a text such as "+OK 5
        /// 1200", the part after the first whitespace, trimmed, is "5 1200", and the token before
        /// its next whitespace gives 5.
        /// </summary>
        private async Task<int> GetPop3MailCountAsync()
        {
            lastCommand = string.Format("STAT\r\n");

            await SendTextAsync(lastCommand);

            CommandResponse reply = await ConnectAsync3("");
            // A reply counts as success only when its status starts with '+'.
            if (reply.Command[0] != '+')
            {
                throw new MailException("0", reply.RespText);
            }

            string sMessageCount = reply.RespText;

            int point = sMessageCount.IndexOfAny(" \t".ToCharArray());

            // Throws when there is no whitespace after the status or only one field follows it;
            // Int32.Parse throws on a non-numeric count.
            if (point == -1)
            {
                throw new MailException("0", reply.RespText);
            }

            string rest = sMessageCount.Substring(point).Trim(" \t".ToCharArray());
            point = rest.IndexOfAny(" \t".ToCharArray());

            if (point == -1)
            {
                throw new MailException("0", reply.RespText);
            }

            int iCount = Int32.Parse(rest.Substring(0, point).Trim(" \t".ToCharArray()));

            return iCount;
        }

        private async Task<int> GetEwsMailCountAsync()
        {
            // The request is built from a copy of the settings.
            AccountSettings settings = connectionSettings.Copy();
            string uri = BuildServerUrl(settings);
            string folderIds = "";

            // The folder name "inbox", in any case, maps to the distinguished inbox id, with a
            // Mailbox element when an alias is set. Any other name is sent as a literal EWS
            // FolderId.
            if (string.Compare(defaultFolder, "inbox", StringComparison.OrdinalIgnoreCase) == 0)
            {
                connectionSettings = settings.Copy();

                if (settings.Alias.Length > 0)
                {
                    folderIds += "<FolderIds><t:DistinguishedFolderId Id=\"inbox\">";
                    folderIds += string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", settings.Alias);
                    folderIds += "</t:DistinguishedFolderId></FolderIds>";
                }
                else
                {
                    folderIds += "<FolderIds><t:DistinguishedFolderId Id=\"inbox\" />";
                    folderIds += "</FolderIds>";
                }
            }
            else
            {
                folderIds = String.Format("<FolderIds><t:FolderId Id=\"{0}\"/></FolderIds>", defaultFolder);
            }

            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string header = "";
            // BuildImpersonationHeader returns the SOAP header text and can also set header
            // through ref, and header is passed on to SendEwsRequestAsync.
            request += BuildImpersonationHeader(settings, ref header);
            request += "<s:Body><GetFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>" + folderIds + "</GetFolder></s:Body></s:Envelope>";

            byte[] aData = Encoding.UTF8.GetBytes(request);


            string response;
            response = await SendEwsRequestAsync(uri, settings.User, settings.Password, settings.AuthType, aData, header);


            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);

            PropertySet nm = new PropertySet();
            nm.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nm.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nm.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlElement root = doc.DocumentElement;

            IXmlNode node = root.SelectSingleNodeNS(BuildResponsePath("GetFolder", "m:ResponseCode"), nm);
            // A missing ResponseCode counts as NoError. Only the first seven characters are
            // compared, ignoring case.
            string code = "NoError";
            if (node != null)
            {
                code = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            if (String.Compare(code, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                // On an error code, the MessageText is thrown along with the code, or "Server
                // Error" when that node is absent.
                node = root.SelectSingleNodeNS(BuildResponsePath("GetFolder", "m:MessageText"), nm);
                string message = "Server Error";
                if (node != null)
                {
                    message = node.InnerText;
                }

                throw new MailException(code, message);
            }

            // The count is the folder's TotalCount element, trimmed of whitespace and parsed as an
            // integer.
            return int.Parse(root.SelectSingleNodeNS(BuildResponsePath("GetFolder", "m:Folders/t:Folder/t:TotalCount"), nm).InnerText.Trim(" \t\r\n".ToCharArray()));
        }

        private async Task<int> GetWebDavMailCountAsync()
        {
            AccountSettings settings = connectionSettings.Copy();
            string uri = BuildMailboxUrl(settings);

            string folder = defaultFolder;
            // The SQL asks for DAV:visiblecount on the folder, grouped by DAV:isfolder; the folder
            // name is inserted without escaping.
            string sendBody = string.Concat("<?xml version=\"1.0\"?><D:searchrequest xmlns:D=\"DAV:\"><D:sql>SELECT \"DAV:visiblecount\" FROM \"", folder, "\"  GROUP BY \"DAV:isfolder\" </D:sql></D:searchrequest>");

            await SetCurrentFolderAsync(sendBody);

            string webdavresponse = await SendWebDavRequestAsync(uri, "SEARCH", "text/xml", settings.User, settings.Password, Encoding.UTF8.GetBytes(sendBody), null);


            XmlDocument doc = new XmlDocument();
            doc.LoadXml(webdavresponse);

            PropertySet nm = new PropertySet();
            // Of these prefixes, only "a" is used by the queries below.
            nm.Add("a", "DAV:");
            nm.Add("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            nm.Add("d", "urn:schemas:httpmail:");
            nm.Add("e", "http://schemas.microsoft.com/mapi/proptag/");

            XmlElement root = doc.DocumentElement;
            XmlNodeList nodeList = root.SelectNodesNS("a:response", nm);

            int count = nodeList.Count;

            for (int i = 0; i < count; ++i)
            {
                IXmlNode node = nodeList[i];

                string status = node.SelectSingleNodeNS("a:propstat/a:status", nm).InnerText;

                // The first response whose status contains "200" supplies the count.
                if (status.IndexOf("200") != -1)
                {
                    string messageCount = node.SelectSingleNodeNS("a:propstat/a:prop/a:visiblecount", nm).InnerText;

                    return int.Parse(messageCount);
                }
            }

            // When no response has a 200 status, the raw WebDAV response text is thrown as the
            // exception message.
            throw new Exception(webdavresponse);
        }
    }
}
