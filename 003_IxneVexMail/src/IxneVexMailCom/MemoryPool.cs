/*
 * Collects bytes appended from arrays, single bytes or a StringBuilder's Buffer into one growing
 * MemoryStream, then hands them back as a byte array copy, a decoded string or a StringBuilder;
 * Reset empties it for reuse.
 */
using System;
using System.IO;
using System.Text;

namespace IxneVexMailCom
{

sealed internal class MemoryPool
{
    private MemoryStream mBuffer;

    public MemoryPool()
    {
        mBuffer = new MemoryStream();
    }

    public MemoryPool(int capcity)
    {
        mBuffer = new MemoryStream(capcity);
    }

    public void Append(StringBuilder sb)
    {
        Append(sb.Buffer, 0, sb.Length);
    }

    public void Append(byte[] data, int offset, int len)
    {
        mBuffer.Write(data, offset, len);
    }

    public void Append(byte[] data)
    {
        mBuffer.Write(data, 0, data.Length);
    }

    public void Append(byte data)
    {
        mBuffer.WriteByte(data);
    }

    public int Length
    {
        get { return (int)mBuffer.Length; }
    }

    public StringBuilder ToStringBuilder()
    {
        return new StringBuilder(mBuffer.ToArray());
    }

    public string ToString(Encoding encoding)
    {
        byte[] data = mBuffer.ToArray();
        return encoding.GetString(data, 0, data.Length);
    }

    public byte[] ToBytes()
    {
        return mBuffer.ToArray();
    }

    /// <summary>
    /// Rewinds and truncates to zero so later appends start over in the same stream instead of a
    /// new one.
    /// </summary>
    public void Reset()
    {
        mBuffer.Seek(0, System.IO.SeekOrigin.Begin);
        mBuffer.SetLength(0);
    }
}

}
