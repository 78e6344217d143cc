/*
 * Collects bytes in an in-memory stream and returns them as a ByteBuffer, a byte array or a
 * decoded string. Each output call copies the current contents, so appending can continue
 * afterwards.
 */
using System.IO;
using System.Text;

internal sealed class ByteBufferBuilder {
    private MemoryStream stream;

    public ByteBufferBuilder() {
        stream = new MemoryStream();
    }

    public ByteBufferBuilder(int capacity) {
        stream = new MemoryStream(capacity);
    }

    public void Append(ByteBuffer buffer) {
        // Appends bytes 0 through Length minus one of the buffer's Data.
        Append(buffer.Data, 0, buffer.Length);
    }

    public void Append(byte[] data, int offset, int count) {
        stream.Write(data, offset, count);
    }

    public void Append(byte[] data) {
        stream.Write(data, 0, data.Length);
    }

    public void Append(byte value) {
        stream.WriteByte(value);
    }

    public int Length {
        get {
            return (int)stream.Length;
        }
    }

    public ByteBuffer ToBuffer() {
        return new ByteBuffer(stream.ToArray());
    }

    public string ToString(Encoding encoding) {
        var bytArr = stream.ToArray();
        return encoding.GetString(bytArr, 0, bytArr.Length);
    }

    public byte[] ToArray() {
        return stream.ToArray();
    }

    public void Clear() {
        // Rewinding and truncating to zero empties the builder, while the stream keeps its
        // allocated capacity for later appends.
        stream.Seek(0, SeekOrigin.Begin);
        stream.SetLength(0);
    }
}
