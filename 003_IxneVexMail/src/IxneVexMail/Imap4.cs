/*
 * Gives the Imap4 client a set of Task-returning methods, each of which awaits a like-named member
 * elsewhere in the class and returns its result unchanged, if there is one. Every await uses
 * ConfigureAwait(false), so the code after it is not posted back to the caller's synchronization
 * context. The wrappers add no checks, state or ordering of their own, so null inputs, failures
 * and call-order rules all come from the members they forward to.
 */
using System;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal partial class Imap4 : MailProtocol
    {
        /// <summary>
        /// Calls ExecuteExpunge with the fixed arguments 0, null, 0 and 0, so callers of this
        /// wrapper cannot choose those values.
        /// </summary>
        public async Task ExpungeAsync()
        {
            await ExecuteExpunge(0, null, 0, 0).ConfigureAwait(false);
        }

        public async Task QuitAsync()
        {
            await Quit().ConfigureAwait(false);
        }

        /// <summary>
        /// Forwards info as is; the returned collection is the one GetCategories produces.
        /// </summary>
        public async Task<CategoryCollection> GetCategoriesAsync(MailInfo info)
        {
            return await GetCategories(info).ConfigureAwait(false);
        }

        public async Task SetCategoriesAsync(MailInfo info, CategoryCollection categories)
        {
            await SetCategories(info, categories).ConfigureAwait(false);
        }


        public async Task SetFlagsAsync(MailInfo info, string flags)
        {
            await SetFlags(info, flags).ConfigureAwait(false);
        }

        public async Task<string> GetFlagsAsync(MailInfo info)
        {
            return await GetFlags(info).ConfigureAwait(false);
        }


        public async Task DeleteAsync(MailInfo info)
        {
            await Delete(info).ConfigureAwait(false);
        }

        public async Task RemoveFlagsAsync(MailInfo info, string flags)
        {
            await RemoveFlags(info, flags).ConfigureAwait(false);
        }

        public async Task SelectFolderAsync(Imap4Folder folder)
        {
          await SelectFolder(folder).ConfigureAwait(false);
        }

        public async Task DeleteFolderAsync(Imap4Folder folder)
        {
          await DeleteFolder(folder).ConfigureAwait(false);
        }



        public async Task<MailInfo[]> SearchMailAsync(string criteria)
        {
            return await SearchMail(criteria).ConfigureAwait(false);
        }

        public async Task<string> SendRawCommandAsync(string command)
        {
            return await SendRawCommand(command).ConfigureAwait(false);
        }

        public async Task<string> GetFolderStatusAsync(Imap4Folder folder)
        {
            return await GetFolderStatus(folder).ConfigureAwait(false);
        }

        public async Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType parameters)
        {
            return await GetMailInfos(parameters).ConfigureAwait(false);
        }

        /// <summary>
        /// This and the two private wrappers below pass null as the last argument of the member
        /// they call, so that argument is never set through them.
        /// </summary>
        private async Task<Imap4Folder[]> GetFoldersAsync()
        {
            return await LoadFolders(null).ConfigureAwait(false);
        }

        private async Task<List<Imap4Folder>> GetFolderListAsync()
        {
            return await LoadFolderList(null).ConfigureAwait(false);
        }

        /// <summary>
        /// Passes reference, subscribed and recursive through unchanged, in the same order,
        /// followed by null.
        /// </summary>
        private async Task<List<Imap4Folder>> ListFoldersAsync(string reference, bool subscribed, bool recursive)
        {
            return await ListFolders(reference, subscribed, recursive, null).ConfigureAwait(false);
        }
    }
}
