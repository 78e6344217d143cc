/*
 * Wraps a byte array with a movable read position so mail text can be scanned byte by byte, much
 * like a C char pointer. The increment, decrement and + operators move the instance itself. Clone,
 * Offset and the Find methods return new instances that share the same array. The line and header
 * scanners build on FindAnyChar to step over CR, LF or CRLF terminators. The Compare family walks
 * cloned pointers from their current positions. The encoding chosen through Charset turns search
 * strings into bytes and turns bytes back into text.
 */
using System;
using System.Text;

internal class BufferPointer {

    /// <summary>
    /// Every pointer derived from this one holds the same array reference, so a write through
    /// SetCurrent is seen by all of them.
    /// </summary>
    byte[] _buffer;
    /// <summary>
    /// May equal _buffer.Length, which means the pointer is at the end. The arithmetic operators do
    /// not clamp it, so it can also move past either end.
    /// </summary>
    int _position;
    /// <summary>
    /// Stays Encoding.Default until Charset succeeds. Only Clone, FromString and FindAnyByte carry
    /// an encoding over; other new instances start again with the default.
    /// </summary>
    Encoding _encoding = Encoding.Default;
    public BufferPointer()
    {

    }

    public byte[] Buffer
    {
        get {
            return _buffer;
        }
    }

    /// <summary>
    /// Decodes from the current position to the end of the array, not the whole buffer.
    /// </summary>
    public string Text
    {
        get {
            return ToString();
        }
    }

    public string Charset
	{
        get {
            return _encoding.HeaderName;
        }

        // Encoding.GetEncoding throws on an unknown name; that exception is swallowed, so the
        // previous encoding stays in effect.
        set {
            try {
                _encoding = Encoding.GetEncoding(value);
            }
            catch {
                //ignore
            }
        }
	}

    /// <summary>
    /// Wraps the given array at position 0 without copying it. CompareText and Search rely on this
    /// conversion to turn encoded strings into pointers.
    /// </summary>
    public static implicit operator BufferPointer(byte[] buffer)
    {
        BufferPointer bufptr = new BufferPointer();
        bufptr._buffer = buffer;
        return bufptr;
    }

    /// <summary>
    /// Always encodes with Encoding.Default, whatever Charset a caller later sets.
    /// </summary>
    public static implicit operator BufferPointer(string buffer)
    {
        BufferPointer bufptr = new BufferPointer();
        bufptr._buffer = Encoding.Default.GetBytes(buffer);
        return bufptr;
    }

    /// <summary>
    /// Charset is assigned before encoding so the bytes use the requested charset. An unknown name
    /// silently falls back to the default encoding.
    /// </summary>
    public static BufferPointer FromString(string ptr, string encoding)
    {
        BufferPointer bufptr = new BufferPointer();
        bufptr.Charset = encoding;
        bufptr._buffer = bufptr._encoding.GetBytes(ptr);
        return bufptr;
    }

    public bool IsEnd
    {
        get {
            return  _position >= _buffer.Length;
        }
    }

    public bool HasMore
    {
        get {
            return _position < _buffer.Length;
        }
    }

    public int Position
    {
        get {
            return _position;
        }
    }

    /// <summary>
    /// Returns 0 exactly at the end, and the scanners treat that as a byte matching neither '\r'
    /// nor '\n'. A position past the end, or a negative one, still indexes the array directly.
    /// </summary>
    public byte Current
    {
        get {
            if ( _position == _buffer.Length)
                return 0;
            return _buffer[_position];
        }
    }

	/// <summary>
	/// Writes into the shared array, so every pointer over it sees the change. The position is not
	/// checked against the end.
	/// </summary>
	protected internal void SetCurrent(byte value)
	{
		_buffer[_position] = value;
	}

    /// <summary>
    /// ASCII-only folding: 'A'..'Z' gain 32, so 'Q' (81) becomes 'q' (113). All other bytes,
    /// including non-ASCII ones, are returned unchanged.
    /// </summary>
    public byte CurrentLower
    {
        get {
            if (_position == _buffer.Length)
                return 0;

            byte c = _buffer[_position];

            if ( c >= 'A' && c <= 'Z')
                c += 32;

            return c;
        }
    }

