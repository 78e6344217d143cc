/*
 * Wraps a byte array as a string-like value so text can be searched, compared, split and trimmed
 * byte by byte, with UTF-8 as the default conversion to and from string. Every instance holds one
 * non-null array in data. The byte[] constructor, GetBuffer, Bytes, Replace and the indexer share
 * or change that array in place, while Substring, GetBytes, the range constructor and + work on
 * copies. The IndexOf and Compare overloads fill in defaults and funnel into one core method each,
 * which rely on CompareByte; it folds only ASCII A to Z, so matching ignores case unless
 * caseSensitive is true. Trimming and Unquote work out an inclusive start and end and pass them to
 * Slice, which returns the same instance when nothing is removed.
 */
namespace IxneVexMail
{
	using System;
	using System.Collections.Generic;
	using System.Text;

	internal sealed class ByteString
	{
		/// <summary>
		/// These values match the mode numbers that TrimWhiteSpace and TrimBytes take: 0 trims only
		/// the start, 1 only the end, and 2 both.
		/// </summary>
		private const int TrimHead = 0;
		private const int TrimTail = 1;
		private const int TrimBoth = 2;


		//
		// Constructor
		//

		public ByteString()
		{
		}

		/// <summary>
		/// A null string becomes an empty value; any other string is encoded with the given
		/// encoding and passed to the byte[] constructor.
		/// </summary>
		public ByteString(string value, Encoding encoding)
			: this((value != null) ? encoding.GetBytes(value) : new byte[0])
		{
		}

		public ByteString(byte[] value)
		{
			// A non-empty array is kept as it is, not copied, so later writes through the indexer
			// or Replace also change the caller's array.
			if (value != null && value.Length != 0)
			{
				data = value;
			}
			else
			{
				data = new byte[0];
			}
		}

		public ByteString(byte[] value, int startIndex, int count)
		{
			// Copies count bytes from startIndex, so the new value does not share storage with
			// value; Buffer.BlockCopy throws if the range does not fit.
			if (value == null || count == 0)
			{
				data = new byte[0];
			}
			else
			{
				data = new byte[count];
				Buffer.BlockCopy(value, startIndex, data, 0, count);
			}
		}


		//
		// Operators
		//

		public static implicit operator ByteString(string value)
		{
			return new ByteString(value, Encoding.UTF8);
		}

		public static implicit operator ByteString(byte[] value)
		{
			return new ByteString(value);
		}

		public static ByteString operator +(ByteString a, ByteString b)
		{
			// A null operand counts as empty, and the result always gets a newly allocated buffer.
			// For example, "ab" + null copies 2 bytes, and "ab" + "c" yields a 3-byte buffer with
			// "c" written at offset 2.
			if (a == null && b == null)
			{
				return new ByteString();
			}

			byte[] buffer = new byte[(a != null ? a.Length : 0) + (b != null ? b.Length : 0)];

			int i = 0;

			if (a != null)
			{
				if (a.Length > 0)
				{
					Buffer.BlockCopy(a.data, 0, buffer, 0, a.Length);
					i = i + a.Length;
				}
			}

			if (b != null)
			{
				if (b.Length > 0)
				{
					Buffer.BlockCopy(b.data, 0, buffer, i, b.Length);
				}
			}

			return new ByteString()
			{
				data = buffer
			};
		}

		public byte this[int index]
		{
			get
			{
				return this.data[index];
			}

			// Writes straight into the backing array, which may be shared with the array passed to
			// the constructor or with another ByteString returned by Slice.
			set
			{
				this.data[index] = value;
			}
		}

		public int Length
		{
			get
			{
				return this.data.Length;
			}
		}


		//
		// Search String and byte[]
		//

		public int IndexOfAny(byte[] anyOf)
		{
			return this.IndexOfAny(anyOf, 0, this.Length);
		}

		public int IndexOfAny(byte[] anyOf, int startIndex)
		{
			return this.IndexOfAny(anyOf, startIndex, this.Length - startIndex);
		}

