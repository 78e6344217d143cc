/*
 * Opens a TCP connection to a mail server, either directly or through a SOCKS4, SOCKS5 or HTTP
 * CONNECT proxy, and hands the connected zqwrltob stream to the caller. zjrwagmp is the only
 * public entry: it builds a connector, runs Open, which picks the direct or proxy path, and then
 * detaches the stream. The fields socket and stream hold the connection while it is being set up.
 * Each proxy handshake runs over the stream that ConnectHost leaves in the stream field, so
 * ConnectHost must succeed before any handshake bytes are passed to zfncplvq.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;

using IxneVexMail;

internal class zqwrltof
{
	/// <summary>
	/// Supplies the IPv6 policy (zlasxvtp), the logger (zlasxvtq) and zcxciici, which is called
	/// while a connect is pending.
	/// </summary>
	private MailClient client;
	/// <summary>
	/// Set once a TCP connect succeeds, cleared by Detach or Close. The handshake methods assume it
	/// is non-null.
	/// </summary>
	private zqwrltob stream;
	/// <summary>
	/// Non-null only between CreateSocket and a finished connect. ConnectAddress passes it into the
	/// stream and then clears this field.
	/// </summary>
	private Socket socket;
	private MailServer server;

	private zqwrltof(MailClient client)
	{
		this.client = client;
	}
	/// <summary>
	/// Tears down whatever is still held. An error from Shutdown is swallowed so that the socket is
	/// still closed and the field cleared in the finally block.
	/// </summary>
	private void Close()
	{
		if (stream != null)
		{
			stream.Dispose();
			stream = null;
		}
		if (socket != null)
		{
			try
			{
				socket.Shutdown(SocketShutdown.Both);
			}
			catch
			{
			}
			finally
			{
				socket.Close();
				socket = null;
			}
		}
	}
	/// <summary>
	/// Because Detach clears the stream field before the finally block runs Close, a successful
	/// call keeps its stream open. On any exception, Close disposes the partial stream or socket
	/// and the exception propagates.
	/// </summary>
	public static zqwrltob zjrwagmp(MailClient client, MailServer server)
	{
		zqwrltof connector = new zqwrltof(client);
		zqwrltob result;
		try
		{
			connector.Open(server);
			result = connector.Detach();
		}
		finally
		{
			connector.Close();
		}
		return result;
	}
	/// <summary>
	/// Hands ownership of the stream to the caller. Nulling the field keeps Close from disposing
	/// it. With no stream it throws a SocketException.
	/// </summary>
	private zqwrltob Detach()
	{
		if (stream == null)
		{
			throw new SocketException(10057);
		}
		zqwrltob result = stream;
		stream = null;
		return result;
	}
	/// <summary>
	/// Tries each host in order and stops at the first success. A failure on a host that is not the
	/// last is dropped and the next host is tried. A ClientTerminatedException, or the failure of
	/// the last host, is rethrown at once.
	/// </summary>
	private void ConnectHosts(string[] hosts, int port)
	{
		if (hosts == null || hosts.Length == 0)
		{
			throw new SocketException(11001);
		}
		for (int i = 0; i < hosts.Length; i++)
		{
			try
			{
				ConnectHost(hosts[i], port);
				return;
			}
			catch (Exception ex)
			{
				if ((ex is ClientTerminatedException) || i == hosts.Length - 1)
				{
					throw;
				}
			}
		}
	}
	/// <summary>
	/// A host that zqwrltmr.zhrnloep accepts as an IP literal is connected without a DNS lookup.
	/// Otherwise every resolved address is tried in the order SortAddresses gives.
	/// </summary>
	private void ConnectHost(string host, int port)
	{
		IPAddress ip;
		if (zqwrltmr.zhrnloep(host, out ip))
		{
			ConnectAddress(ip, port);
			return;
		}
		IPAddress[] addressList = Dns.GetHostEntry(host).AddressList;
		if (addressList == null || addressList.Length == 0)
		{
			throw new SocketException(11001);
		}
		addressList = zqwrltof.SortAddresses(addressList, client.zlasxvtp);
		ConnectAddresses(addressList, port);
	}
	/// <summary>
	/// IPv6_Auto keeps the DNS order unchanged. IPv6_Disable drops IPv6 entries, so a host with
	/// only IPv6 addresses yields an empty array and ConnectAddresses throws. Any other policy puts
	/// IPv6 first, then IPv4, then other families, each group in DNS order: [v4a, v6a, v4b] becomes
	/// [v6a, v4a, v4b].
	/// </summary>
	private static IPAddress[] SortAddresses(IPAddress[] addresses, IPv6PolicyOptions policy)
	{
		if (policy == IPv6PolicyOptions.IPv6_Auto)
		{
			return addresses;
		}
		List<IPAddress> list = new List<IPAddress>();
		if (policy == IPv6PolicyOptions.IPv6_Disable)
		{
			for (int i = 0; i < addresses.Length; i++)
			{
				IPAddress iPAddress = addresses[i];
				if (iPAddress.AddressFamily != AddressFamily.InterNetworkV6)
				{
					list.Add(iPAddress);
				}
			}
			return list.ToArray();
		}
		for (int j = 0; j < addresses.Length; j++)
		{
			IPAddress iPAddress2 = addresses[j];
			if (iPAddress2.AddressFamily == AddressFamily.InterNetworkV6)
			{
				list.Add(iPAddress2);
			}
		}
		for (int k = 0; k < addresses.Length; k++)
		{
			IPAddress iPAddress3 = addresses[k];
			if (iPAddress3.AddressFamily == AddressFamily.InterNetwork)
			{
				list.Add(iPAddress3);
			}
		}
		for (int l = 0; l < addresses.Length; l++)
		{
			IPAddress iPAddress4 = addresses[l];
			if (iPAddress4.AddressFamily != AddressFamily.InterNetworkV6 && iPAddress4.AddressFamily != AddressFamily.InterNetwork)
			{
				list.Add(iPAddress4);
			}
		}
		return list.ToArray();
	}
	/// <summary>
	/// Each failed address except the last has its message logged through zubfxmti before the next
	/// is tried. The last failure, or any ClientTerminatedException, is rethrown to the caller.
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
				client.zlasxvtq.zubfxmth("Connected");
				return;
			}
			catch (Exception ex)
			{
				if ((ex is ClientTerminatedException) || i == addresses.Length - 1)
				{
					throw;
				}
				client.zlasxvtq.zubfxmti(ex.Message);
			}
		}
	}
	private void ConnectAddress(IPAddress address, int port)
	{
		// CreateSocket calls Close first, so a stream or socket left by an earlier attempt is
		// released before the new socket is created.
		CreateSocket(address);
		IPEndPoint remoteEP = new IPEndPoint(address, port);
		IAsyncResult asyncResult = socket.BeginConnect(remoteEP, null, null);
		// Waits in 100 ms slices rather than blocking, calling client.zcxciici on each timeout.
		// Exceptions it throws, such as ClientTerminatedException, leave the connect unfinished,
		// and Close later closes the socket.
		while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
		{
			client.zcxciici();
		}
		// EndConnect rethrows any connect error, so the stream is only built for a connected
		// socket.
		socket.EndConnect(asyncResult);
		// Uses the server field, which Open sets before connecting. Clearing socket afterwards
		// leaves the stream as its only holder here, so Close does not shut the socket down a
		// second time.
		stream = zqwrltob.zfncplvn(client, socket, server);
		socket = null;
	}
	private void CreateSocket(IPAddress address)
	{
		Close();
		socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
	}
	/// <summary>
	/// server is assigned before any connect because ConnectAddress passes it to zqwrltob.zfncplvn.
	/// An empty SocksProxyServer means a direct connection to Server and Port.
	/// </summary>
	private void Open(MailServer mailServer)
	{
		if (mailServer == null)
		{
			throw new ArgumentNullException("server");
		}
		client.zlasxvtq.zubfxmtk(mailServer.ToConversationString());
		server = mailServer;
		if (string.IsNullOrEmpty(mailServer.SocksProxyServer))
		{
			client.zlasxvtq.zubfxmth(string.Format("Connecting {0} {1} ...", mailServer.Server, mailServer.Port));
			ConnectHost(mailServer.Server, mailServer.Port);
			return;
		}
		client.zlasxvtq.zubfxmth(string.Format("Connecting proxy {0} {1} ...", mailServer.SocksProxyServer, mailServer.SocksProxyPort));
		ConnectProxy(mailServer);
	}
	/// <summary>
	/// Any ProxyProtocol other than Socks4 or Socks5 falls through to HTTP CONNECT.
	/// </summary>
	private void ConnectProxy(MailServer mailServer)
	{
		switch (mailServer.ProxyProtocol)
		{
		case SocksProxyProtocol.Socks4:
			ConnectSocks4(mailServer);
			break;
		case SocksProxyProtocol.Socks5:
			ConnectSocks5(mailServer);
			break;
		default:
			ConnectHttp(mailServer);
			break;
		}
	}
	/// <summary>
	/// A SOCKS4 request carries a 4-byte IPv4 target, so the target is resolved here rather than by
	/// the proxy. Each IPv4 entry gets a fresh proxy connection and handshake, and a failed attempt
	/// that is not the last moves on to the next entry. If no IPv4 entry exists, the final
	/// exception is thrown.
	/// </summary>
	private void ConnectSocks4(MailServer mailServer)
	{
		IPAddress ip;
		if (zqwrltmr.zhrnloep(mailServer.Server, out ip))
		{
			if (ip.AddressFamily != AddressFamily.InterNetwork)
			{
				throw new Exception("Socks4 Proxy only supports IPv4 Address!");
			}
			ConnectHost(mailServer.SocksProxyServer, mailServer.SocksProxyPort);
			Socks4Handshake(ip, mailServer.Port, mailServer.SocksProxyUser);
			return;
		}
		IPHostEntry hostEntry = Dns.GetHostEntry(mailServer.Server);
		for (int i = 0; i < hostEntry.AddressList.Length; i++)
		{
			try
			{
				if (hostEntry.AddressList[i].AddressFamily == AddressFamily.InterNetwork)
				{
					ConnectHost(mailServer.SocksProxyServer, mailServer.SocksProxyPort);
					Socks4Handshake(hostEntry.AddressList[i], mailServer.Port, mailServer.SocksProxyUser);
					return;
				}
			}
			catch (Exception ex)
			{
				if ((ex is ClientTerminatedException) || i == hostEntry.AddressList.Length - 1)
				{
					throw;
				}
			}
		}
		throw new Exception("Socks4 Proxy only supports IPv4 Address!");
	}
	/// <summary>
	/// Layout is version 4, command 1 (CONNECT), 2 port bytes, 4 address bytes, the user name and a
	/// NUL terminator, which gives 9 + user length bytes. The address must be IPv4 or the array is
	/// too short.
	/// </summary>
	private byte[] BuildSocks4Request(IPAddress address, int port, string userName)
	{
		byte[] user = Encoding.ASCII.GetBytes(userName);
		byte[] request = new byte[9 + user.Length];
		int pos = 0;
		request[pos++] = 4;
		request[pos++] = 1;
		// BitConverter returns machine-order bytes. Copying them in reverse puts the high byte
		// first on little-endian machines, so port 25 goes from [25,0] to 0,25.
		byte[] portBytes = BitConverter.GetBytes((ushort)port);
		for (int j = portBytes.Length - 1; j >= 0; j--)
		{
			request[pos++] = portBytes[j];
		}
		byte[] addressBytes = address.GetAddressBytes();
		for (int k = 0; k < addressBytes.Length; k++)
		{
			request[pos++] = addressBytes[k];
		}
		for (int l = 0; l < user.Length; l++)
		{
			request[pos++] = user[l];
		}
		request[pos] = 0;
		return request;
	}
	private void CheckSocks4Reply(byte[] reply)
	{
		// Byte 1 of the reply is the status. Only 90 lets the connection proceed, and every other
		// value becomes a ProxyServerException carrying that code.
		switch (reply[1])
		{
		case 90:
			return;
		case 91:
			throw new ProxyServerException((int)reply[1], "Request rejected or failed.");
		case 92:
			throw new ProxyServerException((int)reply[1], "Request rejected becasue SOCKS server cannot connect to identd on the client.");
		case 93:
			throw new ProxyServerException((int)reply[1], "Request rejected because the client program and identd report different user-ids.");
		default:
			throw new ProxyServerException((int)reply[1], "Unknown error with socks4 proxy server.");
		}
	}
	private void Socks4Handshake(IPAddress address, int port, string userName)
	{
		byte[] request = BuildSocks4Request(address, port, userName);
		stream.zfncplvq(request, 0, request.Length);
		// A SOCKS4 reply is always 8 bytes. They are all consumed here so that later reads begin
		// at mail-server data.
		byte[] reply = new byte[8];
		stream.zfncplwk(reply, 0, reply.Length, true);
		CheckSocks4Reply(reply);
	}
	private void ConnectSocks5(MailServer mailServer)
	{
		ConnectHost(mailServer.SocksProxyServer, mailServer.SocksProxyPort);
		// Authentication is offered only when both the user and the password are non-empty.
		byte[] greeting = BuildSocks5Greeting(mailServer.SocksProxyUser.Length > 0 && !string.IsNullOrEmpty(mailServer.SocksProxyPassword));
		stream.zfncplvq(greeting, 0, greeting.Length);
		byte[] method = new byte[2];
		stream.zfncplwk(method, 0, method.Length, true);
		// In the second byte of the method reply, 255 means the proxy accepted no offered method,
		// and 2 means it picked username/password. Any other value goes straight to the connect
		// request.
		if (method[1] == 255)
		{
			throw new ProxyServerException(255, "None of the authentication method was accepted by socks5 proxy server.");
		}
		if (method[1] == 2)
		{
			if (mailServer.SocksProxyUser.Length == 0 || mailServer.SocksProxyPassword.Length == 0)
			{
				throw new ProxyServerException(2, "User authentication is required by socks5 proxy server.");
			}
			byte[] auth = BuildSocks5AuthRequest(mailServer);
			stream.zfncplvq(auth, 0, auth.Length);
			byte[] authReply = new byte[2];
			stream.zfncplwk(authReply, 0, authReply.Length, true);
			// The sub-negotiation reply status must be 0.
			if (authReply[1] != 0)
			{
				throw new ProxyServerException((int)authReply[1], "Socks5 Proxy Bad Username/Password.");
			}
		}
		byte[] request = BuildSocks5ConnectRequest(mailServer);
		stream.zfncplvq(request, 0, request.Length);
		// The first 5 bytes cover version, status, reserved, address type and the first byte of
		// the bound address, which is enough to learn how much remains.
		byte[] reply = new byte[5];
		stream.zfncplwk(reply, 0, reply.Length, true);
		CheckSocks5Reply(reply);
		byte[] rest = new byte[GetSocks5AddressLength(reply)];
		stream.zfncplwk(rest, 0, rest.Length, true);
	}
	/// <summary>
	/// Returns the bytes still unread after the 5 already read: the rest of the address plus a
	/// 2-byte port. IPv4 gives 4+2-1 = 5 and IPv6 gives 16+2-1 = 17. For a domain, reply[4] is its
	/// length byte, so length 11 means 13 more bytes.
	/// </summary>
	private int GetSocks5AddressLength(byte[] reply)
	{
		switch (reply[3])
		{
		case 1:
			return 5;
		case 4:
			return 17;
		default:
			return reply[4] + 2;
		}
	}
	private void CheckSocks5Reply(byte[] reply)
	{
		if (reply[1] == 0)
		{
			return;
		}
		switch (reply[1])
		{
		case 1:
			throw new ProxyServerException((int)reply[1], "General SOCKS server failure.");
		case 2:
			throw new ProxyServerException((int)reply[1], "Connection not allowed by ruleset.");
		case 3:
			throw new ProxyServerException((int)reply[1], "Network unreachable.");
		case 4:
			throw new ProxyServerException((int)reply[1], "Host unreachable.");
		case 5:
			throw new ProxyServerException((int)reply[1], "Connection refused.");
		case 6:
			throw new ProxyServerException((int)reply[1], "TTL expired.");
		case 7:
			throw new ProxyServerException((int)reply[1], "Command not supported.");
		case 8:
			throw new ProxyServerException((int)reply[1], "Address type not supported.");
		default:
			throw new ProxyServerException((int)reply[1], "Unknown error with socks5 proxy server.");
		}
	}
	/// <summary>
	/// An IP literal is sent as address type 1 (IPv4) or 4 (IPv6), giving 10 or 22 bytes. Any other
	/// name is sent as type 3 with a length byte, so the proxy resolves it. The port goes last,
	/// high byte first.
	/// </summary>
	private byte[] BuildSocks5ConnectRequest(MailServer mailServer)
	{
		byte[] portBytes = BitConverter.GetBytes((ushort)mailServer.Port);
		IPAddress ip;
		if (zqwrltmr.zhrnloep(mailServer.Server, out ip))
		{
			if (ip.AddressFamily != AddressFamily.InterNetwork && ip.AddressFamily != AddressFamily.InterNetworkV6)
			{
				throw new Exception("Unknown dest AddressFamily.");
			}
			byte[] addressBytes = ip.GetAddressBytes();
			byte[] request = new byte[6 + addressBytes.Length];
			int i = 0;
			request[i++] = 5;
			request[i++] = 1;
			request[i++] = 0;
			request[i++] = (byte)((ip.AddressFamily == AddressFamily.InterNetwork) ? 1 : 4);
			for (int j = 0; j < addressBytes.Length; j++)
			{
				request[i++] = addressBytes[j];
			}
			for (int k = portBytes.Length - 1; k >= 0; k--)
			{
				request[i++] = portBytes[k];
			}
			return request;
		}
		byte[] hostBytes = Encoding.ASCII.GetBytes(mailServer.Server);
		byte[] hostRequest = new byte[7 + hostBytes.Length];
		int n = 0;
		hostRequest[n++] = 5;
		hostRequest[n++] = 1;
		hostRequest[n++] = 0;
		hostRequest[n++] = 3;
		hostRequest[n++] = (byte)hostBytes.Length;
		for (int o = 0; o < hostBytes.Length; o++)
		{
			hostRequest[n++] = hostBytes[o];
		}
		for (int p = portBytes.Length - 1; p >= 0; p--)
		{
			hostRequest[n++] = portBytes[p];
		}
		return hostRequest;
	}
	/// <summary>
	/// Username/password sub-negotiation, version 1. User "ab" and password "xyz" give 8 bytes: 1,
	/// 2, a, b, 3, x, y, z.
	/// </summary>
	private byte[] BuildSocks5AuthRequest(MailServer mailServer)
	{
		byte[] user = Encoding.ASCII.GetBytes(mailServer.SocksProxyUser);
		byte[] password = Encoding.ASCII.GetBytes(mailServer.SocksProxyPassword);
		byte[] request = new byte[user.Length + password.Length + 3];
		int pos = 0;
		request[pos++] = 1;
		request[pos++] = (byte)user.Length;
		for (int i = 0; i < user.Length; i++)
		{
			request[pos++] = user[i];
		}
		request[pos++] = (byte)password.Length;
		for (int j = 0; j < password.Length; j++)
		{
			request[pos++] = password[j];
		}
		return request;
	}
	/// <summary>
	/// With authentication the greeting is [5, 2, 0, 2], offering no-auth and username/password.
	/// Without it the greeting is [5, 1, 0].
	/// </summary>
	private byte[] BuildSocks5Greeting(bool withAuthentication)
	{
		byte[] array = new byte[withAuthentication ? 4 : 3];
		int num = 0;
		array[num++] = 5;
		array[num++] = (byte)(withAuthentication ? 2 : 1);
		array[num++] = 0;
		if (withAuthentication)
		{
			array[num++] = 2;
		}
		return array;
	}
	/// <summary>
	/// extraHeader must already end in CRLF, as the header builders here produce. The final CRLF
	/// ends the header block.
	/// </summary>
	private byte[] BuildHttpConnectRequest(MailServer mailServer, string extraHeader = null)
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(string.Format("CONNECT {0}:{1} HTTP/1.1\r\n", mailServer.Server, mailServer.Port));
		stringBuilder.Append("User-Agent: IxneVexMail Client\r\n");
		stringBuilder.Append(string.Format("Host: {0}:{1}\r\n", mailServer.Server, mailServer.Port));
		stringBuilder.Append("Content-Length: 0\r\n");
		stringBuilder.Append("Proxy-Connection: Keep-Alive\r\n");
		if (!string.IsNullOrEmpty(extraHeader))
		{
			stringBuilder.Append(extraHeader);
		}
		stringBuilder.Append("\r\n");
		return Encoding.ASCII.GetBytes(stringBuilder.ToString());
	}
	private void ConnectHttp(MailServer mailServer)
	{
		ConnectHost(mailServer.SocksProxyServer, mailServer.SocksProxyPort);
		// Basic credentials are sent on the first request when present. BuildBasicAuthHeader
		// returns null otherwise, so no header is added.
		byte[] request = BuildHttpConnectRequest(mailServer, BuildBasicAuthHeader(mailServer));
		stream.zfncplvq(request, 0, request.Length);
		List<zqwrltmm> headers = ReadResponseHeaders();
		string text = headers[0].ToString();
		int status = ParseStatusCode(headers[0].zdvjgvtb());
		if (status == 200)
		{
			return;
		}
		// Only a 4xx status can lead to an authentication retry. Any other non-200 status is
		// final.
		if (status < 400 || status >= 500)
		{
			throw new ProxyServerException(status, text);
		}
		if (mailServer.SocksProxyUser.Length == 0 || mailServer.SocksProxyPassword.Length == 0)
		{
			throw new ProxyServerException(status, text);
		}
		// GetAuthenticateSchemes ends each value with a space, so a bare "NTLM" challenge still
		// matches "NTLM ".
		if (GetAuthenticateSchemes(headers).IndexOf("NTLM ") != -1)
		{
			// The NTLM exchange must run on one connection, so if the proxy said it would close, a
			// fresh proxy connection is opened first.
			if (IsConnectionClose(headers))
			{
				ConnectHost(mailServer.SocksProxyServer, mailServer.SocksProxyPort);
			}
			ConnectHttpNtlm(mailServer);
			return;
		}
		throw new ProxyServerException(status, text + "; Failed to do user authentication!");
	}
	/// <summary>
	/// Checks Proxy-Connection before Connection for each header, and returns true on the first one
	/// whose value compares equal to "Close".
	/// </summary>
	private bool IsConnectionClose(IEnumerable<zqwrltmm> headers)
	{
		zqwrltmm proxyConnection = new zqwrltmm("Proxy-Connection:", Encoding.UTF8);
		zqwrltmm connection = new zqwrltmm("Connection:", Encoding.UTF8);
		foreach (zqwrltmm header in headers)
		{
			if (zqwrltmm.zdvjgvsx(header, 0, proxyConnection, 0, proxyConnection.zjdhohfq, true) == 0)
			{
				if (zqwrltmm.zdvjgvsv(header.zdvjgvsz(proxyConnection.zjdhohfq).zdvjgvrv(), (zqwrltmm)"Close", true) == 0)
				{
					return true;
				}
			}
			else if (zqwrltmm.zdvjgvsx(header, 0, connection, 0, connection.zjdhohfq, true) == 0)
			{
				if (zqwrltmm.zdvjgvsv(header.zdvjgvsz(connection.zjdhohfq).zdvjgvrv(), (zqwrltmm)"Close", true) == 0)
				{
					return true;
				}
			}
		}
		return false;
	}
	private string BuildBasicAuthHeader(MailServer mailServer)
	{
		if (string.IsNullOrEmpty(mailServer.SocksProxyUser) || string.IsNullOrEmpty(mailServer.SocksProxyPassword))
		{
			return null;
		}
		byte[] bytes = Encoding.ASCII.GetBytes(mailServer.SocksProxyUser);
		byte[] bytes2 = Encoding.ASCII.GetBytes(mailServer.SocksProxyPassword);
		byte[] array = new byte[bytes.Length + 1 + bytes2.Length];
		Buffer.BlockCopy(bytes, 0, array, 0, bytes.Length);
		// 58 is the ASCII colon, giving the user:password form that Basic authentication encodes.
		array[bytes.Length] = 58;
		Buffer.BlockCopy(bytes2, 0, array, bytes.Length + 1, bytes2.Length);
		return string.Format("Proxy-Authorization: Basic {0}\r\n", zqwrltmz.zfpsobxk(array, 0, array.Length, false, 76).ToString());
	}
	/// <summary>
	/// A single exchange: any status other than 200 throws.
	/// </summary>
	private void ConnectHttpBasic(MailServer mailServer)
	{
		string authorization = BuildBasicAuthHeader(mailServer);
		byte[] request = BuildHttpConnectRequest(mailServer, authorization);
		stream.zfncplvq(request, 0, request.Length);
		List<zqwrltmm> headers = ReadResponseHeaders();
		string text = headers[0].ToString();
		int status = ParseStatusCode(headers[0].zdvjgvtb());
		if (status == 200)
		{
			return;
		}
		throw new ProxyServerException(status, text);
	}
	/// <summary>
	/// Takes the first Proxy-Authenticate header and drops everything up to its first space, so
	/// "NTLM abc" yields "abc". With no such header it returns zqwrltmm.zaqmfunq, which the caller
	/// tests with zdvjgvry.
	/// </summary>
	private zqwrltmm GetAuthenticateValue(IEnumerable<zqwrltmm> headers)
	{
		zqwrltmm name = new zqwrltmm("Proxy-Authenticate:", Encoding.UTF8);
		foreach (zqwrltmm header in headers)
		{
			if (zqwrltmm.zdvjgvsx(header, 0, name, 0, name.zjdhohfq, true) == 0)
			{
				zqwrltmm value = header.zdvjgvsz(name.zjdhohfq).zdvjgvrv();
				int index = value.zdvjgvso(32);
				if (index != -1)
				{
					value = value.zdvjgvsz(index + 1);
				}
				return value;
			}
		}
		return zqwrltmm.zaqmfunq;
	}
	/// <summary>
	/// Runs the three-message NTLM exchange over the current connection. The first message is made
	/// from no input, the proxy's challenge feeds the second, and the final reply must be 200.
	/// zlvfkmqt runs in the finally block on every path.
	/// </summary>
	private void ConnectHttpNtlm(MailServer mailServer)
	{
		zqwrltmo ntlm = new zqwrltmo();
		try
		{
			ntlm.zlvfkmqp("NTLM", mailServer.SocksProxyUser, mailServer.SocksProxyPassword);
			byte[] message = ntlm.zlvfkmqs(null);
			string authorization = string.Format("Proxy-Authorization: NTLM {0}\r\n", zqwrltmz.zfpsobxk(message, 0, message.Length, false, 76).ToString());
			byte[] request = BuildHttpConnectRequest(mailServer, authorization);
			stream.zfncplvq(request, 0, request.Length);
			List<zqwrltmm> headers = ReadResponseHeaders();
			string text = headers[0].ToString();
			int status = ParseStatusCode(headers[0].zdvjgvtb());
			if (status == 200)
			{
				return;
			}
			if (status < 400 || status >= 500)
			{
				throw new ProxyServerException(status, text);
			}
			zqwrltmm challenge = GetAuthenticateValue(headers);
			if (zqwrltmm.zdvjgvry(challenge))
			{
				throw new ProxyServerException(status, text);
			}
			// The challenge text is decoded with zqwrltmz.zfpsobxu before being passed to
			// zlvfkmqs.
			message = ntlm.zlvfkmqs(zqwrltmz.zfpsobxu(challenge.zdvjgvtb(), 0, challenge.zjdhohfq));
			authorization = string.Format("Proxy-Authorization: NTLM {0}\r\n", zqwrltmz.zfpsobxk(message, 0, message.Length, false, 76).ToString());
			request = BuildHttpConnectRequest(mailServer, authorization);
			stream.zfncplvq(request, 0, request.Length);
			headers = ReadResponseHeaders();
			text = headers[0].ToString();
			status = ParseStatusCode(headers[0].zdvjgvtb());
			if (status != 200)
			{
				throw new ProxyServerException(status, text);
			}
		}
		finally
		{
			ntlm.zlvfkmqt();
		}
	}
	/// <summary>
	/// Joins every Proxy-Authenticate value in upper case, each followed by a space. "Basic
	/// realm=x" and "NTLM" give "BASIC REALM=X NTLM ".
	/// </summary>
	private static string GetAuthenticateSchemes(IEnumerable<zqwrltmm> headers)
	{
		string text = "";
		zqwrltmm name = new zqwrltmm("Proxy-Authenticate:", Encoding.UTF8);
		foreach (zqwrltmm header in headers)
		{
			if (zqwrltmm.zdvjgvsx(header, 0, name, 0, name.zjdhohfq, true) == 0)
			{
				text += header.zdvjgvsz(name.zjdhohfq).zdvjgvrv().ToString().ToUpper();
				text += " ";
			}
		}
		return text;
	}
	/// <summary>
	/// Takes the token between the first and second space or tab. "HTTP/1.1 407 Proxy
	/// Authentication Required" yields 407. A line with no separator, or a token that does not
	/// parse, yields 500, which callers treat as a final failure.
	/// </summary>
	private static int ParseStatusCode(byte[] statusLine)
	{
		int code = 500;
		zqwrltmm line = (zqwrltmm)statusLine;
		int index = line.zdvjgvsf(new byte[] { 32, 9 });
		if (index == -1)
		{
			return code;
		}
		line = line.zdvjgvsz(index + 1).zdvjgvrv();
		index = line.zdvjgvsf(new byte[] { 32, 9 });
		if (!zqwrltmr.zhrnloeq(index != -1 ? line.zdvjgvta(0, index).ToString() : line.ToString(), out code))
		{
			code = 500;
		}
		return code;
	}
	/// <summary>
	/// Collects lines until zqwrltmm.zdvjgvrz is true for one, keeping the last Content-Length
	/// value, or 0 if it does not parse. It then consumes that many body bytes so that a following
	/// request on the same connection, as in the NTLM steps, starts at a fresh response.
	/// </summary>
	private List<zqwrltmm> ReadResponseHeaders()
	{
		List<zqwrltmm> list = new List<zqwrltmm>();
		int contentLength = 0;
		zqwrltmm contentLengthName = new zqwrltmm("Content-Length:", Encoding.UTF8);
		while (true)
		{
			zqwrltmm line = stream.zfncplwh(2048);
			if (zqwrltmm.zdvjgvrz(line))
			{
				break;
			}
			if (zqwrltmm.zdvjgvsx(line, 0, contentLengthName, 0, contentLengthName.zjdhohfq, true) == 0)
			{
				if (!zqwrltmr.zhrnloeq(line.zdvjgvsz(contentLengthName.zjdhohfq).zdvjgvrv().ToString(), out contentLength))
				{
					contentLength = 0;
				}
			}
			list.Add(line);
		}
		stream.zfncplvx();
		int remaining = contentLength;
		while (remaining > 0)
		{
			byte[] buffer = new byte[4097];
			// Reads at most 4096 bytes at a time. A read of 0 means the connection ended, so the
			// loop stops.
			int read = stream.zfncplvw(buffer, 0, 4096 > remaining ? remaining : 4096);
			if (read <= 0)
			{
				break;
			}
			remaining -= read;
		}
		return list;
	}
}
