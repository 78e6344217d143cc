namespace IxneVexMail;
internal partial class MsGraphProtocol : IMailProtocolHandler
{
    public void SetMailCategories(IxneVexMail.MailInfo mailInfo, IxneVexMail.CategoryCollection categories)
    {
        string url = string.Format("{0}messages/{1}", BaseUrl, mailInfo.UIDL);
        // The state check comes before the URL is opened so nothing is sent when it fails.
        EnsureConnected();
        SendRequest(url, "PATCH", "application/json");
        _http.SendCommand(categories.ToGraphJson());
        _http.ReadResponse();
        // A fresh collection is filled from the argument rather than sharing the caller's
        // instance, and only after the PATCH response comes back.
        mailInfo.Categories = new IxneVexMail.CategoryCollection();
        for (int i = 0; i < categories.Count; i++)
        {
            mailInfo.Categories.Add(categories[i]);
        }
    }

    public void SetMailFlags(IxneVexMail.MailInfo mailInfo, string flag)
    {
        string url = string.Format("{0}messages/{1}", BaseUrl, mailInfo.UIDL);
        EnsureConnected();
        SendRequest(url, "PATCH", "application/json");
        // Doubled braces are literal JSON braces in the format string. The flag value is inserted
        // as is, with no escaping.
        string text = string.Format("{{\"flag\": {{flagStatus: \"{0}\"}}}}", flag);
        _http.SendCommand(text);
        _http.ReadResponse();
        // The local copy changes only after the response has been read, so a failed request leaves
        // it untouched.
        mailInfo.FollowUpFlag = flag;
    }

    public string GetMailFlags(IxneVexMail.MailInfo mailInfo)
    {
        string url = string.Format("{0}messages/{1}/?$select=flag", BaseUrl, mailInfo.UIDL);
        EnsureConnected();
        SendRequest(url, "GET", null);
        string text = GraphFolderParser.ParseFlagStatus(_http.ReadResponse());
        // An empty result from the flag query is stored as "notFlagged", so callers always get a
        // non-empty status.
        mailInfo.FollowUpFlag = ((!string.IsNullOrEmpty(text)) ? text : "notFlagged");
        return mailInfo.FollowUpFlag;
    }

    public void ClearMailFlags(IxneVexMail.MailInfo mailInfo)
    {
        // A message counts as read only when Seen is set, and that state is written, so a message
        // whose Flags lack Seen is set unread.
        bool flag = (mailInfo.Flags & IxneVexMail.MailFlagsType.Seen) == IxneVexMail.MailFlagsType.Seen;
        MarkAsRead(mailInfo, flag);
    }

    /// <summary>
    /// Prepares one request: the method and optional content type are set after the URL and before
    /// the final call, so a GET with no body sends no content type.
    /// </summary>
    private void SendRequest(string url, string strMethod, string strContentType)
    {
        _http.OpenGet(url);
        _http.Request.Method = strMethod;
        if (!string.IsNullOrEmpty(strContentType))
        {
            _http.Request.ContentType = strContentType;
        }
        _http.Connect();
    }

    /// <summary>
    /// The address is built on first use and then reused, so changes to the server, alias or user
    /// afterwards have no effect here.
    /// </summary>
    private string BaseUrl => (_baseUrl == null) ? BuildBaseUrl() : _baseUrl;

    /// <summary>
    /// Builds the per-user Graph base address and caches it. Every result ends in "/" so callers
    /// append "messages/..." directly.
    /// </summary>
    private string BuildBaseUrl()
    {
        // An empty server name gives the default Graph endpoint for the alias, or for the user
        // when the alias is empty.
        string text = _server.Server;
        if (text.Length == 0)
        {
            return string.Format("https://graph.microsoft.com/v1.0/users/{0}/", (!string.IsNullOrEmpty(_server.Alias)) ? _server.Alias : _server.User);
        }
        // The bare users endpoint, compared case-insensitively, only needs the mailbox name and a
        // trailing slash appended.
        if (string.Compare(text, "https://graph.microsoft.com/v1.0/users/", true) == 0)
        {
            return string.Format("{0}{1}/", text, (!string.IsNullOrEmpty(_server.Alias)) ? _server.Alias : _server.User);
        }
        // A value without any "/" is taken as a host name and gets the version and users path
        // appended, e.g. "graph.microsoft.com" becomes "graph.microsoft.com/v1.0/users/alias/".
        if (text.IndexOf("/") == -1)
        {
            text += string.Format("/v1.0/users/{0}/", (!string.IsNullOrEmpty(_server.Alias)) ? _server.Alias : _server.User);
        }
        if (string.Compare(text, 0, "http", 0, "http".Length) != 0)
        {
            text = "https://" + text;
        }
        // Any other value containing "/" is used as given, so it must already end in "/" for the
        // message URLs to be well formed.
        _baseUrl = text;
        return _baseUrl;
    }

