/*
 * Fetches one message for the mail client over WebDAV or Exchange Web Services and returns either
 * the full raw message or a header block as UTF-8 bytes. Both methods follow the same path: build
 * an XML request, send it with the server credentials, load the XML reply, and read properties
 * through namespace-qualified XPath lookups. When only headers are wanted, each method turns the
 * returned properties into a HeaderCollection and serializes it. Otherwise the WebDAV path
 * downloads the item with GET and the EWS path decodes its base64 MIME content. Both set the
 * shared isReconnecting field to headersOnly before sending and clear it once a reply arrives.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace IxneVexMail
{
    internal sealed partial class MailClient : MailClientBase
    {
        /// <summary>
        /// Returns the message identified by info.UIDL, which serves as the request target for both
        /// the GET and the PROPFIND. With headersOnly false the raw bytes come straight from
        /// DownloadAttachmentAsync. With true, a PROPFIND asks for a fixed property list and the
        /// reply is rebuilt into mail header lines.
        /// </summary>
        private async Task<byte[]> ReceiveWebDavAsync(bool headersOnly, MailInfo info)
        {
            // Stays true only while the header request runs and is cleared after the PROPFIND
            // reply arrives; the download branch leaves it false.
            isReconnecting = headersOnly;
            if (!headersOnly)
            {
                return await DownloadAttachmentAsync(info.UIDL, "GET", "", mailServer.User, mailServer.Password, null, null, info, null);
            }

            // Each prop element names one property. The reply is searched for these same names, so
            // a property dropped here is simply absent later and its header is skipped.
            string request = "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\" xmlns:h=\"urn:schemas:mailheader:\" xmlns:m=\"urn:schemas:httpmail:\" xmlns:p=\"http://schemas.microsoft.com/mapi/proptag/\"><a:prop><p:x007d001e/></a:prop><a:prop><p:x0040001e/></a:prop><a:prop><p:x1035001f/></a:prop><a:prop><m:from/></a:prop><a:prop><m:to/></a:prop><a:prop><m:cc/></a:prop><a:prop><m:subject/></a:prop><a:prop><m:priority/></a:prop><a:prop><m:importance/></a:prop><a:prop><m:content-media-type/></a:prop><a:prop><m:date/></a:prop><a:prop><m:hasattachment/></a:prop><a:prop><m:thread-topic/></a:prop></a:propfind>";
            // Receives the full request text before the PROPFIND itself is sent.
            await AuthenticateAsync(request);

            byte[] body = Encoding.UTF8.GetBytes(request);
            string response = await SendRequestAsync(info.UIDL, "PROPFIND", "text/xml", mailServer.User, mailServer.Password, body, null);
            isReconnecting = false;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            // These prefixes serve only the XPath queries below. They must map to the namespace
            // URIs the server uses in its reply, so d and e can differ from the prefixes used in
            // the request.
            PropertySet namespaces = new PropertySet();
            namespaces.Add("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
            namespaces.Add("e", "urn:schemas:httpmail:");
            namespaces.Add("d", "http://schemas.microsoft.com/mapi/proptag/");
            namespaces.Add("a", "DAV:");

            // Only the first a:response of the reply is read, and every later lookup is made on
            // it, so the code expects one to exist.
            IXmlNode responseNode = doc.DocumentElement.SelectSingleNodeNS("a:response", namespaces);
            // If the first requested property comes back with non-empty text, that text is
            // returned unchanged and none of the headers below are built.
            IXmlNode node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/d:x007d001e", namespaces);
            if (node != null)
            {
                string headerText = node.InnerText;
                if (headerText.Length > 0)
                {
                    return Encoding.UTF8.GetBytes(headerText);
                }
            }

            // From here on, each header is added only when its property exists and is still
            // non-empty after CR, LF, space and tab are trimmed.
            HeaderCollection headers = new HeaderCollection();
            headers.Add("MIME-Version", "1.0");

            node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/d:x1035001f", namespaces);
            if (node != null)
            {
                string messageId = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (messageId.Length > 0)
                {
                    headers.Add("Message-ID", messageId);
                }
            }

            node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/e:from", namespaces);
            if (node != null)
            {
                string from = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (from.Length > 0)
                {
                    // The From text is parsed into an address and written back through
                    // ToEncodedString with utf-8 and EncodingAuto rather than copied verbatim.
                    MailAddress address = new MailAddress(from);
                    headers.Add("From", address.ToEncodedString(EncodingOption.EncodingAuto, "utf-8"));
                }
            }

            node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/e:to", namespaces);
            if (node != null)
            {
                string to = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (to.Length > 0)
                {
                    AddressCollection addresses = new AddressCollection(to);
                    headers.Add("To", addresses.ToEncodedString(EncodingOption.EncodingAuto, "utf-8"));
                }
            }

            node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/e:cc", namespaces);
            if (node != null)
            {
                string cc = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (cc.Length > 0)
                {
                    AddressCollection addresses = new AddressCollection(cc);
                    headers.Add("Cc", addresses.ToEncodedString(EncodingOption.EncodingAuto, "utf-8"));
                }
            }

            node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/e:subject", namespaces);
            if (node != null)
            {
                string subject = node.InnerText.Trim("\r\n \t".ToCharArray());
                if (subject.Length > 0)
                {
                    headers.Add("Subject", IdGenerator.EncodeHeader(subject, "utf-8", EncodingOption.EncodingAuto));
                }
            }

            node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/e:date", namespaces);
            if (node != null)
            {
                // DateTime.Parse uses the current culture and throws on text it cannot read, so an
                // unparsable date aborts the whole call. Unlike the other properties, this one has
                // no empty-text guard.
                DateTime date = DateTime.Parse(node.InnerText);
                CultureInfo culture = new CultureInfo("en-US");
                string dateText = date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", culture);
                // The zzz specifier writes the offset with a colon. Removing the one character
                // three places from the end drops that colon, so 09:30:00 +02:00 becomes 09:30:00
                // +0200.
                dateText = dateText.Remove(dateText.Length - 3, 1);
                headers.Add("Date", dateText);
            }

            // This default content type changes only when hasattachment parses to a positive
            // integer.
            string contentType = "Multiple/Alternative";
            node = responseNode.SelectSingleNodeNS("a:propstat/a:prop/e:hasattachment", namespaces);
            if (node != null)
            {
                string hasAttachment = node.InnerText.Trim("\r\n \t".ToCharArray());
                int attachmentFlag = 0;
                // Non-numeric text such as true makes int.Parse throw. The exception is swallowed
                // and attachmentFlag stays 0, so the default is kept. Text 1 parses to 1 and
                // selects the mixed type.
                try
                {
                    attachmentFlag = int.Parse(hasAttachment);
                }
                catch (Exception)
                {
                }
                if (attachmentFlag > 0)
                {
                    contentType = "Multiple/Mixed";
                }
            }
            headers.Add("Content-Type", contentType);

            // The serialized header block is the whole result; no body is included.
            return Encoding.UTF8.GetBytes(headers.ToString());
        }

        /// <summary>
        /// Gets one item through an EWS GetItem SOAP call, with info.UIDL and info.ChangeKeyText
        /// filling the ItemId element. headersOnly chooses between an IdOnly shape with named extra
        /// properties and an IdOnly shape that includes the MIME content.
        /// </summary>
        private async Task<byte[]> FetchEwsItemAsync(bool headersOnly, MailInfo info)
        {
            isReconnecting = headersOnly;
            // The settings obtained here supply the service URL, the SOAP header, the credentials
            // and the auth type for this single request.
            ClientSettings settings = mailServer.Copy();
            string itemId = string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", info.UIDL, info.ChangeKeyText);
            string url = BuildServiceUrl(settings);
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string extraHeader = "";
            // BuildSoapHeader returns header XML for the envelope and can also set extraHeader
            // through ref. That value is then passed to SendCommandAsync along with the body.
            request += BuildSoapHeader(settings, ref extraHeader);
            request += "<s:Body><GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            if (headersOnly)
            {
                request += "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent><t:AdditionalProperties><t:FieldURI FieldURI=\"item:DateTimeCreated\" /><t:FieldURI FieldURI=\"item:InternetMessageHeaders\" /><t:FieldURI FieldURI=\"item:Subject\" /><t:FieldURI FieldURI=\"item:HasAttachments\" />";
                // Post items and messages ask for different address and identity fields. The
                // strings in both branches close AdditionalProperties and ItemShape, so an edit to
                // either one must keep the tags balanced.
                if (info.PostItem)
                {
                    request += "<t:FieldURI FieldURI=\"item:InternetMessageHeaders\" /><t:FieldURI FieldURI=\"item:DisplayCc\" /><t:FieldURI FieldURI=\"item:DisplayTo\" /><t:FieldURI FieldURI=\"message:From\" /></t:AdditionalProperties></ItemShape>";
                }
                else
                {
                    request += "<t:FieldURI FieldURI=\"message:InternetMessageId\" /><t:FieldURI FieldURI=\"message:From\" /><t:FieldURI FieldURI=\"message:ToRecipients\" /><t:FieldURI FieldURI=\"message:CcRecipients\" /></t:AdditionalProperties></ItemShape>";
                }
            }
            else
            {
                request += "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>true</t:IncludeMimeContent></ItemShape>";
            }
            // ItemIds is appended after ItemShape, and then GetItem, Body and Envelope are closed
            // in nesting order.
            request = string.Concat(request, "<ItemIds>", itemId, "</ItemIds></GetItem></s:Body></s:Envelope>");

            byte[] body = Encoding.UTF8.GetBytes(request);
            string response = await SendCommandAsync(url, settings.User, settings.Password, settings.AuthType, body, headersOnly, info, extraHeader);
            isReconnecting = false;

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            PropertySet namespaces = new PropertySet();
            namespaces.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            namespaces.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            namespaces.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            IXmlNode root = doc.DocumentElement;
            // The path is built by BuildXPath from the operation name and the wanted element. A
            // missing ResponseCode leaves the default NoError in place.
            IXmlNode itemNode = root.SelectSingleNodeNS(BuildXPath("GetItem", "m:ResponseCode"), namespaces);
            string responseCode = "NoError";
            if (itemNode != null)
            {
                responseCode = itemNode.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Only the first seven characters are compared, ignoring case, so noerror passes. Any
            // other code throws MailException carrying the code and the server's MessageText, or
            // Server Error when that text is missing.
            if (string.Compare(responseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                itemNode = root.SelectSingleNodeNS(BuildXPath("GetItem", "m:MessageText"), namespaces);
                string errorText = "Server Error";
                if (itemNode != null)
                {
                    errorText = itemNode.InnerText;
                }
                throw new MailException(responseCode, errorText);
            }

            // The item can come back as a Message or a PostItem. The code that follows expects one
            // of the two to be present.
            itemNode = root.SelectSingleNodeNS(BuildXPath("GetItem", "m:Items/t:Message"), namespaces);
            if (itemNode == null)
            {
                itemNode = root.SelectSingleNodeNS(BuildXPath("GetItem", "m:Items/t:PostItem"), namespaces);
            }

            if (!headersOnly)
            {
                // The full message arrives base64-encoded inside MimeContent and is decoded in one
                // step.
                byte[] content = Convert.FromBase64String(itemNode.SelectSingleNodeNS("t:MimeContent", namespaces).InnerText);
                int size = content.Length;
                // The whole body came in one reply, so progress is reported once with DataTransfer
                // equal to Total. The invocation list is null when no handler is registered, hence
                // the check before raising.
                EventHandler<TransferProgress> handler = EventRegistrationTokenTable<EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref receivingDataStreamTokens).InvocationList;
                TransferProgress progress = new TransferProgress();
                progress.DataTransfer = size;
                progress.Total = size;
                progress.Info = info;
                if (handler != null)
                {
                    handler(this, progress);
                }
                return content;
            }

            HeaderCollection headers = new HeaderCollection();
            // Every InternetMessageHeader element is copied in order as a name and value pair. An
            // empty list sets noHeaders, which later switches on the built fallback headers.
            IReadOnlyList<IXmlNode> headerNodes = itemNode.SelectNodesNS("t:InternetMessageHeaders/t:InternetMessageHeader", namespaces);
            int count = headerNodes.Count;
            bool noHeaders = headerNodes.Count == 0;
            for (int index = 0; index < count; index++)
            {
                IXmlNode headerNode = headerNodes[index];
                string headerName = (headerNode.Attributes.GetNamedItem("HeaderName") as XmlAttribute).Value;
                string headerValue = headerNode.InnerText;
                // Only Subject is re-encoded through IdGenerator.EncodeHeader with utf-8; other
                // values are kept as the server sent them.
                if (string.Compare(headerName, "Subject", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    headerValue = IdGenerator.EncodeHeader(headerValue, "utf-8", EncodingOption.EncodingAuto);
                }
                headers.Add(headerName, headerValue);
            }

            // From is added only when an email address is present. A missing name leaves it empty,
            // and the address is still built.
            IXmlNode node = itemNode.SelectSingleNodeNS("t:From", namespaces);
            if (node != null)
            {
                string name = "";
                string email = "";
                IXmlNode child = node.SelectSingleNodeNS("t:Mailbox/t:Name", namespaces);
                if (child != null)
                {
                    name = child.InnerText;
                }
                child = node.SelectSingleNodeNS("t:Mailbox/t:EmailAddress", namespaces);
                if (child != null)
                {
                    email = child.InnerText;
                }
                if (email.Length > 0)
                {
                    MailAddress address = new MailAddress(name, email);
                    headers.Add("From", address.ToEncodedString(EncodingOption.EncodingAuto, "utf-8"));
                }
            }

            // To and Cc are built the same way. Each Mailbox with a non-empty email becomes an
            // address, and the header is added only if at least one address was collected.
            node = itemNode.SelectSingleNodeNS("t:ToRecipients", namespaces);
            if (node != null)
            {
                string name = "";
                string email = "";
                IReadOnlyList<IXmlNode> mailboxes = node.SelectNodesNS("t:Mailbox", namespaces);
                count = mailboxes.Count;
                AddressCollection addresses = new AddressCollection();
                for (int index = 0; index < count; index++)
                {
                    node = mailboxes[index];
                    IXmlNode child = node.SelectSingleNodeNS("t:Name", namespaces);
                    if (child != null)
                    {
                        name = child.InnerText;
                    }
                    child = node.SelectSingleNodeNS("t:EmailAddress", namespaces);
                    if (child != null)
                    {
                        email = child.InnerText;
                    }
                    if (email.Length > 0)
                    {
                        MailAddress address = new MailAddress(name, email);
                        addresses.Add(address);
                    }
                }
                if (addresses.Count > 0)
                {
                    headers.Add("To", addresses.ToEncodedString(EncodingOption.EncodingAuto, "utf-8"));
                }
            }

            node = itemNode.SelectSingleNodeNS("t:CcRecipients", namespaces);
            if (node != null)
            {
                string name = "";
                string email = "";
                IReadOnlyList<IXmlNode> mailboxes = node.SelectNodesNS("t:Mailbox", namespaces);
                count = mailboxes.Count;
                AddressCollection addresses = new AddressCollection();
                for (int index = 0; index < count; index++)
                {
                    node = mailboxes[index];
                    IXmlNode child = node.SelectSingleNodeNS("t:Name", namespaces);
                    if (child != null)
                    {
                        name = child.InnerText;
                    }
                    child = node.SelectSingleNodeNS("t:EmailAddress", namespaces);
                    if (child != null)
                    {
                        email = child.InnerText;
                    }
                    if (email.Length > 0)
                    {
                        MailAddress address = new MailAddress(name, email);
                        addresses.Add(address);
                    }
                }
                if (addresses.Count > 0)
                {
                    headers.Add("Cc", addresses.ToEncodedString(EncodingOption.EncodingAuto, "utf-8"));
                }
            }

            // When the server returned no raw headers, a minimal set is built from the item's own
            // properties, each one only if its element exists.
            if (noHeaders)
            {
                headers.Add("MIME-Version", "1.0");

                node = itemNode.SelectSingleNodeNS("t:Subject", namespaces);
                if (node != null)
                {
                    string subject = node.InnerText;
                    subject = IdGenerator.EncodeHeader(subject, "utf-8", EncodingOption.EncodingAuto);
                    headers.Add("Subject", subject);
                }

                node = itemNode.SelectSingleNodeNS("t:InternetMessageId", namespaces);
                if (node != null)
                {
                    headers.Add("Message-ID", node.InnerText);
                }

                node = itemNode.SelectSingleNodeNS("t:HasAttachments", namespaces);
                if (node != null)
                {
                    // Any HasAttachments text other than false, compared without case, selects
                    // multipart/mixed. So true gives mixed and false gives alternative.
                    string contentType = node.InnerText;
                    if (string.Compare(contentType, "false", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        contentType = "multipart/alternative";
                    }
                    else
                    {
                        contentType = "multipart/mixed";
                    }
                    headers.Add("Content-Type", contentType);
                }

                node = itemNode.SelectSingleNodeNS("t:DateTimeCreated", namespaces);
                if (node != null)
                {
                    DateTime date = DateTime.Parse(node.InnerText);
                    CultureInfo culture = new CultureInfo("en-US");
                    string dateText = date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", culture);
                    // This is the same colon removal as in the WebDAV path, so an offset of +02:00
                    // becomes +0200.
                    dateText = dateText.Remove(dateText.Length - 3, 1);
                    headers.Add("Date", dateText);
                }
            }

            // In the header branch only the header block is returned, as UTF-8 bytes.
            return Encoding.UTF8.GetBytes(headers.ToString());
        }
    }
}
