/*
 * Wraps the Microsoft Graph mail REST endpoints behind the Protocol members, so MailClient can
 * work with messages and folders over HTTP. Each operation builds a URL prefixed with zowicuuj,
 * calls EnsureConnected and SendRequest, optionally sets a body on the shared m_rs session, and
 * then reads the response with GetResponseBody or ReadResponseBytes. Connect must run first to
 * create m_rs, and InternalLogout closes and clears it. GetFolders also finds the root inbox
 * folder and records its id and path, which GetQuota and GetMailInfos later use in their URLs.
 */
using System;
using System.Collections.Generic;

namespace IxneVexMail
{
    internal partial class MsGraphApi : Protocol
    {
        private bool m_connected;
        private MailServer m_Server;
        private MsGraphHttpSession m_rs;
        private MailClient m_mailClient;
        private Imap4Folder[] m_folders;
        private string m_accessToken;

        public bool IsConnected
        {
            get
            {
                return m_connected;
            }
            private set
            {
                m_connected = value;
            }
        }

        public string InboxFullPath
        {
            get
            {
                return m_inboxfullpath;
            }
        }


        /// <summary>
        /// Stays "inbox" until GetFolders finds a root folder named inbox, so GetQuota and
        /// inbox-only GetMailInfos use this literal segment before then.
        /// </summary>
        private string m_inboxfolderid = "inbox";
        private string m_inboxfullpath = "inbox";

        public MsGraphApi(MailClient client)
        {
            this.m_mailClient = client;
        }

        /// <summary>
        /// The mailbox bytes are Base64-encoded and sent as text/plain. The response is parsed into
        /// a MailInfo, and a second request then moves that new message into the target folder.
        /// </summary>
        public void Restore(Imap4Folder folder, byte[] mailbox)
        {
            string strRequ = String.Format("{0}messages", zowicuuj);

            EnsureConnected();
            string strEncodedMailBox = System.Convert.ToBase64String(mailbox);
            SendRequest(strRequ, "POST", "text/plain");
            // The body is set after SendRequest and before GetResponseBody, the same order the
            // other POST and PATCH methods use.
            m_rs.SetHttpBodyText(strEncodedMailBox);

            // update folder
            MailInfo info = MsGraphApiConfig.ParseMailInfoFromString(m_rs.GetResponseBody(), false);
            Move(info, folder);
        }

        public void Restore(Imap4Folder folder, byte[] mailbox, string uidl)
        {
            Restore(folder, mailbox);
        }

        public void Restore(Imap4Folder folder, byte[] mailbox, string uidl, DateTime delivered_date)
        {
            Restore(folder, mailbox);
        }

        /// <summary>
        /// Clears the token and the connected flag first, then closes the session if one exists, so
        /// calling it twice or before any Connect is harmless.
        /// </summary>
        public void InternalLogout()
        {
            m_accessToken = null;
            IsConnected = false;

            if (m_rs != null)
            {
                m_rs.Close();
                m_rs = null;
            }
        }

        public void Connect(MailServer server)
        {
            // Any previous session is torn down so that m_rs always belongs to the server passed
            // in.
            InternalLogout();

            m_rs = new MsGraphHttpSession(m_mailClient, server);
            m_Server = server;

            // The inbox request must complete before IsConnected becomes true and the events are
            // raised. If it throws, the flag stays false.
            OpenInbox();

            IsConnected = true;

            m_mailClient.RaiseConnectedEvent();
            m_mailClient.RaiseAuthorizedEvent();
        }

        public Imap4Folder[] GetFolders()
        {
            EnsureConnected();
            return ListChildFolders(null, true).ToArray();
        }

        /// <summary>
        /// The GET only checks that the inbox can be reached with this session. Its response body
        /// is read and discarded.
        /// </summary>
        private void OpenInbox()
        {
            SendRequest(string.Format("{0}mailFolders/inbox", zowicuuj), "GET", null);
            m_rs.GetResponseBody();
        }

