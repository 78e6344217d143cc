/*
 * Parses a little-endian MAPI property stream into a list of typed byte values. It serves those
 * values through getters, a VCALENDAR converter and an RTF body extractor. Parse must run first:
 * it fills properties from a clone of the given ByteBuffer, and every getter then goes through
 * FindProperty, which returns the first entry with a given id. ToVCalendar reads strings, times
 * and blobs through those getters, formats the global object id with FormatUid, builds an RRULE
 * with ToRecurrenceRule and wraps each content line with FoldLine. GetRtfBody reads a 16-byte
 * header from the compressed-RTF property and either copies the payload or expands it with
 * DecompressRtf.
 */
using System;
using System.Collections;
using System.Text;
using System.Runtime.InteropServices;

class MapiPropsReader
{
    /// <summary>
    /// 4096-byte LZFu window: the 12-bit offsets in DecompressRtf address one block of this size.
    /// </summary>
    const int RtfWindowSize= 16 << 8;
    /// <summary>
    /// Ids at or above 0x8000 are treated by Parse as named properties, whose record carries a GUID
    /// and then either names or a replacement numeric id.
    /// </summary>
    const int NamedPropertyBase= 32 << 10;
    /// <summary>
    /// Compared in GetRtfBody with the third header field read as a little-endian Int32; on a match
    /// the RTF bytes follow the header unchanged.
    /// </summary>
    const uint CompressionUncompressed= 0x414C454D;//'MELA'
    /// <summary>
    /// On a match in GetRtfBody the payload is expanded by DecompressRtf.
    /// </summary>
    const uint CompressionLzfu= 0x75465A4C;//'LZFu'

    //properties
    private ArrayList properties= new ArrayList();
    //buffer
    private ByteBuffer buffer= new ByteBuffer();

	/// <summary>
	/// Reports the position of the buffer made by Parse, i.e. where reading stood when parsing
	/// ended.
	/// </summary>
	public int GetPosition()
	{
        return buffer.Position;
	}
	
	/// <summary>
	/// Returns the raw 64-bit value only when the first entry with this id has the SysTime type and
	/// at least eight bytes. A missing entry, another type or a short value all give 0, so 0 cannot
	/// be told apart from absence.
	/// </summary>
	public long GetInt64(MapiPropertyId id)
	{
        MapiProperty property= FindProperty(id);
        if (property == null)
        {
            return 0;
        }

        if (property.PropertyType != MapiPropertyType.SysTime)
        {
            return 0;
        }

        if (property.Value.Length >= 8)
        {
            return ToInt64(property.Value);
        }

        return 0;
	}
	
	
	/// <summary>
	/// Returns false only when the blob passes three checks: at least 53 bytes, the eight bytes at
	/// offset 40 reading "vCal-Uid" ignoring case, and the Int32 at offset 36 between 13 and
	/// uid.Length - 40. That upper bound keeps the read in ReadVCalUid inside the array.
	/// </summary>
	private static bool IsBinaryUid(byte[] uid)
	{
        if (uid.Length < 53)
        {
            return true;
        }

        if (String.Compare(Encoding.UTF8.GetString(uid, 40, 8), "vCal-Uid", true) != 0)
        {
            return true;
        }

        int  length= BitConverter.ToInt32(uid, 36);
        if (length < 13 || length > uid.Length - 40)
        {
            return true;
        }
        else
        {
            return false;
        }
        		
	}
	
	
	/// <summary>
    /// VCAL-UID: "vCal-Uid" "0x01 0x00 0x00 0x00" "UID"
    /// </summary>
	private static string ReadVCalUid(byte[] uid)
	{
        // The stored length covers the 8-byte marker, the 4 bytes after it and one final byte that
        // is not read, so 13 is subtracted. E.g. a value of 20 gives 7 bytes decoded from offset
        // 52, ending at offset 58, which IsBinaryUid guarantees is within the array.
        int length= BitConverter.ToInt32(uid, 36);
        length -= 12;
        length--;

        Encoding encoding= Encoding.UTF8;

        return encoding.GetString(uid, 52, length);
	}
	
	/// <summary>
    /// UID To string
    /// </summary>
	private static string UidToString(byte[] uid)
	{
        // Writes every byte as two uppercase hex digits except bytes 16 to 19, which are written
        // in decimal padded to at least two digits. E.g. 0x07 gives "07" but 0xC8 gives "200", so
        // the output length varies.
        StringBuilder text= new StringBuilder();
        for (int index= 0; index < uid.Length; index++)
        {
            byte value= uid[index];
            if (index < 16)
            {
                text.Append(value.ToString("X2"));
            }
            else if (index < 20)
            {
                text.Append(value.ToString("00"));
            }
            else
            {
                text.Append(value.ToString("X2"));
            }
        }

        return text.ToString();
	}
	
	/// <summary>
	/// convert UID byte[] to string
	/// </summary>
	private static string FormatUid(byte[] uid)
	{
        // The embedded text UID is used when the blob carries one; otherwise the whole blob is
        // encoded as digits.
        if (!IsBinaryUid(uid))
        {
            return ReadVCalUid(uid);
        }
        else
        {
            return UidToString(uid);
        }
	}
	
