/*
 * Wraps a byte array with a movable index so that mail text can be scanned in place, much like a
 * pointer into a buffer. Cursors are made from a byte array or a string through implicit
 * conversions. They are then moved with ++, -- and +, which change the cursor itself, while
 * Current, Peek and the search methods read bytes at or after the index. Searches, Clone and Slice
 * return new cursors over the same array, so the minus operator can measure the distance between
 * them and the comparison operators can order them. The chosen encoding turns search strings into
 * bytes and turns the bytes after the index back into text.
 */
using System;

namespace IxneVexMail
{
    internal class BufferCursor
    {
        /// <summary>
        /// Every cursor derived from this one shares this array and never copies it, so a write
        /// through SetByte is seen by all of them.
        /// </summary>
        private byte[] _Buffer;
        /// <summary>
        /// Position in _Buffer. It may equal the length to mean the end of the data. The arithmetic
        /// operators can move it past either bound without any check.
        /// </summary>
        private int _Index;

        /// <summary>
        /// Encodes search strings and decodes text. It defaults to UTF-8. Clone and the searches
        /// copy it, but Slice and the implicit conversions do not.
        /// </summary>
        private System.Text.Encoding _encoding = System.Text.Encoding.UTF8;

        public BufferCursor()
        {
        }

        public byte[] Bytes
        {
            get
            {
                return _Buffer;
            }
        }

        public string Text
        {
            get
            {
                return this.ToString();
            }
        }

        /// <summary>
        /// The getter returns the fixed name "utf-8" whichever encoding the setter chose.
        /// </summary>
        public string CharsetName
        {
            get
            {
                return "utf-8";
            }
            set
            {
                // GetEncoding throws for an unknown charset name. The exception is swallowed, so
                // the previous encoding stays in effect.
                try
                {
                    _encoding = System.Text.Encoding.GetEncoding(value);
                }
                catch (Exception)
                {
                }
            }
        }

        #region Implicit Initialization
        /// <summary>
        /// Wraps the array itself without copying it, and the index starts at 0.
        /// </summary>
        public static implicit operator BufferCursor(byte[] buffer)
        {
            BufferCursor ptr = new BufferCursor();
            ptr._Buffer = buffer;
            return ptr;
        }

        public static implicit operator BufferCursor(string buffer)
        {
            BufferCursor ptr = new BufferCursor();
            // A string converted implicitly is always encoded as UTF-8, whatever charset is set
            // afterwards.
            ptr._Buffer = (byte[])System.Text.Encoding.UTF8.GetBytes(buffer);
            return ptr;
        }

        /// <summary>
        /// The charset is set before encoding so that the bytes match it. An unrecognized name
        /// leaves the cursor on UTF-8 through the setter.
        /// </summary>
        public static BufferCursor FromString(string buffer, string encoding)
        {
            BufferCursor ptr = new BufferCursor();
            ptr.CharsetName = encoding;
            ptr._Buffer = ptr._encoding.GetBytes(buffer);
            return ptr;
        }
        #endregion

        #region Member Function
        public bool IsAtEnd
        {
            get
            {
                return _Index >= _Buffer.Length;
            }
        }

        public bool HasMore
        {
            get
            {
                return _Index < _Buffer.Length;
            }
        }

        public int Position
        {
            get
            {
                return _Index;
            }
        }

        /// <summary>
        /// Reading exactly at the end yields 0 instead of throwing, which lets the scanners test
        /// for a terminator byte without a bounds check. An index past the end or below zero still
        /// makes the array access throw.
        /// </summary>
        public byte Current
        {
            get
            {
                if (_Index == _Buffer.Length)
                {
                    return 0;
                }

                return _Buffer[_Index];
            }
        }

        /// <summary>
        /// Overwrites the byte at the index in the shared array, so the index must lie inside the
        /// buffer.
        /// </summary>
        protected internal void SetByte(byte b)
        {
            _Buffer[_Index] = b;
        }

        /// <summary>
        /// Folds only ASCII A-Z (0x41-0x5A) to lower case by adding 0x20, so 'Q' (0x51) becomes 'q'
        /// (0x71). Other bytes, including non-ASCII ones, pass through unchanged, and the end of
        /// data yields 0.
        /// </summary>
        public byte CurrentLower
        {
            get
            {
                int i = _Index;
                int length = _Buffer.Length;

                // The body returns on its first pass, so this loop acts as an if.
                while (i != length)
                {
                    byte b = _Buffer[_Index];
                    if (b >= 0x41 && b <= 0x5A)
                        b += 0x20;
                    return b;
                }

                return 0x00;
            }
        }

