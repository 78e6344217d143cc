/// <summary>
/// Turns bytes into hexadecimal digit bytes, two per input byte with the high nibble first, and
/// escapes text by keeping ASCII letters, digits, hyphen and period while writing other characters
/// as hex codes. The static Encode methods build a private instance that carries only the
/// letter-case choice. EncodeBytes then sizes the output, ValidateArguments checks the range
/// against it, and EncodeCore fills it from one of two digit tables.
/// </summary>
internal sealed class HexCodec {
    //fields
    private readonly bool lowerCase;
    //constructors
    private HexCodec(bool lowerCase) {
        this.lowerCase = lowerCase;
    }
    //methods
    public static string EncodeToString(byte[] input, int startIndex, int length, bool lowerCase) {
        return HexCodec.Encode(input, startIndex, length, lowerCase).ToString();
    }
    public static IxneVexMail.ByteString Encode(byte[] input, int startIndex, int length, bool lowerCase) {
        HexCodec codec = new HexCodec(lowerCase);
        return (IxneVexMail.ByteString)codec.EncodeBytes(input, startIndex, length); }
    public static string EscapeString(string text, bool lowerCase) {
        System.Text.StringBuilder builder = new System.Text.StringBuilder();
        for (int i = 0; i < text.Length; i++) {
            char c = text[i];
            // Characters in this set are copied unchanged; every other character becomes hex
            // digits with no separator.
            if ((c >= 48 /* 0 */ && c <= 57) || (c >= 97 /* a */ && c <= 122 /* z */) || (c >= 65 /* A */ && c <= 90 /* Z */) || (c == 45 /* - */ || c == 46 /* . */)) {
                builder.Append(c);
            } else {
                // Characters up to 255 take two digits and others take four, so a space gives "20"
                // and the euro sign (8364) gives "20ac".
                builder.Append((c <= 255) ? System.Convert.ToByte(c).ToString("x2") : ((int)c).ToString("x4"));
            }
        }
        // The case change covers the whole result, including copied letters, so "A b" with
        // lowerCase gives "a20b".
        if (lowerCase) {
            return builder.ToString().ToLower();
        } else {
            return builder.ToString().ToUpper();
        }
    }
    private byte[] EncodeBytes(byte[] input, int startIndex, int length) {
        // The buffer is sized at twice the length before validation, and ValidateArguments checks
        // it against that same size.
        byte[] output = new byte[this.GetEncodedLength(length)];
        this.ValidateArguments(input, startIndex, length, output);
        this.EncodeCore(input, startIndex, length, output);
        return output;
    }
    private void EncodeCore(byte[] input, int startIndex, int length, byte[] output) {
        int i = 0;
        int c = startIndex + length;
        // Each input byte writes two output bytes, so i stays at twice the number of bytes
        // consumed.
        while (startIndex < c) {
            byte value = input[startIndex++];
            if (this.lowerCase) {
                // Shift binds tighter than the mask, so the high nibble comes first; 0x3C gives
                // '3' then 'c'.
                output[i++] = HexCodec.LowerHexDigits[(int)(value >> 4 & 15)];
                output[i++] = HexCodec.LowerHexDigits[(int)(value & 15)];
            } else {
                output[i++] = HexCodec.UpperHexDigits[(int)(value >> 4 & 15)];
                output[i++] = HexCodec.UpperHexDigits[(int)(value & 15)];
            }
        }
    }
    private void ValidateArguments(byte[] input, int startIndex, int length, byte[] output) {
        if (input == null) {
            throw new System.ArgumentNullException("input");
        }
        // startIndex may equal input.Length, which passes only with a length of 0 and yields an
        // empty result.
        if (startIndex < 0 || startIndex > input.Length) {
            throw new System.ArgumentOutOfRangeException("startIndex");
        }
        // Comparing with the remaining count rather than summing startIndex and length keeps the
        // check from overflowing.
        if (length < 0 || length > input.Length - startIndex) {
            throw new System.ArgumentOutOfRangeException("length");
        }
        if (output == null) {
            throw new System.ArgumentNullException("output");
        }
        if (output.Length < this.GetEncodedLength(length)) {
            throw new System.ArgumentException("The output buffer is not large enough to contain the encoded input.", "output");
        }
    }
    private int GetEncodedLength(int length) {
        // Five input bytes need ten output bytes.
        return length * 2;
    }
    //static fields
    private static readonly byte[] UpperHexDigits = new byte[] {
        48 /* 0 */,
        49 /* 1 */,
        50 /* 2 */,
        51 /* 3 */,
        52 /* 4 */,
        53 /* 5 */,
        54 /* 6 */,
        55 /* 7 */,
        56 /* 8 */,
        57 /* 9 */,
        65 /* A */,
        66 /* B */,
        67 /* C */,
        68 /* D */,
        69 /* E */,
        70 /* F */
    };
    //static fields
    private static readonly byte[] LowerHexDigits = new byte[] {
        48 /* 0 */,
        49 /* 1 */,
        50 /* 2 */,
        51 /* 3 */,
        52 /* 4 */,
        53 /* 5 */,
        54 /* 6 */,
        55 /* 7 */,
        56 /* 8 */,
        57 /* 9 */,
        97 /* a */,
        98 /* b */,
        99 /* c */,
        100 /* d */,
        101 /* e */,
        102 /* f */
    };
}
