/*
 * Wraps a byte array so that raw message bytes can be handled like text. It supports searching,
 * comparison with optional ASCII case folding, splitting with optional double-quote awareness,
 * trimming, unquoting and concatenation. Most operations read through Length and the indexer and
 * build results with Substring, which copies the chosen range into a new array. The byte[]
 * constructor, the implicit byte[] conversion, GetBytes() and Bytes share the underlying array
 * instead. Replace and the indexer setter change that array in place, so anyone holding the same
 * array, or the shared CrLf instance, sees the change. Text conversion uses UTF-8 unless an
 * encoding is given.
 */
namespace IxneVexMail
{
  using System;
  using System.Text;
  using System.Collections.Generic;
  using System.Runtime.CompilerServices;

  /// <summary>
  /// No == operator or Equals override is declared, so == on two instances compares references; use
  /// Compare to compare contents.
  /// </summary>
  internal sealed class ByteString
  {
    /// <summary>
    /// These are selectors for TrimWhiteSpace and TrimBytes. The head is trimmed unless the
    /// selector is TrimTail, and the tail is trimmed unless it is TrimHead, so TrimBoth does both.
    /// </summary>
    private const int TrimHead = 0;
    private const int TrimTail = 1;
    private const int TrimBoth = 2;

    /// <summary>
    /// This field is never null: every constructor and operator + assign a non-null array, and an
    /// empty value is a zero-length array.
    /// </summary>
    private byte[] buffer = new byte[0];

    public ByteString()
    {
    }

    /// <summary>
    /// A null string gives an empty value. Otherwise the encoded bytes are kept through the byte[]
    /// constructor without another copy.
    /// </summary>
    public ByteString(string value, Encoding encoding)
      : this((value == null) ? new byte[0] : encoding.GetBytes(value))
    {
    }

    /// <summary>
    /// Keeps the caller's array itself, not a copy. Later changes to that array show in this value,
    /// and Replace or the indexer setter here change the caller's array.
    /// </summary>
    public ByteString(byte[] data)
    {
      if (data == null || data.Length == 0)
      {
        buffer = new byte[0];
        return;
      }

      buffer = data;
    }

    /// <summary>
    /// Copies count bytes starting at offset into a fresh array, and an out-of-range offset or
    /// count makes Buffer.BlockCopy throw. A null array or a zero count gives an empty value
    /// without checking offset.
    /// </summary>
    public ByteString(byte[] data, int offset, int count)
    {
      if (data == null || count == 0)
      {
        buffer = new byte[0];
        return;
      }

      buffer = new byte[count];
      Buffer.BlockCopy(data, offset, buffer, 0, count);
    }

    public void Clear()
    {
      buffer = new byte[0];
    }

    /// <summary>
    /// Swaps every occurrence in place and returns the same instance for chaining, so holders of
    /// the same array see the result too. Example: 'a-b-c' with '-' replaced by '_' becomes
    /// 'a_b_c'.
    /// </summary>
    public ByteString Replace(byte oldValue, byte newValue)
    {
      int i = 0;

      while (i < buffer.Length)
      {
        if (buffer[i] == oldValue)
        {
          buffer[i] = newValue;
        }

        i++;
      }

      return this;
    }

    public ByteString[] Split(byte separator, bool removeEmpty)
    {
      return SplitCore(new byte[] { separator }, removeEmpty);
    }

    public ByteString[] Split(byte[] separators, bool removeEmpty)
    {
      return SplitCore(separators, removeEmpty);
    }

    /// <summary>
    /// Byte 34, the ASCII double quote, serves as both the opening and the closing quote.
    /// </summary>
    public ByteString[] SplitQuoted(byte separator, bool removeEmpty)
    {
      return SplitQuotedCore(new byte[] { separator },
          34,
          34,
          removeEmpty);
    }

    public ByteString[] SplitQuoted(byte[] separators, bool removeEmpty)
    {
      return SplitQuotedCore(separators,
          34,
          34,
          removeEmpty);
    }

    /// <summary>
    /// A linear scan; an empty set never matches.
    /// </summary>
    private static bool ContainsByte(byte[] values, byte value)
    {
      int i = 0;

      while (i < values.Length)
      {
        if (values[i] == value)
        {
          return true;
        }

        i++;
      }

      return false;
    }

