/*
 * Reads untagged IMAP FETCH responses through a zwjmhpxn token reader into MailInfo objects, and
 * issues mailbox commands such as LOGOUT, UID STORE, RENAME, SELECT and NOOP. zlajxwui checks for
 * a FETCH response and hands the reader to one of three item parsers, each ending in
 * CreateMailInfo. The envelope parser uses ReadAddressList to rebuild header text from the
 * ENVELOPE list. Every public method first calls zlajxwum; commands pass their text to zlajxwtg,
 * followed by zlajxwtj. zkygkugy is cleared before a SELECT and set once it completes, and
 * zssihxki checks it to decide whether to call zssihxjw before logging out.
 */
using System;
using System.Text;

namespace IxneVexMail
{
	internal partial class zwjmhpxj : zwjmhpxt
	{
		string ReadEnvelope(zwjmhpxn reader)
		{
			// The reads below follow the IMAP ENVELOPE field order: date, subject, six address
			// lists, in-reply-to, message-id. Reordering them would assign fields to the wrong
			// headers.
			reader.zblbflyj();

			string date = reader.zblbflyi();
			string subject = reader.zblbflyi();
			AddressCollection from = ReadAddressList(reader);
			AddressCollection sender = ReadAddressList(reader);
			AddressCollection replyTo = ReadAddressList(reader);
			AddressCollection to = ReadAddressList(reader);
			AddressCollection cc = ReadAddressList(reader);
			AddressCollection bcc = ReadAddressList(reader);
			string inReplyTo = reader.zblbflyi();
			string messageId = reader.zblbflyi();
			// Only non-empty fields become header lines, each ending in CRLF. For example, a date
			// and a one-address From give "Date: …\r\nFrom: …\r\n\r\n".
			StringBuilder header = new StringBuilder();

			if(!string.IsNullOrEmpty(date))
			{
				header.Append(string.Format("Date: {0}\r\n", date));
			}

			if(!string.IsNullOrEmpty(subject))
			{
				// The subject and addresses are re-encoded as UTF-8 header text, while the date
				// and message ids are copied verbatim.
				header.Append(string.Format("Subject: {0}\r\n", zwjmhpws.zidbhvqp(subject, "utf-8", HeaderEncodingType.EncodingAuto)));
			}

			if(from.Count > 0)
			{
				header.Append(string.Format("From: {0}\r\n", from.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));
			}

			if(sender.Count > 0)
			{
				header.Append(string.Format("Sender: {0}\r\n", sender.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));
			}

			if(replyTo.Count > 0)
			{
				header.Append(string.Format("Reply-To: {0}\r\n", replyTo.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));
			}

			if(to.Count > 0)
			{
				header.Append(string.Format("To: {0}\r\n", to.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));
			}

			if(cc.Count > 0)
			{
				header.Append(string.Format("Cc: {0}\r\n", cc.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));
			}

			if(bcc.Count > 0)
			{
				header.Append(string.Format("Bcc: {0}\r\n", bcc.ToEncodedString(HeaderEncodingType.EncodingAuto, "utf-8")));
			}

			if(!string.IsNullOrEmpty(inReplyTo))
			{
				header.Append(string.Format("In-Reply-To: {0}\r\n", inReplyTo));
			}

			if(!string.IsNullOrEmpty(messageId))
			{
				header.Append(string.Format("Message-ID: {0}\r\n", messageId));
			}

			// The blank line ends the header block, so the result has the shape of a complete
			// message header.
			header.Append("\r\n");
			return header.ToString();
		}

		IxneVexMail.AddressCollection ReadAddressList(zwjmhpxn reader)
		{
			// When the token has kind zwmrnxxn, the list is absent and an empty collection is
			// returned, so the Count checks in ReadEnvelope skip that header.
			if(reader.zblbflym().zdhodhjc == zwjmhpxl.zwmrnxxn)
			{
				return new IxneVexMail.AddressCollection();
			}

			IxneVexMail.AddressCollection addresses = new IxneVexMail.AddressCollection();

			while(reader.zblbflyl())
			{
				// Each address is a four-part list: name, an ignored second field, mailbox and
				// host.
				reader.zblbflyj();
				string name = reader.zblbflyi();
				reader.zblbflyi();
				string mailbox = reader.zblbflyi();
				string host = reader.zblbflyi();
				reader.zblbflyk();

				if(!string.IsNullOrEmpty(host) && !string.IsNullOrEmpty(mailbox))
				{
					if(string.IsNullOrEmpty(name))
					{
						addresses.Add(new MailAddress(string.Format("{0}@{1}", mailbox, host)));
					}
					else
					{
						addresses.Add(new MailAddress(name, string.Format("{0}@{1}", mailbox, host)));
					}
				}
			}

			reader.zblbflyk();
			return addresses;
		}