	/// <summary>
	/// Builds a CRLF-terminated VCALENDAR with one VEVENT from the parsed properties, decoding
	/// 8-bit strings with codePage. firstLine and secondLine are folded and emitted before
	/// DESCRIPTION. The whole result is discarded and an empty string returned when neither global
	/// object id property exists.
	/// </summary>
	public string ToVCalendar(int codePage, string calendarHeader, string defaultDescription,
                                    string firstLine, string secondLine)
	{
        //BEGIN:VCALENDAR
        string vcal= "BEGIN:VCALENDAR\r\n";
        vcal += "PRODID:IxneVexMail VCAL Convertor 2007\r\n";
        vcal += "VERSION:2.0\r\n";
        // calendarHeader is appended unchanged, so it must already end with CRLF for BEGIN:VEVENT
        // to start its own line.
        vcal += calendarHeader;

        //BEGIN:VEVENT
        vcal += "BEGIN:VEVENT\r\n";

        // Body falls back to Subject and then to defaultDescription; if all three are empty a bare
        // "DESCRIPTION:" line is still written.
        string text= GetString(MapiPropertyId.Body, codePage);

        if (text.Length == 0)
        {
            text= GetString(MapiPropertyId.Subject, codePage);
        }

        string description= text;
        if (description.Length == 0)
        {
            description= defaultDescription;
        }

        // FoldLine returns an empty string for empty input, so an empty firstLine or secondLine
        // adds no line at all.
        string line= firstLine;
        vcal+= FoldLine(line);
        line= secondLine;
        vcal+= FoldLine(line);

        //DESCRIPTION:
        string descriptionLine= "DESCRIPTION:";
        descriptionLine+= description;
        vcal+= FoldLine(descriptionLine);

        //UID
        byte[] uid= GetBinary(MapiPropertyId.CleanGlobalObjectId);
        // The clean id is preferred; the plain one is read only when the clean one is absent.
        if (uid == null)
        {
            uid= GetBinary(MapiPropertyId.GlobalObjectId);
        }
        if (uid==null)
        {
            return "";
        }

        string uidLine = String.Format("UID:{0}", FormatUid(uid));
        vcal += FoldLine(uidLine);
        // GetInt32 yields 0 for a missing or wrongly sized value, so SEQUENCE is always written.
        vcal += String.Format("SEQUENCE:{0}\r\n", GetInt32(MapiPropertyId.AppointmentSequence));

        //SUMMARY
        text = GetString(MapiPropertyId.Subject, codePage);
        if (text.Length > 0)
        {
            vcal += FoldLine(String.Format("SUMMARY:{0}", text));
        }

        //LOCATION
        text = GetString(MapiPropertyId.Location, codePage);

        // The second location property is consulted only when the first decodes to empty text;
        // LOCATION is omitted when both are empty.
        if (text.Length == 0)
        {
            text= GetString(MapiPropertyId.AppointmentLocation, codePage);
        }

        if (text.Length > 0)
        {
            vcal += FoldLine(String.Format("LOCATION:{0}", text));
        }

        //dtstart
        MapiProperty property= FindProperty(MapiPropertyId.AppointmentStartWhole);
        // The fallback id is used only when the first is absent, not when its value is shorter
        // than eight bytes; in that case no DTSTART is written.
        if (property == null)
        {                
            property = FindProperty(MapiPropertyId.CommonStart);
        }

        if (property != null && property.Value.Length >= 8)
        {
            long fileTime= ToInt64(property.Value);
            DateTime start= DateTime.UtcNow;
            // FromFileTimeUtc throws for values outside its range, such as negative ones; the
            // catch keeps the current UTC time, so an unreadable value still produces a DTSTART.
            try
            {
                start = System.DateTime.FromFileTimeUtc(fileTime);
            }
            catch
            {
            }
            
            // Non-zero seconds round the time up to the next whole minute, e.g. 09:14:20 plus 40
            // seconds becomes 09:15:00, so the seconds written below are always 00.
            if (start.Second != 0)
            {
                start = start.AddSeconds(60 - start.Second);
            }
            vcal += String.Format("DTSTART:{0}{1}{2}T{3}{4}{5}Z\r\n",
                            start.Year.ToString("d4"), //0001-9999
                            start.Month.ToString("d2"), //01-12
                            start.Day.ToString("d2"), //01-31
                            start.Hour.ToString("d2"), //00-23
                            start.Minute.ToString("d2"), //00-59
                            start.Second.ToString("d2")); //00-59
        }

        //dtend
        property= FindProperty(MapiPropertyId.AppointmentEndWhole);
        if (property == null)
        {
            property = FindProperty(MapiPropertyId.CommonEnd);
        }

        // DTEND follows the same fallback, range and rounding rules as DTSTART.
        if (property != null && property.Value.Length >= 8)
        {
            long fileTime= ToInt64(property.Value);
            DateTime end= DateTime.UtcNow;
            try
            {
                end = System.DateTime.FromFileTimeUtc(fileTime);
            }
            catch
            {
            }

            if (end.Second != 0)
            {
                end = end.AddSeconds(60 - end.Second);
            }
            vcal += String.Format("DTEND:{0}{1}{2}T{3}{4}{5}Z\r\n",
                            end.Year.ToString("d4"), //0001-9999
                            end.Month.ToString("d2"), //01-12
                            end.Day.ToString("d2"), //01-31
                            end.Hour.ToString("d2"), //00-23
                            end.Minute.ToString("d2"), //00-59
                            end.Second.ToString("d2")); //00-59
        }
        
        //DTSTAMP
        property= FindProperty(MapiPropertyId.DateStamp);
        // DTSTAMP has no fallback id and is omitted when DateStamp is missing or shorter than
        // eight bytes.
        if (property != null && property.Value.Length >= 8)
        {
            long fileTime= ToInt64(property.Value);

            DateTime stamp= DateTime.UtcNow;
            try
            {
                stamp = System.DateTime.FromFileTimeUtc(fileTime);
            }
            catch
            {
            }

            if (stamp.Second != 0)
            {
                stamp = stamp.AddSeconds(60 - stamp.Second);
            }

            vcal += String.Format("DTSTAMP:{0}{1}{2}T{3}{4}{5}Z\r\n",
                            stamp.Year.ToString("d4"), //0001-9999
                            stamp.Month.ToString("d2"), //01-12
                            stamp.Day.ToString("d2"), //01-31
                            stamp.Hour.ToString("d2"), //00-23
                            stamp.Minute.ToString("d2"), //00-59
                            stamp.Second.ToString("d2")); //00-59
        }
				
        // Any non-zero four-byte value, negative ones included, gives PRIVATE; absent or wrongly
        // sized values give PUBLIC.
        vcal+= GetInt32(MapiPropertyId.Private)!=0? "CLASS:PRIVATE\r\n": "CLASS:PUBLIC\r\n";
        
        //RRULE
        byte[] recurrence= GetBinary(MapiPropertyId.AppointmentRecur);
        byte[] interval= GetBinary(MapiPropertyId.RecurrenceFrequency);

        if (recurrence!= null)
        {
            // An interval blob under two bytes is dropped so ToUInt16 in ToRecurrenceRule never
            // reads past its end; without a recurrence blob no RRULE is attempted.
            if (interval!= null && interval.Length < 2)
            {
                interval= null;
            }
            vcal+= ToRecurrenceRule(recurrence, interval);

        }

        //END:VEVENT
        vcal += "END:VEVENT\r\n";
        vcal += "END:VCALENDAR\r\n";
        
        return  vcal;
	}

