/*
 * Performs folder and message operations against a mail server, using plain WebDAV verbs (DELETE,
 * PUT, COPY, MOVE) for some and EWS SOAP envelopes (DeleteFolder, UpdateFolder) for others.
 * Message save, copy and move build a destination URL from the folder's UID plus a trimmed
 * generated message id and ".EML". These calls share the m_nMessageIdIndex counter. The SOAP
 * methods post the envelope, read m:ResponseCode from the reply, and throw EwsServiceException
 * unless the code starts with NoError. Local objects (Deleted flag, paths, Name, Id, ChangeKey)
 * are updated only after the server call returns without throwing.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace IxneVexMail {
    internal sealed partial class MailClient2 : IMailClient {
        /// <summary>
        /// Deletes a folder on the server by its WebDAV address.
        /// </summary>
        /// <param name="imapInfo">The folder to delete.</param>
        /// <returns>An awaitable task object.</returns>
        public async Task DeleteWebDavAsync(MailFolder2 imapInfo) {
            // The folder's Id is used directly as the request URL, with no body and no extra
            // headers; the response text is discarded.
            await RequestTextAsync(imapInfo.Id, "DELETE", "text/xml", m_oServer.User, m_oServer.Password, null, null);
        }
        /// <summary>
        /// Deletes an email on the server.
        /// </summary>
        /// <param name="emailInfo">The email to delete.</param>
        /// <returns>An awaitable task object.</returns>
        public async Task Delete(MailFolder emailInfo) {
            // An email already flagged as deleted sends no request, so repeated calls are
            // harmless.
            if (emailInfo.Deleted) return;

            await RequestTextAsync(emailInfo.UIDL, "DELETE", "text/xml", m_oServer.User, m_oServer.Password, null, null);
            // Set only after the request completes; if RequestTextAsync throws, the flag stays
            // false and a later call retries.
            emailInfo.Deleted = true;
        }
        /// <summary>
        /// Stores a message in the specified folder.
        /// </summary>
        /// <param name="folder">Folder where the message is stored.</param>
        /// <param name="content">Content of the message.</param>
        /// <returns>An awaitable task object.</returns>
        public async Task SaveMessageAsync(MailFolder2 folder, byte[] content) {
            string url = folder.UID;
            // The counter is post-incremented, so the generator receives the value before the
            // increment.
            string sId = MessageIdGenerator.Create("", StateKind.None, DateTime.Now.Ticks, m_nMessageIdIndex++);
            // Once the counter passes 90 it resets to 0, so the indexes handed to the generator
            // stay within 0 to 90.
            if (m_nMessageIdIndex > 90) {
                m_nMessageIdIndex = 0;
            }

            // Drops the first character of the generated id.
            sId = sId.Substring(1);
            int pos = sId.LastIndexOf('@');
            if (pos != -1) {
                // The end index is pos - 1, so both the '@' and the character just before it are
                // removed: for "abcd@h", pos is 4 and the result is "abc".
                sId = sId.Substring(0, pos - 1);
            }
            else {
                // Without an '@', only the last character is dropped.
                sId = sId.Substring(0, sId.Length - 1);
            }

            // No separator is inserted, so the id is appended directly to whatever the folder UID
            // ends with.
            url += sId;
            url += ".EML";
            // The raw message bytes are uploaded as the body of a PUT with type message/rfc822.
            await RequestTextAsync(url, "PUT", "message/rfc822", m_oServer.User, m_oServer.Password, content, null);
        }
        /// <summary>
        /// Copies a message to the destination folder
        /// </summary>
        /// <param name="folder">Destination folder</param>
        /// <param name="emailInfo">The email will be copied.</param>
        /// <returns>An awaitable task object.</returns>
        public async Task CopyAsync(MailFolder2 folder, MailFolder emailInfo) {
            // Builds the destination name the same way SaveMessageAsync does and advances the same
            // shared counter.
            string sEwsMailboxPath = folder.UID;
            string sId = MessageIdGenerator.Create("", StateKind.None, DateTime.Now.Ticks, m_nMessageIdIndex++);
            if (m_nMessageIdIndex > 90) {
                m_nMessageIdIndex = 0;
            }

            sId = sId.Substring(1);
            int pos = sId.LastIndexOf('@');
            if (pos != -1) {
                sId = sId.Substring(0, pos - 1);
            }
            else {
                sId = sId.Substring(0, sId.Length - 1);
            }

            sEwsMailboxPath += sId;
            sEwsMailboxPath += ".EML";
            MimeHeaders headers = new MimeHeaders();
            // WebDAV COPY takes its target from the Destination header, while the request URL is
            // the source message's UIDL.
            headers.Add("Destination", sEwsMailboxPath);
            await RequestTextAsync(emailInfo.UIDL, "COPY", "text/xml", this.m_oServer.User, this.m_oServer.Password, null, headers);
        }
        /// <summary>
        /// Move an email to the specified folder
        /// </summary>
        /// <param name="folder">Folder where the email moving to</param>
        /// <param name="emailInfo">The email to move.</param>
        /// <returns>An awaitable task object.</returns>
        public async Task MoveAsync(MailFolder2 folder, MailFolder emailInfo) {
            string uid = folder.UID;
            string sId = MessageIdGenerator.Create("", StateKind.None, DateTime.Now.Ticks, m_nMessageIdIndex++);
            if (m_nMessageIdIndex > 90) {
                m_nMessageIdIndex = 0;
            }

            sId = sId.Substring(1);
            int pos = sId.LastIndexOf('@');
            if (pos != -1) {
                sId = sId.Substring(0, pos - 1);
            }
            else {
                sId = sId.Substring(0, sId.Length - 1);
            }

            uid += sId;
            uid += ".EML";
            MimeHeaders headers = new MimeHeaders();
            headers.Add("Destination", uid);
            // Unlike CopyAsync, the source is then flagged as deleted, because after a MOVE the
            // message no longer exists at its old UIDL.
            await RequestTextAsync(emailInfo.UIDL, "MOVE", "text/xml", this.m_oServer.User, this.m_oServer.Password, null, headers);
            emailInfo.Deleted = true;
        }
        /// <summary>Deletes an folder.</summary>
        /// <param name="folder">Folder Object</param>
        /// <returns>An awaitable task object.</returns>
        public async Task DeleteAsync(MailFolder2 folder) {
            // The settings are copied, so the URL and credentials used below come from that copy.
            EwsConnectionSettings oInfo = m_oServer.Copy();
            // The folder Id is placed into the attribute without XML escaping.
            string id = string.Format("<t:FolderId Id=\"{0}\" />", folder.Id);
            string url = GetEwsUrl(oInfo);
            string content = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            content += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            // HardDelete asks the server to remove the folder outright.
            content += "<s:Body><DeleteFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"  DeleteType=\"HardDelete\" ><FolderIds>" + id + "</FolderIds></DeleteFolder></s:Body></s:Envelope>";

            byte[] bContent = Encoding.UTF8.GetBytes(content);

            string sResponse = await PostSoapAsync(url, oInfo.User, oInfo.Password, bContent);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sResponse);

            PropertySet xnManager = new PropertySet();

            xnManager.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xnManager.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xnManager.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            IXmlNode root = doc.DocumentElement;

            IXmlNode node = root.SelectSingleNodeNS(NS("DeleteFolder", "m:ResponseCode"), xnManager);
            // A reply without a ResponseCode element counts as success.
            string sCode = "NoError";
            if (node != null) {
                sCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Only the first seven characters are compared, ignoring case, so "noerror" or any
            // code starting with "NoError" passes.
            if (String.Compare(sCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0) {
                node = root.SelectSingleNodeNS(NS("DeleteFolder", "m:MessageText"), xnManager);
                string sError = "Server Error";
                if (node != null) {
                    sError = node.InnerText;
                }
                // The exception carries the server's code and its MessageText, or "Server Error"
                // when no text is present.
                throw new EwsServiceException(sCode, sError);
            }
        }
        /// <summary>Moves a folder to a new name under the same parent folder.</summary>
        /// <param name="imapInfo">Folder Object</param>
        /// <param name="destFolder">New name of the folder</param>
        /// <returns>An awaitable task object.</returns>
        public async Task MoveAsync(MailFolder2 imapInfo, string destFolder) {
            // Rename through WebDAV: trailing slashes are trimmed and everything after the last
            // '/' is cut, so "/a/b/" becomes "/a/b" and then the parent "/a/".
            string dest = imapInfo.UID;
            dest = dest.TrimEnd("/".ToCharArray());
            int pos = dest.LastIndexOf("/");
            if (pos != -1) {
                dest = dest.Substring(0, pos + 1);
            }

            // The new name is UTF-8 encoded and then URL-path encoded before it is appended to the
            // parent path.
            string xmlFolderId = EncodeUrlPath(Encoding.UTF8.GetBytes(destFolder));
            dest += xmlFolderId;

            MimeHeaders headers = new MimeHeaders();
            headers.Add("Destination", dest);
            // The request URL is the folder's current UID, and the Destination header carries the
            // new location.
            await RequestTextAsync(imapInfo.UID, "MOVE", "text/xml", this.m_oServer.User, this.m_oServer.Password, null, headers);

            string sMailbox = "";
            // The local path keeps the parent part of MailboxPath, so "Inbox/Old" with a new name
            // "New" becomes "Inbox/New", using the encoded name.
            pos = imapInfo.MailboxPath.LastIndexOf("/");
            if (pos != -1) {
                sMailbox += imapInfo.MailboxPath.Substring(0, pos + 1);
            }

            sMailbox += xmlFolderId;

            imapInfo.MailboxPath = sMailbox;
            // Name also stores the URL-encoded form, not the raw destFolder text.
            imapInfo.Name = xmlFolderId;
            imapInfo.FullPath = sMailbox;

            // Ensures exactly one trailing slash on the new Id, whether or not dest already had
            // slashes.
            dest = dest.TrimEnd("/".ToCharArray());
            dest += "/";
            imapInfo.Id = dest;
        }
        /// <summary>Rename an folder to a different name.</summary>
        /// <param name="name"> New name</param>
        /// <param name="imapInfo"> Folder Object</param>
        /// <returns>An awaitable task object.</returns>
        public async Task RenameAsync(MailFolder2 imapInfo, string name) {
            EwsConnectionSettings oInfo = m_oServer.Copy();

            // ChangeKey must accompany the Id for UpdateFolder; neither value is escaped here.
            string id = string.Format("<t:FolderId Id=\"{0}\" ChangeKey=\"{1}\" />", imapInfo.Id, imapInfo.ChangeKey);
            // HTML encoding escapes characters such as < and & so the display name cannot break
            // the XML envelope.
            string displayName = string.Format("<t:DisplayName>{0}</t:DisplayName>", WebUtility.HtmlEncode(name));
            string url = GetEwsUrl(oInfo);

            string content = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            content += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            // Replaces only the folder:DisplayName field of the identified folder.
            content += "<s:Body><UpdateFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"><FolderChanges><t:FolderChange>" +
                        id + 
                        "<t:Updates><t:SetFolderField><t:FieldURI FieldURI=\"folder:DisplayName\"/><t:Folder>" +
                        displayName +
                        "</t:Folder></t:SetFolderField></t:Updates></t:FolderChange></FolderChanges></UpdateFolder></s:Body></s:Envelope>";

            byte[] bContent = Encoding.UTF8.GetBytes(content);

            string sResponse = await PostSoapAsync(url, oInfo.User, oInfo.Password, bContent);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sResponse);

            PropertySet xnManager = new PropertySet();

            xnManager.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            xnManager.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            xnManager.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            IXmlNode root = doc.DocumentElement;

            IXmlNode node = root.SelectSingleNodeNS(NS("UpdateFolder", "m:ResponseCode"), xnManager);
            string sCode = "NoError";
            if (node != null) {
                sCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            if (String.Compare(sCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0) {
                node = root.SelectSingleNodeNS(NS("UpdateFolder", "m:MessageText"), xnManager);
                string sError = "Server Error";
                if (node != null) {
                    sError = node.InnerText;
                }
                throw new EwsServiceException(sCode, sError);
            }

            // A successful reply may return the folder's FolderId; storing its Id and ChangeKey
            // keeps later requests that embed ChangeKey in step with the server's value.
            node = root.SelectSingleNodeNS(NS("UpdateFolder", "m:Folders/t:Folder/t:FolderId"), xnManager);

            if (node != null) {
                // If either attribute is missing, the `as` cast yields null and reading Value
                // throws NullReferenceException.
                string id_value = (node.Attributes.GetNamedItem("Id") as Windows.Data.Xml.Dom.XmlAttribute).Value;
                string change_value = (node.Attributes.GetNamedItem("ChangeKey") as Windows.Data.Xml.Dom.XmlAttribute).Value;

                imapInfo.Id = id_value;
                imapInfo.ChangeKey = change_value;
            }

            string sMailbox = "";
            int pos = imapInfo.MailboxPath.LastIndexOf("/");
            if (pos != -1) {
                sMailbox += imapInfo.MailboxPath.Substring(0, pos + 1);
            }

            // Unlike the WebDAV MoveAsync, the raw, unencoded name is stored in the local path and
            // Name.
            sMailbox += name;

            imapInfo.MailboxPath = sMailbox;
            imapInfo.Name = name;
            imapInfo.FullPath = sMailbox;
        }
        /// <summary>Sends an HTTP request and returns the response as UTF-8 text.</summary>
        async Task<string> RequestTextAsync(string url, string method, string contentType, string user, string password, byte[] body, MimeHeaders headers) {
            // Passes null for the two remaining parameters and cancellation, then decodes the
            // entire buffered response as UTF-8.
            byte[] data = await RequestBytesAsync(url, method, contentType, user, password, body, headers, null, null);
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }
        /// <summary>Sends an HTTP request that can be cancelled and returns the response as UTF-8 text.</summary>
        async Task<string> RequestTextAsync(string url, string method, string contentType, string user, string password, byte[] body, MimeHeaders headers, CancellationTokenSource cancellation) {
            // Same as the overload above, except that the cancellation source is passed through to
            // RequestBytesAsync.
            byte[] data = await RequestBytesAsync(url, method, contentType, user, password, body, headers, null, cancellation);
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }
    }
}
