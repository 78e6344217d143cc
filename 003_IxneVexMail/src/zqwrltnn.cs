using System;
using System.Collections.Generic;
using System.Net.Sockets;
using IxneVexMail;

internal class zqwrltnn : zqwrltod
{
    /// <summary>
    /// Backing field for zykyrcwk; EnsureConnected reads it through that property before any
    /// request.
    /// </summary>
    private bool _connected;

    public bool zykyrcwk
    {
        get
        {
            return this._connected;
        }

        private set
        {
            this._connected = value;
        }
    }

    public string zykyrcwl
    {
        get
        {
            return this._inboxPath;
        }
    }

    private MailServer _server;

    private zqwrltoc _http;

    private MailClient _client;

    /// <summary>
    /// Used as the folder segment in inbox URLs; the default "inbox" applies until a folder listing
    /// or zvoqtxgp replaces it.
    /// </summary>
    private string _inboxId = "inbox";

    private string _inboxPath = "inbox";

    /// <summary>
    /// Cached result of BuildBaseUrl, cleared by zvoqtxfu so the next connection rebuilds it from
    /// the new server.
    /// </summary>
    private string _baseUrl;

    public zqwrltnn(MailClient protocol)
    {
        this._client = protocol;
    }

    public void zvoqtxft(Imap4Folder folder, byte[] emailData)
    {
        // The message is posted to the messages collection, not to the folder, so it is moved into
        // place afterwards.
        string text = string.Format("{0}messages", this.BaseUrl);
        this.EnsureConnected();
        this.SendRequest(text, "POST", "text/plain");
        // The raw message bytes go out as base64 text, matching the "text/plain" content type set
        // above.
        string text2 = Convert.ToBase64String(emailData);
        this._http.zsramdtu(text2);
        MailInfo mailInfo = zqwrltnr.zbubwpqn(this._http.zsramdtw(), false);
        // The MailInfo built from the POST response supplies the id the move request needs.
        this.zvoqtxgk(mailInfo, folder);
    }

    public void zvoqtxft(Imap4Folder folder, byte[] emailData, string query)
    {
        this.zvoqtxft(folder, emailData);
    }

    public void zvoqtxft(Imap4Folder folder, byte[] emailData, string query, DateTime savedTime)
    {
        this.zvoqtxft(folder, emailData);
    }

    public void zvoqtxfu()
    {
        // Resetting the cached URL and the flag first means any later call throws until zvoqtxfq
        // runs again.
        this._baseUrl = null;
        this.zykyrcwk = false;
        if (this._http != null)
        {
            this._http.zsramdub();
            this._http = null;
        }
    }

    public void zvoqtxfq(MailServer server)
    {
        // Any existing session is torn down before the new _http is created.
        this.zvoqtxfu();
        this._http = new zqwrltoc(this._client, server);
        this._server = server;
        // If this request throws, zykyrcwk stays false as set by zvoqtxfu, so the instance remains
        // unusable even though _http is assigned.
        this.VerifyInbox();
        this.zykyrcwk = true;
        // These client calls run only after the inbox check has succeeded.
        this._client.zcxciicj();
        this._client.zcxciick();
    }

    public Imap4Folder[] zvoqtxgd()
    {
        this.EnsureConnected();
        return this.GetFolderList(null, true).ToArray();
    }

    private void VerifyInbox()
    {
        string text = string.Format("{0}mailFolders/inbox", this.BaseUrl);
        this.SendRequest(text, "GET", null);
        this._http.zsramdtw();
    }

    private List<Imap4Folder> GetFolderList(string parentFolder, bool topLevel)
    {
        // An empty parent gives the root folder list; otherwise the parent's UID selects its
        // childFolders. Each level is a single request of at most 128 entries.
        string text = string.IsNullOrEmpty(parentFolder) ? string.Format("{0}mailFolders?$top=128", this.BaseUrl) : string.Format("{0}mailFolders/{1}/childFolders?$top=128", this.BaseUrl, parentFolder);
        this.SendRequest(text, "GET", null);
        List<Imap4Folder> folders = zqwrltnp.zvhsgxcq(this._http.zsramdtw());
        for (int num = 0; num < folders.Count; num++)
        {
            Imap4Folder imap4Folder = folders[num];
            // Folders with zxnnkhsr set get their children loaded recursively, with topLevel
            // false, before ztjyloat is called on them.
            if (imap4Folder.zxnnkhsr)
            {
                imap4Folder.zxnnkhsp = this.GetFolderList(imap4Folder.UID, false);
            }
            imap4Folder.ztjyloat();
            // Only root-level folders can update the inbox, so a nested folder named "Inbox" is
            // ignored; the name match ignores case.
            if (topLevel)
            {
                if (string.Compare(imap4Folder.Name, "inbox", true) == 0)
                {
                    this._inboxPath = imap4Folder.FullPath;
                    this._inboxId = imap4Folder.UID;
                }
            }
        }
        return folders;
    }