		/// <summary>
		/// Returns the first position in the window startIndex to startIndex + count - 1 whose byte
		/// appears anywhere in anyOf, or -1 if none does. An empty anyOf returns -1 before any
		/// range check runs.
		/// </summary>
		public int IndexOfAny(byte[] anyOf, int startIndex, int count)
		{
			if (anyOf == null)
			{
				throw new ArgumentNullException();
			}

			if (anyOf.Length == 0)
			{
				return -1;
			}

			if (startIndex > this.Length)
			{
				throw new ArgumentOutOfRangeException();
			}

			if (startIndex < 0)
			{
				throw new ArgumentOutOfRangeException();
			}

			// The window must fit inside the data. For example, with Length 5 and startIndex 3,
			// count can be at most 2.
			if (count < 0 || startIndex > (this.Length - count))
			{
				throw new ArgumentOutOfRangeException();
			}

			int end = startIndex + count;

			for (int i = startIndex; i < end; ++i)
			{
				byte ch = this[i];
				int index = 0;

				while (index < anyOf.Length)
				{
					if (anyOf[index] == ch)
					{
						return i;
					}

					++index;
				}
			}

			return -1;
		}

		/// <summary>
		/// Like every overload below without a caseSensitive argument, this passes false, so ASCII
		/// letters match regardless of case.
		/// </summary>
		public int IndexOf(ByteString value)
		{
			return this.IndexOf(value, 0, this.Length, false);
		}

		public int IndexOf(ByteString value, bool caseSensitive)
		{
			return this.IndexOf(value, 0, this.Length, caseSensitive);
		}

		public int IndexOf(ByteString value, int startIndex)
		{
			return this.IndexOf(value, startIndex, this.Length - startIndex, false);
		}

		public int IndexOf(ByteString value, int startIndex, bool caseSensitive)
		{
			return this.IndexOf(value, startIndex, this.Length - startIndex, caseSensitive);
		}

		public int IndexOf(ByteString value, int startIndex, int count)
		{
			return this.IndexOf(value, startIndex, count, false);
		}

		public int IndexOf(ByteString value, int startIndex, int count, bool caseSensitive)
		{
			if (value == null)
			{
				throw new ArgumentNullException();
			}

			if (startIndex > this.Length)
			{
				throw new ArgumentOutOfRangeException();
			}

			// On an empty value the search finishes here, before the negative startIndex check: an
			// empty pattern is found at 0 and anything else is not found.
			if (this.Length == 0)
			{
				if (value.Length == 0)
				{
					return 0;
				}

				return -1;
			}

			if (startIndex < 0)
			{
				throw new ArgumentOutOfRangeException();
			}

			if (count < 0 || startIndex > (this.Length - count))
			{
				throw new ArgumentOutOfRangeException();
			}

			int end = startIndex + count;
			if (value.Length == 0 && end < this.Length)
			{
				return startIndex;
			}

			// count limits only the positions where a match may start; the compared bytes can
			// reach past end up to Length. Compare trims its count to the bytes available, so a
			// partial match at the tail fails. For example, "abc" searched for "cd" at i = 2
			// compares one byte, leaves 0 versus 1 remaining and returns -1.
			for (int i = startIndex; i < end; ++i)
			{
				//
				// look for match at this position
				//
				if (ByteString.Compare(this, i, value, 0, value.Length, caseSensitive) == 0)
				{
					return i;
				}
			}

			return -1;
		}

		public int IndexOf(byte value)
		{
			return this.IndexOf(value, 0, this.Length, false);
		}

		public int IndexOf(byte value, bool caseSensitive)
		{
			return this.IndexOf(value, 0, this.Length, caseSensitive);
		}

		public int IndexOf(byte value, int startIndex)
		{
			return this.IndexOf(value, startIndex, this.Length - startIndex, false);
		}

		public int IndexOf(byte value, int startIndex, bool caseSensitive)
		{
			return this.IndexOf(value, startIndex, this.Length - startIndex, caseSensitive);
		}

		public int IndexOf(byte value, int startIndex, int count)
		{
			return this.IndexOf(value, startIndex, count, false);
		}

		/// <summary>
		/// Same window rules as IndexOfAny, but only one byte is compared, through CompareByte so
		/// that case folding applies.
		/// </summary>
		public int IndexOf(byte value, int startIndex, int count, bool caseSensitive)
		{
			if (startIndex > this.Length)
			{
				throw new ArgumentOutOfRangeException();
			}

			if (startIndex < 0)
			{
				throw new ArgumentOutOfRangeException();
			}

			if (count < 0 || startIndex > (this.Length - count))
			{
				throw new ArgumentOutOfRangeException();
			}

			int end = startIndex + count;

			for (int i = startIndex; i < end; ++i)
			{
				if (ByteString.CompareByte(this[i], value, caseSensitive) == 0)
				{
					return i;
				}
			}

			return -1;
		}


