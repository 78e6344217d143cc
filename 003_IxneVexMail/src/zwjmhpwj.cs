/*
 * Talks to a mailbox over WebDAV. It builds HTTP requests, selects a folder, fetches message infos
 * with their envelopes, and waits for new mail through SUBSCRIBE, POLL and UNSUBSCRIBE requests.
 * Many IMAP-style operations here are not supported and throw. The methods share state: zemhxkat
 * holds the selected folder's UID, which later requests use as their URL, and zemhxkaw holds the
 * current subscription id. A folder should be selected with zssihxkl before waiting for mail.
 */
using System;
using System.Runtime.CompilerServices;
using System.Net;
using System.Net.Sockets;
using System.Text;

using MailServer = IxneVexMail.MailServer;
using Imap4Folder = IxneVexMail.Imap4Folder;
using MailInfo = IxneVexMail.MailInfo;
using CategoryCollection = IxneVexMail.CategoryCollection;
using GetMailInfosParamType = IxneVexMail.GetMailInfosParamType;
using Mail = IxneVexMail.Mail;

partial class zwjmhpwj : zwjmhpxt {
    /// <summary>
    /// Prepares a request in two steps around the settings: zuuhwrci is given the URL first, then
    /// the method, the content type (only when non-empty) and a Translate header of "f" are set,
    /// and zuuhwrck runs last.
    /// </summary>
    void zssihxjb(string url, string method, string contentType) {
        zemhxkaq.zuuhwrci(url);
        zemhxkaq.zormakjl.Method = method;
        if (!string.IsNullOrEmpty(contentType)) {
            zemhxkaq.zormakjl.ContentType = contentType;
        }
        zemhxkaq.zormakjl.Headers.Add("Translate", "f");
        zemhxkaq.zuuhwrck();
    }

    /// <summary>
    /// Writes to the request that zssihxjb configured, so it must be called after that method.
    /// </summary>
    void zssihxjc(string value) {
        zemhxkaq.zormakjl.Headers.Add("Destination", value);
    }

    /// <summary>
    /// Checks the connection first, so the stored folder path and UID stay unchanged when not
    /// connected.
    /// </summary>
    public void zssihxkl(Imap4Folder folder) {
        zssihxje();
        zemhxkau = folder.FullPath;
        zemhxkat = folder.UID;
    }

    public void zssihxkm(MailInfo info, CategoryCollection categories) {
        // Always throws, because this protocol does not support the operation.
        throw new System.Exception("WebDAV protocol doesn't support this method!");
    }

    public void zssihxkn(MailInfo info, string flagText) {
        throw new System.Exception("WebDAV protocol doesn't support this method!");
    }

    public string zssihxko(MailInfo info) {
        throw new System.Exception("WebDAV protocol doesn't support this method!");
    }

    public void zssihxkp(MailInfo info) {
        // Writes the read state that Flags holds: a message marked Seen is set read, and any other
        // message is set unread.
        bool setSeen = ((info.Flags & IxneVexMail.MailFlagsType.Seen) == IxneVexMail.MailFlagsType.Seen) ? true : false;
        zssihxkf(info, setSeen);
    }

    private string zuhmuneb {
        // Returns the cached mailbox URL once it exists; otherwise it builds and caches the URL.
        get {
            if (zemhxkav != null) { return zemhxkav; } else { return BuildMailboxUrl(); }
        }
    }

    private string BuildMailboxUrl() {
        string url = zemhxkap.Server;

        if (url.IndexOf("/") == -1)
            url += "/exchange/";

        if (String.Compare(url, 0, "http", 0, "http".Length) != 0) //only server name
            url = zemhxkap.SSLConnection ? "https://" + url : "http://" + url;

        string username = string.IsNullOrEmpty(zemhxkap.Alias) ? zemhxkap.User : zemhxkap.Alias;

        // Drops a domain prefix and keeps only the text after the first backslash.
        if (username.IndexOf("\\") != -1)
            username = username.Substring(username.IndexOf("\\") + 1);

        zemhxkav = url + username;

        return zemhxkav;
    }

    /// <summary>
    /// Guard used before every request: it throws the Winsock "not connected" error (10057) when
    /// zuhmunec is false.
    /// </summary>
    private void zssihxje() {
        if (!zuhmunec) {
            throw new SocketException(10057);
        }
    }

    public void zssihxkq(MailInfo info) {
        throw new System.Exception("WebDav protocol doesn't support this method!");
    }

    public void zssihxkr(MailInfo info, string destination) {
        throw new System.Exception("WebDav protocol doesn't support this method!");
    }

    public void zssihxks(Imap4Folder folder) {
        throw new System.Exception("WebDav protocol doesn't support this method!");
    }

    public void zssihxkt(Imap4Folder folder) {
        throw new System.Exception("WebDav protocol doesn't support this method!");
    }

    public MailInfo[] zssihxku(string criteria) {
        throw new System.Exception("WebDav protocol doesn't support this method!");
    }

    public string zssihxkv(string folderPath) {
        throw new System.Exception("WebDav protocol doesn't support this method!");
    }