		MailInfo ReadFetchWithEnvelope(zwjmhpxn reader)
		{
			string uid = null;
			int size = -1;
			string envelope = null;
			string[] flags = null;

			// Items may arrive in any order. Tokens matching none of the four names are skipped,
			// and the loop runs until all four are filled. -1 marks a size not yet read.
			while(flags == null || uid == null || size == -1 || envelope == null)
			{
				zwjmhpxm token = reader.zblbflyg();

				if(string.Compare((string)token.zdhodhjd, "UID", true) == 0)
				{
					uid = (string)reader.zblbflyg().zdhodhjd;
				}
				else if(string.Compare((string)token.zdhodhjd, "RFC822.SIZE", true) == 0)
				{
					size = int.Parse((string)reader.zblbflyg().zdhodhjd);
				}
				else if(string.Compare((string)token.zdhodhjd, "FLAGS", true) == 0)
				{
					flags = reader.zblbflye();
				}
				else if(string.Compare((string)token.zdhodhjd, "ENVELOPE", true) == 0)
				{
					envelope = ReadEnvelope(reader);
				}
			}

			return CreateMailInfo(uid, size, flags, envelope);
		}

		MailInfo ReadFetchUid(zwjmhpxn reader)
		{
			string uid = null;

			// Every token before the UID keyword is discarded. The size passed on is 0 and the
			// flags are null, so Read and Flags stay unset.
			while(uid == null)
			{
				if(string.Compare((string)reader.zblbflyg().zdhodhjd, "UID", true) == 0)
				{
					uid = (string)reader.zblbflyg().zdhodhjd;
				}
			}

			return CreateMailInfo(uid, 0, null, null);
		}

		MailInfo ReadFetchInfo(zwjmhpxn reader)
		{
			string uid = null;
			int size = -1;
			string[] flags = null;

			while(flags == null || uid == null || size == -1)
			{
				zwjmhpxm token = reader.zblbflyg();

				if(string.Compare((string)token.zdhodhjd, "UID", true) == 0)
				{
					uid = (string)reader.zblbflyg().zdhodhjd;
				}
				else if(string.Compare((string)token.zdhodhjd, "RFC822.SIZE", true) == 0)
				{
					size = int.Parse((string)reader.zblbflyg().zdhodhjd);
				}
				else if(string.Compare((string)token.zdhodhjd, "FLAGS", true) == 0)
				{
					flags = reader.zblbflye();
				}
			}

			return CreateMailInfo(uid, size, flags, null);
		}

		MailInfo zlajxwui(zwjmhpwc stream, bool withEnvelope)
		{
			zwjmhpxn reader = new zwjmhpxn(stream);

			// After zblbflyf, one token is discarded and the next must be FETCH (compared
			// case-insensitively). Otherwise null is returned and no items are read.
			reader.zblbflyf();
			reader.zblbflyg();

			if(string.Compare(reader.zblbflyg().zdhodhjd.ToString(), "FETCH", true) != 0)
			{
				return null;
			}

			reader.zblbflyj();

			if(withEnvelope)
			{
				return ReadFetchWithEnvelope(reader);
			}

			// Envelope parsing takes precedence over UID-only mode.
			if(zkygkugs._IMAP4UIDOnly)
			{
				return ReadFetchUid(reader);
			}

			return ReadFetchInfo(reader);
		}

		MailInfo CreateMailInfo(string uid, int size, string[] flags, string envelope)
		{
			MailInfo info = new MailInfo();
			info.UIDL = uid;
			info.Size = size;
			StringBuilder flagList = new StringBuilder();
			int index = 0;

			// System flags are matched case-insensitively and set bits in Flags. Every flag, known
			// or not, is also kept in IMAP4MailFlags. For example, ["\Seen", "\Recent"] sets Read
			// and Seen and yields "\Seen \Recent".
			while(flags != null && index < flags.Length)
			{
				string flag = flags[index];

				if(string.Compare(flag, "\\SEEN", true) == 0)
				{
					info.Read = true;
					info.Flags |= MailFlagsType.Seen;
				}
				else if(string.Compare(flag, "\\DELETED", true) == 0)
				{
					info.Deleted = true;
					info.Flags |= MailFlagsType.Deleted;
				}
				else if(string.Compare(flag, "\\ANSWERED", true) == 0)
				{
					info.Flags |= MailFlagsType.Answered;
				}
				else if(string.Compare(flag, "\\DRAFT", true) == 0)
				{
					info.Flags |= MailFlagsType.Draft;
				}
				else if(string.Compare(flag, "\\FLAGGED", true) == 0)
				{
					info.Flags |= MailFlagsType.Flagged;
				}

				flagList.Append(flag);
				flagList.Append(" ");
				index += 1;
			}

			info.IMAP4MailFlags = flagList.ToString().Trim();

			string envelopeText = envelope;

			// A missing envelope is stored as an empty string rather than null.
			if(envelopeText == null)
			{
				envelopeText = "";
			}

			info.Envelope = envelopeText;
			return info;
		}

