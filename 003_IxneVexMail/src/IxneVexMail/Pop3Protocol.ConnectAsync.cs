/*
 * Opens a POP3 connection as plain, implicit TLS or an STLS upgrade, then logs in; also sends an
 * XOAUTH2 token line and fills each message's Envelope from its header. Unsupported operations
 * throw MailServerException.
 */
using System.Text;
using System.Threading.Tasks;

namespace IxneVexMail
{
	internal partial class Pop3Protocol : IMailProtocolHandler
	{
		public async Task<MailInfo[]> GetMailInfos()
		{
			await Task.Delay(0);
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		internal async Task<string> LoginWithXOAuth2(string oauthToken)
		{
			this.EnsureConnected();
			await Task.Delay(0);
			// Sends the trimmed token as one CRLF-terminated line and returns the single reply
			// line unparsed.
			this.command = string.Format("{0}\r\n", oauthToken.Trim());
			await this.connection.WriteAsync(this.command);
			return await this.connection.ReadLineAsync(true);
		}

		internal async Task<string> LoginWithXOAuth()
		{
			await Task.Delay(0);
			throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		public async Task<MailInfo[]> GetMailInfosExAsync(GetMailInfosParamType paramType)
		{
			MailInfo[] mailInfos = await this.GetMailInfosAsync(paramType);
			// Fetches headers one message at a time, updating each MailInfo in place with the
			// header decoded as UTF-8.
			for (int i = 0; i < mailInfos.Length; i++)
			{
				MailInfo mailInfo = mailInfos[i];
				byte[] envelope = await this.GetMailHeaderAsync(mailInfo);
				mailInfo.Envelope = Encoding.UTF8.GetString(envelope, 0, envelope.Length);
			}
			return mailInfos;
		}

		private async Task DoConnectAsync()
		{
			// Auto mode picks implicit TLS on any port but 110: Auto on 995 connects via TLS, Auto
			// on 110 via STLS.
			if (!this.mailServer.SSLConnection)
			{
				await this.ConnectPlainAsync();
				await this.LoginAsync();
			}
			else if (this.mailServer.SSLType == SSLConnectType.ConnectSSL || (this.mailServer.SSLType == SSLConnectType.ConnectSSLAuto && this.mailServer.Port != 110))
			{
				await this.ConnectSslAsync();
				await this.LoginAsync();
			}
			else
			{
				await this.ConnectStartTlsAsync();
				await this.LoginAsync();
			}
		}

		private async Task ConnectStartTlsAsync()
		{
			await this.ReadGreetingAsync();
			await this.connection.WriteAsync("STLS\r\n");
			// The STLS reply is read before InitSslAsync runs.
			await this.connection.ReadLineAsync(true);
			await this.InitSslAsync();
		}

		private async Task ConnectSslAsync()
		{
			// TLS comes up before ConnectPlainAsync here, unlike the STLS path.
			await this.InitSslAsync();
			await this.ConnectPlainAsync();
		}
	}
}
