/// <summary>
/// Sends Exchange Web Services item requests and turns their XML replies into mail objects. Each
/// public static method builds an EwsRequest from caller-supplied XML, executes it under one
/// operation name such as GetItem, UpdateItem or FindItem, and calls ValidateResponse before
/// reading anything. Methods that return data then create a private instance that holds that
/// request, because the parsers need its namespace manager and node helpers. The parsers read the
/// first child of m:Items, or every child of RootFolder/Items for FindItem, and fill MailInfo
/// fields, header collections or raw MIME bytes.
/// </summary>
internal class EwsItemClient {
	public static void UpdateItem(string requestXml){
		EwsRequest request = EwsRequest.Create(requestXml);
		System.Xml.XmlNode root = request.Execute("UpdateItem");

		request.ValidateResponse(root);
		return;

	}

	/// <summary>
	/// The assignment to mailInfo runs only after Execute and ValidateResponse have returned, so if
	/// either throws, mailInfo keeps its earlier categories.
	/// </summary>
	public static void SetCategories(string requestXml,ref IxneVexMail.CategoryCollection categories,ref IxneVexMail.MailInfo mailInfo){
		EwsRequest request = EwsRequest.Create(requestXml);
		System.Xml.XmlNode root = request.Execute("UpdateItem");

		request.ValidateResponse(root);
		mailInfo.Categories = categories;
		return;

	}

	/// <summary>
	/// The returned collection is the same object as mailInfo.Categories, which ParseCategories
	/// clears and refills from the first item in the reply.
	/// </summary>
	public static IxneVexMail.CategoryCollection GetCategories(string requestXml,ref IxneVexMail.MailInfo mailInfo){
		EwsRequest request = EwsRequest.Create(requestXml);
		System.Xml.XmlNode root = request.Execute("GetItem");

		request.ValidateResponse(root);
		EwsItemClient reader = new EwsItemClient(request);
		IxneVexMail.CategoryCollection w = reader.ParseCategoriesResponse(root,ref mailInfo);
		return w;

	}

	public static void SetFollowUpFlag(string requestXml,ref IxneVexMail.MailInfo mailInfo){
		EwsRequest request = EwsRequest.Create(requestXml);
		System.Xml.XmlNode root = request.Execute("UpdateItem");

		request.ValidateResponse(root);
		return;

	}

	/// <summary>
	/// Returns the item's FlagStatus text with its first letter lowercased. Returns an empty string
	/// when the reply has no flag node.
	/// </summary>
	public static string GetFollowUpFlag(string requestXml,ref IxneVexMail.MailInfo mailInfo){
		EwsRequest request = EwsRequest.Create(requestXml);
		System.Xml.XmlNode root = request.Execute("GetItem");

		request.ValidateResponse(root);
		EwsItemClient reader = new EwsItemClient(request);
		string w = reader.ParseFollowUpFlagResponse(root,ref mailInfo);
		return w;

	}

	/// <summary>
	/// Appends the found items to mailInfos rather than replacing its contents. The returned bool
	/// tells the caller whether the server reported more items beyond this page.
	/// </summary>
	public static bool FindItems(string requestXml,ref System.Collections.Generic.List<IxneVexMail.MailInfo> mailInfos){
		EwsRequest request = EwsRequest.Create(requestXml);
		System.Xml.XmlNode root = request.Execute("FindItem");

		request.ValidateResponse(root);
		EwsItemClient reader = new EwsItemClient(request);
		bool w = reader.ParseFindItems(root,ref mailInfos);
		return w;

	}

	public static void DeleteItem(string requestXml){
		EwsRequest request = EwsRequest.Create(requestXml);
		System.Xml.XmlNode root = request.Execute("DeleteItem");

		request.ValidateResponse(root);
		return;

	}

	public static void UpdateItemProperties(string requestXml){
		EwsRequest request = EwsRequest.Create(requestXml);
		System.Xml.XmlNode root = request.Execute("UpdateItem");

		request.ValidateResponse(root);
		return;

	}

	public static void CopyItem(string requestXml){
		EwsRequest request = EwsRequest.Create(requestXml);
		System.Xml.XmlNode root = request.Execute("CopyItem");

		request.ValidateResponse(root);
		return;

	}

	public static void CreateItem(string requestXml){
		EwsRequest request = EwsRequest.Create(requestXml);
		System.Xml.XmlNode root = request.Execute("CreateItem");

		request.ValidateResponse(root);
		return;

	}

