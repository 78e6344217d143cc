// The test mail server: Debian's dovecot, started on 127.0.0.1 by dovecot/start.sh (by .ci/run, or here when
// its POP3 port is closed), with Debian's dante-server as SOCKS proxy, tinyproxy as HTTP CONNECT proxy and the OAuth2 token introspection stand-in. The tests trust its self-signed certificate through the CurrentUser root store and
// put mail into the users' maildirs themselves.
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace IxneVexMail.Tests
{
    internal static class TestServer
    {
        public const string Host = "127.0.0.1";
        public const int Pop3Port = 10110;
        public const int Pop3sPort = 10995;
        public const int ImapPort = 10143;
        public const int ImapsPort = 10993;
        public const int SocksPort = 10180;
        public const int HttpProxyPort = 10181;
        public const string Password = "secret";

        public static readonly string Dir = Environment.GetEnvironmentVariable("IXM_DOVECOT_DIR") ?? "/tmp/ixm-dovecot";

        private static readonly object Gate = new object();
        private static bool _ready;

        private static void EnsureStarted([CallerFilePath] string source = "")
        {
            lock (Gate)
            {
                if (_ready)
                    return;
                if (!PortOpen(Pop3Port) || !File.Exists(Path.Combine(Dir, "cert.pem")))
                {
                    string script = Path.Combine(Path.GetDirectoryName(source), "dovecot", "start.sh");
                    ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + script + "\"");
                    start.Environment["IXM_DOVECOT_DIR"] = Dir;
                    using (Process p = Process.Start(start))
                    {
                        p.WaitForExit();
                        if (p.ExitCode != 0)
                            throw new InvalidOperationException("dovecot/start.sh failed: " + p.ExitCode);
                    }
                }
                using (X509Store store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
                {
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(new X509Certificate2(Path.Combine(Dir, "cert.pem")));
                }
                _ready = true;
            }
        }

        private static bool PortOpen(int port)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    c.Connect(Host, port);
                    return true;
                }
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>
        /// Empties the user's mailbox and puts the given mails in, in order.
        /// </summary>
        public static void Fill(string user, params string[] mails)
        {
            EnsureStarted();
            UnixFileMode open = (UnixFileMode)Convert.ToInt32("777", 8);
            string box = Path.Combine(Dir, "mail", user);
            if (Directory.Exists(box))
                Directory.Delete(box, true);
            foreach (string sub in new[] { "", "new", "cur", "tmp" })
            {
                Directory.CreateDirectory(Path.Combine(box, sub));
                File.SetUnixFileMode(Path.Combine(box, sub), open);
            }
            for (int i = 0; i < mails.Length; i++)
            {
                // cur/ with the :2, suffix: dovecot gives the UIDs in file name order.
                string file = Path.Combine(box, "cur", string.Format("{0}.M{1}P1.test:2,", 1700000000 + i, i));
                File.WriteAllText(file, mails[i], new UTF8Encoding(false));
                File.SetUnixFileMode(file, open);
            }
        }

        /// <summary>
        /// A new XOAUTH2 access token for the user, handed to the token introspection stand-in that dovecot asks.
        /// </summary>
        public static string IssueToken(string user)
        {
            EnsureStarted();
            string token = Guid.NewGuid().ToString("N");
            // One writer at a time: the test classes run in parallel.
            lock (Gate)
                File.AppendAllText(Path.Combine(Dir, "oauth2-tokens"), token + " " + user + "\n");
            return token;
        }

        /// <summary>
        /// A small mail with a text body and one attachment, note.txt.
        /// </summary>
        public static string Message(string subject, string body = "Hello body")
        {
            return "From: Sender <sender@example.com>\r\n" +
                   "To: someone@example.com\r\n" +
                   "Subject: " + subject + "\r\n" +
                   "Date: Mon, 01 Jan 2024 10:00:00 +0000\r\n" +
                   "Message-ID: <" + Guid.NewGuid().ToString("N") + "@example.com>\r\n" +
                   "MIME-Version: 1.0\r\n" +
                   "Content-Type: multipart/mixed; boundary=\"b1\"\r\n" +
                   "\r\n" +
                   "--b1\r\n" +
                   "Content-Type: text/plain; charset=utf-8\r\n" +
                   "\r\n" +
                   body + "\r\n" +
                   ".starts with a dot\r\n" +
                   "--b1\r\n" +
                   "Content-Type: text/plain; name=\"note.txt\"\r\n" +
                   "Content-Disposition: attachment; filename=\"note.txt\"\r\n" +
                   "Content-Transfer-Encoding: base64\r\n" +
                   "\r\n" +
                   Convert.ToBase64String(Encoding.UTF8.GetBytes("attached text")) + "\r\n" +
                   "--b1--\r\n";
        }
    }
}
