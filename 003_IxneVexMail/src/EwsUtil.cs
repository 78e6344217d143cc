/*
 * Builds the SOAP request bodies this mail client sends to an Exchange Web Services endpoint for
 * per-item work: reading and writing read state, reply and forward state, follow-up flags and
 * categories, fetching headers or full MIME, deleting, moving, copying, creating and paging
 * through a folder. Every builder is static and keeps no state; each writes the envelope header
 * for the server's EWS version, EwsSoap.BodyBegin, one operation element and EwsSoap.BodyEnd, then
 * returns the whole string for the caller to send. An existing item is addressed by info.UIDL as
 * its EWS ItemId, and a folder by Imap4Folder.UID. The second argument to GetEnvelopeHeader is
 * true only in the builders whose request names item:Flag.
 */
using System;

internal class EwsUtil
{
	/// <summary>
	/// Packs three SetItemField updates into one UpdateItem: IsRead taken from the Seen bit,
	/// extended property 0x1081 chosen from the Forwarded and Answered bits, and extended property
	/// 0x1090 from the Flagged bit. For example, Seen|Answered|Flagged yields IsRead true, 102 and
	/// 2, while no flags at all yields false, 101 and 0.
	/// </summary>
	public static string BuildUpdateFlagsRequest(IxneVexMail.MailServer server, IxneVexMail.MailInfo info)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(EwsSoap.GetEnvelopeHeader(server.GetEwsVersion(), false));
		stringBuilder.Append(EwsSoap.BodyBegin);
		// SaveOnly saves the change without sending anything, and AutoResolve lets the server
		// settle a stale change key. The t: prefix used below is not declared on this element, so
		// it must already be bound in the envelope header for the XML to parse.
		stringBuilder.Append("<UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"> ");
		// The ChangeKey comes from info.EWSChangeKey; both values go into the attributes exactly
		// as stored.
		stringBuilder.Append("<ItemChanges><t:ItemChange>" + string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", info.UIDL, info.EWSChangeKey) + "<t:Updates>");
		stringBuilder.Append("<t:SetItemField><t:FieldURI FieldURI=\"message:IsRead\"/><t:Message>" + (((info.Flags & IxneVexMail.MailFlagsType.Seen) == IxneVexMail.MailFlagsType.Seen) ? "<t:IsRead>true</t:IsRead>" : "<t:IsRead>false</t:IsRead>") + "</t:Message></t:SetItemField>");
		// Forwarded is tested before Answered, so a message with both bits set is written as 104.
		// Only when neither bit is set does 101 go out, which means every call writes some value
		// to this property.
		if ((info.Flags & IxneVexMail.MailFlagsType.Forwarded) == IxneVexMail.MailFlagsType.Forwarded)
		{
			stringBuilder.Append("<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\"/><t:Message><t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\" /><t:Value>104</t:Value></t:ExtendedProperty></t:Message></t:SetItemField>");
		}
		else if ((info.Flags & IxneVexMail.MailFlagsType.Answered) == IxneVexMail.MailFlagsType.Answered)
		{
			stringBuilder.Append("<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\"/><t:Message><t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\" /><t:Value>102</t:Value></t:ExtendedProperty></t:Message></t:SetItemField>");
		}
		else
		{
			stringBuilder.Append("<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\"/><t:Message><t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\" /><t:Value>101</t:Value></t:ExtendedProperty></t:Message></t:SetItemField>");
		}
		// Property 0x1090 is written on every call, 2 when Flagged and 0 otherwise, so an update
		// that lacks the Flagged bit clears the property on the server.
		if ((info.Flags & IxneVexMail.MailFlagsType.Flagged) == IxneVexMail.MailFlagsType.Flagged)
		{
			stringBuilder.Append("<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\"/><t:Message><t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\" /><t:Value>2</t:Value></t:ExtendedProperty></t:Message></t:SetItemField>");
		}
		else
		{
			stringBuilder.Append("<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\"/><t:Message><t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\" /><t:Value>0</t:Value></t:ExtendedProperty></t:Message></t:SetItemField>");
		}
		stringBuilder.Append("</t:Updates></t:ItemChange></ItemChanges>");
		stringBuilder.Append("</UpdateItem>");
		stringBuilder.Append(EwsSoap.BodyEnd);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Sets only the item:Flag field. flagStatus is inserted verbatim into the FlagStatus element,
	/// so it must already be one of the words that element accepts, such as NotFlagged, Flagged or
	/// Complete. The envelope argument is true here because item:Flag is named.
	/// </summary>
	public static string BuildSetFollowUpFlagRequest(IxneVexMail.MailServer server, IxneVexMail.MailInfo info, string flagStatus)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(EwsSoap.GetEnvelopeHeader(server.GetEwsVersion(), true));
		stringBuilder.Append(EwsSoap.BodyBegin);
		stringBuilder.Append("<UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"> ");
		stringBuilder.Append("<ItemChanges><t:ItemChange>" + string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", info.UIDL, info.EWSChangeKey) + "<t:Updates><t:SetItemField><t:FieldURI FieldURI=\"item:Flag\"/><t:Message><t:Flag><t:FlagStatus>" + flagStatus + "</t:FlagStatus></t:Flag></t:Message></t:SetItemField></t:Updates></t:ItemChange></ItemChanges>");
		stringBuilder.Append("</UpdateItem>");
		stringBuilder.Append(EwsSoap.BodyEnd);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Replaces the item's categories with the result of categories.ToEwsXml(), placed unchanged
	/// inside t:Message, and uses the same UIDL and EWSChangeKey pair as the other update builders.
	/// </summary>
	public static string BuildSetCategoriesRequest(IxneVexMail.MailServer server, IxneVexMail.MailInfo info, IxneVexMail.CategoryCollection categories)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(EwsSoap.GetEnvelopeHeader(server.GetEwsVersion(), false));
		stringBuilder.Append(EwsSoap.BodyBegin);
		stringBuilder.Append("<UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"> ");
		stringBuilder.Append("<ItemChanges><t:ItemChange>" + string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", info.UIDL, info.EWSChangeKey) + "<t:Updates><t:SetItemField><t:FieldURI FieldURI=\"item:Categories\"/><t:Message>" + categories.ToEwsXml() + "</t:Message></t:SetItemField></t:Updates></t:ItemChange></ItemChanges>");
		stringBuilder.Append("</UpdateItem>");
		stringBuilder.Append(EwsSoap.BodyEnd);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Asks for the IdOnly shape plus item:Flag. Leaving MIME content out keeps the response small,
	/// and the ItemId here carries no ChangeKey.
	/// </summary>
	public static string BuildGetFollowUpFlagRequest(IxneVexMail.MailServer server, IxneVexMail.MailInfo info)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(EwsSoap.GetEnvelopeHeader(server.GetEwsVersion(), true));
		stringBuilder.Append(EwsSoap.BodyBegin);
		stringBuilder.Append("<GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");
		stringBuilder.Append("<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent><t:AdditionalProperties><t:FieldURI FieldURI=\"item:Flag\"/></t:AdditionalProperties></ItemShape>");
		stringBuilder.Append("<ItemIds>" + string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL) + "</ItemIds>");
		stringBuilder.Append("</GetItem>");
		stringBuilder.Append(EwsSoap.BodyEnd);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Same IdOnly GetItem as the follow-up flag read, but it requests item:Categories, and its
	/// envelope argument is false because item:Flag is not named.
	/// </summary>
	public static string BuildGetCategoriesRequest(IxneVexMail.MailServer server, IxneVexMail.MailInfo info)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(EwsSoap.GetEnvelopeHeader(server.GetEwsVersion(), false));
		stringBuilder.Append(EwsSoap.BodyBegin);
		stringBuilder.Append("<GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");
		stringBuilder.Append("<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent><t:AdditionalProperties><t:FieldURI FieldURI=\"item:Categories\"/></t:AdditionalProperties></ItemShape>");
		stringBuilder.Append("<ItemIds>" + string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL) + "</ItemIds>");
		stringBuilder.Append("</GetItem>");
		stringBuilder.Append(EwsSoap.BodyEnd);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// HardDelete removes the item outright instead of moving it to a deleted-items folder, so
	/// nothing is left to restore after this request.
	/// </summary>
	public static string BuildDeleteItemRequest(IxneVexMail.MailServer server, IxneVexMail.MailInfo info)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(EwsSoap.GetEnvelopeHeader(server.GetEwsVersion(), false));
		stringBuilder.Append(EwsSoap.BodyBegin);
		stringBuilder.Append("<DeleteItem DeleteType=\"HardDelete\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");
		stringBuilder.Append("<ItemIds>" + string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL) + "</ItemIds>");
		stringBuilder.Append("</DeleteItem>");
		stringBuilder.Append(EwsSoap.BodyEnd);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// IncludeMimeContent true makes the server return the message's full MIME source,
	/// base64-encoded in the response, beside the item id.
	/// </summary>
	public static string BuildGetMimeContentRequest(IxneVexMail.MailServer server, IxneVexMail.MailInfo info)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(EwsSoap.GetEnvelopeHeader(server.GetEwsVersion(), false));
		stringBuilder.Append(EwsSoap.BodyBegin);
		stringBuilder.Append("<GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");
		stringBuilder.Append("<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>true</t:IncludeMimeContent></ItemShape>");
		stringBuilder.Append("<ItemIds>" + string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL) + "</ItemIds>");
		stringBuilder.Append("</GetItem>");
		stringBuilder.Append(EwsSoap.BodyEnd);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Requests creation time, the Internet headers, subject and attachment flag for every item,
	/// then switches on info.IsPostItem. Post items get the DisplayCc and DisplayTo summary
	/// strings, while messages get the Internet message id and the full To and Cc recipient lists.
	/// Both branches add message:From and close AdditionalProperties and ItemShape, so the closing
	/// tags must stay in each branch.
	/// </summary>
	public static string BuildGetHeaderRequest(IxneVexMail.MailServer server, IxneVexMail.MailInfo info)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(EwsSoap.GetEnvelopeHeader(server.GetEwsVersion(), false));
		stringBuilder.Append(EwsSoap.BodyBegin);
		stringBuilder.Append("<GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");
		stringBuilder.Append("<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent><t:AdditionalProperties><t:FieldURI FieldURI=\"item:DateTimeCreated\" /><t:FieldURI FieldURI=\"item:InternetMessageHeaders\" /><t:FieldURI FieldURI=\"item:Subject\" /><t:FieldURI FieldURI=\"item:HasAttachments\" />");
		if (info.IsPostItem)
		{
			// The closing tags written here are needed, because this branch ends the shape that
			// the line before opened.
			stringBuilder.Append("<t:FieldURI FieldURI=\"item:InternetMessageHeaders\" /><t:FieldURI FieldURI=\"item:DisplayCc\" /><t:FieldURI FieldURI=\"item:DisplayTo\" /><t:FieldURI FieldURI=\"message:From\" /></t:AdditionalProperties></ItemShape>");
		}
		else
		{
			stringBuilder.Append("<t:FieldURI FieldURI=\"message:InternetMessageId\" /><t:FieldURI FieldURI=\"message:From\" /><t:FieldURI FieldURI=\"message:ToRecipients\" /><t:FieldURI FieldURI=\"message:CcRecipients\" /></t:AdditionalProperties></ItemShape>");
		}
		stringBuilder.Append("<ItemIds>" + string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL) + "</ItemIds>");
		stringBuilder.Append("</GetItem>");
		stringBuilder.Append(EwsSoap.BodyEnd);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Moves the item named by info.UIDL into the folder whose UID is placed in ToFolderId. No
	/// change key is sent, so this request does not depend on info holding a fresh one.
	/// </summary>
	public static string BuildMoveItemRequest(IxneVexMail.MailServer server, IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder folder)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(EwsSoap.GetEnvelopeHeader(server.GetEwsVersion(), false));
		stringBuilder.Append(EwsSoap.BodyBegin);
		stringBuilder.Append("<MoveItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ToFolderId>" + string.Format("<t:FolderId Id=\"{0}\"/>", folder.UID) + "</ToFolderId><ItemIds>" + string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL) + "</ItemIds>");
		stringBuilder.Append("</MoveItem>");
		stringBuilder.Append(EwsSoap.BodyEnd);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Stores raw message bytes as a new item in the folder without sending them. content is
	/// base64-encoded whole into MimeContent, and an empty array produces an empty element. isRead
	/// then sets the new item's IsRead value explicitly.
	/// </summary>
	public static string BuildCreateItemRequest(IxneVexMail.MailServer server, IxneVexMail.Imap4Folder folder, byte[] content, bool isRead)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(EwsSoap.GetEnvelopeHeader(server.GetEwsVersion(), false));
		stringBuilder.Append(EwsSoap.BodyBegin);
		stringBuilder.Append("<CreateItem MessageDisposition=\"SaveOnly\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" ><SavedItemFolderId>" + string.Format("<t:FolderId Id=\"{0}\"/>", folder.UID) + "</SavedItemFolderId><Items><t:Message><t:MimeContent CharacterSet=\"utf-8\" >");
		stringBuilder.Append(Convert.ToBase64String(content));
		stringBuilder.Append("</t:MimeContent>" + ((!isRead) ? "<t:IsRead>false</t:IsRead>" : "<t:IsRead>true</t:IsRead>") + "</t:Message></Items>");
		stringBuilder.Append("</CreateItem>");
		stringBuilder.Append(EwsSoap.BodyEnd);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Same shape as the move request, but CopyItem leaves the source item where it is.
	/// </summary>
	public static string BuildCopyItemRequest(IxneVexMail.MailServer server, IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder folder)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(EwsSoap.GetEnvelopeHeader(server.GetEwsVersion(), false));
		stringBuilder.Append(EwsSoap.BodyBegin);
		stringBuilder.Append("<CopyItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"><ToFolderId>" + string.Format("<t:FolderId Id=\"{0}\"/>", folder.UID) + "</ToFolderId><ItemIds>" + string.Format("<t:ItemId Id=\"{0}\" />", info.UIDL) + "</ItemIds>");
		stringBuilder.Append("</CopyItem>");
		stringBuilder.Append(EwsSoap.BodyEnd);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Updates only message:IsRead, from the isRead argument rather than from info.Flags. The
	/// change key is read from info.EwsChangeKeyValue, a different member from the EWSChangeKey
	/// used by the other update builders.
	/// </summary>
	public static string BuildSetReadRequest(IxneVexMail.MailServer server, IxneVexMail.MailInfo info, bool isRead)
	{
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(EwsSoap.GetEnvelopeHeader(server.GetEwsVersion(), false));
		stringBuilder.Append(EwsSoap.BodyBegin);
		stringBuilder.Append("<UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");
		stringBuilder.Append("<ItemChanges><t:ItemChange>" + string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", info.UIDL, info.EwsChangeKeyValue) + "<t:Updates><t:SetItemField><t:FieldURI FieldURI=\"message:IsRead\"/><t:Message>" + ((!isRead) ? "<t:IsRead>false</t:IsRead>" : "<t:IsRead>true</t:IsRead>") + "</t:Message></t:SetItemField></t:Updates></t:ItemChange></ItemChanges>");
		stringBuilder.Append("</UpdateItem>");
		stringBuilder.Append(EwsSoap.BodyEnd);
		return stringBuilder.ToString();
	}

	/// <summary>
	/// Lists one page of a folder's items with a fixed set of properties, size, draft state, IsRead
	/// and extended properties 0x1081 and 0x1090, and adds more only when param asks for them. flag
	/// is also passed to the envelope header, because the GetFollowUpFlag option is what adds
	/// item:Flag below.
	/// </summary>
	public static string BuildFindItemRequest(IxneVexMail.MailServer server, string folderId, IxneVexMail.GetMailInfosParamType param, int offset, int maxEntries)
	{
		bool flag = (param.GetMailInfosOptions & IxneVexMail.GetMailInfosOptionType.GetFollowUpFlag) == IxneVexMail.GetMailInfosOptionType.GetFollowUpFlag;
		System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
		stringBuilder.Append(EwsSoap.GetEnvelopeHeader(server.GetEwsVersion(), flag));
		stringBuilder.Append(EwsSoap.BodyBegin);
		stringBuilder.Append("<FindItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\" Traversal=\"Shallow\"><ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:AdditionalProperties><t:FieldURI FieldURI=\"item:Size\"/><t:FieldURI FieldURI=\"item:IsDraft\"/><t:FieldURI FieldURI=\"message:IsRead\"/>");
		// The PR_ENTRYID option adds two binary extended properties, 0x0FFF and 0x3013, to each
		// returned item.
		if ((param.GetMailInfosOptions & IxneVexMail.GetMailInfosOptionType.PR_ENTRYID) == IxneVexMail.GetMailInfosOptionType.PR_ENTRYID)
		{
			stringBuilder.Append("<t:ExtendedFieldURI PropertyTag=\"0x0FFF\" PropertyType=\"Binary\"/>");
			stringBuilder.Append("<t:ExtendedFieldURI PropertyTag=\"0x3013\" PropertyType=\"Binary\"/>");
		}
		stringBuilder.Append("<t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\"/>");
		stringBuilder.Append("<t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\"/>");
		if ((param.GetMailInfosOptions & IxneVexMail.GetMailInfosOptionType.GetCategories) == IxneVexMail.GetMailInfosOptionType.GetCategories)
		{
			stringBuilder.Append("<t:FieldURI FieldURI=\"item:Categories\"/>");
		}
		if ((param.GetMailInfosOptions & IxneVexMail.GetMailInfosOptionType.GetFollowUpFlag) == IxneVexMail.GetMailInfosOptionType.GetFollowUpFlag)
		{
			stringBuilder.Append("<t:FieldURI FieldURI=\"item:Flag\"/>");
		}
		stringBuilder.Append("</t:AdditionalProperties></ItemShape>");
		// Paging counts from the start of the folder. For example, offset 50 with maxEntries 50
		// asks for items 51 to 100, and callers step offset by the page size to walk the folder.
		stringBuilder.Append(string.Format("<IndexedPageItemView  BasePoint=\"Beginning\" Offset=\"{0}\" MaxEntriesReturned=\"{1}\"/>", offset, maxEntries));
		// The restriction text from param is placed after the paging view and before
		// ParentFolderIds, which is the element order the FindItem schema expects.
		stringBuilder.Append(param.ToEwsRestriction());
		stringBuilder.Append("<ParentFolderIds>");
		// Any casing of inbox is sent as the distinguished inbox rather than as a folder id, and
		// any other value is taken as a literal EWS FolderId.
		if (string.Compare(folderId, "inbox", true) == 0)
		{
			// With a non-empty alias, a Mailbox element naming that address is added, so the
			// search runs on that mailbox's inbox instead of the signed-in user's own.
			if (server.Alias.Length > 0)
			{
				stringBuilder.Append("<t:DistinguishedFolderId Id=\"inbox\">");
				stringBuilder.Append(string.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", server.Alias));
				stringBuilder.Append("</t:DistinguishedFolderId>");
			}
			else
			{
				stringBuilder.Append("<t:DistinguishedFolderId Id=\"inbox\" />");
			}
		}
		else
		{
			stringBuilder.Append(string.Format("<t:FolderId Id=\"{0}\"/>", folderId));
		}
		stringBuilder.Append("</ParentFolderIds>");
		stringBuilder.Append("</FindItem>");
		stringBuilder.Append(EwsSoap.BodyEnd);
		return stringBuilder.ToString();
	}
}