	public static void MoveItem(string requestXml){
		EwsRequest request = EwsRequest.Create(requestXml);
		System.Xml.XmlNode root = request.Execute("MoveItem");

		request.ValidateResponse(root);
		return;

	}

	/// <summary>
	/// Returns the message's MIME content decoded from the base64 text in the reply.
	/// </summary>
	public static byte[] GetMimeContent(string requestXml){
		EwsRequest request = EwsRequest.Create(requestXml);
		System.Xml.XmlNode root = request.Execute("GetItem");

		request.ValidateResponse(root);
		EwsItemClient reader = new EwsItemClient(request);
		byte[] w = reader.ParseMimeContent(root);
		return w;

	}

	/// <summary>
	/// Returns the rebuilt header block as UTF-8 bytes, not the full message.
	/// </summary>
	public static byte[] GetHeaders(string requestXml){
		EwsRequest request = EwsRequest.Create(requestXml);
		System.Xml.XmlNode root = request.Execute("GetItem");

		request.ValidateResponse(root);
		EwsItemClient reader = new EwsItemClient(request);
		byte[] w = reader.ParseHeaders(root);
		return w;

	}

	/// <summary>
	/// Builds a header block from the first item in the reply. Raw InternetMessageHeaders are
	/// copied first, address headers are always appended, and synthesized basic headers are used
	/// only when no raw headers came back.
	/// </summary>
	private byte[] ParseHeaders(System.Xml.XmlNode response){
		System.Xml.XmlNode items = _request.SelectNode(response,"m:Items");
		if(items == null || items.FirstChild == null){
			throw new IxneVexMail.MailServerException("500","No message object found");
		}

		System.Xml.XmlNode msg = items.FirstChild;

		System.Xml.XmlNodeList headers = msg.SelectNodes("t:InternetMessageHeaders/t:InternetMessageHeader",_request.NamespaceManager);
		// When at least one raw header exists, AddBasicHeaders is skipped, so MIME-Version, Date
		// and the other basic fields come only from the server's own headers.
		bool forceExchange = (headers.Count > 0);

		IxneVexMail.HeaderCollection mh = new IxneVexMail.HeaderCollection();
		for(int i = 0;i<headers.Count;i++){
			System.Xml.XmlNode header = headers[i];
			string name = header.Attributes["HeaderName"].Value;
			string value = header.InnerText;
			// A raw Subject is passed through EncodeHeader with UTF-8, so non-ASCII subjects end
			// up in encoded form in the output.
			if(string.Compare(name,"Subject",true) == 0){
				value = MimeHeaderUtil.EncodeHeader(value,"utf-8",IxneVexMail.HeaderEncodingType.EncodingAuto);
			}
			mh.Add(name,value);
		}

		AddAddressHeaders(msg,ref mh);
		if(!forceExchange){
			AddBasicHeaders(msg,ref mh);
		}

		return System.Text.Encoding.UTF8.GetBytes(mh.ToString());

	}

	/// <summary>
	/// Synthesizes MIME-Version, Subject, Message-ID, Content-Type and Date from item properties.
	/// Each header is added only when its source node exists.
	/// </summary>
	private void AddBasicHeaders(System.Xml.XmlNode msg,ref IxneVexMail.HeaderCollection headers){
		headers.Add("MIME-Version","1.0");

		System.Xml.XmlNode subject = msg.SelectSingleNode("t:Subject",_request.NamespaceManager);
		if(subject != null){
			string encodedSubject = MimeHeaderUtil.EncodeHeader(subject.InnerText,"utf-8",IxneVexMail.HeaderEncodingType.EncodingAuto);
			headers.Add("Subject",encodedSubject);
		}

		System.Xml.XmlNode messageId = msg.SelectSingleNode("t:InternetMessageId",_request.NamespaceManager);
		if(messageId != null){
			headers.Add("Message-ID",messageId.InnerText);
		}

		System.Xml.XmlNode hasAttachments = msg.SelectSingleNode("t:HasAttachments",_request.NamespaceManager);
		if(hasAttachments != null){
			// Only a case-insensitive "false" gives multipart/alternative. Any other text, such as
			// "true", gives multipart/mixed.
			bool noAttachments = (string.Compare(hasAttachments.InnerText,"false",true) == 0);
			headers.Add("Content-Type",noAttachments ? "multipart/alternative" : "multipart/mixed");
		}

		System.Xml.XmlNode created = msg.SelectSingleNode("t:DateTimeCreated",_request.NamespaceManager);
		if(created != null){
			System.DateTime date = System.DateTime.Parse(created.InnerText);
			// With the en-US culture, zzz writes the offset with a colon, for example "Tue, 05 Mar
			// 2024 14:30:00 +02:00". The next line removes the character three places from the
			// end, which turns this into "+0200".
			string dateValue = date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz",new System.Globalization.CultureInfo("en-US"));
			dateValue = dateValue.Remove(dateValue.Length-3,1);
			headers.Add("Date",dateValue);
		}

	}