    public bool IsNull()
    {
        return _buffer == null;
    }

    /// <summary>
    /// Array Equals is reference equality, so two pointers over different arrays with equal
    /// contents still throw ArgumentException.
    /// </summary>
    public static bool operator >(BufferPointer p1, BufferPointer p2)
    {
        if (!p1._buffer.Equals(p2._buffer))
        {
            throw new ArgumentException();
        }

        return p1._position > p2._position;
    }

    public static bool operator >=(BufferPointer p1, BufferPointer p2)
    {
        if (!p1._buffer.Equals(p2._buffer))
        {
            throw new ArgumentException();
        }

        return p1._position >= p2._position;
    }

    public static bool operator <(BufferPointer p1, BufferPointer p2)
    {
        if (!p1._buffer.Equals(p2._buffer))
        {
            throw new ArgumentException();
        }

        return p1._position < p2._position;
    }

    public static bool operator <=(BufferPointer p1, BufferPointer p2)
    {
        if (!p1._buffer.Equals(p2._buffer))
        {
            throw new ArgumentException();
        }

        return p1._position <= p2._position;
    }

    public byte GetCurrent()
    {
        if (_position == _buffer.Length)
            return 0;

        return _buffer[_position];
    }

    /// <summary>
    /// Yields 0 when the target index equals the length or falls below zero; at position 0,
    /// PeekAt(-1) gives 0. Indexes beyond the length are not guarded.
    /// </summary>
    public byte PeekAt(int offset)
    {
        if (_position + offset == _buffer.Length)
            return 0;

        if (_position + offset < 0)
            return 0;

        return _buffer[_position + offset];
    }

    /// <summary>
    /// Changes the operand and returns that same object, so p++ and p + 1 both move the caller's
    /// pointer. Use Offset or Clone for an independent one.
    /// </summary>
    public static BufferPointer operator ++(BufferPointer ptr) {
        ptr._position += 1;
        return ptr;
    }

    public static BufferPointer operator +(BufferPointer ptr, int offset)
    {
        ptr._position += offset;
        return ptr;
    }

    public static BufferPointer operator --(BufferPointer ptr)
    {
        ptr._position -= 1;
        return ptr;
    }

    /// <summary>
    /// Gives a distance in bytes, for example end - start for the length of a field, and does not
    /// check that both pointers share an array.
    /// </summary>
    public static int operator -(BufferPointer p1,BufferPointer p2)
    {
        return p1._position - p2._position;
    }

    /// <summary>
    /// Returns a new pointer at position + off_len over the same array, leaving this one where it
    /// is.
    /// </summary>
    public BufferPointer Offset(int off_len)
    {
        BufferPointer nptr = new BufferPointer();
        nptr._buffer = _buffer;
        nptr._position = _position + off_len;
        return nptr;
    }

    public BufferPointer Clone() 
    {
        BufferPointer nptr = new BufferPointer();
        nptr._buffer = _buffer;
        nptr._position = _position;
        nptr._encoding = _encoding;
        return nptr;
    }

    public int Remaining
    {
        get {
            return _buffer.Length - _position;
        }
    }

	/// <summary>
	/// Convert.ToByte throws OverflowException for characters above 255.
	/// </summary>
	public BufferPointer FindChar(char c1)
	{
        return FindByte(Convert.ToByte(c1));
	}

    public BufferPointer FindLastChar(char c1)
    {
        return FindLastByte(Convert.ToByte(c1));
    }

	/// <summary>
	/// Scans backward from the last byte down to the current position inclusive. Returns null when
	/// the byte is absent.
	/// </summary>
	public BufferPointer FindLastByte(byte c1)
	{
		BufferPointer nptr = null;

		for ( int i = _buffer.Length - 1; i >= _position; i-- )
		{
			if ( _buffer[i] == c1 )
			{
				nptr = new BufferPointer();
				nptr._position = i;
				nptr._buffer = _buffer;
				break;
			}
		}

		return nptr;
	}

