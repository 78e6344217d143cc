/// <summary>
/// Splits text at a separator character, ignoring separators inside quoted sections, and returns
/// the non-empty pieces trimmed of spaces, tabs and the separator; the quote characters themselves
/// are kept in the pieces.
/// </summary>
internal class QuotedStringSplitter
{
    public static string[] Split(string text, char separator, char quote)
    {
        System.Collections.Generic.List<string> parts;
        System.Text.StringBuilder current;
        parts = new System.Collections.Generic.List<string>();
        current = new System.Text.StringBuilder();
        bool inQuotes = false;
        int index;
        string part;
        string lastPart;
        char[] trimChars;
        trimChars = new char[] { ' ', '\t', separator };
        for (index = 0; index < text.Length; index++)
        {
            char ch;
            ch = text[index];
            bool isLast = index == text.Length - 1;
            if (ch == quote && !isLast)
            {
                current.Append(ch);
                // A quote preceded by a backslash inside a quoted section is kept as text and does
                // not end the section.
                bool escaped = inQuotes && index > 1 && text[index - 1] == '\\';
                if (!escaped)
                {
                    inQuotes = !inQuotes;
                }

                continue;
            }

            if ((inQuotes || ch != separator) && !isLast)
            {
                current.Append(ch);
                continue;
            }

            // Reached at a separator outside quotes or at the final character, which is kept
            // unless it is itself the separator; for example a; b="x;y" splits into a and b="x;y".
            if (ch != separator)
            {
                current.Append(ch);
            }

            part = current.ToString().Trim(trimChars);
            if (part.Length > 0)
                parts.Add(part);
            current.Remove(0, current.Length);
        }

        if (current.Length > 0)
        {
            lastPart = current.ToString().Trim(trimChars);
            if (lastPart.Length > 0)
                parts.Add(lastPart);
        }

        return parts.ToArray();
    }
}