	/// <summary>
	/// From, To and Cc are each built only from mailboxes that TryParseMailbox accepts. To and Cc
	/// are added only when at least one address survives.
	/// </summary>
	private void AddAddressHeaders(System.Xml.XmlNode msg,ref IxneVexMail.HeaderCollection headers){
		System.Xml.XmlNode fromNode = _request.SelectNode(msg,"t:From/t:Mailbox");
		IxneVexMail.MailAddress from;
		if(TryParseMailbox(fromNode,out from)){
			headers.Add("From",from.ToEncodedString(IxneVexMail.HeaderEncodingType.EncodingAuto,"utf-8"));
		}

		System.Xml.XmlNodeList mailboxes = msg.SelectNodes("t:ToRecipients/t:Mailbox",_request.NamespaceManager);
		if(mailboxes != null){
			IxneVexMail.AddressCollection to = new IxneVexMail.AddressCollection();
			for(int i = 0;i<mailboxes.Count;i++){
				IxneVexMail.MailAddress address;
				if(TryParseMailbox(mailboxes[i],out address)){
					to.Add(address);
				}
			}
			if(to.Count > 0){
				headers.Add("To",to.ToEncodedString(IxneVexMail.HeaderEncodingType.EncodingAuto,"utf-8"));
			}
		}

		mailboxes = msg.SelectNodes("t:CcRecipients/t:Mailbox",_request.NamespaceManager);
		if(mailboxes != null){
			IxneVexMail.AddressCollection cc = new IxneVexMail.AddressCollection();
			for(int i = 0;i<mailboxes.Count;i++){
				IxneVexMail.MailAddress address;
				if(TryParseMailbox(mailboxes[i],out address)){
					cc.Add(address);
				}
			}
			if(cc.Count > 0){
				headers.Add("Cc",cc.ToEncodedString(IxneVexMail.HeaderEncodingType.EncodingAuto,"utf-8"));
			}
		}

	}

	/// <summary>
	/// Accepts a mailbox only when its trimmed EmailAddress is non-empty. An empty or missing Name
	/// still gives an address with an empty display name.
	/// </summary>
	private bool TryParseMailbox(System.Xml.XmlNode mailbox,out IxneVexMail.MailAddress address){
		address = null;
		string name = "";
		string email = "";
		if(mailbox == null){
			return false;
		}

		System.Xml.XmlNode nameNode = _request.SelectNode(mailbox,"t:Name");
		if(nameNode != null){
			name = nameNode.InnerText.Trim();
		}

		System.Xml.XmlNode emailNode = _request.SelectNode(mailbox,"t:EmailAddress");
		if(emailNode != null){
			email = emailNode.InnerText.Trim();
		}

		if(string.IsNullOrEmpty(email)){
			return false;
		}

		address = new IxneVexMail.MailAddress(name,email);
		return true;

	}

	/// <summary>
	/// Throws a MailServerException with code "500" when the reply holds no item. Otherwise it
	/// parses categories from the first item only.
	/// </summary>
	private IxneVexMail.CategoryCollection ParseCategoriesResponse(System.Xml.XmlNode response,ref IxneVexMail.MailInfo mailInfo){
		System.Xml.XmlNode items = _request.SelectNode(response,"m:Items");
		if(items == null || items.FirstChild == null){
			throw new IxneVexMail.MailServerException("500","No message object found");
		}

		System.Xml.XmlNode msg = items.FirstChild;

		ParseCategories(msg,ref mailInfo);
		return mailInfo.Categories;

	}

	private string ParseFollowUpFlagResponse(System.Xml.XmlNode response,ref IxneVexMail.MailInfo mailInfo){
		System.Xml.XmlNode items = _request.SelectNode(response,"m:Items");
		if(items == null || items.FirstChild == null){
			throw new IxneVexMail.MailServerException("500","No message object found");
		}

		System.Xml.XmlNode msg = items.FirstChild;

		ParseFollowUpFlag(msg,ref mailInfo);
		return mailInfo.FollowUpFlag;

	}

