/*
 * Implements a POP3 client session behind the IMailServer interface, sending text commands over a
 * SocketProtocol and parsing the replies. Connect opens the socket, chooses plain, implicit TLS or
 * STLS, keeps the greeting line, then logs in with USER/PASS, APOP, NTLM or XOAUTH2. After that,
 * the mailbox methods share the same protocol object and need it to be non-null. GetMailInfos must
 * run first, because it supplies the message numbers that Delete, RetrHeader and RetrMail send.
 * Folder, flag and search members of the interface have no POP3 equivalent and throw.
 */
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;

namespace IxneVexMail
{
    /// <summary>
    /// Holds one server connection at a time; Close sets m_protocol to null, and every mailbox
    /// command then fails in AssertNotDisconnected until Connect is called again.
    /// </summary>
    class Pop3Session : IMailServer
    {
        /// <summary>
        /// Mail client
        /// </summary>
        private readonly MailClient m_MailClient;

        /// <summary>
        /// Mail server instance
        /// </summary>
        private MailServer m_oMailServer;

        /// <summary>
        /// Socket protocol
        /// </summary>
        private SocketProtocol m_protocol;

        /// <summary>
        /// A temp string
        /// </summary>
        private string m_strTemp = "";

        /// <summary>
        /// Server greeting line
        /// </summary>
        private string m_strGreeting = "";

        /// <summary>
        /// Inbox name
        /// </summary>
        private readonly string m_strInboxFolderPath = "INBOX";

        public string InboxFolderPath
        {
            get { return this.m_strInboxFolderPath; }
        }

        private bool m_blnConnected = false;
        /// <summary>
        /// Set true only at the end of Connect, after login has finished, and false by Close; the
        /// setter is private.
        /// </summary>
        public bool Connected
        {
            get
            {                
                return this.m_blnConnected;
            }

            private set
            {
                this.m_blnConnected = value;
            }
        }

        public Pop3Session(MailClient oClient)
        {
            this.m_MailClient = oClient;
        }

        /// <summary>
        /// POP3 has no folders or capability listing, so this and the other IMAP-only members all
        /// throw MailServerException with an "-ERR" code.
        /// </summary>
        public void CheckCapability(Imap4Folder folder, byte[] buffer)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void CheckCapability(Imap4Folder folder, byte[] buffer, string path)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void CheckCapability(Imap4Folder folder, byte[] buffer, string path, System.DateTime expire)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void Close()
        {
            // The null check lets Close run on a session that never connected and lets QuitMail
            // and Connect call it again.
            if (m_protocol != null)
            {
                this.m_protocol.Close();
                this.m_protocol = null;
            }

            this.Connected = false;

        }

        public void Connect(MailServer server)
        {
            // Drops any earlier connection first, so calling Connect twice never leaves a second
            // socket open.
            this.Close();

            this.m_oMailServer = server;
            this.m_protocol = SocketProtocolFactory.Create(this.m_MailClient, server);
            // The connected event fires once the socket exists, before the greeting is read or any
            // login is tried.
            this.m_MailClient.FireConnectedEvent();
            
            if (!this.m_oMailServer.SSLConnection)
            {
                this.ConnectPhase1();
                this.ConnectPhase2();
            }
            else
            {                
                // Implicit TLS is used when it is forced, or when Auto is set and the port is not
                // 110; for example Auto on port 995 goes implicit, while Auto on 110 sends STLS.
                if (this.m_oMailServer.SSLType == SSLConnectType.ConnectSSL ||
                    (this.m_oMailServer.SSLType == SSLConnectType.ConnectSSLAuto &&
                    this.m_oMailServer.Port != 110))
                {
                    ConnectSSLImplicit();
                    ConnectPhase2();
                }
                else
                {
                    ConnectSTARTTLS();
                    ConnectPhase2();
                }
            }

            // Reached only if login completed without an exception; a failure leaves Connected
            // false.
            this.Connected = true;
        }

        private void StartTls()
        {
            // The client's SSL protocol settings are applied before the handshake so that
            // EnabledSslProtocols holds the chosen protocols.
            m_MailClient.ConfigSslProtocol();

            m_protocol.StartTLS(m_MailClient.NativeSSLMode, (int)m_MailClient.EnabledSslProtocols);
        }

        private void ConnectSSLImplicit()
        {
            // The handshake comes before the greeting read, so on an implicit TLS port the
            // greeting itself arrives encrypted.
            this.StartTls();
            this.ConnectPhase1();
        }