        /// <summary>
        /// Walks the folder tree depth first. A null or empty pfolderid lists the top level, and
        /// any other id lists that folder's children. Each request asks for at most 128 folders
        /// through $top=128.
        /// </summary>
        private List<Imap4Folder> ListChildFolders(string pfolderid, bool root)
        {
            string url = string.IsNullOrEmpty(pfolderid) ?
                string.Format("{0}mailFolders?$top=128", zowicuuj) :
                string.Format("{0}mailFolders/{1}/childFolders?$top=128", zowicuuj, pfolderid);

            SendRequest(url, "GET", null);

            List<Imap4Folder> list = MsGraphFolderParser.ParseMailFoldersFromString(m_rs.GetResponseBody());
            
            for (int i = 0; i < list.Count; i++)
            {
                Imap4Folder folder = list[i];
                if (folder.HasChildFolders)
                {
                    // Children are fetched before UpdateUID runs on the parent, so the whole
                    // subtree is attached when the parent's UID is refreshed.
                    folder.m_vFolders = ListChildFolders(folder.UID, false);
                }

                folder.UpdateUID();

                // Only top-level folders are checked, with a case-insensitive match, so a nested
                // folder named Inbox never replaces the recorded inbox id.
                if (root)
                {
                    if (string.Compare(folder.Name, "inbox", true) == 0)
                    {
                        m_inboxfullpath = folder.FullPath;
                        m_inboxfolderid = folder.UID;
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// The copy target is given by folder.UID in the JSON body, and the message is named by
        /// info.UIDL in the URL.
        /// </summary>
        public void Copy(MailInfo info, Imap4Folder folder)
        {
            string url = String.Format("{0}messages/{1}/copy", zowicuuj, info.UIDL);
            EnsureConnected();
            SendRequest(url, "POST", "application/json");
            m_rs.SetJsonBody(MsGraphMessageRequest.CopyRequestBody(folder.UID));
            m_rs.GetResponseBody();
        }

        /// <summary>
        /// A null parent creates a top-level folder. Otherwise the folder is created under
        /// parentFolder.UID, and the server's reply is parsed into the returned Imap4Folder.
        /// </summary>
        public Imap4Folder CreateFolder(Imap4Folder parentFolder, string strName)
        {
            string url = (parentFolder == null) ?
                String.Format("{0}mailFolders", zowicuuj) :
                String.Format("{0}mailFolders/{1}/childFolders", zowicuuj, parentFolder.UID);

            EnsureConnected();
            SendRequest(url, "POST", "application/json");

            m_rs.SetJsonBody(MsGraphFolderRequest.CreateRequestBody(strName));

            return MsGraphFolderParser.ParseMailFolderFromString(m_rs.GetResponseBody());
        }

        public void Delete(MailInfo info)
        {
            string strRequ = String.Format("{0}messages/{1}", zowicuuj, info.UIDL);
            EnsureConnected();
            SendRequest(strRequ, "DELETE", null);
            m_rs.GetResponseBody();
        }

        public void Delete(Imap4Folder folder)
        {
            string strRequ = String.Format("{0}mailFolders/{1}", zowicuuj, folder.UID);
            EnsureConnected();
            SendRequest(strRequ, "DELETE", null);
            m_rs.GetResponseBody();
        }

        /// <summary>
        /// Any exception, including one from EnsureConnected, turns into false, so callers cannot
        /// tell a missing folder apart from a lost connection.
        /// </summary>
        public bool Cd(Imap4Folder folder)
        {
            try
            {
                string strRequ = String.Format("{0}mailFolders/{1}", zowicuuj, folder.UID);
                EnsureConnected();
                SendRequest(strRequ, "GET", null);
                m_rs.GetResponseBody();

                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Noop()
        {
        }

        /// <summary>
        /// Only categories are selected. info.Categories is replaced with a new collection holding
        /// the same items, and the parsed collection itself is returned.
        /// </summary>
        public CategoryCollection ListCategoryInfos(MailInfo info)
        {
            string strRequ = String.Format("{0}messages/{1}/?$select=categories", zowicuuj, info.UIDL);
            EnsureConnected();
            SendRequest(strRequ, "GET", null);
            CategoryCollection cc = MsGraphFolderParser.ParseCategoryFromString(m_rs.GetResponseBody());

            info.Categories = new CategoryCollection();
            for (int i = 0; i < cc.Count; i++)
            {
                info.Categories.Add(cc[i]);
            }

            return cc;
        }

        /// <summary>
        /// Always throws, so folder discovery on this protocol has to go through GetFolders.
        /// </summary>
        public Imap4Folder[] ListFolders()
        {
            throw new Exception("MsGraphApi protocol doesn't support this method!");
        }

        /// <summary>
        /// The raw message is read through $value, and info.Size is overwritten with the number of
        /// bytes actually downloaded.
        /// </summary>
        public Mail GetMail(MailInfo info)
        {
            string strRequ = String.Format("{0}messages/{1}/$value", zowicuuj, info.UIDL);
            EnsureConnected();
            SendRequest(strRequ, "GET", null);
            
            byte[] binary = m_rs.ReadResponseBytes(info);
            Mail oMail = m_mailClient.GetMailFromBytes(binary);
            info.Size = binary.Length;
            return oMail;
        }

        /// <summary>
        /// Reads the folder resource of the recorded inbox id and lets the parser pull a quota
        /// number from it.
        /// </summary>
        public int GetQuota()
        {
            string strRequ = String.Format("{0}mailFolders/{1}", zowicuuj, m_inboxfolderid);
            EnsureConnected();
            SendRequest(strRequ, "GET", null);

            return MsGraphFolderParser.ParseQuotaFromString(m_rs.GetResponseBody());
        }

        public byte[] GetMailHeader(MailInfo info)
        {
            string strRequ = String.Format(
                "{0}messages/{1}/?$select=internetMessageHeaders,from,toRecipients,ccRecipients",
                zowicuuj,
                info.UIDL);

            EnsureConnected();
            SendRequest(strRequ, "GET", null);
            return MsGraphApiConfig.ParseMailHeaderFromString(m_rs.GetResponseBody());
        }

        public MailInfo[] GetMailInfos(GetMailInfosParamType param)
        {
            return InternalGetMailInfos(param, false);
        }

        /// <summary>
        /// With pop3var false, the base select is "id,isRead". With GetCategories and
        /// GetFollowUpFlag both set it becomes "id,isRead,categories,flag", and each page asks for
        /// $top=500. With pop3var true it asks for the longer field list at $top=100.
        /// </summary>
        private MailInfo[] InternalGetMailInfos(GetMailInfosParamType param, bool pop3var)
        {
            EnsureConnected();

            string strFilter = (pop3var) ?
                "id,isRead,receivedDateTime,subject,sender,from,replyTo,toRecipients,ccRecipients,internetMessageId" :
                "id,isRead";

            if ((param.GetMailInfosOptions & GetMailInfosOptionType.GetCategories) == GetMailInfosOptionType.GetCategories)
            {
                strFilter += ",categories";
            }

            if ((param.GetMailInfosOptions & GetMailInfosOptionType.GetFollowUpFlag) == GetMailInfosOptionType.GetFollowUpFlag)
            {
                strFilter += ",flag";
            }

            // IncludeAllFolders queries messages across the whole mailbox. Otherwise only the
            // recorded inbox folder is queried.
            string all_folder = ((param.GetMailInfosOptions & GetMailInfosOptionType.IncludeAllFolders) == GetMailInfosOptionType.IncludeAllFolders) ?
                zowicuuj :
                string.Format("{0}mailFolders/{1}/", zowicuuj, m_inboxfolderid);

            string url = string.Format("{0}messages?{1}{2}&$select={3}&{4}",
                all_folder,
                param.ToOdataQueryParameters(),
                @"$expand=singleValueExtendedProperties($filter=Id eq 'LONG 0x0E08')",
                strFilter,
                (pop3var) ? "$top=100" : "$top=500"                
            );

            List<MailInfo> list = new List<MailInfo>();

            // Paging loop: the parser appends each page to list and returns the next URL, and the
            // loop ends when that URL is null or empty.
            while (! String.IsNullOrEmpty(url))
            {
                SendRequest(url, "GET", null);
                url = MsGraphApiConfig.ParseMailInfosFromString(m_rs.GetResponseBody(), pop3var, ref list);
            }            

            return list.ToArray();
        }

        /// <summary>
        /// Closes the session and then raises the quit event. Close below does exactly the same.
        /// </summary>
        public void Quit()
        {
            InternalLogout();
            m_mailClient.RaiseQuitEvent();
        }

        public void Reset(MailInfo info, bool read)
        {
            // Nothing is sent when the local state already matches, so this check relies on
            // info.Read being current.
            if(info.Read == read)
            {
                return;
            }

            string strRequ = String.Format("{0}messages/{1}/", zowicuuj, info.UIDL);
            EnsureConnected();
            SendRequest(strRequ, "PATCH", "application/json");

            m_rs.SetJsonBody(MsGraphMessageRequest.ReadRequestBody(read));
            m_rs.GetResponseBody();

            // Updated only after the response is read, so a failed request leaves info.Read
            // unchanged.
            info.Read = read;
        }

        /// <summary>
        /// The destination is folder.UID in the JSON body. The response body is read but not used.
        /// </summary>
        public void Move(MailInfo info, Imap4Folder folder)
        {
            string url = string.Format("{0}messages/{1}/move", zowicuuj, info.UIDL);
            EnsureConnected();
            SendRequest(url, "POST", "application/json");
            m_rs.SetJsonBody(MsGraphMessageRequest.MoveRequestBody(folder.UID));
            m_rs.GetResponseBody();
        }

        public void SetEmailFollowUpFlag()
        {
        }

        public void Close()
        {
            InternalLogout();
            m_mailClient.RaiseQuitEvent();
        }

        public void Rename(Imap4Folder folder, string name)
        {
            string strRequ = String.Format("{0}mailFolders/{1}", zowicuuj, folder.UID);
            EnsureConnected();
            SendRequest(strRequ, "PATCH", "application/json");

            m_rs.SetJsonBody(MsGraphFolderRequest.RenameRequestBody(name));
            m_rs.GetResponseBody();

            // The local display name changes only after the server has accepted the rename.
            folder.SetDisplayName(name);
        }


        public void Logout()
        {
        }

    }
}