    /// <summary>
    /// Reads a 32-bit record count, then per record a 16-bit type, a 16-bit id, optional
    /// named-property data and a value sized by the type. Every failed read throws, while a value
    /// count above 512 ends parsing silently and keeps what was read. Entries are appended to
    /// properties, which is never cleared here, so a second call adds to the first and FindProperty
    /// keeps returning the earlier entries.
    /// </summary>
    public void Parse(ByteBuffer source, int codePage)
    {
        // All later reads in this method use buffer, the value returned by source.Clone().
        buffer = source.Clone();

        // Scratch space reused for every 2- and 4-byte field; after a 2-byte read only its first
        // two bytes are current.
        byte[] bytes = new byte[4];
        if (!ReadBytes(bytes, 4))
        {
            throw new Exception("Failed to parse MAPIPROPS data.");
        }

        int count = ToInt32(bytes);

        for (int index = 0; index < count; index++)
        {
            if (!ReadBytes(bytes, 2)) // property type
            {
                throw new Exception("Failed to parse MAPIPROPS data.");
            }

            uint propertyType = ToUInt16(bytes);

            if (!ReadBytes(bytes, 2)) // property id
            {
                throw new Exception("Failed to parse MAPIPROPS data.");
            }
            if (index == 20)
            {
                ToUInt16(bytes);
            }

            uint propertyId = ToUInt16(bytes);

            if ((propertyType & 0x1000) != 0)
            {
                // multiple-valued property, read it as the single-valued type
                propertyType -= 0x1000;
            }

            // Records whose type fails IsSupportedType, or whose id is 0, store nothing and read
            // no value bytes. Type 0x0001 passes IsSupportedType but matches no case below, so it
            // likewise stores nothing and reads no value.
            if (IsSupportedType((int)propertyType))
            {
                if (propertyId != 0)
                {
                    // named property - parse the GUID..
                    if (propertyId >= NamedPropertyBase)
                    {
                        // A named record holds a 16-byte GUID and a 32-bit name count. A positive
                        // count is followed by that many length-prefixed names, each skipped after
                        // rounding its length up to a multiple of 4 (5 becomes 8), and the id
                        // stays as read. A count of zero or less is followed by a 32-bit number
                        // that replaces the id.
                        byte[] guid = new byte[Marshal.SizeOf(typeof(Guid))];
                        if (!ReadBytes(guid, guid.Length))
                        {
                            throw new Exception("Failed to parse MAPIPROPS data.");
                        }

                        if (!ReadBytes(bytes, 4))
                        {
                            throw new Exception("Failed to parse MAPIPROPS data.");
                        }
                        int nameCount = ToInt32(bytes);
                        if (nameCount > 0)
                        {
                            for (int nameIndex = 0; nameIndex < nameCount; nameIndex++)
                            {
                                if (!ReadBytes(bytes, 4))
                                {
                                    throw new Exception("Failed to parse MAPIPROPS data.");
                                }
                                int nameLength = ToInt32(bytes);
                                nameLength = (nameLength + 3) & ~3;

                                // The test runs after rounding, so a length such as 0x7FFFFFFE,
                                // whose rounding overflows to a negative value, is rejected as
                                // well.
                                if (nameLength < 0 || buffer.Remaining < nameLength)
                                {
                                    throw new Exception("Failed to parse MAPIPROPS data.");
                                }
                                buffer += nameLength;
                            }
                        }
                        else
                        {
                            if (!ReadBytes(bytes, 4))
                            {
                                throw new Exception("Failed to parse MAPIPROPS data.");
                            }
                            propertyId = (uint)ToInt32(bytes);
                        }
                    }

                    // Each case creates a new MapiProperty per value and casts the raw numbers to
                    // the enums without checking that a matching member exists.
                    switch (propertyType)
                    {
                        case 0x0002:
                        case 0x0003:
                        case 0x0004:
                        case 0x000A:
                        case 0x000B:
                            {
                                // These types carry 4-byte values, the only size GetInt32 decodes.
                                int length = 4;

                                MapiProperty property = new MapiProperty();
                                property.PropertyId = (MapiPropertyId)propertyId;
                                property.PropertyType = (MapiPropertyType)propertyType;
                                property.Value = new byte[length];
                                if (!ReadBytes(property.Value, length))
                                {
                                    throw new Exception("Failed to parse MAPIPROPS data.");
                                }
                                properties.Add(property);
                            }
                            break;
                        case 0x0005:
                        case 0x0006:
                        case 0x0007:
                        case 0x0014:
                        case 0x0040:
                            {
                                // These types carry 8-byte values, the size GetInt64, GetDateTime
                                // and the time lines of ToVCalendar read.
                                int length= 8;
                                MapiProperty property= new MapiProperty();
                                property.PropertyId= (MapiPropertyId)propertyId;
                                property.PropertyType= (MapiPropertyType)propertyType;
                                property.Value= new byte[length];
                                if (!ReadBytes(property.Value, length))
                                    throw new Exception("Failed to parse MAPIPROPS data.");
                                properties.Add(property);
                            }
                            break;
                        case 0x0048:      // GUID
                            {
                                int length= Marshal.SizeOf(typeof(Guid));
                                MapiProperty property= new MapiProperty();
                                property.PropertyId= (MapiPropertyId)propertyId;
                                property.PropertyType= (MapiPropertyType)propertyType;
                                property.Value= new byte[length];
                                if (!ReadBytes(property.Value, length))
                                    throw new Exception("Failed to parse MAPIPROPS data.");
                                properties.Add(property);
                            }
                            break;
                        // Variable-length types: a 32-bit value count, then per value a 32-bit
                        // byte length, the bytes and padding to a 4-byte boundary. Each value
                        // becomes its own entry with the same id.
                        case 0x0000:
                        case 0x000D:
                        case 0x001E:
                        case 0x001F:
                        case 0x0102:
                            {
                                if (!ReadBytes(bytes, 4))
                                {
                                    throw new Exception("Failed to parse MAPIPROPS data.");
                                }

                                int valueCount = ToInt32(bytes);
                                // This return ends the whole Parse, not just this record, and
                                // raises no error.
                                if (valueCount > 512)
                                {
                                    return; // we don't read malicious damaged data
                                }

                                for (int valueIndex = 0; valueIndex < valueCount; valueIndex++)
                                {
                                    if (!ReadBytes(bytes, 4))
                                    {
                                        throw new Exception("Failed to parse MAPIPROPS data.");
                                    }

                                    // The length is checked against the remaining bytes before the
                                    // array is allocated, so a negative or oversized value throws
                                    // instead of allocating.
                                    int paddedLength = ToInt32(bytes);
                                    if (paddedLength < 0 || buffer.Remaining < paddedLength)
                                    {
                                        throw new Exception("Failed to parse MAPIPROPS data.");
                                    }
                                    int length= paddedLength;
                                    MapiProperty property= new MapiProperty();
                                    property.PropertyId= (MapiPropertyId)propertyId;
                                    property.PropertyType= (MapiPropertyType)propertyType;
                                    property.Value= new byte[length];
                                    if (!ReadBytes(property.Value, length))
                                    {
                                        throw new Exception("Failed to parse MAPIPROPS data.");
                                    }

                                    // E.g. a 6-byte value rounds to 8, so two padding bytes are
                                    // stepped over after the value is stored.
                                    paddedLength = (paddedLength + 3) & ~3;
                                    properties.Add(property);
                                    buffer += paddedLength - length;
                                }
                            }
                            break;
                    }
                }
            }
        }
    }


