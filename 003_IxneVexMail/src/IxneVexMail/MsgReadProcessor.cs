/*
 * Reads and writes MSG message files, which are OLE compound files holding MAPI properties. Init
 * opens the compound storage from a path or a byte array and wraps it in a MsgStorage tree held in
 * mProps. It then picks text encodings from the code page properties and fills the public fields:
 * subject, sender, recipients, dates, headers, bodies and attachments. An RTF-only body is
 * converted to HTML, and each attachment becomes a base64 MIME part. Save, CreateTemplate and
 * CreateTestMessage write the fields back into the loaded properties, cloning template substorages
 * once per recipient and per attachment and fixing each property's size entry. They then serialise
 * the whole tree into a new in-memory compound file and return its bytes.
 */
using MAPIProperties = IxneVexMail.FieldCode;
using MsgPropertyValue = IxneVexMail.MsgStream;
using MsgPropertyStream = IxneVexMail.MsgPropertyList;
using MsgPropertyCollection = EntryCollection;
using MAPIDataType = IxneVexMail.MsgStorageType;
using MemBlock = IxneVexMail.ByteCursor;
using System;
using System.Collections;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Globalization;

namespace IxneVexMail
{
	/// <summary>
	/// Every member except the constructor and Dispose works on mProps, which only the Init
	/// overloads assign. The write paths change the loaded tree directly, so the loaded message
	/// acts as the template for whatever is written.
	/// </summary>
	internal class MsgReadProcessor : IDisposable
	{
		/// <summary>
		/// Magic dword at offset 8 of the RTF property header that marks an uncompressed body.
		/// WriteBody and CreateTemplate write it, and ReadRtfBody copies the bytes after the header
		/// as they are.
		/// </summary>
		private const uint RTF_UNCOMP = 0x414c454d;
		/// <summary>
		/// Magic dword marking a compressed RTF body; ReadRtfBody passes such data to
		/// DecompressRTF.
		/// </summary>
		private const uint RTF_COMP = 0x75465a4c;

		// Flag: Has Dispose already been called?
		bool disposed = false;

		/// <summary>
		/// Raw bytes of PR_CONVERSATION_ID as read by ReadProperties; nothing in this class writes
		/// them back.
		/// </summary>
		public byte[] mConversationId;
		/// <summary>
		/// Code page given to the constructor. A value above zero overrides PR_MESSAGE_CODEPAGE in
		/// GetStringFormat; zero or less leaves the message's own value in effect.
		/// </summary>
		private int mCodePage = 0;
		/// <summary>
		/// Root of the storage tree built by Init. Every read and write step goes through it, and
		/// Dispose disposes it and sets it to null.
		/// </summary>
		private MsgStorage mProps;
		/// <summary>
		/// Sender filled from PR_SENDER_NAME and ReadSenderEmailAddress. When writing, an empty
		/// Name makes the address serve as the display name.
		/// </summary>
		public MailAddress mSender = new MailAddress("");
		/// <summary>
		/// Recipient lists filled by ReadProperties from PR_RECIPIENT_TYPE and written back by
		/// WriteRecipients in To, Cc, Bcc order.
		/// </summary>
		public AddressCollection mTo = new AddressCollection("");
		public AddressCollection mCC = new AddressCollection("");
		public AddressCollection mBcc = new AddressCollection("");
		/// <summary>
		/// Holds Attachment objects; WriteAttachments casts each item to Attachment.
		/// </summary>
		public System.Collections.ArrayList mAttachments = new System.Collections.ArrayList();
		public string mBodyText = "";
		public string mBodyHtml = "";
		public string mMessageClass = "";
		public string mSubject = "";
		/// <summary>
		/// Transport headers. An empty string makes WriteMessageProperties remove
		/// PR_TRANSPORT_MESSAGE_HEADERS instead of writing it.
		/// </summary>
		public string mHeaders = "";
		public MailAddress mReceivedBy = new MailAddress("");
		/// <summary>
		/// FILETIME values in UTC (100-nanosecond ticks since 1601). They keep the construction
		/// time when the message has none of the time properties that ReadProperties looks for.
		/// </summary>
		public long mDateReceived = System.DateTime.Now.ToFileTimeUtc();
		public long mDateSent = System.DateTime.Now.ToFileTimeUtc();
		public string mMessageId = "";
		public string mInReplyTo = "";
		public string mReferences = "";
		/// <summary>
		/// Both stay UTF-8 until GetStringFormat replaces them. mStringEncoding decodes plain text
		/// properties and mHtmlEncoding decodes PR_HTML.
		/// </summary>
		Encoding mStringEncoding = Encoding.UTF8;
		Encoding mHtmlEncoding = Encoding.UTF8;

		/// <summary>
		/// The code page is only stored here; it takes effect in GetStringFormat during Init.
		/// </summary>
		public MsgReadProcessor(int codepage)
		{
			mCodePage = codepage;
		}

		//Public implementation of Dipose pattern callable by consumers. 
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public string GetConversationTopic()
		{
			MsgPropertyValue value = null;

			value = FindProperty(mProps, new int[] { 32826, 32827, 3, 35 });

			if (value == null)
			{
				return "";
			}

			ToHexString(value.Content);

			value = FindProperty(mProps, new int[] { 55, 112 });
			value = FindProperty(mProps, new int[] { 33281 });
			value = FindProperty(mProps, new int[] { 112 });
			value = FindProperty(mProps, new int[] { 32782, 32825, 33288, 2 });
			value = FindProperty(mProps, new int[] { 33293, 34070 });

			return "";
		}

		/// <summary>
		/// Two uppercase hex digits per byte: {0x0A, 0xFF} gives "0AFF", and an empty array gives
		/// "".
		/// </summary>
		private string ToHexString(byte[] data)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < data.Length; i++)
			{
				sb.Append(data[i].ToString("X2"));
			}

