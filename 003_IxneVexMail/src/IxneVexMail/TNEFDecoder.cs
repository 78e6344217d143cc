/*
 * Decodes a TNEF byte stream into an array of Attachment objects and a set of message fields. The
 * public Decode(byte[], bool) finds the signature and then reads attributes in a loop, each
 * prefixed by a level byte. Message-level attributes go to the private Decode(); attachment-level
 * ones go to DecodeTnefObject, which hands any id it does not handle back to Decode(). Both
 * parsers share the cursor ms, the text encoding chosen from the code page attribute, and
 * mTnefMapiMapper, which collects MAPI properties. Those properties are read after the loop for
 * bodies, sender, subject and S/MIME wrapping. GetAttendee, Recipient and ContactStream build
 * calendar and vCard text from the decoded fields and give useful output only after Decode has
 * run.
 */
using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;


namespace IxneVexMail
{
    /// <summary>
    /// Parsing state lives in instance fields that are shared by the parsers and by the text
    /// builders that run after decoding, so the order of calls matters.
    /// </summary>
    internal class TNEFDecoder
    {
        /// <summary>
        /// Compared with the little-endian value IntFromBytes reads from each 4-byte window, so on
        /// the wire the lowest byte of this constant comes first.
        /// </summary>
        const int TNEFSIGNATURE = 0x223e9f78;
		
        /// <summary>
        /// Level byte values read before each attribute in the main loop of Decode(byte[], bool): 1
        /// routes to the message parser, 2 to the attachment parser, and any other value ends the
        /// loop.
        /// </summary>
        const int LVL_MESSAGE              = 0x01;
        const int LVL_ATTACHMENT           = 0x02;
		
        /// <summary>
        /// MAPI property type codes, in the form MakePropTag places in the low 16 bits of a tag.
        /// </summary>
        const int szMAPI_UNSPECIFIED      = 0x00000000;	// filetype unknown
        const int szMAPI_NULL             = 0x00000001;	// OLE NULL
        const int szMAPI_SHORT            = 0x00000002;	// 2-byte integer (signed)
        const int szMAPI_INT              = 0x00000003;	// 4-byte integer (signed)
        const int szMAPI_FLOAT            = 0x00000004;	// 4-byte real (IEEE)
        const int szMAPI_DOUBLE           = 0x00000005;	// 8-byte real (IEEE)
        const int szMAPI_CURRENCY         = 0x00000006;	// OLE CURRENCY (64-bit int)
        const int szMAPI_APPTIME          = 0x00000007;	// OLE DATE (64-bit real)
        const int szMAPI_ERROR		   = 0x0000000A;	// OLE SCODE
        const int szMAPI_BOOLEAN          = 0x0000000B;	// Boolean (16-bit, 0=False, 1=True)
        const int szMAPI_OBJECT           = 0x0000000D;	// OLE IUnknown interface
        const int szMAPI_INT8BYTE         = 0x00000014;	// Signed 64-bit integer
        const int szMAPI_STRING8          = 0x0000001E;	// 8-bit text string
        const int szMAPI_UNICODE_STRING   = 0x0000001F;	// Unicode (UTF-16) text string
        const int szMAPI_SYSTIME          = 0x00000040;	// FILETIME
        const int szMAPI_CLSID            = 0x00000048;	// OLE GUID
        const int szMAPI_BINARY           = 0x00000102;	// Short counted byte string
        const int attRTFCOMPRESSED = 0x1009;
        const int attHTML = 0x1013;
        const int MV_FLAG                 = 0x00001000;	// Multi-value flag

        /// <summary>
        /// MAPI property ids, in the form MakePropTag places in the high 16 bits of a tag.
        /// </summary>
        const int PROP_DISPLAY_NAME               = 0x3001;
        const int PROP_ATTACHMENT_X400_PARAMETERS = 0x3700;
        const int PROP_ATTACH_DATA                = 0x3701;
        const int PROP_ATTACH_ENCODING            = 0x3702;
        const int PROP_ATTACH_EXTENSION           = 0x3703;
        const int PROP_ATTACH_FILENAME            = 0x3704;
        const int PROP_ATTACH_METHOD              = 0x3705;
        const int PROP_ATTACH_LONG_FILENAME       = 0x3707;
        const int PROP_ATTACH_CONTENT_ID          = 0x3712;

        const int atpTRIPLES = 0x0000;
        const int atpSTRING  = 0x0001;
        const int atpTEXT    = 0x0002;
        const int atpDATE    = 0x0003;
        const int atpSHORT   = 0x0004;
        const int atpLONG    = 0x0005;
        const int atpBYTE    = 0x0006;
        const int atpWORD    = 0x0007;
        const int atpDWORD   = 0x0008;
        const int atpMAX     = 0x0009;

        /// <summary>
        /// Attribute ids, compared against the low 16 bits of each 4-byte attribute id that the
        /// parsers read.
        /// </summary>
        const int attOWNER            = 0x0000; 
        const int attSENTFOR          = 0x0001; 
        const int attDELEGATE         = 0x0002; 
        const int attDATESTART        = 0x0006;
        const int attDATEEND          = 0x0007; 
        const int attAIDOWNER         = 0x0008;
        const int attREQUESTRES       = 0x0009;

        /// <summary>
        /// Decode() has cases for the message-level ids here, and DecodeTnefObject for
        /// attATTACHMENT, attATTACHTITLE, attATTACHRENDDATA and attATTACHDATA. Every other id is
        /// only skipped by its length.
        /// </summary>
        const int attFROM             = 0x8000;
        const int attSUBJECT          = 0x8004;
        const int attDATESENT         = 0x8005;
        const int attDATERECD         = 0x8006;
        const int attMESSAGESTATUS    = 0x8007;
        const int attMESSAGECLASS     = 0x8008;
        const int attMESSAGEID        = 0x8009;
        const int attPARENTID         = 0x800A;
        const int attCONVERSATIONID   = 0x800B;
        const int attBODY             = 0x800C;
        const int attPRIORITY         = 0x800D;
        const int attATTACHDATA       = 0x800F;
        const int attATTACHTITLE      = 0x8010;
        const int attATTACHMETAFILE   = 0x8011;
        const int attATTACHCREATEDATE = 0x8012;
        const int attATTACHMODIFYDATE = 0x8013;
        const int attDATEMODIFIED     = 0x8020;
        const int attATTACHTRANSPORTFILENAME = 0x9001;
        const int attATTACHRENDDATA   = 0x9002;
        const int attMAPIPROPS        = 0x9003;
        const int attRECIPTABLE       = 0x9004;
        const int attATTACHMENT       = 0x9005;
        const int attTNEFVERSION      = 0x9006;
        const int attOEMCODEPAGE      = 0x9007;
        const int attORIGINALMESSAGECLASS = 0x9008;

