/*
 * Runs the client side of an SSPI authentication exchange through Win32ProxyDll calls. Initialize
 * must come first: it asks the named package for its maximum token size, allocates one native
 * output buffer of that size, and may build an explicit identity. Each ProcessChallenge call then
 * feeds the server's challenge bytes to InitializeSecurityContext, acquiring the credentials
 * handle on the first call, and returns the token to send back while updating Authenticated. The
 * native buffers, handles and identity strings live in fields shared across calls until CleanUp
 * releases them.
 */
using System;
using System.Net.Sockets;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace IxneVexMailCom
{
internal sealed class SecurityBinder
{
    /// <summary>
    /// Set after the first successful InitializeSecurityContext; from then on ClientSetup does
    /// nothing and later rounds continue the existing context with the challenge as input.
    /// </summary>
    private bool m_bContextStarted;
    /// <summary>
    /// These two flags track which native handles exist so CleanUp releases only those.
    /// </summary>
    private bool m_bCreatedCredHandle;
    private bool m_bCreatedClientContext;
    private Win32ProxyDll.SecurityHandle m_CredentialsHandle;
    private Win32ProxyDll.SecurityHandle m_ClientContextHandle;
    /// <summary>
    /// Capacity in bytes reported to SSPI for the output token; it equals the package's cbMaxToken,
    /// one byte less than the m_szMessage block.
    /// </summary>
    private uint m_lMsgLength;
    private Win32ProxyDll.SEC_WINNT_AUTH_IDENTITY m_authIdentity;
    private bool m_bAuthenticated;
    /// <summary>
    /// Native output token buffer, reused on every round and copied out before returning.
    /// </summary>
    private IntPtr m_szMessage = IntPtr.Zero;
    private String m_szPackageName = "";
    private IntPtr m_pExpiry = IntPtr.Zero;
    /// <summary>
    /// Stays IntPtr.Zero when no explicit identity was built, so AcquireCredentialsHandle receives
    /// no auth data and SSPI uses the caller's logon credentials.
    /// </summary>
    private IntPtr m_pAuthIdentity = IntPtr.Zero;

    public SecurityBinder()
    {

    }

    public void Initialize(string packageName, string user, string password)
    {
        IntPtr pPkgInfo = IntPtr.Zero;
        int intRet = 0;
        m_szPackageName = packageName;

        intRet = Win32ProxyDll.QuerySecurityPackageInfo(m_szPackageName, ref pPkgInfo);
        if (intRet != (int)Win32ProxyDll.SecurityStatus.OK)
        {
            throw new Win32Exception(intRet);
        }

        // The package info is needed only for cbMaxToken; it is copied into a managed struct first
        // because FreeContextBuffer releases the native block right after.
        Win32ProxyDll.SecPkgInfo pkgInfo = (Win32ProxyDll.SecPkgInfo)Marshal.PtrToStructure(pPkgInfo, typeof(Win32ProxyDll.SecPkgInfo));
        Win32ProxyDll.FreeContextBuffer(pPkgInfo);
        uint cbMaxToken = pkgInfo.cbMaxToken;

        // The output buffer is sized once here, so every token ProcessChallenge produces must fit
        // in cbMaxToken bytes.
        m_szMessage = Marshal.AllocHGlobal((int)cbMaxToken + 1);
        m_lMsgLength = cbMaxToken;
        SetAuthIdentity(user, password);
    }

    private void SetAuthIdentity(string user, string password)
    {
        string userName = "";
        string domain = "";
        int pos = 0;

        // Both user and password equal to NTLM in any case, or both empty, mean no explicit
        // identity: the method returns with m_pAuthIdentity still zero.
        if (string.Compare(user, "NTLM", true) == 0 && string.Compare(password, "NTLM", true) == 0)
        {
            return;
        }

        if (string.IsNullOrEmpty(user) && string.IsNullOrEmpty(password))
        {
            return;
        }

        // UNICODE matches the BSTR strings below, which hold UTF-16 text; the lengths are
        // character counts without the terminator.
        m_authIdentity.Flags = (uint)Win32ProxyDll.SEC_WINNT_AUTH_IDENTITY_UNICODE;

        userName = user;
        domain = "";
        pos = user.IndexOfAny("\\/".ToCharArray());
        if (pos != -1)
        {
            domain = user.Substring(0, pos).Trim();
            userName = user.Substring(pos + 1).Trim();
        }
        else if ((pos = user.IndexOf('@')) != -1)
        {
            userName = user.Substring(0, pos).Trim();
            domain = user.Substring(pos + 1).Trim();
        }

        m_authIdentity.User = Marshal.StringToBSTR(userName);
        m_authIdentity.UserLength = (uint)userName.Length;
        m_authIdentity.Domain = (domain.Length == 0) ? IntPtr.Zero : Marshal.StringToBSTR(domain);
        m_authIdentity.DomainLength = (uint)domain.Length;
        m_authIdentity.Password = Marshal.StringToBSTR(password);
        m_authIdentity.PasswordLength = (uint)password.Length;

        // The struct is copied into native memory for AcquireCredentialsHandle; the copy holds the
        // same BSTR pointers, which CleanUp frees through m_authIdentity, not through this block.
        m_pAuthIdentity = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32ProxyDll.SEC_WINNT_AUTH_IDENTITY)));
        Marshal.StructureToPtr(m_authIdentity, m_pAuthIdentity, false);
    }

    private void ClientSetup()
    {
        int intRet;

        // Credentials are acquired once per exchange; after the first successful round this
        // returns immediately.
        if (m_bContextStarted)
        {
            return;
        }

        m_pExpiry = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Win32ProxyDll.SECURITY_INTEGER)) * 2);

        // Acquire Client Credentials
        intRet = 0;
        intRet = Win32ProxyDll.AcquireCredentialsHandle(null, m_szPackageName, Win32ProxyDll.SecurityCredentialsOutbound, IntPtr.Zero, m_pAuthIdentity, IntPtr.Zero, IntPtr.Zero, ref m_CredentialsHandle, m_pExpiry);

        // Negative SSPI statuses are errors; nonnegative ones, including informational codes,
        // count as success.
        if (intRet < 0)
        {
            throw new Win32Exception(intRet);
        }

        m_bCreatedCredHandle = true;
    }

    public bool Authenticated
    {
        get
        {
            return m_bAuthenticated;
        }
        private set
        {
            m_bAuthenticated = value;
        }
    }

    public byte[] ProcessChallenge(byte[] sChallenge)
    {
        uint contextAttr = 0, contextReq = 0;
        IntPtr tpSecurityBuffer = IntPtr.Zero;
        IntPtr tpChallenge = IntPtr.Zero;
        IntPtr tpSecurityBufferInput = IntPtr.Zero;
        int intRet = 0;

        ClientSetup();

        try
        {
            byte[] sRet = null;
            // An input descriptor is built only for a non-empty challenge; it wraps a native copy
            // of the bytes as a single token buffer.
            if ((sChallenge != null) && (sChallenge.Length > 0))
            {
                tpChallenge = Marshal.AllocHGlobal((sChallenge.Length) + 1);
                Marshal.Copy(sChallenge, 0, tpChallenge, sChallenge.Length);

                SecurityBufferList inputBuffers = new SecurityBufferList();
                Win32ProxyDll.SecurityBuffer tInputSecurityBuffer = new Win32ProxyDll.SecurityBuffer();
                tInputSecurityBuffer.cbBuffer = (uint)sChallenge.Length;
                tInputSecurityBuffer.BufferType = Win32ProxyDll.SecurityBufferToken;
                tInputSecurityBuffer.pvBuffer = tpChallenge;
                inputBuffers.Add(tInputSecurityBuffer);

                tpSecurityBufferInput = inputBuffers.ToDescriptor(0u);
            }

            // Prepare output buffers
            SecurityBufferList outputBuffers = new SecurityBufferList();
            Win32ProxyDll.SecurityBuffer tSecurityBuffer = new Win32ProxyDll.SecurityBuffer();
            // The output descriptor offers the whole m_szMessage buffer each round; SSPI
            // overwrites it and shrinks cbBuffer to the length of the token it wrote.
            tSecurityBuffer.cbBuffer = m_lMsgLength;
            tSecurityBuffer.BufferType = Win32ProxyDll.SecurityBufferToken;
            tSecurityBuffer.pvBuffer = m_szMessage;
            outputBuffers.Add(tSecurityBuffer);

            tpSecurityBuffer = outputBuffers.ToDescriptor(0u);

            // Later rounds pass the existing context and the challenge; the first round passes no
            // context and no input, producing the opening token.
            if (m_bContextStarted)
            {
                intRet = Win32ProxyDll.InitializeSecurityContext(ref m_CredentialsHandle,
                                                     ref m_ClientContextHandle,
                                                     IntPtr.Zero,
                                                     contextReq,
                                                     0u,
                                                     Win32ProxyDll.SECURITY_NETWORK_DREP,
                                                     tpSecurityBufferInput,
                                                     0u,
                                                     ref m_ClientContextHandle,
                                                     tpSecurityBuffer,
                                                     ref contextAttr,
                                                     m_pExpiry);
            }
            else
            {
                intRet = Win32ProxyDll.InitializeSecurityContext(ref m_CredentialsHandle,
                                                     IntPtr.Zero,
                                                     IntPtr.Zero,
                                                     contextReq,
                                                     0u,
                                                     Win32ProxyDll.SECURITY_NETWORK_DREP,
                                                     IntPtr.Zero,
                                                     0u,
                                                     ref m_ClientContextHandle,
                                                     tpSecurityBuffer,
                                                     ref contextAttr,
                                                     m_pExpiry);
            }

            if (intRet < 0)
            {
                throw new Win32Exception(intRet);
            }

            m_bCreatedClientContext = true;
            // These two statuses mean the token must be finished with CompleteAuthToken before it
            // is sent.
            if (intRet == (int)Win32ProxyDll.SecurityStatus.CompleteNeeded || intRet == (int)Win32ProxyDll.SecurityStatus.CompAndContinue)
            {
                int completeRet = Win32ProxyDll.CompleteAuthToken(ref m_ClientContextHandle, tpSecurityBuffer);
                if (completeRet < 0)
                {
                    throw new System.ComponentModel.Win32Exception(completeRet);
                }
            }

            // The produced length lives in the native descriptor's buffer entry, so it is read
            // back from there; the managed tSecurityBuffer still holds the full capacity.
            Win32ProxyDll.SecurityBufferDescriptor outputBufferDescriptor = (Win32ProxyDll.SecurityBufferDescriptor)Marshal.PtrToStructure(tpSecurityBuffer, typeof(Win32ProxyDll.SecurityBufferDescriptor));

            tSecurityBuffer = (Win32ProxyDll.SecurityBuffer)Marshal.PtrToStructure(outputBufferDescriptor.pBuffers, typeof(Win32ProxyDll.SecurityBuffer));

            if (!m_bContextStarted)
            {
                m_bContextStarted = true;
            }

            // Statuses are checked on the InitializeSecurityContext result, which CompleteAuthToken
            // does not replace.
            Authenticated = intRet != (int)Win32ProxyDll.SecurityStatus.ContinueNeeded
                 && intRet != (int)Win32ProxyDll.SecurityStatus.CompAndContinue;

            // Copies only the written bytes, e.g. a 40-byte token out of a buffer of cbMaxToken
            // bytes.
            sRet = new byte[tSecurityBuffer.cbBuffer];
            Marshal.Copy(m_szMessage, sRet, 0, sRet.Length);
            return sRet;
        }
        finally
        {
            // The descriptors and the challenge copy belong to this call and are freed even when a
            // status throws; m_szMessage stays for the next round.
            if (tpSecurityBufferInput != IntPtr.Zero)
            {
                SecurityBufferList.Free(ref tpSecurityBufferInput);
            }

            if (tpSecurityBuffer != IntPtr.Zero)
            {
                SecurityBufferList.Free(ref tpSecurityBuffer);
            }

            if (tpChallenge != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(tpChallenge);
            }
        }

    }

    /// <summary>
    /// Releases the native memory, context, credentials and identity strings and resets each
    /// pointer or flag, so a second call does nothing further; the context is deleted before its
    /// credentials handle is freed.
    /// </summary>
    public void CleanUp()
    {
        if (m_pAuthIdentity != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(m_pAuthIdentity);
            m_pAuthIdentity = IntPtr.Zero;
        }
        if (m_szMessage != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(m_szMessage);
            m_szMessage = IntPtr.Zero;
        }
        if (m_pExpiry != IntPtr.Zero)
        {
            Marshal.FreeHGlobal(m_pExpiry);
            m_pExpiry = IntPtr.Zero;
        }
        if (m_bCreatedClientContext)
        {
            Win32ProxyDll.DeleteSecurityContext(ref m_ClientContextHandle);
            m_bCreatedClientContext = false;
        }
        if (m_bCreatedCredHandle)
        {
            Win32ProxyDll.FreeCredentialsHandle(ref m_CredentialsHandle);
            m_bCreatedCredHandle = false;
        }
        // The identity strings are freed separately because freeing m_pAuthIdentity released only
        // the struct copy.
        if (m_authIdentity.User != IntPtr.Zero)
        {
            Marshal.FreeBSTR(m_authIdentity.User);
            m_authIdentity.User = IntPtr.Zero;
        }

        if (m_authIdentity.Domain != IntPtr.Zero)
        {
            Marshal.FreeBSTR(m_authIdentity.Domain);
            m_authIdentity.Domain = IntPtr.Zero;
        }
        if (m_authIdentity.Password != IntPtr.Zero)
        {
            Marshal.FreeBSTR(m_authIdentity.Password);
            m_authIdentity.Password = IntPtr.Zero;
        }
    }
}

}
