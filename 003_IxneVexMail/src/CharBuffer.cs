/// <summary>
/// Wraps a StringBuilder as a growable character buffer in which each char can also stand for one
/// byte, so callers can append, insert, search and read back bytes and characters interchangeably.
/// Byte overloads map a byte to the char with the same code (0–255) and back, and the slicing
/// methods copy text into a new, independent CharBuffer.
/// </summary>
internal class CharBuffer
{
    protected System.Text.StringBuilder buffer = new System.Text.StringBuilder();

    public int IndexOf(char value)
    {
        // Linear scan from the front; returns the first matching position, or -1 when the value is
        // absent or the buffer is empty.
        int index;
        int result = -1;
        for (index = 0; index < buffer.Length; index++)
        {
            if (value == buffer[index])
            {
                result = index;
                break;
            }
        }

        return result;
    }

    public int IndexOf(byte value)
    {
        return this.IndexOf(System.Convert.ToChar(value));
    }

    public int LastIndexOf(char value)
    {
        int index;
        int result = -1;

        // Scans backward so the first hit is the last occurrence; -1 when there is none.
        for (index = buffer.Length - 1; index >= 0; index--)
        {
            if (value == buffer[index])
            {
                result = index;
                break;
            }
        }

        return result;
    }

    public int LastIndexOf(byte value)
    {
        return this.LastIndexOf(System.Convert.ToChar(value));
    }

    public int GetLength()
    {
        return buffer.Length;
    }

    public void Clear()
    {
        buffer.Remove(0, buffer.Length);
    }

    public void Remove(int start, int length)
    {
        buffer.Remove(start, length);
    }

    public void Insert(int index, string value)
    {
        buffer.Insert(index, value);
    }

    public void Insert(int index, char value)
    {
        buffer.Insert(index, value);
    }

    public void Insert(int index, byte value)
    {
        buffer.Insert(index, System.Convert.ToChar(value));
    }

    public void EnsureCapacity(int capacity)
    {
        buffer.EnsureCapacity(capacity);
    }

    public CharBuffer Slice(int start, int length)
    {
        CharBuffer result;
        result = new CharBuffer();
        // Copies the range into a fresh buffer, so later edits to either buffer do not affect the
        // other.
        result.Append(this.Substring(start, length));
        return result;
    }

    public CharBuffer Slice(int start)
    {
        CharBuffer result;
        result = new CharBuffer();
        result.Append(this.Substring(start));
        return result;
    }

    public string Substring(int start, int length)
    {
        return buffer.ToString(start, length);
    }

    public string Substring(int start)
    {
        // Takes everything from start to the end; a start equal to the length yields an empty
        // string.
        return buffer.ToString(start, buffer.Length - start);
    }

    public void Append(string value)
    {
        buffer.Append(value);
    }

    public void Append(string value, int start, int length)
    {
        buffer.Append(value.Substring(start, length));
    }

    public void Append(char value)
    {
        buffer.Append(value);
    }

    public void Append(byte value)
    {
        buffer.Append(System.Convert.ToChar(value));
    }

    public char CharAt(int index)
    {
        return buffer[index];
    }

    public byte ByteAt(int index)
    {
        // Convert.ToByte throws OverflowException for any char above 255, so this only succeeds
        // for chars with codes 0–255, such as those added through the byte overloads.
        return System.Convert.ToByte(buffer[index]);
    }

    public override string ToString()
    {
        return buffer.ToString();
    }
}
