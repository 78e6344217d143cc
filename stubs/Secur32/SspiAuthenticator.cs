// Stand-in for SspiAuthenticator (003_IxneVexMail/src/SspiAuthenticator.cs), the Windows SSPI NTLM client over
// secur32.dll that the proxy connector (zwjmhpxv) uses only when an HTTP proxy asks for NTLM. secur32 does not
// exist here: it refuses, so such a proxy fails with this message; Basic proxy authentication and SOCKS work.
using System;

internal sealed class SspiAuthenticator
{
    public void Initialize(string packageName, string userName, string password)
    {
        throw new PlatformNotSupportedException("NTLM (SSPI, secur32.dll) is not available on this system.");
    }

    public byte[] GetNextToken(byte[] serverToken)
    {
        throw new PlatformNotSupportedException("NTLM (SSPI, secur32.dll) is not available on this system.");
    }

    public void Release()
    {
    }
}
