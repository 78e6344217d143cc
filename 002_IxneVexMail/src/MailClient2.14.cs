/*
 * Fetches one mail item from an Exchange-style server, either as its full MIME source or as a
 * header block, using the EWS SOAP GetItem call or WebDAV. In the EWS path, GetMimeFromEWSByUIDL
 * builds a SOAP envelope for the item's UIDL and ChangeKey and posts it through
 * GetEWSResponseAsync. It then either Base64-decodes the returned MIME content or rebuilds
 * RFC-style headers from the returned XML fields. In the DAV path, GetMimeFromDAVByUIDL issues a
 * plain GET for the full message, or a PROPFIND for header properties. In both paths
 * headerOnlyMode is set before the request and cleared after the response arrives, and the result
 * is returned as UTF-8 bytes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using Windows.Data.Xml.Dom;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.Storage.Streams;
namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
		/// <summary>
		/// HeadersOnly picks between two SOAP item shapes. True returns a header block built with
		/// MimeHeaders; false returns the decoded MimeContent bytes and raises
		/// TransferProgressChanged once with the full size.
		/// </summary>
		private async Task<byte[]> GetMimeFromEWSByUIDL(bool HeadersOnly, MailFolder Item)
		{
			// Set while the request is in flight and reset to false once the response string is
			// back.
			this.headerOnlyMode = HeadersOnly;
			EwsConnectionSettings mailServer = this.server.Copy();
			// The ItemId element carries both the UIDL and the ChangeKey from the MailFolder, and
			// it is spliced into the ItemIds list at the end of the envelope.
			string text = string.Format("<t:ItemId Id=\"{0}\" ChangeKey=\"{1}\" />", Item.UIDL, Item.ChangeKey);
			string text2 = MailClient2.GetEWSURL(mailServer);
			string text3 = "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
			text3 += "<s:Header><t:RequestServerVersion Version=\"Exchange2007_SP1\"/></s:Header>";
			text3 += "<s:Body><GetItem xmlns=\"http://schemas.microsoft.com/exchange/services/2006/messages\" xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\">";
			// The header-only shape asks for IdOnly plus selected properties, so the server leaves
			// out the MIME body.
			if (HeadersOnly)
			{
				text3 += "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>false</t:IncludeMimeContent><t:AdditionalProperties><t:FieldURI FieldURI=\"item:DateTimeCreated\" /><t:FieldURI FieldURI=\"item:InternetMessageHeaders\" /><t:FieldURI FieldURI=\"item:Subject\" /><t:FieldURI FieldURI=\"item:HasAttachments\" />";
				// Post items request display-style Cc/To fields; other messages request
				// InternetMessageId and structured To/Cc recipients, which the parsing below reads
				// under t:ToRecipients and t:CcRecipients.
				if (Item.PostItem)
				{
					text3 += "<t:FieldURI FieldURI=\"item:InternetMessageHeaders\" /><t:FieldURI FieldURI=\"item:DisplayCc\" /><t:FieldURI FieldURI=\"item:DisplayTo\" /><t:FieldURI FieldURI=\"message:From\" /></t:AdditionalProperties></ItemShape>";
				}
				else
				{
					text3 += "<t:FieldURI FieldURI=\"message:InternetMessageId\" /><t:FieldURI FieldURI=\"message:From\" /><t:FieldURI FieldURI=\"message:ToRecipients\" /><t:FieldURI FieldURI=\"message:CcRecipients\" /></t:AdditionalProperties></ItemShape>";
				}
			}
			else
			{
				text3 += "<ItemShape><t:BaseShape>IdOnly</t:BaseShape><t:IncludeMimeContent>true</t:IncludeMimeContent></ItemShape>";
			}
			text3 = text3 + "<ItemIds>" + text + "</ItemIds></GetItem></s:Body></s:Envelope>";
			byte[] array2 = Encoding.UTF8.GetBytes(text3);
			string xmlString = await this.GetEWSResponseAsync(text2, mailServer.User, mailServer.Password, array2, HeadersOnly, Item);
			this.headerOnlyMode = false;
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(xmlString);
			PropertySet propertySet = new PropertySet();
			propertySet.Add("s", "http://schemas.xmlsoap.org/soap/envelope/");
			propertySet.Add("t", "http://schemas.microsoft.com/exchange/services/2006/types");
			propertySet.Add("m", "http://schemas.microsoft.com/exchange/services/2006/messages");
			XmlElement documentElement = xmlDocument.DocumentElement;
			// A missing ResponseCode node is treated as success, because text4 defaults to
			// NoError.
			IXmlNode xmlNode = documentElement.SelectSingleNodeNS(MailClient2.GetEWSXMLPath("GetItem", "m:ResponseCode"), propertySet);
			string text4 = "NoError";
			if (xmlNode != null)
			{
				text4 = xmlNode.InnerText.Trim("\r\n \t".ToCharArray());
			}
			// Only the first seven characters are compared, ignoring case. A code such as
			// "ErrorItemNotFound" fails the test, and the server's MessageText (or "Server Error")
			// goes into the thrown EwsServiceException.
			if (string.Compare(text4, 0, "NoError", 0, "NoError".Length, StringComparison.OrdinalIgnoreCase) != 0)
			{
				xmlNode = documentElement.SelectSingleNodeNS(MailClient2.GetEWSXMLPath("GetItem", "m:MessageText"), propertySet);
				string message = "Server Error";
				if (xmlNode != null)
				{
					message = xmlNode.InnerText;
				}
				throw new EwsServiceException(text4, message);
			}
			// The item can come back as either a Message or a PostItem element, so the second is
			// tried when the first is absent. The code after this relies on one of them being
			// found.
			xmlNode = documentElement.SelectSingleNodeNS(MailClient2.GetEWSXMLPath("GetItem", "m:Items/t:Message"), propertySet);
			if (xmlNode == null)
			{
				xmlNode = documentElement.SelectSingleNodeNS(MailClient2.GetEWSXMLPath("GetItem", "m:Items/t:PostItem"), propertySet);
			}
			byte[] result2;
			if (!HeadersOnly)
			{
				// Full mode: MimeContent is Base64 text. Its decoded length is reported as both
				// DataTransfer and Total, so progress jumps straight to complete.
				byte[] array3 = Convert.FromBase64String(xmlNode.SelectSingleNodeNS("t:MimeContent", propertySet).InnerText);
				int num = array3.Length;
				this.TransferProgressChanged(this, new TransferProgress
				{
					DataTransfer = num,
					Total = num,
					Info = Item
				});
				result2 = array3;
			}
			else
			{
				MimeHeaders mailHeader = new MimeHeaders();
				XmlNodeList xmlNodeList = xmlNode.SelectNodesNS("t:InternetMessageHeaders/t:InternetMessageHeader", propertySet);
				int count = xmlNodeList.Count;
				// When the server returns no InternetMessageHeaders, flag causes the block below
				// to build MIME-Version, Subject, Message-ID, Content-Type and Date from the
				// item's individual properties.
				bool flag = xmlNodeList.Count == 0;
				for (int i = 0; i < count; i++)
				{
					IXmlNode xmlNode2 = xmlNodeList[i];
					string value = (xmlNode2.Attributes.GetNamedItem("HeaderName") as XmlAttribute).Value;
					string innerText = xmlNode2.InnerText;
					// Subject values from the raw header list are re-encoded as UTF-8 header text,
					// matching how the synthesized Subject below is encoded. Other headers pass
					// through as received.
					if (string.Compare(value, "Subject", StringComparison.OrdinalIgnoreCase) == 0)
					{
						innerText = MessageIdGenerator.EncodeHeader(innerText, "utf-8", TransferEncodingType.EncodingAuto);
					}
					mailHeader.Add(value, innerText);
				}
				// From is added only when the mailbox has a non-empty EmailAddress. A missing Name
				// leaves the display name empty.
				IXmlNode fieldNode = xmlNode.SelectSingleNodeNS("t:From", propertySet);
				if (fieldNode != null)
				{
					string fieldName = "From";
					string displayName = "";
					string text5 = "";
					IXmlNode xmlNode3 = fieldNode.SelectSingleNodeNS("t:Mailbox/t:Name", propertySet);
					if (xmlNode3 != null)
					{
						displayName = xmlNode3.InnerText;
					}
					xmlNode3 = fieldNode.SelectSingleNodeNS("t:Mailbox/t:EmailAddress", propertySet);
					if (xmlNode3 != null)
					{
						text5 = xmlNode3.InnerText;
					}
					if (text5.Length > 0)
					{
						MailAddress2 emailAddress = new MailAddress2(displayName, text5);
						mailHeader.Add(fieldName, emailAddress.ToEncodedString(TransferEncodingType.EncodingAuto, "utf-8"));
					}
				}
				// Every t:Mailbox under ToRecipients with a non-empty address becomes one
				// MailAddress2, and the list is written as a single encoded To header. If no
				// addresses qualify, no To header is added.
				fieldNode = xmlNode.SelectSingleNodeNS("t:ToRecipients", propertySet);
				if (fieldNode != null)
				{
					string fieldName2 = "To";
					string displayName2 = "";
					string text6 = "";
					XmlNodeList xmlNodeList2 = fieldNode.SelectNodesNS("t:Mailbox", propertySet);
					count = xmlNodeList2.Count;
					MailAddressList emailAddressCollection = new MailAddressList();
					for (int j = 0; j < count; j++)
					{
						fieldNode = xmlNodeList2[j];
						IXmlNode xmlNode4 = fieldNode.SelectSingleNodeNS("t:Name", propertySet);
						if (xmlNode4 != null)
						{
							displayName2 = xmlNode4.InnerText;
						}
						xmlNode4 = fieldNode.SelectSingleNodeNS("t:EmailAddress", propertySet);
						if (xmlNode4 != null)
						{
							text6 = xmlNode4.InnerText;
						}
						if (text6.Length > 0)
						{
							MailAddress2 value2 = new MailAddress2(displayName2, text6);
							emailAddressCollection.Add(value2);
						}
					}
					if (emailAddressCollection.Count > 0)
					{
						mailHeader.Add(fieldName2, emailAddressCollection.ToEncodedString(TransferEncodingType.EncodingAuto, "utf-8"));
					}
				}
				// Cc is handled the same way as To, producing one encoded Cc header only when at
				// least one address was collected.
				fieldNode = xmlNode.SelectSingleNodeNS("t:CcRecipients", propertySet);
				if (fieldNode != null)
				{
					string fieldName3 = "Cc";
					string displayName3 = "";
					string text7 = "";
					XmlNodeList xmlNodeList3 = fieldNode.SelectNodesNS("t:Mailbox", propertySet);
					count = xmlNodeList3.Count;
					MailAddressList emailAddressCollection2 = new MailAddressList();
					for (int k = 0; k < count; k++)
					{
						fieldNode = xmlNodeList3[k];
						IXmlNode xmlNode5 = fieldNode.SelectSingleNodeNS("t:Name", propertySet);
						if (xmlNode5 != null)
						{
							displayName3 = xmlNode5.InnerText;
						}
						xmlNode5 = fieldNode.SelectSingleNodeNS("t:EmailAddress", propertySet);
						if (xmlNode5 != null)
						{
							text7 = xmlNode5.InnerText;
						}
						if (text7.Length > 0)
						{
							MailAddress2 value3 = new MailAddress2(displayName3, text7);
							emailAddressCollection2.Add(value3);
						}
					}
					if (emailAddressCollection2.Count > 0)
					{
						mailHeader.Add(fieldName3, emailAddressCollection2.ToEncodedString(TransferEncodingType.EncodingAuto, "utf-8"));
					}
				}
				if (flag)
				{
					mailHeader.Add("MIME-Version", "1.0");
					fieldNode = xmlNode.SelectSingleNodeNS("t:Subject", propertySet);
					if (fieldNode != null)
					{
						string fieldName4 = "Subject";
						string text8 = fieldNode.InnerText;
						text8 = MessageIdGenerator.EncodeHeader(text8, "utf-8", TransferEncodingType.EncodingAuto);
						mailHeader.Add(fieldName4, text8);
					}
					fieldNode = xmlNode.SelectSingleNodeNS("t:InternetMessageId", propertySet);
					if (fieldNode != null)
					{
						string fieldName5 = "Message-ID";
						string text9 = fieldNode.InnerText;
						mailHeader.Add(fieldName5, text9);
					}
					// HasAttachments is mapped to a content type. The exact text "false" (any
					// case) gives multipart/alternative; any other value, including "true", gives
					// multipart/mixed.
					fieldNode = xmlNode.SelectSingleNodeNS("t:HasAttachments", propertySet);
					if (fieldNode != null)
					{
						string fieldName6 = "Content-Type";
						string text10 = fieldNode.InnerText;
						if (string.Compare(text10, "false", StringComparison.OrdinalIgnoreCase) == 0)
						{
							text10 = "multipart/alternative";
						}
						else
						{
							text10 = "multipart/mixed";
						}
						mailHeader.Add(fieldName6, text10);
					}
					fieldNode = xmlNode.SelectSingleNodeNS("t:DateTimeCreated", propertySet);
					if (fieldNode != null)
					{
						string fieldName7 = "Date";
						// DateTime.Parse reads the EWS timestamp, and the en-US culture keeps day
						// and month names in English for the header.
						DateTime dateTime = DateTime.Parse(fieldNode.InnerText);
						System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en-US");
						string text11 = dateTime.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", provider);
						// The "zzz" specifier writes the offset with a colon, such as "+05:30".
						// Removing the character three from the end turns it into "+0530", the
						// header-style offset form.
						text11 = text11.Remove(text11.Length - 3, 1);
						mailHeader.Add(fieldName7, text11);
					}
				}
				// The assembled headers are serialized by MimeHeaders and returned as UTF-8 bytes
				// in place of a full message.
				string header = mailHeader.ToString();
				byte[] result3 = Encoding.UTF8.GetBytes(header);
				result2 = result3;
			}
			return result2;
		}
		/// <summary>
		/// When Refresh is false, the whole message is downloaded with a GET on the item's UIDL.
		/// When it is true, a PROPFIND reads properties, and a header block is returned instead.
		/// </summary>
		private async Task<byte[]> GetMimeFromDAVByUIDL(bool Refresh, MailFolder Item)
		{
			this.headerOnlyMode = Refresh;
			if (!Refresh)
			{
				byte[] rs = await this.GetPOP3ResponseAsync(Item.UIDL, "GET", "", this.server.User, this.server.Password, null, null, Item, null);
				return rs;
			}
			// The PROPFIND body asks for three MAPI property tags and several httpmail fields.
			// Each is wrapped in its own a:prop element.
			string CacheKey = "<?xml version=\"1.0\"?><a:propfind xmlns:a=\"DAV:\" xmlns:h=\"urn:schemas:mailheader:\" xmlns:m=\"urn:schemas:httpmail:\" xmlns:p=\"http://schemas.microsoft.com/mapi/proptag/\">";
			CacheKey += "<a:prop><p:x007d001e/></a:prop>";
			CacheKey += "<a:prop><p:x0040001e/></a:prop>";
			CacheKey += "<a:prop><p:x1035001f/></a:prop>";
			CacheKey += "<a:prop><m:from/></a:prop>";
			CacheKey += "<a:prop><m:to/></a:prop>";
			CacheKey += "<a:prop><m:cc/></a:prop>";
			CacheKey += "<a:prop><m:subject/></a:prop>";
			CacheKey += "<a:prop><m:priority/></a:prop>";
			CacheKey += "<a:prop><m:importance/></a:prop>";
			CacheKey += "<a:prop><m:content-media-type/></a:prop>";
			CacheKey += "<a:prop><m:date/></a:prop>";
			CacheKey += "<a:prop><m:hasattachment/></a:prop>";
			CacheKey += "<a:prop><m:thread-topic/></a:prop></a:propfind>";
			// The PROPFIND body is passed to GetDAVServerURL and awaited before the request is
			// sent; its result is not used here.
			await this.GetDAVServerURL(CacheKey);
			byte[] dataToSend = System.Text.Encoding.UTF8.GetBytes(CacheKey);
			string strXml = await this.GetDAVResponseAsync(Item.UIDL, "PROPFIND", "text/xml", this.server.User, this.server.Password, dataToSend, null);
			this.headerOnlyMode = false;
			XmlDocument xmlDocument = new XmlDocument();
			xmlDocument.LoadXml(strXml);
			PropertySet propertySet = new PropertySet();
			propertySet.Add("b", "urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882");
			propertySet.Add("e", "urn:schemas:httpmail:");
			propertySet.Add("d", "http://schemas.microsoft.com/mapi/proptag/");
			propertySet.Add("a", "DAV:");
			// Only the first a:response element is read, and all properties are looked up under
			// its a:propstat/a:prop.
			IXmlNode xmlNode = xmlDocument.DocumentElement.SelectSingleNodeNS("a:response", propertySet);
			IXmlNode xmlNode2 = xmlNode.SelectSingleNodeNS("a:propstat/a:prop/d:x007d001e", propertySet);
			// If the x007d001e property has non-empty text, that text is returned directly as
			// UTF-8 bytes and the header synthesis below is skipped.
			if (xmlNode2 != null)
			{
				string text2 = xmlNode2.InnerText;
				if (text2.Length > 0)
				{
					return Encoding.UTF8.GetBytes(text2);
				}
			}
			// Fallback path: the header block is built from individual properties. Each field is
			// added only when its node exists and, for most fields, its trimmed text is non-empty.
			MimeHeaders mailHeader = new MimeHeaders();
			mailHeader.Add("MIME-Version", "1.0");
			xmlNode2 = xmlNode.SelectSingleNodeNS("a:propstat/a:prop/d:x1035001f", propertySet);
			if (xmlNode2 != null)
			{
				string text3 = xmlNode2.InnerText.Trim("\r\n \t".ToCharArray());
				if (text3.Length > 0)
				{
					mailHeader.Add("Message-ID", text3);
				}
			}
			xmlNode2 = xmlNode.SelectSingleNodeNS("a:propstat/a:prop/e:from", propertySet);
			if (xmlNode2 != null)
			{
				string text4 = xmlNode2.InnerText.Trim("\r\n \t".ToCharArray());
				if (text4.Length > 0)
				{
					// The from value is a single address string parsed by MailAddress2, while to
					// and cc are parsed as lists by MailAddressList.
					MailAddress2 value = new MailAddress2(text4);
					mailHeader.Add("From", value.ToEncodedString(TransferEncodingType.EncodingAuto, "utf-8"));
				}
			}
			xmlNode2 = xmlNode.SelectSingleNodeNS("a:propstat/a:prop/e:to", propertySet);
			if (xmlNode2 != null)
			{
				string text5 = xmlNode2.InnerText.Trim("\r\n \t".ToCharArray());
				if (text5.Length > 0)
				{
					MailAddressList to2 = new MailAddressList(text5);
					mailHeader.Add("To", to2.ToEncodedString(TransferEncodingType.EncodingAuto, "utf-8"));
				}
			}
			xmlNode2 = xmlNode.SelectSingleNodeNS("a:propstat/a:prop/e:cc", propertySet);
			if (xmlNode2 != null)
			{
				string text6 = xmlNode2.InnerText.Trim("\r\n \t".ToCharArray());
				if (text6.Length > 0)
				{
					MailAddressList to3 = new MailAddressList(text6);
					mailHeader.Add("Cc", to3.ToEncodedString(TransferEncodingType.EncodingAuto, "utf-8"));
				}
			}
			xmlNode2 = xmlNode.SelectSingleNodeNS("a:propstat/a:prop/e:subject", propertySet);
			if (xmlNode2 != null)
			{
				string text7 = xmlNode2.InnerText.Trim("\r\n \t".ToCharArray());
				if (text7.Length > 0)
				{
					mailHeader.Add("Subject", MessageIdGenerator.EncodeHeader(text7, "utf-8", TransferEncodingType.EncodingAuto));
				}
			}
			xmlNode2 = xmlNode.SelectSingleNodeNS("a:propstat/a:prop/e:date", propertySet);
			if (xmlNode2 != null)
			{
				// The date is formatted the same way as in the EWS path, with the colon removed
				// from the time-zone offset.
				DateTime dateTime = DateTime.Parse(xmlNode2.InnerText);
				System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en-US");
				string text8 = dateTime.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", provider);
				text8 = text8.Remove(text8.Length - 3, 1);
				mailHeader.Add("Date", text8);
			}
			// This default content type is used when hasattachment is absent, unparseable, or not
			// greater than zero.
			string text9 = "Multiple/Alternative";
			xmlNode2 = xmlNode.SelectSingleNodeNS("a:propstat/a:prop/e:hasattachment", propertySet);
			if (xmlNode2 != null)
			{
				string s = xmlNode2.InnerText.Trim("\r\n \t".ToCharArray());
				int num = 0;
				try
				{
					// A value that is not an integer leaves num at 0, so the default content type
					// is kept rather than an exception being raised.
					num = int.Parse(s);
				}
				catch (Exception)
				{
				}
				if (num > 0)
				{
					text9 = "Multiple/Mixed";
				}
			}
			mailHeader.Add("Content-Type", text9);
			return Encoding.UTF8.GetBytes(mailHeader.ToString());
		}
    }
}
