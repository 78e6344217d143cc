/// <summary>
/// Kinds of IMAP lexer tokens: negative values mark multi-character tokens, while punctuation and
/// newline equal their ASCII codes.
/// </summary>
internal enum ImapTokenType : int
{
    QuotedString = -7,
    Literal = -5,
    Number = -4,
    Atom = -3,
    Nil = -2,
    EndOfStream = -1,
    NewLine = 10,
    OpenParenthesis = 40,
    CloseParenthesis = 41,
    Asterisk = 42,
    OpenBracket = 91,
    CloseBracket = 93,
}
