/// <summary>
/// Turns a semicolon-separated header value into name/value pairs, splitting with
/// QuotedStringSplitter so semicolons inside double quotes stay within one parameter.
/// </summary>
internal class HeaderParameterParser
{
    public static System.Collections.Specialized.NameValueCollection Parse(string text)
    {
        System.Collections.Specialized.NameValueCollection result = new System.
            Collections.Specialized.NameValueCollection();
        string[] parts;
        int index;
        parts = QuotedStringSplitter.Split(text, ';', '"');
        for (index = 0; index < parts.Length; index++)
        {
            string name, value;
            string part;
            part = parts[index];
            int equalsPos;
            equalsPos = part.IndexOf('=');
            // A part without '=' is stored under X-Default with the whole part as its value; for
            // example text/plain; charset="utf-8" gives X-Default=text/plain and charset=utf-8.
            name = equalsPos != -1 ? part.Substring(0, equalsPos) : "X-Default";
            value = equalsPos != -1 ? part.Substring(equalsPos + 1) : part;
            name = name.Trim(" \t\r\n".ToCharArray());
            value = value.Trim(" \t\r\n\"".ToCharArray());
            result.Add(name, value);
        }

        return result;
    }
}
