/*
 * Converts an RTF byte buffer to HTML. ParseDocument and ParseGroup first build a tree of group,
 * control-word and text tags. ToHtml then reads the ANSI code page, the font table and the color
 * table from the root group's children, removing the two table groups, and picks a renderer.
 * RenderHtml walks the tree with RenderGroup and RenderControlWords, which share currentStyle,
 * closeSpanTags, closeDivTag and codePage to turn formatting words into div and span markup. When
 * a fromhtml control word is present, RenderEncapsulatedHtml emits the embedded HTML instead,
 * while pictures become MIME attachments referenced by cid URLs.
 */
using System;
using System.Text;
using System.Collections;
using System.Globalization;

using IxneVexMail;

internal class RtfConverter
{
    /// <summary>
    /// Formatting in effect while rendering. BuildSpanTag writes it out as an inline style, and
    /// RenderGroup swaps in a fresh default instance after each nested group, so formatting set
    /// inside a group does not outlive it.
    /// </summary>
    private class RtfTextStyle
    {
        public RtfConverter.RtfFontInfo Font = new RtfConverter.RtfFontInfo();
        /// <summary>
        /// Point size; RenderControlWords sets it from the half-point \fs value, so \fs24 gives 12.
        /// </summary>
        public int FontSize = 12;
        public string Color = "#000000";
        public bool Bold = false;
        public bool Italic = false;
        public bool Underline = false;
        public bool Strike = false;
    }
    /// <summary>
    /// One font-table entry as ParseFontEntry reads it; GetFont matches Id, GetCodePage matches
    /// Charset and FontFamilyValue prints Name or Family.
    /// </summary>
    private class RtfFontInfo
    {
        /// <summary>
        /// Holds the whole control text such as "f0", not just the number, because GetFont compares
        /// it against the Text of \f control tags.
        /// </summary>
        public string Id = "f0";
        public string Name = "Arial";
        public string Family = "fnil";
        /// <summary>
        /// Whole control text such as "fcharset0", matched against the first column of
        /// charsetTable.
        /// </summary>
        public string Charset = "fcharset0";
        public int CodePage = 1251;
    }
    /// <summary>
    /// Ordered list of fonts in table order; the indexer casts the ArrayList element back, and an
    /// out-of-range index throws as ArrayList does.
    /// </summary>
    private class RtfFontTable
    {
        public void Add(RtfConverter.RtfFontInfo font)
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

        public RtfConverter.RtfFontInfo this[int index]
        {
            get { return fonts[index] as RtfConverter.RtfFontInfo; }
        }

        private ArrayList fonts = new ArrayList();
    }
    /// <summary>
    /// Group is a braced block with Children, Control is a backslash control word with its bytes in
    /// Data, Text is literal bytes between delimiters.
    /// </summary>
    private enum RtfTagType
    {
        Group = 0,
        Control = 1,
        Text = 2
    }
    /// <summary>
    /// Node of the parsed tree. For a control, Data holds the bytes after the backslash, e.g.
    /// "fs24" or "'e9"; for text, the literal bytes.
    /// </summary>
    private class RtfTag
    {
        public RtfConverter.RtfTagList Children = new RtfConverter.RtfTagList();
        /// <summary>
        /// Null for groups; for \binN payloads it holds raw binary bytes rather than text.
        /// </summary>
        public byte[] Data = null;
        public RtfConverter.RtfTagType Type = RtfConverter.RtfTagType.Control;
        private string name = null;
        private int parameter = 0;

        public RtfConverter.RtfTagType TagType
        {
            get { return this.Type; }
        }

        /// <summary>
        /// True for \'hh hex-escape controls, whose Data starts with an apostrophe.
        /// </summary>
        public bool IsHexEscape
        {
            get
            {
                if (this.Data == null)
                {
                    return false;
                }

                if (this.Data.Length == 0)
                {
                    return false;
                }

                return (this.Data[0] == '\'');
            }
        }

        /// <summary>
        /// Splits the control word at its first digit or minus sign and caches the result. "fs24"
        /// gives Name "fs" and Parameter 24, and "u-3" gives "u" and -3. A word with no digit, such
        /// as "pard" or "*", keeps Name "", which is why callers match parameterless words by Text
        /// and numbered ones by Name.
        /// </summary>
        public string Name
        {
            get
            {
                if (name != null)
                {
                    return name;
                }

                // Setting name before the checks means text tags and empty data are cached as ""
                // and never parsed again.
                name = "";
                if (this.Type == RtfTagType.Text)
                {
                    return name;
                }

                if (this.Data == null)
                {
                    return name;
                }

                if (this.Data.Length == 0)
                {
                    return name;
                }

                int nTextLen = this.Data.Length;
                for (int i = 0; i < nTextLen; i++)
                {
                    // The first byte that is a digit or '-' ends the name part.
                    if ((this.Data[i] < '0' || this.Data[i] > '9') && this.Data[i] != '-')
                    {
                        continue;
                    }

                    name = Encoding.ASCII.GetString(this.Data, 0, i);
                    try
                    {
                        // When the rest is not a whole number the exception is swallowed and the
                        // parameter stays 0.
                        string num = Encoding.ASCII.GetString(this.Data, i, this.Data.Length - i).Trim(';');
                        parameter = int.Parse(num);
                    }
                    catch
                    {
                    }

                    break;
                }

                return name;
            }
        }

        /// <summary>
        /// Reading Name fills parameter as a side effect, so this getter forces that parse before
        /// returning, e.g. "cf2" yields 2.
        /// </summary>
        public int Parameter
        {
            get
            {
                if (name == null)
                {
                    string tag = this.Name;
                }

                return this.parameter;
            }
        }

        /// <summary>
        /// For a group this is the first child's text, which is how group kinds such as "fonttbl",
        /// "colortbl" or "*" are recognised. Bytes are read as ASCII, so bytes above 127 become
        /// '?'.
        /// </summary>
        public string Text
        {
            get
            {
                if (this.Type == RtfTagType.Group && this.Children.Count > 0)
                {
                    return this.Children[0].Text;
                }

                if (this.Data != null)
                {
                    return Encoding.ASCII.GetString(this.Data, 0, this.Data.Length);
                }

                return "";
            }
        }

        public string GetText(int codePage, bool skipFirst)
        {
            if (this.Type == RtfTagType.Group && this.Children.Count > 0)
            {
                return this.Children[0].Text;
            }

            if (this.Data != null)
            {
                Encoding encoding = Encoding.GetEncoding(codePage);

                if ((skipFirst == true) && (Data.Length > 0))
                {
                    return encoding.GetString(this.Data, 1, Data.Length - 1);
                }

                return encoding.GetString(this.Data, 0, this.Data.Length);
            }

            return "";
        }

        /// <summary>
        /// Same decoding as the overload above, without dropping a leading byte.
        /// </summary>
        public string GetText(int codePage)
        {
            if (this.Type == RtfTagType.Group && this.Children.Count > 0)
            {
                return this.Children[0].Text;
            }

            if (this.Data != null)
            {
                return Encoding.GetEncoding(codePage).GetString(this.Data, 0, this.Data.Length);
            }

            return "";
        }
    }
    private class RtfTagList
    {
        public void Add(RtfConverter.RtfTag tag)
        {
            tags.Add(tag);
        }

        public void Clear()
        {
            tags.Clear();
        }

        public int Count
        {
            get { return tags.Count; }
        }

        public void RemoveAt(int index)
        {
            tags.RemoveAt(index);
        }

        public RtfConverter.RtfTag this[int index]
        {
            get { return tags[index] as RtfConverter.RtfTag; }
        }

