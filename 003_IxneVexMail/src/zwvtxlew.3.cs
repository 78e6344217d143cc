using System;
using System.IO;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwvtxlew : zwvtxldz
{
    public virtual async Task<Mail> zmqfqccw(MailInfo mailInfo)
    {
        zempjqic();
        int received = 0;
        zkipdccl.zytyldtz(mailInfo, received, mailInfo.Size);
        zkipdcco = string.Format("RETR {0}\r\n", mailInfo.Index);
        await zkipdccn.zsmepmeq(zkipdcco);
        await zkipdccn.zsmepmes(true);

        using (MemoryStream stream = new MemoryStream())
        {
            bool finished = false;
            while (!finished)
            {
                zwvtxlci[] lines = await zkipdccn.zsmepmey(8192);
                foreach (zwvtxlci line in lines)
                {
                    // Reading stops at the first line zempjqib accepts, and any lines after it in
                    // the same batch are discarded.
                    if (zempjqib(line))
                    {
                        finished = true;
                        break;
                    }

                    int offset = 0;
                    int count = line.zweukbix;
                    // POP3 dot-stuffing: a line that starts with '.' (byte 46) has one dot added
                    // by the server, so it is dropped here. Example: "..x" is stored as ".x".
                    if (line[0] == 46)
                    {
                        offset++;
                        count--;
                    }
                    received += count;
                    stream.Write(line.zlhakrya(), offset, count);
                }
                zkipdccl.zytyldtz(mailInfo, received, mailInfo.Size);
            }

            byte[] data = stream.ToArray();
            stream.Close();
            Mail mail = zkipdccl.zytylduq(data);
            // Size is replaced by the byte count actually stored, after dots are removed. Progress
            // above was measured against the size known before the download.
            mailInfo.Size = data.Length;
            return mail;
        }
    }

    public virtual async Task<byte[]> zewicalj(MailInfo mailInfo)
    {
        zempjqic();
        zkipdcco = string.Format("TOP {0}\r\n", mailInfo.Index);
        await zkipdccn.zsmepmeq(zkipdcco);
        await zkipdccn.zsmepmes(true);

        using (MemoryStream stream = new MemoryStream())
        {
            bool finished = false;
            while (!finished)
            {
                zwvtxlci[] lines = await zkipdccn.zsmepmey(8192);
                foreach (zwvtxlci line in lines)
                {
                    if (zempjqib(line))
                    {
                        finished = true;
                        break;
                    }
                    stream.Write(line.zlhakrya(), 0, line.zweukbix);
                }
            }
            return stream.ToArray();
        }
    }

    public override async Task<int> zpsvyqzg()
    {
        zempjqic();
        zkipdcco = "STAT\r\n";
        await zkipdccn.zsmepmeq(zkipdcco);
        string response = await zkipdccn.zsmepmes(true);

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

    public override async Task zqfyvelf(MailInfo mailInfo)
    {
        zempjqic();
        zkipdcco = string.Format("DELE {0}\r\n", mailInfo.Index);
        await zkipdccn.zsmepmeq(zkipdcco);
        await zkipdccn.zsmepmes(true);
        // The flag is set only after the server's reply has been read.
        mailInfo.Deleted = true;
    }

    public override async Task zdmbyszr(MailInfo mailInfo)
    {
        // Being async, the method reports the exception through the returned Task.
        await Task.Delay(0);
        throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support this method!");
    }

    public override async Task zumcbsbl(MailInfo[] mailInfos)
    {
        await Task.Delay(0);
        throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }

    public override async Task zempjjfk(MailInfo mailInfo)
    {
        await Task.Delay(0);
        throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
    }
}
