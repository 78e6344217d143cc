/*
 * Builds and parses RFC 2047 encoded words for mail header values. Encoding wraps a segment
 * returned by LicenseChecker between a prefix built from the charset, such as "=?utf-8?B?", and a
 * fixed "?=" suffix. The folding variants split one value into several words joined by CRLF plus
 * tab, keeping the bytes of each character, as judged from its lead byte, inside one word.
 * Decoding first unfolds the lines, then walks each "=?...?=" word, gathering decoded bytes in a
 * ByteBuilder and turning them into text only when the charset changes or the input ends, so bytes
 * of one charset are not read with another. The methods are static and share only two byte
 * constants.
 */
#pragma warning disable 1591

using System;
using System.Text;

namespace IxneVexMail
{
    /// <summary>
    /// Holds no instance state, so its helpers can be called in any order.
    /// </summary>
    internal sealed class MimeHeaderEncoder
    {
        /// <summary>
        /// Converts the text with the named charset and encodes it as a single Base64 word, with no
        /// folding and no check whether encoding is needed; an unknown charset name throws from
        /// Encoding.GetEncoding.
        /// </summary>
        static public byte[] EncodeBase64(string text, string charset = "utf-8")
        {
            Encoding encoding = Encoding.GetEncoding(charset);
            return MimeHeaderEncoder.EncodeBase64(encoding.GetBytes(text), charset);
        }
        
        static public byte[] EncodeBase64(byte[] data, string charset = "utf-8")
        {
            // The charset text is copied into the prefix as given, so its case is kept; the
            // default gives "=?utf-8?B?".
            byte[] bytes = MimeHeaderEncoder.BuildEncodedWordPrefix(charset, IxneVexMail.HeaderEncodingType.EncodingBase64);
            ByteBuilder builder = new ByteBuilder();
            builder.AppendAll(bytes);
            // The segment made from all of data sits between the prefix and the "?=" suffix.
            ByteString item = LicenseChecker.EncodeBase64Segment(data, 0, data.Length, false, 76);
            builder.AppendSegment(item);
            builder.AppendAll(MimeHeaderEncoder.EncodedWordSuffix);
            return builder.ToSegment().GetBuffer();
        }

        static public byte[] EncodeQuotedPrintable(string text, string charset = "utf-8")
        {
            Encoding encoding = Encoding.GetEncoding(charset);
            return MimeHeaderEncoder.EncodeQuotedPrintable(encoding.GetBytes(text), charset);
        }

        static public byte[] EncodeQuotedPrintable(byte[] data, string charset = "utf-8")
        {
            // Same layout as the Base64 form, with "?Q?" in the prefix.
            byte[] bytes = MimeHeaderEncoder.BuildEncodedWordPrefix(charset, IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable);
            ByteBuilder builder = new ByteBuilder();
            builder.AppendAll(bytes);
            // Unlike the folding path, the whole value goes into one word, however long it is.
            ByteString item = LicenseChecker.EncodeQSegment(data, 0, data.Length);
            builder.AppendSegment(item);
            builder.AppendAll(MimeHeaderEncoder.EncodedWordSuffix);
            return builder.ToSegment().GetBuffer();
        }

