/*
 * Turns header text into RFC 2047 encoded words (B or Q) and decodes such headers back into
 * strings. EncodeHeader and EncodeHeaderField first decide whether the bytes can pass through
 * unchanged, then either build one word or call FoldQuotedPrintable/FoldBase64 to split the input
 * into several words joined by FoldingWhitespace. Each word is GetWordPrefix output, then the
 * encoder output, then EncodedWordSuffix. DecodeHeader unfolds the lines, finds each encoded word
 * and decodes it with DecodeWord. Decoded bytes wait in a pending buffer that SwitchCharset
 * converts to text whenever the charset changes.
 */
using System;
using System.Text;

/// <summary>
/// Static helpers only; the shared state is the two byte arrays declared at the end.
/// </summary>
internal sealed class MimeHeaderCodec
{
    /// <summary>
    /// Encodes, using the Base64-encoding specified in RFC 2047.
    /// </summary>
    /// <returns>
    /// The result is a single word to be used in contexts of unstructured 
    /// header field bodies (like Subject).
    /// </returns>
    public static byte[] EncodeWordBase64(string text, string charset = "utf-8")
    {
        // Unlike EncodeHeader(string), nothing here catches an unresolvable charset, so the
        // exception from Encoding.GetEncoding reaches the caller.
        return MimeHeaderCodec.EncodeWordBase64(Encoding.GetEncoding(charset).GetBytes(text), charset);
    }

    /// <summary>
    /// Encodes, using the Base64-encoding specified in RFC 2047.
    /// </summary>
    /// <returns>
    /// The result is a single word to be used in contexts of unstructured 
    /// header field bodies (like Subject).
    /// </returns>
    public static byte[] EncodeWordBase64(byte[] data, string charset = "utf-8")
    {
        // The parts are passed to builder in a fixed order: prefix, the zqwrltmz.zfpsobxj output
        // over all of data, then EncodedWordSuffix. No splitting happens here; FoldBase64 is the
        // path that produces several words.
        byte[] prefix = MimeHeaderCodec.GetWordPrefix(charset, IxneVexMail.HeaderEncodingType.EncodingBase64);
        zqwrltmn builder = new zqwrltmn();
        builder.zpwxvgoo(prefix);
        builder.zpwxvgom(zqwrltmz.zfpsobxj(data, 0, data.Length, false, 76));
        builder.zpwxvgoo(MimeHeaderCodec.EncodedWordSuffix);
        return builder.zpwxvgoq().zdvjgvtb();
    }

    /// <summary>
    /// Encodes, using the Quoted-Printable encoding specified in RFC 2047.
    /// </summary>
    /// <returns>
    /// The result is a single special word to be used in contexts of unstructured 
    /// header field bodies (like Subject).
    /// </returns>
    public static byte[] EncodeWordQuotedPrintable(string text, string charset = "utf-8")
    {
        return MimeHeaderCodec.EncodeWordQuotedPrintable(Encoding.GetEncoding(charset).GetBytes(text), charset);
    }

    /// <summary>
    /// Encodes, using the Quoted-Printable encoding specified in RFC 2047.
    /// </summary>
    /// <returns>
    /// The result is a single special word to be used in contexts of unstructured 
    /// header field bodies (like Subject).
    /// </returns>
    public static byte[] EncodeWordQuotedPrintable(byte[] data, string charset = "utf-8")
    {
        // Same assembly as the Base64 word, with zqwrltnb.zaknvpyv producing the payload and a Q
        // prefix.
        byte[] prefix = MimeHeaderCodec.GetWordPrefix(charset, IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable);
        zqwrltmn builder = new zqwrltmn();
        builder.zpwxvgoo(prefix);
        builder.zpwxvgom(zqwrltnb.zaknvpyv(data, 0, data.Length));
        builder.zpwxvgoo(MimeHeaderCodec.EncodedWordSuffix);
        return builder.zpwxvgoq().zdvjgvtb();
    }

