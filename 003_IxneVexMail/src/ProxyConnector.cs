/*
 * Opens a TCP connection to a mail server, either directly or through a SOCKS4, SOCKS5 or HTTP
 * CONNECT proxy, and returns a SocketStream positioned where the mail protocol begins. Connect and
 * ConnectAsync each create a single-use instance, run Open or OpenAsync, then take the stream out,
 * so the Close in their finally blocks disposes only what a failed attempt left behind. Host names
 * are resolved with DNS, ordered by the client's IPv6 policy and tried one address at a time. Each
 * attempt replaces m_socket and, once connected, wraps it in m_stream, which every proxy handshake
 * then writes to and reads from. The synchronous and async paths share the request builders and
 * reply checkers.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IxneVexMail;

/// <summary>
/// Each instance serves one connection attempt; the constructor is private, so only the static
/// Connect and ConnectAsync create one.
/// </summary>
internal class ProxyConnector
{
	private MailClient m_client;

	/// <summary>
	/// The connected stream that every handshake reads from and writes to; this object owns it
	/// until TakeStream hands it out.
	/// </summary>
	private SocketStream m_stream;

	/// <summary>
	/// Holds a socket only between CreateSocket and the point where it is wrapped into m_stream.
	/// Afterwards it is null, so Close does not shut down a socket that the stream now owns.
	/// </summary>
	private Socket m_socket;

	/// <summary>
	/// Target server, set by Open before any connect because ConnectAddress passes it to
	/// SocketStream.Create.
	/// </summary>
	private MailServer m_server;

	private ProxyConnector(MailClient client)
	{
		m_client = client;
	}

	/// <summary>
	/// Releases whatever this attempt still owns. Shutdown can throw on a socket that never
	/// connected, so its exception is swallowed and Close still runs. Both fields are nulled, so a
	/// repeated call, such as the one CreateSocket makes, does nothing.
	/// </summary>
	private void Close()
	{
		if (m_stream != null)
		{
			m_stream.Dispose();
			m_stream = null;
		}
		if (m_socket != null)
		{
			try
			{
				m_socket.Shutdown(SocketShutdown.Both);
			}
			catch
			{
			}
			finally
			{
				m_socket.Close();
				m_socket = null;
			}
		}
	}

	/// <summary>
	/// On success, TakeStream clears m_stream before the finally runs, so Close leaves the returned
	/// stream open. On any exception, Close disposes the partly built connection.
	/// </summary>
	public static SocketStream Connect(MailClient client, MailServer server)
	{
		ProxyConnector connector = new ProxyConnector(client);
		try
		{
			connector.Open(server);
			return connector.TakeStream();
		}
		finally
		{
			connector.Close();
		}
	}

	/// <summary>
	/// Moves ownership of m_stream to the caller; throws a SocketException when no connection was
	/// made.
	/// </summary>
	private SocketStream TakeStream()
	{
		if (m_stream == null)
		{
			throw new SocketException(10057);
		}
		SocketStream result = m_stream;
		m_stream = null;
		return result;
	}

	/// <summary>
	/// Tries each host in order and stops at the first one that connects. A failure moves on to the
	/// next host, except a ClientTerminatedException or the last host's failure, which propagate.
	/// </summary>
	private void ConnectAnyHost(string[] ipOrHosts, int port)
	{
		if (ipOrHosts == null || ipOrHosts.Length == 0)
		{
			throw new SocketException(11001);
		}
		for (int i = 0; i < ipOrHosts.Length; i++)
		{
			try
			{
				ConnectHost(ipOrHosts[i], port);
			}
			catch (Exception ex)
			{
				if (ex is ClientTerminatedException || i == ipOrHosts.Length - 1)
				{
					throw;
				}
				continue;
			}
			break;
		}
	}

	/// <summary>
	/// IP literals skip DNS. Names are resolved, then filtered or reordered by the client's
	/// Ipv6Policy, and the resulting addresses are tried in turn.
	/// </summary>
	private void ConnectHost(string ipOrHost, int port)
	{
		if (ParseUtil.TryParseIPAddress(ipOrHost, out var address))
		{
			ConnectAddress(address, port);
			return;
		}
		IPAddress[] addressList = Dns.GetHostEntry(ipOrHost).AddressList;
		if (addressList == null || addressList.Length == 0)
		{
			// A name that resolves to no address fails here with a SocketException instead of
			// reaching ConnectAddresses.
			throw new SocketException(11001);
		}
		addressList = SortAddresses(addressList, m_client.Ipv6Policy);
		ConnectAddresses(addressList, port);
	}

	/// <summary>
	/// Default keeps the DNS order and Disable drops IPv6 addresses. Any other policy value puts
	/// IPv6 first, then IPv4, then other families, each group in DNS order. Example: [v4a, v6a,
	/// v4b] becomes [v6a, v4a, v4b], or [v4a, v4b] under Disable.
	/// </summary>
	private static IPAddress[] SortAddresses(IPAddress[] addrList, IPv6PolicyOptions ipv6policy)
	{
		if (ipv6policy == IPv6PolicyOptions.IPv6_Default)
		{
			return addrList;
		}
		List<IPAddress> list = new List<IPAddress>();
		if (ipv6policy == IPv6PolicyOptions.IPv6_Disable)
		{
			for (int i = 0; i < addrList.Length; i++)
			{
				IPAddress iPAddress = addrList[i];
				if (iPAddress.AddressFamily != AddressFamily.InterNetworkV6)
				{
					list.Add(iPAddress);
				}
			}
			// Under Disable the result can be empty, and ConnectAddresses then throws a
			// SocketException.
			return list.ToArray();
		}
		for (int j = 0; j < addrList.Length; j++)
		{
			IPAddress iPAddress2 = addrList[j];
			if (iPAddress2.AddressFamily == AddressFamily.InterNetworkV6)
			{
				list.Add(iPAddress2);
			}
		}
		for (int k = 0; k < addrList.Length; k++)
		{
			IPAddress iPAddress3 = addrList[k];
			if (iPAddress3.AddressFamily == AddressFamily.InterNetwork)
			{
				list.Add(iPAddress3);
			}
		}
		for (int l = 0; l < addrList.Length; l++)
		{
			IPAddress iPAddress4 = addrList[l];
			if (iPAddress4.AddressFamily != AddressFamily.InterNetwork && iPAddress4.AddressFamily != AddressFamily.InterNetworkV6)
			{
				list.Add(iPAddress4);
			}
		}
		return list.ToArray();
	}

	/// <summary>
	/// Tries the addresses in the given order and logs each failure that is skipped. The last
	/// address's failure or a ClientTerminatedException is rethrown without being logged.
	/// </summary>
	private void ConnectAddresses(IPAddress[] addresses, int port)
	{
		if (addresses == null || addresses.Length == 0)
		{
			throw new SocketException(11001);
		}
		for (int i = 0; i < addresses.Length; i++)
		{
			try
			{
				ConnectAddress(addresses[i], port);
				m_client.Logger.WriteInfo("Connected");
			}
			catch (Exception ex)
			{
				if (ex is ClientTerminatedException || i == addresses.Length - 1)
				{
					throw;
				}
				m_client.Logger.WriteError(ex.Message);
				continue;
			}
			break;
		}
	}

	/// <summary>
	/// Starts a connect and waits in 100 ms slices, calling m_client.CheckTerminated between them
	/// so termination is checked while the connect is pending. EndConnect raises any connect error.
	/// The connected socket is then wrapped, and m_socket is cleared because m_stream owns it from
	/// here.
	/// </summary>
	private void ConnectAddress(IPAddress addr, int port)
	{
		CreateSocket(addr);
		IPEndPoint endpoint = new IPEndPoint(addr, port);
		IAsyncResult asyncResult = m_socket.BeginConnect(endpoint, null, null);
		while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
		{
			m_client.CheckTerminated();
		}
		m_socket.EndConnect(asyncResult);
		m_stream = SocketStream.Create(m_client, m_socket, m_server);
		m_socket = null;
	}

	/// <summary>
	/// Close first discards the stream or socket from an earlier attempt, which is how retries and
	/// proxy reconnects start over on a fresh socket. The socket family follows the address, so
	/// both IPv4 and IPv6 addresses work.
	/// </summary>
	private void CreateSocket(IPAddress addr)
	{
		Close();
		m_socket = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
	}

	/// <summary>
	/// m_server is stored before connecting because ConnectAddress passes it to
	/// SocketStream.Create. A non-empty SocksProxyServer routes through a proxy; otherwise the mail
	/// host is connected directly.
	/// </summary>
	private void Open(MailServer server)
	{
		if (server == null)
		{
			throw new ArgumentNullException("server");
		}
		m_client.Logger.WriteConversation(server.ToConversationString());
		m_server = server;
		if (!string.IsNullOrEmpty(server.SocksProxyServer))
		{
			m_client.Logger.WriteInfo(string.Format("Connecting proxy {0} {1} ...", server.SocksProxyServer, server.SocksProxyPort));
			ConnectProxy(server);
		}
		else
		{
			m_client.Logger.WriteInfo(string.Format("Connecting {0} {1} ...", server.Server, server.Port));
			ConnectHost(server.Server, server.Port);
		}
	}

	/// <summary>
	/// Socks4 and Socks5 get their own handshakes; any other ProxyProtocol value is treated as an
	/// HTTP CONNECT proxy.
	/// </summary>
	private void ConnectProxy(MailServer server)
	{
		SocksProxyProtocol proxyProtocol = server.ProxyProtocol;
		if (proxyProtocol == SocksProxyProtocol.Socks4)
		{
			ConnectSocks4(server);
		}
		else if (proxyProtocol == SocksProxyProtocol.Socks5)
		{
			ConnectSocks5(server);
		}
		else
		{
			ConnectHttpProxy(server);
		}
	}

	/// <summary>
	/// SOCKS4 carries only an IPv4 destination, so a host name is resolved locally. For each IPv4
	/// address, a fresh proxy connection is opened and the request is sent. Non-IPv4 entries are
	/// skipped, and a failure moves on unless it is a termination or the address is the last one.
	/// </summary>
	private void ConnectSocks4(MailServer server)
	{
		if (!ParseUtil.TryParseIPAddress(server.Server, out var address))
		{
			bool flag = false;
			IPHostEntry hostEntry = Dns.GetHostEntry(server.Server);
			for (int i = 0; i < hostEntry.AddressList.Length; i++)
			{
				try
				{
					if (hostEntry.AddressList[i].AddressFamily != AddressFamily.InterNetwork)
					{
						continue;
					}
					ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
					SendSocks4Request(hostEntry.AddressList[i], server.Port, server.SocksProxyUser);
					return;
				}
				catch (Exception ex)
				{
					if (ex is ClientTerminatedException || i == hostEntry.AddressList.Length - 1)
					{
						throw;
					}
					continue;
				}
			}
			// Reached when no IPv4 address produced a connection, for example when DNS returned
			// only IPv6 addresses.
			if (!flag)
			{
				throw new Exception("Socks4 Proxy only supports IPv4 Address!");
			}
		}
		else
		{
			// An IPv6 literal cannot be sent over SOCKS4, so this fails before the proxy is
			// contacted.
			if (address.AddressFamily != AddressFamily.InterNetwork)
			{
				throw new Exception("Socks4 Proxy only supports IPv4 Address!");
			}
			ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
			SendSocks4Request(address, server.Port, server.SocksProxyUser);
		}
	}

	/// <summary>
	/// Builds the SOCKS4 CONNECT packet: version 4, command 1, the port, the four IPv4 bytes, the
	/// ident text and a terminating zero. Its size is 9 plus the ident length.
	/// </summary>
	private byte[] BuildSocks4Request(IPAddress destAddr, int destPort, string ident)
	{
		byte[] array = Encoding.ASCII.GetBytes(ident);
		byte[] array2 = BitConverter.GetBytes((ushort)destPort);
		int num = 0;
		byte[] array3 = new byte[9 + array.Length];
		array3[num++] = 4;
		array3[num++] = 1;
		int i;
		// BitConverter returns host byte order, and walking it backwards writes the port
		// big-endian on a little-endian machine. Example: port 25 (0x0019) yields {0x19, 0x00},
		// which is written as 0x00, 0x19.
		for (i = array2.Length - 1; i >= 0; i--)
		{
			array3[num++] = array2[i];
		}
		byte[] addressBytes = destAddr.GetAddressBytes();
		for (i = 0; i < addressBytes.Length; i++)
		{
			array3[num++] = addressBytes[i];
		}
		for (i = 0; i < array.Length; i++)
		{
			array3[num++] = array[i];
		}
		// The zero terminator lands at index 8 plus the ident length, the last slot of the array.
		array3[num] = 0;
		return array3;
	}

	/// <summary>
	/// Only the second reply byte is examined. 90 means the request was granted; every other code
	/// throws a ProxyServerException carrying that code.
	/// </summary>
	private void CheckSocks4Reply(byte[] resp)
	{
		byte b = resp[1];
		switch (b)
		{
		case 90:
			break;
		case 91:
			throw new ProxyServerException(b, "Request rejected or failed.");
		case 92:
			throw new ProxyServerException(b, "Request rejected becasue SOCKS server cannot connect to identd on the client.");
		case 93:
			throw new ProxyServerException(b, "Request rejected because the client program and identd report different user-ids.");
		default:
			throw new ProxyServerException(b, "Unknown error with socks4 proxy server.");
		}
	}

	/// <summary>
	/// The SOCKS4 reply has a fixed 8 bytes, and all of them are read before the status is checked,
	/// so the stream is left at the first byte of tunnelled data.
	/// </summary>
	private void SendSocks4Request(IPAddress destAddr, int destPort, string ident)
	{
		byte[] array = BuildSocks4Request(destAddr, destPort, ident);
		m_stream.Write(array, 0, array.Length);
		byte[] array2 = new byte[8];
		m_stream.ReadBytes(array2, 0, array2.Length, true);
		CheckSocks4Reply(array2);
	}

	/// <summary>
	/// Runs the SOCKS5 handshake over one proxy connection: greeting, method choice, optional
	/// username/password subnegotiation, then CONNECT and its reply.
	/// </summary>
	private void ConnectSocks5(MailServer server)
	{
		ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
		byte[] array = BuildSocks5Greeting(server.SocksProxyUser.Length > 0 && server.SocksProxyUser.Length > 0);
		m_stream.Write(array, 0, array.Length);
		array = new byte[2];
		m_stream.ReadBytes(array, 0, array.Length, true);
		// 255 from the proxy means it accepted none of the offered methods.
		if (array[1] == 255)
		{
			throw new ProxyServerException(255, "None of the authentication method was accepted by socks5 proxy server.");
		}
		// Method 2 selects username/password. Both must be non-empty, and the subnegotiation
		// reply's status byte must be 0.
		if (array[1] == 2)
		{
			if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
			{
				throw new ProxyServerException(2, "User authentication is required by socks5 proxy server.");
			}
			array = BuildSocks5AuthRequest(server);
			m_stream.Write(array, 0, array.Length);
			array = new byte[2];
			m_stream.ReadBytes(array, 0, array.Length, true);
			if (array[1] != 0)
			{
				throw new ProxyServerException(array[1], "Socks5 Proxy Bad Username/Password.");
			}
		}
		array = BuildSocks5ConnectRequest(server);
		m_stream.Write(array, 0, array.Length);
		// The fixed part of the reply and the first address byte are read first, because for a
		// domain-name address that byte gives the length of the rest.
		array = new byte[5];
		m_stream.ReadBytes(array, 0, array.Length, true);
		CheckSocks5Reply(array);
		// The bound address and port that follow are read and dropped, leaving the stream at the
		// start of tunnelled data.
		byte[] array2 = new byte[GetSocks5ReplyRemaining(array)];
		m_stream.ReadBytes(array2, 0, array2.Length, true);
	}

	/// <summary>
	/// Counts the reply bytes still unread after the first five, which already include one address
	/// byte. IPv4 (type 1) leaves 3 address bytes + 2 port bytes = 5. IPv6 (type 4) leaves 15 + 2 =
	/// 17. A domain name leaves resp[4] + 2, so a 10-byte name leaves 12.
	/// </summary>
	private int GetSocks5ReplyRemaining(byte[] resp)
	{
		byte b = resp[3];
		if (b == 1)
		{
			return 5;
		}
		if (b == 4)
		{
			return 17;
		}
		return resp[4] + 2;
	}

	/// <summary>
	/// Zero means success; every other reply code throws a ProxyServerException with that code.
	/// </summary>
	private void CheckSocks5Reply(byte[] resp)
	{
		byte b = resp[1];
		if (b == 0)
		{
			return;
		}
		switch (b)
		{
		case 1:
			throw new ProxyServerException(b, "General SOCKS server failure.");
		case 2:
			throw new ProxyServerException(b, "Connection not allowed by ruleset.");
		case 3:
			throw new ProxyServerException(b, "Network unreachable.");
		case 4:
			throw new ProxyServerException(b, "Host unreachable.");
		case 5:
			throw new ProxyServerException(b, "Connection refused.");
		case 6:
			throw new ProxyServerException(b, "TTL expired.");
		case 7:
			throw new ProxyServerException(b, "Command not supported.");
		case 8:
			throw new ProxyServerException(b, "Address type not supported.");
		default:
			throw new ProxyServerException(b, "Unknown error with socks5 proxy server.");
		}
	}

	/// <summary>
	/// Builds the SOCKS5 CONNECT request. An IP literal is sent as type 1 (4 bytes) or type 4 (16
	/// bytes), for 6 + address length bytes in total. Anything else is sent as type 3, with a
	/// length byte and the ASCII name, so the proxy resolves it.
	/// </summary>
	private byte[] BuildSocks5ConnectRequest(MailServer server)
	{
		int num = 0;
		byte[] array = BitConverter.GetBytes((ushort)server.Port);
		byte[] array4;
		if (ParseUtil.TryParseIPAddress(server.Server, out var address))
		{
			if (address.AddressFamily != AddressFamily.InterNetwork && address.AddressFamily != AddressFamily.InterNetworkV6)
			{
				throw new Exception("Unknown dest AddressFamily.");
			}
			byte[] addressBytes = address.GetAddressBytes();
			byte[] array2 = new byte[6 + addressBytes.Length];
			array2[num++] = 5;
			array2[num++] = 1;
			array2[num++] = 0;
			array2[num++] = (byte)((address.AddressFamily == AddressFamily.InterNetwork) ? 1 : 4);
			for (int i = 0; i < addressBytes.Length; i++)
			{
				array2[num++] = addressBytes[i];
			}
			// The port bytes are reversed, as in the SOCKS4 request, so the port goes out
			// big-endian.
			for (int num2 = array.Length - 1; num2 >= 0; num2--)
			{
				array2[num++] = array[num2];
			}
			array4 = array2;
		}
		else
		{
			byte[] bytes = Encoding.ASCII.GetBytes(server.Server);
			byte[] array3 = new byte[7 + bytes.Length];
			array3[num++] = 5;
			array3[num++] = 1;
			array3[num++] = 0;
			array3[num++] = 3;
			// The name's length prefix is a single byte.
			array3[num++] = (byte)bytes.Length;
			for (int j = 0; j < bytes.Length; j++)
			{
				array3[num++] = bytes[j];
			}
			for (int num3 = array.Length - 1; num3 >= 0; num3--)
			{
				array3[num++] = array[num3];
			}
			array4 = array3;
		}
		return array4;
	}

	/// <summary>
	/// Builds the username/password subnegotiation: version 1, user length, user, password length,
	/// password. User "ab" and password "xyz" give 3 + 2 + 3 = 8 bytes.
	/// </summary>
	private byte[] BuildSocks5AuthRequest(MailServer server)
	{
		byte[] bytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
		byte[] bytes2 = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
		byte[] array = new byte[bytes.Length + bytes2.Length + 3];
		int num = 0;
		array[num++] = 1;
		array[num++] = (byte)bytes.Length;
		int num2 = 0;
		while (num2 < bytes.Length)
		{
			array[num++] = bytes[num2];
			num2++;
		}
		array[num++] = (byte)bytes2.Length;
		int num3 = 0;
		while (num3 < bytes2.Length)
		{
			array[num++] = bytes2[num3];
			num3++;
		}
		return array;
	}

	/// <summary>
	/// Offers method 0 (no authentication) and, when credentials exist, method 2 as well. The
	/// second byte is the method count, so the packet is 3 or 4 bytes long.
	/// </summary>
	private byte[] BuildSocks5Greeting(bool haveUserAndPass)
	{
		byte[] obj = new byte[((!haveUserAndPass) ? 3 : 4)];
		int num = 0;
		obj[num++] = 5;
		obj[num++] = ((!haveUserAndPass) ? ((byte)1) : ((byte)2));
		obj[num++] = 0;
		if (haveUserAndPass)
		{
			obj[num++] = 2;
		}
		return obj;
	}

	/// <summary>
	/// Names the mail host as both the CONNECT target and the Host header. The optional header
	/// line, which already ends in CRLF, is inserted before the blank line that ends the request.
	/// </summary>
	private byte[] BuildHttpConnectRequest(MailServer server, string proxyAuthz = null)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(string.Format("CONNECT {0}:{1} HTTP/1.1\r\n", server.Server, server.Port));
		stringBuilder.Append("User-Agent: IxneVexMail Client\r\n");
		stringBuilder.Append(string.Format("Host: {0}:{1}\r\n", server.Server, server.Port));
		stringBuilder.Append("Content-Length: 0\r\n");
		stringBuilder.Append("Proxy-Connection: Keep-Alive\r\n");
		if (!string.IsNullOrEmpty(proxyAuthz))
		{
			stringBuilder.Append(proxyAuthz);
		}
		stringBuilder.Append("\r\n");
		return Encoding.ASCII.GetBytes(stringBuilder.ToString());
	}

	/// <summary>
	/// Sends CONNECT, with a Basic Proxy-Authorization header when credentials are set; 200 means
	/// the tunnel is open. A status outside 400–499 fails at once, as does a 4xx when credentials
	/// are missing. If the proxy offers NTLM the NTLM exchange runs; any other 4xx fails.
	/// </summary>
	private void ConnectHttpProxy(MailServer server)
	{
		ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
		byte[] bytes = BuildHttpConnectRequest(server, BuildBasicAuthorization(server));
		m_stream.Write(bytes, 0, bytes.Length);
		List<ByteString> list = ReadResponseHeaders();
		string text = list[0].ToString();
		int num = ParseStatusCode(list[0].ToArray());
		if (num == 200)
		{
			return;
		}
		if (num < 400 || num >= 500)
		{
			throw new ProxyServerException(num, text);
		}
		if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
		{
			throw new ProxyServerException(num, text);
		}
		if (GetAuthenticateSchemes(list).IndexOf("NTLM ") != -1)
		{
			// When the proxy announces it will close the connection, ConnectHost (through
			// CreateSocket) opens a new one so the NTLM messages travel over a live connection.
			if (IsConnectionClose(list))
			{
				ConnectHost(server.SocksProxyServer, server.SocksProxyPort);
			}
			ConnectHttpProxyNtlm(server);
			return;
		}
		throw new ProxyServerException(num, text + "; Failed to do user authentication!");
	}

	/// <summary>
	/// Matches header names by prefix, case-insensitively. A value of Close on either
	/// Proxy-Connection or Connection returns true. "Connection:" never matches a Proxy-Connection
	/// line, because the comparison starts at offset 0.
	/// </summary>
	private bool IsConnectionClose(IEnumerable<ByteString> authenHeaders)
	{
		ByteString proxyConnectionName = new ByteString("Proxy-Connection:", Encoding.UTF8);
		ByteString connectionName = new ByteString("Connection:", Encoding.UTF8);
		foreach (ByteString item in authenHeaders)
		{
			if (ByteString.CompareRange(item, 0, proxyConnectionName, 0, proxyConnectionName.Length, true) == 0)
			{
				if (ByteString.Compare(item.Substring(proxyConnectionName.Length).Trim(), (ByteString)"Close", true) == 0)
				{
					return true;
				}
			}
			else if (ByteString.CompareRange(item, 0, connectionName, 0, connectionName.Length, true) == 0 && ByteString.Compare(item.Substring(connectionName.Length).Trim(), (ByteString)"Close", true) == 0)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Returns null, so no header is added, unless both user and password are non-empty. Otherwise
	/// the header carries the base64 of user, byte 58 (an ASCII colon) and password; user "u" and
	/// password "p" encode the three bytes "u:p".
	/// </summary>
	private string BuildBasicAuthorization(MailServer server)
	{
		if (string.IsNullOrEmpty(server.SocksProxyUser) || string.IsNullOrEmpty(server.SocksProxyPassword))
		{
			return null;
		}
		byte[] bytes = Encoding.ASCII.GetBytes(server.SocksProxyUser);
		byte[] bytes2 = Encoding.ASCII.GetBytes(server.SocksProxyPassword);
		byte[] array = new byte[bytes.Length + 1 + bytes2.Length];
		Buffer.BlockCopy(bytes, 0, array, 0, bytes.Length);
		array[bytes.Length] = 58;
		Buffer.BlockCopy(bytes2, 0, array, bytes.Length + 1, bytes2.Length);
		return string.Format("Proxy-Authorization: Basic {0}\r\n", Base64Codec.Encode(array, 0, array.Length, false, 76).ToString());
	}

	/// <summary>
	/// Sends one CONNECT carrying Basic credentials and requires a 200 reply.
	/// </summary>
	private void SendBasicConnect(MailServer server)
	{
		string text2 = BuildBasicAuthorization(server);
		byte[] bytes = BuildHttpConnectRequest(server, text2);
		m_stream.Write(bytes, 0, bytes.Length);
		List<ByteString> list = ReadResponseHeaders();
		string text = list[0].ToString();
		int num2 = ParseStatusCode(list[0].ToArray());
		if (num2 != 200)
		{
			throw new ProxyServerException(num2, text);
		}
	}

	/// <summary>
	/// Takes the first Proxy-Authenticate header and returns its value after the first space,
	/// dropping the scheme name. "Proxy-Authenticate: NTLM abc=" gives "abc=". A value without a
	/// space is returned whole, and no such header gives ByteString.Empty.
	/// </summary>
	private ByteString GetAuthenticateChallenge(IEnumerable<ByteString> authenHeaders)
	{
		ByteString headerName = new ByteString("Proxy-Authenticate:", Encoding.UTF8);
		foreach (ByteString authenHeader in authenHeaders)
		{
			if (ByteString.CompareRange(authenHeader, 0, headerName, 0, headerName.Length, true) == 0)
			{
				ByteString value = authenHeader.Substring(headerName.Length).Trim();
				int num = value.IndexOf(32);
				if (num != -1)
				{
					value = value.Substring(num + 1);
				}
				return value;
			}
		}
		return ByteString.Empty;
	}

	/// <summary>
	/// Runs a two-round NTLM exchange through SSPI on the current connection. The first token is
	/// sent, and a 200 ends the exchange early. Otherwise a 4xx reply must carry a challenge, which
	/// is base64-decoded and fed back to SSPI for the response token. The second CONNECT must then
	/// return 200, and Release runs in finally.
	/// </summary>
	private void ConnectHttpProxyNtlm(MailServer server)
	{
		SspiClient sspiClient = new SspiClient();
		try
		{
			sspiClient.Initialize("NTLM", server.SocksProxyUser, server.SocksProxyPassword);
			byte[] token = sspiClient.GetNextToken(null);
			string text = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64Codec.Encode(token, 0, token.Length, false, 76).ToString());
			byte[] bytes = BuildHttpConnectRequest(server, text);
			m_stream.Write(bytes, 0, bytes.Length);
			List<ByteString> list = ReadResponseHeaders();
			string text2 = list[0].ToString();
			int num = ParseStatusCode(list[0].ToArray());
			if (num == 200)
			{
				return;
			}
			if (num < 400 || num >= 500)
			{
				throw new ProxyServerException(num, text2);
			}
			ByteString challenge = GetAuthenticateChallenge(list);
			if (ByteString.IsNullOrEmpty(challenge))
			{
				throw new ProxyServerException(num, text2);
			}
			token = sspiClient.GetNextToken(Base64Codec.Decode(challenge.ToArray(), 0, challenge.Length));
			text = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64Codec.Encode(token, 0, token.Length, false, 76).ToString());
			bytes = BuildHttpConnectRequest(server, text);
			m_stream.Write(bytes, 0, bytes.Length);
			list = ReadResponseHeaders();
			text2 = list[0].ToString();
			num = ParseStatusCode(list[0].ToArray());
			if (num != 200)
			{
				throw new ProxyServerException(num, text2);
			}
		}
		finally
		{
			if (sspiClient != null)
			{
				sspiClient.Release();
			}
		}
	}

	/// <summary>
	/// Joins the upper-cased value of every Proxy-Authenticate header, each followed by a space.
	/// Headers "NTLM" and "Basic realm=x" give "NTLM BASIC REALM=X ", in which the caller looks for
	/// "NTLM ".
	/// </summary>
	private static string GetAuthenticateSchemes(IEnumerable<ByteString> authenHeaders)
	{
		string text = "";
		ByteString headerName = new ByteString("Proxy-Authenticate:", Encoding.UTF8);
		foreach (ByteString item in authenHeaders)
		{
			if (ByteString.CompareRange(item, 0, headerName, 0, headerName.Length, true) == 0)
			{
				text += item.Substring(headerName.Length).Trim().ToString().ToUpper();
				text += " ";
			}
		}
		return text;
	}

	/// <summary>
	/// Skips the first token of the status line, up to a space or tab, then parses the next token
	/// as the code: "HTTP/1.1 407 Proxy Authentication Required" gives 407. A line with no
	/// separator or a non-numeric code yields 500, which callers treat as a failure outside 4xx.
	/// </summary>
	private static int ParseStatusCode(byte[] resp)
	{
		int result = 500;
		ByteString line = (ByteString)resp;
		int num = line.IndexOfAny(new byte[2]
		{
			32,
			9
		});
		if (num == -1)
		{
			return result;
		}
		line = line.Substring(num + 1).Trim();
		num = line.IndexOfAny(new byte[2]
		{
			32,
			9
		});
		if (!ParseUtil.TryParseInt32((num != -1) ? line.Substring(0, num).ToString() : line.ToString(), out result))
		{
			result = 500;
		}
		return result;
	}

	/// <summary>
	/// Reads header lines until a blank line, keeping the status line at index 0 and passing 2048
	/// to each ReadLine. Content-Length is remembered (0 if unparsable), and that many body bytes
	/// are read and discarded. A following CONNECT on the same connection therefore starts reading
	/// at the next response.
	/// </summary>
	private List<ByteString> ReadResponseHeaders()
	{
		List<ByteString> list = new List<ByteString>();
		int num = 0;
		ByteString headerName = new ByteString("Content-Length:", Encoding.UTF8);
		while (true)
		{
			ByteString header = m_stream.ReadLine(2048);
			if (ByteString.IsBlank(header))
			{
				break;
			}
			if (ByteString.CompareRange(header, 0, headerName, 0, headerName.Length, true) == 0 && !ParseUtil.TryParseInt32(header.Substring(headerName.Length).Trim().ToString(), out num))
			{
				num = 0;
			}
			list.Add(header);
		}
		m_stream.FlushLineBuffer();
		int num2 = num;
		while (num2 > 0)
		{
			byte[] buffer = new byte[4097];
			// Reads at most 4096 bytes at a time and subtracts what was actually read. A
			// Content-Length of 5000 needs at least two reads: 4096, then up to 904.
			int num3 = m_stream.Read(buffer, 0, (4096 > num2) ? num2 : 4096);
			num2 -= num3;
		}
		return list;
	}

	/// <summary>
	/// Async counterpart of Connect, with the same hand-off: TakeStream empties m_stream before the
	/// finally, so Close disposes only a failed attempt.
	/// </summary>
	public static async Task<SocketStream> ConnectAsync(MailClient client, MailServer server)
	{
		ProxyConnector connector = new ProxyConnector(client);
		try
		{
			await connector.OpenAsync(server);
			return connector.TakeStream();
		}
		finally
		{
			connector.Close();
		}
	}

	/// <summary>
	/// Mirrors Open, and sets m_server before connecting for the same reason.
	/// </summary>
	private async Task OpenAsync(MailServer server)
	{
		if (server == null)
		{
			throw new ArgumentNullException("server");
		}
		m_client.Logger.WriteConversation(server.ToConversationString());
		m_server = server;
		if (!string.IsNullOrEmpty(server.SocksProxyServer))
		{
			m_client.Logger.WriteInfo(string.Format("Connecting proxy {0} {1} ...", server.SocksProxyServer, server.SocksProxyPort));
			await ConnectProxyAsync(server);
		}
		else
		{
			m_client.Logger.WriteInfo(string.Format("Connecting {0} {1} ...", server.Server, server.Port));
			await ConnectHostAsync(server.Server, server.Port);
		}
	}

	/// <summary>
	/// Async form of ConnectAnyHost. The break after a successful await ends the loop, and only a
	/// termination or the last host's error escapes.
	/// </summary>
	private async Task ConnectAnyHostAsync(string[] ipOrHosts, int port)
	{
		if (ipOrHosts == null || ipOrHosts.Length == 0)
		{
			throw new SocketException(11001);
		}
		for (int i = 0; i < ipOrHosts.Length; i++)
		{
			try
			{
				await ConnectHostAsync(ipOrHosts[i], port);
				break;
			}
			catch (Exception ex)
			{
				if (ex is ClientTerminatedException || i == ipOrHosts.Length - 1)
				{
					throw;
				}
			}
		}
	}

	/// <summary>
	/// Async form of ConnectAddresses, with the same order, logging and rethrow rules.
	/// </summary>
	private async Task ConnectAddressesAsync(IPAddress[] addrList, int port)
	{
		if (addrList == null || addrList.Length == 0)
		{
			throw new SocketException(11001);
		}
		for (int i = 0; i < addrList.Length; i++)
		{
			try
			{
				await ConnectAddressAsync(addrList[i], port);
				m_client.Logger.WriteInfo("Connected");
				break;
			}
			catch (Exception ex)
			{
				if (ex is ClientTerminatedException || i == addrList.Length - 1)
				{
					throw;
				}
				m_client.Logger.WriteError(ex.Message);
			}
		}
	}

	/// <summary>
	/// Name resolution uses the blocking Dns.GetHostEntry, so it completes before any connect is
	/// awaited.
	/// </summary>
	private async Task ConnectHostAsync(string ipOrHost, int port)
	{
		if (ParseUtil.TryParseIPAddress(ipOrHost, out var address))
		{
			await ConnectAddressAsync(address, port);
			return;
		}
		IPAddress[] addressList = Dns.GetHostEntry(ipOrHost).AddressList;
		if (addressList == null || addressList.Length == 0)
		{
			throw new SocketException(11001);
		}
		addressList = SortAddresses(addressList, m_client.Ipv6Policy);
		await ConnectAddressesAsync(addressList, port);
	}

	/// <summary>
	/// With a positive client Timeout in seconds, receive and send timeouts are set in milliseconds
	/// before connecting; 30 becomes 30000. The socket is then handed to a new SocketStream and
	/// m_socket is cleared.
	/// </summary>
	private async Task ConnectAddressAsync(IPAddress addr, int port)
	{
		CreateSocket(addr);
		if (m_client.Timeout > 0)
		{
			int time = m_client.Timeout * 1000;
			m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, time);
			m_socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.SendTimeout, time);
		}
		await ConnectSocketAsync(addr, port);
		m_stream = SocketStream.Create(m_client, m_socket, m_server);
		m_socket = null;
	}

	/// <summary>
	/// Wraps the Begin/End connect pair in a Task via Task.Factory.FromAsync. Both halves act on
	/// the current m_socket, so CreateSocket must run first.
	/// </summary>
	[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true)]
	private Task ConnectSocketAsync(IPAddress addr, int port)
	{
		return Task.Factory.FromAsync<IPAddress, int>(BeginConnectSocket, EndConnectSocket, addr, port, null);
	}

	[HostProtection(SecurityAction.LinkDemand, ExternalThreading = true)]
	private IAsyncResult BeginConnectSocket(IPAddress addr, int port, AsyncCallback requestCallback, object state)
	{
		return m_socket.BeginConnect(addr, port, requestCallback, state);
	}

	private void EndConnectSocket(IAsyncResult asyncResult)
	{
		m_socket.EndConnect(asyncResult);
	}

	/// <summary>
	/// Same dispatch as ConnectProxy: anything other than Socks4 or Socks5 goes to the HTTP CONNECT
	/// path.
	/// </summary>
	private async Task ConnectProxyAsync(MailServer server)
	{
		SocksProxyProtocol proxyProtocol = server.ProxyProtocol;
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

	/// <summary>
	/// Async SOCKS4: an IP literal must be IPv4, and a host name is resolved locally. Each IPv4
	/// address is tried over a fresh proxy connection, as in ConnectSocks4.
	/// </summary>
	private async Task ConnectSocks4Async(MailServer server)
	{
		if (ParseUtil.TryParseIPAddress(server.Server, out var address))
		{
			if (address.AddressFamily != AddressFamily.InterNetwork)
			{
				throw new Exception("Socks4 Proxy only supports IPv4 Address!");
			}
			await ConnectHostAsync(server.SocksProxyServer, server.SocksProxyPort);
			await SendSocks4RequestAsync(address, server.Port, server.SocksProxyUser);
			return;
		}
		bool flag = false;
		IPHostEntry hostEntry = Dns.GetHostEntry(server.Server);
		for (int i = 0; i < hostEntry.AddressList.Length; i++)
		{
			try
			{
				if (hostEntry.AddressList[i].AddressFamily != AddressFamily.InterNetwork)
				{
					continue;
				}
				await ConnectHostAsync(server.SocksProxyServer, server.SocksProxyPort);
				await SendSocks4RequestAsync(hostEntry.AddressList[i], server.Port, server.SocksProxyUser);
				return;
			}
			catch (Exception ex)
			{
				if (ex is ClientTerminatedException || i == hostEntry.AddressList.Length - 1)
				{
					throw;
				}
			}
		}
		if (!flag)
		{
			throw new Exception("Socks4 Proxy only supports IPv4 Address!");
		}
	}

	/// <summary>
	/// Sends the request and reads the fixed 8-byte reply before checking its status.
	/// </summary>
	private async Task SendSocks4RequestAsync(IPAddress destAddr, int destPort, string ident)
	{
		byte[] array = BuildSocks4Request(destAddr, destPort, ident);
		await m_stream.WriteAsync(array, 0, array.Length);
		byte[] array2 = new byte[8];
		await m_stream.ReadBytesAsync(array2, 0, array2.Length, true);
		CheckSocks4Reply(array2);
	}

	/// <summary>
	/// Same handshake as ConnectSocks5. The greeting, the method reply and the trailing address
	/// bytes use blocking stream calls, while the other steps are awaited.
	/// </summary>
	private async Task ConnectSocks5Async(MailServer server)
	{
		await ConnectHostAsync(server.SocksProxyServer, server.SocksProxyPort);
		byte[] array = BuildSocks5Greeting(server.SocksProxyUser.Length > 0 && server.SocksProxyUser.Length > 0);
		m_stream.Write(array, 0, array.Length);
		array = new byte[2];
		m_stream.ReadBytes(array, 0, array.Length, true);
		if (array[1] == 255)
		{
			throw new ProxyServerException(255, "None of the authentication method was accepted by socks5 proxy server.");
		}
		if (array[1] == 2)
		{
			if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
			{
				throw new ProxyServerException(2, "User authentication is required by socks5 proxy server.");
			}
			array = BuildSocks5AuthRequest(server);
			await m_stream.WriteAsync(array, 0, array.Length);
			array = new byte[2];
			await m_stream.ReadBytesAsync(array, 0, array.Length, true);
			if (array[1] != 0)
			{
				throw new ProxyServerException(array[1], "Socks5 Proxy Bad Username/Password.");
			}
		}
		array = BuildSocks5ConnectRequest(server);
		await m_stream.WriteAsync(array, 0, array.Length);
		array = new byte[5];
		await m_stream.ReadBytesAsync(array, 0, array.Length, true);
		CheckSocks5Reply(array);
		byte[] array2 = new byte[GetSocks5ReplyRemaining(array)];
		m_stream.ReadBytes(array2, 0, array2.Length, true);
	}

	/// <summary>
	/// Same status handling as ConnectHttpProxy, with the headers read asynchronously.
	/// </summary>
	private async Task ConnectHttpProxyAsync(MailServer server)
	{
		await ConnectHostAsync(server.SocksProxyServer, server.SocksProxyPort);
		byte[] bytes = BuildHttpConnectRequest(server, BuildBasicAuthorization(server));
		m_stream.Write(bytes, 0, bytes.Length);
		List<ByteString> list = await ReadResponseHeadersAsync();
		string text = list[0].ToString();
		int num = ParseStatusCode(list[0].ToArray());
		if (num == 200)
		{
			return;
		}
		if (num < 400 || num >= 500)
		{
			throw new ProxyServerException(num, text);
		}
		if (server.SocksProxyUser.Length == 0 || server.SocksProxyPassword.Length == 0)
		{
			throw new ProxyServerException(num, text);
		}
		if (GetAuthenticateSchemes(list).IndexOf("NTLM ") != -1)
		{
			if (IsConnectionClose(list))
			{
				await ConnectHostAsync(server.SocksProxyServer, server.SocksProxyPort);
			}
			await ConnectHttpProxyNtlmAsync(server);
			return;
		}
		throw new ProxyServerException(num, text + "; Failed to do user authentication!");
	}

	/// <summary>
	/// Async form of ReadResponseHeaders. The body named by Content-Length is drained so the
	/// connection is ready for the next request.
	/// </summary>
	private async Task<List<ByteString>> ReadResponseHeadersAsync()
	{
		List<ByteString> list = new List<ByteString>();
		int num = 0;
		ByteString headerName = new ByteString("Content-Length:", Encoding.UTF8);
		while (true)
		{
			ByteString header = await m_stream.ReadLineAsync(2048);
			if (ByteString.IsBlank(header))
			{
				break;
			}
			if (ByteString.CompareRange(header, 0, headerName, 0, headerName.Length, true) == 0 && !ParseUtil.TryParseInt32(header.Substring(headerName.Length).Trim().ToString(), out num))
			{
				num = 0;
			}
			list.Add(header);
		}
		m_stream.FlushLineBuffer();
		int num2 = num;
		while (num2 > 0)
		{
			byte[] array = new byte[4097];
			int num3 = await m_stream.ReadAsync(array, 0, (4096 > num2) ? num2 : 4096);
			num2 -= num3;
		}
		return list;
	}

	/// <summary>
	/// Async form of the two-round NTLM exchange; the SSPI client is released in finally whatever
	/// the outcome.
	/// </summary>
	private async Task ConnectHttpProxyNtlmAsync(MailServer server)
	{
		SspiClient sspiClient = new SspiClient();
		try
		{
			sspiClient.Initialize("NTLM", server.SocksProxyUser, server.SocksProxyPassword);
			byte[] token = sspiClient.GetNextToken(null);
			string text = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64Codec.Encode(token, 0, token.Length, false, 76).ToString());
			byte[] array = BuildHttpConnectRequest(server, text);
			await m_stream.WriteAsync(array, 0, array.Length);
			List<ByteString> list = await ReadResponseHeadersAsync();
			string text2 = list[0].ToString();
			int num = ParseStatusCode(list[0].ToArray());
			if (num == 200)
			{
				return;
			}
			if (num < 400 || num >= 500)
			{
				throw new ProxyServerException(num, text2);
			}
			ByteString challenge = GetAuthenticateChallenge(list);
			if (ByteString.IsNullOrEmpty(challenge))
			{
				throw new ProxyServerException(num, text2);
			}
			token = sspiClient.GetNextToken(Base64Codec.Decode(challenge.ToArray(), 0, challenge.Length));
			text = string.Format("Proxy-Authorization: NTLM {0}\r\n", Base64Codec.Encode(token, 0, token.Length, false, 76).ToString());
			array = BuildHttpConnectRequest(server, text);
			await m_stream.WriteAsync(array, 0, array.Length);
			list = await ReadResponseHeadersAsync();
			text2 = list[0].ToString();
			num = ParseStatusCode(list[0].ToArray());
			if (num != 200)
			{
				throw new ProxyServerException(num, text2);
			}
		}
		finally
		{
			if (sspiClient != null)
			{
				sspiClient.Release();
			}
		}
	}
}
