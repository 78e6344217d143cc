/*
 * Wraps a connected socket for a mail client and gives it blocking reads and writes with a
 * timeout, line-based reading, progress reporting and an optional switch to an encrypted channel.
 * Every stream operation goes through CheckReadState, which waits in 100 ms slices so that both
 * the client's timeout and its abort check get applied. Incoming bytes are staged in two buffers:
 * m_lineBuffer holds bytes read by the line readers past the last returned line, and m_readBuffer
 * holds bytes that Read hands out before touching the stream. After UpgradeToSSL, traffic goes
 * either through an SslStream that replaces m_clientStream or through NativeSslStream encryption
 * layered over the raw stream.
 */
namespace IxneVexMail
{
    using System;
    using System.Net.Sockets;
    using System.IO;
    
    internal class ITcpClient : IDisposable
    {
        private MailClient m_oClient;
        private Stream m_clientStream;

        private Socket m_oClientSocket;
        private NativeSslStream m_oNativeSsl;
        private bool m_boolNativeSsl;
        private int m_nTimeoutInMS;
        private bool m_boolSecure;
        private MailServer m_server;
        private bool m_disposed;

        /// <summary>
        /// Bytes already received but not yet returned by Read; in native SSL mode these are
        /// decrypted bytes left over from a record larger than the caller asked for.
        /// </summary>
        private ByteBuffer m_readBuffer = new ByteBuffer();
        /// <summary>
        /// Bytes read by ReadLineData or ReadAvailableLines that follow the last line handed out;
        /// every line reader consumes from here before reading the stream.
        /// </summary>
        private ByteBuffer m_lineBuffer = new ByteBuffer();

        private ITcpClient(MailClient oClient, Socket oClientSocket, MailServer server)
        {
            m_oClient = oClient;

            m_oClient.log.AddLog("Create ClientStream.");

            // The stream owns the socket, so disposing it (or any SslStream later wrapped around
            // it) also closes the socket.
            m_clientStream = new NetworkStream(oClientSocket, true);
            m_oClientSocket = oClientSocket;

            m_oClient.log.AddLog("Set stream timeout");

            // Timeout is in seconds, as CheckReadState also treats it, so it is scaled to the
            // milliseconds the stream expects.
            m_clientStream.WriteTimeout = oClient.Timeout * 1000;
            m_clientStream.ReadTimeout = oClient.Timeout*1000;
            m_nTimeoutInMS = oClient.Timeout;

            m_server = server;
        }

        public bool Secure
        {
            get { return m_boolSecure; }
            private set { m_boolSecure = value; }
        }

        public static ITcpClient CreateInstance(MailClient oClient, Socket oClientSocket, MailServer server)
        {
            return new ITcpClient(oClient, oClientSocket, server);
        }

        /// <summary>
        /// Data counts as available if either buffer or the native SSL layer still holds bytes,
        /// because those can be returned without the socket becoming readable.
        /// </summary>
        public bool PollData()
        {
            if (m_readBuffer.m_nDataCount > 0 || m_lineBuffer.m_nDataCount > 0 || (m_boolNativeSsl && m_oNativeSsl.HasExtraData))
            {
                return true;
            }

            // Poll takes microseconds, so this waits at most 0.1 ms; an error state on the socket
            // is then reported as a reset connection instead of "no data".
            if (m_oClientSocket.Poll(100, SelectMode.SelectRead))
            {
                return true;
            }
            else if (m_oClientSocket.Poll(0, SelectMode.SelectError))
            {
                throw new System.Net.Sockets.SocketException((int)SocketError.ConnectionReset);
            }
            else
            {
                return false;
            }
        }

        public MailServer ServerInfo
        {
            get
            {
                return m_server;
            }
        }

        public Stream ClientStream
        {
            get
            {
                return m_clientStream;
            }
        }

        /// <summary>
        /// Sends in 8192-byte blocks and reports progress before the first block and after each
        /// one; for 20000 bytes the reports are 0, 8192, 16384 and 20000 of 20000.
        /// </summary>
        public void SendData(byte[] buffer, int offset, int count)
        {
            int nLeft = count;
            int nBlockSize = 8192;
            int nSent = 0;
            m_oClient.AppendProcess(nSent, count);
            while (nLeft > 0)
            {
                int nBlock = (nLeft > nBlockSize) ? nBlockSize : nLeft;
                Write(buffer, offset, nBlock);
                nLeft -= nBlock;
                offset += nBlock;
                nSent += nBlock;
                m_oClient.AppendProcess(nSent, count);
            }
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (m_boolNativeSsl)
            {
                WriteNative(buffer, offset, count);
            }
            else
            {
                CoreWrite(buffer, offset, count);
            }
        }

