/*
 * Turns an RTF byte buffer into HTML text. ConvertToHtml first builds a tree of group,
 * control-word and text nodes with Parse and parseElements. It then reads the code page, font
 * table, color table and the fromhtml flag from the single top-level group, removing the font and
 * color table groups so they are not rendered. If the header carries fromhtml, ParseFHtmlBody
 * rebuilds the HTML the document encapsulates; otherwise ParseHtmlBody and ParseRtfNode walk the
 * tree and emit div and span markup. The walk shares mutable fields: the current character format,
 * the active code page and the pending closing tags in tail and divTail.
 */
using System;

using System.Text;

using System.Collections.Generic;

using System.Globalization;

using System.Net;

namespace IxneVexMail
{
	/// <summary>
	/// Converts RTF body to curresponding HTML body.
	/// </summary>
	internal class RtfToHtmlConverter
	{
		public RtfToHtmlConverter()
		{
		}

		#region Types
		/// <summary>
		/// Maps each RTF fcharsetN control word to the code page number that getFontCodePage
		/// returns for fonts using it; a charset missing from this table gives code page 0.
		/// </summary>
		static private string[,] fcharsets = new string[,]
		{
		  {"fcharset0","1252"},
		  {"fcharset1","0"},
		  {"fcharset2","42"},
		  {"fcharset77","10000"},
		  {"fcharset78","10001"},
		  {"fcharset79","10003"},
		  {"fcharset80","10008"},
		  {"fcharset81","10002"},
		  {"fcharset83","10005"},
		  {"fcharset84","10004"},
		  {"fcharset85","10006"},
		  {"fcharset86","10081"},
		  {"fcharset87","10021"},
		  {"fcharset88","10029"},
		  {"fcharset89","10007"},
		  {"fcharset128","932"},
		  {"fcharset129","949"},
		  {"fcharset130","1361"},
		  {"fcharset134","936"},
		  {"fcharset136","950"},
		  {"fcharset161","1253"},
		  {"fcharset162","1254"},
		  {"fcharset163","1258"},
		  {"fcharset177","1255"},
		  {"fcharset178","1256"},
		  {"fcharset186","1257"},
		  {"fcharset204","1251"},
		  {"fcharset222","874"},
		  {"fcharset238","1250"},
		  {"fcharset254","437"},
		  {"fcharset255","850"}
		};

		//Rtf types 

		private enum RtfNodeKind
		{
			Group = 0,
			Control,
			Text
		};


		/// <summary>
		/// Character formatting in effect while rendering; ParseHtmlBody swaps in a copy for each
		/// group, so changes made inside braces end with the group.
		/// </summary>
		private class RtfCharFormat
		{
			public bool IsBold = false;
			public bool IsItalic = false;
			public bool IsUnderline = false;
			public bool IsStrikethrough = false;
			public RtfFontEntry Font = new RtfFontEntry();
			public int FontSize = 12; //default font size
			public string Color = "#000000"; //default font color 

			/// <summary>
			/// Shallow copy: the Font entry stays shared between copies, which works because
			/// ParseRtfNode assigns a different entry to Font instead of changing the shared one.
			/// </summary>
			public RtfCharFormat Copy()
			{
				return (RtfCharFormat)MemberwiseClone();
			}
		}
		/// <summary>
		/// One font table entry; Id is the whole control word such as "f1", matched
		/// case-insensitively by getFontTable, and Charset is the whole "fcharsetN" word.
		/// </summary>
		private class RtfFontEntry
		{
			public string Id = "f0";
			public string FontName = "Arial";
			public string FontFamily = "fnil"; //default font family
			public string Charset = "fcharset0";
			public int CodePage = 1251;
		}
		private class RtfFontTable
		{
			public void AddFont(RtfFontEntry font)
			{
				fonts.Add(font);
			}

			public void ClearFonts()
			{
				fonts.Clear();
			}

			public int Count
			{
				get { return fonts.Count; }
			}
			public RtfFontEntry this[int index]
			{
				get
				{
					return fonts[index];
				}
			}

			private List<RtfFontEntry> fonts = new List<RtfFontEntry>();
		}




		/// <summary>
		/// One parsed node: a group holds Children, while control and text nodes hold raw Bytes
		/// copied from the input; control bytes exclude the leading backslash.
		/// </summary>
		private class RtfNode
		{
			public RtfNodeKind Kind
			{
				get
				{
					return nodeKind;
				}
			}




			/// <summary>
			/// True for a \'hh hex escape, whose stored bytes start with the apostrophe, e.g.
			/// "'e9".
			/// </summary>
			public bool IsHexEscape
			{
				get
				{
					if (Bytes == null)
						return false;
					if (Bytes.Length == 0)
						return false;
					if (Bytes[0] == 0x27)
						return true;
					return false;
				}
			}



