/*
 * Converts strings to and from a modified UTF-7 form. In that form, printable ASCII passes
 * through, '&' is written as "&-", and runs of other characters become '&' followed by base64 text
 * that uses ',' instead of '/'. EncodeModifiedUTF7Directly splits the input into such runs and
 * hands each run to HelperEncodeString, which reshapes the library's UTF-7 bytes.
 * DecodeModifiedUTF7 reverses this by restoring '+' and '/' before decoding with the library.
 * EncodeModifiedUTF7 is separate and only backslash-escapes backslashes and double quotes.
 */
using System;
using System.Linq;
using System.Text;

namespace ConsoleApplication1
{
    class modUTF2Info
    {
        public static string EncodeModifiedUTF7(string p_sEmail)
        {
            // Returns the input itself when it holds no backslash or double quote; a null input
            // throws here.
            if (p_sEmail.IndexOfAny(@"\""".ToCharArray()) == -1)
                return p_sEmail;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < p_sEmail.Length; i++)
            {
                char chValue = p_sEmail[i];
                // Each backslash or double quote gets one backslash written before it, so the
                // characters a, ", b become a, \, ", b.
                if (chValue == '\\')
                    sb.Append(@"\");
                else if (chValue == '"')
                    sb.Append(@"\");
                sb.Append(chValue);
            }
            return sb.ToString();
        }

        
        public static string EncodeModifiedUTF7Directly(string p_sEmail)
        {
            StringBuilder sb = new StringBuilder();
            if (p_sEmail == null || p_sEmail.Length == 0)
                return sb.ToString();

            // iStart holds the first index of the current run of characters outside printable
            // ASCII, or -1 when no run is open.
            int iStart = -1;
            for (int i = 0; i < p_sEmail.Length; i++)
            {
                char chValue = p_sEmail[i];
                // Characters 0x20 through 0x7E are copied as they are; reaching one closes any
                // open run, and that run is encoded first so the output keeps the input order.
                if (chValue > 0x1F && chValue < 0x7F)
                {
                    if (iStart != -1)
                    {
                        // convert string to utf7
                        sb.Append(HelperEncodeString(p_sEmail.Substring(iStart, i - iStart)));
                        iStart = -1;
                    }
                    sb.Append(chValue);

                    //if the char is & we need to send a - along with the complete data
                    if (chValue == '&')
                    {
                        // A literal '&' would otherwise read as the start of an encoded run, so it
                        // is written as "&-"; for example "a&b" becomes "a&-b".
                        sb.Append('-');
                    }
                }
                else
                {
                    if (iStart == -1)
                        iStart = i;
                }
            }
            // The loop only flushes a run when a printable character follows it, so a run still
            // open at the end of the input is encoded here.
            if (iStart != -1)
            {
                // convert string to utf7
                sb.Append(HelperEncodeString(p_sEmail.Substring(iStart)));
            }
            return sb.ToString();
        }
        
        
        /// <summary>
        /// The Helper method to convert a run of characters into modified UTF-7 text.
        /// </summary>
        /// <param name="p_sEmail">The characters to encode.</param>
        /// <returns>The encoded text.</returns>
        private static string HelperEncodeString(string p_sEmail)
        {
            if ((p_sEmail.Length == 0))
                return p_sEmail;
            // The library's UTF-7 output marks base64 text with '+' and can use '/' as a base64
            // digit; the loop below rewrites those bytes into the modified form.
            byte[] b = System.Text.Encoding.UTF7.GetBytes(p_sEmail);
            // base64 derived encoding uses ',' as apposed to '/'
            for (int i = 0; i < b.Length; i++)
            {
                if (b[i] == 0x2F)
                {
                    b[i] = 0x2C;
                    continue;
                }
                    
                // Only a '+' at index 0, the shift marker of the run, becomes '&'.
                if (b[i] == 0x2B && i == 0)
                    b[i] = 0x26;
            }
            return System.Text.Encoding.ASCII.GetString(b, 0, b.Length);
        }
        
        
        public static string DecodeModifiedUTF7(string p_sEmail)
        {
            StringBuilder sb = new StringBuilder();
            if (p_sEmail == null || p_sEmail.Length == 0)
                return sb.ToString();

            int iStart = 0;
            while (true)
            {
                // Text before the next '&' is copied literally; when no '&' is left, the loop ends
                // and the tail is appended after it.
                int iIndex = p_sEmail.IndexOf('&', iStart);
                if (iIndex == -1)
                    break;
               
                sb.Append(p_sEmail.Substring(iStart, iIndex - iStart));
               
                // Find it, first check if it is &-
                if (iIndex + 1 < p_sEmail.Length && p_sEmail[iIndex + 1] == '-')
                {
                    // "&-" decodes to a single '&', and scanning resumes after the '-', so "a&-b"
                    // yields "a&b".
                    sb.Append('&');
                    iStart = iIndex + 2;
                    continue;
                }

                // The '&' is replaced by the '+' that the library's UTF-7 decoder expects, and
                // each ',' is turned back into '/'.
                string str = "+";
                
                int iEndIndex = p_sEmail.IndexOf('-', iIndex);
                
                // With no closing '-', the loop stops with iStart on the '&', so the remainder is
                // appended literally below.
                if (iEndIndex == -1)
                {
                    iStart = iIndex;
                    break;
                }
                str += p_sEmail.Substring(iIndex+1, iEndIndex - iIndex -1);

                byte[] b = System.Text.Encoding.ASCII.GetBytes(str);
                for (int x = 0; x < b.Length; x++)
                {
                    if (b[x] == 0x2C)
                    {
                        b[x] = 0x2F;
                    }
                }
                sb.Append(System.Text.Encoding.UTF7.GetString(b, 0, b.Length));
                // Scanning resumes just past the closing '-', which is not copied to the output.
                iStart = iEndIndex + 1;

                if (iStart >= p_sEmail.Length)
                    break;
                
            }
            // Any text after the last encoded run is copied unchanged.
            if (iStart < p_sEmail.Length)
            {
                sb.Append(p_sEmail.Substring(iStart));
            }
            return sb.ToString();
        }
        
    }

}