		//
		// Compares
		//

		public static int Compare(ByteString left, ByteString right)
		{
			return ByteString.Compare(left, right, false);
		}

		/// <summary>
		/// Orders two values: a null value sorts before a non-null one. Otherwise the first
		/// differing byte after ASCII case folding decides, and if one value is a prefix of the
		/// other, the shorter sorts first.
		/// </summary>
		public static int Compare(ByteString left, ByteString right, bool caseSensitive)
		{
			if (object.ReferenceEquals(left, right))
			{
				return 0;
			}

			if (left == null)
			{
				if (right == null)
				{
					return 0;
				}

				return -1;
			}

			if (right == null)
			{
				return 1;
			}

			int leftRemaining = left.Length;
			int rightRemaining = right.Length;

			int max = leftRemaining > rightRemaining ? leftRemaining : rightRemaining;

			for (int i = 0; i < max && leftRemaining > 0 && rightRemaining > 0; ++i)
			{
				byte leftByte = left[i];
				byte rightByte = right[i];

				int n = ByteString.CompareByte(leftByte, rightByte, caseSensitive);
				if (n != 0)
				{
					return n;
				}

				--leftRemaining;
				--rightRemaining;
			}

			// Both counters fall by the same amount each step, so any difference left means one
			// value ran out first. For example, "ab" against "abc" ends with 0 and 1 remaining and
			// returns -1.
			if (leftRemaining == rightRemaining)
			{
				return 0;
			}

			if (leftRemaining < rightRemaining)
			{
				return -1;
			}

			return 1;
		}

		public static int Compare(ByteString left, int leftIndex, ByteString right, int rightIndex, int count)
		{
			return ByteString.Compare(left, leftIndex, right, rightIndex, count, false);
		}

		/// <summary>
		/// Compares up to count bytes starting at leftIndex and rightIndex. The same instance with
		/// the same index counts as equal without any range check.
		/// </summary>
		public static int Compare(ByteString left, int leftIndex, ByteString right, int rightIndex, int count, bool caseSensitive)
		{
			if (object.ReferenceEquals(left, right) && leftIndex == rightIndex)
			{
				return 0;
			}

			// A null operand is allowed only when nothing is to be compared; a positive count with
			// a null side throws.
			if (left == null || right == null)
			{
				if (count > 0)
				{
					throw new ArgumentOutOfRangeException();
				}
			}

			if (left == null)
			{
				if (right == null)
				{
					return 0;
				}
				return -1;
			}

			if (right == null)
			{
				return 1;
			}

			if (leftIndex > left.Length || rightIndex > right.Length || leftIndex < 0 || rightIndex < 0 || count < 0)
			{
				throw new ArgumentOutOfRangeException();
			}

			int leftRemaining = count;
			int rightRemaining = count;

			// Each side's count is cut down to the bytes left after its index, so a range that
			// runs off the end of its data sorts before a longer range.
			if (left.Length - leftIndex < leftRemaining)
			{
				leftRemaining = left.Length - leftIndex;
			}

			if (right.Length - rightIndex < rightRemaining)
			{
				rightRemaining = right.Length - rightIndex;
			}

			for (int i = 0; i < count && leftRemaining > 0 && rightRemaining > 0; ++i)
			{
				byte leftByte = left[i + leftIndex];
				byte rightByte = right[i + rightIndex];

				int n = ByteString.CompareByte(leftByte, rightByte, caseSensitive);
				if (n != 0)
				{
					return n;
				}

				--leftRemaining;
				--rightRemaining;
			}

			if (leftRemaining == rightRemaining)
			{
				return 0;
			}

			if (leftRemaining < rightRemaining)
			{
				return -1;
			}

			return 1;
		}


		//
		// Misc
		//

		private static int CompareByte(byte left, byte right, bool caseSensitive)
		{
			// Only bytes in 'A' to 'Z' are lowered by 32 to 'a' to 'z'; every other byte,
			// including non-ASCII bytes, is compared as it is.
			if (!caseSensitive)
			{
				if (left >= 'A' && left <= 'Z')
				{
					left = (byte)(left + 32);
				}

				if (right >= 'A' && right <= 'Z')
				{
					right = (byte)(right + 32);
				}
			}

			if (left == right)
			{
				return 0;
			}

			if (left < right)
			{
				return -1;
			}

			return 1;
		}