    /// <summary>
    /// Walks the bytes once. On each separator, the bytes since start (without the separator)
    /// become an item, and start moves past it. Adjacent separators yield empty items. With
    /// removeEmpty, items that are empty or only whitespace are dropped, not just empty ones.
    /// </summary>
    private ByteString[] SplitCore(byte[] separators, bool removeEmpty)
    {
      int position;
      int start = position = 0;

      List<ByteString> list = new List<ByteString>();

      while (position < Length)
      {
        byte current = this[position];
        position++;

        if (ContainsByte(separators, current))
        {
          // position already points past the separator, hence the extra -1 in the count.
          ByteString item = Substring(start, position - start - 1);

          if (!IsNullOrWhiteSpace(item) || !removeEmpty)
          {
            list.Add(item);
          }

          start = position;
        }
      }

      // The tail piece is added only when bytes follow the last separator, so a trailing separator
      // yields no empty final item even when removeEmpty is false. Example: 'a,b,' gives 'a' and
      // 'b', while ',a' gives '' and 'a'.
      if (start < Length)
      {
        ByteString last = Substring(start);

        if (!IsNullOrWhiteSpace(last) || !removeEmpty)
        {
          list.Add(last);
        }
      }

      return list.ToArray();
    }

    /// <summary>
    /// Same walk as SplitCore, but separators seen while inQuotes is set stay in the current item.
    /// The quote bytes themselves also stay in the items. Example: a,"b,c",d split on comma gives
    /// a, "b,c" and d; Unquote can strip the quotes afterwards.
    /// </summary>
    private ByteString[] SplitQuotedCore(byte[] separators, byte openQuote, byte closeQuote, bool removeEmpty)
    {
      int position;
      int start = position = 0;

      bool inQuotes = false;

      List<ByteString> list = new List<ByteString>();

      while (position < Length)
      {
        byte current = this[position];
        position++;

        if (ContainsByte(separators, current) && !inQuotes)
        {
          ByteString item = Substring(start, position - start - 1);

          if (!IsNullOrWhiteSpace(item) || !removeEmpty)
          {
            list.Add(item);
          }

          start = position;
        }
        else
        {
          // Open and close can be the same byte because the current state decides which check
          // applies. An unclosed quote keeps the rest of the input in one final item.
          if (!inQuotes && current == openQuote)
          {
            inQuotes = true;
          }
          else if (inQuotes && current == closeQuote)
          {
            inQuotes = false;
          }
        }
      }

      if (start < Length)
      {
        ByteString last = Substring(start);

        if (!IsNullOrWhiteSpace(last) || !removeEmpty)
        {
          list.Add(last);
        }
      }

      return list.ToArray();
    }

    /// <summary>
    /// Moves start forward and end back over whitespace, and end never drops below start - 1, so an
    /// all-whitespace value reaches CreateTrimmed with count zero. Example: '  ab ' with TrimBoth
    /// gives start 2 and end 3, so the result is 'ab'.
    /// </summary>
    private ByteString TrimWhiteSpace(int trimType)
    {
      int start = 0;
      int end = Length - 1;

      if (trimType != TrimTail)
      {
        while (start < Length && IsWhiteSpace(this[start]))
        {
          start++;
        }
      }

      if (trimType != TrimHead)
      {
        while (end >= start && IsWhiteSpace(this[end]))
        {
          end--;
        }
      }

      return CreateTrimmed(start, end);
    }

    /// <summary>
    /// Same scheme as TrimWhiteSpace, but a byte is trimmed when it is in trimBytes instead of when
    /// it is whitespace. The empty for loop leaves index equal to trimBytes.Length when the byte is
    /// not in the set, and that stops trimming.
    /// </summary>
    private ByteString TrimBytes(byte[] trimBytes, int trimType)
    {
      int start = 0;
      int end = Length - 1;

      if (trimType != TrimTail)
      {
        while (start < Length)
        {
          byte current = this[start];
          int index;

          for (index = 0; index < trimBytes.Length && trimBytes[index] != current; index++)
          {
          }

          if (index == trimBytes.Length)
          {
            break;
          }

          start++;
        }
      }

      if (trimType != TrimHead)
      {
        // end is reset here. When every byte from start onward is in the set, the loop leaves end
        // at start - 1.
        for (end = Length - 1; end >= start; end--)
        {
          byte current = this[end];
          int index;
          for (index = 0; index < trimBytes.Length && trimBytes[index] != current; index++)
          {
          }

          if (index == trimBytes.Length)
          {
            break;
          }
        }
      }

      return CreateTrimmed(start, end);
    }