	public bool HasProperty(MapiPropertyId id)
	{
        MapiProperty property= FindProperty(id);
        return property != null;
    }
    
    /// <summary>
    /// Only a value of exactly four bytes is decoded; absence or any other size gives 0, so an
    /// 8-byte value is ignored rather than truncated.
    /// </summary>
    public int GetInt32(MapiPropertyId id)
    {
        MapiProperty property= FindProperty(id);
        if (property != null)
        {
            if (property.Value.Length == 4)
            {
                return ToInt32(property.Value);
            }
            else
            {
                return 0;
            }
        }

        return 0;
    }	

	/// <summary>
	/// Only strictly positive values count as true, so a stored -1 returns false.
	/// </summary>
	public bool GetBoolean(MapiPropertyId id)
	{
        int value= GetInt32(id);
        return value>0;
	}

    /// <summary>
    /// Decodes the first entry with this id: Unicode as UTF-16 little-endian; the 8-bit string,
    /// binary, unspecified and object types with codePage; any other type as empty. Trailing NUL
    /// characters are trimmed, e.g. "Hi\0\0" becomes "Hi". An unknown codePage makes
    /// Encoding.GetEncoding throw.
    /// </summary>
    public string GetString(MapiPropertyId id, int codePage)
    {
        string text="";
        MapiProperty property= FindProperty(id);

        if (property != null)
        {
            switch (property.PropertyType)
            {
                case MapiPropertyType.Unicode:
                    text= System.Text.Encoding.Unicode.GetString(property.Value, 0, property.Value.Length);
                    break;
                default:
                    if(property.PropertyType== MapiPropertyType.String8 ||
                       property.PropertyType== MapiPropertyType.Binary ||
                       property.PropertyType== MapiPropertyType.Unspecified ||
                       property.PropertyType== MapiPropertyType.Object
                       )
                    {
                        text= Encoding.GetEncoding(codePage).GetString(property.Value, 0, property.Value.Length);
                    }

                    break;
            }
        }

        return text.TrimEnd("\0".ToCharArray());
    }
    	
