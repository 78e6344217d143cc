/*
 * Exposes the public asynchronous IMAP operations of the Imap4 partial class: deleting, renaming
 * and selecting folders, listing and peeking messages, changing flags, uploading, moving, copying,
 * expunging and no-op. Each public method awaits the Internal method of the same stem with the
 * same arguments and hands back its result unchanged, so all protocol work happens there.
 * Exceptions from those methods reach the caller through the awaited task.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;

#nullable disable

namespace IxneVexMail
{
    internal partial class Imap4 : Protocol
    {
        /// <summary>
        /// The bool comes straight from InternalDeleteFolderAsync; this wrapper adds no check of
        /// its own.
        /// </summary>
        public async Task<bool> DeleteFolderAsync(Imap4Folder imap4_folder_)
        {
            return await InternalDeleteFolderAsync(imap4_folder_);
        }
 
        /// <summary>
        /// optType_ is passed through untouched, so which mail infos come back is decided by
        /// InternalGetMailInfosAsync.
        /// </summary>
        public async Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType optType_)
        {
            return await InternalGetMailInfosAsync(optType_);
        }

        public async Task<Mail> PeekAsync(MailInfo minfo_)
        {
            return await InternalPeekAsync(minfo_);
        }

        /// <summary>
        /// Unlike PeekAsync, yields raw bytes rather than a parsed Mail.
        /// </summary>
        public async Task<byte[]> PeekStreamAsync(MailInfo minfo_)
        {
            return await InternalPeekStreamAsync(minfo_);
        }

        public async Task DeleteAsync(MailInfo minfo_)
        {
            await InternalDeleteAsync(minfo_);
        }

        public async Task UndeleteAsync(MailInfo minfo_)
        {
            await InternalUndeleteAsync(minfo_);
        }

        /// <summary>
        /// isMarkAsReadOrUnread_ is forwarded as is; which value means read is settled by
        /// InternalMarkAsReadAsync.
        /// </summary>
        public async Task MarkAsReadAsync(MailInfo minfo_, bool isMarkAsReadOrUnread_)
        {
            await InternalMarkAsReadAsync(minfo_, isMarkAsReadOrUnread_);
        }

        public async Task UploadStreamAsync(Imap4Folder imap4_folder_, byte[] streamData_)
        {
            await InternalUploadStreamAsync(imap4_folder_, streamData_);
        }

        /// <summary>
        /// Each UploadStreamAsync overload forwards only the arguments it receives, so values for
        /// omitted flags or time are chosen by the matching internal overload.
        /// </summary>
        public async Task UploadStreamAsync(Imap4Folder imap4_folder_, byte[] streamData_, string mail_flags_)
        {
            await InternalUploadStreamAsync(imap4_folder_, streamData_, mail_flags_);
        }

        public async Task UploadStreamAsync(Imap4Folder imap4_folder_, byte[] streamData_, string mail_flags_, DateTime imap_time_)
        {
            await InternalUploadStreamAsync(imap4_folder_, streamData_, mail_flags_, imap_time_);
        }

        public async Task MoveAsync(MailInfo minfo_, Imap4Folder imap4_folder_)
        {
            await InternalMoveAsync(minfo_, imap4_folder_);
        }

        public async Task CopyAsync(MailInfo minfo_, Imap4Folder imap4_folder_)
        {
            await InternalCopyAsync(minfo_, imap4_folder_);
        }

        public async Task SelectFolderAsync(Imap4Folder imap4_folder_)
        {
            await InternalSelectFolderAsync(imap4_folder_);
        }
       
        public async Task ExpungeAsync()
        {
            await InternalExpungeAsync();
        }

        public async Task NoopAsync()
        {
            await InternalNoopAsync();
        }

        public async Task RenameFolderAsync(Imap4Folder imap4_folder_, string newName_)
        {
            await InternalRenameFolderAsync(imap4_folder_, newName_);
        }

        /// <summary>
        /// Like ExpungeAsync and NoopAsync, takes no arguments and only awaits its internal
        /// counterpart.
        /// </summary>
        public async Task RefreshMailInfosAsync()
        {
            await InternalRefreshMailInfosAsync();
        }
    }
}
