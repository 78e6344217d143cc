/*
 * Holds one lexical unit produced by ImapTokenizer: an immutable token type plus a value that is a
 * string for atoms, flags, quoted strings and NIL, an int for literal lengths, and the raw byte
 * for punctuation.
 */
namespace IxneVexMail;

class ImapToken {
    public readonly ImapTokenType Type;
    public readonly object Value;

    public ImapToken(ImapTokenType type, object value = null) {
        Value = value;
        Type = type;
    }

    /// <summary>
    /// Gives a readable form for logs or debugging; a type without a case here, such as EndOfData,
    /// falls through to the generic format, giving "[EndOfData: '']".
    /// </summary>
    public override string ToString() {
        switch (Type) {
            case ImapTokenType.Nil:
                return "NIL";
            case ImapTokenType.Atom:
                return "[atom: " + (string)Value + "]";
            case ImapTokenType.Flag:
                return "[flag: " + (string)Value + "]";
            case ImapTokenType.QuotedString:
                return "[qstring: \"" + (string)Value + "\"]";
            case ImapTokenType.Literal:
                return "{" + ((int)Value).ToString() + "}";
            case ImapTokenType.NewLine:
                return "'\\n'";
            case ImapTokenType.LeftParen:
                return "'('";
            case ImapTokenType.RightParen:
                return "')'";
            case ImapTokenType.Asterisk:
                return "'*'";
            case ImapTokenType.LeftBracket:
                return "'['";
            case ImapTokenType.RightBracket:
                return "']'";
        }

        return string.Format("[{0}: '{1}']", Type, Value);
    }
}
