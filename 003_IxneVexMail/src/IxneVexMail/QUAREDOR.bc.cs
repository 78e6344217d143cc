/*
 * Logs a POP3 session in either with SASL XOAUTH2 or with USER and PASS, sending each command over
 * the shared connection after storing it in _lastCommand.
 */
using System;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using IxneVexMail;

namespace IxneVexMail
{
	partial class Pop3Session
	{
		private async Task AuthenticateXOAuth2Async()
		{
			string xOAuthInitData;
			await this._connection.SendLineAsync(this._lastCommand = string.Format("AUTH XOAUTH2\r\n", new object[0]));
			await this._connection.ReadResponseAsync(true);
			// The server's Password value is sent as the bearer token, with 0x01 separators and a
			// closing double 0x01.
			xOAuthInitData = string.Format("user={0}\x0001auth=Bearer {1}\x0001\x0001", this._server.User, this._server.Password);
		
			this._lastCommand = string.Format("{0}\r\n", Convert.ToBase64String(Encoding.UTF8.GetBytes(xOAuthInitData)));
			await this._connection.SendLineAsync(this._lastCommand);
			string retcode;
			
			ServerResponse result = await this._connection.ReadRawResponseAsync(2048);
			retcode = result.ToString();
			// Any reply starting with "+OK", in any letter case, means success.
			if (string.Compare(retcode, 0, "+OK", 0, "+OK".Length, true) != 0)
			{
				// Replies that start with neither "+OK" nor "+" are thrown as they are.
				if (retcode[0] != '+')
				{
					throw new MailServerException("-ERR", retcode);
				}
				// A "+" continuation carries a Base64 error payload, decoded from UTF-8 and thrown
				// as the message.
				byte[] data = Convert.FromBase64String(retcode.Substring(1).Trim());
				throw new MailServerException("-ERR", Encoding.UTF8.GetString(data, 0, data.Length));
			}
		}

		private async Task AuthenticateUserPassAsync()
		{
			this._lastCommand = string.Format("USER {0}\r\n", this._server.User);
			await this._connection.SendLineAsync(this._lastCommand);
			await this._connection.ReadResponseAsync(true);
		
			this._lastCommand = string.Format("PASS {0}\r\n", this._server.Password);
			await this._connection.SendLineAsync(this._lastCommand);
			await this._connection.ReadResponseAsync(true);
		}		
	}
}
