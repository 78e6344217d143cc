/*
 * Reads a block of MAPI properties from a TNEF stream into an in-memory list, then turns selected
 * properties into strings, integers, timestamps, an RTF body and an iCalendar VEVENT text. Parse
 * walks a cloned buffer through the private Read helpers and appends one TNEFProperty per value.
 * Every getter looks values up through FindProperty, which returns the first entry with a matching
 * tag. Parse must run first; before it the list is empty and the getters return 0, "", null or
 * false. GetVCalendar combines the getters with FoldLine and GetRecurrenceRule, while GetRtf
 * decodes the attachment-data property and inflates it through DecompressRtf when it carries the
 * compressed marker.
 */
using System;
using System.Text;
using System.Collections;
using System.Runtime.InteropServices;

namespace IxneVexMail
{
	// TNEF - Transport Neutral Encapsulation Format
	class TNEFParser
	{
		/// <summary>
		/// Size of the window DecompressRtf uses for back-references; offsets are resolved inside
		/// 4096-byte blocks of the output.
		/// </summary>
		const int RTF_BLOCK_SIZE = 0x1000;
		/// <summary>
		/// Property IDs at or above this value are named properties, which Parse reads with an
		/// extra GUID and a name or ID section before the value.
		/// </summary>
		const int NAMED_PROPERTY_BASE = 0x8000;
		/// <summary>
		/// Value of the third header field in GetRtf that selects the plain copy path; the next
		/// constant selects decompression, and any other value yields null.
		/// </summary>
		const uint RTF_MAGIC_UNCOMPRESSED = 0x414C454D;
		const uint RTF_MAGIC_COMPRESSED = 0x75465A4C;

		/// <summary>
		/// Holds TNEFProperty objects in the order Parse reads them, and a multi-value property
		/// adds one entry per value under the same tag. Parse appends and never clears it, so after
		/// a second Parse the earlier entries still win in FindProperty.
		/// </summary>
		ArrayList propertyList = new ArrayList();

		/// <summary>
		/// Read cursor for Parse; the private Read helper advances it and GetPosition reports it.
		/// </summary>
		ByteBuffer dataBuffer = new ByteBuffer();

		/// <summary>
		/// After Parse this points just past the last byte consumed, or at the place where Parse
		/// stopped.
		/// </summary>
		public int GetPosition()
		{
			return dataBuffer.Position;
		}

		/// <summary>
		/// Returns the raw 64-bit FILETIME value of a PT_SYSTIME property, or 0 when the property
		/// is missing, has another type or holds fewer than 8 bytes.
		/// </summary>
		public long GetFileTime(TNEF_Attribute attr)
		{
			TNEFProperty prop = FindProperty(attr);
			if (prop == null)
			{
				return 0;
			}

			if (MAPIPropertyType.PT_SYSTIME != prop.PropertyType)
			{
				return 0;
			}

			if (prop.Data.Length < 8)
			{
				return 0;
			}

			return ReadInt64(prop.Data);
		}

		/// <summary>
		/// Only a blob of at least 53 bytes is read as text, and only when bytes 40 to 47 match the
		/// marker case-insensitively and the 32-bit length at offset 36 lies between 13 and
		/// uid.Length - 40. The upper bound keeps the text taken by GetVCalUid within the array.
		/// </summary>
		private static bool IsBinaryUid(byte[] uid)
		{
			if (uid.Length < 53)
			{
				return true;
			}

			// vCalUid ?

			if (0 != String.Compare(Encoding.UTF8.GetString(uid, 40, 8), "vCal-Uid", true))
			{
				return true;
			}

			int uidLength = BitConverter.ToInt32(uid, 36);
			return (uidLength < 13 || uidLength > uid.Length - 40);
		}

		/// <summary>
		/// The stored length covers the 12 bytes at offsets 40 to 51, the text and one trailing
		/// byte, so 13 is removed. A stored length of 20 gives the 7 bytes at offsets 52 to 58.
		/// </summary>
		private static string GetVCalUid(byte[] uid)
		{
			int uidLength = BitConverter.ToInt32(uid, 36);
			uidLength -= 12;
			uidLength--;
			return Encoding.UTF8.GetString(uid, 52, uidLength);
		}

		/// <summary>
		/// Every byte becomes two uppercase hex digits except bytes 16 to 19, which are written in
		/// decimal with at least two digits, so 255 there gives "255".
		/// </summary>
		private static string GetHexUid(byte[] uid)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < uid.Length; i++)
			{
				byte c = uid[i];
				if (i < 16)
				{
					sb.Append(c.ToString("X2"));
				}
				else if (i < 20)
				{
					sb.Append(c.ToString("00"));
				}
				else
				{
					sb.Append(c.ToString("X2"));
				}
			}

