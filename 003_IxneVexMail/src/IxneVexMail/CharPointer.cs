using System;
using System.Text;

namespace IxneVexMail
{
	class CharPointer
	{
		private byte[] szBuf;
		private int nIndex;

		/// <summary>
		/// On .NET Framework, Encoding.Default is the system's ANSI code page, so the bytes
		/// produced for a string depend on the machine.
		/// </summary>
		private Encoding encoding = Encoding.Default;

		//
		// Public members
		//
		public CharPointer()
		{
		}

		/// <summary>
		/// Get character array
		/// </summary>
		public byte[] Buffer
		{
			get
			{
				return szBuf;
			}
		}

		/// <summary>
		/// Get string
		/// </summary>
		public string Text
		{
			get
			{
				return this.ToString();
			}
		}

		/// <summary>
		/// Get or set the encoding code page
		/// </summary>
		public string Charset
		{
			get
			{
				return encoding.HeaderName;
			}
			set
			{
				// An unknown charset name is ignored and the previous encoding is kept.
				try
				{
					encoding = Encoding.GetEncoding(value);
				}
				catch
				{
				}	
			}
		}

		//Public Operators


		///<summary>
		/// Convert character to the pointer
		///</summary>
		public static implicit operator CharPointer(byte[] buffer)
		{
			CharPointer chptr = new CharPointer();
			chptr.szBuf = buffer;
			return chptr;
		}

		///<summary>
		/// Convert character to the pointer
		///</summary>
		public static implicit operator CharPointer(string buffer)
		{
			CharPointer chptr = new CharPointer();
			// The string is always encoded with Encoding.Default; the charset of any other cursor
			// plays no part.
			chptr.szBuf = Encoding.Default.GetBytes(buffer);
			return chptr;
		}

		/// <summary>
		/// Convert a string to character
		/// </summary>
		public static CharPointer FromString(string sChars, string sEncoding)
		{
			CharPointer chptr = new CharPointer();
			chptr.Charset = sEncoding;
			// If sEncoding is not recognised, the bytes come from Encoding.Default.
			chptr.szBuf = chptr.encoding.GetBytes(sChars);
			return chptr;
		}

		/// <summary>
		/// Returns true if the character pointer is at end
		/// </summary>
		public bool IsEnd
		{
			get
			{
				return ((nIndex >= szBuf.Length) ? true : false);
			}
		}

		/// <summary>
		/// Returns true if the character pointer is not at end
		/// </summary>
		public bool IsNotEnd
		{
			get
			{
				return ((nIndex < szBuf.Length) ? true : false);
			}
		}

		/// <summary>
		/// Get the charater array pointer index
		/// </summary>
		public int Index
		{
			get
			{
				return nIndex;
			}
		}

		/// <summary>
		/// Returns the character under current character pointer
		/// </summary>
		/// <returns></returns>
		public byte Current
		{
			get
			{
				// Reading exactly at the end yields 0 instead of throwing, so scanning loops may
				// step one past the last byte and stop on that 0. Any index further out still
				// throws.
				if (nIndex == szBuf.Length)
					return 0;

				return szBuf[nIndex];
			}
		}

		/// <summary>
		/// Replace character in the current index
		/// </summary>
		/// <param name="ch"></param>
		protected internal void SetCurrent(byte ch)
		{
			this.szBuf[this.nIndex] = ch;
		}

		///<summary>
		/// Returns the lower value of the char under current character pointer
		///</summary>
		public byte CurrentLower
		{
			get
			{
				// Same end rule as Current: 0 at exactly the buffer length.
				if (nIndex == szBuf.Length)
					return 0;

				byte ch = szBuf[nIndex];

				// Only ASCII 'A'..'Z' (65..90) are folded, by adding 32; other bytes, including
				// non-ASCII letters, compare as they are.
				if (ch >= 65 && ch <=90)
					ch += 32;

				return ch;
			}
		}

		/// <summary>
		/// Returns true if character pointer is NULL
		/// </summary>
		/// <returns></returns>
		public bool IsNull()
		{
			return ((szBuf == null) ? true : false);
		}