        /// <summary>
        /// Read cursor over the input. Reads copy from ms.Offset and then move it forward with +=,
        /// and the signature search and both parsers all advance this one field.
        /// </summary>
        private IxneVexMail.ByteBuffer ms;
        /// <summary>
        /// Raw received date marshalled from attDATERECD. Its Hour has already been lowered by one
        /// when it was nonzero.
        /// </summary>
        internal TnefDateTime mDateReceived;
        /// <summary>
        /// Raw sent date from attDATESENT, with the same hour adjustment. It also feeds mTimeSent
        /// when its year is nonzero.
        /// </summary>
        internal TnefDateTime mDateSent;
        /// <summary>
        /// Attachment under construction. attATTACHRENDDATA creates it, and attATTACHTITLE and
        /// attATTACHDATA fill it. When attATTACHMENT arrives it is moved into mAttachList and reset
        /// to null.
        /// </summary>
        private Attachment mLastAttach;
        /// <summary>
        /// Reset to 0 at the start of each Decode. It is used only to number the names of the
        /// synthesized body parts.
        /// </summary>
        private int mAttachCount;
        /// <summary>
        /// Text of the most recent attATTACHTITLE, decoded with mEncoding and with NUL characters
        /// removed.
        /// </summary>
        private string mAttachTitle = "";
        /// <summary>
        /// Collects finished attachments in arrival order. The read receipt and body parts are
        /// appended after the attribute loop, and the list is then copied into the array that
        /// Decode returns.
        /// </summary>
        private ArrayList mAttachList = new ArrayList();
        /// <summary>
        /// Set from the isDecodeBody argument. When false, no RTF-derived or HTML body parts are
        /// added.
        /// </summary>
        private bool mDecodeBody = true;
        /// <summary>
        /// Used to decode the message class, message id and attachment titles. Only attributes read
        /// after attOEMCODEPAGE see a replaced encoding.
        /// </summary>
        private Encoding mEncoding = Encoding.Default;
        /// <summary>
        /// Code page passed to the MAPI mapper when string properties are fetched. It stays 20127
        /// unless an attOEMCODEPAGE attribute is read.
        /// </summary>
        private int mCodepage = 20127;
        /// <summary>
        /// Subject taken from the MAPI properties, or the conversation topic when the subject is
        /// empty. It is passed to BuildAppointmentBody.
        /// </summary>
        internal string mSummary = "";
        /// <summary>
        /// Sender name and address are filled from the MAPI properties at the end of Decode.
        /// GetAttendee and Recipient use them to build CN and MAILTO values.
        /// </summary>
        internal string mSenderDisplay = "";
        internal string mSenderMail = "";
        internal string mMessageId = "";
        internal string mFrom = "";
        /// <summary>
        /// This default makes GetMeetingMethod return REQUEST and makes GetAttendee take the
        /// recipient branch when no attMESSAGECLASS attribute is seen.
        /// </summary>
        internal string mIPMClass = "IPM.Microsoft Mail.Note";
        internal string mTo = "";
        internal string mCc = "";
        internal string mBcc = "";
        internal string mSubject = "";
        internal string mBody = "";
        /// <summary>
        /// Holds DateTime.Now from construction until an attDATESENT with a nonzero year replaces
        /// it. The read receipt text reports this value.
        /// </summary>
        internal DateTime mTimeSent = DateTime.Now;
        /// <summary>
        /// Recipient lists filled from attRECIPTABLE according to recipient type. Decode does not
        /// clear them, so a second Decode on the same instance adds to them.
        /// </summary>
        internal ArrayList mRecipTo = new ArrayList();
        internal ArrayList mRecipCc = new ArrayList();
        internal ArrayList mRecipBcc = new ArrayList();
        /// <summary>
        /// Cached ATTENDEE text. Once it is non-empty, GetAttendee returns it unchanged.
        /// </summary>
        public string mAttendee = "";
        /// <summary>
        /// ORGANIZER line, built once by Recipient and then reused.
        /// </summary>
        public string mOrganizer = "";
        /// <summary>
        /// Last calendar text produced by Recipient.
        /// </summary>
        public string mMethod = "";
        /// <summary>
        /// Message class read from the MAPI properties after the loop. It is checked only for the
        /// multipart-signed S/MIME class.
        /// </summary>
        private string mMessageClass = "";
        /// <summary>
        /// Content type read from the MAPI properties. It is searched for "signed-data" and
        /// "enveloped-data" to decide how to wrap each attachment.
        /// </summary>
        private string mSmimeContentType = "";
        /// <summary>
        /// Receives the attMAPIPROPS data. After parsing it supplies the bodies, sender, subject,
        /// appointment body and every vCard field.
        /// </summary>
        public TnefMapiMapper mTnefMapiMapper = new TnefMapiMapper();

        /// <summary>
        /// Reads a little-endian 32-bit value from buf[0..3]. For example, bytes 01 02 00 00 give
        /// 0x0201 = 513. A fourth byte of 0x80 or more shifts into the sign bit, so the result is
        /// negative.
        /// </summary>
        private static int IntFromBytes(byte[] buf)
        {
            int val;
            val = (int)buf[0];
            val += ((int)buf[1] << 8);
            val += ((int)buf[2] << 16);
            val += ((int)buf[3] << 24);
            return val;
        }

        /// <summary>
        /// Little-endian 64-bit value from buf[0..7]. From the fourth byte on, each byte is widened
        /// to long before shifting, so none of them lands in an int sign bit.
        /// </summary>
        private static long LongFromBytes(byte[] buf)
        {
            long val;
            val = (int)buf[0];
            val += ((int)buf[1] << 8);
            val += ((int)buf[2] << 16);
            val += ((long)buf[3] << 24);
            val += ((long)buf[4] << 32);
            val += ((long)buf[5] << 40);
            val += ((long)buf[6] << 48);
            val += ((long)buf[7] << 56);
            return val;
        }

        /// <summary>
        /// Little-endian 16-bit value from buf[0] and buf[1]. For example, FF 7F gives 0x7FFF.
        /// </summary>
        private static short ShortFromBytes(byte[] buf)
        {
            return (short)((int)buf[0] + ((int)buf[1] << 8));
        }

        /// <summary>
        /// Copies count bytes from the cursor into buf and then advances ms. If fewer than count
        /// bytes remain it copies nothing, leaves ms where it is and returns false. Callers turn
        /// false into an exception or, in the main loop, into the end of input.
        /// </summary>
        private bool GetBytes(byte[] buf, int count)
        {
            if (ms.Count < count)
            {
                return false;
            }

            Buffer.BlockCopy((Array)ms.Buffer, ms.Offset, buf, 0, count);

            ms += count;
            return true;
        }

        /// <summary>
        /// Same bounds check and copy, but on a buffer supplied by the caller. The += is applied to
        /// the parameter, not to the ms field.
        /// </summary>
        private static bool GetBytes(ByteBuffer ms, byte[] buf, int count)
        {		
            if (ms.Count < count)
            {
                return false;
            }

            Buffer.BlockCopy((Array)ms.Buffer, ms.Offset, buf, 0, count);
            ms += count;
            return true;
        }

