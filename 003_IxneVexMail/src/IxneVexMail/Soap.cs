/*
 * Builds complete EWS SOAP request strings for single-item operations: reading an item's flag,
 * categories, MIME content or header fields; updating read state, flags and categories; deleting,
 * moving, copying and creating items; and a paged listing of a folder. Each static method first
 * assembles the operation XML, either inline or in a separate builder that is spliced in
 * afterwards. It then wraps that XML in the same sequence: the header from
 * SoapHelper.CreateSoapHeader for the server's version string, SoapHelper.SoapBodyBegin, the
 * operation element, and SoapHelper.SoapBodyEnd. Items are addressed by MailInfo.UIDL and folders
 * by Imap4Folder.UID or a folder id string, and the caller sends the returned text.
 */
#pragma warning disable 1591
using System;
using System.Text;

namespace IxneVexMail
{
    /// <summary>
    /// Has no fields, and every member is static and returns a fresh string, so the builders can be
    /// called in any order and from any caller.
    /// </summary>
    internal class Soap
    {
        /// <summary>
        /// Replaces the item's categories with the XML returned by categories.ToEWSCategoryXml(),
        /// placed inside the t:Message of one SetItemField on item:Categories; the item is
        /// addressed by UIDL together with EWSChangeKey.
        /// </summary>
        public static string CreateUpdateCategoryRequest(MailServer serverInfo, MailInfo mailinfo, CategoryCollection categories)
        {
            // The ItemChanges block is built first so that it can be appended whole between the
            // UpdateItem tags further down.
            StringBuilder sbRequest = new StringBuilder();
            // Sending the change key with the id ties the update to the item version that MailInfo
            // last recorded.
            sbRequest.Append("<ItemChanges><t:ItemChange>" +
                             String.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", mailinfo.UIDL, mailinfo.EWSChangeKey) +
                             "<t:Updates><t:SetItemField><t:FieldURI FieldURI=\"item:Categories\"/><t:Message>" +
                             categories.ToEWSCategoryXml() +
                             "</t:Message></t:SetItemField></t:Updates></t:ItemChange></ItemChanges>");

            #region "Generate EWS Request"

            // The envelope is plain string concatenation, so header, body begin, operation and
            // body end must be appended in exactly this order to produce well-formed SOAP.
            StringBuilder sbSoap = new StringBuilder();

            // Soap Header
            sbSoap.Append(SoapHelper.CreateSoapHeader(serverInfo.GetServerVersionString(), false));

            // Soap Body Begin
            sbSoap.Append(SoapHelper.SoapBodyBegin);

            // SetCategories
            sbSoap.Append("<UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"> ");

            // Splices the prebuilt ItemChanges block between the opening and closing UpdateItem
            // tags.
            sbSoap.Append(sbRequest.ToString());

            sbSoap.Append("</UpdateItem>");

            // Soap Body End
            sbSoap.Append(SoapHelper.SoapBodyEnd);
            #endregion

            return sbSoap.ToString();
        }

        /// <summary>
        /// Create flag request soap parameter
        /// </summary>
        /// <param name="serverInfo">Mail Server instance</param>
        /// <param name="mailinfo">Mail Info</param>
        /// <param name="flag">MailInfo exchange flag string</param>
        /// <returns>soap message</returns>
        public static string CreateUpdateFlagRequest(MailServer serverInfo, MailInfo mailinfo, string flag)
        {
            StringBuilder sbRequest = new StringBuilder();
            // The flag argument is copied verbatim into t:FlagStatus, so the caller must pass the
            // exact status text the server accepts.
            sbRequest.Append("<ItemChanges><t:ItemChange>" +
                             String.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", mailinfo.UIDL, mailinfo.EWSChangeKey) +
                             "<t:Updates><t:SetItemField><t:FieldURI FieldURI=\"item:Flag\"/><t:Message><t:Flag><t:FlagStatus>" + flag +
                             "</t:FlagStatus></t:Flag></t:Message></t:SetItemField></t:Updates></t:ItemChange></ItemChanges>");

            #region "Generate EWS Request"

            // The header gets true here, as in CreateSoapBodyGetExchangeFlag and in the listing
            // request when it asks for item:Flag; the other builders pass false.
            StringBuilder sbSoap = new StringBuilder();

            // Soap Header
            sbSoap.Append(SoapHelper.CreateSoapHeader(serverInfo.GetServerVersionString(), true));

            // Soap Body Begin
            sbSoap.Append(SoapHelper.SoapBodyBegin);

            // SetFlag
            sbSoap.Append("<UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"> ");

            // The ItemChanges block goes inside UpdateItem, after its opening tag and before its
            // closing tag.
            sbSoap.Append(sbRequest.ToString());

            sbSoap.Append("</UpdateItem>");

            // Soap Body End
            sbSoap.Append(SoapHelper.SoapBodyEnd);
            #endregion

            return sbSoap.ToString();
        }

        /// <summary>
        /// Writes three fields in one ItemChange, all taken from mailinfo.Flags: message:IsRead
        /// from Seen, integer property 0x1081 from Forwarded or Answered, and integer property
        /// 0x1090 from Flagged. Every field is written on every call, so a clear bit overwrites the
        /// server's value instead of leaving it untouched.
        /// </summary>
        public static string CreateUpdateFollowupFlagRequest(MailServer serverInfo, MailInfo mailinfo)
        {
            StringBuilder sbRequest = new StringBuilder();
            // The 0x1081 value follows a priority: Forwarded gives 104, otherwise Answered gives
            // 102, otherwise 101. For example, Flags with both Answered and Forwarded set yields
            // 104, and Flags with only Seen yields IsRead true and 101. Each test masks one bit
            // and compares with that bit, so the other bits do not influence it.
            sbRequest.Append("<ItemChanges><t:ItemChange>" +
                             String.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", mailinfo.UIDL, mailinfo.EWSChangeKey) +
                             "<t:Updates>" +

                             "<t:SetItemField><t:FieldURI FieldURI=\"message:IsRead\"/><t:Message>" +
                             ((mailinfo.Flags & MailFlagsType.Seen) == MailFlagsType.Seen ? "<t:IsRead>true</t:IsRead>" : "<t:IsRead>false</t:IsRead>") +
                             "</t:Message></t:SetItemField>" +

                             ((mailinfo.Flags & MailFlagsType.Forwarded) == MailFlagsType.Forwarded ?
                             "<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\"/><t:Message>" +
                             "<t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\" />" +
                             "<t:Value>104</t:Value></t:ExtendedProperty></t:Message></t:SetItemField>"

                             : (((mailinfo.Flags & MailFlagsType.Answered) == MailFlagsType.Answered) ?
                                "<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\"/><t:Message>" +
                                "<t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\" />" +
                                "<t:Value>102</t:Value></t:ExtendedProperty></t:Message></t:SetItemField>"
                                :
                                "<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\"/><t:Message>" +
                                "<t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\" />" +
                                "<t:Value>101</t:Value></t:ExtendedProperty></t:Message></t:SetItemField>")) +


                             ((mailinfo.Flags & MailFlagsType.Flagged) == MailFlagsType.Flagged ?
                             // Follow up flag   - flagged
                             "<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\"/><t:Message>" +
                             "<t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\" />" +
                             "<t:Value>2</t:Value>" +
                             "</t:ExtendedProperty></t:Message></t:SetItemField>"
                             :
                             // Follow up flag   - clear flag
                             "<t:SetItemField><t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\"/><t:Message>" +
                             "<t:ExtendedProperty><t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\" />" +
                             "<t:Value>0</t:Value>" +
                             "</t:ExtendedProperty></t:Message></t:SetItemField>") +
                             "</t:Updates></t:ItemChange></ItemChanges>");


            #region "Generate EWS Request"

            // This update passes false to the header, unlike CreateUpdateFlagRequest, even though
            // it also changes follow-up state.
            StringBuilder sbSoap = new StringBuilder();

            // Soap Header
            sbSoap.Append(SoapHelper.CreateSoapHeader(serverInfo.GetServerVersionString(), false));

            // Soap Body Begin
            sbSoap.Append(SoapHelper.SoapBodyBegin);

            // SetFollowupFlag
            sbSoap.Append("<UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\"> ");

            // The three SetItemField entries built above travel in this single UpdateItem.
            sbSoap.Append(sbRequest.ToString());

            sbSoap.Append("</UpdateItem>");

            // Soap Body End
            sbSoap.Append(SoapHelper.SoapBodyEnd);
            #endregion

            return sbSoap.ToString();
        }

        /// <summary>
        /// Reads only the item id plus item:Flag for the item named by UIDL; MIME content is
        /// switched off to keep the response small, and a read needs no change key.
        /// </summary>
        public static string CreateSoapBodyGetExchangeFlag(MailServer serverInfo, MailInfo mailinfo)
        {
            // The header gets true, matching the other builders that read or write item:Flag.
            StringBuilder sbSoap = new StringBuilder();

            // Soap Header
            sbSoap.Append(SoapHelper.CreateSoapHeader(serverInfo.GetServerVersionString(), true));

            // Soap Body Begin
            sbSoap.Append(SoapHelper.SoapBodyBegin);

            // Soap Body
            sbSoap.Append("<GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");

            // BaseShape IdOnly with one AdditionalProperties entry limits the response to the id
            // and the flag.
            sbSoap.Append("<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent><t:AdditionalProperties><t:FieldURI FieldURI=\"item:Flag\"/></t:AdditionalProperties></ItemShape>");

            sbSoap.Append("<ItemIds>" + String.Format("<t:ItemId Id=\"{0}\" />", mailinfo.UIDL) + "</ItemIds>");

            sbSoap.Append("</GetItem>");

            // Soap Body End
            sbSoap.Append(SoapHelper.SoapBodyEnd);

            return sbSoap.ToString();
        }

        /// <summary>
        /// Same shape as CreateSoapBodyGetExchangeFlag, but it asks for item:Categories and passes
        /// false to the header.
        /// </summary>
        public static string CreateSoapBodyGetExchangeCategories(MailServer serverInfo, MailInfo mailinfo)
        {
            StringBuilder sbSoap = new StringBuilder();

            // Soap Header
            sbSoap.Append(SoapHelper.CreateSoapHeader(serverInfo.GetServerVersionString(), false));

            // Soap Body Begin
            sbSoap.Append(SoapHelper.SoapBodyBegin);

            // Soap Body
            sbSoap.Append("<GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");

            sbSoap.Append("<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent><t:AdditionalProperties><t:FieldURI FieldURI=\"item:Categories\"/></t:AdditionalProperties></ItemShape>");

            sbSoap.Append("<ItemIds>" + String.Format("<t:ItemId Id=\"{0}\" />", mailinfo.UIDL) + "</ItemIds>");

            sbSoap.Append("</GetItem>");

            // Soap Body End
            sbSoap.Append(SoapHelper.SoapBodyEnd);

            return sbSoap.ToString();
        }

        /// <summary>
        /// Removes the item named by UIDL with DeleteType HardDelete; unlike the UpdateItem
        /// builders, it sends no change key.
        /// </summary>
        public static string CreateSoapBodyDelMessageRequest(MailServer serverInfo, MailInfo mailinfo)
        {
            StringBuilder sbSoap = new StringBuilder();

            // Soap Header
            sbSoap.Append(SoapHelper.CreateSoapHeader(serverInfo.GetServerVersionString(), false));

            // Soap Body Begin
            sbSoap.Append(SoapHelper.SoapBodyBegin);

            // Soap Body
            sbSoap.Append("<DeleteItem DeleteType=\"HardDelete\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");

            // A single ItemId is sent, so each call deletes exactly one item.
            sbSoap.Append("<ItemIds>" + String.Format("<t:ItemId Id=\"{0}\" />", mailinfo.UIDL) + "</ItemIds>");

            sbSoap.Append("</DeleteItem>");

            // Soap Body End
            sbSoap.Append(SoapHelper.SoapBodyEnd);

            return sbSoap.ToString();
        }

        /// <summary>
        /// Fetches the full message: BaseShape IdOnly keeps the other properties out while
        /// IncludeMimeContent true returns the raw MIME content, which the caller must extract from
        /// the response.
        /// </summary>
        public static string CreateSoapBodyMailRequest(MailServer serverInfo, MailInfo mailinfo)
        {
            StringBuilder sbSoap = new StringBuilder();

            // Soap Header
            sbSoap.Append(SoapHelper.CreateSoapHeader(serverInfo.GetServerVersionString(), false));

            // Soap Body Begin
            sbSoap.Append(SoapHelper.SoapBodyBegin);

            // Soap Body
            sbSoap.Append("<GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");

            sbSoap.Append("<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>true</t:IncludeMimeContent></ItemShape>");

            sbSoap.Append("<ItemIds>" + String.Format("<t:ItemId Id=\"{0}\" />", mailinfo.UIDL) + "</ItemIds>");

            sbSoap.Append("</GetItem>");

            // Soap Body End
            sbSoap.Append(SoapHelper.SoapBodyEnd);

            return sbSoap.ToString();
        }

        /// <summary>
        /// Fetches header-level fields without MIME content. The common part asks for creation
        /// time, Internet headers, subject and attachment presence; the remaining fields depend on
        /// IsPostItem.
        /// </summary>
        public static string CreateSoapBodyPeekMailHeaderRequest(MailServer serverInfo, MailInfo mailinfo)
        {
            StringBuilder sbSoap = new StringBuilder();

            // Soap Header
            sbSoap.Append(SoapHelper.CreateSoapHeader(serverInfo.GetServerVersionString(), false));

            // Soap Body Begin
            sbSoap.Append(SoapHelper.SoapBodyBegin);

            // Soap Body
            sbSoap.Append("<GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">");

            // AdditionalProperties is left open here, because each branch below appends its own
            // fields and then closes it.
            sbSoap.Append("<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent><t:AdditionalProperties><t:FieldURI FieldURI=\"item:DateTimeCreated\" />" +
                      "<t:FieldURI FieldURI=\"item:InternetMessageHeaders\" /><t:FieldURI FieldURI=\"item:Subject\" /><t:FieldURI FieldURI=\"item:HasAttachments\" />");

            // Post items ask for the DisplayCc and DisplayTo strings plus message:From, while
            // ordinary messages ask for the Internet message id and the structured From, To and Cc
            // recipients. Both branches must end by closing AdditionalProperties and ItemShape, or
            // the request is malformed.
            if (mailinfo.IsPostItem)
            {
                sbSoap.Append("<t:FieldURI FieldURI=\"item:InternetMessageHeaders\" />" +
                          "<t:FieldURI FieldURI=\"item:DisplayCc\" />" +
                          "<t:FieldURI FieldURI=\"item:DisplayTo\" />" +
                          "<t:FieldURI FieldURI=\"message:From\" /></t:AdditionalProperties></ItemShape>");
            }
            else
            {
                sbSoap.Append("<t:FieldURI FieldURI=\"message:InternetMessageId\" />" +
                          "<t:FieldURI FieldURI=\"message:From\" />" +
                          "<t:FieldURI FieldURI=\"message:ToRecipients\" />" +
                          "<t:FieldURI FieldURI=\"message:CcRecipients\" /></t:AdditionalProperties></ItemShape>");
            }

            // ItemIds comes after ItemShape, the order in which GetItem expects its children.
            sbSoap.Append("<ItemIds>" + String.Format("<t:ItemId Id=\"{0}\" />", mailinfo.UIDL) + "</ItemIds>");

            sbSoap.Append("</GetItem>");

            // Soap Body End
            sbSoap.Append(SoapHelper.SoapBodyEnd);

            return sbSoap.ToString();
        }

        /// <summary>
        /// Moves the item named by UIDL into destinationfolder.UID; no change key is sent.
        /// </summary>
        public static string CreateSoapBodyMoveMessageRequest(MailServer serverInfo, MailInfo mailinfo, Imap4Folder destinationfolder)
        {
            StringBuilder sbSoap = new StringBuilder();

            // Soap Header
            sbSoap.Append(SoapHelper.CreateSoapHeader(serverInfo.GetServerVersionString(), false));

            // Soap Body Begin
            sbSoap.Append(SoapHelper.SoapBodyBegin);

            // Soap Body
            sbSoap.Append("<MoveItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");

            // ToFolderId is appended before ItemIds because MoveItem expects its children in that
            // order.
            sbSoap.Append("<ToFolderId>" + String.Format("<t:FolderId Id=\"{0}\"/>", destinationfolder.UID) + "</ToFolderId>");

            sbSoap.Append("<ItemIds>" + String.Format("<t:ItemId Id=\"{0}\" />", mailinfo.UIDL) + "</ItemIds>");

            sbSoap.Append("</MoveItem>");

            // Soap Body End
            sbSoap.Append(SoapHelper.SoapBodyEnd);

            return sbSoap.ToString();
        }

        /// <summary>
        /// Creates a new message in destinationfolder from raw bytes, using SaveOnly so the message
        /// is stored and not sent, and sets its read state from isread.
        /// </summary>
        public static string CreateSoapBodyInsertMessageRequest(MailServer serverInfo, Imap4Folder destinationfolder, byte[] mailcontent, bool isread)
        {
            StringBuilder sbSoap = new StringBuilder();

            // Soap Header
            sbSoap.Append(SoapHelper.CreateSoapHeader(serverInfo.GetServerVersionString(), false));

            // Soap Body Begin
            sbSoap.Append(SoapHelper.SoapBodyBegin);

            // Soap Body
            sbSoap.Append("<CreateItem MessageDisposition=\"SaveOnly\" xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" >");

            // SavedItemFolderId must come before Items inside CreateItem.
            sbSoap.Append("<SavedItemFolderId>" + String.Format("<t:FolderId Id=\"{0}\"/>", destinationfolder.UID) + "</SavedItemFolderId>");

            sbSoap.Append("<Items><t:Message>" +
                          "<t:MimeContent CharacterSet=\"utf-8\" >");

            // Convert.ToBase64String turns every 3 bytes into 4 characters; for example, a
            // 300-byte message becomes 400 characters. An empty array gives an empty element, and
            // a null array throws ArgumentNullException.
            sbSoap.Append(Convert.ToBase64String(mailcontent));

            // IsRead follows MimeContent, matching the order of elements inside t:Message.
            sbSoap.Append("</t:MimeContent>" +
                          (isread ? "<t:IsRead>true</t:IsRead>" : "<t:IsRead>false</t:IsRead>") +
                          "</t:Message></Items>");

            sbSoap.Append("</CreateItem>");

            // Soap Body End
            sbSoap.Append(SoapHelper.SoapBodyEnd);

            return sbSoap.ToString();
        }

        /// <summary>
        /// Copies the item named by UIDL into destinationfolder.UID, with the same element order as
        /// CreateSoapBodyMoveMessageRequest.
        /// </summary>
        public static string CreateSoapBodyCopyMessageRequest(MailServer serverInfo, MailInfo mailinfo, Imap4Folder destinationfolder)
        {
            StringBuilder sbSoap = new StringBuilder();

            // Soap Header
            sbSoap.Append(SoapHelper.CreateSoapHeader(serverInfo.GetServerVersionString(), false));

            // Soap Body Begin
            sbSoap.Append(SoapHelper.SoapBodyBegin);

            // Soap Body
            sbSoap.Append("<CopyItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");

            sbSoap.Append("<ToFolderId>" + String.Format("<t:FolderId Id=\"{0}\"/>", destinationfolder.UID) + "</ToFolderId>");

            sbSoap.Append("<ItemIds>" + String.Format("<t:ItemId Id=\"{0}\" />", mailinfo.UIDL) + "</ItemIds>");

            sbSoap.Append("</CopyItem>");

            // Soap Body End
            sbSoap.Append(SoapHelper.SoapBodyEnd);

            return sbSoap.ToString();
        }

        /// <summary>
        /// Sets only message:IsRead on one item. The change key comes from info.ExchangeChangeCode,
        /// whereas the other UpdateItem builders use EWSChangeKey.
        /// </summary>
        public static string CreateUpdateReadFlagRequest(MailServer serverInfo, MailInfo info, bool isread)
        {
            StringBuilder sbRequest = new StringBuilder();
            // isread picks the literal true or false text for t:IsRead.
            sbRequest.Append("<ItemChanges><t:ItemChange>" +
                             String.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", info.UIDL, info.ExchangeChangeCode) +
                             "<t:Updates><t:SetItemField><t:FieldURI FieldURI=\"message:IsRead\"/><t:Message>" +
                             (isread ? "<t:IsRead>true</t:IsRead>" : "<t:IsRead>false</t:IsRead>") +
                             "</t:Message></t:SetItemField></t:Updates></t:ItemChange></ItemChanges>");

            #region "Generate EWS Request"

            StringBuilder sbSoap = new StringBuilder();

            // Soap Header
            sbSoap.Append(SoapHelper.CreateSoapHeader(serverInfo.GetServerVersionString(), false));

            // Soap Body Begin
            sbSoap.Append(SoapHelper.SoapBodyBegin);

            // UpdateReadFlag
            sbSoap.Append("<UpdateItem MessageDisposition=\"SaveOnly\" ConflictResolution=\"AutoResolve\"  xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\">");

            sbSoap.Append(sbRequest.ToString());

            sbSoap.Append("</UpdateItem>");

            // Soap Body End
            sbSoap.Append(SoapHelper.SoapBodyEnd);
            #endregion

            return sbSoap.ToString();
        }

        /// <summary>
        /// Builds a paged FindItem over one folder. Every call asks for size, draft state, read
        /// state and the two integer properties written by CreateUpdateFollowupFlagRequest. Options
        /// in param add two binary properties, categories and item:Flag, and
        /// param.GetSortingXmlElement supplies the ordering.
        /// </summary>
        public static string CreateGetAllMailInfosRequest(MailServer serverInfo, string folderid, GetMailInfosParamType param, int startindex, int count)
        {
            StringBuilder sbSoapRequest;
            // Computed once because it controls both the item:Flag field and the header's second
            // argument.
            bool bGetFollowupFlag = ((param.GetMailInfosOptions & GetMailInfosOptionType.GetFollowUpFlag) == GetMailInfosOptionType.GetFollowUpFlag);

            // The builder is left open after the last FieldURI so the optional fields below can be
            // added before AdditionalProperties is closed.
            sbSoapRequest = new StringBuilder(
                "<FindItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\" Traversal=\"Shallow\">" +
                "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:AdditionalProperties><t:FieldURI FieldURI=\"item:Size\"/><t:FieldURI FieldURI=\"item:IsDraft\"/><t:FieldURI FieldURI=\"message:IsRead\"/>"
                );

            {
                // Each option is tested by masking its bit, so several options can be combined in
                // GetMailInfosOptions.
                if ((param.GetMailInfosOptions & GetMailInfosOptionType.PR_ENTRYID) == GetMailInfosOptionType.PR_ENTRYID)
                {
                    sbSoapRequest.Append("<t:ExtendedFieldURI PropertyTag=\"0x0FFF\" PropertyType=\"Binary\"/>");
                    sbSoapRequest.Append("<t:ExtendedFieldURI PropertyTag=\"0x3013\" PropertyType=\"Binary\"/>");
                }
                // These two integer properties are requested on every call, whatever the options
                // say.
                sbSoapRequest.Append("<t:ExtendedFieldURI PropertyTag=\"0x1081\" PropertyType=\"Integer\"/>");
                sbSoapRequest.Append("<t:ExtendedFieldURI PropertyTag=\"0x1090\" PropertyType=\"Integer\"/>");

                // Categories are requested only when the GetCategories option is set.
                if ((param.GetMailInfosOptions & GetMailInfosOptionType.GetCategories) == GetMailInfosOptionType.GetCategories)
                {
                    sbSoapRequest.Append("<t:FieldURI FieldURI=\"item:Categories\"/>");
                }
            }

            // item:Flag is requested only when GetFollowUpFlag is set, and the same condition
            // decides the header argument below.
            if (bGetFollowupFlag)
            {
                sbSoapRequest.Append("<t:FieldURI FieldURI=\"item:Flag\"/>");
            }

            // Closes the field list; every optional field has to be appended before this line.
            sbSoapRequest.Append("</t:AdditionalProperties></ItemShape>");

            // Paging starts from the beginning of the folder: startindex 50 with count 25 produces
            // Offset="50" and MaxEntriesReturned="25", covering at most items 51 to 75.
            sbSoapRequest.Append(string.Format("<IndexedPageItemView  BasePoint=\"Beginning\" Offset=\"{0}\" MaxEntriesReturned=\"{1}\"/>", startindex, count));
            // The sorting element comes after the view and before ParentFolderIds, the order
            // FindItem expects.
            sbSoapRequest.Append(param.GetSortingXmlElement());
            sbSoapRequest.Append("<ParentFolderIds>");
            // string.Compare with ignoreCase true, so "Inbox" or "INBOX" also selects the
            // distinguished inbox rather than being used as a folder id.
            if (string.Compare(folderid, "inbox", true) == 0)
            {
                // A non-empty Alias adds a Mailbox element, so the inbox of that address is
                // searched instead of the signed-in user's; with an empty Alias the self-closing
                // form is used.
                if (serverInfo.Alias.Length > 0)
                {
                    sbSoapRequest.Append("<t:DistinguishedFolderId Id=\"inbox\">");
                    sbSoapRequest.Append(String.Format("<t:Mailbox><t:EmailAddress>{0}</t:EmailAddress></t:Mailbox>", serverInfo.Alias));
                    sbSoapRequest.Append("</t:DistinguishedFolderId>");
                }
                else
                {
                    sbSoapRequest.Append("<t:DistinguishedFolderId Id=\"inbox\" />");
                }
            }
            else
            {
                // Any folder name other than inbox is passed through unchanged as an EWS folder
                // id.
                sbSoapRequest.Append(String.Format("<t:FolderId Id=\"{0}\"/>", folderid));
            }
            sbSoapRequest.Append("</ParentFolderIds>");
            sbSoapRequest.Append("</FindItem>");

            #region "Generate EWS Request"

            // The FindItem body is finished before the envelope starts, so it is appended in one
            // piece between body begin and body end.
            StringBuilder sbSoap = new StringBuilder();

            // Soap Header
            sbSoap.Append(SoapHelper.CreateSoapHeader(serverInfo.GetServerVersionString(), bGetFollowupFlag));

            // Soap Body Begin
            sbSoap.Append(SoapHelper.SoapBodyBegin);

            // Soap Body
            sbSoap.Append(sbSoapRequest.ToString());

            // Soap Body End
            sbSoap.Append(SoapHelper.SoapBodyEnd);
            #endregion

            return sbSoap.ToString();
        }
    }
}
#pragma warning restore 1591
