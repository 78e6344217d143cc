using System;
using System.Text;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwvtxlew : zwvtxldz
{
	public new async Task zytyldvv()
	{
		await zempjqik();
	}

	public override async Task zempsowc()
	{
		await zkipdccn.zsmepmes(true);
	}

	public override async Task zwrldbkt()
	{
		zkipdccl.zytyldug();
		await zkipdccn.zsmepmfg(zkipdccl.NativeSSLMode, (int)zkipdccl.EnabledSslProtocols);
	}

	public override async Task zsmepmka()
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
		zkipdccl.zytylduf();
	}

	public override async Task zsmepmdq()
	{
		byte[] digest = zwvtxlco.zwnihloc(Encoding.UTF8.GetBytes(zkipdccm.Password));
		zkipdcco = string.Format("APOP {0} {1}\r\n", zkipdccm.User, zwvtxlcw.zramxwdg(digest, 0, digest.Length, true));
		await zkipdccn.zsmepmeq(zkipdcco);
		await zkipdccn.zsmepmes(true);
	}

	public override async Task zsmepmeb()
	{
		zkipdcco = "AUTH NTLM\r\n";
		await zkipdccn.zsmepmeq(zkipdcco);
		// The server's reply to AUTH NTLM is read before the first token is sent.
		await zkipdccn.zsmepmes(true);

		zwvtxlck ntlm = new zwvtxlck();
		ntlm.zlejecug("NTLM", zkipdccm.User, zkipdccm.Password);
		// No server token exists yet, so passing null yields the opening negotiation message.
		byte[] token = ntlm.zlejecuj(null);
		zkipdcco = string.Format("{0}\r\n", Convert.ToBase64String(token));
		await zkipdccn.zsmepmeq(zkipdcco);

		string challenge = await zkipdccn.zsmepmes(true);
		// The reply has a one-character prefix before the base64 challenge. That character is
		// dropped and whitespace trimmed. A reply that is not base64 throws FormatException here.
		byte[] serverToken = Convert.FromBase64String(challenge.Substring(1).Trim());
		token = ntlm.zlejecuj(serverToken);
		zkipdcco = string.Format("{0}\r\n", Convert.ToBase64String(token));
		await zkipdccn.zsmepmeq(zkipdcco);
		await zkipdccn.zsmepmes(true);
	}
}
