/*
 * Represents one MIME part of a mail message as a window into a shared raw byte array. rawData
 * holds the bytes, and dataOffset and dataLength mark where this part lies; unless trimLineBreaks
 * is set, the part begins with its own header lines. Values taken from the headers, such as the
 * file name, content type, charset and content ID, are read lazily from the header collection and
 * cached in fields. Content uses BufferCursor to skip the part's header block, then decodes the
 * body through ClientNative according to Content-Transfer-Encoding. SaveAsAsync and
 * ToBase64EncodedContent both build on that decoded result.
 */
using System;
using System.Linq;
using System.Text;

using System.IO;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;

using System.Runtime.CompilerServices;

namespace IxneVexMail
{
    /// <summary>
    /// Attachment file. This object contains a physical file name and its content.
    /// </summary>
    internal sealed class MailAttachment : MimeEntity2
    {
        /// <summary>
        /// Cache for Name. Once it is non-empty the header lookup is skipped, and only the
        /// character clean-up runs again.
        /// </summary>
        internal string fileName = "";
        internal string contentId = "";
        string m_contentType = "";
        string m_charset = "";
        /// <summary>
        /// The buffer this part is cut from; dataOffset and dataLength select the part's bytes
        /// within it.
        /// </summary>
        internal byte[] rawData;
        internal int dataLength;
        internal int dataOffset;
        /// <summary>
        /// Zero-based position of the attachment, used only to build a fallback name such as
        /// ATTACH001.
        /// </summary>
        internal int attachmentIndex;
        /// <summary>
        /// When true, Content treats dataOffset as the start of the body instead of skipping a
        /// header block and an empty line.
        /// </summary>
        internal bool trimLineBreaks;

        /// <summary>
        /// rawData starts as an empty array, so EncodedContent and Content return empty arrays for
        /// a part with no data.
        /// </summary>
        public MailAttachment()
        {
            rawData = new byte[0];
            m_headers = new HeaderCollection();
        }

        /// <summary>
        /// Gets the Headers object in the attachment.
        /// </summary>
        public HeaderCollection Headers
        {
            get
            {
                return (HeaderCollection)m_headers;
            }
        }

