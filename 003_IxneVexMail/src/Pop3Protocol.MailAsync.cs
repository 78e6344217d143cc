/*
 * Implements POP3 mail operations on a shared connection: each method checks the connection,
 * stores its command text in the shared command field, writes it, and reads one reply line before
 * handling any data. Message and header reads gather lines in batches until the end mark into a
 * memory stream, and message retrieval also strips a leading dot from each line and reports
 * progress through the client. Undelete, the batch operation and flag clearing always throw.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using IxneVexMail;

namespace IxneVexMail;

internal partial class Pop3Protocol : IMailProtocolHandler
{
    public async Task<Mail> GetMailAsync(MailInfo mailInfo)
    {
        EnsureConnected();
        int received = 0;
        // Reports zero received bytes against the listed size before the command is sent.
        client.RaiseReceivingDataStream(mailInfo, received, mailInfo.Size);
        command = string.Format("RETR {0}\r\n", mailInfo.Index);
        await connection.WriteAsync(command);
        // Reads the status line of the reply; its text is not examined here.
        await connection.ReadLineAsync(true);

        using (MemoryStream stream = new MemoryStream())
        {
            bool finished = false;
            while (!finished)
            {
                ByteString[] lines = await connection.ReadLinesAsync(8192);
                foreach (ByteString line in lines)
                {
                    // Reading stops at the first line IsEndMailMark accepts, and any lines after it in
                    // the same batch are discarded.
                    if (IsEndMailMark(line))
                    {
                        finished = true;
                        break;
                    }

                    int offset = 0;
                    int count = line.Length;
                    // 46 is the ASCII dot, so a dot-stuffed line such as "..x" is written as ".x".
                    if (line[0] == 46)
                    {
                        offset++;
                        count--;
                    }
                    // Counts only the bytes written, so a 5-byte line starting with a dot adds 4.
                    received += count;
                    stream.Write(line.GetBuffer(), offset, count);
                }
                // Progress is raised once per batch of lines, not once per line.
                client.RaiseReceivingDataStream(mailInfo, received, mailInfo.Size);
            }

            byte[] data = stream.ToArray();
            stream.Close();
            Mail mail = client.ParseMail(data);
            // Overwrites the listed size with the real unstuffed byte count, which can differ from
            // what the server reported.
            mailInfo.Size = data.Length;
            return mail;
        }
    }

    public async Task<byte[]> GetMailHeaderAsync(MailInfo mailInfo)
    {
        EnsureConnected();
        // Zero body lines asks for headers only; unlike retrieval, lines are kept as sent,
        // including any leading dot.
        command = string.Format("TOP {0} 0\r\n", mailInfo.Index);
        await connection.WriteAsync(command);
        await connection.ReadLineAsync(true);

        using (MemoryStream stream = new MemoryStream())
        {
            bool finished = false;
            while (!finished)
            {
                ByteString[] lines = await connection.ReadLinesAsync(8192);
                foreach (ByteString line in lines)
                {
                    if (IsEndMailMark(line))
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
        EnsureConnected();
        command = "STAT\r\n";
        await connection.WriteAsync(command);
        string response = await connection.ReadLineAsync(true);

        // A reply like "+OK 2 320" leaves "2 320" after the first space, and the text before the
        // next space gives 2.
        int index = response.IndexOf(' ');
        if (index == -1)
        {
            throw new MailServerException("-ERR", response);
        }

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
        EnsureConnected();
        command = string.Format("DELE {0}\r\n", mailInfo.Index);
        await connection.WriteAsync(command);
        await connection.ReadLineAsync(true);
        // Marked deleted locally only after the reply line has been read.
        mailInfo.Deleted = true;
    }

    public async Task UndeleteAsync(MailInfo mailInfo)
    {
        // Because of the await, the exception reaches the caller through the returned task.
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
