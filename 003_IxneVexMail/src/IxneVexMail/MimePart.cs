using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;

namespace IxneVexMail
{
	/// <summary>
	/// Mime part
	/// </summary>
	class MimePart
	{
		/// <summary>
		/// Start offset
		/// </summary>
		protected internal int StartOffset = 0;

		/// <summary>
		/// Size of the mime part data, counted from the start offset
		/// </summary>
		protected internal int EndOffset = 0;

		/// <summary>
		/// header of mime part
		/// </summary>
		protected internal HeaderCollection iHeader = new HeaderCollection();

		/// <summary>
		/// child mime part collection
		/// </summary>
		protected internal MimePartCollection iChildParts = new MimePartCollection();

		/// <summary>
		/// self boundary
		/// </summary>
		protected string m_boundary = "";

        /// <summary>
        /// Convert mail body data to text data
        /// </summary>
        /// <param name="binaryData">raw image data</param>
        /// <param name="defaultCharset">default charset</param>
        /// <param name="checkHtmlCharset">true - look for a charset in an html meta tag and decode with it; false - decode with the header charset only</param>
        /// <returns>decoded content string</returns>
        public string GetData(byte[] binaryData, string defaultCharset, bool checkHtmlCharset)
		{
			string transferEncoding;
			SourceIndex index;

			System.Text.Encoding encoder;
			string charset = "";
			string contentType;

			transferEncoding = iHeader.GetValueOfKey("Content-Transfer-Encoding");
			// The index walks the whole message buffer. StartOffset moves it to the first byte of
			// this part's header.
			index = (SourceIndex)binaryData;
			index += StartOffset;

			// Encoding.Default is kept when there is no Content-Type or when the charset cannot be
			// resolved.
			encoder = System.Text.Encoding.Default;

			contentType = iHeader.RGetValueOfKey("Content-Type");

			if (contentType.Length > 0)
			{
				charset = "";
				Utility.ExtractParameterValue((SourceIndex)contentType, "charset", ref charset);	

				// An absent charset or us-ascii is replaced by defaultCharset, which may itself be
				// empty.
				if (charset.Length == 0 || string.Compare(charset, "us-ascii", true)==0)
				{
					charset = defaultCharset;
				}

                // This spelling is normalised so that the UTF-8 BOM check below, which compares
                // against "utf-8", applies to it too.
                if (string.Compare(charset, "utf8", true) == 0)
                {
                    charset = "utf-8";
                }

				if (charset.Length > 0)
				{
					// An unknown charset name must not stop decoding, so the exception is
					// swallowed and encoder stays Encoding.Default. charset keeps the unknown name
					// for the meta comparison later.
					try
					{
						encoder = System.Text.Encoding.GetEncoding(charset);
					}
					catch
					{
					}
				}
			}

			// A null start means no body was found, and the part decodes to an empty string.
			// startIndex - index is the header length in bytes, and when it reaches EndOffset no
			// body bytes are left.
			SourceIndex startIndex = index.SkipHeader();

			//No data
			if (startIndex==null)
			{
				return "";
			}

			//start index error
			if (startIndex - index >= EndOffset)
				return "";

						
            // Body length is EndOffset minus the header length. StartOffset 100, a 40-byte header
            // and EndOffset 300 give 260 body bytes read from offset 140.
            byte[] dataBuffer = null;

			//Get body data
			if (string.Compare("base64", transferEncoding, true) == 0)
			{			
				// This takes two passes. While dataBuffer is still null the call only yields the
				// decoded length that sizes the array, and the second call fills it.
				// Quoted-printable and uuencode follow the same pattern.
				dataBuffer = new byte[Utility.DecodeBase64(binaryData, startIndex.Index, EndOffset - (startIndex - index), ref dataBuffer)];

				Utility.DecodeBase64(binaryData, startIndex.Index, EndOffset - (startIndex - index), ref dataBuffer);
			}
			else if (string.Compare("quoted-printable", transferEncoding, true)==0)
			{
				dataBuffer = new byte[Utility.DecodeQuotedPrintable(binaryData, startIndex.Index, EndOffset - (startIndex - index), ref dataBuffer)];

				Utility.DecodeQuotedPrintable(binaryData, startIndex.Index, EndOffset - (startIndex - index), ref dataBuffer);
			}
            else if (string.Compare("uuencode", transferEncoding, true)==0 ||
				string.Compare("x-uue", transferEncoding, true)==0 ||
				string.Compare("x-uuencode", transferEncoding, true)==0 ||
				string.Compare("uue", transferEncoding, true)==0 )
			{				
				dataBuffer = new byte[Utility.DecodeUUEncode(binaryData, startIndex.Index, EndOffset - (startIndex - index), ref dataBuffer)];

				Utility.DecodeUUEncode(binaryData, startIndex.Index, EndOffset - (startIndex - index), ref dataBuffer);
			}
			else
			{
				// Any other transfer encoding, including none, is copied as raw bytes.
				int count = EndOffset - (startIndex - index);
				dataBuffer = new byte[count];
				System.Buffer.BlockCopy(binaryData, startIndex.Index, dataBuffer, 0, count);
			}

			int preamble = 0;

            // Check UTF-8 BOM
            if (string.Compare(charset, "utf-8", true) == 0 && dataBuffer.Length > 3)
            {
                if (dataBuffer[0] == 0xEF && dataBuffer[1] == 0xBB && dataBuffer[2] == 0xBF)
                {
                    // Remove UTF-8 BOM
                    preamble = 3;
                }
            }
			
			if (checkHtmlCharset == false)
			{
				return encoder.GetString(dataBuffer, preamble, dataBuffer.Length - preamble);
			}

			string bodyText = "";
			string readText = encoder.GetString(dataBuffer, preamble, dataBuffer.Length - preamble);
			//Check code page in html
			if (readText.Length > 2048)
			{
				// Only the first 2048 decoded characters are searched for a meta charset.
				bodyText = readText.Substring(0, 2048);	
			}
			else
			{
				bodyText = readText;
			}

			// This captures the value after charset= up to a quote, space, angle bracket or line
			// break, so content="text/html; charset=iso-8859-1" yields iso-8859-1. A quoted
			// charset="utf-8" yields an empty name, GetEncoding throws, and readText is returned.
			Regex re2 = new Regex(@"<meta[^>]*charset=([^<> \r\n""]*)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
            if (re2.IsMatch(bodyText))
            {
                string charset_name, striBodyXMLPartText; 
                charset_name = re2.Match(bodyText).Groups[1].Value;
                // meta charset name is unicode but content-type header charset is utf-8
                if (string.Compare(charset_name, "unicode", true) == 0) // We treat unicode meta to utf-8
                {
                    // GetEncoding("unicode") would give UTF-16, so a unicode meta is decoded as
                    // UTF-8 instead.
                    charset_name = "utf-8";
                }

                // new charset from header filed charset or meta charset is not same 
                if (string.Compare(charset_name, charset, true) != 0)
                {
                    // A meta charset that GetEncoding rejects leaves the header-charset text as
                    // the result.
                    try
                    {
                        encoder = System.Text.Encoding.GetEncoding(charset_name);
                        striBodyXMLPartText = encoder.GetString(dataBuffer, preamble, dataBuffer.Length - preamble);
                        return striBodyXMLPartText;
                    }
                    catch
                    {
                        // ignore
                    }

                }
            }

            return readText;
		}

		/// <summary>
		/// Boundary of MimePart; setting it rewrites the Content-Type header
		/// </summary>
		public string Content
		{
			get
			{
				return m_boundary;
			}
			set
			{
				// A null boundary throws before anything changes. With no child parts only the
				// boundary is stored and the header is left as it is.
				if (value == null)
					throw new System.NullReferenceException();
				m_boundary = value;

                if (iChildParts.Count == 0)
                    return;
				//Update self boundary
                int count = iChildParts.Count;
                // The first child that matches decides, in child order. A pkcs7-signature child
                // gives signed, a child with a Content-ID gives related, and text/plain followed
                // later by text/html gives alternative; otherwise the type is mixed. Children
                // [image with Content-ID, text/plain, text/html] give related.
                string strContentType = "multipart/mixed";
                for (int i = 0; i < count; i++)
                {
                    MimePart p = iChildParts[i] as MimePart;

                    // Matching is by lower-case substring anywhere in the header value, parameters
                    // included.
                    string type_i = p.Header.RGetValueOfKey("Content-Type").ToLower();

                    if (type_i.IndexOf("application/x-pkcs7-signature") != -1)
                    {
                        // The signed type carries its own folded protocol and micalg parameters,
                        // and micalg is always SHA1 here.
                        strContentType = "multipart/signed;\r\n\tprotocol=\"application/x-pkcs7-signature\";\r\n\tmicalg=SHA1";
                        break;
                    }

                    if (p.Header.GetValueOfKey("Content-ID").Trim().Length > 0)
                    {
                        strContentType = "multipart/related";
                        break;
                    }

                    if (type_i.IndexOf("text/plain") != -1)
                    {
                        if (i < count - 1)
                        {
                            //search below sub mime part for html
                            for (int k = i + 1; k < count; k++)
                            {
                                if ((iChildParts[k] as MimePart).Header.RGetValueOfKey("Content-Type").ToLower().IndexOf("text/html") != -1)
                                {
                                    strContentType = "multipart/alternative";
                                    break; // Post as alternative mixed mime part.
                                }
                            }

                            // Leaves the outer loop once an alternative pair is found.
                            if (String.Compare(strContentType, "multipart/alternative", true) == 0)
                                break;
                        }
                    }
                }
                
				// With boundary b1 and mixed children the value is multipart/mixed; then
				// Utility.NewLine, then boundary="b1". Other Content-Type parameters of this part,
				// such as charset, are not carried into the new value.
				string strHValue = String.Format("{0};{1}boundary=\"{2}\"", strContentType, Utility.NewLine, m_boundary);
				Header.ReplaceHeader(new HeaderItem("Content-Type", strHValue));
			}
		}

        /// <summary>
        /// Header of mime part
        /// </summary>
        public HeaderCollection Header
        {
            get
            {
                return iHeader;
            }
        }

        /// <summary>
        /// Sub mime parts of mime part
        /// </summary>
        public MimePartCollection ChildParts
        {
            get
            {
                return iChildParts;
            }
        }
	}
}
