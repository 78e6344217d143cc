/*
 * Decodes a serialized MAPI property block into an in-memory list and turns selected properties
 * into calendar text or message bodies. ParseProperties must run first. It walks the
 * count-prefixed records with its own cursor and appends one MapiProperty per value. Every getter
 * afterward looks values up in that list by tag through FindProperty, returning zero, an empty
 * string or null when a tag is absent. BuildVCalendarEvent reads subject, identifier, time,
 * privacy and recurrence properties and assembles a VCALENDAR/VEVENT block, folding each line
 * through EscapeVCalText and BuildRecurrenceRule. GetRtfBody reads the compressed RTF property and
 * either copies its bytes out or expands them with DecompressRtf.
 */
using System;
using System.Text;
using System.Collections.Generic;
namespace IxneVexMail
{
    /// <summary>
    /// ParseProperties replaces the cursor but appends to the property list without clearing it, so
    /// a second parse on the same instance adds to the first parse's results.
    /// </summary>
    internal class MapiParser
    {
        /// <summary>
        /// Window size for back-references in DecompressRtf; a 12-bit offset addresses a position
        /// inside the current 4096-byte block of output.
        /// </summary>
        private const int RtfDictionarySize = 4096;

        /// <summary>
        /// Property ids at or above this value carry an extra GUID block and a name section before
        /// their value in ParseProperties.
        /// </summary>
        private const int NamedPropertyBase = 32768;

        /// <summary>
        /// Compared with the value GetRtfBody reads as magic; a match means the body bytes are
        /// copied out without decompression.
        /// </summary>
        private const uint UncompressedRtfMagic = 1095517517u;

        /// <summary>
        /// When the header value matches this, GetRtfBody hands the remaining data to
        /// DecompressRtf.
        /// </summary>
        private const uint CompressedRtfMagic = 1967544908u;

        /// <summary>
        /// Filled in stream order by ParseProperties. A multi-valued string or binary property
        /// appears as several entries sharing one tag, and lookups return the first of them.
        /// </summary>
        private List<MapiProperty> properties = new List<MapiProperty>();

        /// <summary>
        /// Read position shared by ReadBytes and ParseProperties; set to a clone of the caller's
        /// cursor at the start of each parse.
        /// </summary>
        private ByteCursor cursor = new ByteCursor();

        /// <summary>
        /// After ParseProperties this is the parser's own cursor position, just past the last bytes
        /// consumed.
        /// </summary>
        public int Position()
        {
            return cursor.Position;
        }

