/*
 * Private asynchronous operations on MailClient, most of which await the matching method on
 * _protocol and pass its arguments or result straight through. QuitAsync awaits the protocol's
 * quit before calling Close, while ReconnectAsync calls Close first and then ConnectAsync with the
 * stored _server. SetFollowUpFlagAsync checks the flag against three allowed strings before it
 * forwards anything.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;

namespace IxneVexMail
{
    public sealed partial class MailClient
    {
        private async Task QuitAsync() {
            await _protocol.QuitAsync();
            // Close runs only after the quit completes, so if _protocol.QuitAsync throws, Close is
            // skipped.
            Close();
        }

        private async Task ReconnectAsync() {
            Close();
            await ConnectAsync(_server);
        }

        private async Task RenameFolderAsync(Imap4Folder folder, string name) {
            await _protocol.RenameFolderAsync(folder, name);
        }

        private async Task ExpungeAsync() {
            await _protocol.ExpungeAsync();
        }

        private async Task<MailInfo[]> SearchMailAsync(string criteria) {
            return await _protocol.SearchMailAsync(criteria);
        }

        private async Task SelectFolderAsync(Imap4Folder folder) {
            await _protocol.SelectFolderAsync(folder);
        }

        private async Task SetCategoriesAsync(MailInfo info, CategoryCollection categories) {
            await _protocol.SetCategoriesAsync(info, categories);
        }

        private async Task SetFollowUpFlagAsync(string flag, MailInfo info) {
            // The comparisons are case-sensitive, so "Flagged" throws here and nothing is sent to
            // _protocol.
            if (string.Compare(flag, "notFlagged") != 0 && string.Compare(flag, "complete") != 0 && string.Compare(flag, "flagged") != 0)
                throw new Exception("Invalid FollowUpFlag value (\"notFlagged\", \"complete\", \"flagged\")");

            await _protocol.SetFollowUpFlagAsync(info, flag);
        }

        private async Task DeleteFolderAsync(Imap4Folder folder) {
            await _protocol.DeleteFolderAsync(folder);
        }
    }
}
