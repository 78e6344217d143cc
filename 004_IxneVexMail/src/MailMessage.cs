/*
 * Parses and edits one e-mail message held as raw bytes, and decodes its headers, subject,
 * addresses, text and HTML bodies, attachments and delivery reports on demand. Load and the file
 * loaders only store the bytes and clear the caches. Header properties then call _parseHead, and
 * body properties call _GetContent. _GetContent parses the headers, may rewrite uuencoded mail as
 * MIME, builds a MIME tree whose entities hold offsets into the shared buffer, picks the bodies
 * and turns the remaining leaves into attachments. Editing methods splice new bytes into that
 * buffer and call Load, so everything is parsed again from the new bytes. TNEF attachments and the
 * parsed fields can be serialized into fresh MIME text, which Update, DecodeTNEF and TNEFToMail
 * then load.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;

namespace IxneVexMail
{
    /// <summary>
    /// Holds one message as raw bytes plus caches that are filled on first access. The two flags
    /// _loaded and _contentParsed decide what is parsed again, and Load clears both, so any change
    /// to the bytes must go through Load or patch the cached offsets by hand.
    /// </summary>
    internal sealed class MailMessage : MailObjectBase
    {
        /// <summary>
        /// Complete message bytes. Every attachment and MIME entity offset indexes into this array,
        /// so the methods here that change it either patch those offsets (RemoveAttachment) or
        /// reload through Load so the offsets are rebuilt.
        /// </summary>
        byte[] _RawContent;
        /// <summary>
        /// Path the message was read from. Only the file loader sets it, and together with
        /// _isFullContent it makes _GetContent refuse to parse a header-only load.
        /// </summary>
        string _ContentSource;
        /// <summary>
        /// False after a header-only file load that kept only the header section; true after Load,
        /// Clear or a full file load.
        /// </summary>
        bool _isFullContent;
        /// <summary>
        /// _loaded means headers, subject and address lists are current. _contentParsed means
        /// bodies and attachments are current. _parseHead and _GetContent each return early when
        /// their flag is set.
        /// </summary>
        bool _loaded;
        bool _contentParsed;
        /// <summary>
        /// When true, _GetContent tries the uuencode conversion even if a MIME-Version header
        /// exists. It is read only during the first content parse after a load.
        /// </summary>
        bool _uuDecode;
        /// <summary>
        /// Cached From and Reply-To addresses, built on first access and set back to null by Load
        /// and the file loader.
        /// </summary>
        MailAddress _sender;
        MailAddress _replyto;
        /// <summary>
        /// _bodyheaders holds a copy of the headers of the part last taken as the text or HTML
        /// body.
        /// </summary>
        HeaderCollection _headers, _bodyheaders;
        AddressCollection _toList, _ccList, _bccList;
        AttachmentCollection _attachments;
        /// <summary>
        /// Set by _parseGeneralMime when any multipart container it visits is
        /// multipart/alternative; reset at the start of each content parse.
        /// </summary>
        bool _hasAlternativeBody;
        /// <summary>
        /// -1 before the body search. _seekMime sets it to 0 when it reaches an empty part list
        /// while it is still -1.
        /// </summary>
        internal int bodyPartIndex;
        /// <summary>
        /// _charset is the charset used for decoding. It starts as utf-8 and is replaced by a valid
        /// Content-Type charset, the subject's encoded-word charset or a body part's charset.
        /// _guessedCharset records a charset taken from the headers and is empty when none was
        /// found.
        /// </summary>
        string _charset, _guessedCharset;
        /// <summary>
        /// Charset in effect at load time. _GetContent compares it with _charset to decide whether
        /// the headers must be decoded again.
        /// </summary>
        string _defaultCharSet;
        /// <summary>
        /// Holds the child list of the parsed MIME tree while bodies are chosen; at the end of
        /// _GetContent it is replaced by the flat list of attachment entities.
        /// </summary>
        EntryList _mimeParts;
        string _subject;
        string _textBody, _htmlBody;
        /// <summary>
        /// Tell whether a part actually supplied each body. The body strings may still be filled by
        /// converting the other body.
        /// </summary>
        bool _hasTextBody, _hasHtmlBody;
        /// <summary>
        /// Derived from the two flags above after each content parse; TextAndHtmlBody is only the
        /// initial value.
        /// </summary>
        BodyFormat _OriginalBodyFormat;
        string _licenseCode;
        /// <summary>
        /// Fixed key string passed together with the license code to every ValidateLicense call.
        /// </summary>
        string _PostKey;
        /// <summary>
        /// Result of the latest validation. When false, _parseHead appends a trial notice to the
        /// decoded subject.
        /// </summary>
        bool _licenseValid;
        /// <summary>
        /// Set one by one by the five check steps; _allLicenseSteps is true only after all five
        /// have run.
        /// </summary>
        bool _licenseStep1, _licenseStep2, _licenseStep3, _licenseStep4, _licenseStep5;
        object _tag;

        /// <summary>
        /// Starts with an empty message, the utf-8 charset and empty bodies, so properties read
        /// before any Load give empty values. The license checks run last, as step and verify calls
        /// alternating in a fixed order.
        /// </summary>
        public MailMessage([In] string licenseCode)
        {
            _RawContent = new byte[0];
            _ContentSource = "";
            _isFullContent = true;
            _headers = new HeaderCollection();
            _bodyheaders = new HeaderCollection();
            _toList = new AddressCollection();
            _ccList = new AddressCollection();
            _bccList = new AddressCollection();
            _attachments = new AttachmentCollection();
            bodyPartIndex = -1;
            _charset = "utf-8";
            _guessedCharset = "";
            _defaultCharSet = "";
            _mimeParts = new EntryList();
            _subject = "";
            _textBody = "";
            _htmlBody = "";
            _OriginalBodyFormat = BodyFormat.TextAndHtmlBody;
            _PostKey = "{A04229E8-1449-4b6a-90D3-8D59B55DF1A1}";
            _licenseCode = licenseCode;

            // Each step sets its flag before validating, so only the fifth ValidateLicense call
            // receives true as its last argument. The four verify calls before it return false at
            // once because not all flags are set yet.
            _checkLicenseStep1();
            _verifyLicense();
            _checkLicenseStep2();
            _verifyLicense();
            _checkLicenseStep3();
            _verifyLicense();
            _checkLicenseStep4();
            _verifyLicense();
            _checkLicenseStep5();
            _verifyLicense();
        }

        // Gets the user defined tag object for this entry.
        public object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        /// <summary>
        /// Forces the content parse first, because the flag is only set while the MIME tree is
        /// built.
        /// </summary>
        public bool HasAlternativeBody
        {
            get
            {
                _GetContent();
                return _hasAlternativeBody;
            }
        }

        /// <summary>
        /// Takes effect only if set before the first body access after a load, because _GetContent
        /// checks it once and then marks the content parsed.
        /// </summary>
        public bool UUDecode
        {
            get { return _uuDecode; }
            set { _uuDecode = value; }
        }

        /// <summary>
        /// Parses the content first. The value comes from which bodies a part supplied, not from
        /// the body strings, which may have been filled by conversion.
        /// </summary>
        public BodyFormat OriginalBodyFormat
        {
            get
            {
                _GetContent();
                return _OriginalBodyFormat;
            }
        }

        private bool _allLicenseSteps()
        {
            return _licenseStep1 && _licenseStep2 && _licenseStep3 && _licenseStep4 && _licenseStep5;
        }

        /// <summary>
        /// Sets this step's flag and then validates with the flags seen so far; the five step
        /// methods differ only in which flag they set.
        /// </summary>
        private void _checkLicenseStep1()
        {
            _licenseStep1 = true;
            _licenseValid = IdGenerator.ValidateLicense(_licenseCode, _PostKey, _allLicenseSteps());
        }

        private void _checkLicenseStep2()
        {
            _licenseStep2 = true;
            _licenseValid = IdGenerator.ValidateLicense(_licenseCode, _PostKey, _allLicenseSteps());
        }

        private void _checkLicenseStep3()
        {
            _licenseStep3 = true;
            _licenseValid = IdGenerator.ValidateLicense(_licenseCode, _PostKey, _allLicenseSteps());
        }

        private void _checkLicenseStep4()
        {
            _licenseStep4 = true;
            _licenseValid = IdGenerator.ValidateLicense(_licenseCode, _PostKey, _allLicenseSteps());
        }

        private void _checkLicenseStep5()
        {
            _licenseStep5 = true;
            _licenseValid = IdGenerator.ValidateLicense(_licenseCode, _PostKey, _allLicenseSteps());
        }

        /// <summary>
        /// Returns false until all five steps have run, and also when _licenseValid is already
        /// true. Otherwise it asks IdGenerator to check the license type against the runtime type
        /// of this object.
        /// </summary>
        private bool _verifyLicense()
        {
            if (!_allLicenseSteps() || _licenseValid)
            {
                return false;
            }

            return IdGenerator.ValidateLicenseType(_licenseCode, base.GetType());
        }

        /// <summary>
        /// The finalizer empties the buffer and collections through Clear; like any finalizer, it
        /// runs on the finalizer thread.
        /// </summary>
        ~MailMessage()
        {
            Clear();
        }

        // Converts uuencoded blocks in the body into a multipart/mixed MIME message.
        private bool _convertUUEncodedToMime()
        {
            // Returns false and leaves _RawContent unchanged when there is no header end, no body
            // start or no begin line, or when the first begin sits inside the headers. On success
            // the message becomes the original headers, a multipart/mixed header block, a
            // preamble, a text/plain part with the body text before the first begin, and one part
            // per begin/end block.
            ByteCursor startIndex = (ByteCursor)_RawContent;
            ByteCursor headerEnd = startIndex.FindHeaderEnd();
            if (headerEnd == null)
            {
                return false;
            }

            ByteCursor bodyStart = startIndex.FindBodyStart();
            if (bodyStart == null)
            {
                return false;
            }

            // The search includes the preceding CRLF, so begin only matches at the start of a
            // line.
            ByteCursor dataIndex = ByteCursor.Search(startIndex, "\r\nbegin");
            if (dataIndex == null)
            {
                return false;
            }

            ByteCursor current = dataIndex.Clone();
            // When the CRLF of the match is the one ending the blank line, begin is the first body
            // line. Stepping two bytes puts dataIndex on it; without this the check below would
            // reject such a message and the text part length would be negative.
            if (dataIndex.Position + 2 == bodyStart.Position)
            {
                dataIndex += 2;
            }

            // A match before the body start lies in the header section, so the message is not
            // converted.
            if (dataIndex.Position < bodyStart.Position)
            {
                return false;
            }

            // The body text from the body start up to here becomes the text/plain part.
            ByteCursor textEnd = dataIndex.Clone();
            AttachmentCollection parts = new AttachmentCollection();
            ByteCursor endIndex = null;

            // Each pass handles one block. current starts at the CRLF before begin, and endIndex
            // is moved past the CRLF onto the end line.
            while ((endIndex = ByteCursor.Search(current, "\r\nend")) != null)
            {
                endIndex += "\r\n".Length;
                current += "\r\nbegin".Length;
                MimeAttachment part = new MimeAttachment();

                // Skips spaces after begin, then jumps to the next space, tab or newline to pass
                // the mode field; the file name is the rest of the line, trimmed. Example: 'begin
                // 644 photo.jpg\r\n' gives 'photo.jpg'.
                while (current.Current == ' ')
                {
                    current++;
                }

                dataIndex = current.FindAny(" \t\n");
                if (dataIndex != null && dataIndex.Current != 'n')
                {
                    current = dataIndex.Clone();
                }

                dataIndex = current.Find('\n');
                if (dataIndex == null)
                {
                    return false;
                }

                string fileName = current.GetString(dataIndex - current).Trim(" \r\n\t".ToCharArray());
                dataIndex++;
                current = dataIndex.Clone();

                // The part data runs from the line after begin up to the start of the end line, so
                // the end line itself is not copied into the part.
                part.contentOffset = current.Position;
                part.contentLength = endIndex - current;
                // Content-Type is guessed from the file name. The headers declare the copied lines
                // as uuencoded attachment data with that file name.
                part.Headers.Add(string.Format("Content-Type: {0};\r\n\tname=\"{1}\"", IdGenerator.GetContentType(fileName), fileName));
                part.Headers.Add("Content-Transfer-Encoding: uuencode");
                part.Headers.Add(string.Format("Content-Disposition: attachment;\r\n\tfilename=\"{0}\"", fileName));
                parts.Add(part);

                // Stops when the end line that was found lies before this block's data.
                if (current.Position > endIndex.Position)
                {
                    break;
                }

                // The next begin must be followed by a space, and the search starts after this
                // block's end line.
                current = ByteCursor.Search(endIndex, "\r\nbegin ");
                if (current == null)
                {
                    break;
                }
            }

            // No complete block means nothing to convert.
            int count = parts.Count;
            if (count == 0)
            {
                return false;
            }

            // The exact output size is summed first, in the same order as the copies below, so
            // that one array can be allocated. The fixed strings are ASCII, so their character
            // counts equal their UTF-8 byte counts. The part headers are measured as UTF-8 bytes
            // because file names may hold other characters.
            int size = 0;
            // The boundary is a fixed literal shared by every converted message rather than
            // generated per message.
            string boundary = "----=_NextMime_000_0009_02C3EE24.C3AC90B0";
            size += headerEnd.Position;

            string mimeHeader = string.Format("MIME-Version: 1.0\r\nX-UUConvertor: IxneVexMail UU-MIME Convertor\r\nContent-Type: multipart/mixed;\r\n\tboundary=\"{0}\"\r\n\r\n", boundary);
            size += mimeHeader.Length;

            string preamble = "This is a multi-part message in MIME format.\r\n";
            size += preamble.Length;

            string textHeader = string.Format("\r\n--{0}\r\nContent-Type: text/plain\r\n\r\n", boundary);
            size += textHeader.Length;
            // Adds the length of the body text before the first begin line.
            size += textEnd - bodyStart;

            for (int i = 0; i < count; i++)
            {
                size += "\r\n--".Length;
                size += boundary.Length;
                size += "\r\n".Length;
                MimeAttachment part = parts[i];
                size += Encoding.UTF8.GetBytes(part.Headers.ToString()).Length;
                size += "\r\n".Length;
                size += part.contentLength;
            }

            size += "\r\n--".Length;
            size += boundary.Length;
            size += "--\r\n".Length;

            // The copies follow the size sum: header section, MIME header block, preamble, text
            // part, then each uuencoded part with its boundary line, headers and blank line, and
            // finally the closing boundary. pos must end equal to size.
            byte[] content = new byte[size];
            int pos = 0;

            System.Buffer.BlockCopy(_RawContent, 0, content, pos, headerEnd.Position);
            pos += headerEnd.Position;

            byte[] bytes = Encoding.UTF8.GetBytes(mimeHeader);
            System.Buffer.BlockCopy(bytes, 0, content, pos, bytes.Length);
            pos += bytes.Length;

            bytes = Encoding.UTF8.GetBytes(preamble);
            System.Buffer.BlockCopy(bytes, 0, content, pos, bytes.Length);
            pos += bytes.Length;

            bytes = Encoding.UTF8.GetBytes(textHeader);
            System.Buffer.BlockCopy(bytes, 0, content, pos, bytes.Length);
            pos += bytes.Length;

            System.Buffer.BlockCopy(_RawContent, bodyStart.Position, content, pos, textEnd - bodyStart);
            pos += textEnd - bodyStart;

            for (int i = 0; i < count; i++)
            {
                bytes = Encoding.UTF8.GetBytes(string.Format("\r\n--{0}\r\n", boundary));
                System.Buffer.BlockCopy(bytes, 0, content, pos, bytes.Length);
                pos += bytes.Length;

                MimeAttachment part = parts[i];
                bytes = Encoding.UTF8.GetBytes(part.Headers.ToString());
                System.Buffer.BlockCopy(bytes, 0, content, pos, bytes.Length);
                pos += bytes.Length;

                bytes = Encoding.UTF8.GetBytes("\r\n");
                System.Buffer.BlockCopy(bytes, 0, content, pos, bytes.Length);
                pos += bytes.Length;

                System.Buffer.BlockCopy(_RawContent, part.contentOffset, content, pos, part.contentLength);
                pos += part.contentLength;
            }

            bytes = Encoding.UTF8.GetBytes(string.Format("\r\n--{0}--\r\n", boundary));
            System.Buffer.BlockCopy(bytes, 0, content, pos, bytes.Length);
            pos += bytes.Length;

            // Every offset taken from the old buffer is now stale, so callers must parse again;
            // _GetContent does this by clearing _loaded. The temporary parts only carried offsets
            // into the old buffer and are dropped.
            _RawContent = content;
            parts.Clear();
            return true;
        }

        /// <summary>
        /// Parses an RFC 822 style date from a Date or Received value into local time. Fields that
        /// are not matched keep today's values. Any exception leaves bParsed false and returns
        /// whatever dt held at that moment, which starts as DateTime.Now. nTimeZoneOffset is added
        /// to, in minutes east of UTC, so callers pass 0.
        /// </summary>
        private DateTimeOffset _GetDateFromString(String strDate, ref int nTimeZoneOffset, ref bool bParsed)
        {
            DateTime dt = DateTime.Now;
            bParsed = false;

            ByteCursor index = (ByteCursor)strDate;

            // The formats are Unix format dates,
            // and are of the form:
            // ddd, dd MMM yy hh:mm:ss GMT 
            // ddd, dd MMM yyyy hh:mm:ss -xxxx
            // ddd, dd MMM yyyy hh:mm:ss -xxxx (XXX)
            // ddd, dd MMM yyyy hh:mm:ss
            // all hour, minute, and second values have leading zeros

            try
            {
                int day = dt.Day;
                int month = dt.Month;
                int year = dt.Year;
                int hour = dt.Hour;
                int min = dt.Minute;
                int sec = dt.Second;

                // Received values carry the date after their last semicolon, so parsing starts
                // there. A Date value has none and is used from its start.
                ByteCursor pos = index.FindLast(';');
                if (pos == null)
                {
                    pos = index.Clone();
                }
                else
                {
                    pos++;
                }

                ByteCursor dateIndex = pos.Clone();

                // Drops a leading weekday such as 'Tue,' when the value contains a comma.
                if ((pos = dateIndex.Find(',')) == null)
                {
                    pos = dateIndex.Clone();
                }
                else
                {
                    pos++;
                }

                while (pos.Current == ' ')
                {
                    pos++;
                }

                // Captures day, month name, year, hour, minute and second from the text after the
                // weekday. A failed match gives empty groups, and Int32.Parse then throws into the
                // catch, leaving bParsed false.
                GroupCollection groups = new Regex("([0-9]{1,2})[ \t-]+(Jan|Feb|Mar|Apr|May|Jun|Jul|Aug|Sep|Oct|Nov|Dec)[ \t-\r\n]+([0-9]{1,4})[ \t\r\n]+([0-9]{1,2})\\:([0-9]{1,2})\\:([0-9]{1,2})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).Match(pos.ToString()).Groups;

                int index2 = 1;
                string tempStr = "";
                tempStr = groups[index2].Value;
                index2++;

                day = Int32.Parse(tempStr);

                tempStr = groups[index2].Value;
                index2++;

                string[] mon = new string[12] { "Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul",
                    "Aug", "Sep", "Oct", "Nov", "Dec" };

                // Maps the month name to 1..12; the regex only accepts these twelve names,
                // ignoring case, and the comparison also ignores case.
                for (int i = 1; i <= 12; i++)
                {
                    if (String.Compare(mon[i - 1], tempStr, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        month = i;
                        break;
                    }
                }

                tempStr = groups[index2].Value;
                index2++;

                year = Int32.Parse(tempStr);

                // Two-digit years up to 90 are read as 20xx and the others as 19xx: '05' gives
                // 2005 and '99' gives 1999. A one-digit year is handled the same way.
                if (tempStr.Length <= 2)
                {
                    if (year <= 90)
                    {
                        year += 2000;
                    }
                    else
                    {
                        year += 1900;
                    }
                }

                tempStr = groups[index2].Value;
                index2++;
                hour = Int32.Parse(tempStr);

                tempStr = groups[index2].Value;
                index2++;
                min = Int32.Parse(tempStr);

                tempStr = groups[index2].Value;
                // nPos is the offset just past the seconds within the string taken from pos, so
                // adding it to pos lands on the zone text.
                int nPos = groups[index2].Index + groups[index2].Length;
                index2++;

                sec = Int32.Parse(tempStr);

                // The wall-clock time is first taken as UTC. The zone handling below shifts it to
                // real UTC and then converts it to local time.
                dt = new DateTime(year, month, day, hour, min, sec, DateTimeKind.Utc);

                pos += nPos;

                while (pos.Current == ' ')
                {
                    pos++;
                }

                bool toLocal = true;

                // A '+hhmm' zone is subtracted to reach UTC and added to the offset: '+0530' moves
                // dt back 5 h 30 min and adds 330 minutes. The minutes are read only when two more
                // characters remain.
                if (pos.Current == '+')
                {
                    pos++;
                    if (pos.Remaining >= 2)
                    {
                        tempStr = pos.GetString(2);
                        index2 = Int32.Parse(tempStr);
                        dt = dt.AddHours(-index2);
                        nTimeZoneOffset += (index2 * 60);
                        pos += 2;

                        if (pos.Remaining >= 2)
                        {
                            tempStr = pos.GetString(2);
                            index2 = Int32.Parse(tempStr);
                            dt = dt.AddMinutes(-index2);
                            nTimeZoneOffset += index2;
                        }
                    }
                }
                else if (pos.Current == '-')
                {
                    // A '-hhmm' zone works the other way: '-0700' moves dt forward 7 hours and
                    // subtracts 420 minutes from the offset.
                    pos++;
                    if (pos.Remaining >= 2)
                    {
                        tempStr = pos.GetString(2);
                        index2 = Int32.Parse(tempStr);
                        dt = dt.AddHours(index2);
                        nTimeZoneOffset -= (index2 * 60);
                        pos += 2;

                        if (pos.Remaining >= 2)
                        {
                            tempStr = pos.GetString(2);
                            index2 = Int32.Parse(tempStr);
                            dt = dt.AddMinutes(index2);
                            nTimeZoneOffset -= index2;
                        }
                    }
                }
                else if (ByteCursor.CompareIgnoreCase(pos, "CDT", "CDT".Length) == 0)
                {
                    // Central Daylight time?  This is not in the RFC!
                    dt = dt.AddHours(5);
                    // Named zones assign the offset instead of adding to it: -300 minutes is UTC
                    // minus five hours, and CST below uses -360.
                    nTimeZoneOffset = -300;
                }
                else if (ByteCursor.CompareIgnoreCase(pos, "CST", "CST".Length) == 0)
                {
                    // Central Standard time?  This is not in the RFC
                    dt = dt.AddHours(6);
                    nTimeZoneOffset = -360;
                }
                else if (ByteCursor.CompareIgnoreCase(pos, "GMT", "GMT".Length) != 0 &&
                    ByteCursor.CompareIgnoreCase(pos, "Z", "Z".Length) != 0)
                {
                    // Any other zone text, or none, leaves the value with DateTimeKind.Utc and
                    // skips the local conversion. GMT and Z fall through with toLocal still true,
                    // so they are converted.
                    toLocal = false;
                }

                if (toLocal)
                {
                    dt = dt.ToLocalTime();
                }

                bParsed = true;
            }
            catch (Exception)
            {
            }

            // The conversion to DateTimeOffset takes its offset from the DateTime kind: local
            // values get the machine's offset and UTC values get zero.
            return (DateTimeOffset)dt;
        }

        public string Version
        {
            get
            {
                return "5.2.0.7";
            }
        }

        /// <summary>
        /// Parses the Date header on every call. When parsing fails, the result comes from the
        /// current time as described in _GetDateFromString.
        /// </summary>
        public DateTimeOffset SentDate
        {
            get
            {
                string strDate = Headers.GetValueOfKey("Date");

                bool bResult = false;
                int timeZoneOffset = 0;
                return _GetDateFromString(strDate, ref timeZoneOffset, ref bResult);
            }
        }

        /// <summary>
        /// Minutes east of UTC written in the Date header, for example 330 for +0530 or -300 for
        /// CDT. It is 0 for GMT, Z, an unknown zone or a date that fails to parse before the zone
        /// is read.
        /// </summary>
        public int SentLocalTimeOffset
        {
            get
            {
                string strDate = Headers.GetValueOfKey("Date");

                bool result = false;
                int timeZoneOffset = 0;
                _GetDateFromString(strDate, ref timeZoneOffset, ref result);

                return timeZoneOffset;
            }
        }

        /// <summary>
        /// Uses the Received value that GetValueOfKey returns and falls back to SentDate when no
        /// date can be parsed from it.
        /// </summary>
        public DateTimeOffset ReceivedDate
        {
            get
            {
                string strDate = Headers.GetValueOfKey("Received");

                bool bResult = false;
                int timeZoneOffset = 0;
                DateTimeOffset received = _GetDateFromString(strDate, ref timeZoneOffset, ref bResult);

                if (bResult)
                {
                    return received;
                }

                return SentDate;
            }
        }

        /// <summary>
        /// Replaces a part with a new text/plain part built from the given text, then reloads so
        /// every offset is rebuilt. A removed attachment (index -1) is ignored. charset selects
        /// both the header parameter and the byte encoding; an empty charset writes no parameter
        /// and encodes as UTF-8, and an unknown one makes Encoding.GetEncoding throw before
        /// anything changes.
        /// </summary>
        public void _ReplaceAttachmentContent(MimeAttachment att, string newContent, string fileName, string charset)
        {
            if (att.index == -1)
            {
                return;
            }

            ByteCursor startIndex = (ByteCursor)_RawContent;
            ByteCursor contentStart = startIndex + att.contentOffset;
            // A part's data starts at its boundary line, as _parseGeneralMime stores it, so a
            // first line starting with '--' is kept in front of the new headers; otherwise nothing
            // before the headers is kept.
            ByteCursor nextLine = contentStart.NextLine();

            string prefix = "";
            if (nextLine != null)
            {
                prefix = contentStart.GetString(nextLine - contentStart);
                if (string.Compare(prefix, 0, "--", 0, "--".Length, StringComparison.Ordinal) != 0)
                {
                    prefix = "";
                }
            }

            string strBuild = prefix;

            strBuild += "Content-Type: text/plain";
            if (charset.Length > 0)
            {
                strBuild += ";\r\n\tcharset=\"";
                strBuild += charset;
                strBuild += "\"";
            }

            strBuild += "\r\n";
            // An empty fileName makes the part inline; otherwise it becomes an attachment with
            // that file name, written as given without header encoding.
            if (fileName.Length == 0)
            {
                strBuild += "Content-Disposition: inline\r\n\r\n";
            }
            else
            {
                strBuild += "Content-Disposition: attachment;\r\n\tfilename=\"";
                strBuild += fileName;
                strBuild += "\"\r\n\r\n";
            }

            strBuild += newContent;
            strBuild += "\r\n";

            Encoding encode = Encoding.UTF8;
            if (charset.Length > 0)
            {
                encode = Encoding.GetEncoding(charset);
            }

            byte[] bytes = encode.GetBytes(strBuild);

            // The new size is the old size minus the part plus the new bytes. The part is cut out,
            // the new bytes go into its place, and the tail after the part follows unchanged.
            byte[] replacedContent = new byte[_RawContent.Length - att.contentLength + bytes.Length];
            System.Buffer.BlockCopy(_RawContent, 0, replacedContent, 0, att.contentOffset);

            Int32 nSrc = att.contentOffset + att.contentLength;
            Int32 nDest = att.contentOffset;

            System.Buffer.BlockCopy(bytes, 0, replacedContent, nDest, bytes.Length);
            nDest += bytes.Length;

            System.Buffer.BlockCopy(_RawContent, nSrc, replacedContent,
                    nDest, _RawContent.Length - nSrc);

            // Load keeps the new array and clears all parsed state; the attachment object passed
            // in keeps its old offsets and is not in the rebuilt attachment list.
            Load(replacedContent);
        }

        /// <summary>
        /// Replaces only the data of a part and keeps its boundary line and headers as they are.
        /// The new bytes are base64 encoded when the part's Content-Transfer-Encoding is base64;
        /// with any other encoding they are written unchanged. Returns without change for a removed
        /// attachment or for a part with no body start.
        /// </summary>
        public void _ReplaceAttachmentContent(MimeAttachment att, [ReadOnlyArray()] byte[] newContent)
        {
            if (att.index == -1)
            {
                return;
            }

            ByteCursor startIndex = (ByteCursor)_RawContent;
            ByteCursor partStart = startIndex + att.contentOffset;
            ByteCursor bodyStart = partStart.FindBodyStart();

            if (bodyStart == null)
            {
                return;
            }

            // strPart holds the bytes from the part start to the body start: boundary line,
            // headers and blank line.
            byte[] strPart = new byte[bodyStart - partStart];
            System.Buffer.BlockCopy(_RawContent, att.contentOffset, strPart, 0, strPart.Length);

            byte[] bodyContent = null;
            if (string.Compare(att.Headers.GetValueOfKey("Content-Transfer-Encoding").Trim(), 0, "base64", 0, "base64".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                bodyContent = IdGenerator.EncodeBase64(newContent, IdGenerator.Base64LineLength, IdGenerator.DefaultLineBreak);
            }
            else
            {
                bodyContent = newContent;
            }

            // The two extra bytes hold the CRLF written after the data, so the next boundary still
            // starts on its own line. Example: a 1000-byte message with a 300-byte part, 120
            // header bytes and 200 encoded bytes becomes 1000 - 300 + 200 + 120 + 2 = 1022 bytes.
            byte[] replacedContent = new byte[_RawContent.Length - att.contentLength + bodyContent.Length + strPart.Length + 2];
            System.Buffer.BlockCopy(_RawContent, 0, replacedContent, 0, att.contentOffset);

            Int32 nSrc = att.contentOffset + att.contentLength;
            Int32 nDest = att.contentOffset;

            System.Buffer.BlockCopy(strPart, 0, replacedContent, nDest, strPart.Length);
            nDest += strPart.Length;

            System.Buffer.BlockCopy(bodyContent, 0, replacedContent, nDest, bodyContent.Length);
            nDest += bodyContent.Length;
            replacedContent[nDest] = (byte)'\r'; nDest++;
            replacedContent[nDest] = (byte)'\n'; nDest++;

            System.Buffer.BlockCopy(_RawContent, nSrc, replacedContent,
                    nDest, _RawContent.Length - nSrc);

            Load(replacedContent);
        }

        /// <summary>
        /// Deletes an attachment from the raw bytes. A part with a nonzero offset is cut out in
        /// place and the other attachments are patched, without a reparse. Offset zero means the
        /// part starts at the buffer start, so the message itself is the single part: its body and
        /// MIME headers are removed and the message is reloaded.
        /// </summary>
        public void RemoveAttachment(MimeAttachment att)
        {
            if (att.index == -1)
            {
                return;
            }

            byte[] tmpContent = null;

            if (att.contentOffset > 0)
            {
                // Cut the attachment part out of the raw content.
                tmpContent = _removeBytes(_RawContent, att.contentOffset, att.contentLength);

                // Every attachment is pointed at the new buffer. Those after the removed part move
                // back by its length, and those with a higher index move down by one. Example:
                // removing a 500-byte part at offset 2000 moves a part at offset 3000 to 2500.
                Int32 toRemoveAllocatedIndex = -1;
                for (Int32 j = 0; j < _attachments.Count; j++)
                {
                    MimeAttachment tempAtt = _attachments[j];
                    if (tempAtt.contentOffset == att.contentOffset)
                    {
                        toRemoveAllocatedIndex = j;
                    }

                    tempAtt.rawData = tmpContent;

                    if (tempAtt.contentOffset > att.contentOffset)
                    {
                        tempAtt.contentOffset -= att.contentLength;
                    }

                    if (tempAtt.index > att.index)
                    {
                        tempAtt.index--;
                    }
                }

                // Marking att with -1 makes later replace and remove calls ignore it. Headers and
                // bodies already parsed are kept, because no Load happens on this path.
                if (toRemoveAllocatedIndex != -1)
                {
                    _attachments.RemoveAt(toRemoveAllocatedIndex);
                }

                att.index = -1;
                _RawContent = tmpContent;
                return;
            }

            // The whole message is the attachment: drop the body and its MIME headers.
            ByteCursor headerEnd = ((ByteCursor)_RawContent).FindHeaderEnd();
            // Drops everything from the header end on, which is the whole body.
            if (headerEnd != null)
            {
                tmpContent = _removeBytes(_RawContent, headerEnd.Position, headerEnd.Remaining);
            }

            string tempKey = "";
            int ppos = 0, ppos2 = 0;

            string[] removeKeys = new String[] { "Content-ID", "Content-Type", "Content-Transfer-Encoding" };

            // Then removes each of the three MIME headers that is present, so the reloaded message
            // no longer describes the removed content.
            for (int i = 0; i < removeKeys.Length; i++)
            {
                if (IdGenerator.FindHeader((ByteCursor)tmpContent, removeKeys[i], ref tempKey, ref ppos, ref ppos2))
                {
                    tmpContent = _removeBytes(tmpContent, ppos, ppos2 - ppos);
                }
            }

            att.index = -1;
            Load(tmpContent);
        }

        /// <summary>
        /// Returns source without the count bytes at offset. Edge cases: a count of 0, or an offset
        /// at or past the end, returns source itself; a count of at least the length returns an
        /// empty array; a negative offset is treated as 0. Example: with 10 bytes, offset 3 and
        /// count 4, bytes 0-2 and 7-9 are kept, giving 6 bytes.
        /// </summary>
        private byte[] _removeBytes(byte[] source, Int32 offset, Int32 count)
        {
            if (count == 0)
            {
                return source;
            }

            if (count >= source.Length)
            {
                return new byte[0];
            }

            if (offset <= 0)
            {
                offset = 0;
            }

            if (offset >= source.Length)
            {
                return source;
            }

            byte[] newBytes = new byte[source.Length - count];

            if (offset > 0)
            {
                System.Buffer.BlockCopy(source, 0, newBytes, 0, offset);
            }

            if (offset + count < source.Length)
            {
                System.Buffer.BlockCopy(source, offset + count, newBytes, offset, source.Length - (offset + count));
            }

            return newBytes;
        }

        /// <summary>
        /// Returns the field itself, so the bytes can differ from edits made through Headers until
        /// UpdateHeader or Update writes them back.
        /// </summary>
        public byte[] Content
        {
            get
            {
                return _RawContent;
            }
        }

        /// <summary>
        /// fileName must be a full path with a slash or backslash before the file name, and its
        /// folder must exist. With overwrite false, an existing file makes CreateFileAsync fail
        /// with CreationCollisionOption.FailIfExists.
        /// </summary>
        public IAsyncAction SaveAsAsync(String fileName, bool overwrite)
        {
            return AsyncInfo.Run(cancellationToken => _SaveAs(fileName, overwrite));
        }

        private async Task _SaveAs(string fileName, bool overwrite)
        {
            int pos = fileName.LastIndexOfAny("\\/".ToCharArray());
            string folderPath = fileName.Substring(0, pos);
            string name = fileName.Substring(pos + 1);

            StorageFolder folder = await StorageFolder.GetFolderFromPathAsync(folderPath);
            StorageFile file = await folder.CreateFileAsync(name, overwrite ? CreationCollisionOption.ReplaceExisting : CreationCollisionOption.FailIfExists);
            Stream outStream = await file.OpenStreamForWriteAsync();

            // Writes the current raw bytes, so header edits appear in the file only after
            // UpdateHeader or Update.
            byte[] buffer = Content;

            // Write to the file.
            outStream.Write(buffer, 0, buffer.Length);
            outStream.Dispose();
        }

        /// <summary>
        /// Decoded during the header parse. It includes the trial notice when the license did not
        /// validate.
        /// </summary>
        public String Subject
        {
            get
            {
                _parseHead(true);
                return _subject;
            }
        }

        /// <summary>
        /// Built once per load from the From header; the display name is decoded from encoded-words
        /// with no default charset.
        /// </summary>
        public MailAddress From
        {
            get
            {
                _parseHead(true);

                if (_sender == null)
                {
                    _sender = new MailAddress(Headers.GetValueOfKey("From"));

                    String name = "";
                    String charSet = "";
                    _sender.Name = IdGenerator.DecodeHeaderText((ByteCursor)_sender.Name, "", ref name, ref charSet);
                }

                return _sender;
            }
        }

        /// <summary>
        /// Reads only the first character of X-Priority: 0 to 2 give High, 4 to 9 give Low, and 3,
        /// an empty header or a non-digit give Normal. Example: '2 (High)' gives High.
        /// </summary>
        public MailPriority Priority
        {
            get
            {
                _parseHead(true);

                int iPriority = 3;
                try
                {
                    String strPriority = _headers.GetValueOfKey("X-Priority").Trim();

                    if (strPriority.Length == 0)
                    {
                        return MailPriority.Normal;
                    }

                    iPriority = Int32.Parse(strPriority.Substring(0, 1));
                }
                catch (Exception)
                {
                }

                if (iPriority < 3)
                {
                    return MailPriority.High;
                }
                else if (iPriority > 3)
                {
                    return MailPriority.Low;
                }
                else
                {
                    return MailPriority.Normal;
                }
            }
        }

        /// <summary>
        /// When no text part exists, this is made from the HTML body by stripping tags.
        /// </summary>
        public String TextBody
        {
            get
            {
                _GetContent();
                return _textBody;
            }
        }

        /// <summary>
        /// When only a text part exists, this is the text with '&lt;' and '&gt;' escaped and
        /// '&lt;br&gt;' added after each newline.
        /// </summary>
        public String HtmlBody
        {
            get
            {
                _GetContent();
                return _htmlBody;
            }
        }

        /// <summary>
        /// Cached once per load. When Reply-To has no address, the result of From.Copy() is used
        /// instead.
        /// </summary>
        public MailAddress ReplyTo
        {
            get
            {
                if (_replyto == null)
                {
                    // The "Reply-To:" field may only appear once and only one address is allowed.
                    _replyto = new MailAddress(Headers.GetValueOfKey("Reply-To"));

                    if (_replyto.Address.Length > 0)
                    {
                        String name = "", charSet = "";
                        _replyto.Name = IdGenerator.DecodeHeaderText((ByteCursor)_replyto.Name, "", ref name, ref charSet);
                    }
                    else
                    {
                        _replyto = From.Copy();
                    }
                }

                return _replyto;
            }
        }

        /// <summary>
        /// Leaf parts that were not taken as a body, in tree order, each indexed from 0 and
        /// pointing into the raw buffer.
        /// </summary>
        public AttachmentCollection Attachments
        {
            get { _GetContent(); return _attachments; }
        }

        /// <summary>
        /// Splits a reply's HTML where the quoted original starts: at the first BLOCKQUOTE tag, or
        /// at a block of four to seven header-like lines (text containing ':') followed by a line
        /// without one. bPlainBody false returns the part before the split and true the part from
        /// it. Without a split point these are the whole HTML and an empty string.
        /// </summary>
        public string GuessOriginalHtml(bool bPlainBody)
        {
            string htmlText = HtmlBody;

            int ppos = 0;
            int nStart = 0;
            int tempPos = 0;
            string strTag = "";
            int currentLinePos = -1;
            string lastLine = "";
            int count = 0;

            // nStart is used as the token's start and tempPos as the position after it; tempPos
            // becomes ppos for the next call.
            for (; IdGenerator.NextHtmlToken(htmlText, ppos, ref nStart, ref tempPos, ref strTag); ppos = tempPos)
            {
                if (string.Compare(strTag, 0, "<BLOCKQUOTE", 0, "<BLOCKQUOTE".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // The quote begins at the BLOCKQUOTE tag itself.
                    currentLinePos = nStart;
                    break;
                }

                // the </script> tag content is text, but not display
                if (string.Compare(strTag, 0, "</style", 0, "</style".Length, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare(strTag, 0, "</script", 0, "</script".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Script and style content is not displayed, so line tracking restarts after
                    // their closing tags.
                    lastLine = "";
                    count = 0;
                    currentLinePos = tempPos;
                }
                // another occur of new line
                else if (string.Compare(strTag, 0, "<br", 0, "<br".Length, StringComparison.OrdinalIgnoreCase) == 0
                    || string.Compare(strTag, 0, "</div", 0, "</div".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // A line break ends the current line. Lines containing ':' are counted, and a
                    // line without one ends the run; a run of 4 to 7 stops the scan with
                    // currentLinePos at the run's start. Example: 'From:', 'Sent:', 'To:' and
                    // 'Subject:' lines followed by 'Hi' give a count of 4, and the split comes
                    // before 'From:'.
                    if (lastLine.IndexOf(":") != -1)
                    {
                        count++;
                    }
                    else
                    {
                        if (count >= 4 && count <= 7)
                        {
                            break;
                        }

                        count = 0;
                        currentLinePos = -1;

                        // An empty line marks the place right after this break as the start of a
                        // possible run.
                        if (lastLine.Length == 0)
                        {
                            currentLinePos = tempPos;
                        }
                    }

                    lastLine = "";
                }
                else if (string.Compare(strTag, 0, "<", 0, "<".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    // Text tokens build up the visible text of the current line.
                    lastLine += strTag;
                }
                else if (string.Compare(strTag, 0, "<div", 0, "<div".Length, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare(strTag, 0, "<p", 0, "<p".Length, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare(strTag, 0, "<o:p", 0, "<o:p".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // A block-level opening tag marks the start of a possible run unless one is
                    // already pending.
                    if (currentLinePos == -1)
                    {
                        currentLinePos = nStart;
                    }
                }

                // Stops at the last character so that no token is requested past the end.
                if (tempPos >= htmlText.Length - 1)
                {
                    break;
                }
            }

            string retHtml = htmlText, remainHtml = "";
            if (currentLinePos != -1)
            {
                retHtml = htmlText.Substring(0, currentLinePos);
                remainHtml = htmlText.Substring(currentLinePos);
            }

            if (!bPlainBody)
            {
                return retHtml;
            }

            return remainHtml;
        }

        /// <summary>
        /// Text version of the same split. Lines containing ':' are counted, lineIndex marks where
        /// a run started, and a line without ':' after a run of 4 to 7 stops the scan. bPlainBody
        /// picks the part from the split (true) or the part before it (false).
        /// </summary>
        public String GuessOriginalText(bool bPlainBody)
        {
            string textBody = TextBody;

            int pos = -1;
            int linePos = 0;
            int nCount = 0;
            int lineIndex = -1;

            // check for header lines in the message to split
            while ((pos = textBody.IndexOf('\n', linePos)) != -1)
            {
                pos++;
                String line = textBody.Substring(linePos, pos - linePos);
                int currentLinePos = linePos;
                linePos = pos;

                // The loop ends when the next line would start at or past the last character, so
                // the final line is not examined.
                if (linePos >= textBody.Length - 1)
                {
                    break;
                }

                if (line.IndexOf(':') != -1)
                {
                    if (nCount == 0)
                    {
                        // Only the first colon line of a run records where the run starts.
                        lineIndex = currentLinePos;
                    }

                    nCount++;
                }
                else
                {
                    if (nCount >= 4 && nCount <= 7)
                    {
                        break;
                    }

                    nCount = 0;
                    lineIndex = -1;
                }
            }

            String retStr = textBody, tempStr = "";
            if (lineIndex != -1)
            {
                retStr = textBody.Substring(0, lineIndex);
                tempStr = textBody.Substring(lineIndex);
            }

            if (!bPlainBody)
            {
                return retStr;
            }

            return tempStr;
        }

        /// <summary>
        /// Clears all cached parse results and keeps the array as given, without copying it.
        /// Nothing is parsed here; the next header or body access parses on demand.
        /// </summary>
        public void Load([ReadOnlyArray()] byte[] bytes)
        {
            _sender = null;
            _replyto = null;
            _attachments.Clear();
            _headers.Clear();
            _toList.Clear();
            _ccList.Clear();
            _bccList.Clear();
            _subject = "";
            _textBody = "";
            _htmlBody = "";
            _ContentSource = "";
            _isFullContent = true;
            _loaded = false;
            _contentParsed = false;
            _guessedCharset = "";
            _charset = "utf-8";
            // _defaultCharSet equals _charset after a load, so _GetContent can detect a later
            // change of _charset by a body part.
            _defaultCharSet = _charset;

            // The mail is parsed later on first access.
            _RawContent = bytes;
            _verifyLicense();
        }

        /// <summary>
        /// Static wrapper; each call uses a new TNEF reader, and bDecodeContent is passed through.
        /// </summary>
        public static MimeAttachment[] ParseTNEF([In] [ReadOnlyArray()] byte[] bytes, [In] bool bDecodeContent)
        {
            TnefMessageReader tnefPart = new TnefMessageReader();
            return tnefPart.ExtractMessageParts(bytes, bDecodeContent);
        }

        /// <summary>
        /// Static wrapper that converts RTF bytes to HTML with a new converter per call.
        /// </summary>
        public static String RTFToHTML([In] [ReadOnlyArray()] byte[] bytes)
        {
            RtfConverter rt = new RtfConverter();
            return rt.ConvertToHtml(bytes);
        }

        /// <summary>
        /// Builds the ATTENDEE text for calendar data converted from TNEF. Meeting responses,
        /// recognised by two message-class prefixes, give one line with the sender as attendee and
        /// a PARTSTAT chosen by the exact class name. Every other class makes each To, Cc and Bcc
        /// recipient a required participant needing action, and each line is passed through
        /// TnefReader.EscapeIcsText.
        /// </summary>
        private string _getVCSAttendee(string strCalendar)
        {
            string vcsAttendee = "";
            Int32 i;

            if (string.Compare(strCalendar, 0, "IPM.Microsoft Schedule.MtgResp", 0, "IPM.Microsoft Schedule.MtgResp".Length, StringComparison.OrdinalIgnoreCase) == 0 ||
                string.Compare(strCalendar, 0, "IPM.Schedule.Meeting.Resp.", 0, "IPM.Schedule.Meeting.Resp.".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                string name = From.Name;
                string adr = From.Address;
                // A missing display name is replaced by the address in the CN parameter; the
                // recipient loops below do the same.
                if (name.Length == 0)
                {
                    name = adr;
                }

                // Any response class other than the exact tentative and negative names counts as
                // accepted.
                string partStat = "ACCEPTED";
                if (string.Compare(strCalendar, "IPM.Schedule.Meeting.Resp.Tent", StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare(strCalendar, "IPM.Microsoft Schedule.MtgRespA", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    partStat = "TENTATIVE";
                }
                else if (string.Compare(strCalendar, "IPM.Schedule.Meeting.Resp.Neg", StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare(strCalendar, "IPM.Microsoft Schedule.MtgRespN", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    partStat = "DECLINED";
                }

                vcsAttendee = String.Format("ATTENDEE;PARTSTAT={0};CN={1}:MAILTO:{2}", partStat, name, adr);
                return vcsAttendee;
            }

            int toSize = To.Length;
            for (i = 0; i < toSize; i++)
            {
                string _name = To[i].Name;
                string adr1 = To[i].Address;
                if (_name.Length == 0)
                {
                    _name = adr1;
                }

                String strAttendee = String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", _name, adr1);

                vcsAttendee += TnefReader.EscapeIcsText(strAttendee);
            }

            int ccSize = Cc.Length;
            for (i = 0; i < ccSize; i++)
            {
                string _name1 = Cc[i].Name;
                string adr1 = Cc[i].Address;
                if (_name1.Length == 0)
                {
                    _name1 = adr1;
                }

                String strAttendee = String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", _name1, adr1);

                vcsAttendee += TnefReader.EscapeIcsText(strAttendee);
            }

            int bccSize = Bcc.Length;
            for (i = 0; i < bccSize; i++)
            {
                string _name1 = Bcc[i].Name;
                string adr1 = Bcc[i].Address;
                if (_name1.Length == 0)
                {
                    _name1 = adr1;
                }

                String strAttendee = String.Format("ATTENDEE;ROLE=REQ-PARTICIPANT;PARTSTAT=NEEDS-ACTION;RSVP=TRUE;CN={0}:MAILTO:{1}", _name1, adr1);

                vcsAttendee += TnefReader.EscapeIcsText(strAttendee);
            }

            return vcsAttendee;
        }

        /// <summary>
        /// Returns an ORGANIZER line naming the sender, except when the calendar method is 'reply'
        /// (ignoring case), which gives an empty string.
        /// </summary>
        private string _getVCSOrganizer(string s)
        {
            if (string.Compare(s, "reply", StringComparison.OrdinalIgnoreCase) != 0)
            {
                string name = From.Name;
                string address = From.Address;

                if (name.Length == 0)
                {
                    name = address;
                }

                return String.Format("ORGANIZER;CN={0}:MAILTO:{1}", name, address);
            }

            return "";
        }

        /// <summary>
        /// Serializes the parsed message into new MIME bytes: From, To, Cc, Bcc, Subject, Date and
        /// MIME-Version, followed by the body nested as needed. Only these headers are written, so
        /// any other header of the loaded message is lost when Update reloads the result. Text and
        /// HTML are both written, each as base64 encoded UTF-8 inside multipart/alternative.
        /// </summary>
        private byte[] _OutputAsTextHtml()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("From: ");
            sb.Append(From.ToEncodedString(EncodingOption.EncodingAuto, "utf-8"));
            sb.Append("\r\n");

            int count = _toList.Count;
            string listStr = "";

            // Addresses are joined with a comma and a folded line, and the Trim below removes the
            // trailing separator.
            for (int i = 0; i < count; i++)
            {
                listStr += _toList[i].ToEncodedString(EncodingOption.EncodingAuto, "utf-8");
                listStr += ",\r\n\t";
            }
            listStr = listStr.Trim(",\r\n\t".ToCharArray());

            if (listStr.Length > 0)
            {
                sb.Append("To: ");
                sb.Append(listStr);
                sb.Append("\r\n");
            }

            count = _ccList.Count;
            listStr = "";
            for (int i = 0; i < count; i++)
            {
                listStr += _ccList[i].ToEncodedString(EncodingOption.EncodingAuto, "utf-8");
                listStr += ",\r\n\t";
            }

            listStr = listStr.Trim(",\r\n\t".ToCharArray());

            if (listStr.Length > 0)
            {
                sb.Append("Cc: ");
                sb.Append(listStr);
                sb.Append("\r\n");
            }

            count = _bccList.Count;
            listStr = "";
            for (int i = 0; i < count; i++)
            {
                listStr += _bccList[i].ToEncodedString(EncodingOption.EncodingAuto, "utf-8");
                listStr += ",\r\n\t";
            }

            listStr = listStr.Trim(",\r\n\t ".ToCharArray());

            if (listStr.Length > 0)
            {
                sb.Append("Bcc: ");
                sb.Append(listStr);
                sb.Append("\r\n");
            }

            sb.Append("Subject: ");
            // The subject is encoded again from the decoded text with EncodingAuto and utf-8.
            String subject = IdGenerator.EncodeHeaderText(_subject, "utf-8", EncodingOption.EncodingAuto);
            subject = subject.Trim(" \r\n\t".ToCharArray());
            sb.Append(subject);
            sb.Append("\r\n");

            DateTimeOffset datetime = SentDate;
            sb.Append("Date: ");
            System.Globalization.CultureInfo enUS = new System.Globalization.CultureInfo("en-US");
            // The 'zzz' format gives an offset such as '+05:30'; removing the character three
            // places from the end deletes the colon and gives the RFC 822 form '+0530'.
            String strDate = datetime.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", enUS);

            strDate = strDate.Remove(strDate.Length - 3, 1);
            sb.Append(strDate);
            sb.Append("\r\n");

            sb.Append("MIME-Version: 1.0\r\n");

            // The body content might be empty, but HTML or Text must be set.
            string htmlBody = HtmlBody;
            string textBody = TextBody;
            bool bInline = false, bAttach = false;
            AttachmentCollection atts = new AttachmentCollection();

            // Attachments with a Content-ID count as inline and go into multipart/related; all
            // others go into multipart/mixed.
            for (int i = 0; i < _attachments.Count; i++)
            {
                MimeAttachment att = _attachments[i];
                if (att.ContentID.Length > 0)
                {
                    bInline = true;
                }
                else
                {
                    bAttach = true;
                }

                atts.Add(att);
            }

            // A missing body is made from the other one, as in _GetContent, and an empty result
            // becomes a bare CRLF so each alternative part has content.
            if (htmlBody.Length == 0 && textBody.Length > 0)
            {
                htmlBody = textBody.Replace(">", "&gt;");
                htmlBody = htmlBody.Replace("<", "&lt;");
                htmlBody = htmlBody.Replace("\n", "\n<br>");
            }
            else if (htmlBody.Length == 0)
            {
                htmlBody = "\r\n";
            }

            if (textBody.Length == 0)
            {
                textBody = _convertHtmlToText(htmlBody);
            }

            if (textBody.Length == 0)
            {
                textBody = "\r\n";
            }

            // set base64 encoding
            byte[] textBytes = IdGenerator.EncodeBase64(
                Encoding.UTF8.GetBytes(textBody),
                IdGenerator.Base64LineLength, "\r\n");
            byte[] htmlBytes = IdGenerator.EncodeBase64(
                Encoding.UTF8.GetBytes(htmlBody),
                IdGenerator.Base64LineLength, "\r\n");

            // Now start constructing the alternative body.
            String boundary_1st = Guid.NewGuid().ToString();
            // Each nesting level gets a fresh GUID boundary, so the three levels do not share one.
            StringBuilder altBody = new StringBuilder();

            altBody.Append("Content-Type: multipart/alternative;\r\n\tboundary=\"");
            altBody.Append(boundary_1st);
            altBody.Append("\"\r\n\r\n");

            altBody.Append("--");
            altBody.Append(boundary_1st);
            altBody.Append("\r\n");
            altBody.Append("Content-Type: text/plain; charset=\"utf-8\"\r\n");
            altBody.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            altBody.Append(Encoding.UTF8.GetString(textBytes, 0, textBytes.Length));
            altBody.Append("\r\n");

            altBody.Append("--");
            altBody.Append(boundary_1st);
            altBody.Append("\r\n");
            altBody.Append("Content-Type: text/html; charset=\"utf-8\"\r\n");
            altBody.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            altBody.Append(Encoding.UTF8.GetString(htmlBytes, 0, htmlBytes.Length));
            altBody.Append("\r\n");

            altBody.Append("--");
            altBody.Append(boundary_1st);
            altBody.Append("--\r\n");

            StringBuilder bodypart = new StringBuilder();

            // now we check if the inline attachment is included
            if (bInline)
            {
                // multipart/related wraps the alternative block first, then each inline attachment
                // as its own part.
                boundary_1st = Guid.NewGuid().ToString();

                bodypart.Append("Content-Type: multipart/related;\r\n\tboundary=\"");
                bodypart.Append(boundary_1st);
                bodypart.Append("\"\r\n\r\n");

                bodypart.Append("--");
                bodypart.Append(boundary_1st);
                bodypart.Append("\r\n");

                bodypart.Append(altBody);

                count = atts.Count;
                for (int i = 0; i < count; i++)
                {
                    MimeAttachment att = atts[i];
                    if (att.ContentID.Length == 0)
                    {
                        continue;
                    }

                    bodypart.Append("--");
                    bodypart.Append(boundary_1st);
                    bodypart.Append("\r\n");

                    bodypart.Append(att.ToBase64EncodedContent());
                    bodypart.Append("\r\n");
                }

                bodypart.Append("--");
                bodypart.Append(boundary_1st);

                bodypart.Append("--\r\n");
            }
            else
            {
                bodypart = altBody;
            }

            // now we check if attachment is included
            StringBuilder _strActualBuilder = new StringBuilder();
            // multipart/mixed wraps the previous block, then each non-inline attachment. A TNEF
            // attachment is expanded by _OutputAsMime into an embedded message instead of being
            // copied.
            if (bAttach)
            {
                boundary_1st = Guid.NewGuid().ToString();

                _strActualBuilder.Append("Content-Type: multipart/mixed;\r\n\tboundary=\"");
                _strActualBuilder.Append(boundary_1st);
                _strActualBuilder.Append("\"\r\n\r\n");

                _strActualBuilder.Append("--");
                _strActualBuilder.Append(boundary_1st);
                _strActualBuilder.Append("\r\n");

                _strActualBuilder.Append(bodypart);

                count = atts.Count;
                for (int i = 0; i < count; i++)
                {
                    MimeAttachment att = atts[i];
                    if (att.ContentID.Length > 0) continue;

                    if (String.Compare(att.ContentType, "application/ms-tnef", StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        _strActualBuilder.Append("--");
                        _strActualBuilder.Append(boundary_1st);
                        _strActualBuilder.Append("\r\n");

                        _strActualBuilder.Append(att.ToBase64EncodedContent());
                        _strActualBuilder.Append("\r\n");
                    }
                    else
                    {
                        // asAttachment and includeHeaders are both true, so the inner message
                        // brings its own headers and the message/rfc822 part headers.
                        byte[] content = _OutputAsMime(att.Content, true, true);

                        _strActualBuilder.Append("--");
                        _strActualBuilder.Append(boundary_1st);
                        _strActualBuilder.Append("\r\n");

                        _strActualBuilder.Append(Encoding.UTF8.GetString(content, 0, content.Length));
                        _strActualBuilder.Append("\r\n");
                    }
                }

                _strActualBuilder.Append("--");
                _strActualBuilder.Append(boundary_1st);

                _strActualBuilder.Append("--\r\n");
            }
            else
            {
                _strActualBuilder = bodypart;
            }

            sb.Append(_strActualBuilder);

            return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
        }

        /// <summary>
        /// Converts TNEF bytes into a MIME message. The TNEF reader supplies parts, recipients, a
        /// message class and calendar data, and the attendee and organizer lines are assigned
        /// before ComposeCalendarData runs. includeHeaders false returns only the body structure,
        /// starting with its Content-Type line. asAttachment true wraps the result as a
        /// message/rfc822 part named after tnef.senderAddress plus '.eml', or 'unknown.eml'.
        /// </summary>
        private byte[] _OutputAsMime([ReadOnlyArray()] byte[] content, bool asAttachment, bool includeHeaders)
        {
            TnefMessageReader tnef = new TnefMessageReader();

            MimeAttachment[] atts = tnef.ExtractMessageParts(content, true);

            tnef.attendeeLines = _getVCSAttendee(tnef.messageClass);
            tnef.organizerLine = _getVCSOrganizer(tnef.GetIcsMethod());
            tnef.ComposeCalendarData();

            StringBuilder sb = new StringBuilder();

            sb.Append("From: ");
            // From is built from the organizer name and address of the TNEF data, not from the
            // outer message.
            sb.Append(new MailAddress(tnef.organizerName, tnef.organizerAddress).ToEncodedString(EncodingOption.EncodingAuto, "utf-8"));
            sb.Append("\r\n");

            int count = tnef.toRecipients.Count;
            string listStr = "";

            for (int i = 0; i < count; i++)
            {
                listStr += tnef.toRecipients[i].ToEncodedString(EncodingOption.EncodingAuto, "utf-8");
                listStr += ",\r\n\t";
            }
            listStr = listStr.Trim(",\r\n\t".ToCharArray());

            if (listStr.Length > 0)
            {
                sb.Append("To: ");
                sb.Append(listStr);
                sb.Append("\r\n");
            }

            count = tnef.ccRecipients.Count;
            listStr = "";
            for (int i = 0; i < count; i++)
            {
                listStr += tnef.ccRecipients[i].ToEncodedString(EncodingOption.EncodingAuto, "utf-8");
                listStr += ",\r\n\t";
            }

            listStr = listStr.Trim(",\r\n\t".ToCharArray());

            if (listStr.Length > 0)
            {
                sb.Append("Cc: ");
                sb.Append(listStr);
                sb.Append("\r\n");
            }

            count = tnef.bccRecipients.Count;
            listStr = "";
            for (int i = 0; i < count; i++)
            {
                listStr += tnef.bccRecipients[i].ToEncodedString(EncodingOption.EncodingAuto, "utf-8");
                listStr += ",\r\n\t";
            }

            listStr = listStr.Trim(",\r\n\t ".ToCharArray());

            if (listStr.Length > 0)
            {
                sb.Append("Bcc: ");
                sb.Append(listStr);
                sb.Append("\r\n");
            }

            sb.Append("Subject: ");
            String subject = IdGenerator.EncodeHeaderText(tnef.senderAddress, "utf-8", EncodingOption.EncodingAuto);
            subject = subject.Trim(" \r\n\t".ToCharArray());
            sb.Append(subject);
            sb.Append("\r\n");

            if (tnef.subject.Length > 0)
            {
                sb.Append("Message-ID: <");
                sb.Append(tnef.subject);
                sb.Append(">\r\n");
            }

            // The Date header uses the recurrence end, else the recurrence start, else the current
            // time; a year of zero marks an unset value. The new DateTime has no kind, so
            // ToLocalTime treats the stored fields as UTC.
            DateTime dt = DateTime.Now;
            if (tnef.RecurrenceEnd.Year != 0)
            {
                dt = new DateTime(
                    (int)tnef.RecurrenceEnd.Year, (int)tnef.RecurrenceEnd.Month,
                    (int)tnef.RecurrenceEnd.Day, (int)tnef.RecurrenceEnd.Hour,
                    (int)tnef.RecurrenceEnd.Minute, (int)tnef.RecurrenceEnd.Second).ToLocalTime();
            }
            else if (tnef.RecurrenceStart.Year != 0)
            {
                dt = new DateTime(
                    (int)tnef.RecurrenceStart.Year, (int)tnef.RecurrenceStart.Month,
                    (int)tnef.RecurrenceStart.Day, (int)tnef.RecurrenceStart.Hour,
                    (int)tnef.RecurrenceStart.Minute, (int)tnef.RecurrenceStart.Second).ToLocalTime();
            }

            sb.Append("Date: ");
            System.Globalization.CultureInfo enUS = new System.Globalization.CultureInfo("en-US");
            String strDate = dt.ToString("ddd, dd MMM yyyy HH:mm:ss zzz", enUS);

            // Removes the colon from the 'zzz' offset, as in _OutputAsTextHtml.
            strDate = strDate.Remove(strDate.Length - 3, 1);
            sb.Append(strDate);
            sb.Append("\r\n");

            sb.Append("MIME-Version: 1.0\r\n");

            // The body content might be empty, but HTML or Text must be set.
            string htmlBody = "";
            string textBody = "";
            bool hasInline = false, hasAttach = false;

            AttachmentCollection nonTnefs = new AttachmentCollection();

            // Parts whose names start with BODY00 or 'Read Receipt.txt' are body candidates. Every
            // other part goes into nonTnefs and is flagged as inline or attached by its
            // Content-ID.
            for (int i = 0; i < atts.Length; i++)
            {
                MimeAttachment part = atts[i];
                if (string.Compare(part.Name, 0, "BODY00", 0, "BODY00".Length, StringComparison.OrdinalIgnoreCase) != 0 &&
                    string.Compare(part.Name, 0, "Read Receipt.txt", 0, "Read Receipt.txt".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    if (part.ContentID.Length > 0)
                    {
                        hasInline = true;
                    }
                    else
                    {
                        hasAttach = true;
                    }

                    nonTnefs.Add(part);
                }
                else
                {
                    // The name starts with one of the two prefixes here, so it has at least six
                    // characters and the last four are in range.
                    string ext = part.Name.Substring(part.Name.Length - 4);

                    if (string.Compare(ext, ".htm", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // An .htm body is decoded with the part's charset, falling back to UTF-8
                        // when GetEncoding throws.
                        Encoding encoding = Encoding.UTF8;
                        try
                        {
                            encoding = Encoding.GetEncoding(part.Charset);
                        }
                        catch (Exception)
                        {
                        }

                        byte[] bytes = part.Content;
                        htmlBody = encoding.GetString(bytes, 0, bytes.Length);
                    }
                    else if (string.Compare(ext, ".rtf", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        RtfConverter rt = new RtfConverter();
                        htmlBody = rt.ConvertToHtml(part.Content);
                    }
                    else if (string.Compare(part.Name, 0, "Read Receipt.txt", 0, "Read Receipt.txt".Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        byte[] bytes = part.Content;
                        textBody = Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        // A body candidate with any other extension is kept as an attachment.
                        if (part.ContentID.Length > 0)
                        {
                            hasInline = true;
                        }
                        else
                        {
                            hasAttach = true;
                        }

                        nonTnefs.Add(part);
                    }
                }
            }

            // A missing body is derived from the other one, and empty results become CRLF, as in
            // _OutputAsTextHtml.
            if (htmlBody.Length == 0 && textBody.Length > 0)
            {
                htmlBody = textBody.Replace(">", "&gt;");
                htmlBody = htmlBody.Replace("<", "&lt;");
                htmlBody = htmlBody.Replace("\n", "\n<br>");
            }
            else if (htmlBody.Length == 0)
            {
                htmlBody = "\r\n";
            }

            if (textBody.Length == 0)
            {
                textBody = _convertHtmlToText(htmlBody);
            }

            if (textBody.Length == 0)
            {
                textBody = "\r\n";
            }

            // A contact item also gets a vCard built from the text body, attached below as a .vcf
            // part.
            String vcard = "";
            if (String.Compare(tnef.messageClass, "IPM.Contact", StringComparison.OrdinalIgnoreCase) == 0)
            {
                vcard = tnef.BuildVCard(textBody);
            }

            // set base64 encoding
            byte[] textBytes = IdGenerator.EncodeBase64(
                System.Text.Encoding.UTF8.GetBytes(textBody),
                IdGenerator.Base64LineLength, "\r\n");
            byte[] htmlBytes = IdGenerator.EncodeBase64(
                System.Text.Encoding.UTF8.GetBytes(htmlBody),
                IdGenerator.Base64LineLength, "\r\n");

            // Now start constructing the alternative body.
            String boundary_1st = Guid.NewGuid().ToString();
            StringBuilder altBody = new StringBuilder();

            altBody.Append("Content-Type: multipart/alternative;\r\n\tboundary=\"");
            altBody.Append(boundary_1st);
            altBody.Append("\"\r\n\r\n");

            altBody.Append("--");
            altBody.Append(boundary_1st);
            altBody.Append("\r\n");
            altBody.Append("Content-Type: text/plain; charset=\"utf-8\"\r\n");
            altBody.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            altBody.Append(Encoding.UTF8.GetString(textBytes, 0, textBytes.Length));
            altBody.Append("\r\n");

            altBody.Append("--");
            altBody.Append(boundary_1st);
            altBody.Append("\r\n");
            altBody.Append("Content-Type: text/html; charset=\"utf-8\"\r\n");
            altBody.Append("Content-Transfer-Encoding: base64\r\n\r\n");
            altBody.Append(Encoding.UTF8.GetString(htmlBytes, 0, htmlBytes.Length));
            altBody.Append("\r\n");

            // Calendar data becomes a third alternative, text/calendar with the method taken from
            // the TNEF reader.
            if (tnef.calendarPayload.Length > 0)
            {
                altBody.Append("\r\n");
                altBody.Append("--");
                altBody.Append(boundary_1st);
                altBody.Append("\r\n");

                altBody.Append("Content-Type: text/calendar; charset=\"utf-8\"; method=");
                altBody.Append(tnef.GetIcsMethod());
                altBody.Append("\r\n");

                altBody.Append("Content-Transfer-Encoding: base64\r\n\r\n");

                byte[] contentBytes = IdGenerator.EncodeBase64(
                    Encoding.UTF8.GetBytes(tnef.calendarPayload),
                    IdGenerator.Base64LineLength, "\r\n");

                altBody.Append(Encoding.UTF8.GetString(contentBytes, 0, contentBytes.Length));
                altBody.Append("\r\n");
            }

            altBody.Append("--");
            altBody.Append(boundary_1st);
            altBody.Append("--\r\n");

            StringBuilder bodypart = new StringBuilder();

            // now we check if the inline attachment is included
            if (hasInline)
            {
                boundary_1st = Guid.NewGuid().ToString();

                bodypart.Append("Content-Type: multipart/related;\r\n\tboundary=\"");
                bodypart.Append(boundary_1st);
                bodypart.Append("\"\r\n\r\n");

                bodypart.Append("--");
                bodypart.Append(boundary_1st);
                bodypart.Append("\r\n");

                bodypart.Append(altBody);

                count = nonTnefs.Count;
                for (int i = 0; i < count; i++)
                {
                    MimeAttachment att = nonTnefs[i];
                    if (att.ContentID.Length == 0)
                    {
                        continue;
                    }

                    bodypart.Append("--");
                    bodypart.Append(boundary_1st);
                    bodypart.Append("\r\n");

                    bodypart.Append(att.ToBase64EncodedContent());
                    bodypart.Append("\r\n");
                }

                bodypart.Append("--");
                bodypart.Append(boundary_1st);

                bodypart.Append("--\r\n");
            }
            else
            {
                bodypart = altBody;
            }

            // now we check if attachment is included
            StringBuilder contentBuilder = new StringBuilder();
            // The mixed level is added when there are attachments or a vCard.
            if (hasAttach || vcard.Length > 0)
            {
                boundary_1st = Guid.NewGuid().ToString();

                contentBuilder.Append("Content-Type: multipart/mixed;\r\n\tboundary=\"");
                contentBuilder.Append(boundary_1st);
                contentBuilder.Append("\"\r\n\r\n");

                contentBuilder.Append("--");
                contentBuilder.Append(boundary_1st);
                contentBuilder.Append("\r\n");

                contentBuilder.Append(bodypart);

                count = nonTnefs.Count;
                for (int i = 0; i < count; i++)
                {
                    MimeAttachment att = nonTnefs[i];
                    if (att.ContentID.Length > 0) continue;

                    if (String.Compare(att.ContentType, "application/ms-tnef", StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        contentBuilder.Append("--");
                        contentBuilder.Append(boundary_1st);
                        contentBuilder.Append("\r\n");

                        contentBuilder.Append(att.ToBase64EncodedContent());
                        contentBuilder.Append("\r\n");
                    }
                    else
                    {
                        // Nested TNEF attachments are converted recursively, each into its own
                        // message/rfc822 part.
                        byte[] innerContent = _OutputAsMime(att.Content, true, true);

                        contentBuilder.Append("--");
                        contentBuilder.Append(boundary_1st);
                        contentBuilder.Append("\r\n");

                        contentBuilder.Append(Encoding.UTF8.GetString(innerContent, 0, innerContent.Length));
                        contentBuilder.Append("\r\n");
                    }
                }

                if (vcard.Length > 0)
                {
                    contentBuilder.Append("--");
                    contentBuilder.Append(boundary_1st);
                    contentBuilder.Append("\r\n");

                    string vcfFileName = String.Format("{0}.vcf", tnef.senderAddress);
                    if (vcfFileName.Length > 0)
                    {
                        contentBuilder.Append(
                            String.Format(
                            "Content-Type: text/vcard; charset=\"utf-8\";\r\n\tname=\"{0}\"\r\n",
                            IdGenerator.EncodeHeaderText(vcfFileName, "utf-8", EncodingOption.EncodingAuto)));
                    }
                    else
                    {
                        contentBuilder.Append("Content-Type: text/vcard; charset=\"utf-8\"\r\n");
                    }

                    if (vcfFileName.Length > 0)
                    {
                        contentBuilder.Append("Content-Disposition: attachment;\r\n\t");
                        contentBuilder.Append(
                            String.Format("filename=\"{0}\"\r\n",
                            IdGenerator.EncodeHeaderText(vcfFileName, "utf-8", EncodingOption.EncodingAuto)));
                    }

                    contentBuilder.Append("Content-Transfer-Encoding: base64\r\n\r\n");

                    byte[] contentBytes = IdGenerator.EncodeBase64(
                        Encoding.UTF8.GetBytes(vcard),
                        IdGenerator.Base64LineLength, "\r\n");

                    contentBuilder.Append(Encoding.UTF8.GetString(contentBytes, 0, contentBytes.Length));
                    contentBuilder.Append("\r\n");
                }

                contentBuilder.Append("--");
                contentBuilder.Append(boundary_1st);

                contentBuilder.Append("--\r\n");
            }
            else
            {
                contentBuilder = bodypart;
            }

            // Without headers only the body structure is returned; sb is replaced, so the header
            // lines built above are dropped.
            if (!includeHeaders)
            {
                sb = contentBuilder;
            }
            else
            {
                sb.Append(contentBuilder);
            }

            if (!asAttachment)
            {
                return System.Text.Encoding.UTF8.GetBytes(sb.ToString());
            }

            // The wrapper declares 8bit transfer encoding for the embedded message text and gives
            // the same encoded name in Content-Type and Content-Disposition.
            StringBuilder sb2 = new StringBuilder();

            sb2.Append("Content-Type: message/rfc822;\r\n\tname=\"");
            string fileName = tnef.senderAddress;
            if (fileName.Length == 0)
            {
                fileName = "unknown.eml";
            }
            else
            {
                fileName += ".eml";
            }
            sb2.Append(IdGenerator.EncodeHeaderText(fileName, "utf-8", EncodingOption.EncodingAuto));
            sb2.Append("\"\r\n");
            sb2.Append("Content-Transfer-Encoding: 8bit\r\n");
            sb2.Append("Content-Disposition: attachment;\r\n\tfilename=\"");
            sb2.Append(IdGenerator.EncodeHeaderText(fileName, "utf-8", EncodingOption.EncodingAuto));
            sb2.Append("\"\r\n");

            sb2.Append("\r\n");
            sb2.Append(sb);

            return System.Text.Encoding.UTF8.GetBytes(sb2.ToString());
        }

        /// <summary>
        /// Returns a new message built from TNEF bytes with headers included. This instance is not
        /// changed; its From, To, Cc and Bcc are only read for the calendar attendees.
        /// </summary>
        public MailMessage TNEFToMail([ReadOnlyArray()] byte[] content)
        {
            byte[] bytes = _OutputAsMime(content, false, true);

            MailMessage mail = new MailMessage(_licenseCode);

            mail.Load(bytes);

            return mail;
        }

        /// <summary>
        /// Rebuilds the raw bytes from the parsed fields and reloads them; see _OutputAsTextHtml
        /// for which headers are kept.
        /// </summary>
        public void Update()
        {
            byte[] content = _OutputAsTextHtml();
            Load(content);
        }

        /// <summary>
        /// Replaces the message body with the MIME form of its TNEF attachment. It acts only when
        /// the first attachment is application/ms-tnef and either is named winmail.dat or is the
        /// only attachment; otherwise nothing changes.
        /// </summary>
        public void DecodeTNEF()
        {
            AttachmentCollection atts = Attachments;
            if (atts.Length == 0)
            {
                return;
            }

            MimeAttachment attTNEF = _attachments[0];
            if (string.Compare(attTNEF.ContentType, "application/ms-tnef", StringComparison.OrdinalIgnoreCase) != 0)
            {
                return;
            }

            if (string.Compare(attTNEF.Name, "winmail.dat", StringComparison.OrdinalIgnoreCase) != 0)
            {
                if (atts.Length > 1)
                {
                    return;
                }
            }

            // Body only, without headers. It begins with its own Content-Type line, so placing it
            // right after the remaining outer headers continues the header block.
            byte[] tnefContent = _OutputAsMime(attTNEF.Content, false, false);

            // The outer content headers are removed so that the generated Content-Type is the only
            // one.
            _headers.RemoveKey("Content-Type");
            _headers.RemoveKey("Content-Transfer-Encoding");
            _headers.RemoveKey("Content-Disposition");
            byte[] headerBytes = System.Text.Encoding.UTF8.GetBytes(_headers.ToString());
            byte[] newEmailContent = new byte[tnefContent.Length + headerBytes.Length];
            System.Buffer.BlockCopy(headerBytes, 0, newEmailContent, 0, headerBytes.Length);

            System.Buffer.BlockCopy(tnefContent, 0, newEmailContent,
                headerBytes.Length, tnefContent.Length);

            Load(newEmailContent);
        }

        /// <summary>
        /// Static wrappers over IdGenerator; they add no checks of their own.
        /// </summary>
        public static string EncodeFileName([In] string item, [In] string charset, [In] EncodingOption enc)
        {
            return IdGenerator.EncodeHeaderText(item, charset, enc);
        }

        public static byte[] EncodeBase64([In] [ReadOnlyArray()] byte[] item,
            [In] Int32 lineLength, [In] String lineBreak)
        {
            return IdGenerator.EncodeBase64(item, lineLength, lineBreak);
        }

        public static string GetContentTypebyFileName([In] string filename)
        {
            return IdGenerator.GetContentType(filename);
        }

        /// <summary>
        /// Reads only the header section when the file is at least 8192 bytes. The bodies then
        /// cannot be read, because _GetContent throws for a partial file load.
        /// </summary>
        public IAsyncAction LoadHeaderAsync(String strPath)
        {
            return AsyncInfo.Run(cancellationToken => _loadAsync(strPath, true));
        }

        private async Task _loadAsync(string path, bool headerOnly)
        {
            _sender = null;
            _replyto = null;
            _attachments.Clear();
            _headers.Clear();
            _toList.Clear();
            _ccList.Clear();
            _bccList.Clear();
            _subject = "";
            _textBody = "";
            _htmlBody = "";
            _ContentSource = "";
            _isFullContent = false;
            _loaded = false;
            _contentParsed = false;
            _guessedCharset = "";
            _charset = "utf-8";
            _defaultCharSet = _charset;

            if (path.IndexOf(":") == -1 && path.Length > 0)
            {
                if (path[0] == '/')
                {
                    path = "ms-appx://" + path;
                }
                else
                {
                    path = "ms-appx:///" + path;
                }
            }

            // The test only looks at the 'ms-' prefix, so any path starting with it goes through
            // the URI call.
            bool isAppResource = string.Compare(path, 0, "ms-", 0, "ms-".Length, StringComparison.OrdinalIgnoreCase) == 0;
            StorageFile emailFile = null;
            if (isAppResource)
            {
                path = path.Replace('\\', '/');
                emailFile = await StorageFile.GetFileFromApplicationUriAsync(new System.Uri(path));
            }
            else
            {
                path = path.Replace('/', '\\');
                emailFile = await StorageFile.GetFileFromPathAsync(path);
            }

            // The whole file is read into memory even for a header-only load, and files under 8192
            // bytes are kept whole.
            IBuffer buffer = await FileIO.ReadBufferAsync(emailFile);
            DataReader dataReader = DataReader.FromBuffer(buffer);
            if (buffer.Length < 8192u)
            {
                headerOnly = false;
            }

            _ContentSource = path;
            if (headerOnly)
            {
                // Header-only: keeps the first 8192 bytes up to the body start. If no body start
                // is found in them, all 8192 bytes are kept.
                byte[] bytes = new byte[8192];
                dataReader.ReadBytes(bytes);
                dataReader.Dispose();

                // Keep only the header section of the first 8192 bytes.
                ByteCursor nIndex = (ByteCursor)bytes;
                nIndex = nIndex.FindBodyStart();
                if (nIndex != null)
                {
                    _RawContent = new byte[nIndex.Position];
                    System.Buffer.BlockCopy(bytes, 0, _RawContent, 0, nIndex.Position);
                }
                else
                {
                    _RawContent = bytes;
                }

                _isFullContent = false;
            }
            else
            {
                byte[] bytes = new byte[(int)buffer.Length];
                dataReader.ReadBytes(bytes);
                dataReader.Dispose();

                _RawContent = bytes;
                _ContentSource = path;
                _isFullContent = true;
            }
        }

        public IAsyncAction LoadAsync(String filename)
        {
            return AsyncInfo.Run(cancellationToken => _loadAsync(filename, false));
        }

        /// <summary>
        /// Returns the live collection. Edits to it reach the raw bytes only through UpdateHeader
        /// or Update, and the next header parse after a Load creates a new collection.
        /// </summary>
        public HeaderCollection Headers
        {
            get
            {
                _parseHead(true);

                return _headers;
            }
        }

        /// <summary>
        /// Looks up a field in plain header text, such as a delivery-status part, and returns its
        /// value with folded continuation lines joined by single spaces. The key is matched as a
        /// case-insensitive prefix of a line, and key.Length + 1 characters are dropped before
        /// trimming. Returns empty for an empty key, empty text or no match; only the first
        /// matching line and its continuations are used.
        /// </summary>
        private static string _getHeaderValue(string key, string allHeader)
        {
            if (key.Length == 0)
            {
                return "";
            }

            if (allHeader.Length == 0)
            {
                return "";
            }

            // Splitting on LF leaves a CR at each line end, which the trims remove.
            String[] strHeaders = allHeader.Split('\n');
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool p_found = false;

            for (int i = 0; i < strHeaders.Length; i++)
            {
                String strHeader = strHeaders[i];
                if (p_found == true)
                {
                    if (strHeader.Length > 0 &&
                        (strHeader[0] == ' ' || strHeader[0] == '\t'))
                    {
                        strHeader = strHeader.Trim();
                        if (sb.Length > 0)
                        {
                            sb.Append(' ');
                        }

                        sb.Append(strHeader);
                    }
                    else
                    { break; }
                }
                else
                {
                    if (String.Compare(strHeader, 0, key, 0, key.Length, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        continue;
                    }

                    sb.Append(strHeader.Substring(key.Length + 1).Trim());
                    p_found = true;
                }
            }

            return sb.ToString();
        }

        public HeaderCollection BodyHeaders
        {
            get
            {
                _GetContent();
                return _bodyheaders;
            }
        }

        /// <summary>
        /// Classifies a report message and extracts its details; throws when IsReport is false. A
        /// report-type of disposition-notification gives a read receipt. Otherwise an Action of
        /// delivered, relayed or expanded in the first attachment gives a delivery receipt, and any
        /// other case keeps the report type that DeliveryReport starts with.
        /// </summary>
        public DeliveryReport GetReport()
        {
            if (!IsReport)
            {
                throw new Exception("This email is not a delivery report!");
            }

            DeliveryReport report = new DeliveryReport();
            // Lowercased once, so the 'report' test and the report-type lookup ignore case.
            String type = Headers.GetValueOfKey("Content-Type").ToLower();
            AttachmentCollection atts = Attachments;

            if (type.IndexOf("report") != -1)
            {
                MailHeader ct = new MailHeader("Content-Type", type);
                if (string.Compare(ct.SubValue("report-type"), "disposition-notification", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    report.reportType = ReportKind.ReadReceipt;
                    report.errorCode = "200";
                }
                else if (atts.Length > 0)
                {
                    String notifyContent = "";
                    byte[] content = atts[0].Content;
                    notifyContent = Encoding.UTF8.GetString(content, 0, content.Length);

                    // The key includes the colon, so it matches only lines starting with
                    // 'Action:'.
                    string deliveryStatus = _getHeaderValue("Action:", notifyContent);

                    if (string.Compare(deliveryStatus, "delivered", StringComparison.OrdinalIgnoreCase) == 0 ||
                        string.Compare(deliveryStatus, "relayed", StringComparison.OrdinalIgnoreCase) == 0 ||
                        string.Compare(deliveryStatus, "expanded", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        report.reportType = ReportKind.DeliveryReceipt;
                        report.errorCode = "200";
                    }
                }
            }

            // The original headers come from an embedded message or from header lines quoted in
            // the body.
            report.originalHeaders = _getOriginalMailHeaders();
            String subject = report.OriginalHeaders.GetValueOfKey("Subject");

            if (subject.IndexOf("?=") != -1)
            {
                string name = "", charSet = "";
                // Decoded only when the subject contains an encoded-word end marker.
                subject = IdGenerator.DecodeHeaderText((ByteCursor)subject, _charset, ref name, ref charSet);
            }

            report.originalSubject = subject;

            if (_toList.Count > 0)
            {
                MailAddress to = _toList[0];
                report.originalRecipient = to.Address;
            }

            // The first address-like token in the text body becomes the default failed address;
            // Original-Recipient overrides it below.
            report.errorAddress = _getFailedAddress(TextBody);

            MimeAttachment att = null;

            // The first delivery-status or disposition-notification part supplies the detailed
            // fields; when one is found, the method returns right after reading it.
            for (int j = 0; j < atts.Length; j++)
            {
                type = atts[j].Headers.GetValueOfKey("Content-Type");

                if (string.Compare(type, 0, "message/delivery-status", 0, "message/delivery-status".Length, StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare(type, 0, "message/disposition-notification", 0, "message/disposition-notification".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    att = atts[j];
                    break;
                }
            }

            if (att != null)
            {
                byte[] content = att.Content;
                String _strHeader = Encoding.UTF8.GetString(content, 0, content.Length);

                report.originalMessageId = _getHeaderValue("Original-Message-ID", _strHeader);

                if (report.originalMessageId.Length == 0)
                {
                    report.originalMessageId = report.originalHeaders.GetValueOfKey("Message-ID");
                }

                report.reportingMta = _getHeaderValue("Reporting-MTA", _strHeader);

                if (report.reportingMta.Length == 0)
                {
                    report.reportingMta = _getHeaderValue("Reporting-UA", _strHeader);
                }

                String tmp = _getHeaderValue("Original-Recipient", _strHeader);

                if (tmp.Length > 0)
                {
                    // Keeps the text after the ';' with spaces and angle brackets trimmed, so the
                    // address type prefix is dropped. A value without a ';', or ending at it, is
                    // discarded.
                    Int32 nPos = tmp.IndexOf(";");
                    if (nPos != -1 && nPos < tmp.Length - 1)
                    {
                        tmp = tmp.Substring(nPos + 1).Trim(" \t\r\n<>".ToCharArray());
                    }
                    else
                    {
                        tmp = "";
                    }
                }

                if (tmp.Length > 0)
                {
                    report.errorAddress = tmp;
                }

                // Diagnostic-Code is preferred over Status for the description.
                tmp = _getHeaderValue("Diagnostic-Code", _strHeader);

                if (tmp.Length == 0)
                {
                    tmp = _getHeaderValue("Status", _strHeader);
                }

                if (tmp.Length > 0)
                {
                    report.errorDescription = tmp;
                }

                // A read receipt whose Disposition mentions 'deleted' is reported as Deleted.
                tmp = _getHeaderValue("Disposition", _strHeader);
                if (tmp.ToLower().IndexOf("deleted") != -1 &&
                    report.ReportType == ReportKind.ReadReceipt)
                {
                    report.reportType = ReportKind.Deleted;
                }

                return report;
            }

            // Without a status part, the message ID comes from the original headers, and failure
            // details are scraped from the text body.
            if (report.originalMessageId.Length == 0)
            {
                report.originalMessageId = report.originalHeaders.GetValueOfKey("Message-ID");
            }

            switch (report.reportType)
            {
                case ReportKind.ReadReceipt:
                    report.errorCode = "200";
                    break;
                case ReportKind.DeliveryReceipt:
                    report.errorCode = "200";
                    break;
                default:
                    report.errorDescription = _getOriginalError(TextBody);
                    report.errorCode = _getErrorCode(report.errorDescription);
                    break;
            }

            return report;
        }

        /// <summary>
        /// Returns the first three-digit 4xx or 5xx code with a non-digit on both sides, or '500'
        /// when none is found. A leading space is added when the text starts with 4 or 5, so a code
        /// at the very start can match: '550 5.1.1 unknown' becomes ' 550 5.1.1 unknown' and yields
        /// '550'.
        /// </summary>
        private static string _getErrorCode(String error)
        {
            String retErrorCode = "500";

            if (error.Length == 0)
            {
                return retErrorCode;
            }

            char firstChar = error[0];
            if (firstChar == '4' || error[0] == '5')
            {
                error = error.Insert(0, " ");
            }

            // Get the error code from the begin of error
            Match match = (new Regex("\\D([4-5]\\d\\d)\\D", RegexOptions.IgnoreCase | RegexOptions.Multiline)).Match(error);
            if (match.Success)
            {
                retErrorCode = match.Groups[1].Value;
            }

            return retErrorCode;
        }

        /// <summary>
        /// Scrapes a bounce text for the server's error. Without an '@' it returns '500 unknow
        /// error'. It starts at 'server returned:' when present and otherwise after the first '@',
        /// skips to the next line, and collects non-empty trimmed lines until a blank line or 2048
        /// characters. From that block it keeps the text after the first marker found among
        /// '&lt;&lt;&lt;', ' said:', ' error:', ' Error:' and ' was:', minus the rest of the
        /// marker's line.
        /// </summary>
        private static string _getOriginalError(String strContent)
        {
            String retString = "500 unknow error";

            int index = strContent.IndexOf('@');
            if (index == -1)
            {
                return retString;
            }

            int errorPos = strContent.IndexOf("server returned:");
            if (errorPos != -1)
            {
                strContent = strContent.Substring(errorPos);
            }
            else
            {
                strContent = strContent.Substring(index + 1);
            }

            index = strContent.IndexOf('\n');
            if (index == -1)
            {
                return retString;
            }

            strContent = strContent.Substring(index + 1).Trim(" \t\r\n".ToCharArray());

            Int32 nLineStart = 0;
            // The extra CRLF makes sure the last line is terminated, so the loop sees it.
            strContent += "\r\n";
            String strResult = "", strLine;

            while ((index = strContent.IndexOf('\n', nLineStart)) != -1)
            {
                index++;
                strLine = strContent.Substring(nLineStart, index - nLineStart).Trim(" \t\r\n".ToCharArray());
                nLineStart = index;

                // A blank line ends the block only after content that does not end with ':', so a
                // label line followed by a blank line keeps collecting.
                if (strLine.Length == 0 && strResult.Length > 0 && strResult[strResult.Length - 1] != ':')
                {
                    strResult += "\r\n";
                    break;
                }

                if (strLine.Length > 0)
                {
                    strResult += "\r\n";
                    strResult += strLine;
                }

                if (strResult.Length > 2048)
                {
                    break;
                }
            }

            retString = strResult;

            // extract server returned text first
            nLineStart = retString.IndexOf("<<<");
            int nLength = "<<<".Length;

            if (nLineStart == -1)
            {
                nLineStart = retString.IndexOf(" said:");
                nLength = " said:".Length;
            }

            if (nLineStart == -1)
            {
                nLineStart = retString.IndexOf(" error:");
                nLength = " error:".Length;
            }

            if (nLineStart == -1)
            {
                nLineStart = retString.IndexOf(" Error:");
                nLength = " Error:".Length;
            }

            if (nLineStart == -1)
            {
                nLineStart = retString.IndexOf(" was:");
                nLength = " was:".Length;
            }

            if (nLineStart != -1)
            {
                retString = retString.Substring(nLineStart + nLength).Trim(" \t\r\n".ToCharArray());
                index = retString.IndexOf('\n');
                if (index != -1)
                {
                    retString = retString.Substring(index + 1);
                }
            }

            retString = retString.Trim(" \t\r\n".ToCharArray());
            if (retString.Length == 0)
            {
                retString = "500 unknow error";
            }

            // When the text contains this sentence, the lines after it, up to a blank line that
            // follows a line not ending in ':', are appended to the result.
            index = strContent.IndexOf("The error that the other server returned was:");
            if (index == -1)
            {
                return retString;
            }

            string strTemp = strContent.Substring(index);
            strResult = "";
            nLineStart = 0;

            while ((index = strTemp.IndexOf('\n', nLineStart)) != -1)
            {
                index++;
                strLine = strTemp.Substring(nLineStart, index - nLineStart).Trim(" \t\r\n".ToCharArray());
                nLineStart = index;

                if (strLine.Length == 0 && strResult.Length > 0 && strResult[strResult.Length - 1] != ':')
                {
                    strResult += "\r\n";
                    retString += strResult;
                    break;
                }

                if (strLine.Length > 0)
                {
                    strResult += "\r\n";
                    strResult += strLine;
                }

                if (strResult.Length > 2048)
                {
                    break;
                }
            }

            return retString;
        }

        /// <summary>
        /// Returns the token around the first '@', bounded on each side by '&lt;', '&gt;', space,
        /// ';', ',', ':' or a line break or tab, and trimmed of them. Returns empty when there is
        /// no '@', no delimiter after it, or no delimiter before it at an index above 0.
        /// </summary>
        private static string _getFailedAddress(string text)
        {
            string strAddress = "";

            // Find position of @.
            int nFoundAtPos = text.IndexOf('@');
            if (nFoundAtPos == -1)
            {
                return "";
            }

            Int32 nEnd = text.IndexOfAny("<> ;,:\t\r\n".ToCharArray(), nFoundAtPos);
            Int32 nStart = text.LastIndexOfAny("<> ;,:\r\n\t".ToCharArray(), nFoundAtPos);

            if (nEnd > 0 && nStart > 0)
            {
                strAddress = text.Substring(nStart, nEnd - nStart).Trim("<> ;,:\r\n\t".ToCharArray());
            }

            return strAddress;
        }

        /// <summary>
        /// Returns the headers of the message a report refers to, or an empty collection when this
        /// is not a report. An attachment of type message/rfc822 or text/rfc822, or named with an
        /// .eml extension, is loaded as a new message and its headers are returned. Otherwise the
        /// text body is scanned for a block of header lines.
        /// </summary>
        private HeaderCollection _getOriginalMailHeaders()
        {
            HeaderCollection _mailHeaders = new HeaderCollection();

            if (!IsReport)
            {
                return _mailHeaders;
            }

            // find possible candidates (mail messages)
            AttachmentCollection atts = Attachments;
            MimeAttachment att = null;

            // The first attachment that passes any of the three tests wins.
            for (Int32 i = 0; i < atts.Length; i++)
            {
                String strType = atts[i].Headers.GetValueOfKey("Content-Type");
                String strFileName = atts[i].Name;
                Int32 nPos = strFileName.LastIndexOf('.');

                if (nPos != -1)
                {
                    strFileName = strFileName.Substring(nPos);
                }

                if (string.Compare(strType, 0, "message/rfc822", 0, "message/rfc822".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    att = atts[i];
                    break;
                }

                if (String.Compare(strFileName, 0, ".eml", 0, ".eml".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    att = atts[i];
                    break;
                }

                if (string.Compare(strType, 0, "text/rfc822", 0, "text/rfc822".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    att = atts[i];
                    break;
                }
            }

            if (att != null)
            {
                // The nested message is created with the same license code and parsed on its own.
                MailMessage originalMail = new MailMessage(_licenseCode);
                originalMail.Load(att.Content);

                _mailHeaders = originalMail.Headers;
                return _mailHeaders;
            }

            string textBody = TextBody;
            textBody += "\r\n";

            int pos = 0, linePos = 0, nPosition = 0;

            // Each logical line, including folded continuation lines, is cut off when the next
            // line does not start with a space or tab. Lines with a ':' after their first
            // character are collected; a line without one ends the block, which is kept if it
            // holds at least four headers and discarded otherwise.
            while ((pos = textBody.IndexOf('\n', linePos)) != -1)
            {
                pos++;
                linePos = pos;

                if (pos >= textBody.Length)
                {
                    break;
                }

                if (textBody[pos] != ' ' && textBody[pos] != '\t')
                {
                    String temp = textBody.Substring(nPosition, linePos - nPosition);
                    nPosition = linePos;

                    if (temp.IndexOf(':') > 0)
                    {
                        _mailHeaders.Add(temp);
                    }
                    else
                    {
                        nPosition = linePos;
                        if (_mailHeaders.Count >= 4)
                        {
                            break;
                        }

                        _mailHeaders.Clear();
                    }
                }
            }

            // A block without Received or From is not treated as headers.
            if (_mailHeaders.GetValueOfKey("Received").Length == 0 &&
                _mailHeaders.GetValueOfKey("From").Length == 0)
            {
                _mailHeaders.Clear();
            }

            return _mailHeaders;
        }

        /// <summary>
        /// True when the Content-Type mentions 'report', when the subject contains 'failure
        /// notice', or when the subject contains 'delivery' together with 'failure', 'failed' or
        /// 'delay'; all tests ignore case. Example: 'Delivery Status Notification (Failure)' is a
        /// report and 'Delivery update' is not.
        /// </summary>
        public bool IsReport
        {
            get
            {
                if (Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("report") != -1)
                {
                    return true;
                }

                String subject = Subject.ToLower();

                if (subject.IndexOf("failure notice") != -1)
                {
                    return true;
                }

                if (subject.IndexOf("delivery") == -1)
                {
                    return false;
                }

                if (subject.IndexOf("failure") != -1)
                {
                    return true;
                }

                if (subject.IndexOf("failed") != -1)
                {
                    return true;
                }

                if (subject.IndexOf("delay") != -1)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Encrypted messages are never reported as signed, even when their type says
        /// multipart/signed. Otherwise any of the four markers in the lowercased Content-Type
        /// counts.
        /// </summary>
        public bool IsSigned
        {
            get
            {
                if (IsEncrypted)
                {
                    return false;
                }

                String type = Headers.GetValueOfKey("Content-Type").ToLower();

                if (type.IndexOf("multipart/signed") != -1)
                {
                    return true;
                }

                if (type.IndexOf("signed-data") != -1)
                {
                    return true;
                }

                if (type.IndexOf(".p7s") != -1)
                {
                    return true;
                }

                if (type.IndexOf("pkcs7-signature") != -1)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Empties the buffer and collections and resets the parse flags, so the next access parses
        /// an empty message.
        /// </summary>
        public void Clear()
        {
            _RawContent = new byte[0];
            _attachments.Clear();
            _headers.Clear();
            _toList.Clear();
            _ccList.Clear();
            _bccList.Clear();

            _subject = "";
            _textBody = "";
            _htmlBody = "";
            _ContentSource = "";
            _isFullContent = true;

            _loaded = false;
            _contentParsed = false;
        }

        /// <summary>
        /// Checks the lowercased top-level Content-Type. multipart/signed counts as encrypted only
        /// when the first attachment is enveloped-data, which needs the content parse. The checks
        /// run in this order, so a type containing 'signed-data' is not encrypted even if it also
        /// contains '.p7m'.
        /// </summary>
        public bool IsEncrypted
        {
            get
            {
                String type = Headers.GetValueOfKey("Content-Type").ToLower();

                if (type.IndexOf("multipart/encrypted") != -1)
                {
                    return true;
                }

                if (type.IndexOf("enveloped-data") != -1)
                {
                    return true;
                }

                if (type.IndexOf("multipart/signed") != -1)
                {
                    _GetContent();
                    if (_attachments.Count == 0)
                    {
                        return false;
                    }

                    // the first part must be enveloped-data
                    if (_attachments[0].Headers.GetValueOfKey("Content-Type").ToLower().IndexOf("enveloped-data") != -1)
                    {
                        return true;
                    }

                    return false;
                }

                if (type.IndexOf("signed-data") != -1)
                {
                    return false;
                }

                if (type.IndexOf(".p7m") != -1)
                {
                    return true;
                }

                if (type.IndexOf("pkcs7-mime") != -1)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Wraps the UTF-8 bytes as a base64 encoded-word of the form '=?utf-8?B?...?='. Example:
        /// 'Hi' gives '=?utf-8?B?SGk=?='.
        /// </summary>
        public static String EncodeBase64Header([In] String item)
        {
            byte[] base64Char = EncodeBase64(Encoding.UTF8.GetBytes(item), 1024, IdGenerator.HeaderLineBreak);
            String result = "";

            result += String.Format("=?{0}?B?{1}?=", "utf-8", Encoding.UTF8.GetString(base64Char, 0, base64Char.Length));
            return result;
        }

        /// <summary>
        /// The address lists are rebuilt on each header parse from every To, Cc or Bcc header, with
        /// names decoded.
        /// </summary>
        public AddressCollection To
        {
            get { _parseHead(true); return _toList; }
        }

        public AddressCollection Bcc
        {
            get { _parseHead(true); return _bccList; }
        }

        public AddressCollection Cc
        {
            get
            {
                _parseHead(true);
                return _ccList;
            }
        }

        /// <summary>
        /// Writes the current Headers collection back into the raw bytes, keeps the body bytes from
        /// the body start, and reloads. The content parse runs first, so any uuencode conversion
        /// has already rewritten the buffer before the body start is searched. A message without a
        /// body start becomes the serialized headers followed by CRLF.
        /// </summary>
        public void UpdateHeader()
        {
            _GetContent();
            String str = Headers.ToString();

            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(str);
            ByteCursor pIndex = ((ByteCursor)_RawContent).FindBodyStart();

            if (pIndex != null)
            {
                // The size is the serialized headers, a CRLF placed between them and the body, and
                // the body bytes from the body start to the end.
                byte[] newContent = new byte[bytes.Length + 2 + pIndex.Remaining];
                System.Buffer.BlockCopy(bytes, 0, newContent, 0, bytes.Length);
                newContent[bytes.Length] = (byte)'\r';
                newContent[bytes.Length + 1] = (byte)'\n';

                System.Buffer.BlockCopy(pIndex.Buffer, pIndex.Position, newContent, bytes.Length + 2, pIndex.Remaining);
                Load(newContent);
                return;
            }

            byte[] headerOnly = new byte[bytes.Length + 2];
            System.Buffer.BlockCopy(bytes, 0, headerOnly, 0, bytes.Length);
            headerOnly[bytes.Length] = (byte)'\r';
            headerOnly[bytes.Length + 1] = (byte)'\n';

            Load(headerOnly);
        }

        /// <summary>
        /// Parses the header block starting at offset into a collection, decoding with
        /// strDefaultCharSet when it is given. The block is copied out up to the body start, or to
        /// the end of the buffer when there is none, and is capped at 1 MiB (1 &lt;&lt; 20 =
        /// 1,048,576 bytes).
        /// </summary>
        private HeaderCollection _parseHeaders(byte[] bytes, int offset, string strDefaultCharSet)
        {
            HeaderCollection headers = new HeaderCollection();
            ByteCursor pHeader = (ByteCursor)bytes;

            if (strDefaultCharSet.Length > 0)
            {
                pHeader.Charset = strDefaultCharSet;
            }

            pHeader += offset;
            ByteCursor pLine = pHeader.FindBodyStart();

            // Biggest data which can be loaded into memory once,
            // so that save out of memory for large content
            byte[] pBuf2 = null;
            Int32 nMaxLen = 1 << 20;

            if (pLine != null)
            {
                int nTmpLen = pLine - pHeader;
                if (nTmpLen >= nMaxLen)
                {
                    nTmpLen = nMaxLen;
                }

                pBuf2 = new byte[nTmpLen];
                System.Buffer.BlockCopy(bytes, pHeader.Position, pBuf2, 0, nTmpLen);

                pHeader = (ByteCursor)pBuf2;

                if (strDefaultCharSet.Length > 0)
                {
                    pHeader.Charset = strDefaultCharSet;
                }
            }

            if (pHeader.Remaining > nMaxLen)
            {
                pBuf2 = new byte[nMaxLen];
                System.Buffer.BlockCopy(pHeader.Buffer, pHeader.Position, pBuf2, 0, nMaxLen);
                pHeader = (ByteCursor)pBuf2;

                if (strDefaultCharSet.Length > 0)
                {
                    pHeader.Charset = strDefaultCharSet;
                }
            }

            // pStart marks the start of the current logical header. A line that does not start
            // with a space or tab closes it, so folded lines are joined into one raw header before
            // parsing.
            ByteCursor pStart = pHeader.Clone();
            ByteCursor pNew = pStart.Clone();

            while ((pNew = pNew.NextLine()) != null)
            {
                if (pNew.Current != ' ' && pNew.Current != '\t')
                {
                    // Combine folded header lines.
                    string rawhead = pStart.GetString(pNew - pStart).Trim("\r\n \t".ToCharArray());
                    if (rawhead.Length > 0)
                    {
                        int nPos = rawhead.IndexOf(":");
                        // Lines without a colon, or starting with one, are skipped; a boundary
                        // line at a part start is one such line.
                        if (nPos != -1 && nPos != 0)
                        {
                            MailHeader field = new MailHeader(rawhead);
                            headers.Add(field);
                        }
                    }

                    pStart = pNew;
                }
            }

            if (pStart == null)
            {
                return headers;
            }

            // The last logical header has no following line, so it is handled after the loop.
            String strRestheader = pStart.ToString().Trim("\r\n \t".ToCharArray());
            if (strRestheader.Length <= 0)
            {
                return headers;
            }

            Int32 nPosition = strRestheader.IndexOf(":");
            if (nPosition != -1 && nPosition != 0)
            {
                MailHeader field1 = new MailHeader(strRestheader);
                headers.Add(field1);
            }

            return headers;
        }

        private HeaderCollection _parseHeaders([ReadOnlyArray()] byte[] bytes, int offset)
        {
            return _parseHeaders(bytes, offset, "");
        }

        public static string Html2Text([In] String item)
        {
            return _convertHtmlToText(item);
        }

        /// <summary>
        /// Turns HTML into plain text. It starts at the first '&lt;body' tag when there is one,
        /// removes script, style and object elements whose content holds no '&lt;', turns
        /// &lt;/td&gt; into a tab and line-ending tags into CRLF, strips every other tag, and
        /// decodes a few entities. Example: '&lt;p&gt;a&amp;amp;b&lt;/p&gt;' becomes 'a&amp;b'
        /// followed by CRLF.
        /// </summary>
        private static string _convertHtmlToText(string strHtml)
        {
            String strBuf = strHtml;

            // find the starting of the body tag
            Int32 pos = 0;
            while ((pos = strHtml.IndexOf('<', pos)) != -1)
            {
                // The tag test needs more than five characters left, so a '<body' at the very end
                // is not taken.
                if (strHtml.Length - pos <= "<body".Length)
                {
                    break;
                }

                if (string.Compare(strHtml.Substring(pos, "<body".Length), "<body", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    strBuf = strHtml.Substring(pos);
                    break;
                }

                pos++;
                if (pos == strHtml.Length)
                {
                    break;
                }
            }

            // Elements whose content contains a '<' are not removed by this pattern; their tags
            // are stripped later and their text is kept.
            strBuf = (new Regex("<(script|style|object)[^>]*>[^<]*</\\1>", RegexOptions.IgnoreCase | RegexOptions.Multiline)).Replace(strBuf, "");
            strBuf = (new Regex("</td>", RegexOptions.IgnoreCase | RegexOptions.Multiline)).Replace(strBuf, "\t");
            strBuf = (new Regex("</tr>|<br[ \t/]*>|<hr[ \t/]*>|</p>|</div>|</pre>", RegexOptions.IgnoreCase | RegexOptions.Multiline)).Replace(strBuf, "\r\n");
            strBuf = (new Regex("<[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Multiline)).Replace(strBuf, "");

            // replace the html special character sequences with ascii
            Int32 start = 0;
            pos = -1;

            StringBuilder sb = new StringBuilder(strBuf.Length);

            // Text before each '&' is copied, and the entity name runs to the next ';'. A space or
            // line break before any ';', or no terminator at all, means a literal '&', and the
            // scan resumes right after it.
            while ((pos = strBuf.IndexOf("&", start)) != -1)
            {
                sb.Append(strBuf.Substring(start, pos - start));
                pos++;
                start = pos;

                if (pos == strBuf.Length)
                {
                    sb.Append("&");
                    start = -1;
                    break;
                }

                int tag_pos = strBuf.IndexOfAny("; \r\n".ToCharArray(), pos);

                if (tag_pos == -1)
                {
                    sb.Append("&");
                    continue;
                }
                else if (strBuf[tag_pos] != ';')
                {
                    sb.Append("&");
                    continue;
                }
                else
                {
                    if (tag_pos == strBuf.Length - 1)
                    {
                        sb.Append("&");
                        break;
                    }
                }

                String tag = strBuf.Substring(pos, tag_pos - pos);

                // Named entities amp, nbsp, quot, lt and gt are decoded ignoring case. Any other
                // name is written back as '&name;'.
                if (String.Compare(tag, "amp", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    sb.Append('&'); // &amp;
                }
                else if (String.Compare(tag, "nbsp", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    sb.Append(' '); // &nbsp;
                }
                else if (String.Compare(tag, "quot", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    sb.Append('\"'); // &quot;
                }
                else if (String.Compare(tag, "lt", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    sb.Append('<'); // &lt;
                }
                else if (String.Compare(tag, "gt", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    sb.Append('>'); // &gt;
                }
                else if (String.Compare(tag, 0, "#x", 0, "#x".Length) == 0)
                {
                    // Hex and decimal forms both give the same character: '#x41' and '#65' are
                    // 'A'. A zero or unparsable number keeps the entity text. A number
                    // Convert.ToChar rejects, above 0xFFFF, appends only the name, without '&' and
                    // ';'.
                    int num = 0;

                    // hex form
                    try
                    {
                        num = Convert.ToInt32(tag.Substring(2), 16);
                    }
                    catch (Exception)
                    {
                        num = 0;
                    }

                    if (num > 0)
                    {
                        try
                        {
                            sb.Append(Convert.ToChar(num));
                        }
                        catch (Exception)
                        {
                            sb.Append(tag);
                        }
                    }
                    else
                    { // invalid acsii number
                        sb.Append("&");
                        sb.Append(tag);
                        sb.Append(";");
                    }
                }
                else if (String.Compare(tag, 0, "#", 0, 1) == 0)
                {
                    int num = 0;

                    // ascii form
                    try
                    {
                        num = int.Parse(tag.Substring(1));
                    }
                    catch (Exception)
                    {
                        num = 0;
                    }

                    if (num > 0)
                    {
                        try
                        {
                            sb.Append(Convert.ToChar(num));
                        }
                        catch (Exception)
                        {
                            sb.Append(tag);
                        }
                    }
                    else
                    { // invalid acsii number
                        sb.Append("&");
                        sb.Append(tag);
                        sb.Append(";");
                    }
                }
                else
                { // unkown sequences
                    sb.Append("&");
                    sb.Append(tag);
                    sb.Append(";");
                }

                start = tag_pos + 1;
            }

            // start is -1 only when the text ended with a lone '&', which was already appended.
            if (start != -1)
            {
                sb.Append(strBuf.Substring(start));
            }

            return sb.ToString();
        }

        /// <summary>
        /// Parses the body on first access, in this order: header parse, optional uuencode
        /// conversion, MIME tree, body choice, attachment list, and a second header decode if a
        /// body part revealed a new charset. Throws when the message was loaded header-only from a
        /// file.
        /// </summary>
        private void _GetContent()
        {
            _parseHead(true);

            if (_contentParsed)
            {
                return;
            }

            // Load always sets _isFullContent, so only a header-only file load can reach this.
            if (!_isFullContent && _ContentSource.Length > 0)
            {
                throw new Exception("Mail was not loaded fully.");
            }

            // Messages without MIME-Version, or with UUDecode set, are checked for uuencoded
            // blocks. After a successful conversion the headers are parsed again from the
            // rewritten buffer.
            if (_headers.GetValueOfKey("MIME-Version").Trim().Length == 0 || _uuDecode)
            {
                // Convert UUEncode content
                if (_convertUUEncodedToMime())
                {
                    _loaded = false;
                    _parseHead(true);
                }
            }

            // Set before parsing, so an exception during the parse is not retried on the next
            // access.
            _contentParsed = true;

            int partCount = 0;
            _hasAlternativeBody = false;
            // The top entity is only a container; its children are the parts used from here on.
            _mimeParts = _parseGeneralMime((ByteCursor)_RawContent, ref partCount).ChildParts;

            _hasTextBody = false;
            _hasHtmlBody = false;
            bodyPartIndex = -1;

            // _seekMime fills the body strings and the _hasTextBody and _hasHtmlBody flags, and
            // removes the parts it uses from _mimeParts so they do not become attachments.
            _seekMime(_mimeParts);

            if (_hasTextBody && _hasHtmlBody)
            {
                _OriginalBodyFormat = BodyFormat.TextAndHtmlBody;
            }
            else if (_hasTextBody && !_hasHtmlBody)
            {
                _OriginalBodyFormat = BodyFormat.TextBodyOnly;
            }
            else if (!_hasTextBody && _hasHtmlBody)
            {
                _OriginalBodyFormat = BodyFormat.HtmlBodyOnly;
            }
            else
            {
                _OriginalBodyFormat = BodyFormat.NoBodyText;
            }

            // Only one body is filled from the other, and the format above still reflects what the
            // message contained. Example: text 'a<b' gives HTML 'a&lt;b', and each newline becomes
            // a newline followed by '<br>'.
            if (_textBody.Length == 0 && _htmlBody.Length != 0)
            {
                // If one of them is not set, get the value from another
                _textBody = _convertHtmlToText(_htmlBody);
            }
            else if (_htmlBody.Length == 0 && _textBody.Length != 0)
            {
                _htmlBody = _textBody.Replace(">", "&gt;");
                _htmlBody = _htmlBody.Replace("<", "&lt;");
                _htmlBody = _htmlBody.Replace("\n", "\n<br>");
            }

            EntryList atts = new EntryList();
            // Leaves of the remaining tree, except bare multipart entries, become attachments that
            // share _RawContent; each index is the position in this list.
            _collectAttachments(atts, _mimeParts);

            for (int count = atts.Count, i = 0; i < count; i++)
            {
                MimeEntity part = atts[i];
                MimeAttachment att = new MimeAttachment();
                att.rawData = _RawContent;
                att.headers = part.HeaderFields;
                att.contentOffset = part.DataOffset;
                att.contentLength = part.DataLength;
                att.index = i;
                _attachments.Add(att);
            }

            _mimeParts = atts;

            // A second decode is needed only when no header gave a charset and a body part changed
            // _charset; the charsets 'utf-16' and 'unicode' are never applied to the headers.
            if (_guessedCharset.Length != 0 || string.Compare(_defaultCharSet, _charset) == 0)
            {
                return;
            }

            if (string.Compare(_charset, "utf-16") == 0)
            {
                return;
            }

            if (string.Compare(_charset, "unicode") == 0)
            {
                return;
            }

            // The body revealed another charset: parse the headers again.
            _loaded = false;
            // resetBody false keeps the bodies just read while the subject and addresses are
            // decoded again with the new _charset.
            _parseHead(false);
        }

        /// <summary>
        /// Parses the headers, subject and To/Cc/Bcc once per load; resetBody also clears the
        /// bodies. The charset comes from the raw Content-Type when Encoding.GetEncoding accepts
        /// it, and the subject's encoded-word charset then overrides it.
        /// </summary>
        private void _parseHead(bool resetBody)
        {
            if (_loaded)
            {
                return;
            }

            _loaded = true;
            _guessedCharset = "";

            _toList.Clear();
            _ccList.Clear();
            _bccList.Clear();

            if (resetBody)
            {
                _textBody = "";
                _htmlBody = "";
            }

            // skip UTF-8 byte order mark
            int offset = 0;
            // A UTF-8 byte order mark is skipped only when more bytes follow it; the Content-Type
            // search below still runs on the full buffer.
            if (_RawContent.Length > 3 && _RawContent[0] == 0xef && _RawContent[1] == 0xbb && _RawContent[2] == 0xbf)
            {
                offset += 3;
            }

            string strType = "";
            int nStart = 0;
            int nEnd = 0;
            IdGenerator.FindHeader((ByteCursor)_RawContent, "Content-Type", ref strType, ref nStart, ref nEnd);

            string charset = "";
            IdGenerator.GetParameter((ByteCursor)strType, "charset", ref charset);

            if (charset.Length > 0)
            {
                try
                {
                    Encoding.GetEncoding(charset);
                    _charset = charset;
                    _guessedCharset = _charset;
                }
                catch (Exception)
                {
                }
            }

            _headers = _parseHeaders(_RawContent, offset, _charset);

            string strSubject = _headers.GetValueOfKey("Subject");

            string strName = "", strcharSet = "";
            String strDecoded = IdGenerator.DecodeHeaderText(ByteCursor.FromString(strSubject, _charset), _charset, ref strName, ref strcharSet);

            // Trailing NUL characters are removed from the decoded subject.
            strDecoded = strDecoded.TrimEnd("\0".ToCharArray());

            if (!_licenseValid)
            {
                strDecoded += IdGenerator.GetTrialNotice("");
            }

            _subject = strDecoded;

            // The encoded-word charset of the subject becomes the charset for the addresses and
            // the later body decoding.
            if (strcharSet.Length > 0)
            {
                _charset = strcharSet;
                _guessedCharset = strcharSet;
            }

            // Address names are decoded with the charset settled above, so these calls must come
            // after the subject.
            _getAddresses("To", ref _toList, _charset);
            _getAddresses("Cc", ref _ccList, _charset);
            _getAddresses("Bcc", ref _bccList, _charset);
        }

        /// <summary>
        /// Flattens the tree depth-first: entries with children are descended into, and childless
        /// entries are added unless their Content-Type starts with multipart/, as an empty
        /// multipart container's does.
        /// </summary>
        private void _collectAttachments(EntryList target, EntryList parts)
        {
            int count = parts.Count;
            for (int i = 0; i < count; i++)
            {
                MimeEntity part = parts[i];
                if (part.MimeParts.Count > 0)
                {
                    _collectAttachments(target, part.MimeParts);
                }
                else if (string.Compare(part.Headers.GetValueOfKey("Content-Type").TrimStart(new char[0]), 0, "multipart/", 0, "multipart/".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    target.Add(part);
                }
            }
        }

        // Picks the text and html bodies out of a list of parts.
        private void _parseBodyText(EntryList parts)
        {
            // Walks the parts in order. Attachment parts are skipped, a multipart first part is
            // searched recursively, the first HTML part is taken and ends the walk, and the first
            // text/plain, 'text' or type-less part is taken as text. After text is found, the next
            // non-attachment part that is not HTML ends the walk, so HTML is taken only as that
            // next part.
            int count = parts.Count;
            Encoding.GetEncoding(_charset);

            bool hasText = false;
            int textIndex = -1;
            int htmlIndex = -1;

            for (int i = 0; i < count; i++)
            {
                MimeEntity part = parts[i];
                ByteCursor pMimePart = (ByteCursor)_RawContent;
                pMimePart += part.DataOffset;

                if (_isAttachmentPart(pMimePart))
                {
                    continue;
                }

                // Once HTML is known, from this call or an outer one, nothing more is taken.
                if (_hasHtmlBody)
                {
                    break;
                }

                string strType = part.Headers.GetValueOfKey("Content-Type").TrimStart(new char[0]);
                // A multipart first part is searched instead of this list, and it is removed if it
                // turns out to have no children.
                if (i == 0 && string.Compare(strType, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    _parseBodyText(part.MimeParts);
                    if (part.MimeParts.Count != 0)
                    {
                        break;
                    }

                    parts.RemoveAt(i);
                    break;
                }

                string charset = "";
                IdGenerator.GetParameter((ByteCursor)strType, "charset", ref charset);
                // A part without a charset uses the one found in the headers; an unsupported
                // charset is ignored and _charset stays as it was.
                if (charset.Length == 0 && _guessedCharset.Length > 0)
                {
                    charset = _guessedCharset;
                }

                if (charset.Length > 0)
                {
                    try
                    {
                        Encoding.GetEncoding(charset);
                        _charset = charset;
                    }
                    catch (Exception)
                    {
                    }
                }

                if (string.Compare(strType, 0, "text/htm", 0, "text/htm".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    _htmlBody = part.GetText(_RawContent, _charset);
                    _bodyheaders = part.Headers.Copy();
                    htmlIndex = i;
                    _hasHtmlBody = true;
                    break;
                }

                if (string.Compare(strType, 0, "htm", 0, "htm".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    _htmlBody = part.GetText(_RawContent, _charset);
                    _bodyheaders = part.Headers.Copy();
                    htmlIndex = i;
                    _hasHtmlBody = true;
                    break;
                }

                if (hasText)
                {
                    break;
                }

                if (string.Compare(strType, 0, "text/plain", 0, "text/plain".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    _textBody = part.GetText(_RawContent, _charset);
                    _bodyheaders = part.Headers.Copy();
                    hasText = true;
                    textIndex = i;
                    _hasTextBody = true;
                }
                else if (string.Compare(strType, "text", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    _textBody = part.GetText(_RawContent, _charset);
                    _bodyheaders = part.Headers.Copy();
                    hasText = true;
                    textIndex = i;
                    _hasTextBody = true;
                }
                else
                {
                    // Any other named type ends the walk, while a part with no Content-Type at all
                    // is read as text.
                    if (strType.Length != 0)
                    {
                        break;
                    }

                    _textBody = part.GetText(_RawContent, _charset);
                    _bodyheaders = part.Headers.Copy();
                    hasText = true;
                    textIndex = i;
                    _hasTextBody = true;
                }
            }

            // Taken parts are removed so that they do not become attachments. HTML always follows
            // the text part here, because taking HTML ends the walk, so after the text part is
            // removed the HTML index is one lower.
            if (textIndex != -1)
            {
                parts.RemoveAt(textIndex);
                if (htmlIndex != -1)
                {
                    parts.RemoveAt(htmlIndex - 1);
                }

                return;
            }

            if (htmlIndex != -1)
            {
                parts.RemoveAt(htmlIndex);
            }
        }

        /// <summary>
        /// Decides by the part's own headers, in this order: a Content-Disposition starting with
        /// 'attachment', a Content-Type name parameter, multipart (not an attachment), text/plain
        /// or text/html (not an attachment), and finally any Content-ID or Content-Location
        /// (attachment). Example: an inline image with a Content-ID is an attachment, but a
        /// text/html part with a Content-ID is not.
        /// </summary>
        private bool _isAttachmentPart(ByteCursor pMimePart)
        {
            string value = "";
            int nStart = 0;
            int nEnd = 0;

            if (IdGenerator.FindHeader(pMimePart, "Content-Disposition", ref value, ref nStart, ref nEnd) &&
                string.Compare(value, 0, "attachment", 0, "attachment".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }

            string contentType = "";
            if (IdGenerator.FindHeader(pMimePart, "Content-Type", ref value, ref nStart, ref nEnd))
            {
                IdGenerator.GetMainValue((ByteCursor)value, ref contentType);

                if (IdGenerator.GetParameter((ByteCursor)value, "name", ref value))
                {
                    return true;
                }

                if (string.Compare(contentType, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return false;
                }
            }

            if (string.Compare(contentType, "text/plain", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return false;
            }

            if (string.Compare(contentType, "text/html", StringComparison.OrdinalIgnoreCase) == 0)
            {
                return false;
            }

            if (IdGenerator.FindHeader(pMimePart, "Content-ID", ref value, ref nStart, ref nEnd))
            {
                return true;
            }

            if (IdGenerator.FindHeader(pMimePart, "Content-Location", ref value, ref nStart, ref nEnd))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Finds the body in a part list, where the first non-attachment part decides. A multipart
        /// part is searched recursively and removed if empty. A plain text part followed by an
        /// alternative, related or mixed container is matched with that container's bodies;
        /// otherwise _parseBodyText handles the list.
        /// </summary>
        private void _seekMime(EntryList parts)
        {
            // An empty list sets the body part index to 0 the first time it is reached.
            if (parts.Count == 0)
            {
                if (bodyPartIndex == -1)
                {
                    bodyPartIndex = 0;
                }

                return;
            }

            MimeEntity mimePart;
            int index = -1;

            for (int i = 0; i < parts.Count; i++)
            {
                mimePart = parts[i];
                ByteCursor pMimePart = (ByteCursor)_RawContent;
                pMimePart += mimePart.DataOffset;

                if (!_isAttachmentPart(pMimePart))
                {
                    index = i;
                    break;
                }
            }

            if (index == -1)
            {
                return;
            }

            mimePart = parts[index];
            string strtype = mimePart.Headers.GetValueOfKey("Content-Type").TrimStart(new char[0]);

            if (string.Compare(strtype, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                _seekMime(mimePart.MimeParts);

                if (mimePart.MimeParts.Count == 0)
                {
                    parts.RemoveAt(index);
                }

                return;
            }

            // Clears any text left from an earlier level before choosing again.
            _textBody = "";
            if (string.Compare(strtype, 0, "text/plain", 0, "text/plain".Length, StringComparison.OrdinalIgnoreCase) == 0
                || string.Compare(strtype, "text", StringComparison.OrdinalIgnoreCase) == 0)
            {
                // Looks past the text part for its HTML counterpart. A text/html sibling ends the
                // search, and _parseBodyText below then takes both. A multipart sibling is
                // searched on a copy of its children, which is stored back as its child list when
                // HTML was found there.
                if (parts.Count > 1)
                {
                    for (int j = 1 + index; j < parts.Count; j++)
                    {
                        MimeEntity item = parts[j];
                        string nextType = item.Headers.GetValueOfKey("Content-Type").TrimStart(new char[0]);

                        if (string.Compare(nextType, 0, "text/htm", 0, "text/htm".Length, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            break;
                        }

                        if (string.Compare(nextType, 0, "multipart/alternative", 0, "multipart/alternative".Length, StringComparison.OrdinalIgnoreCase) == 0 ||
                            string.Compare(nextType, 0, "multipart/related", 0, "multipart/related".Length, StringComparison.OrdinalIgnoreCase) == 0 ||
                            string.Compare(nextType, 0, "multipart/mixed", 0, "multipart/mixed".Length, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            EntryList mimeparts = new EntryList();
                            EntryList tempMimeParts = item.MimeParts;

                            for (int k = 0; k < tempMimeParts.Count; k++)
                            {
                                mimeparts.Add(tempMimeParts[k]);
                            }

                            _parseBodyText(mimeparts);

                            // Both bodies came from the container, so the outer text part stays in
                            // the list.
                            if (_hasHtmlBody && _hasTextBody)
                            {
                                item.ChildParts = mimeparts;
                                return;
                            }

                            // The container held only HTML, so the outer text part becomes the
                            // text body and is removed from the list.
                            if (_hasHtmlBody)
                            {
                                item.ChildParts = mimeparts;
                                _textBody = mimePart.GetText(_RawContent, _charset);
                                _hasTextBody = true;
                                parts.RemoveAt(index);
                                return;
                            }

                            // The container held only text, so the outer part replaces it as the
                            // text body and supplies the body headers.
                            if (_hasTextBody)
                            {
                                _textBody = mimePart.GetText(_RawContent, _charset);
                                _bodyheaders = mimePart.Headers.Copy();
                                _hasTextBody = true;
                                parts.RemoveAt(index);
                                return;
                            }

                            // Nothing was taken, but the container's first child is HTML by type,
                            // so it becomes the HTML body and the outer part the text body.
                            if (!_hasTextBody && !_hasHtmlBody && mimeparts.Count > 0)
                            {
                                MimeEntity item2 = mimeparts[0];
                                nextType = item2.Headers.GetValueOfKey("Content-Type").TrimStart(new char[0]);

                                if (string.Compare(nextType, 0, "text/htm", 0, "text/htm".Length, StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    _textBody = mimePart.GetText(_RawContent, _charset);
                                    _bodyheaders = mimePart.Headers.Copy();
                                    _hasTextBody = true;
                                    parts.RemoveAt(index);
                                    _hasHtmlBody = true;
                                    _htmlBody = item2.GetText(_RawContent, _charset);
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            _parseBodyText(parts);
        }

        /// <summary>
        /// Finds the furthest byte that any part in the subtree reaches. Example: a container at
        /// offset 100 with length 50 whose children end at 1200 and 1500 gives 1500 when end starts
        /// at 0.
        /// </summary>
        private void _getPartEnd(MimeEntity part, ref int end)
        {
            int partEnd = part.DataOffset + part.DataLength;
            if (end < partEnd)
            {
                end = partEnd;
            }

            int count = part.MimeParts.Count;
            for (int i = 0; i < count; i++)
            {
                _getPartEnd(part.MimeParts[i], ref end);
            }
        }

        /// <summary>
        /// Builds a MIME tree from the cursor to the end of the buffer; the returned entity is a
        /// container whose children are the parts. A non-multipart input gives one child spanning
        /// to the buffer end, headers included. In a multipart, each part runs from its boundary
        /// line to the next one and nested multiparts are parsed recursively; nRetPos counts the
        /// multipart levels parsed.
        /// </summary>
        private MimeEntity _parseGeneralMime(ByteCursor input, ref int nRetPos)
        {
            MimeEntity mimePart = new MimeEntity();
            ByteCursor mimestart = input.Clone();

            string strType = "";
            string value = "";
            int nStart = 0;
            int nEnd = 0;

            ByteCursor headerPos = mimestart.Clone();
            // Repeats the search past each match and keeps the latest value, stopping once the
            // cursor after a match sits on a CR or LF.
            while (IdGenerator.FindHeader(headerPos, "Content-Type", ref value, ref nStart, ref nEnd))
            {
                headerPos += nEnd;
                strType = value;
                if (headerPos.Current == '\r' || headerPos.Current == '\n')
                {
                    break;
                }
            }

            if (string.Compare(strType, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                MimeEntity single = new MimeEntity();
                single.HeaderFields = _parseHeaders(mimestart.Buffer, mimestart.Position);
                single.DataOffset = mimestart.Position;
                single.DataLength = mimestart.Remaining;
                mimePart.MimeParts.Add(single);
                return mimePart;
            }

            if (string.Compare(strType, 0, "multipart/alternative", 0, "multipart/alternative".Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                _hasAlternativeBody = true;
            }

            mimePart.HeaderFields = _parseHeaders(mimestart.Buffer, mimestart.Position);
            mimePart.DataOffset = mimestart.Position;

            String strBoundary = "";
            IdGenerator.GetParameter((ByteCursor)strType, "boundary", ref strBoundary);

            mimePart.Boundary = strBoundary;
            nRetPos = nRetPos + 1;

            // Boundary lines begin with '--'. The value is capped at 1024 characters before lines
            // are compared with it.
            strBoundary = strBoundary.Insert(0, "--");
            Int32 _nMaxBoundaryLen = 1024;

            if (strBoundary.Length > _nMaxBoundaryLen)
            {
                strBoundary = strBoundary.Substring(0, _nMaxBoundaryLen);
            }

            bool bMatched = false;

            ByteCursor line = mimestart.Clone();
            ByteCursor pendmime = null;

            while ((line = line.NextLine()) != null)
            {
                if (ByteCursor.CompareIgnoreCase(line, strBoundary, strBoundary.Length) != 0)
                {
                    continue;
                }

                // The byte after the boundary must be a space, tab, CR, LF or '-', so a boundary
                // that is only a prefix of a longer token does not match. Example: boundary 'abc'
                // matches '--abc' and '--abc--' but not '--abcd'.
                byte ch = (line.Clone() + strBoundary.Length).Current;
                if (ch != ' ' && ch != '\t' && ch != '\r' && ch != '\n' && ch != '-')
                {
                    continue;
                }

                bMatched = true;

                // The first boundary only opens a part, and each later one closes the open part.
                if (pendmime == null)
                {
                    pendmime = line.Clone();
                    continue;
                }

                // The open part's own Content-Type decides whether it is a nested multipart.
                IdGenerator.FindHeader(pendmime, "Content-Type", ref strType, ref nStart, ref nEnd);

                if (string.Compare(strType, 0, "multipart", 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    // Parse the nested multipart and continue after its last byte.
                    MimeEntity item = _parseGeneralMime(pendmime.Clone(), ref nRetPos);
                    mimePart.MimeParts.Add(item);

                    int itemEnd = 0;
                    // Only when the nested tree reaches past this boundary line, as an unclosed
                    // inner part running to the buffer end does, does the cursor jump to the
                    // tree's end, skip line breaks and move on to the next line.
                    _getPartEnd(item, ref itemEnd);
                    if (itemEnd > line.Position)
                    {
                        line = line.Skip(itemEnd - line.Position);
                        while (line.Peek() == '\r' || line.Peek() == '\n')
                        {
                            line++;
                        }

                        ByteCursor following = line.NextLine();
                        if (following != null)
                        {
                            line = following;
                        }
                    }
                }
                else
                {
                    // A leaf spans from its boundary line to the next one, so DataOffset includes
                    // the boundary line and the headers.
                    MimeEntity sMimePart = new MimeEntity();
                    sMimePart.DataOffset = pendmime.Position;
                    sMimePart.DataLength = pendmime.Remaining;

                    if (line != null)
                    {
                        sMimePart.DataLength = line - pendmime;
                    }

                    sMimePart.HeaderFields = _parseHeaders(pendmime.Buffer, pendmime.Position);

                    // Let's check whether the part is empty
                    if (sMimePart.HeaderFields.Count == 0)
                    {
                        // A part with no headers is kept only when its text is not blank.
                        if (sMimePart.GetText(_RawContent, _charset).Trim("\r\n \t".ToCharArray()).Length > 0)
                        {
                            mimePart.MimeParts.Add(sMimePart);
                        }
                    }
                    else
                    {
                        mimePart.MimeParts.Add(sMimePart);
                    }
                }

                pendmime = null;

                if (line.AtEnd)
                {
                    break;
                }

                // The closing boundary, with '--' after the value, ends the container; any other
                // boundary opens the next part.
                if (ByteCursor.CompareIgnoreCase(line, strBoundary, strBoundary.Length) == 0)
                {
                    if (ByteCursor.CompareExact(line.Clone() + strBoundary.Length, "--", "--".Length) == 0)
                    {
                        break;
                    }

                    pendmime = line.Clone();
                }
            }

            // An unclosed last part runs to the end of the buffer, and it is relabelled text/plain
            // if it claims to be multipart, because its children were not parsed.
            if (pendmime != null)
            {
                MimeEntity sMimePart = new MimeEntity();
                sMimePart.DataOffset = pendmime.Position;
                sMimePart.DataLength = pendmime.Remaining;
                sMimePart.HeaderFields = _parseHeaders(pendmime.Buffer, pendmime.Position);

                if (string.Compare("multipart", 0, sMimePart.HeaderFields.GetValueOfKey("Content-Type"), 0, "multipart".Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    sMimePart.HeaderFields.ReplaceHeader("Content-Type", "text/plain");
                }

                mimePart.MimeParts.Add(sMimePart);
                return mimePart;
            }

            // Boundaries were found, so the parts collected are returned, even if none was kept.
            if (bMatched)
            {
                return mimePart;
            }

            // No boundary matched at all, so the whole multipart is treated as one text/plain part
            // from its start to the buffer end.
            MimeEntity plainPart = new MimeEntity();
            plainPart.HeaderFields = mimePart.Headers.Copy();
            plainPart.HeaderFields.ReplaceHeader("Content-Type", "text/plain");
            plainPart.DataOffset = mimePart.DataOffset;
            plainPart.DataLength = mimestart.Remaining;

            mimePart.MimeParts.Add(plainPart);
            return mimePart;
        }

        /// <summary>
        /// Fills _addrCol from every header named target. The values are joined with commas and
        /// split at ',' or ';' outside double quotes, and each piece is trimmed of quotes, angle
        /// brackets and whitespace before a MailAddress is built. Names are decoded afterwards with
        /// strDefCharset. Example: '"Doe, J" &lt;a&gt;, b' gives two entries, because the comma
        /// inside the quotes does not split.
        /// </summary>
        private void _getAddresses(string target, ref AddressCollection _addrCol, string strDefCharset)
        {
            _addrCol.Clear();

            Int32 nTotal = _headers.Count;
            StringBuilder tempList = new StringBuilder();

            for (Int32 i = 0; i < nTotal; i++)
            {
                MailHeader headItem = _headers[i];
                if (String.Compare(headItem.HeaderKey, target, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    tempList.Append(headItem.HeaderValue.Trim("\r\n \t,;".ToCharArray()));
                    tempList.Append(",");
                }
            }

            Int32 nNameEnd = 0, nFoundAtPos = 0;
            String strAddress = "";

            String strMailSep = ",;\"";
            String strEndSep = "\"<> \t\r\n";
            bool bQuote = false;

            String tmpBuf = tempList.ToString();

            Char[] sep1Chars = strMailSep.ToCharArray();
            Char[] sep2Chars = strEndSep.ToCharArray();

            while (true)
            {
                // The scan finds separators and quotes; a quote only toggles the in-quotes state.
                nFoundAtPos = tmpBuf.IndexOfAny(sep1Chars, nFoundAtPos);

                if (nFoundAtPos == -1)
                {
                    strAddress = tmpBuf.Substring(nNameEnd);

                    // Trim last charactor which is not reserved.
                    strAddress = strAddress.Trim(sep2Chars);

                    // Maybe the string is the named list, such as
                    // group : user1@domain1;user2@domain2; 
                    // so we need to trim these characters.
                    strAddress = strAddress.Trim(",;".ToCharArray());

                    if (strAddress.Length > 0)
                    {
                        _addrCol.Add(new MailAddress(strAddress));
                    }

                    break;
                }

                char ch = tmpBuf[nFoundAtPos];
                if (ch == '\"')
                {
                    bQuote = !bQuote;
                }

                if (!bQuote && ch != '\"')
                {
                    strAddress = tmpBuf.Substring(nNameEnd, nFoundAtPos - nNameEnd).TrimStart("\r\n\t ".ToCharArray());

                    // an encoded name may contain the separator
                    if (string.Compare(strAddress, 0, "=?", 0, "=?".Length, StringComparison.OrdinalIgnoreCase) == 0 &&
                        strAddress.IndexOf("?=") == -1 && tmpBuf.IndexOf("?=", nFoundAtPos) != -1)
                    {
                        // nNameEnd stays where it is, so the piece grows until the next separator
                        // after the encoded-word closes.
                        nFoundAtPos++;
                    }
                    else
                    {
                        strAddress = strAddress.Trim(sep2Chars);

                        if (strAddress.Length > 0)
                        {
                            _addrCol.Add(new MailAddress(strAddress));
                        }

                        nFoundAtPos++;
                        nNameEnd = nFoundAtPos;
                    }
                }
                else
                {
                    nFoundAtPos++;
                }
            }

            String name = "";
            String charSet = "";

            // Names are decoded only after splitting, so separators inside encoded-words were
            // already dealt with.
            Int32 nCount = _addrCol.Count;
            for (Int32 i = 0; i < nCount; i++)
            {
                MailAddress add = _addrCol[i];
                add.Name = IdGenerator.DecodeHeaderText((ByteCursor)add.Name, strDefCharset, ref name, ref charSet);
            }
        }
    }
}
