/*
 * Drives the client side of a Windows SSPI handshake for a chosen security package. Initialize
 * looks up the package's maximum token size, allocates one unmanaged output buffer of that size
 * and packs the user, domain and password into a native identity structure. Each GetNextToken call
 * acquires an outbound credential handle if no context exists yet, passes the server's last token
 * to InitializeSecurityContext and returns the client token to send, with ContinueNeeded saying
 * whether another round is expected. Initialize must come before GetNextToken, and Release frees
 * the unmanaged buffers, strings and handles.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using IxneVexMail;
using SecBufferDescBuilder = IxneVexMail.SecBufferList;

internal sealed class SspiAuthenticator
{
    /// <summary>
    /// Set after the first successful InitializeSecurityContext call; later calls then pass the
    /// existing context and the server token, and AcquireCredentials stops acquiring.
    /// </summary>
    private bool contextStarted;

    /// <summary>
    /// These two flags record which native handles exist, so Release deletes only what was created.
    /// </summary>
    private bool credentialsAcquired;

    private bool contextCreated;

    private SspiNative.SecHandle credentialHandle;

    private SspiNative.SecHandle contextHandle;

    /// <summary>
    /// The package's maximum token size, announced to SSPI as the capacity of the output token
    /// buffer.
    /// </summary>
    private uint maxTokenSize;

    private SspiNative.SecWinntAuthIdentity authIdentity;

    private bool continueNeeded;

    /// <summary>
    /// Unmanaged buffer reused for every output token, allocated in Initialize with one byte beyond
    /// maxTokenSize.
    /// </summary>
    private IntPtr tokenBuffer = IntPtr.Zero;

    private string packageName = "";

    /// <summary>
    /// Unmanaged space for expiry times, sized for two TimeStampInfo structures and shared by the
    /// credential and context calls.
    /// </summary>
    private IntPtr expiry = IntPtr.Zero;

    /// <summary>
    /// Native copy of authIdentity given to AcquireCredentialsHandle; it stays zero when no
    /// explicit identity is set.
    /// </summary>
    private IntPtr authIdentityPtr = IntPtr.Zero;

    public SspiAuthenticator()
    {
    }

    public void Initialize(string packageName, string userName, string password)
    {
        IntPtr packageInfo = IntPtr.Zero;
        this.packageName = packageName;
        int status = SspiNative.QuerySecurityPackageInfo(this.packageName, ref packageInfo);
        if (status != SspiNative.SecEOk)
        {
            throw new Win32Exception(status);
        }
        // The package info lives in a buffer owned by SSPI, so it is copied into a managed struct
        // and freed at once, keeping only MaxToken.
        SspiNative.SecPkgInfo info = (SspiNative.SecPkgInfo)Marshal.PtrToStructure(packageInfo, typeof(SspiNative.SecPkgInfo));
        SspiNative.FreeContextBuffer(packageInfo);
        uint maxToken = info.MaxToken;
        this.tokenBuffer = Marshal.AllocHGlobal((int)maxToken + 1);
        this.maxTokenSize = maxToken;
        this.SetIdentity(userName, password);
    }

    private void SetIdentity(string userName, string password)
    {
        string user;
        string domain;
        int atIndex;
        int slashIndex;
        // A user name and password that both equal NTLM (case ignored), or are both empty, leave
        // no explicit identity; the null identity pointer makes AcquireCredentialsHandle use the
        // caller's logon credentials.
        if (string.Compare(userName, "NTLM", true) == 0)
        {
            if (string.Compare(password, "NTLM", true) == 0)
            {
                return;
            }
        }
        if (string.IsNullOrEmpty(userName))
        {
            if (string.IsNullOrEmpty(password))
            {
                return;
            }
        }
        // BSTRs hold UTF-16 text, so the identity is flagged as Unicode.
        this.authIdentity.Flags = (uint)SspiNative.SecWinntAuthIdentityUnicode;
        slashIndex = userName.IndexOfAny("\\/".ToCharArray());
        if (slashIndex == -1)
        {
            atIndex = userName.IndexOf('@');
            if (atIndex != -1)
            {
                user = userName.Substring(0, atIndex).Trim();
                domain = userName.Substring(atIndex + 1).Trim();
            }
            else
            {
                user = userName;
                domain = "";
            }
        }
        else
        {
            domain = userName.Substring(0, slashIndex).Trim();
            user = userName.Substring(slashIndex + 1).Trim();
        }
        this.authIdentity.User = Marshal.StringToBSTR(user);
        // The lengths are character counts, not byte counts, matching the Unicode flag.
        this.authIdentity.UserLength = (uint)user.Length;
        this.authIdentity.Domain = (domain.Length != 0 ? Marshal.StringToBSTR(domain) : IntPtr.Zero);
        this.authIdentity.DomainLength = (uint)domain.Length;
        this.authIdentity.Password = Marshal.StringToBSTR(password);
        this.authIdentity.PasswordLength = (uint)password.Length;
        // The struct is copied into unmanaged memory but its BSTR pointers are shared with
        // authIdentity, which is why Release frees them through authIdentity.
        this.authIdentityPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.SecWinntAuthIdentity)));
        Marshal.StructureToPtr<SspiNative.SecWinntAuthIdentity>(this.authIdentity, this.authIdentityPtr, false);
    }

    private void AcquireCredentials()
    {
        int status;
        // Once a context exists the credential handle is kept, so only calls before the first
        // successful step reach AcquireCredentialsHandle.
        if (this.contextStarted)
        {
            return;
        }
        this.expiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SspiNative.TimeStampInfo)) * 2);
        // Negative SSPI status values are failures; any non-negative value counts as success here.
        status = SspiNative.AcquireCredentialsHandle(null, this.packageName, SspiNative.CredOutbound, IntPtr.Zero, this.authIdentityPtr, IntPtr.Zero, IntPtr.Zero, ref this.credentialHandle, this.expiry);
        if (status >= 0)
        {
            this.credentialsAcquired = true;
        }
        else
        {
            throw new Win32Exception(status);
        }
    }

    public bool ContinueNeeded
    {
        get
        {
            return this.continueNeeded;
        }
        private set
        {
            this.continueNeeded = value;
        }
    }

    public byte[] GetNextToken(byte[] serverToken)
    {
        byte[] result;
        int status;
        uint contextRequirements;
        uint contextAttributes;
        IntPtr inputDesc;
        IntPtr outputDesc;
        IntPtr inputBuffer;
        AcquireCredentials();
        result = null;
        status = 0;
        contextRequirements = 0;
        contextAttributes = 0;
        inputDesc = IntPtr.Zero;
        outputDesc = IntPtr.Zero;
        inputBuffer = IntPtr.Zero;
        try
        {
            // A null or empty server token leaves inputDesc zero; the first round passes no input
            // in any case.
            if (serverToken != null)
            {
                if (serverToken.Length != 0)
                {
                    inputBuffer = Marshal.AllocHGlobal(serverToken.Length + 1);
                    Marshal.Copy(serverToken, 0, inputBuffer, serverToken.Length);
                    SecBufferDescBuilder inputBuilder = new SecBufferDescBuilder();
                    inputBuilder.Add(new SspiNative.SecBuffer()
                    {
                        BufferSize = (uint)serverToken.Length,
                        BufferType = SspiNative.SecBufferToken,
                        Buffer = inputBuffer
                    });
                    inputDesc = inputBuilder.Allocate(0);
                }
            }
            SecBufferDescBuilder outputBuilder = new SecBufferDescBuilder();
            // The buffer announces the full maximum size; SSPI rewrites BufferSize with the real
            // token length, which is read back below.
            SspiNative.SecBuffer outputBuffer = new SspiNative.SecBuffer()
            {
                BufferSize = this.maxTokenSize,
                BufferType = SspiNative.SecBufferToken,
                Buffer = this.tokenBuffer
            };
            outputBuilder.Add(outputBuffer);
            outputDesc = outputBuilder.Allocate(0);
            // The first round passes no existing context; later rounds pass the current context
            // and the server token, and SSPI updates contextHandle in place.
            if (!this.contextStarted)
            {
                status = SspiNative.InitializeSecurityContext(ref this.credentialHandle, IntPtr.Zero, IntPtr.Zero, contextRequirements, 0, SspiNative.SecurityNativeDrep, IntPtr.Zero, 0, ref this.contextHandle, outputDesc, ref contextAttributes, this.expiry);
            }
            else
            {
                status = SspiNative.InitializeSecurityContext(ref this.credentialHandle, ref this.contextHandle, IntPtr.Zero, contextRequirements, 0, SspiNative.SecurityNativeDrep, inputDesc, 0, ref this.contextHandle, outputDesc, ref contextAttributes, this.expiry);
            }
            if (status < 0)
            {
                throw new Win32Exception(status);
            }
            this.contextCreated = true;
            // These statuses mean the output token must go through CompleteAuthToken before it is
            // sent.
            if (status == SspiNative.SecICompleteAndContinue || status == SspiNative.SecICompleteNeeded)
            {
                int completeStatus = SspiNative.CompleteAuthToken(ref this.contextHandle, outputDesc);
                if (completeStatus < 0)
                {
                    throw new Win32Exception(completeStatus);
                }
            }
            // The descriptor is read back from unmanaged memory because SSPI stored the new length
            // there; its first buffer is the token.
            SspiNative.SecBufferDesc outputDescriptor = (SspiNative.SecBufferDesc)Marshal.PtrToStructure(outputDesc, typeof(SspiNative.SecBufferDesc));
            SspiNative.SecBuffer tokenInfo = (SspiNative.SecBuffer)Marshal.PtrToStructure(outputDescriptor.Buffers, typeof(SspiNative.SecBuffer));
            if (!this.contextStarted)
            {
                this.contextStarted = true;
            }
            // Only the written bytes are copied, so a 512-byte token in a 12000-byte buffer yields
            // a 512-byte array.
            byte[] token = new byte[tokenInfo.BufferSize];
            Marshal.Copy(this.tokenBuffer, token, 0, token.Length);
            result = token;
            // Any success status other than SEC_E_OK or SEC_I_COMPLETE_NEEDED means the server
            // must answer and GetNextToken be called again.
            this.ContinueNeeded = status != SspiNative.SecEOk && status != SspiNative.SecICompleteNeeded;
        }
        finally
        {
            // The descriptors and the input copy are freed on every path, including thrown errors;
            // tokenBuffer is kept for the next round.
            if (inputDesc != IntPtr.Zero)
            {
                SecBufferDescBuilder.Free(ref inputDesc);
            }
            if (outputDesc != IntPtr.Zero)
            {
                SecBufferDescBuilder.Free(ref outputDesc);
            }
            if (inputBuffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(inputBuffer);
            }
        }
        return result;
    }

    /// <summary>
    /// Each pointer is zeroed and each flag cleared after freeing, so calling Release again frees
    /// nothing twice.
    /// </summary>
    public void Release()
    {
        if (this.authIdentityPtr != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(this.authIdentityPtr);
            this.authIdentityPtr = IntPtr.Zero;
        }
        if (this.tokenBuffer != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(this.tokenBuffer);
            this.tokenBuffer = IntPtr.Zero;
        }
        if (this.expiry != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(this.expiry);
            this.expiry = IntPtr.Zero;
        }
        if (this.contextCreated)
        {
            // The security context is deleted before the credential handle it was built from is
            // freed.
            SspiNative.DeleteSecurityContext(ref this.contextHandle);
            this.contextCreated = false;
        }
        if (this.credentialsAcquired)
        {
            SspiNative.FreeCredentialsHandle(ref this.credentialHandle);
            this.credentialsAcquired = false;
        }
        if (this.authIdentity.User != IntPtr.Zero)
        {
            Marshal.FreeBSTR(this.authIdentity.User);
            this.authIdentity.User = IntPtr.Zero;
        }
        if (this.authIdentity.Domain != IntPtr.Zero)
        {
            Marshal.FreeBSTR(this.authIdentity.Domain);
            this.authIdentity.Domain = IntPtr.Zero;
        }
        if (this.authIdentity.Password != IntPtr.Zero)
        {
            Marshal.FreeBSTR(this.authIdentity.Password);
            this.authIdentity.Password = IntPtr.Zero;
        }
    }
}
