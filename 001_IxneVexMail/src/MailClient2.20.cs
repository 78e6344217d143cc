/*
 * Carries out folder and message operations against a mail server over two protocols. Over WebDAV,
 * folders and messages are addressed by URL and each operation is one HTTP method (DELETE, PUT,
 * COPY or MOVE) sent through SendWebDavRequestAsync. Over Exchange Web Services, a SOAP envelope
 * is built as a string, sent with SendEwsRequestAsync, and its ResponseCode is checked. The
 * upload, copy and move paths build a new .EML name from CreateMessageId and the shared
 * lastResponseCode counter, which each of them advances and wraps. Once a request completes, the
 * affected MailFolder or MailInfo object is updated to match the server.
 */
using System;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace IxneVexMail {
    internal sealed partial class MailClient2 : IMailClient {
        private async Task DeleteFolderWebDavAsync(MailFolder folder) {
            await this.SendWebDavRequestAsync(folder.FolderId, "DELETE", "text/xml", this.connectionSettings.User, this.connectionSettings.Password, null, null);
        }

        /// <summary>
        /// Deletes one message by its UIDL URL. The Deleted flag is checked first, so a repeated
        /// call sends nothing.
        /// </summary>
        private async Task DeleteMailWebDavAsync(MailInfo mail) {
            if (mail.Deleted)
                return;
            await this.SendWebDavRequestAsync(mail.UIDL, "DELETE", "text/xml", this.connectionSettings.User, this.connectionSettings.Password, null, null);
            // The flag is set only after the awaited request returns, so a call that throws leaves
            // it false.
            mail.Deleted = true;
        }

        /// <summary>
        /// Stores raw message bytes as a new .EML resource inside the folder URL, using PUT with
        /// the message/rfc822 content type.
        /// </summary>
        private async Task UploadMessageWebDavAsync(MailFolder folder, byte[] content) {
            string url = folder.UID;
            // The counter is passed before it is incremented, so successive calls pass 0, 1, … 90.
            // After the call that passes 90 the counter is 91, which resets it to 0.
            string id = LicenseChecker.CreateMessageId("", MailStyle.Default, DateTime.Now.Ticks, this.lastResponseCode++);
            if (this.lastResponseCode > 90)
                this.lastResponseCode = 0;
            // Drops the first character, then cuts the text short at the last '@'. For input
            // "<xyz@h>": Substring(1) gives "xyz@h>", pos is 3, and Substring(0, 2) gives "xy".
            // Without an '@', only the last character is removed.
            id = id.Substring(1);
            int pos = id.LastIndexOf('@');
            if (pos != -1)
                id = id.Substring(0, pos - 1);
            else
                id = id.Substring(0, id.Length - 1);
            // The folder UID is concatenated directly, so the name lands inside the folder only if
            // the UID already ends with a separator.
            url += id;
            url += ".EML";
            await this.SendWebDavRequestAsync(url, "PUT", "message/rfc822", this.connectionSettings.User, this.connectionSettings.Password, content, null);
        }

        /// <summary>
        /// Asks the server to copy the message at its UIDL URL to a new .EML URL in the target
        /// folder. The file name is built exactly as in UploadMessageWebDavAsync and shares the
        /// same counter.
        /// </summary>
        private async Task CopyMessageWebDavAsync(MailInfo mail, MailFolder folder) {
            string url = folder.UID;
            string id = LicenseChecker.CreateMessageId("", MailStyle.Default, DateTime.Now.Ticks, this.lastResponseCode++);
            if (this.lastResponseCode > 90)
                this.lastResponseCode = 0;
            id = id.Substring(1);
            int pos = id.LastIndexOf('@');
            if (pos != -1)
                id = id.Substring(0, pos - 1);
            else
                id = id.Substring(0, id.Length - 1);
            url += id;
            url += ".EML";
            // WebDAV COPY and MOVE read the target location from the Destination header, not from
            // the body.
            HeaderCollection2 headers = new HeaderCollection2();
            headers.Add("Destination", url);
            await this.SendWebDavRequestAsync(mail.UIDL, "COPY", "text/xml", this.connectionSettings.User, this.connectionSettings.Password, null, headers);
        }

        /// <summary>
        /// Works like CopyMessageWebDavAsync but uses MOVE, so the source resource no longer exists
        /// afterwards.
        /// </summary>
        private async Task MoveMessageWebDavAsync(MailInfo mail, MailFolder folder) {
            string url = folder.UID;
            string id = LicenseChecker.CreateMessageId("", MailStyle.Default, DateTime.Now.Ticks, this.lastResponseCode++);
            if (this.lastResponseCode > 90)
                this.lastResponseCode = 0;
            id = id.Substring(1);
            int pos = id.LastIndexOf('@');
            if (pos != -1)
                id = id.Substring(0, pos - 1);
            else
                id = id.Substring(0, id.Length - 1);
            url += id;
            url += ".EML";
            HeaderCollection2 headers = new HeaderCollection2();
            headers.Add("Destination", url);
            await this.SendWebDavRequestAsync(mail.UIDL, "MOVE", "text/xml", this.connectionSettings.User, this.connectionSettings.Password, null, headers);
            // After a move the local MailInfo is marked deleted, because its old UIDL URL no
            // longer refers to a message.
            mail.Deleted = true;
        }

        /// <summary>
        /// Sends an EWS DeleteFolder request with DeleteType HardDelete for the folder's FolderId.
        /// It throws MailException when the response code does not start with NoError.
        /// </summary>
        private async Task DeleteFolderEwsAsync(MailFolder folder) {
            AccountSettings settings = this.connectionSettings.Copy();
            string folderId = string.Format("<t:FolderId Id=\"{0}\" />", folder.FolderId);
            string url = MailClient2.BuildServerUrl(settings);
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string header = "";
            // BuildImpersonationHeader receives header by ref. Whatever it leaves there is passed
            // on to SendEwsRequestAsync along with the envelope.
            request += this.BuildImpersonationHeader(settings, ref header);
            request = string.Concat(request, "<s:Body><DeleteFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"  DeleteType=\"HardDelete\" ><FolderIds>", folderId, "</FolderIds></DeleteFolder></s:Body></s:Envelope>");
            byte[] data = System.Text.Encoding.UTF8.GetBytes(request);
            string response = await this.SendEwsRequestAsync(url, settings.User, settings.Password, settings.AuthType, data, header);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            PropertySet namespaces = new PropertySet();
            namespaces.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            namespaces.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            namespaces.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            IXmlNode root = doc.DocumentElement;
            IXmlNode node = root.SelectSingleNodeNS(MailClient2.BuildResponsePath("DeleteFolder", "m:ResponseCode"), namespaces);
            // When the response has no ResponseCode element, the default keeps the call
            // successful.
            string code = "NoError";
            if (node != null)
                code = node.InnerText.Trim("\r\n \t".ToCharArray());
            // Only the first seven characters are compared, ignoring case, so any code starting
            // with "NoError" counts as success. A shorter code such as "NoErr" does not.
            if (string.Compare(code, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0) {
                node = root.SelectSingleNodeNS(MailClient2.BuildResponsePath("DeleteFolder", "m:MessageText"), namespaces);
                string message = "Server Error";
                if (node != null)
                    message = node.InnerText;
                throw new MailException(code, message);
            }
        }

        /// <summary>
        /// Renames a WebDAV folder by moving its URL to a sibling URL that ends in the URL-encoded
        /// new name. Trace: UID ".../Inbox/Old/" is trimmed to ".../Inbox/Old", cut after the last
        /// '/' to ".../Inbox/", and then becomes ".../Inbox/New".
        /// </summary>
        private async Task RenameFolderWebDavAsync(MailFolder folder, string newName) {
            string destination = folder.UID;
            destination = destination.TrimEnd("/".ToCharArray());
            int pos = destination.LastIndexOf("/");
            if (pos != -1)
                destination = destination.Substring(0, pos + 1);
            string encodedName = this.UrlEncodeBytes(System.Text.Encoding.UTF8.GetBytes(newName));
            destination += encodedName;
            HeaderCollection2 headers = new HeaderCollection2();
            headers.Add("Destination", destination);
            await this.SendWebDavRequestAsync(folder.UID, "MOVE", "text/xml", this.connectionSettings.User, this.connectionSettings.Password, null, headers);
            // The local path fields are rewritten only after the MOVE is awaited. FullPath
            // "Inbox/Old" becomes "Inbox/New", and a path without '/' becomes just the new name.
            string path = "";
            pos = folder.FullPath.LastIndexOf("/");
            if (pos != -1)
                path += folder.FullPath.Substring(0, pos + 1);
            path += newName;
            folder.FullPath = path;
            folder.DisplayName = newName;
            folder.ServerPath = path;
            // FolderId is set to the new URL with exactly one trailing slash.
            destination = destination.TrimEnd("/".ToCharArray());
            destination += "/";
            folder.FolderId = destination;
        }

        /// <summary>
        /// Renames a folder through an EWS UpdateFolder request that sets folder:DisplayName. The
        /// request carries the current ChangeKey.
        /// </summary>
        private async Task RenameFolderEwsAsync(MailFolder folder, string displayName) {
            AccountSettings settings = this.connectionSettings.Copy();
            string folderId = string.Format("<t:FolderId Id=\"{0}\" ChangeKey=\"{1}\" />", folder.FolderId, folder.ChangeKey);
            // The display name is escaped before it is placed inside the element, so characters
            // such as '<' or '&' do not break the XML.
            string nameField = string.Format("<t:DisplayName>{0}</t:DisplayName>", MailClient2.EscapeXmlText(displayName));
            string url = MailClient2.BuildServerUrl(settings);
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string header = "";
            request += this.BuildImpersonationHeader(settings, ref header);
            request = string.Concat(new string[] { request, "<s:Body><UpdateFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"><FolderChanges><t:FolderChange>", folderId, "<t:Updates><t:SetFolderField><t:FieldURI FieldURI=\"folder:DisplayName\"/><t:Folder>", nameField, "</t:Folder></t:SetFolderField></t:Updates></t:FolderChange></FolderChanges></UpdateFolder></s:Body></s:Envelope>" });
            byte[] data = System.Text.Encoding.UTF8.GetBytes(request);
            string response = await this.SendEwsRequestAsync(url, settings.User, settings.Password, settings.AuthType, data, header);
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(response);
            PropertySet namespaces = new PropertySet();
            namespaces.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            namespaces.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            namespaces.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            IXmlNode root = doc.DocumentElement;
            IXmlNode node = root.SelectSingleNodeNS(MailClient2.BuildResponsePath("UpdateFolder", "m:ResponseCode"), namespaces);
            string code = "NoError";
            if (node != null)
                code = node.InnerText.Trim("\r\n \t".ToCharArray());
            if (string.Compare(code, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0) {
                node = root.SelectSingleNodeNS(MailClient2.BuildResponsePath("UpdateFolder", "m:MessageText"), namespaces);
                string message = "Server Error";
                if (node != null)
                    message = node.InnerText;
                throw new MailException(code, message);
            }
            // When the response returns the folder's Id and ChangeKey, they replace the stored
            // values, so the next UpdateFolder sends the key the server now expects.
            node = root.SelectSingleNodeNS(MailClient2.BuildResponsePath("UpdateFolder", "m:Folders/t:Folder/t:FolderId"), namespaces);
            if (node != null) {
                string id = (node.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
                string changeKey = (node.Attributes.GetNamedItem("ChangeKey") as XmlAttribute).Value;
                folder.FolderId = id;
                folder.ChangeKey = changeKey;
            }
            // Rebuilds FullPath and ServerPath by swapping the last path segment for the new
            // display name, just as the WebDAV rename does.
            string path = "";
            int pos = folder.FullPath.LastIndexOf("/");
            if (pos != -1)
                path += folder.FullPath.Substring(0, pos + 1);
            path += displayName;
            folder.FullPath = path;
            folder.DisplayName = displayName;
            folder.ServerPath = path;
        }

        /// <summary>
        /// Replaces the five XML special characters with entities and returns null unchanged.
        /// '&amp;' is replaced first so the entities added afterwards are not escaped again. For
        /// example, "a&lt;b&amp;c" becomes "a&amp;lt;b&amp;amp;c".
        /// </summary>
        private static string EscapeXmlText(string value) {
            if (value == null)
                return value;
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }

        /// <summary>
        /// Forwards to SendRequestAsync with null for both trailing arguments and decodes the
        /// returned bytes as UTF-8, whatever the content type. The callers in this class ignore the
        /// returned text.
        /// </summary>
        private async Task<string> SendWebDavRequestAsync(string url, string method, string contentType, string userName, string password, byte[] body, HeaderCollection2 headers) {
            byte[] data = await this.SendRequestAsync(url, method, contentType, userName, password, body, headers, null, null);
            return System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
        }

        /// <summary>
        /// Same as the overload above, but forwards options as the last argument to
        /// SendRequestAsync.
        /// </summary>
        private async Task<string> SendWebDavRequestAsync(string url, string method, string contentType, string userName, string password, byte[] body, HeaderCollection2 headers, string options) {
            byte[] data = await this.SendRequestAsync(url, method, contentType, userName, password, body, headers, null, options);
            return System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
        }
    }
}
