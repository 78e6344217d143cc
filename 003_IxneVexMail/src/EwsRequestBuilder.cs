/// <summary>
/// Every builder emits the same order: the EwsSoapEnvelope.BuildHeader header for this server, then BodyStart, the
/// operation element, then BodyEnd. The operation must sit between the last two.
/// </summary>
internal partial class EwsRequestBuilder {
    /// <summary>
    /// Builds a GetEvents request that polls a pull subscription. The subscription id and watermark
    /// are escaped. A null value becomes null, which string concatenation renders as an empty
    /// element.
    /// </summary>
    public static string BuildGetEvents(IxneVexMail.MailServer mailServer, string subscriptionId, string watermark) {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        // The header takes the server's EWS version from GetEwsVersion, so each request matches
        // what that server was set to speak; every builder in this class passes false here.
        sb.Append(EwsSoapEnvelope.BuildHeader(mailServer.GetEwsVersion(), false));
        sb.Append(EwsSoapEnvelope.BodyStart);
        sb.Append("<GetEvents xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><SubscriptionId>" + EscapeXml(subscriptionId) + "</SubscriptionId><Watermark>" + EscapeXml(watermark) + "</Watermark></GetEvents>");
        sb.Append(EwsSoapEnvelope.BodyEnd);
        return sb.ToString();
    }

    /// <summary>
    /// Builds an Unsubscribe request for one subscription id, wrapped in the same header and body
    /// as every other builder.
    /// </summary>
    public static string BuildUnsubscribe(IxneVexMail.MailServer mailServer, string subscriptionId) {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(EwsSoapEnvelope.BuildHeader(mailServer.GetEwsVersion(), false));
        sb.Append(EwsSoapEnvelope.BodyStart);
        sb.Append("<Unsubscribe xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><SubscriptionId>" + EscapeXml(subscriptionId) + "</SubscriptionId></Unsubscribe>");
        sb.Append(EwsSoapEnvelope.BodyEnd);
        return sb.ToString();
    }