		public ByteString Substring(int startIndex)
		{
			return this.Substring(startIndex, this.Length - startIndex);
		}

		public ByteString Substring(int startIndex, int count)
		{
			if (startIndex < 0)
			{
				throw new ArgumentOutOfRangeException("startIndex");
			}

			if (startIndex > this.Length)
			{
				throw new ArgumentOutOfRangeException("startIndex");
			}

			if (count < 0)
			{
				throw new ArgumentOutOfRangeException("count");
			}

			if (startIndex > (this.Length - count))
			{
				throw new ArgumentOutOfRangeException("count");
			}

			// A zero count returns a new empty instance; any other range is copied by the range
			// constructor, so the result never shares storage with this one.
			if (count == 0)
			{
				return new ByteString();
			}

			return new ByteString(this.data, startIndex, count);
		}

		/// <summary>
		/// Returns the backing array itself, not a copy, so writes to it change this value.
		/// </summary>
		public byte[] GetBuffer()
		{
			return this.data;
		}

		/// <summary>
		/// Unlike GetBuffer, this returns a fresh copy of the requested range.
		/// </summary>
		public byte[] GetBytes(int startIndex, int length)
		{
			if (startIndex < 0 || startIndex > this.Length)
			{
				throw new ArgumentOutOfRangeException("startIndex");
			}

			if (startIndex > this.Length - length)
			{
				throw new ArgumentOutOfRangeException("startIndex");
			}

			if (length < 0)
			{
				throw new ArgumentOutOfRangeException("length");
			}

			var result = new byte[length];

			Buffer.BlockCopy(this.data, startIndex, result, 0, length);

			return result;
		}

		/// <summary>
		/// Swaps in a new empty array, so an array the caller got earlier from GetBuffer or the
		/// constructor keeps its bytes.
		/// </summary>
		public void Clear()
		{
			this.data = new byte[0];
		}

		/// <summary>
		/// Changes the bytes in place and returns this same instance, so the change also shows
		/// through any shared array.
		/// </summary>
		public ByteString Replace(byte oldValue, byte newValue)
		{
			for (int i = 0; i < this.data.Length; i++)
			{
				if (this.data[i] == oldValue)
				{
					this.data[i] = newValue;
				}
			}

			return this;
		}

		public ByteString[] Split(byte separator, bool removeEmpty)
		{
			return this.SplitCore(new byte[] { separator }, removeEmpty);
		}

		public ByteString[] Split(byte[] separators, bool removeEmpty)
		{
			return this.SplitCore(separators, removeEmpty);
		}

		/// <summary>
		/// Byte 34 is the ASCII double quote, used both to open and to close a quoted run.
		/// </summary>
		public ByteString[] SplitQuoted(byte separator, bool removeEmpty)
		{
			return this.SplitQuotedCore(new byte[] { separator }, 34, 34, removeEmpty);
		}

		public ByteString[] SplitQuoted(byte[] separators, bool removeEmpty)
		{
			return this.SplitQuotedCore(separators, 34, 34, removeEmpty);
		}

