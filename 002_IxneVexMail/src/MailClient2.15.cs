/*
 * Lists the messages of the current folder and appends one MailFolder entry per message to
 * this.Mails, using one of two protocols. The parameterless getMailInfos builds a WebDAV SQL
 * SEARCH from this.filter, sends it to the server URL and reads href, read flag, size and an
 * optional entry id from each response node. The paged overload sends an EWS FindItem SOAP request
 * with caller-supplied restriction and sorting fragments, then maps both Message and PostItem
 * results the same way. Both read this.filter.GetMailInfosOptions flags to decide which properties
 * and conditions to request. The overload returns a flag that tells the caller whether the server
 * marked the page as reaching the end.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Makes user text usable inside a single-quoted SQL literal that itself sits in an XML
        /// body: ampersand is replaced first so the entities added afterwards are not escaped
        /// twice, and a single quote is doubled, e.g. O'Neil&lt;x&gt; becomes
        /// O''Neil&amp;lt;x&amp;gt;.
        /// </summary>
        private static string EscapeWebDavSqlText(string value)
        {
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "''");
        }

        /// <summary>
        /// Builds one WebDAV SQL query from the filter, sends it with SEARCH, and adds every
        /// returned item to this.Mails in reply order; it does no paging.
        /// </summary>
        private async System.Threading.Tasks.Task getMailInfos()
        {
            // The settings are copied, and the copy supplies the URL and credentials for this
            // request.
            EwsConnectionSettings connection = this.serverConfig.Copy();
            string exchangeurl = MailClient2.BuildWebDavUrl(connection);

            // The local names of these property URIs (x0fff0102, x0e080003) are the element names
            // read back under prefix e when the reply is parsed.
            const string PROPTAG_ENTRYID = "http://schemas.microsoft.com/mapi/proptag/x0fff0102";
            const string PROPTAG_PR_SIZE = "http://schemas.microsoft.com/mapi/proptag/x0e080003";

            string controlurl = this.currentFolderUrl;
            // The SQL text is written inside the D:sql element, so every later fragment is
            // appended to this string before the closing tags.
            string request = "<?xml version=\"1.0\"?><D:searchrequest xmlns:D=\"DAV:\"><D:sql>SELECT  \"DAV:href\", \"DAV:displayname\", \"urn:schemas:httpmail:read\", \"" + PROPTAG_PR_SIZE + "\" ";

            // The entry-id column is requested only when the PR_ENTRYID flag is set; the parse
            // loop checks the same flag before reading it.
            if ((this.filter.GetMailInfosOptions & MailFetchFilter.PR_ENTRYID) == MailFetchFilter.PR_ENTRYID)
            {
                request += ", \"" + PROPTAG_ENTRYID + "\" ";
            }

            // Only visible, non-folder items of the current folder URL are selected.
            request += "FROM \"" + controlurl + "\" WHERE \"DAV:ishidden\" = false AND \"DAV:isfolder\" = false ";

            // NewOnly is checked first, so when both NewOnly and ReadOnly are set only unread
            // items are requested.
            if ((this.filter.GetMailInfosOptions & MailFetchFilter.NewOnly) == MailFetchFilter.NewOnly)
            {
                request += "AND \"urn:schemas:httpmail:read\" = false ";
            }
            else if ((this.filter.GetMailInfosOptions & MailFetchFilter.ReadOnly) == MailFetchFilter.ReadOnly)
            {
                request += "AND \"urn:schemas:httpmail:read\" = true ";
            }

            // An empty string adds no condition; the value must not be null because Length is read
            // directly.
            if (this.filter.SenderContains.Length > 0)
            {
                request += "AND \"urn:schemas:httpmail:from\" LIKE '%" + EscapeWebDavSqlText(this.filter.SenderContains) + "%' ";
            }

            if (this.filter.SubjectContains.Length > 0)
            {
                request += "AND \"urn:schemas:httpmail:subject\" LIKE '%" + EscapeWebDavSqlText(this.filter.SubjectContains) + "%' ";
            }

            // DateTime.MinValue and DateTime.MaxValue act as open bounds, so either end can be
            // left out independently.
            if ((this.filter.GetMailInfosOptions & MailFetchFilter.DateRange) == MailFetchFilter.DateRange)
            {
                if (this.filter.DateRange.SINCE > DateTime.MinValue)
                {
                    var date = this.filter.DateRange.SINCE;
                    var utcdate = date.ToUniversalTime();

                    // Converts the bound to UTC and formats it as
                    // year-month-dayThour:minute:secondZ with zero padding and no fractional
                    // seconds.
                    string str = utcdate.Year.ToString("d4") + "-" + utcdate.Month.ToString("d2") + "-" + utcdate.Day.ToString("d2") + "T" + utcdate.Hour.ToString("d2") + ":" + utcdate.Minute.ToString("d2") + ":" + utcdate.Second.ToString("d2") + "Z";
                    // The operator is written as an entity because the SQL is XML text; the
                    // server's XML parser turns it back into >= before the query runs.
                    request += String.Format("AND \"urn:schemas:httpmail:datereceived\" &gt;= CAST(\"{0}\" as \"dateTime.tz\") ", str);
                }

                if (this.filter.DateRange.BEFORE < DateTime.MaxValue)
                {
                    var date = this.filter.DateRange.BEFORE;
                    var utcdate = date.ToUniversalTime();

                    string str = utcdate.Year.ToString("d4") + "-" + utcdate.Month.ToString("d2") + "-" + utcdate.Day.ToString("d2") + "T" + utcdate.Hour.ToString("d2") + ":" + utcdate.Minute.ToString("d2") + ":" + utcdate.Second.ToString("d2") + "Z";
                    // The upper bound is exclusive, while the lower bound above is inclusive.
                    request += String.Format("AND \"urn:schemas:httpmail:datereceived\" &lt; CAST(\"{0}\" as \"dateTime.tz\") ", str);
                }
            }

            if ((this.filter.GetMailInfosOptions & MailFetchFilter.OrderByDateTime) == MailFetchFilter.OrderByDateTime)
            {
                request += "ORDER BY \"urn:schemas:httpmail:datereceived\" ASC ";
            }

            request += "</D:sql></D:searchrequest>";

            await SendHttpCmdAsync(request);

            // The same UTF-8 request bytes are posted with the SEARCH verb, and the reply body
            // must be well-formed XML or LoadXml throws.
            string replyText = await HttpRequestAsync(exchangeurl, "SEARCH", "text/xml", connection.User, connection.Password, System.Text.Encoding.UTF8.GetBytes(request), null);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(replyText);

            // These prefixes bind the namespaces used in the XPath expressions below.
            var ns = new Windows.Foundation.Collections.PropertySet();
            ns.Add("a", "DAV:");
            ns.Add("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            ns.Add("d", "urn:schemas:httpmail:");
            ns.Add("e", "http://schemas.microsoft.com/mapi/proptag/");

            // Each a:response element describes one item of the result set.
            XmlNodeList nlist = doc.DocumentElement.SelectNodesNS("a:response", ns);

            int count = nlist.Count;

            for (int i = 0; i < count; i++)
            {
                IXmlNode node = nlist[i];
                string href = node.SelectSingleNodeNS("a:propstat/a:prop/a:href", ns).InnerText;
                // The read flag is parsed as an integer and any positive value marks the item as
                // read.
                int read = int.Parse(node.SelectSingleNodeNS("a:propstat/a:prop/d:read", ns).InnerText);
                int size = int.Parse(node.SelectSingleNodeNS("a:propstat/a:prop/e:x0e080003", ns).InnerText);
                MailFolder info = new MailFolder();
                info.UIDL = href;
                // The reported size is multiplied by 1.4 and truncated, e.g. 1000 becomes 1400.
                info.Size = (int)(size * 1.4);
                // Index is 1-based and follows the order of the reply.
                info.Index = i + 1;

                if (read > 0)
                {
                    info.Read = true;
                }

                if ((this.filter.GetMailInfosOptions & MailFetchFilter.PR_ENTRYID) == MailFetchFilter.PR_ENTRYID)
                {
                    // A missing node or invalid Base64 is swallowed here, leaving PR_ENTRYID unset
                    // without stopping the listing.
                    try
                    {
                        string proptag_entryid = node.SelectSingleNodeNS("a:propstat/a:prop/e:x0fff0102", ns).InnerText;
                        info.PR_ENTRYID = System.Convert.FromBase64String(proptag_entryid);
                    }
                    catch (Exception)
                    {
                    }
                }

                this.Mails.Add(info);
            }
        }

        /// <summary>
        /// Fetches one page of the folder with EWS FindItem and appends its messages and post items
        /// to this.Mails. startOffset and maxReturned select the page, restriction and sorting are
        /// XML fragments inserted unchanged, and the result is true unless the server reported the
        /// end of the range or returned no items.
        /// </summary>
        private async Task<bool> getMailInfos(int startOffset, int maxReturned, string restriction, string sorting, string endpoint, EwsConnectionSettings connection)
        {
            const string PROPTAG_ENTRYID = "0x0FFF";

            // Offset counts from the beginning of the folder, so startOffset 50 with maxReturned
            // 25 asks for the items at zero-based positions 50 through 74.
            string pagingView = String.Format("<IndexedPageItemView  BasePoint=\"Beginning\" Offset=\"{0}\" MaxEntriesReturned=\"{1}\"/>", startOffset, maxReturned);

            // Construct the SOAP message for the FindItem operation:
            string soapStr = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            soapStr += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            // Only item ids plus size and read state are requested, keeping the reply small.
            soapStr += "<s:Body><FindItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\" Traversal=\"Shallow\"><ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:AdditionalProperties><t:FieldURI FieldURI=\"item:Size\"/><t:FieldURI FieldURI=\"message:IsRead\"/>";

            if ((this.filter.GetMailInfosOptions & MailFetchFilter.PR_ENTRYID) == MailFetchFilter.PR_ENTRYID)
            {
                // The entry id is requested as a binary extended property by tag; the parse loop
                // matches the same tag after hex parsing.
                soapStr += "<t:ExtendedFieldURI PropertyTag=\"" + PROPTAG_ENTRYID + "\" PropertyType=\"Binary\"/>";
            }

            // restriction and sorting are concatenated as is, so each must be a valid EWS XML
            // fragment or an empty string.
            soapStr += "</t:AdditionalProperties></ItemShape>" +
                           pagingView + restriction + sorting +
                           "</FindItem></s:Body></s:Envelope>";

            byte[] soapBody = Encoding.UTF8.GetBytes(soapStr);

            // Stays true unless the server's RootFolder says the last item is included, or the
            // page is empty.
            bool includesLastItemInRange = true;

            string replyText = await SendExchangeCmdAsync(endpoint, connection.User, connection.Password, soapBody);

            XmlDocument xd = new XmlDocument();
            xd.LoadXml(replyText);

            //Parse response
            var ns = new Windows.Foundation.Collections.PropertySet();
            ns.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ns.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");


            IXmlNode root = xd.DocumentElement;

            // A missing ResponseCode element is treated as success.
            IXmlNode resCode = root.SelectSingleNodeNS(GetExchange2ndPath("FindItem", "m:ResponseCode"), ns);
            string strResCode = "NoError";
            if (resCode != null)
            {
                strResCode = resCode.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Only the first seven characters are compared, case-insensitively, so any code that
            // does not start with NoError raises an exception.
            if (String.Compare(strResCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                resCode = root.SelectSingleNodeNS(GetExchange2ndPath("FindItem", "m:MessageText"), ns);
                string strResMsg = "Server Error";
                if (resCode != null)
                {
                    strResMsg = resCode.InnerText;
                }

                // MessageText is used when present, otherwise a generic text is used.
                throw new EwsServiceException(strResCode, strResMsg);
            }

            IXmlNode rootFolder = root.SelectSingleNodeNS(GetExchange2ndPath("FindItem", "m:RootFolder"), ns);

            if (rootFolder != null)
            {
                // A RootFolder attribute value of true turns the flag false; if the node or the
                // attribute is missing, the flag keeps its default.
                XmlAttribute attr = rootFolder.Attributes.GetNamedItem("IncludesLastItemInRange") as XmlAttribute;
                if (attr != null)
                {
                    if (String.Compare(attr.Value, "true", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        includesLastItemInRange = false;
                    }
                }
            }

            XmlNodeList messageItems = root.SelectNodesNS(GetExchange2ndPath("FindItem", "m:RootFolder/t:Items/t:Message"), ns);

            int nMessages = messageItems.Count;
            // The message count is kept so the empty-page check after the PostItem query can see
            // it.
            int numMessages = nMessages;

            for (int i = 0; i < nMessages; i++)
            {
                IXmlNode message = messageItems[i];
                IXmlNode itemId = message.SelectSingleNodeNS("t:ItemId", ns);
                // Id and ChangeKey are read without null checks, so an ItemId without either
                // attribute throws.
                string uid = (itemId.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
                string changeKey = (itemId.Attributes.GetNamedItem("ChangeKey") as XmlAttribute).Value;

                itemId = message.SelectSingleNodeNS("t:Size", ns);

                int pr_size = 0;

                // A missing or non-numeric size is swallowed and leaves the size at 0, while a
                // valid 2000 becomes 2800.
                try
                {
                    pr_size = Int32.Parse(itemId.InnerText);
                    pr_size = (int)(pr_size * 1.4);
                }
                catch (Exception)
                {
                }

                itemId = message.SelectSingleNodeNS("t:IsRead", ns);

                MailFolder info = new MailFolder();
                info.UIDL = uid;
                // The change key is kept next to the id in ext.
                info.ext = changeKey;
                info.Size = pr_size;
                info.Index = i + 1;

                // IsRead is compared case-insensitively, so any value other than true leaves Read
                // false.
                if (String.Compare(itemId.InnerText, "true", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    info.Read = true;
                }

                info.PostItem = false;
                info.EWSPublicFolder = this.IsPublicFolder;

                // Each extended property is checked by tag, because the reply may carry more than
                // the requested one.
                if ((this.filter.GetMailInfosOptions & MailFetchFilter.PR_ENTRYID) == MailFetchFilter.PR_ENTRYID)
                {
                    XmlNodeList propNodes = message.SelectNodesNS("t:ExtendedProperty", ns);

                    for (int j = 0; j < propNodes.Count; j++)
                    {
                        itemId = propNodes[j];
                        IXmlNode uri = itemId.SelectSingleNodeNS("t:ExtendedFieldURI", ns);

                        if (uri != null)
                        {
                            XmlAttribute attr = uri.Attributes.GetNamedItem("PropertyTag") as XmlAttribute;

                            if (attr != null)
                            {
                                string tag = attr.Value;
                                // Drops the first two characters, so 0x0FFF becomes 0FFF before
                                // hex parsing; a tag of two characters or fewer is parsed as is.
                                if (tag.Length > 2)
                                {
                                    tag = tag.Substring(2);
                                }

                                try
                                {
                                    // A tag that is not valid hex, or a value that is not valid
                                    // Base64, is swallowed, and the entry id stays unset.
                                    int nTag = Int32.Parse(tag, System.Globalization.NumberStyles.HexNumber);

                                    if (nTag == 0x0FFF)
                                    {
                                        IXmlNode propValue = itemId.SelectSingleNodeNS("t:Value", ns);
                                        if (propValue != null)
                                        {
                                            info.PR_ENTRYID = System.Convert.FromBase64String(propValue.InnerText);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }

                this.Mails.Add(info);
            }

            // Search in PostItems folder
            messageItems = root.SelectNodesNS(GetExchange2ndPath("FindItem", "m:RootFolder/t:Items/t:PostItem"), ns);

            nMessages = messageItems.Count;

            // When neither pass finds items, the method reports false so the caller sees an empty
            // page as the end.
            if (numMessages == 0 && nMessages == 0)
            {
                includesLastItemInRange = false;
            }

            for (int i = 0; i < nMessages; i++)
            {
                IXmlNode message = messageItems[i];
                IXmlNode itemId = message.SelectSingleNodeNS("t:ItemId", ns);
                string uid = (itemId.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
                string changeKey = (itemId.Attributes.GetNamedItem("ChangeKey") as XmlAttribute).Value;

                itemId = message.SelectSingleNodeNS("t:Size", ns);

                int pr_size = 0;

                try
                {
                    pr_size = Int32.Parse(itemId.InnerText);
                    pr_size = (int)(pr_size * 1.4);
                }
                catch (Exception)
                {
                }

                itemId = message.SelectSingleNodeNS("t:IsRead", ns);

                MailFolder info = new MailFolder();
                info.UIDL = uid;
                info.ext = changeKey;
                info.Size = pr_size;
                // Index numbering starts at 1 again for post items and does not continue from the
                // Message entries.
                info.Index = i + 1;

                if (String.Compare(itemId.InnerText, "true", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    info.Read = true;
                }

                info.PostItem = true;
                info.EWSPublicFolder = this.IsPublicFolder;

                if ((this.filter.GetMailInfosOptions & MailFetchFilter.PR_ENTRYID) == MailFetchFilter.PR_ENTRYID)
                {
                    XmlNodeList propNodes = message.SelectNodesNS("t:ExtendedProperty", ns);

                    for (int j = 0; j < propNodes.Count; j++)
                    {
                        itemId = propNodes[j];
                        IXmlNode uri = itemId.SelectSingleNodeNS("t:ExtendedFieldURI", ns);

                        if (uri != null)
                        {
                            XmlAttribute attr = uri.Attributes.GetNamedItem("PropertyTag") as XmlAttribute;

                            if (attr != null)
                            {
                                string tag = attr.Value;
                                if (tag.Length > 2)
                                {
                                    tag = tag.Substring(2);
                                }

                                try
                                {
                                    int nTag = Int32.Parse(tag, System.Globalization.NumberStyles.HexNumber);

                                    if (nTag == 0x0FFF)
                                    {
                                        IXmlNode propValue = itemId.SelectSingleNodeNS("t:Value", ns);
                                        if (propValue != null)
                                        {
                                            info.PR_ENTRYID = System.Convert.FromBase64String(propValue.InnerText);
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }

                this.Mails.Add(info);
            }

            // true means the server did not mark this page as the end of the range and the page
            // held at least one item.
            return includesLastItemInRange;
        }
    }
}
