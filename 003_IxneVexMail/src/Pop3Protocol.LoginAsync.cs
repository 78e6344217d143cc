using System;
using System.Text;
using System.Threading.Tasks;
using IxneVexMail;

namespace IxneVexMail;

internal partial class Pop3Protocol : IMailProtocolHandler
{
	public async Task ReadWelcomeAsync()
	{
		await ReadGreetingAsync();
	}

	private async Task ReadGreetingAsync()
	{
		greeting = await connection.ReadLineAsync(true);
	}

	private async Task InitSslAsync()
	{
		client.RaiseSecuring();
		await connection.UpgradeToSSLAsync(client.NativeSSLMode, (int)client.EnabledSslProtocols);
	}

	private async Task LoginAsync()
	{
		switch (mailServer.AuthType)
		{
			case ServerAuthType.AuthNTLM:
				await LoginNtlmAsync();
				break;
			case ServerAuthType.AuthXOAUTH2:
				await LoginXOAuth2Async();
				break;
			case ServerAuthType.AuthCRAM5:
				await LoginApopAsync();
				break;
			default:
				await LoginUserPassAsync();
				break;
		}
		client.RaiseAuthorized();
	}

	private async Task LoginApopAsync()
	{
		byte[] digest = MD5.ComputeHash(Encoding.UTF8.GetBytes(ApopTimestamp() + mailServer.Password));
		command = string.Format("APOP {0} {1}\r\n", mailServer.User, HexCodec.EncodeToString(digest, 0, digest.Length, true));
		await connection.WriteAsync(command);
		await connection.ReadLineAsync(true);
	}

	private async Task LoginNtlmAsync()
	{
		command = "AUTH NTLM\r\n";
		await connection.WriteAsync(command);
		// The server's reply to AUTH NTLM is read before the first token is sent.
		await connection.ReadLineAsync(true);

		SspiAuthenticator ntlm = new SspiAuthenticator();
		ntlm.Initialize("NTLM", mailServer.User, mailServer.Password);
		// No server token exists yet, so passing null yields the opening negotiation message.
		byte[] token = ntlm.GetNextToken(null);
		command = string.Format("{0}\r\n", Convert.ToBase64String(token));
		await connection.WriteAsync(command);

		string challenge = await connection.ReadLineAsync(true);
		// The reply has a one-character prefix before the base64 challenge. That character is
		// dropped and whitespace trimmed. A reply that is not base64 throws FormatException here.
		byte[] serverToken = Convert.FromBase64String(challenge.Substring(1).Trim());
		token = ntlm.GetNextToken(serverToken);
		command = string.Format("{0}\r\n", Convert.ToBase64String(token));
		await connection.WriteAsync(command);
		await connection.ReadLineAsync(true);
	}
}
