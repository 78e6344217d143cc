/*
 * Models one MIME entity that holds its own headers and child parts. It turns a slice of a raw
 * message buffer into text, and when it is given a boundary it rewrites its Content-Type header to
 * a multipart type chosen from its children. GetText reads only the region that BodyStart and
 * BodyLength mark in the byte array the caller passes in, so both must be set first.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using Windows.Foundation.Metadata;

namespace IxneVexMail
{
	[Activatable(83886082u)]
	[Threading(ThreadingModel.Both)]
	[MarshalingBehavior(MarshalingType.Agile)]
	[Version(83886082u)]
	internal sealed class MimePart : MimeEntity3
	{
		private string boundary;
		/// <summary>
		/// Byte offset of this part's body within the array passed to GetText.
		/// </summary>
		internal int BodyStart;
		internal int BodyLength;
		public MimePart()
		{
			headers = new HeaderCollection();
			mimeParts = new MimePartCollection();
			boundary = "";
		}
		/// <summary>
		/// Picks the charset from the Content-Type charset attribute, falling back to the charset
		/// argument, then decodes the body by its Content-Transfer-Encoding.
		/// </summary>
		public string GetText([ReadOnlyArray] byte[] data, string charset)
		{
			string charsetName = "";
			string transferEncoding = headers.GetValueOfKey("Content-Transfer-Encoding");
			BufferCursor start = (BufferCursor)data;
			start += BodyStart;
			Encoding encoding = Encoding.UTF8;
			string contentType = headers.GetValueOfKey("Content-Type");
			if (contentType.Length > 0)
			{
				charsetName = "";
				ClientNative.getAttributeFromString((BufferCursor)contentType, "charset", ref charsetName);
				if (charsetName.Length == 0)
				{
					charsetName = charset;
				}
				// An unknown charset name makes GetEncoding throw; the catch keeps UTF-8 as the
				// encoding.
				if (charsetName.Length > 0)
				{
					try
					{
						encoding = Encoding.GetEncoding(charsetName);
					}
					catch (Exception)
					{
					}
				}
			}
			BufferCursor body = start.ReadLineTrimmed();
			// If the read gives no line, or it reaches the end of the region, the body is treated
			// as empty.
			if (body == null)
			{
				return "";
			}
			if (body - start >= BodyLength)
			{
				return "";
			}
			byte[] array = null;
			// Covers the rest of the region from body: with BodyStart 100, BodyLength 50 and body
			// 2 bytes past start, 48 bytes from offset 102 are decoded.
			int length = BodyLength - (body - start);
			if (string.Compare("base64", transferEncoding, StringComparison.OrdinalIgnoreCase) == 0)
			{
				// The first call, with the array still null, gives the length for the allocation;
				// the second call fills the array.
				array = new byte[ClientNative.DecodeBase64(data, body.Position, length, ref array)];
				ClientNative.DecodeBase64(data, body.Position, length, ref array);
			}
			else if (string.Compare("quoted-printable", transferEncoding, StringComparison.OrdinalIgnoreCase) == 0)
			{
				array = new byte[ClientNative.DecodeQuotedPrintable(data, body.Position, length, ref array)];
				ClientNative.DecodeQuotedPrintable(data, body.Position, length, ref array);
			}
			else if (string.Compare("uuencode", transferEncoding, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare("x-uue", transferEncoding, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare("x-uuencode", transferEncoding, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare("uue", transferEncoding, StringComparison.OrdinalIgnoreCase) == 0)
			{
				array = new byte[ClientNative.DecodeUuencode(data, body.Position, length, ref array)];
				ClientNative.DecodeUuencode(data, body.Position, length, ref array);
			}
			else
			{
				// Any other or missing encoding copies the bytes unchanged.
				array = new byte[length];
				Buffer.BlockCopy(data, body.Position, array, 0, length);
			}
			int offset = 0;
			// Skips a leading EF BB BF only when the charset name is utf-8 and the array holds
			// more than 3 bytes.
			if (string.Compare(charsetName, "utf-8", StringComparison.OrdinalIgnoreCase) == 0 && array.Length > 3 && array[0] == 239)
			{
				if (array[1] == 187)
				{
					if (array[2] == 191)
					{
						offset = 3;
					}
				}
			}
			return encoding.GetString(array, offset, array.Length - offset);
		}
		public string Boundary
		{
			get
			{
				return boundary;
			}
			// Stores the boundary, then rebuilds Content-Type unless there are no child parts.
			set
			{
				if (value == null)
				{
					throw new NullReferenceException();
				}
				boundary = value;
				string multipartType = "multipart/mixed";
				int count = MimeParts.Count;
				if (count == 0)
				{
					return;
				}
				// The first matching rule wins: a PKCS7 signature part gives signed, a part with a
				// Content-ID gives related, and text/plain followed later by text/html gives
				// alternative.
				for (int i = 0; i < count; i++)
				{
					MimePart part = MimeParts[i];
					string partType = part.Headers.GetValueOfKey("Content-Type").ToLower();
					if (partType.IndexOf("application/x-pkcs7-signature") != -1)
					{
						multipartType = "multipart/signed;\r\n\tprotocol=\"application/x-pkcs7-signature\";\r\n\tmicalg=SHA1";
						break;
					}
					if (part.Headers.GetValueOfKey("Content-ID").Trim().Length > 0)
					{
						multipartType = "multipart/related";
						break;
					}
					if (partType.IndexOf("text/plain") != -1 && i < count - 1)
					{
						for (int j = i + 1; j < count; j++)
						{
							if (MimeParts[j].Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("text/html") != -1)
							{
								multipartType = "multipart/alternative";
								break;
							}
						}
					}
					if (string.Compare(multipartType, "multipart/alternative", StringComparison.OrdinalIgnoreCase) == 0)
					{
						break;
					}
				}
				// For example, multipart/mixed with boundary "b1" becomes multipart/mixed;, then
				// the newline, then boundary="b1".
				string headerValue = string.Format("{0};{1}boundary=\"{2}\"", multipartType, ClientNative.NEW_LINE, boundary);
				Headers.ReplaceHeader(new HeaderField("Content-Type", headerValue));
			}
		}
		public HeaderCollection Headers
		{
			get
			{
				return headers;
			}
		}
		public MimePartCollection MimeParts
		{
			get
			{
				return mimeParts;
			}
		}
	}
}
