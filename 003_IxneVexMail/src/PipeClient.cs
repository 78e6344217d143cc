/// <summary>
/// Client end of a Windows named pipe that exchanges framed text messages with a server process
/// through Kernel32 calls. Connect opens the pipe in message read mode and must run before
/// ReadMessage, WriteMessage, ReadBytes or WriteBytes, which all use the shared handle field; Close
/// releases it. Outgoing messages carry a 16-byte header (magic, type, size, text length), incoming
/// ones a 12-byte header whose size covers a 4-byte prefix plus the text. All header ints travel
/// big-endian via the IPAddress byte-order helpers, and text uses the system default encoding. The
/// static constructor fills in the pipe name and Win32 constants before any instance is used.
/// </summary>
internal class PipeClient
{
    protected static string PipeName;
    protected static System.IntPtr InvalidHandle;
    protected static uint OpenExisting;
    protected static uint GenericRead;
    protected static uint GenericWrite;
    protected static uint ErrorPipeBusy;
    protected static uint PipeReadModeMessage;
    protected static uint PipeWait;
    /// <summary>
    /// Byte length of the incoming header: three 32-bit fields.
    /// </summary>
    protected static int HeaderSize;
    /// <summary>
    /// Stamped into every outgoing header by WriteMessage, overwriting whatever the caller set.
    /// </summary>
    public static int Magic;

    [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "CreateFileA",
         CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
    protected static extern System.IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, System.IntPtr securityAttributes, uint creationDisposition,
      uint flagsAndAttributes, System.IntPtr templateFile);

