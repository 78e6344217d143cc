using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;
using System.Threading.Tasks;
using IxneVexMail;

/// <summary>
/// Provides mail operation methods for IMAP4 protocol
/// </summary>
internal partial class Imap4Protocol : zwjmhpxt
{
    #region IMAP protocol methods

    #region Get mailinfo

    /// <summary>
    /// Gets mailinfos of mails in current mailfolder.
    /// </summary>
    /// <param name="param">The parameters to get mailinfos.</param>
    /// <param name="bFastFetch">If true, the envelope data is fetched together with UID, size and flags.</param>
    /// <returns>A copy of mailinfos</returns>
    private async Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType param, bool bFastFetch)
    {
        zlajxwum();

        List<MailInfo> mailInfos = new List<MailInfo>();

        // An empty mailbox returns an empty array without sending any FETCH.
        if (await zssihxli() == 0)
        {
            return mailInfos.ToArray();
        }
        
        // A prepared command from the parameters takes precedence over the range options below.
        string command = param.zblywpgw();
        if (!String.IsNullOrEmpty(command))
        {
            return await zlajxwut(command, bFastFetch);
        }
        
        // With neither a sequence range nor a UID range selected, every message from 1 to the last
        // is fetched.
        string strFetch = "FETCH 1:*";
        if (param.zwotxjyh)
        {
            strFetch = String.Format("FETCH {0}", param.SeqRange);
        }
        else if (param.zwotxjyi)
        {
            strFetch = String.Format("UID FETCH {0}", param.UIDRange);
        }

        if (bFastFetch)
        {
            strFetch += " (UID RFC822.SIZE FLAGS ENVELOPE)";
        }
        else if( !zkygkugs._IMAP4UIDOnly )
        {
            strFetch += " (UID RFC822.SIZE FLAGS)";
        }
        else
        {
            strFetch += " (UID)";
        }

        await zlajxwvj(strFetch);

        zwjmhpwc[] responseLines = await zlajxwvl();

        // Every response line is handed to the parser; lines that do not describe a message come
        // back as null and are skipped.
        for (int i = 0; /* This procedure does not need to exclude reference response lines. */
            i < responseLines.Length; i++)
        {
            MailInfo mailInfo = zlajxwui(responseLines[i], bFastFetch);
            if (mailInfo != null)
            {
                // Index is assigned from the running count, not the server sequence number, so
                // indexes stay 1-based and gap-free even when lines are skipped.
                mailInfo.Index = mailInfos.Count + 1; //When change the filter, index must be changed and be continuous
                mailInfos.Add(mailInfo);
            }
        }

        return mailInfos.ToArray();
    }

    

    /// <summary>
    /// Gets the mailinfos for the given UID array
    /// </summary>
    /// <param name="uidls">The array of mail UIDs</param>
    /// <param name="bFastFetch">If true, the envelope data is fetched together with UID, size and flags.</param>
    /// <returns>The mailInfo array for the given UID array</returns>
    private async Task<MailInfo[]> GetMailInfosByUidsAsync(string[] uidls, bool bFastFetch)
    {
        // In UID-only mode the server is not contacted; each result carries only its UID and a
        // 1-based index in input order.
        if (zkygkugs._IMAP4UIDOnly)
        {
            List<MailInfo> mailInfos = new List<MailInfo>();
            for (int i = 0; i < uidls.Length; i++)
            {
                MailInfo mailInfo = new MailInfo();
                mailInfo.Index = i + 1;
                mailInfo.UIDL = uidls[i];
                mailInfos.Add(mailInfo);
            }

            return mailInfos.ToArray();
        }

        List<MailInfo> mailInfos2 = new List<MailInfo>();

        // UIDs are sent in batches of at most 1024 per command; for example, 2500 UIDs become
        // three commands of 1024, 1024 and 452.
        int t_buffer_size = 1024;
        int t_total = uidls.Length;
        int current_pos = 0;

        while (t_total > 0)
        {
            int count = t_total > t_buffer_size ? t_buffer_size : t_total;

            StringBuilder sb = new StringBuilder();

            for (int i = 0; i < count; i++)
            {
                sb.Append(uidls[current_pos]);
                sb.Append(",");
                current_pos++;
            }

            t_total -= count;

            if (bFastFetch)
            {
                // The trailing comma left by the loop is trimmed, so the set reads like "5,9,12".
                await zlajxwvj(String.Format("UID FETCH {0} (UID RFC822.SIZE FLAGS ENVELOPE)", sb.ToString().Trim(" \t\r\n,".ToCharArray())));
            }
            else
            {
                await zlajxwvj(String.Format("UID FETCH {0} (UID RFC822.SIZE FLAGS)", sb.ToString().Trim(" \t\r\n,".ToCharArray())));
            }

            zwjmhpwc[] responseLines = await zlajxwvl();

            for (int i = 0; /* This procedure does not need to exclude reference response lines. */
                i < responseLines.Length; i++)
            {
                MailInfo mailInfo = zlajxwui(responseLines[i], bFastFetch);
                if (mailInfo != null)
                {
                    // The index keeps counting across batches, so it stays continuous over the
                    // whole result rather than restarting at 1 in each batch.
                    mailInfo.Index = mailInfos2.Count + 1; //When change the filter, index must be changed and be continuous
                    mailInfos2.Add(mailInfo);
                }
            }

            sb.Remove(0, sb.Length);
            sb = null;
        }

        return mailInfos2.ToArray();
    }

    #endregion //Get mailinfo

    #region Basic operations

    private async Task<zwjmhpwc[]> RunExchangeAsync()
    {
        zwjmhpxk connection = new zwjmhpxk(zkygkugu, zpqydstc);
        return await connection.zexwdrri();
    }

    private async Task ReadGreetingAsync()
    {
        zwjmhpwc response = await zkygkugu.zaqhpipq(2048);
        string strResponse = response.ToString();
        // The greeting must begin with "* OK", compared case-insensitively; anything else, such as
        // a "* BYE" greeting, raises MailServerException.
        if (strResponse[0] != '*' 
            || string.Compare(strResponse, 0, "* OK", 0, "* OK".Length, true) != 0)
        {
            throw new MailServerException("BAD", strResponse);
        }
    }
    
    private async Task LoadFolderDelimiterAsync()
    {
        // LIST with an empty reference and an empty name returns only the hierarchy delimiter, not
        // any folders.
        await zlajxwvj("LIST \"\" \"\"");
        zwjmhpwc[] responses = await zlajxwvl();
        if (responses.Length > 0)
        {
            zwjmhpxn parser = new zwjmhpxn(responses[0]);

            parser.zblbflyf();

            parser.zblbflyg();

            parser.zblbflye();

            // Only the first character of the delimiter is kept; an empty value leaves the current
            // separator unchanged.
            string folderdelimiter = (string)parser.zblbflyg().zdhodhjd;
            
            if (folderdelimiter.Length > 0)
            {
                zkygkugv = folderdelimiter[0];
            }
        }
    }

    #endregion //Basic operations

    #endregion //IMAP protocol methods
}
