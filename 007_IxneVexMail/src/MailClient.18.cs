/*
 * Builds Exchange requests for one mail client: a filtered, paged query over the items of a
 * folder, and a recursive walk of the folder tree. The folder tree can come from either of two
 * sources. One is a WebDAV SEARCH over the mailbox URL (ListMailsAsync). The other is a Shallow
 * FindFolder request against Exchange Web Services, starting at the public folders root
 * (ListMailsSimpleAsync). Both walks return nested MailFolder lists and read the server settings
 * from currentServer. ListMailsAsync may also set defaultFolder and selectedFolder when it finds
 * the inbox, and GetServerMailInfosAsync later reads defaultFolder to decide which folder it
 * queries.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;
using Windows.Data.Xml.Dom;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace IxneVexMail
{
    internal sealed partial class MailClient : ClientBase
    {
        /// <summary>
        /// Escapes text that is placed inside double-quoted attributes or element text of the
        /// generated XML. The ampersand is replaced first so the entities added by the later
        /// replacements are not escaped again; for example, a&lt;b&amp;c becomes
        /// a&amp;lt;b&amp;amp;c.
        /// </summary>
        private static string EscapeXmlValue(string value)
        {
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        /// <summary>
        /// Turns getMailInfosParam into a ParentFolderIds element plus optional Restriction and
        /// SortOrder XML, then requests pages of 500 items until AuthenticateAsync reports no more.
        /// </summary>
        private async Task GetServerMailInfosAsync()
        {
            MailServer info = this.currentServer.Copy();
            string folderPath = "";

            // The inbox is matched case-insensitively and addressed as a distinguished folder; any
            // other defaultFolder value is used as a raw folder id.
            if (String.Compare(this.defaultFolder, "inbox", StringComparison.OrdinalIgnoreCase) == 0)
            {
                this.currentServer = info.Copy();
                folderPath = "<ParentFolderIds>";

                // A non-empty Alias names the mailbox whose inbox is read, by nesting a Mailbox
                // element inside the distinguished folder id.
                if (info.Alias.Length > 0)
                {
                    folderPath += "<t:DistinguishedFolderId Id=\"inbox\">";
                    folderPath += String.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", info.Alias);
                    folderPath += "</t:DistinguishedFolderId></ParentFolderIds>";
                }
                else
                {
                    folderPath += "<t:DistinguishedFolderId Id=\"inbox\" />";
                    folderPath += "</ParentFolderIds>";
                }
            }
            else
            {
                folderPath = String.Format("<ParentFolderIds><t:FolderId Id=\"{0}\"/></ParentFolderIds>",
                    this.defaultFolder);
            }

            string serveruri = BuildServiceUrl(info);
            List<string> containers = new List<string>();

            // NewOnly wins over ReadOnly when both flags are set, because the second test sits in
            // an else branch, so at most one IsRead condition is added.
            if ((this.getMailInfosParam.GetMailInfosOptions & FetchFilter.NewOnly) == FetchFilter.NewOnly)
            {
                string isUnreadTag = @"<t:IsEqualTo><t:FieldURI FieldURI=""message:IsRead"" /><t:FieldURIOrConstant><t:Constant Value=""false"" /></t:FieldURIOrConstant></t:IsEqualTo>";
                containers.Add(isUnreadTag);
            }
            else if((this.getMailInfosParam.GetMailInfosOptions & FetchFilter.ReadOnly) == FetchFilter.ReadOnly)
            {
                string isReadTag = @"<t:IsEqualTo><t:FieldURI FieldURI=""message:IsRead"" /><t:FieldURIOrConstant><t:Constant Value=""true"" /></t:FieldURIOrConstant></t:IsEqualTo>";
                containers.Add(isReadTag);
            }

            // Setting condition
            if ((this.getMailInfosParam.GetMailInfosOptions & FetchFilter.DateRange) == FetchFilter.DateRange)
            {
                // A SINCE value equal to DateTime.MinValue means no lower bound and adds no
                // condition.
                if (this.getMailInfosParam.DateRange.SINCE > DateTime.MinValue)
                {
                    // Converted to UTC and written with a trailing Z, with each part zero-padded,
                    // so a month of 3 becomes 03 and a year always has four digits.
                    DateTimeOffset sinceUtc = this.getMailInfosParam.DateRange.SINCE.ToUniversalTime();

                    string sSince = string.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                        sinceUtc.Year.ToString("d4"), sinceUtc.Month.ToString("d2"),
                        sinceUtc.Day.ToString("d2"), sinceUtc.Hour.ToString("d2"),
                        sinceUtc.Minute.ToString("d2"), sinceUtc.Second.ToString("d2"));

                    // The lower bound is inclusive (IsGreaterThanOrEqualTo), while the upper bound
                    // below is exclusive (IsLessThan), so adjacent ranges do not overlap.
                    string dateSinceTag = @"<t:IsGreaterThanOrEqualTo><t:FieldURI FieldURI=""item:DateTimeReceived"" />";
                    dateSinceTag += String.Format(@"<t:FieldURIOrConstant><t:Constant Value=""{0}"" /></t:FieldURIOrConstant></t:IsGreaterThanOrEqualTo>",
                        sSince);
                    containers.Add(dateSinceTag);
                }

                // A BEFORE value equal to DateTime.MaxValue means no upper bound.
                if (this.getMailInfosParam.DateRange.BEFORE < DateTime.MaxValue)
                {
                    DateTimeOffset beforeUtc = this.getMailInfosParam.DateRange.BEFORE.ToUniversalTime();

                    string sBefore = string.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                        beforeUtc.Year.ToString("d4"), beforeUtc.Month.ToString("d2"),
                        beforeUtc.Day.ToString("d2"), beforeUtc.Hour.ToString("d2"),
                        beforeUtc.Minute.ToString("d2"), beforeUtc.Second.ToString("d2"));

                    string dateBeforeTag = @"<t:IsLessThan><t:FieldURI FieldURI=""item:DateTimeReceived"" />";
                    dateBeforeTag += String.Format(@"<t:FieldURIOrConstant><t:Constant Value=""{0}"" /></t:FieldURIOrConstant></t:IsLessThan>",
                    sBefore);
                    containers.Add(dateBeforeTag);
                }
            }
            
            // SenderContains and SubjectContains must not be null. An empty string skips the
            // condition, and any other value becomes a case-insensitive substring match.
            if (this.getMailInfosParam.SenderContains.Length > 0)
            {
                // See http://msdn.microsoft.com/en-us/library/aa566442.aspx
                string senderLikeTag = @"<t:Contains ContainmentMode=""Substring"" ContainmentComparison=""IgnoreCase""><t:FieldURI FieldURI=""message:From"" />";
                senderLikeTag += String.Format(@"<t:Constant Value=""{0}"" /></t:Contains>",
                EscapeXmlValue(this.getMailInfosParam.SenderContains));
                containers.Add(senderLikeTag);
            }

            if (this.getMailInfosParam.SubjectContains.Length > 0)
            {
                string subjectContainsTag = @"<t:Contains ContainmentMode=""Substring"" ContainmentComparison=""IgnoreCase""><t:FieldURI FieldURI=""item:Subject"" />";
                subjectContainsTag += String.Format(@"<t:Constant Value=""{0}"" /></t:Contains>",
                EscapeXmlValue(this.getMailInfosParam.SubjectContains));
                containers.Add(subjectContainsTag);
            }

            // With no conditions the string stays empty and no Restriction element is sent. One
            // condition is placed directly inside Restriction, and two or more are wrapped in a
            // single And. For example, NewOnly plus a subject filter yields Restriction, And,
            // IsEqualTo, Contains.
            string m_SearchCondition = "";
            if (containers.Count > 0)
            {
                m_SearchCondition = @"<Restriction>";

                if (containers.Count > 1)
                    m_SearchCondition += @"<t:And>";

                for (int i = 0; i < containers.Count; i++)
                {
                    m_SearchCondition += containers[i];
                }

                if (containers.Count > 1)
                    m_SearchCondition += @"</t:And>";
         
                m_SearchCondition += @"</Restriction>";
            }
            
            // Setting model

            // If the Exchange server supports the Exchange2007_SP1 schema
            if ((this.getMailInfosParam.GetMailInfosOptions & FetchFilter.OrderByDateTime) == FetchFilter.OrderByDateTime)
            {
                // Sorting is appended after the Restriction, ascending by received time, so the
                // oldest items come first.
                m_SearchCondition += @"<SortOrder>";
                m_SearchCondition += @"<t:FieldOrder Order=""Ascending""><t:FieldURI FieldURI=""item:DateTimeReceived"" /></t:FieldOrder>";
                m_SearchCondition += @"</SortOrder>";
            }

            bool hasMore = false;

            // The first page starts at offset 0. Each later page starts at however many entries
            // mailboxItems holds after the previous call, and the loop stops once
            // AuthenticateAsync returns false.
            int offset = 0;
            int pageSize = 500;
            do
            {
                hasMore = await AuthenticateAsync(
                    info, serveruri, m_SearchCondition, folderPath,
                    offset, pageSize);
                offset = this.mailboxItems.Count;
            } while (hasMore);
        }

        /// <summary>
        /// Lists folders under rootPath, or under the mailbox URL when rootPath is null, through a
        /// WebDAV SEARCH. It recurses into every folder that reports subfolders. The filter
        /// argument is not read, and recursive calls pass the default value.
        /// </summary>
        private async Task<List<MailFolder>> ListMailsAsync(MailServer server, string parentPath, string rootPath, MailFilter filter)
        {
            string serviceUrl = BuildMailboxUrl(server);
            string scope = serviceUrl;
            if (rootPath != null)
                scope = rootPath;

            // The scope string is escaped because it sits inside the XML body as well as inside
            // the quoted SQL scope.
            string searchXml = "<?xml version=\"1.0\"?><D:searchrequest xmlns:D=\"DAV:\"><D:sql>SELECT \"urn:schemas:httpmail:inbox\", \"DAV:href\", \"DAV:displayname\", \"DAV:hassubs\" FROM SCOPE('hierarchical traversal of \"";
            searchXml += EscapeXmlValue(scope);
            searchXml += "\"') WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' OR  \"DAV:contentclass\" = 'urn:content-classes:folder'</D:sql></D:searchrequest>";

            await SendLineAsync(searchXml);

            byte[] data = UTF8Encoding.UTF8.GetBytes(searchXml);
            // The same UTF-8 bytes are sent as a SEARCH request authenticated with the server's
            // user and password.
            string resp = await SendSoapAsync(serviceUrl, "SEARCH", "text/xml", server.User, server.Password, data, null);
            XmlDocument respDoc = new XmlDocument();
            // LoadXml throws if the response is not well-formed XML, which ends the whole walk.
            respDoc.LoadXml(resp);
            // The prefixes used in the XPath queries below are bound here. Prefix a is the DAV
            // namespace and d is the httpmail namespace.
            PropertySet ps = new PropertySet();
            ps.Add("a", "DAV:");
            ps.Add("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            ps.Add("d", "urn:schemas:httpmail:");

            IXmlNode root = respDoc.DocumentElement;

            XmlNodeList responses = root.SelectNodesNS("a:response", ps);
            int count = responses.Count;

            List<MailFolder> folder_collection = new List<MailFolder>();
            for (int i = 0; i < count; i++)
            {
                IXmlNode response = responses[i];

                // Every response must contain displayname, href and a numeric hassubs. If one is
                // missing, InnerText is read from a null node, and a non-numeric hassubs makes
                // int.Parse throw.
                string displayname = response.SelectSingleNodeNS(
                    "a:propstat/a:prop/a:displayname", ps).InnerText;
                string href = response.SelectSingleNodeNS(
                    "a:propstat/a:prop/a:href", ps).InnerText;
                int hassubs = int.Parse(
                    response.SelectSingleNodeNS("a:propstat/a:prop/a:hassubs", ps).InnerText);
                IXmlNode inboxNode = response.SelectSingleNodeNS(
                    "a:propstat/a:prop/d:inbox", ps);

                MailFolder folderObj = new MailFolder();

                // The display path joins names with a slash. An empty parentPath gives Inbox, and
                // a parentPath of Inbox with a child Sub gives Inbox/Sub. parentPath must not be
                // null.
                string fullFolder = parentPath;
                if (fullFolder.Length > 0)
                    fullFolder += "/";
                fullFolder += displayname;

                folderObj.FolderOriginPath = fullFolder;
                folderObj.FolderFullPath = fullFolder;
                folderObj.FolderName = displayname;
                // The folder's href serves as its id, so it becomes both defaultFolder and the
                // root of the next recursive search.
                folderObj.FolderId = href;

                if (inboxNode != null)
                {
                    // The inbox property is compared with the href after trailing slashes are
                    // removed, ignoring case. On a match, the folder becomes the selected folder
                    // and the default folder.
                    string trimmedHref = href.TrimEnd("/".ToCharArray());
                    if (String.Compare(inboxNode.InnerText, trimmedHref, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        this.selectedFolder = folderObj.FullPath;
                        this.defaultFolder = href;
                    }
                }

                if (hassubs > 0)
                {
                    // The child search is scoped to this folder's href, and the child paths extend
                    // fullFolder.
                    folderObj.Children = await ListMailsAsync(
                        server, fullFolder, href, default(MailFilter));
                }

                folder_collection.Add(folderObj);
            }

            return folder_collection;
        }

        /// <summary>
        /// Walks folders depth-first with Shallow FindFolder calls, one request per folder that has
        /// children. A null parentId starts at the public folders root and also stores a copy of
        /// the server as currentServer.
        /// </summary>
        private async Task<List<MailFolder>> ListMailsSimpleAsync(MailServer server, string parentPath, string parentId)
        {
            string folderPath = "";

            if (parentId == null)
            {
                this.currentServer = server.Copy();
                folderPath = "<ParentFolderIds><t:DistinguishedFolderId Id=\"publicfoldersroot\"/></ParentFolderIds>";
            }
            else
            {
                folderPath = String.Format("<ParentFolderIds><t:FolderId Id=\"{0}\"/></ParentFolderIds>",
                    parentId);
            }

            string serveruri = BuildServiceUrl(server);

            // The request declares the Exchange2007_SP1 schema and asks for the Default folder
            // shape, which carries DisplayName, FolderId and ChildFolderCount.
            string cmdText = @"<?xml version=""1.0"" encoding=""utf-8""?><soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types""><soap:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/></soap:Header>";
            cmdText += @"<soap:Body><FindFolder Traversal=""Shallow"" xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages""><FolderShape>";
            cmdText += @"<t:BaseShape>Default</t:BaseShape></FolderShape>";
            cmdText += folderPath;
            cmdText += @"</FindFolder></soap:Body></soap:Envelope>";

            byte[] data = UTF8Encoding.UTF8.GetBytes(cmdText);
            string resp = await AuthenticateAsync(serveruri, server.User, server.Password, data);
            XmlDocument respDoc = new XmlDocument();
            respDoc.LoadXml(resp);
            PropertySet ps = new PropertySet();
            ps.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ps.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ps.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            IXmlNode root = respDoc.DocumentElement;

            // Check ResponseCode, should be "NoError"
            IXmlNode CodeNode = root.SelectSingleNodeNS(
                BuildSoapResponsePath("FindFolder", "m:ResponseCode"), ps);

            // A missing ResponseCode is treated as success. Otherwise whitespace and line breaks
            // are trimmed before the check.
            string code = "NoError";
            if (CodeNode != null)
            {
                code = CodeNode.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Only the first seven characters are compared, ignoring case. Any code that starts
            // with NoError passes, and anything else throws a ServerException carrying the code
            // and the MessageText, or Server Error when no text is present.
            if (String.Compare(code, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                IXmlNode TextNode = root.SelectSingleNodeNS(
                        BuildSoapResponsePath("FindFolder", "m:MessageText"), ps);

                string strMessage = "Server Error";

                if (TextNode != null)
                {
                    strMessage = TextNode.InnerText;
                }

                throw new ServerException(code, strMessage);
            }

            XmlNodeList folders = root.SelectNodesNS(
                        BuildSoapResponsePath("FindFolder", "m:RootFolder/t:Folders/t:Folder"), ps);
            int count = folders.Count;

            List<MailFolder> folder_collection = new List<MailFolder>();
            for (int i = 0; i < count; i++)
            {
                IXmlNode folder = folders[i];

                string displayname = folder.SelectSingleNodeNS(
                    "t:DisplayName", ps).InnerText;

                var folderIdNode = folder.SelectSingleNodeNS(
                    "t:FolderId", ps);
                // Each folder must have a FolderId with both Id and ChangeKey attributes. The
                // ChangeKey is stored alongside the id on the MailFolder.
                string origId = ((XmlAttribute)folderIdNode.Attributes.GetNamedItem("Id")).Value;
                string changeKey = ((XmlAttribute)folderIdNode.Attributes.GetNamedItem("ChangeKey")).Value;


                // ChildFolderCount must parse as an integer. Any positive count triggers a
                // recursive FindFolder call with this folder's id as the parent.
                int hassubs = int.Parse(
                    folder.SelectSingleNodeNS("t:ChildFolderCount", ps).InnerText);

                MailFolder folderObj = new MailFolder();


                string fullFolder = parentPath;
                if (fullFolder.Length > 0)
                    fullFolder += "/";
                fullFolder += displayname;

                folderObj.FolderOriginPath = fullFolder;
                folderObj.FolderFullPath = fullFolder;
                folderObj.FolderName = displayname;
                folderObj.FolderId = origId;
                folderObj.ChangeKey = changeKey;
                // Every entry returned here is flagged as a folder.
                folderObj.IM_Is_Folder = true;

                if (hassubs > 0)
                {
                    folderObj.Children = await ListMailsSimpleAsync(
                        server, fullFolder, origId);
                }

                folder_collection.Add(folderObj);              
            }

            return folder_collection;
        }
    }
}
