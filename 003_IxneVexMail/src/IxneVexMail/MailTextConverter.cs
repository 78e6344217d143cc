/*
 * Decodes mail header text held as bytes. It handles MIME encoded words of the form
 * =?charset?encoding?text?= and, when multi-decoding is on, a header value followed by
 * ';'-separated name=value parameters, including parameters split into numbered name*N parts with
 * %XX escapes. The first read of the value or a parameter makes ExtractAttributes split the source
 * once and cache the value and a case-insensitive parameter list. Convert and GetParameter pass
 * text to DecodeText, which joins the lines, cuts them into plain and encoded pieces, decodes each
 * piece and turns byte runs into strings. Encodings resolved along the way are kept in fields, so
 * they carry over between calls, and CodePage reports the last charset name that resolved.
 */
using System;
using System.Text;
using System.Collections.Generic;


namespace IxneVexMail
{
	internal class MailTextConverter
	{
        /// <summary>
        /// When false, the whole source is treated as one value and no parameters are parsed.
        /// </summary>
        private bool m_bMultiDecode = false;

        /// <summary>
        /// Stays null until ExtractAttributes first runs; the null check there makes parsing happen
        /// only once per instance.
        /// </summary>
        private SortedList<String, ByteString> m_lstParam = null;
        private ByteString m_strSource = null;
        /// <summary>
        /// The header value before the first ';'. It stays null if the first segment already
        /// contains '=', and then Convert returns an empty string.
        /// </summary>
        private ByteString m_strToDecode = null;

        private String m_strEncoding = "utf-8";
        private String m_strCodePage = "utf-8";
        /// <summary>
        /// Charset used for encoded-word runs and for plain pieces. It is changed by DecodeString,
        /// AccumulateText and the Charset setter.
        /// </summary>
        private Encoding m_currentEnc = Encoding.UTF8;
        /// <summary>
        /// Charset used for extended (name*N) parameter values. It is set from the first part's
        /// charset'language' prefix and then reused for the later parts.
        /// </summary>
        private Encoding m_nextEnc = Encoding.UTF8;

		public MailTextConverter(byte[] src, bool multiDecode)
		{
            m_bMultiDecode = multiDecode;
            this.m_strSource = new ByteString(src);
		}

        public MailTextConverter(byte[] src, int offset, int count, bool multiDecode)
        {
            m_bMultiDecode = multiDecode;
            this.m_strSource = new ByteString(src, offset, count);
        }

        public MailTextConverter(String src, bool multiDecode)
        {
            m_bMultiDecode = multiDecode;
            this.m_strSource = (ByteString)src;
        }

        /// <summary>
        /// The text is first turned into bytes with the given charset. If that charset name cannot
        /// be resolved, the exception is swallowed and UTF-8 is used. "utf-8" in any letter case
        /// skips the lookup.
        /// </summary>
        public MailTextConverter(String src, String charset, bool multiDecode)
        {
            m_bMultiDecode = multiDecode;
            Encoding enc = Encoding.UTF8;
            try
            {
                if (String.Compare(charset, "utf-8", true) != 0)
                    enc = Encoding.GetEncoding(charset);
            }
            catch { }

            this.m_strSource = new ByteString(src, enc);
        }

        /// <summary>
        /// Splits on ';' with quotes respected. The first segment counts as the value only when it
        /// has no unquoted '='. For example, attachment; filename="a b.txt" gives the value
        /// attachment and the parameter filename = a b.txt with its quotes removed.
        /// </summary>
        private void ExtractAttributes()
        {
            if (m_lstParam != null)
                return;

            m_lstParam = new SortedList<String, ByteString>(StringComparer.OrdinalIgnoreCase);

            if (m_bMultiDecode == false)
            {
                this.m_strToDecode = this.m_strSource;
                return;
            }

            ByteString[] ss = m_strSource.SplitQuoted((byte)';', true);
            for (int i = 0; i < ss.Length; i++)
            {
                ByteString s = ss[i];

                // Only index 0 can become the value, so a later segment without '=' is dropped by
                // the IndexOf check below.
                if (i == 0 && s.SplitQuoted((byte)'=', true).Length < 2)
                {
                    this.m_strToDecode = s;
                    continue;
                }

                int pos = s.IndexOf((byte)'=');
                if (pos == -1)
                    continue;

                String name = s.Substring(0, pos).Trim().ToString();

                if (name.Length == 0)
                    continue;

                ByteString value = s.Substring(pos + 1).Trim().Unquote();

                // Keys compare ignoring case, so "Name" and "name" count as the same key and the
                // later one is ignored.
                if (m_lstParam.ContainsKey(name))
                    continue;//just take the first one

                m_lstParam.Add(name, value);
            }
        }