		public void zssihxke()
		{
			zlajxwum();
			zlajxwtg("LOGOUT");
			zlajxwtj();
			zkygkugs.zqajbycu();
		}

		public void zssihxkf(IxneVexMail.MailInfo info, bool read)
		{
			zlajxwum();

			// The early return applies only when the cached Read already matches. In UID-only
			// mode, Read was not filled from server flags, so the command is always sent.
			if(info.Read == read && !zkygkugs._IMAP4UIDOnly)
			{
				return;
			}

			zlajxwul();
			// FLAGS.SILENT asks the server not to echo the new flags, so the local state is
			// updated below. For example, UID "42" and read true give "UID STORE 42 +FLAGS.SILENT
			// (\Seen)".
			string command = string.Format("UID STORE {0} {1}FLAGS.SILENT (\\Seen)", info.UIDL, read ? "+" : "-");
			zlajxwtg(command);
			zlajxwtj();
			info.Read = read;

			if(read)
			{
				info.Flags |= MailFlagsType.Seen;
				info.IMAP4MailFlags = UpdateFlagList(info.IMAP4MailFlags, "\\Seen", true);
				return;
			}

			info.Flags &= ~MailFlagsType.Seen;
			info.IMAP4MailFlags = UpdateFlagList(info.IMAP4MailFlags, "\\Seen", false);
		}

		static string UpdateFlagList(string flags, string flag, bool add)
		{
			// Surrounding parentheses, spaces and tabs are trimmed, and the list is split on
			// single spaces. Every entry equal to the flag, ignoring case, is dropped, and the
			// flag is appended once if add is true. For example, removing "\Seen" from "\Seen
			// \Flagged" gives "\Flagged " with a trailing space.
			string[] items = flags.Trim("() \t".ToCharArray()).Split(" ".ToCharArray());
			StringBuilder result = new StringBuilder();

			for(int index = 0; index < items.Length; index++)
			{
				string item = items[index];

				if(string.Compare(item, flag, true) != 0)
				{
					result.Append(item);
					result.Append(" ");
				}
			}

			if(add)
			{
				result.Append(flag);
			}

			return result.ToString();
		}

		public void zssihxkg(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder folder)
		{
			zlajxwum();
			zssihxjr(info, folder);
			zssihxjt(info);
		}

		public void zssihxkh()
		{
			zlajxwum();
			zlajxwtg("NOOP");
			zlajxwtj();
		}

		public void zssihxki()
		{
			zlajxwum();

			// zkygkugy is true only after a SELECT has completed in zssihxkl.
			if(zkygkugy)
			{
				zssihxjw();
			}

			zssihxke();
		}

		public void zssihxkj(IxneVexMail.Imap4Folder folder, string newName)
		{
			zlajxwum();
			string oldPath = folder.ServerPath;
			// Only the last path segment is replaced. With separator "/", "INBOX/Work" renamed to
			// "Done" becomes "INBOX/" plus the zdmejxbj form of "Done". A path without a separator
			// becomes just the new name.
			int separatorIndex = oldPath.LastIndexOf(zkygkugv);
			string newPath;

			if(separatorIndex == -1)
			{
				newPath = zwjmhpxo.zdmejxbj(newName);
			}
			else
			{
				newPath = string.Format("{0}{1}{2}", oldPath.Substring(0, separatorIndex), zkygkugv, zwjmhpxo.zdmejxbj(newName));
			}

			string command = string.Format("RENAME \"{0}\" \"{1}\"", zwjmhpxo.zdmejxbi(oldPath), zwjmhpxo.zdmejxbi(newPath));
			zlajxwtg(command);
			zlajxwtj();
			folder.zwicaeeg(newName);
		}

		public void zssihxkk()
		{
			zlajxwum();
			zlajxwul();
			// The range 1:* uses sequence numbers, so \Deleted is cleared on every message in the
			// selected mailbox.
			zlajxwtg("STORE 1:* -FLAGS.SILENT (\\Deleted)");
			zlajxwtj();
		}

		public void zssihxkl(IxneVexMail.Imap4Folder folder)
		{
			zlajxwum();
			// The flag is cleared first, so if zlajxwtj throws, no folder is marked as selected.
			// zuhmuned and the flag are set only after the SELECT completes.
			zkygkugy = false;
			string command = string.Format("SELECT \"{0}\"", zwjmhpxo.zdmejxbi(folder.ServerPath));
			zlajxwtg(command);
			zlajxwtj();
			zuhmuned = folder.ServerPath;
			zkygkugy = true;
		}
	}
}
