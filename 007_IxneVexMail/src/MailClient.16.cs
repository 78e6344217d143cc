/*
 * Fetches one message from the server, either as raw bytes or as a block of RFC 822 style headers
 * built from server properties, through two paths: a WebDAV GET or PROPFIND in FetchMailBodyAsync
 * and a SOAP GetItem request in FetchMailDataAsync. Both methods set the shared isUpdating flag
 * before the network call and clear it once the reply has been read, and both take credentials
 * from currentServer. In header mode they parse the XML reply with namespace-prefixed XPath
 * lookups, add each found property to a HeaderCollection and return its text as UTF-8 bytes. The
 * full-content SOAP path base64-decodes the returned MIME content and reports its size once
 * through the receiving data stream event.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace IxneVexMail
{
    internal sealed partial class MailClient : ClientBase
    {
        /// <summary>
        /// With keepOnServer false the message is downloaded whole by a GET on its UIDL; otherwise
        /// a PROPFIND fetches selected properties and either returns one property's text directly
        /// or builds a header block from the rest.
        /// </summary>
        private async Task<byte[]> FetchMailBodyAsync(bool keepOnServer, MailInfo item)
        {
            // isUpdating mirrors keepOnServer, so it is only raised on the PROPFIND path and is
            // cleared after the PROPFIND reply arrives.
            isUpdating = keepOnServer;
            if (!keepOnServer)
            {
                return await DownloadAttachmentAsync(item.UIDL, "GET", "", currentServer.User, currentServer.Password, null, null, item, null);
            }

            // Each property sits in its own a:prop element; the prefixes declared here must match
            // the namespace URIs registered in the PropertySet below, though the prefix letters
            // differ.
            string strPropfind = "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\" xmlns:h=\"urn:schemas:mailheader:\" xmlns:m=\"urn:schemas:httpmail:\" xmlns:p=\"http://schemas.microsoft.com/mapi/proptag/\"><a:prop><p:x007d001e/></a:prop><a:prop><p:x0040001e/></a:prop><a:prop><p:x1035001f/></a:prop><a:prop><m:from/></a:prop><a:prop><m:to/></a:prop><a:prop><m:cc/></a:prop><a:prop><m:subject/></a:prop><a:prop><m:priority/></a:prop><a:prop><m:importance/></a:prop><a:prop><m:content-media-type/></a:prop><a:prop><m:date/></a:prop><a:prop><m:hasattachment/></a:prop><a:prop><m:thread-topic/></a:prop></a:propfind>";

            await SendLineAsync(strPropfind);
            byte[] byData = System.Text.Encoding.UTF8.GetBytes(strPropfind);
            // The item's UIDL serves as the request target, and the XML body is sent as UTF-8
            // bytes with a text/xml content type.
            string s = await SendSoapAsync(item.UIDL, "PROPFIND", "text/xml", currentServer.User, currentServer.Password, byData, null);
            isUpdating = false;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(s);

            // XPath prefixes are resolved through this set, so "e" and "d" here stand for the URIs
            // bound to "m" and "p" in the request body.
            PropertySet ns = new PropertySet();
            ns.Add("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            ns.Add("e", "urn:schemas:httpmail:");
            ns.Add("d", "http://schemas.microsoft.com/mapi/proptag/");
            ns.Add("a", "DAV:");

            // Only the first response element is read, and every later lookup is relative to it.
            IXmlNode node = doc.DocumentElement.SelectSingleNodeNS("a:response", ns);

            IXmlNode nodeTR = node.SelectSingleNodeNS("a:propstat/a:prop/d:x007d001e", ns);

            // When this property is present and non-empty its text is returned unchanged as the
            // whole result, and none of the headers below are built.
            if (nodeTR != null)
            {
                string transportHeaders = nodeTR.InnerText;
                if (transportHeaders.Length > 0)
                {
                    return System.Text.Encoding.UTF8.GetBytes(transportHeaders);
                }
            }

            // From here the headers are added in a fixed order: MIME-Version, Message-ID, From,
            // To, Cc, Subject, Date and Content-Type; each property that is missing or blank after
            // trimming is skipped.
            HeaderCollection headers = new HeaderCollection();
            headers.Add("MIME-Version", "1.0");

            nodeTR = node.SelectSingleNodeNS("a:propstat/a:prop/d:x1035001f", ns);
            if (nodeTR != null)
            {
                string msgid = nodeTR.InnerText.Trim("\r\n \t".ToCharArray());
                if (msgid.Length > 0)
                {
                    headers.Add("Message-ID", msgid);
                }
            }

            nodeTR = node.SelectSingleNodeNS("a:propstat/a:prop/e:from", ns);

            if (nodeTR != null)
            {
                string address = nodeTR.InnerText.Trim("\r\n \t".ToCharArray());
                if (address.Length > 0)
                {
                    // The single sender string is parsed into a recipient and written back out
                    // with RFC 2047 encoding in UTF-8 where needed.
                    MailRecipient mk = new MailRecipient(address);
                    headers.Add("From", mk.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }
            }

            nodeTR = node.SelectSingleNodeNS("a:propstat/a:prop/e:to", ns);
            if (nodeTR != null)
            {
                string to = nodeTR.InnerText.Trim("\r\n \t".ToCharArray());
                if (to.Length > 0)
                {
                    // The To text may hold several addresses, so it is parsed as a list and
                    // re-encoded as one header value.
                    MailAddressList tolist = new MailAddressList(to);
                    headers.Add("To", tolist.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }
            }

            nodeTR = node.SelectSingleNodeNS("a:propstat/a:prop/e:cc", ns);
            if (nodeTR != null)
            {
                string cc = nodeTR.InnerText.Trim("\r\n \t".ToCharArray());
                if (cc.Length > 0)
                {
                    MailAddressList cclist = new MailAddressList(cc);
                    headers.Add("Cc", cclist.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }
            }

            nodeTR = node.SelectSingleNodeNS("a:propstat/a:prop/e:subject", ns);
            if (nodeTR != null)
            {
                string subject = nodeTR.InnerText.Trim("\r\n \t".ToCharArray());
                if (subject.Length > 0)
                {
                    // The subject is RFC 2047 encoded in UTF-8, so non-ASCII text stays valid in a
                    // header line.
                    headers.Add("Subject", ClientNative.EncodeRfc2047(subject, "utf-8", TransferEncoding.EncodingAuto));
                }
            }

            nodeTR = node.SelectSingleNodeNS("a:propstat/a:prop/e:date", ns);
            if (nodeTR != null)
            {
                // The date text is parsed without a fixed format, using the current culture's
                // parsing rules.
                DateTime date = DateTime.Parse(nodeTR.InnerText);

                CultureInfo culture = new CultureInfo("en-US");
                // The "zzz" specifier writes the offset with a colon, such as "+01:00"; removing
                // the character three from the end drops that colon, giving the RFC 822 form
                // "+0100".
                string strdate = date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", culture);
                strdate = strdate.Remove(strdate.Length - 3, 1);
                headers.Add("Date", strdate);
            }

            // Without a usable hasattachment value the content type stays at this default.
            string content_type = "Multiple/Alternative";
            nodeTR = node.SelectSingleNodeNS("a:propstat/a:prop/e:hasattachment", ns);
            if (nodeTR != null)
            {
                string str = nodeTR.InnerText.Trim("\r\n \t".ToCharArray());
                int iTemp = 0;
                // A value that is not an integer, such as "true", makes int.Parse throw; the
                // exception is swallowed and iTemp stays 0, keeping the default type.
                try
                {
                    iTemp = int.Parse(str);
                }
                catch (Exception)
                {
                }

                // Any positive count, for example "1", switches the content type to the mixed
                // variant.
                if (iTemp > 0)
                {
                    content_type = "Multiple/Mixed";
                }
            }

            headers.Add("Content-Type", content_type);

            // The result is the header block only; no message body is included.
            return System.Text.Encoding.UTF8.GetBytes(headers.ToString());
        }

        /// <summary>
        /// With quickHasHeader true the GetItem request asks for selected properties and builds a
        /// header block from them; with it false the request asks for the MIME content and returns
        /// the decoded bytes.
        /// </summary>
        private async Task<byte[]> FetchMailDataAsync(bool quickHasHeader, MailInfo info)
        {
            isUpdating = quickHasHeader;
            // The item is addressed by its UIDL and change key together, both taken from the
            // MailInfo passed in.
            string strValue = string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", info.UIDL, info.changeKeyValue);

            // The request URL and the credentials both come from this copy of currentServer.
            MailServer providerConfig = currentServer.Copy();
            string strRequestUrl = BuildServiceUrl(providerConfig);
            string strSoap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            // The header element names the requested server version for the SOAP call.
            strSoap += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            strSoap += "<s:Body><GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            if (quickHasHeader)
            {
                // IdOnly with extra field URIs limits the reply to the listed properties, and MIME
                // content is switched off.
                strSoap += "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent><t:AdditionalProperties><t:FieldURI FieldURI=\"item:DateTimeCreated\" /><t:FieldURI FieldURI=\"item:InternetMessageHeaders\" /><t:FieldURI FieldURI=\"item:Subject\" /><t:FieldURI FieldURI=\"item:HasAttachments\" />";
                // Post items request display strings for To and Cc instead of the recipient lists
                // and message ID asked for with ordinary messages; both branches close the
                // AdditionalProperties and ItemShape elements.
                if (info.PostItem)
                {
                    strSoap += "<t:FieldURI FieldURI=\"item:InternetMessageHeaders\" /><t:FieldURI FieldURI=\"item:DisplayCc\" /><t:FieldURI FieldURI=\"item:DisplayTo\" /><t:FieldURI FieldURI=\"message:From\" /></t:AdditionalProperties></ItemShape>";
                }
                else
                {
                    strSoap += "<t:FieldURI FieldURI=\"message:InternetMessageId\" /><t:FieldURI FieldURI=\"message:From\" /><t:FieldURI FieldURI=\"message:ToRecipients\" /><t:FieldURI FieldURI=\"message:CcRecipients\" /></t:AdditionalProperties></ItemShape>";
                }
            }
            else
            {
                // In full mode only the item id and its MIME content are requested.
                strSoap += "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>true</t:IncludeMimeContent></ItemShape>";
            }
            strSoap += "<ItemIds>" + strValue + "</ItemIds></GetItem></s:Body></s:Envelope>";

            byte[] byData = System.Text.Encoding.UTF8.GetBytes(strSoap);

            // quickHasHeader and info are passed through to ReadResponseAsync together with the
            // UTF-8 request body.
            string xml = await ReadResponseAsync(strRequestUrl, providerConfig.User, providerConfig.Password, byData, quickHasHeader, info);
            isUpdating = false;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            PropertySet ns = new PropertySet();
            ns.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ns.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            IXmlNode node = doc.DocumentElement;
            IXmlNode nodeResponseCode = node.SelectSingleNodeNS(BuildSoapResponsePath("GetItem", "m:ResponseCode"), ns);
            // A reply without a ResponseCode element is treated as success.
            string code = "NoError";
            if (nodeResponseCode != null)
            {
                code = nodeResponseCode.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Only the first seven characters are compared, without regard to case; a code such as
            // "ErrorItemNotFound" fails the check and leads to a ServerException.
            if (string.Compare(code, 0, "NoError", 0, "NoError".Length, System.StringComparison.OrdinalIgnoreCase) != 0)
            {
                // The server's MessageText, when present, becomes the exception message; otherwise
                // the generic "Server Error" text is used.
                nodeResponseCode = node.SelectSingleNodeNS(BuildSoapResponsePath("GetItem", "m:MessageText"), ns);
                string message = "Server Error";
                if (nodeResponseCode != null)
                {
                    message = nodeResponseCode.InnerText;
                }

                throw new ServerException(code, message);
            }

            // The item is looked up as a Message first and as a PostItem when no Message is found.
            IXmlNode mn = node.SelectSingleNodeNS(BuildSoapResponsePath("GetItem", "m:Items/t:Message"), ns);
            if (mn == null)
            {
                mn = node.SelectSingleNodeNS(BuildSoapResponsePath("GetItem", "m:Items/t:PostItem"), ns);
            }

            if (!quickHasHeader)
            {
                // The MIME content arrives base64 encoded, so decoding it yields the raw message
                // bytes that are returned.
                byte[] ms = System.Convert.FromBase64String(mn.SelectSingleNodeNS("t:MimeContent", ns).InnerText);

                int nTotal = ms.Length;
                // The invocation list comes from the WinRT event token table and is null when no
                // handler is registered.
                EventHandler<DataStreamEventArgs> temp = EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref receivingDataStreamTokens).InvocationList;
                DataStreamEventArgs eventargs = new DataStreamEventArgs();
                // The whole message arrives in one reply, so the transferred count and the total
                // are the same and the event fires once.
                eventargs.DataTransfer = nTotal;
                eventargs.Total = nTotal;
                eventargs.Info = info;
                if (temp != null)
                    temp(this, eventargs);
                return ms;
            }
            else
            {
                HeaderCollection headers = new HeaderCollection();

                // Each InternetMessageHeader element carries its name in the HeaderName attribute
                // and its value as inner text.
                XmlNodeList lst = mn.SelectNodesNS("t:InternetMessageHeaders/t:InternetMessageHeader", ns);
                int nCount = (int)lst.Count;
                // Despite its name, this flag is true whenever any message header came back, and
                // it decides below whether the fallback headers are built.
                bool hasMIMEVerHeader = lst.Count == 0 ? false : true;
                for (int i = 0; i < nCount; i++)
                {
                    IXmlNode item = lst[i];
                    string key = (item.Attributes.GetNamedItem("HeaderName") as XmlAttribute).Value;
                    string value = item.InnerText;

                    // The subject is matched without regard to case and re-encoded with RFC 2047;
                    // every other header value is kept as received.
                    if (string.Compare(key, "Subject", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        value = ClientNative.EncodeRfc2047(value, "utf-8", TransferEncoding.EncodingAuto);
                    }

                    headers.Add(key, value);
                }

                // Sender, To and Cc headers built from mailbox elements are added after the copied
                // message headers.
                IXmlNode from = mn.SelectSingleNodeNS("t:From", ns);
                if (from != null)
                {
                    string s = "From";
                    string name = "";
                    string email = "";

                    IXmlNode n = from.SelectSingleNodeNS("t:Mailbox/t:Name", ns);
                    if (n != null)
                        name = n.InnerText;

                    n = from.SelectSingleNodeNS("t:Mailbox/t:EmailAddress", ns);
                    if (n != null)
                        email = n.InnerText;

                    // A mailbox without an email address adds no recipient, even if it has a name.
                    if (email.Length > 0)
                    {
                        MailRecipient mk = new MailRecipient(name, email);
                        headers.Add(s, mk.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                    }
                }

                from = mn.SelectSingleNodeNS("t:ToRecipients", ns);
                if (from != null)
                {
                    string s = "To";
                    string name = "";
                    string email = "";

                    // Each Mailbox child of ToRecipients is read, and those with an email address
                    // are collected into one list.
                    XmlNodeList list = from.SelectNodesNS("t:Mailbox", ns);
                    nCount = (int)list.Count;
                    MailAddressList mc = new MailAddressList();
                    for (int i = 0; i < nCount; i++)
                    {
                        from = list[i];

                        IXmlNode n = from.SelectSingleNodeNS("t:Name", ns);
                        if (n != null)
                            name = n.InnerText;

                        n = from.SelectSingleNodeNS("t:EmailAddress", ns);
                        if (n != null)
                            email = n.InnerText;

                        if (email.Length > 0)
                        {
                            MailRecipient mk = new MailRecipient(name, email);
                            mc.Add(mk);
                        }
                    }

                    // An empty list adds no To header.
                    if (mc.Count > 0)
                        headers.Add(s, mc.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }

                // Cc recipients go through the same steps as To recipients.
                from = mn.SelectSingleNodeNS("t:CcRecipients", ns);
                if (from != null)
                {
                    string s = "Cc";
                    string name = "";
                    string email = "";

                    XmlNodeList list = from.SelectNodesNS("t:Mailbox", ns);
                    nCount = (int)list.Count;
                    MailAddressList mc = new MailAddressList();
                    for (int i = 0; i < nCount; i++)
                    {
                        from = list[i];

                        IXmlNode n = from.SelectSingleNodeNS("t:Name", ns);
                        if (n != null)
                            name = n.InnerText;

                        n = from.SelectSingleNodeNS("t:EmailAddress", ns);
                        if (n != null)
                            email = n.InnerText;

                        if (email.Length > 0)
                        {
                            MailRecipient mk = new MailRecipient(name, email);
                            mc.Add(mk);
                        }
                    }

                    if (mc.Count > 0)
                        headers.Add(s, mc.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }

                // MIME-Version is only added when the server returned no message headers at all.
                if (!hasMIMEVerHeader)
                {
                    headers.Add("MIME-Version", "1.0");
                }

                // When no message headers came back, Subject, Message-ID, Content-Type and Date
                // are built from the item's own properties.
                if (!hasMIMEVerHeader)
                {
                    from = mn.SelectSingleNodeNS("t:Subject", ns);
                    if (from != null)
                    {
                        string s = "Subject";
                        string val = from.InnerText;
                        val = ClientNative.EncodeRfc2047(val, "utf-8", TransferEncoding.EncodingAuto);
                        headers.Add(s, val);
                    }

                    from = mn.SelectSingleNodeNS("t:InternetMessageId", ns);
                    if (from != null)
                    {
                        string s = "Message-ID";
                        string val = from.InnerText;

                        headers.Add(s, val);
                    }

                    from = mn.SelectSingleNodeNS("t:HasAttachments", ns);
                    if (from != null)
                    {
                        string s = "Content-Type";
                        string val = from.InnerText;
                        // The HasAttachments text "false" in any letter case maps to the
                        // alternative type; any other value maps to the mixed type.
                        if (string.Compare(val, "false", System.StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            val = "multipart/alternative";
                        }
                        else
                        {
                            val = "multipart/mixed";
                        }
                        headers.Add(s, val);
                    }

                    from = mn.SelectSingleNodeNS("t:DateTimeCreated", ns);
                    if (from != null)
                    {
                        string s = "Date";
                        // As in FetchMailBodyAsync, the offset colon is removed, so "+01:00"
                        // becomes "+0100".
                        DateTime date = DateTime.Parse(from.InnerText);
                        CultureInfo culture = new CultureInfo("en-US");
                        string strdate = date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", culture);
                        strdate = strdate.Remove(strdate.Length - 3, 1);
                        headers.Add(s, strdate);
                    }
                }

                // Only the assembled headers are returned, encoded as UTF-8.
                return System.Text.Encoding.UTF8.GetBytes(headers.ToString());
            }
        }
    }
}
