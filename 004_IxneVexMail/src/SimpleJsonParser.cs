/*
 * Pulls values out of JSON text by scanning characters instead of building a tree. findValue and
 * ParseArray split one object or array at its top-level commas, relying on findEndQuotation and
 * findClosing to jump over strings and nested brackets, and findKeyValue cuts each piece at its
 * first unquoted colon. Values come back as raw JSON text with quotes and brackets intact;
 * GetJsonString and GetJsonInt convert that text, and GetJsonValue walks a colon-separated key
 * path through nested objects. DecodeJwtPlayload base64url-decodes the second dot-separated
 * segment of a token so its JSON can be searched the same way.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

#pragma warning disable 1591

namespace IxneVexMail
{
    /// <summary>
    /// Simple Json Parser
    /// </summary>
    public sealed class SimpleJsonParser
    {
        /// <summary>
        /// Parse string array in json 
        /// </summary>
        /// <param name="s">Json data</param>
        /// <returns>Array string</returns>
        public static string[] ParseArray([In] string s)
        {
            // Strips surrounding whitespace and at most one leading [ and one trailing ], then
            // splits at top-level commas. For ["a", {"b":1}, 3] the elements are "a", {"b":1} and
            // 3, kept as raw text with their quotes.
            string[] vs = new string[0];

            s = s.Trim("\r\n\t ".ToCharArray());
            if (s.Length == 0)
            {
                return vs;
            }

            if (s[0] == '[')
            {
                s = s.Substring(1);
            }

            // Guards the input consisting only of [, which after stripping would otherwise index
            // s[-1] below.
            if(s.Length == 0)
            {
                return vs;
            }

            if (s[s.Length - 1] == ']')
            {
                s = s.Substring(0, s.Length - 1);
            }

            char[] pos = new char[] { '"', '[', '{', ',' };
            List<string> lv = new List<string>();
            int oldpos = 0;
            int ch = 0;
            // ch advances past each scanned item while oldpos marks where the current element
            // began, so each top-level comma closes one element spanning oldpos to that comma.
            while ((ch = s.IndexOfAny(pos, ch)) != -1)
            {
                char c = s[ch];
                ch++;
                if (c == '"')
                {
                    ch = findEndQuotation(ref s, ch);
                    // An unterminated string or bracket stops the scan; everything from oldpos
                    // onward is then taken as the final element by the tail handling below.
                    if (ch == -1)
                    {
                        break;
                    }
                    continue;
                }

                if (c == '{')
                {
                    ch = findClosing(ref s, '{', '}', ch);
                    if (ch == -1)
                    {
                        break;
                    }
                    continue;
                }

                if (c == '[')
                {
                    ch = findClosing(ref s, '[', ']', ch);
                    if (ch == -1)
                    {
                        break;
                    }
                    continue;
                }

                string v = s.Substring(oldpos, ch - oldpos);
                v = v.Trim("\r\n\t ".ToCharArray());
                // Whitespace-only pieces are dropped; the separating comma included by Substring
                // is removed before the piece is stored.
                if (v.Length > 0)
                {
                    if (v[v.Length - 1] == ',')
                    {
                        v = v.Substring(0, v.Length - 1);
                    }

                    lv.Add(v);
                }

                oldpos = ch;
            }


            // The last element has no trailing comma, so it is collected after the loop.
            string tstr = s.Substring(oldpos);
            tstr = tstr.Trim("\r\n\t ".ToCharArray());
            if (tstr.Length > 0)
            {
                if (tstr[tstr.Length - 1] == ',')
                {
                    tstr = tstr.Substring(0, tstr.Length - 1);
                }

                lv.Add(tstr);
            }

            vs = new string[lv.Count];
            for (int i = 0; i < lv.Count; i++)
            {
                vs[i] = lv[i];
            }

            return vs;
        }

        /// <summary>
        /// Get value from json string with specified key 
        /// </summary>
        /// <param name="s">Json data</param>
        /// <param name="v">Key pair</param>
        /// <returns>Value</returns>
        public static string GetJsonValue([In] string s, [In] string v)
        {
            // v is a key path with colon-separated segments: each segment but the last is looked
            // up with findValue in the current text, and its value becomes the text searched for
            // the next, so a key containing a colon cannot be addressed. For s =
            // {"user":{"name":"x"}} and v = user:name, the first step yields {"name":"x"} and the
            // result is "x", quotes included.
            for (int startpos = 0; ; startpos++)
            {
                int p = 0;
                string nextStr = s;
                for(;(p = v.IndexOf(":", startpos)) != -1; )
                {
                    string keyValue = v.Substring(startpos, p - startpos);
                    keyValue = keyValue.Trim(" \t\r\n:".ToCharArray());
                    if(keyValue.Length == 0)
                    {
                        return "";
                    }
                    bool isMatched = false;
                    string newStr = findValue(nextStr, keyValue, ref isMatched);
                    newStr = newStr.Trim(" \t\r\n".ToCharArray());
                    // findValue yields an empty string when the key is absent, so a missing
                    // segment ends the whole lookup with an empty result.
                    if(!isMatched)
                    {
                         return newStr;
                    }

                    nextStr = newStr;
                    p++;
                    // A path ending in a colon leaves no final segment; startpos -1 makes the
                    // outer loop break and return empty.
                    if(p >= v.Length)
                    {
                        startpos = -1;
                        break;
                    }
                    else
                    {
                        startpos = p;
                    }
                }

                if (startpos == -1)
                {
                    break;
                }

                string value = v.Substring(startpos);
                value = value.Trim(" \t\r\n:".ToCharArray());
                if (value.Length == 0)
                {
                    break;
                }

                bool matched = false;
                // The final segment's match flag is not needed, because findValue already returns
                // empty when nothing matches.
                return findValue(nextStr, value, ref matched).Trim(" \t\r\n".ToCharArray());
            }

            return "";
        }

        /// <summary>
        /// Get a string value from json string with specified key: the value without its quotes,
        /// with the json escapes decoded
        /// </summary>
        public static string GetJsonString([In] string s, [In] string v)
        {
            string value = GetJsonValue(s, v);
            if (value.Length >= 2 && value[0] == '"' && value[value.Length - 1] == '"')
            {
                value = value.Substring(1, value.Length - 2);
            }

            StringBuilder text = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // A backslash that is the last character has nothing to escape and is copied
                // unchanged.
                if (c != '\\' || i + 1 >= value.Length)
                {
                    text.Append(c);
                    continue;
                }

                c = value[++i];
                switch (c)
                {
                    case 'n': text.Append('\n'); break;
                    case 'r': text.Append('\r'); break;
                    case 't': text.Append('\t'); break;
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'u':
                        int code;
                        if (i + 4 < value.Length && int.TryParse(value.Substring(i + 1, 4), System.Globalization.NumberStyles.HexNumber, null, out code))
                        {
                            text.Append((char)code);
                            i += 4;
                        }
                        else
                        {
                            text.Append(c);
                        }
                        break;
                    default: text.Append(c); break;
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// Get an integer value from json string with specified key; 0 if missing or not a number
        /// </summary>
        public static int GetJsonInt([In] string s, [In] string v)
        {
            // Surrounding quotes are trimmed so "42" parses like 42; TryParse leaves n at 0 for a
            // missing key, a fraction such as 3.5, or a value outside Int32.
            int n = 0;
            int.TryParse(GetJsonValue(s, v).Trim('"'), out n);
            return n;
        }

        /// <summary>
        /// Get value of json web token (JWT) payload
        /// </summary>
        /// <param name="s">Raw base64url encoded JWT</param>
        /// <returns>Payload</returns>
        public static string DecodeJwtPlayload([In] string s)
        {
            // c counts the dots seen, and the decode happens when the second is found: for a.b.c
            // only b is decoded. With fewer than two dots, or when decoding or UTF-8 conversion
            // throws, the result stays empty; the outer loop runs once.
            string final = "";
            for(int ch = -1; ; )
            {
                int m = 0;
                for(int c = 0; (ch = s.IndexOf('.', m)) != -1; m = ch + 1, c++)
                {
                    if(c == 1)
                    {
                        string str = s.Substring(m, ch - m);
                        try
                        {
                            byte[] data = base64url_decode(str);
                            final = Encoding.UTF8.GetString(data, 0, data.Length);
                        }
                        catch
                        {
                        }
                        break;
                    }
                }

                break;
            }

            return final;
        }

        private static byte[] base64url_decode(string s)
        {
            // Maps the URL-safe alphabet back to standard base64 and restores padding: a length of
            // 2 mod 4 gets ==, 3 mod 4 gets =, so a 6-character segment becomes 8. A length of 1
            // mod 4 throws, and Convert.FromBase64String throws FormatException on other bad
            // input.
            string r = s;
            string v = r.Replace('-', '+');
            v = v.Replace('_', '/');
            int n = v.Length % 4;
            switch (n)
            {
                case 0:
                    break;
                case 2:
                    v += "==";
                    break;
                case 3:
                    v += "=";
                    break;
                default:
                    throw new Exception("Illegal base64url string!");
            }

            return Convert.FromBase64String(v);
        }

        private static string findValue(string s, string v, ref bool isMatched)
        {
            // Looks only at the top level of one object: after removing at most one leading { and
            // trailing }, it splits at top-level commas like ParseArray and compares each piece's
            // key with v case-insensitively. The first match wins, and its value is returned as
            // the raw text after the colon, possibly with leading whitespace, which callers trim.
            isMatched = false;

            s = s.Trim("\r\n\t ".ToCharArray());

            if (s.Length == 0)
            {
                return "";
            }

            if (s[0] == '{')
            {
                s = s.Substring(1);
            }

            // Guards input consisting only of {, which would otherwise index s[-1] below.
            if(s.Length == 0)
            {
                return "";
            }

            if (s[s.Length - 1] == '}')
            {
                s = s.Substring(0, s.Length - 1);
            }

            char[] pos = new char[] { '"', '[', '{', ',' };

            int oldpos = 0;
            int ch = 0;
            while ((ch = s.IndexOfAny(pos, ch)) != -1)
            {
                char c = s[ch];
                ch++;
                if (c == '"')
                {
                    ch = findEndQuotation(ref s, ch);
                    if (ch == -1)
                    {
                        break;
                    }
                    continue;
                }

                if (c == '{')
                {
                    ch = findClosing(ref s, '{', '}', ch);
                    if (ch == -1)
                    {
                        break;
                    }
                    continue;
                }

                if (c == '[')
                {
                    ch = findClosing(ref s, '[', ']', ch);
                    if (ch == -1)
                    {
                        break;
                    }
                    continue;
                }

                string k = s.Substring(oldpos, ch - oldpos);
                k = k.Trim("\r\n\t ".ToCharArray());
                if (k.Length > 0)
                {
                    if (k[k.Length - 1] == ',')
                    {
                        k = k.Substring(0, k.Length - 1);
                    }
                }

                // oldpos advances before the key check, so the next piece starts after this comma
                // even when this one does not match.
                oldpos = ch;

                string n = "";
                string r = "";
                if (findKeyValue(k, ref n, ref r))
                {
                    if (string.Compare(n, v, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        isMatched = true;
                        return r;
                    }
                }
            }


            // The final pair follows the last top-level comma, or is the whole text when there is
            // none, so it is checked after the loop.
            string tstr = s.Substring(oldpos);
            tstr = tstr.Trim("\r\n\t ".ToCharArray());
            if (tstr.Length > 0)
            {
                if (tstr[tstr.Length - 1] == ',')
                {
                    tstr = tstr.Substring(0, tstr.Length - 1);
                }
            }

            string name = "";
            string value = "";
            if (findKeyValue(tstr, ref name, ref value))
            {
                if (string.Compare(name, v, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    isMatched = true;
                    return value;
                }
            }

            return "";
        }

        private static bool findKeyValue(string s, ref string key, ref string value)
        {
            // Splits one piece at its first colon outside quotes; the key loses surrounding
            // quotes, tabs and spaces, and the value is everything after the colon, untrimmed. For
            // "a:b": 1 the key is a:b and the value is " 1". Empty input, no unquoted colon or an
            // unterminated quote return false.
            int len = s.Length;
            while(len != 0)
            {
                int p = 0;
                while ((p = s.IndexOfAny("\":".ToCharArray(), p)) != -1)
                {
                    char c = s[p];
                    if (c != '"')
                    {
                        key = s.Substring(0, p);
                        key = key.Trim("\"\t ".ToCharArray());

                        value = s.Substring(p + 1);
                        return true;
                    }
                    else
                    {
                        p = findEndQuotation(ref s, p + 1);
                        if (p == -1)
                        {
                            break;
                        }
                    }
                }

                break;
            }

            return false;
        }

        private static int findClosing(ref string s, char cha, char chb, int ch)
        {
            // ch is the index just after an opening cha; the result is the index just past its
            // matching chb, or -1. Quoted text is skipped so brackets inside strings do not count,
            // and each nested cha recurses. For [1,[2],"]"] scanned from index 1, the inner pair
            // and the quoted ] are passed over and 11 is returned.
            char[] pos = new char[] { cha, chb, '"'};
            while ((ch = s.IndexOfAny(pos, ch)) != -1)
            {
                char c = s[ch];
                ch++;
                if (c == chb)
                {
                    return ch;
                }
                else if(c == '"')
                {
                    ch = findEndQuotation(ref s, ch);
                    if (ch == -1) 
                    { 
                        break; 
                    }
                    continue;
                }
                else
                {
                    ch = findClosing(ref s, cha, chb, ch);
                    if (ch == -1) 
                    { 
                        break; 
                    }
                    continue;
                }
            }

            return -1;
        }

        private static int findEndQuotation(ref string s, int ch)
        {
            // ch is the index just after an opening quote; the result is the index just past the
            // closing quote, or -1 if the string never closes. A backslash followed by a quote or
            // backslash skips that character, so for ab\"c" scanned from 0 the escaped quote is
            // passed over and 6 is returned.
            while ((ch = s.IndexOfAny("\\\"".ToCharArray(), ch)) != -1)
            {
                char c = s[ch];
                ch++;
                if (c == '"')
                {
                    return ch;
                }

                if (ch < s.Length)
                {
                    char d = s[ch];
                    if (d == '"' || d == '\\')
                    {
                        ch++;
                    }
                }
            }

            return -1;
        }
    }
}

#pragma warning restore 1591
