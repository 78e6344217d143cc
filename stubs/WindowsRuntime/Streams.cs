// Stand-in for the Windows Runtime stream types that IxneVexMail calls (Windows.Storage.Streams IBuffer, IInputStream,
// IOutputStream, DataReader, DataWriter, InputStreamOptions, UnicodeEncoding); runs on byte arrays and System.IO streams.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using System.Runtime.InteropServices.WindowsRuntime;

namespace Windows.Storage.Streams
{
    /// <summary>A block of bytes.</summary>
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length
        {
            get { return (uint)Bytes.Length; }
        }
    }

    /// <summary>A stream that bytes are read from.</summary>
    public interface IInputStream : IDisposable
    {
    }

    /// <summary>A stream that bytes are written to.</summary>
    public interface IOutputStream : IDisposable
    {
        /// <summary>Writes the whole buffer; the result is the number of bytes written.</summary>
        IAsyncOperation<uint> WriteAsync(IBuffer buffer);
    }

    /// <summary>
    /// Reads from a System.IO stream. A read whose wait is cancelled keeps running, and its bytes go to the next
    /// read, so a timed-out LoadAsync loses no data.
    /// </summary>
    internal sealed class InputStream : IInputStream
    {
        private readonly Stream stream;
        private Task<byte[]> pending;

        internal InputStream(Stream stream)
        {
            this.stream = stream;
        }

        internal async Task<byte[]> ReadAsync(int count, CancellationToken token)
        {
            if (pending == null)
            {
                pending = ReadCoreAsync(count);
            }
            Task<byte[]> read = pending;
            await read.WaitAsync(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            pending = null;
            return read.Result;
        }

        private async Task<byte[]> ReadCoreAsync(int count)
        {
            byte[] bytes = new byte[count];
            int read = await stream.ReadAsync(bytes, 0, count).ConfigureAwait(false);
            Array.Resize(ref bytes, read);
            return bytes;
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }

    internal sealed class OutputStream : IOutputStream
    {
        private readonly Stream stream;

        internal OutputStream(Stream stream)
        {
            this.stream = stream;
        }

        public IAsyncOperation<uint> WriteAsync(IBuffer buffer)
        {
            byte[] bytes = ((ByteBuffer)buffer).Bytes;
            return AsyncInfo.Run(async token =>
            {
                await stream.WriteAsync(bytes, 0, bytes.Length, token).ConfigureAwait(false);
                await stream.FlushAsync(token).ConfigureAwait(false);
                return (uint)bytes.Length;
            });
        }

        public void Dispose()
        {
            stream.Dispose();
        }
    }

    public enum InputStreamOptions
    {
        /// <summary>LoadAsync waits until all the bytes asked for have come, or the stream ends.</summary>
        None = 0,
        /// <summary>LoadAsync ends as soon as some bytes have come.</summary>
        Partial = 1
    }

    public enum UnicodeEncoding
    {
        Utf8 = 0
    }

    /// <summary>Loads bytes from an input stream or a buffer, then hands them out.</summary>
    public sealed class DataReader : IDisposable
    {
        private InputStream input;
        private byte[] loaded = new byte[0];
        private int position;

        public DataReader(IInputStream inputStream)
        {
            input = (InputStream)inputStream;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            DataReader reader = new DataReader(null);
            reader.loaded = ((ByteBuffer)buffer).Bytes;
            return reader;
        }

        public InputStreamOptions InputStreamOptions { get; set; }

        /// <summary>Reads up to count more bytes from the stream; the result is how many came (0 at the end of the stream).</summary>
        public IAsyncOperation<uint> LoadAsync(uint count)
        {
            // A cancelled load leaves its unfinished read to the next load.
            return AsyncInfo.Run(async token =>
            {
                uint total = 0;
                do
                {
                    byte[] bytes = await input.ReadAsync((int)(count - total), token).ConfigureAwait(false);
                    if (bytes.Length == 0)
                    {
                        break;
                    }
                    byte[] rest = new byte[loaded.Length - position + bytes.Length];
                    Array.Copy(loaded, position, rest, 0, loaded.Length - position);
                    Array.Copy(bytes, 0, rest, loaded.Length - position, bytes.Length);
                    loaded = rest;
                    position = 0;
                    total += (uint)bytes.Length;
                }
                while (InputStreamOptions != InputStreamOptions.Partial && total < count);
                return total;
            });
        }

        /// <summary>Fills the array from the loaded bytes; throws when fewer are loaded.</summary>
        public void ReadBytes(byte[] value)
        {
            if (value.Length > loaded.Length - position)
            {
                throw new InvalidOperationException("The operation attempted to access data outside the valid range.");
            }
            Array.Copy(loaded, position, value, 0, value.Length);
            position += value.Length;
        }

        /// <summary>Lets go of the stream without closing it, so that another reader can use it.</summary>
        public IInputStream DetachStream()
        {
            IInputStream stream = input;
            input = null;
            return stream;
        }

        /// <summary>Closes the stream, unless it was detached.</summary>
        public void Dispose()
        {
            if (input != null)
            {
                input.Dispose();
                input = null;
            }
        }
    }

    /// <summary>Gathers bytes into a buffer.</summary>
    public sealed class DataWriter
    {
        private readonly MemoryStream bytes = new MemoryStream();

        public void WriteBytes(byte[] value)
        {
            bytes.Write(value, 0, value.Length);
        }

        /// <summary>Hands out the gathered bytes as a buffer and starts empty again.</summary>
        public IBuffer DetachBuffer()
        {
            IBuffer buffer = new ByteBuffer(bytes.ToArray());
            bytes.SetLength(0);
            return buffer;
        }
    }
}
