/*
 * Authenticates a POP3 session through one of four exchanges and opens its connection as plain
 * text, implicit TLS or STARTTLS. Each login method writes its command into the shared command
 * field, sends it on the connection and reads the server reply before sending the next step.
 * Connect chooses the transport from the mail server settings and reads the greeting at the point
 * that mode needs it.
 */
using IxneVexMail.Protocol;
using System;
using System.Text;
using System.Threading.Tasks;

#nullable disable

namespace IxneVexMail
{
    /// <summary>
    /// POP3 client
    /// </summary>
    internal partial class Pop3Client : Pop3Protocol
    {
        /// <summary>
        /// Sends the user name with a hex digest that ApopDigest.Compute derives from the UTF-8
        /// password, so the password text itself is not written into the command.
        /// </summary>
        private async Task LoginApop()
        {
            byte[] digest = ApopDigest.Compute(
                Encoding.UTF8.GetBytes(this.mailServer.Password));

            this.command = string.Format(
                "APOP {0} {1}\r\n",
                this.mailServer.User,
                HexEncoder.ToHex(digest, 0, digest.Length, true));

            await this.connection.SendAsync(this.command);

            await this.connection.ReadResponseAsync(true);
        }

        /// <summary>
        /// The USER reply is read before PASS is sent, so the exchange stays in step with the
        /// server.
        /// </summary>
        private async Task LoginUserPass()
        {
            this.command = string.Format("USER {0}\r\n", this.mailServer.User);
            await this.connection.SendAsync(this.command);
            await this.connection.ReadResponseAsync(true);

            this.command = string.Format("PASS {0}\r\n", this.mailServer.Password);
            await this.connection.SendAsync(this.command);
            await this.connection.ReadResponseAsync(true);
        }

        private async Task LoginNtlm()
        {
            this.command = "AUTH NTLM\r\n";

            await this.connection.SendAsync(this.command);

            await this.connection.ReadResponseAsync(true);

            var ntlm = new NtlmAuth();

            // The first NTLM message is built with no challenge and before any credentials are
            // set.
            byte[] message = ntlm.CreateMessage(null);

            this.command = string.Format("{0}\r\n", Convert.ToBase64String(message));
            await this.connection.SendAsync(this.command);

            // The challenge reply has its first character, the continuation marker, dropped, and
            // the rest is trimmed and Base64-decoded.
            byte[] challenge = Convert.FromBase64String(
                (
                    await this.connection.ReadResponseAsync(true)).Substring(1).Trim()
                );

            // Credentials are set only now, so the second message is built from both them and the
            // server challenge.
            ntlm.SetCredentials("NTLM", this.mailServer.User, this.mailServer.Password);

            message = ntlm.CreateMessage(challenge);
            this.command = string.Format("{0}\r\n", Convert.ToBase64String(message));
            await this.connection.SendAsync(this.command);
            await this.connection.ReadResponseAsync(true);
        }

        private async Task LoginXOAuth2()
        {
            this.command = string.Format("AUTH XOAUTH2\r\n");
            await this.connection.SendAsync(this.command);

            await this.connection.ReadResponseAsync(true);

            string response = string.Format("user={0}\u0001auth=Bearer {1}\u0001\u0001", this.mailServer.User, this.mailServer.Password);

            this.command = string.Format("{0}\r\n", Convert.ToBase64String(Encoding.UTF8.GetBytes(response)));
            await this.connection.SendAsync(this.command);

            // The reply is read as a raw buffer so a failure reply can be decoded here.
            var buffer = await this.connection.ReadResponseBufferAsync(2048);

            response = buffer.ToString();

            // Only the first three characters are compared, ignoring case.
            if (string.Compare(response, 0, "+OK", 0, "+OK".Length, true) != 0)
            {
                // A '+' reply other than +OK carries a Base64 error text, which is decoded and
                // thrown. Any other reply is thrown unchanged.
                if (response[0] == '+')
                {
                    response = response.Substring(1).Trim();
                    byte[] data = Convert.FromBase64String(response);
                    string error = Encoding.UTF8.GetString(data, 0, data.Length);
                    throw new MailServerException("-ERR", error);
                }

                throw new MailServerException("-ERR", response);
            }
        }

        private async Task Connect()
        {
            if (!this.mailServer.SSLConnection)
            {
                await this.ConnectPlain();

                // The greeting is read once the transport is set up; on the STARTTLS path, before STLS.
                await this.ReadWelcome();
                return;
            }

            // ConnectSSLAuto picks implicit TLS on any port but 110. For example, port 995 takes
            // this branch, while port 110 falls through to STARTTLS.
            if (this.mailServer.SSLType == SSLConnectType.ConnectSSL ||
                (this.mailServer.SSLType == SSLConnectType.ConnectSSLAuto &&
                 this.mailServer.Port != 110))
            {
                await this.ConnectSsl();

                await this.ReadWelcome();
                return;
            }

            await this.ReadWelcome();

            await this.ConnectStartTls();
        }
    }
}
