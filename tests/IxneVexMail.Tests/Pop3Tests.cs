// Tests of POP3 through the public MailClient, MailServer and Mail,
// against Debian's dovecot started by dovecot/start.sh on 127.0.0.1. Each test has its own mailbox, which it
// fills itself. MailClient and Mail start behind their licence checks (no key: a downloaded mail's subject
// carries the trial notice, so the tests look for the sent subject at its start).
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IxneVexMail;
using Xunit;

namespace IxneVexMail.Tests
{
    public class Pop3Tests
    {
        private static MailServer Server(string user, bool ssl = false, bool startTls = false)
        {
            MailServer server = new MailServer(TestServer.Host, ssl ? TestServer.Pop3sPort : TestServer.Pop3Port, user, TestServer.Password, ServerProtocol.Pop3);
            server.SSLConnection = ssl || startTls;
            if (ssl)
                server.SSLType = SSLConnectType.ConnectSSL;
            server.StartTLS = startTls;
            return server;
        }

        private static async Task<MailClient> Connect(MailServer server)
        {
            MailClient client = new MailClient("TryIt");
            await client.ConnectAsync(server);
            return client;
        }

        [Fact]
        public async Task Pop3_PlainLogin_Noop_Quit_EventsAndProtocolLog()
        {
            TestServer.Fill("pop1", TestServer.Message("One"));
            string log = Path.Combine(Path.GetTempPath(), "ixm-pop3-" + Guid.NewGuid().ToString("N") + ".log");
            List<string> events = new List<string>();
            MailClient client = new MailClient("TryIt");
            client.LogFileName = log;
            client.Connected += (s, e) => events.Add(e.Status);
            client.Authorized += (s, e) => events.Add(e.Status);
            client.Disconnecting += (s, e) => events.Add(e.Status);

            await client.ConnectAsync(Server("pop1"));
            await client.NOOPAsync();
            await client.CloseAsync();

            Assert.Equal(new[] { "Connected", "Authorized", "Disconnecting ..." }, events);
            Assert.Contains("USER pop1", client.Conversation);
            Assert.Contains("NOOP", client.Conversation);
            Assert.Contains("+OK Logging out.", client.Conversation);
            string written = File.ReadAllText(log);
            Assert.Contains("PASS secret", written);
            Assert.Contains("QUIT", written);
            File.Delete(log);
        }

        [Fact]
        public async Task Pop3_Ssl_And_StartTls()
        {
            TestServer.Fill("pop2", TestServer.Message("One"), TestServer.Message("Two"));

            MailClient ssl = await Connect(Server("pop2", ssl: true));
            Assert.NotEqual(System.Security.Authentication.SslProtocols.None, ssl.LastUsedSslProtocol);
            Assert.Equal(2, await ssl.GetMailBoxCountAsync());
            await ssl.CloseAsync();

            int securing = 0;
            MailClient tls = new MailClient("TryIt");
            tls.Securing += (s, e) => securing++;
            await tls.LoginAsync(ServerProtocol.Pop3, TestServer.Host, TestServer.Pop3Port, ConnectionSecurity.StartTLS, "pop2", TestServer.Password);
            Assert.Equal(1, securing);
            Assert.Contains("STLS", tls.Conversation);
            Assert.NotEqual(System.Security.Authentication.SslProtocols.None, tls.LastUsedSslProtocol);
            Assert.Equal(2, await tls.GetMailBoxCountAsync());
            await tls.CloseAsync();
        }

        [Fact]
        public async Task Pop3_Apop_LogsInWithTheGreetingTimestamp()
        {
            TestServer.Fill("pop3", TestServer.Message("One"));
            MailServer server = Server("pop3");
            server.AuthType = ServerAuthType.AuthCRAM5;

            MailClient client = await Connect(server);
            Assert.Contains("APOP pop3 ", client.Conversation);
            Assert.Equal(1, await client.GetMailBoxCountAsync());
            await client.CloseAsync();
        }

        [Fact]
        public async Task Pop3_XOAuth2_ValidAndWrongToken()
        {
            TestServer.Fill("pop3", TestServer.Message("One"));
            MailServer server = Server("pop3");
            server.AuthType = ServerAuthType.AuthXOAUTH2;
            server.Password = TestServer.IssueToken("pop3");
            MailClient client = await Connect(server);
            Assert.Contains("AUTH XOAUTH2", client.Conversation);
            Assert.Equal(1, await client.GetMailBoxCountAsync());
            await client.CloseAsync();

            server.Password = "not-a-token";
            await Assert.ThrowsAsync<MailServerException>(() => Connect(server));
        }

