/*
 * Reads and writes MSG compound files, holding the message in public fields: sender, recipients,
 * subject, bodies, headers and attachments. Load opens the compound storage as m_root.
 * ReadCodePage then picks the encodings that ReadHeaderProperties, ReadBody and ReadAttachments
 * use to fill the fields; when no HTML body is stored, a raw or LZFu-compressed RTF body is
 * unpacked instead. Writing goes the other way: Commit pushes the fields back into the same tree,
 * rebuilding recipient and attachment substorages from template substorages, and SerializeRoot
 * copies the tree into a new in-memory compound file. Every write path works on the tree that Load
 * set up.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using IxneVexMail;

#pragma warning disable CS8618
#pragma warning disable CS0168

/// <summary>
/// m_root is set only by the two Load overloads and released by Dispose, so every read, write and
/// serialize method needs a prior Load.
/// </summary>
internal class SMsgStorage : IDisposable
{
	/// <summary>
	/// These are compared with the third 32-bit word of a stored RTF header to choose between a
	/// plain copy and LZFu decompression; PackRtf writes the uncompressed one.
	/// </summary>
	private const uint RtfUncompressedMagic = 1095517517u;
	private const uint RtfCompressedMagic = 1967544908u;

	private bool m_disposed;
	public byte[] RawData;
	/// <summary>
	/// This is the constructor's code page; a value above zero overrides the one stored in the
	/// message (see ReadCodePage).
	/// </summary>
	private int m_codePage;
	private zwjmhpyf m_root;

	public MailAddress From = new MailAddress("");
	public AddressCollection To = new AddressCollection("");
	public AddressCollection Cc = new AddressCollection("");
	public AddressCollection Bcc = new AddressCollection("");
	public ArrayList Attachments = new ArrayList();
	public string TextBody = "";
	public string HtmlBody = "";
	public string MessageClass = "";
	public string Subject = "";
	public string Headers = "";
	public MailAddress ReceivedBy = new MailAddress("");
	/// <summary>
	/// Both hold FILETIME ticks in UTC and default to construction time. Load replaces SentTime
	/// only when one of three time entries exists, and it does not read ModifiedTime back.
	/// </summary>
	public long SentTime = DateTime.Now.ToFileTimeUtc();
	public long ModifiedTime = DateTime.Now.ToFileTimeUtc();
	public string MessageId = "";
	public string InReplyTo = "";
	public string References = "";

	/// <summary>
	/// ReadCodePage replaces these. The body encoding decodes the subject, names, plain-text body
	/// and attachment names; the HTML encoding decodes only HtmlBody.
	/// </summary>
	private Encoding m_bodyEncoding = Encoding.UTF8;
	private Encoding m_htmlEncoding = Encoding.UTF8;

	public SMsgStorage(int codePage)
	{
		m_codePage = codePage;
	}

	public void Dispose()
	{
		Dispose(true);
		GC.SuppressFinalize(this);
	}

	public string DumpProperties()
	{
		zwjmhpyj prop = FindProperty(m_root, new int[] { 32826, 32827, 3, 35 });
		if (prop == null)
			return "";
		ToHex(prop.zrkdqtue);

		prop = FindProperty(m_root, new int[] { 55, 112 });
		if (prop != null)
			_ = prop.zrkdqtui;

		prop = FindProperty(m_root, new int[] { 33281 });
		if (prop != null)
			_ = prop.zrkdqtug;

		prop = FindProperty(m_root, new int[] { 112 });
		if (prop != null)
			_ = prop.zrkdqtui;

		prop = FindProperty(m_root, new int[] { 32782, 32825, 33288, 2 });
		if (prop != null)
			_ = prop.zrkdqtui;

		FindProperty(m_root, new int[] { 33293, 34070 });
		return "";
	}

	/// <summary>
	/// Writes each byte as two uppercase hex digits, e.g. {0x0A, 0xFF} gives "0AFF".
	/// </summary>
	private string ToHex(byte[] data)
	{
		StringBuilder sb = new StringBuilder();
		for (int i = 0; i < data.Length; i++)
			sb.Append(data[i].ToString("X2"));
		return sb.ToString();
	}

	/// <summary>
	/// Tries the ids in order and returns the first property the storage has, or null; e.g. {55,
	/// 112} returns 112's property only when 55 is absent.
	/// </summary>
	private zwjmhpyj FindProperty(zwjmhpyf storage, int[] ids)
	{
		for (int i = 0; i < ids.Length; i++)
		{
			zwjmhpyj prop = storage.zunvbvpd((zwjmhpyc)ids[i]);
			if (prop != null)
				return prop;
		}
		return null;
	}

	/// <summary>
	/// If the property is absent, nothing is written. Otherwise the string goes in and the matching
	/// table entry gets zrkdqtud plus 2, whereas the byte-array setters below pass zrkdqtud
	/// unchanged.
	/// </summary>
	private static void SetStringProperty(zwjmhpyf storage, zwjmhpyh table, zwjmhpyc id, string value)
	{
		zwjmhpyj prop = storage.zunvbvpd(id);
		if (prop == null)
			return;
		prop.zrkdqtui = value;
		zwjmhpyi entry = table.zldbsqcz(id);
		if (entry != null)
			entry.zwsaryrg(prop.zrkdqtud + 2);
	}

	private static void SetSmtpKey(zwjmhpyf storage, zwjmhpyh table, zwjmhpyc id, string address)
	{
		zwjmhpyj prop = storage.zunvbvpd(id);
		if (prop == null)
			return;
		string key = string.Format("SMTP:{0}\0", address.ToUpper());
		prop.zrkdqtuh = Encoding.UTF8.GetBytes(key);
		zwjmhpyi entry = table.zldbsqcz(id);
		if (entry != null)
			entry.zwsaryrg(prop.zrkdqtud);
	}

	/// <summary>
	/// Decodes the stored bytes as UTF-16, swaps the placeholder display name and placeholder
	/// "SMTP\0address\0" pair for the real ones, and re-encodes. If a placeholder isn't present,
	/// that Replace changes nothing.
	/// </summary>
	private static void ReplaceTemplateEntryId(zwjmhpyf storage, zwjmhpyh table, zwjmhpyc id, string templateName, string templateAddress, MailAddress address)
	{
		zwjmhpyj prop = storage.zunvbvpd(id);
		if (prop == null)
			return;
		string text = Encoding.Unicode.GetString(prop.zrkdqtuh, 0, prop.zrkdqtuh.Length);
		// A display name falls back to the address when Name is empty, as it does in every name
		// write in this class.
		string name = string.Format("{0}\0", address.Name.Length > 0 ? address.Name : address.Address);
		text = text.Replace(templateName, name);
		string smtp = string.Format("SMTP\0{0}\0", address.Address.ToLower());
		text = text.Replace(templateAddress, smtp);
		prop.zrkdqtuh = Encoding.Unicode.GetBytes(text);
		zwjmhpyi entry = table.zldbsqcz(id);
		if (entry != null)
			entry.zwsaryrg(prop.zrkdqtud);
	}

	/// <summary>
	/// Both entry helpers skip silently when the table has no entry for the id. SetEntryValue
	/// writes a 32-bit value; SetEntryTime writes a 64-bit one.
	/// </summary>
	private static void SetEntryValue(zwjmhpyh table, zwjmhpyc id, int value)
	{
		zwjmhpyi entry = table.zldbsqcz(id);
		if (entry != null)
			entry.zwsaryrg(value);
	}

	private static void SetEntryTime(zwjmhpyh table, zwjmhpyc id, long value)
	{
		zwjmhpyi entry = table.zldbsqcz(id);
		if (entry != null)
			entry.zwsaryrh(value);
	}

	/// <summary>
	/// Copies header fields into m_root and its table. The subject goes to three ids, the sender
	/// name and address to two ids each, the SMTP key to two more, and SentTime to three time
	/// entries.
	/// </summary>
	private void WriteHeaderProperties()
	{
		zwjmhpyh table = m_root.zunvbvpc();

		// An empty Headers string is not written as a blank value; zunvbvpf is called on the id
		// instead, the same call WriteAttachment makes for a missing ContentID.
		if (Headers.Length == 0)
			m_root.zunvbvpf(zwjmhpyc.zkfiltvy);
		else
			SetStringProperty(m_root, table, zwjmhpyc.zkfiltvy, Headers);

		m_root.zunvbvpf(zwjmhpyc.zkfiluii);
		m_root.zunvbvpf(zwjmhpyc.zkfilttw);

		SetStringProperty(m_root, table, zwjmhpyc.zkfilttm, Subject);
		SetStringProperty(m_root, table, zwjmhpyc.zkfiltvl, Subject);
		SetStringProperty(m_root, table, zwjmhpyc.zkfiltza, Subject);

		SetStringProperty(m_root, table, zwjmhpyc.zkfiltxs, From.Name.Length != 0 ? From.Name : From.Address);
		SetStringProperty(m_root, table, zwjmhpyc.zkfilttx, From.Name.Length != 0 ? From.Name : From.Address);
		SetStringProperty(m_root, table, zwjmhpyc.zkfiltxx, From.Address);
		SetStringProperty(m_root, table, zwjmhpyc.zkfiltvg, From.Address);

		SetSmtpKey(m_root, table, zwjmhpyc.zkfiltxv, From.Address);
		SetSmtpKey(m_root, table, zwjmhpyc.zkfilttq, From.Address);

		ReplaceTemplateEntryId(m_root, table, zwjmhpyc.zkfiltxr, "sender template\0", "SMTP\0sender@sender-template.com\0", From);

		SetEntryTime(table, zwjmhpyc.zkfiluac, SentTime);
		SetEntryTime(table, zwjmhpyc.zkfiluad, SentTime);
		SetEntryTime(table, zwjmhpyc.zkfiltto, SentTime);
		SetEntryTime(table, zwjmhpyc.zkfiltye, ModifiedTime);
	}

	/// <summary>
	/// Each recipient is a new storage made from the template through zunvbvpb. type is 1, 2 or 3
	/// for To, Cc and Bcc, and it is written to two entries; index goes to a third entry.
	/// </summary>
	private void AddRecipient(zwjmhpyf template, MailAddress address, int type, int index)
	{
		zwjmhpyf recipient = template.zunvbvpb();
		zwjmhpyh table = recipient.zunvbvpc();

		SetStringProperty(recipient, table, zwjmhpyc.zkfiltzy, address.Address);
		SetSmtpKey(recipient, table, zwjmhpyc.zkfiluag, address.Address);
		ReplaceTemplateEntryId(recipient, table, zwjmhpyc.zkfiltzj, "rcpt template\0", "SMTP\0rcpt@rcpt-template.com\0", address);
		SetStringProperty(recipient, table, zwjmhpyc.zkfiluig, address.Address);
		SetStringProperty(recipient, table, zwjmhpyc.zkfiltzw, address.Name.Length > 0 ? address.Name : address.Address);
		SetStringProperty(recipient, table, zwjmhpyc.zkfiluif, address.Name.Length > 0 ? address.Name : address.Address);
		SetStringProperty(recipient, table, zwjmhpyc.zkfiluej, address.Name.Length > 0 ? address.Name : address.Address);

		SetEntryValue(table, zwjmhpyc.zkfiltxn, type);
		SetEntryValue(table, zwjmhpyc.zkfiluih, type);
		SetEntryValue(table, zwjmhpyc.zkfiltzv, index);

		// The substorage name carries the index as eight hex digits, e.g. index 10 gives
		// "__recip_version1.0_#0000000A".
		recipient.zuajhrbr = string.Format("__recip_version1.0_#{0}", index.ToString("X8"));
		recipient.zunvbvpe();
		m_root.zuajhrbt.zynpjlfj(recipient);
	}

	/// <summary>
	/// Fetches the template storage before calling zynpjlfo with the same name, so the template is
	/// still held when AddRecipient clones it.
	/// </summary>
	private void WriteRecipients()
	{
		zwjmhpyf template = m_root.zuajhrbt.zynpjlfn("__recip_version1.0");
		m_root.zuajhrbt.zynpjlfo("__recip_version1.0");

		// One counter runs across To, Cc and Bcc, so with two To and one Cc the indexes are 0, 1
		// and 2. Its final value is the recipient count written at the end.
		int index = 0;
		string displayTo = "";
		for (int i = 0; i < To.Count; i++)
		{
			MailAddress address = To[i];
			AddRecipient(template, address, 1, index);
			index++;
			displayTo += address.Name.Length > 0 ? string.Format("'{0}'", address.Name) : address.Address;
			displayTo += "; ";
		}

		// Names are single-quoted and joined with "; ", and the Trim strips the trailing
		// separator: "Ann" <a@x> plus b@y gives "'Ann'; b@y". With an empty To list the display
		// property is left untouched.
		displayTo = displayTo.Trim("; ".ToCharArray());
		if (displayTo.Length > 0)
		{
			displayTo += "\0";
			zwjmhpyj prop = m_root.zunvbvpd(zwjmhpyc.zkfiltyc);
			if (prop != null)
			{
				prop.zrkdqtui = displayTo;
				zwjmhpyi entry = m_root.zunvbvpc().zldbsqcz(zwjmhpyc.zkfiltyc);
				if (entry != null)
					entry.zwsaryrg(prop.zrkdqtud + 2);
			}
		}

		for (int i = 0; i < Cc.Count; i++)
		{
			MailAddress address = Cc[i];
			AddRecipient(template, address, 2, index);
			index++;
		}

		for (int i = 0; i < Bcc.Count; i++)
		{
			MailAddress address = Bcc[i];
			AddRecipient(template, address, 3, index);
			index++;
		}

		// The total recipient count is written through zumegenm on the __properties_version1.0
		// stream.
		m_root.zuajhrbu.zxjscuqk("__properties_version1.0").zumegenm(index);
	}

	/// <summary>
	/// Builds a 16-byte header in front of the RTF: bytes 0-3 hold the length plus 12, bytes 4-7
	/// the raw length, bytes 8-11 the uncompressed magic, and bytes 12-15 stay zero. A 2-byte body
	/// gives an 18-byte array with size fields 14 and 2.
	/// </summary>
	private static byte[] PackRtf(byte[] rtf)
	{
		byte[] data = new byte[rtf.Length + 16];
		Buffer.BlockCopy(rtf, 0, data, 16, rtf.Length);
		byte[] compressedSize = BitConverter.GetBytes(rtf.Length + 12);
		byte[] rawSize = BitConverter.GetBytes(rtf.Length);
		byte[] magic = BitConverter.GetBytes(RtfUncompressedMagic);
		Buffer.BlockCopy(compressedSize, 0, data, 0, compressedSize.Length);
		Buffer.BlockCopy(rawSize, 0, data, 4, rawSize.Length);
		Buffer.BlockCopy(magic, 0, data, 8, magic.Length);
		return data;
	}

	/// <summary>
	/// Unlike the Set helpers, this has no null checks, so the loaded storage must already hold
	/// both body properties and their table entries.
	/// </summary>
	public void WriteBody()
	{
		zwjmhpyh table = m_root.zunvbvpc();
		zwjmhpyj prop = m_root.zunvbvpd(zwjmhpyc.zkfiltwb);
		prop.zrkdqtui = TextBody;
		table.zldbsqcz(zwjmhpyc.zkfiltwb).zwsaryrg(prop.zrkdqtud + 2);

		prop = m_root.zunvbvpd(zwjmhpyc.zkfiltwj);
		// The HTML body is turned into RTF and stored uncompressed, so DecompressRtf takes its
		// plain-copy branch when the file is read back.
		prop.zrkdqtue = PackRtf(HtmlToRtf());
		table.zldbsqcz(zwjmhpyc.zkfiltwj).zwsaryrg(prop.zrkdqtud);
	}

	/// <summary>
	/// Any tag containing "charset=" in any case is replaced whole, so the embedded HTML always
	/// declares UTF-8.
	/// </summary>
	private string NormalizeMetaCharset(string tag)
	{
		if (tag.ToLower().IndexOf("charset=") != -1)
			tag = "<meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8;\" />";
		return tag;
	}

	/// <summary>
	/// Makes text between tags RTF-safe in two passes. The first pass escapes backslash and braces,
	/// turns &amp;#xHH; and nine named entities into RTF, and leaves other ampersands as they are.
	/// The second pass escapes every character outside printable ASCII.
	/// </summary>
	private string EncodeHtmlText(string text)
	{
		StringBuilder sb = new StringBuilder();
		int pos = -1;
		int start = 0;

		while ((pos = text.IndexOfAny("\\{}&".ToCharArray(), start)) != -1)
		{
			if (pos > start)
				sb.Append(text.Substring(start, pos - start));

			char c = text[pos];
			if (c != '&')
			{
				if (c == '\\')
				{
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
					int semicolon = rest.IndexOf(';');
					if (semicolon != -1)
					{
						string hex = rest.Substring(3, semicolon - 3);
						sb.Append(string.Format("\\u{0}  ", Convert.ToInt32(hex, 16)));
						pos += semicolon;
						pos++;
					}
					else
					{
						// With no semicolon anywhere after it, "&#x" is copied literally and
						// scanning continues three characters on.
						sb.Append("&#x");
						pos += 3;
					}
				}
				else
				{
					// The two arrays are paired by index and matched case-insensitively, so
					// "&NBSP;" also becomes "\~".
					string[] entities = new string[] { "&lsquo;", "&rsquo;", "&ldquo;", "&rdquo;", "&bull;", "&ndash;", "&mdash;", "&nbsp;", "&shy;" };
					string[] rtfWords = new string[] { "\\lquote", "\\rquote", "\\ldblquote", "\\rdblquote", "\\bullet", "\\endash", "\\emdash", "\\~", "\\_" };
					bool matched = false;
					for (int i = 0; i < entities.Length; i++)
					{
						if (string.Compare(rest, 0, entities[i], 0, entities[i].Length, true) == 0)
						{
							sb.Append(rtfWords[i]);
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

			// Setting start to -1 when pos reaches the end stops the tail append after the loop.
			start = pos;
			if (start >= text.Length)
			{
				start = -1;
				break;
			}
		}

		if (start != -1)
			sb.Append(text.Substring(start));

		text = sb.ToString();
		sb = new StringBuilder();
		bool afterUnicode = false;
		for (int i = 0; i < text.Length; i++)
		{
			char c = text[i];
			if (c < ' ' || c > '~')
			{
				afterUnicode = true;
				sb.Append(string.Format("\\u{0}", (short)c));
			}
			else
			{
				if (afterUnicode)
					sb.Append("  ");
				sb.Append(c);
				afterUnicode = false;
			}
		}
		return sb.ToString();
	}

	/// <summary>
	/// Wraps one HTML tag in a {\*\htmltagN ...} group, escaping backslash, braces, tabs and line
	/// breaks inside it. An empty {\*\htmltag0 \par } group follows each tag.
	/// </summary>
	private string EncodeHtmlTag(string tag)
	{
		if (string.Compare(tag, 0, "<meta", 0, "<meta".Length, true) == 0)
			tag = NormalizeMetaCharset(tag);

		StringBuilder sb = new StringBuilder();
		int pos = -1;
		int start = 0;
		string tagName = "htmltag244";
		// The arrays are paired by index, and the first prefix that matches case-insensitively
		// picks the name; any tag not listed, including "<div", keeps htmltag244.
		string[] prefixes = new string[] { "<html", "</html", "<head", "</head", "<body", "</body", "<div", "</div", "<p", "</p", "<span", "</span", "<img", "<b>", "</b>", "<br" };
		string[] names = new string[] { "htmltag19", "htmltag27", "htmltag34", "htmltag41", "htmltag50", "htmltag58", "htmltag244", "htmltag244", "htmltag64", "htmltag72", "htmltag148", "htmltag156", "htmltag84", "htmltag84", "htmltag92", "htmltag116" };

		for (int i = 0; i < prefixes.Length; i++)
		{
			if (string.Compare(prefixes[i], 0, tag, 0, prefixes[i].Length, true) == 0)
			{
				tagName = names[i];
				break;
			}
		}

		sb.Append("{\\*\\");
		sb.Append(tagName);
		sb.Append(" ");

		while ((pos = tag.IndexOfAny("\\{}\r\n\t".ToCharArray(), start)) != -1)
		{
			if (pos > start)
				sb.Append(tag.Substring(start, pos - start));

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
				// A CR followed by LF yields a single \par, not two.
				sb.Append("\\par ");
				pos++;
				if (pos < tag.Length && tag[pos] == '\n')
					pos++;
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
			sb.Append(tag.Substring(start));

		sb.Append("}\r\n");
		sb.Append("{\\*\\htmltag0 \\par }\r\n");
		return sb.ToString();
	}

	/// <summary>
	/// Writes a fixed RTF header and font table, then walks HtmlBody token by token from
	/// zwjmhpze.zbdyeclh. A token starting with '&lt;' goes to EncodeHtmlTag; any other non-empty
	/// token goes to EncodeHtmlText.
	/// </summary>
	public byte[] HtmlToRtf()
	{
		StringBuilder sb = new StringBuilder();
		sb.Append("{\\rtf1\\ansi\\fromhtml1 \\fbidis \\deff0{\\fonttbl\r\n");
		sb.Append("{\\f0\\fswiss \"Arial\";}\r\n");
		sb.Append("{\\f1\\fmodern \"Courier New\";}}\r\n");
		sb.Append("\\uc1\\pard\\plain\\deftab360 \\f0\\fs24 \r\n");

		string html = HtmlBody;
		int start = 0;
		int tokenStart = 0;
		int tokenEnd = 0;
		string token = "";

		while (zwjmhpze.zbdyeclh(html, start, ref tokenStart, ref tokenEnd, ref token))
		{
			if (token.Length == 0)
			{
				start = tokenEnd;
				continue;
			}

			if (token[0] == '<')
				sb.Append(EncodeHtmlTag(token));
			else
				sb.Append(EncodeHtmlText(token));

			// The loop ends once a token reaches the last character or beyond, as well as when the
			// tokenizer returns false.
			if (tokenEnd >= html.Length - 1)
				break;
			start = tokenEnd;
		}

		sb.Append("\r\n}");
		// Encoding.Default turns the RTF string into bytes, so the byte form of unescaped tag text
		// depends on the platform default.
		return Encoding.Default.GetBytes(sb.ToString());
	}

	/// <summary>
	/// Fetches both attachment templates before calling zynpjlfo. An attachment with a ContentID is
	/// cloned from whichever template has a non-empty zunvbvoz() value, and one without is cloned
	/// from the template whose value is empty. The first template wins when both qualify.
	/// </summary>
	public void WriteAttachments()
	{
		zwjmhpyf firstTemplate = m_root.zuajhrbt.zynpjlfn("__attach_version1.0_#00000000");
		zwjmhpyf secondTemplate = m_root.zuajhrbt.zynpjlfn("__attach_version1.0_#00000001");
		m_root.zuajhrbt.zynpjlfo("__attach_version1.0");

		int count = Attachments.Count;
		int index = 0;
		for (int i = 0; i < count; i++)
		{
			// The `as` cast yields null for anything that isn't an Attachment, so Attachments must
			// hold only Attachment objects.
			Attachment attachment = Attachments[i] as Attachment;
			if (attachment.ContentID.Length > 0)
				WriteAttachment(firstTemplate.zunvbvoz().Length > 0 ? firstTemplate : secondTemplate, attachment, index);
			else
				WriteAttachment(firstTemplate.zunvbvoz().Length == 0 ? firstTemplate : secondTemplate, attachment, index);
			index++;
		}

		m_root.zuajhrbu.zxjscuqk("__properties_version1.0").zumegenn(index);
	}

	/// <summary>
	/// The index gives the substorage name its eight-digit hex suffix, as AddRecipient does.
	/// </summary>
	public void WriteAttachment(zwjmhpyf template, Attachment attachment, int index)
	{
		zwjmhpyf item = template.zunvbvpb();
		zwjmhpyh table = item.zunvbvpc();

		SetStringProperty(item, table, zwjmhpyc.zkfilucl, attachment.Name);
		SetStringProperty(item, table, zwjmhpyc.zkfilucn, attachment.Name);
		SetStringProperty(item, table, zwjmhpyc.zkfiltzw, attachment.Name);

		zwjmhpyj prop = item.zunvbvpd(zwjmhpyc.zkfiluci);
		if (prop != null)
		{
			prop.zrkdqtue = attachment.Content;
			zwjmhpyi entry = table.zldbsqcz(zwjmhpyc.zkfiluci);
			if (entry != null)
				entry.zwsaryrg(prop.zrkdqtud);
		}

		prop = item.zunvbvpd(zwjmhpyc.zkfilucw);
		if (prop != null)
		{
			// Without a ContentID, zunvbvpf is called on the id rather than an empty value being
			// stored.
			if (attachment.ContentID.Length > 0)
			{
				prop.zrkdqtui = attachment.ContentID;
				zwjmhpyi entry = table.zldbsqcz(zwjmhpyc.zkfilucw);
				if (entry != null)
					entry.zwsaryrg(prop.zrkdqtud + 2);
			}
			else
			{
				item.zunvbvpf(zwjmhpyc.zkfilucw);
			}
		}

		SetEntryValue(table, zwjmhpyc.zkfiltzd, index);

		item.zuajhrbr = string.Format("__attach_version1.0_#{0}", index.ToString("X8"));
		item.zunvbvpe();
		m_root.zuajhrbt.zynpjlfj(item);
	}

	/// <summary>
	/// Writes headers, body, recipients and attachments into m_root in that order, then calls
	/// zunvbvpe on the root. It does not serialize anything itself.
	/// </summary>
	public void Commit()
	{
		WriteHeaderProperties();
		WriteBody();
		WriteRecipients();
		WriteAttachments();
		m_root.zunvbvpe();
	}

	/// <summary>
	/// Overwrites Subject, From and all recipient lists with fixed placeholder values and gives
	/// both bodies a bare CRLF. The __attach_version1.0 template content is also set to CRLF if
	/// that substorage exists. The result is serialized to bytes.
	/// </summary>
	public byte[] CreateTemplate()
	{
		Subject = "MSG Template";
		From.Name = "template sender";
		From.Address = "template@sender";
		WriteHeaderProperties();
		TextBody = "\r\n";

		zwjmhpyh table = m_root.zunvbvpc();
		zwjmhpyj prop = m_root.zunvbvpd(zwjmhpyc.zkfiltwb);
		prop.zrkdqtui = TextBody;
		table.zldbsqcz(zwjmhpyc.zkfiltwb).zwsaryrg(prop.zrkdqtud + 2);
		prop = m_root.zunvbvpd(zwjmhpyc.zkfiltwj);
		// The RTF body here is just CRLF: 18 bytes with size fields 14 and 2.
		prop.zrkdqtue = PackRtf(new byte[] { 13, 10 });
		table.zldbsqcz(zwjmhpyc.zkfiltwj).zwsaryrg(prop.zrkdqtud);

		To.Clear();
		Cc.Clear();
		Bcc.Clear();
		To.Add(new MailAddress("template rcpt", "template@rcpt"));
		WriteRecipients();

		zwjmhpyf attachmentTemplate = m_root.zuajhrbt.zynpjlfn("__attach_version1.0");
		if (attachmentTemplate != null)
		{
			zwjmhpyh attachmentTable = attachmentTemplate.zunvbvpc();
			zwjmhpyj content = attachmentTemplate.zunvbvpd(zwjmhpyc.zkfiluci);
			if (content != null)
			{
				content.zrkdqtue = new byte[] { 13, 10 };
				zwjmhpyi entry = attachmentTable.zldbsqcz(zwjmhpyc.zkfiluci);
				if (entry != null)
					entry.zwsaryrg(content.zrkdqtud);
			}
			attachmentTemplate.zunvbvpe();
		}

		m_root.zunvbvpe();
		return SerializeRoot();
	}

	/// <summary>
	/// Builds a new compound file on an HGlobal-backed ILockBytes, writes substorages and then root
	/// streams into it, commits and flushes, and reads back the whole byte image. COM objects are
	/// released in finally even if a step throws.
	/// </summary>
	private byte[] SerializeRoot()
	{
		byte[] result = new byte[0];
		SStorage.IStorage storage = null;
		SStorage.ILockBytes lockBytes = null;
		try
		{
			SStorage.CreateILockBytesOnHGlobal(IntPtr.Zero, true, out lockBytes);
			SStorage.StgCreateDocfileOnILockBytes(lockBytes, SStorage.STGM.CREATE | SStorage.STGM.SHARE_EXCLUSIVE | SStorage.STGM.READWRITE, 0u, out storage);
			WriteStorages(storage, m_root.zuajhrbt);
			WriteStreams(storage, m_root.zuajhrbu);
			storage.Commit(0);
			lockBytes.Flush();

			STATSTG stat;
			// Flag 1 is STATFLAG_NONAME; only cbSize is used, to size the copy buffer.
			lockBytes.Stat(out stat, 1);
			byte[] data = new byte[stat.cbSize];
			lockBytes.ReadAt(0L, data, data.Length, null);
			result = data;
		}
		finally
		{
			if (storage != null)
				Marshal.ReleaseComObject(storage);
			if (lockBytes != null)
				Marshal.ReleaseComObject(lockBytes);
		}
		return result;
	}

	/// <summary>
	/// Recurses depth-first: each child storage gets its own streams, then its own substorages, and
	/// it is released before the next sibling is created.
	/// </summary>
	public void WriteStorages(SStorage.IStorage parent, zwjmhpyg storages)
	{
		for (int i = 0; i < storages.zmtkmbyo; i++)
		{
			zwjmhpyf item = storages[i];
			SStorage.IStorage child = parent.CreateStorage(item.zuajhrbr, SStorage.STGM.CREATE | SStorage.STGM.SHARE_EXCLUSIVE | SStorage.STGM.READWRITE, 0, 0);
			WriteStreams(child, item.zuajhrbu);
			WriteStorages(child, item.zuajhrbt);
			Marshal.ReleaseComObject(child);
		}
	}

	public void WriteStreams(SStorage.IStorage storage, zwjmhpyk streams)
	{
		for (int i = 0; i < streams.zbipfejz; i++)
		{
			zwjmhpyj prop = streams[i];
			// An empty byte array still creates the stream and leaves it with zero length.
			IStream stream = storage.CreateStream(prop.zrkdqtuc, SStorage.STGM.SHARE_EXCLUSIVE | SStorage.STGM.READWRITE, 0, 0);
			byte[] data = prop.zrkdqtue;
			if (data.Length != 0)
				stream.Write(data, data.Length, IntPtr.Zero);
			Marshal.ReleaseComObject(stream);
		}
	}

	/// <summary>
	/// Sets the root's flags entry before committing. With unsent, flags 1 becomes (1 &amp; ~1) | 8
	/// = 8; otherwise 9 becomes (9 &amp; ~8) | 1 = 1. The flags are left unchanged if the entry is
	/// missing.
	/// </summary>
	public byte[] SaveToBytes(bool unsent)
	{
		zwjmhpyi flagsEntry = m_root.zunvbvpc().zldbsqcz(zwjmhpyc.zkfiltyf);
		if (flagsEntry != null)
		{
			int flags = flagsEntry.zdqndsgb;
			if (unsent)
			{
				flags &= ~1;
				flags |= 8;
			}
			else
			{
				flags &= ~8;
				flags |= 1;
			}
			flagsEntry.zwsaryrg(flags);
		}

		Commit();
		return SerializeRoot();
	}

	/// <summary>
	/// Only To is cleared, so calling this again adds the Cc and Bcc entries again. On a single
	/// call, indexes 0-1 go to To, 2-3 to Cc and 4 to Bcc.
	/// </summary>
	public byte[] CreateTestMessage()
	{
		Subject = "test";
		From.Name = "test name";
		From.Address = "testaddress";
		To.Clear();
		To.Add(new MailAddress("testto <test1@testdomain.example>"));
		Cc.Add(new MailAddress("testcc <test12@testdomain.example>"));
		To.Add(new MailAddress("testcc2 <test13@testdomain.example>"));
		Cc.Add(new MailAddress("testcc1d2 <test133@testdomain.example>"));
		Bcc.Add(new MailAddress("testbcc <test122@testdomain.example>"));
		Commit();
		return SerializeRoot();
	}

	/// <summary>
	/// m_disposed is set only on the disposing path, and a second Dispose returns at once.
	/// </summary>
	private void Dispose(bool disposing)
	{
		if (m_disposed)
			return;
		if (disposing)
		{
			if (m_root != null)
			{
				m_root.Dispose();
				m_root = null;
			}
			m_disposed = true;
		}
	}

	public void Close()
	{
	}

	/// <summary>
	/// Copies the bytes into an HGlobal ILockBytes and opens it as a compound storage. The readers
	/// run in a fixed order: the code page first, because every later read decodes strings with its
	/// encodings, and headers before the body, because ReadBody checks MessageClass.
	/// </summary>
	public void Load(byte[] data)
	{
		SStorage.IStorage storage = null;
		SStorage.ILockBytes lockBytes = null;
		SStorage.CreateILockBytesOnHGlobal(IntPtr.Zero, true, out lockBytes);
		lockBytes.WriteAt(0L, data, data.Length, null);
		// StgIsStorageILockBytes returns zero (S_OK) only for a compound file, so any other result
		// is rejected.
		if (SStorage.StgIsStorageILockBytes(lockBytes) != 0)
			throw new ArgumentException("Invalid MSG Storage!");

		SStorage.StgOpenStorageOnILockBytes(lockBytes, null, SStorage.STGM.SHARE_DENY_WRITE, IntPtr.Zero, 0u, out storage);
		m_root = new zwjmhpyf("root", storage, zwjmhpyb.zfgexfco);
		ReadCodePage();
		ReadHeaderProperties();
		ReadBody();
		ReadAttachments();
	}

	public void Load(string fileName)
	{
		SStorage.IStorage storage;
		// A nonzero HRESULT from opening the file is thrown as a Win32Exception.
		int result = SStorage.StgOpenStorage(fileName, null, SStorage.STGM.SHARE_DENY_WRITE, IntPtr.Zero, 0, out storage);
		if (result != 0)
			throw new Win32Exception(result);

		m_root = new zwjmhpyf("root", storage, zwjmhpyb.zfgexfco);
		ReadCodePage();
		ReadHeaderProperties();
		ReadBody();
		ReadAttachments();
	}

	/// <summary>
	/// Picks the body and HTML code pages from two stored values and the constructor override.
	/// Stored 1252 with an internet value of 65001 gives 65001 for both; stored 1251 with internet
	/// 0 gives 1251 for both. A stored 0 falls back to the platform default.
	/// </summary>
	private void ReadCodePage()
	{
		int codePage = m_root.zuajhrbu.zxjscuqo(zwjmhpyc.zkfiluic);
		int internetCodePage = m_root.zuajhrbu.zxjscuqo(zwjmhpyc.zkfiluib);
		if (m_codePage > 0)
			codePage = m_codePage;

		if (codePage == 0)
			codePage = Encoding.Default.CodePage;
		else if (codePage == 1252 && internetCodePage > 0)
			codePage = internetCodePage;
		else if (internetCodePage == 0 && codePage > 0)
			internetCodePage = codePage;

		if (codePage == 0 && internetCodePage == 0)
			codePage = internetCodePage = 1252;

		if (codePage > 0)
		{
			try
			{
				// If GetEncoding throws, any encoding not yet assigned keeps UTF-8: a bad HTML
				// code page still leaves the body encoding set.
				m_bodyEncoding = Encoding.GetEncoding(codePage);
				m_htmlEncoding = Encoding.GetEncoding(internetCodePage);
			}
			catch
			{
			}
		}
	}

	private void ReadBody()
	{
		// Message classes starting with IPM.Note.SMIME, in any case, skip body reading entirely.
		if (string.Compare(MessageClass, 0, "IPM.Note.SMIME", 0, "IPM.Note.SMIME".Length, true) == 0)
			return;

		TextBody = m_root.zuajhrbu.zxjscuqq(zwjmhpyc.zkfiltwb, m_bodyEncoding);
		HtmlBody = m_root.zuajhrbu.zxjscuqq(zwjmhpyc.zkfiltwn, m_htmlEncoding);
		if (HtmlBody.Length != 0)
			return;

		byte[] rtf = GetRtf();
		if (rtf.Length == 0)
			return;

		// The converter's result replaces the empty HtmlBody, and whatever zumhtlrs returns is
		// appended to Attachments.
		zwjmhpyu converter = new zwjmhpyu();
		HtmlBody = converter.zogjovxe(rtf);
		Attachment[] parts = converter.zumhtlrs;
		for (int i = 0; i < parts.Length; i++)
			Attachments.Add(parts[i]);
	}

	/// <summary>
	/// Turns each attachment-kind substorage into a MIME part built in memory. Items that throw
	/// while being read, or that have empty content, are skipped.
	/// </summary>
	private void ReadAttachments()
	{
		int count = m_root.zuajhrbt.zmtkmbyo;
		for (int i = 0; i < count; i++)
		{
			zwjmhpyf item = m_root.zuajhrbt[i];
			if (item.zuajhrbq != zwjmhpyb.zfgexfcp)
				continue;

			string name = "";
			string contentId = "";
			byte[] content = null;
			try
			{
				name = item.zunvbvow(m_bodyEncoding);
				content = item.zunvbvoy(m_root);
				contentId = item.zunvbvoz();
			}
			catch
			{
				continue;
			}

			if (content.Length == 0)
				continue;

			// The header carries the type from zbdyeclf and a utf-8-encoded name. An item with a
			// ContentID becomes an inline part with Content-ID; otherwise it gets
			// Content-Disposition: attachment. Either way the header ends in a blank line.
			string encodedName = zwjmhpze.zbdyeckr(name, "utf-8", HeaderEncodingType.EncodingAuto);
			string header = string.Format("Content-Type: {0};\r\n\tname=\"{1}\"\r\n", zwjmhpze.zbdyeclf(name), encodedName);
			header += "Content-Transfer-Encoding: base64\r\n";
			if (contentId.Length > 0)
				header += string.Format("Content-ID: <{0}>\r\n\r\n", contentId);
			else
				header += string.Format("Content-Disposition: attachment;\r\n\tfilename=\"{0}\"\r\n\r\n", encodedName);

			// The header declares base64, and content goes through zbdyeckt with a 76-character
			// line length and CRLF breaks.
			byte[] encoded = zwjmhpze.zbdyeckt(content, 76, "\r\n");
			byte[] headerBytes = Encoding.UTF8.GetBytes(header);
			byte[] data = new byte[headerBytes.Length + encoded.Length];
			Buffer.BlockCopy(headerBytes, 0, data, 0, headerBytes.Length);
			Buffer.BlockCopy(encoded, 0, data, headerBytes.Length, encoded.Length);

			Attachment attachment = new Attachment();
			attachment.m_data = data;
			attachment.m_index = 0;
			attachment.m_len = data.Length;
			// Headers are parsed from the header bytes alone, while m_data holds header plus
			// encoded body with m_index 0.
			attachment.m_headerCollection = ParseHeaders(headerBytes, 0);
			Attachments.Add(attachment);
		}
	}

	/// <summary>
	/// Splits a header block into HeaderItems. The input is cut at the end found by zyeuxolh when
	/// one exists, then capped at 1 MiB.
	/// </summary>
	private HeaderCollection ParseHeaders(byte[] data, int offset)
	{
		HeaderCollection headers = new HeaderCollection();
		zwjmhpwf buffer = (zwjmhpwf)data;
		buffer += offset;
		zwjmhpwf end = buffer.zyeuxolh();
		byte[] copy = null;
		int limit = 1048576;

		if (end != null)
		{
			int length = end - buffer;
			if (length >= limit)
				length = limit;
			copy = new byte[length];
			Buffer.BlockCopy(data, buffer.zrktypvq, copy, 0, length);
			buffer = (zwjmhpwf)copy;
		}

		if (buffer.zrktypvt > limit)
		{
			copy = new byte[limit];
			Buffer.BlockCopy(buffer.zrktypvl, buffer.zrktypvq, copy, 0, limit);
			buffer = (zwjmhpwf)copy;
		}

		zwjmhpwf line = buffer.zyeuxokw();
		zwjmhpwf next = line.zyeuxokw();
		// A line starting with space (32) or tab (9) stays with the current header, so
		// "Content-Type: a;\r\n\tname=x" yields one item; any other line start closes the previous
		// span.
		while ((next = next.zyeuxold()) != null)
		{
			if (next.zrktypvr != 32 && next.zrktypvr != 9)
			{
				AddHeader(headers, line.zyeuxols(next - line));
				line = next;
			}
		}

		if (line != null)
			AddHeader(headers, line.ToString());

		return headers;
	}

	/// <summary>
	/// Trimmed text with no colon, or a colon at position 0, is dropped.
	/// </summary>
	private static void AddHeader(HeaderCollection headers, string text)
	{
		text = text.Trim("\r\n \t".ToCharArray());
		if (text.Length <= 0)
			return;
		int colon = text.IndexOf(":");
		if (colon == -1 || colon == 0)
			return;
		headers.Add(new HeaderItem(text));
	}

	private string GetSenderAddress()
	{
		string addressType = m_root.zuajhrbu.zxjscuqp(zwjmhpyc.zkfiltxw);
		string address = m_root.zuajhrbu.zxjscuqp(zwjmhpyc.zkfiltxx);
		if (string.Compare(addressType, "SMTP", true) == 0 && address.IndexOf('@') != -1)
			return address;

		string key = m_root.zuajhrbu.zxjscuqp(zwjmhpyc.zkfiltzi);
		if (key.Length == 0)
			key = m_root.zuajhrbu.zxjscuqp(zwjmhpyc.zkfiltzh);

		int separator = key.LastIndexOf('\u0001');
		if (separator != -1)
		{
			key = key.Substring(separator + 1);
			if (key.IndexOf('@') != -1)
				return key;
		}

		string smtpAddress = m_root.zuajhrbu.zxjscuqp(zwjmhpyc.zkfiluia);
		if (smtpAddress.IndexOf('@') != -1)
			address = smtpAddress;
		return address;
	}

	/// <summary>
	/// Fills the scalar fields, then walks substorages of the recipient kind to build To, Cc and
	/// Bcc, and finally reads the send time.
	/// </summary>
	private void ReadHeaderProperties()
	{
		MessageClass = m_root.zuajhrbu.zxjscuqp(zwjmhpyc.zkfiltsl);
		Subject = m_root.zuajhrbu.zxjscuqq(zwjmhpyc.zkfilttm, m_bodyEncoding);
		From.Name = m_root.zuajhrbu.zxjscuqq(zwjmhpyc.zkfiltxs, m_bodyEncoding);
		From.Address = GetSenderAddress();
		Headers = m_root.zuajhrbu.zxjscuqp(zwjmhpyc.zkfiltvy);
		MessageId = m_root.zuajhrbu.zxjscuqp(zwjmhpyc.zkfiltwo);
		InReplyTo = m_root.zuajhrbu.zxjscuqp(zwjmhpyc.zkfiltwq);
		References = m_root.zuajhrbu.zxjscuqp(zwjmhpyc.zkfiltwp);
		ReceivedBy.Name = m_root.zuajhrbu.zxjscuqp(zwjmhpyc.zkfilttv);
		ReceivedBy.Address = m_root.zuajhrbu.zxjscuqp(zwjmhpyc.zkfiltvr);
		RawData = m_root.zuajhrbu.zxjscuqn(zwjmhpyc.zkfiluaj);

		int count = m_root.zuajhrbt.zmtkmbyo;
		for (int i = 0; i < count; i++)
		{
			zwjmhpyf item = m_root.zuajhrbt[i];
			if (item.zuajhrbq != zwjmhpyb.zfgexfcq)
				continue;

			int type = item.zuajhrbu.zxjscuqo(zwjmhpyc.zkfiltxn);
			string addressType = item.zuajhrbu.zxjscuqp(zwjmhpyc.zkfiltzx);
			string address = item.zuajhrbu.zxjscuqp(zwjmhpyc.zkfiltzy);
			string name = item.zuajhrbu.zxjscuqq(zwjmhpyc.zkfiltzw, m_bodyEncoding);

			// Unlike GetSenderAddress, this compare is case-sensitive, so "smtp" also triggers the
			// fallback lookup, which is used only if it contains '@'.
			if (string.Compare(addressType, "SMTP") != 0)
			{
				string smtpAddress = item.zuajhrbu.zxjscuqp(zwjmhpyc.zkfiludb);
				if (smtpAddress.IndexOf('@') != -1)
					address = smtpAddress;
			}

			// Type 1 goes to To and 2 to Cc; every other value, including a missing 0, goes to
			// Bcc.
			if (type == 1)
				To.Add(new MailAddress(name, address));
			else if (type == 2)
				Cc.Add(new MailAddress(name, address));
			else
				Bcc.Add(new MailAddress(name, address));
		}

		// Reads the time entries in the reverse of the order WriteHeaderProperties writes them and
		// takes the first that exists as an Int64 via BitConverter.
		byte[] time = m_root.zunvbvpc().zldbsqcy(zwjmhpyc.zkfiltto);
		if (time == null)
			time = m_root.zunvbvpc().zldbsqcy(zwjmhpyc.zkfiluad);
		if (time == null)
			time = m_root.zunvbvpc().zldbsqcy(zwjmhpyc.zkfiluac);
		if (time != null)
			SentTime = BitConverter.ToInt64(time, 0);
	}

	/// <summary>
	/// A missing RTF property gives an empty array instead of null, which ReadBody relies on.
	/// </summary>
	public byte[] GetRtf()
	{
		byte[] data = m_root.zuajhrbu.zxjscuqn(zwjmhpyc.zkfiltwj);
		if (data == null)
			return new byte[0];
		return DecompressRtf((zwjmhpwf)data);
	}

	/// <summary>
	/// Returns false without copying when fewer than count bytes remain; DecompressRtf ignores the
	/// result after its own 16-byte check.
	/// </summary>
	private static bool ReadBytes(zwjmhpwf source, byte[] target, int count)
	{
		if (source.zrktypvt < count)
			return false;
		Buffer.BlockCopy(source.zrktypvl, source.zrktypvq, target, 0, count);
		source += count;
		return true;
	}

	/// <summary>
	/// Assembles a little-endian value whatever the platform, e.g. bytes 01 02 00 00 give 513.
	/// </summary>
	private static int ToInt32(byte[] data)
	{
		return data[0] + (data[1] << 8) + (data[2] << 16) + (data[3] << 24);
	}

	/// <summary>
	/// Input under 16 bytes, or with an unknown magic, gives an empty array. rawSize comes from the
	/// second word read and magic from the third.
	/// </summary>
	private byte[] DecompressRtf(zwjmhpwf buffer)
	{
		if (buffer.zrktypvt < 16)
			return new byte[0];

		uint rawSize = 0u;
		uint magic = 0u;
		byte[] word = new byte[4];
		ReadBytes(buffer, word, 4);
		ReadBytes(buffer, word, 4);
		rawSize = (uint)ToInt32(word);
		ReadBytes(buffer, word, 4);
		magic = (uint)ToInt32(word);
		ReadBytes(buffer, word, 4);

		if (magic == RtfUncompressedMagic)
		{
			// A raw size running past the buffer is clamped to the bytes left, so a short stream
			// is still copied.
			if (buffer.zrktypvq + (long)rawSize - 1L >= buffer.zrktypvl.Length)
				rawSize = (uint)(buffer.zrktypvl.Length - buffer.zrktypvq);
			if (rawSize == 0)
				return new byte[0];
			// One trailing NUL is dropped from an uncompressed body.
			if (buffer.zrktypvl[buffer.zrktypvq + (long)rawSize - 1L] == 0)
				rawSize--;
			byte[] result = new byte[rawSize];
			Buffer.BlockCopy(buffer.zrktypvl, buffer.zrktypvq, result, 0, (int)rawSize);
			return result;
		}

		if (magic == RtfCompressedMagic)
			return DecompressLzfu(buffer, rawSize);

		return new byte[0];
	}

	/// <summary>
	/// Decodes LZFu-compressed RTF into an output buffer that starts with the preset dictionary
	/// text, so back-references near the start can point into it. The dictionary is cut off again
	/// when the result is copied out.
	/// </summary>
	private byte[] DecompressLzfu(zwjmhpwf source, uint rawSize)
	{
		byte[] prebuf = Encoding.Default.GetBytes("{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\n\r\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx");
		int prebufLength = prebuf.Length;
		int flagCount = 0;
		int flags = 0;
		// A flag byte followed by eight 2-byte references (17 input bytes) expands to at most 136 output bytes.
		long maxRawSize = (long)source.zrktypvt * 8;
		// For example, 100 remaining input bytes cap rawSize at 800.
		if (rawSize > maxRawSize)
			rawSize = (uint)maxRawSize;
		byte[] output = new byte[prebufLength + rawSize];
		Buffer.BlockCopy(prebuf, 0, output, 0, prebufLength);
		int outPos = prebufLength;

		while (outPos < rawSize + prebufLength)
		{
			// A fresh flag byte is read every eight tokens and shifted right in between, so its
			// bits are used from least significant upward; a set bit means a two-byte reference, a
			// clear bit one literal byte.
			if (flagCount++ % 8 == 0)
			{
				if (source.zrktypvt < 1)
					break;
				flags = source.zyeuxokt();
				source++;
			}
			else
			{
				flags >>= 1;
			}

			if ((flags & 1) == 1)
			{
				if (source.zrktypvt < 2)
					break;
				int offset = source.zyeuxokt();
				source++;
				int length = source.zyeuxokt();
				source++;
				// Bytes 0x12 and 0x34 give offset 0x123 (291) and length 4 + 2 = 6. The offset is
				// placed in the current 4096-byte block: at outPos 300 the copy starts at 291, and
				// at outPos 200 it falls 4096 back, below zero, and decoding stops.
				offset = offset << 4 | length >> 4;
				length = (length & 15) + 2;
				offset = outPos / 4096 * 4096 + offset;
				if (offset >= outPos)
					offset -= 4096;

				if (offset < 0)
					break;

				int end = offset + length;
				// Copying one byte at a time lets a reference overlap its own output, so offset
				// outPos-1 with length 5 repeats one byte five times. The copy also stops at the
				// end of the buffer.
				while (offset < end && outPos < output.Length)
					output[outPos++] = output[offset++];
			}
			else
			{
				if (source.zrktypvt < 1)
					break;
				output[outPos++] = source.zyeuxokt();
				source++;
			}
		}

		// This checks the last slot of the whole buffer, which is also still 0 when the input ran
		// out before filling it.
		if (output[output.Length - 1] == 0)
			rawSize--;

		byte[] result = new byte[rawSize];
		Buffer.BlockCopy(output, prebufLength, result, 0, (int)rawSize);
		return result;
	}
}
