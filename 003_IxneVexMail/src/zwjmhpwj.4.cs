/*
 * Lists mail folders over WebDAV, recursing into each folder marked as having subfolders and
 * recording which top-level folder is the inbox. GetFoldersAsync chooses a direct listing or
 * ListRootFoldersAsync, which retries once after a status 440 failure. All requests go through the
 * shared zemhxkaq object and are awaited one after another, never in parallel.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwjmhpwj : zwjmhpxt
{
    internal async Task ToggleSeenAsync(MailInfo info)
    {
        // The value passed on is the inverse of the current Seen bit, so unseen mail gives true
        // and seen mail gives false.
        bool flag = ((info.Flags & MailFlagsType.Seen) != MailFlagsType.Seen);
        await this.zssihxll(info, flag);
    }

    internal async Task<Imap4Folder[]> GetFoldersAsync()
    {
        if (this.zuhmunec)
        {
            return (await this.ListFoldersAsync(this.zuhmuneb, true, false)).ToArray();
        }

        return (await this.ListRootFoldersAsync()).ToArray();
    }

    internal async Task<List<Imap4Folder>> ListFoldersAsync(string folderUrl, bool findInbox, bool altRead)
    {
        this.zssihxjb(folderUrl, "SEARCH", "text/xml");
        await this.zemhxkaq.zuuhwrdh(DavSearchRequest.BuildFolderSearch(folderUrl, findInbox));

        string response;
        if (altRead)
        {
            response = await this.zemhxkaq.zuuhwrdl();
        }
        else
        {
            response = await this.zemhxkaq.zuuhwrdk();
        }

        List<Imap4Folder> folders = DavFolderParser.ParseFolders(response, findInbox);
        for (int index = 0; index < folders.Count; index++)
        {
            Imap4Folder folder = folders[index];
            if (folder.zcxihlag)
            {
                // Subfolder searches pass findInbox as false, so only first-level folders can be
                // marked as the inbox.
                folder.zcxihlae = await this.ListFoldersAsync(folder.UID, false, false);
            }

            // zwicaeeh runs only after the child list has been assigned.
            folder.zwicaeeh();
            if (findInbox && folder.zcxihlai)
            {
                // The last flagged folder in the list wins if more than one matches.
                this.zemhxkau = folder.FullPath;
                this.zemhxkat = folder.UID;
            }
        }

        return folders;
    }

    internal async Task<List<Imap4Folder>> ListRootFoldersAsync()
    {
        try
        {
            return await this.ListFoldersAsync(this.zuhmuneb, true, true);
        }
        catch (WebException ex)
        {
            // Anything other than a protocol error with status 440 is rethrown unchanged.
            if (ex.Status != WebExceptionStatus.ProtocolError || ((HttpWebResponse)ex.Response).StatusCode != (HttpStatusCode)440)
            {
                throw;
            }

            // After the 440 case, zuuhwrdf is called with the root URL, and the listing below is
            // retried using the other response read.
            this.zemhxkaq.zuuhwrdf(this.zuhmuneb);
        }

        return await this.ListFoldersAsync(this.zuhmuneb, true, false);
    }
}
