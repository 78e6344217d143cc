/*
 * Collects bytes in a growable memory stream and returns copies of what was written, as a byte
 * array, a ByteString or decoded text.
 */
using System.IO;
using System.Text;
using System.Security.Cryptography;

internal sealed class ByteBuilder
{
    private MemoryStream stream;

    public ByteBuilder()
    {
        stream = new MemoryStream();
    }

    public ByteBuilder(int capacity)
    {
        stream = new MemoryStream(capacity);
    }

    public void AppendSegment(IxneVexMail.ByteString segment)
    {
        // Reads from index 0 of the segment's Bytes array and takes Length bytes.
        this.AppendBytes(segment.Bytes,0,segment.Length);
    }

    public void AppendBytes(byte[] buffer,int offset,int count)
    {
        stream.Write(buffer,offset,count);
    }

    public void AppendAll(byte[] buffer)
    {
        stream.Write(buffer,0,buffer.Length);
    }

    public void AppendByte(byte value)
    {
        stream.WriteByte(value);
    }

    public int Length
    {
        get 
        {
            return (int) stream.Length;
        }
    }

    public IxneVexMail.ByteString ToSegment()
    {
        // ToArray copies the written bytes, so later appends leave the returned segment unchanged.
        return new IxneVexMail.ByteString(stream.ToArray());
    }

    public string GetString(Encoding encoding)
    {
        byte[] buf = stream.ToArray();
        return encoding.GetString(buf,0,buf.Length);
    }

    public byte[] ToArray()
    {
        return stream.ToArray();
    }

    public void Clear()
    {
        // Rewinding before truncating makes the next append write from the start.
        stream.Seek(0,SeekOrigin.Begin);
        stream.SetLength(0);
    }
}
