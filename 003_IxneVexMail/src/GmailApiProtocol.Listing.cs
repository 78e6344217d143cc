/*
 * Implements the listing, folder and category parts of a mail protocol handler over the Gmail REST
 * API. Each request builds a URL under BaseUrl and goes out through SendRequest on the shared http
 * object; the reply is then read with http.ReadResponse and given to a GmailApiResponse parser.
 * SelectFolder stores a label id that later ListMailInfos calls put into the labelIds query, so a
 * folder should be selected before listing. GetMailInfos pages through message lists and, unless
 * an option decides the answer, makes a second unread-only listing to set Read. Labels are turned
 * into a tree, with placeholder parents made for missing ancestors, and many IMAP-style members
 * just throw.
 */
using System;
using System.Collections.Generic;
using IxneVexMail;
namespace IxneVexMail;

internal partial class GmailApiProtocol : IMailProtocolHandler
{
    /// <summary>
    /// Asks only for header data of the message named by its UIDL; this method does not read the
    /// reply, so whoever calls it must call http.ReadResponse next.
    /// </summary>
    private void PrepareMetadataRequest(MailInfo info)
    {
        string strUrl = String.Format("{0}messages/{1}?format=metadata", BaseUrl, info.UIDL);
        EnsureConnected();
        SendRequest(strUrl, "GET", null);
    }

    public void Noop()
    {
        return;
    }

    public void Quit()
    {
        // Close runs before RaiseQuit, so listeners are told of the quit after the connection is
        // shut; Logout below does the same two steps.
        Close();
        mailClient.RaiseQuit();
    }

    public void Logout()
    {
        Close();
        mailClient.RaiseQuit();
    }

    public void Reset()
    {
        return;
    }

    /// <summary>
    /// bPeek is true exactly when Seen is in Flags.
    /// </summary>
    public void ClearMailFlags(MailInfo info)
    {
        bool bPeek = (info.Flags & MailFlagsType.Seen) == MailFlagsType.Seen;
        MarkAsRead(info, bPeek);
    }

    public void SelectFolder(Imap4Folder folder)
    {
        // The check throws before any field changes, so a failed call leaves the earlier selection
        // in place.
        EnsureConnected();

        currentFolderPath = folder.FullPath;
        // In this file only currentLabelId is read, by ListMailInfos, which puts it in the
        // labelIds query.
        currentLabelId = folder.UID;
    }

