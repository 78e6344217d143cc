/*
 * Implements a WebDAV mail client over a shared HTTP request helper, zgsxtddk: zncxqgvv starts
 * each request for a URL, further headers are added, and the helper sends it. The client must be
 * connected (zxbqnety) before any request. A folder must be selected with zssvwaxx first, because
 * its UID becomes the target of the new-mail SUBSCRIBE, POLL and UNSUBSCRIBE requests. Waiting for
 * mail subscribes, polls every few seconds while pumping zgsxtddl, then unsubscribes, and the
 * subscription id returned by SUBSCRIBE links the three requests. Operations the protocol lacks
 * throw, and Task wrappers run the blocking calls on the thread pool.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

#pragma warning disable CS1591

namespace IxneVexMail
{
    /// <summary>
    /// WebDAVClient is an class to implement WebDAV protocol
    /// </summary>
    internal partial class zwvtxlcp: zwvtxldz
    {
        /// <summary>
        /// Percent-encodes every byte except ASCII digits and letters, using two uppercase hex
        /// digits; the bytes {0x61, 0x20, 0x2F} give "a%20%2F". Text must already be turned into
        /// bytes before it is passed in.
        /// </summary>
        private string zncxqgvu(byte[] data)
        {
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            for (int index = 0; index < data.Length; index++)
            {
                byte tempchar = data[index];
                if ((tempchar >= 48 && tempchar <= 57) || (tempchar >= 65 && tempchar <= 90) || (tempchar >= 97 && tempchar <= 122))
                {
                    builder.Append(System.Convert.ToChar(tempchar));
                }
                else
                {
                    builder.Append('%');
                    builder.Append(tempchar.ToString("X2"));
                }
            }
            return builder.ToString();
        }

        public void zssvwaxw()
        {
        }

        /// <summary>
        /// Starts a request through zgsxtddk for url with the given verb; a null or empty
        /// contentType leaves the content type unset. The "Translate: f" header is added to each
        /// request built here, and zuyfhmmw is called last, after the method, type and header are
        /// set.
        /// </summary>
        private void zncxqgvv(string url, string method, string contentType)
        {
            zgsxtddk.zuyfhmmu(url);
            zgsxtddk.zlcoocxg.Method = method;
            if (!string.IsNullOrEmpty(contentType))
            {
                zgsxtddk.zlcoocxg.ContentType = contentType;
            }
            zgsxtddk.zlcoocxg.Headers.Add("Translate", "f");
            zgsxtddk.zuyfhmmw();
        }

        /// <summary>
        /// Adds the Destination header to the request zgsxtddk currently holds, so it must follow
        /// zncxqgvv for the same request.
        /// </summary>
        private void zncxqgvw(string destination)
        {
            zgsxtddk.zlcoocxg.Headers.Add("Destination", destination);
        }

        /// <summary>
        /// Requires a connection, then records the folder's path and UID. The UID is the URL that
        /// later subscriptions and polls target, so a folder must be selected before waiting for
        /// mail.
        /// </summary>
        public void zssvwaxx(IxneVexMail.Imap4Folder folder)
        {
            zncxqgvy();
            this.zgsxtddo = folder.FullPath;
            this.zgsxtddn = folder.UID;
        }

        /// <summary>
        /// Throws a plain Exception on every call, as do the other members below with the same
        /// message.
        /// </summary>
        public void zssvwaxy(IxneVexMail.MailInfo info, IxneVexMail.CategoryCollection categories)
        {
            throw new Exception("WebDAV protocol doesn't support this method!");
        }

        public void zssvwaxz(IxneVexMail.MailInfo info, string value)
        {
            throw new Exception("WebDAV protocol doesn't support this method!");
        }

        public string zssvwaya(IxneVexMail.MailInfo info)
        {
            throw new Exception("WebDAV protocol doesn't support this method!");
        }

        public void zssvwayb(IxneVexMail.MailInfo info)
        {
            // Writes the read state that Flags holds: a Seen message is passed true and an unseen
            // one false.
            bool tempmark = info.Flags.HasFlag(MailFlagsType.Seen);
            zssvwaxr(info, tempmark);
        }

        /// <summary>
        /// Returns the base URL cached in zgsxtddp once it is set; otherwise builds and caches it,
        /// so it is built only on first use.
        /// </summary>
        private string zxbqnetx
        {
            get
            {
                if (zgsxtddp != null)
                {
                    return zgsxtddp;
                }
                return zncxqgvx();
            }
        }

        private string zncxqgvx()
        {
            int tempindex = 0;
            string server = zgsxtddj.Server;
            // A server with no slash gets the default "/exchange/" path. A server that already
            // holds a slash is kept as given, and the user name is appended with no separator.
            if (server.IndexOf("/") == -1)
            {
                server += "/exchange/";
            }

            // Case-sensitive check of the first four characters: values beginning "http" or
            // "https" are kept, and any other value gets a scheme chosen by SSLConnection.
            if (String.Compare(server, 0, "http", 0, 4) != 0)
            {
                server = zgsxtddj.SSLConnection ? "https://" + server : "http://" + server;
            }

            // Alias wins when it is non-empty; everything up to and including the first backslash,
            // such as a domain prefix, is dropped.
            string user = String.IsNullOrEmpty(zgsxtddj.Alias) ? zgsxtddj.User : zgsxtddj.Alias;
            if ((tempindex = user.IndexOf(@"\")) != -1)
            {
                user = user.Substring(tempindex + 1);
            }

            zgsxtddp = server + user;
            return zgsxtddp;
        }

        /// <summary>
        /// Guard called before every request: throws a SocketException with code 10057 when
        /// zxbqnety is false.
        /// </summary>
        private void zncxqgvy()
        {
            if (!this.zxbqnety)
            {
                throw new SocketException(10057);
            }
        }

        public void zssvwayc(IxneVexMail.MailInfo info)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public void zssvwayd(IxneVexMail.MailInfo info, string value)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public void zssvwaye(IxneVexMail.Imap4Folder folder)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public void zssvwayf(IxneVexMail.Imap4Folder folder)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public IxneVexMail.MailInfo[] zssvwayg(string value)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public string zssvwayh(string value)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public string zssvwayi(IxneVexMail.Imap4Folder folder)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        /// <summary>
        /// Lists the messages, then fetches each one's data with a separate zssvwaxo call and
        /// stores it as UTF-8 text in Envelope, so the cost grows with the list; an empty list
        /// returns at once.
        /// </summary>
        public IxneVexMail.MailInfo[] zssvwayj(IxneVexMail.GetMailInfosParamType param)
        {
            IxneVexMail.MailInfo[] list = zssvwaxp(param);
            for (int i = 0; i < list.Length; i++)
            {
                IxneVexMail.MailInfo info = list[i];
                byte[] data = zssvwaxo(info);
                info.Envelope = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
            }
            return list;
        }

        /// <summary>
        /// Waits up to timeout seconds in slices of at most 60, each a separate
        /// subscribe-poll-unsubscribe round; a timeout of 150 gives 60, 60 and 30. A timeout of
        /// zero or less returns false without contacting the server.
        /// </summary>
        public bool zssvwayk(int timeout)
        {
            int interval;
            int secondsLeft = timeout;
            const int maxinterval = 60;

            while (secondsLeft > 0)
            {
                interval = (secondsLeft > maxinterval) ? maxinterval : secondsLeft;

                if (zncxqgvz(interval))
                {
                    return true;
                }

                secondsLeft -= interval;
            }

            return false;
        }

        /// <summary>
        /// Subscribes with a lifetime 60 seconds longer than the slice, so the subscription stays
        /// valid through the last poll. nextPoll starts 30 seconds in the past so the first pass
        /// polls at once; after that it polls every 3 seconds and pumps zgsxtddl every 100 ms until
        /// a poll reports mail or the deadline passes. It unsubscribes afterwards in both cases.
        /// </summary>
        private bool zncxqgvz(int seconds)
        {
            bool bexist = false;
            bool btimeout = false;
            DateTime nextPoll;
            DateTime deadline;
            DateTime now;
            zncxqgwb(seconds + 60);

            now = System.DateTime.Now;
            deadline = now.AddSeconds(seconds);
            nextPoll = now.AddSeconds(-(30));

            while ((bexist == false) && (btimeout == false))
            {
                if (DateTime.Now > nextPoll)
                {
                    bexist = zncxqgwa();
                    now = System.DateTime.Now;
                    nextPoll = now.AddSeconds(3);
                }
                zgsxtddl.zytyldud();
                System.Threading.Thread.Sleep(100);
                btimeout = (DateTime.Now >= deadline);
            }

            zncxqgwc();
            return bexist;
        }

        /// <summary>
        /// Polls the subscription zgsxtddq on the selected folder URL. Status 200 means mail, 207
        /// (Multi-Status) is decided by zwvtxlcr.zctphcjj from the body and the id, and 204, 412 or
        /// any other status count as no mail.
        /// </summary>
        private bool zncxqgwa()
        {
            string resp = null;
            System.Net.HttpStatusCode responsecode;

            zncxqgvy();
            zncxqgvv(zgsxtddn, "POLL", "text/xml");
            zgsxtddk.zlcoocxg.Headers.Add("Subscription-id", zgsxtddq);

            resp = zgsxtddk.zuyfhmnb();
            responsecode = zgsxtddk.zlcoocxh;

            if (responsecode == System.Net.HttpStatusCode.NoContent)
            {
                return false;
            }
            else if (responsecode == HttpStatusCode.OK)
            {
                return true;
            }
            else if (responsecode == (System.Net.HttpStatusCode)207)
            {
                return zwvtxlcr.zctphcjj(resp, zgsxtddq);
            }
            else if (responsecode == System.Net.HttpStatusCode.PreconditionFailed)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Sends SUBSCRIBE asynchronously and waits in 100 ms slices, pumping zgsxtddl meanwhile.
        /// It then stores the lifetime and id the server returns; the id is needed by the later
        /// POLL and UNSUBSCRIBE. A missing or non-numeric lifetime header makes int.Parse throw.
        /// </summary>
        private void zncxqgwb(int lifetime)
        {
            zncxqgvy();
            zncxqgvv(zgsxtddn, "SUBSCRIBE", "text/xml");
            zgsxtddk.zlcoocxg.Headers.Add("Subscription-lifetime", string.Format("{0}", lifetime));
            zgsxtddk.zlcoocxg.Headers.Add("Notification-type", "pragma/<http://schemas.microsoft.com/exchange/newmail>");

            System.IAsyncResult ar = zgsxtddk.zlcoocxg.BeginGetResponse(null, null);
            while (!ar.AsyncWaitHandle.WaitOne(100, false))
            {
                zgsxtddl.zytyldud();
            }

            using (System.Net.WebResponse response = zgsxtddk.zlcoocxg.EndGetResponse(ar))
            {
                zgsxtddr = int.Parse(response.Headers["Subscription-lifetime"]);
                zgsxtddq = response.Headers["Subscription-ID"];
            }
        }

        /// <summary>
        /// Ends the subscription named by zgsxtddq; the response is ignored.
        /// </summary>
        private void zncxqgwc()
        {
            zncxqgvy();
            zncxqgvv(zgsxtddn, "UNSUBSCRIBE", "text/xml");
            zgsxtddk.zlcoocxg.Headers.Add("Subscription-id", zgsxtddq);
            zgsxtddk.zuyfhmnb();
        }

#region Async methods
        /// <summary>
        /// Runs zssvwaxq on the thread pool, and any exception surfaces when the task is awaited.
        /// </summary>
        public Task zssvwayl(IxneVexMail.MailServer server)
        {
            return Task.Run(()=>
            {
                zssvwaxq(server);
            });
        }

        /// <summary>
        /// Awaits zssvwayn and returns its folders unchanged.
        /// </summary>
        public async Task<IxneVexMail.Imap4Folder[]> zssvwaym()
        {
            IxneVexMail.Imap4Folder[] folders = await zssvwayn();
            return folders;
        }

        /// <summary>
        /// Lists the folders and then calls zssvwaxs, both on one pool thread so they run in this
        /// order.
        /// </summary>
        public Task<IxneVexMail.Imap4Folder[]> zssvwayn()
        {
            return Task.Run(() =>
            {
                IxneVexMail.Imap4Folder[] folders = zssvwaxu();
                zssvwaxs();
                return folders;
            });
        }

        /// <summary>
        /// Creates the folder, then calls zssvwaxs before returning the new folder.
        /// </summary>
        public Task<IxneVexMail.Imap4Folder> zssvwayo(IxneVexMail.Imap4Folder folder, string name)
        {
            return Task.Run(() =>
            {
                IxneVexMail.Imap4Folder newFolder = zssvwaxv(folder, name);
                zssvwaxs();
                return newFolder;
            });
        }

        public Task zssvwayp(IxneVexMail.Imap4Folder folder)
        {
            return Task.Run(() =>
            {
                zssvwaxw(folder);
            });
        }

        /// <summary>
        /// Calls the one-argument folder overload of zssvwaxz, not the two-argument message
        /// overload above, which throws.
        /// </summary>
        public Task<bool> zssvwayq(IxneVexMail.Imap4Folder folder)
        {
            return Task.Run(() =>
            {
            bool result = zssvwaxz(folder);
                return result;
            });
        }

        #endregion
    }
}

#pragma warning restore CS1591
