/*
 * Private helpers of the mail client that talk to the server directly. They cover a NOOP round
 * trip over POP3 or IMAP, downloading a whole message into a MailMessage, and copy, move, save and
 * hard-delete operations done by posting hand-built SOAP envelopes to an Exchange Web Service
 * endpoint. Each EWS helper takes settings from m_server.Copy(), gets the URL from GetEwsUrl, and
 * posts the UTF-8 envelope through PostSoapAsync with those credentials. It then passes the reply
 * text to CheckEwsResponse, which throws EwsServiceException unless the response code is NoError.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        #region Internal function.

        /// <summary>
        /// Sends NOOP to a POP3 or IMAP server and checks the response.
        /// </summary>
        private async Task NoopAsync()
        {
            // If the protocol is neither POP3 nor IMAP4, no branch runs and the method returns
            // without contacting the server.
            CommandResponse response = null;
            if (m_server.Protocol == ServerProtocol2.Pop3)
            {
                // POP3 commands carry no tag, so the response is read below with an empty tag.
                m_command = "NOOP\r\n";
                await SendCommandAsync(m_command);
                response = await ReadResponseAsync("");
                // A POP3 success status begins with '+', as in "+OK"; any other first character,
                // such as the '-' of "-ERR", throws with code "0".
                if (response.Status[0] != '+')
                    throw new EwsServiceException("0", response.Text);
            }
            else if (m_server.Protocol == ServerProtocol2.Imap4)
            {
                // Builds an IMAP tag from GetTagNo padded to four digits; for example, tag number
                // 7 gives "A0007", which ReadResponseAsync uses to find the matching tagged reply.
                string tag = String.Format("A{0}", GetTagNo().ToString("d4"));
                m_command = String.Format("{0} NOOP\r\n", tag);
                await SendCommandAsync(m_command);
                response = await ReadResponseAsync(tag);
                // Only the first two characters of the status are compared, ignoring case, so "OK"
                // passes while "NO" or "BAD" throws.
                if (String.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    throw new EwsServiceException("0", response.Text);
            }
        }

        /// <summary>
        /// Downloads the whole email and loads it into a message object.
        /// </summary>
        /// <param name="info">Email information.</param>
        /// <returns>Loaded message.</returns>
        private async Task<MailMessage> LoadMailAsync(MailFolder info)
        {
            MailMessage oMail = new MailMessage(m_licenseCode);
            byte[] data = await DownloadMailAsync(info, true);
            // The size recorded on the folder entry is replaced by the actual number of downloaded
            // bytes before the message is parsed.
            info.Size = data.Length;
            oMail.Load(data);
            return oMail;
        }

        /// <summary>
        /// Copies an email to another folder by Exchange Web Service.
        /// </summary>
        private async Task CopyEwsMailAsync(MailFolder info, MailFolder2 folder)
        {
            EwsConnectionSettings server = m_server.Copy();
            // The entry's UIDL is used as the EWS item id.
            string itemId = String.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);
            string folderId = String.Format("<t:FolderId Id=\"{0}\"/>", folder.FolderId);
            string url = GetEwsUrl(server);

            string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            // The header asks the server to process the request under the Exchange2007_SP1 schema.
            soap += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            soap = soap + "<s:Body><CopyItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ToFolderId>" + folderId + "</ToFolderId><ItemIds>" + itemId + "</ItemIds></CopyItem></s:Body></s:Envelope>";

            byte[] body = Encoding.UTF8.GetBytes(soap);
            string response = await PostSoapAsync(url, server.User, server.Password, body);
            // The operation name tells CheckEwsResponse which response element to look for the
            // result code in.
            CheckEwsResponse(response, "CopyItem");
        }

        /// <summary>
        /// Moves an email to another folder by Exchange Web Service.
        /// </summary>
        private async Task MoveEwsMailAsync(MailFolder info, MailFolder2 folder)
        {
            EwsConnectionSettings server = m_server.Copy();
            string itemId = String.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);
            string folderId = String.Format("<t:FolderId Id=\"{0}\"/>", folder.FolderId);
            string url = GetEwsUrl(server);

            string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            soap += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            soap = soap + "<s:Body><MoveItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ToFolderId>" + folderId + "</ToFolderId><ItemIds>" + itemId + "</ItemIds></MoveItem></s:Body></s:Envelope>";

            byte[] body = Encoding.UTF8.GetBytes(soap);
            string response = await PostSoapAsync(url, server.User, server.Password, body);
            CheckEwsResponse(response, "MoveItem");

            // After a successful move the item is no longer in its source folder, so the entry is
            // flagged and a later DeleteEwsMailAsync call on it returns without sending anything.
            info.Deleted = true;
        }

        /// <summary>
        /// Saves an email to the specified folder by Exchange Web Service.
        /// </summary>
        private async Task AppendEwsMailAsync(MailFolder2 folder, byte[] content)
        {
            EwsConnectionSettings server = m_server.Copy();
            string folderId = String.Format("<t:FolderId Id=\"{0}\"/>", folder.FolderId);
            string url = GetEwsUrl(server);

            string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            soap += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            // SaveOnly stores the message in the target folder without sending it.
            soap = soap + "<s:Body><CreateItem MessageDisposition=\"SaveOnly\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" ><SavedItemFolderId>" + folderId + "</SavedItemFolderId><Items><t:Message><t:MimeContent CharacterSet=\"utf-8\" >";
            // The raw MIME bytes are embedded as Base64 text inside MimeContent.
            soap += Convert.ToBase64String(content);
            soap += "</t:MimeContent></t:Message></Items></CreateItem></s:Body></s:Envelope>";

            byte[] body = Encoding.UTF8.GetBytes(soap);
            string response = await PostSoapAsync(url, server.User, server.Password, body);
            CheckEwsResponse(response, "CreateItem");
        }

        /// <summary>
        /// Deletes an email permanently by Exchange Web Service.
        /// </summary>
        private async Task DeleteEwsMailAsync(MailFolder info)
        {
            // Skips entries already deleted or moved, so the same item is never sent a second
            // DeleteItem.
            if (info.Deleted)
                return;

            EwsConnectionSettings server = m_server.Copy();
            string itemId = String.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);
            string url = GetEwsUrl(server);

            string soap = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            soap += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            // HardDelete removes the item permanently instead of moving it to a deleted-items
            // folder.
            soap = soap + "<s:Body><DeleteItem DeleteType=\"HardDelete\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ItemIds>" + itemId + "</ItemIds></DeleteItem></s:Body></s:Envelope>";

            byte[] body = Encoding.UTF8.GetBytes(soap);
            string response = await PostSoapAsync(url, server.User, server.Password, body);
            CheckEwsResponse(response, "DeleteItem");

            // Flagged only after CheckEwsResponse succeeds; a failed delete throws first and
            // leaves the flag unset.
            info.Deleted = true;
        }

        /// <summary>
        /// Throws an exception if the Exchange Web Service response carries an error code.
        /// </summary>
        private static void CheckEwsResponse(string response, string operation)
        {
            XmlDocument doc = new XmlDocument();
            // LoadXml throws if the reply is not well-formed XML, so a non-XML reply surfaces as a
            // parse error, not an EwsServiceException.
            doc.LoadXml(response);

            // These prefixes must match the ones used in the XPath strings from BuildResponseXPath
            // for SelectSingleNodeNS to resolve them.
            PropertySet ns = new PropertySet();
            ns.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ns.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            XmlElement root = doc.DocumentElement;
            IXmlNode node = root.SelectSingleNodeNS(BuildResponseXPath(operation, "m:ResponseCode"), ns);
            // A reply without a ResponseCode element is treated as success.
            string code = "NoError";
            if (node != null)
                code = node.InnerText.Trim("\r\n \t".ToCharArray());

            // Compares the first seven characters case-insensitively; for example,
            // "ErrorItemNotFound" fails the match and leads to an exception.
            if (String.Compare(code, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                node = root.SelectSingleNodeNS(BuildResponseXPath(operation, "m:MessageText"), ns);
                // Used as the message when the reply carries an error code but no MessageText
                // element.
                string error = "Server Error";
                if (node != null)
                    error = node.InnerText;

                // The server's response code becomes the exception code, so callers can tell EWS
                // errors apart by code.
                throw new EwsServiceException(code, error);
            }
        }

        #endregion
    }
}