        /// <summary>
        /// Removes every U+0000 character, so "IPM.Note\0" becomes "IPM.Note". Without this, NUL
        /// terminators in decoded TNEF strings would make exact comparisons such as those on
        /// mIPMClass fail.
        /// </summary>
        private static string RemoveEncode(string srcText)
        {
            int i;
            StringBuilder sb = new StringBuilder();
            for (i = 0; i < srcText.Length; i++)
            {				
                int code = (int)srcText[i];
                if (code != 0x0000)
                {
                    sb.Append(srcText[i]);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns the charset named in the first HTML meta tag that declares one, or "" when there
        /// is none. Decode falls back to the code page when this result is empty.
        /// </summary>
        private static string GetTextCodePage(string senderText)
        {
            string codepage = "";
            try
            {
                // The pattern skips to "charset", then skips spaces, tabs, "=" and quotes, and
                // captures up to the next quote, space, angle bracket or line break. For example,
                // content="text/html; charset=utf-8" captures utf-8.
                Regex regex = new Regex("<meta[^>]*charset[ \t]*=[ \t\"]*([^<> \r\n\"]*)",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline);
                if (regex.IsMatch(senderText))
                {
                    codepage = regex.Match(senderText).Groups[1].Value;

                }
            }
            catch
            {

            }
            // Any failure in the regex leaves the result empty.
            return codepage;
        }

        /// <summary>
        /// Puts the id in the high 16 bits and the type in the low 16 bits. For example, type 0x1E
        /// with id 0x3001 gives 0x3001001E.
        /// </summary>
        private static uint MakePropTag(uint propType, uint propId)
        {
            return (propId << 16 | propType);
        }

        /// <summary>
        /// Maps the message class to an iCalendar METHOD value. Reply classes give REPLY, cancel
        /// classes give CANCEL, and anything else, including the default class, gives REQUEST.
        /// </summary>
        public string GetMeetingMethod()
        {
            string method = "REQUEST";
            // string.Compare with a length compares only that many leading characters, ignoring
            // case, so this is a prefix test. A class shorter than the prefix does not match.
            if (string.Compare(this.mIPMClass,
                0, "IPM.Microsoft Schedule.MtgResp", 0,
                "IPM.Microsoft Schedule.MtgResp".Length, true) == 0 ||
                string.Compare(this.mIPMClass,
                0, "IPM.Schedule.Meeting.Resp.", 0,
                "IPM.Schedule.Meeting.Resp.".Length, true) == 0)
            {
                method = "REPLY";
            }
            else if (string.Compare(this.mIPMClass,
                0, "IPM.Microsoft Schedule.MtgCncl", 0,
                "IPM.Microsoft Schedule.MtgCncl".Length, true) == 0 ||
                string.Compare(this.mIPMClass,
                0, "IPM.Schedule.Meeting.Canceled", 0,
                "IPM.Schedule.Meeting.Canceled".Length, true) == 0)
            {
                method = "CANCEL";
            }
            return method;
        }

        /// <summary>
        /// Builds the ATTENDEE text and caches it in mAttendee. For response classes it builds a
        /// single line from the sender; otherwise it builds one line per recipient. It relies on
        /// fields that Decode sets, so it is meaningful only after Decode.
        /// </summary>
        public string GetAttendee()
        {
            if (this.mAttendee.Length > 0)
            {
                return this.mAttendee;
            }
            string ipmclass = this.mIPMClass;
            if (string.Compare(ipmclass,
                0, "IPM.Microsoft Schedule.MtgResp", 0,
                "IPM.Microsoft Schedule.MtgResp".Length, true) == 0 ||
                string.Compare(ipmclass,
                0, "IPM.Schedule.Meeting.Resp.", 0, 
                "IPM.Schedule.Meeting.Resp.".Length, true) == 0)
            {
                // The display name falls back to the address when it is empty, so CN is never
                // blank if an address exists.
                string responsor = this.mSenderDisplay;
                string replyMail = this.mSenderMail;
                if (responsor.Length == 0)
                {
                    responsor = replyMail;
                }
                string answer = "ACCEPTED";
                // These are whole-string comparisons, unlike the prefix test above. Only the exact
                // tentative or negative classes change the answer, and for example
                // "IPM.Schedule.Meeting.Resp.Pos" stays ACCEPTED.
                if (string.Compare(ipmclass, "IPM.Schedule.Meeting.Resp.Tent", true) == 0
                    || string.Compare(ipmclass, "IPM.Microsoft Schedule.MtgRespA", true) == 0)
                {
                    answer = "TENTATIVE";
                }
                else if (string.Compare(ipmclass, "IPM.Schedule.Meeting.Resp.Neg", true) == 0
                    || string.Compare(ipmclass, "IPM.Microsoft Schedule.MtgRespN", true) == 0)
                {
                    answer = "DECLINED";
                }
                // The response line has no trailing CRLF, unlike the lines in the recipient
                // branch.
                this.mAttendee = string.Format("ATTENDEE;PARTSTAT={0};CN={1}:MAILTO:{2}",
                    answer, responsor, replyMail);
                return this.mAttendee;
            }
            else
            {
                if (this.mAttendee.Length == 0)
                {
                    // Adds one line per recipient in To, Cc and Bcc order, each ending in CRLF,
                    // all with the same role and RSVP flags. With no recipients mAttendee stays
                    // empty, so the next call builds it again.
                    int c = this.mRecipTo.Count;
                    for (int j = 0; j < c; j++)
                    {
                        MailAddress maxAddr = this.mRecipTo[j] as MailAddress;
                        string rec = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",
                            maxAddr.Name, maxAddr.Address);
                        this.mAttendee += rec.Trim();
                        this.mAttendee += "\r\n";
                    }
                    c = this.mRecipCc.Count;
                    for (int j = 0; j < c; j++)
                    {
                        MailAddress maxAddr = this.mRecipCc[j] as MailAddress;
                        string rec = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",
                            maxAddr.Name, maxAddr.Address);
                        this.mAttendee += rec.Trim();
                        this.mAttendee += "\r\n";
                    }

                    c = this.mRecipBcc.Count;
                    for (int j = 0; j < c; j++)
                    {
                        MailAddress maxAddr = this.mRecipBcc[j] as MailAddress;
                        string rec = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",
                            maxAddr.Name, maxAddr.Address);
                        this.mAttendee += rec.Trim();
                        this.mAttendee += "\r\n";
                    }
                }
            }
            return this.mAttendee;
        }


        /// <summary>
        /// Escapes a note for a calendar text value and folds it into continuation lines. Empty
        /// input is returned unchanged, without the trailing CRLF that every other result gets.
        /// </summary>
        public static string ParseNote(string note)
        {
            int i;
            string newNote;
            int pos;
            int start;

            if (note.Length == 0)
            {
                return note;
            }
            // CRLF pairs become the two characters backslash and n before commas are escaped. A
            // lone LF or CR is left as it is.
            note = note.Replace("\r\n", "\\n");
            note = note.Replace(",", "\\,");
            // Walks the note while tracking the column in pos. For a 200-character ASCII note the
            // output is 75 characters, a fold, 76 characters, another fold, then the last 49
            // characters.
            for (pos = 0, newNote = "", start = 0, i = 0; i < note.Length; i++)
            {
                // Characters from 0xFE up count as two columns, and all others count as one.
                if ((int)note[i] < 0xFE)
                {
                    pos++;
                }
                else
                {
                    pos += 2;
                }
                // On reaching column 76, everything before character i is emitted and "\r\n "
                // starts a continuation line. Character i begins the new line, and pos restarts at
                // 0.
                if (pos == 76)
                {
                    newNote += note.Substring(start, i - start);
                    newNote += "\r\n ";
                    pos = 0;
                    start = i;
                }
                else if (pos == 75 && i < note.Length - 1 && (int)note[i + 1] >= 0xFE)
                {
                    newNote += note.Substring(start, i - start);
                    newNote += "\r\n ";
                    pos = 0;
                    start = i;
                }
                // The last character flushes whatever is still pending since the most recent fold.
                if (i == note.Length - 1)
                {
                    newNote += note.Substring(start, note.Length - start);
                }
            }
            // Trimming removes leading or trailing blanks and line breaks, including a fold's
            // space if the text ended right at a fold, before one CRLF is appended.
            newNote = newNote.Trim(new char[] { ' ', '\t', '\r', '\n' });
            newNote += "\r\n";
            return newNote;
        }




