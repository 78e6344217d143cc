/*
 * Declares the operations a mail protocol client offers the rest of the library: connecting,
 * managing folders, listing, fetching and changing messages, and sending raw commands. Folders
 * travel as Imap4Folder values. Messages are identified by MailInfo values, which GetMailInfos,
 * GetMailInfosEx and SearchMail return and the per-message calls take back. Nearly every
 * synchronous member has an Async twin; Noop and WaitNewEmail have none. Flags travel as plain
 * strings, not as the MailFlags enum.
 */
using System;

namespace IxneVexMail
{
    internal interface IMailProtocolClient
    {
        string ProtocolName { get; }

        bool Connected { get; }

        void Connect(MailServer server);

        Imap4Folder[] GetFolders();

        Imap4Folder[] RefreshFolders();

        Imap4Folder CreateFolder(Imap4Folder parent, string name);

        void DeleteFolder(Imap4Folder folder);

        /// <summary>
        /// This is the only folder call that reports its outcome, as a bool; DeleteFolder,
        /// RenameFolder and PurgeFolder return nothing.
        /// </summary>
        bool SelectFolder(Imap4Folder folder);

        /// <summary>
        /// The result array holds the MailInfo values that the per-message members below accept.
        /// </summary>
        MailInfo[] GetMailInfos(GetMailInfosParamType param);

        /// <summary>
        /// GetMail returns a Mail object for a message, while GetMailContent returns that message's
        /// content as a byte array.
        /// </summary>
        Mail GetMail(MailInfo info);

        byte[] GetMailContent(MailInfo info);

        int GetMailCount();

        void Delete(MailInfo info);

        void Undelete(MailInfo info);

        void MarkAsRead(MailInfo info, bool read);

        /// <summary>
        /// The three Append overloads add, in turn, a flags string and an internal date. The
        /// shorter overloads leave those values to the implementation.
        /// </summary>
        void Append(Imap4Folder folder, byte[] data);

        void Append(Imap4Folder folder, byte[] data, string flags);

        void Append(Imap4Folder folder, byte[] data, string flags, DateTime internalDate);

        void PurgeFolder(Imap4Folder folder);

        void Copy(MailInfo info, Imap4Folder folder);

        void Move(MailInfo info, Imap4Folder folder);

        void Quit();

        void Close();

        void RenameFolder(Imap4Folder folder, string name);

        void Expunge();

        void Reset();

        void Logout();

        void Noop();

        /// <summary>
        /// Categories are read, replaced and cleared per message as a whole CategoryCollection, not
        /// one entry at a time.
        /// </summary>
        CategoryCollection GetCategories(MailInfo info);

        void SetCategories(MailInfo info, CategoryCollection categories);

        void ClearCategories(MailInfo info);

        /// <summary>
        /// SetFlags, GetFlags and RemoveFlags all carry flags as one string, so the caller supplies
        /// the text form the protocol expects.
        /// </summary>
        void SetFlags(MailInfo info, string flags);

        string GetFlags(MailInfo info);

        void RemoveFlags(MailInfo info, string flags);

        void Subscribe(Imap4Folder folder);

        void Unsubscribe(Imap4Folder folder);

        MailInfo[] SearchMail(string criteria);

        /// <summary>
        /// Takes command text and returns the reply as a single string, with no typed parsing of
        /// the result.
        /// </summary>
        string SendCommand(string command);

        string GetFolderInfo(Imap4Folder folder);

        /// <summary>
        /// Takes the same GetMailInfosParamType and returns the same array type as GetMailInfos.
        /// </summary>
        MailInfo[] GetMailInfosEx(GetMailInfosParamType param);

        /// <summary>
        /// The timeout is a plain int whose unit the signature does not fix. The method has no
        /// Async twin.
        /// </summary>
        bool WaitNewEmail(int timeout);

        /// <summary>
        /// From here on, each member has the same parameters as the synchronous member of the same
        /// name. It wraps that member's result in Task&lt;T&gt;, or returns a plain Task where the
        /// synchronous member returns void.
        /// </summary>
        System.Threading.Tasks.Task ConnectAsync(MailServer server);

        System.Threading.Tasks.Task<Imap4Folder[]> GetFoldersAsync();

        System.Threading.Tasks.Task<Imap4Folder[]> RefreshFoldersAsync();

        System.Threading.Tasks.Task<Imap4Folder> CreateFolderAsync(Imap4Folder parent, string name);

        System.Threading.Tasks.Task DeleteFolderAsync(Imap4Folder folder);

        System.Threading.Tasks.Task<bool> SelectFolderAsync(Imap4Folder folder);

        System.Threading.Tasks.Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType param);

        System.Threading.Tasks.Task<Mail> GetMailAsync(MailInfo info);

        System.Threading.Tasks.Task<byte[]> GetMailContentAsync(MailInfo info);

        System.Threading.Tasks.Task<int> GetMailCountAsync();

        System.Threading.Tasks.Task DeleteAsync(MailInfo info);

        System.Threading.Tasks.Task UndeleteAsync(MailInfo info);

        System.Threading.Tasks.Task MarkAsReadAsync(MailInfo info, bool read);

        System.Threading.Tasks.Task AppendAsync(Imap4Folder folder, byte[] data);

        System.Threading.Tasks.Task AppendAsync(Imap4Folder folder, byte[] data, string flags);

        System.Threading.Tasks.Task AppendAsync(Imap4Folder folder, byte[] data, string flags, DateTime internalDate);

        System.Threading.Tasks.Task PurgeFolderAsync(Imap4Folder folder);

        System.Threading.Tasks.Task CopyAsync(MailInfo info, Imap4Folder folder);

        System.Threading.Tasks.Task MoveAsync(MailInfo info, Imap4Folder folder);

        System.Threading.Tasks.Task QuitAsync();

        System.Threading.Tasks.Task CloseAsync();

        System.Threading.Tasks.Task RenameFolderAsync(Imap4Folder folder, string name);

        System.Threading.Tasks.Task ExpungeAsync();

        System.Threading.Tasks.Task ResetAsync();

        System.Threading.Tasks.Task LogoutAsync();

        System.Threading.Tasks.Task<CategoryCollection> GetCategoriesAsync(MailInfo info);

        System.Threading.Tasks.Task SetCategoriesAsync(MailInfo info, CategoryCollection categories);

        System.Threading.Tasks.Task ClearCategoriesAsync(MailInfo info);

        System.Threading.Tasks.Task SetFlagsAsync(MailInfo info, string flags);

        System.Threading.Tasks.Task<string> GetFlagsAsync(MailInfo info);

        System.Threading.Tasks.Task RemoveFlagsAsync(MailInfo info, string flags);

        System.Threading.Tasks.Task SubscribeAsync(Imap4Folder folder);

        System.Threading.Tasks.Task UnsubscribeAsync(Imap4Folder folder);

        System.Threading.Tasks.Task<MailInfo[]> SearchMailAsync(string criteria);

        System.Threading.Tasks.Task<string> SendCommandAsync(string command);

        System.Threading.Tasks.Task<string> GetFolderInfoAsync(Imap4Folder folder);

        System.Threading.Tasks.Task<MailInfo[]> GetMailInfosExAsync(GetMailInfosParamType param);
    }
}