	/// <summary>
	/// Returns the value of the first entry whatever its type, or null when absent; ToVCalendar and
	/// GetRtfBody use null to detect a missing property.
	/// </summary>
	public byte[] GetBinary(MapiPropertyId id)
	{
        MapiProperty property= FindProperty(id);
        if (property != null)
        {
            return property.Value;
        }

        return null;
	}

	public byte[] GetAttachmentData()
	{
        return GetBinary(MapiPropertyId.AttachmentData);
	}

    /// <summary>
    /// Parse consults this list before reading named-property data or a value for a record.
    /// </summary>
    private bool IsSupportedType(int propertyType)
    {
        switch (propertyType)
        {
            case 0x0000:
            case 0x0001:
            case 0x0002:
            case 0x0003:
            case 0x0004:
            case 0x0005:
            case 0x0006:
            case 0x0007:
            case 0x000A:
            case 0x000B:
            case 0x000D:
            case 0x0014:
            case 0x001E:
            case 0x001F:
            case 0x0040:
            case 0x0048:
            case 0x0102:
                return true;

            default:
                return false;
        }
    }

	/// <summary>
	/// convert to VCAL format
	/// </summary>
	public static string FoldLine(string text)
	{
	    // Prepares one content line: trims it, escapes CRLF as a literal \n and commas as \,, then
	    // splits it into segments joined by CRLF plus a space. Characters at or above 0xFE count
	    // as two units. The result is trimmed again and ends with exactly one CRLF.
	    String result;
	    int count, start, index, dummy;
	    // Only truly empty input returns without CRLF; whitespace-only text passes this test and,
	    // after Trim, yields a lone CRLF.
	    if(text.Length == 0)
	    {
	        return text;
	    }

	    //Trim leading and trailing whitespace.
	    text = text.Trim();	

	    //initialize
	    count = 0;
	    result = "";
	    start = 0;
	    index = 0;

	    // Only CRLF pairs are escaped; a lone CR or LF passes through unchanged.
	    text= text.Replace("\r\n", @"\n");
	    text= text.Replace(",", @"\,");

	    while (index < text.Length)
	    {
	        // Code points 0xFE and above count as two units, everything else as one.
	        if (Convert.ToUInt32(text[index]) >= 0xFE)
	        {
	            count += 2;
	        }	
	        else
	        {
	            count++;
	        }

	        //Fold lines at 75 bytes
	        if (count == 76)
	        {
	            // At 76 units the line is cut before the current character, which starts the next
	            // segment, and the counter restarts at 0 without counting it. E.g. with 80 ASCII
	            // characters the count reaches 76 at index 75, so indices 0 to 74 form the first
	            // line and 75 to 79 follow after CRLF and a space.
	            result += text.Substring(start, index - start);
	            count = 0;
	            result += "\r\n ";
	            start = index;
	        }
	        else if (count == 75 && index < text.Length - 1 && Convert.ToUInt32(text[index + 1]) >= 0xFE)
	        {
	            // At 75 units with a double-width character next, the cut is made early, again
	            // before the current character.
	            result += text.Substring(start, index - start);
	            count = 0;//reset
	            result += "\r\n ";//newline
	            start = index; //next start point
	        }
	
	        // The last character flushes everything from start onward, after any cut made at the
	        // same index.
	        if (index == text.Length - 1)
	        {
	            result += text.Substring(start, text.Length - start);
	        }

	        index++;
	    }

	    dummy = 0;
	    // Trimming both ends keeps a fold near an end from leaving stray whitespace or an empty
	    // continuation.
	    result= result.Trim(" \t\r\n".ToCharArray());
	    result+= "\r\n";

	    return result;
	}

	/// <summary>
	/// Combines two bytes big-endian; callers pass the higher-index byte first, so this reads a
	/// little-endian pair, e.g. (0x00, 0x0A) gives 10. Values above 0x7FFF come out negative.
	/// </summary>
	private static short ToInt16(byte high, byte low)
	{
	    return (short)((high << 8) | low);
	}

	/// <summary>
	/// Maps specific byte pairs to month numbers 1 to 12 through a fixed table; any pair not listed
	/// returns 0, which ToRecurrenceRule writes as BYMONTH=0.
	/// </summary>
	private static int GetMonth(byte high, byte low)
	{
	    switch (high)
	    {
	    case 0:
	        if (low == 0)
	        {
	            return 1;
	        }
	        if (low == 0xa3)
	        {
	            return 5;
	        }
	        if (low == 0xae)
	        {
	            return 11;
	        }
	        break;
	    case 0x20:
	        if (low == 0xfa)
	        {
	            return 7;
	        }
	        break;
	    case 0x40:
	        if (low == 0xfa)
	        {
	            return 4;
	        }
	        break;
	    case 0x60:
	        if (low == 0x51)
	        {
	            return 6;
	        }
	        if (low == 0xae)
	        {
	            return 2;
	        }
	        break;
	    case 0x80:
	        if (low == 0xa8)
	        {
	            return 8;
	        }
	        break;
	    case 0xa0:
	        if (low == 0xff)
	        {
	            return 10;
	        }
	        break;
	    case 0xc0:
	        if (low == 0x56)
	        {
	            return 12;
	        }
	        break;
	    case 0xe0:
	        switch (low)
	        {
	        case 0x4b:
	            return 3;

	        case 0x56:
	            return 9;
	        }
	        break;
	    }
	    return 0;
	}

