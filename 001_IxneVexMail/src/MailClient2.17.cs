/*
 * Builds mail-listing queries, sends them over WebDAV or EWS, and turns each listed item in the
 * XML response into a MailInfo appended to the shared mailAddresses list. The WebDAV path
 * assembles an SQL SEARCH from the filters in fetchOptions and reads href, read flag and size per
 * response. The EWS path sends one paged FindItem, throws MailException on a non-NoError response
 * code, reads Message and then PostItem elements, and tells the caller whether another page
 * remains. Both read fetchOptions, and both number entries from 1 on every call.
 */
namespace IxneVexMail
{
	using System;
	using System.Text;
	using System.Threading.Tasks;

	using Windows.Data.Xml.Dom;
	using Windows.Foundation.Collections;

	internal sealed partial class MailClient2 : IMailClient
	{
		/// <summary>
		/// Prepares a value for a single-quoted LIKE literal inside SQL that is itself XML text.
		/// "&amp;" is replaced first so the entities added afterwards are not escaped twice, and a
		/// quote is doubled so it cannot end the literal: "Tom &amp; Jerry's" becomes "Tom
		/// &amp;amp; Jerry''s".
		/// </summary>
		private static string EscapeSearchValue(string value)
		{
			return value.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "''");
		}

		/// <summary>
		/// Works on a copy of connectionSettings and lists the items of defaultFolder with one
		/// WebDAV SEARCH request.
		/// </summary>
		private async Task SearchDavMailInfosAsync()
		{
			AccountSettings server = connectionSettings.Copy();
			string strProto = BuildMailboxUrl(server);
			string szFolder = defaultFolder;
			// Every clause appended below ends with a space, so concatenated clauses stay
			// separated.
			string szBody = "<?xml version=\"1.0\"?><D:searchrequest xmlns:D=\"DAV:\"><D:sql>" +
									"SELECT  \"DAV:href\", \"DAV:displayname\", \"urn:schemas:httpmail:read\", \"http://schemas.microsoft.com/mapi/proptag/x0e080003\" ";

			if ((fetchOptions.GetMailInfosOptions & FetchFilter.PR_ENTRYID) == FetchFilter.PR_ENTRYID)
			{
				szBody += ", \"http://schemas.microsoft.com/mapi/proptag/x0fff0102\" ";
			}

			szBody += "FROM \"" + szFolder + "\" WHERE \"DAV:ishidden\" = false AND \"DAV:isfolder\" = false ";

			// Because of the else-if, NewOnly wins when both NewOnly and ReadOnly are set.
			if ((fetchOptions.GetMailInfosOptions & FetchFilter.NewOnly) == FetchFilter.NewOnly)
			{
				szBody += "AND \"urn:schemas:httpmail:read\" = false ";
			}
			else if ((fetchOptions.GetMailInfosOptions & FetchFilter.ReadOnly) == FetchFilter.ReadOnly)
			{
				szBody += "AND \"urn:schemas:httpmail:read\" = true ";
			}

			// SenderContains and SubjectContains must not be null; an empty string adds no clause.
			// The "%" on both sides matches the text anywhere in the field.
			if (fetchOptions.SenderContains.Length > 0)
			{
				szBody += string.Format("AND \"urn:schemas:httpmail:from\" LIKE '%{0}%' ",
								EscapeSearchValue(fetchOptions.SenderContains));
			}

			if (fetchOptions.SubjectContains.Length > 0)
			{
				szBody += string.Format("AND \"urn:schemas:httpmail:subject\" LIKE '%{0}%' ",
								EscapeSearchValue(fetchOptions.SubjectContains));
			}

			if ((fetchOptions.GetMailInfosOptions & FetchFilter.DateRange) == FetchFilter.DateRange)
			{
				// DateTime.MinValue and DateTime.MaxValue mean "no bound", so either end of the
				// range can stay open.
				if (fetchOptions.DateRange.SINCE > DateTime.MinValue)
				{
					// UTC
					DateTimeOffset dateFilter = fetchOptions.DateRange.SINCE;
					DateTimeOffset dateUTC = dateFilter.ToUniversalTime();
					// The value is converted to UTC first; a DateTime of Local or Unspecified kind
					// takes the local offset in that conversion. The year is padded to four digits
					// and the other parts to two, so 5 minutes is written as "05".
					string szDateTime = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
									dateUTC.Year.ToString("d4"),
									dateUTC.Month.ToString("d2"),
									dateUTC.Day.ToString("d2"),
									dateUTC.Hour.ToString("d2"),
									dateUTC.Minute.ToString("d2"),
									dateUTC.Second.ToString("d2"));

					// The comparison is written as the "&gt;" entity because the SQL sits as text
					// inside XML. SINCE is inclusive.
					szBody += String.Format("AND \"urn:schemas:httpmail:datereceived\" &gt;= CAST(\"{0}\" as \"dateTime.tz\") ",
						szDateTime);
				}

				if (fetchOptions.DateRange.BEFORE < DateTime.MaxValue)
				{
					// UTC
					DateTimeOffset dateFilter = fetchOptions.DateRange.BEFORE;
					DateTimeOffset dateUTC = dateFilter.ToUniversalTime();
					string szDateTime = String.Format("{0}-{1}-{2}T{3}:{4}:{5}Z",
									dateUTC.Year.ToString("d4"),
									dateUTC.Month.ToString("d2"),
									dateUTC.Day.ToString("d2"),
									dateUTC.Hour.ToString("d2"),
									dateUTC.Minute.ToString("d2"),
									dateUTC.Second.ToString("d2"));

					// This is "&lt;" for the same reason. BEFORE is exclusive, so the range is
					// SINCE <= received < BEFORE.
					szBody += String.Format("AND \"urn:schemas:httpmail:datereceived\" &lt; CAST(\"{0}\" as \"dateTime.tz\") ",
						szDateTime);
				}
			}