	private byte[] ParseMimeContent(System.Xml.XmlNode response){
		System.Xml.XmlNode items = _request.SelectNode(response,"m:Items");
		if(items == null || items.FirstChild == null){
			throw new IxneVexMail.MailServerException("500","No message object found");
		}

		System.Xml.XmlNode msg = items.FirstChild;

		// The MimeContent text is taken as base64, so any non-base64 text makes FromBase64String
		// throw a FormatException.
		return System.Convert.FromBase64String(_request.GetText(msg,"t:MimeContent"));

	}

	private bool ParseFindItems(System.Xml.XmlNode response,ref System.Collections.Generic.List<IxneVexMail.MailInfo> mailInfos){
		// Starts as true and is overwritten when RootFolder exists. The attribute must be exactly
		// "false" (case-sensitive) to mean more items remain; "true" or a missing attribute gives
		// false.
		bool moreItemsAvailable = true;
		System.Xml.XmlNode rootFolder = response.SelectSingleNode("m:RootFolder",_request.NamespaceManager);
		if(rootFolder != null){
			System.Xml.XmlAttribute a = rootFolder.Attributes["IncludesLastItemInRange"];
			moreItemsAvailable = (a != null && string.Compare(a.Value,"false") == 0);
		}

		System.Xml.XmlNode items = rootFolder.SelectSingleNode("t:Items",_request.NamespaceManager);
		if(items == null){
			moreItemsAvailable = false;
			return moreItemsAvailable;
		}

		System.Xml.XmlNodeList listMessages = items.ChildNodes;
		// An empty page reports that no more items are available, even if the attribute said
		// otherwise.
		if(listMessages.Count == 0){
			moreItemsAvailable = false;
		}

		for(int i=0;i<listMessages.Count;i++){
			IxneVexMail.MailInfo mailInfo = ParseMailInfo(listMessages[i]);
			// Index is 1-based and continues from the list's current length. For example, if 50
			// items are already present from an earlier page, the first new item gets 51.
			mailInfo.Index = mailInfos.Count+1;
			mailInfos.Add(mailInfo);
		}

		return moreItemsAvailable;

	}

	/// <summary>
	/// Private, so instances exist only inside the static methods, after the request has executed
	/// and been validated.
	/// </summary>
	private EwsItemClient(EwsRequest request){
		_request = request;
		return;

	}

	/// <summary>
	/// Item id and change key come from attributes of t:ItemId. The remaining fields are filled by
	/// the four helpers, which each update mailInfo in place.
	/// </summary>
	private IxneVexMail.MailInfo ParseMailInfo(System.Xml.XmlNode item){
		IxneVexMail.MailInfo mailInfo = new IxneVexMail.MailInfo();
		mailInfo.UIDL = _request.GetAttribute(item,"t:ItemId","Id");
		mailInfo.ChangeKey = _request.GetAttribute(item,"t:ItemId","ChangeKey");
		// The reported size is scaled by 1.5 and truncated. A Size of 1001 gives 1501.
		mailInfo.Size = (int)(_request.ToNumber(_request.SelectNode(item,"t:Size")) * 1.5);

		ParseReadFlags(item,ref mailInfo);
		ParseCategories(item,ref mailInfo);
		ParseExtendedProperties(item,ref mailInfo);
		ParseFollowUpFlag(item,ref mailInfo);
		return mailInfo;

	}

	private string ParseFollowUpFlag(System.Xml.XmlNode item,ref IxneVexMail.MailInfo mailInfo){
		System.Xml.XmlNode followUpFlag = item.SelectSingleNode("t:Flag/t:FlagStatus",_request.NamespaceManager);
		if(followUpFlag == null){
			return "";
		}

		string status = followUpFlag.InnerText.Trim();
		if(!string.IsNullOrEmpty(status)){
			// For example, "Flagged" becomes "flagged". A status that already starts in lowercase,
			// or an empty status, is stored unchanged.
			if(char.IsUpper(status[0])){
				status = char.ToLower(status[0])+status.Substring(1);
			}
		}

		mailInfo.FollowUpFlag = status;
		return status;

	}

