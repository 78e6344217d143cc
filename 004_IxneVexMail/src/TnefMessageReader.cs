/*
 * Parses a TNEF byte stream into a list of MIME parts, and from the same parsed data can build
 * iCalendar attendee and organizer text and a vCard. ExtractMessageParts finds the signature, then
 * reads tagged attributes one at a time: level-1 ones go through ReadMessageAttribute, and level-2
 * ones go through ReadAttachmentAttribute, which passes unhandled ids back to the message reader.
 * These readers fill shared instance state: the text encoding, message class, subject, recipient
 * lists, the property set in properties and the attachment being assembled. Extraction then
 * appends body parts and applies S/MIME rewrapping. ComposeCalendarData and BuildVCard read that
 * state, so they give meaningful output only after ExtractMessageParts has run, whose last steps
 * set the sender name and address the calendar methods use.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace IxneVexMail
{
	internal class TnefMessageReader
	{
		/// <summary>
		/// Compared against a little-endian 32-bit read at each 4-byte step in FindSignature;
		/// attribute parsing does not start until it matches.
		/// </summary>
		private const int TnefSignature = 574529400;

		/// <summary>
		/// Read position in the input; every reader method advances it, so the order of calls
		/// decides which bytes each one sees.
		/// </summary>
		private ByteCursor cursor;

		/// <summary>
		/// Filled from the date payload of one message attribute; an hour above zero is stored one
		/// lower, so hour 9 is kept as 8 and hour 0 stays 0.
		/// </summary>
		internal TnefMessageReader.DateTimeRecord RecurrenceStart;

		/// <summary>
		/// Filled from another date attribute with the same one-hour reduction; when its year is
		/// non-zero it also replaces sentTime.
		/// </summary>
		internal TnefMessageReader.DateTimeRecord RecurrenceEnd;

		/// <summary>
		/// Attachment opened by the attachment-start attribute and filled until the attachment
		/// property attribute adds it to attachments and sets this back to null; data or title
		/// attributes arriving while it is null are skipped.
		/// </summary>
		private MimeAttachment currentAttachment;

		/// <summary>
		/// Formats the three-digit number in body part names; it is reset to zero for each
		/// extraction, giving names such as BODY000.RTF and BODY000.HTM.
		/// </summary>
		private int bodyIndex;

		private string attachmentTitle = "";

		/// <summary>
		/// Parts collected during one extraction, in the order they were completed; cleared at the
		/// start of ExtractMessageParts.
		/// </summary>
		private List<MimeAttachment> attachments = new List<MimeAttachment>();

		/// <summary>
		/// Set from extractBodies on every extraction; when false, no RTF or HTML parts are added.
		/// </summary>
		private bool includeBodies = true;

		/// <summary>
		/// Decoder for message class, subject and attachment title bytes; replaced when the
		/// code-page attribute is read, so strings read before that attribute stay decoded as
		/// UTF-8.
		/// </summary>
		private Encoding encoding = Encoding.UTF8;

		/// <summary>
		/// Code page passed to property string lookups and charset-name lookups; overwritten by the
		/// code-page attribute even when no matching Encoding can be loaded.
		/// </summary>
		private int codePage = 20127;

		internal string senderAddress = "";

		/// <summary>
		/// Set from the sender name and sender address properties at the end of
		/// ExtractMessageParts; used for the ORGANIZER line and the single response ATTENDEE line.
		/// </summary>
		internal string organizerName = "";

		internal string organizerAddress = "";

		internal string subject = "";

		internal string conversationTopic = "";

		/// <summary>
		/// Default class kept when no class attribute appears; the prefix tests in GetIcsMethod,
		/// BuildAttendeeList and ComposeCalendarData all read this value.
		/// </summary>
		internal string messageClass = "IPM.Microsoft Mail.Note";

		internal string toLine = "";

		internal string ccLine = "";

		internal string bccLine = "";

		internal string subjectLine = "";

		internal string originalSender = "";

		/// <summary>
		/// Starts as the local time at construction and is replaced only by a date attribute with a
		/// non-zero year; the read-receipt text prints it.
		/// </summary>
		internal DateTime sentTime = DateTime.Now;

		/// <summary>
		/// Recipients from the recipient-table attribute, split by recipient type;
		/// ExtractMessageParts does not clear them, so parsing twice with one instance adds to the
		/// existing entries.
		/// </summary>
		internal List<MailAddress> toRecipients = new List<MailAddress>();

		internal List<MailAddress> ccRecipients = new List<MailAddress>();

		internal List<MailAddress> bccRecipients = new List<MailAddress>();

		/// <summary>
		/// Cached ATTENDEE text: once it is non-empty, BuildAttendeeList returns it unchanged
		/// instead of rebuilding it.
		/// </summary>
		public string attendeeLines = "";

		/// <summary>
		/// When left empty, ComposeCalendarData builds an ORGANIZER line from organizerName and
		/// organizerAddress, except for replies.
		/// </summary>
		public string organizerLine = "";

		/// <summary>
		/// Calendar text produced by ComposeCalendarData; stays as it was for classes that are not
		/// meeting classes.
		/// </summary>
		public string calendarPayload = "";

		private string mapiMessageClass = "";

		private string smimeContentType = "";

		/// <summary>
		/// Message-level MAPI properties; filled by the property attribute and read afterwards for
		/// bodies, sender, S/MIME type, calendar and vCard data.
		/// </summary>
		public TnefReader properties = new TnefReader();

		/// <summary>
		/// Little-endian: bytes 01 02 00 00 give 1 + 2*256 = 513. Only the first four bytes are
		/// read, so the array must hold at least four.
		/// </summary>
		private static int ReadInt32(byte[] data)
		{
			return (int)data[0] + ((int)data[1] << 8) + ((int)data[2] << 16) + ((int)data[3] << 24);
		}

		private static string StripNulls(string s)
		{
			return s.Replace("\0", "");
		}

		/// <summary>
		/// Little-endian 16-bit read of the first two bytes; bytes FF 7F give 32767.
		/// </summary>
		private static short ReadInt16(byte[] data)
		{
			return (short)((int)data[0] + ((int)data[1] << 8));
		}

		/// <summary>
		/// Copies count bytes at the cursor into buffer and advances past them. With too few bytes
		/// left it returns false and leaves the cursor where it was, which lets the attribute loop
		/// in ExtractMessageParts end without an exception.
		/// </summary>
		private bool ReadBytes(byte[] buffer, int count)
		{
			if (this.cursor.Remaining < count)
			{
				return false;
			}
			Buffer.BlockCopy(this.cursor.Data, this.cursor.Position, buffer, 0, count);
			this.cursor += count;
			return true;
		}

		/// <summary>
		/// Takes the first meta tag with a charset assignment, skipping spaces, tabs and quotes
		/// after the equals sign; for &lt;meta charset="utf-8"&gt; the captured group is utf-8. No
		/// match, or any exception from the regex, yields an empty string.
		/// </summary>
		private static string FindHtmlCharset(string html)
		{
			string result = "";
			try
			{
				Regex regex = new Regex("<meta[^>]*charset[ \t]*=[ \t\"]*([^<> \r\n\"]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
				if (regex.IsMatch(html))
				{
					result = regex.Match(html).Groups[1].Value;
				}
			}
			catch (Exception)
			{
			}
			return result;
		}

		/// <summary>
		/// Chooses the iCalendar METHOD from the message class by case-insensitive prefix. The two
		/// response prefixes give REPLY and the two cancel prefixes give CANCEL. Anything else,
		/// including the default note class, gives REQUEST; for example
		/// IPM.Schedule.Meeting.Resp.Pos gives REPLY.
		/// </summary>
		public string GetIcsMethod()
		{
			if (string.Compare(this.messageClass, 0, "IPM.Microsoft Schedule.MtgResp", 0, "IPM.Microsoft Schedule.MtgResp".Length, StringComparison.OrdinalIgnoreCase) == 0)
			{
				return "REPLY";
			}
			if (string.Compare(this.messageClass, 0, "IPM.Schedule.Meeting.Resp.", 0, "IPM.Schedule.Meeting.Resp.".Length, StringComparison.OrdinalIgnoreCase) == 0)
			{
				return "REPLY";
			}
			if (string.Compare(this.messageClass, 0, "IPM.Microsoft Schedule.MtgCncl", 0, "IPM.Microsoft Schedule.MtgCncl".Length, StringComparison.OrdinalIgnoreCase) == 0)
			{
				return "CANCEL";
			}
			if (string.Compare(this.messageClass, 0, "IPM.Schedule.Meeting.Canceled", 0, "IPM.Schedule.Meeting.Canceled".Length, StringComparison.OrdinalIgnoreCase) == 0)
			{
				return "CANCEL";
			}
			return "REQUEST";
		}

		/// <summary>
		/// Returns the cached attendeeLines when set. For response classes it builds one ATTENDEE
		/// line for the sender; otherwise it appends one line per To, Cc and Bcc recipient, in that
		/// order, each passed through TnefReader.EscapeIcsText.
		/// </summary>
		public string BuildAttendeeList()
		{
			string result;
			if (this.attendeeLines.Length > 0)
			{
				result = this.attendeeLines;
			}
			else
			{
				string messageType = this.messageClass;
				if (string.Compare(messageType, 0, "IPM.Microsoft Schedule.MtgResp", 0, "IPM.Microsoft Schedule.MtgResp".Length, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(messageType, 0, "IPM.Schedule.Meeting.Resp.", 0, "IPM.Schedule.Meeting.Resp.".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					// The sender's name falls back to the address, so an empty name still gives a
					// CN value.
					string name = this.organizerName;
					string address = this.organizerAddress;
					if (name.Length == 0)
					{
						name = address;
					}
					// Status is picked by comparing the whole class, not a prefix:
					// IPM.Schedule.Meeting.Resp.Tent gives TENTATIVE, Resp.Neg gives DECLINED, and
					// any other response class, such as Resp.Pos, stays ACCEPTED.
					string status = "ACCEPTED";
					if (string.Compare(messageType, "IPM.Schedule.Meeting.Resp.Tent", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(messageType, "IPM.Microsoft Schedule.MtgRespA", StringComparison.OrdinalIgnoreCase) == 0)
					{
						status = "TENTATIVE";
					}
					else if (string.Compare(messageType, "IPM.Schedule.Meeting.Resp.Neg", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(messageType, "IPM.Microsoft Schedule.MtgRespN", StringComparison.OrdinalIgnoreCase) == 0)
					{
						status = "DECLINED";
					}
					// This single response line is stored as formatted, without passing through
					// EscapeIcsText as the recipient lines do.
					this.attendeeLines = string.Format("ATTENDEE;PARTSTAT={0};CN={1}:MAILTO:{2}", status, name, address);
				}
				else
				{
					// Each recipient becomes a required participant awaiting a reply; the three
					// loops differ only in the list they read.
					int count = this.toRecipients.Count;
					for (int i = 0; i < count; i++)
					{
						MailAddress attendee = this.toRecipients[i];
						string line = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", attendee.Name, attendee.Address);
						this.attendeeLines += TnefReader.EscapeIcsText(line);
					}
					count = this.ccRecipients.Count;
					for (int i = 0; i < count; i++)
					{
						MailAddress attendee = this.ccRecipients[i];
						string line = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", attendee.Name, attendee.Address);
						this.attendeeLines += TnefReader.EscapeIcsText(line);
					}
					count = this.bccRecipients.Count;
					for (int i = 0; i < count; i++)
					{
						MailAddress attendee = this.bccRecipients[i];
						string line = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", attendee.Name, attendee.Address);
						this.attendeeLines += TnefReader.EscapeIcsText(line);
					}
				}
				result = this.attendeeLines;
			}
			return result;
		}

		/// <summary>
		/// Escapes CRLF as \n and commas as \, and then folds lines for iCalendar, counting
		/// characters below 254 as one column and others as two. At 76 columns the text before the
		/// current character is emitted with CRLF plus a space, and counting restarts from zero. At
		/// 75 columns a break is made early when the next character is wide. With 80 ASCII
		/// characters the first line holds 75 and the continuation holds the last 5. Empty input
		/// returns empty, without CRLF.
		/// </summary>
		public static string FoldIcsText(string s)
		{
			string result;
			if (s.Length == 0)
			{
				result = s;
			}
			else
			{
				s = s.Replace("\r\n", "\\n");
				s = s.Replace(",", "\\,");
				int width = 0;
				string folded = "";
				int start = 0;
				for (int i = 0; i < s.Length; i++)
				{
					if (Convert.ToUInt32(s[i]) < 254u)
					{
						width++;
					}
					else
					{
						width += 2;
					}
					if (width == 76)
					{
						folded += s.Substring(start, i - start);
						folded += "\r\n ";
						width = 0;
						start = i;
					}
					else if (width == 75 && i < s.Length - 1 && Convert.ToUInt32(s[i + 1]) >= 254u)
					{
						folded += s.Substring(start, i - start);
						folded += "\r\n ";
						width = 0;
						start = i;
					}
					// The final character flushes the remaining slice, so the tail is added
					// whether or not a fold just happened.
					if (i == s.Length - 1)
					{
						folded += s.Substring(start, s.Length - start);
					}
				}
				// Trimming removes any leading or trailing blank, tab or line break left by the
				// fold or the input, and then exactly one CRLF ends the text.
				folded = folded.Trim(" \t\r\n".ToCharArray());
				folded += "\r\n";
				result = folded;
			}
			return result;
		}

		/// <summary>
		/// Reads one attribute: a 4-byte id of which only the low 16 bits are kept, a 4-byte
		/// length, the payload, then two trailing bytes that are skipped unread. Throws when the
		/// header is cut short, the length is negative, or fewer than length bytes remain. Always
		/// returns null; its effect is on the instance fields.
		/// </summary>
		private MimeAttachment ReadMessageAttribute()
		{
			byte[] header = new byte[4];
			if (!this.ReadBytes(header, 4))
			{
				throw new Exception("Failed to parse TNEF data.");
			}
			int attributeId = ReadInt32(header);
			if (!this.ReadBytes(header, 4))
			{
				throw new Exception("Failed to parse TNEF data.");
			}
			// Keeping the low 16 bits makes ids that differ only in the high half select the same
			// case; 98309 (65536 + 32773) becomes 32773.
			attributeId = (65535 & attributeId);
			int length = ReadInt32(header);
			if (length < 0)
			{
				throw new Exception("Failed to parse TNEF data.");
			}
			switch (attributeId)
			{
			case 32768:
			{
				if (this.cursor.Remaining < length)
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				this.cursor += length;
				break;
			}
			case 32773:
			{
				if (this.cursor.Remaining < length)
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				// The buffer is at least the 14-byte size of DateTimeRecord, so a shorter payload
				// leaves the remaining fields zero: with length 10, Second and DayOfWeek come out
				// as 0. A longer payload is copied whole, but only its first 14 bytes are
				// marshalled.
				byte[] dateBytes = new byte[Math.Max(length, Marshal.SizeOf<TnefMessageReader.DateTimeRecord>())];
				Buffer.BlockCopy(this.cursor.Data, this.cursor.Position, dateBytes, 0, length);
				// The bytes go through unmanaged memory so that PtrToStructure can lay them onto
				// the struct fields in declaration order; the block is freed right after.
				IntPtr datePointer = Marshal.AllocHGlobal(dateBytes.Length);
				Marshal.Copy(dateBytes, 0, datePointer, dateBytes.Length);
				this.RecurrenceEnd = Marshal.PtrToStructure<TnefMessageReader.DateTimeRecord>(datePointer);
				Marshal.FreeHGlobal(datePointer);
				if (this.RecurrenceEnd.Hour > 0)
				{
					this.RecurrenceEnd.Hour -= 1;
				}
				// A zero year leaves sentTime unchanged.
				if (this.RecurrenceEnd.Year != 0)
				{
					this.sentTime = new DateTime(this.RecurrenceEnd.Year, this.RecurrenceEnd.Month, this.RecurrenceEnd.Day, this.RecurrenceEnd.Hour, this.RecurrenceEnd.Minute, this.RecurrenceEnd.Second);
				}
				this.cursor += length;
				break;
			}
			case 32774:
			{
				if (this.cursor.Remaining < length)
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				byte[] dateBytes = new byte[Math.Max(length, Marshal.SizeOf<TnefMessageReader.DateTimeRecord>())];
				Buffer.BlockCopy(this.cursor.Data, this.cursor.Position, dateBytes, 0, length);
				IntPtr datePointer = Marshal.AllocHGlobal(dateBytes.Length);
				Marshal.Copy(dateBytes, 0, datePointer, dateBytes.Length);
				this.RecurrenceStart = Marshal.PtrToStructure<TnefMessageReader.DateTimeRecord>(datePointer);
				if (this.RecurrenceStart.Hour > 0)
				{
					this.RecurrenceStart.Hour -= 1;
				}
				Marshal.FreeHGlobal(datePointer);
				this.cursor += length;
				break;
			}
			case 32776:
			{
				if (this.cursor.Remaining < length)
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				byte[] classBytes = new byte[length];
				Buffer.BlockCopy(this.cursor.Data, this.cursor.Position, classBytes, 0, classBytes.Length);
				// Decoded with the encoding current at this point, with embedded NUL characters
				// removed so that a terminating zero byte does not end up in the class.
				this.messageClass = StripNulls(this.encoding.GetString(classBytes, 0, classBytes.Length));
				this.cursor += length;
				break;
			}
			case 32777:
			{
				if (this.cursor.Remaining < length)
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				byte[] subjectBytes = new byte[length];
				Buffer.BlockCopy(this.cursor.Data, this.cursor.Position, subjectBytes, 0, subjectBytes.Length);
				this.subject = StripNulls(this.encoding.GetString(subjectBytes, 0, subjectBytes.Length));
				this.cursor += length;
				break;
			}
			case 32780:
			{
				if (this.cursor.Remaining < length)
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				this.cursor += length;
				break;
			}
			case 36867:
			{
				if (this.cursor.Remaining < length)
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				// The property parser receives the cursor at the payload start; afterwards the
				// declared length is added to the cursor.
				this.properties.ParseMapiProps(this.cursor);
				this.cursor += length;
				break;
			}
			case 36868:
			{
				if (this.cursor.Remaining < length)
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				byte[] countBytes = new byte[4];
				Buffer.BlockCopy(this.cursor.Data, this.cursor.Position, countBytes, 0, countBytes.Length);
				// The payload begins with a 4-byte recipient count, followed by one property block
				// per recipient.
				int recipientCount = ReadInt32(countBytes);
				// A separate cursor from Clone walks the recipient blocks, while the main cursor
				// is moved by length once all recipients are read.
				ByteCursor recipientCursor = this.cursor.Clone();
				recipientCursor += 4;
				for (int i = 0; i < recipientCount; i++)
				{
					TnefReader recipientProps = new TnefReader();
					recipientProps.ParseMapiProps(recipientCursor);
					// Moves the walking cursor forward by the difference between where the parser
					// stopped and where the cursor is, so the next recipient parse starts at the
					// end of this one.
					recipientCursor += recipientProps.StreamPosition() - recipientCursor.Position;
					int recipientType = recipientProps.GetIntProperty(MapiPropertyTag.RecipientType);
					string name = recipientProps.GetStringProperty(MapiPropertyTag.DisplayName, this.codePage);
					string address = recipientProps.GetStringProperty(MapiPropertyTag.EmailAddress, this.codePage);
					// Type 1 goes to To, 2 to Cc and 3 to Bcc; any other value also lands in To.
					if (recipientType == 1)
					{
						this.toRecipients.Add(new MailAddress(name, address));
					}
					else if (recipientType == 2)
					{
						this.ccRecipients.Add(new MailAddress(name, address));
					}
					else if (recipientType == 3)
					{
						this.bccRecipients.Add(new MailAddress(name, address));
					}
					else
					{
						this.toRecipients.Add(new MailAddress(name, address));
					}
				}
				this.cursor += length;
				break;
			}
			case 36871:
			{
				if (this.cursor.Remaining < length)
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				byte[] codePageBytes = new byte[length];
				Buffer.BlockCopy(this.cursor.Data, this.cursor.Position, codePageBytes, 0, codePageBytes.Length);
				// The code page is taken from the first four payload bytes, little-endian.
				this.codePage = ReadInt32(codePageBytes);
				// If no Encoding matches the charset name, decoding falls back to UTF-8 while
				// codePage keeps the value that was read.
				try
				{
					this.encoding = Encoding.GetEncoding(IdGenerator.GetCharsetName(this.codePage));
				}
				catch (Exception)
				{
					this.encoding = Encoding.UTF8;
				}
				this.cursor += length;
				break;
			}
			default:
			{
				if (this.cursor.Remaining < length)
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				this.cursor += length;
				break;
			}
			}
			// Skips the two bytes after the payload; when fewer remain, the cursor moves to the
			// end instead, so the next ReadBytes fails and the attribute loop stops.
			if (this.cursor.Remaining >= 2)
			{
				this.cursor += 2;
			}
			else
			{
				this.cursor += this.cursor.Remaining;
			}
			return null;
		}

		/// <summary>
		/// Reads one level-2 attribute. For the four ids handled here, each case reads its own
		/// length, checks it, and then skips the payload plus two trailing bytes. Any other id
		/// rewinds the cursor over the id and lets ReadMessageAttribute parse the whole attribute.
		/// Always returns null.
		/// </summary>
		private MimeAttachment ReadAttachmentAttribute()
		{
			byte[] header = new byte[4];
			if (!this.ReadBytes(header, 4))
			{
				throw new Exception("Failed to parse TNEF data.");
			}
			int attributeId = ReadInt32(header);
			int length = 0;
			attributeId = (65535 & attributeId);
			switch (attributeId)
			{
			case 32783:
			{
				if (!this.ReadBytes(header, 4))
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				length = ReadInt32(header);
				if (length < 0 || this.cursor.Remaining < length)
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				// Data arriving with no open attachment is skipped; otherwise a copy becomes the
				// attachment content, later replaced if the property block carries binary data.
				if (this.currentAttachment != null)
				{
					byte[] content = new byte[length];
					Buffer.BlockCopy(this.cursor.Data, this.cursor.Position, content, 0, content.Length);
					this.currentAttachment.rawData = content;
					this.currentAttachment.contentOffset = 0;
					this.currentAttachment.contentLength = this.currentAttachment.rawData.Length;
				}
				this.cursor += length;
				this.cursor += 2;
				break;
			}
			case 32784:
			{
				if (!this.ReadBytes(header, 4))
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				length = ReadInt32(header);
				if (length < 0 || this.cursor.Remaining < length)
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				// The final byte of the title is dropped; a length of 0 gives an empty title
				// through Math.Max instead of a negative array size.
				byte[] titleBytes = new byte[Math.Max(length - 1, 0)];
				Buffer.BlockCopy(this.cursor.Data, this.cursor.Position, titleBytes, 0, titleBytes.Length);
				this.attachmentTitle = this.encoding.GetString(titleBytes, 0, titleBytes.Length);
				this.attachmentTitle = StripNulls(this.attachmentTitle);
				if (this.currentAttachment != null)
				{
					// The content type is derived from the title, and the title goes into the name
					// parameter, encoded with the charset of the current code page.
					this.currentAttachment.Headers.Add(string.Format("Content-Type:{0};\r\n\tname=\"{1}\"", IdGenerator.GetContentType(this.attachmentTitle), IdGenerator.EncodeHeader(this.attachmentTitle, IdGenerator.GetCharsetName(this.codePage), EncodingOption.EncodingAuto)));
					this.currentAttachment.useAlternateEnd = true;
				}
				this.cursor += length;
				this.cursor += 2;
				break;
			}
			case 36866:
			{
				if (!this.ReadBytes(header, 4))
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				length = ReadInt32(header);
				if (length < 0 || this.cursor.Remaining < length)
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				// Opens a new attachment; an attachment still open from before, without its
				// property block, is replaced and never added to the list.
				this.currentAttachment = new MimeAttachment();
				this.currentAttachment.useAlternateEnd = true;
				this.cursor += length;
				this.cursor += 2;
				break;
			}
			case 36869:
			{
				if (!this.ReadBytes(header, 4))
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				length = ReadInt32(header);
				if (length < 0 || this.cursor.Remaining < length)
				{
					throw new Exception("Failed to parse TNEF data.");
				}
				// The property block finishes the open attachment by setting its name, content ID
				// and data, adding it to attachments and clearing currentAttachment. Without an
				// open attachment the block is just skipped.
				if (this.currentAttachment != null)
				{
					TnefReader attachmentProps = new TnefReader();
					attachmentProps.ParseMapiProps(this.cursor);
					int attachMethod = attachmentProps.GetIntProperty(MapiPropertyTag.AttachMethod);
					string contentId = attachmentProps.GetStringProperty(MapiPropertyTag.AttachContentId, this.codePage);
					byte[] content = attachmentProps.GetBytesProperty(MapiPropertyTag.AttachDataBinary);
					string fileName = attachmentProps.GetStringProperty(MapiPropertyTag.DisplayName, this.codePage);
					// The file name is the first non-empty value among the display name, the file
					// name and the long file name.
					if (fileName.Length == 0)
					{
						fileName = attachmentProps.GetStringProperty(MapiPropertyTag.AttachFilename, this.codePage);
					}
					if (fileName.Length == 0)
					{
						fileName = attachmentProps.GetStringProperty(MapiPropertyTag.AttachLongFilename, this.codePage);
					}
					if (fileName.Length > 0)
					{
						// Only attach methods 1 and 4 rewrite the Content-Type with a name
						// parameter, keeping the media type already set, such as the one derived
						// from the title.
						if (attachMethod == 4 || attachMethod == 1)
						{
							string contentType = this.currentAttachment.ContentType;
							this.currentAttachment.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", contentType, IdGenerator.EncodeHeader(fileName, "utf-8", EncodingOption.EncodingAuto)));
							this.currentAttachment.fileName = fileName;
						}
					}
					if (contentId.Length > 0)
					{
						this.currentAttachment.Headers.Add("Content-ID", string.Format("<{0}>", contentId));
						this.currentAttachment.contentId = contentId;
					}
					// Method 5 with binary data marks the part as application/ms-tnef, using
					// Untitled Attachment as the name when no file name was found.
					if (attachMethod == 5 && content != null)
					{
						string embeddedName = fileName;
						if (embeddedName.Length == 0)
						{
							embeddedName = "Untitled Attachment";
						}
						this.currentAttachment.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", "application/ms-tnef", IdGenerator.EncodeHeader(embeddedName, "utf-8", EncodingOption.EncodingAuto)));
						if (this.currentAttachment.Name.Length == 0)
						{
							this.currentAttachment.fileName = "Untitled Attachment";
						}
					}
					// Binary data from the property block takes precedence over data from the
					// earlier data attribute.
					if (content != null)
					{
						this.currentAttachment.rawData = content;
						this.currentAttachment.contentOffset = 0;
						this.currentAttachment.contentLength = content.Length;
					}
					// When neither source supplied data, the content is a single CRLF, so every
					// added part has non-null rawData with a matching length.
					if (this.currentAttachment.rawData == null)
					{
						this.currentAttachment.rawData = new byte[2];
						this.currentAttachment.rawData[0] = 13;
						this.currentAttachment.rawData[1] = 10;
						this.currentAttachment.contentOffset = 0;
						this.currentAttachment.contentLength = 2;
					}
					this.attachments.Add(this.currentAttachment);
					this.currentAttachment = null;
				}
				this.cursor += length;
				this.cursor += 2;
				break;
			}
			default:
				// Steps back over the 4-byte id just read, so ReadMessageAttribute sees the full
				// header, including the length, and applies its own bounds checks and trailer
				// skip.
				this.cursor += -4;
				this.ReadMessageAttribute();
				break;
			}
			return null;
		}

		/// <summary>
		/// Needs ExtractMessageParts to have run, since organizerName and organizerAddress are
		/// filled at its end. Builds the attendee lines (cached in attendeeLines) and adds an
		/// ORGANIZER line unless the method is REPLY or the line was already set. For meeting
		/// classes it passes both, with a METHOD line, to BuildVCalendar.
		/// </summary>
		public void ComposeCalendarData()
		{
			string attendees = this.BuildAttendeeList();
			if (this.organizerLine.Length == 0)
			{
				if (string.Compare(this.GetIcsMethod(), "reply", StringComparison.OrdinalIgnoreCase) != 0)
				{
					this.organizerLine = string.Format("ORGANIZER;CN={0}:MAILTO:{1}", this.organizerName, this.organizerAddress);
				}
			}
			// Only classes starting with IPM.Microsoft Schedule. or IPM.Schedule.Meeting produce
			// calendar text; a plain IPM.Note leaves calendarPayload unchanged.
			if (string.Compare(this.messageClass, 0, "IPM.Microsoft Schedule.", 0, "IPM.Microsoft Schedule.".Length, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(this.messageClass, 0, "IPM.Schedule.Meeting", 0, "IPM.Schedule.Meeting".Length, StringComparison.OrdinalIgnoreCase) == 0)
			{
				string method = "METHOD:" + this.GetIcsMethod() + "\r\n";
				this.calendarPayload = this.properties.BuildVCalendar(this.codePage, method, this.senderAddress, this.organizerLine, this.attendeeLines);
			}
		}

		/// <summary>
		/// Writes a vCard 2.1 from the message properties, reading every string with code page
		/// 65001. Most fields are written even when empty, giving lines such as TEL;CELL: with
		/// nothing after the colon. FN, ORG, NOTE, each ADR, each EMAIL and the two dates appear
		/// only when they have a value.
		/// </summary>
		public string BuildVCard(string note)
		{
			StringBuilder card = new StringBuilder();
			card.Append("BEGIN:VCARD\r\n");
			card.Append("VERSION:2.1\r\n");
			// FN falls back to the company name when the display name is empty.
			string value = this.properties.GetStringProperty(MapiPropertyTag.DisplayName, 65001);
			if (value.Length == 0)
			{
				value = this.properties.GetStringProperty(MapiPropertyTag.CompanyName, 65001);
			}
			if (value.Length > 0)
			{
				card.Append(string.Format("FN;CHARSET=utf-8:{0}\r\n", value));
			}
			card.Append(string.Format("NICKNAME;CHARSET=utf-8:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.Nickname, 65001)));
			card.Append(string.Format("X-EVOLUTION-SPOUSE;CHARSET=utf-8:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.SpouseName, 65001)));
			card.Append(string.Format("X-EVOLUTION-MANAGER;CHARSET=utf-8:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.ManagerName, 65001)));
			card.Append(string.Format("X-EVOLUTION-ASSISTANT;CHARSET=utf-8:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.Assistant, 65001)));
			value = this.properties.GetStringProperty(MapiPropertyTag.CompanyName, 65001);
			if (value.Length > 0)
			{
				// ORG holds the company name, followed by the department after a semicolon only
				// when a department is present.
				card.Append(string.Format("ORG;CHARSET=utf-8:{0}", value));
				value = this.properties.GetStringProperty(MapiPropertyTag.DepartmentName, 65001);
				if (value.Length > 0)
				{
					card.Append(string.Format(";{0}", value));
				}
				card.Append("\r\n");
			}
			card.Append(string.Format("X-EVOLUTION-OFFICE;CHARSET=utf-8:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.OfficeLocation, 65001)));
			card.Append(string.Format("TITLE;CHARSET=utf-8:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.Title, 65001)));
			card.Append(string.Format("ROLE;CHARSET=utf-8:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.Profession, 65001)));
			// Trailing CR and LF characters are trimmed. The NOTE value starts with an encoded
			// line break and a soft break, and then continues in quoted-printable on an indented
			// line.
			string noteText = note.TrimEnd("\r\n".ToCharArray());
			if (noteText.Length > 0)
			{
				card.Append("NOTE;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:=0D=0A=\r\n ");
				card.Append(IdGenerator.EncodeQuotedPrintable(noteText));
				card.Append("\r\n");
			}
			// An address line is written when any of its six parts exists as a property, tested by
			// GetBytesProperty returning non-null; empty parts still keep their separators.
			bool hasAddress = false;
			if (this.properties.GetBytesProperty(MapiPropertyTag.PostOfficeBox) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.StreetAddress) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.Locality) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.StateOrProvince) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.PostalCode) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.Country) != null)
			{
				hasAddress = true;
			}
			if (hasAddress)
			{
				// Field order follows the vCard ADR layout: post office box, an always empty
				// extended address (hence ;;), street, locality, region, postal code and country.
				card.Append("ADR;WORK;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");
				value = this.properties.GetStringProperty(MapiPropertyTag.PostOfficeBox, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";;");
				value = this.properties.GetStringProperty(MapiPropertyTag.StreetAddress, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";");
				value = this.properties.GetStringProperty(MapiPropertyTag.Locality, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";");
				value = this.properties.GetStringProperty(MapiPropertyTag.StateOrProvince, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";");
				value = this.properties.GetStringProperty(MapiPropertyTag.PostalCode, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";");
				value = this.properties.GetStringProperty(MapiPropertyTag.Country, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append("\r\n");
			}
			// The same pattern repeats for the home address and then the other address, with
			// hasAddress reset before each.
			hasAddress = false;
			if (this.properties.GetBytesProperty(MapiPropertyTag.HomeAddressPostOfficeBox) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.HomeAddressStreet) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.HomeAddressCity) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.HomeAddressStateOrProvince) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.HomeAddressPostalCode) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.HomeAddressCountry) != null)
			{
				hasAddress = true;
			}
			if (hasAddress)
			{
				card.Append("ADR;HOME;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");
				value = this.properties.GetStringProperty(MapiPropertyTag.HomeAddressPostOfficeBox, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";;");
				value = this.properties.GetStringProperty(MapiPropertyTag.HomeAddressStreet, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";");
				value = this.properties.GetStringProperty(MapiPropertyTag.HomeAddressCity, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";");
				value = this.properties.GetStringProperty(MapiPropertyTag.HomeAddressStateOrProvince, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";");
				value = this.properties.GetStringProperty(MapiPropertyTag.HomeAddressPostalCode, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";");
				value = this.properties.GetStringProperty(MapiPropertyTag.HomeAddressCountry, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append("\r\n");
			}
			hasAddress = false;
			if (this.properties.GetBytesProperty(MapiPropertyTag.OtherAddressPostOfficeBox) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.OtherAddressStreet) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.OtherAddressCity) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.OtherAddressStateOrProvince) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.OtherAddressPostalCode) != null)
			{
				hasAddress = true;
			}
			if (this.properties.GetBytesProperty(MapiPropertyTag.OtherAddressCountry) != null)
			{
				hasAddress = true;
			}
			if (hasAddress)
			{
				card.Append("ADR;OTHER;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");
				value = this.properties.GetStringProperty(MapiPropertyTag.OtherAddressPostOfficeBox, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";;");
				value = this.properties.GetStringProperty(MapiPropertyTag.OtherAddressStreet, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";");
				value = this.properties.GetStringProperty(MapiPropertyTag.OtherAddressCity, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";");
				value = this.properties.GetStringProperty(MapiPropertyTag.OtherAddressStateOrProvince, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";");
				value = this.properties.GetStringProperty(MapiPropertyTag.OtherAddressPostalCode, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append(";");
				value = this.properties.GetStringProperty(MapiPropertyTag.OtherAddressCountry, 65001);
				if (value.Length > 0)
				{
					card.Append(IdGenerator.EncodeQuotedPrintable(value));
				}
				card.Append("\r\n");
			}
			// Phone lines are written unconditionally, one per property, with empty values
			// allowed; both business numbers use the TEL;WORK;VOICE type.
			card.Append(string.Format("TEL;X-EVOLUTION-CALLBACK:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.CallbackTelephoneNumber, 65001)));
			card.Append(string.Format("TEL;PREF:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.PrimaryTelephoneNumber, 65001)));
			card.Append(string.Format("TEL;CELL:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.MobileTelephoneNumber, 65001)));
			card.Append(string.Format("TEL;X-EVOLUTION-RADIO:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.RadioTelephoneNumber, 65001)));
			card.Append(string.Format("TEL;CAR:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.CarTelephoneNumber, 65001)));
			card.Append(string.Format("TEL;VOICE:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.OtherTelephoneNumber, 65001)));
			card.Append(string.Format("TEL;PAGER:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.PagerTelephoneNumber, 65001)));
			card.Append(string.Format("TEL;X-EVOLUTION-TELEX:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.TelexNumber, 65001)));
			card.Append(string.Format("TEL;ISDN:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.IsdnNumber, 65001)));
			card.Append(string.Format("TEL;HOME:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.Home2TelephoneNumber, 65001)));
			card.Append(string.Format("TEL;X-EVOLUTION-TTYTDD:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.TtyTddPhoneNumber, 65001)));
			card.Append(string.Format("TEL;HOME;VOICE:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.HomeTelephoneNumber, 65001)));
			card.Append(string.Format("TEL;X-EVOLUTION-ASSISTANT:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.AssistantTelephoneNumber, 65001)));
			card.Append(string.Format("TEL;WORK:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.CompanyMainPhoneNumber, 65001)));
			card.Append(string.Format("TEL;WORK;VOICE:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.BusinessTelephoneNumber, 65001)));
			card.Append(string.Format("TEL;WORK;VOICE:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.Business2TelephoneNumber, 65001)));
			card.Append(string.Format("TEL;PREF;FAX:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.PrimaryFaxNumber, 65001)));
			card.Append(string.Format("TEL;WORK;FAX:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.BusinessFaxNumber, 65001)));
			card.Append(string.Format("TEL;HOME;FAX:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.HomeFaxNumber, 65001)));
			// Email 1 tries the address, then the original address, then the entry. Emails 2 and 3
			// try the address, then the original address. Empty results add no line.
			value = this.properties.GetStringProperty(MapiPropertyTag.Email1Address, 65001);
			if (value.Length == 0)
			{
				value = this.properties.GetStringProperty(MapiPropertyTag.Email1OriginalAddress, 65001);
				if (value.Length == 0)
				{
					value = this.properties.GetStringProperty(MapiPropertyTag.Email1Entry, 65001);
				}
			}
			if (value.Length > 0)
			{
				card.Append(string.Format("EMAIL:{0}\r\n", value));
			}
			value = this.properties.GetStringProperty(MapiPropertyTag.Email2Address, 65001);
			if (value.Length == 0)
			{
				value = this.properties.GetStringProperty(MapiPropertyTag.Email2OriginalAddress, 65001);
			}
			if (value.Length > 0)
			{
				card.Append(string.Format("EMAIL:{0}\r\n", value));
			}
			value = this.properties.GetStringProperty(MapiPropertyTag.Email3Address, 65001);
			if (value.Length == 0)
			{
				value = this.properties.GetStringProperty(MapiPropertyTag.Email3OriginalAddress, 65001);
			}
			if (value.Length > 0)
			{
				card.Append(string.Format("EMAIL:{0}\r\n", value));
			}
			card.Append(string.Format("URL:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.BusinessHomePage, 65001)));
			card.Append(string.Format("FBURL:{0}\r\n", this.properties.GetStringProperty(MapiPropertyTag.FreeBusyLocation, 65001)));
			// A file time of 0 counts as no date. Other values are converted as UTC and written as
			// year-month-day with a two-digit month and day, for example 1990-03-07. Values that
			// FromFileTimeUtc rejects throw, and the line is then skipped.
			long fileTime = this.properties.GetFileTime(MapiPropertyTag.Birthday);
			if (fileTime != 0L)
			{
				try
				{
					DateTime birthday = DateTime.FromFileTimeUtc(fileTime);
					card.Append(string.Format("BDAY:{0}-{1}-{2}\r\n", birthday.Year, birthday.Month.ToString("d2"), birthday.Day.ToString("d2")));
				}
				catch (Exception)
				{
				}
			}
			fileTime = this.properties.GetFileTime(MapiPropertyTag.WeddingAnniversary);
			if (fileTime != 0L)
			{
				try
				{
					DateTime anniversary = DateTime.FromFileTimeUtc(fileTime);
					card.Append(string.Format("X-EVOLUTION-ANNIVERSARY:{0}-{1}-{2}\r\n", anniversary.Year, anniversary.Month.ToString("d2"), anniversary.Day.ToString("d2")));
				}
				catch (Exception)
				{
				}
			}
			card.Append("END:VCARD\r\n");
			return card.ToString();
		}

		/// <summary>
		/// Parses data and returns the parts in this order: attachments as they were completed, a
		/// synthetic read-receipt part for that class, then the RTF and HTML bodies when
		/// extractBodies is true. Afterwards it reads the sender, subject and S/MIME properties,
		/// and each part may be rewrapped. Throws when no signature is found, when the two bytes
		/// after it are missing, or when an attribute is malformed.
		/// </summary>
		public MimeAttachment[] ExtractMessageParts(byte[] data, bool extractBodies)
		{
			this.includeBodies = extractBodies;
			this.bodyIndex = 0;
			this.attachments.Clear();
			this.cursor = (ByteCursor)data;
			if (!this.FindSignature())
			{
				throw new Exception("Failed to find the TNEF signature.");
			}
			byte[] header = new byte[4];
			if (!this.ReadBytes(header, 2))
			{
				throw new Exception("Failed to get the TNEF key.");
			}
			// The 16-bit key after the signature is read only to move past it; its value is not
			// used.
			ReadInt16(header);
			bool done = false;
			// Each attribute starts with a level byte: 1 for message attributes and 2 for
			// attachment attributes. Any other value, or running out of bytes, ends parsing.
			while (this.ReadBytes(header, 1))
			{
				int level = (int)header[0];
				switch (level)
				{
				case 1:
					this.ReadMessageAttribute();
					break;
				case 2:
					this.ReadAttachmentAttribute();
					break;
				default:
					done = true;
					break;
				}
				if (done)
				{
					break;
				}
			}
			// An exact match on the read-receipt class adds a text part built from toLine, ccLine,
			// subjectLine and sentTime in local time; the To and Cc lines appear only when
			// non-empty.
			if (string.Compare(this.messageClass, "IPM.Microsoft Mail.Read Receipt", StringComparison.OrdinalIgnoreCase) == 0)
			{
				MimeAttachment receipt = new MimeAttachment();
				receipt.Headers.Add("Content-Type: text/plain; charset=\"utf-8\";\r\n\tname=\"read receipt.txt\"");
				string receiptText = "Your message\r\n\r\n";
				if (this.toLine.Length > 0)
				{
					receiptText = receiptText + "\tTo: " + this.toLine;
					receiptText += "\r\n";
				}
				if (this.ccLine.Length > 0)
				{
					receiptText = receiptText + "\tCc: " + this.ccLine;
					receiptText += "\r\n";
				}
				receiptText = receiptText + "\tSubject: " + this.subjectLine;
				receiptText = receiptText + "\r\n\r\nwas read on " + this.sentTime.ToLocalTime().ToString();
				byte[] receiptBytes = Encoding.UTF8.GetBytes(receiptText);
				receipt.rawData = receiptBytes;
				receipt.contentOffset = 0;
				receipt.contentLength = receipt.rawData.Length;
				receipt.useAlternateEnd = true;
				this.attachments.Add(receipt);
			}
			if (this.includeBodies)
			{
				// Both bodies come from the message properties, and each is copied into a fresh
				// array for its part.
				byte[] rtfBody = this.properties.DecompressRtfBody();
				if (rtfBody != null)
				{
					MimeAttachment rtfPart = new MimeAttachment();
					string rtfName = string.Format("BODY{0}.RTF", this.bodyIndex.ToString("d3"));
					rtfPart.useAlternateEnd = true;
					rtfPart.Headers.Add(string.Format("Content-Type:application/rtf;\r\n\tcharset={0};\r\n\tname=\"{1}\"", "utf-8", rtfName));
					rtfPart.contentOffset = 0;
					rtfPart.contentLength = rtfBody.Length;
					rtfPart.rawData = new byte[rtfBody.Length];
					Buffer.BlockCopy(rtfBody, 0, rtfPart.rawData, 0, rtfBody.Length);
					this.attachments.Add(rtfPart);
				}
				byte[] htmlBody = this.properties.GetHtmlBytes();
				if (htmlBody != null)
				{
					MimeAttachment htmlPart = new MimeAttachment();
					string htmlName = string.Format("BODY{0}.HTM", this.bodyIndex.ToString("d3"));
					htmlPart.useAlternateEnd = true;
					string htmlHead = "";
					// Only the first 2048 bytes, decoded as UTF-8, are searched for a meta
					// charset; a shorter body is searched whole.
					if (htmlBody.Length < 2048)
					{
						htmlHead = Encoding.UTF8.GetString(htmlBody, 0, htmlBody.Length);
					}
					else
					{
						htmlHead = Encoding.UTF8.GetString(htmlBody, 0, 2048);
					}
					string charset = FindHtmlCharset(htmlHead);
					// Without a meta charset, the charset name for the message code page is used.
					if (charset.Length == 0)
					{
						charset = IdGenerator.GetCharsetName(this.codePage);
					}
					htmlPart.Headers.Add(string.Format("Content-Type:text/html;\r\n\tcharset={0};\r\n\tname=\"{1}\"", charset, htmlName));
					htmlPart.contentOffset = 0;
					htmlPart.contentLength = htmlBody.Length;
					htmlPart.rawData = new byte[htmlBody.Length];
					Buffer.BlockCopy(htmlBody, 0, htmlPart.rawData, 0, htmlBody.Length);
					this.attachments.Add(htmlPart);
				}
			}
			// These reads come after the attribute loop, so they see the properties from the whole
			// stream; BuildAttendeeList and ComposeCalendarData depend on the two sender values.
			this.organizerName = this.properties.GetStringProperty(MapiPropertyTag.SenderName, this.codePage);
			this.organizerAddress = this.properties.GetStringProperty(MapiPropertyTag.SenderEmailAddress, this.codePage);
			this.senderAddress = this.properties.GetStringProperty(MapiPropertyTag.Subject, this.codePage);
			if (this.senderAddress.Length == 0)
			{
				this.senderAddress = this.properties.GetStringProperty(MapiPropertyTag.ConversationTopic, this.codePage);
			}
			this.mapiMessageClass = this.properties.GetStringProperty(MapiPropertyTag.MessageClass, this.codePage);
			this.smimeContentType = this.properties.GetStringProperty(MapiPropertyTag.SmimeContentType, this.codePage);
			MimeAttachment[] parts = new MimeAttachment[this.attachments.Count];
			int count = this.attachments.Count;
			int i = 0;
			while (i < count)
			{
				parts[i] = this.attachments[i];
				MimeAttachment part = parts[i];
				// The S/MIME checks apply to every part. A MultipartSigned class only relabels
				// each part as message/rfc822 named smimemapi.eml. Otherwise, a content type
				// containing signed-data or enveloped-data relabels the part and replaces its data
				// with a MIME header followed by the old data passed through EncodeBase64Lines
				// with 76 and CRLF.
				if (string.Compare(this.mapiMessageClass, "IPM.Note.SMIME.MultipartSigned", StringComparison.OrdinalIgnoreCase) == 0)
				{
					part.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", "message/rfc822", IdGenerator.EncodeHeader("smimemapi.eml", "utf-8", EncodingOption.EncodingAuto)));
					part.fileName = "smimemapi.eml";
				}
				else if (this.smimeContentType.IndexOf("signed-data") != -1)
				{
					part.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", "message/rfc822", IdGenerator.EncodeHeader("smimemapi.eml", "utf-8", EncodingOption.EncodingAuto)));
					string mimeHeader = "MIME-Version: 1.0;\r\nContent-Type: application/pkcs7-mime; smime-type=signed-data;\r\n\tname=\"smime.p7m\"\r\n";
					mimeHeader += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";
					mimeHeader += "Content-Transfer-Encoding: base64\r\n\r\n";
					byte[] headerBytes = Encoding.UTF8.GetBytes(mimeHeader);
					byte[] encodedBody = IdGenerator.EncodeBase64Lines(part.rawData, 76, "\r\n");
					part.rawData = new byte[headerBytes.Length + encodedBody.Length];
					// contentLength is reset to the new total; contentOffset keeps the value set
					// when the part was built, which is 0 for every part created in this class.
					part.contentLength = headerBytes.Length + encodedBody.Length;
					Buffer.BlockCopy(headerBytes, 0, part.rawData, 0, headerBytes.Length);
					Buffer.BlockCopy(encodedBody, 0, part.rawData, headerBytes.Length, encodedBody.Length);
					part.fileName = "smimemapi.eml";
				}
				else if (this.smimeContentType.IndexOf("enveloped-data") != -1)
				{
					part.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", "message/rfc822", IdGenerator.EncodeHeader("smimemapi.eml", "utf-8", EncodingOption.EncodingAuto)));
					string mimeHeader = "MIME-Version: 1.0;\r\nContent-Type: application/pkcs7-mime; smime-type=enveloped-data;\r\n\tname=\"smime.p7m\"\r\n";
					mimeHeader += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";
					mimeHeader += "Content-Transfer-Encoding: base64\r\n\r\n";
					byte[] headerBytes = Encoding.UTF8.GetBytes(mimeHeader);
					byte[] encodedBody = IdGenerator.EncodeBase64Lines(part.rawData, 76, "\r\n");
					part.rawData = new byte[headerBytes.Length + encodedBody.Length];
					part.contentLength = headerBytes.Length + encodedBody.Length;
					Buffer.BlockCopy(headerBytes, 0, part.rawData, 0, headerBytes.Length);
					Buffer.BlockCopy(encodedBody, 0, part.rawData, headerBytes.Length, encodedBody.Length);
					part.fileName = "smimemapi.eml";
				}
				i++;
			}
			return parts;
		}

		/// <summary>
		/// Scans in 4-byte steps from the current position, so only a signature at a multiple of 4
		/// from the start is found: one at offset 8 matches on the third read, while one at offset
		/// 2 never does. On success the cursor sits just past the signature; on failure fewer than
		/// 4 bytes remain.
		/// </summary>
		private bool FindSignature()
		{
			byte[] signature = new byte[4];
			while (this.cursor.Remaining >= 4)
			{
				Buffer.BlockCopy(this.cursor.Data, this.cursor.Position, signature, 0, 4);
				int value = ReadInt32(signature);
				if (value == TnefSignature)
				{
					this.cursor += 4;
					return true;
				}
				this.cursor += 4;
			}
			return false;
		}

		/// <summary>
		/// Seven 16-bit fields in sequential layout, 14 bytes when marshalled; the payload fills
		/// them in declaration order, so Year comes from bytes 0-1 and DayOfWeek from bytes 12-13.
		/// </summary>
		public struct DateTimeRecord
		{
			public short Year;

			public short Month;

			public short Day;

			public short Hour;

			public short Minute;

			public short Second;

			public short DayOfWeek;
		}
	}
}
