namespace IxneVexMail;

internal partial class Pop3Protocol : IMailProtocolHandler
{
    /// <summary>
    /// A class that carries out mail-client operations over POP3. Folder operations that only IMAP
    /// offers throw MailServerException.
    /// </summary>
    private readonly IxneVexMail.MailClient zkipdccl;
    private IxneVexMail.MailServer zkipdccm;
    private TcpConnection zkipdccn;
    private bool zkipdccq;

    public string DefaultFolderName
    {
        get
        {
            return this.zkipdccp;
        }
    }

    public bool IsConnected
    {
        get
        {
            return this.zkipdccq;
        }
        private set
        {
            this.zkipdccq = value;
        }
    }

    private string zkipdcco = "";
    /// <summary>
    /// POP3 exposes only this one mailbox.
    /// </summary>
    private readonly string zkipdccp = "INBOX";

    public Pop3Protocol(IxneVexMail.MailClient client)
    {
        this.zkipdccl = client;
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
        if (this.zkipdccn != null)
        {
            this.zkipdccn.Close();
            this.zkipdccn = null;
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
        this.zkipdccm = server;
        this.zkipdccn = ProxyConnector.OpenConnection(this.zkipdccl, server);
        this.zkipdccl.zqajbycr();
        this.zempjqhq();
        this.IsConnected = true;
    }

    private void zempjqhq()
    {
        if (!this.zkipdccm.SSLConnection)
        {
            this.zempjqhu();
            this.zempjqhv();
            return;
        }

        if (this.zkipdccm.SSLType == IxneVexMail.SSLConnectType.ConnectSSL)
        {
            this.zempjqht();
            this.zempjqhv();
        }
        else if (this.zkipdccm.SSLType != IxneVexMail.SSLConnectType.ConnectSSLAuto || this.zkipdccm.Port == 110)
        {
            this.zempjqhs();
            this.zempjqhv();
        }
        else
        {
            this.zempjqht();
            this.zempjqhv();
        }
    }

    private void zempjqhr()
    {
        this.zkipdccl.zqajbyct();
        this.zkipdccn.UpgradeToSSL(this.zkipdccl.NativeSSLMode, (int)this.zkipdccl.EnabledSslProtocols);
    }

    /// <summary>
    /// The plain greeting must be read before STLS is sent, and the TLS handshake starts only after
    /// the STLS reply has been read.
    /// </summary>
    private void zempjqhs()
    {
        this.zempjqia();
        this.zkipdccn.Write("STLS\r\n");
        this.zkipdccn.ReadLine(true);
        this.zempjqhr();
    }

    /// <summary>
    /// With implicit TLS the greeting arrives inside the encrypted channel, so the handshake comes
    /// first.
    /// </summary>
    private void zempjqht()
    {
        this.zempjqhr();
        this.zempjqhu();
    }

    private void zempjqhu()
    {
        this.zempjqia();
    }

    private void zempjqhv()
    {
        switch (this.zkipdccm.AuthType)
        {
            case IxneVexMail.ServerAuthType.AuthCRAM5:
                this.zempjqhw();
                break;
            case IxneVexMail.ServerAuthType.AuthNTLM:
                this.zempjqhx();
                break;
            case IxneVexMail.ServerAuthType.AuthXOAUTH2:
                this.zempjqhy();
                break;
            default:
                this.zempjqhz();
                break;
        }

        this.zkipdccl.zqajbycs();
    }

    private void zempjqhw()
    {
        byte[] digest = MD5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(this.ApopTimestamp() + this.zkipdccm.Password));
        this.zkipdcco = string.Format("APOP {0} {1}\r\n", this.zkipdccm.User, HexCodec.EncodeToString(digest, 0, digest.Length, true));
        this.zkipdccn.Write(this.zkipdcco);
        this.zkipdccn.ReadLine(true);
    }

