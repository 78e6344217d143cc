/*
 * Sends mail-state changes and queries to the Microsoft Graph REST API for one mailbox, and copies
 * each result onto the MailInfo it is given. Each request follows the same order: check the
 * connected flag, open the request with its URL, method and content type, write any body, then
 * read the response through zntndcgd. The per-mailbox base URL is built from the account settings
 * and cached in zntndcgi. Operations the protocol lacks throw, and mail listing is handed to
 * zssvwawo.
 */
using System;
using System.Net.Sockets;

internal partial class zwvtxldj : zwvtxldz
{
    public void zssvwaxx(IxneVexMail.Imap4Folder folder)
    {
        zssvwawr();
        // Only stores the folder's path and UID in fields; no request is sent.
        zntndcgh = folder.FullPath;
        zntndcgg = folder.UID;
    }

    public void zssvwaxy(IxneVexMail.MailInfo info, IxneVexMail.CategoryCollection categories)
    {
        string url = string.Format("{0}messages/{1}", zowicuuj, info.UIDL);
        zssvwawr();
        // With a base of .../v1.0/users/u/ the target is .../v1.0/users/u/messages/{UIDL}.
        zssvwawp(url, "PATCH", "application/json");
        // The body must be written before zuyfhmnb reads the response; that response value is
        // ignored here.
        zntndcgd.zuyfhmmx(categories.zymswfhp());
        zntndcgd.zuyfhmnb();

        // info gets a new collection holding the same items, filled only after the request returns
        // without throwing.
        info.Categories = new IxneVexMail.CategoryCollection();
        for (int i = 0; i < categories.Count; i++)
        {
            info.Categories.Add(categories[i]);
        }
    }

    public void zssvwaxz(IxneVexMail.MailInfo info, string flagStatus)
    {
        string url = string.Format("{0}messages/{1}", zowicuuj, info.UIDL);
        zssvwawr();
        zssvwawp(url, "PATCH", "application/json");
        // Doubled braces escape string.Format, so "flagged" gives {"flag": {flagStatus:
        // "flagged"}}.
        string body = string.Format("{{\"flag\": {{flagStatus: \"{0}\"}}}}", flagStatus);
        zntndcgd.zuyfhmmx(body);
        zntndcgd.zuyfhmnb();
        info.FollowUpFlag = flagStatus;
    }

    public string zssvwaya(IxneVexMail.MailInfo info)
    {
        string url = string.Format("{0}messages/{1}/?$select=flag", zowicuuj, info.UIDL);
        zssvwawr();
        zssvwawp(url, "GET", null);

        string result = zwvtxldl.zmarwbpw(zntndcgd.zuyfhmnb());
        // A null or empty parsed value falls back to "notFlagged".
        info.FollowUpFlag = string.IsNullOrEmpty(result) ? "notFlagged" : result;
        return info.FollowUpFlag;
    }

    public void zssvwayb(IxneVexMail.MailInfo info)
    {
        // True when the Seen flag is set, so the read state that Flags holds is written.
        bool seen = (info.Flags & IxneVexMail.MailFlagsType.Seen) == IxneVexMail.MailFlagsType.Seen;
        // The Seen state goes to zssvwaxr as a bool.
        zssvwaxr(info, seen);
    }

    private void zssvwawp(string url, string method, string contentType)
    {
        zntndcgd.zuyfhmmu(url);
        zntndcgd.zlcoocxg.Method = method;
        // GET passes null, so no content type is set.
        if (!string.IsNullOrEmpty(contentType))
        {
            zntndcgd.zlcoocxg.ContentType = contentType;
        }

        // Runs only after the method and content type are set on zlcoocxg.
        zntndcgd.zuyfhmmw();
    }

    private string zowicuuj
    {
        // Uses the cached URL when one exists, otherwise builds it.
        get { return zntndcgi != null ? zntndcgi : zssvwawq(); }
    }

    private string zssvwawq()
    {
        string text = zntndcgc.Server;
        // An empty Server gives the default Graph users URL, with Alias or else User.
        if (text.Length == 0) return string.Format("https://graph.microsoft.com/v1.0/users/{0}/", string.IsNullOrEmpty(zntndcgc.Alias) ? zntndcgc.User : zntndcgc.Alias);
        if (string.Compare(text, "https://graph.microsoft.com/v1.0/users/", true) == 0) return string.Format("{0}{1}/", text, string.IsNullOrEmpty(zntndcgc.Alias) ? zntndcgc.User : zntndcgc.Alias);
        if (text.IndexOf("/") == -1) text += string.Format("/v1.0/users/{0}/", string.IsNullOrEmpty(zntndcgc.Alias) ? zntndcgc.User : zntndcgc.Alias);
        if (string.Compare(text, 0, "http", 0, "http".Length) != 0) text = "https://" + text;
        // Only this path caches; the two early returns are rebuilt on every call.
        zntndcgi = text;
        return zntndcgi;
    }

    private void zssvwawr()
    {
        if (!zxbqnety)
        {
            // Code 10057 is the Windows Sockets "not connected" error.
            throw new SocketException(10057);
        }
    }

    public void zssvwayc(IxneVexMail.MailInfo info)
    {
        // Every call throws, whatever the argument.
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public void zssvwayd(IxneVexMail.MailInfo info, string value)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public void zssvwaye(IxneVexMail.Imap4Folder folder)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public void zssvwayf(IxneVexMail.Imap4Folder folder)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public IxneVexMail.MailInfo[] zssvwayg(string value)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public string zssvwayh(string value)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public string zssvwayi(IxneVexMail.Imap4Folder folder)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public IxneVexMail.MailInfo[] zssvwayj(IxneVexMail.GetMailInfosParamType param)
    {
        // Passes true as the second argument.
        return zssvwawo(param, true);
    }

    public bool zssvwaws(int value)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public void zssvwawt()
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public bool zssvwawu()
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    public bool zssvwayk(int value)
    {
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }
}
