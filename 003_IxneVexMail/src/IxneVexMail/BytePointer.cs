/*
 * Walks a byte array with a movable cursor, so text such as header lines can be scanned and
 * compared without copying or decoding it. Many instances can share one array, each with its own
 * position: Clone, Offset and the Find methods hand back new cursors over the same bytes, while
 * ++, -- and + move the cursor they are given. The line-break helpers build on FindAny to find the
 * first blank line and split header text from the body. The comparisons work on raw bytes, and the
 * string-taking versions first encode their argument with the source cursor's encoding.
 */
using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace IxneVexMail
{
    internal class BytePointer
    {
        /// <summary>
        /// The array is held by reference and shared with every cursor derived from this one, so
        /// SetCurrent writes are seen by all of them.
        /// </summary>
        private byte[] buffer;
        private int position;
        /// <summary>
        /// Only used to turn strings into bytes and bytes back into strings. Searching and
        /// comparing work on bytes and never consult it.
        /// </summary>
        private System.Text.Encoding encoding = System.Text.Encoding.Default;

        public BytePointer()
        {

        }

        public byte[] Buffer { get { return buffer; } }

        public string Text { get { return ToString(); } }

        public string Charset
        {
            get { return encoding.HeaderName; }
            set {
                // An unknown charset name is swallowed, so the previous encoding stays in effect
                // and no error reaches the caller.
                try {
                    encoding = System.Text.Encoding.GetEncoding(value);
                } catch {
                
                }
            }
        }

        /// <summary>
        /// Wraps the given array as is, with the position at 0 and the default encoding.
        /// </summary>
        public static implicit operator BytePointer(byte[] buffer)
        {
            BytePointer result = new BytePointer();
            result.buffer = buffer;
            return result;
        }

        /// <summary>
        /// Always encodes with Encoding.Default and ignores any charset; FromString is the way to
        /// pick one.
        /// </summary>
        public static implicit operator BytePointer(string buffer)
        {
            BytePointer result = new BytePointer();
            result.buffer = System.Text.Encoding.Default.GetBytes(buffer);
            return result;
        }

        /// <summary>
        /// The charset is set before encoding so the bytes follow it. If the name is unknown, the
        /// default encoding is used silently.
        /// </summary>
        public static BytePointer FromString(string text, string charset)
        {
            BytePointer result = new BytePointer();
            result.Charset = charset;
            result.buffer = result.encoding.GetBytes(text);
            return result;
        }

        public bool IsEnd { get { return position >= buffer.Length; } }

        public bool HasMore { get { return position < buffer.Length; } }

        public int Position { get { return position; } }

        public byte Current
        {
            get
            {
                // Reading exactly at the end gives 0 instead of throwing, so loops can stop on a
                // mismatch there. A position past the end, or a negative one, still indexes the
                // array and throws.
                if (position == buffer.Length)
                    return 0;

                return buffer[position];
            }
        }

        /// <summary>
        /// Overwrites the byte at the cursor in the shared array. It is not bounds-checked.
        /// </summary>
        protected internal void SetCurrent(byte value)
        {
            buffer[position] = value;
        }

        public byte CurrentLower
        {
            get
            {
                if (position == buffer.Length)
                {
                    return 0;
                }

                byte result = buffer[position];
                // Folds only ASCII 'A'–'Z' (65–90) to lowercase by adding 32. For example, 'C'
                // (67) becomes 'c' (99), and every other byte value is returned unchanged.
                if (result >= 65 && result <= 90)
                    result += 32;

                return result;
            }
        }

        public bool IsNull()
        {
            return buffer == null;
        }

        public static bool operator >(BytePointer p1, BytePointer p2)
        {
            // For arrays, Equals is reference equality, so the positions of two cursors can only
            // be ordered when both walk the same array instance. Otherwise an ArgumentException is
            // thrown.
            if (p1.buffer.Equals(p2.buffer) == false)
                throw new System.ArgumentException();

            return p1.position > p2.position;
        }

        public static bool operator >=(BytePointer p1, BytePointer p2)
        {
            if (p1.buffer.Equals(p2.buffer) == false)
                throw new System.ArgumentException();

            return p1.position >= p2.position;
        }

        public static bool operator <(BytePointer p1, BytePointer p2)
        {
            if (p1.buffer.Equals(p2.buffer) == false)
                throw new System.ArgumentException();

            return p1.position < p2.position;
        }

        public static bool operator <=(BytePointer p1, BytePointer p2)
        {
            if (p1.buffer.Equals(p2.buffer) == false)
                throw new System.ArgumentException();

            return p1.position <= p2.position;
        }

        public byte GetCurrent()
        {
            if (position == buffer.Length)
                return 0;

            return buffer[position];
        }

        /// <summary>
        /// Gives 0 at exactly one past the end or anywhere before the start. Further past the end
        /// it throws like an array index.
        /// </summary>
        public byte PeekAt(int offset)
        {
            if (position + offset == buffer.Length)
                return 0;

            if (position + offset < 0)
                return 0;

            return buffer[position + offset];
        }

        /// <summary>
        /// Changes the cursor it is given and returns that same instance, so ptr++ moves every
        /// reference to that object. Call Clone first to keep the original place.
        /// </summary>
        public static BytePointer operator ++(BytePointer ptr)
        {
            ptr.position++;
            return ptr;
        }

        /// <summary>
        /// Unlike Offset, this moves the left-hand cursor itself. For example, p + 3 advances p by
        /// 3 with no bounds check.
        /// </summary>
        public static BytePointer operator +(BytePointer ptr, int offset)
        {
            ptr.position = ptr.position + offset;
            return ptr;
        }

        public static BytePointer operator --(BytePointer ptr)
        {
            ptr.position--;
            return ptr;
        }

        public static int operator -(BytePointer p1, BytePointer p2)
        {
            return p1.position - p2.position;
        }

        /// <summary>
        /// Returns a new cursor at position + offset and leaves this one where it is. Only the
        /// buffer and position are copied.
        /// </summary>
        public BytePointer Offset(int offset)
        {
            BytePointer retPtr = new BytePointer();
            retPtr.buffer = this.buffer;
            retPtr.position = this.position + offset;
            return retPtr;
        }

        /// <summary>
        /// Copies the position and encoding but shares the array, so later moves are independent
        /// while the bytes stay shared.
        /// </summary>
        public BytePointer Clone()
        {
            BytePointer retPtr = new BytePointer();
            retPtr.buffer = this.buffer;
            retPtr.position = this.position;
            retPtr.encoding = this.encoding;
            return retPtr;
        }

        public int Remaining { get { return buffer.Length - position; } }

        public BytePointer FindChar(char value)
        {
            return FindByte(System.Convert.ToByte(value));
        }

        public BytePointer FindLastChar(char value)
        {
            return FindLastByte(System.Convert.ToByte(value));
        }

        /// <summary>
        /// Scans backwards from the last byte down to the cursor, inclusive, so it finds the last
        /// match at or after the current position. Returns null if there is none.
        /// </summary>
        public BytePointer FindLastByte(byte value)
        {
            for (int i = buffer.Length - 1; i >= position; i--)
            {
                if (buffer[i] == value)
                {
                    BytePointer retPtr = new BytePointer();
                    retPtr.buffer = this.buffer;
                    retPtr.position = i;
                    return retPtr;
                }
            }

            return null;
        }

        public BytePointer FindByte(byte value)
        {
            int i;
            int nSize;
            BytePointer retPtr = null;
            for (i = this.position, nSize = this.buffer.Length; i < nSize; i++)
            {
                if (buffer[i] == value)
                {
                    retPtr = new BytePointer();
                    retPtr.buffer = this.buffer;
                    retPtr.position = i;
                    return retPtr;
                }
            }

            return null;
        }

        /// <summary>
        /// For each byte from the cursor forward, checks it against every byte of the set and
        /// returns a new cursor at the first hit, carrying this encoding. Returns null if nothing
        /// matches.
        /// </summary>
        public BytePointer FindAnyByte(byte[] set)
        {
            int i;
            int nSize;
            int nSetSize;
            int j;
            BytePointer retPtr = null;
            byte b;
            // search for the first byte that is one of the set
            for (i = this.position, nSize = this.buffer.Length, nSetSize = set.Length; i < nSize; i++)
            {
                b = buffer[i];
                for (j = 0; j < nSetSize; j++)
                {
                    if (b == set[j])
                    {
                        retPtr = new BytePointer();
                        retPtr.position = i;
                        retPtr.buffer = this.buffer;
                        retPtr.encoding = this.encoding;
                        return retPtr;
                    }
                }
            }

            return retPtr;
        }

        public BytePointer FindAny(string set)
        {
            byte[] setBuffer = encoding.GetBytes(set);
            return FindAnyByte(setBuffer);
        }

        /// <summary>
        /// Returns a cursor just past the first line break. CRLF counts as one break, and a lone CR
        /// or a lone LF counts as one break too. Returns null when no break follows.
        /// </summary>
        public BytePointer NextLine()
        {
            BytePointer ptr = FindAny("\r\n");
            if (ptr == null)
                return null;

            if (ptr.Current == '\r')
            {
                ptr++;

                if (ptr.Current == '\n')
                    ptr++;
            }
            else
                ptr++;

            return ptr;
        }

        public BytePointer FindLineBreak()
        {
            return FindAny("\r\n");
        }

        /// <summary>
        /// Stops at the first line that is empty. For "A: b\r\n\r\nbody", the first break is at 4,
        /// stepping past the CRLF gives 6, and byte 6 is '\r', so 6 is returned. If no empty line
        /// is found before the breaks run out, the result is null.
        /// </summary>
        public BytePointer FindBlankLine()
        {
            BytePointer head = Clone();
            do
            {
                head = head.FindLineBreak();
                if (head == null)
                    return null;

                if (head.Current == '\r')
                {
                    head++;

                    // A lone CR is treated as a full break. The continue jumps to the loop test,
                    // which checks the byte right after that CR.
                    if (head.Current == '\n')
                        head++;
                    else
                        continue;
                }
                else
                    head++;
            }
            while (head.Current != '\r' && head.Current != '\n');

            return head;
        }

        /// <summary>
        /// Returns a cursor on the second dash of the first "--" pair, not the first. For "a--b"
        /// that is position 2. Returns null when no pair exists.
        /// </summary>
        public BytePointer FindDoubleDash()
        {
            BytePointer retPtr = this.Clone();

            while (true)
            {
                retPtr = retPtr.FindChar('-');
                if (retPtr == null)
                    break;

                retPtr++;
                if (retPtr.Current != '-')
                {
                    continue;
                }
                else
                    return retPtr;
            }
            return retPtr;
        }

        /// <summary>
        /// Runs the same blank-line search, then steps past that empty line's break. For "A:
        /// b\r\n\r\nbody" it returns 8, the 'b' of the body.
        /// </summary>
        public BytePointer FindBodyStart()
        {
            BytePointer head;
            head = Clone();

            do
            {
                head = head.FindLineBreak();
                if (head == null)
                    return null;

                if (head.Current == '\r')
                {
                    head++;

                    if (head.Current == '\n')
                        head++;
                    else
                        continue;
                }
                else
                    head++;
            }
            while (head.Current != '\r' && head.Current != '\n');

            if (head.Current == '\r')
            {
                head++;

                if (head.Current == '\n')
                    head++;
            }
            else
                head++;

            return head;
        }

        /// <summary>
        /// Returns the line break that ends the last non-empty line before the blank line. For "A:
        /// b\r\n\r\nbody" that is 4, so the header text runs from the start up to 4.
        /// </summary>
        public BytePointer FindHeaderEnd()
        {
            BytePointer head;
            BytePointer retPtr;

            head = Clone();

            do
            {
                head = head.FindLineBreak();
                if (head == null)
                    return null;
                // Saved before stepping past the break, so that when the loop ends it still points
                // at the break that was passed.
                retPtr = head.Clone();

                if (head.Current == '\r')
                {
                    head++;

                    if (head.Current == '\n')
                        head++;
                    else
                        continue;
                }
                else
                    head++;
            }
            while (head.Current != '\r' && head.Current != '\n');

            return retPtr;
        }

        public static int CompareString(BytePointer source, string value)
        {
            BytePointer setPtr = source.encoding.GetBytes(value);
            return Compare(source, setPtr);
        }

        /// <summary>
        /// Compares the bytes from each cursor to the end of its array. The result is 0 when they
        /// are equal, 1 when the source sorts first or is a prefix of the value, and -1 otherwise.
        /// For example, "ab" against "abc" gives 1, "abd" against "abc" gives -1, and "abb" against
        /// "abc" gives 1.
        /// </summary>
        public static int Compare(BytePointer source, BytePointer value)
        {
            BytePointer ptr1 = source.Clone();
            BytePointer ptr2 = value.Clone();

            while ((ptr1.Current == ptr2.Current) && (ptr1.HasMore) && (ptr2.HasMore))
            {
                ptr1++;
                ptr2++;
            }

            // Both cursors at the end read as 0, so equal bytes together with the source at its
            // end means the two sequences matched in full.
            if (ptr1.Current == ptr2.Current)
            {
                if (ptr1.IsEnd)
                    return 0;
            }

            if (ptr1.HasMore)
            {
                if (ptr2.IsEnd)
                    return -1;
            }

            if (ptr2.HasMore)
            {
                if (ptr1.IsEnd)
                    return 1;
            }

            // A byte mismatch was found. A smaller or equal source byte gives 1.
            if (ptr1.Current <= ptr2.Current)
                return 1;

            return -1;
        }

        public static int CompareStringIgnoreCase(BytePointer source, string value)
        {
            BytePointer setPtr = source.encoding.GetBytes(value);
            return CompareIgnoreCase(source, setPtr);
        }

        public static int CompareIgnoreCase(BytePointer source, BytePointer value)
        {
            BytePointer ptr1 = source.Clone();
            BytePointer ptr2 = value.Clone();

            while ((ptr1.CurrentLower == ptr2.CurrentLower) && (ptr1.HasMore) && (ptr2.HasMore))
            {
                ptr1++;
                ptr2++;
            }

            if (ptr1.CurrentLower == ptr2.CurrentLower)
            {
                if (ptr1.IsEnd)
                    return 0;
            }

            if (ptr1.HasMore)
            {
                if (ptr2.IsEnd)
                    return -1;
            }

            if (ptr2.HasMore)
            {
                if (ptr1.IsEnd)
                    return 1;
            }

            if (ptr1.CurrentLower <= ptr2.CurrentLower)
                return 1;

            return -1;
        }

        public static int CompareStringPrefix(BytePointer source, string value, int length)
        {
            BytePointer setPtr = source.encoding.GetBytes(value);
            return ComparePrefix(source, setPtr, length);
        }

        /// <summary>
        /// Compares at most length bytes, with i counting the bytes matched so far from 1. The
        /// value is not bounds-checked during the loop, so length should not be more than the
        /// value's remaining bytes. For "From: x" against "From" with length 4, the loop stops at i
        /// = 4 on 'm' and the result is 0.
        /// </summary>
        public static int ComparePrefix(BytePointer source, BytePointer value, int length)
        {
            BytePointer ptr1 = source.Clone();
            BytePointer ptr2 = value.Clone();
            int i = 1;

            while (ptr1.Current == ptr2.Current && ptr1.HasMore && i < length)
            {
                ptr1++;
                ptr2++;

                i++;
            }

            if (ptr1.Current == ptr2.Current && i == length)
                return 0;

            // Both running out together after more than one byte also counts as a match, even if
            // fewer than length bytes were compared.
            if (ptr1.IsEnd)
            {
                if (ptr2.IsEnd && i > 1)
                    return 0;
            }

            if (ptr1.HasMore)
            {
                if (ptr2.IsEnd)
                    return -1;
            }

            if (ptr2.HasMore)
            {
                if (ptr1.IsEnd)
                    return 1;
            }

            if (ptr1.Current <= ptr2.Current)
                return 1;

            return -1;

        }

        public static int CompareStringPrefixIgnoreCase(BytePointer source, string value, int length)
        {
            BytePointer setPtr = source.encoding.GetBytes(value);
            return ComparePrefixIgnoreCase(source, setPtr, length);
        }

        /// <summary>
        /// Slides the source cursor forward one byte at a time and tests the whole encoded value at
        /// each place. It returns a new cursor at the first match, or null when none is found. Each
        /// step costs up to the length of the value.
        /// </summary>
        public static BytePointer FindString(BytePointer source, string value)
        {
            BytePointer setPtr = source.encoding.GetBytes(value);
            BytePointer retPtr = source.Clone();

            while (retPtr.IsEnd == false)
            {
                if (ComparePrefix(retPtr, setPtr, setPtr.Remaining) == 0)
                    return retPtr;

                retPtr++;
            }
            return null;
        }

        public static int ComparePrefixIgnoreCase(BytePointer source, BytePointer value, int length)
        {
            BytePointer ptr1 = source.Clone();
            BytePointer ptr2 = value.Clone();
            int i = 1;

            while (ptr1.CurrentLower == ptr2.CurrentLower && ptr1.HasMore && i < length)
            {
                ptr1++;
                ptr2++;
                i++;
            }

            if (ptr1.CurrentLower == ptr2.CurrentLower && i == length)
                return 0;

            if (ptr1.IsEnd)
            {
                if (ptr2.IsEnd && i > 1)
                    return 0;
            }

            if (ptr1.HasMore)
            {
                if (ptr2.IsEnd)
                    return -1;
            }

            if (ptr2.HasMore)
            {
                if (ptr1.IsEnd)
                    return 1;
            }

            if (ptr1.CurrentLower <= ptr2.CurrentLower)
                return 1;

            return -1;
        }

        /// <summary>
        /// Decodes from the cursor to the end with this cursor's encoding.
        /// </summary>
        public override string ToString()
        {
            return encoding.GetString(buffer, position, Remaining);
        }

        /// <summary>
        /// Clamps the length to the bytes remaining, so asking for too much decodes only up to the
        /// end.
        /// </summary>
        public string GetString(int length)
        {
            int nSize = this.buffer.Length - this.position;
            if (nSize < length)
                length = nSize;

            return encoding.GetString(buffer, position, length);
        }
    }
}