        /// <summary>
        /// Gets the physical file name.
        /// </summary>
        public string Name
        {
            get
            {
                // Lookup order is the filename parameter of Content-Disposition, then the name
                // parameter of Content-Type, then the Content-Location value. Each later source is
                // tried only while the name is still empty.
                if (fileName.Length == 0)
                {
                    int nLocation = m_headers.SearchKey("Content-Disposition");
                    if (-1 != nLocation)
                    {
                        MimeEntity contentDispose = new MimeEntity(m_headers[nLocation].HeaderValue, "utf-8", true);
                        fileName = contentDispose.GetHeader("filename");
                    }

                    if (fileName.Length <= 0)
                    {
                        nLocation = m_headers.SearchKey("Content-Type");
                        if (-1 != nLocation)
                        {
                            MimeEntity contentType = new MimeEntity(m_headers[nLocation].HeaderValue, "utf-8", true);
                            fileName = contentType.GetHeader("name");
                        }
                        if (fileName.Length <= 0)
                        {
                            nLocation = m_headers.SearchKey("Content-Location");
                            if (-1 != nLocation)
                            {
                                HeaderField hdr = m_headers[nLocation];
                                fileName = hdr.SubValue(null);
                            }
                        }
                    }

                    if (fileName.Length > 0)
                    {
                        // Keeps only the text after the last slash or backslash, so
                        // "C:\docs\a.pdf" or "dir/a.pdf" becomes "a.pdf".
                        int nLoc = (int)fileName.LastIndexOfAny("/\\".ToCharArray());
                        if (-1 != nLoc)
                            fileName = fileName.Substring(nLoc + 1);
                    }

                    fileName = fileName.Trim(" \t\r\n".ToCharArray());
                    // When no usable name is found, one is built from the 1-based index padded to
                    // three digits and an extension chosen by content type, defaulting to .dat.
                    // For example, attachmentIndex 4 with image/png gives ATTACH005.png.
                    if (fileName.Length == 0)
                    {
                        string contentType = this.ContentType;
                        string ext = ".dat";
                        if (String.Compare(contentType, "text/plain", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".txt";
                        }
                        else if (String.Compare(contentType, "text/html", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".htm";
                        }
                        else if (String.Compare(contentType, "text/xml", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".xml";
                        }
                        else if (String.Compare(contentType, "message/rfc822", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".eml";
                        }
                        else if (String.Compare(contentType, "image/jpeg", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".jpg";
                        }
                        else if (String.Compare(contentType, "image/gif", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".gif";
                        }
                        else if (String.Compare(contentType, "image/png", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".png";
                        }
                        else if (String.Compare(contentType, "image/x-png", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".png";
                        }
                        else if (String.Compare(contentType, "image/bmp", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".bmp";
                        }
                        else if (String.Compare(contentType, "application/msword", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".doc";
                        }
                        else if (String.Compare(contentType, "application/pdf", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".pdf";
                        }

                        fileName = String.Format("ATTACH{0}{1}", (attachmentIndex + 1).ToString("d3"), ext);
                    }
                }

                int pos = 0;

                // Each pass replaces every occurrence of the first forbidden character it finds,
                // so the loop runs once per distinct forbidden character. For example,
                // "a:b:c?.txt" becomes "a_b_c_.txt".
                while ((pos = fileName.IndexOfAny(":<>?*|\\/\"".ToCharArray())) != -1)
                {
                    fileName = fileName.Replace(fileName[pos], '_');
                }

                bool bInvChars = false;

                // Control characters are found in the UTF-8 bytes. Every byte of a multi-byte
                // character is 0x80 or higher, so only single-byte codes below 0x20 are replaced
                // and the string stays valid UTF-8.
                byte[] data = Encoding.UTF8.GetBytes(fileName);

                for (int ii = 0; ii < data.Length; ii++)
                {
                    if (data[ii] < 0x20)
                    {
                        // Set bad character to '_'
                        bInvChars = true;
                        data[ii] = 0x5F;
                    }
                }

                // The string is rebuilt only when a byte was changed.
                if (bInvChars)
                {
                    fileName = Encoding.UTF8.GetString(data, 0, data.Length);
                }

                fileName = fileName.Replace("\t", "");

                // The cleaned name is stored back into fileName, so later calls start from it.
                return fileName;
            }
        }

        /// <summary>
        /// Gets the content ID.
        /// </summary>
        public string ContentID
        {
            get
            {
                // The ID is cached only when it is non-empty, so a part without one is looked up
                // again on every call. Surrounding angle brackets are trimmed, so "<part1>"
                // becomes "part1".
                if (contentId.Length == 0)
                {
                    contentId = m_headers.GetValueOfKey("Content-ID");
                    contentId = contentId.Trim("<>".ToCharArray());
                }

                return contentId;
            }
        }

        /// <summary>
        /// Get the attachment content-type, for example, image/gif, image/jpeg, application/binary
        /// </summary>
        public string ContentType
        {
            get
            {
                // Caches the main value of Content-Type. Name compares it with types such as
                // "image/png" to choose an extension.
                if (m_contentType.Length == 0)
                {
                    int nLocation = m_headers.SearchKey("Content-Type");
                    if (-1 != nLocation)
                    {
                        HeaderField hdr = m_headers[nLocation];
                        m_contentType = hdr.SubValue(null);
                    }
                }

                return m_contentType;
            }
        }

        /// <summary>
        /// Get the attachment name charset
        /// </summary>
        public string Charset
        {
            get
            {
                // Reads the charset parameter of Content-Type, cached the same way as the content
                // type.
                if (m_charset.Length == 0)
                {
                    int nLocation = m_headers.SearchKey("Content-Type");
                    if (-1 != nLocation)
                    {
                        HeaderField hdr = m_headers[nLocation];
                        m_charset = hdr.SubValue("charset");
                    }
                }

                return m_charset;
            }
        }

        /// <summary>
        /// Gets the original raw content data
        /// </summary>
        public byte[] EncodedContent
        {
            get
            {
                // Copies the part's bytes as stored, without skipping headers or decoding.
                // dataOffset + dataLength must lie within rawData, or BlockCopy throws.
                byte[] data = new byte[dataLength];
                Buffer.BlockCopy(rawData, dataOffset, data, 0, dataLength);
                return data;
            }
        }

        /// <summary>
        /// Get decoded attachment content data
        /// </summary>
        public byte[] Content
        {

            get
            {
                string contentEncoding = m_headers.GetValueOfKey("Content-Transfer-Encoding");

                // The conversion wraps rawData without copying it. The + operator moves that same
                // cursor, so ptr and ptrBody are one object at dataOffset.
                BufferCursor ptr = rawData;
                BufferCursor ptrBody = ptr + dataOffset;

                // Normally the body starts after the first empty line that follows dataOffset.
                // ReadLineTrimmed returns null when there is no such line, and the raw bytes are
                // returned instead.
                BufferCursor ptrStart = trimLineBreaks ? ptrBody.Clone() : ptrBody.ReadLineTrimmed();
                if (ptrStart == null)
                {
                    return EncodedContent;
                }

                // The search for the empty line is not bounded by dataLength, so a break found
                // past this part's end means the part has no body of its own.
                if (ptrStart - ptrBody >= dataLength)
                {
                    return EncodedContent;
                }

                // For example, dataLength 500 with 120 header bytes before the body gives nBodyLen
                // 380.
                int nBodyLen = dataLength - (ptrStart - ptrBody);

                byte[] content = null;

                if (string.Compare("base64", contentEncoding, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Decodes in two passes. The first call, made while content is still null,
                    // returns the size used to allocate the array, and the second call is given
                    // that array.
                    content = new byte[ClientNative.DecodeBase64(rawData, ptrStart.Position, nBodyLen, ref content)];

                    ClientNative.DecodeBase64(rawData, ptrStart.Position, nBodyLen, ref content);
                    return content;
                }

                if (string.Compare("quoted-printable", contentEncoding, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Uses the same two-pass sizing as base64.
                    content = new byte[ClientNative.DecodeQuotedPrintable(rawData, ptrStart.Position, nBodyLen, ref content)];

                    ClientNative.DecodeQuotedPrintable(rawData, ptrStart.Position, nBodyLen, ref content);
                    return content;
                }

                // Four spellings of uuencode are accepted, each compared ignoring case.
                if (string.Compare("uuencode", contentEncoding, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare("x-uue", contentEncoding, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare("x-uuencode", contentEncoding, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare("uue", contentEncoding, StringComparison.OrdinalIgnoreCase) == 0
                )
                {
                    content = new byte[ClientNative.DecodeUuencode(rawData, ptrStart.Position, nBodyLen, ref content)];

                    ClientNative.DecodeUuencode(rawData, ptrStart.Position, nBodyLen, ref content);
                    return content;
                }

                // An unencoded body loses one trailing line break. A body ending in CR LF shrinks
                // by 2, one ending in a lone LF shrinks by 1, and a trailing lone CR is kept. The
                // length check keeps the second look-back inside the body.
                if (nBodyLen >= 2)
                {
                    // Chop the last line break characters.
                    BufferCursor pCur = ptrStart.Slice(nBodyLen);
                    pCur--;
                    if (pCur.Current == '\n')
                    {
                        nBodyLen--;
                        pCur--;
                        if (pCur.Current == '\r')
                            nBodyLen--;
                    }
                }

                content = new byte[nBodyLen];
                Buffer.BlockCopy(rawData, ptrStart.Position, content, 0, nBodyLen);

                return content;
            }
        }

        /// <summary>
        /// Saves the decoded attachment content to a file.
        /// </summary>
        /// <param name="fileName">The file name to save the attachment.</param>
        /// <param name="bOverwrite">Indicate if overwrite the file if the file already exists</param>
        public IAsyncAction SaveAsAsync(string fileName, bool bOverwrite)
        {
            // AsyncInfo.Run wraps the Task so that callers receive a Windows Runtime IAsyncAction.
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(ct => this.SaveAsAsyncInternal(fileName, bOverwrite));
        }

        private async Task SaveAsAsyncInternal(string fileName, bool bOverwrite)
        {
            // The path must contain a slash or backslash. With neither, pos is -1 and Substring(0,
            // -1) throws ArgumentOutOfRangeException. For example, "C:\out\a.pdf" splits into the
            // folder "C:\out" and the file "a.pdf".
            int pos = fileName.LastIndexOfAny("\\/".ToCharArray());

            string str = fileName.Substring(0, pos);

            string strFileName = fileName.Substring(pos + 1);

            Windows.Storage.StorageFolder folder;
            folder = await Windows.Storage.StorageFolder.GetFolderFromPathAsync(str);

            Windows.Storage.StorageFile file;

            // With bOverwrite false, FailIfExists makes creation fail when the file already
            // exists; with true, ReplaceExisting overwrites it.
            file = await folder.CreateFileAsync(strFileName, bOverwrite ? Windows.Storage.CreationCollisionOption.ReplaceExisting : Windows.Storage.CreationCollisionOption.FailIfExists);

            Stream sm;

            sm = await file.OpenStreamForWriteAsync();

            // The decoded content is written in one synchronous Write to the stream from
            // OpenStreamForWriteAsync, and the stream is then disposed.
            byte[] content = this.Content;
            sm.Write(content, 0, content.Length);

            sm.Dispose();
        }

        /// <summary>
        /// Convert MIME object to Base64 string
        /// </summary>
        /// <returns>Return base64 string</returns>
        public string ToBase64EncodedContent()
        {
            StringBuilder sb = new StringBuilder();

            // The name is passed through ClientNative.EncodeRfc2047 with utf-8 both here and in
            // Content-Disposition, so the two headers carry the same encoded value.
            sb.Append(String.Format("Content-Type: {0};\r\n\tname=\"{1}\"\r\n", this.ContentType, ClientNative.EncodeRfc2047(this.Name, "utf-8", TransferEncoding.EncodingAuto)));
            sb.Append("Content-Transfer-Encoding: base64\r\n");

            // A part with a Content-ID is written with that ID and no Content-Disposition;
            // otherwise it is written as an attachment with a filename. Both branches end the
            // header block with an empty line.
            if (ContentID.Length > 0)
            {
                sb.Append(String.Format("Content-ID: <{0}>\r\n\r\n", ContentID));
            }
            else
            {
                sb.Append(String.Format("Content-Disposition: attachment;\r\n\tfilename=\"{0}\"\r\n\r\n", ClientNative.EncodeRfc2047(this.Name, "utf-8", TransferEncoding.EncodingAuto)));
            }

            // The decoded Content is passed through ClientNative.WrapLines with LineBreakChars and
            // CRLF. The returned bytes are appended as UTF-8 text after the headers.
            byte[] content = ClientNative.WrapLines(this.Content, ClientNative.LineBreakChars, "\r\n");
            sb.Append(Encoding.UTF8.GetString(content, 0, content.Length));

            return sb.ToString();
        }
    }
}