		/// <summary>
		/// Returns true if left character pointer is large than right character pointer
		/// If the character array is different, it will throw ArgumentException exception
		/// </summary>
		public static bool operator >(CharPointer p1, CharPointer p2)
		{
			// Array Equals is reference equality, so both cursors must share the same buffer
			// instance; equal contents in separate arrays still throw.
			if (!p1.szBuf.Equals(p2.szBuf))
			{
				throw new ArgumentException();
			}
			return (p1.nIndex > p2.nIndex);
		}

		/// <summary>
		/// Returns true if left character pointer is large or equal with right character pointer
		/// If the character array is different, it will throw ArgumentException exception
		/// </summary>
		/// <returns></returns>
		public static bool operator >=(CharPointer p1, CharPointer p2)
		{
			if (!p1.szBuf.Equals(p2.szBuf))
			{
				throw new ArgumentException();
			}
			return (p1.nIndex >= p2.nIndex);
		}

		/// <summary>
		/// Returns true if left character pointer is less than right character pointer
		/// If the character array is different, it will throw ArgumentException exception
		/// </summary>
		/// <returns></returns>
		public static bool operator <(CharPointer p1, CharPointer p2)
		{
			if (!p1.szBuf.Equals(p2.szBuf))
			{
				throw new ArgumentException();
			}
			return (p1.nIndex < p2.nIndex);
		}

		/// <summary>
		/// Returns true if left character pointer is less or equal with right character pointer
		/// If the character array is different, it will throw ArgumentException exception
		/// </summary>
		/// <returns></returns>
		public static bool operator <=(CharPointer p1, CharPointer p2)
		{
			if (!p1.szBuf.Equals(p2.szBuf))
			{
				throw new ArgumentException();
			}
			return (p1.nIndex <= p2.nIndex);
		}

		/// <summary>
		/// Returns the current character
		/// </summary>
		public byte GetCurrent()
		{
			if (nIndex == szBuf.Length)
				return 0;

			return szBuf[nIndex];
		}

		/// <summary>
		/// Returns the character of the specified index
		/// </summary>
		/// <returns></returns>
		public byte GetAt(int offset)
		{
			// Returns 0 for exactly one past the end or any position before the start; offsets
			// further past the end still throw.
			if (nIndex + offset == szBuf.Length)
				return 0;

			if (nIndex + offset < 0)
				return 0;

			return szBuf[nIndex + offset];
		}

		///<summary>
		/// Increment character pointer's current index 
		///</summary>
		public static CharPointer operator ++(CharPointer ptr) 
		{
			// The cursor itself is moved and returned, so "ch++" on a shared reference moves every
			// holder of it; scanning methods work on a Duplicate for this reason.
			ptr.nIndex++;
			return ptr;
		}

		///<summary>
		/// Increment character pointer to the specified offset value
		///</summary>
		public static CharPointer operator +(CharPointer ptr, int offset) 
		{
			// This moves the same instance rather than making a new one; use Offset for a separate
			// cursor.
			ptr.nIndex += offset;
			return ptr;
		}

		///<summary>
		/// Decrement character pointer's current index 
		///</summary>
		public static CharPointer operator --(CharPointer ptr) 
		{
			ptr.nIndex--;
			return ptr;
		}

		///<summary>
		/// Returns the index between two character pointer
		///</summary>
		public static int operator - (CharPointer p1, CharPointer p2) 
		{
			return p1.nIndex - p2.nIndex; 
		}

		///<summary>
		/// Returns a new character pointer which is the current pointer incremented with the specified offset value
		///</summary>
		public CharPointer Offset(int offset)
		{
			CharPointer chrptr = new CharPointer();
			chrptr.szBuf = this.szBuf;
			// Only the buffer and index are carried over; the new cursor starts with the default
			// encoding.
			chrptr.nIndex = this.nIndex + offset;
			return chrptr;
		}

		///<summary>
		/// Returns a duplicated character pointer
		///</summary>
		public CharPointer Duplicate()
		{
			CharPointer chrptr = new CharPointer();
			chrptr.szBuf = this.szBuf;
			chrptr.nIndex = this.nIndex;
			// The buffer is shared, not copied, so SetCurrent through either cursor changes both.
			chrptr.encoding = this.encoding;
			return chrptr;
		}

		///<summary>
		/// Returns the length between the current character pointer to the end
		///</summary>
		public int Remaining
		{
			get
			{
				// This goes negative if the index was advanced past the end with the + operator.
				return (szBuf.Length - nIndex);
			}
		}

