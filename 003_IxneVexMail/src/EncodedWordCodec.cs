/// <summary>
/// Builds and reads RFC 2047 encoded words ("=?charset?B?...?=" or "=?charset?Q?...?=") for mail
/// header values. Encoding turns text into bytes in the named charset. It then passes the bytes
/// through when NeedsEncoding finds them short and printable, wraps them in one word, or spreads
/// them over several words joined by FoldingBreak so each line stays within 72 bytes. Each
/// character's bytes, sized from its lead byte, stay in one word. Decoding unfolds the lines and
/// walks the "=?" markers. Decoded bytes collect in a pending buffer that becomes text only when
/// the charset changes or the input ends.
/// </summary>
internal sealed class EncodedWordCodec {
    public static byte[] EncodeBase64Word(string text, string charset = "utf-8") {
        // The charset name goes straight to Encoding.GetEncoding, so an unknown name throws here;
        // only EncodeHeader(string) falls back to UTF-8.
        return EncodeBase64Word(System.Text.Encoding.GetEncoding(charset).GetBytes(text), charset);
    }
    public static byte[] EncodeBase64Word(byte[] data, string charset = "utf-8") {
        // One unfolded word: prefix, then the payload from zwvtxlcv.ztnrgynk over all of data,
        // then the "?=" suffix.
        byte[] prefix = BuildPrefix(charset, IxneVexMail.HeaderEncodingType.EncodingBase64);
        zwvtxlcj builder = new zwvtxlcj();
        builder.zkcvmdyy(prefix);
        builder.zkcvmdyw((zwvtxlci)zwvtxlcv.ztnrgynk(data, 0, data.Length, false, 76));
        builder.zkcvmdyy(WordSuffix);
        return builder.zkcvmdza().zlhakrya();
    }
    public static byte[] EncodeQuotedPrintableWord(string text, string charset = "utf-8") {
        return EncodeQuotedPrintableWord(System.Text.Encoding.GetEncoding(charset).GetBytes(text), charset);
    }
    public static byte[] EncodeQuotedPrintableWord(byte[] data, string charset = "utf-8") {
        byte[] prefix = BuildPrefix(charset, IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable);
        zwvtxlcj builder = new zwvtxlcj();
        builder.zkcvmdyy(prefix);
        // Same layout as the B word, with the payload from zwvtxlcx.znicxhkz.
        builder.zkcvmdyw((zwvtxlci)zwvtxlcx.znicxhkz(data, 0, data.Length));
        builder.zkcvmdyy(WordSuffix);
        return builder.zkcvmdza().zlhakrya();
    }
    public static string EncodeHeader(string text, string charset = "utf-8", IxneVexMail.HeaderEncodingType encodingType = IxneVexMail.HeaderEncodingType.EncodingAuto) {
        // An unknown charset name is swallowed, so the text becomes UTF-8 bytes while the word
        // prefix still carries the given name.
        System.Text.Encoding encoding = System.Text.Encoding.UTF8;
        try {
            if (string.Compare(charset, "utf-8", true) != 0) {
                encoding = System.Text.Encoding.GetEncoding(charset);
            }
        } catch {
        }
        byte[] encoded = EncodeHeader(encoding.GetBytes(text), charset, encodingType);
        // The result bytes are read back as UTF-8 whatever charset produced them; with
        // EncodingNone they are the charset's raw bytes.
        return System.Text.Encoding.UTF8.GetString(encoded, 0, encoded.Length);
    }
    public static byte[] EncodeHeader(byte[] data, string charset = "utf-8", IxneVexMail.HeaderEncodingType encodingType = IxneVexMail.HeaderEncodingType.EncodingAuto) {
        // Null or empty data yields an empty array. EncodingNone returns the bytes untouched.
        if (encodingType == IxneVexMail.HeaderEncodingType.EncodingNone || data == null || data.Length == 0) {
            return data ?? new byte[0];
        }
        // Auto keeps data as is when it fits and holds only bytes 32..126; the offset is 0 because
        // nothing precedes it on the line.
        if (encodingType == IxneVexMail.HeaderEncodingType.EncodingAuto && !NeedsEncoding(0, data)) {
            return data;
        }
        // Every type other than quoted-printable, Auto included, ends up as base64.
        if (encodingType != IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable) {
            return EncodeBase64Word(data, charset);
        }
        return EncodeQuotedPrintableWord(data, charset);
    }
    /// <summary>
    /// firstLineOffset is the count of bytes already on the first header line; it shrinks only the
    /// first word.
    /// </summary>
    public static byte[] EncodeFoldedHeader(int firstLineOffset, byte[] data, string charset = "utf-8", IxneVexMail.HeaderEncodingType encodingType = IxneVexMail.HeaderEncodingType.EncodingAuto, bool fold = true) {
        if (encodingType == IxneVexMail.HeaderEncodingType.EncodingNone || data == null || data.Length == 0) {
            return data ?? new byte[0];
        }
        if (encodingType == IxneVexMail.HeaderEncodingType.EncodingAuto && !NeedsEncoding(firstLineOffset, data)) {
            return data;
        }
        // Without folding, the whole value becomes one word whatever its length.
        if (!fold) {
            if (encodingType != IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable) {
                return EncodeBase64Word(data, charset);
            }
            return EncodeQuotedPrintableWord(data, charset);
        }
        if (encodingType != IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable) {
            return FoldBase64(firstLineOffset, data, data.Length, charset).zlhakrya();
        }
        return FoldQuotedPrintable(firstLineOffset, data, data.Length, charset).zlhakrya();
    }
    public static byte[] EncodeFoldedHeader(int firstLineOffset, string text, string charset = "utf-8", IxneVexMail.HeaderEncodingType encodingType = IxneVexMail.HeaderEncodingType.EncodingAuto, bool fold = true) {
        return EncodeFoldedHeader(firstLineOffset, System.Text.Encoding.GetEncoding(charset).GetBytes(text), charset, encodingType, fold);
    }
    private static zwvtxlci FoldQuotedPrintable(int firstLineOffset, byte[] data, int count, string charset) {
        int index = 0;
        int end = index + count;
        // Raw bytes for the current word collect in buffer and are encoded as one unit when the
        // word is flushed.
        int maxLineLength = 72;
        byte[] buffer = new byte[maxLineLength + 2];
        byte[] prefix = BuildPrefix(charset, IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable);
        int overhead = prefix.Length + WordSuffix.Length;
        // Example: "=?utf-8?Q?" is 10 bytes and "?=" is 2, so overhead is 12. With firstLineOffset
        // 10 the first word gets 72-10-12-2 = 48 encoded bytes and later words get 72-12-3 = 57.
        int available = maxLineLength - firstLineOffset - overhead - 2;
        int encodedLength = 0;
        int bufferLength = 0;
        bool isUtf8 = string.Compare(charset, "utf-8", true) == 0;
        zwvtxlcj builder = new zwvtxlcj();
        while (index < end) {
            // The length comes from the lead byte, so a multibyte character moves to the next word
            // whole instead of being split.
            int charLength = isUtf8 ? GetUtf8CharLength(data[index]) : GetMultiByteCharLength(data[index]);
            int charEncodedLength = GetQuotedPrintableLength(data, index, System.Math.Min(charLength, end - index));
            // The flushed word is followed by FoldingBreak. The loop repeats without advancing
            // index, so the character that did not fit starts the next word.
            if (encodedLength + charEncodedLength >= available) {
                builder.zkcvmdyy(prefix);
                builder.zkcvmdyw((zwvtxlci)zwvtxlcx.znicxhkz(buffer, 0, bufferLength));
                builder.zkcvmdyy(WordSuffix);
                builder.zkcvmdyy(FoldingBreak);
                available = maxLineLength - overhead - FoldingBreak.Length;
                encodedLength = 0;
                bufferLength = 0;
                continue;
            }
            for (int copied = 0; copied < charLength && index < end; copied++) {
                buffer[bufferLength++] = data[index++];
            }
            encodedLength += charEncodedLength;
        }
        // The last word gets no trailing break.
        if (bufferLength > 0) {
            builder.zkcvmdyy(prefix);
            builder.zkcvmdyw((zwvtxlci)zwvtxlcx.znicxhkz(buffer, 0, bufferLength));
            builder.zkcvmdyy(WordSuffix);
        }
        return builder.zkcvmdza();
    }
    /// <summary>
    /// Q-size estimate: '?', '=' and any byte outside 32..126 count 3 as an escape, others count 1.
    /// Example: UTF-8 "a?é" (a, ?, 0xC3, 0xA9) gives 1+3+3+3 = 10.
    /// </summary>
    private static int GetQuotedPrintableLength(byte[] data, int offset, int count) {
        int length = 0;
        int end = offset + count;
        while (offset < end) {
            byte value = data[offset++];
            if (value == 63) {
                length += 3;
                continue;
            }
            if (value >= 32 && value <= 60 || value >= 62 && value <= 126) {
                length++;
            } else {
                length += 3;
            }
        }
        return length;
    }
    private static zwvtxlci FoldBase64(int firstLineOffset, byte[] data, int count, string charset) {
        int index = 0;
        int end = index + count;
        int maxLineLength = 72;
        byte[] buffer = new byte[maxLineLength + 2];
        byte[] prefix = BuildPrefix(charset, IxneVexMail.HeaderEncodingType.EncodingBase64);
        int overhead = prefix.Length + WordSuffix.Length;
        int available = maxLineLength - firstLineOffset - overhead - 2;
        int bufferLength = 0;
        bool isUtf8 = string.Compare(charset, "utf-8", true) == 0;
        zwvtxlcj builder = new zwvtxlcj();
        while (index < end) {
            int charLength = isUtf8 ? GetUtf8CharLength(data[index]) : GetMultiByteCharLength(data[index]);
            // (n+2)/3*4 rounds n bytes up to whole groups of 3 and takes 4 per group. Example: 30
            // buffered bytes plus a 3-byte character give 35/3*4 = 44, still under a first-line
            // limit of 48.
            if ((bufferLength + charLength + 2) / 3 * 4 >= available) {
                builder.zkcvmdyy(prefix);
                builder.zkcvmdyw((zwvtxlci)zwvtxlcv.ztnrgynk(buffer, 0, bufferLength, false, 76));
                builder.zkcvmdyy(WordSuffix);
                builder.zkcvmdyy(FoldingBreak);
                available = maxLineLength - overhead - FoldingBreak.Length;
                bufferLength = 0;
                continue;
            }
            for (int copied = 0; copied < charLength && index < end; copied++) {
                buffer[bufferLength++] = data[index++];
            }
        }
        if (bufferLength > 0) {
            builder.zkcvmdyy(prefix);
            builder.zkcvmdyw((zwvtxlci)zwvtxlcv.ztnrgynk(buffer, 0, bufferLength, false, 76));
            builder.zkcvmdyy(WordSuffix);
        }
        return builder.zkcvmdza();
    }
    private static bool NeedsEncoding(int firstLineOffset, byte[] data) {
        // Even all-ASCII data is encoded when it is too long. Example: offset 10 and 70 bytes give
        // 82, which is over 76.
        if (data.Length + firstLineOffset + 2 > 76) {
            return true;
        }
        for (int index = 0; index < data.Length; index++) {
            byte value = data[index];
            // Any control byte or byte above 126 forces encoding.
            if (value < 32 || value > 126) {
                return true;
            }
        }
        return false;
    }
    private static byte[] BuildPrefix(string charset, IxneVexMail.HeaderEncodingType headerEncoding) {
        if (headerEncoding != IxneVexMail.HeaderEncodingType.EncodingBase64 && headerEncoding != IxneVexMail.HeaderEncodingType.EncodingQuotedPrintable) {
            // The prefix exists only for B and Q words; Auto and None are refused.
            throw new System.ArgumentException("Header encoding should be base64 or quoted-printable.", "headerEncoding");
        }
        string prefix = string.Format("=?{0}?{1}?", charset, headerEncoding == IxneVexMail.HeaderEncodingType.EncodingBase64 ? "B" : "Q");
        return System.Text.Encoding.UTF8.GetBytes(prefix);
    }
    private static int GetMultiByteCharLength(byte leadByte) {
        // Used for every charset except utf-8: any byte above 127 is taken as the lead of a 2-byte
        // character.
        if (leadByte > 127) {
            return 2;
        }
        return 1;
    }
    private static int GetUtf8CharLength(byte leadByte) {
        if (leadByte <= 127) {
            return 1;
        }
        // Lead bit patterns 110, 1110, 11110, 111110 and 1111110 give 2 to 6 bytes. Continuation
        // bytes (10xxxxxx), 0xFE and 0xFF fall through to 1.
        if (leadByte >> 5 == 6) {
            return 2;
        }
        if (leadByte >> 4 == 14) {
            return 3;
        }
        if (leadByte >> 3 == 30) {
            return 4;
        }
        if (leadByte >> 2 == 62) {
            return 5;
        }
        if (leadByte >> 1 == 126) {
            return 6;
        }
        return 1;
    }
    public static string DecodeHeader(string text, string charset, out string resultCharset) {
        // Null or empty input gives "" and an empty resultCharset.
        if (string.IsNullOrEmpty(text)) {
            resultCharset = "";
            return "";
        }
        System.Text.Encoding encoding = System.Text.Encoding.UTF8;
        try {
            // On an unknown charset the name is reset to "utf-8", and the byte overload starts
            // from that.
            encoding = System.Text.Encoding.GetEncoding(charset);
        } catch {
            charset = "utf-8";
        }
        byte[] data = encoding.GetBytes(text);
        return DecodeHeader(data, 0, data.Length, charset, out resultCharset);
    }
    public static string DecodeHeader(byte[] data, int offset, int count, string charset, out string resultCharset) {
        // Unfolding first lets the scan below see words that were split across folded lines as one
        // run.
        zwvtxlci text = Unfold(data, offset, count);
        zwvtxlcj pending = new zwvtxlcj();
        System.Text.StringBuilder result = new System.Text.StringBuilder();
        System.Text.Encoding encoding = System.Text.Encoding.UTF8;
        try {
            encoding = System.Text.Encoding.GetEncoding(charset);
        } catch {
            charset = "utf-8";
        }
        int position = 0;
        int start;
        // afterWord is set after a word that yielded a charset. Whitespace-only gaps between such
        // words are then dropped.
        bool afterWord = false;
        while ((start = text.zlhakrxj((zwvtxlci)"=?", position)) != -1) {
            // Plain text before the marker is decoded together with any pending word bytes, using
            // the current encoding.
            if (start > position && !(afterWord && IsBlank(text, position, start))) {
                pending.zkcvmdyw(text.zlhakrxz(position, start - position));
                byte[] plain = pending.zkcvmdza().zweukbiy;
                result.Append(encoding.GetString(plain, 0, plain.Length));
                pending.zkcvmdzd();
            }
            position = start;
            // The "?=" search starts after the '?' that ends the charset and the one after the
            // encoding letter. A Q payload that begins with '=' (as in "?Q?=C3") is then not
            // mistaken for the end.
            int end = text.zlhakrxj((zwvtxlci)"?", position + 2);
            if (end != -1) {
                int next = end + 1;
                end = text.zlhakrxj((zwvtxlci)"?", next);
                if (end != -1) {
                    next = end + 1;
                }
                end = text.zlhakrxj((zwvtxlci)"?=", next);
            }
            // Without a closing "?=", the rest of the text becomes the word. The word never
            // includes the "?=".
            zwvtxlci word = end != -1 ? text.zlhakrxz(position, end - position) : text.zlhakrxy(position);
            position = end != -1 ? end + 2 : text.zweukbix;
            string wordCharset;
            zwvtxlci decoded = DecodeWord(word, out wordCharset);
            SwitchCharset(ref encoding, ref charset, result, pending, wordCharset);
            // Bytes from neighbouring words with the same charset join in pending, so a multibyte
            // character split across two words decodes as one.
            pending.zkcvmdyw(decoded);
            afterWord = !string.IsNullOrEmpty(wordCharset);
        }
        if (position < text.zweukbix) {
            string tailCharset;
            // DecodeWord returns the tail unchanged when it lacks two '?' marks.
            zwvtxlci tail = DecodeWord(text.zlhakrxy(position), out tailCharset);
            SwitchCharset(ref encoding, ref charset, result, pending, tailCharset);
            pending.zkcvmdyw(tail);
        }
        if (pending.zelakjyk > 0) {
            byte[] rest = pending.zkcvmdza().zweukbiy;
            result.Append(encoding.GetString(rest, 0, rest.Length));
        }
        // This is the last charset switched to, or else the starting one.
        resultCharset = charset;
        return result.ToString();
    }
    private static void SwitchCharset(ref System.Text.Encoding encoding, ref string charset, System.Text.StringBuilder result, zwvtxlcj pending, string newCharset) {
        if (string.IsNullOrEmpty(newCharset) || string.Compare(newCharset, charset, true) == 0) {
            return;
        }
        // The bytes gathered so far are decoded with the old encoding before it changes.
        byte[] pendingBytes = pending.zkcvmdza().zweukbiy;
        result.Append(encoding.GetString(pendingBytes, 0, pendingBytes.Length));
        pending.zkcvmdzd();
        // An unknown new name leaves the old encoding and name in place, so the following bytes
        // decode with them.
        try {
            encoding = System.Text.Encoding.GetEncoding(newCharset);
            charset = newCharset;
        } catch {
        }
    }
    private static bool IsBlank(zwvtxlci text, int offset, int end) {
        for (int index = offset; index < end; index++) {
            // Only spaces (32) and tabs (9) count as blank.
            if (text[index] != 32 && text[index] != 9) {
                return false;
            }
        }
        return true;
    }
    /// <summary>
    /// Parses "=?charset?X?payload", with the closing "?=" already removed. Example:
    /// "=?utf-8?Q?a=3Db" gives charset "utf-8" and the Q branch gets "a=3Db".
    /// </summary>
    private static zwvtxlci DecodeWord(zwvtxlci word, out string charset) {
        charset = "";
        int start = 0;
        int end = word.zlhakrxp(63, start);
        // Fewer than two '?' marks mean plain text: the word comes back unchanged with an empty
        // charset.
        if (end == -1) {
            return word;
        }
        end++;
        start = end;
        end = word.zlhakrxp(63, start);
        if (end == -1) {
            return word;
        }
        charset = word.zlhakrxz(start, end - start).ToString();
        end++;
        start = end;
        // From here on charset stays set even when the word is returned as is for lacking the
        // letter and its '?'.
        if (word.zweukbix - start < 2) {
            return word;
        }
        if (word[start + 1] != 63) {
            return word;
        }
        // B and Q match in either case. Any other letter returns the payload bytes undecoded.
        if (word[start] == 98 || word[start] == 66) {
            return zwvtxlcv.ztnrgynu(word.zweukbiy, start + 2, word.zweukbix - start - 2);
        }
        if (word[start] == 113 || word[start] == 81) {
            return zwvtxlcx.znicxhll(word.zweukbiy, start + 2, word.zweukbix - start - 2);
        }
        return word.zlhakrxy(start + 2);
    }
    private static zwvtxlci Unfold(byte[] data, int offset, int count) {
        // Lines are split at LF (byte 10).
        zwvtxlci[] lines = new zwvtxlci(data, offset, count).zlhakrwd(10, true);
        if (lines.Length == 0) {
            return new zwvtxlci();
        }
        zwvtxlcj builder = new zwvtxlcj();
        for (int index = 0; index < lines.Length - 1; index++) {
            zwvtxlci line = lines[index].zlhakrwu();
            builder.zkcvmdyw(line);
            // A space goes between two lines only when neither holds "=?". Lines carrying encoded
            // words are joined with nothing between them.
            if (line.zlhakrxh((zwvtxlci)"=?") == -1 && lines[index + 1].zlhakrxh((zwvtxlci)"=?") == -1) {
                builder.zkcvmdyz(32);
            }
        }
        builder.zkcvmdyw(lines[lines.Length - 1].zlhakrwu());
        return builder.zkcvmdza();
    }
    public EncodedWordCodec() {
    }
    /// <summary>
    /// CR LF TAB ends a folded line and starts the continuation with whitespace. Its 3 bytes come
    /// off the room on every line after the first.
    /// </summary>
    public static byte[] FoldingBreak = new byte[]{13, 10, 9};
    /// <summary>
    /// The "?=" that closes every encoded word; its length counts toward the per-word overhead.
    /// </summary>
    private static readonly byte[] WordSuffix = new byte[]{63, 61};
    private enum DecodeState : int {
        None = 0,
        Charset = 1,
        Encoding = 2,
        Text = 3,
    }
}
