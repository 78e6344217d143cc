/*
 * Implements the base class's mail operations as WebDAV-style HTTP requests. Each request method
 * calls zssihxje first, then zssihxjb with a target, a verb (PROPFIND, GET or SEARCH) and a
 * content type, and then sends or reads through zemhxkaq. Four operations throw because the
 * protocol has no matching call. The folder list may come once from the zemhxkas cache.
 */
namespace IxneVexMail;

using System;
using System.Threading.Tasks;

internal partial class Imap4Client : zwjmhpxt
{
    protected override async Task zmrqyefm()
    {
        await Task.Delay(0);
    }

    /// <summary>
    /// Sends a PROPFIND with the body from zowgpxxo and reads the reply. Any exception from either
    /// await yields false instead of propagating.
    /// </summary>
    protected override async Task<bool> zmrqyefn(global::IxneVexMail.Imap4Folder folder)
    {
        zssihxje();
        zssihxjb(folder.UID, "PROPFIND", "text/xml");

        try
        {
            await zemhxkaq.zuuhwrdh(global::zwjmhpwk.zowgpxxo());
            await zemhxkaq.zuuhwrdk();
            return true;
        }
        catch
        {
            return false;
        }

    }

    protected override async Task<global::IxneVexMail.Imap4Folder[]> zmrqyefp()
    {
        // The cached array is returned once and then cleared, so the next call fetches from the
        // server.
        if (zemhxkas != null)
        {
            global::IxneVexMail.Imap4Folder[] cached = zemhxkas;
            zemhxkas = null;
            return cached;
        }

        zssihxje();

        Task<IxneVexMail.Imap4Folder[]> task = zssihxjj();

        global::IxneVexMail.Imap4Folder[] array = await task;

        return array;
    }

    protected override async Task<global::IxneVexMail.CategoryCollection> zmrqyefq()
    {
        await Task.Delay(0);

        // Because the method is async, the exception is stored in the returned task rather than
        // thrown at the call site.
        throw new Exception("WebDav protocol doesn't support this method!");
    }

    protected override async Task<string> zmrqyefr()
    {
        await Task.Delay(0);

        throw new Exception("WebDAV protocol doesn't support this method!");
    }

    protected override async Task<string> zmrqyefs()
    {
        await Task.Delay(0);

        throw new Exception("WebDav protocol doesn't support this method!");
    }

    protected override async Task<global::IxneVexMail.Imap4Folder[]> zmrqyeft()
    {
        await Task.Delay(0);

        throw new Exception("WebDAV protocol doesn't support this method!");
    }

    protected override async Task<Mail> zmrqyefu(MailInfo info)
    {
        zssihxje();

        zssihxjb(info.UIDL, "GET", null);
        Task<byte[]> task = zemhxkaq.zuuhwrdn(info);

        byte[] result = await task;
        Mail mail = zemhxkar.zqajbydd(result);
        // Size is set from the downloaded byte count, so a 2048-byte response gives a Size of
        // 2048.
        info.Size = result.Length;
        return mail;
    }

    protected async override Task<int> zmrqyefv()
    {
        zssihxje();
        zssihxjb(zemhxkat, "SEARCH", "text/xml");
        Task task = zemhxkaq.zuuhwrdh(zwjmhpwk.zowgpxxn(zemhxkat));
        await task;
        // The reply body is read and converted by zjpujjhg into the returned integer.
        return zwjmhpwl.zjpujjhg(await zemhxkaq.zuuhwrdk());
    }
}
