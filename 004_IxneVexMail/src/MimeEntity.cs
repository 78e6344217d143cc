/*
 * Represents one MIME part laid over a raw message byte array. DataOffset and DataLength mark
 * where the part sits in that array, Headers holds its header fields and MimeParts holds its child
 * parts. GetText decodes the part's body according to Content-Transfer-Encoding and converts it to
 * a string, using the charset from Content-Type or the caller's fallback. Setting Boundary stores
 * the delimiter and, when child parts exist, rewrites this entity's Content-Type to a multipart
 * subtype chosen from those children. GetText must receive the same array that DataOffset and
 * DataLength were measured against.
 */
using System;
using Windows.Foundation.Metadata;
using System.Text;
using System.Runtime.InteropServices.WindowsRuntime;

namespace IxneVexMail
{
    /// <summary>
    /// Agile marshaling with the Both threading model lets the object be called from any Windows
    /// Runtime apartment without a proxy.
    /// </summary>
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(84017159)]
    [Activatable(84017159)]
    internal sealed class MimeEntity : MimeEntityBase
    {
        private string m_strBoundary;
        /// <summary>
        /// GetText starts its cursor at this byte index in the array it is given.
        /// </summary>
        internal int DataOffset;
        /// <summary>
        /// Byte count measured from DataOffset; the body length GetText decodes is this minus the
        /// distance to the block NextBlock returns.
        /// </summary>
        internal int DataLength;

        public MimeEntity()
        {
            // Assigns the inherited collections that Headers and MimeParts return, and starts
            // Boundary empty so its getter does not return null before a set.
            m_header = new HeaderCollection();
            m_mimes = new EntryList();
            m_strBoundary = "";
        }

        public string GetText([ReadOnlyArray()]Byte[] s, string charset)
        {
            // Stays empty when there is no Content-Type header, which also turns off the UTF-8
            // byte-order-mark check further down.
            string strcharset = "";
            string contentEncoding = Headers.GetValueOfKey("Content-Transfer-Encoding");
            int orginStart = DataOffset;
            int orginSize = DataLength;
            Encoding encoding = Encoding.UTF8;
            string contentType = Headers.GetValueOfKey("Content-Type");
            if (contentType.Length > 0)
            {
                strcharset = "";
                IdGenerator.ParseAttribute((ByteCursor)contentType, "charset", ref strcharset);

                if (strcharset.Length == 0)
                {
                    // The caller's charset is used only when Content-Type carries no charset
                    // attribute.
                    strcharset = charset;
                }
                if (strcharset.Length > 0)
                {
                    // Unknown names make GetEncoding throw, and the empty catch keeps UTF-8 as the
                    // decoder.
                    try
                    {
                        encoding = Encoding.GetEncoding(strcharset);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            ByteCursor content = (ByteCursor)s + orginStart;

            ByteCursor nextBlock = content.NextBlock();
            if (nextBlock == null)
            {
                return "";
            }
            // If the block starts at or past the end of the span, no body bytes remain.
            if (nextBlock - content >= orginSize)
            {
                return "";
            }

            byte[] buf = null;

            if (string.Compare("base64", contentEncoding, StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Each decoder is called twice: the first call, with buf still null, yields the
                // decoded length, and the second fills the array sized from it. Example:
                // DataOffset 100, DataLength 500, next block at 160 gives 440 encoded bytes read
                // from index 160.
                int len = IdGenerator.dBase64Decode(s, nextBlock.DataPointer, orginSize - (nextBlock - content), ref buf);
                buf = new byte[len];
                IdGenerator.dBase64Decode(s, nextBlock.DataPointer, orginSize - (nextBlock - content), ref buf);
            }
            else if (string.Compare("quoted-printable", contentEncoding, StringComparison.OrdinalIgnoreCase) == 0)
            {
                int len = IdGenerator.dQPDecode(s, nextBlock.DataPointer, orginSize - (nextBlock - content), ref buf);
                buf = new byte[len];
                IdGenerator.dQPDecode(s, nextBlock.DataPointer, orginSize - (nextBlock - content), ref buf);
            }
            else if (string.Compare("uuencode", contentEncoding, StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare("x-uue", contentEncoding, StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare("x-uuencode", contentEncoding, StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare("uue", contentEncoding, StringComparison.OrdinalIgnoreCase) == 0)
            {
                int len = IdGenerator.dUUDecode(s, nextBlock.DataPointer, orginSize - (nextBlock - content), ref buf);
                buf = new byte[len];
                IdGenerator.dUUDecode(s, nextBlock.DataPointer, orginSize - (nextBlock - content), ref buf);
            }
            else
            {
                // Encodings that are absent or not listed above are copied byte for byte without
                // decoding.
                int len = orginSize - (nextBlock - content);
                buf = new byte[len];

                Buffer.BlockCopy(s, nextBlock.DataPointer, buf, 0, len);
            }

            int bpos = 0;

            // A leading EF BB BF byte-order mark is skipped only when the resolved charset name is
            // utf-8 and the buffer is longer than three bytes.
            if (string.Compare(strcharset, "utf-8", StringComparison.OrdinalIgnoreCase) == 0)
            {
                if (buf.Length > 3)
                {
                    if (buf[0] == 0xEF)
                    {
                        if (buf[1] == 0xBB)
                        {
                            if (buf[2] == 0xBF)
                            {
                                bpos = 3;
                            }
                        }
                    }
                }
            }
            return encoding.GetString(buf, bpos, buf.Length - bpos);
        }

        //
        // Summary:
        //     Gets or sets the message body boundary identifier for the multipart mime
        public string Boundary
        {
            get
            {
                return m_strBoundary;
            }
            set
            {
                // Null is rejected before anything is stored.
                if (value == null)
                {
                    throw new NullReferenceException();
                }

                m_strBoundary = value;

                string strType = "multipart/mixed";

                // With no child parts the boundary is stored but the Content-Type header is left
                // as it was.
                int count = MimeParts.Count;
                if (count == 0)
                {
                    return;
                }

                // Parts are checked in order and the first rule that matches decides the subtype;
                // multipart/mixed applies when none match.
                for (int i = 0; i < count; i++)
                {
                    MimeEntity part = MimeParts[i];
                    string sType = part.Headers.GetValueOfKey("Content-Type").ToLower();

                    if (sType.IndexOf("application/x-pkcs7-signature") != -1)
                    {
                        strType = "multipart/signed;\r\n\tprotocol=\"application/x-pkcs7-signature\";\r\n\tmicalg=SHA1";
                        break;
                    }
                    if (part.Headers.GetValueOfKey("Content-ID").Trim().Length > 0)
                    {
                        strType = "multipart/related";
                        break;
                    }

                    // A text/plain part followed anywhere later by a text/html part selects
                    // multipart/alternative.
                    if (sType.IndexOf("text/plain") != -1 && i < count - 1)
                    {
                        for (int j = i + 1; j < count; j++)
                        {
                            if (MimeParts[j].Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("text/html") != -1)
                            {
                                strType = "multipart/alternative";
                                break;
                            }
                        }
                    }

                    // The inner break only leaves the j loop, so this check ends the outer scan
                    // too.
                    if (string.Compare(strType, "multipart/alternative", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        break;
                    }
                }

                // For example, a boundary of abc with an HTML alternative gives
                // multipart/alternative; followed by the configured newline and boundary="abc".
                string strHead = string.Format("{0};{1}boundary=\"{2}\"", strType, IdGenerator.gEmailNewLine, m_strBoundary);
                Headers.ReplaceHeader(new MailHeader("Content-Type", strHead));
            }
        }
        //
        // Summary:
        //     Gets the message body headers such as From, To, Subject for the multipart
        //     mime.
        public HeaderCollection Headers
        {
            get
            {
                return m_header;
            }
        }
        //
        // Summary:
        //     Gets the a collection of Mime parts.
        public EntryList MimeParts
        {
            get
            {
                return m_mimes;
            }
        }
    }
}
