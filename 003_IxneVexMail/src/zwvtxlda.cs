/*
 * Wraps a mail session that sends requests to a web service endpoint whose URL is built from the
 * server address, ending in "/ews/exchange.asmx" when no path is given. Almost every public
 * operation follows the same path: check the connected flag, call PrepareRequest, send a request
 * built by zwvtxlde or zwvtxldb, then hand the session's response to zwvtxldf or zwvtxldc to
 * parse. The instance holds shared state: the server, the session, the selected folder and a
 * one-shot cache of root folders. zssvwawy must run before other operations, or EnsureConnected
 * throws.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using IxneVexMail;

partial class zwvtxlda : zwvtxldz
{
    /// <summary>
    /// Set true only at the end of zssvwawy and cleared by zssvwaxc; EnsureConnected reads it
    /// through zxbqnety.
    /// </summary>
    private bool m_connected;
    public bool zxbqnety
    {
        get { return m_connected; }
        private set
        {
            m_connected = value;
        }
    }

    public string zxbqnetz
    {
        get { return m_folderPath; }
    }

    private MailServer m_server;
    private zwvtxldy m_session;
    private MailClient m_client;

    /// <summary>
    /// Filled during connect and handed out once by zssvwaxl, which then clears it so later calls
    /// query the server again.
    /// </summary>
    private Imap4Folder[] m_cachedRootFolders;

    /// <summary>
    /// Used by zssvwaxn and zssvwaxp as the folder to act on until zssvwaxx selects another one.
    /// </summary>
    private string m_folderId = "Inbox";
    private string m_folderPath = "Inbox";
    private string m_reservedA = "";
    private string m_reservedB = "";
    private bool m_publicFolder;
    /// <summary>
    /// A null value makes the next ServiceUrl read rebuild the URL; zssvwaxc clears it so a new
    /// server gets a fresh URL.
    /// </summary>
    private string m_serviceUrl;

    public zwvtxlda(MailClient client)
    {
        this.m_client = client;
    }

    public void zssvwaxb(Imap4Folder folder, byte[] uniqueId)
    {
        this.zssvwaxb(folder, uniqueId, null);
    }

    public void zssvwaxb(Imap4Folder folder, byte[] uniqueId, string flags)
    {
        EnsureConnected();

        PrepareRequest();

        // The match ignores case and looks for a substring, so "\Seen \Flagged" gives true; null
        // flags give false.
        bool seen = (null != flags) && (-1 != flags.ToLower().IndexOf(@"\seen"));
        this.m_session.zuyfhmmz(zwvtxlde.zntfuvoq(this.m_server, folder, uniqueId, seen));

        zwvtxldf.zfgjaeub(this.m_session.zuyfhmnb());
        return;
    }

    /// <summary>
    /// receivedDate is not used; the call goes straight to the three-argument overload.
    /// </summary>
    public void zssvwaxb(Imap4Folder folder
            , byte[] uniqueId
            , string flags
            , System.DateTime receivedDate)
    {
        this.zssvwaxb(folder, uniqueId, flags);
        return;
    }

    /// <summary>
    /// Can be called again safely: the session is shut down and dropped only when one exists.
    /// </summary>
    public void zssvwaxc()
    {
        this.m_serviceUrl = null;
        this.zxbqnety = false;

        if (null != this.m_session)
        {
            this.m_session.zuyfhmng();
            this.m_session = null;
        }
    }

    /// <summary>
    /// m_server is assigned before GetRootFolders because BuildServiceUrl reads it. GetRootFolders
    /// skips EnsureConnected, so it works before the flag is set to true.
    /// </summary>
    public void zssvwawy(MailServer server)
    {
        // dispose the resources used last session connection
        this.zssvwaxc();

        this.m_session = new zwvtxldy(this.m_client, server);
        this.m_server = server;
        this.m_cachedRootFolders = this.GetRootFolders();

        this.zxbqnety = true;
        this.m_client.zytyldue();
        this.m_client.zytylduf();
        return;
    }

    public void zssvwaxd(MailInfo info, Imap4Folder folder)
    {
        EnsureConnected();
        PrepareRequest();
        this.m_session.zuyfhmmx(zwvtxlde.zntfuvor(this.m_server, info, folder));
        zwvtxldf.zfgjaeua(this.m_session.zuyfhmnb());
        return;
    }

    public Imap4Folder zssvwaxe(Imap4Folder parent, string name)
    {
        EnsureConnected();
        PrepareRequest();

        // A null parent means the folder is created under Imap4Folder.EWSMsgRoot, and the same
        // parent is passed when parsing the result.
        this.m_session.zuyfhmmx(zwvtxldb.zutckhbc(this.m_server, (null == parent) ? Imap4Folder.EWSMsgRoot : parent, name));

        Imap4Folder created = zwvtxldc.zvtbrxxl((null == parent) ? Imap4Folder.EWSMsgRoot : parent, name, this.m_session.zuyfhmnb());

        return created;
    }

    public void zssvwaxf(MailInfo info)
    {
        // A message already marked deleted returns early, with no request sent.
        if (info.Deleted)
        {
            return;
        }

        EnsureConnected();

        PrepareRequest();

        this.m_session.zuyfhmmx(zwvtxlde.zntfuvom(this.m_server, info));

        zwvtxldf.zfgjaety(this.m_session.zuyfhmnb());

        // The local flag changes only after zfgjaety has handled the response.
        info.Deleted = true;
        return;
    }

    public void zssvwaxg(Imap4Folder folder)
    {
        EnsureConnected();

        PrepareRequest();

        this.m_session.zuyfhmmx(zwvtxldb.zutckhbb(this.m_server, folder));

        zwvtxldc.zvtbrxxm(this.m_session.zuyfhmnb());
    }


    public bool zssvwaxh(Imap4Folder folder)
    {
        EnsureConnected();
        PrepareRequest();

        this.m_session.zuyfhmmx(zwvtxldb.zutckhay(this.m_server, folder.ServerPath));
        // zvtbrxxp takes the folder by ref and supplies the return value.
        return zwvtxldc.zvtbrxxp(this.m_session.zuyfhmnb(), ref folder);
    }

    public void zssvwaxi()
    {
    }

    public Imap4Folder[] zssvwaxk()
    {
        // get all child folders

        EnsureConnected();

        return this.GetChildFolders(null).ToArray();
    }

    /// <summary>
    /// Walks the tree depth-first. A null parent asks for the top level, and each child's UID
    /// becomes the parent id for the next request. There is one request for each folder whose
    /// zgbvkmun is set, and zpgkuwva runs on every folder after its children are attached.
    /// </summary>
    private List<Imap4Folder> GetChildFolders(string strParentFolder)
    {
        PrepareRequest();
        this.m_session.zuyfhmmx(zwvtxldb.zutckhba(this.m_server, strParentFolder));

        List<Imap4Folder> folders = zwvtxldc.zvtbrxxk(this.m_session.zuyfhmnb());

        for (int i = 0; i < folders.Count; i++)
        {
            Imap4Folder item = folders[i];
            if (item.zgbvkmun)
            {
                item.zgbvkmul = this.GetChildFolders(item.UID);
            }
            item.zpgkuwva();

        }

        return folders;
    }


    /// <summary>
    /// The first call after connect returns the folders fetched during zssvwawy without a request.
    /// </summary>
    public Imap4Folder[] zssvwaxl()
    {
        if (null != this.m_cachedRootFolders)
        {
            Imap4Folder[] folders = this.m_cachedRootFolders;
            this.m_cachedRootFolders = null;
            return folders;
        }

        EnsureConnected();

        return this.GetRootFolders();
    }

    private Imap4Folder[] GetRootFolders()
    {
        PrepareRequest();
        this.m_session.zuyfhmmx(zwvtxldb.zutckhaz(this.m_server));

        return zwvtxldc.zvtbrxxj(this.m_session.zuyfhmnb()).ToArray();
    }

    public Mail zssvwaxm(MailInfo info)
    {
        EnsureConnected();

        PrepareRequest();

        this.m_session.zuyfhmmx(zwvtxlde.zntfuvon(this.m_server, info));

        // The raw bytes come from zuyfhmne(info), not zuyfhmnb, and become the message size.
        byte[] msgData = zwvtxldf.zfgjaeud(this.m_session.zuyfhmne(info));

        Mail msg = this.m_client.zytylduq(msgData);

        info.Size = msgData.Length;

        if (null != info.MAPIConversationId)
        {
            msg.MAPIConversationId = info.MAPIConversationId;
        }

        return msg;
    }

    public int zssvwaxn()
    {
        // count of messages
        EnsureConnected();
        PrepareRequest();

        // Counts messages in the selected folder, which is "Inbox" by default.
        this.m_session.zuyfhmmx(zwvtxldb.zutckhay(this.m_server, this.m_folderId));
        return zwvtxldc.zvtbrxxo(this.m_session.zuyfhmnb());
    }

    public byte[] zssvwaxo(MailInfo info)
    {
        byte[] datStream;

        EnsureConnected();

        PrepareRequest();

        this.m_session.zuyfhmmx(zwvtxlde.zntfuvoo(this.m_server, info));

        datStream = zwvtxldf.zfgjaeue(this.m_session.zuyfhmnb());

        return datStream;
    }

    /// <summary>
    /// Fetches at most 500 items per request. With a range of length 1200, the pages are 500, 500
    /// and 200, and the loop ends when totalCount reaches 0. With no range, totalCount stays at -1
    /// and pages continue until zfgjaetx returns false. A length of 0 sends no request and returns
    /// an empty array.
    /// </summary>
    public MailInfo[] zssvwaxp(GetMailInfosParamType param)
    {
        EnsureConnected();

        int pos;
        int length;

        if (param.zwtcnlbx)
        {
            pos = param.ziowgjbz();
            length = param.ziowgjca();
        }
        else
        {
            pos = 0;
            length = -1;
        }

        int maxCountOneTime = 500;

        List<MailInfo> mails = new List<MailInfo>();

        int totalCount = length;

        while (totalCount != 0)
        {
            int tmpCount = (totalCount > 0 && totalCount < maxCountOneTime) ? totalCount : maxCountOneTime;

            PrepareRequest();

            this.m_session.zuyfhmmx(zwvtxlde.zntfuvot(this.m_server, this.m_folderId, param, pos, tmpCount));

            int prevCount = mails.Count;

            if (false == zwvtxldf.zfgjaetx(this.m_session.zuyfhmnb(), ref mails))
            {
                break;
            }

            int realCount = mails.Count - prevCount;

            // pos moves forward by the number of items actually parsed, so a short page does not
            // skip items.
            pos += realCount;

            // A negative count means the request was unbounded, so nothing is subtracted and only
            // a false from zfgjaetx ends the loop.
            if (totalCount <= 0)
            {
                continue;
            }

            if (length <= 0)
            {
                continue;
            }

            totalCount -= realCount;
        }

        // Each item inherits the public-folder flag of the folder selected by zssvwaxx.
        for (int i = 0; i < mails.Count; i++)
        {
            mails[i].IsInEWSPublicFolder = this.m_publicFolder;
        }

        return mails.ToArray();
    }

    public void zssvwaxq()
    {
        this.zssvwaxc();
        this.m_client.zytylduh();

    }

    public void zssvwaxr(MailInfo info, bool bMarkRead)
    {
        // No request is sent when the message is already in the requested read state; info.Read
        // changes only after the response is handled.
        if (info.Read == bMarkRead)
        {
            return;
        }

        EnsureConnected();

        PrepareRequest();

        this.m_session.zuyfhmmx(zwvtxlde.zntfuvos(this.m_server, info, bMarkRead));

        zwvtxldf.zfgjaetz(this.m_session.zuyfhmnb());

        info.Read = bMarkRead;
    }

    public void zssvwaxs(MailInfo info, Imap4Folder destFolder)
    {
        EnsureConnected();

        PrepareRequest();

        this.m_session.zuyfhmmx(zwvtxlde.zntfuvop(this.m_server, info, destFolder));

        zwvtxldf.zfgjaeuc(this.m_session.zuyfhmnb());
    }

    public void zssvwaxt()
    {
    }

    public void zssvwaxu()
    {
        this.zssvwaxc();
        this.m_client.zytylduh();
    }

    public void zssvwaxv(Imap4Folder folder, string newName)
    {
        EnsureConnected();

        PrepareRequest();

        this.m_session.zuyfhmmx(zwvtxldb.zutckhax(this.m_server, folder, newName));

        zwvtxldc.zvtbrxxn(this.m_session.zuyfhmnb(), ref folder);

        // The local folder takes the new name only after zvtbrxxn has handled the response.
        folder.zpgkuwuz(newName);

        return;
    }

    public void zssvwaxw()
    {
    }

    /// <summary>
    /// Changes only local state and sends no request, but still requires a connection.
    /// </summary>
    public void zssvwaxx(Imap4Folder folder)
    {
        EnsureConnected();

        this.m_folderId = folder.UID;
        this.m_folderPath = folder.FullPath;
        this.m_publicFolder = folder.EWSPublicFolder;

        return;
    }

    #region EWS base

    private string ServiceUrl
    {
        get
        {
            if (null != this.m_serviceUrl)
            {
                return this.m_serviceUrl;
            }

            return this.BuildServiceUrl();
        }
    }

    private string BuildServiceUrl()
    {
        string url = this.m_server.Server;

        if (url.IndexOf(@"/") == -1)
        {
            url += @"/ews/exchange.asmx";
        }

        if (0 != string.Compare(url, 0, "http", 0, "http".Length))
        {
            url = (this.m_server.SSLConnection) ? ("https://" + url) : ("http://" + url);
        }

        this.m_serviceUrl = url;
        return this.m_serviceUrl;
    }

    private void EnsureConnected()
    {
        if (!this.zxbqnety)
        {
            // Every operation that talks to the server calls this before building a request.
            throw new SocketException(10057); //don't use SocketError.NotConnected
        }

    }

    /// <summary>
    /// Runs before every request, including each page in zssvwaxp: it sets the endpoint on the
    /// session, then calls zuyfhmmw.
    /// </summary>
    private void PrepareRequest()
    {
        this.m_session.zuyfhmmv(this.ServiceUrl);

        this.m_session.zuyfhmmw();

    }
    #endregion

}
