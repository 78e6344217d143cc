using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    /// <summary>
    /// What MailClient calls on the protocol engine of the connected server (m_oProtocol): one
    /// implementation per protocol, and DisconnectedMailProtocol while no server is connected.
    /// Written from DisconnectedMailProtocol's members (the obfuscated engines call the same
    /// interface zwjmhpxt); the first commit uses it but holds no definition.
    /// </summary>
    internal interface IMailProtocolHandler
    {
        string DefaultFolderName { get; }
        bool IsConnected { get; }
        void Append(Imap4Folder folder, byte[] content);
        void Append(Imap4Folder folder, byte[] content, string flags);
        void Append(Imap4Folder folder, byte[] content, string flags, DateTime internalDate);
        void ChangeMailFlags(MailInfo info, string flags);
        void Close();
        void Connect(MailServer server);
        void Copy(MailInfo info, Imap4Folder destination);
        Imap4Folder CreateFolder(Imap4Folder parent, string name);
        void Delete(MailInfo info);
        void DeleteFolder(Imap4Folder folder);
        string SendCommand(string command);
        bool ExamineFolder(Imap4Folder folder);
        void Expunge();
        CategoryCollection GetMailCategories(MailInfo info);
        Imap4Folder[] GetFolders();
        Imap4Folder[] GetSubscribedFolders();
        string GetFolderStatus(Imap4Folder folder);
        Mail GetMail(MailInfo info);
        int GetMailCount();
        byte[] GetMailHeader(MailInfo info);
        MailInfo[] GetMailInfos(GetMailInfosParamType param);
        MailInfo[] GetMailInfosEx(GetMailInfosParamType param);
        void Logout();
        void MarkAsRead(MailInfo info, bool read);
        void Move(MailInfo info, Imap4Folder destination);
        void Noop();
        void Quit();
        void RenameFolder(Imap4Folder folder, string newName);
        void Reset();
        MailInfo[] SearchMail(string query);
        void SelectFolder(Imap4Folder folder);
        bool WaitNewMail(int timeout);
        void SubscribeFolder(Imap4Folder folder);
        void Undelete(MailInfo info);
        void UnsubscribeFolder(Imap4Folder folder);
        void SetMailCategories(MailInfo info, CategoryCollection categories);
        void SetMailFlags(MailInfo info, string flags);
        string GetMailFlags(MailInfo info);
        void ClearMailFlags(MailInfo info);
        Task ConnectAsync(MailServer server);
        Task<Imap4Folder[]> GetFoldersAsync();
        Task<Imap4Folder[]> GetSubscribedFoldersAsync();
        Task<Imap4Folder> CreateFolderAsync(Imap4Folder parent, string name);
        Task DeleteFolderAsync(Imap4Folder folder);
        Task<bool> ExamineFolderAsync(Imap4Folder folder);
        Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType param);
        Task<Mail> GetMailAsync(MailInfo info);
        Task<byte[]> GetMailHeaderAsync(MailInfo info);
        Task<int> GetMailCountAsync();
        Task DeleteAsync(MailInfo info);
        Task UndeleteAsync(MailInfo info);
        Task MarkAsReadAsync(MailInfo info, bool read);
        Task AppendAsync(Imap4Folder folder, byte[] content);
        Task AppendAsync(Imap4Folder folder, byte[] content, string flags);
        Task AppendAsync(Imap4Folder folder, byte[] content, string flags, DateTime internalDate);
        Task SelectFolderAsync(Imap4Folder folder);
        Task CopyAsync(MailInfo info, Imap4Folder destination);
        Task MoveAsync(MailInfo info, Imap4Folder destination);
        Task ExpungeAsync();
        Task QuitAsync();
        Task RenameFolderAsync(Imap4Folder folder, string newName);
        Task NoopAsync();
        Task LogoutAsync();
        Task ResetAsync();
        Task<CategoryCollection> GetMailCategoriesAsync(MailInfo info);
        Task SetMailCategoriesAsync(MailInfo info, CategoryCollection categories);
        Task ChangeMailFlagsAsync(MailInfo info, string flags);
        Task<string> GetMailFlagsAsync(MailInfo info);
        Task ClearMailFlagsAsync(MailInfo info);
        Task SetMailFlagsAsync(MailInfo info, string flags);
        Task SubscribeFolderAsync(Imap4Folder folder);
        Task UnsubscribeFolderAsync(Imap4Folder folder);
        Task<string> SendCommandAsync(string command);
        Task<string> GetFolderStatusAsync(Imap4Folder folder);
        Task<MailInfo[]> GetMailInfosExAsync(GetMailInfosParamType param);
        Task<MailInfo[]> SearchMailAsync(string query);
    }
}
