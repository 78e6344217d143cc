/*
 * Decodes the body of one MIME part, held as a byte range inside a shared message buffer, into
 * text, and rebuilds a multipart part's Content-Type header when its boundary is set.
 * ReadContentText takes a charset from the part's headers, finds where the body begins, undoes the
 * transfer encoding through MimeHelper and decodes the bytes. It can then decode them again using
 * a charset named in an HTML meta tag. The Boundary setter inspects the child parts to choose the
 * multipart subtype. Headers and MimeParts return the same objects the reader and setter use, so
 * changes made through them affect both.
 */
namespace IxneVexMail
{
    using System;
    using System.Text;
    using System.Text.RegularExpressions;

    internal class MimePart
    {
        /// <summary>
        /// Offset of this part, headers first, within the buffer passed to ReadContentText;
        /// FindBodyStart searches from here.
        /// </summary>
        protected internal int m_iStartPos;
        /// <summary>
        /// Byte length of the whole part from m_iStartPos, headers included; the body length is
        /// this minus the header span.
        /// </summary>
        protected internal int m_iLength;
        protected internal IxneVexMail.HeaderCollection m_rawheaders_ = new IxneVexMail.HeaderCollection();
        protected internal MimePartCollection m_partList = new MimePartCollection();
        protected string m_strBoundary = "";

        public MimePart()
        {
        }

