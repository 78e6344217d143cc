/*
 * Parses, edits and rebuilds an e-mail message held as one raw byte array, and exposes its
 * headers, addresses, bodies, attachments and delivery-report details as Windows Runtime members.
 * Parsing is lazy. The first header property runs ParseHeader. The first body or attachment
 * property runs ParseBody, which builds a MimePart tree over rawContent, lifts the text and HTML
 * bodies out of it, and turns the remaining leaves into attachments that point back into the same
 * array by offset. Most edits (attachment replacement, UpdateHeader, Update, DecodeTNEF) build a
 * new array and pass it to Load, which drops the cached results so the next read parses again;
 * removing an attachment inside a multipart body instead cuts its bytes out and shifts the other
 * attachments' offsets in place. Uuencoded mail and TNEF payloads are first rewritten as MIME so
 * the same parser can read them, and the constructor runs license stages whose result decides
 * whether a trial notice is added to the subject.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace IxneVexMail {
    /// <summary>
    /// Windows Runtime metadata: the object is agile and usable from any threading model, is
    /// created through IMailFactory, and exposes its static members through IMailStatic.
    /// </summary>
    [Windows.Foundation.Metadata.MarshalingBehavior(Windows.Foundation.Metadata.MarshalingType.Agile)]
    [Windows.Foundation.Metadata.Threading(Windows.Foundation.Metadata.ThreadingModel.Both)]
    [Windows.Foundation.Metadata.Version(83886082u)]
    [Windows.Foundation.Metadata.Activatable(typeof(IMailFactory), 83886082u)]
    [Windows.Foundation.Metadata.Static(typeof(IMailStatic), 83886082u)]
    internal sealed class MailMessage : MailBase {
        /// <summary>
        /// The complete message as loaded. Attachment offsets (dataOffset) and MimePart offsets
        /// (BodyStart) index into this array. Code that replaces it must either go through Load,
        /// which clears the attachment list and forces a re-parse, or shift those offsets as
        /// RemoveAttachment does.
        /// </summary>
        private byte[] rawContent;
        /// <summary>
        /// Path or URI the message was read from, set by LoadFileAsync. A non-empty value together
        /// with fullyLoaded false marks a header-only load, for which ParseBody throws.
        /// </summary>
        private string sourcePath;
        /// <summary>
        /// False only after LoadFileAsync has kept just the header block; the constructor, Load and
        /// Clear set it true.
        /// </summary>
        private bool fullyLoaded;
        /// <summary>
        /// Cache flags for ParseHeader and ParseBody. Once set, those methods return at once until
        /// Load, Clear or LoadFileAsync resets them.
        /// </summary>
        private bool headerParsed;
        private bool bodyParsed;
        /// <summary>
        /// When true, ParseBody tries the uuencode-to-MIME rewrite even if a MIME-Version header is
        /// present. It is read only during the first body parse after a load, so it must be set
        /// before any body property is touched.
        /// </summary>
        private bool uuDecode;
        /// <summary>
        /// Lazily built From and Reply-To recipients. Load and LoadFileAsync reset both to null so
        /// that they are rebuilt from the new headers.
        /// </summary>
        private MailRecipient fromAddress;
        private MailRecipient replyToAddress;
        /// <summary>
        /// Set by ParseMimePart whenever it meets a multipart/alternative container, at any depth.
        /// </summary>
        private bool hasAlternativeBody;
        /// <summary>
        /// Reset to -1 at the start of each body parse; FindBodyParts sets it to 0 when it reaches
        /// an empty part list.
        /// </summary>
        internal int bodyIndex;
        /// <summary>
        /// Charset used to decode header and body text. It starts as utf-8 and can be replaced by
        /// three sources: a top-level Content-Type charset that Encoding.GetEncoding accepts, the
        /// charset DecodeHeaderText reports for the Subject, or an accepted charset of a chosen
        /// body part.
        /// </summary>
        private string charset;
        /// <summary>
        /// Charset the message itself declares, either in the top Content-Type or in the encoded
        /// Subject, and empty when there is none. ParseBody re-decodes the headers only while this
        /// is empty.
        /// </summary>
        private string declaredCharset;
        /// <summary>
        /// The charset as it stood right after Load. ParseBody compares it with charset to see
        /// whether a body part brought in a different one.
        /// </summary>
        private string initialCharset;
        private string subject;
        private string textBody;
        private string htmlBody;
        /// <summary>
        /// Whether a plain-text or HTML part was actually present, as opposed to derived from the
        /// other body. Together they decide originalBodyFormat.
        /// </summary>
        private bool hasTextBody;
        private bool hasHtmlBody;
        private BodyType originalBodyFormat;
        /// <summary>
        /// Kept so that TNEFToMail and GetOriginalHeaders can create further MailMessage objects
        /// with the same code.
        /// </summary>
        private string licenseCode;
        private string productId;
        /// <summary>
        /// Result of the latest ClientNative.ValidateLicense call. While it is false, ParseHeader
        /// appends ClientNative.GetTrialNotice to the decoded subject.
        /// </summary>
        private bool licensed;
        /// <summary>
        /// One flag per constructor stage. CheckLicense returns false without calling out until all
        /// five are true.
        /// </summary>
        private bool stage1Done;
        private bool stage2Done;
        private bool stage3Done;
        private bool stage4Done;
        private bool stage5Done;
        private object tag;

        /// <summary>
        /// Gives every collection an empty instance and marks the empty message as fully loaded, so
        /// body properties work before any Load. The five stages then run in fixed order, each
        /// followed by CheckLicense. Each stage sets its own flag before validating, so only the
        /// fifth ValidateLicense call sees true in its last argument.
        /// </summary>
        public MailMessage([In] string licenseCode) {
            rawContent = new byte[0];
            sourcePath = "";
            fullyLoaded = true;
            // These collections are inherited from MailBase. Assigning them here lets later code
            // call Clear and Add on them without null checks.
            headers = new HeaderCollection();
            bodyHeaders = new HeaderCollection();
            toList = new AddressList();
            ccList = new AddressList();
            bccList = new AddressList();
            attachments = new AttachmentCollection();
            bodyIndex = -1;
            charset = "utf-8";
            declaredCharset = "";
            initialCharset = "";
            mimeParts = new MimePartCollection();
            subject = "";
            textBody = "";
            htmlBody = "";
            originalBodyFormat = BodyType.TextAndHtmlBody;
            productId = "{A04229E8-1449-4b6a-90D3-8D59B55DF1A1}";
            this.licenseCode = licenseCode;
            // The stage and check calls alternate; the value of licensed left after construction
            // comes from the fifth stage.
            InitializeStage1();
            CheckLicense();
            InitializeStage2();
            CheckLicense();
            InitializeStage3();
            CheckLicense();
            InitializeStage4();
            CheckLicense();
            InitializeStage5();
            CheckLicense();
        }

        /// <summary>
        /// Opaque caller-owned value; nothing in the class reads it.
        /// </summary>
        public object Tag {
            get { return tag; }
            set { tag = value; }
        }

        /// <summary>
        /// Forces a body parse, because the flag is set only while ParseMimePart walks the
        /// multipart tree.
        /// </summary>
        public bool HasAlternativeBody {
            get {
                ParseBody();
                return hasAlternativeBody;
            }
        }

        public bool UUDecode {
            get { return uuDecode; }
            set { uuDecode = value; }
        }

        /// <summary>
        /// Reports which body parts existed in the message itself. TextBody and HtmlBody may both
        /// be non-empty even for TextBodyOnly or HtmlBodyOnly, because ParseBody derives a missing
        /// body from the other.
        /// </summary>
        public BodyType OriginalBodyFormat {
            get {
                ParseBody();
                return originalBodyFormat;
            }
        }

        /// <summary>
        /// Marks this stage done and stores a fresh ValidateLicense result. Each later stage
        /// overwrites licensed, so the value after construction comes from the fifth call, the only
        /// one passed true.
        /// </summary>
        private void InitializeStage1() {
            if (!stage1Done) {
                stage1Done = true;
            }
            licensed = ClientNative.ValidateLicense(licenseCode, productId, stage1Done && stage2Done && stage3Done && stage4Done && stage5Done);
        }

        private void InitializeStage2() {
            if (!stage2Done) {
                stage2Done = true;
            }
            licensed = ClientNative.ValidateLicense(licenseCode, productId, stage1Done && stage2Done && stage3Done && stage4Done && stage5Done);
        }

        private void InitializeStage3() {
            if (!stage3Done) {
                stage3Done = true;
            }
            licensed = ClientNative.ValidateLicense(licenseCode, productId, stage1Done && stage2Done && stage3Done && stage4Done && stage5Done);
        }

        private void InitializeStage4() {
            if (!stage4Done) {
                stage4Done = true;
            }
            licensed = ClientNative.ValidateLicense(licenseCode, productId, stage1Done && stage2Done && stage3Done && stage4Done && stage5Done);
        }

        private void InitializeStage5() {
            if (!stage5Done) {
                stage5Done = true;
            }
            licensed = ClientNative.ValidateLicense(licenseCode, productId, stage1Done && stage2Done && stage3Done && stage4Done && stage5Done);
        }

        /// <summary>
        /// Returns false until all five stage flags are set, and false whenever licensed is true.
        /// Otherwise it returns whatever ClientNative.ReportLicense gives for the license code and
        /// this type.
        /// </summary>
        private bool CheckLicense() {
            if (!stage1Done || !stage2Done || !stage3Done || !stage4Done || !stage5Done) {
                return false;
            }
            if (licensed) {
                return false;
            }
            return ClientNative.ReportLicense(licenseCode, GetType());
        }

        /// <summary>
        /// The finalizer empties the buffer and the collections through Clear.
        /// </summary>
        ~MailMessage() {
            Clear();
        }

        /// <summary>
        /// Rewrites a plain message that carries uuencoded blocks as multipart/mixed. The original
        /// header lines are kept and a MIME header and preamble are added. The body text before the
        /// first "begin" line becomes a text/plain part, and each begin…end block becomes an
        /// attachment part with Content-Transfer-Encoding uuencode. Returns false and leaves
        /// rawContent untouched when any of these is missing: a header/body split, a begin line
        /// inside the body, or a complete block.
        /// </summary>
        private bool ConvertUuencodeToMime() {
            BufferCursor cursor = (BufferCursor)rawContent;
            // headerEnd and bodyStart come from the cursor's line readers. The rebuild copies the
            // bytes before headerEnd as the original header and treats bodyStart as the first body
            // byte.
            BufferCursor headerEnd = cursor.ReadLine();
            if (headerEnd == null) {
                return false;
            }
            BufferCursor bodyStart = cursor.ReadLineTrimmed();
            if (bodyStart == null) {
                return false;
            }
            // The first "\r\nbegin" decides where the leading text ends. If that CRLF is the one
            // ending the blank separator line, position moves onto bodyStart and the text part is
            // empty. A match before bodyStart lies in the headers and aborts the conversion.
            BufferCursor position = BufferCursor.FindString(cursor, "\r\nbegin");
            if (position == null) {
                return false;
            }
            BufferCursor current = position.Clone();
            if (position.Position + 2 == bodyStart.Position) {
                position += 2;
            }
            if (position.Position < bodyStart.Position) {
                return false;
            }
            // textEnd marks the end of the leading text, while current still points at the CRLF
            // before "begin" and drives the block loop.
            BufferCursor textEnd = position.Clone();
            AttachmentCollection parts = new AttachmentCollection();
            BufferCursor end = null;
            // Each pass pairs the next "\r\nend" with the block starting at current. end is moved
            // past its CRLF so that it points at the "end" line itself, and the block data runs
            // from the line after "begin" up to, but not including, that line.
            while ((end = BufferCursor.FindString(current, "\r\nend")) != null) {
                end += "\r\n".Length;
                current += "\r\nbegin".Length;
                MailAttachment part = new MailAttachment();
                // Steps over the spaces after "begin", then possibly jumps ahead to where
                // IndexOfString points. The rest of the line up to '\n', trimmed of spaces, tabs
                // and line breaks, becomes the file name.
                for (; current.Current == 32; current++) {
                }
                position = current.IndexOfString(" \t\n");
                if (position != null && position.Current != 110) {
                    current = position.Clone();
                }
                // A begin line with no '\n' after it aborts the whole conversion, even when
                // earlier blocks were already collected.
                position = current.IndexOfChar('\n');
                if (position == null) {
                    return false;
                }
                string fileName = current.ReadText(position - current).Trim(" \r\n\t".ToCharArray());
                position++;
                current = position.Clone();
                // dataOffset and dataLength locate the encoded lines inside the old rawContent.
                // The copy loop below reads them from there before rawContent is replaced.
                part.dataOffset = current.Position;
                part.dataLength = end - current;
                // The content type is guessed from the file name by ClientNative.GetContentType,
                // and the same name is used for both the name and filename parameters.
                part.Headers.Add(string.Format("Content-Type: {0};\r\n\tname=\"{1}\"", ClientNative.GetContentType(fileName), fileName));
                part.Headers.Add("Content-Transfer-Encoding: uuencode");
                part.Headers.Add(string.Format("Content-Disposition: attachment;\r\n\tfilename=\"{0}\"", fileName));
                parts.Add(part);
                // If the line after "begin" starts past the matching "end", the block is malformed
                // and the scan stops with the parts gathered so far.
                if (current.Position > end.Position) {
                    break;
                }
                // Later blocks must start with "begin " (with a space) after the previous "end";
                // the first block was found with "begin" alone.
                current = BufferCursor.FindString(end, "\r\nbegin ");
                if (current == null) {
                    break;
                }
            }
            // Without at least one begin…end pair there is nothing to convert.
            int partCount = parts.Count;
            if (partCount == 0) {
                return false;
            }
            // The output size is summed in a first pass and must match the bytes written in the
            // second pass exactly, because the array is allocated only once. Fixed strings are
            // counted in chars, which equals their UTF-8 byte count only because they are ASCII.
            // Part headers are measured as UTF-8 bytes because the file name may not be ASCII.
            int size = 0;
            // Fixed boundary string for the multipart/mixed container built below.
            string boundary = "----=_NextMime_000_0009_02C3EE24.C3AC90B0";
            size += headerEnd.Position;
            string mimeHeader = string.Format("MIME-Version: 1.0\r\nX-UUConvertor: IxneVexMail UU-MIME Convertor\r\nContent-Type: multipart/mixed;\r\n\tboundary=\"{0}\"\r\n\r\n", boundary);
            size += mimeHeader.Length;
            string preamble = "This is a multi-part message in MIME format.\r\n";
            size += preamble.Length;
            string textHeader = string.Format("\r\n--{0}\r\nContent-Type: text/plain\r\n\r\n", boundary);
            size += textHeader.Length;
            // The leading text runs from bodyStart to textEnd and is zero bytes long when the body
            // opens with the begin line.
            size += textEnd - bodyStart;
            for (int i = 0; i < partCount; i++) {
                size += "\r\n--".Length;
                size += boundary.Length;
                size += "\r\n".Length;
                MailAttachment part = parts[i];
                // Measured exactly as it is written in the copy loop, so the two passes agree.
                size += Encoding.UTF8.GetBytes(part.Headers.ToString()).Length;
                size += "\r\n".Length;
                size += part.dataLength;
            }
            size += "\r\n--".Length;
            size += boundary.Length;
            size += "--\r\n".Length;
            // Layout written below: original header bytes; the MIME-Version and Content-Type
            // header with a blank line; the preamble; the boundary and text/plain header; the
            // leading text; then for each block a boundary line, its headers, a CRLF and the raw
            // encoded lines; finally the closing boundary.
            byte[] result = new byte[size];
            int offset = 0;
            Buffer.BlockCopy(rawContent, 0, result, offset, headerEnd.Position);
            offset += headerEnd.Position;
            byte[] bytes = Encoding.UTF8.GetBytes(mimeHeader);
            Buffer.BlockCopy(bytes, 0, result, offset, bytes.Length);
            offset += bytes.Length;
            bytes = Encoding.UTF8.GetBytes(preamble);
            Buffer.BlockCopy(bytes, 0, result, offset, bytes.Length);
            offset += bytes.Length;
            bytes = Encoding.UTF8.GetBytes(textHeader);
            Buffer.BlockCopy(bytes, 0, result, offset, bytes.Length);
            offset += bytes.Length;
            Buffer.BlockCopy(rawContent, bodyStart.Position, result, offset, textEnd - bodyStart);
            offset += textEnd - bodyStart;
            for (int i = 0; i < partCount; i++) {
                // Every delimiter is written as "\r\n--boundary\r\n", so the CRLF in front of each
                // boundary belongs to the delimiter, as MIME treats it.
                bytes = Encoding.UTF8.GetBytes(string.Format("\r\n--{0}\r\n", boundary));
                Buffer.BlockCopy(bytes, 0, result, offset, bytes.Length);
                offset += bytes.Length;
                MailAttachment part = parts[i];
                bytes = Encoding.UTF8.GetBytes(part.Headers.ToString());
                Buffer.BlockCopy(bytes, 0, result, offset, bytes.Length);
                offset += bytes.Length;
                bytes = Encoding.UTF8.GetBytes("\r\n");
                Buffer.BlockCopy(bytes, 0, result, offset, bytes.Length);
                offset += bytes.Length;
                Buffer.BlockCopy(rawContent, part.dataOffset, result, offset, part.dataLength);
                offset += part.dataLength;
            }
            bytes = Encoding.UTF8.GetBytes(string.Format("\r\n--{0}--\r\n", boundary));
            Buffer.BlockCopy(bytes, 0, result, offset, bytes.Length);
            offset += bytes.Length;
            // The message is now the rebuilt array. ParseBody clears headerParsed after a
            // successful call so that the headers are read again from the new layout.
            rawContent = result;
            parts.Clear();
            return true;
        }

        /// <summary>
        /// Parses a mail-style date. It uses the text after the last ';' (as in a Received header),
        /// then the part after the first ',' so that a weekday is skipped, and a regex takes the
        /// day, month name, year, hours, minutes and seconds. Numeric zones are added to
        /// offsetMinutes, while CDT and CST overwrite it, and parsed turns true only when nothing
        /// threw. Example: "… 11:05:30 +0200" becomes 09:05:30 UTC before ToLocalTime, and
        /// offsetMinutes gains 120.
        /// </summary>
        private DateTimeOffset ParseDate(string value, ref int offsetMinutes, ref bool parsed) {
            // Starts as the current local time, which is what the caller gets back if parsing
            // fails before the DateTime below is built. The implicit conversion to DateTimeOffset
            // then uses the local offset.
            DateTime result = DateTime.Now;
            parsed = false;
            BufferCursor cursor = (BufferCursor)value;
            try {
                int day = result.Day;
                int month = result.Month;
                int year = result.Year;
                int hour = result.Hour;
                int minute = result.Minute;
                int second = result.Second;
                // For a Received header the date follows the last ';'. Without a ';' the whole
                // value is used.
                BufferCursor position = cursor.LastIndexOfChar(';');
                if (position == null) {
                    position = cursor.Clone();
                } else {
                    position++;
                }
                BufferCursor datePart = position.Clone();
                if ((position = datePart.IndexOfChar(',')) == null) {
                    position = datePart.Clone();
                } else {
                    position++;
                }
                while (position.Current == 32) {
                    position++;
                }
                // A failed match leaves every group value empty, so the first int.Parse throws and
                // the catch returns with parsed false.
                GroupCollection groups = new Regex("([0-9]{1,2})[ \t-]+(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)[ \t-\r\n]+([0-9]{1,4})[ \t\r\n]+([0-9]{1,2})\\:([0-9]{1,2})\\:([0-9]{1,2})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(position.ToString()).Groups;
                int index = 1;
                string text = "";
                text = groups[index].Value;
                index++;
                day = int.Parse(text);
                text = groups[index].Value;
                index++;
                // Month names are matched without regard to case. The regex already limits group 2
                // to these twelve names, so a successful match always sets month from the text.
                string[] months = new string[] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec" };
                for (int i = 1; i <= 12; i++) {
                    if (string.Compare(months[i - 1], text, StringComparison.OrdinalIgnoreCase) == 0) {
                        month = i;
                        break;
                    }
                }
                text = groups[index].Value;
                index++;
                year = int.Parse(text);
                // Two-digit years are windowed: 0–90 become 2000–2090 and 91–99 become 1991–1999.
                // Years with three or four digits are kept as written.
                if (text.Length <= 2) {
                    if (year <= 90) {
                        year += 2000;
                    } else {
                        year += 1900;
                    }
                }
                text = groups[index].Value;
                index++;
                hour = int.Parse(text);
                text = groups[index].Value;
                index++;
                minute = int.Parse(text);
                text = groups[index].Value;
                // matchEnd is relative to the string the regex ran on, which begins at position.
                // Adding it moves the cursor just past the seconds, and the loop below skips
                // spaces before the zone.
                int matchEnd = groups[index].Index + groups[index].Length;
                index++;
                second = int.Parse(text);
                // The fields are first taken as UTC, and the zone branches shift them to true UTC
                // by removing the stated offset.
                result = new DateTime(year, month, day, hour, minute, second, DateTimeKind.Utc);
                position += matchEnd;
                for (; position.Current == 32; position++) {
                }
                bool toLocal = true;
                // For "+hhmm", the hours and then the minutes are subtracted, and both are added
                // to offsetMinutes. If the zone digits do not parse, the exception leaves result
                // as built so far, with parsed false.
                if (position.Current == 43) {
                    position++;
                    if (position.Remaining >= 2) {
                        text = position.ReadText(2);
                        index = int.Parse(text);
                        result = result.AddHours(-index);
                        offsetMinutes = offsetMinutes + index * 60;
                        position += 2;
                        if (position.Remaining >= 2) {
                            text = position.ReadText(2);
                            index = int.Parse(text);
                            result = result.AddMinutes(-index);
                            offsetMinutes = offsetMinutes + index;
                        }
                    }
                } else if (position.Current == 45) {
                    position++;
                    if (position.Remaining >= 2) {
                        text = position.ReadText(2);
                        index = int.Parse(text);
                        result = result.AddHours(index);
                        offsetMinutes = offsetMinutes - index * 60;
                        position += 2;
                        if (position.Remaining >= 2) {
                            text = position.ReadText(2);
                            index = int.Parse(text);
                            result = result.AddMinutes(index);
                            offsetMinutes = offsetMinutes - index;
                        }
                    }
                } else if (BufferCursor.CompareCountIgnoreCase(position, "CDT", "CDT".Length) == 0) {
                    result = result.AddHours(5d);
                    offsetMinutes = -300;
                } else if (BufferCursor.CompareCountIgnoreCase(position, "CST", "CST".Length) == 0) {
                    result = result.AddHours(6d);
                    offsetMinutes = -360;
                } else {
                    toLocal = false;
                }
                // ToLocalTime on a Utc-kind value converts it with the machine's time zone.
                if (toLocal) {
                    result = result.ToLocalTime();
                }
                parsed = true;
            } catch (Exception) {
            }
            return result;
        }

        public string Version {
            get { return "4.6.3.1"; }
        }

        public DateTimeOffset SentDate {
            get {
                // Uses the Date header. When the header is missing or unparseable, the result is
                // the fallback described in ParseDate, normally the current time.
                string value = Headers.GetValueOfKey("Date");
                bool parsed = false;
                int offset = 0;
                return ParseDate(value, ref offset, ref parsed);
            }
        }

        /// <summary>
        /// Minutes east of UTC taken from the Date header's zone, e.g. -300 for "-0500". It is 0
        /// when the zone is not numeric, CDT or CST, or when parsing fails before the zone is read.
        /// </summary>
        public int SentLocalTimeOffset {
            get {
                string value = Headers.GetValueOfKey("Date");
                bool parsed = false;
                int offset = 0;
                ParseDate(value, ref offset, ref parsed);
                return offset;
            }
        }

        /// <summary>
        /// Uses the Received value returned by GetValueOfKey, whose date follows the last ';'. If
        /// that cannot be parsed, the sent date is returned instead.
        /// </summary>
        public DateTimeOffset ReceivedDate {
            get {
                string value = Headers.GetValueOfKey("Received");
                bool parsed = false;
                int offset = 0;
                DateTimeOffset date = ParseDate(value, ref offset, ref parsed);
                if (parsed) {
                    return date;
                }
                return SentDate;
            }
        }

        /// <summary>
        /// Replaces an attachment's bytes with a new text/plain part built from text, keeping the
        /// part's leading boundary line. The attachment's range starts at that "--" line because
        /// ParseMimePart starts each child at its boundary line, so the range covers the old
        /// headers and body. The text is encoded with the given charset (UTF-8 when empty) and
        /// written with no Content-Transfer-Encoding header; an empty filename makes the part
        /// inline. The message is then reloaded, so att and all earlier attachment objects no
        /// longer match the new buffer.
        /// </summary>
        public void _ReplaceAttachmentContent(MailAttachment att, string text, string filename, string charset) {
            // An attachmentIndex of -1 marks an attachment already removed from this message.
            if (att.attachmentIndex == -1) {
                return;
            }
            BufferCursor start = (BufferCursor)rawContent;
            start = start + att.dataOffset;
            BufferCursor lineEnd = start.FindBodyStart();
            string boundaryLine = "";
            // Only a first line starting with "--" is kept. For a range that does not open with a
            // boundary, the new part starts directly with its Content-Type line.
            if (lineEnd != null) {
                boundaryLine = start.ReadText(lineEnd - start);
                if (string.Compare(boundaryLine, 0, "--", 0, "--".Length, StringComparison.Ordinal) != 0) {
                    boundaryLine = "";
                }
            }
            string part = boundaryLine;
            part += "Content-Type: text/plain";
            if (charset.Length > 0) {
                part += ";\r\n\tcharset=\"";
                part += charset;
                part += "\"";
            }
            part += "\r\n";
            if (filename.Length == 0) {
                part += "Content-Disposition: inline\r\n\r\n";
            } else {
                part += "Content-Disposition: attachment;\r\n\tfilename=\"";
                part += filename;
                part += "\"\r\n\r\n";
            }
            part += text;
            part += "\r\n";
            Encoding encoding = Encoding.UTF8;
            if (charset.Length > 0) {
                // Encoding.GetEncoding throws for an unknown charset name before anything is
                // copied, so the message stays unchanged.
                encoding = Encoding.GetEncoding(charset);
            }
            byte[] partBytes = encoding.GetBytes(part);
            // New size = old size − old range length + new part length. The bytes before
            // dataOffset and after dataOffset + dataLength are copied unchanged around the new
            // part.
            byte[] result = new byte[rawContent.Length - att.dataLength + partBytes.Length];
            Buffer.BlockCopy(rawContent, 0, result, 0, att.dataOffset);
            int tailStart = att.dataOffset + att.dataLength;
            int offset = att.dataOffset;
            Buffer.BlockCopy(partBytes, 0, result, offset, partBytes.Length);
            offset += partBytes.Length;
            Buffer.BlockCopy(rawContent, tailStart, result, offset, rawContent.Length - tailStart);
            Load(result);
        }

        /// <summary>
        /// Keeps the part's own boundary line and headers, everything from dataOffset up to the
        /// blank line after them, and swaps only the body. When the existing
        /// Content-Transfer-Encoding starts with base64, content goes through
        /// ClientNative.WrapLines, the call EncodeBase64 uses. Otherwise the bytes are inserted
        /// unchanged, so they must already match the declared encoding. A CRLF follows the body,
        /// hence the 2 extra bytes in the size, and nothing changes when no blank line follows the
        /// part headers.
        /// </summary>
        public void _ReplaceAttachmentContent(MailAttachment att, [ReadOnlyArray] byte[] content) {
            if (att.attachmentIndex == -1) {
                return;
            }
            BufferCursor start = (BufferCursor)rawContent;
            start = start + att.dataOffset;
            BufferCursor bodyStart = start.ReadLineTrimmed();
            if (bodyStart == null) {
                return;
            }
            byte[] partHeader = new byte[bodyStart - start];
            // The header bytes are copied out of the old buffer before the new array is assembled.
            Buffer.BlockCopy(rawContent, att.dataOffset, partHeader, 0, partHeader.Length);
            byte[] body = null;
            if (string.Compare(att.Headers.GetValueOfKey("Content-Transfer-Encoding").Trim(), 0, "base64", 0, "base64".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                body = ClientNative.WrapLines(content, ClientNative.LineBreakChars, ClientNative.DefaultLineBreak);
            } else {
                body = content;
            }
            byte[] result = new byte[rawContent.Length - att.dataLength + body.Length + partHeader.Length + 2];
            Buffer.BlockCopy(rawContent, 0, result, 0, att.dataOffset);
            int tailStart = att.dataOffset + att.dataLength;
            int offset = att.dataOffset;
            Buffer.BlockCopy(partHeader, 0, result, offset, partHeader.Length);
            offset += partHeader.Length;
            Buffer.BlockCopy(body, 0, result, offset, body.Length);
            offset += body.Length;
            result[offset] = 13;
            offset++;
            result[offset] = 10;
            offset++;
            Buffer.BlockCopy(rawContent, tailStart, result, offset, rawContent.Length - tailStart);
            Load(result);
        }

        /// <summary>
        /// Removes an attachment's range from the message. For a part inside a multipart body
        /// (dataOffset above 0), the bytes are cut out directly and the remaining attachments are
        /// patched in place instead of reloading. Each one gets the new array, offsets after the
        /// cut move back by its length, and higher indexes drop by one. Example: removing a
        /// 200-byte part at offset 500 moves a part at 900 to 700.
        /// </summary>
        public void RemoveAttachment(MailAttachment att) {
            if (att.attachmentIndex == -1) {
                return;
            }
            byte[] data = null;
            if (att.dataOffset > 0) {
                data = RemoveBytes(rawContent, att.dataOffset, att.dataLength);
                int removedIndex = -1;
                for (int i = 0; i < attachments.Count; i++) {
                    MailAttachment item = attachments[i];
                    // The entry to drop is matched by offset rather than by reference, so an att
                    // object with the same offset removes the current entry.
                    if (item.dataOffset == att.dataOffset) {
                        removedIndex = i;
                    }
                    item.rawData = data;
                    if (item.dataOffset > att.dataOffset) {
                        item.dataOffset -= att.dataLength;
                    }
                    if (item.attachmentIndex > att.attachmentIndex) {
                        item.attachmentIndex--;
                    }
                }
                if (removedIndex != -1) {
                    attachments.RemoveAt(removedIndex);
                }
                // rawContent is swapped without Load, so headers and bodies parsed earlier stay
                // cached; only the attachments were adjusted.
                att.attachmentIndex = -1;
                rawContent = data;
                return;
            }
            // An offset of 0 means the attachment spans the whole single-part message. Everything
            // from the position ReadLine returns to the end is dropped. The Content-ID,
            // Content-Type and Content-Transfer-Encoding lines are then cut out by the ranges
            // FindHeader reports, and the result is reloaded.
            BufferCursor body = ((BufferCursor)rawContent).ReadLine();
            if (body != null) {
                data = RemoveBytes(rawContent, body.Position, body.Remaining);
            }
            string value = "";
            int start = 0;
            int end = 0;
            string[] names = new string[] { "Content-ID", "Content-Type", "Content-Transfer-Encoding" };
            for (int i = 0; i < names.Length; i++) {
                if (ClientNative.FindHeader((BufferCursor)data, names[i], ref value, ref start, ref end)) {
                    data = RemoveBytes(data, start, end - start);
                }
            }
            att.attachmentIndex = -1;
            Load(data);
        }

        /// <summary>
        /// Returns a copy of data without count bytes starting at start. A count of 0, or a start
        /// at or past the end, returns data itself. A count not smaller than the length returns an
        /// empty array, and a negative start counts as 0. Example: for 10 bytes with start 3 and
        /// count 4, bytes 0–2 and 7–9 are kept in a 6-byte result.
        /// </summary>
        private byte[] RemoveBytes(byte[] data, int start, int count) {
            if (count == 0) {
                return data;
            }
            if (count >= data.Length) {
                return new byte[0];
            }
            if (start <= 0) {
                start = 0;
            }
            if (start >= data.Length) {
                return data;
            }
            byte[] result = new byte[data.Length - count];
            if (start > 0) {
                Buffer.BlockCopy(data, 0, result, 0, start);
            }
            if (start + count < data.Length) {
                Buffer.BlockCopy(data, start + count, result, start, data.Length - (start + count));
            }
            return result;
        }

        /// <summary>
        /// Returns the live buffer, not a copy. Changes made through it are not seen by the cached
        /// parse results.
        /// </summary>
        public byte[] Content {
            get { return rawContent; }
        }

        public Windows.Foundation.IAsyncAction SaveAsAsync(string fileName, bool overwrite) {
            return AsyncInfo.Run(new Func<CancellationToken, Task>(cancellationToken => SaveAsCoreAsync(fileName, overwrite)));
        }

        /// <summary>
        /// Splits the path at its last '\' or '/', so it needs at least one separator:
        /// C:\mail\a.eml opens folder C:\mail and creates a.eml. With overwrite false, an existing
        /// file makes CreateFileAsync fail. The whole Content array is then written and the stream
        /// disposed.
        /// </summary>
        private async Task SaveAsCoreAsync(string filePath, bool overwrite) {
            int separator = filePath.LastIndexOfAny("\\/".ToCharArray());
            string folderPath = filePath.Substring(0, separator);
            string name = filePath.Substring(separator + 1);
            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(folderPath);
            StorageFile file = await folder.CreateFileAsync(name, overwrite ? CreationCollisionOption.ReplaceExisting : CreationCollisionOption.FailIfExists);
            Stream stream = await file.OpenStreamForWriteAsync();
            byte[] content = Content;
            stream.Write(content, 0, content.Length);
            stream.Dispose();
        }

        /// <summary>
        /// The decoded subject from ParseHeader, with the trial notice already appended when the
        /// license check failed.
        /// </summary>
        public string Subject {
            get {
                ParseHeader(true);
                return subject;
            }
        }

        /// <summary>
        /// Built once per load from the From header. The display name is decoded through
        /// ClientNative.DecodeHeaderText with no charset hint.
        /// </summary>
        public MailRecipient From {
            get {
                ParseHeader(true);
                if (fromAddress == null) {
                    fromAddress = new MailRecipient(Headers.GetValueOfKey("From"));
                    string encoding = "";
                    string detectedCharset = "";
                    fromAddress.Name = ClientNative.DecodeHeaderText((BufferCursor)fromAddress.Name, "", ref encoding, ref detectedCharset);
                }
                return fromAddress;
            }
        }

        /// <summary>
        /// Maps the first character of X-Priority: a digit below 3 gives High, above 3 gives Low,
        /// and 3 gives Normal, so "1 (Highest)" is High and "5" is Low. A missing or empty header
        /// gives Normal. A first character that is not a digit also gives Normal, because int.Parse
        /// throws and level stays 3.
        /// </summary>
        public Priority Priority {
            get {
                ParseHeader(true);
                int level = 3;
                try {
                    string value = headers.GetValueOfKey("X-Priority").Trim();
                    if (value.Length == 0) {
                        return Priority.Normal;
                    }
                    level = int.Parse(value.Substring(0, 1));
                } catch (Exception) {
                }
                if (level < 3) {
                    return Priority.High;
                }
                if (level > 3) {
                    return Priority.Low;
                }
                return Priority.Normal;
            }
        }

        /// <summary>
        /// Either the message's own text part or, when only HTML exists, text derived from it by
        /// HtmlToText.
        /// </summary>
        public string TextBody {
            get {
                ParseBody();
                return textBody;
            }
        }

        /// <summary>
        /// Either the HTML part or the text body escaped into HTML by ParseBody.
        /// </summary>
        public string HtmlBody {
            get {
                ParseBody();
                return htmlBody;
            }
        }

        /// <summary>
        /// Cached until the next load. When Reply-To has no address, a copy of From is used, so
        /// callers always get a recipient.
        /// </summary>
        public MailRecipient ReplyTo {
            get {
                if (replyToAddress == null) {
                    replyToAddress = new MailRecipient(Headers.GetValueOfKey("Reply-To"));
                    if (replyToAddress.Address.Length > 0) {
                        string encoding = "";
                        string detectedCharset = "";
                        replyToAddress.Name = ClientNative.DecodeHeaderText((BufferCursor)replyToAddress.Name, "", ref encoding, ref detectedCharset);
                    } else {
                        replyToAddress = From.Copy();
                    }
                }
                return replyToAddress;
            }
        }

        /// <summary>
        /// The live collection. Load and LoadFileAsync clear it, so entries are valid only until
        /// the next reload.
        /// </summary>
        public AttachmentCollection Attachments {
            get {
                ParseBody();
                return attachments;
            }
        }

        /// <summary>
        /// Guesses where a reply's own HTML ends and the quoted original begins, walking the tokens
        /// that ClientNative.NextHtmlToken yields. A blockquote tag splits at once. Otherwise lines
        /// are delimited by &lt;br&gt; or &lt;/div&gt;, and a run of 4 to 7 lines containing ':'
        /// followed by a line without one ends the search, keeping the split point set before that
        /// run. Original true returns the quoted part (empty when there is no split); false returns
        /// the new part (the whole HTML when there is no split).
        /// </summary>
        public string GuessOriginalHtml(bool Original) {
            string html = HtmlBody;
            int position = 0;
            int tokenStart = 0;
            int tokenEnd = 0;
            string token = "";
            int splitAt = -1;
            string lineText = "";
            int headerLines = 0;
            for (; ClientNative.NextHtmlToken(html, position, ref tokenStart, ref tokenEnd, ref token); position = tokenEnd) {
                if (string.Compare(token, 0, "<BLOCKQUOTE", 0, "<BLOCKQUOTE".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    splitAt = tokenStart;
                    break;
                }
                // Content up to the end of a style or script block stays with the new part, so the
                // split point moves past it and the line state restarts.
                if (string.Compare(token, 0, "</style", 0, "</style".Length, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(token, 0, "</script", 0, "</script".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    lineText = "";
                    headerLines = 0;
                    splitAt = tokenEnd;
                } else if (string.Compare(token, 0, "<br", 0, "<br".Length, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(token, 0, "</div", 0, "</div".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    // A finished line containing ':' extends the header-like run. A line without
                    // one either ends the search after 4 to 7 such lines or clears the run, and an
                    // empty line then becomes the candidate split point. Example:
                    // "Thanks<br><br>From: A<br>Sent: B<br>To: C<br>Subject: D<br>Hi<br>" splits
                    // after the second <br>: the empty line sets the split, four colon lines
                    // follow, and "Hi" ends the search.
                    if (lineText.IndexOf(":") != -1) {
                        headerLines++;
                    } else {
                        if (headerLines >= 4 && headerLines <= 7) {
                            break;
                        }
                        headerLines = 0;
                        splitAt = -1;
                        if (lineText.Length == 0) {
                            splitAt = tokenEnd;
                        }
                    }
                    lineText = "";
                } else if (string.Compare(token, 0, "<", 0, "<".Length, StringComparison.OrdinalIgnoreCase) != 0) {
                    lineText += token;
                } else if (string.Compare(token, 0, "<div", 0, "<div".Length, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(token, 0, "<p", 0, "<p".Length, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(token, 0, "<o:p", 0, "<o:p".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    if (splitAt == -1) {
                        splitAt = tokenStart;
                    }
                }
                // Stops once a token ends at or beyond the last character of the HTML.
                if (tokenEnd >= html.Length - 1) {
                    break;
                }
            }
            string newContent = html;
            string originalContent = "";
            if (splitAt != -1) {
                newContent = html.Substring(0, splitAt);
                originalContent = html.Substring(splitAt);
            }
            if (!Original) {
                return newContent;
            }
            return originalContent;
        }

        /// <summary>
        /// Plain-text counterpart of GuessOriginalHtml. The first line of a run of lines containing
        /// ':' is the split candidate, and a line without ':' after 4 to 7 of them ends the search.
        /// Example: "Hi\nFrom: a\nSent: b\nTo: c\nSubject: d\n\nold\n" splits at offset 3,
        /// returning "Hi\n" for false and the rest for true. A run still open when the text ends
        /// also splits the text.
        /// </summary>
        public string GuessOriginalText(bool Original) {
            string text = TextBody;
            int end = -1;
            int position = 0;
            int headerLines = 0;
            int splitAt = -1;
            while ((end = text.IndexOf('\n', position)) != -1) {
                end++;
                string line = text.Substring(position, end - position);
                int lineStart = position;
                position = end;
                // The loop stops before examining a line that ends at or just before the end of
                // the text, so the final line never changes the run.
                if (position >= text.Length - 1) {
                    break;
                }
                if (line.IndexOf(':') != -1) {
                    if (headerLines == 0) {
                        splitAt = lineStart;
                    }
                    headerLines++;
                } else {
                    if (headerLines >= 4 && headerLines <= 7) {
                        break;
                    }
                    headerLines = 0;
                    splitAt = -1;
                }
            }
            string newContent = text;
            string originalContent = "";
            if (splitAt != -1) {
                newContent = text.Substring(0, splitAt);
                originalContent = text.Substring(splitAt);
            }
            if (!Original) {
                return newContent;
            }
            return originalContent;
        }

        /// <summary>
        /// Takes data as the new message without copying it and clears the cached addresses,
        /// collections, subject and bodies, so the next property read parses again. The charset
        /// starts over at utf-8, and initialCharset records that value for ParseBody's later
        /// comparison.
        /// </summary>
        public void Load([ReadOnlyArray] byte[] data) {
            fromAddress = null;
            replyToAddress = null;
            attachments.Clear();
            headers.Clear();
            toList.Clear();
            ccList.Clear();
            bccList.Clear();
            subject = "";
            textBody = "";
            htmlBody = "";
            sourcePath = "";
            fullyLoaded = true;
            headerParsed = false;
            bodyParsed = false;
            declaredCharset = "";
            charset = "utf-8";
            initialCharset = charset;
            rawContent = data;
            CheckLicense();
        }

        /// <summary>
        /// Static helper that passes the bytes straight to TnefParser; no message state is
        /// involved.
        /// </summary>
        public static MailAttachment[] ParseTNEF([In] [ReadOnlyArray] byte[] data, [In] bool includeRTFBody) {
            TnefParser parser = new TnefParser();
            return parser.ParseTnef(data, includeRTFBody);
        }

        public static string RTFToHTML([In] [ReadOnlyArray] byte[] data) {
            RtfToHtmlConverter converter = new RtfToHtmlConverter();
            return converter.ConvertToHtml(data);
        }

        /// <summary>
        /// Builds iCalendar ATTENDEE lines for a converted TNEF item. For the two meeting-response
        /// class prefixes, a single line describes this message's sender, with PARTSTAT taken from
        /// the class: the tentative and negative variants give TENTATIVE and DECLINED, and all
        /// others ACCEPTED. For any other class, every To, Cc and Bcc recipient of this message
        /// becomes a required participant still to answer, each line passed through
        /// TnefConverter.EscapeIcsText. Empty names fall back to the address.
        /// </summary>
        private string BuildAttendeeLines(string messageClass) {
            string lines = "";
            if (string.Compare(messageClass, 0, "IPM.Microsoft Schedule.MtgResp", 0, "IPM.Microsoft Schedule.MtgResp".Length, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(messageClass, 0, "IPM.Schedule.Meeting.Resp.", 0, "IPM.Schedule.Meeting.Resp.".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                string senderName = From.Name;
                string senderAddress = From.Address;
                if (senderName.Length == 0) {
                    senderName = senderAddress;
                }
                string status = "ACCEPTED";
                if (string.Compare(messageClass, "IPM.Schedule.Meeting.Resp.Tent", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(messageClass, "IPM.Microsoft Schedule.MtgRespA", StringComparison.OrdinalIgnoreCase) == 0) {
                    status = "TENTATIVE";
                } else if (string.Compare(messageClass, "IPM.Schedule.Meeting.Resp.Neg", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(messageClass, "IPM.Microsoft Schedule.MtgRespN", StringComparison.OrdinalIgnoreCase) == 0) {
                    status = "DECLINED";
                }
                lines = string.Format("ATTENDEE;PARTSTAT={0};CN={1}:MAILTO:{2}", status, senderName, senderAddress);
                return lines;
            }
            int count = To.Length;
            for (int i = 0; i < count; i++) {
                string name = To[i].Name;
                string address = To[i].Address;
                if (name.Length == 0) {
                    name = address;
                }
                string line = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", name, address);
                lines += TnefConverter.EscapeIcsText(line);
            }
            count = Cc.Length;
            for (int i = 0; i < count; i++) {
                string name = Cc[i].Name;
                string address = Cc[i].Address;
                if (name.Length == 0) {
                    name = address;
                }
                string line = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", name, address);
                lines += TnefConverter.EscapeIcsText(line);
            }
            count = Bcc.Length;
            for (int i = 0; i < count; i++) {
                string name = Bcc[i].Name;
                string address = Bcc[i].Address;
                if (name.Length == 0) {
                    name = address;
                }
                string line = string.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", name, address);
                lines += TnefConverter.EscapeIcsText(line);
            }
            return lines;
        }

        /// <summary>
        /// Returns no ORGANIZER line for a "reply" action, matched without regard to case.
        /// Otherwise the organizer is this message's sender, named by address when the display name
        /// is empty.
        /// </summary>
        private string BuildOrganizerLine(string action) {
            if (string.Compare(action, "reply", StringComparison.OrdinalIgnoreCase) == 0) {
                return "";
            }
            string name = From.Name;
            string address = From.Address;
            if (name.Length == 0) {
                name = address;
            }
            return string.Format("ORGANIZER;CN={0}:MAILTO:{1}", name, address);
        }

        /// <summary>
        /// Regenerates the whole message from the parsed values. Only the From, To, Cc, Bcc,
        /// Subject, Date and MIME-Version headers are written, so any other header in the current
        /// message is lost. The body is a multipart/alternative with text and HTML, both UTF-8 and
        /// base64. It is wrapped in multipart/related when an attachment has a Content-ID, and in
        /// multipart/mixed when one has none. Each container gets a fresh GUID boundary.
        /// </summary>
        private byte[] BuildMessage() {
            StringBuilder builder = new StringBuilder();
            builder.Append("From: ");
            builder.Append(From.ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
            builder.Append("\r\n");
            int count = toList.Count;
            string addresses = "";
            // Each address is followed by ",\r\n\t", folding the list one address per line. The
            // trailing separator is trimmed off, and an empty list writes no header.
            for (int i = 0; i < count; i++) {
                addresses += toList[i].ToEncodedString(TransferEncoding.EncodingAuto, "utf-8");
                addresses += ",\r\n\t";
            }
            addresses = addresses.Trim(",\r\n\t".ToCharArray());
            if (addresses.Length > 0) {
                builder.Append("To: ");
                builder.Append(addresses);
                builder.Append("\r\n");
            }
            count = ccList.Count;
            addresses = "";
            for (int i = 0; i < count; i++) {
                addresses += ccList[i].ToEncodedString(TransferEncoding.EncodingAuto, "utf-8");
                addresses += ",\r\n\t";
            }
            addresses = addresses.Trim(",\r\n\t".ToCharArray());
            if (addresses.Length > 0) {
                builder.Append("Cc: ");
                builder.Append(addresses);
                builder.Append("\r\n");
            }
            count = bccList.Count;
            addresses = "";
            for (int i = 0; i < count; i++) {
                addresses += bccList[i].ToEncodedString(TransferEncoding.EncodingAuto, "utf-8");
                addresses += ",\r\n\t";
            }
            addresses = addresses.Trim(",\r\n\t ".ToCharArray());
            if (addresses.Length > 0) {
                builder.Append("Bcc: ");
                builder.Append(addresses);
                builder.Append("\r\n");
            }
            builder.Append("Subject: ");
            // The subject goes through ClientNative.EncodeRfc2047 with UTF-8, and surrounding
            // whitespace and line breaks are trimmed.
            string encodedSubject = ClientNative.EncodeRfc2047(subject, "utf-8", TransferEncoding.EncodingAuto);
            encodedSubject = encodedSubject.Trim(" \r\n\t".ToCharArray());
            builder.Append(encodedSubject);
            builder.Append("\r\n");
            // Reuses SentDate, so a message without a parseable Date header gets the current time.
            DateTimeOffset date = SentDate;
            builder.Append("Date: ");
            CultureInfo culture = new CultureInfo("en-US");
            // The "zzz" offset contains a colon, e.g. "+02:00". Removing the character three
            // places from the end turns it into "+0200", the form mail dates use.
            string dateText = date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", culture);
            dateText = dateText.Remove(dateText.Length - 3, 1);
            builder.Append(dateText);
            builder.Append("\r\n");
            builder.Append("MIME-Version: 1.0\r\n");
            string html = HtmlBody;
            string text = TextBody;
            bool hasInline = false;
            bool hasAttached = false;
            AttachmentCollection items = new AttachmentCollection();
            // Attachments with a Content-ID count as inline parts for the related container; the
            // rest are regular attachments for the mixed container.
            for (int i = 0; i < attachments.Count; i++) {
                MailAttachment item = attachments[i];
                if (item.ContentID.Length > 0) {
                    hasInline = true;
                } else {
                    hasAttached = true;
                }
                items.Add(item);
            }
            // With no HTML, the text is escaped into HTML: '>' and '<' become entities and each
            // "\n" gains a following "<br>", so "a<b\n" becomes "a&lt;b\n<br>". With neither body,
            // both end up as a bare CRLF.
            if (html.Length == 0 && text.Length > 0) {
                html = text.Replace(">", "&gt;");
                html = html.Replace("<", "&lt;");
                html = html.Replace("\n", "\n<br>");
            } else if (html.Length == 0) {
                html = "\r\n";
            }
            if (text.Length == 0) {
                text = HtmlToText(html);
            }
            if (text.Length == 0) {
                text = "\r\n";
            }
            // WrapLines, the same call EncodeBase64 uses, produces the body lines that follow the
            // base64 transfer-encoding headers. The output is read back as a UTF-8 string to be
            // appended.
            byte[] textData = ClientNative.WrapLines(Encoding.UTF8.GetBytes(text), ClientNative.LineBreakChars, "\r\n");
            byte[] htmlData = ClientNative.WrapLines(Encoding.UTF8.GetBytes(html), ClientNative.LineBreakChars, "\r\n");
            string boundary = Guid.NewGuid().ToString();
            StringBuilder alternative = new StringBuilder();
            alternative.Append("Content-Type: multipart/alternative;\r\n\tboundary=\"");
            alternative.Append(boundary);
            alternative.Append("\"\r\n\r\n");
            alternative.Append("--");
            alternative.Append(boundary);
            alternative.Append("\r\n");
            alternative.Append("Content-Type: text/plain; charset=\"utf-8\"\r\n");
            alternative.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            alternative.Append(Encoding.UTF8.GetString(textData, 0, textData.Length));
            alternative.Append("\r\n");
            alternative.Append("--");
            alternative.Append(boundary);
            alternative.Append("\r\n");
            alternative.Append("Content-Type: text/html; charset=\"utf-8\"\r\n");
            alternative.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            alternative.Append(Encoding.UTF8.GetString(htmlData, 0, htmlData.Length));
            alternative.Append("\r\n");
            alternative.Append("--");
            alternative.Append(boundary);
            alternative.Append("--\r\n");
            // Without inline parts, related simply refers to the alternative builder, and without
            // regular attachments mixed refers to related. The outermost container that exists is
            // what gets appended.
            StringBuilder related = new StringBuilder();
            if (hasInline) {
                boundary = Guid.NewGuid().ToString();
                related.Append("Content-Type: multipart/related;\r\n\tboundary=\"");
                related.Append(boundary);
                related.Append("\"\r\n\r\n");
                related.Append("--");
                related.Append(boundary);
                related.Append("\r\n");
                related.Append(alternative);
                count = items.Count;
                for (int i = 0; i < count; i++) {
                    MailAttachment item = items[i];
                    if (item.ContentID.Length > 0) {
                        related.Append("--");
                        related.Append(boundary);
                        related.Append("\r\n");
                        related.Append(item.ToBase64EncodedContent());
                        related.Append("\r\n");
                    }
                }
                related.Append("--");
                related.Append(boundary);
                related.Append("--\r\n");
            } else {
                related = alternative;
            }
            StringBuilder mixed = new StringBuilder();
            if (hasAttached) {
                boundary = Guid.NewGuid().ToString();
                mixed.Append("Content-Type: multipart/mixed;\r\n\tboundary=\"");
                mixed.Append(boundary);
                mixed.Append("\"\r\n\r\n");
                mixed.Append("--");
                mixed.Append(boundary);
                mixed.Append("\r\n");
                mixed.Append(related);
                count = items.Count;
                for (int i = 0; i < count; i++) {
                    MailAttachment item = items[i];
                    if (item.ContentID.Length == 0) {
                        // A TNEF attachment is not copied as base64. ConvertTnef rebuilds it as a
                        // message/rfc822 part with its own headers, which is placed in the mixed
                        // container.
                        if (string.Compare(item.ContentType, "application/ms-tnef", StringComparison.OrdinalIgnoreCase) != 0) {
                            mixed.Append("--");
                            mixed.Append(boundary);
                            mixed.Append("\r\n");
                            mixed.Append(item.ToBase64EncodedContent());
                            mixed.Append("\r\n");
                        } else {
                            byte[] converted = ConvertTnef(item.Content, true, true);
                            mixed.Append("--");
                            mixed.Append(boundary);
                            mixed.Append("\r\n");
                            mixed.Append(Encoding.UTF8.GetString(converted, 0, converted.Length));
                            mixed.Append("\r\n");
                        }
                    }
                }
                mixed.Append("--");
                mixed.Append(boundary);
                mixed.Append("--\r\n");
            } else {
                mixed = related;
            }
            builder.Append(mixed);
            return Encoding.UTF8.GetBytes(builder.ToString());
        }

        /// <summary>
        /// Turns TNEF bytes into MIME text. The parsed item supplies the sender, recipients,
        /// subject, date and body parts, while the attendee and organizer lines come from this
        /// message's own sender and recipients before BuildCalendar runs. The body is assembled
        /// like BuildMessage's, plus an optional text/calendar alternative and a vCard attachment
        /// for contact items. includeHeaders false drops the header lines so that only the MIME
        /// structure is returned. asAttachment true wraps the result as a message/rfc822 part named
        /// after the subject.
        /// </summary>
        private byte[] ConvertTnef(byte[] data, bool asAttachment, bool includeHeaders) {
            TnefParser parser = new TnefParser();
            MailAttachment[] parts = parser.ParseTnef(data, true);
            parser.AttendeeLines = BuildAttendeeLines(parser.MessageClass);
            parser.OrganizerLine = BuildOrganizerLine(parser.GetMessageAction());
            parser.BuildCalendar();
            StringBuilder builder = new StringBuilder();
            builder.Append("From: ");
            // The From line uses the TNEF sender name and address, not this message's From.
            builder.Append(new MailRecipient(parser.SenderName, parser.SenderAddress).ToEncodedString(TransferEncoding.EncodingAuto, "utf-8"));
            builder.Append("\r\n");
            int count = parser.ToRecipients.Count;
            string addresses = "";
            for (int i = 0; i < count; i++) {
                addresses += parser.ToRecipients[i].ToEncodedString(TransferEncoding.EncodingAuto, "utf-8");
                addresses += ",\r\n\t";
            }
            addresses = addresses.Trim(",\r\n\t".ToCharArray());
            if (addresses.Length > 0) {
                builder.Append("To: ");
                builder.Append(addresses);
                builder.Append("\r\n");
            }
            count = parser.CcRecipients.Count;
            addresses = "";
            for (int i = 0; i < count; i++) {
                addresses += parser.CcRecipients[i].ToEncodedString(TransferEncoding.EncodingAuto, "utf-8");
                addresses += ",\r\n\t";
            }
            addresses = addresses.Trim(",\r\n\t".ToCharArray());
            if (addresses.Length > 0) {
                builder.Append("Cc: ");
                builder.Append(addresses);
                builder.Append("\r\n");
            }
            count = parser.BccRecipients.Count;
            addresses = "";
            for (int i = 0; i < count; i++) {
                addresses += parser.BccRecipients[i].ToEncodedString(TransferEncoding.EncodingAuto, "utf-8");
                addresses += ",\r\n\t";
            }
            addresses = addresses.Trim(",\r\n\t ".ToCharArray());
            if (addresses.Length > 0) {
                builder.Append("Bcc: ");
                builder.Append(addresses);
                builder.Append("\r\n");
            }
            builder.Append("Subject: ");
            string encodedSubject = ClientNative.EncodeRfc2047(parser.Subject, "utf-8", TransferEncoding.EncodingAuto);
            encodedSubject = encodedSubject.Trim(" \r\n\t".ToCharArray());
            builder.Append(encodedSubject);
            builder.Append("\r\n");
            // The TNEF attachment title, when present, is written as the Message-ID.
            if (parser.AttachTitle.Length > 0) {
                builder.Append("Message-ID: <");
                builder.Append(parser.AttachTitle);
                builder.Append(">\r\n");
            }
            // The date comes from the wrapper header if its year is set, otherwise from the RTF
            // header, otherwise the current time. The constructed DateTime has Unspecified kind,
            // so ToLocalTime treats the stored fields as UTC.
            DateTime date = DateTime.Now;
            if (parser.WrapperHeader.Year != 0) {
                date = new DateTime((int)parser.WrapperHeader.Year, (int)parser.WrapperHeader.Month, (int)parser.WrapperHeader.Day, (int)parser.WrapperHeader.Hour, (int)parser.WrapperHeader.Minute, (int)parser.WrapperHeader.Second).ToLocalTime();
            } else if (parser.RtfHeader.Year != 0) {
                date = new DateTime((int)parser.RtfHeader.Year, (int)parser.RtfHeader.Month, (int)parser.RtfHeader.Day, (int)parser.RtfHeader.Hour, (int)parser.RtfHeader.Minute, (int)parser.RtfHeader.Second).ToLocalTime();
            }
            builder.Append("Date: ");
            CultureInfo culture = new CultureInfo("en-US");
            string dateText = date.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", culture);
            dateText = dateText.Remove(dateText.Length - 3, 1);
            builder.Append(dateText);
            builder.Append("\r\n");
            builder.Append("MIME-Version: 1.0\r\n");
            string html = "";
            string text = "";
            bool hasInline = false;
            bool hasAttached = false;
            AttachmentCollection items = new AttachmentCollection();
            // Parts named BODY00… or "Read Receipt.txt" are body candidates. Names ending in
            // ".htm" are decoded with the part's charset (UTF-8 when that name is unknown), ".rtf"
            // names are converted to HTML, and the read receipt becomes the text body. Any other
            // body-named part falls back to being an attachment. A matching prefix guarantees at
            // least six characters, so taking the last four stays in range.
            for (int i = 0; i < parts.Length; i++) {
                MailAttachment part = parts[i];
                if (string.Compare(part.Name, 0, "BODY00", 0, "BODY00".Length, StringComparison.OrdinalIgnoreCase) != 0 && string.Compare(part.Name, 0, "Read Receipt.txt", 0, "Read Receipt.txt".Length, StringComparison.OrdinalIgnoreCase) != 0) {
                    if (part.ContentID.Length > 0) {
                        hasInline = true;
                    } else {
                        hasAttached = true;
                    }
                    items.Add(part);
                } else {
                    string extension = part.Name.Substring(part.Name.Length - 4);
                    if (string.Compare(extension, ".htm", StringComparison.OrdinalIgnoreCase) == 0) {
                        Encoding encoding = Encoding.UTF8;
                        try {
                            encoding = Encoding.GetEncoding(part.Charset);
                        } catch (Exception) {
                        }
                        byte[] content = part.Content;
                        html = encoding.GetString(content, 0, content.Length);
                    } else if (string.Compare(extension, ".rtf", StringComparison.OrdinalIgnoreCase) == 0) {
                        RtfToHtmlConverter converter = new RtfToHtmlConverter();
                        html = converter.ConvertToHtml(part.Content);
                    } else if (string.Compare(part.Name, 0, "Read Receipt.txt", 0, "Read Receipt.txt".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                        byte[] content = part.Content;
                        text = Encoding.UTF8.GetString(content, 0, content.Length);
                    } else {
                        if (part.ContentID.Length > 0) {
                            hasInline = true;
                        } else {
                            hasAttached = true;
                        }
                        items.Add(part);
                    }
                }
            }
            // The same fallbacks as BuildMessage: escape text into HTML, derive text from HTML,
            // and use a bare CRLF when both are empty.
            if (html.Length == 0 && text.Length > 0) {
                html = text.Replace(">", "&gt;");
                html = html.Replace("<", "&lt;");
                html = html.Replace("\n", "\n<br>");
            } else if (html.Length == 0) {
                html = "\r\n";
            }
            if (text.Length == 0) {
                text = HtmlToText(html);
            }
            if (text.Length == 0) {
                text = "\r\n";
            }
            // Contact items get a vCard that the parser builds from the text body, attached in the
            // mixed container.
            string vCard = "";
            if (string.Compare(parser.MessageClass, "IPM.Contact", StringComparison.OrdinalIgnoreCase) == 0) {
                vCard = parser.BuildVCard(text);
            }
            byte[] textData = ClientNative.WrapLines(Encoding.UTF8.GetBytes(text), ClientNative.LineBreakChars, "\r\n");
            byte[] htmlData = ClientNative.WrapLines(Encoding.UTF8.GetBytes(html), ClientNative.LineBreakChars, "\r\n");
            string boundary = Guid.NewGuid().ToString();
            StringBuilder alternative = new StringBuilder();
            alternative.Append("Content-Type: multipart/alternative;\r\n\tboundary=\"");
            alternative.Append(boundary);
            alternative.Append("\"\r\n\r\n");
            alternative.Append("--");
            alternative.Append(boundary);
            alternative.Append("\r\n");
            alternative.Append("Content-Type: text/plain; charset=\"utf-8\"\r\n");
            alternative.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            alternative.Append(Encoding.UTF8.GetString(textData, 0, textData.Length));
            alternative.Append("\r\n");
            alternative.Append("--");
            alternative.Append(boundary);
            alternative.Append("\r\n");
            alternative.Append("Content-Type: text/html; charset=\"utf-8\"\r\n");
            alternative.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            alternative.Append(Encoding.UTF8.GetString(htmlData, 0, htmlData.Length));
            alternative.Append("\r\n");
            // The calendar alternative uses the parser's message action as its method parameter
            // and is base64 encoded like the other bodies.
            if (parser.CalendarData.Length > 0) {
                alternative.Append("\r\n");
                alternative.Append("--");
                alternative.Append(boundary);
                alternative.Append("\r\n");
                alternative.Append("Content-Type: text/calendar; charset=\"utf-8\"; method=");
                alternative.Append(parser.GetMessageAction());
                alternative.Append("\r\n");
                alternative.Append("Content-Transfer-Encoding: base64\r\n\r\n");
                byte[] calendarData = ClientNative.WrapLines(Encoding.UTF8.GetBytes(parser.CalendarData), ClientNative.LineBreakChars, "\r\n");
                alternative.Append(Encoding.UTF8.GetString(calendarData, 0, calendarData.Length));
                alternative.Append("\r\n");
            }
            alternative.Append("--");
            alternative.Append(boundary);
            alternative.Append("--\r\n");
            StringBuilder related = new StringBuilder();
            if (hasInline) {
                boundary = Guid.NewGuid().ToString();
                related.Append("Content-Type: multipart/related;\r\n\tboundary=\"");
                related.Append(boundary);
                related.Append("\"\r\n\r\n");
                related.Append("--");
                related.Append(boundary);
                related.Append("\r\n");
                related.Append(alternative);
                count = items.Count;
                for (int i = 0; i < count; i++) {
                    MailAttachment item = items[i];
                    if (item.ContentID.Length > 0) {
                        related.Append("--");
                        related.Append(boundary);
                        related.Append("\r\n");
                        related.Append(item.ToBase64EncodedContent());
                        related.Append("\r\n");
                    }
                }
                related.Append("--");
                related.Append(boundary);
                related.Append("--\r\n");
            } else {
                related = alternative;
            }
            StringBuilder mixed = new StringBuilder();
            // The mixed container is also created when the only extra content is a vCard.
            if (hasAttached || vCard.Length > 0) {
                boundary = Guid.NewGuid().ToString();
                mixed.Append("Content-Type: multipart/mixed;\r\n\tboundary=\"");
                mixed.Append(boundary);
                mixed.Append("\"\r\n\r\n");
                mixed.Append("--");
                mixed.Append(boundary);
                mixed.Append("\r\n");
                mixed.Append(related);
                count = items.Count;
                // Nested TNEF attachments are converted by calling this method recursively.
                for (int i = 0; i < count; i++) {
                    MailAttachment item = items[i];
                    if (item.ContentID.Length == 0) {
                        if (string.Compare(item.ContentType, "application/ms-tnef", StringComparison.OrdinalIgnoreCase) != 0) {
                            mixed.Append("--");
                            mixed.Append(boundary);
                            mixed.Append("\r\n");
                            mixed.Append(item.ToBase64EncodedContent());
                            mixed.Append("\r\n");
                        } else {
                            byte[] converted = ConvertTnef(item.Content, true, true);
                            mixed.Append("--");
                            mixed.Append(boundary);
                            mixed.Append("\r\n");
                            mixed.Append(Encoding.UTF8.GetString(converted, 0, converted.Length));
                            mixed.Append("\r\n");
                        }
                    }
                }
                if (vCard.Length > 0) {
                    mixed.Append("--");
                    mixed.Append(boundary);
                    mixed.Append("\r\n");
                    // The card file name is the subject with ".vcf", passed through
                    // ClientNative.EncodeRfc2047 for both the name and filename parameters.
                    string cardName = string.Format("{0}.vcf", parser.Subject);
                    if (cardName.Length > 0) {
                        mixed.Append(string.Format("Content-Type: text/vcard; charset=\"utf-8\";\r\n\tname=\"{0}\"\r\n", ClientNative.EncodeRfc2047(cardName, "utf-8", TransferEncoding.EncodingAuto)));
                    } else {
                        mixed.Append("Content-Type: text/vcard; charset=\"utf-8\"\r\n");
                    }
                    if (cardName.Length > 0) {
                        mixed.Append("Content-Disposition: attachment;\r\n\t");
                        mixed.Append(string.Format("filename=\"{0}\"\r\n", ClientNative.EncodeRfc2047(cardName, "utf-8", TransferEncoding.EncodingAuto)));
                    }
                    mixed.Append("Content-Transfer-Encoding: base64\r\n\r\n");
                    byte[] cardData = ClientNative.WrapLines(Encoding.UTF8.GetBytes(vCard), ClientNative.LineBreakChars, "\r\n");
                    mixed.Append(Encoding.UTF8.GetString(cardData, 0, cardData.Length));
                    mixed.Append("\r\n");
                }
                mixed.Append("--");
                mixed.Append(boundary);
                mixed.Append("--\r\n");
            } else {
                mixed = related;
            }
            // With includeHeaders false, builder is replaced by the MIME structure alone, starting
            // at its Content-Type line. DecodeTNEF pairs that output with the outer message's
            // headers.
            if (!includeHeaders) {
                builder = mixed;
            } else {
                builder.Append(mixed);
            }
            if (!asAttachment) {
                return Encoding.UTF8.GetBytes(builder.ToString());
            }
            // The wrapper names the file after the subject with ".eml", or "unknown.eml" when the
            // subject is empty.
            StringBuilder wrapper = new StringBuilder();
            wrapper.Append("Content-Type: message/rfc822;\r\n\tname=\"");
            string fileName = parser.Subject;
            if (fileName.Length == 0) {
                fileName = "unknown.eml";
            } else {
                fileName += ".eml";
            }
            wrapper.Append(ClientNative.EncodeRfc2047(fileName, "utf-8", TransferEncoding.EncodingAuto));
            wrapper.Append("\"\r\n");
            wrapper.Append("Content-Transfer-Encoding: 8bit\r\n");
            wrapper.Append("Content-Disposition: attachment;\r\n\tfilename=\"");
            wrapper.Append(ClientNative.EncodeRfc2047(fileName, "utf-8", TransferEncoding.EncodingAuto));
            wrapper.Append("\"\r\n");
            wrapper.Append("\r\n");
            wrapper.Append(builder);
            return Encoding.UTF8.GetBytes(wrapper.ToString());
        }

        /// <summary>
        /// Converts TNEF bytes into a complete message, headers included and with no wrapper, and
        /// loads it into a new MailMessage created with this object's license code, which runs the
        /// constructor's license stages again.
        /// </summary>
        public MailMessage TNEFToMail([ReadOnlyArray] byte[] data) {
            byte[] converted = ConvertTnef(data, false, true);
            MailMessage mail = new MailMessage(licenseCode);
            mail.Load(converted);
            return mail;
        }

        /// <summary>
        /// Rebuilds the message from its parsed fields and reloads it. Headers that BuildMessage
        /// does not write are dropped, and a message without a usable Date gains the current time.
        /// </summary>
        public void Update() {
            byte[] data = BuildMessage();
            Load(data);
        }

        /// <summary>
        /// Replaces a TNEF-wrapped message with its decoded content. It acts only when the first
        /// attachment is application/ms-tnef and is either named "winmail.dat" or the only
        /// attachment. The top-level Content-Type, Content-Transfer-Encoding and
        /// Content-Disposition headers are removed, and the remaining headers are serialized and
        /// followed by the converted MIME structure. The result is loaded, so any other attachment
        /// is dropped.
        /// </summary>
        public void DecodeTNEF() {
            AttachmentCollection list = Attachments;
            if (list.Length == 0) {
                return;
            }
            // Reads the field that the Attachments call above has just populated.
            MailAttachment first = attachments[0];
            if (string.Compare(first.ContentType, "application/ms-tnef", StringComparison.OrdinalIgnoreCase) != 0) {
                return;
            }
            int nameCompare = string.Compare(first.Name, "winmail.dat", StringComparison.OrdinalIgnoreCase);
            if (nameCompare != 0 && list.Length > 1) {
                return;
            }
            byte[] body = ConvertTnef(first.Content, false, false);
            headers.RemoveKey("Content-Type");
            headers.RemoveKey("Content-Transfer-Encoding");
            headers.RemoveKey("Content-Disposition");
            byte[] head = Encoding.UTF8.GetBytes(headers.ToString());
            byte[] result = new byte[body.Length + head.Length];
            Buffer.BlockCopy(head, 0, result, 0, head.Length);
            Buffer.BlockCopy(body, 0, result, head.Length, body.Length);
            Load(result);
        }

        public static string EncodeFileName([In] string fileName, [In] string charset, [In] TransferEncoding encodingType) {
            return ClientNative.EncodeRfc2047(fileName, charset, encodingType);
        }

        /// <summary>
        /// numberToBreak and breaker are handed straight to ClientNative.WrapLines, the call
        /// BuildMessage uses for its base64 bodies.
        /// </summary>
        public static byte[] EncodeBase64([In] [ReadOnlyArray] byte[] dataToEncode, [In] int numberToBreak, [In] string breaker) {
            return ClientNative.WrapLines(dataToEncode, numberToBreak, breaker);
        }

        public static string GetContentTypebyFileName([In] string fileName) {
            return ClientNative.GetContentType(fileName);
        }

        /// <summary>
        /// Loads at most the header block from a file. Body properties throw until a full load is
        /// done.
        /// </summary>
        public Windows.Foundation.IAsyncAction LoadHeaderAsync(string fileName) {
            return AsyncInfo.Run(new Func<CancellationToken, Task>(cancellationToken => LoadFileAsync(fileName, true)));
        }

        private async Task LoadFileAsync(string filePath, bool headerOnly) {
            fromAddress = null;
            replyToAddress = null;
            attachments.Clear();
            headers.Clear();
            toList.Clear();
            ccList.Clear();
            bccList.Clear();
            subject = "";
            textBody = "";
            htmlBody = "";
            sourcePath = "";
            fullyLoaded = false;
            headerParsed = false;
            bodyParsed = false;
            declaredCharset = "";
            charset = "utf-8";
            initialCharset = charset;
            if (filePath.IndexOf(":") == -1 && filePath.Length > 0) {
                if (filePath[0] == '/') {
                    filePath = string.Concat("ms-appx://", filePath);
                } else {
                    filePath = string.Concat("ms-appx:///", filePath);
                }
            }
            bool isAppUri = string.Compare(filePath, 0, "ms-", 0, "ms-".Length, StringComparison.OrdinalIgnoreCase) == 0;
            StorageFile file = null;
            if (isAppUri) {
                filePath = filePath.Replace('\\', '/');
                file = await StorageFile.GetFileFromApplicationUriAsync(new Uri(filePath));
            } else {
                filePath = filePath.Replace('/', '\\');
                file = await StorageFile.GetFileFromPathAsync(filePath);
            }
            // The whole file is read in every case. A header-only request for a file under 8192
            // bytes is turned into a full load.
            Windows.Storage.Streams.IBuffer buffer = await FileIO.ReadBufferAsync(file);
            Windows.Storage.Streams.DataReader reader = Windows.Storage.Streams.DataReader.FromBuffer(buffer);
            if (buffer.Length < 8192u) {
                headerOnly = false;
            }
            sourcePath = filePath;
            // Header-only mode keeps the first 8192 bytes up to the end of the header block that
            // ReadLineTrimmed finds there, or all 8192 when none is found. fullyLoaded false
            // together with the non-empty sourcePath makes ParseBody throw.
            if (headerOnly) {
                byte[] head = new byte[8192];
                reader.ReadBytes(head);
                reader.Dispose();
                BufferCursor cursor = (BufferCursor)head;
                cursor = cursor.ReadLineTrimmed();
                if (cursor != null) {
                    rawContent = new byte[cursor.Position];
                    Buffer.BlockCopy(head, 0, rawContent, 0, cursor.Position);
                } else {
                    rawContent = head;
                }
                fullyLoaded = false;
            } else {
                byte[] data = new byte[(int)buffer.Length];
                reader.ReadBytes(data);
                reader.Dispose();
                rawContent = data;
                sourcePath = filePath;
                fullyLoaded = true;
            }
        }

        public Windows.Foundation.IAsyncAction LoadAsync(string fileName) {
            return AsyncInfo.Run(new Func<CancellationToken, Task>(cancellationToken => LoadFileAsync(fileName, false)));
        }

        /// <summary>
        /// Parsed header fields. Edits to them reach the bytes only through UpdateHeader.
        /// </summary>
        public HeaderCollection Headers {
            get {
                ParseHeader(true);
                return headers;
            }
        }

        /// <summary>
        /// Returns the value of the first line that starts with key (without regard to case),
        /// skipping key plus one character and trimming the rest. Example: key "Reporting-MTA" and
        /// the line "Reporting-MTA: dns; relay" give "dns; relay"; with the key "Action:" the
        /// skipped character is the space. Returns "" when no line matches.
        /// </summary>
        private static string FindReportField(string key, string text) {
            string[] lines = text.Split(new char[] { '\n' });
            int count = lines.Length;
            for (int i = 0; i < count; i++) {
                string line = lines[i].Trim(" \t\r\n".ToCharArray());
                if (line.Length > 0 && string.Compare(line, 0, key, 0, key.Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    return line.Substring(key.Length + 1).Trim(" \t\r\n".ToCharArray());
                }
            }
            return "";
        }

        public HeaderCollection BodyHeaders {
            get {
                ParseBody();
                return bodyHeaders;
            }
        }

        /// <summary>
        /// Builds a DeliveryReport from a bounce, delivery or read notification, and throws when
        /// IsReport is false. A report-type of disposition-notification makes it a read receipt;
        /// otherwise the first attachment's Action field marks delivered, relayed or expanded
        /// messages as delivery receipts. The original headers, subject, sender and recipient are
        /// then gathered. A delivery-status or disposition-notification part, when present,
        /// supplies the Message-ID, reporting agent, recipient, error text and a deleted
        /// disposition; without one, failures fall back to heuristics over the text body.
        /// </summary>
        public DeliveryReport GetReport() {
            if (!IsReport) {
                throw new Exception("This email is not a delivery report!");
            }
            DeliveryReport report = new DeliveryReport();
            // Lowercased, so the report-type parameter is also compared in lower case.
            string contentType = Headers.GetValueOfKey("Content-Type").ToLower();
            AttachmentCollection list = Attachments;
            if (contentType.IndexOf("report") != -1) {
                HeaderField field = new HeaderField("Content-Type", contentType);
                if (string.Compare(field.SubValue("report-type"), "disposition-notification", StringComparison.OrdinalIgnoreCase) == 0) {
                    report.reportType = ReceiptType.ReadReceipt;
                    report.errorCode = "200";
                } else if (list.Length > 0) {
                    string statusText = "";
                    byte[] content = list[0].Content;
                    statusText = Encoding.UTF8.GetString(content, 0, content.Length);
                    string action = FindReportField("Action:", statusText);
                    if (string.Compare(action, "delivered", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(action, "relayed", StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(action, "expanded", StringComparison.OrdinalIgnoreCase) == 0) {
                        report.reportType = ReceiptType.DeliveryReceipt;
                        report.errorCode = "200";
                    }
                }
            }
            report.originalHeaders = GetOriginalHeaders();
            string originalSubject = report.OriginalHeaders.GetValueOfKey("Subject");
            if (originalSubject.IndexOf("?=") != -1) {
                string encoding = "";
                string detectedCharset = "";
                // Encoded words (detected by "?=") in the original subject are decoded with this
                // message's charset.
                originalSubject = ClientNative.DecodeHeaderText((BufferCursor)originalSubject, charset, ref encoding, ref detectedCharset);
            }
            report.originalSubject = originalSubject;
            // A report is addressed to the sender of the original mail, so the first To address is
            // taken as the original sender.
            if (toList.Count > 0) {
                MailRecipient recipient = toList[0];
                report.originalSender = recipient.Address;
            }
            // The first guess at the failed recipient is the token around the first '@' in the
            // text body. An Original-Recipient field overrides it below.
            report.originalRecipient = ExtractEmailAddress(TextBody);
            MailAttachment statusPart = null;
            // The first attachment whose type is message/delivery-status or
            // message/disposition-notification is used as the status part.
            for (int i = 0; i < list.Length; i++) {
                contentType = list[i].Headers.GetValueOfKey("Content-Type");
                if (string.Compare(contentType, 0, "message/delivery-status", 0, "message/delivery-status".Length, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(contentType, 0, "message/disposition-notification", 0, "message/disposition-notification".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    statusPart = list[i];
                    break;
                }
            }
            if (statusPart != null) {
                byte[] content = statusPart.Content;
                string statusText = Encoding.UTF8.GetString(content, 0, content.Length);
                report.originalMessageId = FindReportField("Original-Message-ID", statusText);
                if (report.originalMessageId.Length == 0) {
                    report.originalMessageId = report.originalHeaders.GetValueOfKey("Message-ID");
                }
                report.reportingMta = FindReportField("Reporting-MTA", statusText);
                if (report.reportingMta.Length == 0) {
                    report.reportingMta = FindReportField("Reporting-UA", statusText);
                }
                string value = FindReportField("Original-Recipient", statusText);
                if (value.Length > 0) {
                    int separator = value.IndexOf(";");
                    // Original-Recipient has the form "type;address". The part after ';' is kept
                    // without angle brackets, and a value with no ';', or nothing after it, is
                    // discarded.
                    if (separator != -1 && separator < value.Length - 1) {
                        value = value.Substring(separator + 1).Trim(" \t\r\n<>".ToCharArray());
                    } else {
                        value = "";
                    }
                }
                if (value.Length > 0) {
                    report.originalRecipient = value;
                }
                // Diagnostic-Code is preferred as the error text, and Status is used when it is
                // absent.
                value = FindReportField("Diagnostic-Code", statusText);
                if (value.Length == 0) {
                    value = FindReportField("Status", statusText);
                }
                if (value.Length > 0) {
                    report.errorDescription = value;
                }
                value = FindReportField("Disposition", statusText);
                // A read receipt whose Disposition mentions "deleted" is reported as Deleted.
                if (value.ToLower().IndexOf("deleted") != -1 && report.ReportType == ReceiptType.ReadReceipt) {
                    report.reportType = ReceiptType.Deleted;
                }
                return report;
            }
            if (report.originalMessageId.Length == 0) {
                report.originalMessageId = report.originalHeaders.GetValueOfKey("Message-ID");
            }
            // Read and delivery receipts get code 200. Anything else takes its description and
            // code from the text-body heuristics.
            switch (report.reportType) {
                case ReceiptType.ReadReceipt:
                    report.errorCode = "200";
                    break;
                case ReceiptType.DeliveryReceipt:
                    report.errorCode = "200";
                    break;
                default:
                    report.errorDescription = ExtractErrorDescription(TextBody);
                    report.errorCode = ExtractErrorCode(report.errorDescription);
                    break;
            }
            return report;
        }

        /// <summary>
        /// Finds the first 4xx or 5xx code standing alone between non-digits, with "500" as the
        /// default. A space is put in front when the text starts with 4 or 5, so that the leading
        /// \D has a character to match. Example: "550 5.1.1 User unknown" yields "550", while a
        /// bare "550" yields the default because the trailing \D has nothing to match.
        /// </summary>
        private static string ExtractErrorCode(string text) {
            string code = "500";
            if (text.Length == 0) {
                return code;
            }
            char first = text[0];
            if (first == '4' || text[0] == '5') {
                text = text.Insert(0, " ");
            }
            Match match = new Regex("\\D([4-5]\\d\\d)\\D", RegexOptions.IgnoreCase | RegexOptions.Multiline).Match(text);
            if (match.Success) {
                code = match.Groups[1].Value;
            }
            return code;
        }

        /// <summary>
        /// Extracts readable error text from a bounce body containing '@', and returns "500 unknow
        /// error" otherwise. It starts at "server returned:" if present, else after the first '@',
        /// skips to the next line, and gathers trimmed lines until a qualifying blank line or more
        /// than 2048 characters. From that block, the text after the first marker found
        /// ("&lt;&lt;&lt;", " said:", " error:", " Error:", " was:") is kept, minus the rest of the
        /// marker's line. If the text also contains "The error that the other server returned
        /// was:", the lines from there are appended.
        /// </summary>
        private static string ExtractErrorDescription(string text) {
            string result = "500 unknow error";
            int position = text.IndexOf('@');
            if (position == -1) {
                return result;
            }
            int start = text.IndexOf("server returned:");
            if (start != -1) {
                text = text.Substring(start);
            } else {
                text = text.Substring(position + 1);
            }
            position = text.IndexOf('\n');
            if (position == -1) {
                return result;
            }
            text = text.Substring(position + 1).Trim(" \t\r\n".ToCharArray());
            int lineStart = 0;
            text += "\r\n";
            string collected = "";
            int markerLength;
            while ((position = text.IndexOf('\n', lineStart)) != -1) {
                position++;
                string line = text.Substring(lineStart, position - lineStart).Trim(" \t\r\n".ToCharArray());
                lineStart = position;
                // A blank line ends the block only after some text has been gathered and when the
                // last gathered line does not end in ':'. A "Reason:"-style heading can therefore
                // be followed by a blank line.
                if (line.Length == 0 && collected.Length > 0 && collected[collected.Length - 1] != ':') {
                    collected += "\r\n";
                    break;
                }
                if (line.Length > 0) {
                    collected += "\r\n";
                    collected += line;
                }
                if (collected.Length > 2048) {
                    break;
                }
            }
            result = collected;
            lineStart = result.IndexOf("<<<");
            markerLength = "<<<".Length;
            if (lineStart == -1) {
                lineStart = result.IndexOf(" said:");
                markerLength = " said:".Length;
            }
            if (lineStart == -1) {
                lineStart = result.IndexOf(" error:");
                markerLength = " error:".Length;
            }
            if (lineStart == -1) {
                lineStart = result.IndexOf(" Error:");
                markerLength = " Error:".Length;
            }
            if (lineStart == -1) {
                lineStart = result.IndexOf(" was:");
                markerLength = " was:".Length;
            }
            // The remainder after the marker is trimmed and then cut after its first line break,
            // so when more than one line remains only the following lines survive.
            if (lineStart != -1) {
                result = result.Substring(lineStart + markerLength).Trim(" \t\r\n".ToCharArray());
                position = result.IndexOf('\n');
                if (position != -1) {
                    result = result.Substring(position + 1);
                }
            }
            result = result.Trim(" \t\r\n".ToCharArray());
            if (result.Length == 0) {
                result = "500 unknow error";
            }
            // The second block starts with the marker line itself and is gathered by the same
            // blank-line rule.
            position = text.IndexOf("The error that the other server returned was:");
            if (position == -1) {
                return result;
            }
            string tail = text.Substring(position);
            collected = "";
            lineStart = 0;
            while ((position = tail.IndexOf('\n', lineStart)) != -1) {
                position++;
                string line = tail.Substring(lineStart, position - lineStart).Trim(" \t\r\n".ToCharArray());
                lineStart = position;
                // The second block is appended only when a qualifying blank line ends it. Reaching
                // 2048 characters or the end of the text leaves result unchanged.
                if (line.Length == 0 && collected.Length > 0 && collected[collected.Length - 1] != ':') {
                    collected += "\r\n";
                    result += collected;
                    break;
                }
                if (line.Length > 0) {
                    collected += "\r\n";
                    collected += line;
                }
                if (collected.Length > 2048) {
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns the token around the first '@', bounded by angle brackets, spaces, tabs, line
        /// breaks, ',', ';' or ':', such as the text between '&lt;' and '&gt;' in a "for
        /// &lt;…@…&gt; failed" line. Returns "" when there is no '@', no bounding character after
        /// it, or none before it at an index above 0.
        /// </summary>
        private static string ExtractEmailAddress(string text) {
            string address = "";
            int at = text.IndexOf('@');
            if (at == -1) {
                return "";
            }
            int end = text.IndexOfAny("<> ;,:\t\r\n".ToCharArray(), at);
            int start = text.LastIndexOfAny("<> ;,:\r\n\t".ToCharArray(), at);
            if (end > 0 && start > 0) {
                address = text.Substring(start, end - start).Trim("<> ;,:\r\n\t".ToCharArray());
            }
            return address;
        }

        /// <summary>
        /// Recovers the headers of the message a report refers to. The first attachment that is
        /// message/rfc822 or text/rfc822, or whose name ends in .eml, is loaded into a new
        /// MailMessage (running the license stages again), and that message's headers are returned.
        /// Otherwise the text body is scanned for a run of at least four header-like lines,
        /// continuations included. The run is kept only if it has a Received or From field.
        /// </summary>
        private HeaderCollection GetOriginalHeaders() {
            HeaderCollection result = new HeaderCollection();
            if (!IsReport) {
                return result;
            }
            AttachmentCollection list = Attachments;
            MailAttachment original = null;
            for (int i = 0; i < list.Length; i++) {
                string contentType = list[i].Headers.GetValueOfKey("Content-Type");
                string extension = list[i].Name;
                int dot = extension.LastIndexOf('.');
                if (dot != -1) {
                    extension = extension.Substring(dot);
                }
                if (string.Compare(contentType, 0, "message/rfc822", 0, "message/rfc822".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    original = list[i];
                    break;
                }
                if (string.Compare(extension, 0, ".eml", 0, ".eml".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    original = list[i];
                    break;
                }
                if (string.Compare(contentType, 0, "text/rfc822", 0, "text/rfc822".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    original = list[i];
                    break;
                }
            }
            if (original != null) {
                MailMessage mail = new MailMessage(licenseCode);
                mail.Load(original.Content);
                result = mail.Headers;
                return result;
            }
            string text = TextBody;
            text += "\r\n";
            int position = 0;
            int searchFrom = 0;
            int lineStart = 0;
            while ((position = text.IndexOf('\n', searchFrom)) != -1) {
                position++;
                searchFrom = position;
                if (position >= text.Length) {
                    break;
                }
                // A line is closed only when the next one does not start with a space or tab, so
                // folded continuation lines stay part of the same header line.
                if (text[position] != ' ' && text[position] != '\t') {
                    string line = text.Substring(lineStart, searchFrom - lineStart);
                    lineStart = searchFrom;
                    // A colon after the first character marks a header line. Any other line ends
                    // the scan once four headers have been collected, and otherwise restarts the
                    // collection.
                    if (line.IndexOf(':') > 0) {
                        result.Add(line);
                    } else {
                        if (result.Count >= 4) {
                            break;
                        }
                        result.Clear();
                    }
                }
            }
            if (result.GetValueOfKey("Received").Length == 0 && result.GetValueOfKey("From").Length == 0) {
                result.Clear();
            }
            return result;
        }

        /// <summary>
        /// True when Content-Type mentions "report" (as multipart/report does), when the subject
        /// contains "failure notice", or when the subject contains "delivery" together with
        /// "failure", "failed" or "delay". "Delivery Status Notification (Failure)" counts; the
        /// same subject ending in "(Relay)" does not.
        /// </summary>
        public bool IsReport {
            get {
                if (Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("report") != -1) {
                    return true;
                }
                string subjectText = Subject.ToLower();
                if (subjectText.IndexOf("failure notice") != -1) {
                    return true;
                }
                if (subjectText.IndexOf("delivery") == -1) {
                    return false;
                }
                if (subjectText.IndexOf("failure") != -1) {
                    return true;
                }
                if (subjectText.IndexOf("failed") != -1) {
                    return true;
                }
                if (subjectText.IndexOf("delay") != -1) {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Encrypted messages are never reported as signed; otherwise any of the listed
        /// Content-Type fragments means signed. The IsEncrypted call may run a body parse for
        /// multipart/signed.
        /// </summary>
        public bool IsSigned {
            get {
                if (IsEncrypted) {
                    return false;
                }
                string contentType = Headers.GetValueOfKey("Content-Type").ToLower();
                if (contentType.IndexOf("multipart/signed") != -1) {
                    return true;
                }
                if (contentType.IndexOf("signed-data") != -1) {
                    return true;
                }
                if (contentType.IndexOf(".p7s") != -1) {
                    return true;
                }
                if (contentType.IndexOf("pkcs7-signature") != -1) {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Resets to an empty, fully loaded message. The parse flags are cleared, so the next
        /// property read parses the empty buffer.
        /// </summary>
        public void Clear() {
            rawContent = new byte[0];
            attachments.Clear();
            headers.Clear();
            toList.Clear();
            ccList.Clear();
            bccList.Clear();
            subject = "";
            textBody = "";
            htmlBody = "";
            sourcePath = "";
            fullyLoaded = true;
            headerParsed = false;
            bodyParsed = false;
        }

        /// <summary>
        /// The order of checks matters. multipart/signed counts as encrypted only when its first
        /// attachment is enveloped-data. "signed-data" is tested before ".p7m" and "pkcs7-mime", so
        /// "application/pkcs7-mime; smime-type=signed-data" counts as signed rather than encrypted.
        /// </summary>
        public bool IsEncrypted {
            get {
                string contentType = Headers.GetValueOfKey("Content-Type").ToLower();
                if (contentType.IndexOf("multipart/encrypted") != -1) {
                    return true;
                }
                if (contentType.IndexOf("enveloped-data") != -1) {
                    return true;
                }
                if (contentType.IndexOf("multipart/signed") != -1) {
                    ParseBody();
                    if (attachments.Count == 0) {
                        return false;
                    }
                    if (attachments[0].Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("enveloped-data") != -1) {
                        return true;
                    }
                    return false;
                }
                if (contentType.IndexOf("signed-data") != -1) {
                    return false;
                }
                if (contentType.IndexOf(".p7m") != -1) {
                    return true;
                }
                if (contentType.IndexOf("pkcs7-mime") != -1) {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Produces one "=?utf-8?B?…?=" encoded word from the UTF-8 bytes of src, passing 1024 and
        /// ClientNative.HeaderLineBreak to EncodeBase64 as its line-break settings.
        /// </summary>
        public static string EncodeBase64Header([In] string src) {
            byte[] encoded = EncodeBase64(Encoding.UTF8.GetBytes(src), 1024, ClientNative.HeaderLineBreak);
            return string.Format("=?{0}?B?{1}?=", "utf-8", Encoding.UTF8.GetString(encoded, 0, encoded.Length));
        }

        public AddressList To {
            get {
                ParseHeader(true);
                return toList;
            }
        }

        public AddressList Bcc {
            get {
                ParseHeader(true);
                return bccList;
            }
        }

        public AddressList Cc {
            get {
                ParseHeader(true);
                return ccList;
            }
        }

        /// <summary>
        /// Writes the current header collection back into the bytes: the serialized headers, a
        /// CRLF, then the original body from the first byte after the header block, and reloads.
        /// Because ParseBody runs first, a pending uuencode rewrite is applied before the body is
        /// located. When no body is found, the message becomes the headers plus a CRLF.
        /// </summary>
        public void UpdateHeader() {
            ParseBody();
            string headerText = Headers.ToString();
            byte[] head = Encoding.UTF8.GetBytes(headerText);
            BufferCursor body = ((BufferCursor)rawContent).ReadLineTrimmed();
            if (body != null) {
                byte[] data = new byte[head.Length + 2 + body.Remaining];
                Buffer.BlockCopy(head, 0, data, 0, head.Length);
                data[head.Length] = 13;
                data[head.Length + 1] = 10;
                Buffer.BlockCopy(body.Bytes, body.Position, data, head.Length + 2, body.Remaining);
                Load(data);
                return;
            }
            byte[] headerOnly = new byte[head.Length + 2];
            Buffer.BlockCopy(head, 0, headerOnly, 0, head.Length);
            headerOnly[head.Length] = 13;
            headerOnly[head.Length + 1] = 10;
            Load(headerOnly);
        }

        /// <summary>
        /// Parses the header block at offset into fields. The block, up to the blank line
        /// ReadLineTrimmed finds or else the rest of the data, is copied and capped at 1048576
        /// bytes (1 MiB) before scanning. Lines are unfolded: a field ends only where the next line
        /// starts with neither a space nor a tab, so "Subject: a\r\n b" stays one field. Lines
        /// without ':' or starting with ':' are skipped. The final field, which has no following
        /// line, is added after the loop.
        /// </summary>
        private HeaderCollection ParseHeaders(byte[] data, int offset, string charsetName) {
            HeaderCollection result = new HeaderCollection();
            BufferCursor cursor = (BufferCursor)data;
            if (charsetName.Length > 0) {
                cursor.CharsetName = charsetName;
            }
            // The charset name is copied to each cursor this method creates, including those over
            // the copied arrays.
            cursor += offset;
            BufferCursor end = cursor.ReadLineTrimmed();
            byte[] copy = null;
            int limit = 1048576;
            if (end != null) {
                int length = end - cursor;
                if (length >= limit) {
                    length = limit;
                }
                copy = new byte[length];
                Buffer.BlockCopy(data, cursor.Position, copy, 0, length);
                cursor = (BufferCursor)copy;
                if (charsetName.Length > 0) {
                    cursor.CharsetName = charsetName;
                }
            }
            // The cap also applies when no blank line was found and the whole remainder is
            // scanned.
            if (cursor.Remaining > limit) {
                copy = new byte[limit];
                Buffer.BlockCopy(cursor.Bytes, cursor.Position, copy, 0, limit);
                cursor = (BufferCursor)copy;
                if (charsetName.Length > 0) {
                    cursor.CharsetName = charsetName;
                }
            }
            BufferCursor lineStart = cursor.Clone();
            BufferCursor next = lineStart.Clone();
            // Each FindBodyStart step lands on the next line start and returns null at the end of
            // the data.
            while ((next = next.FindBodyStart()) != null) {
                if (next.Current != 32 && next.Current != 9) {
                    string line = lineStart.ReadText(next - lineStart).Trim("\r\n \t".ToCharArray());
                    if (line.Length > 0) {
                        int colon = line.IndexOf(":");
                        if (colon != -1 && colon != 0) {
                            HeaderField field = new HeaderField(line);
                            result.Add(field);
                        }
                    }
                    lineStart = next;
                }
            }
            if (lineStart == null) {
                return result;
            }
            string lastLine = lineStart.ToString().Trim("\r\n \t".ToCharArray());
            if (lastLine.Length <= 0) {
                return result;
            }
            int lastColon = lastLine.IndexOf(":");
            if (lastColon != -1 && lastColon != 0) {
                HeaderField lastField = new HeaderField(lastLine);
                result.Add(lastField);
            }
            return result;
        }

        private HeaderCollection ParseHeaders(byte[] data, int offset) {
            return ParseHeaders(data, offset, "");
        }

        public static string Html2Text([In] string src) {
            return HtmlToText(src);
        }

        /// <summary>
        /// Converts HTML to plain text. It starts at &lt;body&gt; when present and removes script,
        /// style and object elements whose content contains no '&lt;'. &lt;/td&gt; becomes a tab,
        /// and row, line, paragraph, div and pre ends become CRLF. All remaining tags are stripped,
        /// then &amp;amp;, &amp;nbsp;, &amp;quot;, &amp;lt;, &amp;gt; and numeric entities are
        /// decoded. Unknown entities are kept as written, and an '&amp;' reaching a space or line
        /// break before ';' stays literal. Example: "&lt;p&gt;a &amp;lt;b&amp;gt; &amp;amp;
        /// c&lt;/p&gt;x" becomes "a &lt;b&gt; &amp; c\r\nx".
        /// </summary>
        private static string HtmlToText(string html) {
            string text = html;
            int position = 0;
            while ((position = html.IndexOf('<', position)) != -1) {
                // Stops when "<body" plus at least one more character would not fit in what
                // remains after this '<'.
                if (html.Length - position <= "<body".Length) {
                    break;
                }
                if (string.Compare(html.Substring(position, "<body".Length), "<body", StringComparison.OrdinalIgnoreCase) == 0) {
                    text = html.Substring(position);
                    break;
                }
                position++;
                if (position == html.Length) {
                    break;
                }
            }
            // The element removal only matches content without any '<', so script or style blocks
            // containing tags are left to the general tag stripping below.
            text = new Regex("<(script|style|object)[^>]*>[^<]*</\\1>", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(text, "");
            text = new Regex("</td>", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(text, "\t");
            text = new Regex("</tr>|<br[ \t/]*>|<hr[ \t/]*>|</p>|</div>|</pre>", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(text, "\r\n");
            text = new Regex("<[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Multiline).Replace(text, "");
            int start = 0;
            position = -1;
            StringBuilder builder = new StringBuilder(text.Length);
            while ((position = text.IndexOf("&", start)) != -1) {
                builder.Append(text.Substring(start, position - start));
                position++;
                start = position;
                if (position == text.Length) {
                    builder.Append("&");
                    start = -1;
                    break;
                }
                // An entity name must end at ';' before any space or line break; otherwise the '&'
                // is emitted and scanning resumes right after it.
                int end = text.IndexOfAny("; \r\n".ToCharArray(), position);
                if (end == -1) {
                    builder.Append("&");
                } else if (text[end] != ';') {
                    builder.Append("&");
                } else {
                    if (end == text.Length - 1) {
                        builder.Append("&");
                        break;
                    }
                    string entity = text.Substring(position, end - position);
                    if (string.Compare(entity, "amp", StringComparison.OrdinalIgnoreCase) == 0) {
                        builder.Append('&');
                    } else if (string.Compare(entity, "nbsp", StringComparison.OrdinalIgnoreCase) == 0) {
                        builder.Append(' ');
                    } else if (string.Compare(entity, "quot", StringComparison.OrdinalIgnoreCase) == 0) {
                        builder.Append('"');
                    } else if (string.Compare(entity, "lt", StringComparison.OrdinalIgnoreCase) == 0) {
                        builder.Append('<');
                    } else if (string.Compare(entity, "gt", StringComparison.OrdinalIgnoreCase) == 0) {
                        builder.Append('>');
                    } else if (string.Compare(entity, 0, "#x", 0, "#x".Length) == 0) {
                        int code = 0;
                        try {
                            code = Convert.ToInt32(entity.Substring(2), 16);
                        } catch (Exception) {
                            code = 0;
                        }
                        if (code > 0) {
                            try {
                                builder.Append(Convert.ToChar(code));
                            } catch (Exception) {
                                builder.Append(entity);
                            }
                        } else {
                            builder.Append("&");
                            builder.Append(entity);
                            builder.Append(";");
                        }
                    } else if (string.Compare(entity, 0, "#", 0, 1) == 0) {
                        int code = 0;
                        try {
                            code = int.Parse(entity.Substring(1));
                        } catch (Exception) {
                            code = 0;
                        }
                        if (code > 0) {
                            try {
                                builder.Append(Convert.ToChar(code));
                            } catch (Exception) {
                                builder.Append(entity);
                            }
                        } else {
                            builder.Append("&");
                            builder.Append(entity);
                            builder.Append(";");
                        }
                    } else {
                        builder.Append("&");
                        builder.Append(entity);
                        builder.Append(";");
                    }
                    start = end + 1;
                }
            }
            if (start != -1) {
                builder.Append(text.Substring(start));
            }
            text = builder.ToString();
            return text;
        }

        /// <summary>
        /// Parses the body once per load, and header-only loads throw. Without MIME-Version, or
        /// with UUDecode set, uuencoded blocks are first turned into MIME and the headers read
        /// again. FindBodyParts then takes the text and HTML parts out of the MIME tree,
        /// originalBodyFormat records which existed, and a missing body is derived from the other.
        /// Every remaining leaf becomes an attachment numbered from 0 that points into rawContent.
        /// Finally, if the headers declared no charset but a body part switched charset (other than
        /// utf-16 or unicode), the headers are decoded again with it.
        /// </summary>
        private void ParseBody() {
            ParseHeader(true);
            if (bodyParsed) {
                return;
            }
            if (!fullyLoaded && sourcePath.Length > 0) {
                throw new Exception("Mail was not loaded fully.");
            }
            if (headers.GetValueOfKey("MIME-Version").Trim().Length == 0 || uuDecode) {
                if (ConvertUuencodeToMime()) {
                    headerParsed = false;
                    ParseHeader(true);
                }
            }
            // Set before the work, so if parsing throws later the flag stays set and the partial
            // state remains until the next load.
            bodyParsed = true;
            int boundaryCount = 0;
            hasAlternativeBody = false;
            // The root returned by ParseMimePart is only a holder; its children are the top-level
            // parts.
            mimeParts = ParseMimePart((BufferCursor)rawContent, ref boundaryCount).childParts;
            hasTextBody = false;
            hasHtmlBody = false;
            bodyIndex = -1;
            FindBodyParts(mimeParts);
            if (hasTextBody && hasHtmlBody) {
                originalBodyFormat = BodyType.TextAndHtmlBody;
            } else if (hasTextBody && !hasHtmlBody) {
                originalBodyFormat = BodyType.TextBodyOnly;
            } else if (!hasTextBody && hasHtmlBody) {
                originalBodyFormat = BodyType.HtmlBodyOnly;
            } else {
                originalBodyFormat = BodyType.NoBodyText;
            }
            // Only one direction of derivation runs; when both bodies exist, or neither, they are
            // left as they are.
            if (textBody.Length == 0 && htmlBody.Length != 0) {
                textBody = HtmlToText(htmlBody);
            } else if (htmlBody.Length == 0 && textBody.Length != 0) {
                htmlBody = textBody.Replace(">", "&gt;");
                htmlBody = htmlBody.Replace("<", "&lt;");
                htmlBody = htmlBody.Replace("\n", "\n<br>");
            }
            // The chosen body parts were already removed from the tree, so only non-body leaves
            // become attachments. Their index matches their position in attachments.
            MimePartCollection leaves = new MimePartCollection();
            CollectLeafParts(leaves, mimeParts);
            for (int count = leaves.Count, i = 0; i < count; i++) {
                MimePart part = leaves[i];
                MailAttachment attachment = new MailAttachment();
                attachment.rawData = rawContent;
                attachment.partHeaders = part.partHeaders;
                attachment.dataOffset = part.BodyStart;
                attachment.dataLength = part.BodyLength;
                attachment.attachmentIndex = i;
                attachments.Add(attachment);
            }
            mimeParts = leaves;
            // Example: headers without a charset and a text part declaring iso-8859-1 leave
            // charset at iso-8859-1, unlike initialCharset utf-8, so the subject and addresses are
            // decoded again with iso-8859-1. ParseHeader(false) keeps the bodies just extracted.
            if (declaredCharset.Length == 0 && string.Compare(initialCharset, charset) != 0 && string.Compare(charset, "utf-16") != 0 && string.Compare(charset, "unicode") != 0) {
                headerParsed = false;
                ParseHeader(false);
            }
        }

        /// <summary>
        /// Parses the header block once per load. The charset parameter of the top Content-Type is
        /// adopted only if Encoding.GetEncoding accepts it, and a leading UTF-8 byte order mark (EF
        /// BB BF) is skipped before the fields are parsed. The subject is decoded, stripped of
        /// trailing NUL characters, and given the trial notice when unlicensed. A charset reported
        /// by the decoder replaces the current one before To, Cc and Bcc are parsed with it.
        /// </summary>
        private void ParseHeader(bool clearBodies) {
            if (headerParsed) {
                return;
            }
            headerParsed = true;
            declaredCharset = "";
            toList.Clear();
            ccList.Clear();
            bccList.Clear();
            // clearBodies false is used by ParseBody's charset re-decode, which must keep the
            // bodies it has just filled.
            if (clearBodies) {
                textBody = "";
                htmlBody = "";
            }
            int offset = 0;
            if (rawContent.Length > 3 && rawContent[0] == 239 && rawContent[1] == 187 && rawContent[2] == 191) {
                offset += 3;
            }
            string contentType = "";
            int start = 0;
            int end = 0;
            // The Content-Type search runs over the raw bytes before the header collection exists,
            // so the right charset can be handed to ParseHeaders.
            ClientNative.FindHeader((BufferCursor)rawContent, "Content-Type", ref contentType, ref start, ref end);
            string contentCharset = "";
            ClientNative.GetHeaderParameter((BufferCursor)contentType, "charset", ref contentCharset);
            if (contentCharset.Length > 0) {
                try {
                    Encoding.GetEncoding(contentCharset);
                    charset = contentCharset;
                    declaredCharset = charset;
                } catch (Exception) {
                }
            }
            headers = ParseHeaders(rawContent, offset, charset);
            string subjectText = headers.GetValueOfKey("Subject");
            string encoding = "";
            string detectedCharset = "";
            string decoded = ClientNative.DecodeHeaderText(BufferCursor.FromString(subjectText, charset), charset, ref encoding, ref detectedCharset);
            decoded = decoded.TrimEnd("\0".ToCharArray());
            if (!licensed) {
                decoded += ClientNative.GetTrialNotice("");
            }
            subject = decoded;
            if (detectedCharset.Length > 0) {
                charset = detectedCharset;
                declaredCharset = detectedCharset;
            }
            ParseAddresses("To", ref toList, charset);
            ParseAddresses("Cc", ref ccList, charset);
            ParseAddresses("Bcc", ref bccList, charset);
        }

        /// <summary>
        /// Flattens the part tree depth-first into target. Containers with children are replaced by
        /// their leaves, and a childless part is dropped only when its own Content-Type is
        /// multipart.
        /// </summary>
        private void CollectLeafParts(MimePartCollection target, MimePartCollection source) {
            int count = source.Count;
            for (int i = 0; i < count; i++) {
                MimePart part = source[i];
                if (part.MimeParts.Count > 0) {
                    CollectLeafParts(target, part.MimeParts);
                    continue;
                }
                if (string.Compare(part.Headers.GetValueOfKey("Content-Type").TrimStart(), 0, "multipart/", 0, "multipart/".Length, StringComparison.OrdinalIgnoreCase) != 0) {
                    target.Add(part);
                }
            }
        }

        /// <summary>
        /// Picks the text and HTML bodies from one level of parts and removes them from that list.
        /// Attachment-like parts are skipped, and a multipart first part is searched recursively
        /// and removed if it ends up empty. The first text/htm* or htm* part becomes the HTML body
        /// and stops the scan. The first text/plain, "text" or typeless part becomes the text body;
        /// after it, any non-HTML part stops the scan, as does any other content type. A chosen
        /// part's charset, or the declared one, replaces charset when known, and its headers become
        /// bodyHeaders.
        /// </summary>
        private void ExtractBodies(MimePartCollection parts) {
            int count = parts.Count;
            Encoding.GetEncoding(charset);
            bool textFound = false;
            int textIndex = -1;
            int htmlIndex = -1;
            for (int i = 0; i < count; i++) {
                MimePart part = parts[i];
                BufferCursor cursor = (BufferCursor)rawContent;
                cursor += part.BodyStart;
                if (IsAttachmentPart(cursor)) {
                    continue;
                }
                if (hasHtmlBody) {
                    break;
                }
                string contentType = part.Headers.GetValueOfKey("Content-Type").TrimStart();
                // Only a multipart in the first position is searched recursively; a multipart
                // later in the list has a non-empty, non-text type and stops the scan.
                if (i == 0 && string.Compare(contentType, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    ExtractBodies(part.MimeParts);
                    if (part.MimeParts.Count != 0) {
                        break;
                    }
                    parts.RemoveAt(i);
                    break;
                }
                string partCharset = "";
                ClientNative.GetHeaderParameter((BufferCursor)contentType, "charset", ref partCharset);
                // A part without its own charset falls back to the message's declared charset, and
                // keeps the current one when none was declared.
                if (partCharset.Length == 0 && declaredCharset.Length > 0) {
                    partCharset = declaredCharset;
                }
                if (partCharset.Length > 0) {
                    try {
                        Encoding.GetEncoding(partCharset);
                        charset = partCharset;
                    } catch (Exception) {
                    }
                }
                if (string.Compare(contentType, 0, "text/htm", 0, "text/htm".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    htmlBody = part.GetText(rawContent, charset);
                    bodyHeaders = part.Headers.Copy();
                    htmlIndex = i;
                    hasHtmlBody = true;
                    break;
                }
                if (string.Compare(contentType, 0, "htm", 0, "htm".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    htmlBody = part.GetText(rawContent, charset);
                    bodyHeaders = part.Headers.Copy();
                    htmlIndex = i;
                    hasHtmlBody = true;
                    break;
                }
                if (textFound) {
                    break;
                }
                if (string.Compare(contentType, 0, "text/plain", 0, "text/plain".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    textBody = part.GetText(rawContent, charset);
                    bodyHeaders = part.Headers.Copy();
                    textFound = true;
                    textIndex = i;
                    hasTextBody = true;
                } else if (string.Compare(contentType, "text", StringComparison.OrdinalIgnoreCase) == 0) {
                    textBody = part.GetText(rawContent, charset);
                    bodyHeaders = part.Headers.Copy();
                    textFound = true;
                    textIndex = i;
                    hasTextBody = true;
                } else {
                    if (contentType.Length != 0) {
                        break;
                    }
                    textBody = part.GetText(rawContent, charset);
                    bodyHeaders = part.Headers.Copy();
                    textFound = true;
                    textIndex = i;
                    hasTextBody = true;
                }
            }
            // HTML is only ever found after the text part, because finding it ends the loop.
            // Removing the text part first shifts the HTML part down by one, hence htmlIndex - 1.
            if (textIndex != -1) {
                parts.RemoveAt(textIndex);
                if (htmlIndex != -1) {
                    parts.RemoveAt(htmlIndex - 1);
                }
                return;
            }
            if (htmlIndex != -1) {
                parts.RemoveAt(htmlIndex);
            }
        }

        /// <summary>
        /// Decides whether a part, with the cursor at its start and the boundary line included, is
        /// an attachment rather than a body. The first matching rule wins. A Content-Disposition
        /// starting with "attachment", or a Content-Type with a name parameter, means yes.
        /// Multipart, text/plain and text/html mean no. A Content-ID or Content-Location means yes,
        /// and anything else no. So an image with a Content-ID is an attachment, while a text/html
        /// part with a Content-ID is not.
        /// </summary>
        private bool IsAttachmentPart(BufferCursor cursor) {
            string value = "";
            int start = 0;
            int end = 0;
            if (ClientNative.FindHeader(cursor, "Content-Disposition", ref value, ref start, ref end) && string.Compare(value, 0, "attachment", 0, "attachment".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                return true;
            }
            string contentType = "";
            if (ClientNative.FindHeader(cursor, "Content-Type", ref value, ref start, ref end)) {
                ClientNative.GetHeaderMainValue((BufferCursor)value, ref contentType);
                if (ClientNative.GetHeaderParameter((BufferCursor)value, "name", ref value)) {
                    return true;
                }
                if (string.Compare(contentType, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    return false;
                }
            }
            if (string.Compare(contentType, "text/plain", StringComparison.OrdinalIgnoreCase) == 0) {
                return false;
            }
            if (string.Compare(contentType, "text/html", StringComparison.OrdinalIgnoreCase) == 0) {
                return false;
            }
            if (ClientNative.FindHeader(cursor, "Content-ID", ref value, ref start, ref end)) {
                return true;
            }
            if (ClientNative.FindHeader(cursor, "Content-Location", ref value, ref start, ref end)) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Locates the message bodies in one level of parts. When the first non-attachment part is
        /// multipart, it descends into it and drops that container if it empties. A plain text part
        /// followed by a multipart/alternative, related or mixed sibling is matched against the
        /// bodies extracted from a copy of that sibling's children. In all other cases
        /// ExtractBodies handles this level directly.
        /// </summary>
        private void FindBodyParts(MimePartCollection parts) {
            // An empty level sets bodyIndex to 0 unless it was already set.
            if (parts.Count == 0) {
                if (bodyIndex == -1) {
                    bodyIndex = 0;
                }
                return;
            }
            MimePart part;
            int found = -1;
            for (int i = 0; i < parts.Count; i++) {
                part = parts[i];
                BufferCursor cursor = (BufferCursor)rawContent;
                cursor += part.BodyStart;
                if (!IsAttachmentPart(cursor)) {
                    found = i;
                    break;
                }
            }
            // When every part at this level looks like an attachment, no body is taken from it.
            if (found == -1) {
                return;
            }
            part = parts[found];
            string contentType = part.Headers.GetValueOfKey("Content-Type").TrimStart();
            if (string.Compare(contentType, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                FindBodyParts(part.MimeParts);
                if (part.MimeParts.Count == 0) {
                    parts.RemoveAt(found);
                }
                return;
            }
            textBody = "";
            if (string.Compare(contentType, 0, "text/plain", 0, "text/plain".Length, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(contentType, "text", StringComparison.OrdinalIgnoreCase) == 0) {
                // Scans the later siblings. A following text/htm part ends the scan, so that
                // ExtractBodies can take both as a pair.
                if (parts.Count > 1) {
                    for (int j = 1 + found; j < parts.Count; j++) {
                        MimePart next = parts[j];
                        string nextType = next.Headers.GetValueOfKey("Content-Type").TrimStart();
                        if (string.Compare(nextType, 0, "text/htm", 0, "text/htm".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                            break;
                        }
                        if (string.Compare(nextType, 0, "multipart/alternative", 0, "multipart/alternative".Length, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(nextType, 0, "multipart/related", 0, "multipart/related".Length, StringComparison.OrdinalIgnoreCase) == 0 || string.Compare(nextType, 0, "multipart/mixed", 0, "multipart/mixed".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                            MimePartCollection children = new MimePartCollection();
                            MimePartCollection source = next.MimeParts;
                            for (int k = 0; k < source.Count; k++) {
                                children.Add(source[k]);
                            }
                            ExtractBodies(children);
                            // Four cases follow. If both bodies are inside the sibling, this text
                            // part stays in the list. If only HTML is inside, this part becomes
                            // the text body and is removed. If only text is inside, that text is
                            // replaced by this part's text. If neither was found but the first
                            // child is HTML (skipped by ExtractBodies as attachment-like), that
                            // HTML and this text are both taken. The reduced child list is stored
                            // back in the first two cases only.
                            if (hasHtmlBody && hasTextBody) {
                                next.childParts = children;
                                return;
                            }
                            if (hasHtmlBody) {
                                next.childParts = children;
                                textBody = part.GetText(rawContent, charset);
                                hasTextBody = true;
                                parts.RemoveAt(found);
                                return;
                            }
                            if (hasTextBody) {
                                textBody = part.GetText(rawContent, charset);
                                bodyHeaders = part.Headers.Copy();
                                hasTextBody = true;
                                parts.RemoveAt(found);
                                return;
                            }
                            if (!hasTextBody && !hasHtmlBody && children.Count > 0) {
                                MimePart first = children[0];
                                nextType = first.Headers.GetValueOfKey("Content-Type").TrimStart();
                                if (string.Compare(nextType, 0, "text/htm", 0, "text/htm".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                                    textBody = part.GetText(rawContent, charset);
                                    bodyHeaders = part.Headers.Copy();
                                    hasTextBody = true;
                                    parts.RemoveAt(found);
                                    hasHtmlBody = true;
                                    htmlBody = first.GetText(rawContent, charset);
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            // Reached when no sibling decided the bodies; ExtractBodies then chooses among this
            // level's parts.
            ExtractBodies(parts);
        }

        /// <summary>
        /// Extends end to the furthest byte covered by the part or any of its descendants, so
        /// ParseMimePart can skip past everything a nested parse consumed.
        /// </summary>
        private void GetPartEnd(MimePart part, ref int end) {
            int partEnd = part.BodyStart + part.BodyLength;
            if (end < partEnd) {
                end = partEnd;
            }
            int count = part.MimeParts.Count;
            for (int i = 0; i < count; i++) {
                MimePart child = part.MimeParts[i];
                GetPartEnd(child, ref end);
            }
        }

        /// <summary>
        /// Splits a message or part into a MimePart tree. The Content-Type kept by the search loop
        /// decides the kind, and a non-multipart input becomes one child spanning all of it. For
        /// multipart, lines equal to "--" plus the boundary (capped at 1024 characters) delimit the
        /// parts. Each child starts at its own boundary line, so BodyStart and BodyLength include
        /// that line and the part headers. Nested multiparts are parsed recursively, an unclosed
        /// final part runs to the end of the data, and a multipart whose boundary never appears
        /// becomes one text/plain part.
        /// </summary>
        private MimePart ParseMimePart(BufferCursor data, ref int boundaryCount) {
            MimePart result = new MimePart();
            BufferCursor start = data.Clone();
            string contentType = "";
            string value = "";
            int headerStart = 0;
            int headerEnd = 0;
            BufferCursor cursor = start.Clone();
            // Each hit moves the cursor past it and overwrites contentType. The loop stops when
            // the cursor then sits on a CR or LF, or when no further match exists.
            while (ClientNative.FindHeader(cursor, "Content-Type", ref value, ref headerStart, ref headerEnd)) {
                cursor += headerEnd;
                contentType = value;
                if (cursor.Current == 13 || cursor.Current == 10) {
                    break;
                }
            }
            if (string.Compare(contentType, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) != 0) {
                MimePart single = new MimePart();
                single.partHeaders = ParseHeaders(start.Bytes, start.Position);
                single.BodyStart = start.Position;
                single.BodyLength = start.Remaining;
                result.MimeParts.Add(single);
                return result;
            }
            if (string.Compare(contentType, 0, "multipart/alternative", 0, "multipart/alternative".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                hasAlternativeBody = true;
            }
            result.partHeaders = ParseHeaders(start.Bytes, start.Position);
            result.BodyStart = start.Position;
            string boundary = "";
            ClientNative.GetHeaderParameter((BufferCursor)contentType, "boundary", ref boundary);
            result.Boundary = boundary;
            boundaryCount = boundaryCount + 1;
            // The delimiter line is "--" plus the boundary parameter; the closing line adds a
            // further "--".
            boundary = boundary.Insert(0, "--");
            int maxLength = 1024;
            if (boundary.Length > maxLength) {
                boundary = boundary.Substring(0, maxLength);
            }
            bool boundaryFound = false;
            BufferCursor line = start.Clone();
            BufferCursor partStart = null;
            while ((line = line.FindBodyStart()) != null) {
                if (BufferCursor.CompareCountIgnoreCase(line, boundary, boundary.Length) == 0) {
                    byte next = (line.Clone() + boundary.Length).Current;
                    // Requiring a space, tab, CR, LF or '-' after the boundary keeps "--abc" from
                    // matching a line that begins "--abcd".
                    if (next == 32 || next == 9 || next == 13 || next == 10 || next == 45) {
                        boundaryFound = true;
                        if (partStart == null) {
                            partStart = line.Clone();
                        } else {
                            // The part's type is read from its own headers starting at its
                            // boundary line; only multipart parts are parsed recursively.
                            ClientNative.FindHeader(partStart, "Content-Type", ref contentType, ref headerStart, ref headerEnd);
                            if (string.Compare(contentType, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                                MimePart child = ParseMimePart(partStart.Clone(), ref boundaryCount);
                                result.MimeParts.Add(child);
                                int childEnd = 0;
                                GetPartEnd(child, ref childEnd);
                                // When the nested part reaches past this boundary line, the scan
                                // jumps to its end, skips line breaks and moves to the next line
                                // start, so the inner lines are not read again at this level.
                                if (childEnd > line.Position) {
                                    line = line.Slice(childEnd - line.Position);
                                    for (; line.Peek() == 13 || line.Peek() == 10; line++) {
                                    }
                                    BufferCursor nextLine = line.FindBodyStart();
                                    if (nextLine != null) {
                                        line = nextLine;
                                    }
                                }
                            } else {
                                // A simple part runs from its boundary line up to the boundary
                                // line that closes it.
                                MimePart child = new MimePart();
                                child.BodyStart = partStart.Position;
                                child.BodyLength = partStart.Remaining;
                                if (line != null) {
                                    child.BodyLength = line - partStart;
                                }
                                child.partHeaders = ParseHeaders(partStart.Bytes, partStart.Position);
                                // A part with no parsed header fields is kept only when its text
                                // has non-whitespace content.
                                if (child.partHeaders.Count == 0) {
                                    if (child.GetText(rawContent, charset).Trim("\r\n \t".ToCharArray()).Length > 0) {
                                        result.MimeParts.Add(child);
                                    }
                                } else {
                                    result.MimeParts.Add(child);
                                }
                            }
                            partStart = null;
                            if (line.IsAtEnd) {
                                break;
                            }
                            // After closing a part, the same line may open the next one. A "--"
                            // right after the boundary is the closing delimiter and ends the scan.
                            if (BufferCursor.CompareCountIgnoreCase(line, boundary, boundary.Length) == 0) {
                                if (BufferCursor.CompareCount(line.Clone() + boundary.Length, "--", "--".Length) == 0) {
                                    break;
                                }
                                partStart = line.Clone();
                            }
                        }
                    }
                }
            }
            // A part still open at the end of the data runs to the end. If it claims to be
            // multipart, its Content-Type is rewritten to text/plain so that it is not treated as
            // a container.
            if (partStart != null) {
                MimePart last = new MimePart();
                last.BodyStart = partStart.Position;
                last.BodyLength = partStart.Remaining;
                last.partHeaders = ParseHeaders(partStart.Bytes, partStart.Position);
                if (string.Compare("multipart", 0, last.partHeaders.GetValueOfKey("Content-Type"), 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0) {
                    last.partHeaders.ReplaceHeader("Content-Type", "text/plain");
                }
                result.MimeParts.Add(last);
                return result;
            }
            if (boundaryFound) {
                return result;
            }
            // A multipart header whose boundary never appears makes the whole body one text/plain
            // part carrying a copy of the root headers.
            MimePart whole = new MimePart();
            whole.partHeaders = result.Headers.Copy();
            whole.partHeaders.ReplaceHeader("Content-Type", "text/plain");
            whole.BodyStart = result.BodyStart;
            whole.BodyLength = start.Remaining;
            result.MimeParts.Add(whole);
            return result;
        }

        /// <summary>
        /// Collects every header whose key matches headerName, so repeated To lines merge, each
        /// trimmed and ended with ','. The text is split at ',' or ';' outside double quotes. An
        /// item that opens an encoded word ("=?") without its "?=" keeps reading past the separator
        /// when a "?=" follows later. Each item is trimmed of quotes, angle brackets and whitespace
        /// and turned into a MailRecipient, and finally each display name is decoded with
        /// charsetName.
        /// </summary>
        private void ParseAddresses(string headerName, ref AddressList list, string charsetName) {
            list.Clear();
            int count = headers.Count;
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < count; i++) {
                HeaderField field = headers[i];
                if (string.Compare(field.HeaderKey, headerName, StringComparison.OrdinalIgnoreCase) == 0) {
                    builder.Append(field.HeaderValue.Trim("\r\n \t,;".ToCharArray()));
                    builder.Append(",");
                }
            }
            int start = 0;
            int position = 0;
            string item = "";
            string separators = ",;\"";
            string trimChars = "\"<> \t\r\n";
            bool inQuotes = false;
            string text = builder.ToString();
            char[] separatorArray = separators.ToCharArray();
            char[] trimArray = trimChars.ToCharArray();
            while (true) {
                // When no separator is left, the remaining text becomes the last item unless it
                // trims to nothing.
                position = text.IndexOfAny(separatorArray, position);
                if (position == -1) {
                    item = text.Substring(start);
                    item = item.Trim(trimArray);
                    item = item.Trim(",;".ToCharArray());
                    if (item.Length <= 0) {
                        break;
                    }
                    list.Add(new MailRecipient(item));
                    break;
                }
                char current = text[position];
                // Each quote character toggles the in-quotes state, so a comma inside a quoted
                // display name does not split the item.
                if (current == '"') {
                    inQuotes = !inQuotes;
                }
                if (!inQuotes && current != '"') {
                    item = text.Substring(start, position - start).TrimStart("\r\n\t ".ToCharArray());
                    // The encoded-word rule keeps a ',' or ';' inside "=?…?=" from cutting the
                    // word in two; start stays put, so the item simply grows.
                    if (string.Compare(item, 0, "=?", 0, "=?".Length, StringComparison.OrdinalIgnoreCase) == 0 && item.IndexOf("?=") == -1 && text.IndexOf("?=", position) != -1) {
                        position++;
                    } else {
                        item = item.Trim(trimArray);
                        if (item.Length > 0) {
                            list.Add(new MailRecipient(item));
                        }
                        position++;
                        start = position;
                    }
                } else {
                    position++;
                }
            }
            string encoding = "";
            string detectedCharset = "";
            count = list.Count;
            // The decoder is given charsetName as the fallback charset for names that carry raw
            // non-ASCII bytes.
            for (int i = 0; i < count; i++) {
                MailRecipient address = list[i];
                address.Name = ClientNative.DecodeHeaderText((BufferCursor)address.Name, charsetName, ref encoding, ref detectedCharset);
            }
        }
    }
}