        public bool IsNull()
        {
            return _Buffer == null;
        }

        /// <summary>
        /// Ordering only makes sense for cursors over one array. Equals on arrays compares
        /// references, so cursors over different arrays raise ArgumentException even when their
        /// contents are equal.
        /// </summary>
        public static bool operator >(BufferCursor p1, BufferCursor p2)
        {
            if (!p1._Buffer.Equals(p2._Buffer))
                throw new System.ArgumentException();

            return p1._Index > p2._Index;
        }

        public static bool operator >=(BufferCursor p1, BufferCursor p2)
        {
            if (!p1._Buffer.Equals(p2._Buffer))
                throw new System.ArgumentException();

            return p1._Index >= p2._Index;
        }

        public static bool operator <(BufferCursor p1, BufferCursor p2)
        {
            if (!p1._Buffer.Equals(p2._Buffer))
                throw new System.ArgumentException();

            return p1._Index < p2._Index;
        }

        public static bool operator <=(BufferCursor p1, BufferCursor p2)
        {
            if (!p1._Buffer.Equals(p2._Buffer))
                throw new System.ArgumentException();

            return p1._Index <= p2._Index;
        }


        public byte Peek()
        {
            if (_Index == _Buffer.Length)
            {
                return 0;
            }

            return _Buffer[_Index];
        }

        /// <summary>
        /// Reads the byte n positions from the index without moving, and n may be negative. An
        /// offset that lands exactly on the end or before the start returns 0, while one beyond the
        /// end throws. For example, with the index at 3 in a 5-byte buffer, both PeekAt(2) and
        /// PeekAt(-4) return 0.
        /// </summary>
        public byte PeekAt(int n)
        {
            int i = _Index + n;
            int iLen = _Buffer.Length;

            while (i == iLen)
            {
                return 0;
            }

            if (_Index + n < 0)
            {
                return 0;
            }

            return _Buffer[_Index + n];
        }

        /// <summary>
        /// Unlike ++ on a value type, this moves the same object, so every variable that refers to
        /// this cursor sees the new position.
        /// </summary>
        public static BufferCursor operator ++(BufferCursor ptr)
        {
            ptr._Index++;
            return ptr;
        }

        /// <summary>
        /// Moves the left-hand cursor itself and returns it. After q = p + 3, p and q are one
        /// object, both advanced by 3. Use Slice to get an independent cursor.
        /// </summary>
        public static BufferCursor operator +(BufferCursor ptr, int offset)
        {
            ptr._Index = ptr._Index + offset;
            return ptr;
        }

        public static BufferCursor operator --(BufferCursor ptr)
        {
            ptr._Index--;
            return ptr;
        }

        /// <summary>
        /// Gives the distance in bytes between two indexes. The buffers are not compared, so the
        /// result only means something for cursors derived from one array.
        /// </summary>
        public static int operator -(BufferCursor p1, BufferCursor p2)
        {
            return p1._Index - p2._Index;
        }

        /// <summary>
        /// Makes a new cursor over the same array, offset by inc from this one, and leaves this
        /// cursor where it is. The new cursor starts with the default UTF-8 encoding.
        /// </summary>
        public BufferCursor Slice(int inc)
        {
            BufferCursor tmp = new BufferCursor();
            tmp._Buffer = _Buffer;
            tmp._Index = this._Index + inc;
            return tmp;
        }

        /// <summary>
        /// Makes an independent cursor at the same position with the same encoding. The scanners
        /// call it first so that the caller's cursor keeps its place.
        /// </summary>
        public BufferCursor Clone()
        {
            BufferCursor tmp = new BufferCursor();
            tmp._Buffer = _Buffer;
            tmp._Index = this._Index;
            tmp._encoding = this._encoding;
            return tmp;
        }

        public int Remaining
        {
            get
            {
                return _Buffer.Length - _Index;
            }
        }

        /// <summary>
        /// Convert.ToByte throws OverflowException for characters above U+00FF.
        /// </summary>
        public BufferCursor IndexOfChar(char ch)
        {
            return IndexOfByte(Convert.ToByte(ch));
        }

