using System;
using System.IO;
using System.Threading.Tasks;
using IxneVexMail;

namespace IxneVexMail;

internal partial class Pop3Protocol : IMailProtocolHandler
{
    public async Task<Mail> GetMailAsync(MailInfo mailInfo)
    {
        zempjqic();
        int received = 0;
        zkipdccl.zqajbycm(mailInfo, received, mailInfo.Size);
        zkipdcco = string.Format("RETR {0}\r\n", mailInfo.Index);
        await zkipdccn.WriteAsync(zkipdcco);
        await zkipdccn.ReadLineAsync(true);

        using (MemoryStream stream = new MemoryStream())
        {
            bool finished = false;
            while (!finished)
            {
                ByteString[] lines = await zkipdccn.ReadLinesAsync(8192);
                foreach (ByteString line in lines)
                {
                    // Reading stops at the first line zempjqib accepts, and any lines after it in
                    // the same batch are discarded.
                    if (zempjqib(line))
                    {
                        finished = true;
                        break;
                    }

                    int offset = 0;
                    int count = line.Length;
                    // POP3 dot-stuffing: a line that starts with '.' (byte 46) has one dot added
                    // by the server, so it is dropped here. Example: "..x" is stored as ".x".
                    if (line[0] == 46)
                    {
                        offset++;
                        count--;
                    }
                    received += count;
                    stream.Write(line.GetBuffer(), offset, count);
                }
                zkipdccl.zqajbycm(mailInfo, received, mailInfo.Size);
            }

            byte[] data = stream.ToArray();
            stream.Close();
            Mail mail = zkipdccl.zqajbydd(data);
            // Size is replaced by the byte count actually stored, after dots are removed. Progress
            // above was measured against the size known before the download.
            mailInfo.Size = data.Length;
            return mail;
        }
    }

    public async Task<byte[]> GetMailHeaderAsync(MailInfo mailInfo)
    {
        zempjqic();
        zkipdcco = string.Format("TOP {0} 0\r\n", mailInfo.Index);
        await zkipdccn.WriteAsync(zkipdcco);
        await zkipdccn.ReadLineAsync(true);

        using (MemoryStream stream = new MemoryStream())
        {
            bool finished = false;
            while (!finished)
            {
                ByteString[] lines = await zkipdccn.ReadLinesAsync(8192);
                foreach (ByteString line in lines)
                {
                    if (zempjqib(line))
                    {
                        finished = true;
                        break;
                    }
                    stream.Write(line.GetBuffer(), 0, line.Length);
                }
            }
            return stream.ToArray();
        }
    }

    public async Task<int> GetMailCountAsync()
    {
        zempjqic();
        zkipdcco = "STAT\r\n";
        await zkipdccn.WriteAsync(zkipdcco);
        string response = await zkipdccn.ReadLineAsync(true);

        int index = response.IndexOf(' ');
        if (index == -1)
        {
            throw new MailServerException("-ERR", response);
        }

        // A STAT reply such as "+OK 3 1200" gives "3 1200" here, and the method returns 3. A reply
        // with no second space is rejected.
        string rest = response.Substring(index + 1).Trim();
        index = rest.IndexOf(' ');
        if (index == -1)
        {
            throw new MailServerException("-ERR", response);
        }

        return int.Parse(rest.Substring(0, index).Trim());
    }

    public async Task DeleteAsync(MailInfo mailInfo)
    {
        zempjqic();
        zkipdcco = string.Format("DELE {0}\r\n", mailInfo.Index);
        await zkipdccn.WriteAsync(zkipdcco);
        await zkipdccn.ReadLineAsync(true);
        // The flag is set only after the server's reply has been read.
        mailInfo.Deleted = true;
    }

    public async Task UndeleteAsync(MailInfo mailInfo)
    {
        // Being async, the method reports the exception through the returned Task.
        await Task.Delay(0);
        throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support this method!");
    }

    public async Task zumcbsbl(MailInfo[] mailInfos)
    {
        await Task.Delay(0);
        throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    public async Task ClearMailFlagsAsync(MailInfo mailInfo)
    {
        await Task.Delay(0);
        throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }
}
