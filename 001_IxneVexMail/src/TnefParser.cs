/*
 * Reads a TNEF byte stream into a list of Attachment parts and keeps message-level data for later
 * output. ParseTnef finds the signature and then loops over level-tagged records. It sends message
 * records to parseTNEF_attribute and attachment records to parseTNEF_attachment. The attachment
 * parser builds one pending attachment at a time in the field ma and adds it to the parts list
 * when that attachment's MAPI property block arrives. Both record parsers share the cursor, the
 * text encoding chosen from the OEM code page record, and the MapiParser property store.
 * BuildAttendees, BuildCalendar and BuildVCard then turn the collected fields and properties into
 * vCalendar and vCard text, so they are meant to run after ParseTnef.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace IxneVexMail
{
    /// <summary>
    /// Holds the parse state for one TNEF stream. Fields are filled as records are read, so an
    /// instance carries the results of its latest ParseTnef call, plus whatever that call does not
    /// reset.
    /// </summary>
    internal class TnefParser
    {
        #region TNEF Object Property Desc

        /// <summary>
        /// Compared against LInt of four bytes, so in the stream the signature is stored low byte
        /// first.
        /// </summary>
        private const int szTNEFSignature = 0x223E9F78;
        /// <summary>
        /// Values of the level byte that starts every record. Any other value ends the main loop in
        /// ParseTnef.
        /// </summary>
        private const int lvlMessage = 0x01;
        private const int lvlAttachment = 0x02;

        // MAPI property types
        private const int ptUnspecified = 0x0000;
        private const int ptNull = 0x0001;
        private const int ptI2 = 0x0002;
        private const int ptLong = 0x0003;
        private const int ptR4 = 0x0004;
        private const int ptDouble = 0x0005;
        private const int ptCurrency = 0x0006;
        private const int ptAppTime = 0x0007;
        private const int ptError = 0x000A;
        private const int ptBoolean = 0x000B;
        private const int ptObject = 0x000D;
        private const int ptI8 = 0x0014;
        private const int ptString8 = 0x001E;
        private const int ptUnicode = 0x001F;
        private const int ptSysTime = 0x0040;
        private const int ptClsid = 0x0048;
        private const int ptBinary = 0x0102;

        // MAPI property ids
        private const int propRtfCompressed = 0x1009;
        private const int propHtml = 0x1013;
        private const int propBody = 0x1000;
        private const int propDisplayName = 0x3001;
        private const int propAttachX400Parameters = 0x3700;
        private const int propAttachDataBinary = 0x3701;
        private const int propAttachEncoding = 0x3702;
        private const int propAttachExtension = 0x3703;
        private const int propAttachFilename = 0x3704;
        private const int propAttachMethod = 0x3705;
        private const int propAttachLongFilename = 0x3707;
        private const int propAttachContentId = 0x3712;

        private const int saNull = 0x0;
        private const int saLessThan = 0x1;
        private const int saEqualTo = 0x2;
        private const int saLessThanEqualTo = 0x3;
        private const int saGreaterThan = 0x4;
        private const int saGreaterThanEqualTo = 0x5;
        private const int saNotEqualTo = 0x6;
        private const int saBitMaskEqualToZero = 0x7;
        private const int saBitMaskNotEqualToZero = 0x8;
        private const int saSubString = 0x9;

        private const int aaNone = 0x0;
        private const int aaAttachData = 0x1;
        private const int aaAttachMetaFile = 0x2;
        private const int aaMAPI = 0x6;
        private const int aaOLE = 0x7;
        private const int aaAttachEmbedded = 0x8;
        private const int aaAttachOLE = 0x09;

        // TNEF attribute ids
        private const int attFrom = 0x8000;
        private const int attSubject = 0x8004;
        private const int attDateSent = 0x8005;
        private const int attDateRecd = 0x8006;
        private const int attMessageStatus = 0x8007;
        private const int attMessageClass = 0x8008;
        private const int attMessageID = 0x8009;
        private const int attParentID = 0x800A;
        private const int attConversationID = 0x800B;
        private const int attBody = 0x800C;
        private const int attPriority = 0x800D;
        private const int attAttachData = 0x800F;
        private const int attAttachTitle = 0x8010;
        private const int attAttachMetaFile = 0x8011;
        private const int attAttachCreateDate = 0x8012;
        private const int attAttachModifyDate = 0x8013;
        private const int attDateModified = 0x8020;
        private const int attAttachTransportFilename = 0x9001;
        private const int attAttachRenddata = 0x9002;
        private const int attMAPIProps = 0x9003;
        private const int attRecipTable = 0x9004;
        private const int attAttachment = 0x9005;
        private const int attTnefVersion = 0x9006;
        private const int attOemCodepage = 0x9007;
        private const int attOriginalMessageClass = 0x9008;

        #endregion

        #region Member Functions

        /// <summary>
        /// Shared read position over the whole input. chop, check_signature and both record parsers
        /// move it, and each record parser leaves it at the next level byte.
        /// </summary>
        private ByteCursor cursor;
        /// <summary>
        /// Filled from the attDateRecd record by copying its bytes into the TnefHeader layout.
        /// </summary>
        internal TnefHeader FirstHeader;
        /// <summary>
        /// Filled from the attDateSent record. Its fields also set sentDate when the year is
        /// nonzero.
        /// </summary>
        internal TnefHeader SecondHeader;
        /// <summary>
        /// Attachment under construction. The attAttachRenddata record creates it, title and data
        /// records fill it, and the attAttachment property block adds it to parts and sets it back
        /// to null. While it is null, title, data and property records are read past with no
        /// effect.
        /// </summary>
        private Attachment ma;
        /// <summary>
        /// Number used in the BODYnnn names of the RTF and HTML body parts. ParseTnef sets it to
        /// zero, so the names come out as BODY000.RTF and BODY000.HTM.
        /// </summary>
        private int m_dwBodyNum;

        /// <summary>
        /// Last attachment title read, with NUL characters already removed.
        /// </summary>
        string strFilename = "";
        /// <summary>
        /// Output parts in the order they are produced: each attachment as it completes, then a
        /// read receipt part, then the body parts when expanding.
        /// </summary>
        List<Attachment> parts = new List<Attachment>();
        /// <summary>
        /// When true, ParseTnef also adds the RTF and HTML bodies from the property store as parts.
        /// </summary>
        bool bExpand = true;
        /// <summary>
        /// Decoder for string records. It stays UTF-8 until an OEM code page record is read, so
        /// string records that come before that record are decoded as UTF-8.
        /// </summary>
        Encoding strEncoding = Encoding.UTF8;
        /// <summary>
        /// Code page value passed to MapiParser string reads and to ANSI2CodePage. It is replaced
        /// by the first four bytes of the OEM code page record.
        /// </summary>
        private int m_dwNameCharSet = 20127;

        /// <summary>
        /// ParseTnef fills this from the Subject property, or from ConversationTopic when Subject
        /// is empty. BuildCalendar passes it to BuildVCalendarEvent.
        /// </summary>
        internal string sender = "";
        /// <summary>
        /// Filled at the end of ParseTnef from SenderName and SenderEmailAddress. Used as the
        /// organizer in calendar output and as the single attendee line for meeting responses.
        /// </summary>
        internal string organizerName = "";
        internal string organizerAddress = "";
        /// <summary>
        /// Set from the text of the attMessageID record.
        /// </summary>
        internal string subjectText = "";
        internal string senderAddress = "";
        /// <summary>
        /// Replaced by the attMessageClass record, and this default stays when no such record
        /// appears. It decides the read receipt part, the meeting method and which attendee lines
        /// are built.
        /// </summary>
        internal string messageClass = "IPM.Microsoft Mail.Note";
        internal string toLine = "";
        internal string ccLine = "";
        internal string bccLine = "";
        internal string subject = "";
        internal string body = "";
        /// <summary>
        /// Starts as the time the instance was created. Only a sent-date record with a nonzero year
        /// replaces it.
        /// </summary>
        internal DateTime sentDate = DateTime.Now;
        /// <summary>
        /// Filled from the recipient table record by recipient type. ParseTnef does not clear these
        /// lists, so a second parse on the same instance appends to them.
        /// </summary>
        internal List<MailAddress> toRecipients = new List<MailAddress>();
        internal List<MailAddress> ccRecipients = new List<MailAddress>();
        internal List<MailAddress> bccRecipients = new List<MailAddress>();
        /// <summary>
        /// Cache for BuildAttendees: once it is non-empty it is returned as it is.
        /// </summary>
        public string attendeeLines = "";
        /// <summary>
        /// ORGANIZER line for the calendar. BuildCalendar fills it only when it is empty and the
        /// method is not REPLY.
        /// </summary>
        public string organizerLine = "";
        /// <summary>
        /// Result of BuildCalendar. It stays unchanged when the message class is not a schedule or
        /// meeting class.
        /// </summary>
        public string calendarText = "";
        /// <summary>
        /// The MessageClass and NamedContentType properties, read at the end of ParseTnef. They
        /// choose which S/MIME rewriting is applied to the parts.
        /// </summary>
        private string strClass = "";
        private string strMessage = "";
        /// <summary>
        /// Message-level MAPI properties, filled by each attMAPIProps record. The body, calendar
        /// and vCard builders read from it.
        /// </summary>
        public MapiParser properties = new MapiParser();

        #endregion

        #region Initialize Functions

        /// <summary>
        /// Reads the first four bytes as a little-endian 32-bit value. For example {0x01, 0x02,
        /// 0x00, 0x00} gives 0x0201, which is 513. A top byte of 0x80 or more yields a negative
        /// int, which the record parsers reject as a length.
        /// </summary>
        private static int LInt(byte[] a)
        {
            return (int)(a[0] + (a[1] << 8) + (a[2] << 16) + (a[3] << 24));
        }

        /// <summary>
        /// Same little-endian read over eight bytes into a long. Each byte is widened to long
        /// before shifting, so the shifts of 32 and more keep the high bytes.
        /// </summary>
        private static long LLInt(byte[] a)
        {
            return (long)((long)a[0] + ((long)a[1] << 8) + ((long)a[2] << 16) + ((long)a[3] << 24) + ((long)a[4] << 32) + ((long)a[5] << 40) + ((long)a[6] << 48) + ((long)a[7] << 56));
        }

        /// <summary>
        /// Removes every NUL character wherever it occurs, not only at the end. The characters A,
        /// B, NUL, C, NUL become ABC, and an empty input gives an empty string.
        /// </summary>
        private static string getString(string a)
        {
            StringBuilder sb = new StringBuilder();

            if (a.Length > 0)
            {
                int nNumChar = a.Length;

                for (int i = 0; i < nNumChar; i++)
                {
                    if (((char)(a[i])) != '\0')
                        sb.Append((char)a[i]);
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads the first two bytes as a little-endian 16-bit value: {0x34, 0x12} gives 0x1234.
        /// Values above 0x7FFF come back negative because of the cast to short.
        /// </summary>
        private static short LShort(byte[] a)
        {
            return (short)(a[0] + (a[1] << 8));
        }

        /// <summary>
        /// Copies b bytes from the shared cursor into a and moves the cursor forward by b. When
        /// fewer than b bytes remain, it copies nothing, leaves the cursor where it was and returns
        /// false. Callers turn that false into an end of the loop or an exception.
        /// </summary>
        private bool chop(byte[] a, int b)
        {
            if (cursor.Remaining < b)
            {
                return false;
            }
            Buffer.BlockCopy(cursor.Buffer, cursor.Position, a, 0, b);

            cursor += b;

            return true;
        }

        /// <summary>
        /// Same bounds check and copy as chop, but on the cursor passed in rather than the shared
        /// one.
        /// </summary>
        private static bool chop_n_copy(ByteCursor p_cur, byte[] b, int s)
        {
            if (p_cur.Remaining < s)
            {
                return false;
            }
            Buffer.BlockCopy(p_cur.Buffer, p_cur.Position, b, 0, s);

            p_cur += s;

            return true;
        }

        #endregion

        #region RTF Functions

        /// <summary>
        /// Finds the first meta tag that contains charset= and returns the value after it. The
        /// value stops at a quote, space, angle bracket or line break. For a tag with
        /// content="text/html; charset=iso-8859-1" it returns iso-8859-1. When nothing matches, or
        /// the regex throws, it returns an empty string, and ParseTnef then falls back to the code
        /// page value.
        /// </summary>
        private static string ReadCharset(string strHtml)
        {
            string strCharSet = "";

            try
            {
                // The [ \t"]* part lets spaces, tabs or an opening quote follow the equals sign.
                // Group 1 is the value itself.
                Regex objMeta = new Regex("<meta[^>]*charset[ \t]*=[ \t\"]*([^<> \r\n\"]*)", RegexOptions.IgnoreCase | RegexOptions.Multiline);

                if (objMeta.IsMatch(strHtml))
                {
                    strCharSet = objMeta.Match(strHtml).Groups[1].Value;
                }

            }
            catch (Exception)
            {
            }

            return strCharSet;
        }

        #endregion

        /// <summary>
        /// Puts wHigh in the upper 16 bits and wLow in the lower ones. A high of 0x0001 and a low
        /// of 0x1234 give 0x00011234.
        /// </summary>
        static uint MAKEINT32(uint wLow, uint wHigh)
        {
            return (uint)(wHigh << 16 | wLow);
        }

        /// <summary>
        /// Maps the message class to a METHOD value by a case-insensitive prefix match. Either
        /// response prefix gives REPLY and either cancellation prefix gives CANCEL. Everything
        /// else, non-meeting classes included, gives REQUEST. For example
        /// IPM.Schedule.Meeting.Resp.Pos starts with IPM.Schedule.Meeting.Resp. and yields REPLY.
        /// </summary>
        public string GetMeetingMethod()
        {
            string strMethod = "REQUEST";

            // Comparing only as many characters as the prefix holds makes this a starts-with test.
            // A class shorter than the prefix compares a shorter substring, so it never counts as
            // equal.
            if (string.Compare(messageClass, 0, "IPM.Microsoft Schedule.MtgResp", 0, "IPM.Microsoft Schedule.MtgResp".Length, StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(messageClass, 0, "IPM.Schedule.Meeting.Resp.", 0, "IPM.Schedule.Meeting.Resp.".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                strMethod = "REPLY";
            }
            else if (string.Compare(messageClass, 0, "IPM.Microsoft Schedule.MtgCncl", 0, "IPM.Microsoft Schedule.MtgCncl".Length, StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(messageClass, 0, "IPM.Schedule.Meeting.Canceled", 0, "IPM.Schedule.Meeting.Canceled".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                strMethod = "CANCEL";
            }

            return strMethod;
        }

        /// <summary>
        /// Returns attendeeLines when it is already set; otherwise it builds the lines, caches them
        /// and returns them. A response class produces a single ATTENDEE line from the organizer
        /// fields, carrying the reply status. Every other class produces one line per To, Cc and
        /// Bcc recipient, in that order, each marked as a required participant that still needs to
        /// act.
        /// </summary>
        public string BuildAttendees()
        {
            int nLen = attendeeLines.Length;

            if (nLen > 0)
                return attendeeLines;

            // This local copy hides the field of the same name, and the comparisons below read the
            // copy.
            string messageClass = this.messageClass;

            if (string.Compare(messageClass, 0, "IPM.Microsoft Schedule.MtgResp", 0, "IPM.Microsoft Schedule.MtgResp".Length, StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(messageClass, 0, "IPM.Schedule.Meeting.Resp.", 0, "IPM.Schedule.Meeting.Resp.".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                string strName = organizerName;
                string strAddress = organizerAddress;

                // An empty organizer name falls back to the address, so CN is never left blank
                // while an address exists.
                if (strName.Length == 0)
                    strName = strAddress;

                // The status uses whole-string matches. Resp.Tent or MtgRespA give TENTATIVE, and
                // Resp.Neg or MtgRespN give DECLINED. Any other response class, such as one ending
                // in Pos, stays ACCEPTED.
                string rsvp = "ACCEPTED";

                if (string.Compare(messageClass, "IPM.Schedule.Meeting.Resp.Tent", StringComparison.OrdinalIgnoreCase) == 0
                    || string.Compare(messageClass, "IPM.Microsoft Schedule.MtgRespA", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    rsvp = "TENTATIVE";
                }
                else if (string.Compare(messageClass, "IPM.Schedule.Meeting.Resp.Neg", StringComparison.OrdinalIgnoreCase) == 0
                    || string.Compare(messageClass, "IPM.Microsoft Schedule.MtgRespN", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    rsvp = "DECLINED";
                }

                // The line is cached here, so later calls return it even if the organizer fields
                // change afterwards.
                attendeeLines = String.Format("ATTENDEE;PARTSTAT={0};CN={1}:MAILTO:{2}",
                    rsvp, strName, strAddress);

                return attendeeLines;
            }

            if (attendeeLines.Length == 0)
            {
                int nCount;

                nCount = toRecipients.Count;
                // Each line goes through MapiParser.EscapeVCalText and is appended straight onto
                // attendeeLines. Nothing is inserted between two lines at this level.
                for (int i = 0; i < nCount; i++)
                {
                    MailAddress _em = toRecipients[i];

                    string strValue = String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",
                        _em.Name, _em.Address);

                    this.attendeeLines += MapiParser.EscapeVCalText(strValue);
                }

                nCount = ccRecipients.Count;
                for (int i = 0; i < nCount; i++)
                {
                    MailAddress _em = ccRecipients[i];

                    string strValue = String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",
                        _em.Name, _em.Address);

                    this.attendeeLines += MapiParser.EscapeVCalText(strValue);
                }

                // Bcc recipients become attendees too, with the same role and status as To and Cc.
                nCount = bccRecipients.Count;
                for (int i = 0; i < nCount; i++)
                {
                    MailAddress _em = bccRecipients[i];

                    string strValue = String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}",
                        _em.Name, _em.Address);

                    this.attendeeLines += MapiParser.EscapeVCalText(strValue);
                }
            }
            return attendeeLines;
        }

        /// <summary>
        /// Escapes a text value and folds it into continuation lines. Each CRLF pair becomes a
        /// backslash followed by n, and each comma gets a backslash in front. Width is counted per
        /// character: a code below 0xFE counts one, anything else counts two. An empty input comes
        /// back unchanged with no line ending. Any other result has outer spaces, tabs, CR and LF
        /// trimmed and ends with exactly one CRLF.
        /// </summary>
        public static string FoldTextLines(string sLine)
        {
            if (sLine.Length == 0)
                return sLine;

            string line = sLine.Replace("\r\n", "\\n");
            line = line.Replace(",", "\\,");

            // The recommended length of a line is
            // 75 bytes.

            int nLineSize = 0;
            StringBuilder sbLine = new StringBuilder();
            int nStart = 0;

            // Trace with 80 single-width characters. At i = 75 the count reaches 76, so characters
            // 0 to 74 are written followed by CRLF and a space, and nStart becomes 75. At i = 79
            // the last five characters are written. The character that triggers a break starts the
            // next segment, but the count for the new line restarts at zero without it.
            for (int i = 0; i < line.Length; i++)
            {
                if (Convert.ToUInt32(line[i]) < 0xFE)
                    nLineSize++;
                else
                    nLineSize += 2; // Double byte characters

                if (nLineSize == 76)
                {
                    sbLine.Append(line.Substring(nStart, i - nStart));
                    sbLine.Append("\r\n ");

                    nLineSize = 0;
                    nStart = i;
                }
                else if ((nLineSize == 75) && (i < line.Length - 1) && Convert.ToUInt32(line[i + 1]) >= 0xFE)
                {
                    // When the count is 75 and the next character is double width, adding it would
                    // jump to 77 and never equal 76. So the line breaks here, before the current
                    // character.
                    sbLine.Append(line.Substring(nStart, i - nStart));
                    sbLine.Append("\r\n ");

                    nLineSize = 0;
                    nStart = i;
                }

                // The last iteration writes whatever follows the final break. A break on the last
                // character therefore still writes that character.
                if (i == line.Length - 1)
                    sbLine.Append(line.Substring(nStart, line.Length - nStart));
            }

            string strLine = sbLine.ToString();
            // Outer spaces, tabs, CR and LF are removed before the single CRLF is added.
            strLine = strLine.Trim(" \t\r\n".ToCharArray());

            strLine += "\r\n";

            return strLine;
        }

        /// <summary>
        /// Builds calendarText from the stored fields. Run it after ParseTnef, which sets the
        /// organizer fields, sender and message class read here. Attendees come from
        /// BuildAttendees. The organizer line is built only when it is empty and the method is not
        /// REPLY, so a reply gets no ORGANIZER line from this method. Event text is produced only
        /// for classes starting with IPM.Microsoft Schedule. or IPM.Schedule.Meeting.
        /// </summary>
        public void BuildCalendar()
        {
            string strAttendees = BuildAttendees();

            if (organizerLine.Length == 0)
            {
                if (string.Compare(GetMeetingMethod(), "reply", StringComparison.OrdinalIgnoreCase) != 0)
                    organizerLine = String.Format("ORGANIZER;CN={0}:MAILTO:{1}", organizerName, organizerAddress);
            }

            if (string.Compare(messageClass, 0, "IPM.Microsoft Schedule.", 0, "IPM.Microsoft Schedule.".Length, StringComparison.OrdinalIgnoreCase) == 0
            || string.Compare(messageClass, 0, "IPM.Schedule.Meeting", 0, "IPM.Schedule.Meeting".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                // The METHOD line is passed with its CRLF already attached. m_dwNameCharSet is the
                // code page for decoding, and sender holds the subject text.
                string strMethod = "METHOD:" + GetMeetingMethod() + "\r\n";
                this.calendarText = properties.BuildVCalendarEvent(m_dwNameCharSet, strMethod, sender, organizerLine, strAttendees);
            }

        }

        /// <summary>
        /// Produces a vCard 2.1 from the contact properties in the store. Every string is read as
        /// code page 65001, which is UTF-8, to match the CHARSET=utf-8 parameters. Most
        /// single-value lines, such as NICKNAME, TITLE, ROLE, each TEL, URL and FBURL, are written
        /// even when empty. FN, ORG, NOTE, ADR, EMAIL, BDAY and the anniversary line appear only
        /// when they have content. strNote supplies the NOTE text.
        /// </summary>
        public string BuildVCard(string strNote)
        {
            StringBuilder sbItem = new StringBuilder();
            sbItem.Append("BEGIN:VCARD\r\n");
            sbItem.Append("VERSION:2.1\r\n");

            // FN uses DisplayName and falls back to CompanyName. When both are empty, no FN line
            // is written.
            string lastname = this.properties.GetStringProperty(FieldCode.DisplayName, 65001);
            if (lastname.Length == 0)
                lastname = this.properties.GetStringProperty(FieldCode.CompanyName, 65001);

            if (lastname.Length > 0)
            {
                sbItem.Append(
                    String.Format("FN;CHARSET=utf-8:{0}\r\n", lastname)
                );
            }

            sbItem.Append(
                String.Format("NICKNAME;CHARSET=utf-8:{0}\r\n", this.properties.GetStringProperty(FieldCode.Nickname, 65001))
            );

            sbItem.Append(
                String.Format("X-EVOLUTION-SPOUSE;CHARSET=utf-8:{0}\r\n", this.properties.GetStringProperty(FieldCode.SpouseName, 65001))
            );

            sbItem.Append(
              String.Format("X-EVOLUTION-MANAGER;CHARSET=utf-8:{0}\r\n", this.properties.GetStringProperty(FieldCode.ManagerName, 65001))
            );

            sbItem.Append(
              String.Format("X-EVOLUTION-ASSISTANT;CHARSET=utf-8:{0}\r\n", this.properties.GetStringProperty(FieldCode.Assistant, 65001))
            );

            // ORG is written only when there is a company name. A non-empty department follows as
            // a second component after a semicolon, as in ORG:Company;Department.
            lastname = this.properties.GetStringProperty(FieldCode.CompanyName, 65001);
            if (lastname.Length > 0)
            {
                sbItem.Append(
                    String.Format("ORG;CHARSET=utf-8:{0}", lastname)
                );

                lastname = this.properties.GetStringProperty(FieldCode.DepartmentName, 65001);
                if (lastname.Length > 0)
                {
                    sbItem.Append(
                        String.Format(";{0}", lastname)
                    );
                }

                sbItem.Append("\r\n");
            }

            sbItem.Append(
               String.Format("X-EVOLUTION-OFFICE;CHARSET=utf-8:{0}\r\n", this.properties.GetStringProperty(FieldCode.OfficeLocation, 65001))
            );

            sbItem.Append(
               String.Format("TITLE;CHARSET=utf-8:{0}\r\n", this.properties.GetStringProperty(FieldCode.Title, 65001))
            );

            sbItem.Append(
               String.Format("ROLE;CHARSET=utf-8:{0}\r\n", this.properties.GetStringProperty(FieldCode.Profession, 65001))
            );

            // Trailing CR and LF are trimmed, so a note made only of line breaks adds no NOTE
            // line. The value opens with an encoded CRLF and a soft break, and the body then goes
            // through LicenseChecker.FoldQPBIN.
            string body = strNote.TrimEnd("\r\n".ToCharArray());
            if (body.Length > 0)
            {
                sbItem.Append("NOTE;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:=0D=0A=\r\n ");
                sbItem.Append(LicenseChecker.FoldQPBIN(body));
                sbItem.Append("\r\n");
            }

            // A work ADR line is written when any of the six work address fields exists. The test
            // uses GetBinaryProperty being non-null, so a property that exists but is empty still
            // counts.
            bool bPreferPostalAddress = false;

            if (this.properties.GetBinaryProperty(FieldCode.PostOfficeBox) != null || this.properties.GetBinaryProperty(FieldCode.StreetAddress) != null || this.properties.GetBinaryProperty(FieldCode.Locality) != null)
                bPreferPostalAddress = true;

            if (this.properties.GetBinaryProperty(FieldCode.StateOrProvince) != null || this.properties.GetBinaryProperty(FieldCode.PostalCode) != null || this.properties.GetBinaryProperty(FieldCode.Country) != null)
                bPreferPostalAddress = true;

            if (bPreferPostalAddress)
            {
                // Components follow the ADR order: post office box, extended address, street,
                // locality, region, postal code, country. The double semicolon after the box
                // leaves the extended address empty, so six values fill seven components. Empty
                // values still keep their separators.
                sbItem.Append("ADR;WORK;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");

                // pobox
                lastname = this.properties.GetStringProperty(FieldCode.PostOfficeBox, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";;");

                // street
                lastname = this.properties.GetStringProperty(FieldCode.StreetAddress, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";");

                // city
                lastname = this.properties.GetStringProperty(FieldCode.Locality, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";");

                // state
                lastname = this.properties.GetStringProperty(FieldCode.StateOrProvince, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";");

                // zipcode
                lastname = this.properties.GetStringProperty(FieldCode.PostalCode, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";");

                // country
                lastname = this.properties.GetStringProperty(FieldCode.Country, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append("\r\n");

            }

            // Home address block, with the same presence test and component order as the work
            // block but using the HomeAddress properties.
            bPreferPostalAddress = false;
            if (this.properties.GetBinaryProperty(FieldCode.HomeAddressPostOfficeBox) != null || this.properties.GetBinaryProperty(FieldCode.HomeAddressStreet) != null || this.properties.GetBinaryProperty(FieldCode.HomeAddressCity) != null)
                bPreferPostalAddress = true;

            if (this.properties.GetBinaryProperty(FieldCode.HomeAddressStateOrProvince) != null || this.properties.GetBinaryProperty(FieldCode.HomeAddressPostalCode) != null || this.properties.GetBinaryProperty(FieldCode.HomeAddressCountry) != null)
                bPreferPostalAddress = true;

            if (bPreferPostalAddress)
            {
                sbItem.Append("ADR;HOME;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");

                // pobox
                lastname = this.properties.GetStringProperty(FieldCode.HomeAddressPostOfficeBox, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";;");

                // street
                lastname = this.properties.GetStringProperty(FieldCode.HomeAddressStreet, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";");

                // city
                lastname = this.properties.GetStringProperty(FieldCode.HomeAddressCity, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";");

                // state
                lastname = this.properties.GetStringProperty(FieldCode.HomeAddressStateOrProvince, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";");

                // zipcode
                lastname = this.properties.GetStringProperty(FieldCode.HomeAddressPostalCode, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";");

                // country
                lastname = this.properties.GetStringProperty(FieldCode.HomeAddressCountry, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append("\r\n");
            }


            // Other address block, built the same way as the work and home blocks.
            bPreferPostalAddress = false;

            if (this.properties.GetBinaryProperty(FieldCode.OtherAddressPostOfficeBox) != null || this.properties.GetBinaryProperty(FieldCode.OtherAddressStreet) != null || this.properties.GetBinaryProperty(FieldCode.OtherAddressCity) != null)
                bPreferPostalAddress = true;

            if (this.properties.GetBinaryProperty(FieldCode.OtherAddressStateOrProvince) != null || this.properties.GetBinaryProperty(FieldCode.OtherAddressPostalCode) != null || this.properties.GetBinaryProperty(FieldCode.OtherAddressCountry) != null)
                bPreferPostalAddress = true;

            // OTHER
            if (bPreferPostalAddress)
            {
                sbItem.Append("ADR;OTHER;CHARSET=utf-8;ENCODING=QUOTED-PRINTABLE:");

                // pobox
                lastname = this.properties.GetStringProperty(FieldCode.OtherAddressPostOfficeBox, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";;");

                // street
                lastname = this.properties.GetStringProperty(FieldCode.OtherAddressStreet, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";");

                // city
                lastname = this.properties.GetStringProperty(FieldCode.OtherAddressCity, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";");

                // state
                lastname = this.properties.GetStringProperty(FieldCode.OtherAddressStateOrProvince, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";");

                // zipcode
                lastname = this.properties.GetStringProperty(FieldCode.OtherAddressPostalCode, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append(";");

                // country
                lastname = this.properties.GetStringProperty(FieldCode.OtherAddressCountry, 65001);
                if (lastname.Length > 0)
                    sbItem.Append(LicenseChecker.FoldQPBIN(lastname));

                sbItem.Append("\r\n");
            }

            // Every TEL line below is written even when its property is empty, which gives lines
            // such as TEL;CELL: with no number. The Business and Business2 numbers both use
            // TEL;WORK;VOICE.
            sbItem.Append(
              String.Format("TEL;X-EVOLUTION-CALLBACK:{0}\r\n", this.properties.GetStringProperty(FieldCode.CallbackTelephoneNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;PREF:{0}\r\n", this.properties.GetStringProperty(FieldCode.PrimaryTelephoneNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;CELL:{0}\r\n", this.properties.GetStringProperty(FieldCode.MobileTelephoneNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;X-EVOLUTION-RADIO:{0}\r\n", this.properties.GetStringProperty(FieldCode.RadioTelephoneNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;CAR:{0}\r\n", this.properties.GetStringProperty(FieldCode.CarTelephoneNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;VOICE:{0}\r\n", this.properties.GetStringProperty(FieldCode.OtherTelephoneNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;PAGER:{0}\r\n", this.properties.GetStringProperty(FieldCode.PagerTelephoneNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;X-EVOLUTION-TELEX:{0}\r\n", this.properties.GetStringProperty(FieldCode.TelexNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;ISDN:{0}\r\n", this.properties.GetStringProperty(FieldCode.IsdnNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;HOME:{0}\r\n", this.properties.GetStringProperty(FieldCode.Home2TelephoneNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;X-EVOLUTION-TTYTDD:{0}\r\n", this.properties.GetStringProperty(FieldCode.TtyTddPhoneNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;HOME;VOICE:{0}\r\n", this.properties.GetStringProperty(FieldCode.HomeTelephoneNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;X-EVOLUTION-ASSISTANT:{0}\r\n", this.properties.GetStringProperty(FieldCode.AssistantTelephoneNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;WORK:{0}\r\n", this.properties.GetStringProperty(FieldCode.CompanyMainPhoneNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;WORK;VOICE:{0}\r\n", this.properties.GetStringProperty(FieldCode.BusinessTelephoneNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;WORK;VOICE:{0}\r\n", this.properties.GetStringProperty(FieldCode.Business2TelephoneNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;PREF;FAX:{0}\r\n", this.properties.GetStringProperty(FieldCode.PrimaryFaxNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;WORK;FAX:{0}\r\n", this.properties.GetStringProperty(FieldCode.BusinessFaxNumber, 65001))
            );

            sbItem.Append(
              String.Format("TEL;HOME;FAX:{0}\r\n", this.properties.GetStringProperty(FieldCode.HomeFaxNumber, 65001))
            );

            // The first EMAIL falls back from the address to the original display name and then to
            // the display name. Email2 and Email3 stop after the original display name. Each line
            // is written only when the chosen value is non-empty.
            lastname = this.properties.GetStringProperty(FieldCode.Email1EmailAddress, 65001);
            if (lastname.Length == 0)
            {
                lastname = this.properties.GetStringProperty(FieldCode.Email1OriginalDisplayName, 65001);

                if (lastname.Length == 0)
                {
                    lastname = this.properties.GetStringProperty(FieldCode.Email1DisplayName, 65001);
                }
            }

            if (lastname.Length > 0)
                sbItem.Append(
                  String.Format("EMAIL:{0}\r\n", lastname)
                );

            lastname = this.properties.GetStringProperty(FieldCode.Email2EmailAddress, 65001);
            if (lastname.Length == 0)
                lastname = this.properties.GetStringProperty(FieldCode.Email2OriginalDisplayName, 65001);

            if (lastname.Length > 0)
                sbItem.Append(
                  String.Format("EMAIL:{0}\r\n", lastname)
                );


            lastname = this.properties.GetStringProperty(FieldCode.Email3EmailAddress, 65001);
            if (lastname.Length == 0)
                lastname = this.properties.GetStringProperty(FieldCode.Email3OriginalDisplayName, 65001);

            if (lastname.Length > 0)
                sbItem.Append(
                  String.Format("EMAIL:{0}\r\n", lastname)
                );

            sbItem.Append(
              String.Format("URL:{0}\r\n", this.properties.GetStringProperty(FieldCode.BusinessHomePage, 65001))
            );

            sbItem.Append(
              String.Format("FBURL:{0}\r\n", this.properties.GetStringProperty(FieldCode.FreeBusyLocation, 65001))
            );

            // GetFileTime supplies a FILETIME count, and zero means there is no date, so the line
            // is skipped. FromFileTimeUtc throws for counts outside its range, and the catch drops
            // the BDAY line instead of failing the whole card.
            long lLongValue = this.properties.GetFileTime(FieldCode.Birthday);

            if (lLongValue != 0)
            {
                try
                {
                    DateTime dtTime = DateTime.FromFileTimeUtc(lLongValue);

                    // Month and day are padded to two digits while the year is not, so month 3 and
                    // day 7 become 03 and 07.
                    sbItem.Append(
                     string.Format("BDAY:{0}-{1}-{2}\r\n",
                        dtTime.Year,
                        dtTime.Month.ToString("d2"),
                        dtTime.Day.ToString("d2")
                        )
                    );
                }
                catch (Exception)
                {
                }
            }

            // The anniversary follows the same zero check, range handling and date format as the
            // birthday.
            lLongValue = this.properties.GetFileTime(FieldCode.WeddingAnniversary);

            if (lLongValue != 0)
            {
                try
                {
                    DateTime dtTime = DateTime.FromFileTimeUtc(lLongValue);

                    sbItem.Append(
                     string.Format("X-EVOLUTION-ANNIVERSARY:{0}-{1}-{2}\r\n",
                        dtTime.Year,
                        dtTime.Month.ToString("d2"),
                        dtTime.Day.ToString("d2")
                        )
                     );
                }
                catch (Exception)
                {
                }
            }

            sbItem.Append(
                "END:VCARD\r\n"
             );

            return sbItem.ToString();
        }

        /// <summary>
        /// Parses the whole buffer and returns the parts. It throws when there is no signature or
        /// the buffer is too short for the two-byte key. After that, records are read until a level
        /// byte is missing or is neither the message level nor the attachment level. Only the body
        /// counter and the parts list are reset here. Recipient lists, the property store and the
        /// other fields keep what earlier calls on the same instance put there.
        /// </summary>
        public Attachment[] ParseTnef(byte[] TnefBuffer, bool bExpand)
        {
            this.bExpand = bExpand;
            m_dwBodyNum = 0;

            parts.Clear();

            // The explicit ByteCursor conversion wraps the buffer. chop and the record parsers
            // then move this shared cursor forward.
            cursor = (ByteCursor)TnefBuffer;

            if (!check_signature())
            {
                throw (new Exception("Failed to find the TNEF signature."));
            }

            byte[] buf = new byte[4];

            if (!chop(buf, 2))
                throw new Exception("Failed to get the TNEF key.");

            // The two-byte key after the signature is read and its value discarded. chop still
            // moves past it, so the next read gets the first level byte.
            TnefParser.LShort(buf);
            bool bBroken = false;

            // Each record starts with one level byte. Running out of data ends the loop quietly,
            // and an unknown level byte ends it too, leaving any later bytes unread. Errors inside
            // a record throw out of ParseTnef.
            do
            {
                if (!chop(buf, 1))
                    break;

                int nLevel = buf[0];

                switch (nLevel)
                {
                    case lvlMessage:
                        parseTNEF_attribute();
                        break;
                    case lvlAttachment:
                        parseTNEF_attachment();
                        break;
                    default:
                        bBroken = true;
                        break;
                } //switch	

            } while (!bBroken);

            // A read receipt class gets a generated text part that lists To, Cc, the subject and
            // sentDate in local time. The To and Cc lines appear only when non-empty. The part
            // comes after all attachments in the result.
            if (string.Compare(messageClass, "IPM.Microsoft Mail.Read Receipt", StringComparison.OrdinalIgnoreCase) == 0)
            {
                Attachment receipt = new Attachment();
                receipt.Headers.Add("Content-Type: text/plain; charset=\"utf-8\";\r\n\tname=\"read receipt.txt\"");

                string strBody = "Your message\r\n\r\n";

                if (toLine.Length > 0)
                {
                    strBody += "\tTo: " + toLine;
                    strBody += "\r\n";
                }

                if (ccLine.Length > 0)
                {
                    strBody += "\tCc: " + ccLine;
                    strBody += "\r\n";
                }

                strBody += "\tSubject: " + subject;
                strBody += "\r\n\r\nwas read on " + sentDate.ToLocalTime().ToString();

                byte[] glb = System.Text.Encoding.UTF8.GetBytes(strBody);

                receipt.RawData = glb;
                receipt.DataOffset = 0;
                receipt.DataLength = receipt.RawData.Length;
                receipt.LooseLineEnds = true;

                parts.Add(receipt);
            }


            // Body parts come from the property store, not from the attBody record, which the
            // attribute parser skips.
            if (this.bExpand)
            {
                byte[] rtf = properties.GetRtfBody();
                if (rtf != null)
                {
                    Attachment raa = new Attachment();

                    // With m_dwBodyNum at zero, d3 formatting gives BODY000.RTF.
                    string strName = string.Format("BODY{0}.RTF", m_dwBodyNum.ToString("d3"));
                    raa.LooseLineEnds = true;
                    raa.Headers.Add(string.Format("Content-Type:application/rtf;\r\n\tcharset={0};\r\n\tname=\"{1}\"", "utf-8", strName));
                    raa.DataOffset = 0;
                    raa.DataLength = rtf.Length;
                    // The body bytes are copied into a new array that belongs to the part.
                    raa.RawData = new byte[rtf.Length];
                    Buffer.BlockCopy(rtf, 0, raa.RawData, 0, rtf.Length);

                    parts.Add(raa);
                }

                byte[] htmlBuf = properties.GetHtmlBody();
                if (htmlBuf != null)
                {
                    Attachment art = new Attachment();

                    string strName = string.Format("BODY{0}.HTM", m_dwBodyNum.ToString("d3"));
                    art.LooseLineEnds = true;

                    // Only the first 2048 bytes are decoded for the charset search. A meta charset
                    // declaration is found only if it lies within them.
                    string strTemp = "";
                    if (htmlBuf.Length < 2048)
                        strTemp = Encoding.UTF8.GetString(htmlBuf, 0, htmlBuf.Length);
                    else
                        strTemp = Encoding.UTF8.GetString(htmlBuf, 0, 2048);

                    string strCharset = TnefParser.ReadCharset(strTemp);
                    // Without a meta charset, the header uses the OEM code page value, mapped
                    // through ANSI2CodePage to a charset name.
                    if (strCharset.Length == 0)
                        strCharset = LicenseChecker.ANSI2CodePage(m_dwNameCharSet);

                    art.Headers.Add(string.Format("Content-Type:text/html;\r\n\tcharset={0};\r\n\tname=\"{1}\"", strCharset, strName));
                    art.DataOffset = 0;
                    art.DataLength = htmlBuf.Length;
                    art.RawData = new byte[htmlBuf.Length];
                    Buffer.BlockCopy(htmlBuf, 0, art.RawData, 0, htmlBuf.Length);

                    parts.Add(art);
                }

            }

            // These properties are read after the record loop, so they come from the property
            // store as every attMAPIProps record left it.
            organizerName = this.properties.GetStringProperty(FieldCode.SenderName, m_dwNameCharSet);
            organizerAddress = this.properties.GetStringProperty(FieldCode.SenderEmailAddress, m_dwNameCharSet);
            sender = this.properties.GetStringProperty(FieldCode.Subject, m_dwNameCharSet);

            if (sender.Length == 0)
                sender = this.properties.GetStringProperty(FieldCode.ConversationTopic, m_dwNameCharSet);

            strClass = this.properties.GetStringProperty(FieldCode.MessageClass, m_dwNameCharSet);
            strMessage = this.properties.GetStringProperty(FieldCode.NamedContentType, m_dwNameCharSet);

            // Copies the parts into the returned array and, in the same pass, rewrites each part
            // when the message is S/MIME. Body and receipt parts are rewritten as well.
            Attachment[] arParts = new Attachment[parts.Count];
            int nPartCount = parts.Count;
            for (int i = 0; i < nPartCount; i++)
            {
                arParts[i] = parts[i];

                // smimemapi.eml
                Attachment oPart = arParts[i];

                // For the exact class IPM.Note.SMIME.MultipartSigned, only the Content-Type header
                // and the file name change; the part's data stays as it is.
                if (string.Compare(strClass, "IPM.Note.SMIME.MultipartSigned", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    oPart.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", "message/rfc822", LicenseChecker.EncodeMIMEHeader("smimemapi.eml", "utf-8", TransferEncoding.EncodingAuto)));
                    oPart.FileName = "smimemapi.eml";
                }
                else if (strMessage.IndexOf("signed-data") != -1)
                {
                    // According to RFC2633, the message is signed-data
                    oPart.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", "message/rfc822", LicenseChecker.EncodeMIMEHeader("smimemapi.eml", "utf-8", TransferEncoding.EncodingAuto)));

                    // A NamedContentType containing signed-data turns each part into a small
                    // message. The part gets a header block for an smime.p7m attachment, followed
                    // by its bytes in base64 wrapped at 76 characters with CRLF. DataLength
                    // becomes the combined size of header and body. This check runs before the
                    // enveloped-data one.
                    string data = "MIME-Version: 1.0;\r\nContent-Type: application/pkcs7-mime; smime-type=signed-data;\r\n\tname=\"smime.p7m\"\r\n";
                    data += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";
                    data += "Content-Transfer-Encoding: base64\r\n\r\n";

                    byte[] bHeader = System.Text.Encoding.UTF8.GetBytes(data);
                    byte[] bBody = LicenseChecker.StringToBinaryBase64(oPart.RawData, 76, "\r\n");

                    oPart.RawData = new byte[bHeader.Length + bBody.Length];
                    oPart.DataLength = bHeader.Length + bBody.Length;
                    System.Buffer.BlockCopy(bHeader, 0, oPart.RawData, 0, bHeader.Length);
                    System.Buffer.BlockCopy(bBody, 0, oPart.RawData, bHeader.Length, bBody.Length);

                    oPart.FileName = "smimemapi.eml";
                }
                else if (strMessage.IndexOf("enveloped-data") != -1)
                {
                    oPart.Headers.ReplaceHeader("Content-Type", string.Format("{0};\r\n\tname=\"{1}\"", "message/rfc822", LicenseChecker.EncodeMIMEHeader("smimemapi.eml", "utf-8", TransferEncoding.EncodingAuto)));

                    // Same wrapping as the signed-data case, with smime-type set to
                    // enveloped-data.
                    string data = "MIME-Version: 1.0;\r\nContent-Type: application/pkcs7-mime; smime-type=enveloped-data;\r\n\tname=\"smime.p7m\"\r\n";
                    data += "Content-Disposition: attachment; filename=\"smime.p7m\"\r\n";
                    data += "Content-Transfer-Encoding: base64\r\n\r\n";

                    byte[] bHeader = System.Text.Encoding.UTF8.GetBytes(data);
                    byte[] bBody = LicenseChecker.StringToBinaryBase64(oPart.RawData, 76, "\r\n");

                    oPart.RawData = new byte[bHeader.Length + bBody.Length];
                    oPart.DataLength = bHeader.Length + bBody.Length;
                    System.Buffer.BlockCopy(bHeader, 0, oPart.RawData, 0, bHeader.Length);
                    System.Buffer.BlockCopy(bBody, 0, oPart.RawData, bHeader.Length, bBody.Length);

                    oPart.FileName = "smimemapi.eml";
                }
            }

            return arParts;
        }

        #region TNEF Prean Functions

        /// <summary>
        /// Scans forward in four-byte steps from the current position and compares each
        /// little-endian word with the signature. On a match, the cursor is left just past the
        /// signature and true is returned. Otherwise the scan stops once fewer than four bytes
        /// remain and returns false. Because of the fixed step, a signature at an offset not
        /// divisible by four from the start is never checked. Example: a signature at offset 8
        /// matches on the third read, and the cursor ends at 12.
        /// </summary>
        private bool check_signature()
        {
            byte[] buf = new byte[4];

            while (cursor.Remaining >= 4)
            {
                byte[] p_buf = cursor.Buffer;
                int nOffset = cursor.Position;

                Buffer.BlockCopy(p_buf, nOffset, buf, 0, 4);

                int nSig = LInt(buf);
                if (nSig == szTNEFSignature)
                {
                    cursor += 4;
                    return true;
                }
                else
                {
                    cursor += 4;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads one message-level record: a four-byte id, a four-byte length, the value, then two
        /// trailing bytes. Each case checks that the declared length is available before touching
        /// the value, so a truncated record throws instead of reading past the buffer. Each case
        /// leaves the cursor at the end of the value before the trailer is skipped.
        /// parseTNEF_attachment also calls this for ids it does not handle, after stepping back
        /// over the id.
        /// </summary>
        private void parseTNEF_attribute()
        {
            byte[] targetbuf = new byte[4];

            int ATTType;
            int ATTLength;

            if (!chop(targetbuf, 4))
                throw (new Exception("Failed to parse TNEF data."));

            ATTType = TnefParser.LInt(targetbuf);

            if (!chop(targetbuf, 4))
                throw (new Exception("Failed to parse TNEF data."));

            // Only the low 16 bits choose the case. An id read as 0x00069007 becomes 0x9007, the
            // OEM code page record.
            ATTType = ATTType & 0xFFFF;
            ATTLength = TnefParser.LInt(targetbuf);

            // A length with its top bit set reads as negative and is rejected here, before any
            // comparison with Remaining.
            if (ATTLength < 0)
                throw (new Exception("Failed to parse TNEF data."));

            switch (ATTType)
            {
                case attOemCodepage:
                    {
                        if (cursor.Remaining < ATTLength)
                            throw (new Exception("Failed to parse TNEF data."));

                        // The first four bytes of the value become the code page number.
                        // ANSI2CodePage maps it to a charset name for Encoding.GetEncoding, and
                        // any failure there falls back to UTF-8 so later strings still decode.
                        targetbuf = new byte[ATTLength];
                        Buffer.BlockCopy(cursor.Buffer, cursor.Position, targetbuf, 0, targetbuf.Length);

                        m_dwNameCharSet = TnefParser.LInt(targetbuf);
                        try
                        {
                            strEncoding = Encoding.GetEncoding(LicenseChecker.ANSI2CodePage(m_dwNameCharSet));
                        }
                        catch (Exception)
                        {
                            strEncoding = Encoding.UTF8;
                        }

                        cursor += ATTLength;
                        break;
                    }
                // The plain body record is skipped; ParseTnef takes its bodies from the MAPI
                // properties instead.
                case attBody:
                    {
                        if (cursor.Remaining < ATTLength)
                            throw (new Exception("Failed to parse TNEF data."));

                        cursor += ATTLength;
                        break;
                    }
                case attMessageClass:
                    {
                        if (cursor.Remaining < ATTLength)
                            throw (new Exception("Failed to parse TNEF data."));

                        targetbuf = new byte[ATTLength];
                        Buffer.BlockCopy(cursor.Buffer, cursor.Position, targetbuf, 0, targetbuf.Length);

                        // Decoded with the encoding from the OEM code page record if that record
                        // came earlier, then stripped of NUL characters.
                        messageClass = TnefParser.getString(strEncoding.GetString(targetbuf, 0, targetbuf.Length));
                        cursor += ATTLength;
                        break;
                    }
                case attMAPIProps:
                    {
                        if (cursor.Remaining < ATTLength)
                            throw (new Exception("Failed to parse TNEF data."));

                        // The property block goes to the message-level store. The shared cursor
                        // then moves by the declared length, so the next record starts where the
                        // length says this one ends.
                        properties.ParseProperties(cursor);

                        cursor += ATTLength;
                        break;
                    }
                case attMessageID:
                    {
                        if (cursor.Remaining < ATTLength)
                            throw (new Exception("Failed to parse TNEF data."));

                        targetbuf = new byte[ATTLength];
                        Buffer.BlockCopy(cursor.Buffer, cursor.Position, targetbuf, 0, targetbuf.Length);

                        // The text of the message id record is kept in subjectText.
                        subjectText = TnefParser.getString(strEncoding.GetString(targetbuf, 0, targetbuf.Length));
                        cursor += ATTLength;
                        break;
                    }
                // The sender record is skipped. Sender details come later from the SenderName and
                // SenderEmailAddress properties.
                case attFrom:
                    {
                        if (cursor.Remaining < ATTLength)
                            throw (new Exception("Failed to parse TNEF data."));

                        cursor += ATTLength;
                        break;
                    }
                case attDateRecd:
                    {
                        if (cursor.Remaining < ATTLength)
                            throw (new Exception("Failed to parse TNEF data."));

                        // The buffer is at least the size of TnefHeader. A value shorter than the
                        // struct is zero-padded, so PtrToStructure never reads past the copied
                        // bytes.
                        targetbuf = new byte[Math.Max(ATTLength, Marshal.SizeOf<TnefHeader>())];
                        Buffer.BlockCopy(cursor.Buffer, cursor.Position, targetbuf, 0, ATTLength);

                        // PtrToStructure reads from unmanaged memory. The bytes are therefore
                        // copied into a block from AllocHGlobal, read back as the struct, and the
                        // block is freed.
                        IntPtr nPointer = Marshal.AllocHGlobal(targetbuf.Length);
                        Marshal.Copy(targetbuf, 0, nPointer, targetbuf.Length);

                        FirstHeader = Marshal.PtrToStructure<TnefHeader>(nPointer);

                        if (FirstHeader.Count > 0)
                            FirstHeader.Count--;

                        Marshal.FreeHGlobal(nPointer);

                        cursor += ATTLength;
                        break;
                    }
                case attDateSent:
                    {
                        if (cursor.Remaining < ATTLength)
                            throw (new Exception("Failed to parse TNEF data."));

                        targetbuf = new byte[Math.Max(ATTLength, Marshal.SizeOf<TnefHeader>())];
                        Buffer.BlockCopy(cursor.Buffer, cursor.Position, targetbuf, 0, ATTLength);

                        IntPtr nPointer = Marshal.AllocHGlobal(targetbuf.Length);
                        Marshal.Copy(targetbuf, 0, nPointer, targetbuf.Length);
                        SecondHeader = Marshal.PtrToStructure<TnefHeader>(nPointer);

                        Marshal.FreeHGlobal(nPointer);
                        if (SecondHeader.Count > 0)
                            SecondHeader.Count--;

                        // A zero year leaves sentDate unchanged. Otherwise the fields go straight
                        // to the DateTime constructor, which throws for out-of-range values such
                        // as month 13, and that exception leaves ParseTnef.
                        if (SecondHeader.Year != 0)
                            sentDate = new DateTime(SecondHeader.Year, SecondHeader.Month, SecondHeader.Day, SecondHeader.Hour, SecondHeader.Minute, SecondHeader.Second);

                        cursor += ATTLength;
                        break;
                    }
                case attRecipTable:
                    {
                        if (cursor.Remaining < ATTLength)
                            throw (new Exception("Failed to parse TNEF data."));

                        // The first four bytes of the value give the number of recipient rows.
                        targetbuf = new byte[4];
                        Buffer.BlockCopy(cursor.Buffer, cursor.Position, targetbuf, 0, targetbuf.Length);

                        int iNumProp = TnefParser.LInt(targetbuf);

                        // Rows are read through a clone, so the shared cursor stays at the start
                        // of the value. It can then move by the declared length no matter how much
                        // the rows used.
                        ByteCursor recipientCursor = cursor.Clone();
                        recipientCursor += 4;

                        for (int i = 0; i < iNumProp; i++)
                        {
                            MapiParser recipient = new MapiParser();
                            recipient.ParseProperties(recipientCursor);

                            // Adds the difference between the recipient parser's position and the
                            // clone's, which moves the clone to where parsing stopped. The next
                            // row then starts right after this one.
                            recipientCursor += recipient.Position() - recipientCursor.Position;

                            int rcpType = recipient.GetIntProperty(FieldCode.RecipientType);
                            string strTmpName = recipient.GetStringProperty(FieldCode.DisplayName, m_dwNameCharSet);
                            string strTmpEmail = recipient.GetStringProperty(FieldCode.EmailAddress, m_dwNameCharSet);

                            // Recipient types 1, 2 and 3 go to To, Cc and Bcc. Any other value
                            // goes to To.
                            switch (rcpType)
                            {
                                case 1:
                                    toRecipients.Add(new MailAddress(strTmpName, strTmpEmail));
                                    break;
                                case 2:
                                    // CC
                                    ccRecipients.Add(new MailAddress(strTmpName, strTmpEmail));
                                    break;
                                case 3:
                                    // BCC
                                    bccRecipients.Add(new MailAddress(strTmpName, strTmpEmail));
                                    break;
                                default:
                                    toRecipients.Add(new MailAddress(strTmpName, strTmpEmail));
                                    break;
                            } // switch
                        }

                        cursor += ATTLength;
                        break;
                    }
                default:
                    {
                        if (cursor.Remaining < ATTLength)
                            throw (new Exception("Failed to parse TNEF data."));

                        cursor += ATTLength;
                        break;
                    }
            } //End of switch (ATTType)

            // The two bytes after each value are stepped over without being read. When fewer than
            // two remain, the cursor moves to the end instead, so the next level-byte read in
            // ParseTnef fails and parsing stops.
            if (cursor.Remaining >= 2)
                cursor += 2;
            else
                cursor += cursor.Remaining;
        }

        /// <summary>
        /// Reads one attachment-level record. For each attachment, a rendering record starts a new
        /// pending attachment. Optional title and data records come next, and then the property
        /// block completes the attachment and adds it to parts. Ids not handled here are stepped
        /// back over and parsed as message records, so those records update message-level state.
        /// </summary>
        private void parseTNEF_attachment()
        {
            byte[] targetbuf = new byte[4];

            int ATTType;
            int ATTLength;

            if (!chop(targetbuf, 4))
            {
                throw (new Exception("Failed to parse TNEF data."));
            }

            ATTType = TnefParser.LInt(targetbuf);
            ATTType = ATTType & 0xFFFF;

            switch (ATTType)
            {
                case attAttachment:
                    {
                        // The length is read inside each case, after the id has chosen the case.
                        if (!chop(targetbuf, 4))
                            throw (new Exception("Failed to parse TNEF data."));

                        ATTLength = TnefParser.LInt(targetbuf);

                        if (ATTLength < 0 || cursor.Remaining < ATTLength)
                            throw (new Exception("Failed to parse TNEF data."));

                        // When no attachment is pending, the property block is parsed by nothing
                        // and only skipped.
                        if (ma != null)
                        {
                            MapiParser fcon = new MapiParser();
                            fcon.ParseProperties(cursor);

                            int attachment_type = fcon.GetIntProperty(FieldCode.AttachMethod);
                            string attachment_cid = fcon.GetStringProperty(FieldCode.AttachContentId, m_dwNameCharSet);
                            byte[] attachment_data = fcon.GetBinaryProperty(FieldCode.AttachDataBinary);

                            // File name fallback order: DisplayName, then AttachFilename, then
                            // AttachLongFilename.
                            string attachment_filename = fcon.GetStringProperty(FieldCode.DisplayName, m_dwNameCharSet);
                            if (attachment_filename.Length == 0)
                                attachment_filename = fcon.GetStringProperty(FieldCode.AttachFilename, m_dwNameCharSet);

                            if (attachment_filename.Length == 0)
                                attachment_filename = fcon.GetStringProperty(FieldCode.AttachLongFilename, m_dwNameCharSet);

                            if (attachment_filename.Length > 0)
                            {
                                // Only attach methods 1 and 4 rename the part. The current
                                // ma.ContentType is kept as the media type, and only the name
                                // parameter is rebuilt with this file name.
                                if (attachment_type == 4 || attachment_type == 1)
                                {
                                    string strType = ma.ContentType;
                                    ma.Headers.ReplaceHeader("Content-Type",
                                        String.Format("{0};\r\n\tname=\"{1}\"", strType, LicenseChecker.EncodeMIMEHeader(attachment_filename, "utf-8", TransferEncoding.EncodingAuto)));
                                    ma.FileName = attachment_filename;
                                }
                            }

                            // A content id is added as a Content-ID header in angle brackets and
                            // also stored on the part.
                            if (attachment_cid.Length > 0)
                            {
                                ma.Headers.Add("Content-ID", string.Format("<{0}>", attachment_cid));
                                ma.contentId = attachment_cid;
                            }

                            // Method 5 with binary data relabels the part as application/ms-tnef,
                            // named after the file name or Untitled Attachment.
                            if (attachment_type == 5 && attachment_data != null)
                            {
                                string strName = attachment_filename;
                                if (strName.Length == 0)
                                    strName = "Untitled Attachment";

                                ma.Headers.ReplaceHeader("Content-Type",
                                    String.Format("{0};\r\n\tname=\"{1}\"", "application/ms-tnef", LicenseChecker.EncodeMIMEHeader(strName, "utf-8", TransferEncoding.EncodingAuto)));

                                if (ma.Name.Length == 0)
                                    ma.FileName = "Untitled Attachment";
                            }

                            // Binary data from the property block replaces any bytes set earlier
                            // by an attAttachData record.
                            if (attachment_data != null)
                            {
                                ma.RawData = attachment_data;
                                ma.DataOffset = 0;
                                ma.DataLength = attachment_data.Length;
                            }

                            // A part that received no data from either source gets a lone CRLF, so
                            // it still has content.
                            if (ma.RawData == null)
                            {
                                ma.RawData = new byte[2];
                                ma.RawData[0] = 13;
                                ma.RawData[1] = 10;
                                ma.DataOffset = 0;
                                ma.DataLength = 2;
                            }

                            parts.Add(ma);

                            // Clearing the pending attachment means later title, data and property
                            // records are ignored until the next rendering record.
                            ma = null;
                        }

                        cursor += ATTLength;
                        // The value and the two trailing bytes are both skipped.
                        cursor += 2;
                        break;
                    }// attAttachment
                case attAttachTitle:
                    {
                        if (!chop(targetbuf, 4))
                            throw (new Exception("Failed to parse TNEF data."));

                        ATTLength = TnefParser.LInt(targetbuf);

                        if (ATTLength < 0 || cursor.Remaining < ATTLength)
                            throw (new Exception("Failed to parse TNEF data."));

                        // The last byte of the value is dropped as its terminator: a nine-byte
                        // value made of file.txt and a NUL gives the eight-byte name. getString
                        // then strips any NULs that remain.
                        byte[] namebuf = new byte[ATTLength > 0 ? ATTLength - 1 : 0];
                        Buffer.BlockCopy(cursor.Buffer, cursor.Position, namebuf, 0, namebuf.Length);

                        strFilename = strEncoding.GetString(namebuf, 0, namebuf.Length);
                        strFilename = getString(strFilename);
                        if (ma != null)
                        {
                            // The media type comes from LicenseChecker.DetectFromFileName. The
                            // name is MIME-encoded with the charset mapped from the OEM code page,
                            // while the property block's renaming uses utf-8.
                            ma.Headers.Add(string.Format("Content-Type:{0};\r\n\tname=\"{1}\"", LicenseChecker.DetectFromFileName(strFilename),
                                LicenseChecker.EncodeMIMEHeader(strFilename, LicenseChecker.ANSI2CodePage(m_dwNameCharSet), TransferEncoding.EncodingAuto)));
                            ma.LooseLineEnds = true;
                        }

                        cursor += ATTLength;
                        cursor += 2;
                        break;
                    } // attAttachTitle
                case attAttachRenddata:
                    {
                        if (!chop(targetbuf, 4))
                            throw (new Exception("Failed to parse TNEF data."));

                        ATTLength = TnefParser.LInt(targetbuf);

                        if (ATTLength < 0 || cursor.Remaining < ATTLength)
                            throw (new Exception("Failed to parse TNEF data."));

                        // Starts a new pending attachment. An earlier one that never got its
                        // property block is dropped and not added to parts.
                        ma = new Attachment();
                        ma.LooseLineEnds = true;

                        cursor += ATTLength;
                        cursor += 2;
                        break;
                    }// attAttachRenddata
                case attAttachData:
                    {
                        if (!chop(targetbuf, 4))
                            throw (new Exception("Failed to parse TNEF data."));

                        ATTLength = TnefParser.LInt(targetbuf);

                        if (ATTLength < 0 || cursor.Remaining < ATTLength)
                            throw (new Exception("Failed to parse TNEF data."));

                        if (ma != null)
                        {
                            // The value is copied into a new array, so the part does not share the
                            // input buffer.
                            byte[] actual = new byte[ATTLength];
                            Buffer.BlockCopy(cursor.Buffer, cursor.Position, actual, 0, actual.Length);
                            ma.RawData = actual;
                            ma.DataOffset = 0;
                            ma.DataLength = ma.RawData.Length;
                        }

                        cursor += ATTLength;
                        cursor += 2;
                        break;
                    }// attAttachData
                default:
                    {
                        // not an attachment attribute, read it again as a message attribute
                        cursor += -4;
                        // After the cursor steps back over the four-byte id, parseTNEF_attribute
                        // reads the id and the length again and handles the record at message
                        // level.
                        parseTNEF_attribute();
                        break;
                    }
            } //switch
        }

        #endregion

        /// <summary>
        /// Seven 16-bit fields in sequential layout, 14 bytes, filled directly from the date record
        /// bytes by PtrToStructure. The field order decides which two bytes land in each field.
        /// </summary>
        public struct TnefHeader
        {
            public short Year;
            public short Month;
            public short Day;
            public short Hour;
            public short Minute;
            public short Second;
            public short DayOfWeek;

            // The fourth word of the record, which the parser decrements after reading.
            public short Count { get { return Hour; } set { Hour = value; } }
        }
    }
}
