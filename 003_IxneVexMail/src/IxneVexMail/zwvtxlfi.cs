/*
 * Parses a TNEF byte stream into a list of Attachment objects and message fields, and renders
 * parts of the parsed data as iCalendar lines and a vCard. zspdrqrd is the entry point. It scans
 * for the signature, then reads one level byte per attribute and passes message-level attributes
 * to ParseMessageAttribute and attachment-level ones to ParseAttachmentAttribute, both of which
 * advance the shared m_buffer cursor. Message attributes fill the string fields, the date structs,
 * the recipient lists and the property set zjghcbcx, while attachment attributes build
 * m_currentAttachment and move it into m_attachments once it is complete. After the loop, zspdrqrd
 * adds synthesized read-receipt and body parts, copies sender fields out of zjghcbcx and rewrites
 * parts for S/MIME messages. zspdrqqx, zspdrqrb and zspdrqrc read fields that zspdrqrd fills, so
 * they only give useful results after it has run.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text.RegularExpressions;

namespace IxneVexMail
{       
    /// <summary>
    /// All parse state lives in instance fields that serve as both working state and results, so
    /// one instance handles one stream at a time.
    /// </summary>
    internal class zwvtxlfi
    {
        /// <summary>
        /// Decodes a little-endian 32-bit value from the first four bytes of buffer, so {0x78,
        /// 0x56, 0x34, 0x12} gives 0x12345678. Only indexes 0 to 3 are read, whatever the array
        /// length.
        /// </summary>
        private static int ReadInt32(byte[] buffer)
        {
            return buffer[0] | (buffer[1] << 8) | (buffer[2] << 16) | (buffer[3] << 24);
        }

        /// <summary>
        /// Returns value with every U+0000 character dropped and all other characters kept in
        /// order, so "Note\0" becomes "Note". Decoded attribute bytes pass through it so that null
        /// characters do not end up in the stored strings.
        /// </summary>
        private static string RemoveNullChars(string value)
        {
            int length = value.Length;
            int index = 0;
            StringBuilder result = new StringBuilder();

            while (index < length)
            {
                if (value[index] != 0)
                    result.Append(value[index]);
                index++;
            }

            return result.ToString();
        }

        /// <summary>
        /// Little-endian 16-bit read: {0x34, 0x12} gives 0x1234, and the cast to short makes values
        /// from 0x8000 upward negative.
        /// </summary>
        private static short ReadInt16(byte[] buffer)
        {
            return (short)(buffer[0] | (buffer[1] << 8));
        }

        //Try to read buffer with the specified length
        private bool ReadBytes(byte[] buffer, int length)
        {            
            // zoqrimnl is checked against length before anything is copied. On failure nothing is
            // copied and m_buffer does not move, so a false result leaves the cursor where it was.
            // For example, with zoqrimnl at 3 and length 4 the method returns false.
            if (m_buffer.zoqrimnl < length)
                return false;
            Buffer.BlockCopy(m_buffer.zoqrimnd, m_buffer.zoqrimni, buffer, 0, length);
            // Adding length to m_buffer puts the next read after the copied bytes, and every
            // successful read below depends on this step.
            m_buffer += length;
            return true;
        }        
 
        /// <summary>
        /// Looks for a charset named inside a meta tag of HTML text and returns it, or an empty
        /// string.
        /// </summary>
        private static string FindHtmlCharset(string html)
        {
            string charset = "";
            try
            {
                // The match is case-insensitive. After "charset" it allows optional spaces, tabs
                // and quotes, then captures up to the next space, quote, angle bracket or line
                // break. For example, content="text/html; charset=iso-8859-1" captures iso-8859-1,
                // and <meta charset="utf-8"> captures utf-8.
                Regex regex = new Regex( "<meta[^>]*charset[ \t]*=[ \t\"]*([^<> \r\n\"]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if ( regex.IsMatch( html ) )
                    charset = regex.Match( html ).Groups[1].Value;
            }
            catch
            {

            }
            // An empty string comes back when no meta tag names a charset or when the regex
            // throws, and the caller then falls back to a name derived from the code page.
            return charset;
        }
     
        /// <summary>
        /// Seven consecutive 16-bit fields that Marshal.PtrToStructure fills directly from
        /// attribute bytes, so their declaration order is their byte order in the attribute. They
        /// total 14 bytes, which is the minimum length the date cases check for. When the sent date
        /// is built, the first six fields are passed in order as DateTime's year, month, day, hour,
        /// minute and second.
        /// </summary>
        public struct zapvjbrj
        {
            public short zbhfyiin;

            public short zbhfyiio;

            public short zbhfyiip;

            public short zbhfyiiq;
            
            public short zbhfyiir;
        
            public short zbhfyiis;

            public short zbhfyiit;
        }

        /// <summary>
        /// FindSignature compares this four-byte value against little-endian reads taken in 4-byte
        /// steps.
        /// </summary>
        private const int TnefSignature = 0x223e9f78;

        /// <summary>
        /// zspdrqrd dispatches on these level byte values, and any other level byte ends parsing.
        /// </summary>
        private const int LevelMessage = 0x01;

        private const int LevelAttachment = 0x02;

        private const int PropTypeUnspecified = 0x00;

        private const int PropTypeNull = 0x01;

        private const int PropTypeShort = 0x02;

        private const int PropTypeLong = 0x03;

        private const int PropTypeFloat = 0x04;

        private const int PropTypeDouble = 0x05;

        private const int PropTypeCurrency = 0x06;

        private const int PropTypeAppTime = 0x07;        

        private const int PropTypeError = 0x0a;

        private const int PropTypeBoolean = 0x0b;

        private const int PropTypeObject = 0x0d;        

        private const int PropTypeLongLong = 0x14;

        private const int PropTypeString8 = 0x1e;

        private const int PropTypeUnicode = 0x1f;

        private const int PropTypeSysTime = 0x40;

        private const int PropTypeClsid = 0x48;

        private const int PropTypeBinary = 0x0102;

        private const int PropRtfCompressed = 0x1009;

        private const int PropBodyHtml = 0x1013;

        private const int PropBody = 0x1000;

        private const int PropDisplayName = 0x3001;

        private const int PropAttachX400Parameters = 0x3700;

        private const int PropAttachDataBinary = 0x3701;

        private const int PropAttachEncoding = 0x3702;

        private const int PropAttachExtension = 0x3703;

        private const int PropAttachFilename = 0x3704;

        private const int PropAttachMethod = 0x3705;

        private const int PropAttachLongFilename = 0x3707;

        private const int PropAttachContentId = 0x3712;
        
        private const int AtpTriples = 0x00;

        private const int AtpString = 0x01;

        private const int AtpText = 0x02;

        private const int AtpDate = 0x03;

        private const int AtpShort = 0x04;

        private const int AtpLong = 0x05;

        private const int AtpByte = 0x06;

        private const int AtpWord = 0x07;

        private const int AtpDword = 0x08;

        private const int AtpMax = 0x09;

        private const int ValueKind0 = 0x00;

        private const int ValueKind1 = 0x01;

        private const int ValueKind2 = 0x02;

        private const int ValueKind6 = 0x06;

        private const int ValueKind7 = 0x07;

        private const int ValueKind8 = 0x08;

        private const int ValueKind9 = 0x09;        
    
        /// <summary>
        /// The parsers switch on these attribute ids. Each one fits in 16 bits, matching the 0xffff
        /// mask applied to the id read from the stream.
        /// </summary>
        private const int AttFrom = 0x08000;

        private const int AttSubject = 0x08004;

        private const int AttDateSent = 0x08005;        

        private const int AttDateReceived = 0x08006;

        private const int AttMessageStatus = 0x08007;

        private const int AttMessageClass = 0x08008;

        private const int AttMessageId = 0x08009;

        private const int AttParentId = 0x0800A;

        private const int AttConversationId = 0x0800B;

        private const int AttBody = 0x0800C;

        private const int AttPriority = 0x0800D;

        private const int AttAttachData = 0x0800F;

        private const int AttAttachTitle = 0x08010;

        private const int AttAttachMetaFile = 0x08011;

        private const int AttAttachCreateDate = 0x08012;

        private const int AttAttachModifyDate = 0x08013;

        private const int AttDateModified = 0x08020;
        
        private const int AttAttachTransportFilename = 0x09001;

        private const int AttAttachRendData = 0x09002;

        private const int AttMapiProps = 0x09003;

        private const int AttRecipientTable = 0x09004;

        private const int AttAttachment = 0x09005;

        private const int AttTnefVersion = 0x09006;

        private const int AttOemCodepage = 0x09007;
     
        private const int AttOriginalMessageClass = 0x09008;

        /// <summary>
        /// Holds the most recent attachment title decoded from AttAttachTitle, with null characters
        /// removed. Each title attribute overwrites it.
        /// </summary>
        private string m_attachTitle = "";

        /// <summary>
        /// Completed attachments in the order they finished. zspdrqrd clears the list at the start
        /// and copies it into the returned array.
        /// </summary>
        private ArrayList m_attachments = new ArrayList();

        /// <summary>
        /// When false, zspdrqrd skips building the RTF and HTML body attachments.
        /// </summary>
        private bool m_cacheData = true;

        /// <summary>
        /// Used to decode the message class, message id and attachment title bytes. AttOemCodepage
        /// replaces it, so only attributes read after that one are decoded with the new code page.
        /// </summary>
        private Encoding m_encoding = Encoding.Default;

        /// <summary>
        /// The code page handed to zhhvudka for property strings. It starts at 20127 and is
        /// replaced by the number read from AttOemCodepage.
        /// </summary>
        private int m_codepage = 20127;

        /// <summary>
        /// Read cursor over the input. Every read copies from zoqrimnd at offset zoqrimni and then
        /// adds the number of bytes consumed to m_buffer.
        /// </summary>
        private zwvtxlcl m_buffer;

        /// <summary>
        /// Set at the end of zspdrqrd from the zphvebyh property, falling back to zphvecag, and
        /// passed to zhhvudjv by zspdrqrb.
        /// </summary>
        internal string zjghcbbz = "";

        /// <summary>
        /// Name taken from the zphveccn property at the end of zspdrqrd. It is used as the CN of
        /// the response attendee line and of the organizer line.
        /// </summary>
        internal string zjghcbca = "";

        /// <summary>
        /// Address taken from the zphveccs property. It is written after MAILTO: in the response
        /// attendee line and the organizer line.
        /// </summary>
        internal string zjghcbcb = "";

        /// <summary>
        /// Set from the AttMessageId attribute bytes, decoded with m_encoding and stripped of null
        /// characters.
        /// </summary>
        internal string zjghcbcc = "";

        internal string zjghcbcd = "";

        /// <summary>
        /// Message class text. It keeps this default until an AttMessageClass attribute replaces
        /// it, and it decides the calendar method, the attendee format, whether zspdrqrb returns
        /// anything and whether a read receipt part is added.
        /// </summary>
        internal string zjghcbce = "IPM.Microsoft Mail.Note";

        /// <summary>
        /// Written on the To line of the synthesized read receipt, but only when non-empty.
        /// </summary>
        internal string zjghcbcf = "";

        /// <summary>
        /// Written on the Cc line of the synthesized read receipt, but only when non-empty.
        /// </summary>
        internal string zjghcbcg = "";

        internal string zjghcbch = "";

        /// <summary>
        /// Written on the Subject line of the read receipt, even when empty.
        /// </summary>
        internal string zjghcbci = "";

        internal string zjghcbcj = "";

        /// <summary>
        /// Sent time. It holds the moment the instance was created unless an AttDateSent attribute
        /// with a non-zero first field replaces it. The read receipt prints it after ToLocalTime.
        /// </summary>
        internal DateTime zjghcbck = DateTime.Now;

        /// <summary>
        /// Recipient lists filled from the recipient table: type 1 goes into zjghcbcl, type 2 into
        /// zjghcbcm, type 3 into zjghcbcn, and any other type into zjghcbcl.
        /// </summary>
        internal ArrayList zjghcbcl = new ArrayList();

        internal ArrayList zjghcbcm = new ArrayList();

        internal ArrayList zjghcbcn = new ArrayList();        

        /// <summary>
        /// Attendee text cached by zspdrqqx. Once it is non-empty it is returned as is, so later
        /// changes to the recipient lists do not show up in it.
        /// </summary>
        public string zjghcbcq = "";

        /// <summary>
        /// The ORGANIZER line that zspdrqrb builds when this field is empty and the method is not
        /// REPLY.
        /// </summary>
        public string zjghcbcr = "";

        /// <summary>
        /// The most recent calendar output produced by zspdrqrb.
        /// </summary>
        public string zjghcbcs = "";

        /// <summary>
        /// Message class read from the zphvebxg property and compared with the multipart signed
        /// class when the result array is built.
        /// </summary>
        private string m_mapiMessageClass = "";

        /// <summary>
        /// String read from the property set under the AttFrom id. It is searched for signed-data
        /// and enveloped-data when the result array is built.
        /// </summary>
        private string m_mapiContentType = "";

        /// <summary>
        /// Message-level property set. Each AttMapiProps attribute is parsed into it, and the body,
        /// sender, calendar and vCard output are read from it.
        /// </summary>
        public zwvtxlfh zjghcbcx = new zwvtxlfh();

        /// <summary>
        /// Received date struct taken from AttDateReceived, with zbhfyiiq lowered by one when it is
        /// above zero.
        /// </summary>
        internal zapvjbrj zjghcbco;

        /// <summary>
        /// Sent date struct taken from AttDateSent, with the same decrement of zbhfyiiq. zjghcbck
        /// is then built from it.
        /// </summary>
        internal zapvjbrj zjghcbcp;

        /// <summary>
        /// The attachment under construction. AttAttachRendData creates it, the data, title and
        /// property attributes fill it, and when its AttAttachment properties are processed it
        /// moves into m_attachments and this field is set back to null.
        /// </summary>
        private Attachment m_currentAttachment;

        /// <summary>
        /// Formatted with three digits into body part names, so 0 gives BODY000.HTM. zspdrqrd
        /// resets it to 0.
        /// </summary>
        private int m_bodyIndex = 0;
        
        /// <summary>
        /// Derives the calendar METHOD value from the message class using case-insensitive prefix
        /// checks. Response classes give REPLY, cancel classes give CANCEL, and anything else,
        /// including an empty class, gives REQUEST. For example, "IPM.Schedule.Meeting.Resp.Pos"
        /// starts with the response prefix and returns REPLY.
        /// </summary>
        public string zspdrqqw()
        {
            string method = "REQUEST";
            if (String.Compare(this.zjghcbce,
                0,
                "IPM.Microsoft Schedule.MtgResp",
                0,
                "IPM.Microsoft Schedule.MtgResp".Length, true) == 0
                || String.Compare(this.zjghcbce,
                0,
                "IPM.Schedule.Meeting.Resp.",
                0,
                "IPM.Schedule.Meeting.Resp.".Length, true) == 0
                )
            {
                method = "REPLY";
            }
            else
            {
                if (String.Compare(this.zjghcbce,
                    0,
                    "IPM.Microsoft Schedule.MtgCncl",
                    0,
                    "IPM.Microsoft Schedule.MtgCncl".Length, true) == 0
                    || String.Compare(this.zjghcbce,
                    0,
                    "IPM.Schedule.Meeting.Canceled",
                    0,
                    "IPM.Schedule.Meeting.Canceled".Length, true) == 0
                    )
                {
                    method = "CANCEL";
                }
            }
            return method;
        }
        
        /// <summary>
        /// Builds iCalendar ATTENDEE text and caches it in zjghcbcq. A non-empty cached value is
        /// returned without being rebuilt.
        /// </summary>
        public string zspdrqqx()
        {
            if (zjghcbcq.Length > 0)
                return zjghcbcq;

            string messageClass = this.zjghcbce;

            if (String.Compare(messageClass,
                0,
                "IPM.Microsoft Schedule.MtgResp",
                0,
                "IPM.Microsoft Schedule.MtgResp".Length, true) == 0
                || String.Compare(messageClass,
                0,
                "IPM.Schedule.Meeting.Resp.",
                0,
                "IPM.Schedule.Meeting.Resp.".Length, true) == 0
                )
            {
                // For a response, only the sender is listed. An empty name is replaced by the
                // address, so CN is blank only when both are empty.
                string name = this.zjghcbca;
                string address = this.zjghcbcb;
                if ( (name.Length == 0))
                    name = address;
                // Status defaults to ACCEPTED. The tentative and declined checks compare the whole
                // class rather than a prefix, so "IPM.Schedule.Meeting.Resp.Neg" gives DECLINED
                // while "IPM.Schedule.Meeting.Resp.Pos" stays ACCEPTED.
                string status = "ACCEPTED";
                if (String.Compare(messageClass, "IPM.Schedule.Meeting.Resp.Tent", true) == 0
                    || String.Compare(messageClass, "IPM.Microsoft Schedule.MtgRespA", true) == 0
                    )
                {
                    status = "TENTATIVE";
                }
                else
                {
                    if (String.Compare(messageClass, "IPM.Schedule.Meeting.Resp.Neg", true) == 0
                        || String.Compare(messageClass, "IPM.Microsoft Schedule.MtgRespN", true) == 0
                        )
                    {
                        status = "DECLINED";
                    }
                }
                // Produces a single line with no trailing CRLF, unlike the request form below,
                // which ends every line with one.
                this.zjghcbcq = String.Format("ATTENDEE;PARTSTAT={0};CN={1}:MAILTO:{2}",
                     status,
                     name,
                     address
                     );
                return this.zjghcbcq;
            }

            if ( (this.zjghcbcq.Length == 0))
            {
                // Lists every entry of zjghcbcl, then zjghcbcm, then zjghcbcn as a required
                // participant needing action, one CRLF-terminated line each. With no recipients
                // the result stays empty, so the next call builds it again.
                int count = this.zjghcbcl.Count;
                for ( int toIndex = 0; toIndex < count; toIndex++)
                {
                    MailAddress toAddress = (MailAddress)zjghcbcl[toIndex];
                    string toLine = String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", toAddress.Name, toAddress.Address);
                    this.zjghcbcq += toLine.Trim();
                    this.zjghcbcq += "\r\n";
                }

                count = this.zjghcbcm.Count;
                for ( int ccIndex = 0; ccIndex < count; ccIndex++)
                {
                    MailAddress ccAddress = (MailAddress)zjghcbcm[ccIndex];
                    string ccLine = String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", ccAddress.Name, ccAddress.Address);
                    this.zjghcbcq += ccLine.Trim();
                    this.zjghcbcq += "\r\n";
                }

                count = this.zjghcbcn.Count;
                for ( int bccIndex = 0; bccIndex < count; bccIndex++)
                {
                    MailAddress bccAddress = (MailAddress)zjghcbcn[bccIndex];
                    string bccLine = String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", bccAddress.Name, bccAddress.Address);
                    this.zjghcbcq += bccLine.Trim();
                    this.zjghcbcq += "\r\n";
                }
            }
            return this.zjghcbcq;
        }

        /// <summary>
        /// Escapes and folds text for an iCalendar property value. Each CRLF becomes the two
        /// characters backslash and n, and each comma gets a backslash in front. Lines are then
        /// broken with CRLF followed by a space. Empty input is returned unchanged, without the
        /// trailing CRLF that other input gets.
        /// </summary>
        public static string zspdrqqy(string text)
        {
            if ((text.Length==0))
                return text;

            text = text.Replace("\r\n", "\\n");
            text = text.Replace(",", "\\,");

            int width = 0;
            string folded = "";
            int start = 0;
            for (int index = 0; index < text.Length; index++)
            {
                // Characters with a code below 0xfe add 1 to width, and all others add 2.
                if (Convert.ToUInt32(text[index]) < 0xfe )
                {
                    width++;
                }
                else
                {
                    width += 2;
                }
                // When width reaches 76, the text before the current character is emitted and the
                // current character opens the next line. For example, 80 characters below 0xfe
                // produce a 75-character first line, then CRLF and a space, then the last 5
                // characters.
                if (width == 76)
                {
                    folded += text.Substring(start, index - start);
                    folded += "\r\n ";
                    width = 0;
                    start = index;
                }
                else
                {
                    // At 75, if the next character is a 2-width one, the break happens now.
                    // Otherwise width would jump from 75 to 77 and the equality test against 76
                    // would never fire.
                    if (width == 75)
                    {
                        if (index < (text.Length - 1))
                        {
                            if (Convert.ToUInt32(text[index + 1]) >= 0xfe)
                            {
                                folded += text.Substring(start, index - start);
                                folded += "\r\n ";
                                width = 0;
                                start = index;
                            }
                        }
                    }
                }
                // The final segment is appended when the last character is reached, whether or not
                // a break happened on that character.
                if (index == (text.Length - 1))
                {
                    folded += text.Substring(start, text.Length - start);
                }
                
            }          

            // Leading and trailing spaces, tabs, CR and LF are trimmed, and then exactly one CRLF
            // is appended.
            folded = folded.Trim(" \t\r\n".ToCharArray());
            folded += "\r\n";
            return folded;
        }		
    
        /// <summary>
        /// Reads one message-level attribute at m_buffer: a 4-byte id, a 4-byte length, the data,
        /// and two trailing bytes. It always returns null. Its effects are the fields it sets and
        /// the cursor it advances, and a truncated or negative-length attribute throws.
        /// </summary>
        private Attachment ParseMessageAttribute()
        {
            byte[] data = null;
            int attribute = 0;
            byte[] header = new byte[4];
            IntPtr receivedMemory = IntPtr.Zero;
            IntPtr sentMemory = IntPtr.Zero;

            if ( (!ReadBytes(header, 4)) )
            {
                throw new Exception("Failed to parse TNEF data.");
            }

            attribute = ReadInt32(header);

            if ( (!ReadBytes(header, 4)) )
            {
                throw new Exception("Failed to parse TNEF data.");
            }

            // Only the low 16 bits of the id are compared, so 0x00089007 read from the stream
            // matches AttOemCodepage (0x9007).
            attribute = (0xffff & attribute);

            int length = ReadInt32(header);
            // A negative length throws here. Each case checks larger lengths against zoqrimnl
            // before copying anything.
            if (length < 0)
            {
                throw new Exception("Failed to parse TNEF data.");
            }

            switch (attribute)
            {
                // Reads the code page from the first four bytes and switches m_encoding to it. If
                // the platform has no such encoding, Encoding.GetEncoding throws and
                // Encoding.Default is used instead, while m_codepage keeps the number that was
                // read.
                case AttOemCodepage:
                    if (m_buffer.zoqrimnl < length) {
                        throw new Exception("Failed to parse TNEF data.");
                    }
                    data = new byte[length];
                    Buffer.BlockCopy(m_buffer.zoqrimnd, m_buffer.zoqrimni, data, 0, data.Length);
                    this.m_codepage = ReadInt32(data);
                    
                    try
                    {
                        this.m_encoding = Encoding.GetEncoding(this.m_codepage);
                    }
                    catch
                    {
                        this.m_encoding = Encoding.Default;
                    }
                    m_buffer += length;
                    break;
                    
                // The body attribute is skipped; body content is taken from the property set after
                // parsing.
                case AttBody:
                    if (m_buffer.zoqrimnl < length) {
                        throw new Exception("Failed to parse TNEF data.");
                    }
                    m_buffer += length;
                    break;

                // The message class is decoded with the current m_encoding, so the result depends
                // on whether the code page attribute came earlier in the stream.
                case AttMessageClass:
                    if (m_buffer.zoqrimnl < length) {
                        throw new Exception("Failed to parse TNEF data.");
                    }
                    data = new byte[length];
                    Buffer.BlockCopy(m_buffer.zoqrimnd, m_buffer.zoqrimni, data, 0, data.Length);
                    this.zjghcbce = RemoveNullChars(this.m_encoding.GetString(data, 0, data.Length));
                    m_buffer += length;
                    break;

                // Properties are parsed into zjghcbcx, and then m_buffer is advanced here by the
                // attribute length.
                case AttMapiProps:
                    if (m_buffer.zoqrimnl < length) {
                        throw new Exception("Failed to parse TNEF data.");
                    }
                    zjghcbcx.zhhvudjw(m_buffer, length);
                    m_buffer += length;
                    break;

                case AttMessageId:
                    if (m_buffer.zoqrimnl < length) {
                        throw new Exception("Failed to parse TNEF data.");
                    }
                    data = new byte[length];
                    Buffer.BlockCopy(m_buffer.zoqrimnd, m_buffer.zoqrimni, data, 0, data.Length);
                    this.zjghcbcc = RemoveNullChars(this.m_encoding.GetString(data, 0, data.Length));
                    m_buffer += length;
                    break;

                // The sender attribute is skipped. The sender name and address come from the
                // property set at the end of zspdrqrd.
                case AttFrom:
                    if (m_buffer.zoqrimnl < length) {
                        throw new Exception("Failed to parse TNEF data.");
                    }
                    m_buffer += length;
                    break;

                // Besides the bounds check, length must be at least Marshal.SizeOf of the date
                // struct, which is 14 bytes for seven shorts. The bytes pass through unmanaged
                // memory from AllocHGlobal because PtrToStructure reads from a pointer, and that
                // block is freed before the cursor moves.
                case AttDateReceived:
                    if (m_buffer.zoqrimnl < length || length < Marshal.SizeOf(typeof(zapvjbrj))) {
                        throw new Exception("Failed to parse TNEF data.");
                    }
                    data = new byte[length];                       
                    Buffer.BlockCopy(m_buffer.zoqrimnd, m_buffer.zoqrimni, data, 0, data.Length);

                    receivedMemory = Marshal.AllocHGlobal(length);
                    Marshal.Copy(data, 0, receivedMemory, data.Length);
                    
                    zjghcbco = (zapvjbrj)Marshal.PtrToStructure(receivedMemory, typeof(zapvjbrj));
                    
                    // zbhfyiiq is lowered by one only when it is above zero, so 0 stays 0 and 5
                    // becomes 4.
                    if (zjghcbco.zbhfyiiq > 0)
                    {
                        zjghcbco.zbhfyiiq--;
                    }

                    Marshal.FreeHGlobal(receivedMemory);
                    m_buffer += length;                
                    break;

                case AttDateSent:
                    if (m_buffer.zoqrimnl < length || length < Marshal.SizeOf(typeof(zapvjbrj))) {
                        throw new Exception("Failed to parse TNEF data.");
                    }
                    data = new byte[length];
                    Buffer.BlockCopy(m_buffer.zoqrimnd, m_buffer.zoqrimni, data, 0, data.Length);
                    
                    sentMemory = Marshal.AllocHGlobal(length);
                    Marshal.Copy(data, 0, sentMemory, data.Length);            

                    zjghcbcp = (zapvjbrj)Marshal.PtrToStructure(sentMemory, typeof(zapvjbrj));

                    if (zjghcbcp.zbhfyiiq > 0)
                    {
                        zjghcbcp.zbhfyiiq--;
                    }
                    // A zero first field leaves zjghcbck unchanged. Otherwise the first six fields
                    // go to DateTime as year, month, day, hour, minute and second, and DateTime
                    // throws ArgumentOutOfRangeException if any of them is out of range.
                    if (zjghcbcp.zbhfyiin != 0)
                    {
                        zjghcbck = new DateTime(zjghcbcp.zbhfyiin, zjghcbcp.zbhfyiio, zjghcbcp.zbhfyiip, zjghcbcp.zbhfyiiq, zjghcbcp.zbhfyiir, zjghcbcp.zbhfyiis);
                    }
                    Marshal.FreeHGlobal(sentMemory);                
                    m_buffer += length;
                    break;

                // In the recipient table, the first four bytes give the row count. Rows are read
                // through a separate cursor obtained from m_buffer.zcfxumum(), so m_buffer itself
                // is advanced only once, by the whole attribute length, at the end.
                case AttRecipientTable:
                    {
                        if (m_buffer.zoqrimnl < length)
                            throw new Exception("Failed to parse TNEF data.");
                        data = new byte[4];
                        Buffer.BlockCopy(m_buffer.zoqrimnd, m_buffer.zoqrimni, data, 0, data.Length);
                        int rowCount = ReadInt32(data);
                        zwvtxlcl rows = m_buffer.zcfxumum();
                        rows += 4;
                        for (int row = 0; row < rowCount; row++)
                        {
                            zwvtxlfh recipient = new zwvtxlfh();
                            // Each row is parsed into its own property set. The row cursor then
                            // moves by zhhvudjp() minus its current zoqrimni, which places it at
                            // the offset zhhvudjp() returns, ready for the next row.
                            recipient.zhhvudjw(rows, length);
                            rows += recipient.zhhvudjp() - rows.zoqrimni;
                            // The value read from zphvecci selects the list. Name and address are
                            // decoded with m_codepage.
                            int recipientType = recipient.zhhvudjy(zwvtxlei.zphvecci);
                            string name = recipient.zhhvudka(zwvtxlei.zphvecer, m_codepage);
                            string address = recipient.zhhvudka(zwvtxlei.zphvecet, m_codepage);
                            switch (recipientType)
                            {
                                case 0x1:
                                    zjghcbcl.Add(new MailAddress(name, address));
                                    break;
                                case 0x2:
                                    zjghcbcm.Add(new MailAddress(name, address));
                                    break;
                                case 0x3:
                                    zjghcbcn.Add(new MailAddress(name, address));
                                    break;
                                default:
                                    // Types other than 1, 2 and 3 are handled the same way as type
                                    // 1.
                                    zjghcbcl.Add(new MailAddress(name, address)); 
                                    break;
                            }
                        }
                        m_buffer += length;
                        break;
                    }
 
                // Any other attribute is bounds-checked and skipped.
                default:
                    if (m_buffer.zoqrimnl < length) {
                        throw new Exception("Failed to parse TNEF data.");
                    }
                    m_buffer += length;
                    break;
            }

            // Two bytes follow each attribute's data and are skipped without being read. When
            // zoqrimnl is below 2, the cursor moves by zoqrimnl instead of 2.
            if (m_buffer.zoqrimnl < 0x02)
                m_buffer += m_buffer.zoqrimnl;
            else
                m_buffer += 0x02;
            return null;
        }

        /// <summary>
        /// Reads one attachment-level attribute. The 4-byte id is read first, and the length is
        /// read only inside the handled cases. Unhandled ids move the cursor back four bytes and go
        /// to ParseMessageAttribute, which reads the id again. It always returns null.
        /// </summary>
        private Attachment ParseAttachmentAttribute()
        {
            byte[] header = new byte[4];

            if ( (!ReadBytes(header, 4)) )
            {
                throw new Exception("Failed to parse TNEF data.");
            }

            int attribute = ReadInt32(header);
            int length = 0;
            attribute = (0xffff & attribute);

            switch (attribute)
            {
                // The attachment property block completes m_currentAttachment from its properties
                // and moves it into m_attachments.
                case AttAttachment:

                    if ( (!ReadBytes(header, 4)) )
                    {
                        throw new Exception("Failed to parse TNEF data.");
                    }

                    length = ReadInt32(header);
                    // If fewer bytes remain than the stated length, a pending attachment is still
                    // added, without reading its properties, and the cursor moves by zoqrimnl.
                    // With no pending attachment it throws instead.
                    if (m_buffer.zoqrimnl < length)
                    {
                        if ( this.m_currentAttachment != null )
                        {
                            this.m_attachments.Add( this.m_currentAttachment );
                            this.m_currentAttachment = null;
                            this.m_buffer += this.m_buffer.zoqrimnl;
                        }
                        else
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                    }
                    else
                    {
                        // With no pending attachment, the block is not parsed, but it is still
                        // consumed along with its two trailing bytes.
                        if ( this.m_currentAttachment != null )
                        {
                            zwvtxlfh properties = new zwvtxlfh();
                            properties.zhhvudjw(m_buffer, length);
                            // The name falls back from zphvecer to zphvechg to zphvechi, and each
                            // is tried only when the previous one gave an empty string.
                            int method = properties.zhhvudjy(zwvtxlei.zphvechh);
                            String name = properties.zhhvudka(zwvtxlei.zphvecer, m_codepage);
                            byte[] content = properties.zhhvudkb(zwvtxlei.zphvechd);
                            string contentId = properties.zhhvudka(zwvtxlei.zphvechr, m_codepage);
                            if (name.Length == 0)
                            {
                                name = properties.zhhvudka(zwvtxlei.zphvechg, m_codepage);
                            }

                            if ((name.Length == 0))
                            {
                                name = properties.zhhvudka(zwvtxlei.zphvechi, m_codepage);
                            }

                            if (name.Length > 0)
                            {
                                // For method values 4 and 1, the existing Content-Type is kept and
                                // a name parameter is added, with the name encoded through
                                // zwvtxlfk.znmnpyne using utf-8.
                                if ( (method == 0x04 || method == 0x01) )
                                {
                                    String contentType = this.m_currentAttachment.ContentType;
                                    this.m_currentAttachment.Headers.ReplaceHeader("Content-Type", String.Format("{0};\r\n\tname=\"{1}\"", contentType, zwvtxlfk.znmnpyne(name, "utf-8", HeaderEncodingType.EncodingAuto )));
                                    this.m_currentAttachment.m_name = name;
                                }
                            }
                            // The Content-ID header wraps the id in angle brackets, so abc@x
                            // becomes <abc@x>.
                            if ( contentId.Length > 0 )
                            {
                                m_currentAttachment.Headers.Add("Content-ID", String.Format("<{0}>", contentId));
                                m_currentAttachment.m_cid = contentId;
                            }
                            // Method 5 with content relabels the part as application/ms-tnef,
                            // using "Untitled Attachment" when no name was found.
                            if (method == 0x05) {
                                if ( content != null ) {
                                    String embeddedName = name;
                                    if ( (embeddedName.Length == 0 )) {
                                        embeddedName = "Untitled Attachment";
                                    }
                                    this.m_currentAttachment.Headers.ReplaceHeader("Content-Type", String.Format("{0};\r\n\tname=\"{1}\"", 
                                        "application/ms-tnef", zwvtxlfk.znmnpyne(embeddedName, "utf-8", HeaderEncodingType.EncodingAuto))
                                        );
                                    if (this.m_currentAttachment.Name.Length == 0) {
                                        this.m_currentAttachment.m_name = "Untitled Attachment";
                                    }
                                }
                            }
                            // Content from the properties replaces any data stored earlier by
                            // AttAttachData.
                            if ( content != null ) {
                                this.m_currentAttachment.m_data = content;
                                this.m_currentAttachment.m_startIndex = 0;
                                this.m_currentAttachment.m_len = content.Length;
                            }
                            // A part with no data at all gets a two-byte CR LF body, so m_data is
                            // not null afterwards and m_len is 2.
                            if ( (m_currentAttachment.m_data == null) ) {
                                m_currentAttachment.m_data = new byte[2];
                                this.m_currentAttachment.m_data[0] = (byte)0x0d;
                                this.m_currentAttachment.m_data[1] = (byte)0x0a;
                                m_currentAttachment.m_startIndex = 0;
                                m_currentAttachment.m_len = 2;
                            }
                            // The attachment is finished here. Later data or title attributes find
                            // m_currentAttachment null until the next AttAttachRendData.
                            this.m_attachments.Add( this.m_currentAttachment );
                            this.m_currentAttachment = null;
                        }
                        this.m_buffer += length;
                        this.m_buffer += 0x02;
                    }                    
                    break;

                // For the title attribute, the last byte of the stated length is left out before
                // decoding, and the rest is decoded with m_encoding and stripped of null
                // characters. For example, length 9 holding "file.txt" plus one byte decodes 8
                // bytes to file.txt.
                case AttAttachTitle:

                    if ( (!ReadBytes(header, 4)) )
                    {
                        throw new Exception("Failed to parse TNEF data.");
                    }

                    length = ReadInt32(header);

                    if (m_buffer.zoqrimnl < length)
                    {
                        throw new Exception("Failed to parse TNEF data.");
                    }

                    byte[] title = new byte[length-1];
                    Buffer.BlockCopy(m_buffer.zoqrimnd, m_buffer.zoqrimni, title, 0, title.Length);

                    this.m_attachTitle = this.m_encoding.GetString(title, 0, title.Length);
                    this.m_attachTitle = RemoveNullChars(this.m_attachTitle);

                    // A complete Content-Type header line is added, with a type from
                    // zwvtxlfk.znmnpyns and a name encoded under the current encoding's
                    // HeaderName, and m_noheader is set on the part.
                    if ( this.m_currentAttachment != null ) {                        
                        this.m_currentAttachment.Headers.Add( String.Format("Content-Type:{0};\r\n\tname=\"{1}\"", zwvtxlfk.znmnpyns( this.m_attachTitle ), 
                            zwvtxlfk.znmnpyne( this.m_attachTitle, this.m_encoding.HeaderName, HeaderEncodingType.EncodingAuto))
                            );
                        this.m_currentAttachment.m_noheader = true;
                    }

                    // The cursor moves by the full stated length, including the byte left out of
                    // the title, and then past the two trailing bytes.
                    this.m_buffer += length;
                    this.m_buffer += 0x02;          
                    break;

                // Rendering data starts a new attachment; its bytes are skipped without being
                // read. A pending attachment that was never completed is replaced rather than
                // kept.
                case AttAttachRendData:

                    if ( (!ReadBytes(header, 4)) )
                    {
                        throw new Exception("Failed to parse TNEF data.");
                    }

                    length = ReadInt32(header);

                    if (m_buffer.zoqrimnl < length)
                    {
                        throw new Exception("Failed to parse TNEF data.");
                    }

                    m_currentAttachment = new Attachment();
                    m_currentAttachment.m_noheader = true;
                    this.m_buffer += length;
                    this.m_buffer += 0x02;

                    break;

                // Raw attachment data is copied only when an attachment is pending, and skipped
                // otherwise.
                case AttAttachData:

                    if ((!ReadBytes(header, 4)) )
                    {
                        throw new Exception("Failed to parse TNEF data.");
                    }

                    length = ReadInt32(header);

                    if (m_buffer.zoqrimnl < length)
                    {
                        throw new Exception("Failed to parse TNEF data.");
                    }

                    if ( this.m_currentAttachment != null )
                    {
                        byte[] data = new byte[length];
                        Buffer.BlockCopy(m_buffer.zoqrimnd, m_buffer.zoqrimni, data, 0, data.Length);
                        m_currentAttachment.m_data = data;
                        m_currentAttachment.m_startIndex = 0;
                        m_currentAttachment.m_len = m_currentAttachment.m_data.Length;
                    }
                    this.m_buffer += length;
                    this.m_buffer += 0x02;
                    break;

                // Unhandled ids step back four bytes so that ParseMessageAttribute sees the id
                // again and reads the length itself.
                default:
                    this.m_buffer += (-4);
                    ParseMessageAttribute();
                    break;
            }
           
            return null;
        }
        
        /// <summary>
        /// Produces calendar text for calendar-type messages. It fills the attendee cache, builds
        /// the ORGANIZER line from the sender unless the method is REPLY, and returns an empty
        /// string for classes outside the three calendar prefixes. Otherwise it passes a METHOD
        /// line and the cached lines to zjghcbcx.zhhvudjv along with m_codepage and zjghcbbz, and
        /// stores the result in zjghcbcs.
        /// </summary>
        public string zspdrqrb()
        {
            // This runs before the class test, so the attendee cache is filled even when the
            // method goes on to return an empty string.
            zspdrqqx();
            if ( (this.zjghcbcr.Length == 0) )
            {
                if (String.Compare(zspdrqqw(), "reply", true) != 0)
                {
                    this.zjghcbcr = String.Format("ORGANIZER;CN={0}:MAILTO:{1}",
                        this.zjghcbca,
                        this.zjghcbcb
                        );
                }
            }
            
            // The prefix checks are case-insensitive. A class matching none of the three returns
            // "" and leaves zjghcbcs unchanged.
            if (String.Compare(this.zjghcbce,
                0,
                "IPM.Microsoft Schedule.",
                0,
                "IPM.Microsoft Schedule.".Length, true) != 0
                && String.Compare(this.zjghcbce,
                0,
                "IPM.Schedule.Meeting",
                0,
                "IPM.Schedule.Meeting".Length, true) != 0
                && String.Compare(this.zjghcbce,
                0,
                "IPM.Appointment",
                0,
                "IPM.Appointment".Length, true) != 0
                )
            {
                return "";
            }

            // For example, a cancel class yields "METHOD:CANCEL" followed by CRLF.
            String method = "METHOD:" + zspdrqqw();
            method += "\r\n";

            zjghcbcs = zjghcbcx.zhhvudjv( this.m_codepage, method, this.zjghcbbz, zjghcbcr, zjghcbcq );
            return zjghcbcs;
        }

        /// <summary>
        /// Builds vCard 2.1 text from zjghcbcx, reading every string with code page 65001 to match
        /// the CHARSET=utf-8 labels. Most lines are written even when their value is empty. FN,
        /// ORG, NOTE, the ADR lines and the EMAIL lines are written only when they have content.
        /// body supplies the note.
        /// </summary>
        public string zspdrqrc(string body)
        {
            StringBuilder card = new StringBuilder();
            card.Append("BEGIN:VCARD\r\n");
            card.Append("VERSION:2.1\r\n");

            // FN falls back from zphvecer to zphveciu. If both are empty, no FN line is written.
            string value = zjghcbcx.zhhvudka(zwvtxlei.zphvecer, 65001);
            
            if ( (value.Length ==0))
            {
                value = zjghcbcx.zhhvudka(zwvtxlei.zphveciu, 65001);
            }

            if ( value.Length > 0)
            {
                card.Append( String.Format("FN;CHARSET=utf-8:{0}\r\n", value) );
            }
            
            //NickName
            card.Append(String.Format("NICKNAME;CHARSET=utf-8:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphveckk, 65001)));
            card.Append(String.Format("X-EVOLUTION-SPOUSE;CHARSET=utf-8:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphveckd, 65001)));

            //Manager
            card.Append(String.Format("X-EVOLUTION-MANAGER;CHARSET=utf-8:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphveckj, 65001)));

            //Assistant
            card.Append(String.Format("X-EVOLUTION-ASSISTANT;CHARSET=utf-8:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecju, 65001)));

            // ORG is written only when zphveciu has a value, and zphveciw is added after a
            // semicolon as a second component when present.
            value = zjghcbcx.zhhvudka(zwvtxlei.zphveciu, 65001);
            if ( value.Length > 0 )
            {
                card.Append(String.Format("ORG;CHARSET=utf-8:{0}", value));
                value = zjghcbcx.zhhvudka(zwvtxlei.zphveciw, 65001);
                if ( value.Length > 0 )
                card.Append(String.Format(";{0}", value));
                card.Append("\r\n");
            }
            card.Append(String.Format("X-EVOLUTION-OFFICE;CHARSET=utf-8:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecix, 65001)));

            //Position
            card.Append(String.Format("TITLE;CHARSET=utf-8:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphveciv, 65001)));
            card.Append(String.Format("ROLE;CHARSET=utf-8:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphveckb, 65001)));

            //Note
            string note = body.TrimEnd("\r\n".ToCharArray());            

            // Trailing CR and LF are trimmed from body first, so an empty or line-break-only body
            // writes no NOTE. The note opens with the quoted-printable form of CR LF and a soft
            // line break, and zwvtxlfk.znmnpynn encodes the text.
            if ( note.Length > 0 )
            {
                card.Append("NOTE;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:=0D=0A=\r\n ");
                card.Append(zwvtxlfk.znmnpynn( note ) );
                card.Append("\r\n");
            }

            //ADR
            bool adr = false;
            // The work address line is written if any of its six properties exists. A non-null
            // result from zhhvudkb counts as existing even when the decoded string would be empty.
            if (zjghcbcx.zhhvudkb(zwvtxlei.zphvecjp) != null)
                adr = true;
            if (zjghcbcx.zhhvudkb(zwvtxlei.zphvecjn) != null)
                adr = true;

            if (zjghcbcx.zhhvudkb(zwvtxlei.zphvecjl) != null)
                adr = true;

            if (zjghcbcx.zhhvudkb(zwvtxlei.zphvecjm) != null)
                adr = true;

            if (zjghcbcx.zhhvudkb(zwvtxlei.zphvecjo) != null)
                adr = true;
            
            if (zjghcbcx.zhhvudkb(zwvtxlei.zphvecjk) != null)
                adr = true;

            if (adr)
            {
                // Components follow a fixed order with an empty second slot: the first value, two
                // semicolons, then five more values separated by single semicolons, seven
                // components in all. An empty value leaves its slot blank.
                card.Append("ADR;WORK;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphvecjp, 65001);                
                if ( value.Length >0 )
                card.Append(zwvtxlfk.znmnpynn( value));
                card.Append(";;");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphvecjn, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append(";");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphvecjl, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append(";");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphvecjm, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append(";");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphvecjo, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append(";");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphvecjk, 65001); 
                if ( value.Length >0)
                    card.Append( zwvtxlfk.znmnpynn(value));            
                card.Append("\r\n");
            }

            //ADR - HOME
            adr = false;
            
            // The home address uses the same presence test and seven-component layout as the work
            // address, with its own six properties.
            if (zjghcbcx.zhhvudkb(zwvtxlei.zphveckz) != null)
                adr = true;

            if (zjghcbcx.zhhvudkb(zwvtxlei.zphvecky) != null)
                adr = true;

            if (zjghcbcx.zhhvudkb(zwvtxlei.zphvecku) != null)
                adr = true;

            if (zjghcbcx.zhhvudkb(zwvtxlei.zphveckx) != null)
                adr = true;

            if (zjghcbcx.zhhvudkb(zwvtxlei.zphveckw) != null)
                adr = true;
            
            if (zjghcbcx.zhhvudkb(zwvtxlei.zphveckv) != null)
                adr = true;

            if (adr)
            {
                card.Append("ADR;HOME;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphveckz, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append(";;");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphvecky, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append(";");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphvecku, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append(";");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphveckx, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append(";");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphveckw, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append(";");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphveckv, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append("\r\n");
            }

            //ADR - OTHER
            adr = false;
            
            // The other address uses the same presence test and layout, with its own six
            // properties.
            if (zjghcbcx.zhhvudkb(zwvtxlei.zphveclf) != null)
                adr = true;

            if (zjghcbcx.zhhvudkb(zwvtxlei.zphvecle) != null)
                adr = true;

            if (zjghcbcx.zhhvudkb(zwvtxlei.zphvecla) != null)
                adr = true;

            if (zjghcbcx.zhhvudkb(zwvtxlei.zphvecld) != null)
                adr = true;

            if (zjghcbcx.zhhvudkb(zwvtxlei.zphveclc) != null)
                adr = true;
            
            if (zjghcbcx.zhhvudkb(zwvtxlei.zphveclb) != null)
                adr = true;

            if (adr)
            {
                card.Append("ADR;OTHER;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphveclf, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append(";;");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphvecle, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append(";");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphvecla, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append(";");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphvecld, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append(";");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphveclc, 65001);                
                if ( value.Length >0 )
                card.Append( zwvtxlfk.znmnpynn( value));
                card.Append(";");
                value = zjghcbcx.zhhvudka(zwvtxlei.zphveclb, 65001); 
                if ( value.Length > 0)
                    card.Append( zwvtxlfk.znmnpynn(value));
                card.Append("\r\n");
            }

            //EVOLUTION-CALLBACK
            card.Append(String.Format("TEL;X-EVOLUTION-CALLBACK:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecia, 65001)));
            // Telephone lines are written for every property, with an empty value after the colon
            // when the property is missing. Two WORK;VOICE lines are written from two different
            // properties.
            card.Append(String.Format("TEL;PREF:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphveciy,65001)));           
            card.Append(String.Format("TEL;CELL:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecja,65001)));
            card.Append(String.Format("TEL;X-EVOLUTION-RADIO:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecjb, 65001)));
            card.Append(String.Format("TEL;CAR:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecjc, 65001)));
            card.Append(String.Format("TEL;VOICE:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecjd,65001)));
            card.Append(String.Format("TEL;PAGER:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecjf, 65001)));
            card.Append(String.Format("TEL;X-EVOLUTION-TELEX:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecjq, 65001)));
            
            //ISDN
            card.Append(String.Format("TEL;ISDN:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecjr,65001)));
            card.Append(String.Format("TEL;HOME:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecjt,65001)));
            card.Append(String.Format("TEL;X-EVOLUTION-TTYTDD:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphveckg,65001)));
            card.Append(String.Format("TEL;HOME;VOICE:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecih, 65001)));
            card.Append(String.Format("TEL;X-EVOLUTION-ASSISTANT:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecjs,65001)));
            card.Append(String.Format("TEL;WORK:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecks,65001)));
            card.Append(String.Format("TEL;WORK;VOICE:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecig, 65001)));
            card.Append(String.Format("TEL;WORK;VOICE:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphveciz, 65001)));
            card.Append(String.Format("TEL;PREF;FAX:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecjh,65001)));
            card.Append(String.Format("TEL;WORK;FAX:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecji, 65001)));
            card.Append(String.Format("TEL;HOME;FAX:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphvecjj,65001)));

            //Primary email
            value = zjghcbcx.zhhvudka((zwvtxlei)0x08083, 65001);
            // The primary email tries three numeric property ids in turn and uses the first
            // non-empty value. If all three are empty, no EMAIL line is written.
            if ((value.Length == 0))
            {
                value = zjghcbcx.zhhvudka((zwvtxlei)0x08084, 65001);
                if ((value.Length == 0))
                {
                    value = zjghcbcx.zhhvudka((zwvtxlei)0x08080, 65001);
                }
            }
            if (value.Length > 0)
            {
                card.Append(String.Format("EMAIL:{0}\r\n", value));
            }
            
            //Email2
            value = zjghcbcx.zhhvudka((zwvtxlei)0x08093, 65001);
            // The second and third emails each try two ids and are written only when one of them
            // has a value.
            if ((value.Length == 0))
            {
                value = zjghcbcx.zhhvudka((zwvtxlei)0x08094, 65001);
            }
            if (value.Length > 0)
            {
                card.Append(String.Format("EMAIL:{0}\r\n", value));
            }
            
            //Email3
            value = zjghcbcx.zhhvudka((zwvtxlei)0x080A3, 65001);
            if ((value.Length == 0))
            {
                value = zjghcbcx.zhhvudka((zwvtxlei)0x080A4, 65001);
            }
            if (value.Length > 0)
            {
                card.Append(String.Format("EMAIL:{0}\r\n", value));
            }
            
            // URL and FBURL are written even when their values are empty.
            card.Append(String.Format("URL:{0}\r\n", zjghcbcx.zhhvudka(zwvtxlei.zphveckm, 65001)));
            
            card.Append(String.Format("FBURL:{0}\r\n", zjghcbcx.zhhvudka((zwvtxlei)0x080D8, 65001)));
            
            // The birthday comes from a 64-bit file time, and 0 means it is absent.
            // FromFileTimeUtc throws for values outside its range, and the empty catch turns that
            // into a missing BDAY line. Month and day are padded to two digits, so month 3 prints
            // as 03.
            Int64 fileTime = zjghcbcx.zhhvudjq(zwvtxlei.zphvecjx);
            if (fileTime != 0)
            {
                try
                {
                    DateTime date = DateTime.FromFileTimeUtc(fileTime);
                    card.Append(String.Format("BDAY:{0}-{1}-{2}\r\n", date.Year, date.Month.ToString("d2"), date.Day.ToString("d2")));
                }
                catch
                { 
                    
                }
            }

            // The anniversary follows the same rule: 0 is skipped, out-of-range values are dropped
            // by the catch, and the date uses the same padded format.
            fileTime = zjghcbcx.zhhvudjq(zwvtxlei.zphvecjw);
            if (fileTime != 0)
            {
                try
                {
                    DateTime date = DateTime.FromFileTimeUtc(fileTime);
                    card.Append(String.Format("X-EVOLUTION-ANNIVERSARY:{0}-{1}-{2}\r\n", date.Year, date.Month.ToString("d2"), date.Day.ToString("d2")));
                }
                catch
                {

                }
            }

            card.Append("END:VCARD\r\n");
            
            return card.ToString();
        }

        /// <summary>
        /// Parses data and returns every parsed attachment, followed by any synthesized read
        /// receipt and body parts, with S/MIME rewrites applied. cacheData decides whether body
        /// parts are built. Only m_cacheData, m_bodyIndex and m_attachments are reset here; the
        /// recipient lists and the cached attendee and organizer strings keep whatever earlier
        /// calls on the same instance put in them.
        /// </summary>
        public Attachment[] zspdrqrd(byte[] data, bool cacheData)
        {
            this.m_cacheData = cacheData;
            this.m_bodyIndex = 0;
            this.m_attachments.Clear();

            // The explicit conversion to zwvtxlcl gives the cursor over data, and all parsing
            // below reads and advances it.
            this.m_buffer = (zwvtxlcl)data;
            
            if ((!FindSignature()))
            {
                throw new Exception("Failed to find the TNEF signature.");
            }

            byte[] buffer = new byte[4];
            // The two bytes after the signature are consumed before the attribute loop starts, and
            // missing bytes throw.
            if ((!ReadBytes(buffer, 2)) )
            {
                throw new Exception("Failed to get the TNEF key.");
            }

            ReadInt16(buffer);

            bool done = false;
            int level = 0;
            do
            {
                // Each attribute starts with one level byte. Running out of data ends the loop
                // without an error, and so does any level other than 1 or 2.
                if ((!ReadBytes(buffer, 1)) )
                {
                    break;
                }
                level = buffer[0];

                switch (level)
                {
                    case LevelMessage:
                        ParseMessageAttribute();
                        break;

                    case LevelAttachment:
                        ParseAttachmentAttribute();
                        break;

                    default:
                        done = true;
                        break;
                }

            } while (!done);
            // For the read-receipt class (an exact, case-insensitive match), a text/plain part is
            // added after all parsed attachments. It is built from the To, Cc and Subject fields
            // and the sent time, and encoded as UTF-8.
            if ( String.Compare( this.zjghcbce, "IPM.Microsoft Mail.Read Receipt", true) == 0 )
            {
                Attachment receipt = null;
                receipt = new Attachment();                
                receipt.Headers.Add("Content-Type: text/plain; charset=\"utf-8\";\r\n\tname=\"read receipt.txt\"");
                string body = "Your message\r\n\r\n";
                if (this.zjghcbcf.Length > 0)
                {
                    body += "\tTo: " + this.zjghcbcf;
                    body += "\r\n";
                }

                if (this.zjghcbcg.Length > 0)
                {
                    body += "\tCc: " + this.zjghcbcg;
                    body += "\r\n";
                }

                body += "\tSubject: " + this.zjghcbci;
                body += "\r\n\r\nwas read on " + this.zjghcbck.ToLocalTime().ToString();
                byte[] utf8 = Encoding.UTF8.GetBytes(body);
                receipt.m_data = utf8;
                receipt.m_startIndex = 0;
                receipt.m_len = receipt.m_data.Length;
                receipt.m_noheader = true;
                this.m_attachments.Add(receipt);
            }

            // Body parts are built only when caching is on.
            if (m_cacheData)
            {
                // When zhhvudkj returns RTF bytes, zwvtxlfa.zgkurdjd converts them to HTML. A
                // non-empty result becomes BODY000.HTM encoded as UTF-8, while an empty result
                // keeps the raw RTF as BODY000.RTF.
                byte[] rtf = zjghcbcx.zhhvudkj();
                if (rtf != null)
                {
                    zwvtxlfa convert = new zwvtxlfa();
                    String html = convert.zgkurdjd(rtf);
                    if (html.Length > 0)
                    {
                        Attachment att = new Attachment();
                        String name = String.Format("BODY{0}.HTM", m_bodyIndex.ToString("d3"));

                        att.m_noheader = true;
                        att.Headers.Add(String.Format("Content-Type:text/html;\r\n\tcharset={0};\r\n\tname=\"{1}\"",
                            "utf-8", name
                            ));

                        byte[] htmlData = Encoding.UTF8.GetBytes(html);
                        att.m_startIndex = 0;
                        att.m_len = htmlData.Length;
                        att.m_data = new byte[htmlData.Length];
                        Buffer.BlockCopy(htmlData, 0, att.m_data, 0, htmlData.Length);
                        this.m_attachments.Add(att);

                    }
                    else
                    {
                        Attachment att = new Attachment();
                        String name = String.Format("BODY{0}.RTF", m_bodyIndex.ToString("d3"));

                        att.m_noheader = true;
                        att.Headers.Add(String.Format("Content-Type:application/rtf;\r\n\tcharset={0};\r\n\tname=\"{1}\"",
                            "utf-8", name
                            ));

                        att.m_startIndex = 0;
                        att.m_len = rtf.Length;
                        att.m_data = new byte[rtf.Length];
                        Buffer.BlockCopy(rtf, 0, att.m_data, 0, rtf.Length);
                        this.m_attachments.Add(att);
                    }
                }

                // An HTML body property adds its own part. Its bytes are copied unchanged, and
                // only the charset label depends on inspecting them.
                byte[] htmlBody = zjghcbcx.zhhvudkc();
                if (htmlBody != null)
                {
                    Attachment att = new Attachment();
                    String name = String.Format("BODY{0}.HTM", m_bodyIndex.ToString("d3"));
                    att.m_noheader = true;

                    String content = "";
                    if (htmlBody.Length < 2048)
                    {
                        content = Encoding.Default.GetString(htmlBody, 0, htmlBody.Length);
                    }
                    else
                    {
                        content = Encoding.Default.GetString(htmlBody, 0, 2048);
                    }
                    
                    // Zeros at bytes 1, 3 and 5 are taken as UTF-16 little-endian text, and the
                    // whole array is then decoded with Encoding.Unicode for the charset search.
                    // For example, "<ht" stored as 3C 00 68 00 74 00 passes all three checks.
                    if ( (htmlBody.Length > 6) )
                    {
                        if (htmlBody[1] == 0)
                        {
                            if (htmlBody[3] == 0)
                            {
                                if (htmlBody[5] == 0)
                                {
                                    content = Encoding.Unicode.GetString(htmlBody, 0, htmlBody.Length);
                                }
                            }
                        }
                    }

                    // A meta charset takes priority. Without one, the name comes from m_codepage
                    // through zwvtxlfk.znmnpynq.
                    string charset = FindHtmlCharset( content );
                    if ( (charset.Length == 0) )
                        charset = zwvtxlfk.znmnpynq(this.m_codepage);
                    att.Headers.Add(String.Format("Content-Type:text/html;\r\n\tcharset={0};\r\n\tname=\"{1}\"",
                        charset, name
                        ));

                    att.m_startIndex = 0;
                    att.m_len = htmlBody.Length;
                    att.m_data = new byte[htmlBody.Length];
                    Buffer.BlockCopy(htmlBody, 0, att.m_data, 0, htmlBody.Length);
                    this.m_attachments.Add(att);
                }
            }

            // Sender fields are read only after the loop, because zjghcbcx is not complete until
            // every AttMapiProps attribute has been parsed.
            this.zjghcbca = zjghcbcx.zhhvudka(zwvtxlei.zphveccn, this.m_codepage);
            this.zjghcbcb = zjghcbcx.zhhvudka(zwvtxlei.zphveccs, this.m_codepage);
            // zjghcbbz falls back from zphvebyh to zphvecag when the first is empty.
            this.zjghcbbz = zjghcbcx.zhhvudka(zwvtxlei.zphvebyh, this.m_codepage);
            if ( (this.zjghcbbz.Length == 0) )
                this.zjghcbbz = zjghcbcx.zhhvudka(zwvtxlei.zphvecag, this.m_codepage);
            this.m_mapiMessageClass = zjghcbcx.zhhvudka(zwvtxlei.zphvebxg, this.m_codepage);
            // The AttFrom id is used here as a property id, and the string it returns drives the
            // signed-data and enveloped-data checks below.
            this.m_mapiContentType = zjghcbcx.zhhvudka((zwvtxlei)AttFrom, this.m_codepage);

            //Convert ArrayList to Attachment Array
            Attachment[] result = new Attachment[this.m_attachments.Count];

            int count = this.m_attachments.Count;

            // Each attachment is copied into the array and may be rewritten. The multipart signed
            // class only relabels every part as message/rfc822 named smimemapi.eml, leaving its
            // data as it was.
            for (int index = 0; index < count; index++)
            {
                result[index] = (Attachment)m_attachments[index];
                Attachment attachment = result[index];
                if (String.Compare(this.m_mapiMessageClass, "IPM.Note.SMIME.MultipartSigned", true) == 0)
                {
                    attachment.Headers.ReplaceHeader("Content-Type", String.Format("{0};\r\n\tname=\"{1}\"", 
                        "message/rfc822", zwvtxlfk.znmnpyne("smimemapi.eml", "utf-8", HeaderEncodingType.EncodingAuto) )
                        );
                    attachment.m_name = "smimemapi.eml";
                }
                else
                {
                    // For signed-data, the part's data is replaced by a MIME header naming
                    // smime.p7m followed by the old m_data encoded by zwvtxlfk.znmnpyng, and m_len
                    // is set to the combined length.
                    if (this.m_mapiContentType.IndexOf("signed-data") != -1)
                    {
                        attachment.Headers.ReplaceHeader("Content-Type", String.Format("{0};\r\n\tname=\"{1}\"",
                             "message/rfc822", zwvtxlfk.znmnpyne("smimemapi.eml", "utf-8", HeaderEncodingType.EncodingAuto) )
                             );
                        
                        String signedHeader = "MIME-Version: 1.0;\r\nContent-Type: application/pkcs7-mime; smime-type=signed-data;\r\n\tname=\"smime.p7m\"\r\n";
                        signedHeader += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n" + "Content-Transfer-Encoding: base64\r\n" + "\r\n";
                        
                        byte[] signedHeaderBytes = Encoding.Default.GetBytes(signedHeader);
                        byte[] signedEncoded = zwvtxlfk.znmnpyng(attachment.m_data, 0x4c, "\r\n");
                        attachment.m_data = new byte[signedHeaderBytes.Length + signedEncoded.Length];
                        Buffer.BlockCopy(signedHeaderBytes, 0, attachment.m_data, 0, signedHeaderBytes.Length);
                        Buffer.BlockCopy(signedEncoded, 0, attachment.m_data, signedHeaderBytes.Length, signedEncoded.Length);
                        attachment.m_len = signedHeaderBytes.Length + signedEncoded.Length;
                        attachment.m_name = "smimemapi.eml";
                    }
                    else
                    {
                        // Enveloped-data gets the same wrapping with smime-type=enveloped-data.
                        // When neither string matches, the attachment is returned unchanged.
                        if (this.m_mapiContentType.IndexOf("enveloped-data") != -1)
                        {
                            attachment.Headers.ReplaceHeader("Content-Type", String.Format("{0};\r\n\tname=\"{1}\"", 
                                "message/rfc822", zwvtxlfk.znmnpyne("smimemapi.eml", "utf-8", HeaderEncodingType.EncodingAuto) )
                                );
                            String envelopedHeader = "MIME-Version: 1.0;\r\nContent-Type: application/pkcs7-mime; smime-type=enveloped-data;\r\n\tname=\"smime.p7m\"\r\n";
                            envelopedHeader += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n" + "Content-Transfer-Encoding: base64\r\n" + "\r\n";
                            byte[] envelopedHeaderBytes = Encoding.Default.GetBytes(envelopedHeader);
                            byte[] envelopedEncoded = zwvtxlfk.znmnpyng(attachment.m_data, 0x4c, "\r\n");
                            attachment.m_data = new byte[envelopedHeaderBytes.Length + envelopedEncoded.Length];
                            Buffer.BlockCopy(envelopedHeaderBytes, 0, attachment.m_data, 0, envelopedHeaderBytes.Length);
                            Buffer.BlockCopy(envelopedEncoded, 0, attachment.m_data, envelopedHeaderBytes.Length, envelopedEncoded.Length);
                            attachment.m_len = envelopedHeaderBytes.Length + envelopedEncoded.Length;
                            attachment.m_name = "smimemapi.eml";
                        }
                    }
                }

            }
            return result;
        }

        /// <summary>
        /// Scans m_buffer in 4-byte steps until the signature is found, then returns true with the
        /// cursor just past it. It returns false once fewer than four bytes remain. Because each
        /// step moves by four, only offsets that are multiples of four from the starting position
        /// are checked: a signature at offset 8 is found after checks at 0 and 4, while one at
        /// offset 2 is never matched.
        /// </summary>
        private bool FindSignature()
        {
            byte[] signature = new byte[4];

            while (m_buffer.zoqrimnl >= 0x04)
            {
                Buffer.BlockCopy(m_buffer.zoqrimnd, m_buffer.zoqrimni, signature, 0, 4);
                switch (ReadInt32(signature))
                {
                    case TnefSignature:
                        m_buffer += 0x04;
                        return true;
                    default:
                        m_buffer += 0x04;
                        continue;
                }
            }
            return false;
        }
    }
}