        public BufferCursor LastIndexOfChar(char ch)
        {
            return LastIndexOfByte(Convert.ToByte(ch));
        }

        /// <summary>
        /// Scans backward from the last byte down to the current index, so matches before the index
        /// are ignored. Returns null when no byte matches.
        /// </summary>
        public BufferCursor LastIndexOfByte(byte ch)
        {
            BufferCursor returnVal = null;

            for (int i = _Buffer.Length - 1; i >= _Index; i--)
            {
                if (_Buffer[i] == ch)
                {
                    returnVal = new BufferCursor();
                    returnVal._Buffer = _Buffer;
                    returnVal._Index = i;
                    returnVal._encoding = _encoding;
                    break;
                }
            }

            return returnVal;
        }

        /// <summary>
        /// Returns a new cursor at the first occurrence at or after the index, or null if the byte
        /// is absent. This cursor does not move.
        /// </summary>
        public BufferCursor IndexOfByte(byte ch)
        {
            BufferCursor returnVal = null;

            int len = _Buffer.Length;

            for (int i = _Index; i < len; i++)
            {
                if (_Buffer[i] == ch)
                {
                    returnVal = new BufferCursor();
                    returnVal._Index = i;
                    returnVal._Buffer = _Buffer;
                    returnVal._encoding = _encoding;
                    break;
                }
            }

            return returnVal;
        }

        public BufferCursor IndexOfString(string str)
        {
            byte[] pattern = _encoding.GetBytes(str);
            return IndexOfSequence(pattern);
        }

        /// <summary>
        /// Treats pattern as a set of bytes and returns a cursor at the first position, at or after
        /// the index, whose byte equals any one of them, or null. For example, pattern "\r\n" over
        /// "ab\ncd" gives index 2. FindString is the method that matches a byte string in order.
        /// </summary>
        public BufferCursor IndexOfSequence(byte[] pattern)
        {
            BufferCursor returnVal = null;

            int len = _Buffer.Length;

            for (int i = _Index; i < len; i++)
            {
                byte ch = _Buffer[i];

                for (int n = 0; n < pattern.Length; n++)
                {
                    if (ch == pattern[n])
                    {
                        returnVal = new BufferCursor();
                        returnVal._Index = i;
                        returnVal._Buffer = _Buffer;
                        returnVal._encoding = _encoding;
                        break;
                    }
                }

                // Leaves the outer scan once the inner loop has found a match.
                if (returnVal != null)
                    break;
            }
            return returnVal;
        }

        /// <summary>
        /// Finds the first CR or LF and steps past it, taking CR LF as one break, so the result is
        /// the start of the following line. For "To: x\r\nBody" it points at 'B' (index 7). Returns
        /// null when there is no line break.
        /// </summary>
        public BufferCursor FindBodyStart()
        {
            BufferCursor pCur = IndexOfString("\r\n");
            if (pCur == null)
                return null;

            if (pCur.Current == '\r')
            {
                pCur++;

                if (pCur.Current == '\n')
                {
                    pCur++;
                }
            }
            else
            {
                pCur++;
            }

            return pCur;
        }

        /// <summary>
        /// IndexOfString goes through IndexOfSequence, so this returns whichever of CR or LF comes
        /// first.
        /// </summary>
        public BufferCursor FindLineEnd()
        {
            return IndexOfString("\r\n");
        }

        /// <summary>
        /// Hops from line to line until the line just stepped onto starts with CR or LF, that is,
        /// an empty line. It returns a cursor at that empty line's break. For "A: 1\r\nB:
        /// 2\r\n\r\nbody" it returns index 12. Returns null if no empty line follows.
        /// </summary>
        public BufferCursor ReadLine()
        {
            BufferCursor pCur = this.Clone();

            while (true)
            {
                pCur = pCur.FindLineEnd();
                if (pCur == null)
                    return null;

                if (pCur.Current == '\r')
                {
                    pCur++;

                    if (pCur.Current == '\n')
                    {
                        pCur++;
                    }
                }
                else
                {
                    pCur++;
                }

                // A lone LF or CR also counts as a break here, so mixed line endings still end the
                // scan.
                if (pCur.Current == '\r' ||
                    pCur.Current == '\n')
                    return pCur;
            }
        }

