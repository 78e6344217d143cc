using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxneVexMail
{
    /// <summary>
    /// What MailClient calls on the protocol engine of the connected server (m_oProtocol): one
    /// implementation per protocol, and DisconnectedMailProtocol while no server is connected.
    /// Written from DisconnectedMailProtocol's members (the obfuscated engines call the same
    /// interface zwjmhpxt); the first commit uses it but holds no definition. An engine without
    /// async bodies of its own gets the Task forms below, which run its synchronous members.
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
        /// <summary>
        /// Deletes every mail of the folder (IMAP4); the other engines refuse it.
        /// </summary>
        void EmptyFolder(Imap4Folder folder) { throw new Exception("The protocol doesn't support this method!"); }
        /// <summary>
        /// The hierarchy delimiter of the server's folder paths (IMAP4); the other engines refuse it.
        /// </summary>
        string GetDelimiter() { throw new Exception("The protocol doesn't support this method!"); }
        /// <summary>
        /// Every folder of the tree that GetFolders lists, each after its parent.
        /// </summary>
        Imap4Folder[] GetAllFolders()
        {
            List<Imap4Folder> folders = new List<Imap4Folder>(GetFolders());
            for (int i = 0; i < folders.Count; i++)
                folders.InsertRange(i + 1, folders[i].SubFolders);
            return folders.ToArray();
        }
        Task ConnectAsync(MailServer server) { return Task.Run(() => Connect(server)); }
        Task<Imap4Folder[]> GetFoldersAsync() { return Task.Run(() => GetFolders()); }
        Task<Imap4Folder[]> GetSubscribedFoldersAsync() { return Task.Run(() => GetSubscribedFolders()); }
        Task<Imap4Folder> CreateFolderAsync(Imap4Folder parent, string name) { return Task.Run(() => CreateFolder(parent, name)); }
        Task DeleteFolderAsync(Imap4Folder folder) { return Task.Run(() => DeleteFolder(folder)); }
        Task<bool> ExamineFolderAsync(Imap4Folder folder) { return Task.Run(() => ExamineFolder(folder)); }
        Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType param) { return Task.Run(() => GetMailInfos(param)); }
        Task<Mail> GetMailAsync(MailInfo info) { return Task.Run(() => GetMail(info)); }
        Task<byte[]> GetMailHeaderAsync(MailInfo info) { return Task.Run(() => GetMailHeader(info)); }
        Task<int> GetMailCountAsync() { return Task.Run(() => GetMailCount()); }
        Task DeleteAsync(MailInfo info) { return Task.Run(() => Delete(info)); }
        Task UndeleteAsync(MailInfo info) { return Task.Run(() => Undelete(info)); }
        Task MarkAsReadAsync(MailInfo info, bool read) { return Task.Run(() => MarkAsRead(info, read)); }
        Task AppendAsync(Imap4Folder folder, byte[] content) { return Task.Run(() => Append(folder, content)); }
        Task AppendAsync(Imap4Folder folder, byte[] content, string flags) { return Task.Run(() => Append(folder, content, flags)); }
        Task AppendAsync(Imap4Folder folder, byte[] content, string flags, DateTime internalDate) { return Task.Run(() => Append(folder, content, flags, internalDate)); }
        Task SelectFolderAsync(Imap4Folder folder) { return Task.Run(() => SelectFolder(folder)); }
        Task CopyAsync(MailInfo info, Imap4Folder destination) { return Task.Run(() => Copy(info, destination)); }
        Task MoveAsync(MailInfo info, Imap4Folder destination) { return Task.Run(() => Move(info, destination)); }
        Task ExpungeAsync() { return Task.Run(() => Expunge()); }
        Task QuitAsync() { return Task.Run(() => Quit()); }
        Task RenameFolderAsync(Imap4Folder folder, string newName) { return Task.Run(() => RenameFolder(folder, newName)); }
        Task NoopAsync() { return Task.Run(() => Noop()); }
        Task LogoutAsync() { return Task.Run(() => Logout()); }
        Task ResetAsync() { return Task.Run(() => Reset()); }
        Task<CategoryCollection> GetMailCategoriesAsync(MailInfo info) { return Task.Run(() => GetMailCategories(info)); }
        Task SetMailCategoriesAsync(MailInfo info, CategoryCollection categories) { return Task.Run(() => SetMailCategories(info, categories)); }
        Task ChangeMailFlagsAsync(MailInfo info, string flags) { return Task.Run(() => ChangeMailFlags(info, flags)); }
        Task<string> GetMailFlagsAsync(MailInfo info) { return Task.Run(() => GetMailFlags(info)); }
        Task ClearMailFlagsAsync(MailInfo info) { return Task.Run(() => ClearMailFlags(info)); }
        Task SetMailFlagsAsync(MailInfo info, string flags) { return Task.Run(() => SetMailFlags(info, flags)); }
        Task SubscribeFolderAsync(Imap4Folder folder) { return Task.Run(() => SubscribeFolder(folder)); }
        Task UnsubscribeFolderAsync(Imap4Folder folder) { return Task.Run(() => UnsubscribeFolder(folder)); }
        Task<string> SendCommandAsync(string command) { return Task.Run(() => SendCommand(command)); }
        Task<string> GetFolderStatusAsync(Imap4Folder folder) { return Task.Run(() => GetFolderStatus(folder)); }
        Task<MailInfo[]> GetMailInfosExAsync(GetMailInfosParamType param) { return Task.Run(() => GetMailInfosEx(param)); }
        Task<MailInfo[]> SearchMailAsync(string query) { return Task.Run(() => SearchMail(query)); }
        Task EmptyFolderAsync(Imap4Folder folder) { return Task.Run(() => EmptyFolder(folder)); }
        Task<string> GetDelimiterAsync() { return Task.Run(() => GetDelimiter()); }
        Task<Imap4Folder[]> GetAllFoldersAsync() { return Task.Run(() => GetAllFolders()); }
    }
}