        /// <summary>
        /// Writes straight to the current stream and skips native encryption even when it is on.
        /// </summary>
        internal void WriteRaw(byte[] buffer, int offset, int count)
        {
            CoreWrite(buffer, offset, count);
        }

        /// <summary>
        /// Begin/End is used in place of a plain Write so that CheckReadState can enforce the
        /// timeout and the abort check while the write is pending.
        /// </summary>
        private void CoreWrite(byte[] buffer, int offset, int count)
        {
            System.IAsyncResult ar = m_clientStream.BeginWrite(buffer, offset, count, null, null);
            CheckReadState(ar);
            m_clientStream.EndWrite(ar);
        }
        
        public void Write(string str)
        {
            byte[] arSend = System.Text.Encoding.UTF8.GetBytes(str);

            WriteOutputBuffer(arSend, 0, arSend.Length);
        }

        /// <summary>
        /// The exact bytes sent are also passed to the client's log event.
        /// </summary>
        public void WriteOutputBuffer(byte[] buffer, int offset, int count)
        {
            Write(buffer, offset, count);
            m_oClient.onLogEvent(buffer);
        }

        /// <summary>
        /// A reply whose first character is not '+' is treated as a server error when checking is
        /// requested; the returned text has the line ending trimmed.
        /// </summary>
        public string ReadLine(bool bCheckLegalResponse)
        {
            string strResult = ReadLineBin(2048).ToString();

            if (bCheckLegalResponse == true && (strResult[0] != '+'))
            {
                throw new MailServerException("-ERR", strResult);
            }
            return strResult.Trim();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            if (m_boolNativeSsl)
            {
                return ReadNative(buffer, offset, count);
            }
            else
            {
                return CoreRead(buffer, offset, count);
            }
        }

        /// <summary>
        /// Merges unread line-buffered bytes with m_readBuffer, passing the line bytes first, so
        /// the next Read returns them before new stream data.
        /// </summary>
        public void ClearInputBuffer()
        {
            if (m_lineBuffer.m_nDataCount == 0) return;
            m_readBuffer = ByteBuffer.Concat(m_lineBuffer, m_readBuffer);
            m_lineBuffer.FreeData();
        }

        internal int ReadRaw(byte[] buffer, int offset, int count)
        {
            return CoreRead(buffer, offset, count);
        }

        /// <summary>
        /// Bytes still held in m_readBuffer are returned first, and no stream read happens while
        /// any remain, so one call can return fewer bytes than requested.
        /// </summary>
        private int CoreRead(byte[] buffer, int offset, int count)
        {
            if (m_readBuffer.m_nDataCount > 0)
            {
                int nRealRead = (m_readBuffer.m_nDataCount < count) ? m_readBuffer.m_nDataCount : count;
                System.Buffer.BlockCopy(m_readBuffer.m_buffer, 0, buffer, offset, nRealRead);
                m_readBuffer = m_readBuffer.LeftShift(nRealRead);
                return nRealRead;
            }
            System.IAsyncResult ar = m_clientStream.BeginRead(buffer, offset, count, null, null);
            CheckReadState(ar);
            int nRead = m_clientStream.EndRead(ar);
            // Turning a zero-byte read into an exception is what stops the blocking loops below
            // from spinning forever once the peer has closed.
            if (nRead <= 0) throw new System.Net.Sockets.SocketException(10064); // remote host down
            return nRead;
        }

        /// <summary>
        /// In blocking mode it loops until exactly count bytes are in place; for example, a request
        /// for 100 bytes served as 60 and then 40 returns 100.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count, bool bBlock)
        {
            if (bBlock == false)
            {
                return Read(buffer, offset, count);
            }
            else
            {
                int nLeft = count;
                while (nLeft > 0)
                {
                    int nRead = Read(buffer, offset, nLeft);
                    nLeft -= nRead;
                    offset += nRead;
                }
                return count;
            }
        }

