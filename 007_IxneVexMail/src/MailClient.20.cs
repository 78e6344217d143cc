/*
 * Applies mailbox changes over two protocols: WebDAV-style requests (DELETE, PUT, COPY, MOVE) sent
 * straight to message or folder URLs, and Exchange Web Services SOAP envelopes posted to the
 * service URL. The DAV methods go through SendSoapAsync, which wraps DownloadAttachmentAsync and
 * decodes the reply as UTF-8. For copy and move, they pass the target as a Destination header
 * built from a folder UID plus a name from CreateDavMailName. The EWS methods build the XML as
 * text, post it through AuthenticateAsync, and load the reply. They check it with CheckEwsResponse
 * using the prefix set from CreateEwsNamespaces. Several methods then update the local MailInfo or
 * MailFolder to match the server.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace IxneVexMail
{
    internal sealed partial class MailClient : ClientBase
    {
        private async Task DavDeleteMailAsync(MailInfo info)
        {
            // An item already marked deleted is skipped without sending any request.
            if (info.Deleted)
            {
                return;
            }

            await SendSoapAsync(info.UIDL, "DELETE", "text/xml", currentServer.User, currentServer.Password, null, null);
            // The flag is set only after the request has returned. If SendSoapAsync throws, the
            // item stays undeleted.
            info.Deleted = true;
        }

        private async Task DavAppendMailAsync(MailFolder folder, byte[] content)
        {
            string url = folder.UID;
            // The new message's URL is the folder UID followed by a generated .EML name. The raw
            // bytes are sent with the message/rfc822 content type.
            url += CreateDavMailName();
            await SendSoapAsync(url, "PUT", "message/rfc822", currentServer.User, currentServer.Password, content, null);
        }

        private async Task DavCopyMailAsync(MailFolder folder, MailInfo info)
        {
            string destination = folder.UID;
            destination += CreateDavMailName();

            HeaderCollection headers = new HeaderCollection();
            // The source message is left in place by a copy, so info.Deleted is not changed here.
            headers.Add("Destination", destination);
            await SendSoapAsync(info.UIDL, "COPY", "text/xml", currentServer.User, currentServer.Password, null, headers);
        }

        private async Task DavMoveMailAsync(MailFolder folder, MailInfo info)
        {
            string destination = folder.UID;
            destination += CreateDavMailName();

            HeaderCollection headers = new HeaderCollection();
            headers.Add("Destination", destination);
            await SendSoapAsync(info.UIDL, "MOVE", "text/xml", currentServer.User, currentServer.Password, null, headers);
            // A move removes the source message, so the local item is marked deleted, as after DAV
            // delete.
            info.Deleted = true;
        }

        private async Task EwsDeleteFolderAsync(MailFolder folder)
        {
            MailServer server = currentServer.Copy();
            string folderId = string.Format("<t:FolderId Id=\"{0}\" />", folder.folderId);
            string url = BuildServiceUrl(server);

            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            request += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            // HardDelete asks Exchange to remove the folder permanently rather than move it to
            // Deleted Items.
            request = string.Concat(request, "<s:Body><DeleteFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"  DeleteType=\"HardDelete\" ><FolderIds>", folderId, "</FolderIds></DeleteFolder></s:Body></s:Envelope>");

            byte[] data = Encoding.UTF8.GetBytes(request);
            string response = await AuthenticateAsync(url, server.User, server.Password, data);

            XmlDocument document = new XmlDocument();
            document.LoadXml(response);
            PropertySet namespaces = CreateEwsNamespaces();
            IXmlNode root = document.DocumentElement;
            // Throws ServerException unless the response code starts with NoError. Nothing else is
            // read from the reply.
            CheckEwsResponse(root, namespaces, "DeleteFolder");
        }

        private async Task DavRenameFolderAsync(MailFolder folder, string newName)
        {
            string destination = folder.UID;
            // Trailing slashes are trimmed so LastIndexOf finds the separator before the folder's
            // own segment. For example, "/dav/Inbox/Old/" becomes "/dav/Inbox/Old", the parent is
            // "/dav/Inbox/", and the encoded new name is appended.
            destination = destination.TrimEnd("/".ToCharArray());
            int index = destination.LastIndexOf("/");
            if (index != -1)
            {
                destination = destination.Substring(0, index + 1);
            }

            // The percent-encoded UTF-8 form is used in the URL. It is also the form stored below
            // as the local name and path.
            string encodedName = PercentEncode(Encoding.UTF8.GetBytes(newName));
            destination += encodedName;

            HeaderCollection headers = new HeaderCollection();
            headers.Add("Destination", destination);
            await SendSoapAsync(folder.UID, "MOVE", "text/xml", currentServer.User, currentServer.Password, null, headers);

            string path = "";
            // Only the last path segment is replaced: "Inbox/Old" renamed to "New" gives
            // "Inbox/New". A path with no slash becomes just the new name.
            index = folder.folderPath.LastIndexOf("/");
            if (index != -1)
            {
                path += folder.folderPath.Substring(0, index + 1);
            }

            path += encodedName;
            folder.folderPath = path;
            folder.folderName = encodedName;
            folder.fullPath = path;

            // The stored folderId is the new URL with exactly one trailing slash, however many it
            // had.
            destination = destination.TrimEnd("/".ToCharArray());
            destination += "/";
            folder.folderId = destination;
        }

        private async Task EwsRenameFolderAsync(MailFolder folder, string newName)
        {
            MailServer server = currentServer.Copy();
            // EWS updates carry the folder's current ChangeKey, so a stale stored key can cause
            // the server to reject the rename.
            string folderId = string.Format("<t:FolderId Id=\"{0}\" ChangeKey=\"{1}\" />", folder.folderId, folder.changeKey);
            // The name is escaped for the request only. The unescaped name is what gets stored
            // locally below.
            string displayName = string.Format("<t:DisplayName>{0}</t:DisplayName>", EscapeXmlText(newName));
            string url = BuildServiceUrl(server);

            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            request += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
            request = string.Concat(new string[]
            {
                request,
                "<s:Body><UpdateFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"><FolderChanges><t:FolderChange>",
                folderId,
                "<t:Updates><t:SetFolderField><t:FieldURI FieldURI=\"folder:DisplayName\"/><t:Folder>",
                displayName,
                "</t:Folder></t:SetFolderField></t:Updates></t:FolderChange></FolderChanges></UpdateFolder></s:Body></s:Envelope>"
            });

            byte[] data = Encoding.UTF8.GetBytes(request);
            string response = await AuthenticateAsync(url, server.User, server.Password, data);

            XmlDocument document = new XmlDocument();
            document.LoadXml(response);
            PropertySet namespaces = CreateEwsNamespaces();
            IXmlNode root = document.DocumentElement;
            CheckEwsResponse(root, namespaces, "UpdateFolder");

            // The server returns a fresh Id and ChangeKey, which are stored for the next update.
            // If the node is absent, the old values are kept.
            IXmlNode node = root.SelectSingleNodeNS(BuildSoapResponsePath("UpdateFolder", "m:Folders/t:Folder/t:FolderId"), namespaces);
            if (node != null)
            {
                string id = (node.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
                string changeKey = (node.Attributes.GetNamedItem("ChangeKey") as XmlAttribute).Value;
                folder.folderId = id;
                folder.changeKey = changeKey;
            }

            string path = "";
            int index = folder.folderPath.LastIndexOf("/");
            if (index != -1)
            {
                path += folder.folderPath.Substring(0, index + 1);
            }

            path += newName;
            folder.folderPath = path;
            folder.folderName = newName;
            folder.fullPath = path;
        }

        internal async Task<string> SendSoapAsync(string url, string httpMethod, string contentType, string user, string password, byte[] body, HeaderCollection headers)
        {
            // The reply bytes are decoded as UTF-8 whatever content type the server reports.
            byte[] response = await DownloadAttachmentAsync(url, httpMethod, contentType, user, password, body, headers, null, null);
            return Encoding.UTF8.GetString(response, 0, response.Length);
        }

        internal async Task<string> SendSoapAsync(string url, string httpMethod, string contentType, string user, string password, byte[] body, HeaderCollection headers, HeaderCollection responseHeaders)
        {
            // Same as the overload above, except responseHeaders is passed through so the caller
            // can read the reply's headers.
            byte[] response = await DownloadAttachmentAsync(url, httpMethod, contentType, user, password, body, headers, null, responseHeaders);
            return Encoding.UTF8.GetString(response, 0, response.Length);
        }

        private string CreateDavMailName()
        {
            // The counter passed in cycles through 0 to 90. A call made at 90 leaves it at 91,
            // which is reset to 0. Together with the current ticks, this varies successive names.
            string name = ClientNative.CreateMessageId("", NameFormat.Default, DateTime.Now.Ticks, retryCount++);
            if (retryCount > 90)
            {
                retryCount = 0;
            }

            // Strips the first character and cuts from just before the last '@'. With no '@', only
            // the last character is removed.
            name = name.Substring(1);
            int index = name.LastIndexOf('@');
            if (index != -1)
            {
                name = name.Substring(0, index - 1);
            }
            else
            {
                name = name.Substring(0, name.Length - 1);
            }

            return name + ".EML";
        }

        private static PropertySet CreateEwsNamespaces()
        {
            // These prefixes must match the s, t and m prefixes used in the paths built by
            // BuildSoapResponsePath.
            PropertySet namespaces = new PropertySet();
            namespaces.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            namespaces.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            namespaces.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            return namespaces;
        }

        private static void CheckEwsResponse(IXmlNode root, PropertySet namespaces, string operation)
        {
            IXmlNode node = root.SelectSingleNodeNS(BuildSoapResponsePath(operation, "m:ResponseCode"), namespaces);
            // A reply with no ResponseCode element is treated as success.
            string code = "NoError";
            if (node != null)
            {
                code = node.InnerText.Trim("\r\n \t".ToCharArray());
            }

            // Only the first seven characters are compared, ignoring case. So a code such as
            // "ErrorAccessDenied" throws, while anything starting with "NoError" passes.
            if (string.Compare(code, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                node = root.SelectSingleNodeNS(BuildSoapResponsePath(operation, "m:MessageText"), namespaces);
                // This default text is used when the reply carries no MessageText.
                string message = "Server Error";
                if (node != null)
                {
                    message = node.InnerText;
                }

                throw new ServerException(code, message);
            }
        }

        private static string EscapeXmlText(string value)
        {
            // Null or empty input is returned as is.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // The ampersand is replaced first so the '&' inserted by "&lt;" and "&gt;" is not
            // escaped again: "A<B" gives "A&lt;B". Quotes are left alone, since the result is only
            // placed in element text.
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        }
    }
}
