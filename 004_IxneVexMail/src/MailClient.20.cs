/*
 * Queries an Exchange server for mail items and folders and turns the XML replies into MailFolder
 * trees. GetExchangeMailInfos builds parent-folder, restriction and sort fragments from
 * mailInfosParam and hands them to TryConnectCoreAsync page by page. ListFoldersCoreAsync sends a
 * FindFolder SOAP request and descends into each folder that reports children. EnumExchangeFolders
 * walks a WebDAV SEARCH reply and passes subfolders to ListMailItemsCoreAsync. The methods share
 * class state: mailServer is reset from a login copy, and EnumExchangeFolders writes
 * selectedFolder and defaultFolder, which GetExchangeMailInfos reads to pick the folder to search.
 */
using System;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;
using Windows.Networking.Connectivity;
using System.Net;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;

namespace IxneVexMail
{
    internal sealed partial class MailClient : MailClientBase
    {
        /// <summary>
        /// Builds string fragments for an item search, then pages through the results. The
        /// restriction string carries the Restriction element followed by any SortOrder, so both
        /// travel to TryConnectCoreAsync as one argument.
        /// </summary>
        private async Task GetExchangeMailInfos()
        {
            // Every request in this call uses this local copy, even though mailServer itself may
            // be replaced below.
            ServerSettings login = mailServer.Copy();
            string parentFolders = "";
            // The string "inbox", in any letter case, selects the well-known inbox. Any other
            // value is treated as a folder id and inserted verbatim into the Id attribute.
            if (String.Compare(defaultFolder, "inbox", StringComparison.OrdinalIgnoreCase) == 0)
            {
                mailServer = login.Copy();
                parentFolders = "<ParentFolderIds>";
                // With a non-empty Alias, the inbox is addressed through a Mailbox element
                // carrying that address. Otherwise the element names only the inbox.
                if (login.Alias.Length > 0)
                {
                    parentFolders += "<t:DistinguishedFolderId Id=\"inbox\">";
                    parentFolders += String.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", login.Alias);
                    parentFolders += "</t:DistinguishedFolderId></ParentFolderIds>";
                }
                else
                {
                    parentFolders += "<t:DistinguishedFolderId Id=\"inbox\" />";
                    parentFolders += "</ParentFolderIds>";
                }
            }
            else
            {
                parentFolders = String.Format("<ParentFolderIds><t:FolderId Id=\"{0}\"/></ParentFolderIds>", defaultFolder);
            }

            string url = BuildServiceUrl(login);
            List<string> conditions = new List<string>();

            // NewOnly is checked first, so when both NewOnly and ReadOnly are set, only the unread
            // filter is added. With neither flag set, read state is not filtered.
            if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.NewOnly) == MailInfoOptions.NewOnly)
            {
                conditions.Add("<t:IsEqualTo><t:FieldURI FieldURI=\"message:IsRead\" /><t:FieldURIOrConstant><t:Constant Value=\"false\" /></t:FieldURIOrConstant></t:IsEqualTo>");
            }
            else if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.ReadOnly) == MailInfoOptions.ReadOnly)
            {
                conditions.Add("<t:IsEqualTo><t:FieldURI FieldURI=\"message:IsRead\" /><t:FieldURIOrConstant><t:Constant Value=\"true\" /></t:FieldURIOrConstant></t:IsEqualTo>");
            }

            if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.DateRange) == MailInfoOptions.DateRange)
            {
                // A SINCE equal to DateTimeOffset.MinValue means no lower bound, so no condition is
                // added.
                if (mailInfosParam.DateRange.SINCE > DateTimeOffset.MinValue)
                {
                    // The bound is sent in UTC as year-month-dayThour:minute:secondZ, with a
                    // four-digit year and two-digit other fields. Fractions of a second are
                    // dropped, so the bound is rounded down to the whole second.
                    DateTimeOffset since = mailInfosParam.DateRange.SINCE.ToUniversalTime();
                    string strSince = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                        since.Year.ToString("d4"), since.Month.ToString("d2"), since.Day.ToString("d2"),
                        since.Hour.ToString("d2"), since.Minute.ToString("d2"), since.Second.ToString("d2"));
                    string condition = "<t:IsGreaterThanOrEqualTo><t:FieldURI FieldURI=\"item:DateTimeReceived\" />";
                    condition += String.Format("<t:FieldURIOrConstant><t:Constant Value=\"{0}\" /></t:FieldURIOrConstant></t:IsGreaterThanOrEqualTo>", strSince);
                    conditions.Add(condition);
                }

                // A BEFORE equal to DateTimeOffset.MaxValue means no upper bound.
                if (mailInfosParam.DateRange.BEFORE < DateTimeOffset.MaxValue)
                {
                    DateTimeOffset before = mailInfosParam.DateRange.BEFORE.ToUniversalTime();
                    string strBefore = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                        before.Year.ToString("d4"), before.Month.ToString("d2"), before.Day.ToString("d2"),
                        before.Hour.ToString("d2"), before.Minute.ToString("d2"), before.Second.ToString("d2"));
                    // The upper bound uses IsLessThan, so it is exclusive, while the lower bound
                    // is inclusive.
                    string condition = "<t:IsLessThan><t:FieldURI FieldURI=\"item:DateTimeReceived\" />";
                    condition += String.Format("<t:FieldURIOrConstant><t:Constant Value=\"{0}\" /></t:FieldURIOrConstant></t:IsLessThan>", strBefore);
                    conditions.Add(condition);
                }
            }

            if (mailInfosParam.SenderContains.Length > 0)
            {
                string condition = "<t:Contains ContainmentMode=\"Substring\" ContainmentComparison=\"IgnoreCase\"><t:FieldURI FieldURI=\"message:From\" />";
                // The search text is HTML-encoded so quotes, ampersands and angle brackets stay
                // inside the Value attribute. The match is a case-insensitive substring test on
                // the From field.
                condition += String.Format("<t:Constant Value=\"{0}\" /></t:Contains>", WebUtility.HtmlEncode(mailInfosParam.SenderContains));
                conditions.Add(condition);
            }

            if (mailInfosParam.SubjectContains.Length > 0)
            {
                string condition = "<t:Contains ContainmentMode=\"Substring\" ContainmentComparison=\"IgnoreCase\"><t:FieldURI FieldURI=\"item:Subject\" />";
                condition += String.Format("<t:Constant Value=\"{0}\" /></t:Contains>", WebUtility.HtmlEncode(mailInfosParam.SubjectContains));
                conditions.Add(condition);
            }

            string restriction = "";
            // Conditions are wrapped in And only when there are two or more. For example, sender
            // and subject filters give Restriction, And, both Contains elements and the closing
            // tags, while a lone unread filter goes directly inside Restriction. With no
            // conditions the string stays empty.
            if (conditions.Count > 0)
            {
                restriction = "<Restriction>";
                if (conditions.Count > 1)
                    restriction += "<t:And>";

                for (int i = 0; i < conditions.Count; i++)
                    restriction += conditions[i];

                if (conditions.Count > 1)
                    restriction += "</t:And>";

                restriction += "</Restriction>";
            }

            // SortOrder is appended even when no Restriction was built, and then restriction holds
            // only the sort element. Items are ordered by receive time, oldest first.
            if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.OrderByDateTime) == MailInfoOptions.OrderByDateTime)
            {
                restriction += "<SortOrder>";
                restriction += "<t:FieldOrder Order=\"Ascending\"><t:FieldURI FieldURI=\"item:DateTimeReceived\" /></t:FieldOrder>";
                restriction += "</SortOrder>";
            }

            // Each TryConnectCoreAsync call gets the current offset and a page size of 500, and a
            // true result asks for another page.
            int offset = 0;
            int pageSize = 500;
            while (await TryConnectCoreAsync(login, url, restriction, parentFolders, offset, pageSize))
            {
                // The next offset is the number of entries now in attachments, so after a first
                // page of 500 the second call starts at 500. The loop ends only when
                // TryConnectCoreAsync returns false.
                offset = attachments.Count;
            }
        }

        /// <summary>
        /// Lists folders through a WebDAV SEARCH request and builds one MailFolder per response
        /// element. parentPath must be non-null, since its Length is read for each folder.
        /// </summary>
        private async Task<List<MailFolder>> EnumExchangeFolders(ServerSettings login, string path, string parentPath)
        {
            string url = BuildExchangeUrl(login);
            // When path is given it replaces the base URL as the traversal scope, but the request
            // is still sent to the base URL.
            string folder = url;
            if (path != null)
                folder = path;

            // The scope is a hierarchical traversal of folder. Only entries whose content class is
            // mailfolder or folder are returned, each with its inbox URL, href, display name and
            // hassubs flag.
            string request = "<?xml version=\"1.0\"?><D:searchrequest xmlns:D=\"DAV:\"><D:sql>SELECT \"urn:schemas:httpmail:inbox\", \"DAV:href\", \"DAV:displayname\", \"DAV:hassubs\" FROM SCOPE('hierarchical traversal of \"" + folder + "\"') WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' OR  \"DAV:contentclass\" = 'urn:content-classes:folder'</D:sql></D:searchrequest>";
            // AuthenticateAsync receives the request text before it is encoded and sent.
            await AuthenticateAsync(request);

            byte[] body = Encoding.UTF8.GetBytes(request);
            string strXml = await SendRequestAsync(url, "SEARCH", "text/xml", login.User, login.Password, body, null);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(strXml);

            // Prefixes for the XPath queries below: a maps to the DAV namespace and d to the
            // httpmail schema.
            PropertySet ens = new PropertySet();
            ens.Add("a", "DAV:");
            ens.Add("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            ens.Add("d", "urn:schemas:httpmail:");

            IXmlNode el = doc.DocumentElement;
            XmlNodeList responses = el.SelectNodesNS("a:response", ens);
            int cnt = responses.Count;
            List<MailFolder> folders = new List<MailFolder>();

            for (int i = 0; i < cnt; i++)
            {
                IXmlNode response = responses[i];

                // Each response must contain displayname, href and hassubs. A missing node makes
                // InnerText throw, and a non-numeric hassubs makes int.Parse throw; either aborts
                // the whole listing.
                string strDisplayName = response.SelectSingleNodeNS("a:propstat/a:prop/a:displayname", ens).InnerText;
                string strHref = response.SelectSingleNodeNS("a:propstat/a:prop/a:href", ens).InnerText;
                int hasSubs = int.Parse(response.SelectSingleNodeNS("a:propstat/a:prop/a:hassubs", ens).InnerText);

                IXmlNode isFolder = response.SelectSingleNodeNS("a:propstat/a:prop/d:inbox", ens);

                MailFolder subFolder = new MailFolder();
                // Paths are joined with '/', and a top-level folder with an empty parentPath gets
                // just its name. For example, parent "Inbox" and name "Work" give "Inbox/Work".
                string fullpath = parentPath;
                if (fullpath.Length > 0)
                    fullpath += "/";

                fullpath += strDisplayName;
                subFolder.fullPath = fullpath;
                subFolder.relativePath = fullpath;
                subFolder.name = strDisplayName;
                subFolder.folderId = strHref;

                // check the mail folder of the login user
                if (isFolder != null)
                {
                    // The httpmail inbox value is compared, ignoring case, with the href minus its
                    // trailing slashes. The matching folder's path becomes selectedFolder, and its
                    // href becomes defaultFolder.
                    string leftPath = strHref.TrimEnd("/".ToCharArray());
                    if (String.Compare(isFolder.InnerText, leftPath, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        selectedFolder = subFolder.FullPath;
                        defaultFolder = strHref;
                    }
                }

                // Subfolders are fetched by ListMailItemsCoreAsync with this folder's path and
                // href as the parent. Each folder with children costs one awaited call.
                if (hasSubs > 0)
                {
                    subFolder.subFolders = await ListMailItemsCoreAsync(login, fullpath, strHref, MailFilter.Normal);
                }

                folders.Add(subFolder);
            }

            return folders;
        }

        /// <summary>
        /// Builds a one-level FindFolder request and recurses for each child with ChildFolderCount
        /// above zero. That sends one request for the starting level plus one per folder with
        /// children. A null parentFolder starts at the public folders root and resets mailServer
        /// from login.
        /// </summary>
        private async Task<List<MailFolder>> ListFoldersCoreAsync(ServerSettings login, string parentPath, string parentFolder)
        {
            string strFolders = "";
            string foldername = "";
            if (parentFolder == null)
            {
                mailServer = login.Copy();
                foldername = "<ParentFolderIds><t:DistinguishedFolderId Id=\"publicfoldersroot\"/></ParentFolderIds>";
            }
            else
            {
                foldername = String.Format("<ParentFolderIds><t:FolderId Id=\"{0}\"/></ParentFolderIds>", parentFolder);
            }

            string url = BuildServiceUrl(login);
            string xmlbody = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string serverVersion = "";
            // BuildSoapHeader fills serverVersion through ref, and that value is passed to
            // PostRequestAsync, so the header must be built before posting.
            xmlbody += BuildSoapHeader(login, ref serverVersion);
            xmlbody += "<s:Body><FindFolder Traversal=\"Shallow\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>" + foldername + "</FindFolder></s:Body></s:Envelope>";

            byte[] body = Encoding.UTF8.GetBytes(xmlbody);
            strFolders = await PostRequestAsync(url, login.User, login.Password, login.AuthType, body, serverVersion);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(strFolders);

            PropertySet ens = new PropertySet();
            ens.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ens.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ens.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            IXmlNode el = doc.DocumentElement;
            // A missing ResponseCode counts as success. Otherwise the code is trimmed of
            // whitespace and only its first seven characters are compared with NoError, ignoring
            // case, so any code beginning with NoError passes.
            IXmlNode respNode = el.SelectSingleNodeNS(BuildXPath("FindFolder", "m:ResponseCode"), ens);
            string strResp = "NoError";
            if (respNode != null)
                strResp = respNode.InnerText.Trim("\r\n \t".ToCharArray());
            if (String.Compare(strResp, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                respNode = el.SelectSingleNodeNS(BuildXPath("FindFolder", "m:MessageText"), ens);
                string strErrInfo = "Server Error";
                if (respNode != null)
                    strErrInfo = respNode.InnerText;

                // Any other code throws MailException with the code and the server's MessageText,
                // or "Server Error" when there is none.
                throw new MailException(strResp, strErrInfo);
            }

            XmlNodeList folders = el.SelectNodesNS(BuildXPath("FindFolder", "m:RootFolder/t:Folders/t:Folder"), ens);
            int cnt = folders.Count;
            List<MailFolder> folderList = new List<MailFolder>();

            for (int i = 0; i < cnt; i++)
            {
                IXmlNode folder = folders[i];

                string strDisplayName = folder.SelectSingleNodeNS("t:DisplayName", ens).InnerText;
                IXmlNode folderIDNode = folder.SelectSingleNodeNS("t:FolderId", ens);

                // Id and ChangeKey are read as attributes of FolderId. If either attribute is
                // absent, the cast yields null and reading Value throws.
                string id = (folderIDNode.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
                string changeKey = (folderIDNode.Attributes.GetNamedItem("ChangeKey") as XmlAttribute).Value;

                int childFolderCount = int.Parse(folder.SelectSingleNodeNS("t:ChildFolderCount", ens).InnerText);

                MailFolder subFolder = new MailFolder();
                string fullpath = parentPath;
                if (fullpath.Length > 0)
                    fullpath += "/";

                fullpath += strDisplayName;
                subFolder.fullPath = fullpath;
                subFolder.relativePath = fullpath;
                subFolder.name = strDisplayName;
                subFolder.folderId = id;
                subFolder.changeKey = changeKey;
                // hasSubFolders is true for every folder returned here, while subFolders is filled
                // only when ChildFolderCount is above zero.
                subFolder.hasSubFolders = true;

                // The child's Id becomes the parent of the nested call, and fullpath carries the
                // slash-joined path down. For example, a Projects folder under Public gives
                // "Public/Projects".
                if (childFolderCount > 0)
                    subFolder.subFolders = await ListFoldersCoreAsync(login, fullpath, id);

                folderList.Add(subFolder);
            }

            return folderList;
        }
    }
}