        public void UpgradeToSSL(bool bNativeSsl, int sslProtocol)
        {
            if (bNativeSsl)
            {
                UpgradeToNativeSSL();
                return;
            }

            UpgradeToTLS(sslProtocol);
        }

        /// <summary>
        /// Accepts the server certificate only if there is no policy error at all.
        /// </summary>
        private static bool ValidateServerCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

        private void UpgradeToTLS(int sslProtocol)
        {
            // A second upgrade is ignored once the connection is secure.
            if (Secure == true) return;

            // Passing false means the SslStream owns the NetworkStream underneath it, so disposing
            // it closes the socket too.
            System.Net.Security.SslStream sslStream = new System.Net.Security.SslStream(m_clientStream, false, new System.Net.Security.RemoteCertificateValidationCallback(ValidateServerCertificate), null);

            System.IAsyncResult ar = null;
            // With None or Default the platform chooses the protocol; any other value is cast to
            // SslProtocols and used with revocation checking turned off.
            if (sslProtocol == (int)System.Security.Authentication.SslProtocols.None || sslProtocol == (int)System.Security.Authentication.SslProtocols.Default)
            {
                ar = sslStream.BeginAuthenticateAsClient(this.ServerInfo.Server, null, null);
            }
            else
            {
                ar = sslStream.BeginAuthenticateAsClient(this.ServerInfo.Server, null, (System.Security.Authentication.SslProtocols)sslProtocol, false, null, null);
            }
            CheckReadState(ar);

            sslStream.EndAuthenticateAsClient(ar);
            
            // From here on CoreRead and CoreWrite go through TLS, because both use m_clientStream.
            m_clientStream = sslStream;
            m_oClient.LastUsedSslProtocol = sslStream.SslProtocol;
            this.Secure = true;
        }

        /// <summary>
        /// Plaintext is split into the size NativeSslStream reports, and each block is encrypted
        /// and written on its own, so one call may produce several records on the wire.
        /// </summary>
        private void WriteNative(byte[] buffer, int offset, int count)
        {
            int nBlockSize = m_oNativeSsl.GetBlockSize();
            int nLeft = count;
            while (nLeft > 0)
            {
                int nBlock = (nLeft > nBlockSize) ? nBlockSize : nLeft;
                byte[] arEncrypted = m_oNativeSsl.Encrypt(buffer, offset, nBlock);
                CoreWrite(arEncrypted, 0, arEncrypted.Length);
                offset += nBlock;
                nLeft -= nBlock;
            }
        }

        /// <summary>
        /// Waits in 100 ms slices and throws once more than Timeout seconds have passed since the
        /// call began; between slices the client's abort check gets to run.
        /// </summary>
        private void CheckReadState(System.IAsyncResult ar)
        {
            System.DateTime begin = System.DateTime.Now;
            while (true)
            {
                if (ar.AsyncWaitHandle.WaitOne(100, false))
                {
                    break;
                }

                if (begin.AddSeconds(m_oClient.Timeout) < System.DateTime.Now)
                {
                    throw new System.Net.Sockets.SocketException(10060); //connection timeout
                }

                m_oClient.CheckCmdAbort();
            }
        }

        /// <summary>
        /// Leftover decrypted bytes are handed out first, in the same way CoreRead serves
        /// m_readBuffer.
        /// </summary>
        private int ReadNative(byte[] buffer, int offset, int count)
        {
            if (m_readBuffer.m_nDataCount > 0)
            {
                int nRealRead = (m_readBuffer.m_nDataCount < count) ? m_readBuffer.m_nDataCount : count;
                System.Buffer.BlockCopy(m_readBuffer.m_buffer, 0, buffer, offset, nRealRead);
                m_readBuffer = m_readBuffer.LeftShift(nRealRead);
                return nRealRead;
            }

            using (MemoryStream ms = new MemoryStream())
            {
                while (true)
                {
                    // Bytes left over by the last decryption are used before any new bytes are
                    // read, because they may already hold a complete record.
                    if (m_oNativeSsl.HasExtraData)
                    {
                        ms.Write(m_oNativeSsl.ExtraData, 0, m_oNativeSsl.ExtraData.Length);
                        m_oNativeSsl.ClearExtraData();
                    }
                    else
                    {
                        byte[] arReceived = new byte[4097];
                        int nRead = CoreRead(arReceived, 0, 4096);
                        ms.Write(arReceived, 0, nRead);
                    }

                    bool bClear = false;
                    // Decrypt is given everything gathered so far; a null result means no full
                    // record has arrived yet, so the loop reads more and tries again.
                    byte[] arDecrypted = m_oNativeSsl.Decrypt(ms.ToArray(), 0, (int)ms.Length, ref bClear);
                    if (arDecrypted != null)
                    {
                        int nRealRead = (arDecrypted.Length > count) ? count : arDecrypted.Length;
                        System.Buffer.BlockCopy(arDecrypted, 0, buffer, offset, nRealRead);
                        // If the record holds more than was asked for, the rest is kept; for
                        // example, 5000 decrypted bytes against count 4096 copy 4096 out and keep
                        // 904 in m_readBuffer.
                        if (arDecrypted.Length > count)
                        {
                            m_readBuffer = new ByteBuffer(arDecrypted, nRealRead, arDecrypted.Length - count);
                        }
                        return nRealRead;
                    }

                    // When the SSL layer signals it, the gathered bytes are discarded so that the
                    // next attempt starts fresh.
                    if (bClear)
                    {
                        ms.SetLength(0);
                    }
                }
            }
        }

