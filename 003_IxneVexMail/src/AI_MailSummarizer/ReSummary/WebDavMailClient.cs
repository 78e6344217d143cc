/*
 * Places raw message bytes in a folder, either by a WebDAV PUT to a fresh URL under the folder or
 * by handing off to StoreMessageAsync.
 */
using System.Threading.Tasks;
using IxneVexMail;

namespace AI_MailSummarizer.ReSummary
{
    internal partial class WebDavMailClient : MailProtocolClient
    {
        public async Task UploadMessageAsync(Imap4Folder folder, byte[] data)
        {
            ResetRequest();
            // The folder UID serves directly as the URL prefix, and no separator is inserted
            // before the generated name.
            string url = string.Format("{0}{1}", folder.UID, CreateMessageName());
            BeginRequest(url, "PUT", "message/rfc822");
            await _transport.WriteBodyAsync(data);
            await _transport.ReadResponseAsync();
        }

        public async Task AppendMessageAsync(Imap4Folder folder, byte[] data)
        {
            await StoreMessageAsync(folder, data);
        }
    }
}
