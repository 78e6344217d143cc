/*
 * Turns between mail objects and the JSON used by the Graph mail endpoints. The Request classes
 * format small JSON bodies for folder create and rename, message move and copy, and read-status
 * updates. The Parser classes take raw response text through SimpleJsonParser and build
 * Imap4Folder lists, CategoryCollections, flag and count values, or MailInfo lists.
 * GraphMessageParser also rebuilds RFC 822 style header text from JSON fields. Message headers
 * come back as UTF-8 bytes and envelopes as a CRLF-ended string.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace IxneVexMail
{
	class GraphFolderRequest
	{
		public static string CreateFolderBody(string folderName)
		{
			// Doubled braces are string.Format escapes for literal JSON braces. The name is placed
			// between quotes exactly as given, and a new folder is always sent with isHidden
			// false.
			return string.Format("{{\"displayName\": \"{0}\", \"isHidden\": false}}", folderName);
		}

		public static string RenameFolderBody(string folderName)
		{
			return string.Format("{{\"displayName\": \"{0}\"}}", folderName);
		}
	}

	class GraphFolderParser
	{
		public static List<Imap4Folder> ParseFolders(string json)
		{
			List<Imap4Folder> folders = new List<Imap4Folder>();

			// The "value" array text is trimmed of surrounding brackets before splitting. Trim
			// removes every leading and trailing '[' or ']', not just one pair. Each element is
			// then parsed independently by ParseFolder.
			string arrayText = SimpleJsonParser.GetJsonValue(json, "value");
			arrayText = arrayText.Trim("[]".ToCharArray());
			string[] items = SimpleJsonParser.ParseArray(arrayText);

			int j;

			for (j = 0; j < items.Length; j++)
			{
				string val = items[j];
				folders.Add(ParseFolder(val));
			}

			return folders;
		}

		public static CategoryCollection ParseCategories(string json)
		{
			CategoryCollection categories = new CategoryCollection();
			string arrayText = SimpleJsonParser.GetJsonValue(json, "categories");
			arrayText = arrayText.Trim("[]".ToCharArray());
			string[] items = SimpleJsonParser.ParseArray(arrayText);
			int j;
			for (j = 0; j < items.Length; j++)
			{
				string val = items[j];
				// Quotes and whitespace left around each array element are removed, so a JSON
				// string element yields the bare category name.
				val = val.Trim("\" \t\r\n".ToCharArray());
				categories.Add(new Category(val));
			}

			return categories;
		}

		public static string ParseFlagStatus(string json)
		{
			string flagText = SimpleJsonParser.GetJsonValue(json, "flag");

			string flagStatus = null;

			// Brackets are trimmed from the "flag" value before flagStatus is read from it, and
			// null is returned as initialised if nothing is assigned.
			flagText = flagText.Trim("[]".ToCharArray());
            flagStatus = SimpleJsonParser.GetJsonString(flagText, "flagStatus");

			return flagStatus;
		}

		public static int ParseTotalItemCount(string json)
		{
			int count = SimpleJsonParser.GetJsonInt(json, "totalItemCount");
			return count;
		}

		public static Imap4Folder ParseFolder(string json)
		{
			string displayName = SimpleJsonParser.GetJsonString(json, "displayName");
			// Stray quotes around the display name are removed before it becomes the folder's
			// path.
			displayName = displayName.Trim('\"');
			Imap4Folder folder = new Imap4Folder(displayName);
			folder.UID = SimpleJsonParser.GetJsonString(json, "id");
			// Name is copied from the ServerPath the constructor derived from displayName, not
			// from the raw JSON. zxnnkhsr is true only when childFolderCount is above zero.
			folder.Name = folder.ServerPath;
			folder.zxnnkhsr = SimpleJsonParser.GetJsonInt(json, "childFolderCount") > 0;
			return folder;
		}
	}

	class GraphMessageRequest
	{
		public static string MoveBody(string destinationId)
		{
			return string.Format("{{\"destinationId\": \"{0}\"}}", destinationId);
		}

		public static string CopyBody(string destinationId)
		{
			// Copy sends the same destinationId body as move.
			return MoveBody(destinationId);
		}

		internal static string ReadStatusBody(bool isRead)
		{
			// The boolean is written as a bare JSON literal, true or false, without quotes.
			return string.Format("{{\"isRead\": {0}}}", isRead ? "true" : "false");
		}
	}

	class GraphMessageParser
	{
		/// <summary>
		/// The header block starts from the internetMessageHeaders pairs in array order. From, To
		/// and Cc, rebuilt from the structured fields, are appended after those pairs, and the text
		/// is returned as UTF-8 bytes.
		/// </summary>
		public static byte[] BuildHeaders(string json)
		{
			HeaderCollection headers = new HeaderCollection();
			string arrayText = SimpleJsonParser.GetJsonValue(json, "internetMessageHeaders");
			arrayText = arrayText.Trim("[]".ToCharArray());
			string[] items = SimpleJsonParser.ParseArray(arrayText);

			int j;

			for (j = 0; j < items.Length; j++)
			{
				string val = items[j];
				string name = SimpleJsonParser.GetJsonString(val, "name");
				string value = SimpleJsonParser.GetJsonString(val, "value");
				// Only a header named subject, in any letter case, is passed through
				// zqwrltnc.zatidbdy with utf-8 and EncodingAuto. Other values are added unchanged.
				if (String.Compare(name, "subject", true) == 0)
				{
					value = zqwrltnc.zatidbdy(value, "utf-8", HeaderEncodingType.EncodingAuto);
				}
				headers.Add(name, value);
			}

			MailAddress from = ParseAddress(SimpleJsonParser.GetJsonValue(json, "from"));

			if(from != null)
				headers.Add("From", from.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));

			AddressCollection toList = ParseAddresses(SimpleJsonParser.GetJsonValue(json, "toRecipients"));
			// To and Cc are added only when at least one address was parsed. An empty or missing
			// list adds no header.
			if (toList != null && toList.Count > 0)
				headers.Add("To", toList.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));
			AddressCollection ccList = ParseAddresses(SimpleJsonParser.GetJsonValue(json, "ccRecipients"));
			if (ccList != null && ccList.Count > 0)
				headers.Add("Cc", ccList.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8"));

			return Encoding.UTF8.GetBytes(headers.ToString());
		}

		/// <summary>
		/// Elements that ParseAddress returns as null are skipped, so an empty input gives an empty
		/// collection rather than null.
		/// </summary>
		private static AddressCollection ParseAddresses(string json)
		{
			AddressCollection addresses = new AddressCollection();
			string[] items = SimpleJsonParser.ParseArray(json);
			int j;

			MailAddress address;

			for (j = 0; j < items.Length; j++)
			{
				address = ParseAddress(items[j]);

				if (address != null)
					addresses.Add(address);
			}

			return addresses;
		}

		private static MailAddress ParseAddress(string json)
		{
			// Null or empty input gives null, which callers test before adding a header.
			if (string.IsNullOrEmpty(json))
				return null;

			string emailText = SimpleJsonParser.GetJsonValue(json, "emailAddress");
			string name = SimpleJsonParser.GetJsonString(emailText, "name");
			string addr = SimpleJsonParser.GetJsonString(emailText, "address");
			return new MailAddress(name, addr);
		}

		public static string ParseMessages(string json, bool includeEnvelope, ref List<MailInfo> mails)
		{
			string arrayText = SimpleJsonParser.GetJsonValue(json, "value");
			arrayText = arrayText.Trim("[]".ToCharArray());
			string[] items = SimpleJsonParser.ParseArray(arrayText);
			int j;
			for (j = 0; j < items.Length; j++)
			{
				string val = items[j];
				MailInfo info = ParseMailInfo(val, includeEnvelope);
				// Index keeps counting across pages. With 10 mails already in the list, the first
				// item of this page gets 11.
				info.Index = mails.Count + 1;
				mails.Add(info);
			}

			return SimpleJsonParser.GetJsonString(json, "@odata.nextLink");
		}

		public static MailInfo ParseMailInfo(string json, bool includeEnvelope)
		{
			MailInfo info = new MailInfo();
			string isRead = SimpleJsonParser.GetJsonValue(json, "isRead");
			// Read is true only for a case-insensitive "true". A missing value leaves it false.
			info.Read = (String.Compare(isRead, "true", true) == 0);
			info.UIDL = SimpleJsonParser.GetJsonString(json, "id");
			string[] properties = SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(json, "singleValueExtendedProperties"));
			// Size is taken from the first extended property only, and only when its value parses
			// as an int. Otherwise Size is left as MailInfo initialised it.
			if (properties.Length != 0)
			{
				int size;
				if (int.TryParse(SimpleJsonParser.GetJsonString(properties[0], "value"), out size))
					info.Size = size;
			}

			if (includeEnvelope)
			{
				info.Envelope = BuildEnvelope(json);
			}

			string js = SimpleJsonParser.GetJsonString(json, "flag:flagStatus");
			// An empty or missing flag status is reported as "notFlagged".
			info.FollowUpFlag = string.IsNullOrEmpty(js) ? "notFlagged" : js;

			string[] categoryItems = SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(json, "categories"));
			CategoryCollection categories = new CategoryCollection();
			int j;
			for (j = 0; j < categoryItems.Length; j++)
			{
				string val = categoryItems[j];
				val = val.Trim("\" \t\r\n".ToCharArray());
				categories.Add(new Category(val));
			}

			info.Categories = categories;

			return info;
		}

		/// <summary>
		/// Headers are emitted in a fixed order: Date, Subject, From, Sender, Reply-To, To, Cc,
		/// Message-ID. A field is skipped when it is absent or its address is empty.
		/// </summary>
		private static string BuildEnvelope(string json)
		{
			string time = SimpleJsonParser.GetJsonString(json, "receivedDateTime");

			string subject = SimpleJsonParser.GetJsonString(json, "subject");

			string internetMessageId = SimpleJsonParser.GetJsonString(json, "internetMessageId");

			MailAddress replyTo = ParseAddress(SimpleJsonParser.GetJsonValue(json, "replyTo"));

			AddressCollection toRecipients = ParseAddresses(SimpleJsonParser.GetJsonValue(json, "toRecipients"));

			MailAddress sender = ParseAddress(SimpleJsonParser.GetJsonValue(json, "sender"));

			MailAddress from = ParseAddress(SimpleJsonParser.GetJsonValue(json, "from"));

			AddressCollection ccRecipients = ParseAddresses(SimpleJsonParser.GetJsonValue(json, "ccRecipients"));

			StringBuilder sb = new StringBuilder();

			if (!string.IsNullOrEmpty(time))
			{
				DateTime dt = DateTime.Parse(time);
				// With zzz the offset prints with a colon, such as +02:00. Removing the character
				// three places from the end yields +0200.
				string dtLongText = dt.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", new CultureInfo("en-US"));

				// remove ':'
				dtLongText = dtLongText.Remove(dtLongText.Length - 3, 1);

				sb.Append(string.Format("Date: {0}\r\n", dtLongText));
			}

			if (!string.IsNullOrEmpty(subject))
				sb.Append(string.Format("Subject: {0}\r\n", zqwrltnc.zatidbdy(subject, "utf-8", HeaderEncodingType.EncodingAuto)));

			if (from != null)
			{
				if (!string.IsNullOrEmpty(from.Address))
					sb.Append(string.Format("From: {0}\r\n", from.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));
			}

			if (sender != null)
			{
				if (!string.IsNullOrEmpty(sender.Address))
					sb.Append(string.Format("Sender: {0}\r\n", sender.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));
			}

			if (replyTo != null)
			{
				if (!string.IsNullOrEmpty(replyTo.Address))
					sb.Append(string.Format("Reply-To: {0}\r\n", replyTo.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));
			}

			if (toRecipients != null && toRecipients.Count > 0)
				sb.Append(string.Format("To: {0}\r\n", toRecipients.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));

			if (ccRecipients != null && ccRecipients.Count > 0)
				sb.Append(string.Format("Cc: {0}\r\n", ccRecipients.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));

			if (!string.IsNullOrEmpty(internetMessageId))
				sb.Append(string.Format("Message-ID: {0}\r\n", internetMessageId));

			// The trailing empty line ends the header block.
			sb.Append("\r\n");

			return sb.ToString();
		}
	}
}