    /// <summary>
    /// Lists all matching messages, numbers them from 1 in list order, then sets Read. When
    /// the ReadOnly or NewOnly option is set, every entry gets the same Read value and no second request
    /// is made.
    /// </summary>
    public MailInfo[] GetMailInfos(GetMailInfosParamType param)
    {
        MailInfo[] arrayMailInfo = ListMailInfos(param, false);

        for (int i = 0; i < arrayMailInfo.Length; i++)
        {
            arrayMailInfo[i].Index = i + 1; //One based
        }

        // An empty list returns before the option checks, so no unread listing is requested for
        // it.
        if (arrayMailInfo.Length == 0)
        {
            return arrayMailInfo;
        }

        // ReadOnly is tested first, so when both ReadOnly and NewOnly are set every entry gets
        // Read = true.
        if ((param.GetMailInfosOptions & GetMailInfosOptionType.ReadOnly) == GetMailInfosOptionType.ReadOnly)
        {
            for (int i = 0; i < arrayMailInfo.Length; i++)
            {
                arrayMailInfo[i].Read = true;
            }
            return arrayMailInfo;
        }
        else if ((param.GetMailInfosOptions & GetMailInfosOptionType.NewOnly) == GetMailInfosOptionType.NewOnly)
        {
            for (int i = 0; i < arrayMailInfo.Length; i++)
            {
                arrayMailInfo[i].Read = false;
            }
            return arrayMailInfo;
        }

        //Check unread mails
        MailInfo[] unreadInfos = ListMailInfos(param, true);

        // The dictionary serves as a set of unread UIDLs; the stored value is never read, and a
        // UIDL that appears twice is added once.
        Dictionary<string, int> dictUnread = new Dictionary<string, int>();
        foreach (MailInfo info in unreadInfos)
        {
            if (!dictUnread.ContainsKey(info.UIDL))
            {
                dictUnread.Add(info.UIDL, 0);
            }
        }

        // For example, if the full listing gives a, b, c (indexes 1, 2, 3) and the unread listing
        // gives only b, then b.Read becomes false while a and c keep whatever Read value the
        // parser gave them.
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

    public MailInfo[] GetMailInfosEx(GetMailInfosParamType param)
    {
        // The list with its numbers and read state; the bare id listing reads every mail as read.
        return GetMailInfos(param);
    }

    /// <summary>
    /// Pages through the messages endpoint, 100 per request, until no nextPageToken comes back.
    /// labelIds is left empty when IncludeAllFolders is set; otherwise it is the UID stored by
    /// SelectFolder.
    /// </summary>
    private MailInfo[] ListMailInfos(GetMailInfosParamType param, bool unreadOnly)
    {
        EnsureConnected();

        int fetchCount = 100;
        // With IncludeAllFolders the labelIds parameter is sent empty; otherwise it holds the
        // label from the last SelectFolder call.
        string strFolder = ((param.GetMailInfosOptions & GetMailInfosOptionType.IncludeAllFolders) == GetMailInfosOptionType.IncludeAllFolders) ? String.Empty : currentLabelId;
        string strSearch = param.BuildGmailQuery();

        // The unread filter is added to the query built from param: an empty query becomes
        // "is:unread", and a query "from:x" becomes "from:x is:unread".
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

        // The search text goes into the URL exactly as built here.
        string strUrl = String.Format("{0}messages?maxResults={1}&labelIds={2}&q={3}", BaseUrl, fetchCount, strFolder, strSearch);

        List<MailInfo> listMailInfo = new List<MailInfo>();

        //Google returns only 100 emails for per request.
        //Enumerate all messages in the specified label using the nextPageToken parameter
        while (!String.IsNullOrEmpty(strUrl))
        {
            SendRequest(strUrl, "GET", null);
            // The same list is passed by ref for every page, and the parser returns the token for
            // the next page, or an empty one on the last page.
            string nextPageToken = GmailApiResponse.ParseMailInfos(http.ReadResponse(), false, ref listMailInfo);

            if (String.IsNullOrEmpty(nextPageToken))
            {
                break;
            }
            else
            {
                // Later pages repeat the same label and query and add the token; for 250 matching
                // messages this makes three requests (100, 100 and 50).
                strUrl = String.Format("{0}messages?maxResults={1}&labelIds={2}&q={3}&pageToken={4}", BaseUrl, fetchCount, strFolder, strSearch, nextPageToken);
            }
        }

        return listMailInfo.ToArray();
    }

    public Imap4Folder[] GetSubscribedFolders()
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public CategoryCollection GetMailCategories(MailInfo info)
    {
        // The GET sent by PrepareCategoriesRequest must come just before this read, because the
        // reply is taken from the shared http object.
        PrepareCategoriesRequest(info);
        info.Categories = GmailApiResponse.ParseCategories(http.ReadResponse());
        return info.Categories;
    }

    private void PrepareCategoriesRequest(MailInfo info)
    {
        string strUrl = String.Format("{0}messages/{1}?format=minimal", BaseUrl, info.UIDL);
        EnsureConnected();
        SendRequest(strUrl, "GET", null);
    }

    public void SetMailCategories(MailInfo info, CategoryCollection categories)
    {
        // The current categories are fetched first so that BuildCategoryChange can build the
        // modify body from both the old and the new set.
        CategoryCollection origin_categories = GetMailCategories(info);

        string strUrl = String.Format("{0}messages/{1}/modify", BaseUrl, info.UIDL);
        EnsureConnected();
        SendRequest(strUrl, "POST", "application/json");
        // The JSON body is written after Connect, so SendRequest's content type applies to this
        // POST.
        http.SendCommand(GmailRequestBody.BuildCategoryChange(origin_categories, categories));
        http.ReadResponse();
        // info.Categories is updated only after the modify reply has been read, so a failure that
        // throws earlier leaves it as it was.
        info.Categories = categories;
    }

    public void SetMailFlags(MailInfo info, string value)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public string GetMailFlags(MailInfo info)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public void Undelete(MailInfo info)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public void ChangeMailFlags(MailInfo info, string value)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public void SubscribeFolder(Imap4Folder folder)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public void UnsubscribeFolder(Imap4Folder folder)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public MailInfo[] SearchMail(string value)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public string SendCommand(string value)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public string GetFolderStatus(Imap4Folder folder)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public bool IsIdle(int value)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public void BreakIdle()
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public bool CheckGmailIdle()
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public bool WaitNewMail(int value)
    {
        throw new Exception("GmailApi protocol doesn't support this method!");
    }

    public Imap4Folder[] GetFolders()
    {
        // Only root folders are returned; deeper folders are reached through each folder's
        // SubFolderList.
        return GetFolderTree().ToArray();
    }

    private List<Imap4Folder> BuildFolderTree(IEnumerable<Imap4Folder> enumerable)
    {
        // Keys ignore case, and when two folders share a ServerPath the first one wins.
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
            if (String.IsNullOrEmpty(folder.ParentPath))
            {
                continue;
            }

            // Only the direct parent is checked; if it exists, its own ancestors are not looked at
            // here.
            if (dictFolder.ContainsKey(folder.ParentPath))
            {
                continue;
            }

            //Create virtual parent folder
            string strFullPath = folder.ParentPath;
            while (true)
            {
                int index = strFullPath.LastIndexOf('/');
                // For a ParentPath "A/B" the loop makes "A/B" with Name "B", then "A" with Name
                // "A", and stops when no '/' is left.
                string strName = (index != -1) ? strFullPath.Substring(index + 1) : strFullPath;

                parentFolder = new Imap4Folder(strFullPath);
                parentFolder.Name = strName;
                // FullPath uses backslashes, while the dictionary key and ServerPath keep the
                // slash form.
                parentFolder.FullPath = strFullPath.Replace('/', '\\'); //normalize
                //Unable to create or delete virtual parent folder
                parentFolder.NoSelect = true;

                // Siblings that share a missing ancestor reach the same path, and the first
                // placeholder made for it is kept.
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
        // Folders with an empty ParentPath become roots; every other folder is added to SubFolderList of
        // the entry its ParentPath names. The Inbox match ignores case.
        foreach (string key in dictFolder.Keys)
        {
            Imap4Folder folder = dictFolder[key];
            if (String.IsNullOrEmpty(folder.ParentPath))
            {
                if (String.Compare(folder.ServerPath, "Inbox", true) == 0)
                {
                    folder.IsInbox = true;
                }

                listFolder.Add(folder);
            }
            else
            {
                // A folder whose ParentPath matches no entry is neither a root nor a child, so it
                // does not appear in the tree.
                if (dictFolder.ContainsKey(folder.ParentPath))
                {
                    dictFolder[folder.ParentPath].SubFolderList.Add(folder);
                }
            }
        }

        return listFolder;
    }

    private List<Imap4Folder> GetFolderTree()
    {
        string strUrl = String.Format("{0}labels", BaseUrl);

        SendRequest(strUrl, "GET", null);
        // The label list is parsed in one read; unlike message listing, no page token is followed.
        List<Imap4Folder> listFolder = GmailApiResponse.ParseFolders(http.ReadResponse());

        return BuildFolderTree(listFolder);
    }

    private void ProbeInbox()
    {
        // Sends a GET for the INBOX label and reads the reply, keeping nothing from it.
        string strUrl = String.Format("{0}labels/INBOX", BaseUrl);
        SendRequest(strUrl, "GET", null);
        http.ReadResponse();
    }

    private void SendRequest(string strUrl, string strMethod, string strContentType)
    {
        // OpenGet sets up the request and Method then replaces the verb; the content type is set
        // only when one is given, and a request body has to be sent after Connect.
        http.OpenGet(strUrl);
        http.Request.Method = strMethod;
        if (!String.IsNullOrEmpty(strContentType))
        {
            http.Request.ContentType = strContentType;
        }
        http.Connect();
    }

    private string BaseUrl
    {
        get
        {
            if (this.baseUrl != null)
            {
                return this.baseUrl;
            }
            else
            {
                return BuildBaseUrl();
            }
        }
    }

    private string BuildBaseUrl()
    {
        string strServer = mailServer.Server;
        if (String.IsNullOrEmpty(strServer))
        {
            // With no server set, the default Gmail base is used, with Alias in place of User when
            // Alias is not empty, e.g. User "me" gives ".../users/me/".
            return String.Format("https://gmail.googleapis.com/gmail/v1/users/{0}/", (!String.IsNullOrEmpty(mailServer.Alias)) ? mailServer.Alias : mailServer.User);
        }

        if (String.Compare(strServer, "https://gmail.googleapis.com/gmail/v1/users/", true) == 0)
        {
            return String.Format("{0}{1}/", strServer, (!String.IsNullOrEmpty(mailServer.Alias)) ? mailServer.Alias : mailServer.User);
        }

        //if it is not well-format URL, append gmail URL, e.g. server = gmail.googleapis.com
        if (strServer.IndexOf("/") == -1)
        {
            strServer += String.Format("/gmail/v1/users/{0}/", (!String.IsNullOrEmpty(mailServer.Alias)) ? mailServer.Alias : mailServer.User);
        }

        if (String.Compare(strServer, 0, "http", 0, "http".Length) != 0)
        {
            strServer = "https://" + strServer;
        }

        // Only this path caches; the two earlier returns are rebuilt on each access of BaseUrl.
        baseUrl = strServer;
        return baseUrl;
    }

    private void EnsureConnected()
    {
        if (!IsConnected)
        {
            // The error code is the socket NotConnected value, so callers see a SocketException
            // rather than an HTTP error.
            throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.NotConnected);   //10057
        }
    }
}
