/*
 * Converts an RTF byte buffer into an HTML string. Parse and ParseGroup split the bytes into a
 * tree of RtfToken groups, control words and text runs. ConvertToHtml then reads the ANSI code
 * page, lifts the font and color tables out of the root group and looks for a fromhtml marker. RTF
 * with that marker has its embedded HTML pulled out by ExtractHtmlText, and other RTF is rendered
 * into div and span elements by ConvertGroupToHtml and ConvertControls. These passes share mutable
 * instance state (current style, current code page, pending closing tags), and the top-level token
 * list is not cleared between calls.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace IxneVexMail
{
	internal class RtfConverter
	{
		/// <summary>
		/// Formatting in effect for the text being rendered. ConvertControls changes one shared
		/// instance and BuildSpanStart turns it into a span's style attribute. FontSize is in
		/// points, already halved from the RTF half-point value.
		/// </summary>
		private class RtfStyle
		{
			public bool Bold;
			public bool Italic;
			public bool Underline;
			public bool Strikethrough;
			public RtfConverter.RtfFont Font = new RtfConverter.RtfFont();
			public int FontSize = 12;
			public string Color = "#000000";
		}
		/// <summary>
		/// One font-table entry. FontId holds the control word text, such as "f0", that \f tokens
		/// are matched against. FontFamily holds the family word, such as "fnil". Charset holds the
		/// whole control word, such as "fcharset204", which GetCodePage looks up in
		/// CharsetCodePages.
		/// </summary>
		private class RtfFont
		{
			public string FontId = "f0";
			public string FontName = "Arial";
			public string FontFamily = "fnil";
			public string Charset = "fcharset0";
			public int CodePage = 1251;
		}
		/// <summary>
		/// Fonts in table order; FindFont searches this list linearly.
		/// </summary>
		private class RtfFontTable
		{
			private List<RtfConverter.RtfFont> items = new List<RtfConverter.RtfFont>();
			public int Count
			{
				get
				{
					return this.items.Count;
				}
			}
			public RtfConverter.RtfFont this[int index]
			{
				get
				{
					return this.items[index];
				}
			}
			public void Add(RtfConverter.RtfFont font)
			{
				this.items.Add(font);
			}
			public void Clear()
			{
				this.items.Clear();
			}
		}
		/// <summary>
		/// A Group keeps nested tokens in Children, a Control keeps a control word's bytes without
		/// the backslash, and a Text keeps a run of literal bytes.
		/// </summary>
		private enum RtfTokenKind
		{
			Group,
			Control,
			Text
		}
		private class RtfToken
		{
			public RtfConverter.RtfTokenKind KindCode = RtfConverter.RtfTokenKind.Control;
			public RtfConverter.RtfTokenList Children = new RtfConverter.RtfTokenList();
			/// <summary>
			/// For a control word this is the word after the backslash with any parameter, for
			/// example "fs24"; for text it is the run as read from the input.
			/// </summary>
			public byte[] Bytes;
			private string name;
			private int parameter;
			public RtfConverter.RtfTokenKind Kind
			{
				get
				{
					return this.KindCode;
				}
			}
			/// <summary>
			/// True for hex escapes such as \'e9, whose bytes start with an apostrophe (39).
			/// ParseGroup uses this to keep a space after such an escape as content.
			/// </summary>
			public bool IsQuoted
			{
				get
				{
					byte[] array = this.Bytes;
					if (array == null)
					{
						return false;
					}
					return array.Length != 0 && this.Bytes[0] == 39;
				}
			}
			/// <summary>
			/// The result is computed once and cached in name. Text tokens and tokens without bytes
			/// cache an empty string, so their parameter stays 0.
			/// </summary>
			public string Name
			{
				get
				{
					if (this.name != null)
					{
						return this.name;
					}
					this.name = "";
					if (this.KindCode == RtfConverter.RtfTokenKind.Text)
					{
						return this.name;
					}
					if (this.Bytes == null)
					{
						return this.name;
					}
					if (this.Bytes.Length == 0)
					{
						return this.name;
					}
					// This splits the bytes at the first digit or minus sign into a word and a number. Example:
					// "fs24" gives Name "fs" and Parameter 24. A word with no digit gets an empty
					// Name, so for such tokens callers compare Text instead of Name.
					int num = this.Bytes.Length;
					int i = 0;
					while (i < num)
					{
						if ((this.Bytes[i] < 48 || this.Bytes[i] > 57) && this.Bytes[i] != 45)
						{
							i++;
						}
						else
						{
							this.name = Encoding.UTF8.GetString(this.Bytes, 0, i);
							// Trailing semicolons on the number part are trimmed. If TryParse
							// fails, parameter is set to 0.
							string text = Encoding.UTF8.GetString(this.Bytes, i, this.Bytes.Length - i).Trim(";".ToCharArray());
							int.TryParse(text, out this.parameter);
							return this.name;
						}
					}
					return this.name;
				}
			}
			/// <summary>
			/// Reading Name fills parameter as a side effect, so this forces that parse when it has
			/// not run yet.
			/// </summary>
			public int Parameter
			{
				get
				{
					if (this.name == null)
					{
						_ = this.Name;
					}
					return this.parameter;
				}
			}
			/// <summary>
			/// For a group, Text is its first child's Text, which lets callers identify a group by
			/// its leading control word, for example "fonttbl". An empty group falls through and
			/// returns an empty string. Bytes are read as UTF-8.
			/// </summary>
			public string Text
			{
				get
				{
					if (this.KindCode == RtfConverter.RtfTokenKind.Group)
					{
						if (this.Children.Count > 0)
						{
							return this.Children[0].Text;
						}
					}
					if (this.Bytes != null)
					{
						return Encoding.UTF8.GetString(this.Bytes, 0, this.Bytes.Length);
					}
					return "";
				}
			}
			/// <summary>
			/// Like Text, except that text bytes are decoded with the encoding CharsetMapper.cjb
			/// gives for codePage. A group still returns its first child's Text undecoded.
			/// </summary>
			public string DecodeText(int codePage)
			{
				if (this.KindCode == RtfConverter.RtfTokenKind.Group)
				{
					if (this.Children.Count > 0)
					{
						return this.Children[0].Text;
					}
				}
				if (this.Bytes != null)
				{
					byte[] array = this.Bytes;
					return Encoding.GetEncoding(CharsetMapper.cjb(codePage)).GetString(array, 0, array.Length);
				}
				return "";
			}
		}
		/// <summary>
		/// Ordered children of a group. Name is empty for control words without a digit or minus,
		/// so FindByName with a non-empty name only matches words that carry a number.
		/// </summary>
		private class RtfTokenList
		{
			private List<RtfConverter.RtfToken> items = new List<RtfConverter.RtfToken>();
			public int Count
			{
				get
				{
					return this.items.Count;
				}
			}
			public RtfConverter.RtfToken this[int index]
			{
				get
				{
					return this.items[index];
				}
			}
			public void Add(RtfConverter.RtfToken token)
			{
				this.items.Add(token);
			}
			public void Clear()
			{
				this.items.Clear();
			}
			public void RemoveAt(int index)
			{
				this.items.RemoveAt(index);
			}
			public RtfConverter.RtfToken FindByName(string name)
			{
				int count = this.Count;
				int i = 0;
				while (i < count)
				{
					if (string.Compare(name, this[i].Name, StringComparison.OrdinalIgnoreCase) == 0)
					{
						return this[i];
					}
					i++;
				}
				return null;
			}
		}
		/// <summary>
		/// The single top-level group. Every table and conversion pass reads its Children, and the
		/// font and color table groups are removed from them.
		/// </summary>
		private RtfConverter.RtfToken rootToken;
		/// <summary>
		/// Top-level tokens filled by Parse. ConvertToHtml goes on only when this list holds
		/// exactly one token.
		/// </summary>
		private RtfConverter.RtfTokenList tokens = new RtfConverter.RtfTokenList();
		private RtfConverter.RtfFontTable fonts = new RtfConverter.RtfFontTable();
		private List<string> colors = new List<string>();
		/// <summary>
		/// Shared by all ConvertControls calls; ConvertGroupToHtml replaces it with a default style
		/// after each nested group.
		/// </summary>
		private RtfConverter.RtfStyle currentStyle = new RtfConverter.RtfStyle();
		/// <summary>
		/// Collects a &lt;/span&gt; for each span start tag written. It is flushed before a new
		/// span or paragraph begins and at the end of each group in ConvertGroupToHtml.
		/// </summary>
		private string pendingSpanClose = "";
		/// <summary>
		/// Closing tag for the last div opened by a paragraph control. It is written when the next
		/// div opens and once more by BuildHtml after the body content.
		/// </summary>
		private string pendingDivClose = "";
		/// <summary>
		/// Returned by FindFont for unknown ids and used as the body font in BuildHtml.
		/// </summary>
		private RtfConverter.RtfFont defaultFont = new RtfConverter.RtfFont();
		/// <summary>
		/// Code page passed to CharsetMapper.cjb when decoding text and hex escapes. It is set from
		/// \ansicpg and then from the charset of each \f font.
		/// </summary>
		private int codePage;
		/// <summary>
		/// Set by DetectFromHtml; chooses ExtractHtml over BuildHtml.
		/// </summary>
		private bool isFromHtml;
		/// <summary>
		/// Maps a font's Charset control word to a code page number. The numbers are stored as
		/// strings and parsed by GetCodePage.
		/// </summary>
		private static string[,] CharsetCodePages = new string[,]
		{
			{
				"fcharset0",
				"1252"
			},
			{
				"fcharset1",
				"0"
			},
			{
				"fcharset2",
				"42"
			},
			{
				"fcharset77",
				"10000"
			},
			{
				"fcharset78",
				"10001"
			},
			{
				"fcharset79",
				"10003"
			},
			{
				"fcharset80",
				"10008"
			},
			{
				"fcharset81",
				"10002"
			},
			{
				"fcharset83",
				"10005"
			},
			{
				"fcharset84",
				"10004"
			},
			{
				"fcharset85",
				"10006"
			},
			{
				"fcharset86",
				"10081"
			},
			{
				"fcharset87",
				"10021"
			},
			{
				"fcharset88",
				"10029"
			},
			{
				"fcharset89",
				"10007"
			},
			{
				"fcharset128",
				"932"
			},
			{
				"fcharset129",
				"949"
			},
			{
				"fcharset130",
				"1361"
			},
			{
				"fcharset134",
				"936"
			},
			{
				"fcharset136",
				"950"
			},
			{
				"fcharset161",
				"1253"
			},
			{
				"fcharset162",
				"1254"
			},
			{
				"fcharset163",
				"1258"
			},
			{
				"fcharset177",
				"1255"
			},
			{
				"fcharset178",
				"1256"
			},
			{
				"fcharset186",
				"1257"
			},
			{
				"fcharset204",
				"1251"
			},
			{
				"fcharset222",
				"874"
			},
			{
				"fcharset238",
				"1250"
			},
			{
				"fcharset254",
				"437"
			},
			{
				"fcharset255",
				"850"
			}
		};
		/// <summary>
		/// Scans the top-level token list for a control named deff and sets defaultFont to the font
		/// whose id is "f" plus its parameter, so deff0 gives FindFont("f0"). It must run after the
		/// font table is filled, because FindFont searches that table and otherwise returns the
		/// current defaultFont.
		/// </summary>
		private void ReadDefaultFont()
		{
			int num = 0;
			while (num < this.tokens.Count)
			{
				RtfConverter.RtfToken token = this.tokens[num];
				if (string.Compare(token.Name, "deff", StringComparison.OrdinalIgnoreCase) == 0)
				{
					this.defaultFont = this.FindFont(string.Format("f{0}", token.Parameter));
				}
				num++;
			}
		}
		/// <summary>
		/// Linear, case-insensitive lookup of the font's Charset. "fcharset204" gives 1251, and a
		/// charset not in the table gives 0.
		/// </summary>
		private int GetCodePage(RtfConverter.RtfFont font)
		{
			int result = 0;
			int length = RtfConverter.CharsetCodePages.GetLength(0);
			int i = 0;
			while (i < length)
			{
				if (string.Compare(font.Charset, RtfConverter.CharsetCodePages[i, 0], StringComparison.OrdinalIgnoreCase) == 0)
				{
					result = int.Parse(RtfConverter.CharsetCodePages[i, 1]);
					break;
				}
				i++;
			}
			return result;
		}
		/// <summary>
		/// The order of steps matters. The ANSI code page must be known before text is decoded, and
		/// the font and color table groups are removed from the root so no later pass renders them
		/// as text. ReadDefaultFont, called inside ParseFontTable, needs the filled font table.
		/// Input that yields no group or two top-level groups returns an empty string.
		/// </summary>
		public string ConvertToHtml(byte[] rtf)
		{
			RtfConverter.RtfTokenList list = this.tokens;
			ByteCursor cursor = (ByteCursor)rtf;
			this.Parse(list, cursor);
			if (this.tokens.Count == 1)
			{
				this.rootToken = this.tokens[0];
				this.ReadAnsiCodePage();
				this.ParseFontTable();
				this.ParseColorTable();
				this.DetectFromHtml();
				if (this.isFromHtml)
				{
					return this.ExtractHtml();
				}
				return this.BuildHtml();
			}
			return "";
		}
		/// <summary>
		/// The same case-insensitive Name search as RtfTokenList.FindByName, as a static helper
		/// over any list.
		/// </summary>
		private static RtfConverter.RtfToken FindToken(RtfConverter.RtfTokenList list, string name)
		{
			int count = list.Count;
			int i = 0;
			while (i < count)
			{
				if (string.Compare(name, list[i].Name, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return list[i];
				}
				i++;
			}
			return null;
		}
		/// <summary>
		/// Reads one font entry such as {\f0\fswiss\fcharset0 Arial;}, giving FontId "f0",
		/// FontFamily "fswiss", Charset "fcharset0" and FontName "Arial". Lists with fewer than
		/// three tokens are ignored.
		/// </summary>
		private void ParseFontEntry(RtfConverter.RtfTokenList list)
		{
			if (list.Count < 3)
			{
				return;
			}
			RtfConverter.RtfFont font = new RtfConverter.RtfFont();
			int start = 0;
			// A first token with an empty Name, for example \*, is skipped so the id comes from
			// the second token. If the second token has no digit either, the entry is dropped.
			if (list[0].Name.Length == 0)
			{
				if (list[1].Name.Length == 0)
				{
					return;
				}
				start = 1;
			}
			font.FontId = list[start].Text;
			// The token after the id is taken as the family word without checking what it is.
			font.FontFamily = list[start + 1].Text;
			for (int k = start + 1; k < list.Count; k++)
			{
				if (list[k].Kind == RtfConverter.RtfTokenKind.Control)
				{
					if (string.Compare(list[k].Name, "fcharset", StringComparison.OrdinalIgnoreCase) == 0)
					{
						font.Charset = list[k].Text;
					}
				}
				else if (list[k].Kind == RtfConverter.RtfTokenKind.Text)
				{
					// Each Text token overwrites FontName, so the last text run wins. The name is
					// decoded with code page 0 and its trailing semicolons are removed.
					font.FontName = list[k].DecodeText(0).TrimEnd(";".ToCharArray());
				}
			}
			this.fonts.Add(font);
		}
		/// <summary>
		/// Finds the first root child group whose leading word starts with "fonttbl", parses each
		/// of its children as an entry, and removes the group from the root. Non-group children
		/// have empty Children and are dropped by the count check in ParseFontEntry. Without a
		/// table the font list stays empty and FindFont always returns defaultFont.
		/// </summary>
		private void ParseFontTable()
		{
			this.fonts.Clear();
			RtfConverter.RtfTokenList children = this.rootToken.Children;
			int count = children.Count;
			int i = 0;
			while (i < count)
			{
				RtfConverter.RtfToken token = children[i];
				if (token.Kind != RtfConverter.RtfTokenKind.Group || string.Compare(token.Text, 0, "fonttbl", 0, "fonttbl".Length, StringComparison.OrdinalIgnoreCase) != 0)
				{
					i++;
				}
				else
				{
					RtfConverter.RtfTokenList entries = token.Children;
					int entryCount = entries.Count;
					for (int j = 0; j < entryCount; j++)
					{
						this.ParseFontEntry(entries[j].Children);
					}
					// The break right after RemoveAt keeps the loop from reading with the count
					// taken before the removal.
					children.RemoveAt(i);
					break;
				}
			}
			this.ReadDefaultFont();
		}
		/// <summary>
		/// Case-insensitive match on FontId, such as "f1". An unknown id yields defaultFont, not
		/// null.
		/// </summary>
		private RtfConverter.RtfFont FindFont(string fontId)
		{
			for (int i = 0; i < this.fonts.Count; i++)
			{
				RtfConverter.RtfFont font = this.fonts[i];
				if (string.Compare(font.FontId, fontId, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return font;
				}
			}
			return this.defaultFont;
		}
		/// <summary>
		/// Index into the color table as given by \cfN. An empty table gives black, and an index
		/// outside the table gives entry 0.
		/// </summary>
		private string GetColor(int index)
		{
			if (this.colors.Count == 0)
			{
				return "#000000";
			}
			if (index >= 0 && index < this.colors.Count)
			{
				return this.colors[index];
			}
			return this.colors[0];
		}
		/// <summary>
		/// Each semicolon-terminated token closes one color built from the red, green and blue
		/// values seen since the last one. For {\colortbl;\red255\green0\blue0;} the first ";" adds
		/// "#000000" and the second adds "#ff0000", so \cf1 selects red. The components reset to 0
		/// after each entry. The x2 format pads to at least two hex digits, so a value above 255
		/// gives a longer code.
		/// </summary>
		private void ParseColorEntries(RtfConverter.RtfTokenList list)
		{
			int count = list.Count;
			int red = 0;
			int green = 0;
			int blue = 0;
			for (int j = 0; j < count; j++)
			{
				RtfConverter.RtfToken token = list[j];
				if (string.Compare(token.Name, "red", StringComparison.OrdinalIgnoreCase) == 0)
				{
					red = token.Parameter;
				}
				else if (string.Compare(token.Name, "green", StringComparison.OrdinalIgnoreCase) == 0)
				{
					green = token.Parameter;
				}
				else if (string.Compare(token.Name, "blue", StringComparison.OrdinalIgnoreCase) == 0)
				{
					blue = token.Parameter;
				}
				// This check runs for every token. A control word's bytes never hold a semicolon,
				// because ParseGroup ends the word before it, so the trigger is a Text token.
				string text = token.Text;
				if (text.Length > 0 && text[text.Length - 1] == ';')
				{
					string item = string.Format("#{0}{1}{2}", red.ToString("x2"), green.ToString("x2"), blue.ToString("x2"));
					this.colors.Add(item);
					red = 0;
					green = 0;
					blue = 0;
				}
			}
		}
		/// <summary>
		/// The same search as ParseFontTable but for "colortbl". The list is cleared first and
		/// stays empty when there is no table, which makes GetColor return black.
		/// </summary>
		private void ParseColorTable()
		{
			this.colors.Clear();
			RtfConverter.RtfTokenList children = this.rootToken.Children;
			int count = children.Count;
			int i = 0;
			while (i < count)
			{
				RtfConverter.RtfToken token = children[i];
				if (token.Kind == RtfConverter.RtfTokenKind.Group && string.Compare(token.Text, 0, "colortbl", 0, "colortbl".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					this.ParseColorEntries(token.Children);
					children.RemoveAt(i);
					return;
				}
				i++;
			}
		}
		/// <summary>
		/// Writes only the opening tag; ConvertControls adds the matching &lt;/span&gt; to
		/// pendingSpanClose each time it calls this. The font falls back to FontFamily when
		/// FontName is empty, and the name is HTML-encoded because it sits inside the quoted style
		/// attribute.
		/// </summary>
		private string BuildSpanStart(RtfConverter.RtfStyle style)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("<span style=\"");
			stringBuilder.Append(string.Format("font-family: {0}; ", RtfConverter.EncodeHtml((style.Font.FontName.Length == 0) ? style.Font.FontFamily : style.Font.FontName)));
			stringBuilder.Append(string.Format("font-size: {0}pt; ", style.FontSize));
			stringBuilder.Append(string.Format("color: {0};", style.Color));
			stringBuilder.Append(string.Format("font-weight: {0};", style.Bold ? "bold" : "normal"));
			stringBuilder.Append(string.Format("font-style: {0};", style.Italic ? "italic" : "normal"));
			// When strikethrough is on, the underline declaration is omitted and only the
			// line-through declaration is written.
			if (!style.Strikethrough)
			{
				stringBuilder.Append(string.Format("text-decoration: {0};", style.Underline ? "underline" : "none"));
			}
			else
			stringBuilder.Append(string.Format("text-decoration: {0};", style.Strikethrough ? "line-through" : "none"));
			stringBuilder.Append("\" >");
			return stringBuilder.ToString();
		}
		/// <summary>
		/// Escapes the five characters that matter in element content and quoted attributes. Every
		/// other character is copied unchanged.
		/// </summary>
		private static string EncodeHtml(string value)
		{
			StringBuilder stringBuilder = new StringBuilder(value.Length);
			foreach (char c in value)
			{
				switch (c)
				{
				case '&':
					stringBuilder.Append("&amp;");
					break;
				case '<':
					stringBuilder.Append("&lt;");
					break;
				case '>':
					stringBuilder.Append("&gt;");
					break;
				case '"':
					stringBuilder.Append("&quot;");
					break;
				case '\'':
					stringBuilder.Append("&#39;");
					break;
				default:
					stringBuilder.Append(c);
					break;
				}
			}
			return stringBuilder.ToString();
		}
		/// <summary>
		/// Consumes the run of control tokens starting at index and returns the HTML they produce.
		/// On return, index points one before the first token it did not consume, so the caller's
		/// loop increment lands on that token. divOpen means "&lt;div style=\"" has been written
		/// and alignment declarations can still be appended. spanOpen means style changes are
		/// waiting for a span start tag.
		/// </summary>
		private string ConvertControls(RtfConverter.RtfTokenList list, ref int index)
		{
			StringBuilder stringBuilder = new StringBuilder();
			int count = list.Count;
			bool spanOpen = false;
			bool divOpen = false;
			// Each span start tag written adds this closing tag to pendingSpanClose.
			string text = "</span>";
			for (int i = index; i < count; i++)
			{
				RtfConverter.RtfToken token = list[i];
				// A text or group token ends the run. A pending span start is written and an open
				// div attribute is closed before returning.
				if (token.Kind != RtfConverter.RtfTokenKind.Control)
				{
					index = i;
					index--;
					if (spanOpen)
					{
						stringBuilder.Append(this.BuildSpanStart(this.currentStyle));
						spanOpen = false;
						this.pendingSpanClose += text;
					}
					if (divOpen)
					{
						stringBuilder.Append("\">");
					}
					return stringBuilder.ToString();
				}
				// A hex escape also ends the run, leaving it for DecodeHexChars to consume.
				if (string.Compare(token.Text, 0, "'", 0, "'".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					index = i;
					index--;
					if (spanOpen)
					{
						stringBuilder.Append(this.BuildSpanStart(this.currentStyle));
						spanOpen = false;
						this.pendingSpanClose += text;
					}
					if (divOpen)
					{
						stringBuilder.Append("\">\r\n");
					}
					return stringBuilder.ToString();
				}
				string name = token.Name;
				string word = token.Text;
				// Paragraph and alignment words close all spans written so far and open a new div,
				// first writing pendingDivClose to end the previous one. The div opens only once
				// per run, so \pard\qc gives a single div with text-align: center.
				if (string.Compare(word, "pard", StringComparison.OrdinalIgnoreCase) == 0)
				{
					stringBuilder.Append(this.pendingSpanClose);
					this.pendingSpanClose = "";
					if (!divOpen)
					{
						stringBuilder.Append(this.pendingDivClose);
						stringBuilder.Append("\r\n<div style=\"");
						divOpen = true;
						this.pendingDivClose = "</div>\r\n";
					}
				}
				else if (string.Compare(word, "ql", StringComparison.OrdinalIgnoreCase) == 0)
				{
					stringBuilder.Append(this.pendingSpanClose);
					this.pendingSpanClose = "";
					if (!divOpen)
					{
						stringBuilder.Append(this.pendingDivClose);
						stringBuilder.Append("\r\n<div style=\"");
						divOpen = true;
						this.pendingDivClose = "</div>\r\n";
					}
					stringBuilder.Append("text-align: left; ");
				}
				else if (string.Compare(word, "qc", StringComparison.OrdinalIgnoreCase) == 0)
				{
					stringBuilder.Append(this.pendingSpanClose);
					this.pendingSpanClose = "";
					if (!divOpen)
					{
						stringBuilder.Append(this.pendingDivClose);
						stringBuilder.Append("\r\n<div style=\"");
						divOpen = true;
						this.pendingDivClose = "</div>\r\n";
					}
					stringBuilder.Append("text-align: center; ");
				}
				else if (string.Compare(word, "qr", StringComparison.OrdinalIgnoreCase) == 0)
				{
					stringBuilder.Append(this.pendingSpanClose);
					this.pendingSpanClose = "";
					if (!divOpen)
					{
						stringBuilder.Append(this.pendingDivClose);
						stringBuilder.Append("\r\n<div style=\"");
						divOpen = true;
						this.pendingDivClose = "</div>\r\n";
					}
					stringBuilder.Append("text-align: right; ");
				}
				else if (string.Compare(name, "fs", StringComparison.OrdinalIgnoreCase) == 0)
				{
					// Style words end the div's style attribute. The first style word in a run
					// closes earlier spans so the new span does not nest inside them; later style
					// words in the same run only update currentStyle.
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanOpen)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanOpen = true;
					}
					// fs, f and cf are matched on Name because they carry a number; the other
					// words are matched on the whole Text. Sizes are in half-points, so \fs24
					// gives 12pt and \fs21 rounds down to 10pt.
					int size = token.Parameter;
					this.currentStyle.FontSize = size / 2;
				}
				else if (string.Compare(name, "f", StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanOpen)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanOpen = true;
					}
					RtfConverter.RtfFont font = this.FindFont(token.Text);
					// Switching font also switches codePage to that font's charset, which changes
					// how later text and hex escapes decode. An unmapped charset gives 0.
					this.codePage = this.GetCodePage(font);
					this.currentStyle.Font = font;
				}
				else if (string.Compare(name, "cf", StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanOpen)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanOpen = true;
					}
					// \cf1 picks colors[1]; GetColor handles an empty table and out-of-range
					// indexes.
					int colorIndex = token.Parameter;
					string color = this.GetColor(colorIndex);
					this.currentStyle.Color = color;
				}
				else if (string.Compare(word, "b", StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanOpen)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanOpen = true;
					}
					this.currentStyle.Bold = true;
				}
				else if (string.Compare(word, "b0", StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanOpen)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanOpen = true;
					}
					this.currentStyle.Bold = false;
				}
				else if (string.Compare(word, "i", StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanOpen)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanOpen = true;
					}
					this.currentStyle.Italic = true;
				}
				else if (string.Compare(word, "i0", StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanOpen)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanOpen = true;
					}
					this.currentStyle.Italic = false;
				}
				else if (string.Compare(word, "ul", StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanOpen)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanOpen = true;
					}
					this.currentStyle.Underline = true;
				}
				else if (string.Compare(word, "ulnone", StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanOpen)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanOpen = true;
					}
					this.currentStyle.Underline = false;
				}
				else if (string.Compare(word, "strike", StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanOpen)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanOpen = true;
					}
					this.currentStyle.Strikethrough = true;
				}
				else if (string.Compare(word, "strike0", StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (!spanOpen)
					{
						stringBuilder.Append(this.pendingSpanClose);
						this.pendingSpanClose = "";
						spanOpen = true;
					}
					this.currentStyle.Strikethrough = false;
				}
				else if (string.Compare(word, "par", StringComparison.OrdinalIgnoreCase) == 0)
				{
					// Output words first write any pending span start, so their output lands
					// inside the styled span. \par emits <br/>, \tab emits four non-breaking
					// spaces, and \rdblquote emits a double quote.
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (spanOpen)
					{
						stringBuilder.Append(this.BuildSpanStart(this.currentStyle));
						spanOpen = false;
						this.pendingSpanClose += text;
					}
					stringBuilder.Append("<br/>");
				}
				else if (string.Compare(word, "tab", StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (spanOpen)
					{
						stringBuilder.Append(this.BuildSpanStart(this.currentStyle));
						spanOpen = false;
						this.pendingSpanClose += text;
					}
					stringBuilder.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
				}
				else if (string.Compare(word, "rdblquote", StringComparison.OrdinalIgnoreCase) == 0)
				{
					if (divOpen)
					{
						stringBuilder.Append("\">");
						divOpen = false;
					}
					if (spanOpen)
					{
						stringBuilder.Append(this.BuildSpanStart(this.currentStyle));
						spanOpen = false;
						this.pendingSpanClose += text;
					}
					stringBuilder.Append("\"");
				}
			}
			// Control words not listed above produce no output. At the end of the list an open div
			// attribute is closed, any pending span start is written, and index = count makes the
			// caller's loop stop.
			if (divOpen)
			{
				stringBuilder.Append("\">");
				divOpen = false;
			}
			index = count;
			if (spanOpen)
			{
				stringBuilder.Append(this.BuildSpanStart(this.currentStyle));
				spanOpen = false;
				this.pendingSpanClose += text;
			}
			return stringBuilder.ToString();
		}
		/// <summary>
		/// Renders one group's tokens and recurses into nested groups. A group that starts with \*
		/// is skipped unless its next word is htmltag with a number. \*\mhtmltagN, stylesheet, info
		/// and pict groups are also skipped. A group of one token is never skipped.
		/// </summary>
		private string ConvertGroupToHtml(RtfConverter.RtfTokenList list)
		{
			StringBuilder stringBuilder = new StringBuilder();
			int count = list.Count;
			if (count > 1)
			{
				RtfConverter.RtfToken first = list[0];
				if (first.Kind == RtfConverter.RtfTokenKind.Control)
				{
					if (string.Compare(first.Text, "*", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(list[1].Name, "mhtmltag", StringComparison.OrdinalIgnoreCase) == 0)
					{
						return stringBuilder.ToString();
					}
					if (string.Compare(first.Text, "*", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(list[1].Name, "htmltag", StringComparison.OrdinalIgnoreCase) != 0)
					{
						return stringBuilder.ToString();
					}
					if (string.Compare(first.Text, "stylesheet", StringComparison.OrdinalIgnoreCase) == 0)
					{
						return stringBuilder.ToString();
					}
					if (string.Compare(first.Text, "info", StringComparison.OrdinalIgnoreCase) == 0)
					{
						return stringBuilder.ToString();
					}
					if (string.Compare(first.Text, "pict", StringComparison.OrdinalIgnoreCase) == 0)
					{
						return stringBuilder.ToString();
					}
				}
			}
			for (int k = 0; k < count; k++)
			{
				RtfConverter.RtfToken token = list[k];
				switch (token.Kind)
				{
				case RtfConverter.RtfTokenKind.Control:
					if (string.Compare(token.Text, 0, "'", 0, "'".Length, StringComparison.OrdinalIgnoreCase) == 0)
					{
						// Hex escapes are decoded with the current codePage and then HTML-encoded.
						// DecodeHexChars moves k past the whole run of escapes.
						stringBuilder.Append(RtfConverter.EncodeHtml(this.DecodeHexChars(list, ref k)));
					}
					else
					{
						// ConvertControls moves k past the control run it consumed.
						stringBuilder.Append(this.ConvertControls(list, ref k));
					}
					break;
				case RtfConverter.RtfTokenKind.Text:
					stringBuilder.Append(RtfConverter.EncodeHtml(token.DecodeText(this.codePage)));
					break;
				case RtfConverter.RtfTokenKind.Group:
					stringBuilder.Append(this.ConvertGroupToHtml(token.Children));
					// After a nested group the style becomes a fresh default RtfStyle, not the
					// style in effect before the group, so formatting set inside a group does not
					// carry past it.
					this.currentStyle = new RtfConverter.RtfStyle();
					break;
				}
			}
			// Spans opened within this group are closed here, so each group's HTML balances its
			// own span tags.
			stringBuilder.Append(this.pendingSpanClose);
			this.pendingSpanClose = "";
			return stringBuilder.ToString();
		}
		/// <summary>
		/// Wraps the rendered root group in an HTML document that declares UTF-8, with a body in
		/// the default font at 12pt. pendingDivClose closes the last paragraph div, which
		/// ConvertControls leaves open.
		/// </summary>
		private string BuildHtml()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append("<!doctype html>\r\n");
			stringBuilder.Append("<html><head>\r\n");
			stringBuilder.Append("<meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\" />\r\n");
			stringBuilder.Append("</head>\r\n");
			RtfConverter.RtfFont font = this.defaultFont;
			stringBuilder.Append(string.Format("<body style=\"font-family: {0};font-size:12pt;\" >", RtfConverter.EncodeHtml((font.FontName.Length == 0) ? font.FontFamily : font.FontName)));
			stringBuilder.Append(this.ConvertGroupToHtml(this.rootToken.Children));
			stringBuilder.Append(this.pendingDivClose);
			stringBuilder.Append("</body>\r\n</html>\r\n");
			return stringBuilder.ToString();
		}
		/// <summary>
		/// For fromhtml RTF the result is the concatenated text of the tree, with no wrapper and no
		/// encoding, because that text is itself HTML.
		/// </summary>
		private string ExtractHtml()
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(this.ExtractHtmlText(this.rootToken.Children));
			return stringBuilder.ToString();
		}
		private string ConvertControlToText(RtfConverter.RtfToken token)
		{
			string result = "";
			string text = token.Text;
			if (string.Compare(text, "par", StringComparison.OrdinalIgnoreCase) == 0)
			{
				result = "\r\n";
			}
			else if (string.Compare(text, "tab", StringComparison.OrdinalIgnoreCase) == 0)
			{
				result = "\t";
			}
			else if (string.Compare(text, "~", StringComparison.OrdinalIgnoreCase) == 0)
			{
				result = "&nbsp;";
			}
			else if (string.Compare(token.Name, "f", StringComparison.OrdinalIgnoreCase) == 0)
			{
				RtfConverter.RtfFont font = this.FindFont(token.Text);
				this.codePage = this.GetCodePage(font);
			}
			else if (string.Compare(token.Name, "u", StringComparison.OrdinalIgnoreCase) == 0)
			{
				try
				{
					char c = Convert.ToChar(token.Parameter < 0 ? token.Parameter + 65536 : token.Parameter);
					result += c.ToString();
				}
				catch (Exception)
				{
				}
			}
			return result;
		}
		/// <summary>
		/// Gathers consecutive \'hh escapes into one byte array and decodes it in a single call
		/// with the encoding for codePage, so a character stored in several bytes decodes whole.
		/// ParseGroup keeps scanning letters and digits after the two hex digits, so a token can
		/// look like 'e9abc. In that case the pair e9 is used, "abc" is appended after the decoded
		/// string, and the run ends.
		/// </summary>
		private string DecodeHexChars(RtfConverter.RtfTokenList list, ref int index)
		{
			StringBuilder stringBuilder = new StringBuilder();
			int count = list.Count;
			string suffix = "";
			string decoded = "";
			int i;
			for (i = index; i < count; i++)
			{
				RtfConverter.RtfToken token = list[i];
				// Index is set one before the token that stopped the run, so the caller's
				// increment visits that token next.
				if (token.Kind != RtfConverter.RtfTokenKind.Control)
				{
					index = i;
					index--;
					break;
				}
				string text = token.Text;
				if (string.Compare(text, 0, "'", 0, "'".Length, StringComparison.OrdinalIgnoreCase) != 0)
				{
					index = i;
					index--;
					break;
				}
				// A token shorter than three bytes holds no full hex pair. Its whole text becomes
				// the suffix, and index moves one past it.
				if (text.Length < 3)
				{
					index = i;
					suffix = text;
					index++;
					break;
				}
				stringBuilder.Append(text.Substring(1, 2));
				if (text.Length > 3)
				{
					index = i;
					suffix = text.Substring(3);
					break;
				}
			}
			// When the list runs out, index is left on the last token, so the caller's increment
			// ends its loop.
			if (i >= count)
			{
				index = count - 1;
			}
			if (stringBuilder.Length > 0)
			{
				string hex = stringBuilder.ToString();
				byte[] array = new byte[stringBuilder.Length / 2];
				for (int j = 0; j < array.Length; j++)
				{
					// byte.Parse throws FormatException if the two characters are not hex digits.
					array[j] = byte.Parse(hex.Substring(j * 2, 2), NumberStyles.HexNumber);
				}
				decoded = Encoding.GetEncoding(CharsetMapper.cjb(this.codePage)).GetString(array, 0, array.Length);
			}
			return decoded + suffix;
		}
		/// <summary>
		/// Recursively concatenates the text of a group, skipping \* groups other than \*\htmltagN
		/// ones. Text and hex escapes are decoded with codePage but not HTML-encoded, and control
		/// words go through ConvertControlToText.
		/// </summary>
		private string ExtractHtmlText(RtfConverter.RtfTokenList list)
		{
			// A \f inside a nested group changes codePage only for that group; the saved value is
			// restored after each nested group returns.
			int savedCodePage = this.codePage;
			StringBuilder stringBuilder = new StringBuilder();
			int count = list.Count;
			if (count > 1)
			{
				RtfConverter.RtfToken first = list[0];
				if (first.Kind == RtfConverter.RtfTokenKind.Control)
				{
					string name = list[1].Name;
					if (string.Compare(first.Text, "*", StringComparison.OrdinalIgnoreCase) == 0 && string.Compare(name, "htmltag", StringComparison.OrdinalIgnoreCase) != 0)
					{
						return stringBuilder.ToString();
					}
				}
			}
			int i = 0;
			while (i < count)
			{
				RtfConverter.RtfToken token = list[i];
				switch (token.Kind)
				{
				case RtfConverter.RtfTokenKind.Control:
					if (string.Compare(token.Text, 0, "'", 0, "'".Length, StringComparison.OrdinalIgnoreCase) == 0)
					{
						// DecodeHexChars leaves i one before the next unconsumed token, and the
						// i++ below moves onto it.
						stringBuilder.Append(this.DecodeHexChars(list, ref i));
					}
					else
					{
						stringBuilder.Append(this.ConvertControlToText(token));
					}
					break;
				case RtfConverter.RtfTokenKind.Text:
					stringBuilder.Append(token.DecodeText(this.codePage));
					break;
				case RtfConverter.RtfTokenKind.Group:
					stringBuilder.Append(this.ExtractHtmlText(token.Children));
					this.codePage = savedCodePage;
					break;
				}
				i++;
			}
			return stringBuilder.ToString();
		}
		/// <summary>
		/// Checks the root's control words up to the first one starting with "deff". isFromHtml is
		/// set when one of them starts with "fromhtml", for example \fromhtml1. A marker after the
		/// deff word is not seen.
		/// </summary>
		private void DetectFromHtml()
		{
			RtfConverter.RtfTokenList children = this.rootToken.Children;
			int count = children.Count;
			int i = 0;
			while (i < count)
			{
				RtfConverter.RtfToken token = children[i];
				if (token.Kind != RtfConverter.RtfTokenKind.Text && token.Kind != RtfConverter.RtfTokenKind.Group)
				{
					string text = token.Text;
					if (string.Compare(text, 0, "deff", 0, "deff".Length, StringComparison.OrdinalIgnoreCase) == 0)
					{
						return;
					}
					if (string.Compare(text, 0, "fromhtml", 0, "fromhtml".Length, StringComparison.OrdinalIgnoreCase) == 0)
					{
						this.isFromHtml = true;
						return;
					}
				}
				i++;
			}
		}
		/// <summary>
		/// Uses the same header scan to read the number after "ansicpg", so \ansicpg1252 sets
		/// codePage to 1252. Without the word codePage stays 0. If no number follows, int.Parse
		/// throws.
		/// </summary>
		private void ReadAnsiCodePage()
		{
			RtfConverter.RtfTokenList children = this.rootToken.Children;
			int count = children.Count;
			int i = 0;
			while (i < count)
			{
				RtfConverter.RtfToken token = children[i];
				if (token.Kind != RtfConverter.RtfTokenKind.Text && token.Kind != RtfConverter.RtfTokenKind.Group)
				{
					string text = token.Text;
					if (string.Compare(text, 0, "deff", 0, "deff".Length, StringComparison.OrdinalIgnoreCase) == 0)
					{
						return;
					}
					if (string.Compare(text, 0, "ansicpg", 0, "ansicpg".Length, StringComparison.OrdinalIgnoreCase) == 0)
					{
						this.codePage = int.Parse(text.Substring("ansicpg".Length));
						return;
					}
				}
				i++;
			}
		}
		/// <summary>
		/// Builds the top-level token list. For each position ju returns for '{', a Group token is
		/// added, and ParseGroup reads its contents starting one byte further on. A null result
		/// from ParseGroup stops parsing and keeps the tokens read so far.
		/// </summary>
		private void Parse(RtfConverter.RtfTokenList list, ByteCursor cursor)
		{
			ByteCursor current = cursor.js();
			ByteCursor found;
			while ((found = current.ju('{')) != null)
			{
				RtfConverter.RtfToken token = new RtfConverter.RtfToken();
				token.KindCode = RtfConverter.RtfTokenKind.Group;
				list.Add(token);
				found++;
				found = this.ParseGroup(token.Children, found);
				if (found == null)
				{
					return;
				}
				current = found.js();
			}
		}
		/// <summary>
		/// Reads tokens into list until the group's closing '}' and returns the cursor one past it,
		/// or null if the input runs out first. The delimiters are backslash (92), '{' (123) and
		/// '}' (125). The bytes between two delimiters become one Text token.
		/// </summary>
		private ByteCursor ParseGroup(RtfConverter.RtfTokenList list, ByteCursor cursor)
		{
			ByteCursor current = cursor.js();
			ByteCursor found;
			byte[] array = new byte[]
			{
				92,
				123,
				125
			};
			while ((found = current.jy(array)) != null)
			{
				ByteCursor start = current.js();
				// Leading CR (13) and LF (10) bytes are skipped, because line breaks in RTF source
				// are not content.
				while (start < found)
				{
					if (start.ckt != 13 && start.ckt != 10)
					{
						break;
					}
					start++;
				}
				ByteCursor end = found.js();
				// Trailing CR and LF bytes are trimmed the same way, stopping at start. A run of
				// only line breaks therefore has length 0 and adds no Text token.
				if (end > start)
				{
					end--;
					while (end > start && (end.ckt == 13 || end.ckt == 10))
					{
						end--;
					}
					end++;
				}
				int num = end - start;
				if (num > 0)
				{
					RtfConverter.RtfToken textToken = new RtfConverter.RtfToken();
					textToken.KindCode = RtfConverter.RtfTokenKind.Text;
					list.Add(textToken);
					textToken.Bytes = new byte[num];
					Buffer.BlockCopy(start.ckn, start.cks, textToken.Bytes, 0, num);
				}
				// An opening brace starts a nested group, parsed recursively. The cursor it
				// returns becomes the point where reading resumes.
				if (found.ckt == 123)
				{
					RtfConverter.RtfToken groupToken = new RtfConverter.RtfToken();
					groupToken.KindCode = RtfConverter.RtfTokenKind.Group;
					list.Add(groupToken);
					found++;
					found = this.ParseGroup(groupToken.Children, found);
					if (found == null)
					{
						return found;
					}
				}
				else if (found.ckt == 125)
				{
					found++;
					return found;
				}
				else if (found.ckt == 92)
				{
					RtfConverter.RtfToken controlToken = new RtfConverter.RtfToken();
					controlToken.KindCode = RtfConverter.RtfTokenKind.Control;
					list.Add(controlToken);
					found++;
					// An escaped brace or backslash becomes a one-byte Text token holding that
					// character.
					if (found.ckt == 123 || found.ckt == 92 || found.ckt == 125)
					{
						controlToken.KindCode = RtfConverter.RtfTokenKind.Text;
						controlToken.Bytes = new byte[1];
						controlToken.Bytes[0] = found.ckt;
						found++;
					}
					else
					{
						// A control word runs over ASCII letters and digits. The characters *, '
						// and ~ are accepted only as its first byte, which makes \*, \'hh and \~
						// words of their own. A '-' is accepted right after the first byte or
						// after a letter, so \fi-360 stays one word with Name "fi" and Parameter
						// -360.
						ByteCursor nameStart = found.js();
						found = nameStart.js();
						while (!found.ckq)
						{
							byte ckt = found.ckt;
							if ((ckt >= 97 && ckt <= 122) || (ckt >= 65 && ckt <= 90) || (ckt >= 48 && ckt <= 57) || (ckt == 42 && found.cks == nameStart.cks) || (ckt == 39 && found.cks == nameStart.cks) || (ckt == 126 && found.cks == nameStart.cks))
							{
								found++;
							}
							else
							{
								byte prev = found.ckn[found.cks - 1];
								if (ckt != 45 || (found.cks != nameStart.cks + 1 && !((prev >= 97 && prev <= 122) || (prev >= 65 && prev <= 90))))
								{
									break;
								}
								found++;
							}
						}
						// Input that ends inside a control word stops the whole parse with null.
						if (found.ckq)
						{
							return null;
						}
						int count = found - nameStart;
						controlToken.Bytes = new byte[count];
						Buffer.BlockCopy(nameStart.ckn, nameStart.cks, controlToken.Bytes, 0, count);
						// Whitespace after a control word is a delimiter and is dropped. CR, LF,
						// tab and space bytes are skipped, but a space followed by another space
						// stops the skipping, so "\b  x" keeps one space as text. Hex escapes skip
						// nothing, because a space after them is content.
						while (!controlToken.IsQuoted && (found.ckt == 13 || found.ckt == 10 || found.ckt == 9 || found.ckt == 32))
						{
							byte skipped = found.ckt;
							found++;
							if (skipped == 32 && found.ckt == 32)
							{
								break;
							}
						}
					}
				}
				current = found.js();
			}
			return null;
		}
	}
}
