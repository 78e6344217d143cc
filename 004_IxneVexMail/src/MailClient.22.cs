using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace IxneVexMail;

/// <summary>
/// Exchange Web Service email capture class
/// </summary>
internal sealed partial class MailClient : MailClientBase {
    /// <summary>
    /// Marks the message deleted only after the DELETE request returns, so if the request throws,
    /// the flag stays false and a later call tries again.
    /// </summary>
    private async Task DeleteMessageAsync(MailInfo info) {
        // Returns early so a message already deleted or moved is never sent a second DELETE.
        if (info.Deleted) {
            return;
        }
        // Sends an HTTP DELETE straight to the message's UIDL, which serves as the resource URL
        // here; no body and no extra headers are sent.
        await SendRequestAsync(info.UIDL, "DELETE", "text/xml", mailServer.User, mailServer.Password, null, null);

        info.Deleted = true;
    }

    /// <summary>
    /// Uploads raw message bytes with PUT as message/rfc822 to a new resource name built under the
    /// folder's UID.
    /// </summary>
    private async Task SaveMessageAsync(MailFolder folder, byte[] content) {
        string url = folder.UID;
        // The shared port field is passed and then incremented, and it resets to 0 once it passes
        // 90. For example, 90 is passed, becomes 91, and is reset to 0, so values from 0 through
        // 90 cycle from a starting value in that range.
        string id = IdGenerator.GenerateId("", default(IdFormat), DateTime.Now.Ticks, port++);
        if (port > 90) {
            port = 0;
        }
        // Drops the first character of the generated id. If an '@' is present, the id is cut at
        // the last '@' and the character just before it is also dropped; otherwise the final
        // character is dropped.
        id = id.Substring(1);
        int index = id.LastIndexOf('@');
        if (index != -1) {
            id = id.Substring(0, index - 1);
        } else {
            id = id.Substring(0, id.Length - 1);
        }

        // The id is appended directly, so folder.UID must already end with a path separator for
        // the URL to land inside the folder.
        url += id;
        url += ".EML";
        await SendRequestAsync(url, "PUT", "message/rfc822", mailServer.User, mailServer.Password, content, null);
    }

    /// <summary>
    /// Issues a COPY on the message's UIDL with a Destination header naming a new .EML URL in the
    /// target folder. The source stays in place, so info.Deleted is left unchanged.
    /// </summary>
    private async Task CopyMessageAsync(MailFolder folder, MailInfo info) {
        string url = folder.UID;
        string id = IdGenerator.GenerateId("", default(IdFormat), DateTime.Now.Ticks, port++);
        if (port > 90) {
            port = 0;
        }
        id = id.Substring(1);
        int index = id.LastIndexOf('@');
        if (index != -1) {
            id = id.Substring(0, index - 1);
        } else {
            id = id.Substring(0, id.Length - 1);
        }

        url += id;
        url += ".EML";
        HeaderCollection headers = new HeaderCollection();
        headers.Add("Destination", url);
        await SendRequestAsync(info.UIDL, "COPY", "text/xml", mailServer.User, mailServer.Password, null, headers);
    }

    /// <summary>
    /// Works like CopyMessageAsync but sends MOVE. It then flags the source as deleted, because the
    /// message no longer exists at info.UIDL.
    /// </summary>
    private async Task MoveMessageAsync(MailFolder folder, MailInfo info) {
        string url = folder.UID;
        string id = IdGenerator.GenerateId("", default(IdFormat), DateTime.Now.Ticks, port++);
        if (port > 90) {
            port = 0;
        }
        id = id.Substring(1);
        int index = id.LastIndexOf('@');
        if (index != -1) {
            id = id.Substring(0, index - 1);
        } else {
            id = id.Substring(0, id.Length - 1);
        }

        url += id;
        url += ".EML";
        HeaderCollection headers = new HeaderCollection();
        headers.Add("Destination", url);
        await SendRequestAsync(info.UIDL, "MOVE", "text/xml", mailServer.User, mailServer.Password, null, headers);

        info.Deleted = true;
    }

