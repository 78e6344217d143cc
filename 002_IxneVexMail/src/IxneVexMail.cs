/*
 * Implements folder unsubscription, message listing and message counting for a mail client that
 * can speak IMAP, POP3 or Exchange EWS, with each operation picking its wire format from the
 * server protocol. The IMAP operations build a tagged command, send it with __SendImap4Command,
 * read the reply up to that tag with __GetImap4CommandResponse, and throw EwsServiceException
 * unless the status begins with OK. GetMailInfosAsync chains SELECT, UID SEARCH and one or more
 * UID FETCH commands, and turns each untagged reply line into a MailFolder entry. The count
 * helpers read the total either from a POP3 STAT reply or from the TotalCount of an EWS GetFolder
 * SOAP response.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;
namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Sends IMAP UNSUBSCRIBE for the folder's server path, but only when the folder is marked
        /// subscribed; otherwise it returns without any network traffic. POP3, EWS and WebDAV are
        /// rejected up front with an exception.
        /// </summary>
        public async Task UnsubscribeAsync(MailFolder2 fin)
        {
            if(this.ServerInfo.Protocol == ServerProtocol2.POP3)
            {
                throw new EwsServiceException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            
            if(this.ServerInfo.Protocol == ServerProtocol2.ExchangeEWS)
            {
                throw new EwsServiceException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            }
            
            if(this.ServerInfo.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                throw new EwsServiceException("0", "-ERR ExchangeWebDAV protocol doesn't support the operation!");
            }
            // The local flag is cleared only after the server answers OK, so a failed command
            // throws and leaves the folder still marked subscribed.
            if (fin.Subscribed)
            {
                // Tags are "A" plus the next request id padded to four digits, so id 7 gives
                // "A0007"; the same tag is used to find the end of the reply.
                String sTag = "A" + this.NextRequestID().ToString("d4");
                String sServerPath = fin.ServerPath;
                // Backslashes in the path are doubled only when UTF8Enabled is set; otherwise the
                // path is sent exactly as stored.
                if(this.UTF8Enabled)
                {
                    this.m_szRequest = String.Format("{0} UNSUBSCRIBE \"{1}\"\r\n", sTag, sServerPath.Replace("\\", "\\\\"));
                }
                else
                {
                    this.m_szRequest = String.Format("{0} UNSUBSCRIBE \"{1}\"\r\n", sTag, sServerPath);
                }
                await this.__SendImap4Command(this.m_szRequest);
                var retValue =  await this.__GetImap4CommandResponse(sTag);
                if (String.Compare(retValue.Indicator, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new EwsServiceException("0", retValue.Message);
                }
                fin.m_bSubscribed = false;
            }
        }
    }
}
namespace IxneVexMail
{
    internal sealed partial class MailClient2
    {
        /// <summary>
        /// Lists messages in m_SelectedFolder that match SearchString, which is inserted into UID
        /// SEARCH as is, so it must already be valid IMAP search syntax. The folder is re-selected
        /// before each search, so a change to m_SelectedFolder takes effect here.
        /// </summary>
        public async Task<IList<MailFolder>> GetMailInfosAsync(string SearchString)
        {
            if(this.ServerInfo.Protocol == ServerProtocol2.POP3)
            {
                throw new EwsServiceException("0", "-ERR POP3 protocol doesn't support the operation!");
            }
            
            if(this.ServerInfo.Protocol == ServerProtocol2.ExchangeEWS)
            {
                throw new EwsServiceException("0", "-ERR Exchange EWS protocol doesn't support the operation!");
            }
            
            if(this.ServerInfo.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                throw new EwsServiceException("0", "-ERR ExchangeWebDAV protocol doesn't support the operation!");
            }

            String sTag = "A" + this.NextRequestID().ToString("d4");
            String sServerPath = this.m_SelectedFolder;
            if(this.UTF8Enabled)
            {
                this.m_szRequest = String.Format("{0} SELECT \"{1}\"\r\n", sTag, sServerPath.Replace("\\", "\\\\"));
            }
            else
            {
                this.m_szRequest = String.Format("{0} SELECT \"{1}\"\r\n", sTag, sServerPath);
            }
            await this.__SendImap4Command(this.m_szRequest);
            var retValue = await this.__GetImap4CommandResponse(sTag);
            if (String.Compare(retValue.Indicator, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new EwsServiceException("0", retValue.Message);
            }

            sTag = "A" + this.NextRequestID().ToString("d4");
            this.m_szRequest = String.Format("{0} UID SEARCH {1}\r\n", sTag, SearchString);
            await this.__SendImap4Command(this.m_szRequest);
            retValue = await this.__GetImap4CommandResponse(sTag);
            if (String.Compare(retValue.Indicator, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new EwsServiceException("0", retValue.Message);
            }

            // Walks the reply one CRLF line at a time, advancing the lines cursor by each line's
            // length, and stops at the tagged status line.
            MimeString lines = (MimeString)retValue.Message;
            String line = "";
            int reading = 1;
            String sResponseText = "";
            while (this.__ReadCrlfLine(lines, ref line))
            {
                if (String.Compare(line, 0, sTag, 0, sTag.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    break;
                }

                // An untagged line such as "* SEARCH 4 9 12" is upper-cased, the text after
                // "SEARCH " is located, and leading spaces, tabs and '(' are skipped, so "4 9 12"
                // is appended to sResponseText.
                MimeString oLine = ((MimeString)line.ToUpper());
                oLine = MimeString.SearchToken(oLine, "SEARCH ");
                if (oLine == null)
                {
                    lines += line.Length;
                    continue;
                }
                else
                {
                    oLine += "SEARCH ".Length;
                    for (; oLine.m_Char == ' ' || oLine.m_Char == '\t' || oLine.m_Char == '('; ++oLine) ;
                    sResponseText += oLine.ToString();
                }

                lines += line.Length;
            }

            List<MailFolder> list = new List<MailFolder>();
            // With UsePop3UidlCommand set, no FETCH is sent: each non-empty token in the search
            // result becomes an entry with only UIDL set and with Index counting from 0.
            if (this.UsePop3UidlCommand)
            {
                // Splitting on space, CR and LF can yield empty strings between adjacent
                // separators; the length check drops them.
                string[] ids = sResponseText.Split(" \r\n".ToCharArray());
                int index = 0;
                for (int i = 0; i < ids.Length; i++)
                {
                    string id = ids[i].Trim();
                    if (id.Length > 0)
                    {
                        var mailInfo = new MailFolder();
                        mailInfo.UIDL = id;
                        mailInfo.Index = index;
                        index++;
                        list.Add(mailInfo);
                    }
                }

                // The result is returned as a new list that holds the same MailFolder objects.
                int nCount = list.Count;
                List<MailFolder> infos = new List<MailFolder>();

                for (int i = 0; i < nCount; i++)
                {
                    infos.Add(list[i]);
                }

                return infos;
            }

            // Outer CR, LF, parentheses, spaces and tabs are stripped so that the first and last
            // UIDs are clean before chunking.
            sResponseText = sResponseText.Trim("\r\n() \t".ToCharArray());
            List<String> responseParts = new List<String>();
            const int iMaxMessageLength = 4096;
            // Long UID lists are cut into parts to keep each FETCH command bounded; each cut is
            // made at the first space at or after position 4096, so no UID is split. For example,
            // a 10000-character list gives parts of just over 4096 characters each plus a shorter
            // remainder.
            while (sResponseText.Length > iMaxMessageLength)
            {
                int space = sResponseText.IndexOf(" ", iMaxMessageLength);
                // When no space follows position 4096, the loop stops and all the remaining text
                // is sent as one part.
                if (space < 0)
                {
                    break;
                }

                string part = sResponseText.Substring(0, space).Trim();
                sResponseText = sResponseText.Substring(space + 1).Trim();
                if (part.Length > 0)
                {
                    responseParts.Add(part);
                }
            }

            //rest
            responseParts.Add(sResponseText);
            // One UID FETCH is issued per part; an empty part, as when the search found nothing,
            // is skipped, so no FETCH is sent for it.
            for (int i = 0; i < responseParts.Count; i++)
            {
                sResponseText = responseParts[i];
                if (sResponseText.Length <= 0)
                {
                    continue;
                }

                // Space-separated UIDs are turned into an IMAP sequence set, so "4 9 12" becomes
                // "4,9,12".
                sResponseText = sResponseText.Replace(" ", ",");
                sTag = "A" + this.NextRequestID().ToString("d4");
                this.m_szRequest = String.Format("{0} UID FETCH {1} (UID RFC822.SIZE FLAGS)\r\n", sTag, sResponseText);
                await this.__SendImap4Command(this.m_szRequest);
                retValue = await this.__GetImap4CommandResponse(sTag);
                if (String.Compare(retValue.Indicator, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new EwsServiceException("0", retValue.Message);
                }

                lines = (MimeString)retValue.Message;
                line = "";
                // Index numbering continues from the previous FETCH chunk, so when the UIDs span
                // several chunks the indexes stay unique across chunks.
                reading = list.Count + 1;
                while (this.__ReadCrlfLine(lines, ref line))
                {
                    if (String.Compare(line, 0, sTag, 0, sTag.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        break;
                    }

                    // Only untagged lines that contain "FETCH " yield an entry; other lines are
                    // skipped after moving the cursor past them.
                    MimeString oLine = ((MimeString)line.ToUpper());
                    oLine = MimeString.SearchToken(oLine, "FETCH ");
                    if (oLine == null)
                    {
                        lines += line.Length;
                        continue;
                    }
                    else
                    {
                        oLine += "FETCH ".Length;
                        for (; oLine.m_Char == ' ' || oLine.m_Char == '\t' || oLine.m_Char == '('; ++oLine) ;
                    }

                    // For a line such as "* 3 FETCH (UID 42 RFC822.SIZE 1024 FLAGS (\Seen))", each
                    // attribute is found by name, so their order in the reply does not matter; the
                    // UID value runs up to the next space or ')' and is trimmed, giving "42".
                    var mailInfo = new MailFolder();
                    MimeString lineNext = MimeString.SearchToken(oLine, "UID ");
                    if (lineNext != null)
                    {
                        lineNext += "UID ".Length;
                        MimeString endLine = lineNext.FindChar(" )");
                        String sValue = (endLine == null) ? lineNext.ToString() : lineNext.Substring(endLine - lineNext);
                        sValue = sValue.Trim(" )\t".ToCharArray());
                        mailInfo.UIDL = sValue;
                    }

                    lineNext = MimeString.SearchToken(oLine, "RFC822.SIZE ");
                    if (lineNext != null)
                    {
                        lineNext += "RFC822.SIZE ".Length;

                        MimeString endLine = lineNext.FindChar(" )");
                        String sValue = (endLine == null) ? lineNext.ToString() : lineNext.Substring(endLine - lineNext);
                        sValue = sValue.Trim(" )\t".ToCharArray());
                        // A size that cannot be parsed is ignored, and the entry keeps whatever
                        // Size it already had.
                        try
                        {
                            mailInfo.Size = Int32.Parse(sValue);
                        }
                        catch (Exception)
                        {
                        }
                    }

                    // Flags are read up to the first ')' and, once parentheses are trimmed,
                    // wrapped in a single pair, so FlagString always takes the form "(...)".
                    lineNext = MimeString.SearchToken(oLine, "FLAGS ");
                    if (lineNext != null)
                    {
                        lineNext += "FLAGS ".Length;
                        MimeString endLine = lineNext.FindChar(')');
                        if (endLine != null)
                        {
                            string flags = line.Substring(lineNext.m_iLength, endLine - lineNext).Trim("()".ToCharArray());
                            mailInfo.FlagString = String.Format("({0})", flags);
                        }
                    }

                    // Entries are added even when UID, size or flags were not found, so a FETCH
                    // line without those attributes still produces an entry with only Index set.
                    mailInfo.Index = reading;
                    reading++;
                    list.Add(mailInfo);
                    lines += line.Length;
                }
            }

            int count = list.Count;
            List<MailFolder> mailInfos = new List<MailFolder>();

            for (int i = 0; i < count; i++)
            {
                mailInfos.Add(list[i]);
            }

            return mailInfos;
        }
    }
}
namespace IxneVexMail
{
    internal sealed partial class MailClient2
    {
        /// <summary>
        /// Returns the entries that __ReceiveList leaves in m_Infos, copied into a new list; the
        /// UIDL mode flag is cleared first, before that call runs.
        /// </summary>
        public async Task<IList<MailFolder>> GetMailInfosFastAsync()
        {
            // m_MailInfos is used as a log buffer; once it grows past 4*1024*1024 characters it is
            // emptied and replaced by a one-line notice, which keeps it from growing without
            // limit.
            if (m_MailInfos.Length > 4 * 1024 * 1024)
            {
                m_MailInfos.Remove(0, m_MailInfos.Length);
                m_MailInfos.Append("Too many content in Conversation (more than 4MB), clear now.\r\n");
            }

            m_bInUIDLMode = false;
            await this.__ReceiveList(null, null, false);
            var count = this.m_Infos.Count;
            List<MailFolder> li = new List<MailFolder>();
            for (int i = 0; i < count; i++)
            {
                li.Add(this.m_Infos[i]);
            }

            return li;
        }
    }
}
namespace IxneVexMail
{
    internal sealed partial class MailClient2
    {
        /// <summary>
        /// Sends STAT and returns the message count from the reply; any reply whose status does not
        /// begin with '+' throws with the server message.
        /// </summary>
        private async Task<int> GetMailCountPOP3()
        {
            this.m_szRequest = String.Format("STAT\r\n");
            await this.__SendImap4Command(this.m_szRequest);
            var retValue = await this.__GetImap4CommandResponse("");
            if (retValue.Indicator[0] != '+')
            {
                throw new EwsServiceException("0", retValue.Message);
            }

            // Takes the token after the first whitespace and requires more whitespace after it, so
            // for a message of "+OK 12 3456" the count is 12, while a message with no second
            // whitespace throws instead of returning a count.
            int pos = retValue.Message.IndexOfAny(" \t".ToCharArray());
            if (pos == -1)
            {
                throw new EwsServiceException("0", retValue.Message);
            }

            String sValue = retValue.Message.Substring(pos).Trim(" \t".ToCharArray());
            pos = sValue.IndexOfAny(" \t".ToCharArray());
            if (pos == -1)
            {
                throw new EwsServiceException("0", retValue.Message);
            }

            return Int32.Parse(sValue.Substring(0, pos).Trim(" \t".ToCharArray()));
        }

        /// <summary>
        /// Builds an EWS GetFolder SOAP request for the selected folder and returns that folder's
        /// TotalCount from the response.
        /// </summary>
        private async Task<int> GetMailCountEWS()
        {
            String folder = this.m_SelectedFolder;
            var serverinfo = this.ServerInfo.Copy();
            String sDomain = GetDomain(serverinfo);
            String sFolderXml = "";
            // The name "inbox", matched without regard to case, is sent as a distinguished folder;
            // any other value of m_SelectedFolder is sent as an EWS folder id.
            if (String.Compare(folder, "inbox", StringComparison.OrdinalIgnoreCase) == 0)
            {
                this.ServerInfo = serverinfo.Copy();
                // With an alias set, the inbox request names the mailbox by the alias address
                // instead of the authenticated user's own inbox.
                if (serverinfo.Alias.Length > 0)
                {
                    sFolderXml += "<FolderIds><t:DistinguishedFolderId Id=\"inbox\">";
                    sFolderXml += String.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", serverinfo.Alias);
                    sFolderXml += "</t:DistinguishedFolderId></FolderIds>";
                }
                else
                {
                    sFolderXml += "<FolderIds><t:DistinguishedFolderId Id=\"inbox\" />";
                    sFolderXml += "</FolderIds>";
                }
            }
            else
            {
                sFolderXml = String.Format("<FolderIds><t:FolderId Id=\"{0}\"/></FolderIds>", this.m_SelectedFolder);
            }

            string sXml = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope " +
                "xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" " +
                "xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"" +
                "><soap:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></soap:Header><soap:Body><GetFolder " +
                "xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">" +
                "<FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>" + sFolderXml + "</GetFolder></soap:Body></soap:Envelope>";

            byte[] data = System.Text.Encoding.UTF8.GetBytes(sXml);               
            // The request goes as UTF-8 bytes to the domain taken from a copy of the server info,
            // using that copy's user and password.
            string resp = await this.__SendHttpsRequestWithAuthAsync(sDomain, serverinfo.User, serverinfo.Password, data);


            // Get Response
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(resp);

            // create namespace manager
            PropertySet nsMgr = new PropertySet();
            nsMgr.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nsMgr.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nsMgr.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            var root = doc.DocumentElement;
            var pCode = root.SelectSingleNodeNS(__GetXPath("GetFolder", "m:ResponseCode"), nsMgr);
            // A missing ResponseCode node counts as NoError, so only an explicit error code,
            // together with its MessageText if present, raises EwsServiceException.
            String sCode = "NoError";
            if (pCode != null)
            {
                sCode = pCode.InnerText.Trim("\r\n \t".ToCharArray());
            }

            if (String.Compare(sCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                pCode = root.SelectSingleNodeNS(__GetXPath("GetFolder", "m:MessageText"), nsMgr);
                String sText = "Server Error";
                if (pCode != null)
                {
                    sText = pCode.InnerText;
                }

                throw new EwsServiceException(sCode, sText);
            }

            // The total is parsed from Folders/Folder/TotalCount after trimming whitespace;
            // Int32.Parse throws if the text is not a whole number.
            pCode = root.SelectSingleNodeNS(__GetXPath("GetFolder", "m:Folders/t:Folder/t:TotalCount"), nsMgr);
            return Int32.Parse(pCode.InnerText.Trim(" \t\r\n".ToCharArray()));
        }
    }
}