        public ByteString Source
        {
            get { return m_strSource; }
        }

        /// <summary>
        /// Convert the encoded text data
        /// </summary>
        /// <returns>converted text</returns>
        public String Convert()
        {
            ByteString value = GetValue();
            return value == null ? String.Empty : DecodeText(value);
		}

        public ByteString GetValue()
        {
            ExtractAttributes();
            return m_strToDecode;
        }

        /// <summary>
        /// An exact key match is decoded as encoded-word text. Otherwise the name*N parts are
        /// gathered and percent-decoded. If neither exists, the result is an empty string.
        /// </summary>
        public String GetParameter(String name)
        {
            ExtractAttributes();
            if (m_lstParam.ContainsKey(name))
                return DecodeText(m_lstParam[name]);

            return DecodeExtendedParameter(name);
        }

        /// <summary>
        /// Returns stored bytes without any decoding. For split parameters it concatenates the raw
        /// parts, including any charset'language' prefix and % escapes.
        /// </summary>
        public ByteString GetRawParameter(String name)
        {
            ExtractAttributes();
            if (m_lstParam.ContainsKey(name))
                return m_lstParam[name];

            return CombineExtendedParameter(name);
        }

        public String Charset
        {
            get { return m_strEncoding; }
            // Both encodings and both names change together. If the name cannot be resolved, the
            // exception is swallowed and all four fields keep their previous values.
            set
            {
                try
                {
                    m_currentEnc = Encoding.GetEncoding(value);
                    m_nextEnc = Encoding.GetEncoding(value);
                    m_strEncoding = value;
                    m_strCodePage = value;
                }
                catch { }
            }
        }

        public String CodePage
        {
            get { return m_strCodePage; }
        }

        /// <summary>
        /// Runs of adjacent encoded words that share a charset and encoding are gathered as bytes
        /// and decoded in one go, so a multibyte character split across two words still decodes.
        /// Plain pieces flush any pending run and are decoded with m_currentEnc. Example: "a
        /// =?x?Q?b?= c" splits into "a ", the encoded word and " c".
        /// </summary>
        private String DecodeText(ByteString source)
        {
            ByteString[] lines = source.Split((byte)'\n', true);
            ByteBuilder buffer = new ByteBuilder();

            for (int i = 0; i < lines.Length; i++)
            {
                ByteString line = lines[i].Trim();
                buffer.AppendSegment(line);

                bool bEncoded = (line.IndexOf((ByteString)"=?") != -1);

                if (i < lines.Length - 1)
                {
                    // Whitespace between two adjacent encoded words (this line ends with "?=",
                    // the next begins with "=?") is dropped so their decoded bytes join directly.
                    // A space is kept when either side of the break is plain text, and never
                    // after the last line.
                    ByteString next = lines[i + 1].Trim();
                    bool bEndsEncoded = bEncoded && line.Length >= 2 && line[line.Length - 2] == '?' && line[line.Length - 1] == '=';
                    if (!bEndsEncoded || next.Length < 2 || next[0] != '=' || next[1] != '?')
                        buffer.AppendByte((byte)' ');
                }

            }

            ByteString[] strData = SplitEncodedString(buffer.ToSegment());

            StringBuilder result = new StringBuilder();
            ByteString strPreName = (ByteString)"";
            ByteString strPreValue = (ByteString)"";
            buffer.Clear();

            for (int ii = 0; ii < strData.Length; ii++)
            {
                ByteString strName = (ByteString)"";
                ByteString strValue = (ByteString)"";
                ByteString decoded = new ByteString();
                ByteString strTmp = strData[ii];

                if (!DecodeString(strTmp, ref strName, ref strValue, ref decoded))
                {
                    if (buffer.Length > 0)
                        AccumulateText(ref buffer, ref result, strPreName);

                    strPreName = (ByteString)"";
                    strPreValue = (ByteString)"";

                    // A plain piece resets the previous charset and encoding, so encoded words on
                    // both sides of it are never merged into one run.
                    result.Append(strTmp.ToString(m_currentEnc));
                    continue;
                }

                // A change of either charset or encoding ends the current run, which is then
                // decoded with the charset of the words that filled it.
                bool bChanged = ByteString.Compare(strName, strPreName) != 0 || ByteString.Compare(strValue, strPreValue) != 0;
                if (buffer.Length > 0 && bChanged)
                    AccumulateText(ref buffer, ref result, strPreName);

                buffer.AppendSegment(decoded);

                strPreName = strName;
                strPreValue = strValue;
            }

            if (buffer.Length > 0)
                AccumulateText(ref buffer, ref result, strPreName);

            return result.ToString();
        }

