/*
 * Converts folder names between .NET strings and IMAP's modified UTF-7. Runs of non-ASCII text go
 * through Encoding.UTF7, with '/' swapped for ',' and the leading '+' for '&', and the decoder
 * reverses both swaps. QuoteEscape separately backslash-escapes text for a quoted string. All
 * three are static helpers with no shared state.
 */
using System.Text;

internal class ImapUtf7
{
    public static string QuoteEscape(string text)
    {
        // Returns the input unchanged when there is nothing to escape. Otherwise each quote or
        // backslash gets a backslash in front, so a"b becomes a\"b.
        if (text.IndexOfAny("\\\"".ToCharArray()) == -1)
            return text;
        var stringBuilder = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            switch (c)
            {
                case '"':
                case '\\':
                    stringBuilder.Append("\\");
                    break;
            }
            stringBuilder.Append(c);
        }
        return stringBuilder.ToString();
    }

    public static string EncodeFolderName(string name)
    {
        var stringBuilder = new StringBuilder();
        if (name == null || name.Length == 0)
            return stringBuilder.ToString();
        var runStart = -1;
        for (var i = 0; i < name.Length; i++)
        {
            // Printable ASCII (32–126) is copied as is. Anything else opens or extends a run that
            // is encoded in one piece when the next printable character or the end of the name is
            // reached.
            char c = name[i];
            if (c > 31 && c < 127)
            {
                if (runStart != -1)
                {
                    // "Entwürfe" flushes the run "ü" here, giving "Entw&APw-rfe".
                    stringBuilder.Append(EncodeUtf7Run(name.Substring(runStart, i - runStart)));
                    runStart = -1;
                }
                stringBuilder.Append(c);
                // A literal '&' is written as "&-" so the decoder does not read it as the start of
                // an encoded run.
                if (c == '&')
                    stringBuilder.Append('-');
            }
            else if (runStart == -1)
            {
                runStart = i;
            }
        }
        if (runStart != -1)
            stringBuilder.Append(EncodeUtf7Run(name.Substring(runStart)));
        return stringBuilder.ToString();
    }

    private static string EncodeUtf7Run(string text)
    {
        if (text.Length == 0)
            return text;
        byte[] bytes = Encoding.UTF7.GetBytes(text);
        for (var i = 0; i < bytes.Length; i++)
        {
            // The UTF-7 output is turned into the IMAP form by mapping '/' to ',' and the leading
            // shift '+' to '&' (a later '+' is a base64 digit), so "é" becomes "&AOk-".
            if (bytes[i] == 47)
                bytes[i] = 44;
            else if (i == 0 && bytes[i] == 43)
                bytes[i] = 38;
        }
        return Encoding.ASCII.GetString(bytes, 0, bytes.Length);
    }

    public static string DecodeFolderName(string name)
    {
        var stringBuilder = new StringBuilder();
        if (name == null || name.Length == 0)
            return stringBuilder.ToString();
        var start = 0;
        int i;
        // Text between markers is copied as is. "&-" becomes '&', and any other '&' starts an
        // encoded run closed by the next '-'.
        while ((i = name.IndexOf('&', start)) != -1)
        {
            stringBuilder.Append(name.Substring(start, i - start));
            start = i + 1;
            if (start < name.Length && name[start] == '-')
            {
                stringBuilder.Append('&');
                start++;
                continue;
            }
            i = name.IndexOf('-', start);
            if (i == -1)
            {
                // With no closing '-', start steps back onto the '&', so the rest, as in "a&bc",
                // is appended unchanged.
                start--;
                break;
            }
            // The run is rebuilt as standard UTF-7 by adding a leading '+' and mapping ',' back to
            // '/', then decoded, so "Entw&APw-rfe" returns "Entwürfe".
            var text = "+" + name.Substring(start, i - start);
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            for (var j = 0; j < bytes.Length; j++)
            {
                if (bytes[j] == 44)
                    bytes[j] = 47;
            }
            stringBuilder.Append(Encoding.UTF7.GetString(bytes, 0, bytes.Length));
            start = i + 1;
        }
        if (start < name.Length)
            stringBuilder.Append(name.Substring(start));
        return stringBuilder.ToString();
    }
}
