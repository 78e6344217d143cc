using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    /// <summary>
    /// The members of IMailProtocolHandler that the IMAP4 engine (Imap4Protocol, S/Imap4Protocol.2.cs,
    /// written sync only) holds in no first-commit file: the mailbox name POP3 and IMAP4 start in, and
    /// the Task-returning forms that MailClient's async face calls, each running the engine's sync
    /// body of the same name.
    /// </summary>
    internal partial class Imap4Protocol
    {
        public string DefaultFolderName
        {
            get { return "INBOX"; }
        }

        public async Task ConnectAsync(MailServer server)
        {
            Connect(server);
        }

        public async Task<Imap4Folder[]> GetFoldersAsync()
        {
            return GetFolders();
        }

        public async Task<Imap4Folder[]> GetSubscribedFoldersAsync()
        {
            return GetSubscribedFolders();
        }

        public async Task<Imap4Folder> CreateFolderAsync(Imap4Folder parent, string name)
        {
            return CreateFolder(parent, name);
        }

        public async Task DeleteFolderAsync(Imap4Folder folder)
        {
            DeleteFolder(folder);
        }

        public async Task<bool> ExamineFolderAsync(Imap4Folder folder)
        {
            return ExamineFolder(folder);
        }

        public async Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType param)
        {
            return GetMailInfos(param);
        }

        public async Task<Mail> GetMailAsync(MailInfo info)
        {
            return GetMail(info);
        }

        public async Task<byte[]> GetMailHeaderAsync(MailInfo info)
        {
            return GetMailHeader(info);
        }

        public async Task<int> GetMailCountAsync()
        {
            return GetMailCount();
        }

        public async Task DeleteAsync(MailInfo info)
        {
            Delete(info);
        }

        public async Task UndeleteAsync(MailInfo info)
        {
            Undelete(info);
        }

        public async Task MarkAsReadAsync(MailInfo info, bool read)
        {
            MarkAsRead(info, read);
        }

        public async Task AppendAsync(Imap4Folder folder, byte[] content)
        {
            Append(folder, content);
        }

        public async Task AppendAsync(Imap4Folder folder, byte[] content, string flags)
        {
            Append(folder, content, flags);
        }

        public async Task AppendAsync(Imap4Folder folder, byte[] content, string flags, DateTime internalDate)
        {
            Append(folder, content, flags, internalDate);
        }

        public async Task SelectFolderAsync(Imap4Folder folder)
        {
            SelectFolder(folder);
        }

        public async Task CopyAsync(MailInfo info, Imap4Folder destination)
        {
            Copy(info, destination);
        }

        public async Task MoveAsync(MailInfo info, Imap4Folder destination)
        {
            Move(info, destination);
        }

        public async Task ExpungeAsync()
        {
            Expunge();
        }

        public async Task QuitAsync()
        {
            Quit();
        }

        public async Task RenameFolderAsync(Imap4Folder folder, string newName)
        {
            RenameFolder(folder, newName);
        }

        public async Task NoopAsync()
        {
            Noop();
        }

        public async Task LogoutAsync()
        {
            Logout();
        }

        public async Task ResetAsync()
        {
            Reset();
        }

        public async Task<CategoryCollection> GetMailCategoriesAsync(MailInfo info)
        {
            return GetMailCategories(info);
        }

        public async Task SetMailCategoriesAsync(MailInfo info, CategoryCollection categories)
        {
            SetMailCategories(info, categories);
        }

        public async Task ChangeMailFlagsAsync(MailInfo info, string flags)
        {
            ChangeMailFlags(info, flags);
        }

        public async Task<string> GetMailFlagsAsync(MailInfo info)
        {
            return GetMailFlags(info);
        }

        public async Task ClearMailFlagsAsync(MailInfo info)
        {
            ClearMailFlags(info);
        }

        public async Task SetMailFlagsAsync(MailInfo info, string flags)
        {
            SetMailFlags(info, flags);
        }

        public async Task SubscribeFolderAsync(Imap4Folder folder)
        {
            SubscribeFolder(folder);
        }

        public async Task UnsubscribeFolderAsync(Imap4Folder folder)
        {
            UnsubscribeFolder(folder);
        }

        public async Task<string> SendCommandAsync(string command)
        {
            return ((IMailProtocolHandler)this).SendCommand(command);
        }

        public async Task<string> GetFolderStatusAsync(Imap4Folder folder)
        {
            return GetFolderStatus(folder);
        }

        public async Task<MailInfo[]> GetMailInfosExAsync(GetMailInfosParamType param)
        {
            return GetMailInfosEx(param);
        }

        public async Task<MailInfo[]> SearchMailAsync(string query)
        {
            return SearchMail(query);
        }
    }
}