    public static string EncodeHeader(string text, string charset = "utf-8", IxneVexMail.HeaderEncodingType headerEncoding = IxneVexMail.HeaderEncodingType.EncodingAuto)
    {
        // UTF-8 is the default. If Encoding.GetEncoding rejects the name, the failure is
        // swallowed: the text is converted as UTF-8, but the unchanged charset name still goes
        // into the word prefix.
        Encoding encoding = Encoding.UTF8;
        try
        {
            if (string.Compare(charset, "utf-8", true) != 0)
            {
                encoding = Encoding.GetEncoding(charset);
            }
        }
        catch
        {
        }

        byte[] encoded = MimeHeaderCodec.EncodeHeader(encoding.GetBytes(text), charset, headerEncoding);
        // The result bytes are always read back as UTF-8, whatever charset produced them.
        return Encoding.UTF8.GetString(encoded, 0, encoded.Length);
    }

    public static byte[] EncodeHeader(byte[] data, string charset = "utf-8", IxneVexMail.HeaderEncodingType headerEncoding = IxneVexMail.HeaderEncodingType.EncodingAuto)
    {
        // EncodingNone, null and empty input skip encoding. The same array instance comes back, or
        // a new empty array for null.
        if (headerEncoding == IxneVexMail.HeaderEncodingType.EncodingNone
            || data == null
            || data.Length == 0)
        {
            if (data != null)
            {
                return data;
            }

            return new byte[0];
        }

        // In Auto mode, bytes that NeedsEncoding accepts at offset 0 are returned unchanged.
        // Otherwise Auto falls through to Base64, since only an explicit QuotedPrintable request
        // picks Q.
        if (headerEncoding == IxneVexMail.HeaderEncodingType.EncodingAuto
            && MimeHeaderCodec.NeedsEncoding(0, data) == false)
        {
            return data;
        }

        if (headerEncoding == IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable)
        {
            return MimeHeaderCodec.EncodeWordQuotedPrintable(data, charset);
        }

        return MimeHeaderCodec.EncodeWordBase64(data, charset);
    }

    /// <summary>
    /// Makes the same decisions as EncodeHeader(byte[]). Here offset, the columns already used on
    /// the line, feeds both the length check and the folding budget. fold chooses between one
    /// single word and a sequence of words separated by FoldingWhitespace.
    /// </summary>
    public static byte[] EncodeHeaderField(int offset, byte[] data, string charset = "utf-8", IxneVexMail.HeaderEncodingType headerEncoding = IxneVexMail.HeaderEncodingType.EncodingAuto, bool fold = true)
    {
        if (headerEncoding == IxneVexMail.HeaderEncodingType.EncodingNone
            || data == null
            || data.Length == 0)
        {
            if (data != null)
            {
                return data;
            }

            return new byte[0];
        }

        if (headerEncoding == IxneVexMail.HeaderEncodingType.EncodingAuto
            && MimeHeaderCodec.NeedsEncoding(offset, data) == false)
        {
            return data;
        }

        // Without folding, explicit QuotedPrintable gives a Q word and every other mode that gets
        // this far gives a B word.
        if (fold == false)
        {
            if (headerEncoding == IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable)
            {
                return MimeHeaderCodec.EncodeWordQuotedPrintable(data, charset);
            }
            else
            {
                return MimeHeaderCodec.EncodeWordBase64(data, charset);
            }
        }

        if (headerEncoding == IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable)
        {
            return MimeHeaderCodec.FoldQuotedPrintable(offset, data, data.Length, charset).zdvjgvtb();
        }

        return MimeHeaderCodec.FoldBase64(offset, data, data.Length, charset).zdvjgvtb();
    }

    public static byte[] EncodeHeaderField(int offset, string text, string charset = "utf-8", IxneVexMail.HeaderEncodingType headerEncoding = IxneVexMail.HeaderEncodingType.EncodingAuto, bool fold = true)
    {
        return MimeHeaderCodec.EncodeHeaderField(offset, Encoding.GetEncoding(charset).GetBytes(text), charset, headerEncoding, fold);
    }