    private void EnsureConnected()
    {
        // Every request checks this first and fails with socket error 10057 when the flag is not
        // set.
        if (!IsConnected)
        {
            throw new System.Net.Sockets.SocketException((int)System.Net.Sockets.SocketError.NotConnected);
        }
    }

    public void Undelete(IxneVexMail.MailInfo mailInfo)
    {
        // IMAP-only operations throw straight away for this protocol.
        throw new System.Exception("MsGraphApi protocol doesn't support this method!");
    }

    public void ChangeMailFlags(IxneVexMail.MailInfo mailInfo, string value)
    {
        throw new System.Exception("MsGraphApi protocol doesn't support this method!");
    }

    public void SubscribeFolder(IxneVexMail.Imap4Folder folder)
    {
        throw new System.Exception("MsGraphApi protocol doesn't support this method!");
    }

    public void UnsubscribeFolder(IxneVexMail.Imap4Folder folder)
    {
        throw new System.Exception("MsGraphApi protocol doesn't support this method!");
    }

    public IxneVexMail.MailInfo[] SearchMail(string value)
    {
        throw new System.Exception("MsGraphApi protocol doesn't support this method!");
    }

    public string SendCommand(string value)
    {
        throw new System.Exception("MsGraphApi protocol doesn't support this method!");
    }

    public string GetFolderStatus(IxneVexMail.Imap4Folder folder)
    {
        throw new System.Exception("MsGraphApi protocol doesn't support this method!");
    }

    public IxneVexMail.MailInfo[] GetMailInfosEx(IxneVexMail.GetMailInfosParamType parameters)
    {
        // The synchronous listing forwards to the shared helper with true as its second argument.
        return ListMailInfos(parameters, true);
    }

    public bool IsIdle(int value)
    {
        throw new System.Exception("MsGraphApi protocol doesn't support this method!");
    }

    public void BreakIdle()
    {
        throw new System.Exception("MsGraphApi protocol doesn't support this method!");
    }

    public bool CheckGmailIdle()
    {
        throw new System.Exception("MsGraphApi protocol doesn't support this method!");
    }