    /// <summary>
    /// Sends a SOAP DeleteFolder request with DeleteType HardDelete for folder.folderId. It throws
    /// MailException when the response code does not start with NoError.
    /// </summary>
    private async Task DeleteFolderAsync(MailFolder folder) {
        // Works on a copy of the server settings; BuildSoapHeader may fill extraHeader, which is
        // then passed along to PostRequestAsync.
        ClientSettings settings = mailServer.Copy();
        string folderIdXml = string.Format("<t:FolderId Id=\"{0}\" />", new object[]{folder.folderId});
        string url = BuildServiceUrl(settings);
        string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
        string extraHeader = "";
        request += BuildSoapHeader(settings, ref extraHeader);
        request = string.Concat(request, "<s:Body><DeleteFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"  DeleteType=\"HardDelete\" ><FolderIds>", folderIdXml, "</FolderIds></DeleteFolder></s:Body></s:Envelope>");
        byte[] data = Encoding.UTF8.GetBytes(request);
        string response = await PostRequestAsync(url, settings.User, settings.Password, settings.AuthType, data, extraHeader);

        XmlDocument document = new XmlDocument();
        document.LoadXml(response);
        PropertySet namespaces = new PropertySet();
        namespaces.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
        namespaces.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
        namespaces.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
        IXmlNode root = document.DocumentElement;
        IXmlNode node = root.SelectSingleNodeNS(BuildXPath("DeleteFolder", "m:ResponseCode"), namespaces);
        // A missing ResponseCode node is treated as success.
        string responseCode = "NoError";
        if (node != null) {
            responseCode = node.InnerText.Trim("\r\n \t".ToCharArray());
        }
        // Only the first seven characters are compared, ignoring case, so any code that begins
        // with "NoError" counts as success.
        if (string.Compare(responseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0) {
            node = root.SelectSingleNodeNS(BuildXPath("DeleteFolder", "m:MessageText"), namespaces);
            string message = "Server Error";
            if (node != null) {
                message = node.InnerText;
            }
            // Uses the server's MessageText when present, otherwise the fixed text "Server Error".
            throw new MailException(responseCode, message);
        }
    }

    /// <summary>
    /// Renames by sending MOVE from folder.UID to a sibling path, then rewrites the folder's local
    /// paths and id. The local fields change only after MOVE succeeds.
    /// </summary>
    private async Task RenameFolderAsync(MailFolder folder, string newName) {
        string targetPath = folder.UID;
        // Trims trailing slashes before finding the parent. For example, "a/b/Old/" becomes
        // "a/b/Old", the last '/' gives "a/b/", and the encoded new name is appended.
        targetPath = targetPath.TrimEnd("/".ToCharArray());
        int index = targetPath.LastIndexOf("/");
        if (index != -1) {
            targetPath = targetPath.Substring(0, index + 1);
        }
        // The new name is UTF-8 URL-encoded. The same encoded string becomes folderName and the
        // last segment of fullPath.
        string fileName = UrlEncodeBytes(Encoding.UTF8.GetBytes(newName));
        targetPath += fileName;
        HeaderCollection headers = new HeaderCollection();
        headers.Add("Destination", targetPath);
        await SendRequestAsync(folder.UID, "MOVE", "text/xml", mailServer.User, mailServer.Password, null, headers);

        string fullPath = "";
        index = folder.fullPath.LastIndexOf("/");
        if (index != -1) {
            fullPath += folder.fullPath.Substring(0, index + 1);
        }
        fullPath += fileName;
        folder.fullPath = fullPath;
        folder.folderName = fileName;
        folder.serverPath = fullPath;
        targetPath = targetPath.TrimEnd("/".ToCharArray());
        // The new folderId always ends with exactly one '/', which keeps later message URLs built
        // by appending ids inside the folder.
        targetPath += "/";
        folder.folderId = targetPath;
    }

    /// <summary>
    /// Renames through a SOAP UpdateFolder that sets folder:DisplayName. The request must carry the
    /// current ChangeKey, and the returned id and ChangeKey replace the stored ones.
    /// </summary>
    private async Task UpdateFolderNameAsync(MailFolder folder, string displayName) {
        ClientSettings settings = mailServer.Copy();
        string folderIdXml = string.Format("<t:FolderId Id=\"{0}\" ChangeKey=\"{1}\" />", new object[]{folder.folderId, folder.changeKey});
        // HtmlEncode escapes characters such as '<' and '&' so the name cannot break the XML body.
        string displayNameXml = string.Format("<t:DisplayName>{0}</t:DisplayName>", new object[]{WebUtility.HtmlEncode(displayName)});
        string url = BuildServiceUrl(settings);
        string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
        string extraHeader = "";
        request += BuildSoapHeader(settings, ref extraHeader);
        request = string.Concat(new string[]{request, "<s:Body><UpdateFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"><FolderChanges><t:FolderChange>", folderIdXml, "<t:Updates><t:SetFolderField><t:FieldURI FieldURI=\"folder:DisplayName\"/><t:Folder>", displayNameXml, "</t:Folder></t:SetFolderField></t:Updates></t:FolderChange></FolderChanges></UpdateFolder></s:Body></s:Envelope>"});
        byte[] data = Encoding.UTF8.GetBytes(request);
        string response = await PostRequestAsync(url, settings.User, settings.Password, settings.AuthType, data, extraHeader);

        XmlDocument document = new XmlDocument();
        document.LoadXml(response);
        PropertySet namespaces = new PropertySet();
        namespaces.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
        namespaces.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
        namespaces.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
        IXmlNode root = document.DocumentElement;
        IXmlNode node = root.SelectSingleNodeNS(BuildXPath("UpdateFolder", "m:ResponseCode"), namespaces);
        string responseCode = "NoError";
        if (node != null) {
            responseCode = node.InnerText.Trim("\r\n \t".ToCharArray());
        }
        if (string.Compare(responseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0) {
            node = root.SelectSingleNodeNS(BuildXPath("UpdateFolder", "m:MessageText"), namespaces);
            string message = "Server Error";
            if (node != null) {
                message = node.InnerText;
            }
            throw new MailException(responseCode, message);
        }
        // Stores the new Id and ChangeKey so the next update sends a current ChangeKey. Both
        // attributes are read without null checks, so a FolderId missing either one would throw
        // here.
        node = root.SelectSingleNodeNS(BuildXPath("UpdateFolder", "m:Folders/t:Folder/t:FolderId"), namespaces);
        if (node != null) {
            string id = (node.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
            string changeKey = (node.Attributes.GetNamedItem("ChangeKey") as XmlAttribute).Value;
            folder.folderId = id;
            folder.changeKey = changeKey;
        }

        // Unlike RenameFolderAsync, the unencoded display name is used for the local path and
        // folderName.
        string fullPath = "";
        int index = folder.fullPath.LastIndexOf("/");
        if (index != -1) {
            fullPath += folder.fullPath.Substring(0, index + 1);
        }
        fullPath += displayName;
        folder.fullPath = fullPath;
        folder.folderName = displayName;
        folder.serverPath = fullPath;
    }

    /// <summary>
    /// Delegates the request to DownloadAttachmentAsync without response-header capture, then
    /// decodes the returned bytes as UTF-8 text.
    /// </summary>
    private async Task<string> SendRequestAsync(string uri, string method, string contentType, string user, string password, byte[] body, HeaderCollection headers) {
        byte[] data = await DownloadAttachmentAsync(uri, method, contentType, user, password, body, headers, null, null);

        return Encoding.UTF8.GetString(data, 0, data.Length);
    }

    /// <summary>
    /// Same as the overload above, but passes responseHeaders on to DownloadAttachmentAsync.
    /// </summary>
    private async Task<string> SendRequestAsync(string uri, string method, string contentType, string user, string password, byte[] body, HeaderCollection headers, HeaderCollection responseHeaders) {
        byte[] data = await DownloadAttachmentAsync(uri, method, contentType, user, password, body, headers, null, responseHeaders);

        return Encoding.UTF8.GetString(data, 0, data.Length);
    }
}
