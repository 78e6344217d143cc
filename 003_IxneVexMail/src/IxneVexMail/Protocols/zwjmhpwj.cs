/*
 * Implements the mail protocol over WebDAV on top of an HttpTransport, which is created when the
 * client connects and disposed when it disconnects. Each remote operation follows the same order:
 * it calls zssihxje, opens a request with zssihxjb (target path, HTTP verb, content type), may
 * write an XML or raw body through zuuhwrcl or zuuhwrcm, and then reads the response with
 * zuuhwrcp. Folder discovery walks the tree recursively with SEARCH requests. The root-level
 * folder flagged zcxihlai becomes the target of later message counts and listings. A few methods
 * are empty or throw because this protocol does not offer them.
 */
using System;
using System.Collections.Generic;
using zwjmhpxt = IxneVexMail.Protocols.zwjmhpxt;
using System.Text;
using System.Net;

namespace IxneVexMail.Protocols
{
    internal partial class zwjmhpwj : zwjmhpxt
    {
        /// <summary>
        /// Backs zuhmunec. It is false while zssihxjm discovers folders, so the first listing after
        /// connecting goes through zssihxiy's retry path.
        /// </summary>
        bool zemhxkao;

        /// <summary>
        /// The server from the last zssihxjm call. zssihxjq does not clear it, so zuhmuneb keeps
        /// deriving the root path from it.
        /// </summary>
        IxneVexMail.MailServer zemhxkap;

        /// <summary>
        /// A new transport is created on each connect, and zssihxjq disposes it with zuuhwrcu. It
        /// is null until zssihxjm runs.
        /// </summary>
        HttpTransport zemhxkaq;
        
        IxneVexMail.MailClient zemhxkar;
        
        /// <summary>
        /// Folders discovered during connect. zssihxjz hands them out once.
        /// </summary>
        IxneVexMail.Imap4Folder[] zemhxkas;
        string zemhxkav;

        /// <summary>
        /// Root collection path. Without a server it is "/es" when connected and "/me" otherwise.
        /// </summary>
        string zuhmuneb
        {
            get
            {
                string s;
                if (this.zemhxkap == null)
                {
                    s = this.zemhxkao ? "/es" : "/me";
                }
                else
                {
                    // When zemhxkdp is set, the choice follows the connected flag as above.
                    // Otherwise it is "/mb" if zbibmezz is false or zemhxkek is empty, else "/"
                    // plus zemhxkek; for zemhxkek "abc" this gives "/abc".
                    s = this.zemhxkap.zbibmffi.zemhxkdp ? this.zemhxkao ? "/es" : "/me" : (!this.zemhxkap.zbibmffi.zbibmezz || string.IsNullOrEmpty(this.zemhxkap.zbibmffi.zbibmfab.zemhxkek)) ? "/mb" : "/" + this.zemhxkap.zbibmffi.zbibmfab.zemhxkek;
                }

                return s;
            }
        }

        public bool zuhmunec
        {
            get
            {
                return this.zemhxkao;
            }
            private set
            {
                this.zemhxkao = value;
            }
        }
        
        /// <summary>
        /// FullPath of the folder chosen during discovery, or "Inbox" before discovery sets it.
        /// </summary>
        public string zuhmuned
        {
            get
            {
                return this.zemhxkau;
            }
        }

        /// <summary>
        /// UID (URL) of the folder that zssihxkb and zssihxkd search. It keeps the "Inbox" default
        /// if discovery finds no flagged root folder.
        /// </summary>
        string zemhxkat = "Inbox";
        
        string zemhxkau = "Inbox";
        string zemhxkaw = "";
        int zemhxkax = 60;
        
        public zwjmhpwj(IxneVexMail.MailClient client)
        {
            this.zemhxkar = client;
        }
        
        /// <summary>
        /// Connects. zssihxjq runs first to drop any previous transport. The new transport must
        /// exist before zssihxix sends its requests. The connected flag is set only after
        /// discovery, and then the client is notified.
        /// </summary>
        public void zssihxjm(IxneVexMail.MailServer server)
        {
            this.zssihxjq();
            this.zemhxkaq = new HttpTransport(this.zemhxkar, server);
            this.zemhxkap = server;
            this.zemhxkas = this.zssihxix();
            this.zuhmunec = true;
            this.zemhxkar.zqajbycr();
            this.zemhxkar.zqajbycs();
        }

        /// <summary>
        /// Builds a fresh "&lt;guid&gt;.eml" name, which callers append to a folder UID. Every
        /// upload, copy or move therefore gets a unique target.
        /// </summary>
        string zssihxiw()
        {
            return String.Format("{0}.eml", Guid.NewGuid().ToString());
        }

