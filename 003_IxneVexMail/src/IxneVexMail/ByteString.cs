/*
 * Wraps a byte array as a mutable, string-like value with search, split, trim, compare and
 * concatenation operations that work on raw bytes instead of chars. Most operations return new
 * instances built through Substring, which copies through the range constructor. Trims and Unquote
 * may return the same instance when nothing is removed, and Replace and the indexer edit the array
 * in place. The array-taking constructor, GetBytes() and Bytes share the underlying array with the
 * caller, so a change on either side shows in both. Case-insensitive matching folds only ASCII
 * A–Z, and text conversion uses UTF-8 unless an encoding is given.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;

namespace IxneVexMail
{
    internal sealed class ByteString
    {
        /// <summary>
        /// Each mode makes TrimWhiteSpace and TrimBytes skip one pass: start mode skips the
        /// trailing pass, end mode skips the leading pass, and both mode runs both.
        /// </summary>
        private const int TrimStartMode = 0;
        private const int TrimEndMode = 1;
        private const int TrimBothMode = 2;

        /// <summary>
        /// Never null, because every constructor, Clear and the + operator leave at least a
        /// zero-length array here, so Length and the loops below need no null checks.
        /// </summary>
        private byte[] data = new byte[0];

        public ByteString()
        {

        }

        /// <summary>
        /// A null string yields an empty value; otherwise the string is encoded with the given
        /// encoding and the resulting array is adopted without a further copy.
        /// </summary>
        public ByteString(string input, Encoding encoding)
            : this((input == null) ? new byte[0] : encoding.GetBytes(input))
        {

        }

        /// <summary>
        /// Adopts the caller's array directly rather than copying it, so later writes to that array
        /// change this value and the reverse; null or zero-length input gets a fresh empty array
        /// instead.
        /// </summary>
        public ByteString(byte[] input)
        { 
            if((input == null) || (input.Length == 0))
            {
                this.data = new byte[0];
            }
            else
            {
                this.data = input; 
            }
        }

        /// <summary>
        /// Copies length bytes starting at index into a new array, so the result does not share
        /// storage with input; a null input or zero length gives an empty value without reading
        /// index.
        /// </summary>
        public ByteString(byte[] input, int index, int length)
        {
            if ((input == null) || (length == 0))
            {
                this.data = new byte[0];
            }
            else
            {
                this.data = new byte[length];
                System.Buffer.BlockCopy(input, index, this.data, 0, length);
            }            
        }

        /// <summary>
        /// Swaps in a fresh empty array rather than zeroing the old one, so an array shared with a
        /// caller keeps its contents.
        /// </summary>
        public void Clear()
        {
            data = new byte[0];
        }

        /// <summary>
        /// Rewrites matching bytes in place and returns this same instance, so any other holder of
        /// the array, such as one passed to the array constructor or obtained from GetBytes, sees
        /// the change.
        /// </summary>
        public ByteString Replace(byte find, byte replace)
        {
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] == find) data[i] = replace;
            }                        

            return this;
        }

        public ByteString[] Split(byte delimiter, bool removeEmpty)
        {
            return SplitCore(new byte[]{delimiter}, removeEmpty);
        }

        public ByteString[] Split(byte[] delimiters, bool removeEmpty)
        {
            return SplitCore(delimiters, removeEmpty);
        }

        /// <summary>
        /// Splits on the delimiter except where it falls between quote bytes; 34 is passed as both
        /// the opening and the closing quote, so each quote toggles the state, and the quotes stay
        /// inside the returned segments.
        /// </summary>
        public ByteString[] SplitQuoted(byte delimiter, bool removeEmpty)
        {
            return SplitQuotedCore(new byte[]{delimiter}, 34, 34, removeEmpty);
        }

        public ByteString[] SplitQuoted(byte[] delimiters, bool removeEmpty)
        {
            return SplitQuotedCore(delimiters, 34, 34, removeEmpty);
        }

        private static bool ContainsByte(byte[] dl, byte b)
        {
            for (int i = 0; i < dl.Length; i++)
            {
                if (dl[i] == b) return true;
            }

            return false;
        }

        /// <summary>
        /// Scans once, emitting the bytes between delimiters: "a,,b" split on ',' yields "a", "",
        /// "b", and removeEmpty drops the middle one. Because the filter is IsNullOrWhiteSpace,
        /// removeEmpty also drops segments made only of whitespace. A trailing delimiter adds no
        /// empty last segment, since the tail is added only while start is still below Length, and
        /// an empty value gives an empty array.
        /// </summary>
        private ByteString[] SplitCore(byte[] delimiters, bool removeEmpty)
        {
            int start = 0, index = 0;
            List<ByteString> strs = new List<ByteString>();

            while (index < this.Length)
            {
                if (ContainsByte(delimiters, this[index]))
                {
                    ByteString str = Substring(start, index - start);
                    if (!IsNullOrWhiteSpace(str) || !removeEmpty) strs.Add(str);
                    start = index + 1;
                }

                index++;
            }

            if (start < this.Length)
            {
                ByteString str = Substring(start);
                if (!IsNullOrWhiteSpace(str) || !removeEmpty) strs.Add(str);
            }

            return strs.ToArray();
        }

        /// <summary>
        /// Same scan as SplitCore with a toggle: while inQuote is set, delimiters are ignored. A
        /// byte that is both a delimiter and the quote byte acts as a delimiter, because that
        /// branch is tested first. An unclosed quote leaves the rest of the input in the final
        /// segment.
        /// </summary>
        private ByteString[] SplitQuotedCore(byte[] delimiters, byte start, byte end, bool removeEmpty)
        {
            int segmentStart = 0, index = 0;
            bool inQuote = false;
            List<ByteString> strs = new List<ByteString>();
            
            while (index < this.Length)
            {
                if (ContainsByte(delimiters, this[index]) && !inQuote)
                {
                    ByteString str = Substring(segmentStart, index - segmentStart);
                    if (!IsNullOrWhiteSpace(str) || !removeEmpty) strs.Add(str);
                    segmentStart = index + 1;
                }
                else if (!inQuote && (this[index] == start))
                {
                    inQuote = true;
                }
                else if (inQuote && (this[index] == end))
                {
                    inQuote = false;
                }

                index++;
            }

            if (segmentStart < this.Length)
            {
                ByteString str = Substring(segmentStart);
                if (!IsNullOrWhiteSpace(str) || !removeEmpty) strs.Add(str);
            }

            return strs.ToArray();
        }
        
        /// <summary>
        /// Walks start forward and end backward past whitespace, then hands the inclusive bounds to
        /// Range. For "  ab " both mode gives start 2 and end 3, so Substring(2, 2) returns "ab".
        /// All-whitespace input leaves start at Length and end one below it, a count of 0 and so an
        /// empty result.
        /// </summary>
        private ByteString TrimWhiteSpace(int mode)
        {
            int start = 0; 
            int end = Length - 1; 

            if (mode != TrimEndMode)
            {
                while (start < Length)
                {
                    if (!IsWhiteSpace(this[start])) break;

                    start++;
                }
            }

            if (mode != TrimStartMode)
            {
                // Stopping once end falls below start keeps the backward pass from crossing bytes
                // the forward pass already skipped, which keeps the count computed in Range at
                // zero or more.
                while (end >= start)
                {
                    if (!IsWhiteSpace(this[end])) break;

                    end--;
                }
            }

            return Range(start, end);
        }

        /// <summary>
        /// Same two passes as TrimWhiteSpace, but a byte is trimmed when it appears anywhere in
        /// chars; the inner loop reaching chars.Length means no match and ends that pass.
        /// </summary>
        private ByteString TrimBytes(byte[] chars, int mode)
        {
            int start = 0;
            int end = Length - 1;
            byte current;
            
            if (mode != TrimEndMode)
            {
                while (start < Length)
                {
                    current = this[start];
                    int i = 0;
                    for (i = 0; i < chars.Length; i++)
                    {
                        if (chars[i] == current) break;
                    }

                    if (i == chars.Length) break;

                    start++;
                }
            }

            if (mode != TrimStartMode)
            {
                while (end >= start)
                {
                    current = this[end];                    
                    int i=0;
                    for(i = 0; i < chars.Length; i++)
                    {
                        if (chars[i] == current) break;
                    }

                    if (i == chars.Length) break;

                    end--;
                }
            }

            return Range(start, end);
        }

        /// <summary>
        /// Turns inclusive bounds into a count. A full-length range returns this instance uncopied,
        /// a zero count returns a new empty value, and anything else returns a copy through
        /// Substring.
        /// </summary>
        private ByteString Range(int start, int end)
        {
            int count = end - start + 1;
            if (count == Length) return this;

            if (count == 0)
            {
                return new ByteString();       
            }
            
            return Substring(start, count);
        }

        public ByteString TrimStart()
        {
            return TrimWhiteSpace(TrimStartMode);
        }

        public ByteString TrimStart(ByteString ch)
        {
            // A null or empty byte set falls back to whitespace trimming rather than trimming
            // nothing; every TrimStart, TrimEnd and Trim overload below follows the same rule.
            if (ch == null || ch.Length == 0) return this.TrimWhiteSpace(TrimStartMode);

            return this.TrimBytes(ch.GetBytes(), TrimStartMode);
        }
        public ByteString TrimStart(byte[] ch)
        {
            if (ch == null || ch.Length == 0) return this.TrimWhiteSpace(TrimStartMode);
            return this.TrimBytes(ch, TrimStartMode);
        }

        public ByteString TrimEnd()
        {
            return TrimWhiteSpace(TrimEndMode);
        }

        public ByteString TrimEnd(ByteString ch)
        {
            if (ch == null || ch.Length == 0) return this.TrimWhiteSpace(TrimEndMode);

            return this.TrimBytes(ch.GetBytes(), TrimEndMode);
        }

        public ByteString TrimEnd(byte[] ch)
        {
            if (ch == null || ch.Length == 0) return this.TrimWhiteSpace(TrimEndMode);

            return this.TrimBytes(ch, TrimEndMode);
        }

        /// <summary>
        /// Strips one double quote from each end only when both ends have one. Single-byte values
        /// come back unchanged, so a lone quote is not read as a pair, and a value of exactly two
        /// quotes becomes empty through Range(1, 0).
        /// </summary>
        public ByteString Unquote()
        {
            if (Length <= 1)
            {
                return this;
            }

            if (this[0] == '"' && this[this.Length - 1] == '"')
            {
                return Range(1, Length - 2);                
            }

            return this;
        }

        public ByteString Trim()
        {
            return TrimWhiteSpace(TrimBothMode);
        }

        public ByteString Trim(ByteString ch)
        {
            if (ch == null || ch.Length == 0) return this.TrimWhiteSpace(TrimBothMode);

            return this.TrimBytes(ch.GetBytes(), TrimBothMode);
        }
        public ByteString Trim(byte[] ch)
        {
            if (ch == null || ch.Length == 0) return this.TrimWhiteSpace(TrimBothMode);

            return this.TrimBytes(ch, TrimBothMode);
        }

        public static bool IsNullOrEmpty(ByteString ch)
        {
            return ch == null || ch.Length == 0;
        }

        /// <summary>
        /// Accepts only a whole value of LF or of CR LF; longer values that end in a line break, or
        /// a lone CR, give false.
        /// </summary>
        public static bool IsNewLine(ByteString value)
        {
            if (value == null)
            {
                return false;
            }

            if (value.Length == 1 && value[0] == '\n')
            {
                return true;
            }

            if (value.Length == 2 && value[0] == '\r' && value[1] == '\n')
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// An empty value counts as whitespace because the loop finds no non-whitespace byte, and
        /// null also gives true.
        /// </summary>
        public static bool IsNullOrWhiteSpace(ByteString input)
        {
            if (input == null)
            {
                return true;
            }

            for (int i = 0; i < input.Length; i++)
            {
                if (!IsWhiteSpace(input[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsWhiteSpace(byte b)
        {
            // Space and bytes 9 to 13 count as whitespace.
            if (b == ' ' || (b >= 9 && b <= 13)) return true;
            return false;
        }

        public static ByteString Concat(ByteString s1, ByteString s2)
        {
            return s1 + s2;
        }

        public static ByteString Concat(ByteString s1, byte[] s2)
        {
            // The range constructor copies s2, whereas the implicit byte[] conversion adopts the
            // array as it is.
            return s1 + new ByteString(s2, 0, s2.Length);
        }

        public static ByteString Concat(ByteString s1, byte[] s2, int offset, int length)
        {
            return s1 + new ByteString(s2, offset, length);
        }

        /// <summary>
        /// A null string becomes an empty value through the string constructor; otherwise the bytes
        /// are the string's UTF-8 encoding.
        /// </summary>
        public static implicit operator ByteString(string value)
        {
            return new ByteString(value, Encoding.UTF8);
        }

        /// <summary>
        /// Adopts the array without copying, as the byte[] constructor does.
        /// </summary>
        public static implicit operator ByteString(byte[] value)
        {
            return new ByteString(value);
        }
        
        /// <summary>
        /// Shared instance whose array has zero length, so Replace on it has nothing to change.
        /// </summary>
        public static readonly ByteString Empty = new ByteString();

        public static readonly ByteString CrLf = new ByteString(new byte[] { 13, 10 });

        public static ByteString operator +(ByteString a, ByteString b)
        {
            // If both operands are null, the result is empty; a single null operand counts as
            // empty. Otherwise a new array is always built.
            if (a == null && b == null)
            {
                return new ByteString();
            }

            // The result always gets a new array sized to both lengths, so it never shares storage
            // with either operand.
            byte[] s = new byte[(a == null ? 0 : a.Length) + (b == null ? 0 : b.Length)];
            int offset = 0;
            if (a != null)
            {
                for (int i = 0; i < a.Length; i++)
                {
                    s[offset + i] = a.data[i];
                }

                offset += a.Length;
            }

            if (b != null && b.Length > 0)
            {
                for (int i = 0; i < b.Length; i++)
                {
                    s[offset + i] = b.data[i];
                }
            }

            ByteString value = new ByteString();
            value.data = s;
            return value;
        }

        /// <summary>
        /// Reads and writes go straight to the underlying array, so an out-of-range index throws
        /// from the array access, and a write is seen by every holder of that array.
        /// </summary>
        [System.Runtime.CompilerServices.IndexerName("Item")]
        public byte this[int index] 
        { 
            get
            {
                return data[index];
            }

            set
            {
                data[index] = value;
            } 
        }

        public int Length
        {
            get
            {
                return data.Length;
            }
        }

        public int IndexOfAny(byte[] value)
        {
            return IndexOfAny(value, 0, Length);
        }

        public int IndexOfAny(byte[] value, int startIndex)
        {
            return IndexOfAny(value, startIndex, Length - startIndex);
        }

        /// <summary>
        /// Returns the first position in [startIndex, startIndex + count) whose byte equals any
        /// byte in value. An empty set returns -1 before the range is checked; otherwise the range
        /// must lie inside this value.
        /// </summary>
        public int IndexOfAny(byte[] value, int startIndex, int count)
        {
            int j;
            byte current;
            if (value == null) throw new ArgumentNullException();
            if (value.Length == 0) return -1;
            if (startIndex > Length) throw new ArgumentOutOfRangeException();
            if (startIndex < 0) throw new ArgumentOutOfRangeException();
            if (count < 0 || startIndex > Length - count) throw new ArgumentOutOfRangeException();

            for (int end = startIndex + count, i = startIndex; i < end; i++)
            {
                current = this[i];
                for (j = 0; j < value.Length; j++)
                {
                    if (value[j] == current) return i;
                }
            }

            return -1;
        }

        public int IndexOf(ByteString value)
        {
            return IndexOf(value, 0, Length, false);
        }

        public int IndexOf(ByteString value, bool ignoreCase)
        {
            return IndexOf(value, 0, Length, ignoreCase);
        }

        public int IndexOf(ByteString value, int startIndex)
        {
            return IndexOf(value, startIndex, Length - startIndex, false);
        }

        public int IndexOf(ByteString value, int startIndex, bool ignoreCase)
        {
            return IndexOf(value, startIndex, Length - startIndex, ignoreCase);
        }

        public int IndexOf(ByteString value, int startIndex, int count)
        {
            return IndexOf(value, startIndex, count, false);
        }

        /// <summary>
        /// Tries each start position in the range and asks Compare for an exact match of
        /// value.Length bytes; Compare gives nonzero when fewer bytes remain in this value than
        /// value needs, so a match running past the end is rejected. For "hello" and "lo", position
        /// 3 matches. An empty receiver answers 0 for an empty value and -1 otherwise, before the
        /// remaining range checks run.
        /// </summary>
        public int IndexOf(ByteString value, int startIndex, int count, bool ignoreCase)
        {
            if (value == null) throw new ArgumentNullException();
            if (startIndex > Length) throw new ArgumentOutOfRangeException();
            if (Length == 0) return (value.Length == 0) ? 0 : -1;
            if (startIndex < 0) throw new ArgumentOutOfRangeException();
            if (count < 0 || startIndex > Length - count) throw new ArgumentOutOfRangeException();

            int end = startIndex + count;
            if (value.Length == 0 && end < Length) return startIndex;

            for (int i = startIndex; i < end; i++)
            {
                if (Compare(this, i, value, 0, value.Length, ignoreCase) == 0) return i;
            }

            return -1;
        }

        public int IndexOfByte(byte value)
        {
            return IndexOfByte(value, 0, Length, false);
        }

        public int IndexOfByte(byte value, bool ignoreCase)
        {
            return IndexOfByte(value, 0, Length, ignoreCase);
        }

        public int IndexOfByte(byte value, int startIndex)
        {
            return IndexOfByte(value, startIndex, Length - startIndex, false);
        }

        public int IndexOfByte(byte value, int startIndex, bool ignoreCase)
        {
            return IndexOfByte(value, startIndex, Length - startIndex, ignoreCase);
        }

        public int IndexOfByte(byte value, int startIndex, int count)
        {
            return IndexOfByte(value, startIndex, count, false);
        }

        /// <summary>
        /// Linear scan through CompareByte, so with ignoreCase an ASCII letter matches in either
        /// case.
        /// </summary>
        public int IndexOfByte(byte value, int startIndex, int count, bool ignoreCase)
        {
            if (startIndex > Length) throw new ArgumentOutOfRangeException();
            if (startIndex < 0) throw new ArgumentOutOfRangeException();
            if (count < 0 || startIndex > Length - count) throw new ArgumentOutOfRangeException();

            int end = startIndex + count;
            for (int i = startIndex; i < end; i++)
            {
                if (CompareByte(this[i], value, ignoreCase) == 0) return i;
            }

            return -1;
        }

        public static int Compare(ByteString x, ByteString y)
        {
            return Compare(x, y, false);
        }

        /// <summary>
        /// Orders byte by byte: the first differing byte decides, and when one side runs out first
        /// the shorter sorts lower. For "ab" against "abc" the loop stops after two equal bytes
        /// with 0 and 1 left, so the result is -1. Null sorts below any non-null value, and the
        /// same reference compares equal at once.
        /// </summary>
        public static int Compare(ByteString x, ByteString y, bool ignoreCase)
        {
            int index = 0;
            if ((object)x == (object)y) return 0;
            if (x == null)
            {
                if (y == null) return 0;
                return -1;
            }

            if (y == null) return 1;

            int result;
            int remainingX = x.Length;
            int remainingY = y.Length;
            int max = (remainingX > remainingY) ? remainingX : remainingY;
            byte bx;
            byte by;
            while (index < max)
            {
                if (remainingX <= 0 || remainingY <= 0) break;
                bx = x[index];
                by = y[index];
                result = CompareByte(bx, by, ignoreCase);
                if (result != 0) return result;

                index++;
                remainingX--;
                remainingY--;
            }

            if (remainingX == remainingY) return 0;
            else if (remainingX < remainingY) return -1;
            return 1;
        }

        public static int Compare(ByteString x, int xOffset, ByteString y, int yOffset, int maxLength)
        {
            return Compare(x, xOffset, y, yOffset, maxLength, false);
        }

        /// <summary>
        /// Compares at most maxLength bytes from each offset, with limit and remainingY each cut to
        /// the bytes actually left. With x "hel" at offset 2, y "lo" at offset 0 and maxLength 2,
        /// the single 'l' matches, then limit 0 is below remainingY 1, so the result is -1. The
        /// same reference at equal offsets returns 0 before any range check.
        /// </summary>
        public static int Compare(ByteString x, int xOffset, ByteString y, int yOffset, int maxLength, bool ignoreCase)
        {
            int remainingY = maxLength;
            if ((object)x == (object)y && xOffset == yOffset) return 0;
            if (x == null || y == null)
            {
                if (maxLength > 0) throw new ArgumentOutOfRangeException();
            }

            if (x == null)
            {
                if (y == null) return 0;
                return -1;
            }

            if (y == null) return 1;
            if (xOffset > x.Length || yOffset > y.Length || xOffset < 0 || yOffset < 0 || maxLength < 0)
                throw new ArgumentOutOfRangeException();

            int limit = maxLength;
            if ((x.Length - xOffset) < limit) limit = x.Length - xOffset;
            if ((y.Length - yOffset) < remainingY) remainingY = y.Length - yOffset;

            int index = 0;
            while (index < maxLength && limit > 0 && remainingY > 0)
            {
                int result = CompareByte(x[index + xOffset], y[index + yOffset], ignoreCase);
                if (result != 0)
                    return result;

                index++;
                limit--;
                remainingY--;
            }

            if (limit == remainingY)
                return 0;
            if (limit < remainingY)
                return -1;

            return 1;
        }

        /// <summary>
        /// Folding adds 32 only to bytes 65 to 90, mapping ASCII upper-case letters to lower case;
        /// every other byte, non-ASCII ones included, compares by raw value.
        /// </summary>
        private static int CompareByte(byte a, byte b, bool _ignoreCase)
        {
            if (_ignoreCase)
            {
                if (a >= 65 && a <= 90) a += 32;
                if (b >= 65 && b <= 90) b += 32;
            }

            if (a == b) return 0;
            if (a < b) return -1;

            return 1;
        }

        /// <summary>
        /// Takes everything from startIndex to the end; a startIndex equal to Length gives an empty
        /// value.
        /// </summary>
        public ByteString Substring(int startIndex)
        {
            return Substring(startIndex, Length - startIndex);
        }

        /// <summary>
        /// Validates the range, then copies it into a new value through the range constructor; a
        /// zero length returns a fresh empty value.
        /// </summary>
        public ByteString Substring(int startIndex, int length)
        {
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (startIndex > Length)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            if (startIndex > Length - length)
            {
                throw new ArgumentOutOfRangeException("count");
            }

            if ((length == 0))
            {
                return new ByteString();
            }

            return new ByteString(this.data, startIndex, length);
        }

        /// <summary>
        /// Returns the live internal array, not a copy, so writes to it change this value.
        /// </summary>
        public byte[] GetBytes()
        {
            return this.data;
        }

        /// <summary>
        /// Unlike the parameterless overload, copies the requested range into a new array, so the
        /// result is independent of this value.
        /// </summary>
        public byte[] GetBytes(int startIndex, int length)
        {
            if (startIndex < 0)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (startIndex > Length)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (startIndex > Length - length)
            {
                throw new ArgumentOutOfRangeException("startIndex");
            }

            if (length < 0)
            {
                throw new ArgumentOutOfRangeException("length");
            }

            byte[] bytes = new byte[length];
            Buffer.BlockCopy(this.data, startIndex, bytes, 0, length);
            return bytes;
        }


        /// <summary>
        /// Same live array that GetBytes() returns.
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                return this.data;
            }
        }

        /// <summary>
        /// Decodes the whole array as UTF-8.
        /// </summary>
        public override string ToString()
        {

            return Encoding.UTF8.GetString(this.data, 0, this.data.Length);
        }

        public string ToString(Encoding encoding)
        {
            return encoding.GetString(this.data, 0, this.data.Length);
        }
    }
}
