/*
 * Builds Exchange queries by string-concatenating XML fragments, sends them, and turns the replies
 * into message listings or MailFolder trees. GetExchangeMailInfosAsync derives a ParentFolderIds
 * element from defaultFolder and a Restriction/SortOrder fragment from fetchOptions, then calls
 * ConnectAsync2 repeatedly until it returns false. GetMailItemsAsync sends a WebDAV SEARCH over
 * the folder hierarchy, recurses into folders that report subfolders, and sets selectedFolder and
 * defaultFolder when it finds the inbox. GetPublicFoldersAsync sends an EWS FindFolder SOAP
 * request, throws MailException on an error response code, and descends through GetFoldersAsync2
 * for folders with children.
 */
using System;
using System.ComponentModel;
using System.Net.Security;
using System.Text;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        #region query mail infos in exchange 2007/2010
        private async Task GetExchangeMailInfosAsync()
        {
            // Works on a snapshot of the settings, so the loop at the end uses the same values
            // throughout.
            AccountSettings e = this.connectionSettings.Copy();

            string centralCasUrl = "";
            if (String.Compare(this.defaultFolder, "inbox", StringComparison.OrdinalIgnoreCase) == 0)
            {
                this.connectionSettings = e.Copy();

                // For the inbox, a non-empty Alias adds a Mailbox element that names that address
                // inside the inbox id. An empty Alias sends the bare inbox id.
                centralCasUrl = "<ParentFolderIds>";
                if (e.Alias.Length > 0)
                {
                    centralCasUrl += "<t:DistinguishedFolderId Id=\"inbox\">";
                    centralCasUrl += string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>",
                            e.Alias);
                    centralCasUrl += "</t:DistinguishedFolderId></ParentFolderIds>";
                }
                else
                {
                    centralCasUrl += "<t:DistinguishedFolderId Id=\"inbox\" />";
                    centralCasUrl += "</ParentFolderIds>";
                }
            }
            else
            {
                // Any other defaultFolder value is inserted verbatim as a FolderId Id. It is not
                // passed through EscapeFilterValue.
                centralCasUrl = string.Format("<ParentFolderIds><t:FolderId Id=\"{0}\"/></ParentFolderIds>", this.defaultFolder);
            }

            string url = MailClient2.BuildServerUrl(e);

            List<string> filters = new List<string>();
            string strUnread = null, strUnreadFilter = null;

            // Create Extra Restriction filter for Exchange Query
            if ((this.fetchOptions.GetMailInfosOptions & FetchFilter.NewOnly) == FetchFilter.NewOnly)
            {
                strUnread = "<t:IsEqualTo><t:FieldURI FieldURI=\"message:IsRead\" /><t:FieldURIOrConstant><t:Constant Value=\"false\" /></t:FieldURIOrConstant></t:IsEqualTo>";
                filters.Add(strUnread);
            }
            else if ((this.fetchOptions.GetMailInfosOptions & FetchFilter.ReadOnly) == FetchFilter.ReadOnly)
            {
                strUnreadFilter = "<t:IsEqualTo><t:FieldURI FieldURI=\"message:IsRead\" /><t:FieldURIOrConstant><t:Constant Value=\"true\" /></t:FieldURIOrConstant></t:IsEqualTo>";
                filters.Add(strUnreadFilter);
            }

            string strDateTime, strEndDateTime, dt1, dt2;
            DateTimeOffset dt;
            if ((this.fetchOptions.GetMailInfosOptions & FetchFilter.DateRange) == FetchFilter.DateRange)
            {
                // A SINCE value still at DateTime.MinValue means no lower bound, so no filter is
                // added.
                if (this.fetchOptions.DateRange.SINCE > DateTime.MinValue)
                {
                    dt = this.fetchOptions.DateRange.SINCE;
                    // Converted to UTC so the trailing Z in the formatted string is correct. Each
                    // part is zero-padded, so month 3, hour 7 and second 5 become "03", "07" and
                    // "05".
                    DateTimeOffset dto = dt.ToUniversalTime();

                    strDateTime = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                            dto.Year.ToString("d4"),
                            dto.Month.ToString("d2"),
                            dto.Day.ToString("d2"),
                            dto.Hour.ToString("d2"),
                            dto.Minute.ToString("d2"),
                            dto.Second.ToString("d2"));

                    // The lower bound is inclusive (IsGreaterThanOrEqualTo), while the upper bound
                    // below is exclusive (IsLessThan). Adjacent ranges therefore do not overlap.
                    dt1 = "<t:IsGreaterThanOrEqualTo><t:FieldURI FieldURI=\"item:DateTimeReceived\" />";
                    dt1 += String.Format("<t:FieldURIOrConstant><t:Constant Value=\"{0}\" /></t:FieldURIOrConstant></t:IsGreaterThanOrEqualTo>", strDateTime);

                    filters.Add(dt1);
                }

                // A BEFORE value left at DateTime.MaxValue means no upper bound. Either date bound
                // can be present without the other.
                if (this.fetchOptions.DateRange.BEFORE < DateTime.MaxValue)
                {
                    dt = this.fetchOptions.DateRange.BEFORE;
                    DateTimeOffset dto2 = dt.ToUniversalTime();

                    strEndDateTime = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                            dto2.Year.ToString("d4"),
                            dto2.Month.ToString("d2"),
                            dto2.Day.ToString("d2"),
                            dto2.Hour.ToString("d2"),
                            dto2.Minute.ToString("d2"),
                            dto2.Second.ToString("d2"));

                    dt2 = "<t:IsLessThan><t:FieldURI FieldURI=\"item:DateTimeReceived\" />";
                    dt2 += String.Format("<t:FieldURIOrConstant><t:Constant Value=\"{0}\" /></t:FieldURIOrConstant></t:IsLessThan>", strEndDateTime);

                    filters.Add(dt2);
                }
            }

            // Sender and subject tests are case-insensitive substring matches. The user text is
            // escaped first so that quotes or angle brackets cannot break the attribute or the
            // element structure.
            if (this.fetchOptions.SenderContains.Length > 0)
            {
                string strSender = "<t:Contains ContainmentMode=\"Substring\" ContainmentComparison=\"IgnoreCase\"><t:FieldURI FieldURI=\"message:From\" />";
                strSender += String.Format("<t:Constant Value=\"{0}\" /></t:Contains>", EscapeFilterValue(this.fetchOptions.SenderContains));
                filters.Add(strSender);
            }

            if (this.fetchOptions.SubjectContains.Length > 0)
            {
                string strSubject = "<t:Contains ContainmentMode=\"Substring\" ContainmentComparison=\"IgnoreCase\"><t:FieldURI FieldURI=\"item:Subject\" />";
                strSubject += String.Format("<t:Constant Value=\"{0}\" /></t:Contains>", EscapeFilterValue(this.fetchOptions.SubjectContains));
                filters.Add(strSubject);
            }

            int i;
            string restriction = "";
            // One filter goes directly inside Restriction. Two or more are wrapped in t:And, so
            // every test must hold. For example, NewOnly plus SubjectContains gives Restriction,
            // And, the IsRead test, the Contains test, /And, /Restriction. With no filters,
            // restriction stays empty.
            if (filters.Count > 0)
            {
                restriction = "<Restriction>";
                if (filters.Count > 1)
                {
                    restriction += "<t:And>";
                }
                
                for(i = 0; i < filters.Count; i++)
                {
                    restriction += filters[i];
                }

                if (filters.Count > 1)
                {
                    restriction += "</t:And>";
                }
                restriction += "</Restriction>";
            }

            // Create Extra Sort Order
            if ((this.fetchOptions.GetMailInfosOptions & FetchFilter.OrderByDateTime) == FetchFilter.OrderByDateTime)
            {
                // SortOrder is appended after any Restriction in the same string, so it is sent
                // even when there are no filters.
                restriction += "<SortOrder>";
                restriction += "<t:FieldOrder Order=\"Ascending\"><t:FieldURI FieldURI=\"item:DateTimeReceived\" /></t:FieldOrder>";
                restriction += "</SortOrder>";
            }

            // The first call passes 0. After each call that returns true, the current count of
            // mailAddresses becomes the next starting value, and 500 is passed unchanged every
            // round. The loop ends only when ConnectAsync2 returns false.
            i = 0;
            while (await ConnectAsync2(e, url, restriction, centralCasUrl, i, 500))
            {
                i = this.mailAddresses.Count;
            }
        }

        /// <summary>
        /// "&amp;" must be replaced first. Otherwise the ampersands in the entities added by the
        /// later replacements would be escaped again. For example, a"b becomes a&amp;quot;b rather
        /// than a&amp;amp;quot;b.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }
        #endregion
    
        #region callback to get mail folder
        /// <summary>
        /// The top-level call passes a null folderUrl, so the search scope is the mailbox URL.
        /// Recursive calls pass the href of a parent folder.
        /// </summary>
        private async Task<List<MailFolder>> GetMailItemsAsync(AccountSettings e, string parentPath, string folderUrl, SearchFilter filter)
        {
            string url = MailClient2.BuildMailboxUrl(e);

            string scopeUrl = url;
            if (folderUrl != null)
            {
                scopeUrl = folderUrl;
            }

            // scopeUrl is placed inside a quoted string in the SQL text without escaping. Only
            // items whose content class is mailfolder or folder are selected.
            string searchquery = "<?xml version=\"1.0\"?><D:searchrequest xmlns:D=\"DAV:\">" +
                "<D:sql>SELECT \"urn:schemas:httpmail:inbox\", \"DAV:href\", \"DAV:displayname\", \"DAV:hassubs\" FROM SCOPE('hierarchical traversal of \"" + scopeUrl + "\"') WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' OR  \"DAV:contentclass\" = 'urn:content-classes:folder'</D:sql></D:searchrequest>";

            // Called with the full query text before the request is sent.
            await this.SetCurrentFolderAsync(searchquery);

            byte[] body = System.Text.Encoding.UTF8.GetBytes(searchquery);
            string str = await this.SendWebDavRequestAsync(url, "SEARCH", "text/xml", e.User, e.Password, body, null);

            // Load the response of the folder list 
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(str);

            // The prefixes a and d are bound to the DAV: and httpmail namespaces so the XPath
            // paths below can address those properties.
            PropertySet ns = new PropertySet();
            ns.Add("a", "DAV:");
            ns.Add("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            ns.Add("d", "urn:schemas:httpmail:");

            IXmlNode xmlRoot = doc.DocumentElement;
            XmlNodeList nodeList = xmlRoot.SelectNodesNS("a:response", ns);

            // Parse every folder
            int num = nodeList.Count;

            var p = new List<MailFolder>();
            for (int i = 0; i < num; i++)
            {
                IXmlNode node = nodeList[i];

                // Every response is expected to carry displayname, href and hassubs. A missing
                // node or a non-numeric hassubs raises an exception instead of skipping the
                // folder.
                string displayName = node.SelectSingleNodeNS("a:propstat/a:prop/a:displayname", ns).InnerText;
                string strHRef = node.SelectSingleNodeNS("a:propstat/a:prop/a:href", ns).InnerText;

                int hassubs = Int32.Parse(node.SelectSingleNodeNS("a:propstat/a:prop/a:hassubs", ns).InnerText);

                IXmlNode inbox = node.SelectSingleNodeNS("a:propstat/a:prop/d:inbox", ns);

                MailFolder f = new MailFolder();
                // Paths are joined with "/". A parent path of "" with "Inbox" gives "Inbox", and a
                // parent path of "Inbox" with "Work" gives "Inbox/Work".
                string fullName = parentPath;
                if (fullName.Length > 0)
                {
                    fullName += "/";
                }
                fullName += displayName;
                f.oc = fullName;
                f.od = fullName;
                f.ob = displayName;

                f.oi = strHRef;

                // The inbox property holds the inbox URL without a trailing slash, so the href is
                // trimmed before a case-insensitive comparison. On a match, defaultFolder keeps
                // the untrimmed href.
                if (inbox != null)
                {
                    string strInBoxUrl = strHRef.TrimEnd("/".ToCharArray());
                    if (String.Compare(inbox.InnerText, strInBoxUrl, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        this.selectedFolder = f.FullPath;
                        this.defaultFolder = strHRef;
                    }
                }

                // Recursion is driven by hassubs. The child call gets this folder's path as its
                // prefix and its href as the scope, and it passes a default SearchFilter.
                if (hassubs > 0)
                {
                    f.og = await GetMailItemsAsync(e, fullName, strHRef, default(SearchFilter));
                }

                p.Add(f);
            }

            return p;
        }
        #endregion

        #region private method for query mail folders in exchange 2007/2010
        private async Task<List<MailFolder>> GetPublicFoldersAsync(string id, AccountSettings e, string parentPath)
        {
            string centralCasUrl = "";
            // A null id means the root of the public folders is listed, and connectionSettings is
            // replaced by a copy of e. Otherwise the given id is used as the parent.
            if (id == null)
            {
                this.connectionSettings = e.Copy();
                centralCasUrl = "<ParentFolderIds><t:DistinguishedFolderId Id=\"publicfoldersroot\"/></ParentFolderIds>";
            }
            else
            {
                centralCasUrl = string.Format("<ParentFolderIds><t:FolderId Id=\"{0}\"/></ParentFolderIds>", id);
            }

            string url = MailClient2.BuildServerUrl(e);

            string soapMsg = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";

            string text = "";
            // Returns the header fragment that is inserted into the envelope before the Body. It
            // also fills text, which is then passed on with the request.
            string soapAction = this.BuildImpersonationHeader(e, ref text);
            soapMsg += soapAction;

            // Shallow traversal returns only the direct children of the parent, so deeper levels
            // are fetched by the recursive call below.
            soapMsg += "<s:Body><FindFolder Traversal=\"Shallow\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>"
                            + centralCasUrl + "</FindFolder></s:Body></s:Envelope>";
            byte[] body = Encoding.UTF8.GetBytes(soapMsg);

            string str = await this.SendEwsRequestAsync(url, e.User, e.Password, e.AuthType, body, text);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(str);

            PropertySet ns = new PropertySet();
            ns.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ns.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            IXmlNode xmlRoot = doc.DocumentElement;

            IXmlNode foldersNode;

            foldersNode = xmlRoot.SelectSingleNodeNS(MailClient2.BuildResponsePath("FindFolder", "m:ResponseCode"), ns);
            // A missing ResponseCode node is treated as NoError.
            string exStatus = "NoError";

            if (foldersNode != null)
            {
                exStatus = foldersNode.InnerText.Trim(" \t\r\n".ToCharArray());
            }

            // Only the first seven characters are compared, ignoring case, so any code that begins
            // with "NoError" passes. Any other code throws, carrying the server's MessageText or
            // "Server Error" when that node is absent.
            if (String.Compare(exStatus, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                foldersNode = xmlRoot.SelectSingleNodeNS(MailClient2.BuildResponsePath("FindFolder", "m:MessageText"), ns);
                string serverError = "Server Error";
                if (foldersNode != null)
                {
                    serverError = foldersNode.InnerText;
                }
                throw new MailException(exStatus, serverError);
            }

            XmlNodeList nodeList = xmlRoot.SelectNodesNS(MailClient2.BuildResponsePath("FindFolder", "m:RootFolder/t:Folders/t:Folder"), ns);

            // Parse all folders
            int num = nodeList.Count;

            var p = new List<MailFolder>();
            for (int i = 0; i < num; i++)
            {
                IXmlNode folderNode = nodeList[i];

                string displayName = folderNode.SelectSingleNodeNS("t:DisplayName", ns).InnerText;

                IXmlNode folderId = folderNode.SelectSingleNodeNS("t:FolderId", ns);
                // Each folder's FolderId must carry both an Id and a ChangeKey attribute. The Id
                // is also the parent id used for the recursive listing.
                string folderEntryID = (folderId.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
                string folderChangeKey = (folderId.Attributes.GetNamedItem("ChangeKey") as XmlAttribute).Value;

                int childFolderCount = Int32.Parse(folderNode.SelectSingleNodeNS("t:ChildFolderCount", ns).InnerText);

                MailFolder f = new MailFolder();

                string fullName = parentPath;
                if (fullName.Length > 0)
                {
                    fullName += "/";
                }
                fullName += displayName;

                f.oc = fullName;
                f.od = fullName;
                f.ob = displayName;
                f.oi = folderEntryID;
                f.oj = folderChangeKey;
                // ol is set to true for every folder produced by this method.
                f.ol = true;

                // Only folders whose ChildFolderCount is above zero cost another request.
                if (childFolderCount > 0)
                {
                    f.og = await GetFoldersAsync2(e, fullName, folderEntryID);
                }

                p.Add(f);
            }

            return p;
        }
        #endregion
    }
}