		private static bool ContainsByte(byte[] set, byte value)
		{
			for (int i = 0; i < set.Length; ++i)
			{
				if (set[i] == value)
				{
					return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Each separator byte ends a part, and a run of separators yields empty parts. With
		/// removeEmpty, parts that are empty or only whitespace are dropped, but kept parts are not
		/// trimmed. A separator at the very end adds no trailing empty part: "a,,b," split on ','
		/// without removeEmpty gives "a", "" and "b".
		/// </summary>
		private ByteString[] SplitCore(byte[] separators, bool removeEmpty)
		{
			var parts = new List<ByteString>();

			int index = 0;
			int start;
			byte value;
			for (start = 0; index < this.Length; ++index)
			{
				value = this[index];
				if (ContainsByte(separators, value))
				{
					ByteString part = Substring(start, index - start);

					if (!ByteString.IsNullOrWhiteSpace(part) || !removeEmpty)
					{
						parts.Add(part);
					}

					start = index + 1;
					continue;
				}
			}

			// Adds the bytes after the last separator. When the value ends with a separator, start
			// equals Length and nothing is added.
			if (start < this.Length)
			{
				ByteString rest = this.Substring(start);

				if (!ByteString.IsNullOrWhiteSpace(rest) || !removeEmpty)
				{
					parts.Add(rest);
				}
			}

			return parts.ToArray();
		}

		/// <summary>
		/// Works like SplitCore, except that separators inside a quoted run do not split, and quote
		/// bytes stay in the parts. For example, a,"b,c",d gives a, "b,c" and d. An unclosed quote
		/// keeps the rest of the value in one part.
		/// </summary>
		private ByteString[] SplitQuotedCore(byte[] separators, byte openQuote, byte closeQuote, bool removeEmpty)
		{
			var parts = new List<ByteString>();

			int start = 0;
			bool quoted = false;
			byte value;
			for (int index = 0; index < this.Length; ++index)
			{
				value = this[index];
				if (!quoted && ByteString.ContainsByte(separators, value) == true)
				{
					ByteString part = Substring(start, index - start);

					if (!ByteString.IsNullOrWhiteSpace(part) || !removeEmpty)
					{
						parts.Add(part);
					}

					start = index + 1;
					continue;
				}

				// Because the opening branch ends with continue, the same byte cannot also close
				// the run, even when openQuote and closeQuote are equal.
				if (!quoted && value == openQuote)
				{
					quoted = true;
					continue;
				}

				if (quoted && value == closeQuote)
				{
					quoted = false;
					continue;
				}
			}

			if (start < this.Length)
			{
				ByteString rest = this.Substring(start);

				if (!ByteString.IsNullOrWhiteSpace(rest) || !removeEmpty)
				{
					parts.Add(rest);
				}
			}

			return parts.ToArray();
		}

		/// <summary>
		/// start moves forward past leading whitespace, and end moves back past trailing whitespace
		/// but never below start. So an all-whitespace value ends with end = start - 1 and Slice
		/// returns an empty value; an empty value gives start 0 and end -1.
		/// </summary>
		private ByteString TrimWhiteSpace(int mode)
		{
			int start = 0;

			int end = this.Length - 1;

			if (mode != 1)
			{
				for (start = 0; start < this.Length; ++start)
				{
					if (!ByteString.IsWhiteSpace(this[start]))
					{
						break;
					}
				}
			}

			if (mode != 0)
			{
				for (end = this.Length - 1; end >= start; --end)
				{
					if (!ByteString.IsWhiteSpace(this[end]))
					{
						break;
					}
				}
			}

			return this.Slice(start, end);
		}

		private ByteString TrimBytes(byte[] trimChars, int mode)
		{
			int start = 0;

			int end = this.Length - 1;
			int j;
			byte ch;

			if (mode != 1)
			{
				for (start = 0; start < this.Length; ++start)
				{
					ch = this[start];

					// The inner loop runs to trimChars.Length only when ch is not in the set, so
					// that value marks the first byte to keep.
					for (j = 0; j < trimChars.Length; ++j)
					{
						if (trimChars[j] == ch)
						{
							break;
						}
					}

					if (j == trimChars.Length)
					{
						break;
					}
				}
			}

			if (mode != 0)
			{
				for (end = this.Length - 1; end >= start; --end)
				{
					ch = this[end];

					for (j = 0; j < trimChars.Length; ++j)
					{
						if (trimChars[j] == ch)
						{
							break;
						}
					}

					if (j == trimChars.Length)
					{
						break;
					}
				}
			}

			return this.Slice(start, end);
		}

		/// <summary>
		/// end is inclusive, so count is end - start + 1. When nothing was trimmed, this same
		/// instance is returned, so a later change to the result also changes the original.
		/// </summary>
		private ByteString Slice(int start, int end)
		{
			int count = end - start + 1;

			if (count == this.Length)
			{
				return this;
			}

			if (count == 0)
			{
				return new ByteString();
			}

			return this.Substring(start, count);
		}

		public ByteString TrimStart()
		{
			return this.TrimWhiteSpace(0);
		}

		/// <summary>
		/// A null or empty set falls back to trimming whitespace, not to trimming nothing; the
		/// overloads below do the same.
		/// </summary>
		public ByteString TrimStart(ByteString trimChars)
		{
			if (trimChars == null || trimChars.Length == 0)
			{
				return this.TrimWhiteSpace(0);
			}

			return this.TrimBytes(trimChars.GetBuffer(), 0);
		}

		public ByteString TrimStart(byte[] trimChars)
		{
			if (trimChars == null || trimChars.Length == 0)
			{
				return this.TrimWhiteSpace(0);
			}

			return this.TrimBytes(trimChars, 0);
		}

		public ByteString TrimEnd()
		{
			return this.TrimWhiteSpace(1);
		}

		public ByteString TrimEnd(ByteString trimChars)
		{
			if (trimChars == null || trimChars.Length == 0)
			{
				return this.TrimWhiteSpace(1);
			}

			return this.TrimBytes(trimChars.GetBuffer(), 1);
		}

		public ByteString TrimEnd(byte[] trimChars)
		{
			if (trimChars == null || trimChars.Length == 0)
			{
				return this.TrimWhiteSpace(1);
			}

			return this.TrimBytes(trimChars, 1);
		}

		/// <summary>
		/// Strips one pair of double quotes only when both ends have one and there are at least 2
		/// bytes. A value of just two quotes becomes empty through Slice(1, 0), and a lone quote
		/// byte is returned unchanged.
		/// </summary>
		public ByteString Unquote()
		{
			if (this.Length > 1)
			{
				if (this[this.Length - 1] == '\"')
				{
					if (this[0] == '\"')
					{
						return this.Slice(1, this.Length - 2);
					}
				}
			}

			return this;
		}

		public ByteString Trim()
		{
			return this.TrimWhiteSpace(2);
		}

		public ByteString Trim(ByteString trimChars)
		{
			if (trimChars == null || trimChars.Length == 0)
			{
				return this.TrimWhiteSpace(2);
			}

			return this.TrimBytes(trimChars.GetBuffer(), 2);
		}

		public ByteString Trim(byte[] trimChars)
		{
			if (trimChars == null || trimChars.Length == 0)
			{
				return this.TrimWhiteSpace(2);
			}

			return this.TrimBytes(trimChars, 2);
		}

		public static bool IsNullOrEmpty(ByteString value)
		{
			if (value == null || value.Length == 0)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// True only for exactly "\n" or "\r\n"; longer values or a lone "\r" return false.
		/// </summary>
		public static bool IsLineBreak(ByteString value)
		{
			if (value == null)
			{
				return false;
			}
			if (value.Length == 1 && value[0] == '\n')
			{
				return true;
			}

			if (value.Length == 2)
			{
				if (value[1] == '\n')
				{
					if (value[0] == '\r')
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// An empty value has no non-whitespace byte, so it also returns true.
		/// </summary>
		public static bool IsNullOrWhiteSpace(ByteString value)
		{
			if (value == null)
			{
				return true;
			}

			for (int i = 0; i < value.Length; ++i)
			{
				if (!ByteString.IsWhiteSpace(value[i]))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Space and tab through carriage return (0x09..0x0d) count as whitespace. Multi-byte
		/// UTF-8 whitespace is not recognized.
		/// </summary>
		private static bool IsWhiteSpace(byte value)
		{
			if (value == ' ')
			{
				return true;
			}

			if (value >= 0x09 && value <= 0x0d)
			{
				return true;
			}

			return false;
		}

		public static ByteString Concat(ByteString left, ByteString right)
		{
			return left + right;
		}

		/// <summary>
		/// right is copied through the range constructor, so later changes to that array do not
		/// affect the result.
		/// </summary>
		public static ByteString Concat(ByteString left, byte[] right)
		{
			return left + new ByteString(right, 0, right.Length);
		}

		public static ByteString Concat(ByteString left, byte[] right, int startIndex, int count)
		{
			return left + new ByteString(right, startIndex, count);
		}

		public byte[] Bytes
		{
			get
			{
				return this.data;
			}
		}

		public override string ToString()
		{
			return Encoding.UTF8.GetString(this.data, 0, this.data.Length);
		}

		public string ToString(Encoding encoding)
		{
			return encoding.GetString(this.data, 0, this.data.Length);
		}

		/// <summary>
		/// Every constructor and Clear assign a non-null array, so members read data.Length without
		/// a null check.
		/// </summary>
		private byte[] data = new byte[0];

		/// <summary>
		/// One shared instance, used wherever an empty value is needed.
		/// </summary>
		public static readonly ByteString Empty = new ByteString();

		/// <summary>
		/// One shared instance whose array the indexer, Replace or GetBuffer could change, so
		/// callers must not modify it; every user sees the same bytes.
		/// </summary>
		public static readonly ByteString CrLf = new ByteString(new byte[] { 0x0d, 0x0a });
	}
}