    /// <summary>
    /// Builds a Subscribe request for a pull subscription that reports only NewMailEvent in one
    /// folder. The folder argument is either the word inbox or an EWS folder id. Alias must be
    /// non-null because its Length is read on the inbox path.
    /// </summary>
    public static string BuildSubscribe(IxneVexMail.MailServer mailServer, string folder, int timeout) {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(EwsSoapEnvelope.BuildHeader(mailServer.GetEwsVersion(), false));
        sb.Append(EwsSoapEnvelope.BodyStart);
        sb.Append("<Subscribe xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");
        sb.Append("<PullSubscriptionRequest>");
        // The comparison ignores case, so "INBOX" or "Inbox" also picks the distinguished inbox. A
        // null folder compares unequal and takes the else branch, where EscapeXml returns null and
        // string.Format writes Id="".
        if (string.Compare(folder, "inbox", true) == 0) {
            // A non-empty Alias adds a Mailbox element so the subscription targets the inbox of
            // that address rather than the signed-in account's own inbox.
            if (mailServer.Alias.Length > 0) {
                sb.Append("<t:FolderIds><t:DistinguishedFolderId Id=\"inbox\">");
                sb.Append(string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", EscapeXml(mailServer.Alias)));
                sb.Append("</t:DistinguishedFolderId></t:FolderIds>");
            } else {
                sb.Append("<t:FolderIds><t:DistinguishedFolderId Id=\"inbox\" /></t:FolderIds>");
            }
        } else {
            sb.Append(string.Format("<t:FolderIds><t:FolderId Id=\"{0}\"/></t:FolderIds>", EscapeXml(folder)));
        }
        // The timeout is written as a plain integer, so 30 becomes <t:Timeout>30</t:Timeout>; the
        // closing tags here end both PullSubscriptionRequest and Subscribe opened above.
        sb.Append("<t:EventTypes><t:EventType>NewMailEvent</t:EventType></t:EventTypes>" + string.Format("<t:Timeout>{0}</t:Timeout>", timeout) + "</PullSubscriptionRequest></Subscribe>");
        sb.Append(EwsSoapEnvelope.BodyEnd);
        return sb.ToString();
    }

    /// <summary>
    /// Builds an UpdateFolder request that changes only the folder:DisplayName field. It declares
    /// the t prefix on the operation element itself and needs both the folder's UID and ChangeKey.
    /// </summary>
    public static string BuildRenameFolder(IxneVexMail.MailServer mailServer, IxneVexMail.Imap4Folder folder, string folderName) {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(EwsSoapEnvelope.BuildHeader(mailServer.GetEwsVersion(), false));
        sb.Append(EwsSoapEnvelope.BodyStart);
        sb.Append("<UpdateFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");
        sb.Append("<FolderChanges>");
        // The FieldURI names the property being set, and the t:Folder element carries its new
        // value; the id and change key come from the Imap4Folder passed in.
        sb.Append("<t:FolderChange>" + string.Format("<t:FolderId Id=\"{0}\" ChangeKey=\"{1}\" />", EscapeXml(folder.UID), EscapeXml(folder.ChangeKey)) + "<t:Updates><t:SetFolderField><t:FieldURI FieldURI=\"folder:DisplayName\"/><t:Folder>" + string.Format("<t:DisplayName>{0}</t:DisplayName>", EscapeXml(folderName)) + "</t:Folder></t:SetFolderField></t:Updates></t:FolderChange>");
        sb.Append("</FolderChanges>");
        sb.Append("</UpdateFolder>");
        sb.Append(EwsSoapEnvelope.BodyEnd);
        return sb.ToString();
    }

    /// <summary>
    /// Builds a GetFolder request with the Default base shape. It makes the same inbox versus
    /// folder id choice as BuildSubscribe, but the ids go straight under FolderIds without a
    /// t:FolderIds wrapper.
    /// </summary>
    public static string BuildGetFolder(IxneVexMail.MailServer mailServer, string folder) {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(EwsSoapEnvelope.BuildHeader(mailServer.GetEwsVersion(), false));
        sb.Append(EwsSoapEnvelope.BodyStart);
        sb.Append("<GetFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape></FolderShape>");
        sb.Append("<FolderIds>");
        if (string.Compare(folder, "inbox", true) == 0) {
            if (mailServer.Alias.Length > 0) {
                sb.Append("<t:DistinguishedFolderId Id=\"inbox\">");
                sb.Append(string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", EscapeXml(mailServer.Alias)));
                sb.Append("</t:DistinguishedFolderId>");
            } else {
                sb.Append("<t:DistinguishedFolderId Id=\"inbox\" />");
            }
        } else {
            sb.Append(string.Format("<t:FolderId Id=\"{0}\"/>", EscapeXml(folder)));
        }
        sb.Append("</FolderIds>");
        sb.Append("</GetFolder>");
        sb.Append(EwsSoapEnvelope.BodyEnd);
        return sb.ToString();
    }

    /// <summary>
    /// Builds a deep FindFolder request from msgfolderroot, so every folder below the message root
    /// comes back in one flat list. It adds folder:ParentFolderId to each result so a caller can
    /// relink them into a tree.
    /// </summary>
    public static string BuildFindAllFolders(IxneVexMail.MailServer mailServer) {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(EwsSoapEnvelope.BuildHeader(mailServer.GetEwsVersion(), false));
        sb.Append(EwsSoapEnvelope.BodyStart);
        sb.Append("<FindFolder Traversal=\"Deep\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape><t:AdditionalProperties><t:FieldURI FieldURI=\"folder:ParentFolderId\" /></t:AdditionalProperties></FolderShape>");
        sb.Append("<ParentFolderIds>");
        // As in the other builders, a non-empty Alias points the search at that address's mailbox
        // instead of the signed-in one.
        if (mailServer.Alias.Length > 0) {
            sb.Append("<t:DistinguishedFolderId Id=\"msgfolderroot\">");
            sb.Append(string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", EscapeXml(mailServer.Alias)));
            sb.Append("</t:DistinguishedFolderId>");
        } else {
            sb.Append("<t:DistinguishedFolderId Id=\"msgfolderroot\" />");
        }
        sb.Append("</ParentFolderIds>");
        sb.Append("</FindFolder>");
        sb.Append(EwsSoapEnvelope.BodyEnd);
        return sb.ToString();
    }

    /// <summary>
    /// Builds a shallow FindFolder request, which lists only the direct children of one parent and
    /// also asks for ParentFolderId.
    /// </summary>
    public static string BuildFindChildFolders(IxneVexMail.MailServer mailServer, string folder) {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(EwsSoapEnvelope.BuildHeader(mailServer.GetEwsVersion(), false));
        sb.Append(EwsSoapEnvelope.BodyStart);
        sb.Append("<FindFolder Traversal=\"Shallow\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><FolderShape><t:BaseShape>Default</t:BaseShape><t:AdditionalProperties><t:FieldURI FieldURI=\"folder:ParentFolderId\" /></t:AdditionalProperties></FolderShape>");
        sb.Append("<ParentFolderIds>");
        // A null or empty folder means the public folders root. Alias is not consulted on either
        // branch here.
        if (string.IsNullOrEmpty(folder)) {
            sb.Append("<t:DistinguishedFolderId Id=\"publicfoldersroot\"/>");
        } else {
            sb.Append(string.Format("<t:FolderId Id=\"{0}\"/>", EscapeXml(folder)));
        }
        sb.Append("</ParentFolderIds>");
        sb.Append("</FindFolder>");
        sb.Append(EwsSoapEnvelope.BodyEnd);
        return sb.ToString();
    }

    /// <summary>
    /// Builds a DeleteFolder request with DeleteType HardDelete. Only the folder's UID is sent,
    /// with no ChangeKey.
    /// </summary>
    public static string BuildDeleteFolder(IxneVexMail.MailServer mailServer, IxneVexMail.Imap4Folder folder) {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(EwsSoapEnvelope.BuildHeader(mailServer.GetEwsVersion(), false));
        sb.Append(EwsSoapEnvelope.BodyStart);
        sb.Append("<DeleteFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"  xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\"  DeleteType=\"HardDelete\" >");
        sb.Append(string.Format("<FolderIds><t:FolderId Id=\"{0}\" /></FolderIds>", EscapeXml(folder.UID)));
        sb.Append("</DeleteFolder>");
        sb.Append(EwsSoapEnvelope.BodyEnd);
        return sb.ToString();
    }

    /// <summary>
    /// Builds a CreateFolder request under a parent chosen by FullPath. Two names, compared
    /// ignoring case, stand for distinguished roots; any other parent is addressed by its UID.
    /// </summary>
    public static string BuildCreateFolder(IxneVexMail.MailServer mailServer, IxneVexMail.Imap4Folder parentFolder, string newFolder) {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        sb.Append(EwsSoapEnvelope.BuildHeader(mailServer.GetEwsVersion(), false));
        sb.Append(EwsSoapEnvelope.BodyStart);
        sb.Append("<CreateFolder xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");
        // "ews_publicfoldersroot" maps to the public folders root without a mailbox.
        // "ews_msgfolderroot" maps to the message root and honours Alias like the other builders.
        if (string.Compare(parentFolder.FullPath, "ews_publicfoldersroot", true) == 0) {
            sb.Append("<ParentFolderId><t:DistinguishedFolderId Id=\"publicfoldersroot\"/></ParentFolderId>");
        } else if (string.Compare(parentFolder.FullPath, "ews_msgfolderroot", true) == 0) {
            if (mailServer.Alias.Length > 0) {
                sb.Append("<ParentFolderId><t:DistinguishedFolderId Id=\"msgfolderroot\"><t:Mailbox><t:EmailAddress>" + EscapeXml(mailServer.Alias) + "</t:EmailAddress></t:Mailbox></t:DistinguishedFolderId></ParentFolderId>");
            } else {
                sb.Append("<ParentFolderId><t:DistinguishedFolderId Id=\"msgfolderroot\"/></ParentFolderId>");
            }
        } else {
            sb.Append(string.Format("<ParentFolderId><t:FolderId Id=\"{0}\"/></ParentFolderId>", EscapeXml(parentFolder.UID)));
        }
        // Only a display name is given for the new folder, so one call creates exactly one folder
        // under the chosen parent.
        sb.Append(string.Format("<Folders><t:Folder><t:DisplayName>{0}</t:DisplayName></t:Folder></Folders>", EscapeXml(newFolder)));
        sb.Append("</CreateFolder>");
        sb.Append(EwsSoapEnvelope.BodyEnd);
        return sb.ToString();
    }

    /// <summary>
    /// Every caller-supplied value goes through this before it is placed in element text or inside
    /// double-quoted attributes. SecurityElement.Escape turns &lt;, &gt;, &amp;, " and ' into
    /// entities, so "A&amp;B" becomes "A&amp;amp;B". Null is returned as null, which concatenation
    /// and string.Format then write as nothing.
    /// </summary>
    private static string EscapeXml(string value) {
        return value == null ? null : System.Security.SecurityElement.Escape(value);
    }
}
