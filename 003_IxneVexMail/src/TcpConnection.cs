/*
 * Wraps one connected socket for a mail client and moves bytes over it in one of three modes:
 * plain, through an SslStream that replaces the stream, or through an SchannelSession that
 * encrypts and decrypts by hand. Every public Read and Write overload, sync or async, dispatches
 * on useNativeTls to a raw path or a native path. Both read paths hand out bytes held in
 * unreadData before touching the network. Line readers collect bytes in lineBuffer and split them
 * on LF, and ClearInputBuffer pushes leftovers back into unreadData for later binary reads.
 * Synchronous waits are bounded by WaitForCompletion, and async reads by a cancellation token that
 * closes the stream.
 */
using IxneVexMail;

internal class TcpConnection : System.IDisposable
{
    /// <summary>
    /// Source of the timeout, logger, byte logging, progress events and termination checks; set to
    /// null on Dispose.
    /// </summary>
    private MailClient client;
    /// <summary>
    /// Starts as a NetworkStream that owns the socket; StartSslStream and StartSslStreamAsync
    /// replace it with an SslStream wrapping it, so raw I/O after that upgrade is TLS-encrypted by
    /// the framework.
    /// </summary>
    private System.IO.Stream stream;
    private System.Net.Sockets.Socket socket;
    private SchannelSession nativeTls;
    /// <summary>
    /// Set only by StartNativeTls, after the handshake returns; while false, nativeTls is never
    /// touched by the read and write paths.
    /// </summary>
    private bool useNativeTls = false;
    /// <summary>
    /// Timeout in seconds, copied once from the client; the async paths use this copy while
    /// WaitForCompletion reads client.Timeout each time.
    /// </summary>
    private int timeout;
    private bool secured = false;
    private MailServer server;
    private bool disposed = false;
    /// <summary>
    /// Bytes already received (decrypted surplus or pushed-back line data) that the next ReadRaw or
    /// ReadNative returns before reading the stream.
    /// </summary>
    private ByteString unreadData = new ByteString();
    /// <summary>
    /// Received bytes not yet returned as a complete LF-terminated line by the line readers.
    /// </summary>
    private ByteString lineBuffer = new ByteString();
    /// <summary>
    /// Private, so CreateInstance is the only way in. The NetworkStream is created with ownsSocket
    /// true, so disposing the stream also closes the socket.
    /// </summary>
    private TcpConnection(MailClient mailClient, System.Net.Sockets.Socket connectedSocket, MailServer mailServer)
    {
        client = mailClient;
        socket = connectedSocket;
        stream = new System.Net.Sockets.NetworkStream(connectedSocket, true);
        server = mailServer;
        client.Logger.WriteVerbose("Create ClientStream.");
        // Stream timeouts are in milliseconds while client.Timeout is in seconds, so a Timeout of
        // 30 becomes 30000 ms.
        stream.ReadTimeout = mailClient.Timeout * 1000;
        stream.WriteTimeout = mailClient.Timeout * 1000;
        timeout = mailClient.Timeout;
        client.Logger.WriteVerbose("Set stream timeout");
    }
    public bool Secure
    {
        get { return secured; }
        private set { secured = value; }
    }
    public static TcpConnection CreateInstance(MailClient mailClient, System.Net.Sockets.Socket connectedSocket, MailServer mailServer)
    {
        return new TcpConnection(mailClient, connectedSocket, mailServer);
    } // CreateInstance(MailClient mailClient, System.Net.Sockets.Socket connectedSocket, MailServer mailServer)
    /// <summary>
    /// Returns true without touching the socket whenever any bytes are buffered here or in the
    /// native session, so callers don't block on data already received.
    /// </summary>
    public bool PollData()
    {
        if (unreadData.Length > 0 || lineBuffer.Length > 0 || (useNativeTls && nativeTls.HasExtraData))
        {
            return true;
        }
        // Socket.Poll takes microseconds, so this waits at most 0.1 ms; a peer that has closed
        // also reports readable here, and the following read then throws.
        if (socket.Poll(100, System.Net.Sockets.SelectMode.SelectRead) == true)
        {
            return true;
        }
        // Checks the error state without waiting and reports it as a SocketException rather than
        // returning false.
        if (socket.Poll(0, System.Net.Sockets.SelectMode.SelectError) == true)
        {
            throw new System.Net.Sockets.SocketException(10054);
        }
        return false;
    } // PollData()
    public MailServer ServerInfo
    {
        get { return server; }
    } // ServerInfo
    public System.IO.Stream ClientStream
    {
        get { return stream; }
    } // ClientStream
    /// <summary>
    /// Splits the send into writes of at most 8192 bytes and raises a progress event before the
    /// first and after each one; for 20000 bytes the writes are 8192, 8192 and 3616 and the events
    /// report 0, 8192, 16384 and 20000. With count 0 only the first event fires.
    /// </summary>
    public void SendData(byte[] buffer, int offset, int count)
    {
        const int bufferSize = 8192;
        int dloaded = 0;
        client.RaiseSendingDataStream(dloaded, count);
        int remaining = count;
        while (remaining > 0)
        {
            int read = remaining > bufferSize ? bufferSize : remaining;
            Write(buffer, offset, read);
            offset += read;
            remaining -= read;
            dloaded += read;
            client.RaiseSendingDataStream(dloaded, count);
        } // while (remaining > 0)
    } // SendData(byte[] buffer, int offset, int count)
    /// <summary>
    /// Callers pass plaintext; the native path encrypts it, and the raw path writes it to whatever
    /// stream is current.
    /// </summary>
    public void Write(byte[] buffer, int offset, int count)
    {
        if (useNativeTls == true)
        {
            WriteNative(buffer, offset, count);
        }
        else
        {
            WriteRaw(buffer, offset, count);
        }
    } // Write(byte[] buffer, int offset, int count)
    /// <summary>
    /// Writes straight to the stream even when native TLS is active, skipping SchannelSession
    /// encryption.
    /// </summary>
    internal void WriteUnencrypted(byte[] buffer, int offset, int count)
    {
        WriteRaw(buffer, offset, count);
    } // WriteUnencrypted(byte[] buffer, int offset, int count)
    /// <summary>
    /// Using Begin/End instead of a blocking Write lets WaitForCompletion apply the client timeout
    /// and termination checks in 100 ms steps.
    /// </summary>
    private void WriteRaw(byte[] buffer, int offset, int count)
    {
        System.IAsyncResult result = stream.BeginWrite(buffer, offset, count, null, null);
        WaitForCompletion(result);
        stream.EndWrite(result);
    } // WriteRaw(byte[] buffer, int offset, int count)
    public void Write(string command)
    {
        // Commands go out as UTF-8 bytes and are logged after sending.
        byte[] data = System.Text.Encoding.UTF8.GetBytes(command);
        WriteOutputBuffer(data, 0, data.Length);
    } // Write(string command)
    public void WriteOutputBuffer(byte[] buffer, int offset, int count)
    {
        Write(buffer, offset, count);
        // Runs only after the write has returned, so a failed write throws before anything is
        // logged.
        client.LogClientBytes(buffer);
    } // WriteOutputBuffer(byte[] buffer, int offset, int count)
    /// <summary>
    /// Reads one logged line through ReadLineBin with a 2048-byte read size. If the first character
    /// is not '+' and throwOnError is set, it throws MailServerException; otherwise it returns the
    /// line trimmed, so "+OK ready\r\n" becomes "+OK ready".
    /// </summary>
    public string ReadLine(bool throwOnError)
    {
        string reply = ReadLineBin(2048).ToString();
        if (reply[0] != '+' && throwOnError == true)
        {
            throw new MailServerException("-ERR", reply);
        }
        return reply.Trim();
    } // ReadLine(bool throwOnError)
    /// <summary>
    /// May return fewer bytes than requested; the readAll overload and the ReadWith methods loop
    /// until the count is filled.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count)
    {
        if (useNativeTls == true)
        {
            return ReadNative(buffer, offset, count);
        }
        else
        {
            return ReadRaw(buffer, offset, count);
        }
    } // Read(byte[] buffer, int offset, int count)
    /// <summary>
    /// Moves bytes the line readers buffered but did not return back in front of unreadData, so the
    /// next Read returns them first; with lineBuffer "abc" and unreadData "de", unreadData becomes
    /// "abcde".
    /// </summary>
    public void ClearInputBuffer()
    {
        if (lineBuffer.Length > 0)
        {
            unreadData = ByteString.Concat(lineBuffer, unreadData);
            lineBuffer.Clear();
        }
    } // ClearInputBuffer()
    /// <summary>
    /// Reads from the stream without SchannelSession decryption, but still serves unreadData first.
    /// </summary>
    internal int ReadUnencrypted(byte[] buffer, int offset, int count)
    {
        return ReadRaw(buffer, offset, count);
    } // ReadUnencrypted(byte[] buffer, int offset, int count)
    /// <summary>
    /// When unreadData holds bytes it returns up to count of them and keeps the rest; 10 buffered
    /// bytes with count 4 return 4 and leave 6. Otherwise it makes one stream read, and a result of
    /// zero or less throws, so caller loops never spin on an empty read.
    /// </summary>
    private int ReadRaw(byte[] buffer, int offset, int count)
    {
        if (unreadData.Length > 0)
        {
            int read = unreadData.Length < count ? unreadData.Length : count;
            System.Buffer.BlockCopy(unreadData.Bytes, 0, buffer, offset, read);
            unreadData = unreadData.Substring(read);
            return read;
        }
        System.IAsyncResult result = stream.BeginRead(buffer, offset, count, null, null);
        WaitForCompletion(result);
        int retval = stream.EndRead(result);
        if (retval <= 0)
        {
            throw new System.Net.Sockets.SocketException(10064);
        }
        return retval;
    } // ReadRaw(byte[] buffer, int offset, int count)
    /// <summary>
    /// The session limits how much plaintext one Encrypt call takes, so the data goes in pieces of
    /// at most GetMaxMessageSize; with a limit of 16384 and 40000 bytes, it encrypts and writes
    /// 16384, 16384 and 7232.
    /// </summary>
    private void WriteNative(byte[] buffer, int offset, int count)
    {
        int partialSize = nativeTls.GetMaxMessageSize();
        int remaining = count;
        while (remaining > 0)
        {
            int size = remaining > partialSize ? partialSize : remaining;
            byte[] encrypted = nativeTls.Encrypt(buffer, offset, size);
            WriteRaw(encrypted, 0, encrypted.Length);
            offset += size;
            remaining -= size;
        } // while (remaining > 0)
    } // WriteNative(byte[] buffer, int offset, int count)
    /// <summary>
    /// Returns buffered plaintext first. Otherwise it gathers ciphertext in collected and retries
    /// Decrypt after each addition until it yields plaintext. It copies at most count bytes of that
    /// plaintext to the caller and saves the surplus in unreadData.
    /// </summary>
    private int ReadNative(byte[] buffer, int offset, int count)
    {
        if (unreadData.Length > 0)
        {
            int read = unreadData.Length < count ? unreadData.Length : count;
            System.Buffer.BlockCopy(unreadData.Bytes, 0, buffer, offset, read);
            unreadData = unreadData.Substring(read);
            return read;
        }
        int retval = 0;
        using (System.IO.MemoryStream collected = new System.IO.MemoryStream())
        {
            while (true)
            {
                // Bytes the session holds in ExtraData are used, and then cleared, before any new
                // socket read, so they are decrypted ahead of later input.
                if (nativeTls.HasExtraData == false)
                {
                    // The raw read fills at most 4096 bytes, and ReadRaw throws rather than
                    // returning zero at end of stream.
                    byte[] readBuffer = new byte[4097];
                    int received = ReadRaw(readBuffer, 0, 4096);
                    collected.Write(readBuffer, 0, received);
                } // if (nativeTls.HasExtraData == false)
                else
                {
                    collected.Write(nativeTls.ExtraData, 0, nativeTls.ExtraData.Length);
                    nativeTls.ClearExtraData();
                } // else
                bool remain = false;
                // Decrypt sees the whole accumulated buffer each time; a null result sends the
                // loop back for more input, which is appended to what is already collected.
                byte[] cdata = nativeTls.Decrypt(collected.ToArray(), 0, (int)collected.Length, ref remain);
                if (cdata != null)
                {
                    // Copies at most count bytes, so the caller's buffer is never overrun.
                    int copy = cdata.Length > count ? count : cdata.Length;
                    System.Buffer.BlockCopy(cdata, 0, buffer, offset, copy);
                    if (cdata.Length > count)
                    {
                        unreadData = new ByteString(cdata, copy, cdata.Length - count);
                    }
                    retval = copy;
                    break;
                } // if (cdata != null)
                // When Decrypt reports remain, the collected bytes are dropped, so the next pass
                // holds only new input.
                if (remain == true)
                    collected.SetLength(0);
            } // while (true)
        } // using (System.IO.MemoryStream collected = new System.IO.MemoryStream())
        return retval;
    } // ReadNative(byte[] buffer, int offset, int count)
    /// <summary>
    /// Same as ReadMultiLines; both hand the read size to ReadAvailableLines.
    /// </summary>
    public ByteString[] ReadLines(int bufferSize = 8192)
    {
        return ReadAvailableLines(bufferSize);
    } // ReadLines(int bufferSize = 8192)
    public ByteString[] ReadMultiLines(int bufferSize = 8192)
    {
        return ReadAvailableLines(bufferSize);
    } // ReadMultiLines(int bufferSize = 8192)
    /// <summary>
    /// Returns every complete line already in lineBuffer and reads from the connection only when
    /// there is none. Each read appends up to bufferSize bytes and the split is retried. An
    /// unterminated tail stays buffered; with "A\r\nB\r\nC" it returns "A\r\n" and "B\r\n" and
    /// keeps "C".
    /// </summary>
    public ByteString[] ReadAvailableLines(int bufferSize = 8192)
    {
        int nbytes = 0;
        while (true)
        {
            ByteString[] lines = SplitLines();
            if (lines.Length != 0)
            {
                return lines;
            }
            byte[] data = new byte[bufferSize + 1];
            nbytes = Read(data, 0, bufferSize);
            lineBuffer = ByteString.Concat(lineBuffer, data, 0, nbytes);
        } // while (true)
    } // ReadAvailableLines(int bufferSize = 8192)
    /// <summary>
    /// Walks lineBuffer from one LF to the next, producing lines that include their terminator,
    /// then trims lineBuffer to the unterminated remainder.
    /// </summary>
    private ByteString[] SplitLines()
    {
        int ptr = 0;
        System.Collections.Generic.List<ByteString> lines = new System.Collections.Generic.List<ByteString>();
        int last = 0;
        while ((ptr = lineBuffer.IndexOf((byte)'\n', last)) != -1)
        {
            ptr++;
            lines.Add(lineBuffer.Substring(last, ptr - last));
            last = ptr;
        } // while ((ptr = lineBuffer.IndexOf((byte)'\n', last)) != -1)
        // When no LF was found, last is still 0 and lineBuffer is left as it was.
        if (last < lineBuffer.Length)
        {
            if (last > 0)
            {
                lineBuffer = lineBuffer.Substring(last);
            }
        }
        else
        {
            // Every byte ended in a complete line, so nothing is kept.
            lineBuffer.Clear();
        }
        return lines.ToArray();
    } // SplitLines()
    /// <summary>
    /// Same line as ReadLineData, with the raw bytes passed to the client's server-byte log.
    /// </summary>
    public ByteString ReadLineBin(int bufferSize = 2048)
    {
        ByteString line = ReadLineData(bufferSize);
        client.LogServerBytes(line.GetBuffer());
        return line;
    } // ReadLineBin(int bufferSize = 2048)
    /// <summary>
    /// Returns the first line through its LF (byte 10), including the CR if present, and keeps the
    /// rest buffered; with "+OK\r\n+O" buffered it returns the 5 bytes "+OK\r\n" and leaves "+O".
    /// It reads more only while no LF is buffered.
    /// </summary>
    public ByteString ReadLineData(int bufferSize = 2048)
    {
        int nbytes = 0;
        while (true)
        {
            int len = lineBuffer.IndexOf(10);
            if (len != -1)
            {
                ByteString line = lineBuffer.Substring(0, len + 1);
                lineBuffer = lineBuffer.Substring(len + 1);
                return line;
            } // if (len != -1)
            byte[] data = new byte[bufferSize + 1];
            nbytes = Read(data, 0, bufferSize);
            lineBuffer = ByteString.Concat(lineBuffer, data, 0, nbytes);
        } // while (true)
    } // ReadLineData(int bufferSize = 2048)
    /// <summary>
    /// Fills exactly count bytes, raising a progress event with 0 first and then the running total
    /// after each partial read, for example 0, 4096 and 6000 for a 6000-byte body. It returns
    /// count, because Read throws instead of returning 0 at end of stream.
    /// </summary>
    public int ReadWithBuffer(MailInfo info, byte[] buffer, int offset, int count)
    {
        int dloaded = 0;
        client.RaiseReceivingDataStream(info, dloaded, count);
        int length = count;
        while (length > 0)
        {
            int read = Read(buffer, offset, length);
            length -= read;
            dloaded += read;
            offset += read;
            client.RaiseReceivingDataStream(info, dloaded, count);
        } // while (length > 0)
        return count;
    } // ReadWithBuffer(MailInfo info, byte[] buffer, int offset, int count)
    /// <summary>
    /// Fills exactly count bytes and sends each received segment to the log as a separate copied
    /// array.
    /// </summary>
    public int ReadWithLog(byte[] buffer, int offset, int count)
    {
        for (int length = count; length > 0; )
        {
            int read = Read(buffer, offset, length);
            byte[] seg = new byte[read];
            System.Buffer.BlockCopy(buffer, offset, seg, 0, read);
            client.LogServerBytes(seg);
            length -= read;
            offset += read;
        } // for (int length = count; length > 0; )
        return count;
    } // ReadWithLog(byte[] buffer, int offset, int count)
    /// <summary>
    /// With readAll false, this is a single Read that may return less than count; with true, it
    /// loops until count bytes have arrived.
    /// </summary>
    public int Read(byte[] buffer, int offset, int count, bool readAll)
    {
        if (readAll != true)
            return Read(buffer, offset, count);
        int length = count;
        while (length > 0)
        {
            int read = Read(buffer, offset, length);
            length -= read;
            offset += read;
        } // while (length > 0)
        return count;
    } // Read(byte[] buffer, int offset, int count, bool readAll)
    /// <summary>
    /// Chooses the SchannelSession path or the SslStream path; only the SslStream path returns
    /// early when the connection is already secure.
    /// </summary>
    public void UpgradeToSSL(bool useNative, int protocols)
    {
        if (useNative == true)
        {
            StartNativeTls();
            return;
        }
        StartSslStream(protocols);
    } // UpgradeToSSL(bool useNative, int protocols)
    /// <summary>
    /// The session gets the server host name and this connection. The routing flags are set only
    /// after Handshake returns, so if it throws the connection stays in plain mode.
    /// </summary>
    private void StartNativeTls()
    {
        client.Logger.WriteVerbose("Upgrade to native SSL/TLS connection V2.");
        nativeTls = new SchannelSession();
        nativeTls.Initialize(System.IntPtr.Zero, server.Server, this);
        nativeTls.Handshake();
        useNativeTls = true;
        Secure = true;
    } // StartNativeTls()
    /// <summary>
    /// Does nothing when already secure. The SslStream wraps the current stream, and because
    /// leaveInnerStreamOpen is false, disposing it also disposes the NetworkStream and the socket.
    /// </summary>
    private void StartSslStream(int protocols)
    {
        if (Secure)
        {
            return;
        }
        System.Net.Security.SslStream secStream = new System.Net.Security.SslStream(stream, false, ValidateServerCertificate);
        System.IAsyncResult result = null;
        // 0 and 240 both take the overload that lets the framework choose protocols; any other
        // value is cast to SslProtocols, with certificate revocation checking off.
        if (protocols == 0 || protocols == 240)
        {
            result = secStream.BeginAuthenticateAsClient(server.Server, null, null);
        }
        else
        {
            result = secStream.BeginAuthenticateAsClient(server.Server, null, (System.Security.Authentication.SslProtocols)protocols, false, null, null);
        }
        WaitForCompletion(result);
        // EndAuthenticateAsClient rethrows any handshake failure, so the stream is replaced and
        // Secure set only after a successful handshake.
        secStream.EndAuthenticateAsClient(result);
        stream = secStream;
        // Records the negotiated protocol on the client for later inspection.
        client.LastUsedSslProtocol = secStream.SslProtocol;
        Secure = true;
    } // StartSslStream(int protocols)
    /// <summary>
    /// Accepts the certificate only when the framework found no policy errors; a name mismatch, a
    /// broken chain or a missing certificate makes authentication fail.
    /// </summary>
    private static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
    {
        return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
    } // ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
    /// <summary>
    /// Waits in 100 ms slices. Between slices it throws a SocketException once client.Timeout
    /// seconds have passed since the call began, and calls CheckTerminated so the client can abort
    /// the wait. With a 30 second timeout that allows about 300 slices.
    /// </summary>
    private void WaitForCompletion(System.IAsyncResult result)
    {
        System.DateTime nowTime = System.DateTime.Now;
        while (result.AsyncWaitHandle.WaitOne(100, false) == false)
        {
            if (nowTime.AddSeconds(client.Timeout) < System.DateTime.Now)
            {
                throw new System.Net.Sockets.SocketException(10060);
            }
            client.CheckTerminated();
        } // while (result.AsyncWaitHandle.WaitOne(100, false) == false)
    } // WaitForCompletion(System.IAsyncResult result)
    /// <summary>
    /// Same as Dispose.
    /// </summary>
    public void Close()
    {
        Dispose();
    } // Close()
    /// <summary>
    /// Passes false so finalization touches no managed objects, which may already have been
    /// finalized; it only marks the instance disposed.
    /// </summary>
    ~TcpConnection()
    {
        Dispose(false);
    } // ~TcpConnection()
    public void Dispose()
    {
        Dispose(true);
        System.GC.SuppressFinalize(this);
    } // Dispose()
    /// <summary>
    /// Runs its cleanup once, guarded by disposed. Disposing the stream also closes the socket
    /// through the NetworkStream's ownership, and the native session is released.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (disposed == false)
        {
            if (disposing != false)
            {
                if (stream != null)
                {
                    stream.Dispose();
                    stream = null;
                } // if (stream != null)
                if (client != null)
                {
                    client = null;
                } // if (client != null)
                if (nativeTls != null)
                {
                    nativeTls.Release();
                    nativeTls = null;
                } // if (nativeTls != null)
            } // if (disposing != false)

            disposed = true;
        } // if (disposed == false)
    } // Dispose(bool disposing)
    /// <summary>
    /// Async counterpart of SendData with the same 8192-byte chunks and the same progress events.
    /// </summary>
    public async System.Threading.Tasks.Task SendDataAsync(byte[] buffer, int offset, int count)
    {
        const int bufferSize = 8192;
        int dloaded = 0;
        client.RaiseSendingDataStream(dloaded, count);

        int remaining = count;
        while (remaining > 0)
        {
            int read = remaining > bufferSize ? bufferSize : remaining;

            await WriteAsync(buffer, offset, read);
            remaining -= read;
            offset += read;
            dloaded += read;
            client.RaiseSendingDataStream(dloaded, count);
        } // while (remaining > 0)
    } // SendDataAsync(byte[] buffer, int offset, int count)
    /// <summary>
    /// Async counterpart of Write: plaintext goes through WriteNativeAsync when native TLS is
    /// active.
    /// </summary>
    public async System.Threading.Tasks.Task WriteAsync(byte[] buffer, int offset, int count)
    {
        if (useNativeTls == false)
        {
            await WriteRawAsync(buffer, offset, count);
            return;
        }
        await WriteNativeAsync(buffer, offset, count);
    } // WriteAsync(byte[] buffer, int offset, int count)
    internal async System.Threading.Tasks.Task WriteUnencryptedAsync(byte[] buffer, int offset, int count)
    {
        await WriteRawAsync(buffer, offset, count);
    } // WriteUnencryptedAsync(byte[] buffer, int offset, int count)
    /// <summary>
    /// Awaits the stream write directly, without the WaitForCompletion polling the synchronous path
    /// uses.
    /// </summary>
    private async System.Threading.Tasks.Task WriteRawAsync(byte[] buffer, int offset, int count)
    {
        await stream.WriteAsync(buffer, offset, count);
    } // WriteRawAsync(byte[] buffer, int offset, int count)
    public async System.Threading.Tasks.Task WriteAsync(string command)
    {
        byte[] buf = System.Text.Encoding.UTF8.GetBytes(command);
        await WriteOutputBufferAsync(buf, 0, buf.Length);
    } // WriteAsync(string command)
    public async System.Threading.Tasks.Task WriteOutputBufferAsync(byte[] buffer, int offset, int count)
    {
        await WriteAsync(buffer, offset, count);
        // Logged only after the awaited write completes.
        client.LogClientBytes(buffer);
    } // WriteOutputBufferAsync(byte[] buffer, int offset, int count)
    /// <summary>
    /// Async counterpart of ReadLine with the same '+' check and trimming, using the default
    /// 2048-byte read size.
    /// </summary>
    public async System.Threading.Tasks.Task<string> ReadLineAsync(bool throwOnError)
    {
        string reply = (await ReadLineBinAsync()).ToString();
        if (reply[0] != '+' && throwOnError == true)
        {
            throw new MailServerException("-ERR", reply);
        }
        return reply.Trim();
    } // ReadLineAsync(bool throwOnError)
    public async System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer, int offset, int count)
    {
        int retval = 0;
        if (useNativeTls == true)
        {
            retval = await ReadNativeAsync(buffer, offset, count);
        }
        else
        {
            retval = await ReadRawAsync(buffer, offset, count);
        }
        return retval;
    } // ReadAsync(byte[] buffer, int offset, int count)
    internal async System.Threading.Tasks.Task<int> ReadUnencryptedAsync(byte[] buffer, int offset, int count)
    {
        return await ReadRawAsync(buffer, offset, count);
    } // ReadUnencryptedAsync(byte[] buffer, int offset, int count)
    /// <summary>
    /// Serves unreadData first, like ReadRaw. Otherwise it bounds one stream read by a token that
    /// cancels after timeout seconds. The registered CloseStream closes the stream when the token
    /// fires, so the pending read ends even if the stream ignores the token. A zero-byte read and a
    /// TimeoutException both become SocketExceptions.
    /// </summary>
    private async System.Threading.Tasks.Task<int> ReadRawAsync(byte[] buffer, int offset, int count)
    {
        if (unreadData.Length > 0)
        {
            int read = unreadData.Length < count ? unreadData.Length : count;
            System.Buffer.BlockCopy(unreadData.Bytes, 0, buffer, offset, read);
            unreadData = unreadData.Substring(read);
            return read;
        }

        using (System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource(System.TimeSpan.FromSeconds(timeout)))
        {
            System.Threading.CancellationToken ct = cts.Token;
            ct.Register(CloseStream);

            try
            {
                int nRead = await stream.ReadAsync(buffer, offset, count, cts.Token).ConfigureAwait(false); // do not capture SynchronizationContext
                if (nRead <= 0)
                {
                    throw new System.Net.Sockets.SocketException(10064);
                }
                return nRead;
            }
            catch (System.TimeoutException)
            {
                throw new System.Net.Sockets.SocketException(10060);
            }
        }
    } // ReadRawAsync(byte[] buffer, int offset, int count)
    /// <summary>
    /// Async counterpart of WriteNative: each piece of at most GetMaxMessageSize plaintext bytes is
    /// encrypted and then written.
    /// </summary>
    private async System.Threading.Tasks.Task WriteNativeAsync(byte[] buffer, int offset, int count)
    {
        int partialSize = nativeTls.GetMaxMessageSize();
        int remaining = count;
        while (remaining > 0)
        {
            int size = remaining > partialSize ? partialSize : remaining;
            byte[] encrypted = nativeTls.Encrypt(buffer, offset, size);
            await WriteRawAsync(encrypted, 0, encrypted.Length);
            offset += size;
            remaining -= size;
        } // while (remaining > 0)
    } // WriteNativeAsync(byte[] buffer, int offset, int count)
    /// <summary>
    /// Async counterpart of ReadNative: it drains ExtraData before the socket, retries Decrypt on
    /// the growing buffer, and keeps surplus plaintext in unreadData.
    /// </summary>
    private async System.Threading.Tasks.Task<int> ReadNativeAsync(byte[] buffer, int offset, int count)
    {
        if (unreadData.Length > 0)
        {
            int read = unreadData.Length < count ? unreadData.Length : count;
            System.Buffer.BlockCopy(unreadData.Bytes, 0, buffer, offset, read);
            unreadData = unreadData.Substring(read);
            return read;
        }
        using (System.IO.MemoryStream collected = new System.IO.MemoryStream())
        {
            while (true)
            {
                if (nativeTls.HasExtraData == false)
                {
                    byte[] readBuffer = new byte[4097];
                    int received = await ReadRawAsync(readBuffer, 0, 4096);
                    collected.Write(readBuffer, 0, received);
                } // if (nativeTls.HasExtraData == false)
                else
                {
                    collected.Write(nativeTls.ExtraData, 0, nativeTls.ExtraData.Length);
                    nativeTls.ClearExtraData();
                } // else
                bool remain = false;
                byte[] cdata = nativeTls.Decrypt(collected.ToArray(), 0, (int)collected.Length, ref remain);
                if (cdata != null)
                {
                    int copy = cdata.Length > count ? count : cdata.Length;
                    System.Buffer.BlockCopy(cdata, 0, buffer, offset, copy);
                    if (cdata.Length > count)
                    {
                        unreadData = new ByteString(cdata, copy, cdata.Length - count);
                    }
                    return copy;
                } // if (cdata != null)
                if (remain == true)
                    collected.SetLength(0);
            } // while (true)
        } // using (System.IO.MemoryStream collected = new System.IO.MemoryStream())
    } // ReadNativeAsync(byte[] buffer, int offset, int count)
    public async System.Threading.Tasks.Task<ByteString[]> ReadLinesAsync(int bufferSize = 8192)
    {
        return await ReadAvailableLinesAsync(bufferSize);
    } // ReadLinesAsync(int bufferSize = 8192)
    public async System.Threading.Tasks.Task<ByteString[]> ReadMultiLinesAsync(int bufferSize = 8192)
    {
        return await ReadAvailableLinesAsync(bufferSize);
    } // ReadMultiLinesAsync(int bufferSize = 8192)
    /// <summary>
    /// Async counterpart of ReadAvailableLines, sharing SplitLines and lineBuffer with the
    /// synchronous readers.
    /// </summary>
    public async System.Threading.Tasks.Task<ByteString[]> ReadAvailableLinesAsync(int bufferSize = 8192)
    {
        int nbytes = 0;
        while (true)
        {
            ByteString[] lines = SplitLines();
            if (lines.Length != 0)
            {
                return lines;
            }
            byte[] data = new byte[bufferSize + 1];
            nbytes = await ReadAsync(data, 0, bufferSize);
            lineBuffer = ByteString.Concat(lineBuffer, data, 0, nbytes);
        } // while (true)
    } // ReadAvailableLinesAsync(int bufferSize = 8192)
    /// <summary>
    /// Async counterpart of ReadLineBin; the returned line is logged before it is handed back.
    /// </summary>
    public async System.Threading.Tasks.Task<ByteString> ReadLineBinAsync(int bufferSize = 2048)
    {
        ByteString line = await ReadLineDataAsync(bufferSize);
        client.LogServerBytes(line.GetBuffer());
        return line;
    } // ReadLineBinAsync(int bufferSize = 2048)
    /// <summary>
    /// Async counterpart of ReadLineData: it returns the first LF-terminated line and keeps the
    /// rest in lineBuffer.
    /// </summary>
    public async System.Threading.Tasks.Task<ByteString> ReadLineDataAsync(int bufferSize = 2048)
    {
        int nbytes = 0;
        while (true)
        {
            int len = lineBuffer.IndexOf(10);
            if (len != -1)
            {
                ByteString line = lineBuffer.Substring(0, len + 1);
                lineBuffer = lineBuffer.Substring(len + 1);
                return line;
            } // if (len != -1)
            byte[] data = new byte[bufferSize + 1];
            nbytes = await ReadAsync(data, 0, bufferSize);
            lineBuffer = ByteString.Concat(lineBuffer, data, 0, nbytes);
        } // while (true)
    } // ReadLineDataAsync(int bufferSize = 2048)
    /// <summary>
    /// Async counterpart of ReadWithBuffer, with the same 0-then-running-total progress events.
    /// </summary>
    public async System.Threading.Tasks.Task<int> ReadWithBufferAsync(MailInfo info, byte[] buffer, int offset, int count)
    {
        int dloaded = 0;
        client.RaiseReceivingDataStream(info, dloaded, count);
        int length = count;
        while (length > 0)
        {
            int read = await ReadAsync(buffer, offset, length);

            length -= read;
            dloaded += read;
            offset += read;
            client.RaiseReceivingDataStream(info, dloaded, count);
        } // while (length > 0)
        return count;
    } // ReadWithBufferAsync(MailInfo info, byte[] buffer, int offset, int count)
    /// <summary>
    /// Async counterpart of ReadWithLog: each partial read is copied out and logged.
    /// </summary>
    public async System.Threading.Tasks.Task<int> ReadWithLogAsync(byte[] buffer, int offset, int count)
    {
        int length = count;
        while (length > 0)
        {
            int read = await ReadAsync(buffer, offset, length);
            length -= read;
            byte[] seg = new byte[read];
            System.Buffer.BlockCopy(buffer, offset, seg, 0, read);
            client.LogServerBytes(seg);
            offset += read;
        } // while (length > 0)
        return count;
    } // ReadWithLogAsync(byte[] buffer, int offset, int count)
    /// <summary>
    /// With readAll set, loops until count bytes have arrived and returns the requested count.
    /// </summary>
    public async System.Threading.Tasks.Task<int> ReadAsync(byte[] buffer, int offset, int count, bool readAll)
    {
        if (readAll != true)
            return await ReadAsync(buffer, offset, count);
        int length = count;
        int dloaded = count;
        while (length > 0)
        {
            int read = await ReadAsync(buffer, offset, length);
            length -= read;
            offset += read;
        } // while (length > 0)
        return dloaded;
    } // ReadAsync(byte[] buffer, int offset, int count, bool readAll)
    /// <summary>
    /// The native path runs its handshake synchronously even here.
    /// </summary>
    public async System.Threading.Tasks.Task UpgradeToSSLAsync(bool useNative, int protocols)
    {
        if (useNative == true)
        {
            StartNativeTls();
        }
        else
        {
            await StartSslStreamAsync(protocols);
        }
    } // UpgradeToSSLAsync(bool useNative, int protocols)
    /// <summary>
    /// Async counterpart of StartSslStream. It sets the SslStream timeouts in milliseconds and
    /// races the handshake against a Task.Delay of timeout seconds.
    /// </summary>
    private async System.Threading.Tasks.Task StartSslStreamAsync(int protocols)
    {
        if (Secure)
        {
            return;
        }

        System.Net.Security.SslStream secStream = new System.Net.Security.SslStream(stream, false, ValidateServerCertificate);
        secStream.ReadTimeout = timeout * 1000;
        secStream.WriteTimeout = timeout * 1000;
        System.Threading.Tasks.Task waitTask = System.Threading.Tasks.Task.Delay(timeout * 1000);
        System.Threading.Tasks.Task authTask = null;
        if (protocols == 0 || protocols == 240)
        {
            authTask = secStream.AuthenticateAsClientAsync(server.Server);
        }
        else
        {
            authTask = secStream.AuthenticateAsClientAsync(server.Server, null, (System.Security.Authentication.SslProtocols)protocols, false);
        }

        // ContinueWhenAny yields true when the delay finished first, which is reported as a
        // SocketException.
        if (await System.Threading.Tasks.Task.Factory.ContinueWhenAny(new System.Threading.Tasks.Task[] { authTask, waitTask }, delegate(System.Threading.Tasks.Task k)
        {
            return k == waitTask;
        }))
        {
            throw new System.Net.Sockets.SocketException(10060);
        }

        // Reaching here means the handshake task completed; if it faulted, the first inner
        // exception is rethrown instead of the AggregateException wrapper.
        if (authTask.Exception != null)
        {
            throw authTask.Exception.InnerException;
        }

        // The stream is swapped only after a successful handshake, so later reads and writes go
        // through TLS.
        stream = secStream;
        client.LastUsedSslProtocol = secStream.SslProtocol;
        Secure = true;
    } // StartSslStreamAsync(int protocols)
    /// <summary>
    /// Cancellation callback for ReadRawAsync: it closes whichever stream is current, which makes a
    /// pending read fail instead of waiting.
    /// </summary>
    private void CloseStream()
    {
        stream.Close();
    } // CloseStream()
} // class TcpConnection : System.IDisposable
