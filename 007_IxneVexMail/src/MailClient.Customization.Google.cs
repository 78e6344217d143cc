/*
 * Adds mailbox operations to MailClient: a keep-alive NOOP over POP3 or IMAP4, a header fetch into
 * a MailMessage, and copy, move, save and delete of items through SOAP requests in the Exchange
 * web services namespaces. The four SOAP methods share one path: build an envelope around item and
 * folder ids, post it with the account's user and password through AuthenticateAsync, load the
 * reply as XML and throw ServerException unless that operation's ResponseCode reads NoError. Move
 * and delete set MailInfo.Deleted, and delete skips an item already marked, so an item moved away
 * is not deleted again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient : ClientBase
    {
        /// <summary>
        /// Does nothing for a protocol other than POP3 or IMAP4; for those two it sends NOOP and
        /// turns a negative reply into a ServerException with code "0" and the reply text.
        /// </summary>
        internal async Task NoopAsync()
        {
            if (currentServer.Protocol == ProtocolType.Pop3)
            {
                // The command is kept in lastCommand before LoginAsync receives it; the POP3 form
                // carries no tag.
                lastCommand = string.Format("NOOP\r\n");

                await LoginAsync(lastCommand);
                // POP3 replies are untagged, so an empty tag is passed and success is judged by
                // the first character of the reply name.
                ImapResponse response = await ExecuteCommandAsync("");

                if (response.Name[0] != '+')
                    throw new ServerException("0", response.Value);
            }
            else if (currentServer.Protocol == ProtocolType.Imap4)
            {
                // The tag is "A" plus the next counter value padded to four digits, so a counter
                // of 7 gives "A0007" and the command "A0007 NOOP".
                string tag = string.Format("A{0}", NextCommandTag().ToString("d4"));
                lastCommand = string.Format("{0} NOOP\r\n", tag);

                await LoginAsync(lastCommand);
                // Passing the tag lets the reply to this command be read as its tagged completion
                // line.
                ImapResponse response = await ExecuteCommandAsync(tag);

                // Only the first two characters of the reply name are compared, ignoring case, so
                // "ok" passes and anything else throws.
                if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                    throw new ServerException("0", response.Value);
            }
        }

        /// <summary>
        /// Pairs a client with one message so that a token-taking call can start a header fetch for
        /// that message.
        /// </summary>
        private sealed class CancellationBinding
        {
            public MailClient Client;
            public MailInfo Message;

            internal Task<MailMessage> RunWithToken(CancellationToken token)
            {
                // The token is written to the client's shared cancelToken field before the fetch
                // begins, so it is in place for the fetch and stays on the client for later calls
                // until replaced.
                Client.cancelToken = token;
                return Client.FetchMailHeaderAsync(Message);
            }
        }

        /// <summary>
        /// Fetches the raw bytes with the flag set to true and parses them into a MailMessage bound
        /// to serverAddress.
        /// </summary>
        internal async Task<MailMessage> FetchMailHeaderAsync(MailInfo info)
        {
            MailMessage mail = new MailMessage(serverAddress);
            byte[] bytes = await FetchRawMailAsync(info, true);
            // Size is set from the fetched bytes only when the listing gave no size.
            if (info.Size <= 0)
                info.Size = bytes.Length;
            mail.Load(bytes);
            return mail;
        }

        /// <summary>
        /// Copies the item named by info.UIDL into the folder whose id is folder.mf; the source
        /// item and info are left unchanged.
        /// </summary>
        internal async Task CopyAsyncGoogle(MailInfo info, MailFolder folder)
        {
            MailServer account = currentServer.Copy();
            string strCmd = string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);

            // The folder id and item id strings are placed into the XML as they stand.
            string strDestFolder = string.Format("<t:FolderId Id=\"{0}\"/>", folder.mf);
            // The request is posted to the URL built from the account; the same call and
            // credentials serve all four SOAP operations.
            string strSOAPAction = MailClient.BuildServiceUrl(account);
            string strCommand = @"<?xml version=""1.0"" encoding=""utf-8""?><s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">";
            strCommand += @"<s:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/></s:Header>";
            strCommand += @"<s:Body><CopyItem xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages""><ToFolderId>" + strDestFolder + "</ToFolderId><ItemIds>" + strCmd + "</ItemIds></CopyItem></s:Body></s:Envelope>";

            byte[] bCmd = System.Text.Encoding.UTF8.GetBytes(strCommand);
            // The reply body is returned as a string and must be well-formed XML, since LoadXml
            // below parses it.
            string sXml = await AuthenticateAsync(strSOAPAction, account.User, account.Password, bCmd);

            Windows.Data.Xml.Dom.XmlDocument doc = new Windows.Data.Xml.Dom.XmlDocument();
            doc.LoadXml(sXml);
            // These prefixes are bound so the XPath built by BuildSoapResponsePath can name
            // elements as s:, t: and m:.
            Windows.Foundation.Collections.PropertySet propertySet = new Windows.Foundation.Collections.PropertySet();
            propertySet.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            propertySet.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            propertySet.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            Windows.Data.Xml.Dom.IXmlNode rootnode = doc.DocumentElement;
            // Starts as success, so a reply without any ResponseCode element is treated as
            // NoError.
            string strResponseCode = "NoError";
            Windows.Data.Xml.Dom.IXmlNode node = rootnode.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("CopyItem", "m:ResponseCode"), propertySet);

            if (node != null)
            {
                strResponseCode = node.InnerText;
                // Surrounding newlines, spaces and tabs are removed so an indented " NoError\r\n"
                // still matches.
                strResponseCode = strResponseCode.Trim("\r\n \t".ToCharArray());
            }

            // Compares the first seven characters ignoring case; any other code throws with the
            // server's MessageText, or "Server Error" if none is present.
            if (string.Compare(strResponseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                node = rootnode.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("CopyItem", "m:MessageText"), propertySet);

                string strMessage = "Server Error";

                if (node != null)
                    strMessage = node.InnerText;

                throw new ServerException(strResponseCode, strMessage);
            }
        }

        /// <summary>
        /// Same request and reply handling as the copy, with MoveItem in place of CopyItem; on
        /// success the item no longer sits in its source folder.
        /// </summary>
        internal async Task MoveAsyncGoogle(MailInfo info, MailFolder folder)
        {
            MailServer account = currentServer.Copy();
            string strCmd = string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);

            string strDestFolder = string.Format("<t:FolderId Id=\"{0}\"/>", folder.mf);
            string strSOAPAction = MailClient.BuildServiceUrl(account);
            string strCommand = @"<?xml version=""1.0"" encoding=""utf-8""?><s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">";
            strCommand += @"<s:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/></s:Header>";
            strCommand += @"<s:Body><MoveItem xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages""><ToFolderId>" + strDestFolder + "</ToFolderId><ItemIds>" + strCmd + "</ItemIds></MoveItem></s:Body></s:Envelope>";

            byte[] bCmd = System.Text.Encoding.UTF8.GetBytes(strCommand);
            string sXml = await AuthenticateAsync(strSOAPAction, account.User, account.Password, bCmd);

            Windows.Data.Xml.Dom.XmlDocument doc = new Windows.Data.Xml.Dom.XmlDocument();
            doc.LoadXml(sXml);
            Windows.Foundation.Collections.PropertySet propertySet = new Windows.Foundation.Collections.PropertySet();
            propertySet.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            propertySet.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            propertySet.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            Windows.Data.Xml.Dom.IXmlNode rootnode = doc.DocumentElement;
            string strResponseCode = "NoError";
            Windows.Data.Xml.Dom.IXmlNode node = rootnode.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("MoveItem", "m:ResponseCode"), propertySet);

            if (node != null)
            {
                strResponseCode = node.InnerText;
                strResponseCode = strResponseCode.Trim("\r\n \t".ToCharArray());
            }

            if (string.Compare(strResponseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                node = rootnode.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("MoveItem", "m:MessageText"), propertySet);

                string strMessage = "Server Error";

                if (node != null)
                    strMessage = node.InnerText;

                throw new ServerException(strResponseCode, strMessage);
            }

            // Marks the item so that DeleteAsyncGoogle later skips it instead of sending a delete
            // for an id that has left its folder.
            info.Deleted = true;
        }

        /// <summary>
        /// Saves the given raw MIME bytes as a new message in the target folder; SaveOnly stores
        /// the item without sending it.
        /// </summary>
        internal async Task AppendAsyncGoogle(MailFolder folder, byte[] mimeContent)
        {
            MailServer account = currentServer.Copy();
            string strDestFolder = string.Format("<t:FolderId Id=\"{0}\"/>", folder.mf);
            string strSOAPAction = MailClient.BuildServiceUrl(account);
            string strCommand = @"<?xml version=""1.0"" encoding=""utf-8""?><s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">";
            strCommand += @"<s:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/></s:Header>";
            strCommand += @"<s:Body><CreateItem MessageDisposition=""SaveOnly"" xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages"" ><SavedItemFolderId>" + strDestFolder + @"</SavedItemFolderId><Items><t:Message><t:MimeContent CharacterSet=""utf-8"" >";
            // The MIME content travels Base64-encoded inside the MimeContent element; three input
            // bytes become four characters, so a 300-byte message adds 400 characters.
            strCommand += Convert.ToBase64String(mimeContent);
            strCommand += "</t:MimeContent></t:Message></Items></CreateItem></s:Body></s:Envelope>";

            byte[] bCmd = System.Text.Encoding.UTF8.GetBytes(strCommand);
            string sXml = await AuthenticateAsync(strSOAPAction, account.User, account.Password, bCmd);

            Windows.Data.Xml.Dom.XmlDocument doc = new Windows.Data.Xml.Dom.XmlDocument();
            doc.LoadXml(sXml);
            Windows.Foundation.Collections.PropertySet propertySet = new Windows.Foundation.Collections.PropertySet();
            propertySet.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            propertySet.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            propertySet.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            Windows.Data.Xml.Dom.IXmlNode rootnode = doc.DocumentElement;
            string strResponseCode = "NoError";
            // The reply is checked under CreateItem, the operation name used in the request.
            Windows.Data.Xml.Dom.IXmlNode node = rootnode.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("CreateItem", "m:ResponseCode"), propertySet);

            if (node != null)
            {
                strResponseCode = node.InnerText;
                strResponseCode = strResponseCode.Trim("\r\n \t".ToCharArray());
            }

            if (string.Compare(strResponseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                node = rootnode.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("CreateItem", "m:MessageText"), propertySet);

                string strMessage = "Server Error";

                if (node != null)
                    strMessage = node.InnerText;

                throw new ServerException(strResponseCode, strMessage);
            }
        }

        /// <summary>
        /// Sends a delete only when the item is not yet marked deleted, so repeat calls and calls
        /// after a move send nothing.
        /// </summary>
        internal async Task DeleteAsyncGoogle(MailInfo info)
        {
            if (!info.Deleted)
            {
                MailServer account = currentServer.Copy();
                string strCmd = string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL);

                string strSOAPAction = MailClient.BuildServiceUrl(account);
                string strCommand = @"<?xml version=""1.0"" encoding=""utf-8""?><s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/"" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">";
                strCommand += @"<s:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/></s:Header>";
                // HardDelete removes the item permanently rather than moving it to a deleted-items
                // folder.
                strCommand += @"<s:Body><DeleteItem DeleteType=""HardDelete"" xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages""><ItemIds>" + strCmd + "</ItemIds></DeleteItem></s:Body></s:Envelope>";

                byte[] bCmd = System.Text.Encoding.UTF8.GetBytes(strCommand);
                string sXml = await AuthenticateAsync(strSOAPAction, account.User, account.Password, bCmd);

                Windows.Data.Xml.Dom.XmlDocument doc = new Windows.Data.Xml.Dom.XmlDocument();
                doc.LoadXml(sXml);
                Windows.Foundation.Collections.PropertySet propertySet = new Windows.Foundation.Collections.PropertySet();
                propertySet.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
                propertySet.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
                propertySet.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
                Windows.Data.Xml.Dom.IXmlNode rootnode = doc.DocumentElement;
                string strResponseCode = "NoError";
                Windows.Data.Xml.Dom.IXmlNode node = rootnode.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("DeleteItem", "m:ResponseCode"), propertySet);

                if (node != null)
                {
                    strResponseCode = node.InnerText;
                    strResponseCode = strResponseCode.Trim("\r\n \t".ToCharArray());
                }

                if (string.Compare(strResponseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    node = rootnode.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("DeleteItem", "m:MessageText"), propertySet);

                    string strMessage = "Server Error";

                    if (node != null)
                        strMessage = node.InnerText;

                    throw new ServerException(strResponseCode, strMessage);
                }

                // Set only after the server reports NoError; a thrown ServerException leaves the
                // flag false so the delete can be tried again.
                info.Deleted = true;
            }
        }
    }

}
