using System;
using System.Collections.Generic;
using IxneVexMail;

internal partial class zwvtxldh : zwvtxldz
{
    private void zlyptgzi(MailInfo info)
    {
        string strUrl = String.Format("{0}messages/{1}?format=metadata", zpwwwynb, info.UIDL);
        zlyptgzt();
        zlyptgzr(strUrl, "GET", null);
    }

    public void zssvwaxt()
    {
        return;
    }

    public void zssvwaxu()
    {
        zssvwaxc();
        zmcvlxei.zytylduh();
    }

    public void zssvwaxq()
    {
        zssvwaxc();
        zmcvlxei.zytylduh();
    }

    public void zssvwaxw()
    {
        return;
    }

    /// <summary>
    /// bPeek is true exactly when Seen is absent from Flags.
    /// </summary>
    public void zssvwayb(MailInfo info)
    {
        bool bPeek = !((info.Flags & MailFlagsType.Seen) == MailFlagsType.Seen);
        zssvwaxr(info, bPeek);
    }

    public void zssvwaxx(Imap4Folder folder)
    {
        zlyptgzt();

        zmcvlxel = folder.FullPath;
        zmcvlxek = folder.UID;
    }

    /// <summary>
    /// Lists all matching messages, numbers them from 1 in list order, then sets Read. When
    /// ziowgjck() or ziowgjcj() is true, every entry gets the same Read value and no second request
    /// is made.
    /// </summary>
    public MailInfo[] zssvwaxp(GetMailInfosParamType param)
    {
        MailInfo[] arrayMailInfo = zlyptgzj(param, false);

        for (int i = 0; i < arrayMailInfo.Length; i++)
        {
            arrayMailInfo[i].Index = i + 1; //One based
        }

        // Returning here skips the unread listing when there is nothing to mark.
        if (arrayMailInfo.Length == 0)
        {
            return arrayMailInfo;
        }

        if (param.ziowgjck())
        {
            for (int i = 0; i < arrayMailInfo.Length; i++)
            {
                arrayMailInfo[i].Read = true;
            }
            return arrayMailInfo;
        }
        else if (param.ziowgjcj())
        {
            for (int i = 0; i < arrayMailInfo.Length; i++)
            {
                arrayMailInfo[i].Read = false;
            }
            return arrayMailInfo;
        }

        //Check unread mails
        MailInfo[] unreadInfos = zlyptgzj(param, true);

        // A second, unread-only listing with the same filter decides Read. Only entries whose UIDL
        // appears there are set to false; the rest keep the value the parser gave them. A repeated
        // UIDL is added once, so Add never throws.
        Dictionary<string, int> dictUnread = new Dictionary<string, int>();
        foreach (MailInfo info in unreadInfos)
        {
            if (!dictUnread.ContainsKey(info.UIDL))
            {
                dictUnread.Add(info.UIDL, 0);
            }
        }

        for (int i = 0; i < arrayMailInfo.Length; i++)
        {
            MailInfo info = arrayMailInfo[i];
            if (dictUnread.ContainsKey(info.UIDL))
            {
                info.Read = false;
            }
        }

        return arrayMailInfo;
    }

    public MailInfo[] zssvwayj(GetMailInfosParamType param)
    {
        return zlyptgzj(param, false);
    }

    /// <summary>
    /// Pages through the messages endpoint, 100 per request, until no nextPageToken comes back.
    /// labelIds is left empty when IncludeAllFolders is set; otherwise it is the UID stored by
    /// zssvwaxx.
    /// </summary>
    private MailInfo[] zlyptgzj(GetMailInfosParamType param, bool unreadOnly)
    {
        zlyptgzt();

        int fetchCount = 100;
        string strFolder = ((param.GetMailInfosOptions & GetMailInfosOptionType.IncludeAllFolders) == GetMailInfosOptionType.IncludeAllFolders) ? String.Empty : zmcvlxek;
        string strSearch = param.ziowgjcl();

        // Unread filtering is appended to the query, e.g. "from:bob" becomes "from:bob is:unread".
        if (unreadOnly)
        {
            if (String.IsNullOrEmpty(strSearch))
            {
                strSearch = "is:unread";
            }
            else
            {
                strSearch = String.Format("{0} is:unread", strSearch);
            }
        }

        string strUrl = String.Format("{0}messages?maxResults={1}&labelIds={2}&q={3}", zpwwwynb, fetchCount, strFolder, strSearch);

        List<MailInfo> listMailInfo = new List<MailInfo>();

        //Google returns only 100 emails for per request.
        //Enumerate all messages in the specified label using the nextPageToken parameter
        while (!String.IsNullOrEmpty(strUrl))
        {
            zlyptgzr(strUrl, "GET", null);
            string nextPageToken = GmailApiResponse.ParseMailInfos(zmcvlxeh.zuyfhmnb(), false, ref listMailInfo);

            if (String.IsNullOrEmpty(nextPageToken))
            {
                break;
            }
            else
            {
                // Every later page repeats the same query and label and only adds pageToken.
                strUrl = String.Format("{0}messages?maxResults={1}&labelIds={2}&q={3}&pageToken={4}", zpwwwynb, fetchCount, strFolder, strSearch, nextPageToken);
            }
        }

        return listMailInfo.ToArray();
    }

