/*
 * Parses a raw mail message held in one byte array and exposes its headers, addresses, dates,
 * bodies and attachments on demand, and can rewrite those bytes: UU-to-MIME conversion, replacing
 * or removing an attachment, writing edited headers back, expanding TNEF content and rebuilding
 * the whole message. Load and the async file loaders only store bytes and reset flags. The first
 * header property runs ParseHeader, and any body or attachment property runs ParseMail, which
 * splits the MIME tree with TranslateMimeParts, takes the text and HTML bodies out of it with
 * GetBody and turns the leaf parts left over into Attachment objects whose offsets point into
 * m_data. Most editing methods build a new buffer and call Load, so every parsed result is rebuilt
 * on the next access. The delivery-report helpers read the parsed headers, body text and
 * attachments to fill a MailReport.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

namespace IxneVexMail
{
	public sealed partial class Mail
	{
		#region Variables

		/// <summary>
		/// The whole raw message. Every DataOffset, BodyOffset and cursor position in this class is
		/// an index into this array, so any code that replaces it must also reset or shift those
		/// offsets.
		/// </summary>
		private byte[] m_data = new byte[0];
		/// <summary>
		/// Path or URI of the last file load, empty after Load(byte[]); together with m_bloadbuffer
		/// set to false it marks a header-only load, which ParseMail refuses to parse.
		/// </summary>
		private string m_location = "";

		/// <summary>
		/// False only after a header-only file load, when m_data holds just the header bytes.
		/// </summary>
		private bool m_bloadbuffer = true;

		/// <summary>
		/// Lazy-parse guards: ParseHeader and ParseMail each run once per loaded buffer. Load,
		/// Clear and the file loaders reset both, and ParseMail clears the header flag again
		/// whenever it rewrites m_data or switches code page.
		/// </summary>
		private bool m_bheaderParsed;

		private bool m_bparsed;

		/// <summary>
		/// When set, ParseMail attempts the UU-to-MIME rewrite even if the header carries a
		/// MIME-Version.
		/// </summary>
		private bool m_bUUDecode;

		private HeaderCollection m_Headers = new HeaderCollection();
		/// <summary>
		/// Headers of the part the text or HTML body was taken from; filled by ParseBodyParts and
		/// GetBody, and Load does not reset it.
		/// </summary>
		private HeaderCollection m_bodyHeaders = new HeaderCollection();

		private MailAddress m_from;
		private MailAddress m_replyto;

		private AddressCollection m_To = new AddressCollection();
		private AddressCollection m_Cc = new AddressCollection();
		private AddressCollection m_Bcc = new AddressCollection();

		/// <summary>
		/// Set by TranslateMimeParts when any container it walks is multipart/alternative; reset at
		/// the start of each ParseMail.
		/// </summary>
		private bool m_bHasAlternativeBody;

		private AttachmentCollection m_attachments = new AttachmentCollection();

		/// <summary>
		/// GetBody stores the BodyOffset of the first part of the top-level list here (0 for an
		/// empty list), so it holds a byte offset; -1 means no body search has run yet.
		/// </summary>
		internal int SelectedPartIndex = -1;

		//current codepage
		private string m_codepage = "utf-8";
		//codepage declared in the headers
		private string m_declared_codepage = "";
		//Original codepage;
		private string m_original_codepage = "";

		/// <summary>
		/// Holds the part tree while the bodies are being extracted; at the end of ParseMail it is
		/// replaced by the flat list of attachment parts.
		/// </summary>
		private MimePartCollection m_mimeparts = new MimePartCollection();

		private string m_subject = "";

		private string m_textBody = "";
		private string m_htmlBody = "";

		private bool m_bHasTextBody;
		private bool m_bHasHtmlBody;

		/// <summary>
		/// Records which body kinds were found in MIME parts, before ParseMail fills in the missing
		/// one from the other.
		/// </summary>
		private BodyType m_OriginalBodyFormat = BodyType.TextAndHtmlBody;

		private string m_licenseCode = "";
		private string m_productId = "{A04229E8-1449-4b6a-90D3-8D59B55DF1A1}";

		private bool m_licensed;

		/// <summary>
		/// Set one at a time by the constructor; ValidateLicense receives true as its last argument
		/// only when all five are set.
		/// </summary>
		private bool m_licenseStep1;
		private bool m_licenseStep2;
		private bool m_licenseStep3;
		private bool m_licenseStep4;
		private bool m_licenseStep5;

		private object m_tagObject;

		#endregion

		#region Constructors

		/// <summary>
		/// Marks the five steps in order and re-validates after each, so the first four
		/// ValidateLicense calls pass false as the last argument and only the fifth passes true;
		/// m_licensed keeps the result of that final call. The VerifyLicense results are discarded
		/// here.
		/// </summary>
		public Mail([In] string licenseCode)
		{
			m_licenseCode = licenseCode;

			MarkLicenseStep(ref m_licenseStep1);
			VerifyLicense();
			MarkLicenseStep(ref m_licenseStep2);
			VerifyLicense();
			MarkLicenseStep(ref m_licenseStep3);
			VerifyLicense();
			MarkLicenseStep(ref m_licenseStep4);
			VerifyLicense();
			MarkLicenseStep(ref m_licenseStep5);
			VerifyLicense();
		}

		~Mail()
		{
			Clear();

		}
		#endregion

		#region Properties

		public object Tag
		{
			set
			{
				m_tagObject = value;
			}
			get
			{
				return m_tagObject;
			}
		}

		public SmimeAlgorithmInformation SmimeAlgorithm { get; } = new SmimeAlgorithmInformation();

		/// <summary>
		/// Reading this forces a full ParseMail, which throws after a header-only file load.
		/// </summary>
		public bool HasAlternativeBody
		{
			get
			{
				ParseMail();
				return this.m_bHasAlternativeBody;
			}
		}

		/// <summary>
		/// Read by ParseMail, which runs once per load, so it must be set before the first body or
		/// attachment access to take effect.
		/// </summary>
		public bool UUDecode
		{
			set { this.m_bUUDecode = value;}
			get { return this.m_bUUDecode; }
		}

		/// <summary>
		/// Reflects only the bodies found in MIME parts, not the text or HTML derived from the
		/// other body afterwards.
		/// </summary>
		public BodyType OriginalBodyFormat
		{
			get 
			{
				ParseMail();
				return m_OriginalBodyFormat; 
			}
		}

		#endregion

		#region License

		private void MarkLicenseStep(ref bool step)
		{
			step = true;
			m_licensed = LicenseChecker.ValidateLicense(m_licenseCode, m_productId, m_licenseStep1 && m_licenseStep2 && m_licenseStep3 && m_licenseStep4 && m_licenseStep5);
		}

		private bool VerifyLicense()
		{
			if (!(m_licenseStep1 && m_licenseStep2 && m_licenseStep3 && m_licenseStep4 && m_licenseStep5))
				return false;

			if (m_licensed)
				return false;

			return LicenseChecker.CheckLicenseType(m_licenseCode, GetType());
		}

		#endregion

		#region UUEncode

		/// <summary>
		/// Rewrites a non-MIME message carrying uuencoded blocks into a multipart/mixed MIME
		/// message. The original header bytes are kept, new MIME headers and a text/plain part
		/// holding the text before the first begin line are added, and each begin-to-end block
		/// becomes an attachment part with uuencode transfer encoding. Returns false and leaves
		/// m_data untouched when the header end, the body start or any begin line is missing, when
		/// the first begin lies inside the header, when a begin line has no newline, or when no
		/// block with an end line is found.
		/// </summary>
		private bool ConvertUUEncoded()
		{
			ByteCursor mail = (ByteCursor)m_data;

			// headerEnd's position is used as the number of header bytes copied unchanged, and
			// bodyStart as the offset where the original body text begins.
			ByteCursor headerEnd = mail.FindNextLine();
			if (headerEnd == null)
				return false;

			ByteCursor bodyStart = mail.FindNextLineLenient();
			if (bodyStart == null)
				return false;

			// The search includes the CRLF before begin, so a begin on the very first body line is
			// matched at bodyStart - 2; the check below moves that case to bodyStart so it is not
			// taken for a begin inside the header.
			ByteCursor pos = ByteCursor.FindSequence(mail, "\r\nbegin");
			if (pos == null)
				return false;

			ByteCursor blockStart = pos.Clone();

			if (pos.Position + 2 == bodyStart.Position)
				pos += 2;

			if (pos.Position < bodyStart.Position)
				return false;

			// The text/plain part covers bodyStart up to this first begin line; text between or
			// after the blocks is not copied into the new message.
			ByteCursor textEnd = pos.Clone();

			AttachmentCollection parts = new AttachmentCollection();
			ByteCursor blockEnd = null;

			while ((blockEnd = ByteCursor.FindSequence(blockStart, "\r\nend")) != null)
			{
				// blockEnd now points at the end line itself, so the block data stops after the
				// CRLF before it and the end line is left out.
				blockEnd += "\r\n".Length;
				blockStart += "\r\nbegin".Length;

				Attachment part = new Attachment();

				for (; blockStart.Current == ' '; blockStart++)
				{
				}

				pos = blockStart.IndexOfString(" \t\n");
				if (pos != null && pos.Current != 'n')
					blockStart = pos.Clone();

				// The file name is the rest of the begin line up to its newline, trimmed; the
				// encoded data starts on the following line.
				pos = blockStart.IndexOfChar('\n');
				if (pos == null)
					return false;

				string fileName = blockStart.ReadString(pos - blockStart).Trim(" \r\n\t".ToCharArray());

				pos++;
				blockStart = pos.Clone();

				// These offsets index the current m_data and are used only by the copy loop below,
				// before m_data is replaced.
				part.DataOffset = blockStart.Position;
				part.DataLength = blockEnd - blockStart;

				// The content type is taken from the file name through GetContentTypebyFileName.
				part.Headers.Add(String.Format("Content-Type: {0};\r\n\tname=\"{1}\"", LicenseChecker.GetContentTypebyFileName(fileName), fileName));
				part.Headers.Add("Content-Transfer-Encoding: uuencode");
				part.Headers.Add(String.Format("Content-Disposition: attachment;\r\n\tfilename=\"{0}\"", fileName));

				parts.Add(part);

				if (blockStart.Position > blockEnd.Position)
					break;

				// Blocks after the first must start with begin followed by a space; only the first
				// search accepts a bare begin.
				blockStart = ByteCursor.FindSequence(blockEnd, "\r\nbegin ");
				if (blockStart == null)
					break;
			}

			// Two passes follow: the first sums the exact size of the new message, the second
			// writes the same pieces in the same order into an array of that size. A piece added
			// to one pass must be added to the other, or BlockCopy overflows or trailing zero
			// bytes are left.
			int count = parts.Count;
			if (count == 0)
				return false;

			int totalLength = 0;
			string boundary = "----=_NextMime_000_0009_02C3EE24.C3AC90B0";

			totalLength += headerEnd.Position;

			string mimeHeader = String.Format("MIME-Version: 1.0\r\nX-UUConvertor: IxneVexMail UU-MIME Convertor\r\nContent-Type: multipart/mixed;\r\n\tboundary=\"{0}\"\r\n\r\n", boundary);
			// Character counts equal UTF-8 byte counts for these ASCII literals; part headers are
			// measured in UTF-8 bytes because file names may hold other characters.
			totalLength += mimeHeader.Length;

			string preamble = "This is a multi-part message in MIME format.\r\n";
			totalLength += preamble.Length;

			string textHeader = String.Format("\r\n--{0}\r\nContent-Type: text/plain\r\n\r\n", boundary);
			totalLength += textHeader.Length;

			totalLength += textEnd - bodyStart;

			for (int i = 0; i < count; i++)
			{
				totalLength += "\r\n--".Length;
				totalLength += boundary.Length;
				totalLength += "\r\n".Length;

				Attachment part = parts[i];
				totalLength += Encoding.UTF8.GetBytes(part.Headers.ToString()).Length;
				totalLength += "\r\n".Length;
				totalLength += part.DataLength;
			}

			totalLength += "\r\n--".Length;
			totalLength += boundary.Length;
			totalLength += "--\r\n".Length;

			byte[] newmail = new byte[totalLength];
			int writePos = 0;

			Buffer.BlockCopy(m_data, 0, newmail, writePos, headerEnd.Position);
			writePos += headerEnd.Position;

			byte[] bytes = Encoding.UTF8.GetBytes(mimeHeader);
			Buffer.BlockCopy(bytes, 0, newmail, writePos, bytes.Length);
			writePos += bytes.Length;

			bytes = Encoding.UTF8.GetBytes(preamble);
			Buffer.BlockCopy(bytes, 0, newmail, writePos, bytes.Length);
			writePos += bytes.Length;

			bytes = Encoding.UTF8.GetBytes(textHeader);
			Buffer.BlockCopy(bytes, 0, newmail, writePos, bytes.Length);
			writePos += bytes.Length;

			Buffer.BlockCopy(m_data, bodyStart.Position, newmail, writePos, textEnd - bodyStart);
			writePos += textEnd - bodyStart;

			for (int i = 0; i < count; i++)
			{
				bytes = Encoding.UTF8.GetBytes(String.Format("\r\n--{0}\r\n", boundary));
				Buffer.BlockCopy(bytes, 0, newmail, writePos, bytes.Length);
				writePos += bytes.Length;

				Attachment part = parts[i];
				bytes = Encoding.UTF8.GetBytes(part.Headers.ToString());
				Buffer.BlockCopy(bytes, 0, newmail, writePos, bytes.Length);
				writePos += bytes.Length;

				bytes = Encoding.UTF8.GetBytes("\r\n");
				Buffer.BlockCopy(bytes, 0, newmail, writePos, bytes.Length);
				writePos += bytes.Length;

				Buffer.BlockCopy(m_data, part.DataOffset, newmail, writePos, part.DataLength);
				writePos += part.DataLength;
			}

			bytes = Encoding.UTF8.GetBytes(String.Format("\r\n--{0}--\r\n", boundary));
			Buffer.BlockCopy(bytes, 0, newmail, writePos, bytes.Length);
			writePos += bytes.Length;

			// Only the buffer is replaced here; ParseMail clears the header flag afterwards and
			// parses the header again from the new bytes.
			m_data = newmail;

			parts.Clear();

			return true;
		}

		#endregion

		#region Interfaces

		/// <summary>
		/// Pulls day, month, year and time out of a Date or Received value with a regex, applies
		/// the zone that follows and converts the result to local time. offsetMinutes is added to
		/// for numeric zones and overwritten for CDT and CST, so callers pass 0. Any exception is
		/// swallowed and parsed stays false; when the regex itself did not match, the returned
		/// value is the current local time.
		/// </summary>
		private DateTimeOffset ParseDate(string text, ref int offsetMinutes, ref bool parsed)
		{
			DateTime date = DateTime.Now;
			parsed = false;

			ByteCursor cursor = (ByteCursor)text;

			try
			{
				int day = date.Day;
				int month = date.Month;
				int year = date.Year;
				int hour = date.Hour;
				int minute = date.Minute;
				int second = date.Second;

				// A Received value puts its date after the last ';'; a Date value without ';' is
				// used whole.
				ByteCursor pos = cursor.LastIndexOfChar(';');
				if (pos == null)
					pos = cursor.Clone();
				else
					pos++;

				ByteCursor dateStart = pos.Clone();
				// Skips an optional weekday name that ends in a comma.
				if ((pos = dateStart.IndexOfChar(',')) == null)
					pos = dateStart.Clone();
				else
					pos++;

				while (pos.Current == ' ')
					pos++;

				// Groups are day, month name, year, hour, minute and second. When nothing matches,
				// groups[1].Value is empty, Int32.Parse throws and control lands in the catch.
				GroupCollection groups = new Regex("([0-9]{1,2})[ \t-]+(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)[ \t-\r\n]+([0-9]{1,4})[ \t\r\n]+([0-9]{1,2})\\:([0-9]{1,2})\\:([0-9]{1,2})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(pos.ToString()).Groups;

				int index = 1;
				string value = groups[index].Value;
				index++;
				day = Int32.Parse(value);

				value = groups[index].Value;
				index++;

				string[] months = new string[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
				for (int i = 1; i <= 12; i++)
				{
					if (String.Compare(months[i - 1], value, StringComparison.OrdinalIgnoreCase) == 0)
					{
						month = i;
						break;
					}
				}

				value = groups[index].Value;
				index++;
				year = Int32.Parse(value);
				// Two-digit years up to 90 get 2000 added and larger ones 1900; years of three or
				// four digits are used as written.
				if (value.Length <= 2)
				{
					if (year <= 90)
						year += 2000;
					else
						year += 1900;
				}

				value = groups[index].Value;
				index++;
				hour = Int32.Parse(value);

				value = groups[index].Value;
				index++;
				minute = Int32.Parse(value);

				value = groups[index].Value;
				// End of the seconds group within the matched text, used to move pos on to the
				// zone that follows the time.
				int matchEnd = groups[index].Index + groups[index].Length;
				index++;
				second = Int32.Parse(value);

				// Built as UTC from the clock time as written; the zone handling below shifts it
				// to the true UTC instant.
				date = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);

				pos += matchEnd;
				while (pos.Current == ' ')
					pos++;

				bool toLocal = true;
				// Numeric zones are undone to reach UTC: for +0530 the code subtracts 5 hours and
				// then 30 minutes and adds 330 to offsetMinutes, while a '-' zone does the
				// reverse. A sign followed by fewer than two characters leaves the time unshifted
				// but still converts it to local.
				if (pos.Current == '+')
				{
					pos++;
					if (pos.Remaining >= 2)
					{
						int zone = Int32.Parse(pos.ReadString(2));
						date = date.AddHours(-zone);
						offsetMinutes = offsetMinutes + zone * 60;
						pos += 2;
						if (pos.Remaining >= 2)
						{
							zone = Int32.Parse(pos.ReadString(2));
							date = date.AddMinutes(-zone);
							offsetMinutes = offsetMinutes + zone;
						}
					}
				}
				else if (pos.Current == '-')
				{
					pos++;
					if (pos.Remaining >= 2)
					{
						int zone = Int32.Parse(pos.ReadString(2));
						date = date.AddHours(zone);
						offsetMinutes = offsetMinutes - zone * 60;
						pos += 2;
						if (pos.Remaining >= 2)
						{
							zone = Int32.Parse(pos.ReadString(2));
							date = date.AddMinutes(zone);
							offsetMinutes = offsetMinutes - zone;
						}
					}
				}
				else if (ByteCursor.CompareFirstWithStringIgnoreCase(pos, "CDT", "CDT".Length) == 0)
				{
					// Only two named zones are mapped: CDT adds 5 hours and sets the offset to
					// -300, CST adds 6 hours and sets -360.
					date = date.AddHours(5);
					offsetMinutes = -300;
				}
				else if (ByteCursor.CompareFirstWithStringIgnoreCase(pos, "CST", "CST".Length) == 0)
				{
					date = date.AddHours(6);
					offsetMinutes = -360;
				}
				else if (ByteCursor.CompareFirstWithStringIgnoreCase(pos, "GMT", "GMT".Length) != 0
					&& ByteCursor.CompareFirstWithStringIgnoreCase(pos, "Z", "Z".Length) != 0)
				{
					// GMT and Z keep the time as UTC and convert it to local. Any other text after
					// the time, or none at all, leaves the DateTime with UTC kind, so the returned
					// DateTimeOffset carries a zero offset and the clock time as written.
					toLocal = false;
				}

				if (toLocal)
					date = date.ToLocalTime();

				parsed = true;
			}
			catch (Exception)
			{
			}

			return date;
		}

		public string Version
		{
			get
			{
				return "5.2.0.7";
			}
		}

		/// <summary>
		/// Parses the Date header on every read; a missing or unparsable date yields the current
		/// time, which this property cannot tell apart from a real one.
		/// </summary>
		public DateTimeOffset SentDate
		{
			get
			{
				string strDate = this.Headers.GetValueOfKey("Date");
				bool bParsed = false;
				int timezoneOffset = 0;
				return ParseDate(strDate, ref timezoneOffset, ref bParsed);
			}
		}

		/// <summary>
		/// Parses Date again and returns only the zone offset in minutes east of UTC; it stays 0
		/// when no zone is recognised or parsing fails before the zone.
		/// </summary>
		public Int32 SentLocalTimeOffset
		{
			get
			{
				string strDate = this.Headers.GetValueOfKey("Date");
				bool bParsed = false;
				int timezoneOffset = 0;
				ParseDate(strDate, ref timezoneOffset, ref bParsed);
				return timezoneOffset;
			}
		}

		/// <summary>
		/// If the date after the ';' of the Received value that GetValueOfKey returns cannot be
		/// parsed, the Date header is used instead.
		/// </summary>
		public DateTimeOffset ReceivedDate
		{
			get
			{
				//Return token received date first
				string strDate = this.Headers.GetValueOfKey("Received");
				bool bParsed = false;
				int timezoneOffset = 0;
				DateTimeOffset date = ParseDate(strDate, ref timezoneOffset, ref bParsed);
				
				if (bParsed)
				{
					return date;
				}
				else //return standard SentDate;
				{
					return this.SentDate;
				}
				
			}
		}

		/// <summary>
		/// Replaces an attachment's whole MIME part, from its boundary line through its data, with
		/// a new text/plain part holding text, encoded in charset or in UTF-8 when charset is
		/// empty. Attachments in a multipart body start at their opening boundary line, so that
		/// line is read back and emitted first. When the first line does not start with "--", as
		/// for a single-part message at offset 0, nothing is re-emitted. An unknown charset makes
		/// Encoding.GetEncoding throw before anything changes.
		/// </summary>
		public void _ReplaceAttachmentContent(Attachment att, string text, string filename, string charset)
		{
			if (att.AttachmentIndex == -1)
				return;

			ByteCursor mime = (ByteCursor)m_data;

			ByteCursor block = mime + att.DataOffset;

			ByteCursor last = block.FindLineEnd();

			string boundary = "";

			if (last != null)
			{
				boundary = block.ReadString(last - block);
				if (String.Compare(boundary, 0, "--", 0, "--".Length, StringComparison.Ordinal) != 0)
					boundary = "";
				
			}

			string content = boundary + "Content-Type: text/plain";

			if (charset.Length > 0)
			{
				content += ";\r\n\tcharset=\"";
				content += charset;
				content += "\"";
			}

			content += "\r\n";

			if (filename.Length == 0)
			{
				content += "Content-Disposition: inline\r\n\r\n";
			}
			else
			{
				content += "Content-Disposition: attachment;\r\n\tfilename=\"";
				content += filename;
				content += "\"\r\n\r\n";
			}

			content += text;
			content += "\r\n";

			Encoding encoding = Encoding.UTF8;

			if (charset.Length > 0)
			{
				encoding = Encoding.GetEncoding(charset);
			}

			// The boundary line and the new part headers are encoded with the same charset as the
			// text.
			byte[] data = encoding.GetBytes(content);

			// New size is the old length minus the replaced span plus the new part; the bytes
			// before and after the span are copied around it.
			byte[] newmail = new byte[m_data.Length - att.DataLength + data.Length];

			Buffer.BlockCopy(m_data, 0, newmail, 0, att.DataOffset);

			int total_len = att.DataOffset + att.DataLength;

			int startPos = att.DataOffset;

			Buffer.BlockCopy(data, 0, newmail, startPos, data.Length);

			startPos += data.Length;

			Buffer.BlockCopy(m_data, total_len, newmail, startPos, m_data.Length - total_len);

			// Load discards all parsed state; Attachment objects fetched earlier still carry
			// offsets into the old buffer.
			Load(newmail);
		}

		/// <summary>
		/// Replaces only the body of an attachment, keeping the bytes from DataOffset up to the
		/// header end that FindNextLineLenient reports, that is its boundary line and part headers.
		/// The new bytes are base64-encoded when the part's Content-Transfer-Encoding starts with
		/// base64 and inserted as they are otherwise, then followed by a CRLF, which is the + 2 in
		/// the size.
		/// </summary>
		public void _ReplaceAttachmentContent(Attachment att, byte[] content)
		{
			if (att.AttachmentIndex == -1)
				return;

			ByteCursor mime = (ByteCursor)m_data;

			ByteCursor block = mime + att.DataOffset;

			ByteCursor last = block.FindNextLineLenient();

			if (last == null)
				return;

			byte[] boundbytes = new byte[last - block];

			Buffer.BlockCopy(m_data, att.DataOffset, boundbytes, 0, boundbytes.Length);

			byte[] text = null;

			if (String.Compare(att.Headers.GetValueOfKey("Content-Transfer-Encoding").Trim(), 0, "base64", 0, "base64".Length, StringComparison.OrdinalIgnoreCase) == 0)
			{
				text = LicenseChecker.EncodeBase64(content, LicenseChecker.RFC2045CharMaxLineLength, LicenseChecker.CRLF);
			}
			else
			{
				text = content;
			}

			byte[] newmail = new byte[m_data.Length - att.DataLength + text.Length + boundbytes.Length + 2];

			Buffer.BlockCopy(m_data, 0, newmail, 0, att.DataOffset);

			int total_len = att.DataOffset + att.DataLength;

			int startPos = att.DataOffset;

			Buffer.BlockCopy(boundbytes, 0, newmail, startPos, boundbytes.Length);

			startPos += boundbytes.Length;

			Buffer.BlockCopy(text, 0, newmail, startPos, text.Length);

			startPos += text.Length;

			newmail[startPos] = 0x0d;
			startPos++;
			newmail[startPos] = 0x0a;
			startPos++;

			Buffer.BlockCopy(m_data, total_len, newmail, startPos, m_data.Length - total_len);

			Load(newmail);
		}

		/// <summary>
		/// For an attachment inside a multipart body (DataOffset above 0) the part's byte span is
		/// cut out and the remaining attachments are adjusted in place without reparsing. At offset
		/// 0 the part is the message itself: the body and the Content-ID, Content-Type,
		/// Content-Transfer-Encoding and Content-Disposition headers are removed and the result is
		/// reloaded.
		/// </summary>
		public void RemoveAttachment(Attachment att)
		{
			if (att.AttachmentIndex == -1)
				return;

			byte[] mail = null;

			if (att.DataOffset > 0)
			{
				mail = RemoveData(m_data, att.DataOffset, att.DataLength);

				int index = -1;

				// Example: with parts at offsets 100 (length 50) and 300, removing the first moves
				// the second to 250 and lowers its AttachmentIndex by one; every part, the removed
				// one included, is pointed at the new buffer.
				for (int m = 0; m < m_attachments.Count; m++)
				{
					Attachment part = m_attachments[m];
					if (part.DataOffset == att.DataOffset)
						index = m;

					part.RawData = mail;

					if (part.DataOffset > att.DataOffset)
					{
						part.DataOffset -= att.DataLength;
					}

					if (part.AttachmentIndex > att.AttachmentIndex)
					{
						part.AttachmentIndex--;
					}
				}

				if (index != -1)
					m_attachments.RemoveAt(index);

				att.AttachmentIndex = -1;

				// m_data is replaced without Load, so the headers and bodies parsed earlier stay
				// as they were.
				m_data = mail;

				return;
			}

			// Cuts everything from the position FindNextLine returns to the end of the buffer,
			// removing the body.
			ByteCursor block = ((ByteCursor)m_data).FindNextLine();

			if (block != null)
				mail = RemoveData(m_data, block.Position, block.Remaining);

			string s = "";

			int pos = 0;

			int len = 0;

			string[] names = new string[] { "Content-ID", "Content-Type", "Content-Transfer-Encoding", "Content-Disposition" };

			for (int i = 0; i < names.Length; i++)
			{
				// Each of these headers is then cut out of the new buffer at the span
				// GetHeaderValue reports for it.
				if (LicenseChecker.GetHeaderValue((ByteCursor)mail, names[i], ref s, ref pos, ref len))
				{
					mail = RemoveData(mail, pos, len - pos);
				}
			}

			att.AttachmentIndex = -1;

			Load(mail);
		}

		/// <summary>
		/// Returns data without length bytes starting at start. A zero length returns the same
		/// array, a length covering the whole array returns an empty one, a negative start counts
		/// as 0, and a start past the end returns data unchanged; callers must keep start + length
		/// within the array.
		/// </summary>
		private byte[] RemoveData(byte[] data, int start, int length)
		{
			if (length == 0)
				return data;

			if (length >= data.Length)
				return (new byte[0]);

			if (start <= 0)
				start = 0;

			if (start >= data.Length)
				return data;

			byte[] newmail = new byte[data.Length - length];

			if (start > 0)
				Buffer.BlockCopy(data, 0, newmail, 0, start);

			if (start + length < data.Length)
				Buffer.BlockCopy(data, start + length, newmail, start, data.Length - (start + length));

			return newmail;

		}


		/// <summary>
		/// Returns the live buffer, not a copy, so writing into the returned array changes this
		/// message; after a header-only load it holds only the header bytes.
		/// </summary>
		public byte[] Content
		{
			get 
			{

				if (m_bloadbuffer == false)
				{
					int n = m_location.Length;
				}

				return m_data; 
			}
		}

		public Task SaveAsAsync(string fileName, bool overwrite)
		{
			return SaveAsAsyncInternal(fileName, overwrite);	
		}

		/// <summary>
		/// With overwrite false, FileMode.CreateNew makes the open fail when the file already
		/// exists. Task.Yield hands control back to the caller before the file is opened; the write
		/// itself runs synchronously.
		/// </summary>
		private async Task SaveAsAsyncInternal(string fileName, bool overwrite)
		{
			int pos = fileName.LastIndexOfAny("\\/".ToCharArray());
			string folderName = fileName.Substring(0, pos);
			string fileNameonly = fileName.Substring(pos + 1);

			await Task.Yield();
			

			using (var stream = new FileStream(fileName, overwrite ? FileMode.Create : FileMode.CreateNew))
			{
				byte[] data = Content;
				stream.Write(data, 0, data.Length);
			}
		}

		/// <summary>
		/// Needs only the header, so it also works after LoadHeaderAsync; the value may carry the
		/// trial notice appended in ParseHeader.
		/// </summary>
		public string Subject
		{
			get 
			{
				ParseHeader(true); 
				return m_subject;
			}
		}

		/// <summary>
		/// Built once from the From header and cached until the next load resets m_from.
		/// </summary>
		public MailAddress From
		{
			get 
			{
				ParseHeader(true);

				if (m_from == null)
				{
					m_from = new MailAddress(Headers.GetValueOfKey("From"));
					string name = "";
					string encodingUsed = "";
					// Only the display name is decoded here, with an empty default code page.
					m_from.Name = LicenseChecker.ConvertRFC2047ToString((ByteCursor)m_from.Name, "", ref name, ref encodingUsed);
				}

				return m_from;
			}
		}

		/// <summary>
		/// Only the first character of X-Priority counts: 0 to 2 give High, 4 to 9 give Low, and 3,
		/// a missing value or a non-digit gives Normal. For example '2 (High)' yields High.
		/// </summary>
		public MailPriority Priority
		{
			get 
			{
				ParseHeader(true);

				int nPriority = 3;

				try
				{
					string strPiro = this.m_Headers.GetValueOfKey("X-Priority");
					strPiro = strPiro.Trim();
					if (strPiro.Length == 0)
						return (MailPriority.Normal);

					nPriority = Int32.Parse(strPiro.Substring(0, 1));
				}
				catch (Exception)
				{
				}

				if (nPriority < 3)
					return (MailPriority.High);

				if (nPriority > 3)
					return (MailPriority.Low);

				return (MailPriority.Normal);
			}

		}

		public string TextBody
		{
			get 
			{
				ParseMail();
				return m_textBody; 
			}
		}

		public string HtmlBody
		{
			get
			{
				ParseMail();
				return m_htmlBody; 
			}
		}
		
		/// <summary>
		/// Falls back to a copy of From when Reply-To has no address; the result is cached until
		/// Load resets it, and the Headers access parses the header first.
		/// </summary>
		public MailAddress ReplyTo
		{
			get 
			{
				if (m_replyto == null)
				{
					m_replyto = new MailAddress(Headers.GetValueOfKey("Reply-To"));

					if (m_replyto.Address.Length <= 0)
					{
						m_replyto = From.Copy();
					}
					else
					{
						string name = "";
						string encodingUsed = "";
						m_replyto.Name = LicenseChecker.ConvertRFC2047ToString((ByteCursor)m_replyto.Name, "", ref name, ref encodingUsed);
					}
				}

				return m_replyto; 
			}
		}

		public AttachmentCollection Attachments
		{
			get 
			{
				ParseMail();
				return m_attachments; 
			}
		}

		/// <summary>
		/// Splits the HTML body into the new reply and the quoted original by walking items from
		/// HtmlGetTag. A BLOCKQUOTE tag or a run of 4 to 7 header-like lines (lines containing ':',
		/// such as From, Sent, To and Subject) marks where the original starts. Original true
		/// returns the part from that point on and false the part before it.
		/// </summary>
		public string GuessOriginalHtml(bool Original)
		{
			string htmlbody = HtmlBody;

			int nTmpPos = 0;
			int nLastPos = 0;
			string aTag = "";
			int nIndentStartPos = -1;
			string sTmp = "";
			int nContentLength = 0;

			while (LicenseChecker.HtmlGetTag(htmlbody, nLastPos, ref nTmpPos, ref nLastPos, ref aTag))
			{
				// A BLOCKQUOTE ends the scan at once, with the split at that tag.
				if (String.Compare(aTag, 0, "<BLOCKQUOTE", 0, "<BLOCKQUOTE".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					nIndentStartPos = nTmpPos;
					break;
				}
				else if (String.Compare(aTag, 0, "</style", 0, "</style".Length, StringComparison.OrdinalIgnoreCase) == 0
					|| String.Compare(aTag, 0, "</script", 0, "</script".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					// Text inside a style or script block is not counted; the split candidate
					// moves just past the block.
					sTmp = "";
					nContentLength = 0;
					nIndentStartPos = nLastPos;
				}
				else if (String.Compare(aTag, 0, "<br", 0, "<br".Length, StringComparison.OrdinalIgnoreCase) == 0
					|| String.Compare(aTag, 0, "</div", 0, "</div".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					// A line ends at <br or </div. Lines containing ':' add to the run; a line
					// without one after 4 to 7 such lines stops the scan with the split at the
					// start of that run, otherwise the count and the candidate are reset, and an
					// empty line puts the candidate right after it.
					if (sTmp.IndexOf(":") != -1)
						nContentLength++;
					else
					{
						// Example: four divs holding From:, Sent:, To: and Subject: lines followed
						// by a line without ':' bring the count to 4, and the split stays at the
						// div that opened the From: line.
						if (nContentLength >= 4 && nContentLength <= 7)
							break;

						nContentLength = 0;
						nIndentStartPos = -1;

						if (sTmp.Length == 0)
							nIndentStartPos = nLastPos;
					}

					sTmp = "";
				}
				else if (String.Compare(aTag, 0, "<", 0, "<".Length, StringComparison.OrdinalIgnoreCase) != 0)
				{
					// Items from HtmlGetTag that do not start with '<' are collected as the
					// current line's text.
					sTmp += aTag;
				}
				else
				{

					if (String.Compare(aTag, 0, "<div", 0, "<div".Length, StringComparison.OrdinalIgnoreCase) == 0
						|| String.Compare(aTag, 0, "<p", 0, "<p".Length, StringComparison.OrdinalIgnoreCase) == 0
						|| String.Compare(aTag, 0, "<o:p", 0, "<o:p".Length, StringComparison.OrdinalIgnoreCase) == 0
						)
					{
						// An opening div, p or o:p becomes the candidate only when none is
						// pending, so a run of header lines keeps the position of its first block.
						if (nIndentStartPos == -1)
							nIndentStartPos = nTmpPos;
					}

				}

				if (nLastPos >= htmlbody.Length - 1)
					break;

			}//while(GetTag())


			string strOriginalBody = htmlbody;
			string strDiscard = "";
			if (nIndentStartPos != -1)
			{
				strOriginalBody = htmlbody.Substring(0, nIndentStartPos);
				strDiscard = htmlbody.Substring(nIndentStartPos);
			}

			// With no split found, Original true returns an empty string and false returns the
			// whole body.
			if (Original)
				return strDiscard;

			return strOriginalBody;
		}

		/// <summary>
		/// Does the same for the plain body: a run of 4 to 7 consecutive lines containing ':' that
		/// is followed by a line without one marks where the quoted original starts, and longer
		/// runs are dropped. A run still open when the scan ends also sets the split, whatever its
		/// length.
		/// </summary>
		public String GuessOriginalText(bool Original)
		{
			string textBody = TextBody;

			int CurPos = -1;
			int LinePos = 0;
			int MatchColon = 0;
			int CurPosMatch = -1;

			while ((CurPos = textBody.IndexOf('\n', LinePos)) != -1)
			{
				CurPos++;

				string LineContent = textBody.Substring(LinePos, CurPos - LinePos);

				int TempPos = LinePos;

				LinePos = CurPos;
				// The line that reaches the last character of the text ends the scan without being
				// checked, so a trailing header line is never counted.
				if (LinePos >= textBody.Length - 1)
					break;

				if (LineContent.IndexOf(':') != -1)
				{
					if (MatchColon == 0)
						CurPosMatch = TempPos;

					MatchColon++;
				}
				else
				{
					//found header lines "From: ... Cc: ...", may contain x-headers
					if (MatchColon >= 4 && MatchColon <= 7)
						break;

					MatchColon = 0;

					CurPosMatch = -1;
				}

			}//while

			string TailText = textBody;
			string DiscardText = "";
			if (CurPosMatch != -1)
			{
				TailText = textBody.Substring(0, CurPosMatch);
				DiscardText = textBody.Substring(CurPosMatch);
			}

			if (Original)
				return DiscardText;

			return TailText;
		}

		/// <summary>
		/// Stores the array itself, not a copy, and resets every cached result; no parsing happens
		/// until a property is read.
		/// </summary>
		public void Load(byte[] data)
		{
			m_from = null;
			m_replyto = null;
			m_attachments.Clear();
			m_Headers.Clear();
			m_To.Clear();
			m_Cc.Clear();
			m_Bcc.Clear();
			m_subject = "";
			m_textBody = "";
			m_htmlBody = "";

			m_location = "";

			m_bloadbuffer = true;

			m_bheaderParsed = false;

			m_bparsed = false;

			m_declared_codepage = "";

			m_codepage = "utf-8";

			m_original_codepage = m_codepage;

			m_data = data;

			VerifyLicense();

		}

		public static Attachment[] ParseTNEF([In]byte[] data, [In]bool includeRTFBody)
		{
			TnefParser decoder = new TnefParser();
			return decoder.ParseTnef(data, includeRTFBody);
		}

		public static string RTFToHTML([In]byte[] data)
		{
			RtfToHtmlConverter rtfHtml = new RtfToHtmlConverter();
			return (rtfHtml.ConvertToHtml(data));
			
		}

		/// <summary>
		/// Builds iCalendar ATTENDEE lines for the calendar that TnefParser builds. For the two
		/// meeting-response class prefixes checked first it returns one line for the sender, with
		/// PARTSTAT TENTATIVE or DECLINED for the matching full class names and ACCEPTED for any
		/// other response; that line is not passed through EscapeVCalText. For other classes it
		/// emits one REQ-PARTICIPANT line per To, Cc and Bcc address, each escaped and simply
		/// concatenated.
		/// </summary>
		private string AddAttendeeInfo(string strMethod)
		{
			string sAttendee = "";	

			if (String.Compare(strMethod, 0, "IPM.Microsoft Schedule.MtgResp", 0, "IPM.Microsoft Schedule.MtgResp".Length, StringComparison.OrdinalIgnoreCase) == 0
				|| String.Compare(strMethod, 0, "IPM.Schedule.Meeting.Resp.", 0, "IPM.Schedule.Meeting.Resp.".Length, StringComparison.OrdinalIgnoreCase) == 0)
			{
				string strFromName = From.Name;
				string strFromAddress = From.Address;
				if (strFromName.Length == 0)
					strFromName = strFromAddress;

				string strToken = "ACCEPTED";

				if (String.Compare(strMethod, "IPM.Schedule.Meeting.Resp.Tent", StringComparison.OrdinalIgnoreCase) == 0
					|| String.Compare(strMethod, "IPM.Microsoft Schedule.MtgRespA", StringComparison.OrdinalIgnoreCase) == 0)
					strToken = "TENTATIVE";
				else if (String.Compare(strMethod, "IPM.Schedule.Meeting.Resp.Neg", StringComparison.OrdinalIgnoreCase) == 0
					|| String.Compare(strMethod, "IPM.Microsoft Schedule.MtgRespN", StringComparison.OrdinalIgnoreCase) == 0)
					strToken = "DECLINED";
								
				sAttendee = String.Format("ATTENDEE;PARTSTAT={0};CN={1}:MAILTO:{2}", strToken, strFromName, strFromAddress);
				return sAttendee;
			}

			int count = To.Length;
			for (int i = 0; i < count; i++)
			{
				string strName = To[i].Name;
				string strAddress = To[i].Address;
				if (strName.Length == 0)
					strName = strAddress;
	
				string sTmp = String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",strName,strAddress);

				sAttendee += MapiParser.EscapeVCalText(sTmp);
			}

			count = Cc.Length;
			for (int i = 0; i < count; i++)
			{
				string strName = Cc[i].Name;
				string strAddress = Cc[i].Address;
				if (strName.Length == 0)
					strName = strAddress;
	
				string sTmp = String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",strName,strAddress);
							
				sAttendee += MapiParser.EscapeVCalText(sTmp);
			}

			count = Bcc.Length;
			for (int i = 0; i < count; i++)
			{
				string strName = Bcc[i].Name;
				string strAddress = Bcc[i].Address;
				if (strName.Length == 0)
					strName = strAddress;

				string sTmp = String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",strName,strAddress);
								
				sAttendee += MapiParser.EscapeVCalText(sTmp);
			}
	
			return sAttendee;
		}
	
		/// <summary>
		/// Returns no ORGANIZER line when the meeting method is reply (ignoring case), otherwise
		/// one built from From, with the address used as the name when the name is empty.
		/// </summary>
		private string AddReplyToInfo(string strReplyType)
		{
			string strName = "";
			string strAddress = "";

			if (String.Compare(strReplyType, "reply", StringComparison.OrdinalIgnoreCase) == 0)
				return "";

			strName = From.Name;
			strAddress = From.Address;
			if (strName.Length == 0)
				strName = strAddress;

			return String.Format("ORGANIZER;CN={0}:MAILTO:{1}",strName,strAddress);
		}

		/// <summary>
		/// Rebuilds this message as new bytes from its parsed fields: From, To, Cc, Bcc, Subject
		/// and Date header lines, then a multipart/alternative with base64 text and HTML bodies,
		/// wrapped in multipart/related when any attachment has a Content-ID and in multipart/mixed
		/// when any has none. Headers other than these are not carried over.
		/// </summary>
		private byte[] CreateMsgEml()
		{
			System.Text.StringBuilder sb = new System.Text.StringBuilder();
			sb.Append("From: ");
			sb.Append(From.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
			sb.Append("\r\n");

			// m_To, m_Cc and m_Bcc are read directly; the From access above has already run
			// ParseHeader, which fills them.
			int count = m_To.Count;
			string strTo = "";
			for (int i = 0; i < count; i++)
			{
				strTo += m_To[i].ToEncodedString(TransferEncoding.EncodingAuto, "utf-8");
				strTo += ",\r\n\t";
			}

			// Trim removes the separator after the last address; it also strips these characters
			// from the start of the list.
			strTo = strTo.Trim(",\r\n\t".ToCharArray());
			if (strTo.Length > 0)
			{
				sb.Append("To: ");
				sb.Append(strTo);
				sb.Append("\r\n");
			}

			count = m_Cc.Count;
			strTo = "";

			for (int i = 0; i < count; i++)
			{
				strTo += m_Cc[i].ToEncodedString(TransferEncoding.EncodingAuto, "utf-8");
				strTo += ",\r\n\t";
			}

			strTo = strTo.Trim(",\r\n\t".ToCharArray());
			if (strTo.Length > 0)
			{
				sb.Append("Cc: ");
				sb.Append(strTo);
				sb.Append("\r\n");
			}

			count = m_Bcc.Count;
			strTo = "";

			for (int i = 0; i < count; i++)
			{
				strTo += m_Bcc[i].ToEncodedString(TransferEncoding.EncodingAuto, "utf-8");
				strTo += ",\r\n\t";
			}

			strTo = strTo.Trim(",\r\n\t ".ToCharArray());
			if (strTo.Length > 0)
			{
				sb.Append("Bcc: ");
				sb.Append(strTo);
				sb.Append("\r\n");
			}

			sb.Append("Subject: ");
			// m_subject may include the trial notice added during parsing, which is written into
			// the rebuilt message.
			string subject = LicenseChecker.EscapeStringForRFC2047(this.m_subject, "utf-8", TransferEncoding.EncodingAuto);
			subject = subject.Trim(" \r\n\t".ToCharArray());
			sb.Append(subject);
			sb.Append("\r\n");

			//Write Date: Wed, 26 Jun 2002 16:10:11 +0300
			DateTimeOffset sentdate = this.SentDate;

			sb.Append("Date: ");
			
			System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en-US");
			// zzz produces an offset with a colon such as +05:30; removing the character three
			// from the end gives the header form +0530.
			string strDate = sentdate.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", provider);
			strDate = strDate.Remove(strDate.Length - 3, 1);

			sb.Append(strDate);
			sb.Append("\r\n");

			sb.Append("MIME-Version: 1.0\r\n");

			// Reading HtmlBody runs ParseMail, which fills m_attachments before the loop below
			// reads it.
			string sHTML = this.HtmlBody;

			string sText = this.TextBody;
			
			bool bContentIDExist = false;
			bool bAttachmentExist = false;

			AttachmentCollection attachments = new AttachmentCollection();

			for (int i = 0; i < this.m_attachments.Count; i++)
			{
				Attachment att = m_attachments[i];
				// Parts with a Content-ID go into multipart/related beside the bodies; all others
				// go into the outer multipart/mixed.
				if (att.ContentID.Length > 0)
				{
					//embeded attachment
					bContentIDExist = true;
				}
				else
				{
					bAttachmentExist = true;
				}

				attachments.Add(att);
			}

			// A text-only message gets an HTML body with < and > escaped and a <br> after each
			// newline, and an HTML-only one gets text from HtmlToText. Both bodies are always
			// written, so multipart/alternative is always the innermost level.
			if (sHTML.Length == 0 && sText.Length > 0)
			{
				//only TEXT to HTML body
				sHTML = sText.Replace(">", "&gt;");
				sHTML = sHTML.Replace("<", "&lt;");
				sHTML = sHTML.Replace("\n", "\n<br>");
			}
			else if (sHTML.Length == 0)
			{
				sHTML = "\r\n";
			}

			if (sText.Length == 0)
			{
				sText = HtmlToText(sHTML);
			}

			if (sText.Length == 0)
				sText = "\r\n";

			// Base64 output is ASCII, so decoding it as UTF-8 appends it unchanged; its alphabet
			// has no '-', so an encoded body can never contain a boundary line.
			byte[] bodyText = LicenseChecker.EncodeBase64(System.Text.Encoding.UTF8.GetBytes(sText), LicenseChecker.RFC2045CharMaxLineLength, "\r\n");
			byte[] bodyHTML = LicenseChecker.EncodeBase64(System.Text.Encoding.UTF8.GetBytes(sHTML), LicenseChecker.RFC2045CharMaxLineLength, "\r\n");
			string strBoundary1 = System.Guid.NewGuid().ToString();

			System.Text.StringBuilder message = new System.Text.StringBuilder();

			message.Append("Content-Type: multipart/alternative;\r\n\tboundary=\"");
			message.Append(strBoundary1);
			message.Append("\"\r\n");
			message.Append("\r\n");


			message.Append("--");
			message.Append(strBoundary1);
			message.Append("\r\n");

			message.Append("Content-Type: text/plain; charset=\"utf-8\"\r\n");
			message.Append("Content-Transfer-Encoding: base64\r\n\r\n");
			message.Append(System.Text.Encoding.UTF8.GetString(bodyText, 0, bodyText.Length));
			message.Append("\r\n");

			message.Append("--");
			message.Append(strBoundary1);
			message.Append("\r\n");

			message.Append("Content-Type: text/html; charset=\"utf-8\"\r\n");
			message.Append("Content-Transfer-Encoding: base64\r\n\r\n");
			message.Append(System.Text.Encoding.UTF8.GetString(bodyHTML, 0, bodyHTML.Length));
			message.Append("\r\n");

			message.Append("--");
			message.Append(strBoundary1);
			message.Append("--\r\n");

			System.Text.StringBuilder message1 = new System.Text.StringBuilder();

			// Nesting is mixed, then related, then alternative, each outer level added only when
			// that kind of attachment exists.
			if (bContentIDExist)
			{
				string strBoundary = System.Guid.NewGuid().ToString();
				message1.Append("Content-Type: multipart/related;\r\n\tboundary=\"");
				message1.Append(strBoundary);
				message1.Append("\"\r\n");
				message1.Append("\r\n");


				message1.Append("--");
				message1.Append(strBoundary);
				message1.Append("\r\n");

				message1.Append(message);

				count = attachments.Count;

				for (int i = 0; i < count; i++)
				{
					Attachment att = attachments[i];
					if (att.ContentID.Length > 0)
					{
						message1.Append("--");
						message1.Append(strBoundary);
						message1.Append("\r\n");

						message1.Append(att.ToBase64EncodedContent());
						message1.Append("\r\n");
					}

				}


				message1.Append("--");
				message1.Append(strBoundary);
				message1.Append("--\r\n");

			}
			else
			{
				message1 = message;
			}

			System.Text.StringBuilder message2 = new System.Text.StringBuilder();

			if (bAttachmentExist)
			{
				string strBoundary = System.Guid.NewGuid().ToString();
				message2.Append("Content-Type: multipart/mixed;\r\n\tboundary=\"");
				message2.Append(strBoundary);
				message2.Append("\"\r\n");
				message2.Append("\r\n");

				
				message2.Append("--");
				message2.Append(strBoundary);
				message2.Append("\r\n");

				message2.Append(message1);

				count = attachments.Count;

				for (int i = 0; i < count; i++)
				{
					Attachment att = attachments[i];
					if (att.ContentID.Length == 0)
					{
						// A TNEF attachment is not copied as it is: TNEFToMail expands it into a
						// message/rfc822 part with its own headers and bodies.
						if (String.Compare(att.ContentType, "application/ms-tnef", StringComparison.OrdinalIgnoreCase) != 0)
						{
							message2.Append("--");
							message2.Append(strBoundary);
							message2.Append("\r\n");

							message2.Append(att.ToBase64EncodedContent());
							message2.Append("\r\n");
						}
						else
						{
							byte[] text = this.TNEFToMail(att.Content, true, true);

							message2.Append("--");
							message2.Append(strBoundary);
							message2.Append("\r\n");
							message2.Append(System.Text.Encoding.UTF8.GetString(text, 0, text.Length));
							message2.Append("\r\n");
						}
					}

				}

				message2.Append("--");
				message2.Append(strBoundary);
				message2.Append("--\r\n");
				
			}
			else
			{
				message2 = message1;
			}

			sb.Append(message2);

			return (System.Text.Encoding.UTF8.GetBytes(sb.ToString()));
		}

		#region Compatible Outlook TNEF (winmail.dat) Processor

		/// <summary>
		/// Turns TNEF bytes into MIME message text. The parser's parts are sorted into an HTML body
		/// (from .htm or converted .rtf parts), a text body (from Read Receipt.txt) and
		/// attachments, and the bodies are nested as in CreateMsgEml, with an extra text/calendar
		/// alternative when the parser built calendar text and a vCard attachment for contact
		/// items. withHeaders false returns only the MIME structure without the
		/// From-to-MIME-Version lines; asAttachment true wraps the result in a message/rfc822 part.
		/// </summary>
		private byte[] TNEFToMail(byte[] data, bool asAttachment, bool withHeaders)
		{

			TnefParser decoder = new TnefParser();

			Attachment[] stTNEFHeaders = decoder.ParseTnef(data, true);

			// Both lines are set before BuildCalendar runs; AddAttendeeInfo and AddReplyToInfo
			// read this message's own From and recipient lists, not the TNEF ones.
			decoder.attendeeLines = AddAttendeeInfo(decoder.messageClass);

			decoder.organizerLine = AddReplyToInfo(decoder.GetMeetingMethod());

			decoder.BuildCalendar();

			System.Text.StringBuilder sb = new System.Text.StringBuilder();

			sb.Append("From: ");
			sb.Append(new MailAddress(decoder.organizerName, decoder.organizerAddress).ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
			sb.Append("\r\n");

			int count = decoder.toRecipients.Count;
			string strTo = "";
			for (int i = 0; i < count; i++)
			{
				strTo += decoder.toRecipients[i].ToEncodedString(TransferEncoding.EncodingAuto, "utf-8");
				strTo += ",\r\n\t";
			}

			strTo = strTo.Trim(",\r\n\t".ToCharArray());
			if (strTo.Length > 0)
			{
				sb.Append("To: ");
				sb.Append(strTo);
				sb.Append("\r\n");
			}

			count = decoder.ccRecipients.Count;
			strTo = "";

			for (int i = 0; i < count; i++)
			{
				strTo += decoder.ccRecipients[i].ToEncodedString(TransferEncoding.EncodingAuto, "utf-8");
				strTo += ",\r\n\t";
			}

			strTo = strTo.Trim(",\r\n\t".ToCharArray());
			if (strTo.Length > 0)
			{
				sb.Append("Cc: ");
				sb.Append(strTo);
				sb.Append("\r\n");
			}

			count = decoder.bccRecipients.Count;
			strTo = "";

			for (int i = 0; i < count; i++)
			{
				strTo += decoder.bccRecipients[i].ToEncodedString(TransferEncoding.EncodingAuto, "utf-8");
				strTo += ",\r\n\t";
			}

			strTo = strTo.Trim(",\r\n\t ".ToCharArray());
			if (strTo.Length > 0)
			{
				sb.Append("Bcc: ");
				sb.Append(strTo);
				sb.Append("\r\n");
			}

			sb.Append("Subject: ");
			// The Subject line is filled from decoder.sender and the Message-ID from
			// decoder.subjectText.
			string subject = LicenseChecker.EscapeStringForRFC2047(decoder.sender, "utf-8", TransferEncoding.EncodingAuto);
			subject = subject.Trim(" \r\n\t".ToCharArray());
			sb.Append(subject);
			sb.Append("\r\n");

			if (decoder.subjectText.Length > 0)
			{
				sb.Append("Message-ID: <");
				sb.Append(decoder.subjectText);
				sb.Append(">\r\n");
			}

			//Write Date: Wed, 26 Jun 2002 16:10:11 +0300
			DateTime sentdate = DateTime.Now;

			// SecondHeader is used when its Year is set, then FirstHeader, otherwise the current
			// time. The parts form an Unspecified-kind DateTime, which ToLocalTime treats as UTC.
			if (decoder.SecondHeader.Year != 0)
				sentdate = new DateTime((int)decoder.SecondHeader.Year,
					(int)decoder.SecondHeader.Month,
					(int)decoder.SecondHeader.Day,
					(int)decoder.SecondHeader.Hour,
					(int)decoder.SecondHeader.Minute,
					(int)decoder.SecondHeader.Second).ToLocalTime();
			else if (decoder.FirstHeader.Year != 0)
				sentdate = new DateTime((int)decoder.FirstHeader.Year,
					(int)decoder.FirstHeader.Month,
					(int)decoder.FirstHeader.Day,
					(int)decoder.FirstHeader.Hour,
					(int)decoder.FirstHeader.Minute,
					(int)decoder.FirstHeader.Second).ToLocalTime();

			sb.Append("Date: ");

			System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en-US");
			string strDate = sentdate.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", provider);
			strDate = strDate.Remove(strDate.Length - 3, 1);

			sb.Append(strDate);
			sb.Append("\r\n");

			sb.Append("MIME-Version: 1.0\r\n");

			string orgHTML = "";
			string orgText = "";

			bool bContentIDExist = false;
			bool bAttachmentExist = false;

			AttachmentCollection attachments = new AttachmentCollection();

			for (int i = 0; i < stTNEFHeaders.Length; i++)
			{
				Attachment header = stTNEFHeaders[i];
				// Parts whose names start with neither BODY00 nor Read Receipt.txt are
				// attachments; the others are body candidates.
				if (String.Compare(header.Name, 0, "BODY00", 0, "BODY00".Length, StringComparison.OrdinalIgnoreCase) != 0
						&& String.Compare(header.Name, 0, "Read Receipt.txt", 0, "Read Receipt.txt".Length, StringComparison.OrdinalIgnoreCase) != 0)
				{
					if (header.ContentID.Length > 0)
					{
						//embeded attachment
						bContentIDExist = true;
					}
					else
					{
						bAttachmentExist = true;
					}

					attachments.Add(header);
					continue;
				}


				// Names reaching this line start with one of those two prefixes, so they are long
				// enough for this Substring.
				string sLastFour = header.Name.Substring(header.Name.Length - 4);

				// An .htm body is decoded with its declared charset, falling back to UTF-8 when
				// GetEncoding rejects it; a later body part overwrites an earlier one.
				if (String.Compare(sLastFour, ".htm", StringComparison.OrdinalIgnoreCase) == 0)
				{
					Encoding encoding = Encoding.UTF8;

					try
					{
						encoding = Encoding.GetEncoding(header.Charset);

					}
					catch (Exception) //STANDARD CHARSET
					{
					}
					byte[] text = header.Content;
					orgHTML = encoding.GetString(text, 0, text.Length);
					continue;
				}

				if (String.Compare(sLastFour, ".rtf", StringComparison.OrdinalIgnoreCase) == 0)
				{
					RtfToHtmlConverter rtfHtml = new RtfToHtmlConverter();
					orgHTML = rtfHtml.ConvertToHtml(header.Content);
					continue;
				}

				// Read Receipt.txt is read as UTF-8 text; a BODY00 part that is neither .htm nor
				// .rtf falls through and becomes an attachment.
				if (String.Compare(header.Name, 0, "Read Receipt.txt", 0, "Read Receipt.txt".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					byte[] text = header.Content;
					orgText = Encoding.UTF8.GetString(text, 0, text.Length);
					continue;
				}

				if (header.ContentID.Length > 0)
				{
					//embeded attachment
					bContentIDExist = true;
				}
				else
				{
					bAttachmentExist = true;
				}

				attachments.Add(header);

			}

			if (orgHTML.Length == 0 && orgText.Length > 0)
			{
				//only TEXT to HTML body
				orgHTML = orgText.Replace(">", "&gt;");
				orgHTML = orgHTML.Replace("<", "&lt;");
				orgHTML = orgHTML.Replace("\n", "\n<br>");
			}
			else if (orgHTML.Length == 0)
			{
				orgHTML = "\r\n";
			}

			if (orgText.Length == 0)
			{
				orgText = HtmlToText(orgHTML);
			}

			if (orgText.Length == 0)
				orgText = "\r\n";

			string ContactCard = "";
			// For contact items the vCard is built from the body text and added as an extra .vcf
			// attachment, which forces the multipart/mixed level.
			if (String.Compare(decoder.messageClass, "IPM.Contact", StringComparison.OrdinalIgnoreCase) == 0)
			{
				ContactCard = decoder.BuildVCard(orgText);
			}

			byte[] bodyText = LicenseChecker.EncodeBase64(System.Text.Encoding.UTF8.GetBytes(orgText), LicenseChecker.RFC2045CharMaxLineLength, "\r\n");
			byte[] bodyHTML = LicenseChecker.EncodeBase64(System.Text.Encoding.UTF8.GetBytes(orgHTML), LicenseChecker.RFC2045CharMaxLineLength, "\r\n");
			string strBoundary1 = System.Guid.NewGuid().ToString();

			System.Text.StringBuilder message = new System.Text.StringBuilder();

			message.Append("Content-Type: multipart/alternative;\r\n\tboundary=\"");
			message.Append(strBoundary1);
			message.Append("\"\r\n");
			message.Append("\r\n");

			message.Append("--");
			message.Append(strBoundary1);
			message.Append("\r\n");

			message.Append("Content-Type: text/plain; charset=\"utf-8\"\r\n");
			message.Append("Content-Transfer-Encoding: base64\r\n\r\n");
			message.Append(System.Text.Encoding.UTF8.GetString(bodyText, 0, bodyText.Length));
			message.Append("\r\n");

			message.Append("--");
			message.Append(strBoundary1);
			message.Append("\r\n");

			message.Append("Content-Type: text/html; charset=\"utf-8\"\r\n");
			message.Append("Content-Transfer-Encoding: base64\r\n\r\n");
			message.Append(System.Text.Encoding.UTF8.GetString(bodyHTML, 0, bodyHTML.Length));
			message.Append("\r\n");

			// Calendar text, when BuildCalendar produced any, becomes a third alternative carrying
			// the meeting method parameter.
			if (decoder.calendarText.Length > 0)
			{
				message.Append("\r\n");
				message.Append("--");
				message.Append(strBoundary1);
				message.Append("\r\n");

				message.Append("Content-Type: text/calendar; charset=\"utf-8\"; method=");
				message.Append(decoder.GetMeetingMethod());
				message.Append("\r\n");

				message.Append("Content-Transfer-Encoding: base64\r\n\r\n");

				byte[] bodyCalendar = LicenseChecker.EncodeBase64(System.Text.Encoding.UTF8.GetBytes(decoder.calendarText), LicenseChecker.RFC2045CharMaxLineLength, "\r\n");

				message.Append(System.Text.Encoding.UTF8.GetString(bodyCalendar, 0, bodyCalendar.Length));
				message.Append("\r\n");
			}

			message.Append("--");
			message.Append(strBoundary1);
			message.Append("--\r\n");

			System.Text.StringBuilder message1 = new System.Text.StringBuilder();

			if (bContentIDExist)
			{
				string strBoundary = System.Guid.NewGuid().ToString();
				message1.Append("Content-Type: multipart/related;\r\n\tboundary=\"");
				message1.Append(strBoundary);
				message1.Append("\"\r\n");
				message1.Append("\r\n");

				message1.Append("--");
				message1.Append(strBoundary);
				message1.Append("\r\n");

				message1.Append(message);

				count = attachments.Count;

				for (int i = 0; i < count; i++)
				{
					Attachment att = attachments[i];
					if (att.ContentID.Length > 0)
					{
						message1.Append("--");
						message1.Append(strBoundary);
						message1.Append("\r\n");

						message1.Append(att.ToBase64EncodedContent());
						message1.Append("\r\n");
					}

				}

				message1.Append("--");
				message1.Append(strBoundary);
				message1.Append("--\r\n");

			}
			else
			{
				message1 = message;
			}

			System.Text.StringBuilder message2 = new System.Text.StringBuilder();

			if (bAttachmentExist || ContactCard.Length > 0)
			{
				string strBoundary = System.Guid.NewGuid().ToString();
				message2.Append("Content-Type: multipart/mixed;\r\n\tboundary=\"");
				message2.Append(strBoundary);
				message2.Append("\"\r\n");
				message2.Append("\r\n");

				message2.Append("--");
				message2.Append(strBoundary);
				message2.Append("\r\n");

				message2.Append(message1);

				count = attachments.Count;

				for (int i = 0; i < count; i++)
				{
					Attachment att = attachments[i];
					if (att.ContentID.Length == 0)
					{
						if (String.Compare(att.ContentType, "application/ms-tnef", StringComparison.OrdinalIgnoreCase) != 0)
						{
							message2.Append("--");
							message2.Append(strBoundary);
							message2.Append("\r\n");

							message2.Append(att.ToBase64EncodedContent());
							message2.Append("\r\n");
						}
						else  //embedded TNEF message
						{
							// Nested TNEF attachments recurse into this method and come back as
							// message/rfc822 parts.
							byte[] text = this.TNEFToMail(att.Content, true, true);

							message2.Append("--");
							message2.Append(strBoundary);
							message2.Append("\r\n");
							message2.Append(System.Text.Encoding.UTF8.GetString(text, 0, text.Length));
							message2.Append("\r\n");

						}
					}

				}

				if (ContactCard.Length > 0)
				{
					message2.Append("--");
					message2.Append(strBoundary);
					message2.Append("\r\n");

					string filename = String.Format("{0}.vcf", decoder.sender);
					if (filename.Length > 0)
					{
						message2.Append(String.Format("Content-Type: text/vcard; charset=\"utf-8\";\r\n\tname=\"{0}\"\r\n", LicenseChecker.EscapeStringForRFC2047(filename, "utf-8", TransferEncoding.EncodingAuto)));
					}
					else { message2.Append("Content-Type: text/vcard; charset=\"utf-8\"\r\n"); }


					if (filename.Length > 0)
					{
						message2.Append("Content-Disposition: attachment;\r\n\t");
						message2.Append(String.Format("filename=\"{0}\"\r\n", LicenseChecker.EscapeStringForRFC2047(filename, "utf-8", TransferEncoding.EncodingAuto)));

					}

					message2.Append("Content-Transfer-Encoding: base64\r\n\r\n");
					byte[] bodyCardAtt = LicenseChecker.EncodeBase64(System.Text.Encoding.UTF8.GetBytes(ContactCard), LicenseChecker.RFC2045CharMaxLineLength, "\r\n");
					message2.Append(System.Text.Encoding.UTF8.GetString(bodyCardAtt, 0, bodyCardAtt.Length));
					message2.Append("\r\n");
				}

				message2.Append("--");
				message2.Append(strBoundary);
				message2.Append("--\r\n");

			}
			else
			{
				message2 = message1;
			}

			// Without headers only the MIME structure is kept and the header lines built above are
			// dropped; DecodeTNEF relies on this to keep the outer message's own headers.
			if (withHeaders == false)
			{
				sb = message2;
			}
			else
			{
				sb.Append(message2);
			}

			//output eml
			if (!asAttachment)
				return System.Text.Encoding.UTF8.GetBytes(sb.ToString());

			// The attachment wrapper is named after decoder.sender plus .eml, or unknown.eml when
			// that is empty.
			System.Text.StringBuilder sb1 = new System.Text.StringBuilder();

			sb1.Append("Content-Type: message/rfc822;\r\n\tname=\"");
			string filename1 = decoder.sender;
			if (filename1.Length == 0)
				filename1 = "unknown.eml";
			else
				filename1 += ".eml";

			sb1.Append(LicenseChecker.EscapeStringForRFC2047(filename1, "utf-8", TransferEncoding.EncodingAuto));
			sb1.Append("\"\r\n");

			sb1.Append("Content-Transfer-Encoding: 8bit\r\n");
			sb1.Append("Content-Disposition: attachment;\r\n\tfilename=\"");
			sb1.Append(LicenseChecker.EscapeStringForRFC2047(filename1, "utf-8", TransferEncoding.EncodingAuto));
			sb1.Append("\"\r\n");
			sb1.Append("\r\n");

			sb1.Append(sb);

			return System.Text.Encoding.UTF8.GetBytes(sb1.ToString());


		}

		// A mail under the same licence code, for a message carried inside this one.
		internal Mail CreateChildMail()
		{
			return new Mail(m_licenseCode);
		}

		/// <summary>
		/// Builds a standalone message from TNEF bytes and loads it into a new Mail with the same
		/// licence code; this instance is left unchanged.
		/// </summary>
		public Mail TNEFToMail(byte[] data)
		{
			byte[] msg = TNEFToMail(data, false, true);

			Mail mail = new Mail(m_licenseCode);

			mail.Load(msg);

			return mail;
		}

		#endregion

		/// <summary>
		/// Rebuilds the message from its parsed fields through CreateMsgEml and reloads it; headers
		/// other than From, To, Cc, Bcc, Subject and Date are lost, and attachments are re-emitted
		/// through ToBase64EncodedContent.
		/// </summary>
		public void Update()
		{
			byte[] msg = CreateMsgEml();

			Load(msg);
		}

		/// <summary>
		/// Acts only when the first attachment is application/ms-tnef and is either named
		/// winmail.dat or the only attachment. The TNEF content becomes the new MIME body, the
		/// outer Content-Type, Content-Transfer-Encoding and Content-Disposition headers are
		/// removed, the remaining headers are written in front of the new body, and the result is
		/// reloaded.
		/// </summary>
		public void DecodeTNEF()
		{

			AttachmentCollection headers = this.Attachments;

			if (headers.Length == 0)
				return;

			//the TNEF should be attachment 1
			Attachment header = m_attachments[0];

			if (String.Compare(header.ContentType, "application/ms-tnef", StringComparison.OrdinalIgnoreCase) != 0)
				return;

			if (String.Compare(header.Name, "winmail.dat", StringComparison.OrdinalIgnoreCase) != 0)
			{
				if (headers.Length > 1)
					return;
			}

			byte[] msg = TNEFToMail(header.Content, false, false);

			//Reuse current header object
			m_Headers.RemoveKey("Content-Type");

			m_Headers.RemoveKey("Content-Transfer-Encoding");

			m_Headers.RemoveKey("Content-Disposition");

			byte[] header1 = System.Text.Encoding.UTF8.GetBytes(m_Headers.ToString());

			byte[] mail1 = new byte[msg.Length + header1.Length];

			Buffer.BlockCopy(header1, 0, mail1, 0, header1.Length);

			Buffer.BlockCopy(msg, 0, mail1, header1.Length, msg.Length);

			Load(mail1);
		}

		public static string EncodeFileName([In]string fileName, [In]string charset, [In]TransferEncoding encodingType)
		{
			return LicenseChecker.EscapeStringForRFC2047(fileName, charset, encodingType);
		}

		public static byte[] EncodeBase64([In]byte[] dataToEncode, [In]Int32 numberToBreak, [In]string breaker)
		{
			return LicenseChecker.EncodeBase64(dataToEncode, numberToBreak, breaker);
		}

		public static string GetContentTypebyFileName([In]string fileName)
		{
			return LicenseChecker.GetContentTypebyFileName(fileName);	
		}

		public Task LoadHeaderAsync(string fileName)
		{
			return LoadAsyncInternal(fileName, true);
		}

		/// <summary>
		/// Reads a file into the buffer, whole or, when bHeaderOnly is set and the file has at
		/// least 8192 bytes, only the header found in its first 8192 bytes. Relative names without
		/// ':' become ms-appx URIs and, like any name starting with ms-, are resolved under
		/// AppContext.BaseDirectory; other names only have their separators normalised. The whole
		/// file is read from disk in both cases.
		/// </summary>
		private async Task LoadAsyncInternal(string fileName, bool bHeaderOnly)
		{
			m_from = null;
			m_replyto = null;
			m_attachments.Clear();
			m_Headers.Clear();
			m_To.Clear();
			m_Cc.Clear();
			m_Bcc.Clear();
			m_subject = "";
			m_textBody = "";
			m_htmlBody = "";

			m_location = "";
			m_bloadbuffer = false;

			m_bheaderParsed = false;

			m_bparsed = false;

			m_declared_codepage = "";

			m_codepage = "utf-8";

			m_original_codepage = m_codepage;

			if ((fileName.IndexOf(":") == -1) && fileName.Length > 0 && !Path.IsPathRooted(fileName))
			{
				if (fileName[0] == '/')
					fileName = String.Concat("ms-appx://", fileName);
				else
					fileName = String.Concat("ms-appx:///", fileName);
			}

			string storageFile = null;

			if (String.Compare(fileName, 0, "ms-", 0, "ms-".Length, StringComparison.OrdinalIgnoreCase) == 0)
			{
				fileName = fileName.Replace('\\', '/');
				storageFile = Path.Combine(AppContext.BaseDirectory, new Uri(fileName).AbsolutePath.TrimStart('/'));
			}
			else
			{
				fileName = fileName.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar);
				storageFile = fileName;
			}

			var buffer = await File.ReadAllBytesAsync(storageFile);
			var reader = new MemoryStream(buffer);
			// Files under 8192 bytes are always loaded whole, so a header-only load never cuts a
			// small file.
			if (buffer.Length < 8192u)
				bHeaderOnly = false;

			m_location = fileName;

			if (bHeaderOnly)
			{
				byte[] data = new byte[8192];
				reader.Read(data, 0, data.Length);
				reader.Dispose();

				ByteCursor mimedata = (ByteCursor)data;
				// The cut is at the header end; when none is found in the first 8192 bytes, all of
				// them are kept and the header may be incomplete.
				mimedata = mimedata.FindNextLineLenient();
				if (mimedata != null)
				{
					//keep the header part only
					m_data = new byte[mimedata.Position];	

					Buffer.BlockCopy(data, 0, m_data, 0, mimedata.Position);
				}
				else
				{
					m_data = data;
				}

				// With m_bloadbuffer false and m_location set, ParseMail throws, so only header
				// properties work after this load.
				m_bloadbuffer = false;
				
			}
			else
			{
				byte[] data = new byte[(int)buffer.Length];
				reader.Read(data, 0, data.Length);
				reader.Dispose();

				m_data = data;

				m_location = fileName;
				m_bloadbuffer = true;
			}
		}

		public Task LoadAsync(string fileName)
		{
			return LoadAsyncInternal(fileName, false);		
		}

		public HeaderCollection Headers
		{
			get 
			{
				ParseHeader(true);
				return m_Headers;
			}
		}

		/// <summary>
		/// Finds the first line of src that starts with subhead (ignoring case), drops subhead plus
		/// one more character, and joins the following space- or tab-indented lines with single
		/// spaces. Most callers pass names without a colon, so the extra character is the ':'; with
		/// 'Action:' it is the space after it. Example: 'Status: 5.1.1' with subhead Status gives
		/// 5.1.1. The prefix match also accepts longer field names that begin with subhead.
		/// </summary>
		static private string GetfirstHeaderValue(string subhead, string src)
		{
			if (subhead.Length == 0 || src.Length == 0)
				return "";

			string[] lines = src.Split('\n');
			StringBuilder result;

			result = new StringBuilder();
			bool nMatch = false;

			for (int i = 0; i < lines.Length; i++)
			{
				string aLine = lines[i];
				if (!nMatch)
				{
					int nRes = String.Compare(aLine, 0, subhead, 0, subhead.Length, StringComparison.OrdinalIgnoreCase);
					if (nRes == 0)
					{

						result.Append(aLine.Substring(subhead.Length + 1).Trim());
						nMatch = true;
					}
				}
				else if (aLine.Length <= 0 || (aLine[0] != ' ' && aLine[0] != '\t'))
				{
					break;
				}
				else
				{
					aLine = aLine.Trim();

					if (result.Length > 0)
						result.Append(' ');

					result.Append(aLine);
				}
			}

			return result.ToString();
		}

		public HeaderCollection BodyHeaders
		{
			get 
			{
				ParseMail();
				return this.m_bodyHeaders;
			}
		}

		/// <summary>
		/// Fills a MailReport from a delivery or read report and throws when IsReport is false. The
		/// report type comes from the top Content-Type or from the first attachment's Action field,
		/// the original headers from GetReportOriginalHeaders, and the detail fields from the first
		/// delivery-status or disposition-notification part; without such a part, failure details
		/// and a status code are taken from the body text.
		/// </summary>
		public MailReport GetReport()
		{
			if (IsReport == false)
				throw new Exception("This email is not a delivery report!");

			MailReport report = new MailReport();
			string str_type = this.Headers.GetValueOfKey("Content-Type").ToLower();

			AttachmentCollection stAttachments = this.Attachments;

			if (str_type.IndexOf("report") != -1)
			{
				HeaderItem reportheader = new HeaderItem("Content-Type", str_type);
				// report-type=disposition-notification marks a read receipt; otherwise an Action
				// of delivered, relayed or expanded in the first attachment marks a delivery
				// receipt, and anything else keeps MailReport's default type.
				if (String.Compare(reportheader.SubValue("report-type"), "disposition-notification", StringComparison.OrdinalIgnoreCase) == 0)
				{
					report.reportType = DeliveryReportType.ReadReceipt;
					report.code = "200";
				}
				else if (stAttachments.Length > 0)
				{
					string strAction = "";
					byte[] report1 = stAttachments[0].Content;
					strAction = System.Text.Encoding.UTF8.GetString(report1, 0, report1.Length);
		
					string strDeliveryAction = GetfirstHeaderValue("Action:", strAction);
					if (String.Compare(strDeliveryAction, "delivered", StringComparison.OrdinalIgnoreCase)== 0
							|| String.Compare(strDeliveryAction, "relayed", StringComparison.OrdinalIgnoreCase)== 0
							|| String.Compare(strDeliveryAction, "expanded", StringComparison.OrdinalIgnoreCase)== 0)
					{
						report.reportType = DeliveryReportType.DeliveryReceipt;
						report.code = "200";
					}
								
				}
			}

			report.originalHeaders = GetReportOriginalHeaders();

			string strSubject = report.OriginalHeaders.GetValueOfKey("Subject");
			// Only subjects containing the encoded-word end '?=' are decoded, using the current
			// code page.
			if (strSubject.IndexOf("?=")!=-1)
			{
				string lang = "";
				string encoding = "";
				strSubject = LicenseChecker.ConvertRFC2047ToString((ByteCursor)strSubject, m_codepage, ref lang, ref encoding);
			}
			
			report.subject = strSubject;

			if (m_To.Count > 0)
			{
				MailAddress to = m_To[0];
				report.recipient = to.Address;
			}

			// The default description is the address-like token found in the body; a usable
			// Original-Recipient below replaces it.
			report.description = GetRecipient(this.TextBody);

			Attachment report0 = null;

			for (int i = 0; i < stAttachments.Length; i++)
			{
				string str_type1 = stAttachments[i].Headers.GetValueOfKey("Content-Type");
				
				if (String.Compare(str_type1, 0, "message/delivery-status", 0, "message/delivery-status".Length, StringComparison.OrdinalIgnoreCase)== 0
					||(String.Compare(str_type1, 0, "message/disposition-notification", 0, "message/disposition-notification".Length, StringComparison.OrdinalIgnoreCase)== 0))
				{
					report0 = stAttachments[i];
					break;
				}
			}

			// When a status part is found, the method returns from inside this branch, so the code
			// assignment at the end is skipped and code stays as set above.
			if (report0 != null)
			{
				string strContents = "";
				byte[] data = report0.Content;
				strContents = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);

				report.messageID = GetfirstHeaderValue("Original-Message-ID", strContents);
				if (report.messageID.Length == 0)
					report.messageID = report.originalHeaders.GetValueOfKey("Message-ID");

				report.reportingMTA = GetfirstHeaderValue("Reporting-MTA", strContents);
				if (report.reportingMTA.Length == 0)
					report.reportingMTA = GetfirstHeaderValue("Reporting-UA", strContents);

				string strRecipient = GetfirstHeaderValue("Original-Recipient", strContents);

				if (strRecipient.Length > 0)
				{
					int nTempPos = strRecipient.IndexOf(";");

					// A value such as 'rfc822; name' keeps the part after ';' without angle
					// brackets; a value with no ';' or nothing after it is discarded.
					if (nTempPos != -1 && nTempPos < strRecipient.Length - 1)
					{
						strRecipient = strRecipient.Substring(nTempPos + 1).Trim(" \t\r\n<>".ToCharArray());
					}
					else
					{
						strRecipient = "";
					}
				}

				if (strRecipient.Length > 0)
					report.description = strRecipient;

				string diagnostic = GetfirstHeaderValue("Diagnostic-Code", strContents);

				if (diagnostic.Length == 0)
					diagnostic = GetfirstHeaderValue("Status", strContents);
						
				if (diagnostic.Length > 0)
				{
					report.errorDetail = diagnostic;
				}

				string disposition = GetfirstHeaderValue("Disposition", strContents);
				// A read receipt whose Disposition mentions deleted becomes a Deleted report.
				if (disposition.ToLower().IndexOf("deleted") != -1 && report.ReportType == DeliveryReportType.ReadReceipt)
				{
					report.reportType = DeliveryReportType.Deleted;
				}

				return report;
			}

			if (report.messageID.Length == 0)
				report.messageID = report.originalHeaders.GetValueOfKey("Message-ID");

			switch (report.reportType)
			{
				case DeliveryReportType.ReadReceipt:
					report.code = "200";
					break;
				case DeliveryReportType.DeliveryReceipt:
					report.code = "200";
					break;
				// Failure reports without a status part take their detail from the body text and
				// their code from the first 4xx or 5xx number in that detail.
				default:
					report.errorDetail = GetUnknowErrorFromMessage(this.TextBody);
					report.code = GetStatus(report.errorDetail);
					break;
			}

			return report;
		}

		/// <summary>
		/// Returns the first three-digit number starting with 4 or 5 that has a non-digit on both
		/// sides, or 500. A leading space is added when the text starts with 4 or 5 so a code at
		/// the very start can match: '550 5.1.1 unknown' becomes ' 550 5.1.1 unknown' and yields
		/// 550. A code at the very end, as in 'Error 421', has nothing after it and yields 500.
		/// </summary>
		private static string GetStatus(string strDiag)
		{
			string strCode = "500";
			if (strDiag.Length == 0)
				return (strCode);

			if (strDiag[0] == '4' || strDiag[0] == '5')
				strDiag = strDiag.Insert(0, " ");

			Regex rx = new Regex("\\D([4-5]\\d\\d)\\D", RegexOptions.Multiline | RegexOptions.IgnoreCase);
			Match match = rx.Match(strDiag);

			if (match.Success)
				strCode = match.Groups[1].Value;

			return (strCode);
		}

		/// <summary>
		/// Extracts a readable error paragraph from a bounce body by heuristics; returns '500
		/// unknow error' when the body has no '@' or no line after the starting point, or nothing
		/// is left after trimming.
		/// </summary>
		private static string GetUnknowErrorFromMessage(string message)
		{
			string errMsg = "500 unknow error";

			int curPos = message.IndexOf('@');

			if (curPos == -1)
			{
				return (errMsg);
			}

			string sRealError;
			// Text from 'server returned:' is preferred, otherwise the text after the first '@';
			// the rest of that first line is skipped either way.
			int RealErrorEG = message.IndexOf("server returned:");

			if (RealErrorEG != -1)
				sRealError = message.Substring(RealErrorEG);
			else
				sRealError = message.Substring(curPos + 1);


			curPos = sRealError.IndexOf('\n');

			if (curPos == -1)
				return (errMsg);

			sRealError = sRealError.Substring(curPos + 1).Trim(" \t\r\n".ToCharArray());

			int curPos1 = 0;

			sRealError = sRealError + ("\r\n");

			string TempMsg = "";

			// Collects trimmed non-empty lines, each prefixed with CRLF, until a blank line that
			// follows text not ending in ':' or until more than 2048 characters; the CRLF appended
			// above lets the last line be seen.
			while ((curPos = sRealError.IndexOf('\n', curPos1)) != -1)
			{
				curPos++;

				string strLine = sRealError.Substring(curPos1, curPos - curPos1).Trim(" \t\r\n".ToCharArray());

				curPos1 = curPos;

				if (strLine.Length == 0 && TempMsg.Length > 0 && TempMsg[TempMsg.Length - 1] != ':')
				{
					TempMsg += "\r\n";
					break;
				}

				if (strLine.Length > 0)
				{
					TempMsg += "\r\n";
					TempMsg += strLine;
				}

				if (TempMsg.Length > 2048)
					break;
			}

			message = TempMsg;

			// Markers are tried in this order and the first one found wins; the text after it
			// becomes the message, minus the rest of the marker's line when more lines follow.
			curPos1 = message.IndexOf("<<<");
			int nMatchLen = "<<<".Length;

			if (curPos1 == -1)
			{
				curPos1 = message.IndexOf(" said:");
				nMatchLen = " said:".Length;
			}

			if (curPos1 == -1)
			{
				curPos1 = message.IndexOf(" error:");
				nMatchLen = " error:".Length;
			}

			if (curPos1 == -1)
			{
				curPos1 = message.IndexOf(" Error:");
				nMatchLen = " Error:".Length;
			}

			if (curPos1 == -1)
			{
				curPos1 = message.IndexOf(" was:");
				nMatchLen = " was:".Length;
			}


			if (curPos1 != -1)
			{
				message = message.Substring(curPos1 + nMatchLen).Trim(" \t\r\n".ToCharArray());
				curPos = message.IndexOf('\n');
				if (curPos != -1)
					message = message.Substring(curPos + 1);
			}

			message = message.Trim(" \t\r\n".ToCharArray());

			if (message.Length == 0)
				message = "500 unknow error";

			// When this sentence appears, the paragraph starting with it is appended, but only if
			// a blank line closes it before the 2048-character limit or the end of the text.
			curPos = sRealError.IndexOf("The error that the other server returned was:");

			if (curPos == -1)
				return (message);

			string sTail = sRealError.Substring(curPos);

			TempMsg = "";
			curPos1 = 0;

			while ((curPos = sTail.IndexOf('\n', curPos1)) != -1)
			{
				curPos++;

				string strLine = sTail.Substring(curPos1, curPos - curPos1).Trim(" \t\r\n".ToCharArray());

				curPos1 = curPos;

				if (strLine.Length == 0 && TempMsg.Length > 0 && TempMsg[TempMsg.Length - 1] != ':')
				{
					TempMsg += "\r\n";

					message += TempMsg;

					return (message);
				}

				if (strLine.Length > 0)
				{
					TempMsg += "\r\n";
					TempMsg += strLine;
				}

				if (TempMsg.Length > 2048)
					return (message);
			}

			return (message);
		}

		/// <summary>
		/// Returns the token around the first '@', bounded by the nearest delimiter on each side
		/// and trimmed of them; it is empty when no delimiter follows the '@', or when the one
		/// before it is missing or at index 0.
		/// </summary>
		private static string GetRecipient(string TextBody)
		{
			string recipient = "";

			int nAt = TextBody.IndexOf('@');

			if (nAt == -1)
				return "";

			int curPos = TextBody.IndexOfAny("<> ;,:\t\r\n".ToCharArray(), nAt);

			int curPos1 = TextBody.LastIndexOfAny("<> ;,:\r\n\t".ToCharArray(), nAt);

			if (curPos > 0)
			{
				if (curPos1 > 0)
				{
					recipient = TextBody.Substring(curPos1, curPos - curPos1).Trim("<> ;,:\r\n\t".ToCharArray() );

				}

			}

			return (recipient);
		}

		/// <summary>
		/// Returns the headers of the message a report refers to: from an attached original when
		/// there is one, otherwise from a run of header lines found in the body text; empty when
		/// the message is not a report or nothing usable is found.
		/// </summary>
		private HeaderCollection GetReportOriginalHeaders()
		{
			HeaderCollection msgHeaders = new HeaderCollection();

			if (IsReport == false)
				return msgHeaders;

			AttachmentCollection stAttaches = this.Attachments;

			Attachment original = null;

			for (int i = 0; i < stAttaches.Length; i++)
			{
				string strhead = stAttaches[i].Headers.GetValueOfKey("Content-Type");
				string strName = stAttaches[i].Name;
				int pos = strName.LastIndexOf('.');
				if (pos != -1)
					strName = strName.Substring(pos);

				// The first attachment that is message/rfc822, whose name has an extension
				// starting with .eml, or that is text/rfc822 is parsed as its own Mail and
				// supplies the headers.
				if (String.Compare(strhead, 0, "message/rfc822", 0, "message/rfc822".Length, StringComparison.OrdinalIgnoreCase)== 0)
				{
					original = stAttaches[i];
					break;
				}
				else if (String.Compare(strName, 0, ".eml", 0, ".eml".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					original = stAttaches[i];
					break;
				}
				else if (String.Compare(strhead, 0, "text/rfc822", 0, "text/rfc822".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					original = stAttaches[i];
					break;
				}
			}

			if (original != null)
			{
				Mail msg = new Mail(m_licenseCode);
				msg.Load(original.Content);
				msgHeaders = msg.Headers;
				return msgHeaders;
			}

			string strText = TextBody;
			strText += "\r\n";

			int curPos = -1;
			int startPos = 0;
			int nTmpPos = 0;

			//Parse Headers
			while ((curPos = strText.IndexOf('\n', startPos)) != -1)
			{
				curPos++;
				startPos = curPos;
				if (curPos >= strText.Length)
					break;

				if (strText[curPos] != ' ' && strText[curPos] != '\t')
				{
					//Get one line
					string aLine = strText.Substring(nTmpPos, startPos - nTmpPos);

					nTmpPos = startPos;

					if (aLine.IndexOf(':') > 0)
					{
						msgHeaders.Add(aLine);
					}
					else
					{
						nTmpPos = startPos;

						if (msgHeaders.Count >= 4)
						{
							nTmpPos = -1;
							break;
						}

						msgHeaders.Clear();
					}
				}

			}//while(Headers)

			// A header run without Received or From is rejected and an empty collection is
			// returned.
			if (msgHeaders.GetValueOfKey("Received").Length > 0
				|| msgHeaders.GetValueOfKey("From").Length > 0)
			{
				return msgHeaders;
			}

			msgHeaders.Clear();

			return msgHeaders;
		}

		/// <summary>
		/// True when Content-Type contains report, or the lower-cased subject contains failure
		/// notice, or contains delivery together with failure, failed or delay. Only header
		/// properties are read, so it also works after a header-only load.
		/// </summary>
		public bool IsReport
		{
			get
			{
				int nPos = Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("report");
				if (nPos != -1)
					return true;

				string strSubLower = Subject.ToLower();
				int n1 = strSubLower.IndexOf("failure notice");
				if (n1 != -1)
					return true;

				if (strSubLower.IndexOf("delivery") != -1)
				{
					if (strSubLower.IndexOf("failure")!= -1)
					{
						return true;
					}
					else if (strSubLower.IndexOf("failed") != -1)
					{
						return true;
					}
					else if (strSubLower.IndexOf("delay") != -1)
					{
						return true;
					}
				}

				return false;

			}
		}

		/// <summary>
		/// IsEncrypted is checked first so an enveloped message is never reported as signed; a
		/// Content-Type containing multipart/signed, signed-data, .p7s or pkcs7-signature counts as
		/// signed.
		/// </summary>
		public bool IsSigned
		{
			get
			{
				if (IsEncrypted)
					return false;

				string strLower = this.Headers.GetValueOfKey("Content-Type").ToLower();

				if (strLower.IndexOf("multipart/signed") != -1)
					return true;

				if (strLower.IndexOf("signed-data") != -1)
					return true;

				if (strLower.IndexOf(".p7s") != -1)
					return true;

				if (strLower.IndexOf("pkcs7-signature") != -1)
					return true;

				return false;

			}
		}

		/// <summary>
		/// Empties the buffer and every parsed collection and resets the parse flags; the finalizer
		/// calls it too.
		/// </summary>
		public void Clear()
		{
			m_data = new byte[0];

			m_attachments.Clear();

			m_Headers.Clear();

			m_To.Clear();

			m_Cc.Clear();

			m_Bcc.Clear();

			m_subject = "";
			m_textBody = "";
			m_htmlBody = "";
			m_location = "";
			
			m_bloadbuffer = true;

			m_bheaderParsed = false;

			m_bparsed = false;
		}

		/// <summary>
		/// The order of checks matters. multipart/encrypted and enveloped-data are encrypted;
		/// multipart/signed triggers a full ParseMail, which throws after a header-only load, and
		/// counts only if its first attachment is enveloped-data. signed-data is tested before .p7m
		/// and pkcs7-mime, so 'application/pkcs7-mime; smime-type=signed-data' counts as not
		/// encrypted.
		/// </summary>
		public bool IsEncrypted
		{
			get
			{
				string strLower = this.Headers.GetValueOfKey("Content-Type").ToLower();

				if (strLower.IndexOf("multipart/encrypted") != -1)
					return true;

				if (strLower.IndexOf("enveloped-data") != -1)
					return true;

				if (strLower.IndexOf("multipart/signed") != -1)
				{
					ParseMail();
					//Check enveloped-data
					if (this.m_attachments.Count == 0)
						return false;

					if (m_attachments[0].Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("enveloped-data") != -1)
						return true;

					return false;
				}
				else if (strLower.IndexOf("signed-data") != -1)
					return false;
				else if (strLower.IndexOf(".p7m") != -1)
					return true;
				else if (strLower.IndexOf("pkcs7-mime") != -1)
					return true;

				return false;
			}
		}

		/// <summary>
		/// Wraps the whole string as one UTF-8 base64 encoded-word, passing 1024 as the break count
		/// and LicenseChecker.LineBreak as the breaker.
		/// </summary>
		public static string EncodeBase64Header([In]string src)
		{
			byte[] text = EncodeBase64(Encoding.UTF8.GetBytes(src), 1024, LicenseChecker.LineBreak);
			return String.Format("=?{0}?B?{1}?=", "utf-8", Encoding.UTF8.GetString(text, 0, text.Length));
		}

		public AddressCollection To
		{
			get 
			{
				ParseHeader(true);
				return m_To; 
			}		
		}

		public AddressCollection Bcc
		{
			get 
			{
				ParseHeader(true);
				return m_Bcc; 
			}
		}

		public AddressCollection Cc
		{
			get 
			{
				ParseHeader(true);
				return m_Cc; 
			}		
		}

		/// <summary>
		/// Writes the current Headers collection back in front of the unchanged body and reloads,
		/// so edits made through Headers are kept. The header text is followed by a CRLF and then
		/// the body bytes from the body start that FindNextLineLenient reports; with no body start
		/// found, the result is only the header text and that CRLF. ParseMail runs first, so this
		/// throws after a header-only load.
		/// </summary>
		public void UpdateHeader()
		{
			ParseMail();

			string header = this.Headers.ToString();

			byte[] data = Encoding.UTF8.GetBytes(header);

			ByteCursor body = ((ByteCursor)m_data).FindNextLineLenient();

			if (body != null)
			{
				byte[] mail = new byte[data.Length + 2 + body.Remaining];

				Buffer.BlockCopy(data, 0, mail, 0, data.Length);

				mail[data.Length] = 0x0d;
				mail[data.Length + 1] = 0x0a;

				Buffer.BlockCopy(body.Buffer, body.Position, mail, data.Length + 2, body.Remaining);

				Load(mail);

				return;
			}

			byte[] mail1 = new byte[data.Length + 2];

			Buffer.BlockCopy(data, 0, mail1, 0, data.Length);

			mail1[data.Length] = 0x0d;
			mail1[data.Length + 1] = 0x0a;

			Load(mail1);
		}

		/// <summary>
		/// Parses the header block that starts at startPos into HeaderItems. The block up to the
		/// header end is copied into its own buffer, capped at 1 MiB, and given defCharset when one
		/// is passed. Lines are joined while the next line starts with a space or tab, so 'Subject:
		/// a' followed by ' b' becomes one header, and a logical line is kept only if it has a ':'
		/// after position 0.
		/// </summary>
		private HeaderCollection GetMimeHeader(byte[] data, int startPos, string defCharset)
		{
			HeaderCollection headers = new HeaderCollection();

			ByteCursor mime = (ByteCursor)data;

			if (defCharset.Length > 0)
				mime.EncodingName = defCharset;

			mime += startPos;

			ByteCursor last = mime.FindNextLineLenient();

			byte[] temp = null;

			int maxHeaderLen = 1024 * 1024;

			if (last != null)
			{
				int mimelen = last - mime;

				if (mimelen >= maxHeaderLen)
					mimelen = maxHeaderLen;

				temp = new byte[mimelen];
				Buffer.BlockCopy(data, mime.Position, temp, 0, mimelen);

				mime = (ByteCursor)temp;
				if (defCharset.Length > 0)
					mime.EncodingName = defCharset;
			}

			// Without a header end, the text parsed is still capped at 1 MiB.
			if (mime.Remaining > maxHeaderLen)
			{
				temp = new byte[maxHeaderLen];

				Buffer.BlockCopy(mime.Buffer, mime.Position, temp, 0, maxHeaderLen);

				mime = (ByteCursor)temp;

				if (defCharset.Length > 0)
					mime.EncodingName = defCharset;
			}

			ByteCursor headerblock = mime.Clone();

			ByteCursor next = headerblock.Clone();

			while ((next = next.FindLineEnd()) != null)
			{
				//folded lines continue the current header
				if (next.Current != ' ' && next.Current != '\t')
				{
					string line = headerblock.ReadString(next - headerblock).Trim("\r\n \t".ToCharArray());

					if (line.Length > 0)
					{
						int pos = line.IndexOf(":");

						if (pos != -1 && pos != 0)
						{
							HeaderItem header = new HeaderItem(line);

							headers.Add(header);
						}
					}

					headerblock = next;
				}
			}

			// The last logical line, which has no line end after it, is added here.
			if (headerblock != null)
			{
				//if not end of \r\n
				string line1 = headerblock.ToString().Trim("\r\n \t".ToCharArray());

				if (line1.Length > 0)
				{
					int pos = line1.IndexOf(":");

					if (pos != -1 && pos != 0)
					{
						HeaderItem header = new HeaderItem(line1);

						headers.Add(header);
					}
				}
			}

			return headers;
		}

		private HeaderCollection GetMimeHeader(byte[] data, int startPos)
		{
			return GetMimeHeader(data, startPos, "");
		}

		public static string Html2Text([In]String src)
		{
			return HtmlToText(src);
		}

		/// <summary>
		/// Turns HTML into plain text with regex passes and a small entity decoder.
		/// </summary>
		private static string HtmlToText(string html)
		{
			string text = html;
			int pos = 0;

			//start from the body tag if there is one
			while ((pos = html.IndexOf('<', pos)) != -1)
			{
				// Text starts at the first <body tag found; a '<' with five or fewer characters
				// left after it ends the search.
				if (html.Length - pos <= "<body".Length)
					break;

				if (String.Compare(html.Substring(pos, "<body".Length), "<body", StringComparison.OrdinalIgnoreCase) == 0)
				{
					text = html.Substring(pos);
					break;
				}

				pos++;
				if (pos == html.Length)
					break;
			}

			// Script, style and object blocks are dropped only when they contain no '<'. Cell ends
			// become tabs; row ends, br, hr and the ends of p, div and pre become CRLF; every
			// other tag is removed.
			text = new Regex("<(script|style|object)[^>]*>[^<]*</\\1>", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(text, "");
			text = new Regex("</td>", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(text, "\t");
			text = new Regex("</tr>|<br[ \t/]*>|<hr[ \t/]*>|</p>|</div>|</pre>", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(text, "\r\n");
			text = new Regex("<[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(text, "");

			int lastPos = 0;
			pos = -1;
			StringBuilder result = new StringBuilder(text.Length);

			// Entities are decoded in one pass: amp, nbsp, quot, lt, gt, &#xHH; and &#DD; are
			// replaced, and other names are copied back as &name;. An '&' not followed by ';'
			// before the next space, CR or LF stays as it is.
			while ((pos = text.IndexOf("&", lastPos)) != -1)
			{
				result.Append(text.Substring(lastPos, pos - lastPos));
				pos++;
				lastPos = pos;

				if (pos == text.Length)
				{
					result.Append("&");
					lastPos = -1;
					break;
				}

				int end = text.IndexOfAny("; \r\n".ToCharArray(), pos);
				if (end == -1)
				{
					result.Append("&");
				}
				else if (text[end] != ';')
				{
					result.Append("&");
				}
				else
				{
					// An entity that ends on the last character is not decoded: the '&' is
					// appended, the loop stops and the text after it is copied unchanged, so a
					// trailing '&amp;' stays '&amp;'.
					if (end == text.Length - 1)
					{
						result.Append("&");
						break;
					}

					string entity = text.Substring(pos, end - pos);
					if (String.Compare(entity, "amp", StringComparison.OrdinalIgnoreCase) == 0)
					{
						result.Append('&');
					}
					else if (String.Compare(entity, "nbsp", StringComparison.OrdinalIgnoreCase) == 0)
					{
						result.Append(' ');
					}
					else if (String.Compare(entity, "quot", StringComparison.OrdinalIgnoreCase) == 0)
					{
						result.Append('"');
					}
					else if (String.Compare(entity, "lt", StringComparison.OrdinalIgnoreCase) == 0)
					{
						result.Append('<');
					}
					else if (String.Compare(entity, "gt", StringComparison.OrdinalIgnoreCase) == 0)
					{
						result.Append('>');
					}
					else if (String.Compare(entity, 0, "#x", 0, "#x".Length) == 0)
					{
						int code = 0;
						try
						{
							code = Convert.ToInt32(entity.Substring(2), 16);
						}
						catch (Exception)
						{
							code = 0;
						}

						// Values that Convert.ToChar rejects, such as code points above 0xFFFF,
						// append the entity text without '&' and ';'; zero or unparsable values
						// keep the full entity.
						if (code > 0)
						{
							try
							{
								result.Append(Convert.ToChar(code));
							}
							catch (Exception)
							{
								result.Append(entity);
							}
						}
						else
						{
							result.Append("&");
							result.Append(entity);
							result.Append(";");
						}
					}
					else if (String.Compare(entity, 0, "#", 0, 1) == 0)
					{
						int code = 0;
						try
						{
							code = Int32.Parse(entity.Substring(1));
						}
						catch (Exception)
						{
							code = 0;
						}

						if (code > 0)
						{
							try
							{
								result.Append(Convert.ToChar(code));
							}
							catch (Exception)
							{
								result.Append(entity);
							}
						}
						else
						{
							result.Append("&");
							result.Append(entity);
							result.Append(";");
						}
					}
					else
					{
						result.Append("&");
						result.Append(entity);
						result.Append(";");
					}

					lastPos = end + 1;
				}
			}

			if (lastPos != -1)
				result.Append(text.Substring(lastPos));

			return result.ToString();
		}

		/// <summary>
		/// Parses bodies and attachments once per load; the steps are ordered so that body parts
		/// are removed from the tree before the leftovers become attachments.
		/// </summary>
		private void ParseMail()
		{
			ParseHeader(true);

			if (m_bparsed)
				return;

			// A header-only file load stops here; the whole file must be loaded to read bodies or
			// attachments.
			if (m_bloadbuffer == false && m_location.Length > 0)
				throw (new System.Exception("Mail was not loaded fully."));

			//for not standard form: no mime-version, but as text/plain
			if (m_Headers.GetValueOfKey("MIME-Version").Trim().Length == 0 || m_bUUDecode)
			{
				// Messages without MIME-Version, or any message when UUDecode is set, get the
				// UU-to-MIME rewrite; when it succeeds the header is parsed again from the new
				// bytes.
				if (ConvertUUEncoded())
				{
					m_bheaderParsed = false;
					ParseHeader(true);
				}
			}

			// Marked as parsed before the tree walk, so an exception thrown below is not retried
			// on the next access.
			m_bparsed = true;

			int partCount = 0;

			m_bHasAlternativeBody = false;

			m_mimeparts = TranslateMimeParts((ByteCursor)m_data, ref partCount).SubParts;

			m_bHasTextBody = false;
			m_bHasHtmlBody = false;
			SelectedPartIndex = -1;

			// GetBody takes the text and HTML bodies out of the tree by removing their parts, so
			// CollectAttachments below sees only what is left.
			GetBody(m_mimeparts);

			if (m_bHasTextBody && m_bHasHtmlBody)
			{
				this.m_OriginalBodyFormat = BodyType.TextAndHtmlBody;
			}
			else if (m_bHasTextBody && (!m_bHasHtmlBody))
			{
				this.m_OriginalBodyFormat = BodyType.TextBodyOnly;
			}
			else if ((!m_bHasTextBody) && (m_bHasHtmlBody))
			{
				this.m_OriginalBodyFormat = BodyType.HtmlBodyOnly;
			}
			else
			{
				this.m_OriginalBodyFormat = BodyType.NoBodyText;
			}

			// The fallbacks run after the format was recorded: HTML becomes text through
			// HtmlToText, and text becomes HTML with < and > escaped and <br> after each newline.
			if (this.m_textBody.Length == 0 && this.m_htmlBody.Length != 0)
			{
				m_textBody = HtmlToText(m_htmlBody);
			}
			else if (this.m_htmlBody.Length == 0 && this.m_textBody.Length != 0)
			{
				m_htmlBody = m_textBody.Replace(">", "&gt;");
				m_htmlBody = m_htmlBody.Replace("<", "&lt;");
				m_htmlBody = m_htmlBody.Replace("\n", "\n<br>");
			}

			MimePartCollection attachmentParts = new MimePartCollection();
			CollectAttachments(attachmentParts, m_mimeparts);

			int nTempLen = attachmentParts.Count;

			for (int i = 0; i < nTempLen; i++)
			{
				MimePart2 part = attachmentParts[i];
				// Every leaf left over becomes an Attachment, indexed in tree order, with offsets
				// into the current m_data.
				Attachment att = new Attachment();
				att.RawData = m_data;
				att.HeaderFields = part.HeaderFields;
				att.DataOffset = part.BodyOffset;
				att.DataLength = part.BodyLength;
				att.AttachmentIndex = i;

				m_attachments.Add(att);
			}

			m_mimeparts = attachmentParts;

			//reparse the header with the charset found in the body
			if (m_declared_codepage.Length == 0 && String.Compare(m_original_codepage, m_codepage) != 0
				&& String.Compare(m_codepage, "utf-16") != 0
				&& String.Compare(m_codepage, "unicode") != 0)
			{
				// The top header declared no charset but a body part switched m_codepage, so the
				// header is parsed again in that code page while keeping the bodies; utf-16 and
				// unicode are excluded.
				m_bheaderParsed = false;
				ParseHeader(false);
			}
		}

		/// <summary>
		/// Fills m_Headers, m_subject and the three address lists from the header, once per load. A
		/// charset from the top Content-Type is used only if Encoding.GetEncoding accepts it, and a
		/// charset named in the Subject's encoded words then overrides the code page used for the
		/// addresses. resetBody false keeps the bodies ParseMail has already extracted.
		/// </summary>
		private void ParseHeader(bool resetBody)
		{
			if (m_bheaderParsed)
				return;

			m_bheaderParsed = true;
			m_declared_codepage = "";

			m_To.Clear();
			m_Cc.Clear();
			m_Bcc.Clear();

			if (resetBody)
			{
				m_textBody = "";
				m_htmlBody = "";
			}

			int startPos = 0;

			//skip utf-8 BOM
			if (m_data.Length > 3 && m_data[0] == 0xEF && m_data[1] == 0xBB && m_data[2] == 0xBF)
				startPos += 3;

			string ctype = "";
			int valueStart = 0;
			int valueEnd = 0;
			LicenseChecker.GetHeaderValue((ByteCursor)m_data, "Content-Type", ref ctype, ref valueStart, ref valueEnd);

			string charset = "";
			LicenseChecker.GetSubHead((ByteCursor)ctype, "charset", ref charset);
			if (charset.Length > 0)
			{
				try
				{
					Encoding.GetEncoding(charset);
					m_codepage = charset;
					m_declared_codepage = m_codepage;
				}
				catch (Exception)   //STANDARD CHARSET
				{
				}
			}

			m_Headers = GetMimeHeader(m_data, startPos, m_codepage);

			string rawSubject = m_Headers.GetValueOfKey("Subject");
			string lang = "";
			string encodingUsed = "";
			string subject = LicenseChecker.ConvertRFC2047ToString(ByteCursor.CreateWithEncoding(rawSubject, m_codepage), m_codepage, ref lang, ref encodingUsed);
			subject = subject.TrimEnd("\0".ToCharArray());

			// The notice becomes part of the subject itself, so CreateMsgEml and Update write it
			// into a rebuilt message.
			if (!m_licensed)
				subject += LicenseChecker.GetTrialNotice("");

			m_subject = subject;

			if (encodingUsed.Length > 0)
			{
				m_codepage = encodingUsed;
				m_declared_codepage = encodingUsed;
			}

			ParseAddressInfo("To", ref m_To, m_codepage);
			ParseAddressInfo("Cc", ref m_Cc, m_codepage);
			ParseAddressInfo("Bcc", ref m_Bcc, m_codepage);
		}

		/// <summary>
		/// Depth-first: parts with children are walked, and childless parts are collected unless
		/// their Content-Type is multipart, so an empty container adds nothing.
		/// </summary>
		private void CollectAttachments(MimePartCollection result, MimePartCollection parts)
		{
			int count = parts.Count;

			for (int i = 0; i < count; i++)
			{
				MimePart2 part = parts[i];

				if (part.MimeParts.Count > 0)
				{
					CollectAttachments(result, part.MimeParts);
				}
				else if (String.Compare(part.Headers.GetValueOfKey("Content-Type").TrimStart(), 0, "multipart/", 0, "multipart/".Length, StringComparison.OrdinalIgnoreCase) != 0)
				{
					result.Add(part);
				}
			}
		}

		/// <summary>
		/// Takes the text and HTML bodies from one level of the part list and removes the parts it
		/// used; HTML is preferred, and the search stops at the first HTML part or at a part of any
		/// other type.
		/// </summary>
		private void ParseBodyParts(MimePartCollection parts)
		{
			int nLen = parts.Count;

			// Throws here when m_codepage names no known encoding.
			Encoding.GetEncoding(m_codepage);

			bool bTextFound = false;
			int nTextPos = -1;
			int nHtmlPos = -1;

			for (int i = 0; i < nLen; i++)
			{
				MimePart2 part = parts[i];

				ByteCursor cursor = (ByteCursor)m_data;
				cursor += part.BodyOffset;

				// Attachment-like parts are skipped, and once an HTML body has been found, here or
				// in a recursive call, the walk stops.
				if (IsAttachment(cursor))
					continue;

				if (m_bHasHtmlBody)
					break;

				string type = part.Headers.GetValueOfKey("Content-Type").TrimStart();

				// A multipart first entry is parsed recursively and ends this level; the container
				// is removed only if that left it empty.
				if (i == 0 && String.Compare(type, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					ParseBodyParts(part.MimeParts);

					if (part.MimeParts.Count != 0)
						break;

					parts.RemoveAt(i);
					break;
				}

				string charset = "";
				LicenseChecker.GetSubHead((ByteCursor)type, "charset", ref charset);

				// Parts without their own charset use the one declared in the top header.
				if (charset.Length == 0 && m_declared_codepage.Length > 0)
					charset = m_declared_codepage;

				if (charset.Length > 0)
				{
					try
					{
						Encoding.GetEncoding(charset);
						m_codepage = charset;
					}
					catch (Exception)
					{
					}
				}

				// HTML ends the search; a text part is taken only once, and the search then looks
				// only at the next part for HTML.
				if (String.Compare(type, 0, "text/htm", 0, "text/htm".Length, StringComparison.OrdinalIgnoreCase) == 0
					|| String.Compare(type, 0, "htm", 0, "htm".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					m_htmlBody = part.GetText(m_data, m_codepage);
					m_bodyHeaders = part.Headers.Copy();
					nHtmlPos = i;
					m_bHasHtmlBody = true;
					break;
				}

				if (bTextFound)
					break;

				// Any other non-empty type stops the search; a part without Content-Type counts as
				// plain text.
				if (String.Compare(type, 0, "text/plain", 0, "text/plain".Length, StringComparison.OrdinalIgnoreCase) != 0
					&& String.Compare(type, "text", StringComparison.OrdinalIgnoreCase) != 0
					&& type.Length != 0)
					break;

				m_textBody = part.GetText(m_data, m_codepage);
				m_bodyHeaders = part.Headers.Copy();
				bTextFound = true;
				nTextPos = i;
				m_bHasTextBody = true;
			}

			// Used parts are removed so they are not collected as attachments. When both bodies
			// were found, HTML came after the text, so its index drops by one once the text part
			// is gone.
			if (nTextPos != -1)
			{
				parts.RemoveAt(nTextPos);

				if (nHtmlPos != -1)
					parts.RemoveAt(nHtmlPos - 1);

				return;
			}

			if (nHtmlPos != -1)
				parts.RemoveAt(nHtmlPos);
		}

		/// <summary>
		/// Order of checks: an attachment disposition or a name parameter on Content-Type makes the
		/// part an attachment; multipart, text/plain and text/html do not; otherwise a Content-ID
		/// or Content-Location does. So an image with only a Content-ID is an attachment, while
		/// text/html with a Content-ID is not.
		/// </summary>
		private bool IsAttachment(ByteCursor part)
		{
			string value = "";
			int start = 0;
			int end = 0;

			if (LicenseChecker.GetHeaderValue(part, "Content-Disposition", ref value, ref start, ref end)
				&& String.Compare(value, 0, "attachment", 0, "attachment".Length, StringComparison.OrdinalIgnoreCase) == 0)
				return true;

			string type = "";

			if (LicenseChecker.GetHeaderValue(part, "Content-Type", ref value, ref start, ref end))
			{
				LicenseChecker.GetMainValue((ByteCursor)value, ref type);

				if (LicenseChecker.GetSubHead((ByteCursor)value, "name", ref value))
					return true;

				if (String.Compare(type, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0)
					return false;
			}

			if (String.Compare(type, "text/plain", StringComparison.OrdinalIgnoreCase) == 0)
				return false;

			if (String.Compare(type, "text/html", StringComparison.OrdinalIgnoreCase) == 0)
				return false;

			if (LicenseChecker.GetHeaderValue(part, "Content-ID", ref value, ref start, ref end))
				return true;

			if (LicenseChecker.GetHeaderValue(part, "Content-Location", ref value, ref start, ref end))
				return true;

			return false;
		}

		/// <summary>
		/// Finds the body in a part list: recurses into a multipart first body part, and for a text
		/// part also checks the following siblings for an HTML body or for a multipart holding one;
		/// other cases go to ParseBodyParts.
		/// </summary>
		private void GetBody(MimePartCollection parts)
		{
			if (parts.Count == 0)
			{
				if (SelectedPartIndex == -1)
					SelectedPartIndex = 0;

				return;
			}

			// Set only on the first call; recursive calls find it already set.
			if (SelectedPartIndex == -1)
				SelectedPartIndex = parts[0].BodyOffset;

			MimePart2 block = null;
			int index = -1;

			for (int i = 0; i < parts.Count; i++)
			{
				block = parts[i];

				ByteCursor cursor = (ByteCursor)m_data;
				cursor += block.BodyOffset;

				if (!IsAttachment(cursor))
				{
					index = i;
					break;
				}
			}

			if (index == -1)
				return;

			block = parts[index];
			string type = block.Headers.GetValueOfKey("Content-Type").TrimStart();

			// A multipart first body part is searched recursively and removed once it is empty.
			if (String.Compare(type, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0)
			{
				GetBody(block.MimeParts);

				if (block.MimeParts.Count == 0)
					parts.RemoveAt(index);

				return;
			}

			m_textBody = "";

			if (String.Compare(type, 0, "text/plain", 0, "text/plain".Length, StringComparison.OrdinalIgnoreCase) == 0
				|| String.Compare(type, "text", StringComparison.OrdinalIgnoreCase) == 0)
			{
				// For a text part, an HTML sibling is left to ParseBodyParts, while an
				// alternative, related or mixed sibling is searched through a copy of its
				// children.
				if (parts.Count > 1)
				{
					for (int i = 1 + index; i < parts.Count; i++)
					{
						MimePart2 next = parts[i];
						string nextType = next.Headers.GetValueOfKey("Content-Type").TrimStart();

						if (String.Compare(nextType, 0, "text/htm", 0, "text/htm".Length, StringComparison.OrdinalIgnoreCase) == 0)
							break;

						if (String.Compare(nextType, 0, "multipart/alternative", 0, "multipart/alternative".Length, StringComparison.OrdinalIgnoreCase) == 0
							|| String.Compare(nextType, 0, "multipart/related", 0, "multipart/related".Length, StringComparison.OrdinalIgnoreCase) == 0
							|| String.Compare(nextType, 0, "multipart/mixed", 0, "multipart/mixed".Length, StringComparison.OrdinalIgnoreCase) == 0)
						{
							MimePartCollection subParts = new MimePartCollection();
							MimePartCollection children = next.MimeParts;

							for (int k = 0; k < children.Count; k++)
								subParts.Add(children[k]);

							ParseBodyParts(subParts);

							if (m_bHasHtmlBody && m_bHasTextBody)
							{
								next.SubParts = subParts;
								return;
							}

							// Only HTML was found inside the sibling: the text comes from this
							// part, which is then removed.
							if (m_bHasHtmlBody)
							{
								next.SubParts = subParts;
								m_textBody = block.GetText(m_data, m_codepage);
								m_bHasTextBody = true;
								parts.RemoveAt(index);
								return;
							}

							// Only text was found inside the sibling: this part's text replaces it
							// and this part is removed.
							if (m_bHasTextBody)
							{
								m_textBody = block.GetText(m_data, m_codepage);
								m_bodyHeaders = block.Headers.Copy();
								m_bHasTextBody = true;
								parts.RemoveAt(index);
								return;
							}

							// Neither was found, yet the first child is HTML: it was skipped as an
							// attachment because of a name parameter or attachment disposition,
							// and is still taken as the HTML body.
							if (!m_bHasTextBody && !m_bHasHtmlBody && subParts.Count > 0)
							{
								MimePart2 first = subParts[0];
								nextType = first.Headers.GetValueOfKey("Content-Type").TrimStart();

								if (String.Compare(nextType, 0, "text/htm", 0, "text/htm".Length, StringComparison.OrdinalIgnoreCase) == 0)
								{
									m_textBody = block.GetText(m_data, m_codepage);
									m_bodyHeaders = block.Headers.Copy();
									m_bHasTextBody = true;
									parts.RemoveAt(index);
									m_bHasHtmlBody = true;
									m_htmlBody = first.GetText(m_data, m_codepage);
									return;
								}
							}
						}
					}
				}
			}

			ParseBodyParts(parts);
		}

		/// <summary>
		/// Raises endPos to the furthest BodyOffset + BodyLength in the part's subtree;
		/// TranslateMimeParts uses it to jump past a nested multipart.
		/// </summary>
		private void GetEndPos(MimePart2 part, ref int endPos)
		{
			int partEnd = part.BodyOffset + part.BodyLength;

			if (endPos < partEnd)
				endPos = partEnd;

			for (int i = 0; i < part.MimeParts.Count; i++)
			{
				GetEndPos(part.MimeParts[i], ref endPos);
			}
		}

		/// <summary>
		/// Builds the part tree from the cursor position. A non-multipart start becomes a single
		/// leaf covering everything; a multipart one is split at its boundary lines, recursing into
		/// nested multiparts. Leaf parts span from their opening boundary line to the next boundary
		/// line, so attachment offsets in a multipart body point at that boundary line.
		/// </summary>
		private MimePart2 TranslateMimeParts(ByteCursor data, ref int caredBlocks)
		{
			MimePart2 mimeBlock = new MimePart2();

			ByteCursor startPos = data.Clone();

			string subhead = "";
			string blocktype = "";
			int startPos1 = 0;
			int len = 0;

			ByteCursor ptrMime2 = startPos.Clone();

			// Repeats the Content-Type lookup, moving past each match, until the cursor sits on a
			// line break, and keeps the last value found.
			while (LicenseChecker.GetHeaderValue(ptrMime2, "Content-Type", ref blocktype, ref startPos1, ref len))
			{
				ptrMime2 += len;
				subhead = blocktype;

				if (ptrMime2.Current == '\r' || ptrMime2.Current == '\n')
					break;
			}

			//without MIME, treat as text/plain
			if (String.Compare(subhead, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) != 0)
			{
				// The single leaf covers everything from the start position, headers included.
				MimePart2 blockhead = new MimePart2();

				blockhead.HeaderFields = GetMimeHeader(startPos.Buffer, startPos.Position);
				blockhead.BodyOffset = startPos.Position;
				blockhead.BodyLength = startPos.Remaining;

				mimeBlock.MimeParts.Add(blockhead);

				return mimeBlock;
			}

			if (String.Compare(subhead, 0, "multipart/alternative", 0, "multipart/alternative".Length, StringComparison.OrdinalIgnoreCase) == 0)
			{
				m_bHasAlternativeBody = true;
			}

			mimeBlock.HeaderFields = GetMimeHeader(startPos.Buffer, startPos.Position);
			mimeBlock.BodyOffset = startPos.Position;

			string boundary = "";

			LicenseChecker.GetSubHead((ByteCursor)subhead, "boundary", ref boundary);

			mimeBlock.Boundary = boundary;

			// caredBlocks counts multipart containers across the whole recursion.
			caredBlocks = caredBlocks + 1;

			//Prepare boundary
			boundary = boundary.Insert(0,"--") ;
			
			// The search string is "--" plus the boundary, cut to 1024 characters.
			int maxBoundaryLen = 1024;
			if (boundary.Length > maxBoundaryLen)
				boundary = boundary.Substring(0,maxBoundaryLen);

			bool bend = false;

			ByteCursor ptrMime = startPos.Clone();
			ByteCursor lastBlock = null;

			while ((ptrMime = ptrMime.FindLineEnd()) != null)
			{
				if (ByteCursor.CompareFirstWithStringIgnoreCase(ptrMime, boundary, boundary.Length) != 0)
					continue;

				byte bChecker = (ptrMime.Clone() + boundary.Length).Current;

				//not like "--boundaryblah--blah", must be "--boundary"
				if (bChecker != ' ' && bChecker != '\t' && bChecker != '\r' && bChecker != '\n' && bChecker != '-')
					continue;

				// bend records that at least one boundary line was seen.
				bend = true;

				// Each boundary line closes the part opened by the previous one and then opens the
				// next; the first one only opens.
				if (lastBlock == null)
				{
					lastBlock = ptrMime.Clone();
					continue;
				}

				LicenseChecker.GetHeaderValue(lastBlock, "Content-Type", ref subhead, ref startPos1, ref len);

				if (String.Compare(subhead, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					// A nested multipart is parsed from its boundary line; if its parts end past
					// the current line, the scan jumps to that end, skips CR and LF bytes and
					// moves on one line, so inner boundaries are not read as outer ones.
					MimePart2 subBlocks = TranslateMimeParts(lastBlock.Clone(), ref caredBlocks);
					mimeBlock.MimeParts.Add(subBlocks);

					int pretended_last = 0;
					GetEndPos(subBlocks, ref pretended_last);

					if (pretended_last > ptrMime.Position)  //end of the sub boundary is in this part
					{
						ptrMime = ptrMime.ShiftedBy(pretended_last - ptrMime.Position);

						for (; ptrMime.Peek() == 0x0d || ptrMime.Peek() == 0x0a; ptrMime++)
						{
						}

						ByteCursor mmBlock = ptrMime.FindLineEnd();
						if (mmBlock != null)
							ptrMime = mmBlock;
					}
				}
				else
				{
					MimePart2 blockhead = new MimePart2();

					blockhead.BodyOffset = lastBlock.Position;
					blockhead.BodyLength = lastBlock.Remaining;

					if (ptrMime != null)
					{
						blockhead.BodyLength = ptrMime - lastBlock;
					}

					blockhead.HeaderFields = GetMimeHeader(lastBlock.Buffer, lastBlock.Position);

					//skip meaningless text after boundary in some non-standard mail
					if (blockhead.HeaderFields.Count == 0)
					{
						// A part without headers is kept only when it has non-blank text.
						if (blockhead.GetText(m_data, m_codepage).Trim("\r\n \t".ToCharArray()).Length > 0)
						{
							mimeBlock.MimeParts.Add(blockhead);
						}
					}
					else
					{
						mimeBlock.MimeParts.Add(blockhead);
					}
				}

				lastBlock = null;

				if (ptrMime.AtEnd)
					break;

				// A closing boundary with "--" after it ends the container; otherwise this same
				// line opens the next part.
				if (ByteCursor.CompareFirstWithStringIgnoreCase(ptrMime, boundary, boundary.Length) == 0)
				{
					//closing boundary "--boundary--"
					if (ByteCursor.CompareFirstWithString(ptrMime.Clone() + boundary.Length, "--", "--".Length) == 0)
						break;

					lastBlock = ptrMime.Clone();
				}
			}

			// A part still open at the end of the data runs to the end; a multipart type there is
			// turned into text/plain so it is not walked.
			if (lastBlock != null)
			{
				MimePart2 blockhead = new MimePart2();
				blockhead.BodyOffset = lastBlock.Position;
				blockhead.BodyLength = lastBlock.Remaining;
				blockhead.HeaderFields = GetMimeHeader(lastBlock.Buffer, lastBlock.Position);

				if (String.Compare("multipart", 0, blockhead.HeaderFields.GetValueOfKey("Content-Type"), 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					blockhead.HeaderFields.ReplaceHeader("Content-Type", "text/plain");
				}

				mimeBlock.MimeParts.Add(blockhead);

				return mimeBlock;
			}

			if (bend)
				return mimeBlock;

			//no boundary found, treat the whole body as text
			MimePart2 part = new MimePart2();
			// A multipart without any boundary line becomes one text/plain part carrying the
			// container's other headers and the whole remaining data.
			part.HeaderFields = mimeBlock.Headers.Copy();
			part.HeaderFields.ReplaceHeader("Content-Type", "text/plain");
			part.BodyOffset = mimeBlock.BodyOffset;
			part.BodyLength = startPos.Remaining;

			mimeBlock.MimeParts.Add(part);

			return mimeBlock;
		}

		/// <summary>
		/// Fills recipientArray from every header named recipientType: values are joined, split
		/// into single addresses, and display names are decoded with codepage.
		/// </summary>
		private void ParseAddressInfo(string recipientType, ref AddressCollection recipientArray, string codepage)
		{
			recipientArray.Clear();

			int nLen = this.m_Headers.Count;
			StringBuilder TmpText = new StringBuilder();

			for (int i = 0; i < nLen; i++)
			{
				HeaderItem header = m_Headers[i];
				if (String.Compare(header.HeaderKey, recipientType, StringComparison.OrdinalIgnoreCase) == 0)
				{
					// Values of every header with this name are joined with commas, so repeated To
					// headers form one list.
					TmpText.Append(header.HeaderValue.Trim("\r\n \t,;".ToCharArray()));
					TmpText.Append(",");
				}
			}

			int curPos = 0;
			int lastPos = 0;
			String Recipient = "";

			string insert_list = ",;\"";
			string trim_list = "\"<> \t\r\n";
			bool bQouteBegin = false;
			string aLine = TmpText.ToString();
			char[] c1 = insert_list.ToCharArray();
			char[] c2 = trim_list.ToCharArray();
			char ch;
			while (true)
			{
				curPos = aLine.IndexOfAny(c1, curPos);

				if (curPos == -1)
				{
					Recipient = aLine.Substring(lastPos);
					Recipient = Recipient.Trim(c2);
					Recipient = Recipient.Trim(",;".ToCharArray());

					if (Recipient.Length > 0)
						recipientArray.Add(new MailAddress(Recipient));

					break;
				}

				ch = aLine[curPos];
				if (ch == '"')
					bQouteBegin = !bQouteBegin;

				// Splits at ',' or ';' only outside double quotes, so a quoted display name
				// containing a comma stays one recipient.
				if (bQouteBegin == false && ch != '"')
				{
					Recipient = aLine.Substring(lastPos, curPos - lastPos).TrimStart("\r\n\t ".ToCharArray());

					// A piece that opens an encoded word whose '?=' comes later is not split here,
					// since the separator lies inside the encoded word.
					if (String.Compare(Recipient, 0, "=?", 0, "=?".Length, StringComparison.OrdinalIgnoreCase) == 0
							&& Recipient.IndexOf("?=") == -1 && aLine.IndexOf("?=", curPos) != -1)
					{
						curPos++;
						continue;
					}

					Recipient = Recipient.Trim(c2);

					if (Recipient.Length > 0)
						recipientArray.Add(new MailAddress(Recipient));

					curPos++;
					lastPos = curPos;
				}
				else
				{
					curPos++;
				}
			}

			string name = "";
			string encodingUsed = "";
			int nRecipientCount = recipientArray.Count;

			// Display names are decoded only after splitting, with the header code page.
			for (int i = 0; i < nRecipientCount; i++)
			{
				MailAddress recipient = recipientArray[i];
				recipient.Name = LicenseChecker.ConvertRFC2047ToString((ByteCursor)recipient.Name, codepage, ref name, ref encodingUsed);
			}
		}

		#endregion

	}
}
