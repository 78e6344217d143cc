/*
 * Runs IMAP operations over one connection: storing message flags, subscribing to folders, sending
 * raw commands, reading UIDVALIDITY with STATUS, waiting for new mail with IDLE, listing folders
 * from LIST and LSUB, and selecting a folder while reading its counters. Commands go out through
 * zbnibcdh, and zbnibcdk reads the reply; each reply is an array of zwvtxlci items that callers
 * search as uppercase text. Most operations first call zbnibcen to fail fast when there is no
 * connection, then zbnibcem to make sure the stored mailbox zxbqnetz is selected. The flag
 * zvcswyvz records that selection, and zvcswywh holds the last known message count that the IDLE
 * polling compares against. The async methods contain no await, so each one finishes its work
 * before it returns its task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
#pragma warning disable 
internal partial class zwvtxldp : zwvtxldz
{
    /// <summary>
    /// Sends SELECT only while zvcswyvz is false and then sets it, so repeated calls cost one round
    /// trip; zssvwayp clears the flag after selecting another folder, which makes the next call
    /// here select the stored mailbox again.
    /// </summary>
    private void zbnibcem()
    {
        if (!zvcswyvz)
        {
            string text = string.Format("SELECT \"{0}\"", zwvtxldu.zrnitpcq(this.zxbqnetz));
            this.zbnibcdh(text);
            this.zbnibcdk();
            this.zvcswyvz = true;
        }
    }

    /// <summary>
    /// These three members reject every call: zssvwaxy throws MailServerException with a "BAD"
    /// status, and the other two throw a plain Exception.
    /// </summary>
    public void zssvwaxy(IxneVexMail.MailInfo mail, IxneVexMail.CategoryCollection categories)
    {
        throw new IxneVexMail.MailServerException("BAD", "BAD IMAP protocol doesn't support the operation!");
    }

    public void zssvwaxz(IxneVexMail.MailInfo mail, string value)
    {
        throw new Exception("IMAP protocol doesn't support this method!");
    }

    public string zssvwaya(IxneVexMail.MailInfo mail)
    {
        throw new Exception("IMAP protocol doesn't support this method!");
    }

    /// <summary>
    /// Turns the five known bits of mail.Flags into IMAP system flags and replaces the server's
    /// flag set for mail.UIDL with them, also copying Seen and Deleted into mail.Read and
    /// mail.Deleted. FLAGS replaces the whole set, so a flag missing from mail.Flags is cleared on
    /// the server. Example: Seen and Flagged give "UID STORE n FLAGS.SILENT (\Seen \Flagged)", and
    /// no bits give "()".
    /// </summary>
    public void zssvwayb(IxneVexMail.MailInfo mail)
    {
        this.zbnibcen();
        this.zbnibcem();
        // Each flag is appended with a trailing space, and the Trim when the command is built
        // removes the last one.
        StringBuilder stringBuilder = new StringBuilder();
        if ((mail.Flags & IxneVexMail.MailFlagsType.Seen) == IxneVexMail.MailFlagsType.Seen)
        {
            stringBuilder.Append("\\Seen ");
            mail.Read = true;
        }
        else
        {
            mail.Read = false;
        }
        if ((mail.Flags & IxneVexMail.MailFlagsType.Answered) == IxneVexMail.MailFlagsType.Answered)
        {
            stringBuilder.Append("\\Answered ");
        }
        if ((mail.Flags & IxneVexMail.MailFlagsType.Flagged) == IxneVexMail.MailFlagsType.Flagged)
        {
            stringBuilder.Append("\\Flagged ");
        }
        if ((mail.Flags & IxneVexMail.MailFlagsType.Deleted) == IxneVexMail.MailFlagsType.Deleted)
        {
            stringBuilder.Append("\\Deleted ");
            mail.Deleted = true;
        }
        else
        {
            mail.Deleted = false;
        }
        if ((mail.Flags & IxneVexMail.MailFlagsType.Draft) == IxneVexMail.MailFlagsType.Draft)
        {
            stringBuilder.Append("\\Draft ");
        }
        string text = string.Format("UID STORE {0} FLAGS.SILENT ({1})", mail.UIDL, stringBuilder.ToString().Trim());
        this.zbnibcdh(text);
        this.zbnibcdk();
    }

    /// <summary>
    /// Throws SocketException 10057, the Winsock "not connected" code, when zvcswyvv is null, so
    /// the callers fail before anything is sent.
    /// </summary>
    private void zbnibcen()
    {
        if (this.zvcswyvv == null)
        {
            throw new SocketException(10057);
        }
    }

    /// <summary>
    /// Sends a flag list written by the caller. Example: "(\Seen \Deleted)" loses its outer
    /// parentheses, spaces and tabs, becoming "\Seen \Deleted", and the format puts it back inside
    /// one pair. Local state is then derived from this text, not from the server reply.
    /// </summary>
    public void zssvwayd(IxneVexMail.MailInfo mail, string flags)
    {
        this.zbnibcen();
        this.zbnibcem();
        string text = string.Format("UID STORE {0} FLAGS.SILENT ({1})", mail.UIDL, flags.Trim("() \t".ToCharArray()));
        this.zbnibcdh(text);
        this.zbnibcdk();
        // Matching is a case-insensitive substring search. Only the Seen and Deleted bits of
        // mail.Flags change here; other bits keep their old values even though the server's set
        // was replaced.
        string upperFlags = flags.ToUpper();
        bool flag = upperFlags.IndexOf("\\SEEN") != -1;
        mail.Read = flag;
        bool flag2 = upperFlags.IndexOf("\\DELETED") != -1;
        mail.Deleted = flag2;
        if (flag)
        {
            mail.Flags |= IxneVexMail.MailFlagsType.Seen;
        }
        else
        {
            mail.Flags &= ~IxneVexMail.MailFlagsType.Seen;
        }
        if (mail.Deleted)
        {
            mail.Flags |= IxneVexMail.MailFlagsType.Deleted;
        }
        else
        {
            mail.Flags &= ~IxneVexMail.MailFlagsType.Deleted;
        }
    }

    /// <summary>
    /// Subscribes by ServerPath, without selecting a mailbox, and marks the folder only after
    /// zbnibcdk has returned; zssvwayf below mirrors it for UNSUBSCRIBE.
    /// </summary>
    public void zssvwaye(IxneVexMail.Imap4Folder folder)
    {
        this.zbnibcen();
        string text = string.Format("SUBSCRIBE \"{0}\"", zwvtxldu.zrnitpcq(folder.ServerPath));
        this.zbnibcdh(text);
        this.zbnibcdk();
        folder.Subscribed = true;
    }

    public void zssvwayf(IxneVexMail.Imap4Folder folder)
    {
        this.zbnibcen();
        string text = string.Format("UNSUBSCRIBE \"{0}\"", zwvtxldu.zrnitpcq(folder.ServerPath));
        this.zbnibcdh(text);
        this.zbnibcdk();
        folder.Subscribed = false;
    }

    /// <summary>
    /// Selects the stored mailbox before handing the criteria to zbnibceb with false as its second
    /// argument.
    /// </summary>
    public IxneVexMail.MailInfo[] zssvwayg(string criteria)
    {
        this.zbnibcem();
        return this.zbnibceb(criteria, false);
    }

    /// <summary>
    /// Sends the trimmed command without selecting a mailbox and joins the text of every reply
    /// item, each followed by CRLF; an empty reply gives "".
    /// </summary>
    public string zssvwayh(string command)
    {
        this.zbnibcen();
        this.zbnibcdh(command.Trim());
        zwvtxlci[] array = this.zbnibcdk();
        StringBuilder stringBuilder = new StringBuilder();
        for (int i = 0; i < array.Length; i++)
        {
            zwvtxlci item = array[i];
            stringBuilder.Append(item.ToString());
            stringBuilder.Append("\r\n");
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Asks STATUS of the folder every time, which leaves the selected mailbox as it is. Returns
    /// the first UIDVALIDITY token found. For example, "* STATUS INBOX (UIDVALIDITY 42)" gives "42".
    /// </summary>
    public string zssvwayi(IxneVexMail.Imap4Folder folder)
    {
        this.zbnibcen();
        string text = string.Format("STATUS \"{0}\" (UIDVALIDITY)", zwvtxldu.zrnitpcq(folder.ServerPath));
        this.zbnibcdh(text);
        zwvtxlci[] array = this.zbnibcdk();
        foreach (zwvtxlci item in array)
        {
            string text2 = item.ToString().ToUpper();
            int num = text2.IndexOf("UIDVALIDITY");
            if (num == -1)
            {
                continue;
            }
            string text3 = text2.Substring(num + "UIDVALIDITY".Length).Trim(" \t\r\n".ToCharArray());
            // The token ends at the first ']', ')', space, tab or line break. When the text after
            // the keyword holds none of these, the method returns "" instead of searching later
            // lines.
            int num2 = text3.IndexOfAny("])\r\n\t ".ToCharArray());
            if (num2 != -1)
            {
                return text3.Substring(0, num2).Trim(" \t\r\n])".ToCharArray());
            }
            return "";
        }
        return "";
    }

    /// <summary>
    /// Passes true as the second argument to zbnibced and does not select a mailbox first.
    /// </summary>
    public IxneVexMail.MailInfo[] zssvwayj(IxneVexMail.GetMailInfosParamType parameters)
    {
        return this.zbnibced(parameters, true);
    }

    /// <summary>
    /// Waits up to timeout seconds for new messages, in IDLE rounds of at most 60 seconds. Example:
    /// 150 runs rounds of 60, 60 and 30 seconds and stops early at the first round that reports new
    /// mail. A timeout of zero or less returns false without sending IDLE, though the stored
    /// mailbox is still selected.
    /// </summary>
    public bool zssvwayk(int timeout)
    {
        this.zbnibcem();
        int remaining = timeout;
        int step = 60;
        while (remaining > 0)
        {
            int seconds = (remaining <= step) ? remaining : step;
            if (this.zbnibceo(seconds))
            {
                return true;
            }
            remaining -= seconds;
        }
        return false;
    }

    /// <summary>
    /// One IDLE round: enters IDLE, polls every 100 ms until zbnibcep reports a higher message
    /// count or the local-clock deadline passes, then sends DONE. A round can overrun the deadline
    /// by about one sleep and one poll.
    /// </summary>
    private bool zbnibceo(int seconds)
    {
        zbnibceq();
        bool flag = false;
        bool flag2 = false;
        DateTime t = DateTime.Now.AddSeconds((double)seconds);
        while (!(flag || flag2))
        {
            flag = this.zbnibcep();
            this.zvcswyvt.zytyldud();
            Thread.Sleep(100);
            flag2 = (DateTime.Now >= t);
        }
        this.zbnibcer();
        return flag;
    }

    /// <summary>
    /// Reads every line that zvcswyvv reports as ready and takes the count from untagged EXISTS
    /// lines. Example: "* 12 EXISTS" is cut to "* 12", then to "12" after the first space. The last
    /// count read wins; the result is true only when that count is greater than zvcswywh, and it is
    /// stored either way, so a drop is recorded without being reported. Lines with no space or with
    /// a count that does not parse are ignored.
    /// </summary>
    private bool zbnibcep()
    {
        int num = this.zvcswywh;
        while (this.zvcswyvv.zsmepmdj())
        {
            string text = this.zvcswyvv.zsmepmeb(2048).ToString().ToUpper();
            int num4 = text.IndexOf(" EXISTS");
            if (num4 == -1)
            {
                continue;
            }
            text = text.Substring(0, num4).Trim();
            int num3 = text.IndexOf(' ');
            if (num3 == -1)
            {
                continue;
            }
            text = text.Substring(num3 + 1);
            if (zwvtxlcn.zaaohvau(text, out int result))
            {
                num = result;
            }
        }
        bool result2 = num > this.zvcswywh;
        this.zvcswywh = num;
        return result2;
    }

    /// <summary>
    /// Takes the baseline count from zssvwaxn before IDLE is sent, so only messages arriving after
    /// this point make zbnibcep return true; the reply to IDLE is read with zbnibcdl, not zbnibcdk.
    /// </summary>
    private void zbnibceq()
    {
        this.zvcswywh = zssvwaxn();
        zbnibcdh("IDLE");
        zbnibcdl();
    }

    /// <summary>
    /// DONE goes out through zbnibcdi, not zbnibcdh, and zbnibcdk then reads the reply before any
    /// other command is sent.
    /// </summary>
    private void zbnibcer()
    {
        zbnibcdi("DONE");
        zbnibcdk();
    }

    /// <summary>
    /// Selects the stored mailbox without the zbnibcen check and without setting zvcswyvz. For each
    /// reply line without " EXISTS" it calls zsmepmfk, and it also calls zsmepmff if the line lacks
    /// " RECENT". When the line also lacks "OK SELECT " and its zsqemnvn is set, the server's
    /// localized bad-select message goes to zsmepmfm.
    /// </summary>
    public async Task zssvwayl(IxneVexMail.MailServer server)
    {
        string text = string.Format("SELECT \"{0}\"", zwvtxldu.zrnitpcq(this.zxbqnetz));
        this.zbnibcdh(text);
        zwvtxlci[] array = this.zbnibcdk();
        for (int num = 0; num < array.Length; num++)
        {
            zwvtxlci item = array[num];
            int num2 = (item.ToString().IndexOf(" EXISTS") != -1) ? 1 : 0;
            if (num2 == 0)
            {
                this.zsmepmfk();
                int num3 = (item.ToString().IndexOf(" RECENT") != -1) ? 1 : 0;
                if (num3 == 0)
                {
                    this.zsmepmff();
                    int num4 = (item.ToString().IndexOf("OK SELECT ") != -1) ? 1 : 0;
                    if (num4 == 0 && item.zsqemnvn)
                    {
                        base.zsmepmfm(server.LocalizedBadImapSelectResponseErrorMessage);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the folder list from LIST, then copies Subscribed and NoInferiors from LSUB entries
    /// onto listed folders with the same FullName; LSUB entries with no LIST match are dropped.
    /// zbnibcdb gets 'a' for LIST lines and 's' for LSUB lines, and its out flag tells whether the
    /// line gave a folder. Dictionary.Add throws ArgumentException if LIST yields two folders with
    /// the same FullName.
    /// </summary>
    public async Task<IxneVexMail.Imap4Folder[]> zssvwaym()
    {
        this.zbnibcem();
        this.zbnibcdh("LIST \"\" \"*\"");
        zwvtxlci[] array = this.zbnibcdk();
        Dictionary<string, IxneVexMail.Imap4Folder> dictionary = new Dictionary<string, IxneVexMail.Imap4Folder>();
        for (int num = 0; num < array.Length; num++)
        {
            zwvtxlci response = array[num];
            bool flag = false;
            IxneVexMail.Imap4Folder imap4Folder = (IxneVexMail.Imap4Folder)this.zbnibcdb(response, 'a', out flag);
            if (flag)
            {
                dictionary.Add(imap4Folder.FullName, imap4Folder);
            }
        }
        this.zbnibcdh("LSUB \"\" \"*\"");
        array = this.zbnibcdk();
        for (int num2 = 0; num2 < array.Length; num2++)
        {
            zwvtxlci response2 = array[num2];
            bool flag2 = false;
            IxneVexMail.Imap4Folder imap4Folder = (IxneVexMail.Imap4Folder)this.zbnibcdb(response2, 's', out flag2);
            if (flag2 && dictionary.TryGetValue(imap4Folder.FullName, out IxneVexMail.Imap4Folder value))
            {
                value.Subscribed = imap4Folder.Subscribed;
                value.NoInferiors = imap4Folder.NoInferiors;
            }
        }
        IxneVexMail.Imap4Folder[] array2 = new IxneVexMail.Imap4Folder[dictionary.Count];
        dictionary.Values.CopyTo(array2, 0);
        return array2;
    }

    /// <summary>
    /// Works the other way round: it starts from LSUB folders, then LIST marks matching folders
    /// Subscribed and adds the others as they were parsed.
    /// </summary>
    public async Task<IxneVexMail.Imap4Folder[]> zssvwayn()
    {
        this.zbnibcdh("LSUB \"\" \"*\"");
        zwvtxlci[] array = this.zbnibcdk();
        Dictionary<string, IxneVexMail.Imap4Folder> dictionary = new Dictionary<string, IxneVexMail.Imap4Folder>();
        for (int num = 0; num < array.Length; num++)
        {
            zwvtxlci response = array[num];
            bool flag = false;
            IxneVexMail.Imap4Folder imap4Folder = (IxneVexMail.Imap4Folder)this.zbnibcdb(response, 's', out flag);
            if (flag)
            {
                dictionary.Add(imap4Folder.FullName, imap4Folder);
            }
        }
        this.zbnibcdh("LIST \"\" \"*\"");
        array = this.zbnibcdk();
        // count follows dictionary.Count: it is set to Count + 1 just before each Add, so it
        // equals Count afterwards and the array fits exactly. Example: 2 LSUB folders plus 1 new
        // LIST folder give 3.
        int count = dictionary.Count;
        for (int num2 = 0; num2 < array.Length; num2++)
        {
            zwvtxlci response2 = array[num2];
            bool flag2 = false;
            IxneVexMail.Imap4Folder imap4Folder = (IxneVexMail.Imap4Folder)this.zbnibcdb(response2, 'a', out flag2);
            if (flag2)
            {
                IxneVexMail.Imap4Folder value = default(IxneVexMail.Imap4Folder);
                if (dictionary.TryGetValue(imap4Folder.FullName, out value))
                {
                    value.Subscribed = true;
                }
                else
                {
                    count = dictionary.Count + 1;
                    dictionary.Add(imap4Folder.FullName, imap4Folder);
                }
            }
        }
        IxneVexMail.Imap4Folder[] array2 = new IxneVexMail.Imap4Folder[count];
        dictionary.Values.CopyTo(array2, 0);
        return array2;
    }

    /// <summary>
    /// Runs the given command after selecting the stored mailbox and returns the first folder that
    /// zbnibcdb parses in 'a' mode. If no line parses, the value from the last attempt is returned;
    /// the result is null only when the reply has no lines.
    /// </summary>
    public async Task<IxneVexMail.Imap4Folder> zssvwayo(IxneVexMail.Imap4Folder parent, string command)
    {
        this.zbnibcem();
        this.zbnibcdh(command);
        zwvtxlci[] array = this.zbnibcdk();
        IxneVexMail.Imap4Folder imap4Folder = null;
        for (int num = 0; num < array.Length; num++)
        {
            zwvtxlci response = array[num];
            bool flag = false;
            imap4Folder = (IxneVexMail.Imap4Folder)this.zbnibcdb(response, 'a', out flag);
            if (flag)
            {
                break;
            }
        }
        return imap4Folder;
    }

    /// <summary>
    /// Selects the folder by FullName, whereas SUBSCRIBE and STATUS use ServerPath, and reads the
    /// folder's counters from the SELECT reply.
    /// </summary>
    public async Task zssvwayp(IxneVexMail.Imap4Folder folder)
    {
        this.zbnibcem();
        string text = string.Format("SELECT \"{0}\"", zwvtxldu.zrnitpcq(folder.FullName));
        this.zbnibcdh(text);
        zwvtxlci[] array = this.zbnibcdk();
        // The stored mailbox is no longer selected, so the next command selects it again.
        this.zvcswyvz = false;
        folder.KeepStatus = int.MinValue;
        for (int num = 0; num < array.Length; num++)
        {
            zwvtxlci response = array[num];
            // Lines containing EXISTS are passed over. Lines lacking EXISTS, RECENT and UNSEEN
            // take the split branch below and then continue; the rest, which have RECENT or UNSEEN
            // but no EXISTS, fall through to the UIDNEXT and UIDVALIDITY checks after it.
            string text2 = response.ToString().ToUpper();
            int num2 = (text2.IndexOf("EXISTS") != -1) ? 1 : 0;
            if (num2 == 0)
            {
                int num3 = text2.IndexOf("RECENT");
                if (num3 == -1)
                {
                    int num4 = (text2.IndexOf("UNSEEN") != -1) ? 1 : 0;
                    if (num4 == 0)
                    {
                        string[] separator = new string[1]
                        {
                        " "
                        };
                        checked
                        {
                            string[] array2 = text2.Split(separator, StringSplitOptions.RemoveEmptyEntries);
                            // A line whose second space-separated token parses as an int sets both
                            // Unseen and the "unseen" option to it. Other lines are searched for
                            // UIDNEXT and, failing that, for UIDVALIDITY.
                            if (array2.Length > 1 && int.TryParse(array2[1], out int result))
                            {
                                folder.Unseen = result;
                                folder.SetOption("unseen", result);
                            }
                            else
                            {
                                int num5 = (text2.IndexOf("UIDNEXT") != -1) ? 1 : 0;
                                if (num5 == 0)
                                {
                                    int value = text2.IndexOf("UIDVALIDITY");
                                    if (value != -1)
                                    {
                                        string text3 = text2.Substring(value + "UIDVALIDITY".Length).Trim(" \t\r\n".ToCharArray());
                                        // Nothing is stored unless the whole remainder after the
                                        // keyword parses as an int.
                                        if (int.TryParse(text3, out int result2))
                                        {
                                            int num6 = text3.IndexOfAny("])\r\n\t ".ToCharArray());
                                            if (num6 != -1)
                                            {
                                                text3 = text3.Substring(0, num6).Trim(" \t\r\n])".ToCharArray());
                                            }
                                            folder.UIDValidity = text3;
                                        }
                                    }
                                }
                                else
                                {
                                    int value2 = text2.IndexOf("UIDNEXT");
                                    if (value2 != -1)
                                    {
                                        string text4 = text2.Substring(value2 + "UIDNEXT".Length).Trim(" \t\r\n".ToCharArray());
                                        if (int.TryParse(text4, out int result3))
                                        {
                                            int num7 = text4.IndexOfAny("])\r\n\t ".ToCharArray());
                                            if (num7 != -1)
                                            {
                                                text4 = text4.Substring(0, num7).Trim(" \t\r\n])".ToCharArray());
                                            }
                                            folder.SetOption("folder_uidnext", result3);
                                        }
                                    }
                                }
                            }
                            continue;
                        }
                    }
                }
                // These checks run only on lines without the bracketed "OK [UIDNEXT" or "OK
                // [UIDVALIDITY" forms. Such a line stores UIDNEXT as a long under "nextuid" and
                // UIDVALIDITY as text in folder.UIDValidity, again only when the remainder parses
                // whole as an int.
                int num8 = (text2.IndexOf("OK [UIDNEXT") != -1) ? 1 : 0;
                if (num8 == 0)
                {
                    int value3 = text2.IndexOf("UIDNEXT");
                    if (value3 != -1)
                    {
                        string text5 = text2.Substring(value3 + "UIDNEXT".Length).Trim(" \t\r\n".ToCharArray());
                        if (int.TryParse(text5, out int result4))
                        {
                            int num9 = text5.IndexOfAny("])\r\n\t ".ToCharArray());
                            if (num9 != -1)
                            {
                                text5 = text5.Substring(0, num9).Trim(" \t\r\n])".ToCharArray());
                            }
                            long num10 = uint.Parse(text5);
                            folder.SetOption("nextuid", num10);
                        }
                    }
                }
                int num11 = (text2.IndexOf("OK [UIDVALIDITY") != -1) ? 1 : 0;
                if (num11 == 0)
                {
                    int value4 = text2.IndexOf("UIDVALIDITY");
                    if (value4 != -1)
                    {
                        string text6 = text2.Substring(value4 + "UIDVALIDITY".Length).Trim(" \t\r\n".ToCharArray());
                        if (int.TryParse(text6, out int result5))
                        {
                            int num12 = text6.IndexOfAny("])\r\n\t ".ToCharArray());
                            if (num12 != -1)
                            {
                                text6 = text6.Substring(0, num12).Trim(" \t\r\n])".ToCharArray());
                            }
                            folder.UIDValidity = text6;
                        }
                    }
                }
            }
        }
    }
}