        /// <summary>
        /// Parses one message-level attribute at the cursor, after the caller has consumed the
        /// level byte. The layout is a 4-byte id, a 4-byte length, the data, and a 2-byte trailer.
        /// Every case checks that length bytes remain, throws if not, and moves ms past the data.
        /// It always returns null; its effects are on fields and on mTnefMapiMapper.
        /// </summary>
        private Attachment Decode()
        {
            byte[] buf = null;			// read buffer
            int type = 0;
            byte[] keyBuf = new byte[4];			// key buffer
            if (!GetBytes(keyBuf, 4))
            {
                throw new Exception("Failed to parse TNEF data.");
            }			

            // Only the low 16 bits of the id are used to choose a case below.
            type = (int)IntFromBytes(keyBuf);

            // get attribute type, size and name
            if (!GetBytes(keyBuf, 4))
            {
                throw new Exception(  "Failed to parse TNEF data.");
            } 
            type = 0xFFFF & type;
            int length = IntFromBytes(keyBuf);  
		
            switch (type)
            {
                // The first four data bytes give the code page. If .NET has no encoding for it,
                // Encoding.Default is used, but mCodepage keeps the number for the MAPI mapper.
                case attOEMCODEPAGE:
                    if (ms.Count < length)
                    {
                        throw new Exception(  "Failed to parse TNEF data.");
                    }
                    buf = new byte[length];
                    // The copy reads at ms.Offset, so the cursor is advanced only after the copy.
                    Buffer.BlockCopy((Array)ms.Buffer, ms.Offset, buf, 0, buf.Length);
                    mCodepage = IntFromBytes(buf);
                    try
                    {
                        mEncoding = Encoding.GetEncoding(mCodepage);
                    }
                    catch
                    {
                        mEncoding = Encoding.Default;
                    }
                    ms += length;
                    break;
                // The body attribute is skipped. Body content comes from the MAPI properties after
                // the loop.
                case attBODY:
                    if (ms.Count < length)
                    {
                        throw new Exception(  "Failed to parse TNEF data.");
                    }
                    ms += length;
                    break;
                // Decoded with whatever mEncoding is at this point, so a code page attribute that
                // appears later does not change it.
                case attMESSAGECLASS:
                    if (ms.Count < length)
                    {
                        throw new Exception("Failed to parse TNEF data.");
                    }
                    buf = new byte[length];
                    Buffer.BlockCopy((Array)ms.Buffer, ms.Offset, buf, 0, buf.Length);
                    mIPMClass = RemoveEncode(mEncoding.GetString(buf, 0, buf.Length));
                    ms += length;
                    break;
                case attMAPIPROPS:
                    if (ms.Count < length)
                    {
                        throw new Exception("Failed to parse TNEF data.");
                    }

                    // The mapper is given the cursor at the data start plus the length. The +=
                    // that follows is what moves ms past the data.
                    mTnefMapiMapper.FeedTnefBuffer(ms, length);
                    ms += length;
                    break;
                case attMESSAGEID:
                    if (ms.Count < length)
                    {
                        throw new Exception("Failed to parse TNEF data.");
                    }
                    buf = new byte[length];
                    Buffer.BlockCopy((Array)ms.Buffer, ms.Offset, buf, 0, buf.Length);
                    mMessageId = RemoveEncode(mEncoding.GetString(buf, 0, buf.Length));
                    ms += length;
                    break;
                case attFROM:
                    if (ms.Count < length)
                    {
                        throw new Exception(  "Failed to parse TNEF data.");
                    }
                    ms += length;
                    break;
                case attDATERECD:
                    if (ms.Count < length)
                    {
                        throw new Exception(  "Failed to parse TNEF data.");
                    }
                    // The buffer is at least the size of TnefDateTime, so PtrToStructure never
                    // reads beyond it. For example, a 12-byte attribute fills Year through Second
                    // and leaves DayOfWeek zero.
                    buf = new byte[Math.Max(length, Marshal.SizeOf(typeof(TnefDateTime)))];
                    Buffer.BlockCopy((Array)ms.Buffer, ms.Offset, buf, 0, length);
                    // The structure is built through unmanaged memory, which is freed right after
                    // it is read.
                    IntPtr receivedPtr = Marshal.AllocHGlobal(buf.Length);
                    Marshal.Copy(buf, 0, receivedPtr, buf.Length);
                    mDateReceived = (TnefDateTime)Marshal.PtrToStructure(receivedPtr, typeof(TnefDateTime));
                    // The hour is lowered by one unless it is already zero: 15 becomes 14, and 0
                    // stays 0.
                    if (mDateReceived.Hour > 0)
                    {
                        mDateReceived.Hour--;
                    }
                    Marshal.FreeHGlobal(receivedPtr);
                    ms += length;
                    break;
                case attDATESENT:
                    if (ms.Count < length)
                    {
                        throw new Exception("Failed to parse TNEF data.");
                    }
                    buf = new byte[Math.Max(length, Marshal.SizeOf(typeof(TnefDateTime)))];
                    Buffer.BlockCopy((Array)ms.Buffer, ms.Offset, buf, 0, length);
                    IntPtr sentPtr = Marshal.AllocHGlobal(buf.Length);
                    Marshal.Copy(buf, 0, sentPtr, buf.Length);
                    mDateSent = (TnefDateTime)Marshal.PtrToStructure(sentPtr, typeof(TnefDateTime));
                    Marshal.FreeHGlobal(sentPtr);
                    if (mDateSent.Hour > 0)
                    {
                        mDateSent.Hour--;
                    }
                    // A zero year leaves mTimeSent unchanged. A month or day outside the valid
                    // range makes the DateTime constructor throw ArgumentOutOfRangeException,
                    // which is not caught here.
                    if (mDateSent.Year != 0)
                    {
                        mTimeSent = new DateTime(mDateSent.Year, mDateSent.Month, mDateSent.Day, mDateSent.Hour, mDateSent.Minute, mDateSent.Second);
                    }
                    ms += length;
                    break;
                // Recipient table: a 4-byte count followed by one MAPI property block per
                // recipient.
                case attRECIPTABLE:
                    if (ms.Count < length)
                    {
                        throw new Exception("Failed to parse TNEF data.");
                    }
                    buf = new byte[4];
                    Buffer.BlockCopy((Array)ms.Buffer, ms.Offset, buf, 0, buf.Length);
                    int recipCount = IntFromBytes(buf);
                    // Recipients are walked with recipBuffer, which is obtained from ms.Clone(),
                    // and ms itself is moved past the whole attribute only after the loop.
                    ByteBuffer recipBuffer = ms.Clone();
                    recipBuffer += 4;
                    for (int i = 0; i < recipCount; i++)
                    {
                        TnefMapiMapper recipMapper = new TnefMapiMapper();
                        // Each mapper gets the whole attribute length as its limit. GetEndOffset
                        // is treated as a position in the same array as recipBuffer.Offset, so the
                        // difference moves recipBuffer to the next recipient's block.
                        recipMapper.FeedTnefBuffer(recipBuffer, length);
                        recipBuffer += recipMapper.GetEndOffset() - recipBuffer.Offset;
                        int recipType = recipMapper.GetMapiPropULong(decodedMapiProps.TAG_RECIPIENT_TYPE);
                        string recipName = recipMapper.GetMapiPropStr(decodedMapiProps.TAG_DISPLAY_NAME, mCodepage);
                        string recipAddress = recipMapper.GetMapiPropStr(decodedMapiProps.TAG_EMAIL_ADDRESS, mCodepage);
                        // Type 1 goes to To, 2 to Cc and 3 to Bcc. Any other value is filed under
                        // To.
                        switch (recipType)
                        {
                            case 1:
                                mRecipTo.Add(new MailAddress(recipName, recipAddress));
                                break;
                            case 2:
                                mRecipCc.Add(new MailAddress(recipName, recipAddress));
                                break;
                            case 3:
                                mRecipBcc.Add(new MailAddress(recipName, recipAddress));
                                break;
                            default:
                                mRecipTo.Add(new MailAddress(recipName, recipAddress));
                                break;
                        }
                    }
                    ms += length;
                    break;
                default:
                    if (ms.Count < length)
                    {
                        throw new Exception("Failed to parse TNEF data.");
                    }
                    ms += length;
                    break;
            }
            // Skips the two-byte trailer after the data without checking it. If fewer than two
            // bytes remain, the rest of the input is consumed, so the next level-byte read in the
            // main loop fails and ends decoding.
            if (ms.Count >= 2)
            {
                ms += 2;
            }
            else
            {
                ms += ms.Count;
            }
			
            return null;
        }