			if ((fetchOptions.GetMailInfosOptions & FetchFilter.OrderByDateTime) == FetchFilter.OrderByDateTime)
			{
				szBody += "ORDER BY \"urn:schemas:httpmail:datereceived\" ASC ";
			}

			szBody += "</D:sql></D:searchrequest>";

			// SetCurrentFolderAsync receives the finished request body before that body is encoded
			// and sent.
			await SetCurrentFolderAsync(szBody);

			byte[] buf = UTF8Encoding.UTF8.GetBytes(szBody);

			string resp = await SendWebDavRequestAsync(
			  strProto,
			  "SEARCH",
			  "text/xml",
			  server.User,
			  server.Password,
			  buf,
			  null
			);

			// LoadXml throws on a response that is not well-formed XML, and that exception leaves
			// this method.
			XmlDocument doc = new XmlDocument();
			doc.LoadXml(resp);
			// These prefixes are only for the XPath queries below; the response may use other
			// prefixes for the same namespaces.
			PropertySet namespaceMgr = new PropertySet();
			namespaceMgr.Add("a", "DAV:");
			namespaceMgr.Add("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
			namespaceMgr.Add("d", "urn:schemas:httpmail:");
			namespaceMgr.Add("e", "http://schemas.microsoft.com/mapi/proptag/");

			XmlNodeList node_list = doc.DocumentElement.SelectNodesNS("a:response", namespaceMgr);

			int count = node_list.Count;

			for (int i = 0; i < count; i++)
			{
				IXmlNode node = node_list[i];
				// The href, read and size properties are required. A missing one makes
				// SelectSingleNodeNS return null, and the loop ends with an exception.
				string szUIDL = node.SelectSingleNodeNS("a:propstat/a:prop/a:href", namespaceMgr).InnerText;
				// The read flag arrives as an integer, and any value above 0 counts as read.
				int isRead = int.Parse(node.SelectSingleNodeNS("a:propstat/a:prop/d:read", namespaceMgr).InnerText);
				int iSize = int.Parse(node.SelectSingleNodeNS("a:propstat/a:prop/e:x0e080003", namespaceMgr).InnerText);
				MailInfo info = new MailInfo();
				info.UIDL = szUIDL;
				// The size is scaled by 1.4 and truncated, so 1000 becomes 1400.
				info.Size = (int)(iSize * 1.4);
				// Index is the 1-based position within this response.
				info.Index = i + 1;

				if (isRead > 0)
					info.Read = true;

				if ((fetchOptions.GetMailInfosOptions & FetchFilter.PR_ENTRYID) == FetchFilter.PR_ENTRYID)
				{
					// A missing entry id or one that is not valid Base64 leaves PR_ENTRYID unset,
					// and the item is still added.
					try
					{
						string szItemId = node.SelectSingleNodeNS("a:propstat/a:prop/e:x0fff0102", namespaceMgr).InnerText;
						info.PR_ENTRYID = System.Convert.FromBase64String(szItemId);
					}
					catch (Exception)
					{
					}
				}

				mailAddresses.Add(info);
			}
		}