        public ByteBuffer[] ReadLines(int nBuffer = 8192)
        {
            return ReadAvailableLines(nBuffer);
        }

        public ByteBuffer[] ReadMultiLines(int nBuffer = 8192)
        {
            return ReadAvailableLines(nBuffer);
        }

        /// <summary>
        /// Blocks until at least one complete LF-terminated line is buffered, then returns every
        /// complete line at once; a partial last line stays buffered for the next call.
        /// </summary>
        public ByteBuffer[] ReadAvailableLines(int nBuffer = 8192)
        {
            while (true)
            {
                ByteBuffer[] lines = SplitLines();
                if (lines.Length != 0)
                {
                    return lines;
                }

                byte[] arBuffer = new byte[nBuffer + 1];
                int nRead = Read(arBuffer, 0, nBuffer);
                // Only nRead bytes are appended, so the one spare byte in arBuffer is never used.
                m_lineBuffer = ByteBuffer.Append(m_lineBuffer, arBuffer, 0, nRead);
            }
        }

        /// <summary>
        /// Each returned line keeps its LF (and any CR before it); for example, "A\r\nB\r\nC"
        /// yields "A\r\n" and "B\r\n" and leaves "C" in m_lineBuffer.
        /// </summary>
        private ByteBuffer[] SplitLines()
        {
            System.Collections.Generic.List<ByteBuffer> lines = new System.Collections.Generic.List<ByteBuffer>();
            int nStart = 0;
            int nLFPos;
            while ((nLFPos = m_lineBuffer.GetIndexOf(0x0A, nStart)) != -1)
            {
                nLFPos++;
                lines.Add(m_lineBuffer.SubBuffer(nStart, nLFPos - nStart));
                nStart = nLFPos;
            }

            // If everything was split off, the buffer is emptied; otherwise the partial line is
            // shifted down to the start.
            if (nStart >= m_lineBuffer.m_nDataCount)
            {
                m_lineBuffer.FreeData();
            }
            else if (nStart > 0)
            {
                m_lineBuffer = m_lineBuffer.LeftShift(nStart);
            }

            return lines.ToArray();
        }

        /// <summary>
        /// Reads exactly nToCount bytes into the caller's buffer and reports receive progress for
        /// oInfo before the first read and after each one.
        /// </summary>
        public int ReadWithBuffer(IxneVexMail.MailInfo oInfo, byte[] stToBuffer, int nToOffset, int nToCount)
        {
            int nTotalRead = 0;
            int nReadLeft = nToCount;
            m_oClient.AppendReceiveProcess(oInfo, nTotalRead, nToCount);
            while (nReadLeft > 0)
            {
                int nRead = Read(stToBuffer, nToOffset, nReadLeft);
                nTotalRead += nRead;
                nToOffset += nRead;
                nReadLeft -= nRead;
                m_oClient.AppendReceiveProcess(oInfo, nTotalRead, nToCount);
            }
            return nToCount;
        }
        