    /// <summary>
    /// Splits data into consecutive Q words that each hold only whole characters. Characters are
    /// measured with GetUtf8CharLength for utf-8 and GetDoubleByteCharLength for any other charset,
    /// and priced with GetQEncodedLength.
    /// </summary>
    private static zqwrltmm FoldQuotedPrintable(int offset, byte[] data, int count, string charset)
    {
        bool isUtf8 = string.Compare(charset, "utf-8", true) == 0;
        int maxLineLength = 72;
        byte[] buffer = new byte[maxLineLength + 2];
        byte[] prefix = MimeHeaderCodec.GetWordPrefix(charset, IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable);
        int wrapperLength = prefix.Length + MimeHeaderCodec.EncodedWordSuffix.Length;
        // The first-line budget subtracts offset, the prefix and suffix, and two more columns.
        // With utf-8 the prefix is 10 bytes and the suffix 2, so wrapperLength is 12; offset 9
        // then gives 72 - 9 - 12 - 2 = 49.
        int limit = maxLineLength - offset - wrapperLength - 2;
        int position = 0;
        int end = position + count;
        int bufferCount = 0;
        int encodedLength = 0;
        zqwrltmn builder = new zqwrltmn();
        while (position < end)
        {
            int charLength = isUtf8 == true ? MimeHeaderCodec.GetUtf8CharLength(data[position]) : MimeHeaderCodec.GetDoubleByteCharLength(data[position]);
            int charEncodedLength = MimeHeaderCodec.GetQEncodedLength(data, position, charLength);
            // When the next character would reach or pass the limit, the buffer is emitted as a
            // word and the budget becomes 72 - 12 - 3 = 57 for utf-8 continuation lines, since
            // offset no longer counts. The loop continues without advancing position, so the same
            // character starts the next word.
            if (encodedLength + charEncodedLength >= limit)
            {
                builder.zpwxvgoo(prefix);
                builder.zpwxvgom(zqwrltnb.zaknvpyv(buffer, 0, bufferCount));
                builder.zpwxvgoo(MimeHeaderCodec.EncodedWordSuffix);
                builder.zpwxvgoo(MimeHeaderCodec.FoldingWhitespace);
                limit = maxLineLength - wrapperLength - MimeHeaderCodec.FoldingWhitespace.Length;
                encodedLength = 0;
                bufferCount = 0;
                continue;
            }

            // Copies the whole character so a multibyte sequence never straddles two words;
            // position < end stops a truncated sequence at the end of data.
            for (int i = 0; i < charLength && position < end; i++)
            {
                buffer[bufferCount++] = data[position++];
            }

            encodedLength += charEncodedLength;
        }

        // The remaining buffer becomes the last word, with no FoldingWhitespace after it.
        if (bufferCount > 0)
        {
            builder.zpwxvgoo(prefix);
            builder.zpwxvgom(zqwrltnb.zaknvpyv(buffer, 0, bufferCount));
            builder.zpwxvgoo(MimeHeaderCodec.EncodedWordSuffix);
        }

        return builder.zpwxvgoq();
    }

    /// <summary>
    /// Predicts the Q-encoded size of count bytes starting at offset. A byte in 32..126 other than
    /// 61 and 63 costs one; those two and anything outside the range cost three, the =XX escape
    /// form. Example: bytes 65, 63, 200 cost 1 + 3 + 3 = 7.
    /// </summary>
    private static int GetQEncodedLength(byte[] data, int offset, int count)
    {
        int length = 0;
        int end = offset + count;
        while (offset < end)
        {
            byte value = data[offset++];
            if (value == 63)
            {
                length += 3;
            }
            else if (value >= 32 && value <= 60 || value >= 62 && value <= 126)
            {
                length++;
            }
            else
            {
                length += 3;
            }
        }

        return length;
    }