        /// <summary>
        /// Case-insensitive match against whole Text, or -1 when nothing matches. Because a group's
        /// Text is its first child's text, a group starting with the searched word also matches.
        /// </summary>
        public int IndexOfText(string text)
        {
            int i;

            int count = Count;
            for (i = 0; i < count; i++)
            {
                RtfConverter.RtfTag tag = this[i];
                if (string.Compare(text, tag.Text, true) == 0)
                {
                    break;
                }
            }

            if (i >= count)
            {
                i = -1;
            }

            return i;
        }

        /// <summary>
        /// Returns the first tag whose Name matches case-insensitively, or null when none does.
        /// </summary>
        public RtfConverter.RtfTag FindByName(string name)
        {
            int i;

            int count = Count;
            for (i = 0; i < count; i++)
            {
                RtfConverter.RtfTag tag = this[i];
                if (string.Compare(name, tag.Name, true) == 0)
                {
                    break;
                }
            }

            if (i >= count)
            {
                return null;
            }

            return this[i];
        }

        private ArrayList tags = new ArrayList();
    }
    /// <summary>
    /// Looks for \deffN among the root's children and takes font "fN" as the default; the last such
    /// tag wins. It must run after the font table is filled, since GetFont returns the current
    /// defaultFont when the id is absent.
    /// </summary>
    private void FindDefaultFont()
    {
        RtfConverter.RtfTagList list = rootTag.Children;
        int count = list.Count;

        for (int i = 0; i < count; i++)
        {
            RtfConverter.RtfTag tag = list[i];
            if (string.Compare(tag.Name, "deff", true) == 0)
            {
                string tagname = String.Format("f{0}", tag.Parameter);
                defaultFont = GetFont(tagname);
            }
        }
    }

    /// <summary>
    /// Code page used to decode text and hex escapes; \ansicpg sets it first, and \f switches
    /// change it during rendering.
    /// </summary>
    private int codePage = 0;
    /// <summary>
    /// Maps fcharset control text to a code page number kept as a string; entries mapped to "0"
    /// make GetCodePage fall back to ansiCodePage.
    /// </summary>
    static string[,] charsetTable = new string[,]
    {
        { "fcharset0", "1252"},
        { "fcharset1", "0"},
        { "fcharset2", "0"},
        { "fcharset77","10000"},
        { "fcharset78","10001"},
        { "fcharset79","10003"},
        { "fcharset80","10008"},
        { "fcharset81","10002"},
        { "fcharset83","10005"},
        { "fcharset84","10004"},
        { "fcharset85","10006"},
        { "fcharset86","10081"},
        { "fcharset87","10021"},
        { "fcharset88","10029"},
        { "fcharset89","10007"},
        { "fcharset128","932"},
        { "fcharset129", "949"},
        { "fcharset130", "1361"},
        { "fcharset134", "936"},
        { "fcharset136", "950"},
        { "fcharset161","1253"},
        { "fcharset162","1254"},
        { "fcharset163","1258"},
        { "fcharset177", "1255"},
        { "fcharset178","1256"},
        { "fcharset186","1257"},
        { "fcharset204","1251"},
        { "fcharset222","874"},
        { "fcharset238", "1250"},
        { "fcharset254","437"},
        { "fcharset255","850"},
    };

    /// <summary>
    /// Linear, case-insensitive lookup of the font's Charset in charsetTable. If no row matches, or
    /// the row maps to "0", the result is ansiCodePage when one was read and 0 otherwise; e.g.
    /// Charset "fcharset2" finds "0" and so returns ansiCodePage.
    /// </summary>
    private int GetCodePage(RtfConverter.RtfFontInfo font)
    {
        int i = 0;
        int count;
        int j;
        for (j = 0, count = charsetTable.GetLength(0); j < count; j++)
        {
            if (string.Compare(font.Charset, charsetTable[j, 0], true) != 0)
            {
                continue;
            }
            i = int.Parse(charsetTable[j, 1]);
            break;
        }

        if (i == 0)
        {
            if (ansiCodePage != 0)
            {
                i = ansiCodePage;
            }
        }

        return i;
    }

    /// <summary>
    /// Top-level groups found by ParseDocument; ToHtml treats the first as the document root.
    /// </summary>
    private RtfConverter.RtfTagList tagList = new RtfConverter.RtfTagList();

    /// <summary>
    /// The order of steps matters. The code page is read before the tables. ParseFontTable and
    /// ParseColorTable remove their groups from the root so the renderers never print font names or
    /// color entries, and the fromhtml check picks the renderer. Input without any '{' gives an
    /// empty result.
    /// </summary>
    public string ToHtml(byte[] rtf)
    {
        ParseDocument(tagList, (ByteCursor)rtf);
        if (tagList.Count < 1)
        {
            return "";
        }

        // Only the first top-level group is converted; any later ones are ignored.
        rootTag = tagList[0];

        DetectAnsiCodePage();
        ParseFontTable();
        ParseColorTable();
        DetectFromHtml();

        if (isFromHtml == true)
        {
            return RenderEncapsulatedHtml();
        }

        return RenderHtml();
    }

    private RtfFontTable fontTable = new RtfFontTable();
    private ArrayList colorTable = new ArrayList();
    private RtfConverter.RtfTextStyle currentStyle = new RtfConverter.RtfTextStyle();
    /// <summary>
    /// One "&lt;/span&gt;" per span opened and not yet closed; it is flushed at paragraph or
    /// formatting changes and at the end of each group.
    /// </summary>
    private string closeSpanTags = "";
    /// <summary>
    /// Empty until the first div opens, then "&lt;/div&gt;\r\n", so each new paragraph closes the
    /// previous div and RenderHtml closes the last one.
    /// </summary>
    private string closeDivTag = "";
    private bool isFromHtml = false;
    /// <summary>
    /// Used when \deff names no known font and when GetFont finds no match; it starts as an Arial
    /// entry.
    /// </summary>
    private RtfConverter.RtfFontInfo defaultFont = new RtfFontInfo();
    private RtfConverter.RtfTag rootTag = null;
    /// <summary>
    /// Attachments created by RenderPicture in document order.
    /// </summary>
    private ArrayList attachments = new ArrayList();
    /// <summary>
    /// Builds a new array on every read, so changing it leaves the internal list unchanged.
    /// </summary>
    public IxneVexMail.Attachment[] Attachments
    {
        get
        {
            IxneVexMail.Attachment[] attrachments = new IxneVexMail.Attachment[attachments.Count];
            for (int i = 0; i < attachments.Count; i++)
            {
                attrachments[i] = attachments[i] as IxneVexMail.Attachment;
            }

            return attrachments;
        }
    }
    /// <summary>
    /// Value of \ansicpgN, or 0 when none was found before \deff; GetCodePage falls back to it.
    /// </summary>
    private int ansiCodePage = 0;

