/*
 * Splits a zwvtxlci byte buffer into IMAP-style tokens with a single forward cursor. ReadToken
 * first skips whitespace, then chooses by the next byte: a quote starts a quoted string, '{' a
 * literal length and a backslash a flag. Atom bytes form an atom or NIL, and the end of the data
 * gives the zngxyqoj kind. Every other byte becomes a one-byte token. The public Read helpers each
 * call ReadToken and throw MailServerException with "BAD" when the kind is not the one expected.
 * All methods share the cursor, so calls must follow the order of the data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using IxneVexMail;

internal class ImapTokenizer
{
    private zwvtxlci buffer;
    /// <summary>
    /// The cursor only moves forward, and length is taken once from data.zweukbix in the
    /// constructor.
    /// </summary>
    private int position;
    private int length;

    public const string ListSpecials = "(){%*\\\"\n";
    public const string AtomSpecials = "[](){%*\\\"\n";

    /// <summary>
    /// A byte is an atom byte only when it is in 32–126 and is not listed in specials. Bytes 127
    /// and above count as control, so a UTF-8 lead byte ends an atom.
    /// </summary>
    private static bool IsAtomChar(byte value, string specials)
    {
        return !IsControl(value) && !IsWhitespace(value) && specials.IndexOf((char)value) == -1;
    }

    private static bool IsControl(byte value)
    {
        if (value > 31)
            return value >= 127;

        return true;
    }

    private static bool IsWhitespace(byte value)
    {
        // Tab (9), CR (13), space (32) and LF (10) count as whitespace.
        switch (value)
        {
            default:
                return value == 10;

            case 9:
            case 13:
            case 32:
                return true;
        }
    }

    public ImapTokenizer(zwvtxlci data)
    {
        buffer = data;
        length = data.zweukbix;
        position = 0;
    }

    public zwvtxlci Buffer
    {
        get { return buffer; }
    }

    public zwvtxlci Remaining
    {
        get
        {
            // Once the cursor has reached the end, an empty zwvtxlci is returned and zlhakrxy is
            // not called.
            if (position >= length)
                return new zwvtxlci();

            return buffer.zlhakrxy(position);
        }
    }

    private ImapToken ReadQuotedString()
    {
        // Skips the opening quote. A backslash makes the next byte count as a literal and is
        // itself dropped.
        position++;
        var escaped = false;
        using (var memoryStream = new MemoryStream())
        {
            while (true)
            {
                while (position < length)
                {
                    if (buffer[position] == 34 && !escaped)
                        break;

                    if (buffer[position] == 92 && !escaped)
                    {
                        escaped = true;
                        position++;
                        continue;
                    }

                    memoryStream.WriteByte(buffer[position]);
                    escaped = false;
                    position++;
                }
                // This stop moves position past the final quote when that quote is the last byte.
                if (position + 1 >= length)
                {
                    position = length;
                    break;
                }
                // An unescaped quote not followed by ']', ')', space, CR or LF is dropped and
                // reading goes on. So "ab"cd" followed by a space yields abcd. When a delimiter
                // follows, the cursor is left on it for the next ReadToken.
                position++;
                if ("]) \r\n".IndexOf((char)buffer[position]) != -1)
                    break;
            }
            byte[] bytes = memoryStream.ToArray();
            // The collected bytes are decoded as UTF-8, so multi-byte text inside quotes keeps its
            // characters.
            return new ImapToken(zwvtxldr.zngxyqon, Encoding.UTF8.GetString(bytes, 0, bytes.Length));
        }
    }

    private ImapToken ReadLiteralLength()
    {
        int literalLength;
        // Skips '{' and scans until '}', whitespace or the end. Stopping on whitespace, as in "{12
        // }", throws.
        position++;
        int start = position;
        while (position < length && buffer[position] != 125 && !IsWhitespace(buffer[position]))
        {
            position++;
        }
        if (position < length && buffer[position] != 125)
            throw new InvalidDataException(buffer.ToString());
        // int.Parse throws on non-digits or overflow but accepts a sign, hence the negative check.
        // "{12}" yields a token holding 12 with the cursor after '}'. The CRLF and the bytes that
        // follow are left unread.
        literalLength = int.Parse(buffer.zlhakrxz(start, position - start).ToString());
        if (literalLength < 0)
            throw new InvalidDataException(buffer.ToString());
        if (position < length && buffer[position] == 125)
            position++;
        return new ImapToken(zwvtxldr.zngxyqoo, literalLength);
    }

    private ImapToken ReadFlag()
    {
        position++;
        // The backslash is consumed and then added back, so "\Seen" gives the value "\Seen". "\*"
        // yields "\*" through the early return in ReadAtomText.
        var flag = "\\" + ReadAtomText(true);
        return new ImapToken(zwvtxldr.zngxyqom, flag);
    }

    private ImapToken ReadAtom()
    {
        var atom = ReadAtomText(false);
        // Only an exact, case-sensitive "NIL" becomes the NIL kind; "nil" stays an atom.
        return new ImapToken(atom != "NIL" ? zwvtxldr.zngxyqol : zwvtxldr.zngxyqok, atom);
    }

    private string ReadAtomText(bool isFlag)
    {
        var stringBuilder = new StringBuilder();
        // Brackets are in AtomSpecials, so "BODY[TEXT]" reads as the atom BODY followed by a
        // one-byte '[' token.
        if (isFlag && buffer[position] == 42)
        {
            position++;
            return "*";
        }
        while (position < length && IsAtomChar(buffer[position], AtomSpecials))
        {
            stringBuilder.Append((char)buffer[position++]);
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Requires the '(' kind first, then keeps only flag-kind values until ')'. It throws if the
    /// data ends first. Atoms are skipped silently, so "(\Seen $Junk \Answered)" returns \Seen and
    /// \Answered.
    /// </summary>
    public string[] ReadFlagList()
    {
        ImapToken token;
        var list = new List<string>();
        if (ReadToken().Kind != zwvtxldr.zngxyqoq)
            throw new MailServerException("BAD", buffer.ToString());
        while (true)
        {
            token = ReadToken();
            if (token.Kind == zwvtxldr.zngxyqor)
                break;

            if (token.Kind == zwvtxldr.zngxyqoj)
                throw new MailServerException("BAD", buffer.ToString());

            if (token.Kind == zwvtxldr.zngxyqom)
                list.Add((string)token.Value);
        }
        return list.ToArray();
    }

    public ImapToken ReadAsterisk()
    {
        ImapToken token = ReadToken();
        if (token.Kind != zwvtxldr.zngxyqos)
            throw new MailServerException("BAD", buffer.ToString());
        return token;
    }

    public ImapToken ReadString()
    {
        ImapToken token = ReadToken();
        // Literal-length tokens are rejected as well, so a string sent as {n} fails here.
        if (token.Kind != zwvtxldr.zngxyqon && token.Kind != zwvtxldr.zngxyqol)
            throw new MailServerException("BAD", buffer.ToString());
        return token;
    }

    public ImapToken ReadNString()
    {
        ImapToken token = ReadToken();
        if (token.Kind != zwvtxldr.zngxyqok && token.Kind != zwvtxldr.zngxyqol && token.Kind != zwvtxldr.zngxyqon)
            throw new MailServerException("BAD", buffer.ToString());
        return token;
    }

    public string ReadNStringValue()
    {
        ImapToken token = ReadToken();
        if (token.Kind != zwvtxldr.zngxyqok && token.Kind != zwvtxldr.zngxyqol && token.Kind != zwvtxldr.zngxyqon)
            throw new MailServerException("BAD", buffer.ToString());
        // NIL maps to an empty string, the same result as an empty quoted string.
        return token.Kind != zwvtxldr.zngxyqok ? (string)token.Value : "";
    }

    public ImapToken ReadOpenParen()
    {
        ImapToken token = ReadToken();
        if (token.Kind != zwvtxldr.zngxyqoq)
            throw new MailServerException("BAD", buffer.ToString());
        return token;
    }

    public ImapToken ReadCloseParen()
    {
        ImapToken token = ReadToken();
        if (token.Kind != zwvtxldr.zngxyqor)
            throw new MailServerException("BAD", buffer.ToString());
        return token;
    }

    public bool PeekOpenParen()
    {
        // Whitespace is consumed even when false is returned, but the '(' itself is left for
        // ReadOpenParen or ReadToken.
        while (position < length && IsWhitespace(buffer[position]))
            position++;
        if (position == length)
            return false;
        return buffer[position] == '(';
    }

    public ImapToken ReadToken()
    {
        while (position < length && IsWhitespace(buffer[position]))
            position++;
        // The end of the data yields a token rather than an exception; ReadFlagList is what turns
        // it into an error.
        if (position == length)
            return new ImapToken(zwvtxldr.zngxyqoj);
        byte b = buffer[position];
        switch (b)
        {
            case 34:
                return ReadQuotedString();

            case 123:
                return ReadLiteralLength();

            case 92:
                return ReadFlag();
        }
        if (IsAtomChar(b, AtomSpecials))
            return ReadAtom();
        // Any other byte, such as '(', ')', '*', '[' or a byte of 128 or more, is consumed alone,
        // and its value is cast to become the token kind.
        position++;
        return new ImapToken((zwvtxldr)b, b);
    }
}
