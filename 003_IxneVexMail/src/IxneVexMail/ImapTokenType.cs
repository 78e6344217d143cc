/*
 * Names IMAP token kinds. Word-like kinds take negative values and punctuation takes its character
 * code, so RightParen is 41 and Asterisk is 42.
 */
namespace IxneVexMail
{
    internal enum ImapTokenType
    {
        Nil = -7,
        Flag = -6,
        Number = -5,
        Literal = -4,
        QuotedString = -3,
        Atom = -2,
        EndOfData = -1,
        NewLine = 10,
        LeftParen = 40,
        RightParen,
        Asterisk,
        LeftBracket = 91,
        RightBracket = 93
    }
}