    /// <summary>
    /// Reads one font group's children such as [f0, fswiss, fcharset0, "Arial;"], which gives Id
    /// "f0", Family "fswiss", Charset "fcharset0" and Name "Arial". Lists with fewer than three
    /// tags are ignored, and nested groups inside the entry are neither control nor text, so they
    /// are skipped.
    /// </summary>
    private void ParseFontEntry(RtfConverter.RtfTagList list)
    {
        if (list.Count < 3)
        {
            return;
        }

        RtfConverter.RtfFontInfo font = new RtfConverter.RtfFontInfo();
        int index = 0;
        // If the first tag has an empty Name (for example "*"), the id is taken from the second
        // tag, which must itself carry a number.
        if (list[0].Name.Length == 0)
        {
            if (list[1].Name.Length == 0)
            {
                return;
            }

            index = 1;
        }

        font.Id = list[index].Text;
        font.Family = list[index + 1].Text;

        for (int i = index + 1; i < list.Count; i++)
        {
            RtfConverter.RtfTag tag = list[i];
            if (tag.TagType == RtfTagType.Control)
            {
                if (string.Compare(tag.Name, "fcharset", true) == 0)
                {
                    font.Charset = tag.Text;
                }
            }
            else if (tag.TagType == RtfTagType.Text)
            {
                // The last text tag wins, and its trailing ';' terminator is removed.
                font.Name = tag.GetText(0).TrimEnd(';');
            }
        }

        fontTable.Add(font);
    }

    /// <summary>
    /// Finds the first root child group whose Text starts with "fonttbl", parses each of its
    /// children as an entry and removes the group from the root. Only then does FindDefaultFont
    /// run, because it needs the filled table.
    /// </summary>
    private void ParseFontTable()
    {
        fontTable.Clear();
        RtfConverter.RtfTagList list = rootTag.Children;
        int count = list.Count;
        for (int i = 0; i < count; i++)
        {
            RtfConverter.RtfTag tag = list[i];
            if (tag.TagType != RtfTagType.Group)
            {
                continue;
            }

            // This overload compares only the first seven characters, ignoring case, so "fonttbl"
            // followed by other characters still matches.
            if (string.Compare(tag.Text, 0, "fonttbl", 0, "fonttbl".Length, true) == 0)
            {
                RtfConverter.RtfTagList fonts = tag.Children;
                int fontCount = fonts.Count;
                for (int j = 0; j < fontCount; j++)
                {
                    // The group's own "fonttbl" control has no children and so is skipped by the
                    // three-tag minimum; only nested font groups produce entries.
                    ParseFontEntry(fonts[j].Children);
                }

                // Removing the element shifts the list, but the break that follows means the stale
                // count is never used.
                list.RemoveAt(i);
                break;
            }
        }

        FindDefaultFont();
    }

    /// <summary>
    /// Case-insensitive match on Id such as "f1"; an empty table or an unknown id yields
    /// defaultFont.
    /// </summary>
    private RtfConverter.RtfFontInfo GetFont(string id)
    {
        int count = fontTable.Count;
        if (count <= 0)
        {
            return defaultFont;
        }

        int i;
        for (i = 0; i < count; i++)
        {
            RtfConverter.RtfFontInfo pCharsetInfo = fontTable[i];
            if (string.Compare(pCharsetInfo.Id, id, true) != 0)
            {
                continue;
            }
            return pCharsetInfo;
        }

        return defaultFont;
    }

    /// <summary>
    /// An index in range returns that entry and anything else returns entry 0, e.g. \cf5 with three
    /// colors gives entry 0; an empty table gives black.
    /// </summary>
    private string GetColor(int index)
    {
        int count = colorTable.Count;
        if (count <= 0)
        {
            return "#000000";
        }

        if (index >= 0 && index < count)
        {
            return colorTable[index] as string;
        }

        return colorTable[0] as string;
    }

    /// <summary>
    /// Collects \redN, \greenN and \blueN values until a tag whose Text ends in ';' closes an
    /// entry. Control words never include ';', so only text tags close entries. "{\colortbl
    /// ;\red255\green0\blue0;}" parses to [colortbl, ";", red255, green0, blue0, ";"], which yields
    /// "#000000" then "#ff0000".
    /// </summary>
    private void ParseColorEntries(RtfConverter.RtfTagList list)
    {
        int count = list.Count;
        int r = 0;
        int g = 0;
        int b = 0;

        for (int i = 0; i < count; i++)
        {
            RtfConverter.RtfTag tag = list[i];
            if (string.Compare(tag.Name, "red", true) == 0)
            {
                r = tag.Parameter;
            }
            else if (string.Compare(tag.Name, "green", true) == 0)
            {
                g = tag.Parameter;
            }
            else if (string.Compare(tag.Name, "blue", true) == 0)
            {
                b = tag.Parameter;
            }

            string sTag = tag.Text;
            if (sTag.Length <= 0)
            {
                continue;
            }

            if (sTag[sTag.Length - 1] != ';')
            {
                continue;
            }

            // Each component is written as lowercase hex, e.g. r=255, g=0, b=128 gives "#ff0080".
            string strColor = String.Format("#{0}{1}{2}", r.ToString("x2"), g.ToString("x2"), b.ToString("x2"));

            colorTable.Add(strColor);

            // Resetting means a component missing from the next entry counts as 0.
            r = g = b = 0;
        }
    }

    /// <summary>
    /// Same pattern as ParseFontTable: parse the first group starting with "colortbl", then remove
    /// it from the root so it is never rendered.
    /// </summary>
    private void ParseColorTable()
    {
        colorTable.Clear();
        int count = rootTag.Children.Count;
        for (int i = 0; i < count; i++)
        {
            RtfConverter.RtfTag tag = rootTag.Children[i];
            if (tag.TagType != RtfTagType.Group)
            {
                continue;
            }

            if (string.Compare(tag.Text, 0, "colortbl", 0, "colortbl".Length, true) == 0)
            {
                ParseColorEntries(tag.Children);
                rootTag.Children.RemoveAt(i);
                break;
            }
        }
    }

    /// <summary>
    /// Writes an opening span carrying every style property, not just the ones that changed. Strike
    /// takes the single text-decoration slot when set, so strike plus underline renders only as
    /// line-through.
    /// </summary>
    private string BuildSpanTag(RtfConverter.RtfTextStyle style)
    {
        int nFontSize = style.FontSize;
        string strColor = style.Color;

        StringBuilder tempbuilder = new StringBuilder();
        tempbuilder.Append("<span style=\"");
        tempbuilder.Append(String.Format("font-family: {0}; ", FontFamilyValue(style.Font)));
        tempbuilder.Append(String.Format("font-size: {0}pt; ", nFontSize));
        tempbuilder.Append(String.Format("color: {0};", strColor));
        tempbuilder.Append(String.Format("font-weight: {0};", (style.Bold == true) ? "bold" : "normal"));
        tempbuilder.Append(String.Format("font-style: {0};", (style.Italic == true) ? "italic" : "normal"));
        if (style.Strike != true)
        {
            tempbuilder.Append(String.Format("text-decoration: {0};", (style.Underline == true) ? "underline" : "none"));
        }
        else
        {
            tempbuilder.Append(String.Format("text-decoration: {0};", (style.Strike == true) ? "line-through" : "none"));
        }
        tempbuilder.Append("\" >");

        return tempbuilder.ToString();
    }

    /// <summary>
    /// Falls back to the family word (e.g. "fswiss") when the font has no name, removes semicolons
    /// and HTML-encodes the value before it goes into the quoted style attribute.
    /// </summary>
    private static string FontFamilyValue(RtfConverter.RtfFontInfo font)
    {
        string name = (font.Name.Length != 0) ? font.Name : font.Family;
        return System.Net.WebUtility.HtmlEncode(name.Replace(";", ""));
    }