		/// <summary>
		/// Returns first character pointer of the specified character
		/// </summary>
		public CharPointer FindChar(char ch)
		{
			// Convert.ToByte throws OverflowException for characters above 255.
			return FindByte(Convert.ToByte(ch));
		}

		///<summary>
		/// Returns last character pointer of the specified character
		///</summary>
		public CharPointer FindLastChar(char ch)
		{
			return FindLastByte(Convert.ToByte(ch));
		}

		/// <summary>
		/// Returns last character pointer of the specified character
		/// </summary>
		public CharPointer FindLastByte(byte ch)
		{
			CharPointer chrptr = null;

			// Searches backward but never before the current index; returns null if the byte is
			// absent.
			for (int i = szBuf.Length - 1; i >= nIndex; i--)
			{
				if (szBuf[i] == ch)
				{
					chrptr = new CharPointer();
					chrptr.szBuf = this.szBuf;
					chrptr.nIndex = i;
					return chrptr;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns first character pointer of the specified character
		/// </summary>
		public CharPointer FindByte(byte ch)
		{
			int nLen, i;
			nLen = this.szBuf.Length;
			i = nIndex;
			CharPointer chrptr = null;
						
			for (; i < nLen; i++)
			{
				if (szBuf[i] == ch)
				{
					chrptr = new CharPointer();
					chrptr.szBuf = this.szBuf;
					chrptr.nIndex = i;
					return chrptr;
				}
			}
			return chrptr;
		}
		
		///<summary>
		/// Returns first character pointer of any of the specified bytes
		///</summary>
		public CharPointer FindAny(byte[] szChars)
		{
			int nLen, nLen1, i, j;
			CharPointer chrptr = null, chrptr1 = null;
			byte ch;

			nLen = szBuf.Length;
			nLen1 = szChars.Length;


			i = nIndex;
			while (i < nLen)
			{
				ch = szBuf[i];
				j = 0;

				while (j < nLen1 && ch != szChars[j])
				{
					j++;
				}

				if (j < nLen1)
				{
					chrptr = new CharPointer();
					chrptr.szBuf = this.szBuf;
					// The result keeps this cursor's encoding, so string helpers called on it
					// decode the same way.
					chrptr.encoding = this.encoding;
					chrptr.nIndex = i;
					return chrptr;
				}

				i++;
			}

			return chrptr1;
		}

		public CharPointer FindAny(string sChars)
		{
			byte[] szChars = encoding.GetBytes(sChars);
			return FindAny(szChars); 
		}

		///<summary>
		/// Returns the pointer after the next line break
		///</summary>
        public CharPointer NextLine()
        {
            CharPointer ptr = FindAny("\r\n");

            if (ptr == null)
                return null;

			// Accepts CRLF, a lone CR or a lone LF as the line break. "ab\r\ncd" from 0 returns
			// index 4.
			if (ptr.Current == 13)
            {
                ptr++;

                if (ptr.Current == 10)
                    ptr++; // skip \n
            }
            else
            {
                ptr++; // skip \n
            }

            return ptr;
        }


		///<summary>
		/// Returns the pointer at the next line break
		///</summary>
		public CharPointer FindLineBreak()
		{
			return FindAny("\r\n");
		}

		/// <summary>
		/// Forward to the next empty line
		/// </summary>
		public CharPointer FindEmptyLine()
		{
			// Stops at the first line that begins with CR or LF, i.e. an empty line, and returns
			// the cursor at that line's break. "A\r\n\r\nB" from 0 returns index 3.
			CharPointer ch;

			/* Find next end of line. */
			ch = this.Duplicate();

			do
			{
				ch = ch.FindLineBreak();
				if (ch == null)
				{
					return null;
				}

				if (ch.Current == 13)
				{
					ch++;

					if (ch.Current == 10)
						ch++; //skip \n
				}
				else
				{
					ch++; //skip \n
				}
			}while( ch.Current != 13 && ch.Current != 10);
			return ch;
		}        

		/// <summary>
		/// Find the character pointer at the second character of the next "--"
		/// </summary>
		public CharPointer FindDoubleDash()
		{
			// Returns the second dash of the first "--" pair. "a-b--c" returns index 4; a lone '-'
			// is passed over.
			CharPointer chrptr;
            
			chrptr = this.Duplicate();

			while (true)
			{
				chrptr = chrptr.FindChar('-');
				if (chrptr == null)
				{
					return null;
				}

				chrptr++;

				if (chrptr.Current == '-')
					break;
			}

			return chrptr;
        }

		/// <summary>
		/// Find the character pointer after the next empty line
		/// </summary>
		public CharPointer AfterEmptyLine()
		{
			// Same search as FindEmptyLine, then also steps over the empty line's own break.
			// "A\r\n\r\nB" from 0 returns index 5, the start of the body.
			CharPointer ch;
			ch = this.Duplicate();

			do
			{
				ch = ch.FindLineBreak();
				if (ch == null)
				{
					return null;
				}

				if (ch.Current == 13)
				{
					ch++;

					if (ch.Current == 10)
						ch++; //skip \n
				}
				else
				{
					ch++; //skip \n
				}
			}
			while( ch.Current != 13 && ch.Current != 10);

			if (ch.Current == 13)
			{
				ch++;

				if (ch.Current == 10)
					ch++;
			}
			else
			{
				ch++;
			}
			return ch;
		}

		/// <summary>
		/// Find the line break that is followed by an empty line
		/// </summary>
		public CharPointer FindEmptyLineBreak()
		{
			// Returns the break that ends the last non-empty line rather than the empty line.
			// "A\r\n\r\nB" from 0 returns index 1.
			CharPointer ch;
			ch = this.Duplicate();
			CharPointer chrptr;

			do
			{
				ch = ch.FindLineBreak();

				if (ch == null)
				{
					return null;
				}

				// Saved before skipping, because the loop moves ch past the break it just found.
				chrptr = ch.Duplicate();

				if (ch.Current == 13)
				{
					ch++;

					if (ch.Current == 10)
						ch++; //skip \n
				}
				else
				{
					ch++;
				}
			}
			while( ch.Current != 13 && ch.Current != 10);

			return chrptr;
		}

		public static int Compare(CharPointer ptr, string sChars)
		{
			// The string is encoded with ptr's charset, whereas the implicit string conversion
			// always uses Encoding.Default.
			CharPointer p = (CharPointer)ptr.encoding.GetBytes(sChars);
			return Compare(ptr, p);
		}

		///<summary>
		/// Compare character pointer value
		/// Same : 0
		/// Less than : 1
		/// Greater than : -1
		///</summary>
		public static int Compare(CharPointer ptr, CharPointer ptr2)
		{
			CharPointer ch = ptr.Duplicate();
			CharPointer ch2 = ptr2.Duplicate();

			// At the end Current gives 0, so the loop stops when ch runs out; only ch is
			// bounds-checked, and ch2 is protected by that 0 as long as its bytes are not 0.
			while(ch.Current == ch2.Current && ch.IsNotEnd)
			{
				ch++;
				ch2++;
			}
			
			if ((ch.Current == ch2.Current) && (ch.IsEnd))
			{
				return 0;
			}
				
			if (ch.IsNotEnd)
			{
				if (ch2.IsEnd)
					return -1;
			}

			if (ch2.IsNotEnd)
			{
				if (ch.IsEnd)
					return 1;
			}

			if (ch.Current <= ch2.Current)
			{
				return 1;
			}
			
			return -1;
		}

		public static int CompareNoCase(CharPointer ptr, string sChars)
		{
			CharPointer p = (CharPointer)ptr.encoding.GetBytes(sChars);
			return CompareNoCase(ptr, p);
		}

		//Compare character pointer, case insensitive
		//Same : 0
		//Less than : 1
		//Greater than : -1
		public static int CompareNoCase(CharPointer ptr, CharPointer ptr2)
		{
			CharPointer ch = ptr.Duplicate();
			CharPointer ch2 = ptr2.Duplicate();

			while(ch.CurrentLower == ch2.CurrentLower && ch.IsNotEnd)
			{
				ch++;
				ch2++;
			}
			
			if ((ch.CurrentLower == ch2.CurrentLower) && (ch.IsEnd))
			{
				return 0;
			}
				
			if (ch.IsNotEnd)
			{
				if (ch2.IsEnd)
					return -1;
			}

			if (ch2.IsNotEnd)
			{
				if (ch.IsEnd)
					return 1;
			}

			if (ch.CurrentLower <= ch2.CurrentLower)
			{
				return 1;
			}
			
			return -1;
		}

		public static int CompareN(CharPointer ptr, string sChars, int nLen)
		{
			CharPointer p = (CharPointer)ptr.encoding.GetBytes(sChars);
			return CompareN(ptr, p, nLen);
		}

		/// <summary>
		/// Compare the first nLen characters
		/// </summary>
		public static int CompareN(CharPointer ptr, CharPointer ptr2, int nLen)
		{
			CharPointer ch = ptr.Duplicate();
			CharPointer ch2 = ptr2.Duplicate();

			// The count starts at 1 because the byte the loop stops on is checked by the test
			// below, so exactly nLen bytes are compared. "Content-Type" against "content" with
			// nLen 7 matches in CompareNNoCase.
			int nCount = 1;

			while (ch.Current == ch2.Current && ch.IsNotEnd && nCount < nLen)
			{
				ch++;
				ch2++;
				nCount++;
			}
			
			if ((ch.Current == ch2.Current) && (nCount == nLen))
			{
				return 0;
			}
				
			// Reaching both ends together after at least one matched byte counts as equal, even if
			// fewer than nLen bytes were compared.
			if ((ch.IsEnd) && (ch2.IsEnd) && (nCount > 1))
			{
				return 0;
			}

			if (ch.IsNotEnd)
			{
				if (ch2.IsEnd)
					return -1;
			}

			if (ch2.IsNotEnd)
			{
				if (ch.IsEnd)
					return 1;
			}

			if (ch.Current <= ch2.Current)
			{
				return 1;
			}
			
			return -1;
		}

		public static int CompareNNoCase(CharPointer ptr, string sChars, int nLen)
		{
            CharPointer p = (CharPointer)ptr.encoding.GetBytes(sChars);
            return CompareNNoCase(ptr, p, nLen);
        }

		public static CharPointer Search(CharPointer ptr, string sChars)
		{
			CharPointer szChars = (CharPointer)ptr.encoding.GetBytes(sChars);
			CharPointer chrptr = ptr.Duplicate();
			while(!chrptr.IsEnd)
			{
				// The pattern length is its Remaining, so the whole pattern must match; the search
				// is byte by byte, from every start position, until the end of the buffer.
				if (CompareN(chrptr, szChars, szChars.Remaining) == 0)
				{
					return chrptr;
				}

				chrptr++;
			}
			return null;
		}



		/// <summary>
		/// Compare the first nLen characters, case insensitive
		/// </summary>
		public static int CompareNNoCase(CharPointer ptr, CharPointer ptr2, int nLen)
		{
			CharPointer ch = ptr.Duplicate();
			CharPointer ch2 = ptr2.Duplicate();

			int nCount = 1;

			while (ch.CurrentLower == ch2.CurrentLower && ch.IsNotEnd && nCount < nLen)
			{
				ch++;
				ch2++;
				nCount++;
			}
			
			if ((ch.CurrentLower == ch2.CurrentLower) && (nCount == nLen))
			{
				return 0;
			}
				
			if ((ch.IsEnd) && (ch2.IsEnd) && (nCount > 1))
			{
				return 0;
			}

			if (ch.IsNotEnd)
			{
				if (ch2.IsEnd)
					return -1;
			}

			if (ch2.IsNotEnd)
			{
				if (ch.IsEnd)
					return 1;
			}

			if (ch.CurrentLower <= ch2.CurrentLower)
			{
				return 1;
			}
			
			return -1;
		}

		/// <summary>
		/// Get all characters
		/// </summary>
        public override string ToString()
        {
            // Decodes from the current index to the end, not the whole buffer.
            return encoding.GetString(szBuf, nIndex, (int)Remaining);
        }

		/// <summary>
		/// Get the specified characters
		/// </summary>
		public string GetString(int nLen)
		{
			// A length past the end is clamped to the remaining bytes.
			if ((szBuf.Length - nIndex) < nLen)
			{
				nLen = szBuf.Length - nIndex;
			}

			return encoding.GetString(szBuf, nIndex, nLen);
		}
	}
}
