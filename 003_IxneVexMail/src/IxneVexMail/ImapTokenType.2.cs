/*
 * Tokenizer token kinds: punctuation kinds equal their ASCII codes, while token classes use
 * negative values that cannot collide with them.
 */
namespace IxneVexMail
{
    internal enum ImapTokenType
    {
        Invalid = -7,
        Literal = -5,
        QuotedString = -4,
        Number = -3,
        Atom = -2,
        End = -1,
        NewLine = 10,
        OpenParenthesis = 40,
        CloseParenthesis = 41,
        Asterisk = 42,
        OpenBracket = 91,
        CloseBracket = 93
    }
}
