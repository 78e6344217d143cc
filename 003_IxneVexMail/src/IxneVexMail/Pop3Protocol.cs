using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;

#if __MonoCS__
using Mono.Security.Protocol.Tls;
#else
using System.Net.Security;
using System.Security.Authentication;
#endif

using System.Security.Cryptography.X509Certificates;

namespace IxneVexMail
{
    // POP3 protocol: RFC 1939
    internal partial class Pop3Protocol : IMailProtocolHandler
    {
        public IxneVexMail.MailInfo[] GetMailInfos(GetMailInfosParamType param)
        {
            EnsureConnected();

            List<IxneVexMail.MailInfo> oList = new List<IxneVexMail.MailInfo>();

            bool bEnd = false;

            // LIST
            this.command = "LIST\r\n";
            this.connection.Write(this.command);
            this.connection.ReadLine(true);

            ByteString[] lines;

            while (!bEnd)
            {
                lines = this.connection.ReadMultiLines(8192);

                for (int i = 0; i < lines.Length; i++)
                {
                    ByteString line = lines[i];
                    this.client.LogServerBytes(line.Bytes);

                    if (line[0] == '.')
                    {
                        bEnd = true;
                        break;
                    }

                    int index = line.IndexOf(32);

                    if (index == -1)
                        throw new MailServerException("-ERR", line.ToString());

                    MailInfo oMailInfo = new MailInfo();
                    oMailInfo.Index = int.Parse(line.Substring(0, index).ToString().Trim());
                    oMailInfo.Size = int.Parse(line.Substring(index + 1).ToString().Trim());
                    oList.Add(oMailInfo);
                }
            }

            if (oList.Count > 0)
            {
                this.command = "UIDL\r\n";
                this.connection.Write(this.command);
                this.connection.ReadLine(true);

                bEnd = false;
                int j = 0;
                while (!bEnd)
                {
                    lines = this.connection.ReadMultiLines(8192);

                    for (int m = 0; m < lines.Length; m++)
                    {
                        ByteString line = lines[m];
                        this.client.LogServerBytes(line.Bytes);

                        if (line[0] == '.' || j == oList.Count)
                        {
                            bEnd = true;
                            break;
                        }

                        int index = line.IndexOf(32);

                        if (index == -1)
                            throw new MailServerException("-ERR", line.ToString());

                        oList[j].UIDL = line.Substring(index + 1).ToString().Trim();
                        j++;
                    }
                }
            }

            return oList.ToArray();
        }

        public void DeleteMail()
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void MarkAsRead(IxneVexMail.MailInfo info, bool flag)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void Move(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder folder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void Noop()
        {
            EnsureConnected();

            this.command = "NOOP\r\n";
            this.connection.Write(this.command);
            this.connection.ReadLine(true);
        }

        public void Quit()
        {
            EnsureConnected();

            this.command = "QUIT\r\n";
            this.connection.Write(this.command);
            this.connection.ReadLine(true);

            this.client.RaiseQuit();
            Close();
        }

        public void RenameFolder(IxneVexMail.Imap4Folder folder, string name)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void Reset()
        {
            EnsureConnected();

            this.command = "RSET\r\n";
            this.connection.Write(this.command);
            this.connection.ReadLine(true);
        }

        public void SelectFolder(IxneVexMail.Imap4Folder folder)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void SetMailCategories(IxneVexMail.MailInfo info, IxneVexMail.CategoryCollection categories)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void SetMailFlags(IxneVexMail.MailInfo info, string flags)
        {
            throw new Exception("POP3 protocol doesn't support this method!");
        }

        public string GetMailFlags(IxneVexMail.MailInfo info)
        {
            throw new Exception("POP3 protocol doesn't support this method!");
        }

        public void ClearMailFlags(IxneVexMail.MailInfo info)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void Undelete(IxneVexMail.MailInfo info)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support this method!");
        }

        private void EnsureConnected()
        {
            if (this.connection == null)
                throw new SocketException((int)SocketError.NotConnected);
        }

        public void ChangeMailFlags(IxneVexMail.MailInfo info, string labels)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void CreateFolder(Imap4Folder info)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public void DeleteFolder(Imap4Folder info)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public MailInfo[] SearchMail(string folders)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public string SendCommand(string command)
        {
            EnsureConnected();

            this.command = string.Format("{0}\r\n", command.Trim());
            this.connection.Write(this.command);
            return this.connection.ReadLine(true);
        }

        public string GetFolderStatus(Imap4Folder info)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }

        public MailInfo[] GetMailInfosEx(GetMailInfosParamType param)
        {
            MailInfo[] infos = GetMailInfos(param);
            for (int i = 0; i < infos.Length; i++)
            {
                MailInfo info = infos[i];
                byte[] header = GetMailHeader(info);
                info.Envelope = System.Text.Encoding.UTF8.GetString(header, 0, header.Length);
            }

            return infos;
        }

        public bool WaitNewMail(int count)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }
        public void BreakIdle()
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }
        public bool CheckGmailIdle()
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }
        public bool IsIdle(int flag)
        {
            throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
        }
    }
}