        /// <summary>
        /// Like the blocking Read, but every chunk that arrives is copied out and passed to the
        /// client's output log as it comes in.
        /// </summary>
        public int ReadWithLog(byte[] buffer, int offset, int count)
        {
            int nLeft = count;
            while (nLeft > 0)
            {
                int nRead = Read(buffer, offset, nLeft);
                byte[] arReceived = new byte[nRead];
                System.Buffer.BlockCopy(buffer, offset, arReceived, 0, nRead);
                m_oClient.AppendOutput(arReceived);
                nLeft -= nRead;
                offset += nRead;
            }

            return count;
        }

        /// <summary>
        /// m_boolNativeSsl is set only after Handshake returns, so until then Read and Write on
        /// this instance still go straight to the stream; unlike UpgradeToTLS, there is no check
        /// for an already secure connection.
        /// </summary>
        private void UpgradeToNativeSSL()
        {
            m_oClient.log.AddLog("Upgrade to native SSL/TLS connection V2.");
            m_oNativeSsl = new NativeSslStream();
            m_oNativeSsl.Init(System.IntPtr.Zero, this.ServerInfo.Server, this);
            m_oNativeSsl.Handshake();
            m_boolNativeSsl = true;
            this.Secure = true;
        }

		/// <summary>
		/// Tracks processed bytes against a total and reports both to the client; if processed
		/// bytes pass the total, the total is raised to match, so the reported progress never goes
		/// above 100%.
		/// </summary>
		private class ProgressCounter
		{
			private int m_nProcessedBytesNum;
			private int m_nTotalBytesNum;
			private IxneVexMail.MailClient m_client;
			public ProgressCounter(MailClient client, int nTotalBytesNum)
			{
				m_nTotalBytesNum = nTotalBytesNum;
				m_client = client;
                m_client.AppendProcess(0, nTotalBytesNum);
            }
			
			public void AddProcessBytes(byte[] buffer, int offset, int count)
			{
				m_nProcessedBytesNum += count;
				if (m_nProcessedBytesNum > m_nTotalBytesNum)
				{
					m_nTotalBytesNum = m_nProcessedBytesNum;
				}
                m_client.AppendProcess(m_nProcessedBytesNum, m_nTotalBytesNum);
			}
            
			/// <summary>
			/// Raises the total without sending a progress report; the new total shows up with the
			/// next AddProcessBytes.
			/// </summary>
			public void AddTotalBytes(int nLenght)
			{
				m_nTotalBytesNum +=nLenght;
			}
			
			public void FreeClient()
			{
				m_client = null;
			}
		}

        /// <summary>
        /// Same as ReadLineData, but the raw line, including its line ending, is also passed to the
        /// client's output log.
        /// </summary>
        public ByteBuffer ReadLineBin(int nBuffer = 2048)
        {
            ByteBuffer line = ReadLineData(nBuffer);
            m_oClient.AppendOutput(line.GetData());
            return line;
        }

        /// <summary>
        /// Returns only the first LF-terminated line and leaves any bytes after it in m_lineBuffer,
        /// reading nBuffer-byte chunks from the stream until an LF shows up.
        /// </summary>
        public ByteBuffer ReadLineData(int nBuffer = 2048)
        {
            while (true)
            {
                int nLFPos = m_lineBuffer.FindByte(0x0A);
                if (nLFPos != -1)
                {
                    ByteBuffer line = m_lineBuffer.SubBuffer(0, nLFPos + 1);
                    m_lineBuffer = m_lineBuffer.LeftShift(nLFPos + 1);
                    return line;
                }

                byte[] arBuffer = new byte[nBuffer + 1];
                int nRead = Read(arBuffer, 0, nBuffer);
                m_lineBuffer = ByteBuffer.Append(m_lineBuffer, arBuffer, 0, nRead);
            }
        }

        public void Close()
        {
            Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        ~ITcpClient()
        {
            Dispose(false);
        }

        /// <summary>
        /// Resources are released only when disposing is true; the finalizer path only marks the
        /// object as disposed. Disposing the stream also closes the socket, as set up in the
        /// constructor and in UpgradeToTLS.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_disposed == false)
            {
                if (disposing)
                {
                    // Dispose managed resources.
                    if (m_clientStream != null)
                    {
                        m_clientStream.Dispose();
                        m_clientStream = null;
                    }

                    if (m_oClient != null)
                    {
                        m_oClient = null;
                    }

                    if (m_oNativeSsl != null)
                    {
                        m_oNativeSsl.Free();
                        m_oNativeSsl = null;
                    }
                }
                // Note disposing has been done.
                m_disposed = true;
            }
        }
    }
}
