internal partial class zwjmhpxb : zwjmhpxt
{
    /// <summary>
    /// Backing field for zuhmunec. zssihxjm sets it to true after creating the transport, and
    /// zssihxjq clears it before releasing the transport.
    /// </summary>
    private bool _connected;
    public bool zuhmunec
    {
        get
        {
            return _connected;
        }
        private set
        {
            _connected = value;
        }
    }

    public string zuhmuned
    {
        get
        {
            return _currentFolder;
        }
    }

    private IxneVexMail.MailServer _server;
    private HttpTransport _transport;
    private IxneVexMail.MailClient _client;
    private IxneVexMail.Imap4Folder[] _folders;
    /// <summary>
    /// Label id used by the mail-count URL and as the first argument to zodopeiy when copying. It
    /// starts as "INBOX".
    /// </summary>
    private string _currentLabel = "INBOX";
    private string _currentFolder = "INBOX";
    private string _sessionState;
    public zwjmhpxb(IxneVexMail.MailClient client)
    {
        _client = client;
    }

    /// <summary>
    /// Safe to call with no transport because of the null check. zssihxjm calls it first, so
    /// reconnecting closes the old transport through zuuhwrcu instead of leaving it open.
    /// </summary>
    public void zssihxjq()
    {
        _sessionState = null;
        zuhmunec = false;
        if (_transport != null)
        {
            _transport.zuuhwrcu();
            _transport = null;
        }
    }

    public void zssihxjm(IxneVexMail.MailServer server)
    {
        zssihxjq();
        // The transport is built before _server is stored, so a throwing constructor leaves
        // _server at its previous value.
        _transport = new HttpTransport(_client, server);
        _server = server;
        _client.zqajbycs();
        // zuhmunec is already true while zmdwoalu runs. If zmdwoalu throws, the flag stays true
        // and _client.zqajbycr is never called.
        zuhmunec = true;
        zmdwoalu();
        _client.zqajbycr();
    }

    public void zssihxjp(IxneVexMail.Imap4Folder folder, byte[] data)
    {
        // Overloads fill in an empty flags string and DateTime.Now. Callers must not pass null
        // flags, because BuildAppendRequest calls ToUpper on them.
        zssihxjp(folder, data, string.Empty, System.DateTime.Now);
    }

    public void zssihxjp(IxneVexMail.Imap4Folder folder, byte[] data, string flags)
    {
        zssihxjp(folder, data, flags, System.DateTime.Now);
    }

    public void zssihxjp(IxneVexMail.Imap4Folder folder, byte[] data, string flags, System.DateTime date)
    {
        // The body must be built before sending, because the builder also sets the URL and verb
        // through zmdwoalx and zmdwoalv. Appends send with zuuhwrcn, while the other POST requests
        // here use zuuhwrcl. The response is read and discarded.
        string body = BuildAppendRequest(folder, data, flags, date);
        _transport.zuuhwrcn(body);
        _ = _transport.zuuhwrcp();
    }

    private string BuildAppendRequest(IxneVexMail.Imap4Folder folder, byte[] data, string flags, System.DateTime date)
    {
        string url = string.Format("{0}messages?internalDateSource=receivedTime", zerkwdtv);
        zmdwoalx();
        zmdwoalv(url, "POST", "application/json");
        if (flags.ToUpper().IndexOf("\\UNREAD") != -1)
        {
            string unreadLabels;
            unreadLabels = string.Format("\"{0}\", \"UNREAD\"", folder.UID);
            return zwjmhpxc.zodopeiw(data, unreadLabels);
        }

        string labels;
        // Without an unread flag, only the folder's own UID is listed, for example "Label_5" in
        // quotes.
        labels = string.Format("\"{0}\"", folder.UID);
        return zwjmhpxc.zodopeiw(data, labels);
    }

    public IxneVexMail.Imap4Folder zssihxjs(IxneVexMail.Imap4Folder parent, string name)
    {
        string body = BuildCreateFolderRequest(parent, name);
        _transport.zuuhwrcl(body);
        // Returns the folder parsed from the creation response, not the parent or name that were
        // passed in.
        return IxneVexMail.GmailApiResponse.ParseFolder(_transport.zuuhwrcp());
    }

