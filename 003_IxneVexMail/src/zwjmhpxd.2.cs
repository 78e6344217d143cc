/*
 * Maps mail operations onto HTTP PATCH requests against message resources, each addressed by the
 * base URI in zserjuwh plus "messages/" and the mail's UIDL. Both modifying methods call zcyaioyn,
 * then zcyaioyl with the method and content type, then write the body through zvpyqcpm.zuuhwrdh
 * and finish with zuuhwrdk, and only then update the local MailInfo. Connect does nothing, several
 * operations throw as unsupported, and GetInfo only records the folder's UID and path.
 */
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System;
using System.Web;

using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using Microsoft.Win32;
using System.Net.Sockets;
using Microsoft.Win32.SafeHandles;
using IxneVexMail;

internal partial class zwjmhpxd : zwjmhpxt {
    internal async Task Connect() {
        await Task.Delay(0);
    }

    internal async Task<MailInfo[]> GetMailInfosParam(MailInfoParam param) {
        await Task.Delay(0);
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    internal async Task GetInfo(Imap4Folder folder) {
        this.zcyaioyn();
        await Task.Delay(0);
        // The folder's UID and full path are stored in fields, and no request is sent here.
        this.zvpyqcpp = folder.UID;
        this.zvpyqcpq = folder.FullPath;
    }

    internal async Task ModifyFollowUpFlagAsyncInternal(MailInfo mail, string flag) {
        string requestUri = string.Format("{0}messages/{1}", this.zserjuwh, mail.UIDL);
        this.zcyaioyn();
        this.zcyaioyl(requestUri, "PATCH", "application/json");
        // Doubled braces are literal braces in string.Format, so with flag "complete" the body
        // reads {"flag": {flagStatus: "complete"}}.
        string body = string.Format("{{\"flag\": {{flagStatus: \"{0}\"}}}}", flag);
        await this.zvpyqcpm.zuuhwrdh(body);
        await this.zvpyqcpm.zuuhwrdk();
        // The local copy changes only after zuuhwrdk returns, so a thrown error leaves
        // FollowUpFlag unchanged.
        mail.FollowUpFlag = flag;
    }

    internal async Task ModifyMailFlagsAsync(MailInfo mail, bool bSet) {
        await Task.Delay(0);
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    internal async Task ModifyCategoriesAsync(MailInfo mail, CategoryCollection categories) {
        await Task.Delay(0);
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    internal async Task ModifyMailIndex() {
        await Task.Delay(0);
        throw new Exception("MsGraphApi protocol doesn't support this method!");
    }

    internal async Task ModifyMailCategoriesAsync(MailInfo mail, CategoryCollection categories) {
        string requestUri = string.Format("{0}messages/{1}", this.zserjuwh, mail.UIDL);
        this.zcyaioyn();
        this.zcyaioyl(requestUri, "PATCH", "application/json");
        await this.zvpyqcpm.zuuhwrdh(categories.zbnajnlh());
        await this.zvpyqcpm.zuuhwrdk();
        // A new collection is filled from categories, so adding to or removing from the caller's
        // collection later does not change mail.Categories.
        mail.Categories = new CategoryCollection();
        for (int i = 0; i < categories.Count; i++) {
            mail.Categories.Add(categories[i]);
        }
    }

    internal async Task ModifyMailUIDL(MailInfo mail, string UIDLTemp) {
        // The read state that Flags holds is written: a message with Seen gets bSet true, one
        // without gets false. UIDLTemp is not read here.
        bool bSet = (mail.Flags & MailFlagsType.Seen) == MailFlagsType.Seen;
        await this.zssihxll(mail, bSet);
    }
}