        /// <summary>
        /// Runs the same scan as ReadLine, then also steps over the empty line's break. In the
        /// ReadLine example the result is index 14, the first byte after the header block.
        /// MailAttachment.Content uses this to skip a part's headers.
        /// </summary>
        public BufferCursor ReadLineTrimmed()
        {
            BufferCursor pCur = this.Clone();

            while (true)
            {
                pCur = pCur.FindLineEnd();
                if (pCur == null)
                    return null;

                if (pCur.Current == '\r')
                {
                    pCur++;

                    if (pCur.Current == '\n')
                    {
                        pCur++;
                    }
                }
                else
                {
                    pCur++;
                }

                if (pCur.Current == '\r' ||
                    pCur.Current == '\n')
                    break;
            }

            // At this point pCur sits on the empty line's CR or LF.
            if (pCur.Current == '\r')
            {
                pCur++;

                if (pCur.Current == '\n')
                {
                    pCur++;
                }
            }
            else
            {
                pCur++;
            }

            return pCur;
        }

        /// <summary>
        /// Runs the same scan again, but returns the break that ends the last non-empty line: index
        /// 10 in the ReadLine example. A range from the start to this cursor therefore holds the
        /// lines without their final terminator.
        /// </summary>
        public BufferCursor ReadLineContent()
        {
            BufferCursor pCur = this.Clone();

            while (true)
            {
                pCur = pCur.FindLineEnd();
                if (pCur == null)
                    return null;

                // The position is saved before stepping over the break, because pCur moves on to
                // test the next line.
                BufferCursor pLineEnd = pCur.Clone();

                if (pCur.Current == '\r')
                {
                    pCur++;

                    if (pCur.Current == '\n')
                    {
                        pCur++;
                    }
                }
                else
                {
                    pCur++;
                }

                if (pCur.Current == '\r' ||
                    pCur.Current == '\n')
                    return pLineEnd;
            }
        }

        /// <summary>
        /// The string is encoded with a's encoding and wrapped by the implicit byte-array
        /// conversion before the bytes are compared.
        /// </summary>
        public static int CompareBytes(BufferCursor a, string b)
        {
            BufferCursor pSubject = (BufferCursor)a._encoding.GetBytes(b);
            return BufferCursor.CompareBytes(a, pSubject);
        }

        /// <summary>
        /// Compares the bytes from each cursor's index to the end of its array. Returns 0 when they
        /// are equal. Returns 1 when a is a proper prefix of b or its first differing byte is lower
        /// or equal, and -1 otherwise, which is the reverse of String.Compare. For example, "abc"
        /// against "abd" stops at 'c' (0x63) versus 'd' (0x64) and returns 1.
        /// </summary>
        public static int CompareBytes(BufferCursor a, BufferCursor b)
        {
            BufferCursor pSubject = a.Clone();
            BufferCursor pPattern = b.Clone();

            // Current returns 0 at the end, so the side that runs out first makes the bytes differ
            // and stops the loop.
            while (pSubject.Current == pPattern.Current &&
                pSubject.HasMore && pPattern.HasMore)
            {
                pSubject++;
                pPattern++;
            }

            if (pSubject.Current == pPattern.Current &&
                pSubject.IsAtEnd)
                return 0; // Equal

            if (pSubject.HasMore && pPattern.IsAtEnd)
                return -1;

            if (pPattern.HasMore && pSubject.IsAtEnd)
                return 1;

            if (pSubject.Current <= pPattern.Current)
                return 1;

            return -1;
        }


        public static int CompareBytesIgnoreCase(BufferCursor a, string b)
        {
            BufferCursor pSubject = (BufferCursor)a._encoding.GetBytes(b);
            return BufferCursor.CompareBytesIgnoreCase(a, pSubject);
        }

        /// <summary>
        /// Follows the same rules as CompareBytes, but folds ASCII letters through CurrentLower, so
        /// "Content-Type" equals "content-type".
        /// </summary>
        public static int CompareBytesIgnoreCase(BufferCursor a, BufferCursor b)
        {
            BufferCursor pSubject = a.Clone();
            BufferCursor pPattern = b.Clone();

            while (pSubject.CurrentLower == pPattern.CurrentLower && pSubject.HasMore && pPattern.HasMore)
            {
                pSubject++;
                pPattern++;
            }

            if (pSubject.CurrentLower == pPattern.CurrentLower && pSubject.IsAtEnd)
                return 0; // Equal

            if (pSubject.HasMore && pPattern.IsAtEnd)
                return -1;

            if (pPattern.HasMore && pSubject.IsAtEnd)
                return 1;

            if (pSubject.CurrentLower <= pPattern.CurrentLower)
                return 1;

            return -1;
        }

