/*
 * Builds SOAP request strings for Exchange Web Services folder and notification operations:
 * pull-subscribing to new-mail events, polling and cancelling that subscription, and getting,
 * finding, creating, renaming and deleting folders. Every method follows one pattern: a
 * StringBuilder receives EWSStandardRequest.GetXmlHead for the server's EWS version, then
 * XmlSoapHead, then an operation-specific body, then XmlSoapEnd, and the finished string is
 * returned. No state is kept between calls. The MailServer supplies the version and, where used,
 * the Alias. A non-empty Alias puts distinguished folders inside that address's mailbox through a
 * t:Mailbox element; an empty one leaves out the mailbox.
 */
using System;
using System.Text;

namespace IxneVexMail
{
    internal class EWSRequest
    {
        /// <summary>
        /// Polls a pull subscription. Per EWS, the subscription id comes from a Subscribe response
        /// and the watermark from the latest response, so each poll resumes where the last one
        /// stopped. Both strings are copied into the body exactly as given.
        /// </summary>
        public static string CreateGetEvents(MailServer oServer, string subscriptionId, string watermark)
        {

            StringBuilder xml = new StringBuilder();

            xml.Append(EWSStandardRequest.GetXmlHead(oServer.GetEWSVersion(), false));

            xml.Append(EWSStandardRequest.XmlSoapHead);

            xml.Append("<GetEvents xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">"
                 + "<SubscriptionId>" + subscriptionId + "</SubscriptionId>"
                 + "<Watermark>" + watermark + "</Watermark>"
                 + "</GetEvents>");

            xml.Append(EWSStandardRequest.XmlSoapEnd);

            return xml.ToString();
        }

        /// <summary>
        /// Ends the pull subscription named by subscriptionId, with the same head and envelope as
        /// the other requests.
        /// </summary>
        public static string CreateUnSubscribe(MailServer oServer, string subscriptionId)
        {

            StringBuilder xml = new StringBuilder();

            xml.Append(EWSStandardRequest.GetXmlHead(oServer.GetEWSVersion(), false));

            xml.Append(EWSStandardRequest.XmlSoapHead);

            xml.Append("<Unsubscribe xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">"
                 + "<SubscriptionId>" + subscriptionId + "</SubscriptionId>"
                 + "</Unsubscribe>");

            xml.Append(EWSStandardRequest.XmlSoapEnd);

            return xml.ToString();
        }

        /// <summary>
        /// Creates a pull subscription that asks only for NewMailEvent on a single folder. The
        /// timeout is written as a plain integer, which EWS reads as minutes.
        /// </summary>
        public static string CreateSubscribe(MailServer oServer, string mailboxId, int timeout)
        {

            StringBuilder xml = new StringBuilder();

            xml.Append(EWSStandardRequest.GetXmlHead(oServer.GetEWSVersion(), false));

            xml.Append(EWSStandardRequest.XmlSoapHead);

            xml.Append("<Subscribe xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");

            xml.Append("<PullSubscriptionRequest>");

            // String.Compare with ignoreCase true returns 0 on a match, so "Inbox" or "INBOX"
            // takes the distinguished-folder branch. Any other value, including null, is used as a
            // raw EWS folder id. A null id is formatted as an empty Id attribute.
            if (String.Compare(mailboxId, "inbox", true) == 0)
            {
                // Alias must not be null here, since reading Length on null throws before any body
                // is written.
                if (oServer.Alias.Length > 0)
                {
                    xml.Append("<t:FolderIds><t:DistinguishedFolderId Id=\"inbox\">" +
                    String.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", oServer.Alias) +
                    "</t:DistinguishedFolderId></t:FolderIds>");
                }
                else
                {
                    xml.Append("<t:FolderIds><t:DistinguishedFolderId Id=\"inbox\" /></t:FolderIds>");
                }
            }
            else
            {
                xml.Append(String.Format("<t:FolderIds><t:FolderId Id=\"{0}\"/></t:FolderIds>", mailboxId));
            }

            // With timeout 30 this produces <t:Timeout>30</t:Timeout>, which closes both
            // PullSubscriptionRequest and Subscribe.
            xml.Append("<t:EventTypes><t:EventType>NewMailEvent</t:EventType></t:EventTypes>" + String.Format("<t:Timeout>{0}</t:Timeout>", timeout)
                + "</PullSubscriptionRequest></Subscribe>");

            xml.Append(EWSStandardRequest.XmlSoapEnd);

            return xml.ToString();
        }

