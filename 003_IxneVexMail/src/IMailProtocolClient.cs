/*
 * Declares the operations one mail protocol client offers: connecting, listing and changing
 * folders, listing, fetching, flagging, copying, moving and appending messages, searching, and
 * sending raw commands. Folders are passed as Imap4Folder and single messages as MailInfo, so
 * callers keep those objects between calls rather than raw identifiers. Most synchronous members
 * have a Task-returning counterpart with the same parameters; Disconnect and WaitNewMail have
 * none.
 */
using System;
using System.Threading.Tasks;
using IxneVexMail;
internal interface IMailProtocolClient
{
    string ServerName { get; }
    bool IsConnected { get; }
    void Connect(MailServer server);
    Imap4Folder[] GetFolders();
    Imap4Folder[] GetAllFolders();
    Imap4Folder CreateFolder(Imap4Folder parent, string name);
    void DeleteFolder(Imap4Folder folder);
    bool SelectFolder(Imap4Folder folder);
    MailInfo[] GetMailInfos(GetMailInfosParamType parameters);
    /// <summary>
    /// GetMail returns a Mail object while GetMailContent returns the message as raw bytes, both
    /// chosen by the same MailInfo.
    /// </summary>
    Mail GetMail(MailInfo info);
    byte[] GetMailContent(MailInfo info);
    int GetMailCount();
    void DeleteMail(MailInfo info);
    void UndeleteMail(MailInfo info);
    void MarkAsRead(MailInfo info, bool read);
    /// <summary>
    /// Three overloads append raw message bytes to a folder; each longer one adds a flags string
    /// and then a date.
    /// </summary>
    void AppendMail(Imap4Folder folder, byte[] content);
    void AppendMail(Imap4Folder folder, byte[] content, string flags);
    void AppendMail(Imap4Folder folder, byte[] content, string flags, DateTime date);
    void PurgeFolder(Imap4Folder folder);
    void CopyMail(MailInfo info, Imap4Folder folder);
    void MoveMail(MailInfo info, Imap4Folder folder);
    void Quit();
    void Expunge();
    void RenameFolder(Imap4Folder folder, string newName);
    void Close();
    void Noop();
    void RefreshMailInfos();
    void Disconnect();
    CategoryCollection GetCategories(MailInfo info);
    void SetCategories(MailInfo info, CategoryCollection categories);
    void ClearCategories(MailInfo info);
    /// <summary>
    /// Flags travel as one plain string here, while categories use CategoryCollection through the
    /// three category members above.
    /// </summary>
    void SetFlags(MailInfo info, string flags);
    string GetFlags(MailInfo info);
    void RemoveFlags(MailInfo info, string flags);
    void SubscribeFolder(Imap4Folder folder);
    void UnsubscribeFolder(Imap4Folder folder);
    MailInfo[] SearchMail(string criteria);
    /// <summary>
    /// Takes a command string and returns the reply as a string; this interface fixes no format for
    /// either.
    /// </summary>
    string SendCommand(string command);
    string GetFolderInfo(Imap4Folder folder);
    MailInfo[] QueryMailInfos(GetMailInfosParamType parameters);
    /// <summary>
    /// Takes an int timeout and answers with a bool; this interface does not fix the timeout's
    /// unit.
    /// </summary>
    bool WaitNewMail(int timeout);
    /// <summary>
    /// The async members from here follow the synchronous ones above in the same order, so a new
    /// operation usually belongs in both lists.
    /// </summary>
    Task ConnectAsync(MailServer server);
    Task<Imap4Folder[]> GetFoldersAsync();
    Task<Imap4Folder[]> GetAllFoldersAsync();
    Task<Imap4Folder> CreateFolderAsync(Imap4Folder parent, string name);
    Task DeleteFolderAsync(Imap4Folder folder);
    Task<bool> SelectFolderAsync(Imap4Folder folder);
    Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType parameters);
    Task<Mail> GetMailAsync(MailInfo info);
    Task<byte[]> GetMailContentAsync(MailInfo info);
    Task<int> GetMailCountAsync();
    Task DeleteMailAsync(MailInfo info);
    Task UndeleteMailAsync(MailInfo info);
    Task MarkAsReadAsync(MailInfo info, bool read);
    Task AppendMailAsync(Imap4Folder folder, byte[] content);
    Task AppendMailAsync(Imap4Folder folder, byte[] content, string flags);
    Task AppendMailAsync(Imap4Folder folder, byte[] content, string flags, DateTime date);
    Task PurgeFolderAsync(Imap4Folder folder);
    Task CopyMailAsync(MailInfo info, Imap4Folder folder);
    Task MoveMailAsync(MailInfo info, Imap4Folder folder);
    Task QuitAsync();
    Task ExpungeAsync();
    Task RenameFolderAsync(Imap4Folder folder, string newName);
    Task CloseAsync();
    Task NoopAsync();
    Task RefreshMailInfosAsync();
    Task<CategoryCollection> GetCategoriesAsync(MailInfo info);
    Task SetCategoriesAsync(MailInfo info, CategoryCollection categories);
    Task ClearCategoriesAsync(MailInfo info);
    Task SetFlagsAsync(MailInfo info, string flags);
    Task<string> GetFlagsAsync(MailInfo info);
    Task RemoveFlagsAsync(MailInfo info, string flags);
    Task SubscribeFolderAsync(Imap4Folder folder);
    Task UnsubscribeFolderAsync(Imap4Folder folder);
    Task<MailInfo[]> SearchMailAsync(string criteria);
    Task<string> SendCommandAsync(string command);
    Task<string> GetFolderInfoAsync(Imap4Folder folder);
    Task<MailInfo[]> QueryMailInfosAsync(GetMailInfosParamType parameters);
}
