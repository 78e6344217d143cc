/*
 * Folder listing and mail-info retrieval for the WebDAV mail protocol. Folder discovery sends a
 * SEARCH request per folder level, parses the result and recurses into every folder flagged as
 * having subfolders, recording the inbox location as a side effect. A login-timeout error on the
 * first top-level search triggers one relogin and a single retry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.XPath;
using System.Net;
using System.Threading.Tasks;

namespace IxneVexMail
{
    partial class WebDavProtocol : MailProtocolBase
    {
        /// <summary>
        /// Compared against the HTTP status code of a failed folder search to decide whether to
        /// relogin and retry.
        /// </summary>
        private const int LoginTimeoutStatusCode = 440;

        public async override Task<string> GetCapabilitiesAsync()
        {
            // Because the method is async, the exception reaches the caller when the returned task
            // is awaited, not at call time.
            await Task.Delay(0);
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public async override Task<string> GetServerIdAsync()
        {
            await Task.Delay(0);
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public async override Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType param)
        {
            MailInfo[] mailInfos = await this.GetMailInfoListAsync(param);

            for (int i = 0; i < mailInfos.Length; i++)
            {
                MailInfo info = mailInfos[i];
                // Envelopes are fetched one mail at a time, awaiting each request before starting
                // the next, and decoded as UTF-8.
                byte[] envelopeData = await this.GetMailEnvelopeAsync(info);
                info.Envelope = System.Text.Encoding.UTF8.GetString(envelopeData, 0, envelopeData.Length);
                info = null;
            }

            return mailInfos;
        }

        public async override Task<Imap4Folder[]> GetFoldersAsync()
        {
            if (this.UseDirectFolderSearch)
            {
                List<Imap4Folder> arLst = await this.SearchFolderTreeAsync(this.RootUrl, true, false);
                return arLst.ToArray();
            }
            else
            {
                List<Imap4Folder> arLstFolders = await SearchFoldersAsync();
                return arLstFolders.ToArray();
            }
        }

        public async Task<List<Imap4Folder>> SearchFoldersAsync()
        {
            try
            {
                return await SearchFolderTreeAsync(this.RootUrl, true, true);
            }
            catch (WebException ex)
            {
                // ProtocolError means a response was received, so ex.Response can be cast to read
                // its status code.
                if (ex.Status == WebExceptionStatus.ProtocolError &&
                    ((HttpWebResponse)ex.Response).StatusCode == (HttpStatusCode)LoginTimeoutStatusCode)
                {
                    webDavClient.Relogin(this.RootUrl);
                    // The retry uses the unchecked reader and has no catch, so a second failure
                    // propagates to the caller.
                    return await SearchFolderTreeAsync(this.RootUrl, true, false);
                }
                throw;
            }
        }

        public async Task<List<Imap4Folder>> SearchFolderTreeAsync(string folderUrl, bool includeInbox, bool checkSession)
        {
            // The request must be created before its body is sent; each recursive call below opens
            // its own request after this response is fully read.
            CreateRequest(folderUrl, "SEARCH", "text/xml");
            await webDavClient.SendRequestBodyAsync(WebDavQueryBuilder.BuildFolderSearchQuery(folderUrl, includeInbox));

            string responseText;
            if (checkSession)
            {
                responseText = await webDavClient.ReadResponseTextAsync();
            }
            else
            {
                responseText = await webDavClient.ReadResponseTextWithoutCheckAsync();
            }

            List<Imap4Folder> lstFolders = WebDavResponseParser.ParseFolders(responseText, includeInbox);

            for (int i = 0; i < lstFolders.Count; i++)
            {
                Imap4Folder s = lstFolders[i];

                if (s.HasSubFolders)
                {
                    var parentFolder = s;
                    // Subfolders are searched without the inbox column, so only top-level results
                    // can set the inbox fields.
                    List<Imap4Folder> arLstFolders = await SearchFolderTreeAsync(s.UID, false, false);

                    parentFolder.SubFolderList = arLstFolders;

                    parentFolder = null;
                }

                s.UpdateSubFolders();

                if (includeInbox)
                {
                    if (s.IsInbox)
                    {
                        // If several folders are flagged as inbox, the last one in the list wins.
                        InboxFullPath = s.FullPath;
                        InboxUid = s.UID;
                    }
                }

                s = null;
            }

            return lstFolders;
        }
    }
}