		/// <summary>
		/// If the charset name does not resolve, m_currentEnc keeps its previous value and the run
		/// is decoded with that. Clearing the buffer afterwards keeps the next run from including
		/// these bytes.
		/// </summary>
		private void AccumulateText(ref ByteBuilder buffer, ref StringBuilder result, ByteString charset)
		{
            try
            {
                m_currentEnc = Encoding.GetEncoding(charset.ToString());
                m_strCodePage = charset.ToString();
            }
            catch { }

			result.Append(buffer.GetString(m_currentEnc));
            buffer.Clear();
		}

        /// <summary>
        /// Decode one encoded string
        /// </summary>
        /// <returns>false if it is not an encoded string</returns>
        private bool DecodeString(ByteString strEncodedData, ref ByteString charset, ref ByteString cte, ref ByteString decoded)
        {
            // Parses "=?charset?encoding?text?=". It returns false only when the "=?" or either of
            // the next two '?' is missing. A missing closing "?=" takes the rest of the string as
            // the text.
            int k = 0;
            int j = strEncodedData.IndexOf((ByteString)"=?", k);

            if (j == -1)
                return false;

            j += 2;
            k = j;

            j = strEncodedData.IndexOf((byte)'?', k);

            if (j == -1)
                return false;

            // m_currentEnc is switched here, before the encoding is known. This matters for a
            // plain piece that has "=?" and one '?' but no second '?'.
            charset = strEncodedData.Substring(k, j - k);
            try
            {
                //charset*language
                int iLang = charset.IndexOf((byte)'*');
                if (iLang != -1)
                    charset = charset.Substring(0, iLang);

                m_currentEnc = Encoding.GetEncoding(charset.ToString());
                m_strCodePage = charset.ToString();
            }
            catch { }

            k = j + 1;

            j = strEncodedData.IndexOf((byte)'?', k);

            if (j == -1)
                return false;

            cte = strEncodedData.Substring(k, j - k);
            k = j + 1;

            j = strEncodedData.IndexOf((ByteString)"?=", k);

            ByteString text;
            if (j != -1)
                text = strEncodedData.Substring(k, j - k);
            else
                text = strEncodedData.Substring(k);

            if (cte.Length > 0 && (cte[0] == 'b' || cte[0] == 'B'))
            {
                //decode it using base64 decoder
                byte[] base64 = null;
                // The first call's return value sizes the array, and the second call is passed
                // that array to fill.
                base64 = new byte[LicenseChecker.DecodeBase64Ptr(text.Bytes, 0, text.Length, ref base64)];
                LicenseChecker.DecodeBase64Ptr(text.Bytes, 0, text.Length, ref base64);
                decoded = new ByteString(base64, 0, base64.Length);
                return true;
            }

            if (cte.Length > 0 && (cte[0] == 'q' || cte[0] == 'Q'))
            {
                //decode it using qprint decoder
                byte[] qp = null;
                qp = new byte[LicenseChecker.DecodeQuoted_PrintablePtr(text.Bytes, 0, text.Length, ref qp)];

                // Underscores are replaced in place after the size call and before the fill call.
                // They are single bytes either way, so the length stays the same.
                for (int index = 0; index < text.Length; index++)
                {
                    if (text[index] == '_')
                        text[index] = (byte)' ';
                }

                LicenseChecker.DecodeQuoted_PrintablePtr(text.Bytes, 0, text.Length, ref qp);
                decoded = new ByteString(qp, 0, qp.Length);
                return true;
            }

            // An encoding letter other than B or Q leaves the text bytes as they are, and they are
            // still treated as an encoded word.
            decoded = text;
            return true;
        }

