/*
 * WebDAV implementation of the mailbox operations. Most operations call PassValidation, build a
 * request from a URL, an HTTP verb and a content type with CreateRequest, then await the
 * executor's response. LoginAsync must run first, because it creates the _protoExecutor that the
 * other methods use and caches the folder list. QuitAsync and export are not supported and always
 * fail.
 */
using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal partial class WebDavProtocolProcessor : ProtocolProcessor
    {
        public override async Task AppendMailAsync(Imap4Folder folder, byte[] mail)
        {
            await UploadMailAsync(folder, mail);
        }

        public override async Task QuitAsync()
        {
            await Task.Delay(0);
            // Because the method is async, this exception is stored in the returned task rather
            // than thrown when the method is called.
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public override async Task LoginAsync(MailServer server)
        {
            ResetConnection();

            _protoExecutor = new WebDavProtocolExecutor(_session, server);
            Server = server;

            // If fetching throws, this method does not update the folder list or the Authenticated
            // flag.
            Imap4Folder[] folders = await FetchFoldersAsync();

            _folders = folders;
            Authenticated = true;
            _session.Prepare();
            _session.Complete();
        }

        public override async Task CopyMailAsync(MailInfo info, Imap4Folder destFolder)
        {
            PassValidation();

            // The destination is the folder UID with a generated unique name appended, so a copy
            // gets its own name in the target folder.
            string destination = string.Format("{0}{1}", destFolder.UID, CreateUniqueName());
            CreateRequest(info.UIDL, "COPY", null);
            SetDestination(destination);
            await _protoExecutor.ReadResponseAsync();
        }

        public override async Task DeleteMailAsync(MailInfo info)
        {
            // Mail already marked deleted returns without sending a request, so repeated calls do
            // nothing.
            if (info.Deleted)
                return;

            PassValidation();

            string url = info.UIDL;
            CreateRequest(url, "DELETE", "text/xml");
            await _protoExecutor.ReadResponseAsync();

            // The flag is set only after the response has been read, so a failed request leaves it
            // false.
            info.Deleted = true;
        }

        public override async Task DeleteMailAsync(Imap4Folder folder)
        {
            PassValidation();

            CreateRequest(folder.UID, "DELETE", "text/xml");
            await _protoExecutor.ReadResponseAsync();
        }

        public override async Task<string> export(MailInfo info)
        {
            await Task.Delay(0);
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public override async Task<Imap4Folder> CreateFolderAsync(Imap4Folder parentFolder, string folderName)
        {
            PassValidation();

            // A null parent puts the folder under the Domain root: Domain "x" and name "Work" give
            // "x/Work/".
            string uid = (parentFolder != null) ? parentFolder.UID : string.Format("{0}/", Domain);

            uid = uid + folderName;
            uid += "/";

            CreateRequest(uid, "MKCOL", "text/xml");
            await _protoExecutor.ReadResponseAsync();

            // After MKCOL creates the folder, PROPFIND reads its properties back so the parser can
            // build the folder object under parentFolder.
            CreateRequest(uid, "PROPFIND", "text/xml");
            await _protoExecutor.WriteRequestAsync(WebDavCommandFactory.GetPropFindCommand());

            string response = await _protoExecutor.ReadResponseAsync();
            return WebDavResponseParser.ParseFolder(response, parentFolder);
        }
    }
}
