// Stand-in for the Windows Runtime socket type that IxneVexMail names (Windows.Networking.Sockets StreamSocket):
// the built code only declares a field of it and calls nothing on it, so it holds no members.

namespace Windows.Networking.Sockets
{
    /// <summary>A TCP connection that can be upgraded to TLS.</summary>
    public sealed class StreamSocket
    {
    }
}