        /// <summary>
        /// Returns plain text and whole encoded words in their original order. Plain text between
        /// encoded words is dropped when it is only whitespace. A trailing remainder is always
        /// kept, as is an unclosed "=?" with everything after it.
        /// </summary>
        private static ByteString[] SplitEncodedString(ByteString strSource)
        {
            List<ByteString> strRes = new List<ByteString>();

            int iStart = 0;
            int iEnd = -1;

            while ((iEnd = strSource.IndexOf((ByteString)"=?", iStart)) != -1)
            {
                //text before the encoded string
                ByteString strTmp = strSource.Substring(iStart, iEnd - iStart);
                if (!ByteString.IsNullOrWhiteSpace(strTmp))
                    strRes.Add(strTmp);

                iStart = iEnd;

                iEnd += 2;
                iEnd = strSource.IndexOf((ByteString)"?=", iEnd);

                //"?Q?=" is the start of quoted-printable text, not the end tag
                if (iEnd >= 2 && (strSource[iEnd - 1] == 'q' || strSource[iEnd - 1] == 'Q') && strSource[iEnd - 2] == '?')
                    iEnd = strSource.IndexOf((ByteString)"?=", iEnd + 2);

                if (iEnd == -1)
                    break;

                iEnd += 2;
                strRes.Add(strSource.Substring(iStart, iEnd - iStart));
                iStart = iEnd;
            }

            if (iStart < strSource.Length)
                strRes.Add(strSource.Substring(iStart));

            return strRes.ToArray();
        }

        private ByteString CombineExtendedParameter(String name)
        {
            // SortedList keeps keys and values at the same index, so indices from
            // FindParameterParts select the matching values.
            IList<ByteString> values = m_lstParam.Values;
            ByteBuilder result = new ByteBuilder();

            // This takes keys made of the name followed by '*', such as "filename*", "filename*0"
            // and "filename*1*", in the order of their part number.
            foreach (int i in FindParameterParts(name))
                result.AppendSegment(values[i]);

            return result.ToSegment();
        }

        /// <summary>
        /// The match ignores case and needs '*' right after the name. That way "filename*0" matches
        /// while "filenamex" and "filename" itself do not.
        /// </summary>
        private List<int> FindParameterParts(String name)
        {
            IList<String> keys = m_lstParam.Keys;
            List<int> parts = new List<int>();
            for (int i = 0; i < m_lstParam.Count; i++)
            {
                String key = keys[i];
                if (String.Compare(key, 0, name, 0, name.Length, true) == 0 && key.Length > name.Length && key[name.Length] == '*')
                    parts.Add(i);
            }
            // The list is sorted by key, where "filename*10" comes before "filename*2".
            parts.Sort((a, b) =>
            {
                int byNumber = GetPartNumber(keys[a], name.Length).CompareTo(GetPartNumber(keys[b], name.Length));
                // Equal part numbers, such as "filename*" and "filename*0" (both 0), fall back to
                // sorted key order.
                return byNumber != 0 ? byNumber : a.CompareTo(b);
            });
            return parts;
        }

        /// <summary>
        /// Reads the digits just after the '*' at position start. For example, "filename*12*" with
        /// start 8 gives 12. A key with no digits there, such as "filename*", gives 0.
        /// </summary>
        private static int GetPartNumber(String key, int start)
        {
            int number = 0;
            for (int i = start + 1; i < key.Length && key[i] >= '0' && key[i] <= '9'; i++)
                number = number * 10 + (key[i] - '0');
            return number;
        }