        /// <summary>
        /// Renames a folder with a SetFolderField update on folder:DisplayName. EWS compares the
        /// ChangeKey sent with the folder's current one, so a folder object read before another
        /// change gets its update rejected.
        /// </summary>
        public static string CreateUpdateFolder(MailServer oServer, Imap4Folder oFolder, string displayName)
        {

            StringBuilder xml = new StringBuilder();

            xml.Append(EWSStandardRequest.GetXmlHead(oServer.GetEWSVersion(), false));

            xml.Append(EWSStandardRequest.XmlSoapHead);


            // The t prefix is bound on this element, so the t: elements in the FolderChange below
            // resolve within the body itself.
            xml.Append("<UpdateFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">"
                 + "<FolderChanges>"
                 );

            // UID and ChangeKey together identify the exact folder version being renamed, and
            // displayName is inserted as given.
            xml.Append("<t:FolderChange>"
                                 + String.Format("<t:FolderId Id=\"{0}\" ChangeKey=\"{1}\" />",
                                 oFolder.UID, oFolder.ChangeKey)
                                 + "<t:Updates><t:SetFolderField><t:FieldURI FieldURI=\"folder:DisplayName\"/><t:Folder>"
                                 + String.Format("<t:DisplayName>{0}</t:DisplayName>", displayName)
                                 + "</t:Folder></t:SetFolderField></t:Updates></t:FolderChange>"
                                 );

            xml.Append("</FolderChanges>"
            + "</UpdateFolder>");

            xml.Append(EWSStandardRequest.XmlSoapEnd);

            return xml.ToString();
        }

        /// <summary>
        /// Fetches one folder with the Default shape. It uses the same inbox rule as
        /// CreateSubscribe: a case-insensitive "inbox" becomes the distinguished inbox, scoped by
        /// Alias when set, and any other value is a raw folder id.
        /// </summary>
        public static string CreateGetFolder(MailServer oServer, string folderID)
        {
            StringBuilder xml = new StringBuilder();

            xml.Append(EWSStandardRequest.GetXmlHead(oServer.GetEWSVersion(), false));

            xml.Append(EWSStandardRequest.XmlSoapHead);

            xml.Append("<GetFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>");

            xml.Append("<FolderIds>");

            if (String.Compare(folderID, "inbox", true) == 0)
            {
                if (oServer.Alias.Length > 0)
                {
                    xml.Append("<t:DistinguishedFolderId Id=\"inbox\">" +
                    String.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", oServer.Alias) +
                    "</t:DistinguishedFolderId>");
                }
                else
                {
                    xml.Append("<t:DistinguishedFolderId Id=\"inbox\" />");
                }
            }
            else
            {
                xml.Append(String.Format("<t:FolderId Id=\"{0}\"/>", folderID));
            }

            xml.Append("</FolderIds>");
            xml.Append("</GetFolder>");


            xml.Append(EWSStandardRequest.XmlSoapEnd);

            return xml.ToString();
        }

        /// <summary>
        /// A Deep traversal from msgfolderroot returns every folder under the mailbox root in one
        /// flat list. Requesting ParentFolderId as an additional property lets each result be
        /// linked back to its parent to rebuild the tree.
        /// </summary>
        public static string CreateFindRootFolder(MailServer oServer)
        {
            StringBuilder xml = new StringBuilder();

            xml.Append(EWSStandardRequest.GetXmlHead(oServer.GetEWSVersion(), false));

            xml.Append(EWSStandardRequest.XmlSoapHead);

            xml.Append("<FindFolder Traversal=\"Deep\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape><t:AdditionalProperties><t:FieldURI FieldURI=\"folder:ParentFolderId\" /></t:AdditionalProperties></FolderShape>");

            xml.Append("<ParentFolderIds>");
            // With an Alias the root of that address's mailbox is searched; otherwise the root is
            // given with no mailbox.
            if (oServer.Alias.Length > 0)
            {
                xml.Append("<t:DistinguishedFolderId Id=\"msgfolderroot\">" +
                    String.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", oServer.Alias) +
                    "</t:DistinguishedFolderId>");
            }
            else
            {
                xml.Append("<t:DistinguishedFolderId Id=\"msgfolderroot\" />");
            }

            xml.Append("</ParentFolderIds>");

            xml.Append("</FindFolder>");

            xml.Append(EWSStandardRequest.XmlSoapEnd);

            return xml.ToString();

        }

