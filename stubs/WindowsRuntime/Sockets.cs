// Stand-in for the Windows Runtime socket types that IxneVexMail calls (Windows.Networking HostName;
// Windows.Networking.Sockets StreamSocket and SocketProtectionLevel); runs on System.Net.Sockets TcpClient and SslStream.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    /// <summary>A host name or IP address.</summary>
    public sealed class HostName
    {
        public HostName(string hostName)
        {
            CanonicalName = hostName;
        }

        public string CanonicalName { get; }
    }
}

namespace Windows.Networking.Sockets
{
    public enum SocketProtectionLevel
    {
        /// <summary>TLS, the version the two sides agree on.</summary>
        Ssl = 1,
        /// <summary>TLS 1.2.</summary>
        Tls12 = 6
    }

    /// <summary>A TCP connection that can be upgraded to TLS.</summary>
    public sealed class StreamSocket : IDisposable
    {
        private TcpClient client;
        private Stream stream;

        public IInputStream InputStream { get; private set; }

        public IOutputStream OutputStream { get; private set; }

        /// <summary>Connects to the host; the service name is the port number.</summary>
        public IAsyncAction ConnectAsync(HostName remoteHostName, string remoteServiceName)
        {
            return AsyncInfo.Run(async token =>
            {
                client = new TcpClient();
                await client.ConnectAsync(remoteHostName.CanonicalName, int.Parse(remoteServiceName), token).ConfigureAwait(false);
                SetStream(client.GetStream());
            });
        }

        /// <summary>Starts TLS on the connected socket; the server's certificate must be valid for the host name.</summary>
        public IAsyncAction UpgradeToSslAsync(SocketProtectionLevel protectionLevel, HostName validationHostName)
        {
            return AsyncInfo.Run(async token =>
            {
                SslStream ssl = new SslStream(stream, false);
                SslClientAuthenticationOptions options = new SslClientAuthenticationOptions
                {
                    TargetHost = validationHostName.CanonicalName
                };
                if (protectionLevel == SocketProtectionLevel.Tls12)
                {
                    options.EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls12;
                }
                await ssl.AuthenticateAsClientAsync(options, token).ConfigureAwait(false);
                SetStream(ssl);
            });
        }

        private void SetStream(Stream newStream)
        {
            stream = newStream;
            InputStream = new Windows.Storage.Streams.InputStream(newStream);
            OutputStream = new Windows.Storage.Streams.OutputStream(newStream);
        }

        public void Dispose()
        {
            if (stream != null)
            {
                stream.Dispose();
            }
            if (client != null)
            {
                client.Dispose();
            }
        }
    }
}
