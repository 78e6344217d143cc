/*
 * Holds one lexical unit of an IMAP response as a zwjmhpxl kind plus an optional payload. ToString
 * renders it for display: NIL, atoms, flags, quoted strings and literal lengths get labelled
 * forms, listed punctuation kinds a quoted character, and every other kind its name and value.
 */
using System;

namespace IxneVexMail.NetCore
{
    class ImapToken
    {
        public readonly zwjmhpxl Type;
        public readonly object Value;

        public ImapToken(zwjmhpxl type, object value = null)
        {
            Value = value;
            Type = type;
        }

        public override string ToString()
        {
            switch (Type)
            {
                case zwjmhpxl.zwmrnxxn: return "NIL";
                case zwjmhpxl.zwmrnxxo: return "[atom: " + Value + "]";
                case zwjmhpxl.zwmrnxxp: return "[flag: " + Value + "]";
                case zwjmhpxl.zwmrnxxq: return "[qstring: \"" + Value + "\"]";
                // Value must hold a boxed int here, as literal-length tokens from the tokenizer
                // do, or the cast throws.
                case zwjmhpxl.zwmrnxxr: return "{" + (int)Value + "}";
                case zwjmhpxl.zwmrnxxs: return "'\\n'";
                default:
                    // Kinds above 10 are checked against the punctuation cases, and unmatched ones
                    // fall back to the generic format below.
                    if ((int)Type > 10)
                    {
                        switch (Type)
                        {
                            case zwjmhpxl.zwmrnxxt: return "'('";
                            case zwjmhpxl.zwmrnxxu: return "')'";
                            case zwjmhpxl.zwmrnxxv: return "'*'";
                            case zwjmhpxl.zwmrnxxw: return "'['";
                            case zwjmhpxl.zwmrnxxx: return "']'";
                        }
                    }
                    return string.Format("[{0}: '{1}']", Type, Value);
            }
        }
    }
}