    private void zempjqhx()
    {
        this.zkipdcco = "AUTH NTLM\r\n";
        this.zkipdccn.Write(this.zkipdcco);
        this.zkipdccn.ReadLine(true);
        SspiAuthenticator ntlm = new SspiAuthenticator();
        ntlm.Initialize("NTLM", this.zkipdccm.User, this.zkipdccm.Password);
        byte[] message = ntlm.GetNextToken(null);
        this.zkipdcco = string.Format("{0}\r\n", System.Convert.ToBase64String(message));
        this.zkipdccn.Write(this.zkipdcco);
        string response = this.zkipdccn.ReadLine(true);
        // The continuation line has the form "+ <base64>". Substring(1) drops the '+', and Trim
        // removes the space and the line ending before decoding.
        byte[] challenge = System.Convert.FromBase64String(response.Substring(1).Trim());
        message = ntlm.GetNextToken(challenge);
        this.zkipdcco = string.Format("{0}\r\n", System.Convert.ToBase64String(message));
        this.zkipdccn.Write(this.zkipdcco);
        this.zkipdccn.ReadLine(true);
    }

    private void zempjqhy()
    {
        /*
        *	https://developers.google.com/gmail/xoauth2_protocol
		*/
        this.zkipdcco = string.Format("AUTH XOAUTH2\r\n", new object[0]);
        this.zkipdccn.Write(this.zkipdcco);
        this.zkipdccn.ReadLine(true);
        string token = string.Format("user={0}\u0001auth=Bearer {1}\u0001\u0001", this.zkipdccm.User, this.zkipdccm.Password);
        this.zkipdcco = string.Format("{0}\r\n", System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(token)));
        this.zkipdccn.Write(this.zkipdcco);
        // The reply is read with ReadLineBin rather than ReadLine so that a failure can be inspected
        // here. A '+' reply that is not "+OK" carries a base64 error text, which is decoded into
        // the exception.
        string response = this.zkipdccn.ReadLineBin(2048).ToString();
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

    private void zempjqhz()
    {
        // The reply to USER must be read before PASS is sent.
        this.zkipdcco = string.Format("USER {0}\r\n", this.zkipdccm.User);
        this.zkipdccn.Write(this.zkipdcco);
        this.zempjqia();
        this.zkipdcco = string.Format("PASS {0}\r\n", this.zkipdccm.Password);
        this.zkipdccn.Write(this.zkipdcco);
        this.zkipdccn.ReadLine(true);
    }

    private void zempjqia()
    {
        this.greeting = this.zkipdccn.ReadLine(true);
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
        this.zempjqic();
        this.zkipdcco = string.Format("DELE {0}\r\n", info.Index);
        this.zkipdccn.Write(this.zkipdcco);
        this.zkipdccn.ReadLine(true);
        // Deleted is set only after the DELE reply has been read.
        info.Deleted = true;
    }

    public void zssvwaxg(IxneVexMail.Imap4Folder folder)
    {
        throw new IxneVexMail.MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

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
        this.zempjqic();
        IxneVexMail.Imap4Folder imap4Folder = new IxneVexMail.Imap4Folder(this.zkipdccp);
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
    private static bool zempjqib(ByteString line)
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
        this.zempjqic();
        this.zkipdcco = string.Format("TOP {0} 0\r\n", info.Index);
        this.zkipdccn.Write(this.zkipdcco);
        this.zkipdccn.ReadLine(true);
        byte[] result;
        using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
        {
            bool finished = false;
            while (!finished)
            {
                lines = this.zkipdccn.ReadLines(8192);
                for (int i = 0; i < lines.Length; i++)
                {
                    ByteString line = lines[i];
                    if (zempjqib(line))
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
        this.zempjqic();
        int received = 0;
        this.zkipdccl.zqajbycm(info, received, info.Size);
        this.zkipdcco = string.Format("RETR {0}\r\n", info.Index);
        this.zkipdccn.Write(this.zkipdcco);
        this.zkipdccn.ReadLine(true);
        ByteString[] lines = null;
        using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
        {
            bool finished = false;
            while (!finished)
            {
                lines = this.zkipdccn.ReadLines(8192);
                for (int i = 0; i < lines.Length; i++)
                {
                    ByteString line = lines[i];
                    if (zempjqib(line))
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
                this.zkipdccl.zqajbycm(info, received, info.Size);
            }

            byte[] buffer = memoryStream.ToArray();
            // Size is replaced by the byte count after unstuffing, so it can differ from the size
            // the server first reported.
            info.Size = buffer.Length;
            return this.zkipdccl.zqajbydd(buffer);
        }
    }

    public int GetMailCount()
    {
        this.zempjqic();
        this.zkipdcco = "STAT\r\n";
        this.zkipdccn.Write(this.zkipdcco);
        string response = this.zkipdccn.ReadLine(true);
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
