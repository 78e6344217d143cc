/*
 * Implements the mail protocol client interface over POP3. Login gets a connection from
 * ConnectionFactory, picks implicit SSL, STLS or a plain greeting, then authenticates with one of
 * four methods. The message operations then each send one command (STAT, TOP, RETR or DELE) on the
 * shared m_protocol and read its reply. The greeting stored while connecting feeds APOP, and
 * m_bLoggedIn becomes true only once the whole connect and login sequence returns. Folder, copy,
 * move and similar operations throw MailServerException, and the mailbox is exposed as a single
 * INBOX folder.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Net.Security;
using Microsoft.Win32;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace IxneVexMail
{
    internal partial class POP3Client : IMailProtocolClient
    {
        private readonly MailClient m_parentMailClient;
        private MailServer m_server;
        private readonly string m_strInbox = "INBOX";
        public string InboxName => m_strInbox;
        /// <summary>
        /// Holds the most recent command text sent to the server; each command method overwrites it
        /// before writing.
        /// </summary>
        private string m_strCommand = "";
        private POP3Protocol m_protocol;
        /// <summary>
        /// Filled by ReadGreeting during connect and read later by LoginByAPOP, so it must be set
        /// before DoLogin runs.
        /// </summary>
        private string m_strGreeting = "";

        private bool m_bLoggedIn = false;
        public bool LoggedIn => m_bLoggedIn;

        public POP3Client(MailClient parentMailClient)
        {
            m_parentMailClient = parentMailClient;
        }

        /// <summary>
        /// This Copy overload and the two after it, plus Move, RenameFolder, DeleteFolder, Expunge,
        /// Noop, Categorize and GetFolders, all throw the same MailServerException instead of
        /// sending anything.
        /// </summary>
        public void Copy(Imap4Folder destFolder, byte[] uid)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void Copy(Imap4Folder destFolder, byte[] uid, string flags)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void Copy(Imap4Folder destFolder, byte[] uid, string flags, DateTime date)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void Logout()
        {
            // With no open connection there is nothing to send or close, and only the flag is
            // reset below.
            if (m_protocol != null)
            {
                try
                {
                    // QUIT moves the server into the update state, so pending deletions are applied.
                    if (m_bLoggedIn)
                    {
                        m_protocol.WriteLine("QUIT\r\n");
                        m_protocol.ReadLine(true);
                    }
                }
                finally
                {
                    // Runs even if QUIT or its reply throws, so a failed logout still releases the
                    // connection and leaves the client logged out.
                    m_protocol.Close();
                    m_protocol = null;
                    m_bLoggedIn = false;
                }
            }

            // Covers the case where m_protocol was already null, so the flag is false on every
            // return.
            m_bLoggedIn = false;
        }

        public void Login(MailServer oServer)
        {
            // Closes any earlier session first, so calling Login twice does not leak the previous
            // connection.
            this.Logout();

            m_parentMailClient.CheckLicense();
            m_server = oServer;
            m_protocol = ConnectionFactory.Create(m_parentMailClient, oServer);
            DoConnect();
            // Reached only if DoConnect returns without throwing. After a failure m_protocol stays
            // open but the flag stays false, so the next Logout closes it without sending QUIT.
            m_bLoggedIn = true;
        }

        private void DoConnect()
        {
            if (m_server.SSLConnection)
            {
                if (m_server.SSLType == SSLConnectType.ConnectSSL)
                {
                    DoAuthSSL();
                }
                else if (m_server.SSLType != SSLConnectType.ConnectSSLAuto ||
                    m_server.Port == 110)
                {
                    DoStartTLSConnect();
                }
                else
                {
                    DoAuthSSL();
                }
            }
            else
            {
                DoPlainConnect();
            }

            DoLogin();
        }

        private void SSL_Init()
        {
            m_parentMailClient.CheckDoLicense();
            m_protocol.SetupSSL(m_parentMailClient.NativeSSLMode, (int)m_parentMailClient.EnabledSslProtocols);
        }

        private void DoStartTLSConnect()
        {
            // The greeting is read in plain text before STLS is sent and is not read again after
            // the upgrade, so m_strGreeting keeps this pre-TLS line for APOP.
            ReadGreeting();

            m_protocol.WriteLine("STLS\r\n");
            m_protocol.ReadLine(true);
            // SSL is set up only after the server's reply to STLS has been read, so both sides
            // switch at the same point in the stream.
            SSL_Init();
        }

        private void DoAuthSSL()
        {
            // Implicit SSL wraps the connection before any bytes are read, so the greeting itself
            // arrives encrypted.
            SSL_Init();

            DoPlainConnect();
        }

        private void DoPlainConnect()
        {
            ReadGreeting();
        }

        private void DoLogin()
        {
            switch (m_server.AuthType)
            {
                case ServerAuthType.AuthCRAM5:
                    LoginByAPOP();
                    break;
                case ServerAuthType.AuthNTLM:
                    LoginByNTLM();
                    break;
                case ServerAuthType.AuthXOAUTH2:
                    LoginByXOAUTH2();
                    break;
                default:
                    LoginByUser();
                    break;
            }

            m_parentMailClient.CheckCanceled();
        }

        private void LoginByAPOP()
        {
            string strTimestamp = "";
            // The timestamp is the first '<' through the next '>', brackets included. For a
            // greeting "+OK ready <abc@host>" it is "<abc@host>". If either bracket is missing it
            // stays empty and only the password is hashed.
            int nStart = m_strGreeting.IndexOf('<');
            int nEnd = nStart == -1 ? -1 : m_strGreeting.IndexOf('>', nStart);
            if (nEnd != -1)
            {
                strTimestamp = m_strGreeting.Substring(nStart, nEnd - nStart + 1);
            }

            byte[] bPass = CryptoHelper.HashBytes(Encoding.UTF8.GetBytes(strTimestamp + m_server.Password));
            m_strCommand = string.Format("APOP {0} {1}\r\n", m_server.User,
                HexHelper.ToHexString(bPass, 0, bPass.Length, true));
            m_protocol.WriteLine(m_strCommand);
            m_protocol.ReadLine(true);
        }

        private void LoginByNTLM()
        {
            byte[] array = null;
            m_strCommand = "AUTH NTLM\r\n";
            m_protocol.WriteLine(m_strCommand);
            m_protocol.ReadLine(true);

            NTLM nTLM = new NTLM();
            nTLM.CreateInstance("NTLM", m_server.User, m_server.Password);
            // Passing null produces the first (negotiate) message; the server's challenge is fed
            // back in below to build the final one.
            array = nTLM.CreateMessage(null);
            m_strCommand = string.Format("{0}\r\n", Convert.ToBase64String(array));
            m_protocol.WriteLine(m_strCommand);
            // The challenge line has the form "+ <base64>". Substring(1) drops the '+' and Trim
            // drops the space and line ending before decoding.
            byte[] vType2Message = Convert.FromBase64String(m_protocol.ReadLine(true).Substring(1).Trim());
            array = nTLM.CreateMessage(vType2Message);

            m_strCommand = string.Format("{0}\r\n", Convert.ToBase64String(array));
            m_protocol.WriteLine(m_strCommand);
            m_protocol.ReadLine(true);
        }

        private void LoginByXOAUTH2()
        {
            m_strCommand = string.Format("AUTH XOAUTH2\r\n");
            m_protocol.WriteLine(m_strCommand);
            m_protocol.ReadLine(true);

            string bearer = string.Format("user={0}\u0001auth=Bearer {1}\u0001\u0001",
                m_server.User, m_server.Password);
            m_strCommand = string.Format("{0}\r\n",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(bearer)));
            m_protocol.WriteLine(m_strCommand);

            // The raw response is read here so its first characters can be inspected instead of
            // being handled as an ordinary reply line.
            string text = m_protocol.ReadResponse(2048).ToString();
            // A case-insensitive match on the first three characters means "+OK", "+ok" or "+Ok"
            // all count as success.
            if (String.Compare(text, 0, "+OK", 0, "+OK".Length, true) == 0)
            {
                return;
            }

            // A '+' without "OK" is a continuation carrying base64 error details. These are
            // decoded and become the exception message.
            if (text[0] == '+')
            {
                byte[] bError = Convert.FromBase64String(text.Substring(1).Trim());
                throw new MailServerException("-ERR", Encoding.UTF8.GetString(bError, 0, bError.Length));
            }

            throw new MailServerException("-ERR", text);
        }

        private void LoginByUser()
        {
            m_strCommand = string.Format("USER {0}\r\n", m_server.User);
            m_protocol.WriteLine(m_strCommand);
            m_protocol.ReadLine(true);

            // USER must be answered before PASS is sent; the server pairs the two commands in
            // order.
            m_strCommand = string.Format("PASS {0}\r\n", m_server.Password);
            m_protocol.WriteLine(m_strCommand);
            m_protocol.ReadLine(true);
        }

        private void ReadGreeting()
        {
            // A null reply is stored as an empty string, so the IndexOf calls in LoginByAPOP never
            // see null.
            m_strGreeting = m_protocol.ReadLine(true) ?? "";
        }

        public void Move(MailInfo mailInfo, Imap4Folder destFolder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public Imap4Folder RenameFolder(Imap4Folder folder, string newName)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void Delete(MailInfo mailInfo)
        {
            CheckLogin();

            // Uses the server's message number from mailInfo.Index. Deleted is set only after the
            // reply has been read.
            m_strCommand = string.Format("DELE {0}\r\n", mailInfo.Index);
            m_protocol.WriteLine(m_strCommand);
            m_protocol.ReadLine(true);
            mailInfo.Deleted = true;
        }

        public void DeleteFolder(Imap4Folder folder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public bool Expunge(Imap4Folder folder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void Noop()
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public CategoryCollection Categorize(MailInfo mailInfo)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public Imap4Folder[] GetFolders()
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public Imap4Folder[] GetInboxFolder()
        {
            CheckLogin();

            // POP3 exposes one mailbox, so a single folder flagged as the inbox is built locally
            // rather than fetched from the server.
            Imap4Folder imap4Folder = new Imap4Folder("INBOX");
            imap4Folder.InboxFolder = true;
            return new Imap4Folder[1]
            {
                imap4Folder
            };
        }

        /// <summary>
        /// Matches only a segment that is exactly the terminating dot line: byte 46 '.' followed by
        /// CR LF (3 bytes), or by a bare LF (2 bytes). A longer line starting with '.' does not
        /// match.
        /// </summary>
        private static bool MaybeEndOfMessage(ByteDataSegment buffer)
        {
            if (buffer[0] != 46)
            {
                return false;
            }

            if (buffer.Length == 3 && buffer[1] == 13 && buffer[2] == 10)
            {
                return true;
            }

            if (buffer.Length == 2 && buffer[1] == 10)
            {
                return true;
            }

            return false;
        }

        public byte[] GetTopLinesContent(MailInfo mailInfo)
        {
            CheckLogin();

            // TOP with a line count of 0 asks for the headers and no body lines.
            m_strCommand = string.Format("TOP {0} 0\r\n", mailInfo.Index);
            m_protocol.WriteLine(m_strCommand);
            m_protocol.ReadLine(true);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                bool flag = false;
                while (!flag)
                {
                    ByteDataSegment[] blocks = m_protocol.ReadBlock(8192);
                    for (int i = 0; i < blocks.Length; i++)
                    {
                        ByteDataSegment byteDataSegment = blocks[i];
                        if (MaybeEndOfMessage(byteDataSegment))
                        {
                            flag = true;
                            break;
                        }

                        // Segments are written as received, line endings and any leading dot
                        // included; unlike GetMail, no dot is removed here.
                        memoryStream.Write(byteDataSegment.GetData(), 0, byteDataSegment.Length);
                    }
                }

                return memoryStream.ToArray();
            }
        }

        public Mail GetMail(MailInfo oMailInfo)
        {
            CheckLogin();

            m_strCommand = string.Format("RETR {0}\r\n", oMailInfo.Index);
            m_protocol.WriteLine(m_strCommand);
            m_protocol.ReadLine(true);

            int num = 0;
            // Reports progress once with 0 bytes before any data, then again after each batch read
            // below.
            m_parentMailClient.CheckDownloadingEvent(oMailInfo, num, oMailInfo.Size);

            using (MemoryStream memoryStream = new MemoryStream())
            {
                bool flag = false;
                while (!flag)
                {
                    ByteDataSegment[] blocks = m_protocol.ReadBlock(8192);
                    for (int i = 0; i < blocks.Length; i++)
                    {
                        ByteDataSegment byteDataSegment = blocks[i];
                        if (MaybeEndOfMessage(byteDataSegment))
                        {
                            flag = true;
                            break;
                        }

                        int k = 0;
                        int j = byteDataSegment.Length;
                        // Undoes dot-stuffing: a leading '.' is skipped. For "..foo\r\n" (7
                        // bytes), k=1 and j=6, so ".foo\r\n" is written and 6 is added to num.
                        if (byteDataSegment[0] == 46)
                        {
                            k++;
                            j--;
                        }

                        num += j;
                        memoryStream.Write(byteDataSegment.GetData(), k, j);
                    }

                    // num counts only the bytes written, so stuffed dots removed above are
                    // excluded from the progress figure.
                    m_parentMailClient.CheckDownloadingEvent(oMailInfo, num, oMailInfo.Size);
                }

                byte[] bContent = memoryStream.ToArray();
                memoryStream.Close();

                Mail result = m_parentMailClient.GetMailFromBytes(bContent);
                // Size is replaced with the actual downloaded length after parsing, so it may
                // differ from the size known before the download.
                oMailInfo.Size = bContent.Length;
                return result;
            }
        }

        public int GetMailCount()
        {
            CheckLogin();

            m_strCommand = "STAT\r\n";
            m_protocol.WriteLine(m_strCommand);
            string text = m_protocol.ReadLine(true);
            int num = text.IndexOf(' ');
            if (num == -1)
            {
                throw new MailServerException("-ERR", text);
            }

            // For a reply "+OK 3 1200", the text after the first space is "3 1200", and the part
            // before its next space, "3", is the count.
            string text2 = text.Substring(num + 1).Trim();
            num = text2.IndexOf(' ');
            // A reply with only one field, such as "+OK 3", has no second space and is rejected
            // with the full reply as the message.
            if (num == -1)
            {
                throw new MailServerException("-ERR", text);
            }

            return int.Parse(text2.Substring(0, num).Trim());
        }
    }
}