    public void zvoqtxfv(MailInfo mail, Imap4Folder targetFolder)
    {
        string text = string.Format("{0}messages/{1}/copy", this.BaseUrl, mail.UIDL);
        this.EnsureConnected();
        // The body names the destination folder by its UID; the original message stays where it
        // is.
        this.SendRequest(text, "POST", "application/json");
        this._http.zsramdts(zqwrltnq.zatbqhpg(targetFolder.UID));
        this._http.zsramdtw();
    }

    public Imap4Folder zvoqtxfw(Imap4Folder parentFolder, string name)
    {
        // A null parent creates the folder at the root of the mailbox.
        string url = (parentFolder != null) ? string.Format("{0}mailFolders/{1}/childFolders", this.BaseUrl, parentFolder.UID) : string.Format("{0}mailFolders", this.BaseUrl);
        this.EnsureConnected();
        this.SendRequest(url, "POST", "application/json");
        this._http.zsramdts(zqwrltno.zdaeinbw(name));
        return zqwrltnp.zvhsgxcu(this._http.zsramdtw());
    }

    public void zvoqtxfx(MailInfo mail)
    {
        string url = string.Format("{0}messages/{1}", this.BaseUrl, mail.UIDL);
        this.EnsureConnected();
        this.SendRequest(url, "DELETE", null);
        this._http.zsramdtw();
    }

    public void zvoqtxfy(Imap4Folder folder)
    {
        string url = string.Format("{0}mailFolders/{1}", this.BaseUrl, folder.UID);
        this.EnsureConnected();
        this.SendRequest(url, "DELETE", null);
        this._http.zsramdtw();
    }

    public bool zvoqtxfz(Imap4Folder folder)
    {
        // Any exception, including the one from EnsureConnected, counts as "folder does not exist"
        // and yields false.
        bool result;
        try
        {
            string url = string.Format("{0}mailFolders/{1}", this.BaseUrl, folder.UID);
            this.EnsureConnected();
            this.SendRequest(url, "GET", null);
            this._http.zsramdtw();
            result = true;
        }
        catch
        {
            result = false;
        }
        return result;
    }

    public void zvoqtxga()
    {
    }

    public CategoryCollection zvoqtxgb(MailInfo mail)
    {
        string url = string.Format("{0}messages/{1}/?$select=categories", this.BaseUrl, mail.UIDL);
        this.EnsureConnected();
        this.SendRequest(url, "GET", null);
        CategoryCollection categories = zqwrltnp.zvhsgxcr(this._http.zsramdtw());
        // mail.Categories gets a fresh collection holding the same items, while the parsed
        // collection itself is returned.
        mail.Categories = new CategoryCollection();
        for (int num = 0; num < categories.Count; num++)
        {
            mail.Categories.Add(categories[num]);
        }
        return categories;
    }

    public Imap4Folder[] zvoqtxgc()
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public Mail zvoqtxge(MailInfo mail)
    {
        // "$value" asks for the raw MIME content; zsramdua receives the mail as well as reading
        // the bytes.
        string url = string.Format("{0}messages/{1}/$value", this.BaseUrl, mail.UIDL);
        this.EnsureConnected();
        this.SendRequest(url, "GET", null);
        byte[] array = this._http.zsramdua(mail);
        Mail result = this._client.zcxciicv(array);
        // Size records the length of the downloaded bytes.
        mail.Size = array.Length;
        return result;
    }

    public int zvoqtxgf()
    {
        // Reads the current inbox folder resource and takes a count from it through zvhsgxct.
        string url = string.Format("{0}mailFolders/{1}", this.BaseUrl, this._inboxId);
        this.EnsureConnected();
        this.SendRequest(url, "GET", null);
        return zqwrltnp.zvhsgxct(this._http.zsramdtw());
    }

    public byte[] zvoqtxgg(MailInfo mail)
    {
        // Only headers and address fields are selected; zbubwpqj turns that result into the
        // returned bytes.
        string url = string.Format("{0}messages/{1}/?$select=internetMessageHeaders,from,toRecipients,ccRecipients", this.BaseUrl, mail.UIDL);
        this.EnsureConnected();
        this.SendRequest(url, "GET", null);
        return zqwrltnr.zbubwpqj(this._http.zsramdtw());
    }

    public MailInfo[] zvoqtxgh(GetMailInfosParamType param)
    {
        return this.GetMailInfos(param, false);
    }

