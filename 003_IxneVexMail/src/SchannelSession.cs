/*
 * Runs the client side of a TLS session through Windows Schannel (SSPI) over a TCP connection that
 * carries raw bytes. Calls must come in order: Initialize acquires the credential handle,
 * Handshake creates the security context and trades tokens until Schannel reports success, and
 * GetMaxMessageSize fills in the stream sizes. Only after that can Encrypt and Decrypt use the
 * context. Release frees what was acquired. The handle fields, the shared expiry block and
 * extraData are shared across calls; extraData holds bytes read past the end of the handshake or
 * past a decrypted record, which the caller must feed back into Decrypt.
 */
#pragma warning disable CS0109, CS0114, IDE1006, IDE0060

using System;
using System.Runtime.InteropServices;
using Sspi = IxneVexMail.NativeSspi;
using SecBufferDescBuilder = IxneVexMail.SecurityBufferList;
using SocketConnection = TcpConnection;
using ByteBuffer = IxneVexMail.ByteString;

internal sealed class SchannelSession
{
    /// <summary>
    /// Filled by AcquireCredentialsHandle in Initialize; every later InitializeSecurityContext call
    /// reuses it.
    /// </summary>
    private Sspi.SecHandle credentialHandle;
    /// <summary>
    /// Created by CreateInitialToken and updated in place by each handshake round, since it is
    /// passed as both the existing and the new context.
    /// </summary>
    private Sspi.SecHandle contextHandle;
    /// <summary>
    /// Tell Release which native handles exist, so it frees only what was created and does nothing
    /// on a second call.
    /// </summary>
    private bool credentialAcquired, contextCreated;
    private SocketConnection transport;
    private bool completed;
    /// <summary>
    /// Unmanaged block passed as the expiry output to every SSPI call in this class; freed in
    /// Release.
    /// </summary>
    private nint expiryPtr = IntPtr.Zero;
    /// <summary>
    /// Filled only by GetMaxMessageSize; Encrypt reads its header, trailer and maximum sizes, so it
    /// stays all zeros until that call.
    /// </summary>
    private Sspi.StreamSizes streamSizes;
    private string targetName = "";
    /// <summary>
    /// Bytes received beyond what Schannel consumed, either after the final handshake token or
    /// after a decrypted record.
    /// </summary>
    private ByteBuffer extraData = new ByteBuffer();