			return sb.ToString();
		}

		/// <summary>
		/// Tries the tags in order and returns the first property that exists, or null when none
		/// does; an empty tags array yields null.
		/// </summary>
		private MsgPropertyValue FindProperty(MsgStorage storage, int[] tags)
		{
			for (int i = 0; i < tags.Length; i++)
			{
				MsgPropertyValue value = storage.GetProperty((MAPIProperties)tags[i]);
				if (value != null)
				{
					return value;
				}
			}

			return null;
		}

		/// <summary>
		/// Copies headers, subject, sender and dates from the public fields into the root
		/// properties. A text property is edited only when the template already has it; properties
		/// missing from the template are not created. After each value changes, the matching
		/// property stream entry gets the new size: Length + 2 for text values and Length for
		/// binary ones. This keeps value and stream in agreement.
		/// </summary>
		private void WriteMessageProperties()
		{
			MsgPropertyValue value = null;
			MsgPropertyEntry entry = null;
			MsgPropertyStream stream = mProps.GetPropertyStream();

			// Empty headers remove the property entirely instead of leaving the template's headers
			// in place.
			if (mHeaders.Length == 0)
			{
				mProps.RemoveProperty(MAPIProperties.PR_TRANSPORT_MESSAGE_HEADERS);
			}
			else
			{
				value = mProps.GetProperty(MAPIProperties.PR_TRANSPORT_MESSAGE_HEADERS);
				if (value != null)
				{
					value.Text = mHeaders;
					entry = stream.FindEntry(MAPIProperties.PR_TRANSPORT_MESSAGE_HEADERS);
					if (entry != null)
					{
						entry.SetInt32(value.Length + 2);
					}
				}
			}

			// These two properties are removed on every write, whatever the fields hold, so they
			// never carry over from the loaded message.
			mProps.RemoveProperty(MAPIProperties.PR_SENT_REPRESENTING_FLAGS);
			mProps.RemoveProperty(MAPIProperties.PR_SENT_REPRESENTING_ENTRYID);

			value = mProps.GetProperty(MAPIProperties.PR_SUBJECT);
			if (value != null)
			{
				value.Text = mSubject;
				entry = stream.FindEntry(MAPIProperties.PR_SUBJECT);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			// Conversation topic and normalized subject both receive the full subject, with no
			// prefix stripped.
			value = mProps.GetProperty(MAPIProperties.PR_CONVERSATION_TOPIC);
			if (value != null)
			{
				value.Text = mSubject;
				entry = stream.FindEntry(MAPIProperties.PR_CONVERSATION_TOPIC);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			value = mProps.GetProperty(MAPIProperties.PR_NORMALIZED_SUBJECT);
			if (value != null)
			{
				value.Text = mSubject;
				entry = stream.FindEntry(MAPIProperties.PR_NORMALIZED_SUBJECT);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			value = mProps.GetProperty(MAPIProperties.PR_SENDER_NAME);
			if (value != null)
			{
				// The display name falls back to the address when the name is empty; the
				// represented sender below follows the same rule.
				value.Text = mSender.Name.Length == 0 ? mSender.Address : mSender.Name;
				entry = stream.FindEntry(MAPIProperties.PR_SENDER_NAME);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			value = mProps.GetProperty(MAPIProperties.PR_SENT_REPRESENTING_NAME);
			if (value != null)
			{
				value.Text = mSender.Name.Length == 0 ? mSender.Address : mSender.Name;
				entry = stream.FindEntry(MAPIProperties.PR_SENT_REPRESENTING_NAME);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			value = mProps.GetProperty(MAPIProperties.PR_SENDER_EMAIL_ADDRESS);
			if (value != null)
			{
				value.Text = mSender.Address;
				entry = stream.FindEntry(MAPIProperties.PR_SENDER_EMAIL_ADDRESS);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			value = mProps.GetProperty(MAPIProperties.PR_SENT_REPRESENTING_EMAIL_ADDRESS);
			if (value != null)
			{
				value.Text = mSender.Address;
				entry = stream.FindEntry(MAPIProperties.PR_SENT_REPRESENTING_EMAIL_ADDRESS);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			value = mProps.GetProperty(MAPIProperties.PR_SENDER_SEARCH_KEY);
			if (value != null)
			{
				string searchKey = string.Format("SMTP:{0}\0", mSender.Address.ToUpper());
				value.Bytes = Encoding.UTF8.GetBytes(searchKey);
				entry = stream.FindEntry(MAPIProperties.PR_SENDER_SEARCH_KEY);
				if (entry != null)
				{
					entry.SetInt32(value.Length);
				}
			}

			value = mProps.GetProperty(MAPIProperties.PR_SENT_REPRESENTING_SEARCH_KEY);
			if (value != null)
			{
				string searchKey = string.Format("SMTP:{0}\0", mSender.Address.ToUpper());
				value.Bytes = Encoding.UTF8.GetBytes(searchKey);
				entry = stream.FindEntry(MAPIProperties.PR_SENT_REPRESENTING_SEARCH_KEY);
				if (entry != null)
				{
					entry.SetInt32(value.Length);
				}
			}

			value = mProps.GetProperty(MAPIProperties.PR_SENDER_ENTRYID);
			if (value != null)
			{
				// The entry ID is decoded as UTF-16 and both placeholder runs are replaced: the
				// name run by the display name and the SMTP run by the lower-cased address. A
				// placeholder that is absent leaves the bytes unchanged, and the result is encoded
				// back to UTF-16.
				string entryId = Encoding.Unicode.GetString(value.Bytes, 0, value.Bytes.Length);
				string displayName = string.Format("{0}\0", mSender.Name.Length > 0 ? mSender.Name : mSender.Address);
				entryId = entryId.Replace("sender template\0", displayName);
				string smtp = string.Format("SMTP\0{0}\0", mSender.Address.ToLower());
				entryId = entryId.Replace("SMTP\0sender@sender-template.com\0", smtp);
				value.Bytes = Encoding.Unicode.GetBytes(entryId);
				entry = stream.FindEntry(MAPIProperties.PR_SENDER_ENTRYID);
				if (entry != null)
				{
					entry.SetInt32(value.Length);
				}
			}

			// Time properties are fixed-size values held in the stream entry itself, so they are
			// set there directly. Creation, last modification and submit time take mDateSent;
			// delivery time takes mDateReceived.
			entry = stream.FindEntry(MAPIProperties.PR_CREATION_TIME);
			if (entry != null)
			{
				entry.SetInt64(mDateSent);
			}

			entry = stream.FindEntry(MAPIProperties.PR_LAST_MODIFICATION_TIME);
			if (entry != null)
			{
				entry.SetInt64(mDateSent);
			}

			entry = stream.FindEntry(MAPIProperties.PR_CLIENT_SUBMIT_TIME);
			if (entry != null)
			{
				entry.SetInt64(mDateSent);
			}

			entry = stream.FindEntry(MAPIProperties.PR_MESSAGE_DELIVERY_TIME);
			if (entry != null)
			{
				entry.SetInt64(mDateReceived);
			}
		}

		/// <summary>
		/// Builds one recipient substorage by cloning the template and patching address, search
		/// key, entry ID, display names, type and row ID. It follows the same value-then-size
		/// pattern as WriteMessageProperties, then names the clone, commits it and adds it to the
		/// root. The template is only cloned, so it can serve every address in turn.
		/// </summary>
		private void WriteRecipient(MsgStorage template, MailAddress address, int recipientType, int rowId)
		{
			MsgStorage recipient = template.Clone();
			MsgPropertyStream stream = recipient.GetPropertyStream();
			MsgPropertyEntry entry = null;

			MsgPropertyValue value = recipient.GetProperty(MAPIProperties.PR_EMAIL_ADDRESS);
			if (value != null)
			{
				value.Text = address.Address;
				entry = stream.FindEntry(MAPIProperties.PR_EMAIL_ADDRESS);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			value = recipient.GetProperty(MAPIProperties.PR_SEARCH_KEY);
			if (value != null)
			{
				string searchKey = string.Format("SMTP:{0}\0", address.Address.ToUpper());
				value.Bytes = Encoding.UTF8.GetBytes(searchKey);
				entry = stream.FindEntry(MAPIProperties.PR_SEARCH_KEY);
				if (entry != null)
				{
					entry.SetInt32(value.Length);
				}
			}

			value = recipient.GetProperty(MAPIProperties.PR_ENTRYID);
			if (value != null)
			{
				// Same placeholder replacement as for the sender entry ID, using the recipient
				// placeholders, with the name falling back to the address.
				string entryId = Encoding.Unicode.GetString(value.Bytes, 0, value.Bytes.Length);
				string displayName = string.Format("{0}\0", address.Name.Length > 0 ? address.Name : address.Address);
				entryId = entryId.Replace("rcpt template\0", displayName);
				string smtp = string.Format("SMTP\0{0}\0", address.Address.ToLower());
				entryId = entryId.Replace("SMTP\0rcpt@rcpt-template.com\0", smtp);
				value.Bytes = Encoding.Unicode.GetBytes(entryId);
				entry = stream.FindEntry(MAPIProperties.PR_ENTRYID);
				if (entry != null)
				{
					entry.SetInt32(value.Length);
				}
			}

			value = recipient.GetProperty(MAPIProperties.PR_RECIPIENT_SMTP_ADDRESS);
			if (value != null)
			{
				value.Text = address.Address;
				entry = stream.FindEntry(MAPIProperties.PR_RECIPIENT_SMTP_ADDRESS);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			value = recipient.GetProperty(MAPIProperties.PR_DISPLAY_NAME);
			if (value != null)
			{
				value.Text = address.Name.Length > 0 ? address.Name : address.Address;
				entry = stream.FindEntry(MAPIProperties.PR_DISPLAY_NAME);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			value = recipient.GetProperty(MAPIProperties.PR_RECIPIENT_DISPLAY_NAME);
			if (value != null)
			{
				value.Text = address.Name.Length > 0 ? address.Name : address.Address;
				entry = stream.FindEntry(MAPIProperties.PR_RECIPIENT_DISPLAY_NAME);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			value = recipient.GetProperty(MAPIProperties.PR_TRANSMITABLE_DISPLAY_NAME);
			if (value != null)
			{
				value.Text = address.Name.Length > 0 ? address.Name : address.Address;
				entry = stream.FindEntry(MAPIProperties.PR_TRANSMITABLE_DISPLAY_NAME);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			// PR_RECIPIENT_TYPE and PR_RECIPIENT_TYPE_EX get the same value: 1, 2 or 3 as passed
			// by WriteRecipients.
			entry = stream.FindEntry(MAPIProperties.PR_RECIPIENT_TYPE);
			if (entry != null)
			{
				entry.SetInt32(recipientType);
			}

			entry = stream.FindEntry(MAPIProperties.PR_RECIPIENT_TYPE_EX);
			if (entry != null)
			{
				entry.SetInt32(recipientType);
			}

			entry = stream.FindEntry(MAPIProperties.PR_ROWID);
			if (entry != null)
			{
				entry.SetInt32(rowId);
			}

			// The row ID is written as eight uppercase hex digits, so row 10 gives
			// "__recip_version1.0_#0000000A". Names stay unique as long as row IDs do.
			recipient.Name = string.Format("__recip_version1.0_#{0}", rowId.ToString("X8"));
			recipient.Commit();
			mProps.Storages.Add(recipient);
		}

		/// <summary>
		/// Rebuilds all recipient substorages from the To, Cc and Bcc lists. The template is looked
		/// up before RemoveAll clears the existing recipient storages, so the clones still have a
		/// source. If none is found, the first WriteRecipient call fails on the null template.
		/// </summary>
		private void WriteRecipients()
		{
			MsgStorage template = mProps.Storages.Find("__recip_version1.0");
			mProps.Storages.RemoveAll("__recip_version1.0");

			// count is shared by the three loops, so row IDs run on across the lists. Two To
			// addresses and one Cc address get rows 0, 1 and 2, and the recipient count written at
			// the end is 3.
			int count = 0;
			string displayTo = "";

			// 0x1 : Primary Recipient 
			for (int i = 0; i < mTo.Count; i++)
			{
				MailAddress address = mTo[i];
				WriteRecipient(template, address, 1, count);
				count++;
				// Named recipients are quoted and others appear as bare addresses: To {Ann <a@x>,
				// b@y} builds "'Ann'; b@y; ".
				displayTo += address.Name.Length > 0 ? string.Format("'{0}'", address.Name) : address.Address;
				displayTo += "; ";
			}

			// Trim strips ';' and ' ' from both ends, leaving "'Ann'; b@y", and a NUL is then
			// appended. With no To recipients, PR_DISPLAY_TO keeps its template value.
			displayTo = displayTo.Trim("; ".ToCharArray());
			if (displayTo.Length > 0)
			{
				displayTo += "\0";
				MsgPropertyValue value = mProps.GetProperty(MAPIProperties.PR_DISPLAY_TO);
				if (value != null)
				{
					value.Text = displayTo;
					MsgPropertyEntry entry = mProps.GetPropertyStream().FindEntry(MAPIProperties.PR_DISPLAY_TO);
					if (entry != null)
					{
						entry.SetInt32(value.Length + 2);
					}
				}
			}

			// 0x2 : Cc Recipient 
			for (int i = 0; i < mCC.Count; i++)
			{
				MailAddress address = mCC[i];
				WriteRecipient(template, address, 2, count);
				count++;
			}

			// 0x3 : Bcc Recipient 
			for (int i = 0; i < mBcc.Count; i++)
			{
				MailAddress address = mBcc[i];
				WriteRecipient(template, address, 3, count);
				count++;
			}

			// The recipient count in the root property header must match the storages added above.
			// Cc and Bcc count here but never appear in PR_DISPLAY_TO.
			mProps.Properties.FindByName("__properties_version1.0").SetRecipientCount(count);
		}

		/// <summary>
		/// Writes mBodyText to PR_BODY and stores the output of HtmlToRtf in PR_RTF_COMPRESSED as
		/// an uncompressed block. Both properties must exist in the template, because neither
		/// GetProperty result is checked.
		/// </summary>
		public void WriteBody()
		{
			MsgPropertyStream stream = mProps.GetPropertyStream();
			MsgPropertyValue value = mProps.GetProperty(MAPIProperties.PR_BODY);
			value.Text = mBodyText;
			stream.FindEntry(MAPIProperties.PR_BODY).SetInt32(value.Length + 2);

			value = mProps.GetProperty(MAPIProperties.PR_RTF_COMPRESSED);
			byte[] rtf = HtmlToRtf();
			// Layout: dword 0 holds size + 12, dword 4 the raw size, dword 8 RTF_UNCOMP, dword 12
			// stays zero, then the RTF follows. For 100 RTF bytes the array is 116 bytes with 112
			// and 100 in the first two dwords, the form ReadRtfBody reads back.
			byte[] data = new byte[rtf.Length + 16];
			System.Buffer.BlockCopy(rtf, 0, data, 16, rtf.Length);
			byte[] compSize = BitConverter.GetBytes(rtf.Length + 12);
			byte[] rawSize = BitConverter.GetBytes(rtf.Length);
			byte[] magic = BitConverter.GetBytes(RTF_UNCOMP);
			System.Buffer.BlockCopy(compSize, 0, data, 0, compSize.Length);
			System.Buffer.BlockCopy(rawSize, 0, data, 4, rawSize.Length);
			System.Buffer.BlockCopy(magic, 0, data, 8, magic.Length);
			value.Content = data;
			stream.FindEntry(MAPIProperties.PR_RTF_COMPRESSED).SetInt32(value.Length);
		}

		/// <summary>
		/// A meta tag that mentions "charset=" in any case is replaced whole by a fixed UTF-8
		/// content-type tag, so its other attributes are lost. Any other tag is returned unchanged.
		/// </summary>
		private string FixMetaCharset(string tag)
		{
			if (tag.ToLower().IndexOf("charset=") != -1)
			{
				tag = "<meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8;\" />";
			}

			return tag;
		}

		private string EncodeRtfText(string text)
		{
			StringBuilder sb = new StringBuilder();
			int pos = -1;
			int start = 0;

			// The scan resumes after each special character. When the last one ends the text,
			// start becomes -1 so the tail copy below is skipped.
			while ((pos = text.IndexOfAny("\\{}&".ToCharArray(), start)) != -1)
			{
				if (pos > start)
				{
					sb.Append(text.Substring(start, pos - start));
				}

				char c = text[pos];
				if (c != '&')
				{
					if (c == '\\')
					{
						// Backslash and braces become \\, \{ and \}, each followed by a space.
						sb.Append("\\\\ ");
						pos++;
					}
					else if (c == '{')
					{
						sb.Append("\\{ ");
						pos++;
					}
					else if (c == '}')
					{
						sb.Append("\\} ");
						pos++;
					}
				}
				else
				{
					string rest = text.Substring(pos);
					if (string.Compare(rest, 0, "&#x", 0, "&#x".Length, true) == 0)
					{
						int end = rest.IndexOf(';');
						int code = 0;
						if (end != -1 && int.TryParse(rest.Substring(3, end - 3), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
						{
							sb.Append(string.Format("\\u{0}  ", code));
							pos += end;
							pos++;
						}
						else
						{
							// Without a closing ';' and a valid hex number, the prefix is copied
							// literally and scanning resumes after it.
							sb.Append("&#x");
							pos += 3;
						}
					}
					else
					{
						// entities and rtfCodes are parallel arrays. The comparison ignores case
						// and consumes the entity's full length. An unknown entity keeps its '&',
						// and the rest is copied as ordinary text.
						string[] entities = new string[] { "&lsquo;", "&rsquo;", "&ldquo;", "&rdquo;", "&bull;", "&ndash;", "&mdash;", "&nbsp;", "&shy;" };
						string[] rtfCodes = new string[] { "\\lquote", "\\rquote", "\\ldblquote", "\\rdblquote", "\\bullet", "\\endash", "\\emdash", "\\~", "\\_" };
						bool matched = false;

						for (int i = 0; i < entities.Length; i++)
						{
							if (string.Compare(rest, 0, entities[i], 0, entities[i].Length, true) == 0)
							{
								sb.Append(rtfCodes[i]);
								sb.Append(" ");
								matched = true;
								pos += entities[i].Length;
								break;
							}
						}

						if (!matched)
						{
							pos++;
							sb.Append("&");
						}
					}
				}

				start = pos;
				if (start >= text.Length)
				{
					start = -1;
					break;
				}
			}

			if (start != -1)
			{
				sb.Append(text.Substring(start));
			}

			text = sb.ToString();
			sb = new StringBuilder();
			bool lastUnicode = false;

			for (int i = 0; i < text.Length; i++)
			{
				char c = text[i];
				if (c < ' ' || c > '~')
				{
					if (lastUnicode)
					{
						sb.Append("  ");
					}

					lastUnicode = true;
					sb.Append(string.Format("\\u{0}", (short)c));
				}
				else
				{
					if (lastUnicode)
					{
						sb.Append("  ");
					}

					sb.Append(c);
					lastUnicode = false;
				}
			}

			if (lastUnicode)
			{
				sb.Append("  ");
			}

			return sb.ToString();
		}

		/// <summary>
		/// Wraps one HTML tag as an ignorable {\*\htmltagN ...} group, followed by a {\*\htmltag0
		/// \par } group. N comes from the first entry in tags that is a case-insensitive prefix of
		/// the tag, so "&lt;p" also matches "&lt;pre&gt;", and any unlisted tag gets the default
		/// name. Meta tags are normalised first.
		/// </summary>
		private string EncodeRtfHtmlTag(string tag)
		{
			if (string.Compare(tag, 0, "<meta", 0, "<meta".Length, true) == 0)
			{
				tag = FixMetaCharset(tag);
			}

			StringBuilder sb = new StringBuilder();
			int pos = -1;
			int start = 0;
			string tagName = "htmltag244";
			string[] tags = new string[] { "<html", "</html", "<head", "</head", "<body", "</body", "<div", "</div", "<p", "</p", "<span", "</span", "<img", "<b>", "</b>", "<br" };
			string[] tagNames = new string[] { "htmltag19", "htmltag27", "htmltag34", "htmltag41", "htmltag50", "htmltag58", "htmltag244", "htmltag244", "htmltag64", "htmltag72", "htmltag148", "htmltag156", "htmltag84", "htmltag84", "htmltag92", "htmltag116" };

			for (int i = 0; i < tags.Length; i++)
			{
				if (string.Compare(tags[i], 0, tag, 0, tags[i].Length, true) == 0)
				{
					tagName = tagNames[i];
					break;
				}
			}

			sb.Append("{\\*\\");
			sb.Append(tagName);
			sb.Append(" ");

			// Inside the tag, a backslash becomes \\ with no trailing space and braces are
			// escaped. A tab becomes \tab, and each CR, LF or CRLF pair becomes one \par.
			while ((pos = tag.IndexOfAny("\\{}\r\n\t".ToCharArray(), start)) != -1)
			{
				if (pos > start)
				{
					sb.Append(tag.Substring(start, pos - start));
				}

				char c = tag[pos];
				if (c == '\\')
				{
					sb.Append("\\\\");
					pos++;
				}
				else if (c == '{')
				{
					sb.Append("\\{ ");
					pos++;
				}
				else if (c == '}')
				{
					sb.Append("\\} ");
					pos++;
				}
				else if (c == '\t')
				{
					sb.Append("\\tab ");
					pos++;
				}
				else if (c == '\r')
				{
					sb.Append("\\par ");
					pos++;
					// Consuming the LF here makes a CRLF pair produce a single \par.
					if (pos < tag.Length && tag[pos] == '\n')
					{
						pos++;
					}
				}
				else if (c == '\n')
				{
					sb.Append("\\par ");
					pos++;
				}

				start = pos;
				if (start >= tag.Length)
				{
					start = -1;
					break;
				}
			}

			if (start != -1)
			{
				sb.Append(tag.Substring(start));
			}

			sb.Append("}\r\n");
			sb.Append("{\\*\\htmltag0 \\par }\r\n");
			return sb.ToString();
		}

		public byte[] HtmlToRtf()
		{
			StringBuilder sb = new StringBuilder();
			sb.Append("{\\rtf1\\ansi\\fromhtml1 \\fbidis \\deff0{\\fonttbl\r\n");
			sb.Append("{\\f0\\fswiss \"Arial\";}\r\n");
			sb.Append("{\\f1\\fmodern \"Courier New\";}}\r\n");
			sb.Append("\\uc1\\pard\\plain\\deftab360 \\f0\\fs24 \r\n");

			string html = mBodyHtml;
			int start = 0;
			int tokenStart = 0;
			int tokenEnd = 0;
			string token = "";

			while (LicenseChecker.NextHtmlToken(html, start, ref tokenStart, ref tokenEnd, ref token))
			{
				// An empty token only advances the scan position.
				if (token.Length == 0)
				{
					start = tokenEnd;
				}
				else
				{
					if (token[0] == '<')
					{
						sb.Append(EncodeRtfHtmlTag(token));
					}
					else
					{
						sb.Append(EncodeRtfText(token));
					}

					// The loop ends once a token reaches the last character of the HTML.
					if (tokenEnd >= html.Length - 1)
					{
						break;
					}

					start = tokenEnd;
				}
			}

			sb.Append("\r\n}");
			// The bytes come from Encoding.Default. Text runs are already ASCII after
			// EncodeRtfText, but non-ASCII characters inside tags pass through and depend on that
			// encoding.
			return Encoding.Default.GetBytes(sb.ToString());
		}

		/// <summary>
		/// Rebuilds the attachment substorages from mAttachments using two templates, the storages
		/// numbered 0 and 1. If one is missing, the other serves for both; if both are missing, the
		/// first attachment fails. Both are taken before RemoveAll deletes the existing attachment
		/// storages.
		/// </summary>
		public void WriteAttachments()
		{
			MsgStorage template = mProps.Storages.Find("__attach_version1.0_#00000000");
			MsgStorage template2 = mProps.Storages.Find("__attach_version1.0_#00000001");
			if (template == null)
			{
				template = template2;
			}

			if (template2 == null)
			{
				template2 = template;
			}

			mProps.Storages.RemoveAll("__attach_version1.0");

			int count = mAttachments.Count;
			int index = 0;

			for (int i = 0; i < count; i++)
			{
				Attachment attachment = mAttachments[i] as Attachment;
				// With a Content-ID, the code picks template when that template has a Content-ID
				// of its own, and template2 otherwise. Without one, it picks template2 when
				// template has a Content-ID, and template otherwise. So if only template carries a
				// Content-ID, inline attachments clone it and plain ones clone template2.
				if (attachment.ContentID.Length > 0)
				{
					WriteAttachment(template.GetContentId().Length > 0 ? template : template2, attachment, index);
				}
				else
				{
					WriteAttachment(template.GetContentId().Length != 0 ? template2 : template, attachment, index);
				}

				index++;
			}

			// The attachment count in the root property header is set to the number of storages
			// written.
			mProps.Properties.FindByName("__properties_version1.0").SetAttachmentCount(index);
		}

		/// <summary>
		/// Clones the template and sets file names, display name, data, Content-ID and attachment
		/// number. Each stream entry size is updated as elsewhere: Length + 2 for text and Length
		/// for data. The clone is then named, committed and added to the root.
		/// </summary>
		public void WriteAttachment(MsgStorage template, Attachment attachment, int index)
		{
			MsgStorage attach = template.Clone();
			MsgPropertyStream stream = attach.GetPropertyStream();
			MsgPropertyEntry entry = null;

			MsgPropertyValue value = attach.GetProperty(MAPIProperties.PR_ATTACH_FILENAME);
			if (value != null)
			{
				value.Text = attachment.Name;
				entry = stream.FindEntry(MAPIProperties.PR_ATTACH_FILENAME);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			value = attach.GetProperty(MAPIProperties.PR_ATTACH_LONG_FILENAME);
			if (value != null)
			{
				value.Text = attachment.Name;
				entry = stream.FindEntry(MAPIProperties.PR_ATTACH_LONG_FILENAME);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			value = attach.GetProperty(MAPIProperties.PR_DISPLAY_NAME);
			if (value != null)
			{
				value.Text = attachment.Name;
				entry = stream.FindEntry(MAPIProperties.PR_DISPLAY_NAME);
				if (entry != null)
				{
					entry.SetInt32(value.Length + 2);
				}
			}

			value = attach.GetProperty(MAPIProperties.PR_ATTACH_DATA_BIN);
			if (value != null)
			{
				value.Content = attachment.Content;
				entry = stream.FindEntry(MAPIProperties.PR_ATTACH_DATA_BIN);
				if (entry != null)
				{
					entry.SetInt32(value.Length);
				}
			}

			value = attach.GetProperty(MAPIProperties.PR_ATTACH_CONTENT_ID);
			if (value != null)
			{
				if (attachment.ContentID.Length > 0)
				{
					value.Text = attachment.ContentID;
					entry = stream.FindEntry(MAPIProperties.PR_ATTACH_CONTENT_ID);
					if (entry != null)
					{
						entry.SetInt32(value.Length + 2);
					}
				}
				else
				{
					// Without a Content-ID, the property inherited from the template is removed
					// rather than emptied.
					attach.RemoveProperty(MAPIProperties.PR_ATTACH_CONTENT_ID);
				}
			}

			entry = stream.FindEntry(MAPIProperties.PR_ATTACH_NUM);
			if (entry != null)
			{
				entry.SetInt32(index);
			}

			// Index 10 gives "__attach_version1.0_#0000000A".
			attach.Name = string.Format("__attach_version1.0_#{0}", index.ToString("X8"));
			attach.Commit();
			mProps.Storages.Add(attach);
		}

		/// <summary>
		/// mProps.Commit runs last so it covers the edits of all four write steps.
		/// </summary>
		public void Update()
		{
			WriteMessageProperties();
			WriteBody();
			WriteRecipients();
			WriteAttachments();
			mProps.Commit();
		}

		/// <summary>
		/// Reduces the loaded message to a minimal template. It sets a placeholder subject and
		/// sender, a CRLF body and RTF, a single placeholder To recipient, and shrinks the first
		/// attachment's data to CRLF. It then serialises the tree as Save does. Unlike Save, it
		/// does not call WriteBody or WriteAttachments and leaves PR_MESSAGE_FLAGS alone.
		/// </summary>
		public byte[] CreateTemplate()
		{
			mSubject = "MSG Template";
			mSender.Name = "template sender";
			mSender.Address = "template@sender";
			WriteMessageProperties();
			mBodyText = "\r\n";

			if (mBodyText.Length > 0)
			{
				MsgPropertyStream stream = mProps.GetPropertyStream();
				MsgPropertyValue value = mProps.GetProperty(MAPIProperties.PR_BODY);
				value.Text = mBodyText;
				stream.FindEntry(MAPIProperties.PR_BODY).SetInt32(value.Length + 2);

				value = mProps.GetProperty(MAPIProperties.PR_RTF_COMPRESSED);
				// The RTF block here holds just CRLF: 2 raw bytes, a size dword of 14 and 18 bytes
				// in all.
				byte[] rtf = new byte[] { 13, 10 };
				byte[] data = new byte[rtf.Length + 16];
				System.Buffer.BlockCopy(rtf, 0, data, 16, rtf.Length);
				byte[] compSize = BitConverter.GetBytes(rtf.Length + 12);
				byte[] rawSize = BitConverter.GetBytes(rtf.Length);
				byte[] magic = BitConverter.GetBytes(RTF_UNCOMP);
				System.Buffer.BlockCopy(compSize, 0, data, 0, compSize.Length);
				System.Buffer.BlockCopy(rawSize, 0, data, 4, rawSize.Length);
				System.Buffer.BlockCopy(magic, 0, data, 8, magic.Length);
				value.Content = data;
				stream.FindEntry(MAPIProperties.PR_RTF_COMPRESSED).SetInt32(value.Length);
			}

			mTo.Clear();
			mCC.Clear();
			mBcc.Clear();
			mTo.Add(new MailAddress("template rcpt", "template@rcpt"));
			WriteRecipients();

			// Only the storage that Find returns is touched; any other attachment storages are
			// saved unchanged.
			MsgStorage attach = mProps.Storages.Find("__attach_version1.0");
			if (attach != null)
			{
				MsgPropertyStream attachStream = attach.GetPropertyStream();
				MsgPropertyValue attachData = attach.GetProperty(MAPIProperties.PR_ATTACH_DATA_BIN);
				if (attachData != null)
				{
					attachData.Content = new byte[] { 13, 10 };
					MsgPropertyEntry entry = attachStream.FindEntry(MAPIProperties.PR_ATTACH_DATA_BIN);
					if (entry != null)
					{
						entry.SetInt32(attachData.Length);
					}
				}

				attach.Commit();
			}

			mProps.Commit();

			byte[] result = new byte[0];
			SStorage.IStorage storage = null;
			SStorage.ILockBytes lockBytes = null;

			try
			{
				// The compound file is built in an HGlobal-backed ILockBytes that frees its memory
				// on release. Substorages are written recursively before the root's own streams.
				// Commit and flush then complete the bytes before they are read out.
				SStorage.CreateILockBytesOnHGlobal(IntPtr.Zero, true, out lockBytes);
				SStorage.StgCreateDocfileOnILockBytes(lockBytes, SStorage.STGM.CREATE | SStorage.STGM.SHARE_EXCLUSIVE | SStorage.STGM.READWRITE, 0u, out storage);
				SaveStorages(storage, mProps.Storages);
				SaveProperties(storage, mProps.Properties);
				storage.Commit(0);
				lockBytes.Flush();
				System.Runtime.InteropServices.ComTypes.STATSTG stat;
				// Flag 1 tells Stat not to return a name. cbSize is the full size of the in-memory
				// file, which is read from offset 0 in one call.
				lockBytes.Stat(out stat, 1);
				byte[] data = new byte[stat.cbSize];
				lockBytes.ReadAt(0L, data, data.Length, null);
				result = data;
			}
			finally
			{
				// The storage is released before its ILockBytes, and each only if it was obtained.
				if (storage != null)
				{
					SStorage.Release(storage);
				}

				if (lockBytes != null)
				{
					SStorage.Release(lockBytes);
				}
			}

			return result;
		}

		/// <summary>
		/// Copies the MsgStorage tree depth-first into an IStorage. Each node becomes a child
		/// storage, and CREATE replaces any existing child with the same name. The node then gets
		/// its property streams and its own children, and is released before the next sibling.
		/// </summary>
		public void SaveStorages(SStorage.IStorage parent, MsgStorageCollection storages)
		{
			for (int i = 0; i < storages.Count; i++)
			{
				MsgStorage node = storages[i];
				SStorage.IStorage child = parent.CreateStorage(node.Name, SStorage.STGM.CREATE | SStorage.STGM.SHARE_EXCLUSIVE | SStorage.STGM.READWRITE, 0, 0);
				SaveProperties(child, node.Properties);
				SaveStorages(child, node.Storages);
				SStorage.Release(child);
			}
		}

		/// <summary>
		/// Writes one stream per property under value.StreamName; empty content gives an empty
		/// stream. The flags lack CREATE, so two properties with the same stream name in one
		/// storage make CreateStream fail.
		/// </summary>
		public void SaveProperties(SStorage.IStorage storage, MsgPropertyCollection properties)
		{
			for (int i = 0; i < properties.Count; i++)
			{
				MsgPropertyValue value = properties[i];
				System.Runtime.InteropServices.ComTypes.IStream stream = storage.CreateStream(value.StreamName, SStorage.STGM.SHARE_EXCLUSIVE | SStorage.STGM.READWRITE, 0, 0);
				byte[] data = value.Content;
				if (data.Length != 0)
				{
					stream.Write(data, data.Length, IntPtr.Zero);
				}

				SStorage.Release(stream);
			}
		}

		/// <summary>
		/// Sets the read and unsent bits of PR_MESSAGE_FLAGS from isDraft, runs Update and returns
		/// the message as compound-file bytes. If the flags entry is missing, the flags are simply
		/// left out.
		/// </summary>
		public byte[] Save(bool isDraft)
		{
			MsgPropertyEntry entry = mProps.GetPropertyStream().FindEntry(MAPIProperties.PR_MESSAGE_FLAGS);
			if (entry != null)
			{
				// Bits other than 1 and 8 are kept. A draft turns 0x09 into 0x08, and a non-draft
				// turns 0x09 into 0x01.
				int flags = entry.Int32Value;
				if (isDraft)
				{
					// clear read flag, set unsent flag
					flags &= ~1;
					flags |= 8;
					entry.SetInt32(flags);
				}
				else
				{
					// clear unsent flag, set read flag
					flags &= ~8;
					flags |= 1;
					entry.SetInt32(flags);
				}
			}

			Update();

			byte[] result = new byte[0];
			SStorage.IStorage storage = null;
			SStorage.ILockBytes lockBytes = null;

			try
			{
				SStorage.CreateILockBytesOnHGlobal(IntPtr.Zero, true, out lockBytes);
				SStorage.StgCreateDocfileOnILockBytes(lockBytes, SStorage.STGM.CREATE | SStorage.STGM.SHARE_EXCLUSIVE | SStorage.STGM.READWRITE, 0u, out storage);
				SaveStorages(storage, mProps.Storages);
				SaveProperties(storage, mProps.Properties);
				storage.Commit(0);
				lockBytes.Flush();
				System.Runtime.InteropServices.ComTypes.STATSTG stat;
				lockBytes.Stat(out stat, 1);
				byte[] data = new byte[stat.cbSize];
				lockBytes.ReadAt(0L, data, data.Length, null);
				result = data;
			}
			finally
			{
				if (storage != null)
				{
					SStorage.Release(storage);
				}

				if (lockBytes != null)
				{
					SStorage.Release(lockBytes);
				}
			}

			return result;
		}

		/// <summary>
		/// Fills the fields with fixed sample values, runs Update and serialises like Save. Only
		/// mTo is cleared first, so Cc and Bcc entries already present stay and the samples are
		/// appended after them.
		/// </summary>
		public byte[] CreateTestMessage()
		{
			mSubject = "test";
			mSender.Name = "test name";
			mSender.Address = "testaddress";
			mTo.Clear();
			mTo.Add(new MailAddress("sampleto <test1@testdomain>"));
			mCC.Add(new MailAddress("samplecc <test12@testdomain>"));
			mTo.Add(new MailAddress("samplecc2 <test13@testdomain>"));
			mCC.Add(new MailAddress("samplecc1d2 <test133@testdomain>"));
			mBcc.Add(new MailAddress("samplebcc <test122@testdomain>"));
			Update();

			byte[] result = new byte[0];
			SStorage.IStorage storage = null;
			SStorage.ILockBytes lockBytes = null;

			try
			{
				SStorage.CreateILockBytesOnHGlobal(IntPtr.Zero, true, out lockBytes);
				SStorage.StgCreateDocfileOnILockBytes(lockBytes, SStorage.STGM.CREATE | SStorage.STGM.SHARE_EXCLUSIVE | SStorage.STGM.READWRITE, 0u, out storage);
				SaveStorages(storage, mProps.Storages);
				SaveProperties(storage, mProps.Properties);
				storage.Commit(0);
				lockBytes.Flush();
				System.Runtime.InteropServices.ComTypes.STATSTG stat;
				lockBytes.Stat(out stat, 1);
				byte[] data = new byte[stat.cbSize];
				lockBytes.ReadAt(0L, data, data.Length, null);
				result = data;
			}
			finally
			{
				if (storage != null)
				{
					SStorage.Release(storage);
				}

				if (lockBytes != null)
				{
					SStorage.Release(lockBytes);
				}
			}

			return result;
		}

		public void Close()
		{
		}

		/// <summary>
		/// Copies data into an in-memory ILockBytes and throws ArgumentException unless
		/// StgIsStorageILockBytes returns 0. It then opens the storage deny-write and loads the
		/// message.
		/// </summary>
		public void Init(byte[] data)
		{
			SStorage.IStorage pStorage = null;
			SStorage.ILockBytes pLockBytes = null;

			SStorage.CreateILockBytesOnHGlobal(IntPtr.Zero, true, out pLockBytes);
			pLockBytes.WriteAt(0L, data, data.Length, null);

			if (SStorage.StgIsStorageILockBytes(pLockBytes) != 0)
			{
				throw new System.ArgumentException("Invalid MSG Storage!");
			}

			SStorage.StgOpenStorageOnILockBytes(pLockBytes, null, SStorage.STGM.SHARE_DENY_WRITE, IntPtr.Zero, 0u, out pStorage);

			mProps = new MsgStorage("root", pStorage, MAPIDataType.Storage);

			// GetStringFormat must run before ReadProperties and ReadBody, which decode text with
			// the chosen encodings. ReadProperties sets mMessageClass, which ReadBody checks.
			GetStringFormat();

			ReadProperties();

			ReadBody();

			ReadAttachments();
		}

		/// <summary>
		/// Same load sequence from a file. A nonzero result from StgOpenStorage is thrown as a
		/// Win32Exception carrying that code.
		/// </summary>
		public void Init(string file_path)
		{
			SStorage.IStorage pStorage;

			int nRet = SStorage.StgOpenStorage(file_path, null,
							SStorage.STGM.SHARE_DENY_WRITE, IntPtr.Zero, 0, out pStorage);
			if (nRet != 0)
			{
				throw new Win32Exception(nRet);
			}

			mProps = new MsgStorage("root", pStorage, MAPIDataType.Storage);

			GetStringFormat();

			ReadProperties();

			ReadBody();

			ReadAttachments();
		}

		/// <summary>
		/// Chooses the text and HTML encodings, treating 0 as absent. A constructor code page above
		/// zero replaces the message code page. Message code page 0 means the system default. 1252
		/// with an internet code page set takes the internet one, so 1252/65001 gives 65001 for
		/// both. An internet code page of 0 copies the message one, so 932/0 gives 932 for both.
		/// </summary>
		private void GetStringFormat()
		{
			int codepage = mProps.Properties.GetInt(MAPIProperties.PR_MESSAGE_CODEPAGE);
			int internetCodePage = mProps.Properties.GetInt(MAPIProperties.PR_INTERNET_CPID);

			if (mCodePage > 0)
			{
				codepage = mCodePage;
			}

			if (codepage == 0)
			{
				codepage = Encoding.Default.CodePage;
			}
			else if (codepage == 1252 && internetCodePage > 0)
			{
				codepage = internetCodePage;
			}
			else if (internetCodePage == 0 && codepage > 0)
			{
				internetCodePage = codepage;
			}

			if (codepage == 0)
			{
				if (internetCodePage == 0)
				{
					codepage = internetCodePage = 1252;
				}
			}

			if (codepage > 0)
			{
				// Exceptions from GetEncoding are swallowed. An encoding assigned before the
				// failure stays, and the other keeps UTF-8.
				try
				{
					mStringEncoding = Encoding.GetEncoding(codepage);
					mHtmlEncoding = Encoding.GetEncoding(internetCodePage);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Reads the plain and HTML bodies, but message classes starting with IPM.Note.SMIME, in
		/// any case, leave both empty. Without PR_HTML, the RTF body is converted to HTML; with
		/// neither, mBodyHtml stays empty.
		/// </summary>
		private void ReadBody()
		{
			if (string.Compare(mMessageClass, 0, "IPM.Note.SMIME", 0, "IPM.Note.SMIME".Length, true) == 0)
			{
				return;
			}

			mBodyText = mProps.Properties.GetText(MAPIProperties.PR_BODY, mStringEncoding);
			mBodyHtml = mProps.Properties.GetText(MAPIProperties.PR_HTML, mHtmlEncoding);

			if (mBodyHtml.Length == 0)
			{
				byte[] rtf = GetRtfBody();
				if (rtf.Length == 0)
				{
					return;
				}

				RtfToHtmlConverter converter = new RtfToHtmlConverter();
				mBodyHtml = converter.ConvertToHtml(rtf);
				Attachment[] attachments = new Attachment[0];
				for (int i = 0; i < attachments.Length; i++)
				{
					mAttachments.Add(attachments[i]);
				}
			}
		}

		/// <summary>
		/// Turns each Attachment-type substorage into a MIME part. The headers carry the content
		/// type, the RFC 2047-encoded name and base64 transfer encoding, then a Content-ID for
		/// inline parts or a Content-Disposition otherwise, and a blank line. The data follows
		/// base64-encoded in 76-character CRLF lines. A storage whose reads throw, or whose data is
		/// empty, is skipped.
		/// </summary>
		private void ReadAttachments()
		{
			int count = mProps.Storages.Count;

			for (int i = 0; i < count; i++)
			{
				MsgStorage attach = mProps.Storages[i];
				if (attach.Type != MAPIDataType.Attachment)
				{
					continue;
				}

				string fileName = "";
				string attachContentID = "";
				byte[] attData = null;

				try
				{
					fileName = attach.GetFileName(mStringEncoding);
					attData = attach.GetData(mProps);
					attachContentID = attach.GetContentId();
				}
				catch
				{
					continue;
				}

				if (attData.Length == 0)
				{
					continue;
				}

				string encodedfilename = LicenseChecker.EscapeStringForRFC2047(fileName, "utf-8", TransferEncoding.EncodingAuto);

				string szHeaders = String.Format(
					"Content-Type: {0};\r\n\tname=\"{1}\"\r\n",
					LicenseChecker.GetContentTypebyFileName(fileName), encodedfilename);

				szHeaders += "Content-Transfer-Encoding: base64\r\n";

				if (attachContentID.Length > 0)
				{
					szHeaders += String.Format("Content-ID: <{0}>\r\n\r\n",
							attachContentID);
				}
				else
				{
					szHeaders += String.Format(
						"Content-Disposition: attachment;\r\n\tfilename=\"{0}\"\r\n\r\n", encodedfilename);
				}

				byte[] baBody = LicenseChecker.EncodeBase64(attData, 76, "\r\n");

				// The UTF-8 headers come first in RawData, and DataOffset 0 with DataLength spans
				// headers and body. HeaderFields is parsed back from the header bytes only.
				byte[] headerData = System.Text.Encoding.UTF8.GetBytes(szHeaders);
				byte[] attEncoded = new byte[headerData.Length + baBody.Length];
				System.Buffer.BlockCopy(headerData, 0, attEncoded, 0, headerData.Length);
				System.Buffer.BlockCopy(baBody, 0, attEncoded, headerData.Length, baBody.Length);

				Attachment attachment = new Attachment();
				attachment.RawData = attEncoded;
				attachment.DataOffset = 0;
				attachment.DataLength = attEncoded.Length;
				attachment.HeaderFields = GetHeaderFromBinary(headerData, 0);

				mAttachments.Add(attachment);
			}
		}

		/// <summary>
		/// Parses header lines into a HeaderCollection. When FindNextLine finds a position, the
		/// input is cut to the bytes before it. In any case the input is capped at 1 MiB (1,048,576
		/// bytes).
		/// </summary>
		private HeaderCollection GetHeaderFromBinary(byte[] headerData, int offset)
		{
			HeaderCollection ret = new HeaderCollection();

			MemBlock block = (MemBlock)headerData;
			block += offset;
			MemBlock headerEnd = block.FindNextLine();
			byte[] pHeader = null;
			int maxLen = 1024 * 1024;

			if (headerEnd != null)
			{
				int len = headerEnd - block;
				if (len >= maxLen)
				{
					len = maxLen;
				}

				pHeader = new byte[len];
				System.Buffer.BlockCopy(headerData, block.Position, pHeader, 0, len);
				block = (MemBlock)pHeader;
			}

			if (block.Remaining > maxLen)
			{
				pHeader = new byte[maxLen];
				System.Buffer.BlockCopy(block.Buffer, block.Position, pHeader, 0, maxLen);
				block = (MemBlock)pHeader;
			}

			MemBlock lineStart = block.Clone();
			MemBlock line = lineStart.Clone();

			// A line end followed by a space or tab is a folded continuation, so a header grows
			// until a line starts with another character. "Content-Type: a;\r\n\tname=\"x\"\r\n"
			// therefore stays one header.
			while ((line = line.FindLineEnd()) != null)
			{
				if (line.Current != ' ' && line.Current != '\t')
				{
					string text = lineStart.ReadString(line - lineStart).Trim("\r\n \t".ToCharArray());
					// Only text with a colon after position 0 counts as a header; blank lines and
					// lines starting with ':' are dropped.
					int i = text.IndexOf(":");
					// is a header
					if (text.Length > 0 && i != -1 && i != 0)
					{
						ret.Add(new HeaderItem(text));
					}

					lineStart = line;
				}
			}

			// The text after the last line end is checked the same way, so a final header without
			// a trailing break is kept.
			if (lineStart != null)
			{
				string text = lineStart.ToString().Trim("\r\n \t".ToCharArray());
				int i = text.IndexOf(":");
				if (text.Length > 0 && i != -1 && i != 0)
				{
					ret.Add(new HeaderItem(text));
				}
			}

			return ret;
		}

		private string ReadSenderEmailAddress()
		{
			string sender_addrtype = mProps.Properties.GetString(MAPIProperties.PR_SENDER_ADDRTYPE);
			string sender_email_address = mProps.Properties.GetString(MAPIProperties.PR_SENDER_EMAIL_ADDRESS);

			if (string.Compare(sender_addrtype, "SMTP", true) == 0 &&
				sender_email_address.IndexOf('@') != -1)
			{
				return sender_email_address;
			}

			// Sent by delegator
			string sender_entry_id = mProps.Properties.GetString(MAPIProperties.PR_DELEGATOR_ID);
			if (sender_entry_id.Length == 0)
			{
				sender_entry_id = mProps.Properties.GetString(MAPIProperties.PR_DELEGATOR_ID_ALT);
			}

			int i = sender_entry_id.LastIndexOf('\u0001');
			if (i != -1)
			{
				sender_entry_id = sender_entry_id.Substring(i + 1);

				if (sender_entry_id.IndexOf('@') != -1)
				{
					return sender_entry_id;
				}
			}

			string recipientEmail = mProps.Properties.GetString(MAPIProperties.PR_SENDER_SMTP_ADDRESS);
			if (recipientEmail.IndexOf('@') != -1)
			{
				sender_email_address = recipientEmail;
			}

			return sender_email_address;
		}

		/// <summary>
		/// Fills the public fields from the root properties and the recipient substorages, then
		/// sets the sent and received dates.
		/// </summary>
		private void ReadProperties()
		{
			mMessageClass = mProps.Properties.GetString(MAPIProperties.PR_MESSAGE_CLASS);
			mSubject = mProps.Properties.GetText(MAPIProperties.PR_SUBJECT, mStringEncoding);
			mSender.Name = mProps.Properties.GetText(MAPIProperties.PR_SENDER_NAME, mStringEncoding);
			mSender.Address = ReadSenderEmailAddress();
			mHeaders = mProps.Properties.GetString(MAPIProperties.PR_TRANSPORT_MESSAGE_HEADERS);
			mMessageId = mProps.Properties.GetString(MAPIProperties.PR_INTERNET_MESSAGE_ID);
			mInReplyTo = mProps.Properties.GetString(MAPIProperties.PR_IN_REPLY_TO_ID);
			mReferences = mProps.Properties.GetString(MAPIProperties.PR_INTERNET_REFERENCES);
			mReceivedBy.Name = mProps.Properties.GetString(MAPIProperties.PR_RECEIVED_BY_NAME);
			mReceivedBy.Address = mProps.Properties.GetString(MAPIProperties.PR_RECEIVED_BY_EMAIL_ADDRESS);
			mConversationId = mProps.Properties.GetBytes(MAPIProperties.PR_CONVERSATION_ID);

			// Get RCPT_TYPE
			// 0x1 : Primary Recipient 
			// 0x2 : Cc Recipient 
			// 0x3 : Bcc Recipient 
			int count = mProps.Storages.Count;
			for (int i = 0; i < count; i++)
			{
				MsgStorage entry = mProps.Storages[i];
				if (entry.Type != MAPIDataType.Recipient)
				{
					continue;
				}

				int hasType = entry.Properties.GetInt(MAPIProperties.PR_RECIPIENT_TYPE);
				string addrType = entry.Properties.GetString(MAPIProperties.PR_ADDRTYPE);
				string recipientEmail = entry.Properties.GetString(MAPIProperties.PR_EMAIL_ADDRESS);
				string recipientDisplayName = entry.Properties.GetText(MAPIProperties.PR_DISPLAY_NAME, mStringEncoding);

				// This comparison is case-sensitive, unlike the sender check. Any other address
				// type takes PR_SMTP_ADDRESS when that value contains '@'.
				if (string.Compare(addrType, "SMTP") != 0)
				{
					string smtpAddress = entry.Properties.GetString(MAPIProperties.PR_SMTP_ADDRESS);
					if (smtpAddress.IndexOf('@') != -1)
					{
						recipientEmail = smtpAddress;
					}
				}

				// Type 1 goes to To and 2 to Cc; every other value, 3 or not, goes to Bcc.
				if (hasType == 1)
				{
					mTo.Add(new MailAddress(recipientDisplayName, recipientEmail));
				}
				else if (hasType == 2)
				{
					mCC.Add(new MailAddress(recipientDisplayName, recipientEmail));
				}
				else
				{
					mBcc.Add(new MailAddress(recipientDisplayName, recipientEmail));
				}
			}

			// Sent time falls back from submit time to last modification time to creation time,
			// and the first 8 bytes are read as a FILETIME.
			byte[] time = mProps.GetPropertyStream().GetBytes(MAPIProperties.PR_CLIENT_SUBMIT_TIME);
			if (time == null)
			{
				time = mProps.GetPropertyStream().GetBytes(MAPIProperties.PR_LAST_MODIFICATION_TIME);
			}

			if (time == null)
			{
				time = mProps.GetPropertyStream().GetBytes(MAPIProperties.PR_CREATION_TIME);
			}

			if (time != null)
			{
				mDateSent = BitConverter.ToInt64(time, 0);
			}

			time = mProps.GetPropertyStream().GetBytes(MAPIProperties.PR_MESSAGE_DELIVERY_TIME);
			if (time != null)
			{
				mDateReceived = BitConverter.ToInt64(time, 0);
			}
		}

		/// <summary>
		/// Returns the decoded RTF bytes from PR_RTF_COMPRESSED, or an empty array when the
		/// property is absent or its header is not recognised.
		/// </summary>
		public byte[] GetRtfBody()
		{
			byte[] data = mProps.Properties.GetBytes(MAPIProperties.PR_RTF_COMPRESSED);
			if (data == null)
			{
				return new byte[0];
			}

			return ReadRtfBody((MemBlock)data);
		}

		#region MS-OXRTFCP: Rich Text Format (RTF) Compression Algorithm

		/// <summary>
		/// Copies bklen bytes from the cursor position into bk and moves the cursor past them. When
		/// fewer than bklen bytes remain, it returns false and copies nothing.
		/// </summary>
		private static bool MemRead(MemBlock pf, byte[] bk, int bklen)
		{
			if (pf.Remaining < bklen)
				return false;

			System.Buffer.BlockCopy(pf.Buffer, pf.Position, bk, 0, bklen);

			pf += bklen;

			return true;
		}

		// SwapDword
		private static int BitConvertEx(byte[] ByteArray)
		{
			// Assembles a little-endian dword from the first four bytes, so {0x10, 0, 0, 0} gives
			// 16. A top byte of 0x80 or more gives a negative int, which the uint casts in
			// ReadRtfBody turn back into the unsigned value.
			return ByteArray[0] + (ByteArray[1] << 8) + (ByteArray[2] << 16) + (ByteArray[3] << 24);
		}

		/// <summary>
		/// Reads the 16-byte header as four little-endian dwords: compressed size and CRC are
		/// ignored, raw size and magic are used. Input shorter than 16 bytes, or an unknown magic,
		/// gives an empty array.
		/// </summary>
		private byte[] ReadRtfBody(MemBlock mRTF)
		{
			if (mRTF.Remaining < 16)
			{
				return new byte[0];
			}

			uint RawSize = 0;
			uint m_dwMagic = 0;
			byte[] buf = new byte[4];

			// compressed size
			MemRead(mRTF, buf, 4);
			MemRead(mRTF, buf, 4);
			RawSize = (uint)BitConvertEx(buf);
			MemRead(mRTF, buf, 4);
			m_dwMagic = (uint)BitConvertEx(buf);
			// crc
			MemRead(mRTF, buf, 4);

			if (m_dwMagic != RTF_UNCOMP && m_dwMagic != RTF_COMP)
			{
				return new byte[0];
			}

			if (m_dwMagic == RTF_UNCOMP)
			{
				// For an uncompressed body, RawSize is cut to the bytes after the header, so 100
				// claimed with 80 present gives 80. One trailing NUL is then dropped.
				if (mRTF.Position + (long)RawSize - 1 >= mRTF.Buffer.Length)
				{
					RawSize = (uint)(mRTF.Buffer.Length - mRTF.Position);
				}

				if (RawSize > 0 && mRTF.Buffer[mRTF.Position + (long)RawSize - 1] == 0)
				{
					RawSize--;
				}

				byte[] ret = new byte[(int)RawSize];
				System.Buffer.BlockCopy(mRTF.Buffer, mRTF.Position, ret, 0, (int)RawSize);
				return ret;
			}

			if (m_dwMagic == RTF_COMP)
			{
				return DecompressRTF(mRTF, RawSize);
			}

			return new byte[0];
		}

		/// <summary>
		/// Decodes the MS-OXRTFCP LZ scheme on a linear buffer. The fixed dictionary text is copied
		/// to the start, so the output byte at index p sits at dictionary position p mod 4096. The
		/// result is the bytes after that text.
		/// </summary>
		private byte[] DecompressRTF(MemBlock mRTF, uint RawSize)
		{
			byte[] preBuf = Encoding.Default.GetBytes("{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\n\r\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx");
			int preBufLen = preBuf.Length;
			int count = 0;
			int cf = 0;

			// each compressed byte can expand to at most 9 output bytes
			long maxSize = (long)mRTF.Remaining * 9;
			// RawSize from the header is capped by what the remaining input could produce and kept
			// within int range, which limits the allocation.
			if (maxSize > int.MaxValue - preBufLen)
			{
				maxSize = int.MaxValue - preBufLen;
			}

			if ((long)RawSize > maxSize)
			{
				RawSize = (uint)maxSize;
			}

			byte[] RawBuffer = new byte[preBufLen + (long)RawSize];
			System.Buffer.BlockCopy(preBuf, 0, RawBuffer, 0, preBufLen);

			int WritePos = preBufLen;

			while (WritePos < (long)RawSize + preBufLen)
			{
				// One control byte governs the next eight tokens, least significant bit first. A 1
				// bit means a two-byte dictionary reference, a 0 bit a literal byte.
				if (count++ % 8 == 0)
				{
					if (mRTF.Remaining < 1)
					{
						break;
					}

					cf = mRTF.Peek();
					mRTF++;
				}
				else
				{
					cf >>= 1;
				}

				if ((cf & 1) == 1)
				{
					if (mRTF.Remaining < 2)
					{
						break;
					}

					int Offset = mRTF.Peek();
					mRTF++;
					int Length = mRTF.Peek();
					mRTF++;

					// The 12-bit offset comes from the first byte and the high nibble of the
					// second; the length is the low nibble plus 2, giving 2 to 17. Bytes CF 13
					// give offset 0xCF1 = 3313 and length 5. At WritePos 5000, the absolute start
					// is 4096 + 3313 = 7409, which is not before WritePos, so 3313 is used.
					Offset = Offset << 4 | Length >> 4;
					Length = (Length & 15) + 2;
					Offset = WritePos / 4096 * 4096 + Offset;

					// An offset equal to the current position is the end marker. Moving it back
					// 4096 makes it negative while WritePos is below 4096, which ends the loop.
					if (Offset >= WritePos)
					{
						Offset -= 4096;
					}

					if (Offset < 0)
					{
						break;
					}

					int finalPos = Offset + Length;
					// Copying byte by byte lets a reference overlap its own output, so offset
					// WritePos-1 with length 5 repeats the last byte five times. The copy also
					// stops at the end of the buffer.
					while (Offset < finalPos && WritePos < RawBuffer.Length)
					{
						RawBuffer[WritePos++] = RawBuffer[Offset++];
					}
				}
				else
				{
					if (mRTF.Remaining < 1)
					{
						break;
					}

					RawBuffer[WritePos++] = mRTF.Peek();
					mRTF++;
				}
			}

			// A trailing NUL, if present, is dropped as in the uncompressed path.
			int outLen = WritePos - preBufLen;
			if (outLen > 0 && RawBuffer[WritePos - 1] == 0x00)
				outLen--;

			byte[] ret = new byte[outLen];

			System.Buffer.BlockCopy(RawBuffer, preBufLen, ret, 0, outLen);
			return ret;
		}
		#endregion

		#region IDisposable Members

		/// <summary>
		/// Disposes mProps only once. disposed is set only on the disposing path, so a call with
		/// false changes nothing.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (this.disposed == false)
			{
				if (disposing == true)
				{
					// Dispose all managed resources.
					if (mProps != null)
					{
						mProps.Dispose();
						mProps = null;
					}

					this.disposed = true;
				}
			}
		}

		#endregion
	}
}