    private string BuildCreateFolderRequest(IxneVexMail.Imap4Folder parent, string name)
    {
        string path;
        string url = string.Format("{0}labels", zerkwdtv);
        zmdwoalx();
        zmdwoalv(url, "POST", "application/json");
        // A null parent creates a top-level path. Otherwise the name is joined to the parent's
        // ServerPath with "/", so parent "Work" and name "Reports" give "Work/Reports".
        if (parent == null)
        {
            path = name;
        }
        else
        {
            path = string.Format("{0}/{1}", parent.ServerPath, name);
        }

        return zwjmhpxc.zodopejb(path);
    }

    public void zssihxju(IxneVexMail.Imap4Folder folder)
    {
        PrepareDeleteFolderRequest(folder);
        _ = _transport.zuuhwrcp();
    }

    private void PrepareDeleteFolderRequest(IxneVexMail.Imap4Folder folder)
    {
        string url = string.Format("{0}labels/{1}", zerkwdtv, folder.UID);
        zmdwoalx();
        zmdwoalv(url, "DELETE", null);
    }

    public bool zssihxjv(IxneVexMail.Imap4Folder folder)
    {
        // Any exception from preparing, sending or reading the GET gives false. A network failure
        // is therefore indistinguishable from a missing label.
        try
        {
            PrepareGetFolderRequest(folder);
            _ = _transport.zuuhwrcp();
            bool exists = true;
            return exists;
        }
        catch
        {
            return false;
        }
    }

    private void PrepareGetFolderRequest(IxneVexMail.Imap4Folder folder)
    {
        string url = string.Format("{0}labels/{1}", zerkwdtv, folder.UID);
        zmdwoalx();
        zmdwoalv(url, "GET", null);
    }

    public void zssihxkj(IxneVexMail.Imap4Folder folder, string newName)
    {
        string body = BuildRenameFolderRequest(folder, newName);
        _transport.zuuhwrcl(body);
        _ = _transport.zuuhwrcp();
        // The local folder is renamed only after the server call returns without throwing, so a
        // failed request leaves it unchanged.
        folder.zwicaeeg(newName);
    }

    private string BuildRenameFolderRequest(IxneVexMail.Imap4Folder folder, string newName)
    {
        string url = string.Format("{0}labels/{1}", zerkwdtv, folder.UID);
        zmdwoalx();
        zmdwoalv(url, "PATCH", "application/json");
        string path;
        // Only the last path segment is replaced. "Work/Old" renamed to "New" becomes "Work/New",
        // and a path with no "/" becomes newName alone.
        int separator = folder.ServerPath.LastIndexOf('/');
        if (separator != -1)
        {
            path = string.Format("{0}/{1}", folder.ServerPath.Substring(0, separator), newName);
        }
        else
        {
            path = newName;
        }

        return zwjmhpxc.zodopejc(path);
    }

    public void zssihxjw()
    {
    }

    public int zssihxkb()
    {
        // Counts mail under _currentLabel, whatever folder the caller last used elsewhere.
        PrepareGetMailCountRequest();
        return IxneVexMail.GmailApiResponse.ParseGetMailCount(_transport.zuuhwrcp());
    }

    private void PrepareGetMailCountRequest()
    {
        string url = string.Format("{0}labels/{1}", zerkwdtv, _currentLabel);
        zmdwoalx();
        zmdwoalv(url, "GET", null);
    }

    public void zssihxjr(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder target)
    {
        string body = BuildMoveRequest(info, target);
        _transport.zuuhwrcl(body);
        _ = _transport.zuuhwrcp();
    }

    private string BuildMoveRequest(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder target)
    {
        string url = string.Format("{0}messages/{1}/modify", zerkwdtv, info.UIDL);
        zmdwoalx();
        zmdwoalv(url, "POST", "application/json");
        // A move sends only the target UID to zodopeix. A copy also passes _currentLabel, so the
        // two build different modify bodies for the same URL.
        return zwjmhpxc.zodopeix(target.UID);
    }

    public void zssihxkg(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder target)
    {
        string body = BuildCopyRequest(info, target);
        _transport.zuuhwrcl(body);
        _ = _transport.zuuhwrcp();
    }

    private string BuildCopyRequest(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder target)
    {
        string url = string.Format("{0}messages/{1}/modify", zerkwdtv, info.UIDL);
        zmdwoalx();
        zmdwoalv(url, "POST", "application/json");
        return zwjmhpxc.zodopeiy(_currentLabel, target.UID);
    }

