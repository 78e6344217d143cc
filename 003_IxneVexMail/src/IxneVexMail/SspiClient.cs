/*
 * Runs the client side of a Schannel secure channel over a SocketConnection through SSPI calls.
 * Initialize acquires outbound credentials. Handshake sends the first context token and then
 * trades tokens with the server until the context is established. GetMaxMessageLength must then be
 * called, because it fills the stream sizes that EncryptMessage uses to lay out its buffer.
 * DecryptMessage turns received records back into plaintext, keeps leftover ciphertext in a shared
 * buffer, and reruns the handshake loop when the server asks to renegotiate. Dispose releases the
 * expiry memory, the context and the credentials, each only if it was created.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace IxneVexMail
{
    /// <summary>
    /// Each instance owns one credential handle and one context handle. The two Done flags record
    /// which of them exist, so Dispose releases only those.
    /// </summary>
    internal sealed class SspiClient
    {
        /// <summary>
        /// Filled in Initialize and passed to every InitializeSecurityContext call made during the
        /// handshake.
        /// </summary>
        SspiNative.SecurityHandle _credHandle;
        /// <summary>
        /// Created by GetInitialToken, then updated in place by HandshakeLoop, which passes it as
        /// both the existing and the new context. Query, encrypt and decrypt all use it afterwards.
        /// </summary>
        SspiNative.SecurityHandle _ctxHandle;
        bool _credDone;
        bool _ctxDone;
        SocketConnection _connection;
        /// <summary>
        /// Set only when a handshake step returns SEC_E_OK, and read through LoggedIn.
        /// </summary>
        bool _isNegotiated;
        /// <summary>
        /// Filled only by GetMaxMessageLength. EncryptMessage sizes its allocation and its limit
        /// from it, so it holds zeros until that method has run.
        /// </summary>
        SspiNative.StreamSizes _streamSizes;

        /// <summary>
        /// Must run before Handshake. It stores the connection and target name, allocates the
        /// expiry buffer, and acquires the credential handle, throwing Win32Exception if every
        /// attempt fails.
        /// </summary>
        public void Initialize(
            IntPtr clientCertContext,
            string targetName,
            SocketConnection connection)
        {
            SspiNative.SchannelCred schannelCred;
            SspiNative.SchCredentials schCredentials;
            int result;

            _connection = connection;
            _targetName = targetName;
            // One unmanaged block, two SecurityInteger values wide, receives the expiry from every
            // SSPI call in this class. It is freed only in Dispose.
            _expiryPtr = Marshal.AllocHGlobal(
                Marshal.SizeOf(typeof(SspiNative.SecurityInteger)) * 2);
            _credDone = false;
            _ctxDone = false;

            schannelCred = new SspiNative.SchannelCred();

            // The certificate context is wrapped in an unmanaged array of one pointer, which is
            // what the SCHANNEL_CRED form expects.
            if (clientCertContext != IntPtr.Zero)
            {
                schannelCred.cCreds = 1u;
                schannelCred.paCred = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
                Marshal.WriteIntPtr(schannelCred.paCred, clientCertContext);
            }

            schannelCred.dwVersion = SspiNative.SCHANNEL_CRED_VERSION;
            // Zero protocols and no algorithm list leave those choices to the provider defaults.
            schannelCred.grbitEnabledProtocols = 0u;
            schannelCred.cSupportedAlgs = 0u;
            schannelCred.palgSupportedAlgs = IntPtr.Zero;
            schannelCred.dwFlags =
                SspiNative.SCH_CRED_NO_DEFAULT_CREDS |
                SspiNative.SCH_USE_STRONG_CRYPTO;

            schCredentials = new SspiNative.SchCredentials();
            schCredentials.dwVersion = SspiNative.SCH_CREDENTIALS_VERSION;
            schCredentials.dwFlags =
                SspiNative.SCH_CRED_NO_DEFAULT_CREDS |
                SspiNative.SCH_USE_STRONG_CRYPTO;

            // The newer SCH_CREDENTIALS structure is tried first; when the provider rejects it,
            // the older SCHANNEL_CRED form is used instead. Only that older form carries the
            // client certificate, so the newer one is skipped when a certificate is supplied.
            if (clientCertContext == IntPtr.Zero)
            {
                result = SspiNative.AcquireSchCredentialsHandle(
                    null,
                    SspiNative.UNISP_NAME,
                    SspiNative.SECPKG_CRED_OUTBOUND,
                    IntPtr.Zero,
                    ref schCredentials,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    ref _credHandle,
                    _expiryPtr);
            }
            else
            {
                // A non-OK value here forces the fallback to the older credential structure below.
                result = (int)SspiNative.SEC_I_CONTINUE_NEEDED;
            }

            if (result != (int)SspiNative.SEC_E_OK)
            {
                result = SspiNative.AcquireCredentialsHandle(
                    null,
                    SspiNative.UNISP_NAME,
                    SspiNative.SECPKG_CRED_OUTBOUND,
                    IntPtr.Zero,
                    ref schannelCred,
                    IntPtr.Zero,
                    IntPtr.Zero,
                    ref _credHandle,
                    _expiryPtr);
            }

            // The pointer array is released before the result is checked, so a failed acquisition
            // does not leave it allocated.
            if (clientCertContext != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(schannelCred.paCred);
            }

            if (result != (int)SspiNative.SEC_E_OK)
            {
                throw new Win32Exception(result);
            }

            // Set only after success, so Dispose never frees a handle that was not acquired.
            _credDone = true;
        }

        /// <summary>
        /// The first token is produced without any server input. Once it is sent, the loop reads
        /// replies; passing null means there are no leftover bytes, so the loop starts by
        /// receiving.
        /// </summary>
        public void Handshake()
        {
            byte[] initialToken = GetInitialToken();
            _connection.Send(initialToken, 0, initialToken.Length);
            HandshakeLoop(null);
        }

        /// <summary>
        /// Also reached from DecryptMessage on renegotiation. There, extraData holds bytes already
        /// received that belong to the handshake.
        /// </summary>
        private void HandshakeLoop(byte[] extraData)
        {
            uint contextFlags;
            uint outFlags;
            SspiNative.SecurityBuffer[] outBuffers;
            // Receives are capped at maxLen minus the bytes already held, so the buffer never
            // overflows even as partial records accumulate.
            int maxLen = 128 * 1024;
            byte[] receiveBuffer = new byte[maxLen + 1];
            IntPtr outSecurityBufferDescPtr = IntPtr.Zero;
            IntPtr inSecurityBufferDescPtr = IntPtr.Zero;
            IntPtr tokenBufferPtr = IntPtr.Zero;

            try
            {
                int dataSize = 0;
                int result = (int)SspiNative.SEC_I_CONTINUE_NEEDED;

                // Seeding the buffer with these bytes makes the first iteration process them
                // instead of waiting on the socket.
                if (extraData != null && extraData.Length > 0)
                {
                    System.Buffer.BlockCopy(extraData, 0, receiveBuffer, 0, extraData.Length);
                    dataSize = extraData.Length;
                }

                // The loop continues while the provider wants another exchange, needs more bytes,
                // or reports incomplete credentials. Any other result either ends the handshake or
                // throws.
                while (result == (int)SspiNative.SEC_I_CONTINUE_NEEDED ||
                    result == (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE ||
                    result == (int)SspiNative.SEC_I_INCOMPLETE_CREDENTIALS)
                {
                    // New bytes are appended after those already held. For example, with 300 bytes
                    // pending and an incomplete-message result, the receive writes at offset 300
                    // for at most 131072 - 300 bytes.
                    if (dataSize == 0 || result == (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE)
                    {
                        dataSize += _connection.Receive(receiveBuffer, dataSize, maxLen - dataSize);
                    }

                    if (tokenBufferPtr != IntPtr.Zero)
                    {
                        Marshal.FreeHGlobal(tokenBufferPtr);
                        tokenBufferPtr = IntPtr.Zero;
                    }

                    // The token copy is rebuilt each pass because dataSize changes between passes.
                    tokenBufferPtr = Marshal.AllocHGlobal(dataSize);
                    Marshal.Copy(receiveBuffer, 0, tokenBufferPtr, dataSize);

                    if (inSecurityBufferDescPtr != IntPtr.Zero)
                    {
                        SspiUtils.FreeBuffer(ref inSecurityBufferDescPtr);
                    }

                    if (outSecurityBufferDescPtr != IntPtr.Zero)
                    {
                        SspiUtils.FreeBuffer(ref outSecurityBufferDescPtr);
                    }

                    // The input descriptor is a token buffer holding the received bytes plus an
                    // empty buffer. The provider may turn the empty one into SECBUFFER_EXTRA to
                    // report unconsumed bytes.
                    SspiUtils sspiInUtils = new SspiUtils();

                    SspiNative.SecurityBuffer sba = new SspiNative.SecurityBuffer();
                    sba.BufferType = SspiNative.SECBUFFER_TOKEN;
                    sba.cbBuffer = (uint)dataSize;
                    sba.pvBuffer = tokenBufferPtr;
                    sspiInUtils.AddSecurityBuffer(sba);

                    sba = new SspiNative.SecurityBuffer();
                    sba.BufferType = SspiNative.SECBUFFER_EMPTY;
                    sba.cbBuffer = 0u;
                    sba.pvBuffer = IntPtr.Zero;
                    sspiInUtils.AddSecurityBuffer(sba);

                    inSecurityBufferDescPtr = sspiInUtils.AllocateBuffers(SspiNative.SECBUFFER_VERSION);

                    // ISC_REQ_ALLOCATE_MEMORY makes the provider allocate the output token, which
                    // is why it is released with FreeContextBuffer after it is copied.
                    contextFlags =
                        SspiNative.ISC_REQ_SEQUENCE_DETECT |
                        SspiNative.ISC_REQ_REPLAY_DETECT |
                        SspiNative.ISC_REQ_CONFIDENTIALITY |
                        SspiNative.ISC_REQ_EXTENDED_ERROR |
                        SspiNative.ISC_REQ_ALLOCATE_MEMORY |
                        SspiNative.ISC_REQ_STREAM;

                    SspiUtils sspiOutUtils = new SspiUtils();

                    sba = new SspiNative.SecurityBuffer();
                    sba.BufferType = SspiNative.SECBUFFER_TOKEN;
                    sba.cbBuffer = 0u;
                    sba.pvBuffer = IntPtr.Zero;
                    sspiOutUtils.AddSecurityBuffer(sba);

                    outSecurityBufferDescPtr = sspiOutUtils.AllocateBuffers(SspiNative.SECBUFFER_VERSION);

                    outFlags = 0u;

                    // No target name is passed here; it was supplied only on the first call in
                    // GetInitialToken.
                    result = SspiNative.InitializeSecurityContextWithHandle(
                        ref _credHandle,
                        ref _ctxHandle,
                        IntPtr.Zero,
                        contextFlags,
                        0u,
                        SspiNative.SECURITY_NATIVE_DREP,
                        inSecurityBufferDescPtr,
                        0u,
                        ref _ctxHandle,
                        outSecurityBufferDescPtr,
                        ref outFlags,
                        _expiryPtr);

                    // Output is also forwarded on failure when the returned flags include the
                    // extended-error bit, so a token produced alongside an error still reaches the
                    // server.
                    if (result == (int)SspiNative.SEC_E_OK ||
                        result == (int)SspiNative.SEC_I_CONTINUE_NEEDED ||
                        (result < 0 && (outFlags & SspiNative.ISC_REQ_EXTENDED_ERROR) != 0u))
                    {
                        outBuffers = SspiUtils.ReadSecurityBuffers(outSecurityBufferDescPtr);

                        if (outBuffers.Length > 0 && outBuffers[0].pvBuffer != IntPtr.Zero && outBuffers[0].cbBuffer > 0u)
                        {
                            byte[] outToken = new byte[(int)outBuffers[0].cbBuffer];
                            Marshal.Copy(outBuffers[0].pvBuffer, outToken, 0, outToken.Length);
                            SspiNative.FreeContextBuffer(outBuffers[0].pvBuffer);
                            _connection.Send(outToken, 0, outToken.Length);
                        }
                    }

                    // On SEC_E_INCOMPLETE_MESSAGE none of this runs. dataSize is kept, and the
                    // next pass receives more bytes after the existing ones.
                    if (result != (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE)
                    {
                        if (result == (int)SspiNative.SEC_E_OK)
                        {
                            // Once the handshake completes, any bytes after the final handshake
                            // message sit at the end of receiveBuffer. For example, with dataSize
                            // 500 and 120 extra bytes, the copy starts at offset 380.
                            _isNegotiated = true;
                            SspiNative.SecurityBuffer[] inBuffers = SspiUtils.ReadSecurityBuffers(inSecurityBufferDescPtr);

                            if (inBuffers.Length > 1 && inBuffers[1].BufferType == SspiNative.SECBUFFER_EXTRA && inBuffers[1].cbBuffer > 0u)
                            {
                                SspiNative.SecurityBuffer extraBuffer = inBuffers[1];
                                byte[] extraBytes = new byte[(int)extraBuffer.cbBuffer];
                                System.Buffer.BlockCopy(receiveBuffer, (int)(dataSize - (long)extraBuffer.cbBuffer), extraBytes, 0, extraBytes.Length);
                                _bufferedData = (DataBuffer)extraBytes;
                                return;
                            }

                            // With no trailing bytes, any earlier buffered data is dropped.
                            _bufferedData.Clear();
                            return;
                        }

                        if (result < 0)
                        {
                            throw new Win32Exception(result);
                        }

                        // The same received bytes are retried. dataSize stays nonzero and the
                        // result becomes continue, so the next pass skips the receive.
                        if (result == (int)SspiNative.SEC_I_INCOMPLETE_CREDENTIALS)
                        {
                            result = (int)SspiNative.SEC_I_CONTINUE_NEEDED;
                        }
                        else
                        {
                            // Unconsumed bytes are moved to the front of receiveBuffer for the
                            // next pass. Without them, dataSize 0 forces a fresh receive.
                            _bufferedData.Clear();

                            SspiNative.SecurityBuffer[] inBuffers = SspiUtils.ReadSecurityBuffers(inSecurityBufferDescPtr);

                            if (inBuffers.Length > 1 && inBuffers[1].BufferType == SspiNative.SECBUFFER_EXTRA && inBuffers[1].cbBuffer > 0u)
                            {
                                SspiNative.SecurityBuffer extraBuffer = inBuffers[1];
                                byte[] extraBytes = new byte[(int)extraBuffer.cbBuffer];
                                System.Buffer.BlockCopy(receiveBuffer, (int)(dataSize - (long)extraBuffer.cbBuffer), extraBytes, 0, extraBytes.Length);
                                dataSize = extraBytes.Length;
                                System.Buffer.BlockCopy(extraBytes, 0, receiveBuffer, 0, dataSize);
                            }
                            else
                            {
                                dataSize = 0;
                            }
                        }
                    }
                }
            }
            finally
            {
                // Runs on return and on throw, releasing whatever the last pass allocated.
                if (tokenBufferPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(tokenBufferPtr);
                }

                if (inSecurityBufferDescPtr != IntPtr.Zero)
                {
                    SspiUtils.FreeBuffer(ref inSecurityBufferDescPtr);
                }

                if (outSecurityBufferDescPtr != IntPtr.Zero)
                {
                    SspiUtils.FreeBuffer(ref outSecurityBufferDescPtr);
                }
            }
        }

        /// <summary>
        /// Returns one of the inputs itself, not a new array, when the other is null or empty. Both
        /// null gives null. An empty first with a null second also gives null, because the second
        /// is returned.
        /// </summary>
        public static byte[] CombineByteArray(byte[] first, byte[] second)
        {
            if ((first == null) && (second == null))
            {
                return null;
            }

            if ((first == null) || (first.Length == 0))
            {
                return second;
            }

            if ((second == null) || (second.Length == 0))
            {
                return first;
            }

            byte[] result = new byte[first.Length + second.Length];

            Buffer.BlockCopy(first, 0, result, 0, first.Length);
            Buffer.BlockCopy(second, 0, result, first.Length, second.Length);

            return result;
        }

        /// <summary>
        /// The setter is private, and HandshakeLoop writes the field directly.
        /// </summary>
        public bool LoggedIn
        {
            get { return this._isNegotiated; }
            private set { this._isNegotiated = value; }
        }

        public bool MoreData
        {
            // True while bytes left over from the handshake or from decryption are held.
            get { return _bufferedData.DataLength > 0; }
        }

        public byte[] BufferedData
        {
            // Reading this does not clear the held bytes; ClearBufferedData does that separately.
            get { return this._bufferedData.Value; }
        }

        public void ClearBufferedData()
        {
            this._bufferedData.Clear();
        }

        /// <summary>
        /// Makes the first InitializeSecurityContext call: no existing context, no input buffers,
        /// and the target name. Any result other than continue-needed throws, including SEC_E_OK.
        /// The returned token is copied out and the provider's memory is freed.
        /// </summary>
        private byte[] GetInitialToken()
        {
            uint contextFlags;
            uint outFlags;
            int result;
            IntPtr outSecurityBufferDescPtr = IntPtr.Zero;

            try
            {
                SspiUtils sspiOutUtils = new SspiUtils();

                SspiNative.SecurityBuffer securityBuffer = new SspiNative.SecurityBuffer();
                securityBuffer.cbBuffer = 0u;
                securityBuffer.BufferType = SspiNative.SECBUFFER_TOKEN;
                securityBuffer.pvBuffer = IntPtr.Zero;
                sspiOutUtils.AddSecurityBuffer(securityBuffer);

                outSecurityBufferDescPtr = sspiOutUtils.AllocateBuffers(SspiNative.SECBUFFER_VERSION);

                contextFlags =
                    SspiNative.ISC_REQ_SEQUENCE_DETECT |
                    SspiNative.ISC_REQ_REPLAY_DETECT |
                    SspiNative.ISC_REQ_CONFIDENTIALITY |
                    SspiNative.ISC_REQ_EXTENDED_ERROR |
                    SspiNative.ISC_REQ_ALLOCATE_MEMORY |
                    SspiNative.ISC_REQ_STREAM;

                outFlags = 0u;

                result = SspiNative.InitializeSecurityContext(
                    ref _credHandle,
                    IntPtr.Zero,
                    _targetName,
                    contextFlags,
                    0u,
                    SspiNative.SECURITY_NATIVE_DREP,
                    IntPtr.Zero,
                    0u,
                    ref _ctxHandle,
                    outSecurityBufferDescPtr,
                    ref outFlags,
                    _expiryPtr);

                if (result != (int)SspiNative.SEC_I_CONTINUE_NEEDED)
                {
                    throw new Win32Exception(result);
                }

                // Set right after the context exists and before the token check, so a throw below
                // still lets Dispose delete the context.
                _ctxDone = true;

                SspiNative.SecurityBuffer[] buffers = SspiUtils.ReadSecurityBuffers(outSecurityBufferDescPtr);

                if (buffers.Length > 0 && buffers[0].cbBuffer > 0u && buffers[0].pvBuffer != IntPtr.Zero)
                {
                    byte[] secBufferBytes = new byte[(int)buffers[0].cbBuffer];
                    Marshal.Copy(buffers[0].pvBuffer, secBufferBytes, 0, (int)buffers[0].cbBuffer);
                    SspiNative.FreeContextBuffer(buffers[0].pvBuffer);
                    return secBufferBytes;
                }

                // Reached when the provider returned no token bytes; the error code used is
                // SEC_I_INCOMPLETE_CREDENTIALS.
                throw new Win32Exception((int)SspiNative.SEC_I_INCOMPLETE_CREDENTIALS);
            }
            finally
            {
                if (outSecurityBufferDescPtr != IntPtr.Zero)
                {
                    SspiUtils.FreeBuffer(ref outSecurityBufferDescPtr);
                    outSecurityBufferDescPtr = IntPtr.Zero;
                }
            }
        }

        /// <summary>
        /// Call after the handshake and before EncryptMessage. It stores the stream sizes and
        /// returns one less than the maximum message, so a maximum of 16384 returns 16383.
        /// </summary>
        public int GetMaxMessageLength()
        {
            int result = SspiNative.QueryContextAttributes(
                ref this._ctxHandle,
                SspiNative.SECPKG_ATTR_STREAM_SIZES,
                ref this._streamSizes);

            if (result < 0)
            {
                throw new Win32Exception(result);
            }

            return (int)_streamSizes.cbMaximumMessage - 1;
        }

        /// <summary>
        /// Lays out header, plaintext and trailer in one contiguous unmanaged block that the
        /// provider encrypts in place. For example, with a 5-byte header, count 100 and a 36-byte
        /// trailer, the data sits at offset 5 and the trailer at offset 105.
        /// </summary>
        public byte[] EncryptMessage(byte[] buffer, int offset, int count)
        {
            IntPtr dataBufferPtr = IntPtr.Zero;
            IntPtr inSecurityBufferDescPtr = IntPtr.Zero;

            byte[] encryptedBytes;

            try
            {
                // Uses the same limit that GetMaxMessageLength reports.
                if (count > _streamSizes.cbMaximumMessage - 1u)
                {
                    throw new ArgumentOutOfRangeException("input");
                }

                dataBufferPtr = Marshal.AllocHGlobal(
                    (int)(_streamSizes.cbHeader + _streamSizes.cbMaximumMessage + _streamSizes.cbTrailer));

                IntPtr dataBufferPtr2 = new IntPtr(dataBufferPtr.ToInt64() + (int)_streamSizes.cbHeader);

                Marshal.Copy(buffer, offset, dataBufferPtr2, count);

                SspiUtils sspiInUtils = new SspiUtils();

                sspiInUtils.AddSecurityBuffer(
                    new SspiNative.SecurityBuffer
                    {
                        BufferType = SspiNative.SECBUFFER_STREAM_HEADER,
                        cbBuffer = _streamSizes.cbHeader,
                        pvBuffer = dataBufferPtr
                    });

                sspiInUtils.AddSecurityBuffer(
                    new SspiNative.SecurityBuffer
                    {
                        BufferType = SspiNative.SECBUFFER_DATA,
                        cbBuffer = (uint)count,
                        pvBuffer = dataBufferPtr2
                    });

                sspiInUtils.AddSecurityBuffer(
                    new SspiNative.SecurityBuffer
                    {
                        BufferType = SspiNative.SECBUFFER_STREAM_TRAILER,
                        cbBuffer = _streamSizes.cbTrailer,
                        pvBuffer = new IntPtr(dataBufferPtr2.ToInt64() + count)
                    });

                // The fourth, empty entry completes the four-buffer descriptor given to the
                // provider.
                sspiInUtils.AddSecurityBuffer(
                    new SspiNative.SecurityBuffer
                    {
                        BufferType = SspiNative.SECBUFFER_EMPTY,
                        cbBuffer = 0u,
                        pvBuffer = IntPtr.Zero
                    });

                inSecurityBufferDescPtr = sspiInUtils.AllocateBuffers(SspiNative.SECBUFFER_VERSION);

                int result = SspiNative.EncryptMessage(ref this._ctxHandle, 0u, inSecurityBufferDescPtr, 0u);

                if (result < 0)
                {
                    throw new Win32Exception(result);
                }

                SspiNative.SecurityBuffer[] dataBuffers = SspiUtils.ReadSecurityBuffers(inSecurityBufferDescPtr);

                // The sizes are read back after encryption, because the provider sets the final
                // header, data and trailer lengths. Copying them contiguously from the block start
                // relies on the three buffers being adjacent.
                int length = (int)(dataBuffers[0].cbBuffer + dataBuffers[1].cbBuffer + dataBuffers[2].cbBuffer);
                byte[] outBytes = new byte[length];
                Marshal.Copy(dataBufferPtr, outBytes, 0, length);

                encryptedBytes = outBytes;
            }
            finally
            {
                if (dataBufferPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(dataBufferPtr);
                }

                if (inSecurityBufferDescPtr != IntPtr.Zero)
                {
                    SspiUtils.FreeBuffer(ref inSecurityBufferDescPtr);
                }
            }

            return encryptedBytes;
        }

        /// <summary>
        /// Returns null when the record is incomplete, so the caller must call again with more
        /// bytes, and also on renegotiation. Otherwise it returns the plaintext, which is null if
        /// no data buffer came back. Surplus ciphertext is added to the buffered data.
        /// </summary>
        public byte[] DecryptMessage(byte[] buffer, int offset, int count, ref bool requiredReconnect)
        {
            IntPtr dataBufferPtr = IntPtr.Zero;
            IntPtr outSecurityBufferDescPtr = IntPtr.Zero;

            byte[] decryptedBytes;

            try
            {
                dataBufferPtr = Marshal.AllocHGlobal(count + 1);

                Marshal.Copy(buffer, offset, dataBufferPtr, count);

                SspiUtils sspiOutUtils = new SspiUtils();

                // The data buffer holds the ciphertext; the three empty entries let the provider
                // report header, trailer and extra bytes.
                sspiOutUtils.AddSecurityBuffer(
                    new SspiNative.SecurityBuffer
                    {
                        BufferType = SspiNative.SECBUFFER_DATA,
                        cbBuffer = (uint)count,
                        pvBuffer = dataBufferPtr
                    });

                for (int i = 1; i <= 3; i++)
                {
                    sspiOutUtils.AddSecurityBuffer(
                        new SspiNative.SecurityBuffer
                        {
                            BufferType = SspiNative.SECBUFFER_EMPTY,
                            cbBuffer = 0u,
                            pvBuffer = IntPtr.Zero
                        });
                }

                outSecurityBufferDescPtr = sspiOutUtils.AllocateBuffers(SspiNative.SECBUFFER_VERSION);

                uint qop = 0u;
                int result = SspiNative.DecryptMessage(ref this._ctxHandle, outSecurityBufferDescPtr, 0u, ref qop);

                if (result == (int)SspiNative.SEC_E_INCOMPLETE_MESSAGE)
                {
                    return null;
                }

                if (result < 0)
                {
                    throw new Win32Exception(result);
                }

                byte[] byteData = null;
                byte[] byteExtra = null;

                SspiNative.SecurityBuffer[] buffers = SspiUtils.ReadSecurityBuffers(outSecurityBufferDescPtr);

                // Only the first non-empty DATA buffer and the first non-empty EXTRA buffer are
                // copied out.
                for (int i = 0; i < buffers.Length; i++)
                {
                    SspiNative.SecurityBuffer securityBuffer = buffers[i];

                    if (byteData == null && securityBuffer.BufferType == SspiNative.SECBUFFER_DATA &&
                        securityBuffer.cbBuffer > 0u && securityBuffer.pvBuffer != IntPtr.Zero)
                    {
                        byteData = new byte[(int)securityBuffer.cbBuffer];
                        Marshal.Copy(securityBuffer.pvBuffer, byteData, 0, byteData.Length);
                    }
                    else if (byteExtra == null && securityBuffer.BufferType == SspiNative.SECBUFFER_EXTRA &&
                        securityBuffer.cbBuffer > 0u && securityBuffer.pvBuffer != IntPtr.Zero)
                    {
                        byteExtra = new byte[(int)securityBuffer.cbBuffer];
                        Marshal.Copy(securityBuffer.pvBuffer, byteExtra, 0, byteExtra.Length);
                    }
                }

                // Bytes past the record go to the handshake loop as its starting input. The caller
                // is told through requiredReconnect and gets no plaintext.
                if (result == (int)SspiNative.SEC_I_RENEGOTIATE)
                {
                    HandshakeLoop(byteExtra);
                    requiredReconnect = true;
                    return null;
                }

                if (byteExtra != null)
                {
                    // Extra bytes are appended, not replacing earlier ones, so they build up until
                    // ClearBufferedData is called.
                    _bufferedData = DataBuffer.Append(_bufferedData, byteExtra, 0, byteExtra.Length);
                }

                decryptedBytes = byteData;
            }
            finally
            {
                if (dataBufferPtr != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(dataBufferPtr);
                }

                if (outSecurityBufferDescPtr != IntPtr.Zero)
                {
                    SspiUtils.FreeBuffer(ref outSecurityBufferDescPtr);
                }
            }

            return decryptedBytes;
        }

        /// <summary>
        /// Each release resets its marker, so calling this again does nothing. Handles that were
        /// never created are skipped.
        /// </summary>
        public void Dispose()
        {
            if (_expiryPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_expiryPtr);
                _expiryPtr = IntPtr.Zero;
            }

            if (_ctxDone)
            {
                SspiNative.DeleteSecurityContext(ref _ctxHandle);
                _ctxDone = false;
            }

            if (_credDone)
            {
                SspiNative.FreeCredentialsHandle(ref _credHandle);
                _credDone = false;
            }
        }

        /// <summary>
        /// Stays zero until Initialize allocates it, which is what lets Dispose skip freeing it.
        /// </summary>
        private IntPtr _expiryPtr = IntPtr.Zero;
        private string _targetName = "";
        /// <summary>
        /// Starts empty. It is filled by the handshake's trailing bytes and by decryption surplus.
        /// </summary>
        private DataBuffer _bufferedData = new DataBuffer();
    }
}
