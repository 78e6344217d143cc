// Stand-in for the Windows Runtime buffer type that IxneVexMail hands to the cryptography stand-in
// (Windows.Storage.Streams IBuffer); runs on byte arrays.

namespace Windows.Storage.Streams
{
    /// <summary>A block of bytes.</summary>
    public interface IBuffer
    {
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }
    }
}
