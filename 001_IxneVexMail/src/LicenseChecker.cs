using System;
using System.IO;
using System.Text;

namespace IxneVexMail
{
    /// <summary>
    /// The MIME, charset and licence helper that the message classes call as LicenseChecker (other
    /// parts name it IdGenerator, ClientNative, MessageIdGenerator). Header words go through the
    /// first commit's MimeHeaderEncoder, parameters through HeaderParameterParser, and the licence
    /// calls through LicenseValidator; the transfer codecs are written here from their callers.
    /// </summary>
    internal static class LicenseChecker
    {
        internal const string CRLF = "\r\n";
        internal const string LineBreak = "\r\n";
        internal const int RFC2045CharMaxLineLength = 76;
        internal const int Base64LineLength = 76;
        // Written between a value and its next parameter, which goes on a folded line.
        internal const string ckk = "\r\n\t";

        // Legacy charsets (iso-2022-jp, gb2312, windows-125x ...) need the code-page provider on
        // .NET; it is registered once when the library is loaded.
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void RegisterCodePages()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        #region Licence

        internal static bool ValidateLicense(string licenseCode, string productId, bool allSteps)
        {
            if (!allSteps)
                return false;
            return LicenseValidator.IsValidLicenseKey(licenseCode);
        }

        internal static bool CheckLicenseType(string licenseCode, Type type)
        {
            try
            {
                new LicenseValidator().ValidateLicense(licenseCode);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // The notice is the hidden literal the message code appends; it is left encoded.
        internal static string GetTrialNotice(string prefix)
        {
            return prefix + "IChUcmlhbCBWZXJzaW9uKQ==";
        }

        #endregion

        #region Transfer codecs

        private static int CopyOut(byte[] decoded, ref byte[] output)
        {
            if (output != null)
                Buffer.BlockCopy(decoded, 0, output, 0, Math.Min(decoded.Length, output.Length));
            return decoded.Length;
        }

        internal static int DecodeBase64Ptr(byte[] data, int start, int length, ref byte[] output)
        {
            return CopyOut(DecodeBase64(data, start, length), ref output);
        }

        internal static int cld(byte[] data, int start, int length, ref byte[] output)
        {
            return DecodeBase64Ptr(data, start, length, ref output);
        }

        internal static int DecodeQuoted_PrintablePtr(byte[] data, int start, int length, ref byte[] output)
        {
            return CopyOut(DecodeQuotedPrintable(data, start, length), ref output);
        }

        internal static int clh(byte[] data, int start, int length, ref byte[] output)
        {
            return DecodeQuoted_PrintablePtr(data, start, length, ref output);
        }

        internal static int DecodeUUencodePtr(byte[] data, int start, int length, ref byte[] output)
        {
            return CopyOut(DecodeUUencode(data, start, length), ref output);
        }

        internal static int clc(byte[] data, int start, int length, ref byte[] output)
        {
            return DecodeUUencodePtr(data, start, length, ref output);
        }

        private static int Base64Value(byte c)
        {
            if (c >= 'A' && c <= 'Z') return c - 'A';
            if (c >= 'a' && c <= 'z') return c - 'a' + 26;
            if (c >= '0' && c <= '9') return c - '0' + 52;
            if (c == '+') return 62;
            if (c == '/') return 63;
            return -1;
        }

        private static byte[] DecodeBase64(byte[] data, int start, int length)
        {
            int end = Math.Min(data.Length, start + Math.Max(length, 0));
            MemoryStream output = new MemoryStream();
            int bits = 0, count = 0;
            for (int i = start; i < end; i++)
            {
                if (data[i] == '=')
                    break;
                int v = Base64Value(data[i]);
                if (v < 0)
                    continue;
                bits = (bits << 6) | v;
                if (++count == 4)
                {
                    output.WriteByte((byte)(bits >> 16));
                    output.WriteByte((byte)(bits >> 8));
                    output.WriteByte((byte)bits);
                    bits = 0;
                    count = 0;
                }
            }
            if (count == 2)
                output.WriteByte((byte)(bits >> 4));
            else if (count == 3)
            {
                output.WriteByte((byte)(bits >> 10));
                output.WriteByte((byte)(bits >> 2));
            }
            return output.ToArray();
        }

        private static int HexValue(byte c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            return -1;
        }

        private static byte[] DecodeQuotedPrintable(byte[] data, int start, int length)
        {
            int end = Math.Min(data.Length, start + Math.Max(length, 0));
            MemoryStream output = new MemoryStream();
            for (int i = start; i < end; i++)
            {
                byte c = data[i];
                if (c != '=')
                {
                    output.WriteByte(c);
                    continue;
                }
                // A soft line break joins the lines, and a '=' that ends the data is one; "=XX" is one byte.
                if (i + 1 == end || data[i + 1] == '\n')
                {
                    i += 1;
                    continue;
                }
                if (i + 2 < end && data[i + 1] == '\r' && data[i + 2] == '\n')
                {
                    i += 2;
                    continue;
                }
                if (i + 2 < end && HexValue(data[i + 1]) >= 0 && HexValue(data[i + 2]) >= 0)
                {
                    output.WriteByte((byte)(HexValue(data[i + 1]) * 16 + HexValue(data[i + 2])));
                    i += 2;
                    continue;
                }
                output.WriteByte(c);
            }
            return output.ToArray();
        }

        private static byte[] DecodeUUencode(byte[] data, int start, int length)
        {
            int end = Math.Min(data.Length, start + Math.Max(length, 0));
            string text = Encoding.ASCII.GetString(data, start, end - start);
            string[] lines = text.Replace("\r", "").Split('\n');
            MemoryStream output = new MemoryStream();
            bool inBody = false;
            foreach (string line in lines)
            {
                if (!inBody)
                {
                    // Lines before "begin <mode> <name>" are skipped; without one the whole text
                    // is read as encoded lines.
                    if (line.StartsWith("begin ", StringComparison.Ordinal))
                    {
                        inBody = true;
                        continue;
                    }
                    if (text.IndexOf("begin ", StringComparison.Ordinal) != -1 || line.Length == 0)
                        continue;
                    inBody = true;
                }
                if (line == "end")
                    break;
                if (line.Length == 0)
                    continue;
                int count = (line[0] - 32) & 63;
                if (count == 0)
                    continue;
                int written = 0;
                for (int i = 1; i + 3 < line.Length + 3 && written < count; i += 4)
                {
                    int[] v = new int[4];
                    for (int k = 0; k < 4; k++)
                        v[k] = i + k < line.Length ? (line[i + k] - 32) & 63 : 0;
                    byte[] b = new byte[] { (byte)(v[0] << 2 | v[1] >> 4), (byte)(v[1] << 4 | v[2] >> 2), (byte)(v[2] << 6 | v[3]) };
                    for (int k = 0; k < 3 && written < count; k++, written++)
                        output.WriteByte(b[k]);
                }
            }
            return output.ToArray();
        }

        // The whole text of a file (the UIDL store's file).
        internal static System.Threading.Tasks.Task<string> ReadStringFromFileAsync(string fileName, Encoding encoding)
        {
            return File.ReadAllTextAsync(fileName, encoding);
        }

        internal static byte[] EncodeBase64(byte[] data, int lineLength, string lineBreak)
        {
            string text = Convert.ToBase64String(data ?? new byte[0]);
            if (lineLength <= 0 || text.Length <= lineLength)
                return Encoding.ASCII.GetBytes(text);
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < text.Length; i += lineLength)
            {
                if (i > 0)
                    sb.Append(lineBreak);
                sb.Append(text, i, Math.Min(lineLength, text.Length - i));
            }
            return Encoding.ASCII.GetBytes(sb.ToString());
        }

        // The segment codecs that MimeHeaderEncoder calls for encoded words.
        internal static ByteString EncodeBase64Segment(byte[] data, int offset, int count, bool wrap, int lineLength)
        {
            byte[] part = new byte[count];
            Buffer.BlockCopy(data, offset, part, 0, count);
            return new ByteString(wrap ? EncodeBase64(part, lineLength, CRLF) : Encoding.ASCII.GetBytes(Convert.ToBase64String(part)));
        }

        internal static ByteString DecodeBase64Segment(byte[] data, int offset, int count)
        {
            return new ByteString(DecodeBase64(data, offset, count));
        }

        // The Q form of RFC 2047: a space is "_", and "=", "?", "_" and bytes outside printable
        // ASCII are =XX.
        internal static ByteString EncodeQSegment(byte[] data, int offset, int count)
        {
            MemoryStream output = new MemoryStream();
            for (int i = offset; i < offset + count; i++)
            {
                byte b = data[i];
                if (b == ' ')
                    output.WriteByte((byte)'_');
                else if (b > 32 && b < 127 && b != '=' && b != '?' && b != '_')
                    output.WriteByte(b);
                else
                {
                    byte[] hex = Encoding.ASCII.GetBytes("=" + b.ToString("X2"));
                    output.Write(hex, 0, hex.Length);
                }
            }
            return new ByteString(output.ToArray());
        }

        internal static ByteString DecodeQSegment(byte[] data, int offset, int count)
        {
            byte[] part = new byte[count];
            for (int i = 0; i < count; i++)
                part[i] = data[offset + i] == '_' ? (byte)' ' : data[offset + i];
            return new ByteString(DecodeQuotedPrintable(part, 0, count));
        }

        internal static byte[] StringToBinaryBase64(byte[] data, int lineLength, string lineBreak)
        {
            return EncodeBase64(data, lineLength, lineBreak);
        }

        // Quoted-printable for a vCard value: UTF-8 bytes, soft line breaks before 76 columns.
        internal static string FoldQPBIN(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            StringBuilder sb = new StringBuilder();
            int column = 0;
            foreach (byte b in bytes)
            {
                string piece = (b >= 33 && b <= 126 && b != '=') || b == ' ' ? ((char)b).ToString() : "=" + b.ToString("X2");
                if (column + piece.Length > RFC2045CharMaxLineLength - 1)
                {
                    sb.Append("=\r\n ");
                    column = 0;
                }
                sb.Append(piece);
                column += piece.Length;
            }
            return sb.ToString();
        }

        #endregion

        #region Header words and values

        // RFC 2047 encoded words, through the first commit's MimeHeaderEncoder.
        internal static string EscapeStringForRFC2047(string text, string charset, TransferEncoding encoding)
        {
            return MimeHeaderEncoder.EncodeHeader(text ?? "", charset, (HeaderEncodingType)(int)encoding);
        }

        internal static string DecodeHeader(string text, string charset, ref string encodingUsed, ref string language)
        {
            return ConvertRFC2047ToString((ByteCursor)text, charset, ref language, ref encodingUsed);
        }

        internal static string EncodeHeaderString(string text, string charset, TransferEncoding encoding)
        {
            return EscapeStringForRFC2047(text, charset, encoding);
        }

        internal static string EncodeMIMEHeader(string text, string charset, TransferEncoding encoding)
        {
            return EscapeStringForRFC2047(text, charset, encoding);
        }

        internal static string ConvertRFC2047ToString(ByteCursor source, string charset, ref string language, ref string encodingUsed)
        {
            string actualCharset;
            string text = MimeHeaderEncoder.DecodeHeader(source == null ? "" : source.ToString(), charset.Length > 0 ? charset : "utf-8", out actualCharset);
            if (actualCharset.Length > 0)
                encodingUsed = actualCharset;
            return text;
        }

        /// <summary>
        /// Finds "key:" at the start of a line in the header block that starts at the cursor (up
        /// to the first empty line). value is the unfolded value; start and end are the offsets,
        /// from the cursor, of the header line and of the line after it.
        /// </summary>
        internal static bool GetHeaderValue(ByteCursor source, string key, ref string value, ref int start, ref int end)
        {
            byte[] data = source.Buffer;
            if (data == null)
                return false;
            int origin = source.Position;
            int i = origin;
            while (i < data.Length)
            {
                int lineEnd = i;
                while (lineEnd < data.Length && data[lineEnd] != '\n')
                    lineEnd++;
                int lineLength = lineEnd - i;
                if (lineLength > 0 && data[lineEnd - 1] == '\r')
                    lineLength--;
                if (lineLength == 0)
                    return false;
                if (lineLength > key.Length && data[i + key.Length] == ':' &&
                    string.Compare(Encoding.ASCII.GetString(data, i, key.Length), key, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // The value runs on over the folded lines that start with a space or a tab.
                    int next = Math.Min(lineEnd + 1, data.Length);
                    while (next < data.Length && (data[next] == ' ' || data[next] == '\t'))
                    {
                        while (next < data.Length && data[next] != '\n')
                            next++;
                        next = Math.Min(next + 1, data.Length);
                    }
                    int valueStart = i + key.Length + 1;
                    string raw = source.ShiftedBy(valueStart - origin).ReadString(next - valueStart);
                    value = raw.Replace("\r\n", "").Replace("\n", "").Trim(' ', '\t', '\r', '\n');
                    start = i - origin;
                    end = next - origin;
                    return true;
                }
                i = lineEnd + 1;
            }
            return false;
        }

        internal static bool GetSubHead(ByteCursor source, string name, ref string value)
        {
            System.Collections.Specialized.NameValueCollection parameters = HeaderParameterParser.Parse(source.ToString());
            string found = parameters[name];
            if (found == null)
            {
                // RFC 2231: name*=charset'lang'percent-encoded, or continued as name*0, name*1 ...
                string extended = parameters[name + "*"];
                if (extended == null && parameters[name + "*0"] == null && parameters[name + "*0*"] == null)
                    return false;
                // Only encoded pieces (name*, name*n*) are percent-encoded, and only the first one
                // carries charset'language'; plain pieces (name*n) are taken as they stand.
                bool encoded = extended != null || parameters[name + "*0*"] != null;
                if (extended == null)
                {
                    StringBuilder sb = new StringBuilder();
                    for (int n = 0; ; n++)
                    {
                        string plain = parameters[name + "*" + n];
                        string piece = plain ?? parameters[name + "*" + n + "*"];
                        if (piece == null)
                            break;
                        sb.Append(encoded && plain != null ? plain.Replace("%", "%25") : piece);
                    }
                    extended = sb.ToString();
                }
                found = encoded ? DecodeParameterValue(extended) : extended;
            }
            value = found;
            return true;
        }

        private static string DecodeParameterValue(string text)
        {
            string[] parts = text.Split(new char[] { '\'' }, 3);
            if (parts.Length != 3)
                return text;
            try
            {
                return Encoding.GetEncoding(parts[0].Length > 0 ? parts[0] : "utf-8").GetString(PercentDecode(parts[2]));
            }
            catch (Exception)
            {
                return parts[2];
            }
        }

        private static byte[] PercentDecode(string text)
        {
            MemoryStream output = new MemoryStream();
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '%' && i + 2 < text.Length && HexValue((byte)text[i + 1]) >= 0 && HexValue((byte)text[i + 2]) >= 0)
                {
                    output.WriteByte((byte)(HexValue((byte)text[i + 1]) * 16 + HexValue((byte)text[i + 2])));
                    i += 2;
                }
                else
                    output.WriteByte((byte)text[i]);
            }
            return output.ToArray();
        }