        /// <summary>
        /// The resulting bytes are always read back as UTF-8, whatever charset was asked for.
        /// </summary>
        static public string EncodeHeader(string text, string charset = "utf-8", IxneVexMail.HeaderEncodingType encodingType = IxneVexMail.HeaderEncodingType.EncodingAuto)
        {
            Encoding encoding = Encoding.UTF8;
            try
            {
                // Any casing of "utf-8" skips the lookup; an unknown name is swallowed, the text
                // is converted as UTF-8, and the requested name still goes into the prefix.
                if (string.Compare(charset, "utf-8", true) != 0)
                {
                    encoding = Encoding.GetEncoding(charset);
                }
            }
            catch
            {
            }
            byte[] bytes = MimeHeaderEncoder.EncodeHeader(encoding.GetBytes(text), charset, encodingType);
            return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// EncodingNone, null or empty input return at once (null as a new empty array); Auto
        /// returns data unchanged when it fits and is printable; QuotedPrintable gives a Q word and
        /// every other type a Base64 word. Nothing is folded, and the Auto check uses offset 0.
        /// </summary>
        static public byte[] EncodeHeader(byte[] data, string charset = "utf-8", IxneVexMail.HeaderEncodingType encodingType = IxneVexMail.HeaderEncodingType.EncodingAuto)
        {
            IxneVexMail.HeaderEncodingType type = encodingType;
            if (type == IxneVexMail.HeaderEncodingType.EncodingNone || data == null || data.Length == 0)
            {
                return (data == null) ? new byte[0] : data;
            }
            if (type == IxneVexMail.HeaderEncodingType.EncodingAuto && !MimeHeaderEncoder.NeedsEncoding(0, data))
            {
                return data;
            }
            if (type != IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable)
            {
                return MimeHeaderEncoder.EncodeBase64(data, charset);
            }
            return MimeHeaderEncoder.EncodeQuotedPrintable(data, charset);
        }

        /// <summary>
        /// The offset is the number of columns already used on the line; it feeds both the Auto
        /// check and the room of the first folded line, and with fold set the value is split into
        /// several words.
        /// </summary>
        static public byte[] EncodeHeaderValue(int offset, byte[] data, string charset = "utf-8", IxneVexMail.HeaderEncodingType encodingType = IxneVexMail.HeaderEncodingType.EncodingAuto, bool fold = true)
        {
            IxneVexMail.HeaderEncodingType type = encodingType;
            if (type == IxneVexMail.HeaderEncodingType.EncodingNone || data == null || data.Length == 0)
            {
                return (data == null) ? new byte[0] : data;
            }
            if (type == IxneVexMail.HeaderEncodingType.EncodingAuto && !MimeHeaderEncoder.NeedsEncoding(offset, data))
            {
                return data;
            }
            if (!fold)
            {
                if (type == IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable)
                {
                    return MimeHeaderEncoder.EncodeQuotedPrintable(data, charset);
                }
                return MimeHeaderEncoder.EncodeBase64(data, charset);
            }
            else
            {
                if (type == IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable)
                {
                    // Both fold helpers are given the full data length, starting at index 0.
                    return MimeHeaderEncoder.FoldQuotedPrintable(offset, data, data.Length, charset).GetBuffer();
                }
                return MimeHeaderEncoder.FoldBase64(offset, data, data.Length, charset).GetBuffer();
            }
        }

        /// <summary>
        /// Unlike EncodeHeader(string), an unknown charset name throws here instead of falling back
        /// to UTF-8.
        /// </summary>
        static public byte[] EncodeHeaderValue(int offset, string text, string charset = "utf-8", IxneVexMail.HeaderEncodingType encodingType = IxneVexMail.HeaderEncodingType.EncodingAuto, bool fold = true)
        {
            Encoding encoding = Encoding.GetEncoding(charset);
            return MimeHeaderEncoder.EncodeHeaderValue(offset, encoding.GetBytes(text), charset, encodingType, fold);
        }

        /// <summary>
        /// Packs whole characters into a buffer until the next one's Q size would reach the room
        /// left, then writes the buffer as one word followed by FoldSeparator. A character that
        /// does not fit is not consumed; the next pass tests it again against the wider room of a
        /// fresh line.
        /// </summary>
        static private ByteString FoldQuotedPrintable(int offset, byte[] data, int length, string charset)
        {
            int position = 0;
            int end = position + length;
            int maxLineLength = 72;
            byte[] buffer = new byte[maxLineLength + 2];
            byte[] prefix = MimeHeaderEncoder.BuildEncodedWordPrefix(charset, IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable);
            int overhead = prefix.Length + MimeHeaderEncoder.EncodedWordSuffix.Length;
            // Room is 72 less the offset, the prefix and suffix, and 2 more; for "utf-8" the
            // prefix is 10 bytes, overhead 12, so offset 10 leaves 72-10-12-2 = 48.
            int available = maxLineLength - offset - overhead - 2;
            int lineLength = 0;
            int count = 0;
            bool isUtf8 = string.Compare(charset, "utf-8", true) == 0;
            ByteBuilder builder = new ByteBuilder();
            while (position < end)
            {
                // The lead byte decides how many bytes form the character: UTF-8 patterns for
                // "utf-8" in any casing, otherwise the two-byte rule of GetDbcsCharLength.
                int charLength = (!isUtf8) ? MimeHeaderEncoder.GetDbcsCharLength(data[position]) : MimeHeaderEncoder.GetUtf8CharLength(data[position]);
                int encodedLength = MimeHeaderEncoder.QuotedPrintableLength(data, position, charLength);
                // The test uses >=, so a word is closed before its size reaches the room exactly.
                if (lineLength + encodedLength >= available)
                {
                    builder.AppendAll(prefix);
                    builder.AppendSegment(LicenseChecker.EncodeQSegment(buffer, 0, count));
                    builder.AppendAll(MimeHeaderEncoder.EncodedWordSuffix);
                    builder.AppendAll(MimeHeaderEncoder.FoldSeparator);
                    // Later lines begin after CR, LF and tab, so the offset no longer counts and
                    // the 3 separator bytes are taken off instead: 72-12-3 = 57 for "utf-8".
                    available = maxLineLength - overhead - MimeHeaderEncoder.FoldSeparator.Length;
                    lineLength = 0;
                    count = 0;
                }
                else
                {
                    int copied = 0;
                    // The position check stops a lead byte that claims more bytes than remain at
                    // the end of data.
                    while (copied < charLength && position < end)
                    {
                        buffer[count++] = data[position++];
                        copied++;
                    }
                    lineLength += encodedLength;
                }
            }
            // The last word gets no separator after it; empty data gives an empty result.
            if (count > 0)
            {
                builder.AppendAll(prefix);
                builder.AppendSegment(LicenseChecker.EncodeQSegment(buffer, 0, count));
                builder.AppendAll(MimeHeaderEncoder.EncodedWordSuffix);
            }
            return builder.ToSegment();
        }

        /// <summary>
        /// Estimates the Q-encoded size: '?' (63), '=' (61), control bytes and bytes above 126
        /// count 3 for an =XX escape, other printable ASCII counts 1. For example "a?é" in UTF-8,
        /// bytes 61 3F C3 A9, gives 1+3+3+3 = 10.
        /// </summary>
        static private int QuotedPrintableLength(byte[] data, int start, int length)
        {
            int total = 0;
            int end = start + length;
            while (start < end)
            {
                byte b = data[start++];
                // '?' is tested first because it also falls in the 62..126 range yet must be
                // escaped inside an encoded word.
                if (b == 63)
                {
                    total += 3;
                }
                else if (b >= 32 && b <= 60 || b >= 62 && b <= 126)
                {
                    total++;
                }
                else
                {
                    total += 3;
                }
            }
            return total;
        }

        /// <summary>
        /// Same packing as FoldQuotedPrintable, but the buffer is measured by its Base64 size, so
        /// no running length is kept.
        /// </summary>
        static private ByteString FoldBase64(int offset, byte[] data, int length, string charset)
        {
            int position = 0;
            int end = position + length;
            int maxLineLength = 72;
            byte[] buffer = new byte[maxLineLength + 2];
            byte[] prefix = MimeHeaderEncoder.BuildEncodedWordPrefix(charset, IxneVexMail.HeaderEncodingType.EncodingBase64);
            int overhead = prefix.Length + MimeHeaderEncoder.EncodedWordSuffix.Length;
            int available = maxLineLength - offset - overhead - 2;
            int count = 0;
            bool isUtf8 = string.Compare(charset, "utf-8", true) == 0;
            ByteBuilder builder = new ByteBuilder();
            while (position < end)
            {
                int charLength = (!isUtf8) ? MimeHeaderEncoder.GetDbcsCharLength(data[position]) : MimeHeaderEncoder.GetUtf8CharLength(data[position]);
                // (n + 2) / 3 * 4 is the padded Base64 length of n bytes; 33 buffered bytes plus a
                // 3-byte character give 38 / 3 * 4 = 48, which reaches a room of 48 and closes the
                // word.
                if ((count + charLength + 2) / 3 * 4 >= available)
                {
                    builder.AppendAll(prefix);
                    ByteString item = LicenseChecker.EncodeBase64Segment(buffer, 0, count, false, 76);
                    builder.AppendSegment(item);
                    builder.AppendAll(MimeHeaderEncoder.EncodedWordSuffix);
                    builder.AppendAll(MimeHeaderEncoder.FoldSeparator);
                    available = maxLineLength - overhead - MimeHeaderEncoder.FoldSeparator.Length;
                    count = 0;
                }
                else
                {
                    int copied = 0;
                    while (copied < charLength && position < end)
                    {
                        buffer[count++] = data[position++];
                        copied++;
                    }
                }
            }
            if (count > 0)
            {
                builder.AppendAll(prefix);
                ByteString item = LicenseChecker.EncodeBase64Segment(buffer, 0, count, false, 76);
                builder.AppendSegment(item);
                builder.AppendAll(MimeHeaderEncoder.EncodedWordSuffix);
            }
            return builder.ToSegment();
        }

        /// <summary>
        /// True when value, offset and 2 more pass 76 columns, e.g. offset 10 with 65 bytes gives
        /// 77, or when any byte lies outside printable ASCII 32..126.
        /// </summary>
        static private bool NeedsEncoding(int offset, byte[] data)
        {
            if (data.Length + offset + 2 > 76)
            {
                return true;
            }
            for (int i = 0; i < data.Length; i++)
            {
                byte b = data[i];
                if (b < 32 || b > 126)
                {
                    return true;
                }
            }
            return false;
        }

        static private byte[] BuildEncodedWordPrefix(string charset, IxneVexMail.HeaderEncodingType encodingType)
        {
            // Only B and Q prefixes exist; any other type throws ArgumentException.
            if (encodingType != IxneVexMail.HeaderEncodingType.EncodingBase64 && encodingType != IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable)
            {
                throw new ArgumentException("Header encoding should be base64 or quoted-printable.", "headerEncoding");
            }
            string s = "=?" + charset + "?" + ((encodingType == IxneVexMail.HeaderEncodingType.EncodingBase64) ? "B" : "Q") + "?";
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// Any byte above 127 is taken as the lead of a two-byte character, anything else as one
        /// byte.
        /// </summary>
        static private int GetDbcsCharLength(byte leadByte)
        {
            if (leadByte <= 127)
            {
                return 1;
            }
            return 2;
        }

        /// <summary>
        /// Reads the leading one bits of a UTF-8 lead byte: 110xxxxx gives 2, 1110xxxx 3, 11110xxx
        /// 4, and the old 5- and 6-byte forms likewise; 0xE2 &gt;&gt; 4 is 14, so 3. Continuation
        /// bytes 10xxxxxx and 0xFE or 0xFF fall through to 1.
        /// </summary>
        static private int GetUtf8CharLength(byte leadByte)
        {
            if (leadByte <= 127)
            {
                return 1;
            }
            if (leadByte >> 5 == 6)
            {
                return 2;
            }
            if (leadByte >> 4 == 14)
            {
                return 3;
            }
            if (leadByte >> 3 == 30)
            {
                return 4;
            }
            if (leadByte >> 2 == 62)
            {
                return 5;
            }
            if (leadByte >> 1 == 126)
            {
                return 6;
            }
            return 1;
        }

        /// <summary>
        /// Null or empty text gives "" and an empty actualCharset. Otherwise the string is turned
        /// back into bytes with the given charset, or with UTF-8 under the name "utf-8" when that
        /// charset is unknown.
        /// </summary>
        public static string DecodeHeader(string text, string charset, out string actualCharset)
        {
            if (string.IsNullOrEmpty(text))
            {
                actualCharset = "";
                return "";
            }
            Encoding encoding = Encoding.UTF8;
            try
            {
                encoding = Encoding.GetEncoding(charset);
            }
            catch
            {
                charset = "utf-8";
            }
            byte[] bytes = encoding.GetBytes(text);
            return MimeHeaderEncoder.DecodeHeader(bytes, 0, bytes.Length, charset, out actualCharset);
        }

        /// <summary>
        /// The charset argument decodes text outside encoded words until a word names another;
        /// actualCharset reports the charset in force at the end.
        /// </summary>
        public static string DecodeHeader(byte[] data, int offset, int length, string charset, out string actualCharset)
        {
            ByteString header = MimeHeaderEncoder.UnfoldHeader(data, offset, length);
            ByteBuilder builder = new ByteBuilder();
            System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
            Encoding encoding = Encoding.UTF8;
            try
            {
                encoding = Encoding.GetEncoding(charset);
            }
            catch
            {
                charset = "utf-8";
            }
            int position = 0;
            int index;
            // Text between encoded words is decoded with whichever charset is current at that
            // moment, and this may have been switched by an earlier word. White space alone
            // between two encoded words is dropped (RFC 2047 6.2), as it is across a folded line.
            while ((index = header.IndexOf("=?", position)) != -1)
            {
                // Plain text before a word is kept when it opens the header or holds non-white
                // content; whitespace alone between two words is dropped.
                if (index > position && (position == 0 || header.Substring(position, index - position).Trim().Length > 0))
                {
                    builder.AppendSegment(header.Substring(position, index - position));
                    byte[] array = builder.ToSegment().Bytes;
                    stringBuilder.Append(encoding.GetString(array, 0, array.Length));
                    builder.Clear();
                }
                position = index;
                // Finds the '?' after the charset, then the one after the encoding letter, and
                // only then "?=", so in "=?utf-8?Q?=41?=" the "?=" right after Q is not taken as
                // the end. With no closing, the word runs to the end of the header.
                index = header.IndexOf("?", position + 2);
                if (index != -1)
                {
                    int next = index + 1;
                    index = header.IndexOf("?", next);
                    if (index != -1)
                    {
                        next = index + 1;
                    }
                    index = header.IndexOf("?=", next);
                }
                // For "=?utf-8?Q?a_b?=" the word is "=?utf-8?Q?a_b", without "?=", and position
                // becomes 15, just past it.
                ByteString word = (index != -1) ? header.Substring(position, index - position) : header.Substring(position);
                position = ((index == -1) ? header.Length : (index + 2));
                string wordCharset;
                ByteString item = MimeHeaderEncoder.DecodeEncodedWord(word, out wordCharset);
                // Flushing before appending means the new word's bytes are later decoded with its
                // own charset.
                MimeHeaderEncoder.FlushOnCharsetChange(ref encoding, ref charset, stringBuilder, builder, wordCharset);
                builder.AppendSegment(item);
            }
            // Text after the last word, or the whole header when it holds no "=?", goes through
            // DecodeEncodedWord; without a '?' it comes back unchanged with an empty charset,
            // which triggers no switch.
            if (position < header.Length)
            {
                string wordCharset;
                ByteString rest = MimeHeaderEncoder.DecodeEncodedWord(header.Substring(position), out wordCharset);
                MimeHeaderEncoder.FlushOnCharsetChange(ref encoding, ref charset, stringBuilder, builder, wordCharset);
                builder.AppendSegment(rest);
            }
            // Whatever is still pending is decoded with the charset current at the end.
            if (builder.Length > 0)
            {
                byte[] remaining = builder.ToSegment().Bytes;
                stringBuilder.Append(encoding.GetString(remaining, 0, remaining.Length));
            }
            actualCharset = charset;
            return stringBuilder.ToString();
        }

        /// <summary>
        /// When a word names a different charset, compared case-insensitively, pending bytes are
        /// decoded with the old encoding first. An unknown new name leaves the old encoding and
        /// name in place, though the flush has already happened; an empty name changes nothing.
        /// </summary>
        private static void FlushOnCharsetChange(ref Encoding encoding, ref string charset, StringBuilder output, ByteBuilder pending, string newCharset)
        {
            if (!string.IsNullOrEmpty(newCharset) && string.Compare(newCharset, charset, true) != 0)
            {
                byte[] array = pending.ToSegment().Bytes;
                output.Append(encoding.GetString(array, 0, array.Length));
                pending.Clear();
                try
                {
                    encoding = Encoding.GetEncoding(newCharset);
                    charset = newCharset;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Expects "=?charset?X?text" with "?=" already removed. The charset lies between the first
        /// two '?', and one letter plus a '?' must follow; B or b decodes Base64, Q or q the Q
        /// form, any other letter returns the text as is.
        /// </summary>
        private static ByteString DecodeEncodedWord(ByteString word, out string charset)
        {
            charset = "";
            int start = word.IndexOf(63, 0);
            // Malformed words come back unchanged; charset stays empty unless the first two '?'
            // were found.
            if (start == -1)
            {
                return word;
            }
            start++;
            int end = word.IndexOf(63, start);
            if (end == -1)
            {
                return word;
            }
            charset = word.Substring(start, end - start).ToString();
            start = end + 1;
            // At least the encoding letter and its '?' must follow the charset.
            if (word.Length - start < 2 || word[start + 1] != 63)
            {
                return word;
            }
            if (word[start] == 98 || word[start] == 66)
            {
                return LicenseChecker.DecodeBase64Segment(word.Bytes, start + 2, word.Length - start - 2);
            }
            if (word[start] == 113 || word[start] == 81)
            {
                return LicenseChecker.DecodeQSegment(word.Bytes, start + 2, word.Length - start - 2);
            }
            return word.Substring(start + 2);
        }

        /// <summary>
        /// Splits on LF and trims each line; a space joins two lines only when neither holds "=?",
        /// so folds inside or next to encoded words vanish and adjacent words meet directly.
        /// </summary>
        private static ByteString UnfoldHeader(byte[] data, int offset, int length)
        {
            ByteString header = new ByteString(data, offset, length);
            ByteString[] lines = header.Split(10, true);
            // An empty split gives an empty header.
            if (lines.Length == 0)
            {
                return new ByteString();
            }
            ByteBuilder builder = new ByteBuilder();
            for (int i = 0; i < lines.Length - 1; i++)
            {
                ByteString line = lines[i].Trim();
                builder.AppendSegment(line);
                if (line.IndexOf("=?") == -1 && lines[i + 1].IndexOf("=?") == -1)
                {
                    builder.AppendByte(32);
                }
            }
            // The last line is appended with no space after it.
            builder.AppendSegment(lines[lines.Length - 1].Trim());
            return builder.ToSegment();
        }

        /// <summary>
        /// CR LF tab ends a folded line and starts the continuation with white space; its length of
        /// 3 is taken off the room of each later line.
        /// </summary>
        static public byte[] FoldSeparator = new byte[]
        {
          13,
          10,
          9
        };

        /// <summary>
        /// The '?' '=' that closes every encoded word; its length counts in the fold overhead.
        /// </summary>
        private static readonly byte[] EncodedWordSuffix = new byte[]
        {
          63,
          61
        };

        private enum EncodedWordState
        {
            Start,
            Charset,
            Encoding,
            Text
        }
    }
}
namespace IxneVexMail
{
    internal class MimeHeaderHelper
    {
    }
}
