/*
 * Parses a TNEF MAPI property block into an in-memory list of typed properties and reads them back
 * as integers, strings, times or raw bytes. OpenStream must run first: it walks the stream once
 * and appends each supported property to m_lstProps, and every getter then searches that list by
 * tag through FindProperty. GetCalendarICALString combines those getters with MapVcalString, which
 * escapes and folds lines, and with TranslateRecur, which turns a recurrence blob into an RRULE
 * line, to build iCalendar text. ExtractRTF reads a header from the attachment data property and
 * then either copies the body or passes it to DecompressRTF's dictionary decoder.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Collections;

namespace IxneVexMail
{
  class TNEFParser
  {
      /// <summary>
      /// Size of the sliding dictionary window that DecompressRTF uses to resolve back-references.
      /// </summary>
      private const Int32 DICT_SIZE = 4096;
      /// <summary>
      /// Property ids at or above this value are named properties, whose record carries a GUID and
      /// a name or numeric id before the value.
      /// </summary>
      private const Int32 MAPI_NAMED_ID = 32768;
      /// <summary>
      /// Compared against the compression type field in ExtractRTF; when it matches, the body is
      /// copied as stored.
      /// </summary>
      private const uint MAGIC_UNCOMPRESSED = 0x414C454D;
      /// <summary>
      /// Compared against the compression type field in ExtractRTF; when it matches, the body goes
      /// through DecompressRTF.
      /// </summary>
      private const uint MAGIC_COMPRESSED = 0x75465A4C;
      /// <summary>
      /// Flag bit in a property type; OpenStream clears it so the remaining bits select the value
      /// layout.
      /// </summary>
      private const Int32 MAPI_MV_BIT = 0x1000;

      /// <summary>
      /// Tag ids that GetCalendarICALString looks up alongside the shared PropertyTags values.
      /// </summary>
      private const PropertyTags PROP_TAG_SEQUENCE = (PropertyTags)0x8201;
      private const PropertyTags PROP_TAG_LOCATION = (PropertyTags)0x8208;
      private const PropertyTags PROP_TAG_START_DATE = (PropertyTags)0x820D;
      private const PropertyTags PROP_TAG_COMMON_START = (PropertyTags)0x8516;
      private const PropertyTags PROP_TAG_END_DATE = (PropertyTags)0x820E;
      private const PropertyTags PROP_TAG_COMMON_END = (PropertyTags)0x8517;
      private const PropertyTags PROP_TAG_PRIVATE = (PropertyTags)0x8506;
      private const PropertyTags PROP_TAG_APP_RECUR = (PropertyTags)0x8216;

      /// <summary>
      /// Reports the current read position in the stream copy taken by OpenStream, so after parsing
      /// it points just past the last byte consumed.
      /// </summary>
      public Int32 GetStreamIndex()
      {
          return m_tnefProperties.index;
      }

      // Returns the raw FILETIME value of a time property, or 0.
      public Int64 GetPropertyFileTimeValue(PropertyTags propertyTags)
      {
          MAPIProperty prop;
          Int64 lValue;

          prop = FindProperty(propertyTags);
          if (prop == null)
          {
              return 0;
          }

          // Only properties stored with the time type qualify; an 8-byte integer with the same tag
          // still yields 0.
          if (prop.PropertyType != PropertyTypes.MAPI_SYSTIME)
          {
              return 0;
          }

          if (prop.Data.Length < 8)
          {
              return 0;
          }

          // The first 8 bytes are read little-endian; any extra bytes are ignored.
          lValue = BytesToInt64(prop.Data);
          return lValue;         
      }

      /// <summary>
      /// Recognises an id that embeds a text UID: at least 53 bytes, the eight bytes at offset 40
      /// matching "vCal-Uid" ignoring case, and a length at offset 36 between 13 and the number of
      /// bytes after offset 40. These checks keep the read in VEventSeqToUIDAndPrefix inside the
      /// array.
      /// </summary>
      static bool isVEventSeq(byte[] pData)
      {
          if (pData.Length < 53)
              return false;

          if (string.Compare(System.Text.Encoding.UTF8.GetString(pData, 40, 8), "vCal-Uid", true) != 0)
              return false;

          Int32 nLength = System.BitConverter.ToInt32(pData, 36);

          if (nLength < 13 || nLength > pData.Length - 40)
              return false;

          return true;
      }

      /// <summary>
      /// Decodes the embedded UID as UTF-8 from offset 52, taking the stored length minus 13 bytes;
      /// a stored length of 20 returns the 7 bytes at 52 to 58. Nothing here checks bounds, so
      /// callers must pass data that isVEventSeq accepted.
      /// </summary>
      static string VEventSeqToUIDAndPrefix(byte[] pData)
      {
          Int32 nLength = System.BitConverter.ToInt32(pData, 36);

          nLength -= 13;

          return System.Text.Encoding.UTF8.GetString(pData, 52, nLength);
      }

      /// <summary>
      /// Renders an id as text: bytes 0 to 15 and from 20 on as two uppercase hex digits each,
      /// bytes 16 to 19 as decimal padded to two digits. A byte 7 at index 16 gives "07" and 200
      /// gives "200", while at index 0 they give "07" and "C8".
      /// </summary>
      static string TranslateBinaryToString(byte[] pData)
      {
          StringBuilder sb = new StringBuilder();
          for (int i = 0; i < pData.Length; i++)
          {
              byte b = pData[i];

              if (i < 16)
                  sb.Append(b.ToString("X2"));
              else if (i < 20)
                  sb.Append(b.ToString("00"));
              else
                  sb.Append(b.ToString("X2"));
          }

          return sb.ToString();
      }

      /// <summary>
      /// Picks the text form of the UID: the embedded string when isVEventSeq accepts the data,
      /// otherwise the mixed hex and decimal rendering.
      /// </summary>
      static string MapGuidToUIDString(byte[] pData)
      {
          if (isVEventSeq(pData) == true)
              return VEventSeqToUIDAndPrefix(pData);
          else
              return TranslateBinaryToString(pData);
      }

      /// <summary>
      /// Builds one VCALENDAR holding a single VEVENT, appending lines in a fixed order from the
      /// parsed properties. strMethod is inserted verbatim, so the caller supplies its line
      /// terminator. strOrganizer and strAttendees are only escaped and folded, and an empty one
      /// adds no line. Returns "" when neither id property is present, discarding the text built so
      /// far.
      /// </summary>
      public string GetCalendarICALString(Int32 codepage, string strMethod, string strDefaultDescription, string strOrganizer, string strAttendees)
      {
          string strEvent;
          string strBody, strDescription;
          byte[] bGuid;
          Int32 nSequence;

          strEvent = "BEGIN:VCALENDAR\r\n";
          strEvent += "PRODID:IxneVexMail VCAL Convertor 2007\r\n";
          strEvent += "VERSION:2.0\r\n";
          strEvent += strMethod;
          strEvent += "BEGIN:VEVENT\r\n";

          // Description
          strBody = GetProperty(PropertyTags.PR_BODY, codepage);
          if (strBody.Length == 0)
              strBody = GetProperty(PropertyTags.PR_SUBJECT, codepage);

          strDescription = strBody;
          if (strDescription.Length == 0)
              strDescription = strDefaultDescription;

          strEvent += MapVcalString(strOrganizer);
          strEvent += MapVcalString(strAttendees);
          strEvent += MapVcalString("DESCRIPTION:" + strDescription);
                    
          // UID - GUID
          bGuid = GetProperty(PropertyTags.PROP_TAG_GENERICM_TAG_GOID);

          if (bGuid == null)
          {
              bGuid = GetProperty(PropertyTags.PROP_TAG_GENERICM_TAG_GLOBALOBJID);
          }

          if (bGuid == null)
          {
              return "";
          }

          string strGuid = string.Format("UID:{0}", MapGuidToUIDString(bGuid));
          strEvent += MapVcalString(strGuid);

          // Sequence
          nSequence = GetPropertyInt32(PROP_TAG_SEQUENCE);
          strEvent += string.Format("SEQUENCE:{0}\r\n", nSequence);

          // Subject
          string strSubject = GetProperty(PropertyTags.PR_SUBJECT, codepage);

          if( strSubject.Length > 0 )
          {
                strEvent += MapVcalString(string.Format("SUMMARY:{0}", strSubject));
          }

          // Location
          string strLocation = GetProperty(PropertyTags.PROP_TAG_START_MEETING_ROOM_ADDRESS, codepage);
          
          if (strLocation.Length == 0)
              strLocation = GetProperty(PROP_TAG_LOCATION, codepage);

          if (strLocation.Length > 0) //Location is Meeting place
          {
              strEvent += MapVcalString(string.Format("LOCATION:{0}", strLocation));
          }

          // Start Time
          MAPIProperty timeProp = FindProperty(PROP_TAG_START_DATE);
          if( timeProp == null )
          {
              timeProp = FindProperty(PROP_TAG_COMMON_START);
          }

          if( timeProp != null && timeProp.Data.Length >= 8 )
          {
              long t = BytesToInt64( timeProp.Data );

              DateTime dtStart = DateTime.UtcNow;

              try
              {
                  dtStart = DateTime.FromFileTimeUtc(t);
              }
              catch
              {
              }

              // Written as YYYYMMDDTHHMMSSZ in UTC; these lines skip MapVcalString because they
              // contain nothing to escape or fold.
              strEvent += string.Format("DTSTART:{0}{1}{2}T{3}{4}{5}Z\r\n",
                  dtStart.Year.ToString("d4"),
                  dtStart.Month.ToString("d2"),
                  dtStart.Day.ToString("d2"),
                  dtStart.Hour.ToString("d2"),
                  dtStart.Minute.ToString("d2"),
                  dtStart.Second.ToString("d2"));
          }

          // End Time
          timeProp = FindProperty(PROP_TAG_END_DATE);
          if (timeProp == null)
              timeProp = FindProperty(PROP_TAG_COMMON_END);

          if (timeProp != null && timeProp.Data.Length >= 8)
          {
              long t = BytesToInt64(timeProp.Data);

              DateTime dtEnd = DateTime.UtcNow;

              try
              {
                  dtEnd = DateTime.FromFileTimeUtc(t);
              }
              catch
              {
              }

              strEvent += string.Format("DTEND:{0}{1}{2}T{3}{4}{5}Z\r\n",
                  dtEnd.Year.ToString("d4"),
                  dtEnd.Month.ToString("d2"),
                  dtEnd.Day.ToString("d2"),
                  dtEnd.Hour.ToString("d2"),
                  dtEnd.Minute.ToString("d2"),
                  dtEnd.Second.ToString("d2"));
          }

          // DTStamp
          timeProp = FindProperty(PropertyTags.PROP_TAG_CLIENT_SUBMIT_TIME);
          if (timeProp != null && timeProp.Data.Length >= 8)
          {
              long t = BytesToInt64(timeProp.Data);

              DateTime dtStamp = DateTime.UtcNow;

              try
              {
                  dtStamp = DateTime.FromFileTimeUtc(t);
              }
              catch
              {
              }

              strEvent += string.Format("DTSTAMP:{0}{1}{2}T{3}{4}{5}Z\r\n",
                  dtStamp.Year.ToString("d4"),
                  dtStamp.Month.ToString("d2"),
                  dtStamp.Day.ToString("d2"),
                  dtStamp.Hour.ToString("d2"),
                  dtStamp.Minute.ToString("d2"),
                  dtStamp.Second.ToString("d2"));
          }
          
          // Any nonzero value, negatives included, marks the event private; absent or odd-sized
          // values read as 0 and give PUBLIC.
          strEvent += (GetPropertyInt32(PROP_TAG_PRIVATE) == 0 ? "CLASS:PUBLIC\r\n" : "CLASS:PRIVATE\r\n");

          // rrule
          byte[] aptRecurs = GetProperty(PROP_TAG_APP_RECUR);
          byte[] aptTimeZoneDef = GetProperty(PropertyTags.PTAG_TIMEZONE_DEFINITION_START_DISPLAY);

          if (aptRecurs != null)
          {
              if (aptTimeZoneDef != null && aptTimeZoneDef.Length < 2)
                  aptTimeZoneDef = null;

              strEvent +=  TranslateRecur(aptRecurs, aptTimeZoneDef);
          }

          strEvent += "END:VEVENT\r\n";

          strEvent += "END:VCALENDAR\r\n";

          return strEvent;
      }

      /// <summary>
      /// Parses the property block: a 4-byte little-endian count, then for each property a 16-bit
      /// type, a 16-bit id, optional named-property data and a value whose size depends on the
      /// type. Supported values are appended to m_lstProps in stream order. A truncated stream
      /// throws, while a value count above 512 ends parsing silently and keeps the properties read
      /// so far.
      /// </summary>
      public void OpenStream(TNEFStream pStrm, Int32 decoderFlags)
      {
          m_tnefProperties = pStrm.Clone();

          byte[] buffer = new byte[4];
          if( !ReadBytes(buffer, 4) )
          {
              throw new Exception("Failed to parse MAPIPROPS data.");
          }

          Int32 count = BytesToInt32(buffer);
                    
          for( Int32 i = 0; i < count; i++ )
          {
              UInt32 propType, id;

              if( !ReadBytes(buffer, 2) )
              {
                  throw new Exception("Failed to parse MAPIPROPS data.");
              }

              propType = BytesToUint16(buffer);

              if( !ReadBytes(buffer, 2) )
              {
                  throw new Exception("Failed to parse MAPIPROPS data.");
              }

              id = BytesToUint16(buffer);

              // Multi-valued types are reduced to their base type for the switch below.
              if( 0 != (propType & MAPI_MV_BIT) )
              {
                  propType -= MAPI_MV_BIT;
              }

              // Properties with an unsupported type or id 0 are not stored.
              if( !IsPropertyTypeSupported((Int32)propType) || id == 0 )
              {
                  continue;
              }

              // Named property: GUID followed by a numeric id or a name
              if( id >= MAPI_NAMED_ID )
              {
                  // Skips the 16-byte GUID. If the next 4-byte value is positive, it is a number
                  // of length-prefixed names to step over and the property keeps its 16-bit id;
                  // otherwise the following 4 bytes replace the id.
                  byte[] guid = new byte[Marshal.SizeOf(typeof(Guid))];
                  if( !ReadBytes(guid, guid.Length) )
                  {
                      throw new Exception("Failed to parse MAPIPROPS data.");
                  }

                  if( !ReadBytes(buffer, 4) )
                  {
                      throw new Exception("Failed to parse MAPIPROPS data.");
                  }

                  Int32 nameKind = BytesToInt32(buffer);
                  if( nameKind > 0 )
                  {
                      for( Int32 j = 0; j < nameKind; j++ )
                      {
                          if( !ReadBytes(buffer, 4) )
                          {
                              throw new Exception("Failed to parse MAPIPROPS data.");
                          }

                          Int32 nameLength = BytesToInt32(buffer);
                          // Name lengths are padded to a multiple of 4, so 5 becomes 8 and 8 stays
                          // 8.
                          nameLength = (nameLength + 3) & ~3;

                          if( m_tnefProperties.Remaining < nameLength )
                          {
                              throw new Exception("Failed to parse MAPIPROPS data.");
                          }

                          m_tnefProperties += nameLength;
                      }
                  }
                  else
                  {
                      if( !ReadBytes(buffer, 4) )
                      {
                          throw new Exception("Failed to parse MAPIPROPS data.");
                      }

                      id = (UInt32)BytesToInt32(buffer);
                  }
              }
                       
              // The base type decides the value layout: 4, 8 or 16 fixed bytes, or a counted list
              // of length-prefixed values.
              switch( propType )
              {
                  /* short, int, float, error, boolean */
                  case 0x02:
                  case 0x03:
                  case 0x04:
                  case 0x0A:
                  case 0x0B:
                  {
                      // The value is kept as its 4 raw bytes, which GetPropertyInt32 decodes
                      // later.
                      MAPIProperty prop = new MAPIProperty();

                      prop.PropertyTag = (PropertyTags)id;
                      prop.PropertyType = (PropertyTypes)propType;

                      prop.Data = new byte[4];

                      if( !ReadBytes(prop.Data, 4) )
                      {
                          throw new Exception("Failed to parse MAPIPROPS data.");
                      }

                      m_lstProps.Add(prop);

                      break;
                  }

                  /* double, currency, apptime, int8byte, systime */
                  case 0x05:
                  case 0x06:
                  case 0x07:
                  case 0x14:
                  case 0x40:
                  {
                      MAPIProperty prop = new MAPIProperty();

                      prop.PropertyTag = (PropertyTags)id;
                      prop.PropertyType = (PropertyTypes)propType;

                      prop.Data = new byte[8];

                      if( !ReadBytes(prop.Data, 8) )
                      {
                          throw new Exception("Failed to parse MAPIPROPS data.");
                      }

                      m_lstProps.Add(prop);

                      break;
                  }

                  /* clsid */
                  case 0x48:
                  {
                      // A Guid occupies 16 bytes, so class id values are read as 16 raw bytes.
                      Int32 cbGuid = Marshal.SizeOf(typeof(Guid));

                      MAPIProperty prop = new MAPIProperty();
                      prop.PropertyTag = (PropertyTags)id;
                      prop.PropertyType = (PropertyTypes)propType;

                      prop.Data = new byte[cbGuid];

                      if( !ReadBytes(prop.Data, cbGuid) )
                      {
                          throw new Exception("Failed to parse MAPIPROPS data.");
                      }

                      m_lstProps.Add(prop);

                      break;
                  }

                  /* unspecified, object, string, unicode string, binary */
                  case 0x00:
                  case 0x0D:
                  case 0x1E:
                  case 0x1F:
                  case 0x102:
                  {
                      // Reads a value count, then each value as a 4-byte length plus data padded
                      // to 4. Each value becomes its own list entry with the same tag, so
                      // FindProperty sees only the first.
                      if( !ReadBytes(buffer, 4) )
                      {
                          throw new Exception("Failed to parse MAPIPROPS data.");            
                      }

                      Int32 count2 = BytesToInt32(buffer);
                      // More than 512 values stops the whole parse, not just this property.
                      if( count2 > 512 )
                      {
                          return;
                      }

                      for( Int32 j = 0; j < count2; j++ )
                      {
                          Int32 actualLength, alignLength;

                          if( !ReadBytes(buffer, 4) )
                          {
                              throw new Exception("Failed to parse MAPIPROPS data.");                   
                          }

                          alignLength = BytesToInt32(buffer);
                          actualLength = alignLength;

                          alignLength = (alignLength + 3) & ~3;

                          MAPIProperty prop = new MAPIProperty();

                          prop.PropertyTag = (PropertyTags)id;
                          prop.PropertyType = (PropertyTypes)propType;
                          prop.Data = new byte[actualLength];

                          if( !ReadBytes(prop.Data, actualLength) )
                          {
                              throw new Exception("Failed to parse MAPIPROPS data.");                   
                          }

                          m_lstProps.Add(prop);

                          // Skips the padding: a length of 5 reads 5 bytes and then skips 3.
                          m_tnefProperties += alignLength - actualLength;
                      }

                      break;
                  }

                  default:
                      break;
              }
          }                    
      }

      /*
       * Determines whether a property is present in the list.
       */
      public bool HasProp(PropertyTags propertyTags)
      {
          // Matches on the tag alone, whatever type the value was stored with.
          return FindProperty(propertyTags) != null;
      }

      /// <summary>
      /// Decodes little-endian only when the data is exactly 4 bytes; absent properties and 8-byte,
      /// 16-byte or variable-size values read as 0.
      /// </summary>
      public Int32 GetPropertyInt32(PropertyTags propertyTags)
      {
          MAPIProperty prop = FindProperty(propertyTags);
          
          if (prop != null && prop.Data.Length==4)
          {
              return BytesToInt32(prop.Data);
          }

          return 0;
      }

      /// <summary>
      /// True only for positive values, so a negative stored value reads as false.
      /// </summary>
      public bool GetPropertyBool(PropertyTags propertyTags)
      {
          return GetPropertyInt32(propertyTags) > 0;
      }

      /// <summary>
      /// Decodes UTF-16LE for the Unicode type and uses the charset code page for the 8-bit string,
      /// binary, unspecified and object types; other types and missing properties give "". Trailing
      /// NUL characters are trimmed. Encoding.GetEncoding throws for a code page the platform does
      /// not know.
      /// </summary>
      public string GetProperty(PropertyTags propertyTags, Int32 charset)
      {
          string strValue = "";
          MAPIProperty prop = FindProperty(propertyTags);

          if( prop != null )
          {
                if( prop.PropertyType == PropertyTypes.MAPI_UNICODE_STRING )
                {
                    strValue = Encoding.Unicode.GetString(prop.Data, 0, prop.Data.Length);
                }
                else if (prop.PropertyType == PropertyTypes.MAPI_STRING
                    || prop.PropertyType == PropertyTypes.MAPI_BINARY
                    || prop.PropertyType == 0
                    || prop.PropertyType == PropertyTypes.MAPI_OBJECT)
                {
                    strValue = Encoding.GetEncoding(charset).GetString(prop.Data, 0, prop.Data.Length);
                }
          }

          return strValue.TrimEnd("\0".ToCharArray());
      }

      /// <summary>
      /// Returns the stored Data array itself, so a caller's changes alter the parsed property;
      /// null when absent.
      /// </summary>
      public byte[] GetProperty(PropertyTags propertyTags)
      {
          MAPIProperty prop = FindProperty(propertyTags);
          
          if( prop != null )
          {
             return prop.Data;
          }

          return null;
      }

      /// <summary>
      /// Raw RTF property bytes, still in packed form; ExtractRTF reads the attachment data
      /// property instead.
      /// </summary>
      public byte[] GetPackedBody()
      {
          return GetProperty(PropertyTags.PR_RTF_COMPRESSED);
      }

      /// <summary>
      /// Types that OpenStream accepts; properties of any other type are not stored.
      /// </summary>
      private bool IsPropertyTypeSupported(Int32 propType)
      {
          switch( propType )
          {
             case 0x00:
             case 0x01:
             case 0x02:
             case 0x03:
             case 0x04:
             case 0x05:
             case 0x06:
             case 0x07:
             case 0x0A:
             case 0x0B:
             case 0x0D:
             case 0x14:
             case 0x1E:
             case 0x1F:
             case 0x40:
             case 0x48:
             case 0x102:                  
                 return true;
             default:
                 return false;
          }
      }

      /// <summary>
      /// The public form always escapes.
      /// </summary>
      public static string MapVcalString(string strData )
      {
          return MapVcalString(strData, true);
      }

      /// <summary>
      /// Trims the text and optionally escapes CRLF as \n and commas as \,. It then breaks lines
      /// whenever a running width count reaches 76, starts each continuation with CRLF and a space,
      /// and ends with a single CRLF. Characters with code 0xFE or above count as two units. Empty
      /// input is returned as is, without a CRLF.
      /// </summary>
      private static string MapVcalString(string strData, bool escapeText)
      {
          Int32 nLineLength = 0;
          string strResult = "";
          Int32 lastPos = 0;

          if( 0 == strData.Length )
          {
              return strData;
          }

          strData = strData.Trim();
          if( escapeText )
          {
              strData = strData.Replace("\r\n", "\\n");
              strData = strData.Replace(",", "\\,");
          }

          for( Int32 nPos = 0; nPos < strData.Length; nPos++ )
          {
              if( Convert.ToUInt32(strData[nPos]) < 0xfe )
              {
                  nLineLength++;
              }
              else
              {
                  nLineLength += 2;
              }

              // Everything before the current character is flushed, and that character begins the
              // next line. With 80 ASCII characters, the break falls after 75 characters and the
              // last 5 follow it.
              if( nLineLength == 76 )
              {
                  strResult += strData.Substring(lastPos, nPos - lastPos);
                  strResult += "\r\n ";
                  nLineLength = 0;
                  lastPos = nPos;
              }
              else if( nLineLength == 75 && nPos < strData.Length - 1
                  && Convert.ToUInt32( strData[nPos+1] ) >= 0xfe )
              {
                  strResult += strData.Substring(lastPos, nPos - lastPos);
                  strResult += "\r\n ";
                  nLineLength = 0;
                  lastPos = nPos;
              }

              // The last segment is appended when the loop reaches the final character.
              if( nPos == (strData.Length - 1))
              {
                  strResult += strData.Substring(lastPos, strData.Length - lastPos);
              }
          }

          // Strips edge whitespace before the single terminating CRLF is added.
          strResult = strResult.Trim(" \t\r\n".ToCharArray());
          strResult += "\r\n";

          return strResult;
      }


      /// <summary>
      /// Treats the first argument as the high byte: (0x00, 0x0A) gives 10.
      /// </summary>
      private static Int16 BytesToInt16(byte b1, byte b2)
      {
          return (Int16)(b1 << 8 | b2);
      }
           
      /// <summary>
      /// Maps the byte pair at offsets 10 and 11 of a yearly recurrence to a month number from 1 to
      /// 12 through a fixed table; any pair not listed yields 0.
      /// </summary>
      private static Int32 BytesToMonth(byte b1, byte b2)
      {
          switch(b1)
          {
              case 0x00:
                 switch(b2)
                 {
                     case 0x00:
                         return 1;
                     case 0xa3:
                         return 5;
                     case 0xae:
                         return 11;
                     default:
                         return 0;
                 }
              case 0x20:
                 if( b2 == 0xfa )
                    return 7;
                 else
                    return 0;
              case 0x40:
                 if( b2 == 0xfa )
                    return 4;
                 else
                    return 0;
              case 0x60:
                 switch(b2)
                 {
                     case 0x51:
                        return 6;
                     case 0xae:
                        return 2;
                     default:
                        return 0;
                 }
              case 0x80:
                 if( b2 == 0xa8 )
                    return 8;
                 else
                    return 0;
              case 0xa0:
                 if( b2 == 0xff )
                    return 10;
                 else
                    return 0;
              case 0xc0:
                 if( b2 == 0x56 )
                    return 12;
                 else
                    return 0;
              case 0xe0:
                 switch(b2)
                 {
                    case 0x4b:
                        return 3;
                    case 0x56:
                        return 9;
                    default:
                        return 0;
                 }
              default:
                 return 0;
          }
      }

      /// <summary>
      /// Bit 0 is Sunday through bit 6 Saturday: 0x3E gives "MO,TU,WE,TH,FR", 0x41 gives "SU,SA"
      /// and 0 gives "".
      /// </summary>
      private static string DaysOfWeekBitsToString(byte dow)
      {
          string str = "";

          if( (dow  & 0x01) == 0x01 )  { str += "SU,"; }
          if( (dow  & 0x02) == 0x02 )  { str += "MO,"; }
          if( (dow  & 0x04) == 0x04 )  { str += "TU,"; }
          if( (dow  & 0x08) == 0x08 )  { str += "WE,"; }
          if( (dow  & 0x10) == 0x10 )  { str += "TH,"; }
          if( (dow  & 0x20) == 0x20 )  { str += "FR,"; }
          if( (dow  & 0x40) == 0x40 )  { str += "SA,"; }

          str = str.TrimEnd(",".ToCharArray());
          return str;
      }

      /// <summary>
      /// Turns a recurrence blob into one folded RRULE line, choosing the frequency from byte 4 (10
      /// daily, 11 weekly, 12 monthly, 13 yearly). A blob shorter than 31 bytes or any other byte 4
      /// value gives "". Each branch adds COUNT only when its marker byte is 0x21 or 0x22, reading
      /// the count as a little-endian 16-bit value four bytes past that marker.
      /// </summary>
      private static string TranslateRecur(byte[] aptRecurs, byte[] aptTimeZoneDef)
      {
          string str = "";

          if( aptRecurs.Length < 31 )
          {
              return str;
          }

          switch( aptRecurs[4] )
          {
              case 10:
                  {
                      str = "RRULE:FREQ=DAILY";

                      // For daily rules, byte 22 selects between an interval and count form and a
                      // weekday form that fixes BYDAY to Monday to Friday.
                      if( aptRecurs[22] == 0x23 || aptRecurs[22] == 0x22 
                          || aptRecurs[22] == 0x21 )
                      {
                          if( aptTimeZoneDef != null )
                          {
                              str += string.Format(";INTERVAL={0}", BytesToUint16(aptTimeZoneDef));                            
                          }

                          if( aptRecurs[22] == 0x22 || aptRecurs[22] == 0x21 )
                          {
                              str += string.Format(";COUNT={0}", BytesToInt16(aptRecurs[27], aptRecurs[26]));
                          }
                      }
                      else if( aptRecurs[22] == 0x3e )
                      {
                          str += ";BYDAY=MO,TU,WE,TH,FR";

                          if( aptRecurs[26] == 0x22 || aptRecurs[26] == 0x21 )
                          {
                              str += string.Format(";COUNT={0}", BytesToInt16(aptRecurs[31], aptRecurs[30]));
                          }
                      }
                  }
                  break;

               case 11:
                  {
                      // Interval comes from byte 14 and weekdays from the bit mask in byte 22; a
                      // mask of 0x3E gives BYDAY=MO,TU,WE,TH,FR.
                      str = string.Format("RRULE:FREQ=WEEKLY;INTERVAL={0};BYDAY={1}", (int)aptRecurs[14], DaysOfWeekBitsToString(aptRecurs[22]));   
                      if( aptRecurs[26] == 0x22 || aptRecurs[26] == 0x21 )
                      {
                          str += string.Format(";COUNT={0}", BytesToInt16(aptRecurs[31], aptRecurs[30]));
                      }
                  }
                  break;

               case 12:
                  {
                      str = "RRULE:FREQ=MONTHLY";

                      // Byte 6 chooses a fixed day of month (0x02) or an nth weekday (0x03). In
                      // the nth-weekday form, a position byte of 5 becomes BYSETPOS=-1 and other
                      // values pass through.
                      if( aptRecurs[6] == 0x02 )
                      {
                          str += string.Format(";INTERVAL={0};BYMONTHDAY={1}", (int)aptRecurs[14], (int)aptRecurs[22]);
                          if( aptRecurs[26] == 0x22 || aptRecurs[26] == 0x21 )
                          {
                              str += string.Format(";COUNT={0}", BytesToInt16(aptRecurs[31], aptRecurs[30]));
                          }
                      }
                      else if (aptRecurs[6] == 0x03)
                      {
                          str += string.Format(";BYDAY={0};BYSETPOS={1};INTERVAL={2}", DaysOfWeekBitsToString(aptRecurs[22]),
                              aptRecurs[26] != 5 ? aptRecurs[26] : -1, (int)aptRecurs[14]);
                          if( aptRecurs[30] == 0x22 || aptRecurs[30] == 0x21 )
                          {
                              str += string.Format(";COUNT={0}", BytesToInt16(aptRecurs[35], aptRecurs[34]));
                          }
                      }
                  }
                  break;

               case 13:
                  {
                      // The yearly form uses the same byte 6 switch as monthly but writes no
                      // INTERVAL.
                      str = string.Format("RRULE:FREQ=YEARLY;BYMONTH={0}", BytesToMonth(aptRecurs[10], aptRecurs[11]));
                      if( aptRecurs[6] == 0x02 )
                      {
                          str += string.Format(";BYMONTHDAY={0}", (int)aptRecurs[22]);
                      }
                      else if (aptRecurs[6] == 0x03)
                      {
                          str += string.Format(";BYDAY={0};BYSETPOS={1}", DaysOfWeekBitsToString(aptRecurs[22]),
                              aptRecurs[26] != 5 ? aptRecurs[26] : -1);
                      }

                      if( aptRecurs[30] == 0x22 || aptRecurs[30] == 0x21 )
                      {
                          str += string.Format(";COUNT={0}", BytesToInt16(aptRecurs[35], aptRecurs[34]));
                      }
                  }
                  break;

               default:
                  return str;
          }

          // Folded without escaping, so the commas in BYDAY lists stay literal.
          return MapVcalString(str, false);
      }
      
      /*
       * Extracts the RTF data contained in the attachment property.
       * Returns null if there is nothing to extract.
       */
      public byte[] ExtractRTF()
      {
          uint rawSize, nCompressType;
          byte[] raw;
          byte[] rtf = null;

          byte[] attach = GetProperty(PropertyTags.PROP_TAG_ATTACH_DATA_OBJ);
          if( null == attach )
          {
              return rtf;
          }
          TNEFStream pStrm = (TNEFStream)attach;

          // The header is four 4-byte little-endian fields: a compressed size and a checksum, both
          // read and ignored, plus the decoded size and the compression type. Any short read
          // returns null.
          raw = new byte[4];

          // compressed size
          if( !ReadBytes(pStrm, raw, 4) )
          {
              return rtf;
          }

          // raw size
          if( !ReadBytes(pStrm, raw, 4) )
          {
              return rtf;
          }
          rawSize = (uint)BytesToInt32(raw);

          // compression type
          if( !ReadBytes(pStrm, raw, 4) )
          {
              return rtf;
          }
          nCompressType = (uint)BytesToInt32(raw);

          // crc
          if( !ReadBytes(pStrm, raw, 4) )
          {
              return rtf;
          }

          // Stored bodies are copied directly when enough bytes remain; an unrecognised type falls
          // through and returns null.
          if( nCompressType == MAGIC_UNCOMPRESSED )
          {
              if( (long)rawSize > (long)pStrm.Remaining )
              {
                  return rtf;
              }

              rtf = new byte[rawSize];
              Buffer.BlockCopy(pStrm.bytes, pStrm.index, rtf, 0, (int)rawSize);
          }    
          else if( nCompressType == MAGIC_COMPRESSED )
          {
              // each compressed byte expands to at most 8 bytes
              if( (long)rawSize > (long)pStrm.Remaining * 8 )
              {
                  return rtf;
              }

              rtf = DecompressRTF(pStrm, rawSize);
          }   

          return rtf;
      }                 

      /// <summary>
      /// Decodes a compressed body into uCompressSize output bytes. The output buffer starts with a
      /// fixed RTF preamble that seeds the dictionary, so positions in pDest serve directly as
      /// dictionary positions. Tokens come in groups of eight under a flag byte, read lowest bit
      /// first: 0 means one literal byte and 1 a two-byte reference. If input runs out early, the
      /// unfilled tail stays zero.
      /// </summary>
      byte[] DecompressRTF(TNEFStream pStrm, uint uCompressSize)
      {  
          byte[] preBuf = Encoding.Default.GetBytes(
             "{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier{\\colortbl\\red0\\green0\\blue0\n\r\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx");

          Int32 iPre = preBuf.Length;
          Int32 iStart = 0;
          Int32 iFlags = 0;
          byte[] pDest = new byte[iPre + uCompressSize];
        
          Buffer.BlockCopy(preBuf, 0, pDest, 0, iPre);

          Int32 iDest = iPre;
          
          while( iDest < iPre + uCompressSize )
          {
              if(  (iStart++ % 8) == 0 )
              {
                  if( pStrm.Remaining < 1 )
                  {
                      break;
                  }
                  iFlags = pStrm.GetByte();
                  pStrm++;
              }
              else
              {
                  iFlags = iFlags >> 1;
              }

              if( (iFlags & 1) == 1 )
              {
                  if( pStrm.Remaining < 2 )
                  {
                      break;
                  }
                  Int32 iDict = pStrm.GetByte();
                  Int32 iLength;
                  Int32 index;

                  pStrm++;

                  iLength = pStrm.GetByte();
                  pStrm++;

                  // The offset is 12 bits, built from the first byte and the high nibble of the
                  // second; the length is the low nibble plus 2, giving 2 to 17 bytes. Bytes 0x12,
                  // 0x34 give offset 0x123 and length 6.
                  iDict = iDict << 4 | iLength >> 4;
                  iLength = (iLength & 0x0f) + 2;

                  // The offset is placed within the current 4096-byte block of output and moved
                  // one block back if it is not behind the write position. At iDest 5000, offset
                  // 100 resolves to 4196, while offset 1000 gives 5096 and becomes 1000.
                  iDict = (iDest / DICT_SIZE) * DICT_SIZE + iDict;

                  if( iDict >= iDest )
                  {
                      iDict -= DICT_SIZE;
                  }

                  if( iDict < 0 )
                  {
                      break;
                  }

                  index = iDict + iLength;

                  // Bytes are copied one at a time, so a reference that overlaps its own output
                  // repeats earlier bytes; copying stops at the end of the buffer.
                  while( iDict < index && iDest < pDest.Length )
                  {
                      pDest[iDest++] = pDest[iDict++];
                  }
              }
              else
              {
                  if( pStrm.Remaining < 1 )
                  {
                      break;
                  }
                  pDest[iDest++] = pStrm.GetByte();
                  pStrm++;
              }
          }

          // A zero final byte is dropped from the result.
          if( pDest[pDest.Length - 1] == 0 )
              uCompressSize -= 1;

          // Remove prefix
          byte[] bRtf = new byte[uCompressSize];

          Buffer.BlockCopy(pDest, iPre, bRtf, 0, (int)uCompressSize);
          return bRtf;
      }
      
      /// <summary>
      /// Sets fileTime and returns true only for an 8-byte value that FromFileTimeUtc accepts;
      /// unlike GetPropertyFileTimeValue, the stored type is not checked. A rejected value leaves
      /// fileTime at the current UTC time and returns false, while an absent or wrong-sized
      /// property leaves fileTime untouched.
      /// </summary>
      public bool GetPropertyFileTime(PropertyTags propertyTags, ref DateTime fileTime)
      {
          MAPIProperty prop = FindProperty(propertyTags);
          if( prop == null )
          {
              return false;
          }

          if( prop.Data.Length != 8 )
              return false;

          long t = BytesToInt64(prop.Data);
          fileTime = DateTime.UtcNow;
          try
          {
              fileTime = DateTime.FromFileTimeUtc(t);
              return true;
          }
          catch
          {
              return false;
          }
      }

      /// <summary>
      /// A linear search that returns the first entry with the tag, or null.
      /// </summary>
      private MAPIProperty FindProperty(PropertyTags propertyTags)
      {
          MAPIProperty prop = null;   
          Int32 nCount = m_lstProps.Count;

          for(Int32 i=0; i<nCount; i++)
          {
              if (((MAPIProperty)m_lstProps[i]).PropertyTag == propertyTags)
              {
                  prop = m_lstProps[i] as MAPIProperty;
                  break;
              }
          }

          return prop;
      }

      /*
       * Copies the next bytes of the property stream into target and
       * advances the stream.
       */
      private bool ReadBytes(byte[] target, int count)
      {
          // Returns false without copying or moving when fewer than count bytes remain.
          if (m_tnefProperties.Remaining < count)
              return false;

          Buffer.BlockCopy(m_tnefProperties.bytes, m_tnefProperties.index, target, 0, count);

          m_tnefProperties += count;           
          return true;
      }

      /// <summary>
      /// Performs the same length check as the instance form on a caller-supplied stream;
      /// ExtractRTF uses it to read the attachment header.
      /// </summary>
      private static bool ReadBytes(TNEFStream source, byte[] target, int count)
      {
          if (source.Remaining < count)
              return false;
                   
          Buffer.BlockCopy(source.bytes, source.index, target, 0, count);
          source += count;

          return true;
      }

      /// <summary>
      /// Little-endian: bytes 01 02 00 00 give 513.
      /// </summary>
      private static Int32 BytesToInt32(byte[] b)
      {
          return (b[3] << 24) + (b[2] << 16) + (b[1] << 8) + b[0];
      }

      /// <summary>
      /// Little-endian 64-bit read; bytes 3 to 7 are shifted as long so their bits are not lost to
      /// 32-bit shift overflow.
      /// </summary>
      private static Int64 BytesToInt64(byte[] b)
      {
          return b[0] + (b[1] << 8) + (b[2] << 16) + ((long)b[3] << 24) + ((long)b[4] << 32) + ((long)b[5] << 40) + ((long)b[6] << 48) + ((long)b[7] << 56);
      }

      /// <summary>
      /// Little-endian: bytes 0x34, 0x12 give 0x1234.
      /// </summary>
      private static UInt16 BytesToUint16(byte[] b)
      {
          return (UInt16)((UInt16)b[0] + (UInt16)(b[1] << 8));
      }

      /// <summary>
      /// Writes one "tag: value" line per stored property in list order, decoding strings with code
      /// page 65001 (UTF-8). Non-text types show an empty value, and tags without an enum name
      /// print as numbers.
      /// </summary>
      public string TranslateProperties()
      {
          System.Text.StringBuilder sb = new StringBuilder();

          for( Int32 i=0; i<m_lstProps.Count; i++ )
          {
              MAPIProperty p = (MAPIProperty)(m_lstProps[i]);
              sb.Append( string.Format("{0}: {1}\r\n", p.PropertyTag, GetProperty(p.PropertyTag, 65001)));                                                                                              
          }

          return sb.ToString();
      }

      /// <summary>
      /// Parsed properties in stream order, with multi-valued entries repeated once per value;
      /// OpenStream appends to this list without clearing it.
      /// </summary>
      private ArrayList m_lstProps = new ArrayList();
      /// <summary>
      /// Read cursor over the property bytes, replaced by OpenStream and advanced by the instance
      /// ReadBytes.
      /// </summary>
      private TNEFStream m_tnefProperties = new TNEFStream();
  }
}