    public Imap4Folder[] zssvwaxk()
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public CategoryCollection zssvwaxj(MailInfo info)
    {
        zlyptgzk(info);
        info.Categories = GmailApiResponse.ParseCategories(zmcvlxeh.zuyfhmnb());
        return info.Categories;
    }

    /// <summary>
    /// format=minimal is enough here because only the labels are parsed from the reply.
    /// </summary>
    private void zlyptgzk(MailInfo info)
    {
        string strUrl = String.Format("{0}messages/{1}?format=minimal", zpwwwynb, info.UIDL);
        zlyptgzt();
        zlyptgzr(strUrl, "GET", null);
    }

    /// <summary>
    /// The current labels are read first because the modify body is built from both the old and the
    /// new collection. info.Categories is replaced only after the response is read; if the request
    /// throws, it keeps the labels from that first read.
    /// </summary>
    public void zssvwaxy(MailInfo info, CategoryCollection categories)
    {
        CategoryCollection origin_categories = zssvwaxj(info);

        string strUrl = String.Format("{0}messages/{1}/modify", zpwwwynb, info.UIDL);
        zmcvlxeh.zuyfhmmx(zwvtxldi.zonqgcmq(origin_categories, categories));
        zlyptgzt();
        zlyptgzr(strUrl, "POST", "application/json");
        zmcvlxeh.zuyfhmnb();
        info.Categories = categories;
    }

    public void zssvwaxz(MailInfo info, string value)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public string zssvwaya(MailInfo info)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public void zssvwayc(MailInfo info)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public void zssvwayd(MailInfo info, string value)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public void zssvwaye(Imap4Folder folder)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public void zssvwayf(Imap4Folder folder)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public MailInfo[] zssvwayg(string value)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public string zssvwayh(string value)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public string zssvwayi(Imap4Folder folder)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public bool zlyptgzl(int value)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public void zlyptgzm()
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public bool zlyptgzn()
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public bool zssvwayk(int value)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public Imap4Folder[] zssvwaxl()
    {
        return zlyptgzp().ToArray();
    }

    /// <summary>
    /// Builds the folder tree from the flat label list. Entries are keyed by ServerPath ignoring
    /// case, and the first entry for a path wins.
    /// </summary>
    private List<Imap4Folder> zlyptgzo(IEnumerable<Imap4Folder> enumerable)
    {
        Dictionary<string, Imap4Folder> dictFolder = new Dictionary<string, Imap4Folder>(StringComparer.OrdinalIgnoreCase);
        foreach (Imap4Folder folder in enumerable)
        {
            if (!dictFolder.ContainsKey(folder.ServerPath))
            {
                dictFolder.Add(folder.ServerPath, folder);
            }
        }

        Imap4Folder parentFolder;
        foreach (Imap4Folder folder in enumerable)
        {
            if (String.IsNullOrEmpty(folder.zgbvkmuo))
            {
                continue;
            }

            if (dictFolder.ContainsKey(folder.zgbvkmuo))
            {
                continue;
            }

            //Create virtual parent folder
            string strFullPath = folder.zgbvkmuo;
            // A parent missing from the list is filled in with NoSelect folders up to the top,
            // e.g. a parent of "A/B/C" adds "A/B/C", "A/B" and "A" unless already present. The
            // walk continues past existing entries, so every ancestor is covered.
            while (true)
            {
                int index = strFullPath.LastIndexOf('/');
                string strName = (index != -1) ? strFullPath.Substring(index + 1) : strFullPath;

                parentFolder = new Imap4Folder(strFullPath);
                parentFolder.Name = strName;
                // FullPath uses backslashes, so "A/B/C" becomes "A\B\C", while strFullPath passed
                // to the constructor keeps the slashes.
                parentFolder.FullPath = strFullPath.Replace('/', '\\'); //normalize
                //Unable to create or delete virtual parent folder
                parentFolder.NoSelect = true;

                if (dictFolder.ContainsKey(parentFolder.ServerPath))
                {
                    //The virtual parent folder already exists
                }
                else
                {
                    dictFolder.Add(parentFolder.ServerPath, parentFolder);
                }

                if (index == -1) break;

                //Check parent's parent
                strFullPath = strFullPath.Substring(0, index);
            }
        }

        //Find the root virtual folder
        List<Imap4Folder> listFolder = new List<Imap4Folder>();
        // Folders with an empty zgbvkmuo become roots; every other folder is added to zgbvkmul of
        // the entry its zgbvkmuo names. The Inbox match ignores case.
        foreach (string key in dictFolder.Keys)
        {
            Imap4Folder folder = dictFolder[key];
            if (String.IsNullOrEmpty(folder.zgbvkmuo))
            {
                if (String.Compare(folder.ServerPath, "Inbox", true) == 0)
                {
                    folder.zgbvkmup = true;
                }

                listFolder.Add(folder);
            }
            else
            {
                if (dictFolder.ContainsKey(folder.zgbvkmuo))
                {
                    dictFolder[folder.zgbvkmuo].zgbvkmul.Add(folder);
                }
            }
        }

        return listFolder;
    }

