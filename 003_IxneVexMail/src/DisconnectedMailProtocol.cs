/*
 * Acts as a mail protocol handler for when no server session exists. It reports itself as not
 * connected, gives a fixed default folder name, and rejects every mail, folder, flag and command
 * operation by throwing InvalidOperationException. There are no fields or shared state, so calls
 * may come in any order and every instance behaves the same. Synchronous members throw at the call
 * site, while async members report the same failure through their returned task.
 */
using IxneVexMail;
using System;
using System.Threading.Tasks;

/// <summary>
/// The only members that return without throwing are DefaultFolderName, IsConnected and Close, so
/// callers that want to avoid exceptions must check IsConnected first.
/// </summary>
internal class DisconnectedMailProtocol : IMailProtocolHandler {
    /// <summary>
    /// Returned as a constant, so code that needs a default folder name before any connection still
    /// gets a value instead of an exception.
    /// </summary>
    public string DefaultFolderName => "Inbox";
    /// <summary>
    /// Always false, and it is the one signal a caller can test before trying any of the operations
    /// below, all of which fail on this handler.
    /// </summary>
    public bool IsConnected => false;

    /// <summary>
    /// All three Append overloads fail the same way whatever content, flags or internal date is
    /// passed; no argument is read, so a null folder or content array does not change the
    /// exception.
    /// </summary>
    public void Append(Imap4Folder folder, byte[] content)
        => throw new InvalidOperationException("Server is not connected!");

    public void Append(Imap4Folder folder, byte[] content, string flags)
        => throw new InvalidOperationException("Server is not connected!");

    public void Append(Imap4Folder folder, byte[] content, string flags, DateTime internalDate)
        => throw new InvalidOperationException("Server is not connected!");

    /// <summary>
    /// The flag operations (change, set, get, clear) all throw without reading the MailInfo they
    /// are given.
    /// </summary>
    public void ChangeMailFlags(MailInfo info, string flags)
        => throw new InvalidOperationException("Server is not connected!");

    /// <summary>
    /// The one void operation that succeeds: it does nothing and can be called any number of times.
    /// Teardown code can therefore call it here without a try block, unlike Logout and Quit, which
    /// throw.
    /// </summary>
    public void Close() { }

    /// <summary>
    /// Uses a different message from the other members because connecting is refused outright; this
    /// handler has no path into a connected state, so IsConnected stays false.
    /// </summary>
    public void Connect(MailServer server)
        => throw new InvalidOperationException("Invalid protocol to use!");

    public void Copy(MailInfo info, Imap4Folder destination)
        => throw new InvalidOperationException("Server is not connected!");

    public Imap4Folder CreateFolder(Imap4Folder parent, string name)
        => throw new InvalidOperationException("Server is not connected!");

    public void Delete(MailInfo info)
        => throw new InvalidOperationException("Server is not connected!");

    public void DeleteFolder(Imap4Folder folder)
        => throw new InvalidOperationException("Server is not connected!");

    /// <summary>
    /// No command text is sent or parsed, and no response string is ever produced.
    /// </summary>
    public string SendCommand(string command)
        => throw new InvalidOperationException("Server is not connected!");

    /// <summary>
    /// Declared to return bool, but it never returns false; callers get an exception instead of a
    /// failed result.
    /// </summary>
    public bool ExamineFolder(Imap4Folder folder)
        => throw new InvalidOperationException("Server is not connected!");

    public void Expunge()
        => throw new InvalidOperationException("Server is not connected!");

    public CategoryCollection GetMailCategories(MailInfo info)
        => throw new InvalidOperationException("Server is not connected!");

    public Imap4Folder[] GetFolders()
        => throw new InvalidOperationException("Server is not connected!");

    public Imap4Folder[] GetSubscribedFolders()
        => throw new InvalidOperationException("Server is not connected!");

    public string GetFolderStatus(Imap4Folder folder)
        => throw new InvalidOperationException("Server is not connected!");

    public Mail GetMail(MailInfo info)
        => throw new InvalidOperationException("Server is not connected!");

    /// <summary>
    /// It never reports a count of zero, so a caller that wants to treat an empty mailbox and a
    /// missing connection alike must catch the exception rather than test the result.
    /// </summary>
    public int GetMailCount()
        => throw new InvalidOperationException("Server is not connected!");

    public byte[] GetMailHeader(MailInfo info)
        => throw new InvalidOperationException("Server is not connected!");

    public MailInfo[] GetMailInfos(GetMailInfosParamType param)
        => throw new InvalidOperationException("Server is not connected!");

    public MailInfo[] GetMailInfosEx(GetMailInfosParamType param)
        => throw new InvalidOperationException("Server is not connected!");

    public void Logout()
        => throw new InvalidOperationException("Server is not connected!");

    public void MarkAsRead(MailInfo info, bool read)
        => throw new InvalidOperationException("Server is not connected!");

    public void Move(MailInfo info, Imap4Folder destination)
        => throw new InvalidOperationException("Server is not connected!");

    public void Noop()
        => throw new InvalidOperationException("Server is not connected!");

    public void Quit()
        => throw new InvalidOperationException("Server is not connected!");

    public void RenameFolder(Imap4Folder folder, string newName)
        => throw new InvalidOperationException("Server is not connected!");

    public void Reset()
        => throw new InvalidOperationException("Server is not connected!");

