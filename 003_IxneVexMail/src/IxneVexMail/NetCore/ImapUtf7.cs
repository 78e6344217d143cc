/*
 * Converts mailbox names between .NET strings and IMAP's modified UTF-7, and escapes text for IMAP
 * quoted strings. EncodeFolderName keeps printable ASCII, writes '&' as "&-", and hands each run
 * of other characters to EncodeUtf7Run, which applies .NET's UTF-7 encoder and swaps '+' for '&'
 * and '/' for ','. DecodeFolderName reverses this for each '&'...'-' section and copies everything
 * else through.
 */
using System;
using System.Text;

namespace IxneVexMail.NetCore
{
    class ImapUtf7
    {

        /// <summary>
        /// Escapes the quote and backslash characters in the specified string.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string EscapeQuoted(string text)
        {
            // Returns the same string when there is nothing to escape; otherwise each quote and
            // backslash gets a leading backslash, e.g. a"b becomes a\"b.
            if (text.IndexOfAny("\\\"".ToCharArray()) == -1)
                return text;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];

                if (ch == '"' || ch == '\\')
                    sb.Append("\\");

                sb.Append(ch);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Encodes the unicode string using modified UTF-7. http://www.faqs.org/rfcs/rfc2060.html
        /// </summary>
        /// <param name="unicodeString"></param>
        /// <returns></returns>
        public static string EncodeFolderName(string unicodeString)
        {
            StringBuilder sb = new StringBuilder();

            if (unicodeString == null || unicodeString.Length == 0)
                return sb.ToString();

            int firstOctetIdx = -1;
            for (int i = 0; i < unicodeString.Length; i++)
            {
                char ch = unicodeString[i];

                // Printable ASCII (32..126) is copied directly and ends any pending run of other
                // characters, which is then encoded as a block; e.g. "Entwürfe" keeps "Entw" and
                // "rfe" and encodes only "ü".
                if (ch > 31 && ch < 127)
                {
                    if (firstOctetIdx != -1)
                    {
                        sb.Append(EncodeUtf7Run(unicodeString.Substring(firstOctetIdx, i - firstOctetIdx)));
                        firstOctetIdx = -1;
                    }

                    sb.Append(ch);

                    // '&' opens an encoded section in modified UTF-7, so a literal one is written
                    // as "&-".
                    if (ch == '&')
                        sb.Append('-');
                }
                else if (firstOctetIdx == -1)
                {
                    firstOctetIdx = i;
                }
            }

            // Flushes a run that reaches the end of the name.
            if (firstOctetIdx != -1)
                sb.Append(EncodeUtf7Run(unicodeString.Substring(firstOctetIdx)));

            return sb.ToString();
        }

        static string EncodeUtf7Run(string text)
        {
            if (text.Length == 0)
                return text;

            // The standard UTF-7 encoder marks base64 with '+' and uses '/' in its alphabet;
            // swapping these to '&' and ',' gives the modified form.
            byte[] srcbytes = Encoding.UTF7.GetBytes(text);

            for (int i = 0; i < srcbytes.Length; i++)
            {
                if (srcbytes[i] == '/')
                    srcbytes[i] = (byte)',';
                else if (srcbytes[i] == '+')
                    srcbytes[i] = (byte)'&';

            }

            return Encoding.ASCII.GetString(srcbytes, 0, srcbytes.Length);
        }

        public static string DecodeFolderName(string text)
        {
            if ((text == null) || (text.Length == 0))
                return string.Empty;

            StringBuilder sb = new StringBuilder();
            int firstAmpPos;
            int beginPos = 0;
            while ((firstAmpPos = text.IndexOf('&', beginPos)) != -1)
            {
                sb.Append(text.Substring(beginPos, firstAmpPos - beginPos));

                beginPos = firstAmpPos + 1;

                // "&-" stands for a literal "&".
                if (beginPos < text.Length && text[beginPos] == '-')
                {
                    sb.Append('&');
                    beginPos++;
                    continue;
                }

                int firstDashPos = text.IndexOf('-', beginPos);
                // No closing '-' means this '&' starts no section; stepping back onto it copies
                // the tail raw, '&' included, e.g. "a&bc" stays "a&bc".
                if (firstDashPos == -1)
                {
                    beginPos--;
                    break;
                }

                // Rebuilds standard UTF-7 by putting back the '+' and turning ',' into '/'; e.g.
                // "&APw-" becomes "+APw", which decodes to "ü".
                string utf7s = "+";
                utf7s += text.Substring(beginPos, firstDashPos - beginPos);

                byte[] utf7bytes = Encoding.ASCII.GetBytes(utf7s);

                for (int i = 0; i < utf7bytes.Length; i++)
                {
                    if (utf7bytes[i] == ',')
                        utf7bytes[i] = (byte)'/';
                }

                sb.Append(Encoding.UTF7.GetString(utf7bytes, 0, utf7bytes.Length));
                beginPos = firstDashPos + 1;
            }

            if (beginPos < text.Length)
                sb.Append(text.Substring(beginPos));

            return sb.ToString();
        }
    }
}
