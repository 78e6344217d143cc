using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    /// <summary>
    /// Represents a mail client for IMAP4 protocol.
    /// </summary>
    public sealed partial class MailClient
    {
#if SECOND_COPY // GetFoldersAsync: second copy of MailClient.Async.cs's
        /// <summary>
        /// Every member forwards to the same protocol handler and awaits it, so any failure the
        /// handler raises is rethrown to whoever awaits these tasks.
        /// </summary>
        public async Task<Imap4Folder[]> GetFoldersAsync()
        {
            return await _imapEx.GetFoldersAsync();
        }
#endif

        /// <summary>
        /// One overload takes an account string and the other a folder. Both return the handler's
        /// delimiter unchanged.
        /// </summary>
        public async Task<string> GetDelimiterAsync(string account)
        {
            return await m_oProtocol.GetDelimiterAsync();
        }

        public async Task<Imap4Folder[]> GetAllFoldersAsync()
        {
            return await m_oProtocol.GetAllFoldersAsync();
        }

        /// <summary>
        /// Creates the folder (its name under its parent path, the parent as the server lists it, so
        /// the HTTP engines have its id); true once the server has made it.
        /// </summary>
        public async Task<bool> CreateFolderAsync(Imap4Folder folder)
        {
            Imap4Folder parent = null;
            if (folder.ParentPath.Length > 0)
                parent = Array.Find(await m_oProtocol.GetAllFoldersAsync(), f => f.ServerPath == folder.ParentPath) ?? new Imap4Folder(folder.ParentPath);
            await m_oProtocol.CreateFolderAsync(parent, folder.Name); return true;
        }

        public async Task<string> GetDelimiterAsync(Imap4Folder folder)
        {
            return await m_oProtocol.GetDelimiterAsync();
        }

#if SECOND_COPY // SelectFolderAsync: second copy of MailClient.Async.cs's
        public async Task SelectFolderAsync(Imap4Folder folder)
        {
            await _imapEx.SelectFolderAsync(folder);
        }
#endif

        public async Task AppendAsync(Imap4Folder folder, byte[] msgData)
        {
            await m_oProtocol.AppendAsync(folder, msgData);
        }

        public async Task AppendAsync(Imap4Folder folder, byte[] msgData, String flags)
        {
            await m_oProtocol.AppendAsync(folder, msgData, flags);
        }

        /// <summary>
        /// Flags and message time pass through unchecked.
        /// </summary>
        public async Task AppendAsync(Imap4Folder folder, byte[] msgData, String flags, DateTime msgTime)
        {
            await m_oProtocol.AppendAsync(folder, msgData, flags, msgTime);
        }
    }
}
