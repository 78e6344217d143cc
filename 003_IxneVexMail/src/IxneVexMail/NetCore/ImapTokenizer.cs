/*
 * Splits a byte buffer holding an IMAP server response into ImapToken values, one per NextToken
 * call, with a single read position that every reader advances. NextToken skips whitespace, then
 * picks a reader from the first byte: quote, brace, backslash, atom character, or any other byte
 * as a one-byte token. The Expect and Read helpers call NextToken and throw MailServerException
 * with "BAD" on the wrong kind. Each call consumes input, so callers must ask for tokens in the
 * order the response lays them out.
 */
using System;
using System.IO;

namespace IxneVexMail.NetCore
{
    class ImapTokenizer
    {
        zwjmhpwc _buffer; // buffer         
        int _position;  // current position in buffer
        int _count;  // number of characters in buffer


        public const string AtomSpecialChars = "(){%*\\\"\n";
        /// <summary>
        /// NextToken and ReadAtomChars test against this bracketed set, so '[' and ']' end an atom
        /// and come back as one-byte tokens.
        /// </summary>
        public const string AtomSpecialCharsWithBrackets = "[](){%*\\\"\n";
        /// <summary>
        /// True for printable ASCII (32..126) that is neither whitespace nor in the given set; e.g.
        /// 'A' passes, while '(' and 0xC3 do not, so non-ASCII bytes never join an atom.
        /// </summary>
        static bool IsAtomChar(byte ch, string specials)
        {
            return !IsControlChar(ch) && !IsWhiteSpace(ch) && specials.IndexOf((char)ch) == -1;
        }
        static bool IsControlChar(byte ch)
        {
            return ch <= 31 || ch >= 127;
        }
        static bool IsWhiteSpace(byte ch)
        {
            return ch == ' ' || ch == '\t' || ch == '\r' || ch == '\n';
        }


        public ImapTokenizer(zwjmhpwc buffer)
        {
            _buffer = buffer;
            _count = buffer.zbfehenj;
            _position = 0;
        }

        public zwjmhpwc Buffer { get { return _buffer; } }
        public zwjmhpwc Remaining
        {
            get
            {
                if (_position >= _count)
                    return new zwjmhpwc();
                return _buffer.zlxbovjd(_position);
            }
        }


        ImapToken ReadQuotedString()
        {
            //    quoted = '"'  *QUOTED_CHAR '"'
            //    QUOTED_CHAR   = <any 7-bit US-ASCII character except CR or LF and "\">
            //                    / '\' quoted_specials
            //    quoted_specials = '"' / '\'

            _position++;

            // Set by an unescaped backslash; the backslash itself is dropped and the following
            // byte is copied as is, even a quote.
            bool escaped = false;
            byte[] bytes;

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                // Each pass copies bytes up to an unescaped quote; e.g. for "a"b" followed by a
                // space, the first pass yields a, the quote is skipped, b is no delimiter so
                // scanning resumes, and the result is ab with the position left on the space.
                while (true)
                {
                    while (_position < _count)
                    {
                        if ((_buffer[_position] == '"') && (!escaped))
                            break;

                        if ((_buffer[_position] == '\\') && (!escaped))
                        {
                            escaped = true;
                            _position++;
                            continue;
                        }

                        ms.WriteByte(_buffer[_position]);
                        escaped = false;

                        _position++;
                    }

                    // The quote was the last byte, or input ran out with no closing quote; parking
                    // at _count makes the next NextToken report end of buffer.
                    if (_position + 1 >= _count)
                    {
                        _position = _count;
                        break;
                    }
                    _position++;

                    // a quote ends the string only when a delimiter follows it
                    if ("]) \r\n".IndexOf((char)_buffer[_position]) != -1)
                        break;
                }

                bytes = ms.ToArray();
            }

