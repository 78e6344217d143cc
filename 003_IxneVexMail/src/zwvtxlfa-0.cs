internal partial class zwvtxlfa
{
	#region Private Methods Group

	/// <summary>
	/// Scans only the root's direct entries for a \deff word and makes the matching font the
	/// default, so \deff0 looks up FindFont("f0"). When several appear, the last one wins. When the
	/// id is not in the table, FindFont returns m_defaultFont and nothing changes. LoadFontTable
	/// calls this once the table is filled.
	/// </summary>
	private void ApplyDefaultFont()
	{
		for (int i = 0; i < m_root.Children.Count; i++)
		{
			RtfEntry entry = m_root.Children[i];
			if (string.Compare(entry.Key, "deff", true) == 0)
			{
				m_defaultFont = FindFont(string.Format("f{0}", entry.Value));
			}
		}
	}

	/// <summary>
	/// Matches font.Charset case-insensitively against the first column of s_charsetCodePages, so
	/// "fcharset204" gives 1251. Rows that hold "0" and charsets that are not listed both leave 0.
	/// In that case the \ansicpg value from LoadCodePage is used if one was found, so the result
	/// can still be 0.
	/// </summary>
	private int GetFontCodePage( FontInfo font )
	{
		int codePage = 0;
		int count = s_charsetCodePages.GetLength(0);
		for (int i = 0; i < count; i++)
		{
			if (string.Compare(font.Charset, s_charsetCodePages[i, 0], true) == 0)
			{
				codePage = int.Parse(s_charsetCodePages[i, 1]);
				break;
			}
		}

		if (codePage == 0 && m_defaultCodePage != 0)
			codePage = m_defaultCodePage;

		return codePage;
	}

	/// <summary>
	/// The parse appends the top-level groups to m_items, and only the first group becomes the
	/// root. The load steps must run in this order: LoadCodePage sets the fallback that
	/// GetFontCodePage reads, and the font and color tables remove their groups from the root so
	/// the converters never print them. Empty or brace-less input returns "".
	/// </summary>
	public string zgkurdjd( byte[] rtfData )
	{
		ParseDocument(m_items, (zwvtxlcl)rtfData);
		if (m_items.Count < 1)
			return "";

		m_root = m_items[0];

		LoadCodePage();
		LoadFontTable();
		LoadColorTable();
		DetectFromHtml();

		// A \fromhtml document carries its original HTML inside \htmltag groups, so that HTML is
		// pulled out; any other document is rebuilt from its formatting words.
		if (!m_fromHtml)
			return BuildHtml();

		return ExtractHtml();
	}

	/// <summary>
	/// Copies the images that ConvertPicture collected during zgkurdjd into a typed array. Read it
	/// after the conversion; before that the array is empty.
	/// </summary>
	public IxneVexMail.Attachment[] zottccjw
	{
		get
		{
			IxneVexMail.Attachment[] attachments = new IxneVexMail.Attachment[m_attachments.Count];
			for (int i = 0; i < m_attachments.Count; i++)
			{
				attachments[i] = m_attachments[i] as IxneVexMail.Attachment;
			}

			return attachments;
		}
	}

	/// <summary>
	/// The skip flag is passed by reference through every nested group, so an \htmlrtf switch keeps
	/// its effect after the group that set it ends.
	/// </summary>
	private string ExtractHtml()
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		bool vnci = false;

		sb.Append( ExtractHtmlText(m_root.Children, ref vnci ) );

		return sb.ToString();
	}

	private string ConvertHtmlControlWord( RtfEntry entry )
	{
		FontInfo font=null;
		string res = "";
		string cmd = entry.Text;
		if ( string.Compare(cmd, "par", true) == 0 || string.Compare(cmd, "line", true) == 0 )
		{
			res = "\r\n";
		}
		else if ( string.Compare(cmd, "tab", true) == 0 )
		{
			res = "\t";
		}
		else if ( string.Compare(cmd, "~", true) == 0 )
		{
			res = "&nbsp;";
		}
		else if ( string.Compare(entry.Key, "f", true) == 0 /*Font Reference*/ )
		{
			font = FindFont(entry.Text);
			m_codePage = GetFontCodePage(font);
			if (m_codePage == 42)
				m_codePage = GetFontCodePage(font);
		}
		else if ( string.Compare(entry.Key, "u", true) == 0 )
		{
			try
			{
				int code = entry.Value;
				if (code < 0)
					code += 65536;

				char ch = System.Convert.ToChar(code);
				res += ch.ToString();
			}
			catch
			{
			}
		}

		return res;
	}

	/// <summary>
	/// Gathers consecutive \'hh words into one hex string and decodes all the bytes together with
	/// m_codePage, so a double-byte character split across two escapes, such as \'c4\'e3, decodes
	/// as one character. On return, index points at the last entry used, because the caller's for
	/// loop adds one.
	/// </summary>
	private string DecodeHexChars( RtfEntryList items, ref int index )
	{
		int count = items.Count;
		string str = "";

		string enString = "";

		string unencodeString="";
		int unencodePart = index;
		for( ; unencodePart < count; unencodePart++ )
		{
			RtfEntry entry = items[unencodePart];
			
			if( entry.Type != RtfEntryType.ControlWord )
			{			
				index = unencodePart - 1;
				break;
			}

			string cmd = entry.Text;
			if ( string.Compare(cmd , 0, "'", 0 , "'".Length, true) != 0 )
			{
				index = unencodePart - 1;
				break;			
			}

			// A word too short to hold a hex pair is kept as plain text, and index is moved one
			// past it.
			if( cmd.Length < 3 )
			{	
				index = unencodePart;
				unencodeString = cmd;
				index++;
				break;
			}

			enString += cmd.Substring(1, 2);

			// The parser lets letters and digits, and a space, follow \' in the same word, so
			// "'e9abc" decodes e9 and adds "abc" as plain text after it.
			if( cmd.Length > 3 )
			{
				index = unencodePart;
				unencodeString = cmd.Substring(3);				
				break;
			}
		}

		// The run reached the end of the list; count - 1 makes the caller's loop stop.
		if (unencodePart == count)
			index = count - 1;

		if (enString.Length > 0)
		{	
			string src = enString.ToString();
			byte[] data = new byte[src.Length/2];
			for ( int i=0; i<data.Length; i++ )
			{
				data[i] = byte.Parse ( src.Substring(i*2,2), System.Globalization.NumberStyles.HexNumber);
			}
			
			System.Text.Encoding encoding = System.Text.Encoding.Default;
				
			encoding = System.Text.Encoding.GetEncoding(m_codePage);					
			
			str = encoding.GetString(data, 0, data.Length);
		}

		str += unencodeString;
		
		return str;
	}

	/// <summary>
	/// Walks a \fromhtml tree. \htmlrtf or \htmlrtf1 switches output off and \htmlrtf0 switches it
	/// back on. Text is appended without HTML-encoding because it is the original markup. The code
	/// page is saved in fon and restored after each nested group, so a font change inside a group
	/// does not carry over to later text.
	/// </summary>
	private string ExtractHtmlText( RtfEntryList items, ref bool skip )
	{
		int fon = m_codePage;

		System.Text.StringBuilder sb = new System.Text.StringBuilder();

		int count = items.Count;

		if (count > 1)
		{
			RtfEntry first = items[0];
			// A \* group is kept only when its second entry's key is htmltag. Key drops the
			// number, so {\*\htmltag84 <p>} qualifies and other optional destinations produce
			// nothing.
			if( first.Type == RtfEntryType.ControlWord && string.Compare(first.Text, "*", true) == 0)
			{
				string htmlrtf = items[1].Key;
				if (string.Compare(htmlrtf, "htmltag", true) != 0)
					return sb.ToString();
			}
		}

		bool numhex = false;

		for (int i = 0; i < count; i++)
		{
			RtfEntry entry = items[i];
			RtfEntryType id = entry.Type;

			switch (id)
			{
				case RtfEntryType.ControlWord:
				{
					numhex = false;

					if ( string.Compare(entry.Text, "htmlrtf", true) == 0 || string.Compare(entry.Text, "htmlrtf1", true) == 0 )
						skip = true;
					else if ( string.Compare(entry.Text, "htmlrtf0", true) == 0 )
						skip = false;
					
					if ( string.Compare( entry.Text , 0, "'", 0 , "'".Length, true) == 0 )
					{
						if ( skip )
							continue;

						sb.Append(DecodeHexChars(items, ref i));
						continue;
					}

					if ( !skip )
					{
						sb.Append(ConvertHtmlControlWord(entry));
						numhex = (string.Compare(entry.Key, "u", true) == 0);
					}
						
					if( (!skip) && string.Compare(entry.Key, "f", true) == 0 )
					{
						FontInfo font = FindFont(entry.Text);

						m_codePage = GetFontCodePage(font);
						if (m_codePage == 42)
							m_codePage = GetFontCodePage(font);
					}

					break;
				}
				case RtfEntryType.Text:
				{
					if( !skip )
						sb.Append(entry.GetString(m_codePage, numhex));
					numhex = false;
					break;
				}
				case RtfEntryType.Group:
				{
					sb.Append(ExtractHtmlText(entry.Children, ref skip));
					m_codePage = fon;
					numhex = false;
					break;
				}
			}
		}		

		return sb.ToString();
	}

	/// <summary>
	/// Skips leading "*" entries, then checks whether the first other entry is exactly "pict" or
	/// "shppict" (case-sensitive). A group's Text is its first child's text, so a nested {\pict
	/// ...} group also matches.
	/// </summary>
	private bool IsPictureGroup( RtfEntryList items )
	{
		int i = 0;
		int count = items.Count;
		while (i < count)
		{
			RtfEntry entry = items[i++];
			if ( string.Compare(entry.Text, "*", false) == 0 )
				continue;

			if ( string.Compare(entry.Text, "pict", false) != 0 && string.Compare(entry.Text, "shppict", false) != 0 )
				break;

			return true;
		}

		return false;
	}

	/// <summary>
	/// Same scan for "nonshppict"; ConvertGroup outputs nothing for such groups, so the alternate
	/// copy of a picture is dropped.
	/// </summary>
	private bool IsNonShapePictureGroup( RtfEntryList items )
	{
		int i = 0;
		int count = items.Count;
		while (i < count)
		{
			RtfEntry entry = items[i++];
			if ( string.Compare(entry.Text, "*", false) == 0 )
				continue;

			if ( string.Compare(entry.Text, "nonshppict", false) != 0 )
				break;

			return true;
		}

		return false;
	}

	/// <summary>
	/// IndexOf compares Text, so it finds either a \pict word in this list or a child group that
	/// starts with pict; for a group, the search moves into its children. The last Text entry holds
	/// the image. If a \bin word comes just before it, its bytes are raw; otherwise it is hex with
	/// CR, LF and spaces removed. Returns null when there is no pict or no text.
	/// </summary>
	private byte[] GetPictureData( RtfEntryList items )
	{
		int pictIndex = items.IndexOf("pict");
		if (pictIndex == -1)
			return null;

		RtfEntry shpInst = items[pictIndex];

		RtfEntryList itemscoll = (shpInst.Type == RtfEntryType.ControlWord)?items:shpInst.Children;

		int count = itemscoll.Count;

		RtfEntry entry = null;
		bool isReadData = false;
		for (int i = count - 1; i >= 0; i--)
		{
			RtfEntry binEntry = itemscoll[i];
			if ( binEntry.Type == RtfEntryType.Text )
			{
				entry = binEntry;

				if( i > 0 && string.Compare(itemscoll[i-1].Key, "bin", true) == 0 )
				{
					isReadData = true;
				}
				break;
			}
		}

		if (entry == null)
			return null;

		if (!isReadData)
		{
			string str = System.Text.Encoding.UTF8.GetString(entry.Data, 0, entry.Data.Length);
			str = str.Replace("\r","").Replace("\n","").Replace(" ","");

			return zgkurdjo(str);	
		}
		else
		{
			return entry.Data;
		}
	}

	/// <summary>
	/// Turns each pair of hex characters into one byte, so "89504E" gives {0x89, 0x50, 0x4E}. An
	/// odd length returns null, an empty string gives an empty array, and a non-hex character makes
	/// byte.Parse throw.
	/// </summary>
	public static byte[] zgkurdjo( string intStr)
	{
		if (intStr.Length % 2 != 0)
			return null;

		byte[] intData = new byte[intStr.Length / 2];
		for (int i = 0; i < intData.Length; i++)
		{
			string pair = intStr.Substring(i * 2, 2);
			intData[i] = byte.Parse(pair, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
		}
				
		return intData;
	}
	
	/// <summary>
	/// Depth-first search in which the first match wins. pngblip and jpegblip are compared on the
	/// whole word; the bitmap and metafile forms are compared on Key, which drops the number, so
	/// \wmetafile8 gives ".wmf". An empty result means the format is not handled.
	/// </summary>
	private string GetPictureExtension( RtfEntryList items )
	{
		string fileExt = "";		
		int count = items.Count;
		for( int i = 0 ; i < count ; i++ )
		{
			RtfEntry entry = items[i];

			if (entry.Type == RtfEntryType.Text)
				continue;

			string cmd = entry.Text;
			string value = entry.Key;

			if ( string.Compare(cmd, "pngblip", true) == 0 )
			{
				fileExt = ".png";
				break;
			}
			else if ( string.Compare(cmd, "jpegblip", true) == 0 )
			{
				fileExt = ".jpg";
				break;
			}
			else if ( string.Compare(value, "dibitmap", true) == 0 || string.Compare(value, "wbitmap", true) == 0 )
			{
				fileExt = ".bmp";
				break;
			}	
			else if ( string.Compare(value, "wmetafile", true) == 0 )
			{
				fileExt = ".wmf";
				break;
			}

			if (entry.Type != RtfEntryType.Group)
				continue;

			fileExt = GetPictureExtension(entry.Children);
			if (fileExt.Length> 0)
				break;			
		}

		return fileExt;
	}

	/// <summary>
	/// Gives "" when the group also holds nonshppict, when the format is unknown, or when there is
	/// no data. Otherwise it stores a new attachment and returns an img tag whose cid: URL is that
	/// attachment's Content-ID.
	/// </summary>
	private string ConvertPicture( RtfEntryList items )
	{
		if (items.IndexOf("nonshppict") != -1)
			return "";

		string fileExt = GetPictureExtension(items);

		if (fileExt.Length == 0)
			return "";

		byte[] data = GetPictureData(items);
		
		if (data == null)
			return "";

		IxneVexMail.Attachment attach = CreateImageAttachment(fileExt, data);

		string htmlImg = string.Format("<img src=\"cid:{0}\" />", attach.ContentID);

		m_attachments.Add(attach);
		
		return htmlImg;
	}

	/// <summary>
	/// Builds a complete MIME part: the headers, a blank line, and then the body that
	/// zwvtxlfk.znmnpyng produces from the image with 76 and CRLF. The same GUID names the file and
	/// forms the Content-ID, so the img tag from ConvertPicture refers to this part. The header
	/// collection is parsed from the header bytes only.
	/// </summary>
	private IxneVexMail.Attachment CreateImageAttachment(string fileExt, byte[] imageData)
	{		
		System.Guid guid = System.Guid.NewGuid();
		string strGUID = guid.ToString("D");

		string fileName = string.Format("{0}{1}", strGUID, fileExt);
		string encodedFileName = zwvtxlfk.znmnpyne(fileName, "utf-8", IxneVexMail.HeaderEncodingType.EncodingAuto);
		
		// An empty image is replaced with a single CRLF before encoding.
		if ( imageData.Length == 0 )
			imageData = new byte[] {0x0D, 0x0A};
		
		byte[] base64Data = zwvtxlfk.znmnpyng(imageData, 76, "\r\n");
		string mediaType = zwvtxlfk.znmnpyns(fileName);

		//fix to standard media type
		if ( string.Compare(mediaType, "application/x-msmetafile", true) == 0 )
			mediaType = "image/wmf";

		string headers = string.Format("Content-Type: {0};\r\n\tname=\"{1}\"\r\n", mediaType, encodedFileName);
		headers += "Content-Transfer-Encoding: base64\r\n";
		headers += string.Format("Content-ID: <{0}>\r\n\r\n", strGUID);
		
		byte[] headerData = System.Text.Encoding.UTF8.GetBytes(headers);

		byte[] bytes = new byte[headerData.Length + base64Data.Length];
		
		System.Buffer.BlockCopy(headerData, 0, bytes, 0, headerData.Length);
		System.Buffer.BlockCopy(base64Data, 0, bytes, headerData.Length, base64Data.Length);

		IxneVexMail.Attachment attach = new IxneVexMail.Attachment()
		{
			m_data = bytes,
			m_index = 0,
			m_len = bytes.Length,
			m_headerCollection = ParseHeaders(headerData, 0)
		};

		return attach;	
	}

	/// <summary>
	/// Parses a block of header lines into a HeaderCollection and reads at most 1048576 bytes. A
	/// line that begins with a space or tab does not end the current header, so a folded header
	/// such as "Content-Type: image/png;\r\n\tname=..." is stored as one item. Only lines with a
	/// colon after their first character are kept.
	/// </summary>
	private IxneVexMail.HeaderCollection ParseHeaders( byte[] data, int offset )
	{
		IxneVexMail.HeaderCollection headers = new IxneVexMail.HeaderCollection();

		int maxSize = 1048576;
		byte[] buffer = null;

		zwvtxlcl start = (zwvtxlcl)data;
		start += offset;

		zwvtxlcl end = start.zcfxumux();
		if (end != null)
		{
			int size = end - start;
			if (size >= maxSize)
				size = maxSize;

			buffer = new byte[size];
			System.Buffer.BlockCopy(data, start.zoqrimni, buffer, 0, size);
			start = (zwvtxlcl)buffer;
		}

		if (start.zoqrimnl > maxSize)
		{
			buffer = new byte[maxSize];
			System.Buffer.BlockCopy(start.zoqrimnd, start.zoqrimni, buffer, 0, maxSize);
			start = (zwvtxlcl)buffer;
		}

		zwvtxlcl line = start.zcfxumum();
		zwvtxlcl next = line.zcfxumum();
		while ((next = next.zcfxumut()) != null)
		{
			if (next.zoqrimnj == ' ' || next.zoqrimnj == '\t')
				continue;

			string header = line.zcfxumvi(next - line).Trim("\r\n \t".ToCharArray());
			int pos = header.IndexOf(":");
			if (header.Length > 0 && pos != -1 && pos != 0)
			{
				headers.Add(new IxneVexMail.HeaderItem(header));
			}

			line = next;
		}

		// The loop adds a header only when the next one starts, so the last header is handled
		// here.
		if (line != null)
		{
			string header = line.ToString().Trim("\r\n \t".ToCharArray());
			int pos = header.IndexOf(":");
			if (header.Length > 0 && pos != -1 && pos != 0)
			{
				headers.Add(new IxneVexMail.HeaderItem(header));
			}
		}

		return headers;
	}
	
	/// <summary>
	/// Converts one group for the non-\fromhtml path. Picture groups become img tags. Nonshppict,
	/// \stylesheet, \info and \pict-first groups produce nothing, and so does a \* group unless its
	/// second key is htmltag; mhtmltag is rejected first. Groups with fewer than two entries skip
	/// these checks. Text is HTML-encoded with the current code page.
	/// </summary>
	private string ConvertGroup( RtfEntryList items )
	{
		if ( IsPictureGroup(items) )
			return ConvertPicture(items);

		if ( IsNonShapePictureGroup(items) )
			return "";

		System.Text.StringBuilder sb = new System.Text.StringBuilder();

		int count = items.Count;

		if (count > 1)
		{
			RtfEntry first = items[0];
			if (first.Type == RtfEntryType.ControlWord)
			{
				if (string.Compare(first.Text, "*", true) == 0)
				{
					if (string.Compare(items[1].Key, "mhtmltag", true) == 0)
						return sb.ToString();

					if (string.Compare(items[1].Key, "htmltag", true) != 0)
						return sb.ToString();
				}

				if (string.Compare(first.Text, "stylesheet", true) == 0)
					return sb.ToString();

				if (string.Compare(first.Text, "info", true) == 0)
					return sb.ToString();

				if (string.Compare(first.Text, "pict", true) == 0)
					return sb.ToString();
			}
		}

		for (int i = 0; i < count; i++)
		{
			RtfEntry entry = items[i];
			RtfEntryType id = entry.Type;

			switch (id)
			{
				case RtfEntryType.ControlWord:
				{
					if (string.Compare(entry.Text, 0, "'", 0, "'".Length, true) == 0)
					{
						sb.Append(DecodeHexChars(items, ref i));
						break;
					}
					sb.Append( ConvertControlWords( items, ref i) );
					break;
				}
				case RtfEntryType.Text:
				{
					sb.Append(System.Net.WebUtility.HtmlEncode(entry.GetString(m_codePage)));
					break;
				}
				case RtfEntryType.Group:
				{
					sb.Append(ConvertGroup(entry.Children));
					// Formatting set inside the nested group is replaced by a fresh TextFormat, so
					// bold or size does not carry past its closing brace; m_codePage is not
					// restored.
					m_format = new TextFormat();

					break;
				}
			}
		}

		// Closes the spans that were opened while this group was converted.
		sb.Append(m_spanEnd);
		m_spanEnd = "";

		return sb.ToString();
	}

	/// <summary>
	/// Handles a run of consecutive control words starting at index. Paragraph words open a div
	/// whose style keeps growing until a character word, an output word or the end of the run
	/// closes the opening tag with "\"&gt;". Character words only change m_format; the span is
	/// written once, and its "&lt;/span&gt;" is queued in m_spanEnd. Example: "\pard\qc\b\fs28 Hi"
	/// gives a centered div, then a bold 14pt span, before "Hi". Index is left one before the entry
	/// that stopped the run, because the caller's loop adds one.
	/// </summary>
	private string ConvertControlWords( RtfEntryList items, ref int index )
	{
		int count = items.Count;

		System.Text.StringBuilder sb = new System.Text.StringBuilder();
		
		bool isFormat = false;
		bool isDiv = false;
		string strEndFont = "</span>";
		for (int i = index; i < count; i++)
		{
			RtfEntry entry = items[i];
			RtfEntryType id = entry.Type;

			if (id != RtfEntryType.ControlWord)
			{
				index = i;
				index--;

				if ( isFormat )
				{
					sb.Append(BuildSpan(m_format));
					isFormat = false;
					m_spanEnd += strEndFont;
				}

				if (isDiv)
					sb.Append("\">");

				return sb.ToString();
			}
			
			if ( string.Compare(entry.Text , 0, "'", 0, "'".Length , true) == 0)
			{
				index = i;
				index--;
				
				if ( isFormat )
				{
					sb.Append(BuildSpan(m_format));
					isFormat = false;
					m_spanEnd += strEndFont;
				}

				if (isDiv)
					sb.Append("\">\r\n");

				return sb.ToString();
			}

			string cmd = entry.Text;
			string key = entry.Key;
			
			// The first paragraph word in a run closes pending spans and the previous div
			// (m_divEnd) before opening a new div; later ql, qc or qr words in the same run only
			// add text-align rules.
			if( string.Compare(cmd, "pard", true) == 0 )
			{
				sb.Append(m_spanEnd);
				m_spanEnd = "";
				if ( !isDiv )
				{
					sb.Append(m_divEnd);
					sb.Append("\r\n<div style=\"");

					isDiv = true;
					m_divEnd = "</div>\r\n";
				}
			}
			else if ( string.Compare(cmd, "ql", true) == 0 )
			{
				sb.Append(m_spanEnd);
				m_spanEnd = "";
				if ( !isDiv )
				{
					sb.Append(m_divEnd);
					sb.Append("\r\n<div style=\"");

					isDiv = true;
					m_divEnd = "</div>\r\n";
				}
				sb.Append("text-align: left; ");
			}
			else if ( string.Compare(cmd, "qc", true) == 0 )
			{
				sb.Append(m_spanEnd);
				m_spanEnd = "";
				if ( !isDiv )
				{
					sb.Append(m_divEnd);
					sb.Append("\r\n<div style=\"");

					isDiv = true;
					m_divEnd = "</div>\r\n";
				}
				sb.Append("text-align: center; ");
			}
			else if ( string.Compare(cmd, "qr", true) == 0 )
			{
				sb.Append(m_spanEnd);
				m_spanEnd = "";
				if ( !isDiv )
				{
					sb.Append(m_divEnd);
					sb.Append("\r\n<div style=\"");

					isDiv = true;
					m_divEnd = "</div>\r\n";
				}
				sb.Append("text-align: right; ");
			}
			else if ( string.Compare(key, "fs", true) == 0)
			{
				if (isDiv)
				{
					sb.Append("\">");
					isDiv = false;
				}
				
				// The first character word in a run closes the spans still pending, so a new span
				// never nests inside the old one.
				if ( !isFormat )
				{
					sb.Append(m_spanEnd);
					m_spanEnd = "";
					isFormat = true;
				}

				int fontSize = entry.Value;

				// RTF sizes are in half-points, so \fs28 becomes 14pt; integer division turns
				// \fs23 into 11.
				m_format.FontSize = fontSize / 2;

				continue;
			}
			else if ( string.Compare(key, "f", true) == 0 )
			{
				if (isDiv)
				{
					sb.Append("\">");
					isDiv = false;
				}
				
				if ( !isFormat )
				{
					sb.Append( m_spanEnd);
					m_spanEnd = "";
					isFormat = true;
				}

				FontInfo font = FindFont(entry.Text);

				m_codePage = GetFontCodePage(font);

				m_format.Font = font;

				continue;
			}
			else if ( string.Compare(key, "cf", true) == 0 )
			{
				if (isDiv)
				{
					sb.Append("\">");
					isDiv = false;
				}
				
				if ( !isFormat )
				{
					sb.Append(m_spanEnd);
					m_spanEnd = "";
					isFormat = true;
				}
				
				int cfnum = entry.Value;
				
				string color = GetColor(cfnum);
				
				m_format.Color = color;
			}
			else if ( string.Compare(cmd, "b", true) == 0 )
			{
				if (isDiv)
				{
					sb.Append("\">");
					isDiv = false;
				}
				
				if ( !isFormat )
				{
					sb.Append(m_spanEnd);
					m_spanEnd = "";
					isFormat = true;
				}
			
				m_format.Bold = true;
				continue;
			}
			else if ( string.Compare(cmd, "b0", true) == 0 )
			{
				if (isDiv)
				{
					sb.Append("\">");
					isDiv = false;
				}
				
				if ( !isFormat )
				{
					sb.Append(m_spanEnd);
					m_spanEnd = "";
					isFormat = true;
				}
			
				m_format.Bold = false;
				continue;
			}
			else if ( string.Compare(cmd, "i", true) == 0 )
			{
				if (isDiv)
				{
					sb.Append("\">");
					isDiv = false;
				}
				
				if ( !isFormat )
				{
					sb.Append(m_spanEnd);
					m_spanEnd = "";
					isFormat = true;
				}
			
				m_format.Italic = true;
				continue;
			}
			else if ( string.Compare(cmd, "i0", true) == 0 )
			{
				if (isDiv)
				{
					sb.Append("\">");
					isDiv = false;
				}
				
				if ( !isFormat )
				{
					sb.Append(m_spanEnd);
					m_spanEnd = "";
					isFormat = true;
				}
			
				m_format.Italic = false;
				continue;
			}
			else if ( string.Compare(cmd, "ul", true) == 0 )
			{
				if (isDiv)
				{
					sb.Append("\">");
					isDiv = false;
				}
				
				if ( !isFormat )
				{
					sb.Append(m_spanEnd);
					m_spanEnd = "";
					isFormat = true;
				}
			
				m_format.Underline = true;
				continue;
			}
			else if ( string.Compare(cmd, "ulnone", true) == 0 )
			{
				if (isDiv)
				{
					sb.Append("\">");
					isDiv = false;
				}
				
				if ( !isFormat )
				{
					sb.Append(m_spanEnd);
					m_spanEnd = "";
					isFormat = true;
				}
			
				m_format.Underline = false;
				continue;
			}	
			else if ( string.Compare(cmd, "strike", true) == 0 )
			{
				if (isDiv)
				{
					sb.Append("\">");
					isDiv = false;
				}
				
				if ( !isFormat )
				{
					sb.Append(m_spanEnd);
					m_spanEnd = "";
					isFormat = true;
				}
			
				m_format.Strike = true;
				continue;
			}
			else if ( string.Compare(cmd, "strike0", true) == 0 )
			{
				if (isDiv)
				{
					sb.Append("\">");
					isDiv = false;
				}
				
				if ( !isFormat )
				{
					sb.Append(m_spanEnd);
					m_spanEnd = "";
					isFormat = true;
				}
			
				m_format.Strike = false;
				continue;
			}
			else if ( (string.Compare(cmd, "par", true) == 0) || (string.Compare(cmd, "line", true) == 0) )
			{
				if (isDiv)
				{
					sb.Append("\">");
					isDiv = false;
				}

				if ( isFormat )
				{
					// Output words (par, line, tab, rdblquote) first write any pending span, so
					// the text they produce carries the current format.
					sb.Append(BuildSpan(m_format));
					isFormat = false;
					m_spanEnd += strEndFont;
				}
				
				sb.Append("<br/>");
				continue;
			}
			else if ( string.Compare(cmd, "tab", true) == 0 )
			{
				if (isDiv)
				{
					sb.Append("\">");
					isDiv = false;
				}
			
				if ( isFormat )
				{
					sb.Append(BuildSpan(m_format));
					isFormat = false;
					m_spanEnd += strEndFont;
				}
				
				sb.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
				continue;
			}
			else if ( string.Compare(cmd, "rdblquote", true) == 0 )
			{
				if (isDiv)
				{
					sb.Append("\">");
					isDiv = false;
				}
			
				if ( isFormat )
				{
					sb.Append(BuildSpan(m_format));
					isFormat = false;
					m_spanEnd += strEndFont;
				}
				
				sb.Append("\"");
				continue;
			}
			else
			{
				continue;
			}
		}

		if (isDiv)
		{
			sb.Append("\">");
			isDiv = false;
		}

		// The run reached the end of the list; count makes the caller's loop stop.
		index = count;

		if ( isFormat )
		{
			sb.Append(BuildSpan(m_format));
			isFormat = false;
			m_spanEnd += strEndFont;
		}

		return sb.ToString();
	}

	/// <summary>
	/// Writes an opening span tag from the format. The font name is used when set, otherwise the
	/// family word. Strike takes precedence over underline, because only one text-decoration rule
	/// is written.
	/// </summary>
	private string BuildSpan( TextFormat format )
	{
		System.Text.StringBuilder sb = new System.Text.StringBuilder();

		sb.Append("<span style=\"");

		sb.Append(string.Format("font-family: {0}; ", (format.Font.Name.Length==0)?format.Font.Family:format.Font.Name));
		sb.Append(string.Format("font-size: {0}pt; ", format.FontSize));
		sb.Append(string.Format("color: {0};", format.Color));
		sb.Append(string.Format("font-weight: {0};", (format.Bold)?"bold":"normal"));
		sb.Append(string.Format("font-style: {0};", (format.Italic)?"italic":"normal"));
		if (!format.Strike)
			sb.Append(string.Format("text-decoration: {0};", ( format.Underline )?"underline":"none"));
		else
			sb.Append(string.Format("text-decoration: {0};", ( format.Strike )?"line-through":"none"));
		
		sb.Append("\" >");

		return sb.ToString();
	}


	/// <summary>
	/// Wraps the converted root in a UTF-8 page whose body uses the default font at 12pt. m_divEnd
	/// closes the last div that is still open, since each div is closed only when the next one
	/// opens.
	/// </summary>
	private string BuildHtml()
	{
		System.Text.StringBuilder ret = new System.Text.StringBuilder();

		ret.Append("<!doctype html>\r\n");
		ret.Append("<html><head>\r\n");
		ret.Append("<meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\" />\r\n");
		ret.Append("</head>\r\n");

		FontInfo defaultFont = m_defaultFont;
		ret.Append(string.Format("<body style=\"font-family: {0};font-size:12pt;\" >", (defaultFont.Name.Length == 0) ? defaultFont.Family : defaultFont.Name));
		
		ret.Append(ConvertGroup(m_root.Children));
		
		ret.Append(m_divEnd);
		ret.Append("</body>\r\n</html>\r\n");

		return ret.ToString();
	}	

	/// <summary>
	/// Reads one font entry such as {\f1\fswiss\fcharset0 Arial;} into Id "f1", Family "fswiss",
	/// Charset "fcharset0" and Name "Arial", with the trailing semicolon trimmed. Fewer than three
	/// entries are ignored. If the first entry has no numeric parameter, reading starts one entry
	/// later; if the second has none either, the entry is skipped. When several text chunks appear,
	/// the last one sets the name.
	/// </summary>
	private void AddFont( RtfEntryList items )
	{
		if (items.Count < 3)
			return;

		FontInfo newFont = new FontInfo();
		int firstentry = 0;

		if ( items[0].Key.Length == 0 )
		{
			if ( items[1].Key.Length == 0 )
				return;

			firstentry = 1;
		}

		newFont.Id = items[firstentry].Text;
		newFont.Family = items[firstentry + 1].Text;

		int count = items.Count;
		for (int i = firstentry+1; i < count; i++)
		{
			RtfEntry entry = items[i];

			if ( entry.Type == RtfEntryType.ControlWord )
			{
				if ( string.Compare(entry.Key, "fcharset", true) == 0 )
					newFont.Charset = entry.Text;
			}
			else if ( entry.Type == RtfEntryType.Text )
			{
				newFont.Name = entry.GetString(0).TrimEnd(";".ToCharArray());
			}
		}

		m_fonts.Add(newFont);
	}

	/// <summary>
	/// Only the first top-level group that starts with fonttbl is read. Its leading \fonttbl word
	/// has no children, so AddFont skips it. The group is removed so the font names are not
	/// printed, and then the \deff default is applied.
	/// </summary>
	private void LoadFontTable()
	{
		m_fonts.Clear();

		RtfEntryList items = m_root.Children;
		int count = items.Count;
		for (int i = 0; i < count; i++)
		{
			RtfEntry entry = items[i];
			if (entry.Type != RtfEntryType.Group)
				continue;

			string pkey = entry.Text;

			if (string.Compare(pkey, 0, "fonttbl", 0, "fonttbl".Length, true) == 0)
			{
				RtfEntryList fonttbl = entry.Children;

				int fonttblCount = fonttbl.Count;

				for (int k = 0 ; k < fonttblCount ; k++)
				{
					AddFont(fonttbl[k].Children);
				}

				items.RemoveAt(i);
				break;
			}
		}

		ApplyDefaultFont();
	}

	/// <summary>
	/// Matches the id case-insensitively and falls back to m_defaultFont when the table is empty or
	/// the id is not found.
	/// </summary>
	private FontInfo FindFont( string fontId )
	{
		if ( m_fonts.Count == 0 )
		{
			return m_defaultFont;
		}

		int count = m_fonts.Count;
		for (int i = 0; i < count; i++)
		{
			FontInfo font = m_fonts[i];
			if (string.Compare(font.Id, fontId, true) == 0)
			{
				return font;
			}
		}

		return m_defaultFont;
	}

	/// <summary>
	/// With no color table the result is black. An index outside the table gives entry 0, so \cf3
	/// with two colors uses m_colors[0].
	/// </summary>
	private string GetColor( int colorIndex )
	{
		if( m_colors.Count == 0 )
		{
			return "#000000";
		}
		
		if ( (colorIndex >= 0) && (colorIndex < m_colors.Count))
			return m_colors[colorIndex] as string;


		return m_colors[0] as string;
	}

	/// <summary>
	/// Collects the \red, \green and \blue values until a text entry ending in ';' completes one
	/// color. Each semicolon adds a color and clears the values. "\red255\green0\blue0;" gives
	/// "#ff0000". A semicolon right after \colortbl adds "#000000" as entry 0.
	/// </summary>
	private void AddColors( RtfEntryList items )
	{
		int r = 0, g = 0, b = 0;
		int count = items.Count;
		for (int i = 0; i < count; i++)
		{
			RtfEntry entry = items[i];
			
			if ( string.Compare(entry.Key, "red", true) == 0 )
				r = entry.Value;
			else if ( string.Compare(entry.Key, "green", true) == 0 )
				g = entry.Value;
			else if ( string.Compare(entry.Key, "blue", true) == 0 )
				b = entry.Value;

			string value = entry.Text;
			if ( value.Length > 0 )
			{
				if ( value[value.Length - 1] == ';' )
				{
					string color = string.Format("#{0}{1}{2}", r.ToString("x2"), g.ToString("x2"), b.ToString("x2"));
					m_colors.Add(color);
					r = 0;
					g = 0;
					b = 0;
				}
			}
		}
	}

	/// <summary>
	/// Fills m_colors from the first top-level colortbl group and then removes that group from the
	/// root so its values are not printed.
	/// </summary>
	private void LoadColorTable()
	{
		m_colors.Clear();

		RtfEntryList items = m_root.Children;
		int count = items.Count;
		for (int i = 0; i < count; i++)
		{
			RtfEntry entry = items[i];
			if (entry.Type != RtfEntryType.Group)
				continue;

			string pkey = entry.Text;
			if( string.Compare(pkey, 0, "colortbl", 0, "colortbl".Length, true) == 0)
			{
				RtfEntryList colortbl = entry.Children;
				AddColors(colortbl);
				items.RemoveAt(i);
				break;
			}
		}
	}

	/// <summary>
	/// Only the first 64 root entries are checked for a word starting with fromhtml, such as
	/// \fromhtml1.
	/// </summary>
	private void DetectFromHtml()
	{
		RtfEntryList items = m_root.Children;

		int count = items.Count;
		for (int i = 0; i < count && i<64 ; i++)
		{
			RtfEntry entry = items[i];

			if (entry.Type != RtfEntryType.ControlWord )
			{
				continue;
			}

			string key = entry.Text;
			if (string.Compare(key, 0, "fromhtml", 0, "fromhtml".Length, true) != 0)
			{
				continue;
			}

			m_fromHtml = true;
			break;
						
		}
	}

	/// <summary>
	/// Reads \ansicpgN from the root words that come before the first \deff word; "ansicpg1251"
	/// sets both the current and the default code page to 1251. A suffix that is not a number makes
	/// int.Parse throw.
	/// </summary>
	private void LoadCodePage()
	{
		RtfEntryList items = m_root.Children;

		int count = items.Count;
		for (int i = 0; i < count; i++)
		{
			RtfEntry entry = items[i];

			if (entry.Type != RtfEntryType.ControlWord)
				continue;

			string key = entry.Text;
			if (string.Compare(key, 0, "deff", 0, "deff".Length, true) == 0)
			{
				break;
			}

			if ( string.Compare(key, 0, "ansicpg", 0, "ansicpg".Length, true) == 0 )
			{
				m_codePage = int.Parse( key.Substring( "ansicpg".Length ) );
				m_defaultCodePage = m_codePage;
				break;
			}
		}

	}

	/// <summary>
	/// Creates one group entry for each top-level '{' and lets ParseGroup fill it. ParseGroup
	/// returns the position after the matching '}', or null when input ends inside the group, and
	/// null ends the loop.
	/// </summary>
	private void ParseDocument( RtfEntryList items, zwvtxlcl data )
	{
		zwvtxlcl pEnd = data.zcfxumum();
		zwvtxlcl pSearch = null;

		for (; (pSearch = pEnd.zcfxumun('{')) != null; pEnd = pSearch.zcfxumum())
		{
			RtfEntry lpEntry = new RtfEntry();
			lpEntry.Kind = RtfEntryType.Group;
			items.Add(lpEntry);

			pSearch++;
			pSearch = ParseGroup(lpEntry.Children, pSearch);
			
			if (pSearch == null)
				break;
		}
	}

	/// <summary>
	/// Turns the bytes of one group into entries: text chunks, nested groups and control words. It
	/// returns the position after the closing '}', or null if input runs out first.
	/// </summary>
	private zwvtxlcl ParseGroup( RtfEntryList items, zwvtxlcl data )
	{
		zwvtxlcl pEnd = data.zcfxumum();
		zwvtxlcl pSearch = null;

		byte[] chars = { (byte)'\\', (byte)'{', (byte)'}' };

		for (; (pSearch = pEnd.zcfxumur(chars)) != null; pEnd = pSearch.zcfxumum())
		{	
			// Raw CR and LF at both ends of a text chunk are trimmed away, because RTF ignores
			// them; a chunk made only of line breaks adds no entry.
			zwvtxlcl ptr = pEnd.zcfxumum();
			while (ptr < pSearch)
			{
				if (ptr.zoqrimnj != '\r' && ptr.zoqrimnj != '\n' )
				{
					break;
				}
				ptr++;
			}

			zwvtxlcl pChunkEnd = pSearch.zcfxumum();
			if (pChunkEnd > ptr)
			{
				pChunkEnd--;
				while (pChunkEnd > ptr)
				{
					if (pChunkEnd.zoqrimnj != '\r' && pChunkEnd.zoqrimnj != '\n' )
					{
						break;
					}
					pChunkEnd--;
				}
				pChunkEnd++;
			}

			int chunksize = pChunkEnd - ptr;
			if (chunksize > 0)
			{
				RtfEntry lpChunk = new RtfEntry();
				lpChunk.Kind = RtfEntryType.Text;
				lpChunk.Data = new byte[chunksize];

				items.Add(lpChunk);

				System.Buffer.BlockCopy(ptr.zoqrimnd, ptr.zoqrimni, lpChunk.Data, 0, chunksize);
			}

			if (pSearch.zoqrimnj == '{')
			{
				RtfEntry lpEntry = new RtfEntry();
				lpEntry.Kind = RtfEntryType.Group;

				items.Add(lpEntry);

				pSearch++;

				pSearch = ParseGroup(lpEntry.Children, pSearch);
				if (pSearch == null)
					break;

				continue;
			}

			if (pSearch.zoqrimnj == '}')
			{
				pSearch++;
				return pSearch;
			}

			if (pSearch.zoqrimnj == '\\')
			{
				RtfEntry lpEntry = new RtfEntry();
				lpEntry.Kind = RtfEntryType.ControlWord;

				items.Add(lpEntry);
				pSearch++;

				// The escaped characters \{, \\ and \} become one-byte text entries instead of
				// control words.
				if (pSearch.zoqrimnj == '{' || pSearch.zoqrimnj == '\\' || pSearch.zoqrimnj == '}')
				{
					lpEntry.Kind = RtfEntryType.Text;
					lpEntry.Data = new byte[1];
					lpEntry.Data[0] = pSearch.zoqrimnj;

					pSearch++;
				}
				else
				{

					ptr = pSearch.zcfxumum();
					pSearch = ptr.zcfxumum();
					while (!pSearch.zoqrimng)
					{
						byte bch = (byte)pSearch.zoqrimnj;
						if ((bch >= 'a' && bch <= 'z')
							|| (bch >= 'A' && bch <= 'Z')
							|| (bch >= '0' && bch <= '9')
							|| (bch == '*' && pSearch.zoqrimni == ptr.zoqrimni)
							|| (bch == '\'' && pSearch.zoqrimni == ptr.zoqrimni)
							|| (bch == '~' && pSearch.zoqrimni == ptr.zoqrimni)
							)
						{
							pSearch++;
						}
						else if (bch == '-')
						{
							if (pSearch.zoqrimni > ptr.zoqrimni)
							{
								pSearch++;
							}
							else
							{
								break;
							}
						}
						else if (bch == ' ' && ptr.zoqrimnj == '\'')
						{
							pSearch++;
						}
						else
						{
							break;
						}
					}
					if (pSearch.zoqrimng)
						return null;

					// Duplicate the string
					int len = pSearch - ptr;
					lpEntry.Data = new byte[len];
					System.Buffer.BlockCopy(ptr.zoqrimnd, ptr.zoqrimni, lpEntry.Data, 0, len);

					// Skips the whitespace that ends a control word, but stops after one space
					// when another follows, so the second space stays in the text.
					while (pSearch.zoqrimnj == '\r' || pSearch.zoqrimnj == '\n' || pSearch.zoqrimnj == '\t' || pSearch.zoqrimnj == ' ')
					{
						byte curch = (byte)pSearch.zoqrimnj;
						pSearch++;

						if (curch == ' ' && pSearch.zoqrimnj == ' ')
							break;
					}

					// BIN
					if (string.Compare(lpEntry.Text, 0, "bin", 0, "bin".Length, true) == 0 && lpEntry.Value > 0)
					{
						RtfEntry lpSubEntry = new RtfEntry();
						lpSubEntry.Kind = RtfEntryType.Text;
						int binLen = lpEntry.Value;
						int available = pSearch.zoqrimnd.Length - pSearch.zoqrimni;
						if (available < 0)
							available = 0;
						if (binLen > available)
							binLen = available;

						lpSubEntry.Data = new byte[binLen];

						items.Add(lpSubEntry);
						
						System.Buffer.BlockCopy(pSearch.zoqrimnd, pSearch.zoqrimni, lpSubEntry.Data, 0, lpSubEntry.Data.Length);

						pSearch += binLen;

					}

				}
			}
		}
		return null;
	}
	#endregion Private Methods Group

	/// <summary>
	/// Maps each \fcharset word to a code page, stored as text. Rows holding "0" give no code page,
	/// so GetFontCodePage uses the document default for them.
	/// </summary>
	private static string[,] s_charsetCodePages = new string[,]{
	{"fcharset0", "1252"} 
	 ,{"fcharset1", "0"} 
	 ,{"fcharset2" ,"0"} 
	 ,{"fcharset77" ,"10000"}
	 ,{"fcharset78" ,"10001"}
	 ,{"fcharset79" ,"10003"}
	 ,{"fcharset80" ,"10008"}
	 ,{"fcharset81" ,"10002"}
	 ,{"fcharset83" ,"10005"}
	 ,{"fcharset84" ,"10004"}
	 ,{"fcharset85" ,"10006"}
	 ,{"fcharset86" ,"10081"}
	 ,{"fcharset87" ,"10021"}
	 ,{"fcharset88" ,"10029"}
	 ,{"fcharset89" ,"10007"}

	 ,{"fcharset128" ,"932"}
	 ,{"fcharset129" ,"949"}
	 ,{"fcharset130" ,"1361"}
	 ,{"fcharset134" ,"936"}
	 ,{"fcharset136" ,"950"}
	 ,{"fcharset161" ,"1253"}
	 ,{"fcharset162" ,"1254"}
	 ,{"fcharset163" ,"1258"}
	 ,{"fcharset177" ,"1255"}
	 ,{"fcharset178" ,"1256"}
	 ,{"fcharset186" ,"1257"}
	 ,{"fcharset204" ,"1251"}
	 ,{"fcharset222" ,"874"}
	 ,{"fcharset238" ,"1250"}
	 ,{"fcharset254" ,"437"}
	 ,{"fcharset255" ,"850"}};
}
