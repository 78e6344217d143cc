/*
 * Reads and updates mail for a mail client through the Gmail API: most overrides validate their
 * input with a helper, fetch a JSON response through zfyakgwk, and parse it with GmailApiResponse
 * into raw bytes, a count or a Mail. Listing builds MailInfo arrays with 1-based indexes and read
 * flags, making a second, unread-only query when the filter does not already fix the read state.
 * Marking as read first refreshes the server-side state so that no change request is sent when
 * nothing would change.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwjmhpxb : zwjmhpxt
{
    public override async Task<Mail> GetMailAsync(MailInfo info)
    {
        zmdwoall(info);

        // Gmail API Get the full email content with attachments
        string response = await zfyakgwk.zuuhwrdm(info);
        byte[] mailContent = GmailApiResponse.ParseGetMail(response);

        Mail mail = zfyakgwl.zqajbydd(mailContent);
        // Size comes from the decoded message bytes, not from the length of the JSON response.
        info.Size = (int)mailContent.Length;
        return mail;
    }

    public override async Task<int> GetMailCountAsync()
    {
        zmdwoale();

        string response = await zfyakgwk.zuuhwrdk();
        return GmailApiResponse.ParseGetMailCount(response);
    }

    public override async Task<byte[]> GetHeaderAsync(MailInfo info)
    {
        zmdwoalm(info);
        string response = await zfyakgwk.zuuhwrdm(info);
        return GmailApiResponse.ParseGetMailHeader(response);
    }

    private async Task<MailInfo[]> LoadMailInfosFromApiAsync(GetMailInfosParamType recv)
    {
        var mailInfos = await zmdwoama(recv, false);

        if (mailInfos.Length == 0)
        {
            return mailInfos;
        }

        // Set Index for each
        for (int i = 0; i < mailInfos.Length; i++)
        {
            // Indexes are 1-based, so the third entry gets Index 3.
            mailInfos[i].Index = i + 1;
        }

        if (recv.zblywpgu())
        {
            // All read
            foreach (var mailInfo in mailInfos)
            {
                mailInfo.Read = true;
            }
            return mailInfos;
        }

        if (recv.zblywpgt())
        {
            // All unread
            foreach (var mailInfo in mailInfos)
            {
                mailInfo.Read = false;
            }
            return mailInfos;
        }

        // Need to check which are actually unread
        // Make a second call to get unread emails
        var unreadInfos = await zmdwoama(recv, true);

        // Mark read status
        var unreadUids = new HashSet<string>();
        // A UIDL that the unread query returns more than once is stored in the set only once.
        foreach (var info in unreadInfos)
        {
            if (!unreadUids.Contains(info.UIDL))
                unreadUids.Add(info.UIDL);
        }

        foreach (var mailInfo in mailInfos)
        {
            // Entries with no match in the unread set keep whatever Read value they already had.
            if (unreadUids.Contains(mailInfo.UIDL))
                mailInfo.Read = false;
        }

        return mailInfos;
    }

    public override async Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType recv)
    {
        return await zssihxlf(recv);
    }

    public override async Task MarkAsReadAsync(MailInfo info, bool read)
    {
        // Refreshing Read here means a repeated call with the same value returns before any
        // request is sent.
        info.Read = await zmdwoalz(info);
        if (info.Read == read)
        {
            return;
        }

        string request = zmdwoalh(info, read);
        await zfyakgwk.zuuhwrdh(request);
        await zfyakgwk.zuuhwrdk();

        // Update local state
        info.Read = read;
    }

    public override async Task KeepAliveAsync()
    {
        // Delay(0) finishes at once, so a keep-alive sends nothing to the API.
        await Task.Delay(0);
    }
}