        /// <summary>
        /// Parts must be taken in number order, because part 0 sets m_nextEnc for the parts that
        /// follow. Example: filename*0*=utf-8''%C3%A9 and filename*1*=.txt give "é.txt".
        /// </summary>
        private String DecodeExtendedParameter(String name)
        {
            IList<String> keys = m_lstParam.Keys;
            IList<ByteString> values = m_lstParam.Values;
            StringBuilder result = new StringBuilder();

            foreach (int i in FindParameterParts(name))
            {
                // Only the first part carries charset'language'; a quote in a later part is text.
                if (GetPartNumber(keys[i], name.Length) == 0)
                    result.Append(DecodeExtendedValue(values[i]));
                else
                    result.Append(UnescapeText(JoinLines(values[i])).Unquote().ToString(m_nextEnc));
            }

            return result.ToString();
        }

        /// <summary>
        /// Folded values are rejoined by trimming each line and putting one space between lines. A
        /// value without '\n' is returned unchanged.
        /// </summary>
        private ByteString JoinLines(ByteString value)
        {
            if (value.IndexOf((byte)'\n') == -1)
                return value;

            ByteString[] lines = value.Split((byte)'\n', true);
            ByteBuilder result = new ByteBuilder();

            for (int i = 0; i < lines.Length; i++)
            {
                result.AppendSegment(lines[i].Trim());
                if (i < lines.Length - 1)
                    result.AppendByte((byte)' ');
            }

            return result.ToSegment();
        }

        /// <summary>
        /// Decode a parameter value like charset'language'text
        /// </summary>
        private String DecodeExtendedValue(ByteString value)
        {
            // Escapes are decoded before the quotes are searched, so the charset and language are
            // read from the unescaped bytes.
            ByteString text = UnescapeText(JoinLines(value));

            int pos = text.IndexOf((byte)'\'');
            if (pos == -1)
                return text.Unquote().ToString(m_nextEnc);

            ByteString charset = text.Substring(0, pos);
            pos++;
            try
            {
                // An unknown charset is ignored and the previous m_nextEnc is kept. The prefix is
                // still removed from the text.
                m_nextEnc = Encoding.GetEncoding(charset.ToString());
                m_strCodePage = charset.ToString();
            }
            catch { }

            text = text.Substring(pos);

            //skip language
            pos = text.IndexOf((byte)'\'', 0);
            if (pos != -1)
                text = text.Substring(pos + 1);

            text = text.Unquote();
            return text.ToString(m_nextEnc);
        }

        /// <summary>
        /// Decode %XX escaped bytes
        /// </summary>
        private static ByteString UnescapeText(ByteString value)
        {
            ByteBuilder result = new ByteBuilder();

            int iStart = 0;
            int iEnd = -1;

            while ((iEnd = value.IndexOf((byte)'%', iStart)) != -1)
            {
                result.AppendSegment(value.Substring(iStart, iEnd - iStart));

                iEnd++;
                iStart = iEnd;

                if (iStart + 1 < value.Length)
                {
                    byte ch = 0;
                    if (ParseHex(value[iStart], value[iStart + 1], ref ch))
                    {
                        result.AppendByte(ch);
                        iStart += 2;
                        continue;
                    }
                }

                result.AppendByte((byte)'%');
            }

            if (result.Length > 0 && iStart < value.Length)
                result.AppendSegment(value.Substring(iStart));

            if (result.Length <= 0)
                return value;

            return result.ToSegment();
        }

        /// <summary>
        /// Accepts upper and lower case hex digits. For example, 'c' and '3' give (12 &lt;&lt; 4) +
        /// 3 = 195. If either byte is not a hex digit, it returns false and leaves value unchanged.
        /// </summary>
        private static bool ParseHex(byte high, byte low, ref byte value)
        {
            int h = 0;
            int l = 0;

            if (high >= '0' && high <= '9')
                h = high - '0';
            else if (high >= 'A' && high <= 'F')
                h = 10 + high - 'A';
            else if (high >= 'a' && high <= 'f')
                h = 10 + high - 'a';
            else
                return false;

            if (low >= '0' && low <= '9')
                l = low - '0';
            else if (low >= 'A' && low <= 'F')
                l = 10 + low - 'A';
            else if (low >= 'a' && low <= 'f')
                l = 10 + low - 'a';
            else
                return false;

            value = (byte)((h << 4) + l);
            return true;
        }
	}
}
