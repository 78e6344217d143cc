using System;

namespace IxneVexMail
{
    /// <summary>
    /// Thrown by the proxy connector (ProxyConnector) when a SOCKS4/SOCKS5 or HTTP CONNECT proxy refuses
    /// the request: the SOCKS reply code or HTTP status, and the proxy's message. Written from its
    /// callers; the first commit throws it but holds no definition.
    /// </summary>
    internal class ProxyServerException : Exception
    {
        public ProxyServerException(int code, string message)
            : base(message)
        {
            HResult = code;
        }
    }
}
