/*
 * Mailbox operations for MailClient2 over two transports: NoopAsync sends a NOOP over the POP3 or
 * IMAP4 text connection, while delete, copy, move and append each build an Exchange Web Services
 * SOAP envelope. The four EWS methods share one pattern: take connectionSettings.Copy(), derive
 * the URL with BuildServerUrl, add the header from BuildImpersonationHeader, post the UTF-8 bytes
 * through SendEwsRequestAsync, then read m:ResponseCode from the reply and throw MailException
 * unless it starts with NoError. Delete and move record their success on the MailInfo by setting
 * Deleted, which DeleteMessageAsync also checks on entry.
 */
namespace IxneVexMail
{
    using System;
    using Windows.Foundation.Collections;

    internal sealed partial class MailClient2 : global::IxneVexMail.IMailClient
    {
        /// <summary>
        /// Sends a keep-alive NOOP and checks the reply; for a protocol that is neither Pop3 nor
        /// Imap4 it returns without sending anything.
        /// </summary>
        internal async global::System.Threading.Tasks.Task NoopAsync()
        {
            if (this.connectionSettings.Protocol == global::IxneVexMail.ServerProtocol2.Pop3)
            {
                // The command text is kept in lastCommand as well as being sent.
                this.lastCommand = "NOOP\r\n";
                await this.SendTextAsync(this.lastCommand);
                // POP3 replies carry no tag, so an empty tag is passed when reading the response.
                global::IxneVexMail.MailClient2.CommandResponse sr = await this.ConnectAsync3("");
                // POP3 marks success with a leading '+' (as in "+OK") and failure with '-', so
                // only the first character is tested.
                if (sr.Response[0] != '+')
                {
                    throw new global::IxneVexMail.MailException("0", sr.ErrorMessage);
                }
            }
            else if (this.connectionSettings.Protocol == global::IxneVexMail.ServerProtocol2.Imap4)
            {
                // Each IMAP command gets a fresh tag, e.g. NextCommandTag() returning 7 gives
                // "A0007", and the same key is passed to ConnectAsync3 to match the tagged reply.
                string key = "A" + this.NextCommandTag().ToString("d4");
                this.lastCommand = string.Format("{0} NOOP\r\n", key);
                await this.SendTextAsync(this.lastCommand);
                global::IxneVexMail.MailClient2.CommandResponse sr = await this.ConnectAsync3(key);
                // This is a case-insensitive prefix test: "OK NOOP completed" passes, while "NO
                // ..." or "BAD ..." throws with the response's ErrorMessage.
                if (string.Compare(sr.Response, 0, "OK", 0, "OK".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new global::IxneVexMail.MailException("0", sr.ErrorMessage);
                }
            }
        }

        /// <summary>
        /// Fetches only the header part of a message and parses it into a new MailMessage; the body
        /// is not requested.
        /// </summary>
        internal async global::System.Threading.Tasks.Task<global::IxneVexMail.MailMessage> GetMailHeaderAsync(global::IxneVexMail.MailInfo info)
        {
            // The client's licenseKey is handed to every MailMessage it creates.
            global::IxneVexMail.MailMessage msg = new global::IxneVexMail.MailMessage(this.licenseKey);
            byte[] data = await this.GetRawMessageAsync(info, true);
            // GetRawMessageAsync is called with true, so only the header is fetched; its length is
            // taken as the size only when the listing gave none.
            if (info.Size <= 0)
                info.Size = data.Length;
            // Load parses the raw header bytes, so the returned message has header fields and no
            // body content.
            msg.Load(data);
            return msg;
        }

        /// <summary>
        /// Permanently deletes one item on the Exchange server through an EWS DeleteItem request,
        /// with info.UIDL as the EWS item id.
        /// </summary>
        internal async global::System.Threading.Tasks.Task DeleteMessageAsync(global::IxneVexMail.MailInfo info)
        {
            // An item already marked deleted is skipped, so a second call sends no request.
            if (info.Deleted) return;
            global::IxneVexMail.AccountSettings profile = this.connectionSettings.Copy();
            // The UIDL is inserted directly as the EWS ItemId attribute.
            string itemid = string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);
            string strUri = global::IxneVexMail.MailClient2.BuildServerUrl(profile);

            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string action = "";
            // BuildImpersonationHeader returns SOAP header text and fills action through ref; it
            // must be appended before the s:Body element, and action is later passed to
            // SendEwsRequestAsync.
            request += BuildImpersonationHeader(profile, ref action);
            // HardDelete removes the item outright instead of moving it to a deleted-items folder.
            request += "<s:Body><DeleteItem DeleteType=\"HardDelete\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ItemIds>" + itemid + "</ItemIds></DeleteItem></s:Body></s:Envelope>";

            byte[] request_data = global::System.Text.Encoding.UTF8.GetBytes(request);

            string response = await this.SendEwsRequestAsync(strUri, profile.User, profile.Password, profile.AuthType, request_data, action);

            global::Windows.Data.Xml.Dom.XmlDocument xmldoc = new global::Windows.Data.Xml.Dom.XmlDocument();
            xmldoc.LoadXml(response);

            // Prefix map for SelectSingleNodeNS; the s, t and m prefixes used in the
            // BuildResponsePath expressions resolve through it.
            PropertySet ps = new PropertySet
            {
                {"s", "http://schemas.xmlsoap.org/soap/envelope/" },
                {"t", "http://schemas.microsoft.com/exchange/services/2006/types" },
                {"m", "http://schemas.microsoft.com/exchange/services/2006/messages" }
            };
            Windows.Data.Xml.Dom.IXmlNode root = xmldoc.DocumentElement;
            Windows.Data.Xml.Dom.IXmlNode nodeResp = root.SelectSingleNodeNS(MailClient2.BuildResponsePath("DeleteItem", "m:ResponseCode"), ps);
            // If the reply has no ResponseCode node, the call is treated as successful.
            string respCode = "NoError";
            if (nodeResp != null)
            {
                respCode = nodeResp.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Prefix comparison ignoring case: "NoError" passes, while "ErrorItemNotFound" throws
            // with that code and the text of m:MessageText, or "Server Error" when that node is
            // absent.
            if (string.Compare(respCode, 0, "NoError", 0, "NoError".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0)
            {
                nodeResp = root.SelectSingleNodeNS(MailClient2.BuildResponsePath("DeleteItem", "m:MessageText"), ps);
                string errMsg = "Server Error";
                if (nodeResp != null)
                {
                    errMsg = nodeResp.InnerText;
                }

                throw new global::IxneVexMail.MailException(respCode, errMsg);
            }

            // Set only after the server reported success, so a failed delete leaves the flag
            // unchanged and can be retried.
            info.Deleted = true;
        }

        /// <summary>
        /// Copies one item into the dest folder with an EWS CopyItem request; the source item and
        /// info are left unchanged.
        /// </summary>
        internal async global::System.Threading.Tasks.Task CopyMessageAsync(global::IxneVexMail.MailInfo info, global::IxneVexMail.MailFolder dest)
        {
            global::IxneVexMail.AccountSettings profile = this.connectionSettings.Copy();
            string itemid = string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);
            // dest.Id is used as the EWS FolderId for the target folder.
            string folderid = string.Format("<t:FolderId Id=\"{0}\"/>", dest.Id);
            string strUri = global::IxneVexMail.MailClient2.BuildServerUrl(profile);

            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string action = "";
            request += BuildImpersonationHeader(profile, ref action);          
            request += "<s:Body><CopyItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ToFolderId>" + folderid + "</ToFolderId><ItemIds>" + itemid + "</ItemIds></CopyItem></s:Body></s:Envelope>";
          
            byte[] request_data = global::System.Text.Encoding.UTF8.GetBytes(request);

            string response = await this.SendEwsRequestAsync(strUri, profile.User, profile.Password, profile.AuthType, request_data, action);
                   
            global::Windows.Data.Xml.Dom.XmlDocument xmldoc = new global::Windows.Data.Xml.Dom.XmlDocument();         
            xmldoc.LoadXml(response);

            PropertySet ps = new PropertySet
            {
                {"s", "http://schemas.xmlsoap.org/soap/envelope/" },
                {"t", "http://schemas.microsoft.com/exchange/services/2006/types" },
                {"m", "http://schemas.microsoft.com/exchange/services/2006/messages" }
            };
            Windows.Data.Xml.Dom.IXmlNode root = xmldoc.DocumentElement;
            // Same response handling as DeleteMessageAsync, with paths built for CopyItem.
            Windows.Data.Xml.Dom.IXmlNode nodeResp = root.SelectSingleNodeNS(MailClient2.BuildResponsePath("CopyItem", "m:ResponseCode"), ps);
            string respCode = "NoError";
            if (nodeResp != null)
            {
                respCode = nodeResp.InnerText.Trim("\r\n \t".ToCharArray());
            }

            if (string.Compare(respCode, 0, "NoError", 0, "NoError".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0)
            {
                nodeResp = root.SelectSingleNodeNS(MailClient2.BuildResponsePath("CopyItem", "m:MessageText"), ps);
                string errMsg = "Server Error";
                if (nodeResp != null)
                {
                    errMsg = nodeResp.InnerText;
                }

                throw new global::IxneVexMail.MailException(respCode, errMsg);
            }
        }

        /// <summary>
        /// Moves one item into the dest folder with an EWS MoveItem request, using the same
        /// envelope and error handling as CopyMessageAsync.
        /// </summary>
        internal async global::System.Threading.Tasks.Task MoveMessageAsync(global::IxneVexMail.MailInfo info, global::IxneVexMail.MailFolder dest)
        {
            global::IxneVexMail.AccountSettings profile = this.connectionSettings.Copy();
            string itemid = string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);
            string folderid = string.Format("<t:FolderId Id=\"{0}\"/>", dest.Id);
            string strUri = global::IxneVexMail.MailClient2.BuildServerUrl(profile);

            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string action = "";
            request += BuildImpersonationHeader(profile, ref action);
            request += "<s:Body><MoveItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ToFolderId>" + folderid + "</ToFolderId><ItemIds>" + itemid + "</ItemIds></MoveItem></s:Body></s:Envelope>";

            byte[] request_data = global::System.Text.Encoding.UTF8.GetBytes(request);

            string response = await this.SendEwsRequestAsync(strUri, profile.User, profile.Password, profile.AuthType, request_data, action);
            
            global::Windows.Data.Xml.Dom.XmlDocument xmldoc = new global::Windows.Data.Xml.Dom.XmlDocument();
            xmldoc.LoadXml(response);

            PropertySet ps = new PropertySet
            {
                {"s", "http://schemas.xmlsoap.org/soap/envelope/" },
                {"t", "http://schemas.microsoft.com/exchange/services/2006/types" },
                {"m", "http://schemas.microsoft.com/exchange/services/2006/messages" }
            };
            Windows.Data.Xml.Dom.IXmlNode root = xmldoc.DocumentElement;
            // The response path is built for MoveItem, so ResponseCode and MessageText are read
            // from the MoveItem response element.
            Windows.Data.Xml.Dom.IXmlNode nodeResp = root.SelectSingleNodeNS(MailClient2.BuildResponsePath("MoveItem", "m:ResponseCode"), ps);
            string respCode = "NoError";
            if (nodeResp != null)
            {
                respCode = nodeResp.InnerText.Trim("\r\n \t".ToCharArray());
            }

            if (string.Compare(respCode, 0, "NoError", 0, "NoError".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0)
            {
                nodeResp = root.SelectSingleNodeNS(MailClient2.BuildResponsePath("MoveItem", "m:MessageText"), ps);
                string errMsg = "Server Error";
                if (nodeResp != null)
                {
                    errMsg = nodeResp.InnerText;
                }

                throw new global::IxneVexMail.MailException(respCode, errMsg);
            }

            // After a successful move the item no longer exists in its source folder, so it is
            // marked deleted; a later DeleteMessageAsync on this info then returns early.
            info.Deleted = true;
        }

        /// <summary>
        /// Stores a raw MIME message in folder through an EWS CreateItem request without sending
        /// it.
        /// </summary>
        internal async global::System.Threading.Tasks.Task AppendMessageAsync(global::IxneVexMail.MailFolder folder, byte[] data)
        {
            global::IxneVexMail.AccountSettings profile = this.connectionSettings.Copy();
            string folderid = string.Format("<t:FolderId Id=\"{0}\"/>", folder.Id);
            string strUri = global::IxneVexMail.MailClient2.BuildServerUrl(profile);
           
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string action = "";
            request += BuildImpersonationHeader(profile, ref action);

            // MessageDisposition SaveOnly saves the item into SavedItemFolderId and does not send
            // it.
            request += "<s:Body><CreateItem MessageDisposition=\"SaveOnly\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" ><SavedItemFolderId>" + folderid + "</SavedItemFolderId><Items><t:Message><t:MimeContent CharacterSet=\"utf-8\" >";
            // The whole raw message is Base64-encoded into MimeContent, so the request grows to
            // about 4/3 of data's size.
            request += global::System.Convert.ToBase64String(data);
            request += "</t:MimeContent></t:Message></Items></CreateItem></s:Body></s:Envelope>";

            byte[] request_data = global::System.Text.Encoding.UTF8.GetBytes(request);

            string response = await this.SendEwsRequestAsync(strUri, profile.User, profile.Password, profile.AuthType, request_data, action);

            global::Windows.Data.Xml.Dom.XmlDocument xmldoc = new global::Windows.Data.Xml.Dom.XmlDocument();
            xmldoc.LoadXml(response);

            PropertySet ps = new PropertySet
            {
                {"s", "http://schemas.xmlsoap.org/soap/envelope/" },
                {"t", "http://schemas.microsoft.com/exchange/services/2006/types" },
                {"m", "http://schemas.microsoft.com/exchange/services/2006/messages" }
            };
            Windows.Data.Xml.Dom.IXmlNode root = xmldoc.DocumentElement;
            // Response code and message text are read from the CreateItem response element.
            Windows.Data.Xml.Dom.IXmlNode nodeResp = root.SelectSingleNodeNS(MailClient2.BuildResponsePath("CreateItem", "m:ResponseCode"), ps);
            string respCode = "NoError";
            if (nodeResp != null)
            {
                respCode = nodeResp.InnerText.Trim("\r\n \t".ToCharArray());
            }

            if (string.Compare(respCode, 0, "NoError", 0, "NoError".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0)
            {
                nodeResp = root.SelectSingleNodeNS(MailClient2.BuildResponsePath("CreateItem", "m:MessageText"), ps);
                string errMsg = "Server Error";
                if (nodeResp != null)
                {
                    errMsg = nodeResp.InnerText;
                }

                // On failure no item is reported back, and the method returns nothing on success
                // either.
                throw new global::IxneVexMail.MailException(respCode, errMsg);
            }
        }
    }
}