    /// <summary>
    /// A zero certificateContext acquires credentials with no client certificate; otherwise the
    /// single certificate is passed through a one-element pointer array.
    /// </summary>
    public void Initialize(nint certificateContext, string serverName, SocketConnection connection)
    {
        this.transport = connection;
        var schannelCred = new Sspi.SchannelCred();
        var schCredentials = new Sspi.SchCredentials();
        targetName = serverName;
        expiryPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Sspi.SecurityInteger)) * 2);
        credentialAcquired = false;
        contextCreated = false;

        if (certificateContext != IntPtr.Zero)
        {
            schannelCred.cCreds = 1;
            // One-slot unmanaged array holding the certificate pointer; both credential structures
            // point at this same array.
            schannelCred.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(nint)));
            Marshal.WriteIntPtr(schannelCred.paCred, certificateContext);
        }
        schannelCred.dwVersion = Sspi.SCHANNEL_CRED_VERSION;
        // Zero protocols and zero algorithms leave the choice to Schannel's system defaults,
        // limited only by the strong-crypto flag.
        schannelCred.grbitEnabledProtocols = 0;
        schannelCred.cSupportedAlgs = 0;
        schannelCred.palgSupportedAlgs = IntPtr.Zero;
        schannelCred.dwFlags = (Sspi.SCH_CRED_NO_DEFAULT_CREDS | Sspi.SCH_USE_STRONG_CRYPTO);
        schCredentials.dwFlags = (Sspi.SCH_CRED_NO_DEFAULT_CREDS | Sspi.SCH_USE_STRONG_CRYPTO);
        schCredentials.dwVersion = Sspi.SCH_CREDENTIALS_VERSION;
        if (certificateContext != IntPtr.Zero)
        {
            schCredentials.cCreds = 1;
            schCredentials.paCred = schannelCred.paCred;
        }

        // Tries the newer SCH_CREDENTIALS structure first; on any failure it retries with the
        // older SCHANNEL_CRED, which carries the same flags and certificate.
        int status = Sspi.AcquireCredentialsHandle(null, Sspi.UNISP_NAME, Sspi.SECPKG_CRED_OUTBOUND, IntPtr.Zero, ref schCredentials, IntPtr.Zero, IntPtr.Zero, ref credentialHandle, expiryPtr);
        if (status != (int)Sspi.SEC_E_OK)
        {
            status = Sspi.AcquireCredentialsHandle(null, Sspi.UNISP_NAME, Sspi.SECPKG_CRED_OUTBOUND, IntPtr.Zero, ref schannelCred, IntPtr.Zero, IntPtr.Zero, ref credentialHandle, expiryPtr);
        }
        // The pointer array is freed once both attempts are done, whether they succeeded or not,
        // so it is not held for the life of the session.
        if (certificateContext != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(schannelCred.paCred);
        }
        if (status != (int)Sspi.SEC_E_OK)
        {
            throw new System.ComponentModel.Win32Exception(status);
        }
        // Set only after a successful acquire, so an exception above leaves Release with no
        // credential handle to free.
        credentialAcquired = true;
    }

    public void Handshake()
    {
        // The first token comes from a call with no input, which also creates the context;
        // ReadHandshake then handles every server reply.
        byte[] token = CreateInitialToken();
        transport.WriteUnencrypted(token, 0, token.Length); //send all handshake bytes
        ReadHandshake(null);
    }

    /// <summary>
    /// Runs handshake rounds until Schannel returns SEC_E_OK or an error. initialData is bytes
    /// already received, used when Decrypt reports renegotiation. Each round passes the buffered
    /// bytes as a token, sends any output token, and either keeps leftover bytes for the next round
    /// or clears the buffer so the next round reads fresh data.
    /// </summary>
    private void ReadHandshake(byte[] initialData)
    {
        int bufferSize = 2 * 65536;
        byte[] recvBuffer = new byte[bufferSize + 1];
        nint ibufferPtr = IntPtr.Zero;
        nint obufferPtr = IntPtr.Zero;
        nint userdataPtr = IntPtr.Zero;
        try
        {
            int received = 0;
            int status = (int)Sspi.SEC_I_CONTINUE_NEEDED;
            if ((initialData != null) && (initialData.Length > 0))
            {
                Buffer.BlockCopy(initialData, 0, recvBuffer, 0, initialData.Length);
                received = initialData.Length;
            }

            while (status == (int)Sspi.SEC_I_CONTINUE_NEEDED
                || status == (int)Sspi.SEC_E_INCOMPLETE_MESSAGE
                || status == (int)Sspi.SEC_I_INCOMPLETE_CREDENTIALS)
            {
                // New bytes are read only when the buffer is empty or Schannel asked for more.
                // Otherwise the round reuses bytes already held, such as leftover data moved to
                // the front below.
                if (received == 0 || status == (int)Sspi.SEC_E_INCOMPLETE_MESSAGE)
                {
                    // Appends after the bytes already held, so a record split across reads builds
                    // up until it is complete.
                    received += transport.ReadUnencrypted(recvBuffer, received, bufferSize - received);
                }

                if (userdataPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(userdataPtr);
                    userdataPtr = IntPtr.Zero;
                }
                // The whole buffered input is copied into a fresh unmanaged block each round; the
                // previous round's block and descriptors are freed just above.
                userdataPtr = Marshal.AllocHGlobal(received);
                Marshal.Copy(recvBuffer, 0, userdataPtr, received);
                if (ibufferPtr != IntPtr.Zero)
                {
                    SecBufferDescBuilder.Free(ref ibufferPtr);
                }
                if (obufferPtr != IntPtr.Zero)
                {
                    SecBufferDescBuilder.Free(ref obufferPtr);
                }
                SecBufferDescBuilder inputDesc = new SecBufferDescBuilder();
                inputDesc.Add(new Sspi.SecBuffer { BufferType = Sspi.SECBUFFER_TOKEN, cbBuffer = (uint)received, pvBuffer = userdataPtr });
                // The empty second buffer is where Schannel reports SECBUFFER_EXTRA, meaning
                // trailing bytes it did not consume.
                inputDesc.Add(new Sspi.SecBuffer { BufferType = Sspi.SECBUFFER_EMPTY, cbBuffer = 0, pvBuffer = IntPtr.Zero });
                ibufferPtr = inputDesc.Build(Sspi.SECBUFFER_VERSION);

                uint requestedContextAttributes =
                    Sspi.ISC_REQ_SEQUENCE_DETECT
                    | Sspi.ISC_REQ_REPLAY_DETECT
                    | Sspi.ISC_REQ_CONFIDENTIALITY
                    | Sspi.ISC_REQ_EXTENDED_ERROR
                    | Sspi.ISC_REQ_ALLOCATE_MEMORY
                    | Sspi.ISC_REQ_STREAM;
                SecBufferDescBuilder outputDesc = new SecBufferDescBuilder();
                outputDesc.Add(new Sspi.SecBuffer { BufferType = Sspi.SECBUFFER_TOKEN, cbBuffer = 0, pvBuffer = IntPtr.Zero });
                obufferPtr = outputDesc.Build(Sspi.SECBUFFER_VERSION);
                uint contextAttributes = 0;

                status = Sspi.InitializeSecurityContext(
                        ref credentialHandle,
                        ref contextHandle,
                        IntPtr.Zero,
                        requestedContextAttributes,
                        0,
                        Sspi.SECURITY_NATIVE_DREP,
                        ibufferPtr,
                        0,
                        ref contextHandle,
                        obufferPtr,
                        ref contextAttributes,
                        expiryPtr);

                // Output is also sent on a failure when extended errors are in effect, so an error
                // token reaches the server before the exception below is thrown.
                if (status == (int)Sspi.SEC_E_OK
                    || status == (int)Sspi.SEC_I_CONTINUE_NEEDED
                    || (status < 0 && (contextAttributes & Sspi.ISC_REQ_EXTENDED_ERROR) != 0))
                {
                    Sspi.SecBuffer[] outBuffers = SecBufferDescBuilder.ReadBuffers(obufferPtr);
                    if (outBuffers.Length > 0)
                    {
                        Sspi.SecBuffer outBuffer = outBuffers[0];
                        if (outBuffer.pvBuffer != IntPtr.Zero && outBuffer.cbBuffer > 0)
                        {
                            byte[] buffer = new byte[outBuffer.cbBuffer];
                            Marshal.Copy(outBuffer.pvBuffer, buffer, 0, buffer.Length);
                            // ISC_REQ_ALLOCATE_MEMORY makes Schannel allocate this token, so it is
                            // copied out and returned with FreeContextBuffer before being sent.
                            Sspi.FreeContextBuffer(outBuffer.pvBuffer);
                            transport.WriteUnencrypted(buffer, 0, buffer.Length);
                        }
                    }
                }

                // Goes back to read more, keeping the partial bytes already in recvBuffer.
                if (status == (int)Sspi.SEC_E_INCOMPLETE_MESSAGE)
                {
                    continue;
                }
                // On success, trailing bytes belong to the first encrypted records. They sit at
                // the end of recvBuffer. For example, with 1500 bytes received and 200 extra,
                // bytes 1300 to 1499 become extraData.
                if (status == (int)Sspi.SEC_E_OK)
                {
                    IsCompleted = true;
                    Sspi.SecBuffer[] inBuffers = SecBufferDescBuilder.ReadBuffers(ibufferPtr);
                    if (inBuffers.Length > 1)
                    {
                        Sspi.SecBuffer inBuffer = inBuffers[1];
                        if (inBuffer.BufferType == Sspi.SECBUFFER_EXTRA && inBuffer.cbBuffer > 0)
                        {
                            byte[] buffer = new byte[inBuffer.cbBuffer];
                            Buffer.BlockCopy(recvBuffer, received - (int)inBuffer.cbBuffer, buffer, 0, buffer.Length);
                            extraData = (ByteBuffer)buffer;
                            return;
                        }
                    }
                    extraData.Clear();
                    return;
                }
                if (status < 0)
                {
                    throw new System.ComponentModel.Win32Exception(status);
                }
                // Treated as continue-needed. Because received is left unchanged, the next round
                // retries the same bytes without reading.
                if (status == (int)Sspi.SEC_I_INCOMPLETE_CREDENTIALS)
                {
                    status = (int)Sspi.SEC_I_CONTINUE_NEEDED;
                    continue;
                }
                // A leftover tail is moved to the front of recvBuffer and becomes the next round's
                // whole input. With no leftover, received is reset to 0 so the next round reads.
                ClearExtraData();
                Sspi.SecBuffer[] inBuffers2 = SecBufferDescBuilder.ReadBuffers(ibufferPtr);
                if (inBuffers2.Length > 1)
                {
                    Sspi.SecBuffer inBuffer2 = inBuffers2[1];
                    if (inBuffer2.BufferType == Sspi.SECBUFFER_EXTRA && inBuffer2.cbBuffer > 0)
                    {
                        byte[] buffer = new byte[inBuffer2.cbBuffer];
                        Buffer.BlockCopy(recvBuffer, received - (int)inBuffer2.cbBuffer, buffer, 0, buffer.Length);
                        received = buffer.Length;
                        Buffer.BlockCopy(buffer, 0, recvBuffer, 0, received);
                        continue;
                    }
                }
                received = 0;
            }
        }
        finally
        {
            if (userdataPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(userdataPtr);
            }

            if (obufferPtr != IntPtr.Zero)
            {
                SecBufferDescBuilder.Free(ref obufferPtr);
            }
            if (ibufferPtr != IntPtr.Zero)
            {
                SecBufferDescBuilder.Free(ref ibufferPtr);
            }
        }
    }

    /// <summary>
    /// Returns null only when both arrays are null. When one side is null or empty, the other array
    /// itself is returned rather than a copy. Otherwise the result is a new array, for example
    /// [1,2] and [3] give [1,2,3].
    /// </summary>
    public static byte[] Concat(byte[] first, byte[] second)
    {
        if (first == null && second == null)
            return null;
        if (first == null || first.Length == 0)
            return second;
        if (second == null || second.Length == 0)
            return first;
        byte[] result = new byte[first.Length + second.Length];
        Buffer.BlockCopy(first, 0, result, 0, first.Length);
        Buffer.BlockCopy(second, 0, result, first.Length, second.Length);
        return result;
    }

    public bool IsCompleted { get => completed; private set => completed = value; }

    public bool HasExtraData => extraData.Length > 0;

    /// <summary>
    /// Exposes the ByteString's bytes; callers pass these to Decrypt and then call ClearExtraData.
    /// </summary>
    public byte[] ExtraData => extraData.Bytes;

    public void ClearExtraData()
    {
        extraData.Clear();
    }

    /// <summary>
    /// Makes the first InitializeSecurityContext call with no context and no input, using
    /// targetName as the server name. It returns the token to send to the server. Any status other
    /// than continue-needed throws, and so does an empty output token.
    /// </summary>
    private byte[] CreateInitialToken()
    {
        nint obufPtr = IntPtr.Zero;
        try
        {
            SecBufferDescBuilder outputDesc = new SecBufferDescBuilder();
            outputDesc.Add(new Sspi.SecBuffer { cbBuffer = 0, BufferType = Sspi.SECBUFFER_TOKEN, pvBuffer = IntPtr.Zero });
            obufPtr = outputDesc.Build(Sspi.SECBUFFER_VERSION);

            uint attr = 0;
            uint requestedContextAttributes =
                Sspi.ISC_REQ_SEQUENCE_DETECT
                | Sspi.ISC_REQ_REPLAY_DETECT
                | Sspi.ISC_REQ_CONFIDENTIALITY
                | Sspi.ISC_REQ_EXTENDED_ERROR
                | Sspi.ISC_REQ_ALLOCATE_MEMORY
                | Sspi.ISC_REQ_STREAM;

            int status = Sspi.InitializeSecurityContext(
                ref credentialHandle,
                IntPtr.Zero,
                targetName, // server
                requestedContextAttributes,
                0,
                Sspi.SECURITY_NATIVE_DREP,
                IntPtr.Zero,
                0,
                ref contextHandle,
                obufPtr,
                ref attr,
                expiryPtr);

            if (status != (int)Sspi.SEC_I_CONTINUE_NEEDED)
            {
                throw new System.ComponentModel.Win32Exception(status);
            }
            // The context exists from here on, so Release must delete it even if the throw below
            // happens.
            contextCreated = true;
            Sspi.SecBuffer[] outBuffer = SecBufferDescBuilder.ReadBuffers(obufPtr);
            if (outBuffer.Length > 0)
            {
                if (outBuffer[0].cbBuffer > 0 && outBuffer[0].pvBuffer != IntPtr.Zero)
                {
                    byte[] obuf = new byte[outBuffer[0].cbBuffer];
                    Marshal.Copy(outBuffer[0].pvBuffer, obuf, 0, (int)outBuffer[0].cbBuffer);
                    Sspi.FreeContextBuffer(outBuffer[0].pvBuffer);
                    return obuf;
                }
            }
            throw new System.ComponentModel.Win32Exception((int)Sspi.SEC_I_INCOMPLETE_CREDENTIALS);
        }
        finally
        {
            if (obufPtr != IntPtr.Zero)
            {
                SecBufferDescBuilder.Free(ref obufPtr);
                obufPtr = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// Caches the stream sizes that Encrypt depends on and returns one less than the maximum
    /// message size. For example, a maximum of 16384 gives 16383, the same limit Encrypt enforces.
    /// </summary>
    public int GetMaxMessageSize()
    {
        int rc = Sspi.QueryContextAttributes(ref contextHandle, Sspi.SECPKG_ATTR_STREAM_SIZES, ref streamSizes);
        if (rc < 0)
        {
            throw new System.ComponentModel.Win32Exception(rc);
        }
        return (int)streamSizes.cbMaximumMessage - 1;
    }

    /// <summary>
    /// Encrypts count bytes as one record. The bytes are placed in a single unmanaged block laid
    /// out as header, data and trailer. Those three regions are contiguous, so the finished record
    /// is copied out from the start of the block.
    /// </summary>
    public byte[] Encrypt(byte[] data, int offset, int count)
    {
        nint buffer = IntPtr.Zero;
        nint encBuffer = IntPtr.Zero;
        try
        {
            int length = count;
            // Rejects input larger than the limit GetMaxMessageSize reports. If stream sizes were
            // never queried, the limit is computed from zero.
            if (length > (long)(streamSizes.cbMaximumMessage - 1u))
            {
                throw new ArgumentOutOfRangeException("input");
            }

            encBuffer = Marshal.AllocHGlobal((int)(streamSizes.cbHeader + streamSizes.cbMaximumMessage + streamSizes.cbTrailer));
            IntPtr ptr = new IntPtr((long)encBuffer + (int)streamSizes.cbHeader);
            int total;
            byte[] buff;
            Marshal.Copy(data, offset, ptr, length);
            SecBufferDescBuilder desc = new SecBufferDescBuilder();
            desc.Add(new Sspi.SecBuffer { BufferType = Sspi.SECBUFFER_STREAM_HEADER, cbBuffer = streamSizes.cbHeader, pvBuffer = encBuffer });
            desc.Add(new Sspi.SecBuffer { BufferType = Sspi.SECBUFFER_DATA, cbBuffer = (uint)length, pvBuffer = ptr });
            // The trailer starts right after the actual data, not after the maximum message size,
            // which keeps the output free of gaps.
            desc.Add(new Sspi.SecBuffer { BufferType = Sspi.SECBUFFER_STREAM_TRAILER, cbBuffer = streamSizes.cbTrailer, pvBuffer = new IntPtr(ptr.ToInt64() + length) });
            desc.Add(new Sspi.SecBuffer { BufferType = Sspi.SECBUFFER_EMPTY, cbBuffer = 0, pvBuffer = IntPtr.Zero });
            buffer = desc.Build(Sspi.SECBUFFER_VERSION);

            int rc = Sspi.EncryptMessage(ref contextHandle, 0, buffer, 0);
            if (rc < 0)
            {
                throw new System.ComponentModel.Win32Exception(rc);
            }
            Sspi.SecBuffer[] outBuffer = SecBufferDescBuilder.ReadBuffers(buffer);

            // Sizes are read back after EncryptMessage, which can shrink the trailer. For example,
            // header 5, data 100 and trailer 36 produce a 141-byte result.
            total = (int)(outBuffer[0].cbBuffer + outBuffer[1].cbBuffer + outBuffer[2].cbBuffer);
            buff = new byte[total];
            Marshal.Copy(encBuffer, buff, 0, total);
            return buff;
        }
        finally
        {
            if (encBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(encBuffer);
            }
            if (buffer != IntPtr.Zero)
            {
                SecBufferDescBuilder.Free(ref buffer);
            }
        }
    }

    /// <summary>
    /// Decrypts in place in an unmanaged copy of the input. It returns null when the record is
    /// incomplete and the caller must supply more bytes. It also returns null after a
    /// renegotiation, with renegotiated set. Otherwise it returns the plaintext, or null if there
    /// is none. Unconsumed trailing bytes are appended to extraData.
    /// </summary>
    public byte[] Decrypt(byte[] data, int offset, int count, ref bool renegotiated)
    {
        Sspi.SecBuffer secondBuff;
        nint messagePtr = IntPtr.Zero;
        nint pByteArray2 = IntPtr.Zero;

        try
        {
            pByteArray2 = Marshal.AllocHGlobal(count + 1);
            Marshal.Copy(data, offset, pByteArray2, count);

            SecBufferDescBuilder thisBufPtr = new SecBufferDescBuilder();
            thisBufPtr.Add(new Sspi.SecBuffer { BufferType = Sspi.SECBUFFER_DATA, cbBuffer = (uint)count, pvBuffer = pByteArray2 });
            // Three empty buffers follow the data so Schannel can mark the header, trailer and
            // extra regions of the record.
            for (int n = 1; n <= 3; n++)
            {
                thisBufPtr.Add(new Sspi.SecBuffer { BufferType = Sspi.SECBUFFER_EMPTY, cbBuffer = 0, pvBuffer = IntPtr.Zero });
            }
            messagePtr = thisBufPtr.Build(Sspi.SECBUFFER_VERSION);

            uint attr = 0;
            int status = Sspi.DecryptMessage(ref contextHandle, messagePtr, 0, ref attr);

            if (status == (int)Sspi.SEC_E_INCOMPLETE_MESSAGE)
            {
                return null;
            }

            if (status < 0)
            {
                throw new System.ComponentModel.Win32Exception(status);
            }

            byte[] buf_data = null;
            byte[] extraa = null;

            Sspi.SecBuffer[] result = SecBufferDescBuilder.ReadBuffers(messagePtr);
            for (int i = 0; i < result.Length; i++)
            {
                secondBuff = result[i];
                // Takes only the first non-empty data buffer and the first non-empty extra buffer.
                // Their pointers lie inside pByteArray2, so they are copied before that block is
                // freed.
                if (buf_data == null && secondBuff.BufferType == Sspi.SECBUFFER_DATA && secondBuff.cbBuffer > 0 && secondBuff.pvBuffer != IntPtr.Zero)
                {
                    buf_data = new byte[(int)secondBuff.cbBuffer];
                    Marshal.Copy(secondBuff.pvBuffer, buf_data, 0, buf_data.Length);
                }

                // Marshal extra buffer 
                if ((extraa == null) && secondBuff.BufferType == Sspi.SECBUFFER_EXTRA && secondBuff.cbBuffer > 0 && secondBuff.pvBuffer != IntPtr.Zero)
                {
                    extraa = new byte[(int)secondBuff.cbBuffer];
                    Marshal.Copy(secondBuff.pvBuffer, extraa, 0, extraa.Length);
                }
            }

            if (status == (int)Sspi.SEC_I_RENEGOTIATE)
            {
                // Bytes left over after the record start the new handshake, which then runs to
                // completion before this returns.
                ReadHandshake(extraa);
                renegotiated = true;
                return null;
            }

            if (extraa != null)
            {
                // Appended rather than replaced, so extra bytes already held are kept ahead of the
                // new ones.
                extraData = ByteBuffer.Concat(extraData, extraa, 0, extraa.Length);
            }

            return buf_data;
        }
        finally
        {
            if (pByteArray2 != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pByteArray2);
            }
            if (messagePtr != IntPtr.Zero)
            {
                SecBufferDescBuilder.Free(ref messagePtr);
            }
        }
    }

    /// <summary>
    /// Frees the expiry block, then deletes the context, then frees the credentials. Each step is
    /// guarded by a null pointer or flag that is then reset, so calling Release again does nothing
    /// further.
    /// </summary>
    public void Release()
    {
        if (expiryPtr != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(expiryPtr);
            expiryPtr = IntPtr.Zero;
        }
        if (contextCreated)
        {
            Sspi.DeleteSecurityContext(ref contextHandle);
            contextCreated = false;
        }

        if (credentialAcquired)
        {
            Sspi.FreeCredentialsHandle(ref credentialHandle);
            credentialAcquired = false;
        }
    }
}