        /// <summary>
        /// Uploads raw message bytes with PUT as message/rfc822 to a new file in the folder, then
        /// reads the response to complete the request.
        /// </summary>
        public void zssihxjp(IxneVexMail.Imap4Folder folder, Byte[] data)
        {
            this.zssihxje();
            string filename = String.Format("{0}{1}", folder.UID, this.zssihxiw());
            this.zssihxjb(filename, "PUT", "message/rfc822");
            this.zemhxkaq.zuuhwrcm(data);
            this.zemhxkaq.zuuhwrcp();
        }

        /// <summary>
        /// The flags argument is not sent; this behaves like the two-argument overload.
        /// </summary>
        public void zssihxjp(IxneVexMail.Imap4Folder folder, Byte[] data, string flags)
        {
            this.zssihxjp(folder, data);
        }


        /// <summary>
        /// Neither flags nor date is sent; this behaves like the two-argument overload.
        /// </summary>
        public void zssihxjp(IxneVexMail.Imap4Folder folder, Byte[] data, string flags, DateTime date)
        {
            this.zssihxjp(folder, data);
        }

        /// <summary>
        /// Disconnects by resetting state and disposing the transport. With no transport it only
        /// resets the fields.
        /// </summary>
        public void zssihxjq()
        {
            this.zemhxkav = null;
            this.zuhmunec = false;

            if (this.zemhxkaq != null)
            {
                this.zemhxkaq.zuuhwrcu();
                this.zemhxkaq = null;
            }
        }

        /// <summary>
        /// Sends COPY on the message URL with no body. zssihxjc supplies a new unique destination
        /// inside the target folder.
        /// </summary>
        public void zssihxjr(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder folder)
        {
            this.zssihxje();

            String filename = String.Format("{0}{1}", folder.UID, this.zssihxiw());

            this.zssihxjb(info.UIDL, "COPY", null);

            this.zssihxjc(filename);

            this.zemhxkaq.zuuhwrcp();
        }


        /// <summary>
        /// Creates a folder. The URL is the parent UID, or the root path plus "/", followed by name
        /// and "/"; root "/mb" and name "Work" give "/mb/Work/". MKCOL creates it, then PROPFIND
        /// fetches its properties, which are parsed together with the parent.
        /// </summary>
        public IxneVexMail.Imap4Folder zssihxjs(IxneVexMail.Imap4Folder parent, string name)
        {
            this.zssihxje();

            string url = (parent != null) ? parent.UID : String.Format("{0}/", this.zuhmuneb);

            url += name;
            url += "/";

            this.zssihxjb(url, "MKCOL", "text/xml");

            this.zemhxkaq.zuuhwrcp();

            this.zssihxjb(url, "PROPFIND", "text/xml");

            this.zemhxkaq.zuuhwrcl(zwjmhpwk.zowgpxxo());

            return zwjmhpwl.zjpujjhh(this.zemhxkaq.zuuhwrcp(), parent);
        }

        /// <summary>
        /// Already-deleted messages send nothing. Deleted is set only after the response is read,
        /// so a failing request leaves it false.
        /// </summary>
        public void zssihxjt(IxneVexMail.MailInfo info)
        {
            if (info.Deleted)
            {
                return;
            }

            zssihxje();

            zssihxjb(
                info.UIDL,
                "DELETE",
                "text/xml"
            );

            this.zemhxkaq.zuuhwrcp();

            info.Deleted = true;
        }

        public void zssihxju(IxneVexMail.Imap4Folder folder)
        {
            zssihxje();

            zssihxjb(
                folder.UID,
                "DELETE",
                "text/xml"
            );

            this.zemhxkaq.zuuhwrcp();
        }

        /// <summary>
        /// Only exceptions from writing the PROPFIND body or reading the response yield false.
        /// Failures in zssihxje or zssihxjb still propagate.
        /// </summary>
        public bool zssihxjv(IxneVexMail.Imap4Folder folder)
        {
            bool ret = false;

            zssihxje();

            zssihxjb(
                folder.UID,
                "PROPFIND",
                "text/xml"
            );

            try
            {
                this.zemhxkaq.zuuhwrcl(zwjmhpwk.zowgpxxo());
                this.zemhxkaq.zuuhwrcp();
                ret = true;
            }
            catch
            {
                ret = false;
            }
            return ret;
        }

        public void zssihxjw()
        {
        }

        public IxneVexMail.CategoryCollection zssihxjx(IxneVexMail.MailInfo info)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public IxneVexMail.Imap4Folder[] zssihxjy()
        {
            throw new Exception("WebDAV protocol doesn't support this method!");
        }


