/*
 * Performs folder and message operations over HTTP against resources under m_Url, joined without a
 * separator. Every method follows the same sequence: build the resource URL, call
 * EnsureConnection, call PrepareRequest with the HTTP verb and an optional content type, then read
 * the response through m_hc. JSON responses are turned into folders, counts or header bytes by the
 * parser helpers. Raw message content goes to Parser.
 */
using System;
using System.Threading.Tasks;
using System.Net.NetworkInformation;

using System.Security.Authentication;

namespace IxneVexMail
{
    partial class MailServerOAuth : MailServerOAuthExchange
    {
        public async Task<Imap4Folder> CreateFolderAsync(Imap4Folder parentFolder, string folderName)
        {
            // A null parent creates a top-level folder under mailFolders; otherwise the folder is
            // created under the parent's childFolders, addressed by its UID.
            string url = parentFolder == null ? String.Format("{0}mailFolders", m_Url) : String.Format("{0}mailFolders/{1}/childFolders", m_Url, parentFolder.UID);
            EnsureConnection();
            PrepareRequest(url, "POST", "application/json");

            // The request body has to be written before the response is read.
            await m_hc.WriteContentAsync(GraphRequestContent.BuildCreateFolder(folderName));

            return GraphFolderParser.ConvertToFolder(await m_hc.GetResponseStringAsync());
        }

        public async Task DeleteFolderAsync(Imap4Folder folder)
        {
            string url = String.Format("{0}mailFolders/{1}", m_Url, folder.UID);
            EnsureConnection();
            PrepareRequest(url, "DELETE", null);

            // Reading the response completes the request; the returned content is discarded.
            await m_hc.GetResponseStringAsync();
        }

        public async Task<bool> FolderExistsAsync(Imap4Folder folder)
        {
            try
            {
                string url = String.Format("{0}mailFolders/{1}", m_Url, folder.UID);
                EnsureConnection();
                PrepareRequest(url, "GET", null);

                await m_hc.GetResponseStringAsync();

                return true;
            }
            catch
            {
                return false;
            }
        }

        public async Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType paramType)
        {
            return await GetMailInfosAsync(paramType, false);
        }

        public async Task<Mail> GetMailAsync(MailInfo info)
        {
            // The $value segment asks for the message's raw content, not its JSON representation.
            string uidMime = String.Format("{0}messages/{1}/$value", m_Url, info.UIDL);
            EnsureConnection();
            PrepareRequest(uidMime, "GET", null);

            byte[] data = await m_hc.GetResponseBytesAsync(info);
            Mail mail = Parser.ParseBodyStructure(data);
            // Size is set to the number of bytes actually downloaded.
            info.Size = data.Length;
            return mail;
        }

        public async Task<byte[]> GetMailHeadersAsync(MailInfo info)
        {
            // $select narrows the response to the header and address fields, which are then
            // converted to header bytes.
            string url = String.Format("{0}messages/{1}/?$select=internetMessageHeaders,from,toRecipients,ccRecipients", m_Url, info.UIDL);
            EnsureConnection();
            PrepareRequest(url, "GET", null);

            string content = await m_hc.GetResponseStringAsync();
            return GraphHeaderParser.ConvertToHeaders(content);
        }

        public async Task<int> GetFolderMessageCountAsync()
        {
            // CurrentFolderId is used, so the count is for the currently selected folder rather
            // than a folder passed in.
            string url = String.Format("{0}mailFolders/{1}", m_Url, this.CurrentFolderId);
            EnsureConnection();
            PrepareRequest(url, "GET", null);

            return GraphFolderParser.ConvertToMessageCount(await m_hc.GetResponseStringAsync());
        }

        public async Task DeleteAsync(MailInfo info)
        {
            string url = String.Format("{0}messages/{1}", m_Url, info.UIDL);
            EnsureConnection();
            PrepareRequest(url, "DELETE", null);

            await m_hc.GetResponseStringAsync();
        }
    }
}