    /// <summary>
    /// Same folding scheme as FoldQuotedPrintable, but for B words. The cost check recomputes the
    /// Base64 length of the buffer plus the next character instead of keeping a running total.
    /// </summary>
    private static zqwrltmm FoldBase64(int offset, byte[] data, int count, string charset)
    {
        bool isUtf8 = string.Compare(charset, "utf-8", true) == 0;
        int maxLineLength = 72;
        byte[] buffer = new byte[maxLineLength + 2];
        byte[] prefix = MimeHeaderCodec.GetWordPrefix(charset, IxneVexMail.HeaderEncodingType.EncodingBase64);
        int wrapperLength = prefix.Length + MimeHeaderCodec.EncodedWordSuffix.Length;
        int limit = maxLineLength - offset - wrapperLength - 2;
        int position = 0;
        int end = position + count;
        int bufferCount = 0;
        zqwrltmn builder = new zqwrltmn();
        while (position < end)
        {
            int charLength = isUtf8 == true ? MimeHeaderCodec.GetUtf8CharLength(data[position]) : MimeHeaderCodec.GetDoubleByteCharLength(data[position]);
            // Padded Base64 length: the byte count rounded up to a multiple of three, times four.
            // Example: 10 buffered bytes plus a 3-byte character give (10 + 3 + 2) / 3 * 4 = 20.
            int encodedLength = (bufferCount + charLength + 2) / 3 * 4;
            // Reaching or exceeding the limit flushes the buffer as a word, then retries the same
            // character under the continuation budget.
            if (encodedLength >= limit)
            {
                builder.zpwxvgoo(prefix);
                builder.zpwxvgom(zqwrltmz.zfpsobxj(buffer, 0, bufferCount, false, 76));
                builder.zpwxvgoo(MimeHeaderCodec.EncodedWordSuffix);
                builder.zpwxvgoo(MimeHeaderCodec.FoldingWhitespace);
                limit = maxLineLength - wrapperLength - MimeHeaderCodec.FoldingWhitespace.Length;
                bufferCount = 0;
                continue;
            }

            for (int i = 0; i < charLength && position < end; i++)
            {
                buffer[bufferCount++] = data[position++];
            }
        }

        if (bufferCount > 0)
        {
            builder.zpwxvgoo(prefix);
            builder.zpwxvgom(zqwrltmz.zfpsobxj(buffer, 0, bufferCount, false, 76));
            builder.zpwxvgoo(MimeHeaderCodec.EncodedWordSuffix);
        }

        return builder.zpwxvgoq();
    }

    /// <summary>
    /// Returns true when the length plus offset plus two exceeds 76, or when any byte lies outside
    /// 32..126. Example: offset 9 with 66 plain bytes gives 77, so even plain text gets encoded.
    /// </summary>
    private static bool NeedsEncoding(int offset, byte[] data)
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

    /// <summary>
    /// Builds the opening of a word from the charset name and B or Q as UTF-8 bytes. Any other
    /// encoding type throws, which is why callers settle Auto before reaching the encoders.
    /// </summary>
    private static byte[] GetWordPrefix(string charset, IxneVexMail.HeaderEncodingType headerEncoding)
    {
        if (headerEncoding != IxneVexMail.HeaderEncodingType.EncodingBase64 && headerEncoding != IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable)
        {
            throw new ArgumentException("Header encoding should be base64 or quoted-printable.", "headerEncoding");
        }

        string s = string.Format("=?{0}?{1}?", charset, headerEncoding == IxneVexMail.HeaderEncodingType.EncodingBase64 ? "B" : "Q");
        return Encoding.UTF8.GetBytes(s);
    }

    /// <summary>
    /// Treats every byte above 127 as the lead of a two-byte character, so other charsets are
    /// measured in one- or two-byte units.
    /// </summary>
    private static int GetDoubleByteCharLength(byte value)
    {
        if (value > 127)
        {
            return 2;
        }

        return 1;
    }

    /// <summary>
    /// Reads the sequence length from the high bits of a UTF-8 lead byte. Example: 226 &gt;&gt; 4
    /// is 14, giving 3 bytes; 195 &gt;&gt; 5 is 6, giving 2. Continuation bytes and unmatched
    /// patterns return 1, so the folding loop still advances.
    /// </summary>
    private static int GetUtf8CharLength(byte value)
    {
        if (value <= 127)
        {
            return 1;
        }

        if (value >> 5 == 6)
        {
            return 2;
        }

        if (value >> 4 == 14)
        {
            return 3;
        }

        if (value >> 3 == 30)
        {
            return 4;
        }

        if (value >> 2 == 62)
        {
            return 5;
        }

        if (value >> 1 == 126)
        {
            return 6;
        }

        return 1;
    }

