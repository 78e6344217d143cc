/*
 * Decodes a MIME part's body bytes to text and sets the multipart Content-Type from its child
 * parts. MimePart holds the part's headers, a byte offset and length into the raw message, and its
 * child parts. DecodeBody reads the charset and transfer encoding from those headers and decodes
 * the part's slice of the source buffer. It can then re-decode the text if an HTML meta tag names
 * a different charset. The Boundary setter picks a multipart subtype from the children in Parts,
 * so children should be added before it is assigned.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace IxneVexMail
{
class MimePart
  {
    /// <summary>
    /// Byte offset of this part within the source array given to DecodeBody; it is added to the
    /// cursor before the body is located.
    /// </summary>
    protected internal int partOffset;
    /// <summary>
    /// Byte length of this part from partOffset; the decoded span is this length minus the distance
    /// from partOffset to the cursor returned by zyeuxolh.
    /// </summary>
    protected internal int partLength;

    protected internal HeaderCollection headers = new HeaderCollection();
    protected internal MimePartCollection parts = new MimePartCollection();
    protected string boundary = "";

    public MimePart()
    {

    }

    /// <summary>
    /// Falls back to defaultCharset when Content-Type has no charset or says us-ascii; if no usable
    /// encoding is found, the text is decoded with Encoding.Default.
    /// </summary>
    public string DecodeBody(byte[] source,string defaultCharset, bool detectMetaCharset)
    {
        string contentTransferEncoding;

        zwjmhpwf pMsg = (zwjmhpwf)source;
        string charset = "";

        contentTransferEncoding = headers.GetValueOfKey("Content-Transfer-Encoding");
        pMsg += partOffset;
        Encoding  encode = Encoding.Default;

        string contentType = headers.RGetValueOfKey("Content-Type");

        if (contentType.Length > 0)
        {
            zwjmhpze.zbdyecky(contentType,"charset",ref charset);

            // An empty or "us-ascii" charset is replaced by the caller's default, so a message
            // tagged us-ascii is still read in the default charset.
            if (charset.Length == 0 || string.Compare(charset,"us-ascii",true) == 0)
            {
                charset = defaultCharset;
            }

            if (string.Compare(charset, "utf8", true) == 0)
            {
                charset = "utf-8";
            }

            if (charset.Length > 0)
            {
                // An unknown charset name throws here; the exception is swallowed and encode stays
                // Encoding.Default.
                try
                {
                    encode = Encoding.GetEncoding(charset);
                }
                catch
                {
                    ;
                }
            }
        }

        zwjmhpwf crlf = pMsg.zyeuxolh();

        if(crlf == null)
            return "";

        // If the cursor sits at or past the end of the part, there is no body. For example, with
        // partLength 500 and a distance of 120, the body is the remaining 380 bytes.
        if ( crlf - pMsg >= partLength )
            return "";

        byte[] sbBinaryData = null;

        if (string.Compare("base64", contentTransferEncoding, true) == 0)
        {
            // The first call's return value sizes the array, and the second call is passed that
            // array. The same pattern is used for quoted-printable and uuencode.
            sbBinaryData = new byte[zwjmhpze.zbdyeckl( source, crlf.zrktypvq, partLength - (crlf - pMsg), ref sbBinaryData)];
            zwjmhpze.zbdyeckl(source, crlf.zrktypvq, partLength - (crlf - pMsg), ref sbBinaryData);
        }
        else if (string.Compare("quoted-printable", contentTransferEncoding, true) == 0)
        {
            sbBinaryData = new byte[zwjmhpze.zbdyecko( source, crlf.zrktypvq, partLength - (crlf - pMsg), ref sbBinaryData)];
            zwjmhpze.zbdyecko(source, crlf.zrktypvq, partLength - (crlf - pMsg), ref sbBinaryData);
        }
        else if (
            string.Compare("uuencode", contentTransferEncoding, true) == 0
                || string.Compare("x-uue", contentTransferEncoding, true) == 0
                    || string.Compare("x-uuencode", contentTransferEncoding, true) == 0
                        || string.Compare("uue", contentTransferEncoding, true) == 0
            )
        {
            sbBinaryData = new byte[zwjmhpze.zbdyeckk(source, crlf.zrktypvq, partLength - (crlf - pMsg), ref sbBinaryData)];
            zwjmhpze.zbdyeckk(source, crlf.zrktypvq, partLength - (crlf - pMsg), ref sbBinaryData);
        }
        else
        {
            // Any other or empty transfer encoding, such as 7bit, 8bit or binary, is copied
            // unchanged.
            int binaryLen = partLength - (crlf - pMsg);
            sbBinaryData = new byte[binaryLen];
            System.Buffer.BlockCopy((System.Array)source, crlf.zrktypvq, sbBinaryData, 0, binaryLen);
        }

        int preamble = 0;

        //Remove UTF8 preamble if it's a UTF8 file
        if (string.Compare(charset, "utf-8", true) == 0
            && sbBinaryData.Length > 3
            && sbBinaryData[0] == 0xef
            && sbBinaryData[1] == 0xbb
            && sbBinaryData[2] == 0xbf)
        {
            preamble = 3;
        }

        // Without meta detection, the header or default charset is final.
        if ( !detectMetaCharset )
        {
            return encode.GetString(sbBinaryData, preamble, sbBinaryData.Length - preamble);
        }

        string strBody;

        strBody = encode.GetString(sbBinaryData, preamble, sbBinaryData.Length - preamble);

        string strPreabmle;

        // Only the first 2048 characters are searched for a meta tag.
        if (strBody.Length > 2048)
        {
            strPreabmle = strBody.Substring(0, 2048);
        }
        else
        {
            strPreabmle = strBody;
        }

        // Group 1 takes the characters after "charset=" up to a quote, space, line break or angle
        // bracket. For example, content="text/html; charset=iso-8859-1" gives iso-8859-1.
        Regex r = new Regex("<meta[^>]*charset=([^<> \r\n\"]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

        if (r.IsMatch(strPreabmle))
        {
            string res = r.Match(strPreabmle).Groups[1].Value;

            if (string.Compare(res,"unicode",true) == 0)
            {
                res = "utf-8";
            }

            // The bytes are decoded again only when the meta charset differs from the header
            // charset. If that name cannot be resolved, the first decoding is returned.
            if (string.Compare(res, charset, true) != 0)
            {
                try
                {
                    encode = Encoding.GetEncoding(res);
                    return encode.GetString(sbBinaryData, preamble, sbBinaryData.Length - preamble);                    
                }
                catch
                {
                    ;
                }
            }
        }
        return strBody;
    }

    public string Boundary
    {
        get
        {
            return boundary;
        }
        set
        {
            // A null boundary throws NullReferenceException rather than ArgumentNullException.
            if (value == null)
            {
                throw new System.NullReferenceException();
            }

            boundary = value;

            string contentType = "multipart/mixed";
            int nCount = Parts.Count;

            // With no child parts, only the boundary field is stored and the Content-Type header
            // is left as it was.
            if (nCount == 0)
                return;

            string lower;

            //Check whether it's a SMIME signed email
            for (int i = 0; i < nCount; i++)
            {
                MimePart part = Parts[i] as MimePart;
                lower = part.HeaderCollection.RGetValueOfKey("Content-Type").ToLower();
                if (lower.IndexOf("application/x-pkcs7-signature") != -1)
                {
                    contentType = "multipart/signed;\r\n\tprotocol=\"application/x-pkcs7-signature\";\r\n\tmicalg=SHA1";
                    break;
                }

                if(part.HeaderCollection.GetValueOfKey("Content-ID").Trim().Length > 0)
                {
                    contentType = "multipart/related";
                    break;
                }

                if (lower.IndexOf("text/plain") != -1 && i < nCount - 1)
                {
                    for (int j = i + 1; j < nCount; j++)
                    {
                         if ((Parts[j] as MimePart).HeaderCollection.RGetValueOfKey("Content-Type").ToLower().IndexOf("text/html") != -1)
                         {
                             contentType = "multipart/alternative";
                            // This break only leaves the inner search; the check below ends the
                            // outer loop once alternative is chosen.
                            break;
                        }
                    }
                }
                if (string.Compare(contentType, "multipart/alternative", true) != 0)
                {
                    continue;
                }
                else
                {
                    break;
                }
            }

            string strContentType = string.Format("{0};{1}boundary=\"{2}\"", contentType, zwjmhpze.zlkabloh, boundary);
            // The existing Content-Type header is replaced with the chosen subtype and the quoted
            // boundary.
            HeaderCollection.ReplaceHeader(new HeaderItem("Content-Type", strContentType));
        }
    }

    public HeaderCollection HeaderCollection
    {
        get
        {
            return headers;
        }
    }

    public MimePartCollection Parts
    {
        get
        {
            return parts;
        }
    }
  };

/// <summary>
/// An ArrayList that rejects bulk operations and checks single inserts, so items can only be added
/// one at a time.
/// </summary>
class MimePartCollection : System.Collections.ArrayList
{
    public MimePartCollection()
	{

	}

    /// <summary>
    /// Only objects whose exact runtime type is IxneVexMail.MimePart are accepted, so subclasses are
    /// rejected too; AddPart and AddAttachment bypass this check.
    /// </summary>
    public override int Add(object item)
    {
        if (item.GetType().ToString() != "IxneVexMail.MimePart")
        {
            throw new System.InvalidCastException("Parameter is invalid class type, object type must be MimePart.");
        }
        return base.Add(item);
    }

    public int AddPart(MimePart part)
    {
        return base.Add(part);
    }

    public int AddAttachment(Attachment attachment)
    {
        return base.Add(attachment);
    }

    /// <summary>
    /// Insert uses the same exact-type check as Add.
    /// </summary>
    public override void Insert(int index, System.Object item)
    {
        if (item.GetType().ToString() != "IxneVexMail.MimePart")
        {
            throw new System.InvalidCastException("Parameter is invalid class type, object type must be MimePart.");
        }

        base.Insert(index, item);
    }

    /// <summary>
    /// Bulk add, insert and set are refused with NotSupportedException, because they would bypass
    /// the per-item type check.
    /// </summary>
    public override void AddRange(System.Collections.ICollection items)
    {
        throw new System.NotSupportedException();
    }

    public override void InsertRange(int index, System.Collections.ICollection items)
    {
        throw new System.NotSupportedException();
    }
    public override System.Object this[int index]
    {

        get
        {
            return base[index];
        }
        set
        {
            // Assigning through the indexer uses the same exact-type check. A null value throws
            // from GetType before the check runs.
            if (value.GetType().ToString() != "IxneVexMail.MimePart")
            {
                throw new System.InvalidCastException("Parameter is invalid class type, object type must be MimePart.");
            }

            base[index] = value;
        }

    }
    public override void SetRange(int index, System.Collections.ICollection items)
    {
        throw new System.NotSupportedException();
    }
}
}