        /// <summary>
        /// The first call after connecting returns the list cached by zssihxjm and clears it, so
        /// later calls query the server again.
        /// </summary>
        public IxneVexMail.Imap4Folder[] zssihxjz()
        {
            if (this.zemhxkas != null)
            {
                IxneVexMail.Imap4Folder[] folders = this.zemhxkas;
                this.zemhxkas = null;
                return folders;
            }

            this.zssihxje();
            return this.zssihxix();
        }
        
        private IxneVexMail.Imap4Folder[] zssihxix()
        {
            if (this.zuhmunec)
            {
                return this.zssihxiz(this.zuhmuneb, true, false).ToArray();
            }
            return this.zssihxiy().ToArray();
        }

        /// <summary>
        /// The first attempt reads the response through zuuhwrcq. If it fails with HTTP status 440,
        /// zuuhwrdf is called with the root path and the listing is retried once through zuuhwrcp.
        /// Any other failure is rethrown, and a failing retry propagates.
        /// </summary>
        private List<IxneVexMail.Imap4Folder> zssihxiy()
        {
            List<IxneVexMail.Imap4Folder> folders;
            try
            {
                folders = this.zssihxiz(this.zuhmuneb, true, true);
            }
            catch (WebException e)
            {
                if (e.Status == WebExceptionStatus.ProtocolError)
                {
                    if (((HttpWebResponse)e.Response).StatusCode == ((HttpStatusCode)440))
                    {
                        this.zemhxkaq.zuuhwrdf(this.zuhmuneb);
                        folders = this.zssihxiz(this.zuhmuneb, true, false);
                    }
                    else
                    {
                        throw;
                    }
                }
                else
                {
                    throw;
                }
            }
            return folders;
        }

        /// <summary>
        /// Lists one level with SEARCH and recurses into each folder flagged zcxihlag, using its
        /// UID as the path. The recursive calls pass isRoot false and firstAttempt false. zwicaeeh
        /// runs on each folder after its children are attached. Only root-level folders can replace
        /// zemhxkat and zemhxkau, and a later flagged folder overwrites an earlier one.
        /// </summary>
        private List<IxneVexMail.Imap4Folder> zssihxiz(string path, bool isRoot, bool firstAttempt)
        {
            string text = path;

            this.zssihxjb(path, "SEARCH", "text/xml");

            this.zemhxkaq.zuuhwrcl(zwjmhpwk.zowgpxxp(text, isRoot));

            List<IxneVexMail.Imap4Folder> result = zwjmhpwl.zjpujjhf(firstAttempt ? this.zemhxkaq.zuuhwrcq() : this.zemhxkaq.zuuhwrcp(), isRoot);
            for (int i = 0; i < result.Count; i++)
            {
                IxneVexMail.Imap4Folder imap4Folder = result[i];
                if (imap4Folder.zcxihlag)
                {
                    imap4Folder.zcxihlae = this.zssihxiz(imap4Folder.UID, false, false);
                }
                imap4Folder.zwicaeeh();
                if (isRoot && imap4Folder.zcxihlai)
                {
                    this.zemhxkau = imap4Folder.FullPath;
                    this.zemhxkat = imap4Folder.UID;
                }
            }
            return result;
        }
        
        /// <summary>
        /// Fetches the message with GET. Size is set to the length of the downloaded bytes after
        /// the client parses them.
        /// </summary>
        public IxneVexMail.Mail zssihxka(IxneVexMail.MailInfo info)
        {
            this.zssihxje();
           
            this.zssihxjb(info.UIDL, "GET", null);
            Byte[] data = this.zemhxkaq.zuuhwrct(info);

            IxneVexMail.Mail result = this.zemhxkar.zqajbydd(data);

            info.Size = data.Length;

            return result;
        }
        
        /// <summary>
        /// Counts messages by running a SEARCH against the discovered folder URL and parsing the
        /// number from the response.
        /// </summary>
        public int zssihxkb()
        {
            this.zssihxje();
            String text = this.zemhxkat;
            this.zssihxjb(text, "SEARCH", "text/xml");
            this.zemhxkaq.zuuhwrcl(
                zwjmhpwk.zowgpxxn(this.zemhxkat)
            );
            
            return zwjmhpwl.zjpujjhg(this.zemhxkaq.zuuhwrcp());
        }
        

        /// <summary>
        /// Returns bytes parsed from a PROPFIND on the message URL, using the body built by
        /// zvjmeqcv.
        /// </summary>
        public Byte[] zssihxkc(IxneVexMail.MailInfo info)
        {
            this.zssihxje();

            this.zssihxjb(info.UIDL, "PROPFIND", "text/xml");

            this.zemhxkaq.zuuhwrcl(
                zwjmhpwm.zvjmeqcv()
            );

            return zwjmhpwn.zyywqhpl(this.zemhxkaq.zuuhwrcp());
        }