			return sb.ToString();
		}

		/// <summary>
		/// Uses the text UID embedded in the blob when IsBinaryUid finds the marker and a valid
		/// length, otherwise the hex form of the whole blob.
		/// </summary>
		private static string GetUid(byte[] uid)
		{
			if (IsBinaryUid(uid))
			{
				return GetHexUid(uid);
			}
			else
			{
				return GetVCalUid(uid);
			}
		}

		/// <summary>
		/// Builds a VCALENDAR with one VEVENT. tnefICSHead is inserted verbatim before
		/// BEGIN:VEVENT, and tnefSummary and tnefDescription go through FoldLine, so callers supply
		/// them as complete property lines. Returns "" when neither UID property exists, discarding
		/// everything built so far.
		/// </summary>
		public string GetVCalendar(int tnefCPG, string tnefICSHead, string tnefSubject, string tnefSummary, string tnefDescription)
		{
			string tnefBody = "BEGIN:VCALENDAR\r\n";
			tnefBody += "PRODID:IxneVexMail VCAL Convertor 2007\r\n";
			tnefBody += "VERSION:2.0\r\n";
			tnefBody += tnefICSHead;
			tnefBody += "BEGIN:VEVENT\r\n";

			// The DESCRIPTION text falls back from the MAPI subject to the message class, and then
			// to the caller's subject.
			string tnefMAPISubject = GetString(TNEF_Attribute.MAPI_SUBJECT, tnefCPG);
			if (tnefMAPISubject.Length == 0)
			{
				tnefMAPISubject = GetString(TNEF_Attribute.MAPI_MESSAGE_CLASS, tnefCPG);
			}
			string tnefMessageClassType = tnefMAPISubject;
			if (tnefMessageClassType.Length == 0)
			{
				tnefMessageClassType = tnefSubject;
			}

			// FoldLine returns an empty string unchanged, so an empty tnefSummary or
			// tnefDescription adds no line.
			tnefBody += FoldLine(tnefSummary);
			tnefBody += FoldLine(tnefDescription);

			string tnefDescriptionLine = "DESCRIPTION:";
			tnefDescriptionLine += tnefMessageClassType;
			tnefBody += FoldLine(tnefDescriptionLine);

			// A UID is required; the appointment UID is preferred and the clean global ID is the
			// fallback.
			byte[] tnefAPptUID = GetBytes(TNEF_Attribute.MAPI_APPT_UID);
			if (tnefAPptUID == null)
			{
				tnefAPptUID = GetBytes(TNEF_Attribute.MAPI_CLEAN_GLOBAL_ID);
			}

			if (tnefAPptUID == null)
			{
				return "";
			}

			string tnefUID = String.Format("UID:{0}", GetUid(tnefAPptUID));
			tnefBody += FoldLine(tnefUID);

			// GetInt yields 0 for a missing property, so SEQUENCE:0 is written in that case.
			int tnefApptSequencen = GetInt(TNEF_Attribute.MAPI_APPT_SEQUENCE);
			tnefBody += String.Format("SEQUENCE:{0}\r\n", tnefApptSequencen);

			// SUMMARY uses only the MAPI subject, without the fallbacks used for DESCRIPTION.
			tnefMAPISubject = GetString(TNEF_Attribute.MAPI_SUBJECT, tnefCPG);
			if (tnefMAPISubject.Length > 0)
			{
				tnefBody += FoldLine(String.Format("SUMMARY:{0}", tnefMAPISubject));
			}

			string tnefLocation = GetString(TNEF_Attribute.MAPI_LOCATION, tnefCPG);
			if (tnefLocation.Length == 0)
			{
				tnefLocation = GetString(TNEF_Attribute.MT_LOCATION, tnefCPG);
			}

			if (tnefLocation.Length > 0)
			{
				tnefBody += FoldLine(String.Format("LOCATION:{0}", tnefLocation));
			}
			
			// The TNEF start date is preferred over the MAPI common start, and data shorter than 8
			// bytes writes no DTSTART.
			TNEFProperty tnefstart = FindProperty(TNEF_Attribute.MT_APPT_START_DATE);
			if (tnefstart == null)
			{
				tnefstart = FindProperty(TNEF_Attribute.MAPI_COMMON_START);
			}

			if (tnefstart != null && tnefstart.Data.Length >= 8)
			{
				long l = ReadInt64(tnefstart.Data);
				// UtcNow stays in place when FromFileTimeUtc throws for an out-of-range value, so
				// DTSTART then shows the current time.
				DateTime dt = DateTime.UtcNow;
				try
				{
					dt = DateTime.FromFileTimeUtc(l);
				}
				catch
				{
				}

				// Non-zero seconds round up to the next whole minute: 10:15:30.250 loses its 250
				// ms and then gains 30 s to become 10:16:00. A time already at zero seconds keeps
				// its milliseconds, which the format never prints.
				if (dt.Second != 0)
				{
					dt = dt.AddMilliseconds(-dt.Millisecond);
					dt = dt.AddSeconds(60 - dt.Second);
				}

				// Written as year, month, day, "T", hour, minute, second and "Z", each zero-padded
				// to a fixed width.
				tnefBody += String.Format("DTSTART:{0}{1}{2}T{3}{4}{5}Z\r\n", dt.Year.ToString("d4"), dt.Month.ToString("d2"), dt.Day.ToString("d2"), dt.Hour.ToString("d2"), dt.Minute.ToString("d2"), dt.Second.ToString("d2"));
			}

			// The end time uses the same preference order, fallback and minute rounding as the
			// start.
			TNEFProperty tnefend = FindProperty(TNEF_Attribute.MT_APPT_END_DATE);
			if (tnefend == null)
			{
				tnefend = FindProperty(TNEF_Attribute.MAPI_COMMON_END);
			}

			if (tnefend != null && tnefend.Data.Length >= 8)
			{
				long l = ReadInt64(tnefend.Data);
				DateTime dt = DateTime.UtcNow;
				try
				{
					dt = DateTime.FromFileTimeUtc(l);
				}
				catch
				{
				}

				if (dt.Second != 0)
				{
					dt = dt.AddMilliseconds(-dt.Millisecond);
					dt = dt.AddSeconds(60 - dt.Second);
				}

				tnefBody += String.Format("DTEND:{0}{1}{2}T{3}{4}{5}Z\r\n", dt.Year.ToString("d4"), dt.Month.ToString("d2"), dt.Day.ToString("d2"), dt.Hour.ToString("d2"), dt.Minute.ToString("d2"), dt.Second.ToString("d2"));
			}

			// DTSTAMP comes only from the original delivery time and is rounded the same way;
			// absent or short data writes no line.
			TNEFProperty tneftimestamp = FindProperty(TNEF_Attribute.MAPI_ORIG_DELIV_TIME);
			if (tneftimestamp != null && tneftimestamp.Data.Length >= 8)
			{
				long l = ReadInt64(tneftimestamp.Data);
				DateTime dt = DateTime.UtcNow;
				try
				{
					dt = DateTime.FromFileTimeUtc(l);
				}
				catch
				{
				}

				if (dt.Second != 0)
				{
					dt = dt.AddMilliseconds(-dt.Millisecond);
					dt = dt.AddSeconds(60 - dt.Second);
				}
				tnefBody += String.Format("DTSTAMP:{0}{1}{2}T{3}{4}{5}Z\r\n", dt.Year.ToString("d4"), dt.Month.ToString("d2"), dt.Day.ToString("d2"), dt.Hour.ToString("d2"), dt.Minute.ToString("d2"), dt.Second.ToString("d2"));
			}			

			// A missing property reads as 0 and gives PUBLIC; any non-zero value gives PRIVATE.
			tnefBody += (0 == GetInt(TNEF_Attribute.MAPI_APPT_PRIVATE) ? "CLASS:PUBLIC\r\n" : "CLASS:PRIVATE\r\n");

			// A recurrence line is added only when the recurrence-type blob exists. Recurrence
			// data under 2 bytes is dropped because GetRecurrenceRule reads a 16-bit interval from
			// it.
			byte[] rrule = GetBytes(TNEF_Attribute.MT_RECURRENCE_TYPE);
			byte[] rdata = GetBytes(TNEF_Attribute.MT_RECR);
			if (rrule != null)
			{
				if (rdata != null)
				{
					if (rdata.Length < 2)
					{
						rdata = null;
					}
				}

				tnefBody += GetRecurrenceRule(rrule, rdata);
			}
			
			tnefBody += "END:VEVENT\r\n";
			tnefBody += "END:VCALENDAR\r\n";

			return tnefBody;
		}

		/// <summary>
		/// Reads a 32-bit count, then for each property a 16-bit type, a 16-bit ID, an optional
		/// named-property header and the value. A failed read throws, while a variable-length count
		/// over 512 stops parsing silently and keeps the properties already stored.
		/// </summary>
		public void Parse(ByteBuffer data, int size)
		{
			// Make a wrapping byte array
			dataBuffer = data.Clone();

			byte[] buffer = new byte[4];

			if (!Read(buffer, 4))
				throw new Exception("Failed to parse MAPIPROPS data.");

			// Little-endian property count; a zero or negative count reads nothing more.
			int num_props = ReadInt32(buffer);
			// Parse MAPIPROPS
			for (int i = 0; i < num_props; ++i)
			{
				if (!Read(buffer, 2))
					throw new Exception("Failed to parse MAPIPROPS data.");

				uint type = ReadUInt16(buffer);

				if (!Read(buffer, 2))
					throw new Exception("Failed to parse MAPIPROPS data.");

				uint propID = ReadUInt16(buffer);

				// Clears the 0x1000 bit so that the type is matched against its base type in the
				// checks below.
				if ((type & 0x1000) != 0)
				{
					type -= 0x1000;
				}

				// Types rejected by IsSupportedType, and ID 0, store nothing and read no value
				// bytes.
				if (IsSupportedType((int)type))
				{
					if (propID != 0)
					{
						// A named property has a 16-byte GUID, then a 32-bit field. A positive
						// field counts length-prefixed names, each padded to a multiple of 4 and
						// skipped; otherwise the next 32-bit value replaces the ID.
						if (propID >= NAMED_PROPERTY_BASE)
						{
							byte[] guid = new byte[Marshal.SizeOf(typeof(Guid))];
							// Skip GUID
							if (!Read(guid, guid.Length))
								throw new Exception("Failed to parse MAPIPROPS data.");
							if (!Read(buffer, 4))
								throw new Exception("Failed to parse MAPIPROPS data.");
							int nameIdentifier = ReadInt32(buffer);
							if (nameIdentifier > 0)
							{
								for (int j = 0; j < nameIdentifier; j++)
								{
									if (!Read(buffer, 4))
										throw new Exception("Failed to parse MAPIPROPS data.");
									int tempLen = ReadInt32(buffer);
									// Rounds up to a multiple of 4: 5 becomes 8, and 8 stays 8.
									tempLen = (tempLen + 3) & (~3);
									if (dataBuffer.Remaining < tempLen)
									{
										throw new Exception("Failed to parse MAPIPROPS data.");
									}
									dataBuffer += tempLen;
								}
							}
							else
							{
								if (!Read(buffer, 4))
									throw new Exception("Failed to parse MAPIPROPS data.");
								propID = (uint)ReadInt32(buffer);
							}
						}

						// Fixed-size types read 4, 8 or 16 bytes directly, and the variable-length
						// types carry a value count and per-value lengths. A type accepted by
						// IsSupportedType but not listed here, such as 0x01, stores nothing.
						switch (type)
						{
							case 0x0002: // PT_I2
							case 0x0003: // PT_LONG
							case 0x0004: // PT_R4
							case 0x000A: // PT_ERROR
							case 0x000B: // PT_BOOLEAN
								{
									int attLength = 4;
									TNEFProperty prop = new TNEFProperty();
									prop.Tag = (TNEF_Attribute)propID;
									prop.PropertyType = (MAPIPropertyType)type;
									prop.Data = new byte[attLength];

									if (!Read(prop.Data, attLength))
										throw new Exception("Failed to parse MAPIPROPS data.");

									propertyList.Add(prop);
									break;
								}
							case 0x0005: // PT_DOUBLE
							case 0x0006: // PT_CURRENCY
							case 0x0007: // PT_APPTIME
							case 0x0014: // PT_I8
							case 0x0040: // PT_SYSTIME
								{
									int attLength = 8;
									TNEFProperty prop = new TNEFProperty();
									prop.Tag = (TNEF_Attribute)propID;
									prop.PropertyType = (MAPIPropertyType)type;
									prop.Data = new byte[attLength];

									if (!Read(prop.Data, attLength))
										throw new Exception("Failed to parse MAPIPROPS data.");

									propertyList.Add(prop);
									break;
								}
							case 0x0048: // PT_CLSID
								{
									// Marshal.SizeOf(Guid) is 16, the size of a CLSID value.
									int tempAttLength = Marshal.SizeOf(typeof(Guid));

									TNEFProperty prop = new TNEFProperty();
									prop.Tag = (TNEF_Attribute)propID;
									prop.PropertyType = (MAPIPropertyType)type;
									prop.Data = new byte[tempAttLength];

									if (!Read(prop.Data, tempAttLength))
										throw new Exception("Failed to parse MAPIPROPS data.");

									propertyList.Add(prop);
									break;
								}
							case 0x0000: // PT_UNSPECIFIED
							case 0x000D: // PT_OBJECT
							case 0x001E: // PT_STRING8
							case 0x001F: // PT_UNICODE
							case 0x0102: // PT_BINARY
								{
									// Variable length
									if (!Read(buffer, 4))
										throw new Exception("Failed to parse MAPIPROPS data.");
									// Number of values; each becomes its own TNEFProperty with the
									// same tag.
									int count = ReadInt32(buffer);
									if (count > 512)
									{
										return;
									}

									for (int j = 0; j < count; ++j)
									{
										if (!Read(buffer, 4))
											throw new Exception("Failed to parse MAPIPROPS data.");
										int len = ReadInt32(buffer);
										if (len < 0 || len > dataBuffer.Remaining)
											throw new Exception("Failed to parse MAPIPROPS data.");
										// The stored data keeps the exact length, and only the
										// cursor moves by the padded length: 13 data bytes are
										// followed by 3 skipped bytes.
										int attLength = len;
										len = (len + 3) & (~3);

										TNEFProperty prop = new TNEFProperty();
										prop.Tag = (TNEF_Attribute)propID;
										prop.PropertyType = (MAPIPropertyType)type;
										prop.Data = new byte[attLength];

										if (!Read(prop.Data, attLength))
											throw new Exception("Failed to parse MAPIPROPS data.");

										propertyList.Add(prop);

										dataBuffer += (len - attLength);
									} // for
									break;
								}
							default:
								break;
						}
					}
				}
			} // for
		}

		public bool HasProperty(TNEF_Attribute attr)
		{
			return (FindProperty(attr) != null);
		}

		/// <summary>
		/// Returns a value only for 4-byte data, so 8-byte types such as PT_SYSTIME give 0, as does
		/// a missing property.
		/// </summary>
		public int GetInt(TNEF_Attribute attr)
		{
			TNEFProperty prop = FindProperty(attr);
			if (prop != null && prop.Data.Length == 4)
				return ReadInt32(prop.Data);

			return 0;
		}

		/// <summary>
		/// Negative values count as false, since only values above zero are true.
		/// </summary>
		public bool GetBool(TNEF_Attribute attr)
		{
			return GetInt(attr) > 0;
		}

		/// <summary>
		/// PT_UNICODE is decoded as UTF-16 little-endian, and the 8-bit, binary, unspecified and
		/// object types use the given code page. Missing properties and other types give "".
		/// Trailing NUL characters are removed in every case.
		/// </summary>
		public string GetString(TNEF_Attribute attr, int codePage)
		{
			string prop = "";

			TNEFProperty pProp = FindProperty(attr);
			if (pProp != null)
			{
				switch (pProp.PropertyType)
				{
					case MAPIPropertyType.PT_UNICODE:
						{
							prop = Encoding.Unicode.GetString(pProp.Data, 0, pProp.Data.Length);
							break;
						}
					case MAPIPropertyType.PT_STRING8:
					case MAPIPropertyType.PT_BINARY:
					case MAPIPropertyType.PT_UNSPECIFIED:
					case MAPIPropertyType.PT_OBJECT:
						{
							prop = Encoding.GetEncoding(codePage).GetString(pProp.Data, 0, pProp.Data.Length);
							break;
						}
				}
			}

			return prop.TrimEnd("\0".ToCharArray());
		}

		/// <summary>
		/// Returns the stored array itself, so a caller that changes it also changes the parsed
		/// property.
		/// </summary>
		public byte[] GetBytes(TNEF_Attribute attr)
		{
			TNEFProperty prop = FindProperty(attr);
			if (prop != null)
			{
				return prop.Data;
			}

			return null;
		}

		public byte[] GetBody()
		{
			return GetBytes(TNEF_Attribute.MAPI_BODY);
		}

		/// <summary>
		/// Accepts the base types handled by the value switch in Parse, plus 0x01, which that
		/// switch skips.
		/// </summary>
		bool IsSupportedType(int type)
		{
			switch (type)
			{
				case 0x00:
				case 0x01:
				case 0x02:
				case 0x03:
				case 0x04:
				case 0x05:
				case 0x06:
				case 0x07:
				case 0x0a:
				case 0x0b:
				case 0x0d:
				case 0x14:
				case 0x1e:
				case 0x1f:
				case 0x40:
				case 0x48:
				case 0x102:
					return true;
				default:
					return false;
			}
		}

		/// <summary>
		/// Escapes and folds one content line. CRLF pairs become a literal backslash-n and commas
		/// become backslash-comma. The line is split so that each segment stays under 76 width
		/// units, and each continuation starts with CRLF and a space. Characters coded 0xFE or
		/// above count as two units and all others as one.
		/// </summary>
		public static string FoldLine(string line)
		{
			if (0 == line.Length)
			{
				return line;
			}

			// A whitespace-only line trims to nothing here, and the method then returns just CRLF.
			line = line.Trim();

			int start = 0;
			string fmtStr = "";

			int ix2;
			line = line.Replace("\r\n", "\\n");			

			line = line.Replace(",", "\\,");
			int paramlength2 = 0;

			for (ix2 = 0; ix2 < line.Length; ix2++)
			{
				if (Convert.ToUInt32(line[ix2]) < 0xFE)
				{
					paramlength2++;
				}
				else
				{
					paramlength2 = paramlength2 + 2;
				}

				// At 76 units the current character moves to the next segment, and the count
				// restarts at 0 for the characters after it.
				if (paramlength2 == 76)
				{

					fmtStr += line.Substring(start, ix2 - start);
					start = ix2;
					paramlength2 = 0;

					fmtStr += "\r\n ";
				}
				else if (paramlength2 == 75)
				{

					// At 75 units a break is made early only when the next character is wide;
					// otherwise the count would jump from 75 to 77 and miss the check at 76.
					if (ix2 < line.Length - 1)
					{
						if (Convert.ToUInt32(line[ix2 + 1]) >= 0xFE)
						{
							fmtStr += line.Substring(start, ix2 - start);
							paramlength2 = 0;

							fmtStr += "\r\n ";
							start = ix2;
						}
					}
				}


				// The last iteration appends whatever remains after the final break.
				if (ix2 == line.Length - 1)
				{
					fmtStr += line.Substring(start, line.Length - start);
				}
			}
            
			// Trimming drops any trailing fold marker and surrounding whitespace before a single
			// CRLF ends the line.
			fmtStr = fmtStr.Trim(" \t\r\n".ToCharArray());
			fmtStr = fmtStr + "\r\n";

			return fmtStr;
		}

		// Little endian
		static short Word(byte high, byte low)
		{
			// Callers pass the byte at the higher offset as high, so Word(rule[0x1b], rule[0x1a])
			// reads the little-endian word at 0x1a; bytes 0x00 and 0x0A give 10.
			return (short)(((ushort)high << 8) | (ushort)low);
		}

		/// <summary>
		/// Maps the bytes at rule offsets 0x0A and 0x0B to a month from 1 to 12; any pair not
		/// listed gives 0, which is then written as BYMONTH=0.
		/// </summary>
		static int GetMonth(byte high, byte low)
		{
			switch (high)
			{
				case 0x00:
					{
						if (low == 0x00)
							return 1;
						else if (low == 0xA3)
							return 5;
						else if (low == 0xAE)
							return 11;
						break;
					}
				case 0x20:
					{
						if (low == 0xFA)
							return 7;
						break;
					}
				case 0x40:
					{
						if (low == 0xFA)
							return 4;
						break;
					}
				case 0x60:
					{
						if (low == 0x51)
							return 6;
						else if (low == 0xAE)
							return 2;
						break;
					}
				case 0x80:
					{
						if (low == 0xA8)
							return 8;
						break;
					}
				case 0xA0:
					{
						if (low == 0xFF)
							return 10;
						break;
					}
				case 0xC0:
					{
						if (low == 0x56)
							return 12;
						break;
					}
				case 0xE0:
					{
						switch (low)
						{
							case 0x4B:
								return 3;
							case 0x56:
								return 9;
						}
						break;
					}
			}
			return 0; // Unknown month
		}

		/// <summary>
		/// Bit 0 is Sunday through bit 6 Saturday, joined with commas, so 0x3E gives MO,TU,WE,TH,FR
		/// and 0 gives an empty string.
		/// </summary>
		static string GetWeekDays(byte days)
		{
			string res = "";
			if ((days & 1) == 1)
				res += "SU,"; // Sunday
			if ((days & 2) == 2)
				res += "MO,"; // Monday
			if ((days & 4) == 4)
				res += "TU,"; // Tuesday
			if ((days & 8) == 8)
				res += "WE,"; // Wednesday
			if ((days & 0x10) == 0x10)
				res += "TH,"; // Thursday
			if ((days & 0x20) == 0x20)
				res += "FR,"; // Friday
			if ((days & 0x40) == 0x40)
				res += "SA,"; // Saturday

			res = res.TrimEnd(",".ToCharArray());
			
			return res;
		}

		/// <summary>
		/// Byte 4 picks a daily, weekly, monthly or yearly rule, and fixed offsets hold the
		/// interval, the day or weekday mask, the position and the occurrence count. A blob under
		/// 31 bytes or an unknown kind gives "", while a built rule goes through FoldLine and ends
		/// with CRLF.
		/// </summary>
		static string GetRecurrenceRule(byte[] rule, byte[] ruleData)
		{
			string res = "";
			if (rule.Length < 31)
				return res;

			byte opcode = rule[4];
			switch (opcode)
			{
				case 0x0A: // daily
					{
						res = "RRULE:FREQ=DAILY";
						// For these three values the interval comes from the first two bytes of
						// ruleData. The value 0x3E instead produces a Monday-to-Friday rule whose
						// count fields sit four bytes further on.
						if (rule[0x16] == 0x23 || rule[0x16] == 0x22 || rule[0x16] == 0x21)
						{
							if (ruleData != null)
							{
								res += String.Format(";INTERVAL={0}", ReadUInt16(ruleData));
							}
							// Append parameter: RRULE
							if (rule[0x16] == 0x22 || rule[0x16] == 0x21)
							{
								// COUNT is added only for 0x22 and 0x21; with 0x23 the rule has an
								// interval but no count.
								res += String.Format(";COUNT={0}", Word(rule[0x1b], rule[0x1a]));
							}
						}
						else if (rule[0x16] == 0x3E)
						{
							res += ";BYDAY=MO,TU,WE,TH,FR";
							// Append parameter: RRULE
							if (rule[0x1A] == 0x22 || rule[0x1A] == 0x21)
							{
								res += String.Format(";COUNT={0}", Word(rule[0x1F], rule[0x1E]));
							}
						}
						break;
					}
				case 0x0B: // weekly
					{
						// The interval comes from byte 0x0E and the weekday mask from byte 0x16.
						// Both 0x22 and 0x21 at 0x1A add the same COUNT from the word at 0x1E.
						res = String.Format("RRULE:FREQ=WEEKLY;INTERVAL={0};BYDAY={1}", (int)rule[0x0e], GetWeekDays(rule[0x16]));
						// Append parameters: RRULE
						if (rule[0x1a] == 0x22)
						{
							res += String.Format(";COUNT={0}", Word(rule[0x1f], rule[0x1e]));
						}
						else if (rule[0x1A] == 0x21)
						{
							res += String.Format(";COUNT={0}", Word(rule[0x1f], rule[0x1e]));
						}
						break;
					}
				case 0x0C: // monthly
					{
						res = "RRULE:FREQ=MONTHLY";
						// Byte 6 selects the form. A 2 gives a fixed month day from byte 0x16, and
						// a 3 gives a weekday position in which 5 becomes -1, the last occurrence.
						// Any other value leaves only FREQ=MONTHLY.
						if (rule[0x6] == 2)
						{
							res += String.Format(";INTERVAL={0};BYMONTHDAY={1}", (int)rule[0x0e], (int)rule[0x16]);
							// Append parameters: RRULE
							if (rule[0x1A] == 0x22)
							{
								res += String.Format(";COUNT={0}", Word(rule[0x1f], rule[0x1e]));
							}
							else if (rule[0x1A] == 0x21)
							{
								res += String.Format(";COUNT={0}", Word(rule[0x1f], rule[0x1e]));
							}
						}
						else if (rule[0x6] == 3)
						{
							// Month position
							res += String.Format(";BYDAY={0};BYSETPOS={1};INTERVAL={2}", GetWeekDays(rule[0x16]), rule[0x1A] == 5 ? -1 : rule[0x1A], (int)rule[0x0e]);
							// In the position form each later field sits four bytes further on, so
							// the count word is at 0x22.
							if (rule[0x1e] == 0x22 || rule[0x1e] == 0x21)
							{
								res += String.Format(";COUNT={0}", Word(rule[0x23], rule[0x22]));
							}
						}
						break;
					}
				case 0x0D: // yearly
					{
						// Yearly rules use the same byte-6 forms as monthly ones but have no
						// interval, and they read their count word at 0x22 in either form.
						res = String.Format("RRULE:FREQ=YEARLY;BYMONTH={0}", GetMonth(rule[0xa], rule[0xb]));
						if (rule[0x6] == 2)
						{
							res += String.Format(";BYMONTHDAY={0}", (int)(rule[0x16]));
						}
						else if (rule[0x6] == 3)
						{
							res += String.Format(";BYDAY={0};BYSETPOS={1}", GetWeekDays(rule[0x16]), rule[0x1A] == 5 ? -1 : rule[0x1A]);
						}
						// Append parameters for both RRULE
						if (rule[0x1e] == 0x22 || rule[0x1e] == 0x21)
						{
							res += String.Format(";COUNT={0}", Word(rule[0x23], rule[0x22]));
						}
						break;
					}
				default: // Unknown rrule opcode, we ignore it
					return res;
			}

			return FoldLine(res);
		}

		/// <summary>
		/// The property's header is four 32-bit fields: the second holds the output size and the
		/// third the format marker. Returns null when the property is missing, the header is short,
		/// the size fails its bound or the marker is unknown.
		/// </summary>
		public byte[] GetRtf()
		{
			byte[] data = null;

			byte[] bytes = GetBytes(TNEF_Attribute.MAPI_ATTACH_DATA_OBJ);
			if (bytes == null)
			{
				return data;
			}

			ByteBuffer mapiprop = (ByteBuffer)bytes;
			byte[] temp = new byte[4];

			if (!Read(mapiprop, temp, 4))
				return data;
			if (!Read(mapiprop, temp, 4))
				return data;
			uint attLength = (uint)ReadInt32(temp);
			if (!Read(mapiprop, temp, 4))
				return data;
			uint magic = (uint)ReadInt32(temp);
			if (!Read(mapiprop, temp, 4))
				return data;

			if (magic == RTF_MAGIC_UNCOMPRESSED)
			{
				// Plain data is copied from 12 bytes before the cursor, which is the size field,
				// so the bound allows for those 12 bytes already passed.
				if ((long)attLength > (long)mapiprop.Remaining + 12)
					return data;

				data = new byte[attLength];

				Buffer.BlockCopy(mapiprop.Bytes, mapiprop.Position - 12, data, 0, (int)attLength);
			}
			else if (magic == RTF_MAGIC_COMPRESSED)
			{
				// A compressed byte never expands to more than eight output bytes
				if ((long)attLength > (long)mapiprop.Remaining * 8)
					return data;

				data = DecompressRtf(mapiprop, attLength);
			}

			return data;
		}

		/// <summary>
		/// The output starts with the fixed prefix so that early back-references can point into it,
		/// and all positions count from the start of that prefix. Each flag byte covers the next
		/// eight tokens, lowest bit first: a 0 bit copies one literal byte and a 1 bit reads a
		/// two-byte reference. The prefix is cut off before returning.
		/// </summary>
		byte[] DecompressRtf(ByteBuffer mapiprop, uint attLength)
		{
			byte[] rtfPrefix = Encoding.Default.GetBytes("{\\rtf1\\ansi\\mac\\deff0\\deftab720{\\fonttbl;}{\\f0\\fnil \\froman \\fswiss \\fmodern \\fscript \\fdecor MS Sans SerifSymbolArialTimes New RomanCourier" +
			 "{\\colortbl\\red0\\green0\\blue0\n\r\\par \\pard\\plain\\f0\\fs20\\b\\i\\u\\tab\\tx");
			int n_prefix = rtfPrefix.Length;
			int cdata_out, flagCount = 0, flags = 0;

			// Create a buffer to hold the entire decompressed output
			byte[] rtf_out = new byte[n_prefix + attLength];

			// Start by copying our static prefix
			Buffer.BlockCopy(rtfPrefix, 0, rtf_out, 0, n_prefix);
			cdata_out = n_prefix;

			// Decompress
			while (cdata_out < n_prefix + attLength)
			{
				// Check if we are out of flags
				if (flagCount++ % 8 == 0)
				{
					// A new flag byte is read on tokens 0, 8, 16 and so on. Running out of input
					// ends decompression and leaves the rest of the output as zeros.
					if (mapiprop.Remaining < 1)
						break;
					flags = mapiprop.Peek();
					mapiprop += 1;
				}
				else
				{
					// Check the next bit for 1
					flags = flags >> 1;
				}

				if ((flags & 0x1) == 0x1)
				{
					if (mapiprop.Remaining < 2)
						break;
					int token = mapiprop.Peek();
					mapiprop += 1;

					int next = mapiprop.Peek();
					mapiprop += 1;

					// The 12-bit offset is the first byte plus the high nibble of the second, and
					// the length is the low nibble plus 2, giving 2 to 17 bytes. Bytes 0x12 and
					// 0x34 give offset 0x123 and length 6.
					int offset = (token << 4) | (next >> 4);
					int len = (next & 0xF) + 2;

					// Calculate compressed chunk start, taking buffer wrapping into account
					offset = (cdata_out / RTF_BLOCK_SIZE) * RTF_BLOCK_SIZE + offset;
					if (offset >= cdata_out)
						offset -= RTF_BLOCK_SIZE;

					if (offset < 0)
						break;

					// Copy the decompressed chunk
					int chunk_end = offset + len;
					// Copying byte by byte lets a reference overlap the bytes it writes, which
					// repeats a short run; the copy also stops at the end of the buffer.
					while (offset < chunk_end && cdata_out < rtf_out.Length)
						rtf_out[cdata_out++] = rtf_out[offset++];
				}
				else
				{
					if (mapiprop.Remaining < 1)
						break;
					// Write a normal byte
					rtf_out[cdata_out++] = mapiprop.Peek();
					mapiprop += 1;
				}
			}

			// Drop the trailing zero byte
			if (rtf_out[rtf_out.Length - 1] == 0)
				attLength--;

			// Copy the output array
			byte[] data = new byte[attLength];
			// Only the attLength bytes after the prefix are returned, and a zero last byte
			// shortens the result by one.
			Buffer.BlockCopy(rtf_out, n_prefix, data, 0, (int)attLength);

			return data;
		}

		/// <summary>
		/// Sets value from an 8-byte FILETIME and returns true. Missing or other-length data
		/// returns false with value untouched, while a conversion failure returns false with value
		/// set to the current UTC time.
		/// </summary>
		public bool GetDateTime(TNEF_Attribute attr, ref DateTime value)
		{
			long timems;
			TNEFProperty prop = FindProperty(attr);
			if (prop != null)
			{
				if (prop.Data.Length == 8)
				{
					timems = ReadInt64(prop.Data);
					value = DateTime.UtcNow;
					try
					{
						value = DateTime.FromFileTimeUtc(timems);
						return true;
					}
					catch
					{
						return false;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// Linear search that returns the first entry with the tag, or null. When one tag has
		/// several values, every getter sees only the first.
		/// </summary>
		TNEFProperty FindProperty(TNEF_Attribute attr)
		{
			TNEFProperty res = null;
			int num_attr = propertyList.Count;

			for (int i = 0; i < num_attr; ++i)
			{
				var prop = propertyList[i] as TNEFProperty;
				if (prop.Tag == attr)
				{
					res = prop;
					break;
				}
			}

			return res;
		}

		// Helper functions
		bool Read(byte[] data, int count)
		{
			// With too little data, returns false without moving the cursor or writing to data.
			if (dataBuffer.Remaining < count)
				return false;

			Buffer.BlockCopy(dataBuffer.Bytes, dataBuffer.Position, data, 0, count);
			dataBuffer += count;
			return true;
		}

		/// <summary>
		/// Works like the instance Read but on the given buffer, advancing that buffer's cursor.
		/// </summary>
		static bool Read(ByteBuffer source, byte[] data, int count)
		{
			if (source.Remaining < count)
				return false;

			Buffer.BlockCopy(source.Bytes, source.Position, data, 0, count);
			source += count;
			return true;
		}

		static int ReadInt32(byte[] data)
		{
			// Little-endian, so bytes 01 02 00 00 give 513; a last byte of 0x80 or above gives a
			// negative result.
			return ((int)data[0] + ((int)data[1] << 8) + ((int)data[2] << 16) + ((int)data[3] << 24));
		}

		static long ReadInt64(byte[] data)
		{
			// Little-endian 64-bit value, used here for FILETIME timestamps.
			return ((long)data[0] + ((long)data[1] << 8) + ((long)data[2] << 16) + ((long)data[3] << 24)
			+ ((long)data[4] << 32) + ((long)data[5] << 40) + ((long)data[6] << 48) + ((long)data[7] << 56));
		}

		static ushort ReadUInt16(byte[] data)
		{
			// Little-endian 16-bit value from the first two bytes.
			return (ushort)((ushort)data[0] + ((ushort)data[1] << 8));
		}

		/// <summary>
		/// Lists each stored entry as "tag: value", decoding through code page 65001 (UTF-8).
		/// Numeric properties yield "", and a repeated tag prints its first value each time.
		/// </summary>
		public string GetPropertyList()
		{
			StringBuilder tnefProperties = new StringBuilder();
			for (int i = 0; i < propertyList.Count; i++)
			{
				TNEFProperty pProp = propertyList[i] as TNEFProperty;
				tnefProperties.Append(String.Format("{0}: {1}\r\n", pProp.Tag, GetString(pProp.Tag, 65001)));
			}

			return tnefProperties.ToString();
		}

	}
}
