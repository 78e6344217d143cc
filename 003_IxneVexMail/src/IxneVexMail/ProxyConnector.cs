/*
 * Opens a TCP connection to a mail server for a MailClient, either directly or through a SOCKS4,
 * SOCKS5 or HTTP CONNECT proxy named on the MailServer, and hands the connected TcpConnection to
 * the caller. OpenConnection and OpenConnectionAsync each create a one-shot ProxyConnector, run
 * Connect or ConnectAsync, then detach the connection so that the Close in their finally block
 * leaves it open. Host names are resolved, ordered by the client's IPv6 policy and tried in turn
 * until one connects, and a ClientTerminatedException stops the search at once. Once a proxy
 * socket is up, the handshake methods write requests and read replies on the shared connection
 * field and raise ProxyServerException when the proxy refuses.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Net.Security;
using System.Threading.Tasks;

namespace IxneVexMail {
    /// <summary>
    /// Holds the state of a single connection attempt; it is created only inside the static
    /// OpenConnection methods, which also make sure Close runs afterwards.
    /// </summary>
    internal class ProxyConnector {

        #region private fields

        /// <summary>
        /// Supplies the logger, the IPv6 policy, the timeout and the termination check used
        /// throughout the attempt.
        /// </summary>
        private MailClient client;
        /// <summary>
        /// The live connection for this attempt. Each new socket attempt disposes the previous one
        /// through CreateSocket and Close, and DetachConnection takes it away from this object on
        /// success.
        /// </summary>
        private TcpConnection connection;
        /// <summary>
        /// Holds a socket only between CreateSocket and a completed connect; once the socket is
        /// wrapped in a TcpConnection this is set to null, so Close shuts down only sockets that
        /// never finished connecting.
        /// </summary>
        private Socket socket;
        /// <summary>
        /// Set by Connect or ConnectAsync before any socket is opened, because ConnectAddress and
        /// ConnectAddressAsync pass it to TcpConnection.CreateInstance.
        /// </summary>
        private MailServer mailServer;

        #endregion

        #region constructor

        /// <summary>
        /// Private so that the static OpenConnection methods are the only way in, which ties every
        /// instance to a Close in a finally block.
        /// </summary>
        private ProxyConnector(MailClient client)
        {
            this.client = client;
        }

        #endregion

        #region private method

        /// <summary>
        /// Releases whatever this attempt still owns, the connection first and then a raw socket.
        /// Exceptions from Shutdown are swallowed so that socket.Close still runs and the field is
        /// still cleared. Because both fields end up null, a second call does nothing.
        /// </summary>
        private void Close()
        {
            if (connection != null) {
                connection.Dispose();
                connection = null;
            }
            if (socket != null) {
                try {
                    socket.Shutdown(SocketShutdown.Both);
                } catch {
                    
                } finally {
                    socket.Close();
                    socket = null;
                }
            }
        }

        #endregion

        #region public Method

        /// <summary>
        /// Runs the whole connect and proxy handshake synchronously. On success DetachConnection
        /// moves the connection out before the finally block runs Close, so Close only tears down a
        /// failed or partial attempt. Any exception from Connect reaches the caller after that
        /// cleanup.
        /// </summary>
        public static TcpConnection OpenConnection(MailClient client, MailServer server)
        {
            ProxyConnector connector = new ProxyConnector(client);
            try {
                connector.Connect(server);
                return connector.DetachConnection();
            } finally {
                connector.Close();
            }
        }

        #endregion

        #region private method

        // Detach the connected socket
        private TcpConnection DetachConnection()
        {
            // Reached only if Connect returned without leaving a connection behind; the case
            // surfaces as a NotConnected socket error.
            if (connection == null) {
                throw new SocketException((int)SocketError.NotConnected);
            }
            TcpConnection result = connection;
            // Clearing the field keeps the Close in the caller's finally block from disposing the
            // connection being returned.
            connection = null;
            return result;
        }

        //Connect socket
        private void ConnectHosts(string[] hosts, int port)
        {
            // A null or empty host list is reported as HostNotFound so that the caller never gets
            // an unconnected success.
            if (hosts == null || hosts.Length == 0) {
                throw new SocketException((int)SocketError.HostNotFound);
            }
            for (int i = 0; i < hosts.Length; i++) {
                try {
                    ConnectHost(hosts[i], port);
                    break; //Success to connect
                } catch (Exception ex) {
                    // Termination is rethrown at once. Other failures move on to the next host,
                    // and only the last host's error reaches the caller: with three hosts that all
                    // fail, the first two errors are dropped.
                    if (ex is ClientTerminatedException || i == hosts.Length - 1) //If is last dns item, throw dns resolve failed exception
                        throw;
                    continue; //Try to connect next address
                }
            }
        }

        private void ConnectHost(string host, int port)
        {
            IPAddress address;
            // A literal IP address skips DNS. Anything else is resolved with Dns.GetHostEntry,
            // which blocks the calling thread.
            if (ParseUtil.TryParseIPAddress(host, out address)) {
                // server is ip address
                ConnectAddress(address, port);
            } else {
                // server is dns name
                IPAddress[] addresses = Dns.GetHostEntry(host).AddressList;
                // Guards against a resolver answer with no addresses so the failure is reported as
                // HostNotFound rather than as an empty loop.
                if (addresses == null || addresses.Length == 0)
                {
                    throw new SocketException((int)SocketError.HostNotFound);
                }
                // Filtering happens before the connect loop. With IPv6 disabled, a host that has
                // only IPv6 addresses leaves an empty array, which ConnectAddresses then reports
                // as HostNotFound.
                addresses = SortAddresses(addresses, client.Ipv6Policy);
                // try to connect
                ConnectAddresses(addresses, port);
            }
        }

        /// <summary>
        /// Default returns the very same array in DNS order. IPv6_Disable drops IPv6 entries. Any
        /// other policy puts IPv6 first, then IPv4, then any other family, keeping DNS order within
        /// each group: [v4a, v6a, v4b] becomes [v6a, v4a, v4b].
        /// </summary>
        private static IPAddress[] SortAddresses(IPAddress[] addresses, IPv6PolicyOptions policy)
        {
            if (policy == IPv6PolicyOptions.Default)
            {
                return addresses;
            }
            List<IPAddress> result = new List<IPAddress>();
            if (policy == IPv6PolicyOptions.IPv6_Disable)
            {
                for (int i = 0; i < addresses.Length; i++)
                {
                    IPAddress address = addresses[i];
                    if (address.AddressFamily != AddressFamily.InterNetworkV6)
                    {
                        result.Add(address);
                    }
                }
                return result.ToArray();
            }
            // Three separate passes instead of a sort keep the relative DNS order within each
            // family, and every input address lands in exactly one pass.
            for (int i = 0; i < addresses.Length; i++)
            {
                IPAddress address = addresses[i];
                if (address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    result.Add(address);
                }
            }
            for (int i = 0; i < addresses.Length; i++)
            {
                IPAddress address = addresses[i];
                if (address.AddressFamily == AddressFamily.InterNetwork)
                {
                    result.Add(address);
                }
            }
            for (int i = 0; i < addresses.Length; i++)
            {
                IPAddress address = addresses[i];
                if (address.AddressFamily != AddressFamily.InterNetwork &&
                    address.AddressFamily != AddressFamily.InterNetworkV6)
                {
                    result.Add(address);
                }
            }
            return result.ToArray();
        }

        private void ConnectAddresses(IPAddress[] addresses, int port)
        {
            // An empty list, for example after IPv6 filtering, is reported as HostNotFound before
            // any socket is created.
            if (addresses == null || addresses.Length == 0) {
                throw new SocketException((int)SocketError.HostNotFound);
            }
            for (int i = 0; i < addresses.Length; i++) {
                try {
                    ConnectAddress(addresses[i], port);
                    // Logged only after ConnectAddress returns, which means the TCP connect
                    // completed and the connection field is set.
                    client.Logger.WriteVerbose("Connected");
                    break; //Success to connect
                } catch (Exception ex) {
                    // Termination is rethrown at once and the last address's error is rethrown as
                    // the result; earlier failures are written to the log and the next address is
                    // tried, so with two addresses a refused first one is logged and the second
                    // still gets its turn.
                    if (ex is ClientTerminatedException || i == addresses.Length - 1) //If is last dns item, throw exception
                        throw;
                    client.Logger.WriteException(ex.Message);
                    continue; //try to connect next address
                }
            }
        }

        private void ConnectAddress(IPAddress address, int port)
        {
            // CreateSocket first disposes any earlier connection or pending socket, so a retry
            // never leaves two sockets open.
            CreateSocket(address);
            // Starts a non-blocking connect so that the wait below can be split into short steps.
            IAsyncResult asyncResult = socket.BeginConnect(new IPEndPoint(address, port), null, null);

            // The wait is polled in 100 ms steps so client.CheckTerminated can run between waits during a
            // blocking connect.
            while (!asyncResult.AsyncWaitHandle.WaitOne(100, false)) {
                // If CheckTerminated throws, the pending connect is abandoned and the socket stays
                // in the field for Close to release.
                client.CheckTerminated();
            }
            // EndConnect rethrows the error of a failed connect, which the retry loops above
            // catch.
            socket.EndConnect(asyncResult);

            // mailServer must already be set, which Connect does before calling here; the socket
            // field is then cleared because the connection now owns the socket.
            connection = TcpConnection.CreateInstance(client, socket, mailServer);
            socket = null;
        }

        #endregion

        //New socket
        private void CreateSocket(IPAddress address)
        {
            // Close runs first so an earlier attempt's connection or unconnected socket is
            // released before the field is replaced. The new socket takes the address's own
            // family, so an IPv6 address gets an IPv6 socket.
            Close();
            socket = new Socket(address.AddressFamily, SocketType.Stream, System.Net.Sockets.ProtocolType.Tcp);
        }

        // Connect mail server
        private void Connect(MailServer server)
        {
            if (server == null) {
                // A null server is rejected before anything is logged or connected.
                throw new ArgumentNullException("server");
            }
            client.Logger.WriteSection(server.ToConversationString());
            // Stored before connecting because every socket created in this attempt is wrapped
            // with this server.
            mailServer = server;

            // A null or empty SocksProxyServer means a direct connection to Server and Port;
            // otherwise the proxy host and port are connected and the mail server is reached
            // through the proxy handshake.
            if (string.IsNullOrEmpty(server.SocksProxyServer)) {
                // Don't use socks proxy
                client.Logger.WriteVerbose(string.Format("Connecting {0} {1} ...", server.Server, server.Port));
                ConnectHost(server.Server, server.Port);
            } else {
                // Use socks proxy
                // Connect to socks proxy server
                client.Logger.WriteVerbose(string.Format("Connecting proxy {0} {1} ...", server.SocksProxyServer, server.SocksProxyPort));
                ConnectProxy(server);
            }
        }

        private void ConnectProxy(MailServer server)
        {
            SocksProxyProtocol proxyProtocol = server.ProxyProtocol;
            // Socks4 and Socks5 have their own handshakes; every other ProxyProtocol value falls
            // to the HTTP CONNECT path.
            if (proxyProtocol == SocksProxyProtocol.Socks4) {
                ConnectSocks4(server);
            } else if (proxyProtocol == SocksProxyProtocol.Socks5) {
                ConnectSocks5(server);
            } else {
                ConnectHttpProxy(server);
            }
        }

        private void ConnectSocks4(MailServer server)
        {
            IPAddress address;

            // SOCKS4 carries a four-byte destination, so the mail server must be IPv4: a literal
            // IPv6 address is rejected before the proxy is even contacted.
            if (ParseUtil.TryParseIPAddress(server.Server, out address)) {
                if (address.AddressFamily != AddressFamily.InterNetwork) {
                    throw new Exception("Socks4 Proxy only supports IPv4 Address!");
                }
                ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
                SendSocks4Request(address, server.Port, server.SocksProxyUser);
            } else {
                IPHostEntry hostEntry;
                // A host name is resolved locally here, not by the proxy, because the SOCKS4
                // request can only carry an address.
                hostEntry = Dns.GetHostEntry(server.Server);
                // Each IPv4 entry gets a fresh proxy connection and request, and non-IPv4 entries
                // are skipped. A failure on an earlier entry is dropped and the next one tried, a
                // failure on the last entry is rethrown, and if the list runs out without a
                // success the IPv4 exception below is raised, e.g. for [v4 refused, v6] the caller
                // sees that exception rather than the proxy's error.
                for (int i = 0; i < hostEntry.AddressList.Length; i++) {
                    try {
                        if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork) {
                            ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
                            SendSocks4Request(hostEntry.AddressList[i], server.Port, server.SocksProxyUser);
                            return;
                        }
                    } catch (Exception ex) {
                        if (ex is ClientTerminatedException || i == hostEntry.AddressList.Length - 1) {
                            throw;
                        }
                    }
                }
                throw new Exception("Socks4 Proxy only supports IPv4 Address!");
            }
        }

        // Create the socks4 connect request information
        private byte[] BuildSocks4Request(IPAddress address, int port, string user)
        {
            byte[] request = null;
            int offset = 0;
            // The user id is taken as ASCII; an empty user still leaves room for the terminating
            // zero byte.
            byte[] userBytes = Encoding.ASCII.GetBytes(user);
            int i;
            byte[] portBytes;
            byte[] addressBytes;

            // BitConverter uses the machine's byte order, and the loop below copies from the last
            // byte back, which writes the port high byte first on a little-endian host: port 25
            // goes out as 0x00, 0x19.
            portBytes = BitConverter.GetBytes((ushort)port);
            i = portBytes.Length - 1;

            // Version, command, two port bytes, four address bytes, the user id and one
            // terminating zero give 9 plus the user length: a 3-byte user id makes a 12-byte
            // request.
            request = new byte[9 + userBytes.Length];
            offset = 0;

            // version
            request[offset++] = 0x04;
            // CONNECT requests
            request[offset++] = 0x01;

            for (; i >= 0; i--) {
                request[offset++] = portBytes[i];
            }
            // For the IPv4 addresses that reach this method this yields four bytes, matching the
            // size computed above.
            addressBytes = address.GetAddressBytes();

            for (int j = 0; j < addressBytes.Length; j++) {
                request[offset++] = addressBytes[j];
            }
            for (int k = 0; k < userBytes.Length; k++) {
                request[offset++] = userBytes[k];
            }
            // The final slot is the zero that ends the user id field.
            request[offset] = 0x00;
            return request;
        }

        // Analyze socks4 connect request result
        private void CheckSocks4Response(byte[] response)
        {
            // Only the second reply byte, the status, is examined. 90 is success, 91 to 93 map to
            // specific rejections and anything else to a generic error, each raised as
            // ProxyServerException carrying the status.
            byte status = response[1];
            if (status == 90) {
                return;
            } else if (status == 91) {
                throw new ProxyServerException(status, "Request rejected or failed.");
            } else if (status == 92) {
                throw new ProxyServerException(status, "Request rejected becasue SOCKS server cannot connect to identd on the client.");
            } else if (status == 93) {
                throw new ProxyServerException(status, "Request rejected because the client program and identd report different user-ids.");
            } else {
                throw new ProxyServerException(status, "Unknown error with socks4 proxy server.");
            }
        }

        // Send the socks4 connect request
        private void SendSocks4Request(IPAddress address, int port, string user)
        {
            byte[] response = null;
            // The request is written on the proxy connection opened just before by ConnectHost.
            byte[] request = BuildSocks4Request(address, port, user);

            connection.Write(request, 0, request.Length);
            // The reply has a fixed size of eight bytes and is read as one block before its status
            // is checked.
            response = new byte[8];
            connection.Read(response, 0, response.Length, true);
            CheckSocks4Response(response);
        }

        private void ConnectSocks5(MailServer server)
        {
            // The sequence is greeting, optional username and password exchange, then CONNECT;
            // each reply is read before the next write, and the proxy connection becomes the mail
            // connection once the reply is fully consumed.
            ConnectHost(server.SocksProxyServer, server.SocksProxyPort);

            bool isAuth = server.SocksProxyUser.Length > 0 && server.SocksProxyUser.Length > 0;
            // When a user name is set, the greeting offers username and password in addition to no
            // authentication.
            byte[] buffer = BuildSocks5Greeting(isAuth);

            // Send the greeting request to proxy server
            connection.Write(buffer, 0, buffer.Length);

            // Receive the greeting response from proxy server
            buffer = new byte[2];
            connection.Read(buffer, 0, buffer.Length, true);
            // The two-byte reply is version and chosen method; 0xff means the proxy accepted none
            // of the offered methods.
            if (buffer[1] == 0xff) {
                throw new ProxyServerException(0xff, "None of the authentication method was accepted by socks5 proxy server.");
            }

            // Method 0x02 selects username and password. Missing credentials are checked again
            // here because the proxy's choice is what counts, and any other accepted method, such
            // as 0x00, goes straight to the CONNECT request.
            if (buffer[1] == 0x02) {
                if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0) {
                    throw new ProxyServerException(0x02, "User authentication is required by socks5 proxy server.");
                } else {
                    // Send the authentication request to proxy server
                    buffer = BuildSocks5AuthRequest(server);
                    connection.Write(buffer, 0, buffer.Length);

                    // Receive the authentication request result from proxy server
                    buffer = new byte[2];
                    connection.Read(buffer, 0, buffer.Length, true);

                    // The second byte of the sub-negotiation reply is its status, and only zero
                    // means the credentials were accepted.
                    if (buffer[1] != 0x00) {
                        throw new ProxyServerException(buffer[1], "Socks5 Proxy Bad Username/Password.");
                    }
                }
            }

            // Send the socks connect request
            buffer = BuildSocks5ConnectRequest(server);
            connection.Write(buffer, 0, buffer.Length);
            buffer = new byte[5]; //[VER][REP][RSV][ATYP][00/BNDADDR]

            // These five bytes are enough to know the address type and, for a domain, its length
            // byte, so the rest of the reply can be sized exactly.
            connection.Read(buffer, 0, buffer.Length, true);
            CheckSocks5Response(buffer);
            // The bound address and port are read and thrown away so that no part of the SOCKS
            // reply is left in the stream when mail traffic starts.
            byte[] rest = new byte[GetSocks5AddressLength(buffer)];
            connection.Read(rest, 0, rest.Length, true);
        }

        private int GetSocks5AddressLength(byte[] response)
        {
            // Returns how many reply bytes remain after the five already read, where the fifth
            // byte is the first address byte or a domain length. IPv4 leaves 3 address bytes plus
            // 2 port bytes, 5 in all; IPv6 leaves 15 plus 2, 17; a domain with length byte 11
            // leaves 11 plus 2, 13. Any type other than 0x01 or 0x04 is handled as a domain.
            byte addressType = response[3];
            if (addressType == 0x01) {
                //IPv4
                return 5;
            } else if (addressType == 0x04) {
                //IPv6
                return 17;
            } else {
                //Domain
                return response[4] + 2;
            }
        }

        private void CheckSocks5Response(byte[] response)
        {
            byte reply = response[1];
            // A zero reply byte is success; codes 1 to 8 get specific messages and any other code
            // a generic one, always as ProxyServerException with the code.
            if (reply == 0) {
                return;
            }
            switch (reply) {
                case 0x01:
                    throw new ProxyServerException(reply, "General SOCKS server failure.");
                case 0x02:
                    throw new ProxyServerException(reply, "Connection not allowed by ruleset.");
                case 0x03:
                    throw new ProxyServerException(reply, "Network unreachable.");
                case 0x04:
                    throw new ProxyServerException(reply, "Host unreachable.");
                case 0x05:
                    throw new ProxyServerException(reply, "Connection refused.");
                case 0x06:
                    throw new ProxyServerException(reply, "TTL expired.");
                case 0x07:
                    throw new ProxyServerException(reply, "Command not supported.");
                case 0x08:
                    throw new ProxyServerException(reply, "Address type not supported.");
                default:
                    throw new ProxyServerException(reply, "Unknown error with socks5 proxy server.");
            }
        }

        private byte[] BuildSocks5ConnectRequest(MailServer server)
        {
            byte[] request = null;
            int offset;

            // The port bytes are in machine order here and are reversed when copied below, just as
            // in BuildSocks4Request.
            byte[] portBytes = BitConverter.GetBytes((ushort)server.Port);

            IPAddress address;
            // A literal address is sent as IPv4 (type 0x01) or IPv6 (type 0x04); anything else is
            // sent as a domain name (type 0x03) for the proxy to resolve, unlike the SOCKS4 path,
            // which resolves locally.
            if (ParseUtil.TryParseIPAddress(server.Server, out address)) {
                if (address.AddressFamily != AddressFamily.InterNetwork &&
                    address.AddressFamily != AddressFamily.InterNetworkV6) {
                    throw new Exception("Unknown dest AddressFamily.");
                }
                byte[] addressBytes = address.GetAddressBytes();

                // Version, command, reserved, type, address and two port bytes give 10 bytes for
                // IPv4 and 22 for IPv6.
                request = new byte[6 + addressBytes.Length];
                offset = 0;

                request[offset++] = 0x05; //Constant VER

                // CMD
                request[offset++] = 0x01; //Constant CMD CONNECT

                // Rsv
                request[offset++] = 0x00; // Constant RSV

                // ATYP
                request[offset++] = address.AddressFamily == AddressFamily.InterNetwork ? (byte)(0x01) : (byte)(0x04);

                // DST.ADDR
                for (int i = 0; i < addressBytes.Length; i++) {
                    request[offset++] = addressBytes[i];
                }

                // DST.PORT
                for (int j = portBytes.Length - 1; j >= 0; j--) {
                    request[offset++] = portBytes[j];
                }
            } else {
                // The host name is sent as ASCII bytes.
                byte[] hostBytes = Encoding.ASCII.GetBytes(server.Server);

                // One extra byte holds the name length: a 16-byte host name makes a request of 7 +
                // 16 = 23 bytes.
                request = new byte[7 + hostBytes.Length];
                offset = 0;

                // VER
                request[offset++] = 0x05; //Constant VER

                // CMD
                request[offset++] = 0x01; //Constant CMD CONNECT

                // Rsv
                request[offset++] = 0x00; // Constant RSV

                // ATYP
                request[offset++] = 0x03;

                // DST.ADDR
                request[offset++] = (byte)hostBytes.Length;

                for (int i1 = 0; i1 < hostBytes.Length; i1++) {
                    request[offset++] = hostBytes[i1];
                }

                // DST.PORT
                for (int i = portBytes.Length - 1; i >= 0; i--) {
                    request[offset++] = portBytes[i];
                }              
            }
            return request;
        }

        private byte[] BuildSocks5AuthRequest(MailServer server)
        {
            // User and password are taken as ASCII.
            byte[] userBytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
            byte[] passwordBytes = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
            // Sub-negotiation version, then user and password each prefixed by its length, so the
            // size is 3 plus both lengths: a 3-byte user and a 6-byte password give 12 bytes.
            byte[] request = new byte[userBytes.Length + passwordBytes.Length + 3];
            int offset = 0;

            // Ver
            request[offset++] = 0x01;

            // Username
            request[offset++] = (byte)userBytes.Length;

            for (int i = 0; i < userBytes.Length; i++) {
                request[offset++] = userBytes[i];
            }

            // Password
            request[offset++] = (byte)passwordBytes.Length;

            for (int j = 0; j < passwordBytes.Length; j++) {
                request[offset++] = passwordBytes[j];
            }

            return request;
        }

        /// <summary>
        /// Use no authencation or user authencations
        /// </summary>
        /// <param name="useAuth">Using auth or not</param>
        /// <returns>Byte array</returns>
        private byte[] BuildSocks5Greeting(bool useAuth)
        {
            bool isAuth = useAuth;
            // Offers only no authentication (05 01 00) or also username and password (05 02 00
            // 02), so the method count byte always matches the list that follows it.
            byte[] request = new byte[isAuth ? 4 : 3];
            int offset = 0;

            // VER
            request[offset++] = 0x05;

            // NMETHODS
            request[offset++] = isAuth ? (byte)2 : (byte)1;

            // No Authentication
            request[offset++] = 0x00;

            // USERNAME/PASSWORD
            if (isAuth) {
                request[offset++] = 0x02;
            }

            return request;
        }

        /// <summary>
        /// Create the http proxy connect request send to proxy server
        /// string request = "CONNECT xxx.xxx.xxx:25 HTTP/1.1\r\n";
        /// request += "User-Agent: IxneVexMail Client\r\n";
        /// request += "Host: xxx.xxx.xxx:25\r\n";
        /// request += "Content-Length: 0\r\n";
        /// request += "Proxy-Connection: Keep-Alive\r\n";
        /// request += "Proxy-Authorization: Basic XXXXXX\r\n\r\n";        
        /// </summary>
        /// <param name="server">Mail server</param>
        /// <param name="authorizationHeader">Proxy Authorization key</param>
        /// <returns></returns>
        private byte[] BuildHttpConnectRequest(MailServer server, string authorizationHeader = null)
        {
            // Host and port appear both in the request line and the Host header. A non-empty
            // authorization header must already end in CRLF, and the final CRLF forms the blank
            // line that ends this request, which has no body.
            StringBuilder builder = new StringBuilder();
            builder.Append(String.Format("CONNECT {0}:{1} HTTP/1.1\r\n", server.Server, server.Port));
            builder.Append("User-Agent: IxneVexMail Client\r\n");
            builder.Append(String.Format("Host: {0}:{1}\r\n", server.Server, server.Port));
            builder.Append("Content-Length: 0\r\n");
            builder.Append("Proxy-Connection: Keep-Alive\r\n");
            if (!string.IsNullOrEmpty(authorizationHeader)) {
                builder.Append(authorizationHeader);
            }
            builder.Append("\r\n");
            byte[] request = Encoding.ASCII.GetBytes(builder.ToString());
            return request;
        }

        //Connect the http proxy server
        private void ConnectHttpProxy(MailServer server)
        {
            byte[] request;

            // The first CONNECT already carries a Basic header when both user and password are
            // set, so a proxy that accepts Basic succeeds in one round trip.
            ConnectHost(server.SocksProxyServer, server.SocksProxyPort);

            request = BuildHttpConnectRequest(server, BuildBasicAuthHeader(server));
            connection.Write(request, 0, request.Length);
            var response_headers = ReadResponseHeaders();
            // The status line is the first collected header line and is kept as text for error
            // messages.
            var response = response_headers[0].ToString();
            var code = ParseStatusCode(response_headers[0].GetBuffer());

            if (code == 200) {
                return;
            }

            if (code >= 400 && code < 500) {
                // Without credentials there is nothing more to try, so the proxy's status line
                // becomes the error message.
                if (server.SocksProxyUser.Length == 0 ||
                    server.SocksProxyPassword.Length == 0) {
                    throw new ProxyServerException(code, response);
                }

                // Joins all Proxy-Authenticate values so the supported schemes can be searched in
                // one string.
                string message = GetAuthenticateMethods(response_headers);

                // Each method is upper-cased and followed by a space, so this matches a bare
                // "NTLM" header as well as "NTLM" followed by a token.
                if (message.IndexOf("NTLM ") != -1) {
                    // If the proxy announced it will close, ConnectHost opens a new proxy
                    // connection, and CreateSocket inside it disposes the old one.
                    if (IsConnectionClosed(response_headers)) {

                        // Reconnect, the proxy server closed the connection
                        ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
                    }

                    AuthenticateNtlm(server);
                }
                else
                {
                    throw new ProxyServerException(code, response + "; Failed to do user authentication!");
                }
                
            } else {
                throw new ProxyServerException(code, response);
            }
        }


        /// <summary>
        /// Check whether the proxy server closes the connection
        /// </summary>
        /// <param name="headers"></param>
        /// <returns></returns>
        private bool IsConnectionClosed(IEnumerable<ByteString> headers)
        {
            // Header names are matched case-insensitively at the start of each line, and the value
            // after the name is trimmed and compared case-insensitively with Close, so
            // "proxy-connection:  close" counts. The status line matches neither key.
            ByteString proxy_connection_key = new ByteString("Proxy-Connection:", Encoding.UTF8);
            ByteString connection_key = new ByteString("Connection:", Encoding.UTF8);
            foreach (ByteString header in headers)
            {

                if (ByteString.Compare(header, 0, proxy_connection_key, 0, proxy_connection_key.Length, true) == 0) {
                   
                    if (ByteString.Compare(header.Substring(proxy_connection_key.Length).Trim(), (ByteString)"Close", true) == 0) {
                        return true;
                    }
                } else if (ByteString.Compare(header, 0, connection_key, 0, connection_key.Length, true) == 0) {

                    if (ByteString.Compare(header.Substring(connection_key.Length).Trim(), (ByteString)"Close", true) == 0) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Create the basic authentication header for http proxy request
        /// </summary>
        /// <param name="server">User infomation</param>
        /// <returns></returns>
        private string BuildBasicAuthHeader(MailServer server)
        {
            // Returns null unless both user and password are non-empty, and
            // BuildHttpConnectRequest treats null as no header.
            if (string.IsNullOrEmpty(server.SocksProxyUser) || string.IsNullOrEmpty(server.SocksProxyPassword)) {
                return null;
            }
            byte[] userBytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
            byte[] passwordBytes = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
            // User bytes, one separator byte, then password bytes, the user:password form that
            // Basic authentication expects: a 3-byte user and a 6-byte password give 10 bytes.
            byte[] credentials = new byte[userBytes.Length + 1 + passwordBytes.Length];
            Buffer.BlockCopy(userBytes, 0, credentials, 0, userBytes.Length);
            credentials[userBytes.Length] = 0x3A;
            Buffer.BlockCopy(passwordBytes, 0, credentials, userBytes.Length + 1, passwordBytes.Length);
            // The encoded credentials follow the Basic scheme name, and the line ends in CRLF as
            // BuildHttpConnectRequest requires.
            return String.Format("Proxy-Authorization: Basic {0}\r\n", LicenseChecker.EncodeBase64Segment(credentials, 0, credentials.Length, false, 76).ToString());
        }

        private void ConnectHttpProxyBasic(MailServer server)
        {
            // Sends one Basic-authenticated CONNECT on the current connection; any status other
            // than 200 is raised with the proxy's status line.
            string strHeader = BuildBasicAuthHeader(server);
            byte[] request = BuildHttpConnectRequest(server, strHeader);

            connection.Write(request, 0, request.Length);
            var response_headers = ReadResponseHeaders();
            var response = response_headers[0].ToString();
            var code = ParseStatusCode(response_headers[0].GetBuffer());

            if (code == 200) {
                return;
            } else {
                throw new ProxyServerException(code, response);
            }
        }

        private ByteString GetNtlmChallenge(IEnumerable<ByteString> headers)
        {
            // Uses the first Proxy-Authenticate header, whatever its scheme, and returns what
            // follows the first space (byte 32): "NTLM abc" gives "abc". A value with no space is
            // returned whole, and no matching header gives ByteString.Empty.
            ByteString proxy_authenticate_key = new ByteString("Proxy-Authenticate:", Encoding.UTF8);            
            foreach (ByteString header in headers)
            {
                if (ByteString.Compare(header, 0, proxy_authenticate_key, 0, proxy_authenticate_key.Length, true) == 0)
                {
                    ByteString value = header.Substring(proxy_authenticate_key.Length).Trim();
                    var pos = value.IndexOf(32);
                    if (pos != -1)
                    {
                        value = value.Substring(pos+1);
                    }
                    return value;
                }
            }
            return ByteString.Empty;
        }


        /// <summary>
        /// NTLM
        /// </summary>
        /// <param name="server">User Info</param>
        private void AuthenticateNtlm(MailServer server)
        {
            byte[] buffer = null;

            // Runs NTLM in three steps over CONNECT: send the first token from GetNextToken(null),
            // read the challenge from a 4xx reply, answer with the token built from it, and
            // require 200. The authenticator is released in the finally block on every path.
            SspiAuthenticator ntlm = new SspiAuthenticator();
            try {
                ntlm.Initialize("NTLM", server.SocksProxyUser, server.SocksProxyPassword);
                string strHeader = null;
                buffer = ntlm.GetNextToken(null);
                // Each token is encoded and wrapped in a Proxy-Authorization line that ends in
                // CRLF, ready for BuildHttpConnectRequest.
                strHeader = String.Format("Proxy-Authorization: NTLM {0}\r\n", LicenseChecker.EncodeBase64Segment(buffer, 0, buffer.Length, false, 76).ToString());

                buffer = BuildHttpConnectRequest(server, strHeader);

                connection.Write(buffer, 0, buffer.Length);

                //Get NLTM challenge string from response

                var response_headers = ReadResponseHeaders();
                var response = response_headers[0].ToString();
                var code = ParseStatusCode(response_headers[0].GetBuffer());
                // The proxy may already accept after the first token, and then no challenge round
                // is needed.
                if (code == 200)
                {
                    return;
                }
                // Only a 4xx reply can carry the challenge; any other non-200 code ends the
                // attempt with the proxy's status line.
                if (code < 400 || code >= 500)
                {
                    throw new ProxyServerException(code, response);
                }
                var challengeStr = GetNtlmChallenge(response_headers);
                // A 4xx reply without a Proxy-Authenticate value leaves nothing to answer, so it
                // fails with that reply.
                if (ByteString.IsNullOrEmpty(challengeStr))
                {
                    throw new ProxyServerException(code, response);
                }
                // The challenge text is decoded back to bytes before it is handed to the
                // authenticator for the final token.
                buffer = ntlm.GetNextToken(LicenseChecker.DecodeBase64Segment(challengeStr.GetBuffer(), 0, challengeStr.Length).Bytes);
                
                strHeader = String.Format("Proxy-Authorization: NTLM {0}\r\n", LicenseChecker.EncodeBase64Segment(buffer, 0, buffer.Length, false, 76).ToString());

                buffer = BuildHttpConnectRequest(server, strHeader);

                connection.Write(buffer, 0, buffer.Length);

                //Get NLTM result from response

                response_headers = ReadResponseHeaders();
                response = response_headers[0].ToString();
                code = ParseStatusCode(response_headers[0].GetBuffer());
                // The final reply must be exactly 200; any other code, including another 407, ends
                // the attempt.
                if (code != 200)
                {
                    throw new ProxyServerException(code, response);
                }
            } finally {
                ntlm.Release();
            }
        }

        // Parse http proxy server response header
        private static String GetAuthenticateMethods(IEnumerable<ByteString> headers)
        {
            // Joins every Proxy-Authenticate value, upper-cased and each followed by a space:
            // "Basic realm=x" and "NTLM" give "BASIC REALM=X NTLM ". The result is an empty string
            // when there are none.
            String message = "";

            ByteString proxy_authenticate_key = new ByteString("Proxy-Authenticate:", Encoding.UTF8);
            foreach (ByteString header in headers) {
                if (ByteString.Compare(header, 0, proxy_authenticate_key, 0, proxy_authenticate_key.Length, true) == 0) {
                    message += header.Substring(proxy_authenticate_key.Length).Trim().ToString().ToUpper();
                    message += " ";
                }
            }
            return message;
        }

        // Get the response code
        private static int ParseStatusCode(byte[] statusLine)
        {
            ByteString line = null;
            int index = 0;

            // 500 is the fallback for any status line that cannot be parsed, and callers treat it
            // like any other failure.
            int code = 500;

            line = (ByteString)statusLine;
            // Takes the second space- or tab-separated token of the status line: "HTTP/1.1 407
            // Proxy Authentication Required" yields 407.
            index = line.IndexOfAny(new byte[] { 0x20, 0x09 });
            if (index == -1) {
                return code;
            }
            // Trimming skips extra blanks after the version, so "HTTP/1.1  200 OK" still gives
            // 200.
            line = line.Substring(index + 1).Trim();
            index = line.IndexOfAny(new byte[] { 0x20, 0x09 });
            // If nothing follows the code, as in "HTTP/1.0 200", the rest of the line is the code.
            string scode = (index != -1 ? line.Substring(0, index).ToString() : line.ToString());
            // A token that is not an integer also yields 500.
            if (!ParseUtil.TryParseInt32(scode, out code)) {
                code = 500; //Invalid http proxy server response header;            
            }
            return code;
        }

        // Get all response headers
        private List<ByteString> ReadResponseHeaders()
        {
            // Collects lines up to the blank line, status line first, and notes Content-Length;
            // then any body of that length is read and discarded so the next request or the
            // tunnelled traffic starts on a clean stream.
            List<ByteString> headers = new List<ByteString>();
            int content_length = 0;
            ByteString content_length_key = new ByteString("Content-Length:", Encoding.UTF8);                      

            while (true) {
                // Each line is read with 2048 as the limit argument, and the loop ends at the
                // first line that is only a line break.
                ByteString line = connection.ReadLineData(2048);
                if (ByteString.IsLineBreak(line)) {
                    break;
                }
                // Header names are compared case-insensitively; an unparseable value resets the
                // length to zero, so no body is drained.
                if (ByteString.Compare(line, 0, content_length_key, 0, content_length_key.Length, true) == 0) {
                    if (!ParseUtil.TryParseInt32(line.Substring(content_length_key.Length).Trim().ToString(), out content_length)) {
                        content_length = 0;
                    }
                }
                // The blank line that ends the block is not added, so every entry is a status or
                // header line.
                headers.Add(line);
            }

            // This maybe a failure response, try to clean the response stream
            connection.ClearInputBuffer();

            int nContentLength = content_length;
            // Drains the body in reads of at most 4096 bytes: Content-Length 5000 is read as 4096
            // then 904. A read may return fewer bytes, and the loop keeps going until the count
            // reaches zero.
            while (nContentLength > 0) {
                byte[] abClear = new byte[4097];
                int nReadBytes = connection.Read(
                        abClear,
                        0,
                        (4096 > nContentLength) ? nContentLength : 4096
                        );
                nContentLength -= nReadBytes;
            }

            return headers;
        }

        #region private Async Method

        // Connect mail server and return the connection
        public static async System.Threading.Tasks.Task<TcpConnection> OpenConnectionAsync(MailClient client, MailServer server)
        {
            // Follows the same ownership rule as OpenConnection: the connection is detached before
            // the finally block's Close runs.
            ProxyConnector connector = new ProxyConnector(client);
            try
            {
                await connector.ConnectAsync(server);
                return connector.DetachConnection();
            }
            finally
            {
                connector.Close();
            }
        }

        // Connect mail server
        private async System.Threading.Tasks.Task ConnectAsync(MailServer server)
        {
            // Mirrors Connect, including storing mailServer before any socket opens because
            // ConnectAddressAsync needs it.
            if (server == null)
            {
                throw new ArgumentNullException("server");
            }
            client.Logger.WriteSection(server.ToConversationString());
            mailServer = server;

            if (string.IsNullOrEmpty(server.SocksProxyServer))
            {
                // Don't use socks proxy
                client.Logger.WriteVerbose(string.Format("Connecting {0} {1} ...", server.Server, server.Port));
                await ConnectHostAsync(server.Server, server.Port);
            }
            else
            {
                // Use socks proxy
                // Connect to socks proxy server
                client.Logger.WriteVerbose(string.Format("Connecting proxy {0} {1} ...", server.SocksProxyServer, server.SocksProxyPort));
                await ConnectProxyAsync(server);
            }
        }

        private async System.Threading.Tasks.Task ConnectHostsAsync(string[] hosts, int port)
        {
            // Same rules as ConnectHosts: an empty list is HostNotFound, termination is rethrown
            // at once, and only the last host's error is reported.
            if (hosts == null || hosts.Length == 0)
            {
                throw new SocketException((int)SocketError.HostNotFound);
            }
            for (int i = 0; i < hosts.Length; i++)
            {
                try
                {
                    await ConnectHostAsync(hosts[i], port);
                    break; //Success to connect
                }
                catch (Exception ex)
                {
                    if (ex is ClientTerminatedException || i == hosts.Length - 1) //If is last dns item, throw dns resolve failed exception
                        throw;
                    continue; //Try to connect next address
                }
            }
        }

        private async System.Threading.Tasks.Task ConnectAddressesAsync(IPAddress[] addresses, int port)
        {
            // Same rules as ConnectAddresses: an empty list is HostNotFound, earlier failures are
            // logged and skipped, and the last one is rethrown.
            if (addresses == null || addresses.Length == 0)
            {
                throw new SocketException((int)SocketError.HostNotFound);
            }
            for (int i = 0; i < addresses.Length; i++)
            {
                try
                {
                    await ConnectAddressAsync(addresses[i], port);
                    client.Logger.WriteVerbose("Connected");
                    break; //Success to connect
                }
                catch (Exception ex)
                {
                    if (ex is ClientTerminatedException || i == addresses.Length - 1) //If is last dns item, throw exception
                        throw;
                    client.Logger.WriteException(ex.Message);
                    continue; //try to connect next address
                }
            }
        }

        private async System.Threading.Tasks.Task ConnectHostAsync(string host, int port)
        {
            IPAddress address;

            // DNS is still resolved with the blocking Dns.GetHostEntry; only the connect itself is
            // awaited.
            if (ParseUtil.TryParseIPAddress(host, out address))
            {
                // server is ip address
                await ConnectAddressAsync(address, port);
            }
            else {
                IPAddress[] addresses = Dns.GetHostEntry(host).AddressList;
                if (addresses == null ||
                    addresses.Length == 0)
                {
                    throw new SocketException((int)SocketError.HostNotFound);
                }

                // The same IPv6 policy ordering as the synchronous path applies before the connect
                // loop.
                addresses = SortAddresses(addresses, client.Ipv6Policy);

                // try to connect
                await ConnectAddressesAsync(addresses, port);
            }
        }

        private async System.Threading.Tasks.Task ConnectAddressAsync(IPAddress address, int port)
        {
            // As in ConnectAddress, CreateSocket disposes any earlier connection or socket before
            // the new one is made.
            CreateSocket(address);

            // client.Timeout is taken as seconds, e.g. 30 becomes 30000 ms; these socket options
            // govern later blocking sends and receives, not the ConnectAsync call below.
            int timeout = client.Timeout * 1000;
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, timeout);
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, timeout);

            // The async connect has no polling loop, so client.CheckTerminated is not called while it
            // waits.
            await socket.ConnectAsync(address, port);

            // Ownership passes to the connection exactly as in ConnectAddress.
            connection = TcpConnection.CreateInstance(client, socket, mailServer);
            socket = null;
        }

        private async System.Threading.Tasks.Task ConnectProxyAsync(MailServer server)
        {
            SocksProxyProtocol proxyProtocol = server.ProxyProtocol;
            // Any ProxyProtocol other than Socks4 or Socks5 takes the HTTP CONNECT path, as in
            // ConnectProxy.
            if (proxyProtocol == SocksProxyProtocol.Socks4)
            {
                await ConnectSocks4Async(server);
            }
            else if (proxyProtocol == SocksProxyProtocol.Socks5)
            {
                await ConnectSocks5Async(server);
            }
            else
            {
                await ConnectHttpProxyAsync(server);
            }
        }

        private async System.Threading.Tasks.Task ConnectSocks4Async(MailServer server)
        {
            IPAddress address;

            // Same rules as ConnectSocks4: the target must be IPv4, a host name is resolved
            // locally, and each candidate address gets a fresh proxy connection.
            if (ParseUtil.TryParseIPAddress(server.Server, out address))
            {
                if (address.AddressFamily != AddressFamily.InterNetwork)
                {
                    throw new Exception("Socks4 Proxy only supports IPv4 Address!");
                }

                await ConnectHostAsync(server.SocksProxyServer, server.SocksProxyPort);
                await SendSocks4RequestAsync(address, server.Port, server.SocksProxyUser);
            } else
            {
                IPHostEntry hostEntry;
                hostEntry = Dns.GetHostEntry(server.Server);
                for (int i = 0; i < hostEntry.AddressList.Length; i++)
                {
                    try
                    {
                        if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
                        {
                            await ConnectHostAsync(server.SocksProxyServer, server.SocksProxyPort);
                            await SendSocks4RequestAsync(hostEntry.AddressList[i], server.Port, server.SocksProxyUser);
                            return;
                        }
                    }
                    catch (Exception ex)
                    {
                        if (ex is ClientTerminatedException || i == hostEntry.AddressList.Length - 1)
                        {
                            throw;
                        }
                    }
                }
                throw new Exception("Socks4 Proxy only supports IPv4 Address!");
            }
        }

        private async System.Threading.Tasks.Task SendSocks4RequestAsync(IPAddress address, int port, string user)
        {
            // The request bytes are built the same way as in SendSocks4Request, and the eight-byte
            // reply is checked the same way.
            byte[] buffer = BuildSocks4Request(address, port, user);
            await connection.WriteAsync(buffer, 0, buffer.Length);
            buffer = new byte[8];

            await connection.ReadAsync(buffer, 0, buffer.Length, true);
            CheckSocks4Response(buffer);
        }

        private async System.Threading.Tasks.Task ConnectSocks5Async(MailServer server)
        {
            // Follows the same greeting, optional username and password exchange, and CONNECT
            // sequence as ConnectSocks5, with the same reply sizes and error codes.
            await ConnectHostAsync(server.SocksProxyServer, server.SocksProxyPort);

            bool isAuth = server.SocksProxyUser.Length > 0 && server.SocksProxyUser.Length > 0;
            byte[] buffer = BuildSocks5Greeting(isAuth);

            // Send the greeting request to proxy server
            connection.Write(buffer, 0, buffer.Length);

            // Receive the greeting response from proxy server
            buffer = new byte[2];
            connection.Read(buffer, 0, buffer.Length, true);

            if (buffer[1] == 0xff) {
                throw new ProxyServerException(0xff, "None of the authentication method was accepted by socks5 proxy server.");
            }

            if (buffer[1] == 0x02) {
                if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0) {
                    throw new ProxyServerException(0x02, "User authentication is required by socks5 proxy server.");
                } else {
                    // Send the authentication request to proxy server
                    buffer = BuildSocks5AuthRequest(server);
                    await connection.WriteAsync(buffer, 0, buffer.Length);

                    // Receive the authentication request result from proxy server
                    buffer = new byte[2];
                    await connection.ReadAsync(buffer, 0, buffer.Length, true);

                    if (buffer[1] != 0x00) {
                        throw new ProxyServerException(buffer[1], "Socks5 Proxy Bad Username/Password.");
                    }
                }
            }

            // Send the socks connect request
            buffer = BuildSocks5ConnectRequest(server);
            await connection.WriteAsync(buffer, 0, buffer.Length);
            buffer = new byte[5]; //[VER][REP][RSV][ATYP][00/BNDADDR]

            await connection.ReadAsync(buffer, 0, buffer.Length, true);
            CheckSocks5Response(buffer);
            // The remaining bytes of the bound address and port are consumed so the stream is
            // clear before mail traffic.
            byte[] rest = new byte[GetSocks5AddressLength(buffer)];
            connection.Read(rest, 0, rest.Length, true);
        }

        //Connect the http proxy server
        private async System.Threading.Tasks.Task ConnectHttpProxyAsync(MailServer server)
        {
            byte[] request;

            // Follows the same decision path as ConnectHttpProxy: 200 succeeds, a 4xx with
            // credentials and an NTLM offer leads to AuthenticateNtlmAsync, and anything else
            // throws ProxyServerException.
            await ConnectHostAsync(server.SocksProxyServer, server.SocksProxyPort);
            request = BuildHttpConnectRequest(server, BuildBasicAuthHeader(server));
            connection.Write(request, 0, request.Length);

            var response_headers = await ReadResponseHeadersAsync();
            var response = response_headers[0].ToString();
            var code = ParseStatusCode(response_headers[0].GetBuffer());

            if (code == 200) {
                return;
            }

            if (code >= 400 && code < 500) {
                if (server.SocksProxyUser.Length == 0 ||
                    server.SocksProxyPassword.Length == 0) {
                    throw new ProxyServerException(code, response);
                }

                String message = GetAuthenticateMethods(response_headers);
                
                if (message.IndexOf("NTLM ") != -1)
                {
                    // A proxy that announced it will close is reconnected before the NTLM
                    // exchange, and the old connection is disposed inside CreateSocket.
                    if (IsConnectionClosed(response_headers)) {

                        // Reconnect, the proxy server closed the connection
                        await ConnectHostAsync(server.SocksProxyServer, server.SocksProxyPort);
                    }

                    await AuthenticateNtlmAsync(server);
                }
                else
                {
                    throw new ProxyServerException(code, response + "; Failed to do user authentication!");
                }
            } else {
                throw new ProxyServerException(code, response);
            }
        }

        /// <summary>
        /// NTLM
        /// </summary>
        /// <param name="server">User Info</param>
        private async System.Threading.Tasks.Task AuthenticateNtlmAsync(MailServer server)
        {
            byte[] buffer = null;

            // Same three-step NTLM exchange as AuthenticateNtlm, with the authenticator released
            // in finally on every path.
            SspiAuthenticator ntlm = new SspiAuthenticator();
            try {
                ntlm.Initialize("NTLM", server.SocksProxyUser, server.SocksProxyPassword);
                string strHeader = null;
                buffer = ntlm.GetNextToken(null);
                strHeader = String.Format("Proxy-Authorization: NTLM {0}\r\n", LicenseChecker.EncodeBase64Segment(buffer, 0, buffer.Length, false, 76).ToString());

                buffer = BuildHttpConnectRequest(server, strHeader);
                await connection.WriteAsync(buffer, 0, buffer.Length);

                //Get NLTM challenge string from response
                var response_headers = await ReadResponseHeadersAsync();
                var response = response_headers[0].ToString();
                var code = ParseStatusCode(response_headers[0].GetBuffer());
                if (code == 200)
                {
                    return;
                }
                if (code < 400 || code >= 500)
                {
                    throw new ProxyServerException(code, response);
                }
                var challengeStr = GetNtlmChallenge(response_headers);
                if (ByteString.IsNullOrEmpty(challengeStr))
                {
                    throw new ProxyServerException(code, response);
                }
                buffer = ntlm.GetNextToken(LicenseChecker.DecodeBase64Segment(challengeStr.GetBuffer(), 0, challengeStr.Length).Bytes);

                strHeader = String.Format("Proxy-Authorization: NTLM {0}\r\n", LicenseChecker.EncodeBase64Segment(buffer, 0, buffer.Length, false, 76).ToString());

                buffer = BuildHttpConnectRequest(server, strHeader);

                await connection.WriteAsync(buffer, 0, buffer.Length);

                //Get NLTM result from response

                response_headers = await ReadResponseHeadersAsync();
                response = response_headers[0].ToString();
                code = ParseStatusCode(response_headers[0].GetBuffer());
                if (code != 200)
                {
                    throw new ProxyServerException(code, response);
                }
            } finally {
                ntlm.Release();
            }
        }

        /// <summary>
        /// Get all response headers
        /// </summary>
        /// <returns></returns>
        private async Task<List<ByteString>> ReadResponseHeadersAsync()
        {
            // Same header collection and body draining as ReadResponseHeaders, with each line and
            // body chunk read asynchronously.
            List<ByteString> headers = new List<ByteString>();
            int content_length = 0;
            ByteString content_length_key = new ByteString("Content-Length:", Encoding.UTF8);

            while (true) {
                ByteString line = await connection.ReadLineDataAsync(2048);
                if (ByteString.IsLineBreak(line)) {
                    break;
                }
                if (ByteString.Compare(line, 0, content_length_key, 0, content_length_key.Length, true) == 0) {
                    if (!ParseUtil.TryParseInt32(line.Substring(content_length_key.Length).Trim().ToString(), out content_length)) {
                        content_length = 0;
                    }
                }
                headers.Add(line);
            }

            // This maybe a failure response, try to clean the response stream
            connection.ClearInputBuffer();

            int nContentLength = content_length;
            while (nContentLength > 0) {
                byte[] abClear = new byte[4097];
                int nReadBytes = await connection.ReadAsync(
                        abClear,
                        0,
                        (4096 > nContentLength) ? nContentLength : 4096
                        );
                nContentLength -= nReadBytes;
            }

            return headers;
        }
        #endregion

    }
}
