/*
 * Lists messages on an Exchange server in one of two ways and appends a MailInfo for each message
 * to the shared attachments list. The WebDAV path builds a SQL-style SEARCH query from the flags
 * and text filters in mailInfosParam. It then authenticates, sends the query and reads an href, a
 * read flag and a size column from each response. The EWS path sends one SOAP FindItem page at a
 * given offset and batch size, and throws MailException on an error response code. It returns
 * whether more pages remain. Both paths ask for and decode entryid bytes only when the PR_ENTRYID
 * option is set.
 */
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient : MailClientBase
    {
        /// <summary>
        /// Default implementation of async task to load mail information by search criteria from exchange server.
        /// </summary>
        /// <returns>Async task</returns>
        private async Task LoadWebDavMailInfosAsync()
        {
            // The request URL and the user and password sent below all come from the settings
            // object returned by mailServer.Copy().
            ClientSettings cookie = this.mailServer.Copy();

            // urlroot is the target of the SEARCH request, while the folder path in defaultFolder
            // goes into the FROM clause of the query.
            string urlroot = MailClient.BuildExchangeUrl(cookie);
            string url = this.defaultFolder;

            // The query is built by concatenation in a fixed order: SELECT columns, FROM, WHERE
            // filters, an optional ORDER BY, then the closing tags. Each fragment ends with a
            // space so the next one can be appended directly.
            string strbody = "<?xml version=\"1.0\"?>" +
                "<D:searchrequest xmlns:D=\"DAV:\">" +
                "<D:sql>SELECT  \"DAV:href\", \"DAV:displayname\", \"urn:schemas:httpmail:read\", \"http://schemas.microsoft.com/mapi/proptag/x0e080003\" ";

            // GetMailInfosOptions is a flags value, and each test masks one flag, so options
            // combine freely. The entryid column is selected only under this flag, and the parsing
            // loop reads it only under the same flag.
            if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.PR_ENTRYID) == MailInfoOptions.PR_ENTRYID)
            {
                strbody += ", \"http://schemas.microsoft.com/mapi/proptag/x0fff0102\" ";
            }

            strbody += "FROM \"" + url + "\" " +
                "WHERE \"DAV:ishidden\" = false AND \"DAV:isfolder\" = false ";

            // NewOnly is tested first, so with both NewOnly and ReadOnly set only unread messages
            // are requested. With neither set, the read state is not filtered.
            if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.NewOnly) == MailInfoOptions.NewOnly)
            {
                strbody += "AND \"urn:schemas:httpmail:read\" = false ";
            }
            else if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.ReadOnly) == MailInfoOptions.ReadOnly)
            {
                strbody += "AND \"urn:schemas:httpmail:read\" = true ";
            }

            // An empty string means no sender filter. Otherwise the text matches anywhere in the
            // from field because of the % on both sides, so "bob" gives LIKE '%bob%'.
            if (mailInfosParam.SenderContains.Length > 0)
            {
                strbody += string.Format("AND \"urn:schemas:httpmail:from\" LIKE '%{0}%' ", EscapeSearchText(mailInfosParam.SenderContains));
            }

            if (mailInfosParam.SubjectContains.Length > 0)
            {
                strbody += string.Format("AND \"urn:schemas:httpmail:subject\" LIKE '%{0}%' ", EscapeSearchText(mailInfosParam.SubjectContains));
            }

            // Each bound is optional: a SINCE of MinValue or a BEFORE of MaxValue leaves that side
            // open, so a range yields zero, one or two clauses. Both bounds are converted to UTC
            // first.
            if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.DateRange) == MailInfoOptions.DateRange)
            {
                string stime;
                DateTimeOffset offsetTime = mailInfosParam.DateRange.SINCE;
                DateTimeOffset utctime;
                // Worked example: an offset time of 09:05:07 at +02:00 becomes 07:05:07 in UTC and
                // is written with a trailing Z. Fractions of a second are dropped by this format.
                if (offsetTime > DateTimeOffset.MinValue)
                {
                    offsetTime = mailInfosParam.DateRange.SINCE;
                    utctime = offsetTime.ToUniversalTime();
                    stime = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                        utctime.Year.ToString("d4"),
                        utctime.Month.ToString("d2"),
                        utctime.Day.ToString("d2"),
                        utctime.Hour.ToString("d2"),
                        utctime.Minute.ToString("d2"),
                        utctime.Second.ToString("d2"));

                    // The comparison operators are written as "&gt;" and "&lt;" because the SQL is
                    // XML text. The lower bound is inclusive and the upper bound exclusive. Each
                    // part is zero-padded, so month 3 gives "03".
                    strbody += string.Format("AND \"urn:schemas:httpmail:datereceived\" &gt;= CAST(\"{0}\" as \"dateTime.tz\") ", stime);
                }

                // The upper bound is formatted exactly like the lower bound, and its clause is
                // appended after the lower one.
                if (mailInfosParam.DateRange.BEFORE < DateTimeOffset.MaxValue)
                {
                    offsetTime = mailInfosParam.DateRange.BEFORE;
                    utctime = offsetTime.ToUniversalTime();

                    stime = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
                        utctime.Year.ToString("d4"),
                        utctime.Month.ToString("d2"),
                        utctime.Day.ToString("d2"),
                        utctime.Hour.ToString("d2"),
                        utctime.Minute.ToString("d2"),
                        utctime.Second.ToString("d2"));

                    strbody += string.Format("AND \"urn:schemas:httpmail:datereceived\" &lt; CAST(\"{0}\" as \"dateTime.tz\") ", stime);
                }
            }

            // Without this flag no ORDER BY is sent, so results arrive in whatever order the
            // server returns them.
            if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.OrderByDateTime) == MailInfoOptions.OrderByDateTime)
            {
                strbody += "ORDER BY \"urn:schemas:httpmail:datereceived\" ASC ";
            }

            // The closing tags complete the body before AuthenticateAsync, which receives the
            // finished query text and runs before the SEARCH is sent.
            strbody += "</D:sql></D:searchrequest>";
            await this.AuthenticateAsync(strbody);
            
            // The XML declaration names no encoding, so UTF-8 bytes match what an XML parser
            // assumes by default.
            byte[] body = Encoding.UTF8.GetBytes(strbody);

            // The reply text is parsed as XML straight away, so a reply that is not XML makes
            // LoadXml throw.
            string strXml = await this.SendRequestAsync(urlroot, "SEARCH", "text/xml",
                cookie.User, cookie.Password, body, null);

            Windows.Data.Xml.Dom.XmlDocument xmlDoc = new Windows.Data.Xml.Dom.XmlDocument();
            xmlDoc.LoadXml(strXml);

            // These prefixes must match the ones used in the XPath expressions below; a, d and e
            // are the ones those expressions use.
            Windows.Foundation.Collections.PropertySet ns = new Windows.Foundation.Collections.PropertySet();
            ns.Add("a", "DAV:");
            ns.Add("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            ns.Add("d", "urn:schemas:httpmail:");
            ns.Add("e", "http://schemas.microsoft.com/mapi/proptag/");

            // Each a:response element describes one message.
            Windows.Data.Xml.Dom.XmlNodeList nodes = xmlDoc.DocumentElement.SelectNodesNS("a:response", ns);
            int nodeOfMailsCount = nodes.Count;
            for (int i = 0; i < nodeOfMailsCount; i++)
            {
                Windows.Data.Xml.Dom.IXmlNode aThreadNode = nodes[i];              
                // The href is stored as the UIDL. The read value is parsed as an integer, where
                // any value above zero counts as read.
                string href = aThreadNode.SelectSingleNodeNS("a:propstat/a:prop/a:href", ns).InnerText;
                int read = int.Parse(aThreadNode.SelectSingleNodeNS("a:propstat/a:prop/d:read", ns).InnerText);
                int size = int.Parse(aThreadNode.SelectSingleNodeNS("a:propstat/a:prop/e:x0e080003", ns).InnerText);
                MailInfo info = new MailInfo();
                info.UIDL = href;
                // The size is scaled by 1.4 and truncated: 1000 gives 1400, and 999 gives 1398
                // because 1398.6 is cut down. Index is the 1-based position in the response.
                info.Size = (int)((double)size * 1.4);
                info.Index = i + 1;

                if (read > 0)
                {
                    info.Read = true;
                }

                if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.PR_ENTRYID) == MailInfoOptions.PR_ENTRYID)
                {
                    // A missing entryid node or invalid base64 is swallowed, which leaves
                    // PR_ENTRYID unset but keeps the message in the list.
                    try
                    {
                        string eid = aThreadNode.SelectSingleNodeNS("a:propstat/a:prop/e:x0fff0102", ns).InnerText;
                        info.PR_ENTRYID = Convert.FromBase64String(eid);
                    }
                    catch (Exception)
                    {
                    }
                }

                // One entry is added per response, in response order.
                attachments.Add(info);
            }
        }

        /// <summary>
        /// Used for the sender and subject LIKE values. For example, O'Neil &amp; Co becomes
        /// O''Neil &amp;amp; Co.
        /// </summary>
        private static string EscapeSearchText(string text)
        {
            // Single quotes are doubled so the value stays inside the LIKE '...' literal. The
            // other characters are entity-escaped because the SQL sits inside an XML element. "&"
            // must be replaced before "<" and ">", or "&lt;" would turn into "&amp;lt;".
            return text.Replace("'", "''").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }

        /// <summary>
        /// Task to load mail information from exchange server.
        /// </summary>
        /// <returns>Async task result</returns>
        private async Task<bool> LoadEwsMailInfosPageAsync(ClientSettings config, int offset, int batch, string filterXml, string sortXml, string requestUrl)
        {
            // Offset counts items from the start of the folder view, and batch caps the items in
            // this page. For example, offset 50 with batch 25 asks for items 51 to 75.
            string offsetstr =
                    string.Format("<IndexedPageItemView  BasePoint=\"Beginning\" Offset=\"{0}\" MaxEntriesReturned=\"{1}\"/>", offset, batch);

            string strbody =
                "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";

            // auth starts empty and is passed by ref to BuildSoapHeader. Whatever it holds
            // afterwards is passed on to PostRequestAsync.
            string auth = "";
            strbody += this.BuildSoapHeader(config, ref auth);

            // Shallow traversal lists only the items directly in the folder. IdOnly plus the
            // additional properties limits each item to its id, size and read flag.
            strbody += "<s:Body><FindItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\" Traversal=\"Shallow\">" +
                "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:AdditionalProperties><t:FieldURI FieldURI=\"item:Size\"/><t:FieldURI FieldURI=\"message:IsRead\"/>";

            // The extended property with tag 0x0FFF is requested only under PR_ENTRYID, and both
            // parsing loops check the same flag and tag.
            if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.PR_ENTRYID) == MailInfoOptions.PR_ENTRYID)
            {
                strbody += "<t:ExtendedFieldURI PropertyTag=\"0x0FFF\" PropertyType=\"Binary\"/>";
            }

            // filterXml and sortXml are inserted verbatim after the paging element, so each must
            // be well-formed XML for FindItem or an empty string.
            strbody += "</t:AdditionalProperties></ItemShape>" +
                offsetstr +
                filterXml +
                sortXml +
                "</FindItem></s:Body></s:Envelope>";

            byte[] body = Encoding.UTF8.GetBytes(strbody);

            // The POST carries the credentials and auth type from config, plus the auth value
            // produced by the header builder.
            string strXml = await this.PostRequestAsync(requestUrl, config.User, config.Password, config.AuthType, body, auth);

            Windows.Data.Xml.Dom.XmlDocument xmlDoc = new Windows.Data.Xml.Dom.XmlDocument();
            xmlDoc.LoadXml(strXml);

            Windows.Foundation.Collections.PropertySet ns = new Windows.Foundation.Collections.PropertySet();
            ns.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ns.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            Windows.Data.Xml.Dom.XmlElement xmlroot = xmlDoc.DocumentElement;

            // If no ResponseCode element is found, response_code stays "NoError" and the page is
            // treated as successful.
            Windows.Data.Xml.Dom.IXmlNode node_response = xmlroot.SelectSingleNodeNS(BuildXPath("FindItem", "m:ResponseCode"), ns);
            string response_code = "NoError";
            if (node_response != null)
            {
                response_code = node_response.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Only the first seven characters are compared, ignoring case. Any other code throws
            // MailException carrying the code and the server's MessageText, or "Server Error" when
            // that element is absent.
            if (string.Compare(response_code, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                node_response = xmlroot.SelectSingleNodeNS(BuildXPath("FindItem", "m:MessageText"), ns);
                string response_str = "Server Error";
                if (node_response != null)
                {
                    response_str = node_response.InnerText;
                }

                throw new MailException(response_code, response_str);
            }

            // hasMore starts true. It becomes false when RootFolder has
            // IncludesLastItemInRange="true", or further down when the page holds no Message and
            // no PostItem elements.
            bool hasMore = true;
            Windows.Data.Xml.Dom.IXmlNode nodeRoot = xmlroot.SelectSingleNodeNS(BuildXPath("FindItem", "m:RootFolder"), ns);
            if (nodeRoot != null)
            {
                Windows.Data.Xml.Dom.XmlAttribute attr = nodeRoot.Attributes.GetNamedItem("IncludesLastItemInRange") as Windows.Data.Xml.Dom.XmlAttribute;
                if (attr != null)
                {
                    if (string.Compare(attr.Value, "true", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        hasMore = false;
                    }
                }
            }

            // Message elements are processed first and PostItem elements second, and both kinds
            // are appended to attachments.
            Windows.Data.Xml.Dom.XmlNodeList nodeMsgs = xmlroot.SelectNodesNS(BuildXPath("FindItem", "m:RootFolder/t:Items/t:Message"), ns);
            int node_msg_count = nodeMsgs.Count;
            // The Message count is saved here because node_msg_count is reused for the PostItem
            // list.
            int real_mail_count = node_msg_count;
            for (int i = 0; i < node_msg_count; i++)
            {
                Windows.Data.Xml.Dom.IXmlNode base_node = nodeMsgs[i];
                Windows.Data.Xml.Dom.IXmlNode node = base_node.SelectSingleNodeNS("t:ItemId", ns);
                // Each ItemId is expected to carry both an Id and a ChangeKey attribute, and the
                // two are stored together on the MailInfo.
                string itemid = (node.Attributes.GetNamedItem("Id") as Windows.Data.Xml.Dom.XmlAttribute).Value;
                string changeKey = (node.Attributes.GetNamedItem("ChangeKey") as Windows.Data.Xml.Dom.XmlAttribute).Value;

                node = base_node.SelectSingleNodeNS("t:Size", ns);
                // If Size is missing or not an integer, the exception is swallowed and size stays
                // 0. Otherwise it is scaled by 1.4 as in the WebDAV path, so 2048 gives 2867.
                int size = 0;
                try
                {
                    size = int.Parse(node.InnerText);
                    size = (int)((double)size * 1.4);
                }
                catch (Exception)
                {
                }

                // IsRead is compared ignoring case, and only the text "true" marks the message as
                // read.
                node = base_node.SelectSingleNodeNS("t:IsRead", ns);
                
                MailInfo header = new MailInfo();
                header.UIDL = itemid;
                header.ChangeKeyText = changeKey;
                header.Size = size;
                // Index is 1-based within this page only, so the first item of every page gets 1
                // again.
                header.Index = i + 1;
                if (string.Compare(node.InnerText, "true", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    header.Read = true;
                }

                header.PostItem = false;
                // EWSPublicFolder copies the current value of the isDataStreamOpen field.
                header.EWSPublicFolder = this.isDataStreamOpen;

                if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.PR_ENTRYID) == MailInfoOptions.PR_ENTRYID)
                {
                    // A PropertyTag such as "0x0FFF" has its first two characters removed before
                    // the hex parse, so "0FFF" gives 4095, which is 0xFFF. A tag of two characters
                    // or fewer is parsed as it is.
                    Windows.Data.Xml.Dom.XmlNodeList nlExtendedProperty = base_node.SelectNodesNS("t:ExtendedProperty", ns);

                    foreach (Windows.Data.Xml.Dom.IXmlNode ch1 in nlExtendedProperty)
                    {
                        node = ch1;
                        Windows.Data.Xml.Dom.IXmlNode exfield = node.SelectSingleNodeNS("t:ExtendedFieldURI", ns);
                        if (exfield != null)
                        {
                            Windows.Data.Xml.Dom.XmlAttribute attr = exfield.Attributes.GetNamedItem("PropertyTag") as Windows.Data.Xml.Dom.XmlAttribute;
                            if (attr != null)
                            {
                                string proptagstr = attr.Value;
                                if (proptagstr.Length > 2)
                                {
                                    proptagstr = proptagstr.Substring(2);
                                }

                                // A bad hex tag or invalid base64 is swallowed, so that property
                                // is skipped and the other extended properties are still examined.
                                try
                                {
                                    int proptag = int.Parse(proptagstr, NumberStyles.HexNumber);
                                    if (proptag == 0xFFF)
                                    {
                                        Windows.Data.Xml.Dom.IXmlNode entryidnode = node.SelectSingleNodeNS("t:Value", ns);
                                        if (entryidnode != null)
                                        {
                                            header.PR_ENTRYID = Convert.FromBase64String(entryidnode.InnerText);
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

                this.attachments.Add(header);
            }

            // PostItem elements go through the same parsing as Message elements, but each is
            // flagged with PostItem = true.
            nodeMsgs = xmlroot.SelectNodesNS(BuildXPath("FindItem", "m:RootFolder/t:Items/t:PostItem"), ns);
            node_msg_count = nodeMsgs.Count;

            // A page with no items of either kind ends paging even when IncludesLastItemInRange
            // was absent or false.
            if (real_mail_count == 0 && node_msg_count == 0)
            {
                hasMore = false;
            }

            for (int i = 0; i < node_msg_count; i++)
            {
                Windows.Data.Xml.Dom.IXmlNode base_node = nodeMsgs[i];
                Windows.Data.Xml.Dom.IXmlNode node = base_node.SelectSingleNodeNS("t:ItemId", ns);
                string itemid = (node.Attributes.GetNamedItem("Id") as Windows.Data.Xml.Dom.XmlAttribute).Value;
                string changeKey = (node.Attributes.GetNamedItem("ChangeKey") as Windows.Data.Xml.Dom.XmlAttribute).Value;

                node = base_node.SelectSingleNodeNS("t:Size", ns);
                int size = 0;
                try
                {
                    size = int.Parse(node.InnerText);
                    size = (int)((double)size*1.4);
                }
                catch (Exception)
                {
                }

                node = base_node.SelectSingleNodeNS("t:IsRead", ns);

                MailInfo header = new MailInfo();
                header.UIDL = itemid;
                header.ChangeKeyText = changeKey;
                header.Size = size;
                // Index restarts at 1 for PostItems, so a Message and a PostItem from the same
                // page can share an Index value.
                header.Index = i + 1;
                if (string.Compare(node.InnerText, "true", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    header.Read = true;
                }

                header.PostItem = true;
                header.EWSPublicFolder = this.isDataStreamOpen;

                if ((mailInfosParam.GetMailInfosOptions & MailInfoOptions.PR_ENTRYID) == MailInfoOptions.PR_ENTRYID)
                {
                    Windows.Data.Xml.Dom.XmlNodeList nlExtendedProperty = base_node.SelectNodesNS("t:ExtendedProperty", ns);

                    foreach (Windows.Data.Xml.Dom.IXmlNode ch1 in nlExtendedProperty)
                    {
                        node = ch1;
                        Windows.Data.Xml.Dom.IXmlNode exfield = node.SelectSingleNodeNS("t:ExtendedFieldURI", ns);
                        if (exfield != null)
                        {
                            Windows.Data.Xml.Dom.XmlAttribute attr = exfield.Attributes.GetNamedItem("PropertyTag") as Windows.Data.Xml.Dom.XmlAttribute;
                            if (attr != null)
                            {
                                string proptagstr = attr.Value;
                                if (proptagstr.Length > 2)
                                {
                                    proptagstr = proptagstr.Substring(2);
                                }

                                try
                                {
                                    int proptag = int.Parse(proptagstr, NumberStyles.HexNumber);
                                    if (proptag == 0xFFF)
                                    {
                                        Windows.Data.Xml.Dom.IXmlNode entryidnode = node.SelectSingleNodeNS("t:Value", ns);
                                        if (entryidnode != null)
                                        {
                                            header.PR_ENTRYID = Convert.FromBase64String(entryidnode.InnerText);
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

                this.attachments.Add(header);
            }

            // True means the server did not mark the last item as included and the page was not
            // empty.
            return hasMore;
        }
    }
}
