/*
 * Carries out IMAP operations over a connection: storing message flags, subscribing to folders,
 * searching, sending raw commands, reading UIDVALIDITY and waiting for new mail with IDLE.
 * Commands go out through zlajxwtg and their responses are read with zlajxwtj, after
 * CheckConnected has confirmed zkygkugu is set. Searching, storing a flag string and waiting first
 * call SelectFolderIfNeeded, which SELECTs zuhmuned once and records that in zkygkugy. Waiting
 * runs zssihxky, then WaitForNewMail, then StartIdle, ReadIdleResponses and StopIdle, which share
 * the message count baseline in zkygkuhg.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

internal partial class zwjmhpxj : zwjmhpxt
{
    private void SelectFolderIfNeeded()
    {
        // zkygkugy is set only after the response was read without an exception, so a failed
        // SELECT is retried on the next call.
        if (!zkygkugy)
        {
            string cmd = string.Format("SELECT \"{0}\"", zwjmhpxo.zdmejxbi(zuhmuned));

            zlajxwtg(cmd);
            zlajxwtj();
            zkygkugy = true;
        }
    }


    /// <summary>
    /// Always throws a MailServerException with status "BAD" without sending anything; the next two
    /// methods throw a plain Exception instead.
    /// </summary>
    public void zssihxkm(IxneVexMail.MailInfo info, IxneVexMail.CategoryCollection categories)
    {
        throw new IxneVexMail.MailServerException("BAD", "BAD IMAP protocol doesn't support the operation!");
    }


    public void zssihxkn(IxneVexMail.MailInfo info, string value)
    {
        throw new Exception("IMAP protocol doesn't support this method!");
    }


    public string zssihxko(IxneVexMail.MailInfo info)
    {
        throw new Exception("IMAP protocol doesn't support this method!");
    }


    public void zssihxkp(IxneVexMail.MailInfo info)
    {
        CheckConnected();

        // Builds a space-separated list from the Flags bits, e.g. Seen|Flagged gives "\\Seen
        // \\Flagged" after the trailing space is trimmed.
        StringBuilder sflags = new StringBuilder();

        if ((info.Flags & IxneVexMail.MailFlagsType.Seen) == IxneVexMail.MailFlagsType.Seen)
        {
            sflags.Append("\\Seen ");
            info.Read = true;
        }
        else
        {
            info.Read = false;
        }

        if ((info.Flags & IxneVexMail.MailFlagsType.Answered) == IxneVexMail.MailFlagsType.Answered)
        {
            sflags.Append("\\Answered ");
        }

        if ((info.Flags & IxneVexMail.MailFlagsType.Flagged) == IxneVexMail.MailFlagsType.Flagged)
        {
            sflags.Append("\\Flagged ");
        }

        if ((info.Flags & IxneVexMail.MailFlagsType.Deleted) == IxneVexMail.MailFlagsType.Deleted)
        {
            sflags.Append("\\Deleted ");
            info.Deleted = true;
        }
        else
        {
            info.Deleted = false;
        }

        if ((info.Flags & IxneVexMail.MailFlagsType.Draft) == IxneVexMail.MailFlagsType.Draft)
        {
            sflags.Append("\\Draft ");
        }

        // FLAGS replaces the message's whole flag set, so any bit not in Flags is cleared on the
        // server.
        zlajxwtg(string.Format("UID STORE {0} FLAGS.SILENT ({1})", info.UIDL, sflags.ToString().Trim()));

        zlajxwtj();
    }


    /// <summary>
    /// Throws a SocketException before any command is sent when there is no connection object.
    /// </summary>
    private void CheckConnected()
    {
        if (zkygkugu == null)
        {
            throw new SocketException(10057);
        }
    }


    public void zssihxkr(IxneVexMail.MailInfo info, string flags)
    {
        CheckConnected();

        SelectFolderIfNeeded();

        // Outer parentheses, spaces and tabs are trimmed from both ends, so "(\\Seen \\Flagged)"
        // is sent as "\\Seen \\Flagged" inside one pair of parentheses.
        zlajxwtg(string.Format("UID STORE {0} FLAGS.SILENT ({1})", info.UIDL, flags.Trim("() \t".ToCharArray())));

        zlajxwtj();

        // The search ignores case. Only the Seen and Deleted bits of Flags are synced here, and
        // the other bits are left as they were.
        string upperFlags = flags.ToUpper();

        info.Read = (upperFlags.IndexOf("\\SEEN") != -1);
        info.Deleted = (upperFlags.IndexOf("\\DELETED") != -1);

        if (info.Read)
        {
            info.Flags |= IxneVexMail.MailFlagsType.Seen;
        }
        else
        {
            info.Flags &= ~IxneVexMail.MailFlagsType.Seen;
        }

        if (info.Deleted)
        {
            info.Flags |= IxneVexMail.MailFlagsType.Deleted;
        }
        else
        {
            info.Flags &= ~IxneVexMail.MailFlagsType.Deleted;
        }
    }


    public void zssihxks(IxneVexMail.Imap4Folder folder)
    {
        CheckConnected();

        string str = string.Format("SUBSCRIBE \"{0}\"", zwjmhpxo.zdmejxbi(folder.ServerPath));
        zlajxwtg(str);
        zlajxwtj();
        folder.Subscribed = true;
    }


    public void zssihxkt(IxneVexMail.Imap4Folder folder)
    {
        CheckConnected();

        string str = string.Format("UNSUBSCRIBE \"{0}\"", zwjmhpxo.zdmejxbi(folder.ServerPath));
        zlajxwtg(str);
        zlajxwtj();
        folder.Subscribed = false;
    }


    public IxneVexMail.MailInfo[] zssihxku(string criteria)
    {
        SelectFolderIfNeeded();
        return zlajxwua(criteria, false);
    }


    /// <summary>
    /// Sends the command as given, apart from trimming, and returns every response line followed by
    /// CRLF.
    /// </summary>
    public string zssihxkv(string command)
    {
        CheckConnected();

        zlajxwtg(command.Trim());
        zwjmhpwc[] lines = zlajxwtj();

        StringBuilder result = new StringBuilder();

        for (int i = 0; i < lines.Length; i++)
        {
            result.Append(lines[i].ToString());
            result.Append("\r\n");
        }

        return result.ToString();
    }


    public string zssihxkw(IxneVexMail.Imap4Folder folder)
    {
        CheckConnected();
        // STATUS of the folder passed in leaves the selected folder as it is.
        string cmd = string.Format("STATUS \"{0}\" (UIDVALIDITY)", zwjmhpxo.zdmejxbi(folder.ServerPath));

        zlajxwtg(cmd);
        zwjmhpwc[] lines = zlajxwtj();

        for (int i = 0; i < lines.Length; i++)
        {
            string sLine = lines[i].ToString().ToUpper();

            int index = sLine.IndexOf("UIDVALIDITY");
            if (index == -1)
            {
                continue;
            }

            // Case is ignored because the line was upper-cased. From "(UIDVALIDITY 3857529045)"
            // the value is "3857529045".
            string value = sLine.Substring(index + "UIDVALIDITY".Length).Trim(" \t\r\n".ToCharArray());

            // Only the first line containing UIDVALIDITY is used. When no terminator follows the
            // value, the method returns an empty string.
            index = value.IndexOfAny("])\r\n\t ".ToCharArray());
            if (index == -1)
            {
                return "";
            }

            return value.Substring(0, index).Trim(" \t\r\n])".ToCharArray());
        }

        return "";
    }


    public IxneVexMail.MailInfo[] zssihxkx(IxneVexMail.GetMailInfosParamType paramType)
    {
        return zlajxwuc(paramType, true);
    }


    /// <summary>
    /// Splits the wait into IDLE sessions of at most 60 seconds, e.g. 150 seconds runs 60, 60 and
    /// 30. A zero or negative value returns false without starting IDLE.
    /// </summary>
    public bool zssihxky(int seconds)
    {
        SelectFolderIfNeeded();

        int recent = seconds;
        int maxIdle = 60;

        while (recent > 0)
        {
            int toProcess;

            if (recent > maxIdle)
            {
                toProcess = maxIdle;
            }
            else
            {
                toProcess = recent;
            }


            if (WaitForNewMail(toProcess))
            {
                return true;
            }

            recent -= toProcess;
        }

        return false;
    }


    private bool WaitForNewMail(int seconds)
    {
        StartIdle();

        bool result = false;
        bool timedOut = false;

        // Responses are polled every 100 ms, so detection can lag by that much. StopIdle runs once
        // the loop ends, whether or not new mail was seen.
        DateTime timeout = DateTime.Now.AddSeconds(seconds);

        while (!result && !timedOut)
        {
            result = ReadIdleResponses();
            zkygkugs.zqajbycq();
            Thread.Sleep(100);

            timedOut = DateTime.Now >= timeout;
        }

        StopIdle();

        return result;
    }


    private bool ReadIdleResponses()
    {
        int i;
        string str;
        bool bChanged = false;
        // Starts from the baseline, so if no EXISTS line arrives, nothing counts as a change.
        int maxSeq = this.zkygkuhg;

        while (this.zkygkugu.PollData())
        {
            str = (zkygkugu.ReadLineBin(2048).ToString()).ToUpper();

            // From "* 12 EXISTS" the text before " EXISTS" is "* 12" and the part after the first
            // space is "12". The last parsed count wins.
            i = str.IndexOf(" EXISTS");
            if (i < 0)
            {
                continue;
            }
            else
            {
                str = str.Substring(0, i).Trim();
            }

            i = str.IndexOf(' ');
            if (i < 0)
            {
                continue;
            }
            else
            {
                str = str.Substring(i + 1);
            }

            int pos;
            if (ParseUtil.TryParseInt32(str, out pos))
            {
                maxSeq = pos;
            }
        }

        // A lower count, such as after messages are removed, is stored but reports no change.
        bChanged = (maxSeq > zkygkuhg);
        zkygkuhg = maxSeq;

        return bChanged;
    }


    private void StartIdle()
    {
        // The baseline comes from zssihxkb before IDLE is sent, so ReadIdleResponses compares
        // later EXISTS counts against it.
        this.zkygkuhg = zssihxkb();
        zlajxwtg("IDLE");
        zlajxwtk();
    }


    private void StopIdle()
    {
        // DONE goes out through zlajxwth rather than zlajxwtg, and zlajxwtj then reads the
        // response that ends the IDLE command.
        zlajxwth("DONE");
        zlajxwtj();
    }
}