    public bool WaitNewMail(int value)
    {
        throw new System.Exception("MsGraphApi protocol doesn't support this method!");
    }

#if LOST_STATE_MACHINES // the async forms: their state machines (zjvdur*) are in no file; MsGraphProtocol.Handler.cs runs the sync bodies instead
    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(zjvduror))]
    public System.Threading.Tasks.Task ConnectAsync(IxneVexMail.MailServer server)
    {
        zjvduror stateMachine = new zjvduror();
        stateMachine.zhbgjppp = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
        stateMachine.zhbgjppq = this;
        stateMachine.zhbgjppr = server;
        stateMachine.zhbgjppo = -1;
        stateMachine.zhbgjppp.Start<zjvduror>(ref stateMachine);
        return stateMachine.zhbgjppp.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(zjvdurpb))]
    public System.Threading.Tasks.Task<IxneVexMail.Imap4Folder[]> GetFoldersAsync()
    {
        zjvdurpb stateMachine = new zjvdurpb();
        stateMachine.zalmqpne = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<IxneVexMail.Imap4Folder[]>.Create();
        stateMachine.zalmqpnf = this;
        stateMachine.zalmqpnd = -1;
        stateMachine.zalmqpne.Start<zjvdurpb>(ref stateMachine);
        return stateMachine.zalmqpne.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(zjvdurpa))]
    public System.Threading.Tasks.Task<IxneVexMail.Imap4Folder[]> GetSubscribedFoldersAsync()
    {
        zjvdurpa stateMachine = new zjvdurpa();
        stateMachine.zuiikvrn = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<IxneVexMail.Imap4Folder[]>.Create();
        stateMachine.zuiikvrm = -1;
        stateMachine.zuiikvrn.Start<zjvdurpa>(ref stateMachine);
        return stateMachine.zuiikvrn.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(zjvdurot))]
    public System.Threading.Tasks.Task<IxneVexMail.Imap4Folder> CreateFolderAsync(IxneVexMail.Imap4Folder folder, string name)
    {
        zjvdurot stateMachine = new zjvdurot();
        stateMachine.zoowxqng = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<IxneVexMail.Imap4Folder>.Create();
        stateMachine.zoowxqni = this;
        stateMachine.zoowxqnh = folder;
        stateMachine.zoowxqnj = name;
        stateMachine.zoowxqnf = -1;
        stateMachine.zoowxqng.Start<zjvdurot>(ref stateMachine);
        return stateMachine.zoowxqng.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(zjvdurov))]
    public System.Threading.Tasks.Task DeleteFolderAsync(IxneVexMail.Imap4Folder folder)
    {
        zjvdurov stateMachine = new zjvdurov();
        stateMachine.zigqgnix = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
        stateMachine.zigqgniy = this;
        stateMachine.zigqgniz = folder;
        stateMachine.zigqgniw = -1;
        stateMachine.zigqgnix.Start<zjvdurov>(ref stateMachine);
        return stateMachine.zigqgnix.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(zjvdurox))]
    public System.Threading.Tasks.Task<bool> ExamineFolderAsync(IxneVexMail.Imap4Folder folder)
    {
        zjvdurox stateMachine = new zjvdurox();
        stateMachine.zbblagtc = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<bool>.Create();
        stateMachine.zbblagtd = this;
        stateMachine.zbblagte = folder;
        stateMachine.zbblagtb = -1;
        stateMachine.zbblagtc.Start<zjvdurox>(ref stateMachine);
        return stateMachine.zbblagtc.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(zjvdurph))]
    public System.Threading.Tasks.Task<IxneVexMail.MailInfo[]> GetMailInfosAsync(IxneVexMail.GetMailInfosParamType parameters)
    {
        zjvdurph stateMachine = new zjvdurph();
        stateMachine.zfjelala = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<IxneVexMail.MailInfo[]>.Create();
        stateMachine.zfjelalb = this;
        stateMachine.zfjelalc = parameters;
        stateMachine.zfjelakz = -1;
        stateMachine.zfjelala.Start<zjvdurph>(ref stateMachine);
        return stateMachine.zfjelala.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(zjvdurpe))]
    public System.Threading.Tasks.Task<IxneVexMail.Mail> GetMailAsync(IxneVexMail.MailInfo mailInfo)
    {
        zjvdurpe stateMachine = new zjvdurpe();
        stateMachine.znhncths = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<IxneVexMail.Mail>.Create();
        stateMachine.znhnctht = this;
        stateMachine.znhncthu = mailInfo;
        stateMachine.znhncthr = -1;
        stateMachine.znhncths.Start<zjvdurpe>(ref stateMachine);
        return stateMachine.znhncths.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(zjvdurpg))]
    public System.Threading.Tasks.Task<byte[]> GetMailHeaderAsync(IxneVexMail.MailInfo mailInfo)
    {
        zjvdurpg stateMachine = new zjvdurpg();
        stateMachine.zdrytkdl = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<byte[]>.Create();
        stateMachine.zdrytkdm = this;
        stateMachine.zdrytkdn = mailInfo;
        stateMachine.zdrytkdk = -1;
        stateMachine.zdrytkdl.Start<zjvdurpg>(ref stateMachine);
        return stateMachine.zdrytkdl.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(zjvdurpf))]
    public System.Threading.Tasks.Task<int> GetMailCountAsync()
    {
        zjvdurpf stateMachine = new zjvdurpf();
        stateMachine.zgulryod = System.Runtime.CompilerServices.AsyncTaskMethodBuilder<int>.Create();
        stateMachine.zgulryoe = this;
        stateMachine.zgulryoc = -1;
        stateMachine.zgulryod.Start<zjvdurpf>(ref stateMachine);
        return stateMachine.zgulryod.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(zjvdurou))]
    public System.Threading.Tasks.Task DeleteAsync(IxneVexMail.MailInfo mailInfo)
    {
        zjvdurou stateMachine = new zjvdurou();
        stateMachine.zmpwjsid = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
        stateMachine.zmpwjsie = this;
        stateMachine.zmpwjsif = mailInfo;
        stateMachine.zmpwjsic = -1;
        stateMachine.zmpwjsid.Start<zjvdurou>(ref stateMachine);
        return stateMachine.zmpwjsid.Task;
    }

    [System.Runtime.CompilerServices.AsyncStateMachine(typeof(zjvdurpu))]
    public System.Threading.Tasks.Task UndeleteAsync(IxneVexMail.MailInfo mailInfo)
    {
        zjvdurpu stateMachine = new zjvdurpu();
        stateMachine.zjpanvoo = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
        stateMachine.zjpanvon = -1;
        stateMachine.zjpanvoo.Start<zjvdurpu>(ref stateMachine);
        return stateMachine.zjpanvoo.Task;
    }
#endif
}