    public void zssihxkf(IxneVexMail.MailInfo info, bool read)
    {
        // Costs one GET before any change. info.Read is first refreshed from the server, and if it
        // already equals the requested value, no modify request is sent.
        info.Read = GetReadFlag(info);
        if (info.Read == read)
        {
            return;
        }

        string body = BuildSetReadFlagRequest(info, read);
        _transport.zuuhwrcl(body);
        _ = _transport.zuuhwrcp();
        // info.Read takes the requested value only after the modify response has been read without
        // an exception.
        info.Read = read;
    }

    private string BuildSetReadFlagRequest(IxneVexMail.MailInfo info, bool read)
    {
        string url = string.Format("{0}messages/{1}/modify", zerkwdtv, info.UIDL);
        zmdwoalx();
        zmdwoalv(url, "POST", "application/json");
        return zwjmhpxc.zodopeiz(read);
    }

    private bool GetReadFlag(IxneVexMail.MailInfo info)
    {
        PrepareGetMinimalRequest(info);
        IxneVexMail.MailInfo current;
        current = IxneVexMail.GmailApiResponse.ParseMailInfo(_transport.zuuhwrcp(), false);
        return current.Read;
    }

    private void PrepareGetMinimalRequest(IxneVexMail.MailInfo info)
    {
        string url = string.Format("{0}messages/{1}?format=minimal", zerkwdtv, info.UIDL);
        zmdwoalx();
        zmdwoalv(url, "GET", null);
    }

    public void zssihxjt(IxneVexMail.MailInfo info)
    {
        PrepareDeleteMailRequest(info);
        _ = _transport.zuuhwrcp();
    }

    private void PrepareDeleteMailRequest(IxneVexMail.MailInfo info)
    {
        string url = string.Format("{0}messages/{1}", zerkwdtv, info.UIDL);
        zmdwoalx();
        zmdwoalv(url, "DELETE", null);
    }

    public IxneVexMail.Mail zssihxka(IxneVexMail.MailInfo info)
    {
        PrepareGetRawRequest(info);
        // Raw and metadata reads go through zuuhwrcs, which receives info, unlike the other calls
        // that use zuuhwrcp.
        byte[] data = IxneVexMail.GmailApiResponse.ParseGetMail(_transport.zuuhwrcs(info));
        IxneVexMail.Mail mail = _client.zqajbydd(data);
        // info.Size is overwritten with the byte length of the parsed message data.
        info.Size = data.Length;
        return mail;
    }

    private void PrepareGetRawRequest(IxneVexMail.MailInfo info)
    {
        string url = string.Format("{0}messages/{1}?format=raw", zerkwdtv, info.UIDL);
        zmdwoalx();
        zmdwoalv(url, "GET", null);
    }

    public byte[] zssihxkc(IxneVexMail.MailInfo info)
    {
        PrepareGetMetadataRequest(info);
        // Returns the header bytes parsed from the metadata-format response, without building a
        // Mail object.
        return IxneVexMail.GmailApiResponse.ParseGetMailHeader(_transport.zuuhwrcs(info));
    }

    private void PrepareGetMetadataRequest(IxneVexMail.MailInfo info)
    {
        string url = string.Format("{0}messages/{1}?format=metadata", zerkwdtv, info.UIDL);
        zmdwoalx();
        zmdwoalv(url, "GET", null);
    }

    public void zssihxkh()
    {
    }

    public void zssihxki()
    {
        // zssihxki and zssihxke both do the same two steps: drop the transport, then call
        // _client.zqajbycu.
        zssihxjq();
        _client.zqajbycu();
    }

    public void zssihxke()
    {
        zssihxjq();
        _client.zqajbycu();
    }

    public void zssihxkk()
    {
    }

    /// <summary>
    /// Writes the read state that Flags holds: a message flagged Seen is marked read, and any other
    /// message is marked unread.
    /// </summary>
    public void zssihxkp(IxneVexMail.MailInfo info)
    {
        // The mask ignores every flag except Seen, so Seen|Flagged counts as read and Flagged
        // alone as unread. zssihxkf may then skip the write when the server already agrees.
        bool read = (info.Flags & IxneVexMail.MailFlagsType.Seen) == IxneVexMail.MailFlagsType.Seen;
        zssihxkf(info, read);
    }
}