        /// <summary>
        /// Parses one attachment-level attribute at the cursor. It handles four ids itself and
        /// rewinds to let Decode() handle any other. It always returns null; its results go into
        /// mLastAttach and mAttachList.
        /// </summary>
        private Attachment DecodeTnefObject()
        {
            int curType = 0;

            byte[] buf = new byte[4];
            if (!GetBytes(buf, 4))
            {
                throw new Exception(  "Failed to parse TNEF data.");
            }
            curType = (int)IntFromBytes(buf);
            int length = 0;
            curType = 0xFFFF & curType;
            switch (curType)
            {
                // attATTACHMENT holds the attachment's MAPI properties and finishes the pending
                // attachment. When there is no pending attachment, its bytes are only skipped.
                case attATTACHMENT:				
                    if (!GetBytes(buf, 4))
                    {
                        throw new Exception(  "Failed to parse TNEF data.");
                    }
                    length = IntFromBytes(buf);
                    // If the declared length runs past the input and an attachment is pending,
                    // that attachment is kept as it is and the rest of the input is consumed,
                    // which ends the loop. With nothing pending, this is an error.
                    if (ms.Count < length)
                    {
                        if (mLastAttach != null)
                        {
                            mAttachList.Add(mLastAttach);
                            mLastAttach = null;
                            ms += ms.Count;
                            break;
                        }
                        else
                        {
                            throw new Exception("Failed to parse TNEF data.");
                        }
                    }
                    
                    if (mLastAttach != null)
                    {

                        // parse mapi sub-properties from TNEF buffer
                        TnefMapiMapper attMapiMapper;
                        attMapiMapper = new TnefMapiMapper();
                        attMapiMapper.FeedTnefBuffer(ms, length);
                        int attachMethod = attMapiMapper.GetMapiPropULong(decodedMapiProps.TAG_ATTACH_METHOD);
                        byte[] mapiPropsAttachmentData = attMapiMapper.GetMapiPropBin(decodedMapiProps.TAG_ATTACHDATA_BIN);
                        // The name is taken from the display name first, then the long file name,
                        // then the short file name.
                        string prop_stream = attMapiMapper.GetMapiPropStr(decodedMapiProps.TAG_DISPLAY_NAME, mCodepage);
                        if (string.IsNullOrEmpty(prop_stream))
                        {
                            prop_stream = attMapiMapper.GetMapiPropStr(decodedMapiProps.TAG_ATTACH_LONG_FILENAME, mCodepage);
                        }

                        if (string.IsNullOrEmpty(prop_stream))
                        {
                            prop_stream = attMapiMapper.GetMapiPropStr(decodedMapiProps.TAG_ATTACH_FILENAME, mCodepage);
                        }

                        if (prop_stream.Length > 0)
                        {
                            // For attach methods 1 and 4, the name is added to the existing
                            // Content-Type as a name parameter and also stored in m_name.
                            if (attachMethod == 4 || attachMethod == 1)
                            {
                                string origType = mLastAttach.ContentType;
                                mLastAttach.Headers.ReplaceHeader("Content-Type",
                                   string.Format("{0};\r\n\tname=\"{1}\"", origType, ParseMailHeader.Decode(prop_stream, "utf-8", HeaderEncodingType.EncodingAuto)));
                                mLastAttach.m_name = prop_stream;
                            }
                        }

                        // A content id becomes a Content-ID header wrapped in angle brackets, and
                        // the bare value is kept in m_cid.
                        string prop_stream2 = attMapiMapper.GetMapiPropStr(decodedMapiProps.TAG_ATTACHMENT_CONTENT_ID, mCodepage);
                        if (prop_stream2.Length > 0)
                        {
                            mLastAttach.Headers.Add("Content-ID", string.Format("<{0}>", prop_stream2));
                            mLastAttach.m_cid = prop_stream2;
                        }

                        // For method 5 with binary data, the part is labelled application/ms-tnef.
                        // It is named "Untitled Attachment" when no name property was found.
                        if (attachMethod == 5)
                        {
                            // seems like this is an attachment containing binary encapsulated TNEF data
                            if (mapiPropsAttachmentData != null)
                            {
                                if (prop_stream.Length == 0)
                                {
                                    prop_stream = "Untitled Attachment";
                                }

                                mLastAttach.Headers.ReplaceHeader("Content-Type",
                                    string.Format("{0};\r\n\tname=\"{1}\"", "application/ms-tnef", ParseMailHeader.Decode(prop_stream, "utf-8", HeaderEncodingType.EncodingAuto)));

                                if (mLastAttach.Name.Length == 0)
                                {
                                    mLastAttach.m_name = "Untitled Attachment";
                                }
                            }
                        }

                        // this is normal attachment data, let's have it
                        if (mapiPropsAttachmentData != null)
                        {
                            mLastAttach.m_data = mapiPropsAttachmentData;
                            mLastAttach.m_startIndex = 0;
                            mLastAttach.m_len = (int)mLastAttach.m_data.Length;
                        }

                        // If no data arrived from either source, a two-byte CRLF placeholder is
                        // stored, so every listed attachment has non-null m_data.
                        if (mLastAttach.m_data == null)
                        {
                            byte[] internalBuffer = new byte[2];

                            internalBuffer[0] = 0x0d;
                            internalBuffer[1] = 0x0a;
                            mLastAttach.m_data = internalBuffer;
                            mLastAttach.m_startIndex = 0;
                            mLastAttach.m_len = 2;
                        }

                        mAttachList.Add(mLastAttach);
                        mLastAttach = null;
                    }
                    // Moves past the property data and its two-byte trailer.
                    ms += length;
                    ms += 2;
                    break;
                case attATTACHTITLE:
                    if (!GetBytes(buf, 4))
                    {
                        throw new Exception(  "Failed to parse TNEF data.");
                    }
                    length = IntFromBytes(buf);

                    if (ms.Count < length)
                    {
                        throw new Exception(  "Failed to parse TNEF data.");
                    }
                    // The title's last byte is dropped as its terminator, and any other NUL
                    // characters are then removed by RemoveEncode.
                    byte[] titleData = new byte[length - 1];
                    Buffer.BlockCopy((Array)ms.Buffer, ms.Offset, titleData, 0, titleData.Length);
                    mAttachTitle = mEncoding.GetString(titleData, 0, titleData.Length);
                    mAttachTitle = RemoveEncode(mAttachTitle);
                    if (mLastAttach != null)
                    {
                        // The Content-Type is guessed from the title's file name, and the title is
                        // added as the name parameter. The header is added as one raw line rather
                        // than as a name and value.
                        mLastAttach.Headers.Add(string.Format("Content-Type:{0};\r\n\tname=\"{1}\"",
                            ParseMailHeader.GetTypeFromFileName(mAttachTitle),
                            ParseMailHeader.Decode(mAttachTitle, mEncoding.HeaderName, HeaderEncodingType.EncodingAuto)));
                        mLastAttach.m_noheader = true;
                    }
                    ms += length;
                    ms += 2;
                break;
                // Marks the start of a new attachment; its data is skipped. A pending attachment
                // that never received attATTACHMENT is replaced here and is not added to the list.
                case attATTACHRENDDATA:
                    if (!GetBytes(buf, 4))
                    {
                        throw new Exception(  "Failed to parse TNEF data.");
                    }
                    length = IntFromBytes(buf);

                    if (ms.Count < length)
                    {
                        throw new Exception(  "Failed to parse TNEF data.");
                    }

                    mLastAttach = new Attachment();
                    mLastAttach.m_noheader = true;
					
                    ms +=length;
                    ms += 2;
                break;
                case attATTACHDATA:
                    if (!GetBytes(buf, 4))
                    {
                        throw new Exception(  "Failed to parse TNEF data.");
                    }
                    length = IntFromBytes(buf);
                    if (ms.Count < length)
                    {
                        throw new Exception(  "Failed to parse TNEF data.");
                    }
                    // Data arriving with no pending attachment is skipped.
                    if (mLastAttach != null)
                    {
                        byte[] data = new byte[length];
                        Buffer.BlockCopy((Array)ms.Buffer, ms.Offset, data, 0, data.Length);
                        mLastAttach.m_data = data;
                        mLastAttach.m_startIndex = 0;
                        mLastAttach.m_len = (int)mLastAttach.m_data.Length;
                    }
                    ms += length;
                    ms += 2;
                break;
                default:
                    // Steps back over the id just read so that Decode() can read the id and length
                    // itself. For example, attATTACHCREATEDATE reaches Decode's default case and
                    // is skipped by its length.
                    ms += -4;
                    Decode();
                    break;
            }
            return null;
        }

