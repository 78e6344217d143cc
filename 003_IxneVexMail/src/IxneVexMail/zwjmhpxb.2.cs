/*
 * Private async helpers for a mail client partial class. Some pass a folder to a member and then
 * await a string-returning call on a shared field. Others fail with an exception saying the
 * GmailApi protocol lacks the method. Categories are parsed from that call's string result.
 */
using IxneVexMail;
using System;
using System.Threading.Tasks;

#nullable disable
namespace IxneVexMail
{
    internal partial class zwjmhpxb : zwjmhpxt
    {
        /// <summary>
        /// Awaits the shared call but discards its string; any exception reaches the caller.
        /// </summary>
        private async Task RequestFolderAsync(Imap4Folder folder)
        {
            this.zmdwoalb(folder);
            await this.zfyakgwk.zuuhwrdk();
        }

        /// <summary>
        /// Because the method is async, the exception is stored in the returned task and surfaces
        /// when it is awaited.
        /// </summary>
        private static async Task<string> UnsupportedCommandAsync()
        {
            await Task.Delay(0);
            throw new Exception("GmailApi protocol doesn't support this method!");
        }

        /// <summary>
        /// Same pattern through a different member, but a failure in either step yields false
        /// instead of propagating.
        /// </summary>
        private async Task<bool> TryRequestFolderAsync(Imap4Folder folder)
        {
            try
            {
                this.zmdwoalc(folder);
                await this.zfyakgwk.zuuhwrdk();
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static async Task NoOperationAsync()
        {
            await Task.Delay(0);
        }

        private async Task<CategoryCollection> GetCategoriesAsync(MailInfo info)
        {
            string webResponse = await this.zfyakgwk.zuuhwrdk();
            // Writes the parsed categories onto info as well as returning them.
            info.Categories = GmailApiResponse.ParseCategories(webResponse);
            return info.Categories;
        }

        private static async Task<Imap4Folder[]> UnsupportedFolderListAsync()
        {
            await Task.Delay(0);
            throw new Exception("GmailApi protocol doesn't support this method!");
        }

        private async Task<Imap4Folder[]> GetFoldersAsync()
        {
            return (await this.zmdwoamb()).ToArray();
        }

        private static async Task<string> UnsupportedQueryAsync()
        {
            await Task.Delay(0);
            throw new Exception("GmailApi protocol doesn't support this method!");
        }

        private static async Task<string> UnsupportedSearchAsync()
        {
            await Task.Delay(0);
            throw new Exception("GmailApi protocol doesn't support this method!");
        }
    }
}