    private MailInfo[] GetMailInfos(GetMailInfosParamType param, bool getMailId)
    {
        this.EnsureConnected();
        // With getMailId the query asks for full envelope fields; without it, only id and read
        // state. For example, GetCategories plus GetFollowUpFlag without getMailId gives
        // "id,isRead,categories,flag".
        string text3 = getMailId ? "id,isRead,receivedDateTime,subject,sender,from,replyTo,toRecipients,ccRecipients,internetMessageId" : "id,isRead";
        if ((param.GetMailInfosOptions & GetMailInfosOptionType.GetCategories) == GetMailInfosOptionType.GetCategories)
        {
            text3 += ",categories";
        }
        if ((param.GetMailInfosOptions & GetMailInfosOptionType.GetFollowUpFlag) == GetMailInfosOptionType.GetFollowUpFlag)
        {
            text3 += ",flag";
        }
        // IncludeAllFolders queries messages across the whole mailbox; otherwise only the current
        // inbox folder is queried.
        string text2 = ((param.GetMailInfosOptions & GetMailInfosOptionType.IncludeAllFolders) == GetMailInfosOptionType.IncludeAllFolders) ? this.BaseUrl : string.Format("{0}mailFolders/{1}/", this.BaseUrl, this._inboxId);
        // The page size is 100 for full envelopes and 500 for id-only listings. The expand clause
        // attaches one single-value extended property to each message.
        string text = string.Format("{0}messages?{1}{2}&$select={3}&{4}", text2, param.zqjoiezf(), "$expand=singleValueExtendedProperties($filter=Id eq 'LONG 0x0E08')", text3, getMailId ? "$top=100" : "$top=500");
        List<MailInfo> list = new List<MailInfo>();
        // zbubwpqm appends each page's items to list and returns the next page URL; an empty or
        // null result ends the loop.
        while (!string.IsNullOrEmpty(text))
        {
            this.SendRequest(text, "GET", null);
            text = zqwrltnr.zbubwpqm(this._http.zsramdtw(), getMailId, ref list);
        }
        return list.ToArray();
    }

    public void zvoqtxgi()
    {
        this.zvoqtxfu();
        this._client.zcxciicm();
    }

    public void zvoqtxgj(MailInfo mail, bool read)
    {
        // When the stored state already matches, no request is sent.
        if (mail.Read == read)
        {
            return;
        }
        string url = string.Format("{0}messages/{1}/", this.BaseUrl, mail.UIDL);
        this.EnsureConnected();
        this.SendRequest(url, "PATCH", "application/json");
        this._http.zsramdts(zqwrltnq.zatbqhpi(read));
        this._http.zsramdtw();
        // The local read flag changes only after zsramdtw returns without throwing.
        mail.Read = read;
    }

    public void zvoqtxgk(MailInfo mail, Imap4Folder targetFolder)
    {
        string text = string.Format("{0}messages/{1}/move", this.BaseUrl, mail.UIDL);
        this.EnsureConnected();
        this.SendRequest(text, "POST", "application/json");
        this._http.zsramdts(zqwrltnq.zatbqhph(targetFolder.UID));
        this._http.zsramdtw();
    }

    public void zvoqtxgl()
    {
    }

    public void zvoqtxgm()
    {
        // Same teardown as zvoqtxgi: the session is closed and then the client's zcxciicm is
        // called.
        this.zvoqtxfu();
        this._client.zcxciicm();
    }

    public void zvoqtxgn(Imap4Folder folder, string newFolderName)
    {
        string url = string.Format("{0}mailFolders/{1}", this.BaseUrl, folder.UID);
        this.EnsureConnected();
        this.SendRequest(url, "PATCH", "application/json");
        this._http.zsramdts(zqwrltno.zdaeinbx(newFolderName));
        this._http.zsramdtw();
        // The folder's local name is updated only after the server call completes.
        folder.ztjyloas(newFolderName);
    }

    public void zvoqtxgo()
    {
    }

    /// <summary>
    /// Switches the inbox used by later listing and count calls without any server request, though
    /// a connection is still required. A later root folder listing can overwrite it again.
    /// </summary>
    public void zvoqtxgp(Imap4Folder folder)
    {
        this.EnsureConnected();
        this._inboxId = folder.UID;
        this._inboxPath = folder.FullPath;
    }

    public void zvoqtxgq(MailInfo mail, CategoryCollection categories)
    {
        string url = string.Format("{0}messages/{1}", this.BaseUrl, mail.UIDL);
        this.EnsureConnected();
        this.SendRequest(url, "PATCH", "application/json");
        this._http.zsramdts(categories.zgsceuby());
        this._http.zsramdtw();
        mail.Categories = new CategoryCollection();
        for (int num = 0; num < categories.Count; num++)
        {
            mail.Categories.Add(categories[num]);
        }
    }

    public void zvoqtxgr(MailInfo mail, string followUpFlag)
    {
        string url = string.Format("{0}messages/{1}", this.BaseUrl, mail.UIDL);
        this.EnsureConnected();
        this.SendRequest(url, "PATCH", "application/json");
        // The flag status string is inserted into the JSON body as given, without escaping.
        string data = string.Format("{{\"flag\": {{flagStatus: \"{0}\"}}}}", followUpFlag);
        this._http.zsramdts(data);
        this._http.zsramdtw();
        mail.FollowUpFlag = followUpFlag;
    }

