/*
 * Splits one IMAP response line, held as bytes, into ImapToken values following the RFC 3501
 * grammar quoted below. A single cursor, _position, moves forward over _text as NextToken skips
 * whitespace and dispatches on the first byte to the quoted-string, literal-length, flag or atom
 * readers, or emits the byte itself as punctuation. The public Read and Expect helpers call
 * NextToken once each (ReadFlagList repeatedly) and throw MailServerException("BAD", line) on a
 * token of the wrong type, so callers consume a response in grammar order and cannot step back.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using IxneVexMail;
namespace IxneVexMail;

/* source: RFC 3501 */
/* atom: (1*ATOM_CHAR) 
/* ATOM_CHAR:	any CHAR except atom_specials 
/* atom_specials:	"(" / ")" / "{" / SP / CTL / list_wildcards / quoted_specials / resp_specials 
/* list_wildcards:	"%" / "*" 
/* quoted_specials: DQUOTE / "\" 
/* resp_specials:	"]" 
/* CTL:	any ASCII control character and DEL, i.e., 0x00 to 0x1f and 0x7f */
/* Quoted String: %x22 *QUOTED-CHAR %x22 ; "
/* QUOTED-CHAR: %x01-09 / %x0B-0C / %x0E-7F / "\" quoted_specials 
/* quoted_specials: DQUOTE ; "
/*                / "\" ; \ 
*/
class ImapTokenizer {
    private ByteString _text;
    private int _position = 0;
    private int _length = 0;
    /// <summary>
    /// The bracket variant adds '[' and ']' so that brackets in items such as BODY[HEADER] end an
    /// atom; space and control bytes are excluded separately by IsAtomChar.
    /// </summary>
    public const string AtomSpecials = "(){%*\\\"\n";
    public const string AtomSpecialsWithBrackets = "[](){%*\\\"\n";

    private static bool IsAtomChar(byte c, string specials) {
        return (!IsControl(c) && !IsWhitespace(c) && specials.IndexOf((char)c) == -1);
    }

    private static bool IsControl(byte c) {
        // Every byte from 0x7F upward, including all non-ASCII bytes, counts as control here, so
        // UTF-8 text never forms part of an atom.
        return (c <= 0x1F || c >= 0x7F);
    }

    private static bool IsWhitespace(byte c) {
        // Line ends count as whitespace, so NextToken skips '\r' and '\n' rather than returning
        // them.
        return (c == ' ' || c == '\r' || c == '\t' || c == '\n');
    }

    public ImapTokenizer(ByteString tokenString) {
        _text = tokenString; // we don't change tokenStr, therefore not bothering to copy it.
        _length = tokenString.Length;
    }

    public ByteString Text { get { return _text; } }
    /// <summary>
    /// The unconsumed tail of the line, or an empty ByteString once the cursor has reached the end.
    /// </summary>
    public ByteString Remaining {
        get {
            if (_position >= _length) {
                return new ByteString();
            }
            return _text.Substring(_position);
        }
    }