			/// <summary>
			/// Splits a control word at its first digit and caches the result: "fs24" gives "fs"
			/// with Parameter 24, and "li-360" gives "li" with -360, since the minus belongs to the
			/// number. A word with no digit, like "par", yields "" here, so callers compare Text
			/// for such words. On a hex escape the split has no meaning ("'e9" gives "'e" and 9),
			/// hence the IsHexEscape checks.
			/// </summary>
			public string Name
			{
				get
				{
					if (word != null)
						return word;
					word = "";
					if (nodeKind == RtfNodeKind.Text)
						return word;
					if (Bytes == null)
						return word;
					if (Bytes.Length == 0)
						return word;

					for (int i = 0; i < Bytes.Length; i++)
					{
						if (Bytes[i] >= '0' && Bytes[i] <= '9')
						{
							// control word followed by its numeric parameter; a minus sign before the digits belongs to the parameter
							int split = (i > 0 && Bytes[i - 1] == '-') ? i - 1 : i;
							word = Encoding.UTF8.GetString(Bytes, 0, split);
							string parameter = Encoding.UTF8.GetString(Bytes, split, Bytes.Length - split).Trim(";".ToCharArray());
							value = int.Parse(parameter);
							break;
						}
					}

					return word;
				}
			}
			/// <summary>
			/// Reading Name fills value first; a control word without digits, and any text node,
			/// leaves the default 0.
			/// </summary>
			public int Parameter
			{
				get
				{
					if (word == null)
					{
						_ = Name; //calculate word and value
					}

					return value;
				}
			}
			/// <summary>
			/// A group reports its first child's text, e.g. "fonttbl" for a font table group, which
			/// is how ParseFonts and ParseColors recognize their tables. Leaf bytes are read as
			/// UTF-8.
			/// </summary>
			public string Text
			{
				get
				{
					if (nodeKind == RtfNodeKind.Group)
					{
						if (Children.Count > 0)
							return Children[0].Text;
					}
					if (Bytes != null)
						return Encoding.UTF8.GetString(Bytes, 0, Bytes.Length);
					return "";
				}
			}



			/// <summary>
			/// Like Text, but leaf bytes are decoded with the encoding chosen by passing codePage
			/// through LicenseChecker.convertCodePageToCharset; a group still answers with its
			/// first child's UTF-8 text.
			/// </summary>
			public string GetText(int codePage)
			{
				if (this.nodeKind == RtfNodeKind.Group)
				{
					if (this.Children.Count > 0)
						return this.Children[0].Text;
				}
				if (this.Bytes != null)
					return Encoding.GetEncoding(LicenseChecker.convertCodePageToCharset(codePage)).GetString(this.Bytes, 0, this.Bytes.Length);
				return "";
			}

			//RTF Element object

			public RtfNodeKind nodeKind = RtfNodeKind.Control;
			public RtfNodeList Children = new RtfNodeList();
			public byte[] Bytes;
			private string word = null;
			private int value;

		}

		private class RtfNodeList
		{
			public void AddNode(RtfNode node)
			{
				this.nodes.Add(node);
			}

			public void ClearNodes()
			{
				this.nodes.Clear();
			}


			public int Count
			{
				get { return nodes.Count; }
			}


			public void RemoveNodeAt(int index)
			{
				nodes.RemoveAt(index);
			}
			public RtfNode this[int index]
			{
				get
				{
					return nodes[index];
				}
			}


			/// <summary>
			/// Returns the first node whose Name equals word, ignoring case, or null; because Name
			/// is empty for words without digits, only words that carry a number can match.
			/// </summary>
			public RtfNode FindNode(string word)
			{
				int count = Count;
				for (int i = 0; i < count; i++)
				{

					string w = this[i].Name;
					if (String.Compare(word, w, StringComparison.OrdinalIgnoreCase) == 0)
					{
						return this[i];
					}
				}
				return null;
			}
			private List<RtfNode> nodes = new List<RtfNode>();

		}

		#endregion

		/// <summary>
		/// Converts RTF body to corresponding HTML body.
		/// </summary>
		/// <param name="data">RTF body to be converted.</param>
		/// <returns>Corresponded HTML body.</returns>
		public string ConvertToHtml(Byte[] data)
		{
			// Parsing fills the rtfRoot field, which nothing clears, so one instance converts one
			// document: a second call leaves two top-level groups and returns "".
			RtfNodeList nodes = rtfRoot;
			ByteCursor cursor = (ByteCursor)data;
			Parse(nodes, cursor);


			// The document must form exactly one top-level group; anything else gives an empty
			// string.
			if (rtfRoot.Count != 1)
				return "";

			rtfHeader = rtfRoot[0];
			ParseCodePage();
			// ParseFonts and ParseColors remove their table groups from the header's children, so
			// ParseHeader and the body walk never see them.
			ParseFonts();
			ParseColors();
			ParseHeader();
			if (fromhtml)
				return GetHtmlBodyFromRtf();
			return GetHtmlBody();
		}



		/// <summary>
		/// Looks up \deffN among the header nodes as font "fN". It runs at the end of ParseFonts
		/// because getFontTable needs the filled table; an unknown id returns the current deffont,
		/// leaving it unchanged.
		/// </summary>
		void ParseDefaultFont()
		{
			int count = rtfHeader.Children.Count;
			for (int i = 0; i < count; i++)
			{
				RtfNode node = rtfHeader.Children[i];
				if (!node.IsHexEscape && String.Compare(node.Name, "deff", StringComparison.OrdinalIgnoreCase) == 0) //default font
				{
					deffont = getFontTable(string.Format("f{0}", node.Parameter));
				}
			}
		}

