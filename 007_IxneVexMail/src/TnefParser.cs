/*
 * Decodes a TNEF byte stream into a list of MIME attachment parts plus message metadata, and can
 * then render that metadata as iCalendar attendee and calendar text or as a vCard. ParseTnef is
 * the entry point. It locates the signature, then walks level-tagged attributes, sending
 * message-level ones to ReadMessageAttribute and attachment-level ones to ReadAttachmentAttribute;
 * both advance the shared cursor. MAPI property blocks are handed to TnefConverter objects, and
 * the message properties stay in Properties for the body, sender, subject, calendar and vCard
 * steps. BuildAttendeeLines, BuildCalendar and BuildVCard read fields that ParseTnef fills, so
 * they belong after it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
namespace IxneVexMail
{
    /// <summary>
    /// Holds the parse state for one TNEF stream: the cursor, the attachment under construction,
    /// and the fields filled from attributes and MAPI properties.
    /// </summary>
    class TnefParser
    {
        #region WinMail.dat Constants
        #region Signature of TNEF encoded file from Microsoft Outlook and TNEF levels

        /// <summary>
        /// Compared against each little-endian four-byte window that FindSignature reads, so in the
        /// byte stream it appears as 78 9F 3E 22.
        /// </summary>
        private const int TNEF_SIGNATURE = 0x223e9f78;
        /// <summary>
        /// Level bytes that ParseTnef reads before each attribute; any other value ends the
        /// attribute loop.
        /// </summary>
        private const int LVL_MESSAGE = 0x1;
        private const int LVL_ATTACHMENT = 0x2;

        #endregion
        #region MAPI property types
        /// <summary>
        /// MAPI property type tags. The property blocks themselves are decoded by TnefConverter,
        /// not by this class.
        /// </summary>
        private const int PT_UNSPECIFIED = 0x0000;
        private const int PT_NULL = 0x0001;
        private const int PT_I2 = 0x0002;
        private const int PT_LONG = 0x0003;
        private const int PT_R4 = 0x0004;
        private const int PT_DOUBLE = 0x0005;
        private const int PT_CURRENCY = 0x0006;
        private const int PT_APPTIME = 0x0007;
        private const int PT_ERROR = 0x000a;
        private const int PT_BOOLEAN = 0x000b;
        private const int PT_OBJECT = 0x000d;
        private const int PT_I8 = 0x0014;
        private const int PT_STRING8 = 0x001e;
        private const int PT_UNICODE = 0x001f;
        private const int PT_SYSTIME = 0x0040;
        private const int PT_CLSID = 0x0048;
        private const int PT_BINARY = 0x0102;
        #endregion
        #region MAPI property ids
        /// <summary>
        /// MAPI property ids. The lookups in this class go through MapiPropertyId values instead.
        /// </summary>
        private const int PR_RTF_COMPRESSED = 0x1009;
        private const int PR_BODY_HTML = 0x1013;
        private const int PR_BODY = 0x1000;
        private const int PR_DISPLAY_NAME = 0x3001;
        private const int PR_ATTACHMENT_X400_PARAMETERS = 0x3700;
        private const int PR_ATTACH_DATA_BIN = 0x3701;
        private const int PR_ATTACH_ENCODING = 0x3702;
        private const int PR_ATTACH_EXTENSION = 0x3703;
        private const int PR_ATTACH_FILENAME = 0x3704;
        private const int PR_ATTACH_METHOD = 0x3705;
        private const int PR_ATTACH_LONG_FILENAME = 0x3707;
        private const int PR_ATTACH_CONTENT_ID = 0x3712;
        #endregion
        #region TNEF attribute data types
        /// <summary>
        /// TNEF attribute data types. The attribute readers here switch on attribute ids only and
        /// take each length from the attribute header.
        /// </summary>
        private const int ATP_TRIPLES = 0;
        private const int ATP_STRING = 1;
        private const int ATP_TEXT = 2;
        private const int ATP_DATE = 3;
        private const int ATP_SHORT = 4;
        private const int ATP_LONG = 5;
        private const int ATP_BYTE = 6;
        private const int ATP_WORD = 7;
        private const int ATP_DWORD = 8;
        private const int ATP_MAX = 9;
        #endregion
        #region Attachment methods
        /// <summary>
        /// Attachment method values. ReadAttachmentAttribute tests the AttachMethod property
        /// against the literals 1, 4 and 5.
        /// </summary>
        private const int ATTACH_METHOD_NONE = 0;
        private const int ATTACH_METHOD_BY_VALUE = 1;
        private const int ATTACH_METHOD_BY_REFERENCE = 2;
        private const int ATTACH_METHOD_STORAGE = 6;
        private const int ATTACH_METHOD_BY_WEB_REFERENCE = 7;
        private const int ATTACH_METHOD_RESERVED1 = 8;
        private const int ATTACH_METHOD_RESERVED2 = 9;
        #endregion
        #region TNEF attribute ids
        /// <summary>
        /// Attribute ids matched against the low 16 bits of each attribute's first four bytes; both
        /// readers mask off the high 16 bits before their switch.
        /// </summary>
        private const int ATT_FROM = 0x8000;
        private const int ATT_SUBJECT = 0x8004;
        private const int ATT_DATE_SENT = 0x8005;
        private const int ATT_DATE_RECD = 0x8006;
        private const int ATT_MESSAGE_STATUS = 0x8007;
        private const int ATT_MESSAGE_CLASS = 0x8008;
        private const int ATT_MESSAGE_ID = 0x8009;
        private const int ATT_PARENT_ID = 0x800a;
        private const int ATT_CONVERSATION_ID = 0x800b;
        private const int ATT_BODY = 0x800c;
        private const int ATT_PRIORITY = 0x800d;
        private const int ATT_ATTACH_DATA = 0x800f;
        private const int ATT_ATTACH_TITLE = 0x8010;
        private const int ATT_ATTACH_META_FILE = 0x8011;
        private const int ATT_ATTACH_CREATE_DATE = 0x8012;
        private const int ATT_ATTACH_MODIFY_DATE = 0x8013;
        private const int ATT_DATE_MODIFIED = 0x8020;
        private const int ATT_ATTACH_TRANSPORT_FILENAME = 0x9001;
        private const int ATT_ATTACH_REND_DATA = 0x9002;
        private const int ATT_MAPI_PROPS = 0x9003;
        private const int ATT_RECIP_TABLE = 0x9004;
        private const int ATT_ATTACHMENT = 0x9005;
        private const int ATT_TNEF_VERSION = 0x9006;
        private const int ATT_OEM_CODEPAGE = 0x9007;
        private const int ATT_ORIGINAL_MESSAGE_CLASS = 0x9008;
        #endregion
        #endregion
        /// <summary>
        /// Code page passed to every GetStringProperty call in the vCard builders.
        /// </summary>
        private const int UTF8_CODE_PAGE = 65001;

        /// <summary>
        /// Shared read position over the input buffer. ParseTnef sets it, and ReadBytes,
        /// FindSignature and both attribute readers advance it, so they must run in stream order.
        /// </summary>
        private BufferCursor cursor;
        /// <summary>
        /// Filled from an ATT_DATE_RECD attribute by overlaying its bytes on CompressedRtfHeader.
        /// </summary>
        internal CompressedRtfHeader RtfHeader;
        /// <summary>
        /// Filled from an ATT_DATE_SENT attribute the same way. When its Version is non-zero, its
        /// fields also set SubmitTime.
        /// </summary>
        internal CompressedRtfHeader WrapperHeader;
        /// <summary>
        /// Attachment being assembled. ATT_ATTACH_REND_DATA creates it, ATT_ATTACH_TITLE gives it a
        /// Content-Type, and ATT_ATTACH_DATA gives it data. ATT_ATTACHMENT then finishes and queues
        /// it and resets it to null; title and data attributes arriving while it is null change
        /// nothing.
        /// </summary>
        private MailAttachment currentAttachment;
        /// <summary>
        /// Reset to zero per parse and formatted as three digits into the body file names, so they
        /// read BODY000.RTF and BODY000.HTM.
        /// </summary>
        private int bodyIndex;
        /// <summary>
        /// Last ATT_ATTACH_TITLE value, with its final byte dropped and NUL characters removed.
        /// </summary>
        private string attachFileName = "";
        /// <summary>
        /// Parts collected during a parse. ParseTnef clears it first and copies it into the
        /// returned array at the end.
        /// </summary>
        private List<MailAttachment> attachments = new List<MailAttachment>();
        /// <summary>
        /// Copied from ParseTnef's argument; when false, the RTF and HTML bodies are not added as
        /// parts.
        /// </summary>
        private bool encodeParts = true;
        /// <summary>
        /// Decodes the message class, message id and attachment title bytes. It is replaced when an
        /// ATT_OEM_CODEPAGE attribute is read, and falls back to UTF-8 if that code page yields no
        /// encoding.
        /// </summary>
        private Encoding encoding = Encoding.UTF8;
        /// <summary>
        /// Code page handed to string property lookups and charset naming; the value of an
        /// ATT_OEM_CODEPAGE attribute replaces it.
        /// </summary>
        private int codePage = 20127;
        internal string Subject = "";
        internal string SenderName = "";
        internal string SenderAddress = "";
        internal string AttachTitle = "";
        internal string ConversationIndex = "";
        /// <summary>
        /// Default used until an ATT_MESSAGE_CLASS attribute is read. The meeting and read-receipt
        /// checks compare against this value.
        /// </summary>
        internal string MessageClass = "IPM.Microsoft Mail.Note";
        internal string ToList = "";
        internal string CcList = "";
        internal string BccList = "";
        internal string OriginalSubject = "";
        internal string ReplyToList = "";
        /// <summary>
        /// Stays the construction time unless an ATT_DATE_SENT attribute supplies a non-zero
        /// Version.
        /// </summary>
        internal DateTime SubmitTime = DateTime.Now;
        /// <summary>
        /// Filled from ATT_RECIP_TABLE by recipient type: 2 goes to Cc, 3 to Bcc, anything else to
        /// To.
        /// </summary>
        internal List<MailRecipient> ToRecipients = new List<MailRecipient>();
        internal List<MailRecipient> CcRecipients = new List<MailRecipient>();
        internal List<MailRecipient> BccRecipients = new List<MailRecipient>();
        /// <summary>
        /// Cache for BuildAttendeeLines; once non-empty, it is returned as is.
        /// </summary>
        public string AttendeeLines = "";
        public string OrganizerLine = "";
        public string CalendarData = "";
        private string mapiMessageClass = "";
        private string contentType = "";
        /// <summary>
        /// Message-level MAPI properties parsed from ATT_MAPI_PROPS. The body, sender, subject,
        /// calendar and vCard steps all read from it.
        /// </summary>
        public TnefConverter Properties = new TnefConverter();

        /// <summary>
        /// Assembles the first four bytes little-endian. Bytes 01 00 00 00 give 1, and a top byte
        /// of 0x80 or more yields a negative int. Fewer than four bytes throws an index exception.
        /// </summary>
        static private int ReadInt32(byte[] data)
        {
            return (data[0] + (data[1] << 8) + (data[2] << 16) + (data[3] << 24));
        }

        /// <summary>
        /// Cast through uint so the low word is not sign-extended before it is ORed with bytes 4 to
        /// 7, which are shifted into the high 32 bits.
        /// </summary>
        static private long ReadInt64(byte[] data)
        {
            long lo = (uint)ReadInt32(data);
            return (((long)data[4] + ((long)data[5] << 8) + ((long)data[6] << 16) + ((long)data[7] << 24)) << 32) | lo;
        }
        /// <summary>
        /// Removes every NUL character, not only a trailing terminator, so NULs embedded anywhere
        /// vanish too. An empty string returns empty.
        /// </summary>
        static private string StripNulls(string data)
        {
            StringBuilder outBuffer = new StringBuilder();
            int size = data.Length;
            int i;
            for (i = 0; i < size; ++i)
            {
                if (data[i] != 0x00)
                    outBuffer.Append(data[i]);
            }
            return outBuffer.ToString();
        }
        /// <summary>
        /// Little-endian 16-bit read; bytes FF FF give -1 after the cast.
        /// </summary>
        static private short ReadInt16(byte[] data)
        {
            return (short)(data[0] + (data[1] << 8));
        }
        /// <summary>
        /// Copies len bytes from the cursor into dest and advances the cursor. When fewer bytes
        /// remain, it returns false and leaves the cursor untouched.
        /// </summary>
        private bool ReadBytes(byte[] dest, int len)
        {
            int bufsize = cursor.Remaining;
            int datasize = len;
            if (bufsize < datasize)
            {
                return false;
            }
            else
            {
                System.Buffer.BlockCopy(cursor.Bytes, cursor.Position, dest, 0, len);
                cursor += len;
                return true;
            }
        }
        /// <summary>
        /// Same bounds check and copy as the instance overload, but reads from a cursor supplied by
        /// the caller.
        /// </summary>
        static private bool ReadBytes(BufferCursor src, byte[] dest, int len)
        {
            int bufsize = src.Remaining;
            int datasize = len;
            if (bufsize < datasize)
            {
                return false;
            }
            else
            {
                System.Buffer.BlockCopy(src.Bytes, src.Position, dest, 0, len);
                src += len;
                return true;
            }
        }
        /// <summary>
        /// Finds the first meta tag that mentions charset and returns the value after the equals
        /// sign, skipping spaces, tabs and double quotes. The value stops at a space, double quote,
        /// angle bracket or line break, so content="text/html; charset=windows-1252" yields
        /// windows-1252. Returns empty when nothing matches or the regex throws.
        /// </summary>
        private static string GetHtmlCharset(string html)
        {
            //<META http-equiv="Content-Type" content="text/html; charset=big5">
            //<meta charset="utf-8">
            string charset = "";
            try
            {
                Regex r = new Regex(@"<meta[^>]*charset[ \t]*=[ \t""]*([^<> \r\n""]*)",
                    (RegexOptions.Multiline | RegexOptions.IgnoreCase));
                if (r.IsMatch(html))
                {
                    Match match = r.Match(html);
                    charset = match.Groups[1].Value;
                }
            }
            catch (Exception)
            {
            }

            return charset;
        }
        /// <summary>
        /// Puts w2 in the high 16 bits and w1 in the low 16 bits; MakeLong(0x0003, 0x0001) is
        /// 0x00010003.
        /// </summary>
        private static uint MakeLong(uint w1, uint w2)
        {
            return ((w2) << 16) | (w1);
        }

        /// <summary>
        /// Maps MessageClass to an iCalendar METHOD by case-insensitive prefix. The meeting
        /// response classes give REPLY, the cancel classes give CANCEL, and every other class,
        /// plain mail included, gives REQUEST.
        /// </summary>
        public string GetMessageAction()
        {
            //METHOD:REQUEST
            //METHOD:REPLY
            //METHOD:CANCEL
            string method = "REQUEST";
            // string.Compare with a length compares only that many leading characters, which makes
            // this a prefix test; a MessageClass shorter than the prefix never matches.
            if (string.Compare(MessageClass, 0, "IPM.Microsoft Schedule.MtgResp", 0, "IPM.Microsoft Schedule.MtgResp".Length, StringComparison.OrdinalIgnoreCase) == 0 ||
                string.Compare(MessageClass, 0, "IPM.Schedule.Meeting.Resp.", 0, "IPM.Schedule.Meeting.Resp.".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                method = "REPLY";
            }
            else if (string.Compare(MessageClass, 0, "IPM.Microsoft Schedule.MtgCncl", 0, "IPM.Microsoft Schedule.MtgCncl".Length, StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(MessageClass, 0, "IPM.Schedule.Meeting.Canceled", 0, "IPM.Schedule.Meeting.Canceled".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                method = "CANCEL";
            }
            return method;
        }
        // http://tools.ietf.org/html/rfc5546#page-48
        // DECLINED / TENTATIVE / ACCEPTED
        public string BuildAttendeeLines()
        {
            // A cached result from an earlier call is returned unchanged, even if the recipients
            // or MessageClass have changed since.
            if (AttendeeLines.Length > 0)
                return AttendeeLines;
            // A response message yields a single ATTENDEE line for its sender, with the
            // participation status taken from an exact class match.
            if (string.Compare(MessageClass, 0, "IPM.Microsoft Schedule.MtgResp", 0, "IPM.Microsoft Schedule.MtgResp".Length, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(MessageClass, 0, "IPM.Schedule.Meeting.Resp.", 0, "IPM.Schedule.Meeting.Resp.".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                string ppOrganiser_AddressName = SenderName;
                string ppOrganiser_EmailAddress = SenderAddress;
                // With no display name, the address doubles as CN.
                if (ppOrganiser_AddressName.Length == 0)
                    ppOrganiser_AddressName = ppOrganiser_EmailAddress;

                // ACCEPTED is the fallback, so any response class that matched the prefix above
                // but is neither tentative nor negative ends up here.
                string mtgresponse = "ACCEPTED";
                if (string.Compare(MessageClass, "IPM.Schedule.Meeting.Resp.Tent", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(MessageClass, "IPM.Microsoft Schedule.MtgRespA", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    mtgresponse = "TENTATIVE";
                }
                else if (string.Compare(MessageClass, "IPM.Schedule.Meeting.Resp.Neg", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(MessageClass, "IPM.Microsoft Schedule.MtgRespN", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    mtgresponse = "DECLINED";
                }
                AttendeeLines = String.Format("ATTENDEE;PARTSTAT={0};CN={1}:MAILTO:{2}", mtgresponse, ppOrganiser_AddressName, ppOrganiser_EmailAddress);
                return AttendeeLines;
            }
            // Otherwise each recipient becomes one escaped ATTENDEE line, in this order: To as
            // required, Cc as optional, Bcc as non-participant. With no recipients the cache stays
            // empty, and the next call rebuilds it.
            if (AttendeeLines.Length == 0)
            {
                int count = ToRecipients.Count;
                int i = 0;
                MailRecipient address;
                string attend;
                for (; i < count; i++)
                {
                    address = ToRecipients[i];
                    attend = String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", address.Name, address.Address);
                    // No separator is added between lines here; whatever EscapeIcsText returns is
                    // concatenated directly.
                    AttendeeLines += TnefConverter.EscapeIcsText(attend);
                }
                count = CcRecipients.Count;
                i = 0;
                for (; i < count; i++)
                {
                    address = CcRecipients[i];
                    attend = String.Format("ATTENDEE;ROLE=OPT-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", address.Name, address.Address);
                    AttendeeLines += TnefConverter.EscapeIcsText(attend);
                }
                count = BccRecipients.Count;
                i = 0;
                for (; i < count; i++)
                {
                    address = BccRecipients[i];
                    attend = String.Format("ATTENDEE;ROLE=NON-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", address.Name, address.Address); AttendeeLines += TnefConverter.EscapeIcsText(attend);
                }

            }
            return AttendeeLines;
        }
        /// <summary>
        /// Escapes text for an iCalendar value and folds it. CRLF becomes a literal backslash-n,
        /// commas get a backslash, and the result is cut into lines joined by CRLF plus one space.
        /// Empty input comes back unchanged, without the trailing CRLF that every other input gets.
        /// </summary>
        public static string EscapeIcalText(string tnefVCalendar)
        {
            if (tnefVCalendar.Length == 0)
                return tnefVCalendar;
            string file = tnefVCalendar.Replace("\r\n", @"\n");//each final string <CrLF> is like: \nCONTENT
            file = file.Replace(",", @"\,");

            StringBuilder sb = new StringBuilder();
            int num = 0;//counts every octet
            int startIndex = 0;
            for (int i = 0; i < file.Length; i++)//used to break long strings into shorter strings
            {
                num += Convert.ToUInt32(file[i]) < 254 ? 1 : 2;
                if (num == 76)//length for each line must have 75 bytes == 78 - CrLf - one space at the begging
                {
                    // The break falls before character i, which opens the next line; the counter
                    // restarts at zero without that character. For plain ASCII the count reaches
                    // 76 at index 75, so indexes 0 to 74, 75 octets, form the first line.
                    sb.Append(file.Substring(startIndex, i - startIndex));
                    sb.Append("\r\n ");
                    num = 0;
                    startIndex = i;
                }
                else if (num == 75 && i < file.Length - 1 && Convert.ToUInt32(file[i + 1]) >= 254)//wide chars are counted as 2
                {
                    sb.Append(file.Substring(startIndex, i - startIndex));
                    sb.Append("\r\n ");
                    num = 0;
                    startIndex = i;
                }
                // The tail after the last break is appended when the loop reaches the final index.
                if (i == file.Length - 1)//last index
                    sb.Append(file.Substring(startIndex, file.Length - startIndex));
            }

            // Trimming removes any fold or whitespace left at either end, and exactly one CRLF is
            // then added.
            file = sb.ToString().Trim(" \t\r\n".ToCharArray());
            file += "\r\n";
            return file;
        }
        #region Internal Methods.

        /// <summary>
        /// Reads one message-level attribute whose level byte is already consumed: a four-byte id,
        /// a four-byte length, the data, then a two-byte checksum that is skipped without checking.
        /// Recognised ids update fields, Properties or the recipient lists, and others are skipped
        /// by length. Short input or a negative length throws. ReadAttachmentAttribute also calls
        /// it for ids it does not handle.
        /// </summary>
        private MailAttachment ReadMessageAttribute()
        {
            byte[] sig = new byte[4];
            if (!ReadBytes(sig, 4))
            {
                throw new Exception("Failed to parse TNEF data.");
            }
            int type = ReadInt32(sig);

            if (!ReadBytes(sig, 4))
            {
                throw new Exception("Failed to parse TNEF data.");
            }
            // Only the low 16 bits identify the attribute; the high half is dropped before
            // matching.
            type = 0x0000FFFF & type;
            int datasize = ReadInt32(sig);
            // A length with the top bit set reads as negative and is rejected here, before any
            // case compares it with the remaining bytes.
            if (datasize < 0)
            {
                throw new Exception("Failed to parse TNEF data.");
            }
            switch (type)
            {
                case ATT_OEM_CODEPAGE:
                    {
                        // Every case checks datasize against the remaining bytes before copying,
                        // so a truncated attribute throws instead of reading past the buffer.
                        if (cursor.Remaining < datasize)
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        byte[] codepage_data = new byte[datasize];
                        System.Buffer.BlockCopy(cursor.Bytes, cursor.Position, codepage_data, 0, codepage_data.Length);
                        // Only the first four bytes are taken as the code page; an attribute
                        // shorter than four bytes makes ReadInt32 throw an index exception.
                        codePage = ReadInt32(codepage_data);
                        try
                        {
                            // Encoding.GetEncoding throws for names the platform does not
                            // recognise, and the catch then falls back to UTF-8.
                            encoding = Encoding.GetEncoding(ClientNative.GetCharsetName(codePage));
                        }
                        catch (Exception)
                        {
                            encoding = Encoding.UTF8;
                        }
                        cursor += datasize;
                        break;
                    }
                case ATT_BODY:
                    {
                        if (cursor.Remaining < datasize)
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        // Body text in this attribute is skipped; bodies come later from
                        // Properties as RTF or HTML.
                        cursor += datasize;
                        break;
                    }
                case ATT_MESSAGE_CLASS:
                    {
                        if (cursor.Remaining < datasize)
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        byte[] class_data = new byte[datasize];
                        System.Buffer.BlockCopy(cursor.Bytes, cursor.Position, class_data, 0, class_data.Length);
                        // Decoded with the current encoding, so an ATT_OEM_CODEPAGE attribute
                        // earlier in the stream affects it; NULs, including the terminator, are
                        // removed.
                        MessageClass = StripNulls(encoding.GetString(class_data, 0, class_data.Length));
                        cursor += datasize;
                        break;
                    }
                case ATT_MAPI_PROPS:
                    {
                        if (cursor.Remaining < datasize)
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        // ParseMapiProps gets the cursor at the block start, and the outer cursor
                        // then moves by the declared length, so the next attribute starts datasize
                        // bytes on, whatever the converter consumed.
                        Properties.ParseMapiProps(cursor);
                        cursor += datasize;
                        break;
                    }
                case ATT_MESSAGE_ID:
                    {
                        if (cursor.Remaining < datasize)
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        byte[] title_data = new byte[datasize];
                        System.Buffer.BlockCopy(cursor.Bytes, cursor.Position, title_data, 0, title_data.Length);
                        // The message id text is stored in AttachTitle.
                        AttachTitle = StripNulls(encoding.GetString(title_data, 0, title_data.Length));
                        cursor += datasize;
                        break;
                    }
                case ATT_FROM:
                    {
                        if (cursor.Remaining < datasize)
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        cursor += datasize;
                        break;
                    }
                case ATT_DATE_RECD:
                    {
                        if (cursor.Remaining < datasize)
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        // The buffer is at least the struct size, so PtrToStructure always has
                        // every field to read. When the attribute is shorter, the missing fields
                        // stay zero; when it is longer, bytes past the struct are ignored.
                        byte[] header_data = new byte[Math.Max(datasize, Marshal.SizeOf<CompressedRtfHeader>())];
                        System.Buffer.BlockCopy(cursor.Bytes, cursor.Position, header_data, 0, datasize);
                        // The bytes pass through unmanaged memory because PtrToStructure reads
                        // from a pointer; the block is freed once the struct has been read.
                        IntPtr pHeader = Marshal.AllocHGlobal(header_data.Length);
                        Marshal.Copy(header_data, 0, pHeader, header_data.Length);
                        RtfHeader = Marshal.PtrToStructure<CompressedRtfHeader>(pHeader);

                        // Remaining is lowered by one when positive; zero stays zero.
                        if (RtfHeader.Remaining > 0)
                            RtfHeader.Remaining--;
                        Marshal.FreeHGlobal(pHeader);

                        cursor += datasize;
                        break;
                    }
                case ATT_DATE_SENT:
                    {
                        if (cursor.Remaining < datasize)
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        // Same overlay as for ATT_DATE_RECD, into WrapperHeader.
                        byte[] wrapper_data = new byte[Math.Max(datasize, Marshal.SizeOf<CompressedRtfHeader>())];
                        System.Buffer.BlockCopy(cursor.Bytes, cursor.Position, wrapper_data, 0, datasize);
                        IntPtr pWrapper = Marshal.AllocHGlobal(wrapper_data.Length);
                        Marshal.Copy(wrapper_data, 0, pWrapper, wrapper_data.Length);
                        WrapperHeader = Marshal.PtrToStructure<CompressedRtfHeader>(pWrapper);
                        Marshal.FreeHGlobal(pWrapper);
                        if (WrapperHeader.Remaining > 0)
                            WrapperHeader.Remaining--;
                        // A zero Version leaves SubmitTime as it was. Otherwise the first six
                        // fields are taken as year, month, day, hour, minute and second, with the
                        // already-lowered Remaining as the hour: a stored 11 becomes hour 10.
                        // Out-of-range values make the DateTime constructor throw.
                        if (WrapperHeader.Version != 0)
                            SubmitTime = new DateTime(WrapperHeader.Version, WrapperHeader.Flags, WrapperHeader.Size, WrapperHeader.Remaining, WrapperHeader.Reserved1, WrapperHeader.Reserved2);

                        cursor += datasize;
                        break;
                    }
                case ATT_RECIP_TABLE:
                    {
                        if (cursor.Remaining < datasize)
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        // The table begins with a four-byte recipient count, followed by one MAPI
                        // property block per recipient.
                        byte[] count_data = new byte[4];
                        System.Buffer.BlockCopy(cursor.Bytes, cursor.Position, count_data, 0, count_data.Length);
                        int count = ReadInt32(count_data);
                        // A clone walks the recipient blocks so that the main cursor stays at the
                        // table start and afterwards moves by datasize alone.
                        BufferCursor recipients = cursor.Clone();
                        recipients += 4;
                        for (int i = 0; i < count; i++)
                        {
                            TnefConverter recipient = new TnefConverter();
                            recipient.ParseMapiProps(recipients);
                            // Moves the walker to where the converter's parse ended, so the next
                            // block starts right after this one.
                            recipients += recipient.CurrentOffset() - recipients.Position;
                            int recipientType = recipient.GetIntProperty(MapiPropertyId.RecipientType);
                            string name = recipient.GetStringProperty(MapiPropertyId.DisplayName, codePage);
                            string address = recipient.GetStringProperty(MapiPropertyId.EmailAddress, codePage);
                            // Recipient type 2 goes to Cc and 3 to Bcc; 1 or any other value lands
                            // in To.
                            switch (recipientType)
                            {
                                case 2:
                                    CcRecipients.Add(new MailRecipient(name, address));
                                    break;
                                case 3:
                                    BccRecipients.Add(new MailRecipient(name, address));
                                    break;
                                default:
                                    ToRecipients.Add(new MailRecipient(name, address));
                                    break;
                            }
                        }
                        cursor += datasize;
                        break;
                    }
                default:
                    {
                        /*
                         * All other attributes, data of unknown type
                         */
                        if (cursor.Remaining < datasize)
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        cursor += datasize;
                        break;
                    }
            }/*end switch*/

            // 2 bytes: Checksum of attribute

            if (cursor.Remaining >= 2)
                cursor += 2;
            else
                cursor += cursor.Remaining;
            // Null is returned in every case; callers use the method only for its effects on the
            // cursor and fields.
            return null;
        }

        /// <summary>
        /// Reads one attachment-level attribute. ATT_ATTACH_REND_DATA opens a new
        /// currentAttachment, ATT_ATTACH_TITLE and ATT_ATTACH_DATA fill it, and ATT_ATTACHMENT
        /// applies its MAPI properties and queues it. Each handled case reads its own length,
        /// checks it against the remaining bytes, then skips the data plus a two-byte checksum. Any
        /// other id is passed on to ReadMessageAttribute.
        /// </summary>
        private MailAttachment ReadAttachmentAttribute()
        {
            byte[] buffer = new byte[4];
            if (!ReadBytes(buffer, 4))
            {
                throw new Exception("Failed to parse TNEF data.");
            }
            int type = ReadInt32(buffer);
            int len = 0;
            // Masked to 16 bits, as in ReadMessageAttribute.
            type = 0x0000ffff & type;

            switch (type)
            {
                case ATT_ATTACHMENT:
                    {
                        if (!ReadBytes(buffer, 4))
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        len = ReadInt32(buffer);
                        if (len < 0 || cursor.Remaining < len)
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        // A property block with no open attachment is skipped, since there is
                        // nothing to apply it to.
                        if (currentAttachment != null)
                        {
                            TnefConverter props = new TnefConverter();
                            // The attachment's own block is parsed into a separate converter, so
                            // its values stay apart from the message properties in Properties.
                            props.ParseMapiProps(cursor);
                            int attachMethod = props.GetIntProperty(MapiPropertyId.AttachMethod);
                            string attachContentId = props.GetStringProperty(MapiPropertyId.AttachContentId, codePage);
                            byte[] attachData = props.GetBytesProperty(MapiPropertyId.AttachDataBin);
                            // Name lookup order is display name, then short file name, then long
                            // file name; the first non-empty one wins.
                            string displayName = props.GetStringProperty(MapiPropertyId.DisplayName, codePage);
                            if (displayName.Length == 0)
                                displayName = props.GetStringProperty(MapiPropertyId.AttachFilename, codePage);
                            if (displayName.Length == 0)
                                displayName = props.GetStringProperty(MapiPropertyId.AttachLongFilename, codePage);

                            if (displayName.Length > 0)
                            {
                                // Only methods 1 and 4 rename the part. The name is RFC 2047
                                // encoded as UTF-8 and appended to the existing Content-Type.
                                if (attachMethod == 4 || attachMethod == 1)
                                {
                                    //filename need be encoded to avoid big5 got lost.
                                    string currentType = currentAttachment.ContentType;
                                    currentAttachment.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"",
                                        currentType, ClientNative.EncodeRfc2047(displayName, "utf-8", TransferEncoding.EncodingAuto)));
                                    currentAttachment.fileName = displayName;
                                }
                            }

                            if (attachContentId.Length > 0)
                            {
                                // The content id is wrapped in angle brackets for the header and
                                // kept bare on the attachment.
                                currentAttachment.Headers.Add("Content-ID", string.Format("<{0}>", attachContentId));
                                currentAttachment.contentId = attachContentId;
                            }

                            // Method 5 with data is relabelled application/ms-tnef and named after
                            // the display name, or Untitled Attachment when there is none.
                            if (attachMethod == 5 && attachData != null)
                            {
                                string embeddedName = displayName;
                                if (embeddedName.Length == 0)
                                    embeddedName = "Untitled Attachment";
                                currentAttachment.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"",
                                    "application/ms-tnef", ClientNative.EncodeRfc2047(embeddedName, "utf-8", TransferEncoding.EncodingAuto)));
                                if (currentAttachment.Name.Length == 0)
                                    currentAttachment.fileName = "Untitled Attachment";
                            }

                            // Data from the property block replaces any bytes set earlier by
                            // ATT_ATTACH_DATA.
                            if (attachData != null)
                            {
                                currentAttachment.rawData = attachData;
                                currentAttachment.dataOffset = 0;
                                currentAttachment.dataLength = attachData.Length;
                            }

                            // An attachment with no data at all gets a lone CRLF, so it is never
                            // queued with null data.
                            if (currentAttachment.rawData == null)
                            {
                                currentAttachment.rawData = new byte[2];
                                currentAttachment.rawData[0] = 13;
                                currentAttachment.rawData[1] = 10;
                                currentAttachment.dataOffset = 0;
                                currentAttachment.dataLength = 2;
                            }

                            // Queuing and clearing here closes the attachment, so title or data
                            // attributes that follow without a new ATT_ATTACH_REND_DATA are
                            // ignored.
                            attachments.Add(currentAttachment);
                            currentAttachment = null;
                        }
                        cursor += len;
                        cursor += 2;
                        break;
                    }
                case ATT_ATTACH_TITLE:
                    {
                        if (!ReadBytes(buffer, 4))
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        len = ReadInt32(buffer);
                        if (len < 0 || cursor.Remaining < len)
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        // The last byte of the title is dropped and NULs are stripped. A length of
                        // 9 holding eight characters and a NUL yields those eight characters, and
                        // a length of 0 yields an empty name.
                        byte[] attach_data = new byte[Math.Max(len - 1, 0)];
                        System.Buffer.BlockCopy(cursor.Bytes, cursor.Position, attach_data, 0, attach_data.Length);
                        attachFileName = encoding.GetString(attach_data, 0, attach_data.Length);
                        attachFileName = StripNulls(attachFileName);

                        if (currentAttachment != null)
                        {
                            // Only an open attachment gets this header. Its type is looked up from
                            // the file name, and the name is RFC 2047 encoded in the charset of
                            // the current code page.
                            currentAttachment.Headers.Add(String.Format("Content-Type:{0};\r\n\tname=\"{1}\"",
                                ClientNative.GetMimeType(attachFileName), ClientNative.EncodeRfc2047(attachFileName, ClientNative.GetCharsetName(codePage), TransferEncoding.EncodingAuto)));
                            currentAttachment.trimLineBreaks = true;
                        }

                        cursor += len;
                        cursor += 2;
                        break;
                    }
                case ATT_ATTACH_REND_DATA:
                    {
                        if (!ReadBytes(buffer, 4))
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        len = ReadInt32(buffer);
                        if (len < 0 || cursor.Remaining < len)
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }

                        // Rendering data marks the start of a new attachment, and its bytes are
                        // skipped. An earlier attachment not yet closed by ATT_ATTACHMENT is
                        // replaced here and never reaches the list.
                        currentAttachment = new MailAttachment();
                        currentAttachment.trimLineBreaks = true;
                        cursor += len;
                        cursor += 2;
                        break;
                    }
                case ATT_ATTACH_DATA:
                    {
                        if (!ReadBytes(buffer, 4))
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        len = ReadInt32(buffer);
                        if (len < 0 || cursor.Remaining < len)
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                        if (currentAttachment != null)
                        {
                            // Copied out so the part holds its own bytes, separate from the input
                            // buffer.
                            byte[] data_data = new byte[len];
                            System.Buffer.BlockCopy(cursor.Bytes, cursor.Position, data_data, 0, data_data.Length);
                            currentAttachment.rawData = data_data;
                            currentAttachment.dataOffset = 0;
                            currentAttachment.dataLength = currentAttachment.rawData.Length;
                        }

                        cursor += len;
                        cursor += 2;
                        break;
                    }
                default:
                    {
                        // Unknown ids rewind over the four id bytes, so ReadMessageAttribute can
                        // read the id and length itself and handle or skip the attribute.
                        cursor += -4;
                        ReadMessageAttribute();
                        break;
                    }
            }//end switch
            return null;
        }

        #endregion
        /// <summary>
        /// Fills CalendarData for meeting message classes. It first ensures AttendeeLines and,
        /// except for replies, an ORGANIZER line from the sender fields, so it must follow
        /// ParseTnef, which sets SenderName and SenderAddress. Other classes leave CalendarData as
        /// it was.
        /// </summary>
        public void BuildCalendar()
        {
            // Called for its effect of filling AttendeeLines, which is passed on below.
            string method = BuildAttendeeLines();
            // For replies the sender already appears as the attendee, so no organizer line is
            // made. An OrganizerLine set beforehand is kept.
            if (OrganizerLine.Length == 0 && string.Compare(GetMessageAction(), "reply", StringComparison.OrdinalIgnoreCase) != 0)
                OrganizerLine = String.Format("ORGANIZER;CN={0}:MAILTO:{1}", SenderName, SenderAddress);
            // Classes with either of these two prefixes count as meetings.
            if (string.Compare(MessageClass, 0, "IPM.Microsoft Schedule.", 0, "IPM.Microsoft Schedule.".Length, StringComparison.OrdinalIgnoreCase) == 0
                ||
                string.Compare(MessageClass, 0, "IPM.Schedule.Meeting", 0, "IPM.Schedule.Meeting".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                // The METHOD line, ended by CRLF, is handed to Properties.BuildCalendar together
                // with the subject, organizer and attendees, plus the code page for its string
                // lookups.
                string icsMethod = "METHOD:" + GetMessageAction();
                icsMethod += "\r\n";

                CalendarData = Properties.BuildCalendar(codePage, icsMethod, Subject, OrganizerLine, AttendeeLines);
            }
        }

        /// <summary>
        /// Writes a vCard 2.1 from Properties, with strings read as UTF-8. Single fields go through
        /// AppendCardField, which writes a line even when the value is empty. ORG, NOTE, the
        /// addresses, the e-mails and the dates are written only when present. A null notes
        /// argument throws on TrimEnd.
        /// </summary>
        public string BuildVCard(string notes)
        {
            StringBuilder card = new StringBuilder();
            card.Append("BEGIN:VCARD\r\n");
            card.Append("VERSION:2.1\r\n");

            // FN falls back to the company name and is left out when both are empty.
            string value = Properties.GetStringProperty(MapiPropertyId.DisplayName, UTF8_CODE_PAGE);
            if (value.Length == 0)
                value = Properties.GetStringProperty(MapiPropertyId.CompanyName, UTF8_CODE_PAGE);
            if (value.Length > 0)
                card.AppendFormat("FN;CHARSET=utf-8:{0}\r\n", value);

            AppendCardField(card, "NICKNAME;CHARSET=utf-8", MapiPropertyId.Nickname);
            AppendCardField(card, "X-EVOLUTION-SPOUSE;CHARSET=utf-8", MapiPropertyId.SpouseName);
            AppendCardField(card, "X-EVOLUTION-MANAGER;CHARSET=utf-8", MapiPropertyId.ManagerName);
            AppendCardField(card, "X-EVOLUTION-ASSISTANT;CHARSET=utf-8", MapiPropertyId.Assistant);

            value = Properties.GetStringProperty(MapiPropertyId.CompanyName, UTF8_CODE_PAGE);
            if (value.Length > 0)
            {
                // The department, when present, follows the company as the second ORG component.
                card.AppendFormat("ORG;CHARSET=utf-8:{0}", value);
                value = Properties.GetStringProperty(MapiPropertyId.DepartmentName, UTF8_CODE_PAGE);
                if (value.Length > 0)
                    card.AppendFormat(";{0}", value);
                card.Append("\r\n");
            }

            AppendCardField(card, "X-EVOLUTION-OFFICE;CHARSET=utf-8", MapiPropertyId.OfficeLocation);
            AppendCardField(card, "TITLE;CHARSET=utf-8", MapiPropertyId.Title);
            AppendCardField(card, "ROLE;CHARSET=utf-8", MapiPropertyId.Profession);

            // Trailing CR and LF are trimmed; if nothing is left, no NOTE line is written.
            string note = notes.TrimEnd("\r\n".ToCharArray());
            if (note.Length > 0)
            {
                // The value opens with an encoded CRLF and a soft line break, and the encoded note
                // continues on a folded line that starts with a space.
                card.Append("NOTE;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:=0D=0A=\r\n ");
                card.Append(ClientNative.EncodeQuotedPrintable(note));
                card.Append("\r\n");
            }

            // Each address is written only if any of its six properties exists, in the order post
            // office box, street, city, state, postal code, country.
            AppendCardAddress(card, "WORK", new MapiPropertyId[] {
                MapiPropertyId.PostOfficeBox, MapiPropertyId.StreetAddress, MapiPropertyId.Locality,
                MapiPropertyId.StateOrProvince, MapiPropertyId.PostalCode, MapiPropertyId.Country });
            AppendCardAddress(card, "HOME", new MapiPropertyId[] {
                MapiPropertyId.HomeAddressPostOfficeBox, MapiPropertyId.HomeAddressStreet, MapiPropertyId.HomeAddressCity,
                MapiPropertyId.HomeAddressStateOrProvince, MapiPropertyId.HomeAddressPostalCode, MapiPropertyId.HomeAddressCountry });
            AppendCardAddress(card, "OTHER", new MapiPropertyId[] {
                MapiPropertyId.OtherAddressPostOfficeBox, MapiPropertyId.OtherAddressStreet, MapiPropertyId.OtherAddressCity,
                MapiPropertyId.OtherAddressStateOrProvince, MapiPropertyId.OtherAddressPostalCode, MapiPropertyId.OtherAddressCountry });

            // A telephone line is written for every listed property, empty or not; two properties
            // share TEL;WORK;VOICE.
            AppendCardField(card, "TEL;X-EVOLUTION-CALLBACK", MapiPropertyId.CallbackTelephoneNumber);
            AppendCardField(card, "TEL;PREF", MapiPropertyId.PrimaryTelephoneNumber);
            AppendCardField(card, "TEL;CELL", MapiPropertyId.MobileTelephoneNumber);
            AppendCardField(card, "TEL;X-EVOLUTION-RADIO", MapiPropertyId.RadioTelephoneNumber);
            AppendCardField(card, "TEL;CAR", MapiPropertyId.CarTelephoneNumber);
            AppendCardField(card, "TEL;VOICE", MapiPropertyId.OtherTelephoneNumber);
            AppendCardField(card, "TEL;PAGER", MapiPropertyId.PagerTelephoneNumber);
            AppendCardField(card, "TEL;X-EVOLUTION-TELEX", MapiPropertyId.TelexNumber);
            AppendCardField(card, "TEL;ISDN", MapiPropertyId.IsdnNumber);
            AppendCardField(card, "TEL;HOME", MapiPropertyId.Home2TelephoneNumber);
            AppendCardField(card, "TEL;X-EVOLUTION-TTYTDD", MapiPropertyId.TtytddPhoneNumber);
            AppendCardField(card, "TEL;HOME;VOICE", MapiPropertyId.HomeTelephoneNumber);
            AppendCardField(card, "TEL;X-EVOLUTION-ASSISTANT", MapiPropertyId.AssistantTelephoneNumber);
            AppendCardField(card, "TEL;WORK", MapiPropertyId.CompanyMainPhoneNumber);
            AppendCardField(card, "TEL;WORK;VOICE", MapiPropertyId.BusinessTelephoneNumber);
            AppendCardField(card, "TEL;WORK;VOICE", MapiPropertyId.Business2TelephoneNumber);
            AppendCardField(card, "TEL;PREF;FAX", MapiPropertyId.PrimaryFaxNumber);
            AppendCardField(card, "TEL;WORK;FAX", MapiPropertyId.BusinessFaxNumber);
            AppendCardField(card, "TEL;HOME;FAX", MapiPropertyId.HomeFaxNumber);

            // Each EMAIL line uses the first non-empty candidate; the first slot also falls back
            // to Email1DisplayName.
            AppendCardEmail(card, MapiPropertyId.Email1Address, MapiPropertyId.Email1OriginalDisplayName, MapiPropertyId.Email1DisplayName);
            AppendCardEmail(card, MapiPropertyId.Email2Address, MapiPropertyId.Email2OriginalDisplayName);
            AppendCardEmail(card, MapiPropertyId.Email3Address, MapiPropertyId.Email3OriginalDisplayName);

            AppendCardField(card, "URL", MapiPropertyId.BusinessHomePage);
            AppendCardField(card, "FBURL", MapiPropertyId.FreeBusyLocation);

            AppendCardDate(card, "BDAY", MapiPropertyId.Birthday);
            AppendCardDate(card, "X-EVOLUTION-ANNIVERSARY", MapiPropertyId.WeddingAnniversary);

            card.Append("END:VCARD\r\n");
            return card.ToString();
        }

        /// <summary>
        /// Writes the name, a colon and the UTF-8 string value, with no check for an empty value.
        /// </summary>
        private void AppendCardField(StringBuilder card, string name, MapiPropertyId id)
        {
            card.AppendFormat("{0}:{1}\r\n", name, Properties.GetStringProperty(id, UTF8_CODE_PAGE));
        }

        /// <summary>
        /// Presence is judged by a non-null raw property, then each part is written
        /// quoted-printable. The separators leave the second component empty, so parts A to F give
        /// A;;B;C;D;E;F, and an empty value leaves its component empty.
        /// </summary>
        private void AppendCardAddress(StringBuilder card, string kind, MapiPropertyId[] parts)
        {
            bool present = false;
            foreach (MapiPropertyId id in parts)
            {
                if (Properties.GetBytesProperty(id) != null)
                    present = true;
            }
            if (!present)
                return;

            card.Append("ADR;" + kind + ";CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");
            for (int i = 0; i < parts.Length; i++)
            {
                if (i == 1)
                    card.Append(";;");
                else if (i > 1)
                    card.Append(";");
                string value = Properties.GetStringProperty(parts[i], UTF8_CODE_PAGE);
                if (value.Length > 0)
                    card.Append(ClientNative.EncodeQuotedPrintable(value));
            }
            card.Append("\r\n");
        }

        /// <summary>
        /// Writes one EMAIL line for the first candidate with a non-empty value and stops; nothing
        /// is written when all are empty.
        /// </summary>
        private void AppendCardEmail(StringBuilder card, params MapiPropertyId[] candidates)
        {
            foreach (MapiPropertyId id in candidates)
            {
                string value = Properties.GetStringProperty(id, UTF8_CODE_PAGE);
                if (value.Length > 0)
                {
                    card.AppendFormat("EMAIL:{0}\r\n", value);
                    return;
                }
            }
        }

        /// <summary>
        /// Reads a FILETIME from the property; zero means absent and writes nothing. The line joins
        /// the year, two-digit month and two-digit day with hyphens, so month 3 and day 7 print as
        /// 03 and 07. A value that FromFileTimeUtc rejects is caught and the line is skipped.
        /// </summary>
        private void AppendCardDate(StringBuilder card, string name, MapiPropertyId id)
        {
            long fileTime = Properties.GetTimestampValue(id);
            if (fileTime == 0)
                return;
            try
            {
                DateTime date = DateTime.FromFileTimeUtc(fileTime);
                card.AppendFormat("{0}:{1}-{2}-{3}\r\n", name, date.Year, date.Month.ToString("d2"), date.Day.ToString("d2"));
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Parses one TNEF buffer and returns the parts built from it. After the signature and the
        /// two-byte key, it reads attributes until the data ends or a byte other than a level
        /// marker appears. It then adds a read-receipt text and the RTF and HTML bodies, fills the
        /// sender and subject fields, and rewrites every part for S/MIME classes. A missing
        /// signature or key throws, as do malformed attributes.
        /// </summary>
        public MailAttachment[] ParseTnef(byte[] buffer, bool bEncodeParts)
        {
            encodeParts = bEncodeParts;
            bodyIndex = 0;
            // Only the attachment list and bodyIndex are reset here; the recipient lists and the
            // other fields keep values from any earlier parse.
            attachments.Clear();

            // BufferCursor's conversion from a byte array starts the shared cursor used by every
            // reader below.
            cursor = (BufferCursor)buffer;
            if (!FindSignature())
            {
                throw new Exception("Failed to find the TNEF signature.");
            }
            byte[] buf = new byte[4];
            // The two bytes after the signature are the key; fewer than two bytes left throws.
            if (!ReadBytes(buf, 2))
            {
                throw new Exception("Failed to get the TNEF key.");
            }

            int key = ReadInt16(buf);

            bool bStop = false;
            do
            {
                // Running out of data before a level byte ends parsing normally.
                if (!ReadBytes(buf, 1))
                {
                    //no more data
                    break;
                }

                int flag = buf[0];
                switch (flag)
                {
                    case LVL_MESSAGE:
                        {
                            ReadMessageAttribute();
                            break;
                        }
                    case LVL_ATTACHMENT:
                        {
                            ReadAttachmentAttribute();
                            break;
                        }
                    default:
                        {
                            // Any byte other than 1 or 2 stops the loop, and the rest of the
                            // buffer is left unread.
                            bStop = true;
                            break;
                        }
                }/*end switch*/
            }
            while (!bStop);

            // Only an exact read-receipt class gets a generated UTF-8 text part listing To, Cc,
            // the original subject and SubmitTime in local time.
            if (string.Compare(MessageClass, "IPM.Microsoft Mail.Read Receipt", StringComparison.OrdinalIgnoreCase) == 0)
            {
                MailAttachment attachmentMimePart = null;
                attachmentMimePart = new MailAttachment();
                attachmentMimePart.Headers.Add("Content-Type: text/plain; charset=\"utf-8\";\r\n\tname=\"read receipt.txt\"");
                string s = "Your message\r\n\r\n";
                if (ToList.Length > 0)
                {
                    s += "\tTo: " + ToList;
                    s += "\r\n";
                }

                if (CcList.Length > 0)
                {
                    s += "\tCc: " + CcList;
                    s += "\r\n";
                }

                s += "\tSubject: " + OriginalSubject;
                s += "\r\n\r\nwas read on " + SubmitTime.ToLocalTime().ToString();

                byte[] bytes = Encoding.UTF8.GetBytes(s);
                attachmentMimePart.rawData = bytes;
                attachmentMimePart.dataOffset = 0;
                attachmentMimePart.dataLength = attachmentMimePart.rawData.Length;
                attachmentMimePart.trimLineBreaks = true;

                attachments.Add(attachmentMimePart);
            }

            if (encodeParts)
            {
                // When encodeParts is set, the decompressed RTF body and the HTML body each become
                // a part, in that order, if Properties has them.
                byte[] bodyBinData = Properties.GetDecompressedRtf();
                if (bodyBinData != null)
                {
                    MailAttachment attachmentMimePart = new MailAttachment();
                    string filename1 = String.Format("BODY{0}.RTF", bodyIndex.ToString("d3"));

                    attachmentMimePart.trimLineBreaks = true;
                    attachmentMimePart.Headers.Add(String.Format("Content-Type:application/rtf;\r\n\tcharset={0};\r\n\tname=\"{1}\"",
                        "utf-8", filename1));
                    attachmentMimePart.dataOffset = 0;
                    attachmentMimePart.dataLength = bodyBinData.Length;

                    attachmentMimePart.rawData = new byte[bodyBinData.Length];

                    // Copied so the part does not share the array returned by the converter.
                    System.Buffer.BlockCopy(bodyBinData, 0, attachmentMimePart.rawData, 0, bodyBinData.Length);

                    attachments.Add(attachmentMimePart);
                }

                byte[] bodyHtmlBinData = Properties.GetHtmlBody();
                if (bodyHtmlBinData != null)
                {
                    MailAttachment attachmentMimePart = new MailAttachment();
                    string filename2 = String.Format("BODY{0}.HTM", bodyIndex.ToString("d3"));
                    attachmentMimePart.trimLineBreaks = true;
                    string htmlText = "";
                    // Only the first 2048 bytes are decoded for the charset search, so a meta tag
                    // beyond that is not seen; when none is found, the code page's charset is
                    // used.
                    if (bodyHtmlBinData.Length < 2048)
                        htmlText = Encoding.UTF8.GetString(bodyHtmlBinData, 0, bodyHtmlBinData.Length);
                    else //does not scan entire html.
                        htmlText = Encoding.UTF8.GetString(bodyHtmlBinData, 0, 2048);

                    string charset = GetHtmlCharset(htmlText);
                    if (charset.Length == 0)
                        charset = ClientNative.GetCharsetName(codePage);
                    attachmentMimePart.Headers.Add(String.Format(
                        "Content-Type:text/html;\r\n\tcharset={0};\r\n\tname=\"{1}\"", charset
                        , filename2));
                    attachmentMimePart.dataOffset = 0;
                    attachmentMimePart.dataLength = bodyHtmlBinData.Length;

                    attachmentMimePart.rawData = new byte[bodyHtmlBinData.Length];
                    System.Buffer.BlockCopy(bodyHtmlBinData, 0, attachmentMimePart.rawData, 0, bodyHtmlBinData.Length);
                    attachments.Add(attachmentMimePart);
                }
            }

            //read basic information and fill it into mail
            SenderName = Properties.GetStringProperty(MapiPropertyId.SenderName, codePage);
            // Sender and subject are read after the attribute loop, so they reflect the final
            // Properties; BuildAttendeeLines and BuildCalendar use these values. Subject falls
            // back to the conversation topic.
            SenderAddress = Properties.GetStringProperty(MapiPropertyId.SenderEmailAddress, codePage);
            Subject = Properties.GetStringProperty(MapiPropertyId.Subject, codePage);
            if (Subject.Length == 0)
                Subject = Properties.GetStringProperty(MapiPropertyId.ConversationTopic, codePage);
            // The MAPI message class and content type decide the S/MIME rewrite below.
            mapiMessageClass = Properties.GetStringProperty(MapiPropertyId.MessageClass, codePage);
            contentType = Properties.GetStringProperty(MapiPropertyId.ContentType, codePage);

            //Pre-processing of TNEF Message
            int iUBound1 = attachments.Count;
            // The list is copied into an array of the same size, and each part is adjusted as it
            // is copied.
            MailAttachment[] result = new MailAttachment[iUBound1];
            int iUBound = attachments.Count;
            int i = 0;

            for (; i < iUBound; i++)
            {
                result[i] = attachments[i];
                MailAttachment atta = result[i];

                // For a multipart-signed class, every part is relabelled message/rfc822 with the
                // name smimemapi.eml, and its bytes are kept.
                if (string.Compare(mapiMessageClass, "IPM.Note.SMIME.MultipartSigned", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    atta.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", "message/rfc822",
                    ClientNative.EncodeRfc2047("smimemapi.eml", "utf-8", TransferEncoding.EncodingAuto)));
                    atta.fileName = "smimemapi.eml";

                }
                else if (contentType.IndexOf("signed-data") != -1)
                {
                    // A signed-data content type turns each part into a small message: MIME
                    // headers for an smime.p7m attachment, followed by the part's bytes wrapped as
                    // they are into 76-column lines under a base64 transfer-encoding header.
                    atta.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", "message/rfc822",
                           ClientNative.EncodeRfc2047("smimemapi.eml", "utf-8", TransferEncoding.EncodingAuto)));

                    string s = "MIME-Version: 1.0;\r\nContent-Type: application/pkcs7-mime; smime-type=signed-data;\r\n\tname=\"smime.p7m\"\r\n";
                    s += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";
                    s += "Content-Transfer-Encoding: base64\r\n\r\n";
                    byte[] mimeHeaders = Encoding.UTF8.GetBytes(s);

                    byte[] bodybytes = ClientNative.WrapLines(atta.rawData, 76, "\r\n");
                    // The new array holds the headers and then the wrapped body, and dataLength
                    // covers both.
                    atta.rawData = new byte[mimeHeaders.Length + bodybytes.Length];
                    atta.dataLength = mimeHeaders.Length + bodybytes.Length;

                    System.Buffer.BlockCopy(mimeHeaders, 0, atta.rawData, 0, mimeHeaders.Length);
                    System.Buffer.BlockCopy(bodybytes, 0, atta.rawData, mimeHeaders.Length, bodybytes.Length);
                    atta.fileName = "smimemapi.eml";

                }
                else if (contentType.IndexOf("enveloped-data") != -1)
                {
                    // Same rewrite for enveloped-data, with that smime-type in the header.
                    atta.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", "message/rfc822",
                        ClientNative.EncodeRfc2047("smimemapi.eml", "utf-8", TransferEncoding.EncodingAuto)));

                    string s = "MIME-Version: 1.0;\r\nContent-Type: application/pkcs7-mime; smime-type=enveloped-data;\r\n\tname=\"smime.p7m\"\r\n";
                    s += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";
                    s += "Content-Transfer-Encoding: base64\r\n\r\n";
                    byte[] mimeHeaders = Encoding.UTF8.GetBytes(s);

                    byte[] bodybytes = ClientNative.WrapLines(atta.rawData, 76, "\r\n");
                    atta.rawData = new byte[mimeHeaders.Length + bodybytes.Length];
                    atta.dataLength = mimeHeaders.Length + bodybytes.Length;

                    System.Buffer.BlockCopy(mimeHeaders, 0, atta.rawData, 0, mimeHeaders.Length);
                    System.Buffer.BlockCopy(bodybytes, 0, atta.rawData, mimeHeaders.Length, bodybytes.Length);
                    atta.fileName = "smimemapi.eml";

                }
            }

            return result;
        }
        /// <summary>
        /// Checks four-byte windows at offsets 0, 4, 8 and so on, never at the offsets between
        /// them. On a match, the cursor is left just past the signature and true is returned. A
        /// buffer with no aligned match, or shorter than four bytes, returns false.
        /// </summary>
        private bool FindSignature()
        {
            byte[] buf = new byte[4];
            while (cursor.Remaining >= 4)
            {
                /* 4 bytes, must be 223E9F78 */
                byte[] src = cursor.Bytes;
                int srcIndex = cursor.Position;
                byte[] dest = buf;
                int destIndex = 0;
                int len = 4;
                System.Buffer.BlockCopy(src, srcIndex, dest, destIndex, len);

                if (ReadInt32(buf) == TNEF_SIGNATURE)
                {
                    //There is signature, TNEF Info at the front
                    /* Move forward. */
                    cursor += 4;
                    return true;
                }
                else
                {
                    /* Move forward. */
                    cursor += 4;
                }
            }

            return false;
        }

        /// <summary>
        /// Seven 16-bit fields in declaration order, 14 bytes, onto which ReadMessageAttribute
        /// copies raw attribute bytes. ATT_DATE_SENT treats the first six as year, month, day,
        /// hour, minute and second.
        /// </summary>
        public struct CompressedRtfHeader
        {
            public short Version;
            public short Flags;
            public short Size;
            public short Remaining;
            public short Reserved1;
            public short Reserved2;
            public short Checksum;
        }
    }
}
