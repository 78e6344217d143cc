/*
 * Methods for an IMAP session that pick a connection mode from the SSL settings, log in with
 * XOAUTH2, read CAPABILITY into boolean flags and check continuation replies. Connection setup
 * always ends with zlajxwux, whichever branch runs. GetCapabilityAsync clears each flag before it
 * scans, so a flag is true only if the latest response advertised it. ReadContinuationAsync
 * returns a line only when it starts with '+' and throws in every other case.
 */
using System;
using System.Text;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading.Tasks;

using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

using System.Runtime.CompilerServices;

namespace IxneVexMail
{
	internal partial class zwjmhpxj : zwjmhpxt
	{
        ///<summary>
        ///Login with SASL XOAUTH2 method
		///</summary>        
		internal async Task AuthenticateXOAuth2Async()
		{
			byte[] bPlain = System.Text.Encoding.UTF8.GetBytes(String.Format("user={0}\u0001auth=Bearer {1}\u0001\u0001", zkygkugt.User, zkygkugt.Password));
			string szReply = String.Format("AUTHENTICATE XOAUTH2 {0}", Convert.ToBase64String(bPlain));
			await this.zlajxwvj(szReply);

			zwjmhpwc line = await this.zkygkugu.zaqhpipq(2048);

			// Under XOAUTH2 a '+' reply carries an error payload. The empty answer lets the server
			// finish the command before the remaining lines are read.
			if (line[0] == '+')
			{
				await this.zlajxwvk("");
				await this.zlajxwvl();
			}
			else if (line[0] == '*')
			{
				await zlajxwvl();
			}
			else
			{
				zwjmhpxk.zexwdrrg(line, zpqydstc);
			}
		}

        ///<summary>
        ///Connects to server with plain, SSL or STARTTLS connection
        ///</summary>
        internal async Task ConnectServerAsync()
		{
			if (!this.zkygkugt.SSLConnection)
			{
				await this.zlajxwve();
				await this.zlajxwux();
			}
			else
			{
				//STARTSSL
				if (this.zkygkugt.SSLType != SSLConnectType.ConnectSSL && (this.zkygkugt.SSLType != SSLConnectType.NoSSL || zkygkugt.Port == 143))
				{
					// STARTTLS runs when SSLType is neither ConnectSSL nor NoSSL, or when it is
					// NoSSL with port 143. For example, NoSSL on port 993 takes the else branch
					// instead.
					await this.zlajxwvd();
					await this.zlajxwux();
				}
				else
				{
					await this.zlajxwvc();
					await this.zlajxwux();
				}
			}
		}

        ///<summary>
        ///Retrieves Server capability
        ///</summary>
        internal async Task GetCapabilityAsync()
		{
			// The flags are reset first because only tokens that are found set them.
			this.zkygkuhd = false;
			this.zkygkuhe = false;
			this.zkygkuhf = false;
			this.zkygkuhc = false;

			// Microsoft Exchange pop3/imap4 support UTF8=ALL, UTF8=USER, UTF8=ACCEPT and UTF8=ONLY for the UTF8 capability									
			this.zkygkuhb = false;

			this.zlajxwtg("CAPABILITY");

			zwjmhpwc[] lines = await this.zlajxwvl();

			for (int j = 0; j < lines.Length; j++)
			{
				// Each line is split on single spaces and tokens are compared case-insensitively.
				// Any token starting with "UTF8=", such as "UTF8=ACCEPT", sets zkygkuhb.
				string[] tokens = lines[j].ToString().Trim().Split(' ');
				for (int i = 0; i < tokens.Length; i++)
				{
					string token = tokens[i];

					if (String.Compare(token, "IMAP4rev2", true) == 0)
					{
						this.zkygkuhc = true;
					}
					//Login SASL XOAUTH2 method
					else if (String.Compare(token, "AUTH=XOAUTH2", true) == 0)
					{
						this.zkygkuhd = true;
					}
					else if (String.Compare(token, "AUTH=NTLM", true) == 0)
					{
						this.zkygkuhe = true;
					}
					else if (String.Compare(token, "AUTH=CRAM-MD5", true) == 0)
					{
						this.zkygkuhf = true;
					}
					// Microsoft Exchange pop3/imap4 support UTF8=ALL, UTF8=USER, UTF8=ACCEPT and UTF8=ONLY for the UTF8 capability
					else if (String.Compare(token, 0, "UTF8=", 0, "UTF8=".Length, true) == 0)
					{
						this.zkygkuhb = true;
					}
				}
			}
		}

        internal async Task RestartConnectionAsync()
		{
			await this.zlajxwvf();
			await this.zlajxwve();
        }

        internal async Task<string> ReadContinuationAsync()
        {
            zwjmhpwc line = await this.zkygkugu.zaqhpipq(2048);
            string text = line.ToString();

            // Any line that does not start with '+' throws. If the parsed status code is not
            // zwmrnxxo, the exception is "BAD". Otherwise it carries zdhodhjd.
            if (text[0] != '+')
            {
                zwjmhpxn tagged_result = new zwjmhpxn(line);
                if (tagged_result.zblbflym().zdhodhjc != zwjmhpxl.zwmrnxxo)
                {
                    throw new MailServerException("BAD", text);
                }
                zwjmhpxm status = tagged_result.zblbflym();

                if (status.zdhodhjc != zwjmhpxl.zwmrnxxo)
                {
                    throw new MailServerException("BAD", text);
                }

                throw new MailServerException((string)status.zdhodhjd, text);
            }

            return text;
        }
	}
}