    /// <summary>
    /// Handles a run of consecutive control tags starting at index and stops at the first
    /// non-control tag or hex escape. On return, index is one before that tag, so the caller's loop
    /// increment lands on it. beginstyle means a div's style attribute is still open; beginspan
    /// means the style changed but its span is not yet written. Several formatting words in one run
    /// therefore produce one span.
    /// </summary>
    private string RenderControlWords(RtfConverter.RtfTagList list, ref int index)
    {
        int count = list.Count;
        bool beginspan = false;
        bool beginstyle = false;
        // Added to closeSpanTags each time a span is written, keeping one closing tag per opened
        // span.
        string sControlTag = "</span>";

        StringBuilder builder = new StringBuilder();
        for (int i = index; i < count; i++)
        {
            RtfConverter.RtfTag tag = list[i];
            if (tag.TagType != RtfTagType.Control)
            {
                index = i;

                // One less because RenderGroup's for loop increments the index before visiting
                // that tag.
                index = index - 1;
                if (beginspan == true)
                {
                    // The pending span is written just before the text it styles.
                    builder.Append(BuildSpanTag(currentStyle));
                    beginspan = false;
                    closeSpanTags += sControlTag;
                }

                if (beginstyle == true)
                {
                    // Closes the div's attribute when the run ends directly after \pard or an
                    // alignment word.
                    builder.Append("\">");
                }

                return builder.ToString();
            }

            // Hex escapes end the run so RenderGroup can pass them to DecodeHexEscapes.
            if (string.Compare(tag.Text, 0, "'", 0, "'".Length, true) == 0)
            {
                index = i;

                index = index - 1;
                if (beginspan == true)
                {
                    builder.Append(BuildSpanTag(currentStyle));
                    beginspan = false;
                    closeSpanTags += sControlTag;
                }

                if (beginstyle == true)
                {
                    builder.Append("\">\r\n");
                }

                return builder.ToString();

            }

            // Words carrying a number (fs, f, cf) are matched by Name; parameterless words are
            // matched by whole Text, since their Name is "". Control words that match no branch
            // produce no output.
            string name = tag.Name;
            string text = tag.Text;

            // Closes every open span and, unless a div was already opened in this run, the
            // previous div too, then opens a new div whose style attribute stays open for
            // alignment words. For "\pard\qc\b Title" this gives <div style="text-align: center;
            // "> followed by a bold span before "Title".
            if (string.Compare(text, "pard", true) == 0)
            {
                builder.Append(closeSpanTags);
                closeSpanTags = "";

                if (beginstyle == false)
                {
                    builder.Append(closeDivTag);
                    builder.Append("\r\n<div style=\"");
                    beginstyle = true;

                    closeDivTag = "</div>\r\n";
                }
            }
            else if (string.Compare(text, "ql", true) == 0)
            {
                builder.Append(closeSpanTags);
                closeSpanTags = "";

                if (beginstyle == false)
                {
                    builder.Append(closeDivTag);
                    builder.Append("\r\n<div style=\"");
                    beginstyle = true;

                    closeDivTag = "</div>\r\n";
                }

                builder.Append("text-align: left; ");
            }
            else if (string.Compare(text, "qc", true) == 0)
            {
                builder.Append(closeSpanTags);
                closeSpanTags = "";

                if (beginstyle == false)
                {
                    builder.Append(closeDivTag);
                    builder.Append("\r\n<div style=\"");
                    beginstyle = true;

                    closeDivTag = "</div>\r\n";
                }

                builder.Append("text-align: center; ");
            }
            else if (string.Compare(text, "qr", true) == 0)
            {
                builder.Append(closeSpanTags);
                closeSpanTags = "";

                if (beginstyle == false)
                {
                    builder.Append(closeDivTag);
                    builder.Append("\r\n<div style=\"");
                    beginstyle = true;

                    closeDivTag = "</div>\r\n";
                }

                builder.Append("text-align: right; ");
            }
            else if (string.Compare(name, "fs", true) == 0)
            {
                // The div attribute must be closed before any span markup follows it.
                if (beginstyle == true)
                {
                    builder.Append("\">");
                    beginstyle = false;
                }

                // Only the first formatting word of a run flushes earlier spans; later ones just
                // change currentStyle.
                if (beginspan == false)
                {
                    builder.Append(closeSpanTags);
                    closeSpanTags = "";
                    beginspan = true;
                }

                int number = tag.Parameter;
                currentStyle.FontSize = number / 2;
            }
            else if (string.Compare(name, "f", true) == 0)
            {
                if (beginstyle == true)
                {
                    builder.Append("\">");
                    beginstyle = false;
                }

                if (beginspan == false)
                {
                    builder.Append(closeSpanTags);
                    closeSpanTags = "";
                    beginspan = true;
                }

                // The full text such as "f1" is the font key. The font's code page also becomes
                // the decoding code page for the text that follows.
                RtfConverter.RtfFontInfo info = this.GetFont(tag.Text);
                int charset = this.GetCodePage(info);
                codePage = charset;
                currentStyle.Font = info;
            }
            else if (string.Compare(name, "cf", true) == 0)
            {
                if (beginstyle == true)
                {
                    builder.Append("\">");
                    beginstyle = false;
                }

                if (beginspan == false)
                {
                    builder.Append(closeSpanTags);
                    closeSpanTags = "";
                    beginspan = true;
                }

                // The parameter indexes the color table; with the table traced above, \cf1 gives
                // "#ff0000".
                int colorIndex = tag.Parameter;
                string color = GetColor(colorIndex);
                currentStyle.Color = color;
            }
            else if (string.Compare(text, "b", true) == 0)
            {
                if (beginstyle == true)
                {
                    builder.Append("\">");
                    beginstyle = false;
                }

                if (beginspan == false)
                {
                    builder.Append(closeSpanTags);
                    closeSpanTags = "";
                    beginspan = true;
                }

                currentStyle.Bold = true;
            }
            else if (string.Compare(text, "b0", true) == 0)
            {
                if (beginstyle == true)
                {
                    builder.Append("\">");
                    beginstyle = false;
                }

                if (beginspan == false)
                {
                    builder.Append(closeSpanTags);
                    closeSpanTags = "";
                    beginspan = true;
                }

                currentStyle.Bold = false;
            }
            else if (string.Compare(text, "i", true) == 0)
            {
                if (beginstyle == true)
                {
                    builder.Append("\">");
                    beginstyle = false;
                }

                if (beginspan == false)
                {
                    builder.Append(closeSpanTags);
                    closeSpanTags = "";
                    beginspan = true;
                }

                currentStyle.Italic = true;
            }
            else if (string.Compare(text, "i0", true) == 0)
            {
                if (beginstyle == true)
                {
                    builder.Append("\">");
                    beginstyle = false;
                }

                if (beginspan == false)
                {
                    builder.Append(closeSpanTags);
                    closeSpanTags = "";
                    beginspan = true;
                }

                currentStyle.Italic = false;
            }
            else if (string.Compare(text, "ul", true) == 0)
            {
                if (beginstyle == true)
                {
                    builder.Append("\">");
                    beginstyle = false;
                }

                if (beginspan == false)
                {
                    builder.Append(closeSpanTags);
                    closeSpanTags = "";
                    beginspan = true;
                }

                currentStyle.Underline = true;
            }
            else if (string.Compare(text, "ulnone", true) == 0)
            {
                if (beginstyle == true)
                {
                    builder.Append("\">");
                    beginstyle = false;
                }

                if (beginspan == false)
                {
                    builder.Append(closeSpanTags);
                    closeSpanTags = "";
                    beginspan = true;
                }

                currentStyle.Underline = false;
            }
            else if (string.Compare(text, "strike", true) == 0)
            {
                if (beginstyle == true)
                {
                    builder.Append("\">");
                    beginstyle = false;
                }

                if (beginspan == false)
                {
                    builder.Append(closeSpanTags);
                    closeSpanTags = "";
                    beginspan = true;
                }

                currentStyle.Strike = true;
            }
            else if (string.Compare(text, "strike0", true) == 0)
            {
                if (beginstyle == true)
                {
                    builder.Append("\">");
                    beginstyle = false;
                }

                if (beginspan == false)
                {
                    builder.Append(closeSpanTags);
                    closeSpanTags = "";
                    beginspan = true;
                }

                currentStyle.Strike = false;
            }
            else if (string.Compare(text, "par", true) == 0 || string.Compare(text, "line", true) == 0)
            {
                if (beginstyle == true)
                {
                    builder.Append("\">");
                    beginstyle = false;
                }

                if (beginspan == true)
                {
                    builder.Append(BuildSpanTag(currentStyle));
                    beginspan = false;
                    closeSpanTags += sControlTag;
                }

                builder.Append("<br/>");
            }
            else if (string.Compare(text, "tab", true) == 0)
            {
                if (beginstyle == true)
                {
                    builder.Append("\">");
                    beginstyle = false;
                }

                if (beginspan == true)
                {
                    builder.Append(BuildSpanTag(currentStyle));
                    beginspan = false;
                    closeSpanTags += sControlTag;
                }

                // A tab becomes four non-breaking spaces.
                builder.Append("&nbsp;&nbsp;&nbsp;&nbsp;");
            }
            else if (string.Compare(text, "rdblquote", true) == 0)
            {
                if (beginstyle == true)
                {
                    builder.Append("\">");
                    beginstyle = false;
                }

                if (beginspan == true)
                {
                    builder.Append(BuildSpanTag(currentStyle));
                    beginspan = false;
                    closeSpanTags += sControlTag;
                }

                builder.Append("\"");
            }
        }

        // The run reached the end of the list: close any open attribute and write the pending
        // span. Setting index to count ends the caller's loop.
        if (beginstyle == true)
        {
            builder.Append("\">");
            beginstyle = false;
        }

        index = count;

        if (beginspan == true)
        {
            builder.Append(BuildSpanTag(currentStyle));
            beginspan = false;
            closeSpanTags += sControlTag;
        }

        return builder.ToString();
    }

