/*
 * Exposes mail operations as Task-returning methods. Most of them check the connection held in
 * zsqmhufh, make sure the target folder is selected, and then pass the work to synchronous helpers
 * on the same partial class. Each method awaits either nothing or an already completed task. So
 * every body runs synchronously on the caller's thread, and any exception ends up in the returned
 * Task rather than being thrown at the call. zsqmhufh must be set and connected before any folder
 * or message operation.
 */
using System;
using System.Threading.Tasks;
using System.Net.Sockets;

namespace IxneVexMail {
	internal partial class zwvtxldj : zwvtxldz {

        public async Task zssvwayx(MailInfo mailInfo, bool bSynLRO)
        {
            // Unlike the other methods, this one checks the socket under zsqmhufh.Client rather
            // than zsqmhufh.Connected. A null or disconnected value fails with a message chosen
            // from zrwteetk.
            if (zsqmhufh == null || zsqmhufh.Client == null || !zsqmhufh.Client.Connected)
            {
                throw new Exception(zglxppdx.zxtjdldf(this.zrwteetk));
            }

            this.zsqmhufr(mailInfo);
        }

        public async Task zssvwaza(Imap4Folder folder, byte[] mailId)
        {
            await Task.CompletedTask;
            if (this.zsqmhufh == null || !this.zsqmhufh.Connected)
            {
                throw new Exception(zglxppdx.zxtjdldf(this.zrwteetk));
            }

            // Selection is by name and is skipped when that name is already selected, so repeated
            // calls on one folder do not select it again.
            if (!IsSelected(folder.Name))
            {
                Select(folder.Name);
            }

            // Only ReadWrite folders go to zfjddkiq; any other authority value is handled by
            // zvmspbsx.
            if (folder.Authority == FolderAuthority.ReadWrite)
            {
                this.zfjddkiq(mailId);
            }
            else
            {
                this.zvmspbsx(mailId);
            }
        }

        public async Task zssvwaza(Imap4Folder folder, byte[] mailId, string readMarkString)
        {
            await Task.CompletedTask;
            if (this.zsqmhufh == null || !this.zsqmhufh.Connected)
            {
                throw new Exception(zglxppdx.zxtjdldf(this.zrwteetk));
            }

            if (!IsSelected(folder.Name))
            {
                Select(folder.Name);
            }
        }

        public async Task zssvwaza(Imap4Folder folder, byte[] mailId, string customReadUnread, DateTime recevingDate)
        {
            await Task.CompletedTask;
            if (this.zsqmhufh == null || !this.zsqmhufh.Connected)
            {
                throw new Exception(zglxppdx.zxtjdldf(this.zrwteetk));
            }

            if (!IsSelected(folder.Name))
            {
                Select(folder.Name);
            }
        }

        public async Task zssvwazd(Imap4Folder parent)
        {
            if (this.zsqmhufh == null || !this.zsqmhufh.Connected)
            {
                throw new Exception(zglxppdx.zxtjdldf(this.zrwteetk));
            }

            // Unlike the folder operations above, this one does no folder selection first and
            // hands the parent straight to zwanizut.
            this.zwanizut(parent);
        }

        public async Task zssvwazb(MailInfo mailInfo, Imap4Folder folder)
        {
            await Task.CompletedTask;
            if (this.zsqmhufh == null || !this.zsqmhufh.Connected)
            {
                throw new Exception(zglxppdx.zxtjdldf(this.zrwteetk));
            }

            if (!IsSelected(folder.Name))
            {
                Select(folder.Name);
            }

            this.zgahlnqr(folder, mailInfo, false);
        }

        public async Task zssvwazc(MailInfo mailInfo, Imap4Folder folder)
        {
            await Task.CompletedTask;
            if (this.zsqmhufh == null || !this.zsqmhufh.Connected)
            {
                throw new Exception(zglxppdx.zxtjdldf(this.zrwteetk));
            }

            if (!IsSelected(folder.Name))
            {
                Select(folder.Name);
            }

            this.zgahlnqn(folder, mailInfo, false);
        }

        public async Task zssvwaze()
        {
            await Task.CompletedTask;
        }

        public async Task zssvwazf()
        {
            await Task.CompletedTask;
        }

        public async Task zssvwazg(Imap4Folder folder, string userId)
        {
            await Task.CompletedTask;
            if (this.zsqmhufh == null || !this.zsqmhufh.Connected)
            {
                throw new Exception(zglxppdx.zxtjdldf(this.zrwteetk));
            }

            if (!IsSelected(folder.Name))
            {
                Select(folder.Name);
            }
        }

        public async Task zssvwazh()
        {
            await Task.CompletedTask;
        }

        public async Task zssvwazi()
        {
            await Task.CompletedTask;
            // A fresh MailTransfer replaces whatever zamlruab held, so its settings come only from
            // zrwteetk and zmvdhpvp at the time of this call.
            this.zamlruab = new MailTransfer(this.zrwteetk);
            this.zamlruab.Type = this.zmvdhpvp;

            // The port from zvaztsrl is applied only when zrwteetk is positive. For zero or
            // negative values the transfer keeps whatever port it was constructed with.
            if (this.zrwteetk > 0)
            {
                this.zamlruab.Port = this.zvaztsrl;
            }

            bool retValue = this.zamlruab.Parse();

            // A failed Parse throws the exception object stored on the transfer, so zoovqrkt only
            // receives a transfer whose Parse returned true.
            if (!retValue)
            {
                throw this.zamlruab.Exception;
            }

            zwepzzkt.zoovqrkt(this.zamlruab);
        }

        public async Task zssvwazj()
        {
            if (this.zsqmhufh == null || !this.zsqmhufh.Connected)
            {
                throw new Exception(zglxppdx.zxtjdldf(this.zrwteetk));
            }
        }

        public async Task<CategoryCollection> zssvwazk(MailInfo mailInfo)
        {
            await Task.CompletedTask;
            // Returns the helper's collection unchanged, and the Task completes with it without
            // any real asynchronous wait.
            return this.zymfaacs(mailInfo);
        }

        public async Task zssvwazl(MailInfo mailInfo, CategoryCollection Categories)
        {
            await Task.CompletedTask;
            this.zzgeplqf(mailInfo, Categories);
        }

        public async Task zssvwazm(MailInfo mailInfo, string markString)
        {
            await Task.CompletedTask;
            // The mark string goes to zuqdojqf as given, with no connection check or folder
            // selection beforehand.
            this.zuqdojqf(mailInfo, markString);
        }

        public async Task<string> zssvwazn(MailInfo mailInfo)
        {
            await Task.CompletedTask;
            return this.zwupzniw(mailInfo);
        }
    }
}
