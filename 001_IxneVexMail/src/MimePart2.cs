/*
 * Represents one MIME part that locates its content inside a shared raw message buffer and turns
 * it into text, and that can rebuild its own Content-Type header from its child parts. GetText
 * reads the Content-Transfer-Encoding and Content-Type headers, skips one line from BodyOffset,
 * decodes the remaining BodyLength span and converts it with the resolved charset. Setting
 * Boundary inspects the child parts in order to choose a multipart subtype and then replaces the
 * Content-Type header.
 */
using System;
using System.Text;

namespace IxneVexMail
{
    internal sealed partial class MimePart2
    {
        private string boundary;
        /// <summary>
        /// BodyOffset is where GetText starts reading in the data array; BodyLength counts bytes
        /// from that point, including the line skipped before the body.
        /// </summary>
        internal int BodyOffset;
        internal int BodyLength;

        public MimePart2()
        {
            headers = new HeaderCollection();
            mimeParts = new MimePartCollection();
            this.boundary = "";
        }

        public string GetText(byte[] data, string charset)
        {
            string text = "";
            string value = this.headers.GetValueOfKey("Content-Transfer-Encoding");
            // Cursor at BodyOffset; later differences against it measure how much of BodyLength is
            // already used.
            ByteCursor headerStart = (ByteCursor)data + this.BodyOffset;
            Encoding encoding = System.Text.Encoding.UTF8;
            string valueOfKey = this.headers.GetValueOfKey("Content-Type");
            if (valueOfKey.Length > 0)
            {
                // Writes any result into text; when it stays empty, the caller's charset is used
                // instead. With no Content-Type header at all, text stays empty and UTF-8 is used.
                LicenseChecker.cmd((ByteCursor)valueOfKey, "charset", ref text);
                if (text.Length == 0)
                {
                    text = charset;
                }
                if (text.Length > 0)
                {
                    try
                    {
                        // An unknown charset name throws here and is swallowed, so UTF-8 stays in
                        // effect.
                        encoding = System.Text.Encoding.GetEncoding(text);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Skips to the next line; a null result means no further line exists and the part
            // yields empty text.
            ByteCursor bodyStart = headerStart.FindNextLineLenient();
            if (bodyStart == null)
            {
                return "";
            }
            // If skipping that line already reaches or passes BodyLength, no body bytes remain.
            if (bodyStart - headerStart >= this.BodyLength)
            {
                return "";
            }
            byte[] array = null;
            if (string.Compare("base64", value, StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Each decoder is called twice: the first call's return value sizes the buffer,
                // and the second call is given that buffer.
                array = new byte[LicenseChecker.cld(data, bodyStart.Position, this.BodyLength - (bodyStart - headerStart), ref array)];
                LicenseChecker.cld(data, bodyStart.Position, this.BodyLength - (bodyStart - headerStart), ref array);
            }
            else if (string.Compare("quoted-printable", value, StringComparison.OrdinalIgnoreCase) == 0)
            {
                array = new byte[LicenseChecker.clh(data, bodyStart.Position, this.BodyLength - (bodyStart - headerStart), ref array)];
                LicenseChecker.clh(data, bodyStart.Position, this.BodyLength - (bodyStart - headerStart), ref array);
            }
            else if (string.Compare("uuencode", value, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare("x-uue", value, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare("x-uuencode", value, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare("uue", value, StringComparison.OrdinalIgnoreCase) == 0)
            {
                array = new byte[LicenseChecker.clc(data, bodyStart.Position, this.BodyLength - (bodyStart - headerStart), ref array)];
                LicenseChecker.clc(data, bodyStart.Position, this.BodyLength - (bodyStart - headerStart), ref array);
            }
            else
            {
                // Other encodings are copied unchanged; len is the span left after the skipped
                // line, so with BodyLength 100 and a 12-byte gap, 88 bytes are copied.
                int len = this.BodyLength - (bodyStart - headerStart);
                array = new byte[len];
                Buffer.BlockCopy(data, bodyStart.Position, array, 0, len);
            }
            int num = 0;
            // Drops a leading EF BB BF only when the charset text is exactly "utf-8" and at least
            // one byte follows it.
            if (string.Compare(text, "utf-8", StringComparison.OrdinalIgnoreCase) == 0 && array.Length > 3 && array[0] == 239 && array[1] == 187 && array[2] == 191)
            {
                num = 3;
            }
            return encoding.GetString(array, num, array.Length - num);
        }

        public string Boundary
        {
            get
            {
                return this.boundary;
            }
            set
            {
                // Null is rejected before any state changes.
                if (value == null)
                {
                    throw new NullReferenceException();
                }
                this.boundary = value;
                string text = "multipart/mixed";
                int num = this.MimeParts.Count;
                // With no child parts, only the stored boundary changes; the header stays as it
                // was.
                if (num == 0)
                {
                    return;
                }
                // The first matching rule in part order wins. Parts [text/plain, text/html] give
                // multipart/alternative; [text/plain, image with Content-ID] give
                // multipart/related at the second part, because no text/html follows the plain
                // part.
                for (int i = 0; i < num; i++)
                {
                    MimePart2 part = this.MimeParts[i];
                    string text2 = part.Headers.GetValueOfKey("Content-Type").ToLower();
                    if (text2.IndexOf("application/x-pkcs7-signature") != -1)
                    {
                        text = "multipart/signed;\r\n\tprotocol=\"application/x-pkcs7-signature\";\r\n\tmicalg=SHA1";
                        break;
                    }
                    if (part.Headers.GetValueOfKey("Content-ID").Trim().Length > 0)
                    {
                        text = "multipart/related";
                        break;
                    }
                    // Only a text/html part that comes after the text/plain part counts.
                    if (text2.IndexOf("text/plain") != -1 && i < num - 1)
                    {
                        for (int j = i + 1; j < num; j++)
                        {
                            if (this.MimeParts[j].Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("text/html") != -1)
                            {
                                text = "multipart/alternative";
                                break;
                            }
                        }
                    }
                    if (string.Compare(text, "multipart/alternative", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        break;
                    }
                }
                string value2 = string.Format("{0};{1}boundary=\"{2}\"", text, LicenseChecker.ckk, this.boundary);
                // Replaces the existing Content-Type header, so repeated sets leave one header.
                this.Headers.ReplaceHeader(new HeaderItem("Content-Type", value2));
            }
        }

        public HeaderCollection Headers
        {
            get
            {
                return this.headers;
            }
        }

        public MimePartCollection MimeParts
        {
            get
            {
                return this.mimeParts;
            }
        }
    }
}
