/*
 * Fills mailboxItems with MailInfo entries using one of two server queries. The parameterless Load
 * builds a WebDAV SQL SEARCH request for the default folder from the flags and text filters in
 * getMailInfosParam, sends it with SendSoapAsync, and reads each response's href, read flag, size
 * property and, optionally, its entry id. The paged Load builds an EWS FindItem SOAP envelope from
 * an indexed page view plus filter and sort fragments supplied by the caller, and sends it with
 * AuthenticateAsync. It throws ServerException for any response code other than NoError, appends
 * Message entries and then PostItem entries, and returns whether more pages may remain, so a
 * caller can advance the offset until it returns false. Both methods read getMailInfosParam and
 * append to mailboxItems, so that state must be ready before either is called.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace IxneVexMail
{
    internal sealed partial class MailClient : ClientBase
    {
        /// <summary>
        /// Prepares a value for a LIKE '...' literal inside SQL that is itself XML text. The
        /// ampersand is replaced first so that the entities added for &lt; and &gt; are not escaped
        /// a second time, and a single quote is doubled so the literal stays closed. Example:
        /// a&lt;b's becomes a&amp;lt;b''s.
        /// </summary>
        private static string EscapeDavLiteral(string value)
        {
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "''");
        }

        private async Task Load()
        {
            MailServer server = currentServer.Copy();
            string url = BuildMailboxUrl(server);
            string folder = defaultFolder;
            // Selects the href, display name and read flag, plus a MAPI property whose text is
            // parsed below as an integer and becomes the item size.
            string query = "<?xml version=\"1.0\"?><D:searchrequest xmlns:D=\"DAV:\"><D:sql>SELECT  \"DAV:href\", \"DAV:displayname\", \"urn:schemas:httpmail:read\", \"http://schemas.microsoft.com/mapi/proptag/x0e080003\" ";
            // With the PR_ENTRYID flag, the query also selects a binary property that is decoded
            // from Base64 into PR_ENTRYID for each item.
            if ((getMailInfosParam.GetMailInfosOptions & FetchFilter.PR_ENTRYID) == FetchFilter.PR_ENTRYID) query += ", \"http://schemas.microsoft.com/mapi/proptag/x0fff0102\" ";

            // Hidden items and folders are excluded, so only ordinary items come back.
            query += "FROM \"" + folder + "\" WHERE \"DAV:ishidden\" = false AND \"DAV:isfolder\" = false ";
            // NewOnly takes precedence, so when both NewOnly and ReadOnly are set only unread
            // items are requested. When neither is set, read state is not filtered.
            if ((getMailInfosParam.GetMailInfosOptions & FetchFilter.NewOnly) == FetchFilter.NewOnly)
                query += "AND \"urn:schemas:httpmail:read\" = false ";
            else if ((getMailInfosParam.GetMailInfosOptions & FetchFilter.ReadOnly) == FetchFilter.ReadOnly)
                query += "AND \"urn:schemas:httpmail:read\" = true ";

            // SenderContains and SubjectContains are read through Length, so they must not be
            // null. An empty string adds no condition.
            if (getMailInfosParam.SenderContains.Length > 0)
                query += String.Format("AND \"urn:schemas:httpmail:from\" LIKE '%{0}%' ", EscapeDavLiteral(getMailInfosParam.SenderContains));
            if (getMailInfosParam.SubjectContains.Length > 0)
                query += String.Format("AND \"urn:schemas:httpmail:subject\" LIKE '%{0}%' ", EscapeDavLiteral(getMailInfosParam.SubjectContains));
            // The date bounds apply only when the DateRange flag is set. A SINCE of
            // DateTime.MinValue or a BEFORE of DateTime.MaxValue leaves that end of the range
            // open.
            if ((getMailInfosParam.GetMailInfosOptions & FetchFilter.DateRange) == FetchFilter.DateRange)
            {
                if (getMailInfosParam.DateRange.SINCE > DateTime.MinValue)
                {
                    // The bound is converted to UTC and written as
                    // year-month-dayThour:minute:secondZ, with the year padded to four digits and
                    // each other field padded to two.
                    DateTimeOffset since = getMailInfosParam.DateRange.SINCE.ToUniversalTime();
                    string sinceText = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                        since.Year.ToString("d4"),
                        since.Month.ToString("d2"),
                        since.Day.ToString("d2"),
                        since.Hour.ToString("d2"),
                        since.Minute.ToString("d2"),
                        since.Second.ToString("d2"));
                    // The operator is written as an entity because the SQL is element text in the
                    // XML body, where a raw < is not allowed. The lower bound is inclusive and the
                    // upper bound at the later condition is exclusive.
                    query += String.Format("AND \"urn:schemas:httpmail:datereceived\" &gt;= CAST(\"{0}\" as \"dateTime.tz\") ", sinceText);
                }

                if (getMailInfosParam.DateRange.BEFORE < DateTime.MaxValue)
                {
                    DateTimeOffset before = getMailInfosParam.DateRange.BEFORE.ToUniversalTime();
                    string beforeText = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                        before.Year.ToString("d4"),
                        before.Month.ToString("d2"),
                        before.Day.ToString("d2"),
                        before.Hour.ToString("d2"),
                        before.Minute.ToString("d2"),
                        before.Second.ToString("d2"));
                    query += String.Format("AND \"urn:schemas:httpmail:datereceived\" &lt; CAST(\"{0}\" as \"dateTime.tz\") ", beforeText);
                }
            }
            // Without OrderByDateTime no ORDER BY clause is added, and items keep whatever order
            // the server returns.
            if ((getMailInfosParam.GetMailInfosOptions & FetchFilter.OrderByDateTime) == FetchFilter.OrderByDateTime)
            {
                query += "ORDER BY \"urn:schemas:httpmail:datereceived\" ASC ";
            }
            query += "</D:sql></D:searchrequest>";

            await SendLineAsync(query);
            byte[] body = Encoding.UTF8.GetBytes(query);
            // The request goes out as an HTTP SEARCH with a UTF-8 text/xml body. The reply is
            // loaded as XML at once, so a reply that is not XML throws from LoadXml.
            string response = await SendSoapAsync(url, "SEARCH", "text/xml", server.User, server.Password, body, null);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);

            // These prefixes exist only for the XPath lookups below. Matching is by namespace URI,
            // not by whatever prefixes the server uses.
            PropertySet namespaces = new PropertySet();
            namespaces.Add("a", "DAV:");
            namespaces.Add("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            namespaces.Add("d", "urn:schemas:httpmail:");
            namespaces.Add("e", "http://schemas.microsoft.com/mapi/proptag/");

            // Every a:response element under the root becomes one MailInfo, in document order.
            XmlNodeList responses = doc.DocumentElement.SelectNodesNS("a:response", namespaces);

            int count = responses.Count;

            for (int i = 0; i < count; i++)
            {
                IXmlNode item = responses[i];
                // Each lookup is dereferenced directly, so a response that lacks href, read or the
                // size property throws and ends the loop. Items already added stay in
                // mailboxItems.
                string uidl = item.SelectSingleNodeNS("a:propstat/a:prop/a:href", namespaces).InnerText;
                // Any read value above zero marks the item read. For example, 1 sets Read, while 0
                // leaves the default.
                int read = Int32.Parse(item.SelectSingleNodeNS("a:propstat/a:prop/d:read", namespaces).InnerText);
                int len = Int32.Parse(item.SelectSingleNodeNS("a:propstat/a:prop/e:x0e080003", namespaces).InnerText);
                MailInfo info = new MailInfo();
                info.UIDL = uidl;
                // The size is multiplied by 1.4 and truncated, so 1000 becomes 1400 and 7 becomes
                // 9. Index is the 1-based position in the response.
                info.Size = (int)(len * 1.4);
                info.Index = i + 1;
                if (read > 0)
                    info.Read = true;

                if ((getMailInfosParam.GetMailInfosOptions & FetchFilter.PR_ENTRYID) == FetchFilter.PR_ENTRYID)
                {
                    // A missing or invalid entry id is ignored. PR_ENTRYID stays unset, but the
                    // item is still added.
                    try
                    {
                        string entryid = item.SelectSingleNodeNS("a:propstat/a:prop/e:x0fff0102", namespaces).InnerText;
                        info.PR_ENTRYID = Convert.FromBase64String(entryid);
                    }
                    catch (Exception)
                    {
                    }
                }
                mailboxItems.Add(info);
            }
        }

        /// <summary>
        /// Fetches one page of at most maxEntries items starting at offset. filter and sortOrder
        /// are inserted verbatim after the page view, so each must be a well-formed EWS element or
        /// an empty string.
        /// </summary>
        private async Task<bool> Load(int offset, int maxEntries, string filter, string sortOrder, string uri, MailServer server)
        {
            bool hasMore = true;
            // Example: an offset of 50 with maxEntries of 25 asks for items 51 to 75, counted from
            // the beginning of the folder.
            string pageView = String.Format("<IndexedPageItemView  BasePoint=\"Beginning\" Offset=\"{0}\" MaxEntriesReturned=\"{1}\"/>", offset, maxEntries);

            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            request += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            // IdOnly plus the size and read-flag fields keeps each returned item small. Shallow
            // traversal returns only items directly in the target folder.
            request += "<s:Body><FindItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\" Traversal=\"Shallow\"><ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:AdditionalProperties><t:FieldURI FieldURI=\"item:Size\"/><t:FieldURI FieldURI=\"message:IsRead\"/>";

            if ((getMailInfosParam.GetMailInfosOptions & FetchFilter.PR_ENTRYID) == FetchFilter.PR_ENTRYID)
            {
                request += "<t:ExtendedFieldURI PropertyTag=\"0x0FFF\" PropertyType=\"Binary\"/>";
            }

            request += "</t:AdditionalProperties></ItemShape>" + pageView + filter + sortOrder + "</FindItem></s:Body></s:Envelope>";
            byte[] body = Encoding.UTF8.GetBytes(request);
            string response = await AuthenticateAsync(uri, server.User, server.Password, body);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);

            PropertySet namespaces = new PropertySet();
            namespaces.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            namespaces.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            namespaces.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlElement root = doc.DocumentElement;

            // A missing ResponseCode is treated as NoError.
            IXmlNode result = root.SelectSingleNodeNS(BuildSoapResponsePath("FindItem", "m:ResponseCode"), namespaces);
            string responseCode = "NoError";

            if (result != null)
            {
                responseCode = result.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Only the first seven characters are compared, ignoring case. A code that starts with
            // NoError passes, while a shorter or different code throws.
            if (String.Compare(responseCode, 0, "NoError", 0, "NoError".Length, System.StringComparison.OrdinalIgnoreCase) != 0)
            {
                result = root.SelectSingleNodeNS(BuildSoapResponsePath("FindItem", "m:MessageText"), namespaces);
                string message = "Server Error";

                if (result != null)
                {
                    message = result.InnerText;
                }

                // The exception carries the code and the MessageText, or Server Error if there is
                // no MessageText. No items from this response are added.
                throw new ServerException(responseCode, message);
            }

            // hasMore starts true. It becomes false only when RootFolder reports
            // IncludesLastItemInRange as true (in any case), or when the page holds neither
            // messages nor posts.
            IXmlNode rootFolder = root.SelectSingleNodeNS(BuildSoapResponsePath("FindItem", "m:RootFolder"), namespaces);

            if (rootFolder != null)
            {
                XmlAttribute lastItemAttr = rootFolder.Attributes.GetNamedItem("IncludesLastItemInRange") as XmlAttribute;

                if (lastItemAttr != null && String.Compare(lastItemAttr.Value, "true", System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    hasMore = false;
                }
            }

            // Message elements are handled before PostItem elements, and each list numbers its
            // Index from 1.
            XmlNodeList items = root.SelectNodesNS(BuildSoapResponsePath("FindItem", "m:RootFolder/t:Items/t:Message"), namespaces);

            int itemCount = items.Count;
            int messageCount = itemCount;

            for (int i = 0; i < itemCount; i++)
            {
                IXmlNode item = items[i];

                IXmlNode node = item.SelectSingleNodeNS("t:ItemId", namespaces);

                // ItemId must carry both Id and ChangeKey, because each attribute is dereferenced
                // without a null check.
                string uidl = (node.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
                string changeKey = (node.Attributes.GetNamedItem("ChangeKey") as XmlAttribute).Value;

                node = item.SelectSingleNodeNS("t:Size", namespaces);

                int len = 0;

                // A size that cannot be parsed leaves len at 0. A parsed size is scaled, for
                // example 2048 becomes 2867.
                try
                {
                    len = Int32.Parse(node.InnerText);
                    len = (int)(len * 1.4);
                }
                catch (Exception)
                {

                }

                // IsRead must be present because its text is read without a null check. A value of
                // true in any case marks the item read.
                node = item.SelectSingleNodeNS("t:IsRead", namespaces);

                MailInfo info = new MailInfo();

                info.UIDL = uidl;
                info.changeKeyValue = changeKey;
                info.Size = len;
                info.Index = i + 1;

                if (String.Compare(node.InnerText, "true", System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    info.Read = true;
                }

                info.PostItem = false;
                // EWSPublicFolder is set from the isAuthenticated field for every item on the
                // page.
                info.EWSPublicFolder = isAuthenticated;

                if ((getMailInfosParam.GetMailInfosOptions & FetchFilter.PR_ENTRYID) == FetchFilter.PR_ENTRYID)
                {
                    // Only the extended property with tag 0x0FFF is kept, and it is decoded from
                    // Base64 into PR_ENTRYID.
                    XmlNodeList properties = item.SelectNodesNS("t:ExtendedProperty", namespaces);

                    for (int j = 0; j < properties.Count; j++)
                    {
                        node = properties[j];

                        IXmlNode fieldUri = node.SelectSingleNodeNS("t:ExtendedFieldURI", namespaces);

                        if (fieldUri == null)
                            continue;

                        XmlAttribute tagAttr = fieldUri.Attributes.GetNamedItem("PropertyTag") as XmlAttribute;

                        if (tagAttr == null)
                            continue;

                        string tag = tagAttr.Value;

                        // The first two characters are dropped as a prefix, so 0x0FFF becomes 0FFF
                        // and parses as hex 0x0FFF. A tag of two characters or fewer is parsed
                        // unchanged.
                        if (tag.Length > 2)
                        {
                            tag = tag.Substring(2);
                        }

                        // A bad tag or bad Base64 skips only this property. The remaining
                        // properties are still examined.
                        try
                        {
                            if (Int32.Parse(tag, System.Globalization.NumberStyles.HexNumber) == 0x0FFF)
                            {
                                IXmlNode valueNode = node.SelectSingleNodeNS("t:Value", namespaces);

                                // This continue moves on to the next property. The item is still
                                // added.
                                if (valueNode == null)
                                    continue;

                                info.PR_ENTRYID = Convert.FromBase64String(valueNode.InnerText);
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }

                mailboxItems.Add(info);
            }

            items = root.SelectNodesNS(BuildSoapResponsePath("FindItem", "m:RootFolder/t:Items/t:PostItem"), namespaces);
            int postCount = items.Count;

            // An empty page in both lists ends paging even when IncludesLastItemInRange is absent.
            if (messageCount == 0 && postCount == 0)
            {
                hasMore = false;
            }

            // Post items are read the same way as messages, but PostItem is set to true.
            for (int i = 0; i < postCount; i++)
            {
                IXmlNode item = items[i];

                IXmlNode node = item.SelectSingleNodeNS("t:ItemId", namespaces);

                string uidl = (node.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
                string changeKey = (node.Attributes.GetNamedItem("ChangeKey") as XmlAttribute).Value;

                node = item.SelectSingleNodeNS("t:Size", namespaces);

                int len = 0;

                try
                {
                    len = Int32.Parse(node.InnerText);
                    len = (int)(len * 1.4);
                }
                catch (Exception)
                {

                }

                node = item.SelectSingleNodeNS("t:IsRead", namespaces);

                MailInfo info = new MailInfo();

                info.UIDL = uidl;
                info.changeKeyValue = changeKey;
                info.Size = len;
                info.Index = i + 1;

                if (String.Compare(node.InnerText, "true", System.StringComparison.OrdinalIgnoreCase) == 0)
                {
                    info.Read = true;
                }

                info.PostItem = true;
                info.EWSPublicFolder = isAuthenticated;

                if ((getMailInfosParam.GetMailInfosOptions & FetchFilter.PR_ENTRYID) == FetchFilter.PR_ENTRYID)
                {
                    XmlNodeList properties = item.SelectNodesNS("t:ExtendedProperty", namespaces);

                    for (int j = 0; j < properties.Count; j++)
                    {
                        node = properties[j];

                        IXmlNode fieldUri = node.SelectSingleNodeNS("t:ExtendedFieldURI", namespaces);

                        if (fieldUri == null)
                            continue;

                        XmlAttribute tagAttr = fieldUri.Attributes.GetNamedItem("PropertyTag") as XmlAttribute;

                        if (tagAttr == null)
                            continue;

                        string tag = tagAttr.Value;

                        if (tag.Length > 2)
                        {
                            tag = tag.Substring(2);
                        }

                        try
                        {
                            if (Int32.Parse(tag, System.Globalization.NumberStyles.HexNumber) == 0x0FFF)
                            {
                                IXmlNode valueNode = node.SelectSingleNodeNS("t:Value", namespaces);

                                if (valueNode == null)
                                    continue;

                                info.PR_ENTRYID = Convert.FromBase64String(valueNode.InnerText);
                            }
                        }
                        catch (Exception)
                        {

                        }
                    }
                }

                mailboxItems.Add(info);
            }

            // Returns true while the server may hold further items past this page, so the caller
            // should request the next offset.
            return hasMore;
        }
    }
}
