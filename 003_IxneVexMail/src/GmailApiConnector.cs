/*
 * Runs mailbox operations through the shared _http helper: selecting a folder, renaming it,
 * counting mail, deleting, restoring and marking messages read. Each operation either calls a
 * Prepare method or sends a formatted URL, and then reads the response. Local folder and message
 * objects change only after that response has been read.
 */
using System;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class GmailApiConnector : ApiConnectorBase
{
    internal async Task<bool> SelectFolderAsync(Imap4Folder folder)
    {
        try
        {
            // Any exception thrown while preparing or reading is swallowed, and the method returns
            // false.
            PrepareSelectFolder(folder);
            await _http.ReadResponseAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal async Task RenameFolderAsync(Imap4Folder folder, string newName)
    {
        string url = FormatRenameFolderUrl(folder, newName);
        await _http.SendRequestAsync(url);
        await _http.ReadResponseAsync();

        // The local name changes only after the response is read, so an earlier exception leaves
        // the old name in place.
        folder.ChangeName(newName);
    }

    internal async Task NoopAsync()
    {
        // Completes at once without sending any request.
        await Task.Delay(0);
    }

    internal async Task<int> GetMailCountAsync()
    {
        PrepareGetMailCount();
        string content = await _http.ReadResponseAsync();

        return GmailApiResponse.ParseGetMailCount(content);
    }

    internal async Task DeleteGmailApiAsync(MailInfo info, Imap4Folder folder)
    {
        string url = FormatDeleteUrl(info, folder);
        await _http.SendRequestAsync(url);
        await _http.ReadResponseAsync();
    }

    internal async Task RestoreGmailApiAsync(MailInfo info, Imap4Folder folder)
    {
        string url = FormatRestoreUrl(info, folder);
        await _http.SendRequestAsync(url);
        await _http.ReadResponseAsync();
    }

    internal async Task MarkAsReadGmailApi(MailInfo info, bool read)
    {
        // The current state comes from the server first, so no request is sent when it already
        // matches.
        info.Read = await GetReadStatusAsync(info);

        if (info.Read == read)
        {
            return;
        }

        string url = FormatMarkAsReadUrl(info, read);
        await _http.SendRequestAsync(url);
        await _http.ReadResponseAsync();

        info.Read = read;
    }

    internal async Task<bool> GetReadStatusAsync(MailInfo info)
    {
        PrepareGetMailInfo(info);
        string content = await _http.ReadResponseAsync();

        // Only the Read flag of the parsed result is used.
        return GmailApiResponse.ParseMailInfo(content, false).Read;
    }
}