		/// <summary>
		/// Offset and MaxEntries select the page, and the caller moves Offset forward. Returns
		/// false when the server marks the last item as included or when the page holds no items;
		/// otherwise returns true.
		/// </summary>
		private async Task<bool> FindEwsMailInfosAsync(int Offset, int MaxEntries, AccountSettings account, string FilterXml, string SortXml, string folderId)
		{
			bool moreAvailable = true;
			string offsetXml = string.Format(
				"<IndexedPageItemView  BasePoint=\"Beginning\" Offset=\"{0}\" MaxEntriesReturned=\"{1}\"/>",
				Offset,
				MaxEntries);

			string szSOAP = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";

			// BuildImpersonationHeader fills remoteHost through ref, and SendEwsRequestAsync
			// receives it, so the header has to be built before the request is sent.
			string remoteHost = "";
			szSOAP += BuildImpersonationHeader(
							account,
							ref remoteHost);

			// Shallow traversal lists only the items directly in the folder. Each item comes back
			// with its id plus size and read state.
			szSOAP += "<s:Body>" +
					"<FindItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" " +
					"xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\" Traversal=\"Shallow\">" +
					"<ItemShape>" +
					"<t:BaseShape>IdOnly</t:BaseShape>" +
					"<t:AdditionalProperties>" +
					"<t:FieldURI FieldURI=\"item:Size\"/>" +
					"<t:FieldURI FieldURI=\"message:IsRead\"/>";

			if ((fetchOptions.GetMailInfosOptions & FetchFilter.PR_ENTRYID) == FetchFilter.PR_ENTRYID)
			{
				szSOAP += "<t:ExtendedFieldURI PropertyTag=\"0x0FFF\" PropertyType=\"Binary\"/>";
			}

			// FilterXml and SortXml are inserted verbatim after the page view. Either may be
			// empty.
			szSOAP += "</t:AdditionalProperties></ItemShape>" + offsetXml + FilterXml +
					SortXml +
					"</FindItem></s:Body></s:Envelope>";

			byte[] buf = UTF8Encoding.UTF8.GetBytes(szSOAP);

			string resp = await SendEwsRequestAsync(
				folderId,
				account.User,
				account.Password,
				account.AuthType,
				buf,
				remoteHost
			   );

			XmlDocument doc = new XmlDocument();
			doc.LoadXml(resp);
			PropertySet namespaceMgr = new PropertySet();
			namespaceMgr.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
			namespaceMgr.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
			namespaceMgr.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");

			XmlElement root = doc.DocumentElement;

			IXmlNode messageNode = root.SelectSingleNodeNS(
							MailClient2.BuildResponsePath("FindItem", "m:ResponseCode"),
							namespaceMgr);

			// A response with no ResponseCode counts as NoError.
			string szResponse = "NoError";
			if (messageNode != null)
				szResponse = messageNode.InnerText.Trim("\r\n \t".ToCharArray());

			// Only the first seven characters are compared, ignoring case, so a code that begins
			// with "NoError" also passes.
			if (string.Compare(szResponse, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
			{
				messageNode = root.SelectSingleNodeNS(
								MailClient2.BuildResponsePath("FindItem", "m:MessageText"),
								namespaceMgr);
				// The exception carries the response code and the server text, or "Server Error"
				// when there is no MessageText.
				string szMsg = "Server Error";
				if (messageNode != null)
					szMsg = messageNode.InnerText;

				throw new MailException(szResponse, szMsg);
			}

			IXmlNode rootNode = root.SelectSingleNodeNS(
							MailClient2.BuildResponsePath("FindItem", "m:RootFolder"),
							namespaceMgr);

			// Without RootFolder or its IncludesLastItemInRange attribute, moreAvailable stays
			// true.
			if (rootNode != null)
			{
				XmlAttribute includesLastAttr = rootNode.Attributes.GetNamedItem(
								"IncludesLastItemInRange") as XmlAttribute;

				if (includesLastAttr != null)
				{
					if (string.Compare(includesLastAttr.Value, "true", StringComparison.OrdinalIgnoreCase) == 0)
					{
						// No more E-mails
						moreAvailable = false;
					}
				}
			}

			XmlNodeList node_list = root.SelectNodesNS(
							MailClient2.BuildResponsePath("FindItem", "m:RootFolder/t:Items/t:Message"),
							namespaceMgr);

			int count = node_list.Count;
			// nCount keeps the number of messages for the empty-page check further down, because
			// count is reused for post items.
			int nCount = count;

			for (int i = 0; i < count; i++)
			{
				IXmlNode node = node_list[i];
				IXmlNode itemIdNode = node.SelectSingleNodeNS("t:ItemId", namespaceMgr);
				string id = (itemIdNode.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
				// The ChangeKey is stored next to the Id.
				string szChangeKey = (itemIdNode.Attributes.GetNamedItem("ChangeKey") as XmlAttribute).Value;
				// item:Size
				itemIdNode = node.SelectSingleNodeNS("t:Size", namespaceMgr);
				int iSize = 0;
				// A missing or non-numeric Size, including a null node, leaves the size at 0 and
				// does not drop the item.
				try
				{
					iSize = int.Parse(itemIdNode.InnerText);
					iSize = (int)(iSize * 1.4);
				}
				catch (Exception)
				{

				}

				// message:IsRead
				itemIdNode = node.SelectSingleNodeNS("t:IsRead", namespaceMgr);
				MailInfo info = new MailInfo();
				info.UIDL = id;
				info.ChangeKey = szChangeKey;
				info.Size = iSize;
				info.Index = i + 1;

				// IsRead must be present. It is compared with "true" ignoring case.
				if (string.Compare(itemIdNode.InnerText, "true", StringComparison.OrdinalIgnoreCase) == 0)
					info.Read = true;

				info.PostItem = false;
				// EWSPublicFolder is set from isLogoutPending.
				info.EWSPublicFolder = isLogoutPending;

				if ((fetchOptions.GetMailInfosOptions & FetchFilter.PR_ENTRYID) == FetchFilter.PR_ENTRYID)
				{
					XmlNodeList extendedList = node.SelectNodesNS("t:ExtendedProperty", namespaceMgr);
					for (int j = 0; j < extendedList.Count; j++)
					{
						itemIdNode = extendedList[j] as IXmlNode;
						IXmlNode extendedField = itemIdNode.SelectSingleNodeNS("t:ExtendedFieldURI", namespaceMgr);
						if (extendedField != null)
						{
							XmlAttribute attr = extendedField.Attributes.GetNamedItem("PropertyTag") as XmlAttribute;
							if (attr != null)
							{
								string szProp = attr.Value;
								// The first two characters are stripped only when the value is
								// longer than two, so "0x0FFF" becomes "0FFF", which parses to
								// 0xFFF. Only that tag is kept, and parse or Base64 failures are
								// ignored.
								if (szProp.Length > 2) // [0x]xxxx
								{
									szProp = szProp.Substring(2);
								}
								try
								{
									if (int.Parse(szProp, System.Globalization.NumberStyles.HexNumber) == 0xFFF)
									{
										IXmlNode szItemId = itemIdNode.SelectSingleNodeNS("t:Value", namespaceMgr);
										if (szItemId != null)
											info.PR_ENTRYID = System.Convert.FromBase64String(szItemId.InnerText);
									}
								}
								catch (Exception)
								{
								}
							}
						}
					}
				}

				mailAddresses.Add(info);
			}

			// Post items are read the same way but get PostItem = true. Their Index restarts at 1,
			// so a message and a post item from one page can share an Index.
			node_list = root.SelectNodesNS(
							MailClient2.BuildResponsePath("FindItem", "m:RootFolder/t:Items/t:PostItem"),
							namespaceMgr);

			count = node_list.Count;
			// An empty page ends paging even when the server did not mark the last item as
			// included.
			if ((nCount == 0) && (count == 0))
			{
				// Nothing
				moreAvailable = false;
			}

			for (int i = 0; i < count; i++)
			{
				IXmlNode node = node_list[i];
				IXmlNode itemIdNode = node.SelectSingleNodeNS("t:ItemId", namespaceMgr);
				string id = (itemIdNode.Attributes.GetNamedItem("Id") as XmlAttribute).Value;
				string szChangeKey = (itemIdNode.Attributes.GetNamedItem("ChangeKey") as XmlAttribute).Value;
				// item:Size
				itemIdNode = node.SelectSingleNodeNS("t:Size", namespaceMgr);
				int iSize = 0;
				try
				{
					iSize = int.Parse(itemIdNode.InnerText);
					iSize = (int)(iSize * 1.4);
				}
				catch (Exception)
				{

				}


				// message:IsRead
				itemIdNode = node.SelectSingleNodeNS("t:IsRead", namespaceMgr);
				MailInfo info = new MailInfo();
				info.UIDL = id;
				info.ChangeKey = szChangeKey;
				info.Size = iSize;
				info.Index = i + 1;

				if (string.Compare(itemIdNode.InnerText, "true", StringComparison.OrdinalIgnoreCase) == 0)
					info.Read = true;

				info.PostItem = true;
				info.EWSPublicFolder = isLogoutPending;

				if ((fetchOptions.GetMailInfosOptions & FetchFilter.PR_ENTRYID) == FetchFilter.PR_ENTRYID)
				{
					XmlNodeList extendedList = node.SelectNodesNS("t:ExtendedProperty", namespaceMgr);
					for (int j = 0; j < extendedList.Count; j++)
					{
						itemIdNode = extendedList[j] as IXmlNode;
						IXmlNode extendedField = itemIdNode.SelectSingleNodeNS("t:ExtendedFieldURI", namespaceMgr);
						if (extendedField != null)
						{
							XmlAttribute attr = extendedField.Attributes.GetNamedItem("PropertyTag") as XmlAttribute;
							if (attr != null)
							{
								string szProp = attr.Value;
								if (szProp.Length > 2) // [0x]xxxx
								{
									szProp = szProp.Substring(2);
								}
								try
								{
									if (int.Parse(szProp, System.Globalization.NumberStyles.HexNumber) == 0xFFF)
									{
										IXmlNode szItemId = itemIdNode.SelectSingleNodeNS("t:Value", namespaceMgr);
										if (szItemId != null)
											info.PR_ENTRYID = System.Convert.FromBase64String(szItemId.InnerText);
									}
								}
								catch (Exception)
								{
								}
							}
						}
					}
				}

				mailAddresses.Add(info);
			}

			return moreAvailable;
		}
	}
}