        /// <summary>
        /// Returns the first eight bytes as a little-endian Int64. Returns 0 when the tag is
        /// missing, its type is not SysTime, or it holds fewer than eight bytes.
        /// </summary>
        public long GetFileTime(FieldCode tag)
        {
            MapiProperty property = FindProperty(tag);
            if (property == null)
            {
                return 0L;
            }
            if (property.Type != MapiPropertyType.SysTime)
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
        /// Builds a complete VCALENDAR text holding a single VEVENT. header is inserted unchanged
        /// after VERSION, so it must carry its own CRLF line endings. firstField and secondField
        /// are folded by EscapeVCalText and written before DESCRIPTION. Returns an empty string
        /// when neither GlobalObjectId nor CleanGlobalObjectId is present, discarding everything
        /// built up to that point.
        /// </summary>
        public string BuildVCalendarEvent(int codePage, string header, string fallbackDescription, string firstField, string secondField)
        {
            string text = "BEGIN:VCALENDAR\r\n";
            text += "PRODID:IxneVexMail VCAL Convertor 2007\r\n";
            text += "VERSION:2.0\r\n";
            text += header;
            text += "BEGIN:VEVENT\r\n";
            // The DESCRIPTION line uses Subject, falling back to ConversationTopic and then to
            // fallbackDescription.
            string value = GetStringProperty(FieldCode.Subject, codePage);
            if (value.Length == 0)
            {
                value = GetStringProperty(FieldCode.ConversationTopic, codePage);
            }
            string description = value;
            if (description.Length == 0)
            {
                description = fallbackDescription;
            }
            text += EscapeVCalText(firstField);
            text += EscapeVCalText(secondField);
            string descriptionLine = "DESCRIPTION:";
            descriptionLine += description;
            text += EscapeVCalText(descriptionLine);
            byte[] objectId = GetBinaryProperty(FieldCode.GlobalObjectId);
            if (objectId == null)
            {
                objectId = GetBinaryProperty(FieldCode.CleanGlobalObjectId);
            }
            if (objectId == null)
            {
                return "";
            }
            string uid = "UID:";
            // Each identifier byte becomes two uppercase hex digits; bytes 0x04 0xA1 give
            // UID:04A1.
            for (int i = 0; i < objectId.Length; i++)
            {
                uid += objectId[i].ToString("X2");
            }
            text += EscapeVCalText(uid);
            // A missing or non-4-byte sequence property is written as SEQUENCE:0.
            int sequence = GetIntProperty(FieldCode.AppointmentSequence);
            text += string.Format("SEQUENCE:{0}\r\n", sequence);
            // SUMMARY uses ConversationTopic only, unlike DESCRIPTION which prefers Subject, and
            // is omitted when the topic is empty.
            value = GetStringProperty(FieldCode.ConversationTopic, codePage);
            if (value.Length > 0)
            {
                text += EscapeVCalText(string.Format("SUMMARY:{0}", value));
            }
            // LOCATION prefers Where over Location and is left out when both are empty.
            value = GetStringProperty(FieldCode.Where, codePage);
            if (value.Length == 0)
            {
                value = GetStringProperty(FieldCode.Location, codePage);
            }
            if (value.Length > 0)
            {
                text += EscapeVCalText(string.Format("LOCATION:{0}", value));
            }
            // The start time comes from AppointmentStartWhole, else CommonStart. The line is
            // skipped when the chosen property holds fewer than eight bytes.
            MapiProperty property = FindProperty(FieldCode.AppointmentStartWhole);
            if (property == null)
            {
                property = FindProperty(FieldCode.CommonStart);
            }
            if (property != null && property.Data.Length >= 8)
            {
                long fileTime = ToInt64(property.Data);
                // Because the exception is swallowed, the current UTC time is kept when the stored
                // value is outside the range FromFileTimeUtc accepts.
                DateTime start = DateTime.UtcNow;
                try
                {
                    start = DateTime.FromFileTimeUtc(fileTime);
                }
                catch (Exception)
                {
                }
                // A time with nonzero seconds is pushed up to the next whole minute. For
                // 10:15:30.250, the 250 ms are removed and 30 s are added, giving 10:16:00. A time
                // whose seconds are already zero is left as is.
                if (start.Second != 0)
                {
                    start = start.AddMilliseconds(-start.Millisecond);
                    start = start.AddSeconds((double)(60 - start.Second));
                }
                // Written in basic UTC form yyyyMMddTHHmmssZ with each part zero-padded to its
                // fixed width.
                text += string.Format("DTSTART:{0}{1}{2}T{3}{4}{5}Z\r\n", new object[]{start.Year.ToString("d4"), start.Month.ToString("d2"), start.Day.ToString("d2"), start.Hour.ToString("d2"), start.Minute.ToString("d2"), start.Second.ToString("d2")});
            }
            // The end time repeats the start-time steps using AppointmentEndWhole or CommonEnd,
            // including the round-up to the next minute.
            property = FindProperty(FieldCode.AppointmentEndWhole);
            if (property == null)
            {
                property = FindProperty(FieldCode.CommonEnd);
            }
            if (property != null && property.Data.Length >= 8)
            {
                long fileTime = ToInt64(property.Data);
                DateTime end = DateTime.UtcNow;
                try
                {
                    end = DateTime.FromFileTimeUtc(fileTime);
                }
                catch (Exception)
                {
                }
                if (end.Second != 0)
                {
                    end = end.AddMilliseconds(-end.Millisecond);
                    end = end.AddSeconds((double)(60 - end.Second));
                }
                text += string.Format("DTEND:{0}{1}{2}T{3}{4}{5}Z\r\n", new object[]{end.Year.ToString("d4"), end.Month.ToString("d2"), end.Day.ToString("d2"), end.Hour.ToString("d2"), end.Minute.ToString("d2"), end.Second.ToString("d2")});
            }
            // DTSTAMP uses ClientSubmitTime alone, with the same fallback to the current UTC time
            // and the same minute rounding.
            property = FindProperty(FieldCode.ClientSubmitTime);
            if (property != null && property.Data.Length >= 8)
            {
                long fileTime = ToInt64(property.Data);
                DateTime stamp = DateTime.UtcNow;
                try
                {
                    stamp = DateTime.FromFileTimeUtc(fileTime);
                }
                catch (Exception)
                {
                }
                if (stamp.Second != 0)
                {
                    stamp = stamp.AddMilliseconds(-stamp.Millisecond);
                    stamp = stamp.AddSeconds((double)(60 - stamp.Second));
                }
                text += string.Format("DTSTAMP:{0}{1}{2}T{3}{4}{5}Z\r\n", new object[]{stamp.Year.ToString("d4"), stamp.Month.ToString("d2"), stamp.Day.ToString("d2"), stamp.Hour.ToString("d2"), stamp.Minute.ToString("d2"), stamp.Second.ToString("d2")});
            }
            // Any nonzero Private value, including a negative one, gives CLASS:PRIVATE. Missing or
            // non-4-byte data reads as 0 and gives PUBLIC.
            text += GetIntProperty(FieldCode.Private) == 0 ? "CLASS:PUBLIC\r\n" : "CLASS:PRIVATE\r\n";
            byte[] recurrence = GetBinaryProperty(FieldCode.AppointmentRecur);
            byte[] interval = GetBinaryProperty(FieldCode.RecurrenceInterval);
            // No RRULE line is written when AppointmentRecur is absent.
            if (recurrence != null)
            {
                // BuildRecurrenceRule reads the interval with ToUInt16, which needs two bytes, so
                // a shorter interval is dropped.
                if (interval != null && interval.Length < 2)
                {
                    interval = null;
                }
                text += BuildRecurrenceRule(recurrence, interval);
            }
            text += "END:VEVENT\r\n";
            text += "END:VCALENDAR\r\n";
            return text;
        }

        /// <summary>
        /// Reads a 4-byte little-endian record count, then that many records, each a 2-byte type
        /// and a 2-byte id followed by its value. Any short read throws with the same message and
        /// leaves the properties already added in the list.
        /// </summary>
        public void ParseProperties(ByteCursor source)
        {
            cursor = source.Clone();
            byte[] buffer = new byte[4];
            if (!ReadBytes(buffer, 4))
            {
                throw new Exception("Failed to parse MAPIPROPS data.");
            }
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
                uint id = ToUInt16(buffer);
                // Bit 4096 of the type marks a multi-valued property. It is cleared so the
                // remaining number selects the value layout; 4099 becomes 3 with multiValued set.
                bool multiValued = (type & 4096u) != 0u;
                if (multiValued)
                {
                    type -= 4096u;
                }
                // Records with an unlisted type or id 0 are skipped without reading any value
                // bytes.
                if (!IsSupportedType((int)type) || id == 0u)
                {
                    continue;
                }
                // Named ids also carry a GUID-sized block and a 4-byte value. A positive value is
                // used as the number of length-prefixed names to skip. Zero or a negative value
                // means a 4-byte id follows and replaces the original id.
                if (id >= NamedPropertyBase)
                {
                    byte[] guid = new byte[System.Runtime.InteropServices.Marshal.SizeOf<Guid>()];
                    if (!ReadBytes(guid, guid.Length))
                    {
                        throw new Exception("Failed to parse MAPIPROPS data.");
                    }
                    if (!ReadBytes(buffer, 4))
                    {
                        throw new Exception("Failed to parse MAPIPROPS data.");
                    }
                    int nameKind = ToInt32(buffer);
                    if (nameKind > 0)
                    {
                        for (int n = 0; n < nameKind; n++)
                        {
                            if (!ReadBytes(buffer, 4))
                            {
                                throw new Exception("Failed to parse MAPIPROPS data.");
                            }
                            int nameLength = ToInt32(buffer);
                            // Names are stored padded to a multiple of four, so lengths 5 and 8
                            // both advance the cursor 8 bytes.
                            nameLength = nameLength + 3 & -4;
                            // The remaining length is checked before moving the cursor, so a
                            // truncated name throws instead of advancing past the end.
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
                        id = (uint)ToInt32(buffer);
                    }
                }
                // A multi-valued property of a fixed-size type carries its value count first.
                int fixedCount = 1;
                // Types 0, 13, 30, 31 and 258 are excluded here because their own branch reads a
                // value count.
                if (multiValued && type != 0u && type != 13u && type != 30u && type != 31u && type != 258u)
                {
                    if (!ReadBytes(buffer, 4))
                    {
                        throw new Exception("Failed to parse MAPIPROPS data.");
                    }
                    fixedCount = ToInt32(buffer);
                }
                // Values are grouped by slot size: four bytes, eight bytes, GUID size, or a
                // variable length per value. A fixed-size case stores all fixedCount slots in one
                // property, so a multi-valued property of three 4-byte values holds 12 bytes.
                switch (type)
                {
                    case 2u:
                    case 3u:
                    case 4u:
                    case 10u:
                    case 11u:
                    {
                        int size = 4 * fixedCount;
                        MapiProperty property = new MapiProperty();
                        property.Tag = (FieldCode)id;
                        property.Type = (MapiPropertyType)type;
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
                        int size = 8 * fixedCount;
                        MapiProperty property = new MapiProperty();
                        property.Tag = (FieldCode)id;
                        property.Type = (MapiPropertyType)type;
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
                        int size = System.Runtime.InteropServices.Marshal.SizeOf<Guid>() * fixedCount;
                        MapiProperty property = new MapiProperty();
                        property.Tag = (FieldCode)id;
                        property.Type = (MapiPropertyType)type;
                        property.Data = new byte[size];
                        if (!ReadBytes(property.Data, size))
                        {
                            throw new Exception("Failed to parse MAPIPROPS data.");
                        }
                        properties.Add(property);
                        break;
                    }
                    // Variable-length types read a value count even when not multi-valued. Each
                    // value becomes its own MapiProperty with the same tag.
                    case 0u:
                    case 13u:
                    case 30u:
                    case 31u:
                    case 258u:
                    {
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
                            // The stored length excludes padding. A 5-byte value reads 5 data
                            // bytes and then skips 3, so the next field starts on a 4-byte
                            // boundary.
                            int paddedLength = ToInt32(buffer);
                            int dataLength = paddedLength;
                            paddedLength = paddedLength + 3 & -4;
                            MapiProperty property = new MapiProperty();
                            property.Tag = (FieldCode)id;
                            property.Type = (MapiPropertyType)type;
                            property.Data = new byte[dataLength];
                            if (!ReadBytes(property.Data, dataLength))
                            {
                                throw new Exception("Failed to parse MAPIPROPS data.");
                            }
                            properties.Add(property);
                            cursor += paddedLength - dataLength;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// True when ParseProperties stored at least one entry with this tag, whatever its type.
        /// </summary>
        public bool HasProperty(FieldCode tag)
        {
            return FindProperty(tag) != null;
        }

        /// <summary>
        /// Returns a value only when the stored data is exactly four bytes. A missing tag, an
        /// 8-byte value, or a multi-valued entry holding several 4-byte values all give 0.
        /// </summary>
        public int GetIntProperty(FieldCode tag)
        {
            MapiProperty property = FindProperty(tag);
            if (property != null)
            {
                if (property.Data.Length == 4)
                {
                    return ToInt32(property.Data);
                }
            }
            return 0;
        }

        /// <summary>
        /// False for missing tags, for data that is not four bytes, and for zero or negative
        /// values.
        /// </summary>
        public bool IsPositiveInt(FieldCode tag)
        {
            return GetIntProperty(tag) > 0;
        }

        /// <summary>
        /// Unicode data is decoded as UTF-16LE. String8, Binary, Unspecified and Object data use
        /// the encoding returned for codePage after it is passed through LicenseChecker.cmk. Any
        /// other type yields an empty string. Trailing NUL characters are removed in every case.
        /// </summary>
        public string GetStringProperty(FieldCode tag, int codePage)
        {
            string text = "";
            MapiProperty property = FindProperty(tag);
            if (property != null)
            {
                if (property.Type == MapiPropertyType.Unicode)
                {
                    text = Encoding.Unicode.GetString(property.Data, 0, property.Data.Length);
                }
                else if (property.Type == MapiPropertyType.String8 || property.Type == MapiPropertyType.Binary || property.Type == MapiPropertyType.Unspecified || property.Type == MapiPropertyType.Object)
                {
                    Encoding encoding = Encoding.GetEncoding(LicenseChecker.cmk(codePage));
                    text = encoding.GetString(property.Data, 0, property.Data.Length);
                }
            }
            return text.TrimEnd("\0".ToCharArray());
        }

        /// <summary>
        /// Returns the stored array itself, so a caller that changes it alters the parsed property.
        /// Returns null when the tag is absent.
        /// </summary>
        public byte[] GetBinaryProperty(FieldCode tag)
        {
            MapiProperty property = FindProperty(tag);
            if (property != null)
            {
                return property.Data;
            }
            return null;
        }

        /// <summary>
        /// HTML body bytes as stored, or null when HtmlBody was not parsed.
        /// </summary>
        public byte[] GetHtmlBody()
        {
            return GetBinaryProperty(FieldCode.HtmlBody);
        }

        /// <summary>
        /// ParseProperties skips records whose type, after the multi-value bit is cleared, is not
        /// in this list.
        /// </summary>
        private bool IsSupportedType(int type)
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
            }
            return false;
        }

        /// <summary>
        /// Escapes and folds text into one vCalendar content line ending in CRLF. CRLF pairs become
        /// a literal backslash-n and commas gain a backslash. An empty input is returned as is,
        /// with no CRLF.
        /// </summary>
        public static string EscapeVCalText(string text)
        {
            if (text.Length == 0)
            {
                return text;
            }
            text = text.Replace("\r\n", "\\n");
            text = text.Replace(",", "\\,");
            int width = 0;
            string folded = "";
            int start = 0;
            // Characters below 254 count as one column and others as two. When the width reaches
            // 76, the text before the current character is emitted followed by CRLF and a space.
            // The current character then starts the next segment, and width resets to 0.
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
                    folded += text.Substring(start, i - start);
                    folded += "\r\n ";
                    width = 0;
                    start = i;
                }
                else if (width == 75 && i < text.Length - 1 && Convert.ToUInt32(text[i + 1]) >= 254u)
                {
                    folded += text.Substring(start, i - start);
                    folded += "\r\n ";
                    width = 0;
                    start = i;
                }
                // The final character flushes the remaining segment. For an 80-character ASCII
                // line, the break at width 76 emits characters 0–74, and this step emits 75–79 on
                // the continuation line.
                if (i == text.Length - 1)
                {
                    folded += text.Substring(start, text.Length - start);
                }
            }
            // Trimming spaces, tabs, CR and LF at both ends also removes any leading whitespace of
            // the input before the single closing CRLF is added.
            folded = folded.Trim(" \t\r\n".ToCharArray());
            folded += "\r\n";
            return folded;
        }

        /// <summary>
        /// Joins two bytes as high and low halves into a signed 16-bit value; high 0x01 and low
        /// 0x2C give 300.
        /// </summary>
        private static short MakeShort(byte high, byte low)
        {
            return (short)(high << 8 | low);
        }

        /// <summary>
        /// Maps specific byte pairs to month numbers 1 to 12. Any other pair returns 0, which
        /// BuildRecurrenceRule writes as BYMONTH=0.
        /// </summary>
        private static int GetMonthNumber(byte high, byte low)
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
        /// Bits 0 to 6 select SU through SA in that order. Mask 0x2A gives MO,WE,FR, and a mask
        /// with none of these bits gives an empty string.
        /// </summary>
        private static string GetDayList(byte mask)
        {
            string days = "";
            if ((mask & 1) == 1)
            {
                days += "SU,";
            }
            if ((mask & 2) == 2)
            {
                days += "MO,";
            }
            if ((mask & 4) == 4)
            {
                days += "TU,";
            }
            if ((mask & 8) == 8)
            {
                days += "WE,";
            }
            if ((mask & 16) == 16)
            {
                days += "TH,";
            }
            if ((mask & 32) == 32)
            {
                days += "FR,";
            }
            if ((mask & 64) == 64)
            {
                days += "SA,";
            }
            days = days.TrimEnd(",".ToCharArray());
            return days;
        }

        /// <summary>
        /// Builds one RRULE line, choosing the frequency from byte 4: 10 daily, 11 weekly, 12
        /// monthly, 13 yearly. Patterns shorter than 31 bytes, or with another byte-4 value, give
        /// an empty string. Otherwise the rule is passed through EscapeVCalText, which adds its
        /// line ending.
        /// </summary>
        private static string BuildRecurrenceRule(byte[] pattern, byte[] interval)
        {
            string rule = "";
            if (pattern.Length < 31)
            {
                return rule;
            }
            switch (pattern[4])
            {
                case 10:
                {
                    rule = "RRULE:FREQ=DAILY";
                    // When byte 22 is 33, 34 or 35, the caller's interval is used if one was
                    // given, and 33 or 34 also add a COUNT from bytes 26 (low) and 27 (high). When
                    // byte 22 is 62, the rule is limited to weekdays, the count test moves to byte
                    // 26, and the count is read from bytes 30 and 31.
                    if (pattern[22] == 35 || pattern[22] == 34 || pattern[22] == 33)
                    {
                        if (interval != null)
                        {
                            rule += string.Format(";INTERVAL={0}", ToUInt16(interval));
                        }
                        if (pattern[22] == 34 || pattern[22] == 33)
                        {
                            rule += string.Format(";COUNT={0}", MakeShort(pattern[27], pattern[26]));
                        }
                    }
                    else if (pattern[22] == 62)
                    {
                        rule += ";BYDAY=MO,TU,WE,TH,FR";
                        if (pattern[26] == 34 || pattern[26] == 33)
                        {
                            rule += string.Format(";COUNT={0}", MakeShort(pattern[31], pattern[30]));
                        }
                    }
                    break;
                }
                case 11:
                {
                    // The weekly interval is the single byte 14, and byte 22 is the day mask
                    // passed to GetDayList.
                    rule = string.Format("RRULE:FREQ=WEEKLY;INTERVAL={0};BYDAY={1}", (int)pattern[14], GetDayList(pattern[22]));
                    if (pattern[26] == 34 || pattern[26] == 33)
                    {
                        rule += string.Format(";COUNT={0}", MakeShort(pattern[31], pattern[30]));
                    }
                    break;
                }
                case 12:
                {
                    rule = "RRULE:FREQ=MONTHLY";
                    // Byte 6 selects the monthly form. Value 2 gives a fixed day of month from
                    // byte 22. Value 3 gives days from the byte-22 mask with a position from byte
                    // 26.
                    if (pattern[6] == 2)
                    {
                        rule += string.Format(";INTERVAL={0};BYMONTHDAY={1}", (int)pattern[14], (int)pattern[22]);
                        if (pattern[26] == 34 || pattern[26] == 33)
                        {
                            rule += string.Format(";COUNT={0}", MakeShort(pattern[31], pattern[30]));
                        }
                    }
                    else if (pattern[6] == 3)
                    {
                        int position;
                        // A position byte of 5 is written as BYSETPOS=-1; other values are written
                        // unchanged.
                        if (pattern[26] != 5)
                        {
                            position = pattern[26];
                        }
                        else
                        {
                            position = -1;
                        }
                        rule += string.Format(";BYDAY={0};BYSETPOS={1};INTERVAL={2}", GetDayList(pattern[22]), position, (int)pattern[14]);
                        // In this form the count test moves to byte 30 and the count to bytes 34
                        // (low) and 35 (high).
                        if (pattern[30] == 34 || pattern[30] == 33)
                        {
                            rule += string.Format(";COUNT={0}", MakeShort(pattern[35], pattern[34]));
                        }
                    }
                    break;
                }
                case 13:
                {
                    // Yearly rules take BYMONTH from GetMonthNumber over bytes 10 and 11 and add
                    // no INTERVAL. The COUNT test at byte 30 applies to both forms.
                    rule = string.Format("RRULE:FREQ=YEARLY;BYMONTH={0}", GetMonthNumber(pattern[10], pattern[11]));
                    if (pattern[6] == 2)
                    {
                        rule += string.Format(";BYMONTHDAY={0}", (int)pattern[22]);
                    }
                    else if (pattern[6] == 3)
                    {
                        int position;
                        if (pattern[26] != 5)
                        {
                            position = pattern[26];
                        }
                        else
                        {
                            position = -1;
                        }
                        rule += string.Format(";BYDAY={0};BYSETPOS={1}", GetDayList(pattern[22]), position);
                    }
                    if (pattern[30] == 34 || pattern[30] == 33)
                    {
                        rule += string.Format(";COUNT={0}", MakeShort(pattern[35], pattern[34]));
                    }
                    break;
                }
                // Unknown frequencies return the empty rule without calling EscapeVCalText, so no
                // CRLF is added.
                default:
                {
                    return rule;
                }
            }
            return EscapeVCalText(rule);
        }

        /// <summary>
        /// Returns the RTF body bytes. Returns null when RtfCompressed is absent, the header is
        /// short, or the data does not hold the declared size. The result is also null when the
        /// magic value matches neither constant.
        /// </summary>
        public byte[] GetRtfBody()
        {
            byte[] result = null;
            byte[] data = GetBinaryProperty(FieldCode.RtfCompressed);
            if (data != null)
            {
                ByteCursor reader = (ByteCursor)data;
                uint rawSize = 0u;
                uint magic = 0u;
                byte[] buffer = new byte[4];
                // The header is read as 4-byte words through ReadFromCursor. rawSize takes the
                // value from the second read and magic from the third; the fourth read's value is
                // not used.
                if (!ReadFromCursor(reader, buffer, 4) || !ReadFromCursor(reader, buffer, 4))
                {
                    return null;
                }
                rawSize = (uint)ToInt32(buffer);
                if (!ReadFromCursor(reader, buffer, 4))
                {
                    return null;
                }
                magic = (uint)ToInt32(buffer);
                if (!ReadFromCursor(reader, buffer, 4))
                {
                    return null;
                }
                if (magic == UncompressedRtfMagic)
                {
                    // A declared size larger than the remaining bytes returns null. Otherwise
                    // rawSize bytes are copied starting at reader.Position.
                    if ((long)rawSize > (long)reader.Remaining)
                    {
                        return null;
                    }
                    result = new byte[(int)rawSize];
                    System.Buffer.BlockCopy(reader.Buffer, reader.Position, result, 0, (int)rawSize);
                }
                else if (magic == CompressedRtfMagic)
                {
                    result = DecompressRtf(reader, rawSize);
                }
            }
            return result;
        }

        /// <summary>
        /// Expands an LZ-style stream into exactly size bytes. The output array begins with a fixed
        /// prefix so back-references can copy from it. The returned array holds only the bytes
        /// after the prefix.
        /// </summary>
        private byte[] DecompressRtf(ByteCursor source, uint size)
        {
            byte[] prefix = Encoding.UTF8.GetBytes("{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\n\r\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx");
            int prefixLength = prefix.Length;
            int flagIndex = 0;
            int flags = 0;
            // Each input byte expands to at most eight output bytes.
            if ((long)size > (long)source.Remaining * 8L)
            {
                return null;
            }
            byte[] output = new byte[prefixLength + size];
            System.Buffer.BlockCopy(prefix, 0, output, 0, prefixLength);
            int outPos = prefixLength;
            while (outPos < size + prefixLength)
            {
                // Every eighth token reads a new flag byte, and the other tokens shift the current
                // flags right, so bit 0 of each flag byte governs the first token after it.
                if (flagIndex++ % 8 == 0)
                {
                    if (source.Remaining < 1)
                    {
                        return null;
                    }
                    flags = source.Peek();
                    source++;
                }
                else
                {
                    flags >>= 1;
                }
                // A set bit means a 2-byte reference. The first byte and the high nibble of the
                // second form a 12-bit offset, and the low nibble plus 2 gives a length of 2 to
                // 17.
                if ((flags & 1) == 1)
                {
                    if (source.Remaining < 2)
                    {
                        return null;
                    }
                    int offset = source.Peek();
                    source++;
                    int length = source.Peek();
                    source++;
                    offset = offset << 4 | length >> 4;
                    length = (length & 15) + 2;
                    // The offset is placed in the 4096-byte block that holds outPos, and taken
                    // from the previous block if that lands at or after outPos. For outPos 5000,
                    // offset 100 gives 4196, while offset 1000 gives 5096 and so becomes 1000.
                    offset = outPos / RtfDictionarySize * RtfDictionarySize + offset;
                    if (offset >= outPos)
                    {
                        offset -= RtfDictionarySize;
                    }
                    // While outPos is still in the first block, an offset at or past outPos turns
                    // negative here, and the data is rejected.
                    if (offset < 0)
                    {
                        return null;
                    }
                    int end = offset + length;
                    // Copying one byte at a time lets a reference overlap the bytes it is writing,
                    // which repeats a short run. The copy stops at the end of the output even when
                    // part of the length remains.
                    while (offset < end && outPos < output.Length)
                    {
                        output[outPos++] = output[offset++];
                    }
                }
                else
                {
                    // A clear bit copies one literal byte from the input.
                    if (source.Remaining < 1)
                    {
                        return null;
                    }
                    output[outPos++] = source.Peek();
                    source++;
                }
            }
            // A trailing zero byte is dropped from the result by shortening size by one.
            if (output[output.Length - 1] == 0)
            {
                size -= 1u;
            }
            byte[] result = new byte[size];
            System.Buffer.BlockCopy(output, prefixLength, result, 0, (int)size);
            return result;
        }

        /// <summary>
        /// Unlike GetFileTime, this requires exactly eight bytes. On success, value holds the UTC
        /// time and true is returned. When FromFileTimeUtc throws, value is left as the current UTC
        /// time and false is returned. A missing tag or another size leaves value untouched.
        /// </summary>
        public bool TryGetFileTime(FieldCode tag, ref DateTime value)
        {
            MapiProperty property = FindProperty(tag);
            if (property != null)
            {
                if (property.Data.Length == 8)
                {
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
                }
            }
            return false;
        }

        /// <summary>
        /// Linear scan that returns the first entry with the tag, so repeated tags from
        /// multi-valued strings or binaries only ever expose their first value.
        /// </summary>
        private MapiProperty FindProperty(FieldCode tag)
        {
            int count = properties.Count;
            for (int i = 0; i < count; i++)
            {
                MapiProperty property = properties[i];
                if (property.Tag == tag)
                {
                    return property;
                }
            }
            return null;
        }

        /// <summary>
        /// Copies count bytes from the parser's cursor and advances it. When fewer bytes remain it
        /// returns false and neither copies nor moves the cursor.
        /// </summary>
        private bool ReadBytes(byte[] target, int count)
        {
            if (cursor.Remaining < count)
            {
                return false;
            }
            System.Buffer.BlockCopy(cursor.Buffer, cursor.Position, target, 0, count);
            cursor += count;
            return true;
        }

        /// <summary>
        /// Same length check and copy as ReadBytes, applied to a caller-supplied cursor instead of
        /// the field.
        /// </summary>
        private static bool ReadFromCursor(ByteCursor source, byte[] target, int count)
        {
            if (source.Remaining < count)
            {
                return false;
            }
            System.Buffer.BlockCopy(source.Buffer, source.Position, target, 0, count);
            source += count;
            return true;
        }

        private static int ToInt32(byte[] data)
        {
            // Reads four bytes little-endian, with byte 3 landing in the sign bit, so FF FF FF FF
            // gives -1.
            return data[0] + (data[1] << 8) + (data[2] << 16) + (data[3] << 24);
        }

        private static long ToInt64(byte[] data)
        {
            // Little-endian read of the first eight bytes. Bytes 3 and up are widened to long
            // before shifting so they reach the high half.
            return data[0] + (data[1] << 8) + (data[2] << 16) + ((long)data[3] << 24) + ((long)data[4] << 32) + ((long)data[5] << 40) + ((long)data[6] << 48) + ((long)data[7] << 56);
        }

        private static ushort ToUInt16(byte[] data)
        {
            // Little-endian read of the first two bytes.
            return (ushort)(data[0] + (data[1] << 8));
        }

        /// <summary>
        /// Lists every stored entry as "Tag: text" using code page 65001. Entries sharing a tag all
        /// print the first entry's text. Types that GetStringProperty does not decode print an
        /// empty value.
        /// </summary>
        public string DumpProperties()
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < properties.Count; i++)
            {
                MapiProperty property = properties[i];
                builder.Append(string.Format("{0}: {1}\r\n", property.Tag, GetStringProperty(property.Tag, 65001)));
            }
            return builder.ToString();
        }
    }
}
