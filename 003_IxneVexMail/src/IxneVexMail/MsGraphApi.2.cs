/*
 * Reads mail and folder data from Microsoft Graph for an IMAP-style client class, turning REST
 * JSON replies into Imap4Folder lists, MailInfo arrays and header text. GetFoldersAsync rebuilds
 * the shared m_folderlist from every result page, and when a pattern picks exactly one folder it
 * can replace m_foldername with that folder's ID. GetMailInfosInteral builds its message URLs from
 * m_foldername, n_pos and m_maxretrieve and parses the replies with ValidateMessageFormat. After
 * each message fetch it calls VoteRequestResponseAsync, which checks and then clears n_response
 * and throws on a failed status. GetFolderIdAsync resolves names against a freshly fetched folder
 * list, and GetMailHeaderAsync fetches one message by folder and XUID.
 */
using IxneVexMail;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.Versioning;
using System.Linq;
using System.Collections.Generic;
using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal partial class MsGraphApi : Imap4
    {
        /// <summary>
        /// Always throws. The zero delay gives the method an await, so the exception is stored in
        /// the returned task and surfaces when the caller awaits it, not at the call itself.
        /// </summary>
        public async Task SetFlagsAsync(MailInfo info, string flags)
        {
            await Task.Delay(0);
            throw new Exception("MsGraphApi protocol doesn't support this method!");
        }

        /// <summary>
        /// Maps a folder name to a Graph folder ID and returns the input lowercased when nothing
        /// matches. The full folder list is fetched before any check, so even null, Inbox and Junk
        /// inputs cost a folder listing request and reset m_folderlist.
        /// </summary>
        public async Task<string> GetFolderIdAsync(string folder)
        {
            IList<Imap4Folder> folder_list = await GetFoldersAsync("", true);

            // Null or empty input yields an empty string; the folder list has already been
            // refreshed by this point.
            if(folder == null || string.IsNullOrEmpty(folder))
                return "";

            // Inbox is returned as written, not as an ID, because Graph accepts well-known folder
            // names in place of IDs in a mailFolders path.
            if (folder.ToLower() == SystemFolder.Inbox.ToLower())
                return folder;

            // Junk is mapped to Graph's well-known name for that folder rather than looked up in
            // the list.
            if (folder.ToLower() == SystemFolder.Junk.ToLower())
                return "junkemail";

            // All later comparisons use the lowercased input. Name and LocalName below are
            // lowercased before comparing.
            folder = folder.ToLower();

            // These names are compared with each folder's LocalName after spaces become
            // underscores on both sides. For example, the input "sent item" becomes "sent_item"
            // and matches a folder whose LocalName is "Sent Item" or "sent_item".
            string[] unicode_folders = { "draft", "sent item", "outbox", "deleted item", "outlook_conversation_history", "conversation history" };

            for (int i = 0; i < unicode_folders.Length; i++)
            {
                if (unicode_folders[i] == folder)
                {
                    for (int j = 0; j < folder_list.Count; j++)
                    {
                        // Only LocalName is tested here; Name is tried later in the general
                        // search.
                        if (folder_list[j].LocalName.ToLower().Replace(" ", "_") == unicode_folders[i].Replace(" ", "_"))
                            return folder_list[j].ID;
                    }

                    // No folder matched the table entry, so the search falls through to the
                    // general loop, where Name and LocalName are compared without any underscore
                    // rewriting.
                    break;
                }
            }

            // For each folder, Name is tried before LocalName, and the first folder in list order
            // with either match wins. LocalName can differ from Name for inbox, junk and archive
            // folders, so those folders have two names that can match.
            for (int i = 0; i < folder_list.Count; i++)
            {
                if(folder_list[i].Name.ToLower() == folder)
                    return folder_list[i].ID;

                if (folder_list[i].LocalName.ToLower() == folder)
                    return folder_list[i].ID;
            }

            // An unmatched name comes back lowercased. Callers receive a name, not an ID, and
            // cannot tell the two cases apart.
            return folder;
        }

        /// <summary>
        /// Public entry point for message lists. It never asks for message bodies.
        /// </summary>
        public async Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType paramType)
        {
            return await GetMailInfosInteral(paramType, false);
        }

        /// <summary>
        /// A null folder means the current folder and message, taken from m_foldername and m_xuid.
        /// Otherwise the folder's ID and XUID are used. The result is the Header of the parsed
        /// reply, or an empty string when the request returns null.
        /// </summary>
        public async Task<string> GetMailHeaderAsync(Imap4Folder folder)
        {
            string folder_name = string.Empty;
            string xuid = string.Empty;

            if (folder == null)
            {
                folder_name = m_foldername;
                xuid = m_xuid;
            }

            if (folder != null)
            {
                folder_name = folder.ID;
                xuid = folder.XUID;
            }

            string mailurl;

            // With a folder name, the message is addressed inside that folder; without one, it is
            // addressed through the mailbox-wide messages collection. Both queries select the body
            // and expand the same fixed set of extended properties that the list queries use.
            if (folder_name != null && folder_name.Length > 0)
                mailurl = n_beginPosURL + "mailFolders/" + folder_name + "/messages/" + xuid + "?$select=id,subject,from,toRecipients,ccRecipients,bccRecipients,isRead,isDraft,hasAttachments,sentDateTime,receivedDateTime,body&$expand=microsoft.graph.singleValueExtendedProperties($filter=id%20eq%20%27String%200x007D%27%20or%20id%20eq%20%270x3FF9%20Integer%27%20or%20id%20eq%20%270x3FF8%20BinaryArray%27%20or%20id%20eq%20%270x1035%20String%27%20or%20id%20eq%20%27String%200x1042%27%20or%20id%20eq%20%27String%200x1041%27%20or%20id%20eq%20%27String%200x0E08%27%20or%20id%20eq%20%27String%200x1039%27%20or%20id%20eq%20%27String%200x1046%27%20or%20id%20eq%20%271046%20SystemTime%27%20or%20id%20eq%20%27String%200x3007%27%20or%20id%20eq%20%27String%200x0C1E%27%20or%20id%20eq%20%27String%200x0070%27)";
            else
                mailurl = n_beginPosURL + "messages/" + xuid + "?$select=id,subject,from,toRecipients,ccRecipients,bccRecipients,isRead,isDraft,hasAttachments,sentDateTime,receivedDateTime,body&$expand=microsoft.graph.singleValueExtendedProperties($filter=id%20eq%20%27String%200x007D%27%20or%20id%20eq%20%270x3FF9%20Integer%27%20or%20id%20eq%20%270x3FF8%20BinaryArray%27%20or%20id%20eq%20%270x1035%20String%27%20or%20id%20eq%20%27String%200x1042%27%20or%20id%20eq%20%27String%200x1041%27%20or%20id%20eq%20%27String%200x0E08%27%20or%20id%20eq%20%27String%200x1039%27%20or%20id%20eq%20%27String%200x1046%27%20or%20id%20eq%20%271046%20SystemTime%27%20or%20id%20eq%20%27String%200x3007%27%20or%20id%20eq%20%27String%200x0C1E%27%20or%20id%20eq%20%27String%200x0070%27)";

            string jsonstr = await VoteRequestWithResponseAsync(mailurl, "GET", "", "", 3);

            if (jsonstr == null)
                return "";

            // A leading byte-order mark is removed so that the JSON parser sees the text starting
            // at its opening brace.
            if(jsonstr.StartsWith("\ufeff"))
                jsonstr = jsonstr.Substring(1);
                        
            var h = MsGraphMail.ParseMailHeaderOnly(jsonstr);

            return h.Header;
        }

        /// <summary>
        /// Builds one Graph query per paramType, sends it, parses the "value" array into MailInfo
        /// records and then runs the status check. Failures return an empty array in some cases and
        /// null in others, so callers must handle both. A failed status check throws instead of
        /// returning.
        /// </summary>
        private async Task<MailInfo[]> GetMailInfosInteral(GetMailInfosParamType paramType, bool requireBody)
        {
            string sstatus = string.Empty;
            MailInfo[] infos = null;

            // 0 adds no extra condition, 1 limits to unread mail and 2 limits to mail not deleted.
            // Only the Unseen and Undeleted search criteria change it.
            int urlfilter = 0;

            if (n_imap4Param.SearchCriteria == SearchCondition.Unseen)
                urlfilter = 1;

            if (n_imap4Param.SearchCriteria == SearchCondition.Undeleted)
                urlfilter = 2;

            // These mark the envelope of a Graph collection reply, {"value":[ ... ]}, which
            // ValidateMessageFormat uses to find the item array.
            string starttag = "{\"value\":[";
            string endtag = "]}";

            string mailurl_base = n_beginPosURL;

            // The folder segment uses m_foldername, which GetFoldersAsync may have already
            // replaced with a folder ID.
            if (m_foldername != null && m_foldername.Length > 0)
                mailurl_base += "/mailFolders/" + m_foldername + "/messages";
            else
                mailurl_base += "/messages";

            //no text body
            mailurl_base += "?$select=id,subject,from,toRecipients,ccRecipients,bccRecipients,isRead,isDraft,hasAttachments,sentDateTime,receivedDateTime,categories,flag";

            // The body field must be added right here, because it extends the comma list of
            // $select; after "&$expand" is appended it would land in the wrong parameter.
            if(requireBody)
                mailurl_base += ",body";

            mailurl_base += "&$expand=microsoft.graph.singleValueExtendedProperties($filter=id%20eq%20%27String%200x007D%27%20or%20id%20eq%20%270x3FF9%20Integer%27%20or%20id%20eq%20%270x3FF8%20BinaryArray%27%20or%20id%20eq%20%270x1035%20String%27%20or%20id%20eq%20%27String%200x1042%27%20or%20id%20eq%20%27String%200x1041%27%20or%20id%20eq%20%27String%200x0E08%27%20or%20id%20eq%20%27String%200x1039%27%20or%20id%20eq%20%27String%200x1046%27%20or%20id%20eq%20%271046%20SystemTime%27%20or%20id%20eq%20%27String%200x3007%27%20or%20id%20eq%20%27String%200x0C1E%27%20or%20id%20eq%20%27String%200x0070%27)";
            
            string mailurl;
            bool bHasMoreMsg = false;

            switch (paramType)
            {
                case GetMailInfosParamType.GetAllMail:
                    {
                        mailurl = mailurl_base;
                        
                        // Paging comes from shared state. For example, n_pos 20 and m_maxretrieve
                        // 10 add "&$skip=20&$top=10". A zero or negative value leaves out its
                        // parameter, so Graph applies its own default page size.
                        if (n_pos > 0)
                        {
                            mailurl += $"&$skip={n_pos}";
                        }

                        if(m_maxretrieve > 0)
                            mailurl += $"&$top={m_maxretrieve}";

                        string jsonstr = await VoteRequestWithResponseAsync(mailurl, "GET", "", "", 3);

                        if (jsonstr == null)
                            return new MailInfo[0];

                        // A nonzero result means the reply could not be parsed into items; infos
                        // is filled through the out parameter only on success.
                        var ret = ValidateMessageFormat(jsonstr, "", starttag, endtag, out sstatus, out infos, out int length);
                        
                        if (ret != 0)
                            return new MailInfo[0];

                        // Only the presence of the link key in the raw text is tested; its value
                        // is not read here.
                        if(!jsonstr.Contains("@odata.nextLink")) 
                            bHasMoreMsg = false;
                        else
                            bHasMoreMsg = true;

                        // The reply from m_nextlink replaces infos entirely instead of being
                        // merged with the first page. For example, n_pos 20 with 10 items and
                        // m_maxretrieve 10 gives 30 > 10, so the link is followed when a next link
                        // was reported. m_nextlink is only read in this method and must already
                        // hold a link.
                        if (bHasMoreMsg && n_pos != 0 && n_pos + infos.Length > m_maxretrieve)
                        {
                            mailurl = m_nextlink;

                            string jsonstr2 = await VoteRequestWithResponseAsync(mailurl, "GET", "", "", 3);

                            if (jsonstr2 == null)
                                return new MailInfo[0];

                            ret = ValidateMessageFormat(jsonstr2, "", starttag, endtag, out sstatus, out infos, out length);

                            if (ret != 0)
                                return new MailInfo[0];
                        }

                        // The status check throws on failure, so a list that has already been
                        // fetched is not returned in that case.
                        await VoteRequestResponseAsync();
                    }

                    break;
                case GetMailInfosParamType.GetMailAfter:
                    {
                        mailurl = mailurl_base;

                        if (urlfilter == 0)
                        {
                            // SearchTimeVal is copied into the URL as-is, so it must already be in
                            // a form Graph's filter accepts; nothing here encodes it.
                            mailurl += "&filter=receivedDateTime+gt+" + n_imap4Param.SearchTimeVal;
                        }
                        else if (urlfilter == 1)
                        {
                            mailurl += "&filter=receivedDateTime+gt+" + n_imap4Param.SearchTimeVal + "+and+isRead+eq+false";
                        }
                        else if (urlfilter == 2)
                        {
                            mailurl += "&filter=receivedDateTime+gt+" + n_imap4Param.SearchTimeVal + "+and+isDeleted+eq+false";
                        }

                        if (n_pos > 0)
                        {
                            mailurl += $"&$skip={n_pos}";
                        }

                        if (m_maxretrieve > 0)
                            mailurl += $"&$top={m_maxretrieve}";

                        string jsonstr = await VoteRequestWithResponseAsync(mailurl, "GET", "", "", 3);

                        if (jsonstr == null)
                            return null;

                        int ret = ValidateMessageFormat(jsonstr, "", starttag, endtag, out sstatus, out infos, out int length);

                        if (ret != 0)
                            return null;

                        if (!jsonstr.Contains("@odata.nextLink"))
                            bHasMoreMsg = false;
                        else
                            bHasMoreMsg = true;

                        // This branch does not require a next link in the reply; it relies only on
                        // m_nextlink being non-empty.
                        if (n_pos != 0 && n_pos + infos.Length > m_maxretrieve)
                        {
                            if (m_nextlink != null && m_nextlink.Length > 0)
                            {
                                mailurl = m_nextlink;
                                string notused_jsonstr2 = await VoteRequestWithResponseAsync(mailurl, "GET", "", "", 3);

                                if (notused_jsonstr2 == null)
                                    return null;

                                ret = ValidateMessageFormat(jsonstr, "", starttag, endtag, out sstatus, out infos, out length);

                                if (ret != 0)
                                    return null;
                            }
                        }

                        await VoteRequestResponseAsync();
                    }

                    break;
                case GetMailInfosParamType.GetUnreadMail:
                    {
                        mailurl = mailurl_base;

                        if (urlfilter == 0)
                        {
                            // Cases 0 and 1 build the same filter, since unread mail is already
                            // required in this mode.
                            mailurl += "&filter=receivedDateTime+gt+" + n_imap4Param.SearchTimeVal + "+and+isRead+eq+false";
                        }
                        else if (urlfilter == 1)
                        {
                            mailurl += "&filter=receivedDateTime+gt+" + n_imap4Param.SearchTimeVal + "+and+isRead+eq+false";
                        }
                        else if (urlfilter == 2)
                        {

                            // Case 2 also excludes deleted items, on top of the unread condition.
                            mailurl += "&filter=receivedDateTime+gt+" + n_imap4Param.SearchTimeVal + "+and+isRead+eq+false+and+isDeleted+eq+false";
                        }

                        if (n_pos > 0)
                        {
                            mailurl += $"&$skip={n_pos}";
                        }

                        if (m_maxretrieve > 0)
                            mailurl += $"&$top={m_maxretrieve}";

                        string jsonstr = await VoteRequestWithResponseAsync(mailurl, "GET", "", "", 3);

                        if (jsonstr == null)
                            return null;

                        int ret = ValidateMessageFormat(jsonstr, "", starttag, endtag, out sstatus, out infos, out int length);

                        if (ret != 0)
                            return null;

                        if(!jsonstr.Contains("@odata.nextLink")) 
                            bHasMoreMsg = false;
                        else 
                            bHasMoreMsg = true;

                        if (n_pos != 0 && n_pos + infos.Length > m_maxretrieve)
                        {
                            if (m_nextlink != null && m_nextlink.Length > 0)
                            {
                                mailurl = m_nextlink;
                                string notused_jsonstr2 = await VoteRequestWithResponseAsync(mailurl, "GET", "", "", 3);

                                if (notused_jsonstr2 == null)
                                    return null;

                                ret = ValidateMessageFormat(jsonstr, "", starttag, endtag, out sstatus, out infos, out length);

                                if (ret != 0)
                                    return null;
                            }
                        }

                        await VoteRequestResponseAsync();
                    }

                    break;
                // Asks for a count and the single oldest message first. If more are wanted, the
                // rest are fetched with a second request that skips that one message.
                case GetMailInfosParamType.GetOldestMail:
                    {
                        if (m_foldername != null && m_foldername.Length > 0)
                        {
                            mailurl = n_beginPosURL + "/mailFolders/" + m_foldername + "/messages";
                        }
                        else
                        {
                            mailurl = n_beginPosURL + "/messages";
                        }

                        mailurl += "?$count=true&$top=1";
                        mailurl += "&$select=id,subject,from,toRecipients,ccRecipients,bccRecipients,isRead,isDraft,hasAttachments,sentDateTime,receivedDateTime,categories,flag";

                        if(requireBody)
                            mailurl += ",body";

                        mailurl += "&$expand=microsoft.graph.singleValueExtendedProperties($filter=id%20eq%20%27String%200x007D%27%20or%20id%20eq%20%270x3FF9%20Integer%27%20or%20id%20eq%20%270x3FF8%20BinaryArray%27%20or%20id%20eq%20%270x1035%20String%27%20or%20id%20eq%20%27String%200x1042%27%20or%20id%20eq%20%27String%200x1041%27%20or%20id%20eq%20%27String%200x0E08%27%20or%20id%20eq%20%27String%200x1039%27%20or%20id%20eq%20%27String%200x1046%27%20or%20id%20eq%20%271046%20SystemTime%27%20or%20id%20eq%20%27String%200x3007%27%20or%20id%20eq%20%27String%200x0C1E%27%20or%20id%20eq%20%27String%200x0070%27)";
                        mailurl += "&$orderby=receivedDateTime+asc";
                        string jsonstr = await VoteRequestWithResponseAsync(mailurl, "GET", "", "", 3);

                        if (jsonstr == null)
                            return null;

                        // The count is read from the raw text. The scan skips non-digits after the
                        // key and then reads a digit run, so "\"@odata.count\": 42," gives 42.
                        // Without the key, m_mailcount keeps whatever value it held before.
                        int pos = jsonstr.IndexOf("\"@odata.count\":");

                        if (pos > 0)
                        {
                            pos += "\"@odata.count\":".Length;
                            while (jsonstr.Length > pos && (jsonstr[pos] < '0' || jsonstr[pos] > '9'))
                                pos++;

                            int start_pos = pos;

                            while (jsonstr.Length > pos && jsonstr[pos] >= '0' && jsonstr[pos] <= '9')
                                pos++;

                            string count_value = jsonstr.Substring(start_pos, pos - start_pos);
                            m_mailcount = Convert.ToInt32(count_value);
                        }

                        // Parsing happens only for a positive count, so infos stays null when the
                        // folder is empty.
                        if (m_mailcount > 0)
                        {
                            int ret = ValidateMessageFormat(jsonstr, "", starttag, endtag, out sstatus, out infos, out int length);

                            if (ret != 0)
                                return null;
                        }

                        await VoteRequestResponseAsync();

                        // An empty folder returns an empty array, even though the status check has
                        // already run.
                        if (m_mailcount <= 0)
                            return new MailInfo[0];

                        // With no limit, or with nothing parsed, the first reply is returned as it
                        // is, which is at most one message because of $top=1.
                        if (m_maxretrieve <= 0 || infos == null)
                            return infos;

                        int total = infos.Length;

                        // With $top=1, this truncation applies only when m_maxretrieve is 1.
                        if (m_maxretrieve <= infos.Length)
                        {
                            total = m_maxretrieve;
                            var newinfos = new MailInfo[total];
                            Array.Copy(infos, newinfos, total);
                            infos = newinfos;
                            return infos;
                        }

                        // The second query reuses mailurl_base, so it keeps the same $select,
                        // optional body and $expand. The $skip=1 leaves out the message already
                        // fetched, and $top asks for m_maxretrieve items, of which only
                        // m_maxretrieve - total are kept.
                        mailurl = mailurl_base;

                        if (m_foldername != null && m_foldername.Length.Equals(0))
                            mailurl += "&$orderby=receivedDateTime+asc&$skip=1";
                        else
                            mailurl += "&$orderby=receivedDateTime+asc&$skip=1";

                        mailurl += $"&$top={m_maxretrieve}";
                        jsonstr = await VoteRequestWithResponseAsync(mailurl, "GET", "", "", 3);

                        if (jsonstr == null)
                            return new MailInfo[0];

                        int ret2 = ValidateMessageFormat(jsonstr, "", starttag, endtag, out sstatus, out var infos2, out int length2);

                        if (ret2 != 0)
                            return new MailInfo[0];

                        // The merged length is the first result plus the second page, capped at
                        // m_maxretrieve.
                        // For example, total 1 and a second page of 5 give 5 items; the last item
                        // of the second page is dropped, so the count stays at m_maxretrieve.
                        int extra = Math.Min(infos2.Length, m_maxretrieve - total);
                        var infos3 = new MailInfo[total + extra];
                        // The first result goes at the front and the second page is appended after
                        // it at offset total, so the merged array stays in oldest-first order.
                        for (int i = 0; i < total; ++i)
                        {
                            infos3[i] = infos[i];
                        }

                        infos = infos3;
                        Array.Copy(infos2, 0, infos, total, extra);
                        // The second fetch gets its own status check; the one above covered only
                        // the first request.
                        await VoteRequestResponseAsync();
                    }

                    break;
                // Mirrors GetOldestMail with descending order, so the first item is the newest
                // message and the second page continues with older mail.
                case GetMailInfosParamType.GetNewestMail:
                    {
                        if (m_foldername != null && m_foldername.Length > 0)
                            mailurl = n_beginPosURL + "/mailFolders/" + m_foldername + "/messages";
                        else
                            mailurl = n_beginPosURL + "/messages";

                        mailurl += "?$count=true&$top=1";
                        mailurl += "&$select=id,subject,from,toRecipients,ccRecipients,bccRecipients,isRead,isDraft,hasAttachments,sentDateTime,receivedDateTime,categories,flag";

                        if (requireBody)
                            mailurl += ",body";

                        mailurl += "&$expand=microsoft.graph.singleValueExtendedProperties($filter=id%20eq%20%27String%200x007D%27%20or%20id%20eq%20%270x3FF9%20Integer%27%20or%20id%20eq%20%270x3FF8%20BinaryArray%27%20or%20id%20eq%20%270x1035%20String%27%20or%20id%20eq%20%27String%200x1042%27%20or%20id%20eq%20%27String%200x1041%27%20or%20id%20eq%20%27String%200x0E08%27%20or%20id%20eq%20%27String%200x1039%27%20or%20id%20eq%20%27String%200x1046%27%20or%20id%20eq%20%271046%20SystemTime%27%20or%20id%20eq%20%27String%200x3007%27%20or%20id%20eq%20%27String%200x0C1E%27%20or%20id%20eq%20%27String%200x0070%27)";
                        mailurl += "&$orderby=receivedDateTime+desc";

                        string jsonstr = await VoteRequestWithResponseAsync(mailurl, "GET", "", "", 3);

                        if (jsonstr == null)
                            return null;

                        // Same count scan as in GetOldestMail; the count updates m_mailcount,
                        // which is shared with the other modes.
                        int pos = jsonstr.IndexOf("\"@odata.count\":");

                        if (pos > 0)
                        {
                            pos += "\"@odata.count\":".Length;

                            while (jsonstr.Length > pos && (jsonstr[pos] < '0' || jsonstr[pos] > '9'))
                                pos++;

                            int start_pos = pos;

                            while (jsonstr.Length > pos && jsonstr[pos] >= '0' && jsonstr[pos] <= '9')
                                pos++;

                            string count_value = jsonstr.Substring(start_pos, pos - start_pos);
                            m_mailcount = Convert.ToInt32(count_value);
                        }

                        if (m_mailcount > 0)
                        {
                            int ret = ValidateMessageFormat(jsonstr, "", starttag, endtag, out sstatus, out infos, out int length);

                            if (ret != 0)
                                return null;
                        }

                        await VoteRequestResponseAsync();

                        if (m_mailcount <= 0)
                            return new MailInfo[0];

                        if (m_maxretrieve <= 0 || infos == null)
                            return infos;

                        int total = infos.Length;

                        if (m_maxretrieve <= infos.Length)
                        {
                            total = m_maxretrieve;
                            var newinfos = new MailInfo[total];
                            Array.Copy(infos, newinfos, total);
                            infos = newinfos;
                            return infos;
                        }

                        // The second page skips the newest message, which the first query already
                        // returned.
                        mailurl = mailurl_base;

                        if (m_foldername != null && m_foldername.Length.Equals(0))
                            mailurl += "&$orderby=receivedDateTime+desc&$skip=1";
                        else
                            mailurl += "&$orderby=receivedDateTime+desc&$skip=1";

                        mailurl += $"&$top={m_maxretrieve}";

                        jsonstr = await VoteRequestWithResponseAsync(mailurl, "GET", "", "", 3);

                        if (jsonstr == null)
                            return new MailInfo[0];

                        int ret2 = ValidateMessageFormat(jsonstr, "", starttag, endtag, out sstatus, out var infos2, out int length2);

                        if (ret2 != 0)
                            return new MailInfo[0];

                        // For example, with m_maxretrieve 4, one first item and a second page of
                        // 2, extra is min(2, 3) = 2, giving 3 items from newest to older.
                        int extra = Math.Min(infos2.Length, m_maxretrieve - total);
                        var infos3 = new MailInfo[total + extra];

                        for (int i = 0; i < total; ++i)
                        {
                            infos3[i] = infos[i];
                        }

                        infos = infos3;
                        Array.Copy(infos2, 0, infos, total, extra);
                        await VoteRequestResponseAsync();
                    }

                    break;
                // Unread mail in the current folder, oldest first, with no time bound. Unlike the
                // other paged modes, it ignores any next link.
                case GetMailInfosParamType.GetUnreadMailNotInSearchFolder:
                    {
                        mailurl = mailurl_base;

                        // This condition replaces the search-criteria filter, so urlfilter has no
                        // effect in this mode.
                        mailurl += "&filter=isRead+eq+false";
                        mailurl += "&$orderby=receivedDateTime+asc";

                        if (n_pos > 0)
                        {
                            mailurl += $"&$skip={n_pos}";
                        }

                        if (m_maxretrieve > 0)
                            mailurl += $"&$top={m_maxretrieve}";

                        string jsonstr = await VoteRequestWithResponseAsync(mailurl, "GET", "", "", 3);

                        if (jsonstr == null)
                            return new MailInfo[0];

                        int ret = ValidateMessageFormat(jsonstr, "", starttag, endtag, out sstatus, out infos, out int length);

                        if (ret != 0)
                            return new MailInfo[0];

                        await VoteRequestResponseAsync();
                    }

                    break;
                default:
                    infos = await GetMailInfosInteral(paramType, false);
                    break;
            }

            return infos;
        }

        /// <summary>
        /// Rebuilds m_folderlist from every page of the mailFolders collection. It returns that
        /// same shared list whatever the pattern is; the pattern only decides whether m_foldername
        /// is rewritten to a folder ID.
        /// </summary>
        private async Task<List<Imap4Folder>> GetFoldersAsync(string pattern, bool bSilent)
        {
            // Clearing first means the list holds only the latest fetch. Because the returned
            // object is m_folderlist itself, a caller holding it sees it emptied by the next call.
            m_folderlist.Clear();

            string url = n_beginPosURL + "/mailFolders";

            string jsonResponse = await VoteRequestWithResponseAsync(url, "GET", null, "text/plain", 10);

            // Property names are matched without regard to case. The ignore setting affects only
            // serialization, not this read.
            Folders graphFolders = JsonSerializer.Deserialize<Folders>(jsonResponse,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });

            // Follows paging links until a page has none. The link is the text between the first
            // pair of double quotes after the key.
            int pos = jsonResponse.IndexOf("\"@odata.nextLink\":");

            while (pos >= 0)
            {
                pos += "\"@odata.nextLink\":".Length;
                while (jsonResponse.Length > pos && jsonResponse[pos] != '\"')
                    pos++;

                pos++;

                int start_pos = pos;
                while (jsonResponse.Length > pos && jsonResponse[pos] != '\"')
                    pos++;

                string link_url = jsonResponse.Substring(start_pos, pos - start_pos);

                string jsonResponse2 = await VoteRequestWithResponseAsync(link_url, "GET", null, "text/plain", 10);

                Folders graphFolders2 = JsonSerializer.Deserialize<Folders>(jsonResponse2,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true,
                    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
                });

                // Items from later pages are appended to the first page's value list, and pages
                // with no items add nothing.
                if (graphFolders2.value != null && graphFolders2.value.Count > 0)
                {
                    foreach (var item in graphFolders2.value)
                    {
                        graphFolders.value.Add(item);
                    }
                }

                // Each next link is looked up in the page just fetched, so the loop ends at the
                // first page that has no link.
                pos = jsonResponse2.IndexOf("\"@odata.nextLink\":");
            }

            foreach (FolderItem folder in graphFolders.value)
            {
                // Name and LocalName both start as the display name, and FullName adds a leading
                // slash.
                Imap4Folder favFolder = new(0x01)
                {
                    ID = folder.id,
                    TotalMails = folder.totalItemCount,
                    UnreadMails = folder.unreadItemCount,
                    Name = folder.displayName,
                    LocalName = folder.displayName,
                    FullName = "/" + folder.displayName
                };

                // Three well-known folders get fixed English LocalNames whatever their display
                // name is. GetFolderIdAsync and the pattern match below compare against these
                // names.
                switch (folder.wellKnownName)
                {
                    case "inbox":
                        favFolder.LocalName = "Inbox";
                        break;
                    case "junkemail":
                        favFolder.LocalName = "Junk Email";
                        break;
                    case "archive":
                        favFolder.LocalName = "Archive";
                        break;
                    default:
                        break;
                }

                m_folderlist.Add(favFolder);
            }

            // An empty pattern, "*" or "%" returns the full list and leaves m_foldername
            // unchanged.
            if(pattern == null || pattern.Length == 0 || pattern == "*" || pattern == "%") 
                return m_folderlist;

            var pattern_list = new List<Imap4Folder>();
            int i;
            for (i = 0; i < m_folderlist.Count; ++i)
            {
                // Any other pattern is treated as a .NET regular expression against LocalName, and
                // IsMatch succeeds on a match anywhere. For example, "Inbox" also matches "Old
                // Inbox".
                if (System.Text.RegularExpressions.Regex.IsMatch(m_folderlist[i].LocalName, pattern))
                {
                    pattern_list.Add(m_folderlist[i]);
                }
            }

            // m_foldername is rewritten only when exactly one folder matches and its Name equals
            // m_foldername. Later URL building then uses the ID instead of the display name.
            if (pattern_list.Count == 1)
            {
                if (pattern_list[0].Name == m_foldername)
                    m_foldername = pattern_list[0].ID;  //update foldername with id
            }
            
            return m_folderlist;
        }

        /// <summary>
        /// Status check run after message fetches. It sends a GET to m_inbox, then consumes
        /// n_response by reading and clearing it, and throws unless that text contains
        /// "responseCode:200".
        /// </summary>
        private async Task VoteRequestResponseAsync()
        {
            await VoteRequestWithResponseAsync(m_inbox, "GET", "", "text/plain", 0);

            string result = n_response;
            // Clearing the response means each status check sees only the reply from its own
            // request, not a leftover success from an earlier check.
            n_response = "";

            int l = result.IndexOf("responseCode:200");

            if (result == "" || l < 0)
            {
                throw new Exception("No response!");
            }
        }
    }
}