    /// <summary>
    /// The search starts at the current position inclusive. A pointer already on c returns its own
    /// position, so callers step past a match before searching again.
    /// </summary>
    public BufferPointer FindByte(byte c)
    {
        BufferPointer nptr = null;

        int end = _buffer.Length;
        int start = _position;

        for (int i = start; i < end; i++)
        {
            if (_buffer[i] == c)
            {
                nptr = new BufferPointer();
                nptr._position = i;
                nptr._buffer = _buffer;
                break;
            }
        }
        return nptr;
    }

    /// <summary>
    /// The outer loop runs over the buffer, so the earliest position holding any of the bytes wins,
    /// regardless of their order in search.
    /// </summary>
    public BufferPointer FindAnyByte(byte[] search)
    {
        int start = _position;
        int end = _buffer.Length;

        BufferPointer pos = null;

        for (int i = start; i < end; i++)
        {
            byte c = _buffer[i];

            for (int j = 0; j < search.Length; j++)
            {
                if (c == search[j])
                {
                    pos = new BufferPointer();
                    pos._position = i;
                    pos._buffer = _buffer;
                    pos._encoding = _encoding;
                    return pos;
                }
            }
        }

        return pos;
    }

    public BufferPointer FindAnyChar(string search)
    {
        byte[] eq = _encoding.GetBytes(search);
        return FindAnyByte(eq);
    }

	/// <summary>
	/// Returns the first byte of the next line, or null when no terminator remains. CRLF is
	/// consumed as a pair and a lone CR or LF as one byte. For "ab\r\ncd" from 0, the match is at
	/// 2, then 3 is '\n', giving 4 ('c').
	/// </summary>
	public BufferPointer NextLine()
	{
		BufferPointer nptr = FindAnyChar("\r\n");
        
		if ( nptr == null )
			return null;
		
		if (nptr.Current == '\r')
		{
			nptr ++;
			if (nptr.Current == '\n')
				nptr ++;
		}
		else
		{
			nptr ++;
		}

		return nptr;
	}

    public BufferPointer FindLineEnd()
    {
        return FindAnyChar("\r\n");
    }

    /// <summary>
    /// Jumps from line start to line start until a line begins with CR or LF, and returns the
    /// pointer on that empty line's terminator. For "A: b\r\n\r\nbody" it returns 6. If the buffer
    /// ends right after a terminator, Current is 0, so the loop goes on and FindLineEnd then
    /// returns null.
    /// </summary>
    public BufferPointer FindBlankLine()
    {
        BufferPointer bufptr = Clone();
        while (true)
        {
            bufptr = bufptr.FindLineEnd();
            if (bufptr == null)
            {
                return null;
            }

            if (bufptr.Current == '\r')
            {
                bufptr++;
                if (bufptr.Current == '\n')
                {
                    bufptr++;
                }
            }
            else
            {
                bufptr++;
            }

            if (bufptr.Current == '\r' || bufptr.Current == '\n')
            {
                break;
            }
        }

        return bufptr;
    }

    /// <summary>
    /// Returns the pointer on the second dash of the first "--". For "a-b--c": a dash at 1 is
    /// followed by 'b', so the search resumes at 2, finds 3, and returns 4.
    /// </summary>
    public BufferPointer FindDoubleDash()
    {
        BufferPointer bufptr = Clone();
        while (true)
        {
            bufptr = bufptr.FindChar('-');
            if (bufptr == null)
            {
                return null;
            }

            bufptr++;
            if (bufptr.Current != '-')
            {
                continue;
            }
            break;
        }

        return bufptr;
    }