        private void ConnectSTARTTLS()
        {
            // The greeting is read in plain text before STLS; it is the one kept for APOP.
            this.m_strGreeting = this.m_protocol.ReadLine(true);
            this.m_protocol.WriteLine("STLS\r\n");
            // The STLS reply has to be consumed before the handshake, or its bytes would be read
            // as TLS data.
            this.WelcomeResponse();

            this.StartTls();
        }

        private void ConnectPhase1()
        {
            this.m_strGreeting = this.m_protocol.ReadLine(true);
        }

        private void ConnectPhase2()
        {
            // The AuthCRAM5 setting is mapped to APOP here; any value not listed, plain login
            // included, falls back to USER/PASS.
            switch (this.m_oMailServer.AuthType)
            {
                case ServerAuthType.AuthCRAM5:
                    this.POP3_Apop_Login();
                    break;
                case ServerAuthType.AuthNTLM:
                    this.POP3_NTLM_Login();
                    break;
                case ServerAuthType.AuthXOAUTH2:
                    this.POP3_XOAUTH2_Login();
                    break;
                default:
                    this.POP3_Plain_Login();
                    break;
            }

            // The authorized event fires only after the chosen login method returns without
            // throwing.
            this.m_MailClient.FireAuthorizedEvent();
        }

        private void POP3_Apop_Login()
        {
            string stamp = "";
            // The stamp is taken from the first '<' through the next '>', brackets included; for
            // "+OK ready <1896.69@host>" it is "<1896.69@host>". With no brackets it stays empty
            // and only the password is hashed.
            int start = this.m_strGreeting.IndexOf('<');
            int stop = start >= 0 ? this.m_strGreeting.IndexOf('>', start) : -1;
            if (stop > start)
            {
                stamp = this.m_strGreeting.Substring(start, stop - start + 1);
            }
            byte[] md = InternalCoding.MD5Helper.ComputeHash(Encoding.UTF8.GetBytes(stamp + this.m_oMailServer.Password));
            // BitConverter gives "AB-01-..." form; removing dashes and lowering yields the
            // 32-character lowercase hex digest APOP expects.
            m_strTemp = string.Format("APOP {0} {1}\r\n", m_oMailServer.User, System.BitConverter.ToString(md).Replace("-", "").ToLowerInvariant());

            m_protocol.WriteLine(m_strTemp);
            WelcomeResponse();
        }

        private void POP3_NTLM_Login()
        {
            this.m_strTemp = "AUTH NTLM\r\n";
            this.m_protocol.WriteLine(m_strTemp);
            // The reply to AUTH NTLM is read and discarded before the first NTLM message is sent.
            this.WelcomeResponse();                        

            NTLM ntlm = new NTLM();
            ntlm.Credentials("NTLM", this.m_oMailServer.User, this.m_oMailServer.Password);
            // Passing null asks the NTLM helper for the initial (negotiate) message, which is sent
            // base64-encoded on its own line.
            byte[] sour = ntlm.Authenticate(null);
            this.m_strTemp = string.Format("{0}\r\n", System.Convert.ToBase64String(sour));
            this.m_protocol.WriteLine(m_strTemp);

            string response = m_protocol.ReadLine(true);
            // The server's challenge line looks like "+ <base64>"; Substring(1) drops the '+' and
            // Trim removes the space and line ending before decoding.
            byte[] challenge = System.Convert.FromBase64String(response.Substring(1).Trim());

            // The same NTLM instance gets the decoded challenge, so its state from the first call
            // carries into the response message.
            sour = ntlm.Authenticate(challenge);
            this.m_strTemp = string.Format("{0}\r\n", System.Convert.ToBase64String(sour));
            this.m_protocol.WriteLine(m_strTemp);
            this.WelcomeResponse();
        }