        /// <summary>
        /// Builds calendar text for scheduling classes and returns "" for any other class. It first
        /// fills mAttendee through GetAttendee, and it reads sender and summary fields that only
        /// Decode sets.
        /// </summary>
        public string Recipient()
        {
            GetAttendee();
            // The organizer line is built once from the sender and is left empty when the method
            // is REPLY.
            if (mOrganizer.Length == 0)
            {
                if (string.Compare(GetMeetingMethod(), "reply", true) != 0)
                {
                    mOrganizer = string.Format("ORGANIZER;CN={0}:MAILTO:{1}",
                        mSenderDisplay, mSenderMail);
                }
            }
            // These are prefix tests, ignoring case, on three class families, using the same
            // string.Compare form as GetMeetingMethod.
            if (string.Compare(this.mIPMClass, 0, "IPM.Microsoft Schedule.", 0, "IPM.Microsoft Schedule.".Length, true) == 0
                || string.Compare(this.mIPMClass, 0, "IPM.Schedule.Meeting", 0, "IPM.Schedule.Meeting".Length, true) == 0
                || string.Compare(this.mIPMClass, 0, "IPM.Appointment", 0, "IPM.Appointment".Length, true) == 0)
            {
                string method = "METHOD:" + GetMeetingMethod();
                method += "\r\n";
                // The mapper combines the METHOD line, summary, organizer and attendee text into
                // the returned body, which is also stored in mMethod.
                this.mMethod = this.mTnefMapiMapper.BuildAppointmentBody(this.mCodepage,
                    method, this.mSummary, this.mOrganizer, this.mAttendee);
                return this.mMethod;
            }
            return "";
        }

