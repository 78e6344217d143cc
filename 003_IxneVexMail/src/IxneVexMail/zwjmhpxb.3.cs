/*
 * Lists folders, selects the inbox, pages through message lists, reads and toggles read state, and
 * changes message categories over the Gmail REST interface. Each request is prepared by calling
 * zmdwoalv with a URL under zerkwdtv, an HTTP method and an optional content type. Then
 * zfyakgwk.zuuhwrdk is awaited for the response text, which GmailApiResponse parses; POST bodies
 * are written with zuuhwrdh before that read.
 */
using System;
using System.Threading.Tasks;
using System.Net.Mail;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Net.Http.Json;

#nullable disable

namespace IxneVexMail
{
    internal partial class zwjmhpxb : zwjmhpxt
    {
        /// <summary>
        /// Fetches every label in one request and passes the parsed list through zmdwoals before
        /// returning it.
        /// </summary>
        internal async Task<List<Imap4Folder>> zhmddocv()
        {
            string url = string.Format("{0}labels", this.zerkwdtv);
            this.zmdwoalv(url, "GET", null);
            string response = await this.zfyakgwk.zuuhwrdk();

            var folders = GmailApiResponse.ParseFolders(response);
            return this.zmdwoals(folders);
        }

        internal async Task zepzocla()
        {
            // Both unsupported operations always fail, and the exception is delivered through the
            // returned task.
            await Task.Delay(0);
            throw new Exception("GmailApi protocol doesn't support this method!");
        }

        internal async Task zgkktdzb()
        {
            await Task.Delay(0);
            throw new Exception("GmailApi protocol doesn't support this method!");
        }

        internal async Task zjhtljnu()
        {
            string url = string.Format("{0}labels/INBOX", this.zerkwdtv);
            this.zmdwoalv(url, "GET", null);
            // The response body is discarded, so only whether the request completes matters.
            await this.zfyakgwk.zuuhwrdk();
        }

        internal async Task<MailInfo[]> zjmiiikc(GetMailInfosParamType getMailInfosParam, bool newOnly)
        {
            this.zmdwoalx();
            // With IncludeAllFolders set, labelIds is left empty so no label filter applies;
            // otherwise the current label in zfyakgwn is used.
            string label = (getMailInfosParam.GetMailInfosOptions & GetMailInfosOptionType.IncludeAllFolders) == GetMailInfosOptionType.IncludeAllFolders ? string.Empty : this.zfyakgwn;

            //according to current REST API document, it only supports maximum 100 each query
            int pageSize = 100;
            //go gmail API
            string searchString = getMailInfosParam.zblywpgv();

            // For example, a search of "from:a" becomes "from:a is:unread", and an empty search
            // becomes just "is:unread".
            if (newOnly)
            {
                if (string.IsNullOrEmpty(searchString))
                {
                    searchString = "is:unread";
                }
                else
                {
                    searchString = string.Format("{0} is:unread", searchString);
                }
            }

            // The label goes into the query string without escaping; the search text is escaped.
            searchString = string.IsNullOrEmpty(searchString) ? searchString : Uri.EscapeDataString(searchString);
            string url = string.Format("{0}messages?maxResults={1}&labelIds={2}&q={3}", this.zerkwdtv, pageSize, label, searchString);

            List<MailInfo> mailArray = new List<MailInfo>();
            // Each page's parsed entries are appended to mailArray, so the result holds all pages
            // in request order.
            do
            {
                this.zmdwoalv(url, "GET", null);
                string response = await this.zfyakgwk.zuuhwrdk();

                string pageToken = null;
                pageToken = GmailApiResponse.ParseMailInfos(response, false, ref mailArray);

                // An empty or missing next-page token ends the loop after the last page has been
                // added.
                if (string.IsNullOrEmpty(pageToken))
                {
                    break;
                }

                url = string.Format("{0}messages?maxResults={1}&labelIds={2}&q={3}&pageToken={4}", this.zerkwdtv, pageSize, label, searchString, pageToken);
            } while (true);
            return mailArray.ToArray();
        }

        internal async Task<bool> zuktocqx(MailInfo MailInfo)
        {
            this.zmdwoalj(MailInfo);
            var response = await this.zfyakgwk.zuuhwrdk();

            return GmailApiResponse.ParseMailInfo(response, false).Read;
        }

        internal async Task zkcsarls(MailInfo MailInfo)
        {
            // A seen message is passed false and an unseen one true, so each call flips the read
            // state.
            bool seen = (MailInfo.Flags & MailFlagsType.Seen) == MailFlagsType.Seen;

            await this.zssihxll(MailInfo, !seen);
        }

        internal async Task zmblrinl(MailInfo MailInfo, CategoryCollection category)
        {
            // The current categories are read first because the modify body is built from both the
            // old and the new set.
            CategoryCollection categories = await this.zssihxly(MailInfo);

            this.zmdwoalx();
            string url = string.Format("{0}messages/{1}/modify", this.zerkwdtv, MailInfo.UIDL);
            this.zmdwoalv(url, "POST", "application/json");

            await this.zfyakgwk.zuuhwrdh(zwjmhpxc.zodopeja(categories, category));
            await this.zfyakgwk.zuuhwrdk();

            // The local category set is updated only after the request and the response read have
            // both succeeded.
            MailInfo.Categories = category;
        }
    }
}
