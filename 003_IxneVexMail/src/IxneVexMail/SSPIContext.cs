/*
 * Runs the client side of a TLS session over a TransportStream using Windows Schannel through the
 * SSPI calls wrapped by SecurityUnsafe. StartSSPI acquires outbound credentials and stores the
 * stream and target name. ContinueSSPI then sends the first handshake token and loops in
 * ReadChallengeMessage until the handshake completes. QueryStreamSizes must run before Encrypt,
 * because Encrypt sizes its buffers from the stored stream sizes. Decrypt unwraps received records
 * and can re-enter the handshake loop when the peer renegotiates. Bytes received past the end of a
 * handshake or record are kept in m_ChallengeContent, which IsChallenged and ChallengeContext
 * expose to the caller.
 */
using System;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace IxneVexMail
{
    internal sealed class SSPIContext
    {    
		public bool IsAuthenticated
		{
			get { return m_IsAuthenticated; }
            private set { m_IsAuthenticated = value; }
		}

		/// <summary>
		/// True while bytes received past the last handshake message or record are waiting to be
		/// used.
		/// </summary>
		public bool IsChallenged
		{
			get { return (m_ChallengeContent.Length > 0); }
		}

        public byte [] ChallengeContext
        {
            get { return m_ChallengeContent.Content; }
        }
        
       /// <summary>
       /// Drops any leftover bytes so that IsChallenged reports false again.
       /// </summary>
       public void DisposeContext()
        {
            m_ChallengeContent.Reset();
        }

        /// <summary>
        /// Joins two arrays. If either one is null or empty, the other array is returned as the
        /// same reference, not a copy, and null comes back only when both are null.
        /// </summary>
        public static byte[] Combine(byte[] first, byte[] second)
        {
            if (first == null && second == null)
            {
                return null;
            }

            if (first == null || first.Length == 0)
            {
                return second;
            }

            if (second == null || second.Length == 0)
            {
                return first;
            }

            byte[] result = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, result, 0, first.Length);
            Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
            return result;
        }
        
        /// <summary>
        /// Drives InitializeSecurityContext until the handshake finishes or fails. Each incoming
        /// token is staged in buf, and each token SSPI produces is written to m_Stream. extraData
        /// holds handshake bytes already read, such as those left over from Decrypt during
        /// renegotiation.
        /// </summary>
        private void ReadChallengeMessage(byte[] extraData)
        {
            // One extra byte is allocated past BUFFER_SIZE, but reads are capped at BUFFER_SIZE
            // bytes.
            const int BUFFER_SIZE = 128 << 10;  // 128K max size
            byte[] buf = new byte[BUFFER_SIZE + 1];
            IntPtr hOut = IntPtr.Zero;
            IntPtr hInDesc = IntPtr.Zero;
            IntPtr hInBuf = IntPtr.Zero;
            
            try
            {

                int nSize = 0;
                int rc = (int)SecurityUnsafe.SEC_I_CONTINUE_NEEDED;

                if (extraData != null && extraData.Length > 0)
                {
                    Buffer.BlockCopy(extraData, 0, buf, 0, extraData.Length);
                    nSize = extraData.Length;
                }

                while (rc == (int)SecurityUnsafe.SEC_I_CONTINUE_NEEDED ||
                    rc == (int)SecurityUnsafe.SEC_E_INCOMPLETE_MESSAGE ||
                    rc == (int)SecurityUnsafe.SEC_I_INCOMPLETE_CREDENTIALS)
                {
                    // New bytes are read only when nothing is buffered or SSPI reports that the
                    // buffered message is incomplete. Incomplete reads append after nSize, so a
                    // record split across reads is rebuilt in place.
                    if (nSize == 0 || rc == (int)SecurityUnsafe.SEC_E_INCOMPLETE_MESSAGE)
                    {
                        int nRead = m_Stream.Read(buf, nSize, BUFFER_SIZE - nSize);
                        // End of stream during the handshake is reported as an incomplete message.
                        if (nRead <= 0)
                        {
                            throw new System.ComponentModel.Win32Exception((int)SecurityUnsafe.SEC_E_INCOMPLETE_MESSAGE);
                        }

                        nSize += nRead;
                    }

                    if (hInBuf != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(hInBuf);
                        hInBuf = IntPtr.Zero;
                    }

                    // The unmanaged copies and descriptors from the previous pass are released
                    // before new ones are built for this call.
                    hInBuf = Marshal.AllocHGlobal(nSize);
                    Marshal.Copy(buf, 0, hInBuf, nSize);

                    if (hInDesc != IntPtr.Zero)
                    {
                        SecBufferList.Free(ref hInDesc);
                    }

                    if (hOut != IntPtr.Zero)
                    {
                        SecBufferList.Free(ref hOut);
                    }

                    // The second, empty input buffer is the slot where SSPI reports
                    // SECBUFFER_EXTRA, meaning unconsumed bytes at the end of the input.
                    SecBufferList inList = new SecBufferList();
                    inList.Add(new SecurityUnsafe.SecBuffer() { cbBuffer = (uint)nSize, BufferType = SecurityUnsafe.SECBUFFER_TOKEN, pvBuffer = hInBuf });
                    inList.Add(new SecurityUnsafe.SecBuffer() { cbBuffer = 0, BufferType = SecurityUnsafe.SECBUFFER_EMPTY, pvBuffer = IntPtr.Zero });
                    hInDesc = inList.Allocate(SecurityUnsafe.SECBUFFER_VERSION);

                    // ISC_REQ_ALLOCATE_MEMORY makes SSPI allocate the output token, which is why
                    // the token is later released with FreeContextBuffer.
                    uint contextFlags = SecurityUnsafe.ISC_REQ_SEQUENCE_DETECT | SecurityUnsafe.ISC_REQ_REPLAY_DETECT |
                        SecurityUnsafe.ISC_REQ_CONFIDENTIALITY | SecurityUnsafe.ISC_RET_EXTENDED_ERROR |
                        SecurityUnsafe.ISC_REQ_ALLOCATE_MEMORY | SecurityUnsafe.ISC_REQ_STREAM;

                    SecBufferList outList = new SecBufferList();
                    outList.Add(new SecurityUnsafe.SecBuffer() { cbBuffer = 0, BufferType = SecurityUnsafe.SECBUFFER_TOKEN, pvBuffer = IntPtr.Zero });
                    hOut = outList.Allocate(SecurityUnsafe.SECBUFFER_VERSION);

                    uint contextAttributes = 0;
                    // The same m_ctxt is passed as both the existing and the new context, so the
                    // handle created in CreateInitialToken is updated in place. The target name is
                    // passed only on the first call.
                    rc = SecurityUnsafe.InitializeSecurityContext(ref m_Creds, ref m_ctxt, IntPtr.Zero, contextFlags, 0,
                             SecurityUnsafe.SECURITY_NATIVE_DREP, hInDesc, 0, ref m_ctxt, hOut, ref contextAttributes, phCredential);

                    // On failure with ISC_RET_EXTENDED_ERROR set, SSPI may still produce an output
                    // token such as an alert, and that token is sent to the peer before the
                    // exception below is raised.
                    if (rc == (int)SecurityUnsafe.SEC_E_OK ||
                        rc == (int)SecurityUnsafe.SEC_I_CONTINUE_NEEDED ||
                        (rc < 0 && (contextAttributes & SecurityUnsafe.ISC_RET_EXTENDED_ERROR) != 0))
                    {
                        SecurityUnsafe.SecBuffer[] outBuf = SecBufferList.GetBuffers(hOut);
                        if (outBuf.Length > 0 && outBuf[0].pvBuffer != IntPtr.Zero && outBuf[0].cbBuffer > 0)
                        {
                            byte[] token = new byte[outBuf[0].cbBuffer];
                            Marshal.Copy(outBuf[0].pvBuffer, token, 0, token.Length);
                            SecurityUnsafe.FreeContextBuffer(outBuf[0].pvBuffer);
                            m_Stream.Write(token, 0, token.Length);
                        }
                    }

                    // nSize is kept, so the next pass reads more bytes onto the end of the partial
                    // message.
                    if (rc == (int)SecurityUnsafe.SEC_E_INCOMPLETE_MESSAGE)
                    {
                        continue;
                    }

                    if (rc == (int)SecurityUnsafe.SEC_E_OK)
                    {
                        IsAuthenticated = true;
                        SecurityUnsafe.SecBuffer[] resultBuf = SecBufferList.GetBuffers(hInDesc);
                        // Bytes after the final handshake message already belong to the encrypted
                        // stream. They sit at the tail of buf, so with nSize 1000 and cbBuffer
                        // 200, bytes 800 to 999 are copied out and saved.
                        if (resultBuf.Length > 1 && resultBuf[1].BufferType == SecurityUnsafe.SECBUFFER_EXTRA && resultBuf[1].cbBuffer > 0)
                        {
                            // Set next blob
                            SecurityUnsafe.SecBuffer sec = resultBuf[1];
                            byte[] bNextBlob = new byte[sec.cbBuffer];

                            Buffer.BlockCopy(buf, (int)(nSize - sec.cbBuffer), bNextBlob, 0, bNextBlob.Length);

                            m_ChallengeContent = (ByteBuffer)bNextBlob;
                            return;
                        }

                        m_ChallengeContent.Reset();
                        return;
                    }

                    if (rc < 0)
                    {
                        throw new System.ComponentModel.Win32Exception(rc);
                    }

                    // Retries with the same buffered input and does not read, because nSize is
                    // still non-zero.
                    if (rc == (int)SecurityUnsafe.SEC_I_INCOMPLETE_CREDENTIALS)
                    {
                        rc = (int)SecurityUnsafe.SEC_I_CONTINUE_NEEDED;
                        continue;
                    }

                    m_ChallengeContent.Reset();
                    // On CONTINUE_NEEDED, leftover bytes are moved to the front of buf so the next
                    // pass handles them without reading. For example, nSize 1000 with 200 extra
                    // bytes becomes nSize 200. With no leftover bytes, nSize 0 forces a fresh
                    // read.
                    SecurityUnsafe.SecBuffer[] extraBuf = SecBufferList.GetBuffers(hInDesc);
                    if (extraBuf.Length > 1 && extraBuf[1].BufferType == SecurityUnsafe.SECBUFFER_EXTRA && extraBuf[1].cbBuffer > 0)
                    {
                        SecurityUnsafe.SecBuffer sec = extraBuf[1];
                        byte[] extra = new byte[sec.cbBuffer];
                        Buffer.BlockCopy(buf, (int)(nSize - sec.cbBuffer), extra, 0, extra.Length);
                        nSize = extra.Length;
                        Buffer.BlockCopy(extra, 0, buf, 0, nSize);
                    }
                    else
                    {
                        nSize = 0;
                    }
                }
            }
            finally
            {
                // These frees run whether the loop returns normally or throws, including the throw
                // on a failed read.
                if (hInBuf != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hInBuf);
                }

                if (hInDesc != IntPtr.Zero)
                {
                    SecBufferList.Free(ref hInDesc);
                }

                if (hOut != IntPtr.Zero)
                    SecBufferList.Free(ref hOut);

            }
        }

        /// <summary>
        /// Sets up outbound Schannel credentials. certContext may be IntPtr.Zero, in which case no
        /// client certificate is supplied. This must be called before ContinueSSPI.
        /// </summary>
        public void StartSSPI(IntPtr certContext, string targetName, TransportStream stream)
        {
            SecurityUnsafe.SCHANNEL_CRED schannelCred;
            SecurityUnsafe.SCH_CREDENTIALS schCredentials;
            int status;

            m_Stream = stream;
            m_szTargetName = targetName;
            // phCredential stays allocated until Close, even if credential acquisition below
            // throws.
            phCredential = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SecurityUnsafe.TimeStamp)) * 2);
            m_CredsAcquired = false;
            m_ContextCreated = false;
            schannelCred = default(SecurityUnsafe.SCHANNEL_CRED);

            if (certContext != IntPtr.Zero)
            {
                schannelCred.cCreds = 1;
                // paCred is a one-element array holding the certificate context pointer, and both
                // credential structures share it.
                schannelCred.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
                Marshal.WriteIntPtr(schannelCred.paCred, certContext);
            }

            schannelCred.dwVersion = SecurityUnsafe.SCHANNEL_CRED_VERSION;
            // Zero protocols and algorithms leave the choice to the system defaults.
            // SCH_CRED_NO_DEFAULT_CREDS keeps Schannel from picking a client certificate by
            // itself.
            schannelCred.grbitEnabledProtocols = 0;
            schannelCred.cSupportedAlgs = 0;
            schannelCred.palgSupportedAlgs = IntPtr.Zero;
            schannelCred.dwFlags = SecurityUnsafe.SCH_CRED_NO_DEFAULT_CREDS;

            schCredentials = default(SecurityUnsafe.SCH_CREDENTIALS);
            schCredentials.dwVersion = SecurityUnsafe.SCH_CREDENTIALS_VERSION;
            schCredentials.dwFlags = SecurityUnsafe.SCH_CRED_NO_DEFAULT_CREDS;
            if (certContext != IntPtr.Zero)
            {
                schCredentials.cCreds = 1;
                schCredentials.paCred = schannelCred.paCred;
            }

            // Try the newer credential structure first, then fall back to the legacy one
            status = SecurityUnsafe.AcquireCredentialsHandle(null, SecurityUnsafe.UNISP_NAME, SecurityUnsafe.SECPKG_CRED_OUTBOUND,
                IntPtr.Zero, ref schCredentials, IntPtr.Zero, IntPtr.Zero, ref m_Creds, phCredential);

            if (status != (int)SecurityUnsafe.SEC_E_OK)
            {
                status = SecurityUnsafe.AcquireCredentialsHandle(null, SecurityUnsafe.UNISP_NAME, SecurityUnsafe.SECPKG_CRED_OUTBOUND,
                    IntPtr.Zero, ref schannelCred, IntPtr.Zero, IntPtr.Zero, ref m_Creds, phCredential);
            }

            // The certificate array is freed after both attempts and before the status check, so
            // it is also released when acquisition fails.
            if (certContext != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(schannelCred.paCred);
            }

            if (status != (int)SecurityUnsafe.SEC_E_OK)
            {
                throw new System.ComponentModel.Win32Exception(status);
            }

            // The flag is set only on success, so Close frees the credentials handle only if one
            // exists.
            m_CredsAcquired = true;
        }

        /// <summary>
        /// Sends the initial ClientHello token and then blocks in the handshake loop until it ends
        /// or throws.
        /// </summary>
        public void ContinueSSPI()
        {
            byte[] token = CreateInitialToken();
            m_Stream.Write(token, 0, token.Length);
            ReadChallengeMessage(null);
        }

        /// <summary>
        /// Makes the first InitializeSecurityContext call, with no input and no existing context,
        /// to create m_ctxt and the first outgoing token.
        /// </summary>
        private byte[] CreateInitialToken()
        {
            uint contextFlags;
            uint contextAttributes;
            int rc;
            IntPtr hOutPut = IntPtr.Zero;

            try
            {
                SecBufferList outList = new SecBufferList();
                SecurityUnsafe.SecBuffer outBuffer = new SecurityUnsafe.SecBuffer() { cbBuffer = 0, BufferType = SecurityUnsafe.SECBUFFER_TOKEN, pvBuffer = IntPtr.Zero };
                outList.Add(outBuffer);
                hOutPut = outList.Allocate(SecurityUnsafe.SECBUFFER_VERSION);

                contextFlags = SecurityUnsafe.ISC_REQ_SEQUENCE_DETECT | SecurityUnsafe.ISC_REQ_REPLAY_DETECT |
                    SecurityUnsafe.ISC_REQ_CONFIDENTIALITY | SecurityUnsafe.ISC_RET_EXTENDED_ERROR |
                    SecurityUnsafe.ISC_REQ_ALLOCATE_MEMORY | SecurityUnsafe.ISC_REQ_STREAM;
                contextAttributes = 0;

                rc = SecurityUnsafe.InitializeSecurityContext(ref m_Creds, IntPtr.Zero, m_szTargetName, contextFlags, 0,
                    SecurityUnsafe.SECURITY_NATIVE_DREP, IntPtr.Zero, 0, ref m_ctxt, hOutPut, ref contextAttributes, phCredential);

                // The first call is expected to request another round. Any other status, including
                // success, is thrown.
                if (rc != (int)SecurityUnsafe.SEC_I_CONTINUE_NEEDED)
                {
                    throw new System.ComponentModel.Win32Exception(rc);
                }

                // This flag is set before the token is checked, so Close deletes the context even
                // if an exception follows.
                m_ContextCreated = true;
                SecurityUnsafe.SecBuffer[] ret = SecBufferList.GetBuffers(hOutPut);

                if (ret.Length > 0 && ret[0].cbBuffer > 0 && ret[0].pvBuffer != IntPtr.Zero)
                {
                    // new token
                    Byte[] bOutPut = new byte[ret[0].cbBuffer];
                    Marshal.Copy(ret[0].pvBuffer, bOutPut, 0, (int)ret[0].cbBuffer);

                    SecurityUnsafe.FreeContextBuffer(ret[0].pvBuffer);
                    return bOutPut;
                }

                // An empty first token is reported using the SEC_I_INCOMPLETE_CREDENTIALS code.
                throw new System.ComponentModel.Win32Exception((int)SecurityUnsafe.SEC_I_INCOMPLETE_CREDENTIALS);
            }
            finally
            {
                if (hOutPut != IntPtr.Zero)
                {
                    SecBufferList.Free(ref hOutPut);
                    hOutPut = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Stores the header, trailer and maximum message sizes that Encrypt relies on. The value
        /// returned is the largest count Encrypt accepts.
        /// </summary>
        public int QueryStreamSizes()
        {
            int rc = SecurityUnsafe.QueryContextAttributes(ref m_ctxt, SecurityUnsafe.SECPKG_ATTR_STREAM_SIZES, ref m_StreamSizes);
            if (rc < 0)
            {
                throw new System.ComponentModel.Win32Exception(rc);
            }

            return (int)m_StreamSizes.cbMaximumMessage - 1;
        }

        /// <summary>
        /// Wraps count bytes into one record laid out as header, data and trailer in a single
        /// unmanaged block, and returns those bytes as a new array.
        /// </summary>
        public byte[] Encrypt(byte[] input, int offset, int count)
        {
            IntPtr hDesc = IntPtr.Zero;
            IntPtr hBuffer = IntPtr.Zero;

            try
            {
                // The limit is one less than cbMaximumMessage, which matches the value
                // QueryStreamSizes returns.
                if (count > m_StreamSizes.cbMaximumMessage - 1)
                {
                    throw new ArgumentOutOfRangeException("input");
                }

                hBuffer = Marshal.AllocHGlobal((int)(m_StreamSizes.cbHeader + m_StreamSizes.cbMaximumMessage + m_StreamSizes.cbTrailer));
                IntPtr hMessage = new IntPtr(hBuffer.ToInt64() + (int)m_StreamSizes.cbHeader);
                Marshal.Copy(input, offset, hMessage, count);

                SecBufferList list = new SecBufferList();
                list.Add(new SecurityUnsafe.SecBuffer() { BufferType = SecurityUnsafe.SECBUFFER_STREAM_HEADER, cbBuffer = m_StreamSizes.cbHeader, pvBuffer = hBuffer });
                list.Add(new SecurityUnsafe.SecBuffer() { BufferType = SecurityUnsafe.SECBUFFER_DATA, cbBuffer = (uint)count, pvBuffer = hMessage });
                list.Add(new SecurityUnsafe.SecBuffer() { BufferType = SecurityUnsafe.SECBUFFER_STREAM_TRAILER, cbBuffer = m_StreamSizes.cbTrailer, pvBuffer = new IntPtr(hMessage.ToInt64() + count) });
                // The trailing empty buffer is part of the descriptor that EncryptMessage expects.
                list.Add(new SecurityUnsafe.SecBuffer() { BufferType = SecurityUnsafe.SECBUFFER_EMPTY, cbBuffer = 0, pvBuffer = IntPtr.Zero });
                hDesc = list.Allocate(SecurityUnsafe.SECBUFFER_VERSION);

                int rc = SecurityUnsafe.EncryptMessage(ref m_ctxt, 0, hDesc, 0);
                if (rc < 0)
                {
                    throw new System.ComponentModel.Win32Exception(rc);
                }

                SecurityUnsafe.SecBuffer[] resultBuf = SecBufferList.GetBuffers(hDesc);
                // EncryptMessage may shrink the trailer, so the actual buffer sizes are read back.
                // For example, a 5-byte header, 100 data bytes and a 36-byte trailer give a
                // 141-byte result copied from the start of hBuffer.
                int total = (int)(resultBuf[0].cbBuffer + resultBuf[1].cbBuffer + resultBuf[2].cbBuffer);
                byte[] result = new byte[total];
                Marshal.Copy(hBuffer, result, 0, total);
                return result;
            }
            finally
            {
                if (hBuffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hBuffer);
                }

                if (hDesc != IntPtr.Zero)
                {
                    SecBufferList.Free(ref hDesc);
                }
            }
        }

        /// <summary>
        /// Decrypts one record from input. It returns null when more bytes are needed or a
        /// renegotiation was handled, and otherwise returns the plaintext, or null if the record
        /// held none.
        /// </summary>
        public byte[] Decrypt(byte[] input, int offset, int count, ref bool renegotiated)
        {
            IntPtr hDesc = IntPtr.Zero;
            IntPtr hInBuf = IntPtr.Zero;

            try
            {
                // One extra byte is allocated, so count 0 still gets a valid allocation.
                hInBuf = Marshal.AllocHGlobal(count + 1);
                Marshal.Copy(input, offset, hInBuf, count);

                SecBufferList list = new SecBufferList();
                list.Add(new SecurityUnsafe.SecBuffer() { BufferType = SecurityUnsafe.SECBUFFER_DATA, cbBuffer = (uint)count, pvBuffer = hInBuf });
                // DecryptMessage splits the single data buffer in place into header, data, trailer
                // and extra parts, so three empty slots are supplied to receive them.
                for (int n = 1; n <= 3; n++)
                {
                    list.Add(new SecurityUnsafe.SecBuffer() { BufferType = SecurityUnsafe.SECBUFFER_EMPTY, cbBuffer = 0, pvBuffer = IntPtr.Zero });
                }
                hDesc = list.Allocate(SecurityUnsafe.SECBUFFER_VERSION);

                uint qop = 0;
                int rc = SecurityUnsafe.DecryptMessage(ref m_ctxt, hDesc, 0, ref qop);
                // Nothing was consumed, so the caller must call again with these bytes plus more.
                if (rc == (int)SecurityUnsafe.SEC_E_INCOMPLETE_MESSAGE)
                {
                    return null;
                }

                if (rc < 0)
                {
                    throw new System.ComponentModel.Win32Exception(rc);
                }

                byte[] content = null;
                byte[] extra = null;
                SecurityUnsafe.SecBuffer[] resultBuf = SecBufferList.GetBuffers(hDesc);
                // The result buffers point into hInBuf, so their contents are copied out before
                // the finally block frees it. Only the first non-empty DATA and EXTRA buffers are
                // used.
                for (int i = 0; i < resultBuf.Length; i++)
                {
                    SecurityUnsafe.SecBuffer sec = resultBuf[i];
                    if (content == null && sec.BufferType == SecurityUnsafe.SECBUFFER_DATA && sec.cbBuffer > 0 && sec.pvBuffer != IntPtr.Zero)
                    {
                        content = new byte[sec.cbBuffer];
                        Marshal.Copy(sec.pvBuffer, content, 0, content.Length);
                        continue;
                    }

                    if (extra == null && sec.BufferType == SecurityUnsafe.SECBUFFER_EXTRA && sec.cbBuffer > 0 && sec.pvBuffer != IntPtr.Zero)
                    {
                        extra = new byte[sec.cbBuffer];
                        Marshal.Copy(sec.pvBuffer, extra, 0, extra.Length);
                    }
                }

                // On renegotiation the extra bytes begin the new handshake and are passed to the
                // handshake loop. renegotiated is only ever set to true here, so the caller must
                // reset it.
                if (rc == (int)SecurityUnsafe.SEC_I_RENEGOTIATE)
                {
                    ReadChallengeMessage(extra);
                    renegotiated = true;
                    return null;
                }

                // Bytes of the next record are passed to ByteBuffer.Append together with
                // m_ChallengeContent, and the result is stored back for the caller to feed into a
                // later Decrypt.
                if (extra != null)
                {
                    m_ChallengeContent = ByteBuffer.Append(m_ChallengeContent, extra, 0, extra.Length);
                }

                return content;
            }
            finally
            {
                if (hInBuf != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(hInBuf);
                }

                if (hDesc != IntPtr.Zero)
                {
                    SecBufferList.Free(ref hDesc);
                }
            }
        }

        /// <summary>
        /// Releases native resources. The pointer and flags are cleared as each resource is freed,
        /// so a second call does nothing.
        /// </summary>
        public void Close()
        {
            if (phCredential != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(phCredential);
                phCredential = IntPtr.Zero;
            }

            if (m_ContextCreated)
            {
                SecurityUnsafe.DeleteSecurityContext(ref m_ctxt);
                m_ContextCreated = false;
            }

            if (m_CredsAcquired)
            {
                SecurityUnsafe.FreeCredentialsHandle(ref m_Creds);
                m_CredsAcquired = false;
            }
        }

        /// <summary>
        /// Credentials handle. It is valid only while m_CredsAcquired is true.
        /// </summary>
        private SecurityUnsafe.SecHandle m_Creds;
        /// <summary>
        /// Security context handle, shared by the handshake, Encrypt and Decrypt. It is valid only
        /// while m_ContextCreated is true.
        /// </summary>
        private SecurityUnsafe.SecHandle m_ctxt;
        private bool m_CredsAcquired;
        private bool m_ContextCreated;
        private TransportStream m_Stream;
        private bool m_IsAuthenticated;
        /// <summary>
        /// Filled by QueryStreamSizes. Before that call it is zeroed, and Encrypt would then reject
        /// any positive count.
        /// </summary>
        private SecurityUnsafe.SecPkgContext_StreamSizes m_StreamSizes;
        private IntPtr phCredential = IntPtr.Zero;
        private string m_szTargetName = "";
        /// <summary>
        /// Holds bytes received beyond the last handshake message or decrypted record. It is read
        /// through IsChallenged and ChallengeContext.
        /// </summary>
        private ByteBuffer m_ChallengeContent = new ByteBuffer();               	
    }
}