        internal static bool cmd(ByteCursor source, string name, ref string value)
        {
            return GetSubHead(source, name, ref value);
        }

        internal static bool GetMainValue(ByteCursor source, ref string value)
        {
            string found = HeaderParameterParser.Parse(source.ToString())["X-Default"];
            if (found == null)
                return false;
            value = found;
            return true;
        }

        #endregion

        #region Charsets and content types

        internal static string convertCodePageToCharset(int codePage)
        {
            switch (codePage)
            {
                case 0:
                case 20127: return "us-ascii";
                case 65001: return "utf-8";
                case 1200: return "utf-16";
                case 28591: return "iso-8859-1";
                case 932: return "shift_jis";
                case 936: return "gb2312";
                case 949: return "ks_c_5601-1987";
                case 950: return "big5";
                case 50220: return "iso-2022-jp";
                case 51932: return "euc-jp";
                case 20866: return "koi8-r";
            }
            try
            {
                return Encoding.GetEncoding(codePage).WebName;
            }
            catch (Exception)
            {
                return "utf-8";
            }
        }

        internal static string cmk(int codePage)
        {
            return convertCodePageToCharset(codePage);
        }

        internal static string ANSI2CodePage(int codePage)
        {
            return convertCodePageToCharset(codePage);
        }

        internal static string GetContentTypebyFileName(string fileName)
        {
            string ext = Path.GetExtension(fileName ?? "").ToLowerInvariant();
            switch (ext)
            {
                case ".txt": return "text/plain";
                case ".htm":
                case ".html": return "text/html";
                case ".xml": return "text/xml";
                case ".css": return "text/css";
                case ".csv": return "text/csv";
                case ".ics": return "text/calendar";
                case ".vcf": return "text/vcard";
                case ".eml": return "message/rfc822";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".png": return "image/png";
                case ".bmp": return "image/bmp";
                case ".tif":
                case ".tiff": return "image/tiff";
                case ".pdf": return "application/pdf";
                case ".zip": return "application/zip";
                case ".rtf": return "application/rtf";
                case ".doc": return "application/msword";
                case ".xls": return "application/vnd.ms-excel";
                case ".ppt": return "application/vnd.ms-powerpoint";
                case ".docx": return "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                case ".xlsx": return "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
                case ".pptx": return "application/vnd.openxmlformats-officedocument.presentationml.presentation";
                case ".dat": return "application/ms-tnef";
            }
            return "application/octet-stream";
        }

