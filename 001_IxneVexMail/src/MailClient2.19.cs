/*
 * Lists, inspects and creates mail folders over two protocols: Exchange Web Services SOAP calls
 * (FindFolder, GetFolder, CreateFolder) and WebDAV calls (PROPFIND, MKCOL), each built by string
 * concatenation and turned into MailFolder objects from the parsed XML reply. Every EWS method
 * checks the reply the same way, using an XPath namespace table with the s, t and m prefixes, and
 * turns a ResponseCode that does not start with NoError into a MailException. The instance field
 * connectionSettings ties the methods together. GetSubFoldersEx and folderCreateEWSSubFolder
 * assign it when called for the root (null id or null folder), and the other methods read it
 * without checking it. New folders are added to either the parent's subFolders or mailInfoCache.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Threading.Tasks;

using Windows.Data.Xml.Dom;
using Windows.Foundation.Collections;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 {

        /// <summary>
        /// Returns the direct children of one folder, with a null id meaning the mailbox root. Each
        /// child whose ChildFolderCount is above zero gets its subFolders from an awaited
        /// GetItemsAsync call, made one child at a time, so a deep tree costs one extra round trip
        /// per non-empty folder.
        /// </summary>
        private async Task<List<MailFolder>> GetSubFoldersEx(string strFolderId, AccountSettings credential, string strFolderPath) {
            string strParentFolderId = "";
            if (strFolderId == null) {
                // Only the root call stores the account in connectionSettings, which
                // folderPropfind, folderGetEWSinfo and the create methods later read.
                connectionSettings = credential.Copy();
                strParentFolderId = "<ParentFolderIds>";
                // With a non-empty Alias, the root is msgfolderroot of the mailbox at that
                // address, written as an element with a Mailbox child. Otherwise it is the
                // signed-in user's own root, written as a self-closing element.
                if (credential.Alias.Length > 0) {
                    strParentFolderId += "<t:DistinguishedFolderId Id=\"msgfolderroot\">";
                    strParentFolderId += String.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", SecurityElement.Escape(credential.Alias));
                    strParentFolderId += "</t:DistinguishedFolderId></ParentFolderIds>";
                }
                else {
                    strParentFolderId += "<t:DistinguishedFolderId Id=\"msgfolderroot\" />";
                    strParentFolderId += "</ParentFolderIds>";
                }
            }
            else {
                // SecurityElement.Escape keeps quotes, ampersands and angle brackets in the id
                // from breaking the attribute or the envelope.
                strParentFolderId = String.Format("<ParentFolderIds><t:FolderId Id=\"{0}\"/></ParentFolderIds>", SecurityElement.Escape(strFolderId));
            }

            string strServerUrl = BuildServerUrl(credential);
            string strRequest = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string strHeader = "";
            // The returned text goes into the envelope ahead of the Body, and strHeader, as filled
            // by the call, is passed on to SendEwsRequestAsync.
            strRequest += BuildImpersonationHeader(credential, ref strHeader);
            // Shallow traversal returns only direct children, which is why nested folders need the
            // recursive step below. The loop reads DisplayName, FolderId and ChildFolderCount, so
            // the requested shape must return all three.
            strRequest = String.Concat(strRequest, "<s:Body><FindFolder Traversal=\"Shallow\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>", strParentFolderId, "</FindFolder></s:Body></s:Envelope>");
            byte[] request = System.Text.Encoding.UTF8.GetBytes(strRequest);
            String strResponse = await SendEwsRequestAsync(strServerUrl, credential.User, credential.Password, credential.AuthType, request, strHeader);

            XmlDocument xmlResponse = new XmlDocument();
            xmlResponse.LoadXml(strResponse);

            PropertySet nsPropertySet = new PropertySet();
            nsPropertySet.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nsPropertySet.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nsPropertySet.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            IXmlNode documentNode = xmlResponse.DocumentElement;

            Boolean bNoError = false;

            IXmlNode responseCodeNode = documentNode.SelectSingleNodeNS(BuildResponsePath("FindFolder", "m:ResponseCode"), nsPropertySet);
            // A reply with no ResponseCode node counts as success because of this default.
            String strResponseCode = "NoError";

            if (responseCodeNode != null)
                strResponseCode = responseCodeNode.InnerText.Trim("\r\n \t".ToCharArray());

            // Only the first seven characters are compared, ignoring case. For example, "noerror"
            // passes and "ErrorAccessDenied" fails, and any code that merely begins with NoError
            // also passes.
            if (String.Compare(strResponseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                bNoError = true;
            }

            if (bNoError == false)
            {
                // If the server sent no MessageText, the exception carries the code and the fixed
                // text "Server Error".
                IXmlNode messageTextNode = documentNode.SelectSingleNodeNS(BuildResponsePath("FindFolder", "m:MessageText"), nsPropertySet);

                String strMessage = "Server Error";

                if (messageTextNode != null)
                    strMessage = messageTextNode.InnerText;

                throw new MailException(strResponseCode, strMessage);
            }

            XmlNodeList folderNodes = documentNode.SelectNodesNS(BuildResponsePath("FindFolder", "m:RootFolder/t:Folders/t:Folder"), nsPropertySet);

            int nFolderCount = folderNodes.Count;
            List<MailFolder> folders = new List<MailFolder>();

            for(int i=0; i<nFolderCount; i++)
            {
                IXmlNode folderNode = folderNodes[i];

                // DisplayName, FolderId and ChildFolderCount are used without null checks, so a
                // folder element missing any of them throws here. A non-numeric count makes
                // Int32.Parse throw FormatException.
                String strFolderName = folderNode.SelectSingleNodeNS("t:DisplayName", nsPropertySet).InnerText;
                IXmlNode folderIdNode = folderNode.SelectSingleNodeNS("t:FolderId", nsPropertySet);
                String id = (folderIdNode.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
                String changeKey = (folderIdNode.Attributes.GetNamedItem("ChangeKey") as XmlAttribute).Value;
                int childFolderCounts = Int32.Parse(folderNode.SelectSingleNodeNS("t:ChildFolderCount", nsPropertySet).InnerText);

                MailFolder subFolder = new MailFolder();

                // Paths are joined with '/'. For example, parent path "Inbox" and name "Projects"
                // give "Inbox/Projects", and an empty parent path gives just "Projects".
                String strFullPath = strFolderPath;

                if(strFullPath.Length >  0)
                strFullPath += "/";

                strFullPath += strFolderName;

                subFolder.fullPath = strFullPath;
                // Here fullPath and path hold the same slash-joined value, unlike the create
                // methods below, which store a backslash-joined fullPath.
                subFolder.path = strFullPath;
                subFolder.name = strFolderName;
                subFolder.folderId = id;
                subFolder.changeKey = changeKey;
                // Every folder listed by this method is marked as a non-public folder.
                subFolder.isPublicFolder = false;

                if(childFolderCounts > 0) {
                    subFolder.subFolders = await GetItemsAsync(credential, strFullPath, id, SearchFilter.ExchangeFindFolder);
                }

                folders.Add(subFolder);
            }

            return folders;
        }

        /// <summary>
        /// Sends a PROPFIND for href and displayname, using folder.folderId as the request target
        /// and connectionSettings for the login. The body is passed to SetCurrentFolderAsync first,
        /// and the reply is awaited but not read.
        /// </summary>
        private async Task folderPropfind(MailFolder folder)
        {
            String body = "<?xml version=\"1.0\"?>" +
                "<a:propfind xmlns:a=\"DAV:\">" +
                "<a:prop>" +
                    "<a:href/>" +
                "</a:prop>" +
                "<a:prop>" +
                "<a:displayname/>" +
                "</a:prop>" +
                "</a:propfind>";

            await SetCurrentFolderAsync(body);

            byte[] nbody = System.Text.Encoding.UTF8.GetBytes(body);
            await SendWebDavRequestAsync(folder.folderId, "PROPFIND", "text/xml", connectionSettings.User, connectionSettings.Password, nbody, null);
        }

        /// <summary>
        /// Refreshes folder.folderId and folder.changeKey from a GetFolder reply. It works on a
        /// Copy() of connectionSettings and never assigns the field itself.
        /// </summary>
        private async Task folderGetEWSinfo(MailFolder folder)
        {
            AccountSettings newCredential = connectionSettings.Copy();

            string strServerUrl = BuildServerUrl(newCredential);
            string strFolderId = String.Format("<t:FolderId Id=\"{0}\"/>", SecurityElement.Escape(folder.folderId));
            string strRequest = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string strHeader = "";
            strRequest += BuildImpersonationHeader(newCredential, ref strHeader);
            strRequest = String.Concat(strRequest, "<s:Body><GetFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"><FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape><FolderIds>", strFolderId, "</FolderIds></GetFolder></s:Body></s:Envelope>");
            byte[] request = System.Text.Encoding.UTF8.GetBytes(strRequest);

            string strResponse = await SendEwsRequestAsync(strServerUrl, newCredential.User, newCredential.Password, newCredential.AuthType, request, strHeader);

            XmlDocument xmlResponse = new XmlDocument();
            xmlResponse.LoadXml(strResponse);

            PropertySet nsPropertySet = new PropertySet();
            nsPropertySet.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nsPropertySet.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nsPropertySet.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            IXmlNode documentNode = xmlResponse.DocumentElement;

            Boolean bNoError = false;

            IXmlNode responseCodeNode = documentNode.SelectSingleNodeNS(BuildResponsePath("GetFolder", "m:ResponseCode"), nsPropertySet);
            String strResponseCode = "NoError";

            if (responseCodeNode != null)
                strResponseCode = responseCodeNode.InnerText.Trim("\r\n \t".ToCharArray());

            if (String.Compare(strResponseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                bNoError = true;
            }

            if (bNoError == false) {
                IXmlNode messageTextNode = documentNode.SelectSingleNodeNS(BuildResponsePath("GetFolder", "m:MessageText"), nsPropertySet);
                String strMessage = "Server Error";

                if (messageTextNode != null)
                    strMessage = messageTextNode.InnerText;

                throw new MailException(strResponseCode, strMessage);
            }

            // Only the first Folder in the reply is read. A reply without one throws on the next
            // line when folderNode is dereferenced.
            IXmlNode folderNode = documentNode.SelectSingleNodeNS(BuildResponsePath("GetFolder", "m:Folders/t:Folder"), nsPropertySet);

            IXmlNode folderIdNode = folderNode.SelectSingleNodeNS("t:FolderId", nsPropertySet);
            String id = (folderIdNode.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
            String changeKey = (folderIdNode.Attributes.GetNamedItem("ChangeKey") as XmlAttribute).Value;
            // The passed-in object is the method's only output, and both its change key and its id
            // are replaced with the values the server returned.
            folder.changeKey = changeKey;
            folder.folderId = id;
        }

        /// <summary>
        /// Creates a folder over WebDAV in two steps: MKCOL at the new URL, then PROPFIND at that
        /// same URL to read back its display name and href. The result becomes a MailFolder
        /// attached under the parent, or added to mailInfoCache when there is no parent.
        /// </summary>
        private async Task<MailFolder> folderCreateChildFolderEx(MailFolder folder, string name)
        {
            String uri = BuildMailboxUrl(connectionSettings);

            String encodedFolderPath = "";

            if (folder != null) {
                // The name is appended straight after the parent's folderId with no separator
                // added. For example, folderId "A/Inbox/" and name "Reports" give
                // "A/Inbox/Reports/", so the parent id must already end in a slash.
                encodedFolderPath = folder.folderId;
                encodedFolderPath += name;
                encodedFolderPath += "/";
            }
            else {
                // A null parent places the folder at the top level: the BuildMailboxUrl result,
                // then "/", the name and a trailing "/".
                encodedFolderPath = uri;
                encodedFolderPath += "/";
                encodedFolderPath += name;
                encodedFolderPath += "/";
            }

            byte[] empty = null;
            // The MKCOL reply is not examined, and the PROPFIND below is what supplies the new
            // folder's data.
            await SendWebDavRequestAsync(encodedFolderPath, "MKCOL", "text/xml", connectionSettings.User, connectionSettings.Password, empty, null);

            String body2 = "<?xml version=\"1.0\"?>" +
                    "<a:propfind xmlns:a=\"DAV:\">" +
                        "<a:prop>" +
                            "<a:href/>" +
                        "</a:prop>" +
                        "<a:prop>" +
                            "<a:displayname/>" +
                        "</a:prop>" +
                    "</a:propfind>";

            await SetCurrentFolderAsync(body2);

            byte[] nbody2 = System.Text.Encoding.UTF8.GetBytes(body2);
            String strResponse = await SendWebDavRequestAsync(encodedFolderPath, "PROPFIND", "text/xml", connectionSettings.User, connectionSettings.Password, nbody2, null);

            XmlDocument xmlResponse = new XmlDocument();
            xmlResponse.LoadXml(strResponse);
            PropertySet namespacePropertySet = new PropertySet();
            namespacePropertySet.Add("a", "DAV:");
            // Only the first a:response is used. If it is missing, or lacks displayname or href,
            // the lines after it throw.
            IXmlNode responseNode = xmlResponse.DocumentElement.SelectSingleNodeNS("a:response", namespacePropertySet);

            String sDisplayName = responseNode.SelectSingleNodeNS("a:propstat/a:prop/a:displayname", namespacePropertySet).InnerText;
            String sHref = responseNode.SelectSingleNodeNS("a:propstat/a:prop/a:href", namespacePropertySet).InnerText;

            MailFolder subFolder = new MailFolder();

            // fullPath uses backslashes and path the same text with forward slashes. For example,
            // parent FullPath "Inbox" and display name "Reports" give fullPath "Inbox\Reports" and
            // path "Inbox/Reports".
            String strFullPath = "";
            if (folder != null)
                strFullPath = folder.FullPath;

            if (strFullPath.Length > 0)
                strFullPath += "\\";
            strFullPath += sDisplayName;

            subFolder.fullPath = strFullPath;
            subFolder.path = strFullPath.Replace('\\', '/');
            subFolder.name = sDisplayName;
            // The server's href becomes the folder id, so later WebDAV calls such as
            // folderPropfind address this folder by that URL.
            subFolder.folderId = sHref;

            // The parent's subFolders list must already exist for a child to be added to it.
            if (folder == null)
                mailInfoCache.Add(subFolder);
            else
                folder.subFolders.Add(subFolder);

            return subFolder;
        }

        /// <summary>
        /// Creates a folder with EWS CreateFolder under the mailbox root, the public folders root,
        /// or a given parent id. It decides whether the folder is public and attaches the result in
        /// memory.
        /// </summary>
        private async Task<MailFolder> folderCreateEWSSubFolder(MailFolder folder, string name)
        {
            AccountSettings newCredential = connectionSettings.Copy();
            string strServerUrl = BuildServerUrl(newCredential);

            String strParentFolderId = "";
            bool bPublicFolder = false;

            if (folder == null) {
                // A null parent makes connectionSettings take a fresh copy of the credential used
                // for this request.
                connectionSettings = newCredential.Copy();
                // With no parent, isLogoutPending being true sends the new folder to
                // publicfoldersroot instead of msgfolderroot.
                if (isLogoutPending) {
                    strParentFolderId = "<ParentFolderId><t:DistinguishedFolderId Id=\"publicfoldersroot\"/></ParentFolderId>";
                    bPublicFolder = true;
                }
                else if (newCredential.Alias.Length > 0)
                    strParentFolderId = "<ParentFolderId><t:DistinguishedFolderId Id=\"msgfolderroot\"><t:Mailbox><t:EmailAddress>" + SecurityElement.Escape(newCredential.Alias) + "</t:EmailAddress></t:Mailbox></t:DistinguishedFolderId></ParentFolderId>";
                else
                    strParentFolderId = "<ParentFolderId><t:DistinguishedFolderId Id=\"msgfolderroot\"/></ParentFolderId>";
            }
            else if (String.Compare(folder.FullPath, "ews_publicfoldersroot", StringComparison.OrdinalIgnoreCase) == 0) {
                // A parent whose FullPath equals "ews_publicfoldersroot", ignoring case, is
                // treated as the public folders root rather than addressed by its own id.
                strParentFolderId = "<ParentFolderId><t:DistinguishedFolderId Id=\"publicfoldersroot\"/></ParentFolderId>";
                bPublicFolder = true;
            }
            else
                strParentFolderId = string.Format("<ParentFolderId><t:FolderId Id=\"{0}\"/></ParentFolderId>", SecurityElement.Escape(folder.folderId));

            // The display name is escaped so characters such as '&' or '<' in it stay valid XML.
            String strName = String.Format("<t:DisplayName>{0}</t:DisplayName>", SecurityElement.Escape(name));

            string strRequest = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string strHeader = "";
            strRequest += BuildImpersonationHeader(newCredential, ref strHeader);

            // A folder created under a parent flagged EWSPublicFolder is also marked public. The
            // isLogoutPending branch repeats the value already set for the null-parent case.
            if (folder != null) {
                if (folder.EWSPublicFolder)
                    bPublicFolder = true;
            }
            else if (isLogoutPending)
                bPublicFolder = true;

            // Exactly one Folder element is sent, and the reply is read only for its first Folder.
            strRequest += "<s:Body><CreateFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">";
            strRequest += strParentFolderId;
            strRequest += "<Folders><t:Folder>";
            strRequest += strName;
            strRequest += "</t:Folder></Folders>";
            strRequest += "</CreateFolder>";
            strRequest += "</s:Body></s:Envelope>";

            byte[] request = System.Text.Encoding.UTF8.GetBytes(strRequest);
            string strResponse = await SendEwsRequestAsync(strServerUrl, newCredential.User, newCredential.Password, newCredential.AuthType, request, strHeader);

            XmlDocument xmlResponse = new XmlDocument();
            xmlResponse.LoadXml(strResponse);

            PropertySet nsPropertySet = new PropertySet();
            nsPropertySet.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            nsPropertySet.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            nsPropertySet.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

            IXmlNode documentNode = xmlResponse.DocumentElement;

            Boolean bNoError = false;

            IXmlNode responseCodeNode = documentNode.SelectSingleNodeNS(BuildResponsePath("CreateFolder", "m:ResponseCode"), nsPropertySet);
            String strResponseCode = "NoError";

            if (responseCodeNode != null)
                strResponseCode = responseCodeNode.InnerText.Trim("\r\n \t".ToCharArray());

            if (String.Compare(strResponseCode, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                bNoError = true;
            }

            if (bNoError == false) {
                IXmlNode messageTextNode = documentNode.SelectSingleNodeNS(BuildResponsePath("CreateFolder", "m:MessageText"), nsPropertySet);

                String strMessage = "Server Error";

                if (messageTextNode != null)
                    strMessage = messageTextNode.InnerText;

                throw new MailException(strResponseCode, strMessage);
            }

            IXmlNode folderNode = documentNode.SelectSingleNodeNS(BuildResponsePath("CreateFolder", "m:Folders/t:Folder"), nsPropertySet);

            // The requested name is kept rather than a name read from the reply. Only the Id
            // attribute is read, so changeKey is left unset on the new folder.
            String strFolderName = name;
            String id = (folderNode.SelectSingleNodeNS("t:FolderId", nsPropertySet).Attributes.GetNamedItem("Id") as XmlAttribute).Value;

            MailFolder subFolder = new MailFolder();

            String strFullPath = "";
            if (folder != null)
                strFullPath = folder.FullPath;

            // The path is built as in the WebDAV create. For example, parent "Inbox" and name
            // "Tasks" give fullPath "Inbox\Tasks" and path "Inbox/Tasks".
            if (strFullPath.Length > 0)
                strFullPath += "\\";
            strFullPath += strFolderName;

            subFolder.fullPath = strFullPath;
            subFolder.path = strFullPath.Replace('\\', '/');
            subFolder.name = strFolderName;
            subFolder.folderId = id;
            subFolder.isPublicFolder = bPublicFolder;

            // With a parent, the folder always joins that parent's subFolders. At the top level,
            // only non-public folders are added to mailInfoCache, and a public one is only
            // returned.
            if (folder != null)
                folder.subFolders.Add(subFolder);
            else if (!bPublicFolder)
                mailInfoCache.Add(subFolder);

            return subFolder;
        }
    }
}
