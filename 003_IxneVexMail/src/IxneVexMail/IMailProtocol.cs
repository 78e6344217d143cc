/*
 * Declares the contract for a mail protocol session: connecting to a MailServer, creating,
 * renaming and subscribing to Imap4Folder folders, reading and changing messages identified by
 * MailInfo values, and ending the session.
 */
using System;

namespace IxneVexMail
{
    internal interface IMailProtocol
    {
        string Name { get; }
        bool Connected { get; }
        void Connect(MailServer server);
        Imap4Folder[] GetFolders();
        Imap4Folder[] ListFolders();
        Imap4Folder CreateFolder(Imap4Folder parent, string name);
        void DeleteFolder(Imap4Folder folder);
        /// <summary>
        /// Reports the outcome of selecting a folder as a bool.
        /// </summary>
        bool SelectFolder(Imap4Folder folder);
        MailInfo[] GetMailInfos(GetMailInfosParamType parameters);
        Mail GetMail(MailInfo info);
        byte[] GetMailHeader(MailInfo info);
        int GetMailCount();
        void Delete(MailInfo info);
        void Undelete(MailInfo info);
        void MarkAsRead(MailInfo info, bool read);
        /// <summary>
        /// The three Append overloads add raw message bytes to a folder, optionally with a flags
        /// string and then also a date.
        /// </summary>
        void Append(Imap4Folder folder, byte[] content);
        void Append(Imap4Folder folder, byte[] content, string flags);
        void Append(Imap4Folder folder, byte[] content, string flags, DateTime date);
        void ExpungeFolder(Imap4Folder folder);
        void Copy(MailInfo info, Imap4Folder folder);
        void Move(MailInfo info, Imap4Folder folder);
        void Quit();
        void Expunge();
        void RenameFolder(Imap4Folder folder, string name);
        void Close();
        void Noop();
        void Reset();
        void Disconnect();
        CategoryCollection GetCategories(MailInfo info);
        void SetCategories(MailInfo info, CategoryCollection categories);
        void ClearCategories(MailInfo info);
        /// <summary>
        /// SetFlags, GetFlags and UpdateFlags carry flags as one string, the same form Append
        /// accepts.
        /// </summary>
        void SetFlags(MailInfo info, string flags);
        string GetFlags(MailInfo info);
        void UpdateFlags(MailInfo info, string flags);
        void Subscribe(Imap4Folder folder);
        void Unsubscribe(Imap4Folder folder);
        MailInfo[] SearchMail(string filter);
        string SendCommand(string command);
        string GetFolderStatus(Imap4Folder folder);
        MailInfo[] GetMailInfosEx(GetMailInfosParamType parameters);
        /// <summary>
        /// Takes the capability as a plain int, not an enum, so any int value compiles here.
        /// </summary>
        bool IsCapable(int capability);
    }
}
