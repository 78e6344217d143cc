/*
 * Reads message summaries and folder lists over a REST mail API; each call first prepares a
 * request with zssvwawp and then awaits zntndcgd.zuyfhmnw for the response text.
 * FetchMailInfosAsync follows paged responses, and ListFoldersAsync stores the inbox's path and id
 * in zntndcgh and zntndcgg, which FetchMailInfosAsync uses as its default folder.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class GraphMailClient : zwvtxldz
{
    public async Task<MailInfo[]> GetMailInfosAsync(
      GetMailInfosParamType param)
    {
      return await this.zssvwawv(param, true);
    }

    public async Task<MailInfo[]> FetchMailInfosAsync(GetMailInfosParamType param, bool fullInfo)
    {
      this.zssvwawr();
      // Full mode selects addressing, subject and date fields, otherwise only id and read state,
      // with categories or flag appended when their option bits are set.
      string s = fullInfo ? "id,isRead,receivedDateTime,subject,sender,from,replyTo,toRecipients,ccRecipients,internetMessageId" : "id,isRead";
      if ((param.GetMailInfosOptions & GetMailInfosOptionType.GetCategories) == GetMailInfosOptionType.GetCategories)
        s += ",categories";
      if ((param.GetMailInfosOptions & GetMailInfosOptionType.GetFollowUpFlag) == GetMailInfosOptionType.GetFollowUpFlag)
        s += ",flag";
      // IncludeAllFolders queries messages directly under the base URL zowicuuj; otherwise only
      // the folder whose id is held in zntndcgg.
      string format = (param.GetMailInfosOptions & GetMailInfosOptionType.IncludeAllFolders) == GetMailInfosOptionType.IncludeAllFolders ? this.zowicuuj : string.Format("{0}mailFolders/{1}/", (object) this.zowicuuj, (object) this.zntndcgg);
      // Light requests ask for 500 items per page and full ones for 100; the expand clause pulls
      // one extended property per message.
      string requestUri = string.Format("{0}messages?{1}{2}&$select={3}&{4}", (object) format, (object) param.ziowgjch(), (object) "$expand=singleValueExtendedProperties($filter=Id eq 'LONG 0x0E08')", (object) s, (!fullInfo ? (object) "$top=500" : (object) "$top=100"));
      List<MailInfo> mailInfos = new List<MailInfo>();
      do
      {
        this.zssvwawp(requestUri, "GET", (byte[]) null);
        string response = await this.zntndcgd.zuyfhmnw();
        // zfifhnhs adds the parsed items to mailInfos and returns the next request URI; a null or
        // empty result ends the loop.
        requestUri = zwvtxldn.zfifhnhs(response, fullInfo, ref mailInfos);
      }
      while (!string.IsNullOrEmpty(requestUri));
      return mailInfos.ToArray();
    }

    public async Task<List<Imap4Folder>> ListFoldersAsync(
      string parentId, bool detectInbox)
    {
      string format = string.IsNullOrEmpty(parentId) ? string.Format("{0}mailFolders?$top=128", (object) this.zowicuuj) : string.Format("{0}mailFolders/{1}/childFolders?$top=128", (object) this.zowicuuj, (object) parentId);
      this.zssvwawp(format, "GET", (byte[]) null);
      string json = await this.zntndcgd.zuyfhmnw();
      List<Imap4Folder> folders = GraphFolderParser.ParseFolders(json);
      for (int i = 0; i < folders.Count; ++i)
      {
        Imap4Folder folder = folders[i];
        if (folder.zgbvkmun)
        {
          Imap4Folder imap4Folder = folder;
          List<Imap4Folder> childFolders = await this.zssvwaww(folder.UID, false);
          imap4Folder.zgbvkmul = childFolders;
        }
        folder.zpgkuwva();
        if (detectInbox)
        {
          // The match ignores case, so Inbox or INBOX also sets the default folder.
          if (string.Compare(folder.Name, "inbox", true) == 0)
          {
            this.zntndcgh = folder.FullPath;
            this.zntndcgg = folder.UID;
          }
        }
      }
      return folders;
    }

    public async Task SelectInboxAsync()
    {
      string format = string.Format("{0}mailFolders/inbox", (object) this.zowicuuj);
      this.zssvwawp(format, "GET", (byte[]) null);
      await this.zntndcgd.zuyfhmnw();
    }
}