    public string zssihxkw(Imap4Folder parentFolder) {
        throw new System.Exception("WebDav protocol doesn't support this method!");
    }

    /// <summary>
    /// Fetches the infos with zssihxkd, then loads each message's bytes with zssihxkc and stores
    /// them as UTF-8 text in Envelope. An empty result is returned unchanged.
    /// </summary>
    public MailInfo[] zssihxkx(GetMailInfosParamType param) {
        MailInfo[] infos = zssihxkd(param);

        for (int i = 0; i < infos.Length; i++) {
            MailInfo info = infos[i];
            byte[] data = zssihxkc(info);
            info.Envelope = Encoding.UTF8.GetString(data, 0, data.Length);
        }
        return infos;
    }

    /// <summary>
    /// Splits the wait into chunks of at most 60 seconds and stops at the first chunk that reports
    /// mail. For example, 150 waits 60, 60 and then 30. A timeout of zero or less returns false at
    /// once.
    /// </summary>
    public bool zssihxky(int timeout) {
        int idle = 60;
        int remain = timeout;

        while (remain > 0) {
            int unit = idle;
            if (unit > remain) {
                unit = remain;
            }

            bool r = WaitNewMail(unit);
            if (r) {
                return true;
            }

            remain -= unit;
        }

        return false;
    }

    private bool WaitNewMail(int timeout) {
        // The lifetime is 60 seconds longer than the wait, so the subscription outlives the
        // polling loop.
        Subscribe(timeout + 60);
        bool retVal = false;
        bool timedOut = false;

        DateTime limitTime = DateTime.Now.AddSeconds(timeout);
        DateTime checkTime = DateTime.Now;
        // Starts 30 seconds in the past so the first loop polls immediately; later polls come at
        // most every 3 seconds.
        DateTime limitCheckTime = checkTime.AddSeconds(-30);
        while (!retVal && !timedOut) {
            if (DateTime.Now > limitCheckTime) {
                retVal = PollSubscription();
                checkTime = DateTime.Now;
                limitCheckTime = checkTime.AddSeconds(3);
            }

            // Called about every 100 ms between polls.
            zemhxkar.zqajbycq();
            System.Threading.Thread.Sleep(100);

            timedOut = (DateTime.Now >= limitTime);
        }

        Unsubscribe();

        return retVal;
    }

    /// <summary>
    /// Maps the POLL status: 412 (subscription ended) and 204 (nothing new) give false, and 200
    /// gives true. A 207 multi-status body is checked by zwjmhpwl.zjpujjhe against the subscription
    /// id, and any other status gives false.
    /// </summary>
    private bool PollSubscription() {
        zssihxje();
        string notifyValue = null;

        zssihxjb(zemhxkat, "POLL", "text/xml");
        zemhxkaq.zormakjl.Headers.Add("Subscription-id", zemhxkaw);
        notifyValue = zemhxkaq.zuuhwrcp();
        HttpStatusCode statusCode = zemhxkaq.zormakjm;
        if (statusCode == HttpStatusCode.PreconditionFailed) {
            return false; //Subscription ended
        }

        if (statusCode == HttpStatusCode.NoContent) {
            return false; //No notification
        }

        if (statusCode == HttpStatusCode.OK) {
            return true; //Notify now!
        }

        if (statusCode == HttpStatusCode.MultiStatus) {
            //Parse the multiple response, find Notification value newmail
            return zwjmhpwl.zjpujjhe(notifyValue, zemhxkaw);
        }

        return false;
    }

    private void Subscribe(int lifetime) {
        zssihxje();
        zssihxjb(zemhxkat, "SUBSCRIBE", "text/xml");
        zemhxkaq.zormakjl.Headers.Add("Notification-type", "pragma/<http://schemas.microsoft.com/exchange/newmail>");
        zemhxkaq.zormakjl.Headers.Add("Subscription-lifetime", string.Format("{0}", lifetime));

        IAsyncResult ar = zemhxkaq.zormakjl.BeginGetResponse(null /* callback */, null /* state */);
        // Waits in 100 ms slices and calls zemhxkar.zqajbycq between them instead of blocking for
        // the whole response.
        while (ar.AsyncWaitHandle.WaitOne(100, false) == false) {
            zemhxkar.zqajbycq();
        }

        using (WebResponse response = zemhxkaq.zormakjl.EndGetResponse(ar)) {
            zemhxkaw = response.Headers["Subscription-ID"];
            // A missing or non-numeric lifetime header makes Int32.Parse throw.
            zemhxkax = Int32.Parse(response.Headers["Subscription-lifetime"]);
        }
        return;
    }

    private void Unsubscribe() {
        zssihxje();
        zssihxje();
        zssihxjb(zemhxkat, "UNSUBSCRIBE", "text/xml");
        zemhxkaq.zormakjl.Headers.Add("Subscription-id", zemhxkaw);
        // The response body is read but not used; only the id held in zemhxkaw is sent.
        zemhxkaq.zuuhwrcp();
        return;
    }
}