        private void POP3_XOAUTH2_Login()
        {
            m_strTemp = string.Format("AUTH XOAUTH2\r\n");
            m_protocol.WriteLine(m_strTemp);
            // The continuation reply to AUTH XOAUTH2 is read and not examined.
            string strResponse = m_protocol.ReadLine(true);

            // Fields are separated by the 0x01 control character and end with two of them; the
            // Password property carries the bearer token here.
            string strAuth = string.Format("user={0}\x0001auth=Bearer {1}\x0001\x0001", m_oMailServer.User, m_oMailServer.Password);
            m_strTemp = string.Format("{0}\r\n", System.Convert.ToBase64String(Encoding.UTF8.GetBytes(strAuth)));
            m_protocol.WriteLine(m_strTemp);

            strResponse = m_protocol.ReadLineBlock(2048).ToString();
            // Only the first three characters are compared, case-insensitively, so "+OK" and "+ok
            // welcome" both count as success.
            if (string.Compare(strResponse, 0, "+OK", 0, "+OK".Length, true) != 0)
            {
                // A reply that starts with '+' but is not "+OK" is taken as a base64 error
                // payload, which is decoded to UTF-8 for the exception message.
                if (strResponse[0] == '+')
                {
                    byte[] dec = System.Convert.FromBase64String(strResponse.Substring(1).Trim());
                    throw new MailServerException("-ERR", System.Text.Encoding.UTF8.GetString(dec));
                }
                else
                {
                    throw new MailServerException("-ERR", strResponse);
                }
            }
        }        

        private void POP3_Plain_Login()
        {
            // Username and password go as two separate commands, each followed by reading one
            // reply line.
            m_strTemp = string.Format("USER {0}\r\n", m_oMailServer.User);
            m_protocol.WriteLine(m_strTemp);
            this.WelcomeResponse();

            m_strTemp = string.Format("PASS {0}\r\n", m_oMailServer.Password);
            m_protocol.WriteLine(m_strTemp);
            this.WelcomeResponse();
        }

        private void WelcomeResponse()
        {
            // Reads and discards one reply line; any test of "+OK" or "-ERR" is left to ReadLine
            // and its true argument.
            m_protocol.ReadLine(true);
        }

