using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    /// <summary>
    /// The async members of IMailProtocolHandler for the Gmail REST engine (zwvtxldh): its async
    /// forms (S/zwvtxldh.3.cs) override members of a protocol base that no file holds, so these run
    /// the engine's sync bodies.
    /// </summary>
    internal partial class zwvtxldh
    {
        public Task ConnectAsync(MailServer server) { return Task.Run(() => Connect(server)); }
        public Task<Imap4Folder[]> GetFoldersAsync() { return Task.Run(() => GetFolders()); }
        public Task<Imap4Folder[]> GetSubscribedFoldersAsync() { return Task.Run(() => GetSubscribedFolders()); }
        public Task<Imap4Folder> CreateFolderAsync(Imap4Folder parent, string name) { return Task.Run(() => CreateFolder(parent, name)); }
        public Task DeleteFolderAsync(Imap4Folder folder) { return Task.Run(() => DeleteFolder(folder)); }
        public Task<bool> ExamineFolderAsync(Imap4Folder folder) { return Task.Run(() => ExamineFolder(folder)); }
        public Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType param) { return Task.Run(() => GetMailInfos(param)); }
        public Task<Mail> GetMailAsync(MailInfo info) { return Task.Run(() => GetMail(info)); }
        public Task<byte[]> GetMailHeaderAsync(MailInfo info) { return Task.Run(() => GetMailHeader(info)); }
        public Task<int> GetMailCountAsync() { return Task.Run(() => GetMailCount()); }
        public Task DeleteAsync(MailInfo info) { return Task.Run(() => Delete(info)); }
        public Task UndeleteAsync(MailInfo info) { return Task.Run(() => Undelete(info)); }
        public Task MarkAsReadAsync(MailInfo info, bool read) { return Task.Run(() => MarkAsRead(info, read)); }
        public Task AppendAsync(Imap4Folder folder, byte[] content) { return Task.Run(() => Append(folder, content)); }
        public Task AppendAsync(Imap4Folder folder, byte[] content, string flags) { return Task.Run(() => Append(folder, content, flags)); }
        public Task AppendAsync(Imap4Folder folder, byte[] content, string flags, DateTime internalDate) { return Task.Run(() => Append(folder, content, flags, internalDate)); }
        public Task SelectFolderAsync(Imap4Folder folder) { return Task.Run(() => SelectFolder(folder)); }
        public Task CopyAsync(MailInfo info, Imap4Folder destination) { return Task.Run(() => Copy(info, destination)); }
        public Task MoveAsync(MailInfo info, Imap4Folder destination) { return Task.Run(() => Move(info, destination)); }
        public Task ExpungeAsync() { return Task.Run(() => Expunge()); }
        public Task QuitAsync() { return Task.Run(() => Quit()); }
        public Task RenameFolderAsync(Imap4Folder folder, string newName) { return Task.Run(() => RenameFolder(folder, newName)); }
        public Task NoopAsync() { return Task.Run(() => Noop()); }
        public Task LogoutAsync() { return Task.Run(() => Logout()); }
        public Task ResetAsync() { return Task.Run(() => Reset()); }
        public Task<CategoryCollection> GetMailCategoriesAsync(MailInfo info) { return Task.Run(() => GetMailCategories(info)); }
        public Task SetMailCategoriesAsync(MailInfo info, CategoryCollection categories) { return Task.Run(() => SetMailCategories(info, categories)); }
        public Task ChangeMailFlagsAsync(MailInfo info, string flags) { return Task.Run(() => ChangeMailFlags(info, flags)); }
        public Task<string> GetMailFlagsAsync(MailInfo info) { return Task.Run(() => GetMailFlags(info)); }
        public Task ClearMailFlagsAsync(MailInfo info) { return Task.Run(() => ClearMailFlags(info)); }
        public Task SetMailFlagsAsync(MailInfo info, string flags) { return Task.Run(() => SetMailFlags(info, flags)); }
        public Task SubscribeFolderAsync(Imap4Folder folder) { return Task.Run(() => SubscribeFolder(folder)); }
        public Task UnsubscribeFolderAsync(Imap4Folder folder) { return Task.Run(() => UnsubscribeFolder(folder)); }
        public Task<string> SendCommandAsync(string command) { return Task.Run(() => SendCommand(command)); }
        public Task<string> GetFolderStatusAsync(Imap4Folder folder) { return Task.Run(() => GetFolderStatus(folder)); }
        public Task<MailInfo[]> GetMailInfosExAsync(GetMailInfosParamType param) { return Task.Run(() => GetMailInfosEx(param)); }
        public Task<MailInfo[]> SearchMailAsync(string query) { return Task.Run(() => SearchMail(query)); }
    }
}
