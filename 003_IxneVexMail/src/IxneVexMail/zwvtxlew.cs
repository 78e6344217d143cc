using System.Text;
using System.Threading.Tasks;

namespace IxneVexMail
{
	internal partial class Pop3Protocol : IMailProtocolHandler
	{
		public new async Task<MailInfo[]> GetMailInfos()
		{
			await Task.Delay(0);
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		internal new async Task<string> LoginWithXOAuth2(string oauthToken)
		{
			this.zempjqic();
			await Task.Delay(0);
			// Trimming stops stray whitespace or line breaks in the token from adding text, so
			// exactly one CRLF ends the line.
			this.zkipdcco = string.Format("{0}\r\n", oauthToken.Trim());
			await this.zkipdccn.WriteAsync(this.zkipdcco);
			return await this.zkipdccn.ReadLineAsync(true);
		}

		internal new async Task<string> LoginWithXOAuth()
		{
			await Task.Delay(0);
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		public async Task<MailInfo[]> GetMailInfosExAsync(GetMailInfosParamType paramType)
		{
			MailInfo[] mailInfos = await this.GetMailInfosAsync(paramType);
			// Envelopes are fetched one message at a time; an empty list returns unchanged.
			for (int i = 0; i < mailInfos.Length; i++)
			{
				MailInfo mailInfo = mailInfos[i];
				byte[] envelope = await this.GetMailHeaderAsync(mailInfo);
				mailInfo.Envelope = Encoding.UTF8.GetString(envelope, 0, envelope.Length);
			}
			return mailInfos;
		}

		private async Task zempjqig()
		{
			if (!this.zkipdccm.SSLConnection)
			{
				await this.zempjqij();
				await this.zempjqim();
			}
			else if (this.zkipdccm.SSLType == SSLConnectType.ConnectSSL || (this.zkipdccm.SSLType == SSLConnectType.ConnectSSLAuto && this.zkipdccm.Port != 110))
			{
				// ConnectSSLAuto uses direct SSL except on port 110, which takes the last branch.
				await this.zempjqii();
				await this.zempjqim();
			}
			else
			{
				await this.zempjqih();
				await this.zempjqim();
			}
		}

		private async Task zempjqih()
		{
			await this.zempjqik();
			await this.zkipdccn.WriteAsync("STLS\r\n");
			// The STLS reply is read before zempjqil runs.
			await this.zkipdccn.ReadLineAsync(true);
			await this.zempjqil();
		}

		private async Task zempjqii()
		{
			await this.zempjqil();
			await this.zempjqij();
		}
	}
}