        /// <summary>
        /// Returns the decoded body text. Returns an empty string when no body start is found or
        /// when the headers fill the whole part. A missing or us-ascii charset falls back to
        /// strDefaultCharset, and utf8 is respelled utf-8. An unknown name leaves Encoding.Default
        /// in place. Without any Content-Type header, strDefaultCharset is not applied at all.
        /// </summary>
        public string ReadContentText(byte[] buffer, string strDefaultCharset, bool bTryIndentDefinedCharset)
        {
            string str = this.m_rawheaders_.GetValueOfKey("Content-Transfer-Encoding");
            BytePointer start = (BytePointer)buffer;
            start += this.m_iStartPos;
            Encoding encoding = Encoding.Default;
            string str2 = "";
            string str3 = this.m_rawheaders_.RGetValueOfKey("Content-Type");
            if (str3.Length > 0)
            {
                MimeHelper.GetHeaderParameter((BytePointer)str3, "charset", ref str2);
                if ((str2.Length == 0) || (string.Compare(str2, "us-ascii", true) == 0))
                {
                    str2 = strDefaultCharset;
                }
                if (string.Compare(str2, "utf8", true) == 0)
                {
                    str2 = "utf-8";
                }
                if (str2.Length > 0)
                {
                    try
                    {
                        encoding = Encoding.GetEncoding(str2);
                    }
                    catch
                    {
                    }
                }
            }

            // The distance from start to the body is the header size, and it must be less than
            // m_iLength for any body to exist.
            BytePointer body = start.FindBodyStart();
            if (body == null)
            {
                return "";
            }
            if ((body - start) >= this.m_iLength)
            {
                return "";
            }

            // Example: with m_iLength 500 and the body beginning 120 bytes after start, count is
            // 380.
            int count = this.m_iLength - (body - start);
            byte[] data = null;
            if (string.Compare("base64", str, true) == 0)
            {
                // Each decoder is run twice: first with data null to learn the decoded size, then
                // again to fill an array of exactly that size.
                data = new byte[MimeHelper.DecodeBase64(buffer, body.Position, count, ref data)];
                MimeHelper.DecodeBase64(buffer, body.Position, count, ref data);
            }
            else if (string.Compare("quoted-printable", str, true) == 0)
            {
                data = new byte[MimeHelper.DecodeQuotedPrintable(buffer, body.Position, count, ref data)];
                MimeHelper.DecodeQuotedPrintable(buffer, body.Position, count, ref data);
            }
            else if ((string.Compare("uuencode", str, true) == 0) ||
                (string.Compare("x-uue", str, true) == 0) ||
                (string.Compare("x-uuencode", str, true) == 0) ||
                (string.Compare("uue", str, true) == 0))
            {
                data = new byte[MimeHelper.DecodeUuencode(buffer, body.Position, count, ref data)];
                MimeHelper.DecodeUuencode(buffer, body.Position, count, ref data);
            }
            else
            {
                // Any other transfer encoding value, or none, copies the body bytes unchanged.
                data = new byte[count];
                Buffer.BlockCopy(buffer, body.Position, data, 0, count);
            }

            int offset = 0;
            // A UTF-8 byte order mark is skipped only when the header charset is utf-8 and more
            // than three bytes were decoded.
            if ((string.Compare(str2, "utf-8", true) == 0) && (data.Length > 3) &&
                (data[0] == 0xef) && (data[1] == 0xbb) && (data[2] == 0xbf))
            {
                offset = 3;
            }

            if (!bTryIndentDefinedCharset)
            {
                return encoding.GetString(data, offset, data.Length - offset);
            }

            string str7 = encoding.GetString(data, offset, data.Length - offset);
            string str8;
            // Only the first 2048 characters are searched for an HTML meta charset.
            if (str7.Length > 0x800)
            {
                str8 = str7.Substring(0, 0x800);
            }
            else
            {
                str8 = str7;
            }

            // Captures the charset value up to a quote, space, angle bracket or line break, so
            // both charset=x and content="text/html; charset=x" yield x.
            Regex regex = new Regex("<meta[^>]*charset=([^<> \r\n\"]*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (regex.IsMatch(str8))
            {
                string str6 = regex.Match(str8).Groups[1].Value;
                if (string.Compare(str6, "unicode", true) == 0)
                {
                    str6 = "utf-8";
                }
                // The body is decoded again only when the meta charset differs from the header
                // charset, reusing the byte order mark offset found for the header charset. An
                // unknown meta charset returns the first decoding.
                if (string.Compare(str6, str2, true) != 0)
                {
                    try
                    {
                        encoding = Encoding.GetEncoding(str6);
                        return encoding.GetString(data, offset, data.Length - offset);
                    }
                    catch
                    {
                        return str7;
                    }
                }
            }
            return str7;
        }

        /// <summary>
        /// Setting the boundary rewrites Content-Type only if the part already has children; with
        /// none, just the stored value changes.
        /// </summary>
        public string Boundary
        {
            get
            {
                return this.m_strBoundary;
            }
            set
            {
                if (value == null)
                {
                    throw new NullReferenceException();
                }
                this.m_strBoundary = value;

                string str3 = "multipart/mixed";
                int count = this.m_partList.Count;
                if (count == 0)
                {
                    return;
                }

                // Children are scanned in order, and the first decisive one wins. A
                // pkcs7-signature part gives multipart/signed, and a part with a non-blank
                // Content-ID gives multipart/related. A text/plain part followed anywhere later by
                // a text/html part gives multipart/alternative. If none applies, the type stays
                // multipart/mixed.
                for (int num3 = 0; num3 < count; num3++)
                {
                    MimePart part = this.m_partList[num3] as MimePart;
                    string num6 = part.m_rawheaders_.RGetValueOfKey("Content-Type").ToLower();
                    if (num6.IndexOf("application/x-pkcs7-signature") != -1)
                    {
                        str3 = "multipart/signed;\r\n\tprotocol=\"application/x-pkcs7-signature\";\r\n\tmicalg=SHA1";
                        break;
                    }
                    if (part.m_rawheaders_.GetValueOfKey("Content-ID").Trim().Length > 0)
                    {
                        str3 = "multipart/related";
                        break;
                    }
                    if ((num6.IndexOf("text/plain") != -1) && (num3 < (count - 1)))
                    {
                        for (int num5 = num3 + 1; num5 < count; num5++)
                        {
                            string str2 = (this.m_partList[num5] as MimePart).m_rawheaders_.RGetValueOfKey("Content-Type").ToLower();
                            if (str2.IndexOf("text/html") != -1)
                            {
                                str3 = "multipart/alternative";
                                break;
                            }
                        }
                    }
                    if (string.Compare(str3, "multipart/alternative", true) == 0)
                    {
                        break;
                    }
                }

                // The chosen type and the quoted boundary parameter are joined across
                // MimeHelper.FoldSeparator, and ReplaceHeader puts the result in place of the
                // existing Content-Type.
                string str5 = string.Format("{0};{1}boundary=\"{2}\"", str3, MimeHelper.FoldSeparator, this.m_strBoundary);
                this.m_rawheaders_.ReplaceHeader(new IxneVexMail.HeaderItem("Content-Type", str5));
            }
        }

        public HeaderCollection Headers
        {
            get
            {
                return this.m_rawheaders_;
            }
        }

        public MimePartCollection MimeParts
        {
            get
            {
                return this.m_partList;
            }
        }
    }
}
