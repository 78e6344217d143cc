/*
 * Sends a POP3 or IMAP4 NOOP and checks the reply, loads a message from raw fetched bytes, and
 * runs the copy, move, create and delete item operations as SOAP requests against the Exchange web
 * service namespaces. Each SOAP method follows the same path: take the server settings from
 * Copy(), build the envelope, fill the header through BuildSoapHeader, post it with
 * PostRequestAsync, then read the ResponseCode from the reply and throw MailException unless it
 * starts with NoError. The MailInfo.Deleted flag ties the methods together: MoveItemAsync and
 * DeleteItemAsync set it after success, and DeleteItemAsync returns early when it is already set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace IxneVexMail
{
    internal sealed partial class MailClient : MailClientBase
    {
        /// <summary>
        /// Does nothing for a protocol other than POP3 or IMAP4; a failed reply raises
        /// MailException with code "0" and the server's reply value.
        /// </summary>
        async Task SendNoopAsync()
        {
            if (this.mailServer.Protocol == Protocol.Pop3)
            {
                // previousCommand must be set before ConnectAsync3, which receives the same text,
                // so the stored command always matches the one sent.
                this.previousCommand = String.Format("NOOP\r\n");
                await this.ConnectAsync3(this.previousCommand);
                // POP3 replies carry no tag, so an empty tag is passed to SendCommandAsync.
                CommandResponse response = await this.SendCommandAsync("");

                // A POP3 reply whose name starts with '+' (as in "+OK") is success and needs no
                // further work; anything else is treated as an error.
                if (response.Name[0] == '+')
                {
                }
                else
                {
                    throw new MailException("0", response.Value);
                }
            }
            else if (this.mailServer.Protocol == Protocol.Imap4) // for imap4
            {
                // IMAP commands need a unique tag so the matching tagged reply can be found; a
                // counter value of 7 formats as "A0007".
                string tag = String.Format("A{0}", this.NextCommandTag().ToString("d4"));
                this.previousCommand = String.Format("{0} NOOP\r\n", tag);
                await this.ConnectAsync3(this.previousCommand);
                CommandResponse imapResponse = await this.SendCommandAsync(tag);

                // Only the first two characters of the reply name are compared, ignoring case, so
                // "ok" or "OK" counts as success.
                if (String.Compare(imapResponse.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    throw new MailException("0", imapResponse.Value);
            }
        }

        /// <summary>
        /// Loads the fetched bytes into a new MailMessage for this host; true is passed to
        /// GetRawMailCoreAsync in place of the default.
        /// </summary>
        async Task<MailMessage> GetMailHeaderCoreAsync(MailInfo info)
        {
            MailMessage message = new MailMessage(this.hostName);
            byte[] data = await this.GetRawMailCoreAsync(info, true);
            // The size is taken from the bytes actually fetched only when the server has not
            // reported a size earlier for this item.
            if (info.Size <= 0)
                info.Size = data.Length;
            message.Load(data);

            return message;
        }

        async Task CopyItemAsync(MailInfo info, MailFolder folder)
        {
            // The same settings object supplies the service URL, the SOAP header and the
            // credentials, so all parts of one request use consistent values.
            ClientSettings settings = this.mailServer.Copy();
            string itemId = String.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);
            string folderId = String.Format("<t:FolderId Id=\"{0}\"/>", folder.kz);
            string url = MailClient.BuildServiceUrl(settings);
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string header = "";
            // BuildSoapHeader fills header by reference, and that string is later passed to
            // PostRequestAsync, so this call must come before the post.
            request += this.BuildSoapHeader(settings, ref header);
            request += String.Concat("<s:Body><CopyItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ToFolderId>", folderId, "</ToFolderId><ItemIds>", itemId, "</ItemIds></CopyItem></s:Body></s:Envelope>");
            byte[] requestData = Encoding.UTF8.GetBytes(request);
            string responseText = await this.PostRequestAsync(url, settings.User, settings.Password, settings.AuthType, requestData, header);

            XmlDocument document = new XmlDocument();
            document.LoadXml(responseText);
            // The prefixes registered here must match those used in the XPath from BuildXPath, or
            // SelectSingleNodeNS finds nothing.
            PropertySet namespaces = new PropertySet();
            ((IDictionary<string, object>)namespaces).Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ((IDictionary<string, object>)namespaces).Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ((IDictionary<string, object>)namespaces).Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            IXmlNode root = document.DocumentElement;
            IXmlNode node = root.SelectSingleNodeNS(MailClient.BuildXPath("CopyItem", "m:ResponseCode"), namespaces);
            // A reply with no ResponseCode element is treated as success, because code keeps its
            // default of "NoError".
            string code = "NoError";

            if (node != null)
                code = node.InnerText.Trim("\r\n \t".ToCharArray());

            // Only the first seven characters are compared, ignoring case; any other code, for
            // example "ErrorItemNotFound", fails and is thrown with the server's message text.
            if (String.Compare(code, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                node = root.SelectSingleNodeNS(MailClient.BuildXPath("CopyItem", "m:MessageText"), namespaces);
                // Used as the message only when the reply carries no MessageText element.
                string errorText = "Server Error";
                if (node != null)
                    errorText = node.InnerText;

                throw new MailException(code, errorText);
            }
        }

        /// <summary>
        /// Same request and reply handling as CopyItemAsync, but marks the item deleted afterwards
        /// because it no longer sits in its source folder.
        /// </summary>
        async Task MoveItemAsync(MailInfo info, MailFolder folder)
        {
            ClientSettings settings = this.mailServer.Copy();
            string itemId = String.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);
            string folderId = String.Format("<t:FolderId Id=\"{0}\"/>", folder.kz);

            string url = MailClient.BuildServiceUrl(settings);
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string header = "";

            request += this.BuildSoapHeader(settings, ref header);
            // The item is named by info.UIDL and the target folder by folder.kz, both placed
            // directly into the Id attributes.
            request += String.Concat("<s:Body><MoveItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ToFolderId>", folderId, "</ToFolderId><ItemIds>", itemId, "</ItemIds></MoveItem></s:Body></s:Envelope>");
            byte[] requestData = Encoding.UTF8.GetBytes(request);
            string responseText = await this.PostRequestAsync(url, settings.User, settings.Password, settings.AuthType, requestData, header);
            XmlDocument document = new XmlDocument();
            document.LoadXml(responseText);

            PropertySet namespaces = new PropertySet();
            ((IDictionary<string, object>)namespaces).Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ((IDictionary<string, object>)namespaces).Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ((IDictionary<string, object>)namespaces).Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            IXmlNode root = document.DocumentElement;
            IXmlNode node = root.SelectSingleNodeNS(MailClient.BuildXPath("MoveItem", "m:ResponseCode"), namespaces);
            string code = "NoError";

            if (node != null)
                code = node.InnerText.Trim("\r\n \t".ToCharArray());

            if (String.Compare(code, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                node = root.SelectSingleNodeNS(MailClient.BuildXPath("MoveItem", "m:MessageText"), namespaces);
                string errorText = "Server Error";
                if (node != null)
                    errorText = node.InnerText;

                throw new MailException(code, errorText);
            }

            // Set only after a successful reply; a later DeleteItemAsync on this same info then
            // returns without sending a request.
            info.Deleted = true;
        }

        /// <summary>
        /// Stores raw MIME bytes as a new item in the given folder; nothing is returned, and
        /// failure surfaces only as MailException.
        /// </summary>
        async Task CreateItemAsync(MailFolder folder, byte[] mimeData)
        {
            ClientSettings settings = this.mailServer.Copy();
            string folderId = String.Format("<t:FolderId Id=\"{0}\"/>", folder.kz);

            string url = MailClient.BuildServiceUrl(settings);
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string header = "";

            request += this.BuildSoapHeader(settings, ref header);
            // MessageDisposition "SaveOnly" asks the server to save the message in
            // SavedItemFolderId rather than send it.
            request = String.Concat(request, "<s:Body><CreateItem MessageDisposition=\"SaveOnly\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" ><SavedItemFolderId>", folderId, "</SavedItemFolderId><Items><t:Message><t:MimeContent CharacterSet=\"utf-8\" >");

            // The MIME bytes are base64-encoded so any binary content can sit inside the XML text
            // of MimeContent.
            request += Convert.ToBase64String(mimeData);

            request += "</t:MimeContent></t:Message></Items></CreateItem></s:Body></s:Envelope>";
            // The whole envelope, including the base64 body, is encoded as UTF-8 to match the XML
            // declaration at its start.
            byte[] requestData = Encoding.UTF8.GetBytes(request);
            string responseText = await this.PostRequestAsync(url, settings.User, settings.Password, settings.AuthType, requestData, header);
            XmlDocument document = new XmlDocument();
            document.LoadXml(responseText);
            PropertySet namespaces = new PropertySet();
            ((IDictionary<string, object>)namespaces).Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ((IDictionary<string, object>)namespaces).Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ((IDictionary<string, object>)namespaces).Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            IXmlNode root = document.DocumentElement;
            IXmlNode node = root.SelectSingleNodeNS(MailClient.BuildXPath("CreateItem", "m:ResponseCode"), namespaces);
            string code = "NoError";

            if (node != null)
                code = node.InnerText.Trim("\r\n \t".ToCharArray());

            if (String.Compare(code, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                node = root.SelectSingleNodeNS(MailClient.BuildXPath("CreateItem", "m:MessageText"), namespaces);
                string errorText = "Server Error";
                if (node != null)
                    errorText = node.InnerText;

                throw new MailException(code, errorText);
            }
        }

        /// <summary>
        /// Skips items already marked deleted, whether by an earlier delete or a move, so no
        /// request is sent for them.
        /// </summary>
        async Task DeleteItemAsync(MailInfo info)
        {
            if (info.Deleted)
                return;

            ClientSettings settings = this.mailServer.Copy();
            string itemId = String.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);
            string url = MailClient.BuildServiceUrl(settings);
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string header = "";
            request += this.BuildSoapHeader(settings, ref header);
            // DeleteType "HardDelete" asks the server to remove the item permanently rather than
            // move it to a deleted-items folder.
            request = String.Concat(request, "<s:Body><DeleteItem DeleteType=\"HardDelete\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ItemIds>", itemId, "</ItemIds></DeleteItem></s:Body></s:Envelope>");
            byte[] requestData = Encoding.UTF8.GetBytes(request);
            string responseText = await this.PostRequestAsync(url, settings.User, settings.Password, settings.AuthType, requestData, header);
            XmlDocument document = new XmlDocument();
            document.LoadXml(responseText);
            PropertySet namespaces = new PropertySet();
            ((IDictionary<string, object>)namespaces).Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ((IDictionary<string, object>)namespaces).Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ((IDictionary<string, object>)namespaces).Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            IXmlNode root = document.DocumentElement;
            // Reply parsing matches the other SOAP methods; only the operation name given to
            // BuildXPath differs.
            IXmlNode node = root.SelectSingleNodeNS(MailClient.BuildXPath("DeleteItem", "m:ResponseCode"), namespaces);
            string code = "NoError";

            if (node != null)
                code = node.InnerText.Trim("\r\n \t".ToCharArray());

            if (String.Compare(code, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                node = root.SelectSingleNodeNS(MailClient.BuildXPath("DeleteItem", "m:MessageText"), namespaces);
                string errorText = "Server Error";
                if (node != null)
                    errorText = node.InnerText;

                throw new MailException(code, errorText);
            }

            // Reached only when no exception was thrown, so the flag is never set for a delete the
            // server refused.
            info.Deleted = true;
        }
    }
}