	/// <summary>
	/// Only sets flags, never clears them, so Seen and Draft depend on any flags mailInfo already
	/// carried.
	/// </summary>
	private void ParseReadFlags(System.Xml.XmlNode item,ref IxneVexMail.MailInfo mailInfo){
		bool isRead = _request.ToBoolean(_request.SelectNode(item,"t:IsRead"));
		if(isRead){
			mailInfo.Read = true;
			mailInfo.Flags |= IxneVexMail.MailFlagsType.Seen;
		}

		bool isDraft = _request.ToBoolean(_request.SelectNode(item,"t:IsDraft"));
		if(isDraft){
			mailInfo.Flags |= IxneVexMail.MailFlagsType.Draft;
		}

		// Detection uses the item element's local name, compared case-insensitively, so a PostItem
		// element gives true whatever its prefix.
		mailInfo.IsPostItem = (string.Compare(item.LocalName,"PostItem",true) == 0);
		return;

	}

	private void ParseCategories(System.Xml.XmlNode item,ref IxneVexMail.MailInfo mailInfo){
		// Clearing first makes each call replace the categories rather than append to those left
		// from an earlier parse.
		mailInfo.Categories.Clear();
		System.Xml.XmlNodeList categories = item.SelectNodes("t:Categories/t:String",_request.NamespaceManager);
		if(categories == null){
			return;
		}

		for(int i = 0;i<categories.Count;i++){
			mailInfo.Categories.Add(new IxneVexMail.Category(categories[i].InnerText));
		}

	}

	/// <summary>
	/// Reads each ExtendedProperty's PropertyTag as hex and uses four known tags to fill binary ids
	/// or add Answered, Forwarded or Flagged to Flags. Unknown tags are ignored.
	/// </summary>
	private void ParseExtendedProperties(System.Xml.XmlNode item,ref IxneVexMail.MailInfo mailInfo){
		System.Xml.XmlNodeList extendedProperties = item.SelectNodes("t:ExtendedProperty",_request.NamespaceManager);
		if(extendedProperties == null){
			return;
		}

		for(int i = 0;i<extendedProperties.Count;i++){
			System.Xml.XmlNode extendproper = extendedProperties[i];
			System.Xml.XmlNode fieldUri = extendproper.SelectSingleNode("t:ExtendedFieldURI",_request.NamespaceManager);
			if(fieldUri != null){
				System.Xml.XmlAttribute tag = fieldUri.Attributes["PropertyTag"];
				if(tag != null){
					string tagValue = tag.Value;
					// The first two characters are dropped before hex parsing, so "0x1081" becomes
					// "1081", which is 4225. Tags of two characters or fewer are parsed whole.
					if(tagValue.Length > 2){
						tagValue = tagValue.Substring(2);
					}
					// If parsing fails, iTag stays 0, which matches no case, so the property is
					// skipped.
					int iTag = 0;
					try {
						iTag = int.Parse(tagValue,System.Globalization.NumberStyles.HexNumber);
					}
					catch {
					}
					System.Xml.XmlNode tagNode = extendproper.SelectSingleNode("t:Value",_request.NamespaceManager);
					if(tagNode != null){
						try {
							// Any base64 or integer parse failure inside this switch is swallowed,
							// leaving that field or flag as it was and moving on to the next
							// property.
							switch(iTag){
								case 0x0FFF:
									mailInfo.PR_ENTRYID = System.Convert.FromBase64String(tagNode.InnerText);
									break;
								case 0x3013:
									mailInfo.MAPIConversationId =  System.Convert.FromBase64String(tagNode.InnerText);
									break;
								case 0x1081:
									int iFlagValue = int.Parse(tagNode.InnerText);
									// Values 102 and 103 both add Answered, and 104 adds
									// Forwarded. Any other value changes nothing.
									if(iFlagValue == 102 || iFlagValue == 103){
										mailInfo.Flags = mailInfo.Flags | IxneVexMail.MailFlagsType.Answered;
									}
									else if(iFlagValue == 104){
										mailInfo.Flags = mailInfo.Flags | IxneVexMail.MailFlagsType.Forwarded;
									}
									break;
								case 0x1090:
									int iFollowUpFlagValue = int.Parse(tagNode.InnerText);
									// Values 1 and 2 add Flagged. This is separate from the
									// FlagStatus text that ParseFollowUpFlag stores.
									if(iFollowUpFlagValue == 1 || iFollowUpFlagValue == 2){
										mailInfo.Flags = mailInfo.Flags | IxneVexMail.MailFlagsType.Flagged;
									}
									break;
								default:
									break;
							}
						}
						catch {
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Set once by the constructor. It supplies the namespace manager and node helpers that every
	/// parser relies on.
	/// </summary>
	private EwsRequest _request;
}
