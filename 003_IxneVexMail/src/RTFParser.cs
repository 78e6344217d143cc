/*
 * Converts an RTF byte stream into an HTML string and collects embedded pictures as mail
 * attachments that the HTML points to with cid: links. ParseRTF first builds a tree of group,
 * keyword and text items. The header passes then read the code page, font table, color table and
 * fromhtml flag, removing the font and color groups from the root so they are not rendered. The
 * tree is then walked recursively, either into styled div/span markup or, for RTF that
 * encapsulates HTML, into the recovered HTML text. The font and color tables, the current
 * formatting, the pending close tags and the picture list all live in instance fields, so one
 * instance holds the state of one conversion.
 */
using System;
using System.Text;
using System.Collections;
using System.Globalization;
using System.Net;

/// <summary>
/// Holds the state of one RTF to HTML conversion; RtfToHtml is the entry point, and Attachments is
/// read after it.
/// </summary>
internal class RTFParser
    {

        /// <summary>
        /// Maps an fcharset keyword, digits included, to the code page number passed to
        /// Encoding.GetEncoding. A value of "0" makes GetFontCodepage fall back to the document's
        /// \ansicpg value.
        /// </summary>
        private static string[,] fstbl = new string[,]{
				{"fcharset0", "1252"},
				{"fcharset1", "0"},
				{"fcharset2", "0"},
				{"fcharset77", "10000"},
				{"fcharset78", "10001"},
				{"fcharset79", "10003"},
				{"fcharset80", "10008"},
				{"fcharset81", "10002"},
				{"fcharset83", "10005"},
				{"fcharset84", "10004"},
				{"fcharset85", "10006"},
				{"fcharset86", "10081"},
				{"fcharset87", "10021"},
				{"fcharset88", "10029"},
				{"fcharset89", "10007"},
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
				{"fcharset255", "850"} };

        //\fonttbl

        private clfonttbl fonttbl = new clfonttbl();
        /// <summary>
        /// Code page used to decode text and \' hex bytes. It starts from \ansicpg and is changed
        /// by every \f keyword to that font's code page.
        /// </summary>
        int ansicpg;
        /// <summary>
        /// The \ansicpg value, kept apart from ansicpg so that fonts with no usable charset can
        /// fall back to it.
        /// </summary>
        int defaultCodepage;
        /// <summary>
        /// Set when a fromhtml keyword is among the first 64 root items; it selects the
        /// HTML-recovery output path instead of the styled-markup path.
        /// </summary>
        bool fromHtml;

        //\colortbl
        ArrayList colors = new ArrayList();

        /// <summary>
        /// Kind of a parsed node: a {...} group with children, a backslash control word, or a run
        /// of literal bytes.
        /// </summary>
        private enum iType : int
        {
            group = 0,
            keyword = 1,
            text = 2,
        }

        /// <summary>
        /// One font table entry. name1 is the reference such as "f1", fnil holds the family
        /// keyword, and fcharset holds the full "fcharsetN" keyword used as the key into fstbl.
        /// </summary>
        private class clfontitem
        {
            public string name1 = "f0";
            public string fname = "Arial";
            public string fnil = "fnil";
            public string fcharset = "fcharset0";
            public int fcharsetno = 1251;
        }

        /// <summary>
        /// Font entries in table order; GetHtmlFont searches it by name1.
        /// </summary>
        private class clfonttbl
        {
            public void Add(clfontitem item)
            {
                fonttbl.Add(item);
            }

            public void Clear()
            {
                fonttbl.Clear();
            }

            public int Count
            {
                get { return fonttbl.Count; }
            }

            public clfontitem this[int index]
            {
                get
                {
                    return fonttbl[index] as clfontitem;
                }
            }

            ArrayList fonttbl = new ArrayList();
        }

        /// <summary>
        /// Character formatting that OpenSpanTag turns into one inline style. A fresh instance
        /// means 12pt black Arial with no bold, italic, underline or strike.
        /// </summary>
        class clHtmlTag
        {
            public clfontitem font = new clfontitem();
            public bool bold = false;
            public bool italic = false;
            public bool underline = false;
            public bool strikethrough = false;
            public int fontsize = 12;
            public string color = "#000000";
        }

        /// <summary>
        /// One node of the parsed tree. Data holds the raw bytes of a keyword (without the
        /// backslash) or of a text run, and is null for groups. Items holds the children of a
        /// group.
        /// </summary>
        private class RTFItem
        {
            public iType type = iType.keyword;
            public RTFItemList Items = new RTFItemList();
            public byte[] Data;
            private string name;
            private int keywordValue;

            public iType Type
            {
                get { return type; }
            }

            /// <summary>
            /// True for \'hh hex escapes, whose Data begins with the apostrophe.
            /// </summary>
            public bool IsHex
            {
                get
                {
                    if (Data == null || Data.Length == 0)
                        return false;

                    return Data[0] == '\'';
                }
            }

            /// <summary>
            /// Splits a keyword at its first digit or '-' into a name and a numeric parameter and
            /// caches the name. For example, "fs24" gives Name "fs" and KeywordValue 24, and
            /// "u-3913" gives "u" and -3913. A keyword with no digits, such as "b" or "par", keeps
            /// an empty Name, so callers compare Value for those and Name for parameterized ones.
            /// </summary>
            public string Name
            {
                get
                {
                    if (name != null)
                        return name;

                    name = "";
                    if (type == iType.text || Data == null || Data.Length == 0)
                        return name;

                    for (int i = 0; i < Data.Length; i++)
                    {
                        if ((Data[i] >= '0' && Data[i] <= '9') || Data[i] == '-')
                        {
                            name = Encoding.ASCII.GetString(Data, 0, i);
                            try
                            {
                                // A parameter that int.Parse rejects, such as one that overflows,
                                // leaves keywordValue at 0.
                                string strValue = Encoding.ASCII.GetString(Data, i, Data.Length - i).Trim(";".ToCharArray());
                                keywordValue = int.Parse(strValue);
                            }
                            catch { }
                            break;
                        }
                    }

                    return name;
                }
            }

            /// <summary>
            /// Reads Name first because the parameter is only parsed as a side effect of computing
            /// Name.
            /// </summary>
            public int KeywordValue
            {
                get
                {
                    if (name == null)
                        name = Name;

                    return keywordValue;
                }
            }

            /// <summary>
            /// A group reports the Value of its first child. This is how groups are recognized by
            /// their leading keyword, for example "fonttbl", "colortbl" or "pict".
            /// </summary>
            public string Value
            {
                get
                {
                    if (type == iType.group && Items.Count > 0)
                        return Items[0].Value;

                    if (Data != null)
                        return Encoding.ASCII.GetString(Data, 0, Data.Length);

                    return "";
                }
            }

            public string ToHtml(int codepage, bool skipFirst)
            {
                if (type == iType.group && Items.Count > 0)
                    return Items[0].Value;

                if (Data == null)
                    return "";

                Encoding encoding = Encoding.GetEncoding(codepage);
                if (skipFirst && Data.Length != 0)
                    return encoding.GetString(Data, 1, Data.Length - 1);

                return encoding.GetString(Data, 0, Data.Length);
            }

            /// <summary>
            /// Same as the two-argument overload without dropping a byte; a code page of 0 is
            /// passed straight to Encoding.GetEncoding.
            /// </summary>
            public string ToHtml(int codepage)
            {
                if (type == iType.group && Items.Count > 0)
                    return Items[0].Value;

                if (Data == null)
                    return "";

                return Encoding.GetEncoding(codepage).GetString(Data, 0, Data.Length);
            }
        }

        /// <summary>
        /// Ordered list of RTFItem nodes with case-insensitive lookups by Value or by Name.
        /// </summary>
        private class RTFItemList
        {
            public void Add(RTFItem item)
            {
                items.Add(item);
            }

            public void Clear()
            {
                items.Clear();
            }

            public int Count
            {
                get { return items.Count; }
            }

            public void RemoveAt(int index)
            {
                items.RemoveAt(index);
            }

            public RTFItem this[int index]
            {
                get
                {
                    return items[index] as RTFItem;
                }
            }

            /// <summary>
            /// Returns the index of the first item whose Value equals value, ignoring case, or -1
            /// if there is none. A group matches by its first child's Value.
            /// </summary>
            public int IndexOfValue(string value)
            {
                int count = Count;
                for (int i = 0; i < count; i++)
                {
                    if (string.Compare(value, this[i].Value, true) == 0)
                        return i;
                }

                return -1;
            }

            /// <summary>
            /// Returns the first item whose parsed Name matches, or null if none does.
            /// </summary>
            public RTFItem FindByName(string name)
            {
                int count = Count;
                for (int i = 0; i < count; i++)
                {
                    if (string.Compare(name, this[i].Name, true) == 0)
                        return this[i];
                }

                return null;
            }

            ArrayList items = new ArrayList();
        }

        /// <summary>
        /// Formatting in effect for the next span. ProcessKeywords updates it, and
        /// RtfKeywordsToHtml replaces it with defaults after each nested group.
        /// </summary>
        clHtmlTag currentTag = new clHtmlTag();

        /// <summary>
        /// Attachment objects created by ProcessPicture, in the order the pictures appear.
        /// </summary>
        ArrayList pictlist = new ArrayList();

        /// <summary>
        /// Top-level groups found by ParseRTF; only the first one becomes rtfroot.
        /// </summary>
        RTFItemList rtfgroups = new RTFItemList();
        RTFItem rtfroot;
        /// <summary>
        /// Closing &lt;/span&gt; tags for spans opened so far. It is emitted and emptied when a
        /// paragraph keyword, a new formatting run or the end of a group is reached.
        /// </summary>
        string closeTag = "";
        /// <summary>
        /// Closing tag for the div opened by the last paragraph keyword; it is written before the
        /// next div and once more at the end of the body.
        /// </summary>
        string closeDivTag = "";
        /// <summary>
        /// Fallback font for unknown \f references and for the body style.
        /// </summary>
        clfontitem defaultFont = new clfontitem();

    public RTFParser()
    {
    }

        /// <summary>
        /// Copies the collected picture attachments into a new array. It is empty until RtfToHtml
        /// has processed the pictures.
        /// </summary>
        public IxneVexMail.Attachment[] Attachments
        {
            get
            {
                IxneVexMail.Attachment[] aas = new IxneVexMail.Attachment[pictlist.Count];

                for (int i = 0; i < pictlist.Count; i++)
                {
                    aas[i] = pictlist[i] as IxneVexMail.Attachment;
                }

                return aas;
            }
        }

        /// <summary>
        /// Parses the stream and converts the first top-level group.
        /// </summary>
        public string RtfToHtml(byte[] stream)
        {
            // An input with no '{' produces no groups, and the method then returns an empty
            // string.
            ParseRTF(rtfgroups, (zqwrltmp)stream);

            if (rtfgroups.Count < 1)
                return "";

            rtfroot = rtfgroups[0];

            // The order matters here. ansicpg must be known before fonts are looked up so
            // GetFontCodepage has its fallback. The font and color groups are taken out of the
            // root before rendering so their text does not appear in the output.
            ParseAnsicpgKeyword();
            ParseCharSet();
            ParseColorTable();
            ParseFromHtml();

            if (!fromHtml)
            {
                return RtfHtmlToHtml();
            }

            return RtfHtmlToMultipartAlternative();
        }

        /// <summary>
        /// Looks among the top-level items for a keyword named deff and, on a match, sets
        /// defaultFont to the entry "f" plus its parameter, for example \deff1 giving "f1".
        /// </summary>
        private void ParseDefaultFont()
		{
            //\deff0
			for(int i = 0; i < rtfgroups.Count; i++)
			{
				RTFItem item = rtfgroups[i];
				if(string.Compare(item.Name, "deff", true)==0)
				{
					defaultFont = GetHtmlFont(string.Format("f{0}", item.KeywordValue));
				}
			}
		}

        /// <summary>
        /// Finds the code page for the font's fcharset keyword. For example, fcharset0 gives 1252.
        /// Entries mapped to 0, and charsets missing from fstbl, fall back to defaultCodepage. The
        /// result is 0 only when there is also no \ansicpg.
        /// </summary>
        private int GetFontCodepage(clfontitem font)
        {
            int ret = 0;

            for (int i = 0; i < fstbl.GetLength(0); i++)
            {
                if (string.Compare(font.fcharset, fstbl[i, 0], true) == 0)
                {
                    ret = int.Parse(fstbl[i, 1]);
                    break;
                }
            }

            if (ret == 0 && defaultCodepage != 0)
                ret = defaultCodepage;

            return ret;
        }

        /// <summary>
        /// Builds one font entry from a group such as {\f1\froman\fcharset0 Times New Roman;}.
        /// Groups with fewer than three items are skipped.
        /// </summary>
        private void ParseFontItem(RTFItemList items)
        {
            if (items.Count < 3)
                return;

            clfontitem font = new clfontitem();
            int n = 0;
            // A first item with an empty Name, such as a leading "*", shifts the start by one. If
            // the second item also has no name the entry is dropped.
            if (items[0].Name.Length == 0)
            {
                if (items[1].Name.Length == 0)
                    return;

                n = 1;
            }

            // name1 becomes "f1" and fnil becomes "froman" in the example, because both are taken
            // by position.
            font.name1 = items[n].Value;
            font.fnil = items[n + 1].Value;

            // Scanning from n+1 picks up fcharset wherever it sits. The last text item supplies
            // the family name with its trailing ';' removed.
            for (int i = n + 1; i < items.Count; i++)
            {
                RTFItem subitem = items[i];
                if (subitem.Type == iType.keyword)
                {
                    if (string.Compare(subitem.Name, "fcharset", true) == 0)
                        font.fcharset = subitem.Value;
                }
                else if (subitem.Type == iType.text)
                {
                    font.fname = subitem.ToHtml(0).TrimEnd(";".ToCharArray());
                }
            }

            fonttbl.Add(font);
        }

        //\deff0{\fonttbl{\f0\fswiss\fcharset0 Arial;}{\f1\froman\fcharset0 Times New Roman;}{\f2\fmodern\fcharset0 Courier New;}{\f3\ftech\fcharset2 Symbol;}}
        private void ParseCharSet()
        {
            // Rebuilds the font table from the root group's fonttbl group, parses one entry per
            // child group, and then removes the fonttbl group so rendering skips it.
            fonttbl.Clear();

            RTFItemList items = rtfroot.Items;
            int max_font = items.Count;
            for (int i = 0; i < max_font; i++)
            {
                RTFItem item = items[i];
                if (item.Type == iType.group &&
                    string.Compare(item.Value, 0, "fonttbl", 0, "fonttbl".Length, true) == 0)
                {
                    RTFItemList subitems = item.Items;
                    int count = subitems.Count;
                    for (int j = 0; j < count; j++)
                    {
                        ParseFontItem(subitems[j].Items);
                    }
                    // Removing during the loop is only done right before the break, so the loop
                    // index never passes the shortened list.
                    items.RemoveAt(i);

                    break;
                }
            }

            ParseDefaultFont();
        }

        /// <summary>
        /// Looks up a font by reference such as "f2", ignoring case. An empty table or a missing
        /// reference gives defaultFont.
        /// </summary>
        private clfontitem GetHtmlFont(string name)
        {
            if (fonttbl.Count == 0)
                return defaultFont;

            for (int i = 0; i < fonttbl.Count; i++)
            {
                clfontitem font = fonttbl[i];
                if (string.Compare(font.name1, name, true) == 0)
                {
                    return font;
                }
            }

            return defaultFont;
        }

        /// <summary>
        /// Returns the color at the given table index. An index out of range falls back to the
        /// first entry, and an empty table gives black.
        /// </summary>
        private string GetColor(int index)
        {
            if (colors.Count == 0)
                return "#000000";

            if (index >= 0 && index < colors.Count)
                return colors[index] as string;

            return colors[0] as string;
        }

        /// <summary>
        /// Accumulates \redN, \greenN and \blueN until an item whose value ends with ';', then
        /// stores "#rrggbb" and resets the components. For {\colortbl;\red255\green0\blue0;} the
        /// lone ';' adds "#000000" at index 0 and the next entry adds "#ff0000" at index 1.
        /// </summary>
        private void ParseColorTable(RTFItemList items)
        {
            int red = 0;
            int green = 0;
            int blue = 0;

            int max_color = items.Count;
            for (int i = 0; i < max_color; i++)
            {
                RTFItem subitem = items[i];
                if (string.Compare(subitem.Name, "red", true) == 0)
                {
                    red = subitem.KeywordValue;
                }
                else if (string.Compare(subitem.Name, "green", true) == 0)
                {
                    green = subitem.KeywordValue;
                }
                else if (string.Compare(subitem.Name, "blue", true) == 0)
                {
                    blue = subitem.KeywordValue;
                }

                string value = subitem.Value;

                // The ';' usually arrives as its own text item, because the keyword scanner stops
                // at it.
                if (value.Length > 0 && value[value.Length - 1] == ';')
                {
                    string str = string.Format("#{0}{1}{2}", red.ToString("x2"), green.ToString("x2"), blue.ToString("x2"));

                    colors.Add(str);
                    red = 0;
                    green = 0;
                    blue = 0;
                }
            }
        }

        /// <summary>
        /// Clears the colors and fills them from the root's colortbl group, then removes that group
        /// so it is not rendered.
        /// </summary>
        private void ParseColorTable()
        {
            colors.Clear();

            RTFItemList items = rtfroot.Items;
            int max_color = items.Count;
            for (int i = 0; i < max_color; i++)
            {
                RTFItem item = items[i];
                if (item.Type == iType.group &&
                    string.Compare(item.Value, 0, "colortbl", 0, "colortbl".Length, true) == 0)
                {
                    ParseColorTable(item.Items);
                    items.RemoveAt(i);

                    return;
                }
            }
        }

        /// <summary>
        /// Builds an opening span whose inline style reflects every field of tag. The font name is
        /// HTML-encoded, and fnil is used when the name is empty.
        /// </summary>
        private string OpenSpanTag(clHtmlTag tag)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("<span style=\"");
            builder.Append(string.Format("font-family: {0}; ",
                WebUtility.HtmlEncode(tag.font.fname.Length == 0 ? tag.font.fnil : tag.font.fname)));
            builder.Append(string.Format("font-size: {0}pt; ", tag.fontsize));
            builder.Append(string.Format("color: {0};", tag.color));
            builder.Append(string.Format("font-weight: {0};", tag.bold ? "bold" : "normal"));
            builder.Append(string.Format("font-style: {0};", tag.italic ? "italic" : "normal"));
            // Strikethrough takes the place of underline, because only one text-decoration value
            // is written.
            if (!tag.strikethrough)
                builder.Append(string.Format("text-decoration: {0};", tag.underline ? "underline" : "none"));
            else
                builder.Append("text-decoration: line-through;");
            builder.Append("\" >");
            return builder.ToString();
        }

        /// <summary>
        /// Returns whether value equals any of the names, ignoring case.
        /// </summary>
        private static bool IsOneOf(string value, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                if (string.Compare(value, names[i], true) == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Turns a run of consecutive keywords, starting at index, into markup. Paragraph and
        /// alignment keywords open a div whose style attribute stays open so later alignment words
        /// can add to it. Formatting keywords update currentTag and delay the span until the run
        /// ends or a break keyword comes. On return, index points at the last item consumed, so the
        /// caller's loop increment lands on the next one.
        /// </summary>
        private string ProcessKeywords(RTFItemList items, ref int index)
        {
            StringBuilder buffer = new StringBuilder();
            int keywordCount = items.Count;
            bool spanPending = false;
            bool divStyleOpen = false;
            string spanClose = "</span>";

            for (int j = index; j < keywordCount; j++)
            {
                RTFItem item = items[j];
                // The run ends at the first item that is not a keyword or at a \' hex escape,
                // which the caller decodes separately.
                if (item.Type != iType.keyword ||
                    string.Compare(item.Value, 0, "'", 0, "'".Length, true) == 0)
                {
                    // Backing up one item lets the caller's i++ land on the item that stopped the
                    // run.
                    index = j - 1;
                    if (divStyleOpen)
                    {
                        buffer.Append(item.Type != iType.keyword ? "\">" : "\">\r\n");
                    }
                    if (spanPending)
                    {
                        buffer.Append(OpenSpanTag(currentTag));
                        closeTag += spanClose;
                    }
                    return buffer.ToString();
                }

                string name = item.Name;
                string value = item.Value;

                // A paragraph or alignment keyword closes the open spans. Only the first one in a
                // run closes the previous div and starts a new one, so "\pard\qc" gives a single
                // div with text-align: center.
                if (IsOneOf(value, "pard", "ql", "qc", "qr"))
                {
                    buffer.Append(closeTag);
                    closeTag = "";
                    if (!divStyleOpen)
                    {
                        buffer.Append(closeDivTag);
                        buffer.Append("\r\n<div style=\"");
                        divStyleOpen = true;
                        closeDivTag = "</div>\r\n";
                    }

                    if (string.Compare(value, "ql", true) == 0)
                        buffer.Append("text-align: left; ");
                    else if (string.Compare(value, "qc", true) == 0)
                        buffer.Append("text-align: center; ");
                    else if (string.Compare(value, "qr", true) == 0)
                        buffer.Append("text-align: right; ");
                }
                else if (IsOneOf(name, "fs", "f", "cf") ||
                    IsOneOf(value, "b", "b0", "i", "i0", "ul", "ulnone", "strike", "strike0"))
                {
                    // A formatting keyword ends the open div style attribute. The first one in a
                    // run closes the earlier spans, and the new span is written later with the
                    // combined state.
                    if (divStyleOpen)
                    {
                        buffer.Append("\">");
                        divStyleOpen = false;
                    }
                    if (!spanPending)
                    {
                        buffer.Append(closeTag);
                        closeTag = "";
                        spanPending = true;
                    }

                    if (string.Compare(name, "fs", true) == 0)
                    {
                        // Font sizes come in half points, so \fs24 gives 12pt and \fs21 gives 10pt
                        // through integer division.
                        currentTag.fontsize = item.KeywordValue / 2;
                    }
                    else if (string.Compare(name, "f", true) == 0)
                    {
                        // A font change also switches the code page used for following text and
                        // hex escapes.
                        clfontitem font = GetHtmlFont(value);
                        ansicpg = GetFontCodepage(font);
                        currentTag.font = font;
                    }
                    else if (string.Compare(name, "cf", true) == 0)
                    {
                        currentTag.color = GetColor(item.KeywordValue);
                    }
                    else if (string.Compare(value, "b", true) == 0)
                        currentTag.bold = true;
                    else if (string.Compare(value, "b0", true) == 0)
                        currentTag.bold = false;
                    else if (string.Compare(value, "i", true) == 0)
                        currentTag.italic = true;
                    else if (string.Compare(value, "i0", true) == 0)
                        currentTag.italic = false;
                    else if (string.Compare(value, "ul", true) == 0)
                        currentTag.underline = true;
                    else if (string.Compare(value, "ulnone", true) == 0)
                        currentTag.underline = false;
                    else if (string.Compare(value, "strike", true) == 0)
                        currentTag.strikethrough = true;
                    else if (string.Compare(value, "strike0", true) == 0)
                        currentTag.strikethrough = false;
                }
                else if (IsOneOf(value, "par", "line", "tab", "rdblquote"))
                {
                    // Breaks, tabs and right quotes flush the pending span first so the output
                    // lands inside it. A tab becomes four non-breaking spaces.
                    if (divStyleOpen)
                    {
                        buffer.Append("\">");
                        divStyleOpen = false;
                    }
                    if (spanPending)
                    {
                        buffer.Append(OpenSpanTag(currentTag));
                        spanPending = false;
                        closeTag += spanClose;
                    }

                    if (string.Compare(value, "tab", true) == 0)
                        buffer.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
                    else if (string.Compare(value, "rdblquote", true) == 0)
                        buffer.Append("\"");
                    else
                        buffer.Append("<br/>");
                }
            }

            // When the run reaches the end of the list, the open style attribute and pending span
            // are closed, and index is set past the end to stop the caller's loop.
            if (divStyleOpen)
            {
                buffer.Append("\">");
                divStyleOpen = false;
            }
            index = keywordCount;
            if (spanPending)
            {
                buffer.Append(OpenSpanTag(currentTag));
                closeTag += spanClose;
            }
            return buffer.ToString();
        }

		/// <summary>
		/// Finds the \pict item and returns its picture bytes, or null if there is no \pict, no
		/// text data, or the hex text has odd length. When "pict" is a keyword its siblings hold
		/// the data. When it is a group, the group's children do.
		/// </summary>
		private byte[] GetPictureData(RTFItemList items)
		{
            int index = items.IndexOfValue("pict");
            if (index == -1)
                return null;

            RTFItem pict = items[index];
            RTFItemList pictItems = pict.Type == iType.keyword ? items : pict.Items;

            RTFItem img = null;
            bool binary = false;
			// Walks backward so the last text item is taken as the image. If the keyword just
			// before it is named bin, the bytes are already raw.
			for(int j = pictItems.Count - 1; j >= 0; j--)
			{
				RTFItem item = pictItems[j];
                if (item.Type == iType.text)
                {
                    img = item;
                    if (j > 0 && string.Compare(pictItems[j - 1].Name, "bin", true) == 0)
                        binary = true;
                    break;
                }
			}

            if (img == null)
                return null;

            if (binary)
                return img.Data;

            // Hex picture data is often line-wrapped, so CR, LF and spaces are removed before the
            // pairs are decoded.
            return HexToBytes(Encoding.UTF8.GetString(img.Data, 0, img.Data.Length).Replace("\r", "").Replace("\n", "").Replace(" ", ""));
		}

        /// <summary>
        /// Converts each pair of hex digits into one byte, for example "89504e" into 0x89, 0x50,
        /// 0x4E.
        /// </summary>
        public static byte[] HexToBytes(string hex)
        {
            // An odd-length string cannot be split into pairs and gives null. A non-hex character
            // makes byte.Parse throw.
            if (hex.Length % 2 != 0)
                return null;

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = byte.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            }

            return bytes;
        }

        /// <summary>
        /// Searches the items, and nested groups depth first, for the first keyword that names the
        /// image format. It returns "" when none is found, and ProcessPicture then drops the
        /// picture.
        /// </summary>
        private string GetPictureExtension(RTFItemList items)
        {
            string ext = "";

            for (int i = 0; i < items.Count; i++)
            {
                RTFItem item = items[i];
                if (item.Type == iType.text)
                    continue;

                string value = item.Value;
                string name = item.Name;

                if (string.Compare(value, "pngblip", true) == 0)
                    return ".png";

                if (string.Compare(value, "jpegblip", true) == 0)
                    return ".jpg";

                // These keywords carry a numeric parameter, so they are matched by Name, while
                // pngblip and jpegblip have none and are matched by Value.
                if (string.Compare(name, "dibitmap", true) == 0 ||
                    string.Compare(name, "wbitmap", true) == 0)
                    return ".bmp";

                if (string.Compare(name, "wmetafile", true) == 0)
                    return ".wmf";

                if (item.Type == iType.group)
                {
                    ext = GetPictureExtension(item.Items);
                    if (ext.Length > 0)
                        return ext;
                }
            }

            return ext;
        }

        /// <summary>
        /// Turns one picture group into an img tag pointing at a new attachment. Groups with a
        /// nonshppict item, an unknown format or no data give an empty string.
        /// </summary>
        private string ProcessPicture(RTFItemList items)
        {
            if (items.IndexOfValue("nonshppict") != -1)
                return "";

            string extension = GetPictureExtension(items);
            if (extension.Length == 0)
                return "";

            byte[] data = GetPictureData(items);
            if (data == null)
                return "";

            IxneVexMail.Attachment attachment = CreateAttachment(extension, data);
            string html = string.Format("<img src=\"cid:{0}\" />", attachment.ContentID);
            pictlist.Add(attachment);
            return html;
        }

        /// <summary>
        /// Wraps the picture bytes in a MIME part whose Content-ID is a new GUID in "D" format; the
        /// file name is that GUID plus the extension.
        /// </summary>
        private IxneVexMail.Attachment CreateAttachment(string extension, byte[] data)
        {
            Guid guid = Guid.NewGuid();
            string contentId = guid.ToString("D");
            string fileName = string.Format("{0}{1}", contentId, extension);
            string encodedName = zqwrltpo.zjjmxive(fileName, "utf-8", IxneVexMail.HeaderEncodingType.EncodingAuto);

            // An empty picture still gets a body of a single CRLF.
            if (data.Length == 0)
                data = new byte[] { 13, 10 };

            string contentType = zqwrltpo.zjjmxivs(fileName);
            // The content type comes from the file name, and "application/x-msmetafile" is
            // replaced with "image/wmf".
            if (string.Compare(contentType, "application/x-msmetafile", true) == 0)
                contentType = "image/wmf";

            // The header block ends with a blank line, which separates it from the encoded body in
            // content.
            string header = string.Format("Content-Type: {0};\r\n\tname=\"{1}\"\r\n", contentType, encodedName);
            header += "Content-Transfer-Encoding: base64\r\n";
            header += string.Format("Content-ID: <{0}>\r\n\r\n", contentId);

            byte[] body = zqwrltpo.zjjmxivg(data, 76, "\r\n");
            byte[] headerBytes = Encoding.UTF8.GetBytes(header);
            byte[] content = new byte[headerBytes.Length + body.Length];
            Buffer.BlockCopy(headerBytes, 0, content, 0, headerBytes.Length);
            Buffer.BlockCopy(body, 0, content, headerBytes.Length, body.Length);

            // The attachment covers the whole buffer, header and body, from offset 0. Its header
            // collection is parsed from the header bytes alone.
            return new IxneVexMail.Attachment()
            {
                m_data = content,
                m_index = 0,
                m_len = content.Length,
                m_headerCollection = ParseHeaders(headerBytes, 0)
            };
        }

        /// <summary>
        /// Parses header lines from data starting at offset into a collection, reading at most
        /// 1048576 bytes.
        /// </summary>
        private IxneVexMail.HeaderCollection ParseHeaders(byte[] data, int offset)
        {
            IxneVexMail.HeaderCollection headers = new IxneVexMail.HeaderCollection();
            int maxLength = 1048576;

            zqwrltmp start = (zqwrltmp)data;
            start += offset;
            zqwrltmp end = start.zuwegxic();

            byte[] header;
            // When zuwegxic returns a non-null end, only the bytes from start to that end are
            // copied, capped at maxLength.
            if (end != null)
            {
                int length = end - start;
                if (length >= maxLength)
                    length = maxLength;

                header = new byte[length];
                Buffer.BlockCopy(data, start.zynhifbx, header, 0, length);
                start = (zqwrltmp)header;
            }

            if (start.zynhifca > maxLength)
            {
                header = new byte[maxLength];
                Buffer.BlockCopy(start.zynhifbs, start.zynhifbx, header, 0, maxLength);
                start = (zqwrltmp)header;
            }

            zqwrltmp line = start.zuwegxhr();
            zqwrltmp next = line.zuwegxhr();
            // A line beginning with a space or tab continues the previous header. Only a line
            // starting elsewhere closes the text gathered since line, so folded headers reach
            // HeaderItem joined.
            while ((next = next.zuwegxhy()) != null)
            {
                if (next.zynhifby != ' ' && next.zynhifby != '\t')
                {
                    string text = line.zuwegxin(next - line).Trim("\r\n \t".ToCharArray());
                    int pos = text.IndexOf(":");
                    // Lines without a colon, or with the colon as the first character, are
                    // skipped.
                    if (text.Length > 0 && pos != -1 && pos != 0)
                    {
                        headers.Add(new IxneVexMail.HeaderItem(text));
                    }

                    line = next;
                }
            }

            // The last header has no following line to close it, so it is handled after the loop.
            if (line != null)
            {
                string text = line.ToString().Trim("\r\n \t".ToCharArray());
                int pos = text.IndexOf(":");
                if (text.Length > 0 && pos != -1 && pos != 0)
                {
                    headers.Add(new IxneVexMail.HeaderItem(text));
                }
            }

            return headers;
        }

        /// <summary>
        /// True when the first item other than "*" is pict or shppict, compared case-sensitively.
        /// Both {\pict ...} and {\*\shppict ...} match.
        /// </summary>
        private bool IsPictureGroup(RTFItemList items)
        {
            int count = items.Count;
            for (int i = 0; i < count; i++)
            {
                string value = items[i].Value;
                if (string.Compare(value, "*", false) == 0)
                    continue;

                return string.Compare(value, "pict", false) == 0 ||
                    string.Compare(value, "shppict", false) == 0;
            }

            return false;
        }

        /// <summary>
        /// True when the first item other than "*" is nonshppict; such groups are dropped.
        /// </summary>
        private bool IsNonShpPictGroup(RTFItemList items)
        {
            int count = items.Count;
            for (int i = 0; i < count; i++)
            {
                string value = items[i].Value;
                if (string.Compare(value, "*", false) == 0)
                    continue;

                return string.Compare(value, "nonshppict", false) == 0;
            }

            return false;
        }

        /// <summary>
        /// Recursively renders a list of items as HTML. Picture groups become img tags, and
        /// ignorable destinations give nothing. Text is decoded with the current code page and
        /// HTML-encoded. Keyword runs go to ProcessKeywords, and hex escapes go to ParseHex.
        /// </summary>
        private string RtfKeywordsToHtml(RTFItemList items)
        {
            if (IsPictureGroup(items))
                return ProcessPicture(items);

            if (IsNonShpPictGroup(items))
                return "";

            StringBuilder buffer = new StringBuilder();

            int keywordCount = items.Count;

            // The skip checks only apply to lists with at least two items, so a one-item group is
            // always rendered.
            if (keywordCount > 1)
            {
                RTFItem first = items[0];
                // A group opened by \* is skipped unless the next item is htmltag. Stylesheet,
                // info and pict groups are also dropped so their contents never reach the body.
                if (first.Type == iType.keyword)
                {
                    //\*\htmltag
                    if (string.Compare(first.Value, "*", true) == 0 &&
                        string.Compare(items[1].Name, "htmltag", true) != 0)
                        return buffer.ToString();

                    //Ignore stylesheet definition data
                    if (string.Compare(first.Value, "stylesheet", true) == 0)
                        return buffer.ToString();

                    //Ignore info group
                    if (string.Compare(first.Value, "info", true) == 0)
                        return buffer.ToString();

                    if (string.Compare(first.Value, "pict", true) == 0)
                        return buffer.ToString();
                }
            }

            for (int i = 0; i < keywordCount; i++)
            {
                RTFItem item = items[i];

                switch (item.Type)
                {
                    case iType.group:
                        buffer.Append(RtfKeywordsToHtml(item.Items));
                        // Formatting is reset to defaults after each nested group instead of being
                        // restored to the outer state. Text that follows a group is therefore
                        // styled by the defaults until new keywords arrive.
                        currentTag = new clHtmlTag();
                        break;
                    case iType.keyword:
                        // ParseHex may consume several consecutive hex items and moves i forward
                        // to the last one it used.
                        if (string.Compare(item.Value, 0, "'", 0, "'".Length, true) == 0)
                            buffer.Append(WebUtility.HtmlEncode(ParseHex(items, ref i)));
                        else
                            buffer.Append(ProcessKeywords(items, ref i));
                        break;
                    case iType.text:
                        buffer.Append(WebUtility.HtmlEncode(item.ToHtml(ansicpg)));
                        break;
                }
            }

            // Closes every span opened in this list before returning, so span nesting stays inside
            // the group.
            buffer.Append(this.closeTag);
            closeTag = "";
            return buffer.ToString();
        }

        /// <summary>
        /// Wraps the rendered root in a complete UTF-8 HTML document. The body style uses the
        /// default font at 12pt.
        /// </summary>
        private string RtfHtmlToHtml()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("<!doctype html>\r\n");
            builder.Append("<html><head>\r\n");
            builder.Append("<meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\" />\r\n");
            builder.Append("</head>\r\n");
            clfontitem item = this.defaultFont;
            builder.Append(string.Format("<body style=\"font-family: {0};font-size:12pt;\" >",
                WebUtility.HtmlEncode(item.fname.Length == 0 ? item.fnil : item.fname)));

            builder.Append(RtfKeywordsToHtml(rtfroot.Items));
            // Closes the div left open by the last paragraph keyword.
            builder.Append(closeDivTag);
            builder.Append("</body>\r\n</html>\r\n");
            return builder.ToString();
        }

        /// <summary>
        /// Output path for RTF marked fromhtml, which recovers the encapsulated HTML instead of
        /// building styled markup.
        /// </summary>
        private string RtfHtmlToMultipartAlternative()
        {
            StringBuilder builder = new StringBuilder();

            bool insideHtmlrtf = false;
            builder.Append(RtfKeywordsToMultipartAlternative(rtfroot.Items, ref insideHtmlrtf));

            return builder.ToString();
        }

        /// <summary>
        /// Gives the literal text that a keyword adds on the HTML-recovery path, and switches
        /// ansicpg when a \f keyword is seen.
        /// </summary>
        private string ApplyKeywordProperty(RTFItem item)
        {
            string ret = "";
            string name = item.Value;
            if (string.Compare(name, "par", true) == 0 ||
                string.Compare(name, "line", true) == 0)
            {
                ret = "\r\n";
            }
            else if (string.Compare(name, "tab", true) == 0)
            {
                ret = "\t";
            }
            else if (string.Compare(name, "~", true) == 0)
            {
                ret = "&nbsp;";
            }
            else if (string.Compare(item.Name, "f", true) == 0)
            {
                clfontitem font = GetHtmlFont(item.Value);
                ansicpg = GetFontCodepage(font);
            }
            else if (string.Compare(item.Name, "u", true) == 0)
            {
                try
                {
                    char ch = Convert.ToChar(item.KeywordValue < 0 ? item.KeywordValue + 65536 : item.KeywordValue);
                    ret += ch;
                }
                catch { }
            }

            return ret;
        }

        /// <summary>
        /// Collects consecutive \'hh escapes into one byte sequence and decodes it with ansicpg, so
        /// multi-byte code pages see both bytes of a character together. Any letters captured after
        /// the two hex digits of the last escape are appended as plain text.
        /// </summary>
        private string ParseHex(RTFItemList items, ref int index)
        {
            string ret = "";
            StringBuilder hex = new StringBuilder();
            string rest = "";
            int len = items.Count;
            int i = index;
            for (; i < len; i++)
            {
                RTFItem item = items[i];

                // A non-keyword or non-hex item ends the sequence. index goes back one so the
                // caller's i++ lands on that item.
                if (item.Type != iType.keyword)
                {
                    index = i - 1;
                    break;
                }

                string name = item.Value;
                if (string.Compare(name, 0, "'", 0, "'".Length, true) != 0)
                {
                    index = i - 1;
                    break;
                }

                // An escape with fewer than two hex digits contributes its raw text instead of a
                // byte.
                if (name.Length < 3)
                {
                    index = i + 1;
                    rest = name;
                    break;
                }

                // For "'e9", the digits "e9" are taken.
                hex.Append(name.Substring(1, 2));

                // A longer item such as "'e9t" ends the sequence: "e9" is decoded and "t" is
                // appended after it.
                if (name.Length > 3)
                {
                    index = i;
                    rest = name.Substring(3);
                    break;
                }
            }

            // If every remaining item was hex, index points at the last one.
            if (i >= len)
                index = len - 1;

            if (hex.Length > 0)
            {
                string value = hex.ToString();

                byte[] bytes = new byte[value.Length / 2];
                for (int j = 0; j < bytes.Length; j++)
                {
                    bytes[j] = byte.Parse(value.Substring(j * 2, 2), NumberStyles.HexNumber);
                }

                ret = Encoding.GetEncoding(ansicpg).GetString(bytes, 0, bytes.Length);
            }

            ret += rest;

            return ret;
        }

        //\htmlrtf
        private string RtfKeywordsToMultipartAlternative(RTFItemList items, ref bool insideHtmlrtf)
        {
            // Recursively rebuilds the encapsulated HTML. Text inside \htmlrtf ... \htmlrtf0
            // exists only for RTF readers and is skipped. insideHtmlrtf is passed by reference so
            // the flag holds across group boundaries. ansicpg is saved here and restored after
            // each nested group.
            int ansicpgold = ansicpg;
            StringBuilder buffer = new StringBuilder();
            int keywordCount = items.Count;

            if (keywordCount > 1)
            {
                RTFItem first = items[0];
                // A \* group is skipped unless it is an htmltag group, which carries the HTML
                // text.
                if (first.Type == iType.keyword &&
                    string.Compare(first.Value, "*", true) == 0 &&
                    string.Compare(items[1].Name, "htmltag", true) != 0)
                {
                    return buffer.ToString();
                }
            }

            bool newtag = false;
            for (int i = 0; i < keywordCount; i++)
            {
                RTFItem item = items[i];

                switch (item.Type)
                {
                    case iType.keyword:
                        bool skipFallback = newtag;
                        newtag = false;

                        // Only the exact words htmlrtf, htmlrtf1 and htmlrtf0 toggle the flag. The
                        // keyword itself is still passed on and handled as any other below.
                        if (string.Compare(item.Value, "htmlrtf", true) == 0 ||
                            string.Compare(item.Value, "htmlrtf1", true) == 0)
                        {
                            insideHtmlrtf = true;
                        }
                        else if (string.Compare(item.Value, "htmlrtf0", true) == 0)
                        {
                            insideHtmlrtf = false;
                        }

                        if (string.Compare(item.Value, 0, "'", 0, "'".Length, true) == 0)
                        {
                            if (!insideHtmlrtf && skipFallback)
                            {
                                if (item.Value.Length > 3)
                                    buffer.Append(item.Value.Substring(3));
                            }
                            else if (!insideHtmlrtf)
                                buffer.Append(ParseHex(items, ref i));
                            break;
                        }

                        if (!insideHtmlrtf)
                        {
                            buffer.Append(ApplyKeywordProperty(item));
                            newtag = string.Compare(item.Name, "u", true) == 0;
                        }
                        break;
                    case iType.text:
                        if (!insideHtmlrtf)
                            buffer.Append(item.ToHtml(ansicpg, newtag));

                        newtag = false;
                        break;
                    case iType.group:
                        buffer.Append(RtfKeywordsToMultipartAlternative(item.Items, ref insideHtmlrtf));
                        // A font change inside a nested group does not outlive that group.
                        ansicpg = ansicpgold;
                        newtag = false;
                        break;
                    default:
                        break;
                }
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Looks for a keyword starting with "fromhtml", ignoring case, among the first 64 root
        /// items only.
        /// </summary>
        private void ParseFromHtml()
        {
            RTFItemList items = rtfroot.Items;
            int count = items.Count;
            for (int i = 0; i < count && i < 64; i++)
            {
                RTFItem item = items[i];
                if (item.Type == iType.keyword &&
                    string.Compare(item.Value, 0, "fromhtml", 0, "fromhtml".Length, true) == 0)
                {
                    fromHtml = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Reads \ansicpgN from the root's keywords into both ansicpg and defaultCodepage. The
        /// search stops at the first keyword starting with deff, so \ansicpg must come before it.
        /// </summary>
        private void ParseAnsicpgKeyword()
        {
            RTFItemList items = rtfroot.Items;
            int count = items.Count;
            for (int i = 0; i < count; i++)
            {
                RTFItem item = items[i];
                if (item.Type != iType.keyword)
                {
                    continue;
                }

                string value = item.Value;
                if (string.Compare(value, 0, "deff", 0, "deff".Length, true) == 0)
                    return;

                if (string.Compare(value, 0, "ansicpg", 0, "ansicpg".Length, true) == 0)
                {
                    // For "ansicpg1252" the digits after the prefix give 1252. Trailing non-digits
                    // would make int.Parse throw.
                    ansicpg = int.Parse(value.Substring("ansicpg".Length));
                    defaultCodepage = ansicpg;
                    return;
                }
            }
        }

        /// <summary>
        /// Parses each top-level '{' into a group node in rtfitems. ParseItems fills the group and
        /// returns the position after its closing brace.
        /// </summary>
        private void ParseRTF(RTFItemList rtfitems, zqwrltmp stream)
        {
            zqwrltmp start = stream.zuwegxhr();
            zqwrltmp pos = null;
            for (; (pos = start.zuwegxhs('{')) != null; start = pos.zuwegxhr())
            {
                RTFItem item = new RTFItem();
                item.type = iType.group;
                rtfitems.Add(item);
                pos++;
                // A null result means the data ran out inside a group, and parsing stops there.
                pos = ParseItems(item.Items, pos);
                if (pos == null)
                    break;
            }
        }

        /// <summary>
        /// Parses one group's contents into rtfitems until the matching '}'. It returns the
        /// position after that brace, or null if the data ends first. Each step stores the text
        /// before the next backslash or brace, then handles the delimiter: a nested group, the
        /// group's end, or a keyword.
        /// </summary>
        private zqwrltmp ParseItems(RTFItemList rtfitems, zqwrltmp stream)
        {
            zqwrltmp start = stream.zuwegxhr();
            zqwrltmp pos = null;
            byte[] delimiters = new byte[] { (byte)'\\', (byte)'{', (byte)'}' };

            for (; (pos = start.zuwegxhw(delimiters)) != null; start = pos.zuwegxhr())
            {
                // Leading CR and LF bytes are not part of the text, because RTF treats line breaks
                // as formatting.
                zqwrltmp textStart = start.zuwegxhr();
                while (textStart < pos)
                {
                    if (textStart.zynhifby != 13 && textStart.zynhifby != 10)
                        break;

                    textStart++;
                }

                // Trailing CR and LF bytes are also trimmed by walking textEnd back and then one
                // step forward again.
                zqwrltmp textEnd = pos.zuwegxhr();
                if (textEnd > textStart)
                {
                    textEnd--;
                    while (textEnd > textStart)
                    {
                        if (textEnd.zynhifby != 13 && textEnd.zynhifby != 10)
                            break;

                        textEnd--;
                    }
                    textEnd++;
                }

                int length = textEnd - textStart;
                if (length > 0)
                {
                    RTFItem item = new RTFItem();
                    item.type = iType.text;
                    item.Data = new byte[length];
                    rtfitems.Add(item);
                    Buffer.BlockCopy(textStart.zynhifbs, textStart.zynhifbx, item.Data, 0, length);
                }

                // A nested group is parsed recursively. A null from it ends this level as well.
                if (pos.zynhifby == '{')
                {
                    RTFItem group = new RTFItem();
                    group.type = iType.group;
                    rtfitems.Add(group);
                    pos++;
                    pos = ParseItems(group.Items, pos);
                    if (pos != null)
                        continue;

                    return pos;
                }

                if (pos.zynhifby == '}')
                {
                    pos++;
                    return pos;
                }

                if (pos.zynhifby == '\\')
                {
                    RTFItem item = new RTFItem();
                    item.type = iType.keyword;
                    rtfitems.Add(item);

                    pos++;
                    // An escaped brace or backslash becomes a one-byte text item holding that
                    // character.
                    if (pos.zynhifby == '{' || pos.zynhifby == '\\' || pos.zynhifby == '}')
                    {
                        item.type = iType.text;
                        item.Data = new byte[1];
                        item.Data[0] = pos.zynhifby;
                        pos++;
                    }
                    else
                    {
                        start = pos.zuwegxhr();
                        pos = start.zuwegxhr();

                        while (!pos.zynhifbv)
                        {
                            byte kc = pos.zynhifby;
                            // The keyword is made of letters and digits. '*', an apostrophe or '~'
                            // are allowed only as its first byte, and '-' is allowed anywhere
                            // after the first byte. For an escape that starts with an apostrophe,
                            // spaces and following letters are captured too, and ParseHex later
                            // separates them as trailing text.
                            if ((kc >= 'a' && kc <= 'z') ||
                                (kc >= 'A' && kc <= 'Z') ||
                                (kc >= '0' && kc <= '9') ||
                                (kc == '*' && pos.zynhifbx == start.zynhifbx) ||
                                (kc == '\'' && pos.zynhifbx == start.zynhifbx) ||
                                (kc == '~' && pos.zynhifbx == start.zynhifbx))
                            {
                                pos++;
                            }
                            else if (kc == '-' && pos.zynhifbx > start.zynhifbx)
                                pos++;
                            else if (kc == ' ' && start.zynhifby == '\'')
                                pos++;
                            else
                                break;
                        }

                        // A keyword cut off by pos.zynhifbv ends the whole parse with null.
                        if (pos.zynhifbv)
                            return null;

                        int nlen = pos - start;
                        item.Data = new byte[nlen];
                        Buffer.BlockCopy(start.zynhifbs, start.zynhifbx, item.Data, 0, nlen);

                        // Whitespace after a keyword is its delimiter and is consumed. When two
                        // spaces follow, only the first is eaten, so "\b  x" keeps " x" as text.
                        while (pos.zynhifby == 13 || pos.zynhifby == 10 || pos.zynhifby == 9 || pos.zynhifby == 32)
                        {
                            byte c = pos.zynhifby;
                            pos++;
                            if (c == 32 && pos.zynhifby == 32)
                                break;
                        }

                        // \binN is followed by N raw bytes. They are copied into a text item as is
                        // and skipped, so braces or backslashes inside binary data are never
                        // parsed.
                        if ((string.Compare(item.Value, 0, "bin", 0, "bin".Length, true) == 0) && item.KeywordValue > 0)
                        {
                            RTFItem binItem = new RTFItem();
                            binItem.type = iType.text;
                            binItem.Data = new byte[item.KeywordValue];
                            Buffer.BlockCopy(pos.zynhifbs, pos.zynhifbx, binItem.Data, 0, binItem.Data.Length);
                            rtfitems.Add(binItem);

                            pos += item.KeywordValue;
                        }
                    }
                }
            }

            return null;
        }
    }