	/// <summary>
	/// Turns a bit mask into a comma-separated day list, bit 0 for Sunday up to bit 6 for Saturday.
	/// Bit 7 is ignored and 0 gives an empty string; e.g. 0x22 yields "MO,FR".
	/// </summary>
	private static string FormatWeekDays(byte days)
	{
	    string text= "";
	    if ((days & 1) == 1)
	    {
	        text += "SU,"; //Sunday
	    }

	    if ((days & 2) == 2)
	    {
	        text += "MO,"; //Monday
	    }

	    if ((days & 4) == 4)
	    {
	        text += "TU,"; //Tuesday
	    }

	    if ((days & 8) == 8)
	    {
	        text += "WE,"; //Wednesday
	    }

	    if ((days & 16) == 16)
	    {
	        text += "TH,"; //Thursday
	    }

	    if ((days & 32) == 32)
	    {
	        text += "FR,"; //Friday
	    }

	    if ((days & 64) == 64)
	    {
	        text += "SA,"; //Saturday
	    }
	    // Removes the comma left after the last day.
	    text = text.TrimEnd(",".ToCharArray());

	    return text;
	}

    /// <summary>
    /// convert the appointment recurrence blob to RFC2445 (RRULE)
    /// </summary>
	private static string ToRecurrenceRule(byte[] pattern, byte[] interval)
	{
        // Reads fixed offsets of the recurrence blob: byte 4 selects the frequency, bytes 6, 14,
        // 22, 26 and 30 fill the parts, and 16-bit counts come from bytes 26-27, 30-31 or 34-35.
        // Returns a folded, CRLF-terminated RRULE line, or an empty string when the blob is under
        // 31 bytes or byte 4 is not 10 to 13.
        string rule = "";

	    // 31 bytes covers every offset read without a further length test; later offsets are
	    // guarded where they are used.
	    if (pattern.Length < 31)
	    {
	        return rule;
	    }

	    // [4]: determines whether the rule recurs daily, weekly, monthly, or yearly
	    int frequency = pattern[4];

	    switch (frequency)
	    {
	    case 10:
	        //10: Daily
	        rule = "RRULE:FREQ=DAILY";
	        // Byte 22 values 33, 34 and 35 take this branch; only 33 and 34 add COUNT from bytes
	        // 26 and 27, so 35 yields no COUNT.
	        if (pattern[22] == 35 || pattern[22] == 33 || pattern[22] == 34)
	        {
	            if (interval != null)
	            {
	                // INTERVAL is written only when an interval blob of two bytes or more was
	                // passed; its first two bytes are read little-endian.
	                rule += String.Format(";INTERVAL={0}", ToUInt16(interval));
	            }

	            if (pattern[22] == 34 || pattern[22] == 33)
	            {
	                rule += String.Format(";COUNT={0}", ToInt16(pattern[27], pattern[26]));
	            }
	        }
	        else if (pattern[22] == 62)
	        {
	            //weekday recurrence
	            rule += ";BYDAY=MO,TU,WE,TH,FR";
	            // In the weekday variant byte 26 selects COUNT and bytes 30 and 31 hold it, hence
	            // the length test beyond 31.
	            if (pattern.Length > 31 && (pattern[26] == 34 || pattern[26] == 33))
	            {
	                rule += String.Format(";COUNT={0}", ToInt16(pattern[31], pattern[30]));
	            }
	        }
	        break;
	    case 11:
	        //11: Weekly
	        rule = String.Format("RRULE:FREQ=WEEKLY;INTERVAL={0};BYDAY={1}",
	                         pattern[14],
	                         FormatWeekDays(pattern[22]));

	        // Weekly takes INTERVAL from the single byte 14 and the days from byte 22; COUNT
	        // follows the same byte-26 rule as the weekday case.
	        if (pattern.Length > 31 && (pattern[26] == 34 || pattern[26] == 33))
	        {
	            rule += String.Format(";COUNT={0}", ToInt16(pattern[31], pattern[30]));
	        }
	        break;
	    case 12:
	        //12: Monthly
	        rule = "RRULE:FREQ=MONTHLY";

	        // Byte 6 chooses between a fixed day of month (2) and a weekday position (3); any
	        // other value leaves just FREQ=MONTHLY.
	        if (pattern[6] == 2)
	        {
	            rule += String.Format(";INTERVAL={0};BYMONTHDAY={1}",
	                             pattern[14],
	                             pattern[22]); // specific day 

	            if (pattern.Length > 31 && (pattern[26] == 34 || pattern[26] == 33))
	            {
	                rule += String.Format(";COUNT={0}", ToInt16(pattern[31], pattern[30]));
	            }
	        }
	        else if (pattern[6] == 3)
	        {
	            // BYSETPOS prints byte 26 as a number with 5 turned into -1; e.g. byte 26 = 2 with
	            // byte 22 = 0x04 gives BYDAY=TU;BYSETPOS=2.
	            rule += String.Format(";BYDAY={0};BYSETPOS={1};INTERVAL={2}",
	                             FormatWeekDays(pattern[22]),
	                             (pattern[26] != 5) ? pattern[26] : -1, // 05~ last, 1-4 the n weekday
	                             (int)pattern[14]);

	            // With a weekday position the COUNT fields move to byte 30 and bytes 34-35, hence
	            // the longer length test.
	            if (pattern.Length > 35 && (pattern[30] == 34 || pattern[30] == 33))
	            {
	                rule += String.Format(";COUNT={0}", ToInt16(pattern[35], pattern[34]));
	            }
	        }


	        break;
	    case 13:
	        //13: Yearly
	        rule = String.Format("RRULE:FREQ=YEARLY;BYMONTH={0}",
	                         GetMonth(pattern[10], pattern[11]));
	        // Yearly reuses the monthly day selection through byte 6 but writes no INTERVAL.
	        if (pattern[6] == 2)
	        {
	            rule += String.Format(";BYMONTHDAY={0}",
	                            (int)pattern[22]); // specific day 
	        }
	        else if (pattern[6] == 3)
	        {
	            rule += String.Format(";BYDAY={0};BYSETPOS={1}",
	                             FormatWeekDays(pattern[22]),
	                             (pattern[26] != 5) ? pattern[26] : -1); // 05~ last, 1-4 the n weekday
	        }

	        // Yearly reads COUNT from bytes 34-35 keyed by byte 30 whichever day selection byte 6
	        // chose.
	        if (pattern.Length > 35 && (pattern[30] == 34 || pattern[30] == 33))
	        {
	            rule += String.Format(";COUNT={0}", ToInt16(pattern[35], pattern[34]));
	        }
	        break;
	    default:
	        // Unknown frequencies return the empty rule, so ToVCalendar adds nothing, not even a
	        // CRLF.
	        return rule;
	    }
	    // Folding also appends the trailing CRLF that the calendar text needs after the rule.
	    return FoldLine(rule);
	}
	
