/*
 * Carries out mailbox operations over Microsoft Graph-style REST paths under mStrMsgRoot. Each
 * request method follows the same order: ResetRequest, MsGraphApi to set the HTTP method and
 * content type, an optional JSON body, then an awaited response string. ConnectAsync must run
 * first, because it creates the mGraphRequest that every request method uses. Capability queries
 * throw, and expunge does nothing.
 */
using System;
using System.Threading.Tasks;


namespace IxneVexMail
{
    internal partial class MsGraphs : Protocol
    {
        async public Task ConnectAsync(MailServer server)
        {
            ResetState();

            mGraphRequest = new MsGraphRequest(mSession, server);
            mMServer = server;

            // mConnected is set and the session started only after authentication returns; if it
            // throws, both stay unset.
            await AuthenticateAsync();

            mConnected = true;
            mSession.Start();
            mSession.Refresh();
        }

        async public Task CopyMessageAsync(MailInfo info, Imap4Folder dest_folder)
        {
            string url = string.Format("{0}messages/{1}/copy", mStrMsgRoot, info.UIDL);

            // The request is reset before it is configured, so settings from an earlier call do
            // not carry over.
            ResetRequest();

            MsGraphApi(url, "POST", "application/json");

            // The body must be written before the response is read; it names the target folder by
            // its UID.
            await mGraphRequest.WriteRequestBodyAsync(MsGraphDestination.ToJson(dest_folder.UID));

            await mGraphRequest.GetResponseAsStringAsync();
        }

        async public Task<Imap4Folder> AddFolderAsync(string folderName, Imap4Folder parent_folder)
        {
            string url;

            // A null parent posts to mailFolders and makes a top-level folder; otherwise the
            // folder is made under the parent's UID.
            if (parent_folder != null)
                url = string.Format("{0}mailFolders/{1}/childFolders", mStrMsgRoot, parent_folder.UID);
            else
                url = string.Format("{0}mailFolders", mStrMsgRoot);

            ResetRequest();

            MsGraphApi(url, "POST", "application/json");

            await mGraphRequest.WriteRequestBodyAsync(MsGraphFolderName.ToJson(folderName));

            string chunked = await mGraphRequest.GetResponseAsStringAsync();

            return MsGraphFolder.Parse(chunked);
        }

        async public Task DeleteMessageAsync(MailInfo info)
        {
            string url = string.Format("{0}messages/{1}", mStrMsgRoot, info.UIDL);

            ResetRequest();

            // A DELETE sends no content type and no body.
            MsGraphApi(url, "DELETE", null);

            await mGraphRequest.GetResponseAsStringAsync();
        }

        async public Task RemoveFolderAsync(Imap4Folder folder)
        {
            string url = string.Format("{0}mailFolders/{1}", mStrMsgRoot, folder.UID);

            ResetRequest();

            MsGraphApi(url, "DELETE", null);

            await mGraphRequest.GetResponseAsStringAsync();
        }

        async public Task<string> GetCapabilityAsync()
        {
            // Awaiting a zero delay keeps the method async, so the exception reaches the caller
            // through the returned task.
            await Task.Delay(0);

            throw new Exception("MsGraphApi protocol doesn't support this method!");
        }

        async public Task<bool> FolderExistsAsync(Imap4Folder folder)
        {
            try
            {
                string url = string.Format("{0}mailFolders/{1}", mStrMsgRoot, folder.UID);

                ResetRequest();

                MsGraphApi(url, "GET", null);

                await mGraphRequest.GetResponseAsStringAsync();
            }
            catch
            {
                // Any exception maps to false, so a failed request reads the same as a missing
                // folder.
                return false;
            }

            return true;

        }

        async public Task ExpungeAsync()
        {
            // Nothing is sent; the task completes at once.
            await Task.Delay(0);
        }
    }
}