        [Fact]
        public async Task Pop3_List_Count_Download_And_HeaderOnly()
        {
            TestServer.Fill("pop4", TestServer.Message("Alpha", "First body"), TestServer.Message("Beta", "Second body"));
            MailClient client = await Connect(Server("pop4"));

            MailInfo[] infos = await client.GetMailInfosAsync(new GetMailInfosParamType());
            Assert.Equal(2, infos.Length);
            Assert.Equal(new[] { 1, 2 }, new[] { infos[0].Index, infos[1].Index });
            Assert.All(infos, i => Assert.False(string.IsNullOrEmpty(i.UIDL)));
            Assert.NotEqual(infos[0].UIDL, infos[1].UIDL);
            Assert.Equal(2, await client.GetMailBoxCountAsync());

            Mail[] mails = await client.GetMailsAsync();
            List<string> subjects = new List<string>();
            foreach (Mail m in mails)
                subjects.Add(m.Subject);
            Assert.Contains(subjects, s => s.StartsWith("Alpha"));
            Assert.Contains(subjects, s => s.StartsWith("Beta"));

            int lastReceived = -1;
            client.ReceivingDataStream += (s, e) => lastReceived = e.DataTransfer;
            Mail one = await client.GetMailAsync(infos[0]);
            Assert.Equal(infos[0].Size, lastReceived);
            Assert.Contains(one.Subject.StartsWith("Alpha") ? "First body" : "Second body", one.TextBody);
            // The server dot-stuffs the line; the download takes the added dot off again.
            Assert.Contains("\n.starts with a dot", one.TextBody);
            Assert.Equal("sender@example.com", one.From.Address);
            Assert.Equal("note.txt", one.Attachments[0].Name);

            Mail[] headers = await client.GetMailsAsync(infos, true);
            Assert.StartsWith(one.Subject.Substring(0, 4), headers[0].Subject);
            Assert.DoesNotContain("body", headers[0].TextBody);
            await client.CloseAsync();
        }

        [Fact]
        public async Task Pop3_Delete_IsUndoneByReset_AndKeptByQuit()
        {
            TestServer.Fill("pop5", TestServer.Message("One"), TestServer.Message("Two"), TestServer.Message("Three"));
            MailServer server = Server("pop5");

            MailClient client = await Connect(server);
            MailInfo[] infos = await client.GetMailInfosAsync();
            await client.DeleteAsync(infos[0]);
            Assert.True(infos[0].Deleted);
            // Reset leaves without QUIT, so the server drops the deletion.
            await client.ResetAsync();

            await client.ConnectAsync();
            Assert.Equal(3, await client.GetMailBoxCountAsync());
            infos = await client.GetMailInfosAsync();
            await client.DeleteAsync(infos[0]);
            // The mail deleted in this session is not listed; the others keep their message numbers.
            MailInfo[] left = await client.GetMailInfosAsync();
            Assert.Equal(new[] { 2, 3 }, new[] { left[0].Index, left[1].Index });
            Assert.StartsWith("Two", (await client.GetMailAsync(left[0])).Subject);
            await client.QuitAsync();

            client = await Connect(server);
            Assert.Equal(2, await client.GetMailBoxCountAsync());
            await client.CloseAsync();
        }

        [Fact]
        public async Task Pop3_UidlStore_SyncsWithTheServersUidls()
        {
            TestServer.Fill("pop6", TestServer.Message("One"), TestServer.Message("Two"));
            MailServer server = Server("pop6");
            MailClient client = await Connect(server);
            MailInfo[] infos = await client.GetMailInfosAsync();
            UIDLManager store = new UIDLManager();
            foreach (MailInfo info in infos)
            {
                if (store.FindUIDL(server, info.UIDL) == null)
                    store.AddUIDL(server, info.UIDL, info.Index + ".eml");
            }
            Assert.Equal(2, store.Count);
            await client.DeleteAsync(infos[0]);
            await client.CloseAsync();

            client = await Connect(server);
            MailInfo[] left = await client.GetMailInfosAsync();
            store.SyncUIDL(server, left);
            Assert.Equal(1, store.Count);
            Assert.Null(store.FindUIDL(server, infos[0].UIDL));
            Assert.NotNull(store.FindUIDL(server, infos[1].UIDL));
            Assert.Equal(infos[1].UIDL, left[0].UIDL);
            await client.CloseAsync();
        }