        /// <summary>
        /// Lists message infos from the discovered folder, with an optional "rows" range added
        /// before the body is written. For start 10 and count 5 the range is rows 10-14. With no
        /// positive count and start above 0 the range is open-ended from start. Otherwise no range
        /// is sent.
        /// </summary>
        public IxneVexMail.MailInfo[] zssihxkd(IxneVexMail.GetMailInfosParamType param)
        {
            this.zssihxje();

            this.zssihxjb(this.zemhxkat, "SEARCH", "text/xml");

            int start = param.zwotxjyh ? param.zblywpgo() : 0;
            int count = param.zwotxjyh ? param.zblywpgp() : -1;

            if (count > 0)
            {
                this.zemhxkaq.zormakjl.AddRange("rows", start, start + count - 1);
            }
            else
            {
                if (start > 0)
                {
                    this.zemhxkaq.zormakjl.AddRange("rows", start);
                }
            }

            this.zemhxkaq.zuuhwrcl(
                zwjmhpwm.zvjmeqcu(this.zemhxkat, param)
            );

            return zwjmhpwn.zyywqhpm(this.zemhxkaq.zuuhwrcp()).ToArray();
        }
        
        /// <summary>
        /// Disconnects and then notifies the client through zqajbycu.
        /// </summary>
        public void zssihxke()
        {
            this.zssihxjq();
            this.zemhxkar.zqajbycu();
        }

        /// <summary>
        /// Sends nothing when the read state already matches. Otherwise it sends a PROPPATCH, and
        /// info.Read changes only after the response is read.
        /// </summary>
        public void zssihxkf(IxneVexMail.MailInfo info, bool read)
        {
            if (info.Read == read)
            {
                return;
            }

            this.zssihxje();
            zssihxjb(
                info.UIDL,
                "PROPPATCH",
                "text/xml"
            );

            this.zemhxkaq.zuuhwrcl(
                zwjmhpwm.zvjmeqcw(read)
            );

            this.zemhxkaq.zuuhwrcp();
            info.Read = read;
        }

        /// <summary>
        /// Like the copy method, but with MOVE, so the source URL no longer holds the message.
        /// </summary>
        public void zssihxkg(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder folder)
        {
            this.zssihxje();

            this.zssihxjb(info.UIDL, "MOVE", null);

            string destinationPath = String.Format("{0}{1}", folder.UID, this.zssihxiw());

            this.zssihxjc(destinationPath);

            this.zemhxkaq.zuuhwrcp();
        }

        public void zssihxkh()
        {
        }

        /// <summary>
        /// Same sequence as zssihxke: disconnect, then notify the client.
        /// </summary>
        public void zssihxki()
        {
            this.zssihxjq();
            this.zemhxkar.zqajbycu();
        }

        /// <summary>
        /// Renames by moving the folder to a sibling URL. Trailing slashes are trimmed and the last
        /// segment dropped: "/mb/Inbox/Old/" becomes "/mb/Inbox/", then "New/" is added, giving
        /// "/mb/Inbox/New/". If the trimmed UID has no slash, the name is appended directly ("Old"
        /// gives "OldNew/"). After the MOVE the local UID and name are updated.
        /// </summary>
        public void zssihxkj(IxneVexMail.Imap4Folder folder, string folderName)
        {
            this.zssihxje();
            string destinationPath = folder.UID;
            destinationPath = destinationPath.TrimEnd("/".ToCharArray());
            int last_slash = destinationPath.LastIndexOf("/");
            if (last_slash != -1)
            {
               destinationPath = destinationPath.Substring(0, last_slash + 1);
            }

            string newName = this.zssihxja(Encoding.UTF8.GetBytes(folderName));
            destinationPath += String.Format("{0}/", newName);

            this.zssihxjb(folder.UID, "MOVE", "text/xml");

            this.zssihxjc(destinationPath);

            this.zemhxkaq.zuuhwrcp();

            folder.UID = destinationPath;

            folder.zwicaeeg(folderName);
        }


        /// <summary>
        /// Percent-encodes each byte except 0x30-0x39 and 0x41-0x7A, writing the others as "%XX" in
        /// uppercase hex. "A b" becomes "A%20b", and UTF-8 "é" becomes "%C3%A9".
        /// </summary>
        string zssihxja(Byte[] bytes)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                byte num = bytes[i];
                bool flag = true;
                if (((num <= 0x2f) || (num >= 0x3a)) && ((num <= 0x40) || (num >= 0x7b)))
                {
                    flag = true;
                }
                else
                {
                    flag = false;
                }
                if (flag)
                {
                    builder.Append('%');
                    builder.Append(num.ToString("X2"));
                }
                else
                {
                    builder.Append(Convert.ToChar(num));
                }
            }
            return builder.ToString();
        }

        public void zssihxkk()
        {
            
        }
    }
}