    /// <summary>
    /// Runs the same scan as FindBlankLine, then steps over the blank line's own terminator. The
    /// result is the first body byte: 8 ('b') for "A: b\r\n\r\nbody".
    /// </summary>
    public BufferPointer FindBodyStart()
    {
        BufferPointer bufptr = Clone();

        while (true)
        {
            bufptr = bufptr.FindLineEnd();
            if (bufptr == null)
            {
                return null;
            }

            if (bufptr.Current == '\r')
            {
                bufptr++;
                if (bufptr.Current == '\n')
                {
                    bufptr++;
                }
            }
            else
            {
                bufptr++;
            }

            if (bufptr.Current == '\r' || bufptr.Current == '\n')
            {
                break;
            }
        }
        if (bufptr.Current == '\r')
        {
            bufptr++;
            if (bufptr.Current == '\n')
            {
                bufptr++;
            }
        }
        else
        {
            bufptr++;
        }
        return bufptr;
    }

    /// <summary>
    /// Returns the terminator of the last non-empty line before the blank line: 4 for "A:
    /// b\r\n\r\nbody".
    /// </summary>
    public BufferPointer FindHeaderEnd()
    {
        BufferPointer bufptr = Clone();
        BufferPointer valptr;
        while (true)
        {
            bufptr = bufptr.FindLineEnd();
            if (bufptr == null)
            {
                return null;
            }
            // Snapshot taken before stepping over the terminator, so the result points at the line
            // end rather than the next line.
            valptr = bufptr.Clone();

            if (bufptr.Current == '\r')
            {
                bufptr++;
                if (bufptr.Current == '\n')
                {
                    bufptr++;
                }
            }
            else
            {
                bufptr++;
            }

            if (bufptr.Current == '\r' || bufptr.Current == '\n')
            {
                break;
            }
        }

        return valptr;
    }

    public static int CompareText(BufferPointer ptr, string cmp_string)
    {
        BufferPointer cmp = ptr._encoding.GetBytes(cmp_string);
        return Compare(ptr, cmp);
    }

    /// <summary>
    /// Works on clones, so neither argument moves. Equal remainders give 0 and a longer ptr gives
    /// -1. At a mismatch it gives 1 when ptr's byte is lower or equal and -1 when higher: "abcd"
    /// against "abc" is -1, and "abb" against "abc" is 1.
    /// </summary>
    public static int Compare(BufferPointer ptr, BufferPointer cmp)
    {
        BufferPointer p1 = ptr.Clone();
        BufferPointer p2 = cmp.Clone();

        while (p1.Current == p2.Current && p1.HasMore && p2.HasMore)
        {
            p1++;
            p2++;
        }

        if (p1.Current == p2.Current)
        {
            if (p1.IsEnd)
            {
                return 0;
            }
        }
        if (p1.HasMore)
        {
            if (p2.IsEnd)
            {
                return -1;
            }
        }
        if (p2.HasMore)
        {
            if (p1.IsEnd)
            {
                return 1;
            }
        }
        if (p1.Current <= p2.Current)
        {
            return 1;
        }
        else
        {
            return -1;
        }
    }

    /// <summary>
    /// Same rules as CompareText, but matching uses CurrentLower on both sides.
    /// </summary>
    public static int CompareTextNoCase(BufferPointer ptr, string cmp_string)
    {
        BufferPointer cmp = ptr._encoding.GetBytes(cmp_string);
        return CompareNoCase(ptr, cmp);
    }

    public static int CompareNoCase(BufferPointer ptr, BufferPointer cmp)
    {
        BufferPointer p1 = ptr.Clone();
        BufferPointer p2 = cmp.Clone();

        while (p1.CurrentLower == p2.CurrentLower && p1.HasMore && p2.HasMore)
        {
            p1++;
            p2++;
        }

        if (p1.CurrentLower == p2.CurrentLower)
        {
            if (p1.IsEnd)
            {
                return 0;
            }
        }
        if (p1.HasMore)
        {
            if (p2.IsEnd)
            {
                return -1;
            }
        }
        if (p2.HasMore)
        {
            if (p1.IsEnd)
            {
                return 1;
            }
        }
        if (p1.CurrentLower <= p2.CurrentLower)
        {
            return 1;
        }
        else
        {
            return -1;
        }
    }