    /// <summary>
    /// end is inclusive. Returns this same instance when nothing was removed, a new empty value
    /// when everything was, and otherwise a copy made through Substring. An empty input gives start
    /// 0 and end -1, so count 0 equals Length and the instance itself comes back.
    /// </summary>
    private ByteString CreateTrimmed(int start, int end)
    {
      int count = end - start + 1;

      if (count == Length)
      {
        return this;
      }

      if (count == 0)
      {
        return new ByteString();
      }

      return Substring(start, count);
    }

    public ByteString TrimStart()
    {
      return TrimWhiteSpace(TrimHead);
    }

    /// <summary>
    /// A null or empty set falls back to whitespace trimming rather than trimming nothing; every
    /// Trim, TrimStart and TrimEnd overload that takes a set does the same.
    /// </summary>
    public ByteString TrimStart(ByteString trimBytes)
    {
      if (trimBytes == null || trimBytes.Length == 0)
      {
        return TrimWhiteSpace(TrimHead);
      }

      return TrimBytes(trimBytes.GetBytes(), TrimHead);
    }

    public ByteString TrimStart(byte[] trimBytes)
    {
      if (trimBytes == null || trimBytes.Length == 0)
      {
        return TrimWhiteSpace(TrimHead);
      }

      return TrimBytes(trimBytes, TrimHead);
    }

    public ByteString TrimEnd()
    {
      return TrimWhiteSpace(TrimTail);
    }

    public ByteString TrimEnd(ByteString trimBytes)
    {
      if (trimBytes == null || trimBytes.Length == 0)
      {
        return TrimWhiteSpace(TrimTail);
      }

      return TrimBytes(trimBytes.GetBytes(), TrimTail);
    }

    public ByteString TrimEnd(byte[] trimBytes)
    {
      if (trimBytes == null || trimBytes.Length == 0)
      {
        return TrimWhiteSpace(TrimTail);
      }

      return TrimBytes(trimBytes, TrimTail);
    }

    /// <summary>
    /// Removes one pair of double quotes, only when the value has at least two bytes and both
    /// starts and ends with one; inner quotes and backslashes are left as they are. Example: two
    /// quote bytes give an empty value, while a single quote byte comes back unchanged.
    /// </summary>
    public ByteString Unquote()
    {
      if (Length > 1)
      {
        if (this[0] == 34)
        {
          if (this[Length - 1] == 34)
          {
            return CreateTrimmed(1, Length - 2);
          }
        }
      }

      return this;
    }

    public ByteString Trim()
    {
      return TrimWhiteSpace(TrimBoth);
    }

    public ByteString Trim(ByteString trimBytes)
    {
      if (trimBytes == null || trimBytes.Length == 0)
      {
        return TrimWhiteSpace(TrimBoth);
      }

      return TrimBytes(trimBytes.GetBytes(), TrimBoth);
    }

    public ByteString Trim(byte[] trimBytes)
    {
      if (trimBytes == null || trimBytes.Length == 0)
      {
        return TrimWhiteSpace(TrimBoth);
      }

      return TrimBytes(trimBytes, TrimBoth);
    }

    public static bool IsNullOrEmpty(ByteString value)
    {
      if ((object)value == null)
      {
        return true;
      }

      return value.Length == 0;
    }