        public static int CompareCount(BufferCursor a, string b, int len)
        {
            BufferCursor pSubject = (BufferCursor)a._encoding.GetBytes(b);
            return BufferCursor.CompareCountBytes(a, pSubject, len);
        }

        /// <summary>
        /// Compares at most len bytes. length counts the byte being examined, so it starts at 1 and
        /// the loop stops on the len-th byte. For example, a = "abcX", b = "abc", len 3 walks a and
        /// b, stops on c with length 3, and returns 0. If both sides end together before len bytes
        /// are compared, the second test also reports equality.
        /// </summary>
        public static int CompareCountBytes(BufferCursor a, BufferCursor b, int len)
        {
            BufferCursor pSubject = a.Clone();
            BufferCursor pPattern = b.Clone();

            int length = 1;
            while (pSubject.Current == pPattern.Current &&
                pSubject.HasMore && length < len)
            {
                pSubject++;
                pPattern++;
                length++;
            }

            if (pSubject.Current == pPattern.Current &&
                length == len)
                return 0; // Equal

            if (pSubject.IsAtEnd && pPattern.IsAtEnd && length > 1)
                return 0; // Equal

            if (pSubject.HasMore && pPattern.IsAtEnd)
                return -1;

            if (pPattern.HasMore && pSubject.IsAtEnd)
                return 1;

            if (pSubject.Current <= pPattern.Current)
                return 1;

            return -1;
        }

        /// <summary>
        /// Tries each start position from ptr's index and returns a new cursor at the first one
        /// where all the pattern bytes match in order, or null. pSubject holds the pattern and
        /// starts at index 0, so its Remaining is the full pattern length.
        /// </summary>
        public static BufferCursor FindString(BufferCursor ptr, string str)
        {
            BufferCursor pSubject = (BufferCursor)ptr._encoding.GetBytes(str);
            BufferCursor pCur = ptr.Clone();

            while (!pCur.IsAtEnd)
            {
                if (BufferCursor.CompareCountBytes(pCur, pSubject, pSubject.Remaining) == 0)
                {
                    return pCur;
                }

                pCur++;
            }

            return null;
        }

        public static int CompareCountIgnoreCase(BufferCursor a, string b, int l)
        {
            BufferCursor pSubject = (BufferCursor)a._encoding.GetBytes(b);
            return BufferCursor.CompareCountBytesIgnoreCase(a, pSubject, l);
        }

        /// <summary>
        /// Case-insensitive form of CompareCountBytes, with the same counting and the same results.
        /// </summary>
        public static int CompareCountBytesIgnoreCase(BufferCursor a, BufferCursor b, int l)
        {
            BufferCursor pSubject = a.Clone();
            BufferCursor pPattern = b.Clone();

            int length = 1;
            while (pSubject.CurrentLower == pPattern.CurrentLower &&
                pSubject.HasMore && length < l)
            {
                pSubject++;
                pPattern++;
                length++;
            }

            if (pSubject.CurrentLower == pPattern.CurrentLower &&
                length == l)
                return 0; // Equal

            if (pSubject.IsAtEnd && pPattern.IsAtEnd && length > 1)
                return 0; // Equal

            if (pSubject.HasMore && pPattern.IsAtEnd)
                return -1;

            if (pPattern.HasMore && pSubject.IsAtEnd)
                return 1;

            if (pSubject.CurrentLower <= pPattern.CurrentLower)
                return 1;

            return -1;
        }
        #endregion

        /// <summary>
        /// Decodes from the index to the end of the array; bytes before the index are left out.
        /// </summary>
        public override string ToString()
        {
            return _encoding.GetString(_Buffer, _Index, this.Remaining);
        }

        /// <summary>
        /// A length beyond the remaining bytes is clamped, so ReadText(100) with 4 bytes left
        /// decodes just those 4.
        /// </summary>
        public string ReadText(int length)
        {
            int len = _Buffer.Length - _Index;

            if (length > len)
                length = _Buffer.Length - _Index;

            return _encoding.GetString(_Buffer, _Index, length);
        }
    }
}
