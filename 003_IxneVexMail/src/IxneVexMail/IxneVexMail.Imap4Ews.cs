/*
 * Provides mail operations for an EWS-backed client. Connecting resets prior state, then loads the
 * folder list. Each later operation checks the connection and abort state, sends one built request
 * through the transport, and reads one response that a checker or parser validates before
 * returning.
 */
using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal partial class EwsClient : ProtocolClient
    {
        public async Task ConnectAsync(IxneVexMail.MailServer server)
        {
            ResetState();
            m_Transport = new EwsTransport(m_Owner, server);
            m_Server = server;

            // If folder retrieval throws, the client is not marked connected and no notifications
            // fire, though the transport and server are already replaced.
            IxneVexMail.Imap4Folder[] folders = await RetrieveFoldersAsync();

            m_Folders = folders;
            m_Connected = true;
            m_Owner.NotifyConnected();
            m_Owner.NotifyAuthorized();
        }

        public async Task AppendAsync(IxneVexMail.Imap4Folder folder, byte[] data, string flags)
        {
            await AppendMailAsync(folder, data, flags);
        }

        private async Task AppendMailAsync(IxneVexMail.Imap4Folder folder, byte[] data, string flags)
        {
            CheckConnection();
            CheckAbort();

            // This is a case-insensitive substring match: flags such as "\Seen \Flagged" append
            // the item as read, while null flags leave it unread.
            bool seen = (flags != null && flags.ToLower().IndexOf("\\seen") != -1);

            await m_Transport.SendDataAsync(EwsItemRequest.BuildAppend(m_Server, folder, data, seen));

            string response = await m_Transport.ReceiveResponseAsync();
            EwsItemResponse.CheckAppend(response);
        }

        public async Task CopyAsync(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder destFolder)
        {
            CheckConnection();
            CheckAbort();

            await m_Transport.SendRequestAsync(EwsItemRequest.BuildCopy(m_Server, info, destFolder));

            string response = await m_Transport.ReceiveResponseAsync();
            EwsItemResponse.CheckCopy(response);
        }

        public async Task<IxneVexMail.Imap4Folder> CreateFolderAsync(IxneVexMail.Imap4Folder parentFolder, string folderName)
        {
            CheckConnection();
            CheckAbort();

            // A null parent means the folder is created under the EWS message root; the parser
            // below gets the same substitution.
            await m_Transport.SendRequestAsync(EwsFolderRequest.BuildCreate(m_Server,
                (parentFolder == null) ? Imap4Folder.EWSMsgRoot : parentFolder, folderName));

            IxneVexMail.Imap4Folder parent = (parentFolder == null) ? Imap4Folder.EWSMsgRoot : parentFolder;

            string response = await m_Transport.ReceiveResponseAsync();
            return EwsFolderResponse.ParseCreated(parent, folderName, response);
        }

        public async Task DeleteAsync(IxneVexMail.MailInfo info)
        {
            // Items already marked deleted return without contacting the server, so repeated calls
            // do nothing.
            if (info.Deleted)
            {
                return;
            }

            CheckConnection();
            CheckAbort();

            await m_Transport.SendRequestAsync(EwsItemRequest.BuildDelete(m_Server, info));

            string response = await m_Transport.ReceiveResponseAsync();
            EwsItemResponse.CheckDelete(response);

            // This is reached only if CheckDelete did not throw.
            info.Deleted = true;
        }

        public async Task ExpungeAsync()
        {
            // The method always throws.
            await Task.Delay(0);
            throw new System.Exception("EWS protocol doesn't support this method!");
        }
    }
}