    /// <summary>
    /// True only when the whole value is exactly LF or CR LF. A lone CR, or a longer value that
    /// ends in a line break, gives false.
    /// </summary>
    public static bool IsLineBreak(ByteString value)
    {
      if ((object)value == null)
      {
        return false;
      }

      if (value.Length == 1 && value[0] == 10)
      {
        return true;
      }

      if (value.Length == 2 && value[1] == 10)
      {
        if (value[0] == 13)
        {
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// An empty value counts as whitespace because the loop finds no non-whitespace byte. SplitCore
    /// and SplitQuotedCore rely on this to drop empty items.
    /// </summary>
    public static bool IsNullOrWhiteSpace(ByteString value)
    {
      if ((object)value == null)
      {
        return true;
      }

      for (int i = 0; i < value.Length; i++)
      {
        if (!IsWhiteSpace(value[i]))
        {
          return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Whitespace is tab, line feed, vertical tab, form feed and carriage return (9 to 13), plus
    /// 32. A multi-byte UTF-8 sequence is never seen as whitespace.
    /// </summary>
    private static bool IsWhiteSpace(byte value)
    {
      switch (value)
      {
        case 32:
          return true;
        default:
          if (value >= 9 && value <= 13)
          {
            return true;
          }

          return false;
      }
    }

    public static ByteString Concat(ByteString first, ByteString second)
    {
      return first + second;
    }

    /// <summary>
    /// The bytes are copied, unlike with the implicit byte[] conversion.
    /// </summary>
    public static ByteString Concat(ByteString first, byte[] bytes)
    {
      return first + new ByteString(bytes, 0, bytes.Length);
    }

    public static ByteString Concat(ByteString first, byte[] bytes, int offset, int count)
    {
      return first + new ByteString(bytes, offset, count);
    }

    /// <summary>
    /// Strings convert through UTF-8, so a non-ASCII character becomes several bytes and Length
    /// counts bytes, not characters.
    /// </summary>
    public static implicit operator ByteString(string value)
    {
      return new ByteString(value, Encoding.UTF8);
    }

    /// <summary>
    /// Shares the array, as the byte[] constructor does.
    /// </summary>
    public static implicit operator ByteString(byte[] value)
    {
      return new ByteString(value);
    }

    public static ByteString operator +(ByteString a, ByteString b)
    {
      // If both sides are null the result is empty. Otherwise a null side is treated as empty
      // by the checks below.
      if ((object)a == null && (object)b == null)
      {
        return new ByteString();
      }

      // Always builds a new array, so the result never shares storage with either operand, even
      // when one side is empty.
      byte[] combined = new byte[(((object)a != null) ? a.Length : 0) + (((object)b != null) ? b.Length : 0)];
      int offset = 0;

      if ((object)a != null)
      {
        if (a.Length > 0)
        {
          Buffer.BlockCopy(a.buffer, 0, combined, offset, a.Length);
        }

        offset += a.Length;
      }

      if ((object)b != null && b.Length > 0)
      {
        Buffer.BlockCopy(b.buffer, 0, combined, offset, b.Length);
      }

      return new ByteString
      {
        buffer = combined
      };
    }

    /// <summary>
    /// Exposes the indexer under the name ByteAt to .NET languages that reach it as a named
    /// property.
    /// </summary>
    [IndexerName("ByteAt")]
    public byte this[int index]
    {
      get
      {
        return buffer[index];
      }
      // Writes straight into the buffer, which may be shared with the array this value was built
      // from.
      set
      {
        buffer[index] = value;
      }
    }

    public int Length
    {
      get
      {
        return buffer.Length;
      }
    }

    public int IndexOfAny(byte[] values)
    {
      return IndexOfAny(values, 0, Length);
    }

    public int IndexOfAny(byte[] values, int startIndex)
    {
      return IndexOfAny(values, startIndex, Length - startIndex);
    }

    /// <summary>
    /// An empty values set returns -1 before any range check, so even an invalid startIndex is
    /// accepted in that case. Otherwise startIndex and count must lie within the value, and the
    /// first position holding any of the values is returned.
    /// </summary>
    public int IndexOfAny(byte[] values, int startIndex, int count)
    {
      if ((object)values == null)
      {
        throw new ArgumentNullException();
      }

      if (values.Length == 0)
      {
        return -1;
      }

      if (startIndex > Length)
      {
        throw new ArgumentOutOfRangeException();
      }

      if (startIndex < 0)
      {
        throw new ArgumentOutOfRangeException();
      }

      if (count < 0 || startIndex > Length - count)
      {
        throw new ArgumentOutOfRangeException();
      }

      int end = startIndex + count;

      for (int i = startIndex; i < end; i++)
      {
        byte current = this[i];

        for (int j = 0; j < values.Length; j++)
        {
          if (values[j] == current)
          {
            return i;
          }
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

    public int IndexOf(ByteString value, int startIndex, int count, bool ignoreCase)
    {
      if ((object)value == null)
      {
        throw new ArgumentNullException();
      }

      if (startIndex > Length)
      {
        throw new ArgumentOutOfRangeException();
      }

      // An empty receiver returns here, before the negative startIndex and count checks: 0 for an
      // empty value, -1 otherwise.
      if (Length == 0)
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

      if (count < 0 || startIndex > Length - count)
      {
        throw new ArgumentOutOfRangeException();
      }

      int end = startIndex + count;

      if (value.Length == 0 && end < Length)
      {
        return startIndex;
      }

      // count limits which start positions are tried, not how far a match may run, because Compare
      // reads up to value.Length bytes from i. A candidate cut off by the end of the receiver
      // fails, since Compare sees the receiver run out first. Example: searching 'abc' for 'bc'
      // with startIndex 0 and count 2 finds 1.
      for (int i = startIndex; i < end; i++)
      {
        if (Compare(this, i, value, 0, value.Length, ignoreCase) == 0)
        {
          return i;
        }
      }

      return -1;
    }

    public int IndexOf(byte value)
    {
      return IndexOf(value, 0, Length, false);
    }

    public int IndexOf(byte value, bool ignoreCase)
    {
      return IndexOf(value, 0, Length, ignoreCase);
    }

    public int IndexOf(byte value, int startIndex)
    {
      return IndexOf(value, startIndex, Length - startIndex, false);
    }

    public int IndexOf(byte value, int startIndex, bool ignoreCase)
    {
      return IndexOf(value, startIndex, Length - startIndex, ignoreCase);
    }

    public int IndexOf(byte value, int startIndex, int count)
    {
      return IndexOf(value, startIndex, count, false);
    }

    /// <summary>
    /// Applies the same range rules as IndexOfAny and compares each byte through CompareBytes, so
    /// ignoreCase folds only ASCII A to Z.
    /// </summary>
    public int IndexOf(byte value, int startIndex, int count, bool ignoreCase)
    {
      if (startIndex > Length)
      {
        throw new ArgumentOutOfRangeException();
      }

      if (startIndex < 0)
      {
        throw new ArgumentOutOfRangeException();
      }

      if (count < 0 || startIndex > Length - count)
      {
        throw new ArgumentOutOfRangeException();
      }

      int end = startIndex + count;

      for (int i = startIndex; i < end; i++)
      {
        if (CompareBytes(this[i], value, ignoreCase) == 0)
        {
          return i;
        }
      }

      return -1;
    }

    public static int Compare(ByteString first, ByteString second)
    {
      return Compare(first, second, false);
    }

    /// <summary>
    /// Performs an ordinal byte comparison, optionally with ASCII case folding. Null sorts before
    /// any value, and when one value is a prefix of the other the shorter sorts first. Example:
    /// 'ab' against 'abc' stops after two bytes with remainingFirst 0 and remainingSecond 1, giving
    /// -1.
    /// </summary>
    public static int Compare(ByteString first, ByteString second, bool ignoreCase)
    {
      if ((object)first == (object)second)
      {
        return 0;
      }

      if ((object)first == null)
      {
        if ((object)second == null)
        {
          return 0;
        }

        return -1;
      }

      if ((object)second == null)
      {
        return 1;
      }

      int remainingFirst = first.Length;
      int remainingSecond = second.Length;

      int longest = (remainingFirst > remainingSecond) ? remainingFirst : remainingSecond;
      int result;

      for (int i = 0; i < longest && remainingFirst > 0 && remainingSecond > 0; i++)
      {
        byte left = first[i];
        byte right = second[i];

        if ((result = CompareBytes(left, right, ignoreCase)) != 0)
        {
          return result;
        }

        remainingFirst--;
        remainingSecond--;
      }

      if (remainingFirst == remainingSecond)
      {
        return 0;
      }

      if (remainingFirst < remainingSecond)
      {
        return -1;
      }

      return 1;
    }

    public static int Compare(ByteString first, int firstIndex, ByteString second, int secondIndex, int length)
    {
      return Compare(first, firstIndex, second, secondIndex, length, false);
    }

    /// <summary>
    /// Compares at most length bytes from each start, clamped to the bytes each side has left. The
    /// same object at the same index gives 0 before any range check. A null side throws when length
    /// is positive; otherwise null sorts first.
    /// </summary>
    public static int Compare(ByteString first, int firstIndex, ByteString second, int secondIndex, int length, bool ignoreCase)
    {
      if ((object)first == (object)second && firstIndex == secondIndex)
      {
        return 0;
      }

      if ((object)first == null || (object)second == null)
      {
        if (length > 0)
        {
          throw new ArgumentOutOfRangeException();
        }
      }

      if ((object)first == null)
      {
        if ((object)second == null)
        {
          return 0;
        }

        return -1;
      }

      if ((object)second == null)
      {
        return 1;
      }

      if (firstIndex > first.Length || secondIndex > second.Length || firstIndex < 0 || secondIndex < 0 || length < 0)
      {
        throw new ArgumentOutOfRangeException();
      }

      // Example: 'abc' from index 1 against 'bcd' from index 0 with length 5 clamps the counts to
      // 2 and 3. After 'b' and 'c' match, the first side runs out and the result is -1.
      int remainingFirst = length;
      int remainingSecond = length;

      if (first.Length - firstIndex < remainingFirst)
      {
        remainingFirst = first.Length - firstIndex;
      }

      if (second.Length - secondIndex < remainingSecond)
      {
        remainingSecond = second.Length - secondIndex;
      }

      for (int i = 0; i < length && remainingFirst > 0 && remainingSecond > 0; i++)
      {
        byte left = first[i + firstIndex];
        byte right = second[i + secondIndex];

        int result = CompareBytes(left, right, ignoreCase);

        if (result != 0)
        {
          return result;
        }

        remainingFirst--;
        remainingSecond--;
      }

      if (remainingFirst == remainingSecond)
      {
        return 0;
      }

      if (remainingFirst < remainingSecond)
      {
        return -1;
      }

      return 1;
    }

    /// <summary>
    /// With ignoreCase, bytes 65 to 90 (ASCII A to Z) are raised by 32 to lower case before an
    /// ordinal comparison. No other byte is folded, so letters outside ASCII compare exactly. The
    /// result is only ever -1, 0 or 1.
    /// </summary>
    private static int CompareBytes(byte left, byte right, bool ignoreCase)
    {
      if (ignoreCase)
      {
        if (left >= 65 && left <= 90)
        {
          left += 32;
        }

        if (right >= 65 && right <= 90)
        {
          right += 32;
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
      return Substring(startIndex, Length - startIndex);
    }

    /// <summary>
    /// Requires 0 &lt;= startIndex and startIndex + count &lt;= Length. A valid call returns a new
    /// instance holding copied bytes, and a zero count gives an empty one.
    /// </summary>
    public ByteString Substring(int startIndex, int count)
    {
      if (startIndex < 0)
      {
        throw new ArgumentOutOfRangeException("startIndex");
      }

      if (startIndex > Length)
      {
        throw new ArgumentOutOfRangeException("startIndex");
      }

      if (count < 0)
      {
        throw new ArgumentOutOfRangeException("count");
      }

      if (startIndex > Length - count)
      {
        throw new ArgumentOutOfRangeException("count");
      }

      if (count == 0)
      {
        return new ByteString();
      }

      return new ByteString(buffer, startIndex, count);
    }

    /// <summary>
    /// Returns the internal array itself, so writing to it changes this value.
    /// </summary>
    public byte[] GetBytes()
    {
      return buffer;
    }

    /// <summary>
    /// Returns a copy of the range, unlike GetBytes().
    /// </summary>
    public byte[] GetBytes(int startIndex, int length)
    {
      if (startIndex < 0 || startIndex > Length)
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

      byte[] result = new byte[length];
      Buffer.BlockCopy(buffer, startIndex, result, 0, length);
      return result;
    }

    /// <summary>
    /// The same array as GetBytes(), not a copy.
    /// </summary>
    public byte[] Bytes
    {
      get
      {
        return buffer;
      }
    }

    /// <summary>
    /// Decodes the whole buffer as UTF-8; Encoding.UTF8 replaces invalid sequences with U+FFFD
    /// rather than throwing.
    /// </summary>
    public override string ToString()
    {
      return Encoding.UTF8.GetString(buffer, 0, buffer.Length);
    }

    public string ToString(Encoding encoding)
    {
      return encoding.GetString(buffer, 0, buffer.Length);
    }

    /// <summary>
    /// Its zero-length array has nothing to mutate. The trim methods and Substring return fresh
    /// empty values rather than this instance.
    /// </summary>
    public static readonly ByteString Empty = new ByteString();

    /// <summary>
    /// Shared by every user, so Replace or the indexer setter on it changes the CR LF pair for
    /// every caller. IsLineBreak accepts the same two bytes.
    /// </summary>
    public static readonly ByteString CrLf = new ByteString(new byte[2] { 13, 10 });
  }
}
