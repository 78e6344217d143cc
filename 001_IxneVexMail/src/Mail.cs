/*
 * Represents one MIME part that is held as a slice of a shared raw message buffer. It turns that
 * slice into a file name, header values, decoded bytes, a re-encoded base64 part, or a file on
 * disk. Attachment reads its Headers collection lazily and caches Name, ContentType, Charset and
 * ContentID in fields once they are non-empty. Content uses ByteCursor to skip the part's header
 * block inside RawData from DataOffset, then decodes the rest by Content-Transfer-Encoding through
 * LicenseChecker helpers. ByteCursor is a mutable offset into a byte array with byte search,
 * line-break scanning and comparison helpers; its ++, -- and + operators move the same instance.
 */
using System;
using System.IO;

namespace IxneVexMail
{
    public sealed partial class Attachment
    {
        /// <summary>
        /// Cache for Name. It stays empty until Name is first read, and Name then stores the
        /// sanitized result here.
        /// </summary>
        internal string FileName;
        internal string contentId;
        private string m_ContentType;
        private string m_Charset;
        /// <summary>
        /// RawData is the shared message buffer. The part occupies DataLength bytes starting at
        /// DataOffset, covering its header block and body. AttachmentIndex is zero-based and only
        /// feeds generated names.
        /// </summary>
        internal byte[] RawData;
        internal int DataOffset;
        internal int DataLength;
        internal int AttachmentIndex;
        /// <summary>
        /// When true, Content takes DataOffset as the first body byte instead of searching for the
        /// blank line that ends the part's headers.
        /// </summary>
        internal bool LooseLineEnds;

        /// <summary>
        /// Starts every cache empty and RawData as a zero-length array, so the getters can test
        /// lengths without null checks.
        /// </summary>
        public Attachment()
        {
            FileName = "";
            contentId = "";
            m_ContentType = "";
            m_Charset = "";
            RawData = new byte[0];
            // Starts empty; headers must be added before the lazy getters can find anything.
            _relation = new HeaderCollection();
        }

        /// <summary>
        /// list of headers
        /// </summary>
        public HeaderCollection Headers
        {
            get
            {
                // Returns the live collection, so later changes only affect getters whose caches
                // are still empty.
                return _relation;
            }
        }

