/*
 * Lists, refreshes, creates and deletes mail folders over two protocols. SOAP requests
 * (FindFolder, GetFolder, CreateFolder) are built as strings, sent as UTF-8 through
 * AuthenticateAsync, and loaded into an XmlDocument; a ResponseCode other than NoError becomes a
 * ServerException before any folder data is read. WebDAV requests (PROPFIND, MKCOL, DELETE) go
 * through SendSoapAsync to the folder's URL. All methods take credentials from currentServer,
 * which the SOAP listing and root-level creation paths overwrite with a copy of the settings. New
 * folders are attached either to the parent's md list or to subscribedFolders.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;

using Windows.Data.Xml.Dom;
using Windows.Storage.Streams;

using IxneVexMail;
using Windows.Storage;
using System.Threading.Tasks;
using Windows.Foundation.Collections;

namespace IxneVexMail
{
    sealed partial class MailClient : ClientBase
    {
        /// <summary>
        /// Builds a folder tree one level per request and recurses for deeper levels. The traversal
        /// argument is not read in this body. Recursive calls pass the child's Id as referenceName,
        /// so only the first call, with a null referenceName, starts at the mailbox root.
        /// </summary>
        private async System.Threading.Tasks.Task<List<MailFolder>> ListMailsFilteredAsync(MailServer features, string referencePath, string referenceName, MailFilter traversal)
        {
            string traversalxml = "";
            // A null referenceName marks the top-level call, which also snapshots the settings
            // into currentServer for the other methods here.
            if (referenceName == null)
            {
                currentServer = features.Copy();
                traversalxml = "<ParentFolderIds>";

                // With a non-empty Alias, the root is named inside a Mailbox element carrying that
                // address instead of as the bare distinguished root.
                if (features.Alias.Length > 0)
                {
                    traversalxml += "<t:DistinguishedFolderId Id=\"msgfolderroot\">";
                    traversalxml += string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>",
                        features.Alias);
                    traversalxml += "</t:DistinguishedFolderId></ParentFolderIds>";
                }
                else
                {
                    traversalxml += "<t:DistinguishedFolderId Id=\"msgfolderroot\" />";
                    traversalxml += "</ParentFolderIds>";
                }
            }
            else
            {
                // For nested calls, referenceName is inserted as the FolderId Id, so it must be a
                // server folder Id and not a display path.
                traversalxml = string.Format("<ParentFolderIds><t:FolderId Id=\"{0}\"/></ParentFolderIds>",
                   referenceName);
            }

            string url = MailClient.BuildServiceUrl(features);

            // Shallow traversal returns only direct children; deeper levels come from the
            // recursive call further down, which sends one request per folder that has children.
            string soapend = 
                @"<?xml version=""1.0"" encoding=""utf-8""?>" +
                @"<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/""" +
                @" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">" +
                @"<soap:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/></soap:Header>" +
                @"<soap:Body><FindFolder Traversal=""Shallow"" " +
                @"xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages"">" +
                @"<FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>" + traversalxml + @"</FindFolder>" +
                @"</soap:Body></soap:Envelope>";

            byte[] bufend = Encoding.UTF8.GetBytes(soapend);

            // The UTF-8 body is sent with the user's credentials, and the returned text is parsed
            // as the SOAP reply.
            string xml = await AuthenticateAsync(url, features.User, features.Password, bufend);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            // These prefixes must match the ones used in the XPath strings from
            // BuildSoapResponsePath and in the child lookups below.
            PropertySet ns = new PropertySet();
            ns.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ns.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            IXmlNode root = doc.DocumentElement;
            IXmlNode node = root.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("FindFolder", "m:ResponseCode"), ns);

            // A reply with no ResponseCode element is treated as success.
            string respcode = "NoError";
            if (node != null)
                respcode = node.InnerText.Trim(new char[] { '\r', '\n', ' ', '\t' });

            // Only the first seven characters are compared, ignoring case, so "noerror" passes,
            // while any code shorter than "NoError" fails.
            if (string.Compare(respcode, 0, "NoError", 0, "NoError".Length,
                StringComparison.OrdinalIgnoreCase) != 0)
            {
                // The server's MessageText becomes the exception description; if it is absent, the
                // generic "Server Error" text is used.
                node = root.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("FindFolder", "m:MessageText"), ns);

                string desc = "Server Error";

                if (node != null)
                    desc = node.InnerText;

                throw new ServerException(respcode, desc);
            }

            IReadOnlyList<IXmlNode> childnodes = root.SelectNodesNS(
                MailClient.BuildSoapResponsePath("FindFolder", "m:RootFolder/t:Folders/t:Folder"), ns);

            int count = childnodes.Count;

            List<MailFolder> folders = new List<MailFolder>();

            for (int i = 0; i < count; i++)
            {
                IXmlNode childnode = childnodes[i];
                string displayname =
                    childnode.SelectSingleNodeNS("t:DisplayName", ns).InnerText;

                IXmlNode folderidnode = childnode.SelectSingleNodeNS("t:FolderId", ns);
                string folderId = (folderidnode.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
                string changeKey = (folderidnode.Attributes.GetNamedItem("ChangeKey") as
                    XmlAttribute).Value;

                // ChildFolderCount decides whether this folder is expanded recursively; a value of
                // 0 leaves md unset.
                int childCount = int.Parse(
                    childnode.SelectSingleNodeNS("t:ChildFolderCount", ns).InnerText);

                MailFolder folder = new MailFolder();

                // Paths are joined with "/": a referencePath of "" with display name "Inbox" gives
                // "Inbox", and a referencePath of "Inbox" with "Work" gives "Inbox/Work".
                string foldername = referencePath;
                if (foldername.Length > 0)
                    foldername += "/";
                foldername += displayname;

                // Folders found by listing get the same slash path in lz and ma, and mi is always
                // false.
                folder.lz = foldername;
                folder.ma = folder.lz;
                folder.ly = displayname;
                folder.mf = folderId;
                folder.mg = changeKey;
                folder.mi = false;

                if (childCount > 0)
                {
                    // The recursive call passes this folder's path and Id, and it is awaited
                    // before the next sibling is processed, so requests run one at a time.
                    folder.md = await ListMailsFilteredAsync(features, foldername, folderId, 0);
                }

                folders.Add(folder);
            }

            return folders;
        }

        /// <summary>
        /// Sends a PROPFIND for href and displayname to the URL held in mf. The reply is not
        /// parsed, so no field of the folder changes here.
        /// </summary>
        private async System.Threading.Tasks.Task DavRefreshFolderAsync(MailFolder folder)
        {
            string sXml = "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\">" +
                            "<a:prop><a:href/></a:prop>" +
                            "<a:prop><a:displayname/></a:prop></a:propfind>";
            await SendLineAsync(sXml);
            byte[] sRequestData = Encoding.UTF8.GetBytes(sXml);
            await SendSoapAsync(folder.mf, "PROPFIND", "text/xml", currentServer.User, currentServer.Password, sRequestData, null);
        }

        /// <summary>
        /// Re-reads one folder by Id with GetFolder and copies the returned Id and ChangeKey back
        /// into the folder, so later requests use the server's current values.
        /// </summary>
        private async System.Threading.Tasks.Task EwsRefreshFolderAsync(MailFolder folder)
        {
            MailServer features = currentServer.Copy();
            string url = MailClient.BuildServiceUrl(features);

            string soapend =
               @"<?xml version=""1.0"" encoding=""utf-8""?>" +
               @"<soap:Envelope xmlns:soap=""http://schemas.xmlsoap.org/soap/envelope/""" +
               @" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">" +
               @"<soap:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/></soap:Header>" +
               @"<soap:Body><GetFolder xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages""" +
               @" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">" +
               @"<FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>" +
               @"<FolderIds>" +
                    "<t:FolderId Id=\"" + folder.mf + "\"/>" +
               @"</FolderIds>" +
               @"</GetFolder></soap:Body></soap:Envelope>";

            byte[] bufend = Encoding.UTF8.GetBytes(soapend);

            string xml = await AuthenticateAsync(url, features.User, features.Password, bufend);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            PropertySet ns = new PropertySet();
            ns.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ns.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            IXmlNode root = doc.DocumentElement;
            IXmlNode node = root.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("GetFolder", "m:ResponseCode"), ns);

            string respcode = "NoError";
            if (node != null)
                respcode = node.InnerText.Trim(new char[] { '\r', '\n', ' ', '\t' });

            if (string.Compare(respcode, 0, "NoError", 0, "NoError".Length,
                StringComparison.OrdinalIgnoreCase) != 0)
            {
                node = root.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("GetFolder", "m:MessageText"), ns);

                string desc = "Server Error";

                if (node != null)
                    desc = node.InnerText;

                throw new ServerException(respcode, desc);
            }

            // Only the first Folder element in the reply is read.
            node = root.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("GetFolder", "m:Folders/t:Folder"), ns);
            IXmlNode folderidnode = node.SelectSingleNodeNS("t:FolderId", ns);

            string folderId = (folderidnode.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
            string changeKey = (folderidnode.Attributes.GetNamedItem("ChangeKey") as
                XmlAttribute).Value;

            folder.mg = changeKey;
            folder.mf = folderId;
        }

        /// <summary>
        /// Creates a WebDAV collection with MKCOL and then reads it back with PROPFIND. The target
        /// is the mailbox base URL plus "/" plus the name plus "/" at root level. Under a parent,
        /// it is the parent's mf with the name and "/" appended, so mf is expected to end with "/".
        /// For example, base "B" and name "Docs" give "B/Docs/".
        /// </summary>
        private async System.Threading.Tasks.Task<MailFolder> DavCreateFolderAsync(MailFolder parentFolder, string name)
        {
            string tgtName = "";

            string basedir = MailClient.BuildMailboxUrl(currentServer);

            if (parentFolder == null)
            {
                tgtName = basedir;
                tgtName += "/";
                tgtName += name;
                tgtName += "/";
            }
            else
            {
                tgtName = parentFolder.mf;
                tgtName += name;
                tgtName += "/";
            }

            byte[] bufcreate = null;
            // MKCOL is sent without a body.
            string respcom = await SendSoapAsync(tgtName, "MKCOL", "text/xml", currentServer.User, currentServer.Password, bufcreate, null);

            string soap = "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\">" +
                            "<a:prop><a:href/></a:prop>" +
                            "<a:prop><a:displayname/></a:prop></a:propfind>";
            await SendLineAsync(soap);

            bufcreate = Encoding.UTF8.GetBytes(soap);
            string respxml = await SendSoapAsync(tgtName, "PROPFIND", "text/xml", currentServer.User, currentServer.Password, bufcreate, null);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(respxml);

            PropertySet ns = new PropertySet();
            ns.Add("a", "DAV:");

            IXmlNode node = doc.DocumentElement;

            // The first DAV response element describes the new collection; its displayname and
            // href become the folder's name and mf.
            IXmlNode folderNode = node.SelectSingleNodeNS(
                "a:response", ns);

            string displayname = ((IXmlNodeSerializer)((IXmlNodeSelector)folderNode).SelectSingleNodeNS(
                "a:propstat/a:prop/a:displayname", ns)).InnerText;
            string mailbox = ((IXmlNodeSerializer)((IXmlNodeSelector)folderNode).SelectSingleNodeNS(
                "a:propstat/a:prop/a:href", ns)).InnerText;

            MailFolder folder = new MailFolder();

            // Created folders use "\" in lz and "/" in ma: a parent FullPath of "Inbox" and a
            // display name of "Docs" give "Inbox\Docs" and "Inbox/Docs".
            string foldername = "";
            if (parentFolder != null)
                foldername = parentFolder.FullPath;

            if (foldername.Length > 0)
                foldername += "\\";

            foldername += displayname;

            folder.lz = foldername;
            folder.ma = foldername.Replace(@"\", @"/");
            folder.ly = displayname;
            folder.mf = mailbox;

            // Root-level folders are added to subscribedFolders; others go into the parent's md
            // list, which must already exist.
            if (parentFolder == null)
                subscribedFolders.Add(folder);
            else
                parentFolder.md.Add(folder);

            return folder;
        }

        /// <summary>
        /// Creates a folder with CreateFolder, picking the parent element by case. With no parent,
        /// an authenticated session uses the public folders root, a non-empty Alias uses that
        /// mailbox's message root, and otherwise the default message root is used. With a parent, a
        /// FullPath of "ews_publicfoldersroot" (any case) maps to the public root; any other parent
        /// is addressed by its mf Id.
        /// </summary>
        private async System.Threading.Tasks.Task<MailFolder> EwsCreateFolderAsync(MailFolder parentFolder, string name)
        {
            MailServer features = currentServer.Copy();
            // Despite its name, this variable holds the service URL that the request is posted to.
            string xml = MailClient.BuildServiceUrl(features);

            string xmlParentFolder = "";
            bool isInPublicFolder = false;
            if (parentFolder == null)
            {
                currentServer = features.Copy();
                if (isAuthenticated)
                {
                    xmlParentFolder = "<ParentFolderId><t:DistinguishedFolderId Id=\"publicfoldersroot\"/></ParentFolderId>";
                    isInPublicFolder = true;
                }
                else if (features.Alias.Length > 0)
                {
                    xmlParentFolder = @"<ParentFolderId><t:DistinguishedFolderId Id=""msgfolderroot""><t:Mailbox><t:EmailAddress>" +
                        features.Alias +
                        @"</t:EmailAddress></t:Mailbox></t:DistinguishedFolderId></ParentFolderId>";
                }
                else
                {
                    xmlParentFolder = "<ParentFolderId><t:DistinguishedFolderId Id=\"msgfolderroot\"/></ParentFolderId>";
                }
            }
            else
            {
                if (string.Compare(parentFolder.FullPath, "ews_publicfoldersroot",
                    StringComparison.OrdinalIgnoreCase) == 0)
                {
                    xmlParentFolder = "<ParentFolderId><t:DistinguishedFolderId Id=\"publicfoldersroot\"/></ParentFolderId>";
                    isInPublicFolder = true;
                }
                else
                {
                    xmlParentFolder = string.Format("<ParentFolderId><t:FolderId Id=\"{0}\"/></ParentFolderId>",
                        parentFolder.mf);
                }
            }

            // The name is HTML-encoded so markup characters cannot break the request: "A&B" is
            // sent as "A&amp;B".
            string xmlDispName = string.Format("<t:DisplayName>{0}</t:DisplayName>", WebUtility.HtmlEncode(name));

            string soapend = @"<?xml version=""1.0"" encoding=""utf-8""?>" +
                                 @"<s:Envelope xmlns:s=""http://schemas.xmlsoap.org/soap/envelope/""" +
                                 @" xmlns:t=""http://schemas.microsoft.com/exchange/services/2006/types"">" +
                                 @"<s:Header><t:RequestServerVersion Version=""Exchange2007_SP1""/></s:Header>";

            // A folder is marked public when its parent is flagged EWSPublicFolder or when it sits
            // at the root of an authenticated session, in addition to the public-root cases chosen
            // above.
            if (parentFolder != null)
            {
                if (parentFolder.EWSPublicFolder)
                {
                    isInPublicFolder = true;
                }
            }
            else if (isAuthenticated)
            {
                isInPublicFolder = true;
            }

            // The parent element must come before Folders inside CreateFolder; the display name is
            // the only property sent.
            soapend += @"<s:Body><CreateFolder xmlns=""http://schemas.microsoft.com/exchange/services/2006/messages"">" +
                xmlParentFolder + "<Folders><t:Folder>" + xmlDispName +
                "</t:Folder></Folders></CreateFolder></s:Body></s:Envelope>";

            byte[] bufend = Encoding.UTF8.GetBytes(soapend);
            string strxml = await AuthenticateAsync(xml, features.User, features.Password, bufend);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(strxml);

            PropertySet ns = new PropertySet();
            ns.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
            ns.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            ns.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
            IXmlNode root = doc.DocumentElement;
            IXmlNode node = root.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("CreateFolder", "m:ResponseCode"), ns);

            string respcode = "NoError";
            if (node != null)
                respcode = node.InnerText.Trim(new char[] { '\r', '\n', ' ', '\t' });

            if (string.Compare(respcode, 0, "NoError", 0, "NoError".Length,
                StringComparison.OrdinalIgnoreCase) != 0)
            {
                node = root.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("CreateFolder", "m:MessageText"), ns);

                string desc = "Server Error";

                if (node != null)
                    desc = node.InnerText;

                throw new ServerException(respcode, desc);
            }

            node = root.SelectSingleNodeNS(MailClient.BuildSoapResponsePath("CreateFolder", "m:Folders/t:Folder"), ns);

            // The display name comes from the argument, not the reply; only the new Id is read
            // back, and no ChangeKey is stored here.
            string displayname = name;

            IXmlNode folderidnode = node.SelectSingleNodeNS("t:FolderId", ns);

            string folderId = (folderidnode.Attributes.GetNamedItem("Id") as XmlAttribute).Value;

            MailFolder folder = new MailFolder();

            string foldername = "";
            if (parentFolder != null)
                foldername = parentFolder.FullPath;

            if (foldername.Length > 0)
                foldername += "\\";

            foldername += displayname;

            folder.lz = foldername;
            folder.ma = foldername.Replace(@"\", @"/");
            folder.ly = displayname;
            folder.mf = folderId;

            folder.mi = isInPublicFolder;

            if (parentFolder != null)
            {
                parentFolder.md.Add(folder);
            }
            else
            {
                // A new root-level public folder is returned but not added to subscribedFolders.
                if (!isInPublicFolder)
                    subscribedFolders.Add(folder);
            }

            return folder;
        }

        /// <summary>
        /// Sends DELETE with no body to the URL in mf; no local folder list is changed here.
        /// </summary>
        private async System.Threading.Tasks.Task DavDeleteFolderAsync(MailFolder folder)
        {
            await SendSoapAsync(folder.mf, "DELETE", "text/xml", currentServer.User, currentServer.Password, null, null);
        }
    }
}