    /// <summary>
    /// Returns the RTF bytes from the compressed-RTF property, or null when it is missing, its
    /// 16-byte header cannot be read, the type is neither known value, or the stored size does not
    /// fit. The header holds four little-endian 32-bit fields: compressed size (read and ignored),
    /// raw size, compression type and CRC (read but not checked).
    /// </summary>
    public byte[] GetRtfBody()
    {
        byte[] result= null;
        byte[] data= GetBinary(MapiPropertyId.RtfCompressed);
        if (data == null)
        {
            return result;
        }

        uint rawSize= 0;
        uint compressionType= 0;
        // The explicit conversion gives the blob a ByteBuffer form for ReadFrom and DecompressRtf.
        ByteBuffer source= (ByteBuffer)data;

        byte[] header= new byte[4];

        //CompSize
        if (!ReadFrom(source, header, 4))
        {
            return result;
        }
        ToInt32(header);

        //RawSize
        if (!ReadFrom(source, header, 4))
        {
            return result;
        }
        rawSize= (uint)ToInt32(header);

        //CompType, "LZFu" or "MELA"
        if (!ReadFrom(source, header, 4))
        {
            return result;
        }
        compressionType= (uint)ToInt32(header);

        //CRC
        if (!ReadFrom(source, header, 4))
        {
            return result;
        }

        if (compressionType != CompressionUncompressed
            && compressionType != CompressionLzfu)
        {
            //invalid format
            return result;
        }

        if (compressionType == CompressionUncompressed)
        {
            //The data is stored natively
            long start= (long)source.Position;
            // rawSize is checked against the bytes after the current position before allocating,
            // so an oversized stored size returns null instead of throwing.
            if (start < 0 || rawSize > source.Data.Length - start)
            {
                return result;
            }
            result = new byte[rawSize];
            Buffer.BlockCopy(source.Data, source.Position, result, 0, (int)rawSize);
        }
        else if (compressionType == CompressionLzfu)
        {
            //The data is stored compressed
            result= DecompressRtf(source, rawSize);
        }

        return result;

    }

    /// <summary>
    /// Expands LZFu data into output, whose first headerLength bytes hold a preset dictionary text.
    /// Back-references point into output itself, so an output index modulo 4096 serves as the
    /// dictionary position. Returns the rawSize bytes after that prefix, less a trailing NUL, or
    /// null when input runs out or a reference points before the start.
    /// </summary>
    private byte[] DecompressRtf(ByteBuffer source, uint rawSize)
    {
        //It is a modified LZ77-compression algorithm (LZFu)

        //Header for uncompressed RTF data
        byte[] header = System.Text.Encoding.Default.GetBytes("{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}"
                + @"{\f0\fnil \froman \fswiss \fmodern \fscript \fdecor MS Sans SerifSymbolArialTimes New RomanCourier"
                + @"{\colortbl\red0\green0\blue0"
                + "\n\r"
                + @"\par \pard\plain\f0\fs20\b\i\u\tab\tx");

        // The guard below rejects sizes the remaining input cannot produce and sizes where
        // headerLength + rawSize would exceed int.MaxValue.
        int headerLength= header.Length;//HEADERLEN

        //each input byte yields at most 8 output bytes
        if (rawSize > (long)source.Remaining * 8 || (long)rawSize + headerLength > int.MaxValue)
        {
            return null;
        }

        // flagCount counts processed items; every eighth one loads a new flag byte whose bits,
        // lowest first, mark a back-reference (1) or a literal byte (0).
        int flagCount= 0;
        int flags= 0;
        int length= 0;
        byte[] output= new byte[headerLength + rawSize];
        Buffer.BlockCopy(header, 0, output, 0, headerLength);

        // uncompressed.
        int outPosition= headerLength;
        // Decoding stops once rawSize bytes past the prefix exist; leftover input and unused flag
        // bits are ignored.
        while (outPosition < rawSize + headerLength)
        {
            if ((flagCount++ & 7) == 0)
            {
                //Reset the bit counter and grab another 8 flags.
                if (source.Remaining < 1)
                {
                    return null;
                }
                flags= source.PeekByte();
                source += 1;
            }
            else
            {
                //Process next bit flag. 
                flags >>= 1;
            }

            if ((flags & 1) == 1)
            {
                //Read two bytes from the input in big-endian format (high-order byte first).
                if (source.Remaining < 2)
                {
                    return null;
                }
                // Example: bytes 0x12 0x34 give offset 0x123 and length 4 + 2 = 6, so lengths
                // range from 2 to 17.
                int offset= (int)source.PeekByte();
                source += 1;

                length= source.PeekByte();
                source += 1;

                //The first 12 bits are the offset, the last 4 bits the length.
                offset= ((offset << 4) | (length >> 4)); 
                length= (length & 0xF) + 2;

                //The offset is a position in the dictionary of 4096 bytes.
                offset= outPosition / RtfWindowSize * RtfWindowSize + offset;
                // The 12-bit offset is placed in the current 4096-byte block of output and moved
                // one block back if it is not behind the write position. E.g. at outPosition 5000
                // offset 100 becomes 4196; at 4200 offset 200 becomes 4296, which is not behind,
                // so 200 is used. Near the start the result can turn negative, and decoding then
                // fails.
                if (offset>=outPosition)
                {
                    offset-= RtfWindowSize;
                }
                if (offset < 0)
                {
                    return null;
                }

                //Copy the length's value bytes from the offset into the output buffer.
                int end= offset + length;
                // Bytes are copied one at a time so an overlapping source repeats itself: an
                // offset one behind outPosition with length 5 writes the previous byte five times.
                // The copy also stops at the end of output.
                while (offset < end && outPosition < output.Length)
                {
                    output[outPosition++]= output[offset++];
                }
            }
            else
            {
                //Read a byte directly from the input.
                //Copy it into the output buffer at the current output position.
                if (source.Remaining < 1)
                {
                    return null;
                }
                output[outPosition++]= source.PeekByte();
                source += 1;
            }
        }


        // remove the last '\0'
        if (output[output.Length - 1] == 0)
        {
            rawSize--;
        }
        
        // If the final decoded byte is NUL it is left out, so the result can be one byte shorter
        // than the stored size.
        byte[] result= new byte[rawSize];
        Buffer.BlockCopy(output, headerLength, result, 0, (int)rawSize);
        return result;
    }

