/*
 * Async methods of zwjmhpxd that build mail-folder and message URLs from the base in zserjuwh,
 * pass each to zcyaioyl with GET, and await response text from zvpyqcpm.zuuhwrdk. ListFoldersAsync
 * lists top-level or child folders and, when asked, records the inbox's path in zvpyqcpq and id in
 * zvpyqcpp. GetMailInfosAsync reads zvpyqcpp to scope message queries to that folder unless all
 * folders are requested, and follows pages until none remain.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal partial class zwjmhpxd : zwjmhpxt
    {
        internal async Task GetInboxFolderAsync()
        {
            string url = string.Format("{0}mailFolders/inbox", zserjuwh);

            zcyaioyl(url, "GET", null);
            // The response is awaited but its text is not used.
            await zvpyqcpm.zuuhwrdk();
        }

        // list folders
        internal async Task<List<Imap4Folder>> ListFoldersAsync(string parentFolderId, bool storeInboxInfo)
        {
            string url;
            if (String.IsNullOrEmpty(parentFolderId))
            {
                // $top=128 limits the reply to 128 folders; no further page is requested here.
                url = string.Format("{0}mailFolders?$top=128", zserjuwh);
            }
            else
            {
                url = string.Format("{0}mailFolders/{1}/childFolders?$top=128", zserjuwh, parentFolderId);
            }

            zcyaioyl(url, "GET", null);

            string strResponse = await zvpyqcpm.zuuhwrdk();

            List<Imap4Folder> folders = GraphFolderParser.ParseFolders(strResponse);

            // Get all child folders
            foreach(Imap4Folder folder in folders)
            {
                if (folder.zcxihlag)
                {
                    folder.zcxihlae = await zcyaioys(folder.UID, false);
                }

                folder.zwicaeeh();

                if (storeInboxInfo)
                {
                    // The comparison ignores case, so Inbox matches; if several folders match, the
                    // last one seen is kept.
                    if (String.Compare(folder.Name, "inbox", true) == 0)
                    {
                        // store parent path
                        zvpyqcpq = folder.FullPath;
                        // store the exchangeId of the inbox folder
                        zvpyqcpp = folder.UID;
                    }
                }
            }

            return folders;
        }

        internal async Task<MailInfo[]> GetMailInfosAsync(bool imap4, GetMailInfosParamType info)
        {
            zcyaioyn();

            // In imap4 mode header fields are requested; otherwise only id and read state.
            string selectProperty = imap4 ? "id,isRead,receivedDateTime,subject,sender,from,replyTo,toRecipients,ccRecipients,internetMessageId" : "id,isRead";

            // Options are tested bit by bit, so both checks can pass and append
            // ",categories,flag".
            if ((info.GetMailInfosOptions & GetMailInfosOptionType.GetCategories) == GetMailInfosOptionType.GetCategories)
            {
                selectProperty += ",categories";
            }
            
            if((info.GetMailInfosOptions & GetMailInfosOptionType.GetFollowUpFlag) == GetMailInfosOptionType.GetFollowUpFlag)
            {
                selectProperty += ",flag";
            }

            string baseUrl;

            if ((info.GetMailInfosOptions & GetMailInfosOptionType.IncludeAllFolders) == GetMailInfosOptionType.IncludeAllFolders)
            {
                baseUrl = zserjuwh;
            }
            else
            {
                baseUrl = String.Format("{0}mailFolders/{1}/", zserjuwh, zvpyqcpp);
            }

            // Page size is 100 in imap4 mode and 500 otherwise; the text from info.zblywpgr() is
            // placed straight after the question mark.
            string strQuery = String.Format("{0}messages?{1}{2}&$select={3}&{4}", baseUrl, info.zblywpgr(), "$expand=singleValueExtendedProperties($filter=Id eq 'LONG 0x0E08')", selectProperty, imap4 ? "$top=100" : "$top=500");

            List<MailInfo> mails = new List<MailInfo>();

            string url = strQuery;
            while(!String.IsNullOrEmpty(url))
            {
                zcyaioyl(url, "GET", null);

                string strResponse = await zvpyqcpm.zuuhwrdk();

                // Each page's results are added to mails by reference, and the loop runs until
                // zssvyjnr returns an empty or null URL.
                url = zwjmhpxh.zssvyjnr(strResponse, imap4, ref mails);
            }

            return mails.ToArray();
        }
    }
}
