/*
 * Reads a packed list of typed properties from a byte cursor into an in-memory list, then answers
 * lookups on it and turns selected entries into derived output. ParseMapiProps must run first: it
 * stores a clone of the given cursor in the shared cursor field and appends one MapiProperty per
 * value to the properties list, which every getter searches through FindProperty. BuildVCalendar
 * pulls the subject, identifier, times, privacy and recurrence entries from that list and formats
 * them as VCALENDAR text, folding lines through EscapeIcsText. DecompressRtfBody reads the
 * compressed body entry and either copies it or expands it with DecompressLzfu. All numbers in the
 * stream are read little-endian.
 */
using IxneVexMail;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace IxneVexMail
{
    /// <summary>
    /// One decoded value: the raw little-endian bytes as read from the stream, plus the type and
    /// tag they were stored under. Variable-length types yield one instance per value, and all of
    /// them share the same tag.
    /// </summary>
    internal class MapiProperty
    {
        public byte[] Data;
        public PropertyType PropType;
        public MapiPropertyTag PropTag;
    }

    class TnefReader
    {
        /// <summary>
        /// Window size for back-references in DecompressLzfu; each offset is taken inside a
        /// 4096-byte block of the output.
        /// </summary>
        private const int RingBufferSize = 4096;
        /// <summary>
        /// Tag ids at or above this value are followed by a GUID and name data before their value.
        /// </summary>
        private const int NamedPropertyBase = 32768;
        /// <summary>
        /// Header value that makes DecompressRtfBody copy the body bytes unchanged.
        /// </summary>
        private const uint UncompressedMagic = 1095517517u;
        /// <summary>
        /// Header value that makes DecompressRtfBody expand the body with DecompressLzfu.
        /// </summary>
        private const uint CompressedMagic = 1967544908u;
        /// <summary>
        /// Reports the position of the cursor that ParseMapiProps stored and advanced, so after
        /// parsing it shows how far the reads went.
        /// </summary>
        public int StreamPosition()
        {
            return cursor.Position;
        }
        /// <summary>
        /// Returns the raw 64-bit value of a SysTime entry. It gives 0 when the tag is missing, has
        /// another type or holds fewer than 8 bytes. Only the first 8 bytes are read, so a
        /// multi-valued entry yields its first value.
        /// </summary>
        public long GetFileTime(MapiPropertyTag tag)
        {
            MapiProperty property = FindProperty(tag);
            if (property == null)
            {
                return 0L;
            }
            if (property.PropType != PropertyType.SysTime)
            {
                return 0L;
            }
            if (property.Data.Length >= 8)
            {
                return ToInt64(property.Data);
            }
            return 0L;
        }
        /// <summary>
        /// Builds the calendar text in a fixed order: the BEGIN lines, then the caller's header
        /// verbatim, then the event fields. The header is appended without escaping, so it must
        /// already end in CRLF. When neither object-id entry exists, the method returns an empty
        /// string and discards all text built so far.
        /// </summary>
        public string BuildVCalendar(int codePage, string header, string defaultDescription, string extraLine1, string extraLine2)
        {
            string result = "BEGIN:VCALENDAR\r\n";
            result += "PRODID:IxneVexMail VCAL Convertor 2007\r\n";
            result += "VERSION:2.0\r\n";
            result += header;
            result += "BEGIN:VEVENT\r\n";
            // Subject falls back to ConversationTopic. If both are empty, the caller's
            // defaultDescription is used for DESCRIPTION.
            string text = GetStringProperty(MapiPropertyTag.Subject, codePage);
            if (text.Length == 0)
            {
                text = GetStringProperty(MapiPropertyTag.ConversationTopic, codePage);
            }
            string description = text;
            if (description.Length == 0)
            {
                description = defaultDescription;
            }
            // EscapeIcsText returns an empty string for empty input, so blank extra lines add
            // nothing; non-empty ones end with CRLF.
            result += EscapeIcsText(extraLine1);
            result += EscapeIcsText(extraLine2);
            string descriptionLine = "DESCRIPTION:";
            descriptionLine += description;
            result += EscapeIcsText(descriptionLine);
            byte[] objectId = GetBytesProperty(MapiPropertyTag.GlobalObjectId);
            if (objectId == null)
            {
                objectId = GetBytesProperty(MapiPropertyTag.CleanGlobalObjectId);
            }
            if (objectId == null)
            {
                return "";
            }
            string uidLine = "UID:";
            // Each byte becomes two uppercase hex digits; for example, bytes 04 A0 give UID:04A0.
            for (int i = 0; i < objectId.Length; i++)
            {
                byte b = objectId[i];
                uidLine += b.ToString("X2");
            }
            result += EscapeIcsText(uidLine);
            // GetIntProperty yields 0 when the entry is missing or not exactly 4 bytes long, so a
            // SEQUENCE line is written in every case.
            int sequence = GetIntProperty(MapiPropertyTag.AppointmentSequence);
            result += string.Format("SEQUENCE:{0}\r\n", new object[] { sequence });
            // SUMMARY comes from ConversationTopic only and is skipped when that is empty, unlike
            // DESCRIPTION, which tries Subject first.
            text = GetStringProperty(MapiPropertyTag.ConversationTopic, codePage);
            if (text.Length > 0)
            {
                result += EscapeIcsText(string.Format("SUMMARY:{0}", new object[] { text }));
            }
            // Where is preferred; Location is read only when Where is empty or absent.
            text = GetStringProperty(MapiPropertyTag.Where, codePage);
            if (text.Length == 0)
            {
                text = GetStringProperty(MapiPropertyTag.Location, codePage);
            }
            if (text.Length > 0)
            {
                result += EscapeIcsText(string.Format("LOCATION:{0}", new object[] { text }));
            }
            // The whole-time tags take precedence over the common ones, and the chosen property
            // must hold at least 8 bytes to be used.
            MapiProperty property = FindProperty(MapiPropertyTag.AppointmentStartWhole);
            if (property == null)
            {
                property = FindProperty(MapiPropertyTag.CommonStart);
            }
            if (property != null && property.Data.Length >= 8)
            {
                long startTime = ToInt64(property.Data);
                DateTime start = DateTime.UtcNow;
                // FromFileTimeUtc throws for values outside DateTime's range. The exception is
                // swallowed, and the current UTC time is written instead.
                try
                {
                    start = DateTime.FromFileTimeUtc(startTime);
                }
                catch (Exception)
                {
                }
                if (start.Second != 0)
                {
                    start = start.AddMinutes((double)7);
                    start = start.AddSeconds((double)(60 - start.Second));
                }
                // Each field is zero-padded to four or two digits, giving the basic UTC form with
                // a T between date and time and a trailing Z.
                result += string.Format("DTSTART:{0}{1}{2}T{3}{4}{5}Z\r\n", new object[]{
                    start.Year.ToString("d4"),
                    start.Month.ToString("d2"),
                    start.Day.ToString("d2"),
                    start.Hour.ToString("d2"),
                    start.Minute.ToString("d2"),
                    start.Second.ToString("d2")
                });
            }
            // Uses the same lookup, fallback and conversion as the start time, written as DTEND.
            property = FindProperty(MapiPropertyTag.AppointmentEndWhole);
            if (property == null)
            {
                property = FindProperty(MapiPropertyTag.CommonEnd);
            }
            if (property != null && property.Data.Length >= 8)
            {
                long endTime = ToInt64(property.Data);
                DateTime end = DateTime.UtcNow;
                try
                {
                    end = DateTime.FromFileTimeUtc(endTime);
                }
                catch (Exception)
                {
                }
                if (end.Second != 0)
                {
                    end = end.AddMinutes((double)7);
                    end = end.AddSeconds((double)(60 - end.Second));
                }
                result += string.Format("DTEND:{0}{1}{2}T{3}{4}{5}Z\r\n", new object[]{
                    end.Year.ToString("d4"),
                    end.Month.ToString("d2"),
                    end.Day.ToString("d2"),
                    end.Hour.ToString("d2"),
                    end.Minute.ToString("d2"),
                    end.Second.ToString("d2")
                });
            }
            // DTSTAMP has no fallback tag; it is left out when ClientSubmitTime is absent or
            // shorter than 8 bytes.
            property = FindProperty(MapiPropertyTag.ClientSubmitTime);
            if (property != null && property.Data.Length >= 8)
            {
                long stampTime = ToInt64(property.Data);
                DateTime stamp = DateTime.UtcNow;
                try
                {
                    stamp = DateTime.FromFileTimeUtc(stampTime);
                }
                catch (Exception)
                {
                }
                if (stamp.Second != 0)
                {
                    stamp = stamp.AddMinutes((double)7);
                    stamp = stamp.AddSeconds((double)(60 - stamp.Second));
                }
                result += string.Format("DTSTAMP:{0}{1}{2}T{3}{4}{5}Z\r\n", new object[]{
                    stamp.Year.ToString("d4"),
                    stamp.Month.ToString("d2"),
                    stamp.Day.ToString("d2"),
                    stamp.Hour.ToString("d2"),
                    stamp.Minute.ToString("d2"),
                    stamp.Second.ToString("d2")
                });
            }
            // Any nonzero value, including a negative one, marks the event private; a missing
            // entry counts as 0 and gives CLASS:PUBLIC.
            result += GetIntProperty(MapiPropertyTag.Private) == 0 ? "CLASS:PUBLIC\r\n" : "CLASS:PRIVATE\r\n";
            // The recurrence rule is emitted only when AppointmentRecur exists. DayInterval is
            // read as a 16-bit count and is dropped when shorter than 2 bytes, which makes
            // BuildRecurrenceRule leave INTERVAL out of daily rules.
            byte[] recurrence = GetBytesProperty(MapiPropertyTag.AppointmentRecur);
            byte[] interval = GetBytesProperty(MapiPropertyTag.DayInterval);
            if (recurrence != null)
            {
                if (interval != null && interval.Length < 2)
                {
                    interval = null;
                }
                result += BuildRecurrenceRule(recurrence, interval);
            }
            result += "END:VEVENT\r\n";
            result += "END:VCALENDAR\r\n";
            return result;
        }
        /// <summary>
        /// Walks the stream as a 4-byte entry count followed by entries, each made of a 2-byte
        /// type, a 2-byte tag id and the value data. Entries are appended to properties without
        /// clearing it, so a second call adds to the earlier entries and FindProperty keeps
        /// returning the first match. Any short read throws.
        /// </summary>
        public void ParseMapiProps(ByteCursor source)
        {
            // Parses from a clone stored in the shared field, which ReadBytes advances and
            // StreamPosition reports.
            cursor = source.Clone();
            byte[] buffer = new byte[4];
            if (!ReadBytes(buffer, 4))
            {
                throw new Exception("Failed to parse MAPIPROPS data.");
            }
            // The 4-byte little-endian count; a count of 0 or less runs no iterations.
            int count = ToInt32(buffer);
            for (int i = 0; i < count; i++)
            {
                if (!ReadBytes(buffer, 2))
                {
                    throw new Exception("Failed to parse MAPIPROPS data.");
                }
                uint type = ToUInt16(buffer);
                if (!ReadBytes(buffer, 2))
                {
                    throw new Exception("Failed to parse MAPIPROPS data.");
                }
                uint tagId = ToUInt16(buffer);
                // Bit 4096 flags a multi-valued entry. It is cleared so the switch below sees the
                // base type; for example, 4099 becomes 3.
                bool multiValued = (type & 4096u) != 0u;
                if (multiValued)
                {
                    type -= 4096u;
                }
                // Unsupported types and tag id 0 are skipped before any value bytes are read.
                if (!IsSupportedType((int)type) || tagId == 0u)
                {
                    continue;
                }
                // Named entries carry a 16-byte GUID and a 4-byte kind word after the tag. A
                // positive kind is used as a count of length-prefixed names, each skipped with its
                // length rounded up to a multiple of 4. Otherwise, the next 4 bytes replace tagId.
                if (tagId >= NamedPropertyBase)
                {
                    byte[] guid = new byte[Marshal.SizeOf<Guid>()];
                    if (!ReadBytes(guid, guid.Length))
                    {
                        throw new Exception("Failed to parse MAPIPROPS data.");
                    }
                    if (!ReadBytes(buffer, 4))
                    {
                        throw new Exception("Failed to parse MAPIPROPS data.");
                    }
                    int kind = ToInt32(buffer);
                    if (kind > 0)
                    {
                        for (int j = 0; j < kind; j++)
                        {
                            if (!ReadBytes(buffer, 4))
                            {
                                throw new Exception("Failed to parse MAPIPROPS data.");
                            }
                            int nameLength = ToInt32(buffer);
                            // Rounds up to a multiple of 4; for example, 5 becomes 8 and 8 stays
                            // 8.
                            nameLength = (nameLength + 3 & -4);
                            // The length is checked before advancing, so a name longer than the
                            // remaining data throws instead of moving the cursor past the end.
                            if (cursor.Remaining < nameLength)
                            {
                                throw new Exception("Failed to parse MAPIPROPS data.");
                            }
                            cursor += nameLength;
                        }
                    }
                    else
                    {
                        if (!ReadBytes(buffer, 4))
                        {
                            throw new Exception("Failed to parse MAPIPROPS data.");
                        }
                        tagId = (uint)ToInt32(buffer);
                    }
                }
                // Single-valued and variable-length entries read one value here. Multi-valued
                // fixed-size entries first read a 4-byte value count, which scales the byte size
                // below.
                int fixedCount = 1;
                if (multiValued && type != 0u && type != 13u && type != 30u && type != 31u && type != 258u)
                {
                    if (!ReadBytes(buffer, 4))
                    {
                        throw new Exception("Failed to parse MAPIPROPS data.");
                    }
                    fixedCount = ToInt32(buffer);
                }
                // Types are grouped by value size. The fixed-size groups store all values of an
                // entry in one property.
                switch (type)
                {
                    case 2u:
                    case 3u:
                    case 4u:
                    case 10u:
                    case 11u:
                        {
                            // Four bytes per value; for example, a multi-valued entry with count 3
                            // reads 12 bytes into one property.
                            int size = 4 * fixedCount;
                            MapiProperty property = new MapiProperty();
                            property.PropTag = (MapiPropertyTag)((int)tagId);
                            property.PropType = (PropertyType)((int)type);
                            property.Data = new byte[size];
                            if (!ReadBytes(property.Data, size))
                            {
                                throw new Exception("Failed to parse MAPIPROPS data.");
                            }
                            properties.Add(property);
                            break;
                        }
                    case 5u:
                    case 6u:
                    case 7u:
                    case 20u:
                    case 64u:
                        {
                            // Eight bytes per value, the size later read by ToInt64, GetFileTime
                            // and TryGetFileTime.
                            int size = 8 * fixedCount;
                            MapiProperty property = new MapiProperty();
                            property.PropTag = (MapiPropertyTag)((int)tagId);
                            property.PropType = (PropertyType)((int)type);
                            property.Data = new byte[size];
                            if (!ReadBytes(property.Data, size))
                            {
                                throw new Exception("Failed to parse MAPIPROPS data.");
                            }
                            properties.Add(property);
                            break;
                        }
                    case 72u:
                        {
                            // Marshal.SizeOf<Guid>() is 16, so each value takes 16 bytes.
                            int size = Marshal.SizeOf<Guid>() * fixedCount;
                            MapiProperty property = new MapiProperty();
                            property.PropTag = (MapiPropertyTag)((int)tagId);
                            property.PropType = (PropertyType)((int)type);
                            property.Data = new byte[size];
                            if (!ReadBytes(property.Data, size))
                            {
                                throw new Exception("Failed to parse MAPIPROPS data.");
                            }
                            properties.Add(property);
                            break;
                        }
                    case 0u:
                    case 13u:
                    case 30u:
                    case 31u:
                    case 258u:
                        {
                            // Variable-length types always start with a 4-byte value count,
                            // whether or not the multi-valued bit was set.
                            if (!ReadBytes(buffer, 4))
                            {
                                throw new Exception("Failed to parse MAPIPROPS data.");
                            }
                            int valueCount = ToInt32(buffer);
                            for (int j = 0; j < valueCount; j++)
                            {
                                if (!ReadBytes(buffer, 4))
                                {
                                    throw new Exception("Failed to parse MAPIPROPS data.");
                                }
                                // Each value has a 4-byte length and is padded to a 4-byte
                                // boundary. For example, length 5 reads 5 bytes into Data and then
                                // skips 3 padding bytes.
                                int paddedLength = ToInt32(buffer);
                                int length = paddedLength;
                                paddedLength = (paddedLength + 3 & -4);
                                MapiProperty property = new MapiProperty();
                                property.PropTag = (MapiPropertyTag)((int)tagId);
                                property.PropType = (PropertyType)((int)type);
                                property.Data = new byte[length];
                                if (!ReadBytes(property.Data, length))
                                {
                                    throw new Exception("Failed to parse MAPIPROPS data.");
                                }
                                properties.Add(property);
                                // Skips the padding so the next length word starts on the
                                // boundary.
                                cursor += paddedLength - length;
                            }
                            break;
                        }
                    default:
                        break;
                }
            }
        }
        /// <summary>
        /// True when any entry with the tag was parsed, whatever its type or size.
        /// </summary>
        public bool HasProperty(MapiPropertyTag tag)
        {
            return FindProperty(tag) != null;
        }
        /// <summary>
        /// Reads only entries of exactly 4 bytes. Missing or other-sized entries give 0, so callers
        /// cannot tell a stored 0 from an absent entry.
        /// </summary>
        public int GetIntProperty(MapiPropertyTag tag)
        {
            MapiProperty property = FindProperty(tag);
            if (property != null && property.Data.Length == 4)
            {
                return ToInt32(property.Data);
            }
            return 0;
        }
        /// <summary>
        /// False for a missing entry as well as for zero or negative values.
        /// </summary>
        public bool IsIntPropertyPositive(MapiPropertyTag tag)
        {
            return GetIntProperty(tag) > 0;
        }
        /// <summary>
        /// Decoding depends on the stored type. Unicode entries are read as UTF-16. String8,
        /// Binary, Unspecified and Object entries use the encoding named by
        /// IdGenerator.GetCharsetName(codePage). Any other type, or a missing tag, gives an empty
        /// string. Trailing NUL characters are trimmed in every case.
        /// </summary>
        public string GetStringProperty(MapiPropertyTag tag, int codePage)
        {
            string result = "";
            MapiProperty property = FindProperty(tag);
            if (property != null)
            {
                if (property.PropType == PropertyType.Unicode)
                {
                    result = Encoding.Unicode.GetString(property.Data, 0, property.Data.Length);
                }
                else if (property.PropType == PropertyType.String8 || property.PropType == PropertyType.Binary
                    || property.PropType == PropertyType.Unspecified || property.PropType == PropertyType.Object)
                {
                    result = Encoding.GetEncoding(IdGenerator.GetCharsetName(codePage)).GetString(property.Data, 0, property.Data.Length);
                }
            }
            return result.TrimEnd("\0".ToCharArray());
        }
        /// <summary>
        /// Returns the stored Data array itself, or null when the tag is absent.
        /// </summary>
        public byte[] GetBytesProperty(MapiPropertyTag tag)
        {
            MapiProperty property = FindProperty(tag);
            if (property != null)
            {
                return property.Data;
            }
            return null;
        }
        public byte[] GetHtmlBytes()
        {
            return GetBytesProperty(MapiPropertyTag.Html);
        }
        /// <summary>
        /// Lists the type codes ParseMapiProps accepts; entries with any other code are skipped.
        /// </summary>
        bool IsSupportedType(int type)
        {
            switch (type)
            {
                case 0:
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                case 10:
                case 11:
                case 13:
                case 20:
                case 30:
                case 31:
                case 64:
                case 72:
                case 258:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Escapes CRLF as \n and commas as \, and then folds the text with CRLF plus a space. Code
        /// units below 254 count as one column and others as two. For example, 80 one-column chars
        /// give a first line of 75 chars, then the fold, then the remaining 5. Empty input returns
        /// empty, without a CRLF.
        /// </summary>
        public static string EscapeIcsText(string text)
        {
            if (text.Length == 0)
            {
                return text;
            }
            text = text.Replace("\r\n", "\\n");
            text = text.Replace(",", "\\,");
            int width = 0;
            string result = "";
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (Convert.ToUInt32(text[i]) < 254u)
                {
                    width++;
                }
                else
                {
                    width += 2;
                }
                if (width == 76)
                {
                    result += text.Substring(start, i - start);
                    result += "\r\n ";
                    width = 0;
                    start = i;
                }
                else if (width == 75 && i < text.Length - 1 && Convert.ToUInt32(text[i + 1]) >= 254u)
                {
                    result += text.Substring(start, i - start);
                    result += "\r\n ";
                    width = 0;
                    start = i;
                }
                // The last iteration flushes the remaining segment, so the text after the final
                // fold is kept.
                if (i == text.Length - 1)
                {
                    result += text.Substring(start, text.Length - start);
                }
            }
            // Trim removes leading or trailing spaces, tabs and line breaks of the input before
            // the single closing CRLF is added.
            result = result.Trim(" \t\r\n".ToCharArray());
            result += "\r\n";
            return result;
        }
        /// <summary>
        /// Combines the two bytes as high*256 + low; for example, high 1 and low 44 give 300. The
        /// result is a signed short, so a high byte of 128 or more gives a negative number.
        /// </summary>
        static short MakeShort(byte high, byte low)
        {
            return (short)(high << 8 | low);
        }
        /// <summary>
        /// Maps a fixed table of byte pairs to month numbers 1 to 12. Any pair not in the table
        /// gives 0, which BuildRecurrenceRule writes as BYMONTH=0.
        /// </summary>
        static int GetMonthFromOffset(byte high, byte low)
        {
            switch (high)
            {
                case 0:
                    switch (low)
                    {
                        case 0:
                            return 1;
                        case 163:
                            return 5;
                        case 174:
                            return 11;
                    }
                    break;
                case 32:
                    if (low == 250)
                    {
                        return 7;
                    }
                    break;
                case 64:
                    if (low == 250)
                    {
                        return 4;
                    }
                    break;
                case 96:
                    if (low == 81)
                    {
                        return 6;
                    }
                    if (low == 174)
                    {
                        return 2;
                    }
                    break;
                case 128:
                    if (low == 168)
                    {
                        return 8;
                    }
                    break;
                case 160:
                    if (low == 255)
                    {
                        return 10;
                    }
                    break;
                case 192:
                    if (low == 86)
                    {
                        return 12;
                    }
                    break;
                case 224:
                    if (low == 75)
                    {
                        return 3;
                    }
                    if (low == 86)
                    {
                        return 9;
                    }
                    break;
            }
            return 0;
        }
        /// <summary>
        /// Bit 0 stands for SU through bit 6 for SA, joined in week order with commas. For example,
        /// 42 (bits 1, 3 and 5) gives MO,WE,FR, and 0 gives an empty string; bit 7 is ignored.
        /// </summary>
        static string FormatWeekDays(byte days)
        {
            string result = "";
            if ((days & 1) == 1)
            {
                result += "SU,";
            }
            if ((days & 2) == 2)
            {
                result += "MO,";
            }
            if ((days & 4) == 4)
            {
                result += "TU,";
            }
            if ((days & 8) == 8)
            {
                result += "WE,";
            }
            if ((days & 16) == 16)
            {
                result += "TH,";
            }
            if ((days & 32) == 32)
            {
                result += "FR,";
            }
            if ((days & 64) == 64)
            {
                result += "SA,";
            }
            result = result.TrimEnd(",".ToCharArray());
            return result;
        }
        /// <summary>
        /// Reads fields at fixed byte offsets of the recurrence blob. Byte 4 selects daily, weekly,
        /// monthly or yearly, byte 6 the monthly or yearly kind, and byte 14 the interval. Bytes
        /// from 22 on hold day and count data, whose positions shift by four in some branches.
        /// Blobs shorter than 31 bytes, or with another value at byte 4, give an empty string;
        /// otherwise the rule goes through EscapeIcsText.
        /// </summary>
        static string BuildRecurrenceRule(byte[] pattern, byte[] interval)
        {
            string rule = "";
            if (pattern.Length < 31)
            {
                return rule;
            }
            switch (pattern[4])
            {
                case 10:
                    rule = "RRULE:FREQ=DAILY";
                    // Codes 33 to 35 at byte 22 give an interval rule, with COUNT only for 33 and
                    // 34. Code 62 gives a weekday-only rule whose count code and value sit four
                    // bytes later.
                    if (pattern[22] == 35 || pattern[22] == 34 || pattern[22] == 33)
                    {
                        if (interval != null)
                        {
                            rule += string.Format(";INTERVAL={0}", new object[] { ToUInt16(interval) });
                        }
                        if (pattern[22] == 34 || pattern[22] == 33)
                        {
                            // The count is little-endian at bytes 26 and 27; for example, 0A 00
                            // gives COUNT=10.
                            rule += string.Format(";COUNT={0}", new object[] { MakeShort(pattern[27], pattern[26]) });
                        }
                    }
                    else if (pattern[22] == 62)
                    {
                        rule += ";BYDAY=MO,TU,WE,TH,FR";
                        if (pattern[26] == 34 || pattern[26] == 33)
                        {
                            rule += string.Format(";COUNT={0}", new object[] { MakeShort(pattern[31], pattern[30]) });
                        }
                    }
                    break;
                case 11:
                    // The weekly interval is the single byte 14, so it ranges from 0 to 255; the
                    // weekday mask is byte 22.
                    rule = string.Format("RRULE:FREQ=WEEKLY;INTERVAL={0};BYDAY={1}", new object[]
                    {
                        (int)pattern[14],
                        FormatWeekDays(pattern[22])
                    });
                    if (pattern[26] == 34 || pattern[26] == 33)
                    {
                        rule += string.Format(";COUNT={0}", new object[] { MakeShort(pattern[31], pattern[30]) });
                    }
                    break;
                case 12:
                    rule = "RRULE:FREQ=MONTHLY";
                    // Kind 2 gives a fixed day of the month from byte 22. Kind 3 gives a weekday
                    // mask with a position from byte 26, where 5 is written as -1, and moves the
                    // count fields to bytes 30, 34 and 35.
                    if (pattern[6] == 2)
                    {
                        rule += string.Format(";INTERVAL={0};BYMONTHDAY={1}", new object[]
                        {
                            (int)pattern[14],
                            (int)pattern[22]
                        });
                        if (pattern[26] == 34 || pattern[26] == 33)
                        {
                            rule += string.Format(";COUNT={0}", new object[] { MakeShort(pattern[31], pattern[30]) });
                        }
                    }
                    else if (pattern[6] == 3)
                    {
                        rule += string.Format(";BYDAY={0};BYSETPOS={1};INTERVAL={2}", new object[]
                        {
                            FormatWeekDays(pattern[22]),
                            pattern[26] != 5 ? (int)pattern[26] : -1,
                            (int)pattern[14]
                        });
                        if (pattern[30] == 34 || pattern[30] == 33)
                        {
                            rule += string.Format(";COUNT={0}", new object[] { MakeShort(pattern[35], pattern[34]) });
                        }
                    }
                    break;
                case 13:
                    // Yearly rules follow the monthly layout: kind 2 adds BYMONTHDAY, and kind 3
                    // adds BYDAY and BYSETPOS. For both kinds, the count is read from bytes 30, 34
                    // and 35, unlike monthly kind 2.
                    rule = string.Format("RRULE:FREQ=YEARLY;BYMONTH={0}", new object[]
                    {
                        GetMonthFromOffset(pattern[10], pattern[11])
                    });
                    if (pattern[6] == 2)
                    {
                        rule += string.Format(";BYMONTHDAY={0}", new object[] { (int)pattern[22] });
                    }
                    else if (pattern[6] == 3)
                    {
                        rule += string.Format(";BYDAY={0};BYSETPOS={1}", new object[]
                        {
                            FormatWeekDays(pattern[22]),
                            pattern[26] != 5 ? (int)pattern[26] : -1
                        });
                    }
                    if (pattern[30] == 34 || pattern[30] == 33)
                    {
                        rule += string.Format(";COUNT={0}", new object[] { MakeShort(pattern[35], pattern[34]) });
                    }
                    break;
                default:
                    return rule;
            }
            return EscapeIcsText(rule);
        }
        /// <summary>
        /// Returns the body bytes from the RtfCompressed entry. It gives null when the entry is
        /// missing, when the header carries another magic value, or when the size exceeds what the
        /// remaining data can supply. The header is four little-endian words, of which only the
        /// second (the raw size) and the third (the magic value) are used.
        /// </summary>
        public byte[] DecompressRtfBody()
        {
            byte[] result = null;
            byte[] compressed = GetBytesProperty(MapiPropertyTag.RtfCompressed);
            if (compressed == null)
            {
                return result;
            }
            ByteCursor reader = (ByteCursor)compressed;
            byte[] header = new byte[4];
            ReadBytes(reader, header, 4);
            ReadBytes(reader, header, 4);
            uint rawSize = (uint)ToInt32(header);
            ReadBytes(reader, header, 4);
            uint magic = (uint)ToInt32(header);
            ReadBytes(reader, header, 4);
            if (magic == UncompressedMagic)
            {
                // A plain body must fit entirely in the remaining bytes; the copy starts right
                // after the header.
                if ((long)rawSize > (long)reader.Remaining)
                {
                    return result;
                }
                result = new byte[(int)rawSize];
                Buffer.BlockCopy(reader.Bytes, reader.Position, result, 0, (int)rawSize);
            }
            else if (magic == CompressedMagic)
            {
                // Eight references of up to 17 bytes each cost 17 input bytes (one flag byte plus
                // 16). So the output can be at most 8 times the input, and larger sizes are
                // rejected.
                if ((long)rawSize > (long)reader.Remaining * 8)
                {
                    return result;
                }
                result = DecompressLzfu(reader, rawSize);
            }
            return result;
        }

        /// <summary>
        /// Expands the compressed stream into an output array preloaded with a fixed RTF text
        /// prefix, which back-references may copy from. A flag byte precedes each group of eight
        /// items and is consumed least-significant bit first: bit 1 means a 2-byte back-reference,
        /// and bit 0 a literal byte. Decoding stops when the output holds rawSize bytes past the
        /// prefix or the input runs short, and the prefix is stripped from the result.
        /// </summary>
        byte[] DecompressLzfu(ByteCursor reader, uint rawSize)
        {
            byte[] dictionary = Encoding.UTF8.GetBytes("{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\n\r\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx");
            int prefixLength = dictionary.Length;
            int flagCount = 0;
            int flags = 0;
            byte[] output = new byte[prefixLength + (long)rawSize];
            Buffer.BlockCopy(dictionary, 0, output, 0, prefixLength);
            int outPos = prefixLength;
            while (outPos < (long)rawSize + prefixLength)
            {
                // Every eighth item, starting with the first, loads a new flag byte; the items in
                // between shift the current one right.
                if (flagCount++ % 8 == 0)
                {
                    if (reader.Remaining < 1)
                    {
                        break;
                    }
                    flags = reader.PeekByte();
                    reader++;
                }
                else
                {
                    flags >>= 1;
                }
                if ((flags & 1) == 1)
                {
                    if (reader.Remaining < 2)
                    {
                        break;
                    }
                    int offset = reader.PeekByte();
                    reader++;
                    int length = reader.PeekByte();
                    reader++;
                    // The 12-bit offset comes from the first byte and the high nibble of the
                    // second. The length is the low nibble plus 2, so 2 to 17 bytes. For example,
                    // bytes 12 34 give offset 0x123 and length 6.
                    offset = (offset << 4 | length >> 4);
                    length = (length & 15) + 2;
                    // The offset is placed in the 4096-byte block that holds outPos, and moves one
                    // block back if that lands at or after outPos. For example, outPos 5000 with
                    // offset 100 gives 4196, but offset 1000 gives 5096, which becomes 1000.
                    offset = (outPos / RingBufferSize * RingBufferSize + offset);
                    if (offset >= outPos)
                    {
                        offset -= RingBufferSize;
                    }
                    if (offset < 0)
                    {
                        throw new Exception("Failed to decompress RTF data.");
                    }
                    int end = offset + length;
                    // Copies one byte at a time, so a source overlapping the bytes being written
                    // repeats them. For example, a source one byte behind outPos with length 4
                    // writes that byte four times. Writing stops at the end of the output array.
                    while (offset < end && outPos < output.Length)
                    {
                        output[outPos++] = output[offset++];
                    }
                }
                else
                {
                    if (reader.Remaining < 1)
                    {
                        break;
                    }
                    output[outPos++] = reader.PeekByte();
                    reader++;
                }
            }
            // When the last output byte is 0, the result is one byte shorter than rawSize.
            if (rawSize > 0u && output[output.Length - 1] == 0)
            {
                rawSize -= 1u;
            }
            byte[] result = new byte[(int)rawSize];
            Buffer.BlockCopy(output, prefixLength, result, 0, (int)rawSize);
            return result;
        }
        /// <summary>
        /// Sets value and returns true only for an entry of exactly 8 bytes that converts. If the
        /// conversion fails, value is left at the current UTC time and false is returned. When the
        /// entry is missing or not 8 bytes long, value is untouched.
        /// </summary>
        public bool TryGetFileTime(MapiPropertyTag tag, ref DateTime value)
        {
            MapiProperty property = FindProperty(tag);
            if (property == null || property.Data.Length != 8)
            {
                return false;
            }
            long fileTime = ToInt64(property.Data);
            value = DateTime.UtcNow;
            try
            {
                value = DateTime.FromFileTimeUtc(fileTime);
                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// A linear search that returns the first entry with the tag. Later duplicates, such as the
        /// further values of a variable-length entry, are never returned.
        /// </summary>
        MapiProperty FindProperty(MapiPropertyTag tag)
        {
            MapiProperty result = null;
            int count = properties.Count;
            for (int i = 0; i < count; i++)
            {
                MapiProperty property = properties[i];
                if (property.PropTag == tag)
                {
                    result = property;
                    break;
                }
            }
            return result;
        }
        /// <summary>
        /// Copies count bytes from the shared cursor and advances it. On a short read, nothing is
        /// copied, the cursor stays put and false is returned.
        /// </summary>
        bool ReadBytes(byte[] target, int count)
        {
            if (cursor.Remaining >= count)
            {
                Buffer.BlockCopy(cursor.Bytes, cursor.Position, target, 0, count);
                cursor += count;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Performs the same check and copy as the instance overload, but reads from source instead
        /// of the shared cursor.
        /// </summary>
        static bool ReadBytes(ByteCursor source, byte[] target, int count)
        {
            if (source.Remaining >= count)
            {
                Buffer.BlockCopy(source.Bytes, source.Position, target, 0, count);
                source += count;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Little-endian: bytes 01 02 00 00 give 513, and a last byte of 128 or more gives a
        /// negative value.
        /// </summary>
        static int ToInt32(byte[] data)
        {
            return data[0] + (data[1] << 8) + (data[2] << 16) + (data[3] << 24);
        }
        /// <summary>
        /// Little-endian over the first 8 bytes; any later bytes are ignored.
        /// </summary>
        static long ToInt64(byte[] data)
        {
            return data[0] + (data[1] << 8) + (data[2] << 16) + ((long)data[3] << 24) + ((long)data[4] << 32) + ((long)data[5] << 40) + ((long)data[6] << 48) + ((long)data[7] << 56);
        }
        /// <summary>
        /// Little-endian over the first 2 bytes; for example, 2C 01 gives 300.
        /// </summary>
        static ushort ToUInt16(byte[] data)
        {
            return (ushort)(data[0] + (data[1] << 8));
        }
        /// <summary>
        /// Lists every parsed entry, duplicates included, as its tag and its value text decoded
        /// with code page 65001. Types that GetStringProperty does not decode show an empty value,
        /// and each line's text comes from the first entry with that tag.
        /// </summary>
        public string DescribeProperties()
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < properties.Count; i++)
            {
                MapiProperty property = properties[i];
                builder.Append(string.Format("{0}: {1}\r\n", new object[] { property.PropTag, GetStringProperty(property.PropTag, 65001) }));
            }
            return builder.ToString();
        }
        /// <summary>
        /// Parsed entries in stream order; only ParseMapiProps adds to this list.
        /// </summary>
        private List<MapiProperty> properties = new List<MapiProperty>();
        /// <summary>
        /// Shared read position for ParseMapiProps, ReadBytes and StreamPosition, replaced by a
        /// clone at each parse.
        /// </summary>
        private ByteCursor cursor = new ByteCursor();
    }
}