        public string Name
        {
            get
            {
                // The header search runs only while the cached name is empty. Once a name is
                // stored, later calls only repeat the character sanitizing below.
                if (FileName.Length == 0)
                {
                    // Lookup order is the filename parameter of Content-Disposition, then the name
                    // parameter of Content-Type, then the Content-Location value. Each later
                    // source is tried only if the earlier ones gave nothing.
                    int ii = _relation.SearchKey("Content-Disposition");

                    if (ii != -1)
                    {
                        MailHeaderParser type = new MailHeaderParser(_relation[ii].HeaderValue, "utf-8", true);
                        FileName = type.GetDecodedHeader("filename");
                    }

                    if (FileName.Length <= 0)
                    {
                        ii = _relation.SearchKey("Content-Type");

                        if (ii != -1)
                        {
                            MailHeaderParser subtype = new MailHeaderParser(_relation[ii].HeaderValue, "utf-8", true);
                            FileName = subtype.GetDecodedHeader("name");
                        }

                        if (FileName.Length <= 0)
                        {
                            ii = _relation.SearchKey("Content-Location");

                            if (ii != -1)
                            {
                                HeaderItem h = _relation[ii];
                                FileName = h.SubValue(null);
                            }
                        }
                    }

                    if (FileName.Length > 0)
                    {
                        //remove absolute path
                        int position = FileName.LastIndexOfAny("/\\".ToCharArray());

                        // Keeps only the text after the last slash or backslash, so a value like
                        // "dir/sub/a.pdf" becomes "a.pdf".
                        if (position != -1)
                        {
                            FileName = FileName.Substring(position + 1);
                        }
                    }

                    // Runs after the path strip, so a name of only spaces, tabs or line breaks
                    // ends up empty and triggers generation below.
                    FileName = FileName.Trim(" \t\r\n".ToCharArray());
                    // Builds a name from the one-based index and the content type. For example,
                    // AttachmentIndex 0 with image/png gives ATTACH001.png. The "d3" format pads
                    // to three digits but never shortens, so index 1234 gives ATTACH1235.
                    if (FileName.Length == 0)
                    {
                        string filename = "ATTACH";

                        filename += (AttachmentIndex + 1).ToString("d3");

                        string type = ContentType;
                        // Any type not matched below, including an empty ContentType, keeps .dat.
                        string ext = ".dat";
                        //get one simple extension
                        if (string.Compare(type, "text/plain", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".txt";
                        }
                        else if (string.Compare(type, "text/html", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".htm";
                        }
                        else if (string.Compare(type, "text/xml", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".xml";
                        }
                        else if (string.Compare(type, "message/rfc822", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".eml";
                        }
                        else if (string.Compare(type, "image/jpeg", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".jpg";
                        }
                        else if (string.Compare(type, "image/gif", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".gif";
                        }
                        else if (string.Compare(type, "image/png", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".png";
                        }
                        else if (string.Compare(type, "image/x-png", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".png";
                        }
                        else if (string.Compare(type, "image/bmp", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".bmp";
                        }
                        else if (string.Compare(type, "application/msword", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".doc";
                        }
                        else if (string.Compare(type, "application/pdf", StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            ext = ".pdf";
                        }

                        FileName = string.Format("{0}{1}", filename, ext);
                    }
                }

                //replace invalid characters
                int p = 0;
                // Replace swaps every occurrence of the found character at once. Each pass
                // therefore removes one forbidden character kind, and the loop ends when none of :
                // < > ? * | \ / " remain.
                while ((p = FileName.IndexOfAny(":<>?*|\\/\"".ToCharArray())) != -1)
                {
                    FileName = FileName.Replace(FileName[p], '_');
                }

                bool replaced = false;
                // Control bytes below 32 become '_' (95) at the byte level. Every byte of a
                // multi-byte UTF-8 sequence is 128 or above, so those sequences are untouched and
                // decode back to the same characters.
                byte[] bbb = System.Text.Encoding.UTF8.GetBytes(FileName);
                for (int k = 0; k < bbb.Length; k++)
                {
                    if (bbb[k] < 32)
                    {
                        replaced = true;
                        bbb[k] = 95;
                    }
                }

                // The string is rebuilt only when at least one byte was replaced.
                if (replaced)
                {
                    FileName = System.Text.Encoding.UTF8.GetString(bbb, 0, bbb.Length);
                }

                FileName = FileName.Replace("\t", "");
                return FileName;
            }
        }

        public string ContentID
        {
            get
            {
                // The break makes the loop body run at most once, so it acts as an if. The header
                // is read only while the cache is empty, and is read again on later calls for as
                // long as the result stays empty.
                int i = contentId.Length;
                while (i == 0)
                {
                    contentId = _relation.GetValueOfKey("Content-ID");
                    // Strips angle brackets, so "<abc>" is stored as "abc"; ToBase64EncodedContent
                    // puts them back.
                    contentId = contentId.Trim("<>".ToCharArray());

                    break;
                }

                return contentId;
            }
        }

        public string ContentType
        {
            get
            {
                // Same single-pass pattern: Content-Type is read through SubValue(null) and cached
                // only when the result is non-empty.
                int i = m_ContentType.Length;
                while (i == 0)
                {
                    int p = _relation.SearchKey("Content-Type");
                    if (p != -1)
                    {
                        HeaderItem h = _relation[p];
                        m_ContentType = h.SubValue(null);
                    }
                    break;
                }

                return m_ContentType;
            }
        }

        public string Charset
        {
            get
            {
                // Reads the charset parameter of Content-Type. Without that header the cache stays
                // empty and the lookup repeats on the next call.
                int i = m_Charset.Length;
                while (i == 0)
                {
                    int p = _relation.SearchKey("Content-Type");
                    if (p != -1)
                    {
                        HeaderItem h = _relation[p];
                        m_Charset = h.SubValue("charset");
                    }
                    else
                    {
                        break;
                    }

                    break;
                }

                return m_Charset;
            }
        }

        public byte[] EncodedContent
        {
            get
            {
                // Returns a fresh copy of the whole raw slice, header block included, so callers
                // can modify it without touching RawData.
                byte[] content = new byte[DataLength];
                Buffer.BlockCopy(RawData, DataOffset, content, 0, DataLength);
                return content;
            }
        }

        public byte[] Content
        {
            get
            {
                string transfer = _relation.GetValueOfKey("Content-Transfer-Encoding");

                // The implicit conversion wraps RawData at offset 0.
                ByteCursor p_body_begin = RawData;
                // The + operator moves p_body_begin itself and returns it, so both names refer to
                // one cursor at DataOffset. Every later difference with p_body_begin is therefore
                // measured from the start of the part, not from the start of RawData.
                ByteCursor p_body_end = p_body_begin + DataOffset;
                ByteCursor p_content_end = null;

                // With loose line ends the body starts right at DataOffset. Otherwise
                // FindNextLineLenient steps past the first blank line; for a part "A:
                // b\r\n\r\nXYZ" it lands on X.
                if (LooseLineEnds)
                {
                    p_content_end = p_body_end.Clone();
                }
                else
                {
                    p_content_end = p_body_end.FindNextLineLenient();
                }

                // No blank line means the headers never ended, and a header block reaching
                // DataLength leaves no body. In both cases the undecoded slice is returned.
                if (p_content_end == null)
                    return EncodedContent;

                if (p_content_end - p_body_begin >= DataLength)
                    return EncodedContent;

                byte[] content = null;

                // Each decoder is called twice. The first call, made while content is still null,
                // returns the size used to allocate content, and the second call fills that array.
                // The length passed is what remains of the part after its header block.
                if (string.Compare("base64", transfer, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    content = new byte[LicenseChecker.DecodeBase64Ptr(RawData, p_content_end.Position, DataLength - (p_content_end - p_body_begin), ref content)];
                    LicenseChecker.DecodeBase64Ptr(RawData, p_content_end.Position, DataLength - (p_content_end - p_body_begin), ref content);
                }
                else if (string.Compare("quoted-printable", transfer, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // The trailing LF or CRLF belongs to the next boundary, as in the branch below.
                    int iLen = DataLength - (p_content_end - p_body_begin);
                    // Drops the trailing line break. For example, 12 bytes ending in "\r\n" decode
                    // as 10, and a lone final LF removes 1. A body shorter than 2 bytes keeps its
                    // length.
                    if (iLen >= 2 && RawData[p_content_end.Position + iLen - 1] == 10)
                        iLen -= RawData[p_content_end.Position + iLen - 2] == 13 ? 2 : 1;
                    content = new byte[LicenseChecker.DecodeQuoted_PrintablePtr(RawData, p_content_end.Position, iLen, ref content)];
                    LicenseChecker.DecodeQuoted_PrintablePtr(RawData, p_content_end.Position, iLen, ref content);
                }
                else if (string.Compare("uuencode", transfer, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare("x-uue", transfer, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare("x-uuencode", transfer, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare("uue", transfer, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    content = new byte[LicenseChecker.DecodeUUencodePtr(RawData, p_content_end.Position, DataLength - (p_content_end - p_body_begin), ref content)];
                    LicenseChecker.DecodeUUencodePtr(RawData, p_content_end.Position, DataLength - (p_content_end - p_body_begin), ref content);
                }
                else
                {
                    // Any other or missing transfer encoding copies the body unchanged after
                    // trimming one trailing LF or CRLF, so "hi\r\n" copies 2 bytes.
                    int iLen = DataLength - (p_content_end - p_body_begin);
                    if (iLen >= 2)
                    {
                        // ShiftedBy makes a separate cursor at the body's end, so stepping it back
                        // with -- leaves p_content_end where it is.
                        ByteCursor newend = p_content_end.ShiftedBy(iLen);
                        newend--;

                        // A final LF is dropped, and a CR right before it is dropped as well.
                        if (newend.Current == 10)
                        {
                            iLen--;

                            newend--;

                            if (newend.Current == 13)
                            {
                                iLen --;
                            }
                        }
                    }

                    content = new byte[iLen];
                    Buffer.BlockCopy(RawData, p_content_end.Position, content, 0, iLen);
                }

                return content;
            }
        }

        public string ToBase64EncodedContent()
        {
            System.Text.StringBuilder ostr = new System.Text.StringBuilder();

            // The name goes through LicenseChecker.EncodeHeaderString with utf-8 and EncodingAuto
            // before it is quoted in the name parameter.
            ostr.Append(string.Format("Content-Type: {0};\r\n\tname=\"{1}\"\r\n", ContentType, LicenseChecker.EncodeHeaderString(this.Name, "utf-8", TransferEncoding.EncodingAuto)));

            ostr.Append("Content-Transfer-Encoding: base64\r\n");

            // A part with a Content-ID is written with that ID in brackets and no
            // Content-Disposition. Otherwise it gets an attachment disposition with the same
            // encoded name. Either branch closes the header block with an empty line.
            if (ContentID.Length > 0)
            {
                ostr.Append(string.Format("Content-ID: <{0}>\r\n\r\n", ContentID));
            }
            else
            {
                ostr.Append(string.Format("Content-Disposition: attachment;\r\n\tfilename=\"{0}\"\r\n\r\n", LicenseChecker.EncodeHeaderString(this.Name, "utf-8", TransferEncoding.EncodingAuto)));
            }

            // Decodes the body first, then re-encodes it as base64 lines of
            // LicenseChecker.Base64LineLength separated by CRLF. Base64 output is ASCII, so
            // reading it as UTF-8 gives the same text.
            byte[] base64bytes = LicenseChecker.EncodeBase64(this.Content, LicenseChecker.Base64LineLength, "\r\n");
            ostr.Append(System.Text.Encoding.UTF8.GetString(base64bytes, 0, base64bytes.Length));
            return ostr.ToString();
        }

        /// <summary>
        /// Save attachment to file
        /// </summary>
        /// <param name="fileName">file path</param>
        /// <param name="bOverwrite">overwrite the existing file in destination directory</param>
        public System.Threading.Tasks.Task SaveAsAsync(string fileName, bool bOverwrite)
        {
            return SaveToFileAsync(fileName, bOverwrite);
        }

        /// <summary>
        /// The path must contain a slash or backslash. With none, LastIndexOfAny returns -1 and
        /// Substring(0, -1) throws ArgumentOutOfRangeException before any file is opened.
        /// </summary>
        private async System.Threading.Tasks.Task SaveToFileAsync(string file, bool bOverwrite)
        {
            int p = file.LastIndexOfAny("\\/".ToCharArray());

            string path = file.Substring(0, p);
            string filename = file.Substring(p + 1);

            // Yield returns control to the caller first; the open and write below then run
            // synchronously in the continuation.
            await System.Threading.Tasks.Task.Yield();
            // FileMode.Create truncates an existing file, while CreateNew throws an IOException
            // when the file already exists.
            System.IO.Stream stream = new FileStream(file, bOverwrite ? FileMode.Create : FileMode.CreateNew);
            // The body is decoded here, once per save.
            byte[] content = Content;
            stream.Write(content, 0, content.Length);
            stream.Dispose();
        }
    }

    /// <summary>
    /// A mutable read position over a byte array, where several cursors may share one array. Clone,
    /// ShiftedBy and the search methods return new cursors, while ++, -- and + move the cursor they
    /// are applied to.
    /// </summary>
    internal class ByteCursor //ptr
    {
        private byte[] m_Buffer = null;
        private int m_Offset = 0;
        /// <summary>
        /// Used only to convert between strings and bytes; searching and comparison work on raw
        /// bytes.
        /// </summary>
        private System.Text.Encoding m_encoding = System.Text.Encoding.UTF8;

        public ByteCursor()
        {
        }

        // Buffer property
        public byte[] Buffer
        {
            get { return m_Buffer; }
        }

        public string Text
        {
            get { return this.ToString(); }
        }

        /// <summary>
        /// The getter always reports utf-8, whatever the setter chose. A name that
        /// Encoding.GetEncoding rejects is ignored, and the previous encoding (UTF-8 by default)
        /// stays in use.
        /// </summary>
        public string EncodingName
        {
            get { return "utf-8"; }
            set
            {
                try
                {
                    m_encoding = System.Text.Encoding.GetEncoding(value);
                }
                catch (Exception)
                {
                }
            }
        }

        public static implicit operator ByteCursor(byte[] buffer)
        {
            ByteCursor ret = new ByteCursor();
            ret.m_Buffer = buffer;
            return ret;
        }

        /// <summary>
        /// Encodes as UTF-8, matching the default m_encoding.
        /// </summary>
        public static implicit operator ByteCursor(string buffer)
        {
            ByteCursor ret = new ByteCursor();
            ret.m_Buffer = System.Text.Encoding.UTF8.GetBytes(buffer);
            return ret;
        }

        /// <summary>
        /// Bytes come from the requested charset, or from UTF-8 when the name is not recognised.
        /// </summary>
        public static ByteCursor CreateWithEncoding(string text, string charset)
        {
            ByteCursor ptr = new ByteCursor();
            ptr.EncodingName = charset;
            ptr.m_Buffer = ptr.m_encoding.GetBytes(text);
            return ptr;
        }

        public bool AtEnd
        {
            get
            {
                return (m_Offset >= m_Buffer.Length);
            }
        }

        public bool HasMore
        {
            get
            {
                return (m_Offset < m_Buffer.Length);
            }
        }

        public int Position
        {
            get
            {
                return m_Offset;
            }
        }

        // Value property
        public byte Current
        {
            get
            {
                // Reading exactly at the end yields 0 instead of throwing, and scanning loops rely
                // on that as a terminator. An offset past the end or below zero still throws
                // IndexOutOfRangeException.
                if (m_Offset == m_Buffer.Length)
                {
                    return 0;
                }
                else
                {
                    return m_Buffer[m_Offset];
                }
            }
        }

        /// <summary>
        /// Writes into the shared array, so every cursor over that array sees the change.
        /// </summary>
        protected internal void SetCurrent(byte value)
        {
            m_Buffer[m_Offset] = value;
        }

        /// <summary>
        /// Folds only ASCII A-Z, so 'Q' (81) reads as 'q' (113). Other bytes are returned as they
        /// are, and 0 is returned at the end. The loop runs at most once.
        /// </summary>
        public byte CurrentLowerCase
        {
            get
            {
                int i = m_Offset;
                int j = m_Buffer.Length;
                while (i != j)
                {
                    byte b = m_Buffer[m_Offset];
                    if (b >= 'A' && b <= 'Z')
                        b += 32;
                    return b;
                }
                return 0;
            }
        }

        /// <summary>
        /// True only for a cursor made with the constructor that was never given a buffer.
        /// </summary>
        public bool HasNoData()
        {
            return (m_Buffer == null);
        }

        public static bool operator >(ByteCursor p1, ByteCursor p2)
        {
            // Arrays compare by reference, so cursors over two different arrays throw
            // ArgumentException even when their contents match.
            if (p1.m_Buffer.Equals(p2.m_Buffer) == false)
                throw new ArgumentException();

            return p1.m_Offset > p2.m_Offset;
        }

        public static bool operator >=(ByteCursor p1, ByteCursor p2)
        {
            if (p1.m_Buffer.Equals(p2.m_Buffer) == false)
                throw new ArgumentException();

            return p1.m_Offset >= p2.m_Offset;
        }

        public static bool operator <(ByteCursor p1, ByteCursor p2)
        {
            if (p1.m_Buffer.Equals(p2.m_Buffer) == false)
                throw new ArgumentException();

            return p1.m_Offset < p2.m_Offset;
        }

        public static bool operator <=(ByteCursor p1, ByteCursor p2)
        {
            if (p1.m_Buffer.Equals(p2.m_Buffer) == false)
                throw new ArgumentException();

            return p1.m_Offset <= p2.m_Offset;
        }

        public byte Peek()
        {
            if (m_Offset == m_Buffer.Length)
                return 0;

            return m_Buffer[m_Offset];
        }

        /// <summary>
        /// Relative read. It returns 0 when the target is exactly at the end or before the start; a
        /// target further past the end throws.
        /// </summary>
        public byte PeekAt(int offset)
        {
            int i = m_Offset + offset;
            int j = m_Buffer.Length;

            if (i == j)
                return 0;

            if (m_Offset + offset < 0)
                return 0;

            return m_Buffer[m_Offset + offset];
        }

        /// <summary>
        /// These operators change the cursor passed in and return that same object, so writing x +
        /// 3 also moves x. Use ShiftedBy or Clone when a separate cursor is needed.
        /// </summary>
        public static ByteCursor operator ++(ByteCursor ptr)
        {
            ptr.m_Offset++;
            return ptr;
        }

        public static ByteCursor operator +(ByteCursor ptr, int offset)
        {
            ptr.m_Offset = ptr.m_Offset + offset;
            return ptr;
        }

        public static ByteCursor operator --(ByteCursor ptr)
        {
            ptr.m_Offset--;
            return ptr;
        }

        /// <summary>
        /// Returns p1's offset minus p2's, which only means something when both cursors share a
        /// buffer.
        /// </summary>
        public static int operator -(ByteCursor p1, ByteCursor p2)
        {
            return p1.m_Offset - p2.m_Offset;
        }

        public ByteCursor ShiftedBy(int offset)
        {
            return new ByteCursor()
            {
                m_Buffer = m_Buffer,
                m_Offset = m_Offset + offset,
            };
        }

        public ByteCursor Clone()
        {
            return new ByteCursor()
            {
                m_Buffer = m_Buffer,
                m_Offset = m_Offset,
                m_encoding = m_encoding
            };
        }

        /// <summary>
        /// Counts bytes from the current offset to the end; the result is negative if the cursor
        /// was moved past the end.
        /// </summary>
        public int Remaining
        {
            get
            {
                return m_Buffer.Length - m_Offset;
            }
        }

        /// <summary>
        /// Convert.ToByte throws OverflowException for characters above 255.
        /// </summary>
        public ByteCursor IndexOfChar(char a)
        {
            return IndexOfByte(Convert.ToByte(a));
        }

        public ByteCursor LastIndexOfChar(char a)
        {
            return LastIndexOfByte(Convert.ToByte(a));
        }

        /// <summary>
        /// Searches backwards from the last byte down to the current offset inclusive. Returns null
        /// when nothing matches, otherwise a new cursor on the same buffer and encoding.
        /// </summary>
        public ByteCursor LastIndexOfByte(byte a)
        {
            ByteCursor ret = null;
            for (int i = m_Buffer.Length - 1; i >= m_Offset; i--)
            {
                if (m_Buffer[i] == a)
                {
                    ret = new ByteCursor();
                    ret.m_Offset = i;
                    ret.m_Buffer = m_Buffer;
                    ret.m_encoding = m_encoding;
                    break;
                }
            }

            return ret;
        }

        public ByteCursor IndexOfByte(byte a)
        {
            ByteCursor ret = null;
            for (int j = m_Offset; j < m_Buffer.Length; j++)
            {
                if (m_Buffer[j] == a)
                {
                    ret = new ByteCursor();
                    ret.m_Offset = j;
                    ret.m_Buffer = m_Buffer;
                    ret.m_encoding = m_encoding;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// Matches any single byte that appears in q, not q as a sequence, so q = "\r\n" stops at
        /// the first CR or LF. The outer loop runs once, and an empty q or no match returns null.
        /// </summary>
        public ByteCursor IndexOfBytes(byte[] q)
        {
            ByteCursor ret = null;
            while (ret == null)
            {
                for (int i = m_Offset; i < m_Buffer.Length; i++)
                {
                    for (int j = 0; j < q.Length; j++)
                    {
                        if (m_Buffer[i] == q[j])
                        {
                            ret = new ByteCursor();
                            ret.m_Offset = i;
                            ret.m_Buffer = m_Buffer;
                            ret.m_encoding = m_encoding;
                            return ret;
                        }
                    }
                }
                break;
            }

            return ret;
        }

        /// <summary>
        /// q is encoded with this cursor's encoding, so the bytes searched for depend on it.
        /// </summary>
        public ByteCursor IndexOfString(string q)
        {
            byte[] code = m_encoding.GetBytes(q);
            return IndexOfBytes(code);
        }

        /// <summary>
        /// Returns a cursor just past the first line break, accepting CRLF, a lone CR or a lone LF;
        /// for "ab\nc" the result sits at offset 3. Returns null when no CR or LF remains.
        /// </summary>
        public ByteCursor FindLineEnd()
        {
            //try to find \n
            ByteCursor result = IndexOfString("\r\n");
            ByteCursor ptr = result;

            while (ptr != null)
            {
                if (ptr.Current == '\r')
                {
                    ptr++;
                    if (ptr.Current == '\n')
                    {
                        ptr++;
                    }
                }
                else
                {
                    ptr++;
                }
                return ptr;
            }

            return null;
        }

        /// <summary>
        /// Returns the position of the first CR or LF from here, or null.
        /// </summary>
        public ByteCursor FindCrlf()
        {
            //try to find \n
            ByteCursor result = IndexOfString("\r\n");
            return result;
        }

        /// <summary>
        /// Skips line breaks until the next line begins with CR or LF, i.e. is empty, and returns a
        /// cursor at that empty line. Returns null if the buffer runs out first.
        /// </summary>
        public ByteCursor FindNextLine()
        {
            ByteCursor dest = this.Clone();
            while (true)
            {
                dest = dest.FindCrlf();
                if (dest == null)
                    return null;

                if (dest.Current == '\r')
                {
                    dest++;
                    if (dest.Current == '\n')
                    {
                        dest++;
                    }
                }
                else
                {
                    dest++;
                }

                if (dest.Current == '\r')
                    break;

                if (dest.Current == '\n')
                    break;
            }

            return dest;
        }

        /// <summary>
        /// Works like FindNextLine, but also steps over the empty line's own break, so the result
        /// is the first byte after a blank line. For "A: b\r\n\r\nXYZ" it returns offset 8, and it
        /// returns the buffer end when the blank line is last.
        /// </summary>
        public ByteCursor FindNextLineLenient()
        {
            ByteCursor dest = this.Clone();
            while (true)
            {
                dest = dest.FindCrlf();
                if (dest == null)
                    return null;

                if (dest.Current == '\r')
                {
                    dest++;
                    if (dest.Current == '\n')
                    {
                        dest++;
                    }
                }
                else
                {
                    dest++;
                }

                if (dest.Current != '\r' && dest.Current != '\n')
                {
                    continue;
                }

                if (dest.Current == '\r')
                {
                    dest++;
                    if (dest.Current == '\n')
                    {
                        dest++;
                    }

                    break;
                }

                if (dest.Current == '\n')
                {
                    dest++;
                }

                break;
            }

            return dest;
        }

        /// <summary>
        /// Returns the position of the line break that is followed by an empty line, i.e. the end
        /// of the last non-empty line before it; for "A\r\n\r\n" that is offset 1.
        /// </summary>
        public ByteCursor FindLineBefore()
        {
            ByteCursor dest = this.Clone();
            while (true)
            {
                dest = dest.FindCrlf();
                if (dest == null)
                    return null;

                ByteCursor end = dest.Clone();

                if (dest.Current == '\r')
                {
                    dest++;
                    if (dest.Current == '\n')
                    {
                        dest++;
                    }
                }
                else
                {
                    dest++;
                }

                if (dest.Current == '\r' || dest.Current == '\n')
                {
                    return end;
                }
            }
        }

        /// <summary>
        /// b is encoded with a's encoding before the bytes are compared.
        /// </summary>
        public static int CompareWithString(ByteCursor a, string b)
        {
            ByteCursor tmp = (ByteCursor)a.m_encoding.GetBytes(b);
            return CompareSequence(a, tmp);
        }

        /// <summary>
        /// Walks both cursors while their bytes match, and equal remainders give 0. When one side
        /// runs out first, a longer a gives -1 and a shorter a gives 1, so "abc" against "ab" is
        /// -1. Otherwise the first differing byte decides, with a higher byte in a giving 1.
        /// </summary>
        public static int CompareSequence(ByteCursor a, ByteCursor b)
        {
            ByteCursor ptr = a.Clone();
            ByteCursor bptr = b.Clone();
            while (true)
            {
                if ((ptr.Current == bptr.Current) && (ptr.HasMore) && (bptr.HasMore))
                {
                    ++ptr;
                    ++bptr;
                    continue;
                }

                if ((ptr.Current == bptr.Current) && (ptr.AtEnd))
                {
                    return 0;
                }

                if (ptr.HasMore && bptr.AtEnd)
                {
                    return -1;
                }

                if (bptr.HasMore)
                {
                    if (ptr.AtEnd)
                    {
                        return 1;
                    }
                }

                if (ptr.Current > bptr.Current)
                    return 1;
                else
                    return -1;
            }
        }

        public static int CompareWithStringIgnoreCase(ByteCursor a, string b)
        {
            ByteCursor tmp = (ByteCursor)a.m_encoding.GetBytes(b);
            return CompareSequenceIgnoreCase(a, tmp);
        }

        /// <summary>
        /// Follows the same rules as CompareSequence, with ASCII letters folded to lower case on
        /// both sides.
        /// </summary>
        public static int CompareSequenceIgnoreCase(ByteCursor a, ByteCursor b)
        {
            ByteCursor ptr = a.Clone();
            ByteCursor bptr = b.Clone();
            while (true)
            {
                if ((ptr.CurrentLowerCase == bptr.CurrentLowerCase) && (ptr.HasMore) && (bptr.HasMore))
                {
                    ++ptr;
                    ++bptr;
                    continue;
                }

                if ((ptr.CurrentLowerCase == bptr.CurrentLowerCase) && (ptr.AtEnd))
                {
                    return 0;
                }

                if (ptr.HasMore && bptr.AtEnd)
                {
                    return -1;
                }

                if (bptr.HasMore)
                {
                    if (ptr.AtEnd)
                    {
                        return 1;
                    }
                }

                if (ptr.CurrentLowerCase > bptr.CurrentLowerCase)
                    return 1;
                else
                    return -1;
            }
        }

        public static int CompareFirstWithString(ByteCursor a, string b, int e)
        {
            ByteCursor tmp = (ByteCursor)a.m_encoding.GetBytes(b);
            return CompareFirst(a, tmp, e);
        }

        /// <summary>
        /// Compares at most e bytes, counting from 1, and returns 0 when the first e bytes match;
        /// "Subject: x" against "Subject" with e = 7 gives 0. Also returns 0 when both sides end
        /// together after more than one matching byte. Otherwise the sign rules of CompareSequence
        /// apply.
        /// </summary>
        public static int CompareFirst(ByteCursor a, ByteCursor b, int e)
        {
            ByteCursor ptr = a.Clone();
            ByteCursor bptr = b.Clone();

            int len = 1;
            while ((ptr.Current == bptr.Current) && (ptr.HasMore) && (len < e))
            {
                ++ptr;
                ++bptr;
                ++len;
            }

            if ((ptr.Current == bptr.Current) && (len == e))
            {
                return 0;
            }

            if (ptr.AtEnd && bptr.AtEnd && (len > 1))
            {
                return 0;
            }

            if (ptr.HasMore && bptr.AtEnd)
            {
                return -1;
            }

            if (bptr.HasMore)
            {
                if (ptr.AtEnd)
                {
                    return 1;
                }
            }

            if (ptr.Current > bptr.Current)
                return 1;
            else
                return -1;
        }

        public static int CompareFirstWithStringIgnoreCase(ByteCursor a, string b, int e)
        {
            ByteCursor tmp = (ByteCursor)a.m_encoding.GetBytes(b);
            return CompareFirstIgnoreCase(a, tmp, e);
        }

        /// <summary>
        /// Tries every start offset from a and returns the first one where all of b's encoded bytes
        /// match, case-sensitively, as a cursor separate from a. Returns null if there is no match.
        /// </summary>
        public static ByteCursor FindSequence(ByteCursor a, string b)
        {
            ByteCursor tmp = (ByteCursor)a.m_encoding.GetBytes(b);
            for (ByteCursor ptr = a.Clone(); !ptr.AtEnd; ptr++)
            {
                if (0 == CompareFirst(ptr, tmp, tmp.Remaining))
                {
                    return ptr;
                }
            }

            return null;
        }

        /// <summary>
        /// Case-insensitive form of CompareFirst, folding ASCII letters only.
        /// </summary>
        public static int CompareFirstIgnoreCase(ByteCursor a, ByteCursor b, int e)
        {
            ByteCursor ptr = a.Clone();
            ByteCursor bptr = b.Clone();

            int len = 1;
            while ((ptr.CurrentLowerCase == bptr.CurrentLowerCase) && (ptr.HasMore) && (len < e))
            {
                ++ptr;
                ++bptr;
                ++len;
            }

            if ((ptr.CurrentLowerCase == bptr.CurrentLowerCase) && (len == e))
            {
                return 0;
            }

            if (ptr.AtEnd && bptr.AtEnd && (len > 1))
            {
                return 0;
            }

            if (ptr.HasMore && bptr.AtEnd)
            {
                return -1;
            }

            if (bptr.HasMore)
            {
                if (ptr.AtEnd)
                {
                    return 1;
                }
            }

            if (ptr.CurrentLowerCase > bptr.CurrentLowerCase)
                return 1;
            else
                return -1;
        }

        /// <summary>
        /// Decodes from the current offset to the end using m_encoding.
        /// </summary>
        public override string ToString()
        {
            return m_encoding.GetString(m_Buffer, m_Offset, this.Remaining);
        }

        /// <summary>
        /// Get string of specific length
        /// </summary>
        public string ReadString(int len)
        {
            // len is clamped to the bytes left, so with 5 bytes remaining ReadString(10) decodes
            // only those 5. The loop runs at most once.
            int iRemain = m_Buffer.Length - m_Offset;
            while (iRemain < len)
            {
                len = m_Buffer.Length - m_Offset;
                break;
            }

            return m_encoding.GetString(m_Buffer, m_Offset, len);
        }
    }
}