            // Bytes are decoded as UTF-8, so 8-bit content that the grammar above excludes still
            // comes through as text.
            return new ImapToken(zwjmhpxl.zwmrnxxq, System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length));
        }
        /// <summary>
        /// Reads the number between braces, e.g. "{12}" gives length 12 with the position just past
        /// '}'. Whitespace inside throws InvalidDataException, int.Parse throws on empty or
        /// non-numeric text or values beyond int range, and a minus sign is rejected below; the
        /// CRLF and literal bytes that follow stay in the buffer.
        /// </summary>
        ImapToken ReadLiteralLength()
        {
            //    literal = "{" number "}" CRLF *CHAR8
            //    number          = 1*DIGIT       ; Unsigned integer

            int length;
            _position++;
            int start = _position;

            while ((_position < _count) && (_buffer[_position] != '}'))
            {
                if (IsWhiteSpace(_buffer[_position]))
                    throw new InvalidDataException(_buffer.ToString());
                _position++;
            }

            length = int.Parse(_buffer.zlxbovje(start, _position - start).ToString());

            if (length < 0)
                throw new InvalidDataException(_buffer.ToString());

            if ((_position < _count) && (_buffer[_position] == '}'))
                _position++;

            return new ImapToken(zwjmhpxl.zwmrnxxr, length);
        }
        /// <summary>
        /// e.g. "\Seen" gives the flag "\Seen" and "\*" gives "\*"; a backslash directly before '('
        /// gives just "\".
        /// </summary>
        ImapToken ReadFlag()
        {
            _position++; // skip \

            string flag = "\\" + ReadAtomChars(true);

            return new ImapToken(zwjmhpxl.zwmrnxxp, flag);
        }


        /// <summary>
        /// IMAP4 General tokens
        /// </summary>
        /// <returns></returns>
        ImapToken ReadAtom()
        {
            string atom = ReadAtomChars(false);
            // The match is case-sensitive and whole-atom, so "nil" or "NILX" stay atoms.
            if (atom == "NIL")
                return new ImapToken(zwjmhpxl.zwmrnxxn, atom);
            return new ImapToken(zwjmhpxl.zwmrnxxo, atom);
        }


        string ReadAtomChars(bool flagMode)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            //   ATOM_CHAR       = <any CHAR except atom-specials>                                        
            //   atom-specials   = "(" / ")" / "{" / SP / CTL / list-wildcards / quoted-specials / resp-specials
            //      sp = ' '
            //      ctl = 0..31 || 127
            //      list-wildcards = "%" / "*"
            //      quoted-specials = '"' / '\'
            //      resp-specials = ']'

            if (flagMode && _buffer[_position] == '*')
            {
                _position++;
                return "*";
            }

            while (_position < _count && IsAtomChar(_buffer[_position], AtomSpecialCharsWithBrackets))
                sb.Append((char)_buffer[_position++]);

            return sb.ToString();
        }
        
        /// <summary>
        /// Needs '(' next, then keeps only flag tokens and skips atoms and anything else; e.g.
        /// "(\Seen $Junk \Answered)" returns {"\Seen", "\Answered"}.
        /// </summary>
        public string[] ReadFlagList()
        {
            System.Collections.Generic.List<string> flags = new System.Collections.Generic.List<string>();

            ImapToken token;

            token = NextToken(); //flags
            if (token.Type != zwjmhpxl.zwmrnxxt)
                throw new MailServerException("BAD", _buffer.ToString());

            token = NextToken(); //list of flag
            // A missing ')' gives an end-of-buffer token every time, so this loop also stops
            // there.
            while (token.Type != zwjmhpxl.zwmrnxxu && token.Type != zwjmhpxl.zwmrnxxm)
            {
                if (token.Type == zwjmhpxl.zwmrnxxp)
                    flags.Add((string)token.Value);
                token = NextToken();
            }

            return flags.ToArray();
        }

        /// <summary>
        /// Each Expect helper consumes one token and throws MailServerException with "BAD" and the
        /// whole buffer text when its kind does not match; nothing is pushed back on failure.
        /// </summary>
        public ImapToken ExpectAsterisk()
        {
            ImapToken token = NextToken();

            if (token.Type != zwjmhpxl.zwmrnxxv)
                throw new MailServerException("BAD", _buffer.ToString());

            return token;
        }

        public ImapToken ExpectStringOrAtom()
        {
            ImapToken token = NextToken();
            if (token.Type != zwjmhpxl.zwmrnxxq && token.Type != zwjmhpxl.zwmrnxxo)
                throw new MailServerException("BAD", _buffer.ToString());

            return token;
        }

        public ImapToken ExpectStringAtomOrNil()
        {
            ImapToken t = NextToken();

            if (t.Type != zwjmhpxl.zwmrnxxq &&
                t.Type != zwjmhpxl.zwmrnxxo &&
                t.Type != zwjmhpxl.zwmrnxxn)
                throw new MailServerException("BAD", _buffer.ToString());

            return t;
        }

        /// <summary>
        /// Returns the atom or quoted text, and "" for NIL, so NIL and an empty quoted string
        /// cannot be told apart.
        /// </summary>
        public string ReadNString()
        {
            ImapToken token = NextToken();

            if (token.Type != zwjmhpxl.zwmrnxxo && token.Type != zwjmhpxl.zwmrnxxn && token.Type != zwjmhpxl.zwmrnxxq)
                throw new MailServerException("BAD", _buffer.ToString());

            if (token.Type != zwjmhpxl.zwmrnxxn)
                return (string)token.Value;

            return "";
        }

        public ImapToken ExpectLeftParen()
        {
            ImapToken token = NextToken();

            if (token.Type != zwjmhpxl.zwmrnxxt)
                throw new MailServerException("BAD", _buffer.ToString());

            return token;
        }

        public ImapToken ExpectRightParen()
        {
            ImapToken token = NextToken();

            if (token.Type != zwjmhpxl.zwmrnxxu)
                throw new MailServerException("BAD", _buffer.ToString());

            return token;
        }

        /// <summary>
        /// Peeks without consuming the '(', though leading whitespace is skipped for good; returns
        /// false at end of buffer.
        /// </summary>
        public bool IsNextLeftParen()
        {
            while(_position < _count && IsWhiteSpace(_buffer[_position]))
                _position++;

            if (_position == _count)
                return false;

            return _buffer[_position] == '(';
        }

        /// <summary>
        /// End of input returns a fresh end-of-buffer token on every call, so loops reading up to a
        /// closing token must also stop on it.
        /// </summary>
        public ImapToken NextToken()
        {
            // skip whitespace
            while (_position < _count && IsWhiteSpace(_buffer[_position]))
                _position++;

            // Check for end of buffer
            if (_position == _count)
                return new ImapToken(zwjmhpxl.zwmrnxxm, null);
             
            byte ch = _buffer[_position];

            if (ch == '"')
                return ReadQuotedString();

            if (ch == '{')
                return ReadLiteralLength();

            if (ch == '\\')
                return ReadFlag();

            if (IsAtomChar(ch, AtomSpecialCharsWithBrackets))
                return ReadAtom();

            // Any other byte, such as '(' ')' '*' '[' ']' or '%', becomes a one-byte token whose
            // kind is the byte value itself (e.g. '(' is 40) and whose Value is the boxed byte.
            _position++;
            return new ImapToken((zwjmhpxl)ch, ch);
        }
    }
}
