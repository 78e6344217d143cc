/*
 * Reads mail data from a mailbox through HTTP requests built on mailbox_url. Each supported method
 * builds a resource URL, calls Reconnect, configures a GET through SetRequest, awaits the response
 * from the shared httpUtility and passes it to a parser. SetRequest must run before the response
 * call, because httpUtility sends whatever request was last configured. Categories, follow-up flag
 * and size are also written back onto the MailInfo passed in. Folder tree and server info requests
 * throw.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http;

namespace IxneVexMail
{
    internal partial class MsGraphMailServer : MailProtocolBase
    {
        private async Task<CategoryCollection> GetCategoryAsync(MailInfo info)
        {
            // The path is appended straight after mailbox_url, and $select limits the reply to the
            // categories field.
            string url = string.Format("{0}messages/{1}/?$select=categories", this.mailbox_url, info.UIDL);

            this.Reconnect();
            this.SetRequest(url, "GET", null);

            string strResponse = await this.httpUtility.GetResponseAsStringAsync();

            CategoryCollection categories = GraphJsonParser.ParseCategories(strResponse);
            // A fresh collection is filled item by item, so info.Categories and the returned
            // collection hold the same items but are separate objects.
            info.Categories = new CategoryCollection();

            for (int i = 0; i < categories.Count; i++)
            {
                info.Categories.Add(categories[i]);
            }

            return categories;
        }

        private async Task<Imap4Folder[]> GetFolderTreeAsync()
        {
            // Awaiting a completed delay keeps the method async, so the exception reaches callers
            // through the returned task.
            await Task.Delay(0);
            throw new Exception("MsGraphApi protocol doesn't support this method!");
        }

        public async Task<Imap4Folder[]> GetFolderListAsync()
        {
            this.Reconnect();

            List<Imap4Folder> folders = await this.GetMicrosoftFolderListAsync(null, true);

            Imap4Folder[] ret = folders.ToArray();
            return ret;
        }

        private async Task<string> GetMailFlag(MailInfo info)
        {
            string url = string.Format("{0}messages/{1}/?$select=flag", this.mailbox_url, info.UIDL);

            this.Reconnect();
            this.SetRequest(url, "GET", null);
            string strResponse = await this.httpUtility.GetResponseAsStringAsync();

            string flag = GraphJsonParser.ParseFlagStatus(strResponse);

            // An empty or missing flag status becomes "notFlagged", so FollowUpFlag is never left
            // null or empty here.
            info.FollowUpFlag = (string.IsNullOrEmpty(flag)) ? "notFlagged" : flag;
            return info.FollowUpFlag;
        }

        private async Task<string> GetServerInfoAsync()
        {
            await Task.Delay(0);
            throw new Exception("MsGraphApi protocol doesn't support this method!");
        }

        public async Task<Mail> GetMailAsync(MailInfo info)
        {            
            // The $value segment returns the raw MIME content, which mailParser turns into a Mail.
            string url = string.Format("{0}messages/{1}/$value", this.mailbox_url, info.UIDL);

            this.Reconnect();
            this.SetRequest(url, "GET", null);

            byte[] ret = await this.httpUtility.GetContentBytesAsync(info);

            Mail receive = this.mailParser.ParseMail(ret);

            // Size is the byte count of the downloaded raw message.
            info.Size = ret.Length;
            return receive;
        }

        public async Task<int> CheckNewMailAsync()
        {
            // folder_path is placed in the URL as the folder identifier, and the unread count is
            // read from that folder's JSON.
            string url = string.Format("{0}mailFolders/{1}", this.mailbox_url, this.folder_path);

            this.Reconnect();
            this.SetRequest(url, "GET", null);

            string strResponse = await this.httpUtility.GetResponseAsStringAsync();

            return GraphJsonParser.ParseUnreadCount(strResponse);
        }        

        public async Task<byte[]> GetMsMailHeaderAsync(MailInfo info)
        {
            // Only headers and address fields are fetched, and GraphHeaderBuilder turns that JSON
            // into header bytes.
            string url = string.Format("{0}messages/{1}/?$select=internetMessageHeaders,from,toRecipients,ccRecipients", this.mailbox_url, info.UIDL);

            this.Reconnect();
            this.SetRequest(url, "GET", null);

            string strResponse = await this.httpUtility.GetResponseAsStringAsync();

            return GraphHeaderBuilder.BuildHeaderBytes(strResponse);
        }

        public async Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType fetchParam)
        {
            string url = $"{this.mailbox_url}messages/delta/";

            this.Reconnect();
            this.SetRequest(url, "GET", null);
            string strResponse = await this.httpUtility.GetResponseAsStringAsync();

            // The parser receives this server instance along with the delta response.
            List<MailInfo> mails = GraphJsonParser.ParseMailInfos(strResponse, this);

            return mails.ToArray();
        }
    }
}
