/*
 * Parses mail address text into a trimmed display name and address, and formats it back for
 * headers or as an SMTP RCPT TO command. Every route that sets the name or address goes through
 * the Name and Address setters, so the trimming rules hold for each instance. SendStatus and
 * TransferProgress are plain holders for a status string and for transfer counts with a folder.
 */
using System;

namespace IxneVexMail
{
	internal sealed class MailAddress2 : IMailAddress
	{
		private string name = "";
		private string address = "";
		private object innerTag;
		private string additional = "";
		/// <summary>
		/// The Name setter strips these from both ends, so brackets, quotes and whitespace left
		/// over from parsing fall away.
		/// </summary>
		private static char[] NameTrimChars = new char[8]
		{
			'<',
			'>',
			'\'',
			'"',
			' ',
			'\t',
			'\r',
			'\n'
		};
		/// <summary>
		/// The Address setter trims with this set, which leaves quote characters in place.
		/// </summary>
		private static char[] AddressTrimChars = new char[6]
		{
			'<',
			'>',
			' ',
			'\t',
			'\r',
			'\n'
		};

		public object InnerTag
		{
			get
			{
				return innerTag;
			}
			set
			{
				innerTag = value;
			}
		}

		public MailAddress2(string name, string address)
		{
			this.name = "";
			this.address = "";
			additional = "";
			Name = name;
			Address = address;
		}

		public MailAddress2(string source)
		{
			name = "";
			address = "";
			additional = "";
			string parsedAddress = "";
			string parsedName = "";
			int index = source.LastIndexOf("<");
			if (index == -1)
			{
				parsedAddress = source;
				// With no '<' and no '@', the whole text also becomes the name, so "bob" gives
				// "bob" for both name and address.
				if (parsedAddress.IndexOf('@') == -1)
				{
					parsedName = parsedAddress;
					parsedName = parsedName.Trim("\\\"".ToCharArray());
				}
			}
			else
			{
				parsedAddress = source.Substring(index + 1);
				parsedName = source.Substring(0, index);
				// This extra trim of backslashes and quotes runs only when the name starts with a
				// backslash followed by a quote.
				if (string.Compare(parsedName, 0, "\\\"", 0, "\\\"".Length, StringComparison.OrdinalIgnoreCase) == 0)
				{
					parsedName = parsedName.Trim("\\\"".ToCharArray());
				}
			}
			Name = parsedName;
			Address = parsedAddress;
		}

		public static MailAddress2 FromString(string source)
		{
			return new MailAddress2(source);
		}

		public string GetAddressDomain()
		{
			string domain = "";
			int index = address.LastIndexOf("@");
			if (index != -1)
			{
				return address.Substring(index + 1);
			}
			return domain;
		}

		public string Additional
		{
			get
			{
				return additional;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("Name");
				}
				additional = value.Trim();
			}
		}

		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("Name");
				}
				name = value.Trim(NameTrimChars);
			}
		}

		public string Address
		{
			get
			{
				return address;
			}
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("Address");
				}
				address = value.Trim(AddressTrimChars);
			}
		}

		public MailAddress2 Copy()
		{
			MailAddress2 obj = new MailAddress2(name, address)
			{
				Additional = Additional,
				InnerTag = InnerTag
			};
			return obj;
		}

		/// <summary>
		/// Any extra parameters follow the address after a space, and the command ends in CRLF as
		/// an SMTP command line.
		/// </summary>
		public string ToRcptToString()
		{
			if (additional.Length > 0)
			{
				return string.Format("RCPT TO:<{0}> {1}\r\n", address, additional);
			}
			return string.Format("RCPT TO:<{0}>\r\n", address);
		}

		/// <summary>
		/// The encoding and charset values passed by reference are thrown away.
		/// </summary>
		public static string Decode(string source)
		{
			string encoding = "";
			string charset = "";
			return MessageIdGenerator.cgq(source, "", ref encoding, ref charset);
		}

		public override string ToString()
		{
			if (name.Length > 0)
			{
				return string.Format("\"{0}\" <{1}>", name, address);
			}
			return string.Format("<{0}>", address);
		}

		/// <summary>
		/// Only the display name is encoded; the address is written unchanged.
		/// </summary>
		public string ToEncodedString(TransferEncodingType encodingType, string charset)
		{
			if (name.Length > 0)
			{
				return string.Format("\"{0}\" <{1}>", MessageIdGenerator.chk(name, charset, encodingType), address);
			}
			return string.Format("<{0}>", address);
		}
	}
	internal sealed class SendStatus : StatusBase
	{
		private string status;

		public string Status
		{
			get
			{
				return status;
			}
			set
			{
				status = value;
			}
		}
	}
	internal sealed class TransferProgress : ProgressBase
	{
		private int dataTransfer;
		private int total;
		private MailFolder info;

		public int DataTransfer
		{
			get
			{
				return dataTransfer;
			}
			set
			{
				dataTransfer = value;
			}
		}

		public int Total
		{
			get
			{
				return total;
			}
			set
			{
				total = value;
			}
		}

		public MailFolder Info
		{
			get
			{
				return info;
			}
			set
			{
				info = value;
			}
		}
	}
}