    [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "ReadFile",
        CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
    protected static extern bool ReadFile(System.IntPtr file, System.IntPtr buffer, uint bytesToRead, ref uint bytesRead, System.IntPtr overlapped);

    [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "WriteFile",
        CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
    protected static extern bool WriteFile(System.IntPtr file, System.IntPtr buffer, uint bytesToWrite, ref uint bytesWritten, System.IntPtr overlapped);

    [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "CloseHandle", CharSet = System.Runtime.InteropServices.CharSet.Ansi,
           SetLastError = true)]
    protected static extern bool CloseHandle(System.IntPtr handle);

    [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "WaitNamedPipeA",
        CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
    protected static extern bool WaitNamedPipe(string pipeName, uint timeout);

    [System.Runtime.InteropServices.DllImport("Kernel32.dll", EntryPoint = "SetNamedPipeHandleState", CharSet = System.Runtime.InteropServices.CharSet.Ansi,
        SetLastError = true)]
    protected static extern bool SetNamedPipeHandleState(System.IntPtr pipe, ref uint mode, System.IntPtr maxCollectionCount, System.IntPtr collectDataTimeout);

    public enum PipeMessageType : int
    {
        ServerWriteFirst = 0,
        ClientWriteFirst = 1,
        Command = 2,
        Response = 3,
        Close = 4
    }

    public struct PipeMessageHeader
    {
        public int Magic;
        public PipeClient.PipeMessageType Type;
        public int Size;
    }

    public struct PipeMessage
    {
        public PipeMessageHeader Header;
        public int TextLength;
        public string Text;
    }

    /// <summary>
    /// Starts as -1, the same value as InvalidHandle, so Close does nothing before a successful
    /// Connect.
    /// </summary>
    protected System.IntPtr handle = new System.IntPtr(-1);
    public PipeClient()
    {

    }

    public void Connect()
    {
        int error;
        bool waited;
        uint mode;
        // Each pass tries to open the existing pipe; if every server instance is busy it waits up
        // to 10000 ms for one to free up and tries again.
        do
        {
            handle = CreateFile(PipeName, GenericRead | GenericWrite, 0, System.IntPtr.Zero, OpenExisting, 0, System.IntPtr.Zero);

            if (handle != InvalidHandle)
            {
                // Message read mode makes each read take data from one message written by the
                // server; PipeWait keeps calls blocking.
                mode = PipeReadModeMessage | PipeWait;
                SetNamedPipeHandleState(handle, ref mode, System.IntPtr.Zero, System.IntPtr.Zero);
                return;
            }

            error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            // Any failure other than pipe busy is not retried and surfaces as a Win32Exception
            // with that error code.
            if (error != ErrorPipeBusy)
            {
                throw new System.ComponentModel.Win32Exception(error);
            }

            waited = WaitNamedPipe(PipeName, 10000u);
        }
        while (waited);

        // Reached only when WaitNamedPipe fails, for example on timeout, so its last error is the
        // one reported.
        error = System.Runtime.InteropServices.Marshal.GetLastWin32Error();
        throw new System.ComponentModel.Win32Exception(error);
    }

    static PipeClient()
    {
        PipeName = "\\\\.\\pipe\\" + "{CA70788E-5739-40f7-8CC7-AEB09FC482F0}";
        InvalidHandle = new System.IntPtr(-1);
        OpenExisting = 3u;
        GenericRead = 2147483648u;
        GenericWrite = 1073741824u;
        ErrorPipeBusy = 231u;

        PipeReadModeMessage = 2u;
        PipeWait = 0u;

        HeaderSize = 12;
        Magic = 61185;
    }

    public PipeClient.PipeMessage ReadMessage()
    {
        PipeClient.PipeMessage message = new PipeClient.PipeMessage();
        System.IntPtr memory;
        byte[] buffer;
        // The header is read into managed bytes, then copied to unmanaged memory so
        // Marshal.ReadInt32 can pick out each field at offsets 0, 4 and 8.
        buffer = new byte[HeaderSize];
        ReadBytes(buffer, 0, HeaderSize);
        memory = System.Runtime.InteropServices.Marshal.AllocHGlobal(HeaderSize);
        System.Runtime.InteropServices.Marshal.Copy(buffer, 0, memory, HeaderSize);
        int magic = System.Runtime.InteropServices.Marshal.ReadInt32(memory);
        int type = System.Runtime.InteropServices.Marshal.ReadInt32(Offset(memory, 4));
        int size = System.Runtime.InteropServices.Marshal.ReadInt32(Offset(memory, 8));
        // Fields arrive big-endian and are swapped to host order before being stored in the
        // header.
        message.Header.Magic = System.Net.IPAddress.NetworkToHostOrder(magic);
        message.Header.Type = (PipeClient.PipeMessageType)System.Net.IPAddress.NetworkToHostOrder(type);
        message.Header.Size = System.Net.IPAddress.NetworkToHostOrder(size);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(memory);
        // Size counts a 4-byte prefix plus the text, so anything under 4 cannot hold a valid body.
        if (message.Header.Size < 4)
        {
            throw new System.IO.InvalidDataException("Invalid pipe message size.");
        }

        buffer = new byte[message.Header.Size];
        ReadBytes(buffer, 0, message.Header.Size);
        // The first 4 body bytes are skipped and the rest decoded as text; a Size of 10 gives 6
        // text bytes starting at body offset 4.
        message.TextLength = message.Header.Size - 4;
        message.Text = System.Text.Encoding.Default.GetString(buffer, 4, message.TextLength);
        return message;
    }

    private static System.IntPtr Offset(System.IntPtr pointer, int offset)
    {
        // Pointer arithmetic goes through ToInt32 in 32-bit processes and ToInt64 in 64-bit ones,
        // since ToInt32 would overflow for 64-bit addresses.
        if (System.Runtime.InteropServices.Marshal.SizeOf(typeof(System.IntPtr)) == System.Runtime.
            InteropServices.Marshal.SizeOf(typeof(int)))
            return new System.IntPtr(pointer.ToInt32() + offset);
        else
            return new System.IntPtr(pointer.ToInt64() + offset);
    }

    public void WriteMessage(PipeClient.PipeMessage message)
    {
        message.Header.Magic = Magic;
        int magic;
        // The outgoing header has four fields, 16 bytes: magic, type, size and text length, each
        // converted to network order.
        magic = System.Net.IPAddress.HostToNetworkOrder(message.Header.Magic);
        int type;
        type = System.Net.IPAddress.HostToNetworkOrder((int)message.Header.Type);
        int size;
        size = System.Net.IPAddress.HostToNetworkOrder(message.Header.Size);
        int textLength;
        textLength = System.Net.IPAddress.HostToNetworkOrder(message.TextLength);
        System.IntPtr memory;
        memory = System.Runtime.InteropServices.Marshal.AllocHGlobal(16);
        System.Runtime.InteropServices.Marshal.WriteInt32(memory, magic);
        System.Runtime.InteropServices.Marshal.WriteInt32(Offset(memory, 4), type);
        System.Runtime.InteropServices.Marshal.WriteInt32(Offset(memory, 8), size);
        System.Runtime.InteropServices.Marshal.WriteInt32(Offset(memory, 12), textLength);
        byte[] header;
        header = new byte[16];
        System.Runtime.InteropServices.Marshal.Copy(memory, header, 0, 16);
        System.Runtime.InteropServices.Marshal.FreeHGlobal(memory);
        byte[] text;
        // Header and text go out as two separate WriteBytes calls, with Size and TextLength used
        // as the caller set them rather than recomputed from Text.
        text = System.Text.Encoding.Default.GetBytes(message.Text);
        WriteBytes(header, 0, header.Length);
        WriteBytes(text, 0, text.Length);
    }

    public void WriteBytes(byte[] buffer, int offset, int count)
    {
        int remaining = count;
        uint written = 0;
        // Data is sent in pieces of at most 8194 bytes; each piece is copied into its own
        // unmanaged block that is freed right after the write.
        int maxChunk = 8194;
        int chunk;
        while (remaining > 0)
        {
            System.IntPtr memory;
            if (remaining <= maxChunk)
            {
                chunk = remaining;
            }
            else
            {
                chunk = maxChunk;
            }

            memory = System.Runtime.InteropServices.Marshal.AllocHGlobal(chunk);
            // The read position is offset plus what has already been written, so if WriteFile
            // accepts fewer bytes than chunk, the next pass resends from the first unsent byte;
            // with count 10000 the chunks are 8194, then 1806.
            System.Runtime.InteropServices.Marshal.Copy(buffer, offset + (count - remaining),
                memory, chunk);

            written = 0;
            WriteFile(handle, memory, (uint)chunk, ref written, System.IntPtr.Zero);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(memory);
            // Zero bytes written is treated as failure and reported with the last Win32 error.
            if (written == 0)
            {
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }

            remaining -= (int)written;
        }
    }

    public void ReadBytes(byte[] buffer, int offset, int count)
    {
        int total = 0;
        uint toRead;
        uint read;
        System.IntPtr memory;
        do
        {
            read = 0;
            // Each pass asks for all bytes still missing; ReadFile may return fewer, and the loop
            // continues until total reaches count.
            toRead = (uint)(count - total);
            memory = System.Runtime.InteropServices.Marshal.AllocHGlobal((int)toRead);
            ReadFile(handle, memory, toRead, ref read, System.IntPtr.Zero);
            // A read of zero bytes, such as when the pipe is closed or errors, frees the block and
            // throws with the last Win32 error.
            if (read == 0)
            {
                System.Runtime.InteropServices.Marshal.FreeHGlobal(memory);
                throw new System.ComponentModel.Win32Exception(System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }

            System.Runtime.InteropServices.Marshal.Copy(memory, buffer, offset + total, (int)read);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(memory);
            total += (int)read;
        }
        while (total < count);
    }

    public void Close()
    {
        if (handle != InvalidHandle)
        {
            CloseHandle(handle);
            // Resetting to -1 makes a repeated Close do nothing.
            handle = new System.IntPtr(-1);
        }
    }
}