        [Fact]
        public async Task Pop3_ThroughSocks4AndSocks5Proxy()
        {
            TestServer.Fill("pop2", TestServer.Message("One"), TestServer.Message("Two"));
            foreach (SocksProxyProtocol proxy in new[] { SocksProxyProtocol.Socks4, SocksProxyProtocol.Socks5 })
            {
                MailServer server = Server("pop2");
                server.SocksProxyServer = TestServer.Host;
                server.SocksProxyPort = TestServer.SocksPort;
                server.ProxyProtocol = proxy;
                int passed = ProxyPasses();
                MailClient client = await Connect(server);
                Assert.Equal(2, await client.GetMailBoxCountAsync());
                await client.CloseAsync();
                Assert.Equal(passed + 1, ProxyPasses());
            }
        }

        [Fact]
        public async Task Pop3_ThroughHttpConnectProxy_WithBasicAuth()
        {
            TestServer.Fill("pop2", TestServer.Message("One"), TestServer.Message("Two"));
            MailServer server = Server("pop2");
            server.SocksProxyServer = TestServer.Host;
            server.SocksProxyPort = TestServer.HttpProxyPort;
            server.ProxyProtocol = SocksProxyProtocol.Http;
            server.SocksProxyUser = "proxyuser";
            server.SocksProxyPassword = "proxysecret";
            int passed = HttpProxyPasses();
            MailClient client = await Connect(server);
            Assert.Equal(2, await client.GetMailBoxCountAsync());
            await client.CloseAsync();
            Assert.Equal(passed + 1, HttpProxyPasses());

            // The proxy refuses a wrong password; the client reports its answer.
            server.SocksProxyPassword = "wrong";
            await Assert.ThrowsAsync<ProxyServerException>(() => Connect(server));
            Assert.Equal(passed + 1, HttpProxyPasses());
        }

        // The tunnels the HTTP proxy (tinyproxy) has opened, from its log.
        private static int HttpProxyPasses()
        {
            int count = 0;
            foreach (string line in File.ReadAllLines(Path.Combine(TestServer.Dir, "tinyproxy.log")))
            {
                if (line.Contains("Established connection to host"))
                    count++;
            }
            return count;
        }

        // The connections the SOCKS proxy (dante) has passed to the POP3 port, from its log.
        private static int ProxyPasses()
        {
            int count = 0;
            foreach (string line in File.ReadAllLines(Path.Combine(TestServer.Dir, "danted.log")))
            {
                if (line.Contains("tcp/connect") && line.EndsWith("." + TestServer.Pop3Port))
                    count++;
            }
            return count;
        }

        [Fact]
        public async Task Pop3_ServerClosesTheConnection()
        {
            System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            Task closer = Task.Run(() => listener.AcceptSocket().Close());
            MailServer server = new MailServer(TestServer.Host, ((System.Net.IPEndPoint)listener.LocalEndpoint).Port, "pop1", TestServer.Password, ServerProtocol.Pop3);
            MailClient client = new MailClient("TryIt");
            await Assert.ThrowsAnyAsync<System.Net.Sockets.SocketException>(() => client.ConnectAsync(server));
            await closer;
            listener.Stop();
        }

        [Fact]
        public async Task Pop3_WrongPassword_And_MailNumberOutOfRange()
        {
            TestServer.Fill("pop1", TestServer.Message("One"));
            MailServer wrong = Server("pop1");
            wrong.Password = "not-the-password";
            MailClient client = new MailClient("TryIt");
            MailServerException refused = await Assert.ThrowsAsync<MailServerException>(() => client.ConnectAsync(wrong));
            Assert.StartsWith("-ERR", refused.Message);

            client = await Connect(Server("pop1"));
            MailInfo missing = new MailInfo();
            missing.Index = 7;
            missing.Size = 10;
            await Assert.ThrowsAsync<MailServerException>(() => client.GetMailAsync(missing));
            // The session goes on after the refused command.
            Assert.Equal(1, await client.GetMailBoxCountAsync());
            await client.CloseAsync();
        }
    }
}
