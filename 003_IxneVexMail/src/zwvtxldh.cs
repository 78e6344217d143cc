internal partial class zwvtxldh : zwvtxldz
{
    private bool zmcvlxef;
    private IxneVexMail.MailServer zmcvlxeg;
    private zwvtxldy zmcvlxeh;
    private IxneVexMail.MailClient zmcvlxei;
    private IxneVexMail.Imap4Folder[] zmcvlxej;
    private string zmcvlxek = "INBOX";
    private string zmcvlxel = "INBOX";
    private string zmcvlxem;

    public bool zxbqnety
    {
        get
        {
            return zmcvlxef;
        }
        private set
        {
            zmcvlxef = value;
        }
    }

    public string zxbqnetz
    {
        get
        {
            return zmcvlxel;
        }
    }

    public zwvtxldh(IxneVexMail.MailClient client)
    {
        zmcvlxei = client;
    }

    public void zssvwaxc()
    {
        zmcvlxem = null;
        zxbqnety = false;
        // Null-checked, so disconnecting twice does nothing more.
        if (zmcvlxeh != null)
            zmcvlxeh.zuyfhmng();
        zmcvlxeh = null;
    }

    public void zssvwawy(IxneVexMail.MailServer server)
    {
        // Any earlier connection is closed first. zxbqnety turns true only if zlyptgzq returns
        // without throwing.
        zssvwaxc();
        zmcvlxeh = new zwvtxldy(zmcvlxei, server);
        zmcvlxeg = server;
        zlyptgzq();
        zxbqnety = true;
        zmcvlxei.zytyldue();
        zmcvlxei.zytylduf();
    }

    public void zssvwaxb(IxneVexMail.Imap4Folder folder, byte[] content)
    {
        zssvwaxb(folder, content, string.Empty, System.DateTime.Now);
    }

    public void zssvwaxb(IxneVexMail.Imap4Folder folder, byte[] content, string flags)
    {
        zssvwaxb(folder, content, flags, System.DateTime.Now);
    }

    public void zssvwaxb(IxneVexMail.Imap4Folder folder, byte[] content, string flags, System.DateTime internalDate)
    {
        string action = BuildAppendRequest(folder, content, flags, internalDate);
        zmcvlxeh.zuyfhmmz(action);
        zmcvlxeh.zuyfhmnb();
    }

    private string BuildAppendRequest(IxneVexMail.Imap4Folder folder, byte[] content, string flags, System.DateTime internalDate)
    {
        string apiUrl = string.Format("{0}messages?internalDateSource=receivedTime", zpwwwynb);
        zlyptgzt();
        zlyptgzr(apiUrl, "POST", "application/json");
        // The flag match ignores case, so "\Unread" or "\UNREAD" anywhere in flags adds the UNREAD
        // label. The shorter overloads pass an empty string, which gives a folder label only. A
        // null flags value throws here.
        bool unread = flags.ToUpper().IndexOf("\\UNREAD") != -1;
        // This builds only the items of a JSON label list, not the brackets. For a folder UID of X
        // with the unread flag, the result is "X", "UNREAD".
        string labels = unread ? string.Format("\"{0}\", \"UNREAD\"", folder.UID) : string.Format("\"{0}\"", folder.UID);
        return zwvtxldi.zonqgcmm(content, labels);
    }

    public IxneVexMail.Imap4Folder zssvwaxe(IxneVexMail.Imap4Folder parentFolder, string folderName)
    {
        string apiUrl = BuildCreateFolderRequest(parentFolder, folderName);
        zmcvlxeh.zuyfhmmx(apiUrl);
        return IxneVexMail.GmailApiResponse.ParseFolder(zmcvlxeh.zuyfhmnb());
    }

    private string BuildCreateFolderRequest(IxneVexMail.Imap4Folder parentFolder, string folderName)
    {
        string apiUrl = string.Format("{0}labels", zpwwwynb);
        zlyptgzt();
        zlyptgzr(apiUrl, "POST", "application/json");
        // Nested labels are named by their full path. Parent "Work" and name "Reports" give
        // "Work/Reports".
        string fullName = parentFolder == null ? folderName : string.Format("{0}/{1}", parentFolder.ServerPath, folderName);
        return zwvtxldi.zonqgcmr(fullName);
    }

    public void zssvwaxg(IxneVexMail.Imap4Folder folder)
    {
        PrepareDeleteFolderRequest(folder);
        zmcvlxeh.zuyfhmnb();
    }

    private void PrepareDeleteFolderRequest(IxneVexMail.Imap4Folder folder)
    {
        string apiUrl = string.Format("{0}labels/{1}", zpwwwynb, folder.UID);
        zlyptgzt();
        zlyptgzr(apiUrl, "DELETE", null);
    }

    public bool zssvwaxh(IxneVexMail.Imap4Folder folder)
    {
        // Any exception, including a network failure, is reported as false rather than thrown.
        try
        {
            PrepareSelectFolderRequest(folder);
            zmcvlxeh.zuyfhmnb();
            return true;
        }
        catch { }
        return false;
    }

    private void PrepareSelectFolderRequest(IxneVexMail.Imap4Folder folder)
    {
        string apiUrl = string.Format("{0}labels/{1}", zpwwwynb, folder.UID);
        zlyptgzt();
        zlyptgzr(apiUrl, "GET", null);
    }

    public void zssvwaxv(IxneVexMail.Imap4Folder folder, string newName)
    {
        string apiUrl = BuildRenameFolderRequest(folder, newName);
        zmcvlxeh.zuyfhmmx(apiUrl);
        zmcvlxeh.zuyfhmnb();
        // This runs after the response is read, so a failure on the server leaves the local folder
        // name unchanged.
        folder.zpgkuwuz(newName);
    }

    private string BuildRenameFolderRequest(IxneVexMail.Imap4Folder folder, string newName)
    {
        string apiUrl = string.Format("{0}labels/{1}", zpwwwynb, folder.UID);
        zlyptgzt();
        zlyptgzr(apiUrl, "PATCH", "application/json");
        int index = folder.ServerPath.LastIndexOf('/');
        // Only the last path segment is replaced, so "Work/Old" renamed to "New" becomes
        // "Work/New". A path with no '/' becomes newName alone.
        string fullName = index == -1 ? newName : string.Format("{0}/{1}", folder.ServerPath.Substring(0, index), newName);
        return zwvtxldi.zonqgcms(fullName);
    }

    public void zssvwaxi()
    {
    }

    public int zssvwaxn()
    {
        PrepareMailCountRequest();
        return IxneVexMail.GmailApiResponse.ParseGetMailCount(zmcvlxeh.zuyfhmnb());
    }

    private void PrepareMailCountRequest()
    {
        // The count uses the label held in zmcvlxek, which starts as INBOX, not a folder passed by
        // the caller.
        string apiUrl = string.Format("{0}labels/{1}", zpwwwynb, zmcvlxek);
        zlyptgzt();
        zlyptgzr(apiUrl, "GET", null);
    }

    public void zssvwaxd(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder destFolder)
    {
        // The Build methods return the request body. It must be written before the response is
        // read.
        string apiUrl = BuildCopyRequest(info, destFolder);
        zmcvlxeh.zuyfhmmx(apiUrl);
        zmcvlxeh.zuyfhmnb();
    }

    private string BuildCopyRequest(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder destFolder)
    {
        string apiUrl = string.Format("{0}messages/{1}/modify", zpwwwynb, info.UIDL);
        zlyptgzt();
        zlyptgzr(apiUrl, "POST", "application/json");
        return zwvtxldi.zonqgcmn(destFolder.UID);
    }

    public void zssvwaxs(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder destFolder)
    {
        string apiUrl = BuildMoveRequest(info, destFolder);
        zmcvlxeh.zuyfhmmx(apiUrl);
        zmcvlxeh.zuyfhmnb();
    }

    private string BuildMoveRequest(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder destFolder)
    {
        string apiUrl = string.Format("{0}messages/{1}/modify", zpwwwynb, info.UIDL);
        zlyptgzt();
        zlyptgzr(apiUrl, "POST", "application/json");
        // Unlike copy, move passes the current label zmcvlxek as well as the destination.
        return zwvtxldi.zonqgcmo(zmcvlxek, destFolder.UID);
    }

    public void zssvwaxr(IxneVexMail.MailInfo info, bool read)
    {
        // The read state is always fetched from the server first and copied into info, even when
        // no change follows. If it already matches, no modify request is sent.
        info.Read = IsMailRead(info);
        if (info.Read == read)
            return;
        string apiUrl = BuildReadFlagRequest(info, read);
        zmcvlxeh.zuyfhmmx(apiUrl);
        zmcvlxeh.zuyfhmnb();
        // This runs only after the modify response has been read, so a failed request leaves
        // info.Read at the server's value.
        info.Read = read;
    }

    private string BuildReadFlagRequest(IxneVexMail.MailInfo info, bool read)
    {
        string apiUrl = string.Format("{0}messages/{1}/modify", zpwwwynb, info.UIDL);
        zlyptgzt();
        zlyptgzr(apiUrl, "POST", "application/json");
        return zwvtxldi.zonqgcmp(read);
    }

    private bool IsMailRead(IxneVexMail.MailInfo info)
    {
        PrepareMinimalMailRequest(info);
        return IxneVexMail.GmailApiResponse.ParseMailInfo(zmcvlxeh.zuyfhmnb(), false).Read;
    }

    private void PrepareMinimalMailRequest(IxneVexMail.MailInfo info)
    {
        string apiUrl = string.Format("{0}messages/{1}?format=minimal", zpwwwynb, info.UIDL);
        zlyptgzt();
        zlyptgzr(apiUrl, "GET", null);
    }

    public void zssvwaxf(IxneVexMail.MailInfo info)
    {
        PrepareDeleteMailRequest(info);
        zmcvlxeh.zuyfhmnb();
    }

    private void PrepareDeleteMailRequest(IxneVexMail.MailInfo info)
    {
        string apiUrl = string.Format("{0}messages/{1}", zpwwwynb, info.UIDL);
        zlyptgzt();
        zlyptgzr(apiUrl, "DELETE", null);
    }

    public IxneVexMail.Mail zssvwaxm(IxneVexMail.MailInfo info)
    {
        PrepareRawMailRequest(info);
        byte[] mailSource = IxneVexMail.GmailApiResponse.ParseGetMail(zmcvlxeh.zuyfhmne(info));
        IxneVexMail.Mail mail = zmcvlxei.zytylduq(mailSource);
        // Size is the length of the decoded raw source, set only after parsing succeeds.
        info.Size = mailSource.Length;
        return mail;
    }

    private void PrepareRawMailRequest(IxneVexMail.MailInfo info)
    {
        string apiUrl = string.Format("{0}messages/{1}?format=raw", zpwwwynb, info.UIDL);
        zlyptgzt();
        zlyptgzr(apiUrl, "GET", null);
    }

    public byte[] zssvwaxo(IxneVexMail.MailInfo info)
    {
        zlyptgzi(info);
        return IxneVexMail.GmailApiResponse.ParseGetMailHeader(zmcvlxeh.zuyfhmne(info));
    }
}
