internal partial class EwsRequestBuilder {
    /// <summary>
    /// Builds a complete SOAP UpdateItem request that rewrites the read state and two integer
    /// extended properties of one item from the bits of info.Flags. All three fields are written on
    /// every call, so a clear bit resets the stored value rather than leaving it untouched.
    /// Example: Flags = Seen | Answered | Flagged yields IsRead true, 0x1081 = 102 and 0x1090 = 2.
    /// Like every builder here, the result is only a string; sending it and reading the reply
    /// happen elsewhere.
    /// </summary>
    public static string BuildUpdateFlags(IxneVexMail.MailServer server, IxneVexMail.MailInfo info) {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        // The request is assembled in a fixed order: envelope header for the server's EWS version,
        // body start, the operation element, then body end. Every builder in this class keeps that
        // order so the elements nest correctly. The second header argument is false here and is
        // true only in requests that read or write item:Flag.
        stringBuilder.Append(EwsSoapEnvelope.BuildHeader(server.GetEwsVersion(), false));
        stringBuilder.Append(EwsSoapEnvelope.BodyStart);
        stringBuilder.Append(
            "<UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"> ");
        // The item is addressed by info.UIDL together with info.EWSChangeKey. The update requests
        // in this class are the only ones that send a change key; get, delete, move and copy send
        // the Id alone.
        stringBuilder.Append("<ItemChanges><t:ItemChange>" +
                             string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", info.UIDL,
                                 info.EWSChangeKey) + "<t:Updates>");
        // Seen is tested with a full mask comparison, so the element is true only when that bit is
        // set and false in every other case, including Flags equal to zero.
        stringBuilder.Append("<t:SetItemField><t:FieldURI FieldURI=\"message:IsRead\"/><t:Message>" +
                             ((info.Flags & IxneVexMail.MailFlagsType.Seen) == IxneVexMail.MailFlagsType.Seen
                                 ? "<t:IsRead>true</t:IsRead>"
                                 : "<t:IsRead>false</t:IsRead>") + "</t:Message></t:SetItemField>");
        // The three branches choose exactly one value for property 0x1081, and Forwarded takes
        // priority over Answered. Forwarded | Answered gives 104, Answered alone gives 102, and
        // neither gives 101.
        if ((info.Flags & IxneVexMail.MailFlagsType.Forwarded) == IxneVexMail.MailFlagsType.Forwarded)
        {
            stringBuilder.Append(
                "<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\"/><t:Message><t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\" /><t:Value>104</t:Value></t:ExtendedProperty></t:Message></t:SetItemField>");
        }
        else if ((info.Flags & IxneVexMail.MailFlagsType.Answered) == IxneVexMail.MailFlagsType.Answered)
        {
            stringBuilder.Append(
                "<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\"/><t:Message><t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\" /><t:Value>102</t:Value></t:ExtendedProperty></t:Message></t:SetItemField>");
        }
        else
        {
            stringBuilder.Append(
                "<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\"/><t:Message><t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\" /><t:Value>101</t:Value></t:ExtendedProperty></t:Message></t:SetItemField>");
        }

        // Property 0x1090 is written as 2 when Flagged is set and 0 otherwise, independent of the
        // 0x1081 choice above.
        if ((info.Flags & IxneVexMail.MailFlagsType.Flagged) == IxneVexMail.MailFlagsType.Flagged)
        {
            stringBuilder.Append(
                "<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\"/><t:Message><t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\" /><t:Value>2</t:Value></t:ExtendedProperty></t:Message></t:SetItemField>");
        }
        else
        {
            stringBuilder.Append(
                "<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\"/><t:Message><t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\" /><t:Value>0</t:Value></t:ExtendedProperty></t:Message></t:SetItemField>");
        }

        // Closing tags are appended in reverse order of the opening ones, so every SetItemField
        // must be added to Updates before this line.
        stringBuilder.Append("</t:Updates></t:ItemChange></ItemChanges>");
        stringBuilder.Append("</UpdateItem>");
        stringBuilder.Append(EwsSoapEnvelope.BodyEnd);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Builds an UpdateItem request that sets the item:Flag field to the given flagStatus text. The
    /// text is placed verbatim inside FlagStatus, so the caller must supply a value the server
    /// accepts as a flag status.
    /// </summary>
    public static string BuildSetFollowUpFlag(IxneVexMail.MailServer server, IxneVexMail.MailInfo info, string flagStatus) {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        // This request passes true as the second header argument, as do BuildGetFollowUpFlag and
        // BuildFindItems when follow-up flags are requested.
        stringBuilder.Append(EwsSoapEnvelope.BuildHeader(server.GetEwsVersion(), true));
        stringBuilder.Append(EwsSoapEnvelope.BodyStart);
        stringBuilder.Append(
            "<UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"> ");
        // The whole ItemChanges block, from item id to closing tags, is built in one concatenation
        // because only a single field is updated.
        stringBuilder.Append("<ItemChanges><t:ItemChange>" +
                             string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", info.UIDL,
                                 info.EWSChangeKey) +
                             "<t:Updates><t:SetItemField><t:FieldURI FieldURI=\"item:Flag\"/><t:Message><t:Flag><t:FlagStatus>" +
                             flagStatus + "</t:FlagStatus></t:Flag></t:Message></t:SetItemField></t:Updates></t:ItemChange></ItemChanges>");
        stringBuilder.Append("</UpdateItem>");
        stringBuilder.Append(EwsSoapEnvelope.BodyEnd);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Builds an UpdateItem request that replaces the item's Categories field with the list
    /// produced by the given collection.
    /// </summary>
    public static string BuildSetCategories(IxneVexMail.MailServer server, IxneVexMail.MailInfo info, IxneVexMail.CategoryCollection categories) {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(EwsSoapEnvelope.BuildHeader(server.GetEwsVersion(), false));
        stringBuilder.Append(EwsSoapEnvelope.BodyStart);
        stringBuilder.Append(
            "<UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"> ");
        stringBuilder.Append("<ItemChanges><t:ItemChange>" +
                             string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", info.UIDL,
                                 info.EWSChangeKey) + "<t:Updates>");
        // The category list XML comes entirely from categories.ToEWSCategoryXml(), and
        // SetItemField replaces the field as a whole. The collection must therefore hold every
        // category the item should keep, not just additions.
        stringBuilder.Append("<t:SetItemField><t:FieldURI FieldURI=\"item:Categories\"/><t:Message>" + categories.ToEWSCategoryXml() + "</t:Message></t:SetItemField></t:Updates></t:ItemChange></ItemChanges>");
        stringBuilder.Append("</UpdateItem>");
        stringBuilder.Append(EwsSoapEnvelope.BodyEnd);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Builds a GetItem request that returns only the item id plus its item:Flag property, which
    /// reads back the follow-up state written by BuildSetFollowUpFlag.
    /// </summary>
    public static string BuildGetFollowUpFlag(IxneVexMail.MailServer server, IxneVexMail.MailInfo info) {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(EwsSoapEnvelope.BuildHeader(server.GetEwsVersion(), true));
        stringBuilder.Append(EwsSoapEnvelope.BodyStart);
        stringBuilder.Append(
            "<GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");
        // IdOnly with one additional property keeps the response small, and MIME content is
        // explicitly excluded.
        stringBuilder.Append(
            "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent><t:AdditionalProperties><t:FieldURI FieldURI=\"item:Flag\"/></t:AdditionalProperties></ItemShape>");
        stringBuilder.Append("<ItemIds>" + string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL) + "</ItemIds>");
        stringBuilder.Append("</GetItem>");
        stringBuilder.Append(EwsSoapEnvelope.BodyEnd);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Builds a GetItem request that returns the id and the Categories field; it is the read
    /// counterpart of BuildSetCategories.
    /// </summary>
    public static string BuildGetCategories(IxneVexMail.MailServer server, IxneVexMail.MailInfo info) {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(EwsSoapEnvelope.BuildHeader(server.GetEwsVersion(), false));
        stringBuilder.Append(EwsSoapEnvelope.BodyStart);
        stringBuilder.Append(
            "<GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");
        stringBuilder.Append(
            "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent><t:AdditionalProperties><t:FieldURI FieldURI=\"item:Categories\"/></t:AdditionalProperties></ItemShape>");
        stringBuilder.Append("<ItemIds>" + string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL) + "</ItemIds>");
        stringBuilder.Append("</GetItem>");
        stringBuilder.Append(EwsSoapEnvelope.BodyEnd);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Builds a DeleteItem request for one item identified by info.UIDL.
    /// </summary>
    public static string BuildDeleteItem(IxneVexMail.MailServer server, IxneVexMail.MailInfo info) {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(EwsSoapEnvelope.BuildHeader(server.GetEwsVersion(), false));
        stringBuilder.Append(EwsSoapEnvelope.BodyStart);
        // HardDelete is fixed here, so callers cannot choose another delete type through this
        // builder.
        stringBuilder.Append(
            "<DeleteItem DeleteType=\"HardDelete\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");
        stringBuilder.Append("<ItemIds>" + string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL) + "</ItemIds>");
        stringBuilder.Append("</DeleteItem>");
        stringBuilder.Append(EwsSoapEnvelope.BodyEnd);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Builds a GetItem request for the full MIME content of one item, with no properties beyond
    /// the id.
    /// </summary>
    public static string BuildGetMimeContent(IxneVexMail.MailServer server, IxneVexMail.MailInfo info) {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(EwsSoapEnvelope.BuildHeader(server.GetEwsVersion(), false));
        stringBuilder.Append(EwsSoapEnvelope.BodyStart);
        stringBuilder.Append(
            "<GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");
        // Setting IncludeMimeContent to true is the only difference from the other GetItem shapes
        // in this class; it makes the response carry the whole message.
        stringBuilder.Append(
            "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>true</t:IncludeMimeContent></ItemShape>");
        stringBuilder.Append("<ItemIds>" + string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL) + "</ItemIds>");
        stringBuilder.Append("</GetItem>");
        stringBuilder.Append(EwsSoapEnvelope.BodyEnd);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Builds a GetItem request for the summary fields of one item. It chooses recipient and sender
    /// fields according to whether info marks the item as a post item.
    /// </summary>
    public static string BuildGetItemSummary(IxneVexMail.MailServer server, IxneVexMail.MailInfo info) {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(EwsSoapEnvelope.BuildHeader(server.GetEwsVersion(), false));
        stringBuilder.Append(EwsSoapEnvelope.BodyStart);
        stringBuilder.Append(
            "<GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");
        // Creation time, internet headers, subject and attachment presence are requested for both
        // kinds of item. The AdditionalProperties element is left open here and closed inside
        // whichever branch runs.
        stringBuilder.Append(
            "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent><t:AdditionalProperties><t:FieldURI FieldURI=\"item:DateTimeCreated\" />");
        stringBuilder.Append("<t:FieldURI FieldURI=\"item:InternetMessageHeaders\" />");
        stringBuilder.Append("<t:FieldURI FieldURI=\"item:Subject\" />");
        stringBuilder.Append("<t:FieldURI FieldURI=\"item:HasAttachments\" />");
        // Post items ask for the display strings of To and Cc, while ordinary messages below ask
        // for the structured recipient lists and the message id. Both branches request
        // message:From.
        if (info.IsPostItem)
        {
            stringBuilder.Append("<t:FieldURI FieldURI=\"item:InternetMessageHeaders\" />");
            stringBuilder.Append("<t:FieldURI FieldURI=\"item:DisplayCc\" />");
            stringBuilder.Append("<t:FieldURI FieldURI=\"item:DisplayTo\" />");
            stringBuilder.Append("<t:FieldURI FieldURI=\"message:From\" />");
            stringBuilder.Append("</t:AdditionalProperties></ItemShape>");
        }
        else
        {
            // Each branch appends its own closing tags. Any new branch, or a change to either
            // existing one, must also close AdditionalProperties and ItemShape or the XML breaks.
            stringBuilder.Append("<t:FieldURI FieldURI=\"message:InternetMessageId\" />");
            stringBuilder.Append("<t:FieldURI FieldURI=\"message:From\" />");
            stringBuilder.Append("<t:FieldURI FieldURI=\"message:ToRecipients\" />");
            stringBuilder.Append("<t:FieldURI FieldURI=\"message:CcRecipients\" />");
            stringBuilder.Append("</t:AdditionalProperties></ItemShape>");
        }

        // Read requests send only the Id, without a change key.
        stringBuilder.Append("<ItemIds>" + string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL) + "</ItemIds>");
        stringBuilder.Append("</GetItem>");
        stringBuilder.Append(EwsSoapEnvelope.BodyEnd);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Builds a MoveItem request that moves one item into the folder whose UID is given.
    /// </summary>
    public static string BuildMoveItem(IxneVexMail.MailServer server, IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder folder) {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(EwsSoapEnvelope.BuildHeader(server.GetEwsVersion(), false));
        stringBuilder.Append(EwsSoapEnvelope.BodyStart);
        // ToFolderId is written before ItemIds, the same order used in BuildCopyItem. The
        // destination is folder.UID, not a distinguished folder name.
        stringBuilder.Append(
            "<MoveItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ToFolderId>" +
            string.Format("<t:FolderId Id=\"{0}\"/>", folder.UID) + "</ToFolderId><ItemIds>" +
            string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL) + "</ItemIds>");
        stringBuilder.Append("</MoveItem>");
        stringBuilder.Append(EwsSoapEnvelope.BodyEnd);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Builds a CreateItem request that stores raw message bytes as a new message in the given
    /// folder, with its read state set from isRead.
    /// </summary>
    public static string BuildCreateItem(IxneVexMail.MailServer server, IxneVexMail.Imap4Folder folder, byte[] content, bool isRead) {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(EwsSoapEnvelope.BuildHeader(server.GetEwsVersion(), false));
        stringBuilder.Append(EwsSoapEnvelope.BodyStart);
        // SaveOnly stores the item in SavedItemFolderId without sending it.
        stringBuilder.Append(
            "<CreateItem MessageDisposition=\"SaveOnly\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" ><SavedItemFolderId>" +
            string.Format("<t:FolderId Id=\"{0}\"/>", folder.UID) + "</SavedItemFolderId><Items><t:Message><t:MimeContent CharacterSet=\"utf-8\" >");
        // The message bytes are Base64-encoded so any binary content fits in the XML text; for
        // example, 3 bytes become 4 characters and 10 bytes become 16. An empty array gives an
        // empty element, while a null array makes Convert.ToBase64String throw
        // ArgumentNullException.
        stringBuilder.Append(System.Convert.ToBase64String(content));
        // IsRead follows MimeContent inside the Message element, so the new item's read state
        // comes from isRead rather than from the MIME data.
        stringBuilder.Append("</t:MimeContent>" + (isRead ? "<t:IsRead>true</t:IsRead>" : "<t:IsRead>false</t:IsRead>") + "</t:Message></Items>");
        stringBuilder.Append("</CreateItem>");
        stringBuilder.Append(EwsSoapEnvelope.BodyEnd);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Builds a CopyItem request that copies one item into the folder with the given UID, leaving
    /// the original in place. Its layout matches BuildMoveItem apart from the operation name.
    /// </summary>
    public static string BuildCopyItem(IxneVexMail.MailServer server, IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder folder) {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(EwsSoapEnvelope.BuildHeader(server.GetEwsVersion(), false));
        stringBuilder.Append(EwsSoapEnvelope.BodyStart);
        stringBuilder.Append("<CopyItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ToFolderId>" +
                             string.Format("<t:FolderId Id=\"{0}\"/>", folder.UID) + "</ToFolderId><ItemIds>" +
                             string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL) + "</ItemIds>");
        stringBuilder.Append("</CopyItem>");
        stringBuilder.Append(EwsSoapEnvelope.BodyEnd);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Builds an UpdateItem request that changes only message:IsRead. Unlike BuildUpdateFlags, it
    /// leaves the 0x1081 and 0x1090 properties untouched.
    /// </summary>
    public static string BuildSetReadFlag(IxneVexMail.MailServer server, IxneVexMail.MailInfo info, bool isRead) {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(EwsSoapEnvelope.BuildHeader(server.GetEwsVersion(), false));
        stringBuilder.Append(EwsSoapEnvelope.BodyStart);
        stringBuilder.Append(
            "<UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");
        stringBuilder.Append(
            "<ItemChanges><t:ItemChange>" +
            string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", info.UIDL,
                info.EWSChangeKey) +
            "<t:Updates><t:SetItemField><t:FieldURI FieldURI=\"message:IsRead\"/><t:Message>" +
            (isRead ? "<t:IsRead>true</t:IsRead>" : "<t:IsRead>false</t:IsRead>") +
            "</t:Message></t:SetItemField></t:Updates></t:ItemChange></ItemChanges>");
        stringBuilder.Append("</UpdateItem>");
        stringBuilder.Append(EwsSoapEnvelope.BodyEnd);
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Builds a paged FindItem request listing the items directly in one folder. The returned
    /// properties and the query are chosen by parameters.
    /// </summary>
    public static string BuildFindItems(IxneVexMail.MailServer server, string folderId, IxneVexMail.GetMailInfosParamType parameters, int offset, int maxEntries) {
        // flag drives the second header argument, so the header changes exactly when item:Flag is
        // added to the requested properties below.
        bool flag = (parameters.GetMailInfosOptions & IxneVexMail.GetMailInfosOptionType.GetFollowUpFlag) ==
                    IxneVexMail.GetMailInfosOptionType.GetFollowUpFlag;
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append(EwsSoapEnvelope.BuildHeader(server.GetEwsVersion(), flag));
        stringBuilder.Append(EwsSoapEnvelope.BodyStart);
        // Shallow traversal lists only the folder's own items, not those in subfolders. Size,
        // draft state and read state are always requested.
        stringBuilder.Append(
            "<FindItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\" Traversal=\"Shallow\"><ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:AdditionalProperties><t:FieldURI FieldURI=\"item:Size\"/><t:FieldURI FieldURI=\"item:IsDraft\"/><t:FieldURI FieldURI=\"message:IsRead\"/>");
        // Two binary extended properties are added only when the PR_ENTRYID option bit is set.
        if ((parameters.GetMailInfosOptions & IxneVexMail.GetMailInfosOptionType.PR_ENTRYID) ==
            IxneVexMail.GetMailInfosOptionType.PR_ENTRYID)
        {
            stringBuilder.Append("<t:ExtendedFieldURI PropertyTag=\"0x0FFF\" PropertyType=\"Binary\"/>");
            stringBuilder.Append("<t:ExtendedFieldURI PropertyTag=\"0x3013\" PropertyType=\"Binary\"/>");
        }

        // 0x1081 and 0x1090 are always requested. These are the same properties BuildUpdateFlags
        // writes, so listings show the values it sets.
        stringBuilder.Append(
            "<t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\"/>");
        stringBuilder.Append(
            "<t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\"/>");
        // Categories and item:Flag are each requested only when their own option bit is set. The
        // bits are independent, so either, both or none may appear.
        if ((parameters.GetMailInfosOptions & IxneVexMail.GetMailInfosOptionType.GetCategories) ==
            IxneVexMail.GetMailInfosOptionType.GetCategories)
        {
            stringBuilder.Append("<t:FieldURI FieldURI=\"item:Categories\"/>");
        }

        if ((parameters.GetMailInfosOptions & IxneVexMail.GetMailInfosOptionType.GetFollowUpFlag) ==
            IxneVexMail.GetMailInfosOptionType.GetFollowUpFlag)
        {
            stringBuilder.Append("<t:FieldURI FieldURI=\"item:Flag\"/>");
        }

        stringBuilder.Append("</t:AdditionalProperties></ItemShape>");
        // Paging counts from the beginning of the result set: offset 50 with maxEntries 25 asks
        // for at most 25 items starting at position 50. Neither number is checked here.
        stringBuilder.Append(string.Format(
            "<IndexedPageItemView  BasePoint=\"Beginning\" Offset=\"{0}\" MaxEntriesReturned=\"{1}\"/>",
            offset, maxEntries));
        // The query text from parameters.BuildEwsQuery() is inserted between the paging view and
        // ParentFolderIds. FindItem expects its child elements in that sequence, so the query must
        // stay in this position.
        stringBuilder.Append(parameters.BuildEwsQuery());
        stringBuilder.Append("<ParentFolderIds>");
        // The comparison ignores case, so "inbox" and "INBOX" both select the distinguished inbox.
        // Any other text, such as "Inbox2", is treated as a folder id.
        if (string.Compare(folderId, "inbox", true) == 0)
        {
            // A non-empty server.Alias adds a Mailbox element naming that address, so the inbox of
            // that mailbox is searched. Alias must not be null here because its Length is read.
            if (server.Alias.Length > 0)
            {
                stringBuilder.Append("<t:DistinguishedFolderId Id=\"inbox\">");
                stringBuilder.Append(string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>",
                    server.Alias));
                stringBuilder.Append("</t:DistinguishedFolderId>");
            }
            else
            {
                stringBuilder.Append("<t:DistinguishedFolderId Id=\"inbox\" />");
            }
        }
        else
        {
            // Any folder id other than the inbox is written unchanged as a FolderId.
            stringBuilder.Append(string.Format("<t:FolderId Id=\"{0}\"/>", folderId));
        }

        stringBuilder.Append("</ParentFolderIds>");
        stringBuilder.Append("</FindItem>");
        stringBuilder.Append(EwsSoapEnvelope.BodyEnd);
        return stringBuilder.ToString();
    }
}