    /// <summary>
    /// Locates the pict tag. If it is a control in this list, the list itself is searched; if it is
    /// a group starting with pict, its children are. The last text tag is taken as the payload.
    /// After \binN it is already raw bytes; otherwise it is hex digits.
    /// </summary>
    private byte[] GetPictureData(RtfConverter.RtfTagList list)
    {
        int index = list.IndexOfText("pict");
        if (index == -1)
        {
            return null;
        }

        RtfConverter.RtfTag pict = list[index];

        RtfConverter.RtfTagList children = (pict.TagType == RtfTagType.Control) ? list : pict.Children;

        RtfConverter.RtfTag tag = null;
        bool bin = false;
        for (int j = children.Count - 1; j >= 0; j--)
        {
            RtfConverter.RtfTag t = children[j];
            if (t.TagType != RtfTagType.Text)
            {
                continue;
            }

            tag = t;
            // ParseGroup stores \binN payloads as a text tag right after the bin control, so the
            // preceding tag identifies binary data.
            if (j > 0 && (string.Compare(children[j - 1].Name, "bin", true) == 0))
            {
                bin = true;
            }

            break;
        }

        if (tag == null)
        {
            return null;
        }

        if (bin)
        {
            return tag.Data;
        }

        // Hex text wraps across lines, so line breaks and spaces are removed before pairing
        // digits.
        String text = Encoding.UTF8.GetString(tag.Data, 0, tag.Data.Length).Replace("\r", "").Replace("\n", "").Replace(" ", "");
        return HexToBytes(text);
    }