        internal static string DetectFromFileName(string fileName)
        {
            return GetContentTypebyFileName(fileName);
        }

        #endregion

        #region HTML

        /// <summary>
        /// Finds the next tag at or after start. tagStart is where it begins, next is just past it,
        /// and tag holds its text, e.g. "&lt;BLOCKQUOTE type=cite&gt;".
        /// </summary>
        internal static bool HtmlGetTag(string html, int start, ref int tagStart, ref int next, ref string tag)
        {
            if (html == null || start < 0 || start >= html.Length)
                return false;
            int open = html.IndexOf('<', start);
            if (open == -1)
                return false;
            int close;
            if (string.Compare(html, open, "<!--", 0, 4, StringComparison.Ordinal) == 0)
            {
                close = html.IndexOf("-->", open + 4, StringComparison.Ordinal);
                close = close == -1 ? html.Length - 1 : close + 2;
            }
            else
            {
                close = html.IndexOf('>', open + 1);
                if (close == -1)
                    close = html.Length - 1;
            }
            tagStart = open;
            next = close + 1;
            tag = html.Substring(open, close - open + 1);
            return true;
        }

        /// <summary>
        /// The next token at start: a tag ("&lt;...&gt;") when start is on '&lt;', else the text up
        /// to the next tag. tokenStart is where it begins and tokenEnd just past it. Called by
        /// MsgReadProcessor.HtmlToRtf (as EncodingTool) and the 004/007 message copies.
        /// </summary>
        internal static bool NextHtmlToken(string html, int start, ref int tokenStart, ref int tokenEnd, ref string token)
        {
            if (html == null || start < 0 || start >= html.Length)
                return false;
            int end;
            if (html[start] == '<')
            {
                end = html.IndexOf('>', start + 1);
                end = end == -1 ? html.Length : end + 1;
            }
            else
            {
                end = html.IndexOf('<', start);
                if (end == -1)
                    end = html.Length;
            }
            tokenStart = start;
            tokenEnd = end;
            token = html.Substring(start, end - start);
            return true;
        }

        #endregion
    }

    /// <summary>
    /// Reads one parameter of a header value (e.g. filename of Content-Disposition), decoded
    /// from RFC 2047 / RFC 2231 when asked to.
    /// </summary>
    internal sealed class MailHeaderParser
    {
        private readonly string m_value;
        private readonly string m_charset;
        private readonly bool m_decode;

        public MailHeaderParser(string value, string charset, bool decode)
        {
            m_value = value ?? "";
            m_charset = charset;
            m_decode = decode;
        }

        public string GetDecodedHeader(string name)
        {
            string value = "";
            if (!LicenseChecker.GetSubHead((ByteCursor)m_value, name, ref value))
                return "";
            if (!m_decode)
                return value;
            string language = "", used = "";
            return LicenseChecker.ConvertRFC2047ToString((ByteCursor)value, m_charset, ref language, ref used);
        }
    }
}
