namespace IxneVexMail;

internal partial class Pop3Protocol : IMailProtocolHandler
{
    /// <summary>
    /// A class that carries out mail-client operations over POP3. Folder operations that only IMAP
    /// offers throw MailServerException.
    /// </summary>
    private readonly IxneVexMail.MailClient client;
    private IxneVexMail.MailServer mailServer;
    private TcpConnection connection;
    private bool isConnected;

    public string DefaultFolderName
    {
        get
        {
            return this.defaultFolderName;
        }
    }

    public bool IsConnected
    {
        get
        {
            return this.isConnected;
        }
        private set
        {
            this.isConnected = value;
        }
    }

    private string command = "";
    /// <summary>
    /// POP3 exposes only this one mailbox.
    /// </summary>
    private readonly string defaultFolderName = "INBOX";

    public Pop3Protocol(IxneVexMail.MailClient client)
    {
        this.client = client;
    }

    public void Append(IxneVexMail.Imap4Folder folder, byte[] content)
    {
        throw new IxneVexMail.MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    public void Append(IxneVexMail.Imap4Folder folder, byte[] content, string flags)
    {
        throw new IxneVexMail.MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    public void Append(IxneVexMail.Imap4Folder folder, byte[] content, string flags, System.DateTime internalDate)
    {
        throw new IxneVexMail.MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    /// <summary>
    /// Can be called when nothing is open. It always clears IsConnected.
    /// </summary>
    public void Close()
    {
        if (this.connection != null)
        {
            this.connection.Close();
            this.connection = null;
        }

        this.IsConnected = false;
    }

    /// <summary>
    /// Any previous connection is dropped first. IsConnected becomes true only after greeting and
    /// sign-in succeed, so it stays false if either throws.
    /// </summary>
    public void Connect(IxneVexMail.MailServer server)
    {
        this.Close();
        this.mailServer = server;
        this.connection = ProxyConnector.OpenConnection(this.client, server);
        this.client.RaiseConnected();
        this.DoConnect();
        this.IsConnected = true;
    }

    private void DoConnect()
    {
        if (!this.mailServer.SSLConnection)
        {
            this.ConnectPlain();
            this.Login();
            return;
        }

        if (this.mailServer.SSLType == IxneVexMail.SSLConnectType.ConnectSSL)
        {
            this.ConnectSsl();
            this.Login();
        }
        else if (this.mailServer.SSLType != IxneVexMail.SSLConnectType.ConnectSSLAuto || this.mailServer.Port == 110)
        {
            this.ConnectStartTls();
            this.Login();
        }
        else
        {
            this.ConnectSsl();
            this.Login();
        }
    }

    private void InitSsl()
    {
        this.client.RaiseSecuring();
        this.connection.UpgradeToSSL(this.client.NativeSSLMode, (int)this.client.EnabledSslProtocols);
    }

    /// <summary>
    /// The plain greeting must be read before STLS is sent, and the TLS handshake starts only after
    /// the STLS reply has been read.
    /// </summary>
    private void ConnectStartTls()
    {
        this.ReadGreeting();
        this.connection.Write("STLS\r\n");
        this.connection.ReadLine(true);
        this.InitSsl();
    }

    /// <summary>
    /// With implicit TLS the greeting arrives inside the encrypted channel, so the handshake comes
    /// first.
    /// </summary>
    private void ConnectSsl()
    {
        this.InitSsl();
        this.ConnectPlain();
    }

    private void ConnectPlain()
    {
        this.ReadGreeting();
    }

    private void Login()
    {
        switch (this.mailServer.AuthType)
        {
            case IxneVexMail.ServerAuthType.AuthCRAM5:
                this.LoginApop();
                break;
            case IxneVexMail.ServerAuthType.AuthNTLM:
                this.LoginNtlm();
                break;
            case IxneVexMail.ServerAuthType.AuthXOAUTH2:
                this.LoginXOAuth2();
                break;
            default:
                this.LoginUserPass();
                break;
        }

        this.client.RaiseAuthorized();
    }

    private void LoginApop()
    {
        byte[] digest = MD5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(this.ApopTimestamp() + this.mailServer.Password));
        this.command = string.Format("APOP {0} {1}\r\n", this.mailServer.User, HexCodec.EncodeToString(digest, 0, digest.Length, true));
        this.connection.Write(this.command);
        this.connection.ReadLine(true);
    }

    private void LoginNtlm()
    {
        this.command = "AUTH NTLM\r\n";
        this.connection.Write(this.command);
        this.connection.ReadLine(true);
        SspiAuthenticator ntlm = new SspiAuthenticator();
        ntlm.Initialize("NTLM", this.mailServer.User, this.mailServer.Password);
        byte[] message = ntlm.GetNextToken(null);
        this.command = string.Format("{0}\r\n", System.Convert.ToBase64String(message));
        this.connection.Write(this.command);
        string response = this.connection.ReadLine(true);
        // The continuation line has the form "+ <base64>". Substring(1) drops the '+', and Trim
        // removes the space and the line ending before decoding.
        byte[] challenge = System.Convert.FromBase64String(response.Substring(1).Trim());
        message = ntlm.GetNextToken(challenge);
        this.command = string.Format("{0}\r\n", System.Convert.ToBase64String(message));
        this.connection.Write(this.command);
        this.connection.ReadLine(true);
    }

    private void LoginXOAuth2()
    {
        /*
        *	https://developers.google.com/gmail/xoauth2_protocol
		*/
        this.command = "AUTH XOAUTH2\r\n";
        this.connection.Write(this.command);
        this.connection.ReadLine(true);
        string token = string.Format("user={0}\u0001auth=Bearer {1}\u0001\u0001", this.mailServer.User, this.mailServer.Password);
        this.command = string.Format("{0}\r\n", System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(token)));
        this.connection.Write(this.command);
        // The reply is read with ReadLineBin rather than ReadLine so that a failure can be inspected
        // here. A '+' reply that is not "+OK" carries a base64 error text, which is decoded into
        // the exception.
        string response = this.connection.ReadLineBin(2048).ToString();
        if (string.Compare(response, 0, "+OK", 0, "+OK".Length, true) != 0)
        {
            if (response[0] == '+')
            {
                byte[] bytes = System.Convert.FromBase64String(response.Substring(1).Trim());
                string error = System.Text.Encoding.UTF8.GetString(bytes, 0, bytes.Length);
                throw new IxneVexMail.MailServerException("-ERR", error);
            }

            throw new IxneVexMail.MailServerException("-ERR", response);
        }
    }

    private void LoginUserPass()
    {
        // The reply to USER must be read before PASS is sent.
        this.command = string.Format("USER {0}\r\n", this.mailServer.User);
        this.connection.Write(this.command);
        this.ReadGreeting();
        this.command = string.Format("PASS {0}\r\n", this.mailServer.Password);
        this.connection.Write(this.command);
        this.connection.ReadLine(true);
    }

    private void ReadGreeting()
    {
        this.greeting = this.connection.ReadLine(true);
    }

    public void Copy(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder folder)
    {
        throw new IxneVexMail.MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    public IxneVexMail.Imap4Folder CreateFolder(IxneVexMail.Imap4Folder parent, string name)
    {
        throw new IxneVexMail.MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    public void Delete(IxneVexMail.MailInfo info)
    {
        this.EnsureConnected();
        this.command = string.Format("DELE {0}\r\n", info.Index);
        this.connection.Write(this.command);
        this.connection.ReadLine(true);
        // Deleted is set only after the DELE reply has been read.
        info.Deleted = true;
    }

#if SECOND_COPY // zssvwaxg: second copy of V/Pop3Protocol.cs's DeleteFolder, the same refusal (S/zwvtxlda.cs names DeleteFolder so); never called
    public void zssvwaxg(IxneVexMail.Imap4Folder folder)
    {
        throw new IxneVexMail.MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }
#endif

    public bool ExamineFolder(IxneVexMail.Imap4Folder folder)
    {
        throw new IxneVexMail.MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    public void Expunge()
    {
        throw new IxneVexMail.MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    public IxneVexMail.CategoryCollection GetMailCategories(IxneVexMail.MailInfo info)
    {
        throw new IxneVexMail.MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    public IxneVexMail.Imap4Folder[] GetSubscribedFolders()
    {
        throw new IxneVexMail.MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    /// <summary>
    /// Returns only the single INBOX folder.
    /// </summary>
    public IxneVexMail.Imap4Folder[] GetFolders()
    {
        this.EnsureConnected();
        IxneVexMail.Imap4Folder imap4Folder = new IxneVexMail.Imap4Folder(this.defaultFolderName);
        imap4Folder.IsInbox = true;
        return new IxneVexMail.Imap4Folder[]
        {
            imap4Folder
        };
    }

    /// <summary>
    /// Detects the POP3 end-of-data line: a single '.' (46) followed by CRLF (13, 10) or a bare LF
    /// (10). A line such as "..x" starts with '.' but is not the terminator, because its length is
    /// neither 2 nor 3.
    /// </summary>
    private static bool IsEndMailMark(ByteString line)
    {
        if (line[0] != 46)
        {
            return false;
        }

        if (line.Length == 3)
        {
            if (line[1] == 13 && line[2] == 10)
            {
                return true;
            }
        }
        else if (line.Length == 2)
        {
            if (line[1] == 10)
            {
                return true;
            }
        }

        return false;
    }

    public byte[] GetMailHeader(IxneVexMail.MailInfo info)
    {
        // Lines are kept exactly as received, line endings included.
        ByteString[] lines = null;
        this.EnsureConnected();
        this.command = string.Format("TOP {0} 0\r\n", info.Index);
        this.connection.Write(this.command);
        this.connection.ReadLine(true);
        byte[] result;
        using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
        {
            bool finished = false;
            while (!finished)
            {
                lines = this.connection.ReadLines(8192);
                for (int i = 0; i < lines.Length; i++)
                {
                    ByteString line = lines[i];
                    if (IsEndMailMark(line))
                    {
                        finished = true;
                        break;
                    }

                    memoryStream.Write(line.GetBuffer(), 0, line.Length);
                }
            }

            result = memoryStream.ToArray();
        }

        return result;
    }

    public IxneVexMail.Mail GetMail(IxneVexMail.MailInfo info)
    {
        this.EnsureConnected();
        int received = 0;
        this.client.RaiseReceivingDataStream(info, received, info.Size);
        this.command = string.Format("RETR {0}\r\n", info.Index);
        this.connection.Write(this.command);
        this.connection.ReadLine(true);
        ByteString[] lines = null;
        using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
        {
            bool finished = false;
            while (!finished)
            {
                lines = this.connection.ReadLines(8192);
                for (int i = 0; i < lines.Length; i++)
                {
                    ByteString line = lines[i];
                    if (IsEndMailMark(line))
                    {
                        finished = true;
                        break;
                    }

                    int length = line.Length;
                    int offset = 0;
                    if (line.Length >= 2)
                    {
                        // POP3 dot-stuffs any body line that begins with a period, so a leading
                        // ".." loses one dot here. For example, "..abc\r\n" (7 bytes) is written
                        // as ".abc\r\n" (6 bytes). The terminator line was already caught above,
                        // so it never reaches this step.
                        if (line[0] == 46 && line[1] == 46)
                        {
                            offset = 1;
                            length--;
                        }
                    }

                    received += length;
                    memoryStream.Write(line.GetBuffer(), offset, length);
                }

                // Progress is reported once per batch of lines, and once before RETR with zero
                // bytes received.
                this.client.RaiseReceivingDataStream(info, received, info.Size);
            }

            byte[] buffer = memoryStream.ToArray();
            // Size is replaced by the byte count after unstuffing, so it can differ from the size
            // the server first reported.
            info.Size = buffer.Length;
            return this.client.ParseMail(buffer);
        }
    }

    public int GetMailCount()
    {
        this.EnsureConnected();
        this.command = "STAT\r\n";
        this.connection.Write(this.command);
        string response = this.connection.ReadLine(true);
        int space = response.IndexOf(' ');
        if (space == -1)
        {
            throw new IxneVexMail.MailServerException("-ERR", response);
        }
        string rest = response.Substring(space + 1).Trim();
        space = rest.IndexOf(' ');
        if (space == -1)
        {
            throw new IxneVexMail.MailServerException("-ERR", response);
        }
        return int.Parse(rest.Substring(0, space).Trim());
    }
}
