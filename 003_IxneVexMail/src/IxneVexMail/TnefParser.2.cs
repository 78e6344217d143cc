/*
 * Parses a TNEF byte stream into an array of Attachment objects and a set of message fields, then
 * renders those fields as iCalendar attendee and organizer lines, a calendar body, or a vCard.
 * Parse moves the shared cursor m_buffer past the signature and key, then reads one record at a
 * time, sending level 1 records to ReadAttribute and level 2 records to ReadAttachmentAttribute;
 * each consumes its record plus the 2-byte checksum so the next level byte lines up. Message
 * property blocks accumulate in Properties. Attachment records build m_currentAttachment until its
 * property block moves it into m_attachments. An OEM code page record sets the encoding used for
 * later text records. After the loop, Parse adds receipt and body attachments, reads sender and
 * subject from Properties, and rewrites attachments for S/MIME, so the Get methods depend on state
 * that Parse fills.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text.RegularExpressions;

namespace IxneVexMail
{
	/// <summary>
	/// Holds the read cursor and every value decoded from a TNEF stream; Parse writes these fields
	/// and the Get methods read them back.
	/// </summary>
	internal class TnefParser
	{
		/// <summary>
		/// FindSignature compares aligned 4-byte little-endian words with this value, and
		/// everything before the match is skipped.
		/// </summary>
		private const int TnefSignature = 0x223E9F78;

		/// <summary>
		/// Record ids are masked to their low 16 bits before the switches, so these constants are
		/// compared with that masked value.
		/// </summary>
		private const int AttFrom = 0x8000;
		private const int AttDateSent = 0x8005;
		private const int AttDateReceived = 0x8006;
		private const int AttMessageClass = 0x8008;
		private const int AttMessageId = 0x8009;
		private const int AttBody = 0x800C;
		private const int AttAttachData = 0x800F;
		private const int AttAttachTitle = 0x8010;
		private const int AttAttachRendData = 0x9002;
		private const int AttMessageProps = 0x9003;
		private const int AttRecipientTable = 0x9004;
		private const int AttAttachment = 0x9005;
		private const int AttOemCodePage = 0x9007;

		/// <summary>
		/// Compared with the attach method read from an attachment's property block: 1 and 4 get a
		/// named Content-Type, and 5 becomes an application/ms-tnef part when it carries data.
		/// </summary>
		private const int AttachByValue = 1;
		private const int AttachByRefOnly = 4;
		private const int AttachEmbeddedMessage = 5;

		/// <summary>
		/// Shared read cursor over the input. Bytes are copied from zrktypvl at offset zrktypvq,
		/// every read first checks zrktypvt against its count, and m_buffer += n moves on by n.
		/// </summary>
		zwjmhpwf m_buffer;	//data is an array of bytes containing the data stream
		string m_attachTitle = "";
		internal TnefParser.DateRecord ReceivedDate;
		internal TnefParser.DateRecord SentDate;
		System.Collections.ArrayList m_attachments = new System.Collections.ArrayList();
		/// <summary>
		/// Attachment under construction. A render-data record creates it, title and data records
		/// fill it, and the attachment property record adds it to m_attachments and clears it.
		/// </summary>
		IxneVexMail.Attachment m_currentAttachment;
		/// <summary>
		/// Formatted with three digits into body file names, so 0 gives BODY000.HTM.
		/// </summary>
		int m_bodyIndex;
		/// <summary>
		/// Set from Parse's argument; when false, no RTF or HTML body attachments are built.
		/// </summary>
		bool m_extractBody = true;

		/// <summary>
		/// Decodes the message class, message id and attachment title records. It is replaced when
		/// an OEM code page record is read, so those records use the new code page only if they
		/// come after it in the stream.
		/// </summary>
		System.Text.Encoding m_encoding=System.Text.Encoding.Default;
		/// <summary>
		/// Passed to every property string lookup. It is set from the OEM code page record even
		/// when no Encoding can be made for it.
		/// </summary>
		int m_codePage=20127;

		/// <summary>
		/// Subject, SenderName and SenderAddress are read from Properties at the end of Parse, not
		/// from the attribute records.
		/// </summary>
		internal string Subject="";
		internal string SenderName="";
		internal string SenderAddress="";
		internal string MessageId="";
		internal string ReceiptFrom="";
		/// <summary>
		/// Stays at this value when the stream has no message class record; GetMeetingMethod,
		/// GetAttendees, GetCalendar and the read-receipt check in Parse all test it.
		/// </summary>
		internal string MessageClass="IPM.Microsoft Mail.Note";
		internal string ReceiptTo="";
		internal string ReceiptCc="";
		internal string ReceiptBcc="";
		internal string ReceiptSubject="";
		internal string ReceiptBody="";
		/// <summary>
		/// Starts as the construction time and is replaced only by a sent-date record with a
		/// non-zero year; the read-receipt text uses it.
		/// </summary>
		internal System.DateTime ReadTime=DateTime.Now;
		/// <summary>
		/// Filled from the recipient table by recipient type; unknown types land in ToList.
		/// </summary>
		internal System.Collections.ArrayList ToList=new System.Collections.ArrayList();
		internal System.Collections.ArrayList CcList=new System.Collections.ArrayList();
		internal System.Collections.ArrayList BccList=new System.Collections.ArrayList();

		/// <summary>
		/// Attendees, Organizer and Calendar cache the iCalendar text built by GetAttendees and
		/// GetCalendar; a non-empty value is returned unchanged on later calls.
		/// </summary>
		public string Attendees="";
		public string Organizer="";
		public string Calendar="";
		/// <summary>
		/// Read from Properties at the end of Parse and compared with the S/MIME multipart-signed
		/// class when attachments are post-processed.
		/// </summary>
		private string m_propertyMessageClass="";
		/// <summary>
		/// Searched for signed-data or enveloped-data to decide how attachments are rewritten.
		/// </summary>
		private string m_securityType="";
		/// <summary>
		/// Collects the message property blocks from the stream; the body, sender, subject,
		/// calendar and vCard data all come from here.
		/// </summary>
		public zwjmhpzb Properties=new zwjmhpzb();

		/// <summary>
		/// Seven 16-bit fields in sequential layout, 14 bytes in all; date records are marshaled
		/// into it field by field in declared order.
		/// </summary>
		public struct DateRecord
		{
			public Int16 Year;
			public Int16 Month;
			public Int16 Day;
			public Int16 Hour;
			public Int16 Minute;
			public Int16 Second;
			public Int16 DayOfWeek;
		}

		public TnefParser()
		{
		}

        /// <summary>
        /// Assembles a little-endian 32-bit value: bytes 01 02 00 00 give 0x0201, which is 513. The
        /// shift is done in int, so a top byte of 0x80 or more yields a negative result.
        /// </summary>
        private static int ReadInt32(byte[] bytes)//note: little-endian
        {
            return bytes[0] + (bytes[1] << 8) + (bytes[2] << 16) + (bytes[3] << 24);
        }

		/// <summary>
		/// Same little-endian assembly over eight bytes; the upper four bytes are widened to Int64
		/// before shifting so they land in bits 32 to 63.
		/// </summary>
		private static Int64 ReadInt64(byte[] bytes)
		{
			return (Int64)(bytes[0] + (bytes[1] << 8) + (bytes[2] << 16) + (bytes[3] << 24) + ((Int64)bytes[4] << 32) + ((Int64)bytes[5] << 40) + ((Int64)bytes[6] << 48) + ((Int64)bytes[7] << 56));
		}

		/// <summary>
		/// Returns the text before the first U+0000 character, or the whole string if there is
		/// none: IPM.Note followed by two zero characters gives IPM.Note.
		/// </summary>
		private static string TrimAtNull(string text)
		{
			int count=text.Length;
			int i=0;
			StringBuilder result=new StringBuilder();

			for(;i<count;i++)
			{
				if( text[i]==0 )
					break;	//found a zero character, that's the end of the string

				result.Append(text[i]);
			}

			return result.ToString();
		}

		/// <summary>
		/// Little-endian 16-bit read: bytes 34 12 give 0x1234.
		/// </summary>
		private static short ReadInt16(byte[] bytes)
		{
			return (short)(bytes[0] + (bytes[1] << 8));//le byte order
		}

		/// <summary>
		/// Copies count bytes from the cursor into target and moves the cursor past them. When
		/// fewer than count bytes remain, it returns false and leaves target and the cursor
		/// untouched; Parse ends its loop on a false from the one-byte level read.
		/// </summary>
		private bool ReadBytes(byte[] target, int count)
		{
			if (m_buffer.zrktypvt < count)
				return false;

			System.Buffer.BlockCopy(m_buffer.zrktypvl, m_buffer.zrktypvq, target, 0, count);
			m_buffer += count;

			return true;
		}

		/// <summary>
		/// Same check-then-copy as the instance overload, applied to a cursor passed in rather than
		/// m_buffer.
		/// </summary>
		private static bool ReadBytes(zwjmhpwf source, byte[] target, int count)
		{
			if (source.zrktypvt < count)
				return false;

			System.Buffer.BlockCopy(source.zrktypvl, source.zrktypvq, target, 0, count);
			source += count;

			return true;
		}

		/// <summary>
		/// Finds the first meta tag containing charset= and returns the value after it. Leading
		/// spaces, tabs and quotes are skipped, and the value stops at a quote, space, angle
		/// bracket or line break; for content="text/html; charset=utf-8" the result is utf-8. No
		/// match, or any regex exception, gives an empty string, which Parse answers by using the
		/// code page instead.
		/// </summary>
		private static string GetHtmlCharset(string html)
		{
			string charset="";

			try
			{
				Regex regex = new Regex(@"<meta[^>]*charset[ \t]*=[ \t""]*([^<> \r\n""]*)",RegexOptions.IgnoreCase|RegexOptions.Multiline);

				if( regex.IsMatch(html) )
					charset=regex.Match(html).Groups[1].Value;
			}
			catch
			{
			}
			
			return charset;
		}

		/// <summary>
		/// Puts high in the upper 16 bits and ORs in low: high 1 and low 2 give 0x10002. Bits of
		/// high above bit 15 are shifted out.
		/// </summary>
		private static uint MakeLong(uint low, uint high)
		{
			return high << 16 | low;
		}

		/// <summary>
		/// Chooses the iCalendar METHOD by case-insensitive prefix of the message class: response
		/// classes give REPLY, cancel classes give CANCEL, and every other class, including the
		/// default note class, gives REQUEST.
		/// </summary>
		public string GetMeetingMethod()
		{
			string mtgMethod="REQUEST";

			// String.Compare with a length compares only that many leading characters, so any
			// class that begins with IPM.Schedule.Meeting.Resp. matches here.
			if(String.Compare(MessageClass,0,"IPM.Microsoft Schedule.MtgResp",0,"IPM.Microsoft Schedule.MtgResp".Length,true)==0 || String.Compare(MessageClass,0,"IPM.Schedule.Meeting.Resp.",0,"IPM.Schedule.Meeting.Resp.".Length,true)==0)
			{
				mtgMethod="REPLY";
			}
			else if(String.Compare(MessageClass,0,"IPM.Microsoft Schedule.MtgCncl",0,"IPM.Microsoft Schedule.MtgCncl".Length,true)==0 || String.Compare(MessageClass,0,"IPM.Schedule.Meeting.Canceled",0,"IPM.Schedule.Meeting.Canceled".Length,true)==0)
			{
				mtgMethod="CANCEL";
			}

			return mtgMethod;
		}

		/// <summary>
		/// Builds the ATTENDEE lines once and caches them in Attendees. A reply becomes a single
		/// line for the sender, with a PARTSTAT from the exact class. Anything else becomes one
		/// REQ-PARTICIPANT line per To, Cc and Bcc entry, in that order, each ending in CRLF. With
		/// no recipients the result is empty and is rebuilt on the next call.
		/// </summary>
		public string GetAttendees()
		{
			if(Attendees.Length>0)
				return Attendees;

			string messageClass=MessageClass;

            if (String.Compare(messageClass, 0, "IPM.Microsoft Schedule.MtgResp", 0, "IPM.Microsoft Schedule.MtgResp".Length, true) == 0 ||
		        String.Compare(messageClass, 0, "IPM.Schedule.Meeting.Resp.", 0, "IPM.Schedule.Meeting.Resp.".Length, true) == 0 )
		    {
			    // Reply message
			    string name = SenderName;
			    string address=SenderAddress;

			    // SenderName is filled only at the end of Parse; when it is empty, the address
			    // doubles as the CN.
			    if ( name.Length == 0)
			    {
				    name = address;
			    }

			    // Status uses exact case-insensitive matches: the tentative and negative classes
			    // give TENTATIVE and DECLINED, and any other response class gives ACCEPTED.
			    string status="ACCEPTED";

			    if ( String.Compare(messageClass, "IPM.Schedule.Meeting.Resp.Tent", true)==0 ||
				    String.Compare(messageClass, "IPM.Microsoft Schedule.MtgRespA", true)==0 )
			    {
				    status="TENTATIVE";
			    }
			    else if( String.Compare(messageClass, "IPM.Schedule.Meeting.Resp.Neg", true)==0 ||
				    String.Compare(messageClass, "IPM.Microsoft Schedule.MtgRespN", true)==0 )
			    {
				    status="DECLINED";
			    }

                // Stored in the cache so later calls return it directly; this branch adds no
                // trailing CRLF.
                Attendees = String.Format("ATTENDEE;PARTSTAT={0};CN={1}:MAILTO:{2}",status,name,address);
                return Attendees;
		    }
			
			string line="";
			if(Attendees.Length==0)
			{
				// The recipient lists come from the recipient table record; each entry becomes one
				// line ending in CN=name:MAILTO:address followed by CRLF.
				int count=ToList.Count;
				for(int i=0;i<count;i++)
				{
					IxneVexMail.MailAddress address=ToList[i] as IxneVexMail.MailAddress;
					line=String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",address.Name,address.Address);
					Attendees+=line.Trim();
					Attendees+="\r\n";
				}

				count=CcList.Count;
				for(int i=0;i<count;i++)
				{
					IxneVexMail.MailAddress address=CcList[i] as IxneVexMail.MailAddress;
					line=String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",address.Name,address.Address);
					Attendees+=line.Trim();
					Attendees+="\r\n";
				}

				count=BccList.Count;
				for(int i=0;i<count;i++)
				{
					IxneVexMail.MailAddress address=BccList[i] as IxneVexMail.MailAddress;
					line=String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",address.Name,address.Address);
					Attendees+=line.Trim();
					Attendees+="\r\n";
				}
			}

			return Attendees;
		}

		/// <summary>
		/// Escapes and folds a text value. CRLF becomes a backslash followed by n, and each comma
		/// gains a backslash. A break of CRLF plus one space is inserted when the counted width
		/// reaches 76, with characters of code 254 or more counting as 2. For 80 ASCII characters,
		/// the width hits 76 at index 75, so 75 characters are written, then CRLF and a space, then
		/// the last 5. Outer whitespace is trimmed and a final CRLF appended. An empty input is
		/// returned empty, without CRLF.
		/// </summary>
		public static string FoldLine(string line)
		{
			int width=0;
			string result="";

			if (line.Length == 0)
				return line;

			line = line.Replace("\r\n", "\\n");
			line = line.Replace(",", @"\,");

			int start=0;
			for(int i=0;i<line.Length;i++)
			{
				if( Convert.ToUInt32(line[i])>=254 )
				{
					width+=2;
                }
                else
                {
					width++;
				}

				// The character at i is not written before the break; it starts the next segment,
				// whose width restarts at 0 without counting it.
				if( width==76 )
				{
					result+=line.Substring(start,i-start);
					result+="\r\n ";
					width=0;
					start=i;
				}
				else if( width==75 && 
					(i<(line.Length-1) && (Convert.ToUInt32(line[i+1])>=254)) )
				{
					// At width 75, a following wide character would push past 76, so the break
					// comes one character early.
					result+=line.Substring(start,i-start);
					result+="\r\n ";
					width=0;
					start=i;
				}

				// The tail since the last break is appended once the final index is reached.
				if( i==line.Length-1 )
					result+=line.Substring(start,line.Length-start);
			}

			result=result.Trim(" \t\r\n".ToCharArray());

			result += "\r\n";

			return result;
		}

		/// <summary>
		/// Reads one message-level record at the cursor: a 4-byte id, a 4-byte length, length bytes
		/// of data, and a 2-byte checksum that is skipped without checking. Known ids are decoded
		/// into fields or Properties, and all others are stepped over by length. Each branch checks
		/// that length bytes remain and throws otherwise, then moves the cursor exactly length
		/// bytes, so the checksum skip lands on the next level byte. ReadAttachmentAttribute also
		/// rewinds and sends unlisted ids here.
		/// </summary>
		IxneVexMail.Attachment ReadAttribute()
		{
			byte[] data=null;
			int attributeId=0;
			byte[] header=new byte[4];

			if(!ReadBytes(header,4))//le byte order
				throw new System.Exception("Failed to parse TNEF data.");

			attributeId = ReadInt32(header);

			if(!ReadBytes(header,4))	//le byte order attribute size
				throw new System.Exception("Failed to parse TNEF data.");

			// Only the low 16 bits select the case: a raw id of 0x00018008 is handled as
			// AttMessageClass.
			attributeId = (0xFFFF & attributeId);
			int length = ReadInt32(header);

			switch( attributeId)
			{
				// The code page is the first four bytes of the data, little-endian. GetEncoding
				// throws for unknown pages; in that case the default encoding is kept, while
				// m_codePage still holds the number that was read.
				case AttOemCodePage:
					if(m_buffer.zrktypvt<length)
						throw new System.Exception("Failed to parse TNEF data.");

					data=new byte[length];
					System.Buffer.BlockCopy(m_buffer.zrktypvl,m_buffer.zrktypvq,data,0,data.Length);
					m_codePage=ReadInt32(data);
					try
					{
						m_encoding=System.Text.Encoding.GetEncoding(m_codePage);
					}
					catch
					{
						m_encoding=System.Text.Encoding.Default;
					}

					// The data was copied without moving the cursor, so the cursor is moved here
					// by the full length.
					m_buffer+=length;
					break;

				// The body record is stepped over; body attachments are built from Properties at
				// the end of Parse instead.
				case AttBody:
					if(m_buffer.zrktypvt<length)
						throw new System.Exception("Failed to parse TNEF data.");
					m_buffer+=length;
					break;
				case AttMessageClass:
					if(m_buffer.zrktypvt<length)
						throw new System.Exception("Failed to parse TNEF data.");
					data=new byte[length];
					System.Buffer.BlockCopy(m_buffer.zrktypvl,m_buffer.zrktypvq,data,0,data.Length);

					// Decoded with the current m_encoding and cut at the first zero character.
					MessageClass=TrimAtNull(m_encoding.GetString(data,0,data.Length));
					m_buffer+=length;
					break;
				case AttMessageProps:
					if(m_buffer.zrktypvt<length)
						throw new System.Exception("Failed to parse TNEF data.");

					// The property block is handed to Properties at the current cursor, along with
					// its length; this method then steps over the block itself.
					Properties.zoygnngk(m_buffer,length);
					m_buffer+=length;
					break;
				case AttMessageId:
					if(m_buffer.zrktypvt<length)
						throw new System.Exception("Failed to parse TNEF data.");

					data=new byte[length];
					System.Buffer.BlockCopy(m_buffer.zrktypvl,m_buffer.zrktypvq,data,0,data.Length);

					MessageId=TrimAtNull(m_encoding.GetString(data,0,data.Length));
					m_buffer+=length;
					break;
				// The From record is stepped over; the sender fields come from Properties later.
				case AttFrom:
					if(m_buffer.zrktypvt<length)
						throw new System.Exception("Failed to parse TNEF data.");
					m_buffer+=length;
					break;

				case AttDateReceived:
				{
					// The copy buffer is at least the 14-byte DateRecord size. A 12-byte record is
					// zero-padded, so DayOfWeek reads 0, while a longer record uses only its first
					// 14 bytes. Negative lengths are rejected explicitly here.
					if(length<0 || m_buffer.zrktypvt<length)
						throw new System.Exception("Failed to parse TNEF data.");

					data=new byte[Math.Max(length,System.Runtime.InteropServices.Marshal.SizeOf(typeof(DateRecord)))];
					System.Buffer.BlockCopy(m_buffer.zrktypvl,m_buffer.zrktypvq,data,0,length);

					// The bytes pass through unmanaged memory so Marshal.PtrToStructure can lay
					// them into DateRecord; the block is freed once the struct has been copied
					// out.
					IntPtr receivedPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length);
					System.Runtime.InteropServices.Marshal.Copy(data,0,receivedPtr,data.Length);
					ReceivedDate = (DateRecord)System.Runtime.InteropServices.Marshal.PtrToStructure(receivedPtr,typeof(DateRecord));

					// Hours above zero are reduced by one, so a stored hour of 5 becomes 4 and 0
					// stays 0.
					if (ReceivedDate.Hour > 0)
						ReceivedDate.Hour--;

					System.Runtime.InteropServices.Marshal.FreeHGlobal(receivedPtr);

					m_buffer+=length;
					break;
				}

				case AttDateSent:
				{
					if(length<0 || m_buffer.zrktypvt<length)
						throw new System.Exception("Failed to parse TNEF data.");

					data=new byte[Math.Max(length,System.Runtime.InteropServices.Marshal.SizeOf(typeof(DateRecord)))];
					System.Buffer.BlockCopy(m_buffer.zrktypvl,m_buffer.zrktypvq,data,0,length);

					IntPtr sentPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(data.Length);
					System.Runtime.InteropServices.Marshal.Copy(data,0,sentPtr,data.Length);
					SentDate = (DateRecord)System.Runtime.InteropServices.Marshal.PtrToStructure(sentPtr,typeof(DateRecord));
					System.Runtime.InteropServices.Marshal.FreeHGlobal(sentPtr);

					if (SentDate.Hour > 0)
						SentDate.Hour--;

					// A zero year leaves ReadTime at its default. Otherwise the adjusted fields
					// form an unspecified-kind DateTime, and the constructor throws if any field
					// is out of range.
					if (SentDate.Year != 0)
						ReadTime = new DateTime(SentDate.Year, SentDate.Month, SentDate.Day, SentDate.Hour, SentDate.Minute, SentDate.Second);

					m_buffer+=length;
					break;
				}

				// The record data starts with a 4-byte recipient count, followed by one property
				// block per recipient. A separate cursor from m_buffer.zyeuxokw(), moved 4 bytes
				// in, walks the blocks. After the loop, m_buffer moves by the full record length,
				// whatever the walk consumed.
				case AttRecipientTable:
				{
					if(m_buffer.zrktypvt<length)
						throw new System.Exception("Failed to parse TNEF data.");

					data=new byte[4];
					System.Buffer.BlockCopy(m_buffer.zrktypvl,m_buffer.zrktypvq,data,0,data.Length);

					int recipientCount=ReadInt32(data);

					zwjmhpwf cursor=m_buffer.zyeuxokw();
					cursor+=4;

					for(int i=0;i<recipientCount;i++)
					{
						zwjmhpzb recipient = new zwjmhpzb();

						recipient.zoygnngk(cursor,length);
						// The cursor moves on by the difference between the recipient's zoygnngd()
						// result and the cursor's offset zrktypvq, so the next block is read from
						// there.
						cursor+=recipient.zoygnngd()-cursor.zrktypvq;

						int recipientType=recipient.zoygnngm(zwjmhpyc.zkfiltxn);
						string name=recipient.zoygnngo(zwjmhpyc.zkfiltzw,m_codePage);
						string address=recipient.zoygnngo(zwjmhpyc.zkfiltzy,m_codePage);
						
						// Recipient type 1 goes to To, 2 to Cc, 3 to Bcc, and any other value also
						// to To.
						switch(recipientType)
						{
							case 1:
								ToList.Add(new IxneVexMail.MailAddress(name,address));
								break;
							case 2:
								CcList.Add(new IxneVexMail.MailAddress(name,address));
								break;
							case 3:
								BccList.Add(new IxneVexMail.MailAddress(name,address));
								break;
							default:
								ToList.Add(new IxneVexMail.MailAddress(name,address));
								break;
						}
					}
					m_buffer+=length;
					break;
				}

				default:
					if(m_buffer.zrktypvt<length)
						throw new System.Exception("Failed to parse TNEF data.");
					m_buffer+=length;
					break;
			}

			// Skips the 2-byte checksum, or whatever is left when fewer than two bytes remain, so
			// a short tail ends the Parse loop at its next level read.
			if(m_buffer.zrktypvt<2)
				m_buffer+=m_buffer.zrktypvt;
			else
				m_buffer+=2;	//skip the 2-byte checksum

			return null;
		}

		/// <summary>
		/// Reads one attachment-level record. Only the id is read up front, because unlisted ids
		/// are rewound four bytes and handed to ReadAttribute, which reads the id again and uses
		/// the message-level switch. Listed ids read their own length, require that much data, and
		/// skip the 2-byte checksum after it. Across records, render data creates
		/// m_currentAttachment, title and data records fill it, and the attachment property record
		/// finishes it.
		/// </summary>
		IxneVexMail.Attachment ReadAttachmentAttribute()
		{
			int attributeId=0;
			byte[] header=new byte[4];
			if(!ReadBytes(header,4))
				throw new System.Exception("Failed to parse TNEF data.");
			
			attributeId=ReadInt32(header);
			int length=0;

			attributeId=(0xFFFF & attributeId);	//removing the high two bytes
			switch (attributeId)
			{
				case AttAttachment:
					if(!ReadBytes(header,4))
						throw new System.Exception("Failed to parse TNEF data.");
					length=ReadInt32(header);

					// When the property record claims more than remains, a pending attachment is
					// still kept and the cursor is moved to the end, so the next level read in
					// Parse fails and parsing stops. With no pending attachment, this case throws.
					if(m_buffer.zrktypvt<length)
					{
						if (m_currentAttachment != null)
						{
							m_attachments.Add(m_currentAttachment);
							m_currentAttachment = null;
							m_buffer+=m_buffer.zrktypvt;
						}
						else
						{
							throw new System.Exception("Failed to parse TNEF data.");
						}
					}
					else
					{
						// With no pending attachment, the property record is stepped over by
						// length.
						if(m_currentAttachment!=null)
						{
                            zwjmhpzb props = new zwjmhpzb();
                            props.zoygnngk(m_buffer, length);

							int attachMethod = props.zoygnngm(zwjmhpyc.zkfilucm);
                            string contentId = props.zoygnngo(zwjmhpyc.zkfilucw, m_codePage);
							byte[] attachData = props.zoygnngp(zwjmhpyc.zkfiluci);
                            // The file name falls back through three properties, in this order,
                            // and stops at the first non-empty one.
                            string fileName = props.zoygnngo(zwjmhpyc.zkfiltzw, m_codePage);
                            props.zoygnngo(zwjmhpyc.zkfilucu, m_codePage);

							if (fileName.Length == 0)
							{
								fileName = props.zoygnngo(zwjmhpyc.zkfilucl, m_codePage);
							}

							if( fileName.Length==0 )
							{
								fileName = props.zoygnngo(zwjmhpyc.zkfilucn, m_codePage);
							}

							if (fileName.Length > 0)
							{
								// Only by-value and by-reference attachments get the file name in
								// Content-Type; the name parameter is encoded by zwjmhpze.zbdyeckr
								// with utf-8.
								if (attachMethod == AttachByRefOnly ||
									attachMethod == AttachByValue)
								{
									string contentType=m_currentAttachment.ContentType;
									m_currentAttachment.Headers.ReplaceHeader("Content-Type",String.Format("{0};\r\n\tname=\"{1}\"",contentType,zwjmhpze.zbdyeckr(fileName,"utf-8",IxneVexMail.HeaderEncodingType.EncodingAuto)));
									m_currentAttachment.m_name=fileName;
								}
							}

							// The header carries the id in angle brackets, while m_cid keeps the
							// bare id.
							if (contentId.Length > 0)
							{
								m_currentAttachment.Headers.Add("Content-ID",String.Format("<{0}>",contentId));
								m_currentAttachment.m_cid=contentId;
							}

							// An embedded message with data is relabeled application/ms-tnef.
							// Without a file name, it is named Untitled Attachment in the header
							// and also in m_name when that is still empty.
							if (attachMethod == AttachEmbeddedMessage)
							{
								if (attachData != null)
								{
									string name = fileName;
									if (name.Length==0)
									{
										name="Untitled Attachment";
									}
									m_currentAttachment.Headers.ReplaceHeader("Content-Type",String.Format("{0};\r\n\tname=\"{1}\"","application/ms-tnef",zwjmhpze.zbdyeckr(name,"utf-8",IxneVexMail.HeaderEncodingType.EncodingAuto)));
									if (m_currentAttachment.Name.Length == 0)
									{
										m_currentAttachment.m_name = "Untitled Attachment";
									}
								}
							}

							// Data from the property block replaces any bytes set earlier by an
							// attach-data record.
							if(attachData!=null)
							{
								m_currentAttachment.m_data=attachData;
								m_currentAttachment.m_startIndex=0;
								m_currentAttachment.m_len=attachData.Length;
							}

							// An attachment that got no bytes from either source gets a two-byte
							// CR LF body, so every attachment finished here has data.
							if(m_currentAttachment.m_data==null)
							{
                                m_currentAttachment.m_data=new byte[2];
								m_currentAttachment.m_data[0]=13;
								m_currentAttachment.m_data[1]=10;
	
								m_currentAttachment.m_startIndex=0;
								m_currentAttachment.m_len=2;
							}

							m_attachments.Add(m_currentAttachment);
							m_currentAttachment=null;
						}
						// The block and its checksum are stepped over even when no attachment was
						// pending.
						m_buffer+=length;
						m_buffer+=2;
					}
					break;
				case AttAttachTitle:
				{
					if(!ReadBytes(header,4))	//le byte order attribute size
						throw new System.Exception("Failed to parse TNEF data.");

					length = ReadInt32(header);

					if(m_buffer.zrktypvt<length)
					{
						throw new System.Exception("Failed to parse TNEF data.");
					}

					// The last byte of the record is left out, and TrimAtNull cuts at any earlier
					// zero character: a 6-byte record holding a.txt and a zero byte gives a.txt.
					byte[] title=new byte[length-1];
					System.Buffer.BlockCopy(m_buffer.zrktypvl,m_buffer.zrktypvq,title,0,title.Length);

					m_attachTitle=m_encoding.GetString(title,0,title.Length);
					m_attachTitle=TrimAtNull(m_attachTitle);

					if(m_currentAttachment!=null)
					{
						// The title sets a full Content-Type header line. Its type comes from
						// zwjmhpze.zbdyeclf applied to the title, and its name parameter is
						// encoded with the current encoding's header name.
						m_currentAttachment.Headers.Add(String.Format("Content-Type:{0};\r\n\tname=\"{1}\"",zwjmhpze.zbdyeclf(m_attachTitle),zwjmhpze.zbdyeckr(m_attachTitle,m_encoding.HeaderName,IxneVexMail.HeaderEncodingType.EncodingAuto)));
						m_currentAttachment.m_noheader=true;
					}

					m_buffer+=length;
					m_buffer+=2;	//skip the 2-byte checksum
					break;
				}
				// Each render-data record starts a fresh attachment; its data is stepped over
				// without being read.
				case AttAttachRendData:
					if( !ReadBytes(header,4) )	//le byte order attribute size
						throw new System.Exception("Failed to parse TNEF data.");

					length = ReadInt32(header);

					if(m_buffer.zrktypvt<length)
					{
						throw new System.Exception("Failed to parse TNEF data.");
					}

					m_currentAttachment=new Attachment();
					m_currentAttachment.m_noheader=true;

					m_buffer+=length;
					m_buffer+=2;	//skip the 2-byte checksum
					break;

				case AttAttachData:
					if(!ReadBytes(header,4))	//le byte order attribute size
						throw new System.Exception("Failed to parse TNEF data.");

					length = ReadInt32(header);

					if(m_buffer.zrktypvt<length)
					{
						throw new System.Exception("Failed to parse TNEF data.");
					}

					// The attachment bytes are copied out of the stream; with no pending
					// attachment, the record is only stepped over.
					if(m_currentAttachment!=null)
					{
						byte[] content=new byte[length];
						System.Buffer.BlockCopy(m_buffer.zrktypvl,m_buffer.zrktypvq,content,0,content.Length);

						m_currentAttachment.m_data=content;
						m_currentAttachment.m_startIndex=0;
						m_currentAttachment.m_len=m_currentAttachment.m_data.Length;
					}
					m_buffer+=length;
					m_buffer+=2;	//skip the 2-byte checksum
					break;

				default:
					// Rewinds over the id just read so ReadAttribute sees the whole record.
					m_buffer+=-4;
					ReadAttribute();
					break;
			}
			
			return null;
		}

		/// <summary>
		/// Fills Attendees, and sets Organizer from the sender unless the method is REPLY; both are
		/// set even when the result is empty. Returns empty text unless the class starts with one
		/// of three scheduling prefixes. Otherwise, the METHOD line, subject, organizer and
		/// attendees go to Properties.zoygnngj together with the code page, and the result is
		/// cached in Calendar.
		/// </summary>
		public string GetCalendar()
		{
			this.GetAttendees();
			if(Organizer.Length==0)
			{
				if(String.Compare(GetMeetingMethod(),"reply",true)!=0)
					Organizer=String.Format("ORGANIZER;CN={0}:MAILTO:{1}",SenderName,SenderAddress);
			}

			if( String.Compare(MessageClass,0,"IPM.Microsoft Schedule.",0,"IPM.Microsoft Schedule.".Length,true)!=0 &&
				String.Compare(MessageClass,0,"IPM.Schedule.Meeting",0,"IPM.Schedule.Meeting".Length,true)!=0 &&
				String.Compare(MessageClass,0,"IPM.Appointment",0,"IPM.Appointment".Length,true)!=0 )
				return "";

			string mtgMethod="METHOD:" + GetMeetingMethod() + "\r\n";

			Calendar=Properties.zoygnngj(m_codePage,mtgMethod,Subject,Organizer,Attendees);

			return Calendar;
		}

		/// <summary>
		/// Writes a VERSION 2.1 vCard from Properties, reading each text property with code page
		/// 65001. NICKNAME, TITLE, ROLE, URL and every TEL line are written even when empty. FN,
		/// ORG, NOTE, EMAIL, the three ADR groups and the two dates are written only when they have
		/// a value.
		/// </summary>
		public string GetVCard(string note)
		{
			StringBuilder card=new StringBuilder();
			
			card.Append("BEGIN:VCARD\r\n");
			card.Append("VERSION:2.1\r\n");

			// The full name falls back to the same property that ORG uses.
			string value=Properties.zoygnngo(zwjmhpyc.zkfiltzw,65001);

			if (value.Length==0)	
				value=Properties.zoygnngo(zwjmhpyc.zkfiludz,65001);

			if (value.Length > 0)
				card.Append(String.Format("FN;CHARSET=utf-8:{0}\r\n",value));

			card.Append(String.Format("NICKNAME;CHARSET=utf-8:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfilufp,65001)));

			card.Append(String.Format("X-EVOLUTION-SPOUSE;CHARSET=utf-8:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfilufi,65001)));

			card.Append(String.Format("X-EVOLUTION-MANAGER;CHARSET=utf-8:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfilufo,65001)));

			card.Append(String.Format("X-EVOLUTION-ASSISTANT;CHARSET=utf-8:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiluez,65001)));

			value=Properties.zoygnngo(zwjmhpyc.zkfiludz,65001);

			// ORG gets a second component after a semicolon only when that second property has
			// text.
			if (value.Length > 0)
			{
				card.Append(String.Format("ORG;CHARSET=utf-8:{0}",value));

				value=Properties.zoygnngo(zwjmhpyc.zkfilueb,65001);
				if (value.Length > 0)
					card.Append(String.Format(";{0}",value));

				card.Append("\r\n");
			}

			card.Append(String.Format("X-EVOLUTION-OFFICE;CHARSET=utf-8:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiluec,65001)));

			card.Append(String.Format("TITLE;CHARSET=utf-8:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiluea,65001)));

			card.Append(String.Format("ROLE;CHARSET=utf-8:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfilufg,65001)));

			// Trailing CR and LF are trimmed from the note. If text remains, it is written
			// quoted-printable, starting with an encoded CRLF and a soft line break, so the value
			// continues on a folded line.
			string noteText= note.TrimEnd("\r\n".ToCharArray());
			if (noteText.Length > 0)
			{
				card.Append("NOTE;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:=0D=0A=\r\n ");
				card.Append(zwjmhpze.zbdyecla(noteText));
				card.Append("\r\n");
			}

			// An address group is written when any of its six properties exists, even if all are
			// empty; a non-null zoygnngp result is the existence test.
			Boolean hasAddress = false;
			if ((Properties.zoygnngp(zwjmhpyc.zkfilueu) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfilues) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfilueq) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfiluer) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfiluet) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfiluep) != null))
				hasAddress = true;

			if (hasAddress)
			{
				// Components are written as first;;second;third;fourth;fifth;sixth, seven fields
				// with the second always empty; each value passes through zwjmhpze.zbdyecla.
				card.Append("ADR;WORK;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");
				value = Properties.zoygnngo(zwjmhpyc.zkfilueu,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append(";;");

				value = Properties.zoygnngo(zwjmhpyc.zkfilues,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append(";");

				value = Properties.zoygnngo(zwjmhpyc.zkfilueq,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append(";");
				value = Properties.zoygnngo(zwjmhpyc.zkfiluer,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append(";");
				value = Properties.zoygnngo(zwjmhpyc.zkfiluet,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append(";");
				value = Properties.zoygnngo(zwjmhpyc.zkfiluep,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append("\r\n");
			}

			// The HOME group follows the same pattern with its own six properties.
			hasAddress = false;
			if ((Properties.zoygnngp(zwjmhpyc.zkfiluge) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfilugd) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfilufz) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfilugc) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfilugb) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfiluga) != null))
				hasAddress = true;

			if (hasAddress)
			{
				card.Append("ADR;HOME;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");
				value = Properties.zoygnngo(zwjmhpyc.zkfiluge,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));
				card.Append(";;");

				value = Properties.zoygnngo(zwjmhpyc.zkfilugd,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append(";");

				value = Properties.zoygnngo(zwjmhpyc.zkfilufz,65001);
				if (value.Length>0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append(";");

				value = Properties.zoygnngo(zwjmhpyc.zkfilugc,65001);
                if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append(";");

				value = Properties.zoygnngo(zwjmhpyc.zkfilugb,65001);
				if (value.Length>0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append(";");

				value = Properties.zoygnngo(zwjmhpyc.zkfiluga,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append("\r\n");
			}
			// The OTHER group follows the same pattern.
			hasAddress = false;
			if ((Properties.zoygnngp(zwjmhpyc.zkfilugk) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfilugj) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfilugf) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfilugi) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfilugh) != null))
				hasAddress = true;
			if ((Properties.zoygnngp(zwjmhpyc.zkfilugg) != null))
				hasAddress = true;
			if (hasAddress)
			{
				card.Append("ADR;OTHER;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");
				value = Properties.zoygnngo(zwjmhpyc.zkfilugk,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append(";;");

				value = Properties.zoygnngo(zwjmhpyc.zkfilugj,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append(";");

				value = Properties.zoygnngo(zwjmhpyc.zkfilugf,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append(";");

				value = Properties.zoygnngo(zwjmhpyc.zkfilugi,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append(";");

				value = Properties.zoygnngo(zwjmhpyc.zkfilugh,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append(";");

				value = Properties.zoygnngo(zwjmhpyc.zkfilugg,65001);
				if (value.Length > 0)
					card.Append(zwjmhpze.zbdyecla(value));

				card.Append("\r\n");
			}

			// Each TEL line is written even when its property is empty, giving lines such as
			// TEL;CELL: with no number.
			card.Append(String.Format("TEL;X-EVOLUTION-CALLBACK:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiludf,65001)));

			card.Append(String.Format("TEL;PREF:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfilued,65001)));

			card.Append(String.Format("TEL;CELL:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiluef,65001)));

			card.Append(String.Format("TEL;X-EVOLUTION-RADIO:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfilueg,65001)));

			card.Append(String.Format("TEL;CAR:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfilueh,65001)));

			card.Append(String.Format("TEL;VOICE:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiluei,65001)));

			card.Append(String.Format("TEL;PAGER:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiluek,65001)));

			card.Append(String.Format("TEL;X-EVOLUTION-TELEX:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiluev,65001)));

			card.Append(String.Format("TEL;ISDN:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiluew,65001)));

			card.Append(String.Format("TEL;HOME:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiluey,65001)));

			card.Append(String.Format("TEL;X-EVOLUTION-TTYTDD:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfilufl,65001)));

			card.Append(String.Format("TEL;HOME;VOICE:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiludm,65001)));

			card.Append(String.Format("TEL;X-EVOLUTION-ASSISTANT:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiluex,65001)));

			card.Append(String.Format("TEL;WORK:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfilufx,65001)));

			card.Append(String.Format("TEL;WORK;VOICE:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiludl,65001)));

			card.Append(String.Format("TEL;WORK;VOICE:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiluee,65001)));

			card.Append(String.Format("TEL;PREF;FAX:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiluem,65001)));

			card.Append(String.Format("TEL;WORK;FAX:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfiluen,65001)));

			card.Append(String.Format("TEL;HOME;FAX:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfilueo,65001)));

			// Up to three EMAIL lines follow, each from its own chain of fallback properties; a
			// chain that yields nothing writes no line.
			value = Properties.zoygnngo((zwjmhpyc)32899,65001);

			if (value.Length == 0)
			{
				value = Properties.zoygnngo((zwjmhpyc)32900,65001);
			}
			if (value.Length == 0)
			{
				value = Properties.zoygnngo((zwjmhpyc)32896,65001);
			}

			if (value.Length > 0)
				card.Append(String.Format("EMAIL:{0}\r\n",value));
		
			value = Properties.zoygnngo((zwjmhpyc)32915,65001);
			if (value.Length == 0)
			{
				value = Properties.zoygnngo((zwjmhpyc)32916,65001);
			}

			if (value.Length > 0)
				card.Append(String.Format("EMAIL:{0}\r\n",value));

			value = Properties.zoygnngo((zwjmhpyc)32931,65001);
			if (value.Length == 0)
			{
				value = Properties.zoygnngo((zwjmhpyc)32932,65001);
			}

			if (value.Length > 0)
				card.Append(String.Format("EMAIL:{0}\r\n",value));

			card.Append(String.Format("URL:{0}\r\n",Properties.zoygnngo(zwjmhpyc.zkfilufr,65001)));

			card.Append(String.Format("FBURL:{0}\r\n",Properties.zoygnngo((zwjmhpyc)32984,65001)));

			// A non-zero file time becomes a UTC date written year-month-day, with two-digit month
			// and day, so month 3 is written 03. A value that FromFileTimeUtc rejects is dropped
			// and no line is written.
			Int64 fileTime=Properties.zoygnnge(zwjmhpyc.zkfilufc);
			if (fileTime != 0)
			{
				try
				{
					DateTime date=DateTime.FromFileTimeUtc(fileTime);
					card.Append(String.Format("BDAY:{0}-{1}-{2}\r\n",date.Year,date.Month.ToString("d2"),date.Day.ToString("d2")));
				}
				catch{}
			}
	
			fileTime=Properties.zoygnnge(zwjmhpyc.zkfilufb);
			if (fileTime != 0)
			{
				try
				{
					DateTime date=DateTime.FromFileTimeUtc(fileTime);
					card.Append(String.Format("X-EVOLUTION-ANNIVERSARY:{0}-{1}-{2}\r\n",date.Year,date.Month.ToString("d2"),date.Day.ToString("d2")));
				}
				catch{}
			}

			card.Append("END:VCARD\r\n");

			return card.ToString();
		}

		/// <summary>
		/// Parses one TNEF stream and returns its attachments. After the signature and 2-byte key,
		/// each record begins with a level byte: 1 goes to ReadAttribute, 2 to
		/// ReadAttachmentAttribute, and any other value or the end of data stops the loop.
		/// Synthetic parts are added next: a read receipt, then the RTF-derived body and the HTML
		/// body when extractBody is set. Sender and subject are then read, and S/MIME classes
		/// rewrite the attachments. Failures are thrown as System.Exception.
		/// </summary>
		public IxneVexMail.Attachment[] Parse(byte[] data,bool extractBody)
		{
			m_extractBody=extractBody;
			m_bodyIndex=0;
			m_attachments.Clear();
			// The input becomes the shared cursor; FindSignature and every later read work through
			// m_buffer.
			m_buffer=(zwjmhpwf)data;

			if(!FindSignature())
				throw new System.Exception("Failed to find the TNEF signature.");
			
			byte[] header=new byte[4];

			if(!ReadBytes(header,2))//read the 2-byte TNEF key
				throw new System.Exception("Failed to get the TNEF key.");
			
			// Consuming the key puts the cursor on the first level byte.
			ReadInt16(header);
			
			bool done=false;// loop-control variable to quit next loop

			for ( ;;)
			{
				if(!ReadBytes(header,1))
					break;

				int level=header[0];
				switch (level)
				{
					case 0x01:	//message attribute
						ReadAttribute();
						break;
					case 0x02:	//attachment attribute
						ReadAttachmentAttribute();
						break;
					default:
						done = true;
						break;
				}
				if (done)
					break;
            }

			// A read-receipt class, compared in full and ignoring case, adds a plain-text UTF-8
			// attachment listing the receipt fields, with ReadTime shown in local time.
			if( String.Compare(MessageClass,"IPM.Microsoft Mail.Read Receipt",true)==0 )
			{
				IxneVexMail.Attachment receipt=null;
				receipt=new IxneVexMail.Attachment();
				receipt.Headers.Add("Content-Type: text/plain; charset=\"utf-8\";\r\n\tname=\"read receipt.txt\"");
				string text="Your message\r\n\r\n";

				if(ReceiptTo.Length>0)
				{
					text+="\tTo: " + ReceiptTo;
					text+="\r\n";
				}

				if(ReceiptCc.Length>0)
				{
					text+="\tCc: " + ReceiptCc;
					text+="\r\n";
				}

				text+="\tSubject: " + ReceiptSubject;
				
				text+="\r\n\r\nwas read on "+ReadTime.ToLocalTime().ToString();

				byte[] textBytes = System.Text.Encoding.UTF8.GetBytes(text);
				receipt.m_data=textBytes;
				receipt.m_startIndex=0;
				receipt.m_len=receipt.m_data.Length;
				receipt.m_noheader=true;
				m_attachments.Add(receipt);
			}

			if (m_extractBody)
			{
				// The RTF body from Properties goes through the converter. A non-empty HTML result
				// becomes a UTF-8 HTML part; otherwise the RTF bytes are kept as an RTF part. With
				// m_bodyIndex at 0, the names are BODY000.HTM and BODY000.RTF.
				byte[] rtfBody = Properties.zoygnngx();
				if ( rtfBody!=null)
				{
					zwjmhpyu converter=new zwjmhpyu();
					string html=converter.zogjovxe(rtfBody);
					if(html.Length>0)
					{
						IxneVexMail.Attachment htmlAttachment=new Attachment();
						string fileName=System.String.Format("BODY{0}.HTM",m_bodyIndex.ToString("d3"));
						htmlAttachment.m_noheader=true;
						htmlAttachment.Headers.Add(String.Format("Content-Type:text/html;\r\n\tcharset={0};\r\n\tname=\"{1}\"","utf-8",fileName));
						byte[] htmlBytes=System.Text.Encoding.UTF8.GetBytes(html);
						htmlAttachment.m_startIndex=0;
						htmlAttachment.m_len=htmlBytes.Length;
						htmlAttachment.m_data=new byte[htmlBytes.Length];
						System.Buffer.BlockCopy(htmlBytes,0,htmlAttachment.m_data,0,htmlBytes.Length);
						m_attachments.Add(htmlAttachment);
					}
					else	//rtf
					{
						IxneVexMail.Attachment rtfAttachment=new Attachment();
						string fileName=System.String.Format("BODY{0}.RTF",m_bodyIndex.ToString("d3"));
						rtfAttachment.m_noheader=true;
						rtfAttachment.Headers.Add(String.Format("Content-Type:application/rtf;\r\n\tcharset={0};\r\n\tname=\"{1}\"","utf-8",fileName));
						rtfAttachment.m_startIndex=0;
						rtfAttachment.m_len=rtfBody.Length;
						rtfAttachment.m_data=new byte[rtfBody.Length];
						System.Buffer.BlockCopy(rtfBody,0,rtfAttachment.m_data,0,rtfBody.Length);
						m_attachments.Add(rtfAttachment);
					}
				}

				// An HTML body property becomes its own part, with a charset taken from the HTML
				// itself when one is found.
				byte[] htmlBody = Properties.zoygnngq();
				if (htmlBody != null)
				{
					IxneVexMail.Attachment bodyAttachment=new Attachment();
					string fileName=System.String.Format("BODY{0}.HTM",m_bodyIndex.ToString("d3"));
					bodyAttachment.m_noheader=true;

					string sample="";
					// At most 2048 bytes are decoded with the default encoding to search for a
					// meta charset.
					if (htmlBody.Length < 2048)
						sample=System.Text.Encoding.Default.GetString(htmlBody,0,htmlBody.Length);
					else
						sample=System.Text.Encoding.Default.GetString(htmlBody,0,2048);

					// Zero bytes at offsets 1, 3 and 5 are taken as UTF-16 little-endian text, and
					// then the whole body, not just 2048 bytes, is decoded that way for the
					// search.
					if (htmlBody.Length > 6)
					{
						if (htmlBody[1] == 0 && htmlBody[3] == 0 && htmlBody[5] == 0)
							sample=System.Text.Encoding.Unicode.GetString(htmlBody,0,htmlBody.Length);
					}

					// Without a meta charset, the name comes from zwjmhpze.zbdyecld for the
					// stream's code page.
					string charset=GetHtmlCharset(sample);
					if (charset.Length == 0)
						charset=zwjmhpze.zbdyecld(m_codePage);

					bodyAttachment.Headers.Add(String.Format("Content-Type:text/html;\r\n\tcharset={0};\r\n\tname=\"{1}\"",charset,fileName));
					bodyAttachment.m_startIndex=0;
					bodyAttachment.m_len=htmlBody.Length;
					bodyAttachment.m_data=new byte[htmlBody.Length];
					System.Buffer.BlockCopy(htmlBody,0,bodyAttachment.m_data,0,htmlBody.Length);
					m_attachments.Add(bodyAttachment);
				}
			}

			// Sender and subject are read only now, after all property blocks are in Properties,
			// and GetAttendees and GetCalendar rely on them. The subject falls back to a second
			// property when the first is empty.
			SenderName = Properties.zoygnngo(zwjmhpyc.zkfiltxs,m_codePage);
			SenderAddress= Properties.zoygnngo(zwjmhpyc.zkfiltxx,m_codePage);
			Subject = Properties.zoygnngo(zwjmhpyc.zkfilttm,m_codePage);

			if (Subject.Length == 0)
			{
				Subject = Properties.zoygnngo(zwjmhpyc.zkfiltvl,m_codePage);
			}

			// These two values decide the S/MIME rewrite below.
			m_propertyMessageClass = Properties.zoygnngo(zwjmhpyc.zkfiltsl,m_codePage);

			m_securityType = Properties.zoygnngo((zwjmhpyc)0x8000,m_codePage);

			IxneVexMail.Attachment[] result=new Attachment[m_attachments.Count];
			int count=m_attachments.Count;
			// The rewrite applies to every attachment in the array, including the receipt and body
			// parts added above.
			for(int i=0;i<count;i++)
			{
				result[i]=m_attachments[i] as IxneVexMail.Attachment;
				IxneVexMail.Attachment attachment=result[i];

				// The multipart-signed class only relabels each part as message/rfc822 named
				// smimemapi.eml; its bytes stay as they are.
				if( String.Compare(m_propertyMessageClass,"IPM.Note.SMIME.MultipartSigned",true)==0 )
				{
					attachment.Headers.ReplaceHeader("Content-Type",String.Format("{0};\r\n\tname=\"{1}\"","message/rfc822",zwjmhpze.zbdyeckr("smimemapi.eml","utf-8",IxneVexMail.HeaderEncodingType.EncodingAuto)));
				    attachment.m_name="smimemapi.eml";
				}
				else if( m_securityType.IndexOf("signed-data")!=-1 )
				{
					// For signed-data, each part becomes message/rfc822 holding a PKCS#7 MIME
					// header followed by the old bytes rewrapped by zwjmhpze.zbdyeckt; m_len is
					// set to the combined length.
					attachment.Headers.ReplaceHeader("Content-Type",String.Format("{0};\r\n\tname=\"{1}\"","message/rfc822",zwjmhpze.zbdyeckr("smimemapi.eml","utf-8",IxneVexMail.HeaderEncodingType.EncodingAuto)));
                    string mimeHeader = "MIME-Version: 1.0;\r\nContent-Type: application/pkcs7-mime; smime-type=signed-data;\r\n\tname=\"smime.p7m\"\r\n";

					mimeHeader += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";

					mimeHeader += "Content-Transfer-Encoding: base64\r\n\r\n";

					byte[] headerBytes=System.Text.Encoding.Default.GetBytes(mimeHeader);

					//fix the line lengths of the base64-encoded file to conform to RFC 2633, section 3.1
					byte[] bodyBytes=zwjmhpze.zbdyeckt(attachment.m_data,76,"\r\n");
					attachment.m_data=new byte[headerBytes.Length+bodyBytes.Length];
					System.Buffer.BlockCopy(headerBytes,0,attachment.m_data,0,headerBytes.Length);
					System.Buffer.BlockCopy(bodyBytes,0,attachment.m_data,headerBytes.Length,bodyBytes.Length);
					attachment.m_len = headerBytes.Length + bodyBytes.Length;

					attachment.m_name="smimemapi.eml";
				}
				else if( m_securityType.IndexOf("enveloped-data")!=-1 )
				{
					// Same structure with smime-type=enveloped-data. Signed-data is tested first,
					// so text containing both takes the signed path.
					attachment.Headers.ReplaceHeader("Content-Type",String.Format("{0};\r\n\tname=\"{1}\"","message/rfc822",zwjmhpze.zbdyeckr("smimemapi.eml","utf-8",IxneVexMail.HeaderEncodingType.EncodingAuto)));

					string mimeHeader = "MIME-Version: 1.0;\r\nContent-Type: application/pkcs7-mime; smime-type=enveloped-data;\r\n\tname=\"smime.p7m\"\r\n";

					mimeHeader += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";

					mimeHeader += "Content-Transfer-Encoding: base64\r\n\r\n";

					byte[] headerBytes=System.Text.Encoding.Default.GetBytes(mimeHeader);

					//fix the line lengths of the base64-encoded file to conform to RFC 2633, section 3.1
					byte[] bodyBytes=zwjmhpze.zbdyeckt(attachment.m_data,76,"\r\n");
					attachment.m_data=new byte[headerBytes.Length+bodyBytes.Length];
					System.Buffer.BlockCopy(headerBytes,0,attachment.m_data,0,headerBytes.Length);
					System.Buffer.BlockCopy(bodyBytes,0,attachment.m_data,headerBytes.Length,bodyBytes.Length);
					attachment.m_len = headerBytes.Length + bodyBytes.Length;

					attachment.m_name="smimemapi.eml";
				}
			}
			return result;
		}

		/// <summary>
		/// Scans forward in 4-byte steps, comparing the little-endian word at each step with
		/// TnefSignature, so only offsets 0, 4, 8 and so on are checked. On a match, the cursor is
		/// left just past the signature. On failure, it stops where fewer than four bytes remain,
		/// and Parse throws.
		/// </summary>
		private bool FindSignature()
		{
			byte[] header=new byte[4];//byte array buffer  

            for (; m_buffer.zrktypvt >= 4; m_buffer += 4)
            {
                System.Buffer.BlockCopy(m_buffer.zrktypvl,m_buffer.zrktypvq, header, 0, 4);
                if (ReadInt32(header) != TnefSignature)
                    continue;

                m_buffer += 4;
                return true;
            }

			return false;
		}
    }
}
