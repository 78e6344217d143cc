/// <summary>
/// Carries one lexical unit from the tokenizer: a kind plus an optional value, both fixed at
/// construction. ToString gives the one-character kinds as that character in quotes, such as '(' or
/// '\n', and NIL as a bare word. Atom, flag and quoted-string kinds show their text, and the
/// literal kind shows a braced count such as {12}. Those cases cast Value to string or int, and any
/// other kind prints as "[kind: 'value']".
/// </summary>
internal class ImapToken
{
    public readonly zwvtxldr Kind;
    public readonly object Value;

    public ImapToken(zwvtxldr kind, object value = null)
    {
        Value = value;
        Kind = kind;
    }

    public override string ToString()
    {
        switch (Kind)
        {
            case zwvtxldr.zngxyqop:
                return "'\\n'";

            case zwvtxldr.zngxyqoq:
                return "'('";

            case zwvtxldr.zngxyqor:
                return "')'";

            case zwvtxldr.zngxyqos:
                return "'*'";

            case zwvtxldr.zngxyqot:
                return "'['";

            case zwvtxldr.zngxyqou:
                return "']'";

            case zwvtxldr.zngxyqok:
                return "NIL";

            case zwvtxldr.zngxyqol:
                return "[atom: " + (string)Value + "]";

            case zwvtxldr.zngxyqom:
                return "[flag: " + (string)Value + "]";

            case zwvtxldr.zngxyqon:
                return "[qstring: \"" + (string)Value + "\"]";

            case zwvtxldr.zngxyqoo:
                return "{" + ((int)Value).ToString() + "}";
        }

        return string.Format("[{0}: '{1}']", Kind, Value);
    }
}