		/// <summary>
		/// Finds the first header group whose text starts with "fonttbl", parses each child group
		/// as one font and removes the table group. The break right after the removal keeps the
		/// index loop from running over the shortened list.
		/// </summary>
		void ParseFonts()
		{
			fonttable.ClearFonts();
			RtfNodeList rp = rtfHeader.Children;
			int count = rp.Count;
			for (int i = 0; i < count; i++)
			{
				if (rp[i].Kind == RtfNodeKind.Group)
				{
					if (String.Compare(rp[i].Text, 0, "fonttbl", 0, "fonttbl".Length, StringComparison.OrdinalIgnoreCase) == 0)
					{
						RtfNodeList fonttbl = rp[i].Children;
						int total = fonttbl.Count;
						for (int j = 0; j < total; j++)
						{
							ParseFontTable(fonttbl[j].Children);
						}

						rp.RemoveNodeAt(i);
						break;
					}
				}
			}

			ParseDefaultFont();
		}

		/// <summary>
		/// Expects one font group's children, e.g. {\f1\fswiss\fcharset0 Arial;}: "f1" becomes Id,
		/// "fswiss" becomes FontFamily, "fcharset0" sets Charset and the text "Arial;" becomes
		/// FontName "Arial". Groups with fewer than three nodes are skipped.
		/// </summary>
		private void ParseFontTable(RtfNodeList table)
		{
			if (table.Count < 3)
				return;

			RtfFontEntry font = new RtfFontEntry();

			int s = 0;
			// A first node with an empty Name (text, or a word without digits such as "*") shifts
			// the start by one; if the second node also has no number, the entry is dropped.
			if (table[0].Name.Length == 0)
			{
				if (table[1].Name.Length == 0)
					return;
				s = 1;
			}

			font.Id = table[s].Text;
			font.FontFamily = table[s + 1].Text;

			for (int i = s + 1; i < table.Count; i++)
			{
				if (table[i].Kind == RtfNodeKind.Control)
				{
					if (String.Compare(table[i].Name, "fcharset", StringComparison.OrdinalIgnoreCase) == 0)
					{
						font.Charset = table[i].Text;
					}
				}
				else if (table[i].Kind == RtfNodeKind.Text)
				{
					font.FontName = table[i].GetText(0).TrimEnd(";".ToCharArray());
				}
			}

			fonttable.AddFont(font);
		}



		/// <summary>
		/// Same pattern as ParseFonts, for the first group whose text starts with "colortbl".
		/// </summary>
		private void ParseColors()
		{
			colortable.Clear();
			RtfNodeList rp = rtfHeader.Children;
			int count = rp.Count;

			for (int i = 0; i < count; i++)
			{
				if (rp[i].Kind == RtfNodeKind.Group)
				{
					if (String.Compare(rp[i].Text, 0, "colortbl", 0, "colortbl".Length, StringComparison.OrdinalIgnoreCase) == 0)
					{
						RtfNodeList r = rp[i].Children;
						ParseColorTable(r);
						rp.RemoveNodeAt(i);
						break;
					}
				}
			}
		}


		/// <summary>
		/// Collects \redN, \greenN and \blueN and emits one "#rrggbb" entry whenever a text node
		/// ends with ';', then resets all three to zero. For ";\red255\green0\blue0;" the leading
		/// ";" adds "#000000" as index 0 and the next ";" adds "#ff0000", so \cfN indexes line up
		/// with the RTF color numbers.
		/// </summary>
		private void ParseColorTable(RtfNodeList ctable)
		{
			int red = 0, green = 0, blue = 0;

			int count = ctable.Count;

			for (int i = 0; i < count; i++)
			{

				RtfNode node = ctable[i];

				if (String.Compare(node.Name, "red", StringComparison.OrdinalIgnoreCase) == 0)
				{
					red = node.Parameter;
				}
				else if (String.Compare(node.Name, "green", StringComparison.OrdinalIgnoreCase) == 0)
				{
					green = node.Parameter;
				}
				else if (String.Compare(node.Name, "blue", StringComparison.OrdinalIgnoreCase) == 0)
				{
					blue = node.Parameter;
				}

				String text = node.Text;

				if (text.Length > 0)
				{
					if (text[text.Length - 1] == ';')
					{
						// x2 formats with two lowercase hex digits, e.g. 255 becomes "ff" and 0
						// becomes "00".
						String color = string.Format("#{0}{1}{2}", red.ToString("x2"), green.ToString("x2"), blue.ToString("x2"));
						colortable.Add(color);
						red = 0;
						green = 0;
						blue = 0;
					}
				}
			}

		}


