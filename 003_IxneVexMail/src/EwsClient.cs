using System;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class EwsClient : zwjmhpxt
{
    /// <summary>
    /// Set the read flag of a mail on Exchange Server
    /// </summary>
    /// <param name="info">mail info</param>
    /// <param name="isRead">new read state</param>
    internal async Task SetReadFlagAsync(MailInfo info, bool isRead)
    {
        // Matching state short-circuits before any request, so no call is made and the server flag
        // is never touched.
        if (info.Read == isRead)
        {
            return;
        }

        zrrnuueb();
        zrrnuuec();

        await zjqgccvp.zuuhwrdh(zwjmhpwy.zwjgsmuh(zjqgccvo, info, isRead));
        string response = await zjqgccvp.zuuhwrdk();
        zwjmhpwz.zrlxghxt(response);

        // The local flag changes only after the response check returns; if sending or checking
        // throws, info keeps its old value.
        info.Read = isRead;
    }

    /// <summary>
    /// Move a mail to the specified folder
    /// </summary>
    /// <param name="info">mail info</param>
    /// <param name="folder">destination folder</param>
    internal async Task MoveMailAsync(MailInfo info, Imap4Folder folder)
    {
        zrrnuueb();
        zrrnuuec();

        await zjqgccvp.zuuhwrdh(zwjmhpwy.zwjgsmue(zjqgccvo, info, folder));
        string response = await zjqgccvp.zuuhwrdk();
        zwjmhpwz.zrlxghxw(response);
    }

    internal async Task NoopAsync()
    {
        await Task.Delay(0);
    }

    internal async Task QuitAsync()
    {
        await Task.Delay(0);
        // Both cleanup calls run with no request sent first.
        zssihxjq();
        zjqgccvq.zqajbycu();
    }

    /// <summary>
    /// Rename folder
    /// </summary>
    /// <param name="folder">The specified mailbox folder</param>
    /// <param name="newName">new folder name</param>
    internal async Task RenameFolderAsync(Imap4Folder folder, string newName)
    {
        zrrnuueb();
        zrrnuuec();

        await zjqgccvp.zuuhwrdh(zwjmhpwv.zagywjou(zjqgccvo, folder, newName));
        string response = await zjqgccvp.zuuhwrdk();
        zwjmhpww.ztobrnbq(response, ref folder);
        // The new name is applied to the folder only after the response has been checked.
        folder.zwicaeeg(newName);
    }

    internal async Task IdleAsync()
    {
        await Task.Delay(0);
    }

    /// <summary>
    /// Get all mails from server
    /// </summary>
    /// <returns>MailInfo[] object</returns>
    internal async Task<MailInfo[]> GetMailInfosAsync()
    {
        await Task.Delay(0);
        // Always throws; EWS cannot list every mail this way.
        throw new Exception("EWS protocol doesn't support this method!");
    }

    /// <summary>
    /// Select the specified folder
    /// </summary>
    /// <param name="folder">The specified mailbox folder</param>
    internal async Task SelectFolderAsync(Imap4Folder folder)
    {
        zrrnuueb();
        await Task.Delay(0);

        // Selecting only records the folder's UID, path and public-folder flag locally; no request
        // is sent to the server.
        zjqgccvs = folder.UID;
        zjqgccvt = folder.FullPath;
        zjqgccvu = folder.EWSPublicFolder;
    }
}
