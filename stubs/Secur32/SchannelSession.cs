// Stand-in for SchannelSession (003_IxneVexMail/src/Runtime.InteropServices.cs), the Windows SChannel TLS
// session over secur32.dll that the connection (zwjmhpxr) uses only when MailClient.NativeSSLMode is set.
// secur32 does not exist here: it refuses, and the managed SslStream path (NativeSSLMode false) does the TLS work.
using System;

internal sealed class SchannelSession
{
    public void Initialize(nint certificateContext, string serverName, zwjmhpxr connection)
    {
        throw new PlatformNotSupportedException("Native SSL (SChannel, secur32.dll) is not available on this system; set NativeSSLMode to false.");
    }

    public void Handshake()
    {
        throw new PlatformNotSupportedException("Native SSL (SChannel, secur32.dll) is not available on this system; set NativeSSLMode to false.");
    }

    public bool HasExtraData => false;

    public byte[] ExtraData => new byte[0];

    public void ClearExtraData()
    {
    }

    public int GetMaxMessageSize()
    {
        throw new PlatformNotSupportedException("Native SSL (SChannel, secur32.dll) is not available on this system; set NativeSSLMode to false.");
    }

    public byte[] Encrypt(byte[] data, int offset, int count)
    {
        throw new PlatformNotSupportedException("Native SSL (SChannel, secur32.dll) is not available on this system; set NativeSSLMode to false.");
    }

    public byte[] Decrypt(byte[] data, int offset, int count, ref bool renegotiated)
    {
        throw new PlatformNotSupportedException("Native SSL (SChannel, secur32.dll) is not available on this system; set NativeSSLMode to false.");
    }

    public void Release()
    {
    }
}
