using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace IxneVexMail
{
    /// <summary>
    /// All conversion state lives in the instance fields below, which the steps of ConvertToHtml
    /// fill and read in sequence; ConvertToHtml is the class's only public method.
    /// </summary>
    class RtfToHtmlConverter : Object
    {
        public RtfToHtmlConverter()
        {
        }

        /// <summary>
        /// Top-level groups found by Tokenize; ConvertToHtml only renders when this holds exactly
        /// one group.
        /// </summary>
        RtfTokenList tokens = new RtfTokenList();
        FontTable fontTable = new FontTable();
        /// <summary>
        /// The single top-level group; its child list is changed in place when the font and color
        /// table groups are removed from it.
        /// </summary>
        RtfToken rootToken;
        /// <summary>
        /// Code page used to decode text runs and hex escapes; DetectCodePage sets it first, and
        /// later \f words replace it with their font's code page.
        /// </summary>
        int codePage;
        /// <summary>
        /// Colors as "#rrggbb" strings, indexed by the number that \cf words use.
        /// </summary>
        List<string> colors = new List<string>();

        /// <summary>
        /// Formatting that the next opened span will carry; ConvertGroup swaps in a copy for each
        /// nested group and restores the original afterwards.
        /// </summary>
        TextStyle currentStyle = new TextStyle();
        /// <summary>
        /// Closing tag owed for the span opened last; it is written before a new span or div starts
        /// and at the end of each group.
        /// </summary>
        string pendingClose = "";
        /// <summary>
        /// Stays "" until the first div opens, then holds "&lt;/div&gt;\r\n"; it is written before
        /// each new div and once at the end of the document.
        /// </summary>
        string closingDiv = "";
        /// <summary>
        /// Set by DetectFromHtml; makes ConvertToHtml use BuildFromHtml instead of
        /// BuildHtmlDocument.
        /// </summary>
        bool isFromHtml = false;
        /// <summary>
        /// Fallback font for FindFont when a key is missing, and the body font in
        /// BuildHtmlDocument.
        /// </summary>
        FontInfo defaultFont = new FontInfo();

        /// <summary>
        /// Maps a whole charset word, as stored in FontInfo.Charset, to a code page number kept as
        /// a string; GetCodePage parses the number, e.g. "fcharset204" gives 1251.
        /// </summary>
        static string[,] CharsetCodePages = new string[,]
        {
            {"fcharset0",   "1252"},
	        {"fcharset1",   "0"},
	        {"fcharset2",   "42"},
	        {"fcharset77",  "10000"},
	        {"fcharset78",  "10001"},
	        {"fcharset79",  "10003"},
	        {"fcharset80",  "10008"},
	        {"fcharset81",  "10002"},
	        {"fcharset83",  "10005"},
	        {"fcharset84",  "10004"},
	        {"fcharset85",  "10006"},
	        {"fcharset86",  "10081"},
	        {"fcharset87",  "10021"},
	        {"fcharset88",  "10029"},
	        {"fcharset89",  "10007"},
	        {"fcharset128", "932"},
	        {"fcharset129", "949"},
	        {"fcharset130", "1361"},
	        {"fcharset134", "936"},
	        {"fcharset136", "950"},
	        {"fcharset161", "1253"},
	        {"fcharset162", "1254"},
	        {"fcharset163", "1258"},
	        {"fcharset177", "1255"},
	        {"fcharset178", "1256"},
	        {"fcharset186", "1257"},
	        {"fcharset204", "1251"},
	        {"fcharset222", "874"},
	        {"fcharset238", "1250"},
	        {"fcharset254", "437"},
	        {"fcharset255", "850"}
        };


        /// <summary>
        /// Character formatting written into a span by BuildSpanStart; FontSize is in points and
        /// Color is a "#rrggbb" string.
        /// </summary>
        class TextStyle
        {
            public FontInfo Font = new FontInfo();
            public bool IsBold = false;
            public bool IsItalic = false;
            public bool IsUnderline = false;
            public bool IsStrikeout = false;
            public int FontSize = 12;
            public string Color = "#000000";

            /// <summary>
            /// The copy is shallow, which is enough because code here only ever assigns a new
            /// FontInfo to Font and never changes the shared one in place.
            /// </summary>
            public TextStyle Copy()
            {
                return (TextStyle)MemberwiseClone();
            }
        }


        /// <summary>
        /// One font table entry; Key holds the whole word such as "f1" that FindFont matches, and
        /// Charset holds the whole fcharset word.
        /// </summary>
        class FontInfo
        {
            public string Key = "f0";
            public string FontName = "Arial";
            public string Family = "fnil";
            public string Charset = "fcharset0";
            public int CodePage = 1251;
        }

        /// <summary>
        /// Ordered font list, searched front to back by FindFont.
        /// </summary>
        private class FontTable
        {
            public void Add(FontInfo font)
            {
                fonts.Add(font);
            }

            public void Clear()
            {
                fonts.Clear();
            }

            public int Count
            {
                get { return fonts.Count; }
            }

            public FontInfo this[int index]
            { 
                get { return fonts[index]; }
            }


            List<FontInfo> fonts = new List<FontInfo>();
        }
        
        /// <summary>
        /// Group holds child tokens; ControlWord holds the word's bytes without the backslash; Text
        /// holds raw bytes, including single escaped brace or backslash bytes.
        /// </summary>
        enum RtfTokenKind : int
        {
            Group,
            ControlWord,
            Text
        };
		
        /// <summary>
        /// Node of the token tree; Name and Parameter are worked out lazily from rawData the first
        /// time they are read.
        /// </summary>
        private class RtfToken
        {
            public RtfToken()
			{

			}
            public RtfTokenKind Kind
            {
                get
                {
                    return kind;
                }
            }
            
            public bool StartsWithQuote
            {
                get
                {
                    if (rawData == null)
                    {
                        return false;
                    }

                    if (rawData.Length == 0)
                    {
                        return false;
                    }

                    return rawData[0] == (byte)'\'';

                }
            }


            /// <summary>
            /// Splits the word at its first digit into a name and a numeric parameter, caching
            /// both, so a word without digits such as "par" has Name "".
            /// </summary>
            public string Name
            {
                get
                {
                    if (name != null)
                    {
                        return name;
                    }

                    // Storing "" before any work means text tokens, groups and words without
                    // digits all report an empty name, and the split runs only once.
                    name = "";

                    switch (kind)
                    {
                        case RtfTokenKind.Text:
                            return name;

                        default:
                            if (rawData == null)
                            {
                                return name;
                            }

                            if (rawData.Length == 0)
                            {
                                return name;
                            }

                            // Scans for the first digit; the bytes before it become the name and
                            // the rest is parsed as the parameter.
                            int length = rawData.Length;
                            for (int i = 0; i < length; i++)
                            {
                                if (rawData[i] < (byte)'0' || rawData[i] > (byte)'9')
                                {
                                    continue;
                                }

                                // A minus sign just before the digit joins the value: "u-3913"
                                // splits at index 1, giving name "u" and value "-3913".
                                int split = (i > 0 && rawData[i - 1] == (byte)'-') ? i - 1 : i;
                                name = Encoding.UTF8.GetString(rawData, 0, split);
                                string value = Encoding.UTF8.GetString(rawData, split, rawData.Length - split);

                                // Int32.Parse throws FormatException when the remainder is not a
                                // plain integer, e.g. when letters follow the digits.
                                value = value.Trim(";".ToCharArray());
                                parameter = Int32.Parse(value);

                                break;
                            }


                            break;
                    }

                    return name;
                }
            }

            /// <summary>
            /// Reading Name first fills parameter; the result is 0 for words without digits.
            /// </summary>
            public int Parameter
            {
                get
                {
                    if (name == null)
                    {
                        string s = Name;
                    }

                    return parameter;
                }
            }


            /// <summary>
            /// A group reports its first child's text, recursively, so a {\fonttbl ...} group
            /// yields "fonttbl"; other data is decoded as UTF-8.
            /// </summary>
            public string Text
            {
                get
                {
                    if (kind == RtfTokenKind.Group && children.Count > 0)
                    {
                        return children[0].Text;
                    }

                    if (rawData != null)
                    {
                        return Encoding.UTF8.GetString(rawData, 0, rawData.Length);
                    }

                    return "";
                }
            }


            /// <summary>
            /// New tokens start as control words; the parser overwrites kind for groups, text runs
            /// and escaped single bytes.
            /// </summary>
            public RtfTokenKind kind = RtfTokenKind.ControlWord;
            public byte[] rawData = null;
            public RtfTokenList children = new RtfTokenList();
            string name = null;
            int parameter = 0;

            /// <summary>
            /// Same as Text, but rawData is decoded with the encoding obtained by passing the code
            /// page through ClientNative.cjz; the group branch still uses UTF-8.
            /// </summary>
            public string GetText(int charset)
            {
                if (kind == RtfTokenKind.Group && children.Count > 0)
                {
                    return children[0].Text;
                }

                if (rawData != null)
                {
                    return Encoding.GetEncoding(ClientNative.cjz(charset)).GetString(rawData, 0, rawData.Length);
                }

                return "";
            }
            
            
        }

        class RtfTokenList
        {
            List<RtfToken> items = new List<RtfToken>();
            public void Add(RtfToken token)
            {
                items.Add(token);
            }

            public void Clear()
            {
                items.Clear();
            }

            public int Count
            {
                get { return items.Count; }
            }

            public RtfToken this[int index]
            {
                get { return items[index]; }
            }

            public void RemoveAt(int index)
            {
                items.RemoveAt(index);
            }
            
            /// <summary>
            /// Returns the first token whose Name equals the given name, ignoring case, or null
            /// when none does.
            /// </summary>
            public RtfToken FindByName(string name)
            {
                int length = Count;
                for (int i = 0; i < length; i++)
                {
                    if (String.Compare(name, this[i].Name, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        continue;
                    }

                    return this[i];
                }

                return null;
            }
            
        }

        /// <summary>
        /// Reads one font group's children, e.g. f1, fswiss, fcharset0 and "Arial;", into Key "f1",
        /// Family "fswiss", Charset "fcharset0" and FontName "Arial", and adds the result to
        /// fontTable.
        /// </summary>
        void ParseFontEntry(RtfTokenList entry)
        {
            // Entries with fewer than three tokens are ignored; this also skips non-group children
            // of the font table, whose child lists are empty.
            if (entry.Count < 3)
            {
                return;
            }

            FontInfo font = new FontInfo();

            int start = 0;

            // When the first token has no numeric name, the entry is read from the second token
            // on, and it is dropped if that one has none either.
            if (entry[0].Name.Length == 0)
            {
                if (entry[1].Name.Length == 0)
                {
                    return;
                }

                start = 1;
            }

            // The key is the whole word, such as "f1", so FindFont can match the text of later \f
            // words directly.
            font.Key = entry[start].Text;
            font.Family = entry[start + 1].Text;

            // The scan starts at the family token; among the tokens, fcharset words set Charset
            // and any text run sets FontName, with the last one winning.
            int ix = start + 1;

            while (ix < entry.Count)
            {
                switch (entry[ix].Kind)
                {
                    case RtfTokenKind.ControlWord:
                        if (String.Compare(entry[ix].Name, "fcharset", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            font.Charset = entry[ix].Text;
                        }
                        break;

                    case RtfTokenKind.Text:
                        // GetText(0) passes 0 to ClientNative.cjz for decoding; the trailing ';'
                        // that ends each entry is removed.
                        font.FontName = entry[ix].GetText(0).TrimEnd(";".ToCharArray());

                        break;

                    default:
                        break;
                }

                ix++;

            }

            fontTable.Add(font);
        }
        
        /// <summary>
        /// Fills fontTable from the first root-level group whose leading word begins with
        /// "fonttbl", then resolves the default font.
        /// </summary>
        void ParseFontTable()
        {
            fontTable.Clear();
            RtfTokenList children = rootToken.children;
            int count = children.Count;
            for (int i = 0; i < count; i++)
            {
                RtfToken token = children[i];
                // The compare covers only the first seven characters, case-insensitively, so any
                // leading word that begins with "fonttbl" matches.
                if (token.Kind != RtfTokenKind.Group ||
                    String.Compare(token.Text, 0, "fonttbl", 0, "fonttbl".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }

                RtfTokenList fonttbl = token.children;

                int fonttblcount = fonttbl.Count;
                for (int j = 0; j < fonttblcount; j++)
                {
                    ParseFontEntry(fonttbl[j].children);
                }

                //Remove the fonttbl group from the tokens.
                children.RemoveAt(i);

                // Only the first font table is read; stopping right after RemoveAt also keeps the
                // stale count from being used on the shortened list.
                break;
            }

            // Must run after the table is filled so that FindFont can resolve the default font's
            // key.
            ReadDefaultFont();
        }

        /// <summary>
        /// Searches the top-level tokens list for words named deff; each match resolves "f" plus
        /// its parameter, e.g. \deff0 gives "f0", and the last match wins.
        /// </summary>
        void ReadDefaultFont()
        {
            int length = tokens.Count;
            for (int i = 0; i < length; i += 1)
            {
                RtfToken token = tokens[i];
                if (String.Compare(token.Name, "deff", StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }

                defaultFont = FindFont(String.Format("f{0}", token.Parameter));

            }

        }

        /// <summary>
        /// Linear search of CharsetCodePages for the font's charset word, ignoring case; returns 0
        /// when no row matches.
        /// </summary>
        int GetCodePage(FontInfo font)
        {
            int codePage = 0;

            for (int i = 0; i < CharsetCodePages.GetLength(0); i++)
            {
                if (String.Compare(font.Charset, CharsetCodePages[i, 0], StringComparison.OrdinalIgnoreCase) == 0)
                {
                    codePage = int.Parse(CharsetCodePages[i, 1]);
                    break;
                }

            }

            return codePage;
        }

        /// <summary>
        /// Runs the whole pipeline: tokenize, read the header data, then render with one of the two
        /// builders.
        /// </summary>
        public string ConvertToHtml(byte[] a)
        {
            
            Tokenize(tokens, (BufferCursor)a);
            // Zero or several top-level groups give an empty string.
            if (tokens.Count == 1)
            {
                rootToken = tokens[0];
                // The code page must be read before rendering, and both tables must be parsed and
                // removed from the root before it is walked, so that their text is not output.
                DetectCodePage();
                ParseFontTable();
                ParseColorTable();
                DetectFromHtml();
                if (isFromHtml)
                {
                    return BuildFromHtml();
                }
                else
                {
                    return BuildHtmlDocument();
                }
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Case-insensitive key lookup such as "f2"; an unknown key returns defaultFont rather than
        /// null.
        /// </summary>
        FontInfo FindFont(string key)
        {

            for (int i = 0; i < fontTable.Count; i++)
            {
                FontInfo font = fontTable[i];
                if (String.Compare(font.Key, key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return font;
                }
            }

            //default font
            return defaultFont;
        }


        /// <summary>
        /// With no color table the result is black; an index out of range, including a negative
        /// one, falls back to colors[0].
        /// </summary>
        string GetColor(int index)
        {
            int count = colors.Count;

            if (count == 0)
            {
                return "#000000";
            }

            if (index >= 0 && index < colors.Count)
            {
                return colors[index];
            }

            return colors[0];
        }


        /// <summary>
        /// Gathers red, green and blue values until a text token ending in ';' closes the entry.
        /// For {\colortbl;\red255\green0\blue0;} the first ';' adds "#000000" as index 0 and the
        /// second adds "#ff0000" as index 1.
        /// </summary>
        void ParseColorEntries(RtfTokenList entries)
        {
            int count = entries.Count;

            int red = 0;
            int green = 0;
            int blue = 0;

            for (int i = 0; i < count; i++)
            {
                RtfToken token = entries[i];
                if (String.Compare(token.Name, "red", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    red = token.Parameter;
                }
                else if (String.Compare(token.Name, "green", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    green = token.Parameter;
                }
                else if (String.Compare(token.Name, "blue", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    blue = token.Parameter;
                }

                // Channel words carry no ';', because the tokenizer ends a word at that byte and
                // turns it into a separate text token.
                string str = token.Text;
                if (str.Length > 0 &&
                    str[str.Length - 1] == ';')
                {

                    // The "x2" format gives at least two lowercase hex digits, so a channel value
                    // above 255 produces three digits.
                    string s = String.Format("#{0}{1}{2}",
                        red.ToString("x2"),
                        green.ToString("x2"),
                        blue.ToString("x2"));

                    colors.Add(s);

                    red = 0;
                    green = 0;
                    blue = 0;
                }
            }
        }

        /// <summary>
        /// Fills colors from the first root-level group whose leading word begins with "colortbl",
        /// then removes that group from the root.
        /// </summary>
        void ParseColorTable()
        {
            colors.Clear();
            RtfTokenList children = rootToken.children;
            int length = children.Count;
            for (int i = 0; i < length; i++)
            {
                RtfToken token = children[i];
                if (token.Kind != RtfTokenKind.Group)
                {
                    continue;
                }

                if (String.Compare(token.Text, 0, "colortbl", 0, "colortbl".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    continue;
                }

                ParseColorEntries(token.children);

                // Removing the group keeps its text out of the output; the break then stops the
                // loop from using the stale length.
                children.RemoveAt(i);

                break;
            }

        }

        /// <summary>
        /// Builds an opening span tag whose inline style carries the whole TextStyle. When FontName
        /// is empty, the family word is used as the font.
        /// </summary>
        string BuildSpanStart(TextStyle style)
        {
            StringBuilder string_builder = new StringBuilder();
            string_builder.Append("<span style=\"");
            string_builder.Append(String.Format("font-family: {0}; ",
                EncodeFontName(style.Font.FontName.Length == 0 ? style.Font.Family : style.Font.FontName)));
            string_builder.Append(String.Format("font-size: {0}pt; ", style.FontSize));
            string_builder.Append(String.Format("color: {0};", style.Color));
            string_builder.Append(String.Format("font-weight: {0};", style.IsBold ? "bold" : "normal"));
            string_builder.Append(String.Format("font-style: {0};", style.IsItalic ? "italic" : "normal"));

            // Strikeout takes precedence over underline, since CSS text-decoration is written only
            // once here.
            if (!style.IsStrikeout)
            {
                string_builder.Append(String.Format("text-decoration: {0};",
                style.IsUnderline ? "underline" : "none"));
            }
            else
            {
                string_builder.Append(String.Format("text-decoration: {0};",
                style.IsStrikeout ? "line-through" : "none"));
            }

            string_builder.Append("\" >");

            return string_builder.ToString();
        }

        /// <summary>
        /// Removes ';' and HTML-encodes the name so that quotes and angle brackets cannot end the
        /// style attribute early.
        /// </summary>
        private static string EncodeFontName(string name)
        {
            return WebUtility.HtmlEncode(name.Replace(";", ""));
        }

        /// <summary>
        /// Converts a run of consecutive control words starting at index into HTML and updates
        /// index through ref. It stops at the first text, group or hex escape token, leaving index
        /// on the last word it consumed.
        /// </summary>
        string ConvertControlWords(RtfTokenList list, ref int index)
        {
            StringBuilder string_builder = new StringBuilder();
            int count = list.Count;
            // True while formatting has changed but the matching span has not been opened yet; the
            // span opens only when output or text follows.
            bool spanPending = false;
            // True while a div's opening tag is unfinished and its style attribute is still
            // collecting text-align rules.
            bool divOpen = false;
            // Closing tag that is added to pendingClose each time a span opens.
            string text = "</span>";
            for (int i = index; i < count; i++)
            {
                RtfToken token = list[i];
                // index is set to i - 1 because the caller's loop adds one after this returns, so
                // it handles the non-control token next.
                if (token.Kind != RtfTokenKind.ControlWord) {
					index = i;
                    index--;
                    
					if (spanPending)
					{
						string_builder.Append(BuildSpanStart(currentStyle));
						spanPending = false;
                        pendingClose += text;
					}
					
					if (divOpen)
					{
						string_builder.Append("\">");
					}
					
					return string_builder.ToString();
                }

                // Hex escapes are left for DecodeHexChars; the same index rule applies, and the
                // pending span and div tag are finished first.
                if (String.Compare(token.Text, 0, "'", 0, "'".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    index = i;
                    index--;

                    if (spanPending)
                    {
                        string_builder.Append(BuildSpanStart(currentStyle));
                        spanPending = false;
                        pendingClose += text;
                    }
                    if (divOpen)
                    {
                        string_builder.Append("\">\r\n");
                    }
                    return string_builder.ToString();                    
                }
                
                // Name is non-empty only for words with digits, so numeric words (fs, f, cf) are
                // matched by name and the others by their full text.
                string name = token.Name;
                string word = token.Text;
                // Every word except pard goes through this chain and then continues; words that
                // match no branch are dropped.
                if (String.Compare(word, "pard", StringComparison.OrdinalIgnoreCase) != 0)
                {
                    // Alignment words close the open span, start a div if none is open and add a
                    // text-align rule to its style attribute.
                    if (String.Compare(word, "ql", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string_builder.Append(pendingClose);
                        pendingClose = "";

                        if (!divOpen)
                        {
                            string_builder.Append(closingDiv);
                            string_builder.Append("\r\n<div style=\"");
                            divOpen = true;
                            closingDiv = "</div>\r\n";
                        }
                        
                        string_builder.Append("text-align: left; ");
                    }
                    else if (String.Compare(word, "qc", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string_builder.Append(pendingClose);
                        pendingClose = "";
                        if (!divOpen)
                        {
                            string_builder.Append(closingDiv);
                            string_builder.Append("\r\n<div style=\"");

                            divOpen = true;
                            closingDiv = "</div>\r\n";
                            
                        }
                        string_builder.Append("text-align: center; ");
                    }
                    else if (String.Compare(word, "qr", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        string_builder.Append(pendingClose);
                        pendingClose = "";
                        if (!divOpen)
                        {
                            string_builder.Append(closingDiv);
                            string_builder.Append("\r\n<div style=\"");
                            divOpen = true;
                            closingDiv = "</div>\r\n";
                        }
                        string_builder.Append("text-align: right; ");
                    }
                    else if (String.Compare(name, "fs", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // Each formatting word finishes an open div tag first, so the span can be
                        // written as content of the div.
                        if (divOpen)
                        {
                            string_builder.Append("\">");
                            divOpen = false;
                        }
                        
                        // Only the first formatting word in a run closes the old span and
                        // schedules a new one, so "\b\i\fs28 x" opens one span that is bold,
                        // italic and 14pt before x.
                        if (!spanPending)
                        {
                            string_builder.Append(pendingClose);
                            pendingClose = "";

                            spanPending = true;
                        }
                        int value = token.Parameter;
                        // \fs counts half-points: \fs24 gives 12pt, and \fs23 gives 11pt by
                        // integer division.
                        currentStyle.FontSize = value / 2;
                    }
                    else if (String.Compare(name, "f", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (divOpen)
                        {
                            string_builder.Append("\">");
                            divOpen = false;
                        }
                        
                        if (!spanPending)
                        {
                            string_builder.Append(pendingClose);
                            pendingClose = "";
                            spanPending = true;
                        }
                        // token.Text is the whole word, such as "f2", which matches FontInfo.Key;
                        // an unknown key gives defaultFont.
                        FontInfo font = FindFont(token.Text);
                        // Later text runs and hex escapes decode with this font's code page, or
                        // with 0 when its charset is not in the table.
                        codePage = GetCodePage(font);
                        currentStyle.Font = font;
                    }
                    else if (String.Compare(name, "cf", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (divOpen)
                        {
                            string_builder.Append("\">");
                            divOpen = false;
                        }
                        
                        if (!spanPending)
                        {
                            string_builder.Append(pendingClose);
                            pendingClose = "";

                            spanPending = true;
                        }

                        int value = token.Parameter;
                        // The color index goes through GetColor, so a number past the table end
                        // gives colors[0].
                        string color = GetColor(value);
                        currentStyle.Color = color;
                    }
                    else if (String.Compare(word, "b", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (divOpen)
                        {
                            string_builder.Append("\">");
                            divOpen = false;
                        }
                        if (!spanPending)
                        {
                            string_builder.Append(pendingClose);
                            pendingClose = "";

                            spanPending = true;
                        }
                        // Only the exact words b and b0 switch bold; a word such as b1 matches no
                        // branch and is dropped. The same holds for i, ul and strike below.
                        currentStyle.IsBold = true;
                    }
                    else if (String.Compare(word, "b0", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (divOpen)
                        {
                            string_builder.Append("\">");
                            divOpen = false;
                        }
                        if (!spanPending)
                        {
                            string_builder.Append(pendingClose);
                            pendingClose = "";

                            spanPending = true;
                        }
                        currentStyle.IsBold = false;
                    }
                    else if (String.Compare(word, "i", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (divOpen)
                        {
                            string_builder.Append("\">");
                            divOpen = false;
                        }
                        if (!spanPending)
                        {
                            string_builder.Append(pendingClose);
                            pendingClose = "";

                            spanPending = true;
                        }
                        currentStyle.IsItalic = true;
                    }
                    else if (String.Compare(word, "i0", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (divOpen)
                        {
                            string_builder.Append("\">");
                            divOpen = false;
                        }
                        if (!spanPending)
                        {
                            string_builder.Append(pendingClose);
                            pendingClose = "";

                            spanPending = true;
                        }
                        currentStyle.IsItalic = false;
                    }
                    else if (String.Compare(word, "ul", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (divOpen)
                        {
                            string_builder.Append("\">");
                            divOpen = false;
                        }
                        if (!spanPending)
                        {
                            string_builder.Append(pendingClose);
                            pendingClose = "";

                            spanPending = true;
                        }
                        currentStyle.IsUnderline = true;
                    }
                    else if (String.Compare(word, "ulnone", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (divOpen)
                        {
                            string_builder.Append("\">");
                            divOpen = false;
                        }
                        if (!spanPending)
                        {
                            string_builder.Append(pendingClose);
                            pendingClose = "";

                            spanPending = true;
                        }
                        currentStyle.IsUnderline = false;
                    }
                    else if (String.Compare(word, "strike", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (divOpen)
                        {
                            string_builder.Append("\">");
                            divOpen = false;
                        }
                        if (!spanPending)
                        {
                            string_builder.Append(pendingClose);
                            pendingClose = "";

                            spanPending = true;
                        }
                        currentStyle.IsStrikeout = true;
                    }
                    else if (String.Compare(word, "strike0", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (divOpen)
                        {
                            string_builder.Append("\">");
                            divOpen = false;
                        }
                        if (!spanPending)
                        {
                            string_builder.Append(pendingClose);
                            pendingClose = "";

                            spanPending = true;
                        }
                        currentStyle.IsStrikeout = false;
                    }
                    else if (String.Compare(word, "par", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (divOpen)
                        {
                            string_builder.Append("\">");
                            divOpen = false;
                        }
                        // The pending span is opened before the break, so the break falls inside
                        // the current formatting.
                        if (spanPending)
                        {
                            string_builder.Append(BuildSpanStart(currentStyle));
                            spanPending = false;
                            pendingClose += text;
                        }
                        string_builder.Append("<br/>");
                    }
                    else if (String.Compare(word, "tab", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (divOpen)
                        {
                            string_builder.Append("\">");
                            divOpen = false;
                        }
                        if (spanPending)
                        {
                            string_builder.Append(BuildSpanStart(currentStyle));
                            spanPending = false;
                            pendingClose += text;
                        }
                        // A tab is shown as four non-breaking spaces.
                        string_builder.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
                    }
                    else if (String.Compare(word, "rdblquote", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        if (divOpen)
                        {
                            string_builder.Append("\">");
                            divOpen = false;
                        }
                        if (spanPending)
                        {
                            string_builder.Append(BuildSpanStart(currentStyle));
                            spanPending = false;
                            pendingClose += text;
                        }
                        // The div tag has been finished first, so this double quote lands in
                        // element content, not inside the style attribute.
                        string_builder.Append("\"");
                    
                    }
                    
                    // Skips the pard handling below, which only the pard word reaches.
                    continue;
                }
                
                // pard closes the open span and, unless a div tag is already being filled, closes
                // the previous div and opens a new one whose style attribute later alignment words
                // extend.
                string_builder.Append(pendingClose);
                pendingClose = "";
                if (!divOpen)
                {
                    string_builder.Append(closingDiv);
                    string_builder.Append("\r\n<div style=\"");
                    divOpen = true;
                    closingDiv = "</div>\r\n";
                }
            }
            
            // At the end of the list the same closing steps run as when text is reached.
            if (divOpen)
            {
                string_builder.Append("\">");
                divOpen = false;
            }
            
            // index = count makes the caller's loop end after its increment.
            index = count;
            if (spanPending)
            {
                string_builder.Append(BuildSpanStart(currentStyle));

                spanPending = false;
                pendingClose += text;
            }
            return string_builder.ToString();
        }

        /// <summary>
        /// Renders one group's tokens recursively; ConvertControlWords and DecodeHexChars advance j
        /// through ref to skip the tokens they consume.
        /// </summary>
        string ConvertGroup(RtfTokenList list)
        {
            StringBuilder string_builder = new StringBuilder();
            int count = list.Count;
            // Groups whose content is not meant for display are dropped: \* groups, unless the
            // second word is named htmltag, and stylesheet, info and pict groups. Because Name
            // needs a digit, only a numbered \htmltag keeps its group.
            if (count > 1)
            {
                RtfToken first = list[0];
                if (first.Kind == RtfTokenKind.ControlWord &&
                    String.Compare(first.Text, "*", StringComparison.OrdinalIgnoreCase) == 0 &&
                    String.Compare(list[1].Name, "mhtmltag", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return string_builder.ToString();
                }
                if (first.Kind == RtfTokenKind.ControlWord &&
                      String.Compare(first.Text, "*", StringComparison.OrdinalIgnoreCase) == 0 &&
                      String.Compare(list[1].Name, "htmltag", StringComparison.OrdinalIgnoreCase) != 0)
                {
                    return string_builder.ToString();
                }
                if (first.Kind == RtfTokenKind.ControlWord &&
                    String.Compare(first.Text, "stylesheet", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return string_builder.ToString();
                }
                if (first.Kind == RtfTokenKind.ControlWord &&
                    String.Compare(first.Text, "info", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return string_builder.ToString();
                }
                if (first.Kind == RtfTokenKind.ControlWord &&
                    String.Compare(first.Text, "pict", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return string_builder.ToString();
                }
            }


            for (int j = 0; j < count; j++)
            {
                RtfToken token = list[j];
                switch (token.Kind)
                {
                    case RtfTokenKind.ControlWord:
                        if (String.Compare(token.Text, 0, "'", 0, "'".Length, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            // A run of hex escapes is decoded together and then HTML-encoded,
                            // because decoding can produce characters such as '<'.
                            string_builder.Append(WebUtility.HtmlEncode(DecodeHexChars(list, ref j)));
                        }
                        else
                        {
                            string_builder.Append(ConvertControlWords(list, ref j));
                        }
                        break;


                    case RtfTokenKind.Text:
                        // Plain text is decoded with the current code page and HTML-encoded.
                        string_builder.Append(WebUtility.HtmlEncode(token.GetText(codePage)));

                        break;

                    case RtfTokenKind.Group:
                        // Formatting set inside braces ends with them: the nested group works on a
                        // copy of the style, and the saved object is put back afterwards.
                        TextStyle savedStyle = currentStyle;
                        currentStyle = savedStyle.Copy();
                        string_builder.Append(ConvertGroup(token.children));

                        currentStyle = savedStyle;

                        break;

                    default:
                        break;
                }

            }
            // Closes any span still open, so no span runs past this group's closing brace.
            string_builder.Append(pendingClose);

            pendingClose = "";
            
            return string_builder.ToString();
        }

        /// <summary>
        /// Wraps the rendered root group in a full HTML page that declares UTF-8 in a meta tag and
        /// uses the default font at 12pt on the body.
        /// </summary>
        string BuildHtmlDocument()
        {
            StringBuilder string_builder = new StringBuilder();

            string_builder.Append("<!doctype html>\r\n");
            string_builder.Append("<html><head>\r\n");
            string_builder.Append("<meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\" />\r\n");            
            string_builder.Append("</head>\r\n");

            FontInfo font = defaultFont;

            string_builder.Append(String.Format("<body style=\"font-family: {0};font-size:12pt;\" >", EncodeFontName(font.FontName.Length == 0 ? font.Family : font.FontName)));
            string_builder.Append(ConvertGroup(rootToken.children));
            // Closes the last div opened by pard or an alignment word; it is empty when no div was
            // opened.
            string_builder.Append(closingDiv);
            string_builder.Append("</body>\r\n</html>\r\n");

            return string_builder.ToString();
        }

        /// <summary>
        /// Returns the root's content as rendered by ConvertHtmlGroup, with no document wrapper
        /// added.
        /// </summary>
        string BuildFromHtml()
        {
            StringBuilder string_builder = new StringBuilder();

            string body = ConvertHtmlGroup(rootToken.children);
            string_builder.Append(body);

            return string_builder.ToString();
        }
        
        /// <summary>
        /// Maps one control word to output text in the fromhtml path; words that match no branch
        /// give "".
        /// </summary>
        string ConvertHtmlControlWord(RtfToken token)
        {
            string text = "";
            string word = token.Text;
            if (string.Compare(word, "par", StringComparison.OrdinalIgnoreCase) == 0)
            {
                text = "\r\n";
                return text;
            }
            if (string.Compare(word, "tab", StringComparison.OrdinalIgnoreCase) == 0)
            {
                text = "\t";
                return text;
            }
            if (string.Compare(word, "~", StringComparison.OrdinalIgnoreCase) == 0)
            {
                text = "&nbsp;";
                return text;
            }
            // \f words give no text but switch codePage, so the text that follows decodes with
            // that font's charset.
            if (string.Compare(token.Name, "f", StringComparison.OrdinalIgnoreCase) == 0)
            {
                FontInfo font = FindFont(token.Text);
                codePage = GetCodePage(font);
                return text;
            }
            if (string.Compare(token.Name, "u", StringComparison.OrdinalIgnoreCase) != 0)
            {
                return text;
            }

            try
            {
                char value = Convert.ToChar(token.Parameter < 0 ? token.Parameter + 65536 : token.Parameter);
                text += value;
            }
            catch
            {
            }

            return text;
        }

        /// <summary>
        /// Gathers consecutive \'hh escapes and decodes all their bytes in one call with the
        /// current code page. It returns the text plus any letters glued to the last escape and
        /// updates index for the caller.
        /// </summary>
        string DecodeHexChars(RtfTokenList list, ref int index)
        {
            StringBuilder string_builder = new StringBuilder();
            int count = list.Count;
            string suffix = "";
            int i;
            for (i = index; i < count; i++)
            {
                RtfToken token = list[i];
                // A non-control token or a word that is not a hex escape ends the run; index is
                // set to i - 1 so the caller's increment lands on it.
                if (token.Kind != RtfTokenKind.ControlWord)
                {
                    index = i;
                    index--;
                    break;
                }
                string word = token.Text;
                if (String.Compare(word, 0, "'", 0, "'".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    index = i;
                    index--;
                    break;
                }
                // A word shorter than three bytes cannot hold two hex digits, so it is kept as
                // literal text and ends the run.
                if (word.Length < 3)
                {
                    index = i;
                    suffix = word;
                    index++;
                    break;
                }
                // The two characters after the apostrophe are the hex digits of one byte.
                string_builder.Append(word.Substring(1, 2));
                
                // Letters or digits that the tokenizer joined to the escape are kept: "'e9t" gives
                // hex "e9" and suffix "t". index stays on this token, so the caller moves on past
                // it.
                if (word.Length > 3)
                {
                    index = i;
                    suffix = word.Substring(3);
                    break;
                }
            }

            // Running off the end of the list sets index to count, which ends the caller's loop.
            if (i >= count)
            {
                index = count;
            }

            string result = "";
            if (string_builder.Length > 0)
            {
                string s = string_builder.ToString();
                // "\'c4\'e3" collects "c4e3", giving bytes 0xC4 and 0xE3 that are decoded
                // together, so a double-byte code page can join them into one character. A pair
                // that is not hex, such as "'zz", makes byte.Parse throw FormatException.
                byte[] array = new byte[string_builder.Length / 2];
                for (int j = 0; j < array.Length; j++)
                {
                    array[j] = byte.Parse(s.Substring(j * 2, 2), System.Globalization.NumberStyles.HexNumber);
                }
                
                // The code page is passed through ClientNative.cjz, and the encoding that results
                // decodes the bytes.
                result = Encoding.GetEncoding(ClientNative.cjz(codePage)).GetString(array, 0, array.Length);
            }
            result += suffix;
            return result;
        }

        /// <summary>
        /// Renderer for RTF marked fromhtml: text and kept \htmltag content are copied without HTML
        /// encoding, so the embedded markup comes out as HTML.
        /// </summary>
        string ConvertHtmlGroup(RtfTokenList list)
        {
            // A nested group may switch the code page with \f; after each child group, codePage is
            // reset to this value, the one in effect when this group began.
            int savedCodePage = codePage;
            StringBuilder string_builder = new StringBuilder();
            int count = list.Count;
            // \* groups are skipped unless their second word is named htmltag, which needs a
            // number such as \htmltag64.
            if (count > 1)
            {
                RtfToken first = list[0];
                if (first.Kind == RtfTokenKind.ControlWord)
                {
                    string name = list[1].Name;
                    if (String.Compare(first.Text, "*", StringComparison.OrdinalIgnoreCase) == 0 &&
                        String.Compare(name, "htmltag", StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        return string_builder.ToString();
                    }
                }
            }

            for (int j = 0; j < count; j++)
            {
                RtfToken token = list[j];
                switch (token.Kind)
                {
                    case RtfTokenKind.ControlWord:
                        if (String.Compare(token.Text, 0, "'", 0, "'".Length, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            string_builder.Append(DecodeHexChars(list, ref j));
                        }
                        else
                        {
                            string_builder.Append(ConvertHtmlControlWord(token));
                            if (String.Compare(token.Name, "u", StringComparison.OrdinalIgnoreCase) == 0 &&
                                j + 1 < count && list[j + 1].Kind == RtfTokenKind.ControlWord && list[j + 1].StartsWithQuote)
                            {
                                j++;
                                if (list[j].Text.Length > 3)
                                {
                                    string_builder.Append(list[j].Text.Substring(3));
                                }
                            }
                        }
                        break;

                    case RtfTokenKind.Text:
                        // Text is decoded with the current code page and appended as it stands.
                        string_builder.Append(token.GetText(codePage));
                        break;

                    case RtfTokenKind.Group:
                        string_builder.Append(ConvertHtmlGroup(token.children));

                        // The reset uses the value from this group's start, so a \f set earlier in
                        // this group is also undone after a child group.
                        codePage = savedCodePage;
                        break;

                    default:
                        break;
                }

            }

            return string_builder.ToString();
        }

        /// <summary>
        /// Scans the root's control words, skipping groups and text, and stops at the first word
        /// beginning with deff; a word beginning with fromhtml found before that sets isFromHtml.
        /// </summary>
        void DetectFromHtml()
        {
            RtfTokenList children = rootToken.children;
            int length = children.Count;
            for (int i = 0; i < length; i++)
            {
                RtfToken token = children[i];
                if (token.Kind == RtfTokenKind.Text || token.Kind == RtfTokenKind.Group)
                {
                    continue;
                }

                string word = token.Text;
                if (String.Compare(word, 0, "deff", 0, "deff".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return;
                }

                if (String.Compare(word, 0, "fromhtml", 0, "fromhtml".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    isFromHtml = true;
                    return;
                }
            }

        }

        /// <summary>
        /// Reads the code page from the first root-level word beginning with ansicpg that comes
        /// before any deff word; without one, codePage keeps its current value.
        /// </summary>
        void DetectCodePage()
        {
            RtfTokenList children = rootToken.children;
            
            int length = children.Count;
            for (int i = 0; i < length; i++)
            {
                RtfToken token = children[i];
                if (token.Kind == RtfTokenKind.Text || token.Kind == RtfTokenKind.Group)
                {
                    continue;
                }

                string word = token.Text;
                if (String.Compare(word, 0, "deff", 0, "deff".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return;
                }

                if (String.Compare(word, 0, "ansicpg", 0, "ansicpg".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // \ansicpg1251 gives 1251; a bare \ansicpg leaves an empty string, and
                    // int.Parse throws FormatException.
                    codePage = int.Parse(word.Substring("ansicpg".Length));
                    return;
                }
            }

        }

        /// <summary>
        /// Splits the buffer into top-level groups: each '{' found adds a Group token whose
        /// contents ParseGroup fills, and the search goes on after that group's closing brace.
        /// </summary>
        void Tokenize(RtfTokenList list, BufferCursor cursor)
        {
            BufferCursor current = cursor.Clone();
            BufferCursor found;
            while ((found = current.IndexOfChar('{')) != null)
            {
                RtfToken group = new RtfToken();
                group.kind = RtfTokenKind.Group;
                list.Add(group);

                // The cursor moves past '{', so ParseGroup starts at the group's first content
                // byte.
                found++;
                found = ParseGroup(group.children, found);
                // null means the group was never closed or the buffer ended inside a word;
                // tokenizing stops, but the partly filled group stays in the list.
                if (found == null)
                {
                    break;
                }
                current = found.Clone();
            }
        }

        /// <summary>
        /// Fills list with the tokens of one group up to its closing brace, recursing for nested
        /// groups. It returns a cursor just past the '}' or null if the input runs out first.
        /// </summary>
        BufferCursor ParseGroup(RtfTokenList list, BufferCursor cursor)
        {
            // The byte values of backslash, open brace and close brace, the three bytes that end a
            // text run.
            byte[] delimiters = new byte[]
            {
                92,
                123,
                125
            };
            BufferCursor current = cursor.Clone();
            BufferCursor found;
            // Each pass turns the bytes before the found position into a text token and then
            // handles the delimiter byte there.
            while ((found = current.IndexOfSequence(delimiters)) != null)
            {
                BufferCursor start = current.Clone();
                // Leading CR and LF bytes are skipped, so line breaks in the RTF source do not
                // become text.
                while (start < found)
                {
                    if (start.Current == 13 ||
                        start.Current == 10)
                    {
                        start++;
                    }
                    else
                    {
                        break;
                    }
                }

                // Trailing CR and LF bytes are trimmed the same way, and end is then set one past
                // the last kept byte: "\r\nab\r\n" before a delimiter leaves "ab". Spaces and tabs
                // are kept.
                BufferCursor end = found.Clone();
                if (end > start)
                {
                    end--;
                    while (end > start)
                    {
                        if (end.Current != 13 && end.Current != 10)
                        {
                            break;
                        }
                        end--;
                    }
                    end++;
                }

                // Cursor subtraction gives a byte count; a run that is empty after trimming
                // produces no token.
                int length = end - start;
                if (length > 0)
                {
                    RtfToken textToken = new RtfToken();
                    textToken.kind = RtfTokenKind.Text;
                    list.Add(textToken);
                    textToken.rawData = new byte[length];

                    Buffer.BlockCopy(start.Bytes, start.Position, textToken.rawData, 0, length);
                }

                // A nested group is parsed recursively, and its null result passes straight up.
                if (found.Current == 123)
                {
                    RtfToken group = new RtfToken();
                    group.kind = RtfTokenKind.Group;
                    list.Add(group);
                    found++;
                    found = ParseGroup(group.children, found);
                    if (found == null)
                    {
                        return null;
                    }
                }
                else if (found.Current == 125)
                {
                    // The close brace ends this group; the returned cursor lets the caller resume
                    // after it.
                    found++;
                    return found;
                }
                else if (found.Current == 92)
                {
                    // The token is added as a control word first and is turned into text below
                    // when the backslash escapes a brace or a backslash.
                    RtfToken word = new RtfToken();
                    word.kind = RtfTokenKind.ControlWord;
                    list.Add(word);

                    found++;
                    // \{, \\ and \} become a one-byte text token that holds the literal byte.
                    if (found.Current == 123 || found.Current == (byte)'\\' || found.Current == (byte)'}')
                    {
                        word.kind = RtfTokenKind.Text;
                        word.rawData = new byte[1];
                        word.rawData[0] = found.Current;

                        found++;
                    }
                    else
                    {
                        BufferCursor wordStart = found.Clone();

                        while (!found.IsAtEnd)
                        {
                            byte ch = found.Current;
                            // Letters and digits continue the word; '*', the apostrophe and '~'
                            // are accepted only as the first byte, so "\'e9" and "\*" form words.
                            if ((ch >= 97 && ch <= 122) || (ch >= 65 && ch <= 90) || (ch >= 48 && ch <= 57) || (ch == 42 && found.Position == wordStart.Position) || (ch == 39 && found.Position == wordStart.Position) || (ch == 126 && found.Position == wordStart.Position))
                            {
                                found++;
                            }
                            else
                            {
                                if (ch != 45 || found.Position != wordStart.Position + 1)
                                {
                                    break;
                                }
                                found++;
                            }
                        }

                        // A word that reaches the end of the buffer ends parsing with null.
                        if (found.IsAtEnd)
                        {
                            return null;
                        }

                        // The stored word excludes the backslash, e.g. "fs24".
                        int wordLength = found - wordStart;
                        word.rawData = new byte[wordLength];

                        Buffer.BlockCopy(wordStart.Bytes, wordStart.Position, word.rawData, 0, wordLength);

                        // Whitespace after a word is consumed as its delimiter, but when a skipped
                        // space is followed by another space the loop stops, so the second space
                        // stays at the start of the next text run.
                        while (found.Current == 13 || found.Current == 10 || found.Current == 9 || found.Current == 32)
                        {
                            byte skipped = found.Current;
                            found++;
                            if (skipped == 32 && found.Current == 32)
                            {
                                break;
                            }
                        }
                    }
                }

                // The next search starts from the position just past the token that was handled.
                current = found.Clone();
            }
            // No delimiter was left before a closing brace, so the group is unterminated.
            return null;
        }
    }
}
