/*
 * Fetches one stored message from the mail server over either WebDAV or EWS and returns it as
 * UTF-8 bytes, either the full MIME content or a header block only. Both methods set isSending to
 * headersOnly before contacting the server and reset it to false after a PROPFIND or GetItem
 * response arrives. In header mode the server's XML reply is read with namespace-bound XPath, and
 * header lines are built in a HeaderCollection2 with addresses and subjects encoded as UTF-8. When
 * the server gives no raw header text, headers such as MIME-Version, Content-Type and Date are
 * synthesized from the item's properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;

// UWP API
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;
using Windows.Storage.Streams;
using Windows.Networking.Sockets;
using Windows.Storage;
using Windows.Security.Cryptography.Certificates;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Returns the message identified by info.UIDL from the WebDAV store: a plain GET yields
        /// the full message bytes, while headersOnly issues a PROPFIND and either returns the
        /// server's raw header text or rebuilds a header block from individual properties.
        /// </summary>
        async Task<byte[]> FetchWebDavMailAsync(bool headersOnly, MailInfo info)
        {
            byte[] result = null;
            this.isSending = headersOnly;
            if (!headersOnly)
            {
                // Full download: the server's response bytes are returned unchanged, so no XML
                // parsing or header rebuilding happens on this path.
                result = await DownloadWebDavBytesAsync(info.UIDL, "GET", "", this.connectionSettings.User, this.connectionSettings.Password, null, null, info, null);
                return result;
            }

            // PROPFIND body listing every property the parsing below looks for; a property added
            // here is only used if a matching XPath lookup is added after the response is loaded.
            var request = "<?xml version=\"1.0\"?>" +
                "<a:propfind xmlns:a=\"DAV:\" xmlns:h=\"urn:schemas:mailheader:\" xmlns:m=\"urn:schemas:httpmail:\" xmlns:p=\"http://schemas.microsoft.com/mapi/proptag/\">" +
                "<a:prop><p:x007d001e/></a:prop>" +
                "<a:prop><p:x0040001e/></a:prop>" +
                "<a:prop><p:x1035001f/></a:prop>" +
                "<a:prop><m:from/></a:prop>" +
                "<a:prop><m:to/></a:prop>" +
                "<a:prop><m:cc/></a:prop>" +
                "<a:prop><m:subject/></a:prop>" +
                "<a:prop><m:priority/></a:prop>" +
                "<a:prop><m:importance/></a:prop>" +
                "<a:prop><m:content-media-type/></a:prop>" +
                "<a:prop><m:date/></a:prop>" +
                "<a:prop><m:hasattachment/></a:prop>" +
                "<a:prop><m:thread-topic/></a:prop>" +
                "</a:propfind>";

            // Awaited before the PROPFIND is sent and given the same request text, so it completes
            // first.
            await SetCurrentFolderAsync(request);
            byte[] requestData = Encoding.UTF8.GetBytes(request);
            string response = await SendWebDavRequestAsync(info.UIDL, "PROPFIND", "text/xml", this.connectionSettings.User, this.connectionSettings.Password, requestData, null);

            this.isSending = false;
            var document = new XmlDocument();
            document.LoadXml(response);
            // The prefixes bound here are only for the XPath queries below and need not match the
            // request's prefixes: the request writes httpmail as m and proptag as p, but here they
            // are e and d. XPath matches on the namespace URI, so the server's own prefixes do not
            // matter.
            var namespaces = new PropertySet();
            namespaces.Add("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            namespaces.Add("e", "urn:schemas:httpmail:");
            namespaces.Add("d", "http://schemas.microsoft.com/mapi/proptag/");
            namespaces.Add("a", "DAV:");
            // Only the first a:response element is read, since the PROPFIND targets a single item
            // URL.
            var responseNode = document.DocumentElement.SelectSingleNodeNS("a:response", namespaces);
            IXmlNode node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/d:x007d001e", namespaces);
            if (node != null)
            {
                var rawHeaders = node.InnerText;
                // If this property carries non-empty text it is taken as the complete header block
                // and returned at once; everything below runs only when it is absent or empty.
                if (rawHeaders.Length > 0)
                {
                    result = Encoding.UTF8.GetBytes(rawHeaders);
                    return result;
                }
            }

            // Fallback: a header block is assembled from separate properties, beginning with
            // MIME-Version so the result reads as a MIME header.
            var headers = new HeaderCollection2();
            headers.Add("MIME-Version", "1.0");
            node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/d:x1035001f", namespaces);
            if (node != null)
            {
                // Each text property is trimmed of CR, LF, space and tab, and a header is added
                // only if something remains, so whitespace-only values produce no header.
                var messageId = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (messageId.Length > 0)
                {
                    headers.Add("Message-ID", messageId);
                }
            }

            node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/e:from", namespaces);
            if (node != null)
            {
                var fromText = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (fromText.Length > 0)
                {
                    var fromAddress = new MailAddress2(fromText);
                    headers.Add("From", fromAddress.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }
            }

            node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/e:to", namespaces);
            if (node != null)
            {
                var toText = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (toText.Length > 0)
                {
                    // The to and cc values can hold several addresses, so they are parsed as an
                    // AddressCollection2 rather than a single MailAddress2 as From is.
                    var toAddresses = new AddressCollection2(toText);
                    headers.Add("To", toAddresses.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }
            }

            node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/e:cc", namespaces);
            if (node != null)
            {
                var ccText = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (ccText.Length > 0)
                {
                    var ccAddresses = new AddressCollection2(ccText);
                    headers.Add("Cc", ccAddresses.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }
            }

            node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/e:subject", namespaces);
            if (node != null)
            {
                var subject = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (subject.Length > 0)
                {
                    headers.Add("Subject", LicenseChecker.EncodeHeaderText(subject, "utf-8", TransferEncoding.EncodingAuto));
                }
            }

            node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/e:date", namespaces);
            if (node != null)
            {
                // DateTime.Parse throws if the server's date text cannot be parsed; no try/catch
                // surrounds it here.
                DateTime date = DateTime.Parse(node.InnerText);
                CultureInfo culture = new CultureInfo("en-US");
                string dateText = date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", culture);
                // The zzz specifier writes the offset with a colon, as in "+09:00"; removing the
                // character three places from the end drops that colon, giving "+0900", the form
                // used in mail Date headers.
                dateText = dateText.Remove(dateText.Length - 3, 1);
                headers.Add("Date", dateText);
            }

            // Default content type used when hasattachment is missing, is not an integer or is
            // zero.
            string contentType = "Multiple/Alternative";
            node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/e:hasattachment", namespaces);
            if (node != null)
            {
                var attachmentText = node.InnerText.Trim("\r\n \t".ToCharArray());
                int attachmentCount = 0;
                try
                {
                    // A failed parse is swallowed and leaves the count at 0; for example "1" gives
                    // Multiple/Mixed, while "true" or "" keeps the default.
                    attachmentCount = int.Parse(attachmentText);
                }
                catch (Exception)
                {
                }
                if (attachmentCount > 0)
                {
                    contentType = "Multiple/Mixed";
                }
            }
            headers.Add("Content-Type", contentType);
            result = Encoding.UTF8.GetBytes(headers.ToString());
            return result;
        }

        /// <summary>
        /// Fetches one item over EWS with a SOAP GetItem call keyed by info.UIDL and
        /// info.ChangeKey. Full mode asks for base64 MIME content and returns it decoded;
        /// headersOnly asks for selected properties and turns them into a header block.
        /// </summary>
        async Task<byte[]> FetchEwsMailAsync(bool headersOnly, MailInfo info)
        {
            this.isSending = headersOnly;
            // A copy of the connection settings supplies the URL, credentials, auth type and
            // impersonation header for this single request.
            var account = this.connectionSettings.Copy();
            string itemId = String.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", info.UIDL, info.ChangeKey);
            string url = MailClient2.BuildServerUrl(account);

            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string impersonation = "";
            // BuildImpersonationHeader returns SOAP header text to append to the envelope and also
            // fills impersonation through ref; that second value is passed separately to
            // SendEwsItemRequestAsync.
            request += this.BuildImpersonationHeader(account, ref impersonation);
            request += "<s:Body>" +
                    "<GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";

            if (headersOnly)
            {
                request += "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent>" +
                                "<t:AdditionalProperties><t:FieldURI FieldURI=\"item:DateTimeCreated\" /><t:FieldURI FieldURI=\"item:InternetMessageHeaders\" /><t:FieldURI FieldURI=\"item:Subject\" />" +
                               "<t:FieldURI FieldURI=\"item:HasAttachments\" />";

                // Post items and messages expose sender and recipients through different fields,
                // so the extra FieldURI list depends on info.PostItem.
                if (info.PostItem)
                {
                    request += "<t:FieldURI FieldURI=\"item:InternetMessageHeaders\" />" +
                           "<t:FieldURI FieldURI=\"item:DisplayCc\" />" +
                           "<t:FieldURI FieldURI=\"item:DisplayTo\" />" +
                           "<t:FieldURI FieldURI=\"message:From\" />" +
                           "</t:AdditionalProperties></ItemShape>";
                }
                else
                {
                    request += "<t:FieldURI FieldURI=\"message:InternetMessageId\" />" +
                           "<t:FieldURI FieldURI=\"message:From\" />" +
                           "<t:FieldURI FieldURI=\"message:ToRecipients\" />" +
                           "<t:FieldURI FieldURI=\"message:CcRecipients\" />" +
                           "</t:AdditionalProperties></ItemShape>";
                }
            }
            else
            {
                request += "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>true</t:IncludeMimeContent></ItemShape>";
            }
            request += string.Concat("<ItemIds>", itemId, "</ItemIds></GetItem></s:Body></s:Envelope>");
            var requestData = Encoding.UTF8.GetBytes(request);
            string response = await SendEwsItemRequestAsync(url, account.User, account.Password, account.AuthType, requestData, headersOnly, info, impersonation);

            this.isSending = false;
            var document = new XmlDocument();
            document.LoadXml(response);
            PropertySet namespaces = new PropertySet();
            namespaces.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            namespaces.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            namespaces.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            var root = document.DocumentElement;
            // A missing ResponseCode element counts as success.
            IXmlNode node = root.SelectSingleNodeNS(BuildResponsePath("GetItem", "m:ResponseCode"), namespaces);
            string responseCode = "NoError";
            if (node != null)
            {
                responseCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }
            // Only the first seven characters are compared, ignoring case: "NoError" passes, while
            // "ErrorItemNotFound" differs at the first character and leads to a MailException
            // carrying the server's MessageText, or "Server Error" if none is given.
            if (String.Compare(responseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                node = root.SelectSingleNodeNS(BuildResponsePath("GetItem", "m:MessageText"), namespaces);
                string errorMessage = "Server Error";
                if (node != null)
                {
                    errorMessage = node.InnerText;
                }
                throw new MailException(responseCode, errorMessage);
            }

            // Item may be Message or PostItem
            node = root.SelectSingleNodeNS(BuildResponsePath("GetItem", "m:Items/t:Message"), namespaces);
            if (node == null)
            {
                node = root.SelectSingleNodeNS(BuildResponsePath("GetItem", "m:Items/t:PostItem"), namespaces);
            }

            if (!headersOnly)
            {
                var mimeNode = node.SelectSingleNodeNS("t:MimeContent", namespaces);
                var mimeText = mimeNode.InnerText;
                // MimeContent arrives base64-encoded; the decoded bytes are the complete message.
                var mimeData = Convert.FromBase64String(mimeText);
                int length = mimeData.Length;
                // InvocationList is null when nothing has subscribed, which is why the event is
                // raised only after the null check.
                EventHandler<DataStreamEventArgs> handler = EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.receivingDataStreamTokens).InvocationList;
                if (handler != null)
                {
                    DataStreamEventArgs args = new DataStreamEventArgs();
                    // The whole item arrives in one response, so a single progress event reports
                    // DataTransfer equal to Total, that is, complete in one step.
                    args.DataTransfer = length;
                    args.Total = length;
                    args.Info = info;
                    handler(this, args);
                }
                return mimeData;
            }

            HeaderCollection2 headers = new HeaderCollection2();
            XmlNodeList headerNodes = node.SelectNodesNS("t:InternetMessageHeaders/t:InternetMessageHeader", namespaces);
            int count = headerNodes.Count;
            // Recorded before the loop; when the server returns no InternetMessageHeaders, a
            // minimal header set is synthesized further down.
            bool noHeaders = headerNodes.Count == 0;
            for (int i = 0; i < count; i++)
            {
                IXmlNode headerNode = headerNodes[i];
                // Each InternetMessageHeader holds its name in the HeaderName attribute and its
                // value as element text.
                string headerName = (headerNode.Attributes.GetNamedItem("HeaderName") as XmlAttribute).Value;
                string headerValue = headerNode.InnerText;
                // Only Subject is re-encoded, with a case-insensitive name match, because it is
                // the header copied here that may carry non-ASCII text; other values are added as
                // the server sent them.
                if (String.Compare(headerName, "Subject", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    headerValue = LicenseChecker.EncodeHeaderText(headerValue, "utf-8", TransferEncoding.EncodingAuto);
                }

                headers.Add(headerName, headerValue);
            }

            // From, To and Cc are built from the structured mailbox fields, so they appear in the
            // result in addition to any headers copied above.
            IXmlNode field = node.SelectSingleNodeNS("t:From", namespaces);
            if (field != null)
            {
                string fromHeader = "From";
                string name = "";
                string address = "";
                IXmlNode valueNode = field.SelectSingleNodeNS("t:Mailbox/t:Name", namespaces);
                if (valueNode != null)
                {
                    name = valueNode.InnerText;
                }

                valueNode = field.SelectSingleNodeNS("t:Mailbox/t:EmailAddress", namespaces);
                if (valueNode != null)
                {
                    address = valueNode.InnerText;
                }

                // A sender without an email address is skipped, even if a display name is present.
                if (address.Length > 0)
                {
                    MailAddress2 fromAddress = new MailAddress2(name, address);
                    headers.Add(fromHeader, fromAddress.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }
            }

            field = node.SelectSingleNodeNS("t:ToRecipients", namespaces);
            if (field != null)
            {
                string toHeader = "To";
                string name = "";
                string address = "";
                // Every t:Mailbox under ToRecipients is read; entries whose address is empty are
                // left out, and the To header is added only if at least one address remains.
                XmlNodeList mailboxes = field.SelectNodesNS("t:Mailbox", namespaces);
                count = mailboxes.Count;
                var addresses = new AddressCollection2();
                for (int i = 0; i < count; i++)
                {
                    IXmlNode mailbox = mailboxes[i];
                    IXmlNode valueNode = mailbox.SelectSingleNodeNS("t:Name", namespaces);
                    if (valueNode != null)
                    {
                        name = valueNode.InnerText;
                    }

                    valueNode = mailbox.SelectSingleNodeNS("t:EmailAddress", namespaces);
                    if (valueNode != null)
                    {
                        address = valueNode.InnerText;
                    }

                    if (address.Length > 0)
                    {
                        MailAddress2 mailAddress = new MailAddress2(name, address);
                        addresses.Add(mailAddress);
                    }
                }

                if (addresses.Count > 0)
                {
                    headers.Add(toHeader, addresses.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }
            }

            field = node.SelectSingleNodeNS("t:CcRecipients", namespaces);
            if (field != null)
            {
                string ccHeader = "Cc";
                string name = "";
                string address = "";
                // Same handling as To: each mailbox with a non-empty address joins the collection,
                // and Cc is written only when the collection is not empty.
                XmlNodeList mailboxes = field.SelectNodesNS("t:Mailbox", namespaces);
                count = mailboxes.Count;
                var addresses = new AddressCollection2();
                for (int i = 0; i < count; i++)
                {
                    IXmlNode mailbox = mailboxes[i];
                    IXmlNode valueNode = mailbox.SelectSingleNodeNS("t:Name", namespaces);
                    if (valueNode != null)
                    {
                        name = valueNode.InnerText;
                    }

                    valueNode = mailbox.SelectSingleNodeNS("t:EmailAddress", namespaces);
                    if (valueNode != null)
                    {
                        address = valueNode.InnerText;
                    }

                    if (address.Length > 0)
                    {
                        MailAddress2 mailAddress = new MailAddress2(name, address);
                        addresses.Add(mailAddress);
                    }
                }

                if (addresses.Count > 0)
                {
                    headers.Add(ccHeader, addresses.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }
            }

            // Without server-supplied headers, MIME-Version, Subject, Message-ID, Content-Type and
            // Date are rebuilt from the item's own properties.
            if (noHeaders)
            {
                headers.Add("MIME-Version", "1.0");
                field = node.SelectSingleNodeNS("t:Subject", namespaces);
                if (field != null)
                {
                    string subjectHeader = "Subject";
                    string subject = field.InnerText;
                    subject = LicenseChecker.EncodeHeaderText(subject, "utf-8", TransferEncoding.EncodingAuto);
                    headers.Add(subjectHeader, subject);
                }

                // InternetMessageId is requested only when the item is not a post item, so for
                // post items this lookup finds nothing and no Message-ID is added.
                field = node.SelectSingleNodeNS("t:InternetMessageId", namespaces);
                if (field != null)
                {
                    string messageIdHeader = "Message-ID";
                    string messageId = field.InnerText;
                    headers.Add(messageIdHeader, messageId);
                }

                field = node.SelectSingleNodeNS("t:HasAttachments", namespaces);
                if (field != null)
                {
                    string contentTypeHeader = "Content-Type";
                    string contentType = field.InnerText;
                    // Only the text "false", in any case, gives multipart/alternative; "true" or
                    // any other value gives multipart/mixed.
                    if (String.Compare(contentType, "false", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        contentType = "multipart/alternative";
                    }
                    else
                    {
                        contentType = "multipart/mixed";
                    }

                    headers.Add(contentTypeHeader, contentType);
                }

                field = node.SelectSingleNodeNS("t:DateTimeCreated", namespaces);
                if (field != null)
                {
                    string dateHeader = "Date";
                    // As in the WebDAV path, the offset colon is removed after formatting, so
                    // "-05:00" becomes "-0500".
                    DateTime date = DateTime.Parse(field.InnerText);
                    CultureInfo culture = new CultureInfo("en-US");

                    string dateText = date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", culture);
                    dateText = dateText.Remove(dateText.Length - 3, 1);
                    headers.Add(dateHeader, dateText);
                }
            }

            // The assembled headers are serialized with HeaderCollection2.ToString and returned as
            // UTF-8 bytes, the same output form as the WebDAV header path.
            return Encoding.UTF8.GetBytes(headers.ToString());
        }
    }
}