    private List<Imap4Folder> zlyptgzp()
    {
        string strUrl = String.Format("{0}labels", zpwwwynb);

        zlyptgzr(strUrl, "GET", null);
        List<Imap4Folder> listFolder = GmailApiResponse.ParseFolders(zmcvlxeh.zuyfhmnb());

        return zlyptgzo(listFolder);
    }

    private void zlyptgzq()
    {
        string strUrl = String.Format("{0}labels/INBOX", zpwwwynb);
        zlyptgzr(strUrl, "GET", null);
        zmcvlxeh.zuyfhmnb();
    }

    /// <summary>
    /// ContentType is left untouched when none is given, as for GET.
    /// </summary>
    private void zlyptgzr(string strUrl, string strMethod, string strContentType)
    {
        zmcvlxeh.zuyfhmmu(strUrl);
        zmcvlxeh.zlcoocxg.Method = strMethod;
        if (!String.IsNullOrEmpty(strContentType))
        {
            zmcvlxeh.zlcoocxg.ContentType = strContentType;
        }
        zmcvlxeh.zuyfhmmw();
    }

    private string zpwwwynb
    {
        get
        {
            if (this.zmcvlxem != null)
            {
                return this.zmcvlxem;
            }
            else
            {
                return zlyptgzs();
            }
        }
    }

    private string zlyptgzs()
    {
        string strServer = zmcvlxeg.Server;
        if (String.IsNullOrEmpty(strServer))
        {
            return String.Format("https://gmail.googleapis.com/gmail/v1/users/{0}/", (!String.IsNullOrEmpty(zmcvlxeg.Alias)) ? zmcvlxeg.Alias : zmcvlxeg.User);
        }

        if (String.Compare(strServer, "https://gmail.googleapis.com/gmail/v1/users/", true) == 0)
        {
            return String.Format("{0}/{1}/", strServer, (!String.IsNullOrEmpty(zmcvlxeg.Alias)) ? zmcvlxeg.Alias : zmcvlxeg.User);
        }

        //if it is not well-format URL, append gmail URL, e.g. server = gmail.googleapis.com
        if (strServer.IndexOf("/") == -1)
        {
            strServer += String.Format("/gmail/v1/users/{0}/", (!String.IsNullOrEmpty(zmcvlxeg.Alias)) ? zmcvlxeg.Alias : zmcvlxeg.User);
        }

        if (String.Compare(strServer, 0, "http", 0, "http".Length) != 0)
        {
            strServer = "https://" + strServer;
        }

        // Only this path caches; the two earlier returns are rebuilt on each access of zpwwwynb.
        zmcvlxem = strServer;
        return zmcvlxem;
    }

    /// <summary>
    /// Without a connection, callers fail here with a SocketException of code NotConnected before
    /// any request is sent.
    /// </summary>
    private void zlyptgzt()
    {
        if (!zxbqnety)
        {
            System.Net.Sockets.SocketException ex = new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.NotConnected);   //10057
            throw ex;
        }
    }
}
