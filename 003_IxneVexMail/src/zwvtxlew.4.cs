using System;
using System.Text;
using System.Threading.Tasks;
using IxneVexMail;

namespace IxneVexMail;

internal partial class Pop3Protocol : IMailProtocolHandler
{
	public new async Task zqajbyei()
	{
		await zempjqik();
	}

	private async Task zempjqik()
	{
		greeting = await zkipdccn.ReadLineAsync(true);
	}

	private async Task zempjqil()
	{
		zkipdccl.zqajbyct();
		await zkipdccn.UpgradeToSSLAsync(zkipdccl.NativeSSLMode, (int)zkipdccl.EnabledSslProtocols);
	}

	private async Task zempjqim()
	{
		switch (zkipdccm.AuthType)
		{
			case ServerAuthType.AuthNTLM:
				await zempjqio();
				break;
			case ServerAuthType.AuthXOAUTH2:
				await zempjqip();
				break;
			case ServerAuthType.AuthCRAM5:
				await zempjqin();
				break;
			default:
				await zempjqiq();
				break;
		}
		zkipdccl.zqajbycs();
	}

	private async Task zempjqin()
	{
		byte[] digest = MD5.ComputeHash(Encoding.UTF8.GetBytes(ApopTimestamp() + zkipdccm.Password));
		zkipdcco = string.Format("APOP {0} {1}\r\n", zkipdccm.User, HexCodec.EncodeToString(digest, 0, digest.Length, true));
		await zkipdccn.WriteAsync(zkipdcco);
		await zkipdccn.ReadLineAsync(true);
	}

	private async Task zempjqio()
	{
		zkipdcco = "AUTH NTLM\r\n";
		await zkipdccn.WriteAsync(zkipdcco);
		// The server's reply to AUTH NTLM is read before the first token is sent.
		await zkipdccn.ReadLineAsync(true);

		SspiAuthenticator ntlm = new SspiAuthenticator();
		ntlm.Initialize("NTLM", zkipdccm.User, zkipdccm.Password);
		// No server token exists yet, so passing null yields the opening negotiation message.
		byte[] token = ntlm.GetNextToken(null);
		zkipdcco = string.Format("{0}\r\n", Convert.ToBase64String(token));
		await zkipdccn.WriteAsync(zkipdcco);

		string challenge = await zkipdccn.ReadLineAsync(true);
		// The reply has a one-character prefix before the base64 challenge. That character is
		// dropped and whitespace trimmed. A reply that is not base64 throws FormatException here.
		byte[] serverToken = Convert.FromBase64String(challenge.Substring(1).Trim());
		token = ntlm.GetNextToken(serverToken);
		zkipdcco = string.Format("{0}\r\n", Convert.ToBase64String(token));
		await zkipdccn.WriteAsync(zkipdcco);
		await zkipdccn.ReadLineAsync(true);
	}
}