        public void Copy(MailInfo info, Imap4Folder destFolder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public Imap4Folder CreateFolderByPath(Imap4Folder parentFolder, string folderName)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void Delete(MailInfo info)
        {
            this.AssertNotDisconnected();

            this.m_strTemp = string.Format("DELE {0}\r\n", info.Index);
            m_protocol.WriteLine(m_strTemp);
            this.WelcomeResponse();
            // The flag is set only after the DELE reply has been read; under POP3 the message is
            // removed at QUIT, and RSET from ResetMail clears the mark.
            info.Deleted = true;
        }

        public void DeleteFolder(Imap4Folder folder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public bool ExistFolder(Imap4Folder folder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void Expunge()
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public Imap4Folder[] GetAllSubFolders()
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public CategoryCollection GetCategories(MailInfo info)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public Imap4Folder[] GetFolders()
        {
            Imap4Folder inboxfolder;
            this.AssertNotDisconnected();

            // Always returns a one-element array with the inbox marked HasChild, whatever the
            // server holds.
            Imap4Folder[] folders = new Imap4Folder[1];

            inboxfolder = new Imap4Folder(m_strInboxFolderPath);
            inboxfolder.HasChild = true;
            folders[0] = inboxfolder;

            return folders;
        }

        private static bool IsEndMailMark(ByteBlock block)
        {
            // A block whose first byte is '.' counts as the terminator only if it is exactly
            // ".\r\n" (3 bytes) or ".\n" (2 bytes); a dot-stuffed line such as "..x\r\n" is data.
            if (block[0] != '.')
            {
                return false;
            }

            if (block.Length == 3)
            {
                if (block[1] == '\r' && block[2] == '\n')
                    return true;
            }
            else if (block.Length == 2)
            {
                if (block[1] == '\n')
                    return true;
            }

            return false;
        }

        public byte[] RetrHeader(MailInfo info)
        {
            AssertNotDisconnected();

            // TOP n 0 asks for the headers of message n with no body lines.
            m_strTemp = string.Format("TOP {0} 0\r\n", info.Index);
            m_protocol.WriteLine(m_strTemp);
            // The status line of the TOP reply is consumed so that it is not copied into the
            // header bytes.
            m_protocol.ReadLine(true);

            using (MemoryStream ms = new MemoryStream())
            {
                // Keeps fetching batches of up to 8192 until the terminator appears; the method
                // returns only from inside the loop.
                while (true)
                {
                    ByteBlock[] blocks = m_protocol.GetLine(8192);
                    int i = 0;
                    ByteBlock line = null;

                    for (; i < blocks.Length; i++)
                    {
                        line = blocks[i];

                        if (IsEndMailMark(line))
                            return ms.ToArray();

                        // Lines are copied raw with their line endings; unlike RetrMail, leading
                        // dots are not removed.
                        ms.Write(line.Buffer(), 0, line.Length);
                    }
                }
            }
        }

        public Mail RetrMail(MailInfo info)
        {
            int len = 0;
                      
            this.AssertNotDisconnected();

            // Fires once before any data with 0 received and the size from LIST as the total.
            m_MailClient.FireGetMailEvent(info, len, info.Size);

            this.m_strTemp = string.Format("RETR {0}\r\n", info.Index);
            this.m_protocol.WriteLine(m_strTemp);
            this.WelcomeResponse();

            using (MemoryStream ms = new MemoryStream())
            {
                bool end = false;
                while (!end)
                {
                    ByteBlock[] blocks = m_protocol.GetLine(8192);

                    int i = 0;
                    ByteBlock line = null;

                    for (; i < blocks.Length; i++)
                    {
                        line = blocks[i];

                        if (IsEndMailMark(line))
                        {
                            end = true;
                            break;
                        }

                        int offset = 0;
                        int dataLen = line.Length;
                        // Removes POP3 dot-stuffing: a line "..hello\r\n" (9 bytes) is written as
                        // ".hello\r\n" (8 bytes), and len grows by 8.
                        if (line[0] == '.')
                        {
                            offset = 1;
                            dataLen--;
                        }

                        len += dataLen;
                        ms.Write(line.Buffer(), offset, dataLen);
                    }

                    // Progress is reported once per batch of lines, not per line, so len jumps by
                    // each batch's decoded size.
                    m_MailClient.FireGetMailEvent(info, len, info.Size);
                }

                byte[] data = ms.ToArray();
                ms.Close();
                Mail oMail = m_MailClient.GenerateNewMail(data);
                // Size is replaced by the decoded byte count, so after RETR it can differ from the
                // value LIST reported.
                info.Size = data.Length;
                return oMail;
            }
        }

        public int StatMail()
        {
            this.AssertNotDisconnected();

            this.m_strTemp = "STAT\r\n";
            this.m_protocol.WriteLine(m_strTemp);
            string line = this.m_protocol.ReadLine(true);
            // For "+OK 2 320" the text after the first space is "2 320", and the part before its
            // next space gives 2 messages.
            int index = line.IndexOf(' ');
            if (index == -1)
            {
                // A reply without a space, such as a bare "-ERR", is rethrown with the raw line.
                throw new MailServerException("-ERR", line);
            }
            string strValues = line.Substring(index + 1).Trim();
            index = strValues.IndexOf(' ');
            if (index == -1)
            {
                // If the reply has a count but no size after it, that is rejected too.
                throw new MailServerException("-ERR", line);
            }
            return int.Parse(strValues.Substring(0, index).Trim());
        }

        public MailInfo[] GetMailInfos(GetMailInfosParamType param)
        {
            this.AssertNotDisconnected();

            List<MailInfo> mailInfos = new List<MailInfo>();

            bool end = false;

            m_strTemp = "LIST\r\n";
            m_protocol.WriteLine(m_strTemp);
            this.WelcomeResponse();

            // ReadLines returns one batch of line blocks; the loop asks for the next batch
            // whenever index passes its end.
            var reader = this.m_protocol.ReadLines(8192);
            int index = 0;

            ByteBlock line = null;
            int indexOfDot = -1;

            while (!end)
            {
                if (index >= reader.Length)
                {
                    reader = m_protocol.ReadLines(8192);
                    index = 0;
                    continue;
                }
                    
                line = reader[index];
                m_MailClient.FireReceiveLineEvent(line.Data);

                // Any line starting with '.' ends the listing, since LIST lines start with a
                // digit.
                if (line[0] == '.')
                {
                    end = true;
                    continue;
                }

                indexOfDot = line.IndexOf(32);
                if (indexOfDot == -1)
                {
                    throw new MailServerException("-ERR", line.ToString());
                }

                MailInfo info = new MailInfo();
                // Index is the message number sent by the server before the first space, and
                // later DELE, RETR and TOP commands use it.
                info.Index = int.Parse(line.ToString().Substring(0, indexOfDot).Trim());
                // The text after the first space is the size in octets; for "3 1205\r\n" Index is
                // 3 and Size is 1205.
                info.Size = int.Parse(line.ToString(1 + indexOfDot).ToString().Trim());
                mailInfos.Add(info);

                index++;
            }            

            // An empty mailbox returns at once, with no UIDL command sent.
            if (mailInfos.Count == 0)
            {
                return mailInfos.ToArray();
            }

            // Use UIDL to get the unique ID of each mail

            m_strTemp = "UIDL\r\n";
            m_protocol.WriteLine(m_strTemp);
            this.WelcomeResponse();
            
            end = false;

            reader = this.m_protocol.ReadLines(8192);
            index = 0;

            int k = 0;

            while (!end)
            {
                if (index >= reader.Length)
                {
                    reader = m_protocol.ReadLines(8192);
                    index = 0;
                    continue;
                }

                ByteBlock blk = reader[index];
                m_MailClient.FireReceiveLineEvent(blk.Data);

                // UIDL lines are matched to LIST entries by position, not by message number, and
                // reading stops at the '.' line or once every entry has an ID.
                if (blk[0] == '.' || k == mailInfos.Count)
                {
                    end = true;
                    continue;
                }

                indexOfDot = blk.IndexOf(32);
                if (indexOfDot == -1)
                {
                    throw new MailServerException("-ERR", blk.ToString());
                }

                // For "1 whqtswO00WBw418f9t5JxYwZ" the UIDL becomes the text after the first
                // space, "whqtswO00WBw418f9t5JxYwZ".
                string strResponse = blk.ToString(indexOfDot + 1).ToString().Trim();
                mailInfos[k].UIDL = strResponse;
                k++;
                index++;
            }

            return mailInfos.ToArray();            
        }

        public void Idle()
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void SetSeenFlag(MailInfo info, bool seen)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void NoopMail()
        {
            this.AssertNotDisconnected();
            this.m_strTemp = "NOOP\r\n";
            this.m_protocol.WriteLine(m_strTemp);
            this.WelcomeResponse();
        }

        public void QuitMail()
        {
            this.AssertNotDisconnected();

            this.m_strTemp = "QUIT\r\n";
            this.m_protocol.WriteLine(m_strTemp);
            // The QUIT reply is read before the quit event and Close, so the server has already
            // ended the session when m_protocol is cleared.
            this.WelcomeResponse();
            this.m_MailClient.FireQuitEvent();
            this.Close();
        }

        public void Rename(Imap4Folder folder, string newName)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void ResetMail()
        {
            this.AssertNotDisconnected();

            m_strTemp = string.Format("RSET\r\n");
            m_protocol.WriteLine(m_strTemp);
            this.WelcomeResponse();
        }

        public void SelectFolder(Imap4Folder folder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void SetCategories(MailInfo info, CategoryCollection categories)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void SetFlags(MailInfo info, string flag)
        {
            // Unlike the other unsupported members, this and GetFlags throw a plain
            // System.Exception, so a handler catching only MailServerException does not catch
            // them.
            throw new System.Exception("POP3 protocol doesn't support this method!");
        }

        public string GetFlags(MailInfo info)
        {
            throw new System.Exception("POP3 protocol doesn't support this method!");
        }

        public void SetFlagsRead(MailInfo info)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void SetFlagsUnread(MailInfo info)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support this method!");
        }

        private void AssertNotDisconnected()
        {
            // Fails with SocketError.NotConnected when no protocol object exists, before anything
            // is written.
            if (m_protocol == null)
                throw new SocketException((int)SocketError.NotConnected);
        }

        public void Undelete(MailInfo info, string destFolder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void UndeleteToInboxFolder(Imap4Folder folder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void Subscribe(Imap4Folder folder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void UndeleteAndMoveTo(MailInfo info, Imap4Folder toFolder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }


        public string SubmitCommand(string command)
        {
            this.AssertNotDisconnected();

            // Trims the command and adds CRLF, then returns one reply line only; for multi-line
            // replies such as LIST, reading the remaining lines is up to the caller.
            this.m_strTemp = string.Format("{0}\r\n", command.Trim());
            this.m_protocol.WriteLine(m_strTemp);
            return this.m_protocol.ReadLine(true);
        }

        public string Status(Imap4Folder folder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public MailInfo[] SearchMail(string query)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }
        
        public MailInfo[] GetMailInfosEx(GetMailInfosParamType param)
        {
            // Runs LIST and UIDL first, then sends one TOP per message, so the number of round
            // trips grows with the mailbox size.
            MailInfo[] mails = this.GetMailInfos(param);

            for (int i = 0; i < mails.Length; i++)
            {
                MailInfo info = mails[i];
                byte[] buffer = this.RetrHeader(info);
                // Header bytes are decoded as UTF-8 into Envelope, whatever charset the headers
                // declare.
                info.Envelope = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            }

            return mails;
        }

        public bool DataReady(int timeout)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void Logout()
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public bool Selected()
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public bool DataAvailable(int timeout)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }
    }
}
