/*
 * Holds one MIME part as a slice of a shared byte buffer plus its parsed headers, and derives the
 * file name, content type, charset and content ID from those headers on first use, caching each
 * non-empty result in a field. The internal fields rawData, contentOffset, contentLength, index
 * and useAlternateEnd are set from outside this class; the constructor leaves them empty or zero.
 * Content decodes the slice according to Content-Transfer-Encoding and falls back to the raw
 * EncodedContent copy when it cannot. ToBase64EncodedContent wraps the decoded bytes in a new
 * base64 part, and SaveAsAsync writes them to a storage file.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;

#pragma warning disable 1591

namespace IxneVexMail
{
    /// <summary>
    /// Represents a MIME attachment
    /// </summary>
    internal sealed class MimeAttachment
    {
        /// <summary>
        /// Starts every cached string at empty rather than null, because each lazy getter below
        /// tests Length == 0 to decide whether to look the value up. rawData starts as an empty
        /// array, so EncodedContent with zero offset and length copies nothing.
        /// </summary>
        public MimeAttachment()
        {
            fileName = "";
            contentId = "";
            _contenttype = "";
            _charset = "";
            rawData = new byte[0];
            headers = new HeaderCollection();
        }

        /// <summary>
        /// Represents headers of the attachment
        /// </summary>
        public HeaderCollection Headers
        {
            get
            {
                return headers;
            }
        }

        /// <summary>
        /// Cached result of Name, where empty means not yet resolved; once Name has run it is never
        /// empty again, since the getter falls back to a generated ATTACHnnn name.
        /// </summary>
        internal string fileName;
        /// <summary>
        /// Cached Content-ID without angle brackets; only a non-empty value stops the header lookup
        /// from repeating.
        /// </summary>
        internal string contentId;
        /// <summary>
        /// Caches for ContentType and Charset, filled from the Content-Type header on the first
        /// non-empty lookup.
        /// </summary>
        private string _contenttype;
        private string _charset;
        /// <summary>
        /// Buffer holding this part's bytes; the content is the contentLength bytes starting at
        /// contentOffset, which must lie inside the buffer or Buffer.BlockCopy throws.
        /// </summary>
        internal byte[] rawData;
        internal int contentOffset;
        internal int contentLength;
        /// <summary>
        /// Zero-based position used in this class only to number the generated default name: index
        /// 0 gives ATTACH001.
        /// </summary>
        internal int index;
        /// <summary>
        /// Chooses whether Content obtains its starting cursor from js or from kd.
        /// </summary>
        internal bool useAlternateEnd;

        private HeaderCollection headers;

        /// <summary>
        /// Attachment filename
        /// </summary>
        public string Name
        {
            get
            {
                // Resolves the name once; later calls skip straight to the character cleanup
                // below, which runs on every call.
                if (fileName.Length == 0)
                {
                    // Header sources are tried in order: the filename parameter of
                    // Content-Disposition, then the name parameter of Content-Type, then
                    // Content-Location; each later source is consulted only while the result is
                    // still empty.
                    int cb = headers.SearchKey("Content-Disposition");
                    if (cb != -1)
                    {
                        MailHeader vHeader = headers[cb];
                        fileName = vHeader.SubValue("filename");
                    }

                    if (fileName.Length <= 0)
                    {
                        cb = headers.SearchKey("Content-Type");
                        if (cb != -1)
                        {
                            MailHeader vHeader = headers[cb];
                            fileName = vHeader.SubValue("name");
                        }

                        if (fileName.Length <= 0)
                        {
                            cb = headers.SearchKey("Content-Location");
                            if (cb != -1)
                            {
                                MailHeader vHeader = headers[cb];
                                fileName = vHeader.SubValue(null);
                            }
                        }
                    }

                    if (fileName.Length > 0)
                    {
                        string defaultEncoding = "";
                        string origCharset = Charset;
                        string realCharset = "";

                        // Only the first six characters are compared, so UTF-16, UTF-16LE and
                        // UTF-16BE all switch the charset passed to IdGenerator.chq to utf-8,
                        // while Charset and its cache keep the original value.
                        if (string.Compare(origCharset, 0, "UTF-16", 0, "UTF-16".Length, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            origCharset = "utf-8";
                        }

                        fileName = IdGenerator.chq((ByteCursor)fileName, origCharset, ref defaultEncoding, ref realCharset);
                        // Keeps only the part after the last slash or backslash, so
                        // dir/sub/report.pdf becomes report.pdf.
                        int pos = fileName.LastIndexOfAny(@"/\".ToCharArray());
                        if (pos != -1)
                        {
                            fileName = fileName.Substring(pos + 1);
                        }
                    }

                    // Trimming runs even when no header supplied a name, so a name made only of
                    // whitespace falls through to the generated default.
                    fileName = fileName.Trim(" \t\r\n".ToCharArray());
                    if (fileName.Length == 0)
                    {
                        // The extension comes from an exact, case-insensitive match on the whole
                        // ContentType value; any unlisted type gets .dat.
                        string contentType = ContentType;
                        string fileExt = ".dat";
                        if (string.Compare(contentType, "text/plain", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            fileExt = ".txt";
                        }
                        else if (string.Compare(contentType, "text/html", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            fileExt = ".htm";
                        }
                        else if (string.Compare(contentType, "text/xml", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            fileExt = ".xml";
                        }
                        else if (string.Compare(contentType, "message/rfc822", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            fileExt = ".eml";
                        }
                        else if (string.Compare(contentType, "image/jpeg", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            fileExt = ".jpg";
                        }
                        else if (string.Compare(contentType, "image/gif", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            fileExt = ".gif";
                        }
                        else if (string.Compare(contentType, "image/png", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            fileExt = ".png";
                        }
                        else if (string.Compare(contentType, "image/x-png", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            fileExt = ".png";
                        }
                        else if (string.Compare(contentType, "image/bmp", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            fileExt = ".bmp";
                        }
                        else if (string.Compare(contentType, "application/msword", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            fileExt = ".doc";
                        }
                        else if (string.Compare(contentType, "application/pdf", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            fileExt = ".pdf";
                        }

                        // The d3 format pads to at least three digits: index 0 with image/png
                        // gives ATTACH001.png, while index 1234 gives ATTACH1235 plus its
                        // extension.
                        fileName = String.Format("ATTACH{0}{1}", (index + 1).ToString("d3"), fileExt);
                    }
                }

                int pos1 = 0;
                // Each pass finds one reserved path character, and String.Replace turns every
                // occurrence of it into an underscore, so the loop runs once per distinct reserved
                // character; a:b<c becomes a_b_c.
                while ((pos1 = fileName.IndexOfAny(@":<>?*|\/""".ToCharArray())) != -1)
                {
                    fileName = fileName.Replace(fileName[pos1], '_');
                }

                bool isNeedReplace = false;
                // Control characters are replaced at the UTF-8 byte level; every byte of a
                // multi-byte UTF-8 sequence is 0x80 or above, so non-ASCII characters survive the
                // round trip untouched.
                byte[] bytes = Encoding.UTF8.GetBytes(fileName);   
                for (int i = 0; i < bytes.Length; i++)
                {
                    if (bytes[i] < 32)
                    {
                        isNeedReplace = true;
                        bytes[i] = (byte)'_';
                    }
                }

                if (isNeedReplace)
                {
                    fileName = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                }
                
                fileName = fileName.Replace("\t", "");

                return fileName;
            }
        }

        /// <summary>
        /// Content ID
        /// </summary>
        public string ContentID
        {
            get
            {
                // Angle brackets are trimmed from both ends, so <part1> is cached as part1; an
                // empty result is not cached and the header is read again on the next call.
                if (contentId.Length == 0)
                {
                    contentId = headers.GetValueOfKey("Content-ID").Trim("<>".ToCharArray());
                }

                return contentId;                
            }
        }

        /// <summary>
        /// Attachment content type
        /// </summary>
        public string ContentType
        {
            get
            {
                // Only a non-empty result is cached, so a part without Content-Type repeats the
                // header search on each call.
                if (_contenttype.Length == 0)
                {
                    int cb = headers.SearchKey("Content-Type");
                    if (cb != -1)
                    {
                        MailHeader vHeader = headers[cb];
                        _contenttype = vHeader.SubValue(null);
                    }
                }

                return _contenttype;
            }
        }

        /// <summary>
        /// Charset
        /// </summary>
        public string Charset
        {
            get
            {
                // Name reads this value when decoding a header-supplied file name, so a charset
                // lookup can happen during a Name call.
                if (_charset.Length == 0)
                {
                    int cb = headers.SearchKey("Content-Type");
                    if (cb != -1)
                    {
                        MailHeader vHeader = headers[cb];
                        _charset = vHeader.SubValue("charset");
                    }
                }

                return _charset;
            }
        }

        /// <summary>
        /// Encoded content
        /// </summary>
        public byte[] EncodedContent
        {
            get
            {
                // Returns a fresh copy of the still transfer-encoded slice, so callers may change
                // it without touching rawData; Content also returns it when it cannot decode.
                byte[] content = new byte[contentLength];
                Buffer.BlockCopy(rawData, contentOffset, content, 0, contentLength);  
                return content;
            }
        }

        /// <summary>
        /// Attachment content
        /// </summary>
        public byte[] Content
        {
            get
            {
                // The encoding is matched case-insensitively against base64, quoted-printable and
                // four uuencode spellings; any other value takes the plain-copy branch at the end.
                string encoding = headers.GetValueOfKey("Content-Transfer-Encoding");
                ByteCursor pStart = (ByteCursor)rawData;
                pStart = pStart + contentOffset;

                // pValue - pStart is the number of slice bytes in front of the data handed to the
                // decoders.
                ByteCursor pValue = useAlternateEnd ? pStart.js() : pStart.kd();
                // With no cursor, or one at or beyond the end of the slice, the undecoded
                // EncodedContent is returned instead.
                if (pValue == null)
                return EncodedContent;

                if ((pValue - pStart) >= contentLength)
                return EncodedContent;
                
                byte[] bytes = null;
                if (string.Compare("base64", encoding, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Each decoder is called twice: the first call, with bytes still null, returns
                    // the length used to allocate the output, and the second fills that array
                    // through the ref parameter. Both receive start index pValue.cks and the
                    // remaining length contentLength - (pValue - pStart).
                    bytes = new byte[IdGenerator.chu(rawData, pValue.cks, contentLength - (pValue - pStart), ref bytes)];
                    IdGenerator.chu(rawData, pValue.cks, contentLength - (pValue - pStart), ref bytes);
                }
                else if (string.Compare("quoted-printable", encoding, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    bytes = new byte[IdGenerator.chy(rawData, pValue.cks, contentLength - (pValue - pStart), ref bytes)];
                    IdGenerator.chy(rawData, pValue.cks, contentLength - (pValue - pStart), ref bytes);
                }
                else if (string.Compare("uuencode", encoding, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare("x-uue", encoding, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare("x-uuencode", encoding, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare("uue", encoding, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    bytes = new byte[IdGenerator.cht(rawData, pValue.cks, contentLength - (pValue - pStart), ref bytes)];
                    IdGenerator.cht(rawData, pValue.cks, contentLength - (pValue - pStart), ref bytes);
                }
                else
                {                  
                    // Copies the remaining bytes unchanged except that a final LF, and a CR just
                    // before it, are dropped when at least two bytes remain: for 10 bytes ending
                    // in CR LF, 8 are copied; ending in LF alone, 9; a lone final CR is kept.
                    int binaryLength = contentLength - (pValue - pStart);

                    if (binaryLength >= 2)
                    {
                        ByteCursor pVend = pValue.jr(binaryLength);
                        pVend--;

                        if (pVend.ckt == '\n')
                        {
                            binaryLength -= 1;
                            pVend--;
                            if (pVend.ckt == '\r')
                            {
                                binaryLength -= 1;
                            }
                        }
                    }

                    bytes = new byte[binaryLength];

                    Buffer.BlockCopy(rawData, pValue.cks, bytes, 0, binaryLength);
                }

                return bytes;
            }
        }

        /// <summary>
        /// Returns the base64 encoded binary data
        /// </summary>
        /// <returns>Base64 encoded string</returns>
        public string ToBase64EncodedContent()
        {
            // Builds the part's header lines and then its body; Name is passed through
            // IdGenerator.cik with utf-8 wherever it is written.
            StringBuilder sb = new StringBuilder();
            sb.Append(String.Format("Content-Type: {0};\r\n\tname=\"{1}\"\r\n",
                    ContentType, IdGenerator.cik(Name, "utf-8", EncodingOption.EncodingAuto)));

            sb.Append("Content-Transfer-Encoding: base64\r\n");
            int length = ContentID.Length;

            // A part with a Content-ID gets only a Content-ID header; otherwise a
            // Content-Disposition: attachment header carries the file name. Both branches end with
            // CRLF CRLF, the blank line separating headers from body.
            if(length > 0)
            {
                sb.Append(String.Format("Content-ID: <{0}>\r\n\r\n", ContentID));

            }
            else
            {
                sb.Append(String.Format("Content-Disposition: attachment;\r\n\tfilename=\"{0}\"\r\n\r\n", 
                    IdGenerator.cik(Name, "utf-8", EncodingOption.EncodingAuto)));
            }

            // Content is decoded again here and handed to IdGenerator.cip with IdGenerator.cgz and
            // a CRLF separator; the resulting bytes are read as UTF-8 and appended as the body.
            byte[] data = IdGenerator.cip(Content, IdGenerator.cgz, "\r\n");
            sb.Append(Encoding.UTF8.GetString(data, 0, data.Length));
            return sb.ToString();
        }

        /// <summary>
        /// Save attachment to storage file asynchronously
        /// </summary>
        /// <param name="filename">Storage file fullpath name for saving the attachment content</param>
        /// <param name="overwrite">Replace an existing file or fail if it exists</param>
        /// <returns>IAsyncAction</returns>
        public IAsyncAction SaveAsAsync(string filename, bool overwrite)
        {
            // AsyncInfo.Run wraps the Task returned by ProcessTask into a Windows Runtime
            // IAsyncAction.
            return AsyncInfo.Run(cancellationToken => ProcessTask(filename, overwrite));
        }

        private async Task ProcessTask(string path, bool overwrite)
        {
            // Splits the full path at its last slash or backslash into folder and file name; a
            // path with neither gives pos -1, and Substring(0, -1) throws
            // ArgumentOutOfRangeException.
            int pos = path.LastIndexOfAny("\\/".ToCharArray());
            string f1 = path.Substring(0, pos);
            string f2 = path.Substring(pos + 1);

            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(f1);

            // With overwrite false, FailIfExists makes CreateFileAsync throw when the file already
            // exists, so nothing is written.
            StorageFile file = await folder.CreateFileAsync(f2, overwrite ? CreationCollisionOption.ReplaceExisting : CreationCollisionOption.FailIfExists);

            Stream stream = await file.OpenStreamForWriteAsync();

            // The whole attachment is decoded into memory before the single write, and the stream
            // is disposed right after it.
            byte[] bin = this.Content;
            stream.Write(bin, 0, bin.Length);
            stream.Dispose();
        }
    }
}

#pragma warning restore 1591