	/// <summary>
	/// Converts an 8-byte FILETIME value to a UTC DateTime and returns true. Other sizes or a
	/// missing id return false with value untouched. A value out of range returns false but leaves
	/// value set to the current UTC time.
	/// </summary>
	public bool GetDateTime(MapiPropertyId id, ref DateTime value)
	{
        MapiProperty property= FindProperty(id);
        if (property != null)
        {
            if (property.Value.Length == 8)
            {
                long fileTime= ToInt64(property.Value);
                value = DateTime.UtcNow;
                try
                {
                    value = System.DateTime.FromFileTimeUtc(fileTime);
                    return true;
                }
                catch
                {
                }
            }
        }

        return false;
	}
	
	/// <summary>
	/// Linear search returning the first entry with this id, or null; multi-valued and repeated ids
	/// add several entries, and only the earliest is found by the getters.
	/// </summary>
	private MapiProperty FindProperty(MapiPropertyId id)
	{
        int count, index;
        MapiProperty property;

        MapiProperty result= null;
        count = properties.Count;
        for (index = 0; index < count; index++)
        {
            property = properties[index] as MapiProperty;
            if (property.PropertyId == id)
            {
                result = property;
                break;
            }
        }

        return result;
    }

    /// <summary>
    /// Copies length bytes from the current position into target, then reassigns buffer to buffer +
    /// length for the next read. With too few bytes it returns false without copying, and every
    /// caller in Parse turns false into an exception.
    /// </summary>
    private bool ReadBytes(byte[] target, int length)
    {
        if (buffer.Remaining < length)
        {
            //not enough room
            return false;
        }

        Buffer.BlockCopy(buffer.Data, buffer.Position, target, 0, length);
        buffer = buffer+ length;
        return true;
    }

    /// <summary>
    /// Same bounds rule as ReadBytes for a buffer passed in; target is filled only when at least
    /// length bytes remain.
    /// </summary>
    private static bool ReadFrom(ByteBuffer source, byte[] target, int length)
    {
        if (source.Remaining < length)
        {
            //not enough room
            return false;
        }

        Buffer.BlockCopy(source.Data, source.Position, target, 0, length);
        source= source+ length;

        return true;
    }

    /// <summary>
    /// Little-endian with data[0] lowest; e.g. 01 00 00 80 gives -2147483647 because the top bit
    /// lands in the sign.
    /// </summary>
    private static int ToInt32(byte[] data)
    {
        return ((data[0] | (data[1] << 8) | (data[2] << 16) | (data[3] << 24)));
    }

    /// <summary>
    /// Little-endian over the first eight bytes; bytes 3 to 7 are widened to long before shifting
    /// so a high bit is not lost, while the low three bytes fit in an int.
    /// </summary>
    private static long ToInt64(byte[] data)
    {
        return (data[0]
            + (data[1] << 8)
            + (data[2] << 16)
            + ((long)(data[3]) << 24)
            + ((long)(data[4]) << 32)
            + ((long)(data[5]) << 40)
            + ((long)(data[6]) << 48)
            + ((long)(data[7]) << 56));
    }

    /// <summary>
    /// Little-endian from the first two bytes, e.g. 0x1F 0x00 gives 31.
    /// </summary>
    private static ushort ToUInt16(byte[] data)
    {
        return (ushort)((data[0] | (data[1] << 8)));
    }


    /// <summary>
    /// Writes one line per stored entry. Because the text comes from GetString through
    /// FindProperty, repeated ids all show the first entry's text and non-string types show empty
    /// text. Code page 65001 is UTF-8.
    /// </summary>
    public string DumpProperties()
    {
        int index;
        MapiProperty property;

        StringBuilder text= new StringBuilder();
        for (index = 0; index < properties.Count; index++)
        {
            property = properties[index] as MapiProperty;
            text.Append(String.Format("{0}: {1}\r\n", property.PropertyId, GetString(property.PropertyId, 65001)));
        }

        return text.ToString();
    }
	
}
