/// <summary>
/// Value is a string for atoms, flags, quoted strings and NIL, an int for literal lengths, and the
/// raw byte for punctuation.
/// </summary>
class ImapToken {
    public readonly zqwrltnv Type;
    public readonly object Value;

    public ImapToken(zqwrltnv type, object value = null) {
        Value = value;
        Type = type;
    }

    public override string ToString() {
        switch (Type) {
            case zqwrltnv.zqquudrl:
                return "NIL";
            case zqwrltnv.zqquudrm:
                return "[atom: " + (string)Value + "]";
            case zqwrltnv.zqquudrn:
                return "[flag: " + (string)Value + "]";
            case zqwrltnv.zqquudro:
                return "[qstring: \"" + (string)Value + "\"]";
            case zqwrltnv.zqquudrp:
                return "{" + ((int)Value).ToString() + "}";
            case zqwrltnv.zqquudrq:
                return "'\\n'";
            case zqwrltnv.zqquudrr:
                return "'('";
            case zqwrltnv.zqquudrs:
                return "')'";
            case zqwrltnv.zqquudrt:
                return "'*'";
            case zqwrltnv.zqquudru:
                return "'['";
            case zqwrltnv.zqquudrv:
                return "']'";
        }

        // Punctuation tokens use the byte as their type, so types with no named case are printed
        // with their number and value.
        return string.Format("[{0}: '{1}']", Type, Value);
    }
}