    private ImapToken ReadQuotedString() {
        byte[] bytes;
        
        //skip opening quote
        _position++;

        bool isPrevBackslash = false;

        // A backslash drops itself and takes the next byte literally, so the bytes a\"b\\c yield
        // a"b\c; the collected bytes are then decoded as UTF-8.
        using (MemoryStream output = new MemoryStream()) {
            while (_position < _length) {
                if (_text[_position] == '"' && isPrevBackslash == false) {
                    break;
                } else if (_text[_position] == '\\' && isPrevBackslash == false) {
                    isPrevBackslash = true;
                    _position++;
                    continue;
                }

                output.WriteByte(_text[_position]);
                isPrevBackslash = false;
                _position++;
            }

            // When no closing quote was found, or it is the line's last byte, the cursor moves to
            // the end and the text gathered so far is returned.
            if (_position + 1 >= _length) { // no terminating quote
                _position = _length;
                bytes = output.ToArray();
                return new ImapToken(ImapTokenType.QuotedString, System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length));
            }

            _position++;

            // The byte after the closing quote must be ']', ')', space, CR or LF; anything else
            // throws InvalidDataException.
            if ("]) \r\n".IndexOf((char)_text[_position]) == -1) {
                throw new InvalidDataException(_text.ToString());
            }

            bytes = output.ToArray();
            return new ImapToken(ImapTokenType.QuotedString, System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length));
        }
    }

    /// <summary>
    /// Reads only the "{n}" marker: "{12}" yields a Literal token with value 12 and leaves the
    /// cursor after '}', without consuming the literal's bytes. Digits end at '}' or whitespace,
    /// int.Parse throws on an empty or non-numeric count, and a missing '}' throws
    /// InvalidDataException.
    /// </summary>
    private ImapToken ReadLiteralLength() {
        //skip '{'.
        _position++;
        int beginIndex = _position;

        while (_position < _length && _text[_position] != '}' && IsWhitespace(_text[_position]) == false) {
            _position++;
        }

        int count;
        count = int.Parse(
            _text.Substring(beginIndex, _position - beginIndex).ToString()
            );

        if (_position >= _length || _text[_position] != '}') {
            throw new InvalidDataException(_text.ToString());
        }

        _position++;

        return new ImapToken(ImapTokenType.Literal, count);
    }

    private ImapToken ReadFlag() {
        //skip '\'
        _position++;

        // The backslash is put back on the value, so \Seen yields the value \Seen and \* yields
        // \*.
        string text = "\\" + ReadAtomString(true);
        return new ImapToken(ImapTokenType.Flag, text);
    }

    private ImapToken ReadAtom() {
        string text = ReadAtomString(false);

        // Only the exact upper-case "NIL" becomes a Nil token; "nil" stays an atom.
        if (text != "NIL") {
            return new ImapToken(ImapTokenType.Atom, text);
        }

        return new ImapToken(ImapTokenType.Nil, text);
    }

    private string ReadAtomString(bool isFlag) {
        StringBuilder sb = new StringBuilder();

        if (isFlag == true && sb.Length == 0) {
            // '*' is accepted only as the first character of a flag; reached directly by NextToken
            // it is not an atom character and becomes punctuation.
            if (_text[_position] == '*') {
                _position++;
                return "*";
            }
        }

        while (_position < _length && IsAtomChar(_text[_position], AtomSpecialsWithBrackets) == true) {
            sb.Append((char)_text[_position++]);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Requires '(' first, then keeps only Flag tokens, ignoring any others, until ')' or the end
    /// of the line, so "(\Seen \Answered)" yields two entries and a missing ')' still returns what
    /// was read.
    /// </summary>
    public string[] ReadFlagList() {
        List<string> items = new List<string>();
        ImapToken rt = NextToken();

        if (rt.Type != ImapTokenType.LeftParen) {
            throw new MailServerException("BAD", _text.ToString());
        }

        while (true) {
            rt = NextToken();
            if (rt.Type == ImapTokenType.RightParen || rt.Type == ImapTokenType.EndOfData) {
                break;
            }

            if (rt.Type == ImapTokenType.Flag) {
                items.Add((string)rt.Value);
            }
        }

        return items.ToArray();
    }

    //testing charactor '*' 
    public ImapToken ExpectAsterisk() {
        ImapToken rt = NextToken();

        if (rt.Type != ImapTokenType.Asterisk) {
            throw new MailServerException("BAD", _text.ToString());
        }

        return rt;
    }

    public ImapToken ReadAtomOrString() {
        ImapToken rt = NextToken();

        if (rt.Type == ImapTokenType.Atom || rt.Type == ImapTokenType.QuotedString) {
            return rt;
        }
        
        throw new MailServerException("BAD", _text.ToString());
    }

    public ImapToken ReadAtomStringOrNil() {
        //example: 2 NIL
        ImapToken rt = NextToken();

        if (rt.Type == ImapTokenType.Atom || rt.Type == ImapTokenType.QuotedString || rt.Type == ImapTokenType.Nil) {
            return rt;
        }

        throw new MailServerException("BAD", _text.ToString());
    }

    // NIL is returned as an empty string.
    public string ReadNString() {
        ImapToken rt = NextToken();

        // Atoms and quoted strings pass through as their text; any other token type throws.
        if (rt.Type != ImapTokenType.Nil && rt.Type != ImapTokenType.Atom && rt.Type != ImapTokenType.QuotedString) {
            throw new MailServerException("BAD", _text.ToString());
        }

        if (rt.Type != ImapTokenType.Nil) {
            return (string)rt.Value;
        }

        return "";
    }

    //testing charactor '(' 
    public ImapToken ExpectOpenParen() {
        ImapToken rt = NextToken();

        if (rt.Type != ImapTokenType.LeftParen) {
            throw new MailServerException("BAD", _text.ToString());
        }

        return rt;
    }

    //testing charactor ')' 
    public ImapToken ExpectCloseParen() {
        ImapToken rt = NextToken();

        if (rt.Type != ImapTokenType.RightParen) {
            throw new MailServerException("BAD", _text.ToString());
        }

        return rt;
    }

    //testing charactor '('
    public bool PeekOpenParen() {
        // Whitespace skipped here stays consumed, but '(' is left in place, so a following
        // ExpectOpenParen or NextToken still reads it.
        while (_position < _length && IsWhitespace(_text[_position])) {
            _position++;
        }

        if (_position == _length) {
            return false;
        }

        return _text[_position] == '(';
    }

    public ImapToken NextToken() {
        while (_position < _length && IsWhitespace(_text[_position])) {
            _position++; //skip whitespace
        }

        if (_position == _length) {
            // EndOfData is returned again on every later call, which lets loops such as
            // ReadFlagList stop on it.
            return new ImapToken(ImapTokenType.EndOfData, null); // eof
        }

        byte b = _text[_position];

        if (b == '"') {
            return ReadQuotedString();
        }

        if (b == '{') {
            return ReadLiteralLength();
        }

        if (b == '\\') {
            return ReadFlag();
        }

        if (IsAtomChar(b, AtomSpecialsWithBrackets) == true) {
            return ReadAtom(); // returns t_nil or t_atom
        }

        _position++;

        // The byte itself becomes the token type, so a '(' compares equal to
        // ImapTokenType.LeftParen only if that member's numeric value is the byte of '('; the byte
        // is also kept boxed in Value.
        return new ImapToken((ImapTokenType)b, (object)b); // returns punctuation token
    }
}
