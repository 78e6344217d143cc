/*
 * Parses one raw MIME header value (RFC 2047 encoded words and RFC 2231 parameters) into a main
 * part plus named parameters and decodes them to Unicode. The value is stored as bytes at
 * construction, and Parse splits it lazily on the first call to GetHeaderBlock, GetHeader or
 * GetRawHeader. DecodeWords unfolds lines, cuts the text into encoded and plain words and turns
 * bytes into text. Parameters missing under their plain name are rebuilt from numbered
 * continuation parts. The instance keeps encoding state between calls: decoding a word or extended
 * value can change the encodings and CharsetName that later calls use.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace IxneVexMail
{
    internal class MimeEntity
    {
        /// <summary>
        /// When false, Parse treats the whole value as the header block and leaves the parameter
        /// list empty.
        /// </summary>
        private bool parseParameters;
        /// <summary>
        /// Stays null until Parse runs, so a non-null list also marks that parsing is done; keys
        /// compare case-insensitively.
        /// </summary>
        private SortedList<string, ByteString> parameters;
        private ByteString value;
        /// <summary>
        /// Set by Parse; stays null when the first ';'-separated part contains '=', because that
        /// part is then read as a parameter.
        /// </summary>
        private ByteString headerBlock;
        private string charset = "utf-8";
        private string charsetName = "utf-8";
        /// <summary>
        /// Used for encoded words and also for plain text between them, so a charset picked up from
        /// one encoded word carries over to later plain text.
        /// </summary>
        private Encoding wordEncoding = Encoding.UTF8;
        /// <summary>
        /// Used for RFC 2231 parameter values; part 0 of a continuation can replace it and the
        /// later parts then use it.
        /// </summary>
        private Encoding parameterEncoding = Encoding.UTF8;

        /// <summary>
        /// Creates instance using the raw header value
        /// </summary>
        /// <param name="data">The header value</param>
        /// <param name="parseParameters">Split the value into its main part and its parameters.</param>
        public MimeEntity(byte[] data, bool parseParameters)
        {
            this.parseParameters = parseParameters;
            value = new ByteString(data);
        }

        public MimeEntity(byte[] data, int offset, int count, bool parseParameters)
        {
            this.parseParameters = parseParameters;
            value = new ByteString(data, offset, count);
        }

        /// <summary>
        /// Creates instance using the header value.
        /// </summary>
        /// <param name="text">The header value</param>
        /// <param name="parseParameters">Split the value into its main part and its parameters.</param>
        public MimeEntity(string text, bool parseParameters)
        {
            this.parseParameters = parseParameters;
            value = (ByteString)text;
        }

        /// <summary>
        /// Creates instance using the header value.
        /// </summary>
        /// <param name="text">The header value</param>
        /// <param name="encodingName">The string encoding to use to convert the value to bytes.</param>
        /// <param name="parseParameters">Split the value into its main part and its parameters.</param>
        public MimeEntity(string text, string encodingName, bool parseParameters)
        {
            this.parseParameters = parseParameters;
            // An unknown or null encodingName makes GetEncoding throw; the catch keeps UTF-8, so
            // construction does not fail on a bad name.
            Encoding encoding = Encoding.UTF8;
            try
            {
                if (string.Compare(encodingName, "utf-8", StringComparison.OrdinalIgnoreCase) != 0)
                {
                    encoding = Encoding.GetEncoding(encodingName);
                }
            }
            catch { }
            value = new ByteString(text, encoding);
        }

        /// <summary>
        /// Separate first level values
        /// </summary>
        private void Parse()
        {
            // Parse runs at most once per instance; later calls return at once.
            if (parameters != null)
            {
                return;
            }
            parameters = new SortedList<string, ByteString>(StringComparer.OrdinalIgnoreCase);

            do
            {
                if (!parseParameters)
                {
                    headerBlock = value;
                    return;
                }
            } while (false);

            // For "text/html; charset=utf-8" the parts are "text/html" and the charset part; only
            // the first part may become the header block.
            ByteString[] parts = value.SplitQuoted((byte)';', true);
            int index = 0;
            do
            {
                if (index >= parts.Length)
                {
                    break;
                }
                ByteString part = parts[index];
                // The main part is taken only from position 0 and only when it has no '=' outside
                // quotes; any later part without '=' is dropped at the next check.
                if (part.SplitQuoted((byte)'=', true).Length < 2 && index == 0)
                {
                    headerBlock = part;
                    index++;
                    continue;
                }
                int separator = part.IndexOfByte((byte)'=');
                if (separator == -1)
                {
                    index++;
                    continue;
                }
                // The name is the text before the first '=' in the part, and the value is
                // everything after it, with trailing whitespace trimmed and quotes removed.
                string name = part.Substring(0, separator).TrimEnd2().ToString();
                ByteString parameterValue = part.Substring(separator + 1).TrimEnd2().Unquote();
                // An empty name, as in "=value", is skipped rather than stored.
                if (name.Length > 0)
                {
                    //Always take the 'first' value
                    if (!parameters.ContainsKey(name))
                    {
                        parameters.Add(name, parameterValue);
                    }
                }
                index++;
            } while (true);
        }

        /// <summary>
        /// Gets the raw header value as it was given.
        /// </summary>
        public ByteString Content
        {
            get
            {
                return value;
            }
        }

        /// <summary>
        /// Calculates the value before the first semicolon decoded into Unicode.
        /// </summary>
        /// <returns>The decoded value before the first semicolon.</returns>
        public string GetDecodedHeaderBlock()
        {
            // Runs the main part through the same encoded-word decoding as the parameters, so a
            // header block holding "=?...?=" words comes back as Unicode.
            return DecodeWords(GetHeaderBlock());
        }

        /// <summary>
        /// Gets the value before the first semicolon.  For example, for a Content-Type of
        /// 'text/html; charset=utf-8' this is "text/html".
        /// </summary>
        public ByteString GetHeaderBlock()
        {
            Parse();
            return headerBlock;
        }

        /// <summary>
        /// Gets the string value of one of the parameters.  Parameter values that contain non-ASCII characters will be returned as decoded, Unicode strings.
        /// </summary>
        /// <param name="name">The name of the parameter.  This parameter is case-insensitive.</param>
        public string GetHeader(string name)
        {
            do
            {
                Parse();
            } while (false);
            // An exact match wins; only when the name is absent are numbered parts such as
            // "name*0", "name*1" joined and decoded.
            if (parameters.ContainsKey(name))
            {
                return DecodeWords(parameters[name]);
            }
            // Returns an empty string when no continuation parts exist either.
            return GetContinuationText(name);
        }

        /// <summary>
        /// Gets the raw value of one of the parameters, as extracted from the MIME message.  No
        /// further decoding is done after extracting the value.
        /// </summary>
        /// <param name="name">The name of the parameter.  This parameter is case-insensitive.</param>
        public ByteString GetRawHeader(string name)
        {
            do
            {
                Parse();
            } while (false);
            // Unlike GetHeader, the raw parts are joined with no percent decoding, unquoting or
            // charset handling.
            if (parameters.ContainsKey(name))
            {
                return parameters[name];
            }
            return GetContinuationRaw(name);
        }

        /// <summary>
        /// The character set name last set for decoding.  Setting it changes the encodings used for
        /// decoding values; an invalid name is ignored.
        /// </summary>
        public string Charset
        {
            get
            {
                return charset;
            }
            set
            {
                // The switch has only a default branch, so every value goes through the lookup.
                switch (value)
                {
                    default:
                        {
                            try
                            {
                                // The lookup comes before any assignment, so an unknown name
                                // throws before any field changes and the old charset and both
                                // encodings stay in place.
                                Encoding encoding = Encoding.GetEncoding(value);
                                parameterEncoding = Encoding.GetEncoding(value);
                                charset = value;
                                wordEncoding = encoding;
                                charsetName = value;
                            }
                            catch { }
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// The name of the character set used by the last decoded value.
        /// </summary>
        public string CharsetName
        {
            get
            {
                return charsetName;
            }
        }

        /// <summary>
        /// Calculates the string value of the given encoded text, after unfolding its lines and decoding its encoded words into Unicode.
        /// </summary>
        /// <param name="text">The encoded text.</param>
        /// <returns>The decoded string value.</returns>
        private string DecodeWords(ByteString text)
        {
            // Splits on LF (byte 10); each line is trimmed at its end so folded header lines can
            // be joined back into one.
            ByteString[] lines = text.Split(10, true);
            ByteWriter writer = new ByteWriter();
            for (int i = 0; i < lines.Length; i++)
            {
                ByteString line = lines[i].TrimEnd2();
                writer.WriteByteString(line);
                bool encoded = !(line.IndexOf((ByteString)"=?") == -1);
                if (i < lines.Length - 1)
                {
                    // No space is written between two adjacent encoded words (this line ends with
                    // "?=", the next begins with "=?"); either side being plain text keeps it.
                    ByteString next = lines[i + 1].TrimEnd2();
                    // Bytes 63 and 61 are '?' and '='. For "=?utf-8?Q?a?=" followed by a line
                    // starting "=?", no space is written; if the next line still starts with
                    // folding whitespace, the check fails and a space goes in.
                    bool endsEncoded = encoded && line.Length >= 2 && line[line.Length - 2] == 63 && line[line.Length - 1] == 61;
                    if (!endsEncoded || next.Length < 2 || next[0] != 61 || next[1] != 63)
                    {
                        writer.WriteByte2(32);
                    }
                }
            }
            // Any blank gap left between two encoded words is dropped by SplitWords, so joining
            // spaces only survive next to plain text.
            ByteString[] words = SplitWords(writer.ToByteString());
            var builder = new StringBuilder();
            ByteString currentCharset = (ByteString)"";
            ByteString currentTransfer = (ByteString)"";
            writer.Reset();
            // Decoded bytes of consecutive encoded words with the same charset and transfer build
            // up in writer and are turned into text together, so a multi-byte character split
            // across two words comes out whole.
            for (int i = 0; i < words.Length; i++)
            {
                ByteString wordCharset = (ByteString)"";
                ByteString wordTransfer = (ByteString)"";
                ByteString word = words[i];
                ByteString decoded = new ByteString();
                if (TryDecodeWord(word, ref wordCharset, ref wordTransfer, ref decoded))
                {
                    // For example, a UTF-8 B word followed by an ISO-8859-1 Q word forces the
                    // UTF-8 bytes to be converted before the next word's bytes are added.
                    bool changed = ByteString.Compare(wordCharset, currentCharset) != 0 || ByteString.Compare(wordTransfer, currentTransfer) != 0; //Can't combine words with different charsets together...
                    if (writer.Length > 0 & changed)
                    {
                        FlushDecoded(ref writer, ref builder, currentCharset);
                    }
                    writer.WriteByteString(decoded);
                    currentCharset = wordCharset;
                    currentTransfer = wordTransfer;
                }
                else
                {
                    // A plain word ends any pending run of encoded bytes, and the current charset
                    // is cleared, so the next encoded word starts a new run.
                    if (writer.Length > 0)
                    {
                        FlushDecoded(ref writer, ref builder, currentCharset);
                    }
                    currentCharset = (ByteString)"";
                    currentTransfer = (ByteString)"";
                    // Plain text is converted with wordEncoding, which may still hold the charset
                    // of an earlier encoded word.
                    builder.Append(word.ToStringWithEncoding(wordEncoding));
                }
            }
            // Converts bytes still pending when the text ends with an encoded word.
            if (writer.Length > 0)
            {
                FlushDecoded(ref writer, ref builder, currentCharset);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Converts the pending bytes with the charset of the run they came from, then empties
        /// writer for the next run. An unknown charset name keeps the previous wordEncoding and
        /// CharsetName.
        /// </summary>
        private void FlushDecoded(ref ByteWriter writer, ref StringBuilder builder, ByteString wordCharset)
        {
            try
            {
                wordEncoding = Encoding.GetEncoding(wordCharset.ToString());
                charsetName = wordCharset.ToString();
            }
            catch { }
            builder.Append(writer.ToText(wordEncoding));
            writer.Reset();
        }

        /// <summary>
        /// Parses "=?charset?transfer?text?=". For "=?utf-8?Q?caf=C3=A9?=" it yields charset
        /// "utf-8", transfer "Q" and text "caf=C3=A9". Returns false only when "=?" or one of the
        /// two '?' separators is missing; otherwise true.
        /// </summary>
        private bool TryDecodeWord(ByteString word, ref ByteString wordCharset, ref ByteString wordTransfer, ref ByteString decoded)
        {
            int start = word.IndexOf((ByteString)"=?", 0);
            if (start == -1)
            {
                return false;
            }
            start += 2;
            int end = word.IndexOfByte(63, start);
            if (end == -1)
            {
                return false;
            }
            wordCharset = word.Substring(start, end - start);
            try
            {
                // Byte 42 is '*'; an RFC 2231 language suffix such as "utf-8*en" is cut off before
                // the charset lookup.
                int star = wordCharset.IndexOfByte(42);
                if (star != -1)
                {
                    wordCharset = wordCharset.Substring(0, star);
                }
                // Side effect: this changes wordEncoding and CharsetName even if parsing fails at
                // the next separator, and those values are kept for later plain text.
                wordEncoding = Encoding.GetEncoding(wordCharset.ToString());
                charsetName = wordCharset.ToString();
            }
            catch { }
            start = end + 1;
            end = word.IndexOfByte(63, start);
            if (end == -1)
            {
                return false;
            }
            wordTransfer = word.Substring(start, end - start);
            start = end + 1;
            end = word.IndexOf((ByteString)"?=", start);
            // A missing closing "?=" makes the text run to the end of the word.
            ByteString text = end != -1 ? word.Substring(start, end - start) : word.Substring(start);
            if (wordTransfer.Length > 0)
            {
                // Bytes 98 and 66 are 'b' and 'B', the RFC 2047 B encoding. The return value of
                // the first call sizes the array, and the second call is made with that array
                // before it is wrapped.
                if ((wordTransfer[0] == 98) || (wordTransfer[0] == 66))
                {
                    byte[] bytes = null;
                    bytes = new byte[ClientNative.cit(text.GetBuffer(), ref bytes)];
                    ClientNative.cit(text.GetBuffer(), ref bytes);
                    decoded = new ByteString(bytes, 0, bytes.Length);
                    return true;
                }
            }
            // Bytes 113 and 81 are 'q' and 'Q', the RFC 2047 Q encoding; the same two-call pattern
            // fills the array.
            if ((wordTransfer.Length > 0) && ((wordTransfer[0] == 113) || (wordTransfer[0] == 81)))
            {
                byte[] bytes = null;
                bytes = new byte[ClientNative.cix(text.GetBuffer(), ref bytes)];
                ClientNative.cix(text.GetBuffer(), ref bytes);
                decoded = new ByteString(bytes, 0, bytes.Length);
                return true;
            }
            // Any other or empty transfer code returns the text unchanged but still counts as an
            // encoded word.
            decoded = text;
            return true;
        }

        /// <summary>
        /// Cuts text into plain runs and "=?...?=" words. For " Hi =?utf-8?B?SGk=?= there" the
        /// result is " Hi ", the encoded word and " there". A blank run before an encoded word is
        /// dropped, but a trailing run is kept even when blank.
        /// </summary>
        private static ByteString[] SplitWords(ByteString text)
        {
            var words = new List<ByteString>();
            int position = 0;
            int index;
            while ((index = text.IndexOf((ByteString)"=?", position)) != -1)
            {
                ByteString prefix = text.Substring(position, index - position);
                if (!ByteString.IsBlank(prefix))
                {
                    words.Add(prefix);
                }
                position = index;
                index += 2;
                index = text.IndexOf((ByteString)"?=", index);
                // An unterminated "=?" ends the scan; from that "=?" on, the rest is added as one
                // word by the check after the loop.
                if (index == -1)
                {
                    break;
                }
                index += 2;
                words.Add(text.Substring(position, index - position));
                position = index;
            }
            if (position < text.Length)
            {
                words.Add(text.Substring(position));
            }
            return words.ToArray();
        }

        private ByteString GetContinuationRaw(string name)
        {
            // Keys is in the list's sorted order, so the indexes from FindContinuationParts
            // address the same entries.
            IList<string> keys = parameters.Keys;
            ByteWriter writer = new ByteWriter();
            foreach (int i in FindContinuationParts(name))
            {
                writer.WriteByteString(parameters[keys[i]]);
            }
            return writer.ToByteString();
        }

        /// <summary>
        /// Returns the list indexes of keys that start with name (ignoring case) and continue with
        /// '*'. The exact name itself is not included, and neither are longer names such as
        /// "filenames".
        /// </summary>
        private List<int> FindContinuationParts(string name)
        {
            IList<string> keys = parameters.Keys;
            var parts = new List<int>();
            for (int i = 0; i < parameters.Count; i++)
            {
                string key = keys[i];
                switch (string.Compare(key, 0, name, 0, name.Length, StringComparison.OrdinalIgnoreCase))
                {
                    case 0:
                        {
                            if (key.Length > name.Length)
                            {
                                if (key[name.Length] == '*')
                                {
                                    parts.Add(i);
                                }
                            }
                            break;
                        }
                }
            }
            // The keys sort as strings, where "name*10" comes before "name*2"; the parts are put
            // in the order of their number.
            parts.Sort((a, b) =>
            {
                // For keys "f*0*", "f*1", "f*10" and "f*2" the order becomes 0, 1, 2, 10. Keys
                // with equal numbers, such as "f*" and "f*0", keep their list order.
                int byNumber = GetPartNumber(keys[a], name.Length).CompareTo(GetPartNumber(keys[b], name.Length));
                return byNumber != 0 ? byNumber : a.CompareTo(b);
            });
            return parts;
        }

        /// <summary>
        /// start is the length of the name, so reading begins just after the '*'. Digits are read
        /// until the first non-digit: "filename*12*" gives 12, and a key with no digits gives 0.
        /// </summary>
        private static int GetPartNumber(string key, int start)
        {
            int number = 0;
            for (int i = start + 1; i < key.Length && key[i] >= '0' && key[i] <= '9'; i++)
            {
                number = number * 10 + (key[i] - '0');
            }
            return number;
        }

        private string GetContinuationText(string name)
        {
            IList<string> keys = parameters.Keys;
            var builder = new StringBuilder();
            foreach (int i in FindContinuationParts(name))
            {
                // Only the first part carries charset'language'; a quote in a later part is text.
                if (GetPartNumber(keys[i], name.Length) == 0)
                {
                    builder.Append(DecodeExtendedValue(parameters[keys[i]]));
                }
                else
                {
                    // Later parts are percent-decoded even when their key has no trailing '*'.
                    builder.Append(PercentDecode(UnfoldLines(parameters[keys[i]])).Unquote().ToStringWithEncoding(parameterEncoding));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Text without LF is returned as is; otherwise the lines are trimmed at their ends and
        /// joined with single spaces.
        /// </summary>
        private ByteString UnfoldLines(ByteString text)
        {
            if (text.IndexOfByte(10) == -1)
            {
                return text;
            }
            ByteString[] lines = text.Split(10, true);
            ByteWriter writer = new ByteWriter();
            for (int i = 0; i < lines.Length; i++)
            {
                writer.WriteByteString(lines[i].TrimEnd2());
                if (i < lines.Length - 1)
                {
                    writer.WriteByte2(32);
                }
            }
            return writer.ToByteString();
        }

        /// <summary>
        /// Decodes an RFC 2231 extended value "charset'language'text". For "utf-8'en'caf%C3%A9" the
        /// charset is "utf-8", "en" is skipped and the bytes of "café" are decoded as UTF-8. With
        /// no apostrophe, the whole value is decoded with the current parameterEncoding.
        /// </summary>
        private string DecodeExtendedValue(ByteString text)
        {
            ByteString decoded = PercentDecode(UnfoldLines(text));
            // Byte 39 is the apostrophe; percent decoding has already run, so "%27" in the value
            // also counts as a separator here.
            int quote = decoded.IndexOfByte(39);
            if (quote == -1)
            {
                return decoded.Unquote().ToStringWithEncoding(parameterEncoding);
            }
            ByteString name = decoded.Substring(0, quote);
            quote++;
            try
            {
                // An unknown charset keeps the previous parameterEncoding and CharsetName, and the
                // text is still decoded with them.
                parameterEncoding = Encoding.GetEncoding(name.ToString());
                charsetName = name.ToString();
            }
            catch { }
            decoded = decoded.Substring(quote);
            quote = decoded.IndexOfByte(39, 0);
            // With only one apostrophe, everything after it is used as the text.
            if (quote != -1)
            {
                decoded = decoded.Substring(quote + 1);
            }
            decoded = decoded.Unquote();
            return decoded.ToStringWithEncoding(parameterEncoding);
        }

        /// <summary>
        /// Byte 37 is '%'. "a%20b" becomes "a", byte 0x20, "b". A '%' without two hex digits after
        /// it, as in "%zz" or a trailing "%4", is kept literally and scanning resumes after it.
        /// </summary>
        private static ByteString PercentDecode(ByteString text)
        {
            var writer = new ByteWriter();
            int position = 0;
            int index;
            while ((index = text.IndexOfByte(37, position)) != -1)
            {
                writer.WriteByteString(text.Substring(position, index - position));
                position = index + 1;
                if (position + 1 < text.Length)
                {
                    byte decoded = 0;
                    if (TryParseHexByte(text[position], text[position + 1], ref decoded))
                    {
                        writer.WriteByte2(decoded);
                        position += 2;
                        continue;
                    }
                }
                writer.WriteByte2(37);
            }
            // The writer is empty only when no '%' was found, and in that case the input is
            // returned unchanged without copying.
            if (writer.Length > 0 && position < text.Length)
            {
                writer.WriteByteString(text.Substring(position));
            }
            if (writer.Length <= 0)
            {
                return text;
            }
            return writer.ToByteString();
        }

        /// <summary>
        /// Accepts 0-9, A-F and a-f (bytes 48-57, 65-70, 97-102). For 'C' and '3', (12 &lt;&lt; 4)
        /// + 3 = 195, or 0xC3. On false, result is left untouched.
        /// </summary>
        private static bool TryParseHexByte(byte high, byte low, ref byte result)
        {
            int highValue;
            if ((high >= 48) && (high <= 57))
            {
                highValue = high - 48;
            }
            else if ((high >= 65) && (high <= 70))
            {
                highValue = 10 + high - 65;
            }
            else if ((high >= 97) && (high <= 102))
            {
                highValue = 10 + high - 97;
            }
            else
            {
                return false;
            }
            int lowValue;
            if ((low >= 48) && (low <= 57))
            {
                lowValue = low - 48;
            }
            else if ((low >= 65) && (low <= 70))
            {
                lowValue = 10 + low - 65;
            }
            else if ((low >= 97) && (low <= 102))
            {
                lowValue = 10 + low - 97;
            }
            else
            {
                return false;
            }
            result = (byte)((highValue << 4) + lowValue);
            return true;
        }
    }
}