    /// <summary>
    /// Converts pairs of hex digits into bytes, e.g. "0aff" gives {0x0a, 0xff}. An odd length
    /// returns null, and non-hex characters make byte.Parse throw.
    /// </summary>
    public static byte[] HexToBytes(string hex)
    {
        if ((hex.Length % 2) != 0)
        {
            return null;
        }

        byte[] data = new byte[hex.Length / 2];
        for (int i = 0; i < data.Length; i++)
        {
            string seg = hex.Substring(i * 2, 2);
            data[i] = byte.Parse(seg, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        return data;
    }

    /// <summary>
    /// Returns the extension for the first recognised format word, searching nested groups
    /// depending on depth, or "" when none is found. pngblip and jpegblip are matched by Text;
    /// dibitmap, wbitmap and wmetafile carry a number (e.g. "wmetafile8") and so are matched by
    /// Name.
    /// </summary>
    private string GetPictureExtension(RtfConverter.RtfTagList list)
    {
        string ext = "";
        for (int i = 0; i < list.Count; i++)
        {
            RtfConverter.RtfTag tag = list[i];
            if (tag.TagType == RtfTagType.Text)
            {
                continue;
            }

            string text = tag.Text;
            string name = tag.Name;
            if (string.Compare(text, "pngblip", true) == 0)
            {
                ext = ".png";
                break;
            }
            else if (string.Compare(text, "jpegblip", true) == 0)
            {
                ext = ".jpg";
                break;
            }
            else if (string.Compare(name, "dibitmap", true) == 0 || string.Compare(name, "wbitmap", true) == 0)
            {
                ext = ".bmp";
                break;
            }
            else if (string.Compare(name, "wmetafile", true) == 0)
            {
                ext = ".wmf";
                break;
            }

            if (tag.TagType != RtfTagType.Group)
            {
                continue;
            }

            // A nested group only ends the search when it yields an extension; otherwise scanning
            // continues with the next sibling.
            ext = GetPictureExtension(tag.Children);
            if (ext.Length <= 0)
            {
                continue;
            }

            break;
        }

        return ext;
    }

    /// <summary>
    /// Yields nothing for groups containing nonshppict, for unknown formats or when no data is
    /// found. Otherwise it stores the image as an attachment and returns an img tag pointing at its
    /// Content-ID.
    /// </summary>
    private string RenderPicture(RtfConverter.RtfTagList list)
    {
        if (list.IndexOfText("nonshppict") != -1)
        {
            return "";
        }

        string fileExt = GetPictureExtension(list);
        if (fileExt.Length == 0)
        {
            return "";
        }

        byte[] data = GetPictureData(list);
        if (data == null)
        {
            return "";
        }

        IxneVexMail.Attachment attachment = this.CreateAttachment(fileExt, data);
        String html = String.Format("<img src=\"cid:{0}\" />", attachment.ContentID);

        attachments.Add(attachment);
        return html;
    }

    /// <summary>
    /// Builds a complete MIME part in one buffer: headers, a blank line, then the image as base64
    /// in 76-character lines. A fresh GUID in "D" format serves as both the Content-ID and the file
    /// name stem. Empty picture data is replaced with a CRLF so the body is not empty.
    /// </summary>
    private IxneVexMail.Attachment CreateAttachment(string extension, byte[] data)
    {
        System.Guid g = System.Guid.NewGuid();
        string contentId = g.ToString("D");
        string name = string.Format("{0}{1}", contentId, extension);

        string newName = MimeHelper.EncodeHeader(name, "utf-8", IxneVexMail.HeaderEncodingType.EncodingAuto);
        if (data.Length == 0)
        {
            data = new byte[] { 13, 10 };
        }

        string mime = MimeHelper.GetContentType(name);

        // The content type derived from a .wmf name is replaced with "image/wmf".
        if (string.Compare(mime, "application/x-msmetafile", true) == 0)
        {
            mime = "image/wmf";
        }

        string header = String.Format("Content-Type: {0};\r\n\tname=\"{1}\"\r\n", mime, newName);

        header += "Content-Transfer-Encoding: base64\r\n";

        // The double CRLF ends the header block and separates it from the base64 body.
        header += String.Format("Content-ID: <{0}>\r\n\r\n", contentId);

        byte[] dataEncoded = MimeHelper.EncodeBase64(data, 76, "\r\n");
        byte[] headerData = System.Text.Encoding.UTF8.GetBytes(header);
        byte[] attachmentData = new byte[(headerData.Length + dataEncoded.Length)];

        System.Buffer.BlockCopy(headerData, 0, attachmentData, 0, headerData.Length);
        System.Buffer.BlockCopy(dataEncoded, 0, attachmentData, headerData.Length, dataEncoded.Length);

        IxneVexMail.Attachment attachment = new IxneVexMail.Attachment();
        // The attachment covers the whole buffer from offset 0, and its header collection is
        // parsed from the header bytes alone.
        attachment.m_data = attachmentData;
        attachment.m_index = 0;
        attachment.m_len = attachmentData.Length;
        attachment.m_headerCollection = ParseHeaders(headerData, 0);

        return attachment;
    }

    /// <summary>
    /// Parses "Name: value" lines from the header bytes starting at offset, limited to the header
    /// end found by FindHeaderEnd and capped at 0x100000 bytes (1 MiB). Lines starting with a space
    /// or tab continue the previous header. In CreateAttachment's header, the tab-indented name=
    /// line therefore stays part of Content-Type.
    /// </summary>
    private IxneVexMail.HeaderCollection ParseHeaders(byte[] data, int offset)
    {
        IxneVexMail.HeaderCollection headerCol = new IxneVexMail.HeaderCollection();
        ByteCursor item = (ByteCursor)data;
        item += offset;

        const int MAX_HEADER_LENGTH = 0x100000;
        int max = MAX_HEADER_LENGTH;

        ByteCursor node = item.FindHeaderEnd();

        if (node != null)
        {
            int len = node - item;
            if (len >= max)
                len = max;

            byte[] headerBytes = new byte[len];
            Buffer.BlockCopy(data, item.Offset, headerBytes, 0, len);
            item = (ByteCursor)headerBytes;
        }

        if (item.Length > max)
        {
            byte[] headerBytes = new byte[max];
            Buffer.BlockCopy(item.Buffer, item.Offset, headerBytes, 0, max);
            item = (ByteCursor)headerBytes;
        }

        // next marks the start of the header being collected, while node walks ahead line by line.
        ByteCursor next = item.Clone();
        node = next.Clone();
        while ((node = node.NextLine()) != null)
        {
            if (node.Current == 32 || node.Current == 9) //Another header continues on the next line
            {
                continue;
            }

            // The bytes from next up to the new line start form one header, with surrounding
            // whitespace trimmed.
            string header = next.GetString(node - next).Trim("\r\n \t".ToCharArray());
            int i = header.IndexOf(":");
            // Lines without a colon, or starting with one, are dropped.
            if (header.Length > 0 && i > 0)
            {
                IxneVexMail.HeaderItem pHeader = new IxneVexMail.HeaderItem(header);
                headerCol.Add(pHeader);
            }

            next = node;
        }

        // The text after the last line start is the final header, and it is added here because the
        // loop only adds a header when it finds the next line.
        if (next != null)
        {
            string header = next.ToString().Trim("\r\n \t".ToCharArray());
            int i = header.IndexOf(":");
            if (header.Length > 0 && i > 0)
            {
                IxneVexMail.HeaderItem pHeader = new IxneVexMail.HeaderItem(header);
                headerCol.Add(pHeader);
            }
        }

        return headerCol;
    }

    /// <summary>
    /// Skips leading "*" tags and reports whether the first other tag is exactly pict or shppict
    /// (case-sensitive); e.g. {\*\shppict{\pict...}} is a picture group.
    /// </summary>
    private bool IsPictureGroup(RtfConverter.RtfTagList list)
    {
        int i = 0;
        int count = list.Count;
        while (i < count)
        {
            RtfConverter.RtfTag tag = list[i++];
            if (string.Compare(tag.Text, "*", false) == 0)
            {
                continue;
            }

            if (string.Compare(tag.Text, "pict", false) == 0 ||
                string.Compare(tag.Text, "shppict", false) == 0)
            {
                return true;
            }

            break;

        }

        return false;
    }

    /// <summary>
    /// Detects {\nonshppict ...} groups, optionally after "*" tags; RenderGroup renders nothing for
    /// them.
    /// </summary>
    private bool IsNonShapePictureGroup(RtfConverter.RtfTagList list)
    {
        int i = 0;
        int count = list.Count;
        while (i < count)
        {
            RtfConverter.RtfTag tag = list[i++];
            if (string.Compare(tag.Text, "*", false) == 0)
            {
                continue;
            }

            if (string.Compare(tag.Text, "nonshppict", false) == 0)
            {
                return true;
            }

            break;

        }

        return false;
    }

    /// <summary>
    /// Renders one group's children in order. Picture groups go to RenderPicture, and nonshppict
    /// groups are dropped. Groups with more than one tag that start with \* are skipped unless the
    /// next word is htmltag, and stylesheet, info and pict groups are skipped too. Any spans still
    /// open are closed when the group ends.
    /// </summary>
    private string RenderGroup(RtfConverter.RtfTagList list)
    {
        if (IsPictureGroup(list))
        {
            return RenderPicture(list);
        }

        if (IsNonShapePictureGroup(list))
        {
            return "";
        }

        StringBuilder builder = new StringBuilder();
        int count = list.Count;
        if (count > 1)
        {
            RtfConverter.RtfTag first = list[0];
            if (first.TagType == RtfTagType.Control)
            {
                if (string.Compare(first.Text, "*", true) == 0)
                {
                    // mhtmltag is rejected here before the htmltag test, so only \*\htmltag groups
                    // pass.
                    if (string.Compare(list[1].Name, "mhtmltag", true) == 0)
                    {
                        return builder.ToString();
                    }

                    if (string.Compare(list[1].Name, "htmltag", true) != 0)
                    {
                        return builder.ToString();
                    }
                }

                if (string.Compare(first.Text, "stylesheet", true) == 0)
                {
                    return builder.ToString();
                }

                if (string.Compare(first.Text, "info", true) == 0)
                {
                    return builder.ToString();
                }

                if (string.Compare(first.Text, "pict", true) == 0)
                {
                    return builder.ToString();
                }
            }
        }

        for (int i = 0; i < count; i++)
        {
            RtfConverter.RtfTag tag = list[i];
            RtfTagType tagType = tag.TagType;

            if (tagType == RtfTagType.Control)
            {
                if (string.Compare(tag.Text, 0, "'", 0, "'".Length, true) == 0)
                {
                    // DecodeHexEscapes consumes the whole run of escapes and moves i to its end;
                    // the decoded text is HTML-encoded like other text.
                    builder.Append(System.Net.WebUtility.HtmlEncode(DecodeHexEscapes(list, ref i)));
                    continue;
                }
                else
                {
                    // RenderControlWords moves i to the last control it consumed.
                    builder.Append(RenderControlWords(list, ref i));
                }
            }
            else if (tagType == RtfTagType.Text)
            {
                // Literal text is decoded in the code page set by \ansicpg or the latest \f, then
                // HTML-encoded.
                builder.Append(System.Net.WebUtility.HtmlEncode(tag.GetText(codePage)));
            }
            else if (tagType == RtfTagType.Group)
            {
                builder.Append(RenderGroup(tag.Children));

                // Formatting set inside the nested group ends with it. The enclosing group
                // continues with default formatting, not the formatting it had before.
                currentStyle = new RtfTextStyle();
            }
        }

        builder.Append(closeSpanTags);
        closeSpanTags = "";

        return builder.ToString();
    }

    /// <summary>
    /// Wraps the rendered root group in a UTF-8 HTML document whose body uses the default font at
    /// 12pt, and appends closeDivTag to close the last open div.
    /// </summary>
    private string RenderHtml()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append("<!doctype html>\r\n");
        builder.Append("<html><head>\r\n");
        builder.Append("<meta http-equiv=\"content-type\" content=\"text/html; charset=utf-8\" />\r\n");
        builder.Append("</head>\r\n");
        RtfConverter.RtfFontInfo charsetInfo = defaultFont;
        builder.Append(String.Format("<body style=\"font-family: {0};font-size:12pt;\" >", FontFamilyValue(charsetInfo)));

        builder.Append(RenderGroup(rootTag.Children));
        builder.Append(this.closeDivTag);
        builder.Append("</body>\r\n</html>\r\n");
        return builder.ToString();
    }

    /// <summary>
    /// Returns only what RenderHtmlGroup emits, adding no document markup; the local flag is the
    /// \htmlrtf state shared across the recursion.
    /// </summary>
    private string RenderEncapsulatedHtml()
    {
        StringBuilder builder = new StringBuilder();

        bool beginstyle = false;

        builder.Append(RenderHtmlGroup(rootTag.Children, ref beginstyle));

        return builder.ToString();
    }

    private string ControlWordToText(RtfConverter.RtfTag tag)
    {
        string code = "";
        string name = tag.Text;

        if ((string.Compare(name, "par", true) == 0) ||
            (string.Compare(name, "line", true) == 0))
        {
            code = "\r\n";
        }
        else if (string.Compare(name, "tab", true) == 0)
        {
            code = "\t";
        }
        else if (string.Compare(name, "~", true) == 0)
        {
            code = "&nbsp;";
        }
        else if (string.Compare(tag.Name, "f", true) == 0)
        {
            RtfConverter.RtfFontInfo charsetInfo = GetFont(tag.Text);
            codePage = GetCodePage(charsetInfo);
            if (codePage == 42)
            {
                codePage = GetCodePage(charsetInfo);
            }
        }
        else if (string.Compare(tag.Name, "u", true) == 0)
        {
            try
            {
                char chr = Convert.ToChar(tag.Parameter < 0 ? tag.Parameter + 65536 : tag.Parameter);
                code += chr;
            }
            catch
            {
            }
        }

        return code;
    }

    /// <summary>
    /// Gathers consecutive \'hh escapes into one hex string and decodes all the bytes together in
    /// the current code page, so a character spread over several escapes comes out whole.
    /// "\'82\'a0" gives "82a0", decoded as two bytes at once. Characters after the two hex digits
    /// in a tag ("'e9t" gives "t") are appended after the decoded text and end the run.
    /// </summary>
    private string DecodeHexEscapes(RtfConverter.RtfTagList list, ref int index)
    {
        int i;

        int count = list.Count;
        string hexEscape = "";
        string result = "";

        StringBuilder builder = new StringBuilder();

        for (i = index; i < count; i++)
        {
            RtfConverter.RtfTag tag = list[i];
            if (tag.TagType != RtfTagType.Control)
            {
                // A non-control tag ends the run; index is set one before it so the caller's
                // increment visits it.
                index = i;

                index = index - 1;
                break;
            }

            string sName = tag.Text;
            if (string.Compare(sName, 0, "'", 0, "'".Length, true) != 0)
            {
                index = i;

                index = index - 1;
                break;
            }

            // A tag shorter than three characters cannot hold two hex digits, so it is kept as
            // literal text and ends the run.
            if (sName.Length < 3)
            {
                index = i;
                hexEscape = sName;
                index = index + 1;

                break;
            }

            builder.Append(sName.Substring(1, 2));
            if (sName.Length > 3)
            {
                index = i;

                hexEscape = sName.Substring(3);
                break;
            }
        }

        // The run reached the end of the list, so index becomes the last position and the caller's
        // loop then ends.
        if (i >= count)
        {
            index = count - 1;
        }

        string hex;
        byte[] data;
        if (builder.Length > 0)
        {
            hex = builder.ToString();
            data = new byte[builder.Length / 2];
            for (int k = 0; k < data.Length; k++)
            {
                data[k] = byte.Parse(hex.Substring(k * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }

            result = System.Text.Encoding.GetEncoding(codePage).GetString(data, 0, data.Length);
        }

        result = result + hexEscape;

        return result;
    }

    private string RenderHtmlGroup(RtfConverter.RtfTagList list, ref bool inHtmlRtf)
    {
        int n = codePage;
        StringBuilder builder = new StringBuilder();

        bool found = false;

        int count = list.Count;
        if (count > 1)
        {
            RtfConverter.RtfTag tag1 = list[0];
            // A group starting with \* is kept only when the next word is htmltag; other \*
            // destinations produce nothing.
            if ((string.Compare(tag1.Text, "*", true) == 0) &&
                (tag1.TagType == RtfTagType.Control))
            {
                string type = list[1].Name;
                if (string.Compare(type, "htmltag", true) != 0)
                {
                    return builder.ToString();
                }
            }
        }

        for (int i = 0; i < count; i++)
        {
            RtfConverter.RtfTag tag = list[i];
            RtfTagType tagType = tag.TagType;

            if (tagType == RtfTagType.Control)
            {
                bool skipFallback = found;
                found = false;

                if (string.Compare(tag.Text, "htmlrtf", true) == 0 ||
                    string.Compare(tag.Text, "htmlrtf1", true) == 0)
                {
                    inHtmlRtf = true;
                }
                else if (string.Compare(tag.Text, "htmlrtf0", true) == 0)
                {
                    inHtmlRtf = false;
                }

                if (string.Compare(tag.Text, 0, "'", 0, "'".Length, true) == 0)
                {
                    if (inHtmlRtf == true)
                    {
                        // Escapes inside an \htmlrtf block are not rendered
                        continue;
                    }

                    if (skipFallback == true)
                    {
                        if (tag.Text.Length > 3)
                        {
                            builder.Append(tag.Text.Substring(3));
                        }

                        continue;
                    }

                    builder.Append(DecodeHexEscapes(list, ref i));
                    continue;
                }

                if (inHtmlRtf != true)
                {
                    builder.Append(ControlWordToText(tag));
                    found = (string.Compare(tag.Name, "u", true) == 0);
                }

                if (inHtmlRtf == false && string.Compare(tag.Name, "f", true) == 0)
                {
                    RtfConverter.RtfFontInfo charsetInfo = this.GetFont(tag.Text);
                    int charset = this.GetCodePage(charsetInfo);
                    codePage = charset;

                    if (codePage == 42)
                    {
                        codePage = this.GetCodePage(charsetInfo);
                    }
                }
            }
            else if (tagType == RtfTagType.Text)
            {
                if (inHtmlRtf != true)
                {
                    builder.Append(tag.GetText(codePage, found));
                }

                found = false;
            }
            else if (tagType == RtfTagType.Group)
            {
                builder.Append(RenderHtmlGroup(tag.Children, ref inHtmlRtf));
                // Restores the code page in effect when this group began.
                codePage = n;

                found = false;
            }
        }

        return builder.ToString();
    }

    /// <summary>
    /// Checks only the first 64 root children, for a control whose text starts with "fromhtml"
    /// (e.g. "fromhtml1").
    /// </summary>
    private void DetectFromHtml()
    {
        int count = rootTag.Children.Count;
        for (int i = 0; i < count && i < 64; i++)
        {
            RtfConverter.RtfTag tag = rootTag.Children[i];
            if (tag.TagType != RtfTagType.Control)
            {
                continue;
            }

            if (string.Compare(tag.Text, 0, "fromhtml", 0, "fromhtml".Length, true) == 0)
            {
                isFromHtml = true;
                return;
            }
        }
    }

    /// <summary>
    /// Scans root controls up to the first one starting with "deff". "ansicpg1252" sets both
    /// codePage and ansiCodePage to 1252. A missing or non-numeric number makes int.Parse throw.
    /// </summary>
    private void DetectAnsiCodePage()
    {
        int count = rootTag.Children.Count;
        for (int i = 0; i < count; i++)
        {
            RtfConverter.RtfTag tag = rootTag.Children[i];
            if (tag.TagType != RtfTagType.Control)
            {
                continue;
            }

            string sValue = tag.Text;

            if (string.Compare(sValue, 0, "deff", 0, "deff".Length, true) == 0)
            {
                break;
            }

            if (string.Compare(sValue, 0, "ansicpg", 0, "ansicpg".Length, true) == 0)
            {
                codePage = int.Parse(sValue.Substring("ansicpg".Length));
                ansiCodePage = codePage;
                return;
            }
        }
    }

    /// <summary>
    /// Each '{' found at top level starts a group. ParseGroup returns the position after its
    /// matching '}', and the search resumes there; a null result (unterminated group) stops
    /// parsing. Bytes outside braces are ignored.
    /// </summary>
    private void ParseDocument(RtfConverter.RtfTagList list, ByteCursor data)
    {
        ByteCursor rtfitem = data.Clone();
        ByteCursor node = null;
        for (; (node = rtfitem.Find('{')) != null; rtfitem = node.Clone())
        {
            RtfConverter.RtfTag tag = new RtfTag();
            tag.Type = RtfTagType.Group;
            list.Add(tag);

            // Steps past the opening brace before parsing the group's content.
            node++;
            node = ParseGroup(tag.Children, node);
            if (node == null)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Parses from just inside a group up to its closing brace and returns the position after that
    /// brace, or null when the data ends first. The bytes between each pair of delimiters become a
    /// text tag, with CR and LF trimmed from both ends, so "\r\nHello\r\n" stores "Hello". '{'
    /// recurses, and a backslash starts a control word or an escaped symbol.
    /// </summary>
    private ByteCursor ParseGroup(RtfConverter.RtfTagList list, ByteCursor data)
    {
        ByteCursor rtfitem = data.Clone();
        ByteCursor node = null;
        byte[] fbegin = new byte[] { (byte)'\\', (byte)'{', (byte)'}' };

        for (; (node = rtfitem.FindAny(fbegin)) != null; rtfitem = node.Clone())
        {
            ByteCursor textPos = rtfitem.Clone();
            // Leading CR and LF are skipped because RTF line breaks in the source are not content.
            while (textPos < node)
            {
                if (textPos.Current != '\r' && textPos.Current != '\n')
                {
                    break;
                }

                textPos++;
            }

            ByteCursor textEnd = node.Clone();
            // Walks back from the byte before the delimiter over trailing CR and LF.
            if (textEnd > textPos)
            {
                textEnd--;
                while ((textEnd > textPos))
                {
                    if (textEnd.Current != '\r')
                    {
                        if (textEnd.Current != '\n')
                        {
                            break;
                        }

                        textEnd--;
                        continue;
                    }

                    textEnd--;
                }

                // Moves back onto the last kept byte's successor so textEnd is an exclusive end.
                textEnd++;
            }

            // Store text inside tag
            int nSize = textEnd - textPos;
            if (nSize > 0)
            {
                RtfTag textTag = new RtfTag();
                textTag.Type = RtfTagType.Text;
                textTag.Data = new byte[nSize];
                System.Buffer.BlockCopy(textPos.Buffer, textPos.Offset, textTag.Data, 0, nSize);

                list.Add(textTag);
            }

            if (node.Current == '{')
            {
                RtfTag newTag = new RtfTag();
                newTag.Type = RtfTagType.Group;
                list.Add(newTag);

                node++;
                if ((node = ParseGroup(newTag.Children, node)) == null)
                {
                    return null;
                }

                continue;
            }
            else if (node.Current == '}')
            {
                node++;
                return node;
            }
            else if (node.Current == '\\')
            {
                RtfTag newTag = new RtfTag();
                newTag.Type = RtfTagType.Control;

                list.Add(newTag);
                node++;

                // if the tag is "\{" or "\}" or "\\"
                if (node.Current == '{' || node.Current == '\\' || node.Current == '}')
                {
                    newTag.Type = RtfTagType.Text;
                    newTag.Data = new byte[1];
                    newTag.Data[0] = node.Current;
                    node++;
                }
                else
                {
                    ByteCursor start = node.Clone();
                    node = start.Clone();

                    // find the end of control word
                    while (!node.IsEnd)
                    {
                        byte ch = node.Current;
                        // Letters and digits continue the word; '*', '\'' and '~' are accepted
                        // only as its first byte. Thus "\fs24 " gives "fs24", "\*" gives "*" and
                        // "\'e9" gives "'e9".
                        if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9') ||
                            (ch == '*' && node.Offset == start.Offset) ||
                            (ch == '\'' && node.Offset == start.Offset) ||
                            (ch == '~' && node.Offset == start.Offset))
                        {
                            node++;
                        }
                        else if (ch == '-' && node.Offset > start.Offset)
                        {
                            node++;
                        }
                        else if (ch == ' ' && start.Current == '\'')
                        {
                            node++;
                        }
                        else
                        {
                            break;
                        }
                    }

                    // A control word that runs to the end of the buffer abandons the parse, and
                    // the null passes up through every caller.
                    if (node.IsEnd)
                    {
                        return null;
                    }

                    int len = node - start;
                    newTag.Data = new byte[len];
                    System.Buffer.BlockCopy(start.Buffer, start.Offset, newTag.Data, 0, len);

                    // Skip space node after the control word.
                    while (node.Current == '\r' ||
                        node.Current == '\n' ||
                        node.Current == '\t' ||
                        node.Current == ' ')
                    {
                        byte bCh = node.Current;
                        node++;

                        // A space followed by another space stops the skip, so the second space
                        // survives as text.
                        if (bCh == (byte)' ' && node.Current == (byte)' ')
                        {
                            break;
                        }
                    }

                    // For \binN with N above 0, the next N bytes are copied as a raw text tag and
                    // skipped. Braces or backslashes inside binary data are therefore never
                    // parsed.
                    if ((string.Compare(newTag.Text, 0, "bin", 0, "bin".Length, true) == 0) && newTag.Parameter > 0)
                    {
                        RtfConverter.RtfTag binTag = new RtfConverter.RtfTag();
                        binTag.Type = RtfTagType.Text;
                        binTag.Data = new byte[newTag.Parameter];
                        System.Buffer.BlockCopy(node.Buffer, node.Offset, binTag.Data, 0, binTag.Data.Length);
                        list.Add(binTag);

                        node += newTag.Parameter;
                    }
                }
            }
        }

        // No delimiter remains before the end, so the group is unterminated.
        return null;
    }

    public RtfConverter()
    {
    }
}