    /// <summary>
    /// Null or empty text yields an empty string and an empty lastCharset. If charset fails to
    /// resolve, the text is converted as UTF-8 and the name utf-8 is passed on instead.
    /// </summary>
    public static string DecodeHeader(string text, string charset, out string lastCharset)
    {
        if (string.IsNullOrEmpty(text))
        {
            lastCharset = "";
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

        byte[] array = encoding.GetBytes(text);
        return MimeHeaderCodec.DecodeHeader(array, 0, array.Length, charset, out lastCharset);
    }

    /// <summary>
    /// lastCharset reports the charset in force after the last word. It starts as the given name,
    /// or utf-8 when that name fails to resolve.
    /// </summary>
    public static string DecodeHeader(byte[] data, int offset, int count, string charset, out string lastCharset)
    {
        zqwrltmn pending = new zqwrltmn();
        StringBuilder stringBuilder = new StringBuilder();
        zqwrltmm text = MimeHeaderCodec.UnfoldHeader(data, offset, count);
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
        while ((index = text.zdvjgvsk("=?", position)) != -1)
        {
            // Text before a word is kept if it starts the header or its zdvjgvrv() result is
            // non-empty; otherwise it is dropped and the words join directly. The kept gap goes
            // into pending, so bytes still held from the previous word are converted together with
            // it.
            if (index > position
                && (position == 0 || text.zdvjgvta(position, index - position).zdvjgvrv().zjdhohfq > 0))
            {
                pending.zpwxvgom(text.zdvjgvta(position, index - position));
                byte[] array = pending.zpwxvgoq().zjdhohfr;
                stringBuilder.Append(encoding.GetString(array, 0, array.Length));
                pending.zpwxvgot();
            }

            position = index;
            // Skips the separator after the charset and the one after the encoding byte before
            // searching for the terminator, so neither is mistaken for it. If the second separator
            // is missing, the search starts right after the first.
            index = text.zdvjgvsk("?", position + 2);
            if (index != -1)
            {
                int next = index + 1;
                index = text.zdvjgvsk("?", next);
                if (index != -1)
                {
                    next = index + 1;
                }

                index = text.zdvjgvsk("?=", next);
            }

            // A word with no terminator runs to the end of the text and ends the loop. The
            // terminator is excluded from word, and position skips its two bytes.
            zqwrltmm word = index != -1 ? text.zdvjgvta(position, index - position) : text.zdvjgvsz(position);
            position = index != -1 ? index + 2 : text.zjdhohfq;

            string partCharset;
            zqwrltmm bytes = MimeHeaderCodec.DecodeWord(word, out partCharset);
            // SwitchCharset runs before the new bytes are added, so pending holds only bytes of
            // the previous charset when it is flushed.
            MimeHeaderCodec.SwitchCharset(ref encoding, ref charset, stringBuilder, pending, partCharset);
            pending.zpwxvgom(bytes);
        }

        // Trailing bytes also go through DecodeWord, which returns them unchanged when they lack
        // two separators.
        if (position < text.zjdhohfq)
        {
            string restCharset;
            zqwrltmm bytes2 = MimeHeaderCodec.DecodeWord(text.zdvjgvsz(position), out restCharset);
            MimeHeaderCodec.SwitchCharset(ref encoding, ref charset, stringBuilder, pending, restCharset);
            pending.zpwxvgom(bytes2);
        }

        // Whatever remains in pending is converted with the encoding in force at the end.
        if (pending.zinvqheh > 0)
        {
            byte[] array2 = pending.zpwxvgoq().zjdhohfr;
            stringBuilder.Append(encoding.GetString(array2, 0, array2.Length));
        }

        lastCharset = charset;
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Acts only when a word names a charset that differs, ignoring case, from the current one.
    /// pending is converted with the old encoding and cleared, then the new encoding is tried. If
    /// it fails, encoding and charset stay unchanged.
    /// </summary>
    private static void SwitchCharset(ref Encoding encoding, ref string charset, StringBuilder output, zqwrltmn pending, string newCharset)
    {
        if (!string.IsNullOrEmpty(newCharset)
            && string.Compare(newCharset, charset, true) != 0)
        {
            byte[] bytes = pending.zpwxvgoq().zjdhohfr;
            output.Append(encoding.GetString(bytes, 0, bytes.Length));
            pending.zpwxvgot();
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
    /// Reads the charset between the first two separator bytes (63), then expects one encoding byte
    /// followed by another separator, and decodes the rest. Example: with separators at 1 and 7,
    /// the charset is bytes 2..6, start becomes 8, byte 9 must be a separator, and the payload
    /// starts at 10.
    /// </summary>
    private static zqwrltmm DecodeWord(zqwrltmm word, out string charset)
    {
        charset = "";
        int start = 0;
        int end = word.zdvjgvsq(63, start);
        if (end == -1)
        {
            return word;
        }

        end++;
        start = end;
        end = word.zdvjgvsq(63, start);
        if (end == -1)
        {
            return word;
        }

        charset = word.zdvjgvta(start, end - start).ToString();
        end++;
        start = end;
        // Fewer than two bytes after the charset, or no separator after the encoding byte, return
        // the word whole, with charset already set.
        if (word.zjdhohfq - start < 2)
        {
            return word;
        }

        if (word[start + 1] != 63)
        {
            return word;
        }

        // 98 or 66 routes the payload to zqwrltmz.zfpsobxt, and 113 or 81 to zqwrltnb.zaknvpzh;
        // these are the classes the B and Q encoders use. Any other byte returns the payload
        // undecoded.
        if (word[start] == 98 || word[start] == 66)
        {
            return zqwrltmz.zfpsobxt(word.zjdhohfr, start + 2, word.zjdhohfq - start - 2);
        }

        if (word[start] == 113 || word[start] == 81)
        {
            return zqwrltnb.zaknvpzh(word.zjdhohfr, start + 2, word.zjdhohfq - start - 2);
        }

        return word.zdvjgvsz(start + 2);
    }

    /// <summary>
    /// Splits on byte 10 and appends each line through zdvjgvrv. A byte 32 is inserted only when
    /// neither the line nor the next raw line contains the opener, so encoded words across a fold
    /// join with no gap. Input that yields no lines gives an empty result.
    /// </summary>
    private static zqwrltmm UnfoldHeader(byte[] data, int offset, int count)
    {
        zqwrltmm[] lines = new zqwrltmm(data, offset, count).zdvjgvre(10, true);
        if (lines.Length == 0)
        {
            return new zqwrltmm();
        }

        zqwrltmn builder = new zqwrltmn();
        for (int i = 0; i < lines.Length - 1; i++)
        {
            zqwrltmm line = lines[i].zdvjgvrv();
            builder.zpwxvgom(line);
            if (line.zdvjgvsi("=?") == -1
                && lines[i + 1].zdvjgvsi("=?") == -1)
            {
                builder.zpwxvgop(32);
            }
        }

        builder.zpwxvgom(lines[lines.Length - 1].zdvjgvrv());
        return builder.zpwxvgoq();
    }

    /// <summary>
    /// Written after each folded word except the last; its three-byte length is subtracted from the
    /// continuation budget in both folding methods.
    /// </summary>
    public static byte[] FoldingWhitespace = new byte[]
    {
        13,
        10,
        9
    };

    /// <summary>
    /// Closes every encoded word built here; its length counts toward wrapperLength when folding.
    /// </summary>
    private static readonly byte[] EncodedWordSuffix = new byte[]
    {
        63,
        61
    };

    private enum WordState
    {
        Text,
        Charset,
        Encoding,
        EncodedText
    }
}
