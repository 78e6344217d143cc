using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    /// <summary>
    /// The members of IMailProtocolHandler that the POP3 engine (Pop3Protocol) holds in no
    /// first-commit file: the async forms of NOOP, QUIT, RSET, a raw command and three login steps
    /// (greeting, USER/PASS, XOAUTH2) that the async connect calls, each written as the engine's
    /// sync body (Pop3Protocol.cs, Pop3Protocol.Core.cs) over the connection's async calls; and the folder
    /// and flag operations that POP3 lacks, which throw as the engine's other ones do (the Task
    /// forms of those the engine already throws for are the interface's).
    /// </summary>
    internal partial class Pop3Protocol
    {
        // The last reply read by ReadGreeting/ReadGreetingAsync; at APOP time that is the server's greeting.
        private string greeting = "";

        /// <summary>
        /// The greeting's timestamp, e.g. "&lt;1896.697170952@dbc.mtview.ca.us&gt;", which APOP hashes
        /// in front of the password (RFC 1939 7).
        /// </summary>
        private string ApopTimestamp()
        {
            int start = greeting.IndexOf('<');
            int end = greeting.IndexOf('>', start + 1);
            if (start == -1 || end == -1)
                throw new MailServerException("-ERR", "-ERR The server's greeting has no APOP timestamp!");
            return greeting.Substring(start, end - start + 1);
        }

        // Plain connection: the greeting (sync: ConnectPlain).
        private async Task ConnectPlainAsync()
        {
            await this.ReadGreetingAsync();
        }

        // AUTH XOAUTH2 (sync: LoginXOAuth2).
        private async Task LoginXOAuth2Async()
        {
            this.command = "AUTH XOAUTH2\r\n";
            await this.connection.WriteAsync(this.command);
            await this.connection.ReadLineAsync(true);
            string token = string.Format("user={0}\u0001auth=Bearer {1}\u0001\u0001", this.mailServer.User, this.mailServer.Password);
            this.command = string.Format("{0}\r\n", System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(token)));
            await this.connection.WriteAsync(this.command);
            string response = (await this.connection.ReadLineBinAsync(2048)).ToString();
            if (string.Compare(response, 0, "+OK", 0, "+OK".Length, true) != 0)
            {
                if (response[0] == '+')
                {
                    byte[] bytes = System.Convert.FromBase64String(response.Substring(1).Trim());
                    string error = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                    throw new MailServerException("-ERR", error);
                }

                throw new MailServerException("-ERR", response);
            }
        }

        // USER and PASS (sync: LoginUserPass).
        private async Task LoginUserPassAsync()
        {
            this.command = string.Format("USER {0}\r\n", this.mailServer.User);
            await this.connection.WriteAsync(this.command);
            await this.ReadGreetingAsync();
            this.command = string.Format("PASS {0}\r\n", this.mailServer.Password);
            await this.connection.WriteAsync(this.command);
            await this.connection.ReadLineAsync(true);
        }

        public async Task NoopAsync()
        {
            EnsureConnected();

            this.command = "NOOP\r\n";
            await this.connection.WriteAsync(this.command);
            await this.connection.ReadLineAsync(true);
        }

        public async Task QuitAsync()
        {
            EnsureConnected();

            this.command = "QUIT\r\n";
            await this.connection.WriteAsync(this.command);
            await this.connection.ReadLineAsync(true);

            this.client.RaiseQuit();
            Close();
        }

        public async Task ResetAsync()
        {
            EnsureConnected();

            this.command = "RSET\r\n";
            await this.connection.WriteAsync(this.command);
            await this.connection.ReadLineAsync(true);
        }

        public async Task<string> SendCommandAsync(string command)
        {
            EnsureConnected();

            this.command = string.Format("{0}\r\n", command.Trim());
            await this.connection.WriteAsync(this.command);
            return await this.connection.ReadLineAsync(true);
        }

        // POP3 logs out with QUIT.
        public void Logout()
        {
            Quit();
        }

        public async Task LogoutAsync()
        {
            await QuitAsync();
        }

        public void SubscribeFolder(Imap4Folder folder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void UnsubscribeFolder(Imap4Folder folder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public async Task<string> GetMailFlagsAsync(MailInfo info)
        {
            await Task.Delay(0);
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public async Task SetMailFlagsAsync(MailInfo info, string flags)
        {
            await Task.Delay(0);
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

    }
}
