/*
 * Creates, looks up, lists and deletes mail folders on an Exchange-style server through two
 * protocols: SOAP requests to EWS, and the WebDAV verbs MKCOL, PROPFIND and DELETE. The EWS
 * methods share one pattern. They build a SOAP envelope whose header comes from BuildSoapHeader,
 * POST it with PostRequestAsync, parse the reply with the Windows XML DOM under the s/t/m
 * prefixes, and throw MailException unless the response code begins with NoError. New folders are
 * attached either to the parent's kx list or to publicFolders, and their path fields come from the
 * parent's FullPath plus the new name. Caller-supplied names, aliases and ids are put into request
 * XML through EncodeXmlText.
 */
namespace IxneVexMail {
    #pragma warning disable 108
    internal sealed partial class MailClient : global::IxneVexMail.MailClientBase {
        /// <summary>
        /// Sends one EWS CreateFolder request and returns a MailFolder built from the reply. The
        /// parent element is chosen in three ways. With no parent, it is publicfoldersroot when
        /// isDataStreamOpen is set; otherwise it is msgfolderroot, qualified with the Alias mailbox
        /// when Alias is non-empty. A parent whose FullPath equals ews_publicfoldersroot, ignoring
        /// case, targets publicfoldersroot. Any other parent is addressed by the id in its kz.
        /// </summary>
        private async global::System.Threading.Tasks.Task<global::IxneVexMail.MailFolder> CreateEwsFolderAsync(global::IxneVexMail.MailFolder parentFolder, string displayName) {
            // This copy supplies the URL, header, user, password and auth type for the whole
            // request.
            global::IxneVexMail.ClientSettings settings = mailServer.Copy();
            string url = BuildServiceUrl(settings);
            string parentXml = "";
            bool isPublic = false;
            if (parentFolder == null) {
                mailServer = settings.Copy();
                if (isDataStreamOpen) {
                    parentXml = "<ParentFolderId><t:DistinguishedFolderId Id=\"publicfoldersroot\"/></ParentFolderId>";
                    isPublic = true;
                } else if (settings.Alias.Length > 0) {
                    parentXml = string.Concat("<ParentFolderId><t:DistinguishedFolderId Id=\"msgfolderroot\"><t:Mailbox><t:EmailAddress>", EncodeXmlText(settings.Alias), "</t:EmailAddress></t:Mailbox></t:DistinguishedFolderId></ParentFolderId>");
                } else {
                    parentXml = "<ParentFolderId><t:DistinguishedFolderId Id=\"msgfolderroot\"/></ParentFolderId>";
                }
            } else if (string.Compare(parentFolder.FullPath, "ews_publicfoldersroot", global::System.StringComparison.OrdinalIgnoreCase) == 0) {
                parentXml = "<ParentFolderId><t:DistinguishedFolderId Id=\"publicfoldersroot\"/></ParentFolderId>";
                isPublic = true;
            } else {
                // Example: a parent whose kz is abc produces <t:FolderId Id="abc"/>. The id is
                // escaped first, so a double quote inside it becomes &quot; and cannot end the
                // attribute early.
                parentXml = string.Format("<ParentFolderId><t:FolderId Id=\"{0}\"/></ParentFolderId>", EncodeXmlText(parentFolder.kz));
            }
            string folderXml = string.Format("<t:DisplayName>{0}</t:DisplayName>", EncodeXmlText(displayName));
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string extraHeader = "";
            // BuildSoapHeader returns the header text and can also set extraHeader through ref,
            // which is then passed to PostRequestAsync along with the body.
            request += BuildSoapHeader(settings, ref extraHeader);
            // isPublic also becomes true when the parent itself is flagged EWSPublicFolder, or
            // when there is no parent and isDataStreamOpen is set, so a child of a public folder
            // carries the flag too.
            if (parentFolder != null) {
                if (parentFolder.EWSPublicFolder) {
                    isPublic = true;
                }
            } else if (isDataStreamOpen) {
                isPublic = true;
            }
            request = string.Concat(request, "<s:Body><CreateFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">", parentXml, "<Folders><t:Folder>", folderXml, "</t:Folder></Folders></CreateFolder></s:Body></s:Envelope>");
            byte[] body = global::System.Text.Encoding.UTF8.GetBytes(request);
            string response = await PostRequestAsync(url, settings.User, settings.Password, settings.AuthType, body, extraHeader);
            global::Windows.Data.Xml.Dom.XmlDocument document = new global::Windows.Data.Xml.Dom.XmlDocument();
            // LoadXml parses the whole reply, so a response that is not well-formed XML throws
            // here before any response code is checked.
            document.LoadXml(response);
            global::Windows.Foundation.Collections.PropertySet namespaces = new global::Windows.Foundation.Collections.PropertySet();
            namespaces.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            namespaces.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            namespaces.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            global::Windows.Data.Xml.Dom.IXmlNode root = document.DocumentElement;
            // BuildXPath combines the operation name with the relative path to locate the element
            // in the reply. A missing ResponseCode element leaves the default NoError and counts
            // as success.
            global::Windows.Data.Xml.Dom.IXmlNode node = root.SelectSingleNodeNS(BuildXPath("CreateFolder", "m:ResponseCode"), namespaces);
            string responseCode = "NoError";
            if (node != null) {
                responseCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }
            // Only the first seven characters are compared, ignoring case, so NoError and any code
            // that starts with it pass. A code such as ErrorFolderExists fails, and its
            // MessageText, or Server Error when absent, goes into the MailException.
            if (string.Compare(responseCode, 0, "NoError", 0, "NoError".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0) {
                node = root.SelectSingleNodeNS(BuildXPath("CreateFolder", "m:MessageText"), namespaces);
                string message = "Server Error";
                if (node != null) {
                    message = node.InnerText;
                }
                throw new global::IxneVexMail.MailException(responseCode, message);
            }
            // The new id is the Id attribute of t:FolderId under the first returned Folder; the
            // ChangeKey is not read here, unlike in GetFolderIdAsync.
            node = root.SelectSingleNodeNS(BuildXPath("CreateFolder", "m:Folders/t:Folder"), namespaces);
            string folderId = (node.SelectSingleNodeNS("t:FolderId", namespaces).Attributes.GetNamedItem("Id") as global::Windows.Data.Xml.Dom.XmlAttribute).Value;
            global::IxneVexMail.MailFolder folder = new global::IxneVexMail.MailFolder();
            // Example: parent FullPath Inbox and name Work give Inbox\Work in kt and Inbox/Work in
            // ku. With no parent or an empty parent path the name alone is used, with no leading
            // separator.
            string fullPath = "";
            if (parentFolder != null) {
                fullPath = parentFolder.FullPath;
            }
            if (fullPath.Length > 0) {
                fullPath += "\\";
            }
            fullPath += displayName;
            folder.kt = fullPath;
            folder.ku = fullPath.Replace('\\', '/');
            folder.ks = displayName;
            folder.kz = folderId;
            folder.lc = isPublic;
            // A folder with a parent is appended to the parent's kx list. A root folder goes into
            // publicFolders only when isPublic is false, so a root created under publicfoldersroot
            // is returned without being added to either list.
            if (parentFolder != null) {
                parentFolder.kx.Add(folder);
            } else if (!isPublic) {
                publicFolders.Add(folder);
            }
            return folder;
        }
        /// <summary>
        /// Refreshes a folder's identifiers with an EWS GetFolder call on the id currently in kz,
        /// using the same envelope and error handling as CreateEwsFolderAsync. On success the
        /// returned ChangeKey goes into la and the returned Id replaces kz; nothing else on the
        /// folder changes and nothing is returned.
        /// </summary>
        private async global::System.Threading.Tasks.Task GetFolderIdAsync(global::IxneVexMail.MailFolder folder) {
            global::IxneVexMail.ClientSettings settings = mailServer.Copy();
            string url = BuildServiceUrl(settings);
            // The id in kz is the only way the folder is named in this request, so it must already
            // be set.
            string folderIdXml = string.Format("<t:FolderId Id=\"{0}\"/>", EncodeXmlText(folder.kz));
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string extraHeader = "";
            request += BuildSoapHeader(settings, ref extraHeader);
            request = string.Concat(request, "<s:Body><GetFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"><FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape><FolderIds>", folderIdXml, "</FolderIds></GetFolder></s:Body></s:Envelope>");
            byte[] body = global::System.Text.Encoding.UTF8.GetBytes(request);
            string response = await PostRequestAsync(url, settings.User, settings.Password, settings.AuthType, body, extraHeader);
            global::Windows.Data.Xml.Dom.XmlDocument document = new global::Windows.Data.Xml.Dom.XmlDocument();
            document.LoadXml(response);
            global::Windows.Foundation.Collections.PropertySet namespaces = new global::Windows.Foundation.Collections.PropertySet();
            namespaces.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            namespaces.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            namespaces.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            global::Windows.Data.Xml.Dom.IXmlNode root = document.DocumentElement;
            global::Windows.Data.Xml.Dom.IXmlNode node = root.SelectSingleNodeNS(BuildXPath("GetFolder", "m:ResponseCode"), namespaces);
            string responseCode = "NoError";
            if (node != null) {
                responseCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }
            if (string.Compare(responseCode, 0, "NoError", 0, "NoError".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0) {
                node = root.SelectSingleNodeNS(BuildXPath("GetFolder", "m:MessageText"), namespaces);
                string message = "Server Error";
                if (node != null) {
                    message = node.InnerText;
                }
                throw new global::IxneVexMail.MailException(responseCode, message);
            }
            node = root.SelectSingleNodeNS(BuildXPath("GetFolder", "m:Folders/t:Folder"), namespaces);
            global::Windows.Data.Xml.Dom.IXmlNode idNode = node.SelectSingleNodeNS("t:FolderId", namespaces);
            string folderId = (idNode.Attributes.GetNamedItem("Id") as global::Windows.Data.Xml.Dom.XmlAttribute).Value;
            string changeKey = (idNode.Attributes.GetNamedItem("ChangeKey") as global::Windows.Data.Xml.Dom.XmlAttribute).Value;
            folder.la = changeKey;
            folder.kz = folderId;
        }
        /// <summary>
        /// Creates a folder over WebDAV with MKCOL, then reads it back with PROPFIND. The server's
        /// href and display name fill the new MailFolder, not the requested name.
        /// </summary>
        private async global::System.Threading.Tasks.Task<global::IxneVexMail.MailFolder> CreateWebDavFolderAsync(global::IxneVexMail.MailFolder parentFolder, string folderName) {
            string baseUrl = BuildExchangeUrl(mailServer);
            string folderUrl = "";
            // The child URL is the parent's kz with the name and a trailing slash appended
            // directly, with no separator inserted between them. At the root it is the
            // BuildExchangeUrl result, a slash, the name and a slash; for example, base B and name
            // Reports give B/Reports/.
            if (parentFolder != null) {
                folderUrl = parentFolder.kz;
                folderUrl += folderName;
                folderUrl += "/";
            } else {
                folderUrl = baseUrl;
                folderUrl += "/";
                folderUrl += folderName;
                folderUrl += "/";
            }
            byte[] body = null;
            // MKCOL is sent with no body and its response is discarded, so a failure reaches the
            // caller only if SendRequestAsync throws.
            await SendRequestAsync(folderUrl, "MKCOL", "text/xml", mailServer.User, mailServer.Password, body, null);
            string propfind = "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\"><a:prop><a:href/></a:prop><a:prop><a:displayname/></a:prop></a:propfind>";
            // AuthenticateAsync is awaited with the PROPFIND body before that request is sent;
            // ProbeWebDavFolderAsync follows the same order.
            await AuthenticateAsync(propfind);
            body = global::System.Text.Encoding.UTF8.GetBytes(propfind);
            string response = await SendRequestAsync(folderUrl, "PROPFIND", "text/xml", mailServer.User, mailServer.Password, body, null);
            global::Windows.Data.Xml.Dom.XmlDocument document = new global::Windows.Data.Xml.Dom.XmlDocument();
            document.LoadXml(response);
            global::Windows.Foundation.Collections.PropertySet namespaces = new global::Windows.Foundation.Collections.PropertySet();
            namespaces.Add("a", "DAV:");
            // Only the first a:response element is read; its displayname and href supply the
            // folder's name and location.
            global::Windows.Data.Xml.Dom.IXmlNode responseNode = document.DocumentElement.SelectSingleNodeNS("a:response", namespaces);
            string displayName = responseNode.SelectSingleNodeNS("a:propstat/a:prop/a:displayname", namespaces).InnerText;
            string href = responseNode.SelectSingleNodeNS("a:propstat/a:prop/a:href", namespaces).InnerText;
            global::IxneVexMail.MailFolder folder = new global::IxneVexMail.MailFolder();
            string fullPath = "";
            if (parentFolder != null) {
                fullPath = parentFolder.FullPath;
            }
            if (fullPath.Length > 0) {
                fullPath += "\\";
            }
            // Path fields are joined as in CreateEwsFolderAsync, backslash in kt and slash in ku,
            // but from the display name the server returned.
            fullPath += displayName;
            folder.kt = fullPath;
            folder.ku = fullPath.Replace('\\', '/');
            folder.ks = displayName;
            folder.kz = href;
            // Unlike the EWS path, every root folder created here goes into publicFolders, with no
            // check of a public flag.
            if (parentFolder == null) {
                publicFolders.Add(folder);
            } else {
                parentFolder.kx.Add(folder);
            }
            return folder;
        }
        /// <summary>
        /// Sends a PROPFIND for the URL in kz and ignores the reply. The folder object is not
        /// changed, so only an exception from the request reaches the caller.
        /// </summary>
        private async global::System.Threading.Tasks.Task ProbeWebDavFolderAsync(global::IxneVexMail.MailFolder folder) {
            string propfind = "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\"><a:prop><a:href/></a:prop><a:prop><a:displayname/></a:prop></a:propfind>";
            await AuthenticateAsync(propfind);
            byte[] body = global::System.Text.Encoding.UTF8.GetBytes(propfind);
            await SendRequestAsync(folder.kz, "PROPFIND", "text/xml", mailServer.User, mailServer.Password, body, null);
        }
        /// <summary>
        /// Lists the direct children of one folder with a shallow EWS FindFolder call and returns
        /// them as new MailFolder objects. A null parentFolderId means the mailbox root,
        /// msgfolderroot, qualified by the account's Alias when non-empty; otherwise the given id
        /// is the parent. The passed account, not a copy of mailServer, supplies the URL, header
        /// and credentials.
        /// </summary>
        private async global::System.Threading.Tasks.Task<global::System.Collections.Generic.List<global::IxneVexMail.MailFolder>> FindChildFoldersAsync(string parentFolderId, global::IxneVexMail.ClientSettings account, string parentPath) {
            string parentXml = "";
            if (parentFolderId == null) {
                // At the root, mailServer is overwritten with a copy of account, so later calls
                // that read mailServer use this account.
                mailServer = account.Copy();
                parentXml = "<ParentFolderIds>";
                if (account.Alias.Length > 0) {
                    parentXml += "<t:DistinguishedFolderId Id=\"msgfolderroot\">";
                    parentXml += string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", EncodeXmlText(account.Alias));
                    parentXml += "</t:DistinguishedFolderId></ParentFolderIds>";
                } else {
                    parentXml += "<t:DistinguishedFolderId Id=\"msgfolderroot\" />";
                    parentXml += "</ParentFolderIds>";
                }
            } else {
                parentXml = string.Format("<ParentFolderIds><t:FolderId Id=\"{0}\"/></ParentFolderIds>", EncodeXmlText(parentFolderId));
            }
            string url = BuildServiceUrl(account);
            string request = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
            string extraHeader = "";
            request += BuildSoapHeader(account, ref extraHeader);
            request = string.Concat(request, "<s:Body><FindFolder Traversal=\"Shallow\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>", parentXml, "</FindFolder></s:Body></s:Envelope>");
            byte[] body = global::System.Text.Encoding.UTF8.GetBytes(request);
            string response = await PostRequestAsync(url, account.User, account.Password, account.AuthType, body, extraHeader);
            global::Windows.Data.Xml.Dom.XmlDocument document = new global::Windows.Data.Xml.Dom.XmlDocument();
            document.LoadXml(response);
            global::Windows.Foundation.Collections.PropertySet namespaces = new global::Windows.Foundation.Collections.PropertySet();
            namespaces.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            namespaces.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            namespaces.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            global::Windows.Data.Xml.Dom.IXmlNode root = document.DocumentElement;
            global::Windows.Data.Xml.Dom.IXmlNode node = root.SelectSingleNodeNS(BuildXPath("FindFolder", "m:ResponseCode"), namespaces);
            string responseCode = "NoError";
            if (node != null) {
                responseCode = node.InnerText.Trim("\r\n \t".ToCharArray());
            }
            if (string.Compare(responseCode, 0, "NoError", 0, "NoError".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0) {
                node = root.SelectSingleNodeNS(BuildXPath("FindFolder", "m:MessageText"), namespaces);
                string message = "Server Error";
                if (node != null) {
                    message = node.InnerText;
                }
                throw new global::IxneVexMail.MailException(responseCode, message);
            }
            // Each t:Folder under RootFolder/Folders becomes one entry. When nothing matches, the
            // loop does not run and an empty list is returned.
            global::Windows.Data.Xml.Dom.XmlNodeList folderNodes = root.SelectNodesNS(BuildXPath("FindFolder", "m:RootFolder/t:Folders/t:Folder"), namespaces);
            int folderCount = folderNodes.Count;
            global::System.Collections.Generic.List<global::IxneVexMail.MailFolder> folders = new global::System.Collections.Generic.List<global::IxneVexMail.MailFolder>();
            for (int index = 0; index < folderCount; index++) {
                node = folderNodes[index];
                string displayName = node.SelectSingleNodeNS("t:DisplayName", namespaces).InnerText;
                global::Windows.Data.Xml.Dom.IXmlNode idNode = node.SelectSingleNodeNS("t:FolderId", namespaces);
                string folderId = (idNode.Attributes.GetNamedItem("Id") as global::Windows.Data.Xml.Dom.XmlAttribute).Value;
                string changeKey = (idNode.Attributes.GetNamedItem("ChangeKey") as global::Windows.Data.Xml.Dom.XmlAttribute).Value;
                // ChildFolderCount is read with int.Parse, so each folder in the reply must carry
                // that element with an integer value.
                int childFolderCount = int.Parse(node.SelectSingleNodeNS("t:ChildFolderCount", namespaces).InnerText);
                global::IxneVexMail.MailFolder folder = new global::IxneVexMail.MailFolder();
                // Paths here are joined with a forward slash and kt and ku are set equal. For
                // example, parentPath Inbox and name Work give Inbox/Work, and an empty parentPath
                // gives just Work.
                string fullPath = parentPath;
                if (fullPath.Length > 0) {
                    fullPath += "/";
                }
                fullPath += displayName;
                folder.kt = fullPath;
                folder.ku = fullPath;
                folder.ks = displayName;
                folder.kz = folderId;
                folder.la = changeKey;
                // Every folder found here gets lc set to false, whatever its parent was.
                folder.lc = false;
                // Only folders that report children trigger the further SearchMailItemsCoreAsync
                // call, whose result replaces kx. With zero children, kx stays as the freshly
                // constructed folder left it.
                if (childFolderCount > 0) {
                    folder.kx = await SearchMailItemsCoreAsync(account, fullPath, folderId, default(global::IxneVexMail.MailClient.MailFilter));
                }
                folders.Add(folder);
            }
            return folders;
        }
        /// <summary>
        /// Sends an HTTP DELETE with no body to the URL held in kz. It does not remove the folder
        /// from any parent kx list or from publicFolders.
        /// </summary>
        private async global::System.Threading.Tasks.Task DeleteWebDavFolderAsync(global::IxneVexMail.MailFolder folder) {
            await SendRequestAsync(folder.kz, "DELETE", "text/xml", mailServer.User, mailServer.Password, null, null);
        }
        /// <summary>
        /// Escapes the five XML special characters so display names, aliases and ids can be placed
        /// inside element text and double-quoted attributes in the requests built above.
        /// </summary>
        private static string EncodeXmlText(string value) {
            if (value == null) {
                return value;
            }
            // The ampersand must be replaced first; otherwise the ampersands in the entities added
            // afterwards would be escaped again. Example: a<b&c becomes a&lt;b&amp;c. A null value
            // is returned unchanged.
            return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;").Replace("'", "&apos;");
        }
    }
    #pragma warning restore 108
}