        /// <summary>
        /// Builds vCard 2.1 text from the contact properties in mTnefMapiMapper, decoding every
        /// string with code page 65001 (UTF-8) to match the CHARSET=utf-8 parameters. The note
        /// argument becomes a quoted-printable NOTE. This must run after Decode has filled the
        /// mapper.
        /// </summary>
        public string ContactStream(string note)
        {
            string strVCard = "BEGIN:VCARD\r\n";
            strVCard += "VERSION:2.1\r\n";
            string strItem = this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.TAG_DISPLAY_NAME, 65001);
            // FN falls back to the company name and is left out only when both values are empty.
            if (strItem.Length == 0)
            {
                strItem = this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagCompanyName, 65001);
            }
            if (strItem.Length > 0)
            {
                strVCard += string.Format("FN;CHARSET=utf-8:{0}\r\n", strItem);
            }
            // These lines, like the TEL, URL and FBURL lines, are emitted even when the property
            // is empty, which gives lines such as "NICKNAME;CHARSET=utf-8:".
            strVCard += string.Format("NICKNAME;CHARSET=utf-8:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagNickname, 65001));
            strVCard+=string.Format("X-EVOLUTION-SPOUSE;CHARSET=utf-8:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagSpouseName, 65001));
            strVCard+=string.Format("X-EVOLUTION-MANAGER;CHARSET=utf-8:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagManager, 65001));
            strVCard+=string.Format("X-EVOLUTION-ASSISTANT;CHARSET=utf-8:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagAssistant, 65001));                
            strItem = this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagCompanyName, 65001);
            if (strItem.Length > 0)
            {
                // ORG is written only when there is a company name. The department is added after
                // a semicolon when it is present.
                strVCard += string.Format("ORG;CHARSET=utf-8:{0}", strItem );
                string comp=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagDepartmentName, 65001);
                if(comp.Length>0)
                {
                    strVCard += string.Format(";{0}", comp);
                }
                strVCard+="\r\n";
            }
            strVCard+=string.Format("X-EVOLUTION-OFFICE;CHARSET=utf-8:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagOfficeLocation, 65001));
            strVCard+=string.Format("TITLE;CHARSET=utf-8:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagTitle, 65001));
            strVCard+=string.Format("ROLE;CHARSET=utf-8:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagProfession, 65001));
            // Trailing line breaks are trimmed first, so a note made only of line breaks produces
            // no NOTE line. The value starts with an encoded CRLF and a soft line break.
            string notestr = note.TrimEnd(new char[] { '\r', '\n' });
            if (notestr.Length > 0)
            {
                strVCard += "NOTE;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:=0D=0A=\r\n ";
                strVCard += ParseMailHeader.ToQuotedPrintable(notestr);
                strVCard += "\r\n";
            }
            bool bHaveAddress=false;
            // An ADR line is written when any of the six address properties exists, checked
            // through GetMapiPropBin returning non-null, even if their string values turn out to
            // be empty.
            if (this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagWorkAddressPostOfficeBox) != null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagWorkAddressStreet) != null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagWorkAddressCity) !=null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagWorkAddressState) !=null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagWorkAddressPostalCode) !=null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagWorkAddressCountry)!=null)
            {
                bHaveAddress=true;
            }
            if(bHaveAddress==true)
            {
                // Field order is post office box, an empty extended-address slot (hence the ";;"),
                // street, city, state, postal code and country. Each non-empty part is
                // quoted-printable encoded.
                strVCard+="ADR;WORK;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagWorkAddressPostOfficeBox, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";;";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagWorkAddressStreet, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagWorkAddressCity, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagWorkAddressState, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagWorkAddressPostalCode, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagWorkAddressCountry, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+="\r\n";
            }
            bHaveAddress=false;
            if(this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagHomeAddressPostOfficeBox)!=null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagHomeAddressStreet)!=null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagHomeAddressCity)!=null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagHomeAddressState) !=null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagHomeAddressPostalCode) !=null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagHomeAddressCountry) !=null)
            {
                bHaveAddress= true;
            }
            if(bHaveAddress==true)
            {
                strVCard+="ADR;HOME;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagHomeAddressPostOfficeBox, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";;";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagHomeAddressStreet, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagHomeAddressCity, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagHomeAddressState, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagHomeAddressPostalCode, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagHomeAddressCountry, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+="\r\n";
            }
            bHaveAddress=false;
            if(this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagOtherAddressPostOfficeBox)!=null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagOtherAddressStreet)!=null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagOtherAddressCity)!=null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagOtherAddressState) !=null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagOtherAddressPostalCode) !=null
                || this.mTnefMapiMapper.GetMapiPropBin(decodedMapiProps.PidTagOtherAddressCountry) !=null)
            {
                bHaveAddress= true;
            }
            if(bHaveAddress==true)
            {
                strVCard+="ADR;OTHER;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagOtherAddressPostOfficeBox, 65001);
                if (strItem.Length > 0)
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";;";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagOtherAddressStreet, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagOtherAddressCity, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagOtherAddressState, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagOtherAddressPostalCode, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+=";";
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagOtherAddressCountry, 65001);
                if(strItem.Length>0) 
                    strVCard += ParseMailHeader.ToQuotedPrintable(strItem);
                strVCard+="\r\n";
            }
            strVCard+=string.Format("TEL;X-EVOLUTION-CALLBACK:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagCallbackTelephoneNumber, 65001));
            strVCard+=string.Format("TEL;PREF:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagPrimaryTelephoneNumber, 65001));
            strVCard+=string.Format("TEL;CELL:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagCellularTelephoneNumber, 65001));
            strVCard+=string.Format("TEL;X-EVOLUTION-RADIO:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagRadioTelephoneNumber, 65001));
            strVCard+=string.Format("TEL;CAR:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagCarTelephoneNumber, 65001));
            strVCard+=string.Format("TEL;VOICE:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagOtherTelephoneNumber, 65001));
            strVCard+=string.Format("TEL;PAGER:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagPagerTelephoneNumber, 65001));
            strVCard+=string.Format("TEL;X-EVOLUTION-TELEX:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagTelexNumber, 65001));
            strVCard+=string.Format("TEL;ISDN:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagInternationalISDNNumber, 65001));
            strVCard+=string.Format("TEL;HOME:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagHomeTelephoneNumber, 65001));
            strVCard+=string.Format("TEL;X-EVOLUTION-TTYTDD:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagTelecommunicationsDeviceForDeafTelephoneNumber, 65001));
            strVCard+=string.Format("TEL;HOME;VOICE:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagHomeTelephoneNumber2, 65001));
            strVCard+=string.Format("TEL;X-EVOLUTION-ASSISTANT:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagAssistantTelephoneNumber, 65001));
            strVCard+=string.Format("TEL;WORK:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagCompanyMainPhoneNumber, 65001));
            strVCard+=string.Format("TEL;WORK;VOICE:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagBusinessTelephoneNumber2, 65001));
            strVCard+=string.Format("TEL;WORK;VOICE:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagBusinessTelephoneNumber, 65001));
            strVCard+=string.Format("TEL;PREF;FAX:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagPrimaryFaxNumber, 65001));
            strVCard+=string.Format("TEL;WORK;FAX:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagBusinessFaxNumber, 65001));
            strVCard+=string.Format("TEL;HOME;FAX:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagHomeFaxNumber, 65001));
            // The first email falls back to the original display name and then to the display
            // name. The second and third use only the first of those fallbacks. Empty results give
            // no EMAIL line.
            strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidLidEmail1EmailAddress, 65001);
            if(strItem.Length==0)
            {
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidLidEmail1OriginalDisplayName, 65001);
                if(strItem.Length==0)
                {
                    strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidLidEmail1DisplayName, 65001);
                }
            }
            if(strItem.Length>0)
            {
                strVCard+=string.Format("EMAIL:{0}\r\n",strItem);
            }
            strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidLidEmail2EmailAddress, 65001);
            if(strItem.Length==0)
            {
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidLidEmail2OriginalDisplayName, 65001);
            }
            if(strItem.Length>0)
            {
                strVCard+=string.Format("EMAIL:{0}\r\n",strItem);
            }
            strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidLidEmail3EmailAddress, 65001);
            if(strItem.Length==0)
            {
                strItem=this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidLidEmail3OriginalDisplayName, 65001);
            }
            if(strItem.Length>0)
            {
                strVCard+=string.Format("EMAIL:{0}\r\n",strItem);
            }
            strVCard+=string.Format("URL:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagWebPage, 65001));
            strVCard+=string.Format("FBURL:{0}\r\n",this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidTagFreeBusyLocation, 65001));
            long a_time;
            // The value is used as a FILETIME. Zero means the date is absent, and a value that
            // FromFileTimeUtc rejects is ignored by the catch below.
            a_time=this.mTnefMapiMapper.GetMapiPropDouble(decodedMapiProps.PidTagBirthday);
            if(a_time!=0)
            {
                try
                {
                    DateTime dt;
                    dt=DateTime.FromFileTimeUtc(a_time);
                    // Formatted as year-month-day with a two-digit month and day, for example
                    // 1980-03-07.
                    strVCard+=string.Format("BDAY:{0}-{1}-{2}\r\n",dt.Year,dt.Month.ToString("d2"),dt.Day.ToString("d2"));
                }
                catch
                {
                    
                }

            }
            a_time=this.mTnefMapiMapper.GetMapiPropDouble(decodedMapiProps.PidTagWeddingAnniversary);
            if(a_time!=0)
            {
                try
                {
                    DateTime dt;
                    dt=DateTime.FromFileTimeUtc(a_time);
                    strVCard+=string.Format("X-EVOLUTION-ANNIVERSARY:{0}-{1}-{2}\r\n",dt.Year,dt.Month.ToString("d2"),dt.Day.ToString("d2"));
                }
                catch
                {
                    
                }

            }
            strVCard+="END:VCARD\r\n";
            return strVCard;
        }

        /// <summary>
        /// Entry point. It resets the cursor, the attachment list and mAttachCount, but not the
        /// other fields. It runs the attribute loop, then adds a read receipt and body parts, reads
        /// sender and S/MIME properties, and finally rewrites attachments for S/MIME classes. It
        /// throws when no signature is found or an attribute is truncated.
        /// </summary>
        public Attachment[] Decode(byte[] buf, bool isDecodeBody)
        {
            this.mDecodeBody = isDecodeBody;
            mAttachCount = 0;
            mAttachList.Clear();
            // The explicit ByteBuffer conversion starts the cursor at the beginning of buf.
            ms=(ByteBuffer)buf;
			
            if (!FindAndSkipSignature())
            {
                throw new Exception(  "Failed to find the TNEF signature.");
            }
            byte[] keyBuf = new byte[4];			// key buffer
            // The two bytes after the signature are read and parsed, but the value is not used.
            if (!GetBytes(keyBuf, 2))
            {
                throw new Exception(  "Failed to get the TNEF key.");
            }

            // get TNEF key
            ShortFromBytes(keyBuf);
            bool notLoop = false;
            // Runs until the input ends, which happens when the level byte cannot be read, or
            // until a level byte other than 1 or 2 appears.
            do
            {
                if (!GetBytes(keyBuf, 1))
                {
                    break;                    
                }
                int curLevel = (int)keyBuf[0];
                switch (curLevel)
                {
                    case LVL_MESSAGE:
                        Decode();
                        break;
                    case LVL_ATTACHMENT:
                        DecodeTnefObject();
                        break;
                    default:
                        notLoop = true;
                        break;
                }
            } while (!notLoop);
            // An exact (case-insensitive) read-receipt class adds a synthesized UTF-8 text part.
            // Its lines use mTo, mCc and mSubject, and the To and Cc lines are left out when they
            // are empty.
            if (string.Compare(mIPMClass, "IPM.Microsoft Mail.Read Receipt", true) == 0)
            {
                Attachment rrp = null;
                rrp = new Attachment();                
                rrp.Headers.Add("Content-Type: text/plain; charset=\"utf-8\";\r\n\tname=\"read receipt.txt\"");
                string bodyText = "Your message\r\n\r\n";
                if (this.mTo.Length > 0)
                {
                    bodyText += "\tTo: " + mTo;
                    bodyText += "\r\n";
                }
                if (this.mCc.Length > 0)
                {
                    bodyText += "\tCc: " + mCc;
                    bodyText += "\r\n";
                }
                bodyText += "\tSubject: " + mSubject;
                bodyText += "\r\n\r\nwas read on ";
                // A DateTime built from attDATESENT has Unspecified kind, and ToLocalTime treats
                // that kind as UTC. The DateTime.Now default is already local and is not shifted.
                bodyText += mTimeSent.ToLocalTime().ToString();
                byte[] recDatas;
                recDatas = Encoding.UTF8.GetBytes(bodyText);
                rrp.m_data = recDatas;
                rrp.m_startIndex = 0;
                rrp.m_len = rrp.m_data.Length;
                rrp.m_noheader = true;
                mAttachList.Add(rrp);

            }
            if (mDecodeBody)
            {
                byte[] bodyData;
                // An RTF body from the MAPI properties is converted to HTML. If conversion gives
                // nothing, the raw RTF is attached instead.
                bodyData = this.mTnefMapiMapper.RTFBodyData();
                if (bodyData != null)
                {
                    RtfToHtmlConverter converter = new RtfToHtmlConverter();
                    string html = converter.Convert(bodyData);
                    if (!String.IsNullOrEmpty(html))
                    {
                        Attachment bodyattach = new Attachment();
                        // mAttachCount was reset to 0 above, so this name comes out as
                        // BODY000.HTM.
                        string strName=string.Format("BODY{0}.HTM",mAttachCount.ToString("d3"));
                        bodyattach.m_noheader = true;
                        bodyattach.Headers.Add(string.Format("Content-Type:text/html;\r\n\tcharset={0};\r\n\tname=\"{1}\"",
                            "utf-8", strName));
                        byte[] data = Encoding.UTF8.GetBytes(html);
                        bodyattach.m_startIndex = 0;
                        bodyattach.m_len = data.Length;
                        bodyattach.m_data = new byte[data.Length];
                        Buffer.BlockCopy((Array)data, 0, (Array)bodyattach.m_data, 0, data.Length);
                        mAttachList.Add(bodyattach);
                    }
                    else
                    {
                        Attachment bodyattach = new Attachment();
                        string strName = string.Format("BODY{0}.RTF", mAttachCount.ToString("d3"));
                        bodyattach.m_noheader = true;
                        bodyattach.Headers.Add(string.Format("Content-Type:application/rtf;\r\n\tcharset={0};\r\n\tname=\"{1}\"", "utf-8", strName));
                        bodyattach.m_startIndex = 0;
                        bodyattach.m_len = bodyData.Length;
                        bodyattach.m_data = new byte[bodyData.Length];
                        Buffer.BlockCopy((Array)bodyData, 0, (Array)bodyattach.m_data, 0, bodyData.Length);
                        mAttachList.Add(bodyattach);
                    }
                }

                // An HTML body is attached in addition to any RTF-derived part, keeping its
                // original bytes and labelling them with a detected charset.
                byte[] htmlData = this.mTnefMapiMapper.HtmlBodyData();
                if (htmlData != null)
                {
                    Attachment htmlattach = new Attachment();
                    string htmlName = string.Format("BODY{0}.HTM", mAttachCount.ToString("d3"));
                    htmlattach.m_noheader = true;
                    string htmlText = "";
                    // Only the first 2048 bytes are decoded for charset sniffing.
                    if (htmlData.Length < 2048)
                    {
                        htmlText = Encoding.Default.GetString(htmlData, 0, htmlData.Length);
                    }
                    else
                    {
                        htmlText = Encoding.Default.GetString(htmlData, 0, 2048);
                    }
                    // Zero bytes at positions 1, 3 and 5 are taken to mean UTF-16 little-endian
                    // text, so the whole body is decoded as Unicode for the search.
                    if (htmlData.Length > 6 && htmlData[1] == 0 && htmlData[3] == 0 && htmlData[5] == 0)
                    {
                        htmlText = Encoding.Unicode.GetString(htmlData, 0, htmlData.Length);
                    }
                    // A meta charset wins. Otherwise the charset is derived from mCodepage.
                    string charset = GetTextCodePage(htmlText);
                    if (charset.Length == 0)
                    {
                        charset = ParseMailHeader.GetCharsetFromCodepage(mCodepage);
                    }
                    htmlattach.Headers.Add(string.Format("Content-Type:text/html;\r\n\tcharset={0};\r\n\tname=\"{1}\"",
                        charset, htmlName));
                    htmlattach.m_startIndex = 0;
                    htmlattach.m_len = htmlData.Length;
                    htmlattach.m_data = new byte[htmlData.Length];
                    Buffer.BlockCopy((Array)htmlData, 0, (Array)htmlattach.m_data, 0, htmlData.Length);
                    mAttachList.Add(htmlattach);
                }
            }
            // These fields are set only here, after the bodies are built, so GetAttendee,
            // Recipient and the read receipt text cannot see them until Decode has returned or
            // reached this point.
            mSenderDisplay = this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.DISP_SENDER_NAME, this.mCodepage);
            mSenderMail = this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.DISP_SENDER_EMAIL, this.mCodepage);
            mSummary = this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.TAG_SUBJECT, this.mCodepage);
            // An empty subject falls back to the conversation topic.
            if (mSummary.Length == 0)
            {
                mSummary = this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.TAG_CONVERSATION_TOPIC, this.mCodepage);
            }
            mMessageClass = this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.TAG_MESSAGE_CLASS, this.mCodepage);
            mSmimeContentType = this.mTnefMapiMapper.GetMapiPropStr(decodedMapiProps.PidNameContentType, this.mCodepage);
            Attachment[] attach=new Attachment[mAttachList.Count];
            int count = mAttachList.Count;
            for (int i = 0; i < count; i++)
            {
                attach[i] = mAttachList[i] as Attachment;
                Attachment tf = attach[i];
                // For the multipart-signed class, every returned part, including synthesized ones,
                // is relabelled message/rfc822 with the name smimemapi.eml. Its data is not
                // changed.
                if (string.Compare(mMessageClass, "IPM.Note.SMIME.MultipartSigned", true) == 0)
                {
                    tf.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"",
                        "message/rfc822", ParseMailHeader.Decode("smimemapi.eml", "utf-8", HeaderEncodingType.EncodingAuto)));
                    tf.m_name = "smimemapi.eml";
                }
                else if (this.mSmimeContentType.IndexOf("signed-data") != -1)
                {
                    byte[] org_buf, enc_buf;
                    string smime;
                    tf.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"",
                        "message/rfc822", ParseMailHeader.Decode("smimemapi.eml", "utf-8", HeaderEncodingType.EncodingAuto)));
                    smime = "MIME-Version: 1.0;\r\nContent-Type: application/pkcs7-mime; smime-type=signed-data;\r\n\tname=\"smime.p7m\"\r\n";
                    smime += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";
                    smime += "Content-Transfer-Encoding: base64\r\n\r\n";
                    org_buf = Encoding.Default.GetBytes(smime);
                    enc_buf = ParseMailHeader.SplitString(tf.m_data, 76, "\r\n");
                    tf.m_len = (int)org_buf.Length + enc_buf.Length;
                    tf.m_data = new byte[org_buf.Length + enc_buf.Length];
                    Buffer.BlockCopy((Array)org_buf, 0, (Array)tf.m_data, 0, org_buf.Length);
                    Buffer.BlockCopy((Array)enc_buf, 0, (Array)tf.m_data, org_buf.Length, enc_buf.Length);
                    tf.m_name = "smimemapi.eml";
                }
                else if (this.mSmimeContentType.IndexOf("enveloped-data") != -1)
                {
                    byte[] org_buf, enc_buf;
                    string smime;
                    tf.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"",
                        "message/rfc822", ParseMailHeader.Decode("smimemapi.eml", "utf-8", HeaderEncodingType.EncodingAuto)));
                    smime = "MIME-Version: 1.0;\r\nContent-Type: application/pkcs7-mime; smime-type=enveloped-data;\r\n\tname=\"smime.p7m\"\r\n";
                    smime += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";
                    smime += "Content-Transfer-Encoding: base64\r\n\r\n";
                    org_buf = Encoding.Default.GetBytes(smime);
                    enc_buf = ParseMailHeader.SplitString(tf.m_data, 76, "\r\n");
                    tf.m_len = (int)org_buf.Length + enc_buf.Length;
                    tf.m_data = new byte[org_buf.Length + enc_buf.Length];
                    Buffer.BlockCopy((Array)org_buf, 0, (Array)tf.m_data, 0, org_buf.Length);
                    Buffer.BlockCopy((Array)enc_buf, 0, (Array)tf.m_data, org_buf.Length, enc_buf.Length);
                    tf.m_name = "smimemapi.eml";
                }
            }
            return attach;
        }

        /// <summary>
        /// Looks for the signature in 4-byte steps from the cursor and leaves ms just past it. Only
        /// offsets that are multiples of four are tested: a signature at offset 8 is found after
        /// checking 0 and 4, but one at offset 2 is not. Returns false once fewer than four bytes
        /// remain.
        /// </summary>
        private bool FindAndSkipSignature()
        {
            byte[] keyBuf = new byte[4];
            while (ms.Count >= 4)
            {
                Buffer.BlockCopy((Array)ms.Buffer, ms.Offset, keyBuf, 0, 4);
                switch ((IntFromBytes(keyBuf)))
                {
                    case TNEFSIGNATURE:
                        ms += 4;
                        return true;
                    default:
                        ms += 4;
                        break;
                }
            }
            return false;
        }

        /// <summary>
        /// Seven 16-bit fields, 14 bytes, filled in declaration order straight from the raw TNEF
        /// date bytes by Marshal.PtrToStructure. Reordering or resizing the fields changes how the
        /// dates are read.
        /// </summary>
        public struct TnefDateTime
        {
            public short Year;
            public short Month;
            public short Day;
            public short Hour;
            public short Minute;
            public short Second;
            public short DayOfWeek;
        }
    }
}
