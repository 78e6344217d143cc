/*
 * Turns the XML text of EWS responses into results for the mail layer. Each public static method
 * parses the text with EwsResponse.Parse, picks the response message for one operation name and
 * passes it to CheckResponse. The update, delete, copy, move and create calls stop there. The read
 * calls build a private instance around the parsed response and hand the message to a parser.
 * Those parsers share the response's namespace manager and selection helpers to fill MailInfo
 * records, category lists, follow-up flags, raw MIME bytes or a header block built from item
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Xml;

namespace IxneVexMail
{

    /// <summary>
    ///     Utility class to handle EWS item operations such as move, copy, delete, categories, follow-up flags and read state.
    /// </summary>
    internal class EwsItemHandler
    {
        /// <summary>
        /// Parsed response whose namespace manager and node helpers all instance parsers use; it is
        /// set once in the constructor and never replaced.
        /// </summary>
        private EwsResponse ewsResponse;

        /// <summary>
        /// Only checks the UpdateItem result; nothing is returned, so any failure surfaces from
        /// Parse or CheckResponse.
        /// </summary>
        public static void SetItemProperties(String CommandText)
        {
            EwsResponse result = EwsResponse.Parse(CommandText);
            XmlNode response = result.GetResponseMessage("UpdateItem");

            result.CheckResponse(response);
        }

        /// <summary>
        /// The caller's categories are stored on info only after CheckResponse returns, so if it
        /// throws, info.Categories keeps its old value; the returned XML is not read for
        /// categories.
        /// </summary>
        public static void SetCategories(String CommandText, ref CategoryCollection categories, ref MailInfo info)
        {
            EwsResponse result = EwsResponse.Parse(CommandText);
            XmlNode response = result.GetResponseMessage("UpdateItem");

            result.CheckResponse(response);

            info.Categories = categories;
        }

        /// <summary>
        /// Reads categories from the first item of a GetItem response; ParseCategoriesResponse
        /// replaces info.Categories and returns that same collection.
        /// </summary>
        public static CategoryCollection GetCategories(String CommandText, ref MailInfo info)
        {
            EwsResponse result = EwsResponse.Parse(CommandText);
            XmlNode response = result.GetResponseMessage("GetItem");

            result.CheckResponse(response);

            EwsItemHandler handler = new EwsItemHandler(result);
            return handler.ParseCategoriesResponse(response, ref info);
        }

        /// <summary>
        /// Checks the UpdateItem result only; info is neither read nor modified here.
        /// </summary>
        public static void SetFollowUpFlag(String CommandText, ref MailInfo info)
        {
            EwsResponse result = EwsResponse.Parse(CommandText);
            XmlNode response = result.GetResponseMessage("UpdateItem");

            result.CheckResponse(response);
        }

        public static String GetFollowUpFlag(String CommandText, ref MailInfo info)
        {
            EwsResponse result = EwsResponse.Parse(CommandText);
            XmlNode response = result.GetResponseMessage("GetItem");

            result.CheckResponse(response);

            EwsItemHandler handler = new EwsItemHandler(result);
            return handler.ParseFollowUpFlagResponse(response, ref info);
        }

        /// <summary>
        /// Appends one MailInfo per returned item to mails and returns ParseFindItems' result,
        /// which is true only when the server marked the range as not including the last item and
        /// items came back.
        /// </summary>
        public static bool FindItems(String CommandText, ref List<MailInfo> mails)
        {
            EwsResponse result = EwsResponse.Parse(CommandText);
            XmlNode response = result.GetResponseMessage("FindItem");

            result.CheckResponse(response);

            EwsItemHandler handler = new EwsItemHandler(result);
            return handler.ParseFindItems(response, ref mails);
        }

        /// <summary>
        /// Delete, update, copy, create and move differ only in the operation name given to
        /// GetResponseMessage; none of them reads the returned items.
        /// </summary>
        public static void DeleteItem(String CommandText)
        {
            EwsResponse result = EwsResponse.Parse(CommandText);
            XmlNode response = result.GetResponseMessage("DeleteItem");

            result.CheckResponse(response);
        }

        public static void UpdateItem(String CommandText)
        {
            EwsResponse result = EwsResponse.Parse(CommandText);
            XmlNode response = result.GetResponseMessage("UpdateItem");

            result.CheckResponse(response);
        }

        public static void CopyItem(String CommandText)
        {
            EwsResponse result = EwsResponse.Parse(CommandText);
            XmlNode response = result.GetResponseMessage("CopyItem");
            result.CheckResponse(response);
        }

        public static void CreateItem(String CommandText)
        {
            EwsResponse result = EwsResponse.Parse(CommandText);
            XmlNode response = result.GetResponseMessage("CreateItem");

            result.CheckResponse(response);
        }

        public static void MoveItem(String CommandText)
        {
            EwsResponse result = EwsResponse.Parse(CommandText);
            XmlNode response = result.GetResponseMessage("MoveItem");
            result.CheckResponse(response);
        }


        /// <summary>
        /// Decodes the first item's MimeContent from base64 into the raw message bytes.
        /// </summary>
        public static byte[] GetMimeContent(String CommandText)
        {
            EwsResponse result = EwsResponse.Parse(CommandText);
            XmlNode response = result.GetResponseMessage("GetItem");

            result.CheckResponse(response);

            EwsItemHandler handler = new EwsItemHandler(result);
            return handler.ParseMimeContent(response);
        }

        /// <summary>
        /// Returns a header block assembled by ParseHeaders, not the message's MIME content.
        /// </summary>
        public static byte[] GetHeaders(String CommandText)
        {
            EwsResponse result = EwsResponse.Parse(CommandText);
            XmlNode response = result.GetResponseMessage("GetItem");

            result.CheckResponse(response);

            EwsItemHandler handler = new EwsItemHandler(result);
            return handler.ParseHeaders(response);
        }

        private byte[] ParseHeaders(XmlNode Response)
        {
            XmlNode Items = ewsResponse.SelectNode(Response, "m:Items");
            // A missing or empty Items element is reported as a MailServerException with code 500.
            if (Items == null || Items.FirstChild == null)
            {
                throw new MailServerException("500", "No message object found");
            }

            XmlNode message = Items.FirstChild;

            HeaderCollection header = new HeaderCollection();
            XmlNodeList nodeHeaders = message.SelectNodes("t:InternetMessageHeaders/t:InternetMessageHeader", ewsResponse.NamespaceManager);
            // Recorded before the loop so the fallback item headers at the end are added only when
            // the server sent no internet message headers at all.
            bool isHeaderExist = nodeHeaders.Count > 0;

            string HeaderName = null, HeaderValue = null;

            for (int i = 0; i < nodeHeaders.Count; i++)
            {
                XmlNode nheader = nodeHeaders[i];
                HeaderName = nheader.Attributes["HeaderName"].Value;
                HeaderValue = nheader.InnerText;

                // Subject is matched case-insensitively and re-encoded through
                // LicenseChecker.EncodeHeaderString with utf-8 and automatic transfer encoding;
                // every other header keeps its text as sent.
                if (String.Compare(HeaderName, "Subject", true) == 0)
                {
                    HeaderValue = LicenseChecker.EncodeHeaderString(HeaderValue, "utf-8", TransferEncoding.EncodingAuto);
                }

                header.Add(HeaderName, HeaderValue);
            }

            // From, To and Cc are added from the item's mailbox elements whether or not headers of
            // those names already came from the header list.
            AppendAddressHeaders(message, ref header);

            if (!isHeaderExist)
            {
                this.AppendItemHeaders(message, ref header);
            }

            // The collection's ToString text is returned as UTF-8 bytes.
            return Encoding.UTF8.GetBytes(header.ToString());
        }

        /// <summary>
        /// Builds a minimal header set from item properties when EWS sent no raw headers; each
        /// header is added only when its element exists, except MIME-Version, which is always 1.0.
        /// </summary>
        private void AppendItemHeaders(XmlNode Item, ref HeaderCollection header)
        {
            header.Add("MIME-Version", "1.0");

            XmlNode nSubject = Item.SelectSingleNode("t:Subject", ewsResponse.NamespaceManager);
            if (nSubject != null)
            {
                String subject = LicenseChecker.EncodeHeaderString(nSubject.InnerText, "utf-8", TransferEncoding.EncodingAuto);
                header.Add("Subject", subject);
            }

            XmlNode nInternetMessageId = Item.SelectSingleNode("t:InternetMessageId", ewsResponse.NamespaceManager);
            if (nInternetMessageId != null)
            {
                header.Add("Message-ID", nInternetMessageId.InnerText);
            }

            XmlNode nHasAttachments = Item.SelectSingleNode("t:HasAttachments", ewsResponse.NamespaceManager);
            if (nHasAttachments != null)
            {
                // HasAttachments of false in any letter case gives multipart/alternative; any
                // other text, including true, gives multipart/mixed.
                header.Add("Content-Type", string.Compare(nHasAttachments.InnerText, "false", true) == 0 ? "multipart/alternative" : "multipart/mixed");
            }

            XmlNode nDate = Item.SelectSingleNode("t:DateTimeCreated", ewsResponse.NamespaceManager);
            if (nDate != null)
            {
                DateTime dt = DateTime.Parse(nDate.InnerText);
                // Uses en-US day and month names so the header does not depend on the machine
                // culture; zzz yields an offset such as +01:00.
                String ddate = dt.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", new CultureInfo("en-US"));
                // Removes the character three places from the end, the colon of the offset, so
                // +01:00 becomes +0100.
                ddate = ddate.Remove(ddate.Length - 3, 1);
                header.Add("Date", ddate);
            }
        }

        /// <summary>
        /// From comes from the single From mailbox, To and Cc from all their mailbox entries;
        /// entries without an email address are skipped, and a list whose entries are all skipped
        /// adds no header.
        /// </summary>
        private void AppendAddressHeaders(XmlNode Item, ref HeaderCollection header)
        {
            MailAddress adr;

            XmlNode node = ewsResponse.SelectNode(Item, "t:From/t:Mailbox");
            if (this.ParseMailbox(node, out adr))
            {
                header.Add("From", adr.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
            }

            XmlNodeList nodes = Item.SelectNodes("t:ToRecipients/t:Mailbox", ewsResponse.NamespaceManager);
            if (nodes != null)
            {
                AddressCollection addrs = new AddressCollection();
                for (int i = 0; i < nodes.Count; i++)
                {
                    if (this.ParseMailbox(nodes[i], out adr))
                    {
                        addrs.Add(adr);
                    }
                }

                if (addrs.Count > 0)
                {
                    header.Add("To", addrs.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }
            }

            nodes = Item.SelectNodes("t:CcRecipients/t:Mailbox", ewsResponse.NamespaceManager);
            if (nodes != null)
            {
                AddressCollection addrs = new AddressCollection();
                for (int i = 0; i < nodes.Count; i++)
                {
                    if (this.ParseMailbox(nodes[i], out adr))
                    {
                        addrs.Add(adr);
                    }
                }

                if (addrs.Count > 0)
                {
                    header.Add("Cc", addrs.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
                }
            }
        }

        /// <summary>
        /// Returns false with adr null when the node is missing or its trimmed EmailAddress is
        /// empty; a missing Name still yields an address with an empty display name.
        /// </summary>
        private bool ParseMailbox(XmlNode Item, out MailAddress adr)
        {
            String name = "";
            String email = "";

            adr = null;

            if (Item == null)
            {
                return false;
            }

            XmlNode node = ewsResponse.SelectNode(Item, "t:Name");
            if (node != null)
            {
                name = node.InnerText.Trim();
            }

            node = ewsResponse.SelectNode(Item, "t:EmailAddress");
            if (node != null)
            {
                email = node.InnerText.Trim();
            }

            if (String.IsNullOrEmpty(email))
            {
                return false;
            }

            adr = new MailAddress(name, email);

            return true;
        }

        /// <summary>
        /// Only the first item is used; MimeContent text that is not valid base64 makes
        /// Convert.FromBase64String throw FormatException.
        /// </summary>
        private byte[] ParseMimeContent(XmlNode Response)
        {
            XmlNode Items = ewsResponse.SelectNode(Response, "m:Items");
            if (Items == null || Items.FirstChild == null)
            {
                throw new MailServerException("500", "No message object found");
            }

            XmlNode message = Items.FirstChild;

            return Convert.FromBase64String(ewsResponse.GetText(message, "t:MimeContent"));
        }

        /// <summary>
        /// Private, so instances are created only by the static read methods, each bound to the
        /// response it has just parsed.
        /// </summary>
        private EwsItemHandler(EwsResponse response)
        {
            ewsResponse = response;
        }

        /// <summary>
        /// Despite its name, bEmpty ends true only if RootFolder exists with
        /// IncludesLastItemInRange equal to false and Items has at least one child; for example
        /// false with 10 items returns true, while true or an empty Items returns false.
        /// </summary>
        private bool ParseFindItems(XmlNode Response, ref List<MailInfo> infos)
        {
            bool bEmpty = true;
            XmlNode RootFolder = Response.SelectSingleNode("m:RootFolder", ewsResponse.NamespaceManager);
            if (RootFolder != null)
            {
                XmlAttribute attr = RootFolder.Attributes["IncludesLastItemInRange"];
                // The comparison is case-sensitive, so a value of False counts as not false and
                // gives a false result.
                bEmpty = attr != null && String.Compare(attr.Value, "false") == 0;
            }


            // Without RootFolder or Items the method returns false and leaves infos untouched.
            XmlNode Items = RootFolder == null ? null : RootFolder.SelectSingleNode("t:Items", ewsResponse.NamespaceManager);

            if (Items == null)
            {
                bEmpty = false;
                return bEmpty;
            }

            XmlNodeList list = Items.ChildNodes;
            if (list.Count == 0)
            {
                bEmpty = false;
            }

            for (int i = 0; i < list.Count; i++)
            {
                MailInfo info = ParseMailInfo(list[i]);
                // Index continues from the entries already in the list, so it is one-based across
                // calls: with 50 entries present, the next item gets 51.
                info.Index = infos.Count + 1;
                infos.Add(info);
            }

            return bEmpty;
        }

        /// <summary>
        /// Fills one MailInfo from a FindItem child in a fixed order: id and change key from the
        /// ItemId attributes, then size, read and draft flags, follow-up status, categories and
        /// extended properties.
        /// </summary>
        private MailInfo ParseMailInfo(XmlNode Item)
        {
            MailInfo info = new MailInfo();
            info.UIDL = ewsResponse.GetAttribute(Item, "t:ItemId", "Id");
            info.ChangeKey = ewsResponse.GetAttribute(Item, "t:ItemId", "ChangeKey");
            // The reported Size is multiplied by 1.5 and truncated, so 1000 becomes 1500 and 1001
            // becomes 1501.
            info.Size = (int)(ewsResponse.ToDouble(ewsResponse.SelectNode(Item, "t:Size"))*1.5);
            ParseFlags(Item, ref info);
            ParseFollowUpFlag(Item, ref info);
            ParseCategories(Item, ref info);
            ParseExtendedProperties(Item, ref info);

            return info;
        }

        /// <summary>
        /// A missing Flag/FlagStatus returns an empty string and leaves info.FollowUpFlag
        /// unchanged.
        /// </summary>
        private string ParseFollowUpFlag(XmlNode Item, ref MailInfo info)
        {
            XmlNode node = Item.SelectSingleNode("t:Flag/t:FlagStatus", ewsResponse.NamespaceManager);
            if (node == null)
            {
                return "";
            }

            string followFlag = node.InnerText.Trim();

            if (!String.IsNullOrEmpty(followFlag))
            {
                // Only the first character is lowered, so Flagged becomes flagged and NotFlagged
                // becomes notFlagged.
                if (Char.IsUpper(followFlag[0]))
                {
                    char f = Char.ToLower(followFlag[0]);
                    followFlag = f + followFlag.Substring(1);
                }
            }

            info.FollowUpFlag = followFlag;

            return followFlag;
        }

        /// <summary>
        /// ParseFollowUpFlag leaves info untouched when the item has no FlagStatus, so in that case
        /// this returns whatever info.FollowUpFlag held before the call.
        /// </summary>
        private String ParseFollowUpFlagResponse(XmlNode Response, ref MailInfo info)
        {
            XmlNode Items = ewsResponse.SelectNode(Response, "m:Items");
            if (Items == null || Items.FirstChild == null)
            {
                throw new MailServerException("500", "No message object found");
            }

            XmlNode item = Items.FirstChild;
            this.ParseFollowUpFlag(item, ref info);

            return info.FollowUpFlag;
        }

        private CategoryCollection ParseCategoriesResponse(XmlNode Response, ref MailInfo info)
        {
            XmlNode Items = ewsResponse.SelectNode(Response, "m:Items");
            if (Items == null || Items.FirstChild == null)
            {
                throw new MailServerException("500", "No message object found");
            }

            XmlNode item = Items.FirstChild;
            ParseCategories(item, ref info);
            return info.Categories;
        }

        /// <summary>
        /// Only sets values: when ToBool gives false for IsRead or IsDraft, the existing Read and
        /// Flags values stay as they were, while IsPostItem is always overwritten from the
        /// element's local name.
        /// </summary>
        private void ParseFlags(XmlNode Item, ref MailInfo info)
        {
            if (ewsResponse.ToBool(ewsResponse.SelectNode(Item, "t:IsRead")))
            {
                info.Read = true;
                info.Flags |= MailFlagsType.Seen;
            }

            if (ewsResponse.ToBool(ewsResponse.SelectNode(Item, "t:IsDraft")))
            {
                info.Flags |= MailFlagsType.Draft;
            }

            info.IsPostItem = string.Compare(Item.LocalName, "PostItem", true) == 0;
        }

        /// <summary>
        /// Clears first so categories from an earlier parse of the same MailInfo do not linger; an
        /// item without Categories ends with an empty collection.
        /// </summary>
        private void ParseCategories(XmlNode Item, ref MailInfo info)
        {
            info.Categories.Clear();

            XmlNodeList nodes = Item.SelectNodes("t:Categories/t:String", ewsResponse.NamespaceManager);
            if (nodes == null)
            {
                return;
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                info.Categories.Add(nodes[i].InnerText);
            }

        }

        /// <summary>
        /// Reads extended properties by numeric tag and maps a few of them onto MailInfo;
        /// properties without a field URI, tag or value are skipped.
        /// </summary>
        private void ParseExtendedProperties(XmlNode Item, ref MailInfo info)
        {
            XmlNodeList nodes = Item.SelectNodes("t:ExtendedProperty", ewsResponse.NamespaceManager);
            if (nodes == null)
            {
                return;
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                XmlNode node = nodes[i];
                XmlNode node1 = node.SelectSingleNode("t:ExtendedFieldURI", ewsResponse.NamespaceManager);
                if (node1 == null)
                {
                    continue;
                }

                XmlAttribute attr = node1.Attributes["PropertyTag"];
                if (attr == null)
                {
                    continue;
                }

                string PropertyTag = attr.Value;
                // Drops the first two characters of tags longer than two, so 0x1081 becomes 1081,
                // which parses as hexadecimal 4225.
                if (PropertyTag.Length > 2)
                {
                    PropertyTag = PropertyTag.Substring(2);
                }

                // A tag that fails to parse stays 0, which matches no case below, so the property
                // is ignored.
                int PropertyTagInt = 0;
                try
                {
                    PropertyTagInt = int.Parse(PropertyTag, NumberStyles.HexNumber);
                }
                catch
                {
                }

                XmlNode PropertyValue = node.SelectSingleNode("t:Value", ewsResponse.NamespaceManager);
                if (PropertyValue == null)
                {
                    continue;
                }

                // Errors while decoding a value, such as bad base64 or a non-numeric integer, are
                // swallowed so one bad property does not stop the loop.
                try
                {
                    switch (PropertyTagInt)
                    {
                        case 0xFFF:
                            {
                                //PR_ENTRYID
                                info.PR_ENTRYID = Convert.FromBase64String(PropertyValue.InnerText);
                            }
                            break;
                        case 0x3013:
                            {
                                info.MAPIConversationId = Convert.FromBase64String(PropertyValue.InnerText);
                            }
                            break;
                        case 0x1081:
                            {
                                int ReplyForwardState = int.Parse(PropertyValue.InnerText);
                                // Values 102 and 103 both set Answered and 104 sets Forwarded; any
                                // other value adds nothing.
                                if (ReplyForwardState == 102)
                                {
                                    info.Flags |= MailFlagsType.Answered;
                                }
                                else if (ReplyForwardState == 103)
                                {
                                    info.Flags |= MailFlagsType.Answered;
                                }
                                else if (ReplyForwardState == 104)
                                {
                                    info.Flags |= MailFlagsType.Forwarded;
                                }
                            }
                            break;
                        case 0x1090:
                            {
                                int followUpFlag = int.Parse(PropertyValue.InnerText);
                                // Either 1 or 2 sets Flagged; other values leave Flags unchanged.
                                if (followUpFlag == 0x1 || followUpFlag == 0x2)
                                {
                                    info.Flags |= MailFlagsType.Flagged;
                                }
                            }
                            break;
                    }
                }
                catch
                {

                }
            }
        }
    }
}