    public string zvoqtxgs(MailInfo mail)
    {
        string url = string.Format("{0}messages/{1}/?$select=flag", this.BaseUrl, mail.UIDL);
        this.EnsureConnected();
        this.SendRequest(url, "GET", null);
        string text = zqwrltnp.zvhsgxcs(this._http.zsramdtw());
        // A missing flag is stored and returned as "notFlagged".
        mail.FollowUpFlag = (string.IsNullOrEmpty(text) ? "notFlagged" : text);
        return mail.FollowUpFlag;
    }

    /// <summary>
    /// The new read state is the Seen flag, not mail.Read. The request is skipped when mail.Read
    /// already equals that target.
    /// </summary>
    public void zvoqtxgt(MailInfo mail)
    {
        // Example: Flags containing Seen gives read = true, so a mail with Read false is patched
        // to read.
        bool read = (mail.Flags & MailFlagsType.Seen) == MailFlagsType.Seen;
        this.zvoqtxgj(mail, read);
    }

    /// <summary>
    /// Callers write any request body and call zsramdtw only after this returns, so the order is
    /// target URL, method, optional content type, then zsramdtr.
    /// </summary>
    private void SendRequest(string url, string method, string contentType)
    {
        this._http.zsramdtp(url);
        this._http.zlgqvfsk.Method = method;
        // GET and DELETE pass null, so no content type is set for them.
        if (!string.IsNullOrEmpty(contentType))
        {
            this._http.zlgqvfsk.ContentType = contentType;
        }
        this._http.zsramdtr();
    }

    private string BaseUrl
    {
        get
        {
            if (this._baseUrl != null)
            {
                return this._baseUrl;
            }
            // When _baseUrl is unset, every access calls BuildBaseUrl, which caches only in its
            // later branches.
            return this.BuildBaseUrl();
        }
    }

    private string BuildBaseUrl()
    {
        string server = this._server.Server;
        if (server.Length == 0)
        {
            // These two early returns do not store _baseUrl, so they are rebuilt on each access.
            return string.Format("https://graph.microsoft.com/v1.0/users/{0}/", string.IsNullOrEmpty(this._server.Alias) ? this._server.User : this._server.Alias);
        }
        // The full Graph users prefix, matched ignoring case, just gets the alias or user
        // appended.
        if (string.Compare(server, "https://graph.microsoft.com/v1.0/users/", true) == 0)
        {
            return string.Format("{0}{1}/", server, string.IsNullOrEmpty(this._server.Alias) ? this._server.User : this._server.Alias);
        }
        // A value with no slash is treated as a bare host and gets the versioned users path
        // appended.
        if (server.IndexOf("/") == -1)
        {
            server += string.Format("/v1.0/users/{0}/", string.IsNullOrEmpty(this._server.Alias) ? this._server.User : this._server.Alias);
        }
        // This prefix check is case-sensitive; a value already starting with "http" is kept as is.
        if (string.Compare(server, 0, "http", 0, "http".Length) != 0)
        {
            server = "https://" + server;
        }
        this._baseUrl = server;
        return this._baseUrl;
    }

    private void EnsureConnected()
    {
        // Guards every operation, since _http is null after zvoqtxfu and before zvoqtxfq.
        if (!this.zykyrcwk)
        {
            throw new SocketException(10057);
        }
    }

    public void zvoqtxgu(MailInfo mail)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public void zvoqtxgv(MailInfo mail, string localEmlFile)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public void zvoqtxgw(Imap4Folder folder)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public void zvoqtxgx(Imap4Folder folder)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public MailInfo[] zvoqtxgy(string imapQuery)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public string zvoqtxgz(string query)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public string zvoqtxha(Imap4Folder folder)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public MailInfo[] zvoqtxhb(GetMailInfosParamType param)
    {
        return this.GetMailInfos(param, true);
    }

    public bool zkxmmupr(int faltyUid)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public void zkxmmups()
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public bool zkxmmupt()
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public bool zvoqtxhc(int deviceUid)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    /// <summary>
    /// Maps a fixed set of input values to output values; any value not listed returns -1.
    /// </summary>
    internal static int zkxmmupu(int value)
    {
        switch (value)
        {
            case 160:
                return 54;
            case 164:
                return 53;
            case 171:
                return -30;
            case 172:
                return 51;
            case 173:
                return 25;
            case 175:
                return -23;
            case 177:
                return 28;
            case 178:
                return -20;
            case 179:
                return -26;
            case 180:
                return 12;
            case 189:
                return -22;
            default:
                return -1;
        }
    }
}