        /// <summary>
        /// A Shallow traversal lists only the direct children of one public folder. Walking deeper
        /// needs a further call per child id. No Alias is applied in this request.
        /// </summary>
        public static string CreateFindPublicFolder(MailServer oServer, string folderId)
        {
            StringBuilder xml = new StringBuilder();

            xml.Append(EWSStandardRequest.GetXmlHead(oServer.GetEWSVersion(), false));

            xml.Append(EWSStandardRequest.XmlSoapHead);

            xml.Append("<FindFolder Traversal=\"Shallow\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape><t:AdditionalProperties><t:FieldURI FieldURI=\"folder:ParentFolderId\" /></t:AdditionalProperties></FolderShape>");

            xml.Append("<ParentFolderIds>");

            // A null or empty folderId starts at the public folders root. Any other value is taken
            // as the id of the public folder to list.
            if (String.IsNullOrEmpty(folderId))
            {
                xml.Append("<t:DistinguishedFolderId Id=\"publicfoldersroot\"/>");
            }
            else
            {
                xml.Append(String.Format("<t:FolderId Id=\"{0}\"/>", folderId));
            }

            xml.Append("</ParentFolderIds>");

            xml.Append("</FindFolder>");

            xml.Append(EWSStandardRequest.XmlSoapEnd);

            return xml.ToString();
        }

        /// <summary>
        /// HardDelete makes EWS remove the folder permanently instead of moving it to Deleted
        /// Items. Only the folder's UID is sent, with no ChangeKey.
        /// </summary>
        public static string CreateDeleteFolder(MailServer oServer, Imap4Folder oFolder)
        {

            StringBuilder xml = new StringBuilder();

            xml.Append(EWSStandardRequest.GetXmlHead(oServer.GetEWSVersion(), false));

            xml.Append(EWSStandardRequest.XmlSoapHead);

            // The t namespace is declared here as in CreateUpdateFolder, so the t:FolderId
            // appended next is bound inside the body.
            xml.Append("<DeleteFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"  DeleteType=\"HardDelete\" >");

            xml.Append(
            String.Format("<FolderIds><t:FolderId Id=\"{0}\" /></FolderIds>",
                                 oFolder.UID)
                                 );
            xml.Append("</DeleteFolder>");

            xml.Append(EWSStandardRequest.XmlSoapEnd);

            return xml.ToString();

        }

        /// <summary>
        /// Creates one subfolder named displayName. The parent is chosen by the parent folder's
        /// FullPath rather than its UID when it matches one of two marker values.
        /// </summary>
        public static string CreateCreateFolder(MailServer oServer, Imap4Folder oParentFolder, string displayName)
        {
            StringBuilder xml = new StringBuilder();

            xml.Append(EWSStandardRequest.GetXmlHead(oServer.GetEWSVersion(), false));

            xml.Append(EWSStandardRequest.XmlSoapHead);

            xml.Append("<CreateFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");

            // FullPath "ews_publicfoldersroot" or "ews_msgfolderroot", compared
            // case-insensitively, selects the matching distinguished root. Any other path, null
            // included, falls through to the parent's UID.
            if (String.Compare(oParentFolder.FullPath, "ews_publicfoldersroot", true) == 0)
            {
                xml.Append("<ParentFolderId><t:DistinguishedFolderId Id=\"publicfoldersroot\"/></ParentFolderId>");
            }
            else if (String.Compare(oParentFolder.FullPath, "ews_msgfolderroot", true) == 0)
            {
                // Only the mailbox root honours Alias; the public folders root above is sent
                // without a mailbox.
                if (oServer.Alias.Length > 0)
                {
                    xml.Append("<ParentFolderId><t:DistinguishedFolderId Id=\"msgfolderroot\"><t:Mailbox><t:EmailAddress>" +
                        oServer.Alias + "</t:EmailAddress></t:Mailbox></t:DistinguishedFolderId></ParentFolderId>");
                }
                else
                {
                    xml.Append("<ParentFolderId><t:DistinguishedFolderId Id=\"msgfolderroot\"/></ParentFolderId>");
                }
            }
            else
            {
                xml.Append(String.Format("<ParentFolderId><t:FolderId Id=\"{0}\"/></ParentFolderId>", oParentFolder.UID));
            }

            // The new folder carries only a display name, inserted as given, so EWS applies its
            // defaults for the other folder properties.
            xml.Append(String.Format("<Folders><t:Folder><t:DisplayName>{0}</t:DisplayName></t:Folder></Folders>", displayName));
            xml.Append("</CreateFolder>");

            xml.Append(EWSStandardRequest.XmlSoapEnd);

            return xml.ToString();
        }
    }
}
