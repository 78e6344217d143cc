/*
 * Builds the XML bodies of Exchange WebDAV requests for folders and mail, and turns the XML the
 * server sends back into folder lists, counts, mail infos and header bytes. Each request builder
 * has a matching parser: the properties a builder selects are the ones its parser reads, so the
 * two must change together. Every parser first hands the reply to DavResponse.Parse, which loads
 * the XML and registers the a–e prefixes that all XPath lookups use, then wraps it in a private
 * instance that reads the first a:response node or all of them. Properties such as href,
 * displayname, hassubs, read and size are read through InnerText and Int32.Parse, so a missing or
 * non-numeric value raises an exception; the entry id and the attachment flag are read inside
 * catch blocks instead.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace IxneVexMail
{
    class DavFolderRequest
    {
        /// <summary>
        /// Counts the visible items of folderUrl, grouped by whether they are folders.
        /// ParseVisibleCount reads only the first group the server returns.
        /// </summary>
        public static string BuildVisibleCountRequest(string folderUrl)
        {
            return "<?xml version=\"1.0\"?>" +
                    "<a:searchrequest xmlns:a=\"DAV:\">" +
                    "<a:sql>SELECT \"DAV:visiblecount\" FROM \"" + folderUrl + "\" " +
                    " GROUP BY \"DAV:isfolder\" " +
                    "</a:sql>" +
                    "</a:searchrequest>";
        }

        /// <summary>
        /// Asks for exactly the three properties CreateFolder reads (href, displayname, hassubs),
        /// for use with ParseFolder on a single folder.
        /// </summary>
        public static string BuildFolderPropFindRequest()
        {
            return "<?xml version=\"1.0\"?>" +
                    "<a:propfind xmlns:a=\"DAV:\">" +
                    "<a:prop><a:href/></a:prop>" +
                    "<a:prop><a:displayname/></a:prop>" +
                    "<a:prop><a:hassubs/></a:prop>" +
                    "</a:propfind>";
        }

        /// <summary>
        /// The hierarchical traversal scope returns folders at every depth below folderUrl. The
        /// withInbox flag passed to ParseFolders must match the one used here, because GetFolders
        /// then reads urn:schemas:httpmail:inbox from each response, and that property is selected
        /// only by the first branch.
        /// </summary>
        public static string BuildSubFoldersRequest(string folderUrl, bool withInbox)
        {
            if (withInbox == true)
            {
                return "<?xml version=\"1.0\"?>" +
                        "<a:searchrequest xmlns:a=\"DAV:\">" +
                        "<a:sql>SELECT \"urn:schemas:httpmail:inbox\", \"DAV:href\", \"DAV:displayname\", \"DAV:hassubs\" " +
                        "FROM SCOPE('hierarchical traversal of \"" + folderUrl + "\"') " +
                        "WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' OR " +
                        " \"DAV:contentclass\" = 'urn:content-classes:folder'</a:sql>" +
                        "</a:searchrequest>";
            }
            else
            {
                return "<?xml version=\"1.0\"?>" +
                        "<a:searchrequest xmlns:a=\"DAV:\">" +
                        "<a:sql>SELECT \"DAV:href\", \"DAV:displayname\", \"DAV:hassubs\" " +
                        "FROM SCOPE('hierarchical traversal of \"" + folderUrl + "\"') " +
                        "WHERE \"DAV:contentclass\" = 'urn:content-classes:mailfolder' OR " +
                        " \"DAV:contentclass\" = 'urn:content-classes:folder'</a:sql>" +
                        "</a:searchrequest>";
            }
        }
    }
    class DavFolderParser
    {
        private DavResponse response = null;

        /// <summary>
        /// Case-insensitive match of subscriptionId against the c:subscriptionID of each successful
        /// response in the reply.
        /// </summary>
        public static bool ContainsSubscription(string xml, string subscriptionId)
        {
            return (new DavFolderParser(DavResponse.Parse(xml)).HasSubscription(subscriptionId));
        }

        public static List<Imap4Folder> ParseFolders(string xml, bool withInbox)
        {
            return (new DavFolderParser(DavResponse.Parse(xml)).GetFolders(withInbox));
        }

        public static int ParseVisibleCount(string xml)
        {
            DavResponse a = DavResponse.Parse(xml);
            return (new DavFolderParser(a).GetVisibleCount(a.GetFirstResponse()));
        }

        /// <summary>
        /// With a parent, ServerPath becomes parent path plus name, e.g. parent "Inbox" and name
        /// "Work" give "Inbox/Work"; without one it is left as the Imap4Folder constructor set it.
        /// </summary>
        public static Imap4Folder ParseFolder(string xml, Imap4Folder parent)
        {
            DavResponse a = DavResponse.Parse(xml);
            Imap4Folder b = (new DavFolderParser(a).CreateFolder(a.GetFirstResponse()));

            if (parent != null)
            {
                b.ServerPath = String.Format("{0}/{1}", parent.ServerPath, b.Name);
            }

            return b;
        }

        private DavFolderParser(DavResponse davResponse)
        {
            response = davResponse;
        }

        /// <summary>
        /// A null node, i.e. a reply with no a:response element, counts as 0.
        /// </summary>
        int GetVisibleCount(XmlNode node)
        {
            if (node == null)
            {
                return 0;
            }

            return Int32.Parse(node.SelectSingleNode("a:propstat/a:prop/a:visiblecount",
                                    response.NamespaceManager).InnerText);
        }

        bool HasSubscription(string subscriptionId)
        {
            XmlNodeList nodes = response.GetResponses();

            for (int i = 0; i < nodes.Count; i++)
            {
                XmlNode node = nodes[i];
                // Skips responses whose status line lacks " 200", e.g. "HTTP/1.1 404 Not Found",
                // so their subscription id is never compared.
                if (node.SelectSingleNode("a:status", response.NamespaceManager).InnerText.Trim().IndexOf(" 200") == -1)
                {
                    continue;
                }

                if (String.Compare(node.SelectSingleNode("c:subscriptionID", response.NamespaceManager).InnerText.Trim(), subscriptionId, true) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns an empty list when there are no responses; otherwise one folder per a:response,
        /// in the server's order.
        /// </summary>
        List<Imap4Folder> GetFolders(bool withInbox)
        {
            XmlNodeList nodes = response.GetResponses();
            List<Imap4Folder> folders = new List<Imap4Folder>();

            if (nodes == null)
            {
                return folders;
            }

            string inboxUrl = "";

            for (int i = 0; i < nodes.Count; i++)
            {
                XmlNode node = nodes[i];
                if (withInbox)
                {
                    // The inbox URL is read once, from the first response, since GetInboxUrl
                    // always returns a non-empty string ending in "/".
                    if (inboxUrl.Length == 0)
                    {
                        inboxUrl = GetInboxUrl(node);
                    }
                }

                Imap4Folder folder = CreateFolder(node);
                if (withInbox)
                {
                    // The comparison is case-insensitive and exact, so a folder is flagged only if
                    // its href also ends in a single "/" after the inbox URL has been normalized.
                    folder.IsInbox = (String.Compare(folder.UID, inboxUrl, true) == 0);
                }
                else
                {
                    folder.IsInbox = false;
                }
                folders.Add(folder);
            }

            return folders;
        }

        /// <summary>
        /// Trailing slashes are trimmed and exactly one is added back, e.g. "/x/Inbox//" becomes
        /// "/x/Inbox/". Throws if the response lacks the inbox property.
        /// </summary>
        string GetInboxUrl(XmlNode node)
        {
            return node.SelectSingleNode("a:propstat/a:prop/d:inbox", 
                    response.NamespaceManager).InnerText.TrimEnd("/".ToCharArray()) + "/";
        }

        Imap4Folder CreateFolder(XmlNode node)
        {
            string href = null;
            bool hasSubFolders = false;

            string displayName = node.SelectSingleNode("a:propstat/a:prop/a:displayname",
                                response.NamespaceManager).InnerText;

            href = node.SelectSingleNode("a:propstat/a:prop/a:href",
                        response.NamespaceManager).InnerText;

            // The hassubs value must be an integer; any value above 0 marks the folder as having
            // subfolders.
            hasSubFolders = Int32.Parse(node.SelectSingleNode("a:propstat/a:prop/a:hassubs",
                        response.NamespaceManager).InnerText) > 0;

            return new Imap4Folder(displayName)
            {
                Name = displayName,
                UID = href,
                HasSubFolders = hasSubFolders
            };
        }
    }
    class DavMailRequest
    {
        /// <summary>
        /// Assembles one SQL search: the fixed column list, the entry-id column only when the
        /// PR_ENTRYID flag is set, then FROM and WHERE, which exclude hidden items and folders. The
        /// date-range text from options is appended right after the WHERE conditions, and ORDER BY
        /// comes last, as SQL requires.
        /// </summary>
        public static string BuildMailInfosRequest(string folderUrl, GetMailInfosParamType options)
        {
            StringBuilder r = new StringBuilder();

            r.Append("<?xml version=\"1.0\"?>" +
                     "<a:searchrequest xmlns:a=\"DAV:\">" +
                     "<a:sql>SELECT \"DAV:href\", \"DAV:displayname\", \"urn:schemas:httpmail:read\", \"http://schemas.microsoft.com/mapi/proptag/x0e080003\" ");

            // CreateMailInfo decodes this extra column only if it is present, so leaving the flag
            // off simply leaves PR_ENTRYID unset.
            if ((options.GetMailInfosOptions & GetMailInfosOptionType.PR_ENTRYID) == GetMailInfosOptionType.PR_ENTRYID)
            {
                r.Append(", \"http://schemas.microsoft.com/mapi/proptag/x0fff0102\" ");
            }

            r.Append("FROM \"" + folderUrl + "\" " +
                     "WHERE \"DAV:ishidden\" = false AND \"DAV:isfolder\" = false ");

            r.Append(options.GetDateRangeQuery());

            if ((options.GetMailInfosOptions & GetMailInfosOptionType.OrderByDateTime) == GetMailInfosOptionType.OrderByDateTime)
            {
                r.Append("ORDER BY \"urn:schemas:httpmail:datereceived\" ASC ");
            }

            r.Append("</a:sql>" +
                        "</a:searchrequest>");

            return r.ToString();
        }

        /// <summary>
        /// Requests the properties BuildHeader turns into header lines, for use with ParseHeader on
        /// one message.
        /// </summary>
        public static string BuildHeaderPropFindRequest()
        {
            return "<?xml version=\"1.0\"?>" +
                    "<a:propfind xmlns:a=\"DAV:\" xmlns:h=\"urn:schemas:mailheader:\" xmlns:d=\"urn:schemas:httpmail:\" xmlns:e=\"http://schemas.microsoft.com/mapi/proptag/\">" +
                    "<a:prop><e:x007d001e/></a:prop>" +
                    "<a:prop><e:x0040001e/></a:prop>" +
                    "<a:prop><e:x1035001f/></a:prop>" +
                    "<a:prop><d:from/></a:prop>" +
                    "<a:prop><d:to/></a:prop>" +
                    "<a:prop><d:cc/></a:prop>" +
                    "<a:prop><d:subject/></a:prop>" +
                    "<a:prop><d:priority/></a:prop>" +
                    "<a:prop><d:importance/></a:prop>" +
                    "<a:prop><d:content-media-type/></a:prop>" +
                    "<a:prop><d:date/></a:prop>" +
                    "<a:prop><d:hasattachment/></a:prop>" +
                    "<a:prop><d:thread-topic/></a:prop>" +
                    "</a:propfind>";
        }


        /// <summary>
        /// Encodes the flag as 1 or 0, the same integer form CreateMailInfo parses back with "&gt;
        /// 0".
        /// </summary>
        public static string BuildSetReadRequest(bool read)
        {
            return "<?xml version=\"1.0\"?>" +
                    "<a:propertyupdate xmlns:a=\"DAV:\" xmlns:m=\"urn:schemas:httpmail:\" >" +
                    "<a:set><a:prop>" +
                    (read == true ? "<m:read>1</m:read>" : "<m:read>0</m:read>") +
                    "</a:prop>" +
                    "</a:set>" +
                    "</a:propertyupdate>";
        }
    }
    class DavMailParser
    {
        private DavResponse response = null;

        public static byte[] ParseHeader(string xml)
        {
            DavResponse a = DavResponse.Parse(xml);
            return new DavMailParser(a).BuildHeader(a.GetFirstResponse());
        }

        public static List<MailInfo> ParseMailInfos(string xml)
        {
            DavResponse a = DavResponse.Parse(xml);
            return new DavMailParser(a).GetMailInfos(a.GetResponses());
        }

        private DavMailParser(DavResponse davResponse)
        {
            response = davResponse;
        }

        /// <summary>
        /// Index is 1-based and follows the server's response order, e.g. the third response gets
        /// Index 3.
        /// </summary>
        List<MailInfo> GetMailInfos(XmlNodeList nodes)
        {
            List<MailInfo> infos = new List<MailInfo>();

            for (int i = 0; i < nodes.Count; i++)
            {
                MailInfo info = CreateMailInfo(nodes[i]);

                info.Index = infos.Count + 1;
                infos.Add(info);
            }

            return infos;
        }

        MailInfo CreateMailInfo(XmlNode node)
        {
            string href = node.SelectSingleNode("a:propstat/a:prop/a:href",
                            response.NamespaceManager).InnerText;
            bool read = false;
            int size = 0;
            MailInfo info = null;

            // The read flag and size are parsed as integers and throw if absent; both columns are
            // always selected by BuildMailInfosRequest.
            read = Int32.Parse(node.SelectSingleNode("a:propstat/a:prop/d:read",
                                response.NamespaceManager).InnerText) > 0;
            size = Int32.Parse(node.SelectSingleNode("a:propstat/a:prop/e:x0e080003",
                            response.NamespaceManager).InnerText);
            info = new MailInfo();
            info.UIDL = href;
            // The stored size is the server value scaled by 1.4 and truncated toward zero, e.g.
            // 1000 becomes 1400 and 7 becomes 9.
            info.Size = (int)(size * 1.4);

            info.Read = read;

            // An absent column or text that is not valid Base64 leaves PR_ENTRYID unset instead of
            // failing the whole listing.
            try
            {
                XmlNode entryId = node.SelectSingleNode("a:propstat/a:prop/e:x0fff0102",
                                response.NamespaceManager);

                if ((entryId != null))
                {
                    if (!(string.IsNullOrEmpty(entryId.InnerText)))
                    {
                        info.PR_ENTRYID = Convert.FromBase64String(entryId.InnerText);
                    }
                }
            }
            catch
            {
            }

            return info;
        }

        /// <summary>
        /// When x007d001e holds text, that text is returned as the header unchanged and nothing
        /// else is read. Otherwise a header is rebuilt from single properties in the order
        /// MIME-Version, Message-ID, From, To, Cc, Subject, Date, Content-Type, each added only
        /// when its property is present and non-empty.
        /// </summary>
        byte[] BuildHeader(XmlNode node)
        {
            string text = null;
            string contentType = null;

            XmlNode a = node.SelectSingleNode("a:propstat/a:prop/e:x007d001e",
                            response.NamespaceManager);

            if ((a != null))
            {
                if (!(string.IsNullOrEmpty(a.InnerText)))
                {
                    return Encoding.UTF8.GetBytes(a.InnerText);
                }
            }
            HeaderCollection headers = new HeaderCollection();
            headers.Add("MIME-Version", "1.0");
            a = node.SelectSingleNode("a:propstat/a:prop/e:x1035001f",
                    response.NamespaceManager);

            if ((a != null))
            {
                if (!(string.IsNullOrEmpty(a.InnerText)))
                {
                    headers.Add("Message-ID", a.InnerText.Trim());
                }
            }
            a = node.SelectSingleNode("a:propstat/a:prop/d:from",
                    response.NamespaceManager);

            if ((a != null))
            {
                if (!(string.IsNullOrEmpty(a.InnerText)))
                {
                    MailAddress from = new MailAddress(a.InnerText.Trim());
                    // Addresses and subject are encoded with automatic header encoding and the
                    // utf-8 charset.
                    headers.Add("From", from.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                }
            }
            a = node.SelectSingleNode("a:propstat/a:prop/d:to",
                    response.NamespaceManager);

            if ((a != null))
            {
                if (!(string.IsNullOrEmpty(a.InnerText)))
                {
                    AddressCollection to = new AddressCollection(a.InnerText.Trim());
                    headers.Add("To", to.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                }
            }
            a = node.SelectSingleNode("a:propstat/a:prop/d:cc",
                    response.NamespaceManager);

            if ((a != null))
            {
                if (!(string.IsNullOrEmpty(a.InnerText)))
                {
                    AddressCollection cc = new AddressCollection(a.InnerText.Trim());
                    headers.Add("Cc", cc.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                }
            }
            a = node.SelectSingleNode("a:propstat/a:prop/d:subject",
                    response.NamespaceManager);

            if ((a != null && !(string.IsNullOrEmpty(a.InnerText))))
            {
                headers.Add("Subject", MimeHeaderEncoder.EncodeText(a.InnerText.Trim(), "utf-8", HeaderEncodingType.EncodingAuto));
            }
            a = node.SelectSingleNode("a:propstat/a:prop/d:date",
                    response.NamespaceManager);

            if ((a != null))
            {
                // Parsed with the current culture, then formatted with en-US so day and month
                // names stay in English whatever the machine's settings are.
                DateTime date = DateTime.Parse(a.InnerText);
                text = date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", new CultureInfo("en-US"));
                // Drops the colon from the zzz offset, e.g. "+05:30" becomes "+0530".
                text = text.Remove(text.Length - 3, 1);
                headers.Add("Date", text);
            }
            // Defaults to multipart/alternative; a hasattachment value above 0 switches to
            // multipart/mixed, and a value that does not parse keeps the default.
            contentType = "multipart/alternative";
            a = node.SelectSingleNode("a:propstat/a:prop/d:hasattachment",
                    response.NamespaceManager);

            if ((a != null))
            {
                text = a.InnerText.Trim("\r\n \t".ToCharArray());
                try
                {
                    if ((Int32.Parse(text) > 0))
                    {
                        contentType = "multipart/mixed";
                    }
                }
                catch
                {
                }
            }
            headers.Add("Content-Type", contentType);
            return Encoding.UTF8.GetBytes(headers.ToString());
        }
    }

    // Wraps a WebDAV response of the exchange server.
    class DavResponse
    {
        // The response xml document
        XmlDocument document = null;
        // The namespace manager
        XmlNamespaceManager namespaceManager = null;

        public XmlDocument Document
        {
            get { return document; }
            private set { document = value; }
        }

        public XmlNamespaceManager NamespaceManager
        {
            get { return namespaceManager; }
            private set { namespaceManager = value; }
        }

        private DavResponse()
        {
        }

        // Parse the response xml
        public static DavResponse Parse(string xml)
        {
            DavResponse a = new DavResponse();
            a.Document = new XmlDocument();
            // No resolver is set, so the document does not fetch external DTDs or entities while
            // loading.
            a.Document.XmlResolver = null;
            a.Document.LoadXml(xml);
            // These prefixes are what every XPath in the parsers uses; they apply whatever
            // prefixes the server's XML itself uses, so only the namespace URIs have to match.
            a.NamespaceManager = new XmlNamespaceManager(a.Document.NameTable);
            a.NamespaceManager.AddNamespace("a", "DAV:");
            a.NamespaceManager.AddNamespace("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            a.NamespaceManager.AddNamespace("c", "http://schemas.microsoft.com/Exchange/");
            a.NamespaceManager.AddNamespace("d", "urn:schemas:httpmail:");
            a.NamespaceManager.AddNamespace("e", "http://schemas.microsoft.com/mapi/proptag/");

            return a;
        }

        /// <summary>
        /// Returns null when the root holds no a:response child, which GetVisibleCount treats as a
        /// count of 0.
        /// </summary>
        public XmlNode GetFirstResponse()
        {
            return Document.DocumentElement.SelectSingleNode("a:response", NamespaceManager);
        }

        public XmlNodeList GetResponses()
        {
            return Document.DocumentElement.SelectNodes("a:response", NamespaceManager);
        }
    }
}