		/// <summary>
		/// Scans header control words until the first one starting with "deff"; a word starting
		/// with "fromhtml" before that point switches ConvertToHtml to the encapsulated-HTML path.
		/// </summary>
		void ParseHeader()
		{
			RtfNodeList rp = rtfHeader.Children;

			int count = rp.Count;

			for (int i = 0; i < count; i++)
			{
				RtfNode node = rp[i];

				if (node.Kind == RtfNodeKind.Text || node.Kind == RtfNodeKind.Group)
					continue;

				String word = node.Text;

				if (String.Compare(word, 0, "deff", 0, "deff".Length, StringComparison.OrdinalIgnoreCase) == 0) //default font
				{
					break;
				}
				else if (String.Compare(word, 0, "fromhtml", 0, "fromhtml".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					fromhtml = true;
					return;
				}
			}
		}

		/// <summary>
		/// Reads \ansicpgN from the header, e.g. "ansicpg1252" sets codepage to 1252, stopping at
		/// the first word starting with "deff". Text is used because Name would drop the digits.
		/// Without the word, codepage keeps its earlier value, 0 on a new instance.
		/// </summary>
		void ParseCodePage()
		{
			RtfNodeList rp = rtfHeader.Children;

			int count = rp.Count;

			for (int i = 0; i < count; i++)
			{
				RtfNode node = rp[i];

				if (node.Kind == RtfNodeKind.Text || node.Kind == RtfNodeKind.Group)
					continue;

				String word = node.Text;

				if (String.Compare(word, 0, "deff", 0, "deff".Length, StringComparison.OrdinalIgnoreCase) == 0) //default font
				{
					break;
				}
				else if (String.Compare(word, 0, "ansicpg", 0, "ansicpg".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					codepage = int.Parse(word.Substring("ansicpg".Length));
					return;
				}
			}
		}

		/// <summary>
		/// Works on a copy of the cursor and creates a Group node for each '{' found at top level,
		/// which parseElements then fills. parseElements returns the cursor just after the matching
		/// '}'; a null return ends the scan. Bytes outside top-level groups are ignored.
		/// </summary>
		void Parse(RtfNodeList nodes, ByteCursor data)
		{
			ByteCursor sp = data.Clone();

			ByteCursor node = null;

			while ((node = sp.IndexOfChar('{')) != null)
			{
				RtfNode elem = new RtfNode();
				elem.nodeKind = RtfNodeKind.Group;
				nodes.AddNode(elem);

				node++;
				node = parseElements(elem.Children, node);

				if (node == null)
					break;

				sp = node.Clone();
			}
		}

		/// <summary>
		/// Fills one group from pos up to its closing brace and returns the cursor after that
		/// brace, or null when the input runs out. Each round finds the next backslash or brace,
		/// stores the bytes before it as a text node, then handles that delimiter.
		/// </summary>
		ByteCursor parseElements(RtfNodeList group, ByteCursor pos)
		{
			ByteCursor sp = pos.Clone();
			ByteCursor end = null;
			byte[] chars = new byte[] { (byte)'\\', (byte)'{', (byte)'}' };

			while ((end = sp.IndexOfBytes(chars)) != null)
			{
				// omit line breaks around plain text
				ByteCursor textPos = sp.Clone();
				while (textPos < end)
				{
					byte ch = textPos.Current;
					if (ch != '\r' && ch != '\n')
						break;
					textPos++;
				}

				// Trailing CR and LF are dropped by stepping back from the delimiter; line breaks
				// inside the text remain, so "\r\nab\r\ncd\r\n" keeps "ab\r\ncd".
				ByteCursor textEnd = end.Clone();
				if (textEnd > textPos)
				{
					textEnd--;
					for (; textEnd > textPos; textEnd--)
					{
						if (textEnd.Current != '\r' && textEnd.Current != '\n')
							break;
					}
					textEnd++;
				}

				int length = textEnd - textPos;
				if (length > 0)
				{
					RtfNode text = new RtfNode();
					text.nodeKind = RtfNodeKind.Text;
					group.AddNode(text);
					text.Bytes = new byte[length];
					Buffer.BlockCopy(textPos.Buffer, textPos.Position, text.Bytes, 0, length);
				}

				// Nested group: the recursive call returns the cursor past its '}', and a null
				// from it propagates so the whole parse stops.
				if (end.Current == '{')
				{
					RtfNode node = new RtfNode();
					node.nodeKind = RtfNodeKind.Group;
					group.AddNode(node);
					end++;
					end = parseElements(node.Children, end);
					if (end == null)
						return end;
				}
				else if (end.Current == '}')
				{
					end++;
					return end;
				}
				else if (end.Current == '\\')
				{
					RtfNode hmsg = new RtfNode();
					hmsg.nodeKind = RtfNodeKind.Control;
					group.AddNode(hmsg);
					end++;
					// "\{", "\\" and "\}" are escaped literals, stored as one-byte text nodes.
					if (end.Current == '{' || end.Current == '\\' || end.Current == '}')
					{
						hmsg.nodeKind = RtfNodeKind.Text;
						hmsg.Bytes = new byte[1];
						hmsg.Bytes[0] = end.Current;
						end++;
					}
					else
					{
						// Control word scan: letters and digits extend it; '*', the apostrophe of
						// \'hh and '~' are allowed only as the first byte; '-' only as the second
						// byte or after a letter, so "li-360" stays whole. A hex escape also takes
						// any following letters and digits, e.g. "\'e9abc" yields "'e9abc", which
						// ParseGrl splits again.
						ByteCursor literalPos = end.Clone();
						end = literalPos.Clone();

						while (!end.AtEnd)
						{
							byte ch = end.Current;

							if (ch >= (int)'a' && ch <= (int)'z' ||
								  ch >= (int)'A' && ch <= (int)'Z' ||
								  ch >= (int)'0' && ch <= (int)'9' ||
								  ch == (int)'*' && end.Position == literalPos.Position ||
								  ch == (int)0x27 && end.Position == literalPos.Position ||
								  ch == (int)'~' && end.Position == literalPos.Position
								)
							{
								end++;
							}
							else
							{
								if (ch == (int)'-' && (end.Position == literalPos.Position + 1 || end.Position > literalPos.Position && Char.IsLetter((char)end.Buffer[end.Position - 1])))
								{
									end++;
									continue;
								}
								break;
							}
						}

						// A control word that reaches the end of input ends the parse with null.
						if (end.AtEnd)
							return null;


						int wordLength = end - literalPos;

						hmsg.Bytes = new byte[wordLength];
						Buffer.BlockCopy(literalPos.Buffer, literalPos.Position, hmsg.Bytes, 0, wordLength);

						// omit literal word end; a space after \'hh is text
						while (!hmsg.IsHexEscape && (end.Current == ' ' || end.Current == '\r' || end.Current == '\n' || end.Current == 9))
						{
							byte ch = end.Current;
							end++;
							// A single delimiter space is consumed; when a second space follows,
							// the skipping stops so that space stays as text. CR, LF and tabs are
							// all skipped.
							if (ch == ' ' && end.Current == ' ')
								break;
						}

					}

				}
				sp = end.Clone();
			}

			return null;
		}



		/// <summary>
		/// Builds an opening span with inline CSS from format. The font name is HTML-encoded and
		/// falls back to the family when empty, and strikethrough replaces underline because both
		/// use text-decoration. ParseRtfNode records a matching "&lt;/span&gt;" in tail for each
		/// call.
		/// </summary>
		string GetSpanStart(RtfCharFormat format)
		{
			StringBuilder body = new StringBuilder();
			body.Append("<span style=\"");
			body.Append(String.Format("font-family: {0}; ", WebUtility.HtmlEncode((format.Font.FontName.Length == 0) ? format.Font.FontFamily : format.Font.FontName)));
			body.Append(String.Format("font-size: {0}pt; ", format.FontSize));
			body.Append(String.Format("color: {0};", format.Color));
			body.Append(String.Format("font-weight: {0};", format.IsBold ? "bold" : "normal"));
			body.Append(String.Format("font-style: {0};", format.IsItalic ? "italic" : "normal"));
			if (!format.IsStrikethrough)
				body.Append(String.Format("text-decoration: {0};", format.IsUnderline ? "underline" : "none"));
			else
				body.Append(String.Format("text-decoration: {0};", "line-through"));
			body.Append("\" >");
			return body.ToString();
		}

		// Get Corresponding HTML body from RTF file.

		string GetHtmlBody()
		{
			StringBuilder body = new StringBuilder();

			body.Append("<!doctype html>\r\n");
			body.Append("<html><head>\r\n");
			body.Append("<meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\" />\r\n");
			body.Append("</head>\r\n");

			RtfFontEntry font = deffont;

			// The body font is the \deff font, or the default entry when none matched.
			body.Append(String.Format("<body style=\"font-family: {0};font-size:12pt;\" >", WebUtility.HtmlEncode((font.FontName.Length == 0) ? font.FontFamily : font.FontName)));
			body.Append(ParseHtmlBody(rtfHeader.Children));
			// divTail closes the last div that ParseRtfNode left open.
			body.Append(divTail);
			body.Append("</body>\r\n</html>\r\n");
			return body.ToString();
		}

		// Get the HTML body encapsulated in RTF file.

		string GetHtmlBodyFromRtf()
		{
			StringBuilder body = new StringBuilder();
			// No document wrapper is added on this path; the result is exactly what ParseFHtmlBody
			// rebuilds.
			body.Append(ParseFHtmlBody(rtfHeader.Children));
			return body.ToString();
		}

		string ParseHtmlNode(RtfNode node)
		{
			string text = "";
			string word = node.Text;
			if (String.Compare(word, "par", StringComparison.OrdinalIgnoreCase) == 0)
			{
				text = "\r\n";
			}
			else if (String.Compare(word, "tab", StringComparison.OrdinalIgnoreCase) == 0)
			{
				text = "\t";
			}
			else if (String.Compare(word, "~", StringComparison.OrdinalIgnoreCase) == 0)
			{
				text = "&nbsp;";
			}
			else if (String.Compare(node.Name, "f", StringComparison.OrdinalIgnoreCase) == 0)
			{
				RtfFontEntry font = getFontTable(node.Text);
				codepage = getFontCodePage(font);
			}
			else if (String.Compare(node.Name, "u", StringComparison.OrdinalIgnoreCase) == 0)
			{
				try
				{
					// RTF writes code points above 32767 as negative numbers, so -3913 becomes
					// 61623; a value Convert.ToChar rejects is dropped by the catch.
					Char ch = Convert.ToChar(node.Parameter < 0 ? node.Parameter + 65536 : node.Parameter);
					text += ch.ToString();
				}
				catch (Exception)
				{
				}
			}
			return text;
		}
		/// <summary>
		/// Decodes a run of consecutive \'hh escapes starting at i as one byte sequence in the
		/// current codepage, so a multibyte character split over several escapes comes out whole.
		/// For example, \'c3\'a9 gives the bytes C3 A9, decoded together. It moves i so that the
		/// caller's loop increment continues after the run.
		/// </summary>
		string ParseGrl(RtfNodeList nodes, ref int i)
		{
			StringBuilder body = new StringBuilder();
			int childCount = nodes.Count;
			string hex = "";
			string remainText = "";
			string text = "";
			int j;
			for (j = i; j < childCount; j++)
			{
				RtfNode node = nodes[j];
				if (node.Kind != RtfNodeKind.Control)
				{
					i = j;
					i--;
					break;
				}

				string word = node.Text;

				// A control word not starting with an apostrophe ends the run; i = j - 1 lets the
				// caller's increment revisit it.
				if (String.Compare(word, 0, "'", 0, "'".Length, StringComparison.OrdinalIgnoreCase) != 0)
				{
					i = j;
					i--;
					break;
				}
				if (word.Length < 3)
				{
					i = j;
					remainText = word;
					i = i + 1;
					break;
				}

				body.Append(word.Substring(1, 2));

				// Bytes after the two hex digits were taken in by parseElements and are plain
				// text, e.g. "'e9abc" decodes e9 and then appends "abc".
				if (word.Length > 3)
				{
					i = j;
					remainText = word.Substring(3);
					break;
				}
			}

			// Running off the list sets i to the count, so the caller's loop ends.
			if (j >= childCount)
				i = childCount;

			if (body.Length > 0)
			{
				hex = body.ToString();
				byte[] bytes = new byte[body.Length / 2];
				for (int k = 0; k < bytes.Length; k++)
				{
					bytes[k] = byte.Parse(hex.Substring(k * 2, 2), NumberStyles.HexNumber);
				}

				text = Encoding.GetEncoding(LicenseChecker.convertCodePageToCharset(codepage)).GetString(bytes, 0, bytes.Length);
			}

			text += remainText;

			return text;
		}

		/// <summary>
		/// Replaced by a copy on entry to each group and restored on exit, so group-local
		/// formatting does not leak.
		/// </summary>
		private RtfCharFormat contentFormat = new RtfCharFormat();
		private RtfNodeList rtfRoot = new RtfNodeList();
		private RtfFontTable fonttable = new RtfFontTable();
		private List<string> colortable = new List<string>();
		private RtfFontEntry deffont = new RtfFontEntry();
		/// <summary>
		/// Used by GetText and ParseGrl to decode bytes; set by \ansicpgN and overwritten by each
		/// \fN.
		/// </summary>
		private int codepage;
		/// <summary>
		/// The single top-level group whose children hold both the header words and the body.
		/// </summary>
		private RtfNode rtfHeader = null;
		private bool fromhtml = false;

		/// <summary>
		/// Closing span tags owed so far; paragraph and formatting words flush it before opening
		/// new markup, and ParseHtmlBody appends and clears it when a group ends.
		/// </summary>
		string tail = "";
		/// <summary>
		/// Holds "&lt;/div&gt;" once a div is open, so the next paragraph word or GetHtmlBody
		/// closes it.
		/// </summary>
		string divTail = "";
		/// <summary>
		/// Renders one node list as HTML. It returns nothing for a group whose first two children
		/// are \*\mhtmltag, for any other \* destination except \*\htmltag, and for stylesheet,
		/// info or pict groups. Runs of control words go to ParseGrl or ParseRtfNode, which advance
		/// i past what they consume; text is decoded with the current codepage and HTML-encoded.
		/// </summary>
		string ParseHtmlBody(RtfNodeList nodes)
		{
			StringBuilder body = new StringBuilder();
			int childCount = nodes.Count;

			// Only lists with at least two children are checked, which keeps nodes[1] in range.
			if (childCount > 1)
			{
				RtfNode r = nodes[0];

				if (r.Kind == RtfNodeKind.Control)
				{
					if (String.Compare(r.Text, "*", StringComparison.OrdinalIgnoreCase) == 0)
					{
						if (String.Compare(nodes[1].Name, "mhtmltag", StringComparison.OrdinalIgnoreCase) == 0)
						{
							return body.ToString();
						}
					}
					if (String.Compare(r.Text, "*", StringComparison.OrdinalIgnoreCase) == 0)
					{
						if (String.Compare(nodes[1].Name, "htmltag", StringComparison.OrdinalIgnoreCase) != 0)
						{
							return body.ToString();
						}
					}
					if (String.Compare(r.Text, "stylesheet", StringComparison.OrdinalIgnoreCase) == 0)
					{
						return body.ToString();
					}
					if (String.Compare(r.Text, "info", StringComparison.OrdinalIgnoreCase) == 0)
					{
						return body.ToString();
					}
					if (String.Compare(r.Text, "pict", StringComparison.OrdinalIgnoreCase) == 0)
					{
						return body.ToString();
					}
				}
			}

			for (int i = 0; i < childCount; i++)
			{
				RtfNode node = nodes[i];
				switch (node.Kind)
				{
					case RtfNodeKind.Control:
						if (String.Compare(node.Text, 0, "'", 0, "'".Length, StringComparison.OrdinalIgnoreCase) == 0)
						{
							body.Append(WebUtility.HtmlEncode(ParseGrl(nodes, ref i)));
						}
						else
						{
							body.Append(ParseRtfNode(nodes, ref i));
						}
						break;
					case RtfNodeKind.Text:
						body.Append(WebUtility.HtmlEncode(node.GetText(codepage)));
						break;
					case RtfNodeKind.Group:
						// Copy in and restore out, matching RTF's rule that formatting inside
						// braces ends with the group.
						RtfCharFormat savedFormat = contentFormat;
						contentFormat = savedFormat.Copy();
						body.Append((ParseHtmlBody(node.Children)));
						contentFormat = savedFormat;
						break;
					default:
						break;
				}

			}

			// Closes every span recorded in tail so far before the group's output ends.
			body.Append(tail);
			tail = "";

			return body.ToString();
		}


		/// <summary>
		/// Renders a run of consecutive control words starting at i and stops before the first text
		/// node, group or hex escape, leaving i one before it so the caller's increment reaches it.
		/// Paragraph words open a div whose style attribute stays open for alignment. Formatting
		/// words update contentFormat and mark a span as pending, written just before the next
		/// output, so \b\i\fs24 share one span. Unknown words are ignored.
		/// </summary>
		string ParseRtfNode(RtfNodeList nodes, ref int i)
		{

			StringBuilder body = new StringBuilder();

			int childCount = nodes.Count;
			bool spanPending = false;
			bool divStyleOpen = false;
			string spanEnd = "</span>";

			for (int j = i; j < childCount; j++)
			{
				RtfNode node = nodes[j];

				if (node.Kind != RtfNodeKind.Control)
				{
					i = j;
					i = i - 1;
					if (divStyleOpen)
					{
						body.Append("\">");
					}
					if (spanPending)
					{
						body.Append(GetSpanStart(contentFormat));
						spanPending = false;
						tail += spanEnd;
					}
					return body.ToString();
				}

				if (String.Compare(node.Text, 0, "'", 0, "'".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					i = j;
					i = i - 1;
					if (divStyleOpen)
					{
						body.Append("\">\r\n");
					}
					if (spanPending)
					{
						body.Append(GetSpanStart(contentFormat));
						spanPending = false;
						tail += spanEnd;
					}
					return body.ToString();
				}

				string name = node.Name;
				string word = node.Text;

				if (String.Compare(word, "pard", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(word, "ql", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(word, "qc", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(word, "qr", StringComparison.OrdinalIgnoreCase) == 0)
				{
					// paragraph formatting
					body.Append(tail);
					tail = "";
					// Only the first paragraph word in a run opens a div, after closing the
					// previous one through divTail; later alignment words add to the same style,
					// so \pard\qc gives <div style="text-align: center; ">.
					if (!divStyleOpen)
					{
						body.Append(divTail);
						body.Append("\r\n<div style=\"");
						divStyleOpen = true;
						divTail = "</div>\r\n";
					}

					if (String.Compare(word, "ql", StringComparison.OrdinalIgnoreCase) == 0)
						body.Append("text-align: left; ");
					else if (String.Compare(word, "qc", StringComparison.OrdinalIgnoreCase) == 0)
						body.Append("text-align: center; ");
					else if (String.Compare(word, "qr", StringComparison.OrdinalIgnoreCase) == 0)
						body.Append("text-align: right; ");
				}
				else if (String.Compare(name, "fs", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(name, "f", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(name, "cf", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(word, "b", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(word, "b0", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(word, "i", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(word, "i0", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(word, "ul", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(word, "ulnone", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(word, "strike", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(word, "strike0", StringComparison.OrdinalIgnoreCase) == 0)
				{
					// character formatting
					if (divStyleOpen)
					{
						body.Append("\">");
						divStyleOpen = false;
					}
					if (!spanPending)
					{
						body.Append(tail);
						tail = "";
						spanPending = true;
					}

					if (String.Compare(name, "fs", StringComparison.OrdinalIgnoreCase) == 0)
					{
						// \fs counts half-points, so \fs24 gives 12pt; integer division drops a
						// half, so \fs21 gives 10.
						contentFormat.FontSize = node.Parameter / 2;
					}
					else if (String.Compare(name, "f", StringComparison.OrdinalIgnoreCase) == 0)
					{
						// node.Text is the whole word like "f1", matching font Ids; the font's
						// charset also changes codepage for the text that follows.
						RtfFontEntry font = getFontTable(node.Text);
						codepage = getFontCodePage(font);
						contentFormat.Font = font;
					}
					else if (String.Compare(name, "cf", StringComparison.OrdinalIgnoreCase) == 0)
					{
						contentFormat.Color = getColor(node.Parameter);
					}
					else if (String.Compare(word, "b", StringComparison.OrdinalIgnoreCase) == 0)
						contentFormat.IsBold = true;
					else if (String.Compare(word, "b0", StringComparison.OrdinalIgnoreCase) == 0)
						contentFormat.IsBold = false;
					else if (String.Compare(word, "i", StringComparison.OrdinalIgnoreCase) == 0)
						contentFormat.IsItalic = true;
					else if (String.Compare(word, "i0", StringComparison.OrdinalIgnoreCase) == 0)
						contentFormat.IsItalic = false;
					else if (String.Compare(word, "ul", StringComparison.OrdinalIgnoreCase) == 0)
						contentFormat.IsUnderline = true;
					else if (String.Compare(word, "ulnone", StringComparison.OrdinalIgnoreCase) == 0)
						contentFormat.IsUnderline = false;
					else if (String.Compare(word, "strike", StringComparison.OrdinalIgnoreCase) == 0)
						contentFormat.IsStrikethrough = true;
					else
						contentFormat.IsStrikethrough = false;
				}
				else if (String.Compare(word, "par", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(word, "tab", StringComparison.OrdinalIgnoreCase) == 0 ||
					String.Compare(word, "rdblquote", StringComparison.OrdinalIgnoreCase) == 0)
				{
					// special characters
					if (divStyleOpen)
					{
						body.Append("\">");
						divStyleOpen = false;
					}
					if (spanPending)
					{
						body.Append(GetSpanStart(contentFormat));
						spanPending = false;
						tail += spanEnd;
					}

					// \par becomes a line break, \tab four non-breaking spaces and \rdblquote a
					// plain double quote.
					if (String.Compare(word, "par", StringComparison.OrdinalIgnoreCase) == 0)
						body.Append("<br/>");
					else if (String.Compare(word, "tab", StringComparison.OrdinalIgnoreCase) == 0)
						body.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
					else
						body.Append("\"");
				}
			}

			if (divStyleOpen)
			{
				body.Append("\">");
				divStyleOpen = false;
			}
			// The whole remaining list was control words, so i moves to the end and the caller's
			// loop stops.
			i = childCount;
			if (spanPending)
			{
				body.Append(GetSpanStart(contentFormat));
				spanPending = false;
				tail += spanEnd;
			}

			return body.ToString();
		}

		/// <summary>
		/// Linear lookup of the font's charset word in fcharsets; a charset not found gives 0.
		/// </summary>
		int getFontCodePage(RtfFontEntry font)
		{
			int n = 0;
			int count = fcharsets.GetLength(0);
			for (int i = 0; i < count; i++)
			{
				if (String.Compare(font.Charset, fcharsets[i, 0], StringComparison.OrdinalIgnoreCase) == 0)
				{
					n = int.Parse(fcharsets[i, 1]);
					break;
				}
			}
			return n;
		}

		/// <summary>
		/// Finds a font by Id, ignoring case, and falls back to deffont when none matches.
		/// </summary>
		RtfFontEntry getFontTable(string word)
		{
			int count = fonttable.Count;
			for (int i = 0; i < count; i++)
			{

				string w = fonttable[i].Id;
				if (String.Compare(w, word, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return fonttable[i];
				}
			}
			return deffont;
		}

		/// <summary>
		/// An empty table gives black, and an index out of range gives entry 0; with three entries,
		/// \cf5 returns colortable[0].
		/// </summary>
		string getColor(int index)
		{
			if (colortable.Count == 0)
				return "#000000";
			if (index >= 0 && index < colortable.Count)
				return (colortable[index]);
			return colortable[0];
		}

		/// <summary>
		/// Rebuilds the HTML carried in a fromhtml document. Destinations starting with \* are
		/// dropped unless the next word is htmltag, so the text of \*\htmltag groups is kept. Text
		/// is appended without HTML encoding because it is already markup.
		/// </summary>
		string ParseFHtmlBody(RtfNodeList nodes)
		{
			int savedCodePage = codepage;
			StringBuilder body = new StringBuilder();
			int childCount = nodes.Count;

			if (childCount > 1)
			{
				RtfNode r = nodes[0];

				if (r.Kind == RtfNodeKind.Control)
				{
					String word = nodes[1].Name;
					if (String.Compare(r.Text, "*", StringComparison.OrdinalIgnoreCase) == 0)
					{
						if (String.Compare(word, "htmltag", StringComparison.OrdinalIgnoreCase) != 0)
						{
							return body.ToString();
						}
					}
				}
			}

			for (int i = 0; i < childCount; i++)
			{
				RtfNode node = nodes[i];
				switch (node.Kind)
				{
					case RtfNodeKind.Control:
						if (String.Compare(node.Text, 0, "'", 0, "'".Length, StringComparison.OrdinalIgnoreCase) == 0)
						{
							body.Append(ParseGrl(nodes, ref i));
						}
						else
						{
							body.Append(ParseHtmlNode(node));
							// The byte after \uN is its fallback for readers without Unicode; it is skipped, not decoded too.
							if (String.Compare(node.Name, "u", StringComparison.OrdinalIgnoreCase) == 0 &&
								i + 1 < childCount && nodes[i + 1].Kind == RtfNodeKind.Control && nodes[i + 1].IsHexEscape)
							{
								i++;
								// A fallback escape longer than three bytes carried text after its
								// hex digits, and that text is still output.
								if (nodes[i].Text.Length > 3)
									body.Append(nodes[i].Text.Substring(3));
							}
						}
						break;
					case RtfNodeKind.Text:
						body.Append(node.GetText(codepage));
						break;
					case RtfNodeKind.Group:
						body.Append((ParseFHtmlBody(node.Children)));
						// An \fN inside the child group changed codepage; restoring the value
						// saved on entry keeps that change from reaching later siblings.
						codepage = savedCodePage;
						break;
					default:
						break;
				}
			}

			return body.ToString();
		}
	}
}