    public MailInfo[] SearchMail(string query)
        => throw new InvalidOperationException("Server is not connected!");

    public void SelectFolder(Imap4Folder folder)
        => throw new InvalidOperationException("Server is not connected!");

    /// <summary>
    /// Throws at once without waiting, whatever timeout is passed, including zero or a negative
    /// value.
    /// </summary>
    public bool WaitNewMail(int timeout)
        => throw new InvalidOperationException("Server is not connected!");

    public void SubscribeFolder(Imap4Folder folder)
        => throw new InvalidOperationException("Server is not connected!");

    public void Undelete(MailInfo info)
        => throw new InvalidOperationException("Server is not connected!");

    public void UnsubscribeFolder(Imap4Folder folder)
        => throw new InvalidOperationException("Server is not connected!");

    public void SetMailCategories(MailInfo info, CategoryCollection categories)
        => throw new InvalidOperationException("Server is not connected!");

    public void SetMailFlags(MailInfo info, string flags)
        => throw new InvalidOperationException("Server is not connected!");

    public void EmptyFolder(Imap4Folder folder)
        => throw new InvalidOperationException("Server is not connected!");

    /// <summary>
    /// Even the hierarchy delimiter, which needs no message data, is unavailable here.
    /// </summary>
    public string GetDelimiter()
        => throw new InvalidOperationException("Server is not connected!");

    public string GetMailFlags(MailInfo info)
        => throw new InvalidOperationException("Server is not connected!");

    public void ClearMailFlags(MailInfo info)
        => throw new InvalidOperationException("Server is not connected!");

    /// <summary>
    /// Async form of Connect with the same message. Because the method is async, the throw does not
    /// escape the call itself; it is stored in the returned Task and rethrown when that task is
    /// awaited or its result is read.
    /// </summary>
    public async Task ConnectAsync(MailServer server)
    {
        // Task.Delay(0) returns an already completed task, so this await continues synchronously
        // and adds no delay before the throw.
        await Task.Delay(0);
        throw new InvalidOperationException("Invalid protocol to use!");
    }

    /// <summary>
    /// Every async member from here on follows the same two steps. A caller that starts one and
    /// never awaits or inspects the task will not see the InvalidOperationException.
    /// </summary>
    public async Task<Imap4Folder[]> GetFoldersAsync()
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task<Imap4Folder[]> GetSubscribedFoldersAsync()
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task<Imap4Folder> CreateFolderAsync(Imap4Folder parent, string name)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task DeleteFolderAsync(Imap4Folder folder)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task<bool> ExamineFolderAsync(Imap4Folder folder)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType param)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    /// <summary>
    /// The returned task is faulted. Reading its Result wraps the exception in an
    /// AggregateException, while awaiting it rethrows the InvalidOperationException directly.
    /// </summary>
    public async Task<Mail> GetMailAsync(MailInfo info)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task<byte[]> GetMailHeaderAsync(MailInfo info)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task<int> GetMailCountAsync()
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task DeleteAsync(MailInfo info)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task UndeleteAsync(MailInfo info)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task MarkAsReadAsync(MailInfo info, bool read)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    /// <summary>
    /// These Append overloads mirror the synchronous ones but fault their tasks instead of
    /// throwing.
    /// </summary>
    public async Task AppendAsync(Imap4Folder folder, byte[] content)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task AppendAsync(Imap4Folder folder, byte[] content, string flags)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task AppendAsync(Imap4Folder folder, byte[] content, string flags, DateTime internalDate)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task SelectFolderAsync(Imap4Folder folder)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task CopyAsync(MailInfo info, Imap4Folder destination)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task MoveAsync(MailInfo info, Imap4Folder destination)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task ExpungeAsync()
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    /// <summary>
    /// QuitAsync and LogoutAsync fail just like their synchronous forms; Close is the only shutdown
    /// call that does not throw.
    /// </summary>
    public async Task QuitAsync()
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task RenameFolderAsync(Imap4Folder folder, string newName)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task NoopAsync()
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task LogoutAsync()
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task ResetAsync()
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task<CategoryCollection> GetMailCategoriesAsync(MailInfo info)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task SetMailCategoriesAsync(MailInfo info, CategoryCollection categories)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task ChangeMailFlagsAsync(MailInfo info, string flags)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task<string> GetMailFlagsAsync(MailInfo info)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task ClearMailFlagsAsync(MailInfo info)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task SetMailFlagsAsync(MailInfo info, string flags)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task SubscribeFolderAsync(Imap4Folder folder)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task UnsubscribeFolderAsync(Imap4Folder folder)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    /// <summary>
    /// If several of these tasks are combined with Task.WhenAll, each is faulted with its own
    /// exception, and awaiting the combined task rethrows the first of them.
    /// </summary>
    public async Task<string> SendCommandAsync(string command)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task<string> GetFolderStatusAsync(Imap4Folder folder)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    public async Task<MailInfo[]> GetMailInfosExAsync(GetMailInfosParamType param)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }

    /// <summary>
    /// An empty or unmatched query never yields an empty array: the query is never read, and the
    /// task always faults.
    /// </summary>
    public async Task<MailInfo[]> SearchMailAsync(string query)
    {
        await Task.Delay(0);
        throw new InvalidOperationException("Server is not connected!");
    }
}
