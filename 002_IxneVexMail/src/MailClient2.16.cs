/*
 * Builds and sends mail-server queries for one account and turns the XML replies into folder
 * lists. CheckNewMessages turns the fetch options in qj into a folder scope, a restriction of
 * filter conditions and an optional sort, then pages through results by calling uv until it
 * returns false. SearchFolderTree sends a WebDAV SEARCH over a folder hierarchy and awaits ux for
 * each folder that has subfolders; ListPublicFolders sends a shallow SOAP FindFolder request and
 * awaits uy for each folder with children. SearchFolderTree writes pv and pw when it meets the
 * folder the server marks as inbox, and CheckNewMessages reads pw to choose its folder scope.
 */
namespace IxneVexMail
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Threading.Tasks;
    using Windows.Data.Xml.Dom;
    using Windows.Foundation.Collections;

    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// The results are fetched in pages of 500. After each page, the offset is set to pq.Count
        /// rather than advanced by the page size, so the next request starts after however many
        /// entries pq holds at that point.
        /// </summary>
        internal async Task CheckNewMessages()
        {
            // The scope and every later request use this copy of qb. A copy is written back to qb
            // only on the inbox branch below.
            EwsConnectionSettings account = this.qb.Copy();
            string accountScope = "";
            // The match ignores case, so "Inbox" and "INBOX" both select the distinguished inbox
            // folder. Any other value of pw is placed as-is into a FolderId Id attribute.
            if (string.Compare(this.pw, "inbox", StringComparison.OrdinalIgnoreCase) == 0)
            {
                this.qb = account.Copy();
                accountScope = "<ParentFolderIds>";
                // A non-empty Alias adds a Mailbox element, so the inbox searched belongs to that
                // address. An empty Alias uses a self-closing element that names the account's own
                // inbox.
                if (account.Alias.Length > 0)
                {
                    accountScope += "<t:DistinguishedFolderId Id=\"inbox\">";
                    accountScope += string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", account.Alias);
                    accountScope += "</t:DistinguishedFolderId></ParentFolderIds>";
                }
                else
                {
                    accountScope += "<t:DistinguishedFolderId Id=\"inbox\" />";
                    accountScope += "</ParentFolderIds>";
                }
            }
            else
            {
                accountScope = string.Format("<ParentFolderIds><t:FolderId Id=\"{0}\"/></ParentFolderIds>", this.pw);
            }

            string serverUrl = MailClient2.vo(account);
            List<string> conditions = new List<string>();
            // NewOnly is tested first. If both NewOnly and ReadOnly are set, only the unread
            // condition (IsRead equals false) is added.
            if ((this.qj.GetMailInfosOptions & MailFetchFilter.NewOnly) == MailFetchFilter.NewOnly)
            {
                conditions.Add("<t:IsEqualTo><t:FieldURI FieldURI=\"message:IsRead\" /><t:FieldURIOrConstant><t:Constant Value=\"false\" /></t:FieldURIOrConstant></t:IsEqualTo>");
            }
            else if ((this.qj.GetMailInfosOptions & MailFetchFilter.ReadOnly) == MailFetchFilter.ReadOnly)
            {
                conditions.Add("<t:IsEqualTo><t:FieldURI FieldURI=\"message:IsRead\" /><t:FieldURIOrConstant><t:Constant Value=\"true\" /></t:FieldURIOrConstant></t:IsEqualTo>");
            }

            if ((this.qj.GetMailInfosOptions & MailFetchFilter.DateRange) == MailFetchFilter.DateRange)
            {
                // DateTime.MinValue and DateTime.MaxValue mark an open bound, so no condition is
                // added for that side. SINCE is inclusive (greater than or equal) and BEFORE is
                // exclusive (less than).
                if (this.qj.DateRange.SINCE > DateTime.MinValue)
                {
                    string since = MailClient2.FormatUtcTime(this.qj.DateRange.SINCE);
                    string condition = "<t:IsGreaterThanOrEqualTo><t:FieldURI FieldURI=\"item:DateTimeReceived\" />";
                    condition += string.Format("<t:FieldURIOrConstant><t:Constant Value=\"{0}\" /></t:FieldURIOrConstant></t:IsGreaterThanOrEqualTo>", since);
                    conditions.Add(condition);
                }
                if (this.qj.DateRange.BEFORE < DateTime.MaxValue)
                {
                    string before = MailClient2.FormatUtcTime(this.qj.DateRange.BEFORE);
                    string condition = "<t:IsLessThan><t:FieldURI FieldURI=\"item:DateTimeReceived\" />";
                    condition += string.Format("<t:FieldURIOrConstant><t:Constant Value=\"{0}\" /></t:FieldURIOrConstant></t:IsLessThan>", before);
                    conditions.Add(condition);
                }
            }

            // Both text filters match a case-insensitive substring. Their values are escaped
            // first, so quotes or angle brackets cannot break the attribute they are placed in.
            if (this.qj.SenderContains.Length > 0)
            {
                string condition = "<t:Contains ContainmentMode=\"Substring\" ContainmentComparison=\"IgnoreCase\"><t:FieldURI FieldURI=\"message:From\" />";
                condition += string.Format("<t:Constant Value=\"{0}\" /></t:Contains>", MailClient2.EscapeXmlValue(this.qj.SenderContains));
                conditions.Add(condition);
            }
            if (this.qj.SubjectContains.Length > 0)
            {
                string condition = "<t:Contains ContainmentMode=\"Substring\" ContainmentComparison=\"IgnoreCase\"><t:FieldURI FieldURI=\"item:Subject\" />";
                condition += string.Format("<t:Constant Value=\"{0}\" /></t:Contains>", MailClient2.EscapeXmlValue(this.qj.SubjectContains));
                conditions.Add(condition);
            }

            // A single condition goes straight inside Restriction, and two or more are wrapped in
            // And. For example, NewOnly plus a subject filter gives
            // <Restriction><t:And>unread-test subject-test</t:And></Restriction>, while no
            // conditions leave the string empty.
            string restriction = "";
            if (conditions.Count > 0)
            {
                restriction = "<Restriction>";
                if (conditions.Count > 1)
                {
                    restriction += "<t:And>";
                }
                for (int index = 0; index < conditions.Count; index++)
                {
                    restriction += conditions[index];
                }
                if (conditions.Count > 1)
                {
                    restriction += "</t:And>";
                }
                restriction += "</Restriction>";
            }
            // SortOrder is appended even when no Restriction was built, so the fragment passed to
            // uv may hold only the sort element.
            if ((this.qj.GetMailInfosOptions & MailFetchFilter.OrderByDateTime) == MailFetchFilter.OrderByDateTime)
            {
                restriction += "<SortOrder>";
                restriction += "<t:FieldOrder Order=\"Ascending\"><t:FieldURI FieldURI=\"item:DateTimeReceived\" /></t:FieldOrder>";
                restriction += "</SortOrder>";
            }

            int offset = 0;
            int pageSize = 500;
            while (await this.uv(account, serverUrl, restriction, accountScope, offset, pageSize))
            {
                offset = this.pq.Count;
            }
        }

        /// <summary>
        /// Converts the time to UTC and writes it as a four-digit year, then two-digit month, day,
        /// hour, minute and second, ending in Z. Fractions of a second are dropped, so 09:05:07.9
        /// at offset +02:00 becomes T07:05:07Z.
        /// </summary>
        private static string FormatUtcTime(DateTimeOffset time)
        {
            DateTimeOffset utc = time.ToUniversalTime();
            return string.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                utc.Year.ToString("d4"),
                utc.Month.ToString("d2"),
                utc.Day.ToString("d2"),
                utc.Hour.ToString("d2"),
                utc.Minute.ToString("d2"),
                utc.Second.ToString("d2"));
        }

        private static string EscapeXmlValue(string value)
        {
            // The ampersand is replaced first so the entities added by the later replacements are
            // not escaped a second time. For example, a&<b becomes a&amp;&lt;b.
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// When folderPath is null, the search starts from the URL given by vp. The result is one
        /// MailFolder2 per folder the response lists, each holding its subfolders in kf.
        /// </summary>
        internal async Task<List<MailFolder2>> SearchFolderTree(EwsConnectionSettings account, string folderPath, string parentPath)
        {
            string serverUrl = MailClient2.vp(account);
            string scope = serverUrl;
            if (folderPath != null)
            {
                scope = folderPath;
            }
            // The scope URL sits inside double quotes within the query text. The query asks for
            // each folder's href, display name, has-subfolders flag and the inbox URL, and matches
            // both mail folders and plain folders.
            string searchRequest = string.Concat("<?xml version=\"1.0\"?><D:searchrequest xmlns:D=\"DAV:\"><D:sql>SELECT \"urn:schemas:httpmail:inbox\", \"DAV:href\", \"DAV:displayname\", \"DAV:hassubs\" FROM SCOPE('hierarchical traversal of \"", scope, "\"') WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' OR  \"DAV:contentclass\" = 'urn:content-classes:folder'</D:sql></D:searchrequest>");
            // The request text is passed to sp before it is encoded and sent with the SEARCH
            // method.
            await this.sp(searchRequest);
            byte[] data = Encoding.UTF8.GetBytes(searchRequest);
            string response = await this.vr(serverUrl, "SEARCH", "text/xml", account.User, account.Password, data, null);

            XmlDocument document = new XmlDocument();
            document.LoadXml(response);
            // These prefixes are the ones the XPath expressions below use: a for DAV and d for
            // httpmail properties.
            PropertySet namespaces = new PropertySet();
            namespaces.Add("a", "DAV:");
            namespaces.Add("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            namespaces.Add("d", "urn:schemas:httpmail:");
            IXmlNode root = document.DocumentElement;
            XmlNodeList nodes = root.SelectNodesNS("a:response", namespaces);
            int nodeCount = nodes.Count;
            List<MailFolder2> folders = new List<MailFolder2>();
            for (int index = 0; index < nodeCount; index++)
            {
                IXmlNode node = nodes[index];
                string displayName = node.SelectSingleNodeNS("a:propstat/a:prop/a:displayname", namespaces).InnerText;
                string href = node.SelectSingleNodeNS("a:propstat/a:prop/a:href", namespaces).InnerText;
                // The hassubs value is read as an integer, and any value above zero causes a
                // descent into that folder.
                int hasSubfolders = int.Parse(node.SelectSingleNodeNS("a:propstat/a:prop/a:hassubs", namespaces).InnerText);
                IXmlNode inboxNode = node.SelectSingleNodeNS("a:propstat/a:prop/d:inbox", namespaces);

                MailFolder2 current = new MailFolder2();
                // The path is built by joining names with a slash. An empty parentPath with
                // "Inbox" gives "Inbox", and then "Inbox" with "Sub" gives "Inbox/Sub".
                string fullPath = parentPath;
                if (fullPath.Length > 0)
                {
                    fullPath += "/";
                }
                fullPath += displayName;
                current.kb = fullPath;
                current.kc = fullPath;
                current.ka = displayName;
                current.kh = href;
                // The inbox property holds a URL, which is compared with this folder's href after
                // trailing slashes are trimmed and ignoring case. So ".../Inbox/" matches
                // ".../inbox". On a match pw keeps the untrimmed href.
                if (inboxNode != null)
                {
                    string trimmedHref = href.TrimEnd("/".ToCharArray());
                    if (string.Compare(inboxNode.InnerText, trimmedHref, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        this.pv = current.FullPath;
                        this.pw = href;
                    }
                }
                if (hasSubfolders > 0)
                {
                    // Subfolders are fetched one folder at a time, each awaited before the next
                    // response entry is read.
                    current.kf = await this.ux(account, fullPath, href, FetchMode.WebDav);
                }
                folders.Add(current);
            }
            return folders;
        }

        /// <summary>
        /// A null folderId starts at the public folders root and stores a copy of the account in
        /// qb. Otherwise the listing starts at the given folder Id.
        /// </summary>
        internal async Task<List<MailFolder2>> ListPublicFolders(EwsConnectionSettings account, string parentPath, string folderId)
        {
            string parentFolder = "";
            if (folderId == null)
            {
                this.qb = account.Copy();
                parentFolder = "<ParentFolderIds><t:DistinguishedFolderId Id=\"publicfoldersroot\"/></ParentFolderIds>";
            }
            else
            {
                parentFolder = string.Format("<ParentFolderIds><t:FolderId Id=\"{0}\"/></ParentFolderIds>", folderId);
            }
            string serverUrl = MailClient2.vo(account);
            // A shallow traversal returns only direct children, so each level of the tree costs
            // one request made through uy.
            string request = string.Concat("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"><soap:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></soap:Header><soap:Body><FindFolder Traversal=\"Shallow\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>", parentFolder, "</FindFolder></soap:Body></soap:Envelope>");
            byte[] data = Encoding.UTF8.GetBytes(request);
            string response = await this.vw(serverUrl, account.User, account.Password, data);

            XmlDocument document = new XmlDocument();
            document.LoadXml(response);
            PropertySet namespaces = new PropertySet();
            namespaces.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            namespaces.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            namespaces.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            IXmlNode root = document.DocumentElement;
            // A missing ResponseCode is treated as NoError.
            IXmlNode node = root.SelectSingleNodeNS(MailClient2.vn("FindFolder", "m:ResponseCode"), namespaces);
            string responseCode = "NoError";
            if (node != null)
            {
                responseCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }
            // Only the first seven characters are compared, so any code beginning with "NoError"
            // passes this check. Any other code raises EwsServiceException carrying the code and
            // the MessageText, or "Server Error" when no MessageText is present.
            if (string.Compare(responseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                node = root.SelectSingleNodeNS(MailClient2.vn("FindFolder", "m:MessageText"), namespaces);
                string message = "Server Error";
                if (node != null)
                {
                    message = node.InnerText;
                }
                throw new EwsServiceException(responseCode, message);
            }

            XmlNodeList nodes = root.SelectNodesNS(MailClient2.vn("FindFolder", "m:RootFolder/t:Folders/t:Folder"), namespaces);
            int nodeCount = nodes.Count;
            List<MailFolder2> folders = new List<MailFolder2>();
            for (int index = 0; index < nodeCount; index++)
            {
                node = nodes[index];
                string displayName = node.SelectSingleNodeNS("t:DisplayName", namespaces).InnerText;
                IXmlNode folderIdNode = node.SelectSingleNodeNS("t:FolderId", namespaces);
                // The Id and ChangeKey attributes are copied into kh and ki. kk is set to true for
                // every folder in this listing.
                string id = (folderIdNode.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
                string changeKey = (folderIdNode.Attributes.GetNamedItem("ChangeKey") as XmlAttribute).Value;
                int childFolderCount = int.Parse(node.SelectSingleNodeNS("t:ChildFolderCount", namespaces).InnerText);

                MailFolder2 current = new MailFolder2();
                string fullPath = parentPath;
                if (fullPath.Length > 0)
                {
                    fullPath += "/";
                }
                fullPath += displayName;
                current.kb = fullPath;
                current.kc = fullPath;
                current.ka = displayName;
                current.kh = id;
                current.ki = changeKey;
                current.kk = true;
                if (childFolderCount > 0)
                {
                    // Folders whose ChildFolderCount is above zero are expanded through uy, using
                    // the path built here and the folder's Id.
                    current.kf = await this.uy(account, fullPath, id);
                }
                folders.Add(current);
            }
            return folders;
        }
    }
}