    public static int CompareTextN(BufferPointer ptr, string cmp_string, int cmp_len)
    {
        BufferPointer cmp = ptr._encoding.GetBytes(cmp_string);
        return CompareN(ptr, cmp, cmp_len);
    }

    /// <summary>
    /// count is the number of bytes examined, including the current one. "Subject" against "Subj"
    /// with 4 stops at 'j' with count 4 and returns 0. "ab" against "ab" with 5 ends both together
    /// with count 3, which gives 0 through the end check. Two empty remainders with cmp_len above 1
    /// fall through to the final test and give 1.
    /// </summary>
    public static int CompareN(BufferPointer ptr, BufferPointer cmp, int cmp_len)
    {
        BufferPointer p1 = ptr.Clone();
        BufferPointer p2 = cmp.Clone();
        int count = 1;

        while (p1.Current == p2.Current && p1.HasMore && count < cmp_len)
        {
            p1++;
            p2++;
            count++;
        }

        if (p1.Current == p2.Current && count == cmp_len)
        {
            return 0;
        }

        if (p1.IsEnd)
        {
            if (p2.IsEnd && count > 1)
            {
                return 0;
            }
        }
        if (p1.HasMore)
        {
            if (p2.IsEnd)
            {
                return -1;
            }
        }
        if (p2.HasMore)
        {
            if (p1.IsEnd)
            {
                return 1;
            }
        }
        if (p1.Current <= p2.Current)
        {
            return 1;
        }
        else
        {
            return -1;
        }
    }

    public static int CompareTextNNoCase(BufferPointer ptr, string cmp_string, int cmp_len)
    {
        BufferPointer cmp = ptr._encoding.GetBytes(cmp_string);
        return CompareNNoCase(ptr, cmp, cmp_len);
    }

    /// <summary>
    /// Tries CompareN at each position with the full length of the encoded search string, returning
    /// the first match or null. A partial match cut off by the buffer end gives 1, not 0.
    /// </summary>
    public static BufferPointer Search(BufferPointer ptr, string start_string)
    {
        BufferPointer start = ptr._encoding.GetBytes(start_string);
        BufferPointer nptr = ptr.Clone();

        while (nptr.IsEnd == false)
        {
            if (BufferPointer.CompareN(nptr, start, start.Remaining) == 0)
            {
                return nptr;
            }

            nptr++;
        }

        return null;
    }

    /// <summary>
    /// Same counting and end rules as CompareN, using ASCII case folding.
    /// </summary>
    public static int CompareNNoCase(BufferPointer ptr, BufferPointer cmp, int cmp_len)
    {
        BufferPointer p1 = ptr.Clone();
        BufferPointer p2 = cmp.Clone();
        int count = 1;

        while (p1.CurrentLower == p2.CurrentLower && p1.HasMore && count < cmp_len)
        {
            p1++;
            p2++;
            count++;
        }

        if (p1.CurrentLower == p2.CurrentLower && count == cmp_len)
        {
            return 0;
        }

        if (p1.IsEnd)
        {
            if (p2.IsEnd && count > 1)
            {
                return 0;
            }
        }
        if (p1.HasMore)
        {
            if (p2.IsEnd)
            {
                return -1;
            }
        }
        if (p2.HasMore)
        {
            if (p1.IsEnd)
            {
                return 1;
            }
        }

        if (p1.CurrentLower <= p2.CurrentLower)
        {
            return 1;
        }
        else
        {
            return -1;
        }
    }

    public override string ToString()
    {        
        return _encoding.GetString(_buffer, _position, Remaining);
    }

    /// <summary>
    /// Clamps length to the bytes remaining, so 3 bytes left with length 10 decodes 3.
    /// </summary>
    public string GetString(int length)
    {
        if (_buffer.Length - _position < length)
            length = _buffer.Length - _position;

        return _encoding.GetString(_buffer, _position, length);
    }
}
