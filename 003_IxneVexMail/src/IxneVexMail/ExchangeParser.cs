/*
 * Turns XML response strings from item operations into checks and results for the mail client.
 * Each public static method parses the string with ExchangeResponse, selects the message node for
 * one operation name and passes it to CheckError before doing anything else. Methods that return
 * data then wrap the same response in a private ExchangeParser, so the instance helpers share its
 * namespace manager and node helpers. The FindItem path walks every returned item into a MailInfo.
 * The GetItem paths read only the first item, to decode its MIME content, build a header block, or
 * read its categories or follow-up flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Globalization;

#pragma warning disable 1591

namespace IxneVexMail
{
    // FOR INTERNAL USE ONLY
    class ExchangeParser
    {
        /// <summary>
        /// Response shared by all instance methods for XPath lookups and value conversion; it is
        /// set only by the private constructor, so instances exist only inside the static entry
        /// points.
        /// </summary>
        private ExchangeResponse m_theResp;

		public static void	UpdateItem( 
					string strResponse
					) 
        {
            // Update a item
                    
            ExchangeResponse theResp = ExchangeResponse.Parse(strResponse);		
			XmlNode theNode = theResp.SelectMessageNode("UpdateItem");		
			theResp.CheckError(theNode);
		}

        /// <summary>
        /// Nothing in the response is read for the categories: after the check, oInfo.Categories is
        /// pointed at the caller's collection.
        /// </summary>
        public static void UpdateItem(string response, ref CategoryCollection categories, ref MailInfo oInfo)
        {
            ExchangeResponse theResp = ExchangeResponse.Parse(response);
            XmlNode theNode = theResp.SelectMessageNode("UpdateItem");
            theResp.CheckError(theNode);
            oInfo.Categories = categories;
        }

        /// <summary>
        /// Reads the categories of the first item in a GetItem response into oInfo and returns that
        /// same collection.
        /// </summary>
        public static CategoryCollection GetCategoryList(string strResponse, ref MailInfo oInfo)
        {
            ExchangeResponse theResp = ExchangeResponse.Parse(strResponse);
            XmlNode theNode = theResp.SelectMessageNode("GetItem");
            theResp.CheckError(theNode);
            ExchangeParser parser = new ExchangeParser(theResp);
            return parser.ParseCategoryList(theNode, ref oInfo);
        }

        public static void SetMailInfoFlags(string strResponse, ref MailInfo oInfo)
        {
            // Update a item

            ExchangeResponse theResp = ExchangeResponse.Parse(strResponse);
            XmlNode theNode = theResp.SelectMessageNode("UpdateItem");
            theResp.CheckError(theNode);
        }

        /// <summary>
        /// Returns the first item's follow-up flag status, which is also stored on
        /// oInfo.FollowUpFlag.
        /// </summary>
        public static string GetMailInfoFlags(string strResponse, ref MailInfo oInfo)
        {
            // Get follow up flags string
            ExchangeResponse theResp = ExchangeResponse.Parse(strResponse);

            XmlNode theNode = theResp.SelectMessageNode("GetItem");
            theResp.CheckError(theNode);

            ExchangeParser parser = new ExchangeParser(theResp);
            return parser.GetFollowUpFlags(theNode, ref oInfo);
        }

        /// <summary>
        /// The bool comes from ParseMailInfoResponse and is true only when the server says the
        /// returned page does not include the last item; parsed items are appended to loInfo.
        /// </summary>
        public static bool GetMailInfos(
                                string strResponse,
                                ref List<MailInfo> loInfo 
                                )
        {
            // Parse the xml of Find Item response

            ExchangeResponse theResp = ExchangeResponse.Parse(strResponse);

            XmlNode theNode = theResp.SelectMessageNode("FindItem");					
			theResp.CheckError(theNode);

            ExchangeParser parser = new ExchangeParser( theResp );
            return parser.ParseMailInfoResponse(theNode, ref loInfo );
        }

        public static void DeleteItem(
										string strResponse
										)
		{
			// Delete item
								
			ExchangeResponse theResp = ExchangeResponse.Parse(strResponse);		
			XmlNode theNode = theResp.SelectMessageNode("DeleteItem");		
			theResp.CheckError(theNode);
			return;
		}      


        public static void UpdateMailInfo(
                                        string strResponse
                                        )		
		{
			// Mark read/unread
			
			ExchangeResponse theResp = ExchangeResponse.Parse(strResponse);		
			XmlNode theNode = theResp.SelectMessageNode("UpdateItem");		
			theResp.CheckError(theNode);		
		}

        public static void CopyItem(
									string response
                                    )		
		{
			// Copy item
			
			ExchangeResponse theResp = ExchangeResponse.Parse(response);		
			XmlNode theNode = theResp.SelectMessageNode("CopyItem");		
			theResp.CheckError(theNode);
			return;
		}

        public static void CreateItem(
									string response
                                    )		
		{
			// Create item
			
			ExchangeResponse theResp = ExchangeResponse.Parse(response);		
			XmlNode theNode = theResp.SelectMessageNode("CreateItem");		
			theResp.CheckError(theNode);
			return;
		}

        public static void MoveItem(
									string response
									)		
		{
			// Move item
			
			ExchangeResponse theResp = ExchangeResponse.Parse(response);		
			XmlNode theNode = theResp.SelectMessageNode("MoveItem");		
			theResp.CheckError(theNode);
			return;
        }

        /// <summary>
        /// Returns the decoded MimeContent of the first item in a GetItem response.
        /// </summary>
        public static byte[] GetMimeContent(string response)
        {
            ExchangeResponse theResp = ExchangeResponse.Parse(response);
            XmlNode theNode = theResp.SelectMessageNode("GetItem");
            theResp.CheckError(theNode);

            ExchangeParser parser = new ExchangeParser(theResp);
            return parser.GetMimeContent(theNode);
        }

        
        /// <summary>
        /// Despite the name, the result holds only a header block as UTF-8 text, not the message
        /// body.
        /// </summary>
        public static byte[] GetFullMimeContent(string response)
        {
            ExchangeResponse theResp = ExchangeResponse.Parse(response);
            XmlNode theNode = theResp.SelectMessageNode("GetItem");
            theResp.CheckError(theNode);

            ExchangeParser parser = new ExchangeParser(theResp);
            return parser.GetMimeHeaders(theNode);
        }

        private byte[] GetMimeHeaders(XmlNode pNode)
        {
            // Get full mime content from returned item node

            XmlNode theMessages = m_theResp.SelectSingleNode(
                pNode,
                "m:Items");

            // Every GetItem reader here needs an m:Items node with at least one child; otherwise
            // it throws MailServerException with code "500".
            if (theMessages == null
                || theMessages.FirstChild == null)
            {
                throw new MailServerException("500", "No message object found");
            }

            // The message object
            XmlNode theMessage = theMessages.FirstChild;

            HeaderCollection loHeader = new HeaderCollection();

            // The XPath is relative to the item, so only its own InternetMessageHeaders are read;
            // each element is expected to carry a HeaderName attribute.
            XmlNodeList nodes = theMessage.SelectNodes("t:InternetMessageHeaders/t:InternetMessageHeader", m_theResp.NamespaceManager);                        

            // Remembered before From/To/Cc are added, so the fallback below depends only on
            // whether the server sent raw headers.
            bool hasMimeHeaders = (nodes.Count > 0);

            int i = 0;

            while (i < nodes.Count)
            {
                XmlNode pNode1 = nodes[i];

                string strName = pNode1.Attributes["HeaderName"].Value;
                string strValue = pNode1.InnerText;

                // Subject is matched case-insensitively, and only its value is passed through
                // DecodeFromHex; other header values are added as the server sent them.
                if (string.Compare(strName, "Subject", true) == 0)
                {
                    strValue = Encoding_.DecodeFromHex(strValue, "utf-8", HeaderEncodingType.EncodingAuto);
                }

                loHeader.Add(strName, strValue);

                ++i;
            }

            // From, To and Cc are built from the item's mailbox elements in every case, even when
            // raw headers were present.
            GetOtherFullMimeHeaders(theMessage, ref loHeader);

            if (!hasMimeHeaders)
            {
                // When there are no raw headers, MIME-Version, Subject, Message-ID, Content-Type
                // and Date are derived from the item's own fields instead.
                GetMimeHeaders(theMessage, ref loHeader);                
            }

            // HeaderCollection.ToString renders the collected headers, and the text is encoded as
            // UTF-8.
            return Encoding.UTF8.GetBytes(loHeader.ToString());
        }
        

        /// <summary>
        /// Each header is added only when its source element exists, except MIME-Version, which is
        /// always added.
        /// </summary>
        private void GetMimeHeaders(XmlNode message, ref HeaderCollection loHeader)
        {
            // These might not be available from a previous call
            loHeader.Add("MIME-Version", "1.0");

            XmlNode subjectNode = message.SelectSingleNode("t:Subject", m_theResp.NamespaceManager);
            if (subjectNode != null)
            {
                string strSubject = Encoding_.DecodeFromHex(subjectNode.InnerText, "utf-8", HeaderEncodingType.EncodingAuto);
                loHeader.Add("Subject", strSubject);
            }

            XmlNode messageIdNode = message.SelectSingleNode("t:InternetMessageId", m_theResp.NamespaceManager);
            if (messageIdNode != null)
            {
                loHeader.Add("Message-ID", messageIdNode.InnerText);
            }

            XmlNode hasAttachmentsNode = message.SelectSingleNode("t:HasAttachments", m_theResp.NamespaceManager);
            if (hasAttachmentsNode != null)
            {
                // Only "false" in any case gives multipart/alternative; "true" or any other text
                // gives multipart/mixed.
                loHeader.Add("Content-Type", string.Compare(hasAttachmentsNode.InnerText, "false", true) == 0 ? "multipart/alternative" : "multipart/mixed");
            }

            XmlNode dateNode = message.SelectSingleNode("t:DateTimeCreated", m_theResp.NamespaceManager);
            if (dateNode != null)
            {
                DateTime d = DateTime.Parse(dateNode.InnerText);
                // Formatting with en-US culture keeps the day and month names in English whatever
                // the machine culture is; zzz yields an offset such as "+02:00".
                string strDate = d.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", new CultureInfo("en-US"));
                // Removes the third character from the end, the colon of the offset, so "+02:00"
                // becomes "+0200".
                strDate = strDate.Remove(strDate.Length - 3, 1);
                loHeader.Add("Date", strDate);
            }
        }
        
        /// <summary>
        /// A list header is added only when at least one of its mailboxes has a usable address, so
        /// an item with no valid Cc gets no Cc header.
        /// </summary>
        private void GetOtherFullMimeHeaders(XmlNode message, ref HeaderCollection loHeader)
        {
            XmlNode fromNode = m_theResp.SelectSingleNode(message, "t:From/t:Mailbox");

            MailAddress loAddr;

            if (GetMailAddress(fromNode, out loAddr))
            {
                loHeader.Add("From", loAddr.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
            }

            // Pull out the To:
            XmlNodeList nodes = message.SelectNodes("t:ToRecipients/t:Mailbox", m_theResp.NamespaceManager);

            if (nodes != null)
            {
                AddressCollection coAddr = new AddressCollection();
                int i = 0;

                while (i < nodes.Count)
                {
                    MailAddress pAddr;

                    if (GetMailAddress(nodes[i], out pAddr))
                    {
                        coAddr.Add(pAddr);
                    }

                    ++i;
                }

                if (coAddr.Count > 0)
                {
                    loHeader.Add("To", coAddr.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                }
            }

            // Pull out the CC:
            nodes = message.SelectNodes("t:CcRecipients/t:Mailbox", m_theResp.NamespaceManager);

            if (nodes != null)
            {
                AddressCollection coAddr = new AddressCollection();
                int i = 0;
                while (i < nodes.Count)
                {
                    MailAddress pAddr;

                    if (GetMailAddress(nodes[i], out pAddr))
                    {
                        coAddr.Add(pAddr);
                    }

                    ++i;
                }

                if (coAddr.Count > 0)
                {
                    loHeader.Add("Cc", coAddr.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
                }
            }
        }

        /// <summary>
        /// Returns false, with oAddr null, when the node is missing or its trimmed EmailAddress is
        /// empty; a missing Name leaves the display name empty.
        /// </summary>
        private bool GetMailAddress(XmlNode node, out MailAddress oAddr)
        {
            oAddr = null;
            if (node == null)
            {
                return false;
            }

            string strName = "";
            string strAddress = "";

            XmlNode theCur = m_theResp.SelectSingleNode(node, "t:Name");
            if (theCur != null)
            {
                strName = theCur.InnerText.Trim();
            }

            theCur = m_theResp.SelectSingleNode(node, "t:EmailAddress");
            if (theCur != null)
            {
                strAddress = theCur.InnerText.Trim();
            }

            if (String.IsNullOrEmpty(strAddress))
            {
                return false;
            }

            oAddr = new MailAddress(strName, strAddress);

            return true;
        }

        // Get MIME content from response
        private byte[] GetMimeContent( 
										XmlNode pNode
										)
		{		
			XmlNode theMessages = m_theResp.SelectSingleNode(
															pNode, 
															"m:Items");
						
			if ( theMessages == null 
				 || theMessages.FirstChild == null )
            {
				throw new MailServerException( "500", "No message object found" );
            }

            // The message object
            XmlNode theMessage = theMessages.FirstChild;

            // MimeContent is expected to be base64 text; Convert.FromBase64String throws
            // FormatException if it is not.
            return Convert.FromBase64String(m_theResp.SelectNodeValue(theMessage,
				"t:MimeContent"));			
		}


        /// <summary>
        /// Returns true only when m:RootFolder has IncludesLastItemInRange exactly "false"
        /// (case-sensitive) and at least one item was returned, meaning more pages remain.
        /// </summary>
        private bool ParseMailInfoResponse(
                                         XmlNode pNode,
                                         ref List<MailInfo> loInfo )
        {
            // Parse mail infos

            bool permbitStatus = true;

            XmlNode rootFolder = pNode.SelectSingleNode("m:RootFolder", m_theResp.NamespaceManager);
          
            if (rootFolder != null)
            {
                XmlAttribute attr = rootFolder.Attributes["IncludesLastItemInRange"];
                permbitStatus = (attr != null && string.Compare(attr.Value, "false") == 0);
            }

            // Without RootFolder or t:Items the method returns false at once and leaves loInfo
            // unchanged.
            XmlNode messages = rootFolder == null ? null : rootFolder.SelectSingleNode("t:Items", m_theResp.NamespaceManager);
            if (messages == null)
            {
                permbitStatus = false;
                return permbitStatus;
            }

            XmlNodeList nodes = messages.ChildNodes;

            // An empty page also reports that nothing remains, even if the attribute said "false".
            if (nodes.Count == 0)
            {
                permbitStatus = false;
            }

			for ( int i = 0; i < nodes.Count; ++i )
			{			
				// Parse the single node info
				MailInfo theInfo = 
					ParseMailInfoNode(
									nodes[i]
									);
				// Indexes are 1-based and continue from the list's current length: if loInfo
				// already holds 3 entries, the next item gets 4, so pages appended in turn keep a
				// running sequence.
				theInfo.Index = loInfo.Count + 1;
				// Add a new item info to list
				loInfo.Add(theInfo);
            }

            return permbitStatus;
        }

        private ExchangeParser(ExchangeResponse theResp)
        {
            this.m_theResp = theResp;
        }

        // Parse single mail info node
        private MailInfo ParseMailInfoNode( 
											XmlNode pItem
											)
		{		
			// Fills a fresh MailInfo: ItemId's Id goes to UIDL and its ChangeKey to ItemID, and
			// Size is the reported size times 1.5 truncated, so 1000 becomes 1500. Flags,
			// categories, extended properties and follow-up flag come next, each from its own
			// helper.
			MailInfo theInfo = new MailInfo();

			// Parse id 
			theInfo.UIDL = m_theResp.GetXmlAttrFromNode(
                        pItem,
                        "t:ItemId", 
						"Id");
									
			// ItemID
			theInfo.ItemID = m_theResp.GetXmlAttrFromNode(
                                pItem, 
                                "t:ItemId", 
                                "ChangeKey");

			// Size, enlarged to allow for base64 encoding
            theInfo.Size = (int)(m_theResp.GetDoubleFromNodeValue(m_theResp.SelectSingleNode(pItem, "t:Size")) * 1.5);

			// Parse flags info
			ParseFlags(
						pItem,
						ref theInfo
					);

			// Parse the categories info
			ParseCategories(
							pItem, 
							ref theInfo
            );

			// Parse extended properties
			ParseExtendedPropertyCollection(
							pItem,
							ref theInfo
			);

			// Parse follow up flags
			ParseFollowUpFlags(
							pItem,
							ref theInfo
			);
			return theInfo;		
		}

        /// <summary>
        /// Lower-cases only the first character of the trimmed status, so "Flagged" becomes
        /// "flagged" and "NotFlagged" becomes "notFlagged".
        /// </summary>
        private string ParseFollowUpFlags(XmlNode pItem, ref MailInfo pInfo)
        {
            XmlNode theNode = pItem.SelectSingleNode(
                                                    "t:Flag/t:FlagStatus",
                                                    m_theResp.NamespaceManager
                                                    );

            if (theNode == null)
            {
                // Without a FlagStatus element the method returns "" and leaves pInfo.FollowUpFlag
                // as it was.
                return "";
            }

            string strStatus = theNode.InnerText.Trim();

            if (!String.IsNullOrEmpty(strStatus))
            {
                if (Char.IsUpper(strStatus[0]))
                {
                    strStatus = Char.ToLower(strStatus[0]).ToString() + strStatus.Substring(1);
                }
            }

            pInfo.FollowUpFlag = strStatus;

            return strStatus;
        }

        private string GetFollowUpFlags(XmlNode pNode, ref MailInfo pInfo)
        {
            // Get follow up flags from returned item node

            XmlNode theMessages = m_theResp.SelectSingleNode(
                pNode,
                "m:Items");

            if (theMessages == null
                || theMessages.FirstChild == null)
            {
                throw new MailServerException("500", "No message object found");
            }

            // The message object
            XmlNode theMessage = theMessages.FirstChild;

            // GetFollowUpFlags returns pInfo.FollowUpFlag rather than this call's result, so when
            // the first item has no flag the caller gets whatever value oInfo already held.
            ParseFollowUpFlags(theMessage, ref pInfo);

            return pInfo.FollowUpFlag;
        }

        private CategoryCollection ParseCategoryList(XmlNode pNode, ref MailInfo pInfo)
        {
            // Get category list from returned item node

            XmlNode theMessages = m_theResp.SelectSingleNode(
                pNode,
                "m:Items");

            if (theMessages == null
                || theMessages.FirstChild == null)
            {
                throw new MailServerException("500", "No message object found");
            }

            // The message object
            XmlNode theMessage = theMessages.FirstChild;

            // ParseCategories clears pInfo.Categories first, so the result holds only the first
            // item's categories.
            ParseCategories(theMessage, ref pInfo);

            return pInfo.Categories;
        }

        private void ParseCategories(
									XmlNode pItem, 
									ref MailInfo pInfo
									)
        {
			// Parse categories info

			pInfo.Categories.Clear();

			// Categories are cleared before the lookup, so an item without categories ends up with
			// an empty collection rather than stale entries.
			XmlNodeList nodes = pItem.SelectNodes(
														"t:Categories/t:String", 
														m_theResp.NamespaceManager);

			if ( nodes == null )
			{
				return;
			}

			for ( int i = 0; i < nodes.Count; ++i )
			{
				// Each t:String's raw InnerText becomes one Category; duplicates and empty strings
				// are added as they come.
				pInfo.Categories.Add(
                                    new Category(nodes[i].InnerText)
                                    );
			}
        }

        /// <summary>
        /// Bits are only ever OR-ed in and Read is only ever set to true, so state already on pInfo
        /// is never cleared here.
        /// </summary>
        private void ParseFlags(XmlNode pItem, ref MailInfo pInfo)
        {
            if (m_theResp.GetBoolFromNodeValue(m_theResp.SelectSingleNode(pItem, "t:IsRead")))
            {
                pInfo.Read = true;
                pInfo.Flags |= MailFlagsType.Seen;
            }

            if (m_theResp.GetBoolFromNodeValue(m_theResp.SelectSingleNode(pItem, "t:IsDraft")))
            {
                pInfo.Flags |= MailFlagsType.Draft;
            }

            // An item counts as a post item when its element's local name is PostItem in any case.
            pInfo.IsPostItem = (string.Compare(pItem.LocalName, "PostItem", true) == 0);
        }        

        /// <summary>
        /// Handles only the property tags listed in the switch; any other tag is read but has no
        /// effect.
        /// </summary>
        private void ParseExtendedPropertyCollection(XmlNode pItem, ref MailInfo pInfo)
		{
			// Parse extended property collection
            
			XmlNodeList nodes = pItem.SelectNodes(
                                            "t:ExtendedProperty",
                                            m_theResp.NamespaceManager
                                            );

			if ( nodes == null )
			{
				return;
			}			

			for( int i = 0; i < nodes.Count; ++i)
			{
				XmlNode pNode = nodes[i];
					
				// Extended property, extended field
				XmlNode pNodeField = pNode.SelectSingleNode(
					"t:ExtendedFieldURI",
					m_theResp.NamespaceManager );

				// Properties without ExtendedFieldURI or without a PropertyTag attribute are
				// skipped.
				if ( pNodeField == null )
				{
					continue;
				}

				XmlAttribute pAttr = pNodeField.Attributes["PropertyTag"];

				if ( pAttr == null )
				{
					continue;
				}
				// The property tag, such as "0x81f"
				string strPropTag = pAttr.Value;

				// As the property tage format is as 0x81f, we need 
				// to remove "0x".
				if ( strPropTag.Length > 2)
				{
					// remove 0x
					strPropTag = strPropTag.Substring( 2 );
                }

                // The first two characters are dropped when the tag is longer than two, then the
                // rest is parsed as hex, so "0x81f" becomes "81f", which is 2079. If parsing fails
                // the tag stays 0, which matches no case below.
                int nPropertyTag = 0;
                try
                {
                    nPropertyTag = int.Parse(strPropTag, NumberStyles.HexNumber);
                }
                catch
                {
                }
					
				XmlNode pNodeValue = pNode.SelectSingleNode(
					"t:Value",
					m_theResp.NamespaceManager
					);			

				// A property without a Value element is skipped.
				if ( pNodeValue == null )
				{
					continue;
				}

                // A bad base64 or integer value is swallowed, so only that property is skipped and
                // the loop moves on to the next one.
                try
                {

                    // 0x0FFF and 0x3013 store their base64 values as bytes on PR_ENTRYID and
                    // MAPIConversationId; 0x1081 and 0x1090 hold integers that set flag bits.
                    switch (nPropertyTag)
                    {
                        case 0x0FFF:
                            pInfo.PR_ENTRYID = Convert.FromBase64String(pNodeValue.InnerText);
                            break;
                        case 0x3013:
                            pInfo.MAPIConversationId = Convert.FromBase64String(pNodeValue.InnerText);
                            break;
                        case 0x1081:
                            int mailattrib = Int32.Parse(pNodeValue.InnerText);
                            // Values 102 and 103 both set Answered and 104 sets Forwarded; any
                            // other value adds nothing.
                            if (mailattrib == 102)
                            {
                                pInfo.Flags |= MailFlagsType.Answered;
                            }
                            else if (mailattrib == 103)
                            {
                                pInfo.Flags |= MailFlagsType.Answered;
                            }
                            else if (mailattrib == 104)
                            {
                                pInfo.Flags |= MailFlagsType.Forwarded;
                            }

                            break;
                        case 0x1090:
                            // https://msdn.microsoft.com/en-us/library/office/cc765845(v=exchg.80).aspx
                            int mailflagstatus = Int32.Parse(pNodeValue.InnerText);
                            // Status 1 or 2 sets Flagged; 0 or any other value leaves the flags as
                            // they were.
                            if (mailflagstatus == 1 || mailflagstatus == 2)
                            {
                                pInfo.Flags |= MailFlagsType.Flagged;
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
