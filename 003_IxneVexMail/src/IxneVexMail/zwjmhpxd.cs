#pragma warning disable 1591, 0168

using System;
using System.Collections.Generic;


namespace IxneVexMail
{
    internal partial class MsGraphProtocol : IMailProtocolHandler
    {
        private bool zvpyqcpk = false;
        public bool IsConnected
        {
            get { return zvpyqcpk; }
            private set { zvpyqcpk = value; }
        }
        private MailServer zvpyqcpl = null;
        private zwjmhpxs zvpyqcpm = null;

        private MailClient zvpyqcpn = null;

        private Imap4Folder[] zvpyqcpo = null;
        /// <summary>
        /// Folder id used in folder-scoped requests; starts as the well-known name "inbox" until a
        /// listing or a selection replaces it with a real id.
        /// </summary>
        private string zvpyqcpp = "inbox";
        /// <summary>
        /// Full path of the selected folder, reported through DefaultFolderName; kept in step with zvpyqcpp.
        /// </summary>
        private string zvpyqcpq = "inbox";
        public string DefaultFolderName
        {
            get
            {
                return zvpyqcpq;
            }
        }

        private string zvpyqcpr = null;

        public MsGraphProtocol(MailClient oClient)
        {
            zvpyqcpn = oClient;
        }

        /// <summary>
        /// Uploads raw message bytes as base64 text to the mailbox messages collection, then moves
        /// the created message into the target folder. The upload and the move are two requests, so
        /// a failed move leaves the message where it was created.
        /// </summary>
        public void Append(Imap4Folder oFolder, byte[] oBuffer)
        {
            string body = null;
            MailInfo info = null;
            string url = String.Format("{0}messages", zserjuwh);
            zcyaioyn();

            zcyaioyl(url, "POST", "text/plain");
            body = Convert.ToBase64String(oBuffer);
            zvpyqcpm.zuuhwrcn(body);
            info = GraphApi.ParseMailInfo(zvpyqcpm.zuuhwrcp(), false);
            Move(info, oFolder);
        }


        /// <summary>
        /// Flags and date are accepted but not passed on; the message is stored the same way as the
        /// two-argument overload.
        /// </summary>
        public void Append(Imap4Folder oFolder, byte[] oBuffer, string flags)
        {
            Append(oFolder, oBuffer);
        }

        public void Append(Imap4Folder oFolder, byte[] oBuffer, string flags, DateTime dt)
        {
            Append(oFolder, oBuffer);
        }

        /// <summary>
        /// Drops the session state and releases the transport object; calling it with nothing open
        /// is harmless because the transport is checked for null.
        /// </summary>
        public void Close()
        {
            zvpyqcpr = null;
            IsConnected = false;

            if (zvpyqcpm != null)
            {
                zvpyqcpm.zuuhwrcu();
                zvpyqcpm = null;
            }
        }

        /// <summary>
        /// Any earlier session is closed first. A GET on the inbox is made before the session is
        /// marked connected, so a failed request leaves IsConnected false.
        /// </summary>
        public void Connect(MailServer oServer)
        {
            Close();
            zvpyqcpm = new zwjmhpxs(zvpyqcpn, oServer);
            zvpyqcpl = oServer;
            zcyaioyi();
            IsConnected = true;
            zvpyqcpn.RaiseConnected();
            zvpyqcpn.RaiseAuthorized();
        }

        public Imap4Folder[] GetFolders()
        {
            zcyaioyn();
            return zcyaioyj(null, true).ToArray();
        }

        private void zcyaioyi()
        {
            string url = String.Format("{0}mailFolders/inbox", zserjuwh);
            zcyaioyl(url, "GET", null);
            zvpyqcpm.zuuhwrcp();
        }

        private List<Imap4Folder> zcyaioyj(string pFolderUid, bool topLevel)
        {
            string url = 
                !String.IsNullOrEmpty(pFolderUid) ? 
                String.Format("{0}mailFolders/{1}/childFolders?$top=128", zserjuwh, pFolderUid) : 
                String.Format("{0}mailFolders?$top=128", zserjuwh);

            zcyaioyl(url, "GET", null);
            List<Imap4Folder> folders = GraphFolderParser.ParseFolders(zvpyqcpm.zuuhwrcp());
            for (int i = 0; i < folders.Count; i++)
            {
                Imap4Folder f = folders[i];
                // Recurses into child folders so the returned tree is complete; each level asks
                // for at most 128 folders.
                if (f.HasChildren)
                {
                    f.SubFolderList = zcyaioyj(f.UID, false);
                }

                f.RefreshSubFolders();

                // Only top-level folders can replace the selected inbox id and path; a child
                // folder named "inbox" is ignored. The comparison ignores case.
                if (topLevel)
                {
                    if (String.Compare(f.Name, "inbox", true) == 0)
                    {
                        this.zvpyqcpq = f.FullPath;
                        this.zvpyqcpp = f.UID;
                    }
                }
            }

            return folders;
        }

        public void Copy(MailInfo oInfo, Imap4Folder oNewFolder)
        {
            string url = String.Format("{0}messages/{1}/copy", zserjuwh, oInfo.UIDL);
            zcyaioyn();
            zcyaioyl(url, "POST", "application/json");
            zvpyqcpm.zuuhwrcl(GraphMessageRequest.CopyJson(oNewFolder.UID));
            zvpyqcpm.zuuhwrcp();
        }

        public Imap4Folder CreateFolder(Imap4Folder oFolder, string folderName)
        {
            string url = null;
            if (oFolder == null)
            {
                url = String.Format("{0}mailFolders", zserjuwh);
            }
            else
            {
                url = String.Format("{0}mailFolders/{1}/childFolders", zserjuwh, oFolder.UID);
            }

            zcyaioyn();
            zcyaioyl(url, "POST", "application/json");
            zvpyqcpm.zuuhwrcl(GraphFolderRequest.CreateFolderJson(folderName));
            return GraphFolderParser.ParseFolder(zvpyqcpm.zuuhwrcp());
        }

        public void Delete(MailInfo oInfo)
        {
            string url = String.Format("{0}messages/{1}", zserjuwh, oInfo.UIDL);
            zcyaioyn();
            zcyaioyl(url, "DELETE", null);
            zvpyqcpm.zuuhwrcp();
        }

        public void DeleteFolder(Imap4Folder folder)
        {
            string url = String.Format("{0}mailFolders/{1}", zserjuwh, folder.UID);
            zcyaioyn();
            zcyaioyl(url, "DELETE", null);
            zvpyqcpm.zuuhwrcp();

        }

        /// <summary>
        /// Returns false on any failure of the GET, not only when the folder is absent.
        /// </summary>
        public bool ExamineFolder(Imap4Folder folder)
        {
            try
            {
                string url = String.Format("{0}mailFolders/{1}", zserjuwh, folder.UID);
                zcyaioyn();
                zcyaioyl(url, "GET", null);
                zvpyqcpm.zuuhwrcp();

                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Expunge()
        {
        }

        public CategoryCollection GetMailCategories(MailInfo oInfo)
        {
            string url = String.Format("{0}messages/{1}/?$select=categories", zserjuwh, oInfo.UIDL);
            zcyaioyn();
            zcyaioyl(url, "GET", null);
            CategoryCollection cs = GraphFolderParser.ParseCategories(zvpyqcpm.zuuhwrcp());
            // Replaces the categories on the info with a fresh copy of what the server returned.
            oInfo.Categories = new CategoryCollection();
            for (int i = 0; i < cs.Count; i++)
            {
                oInfo.Categories.Add(cs[i]);
            }
            return cs;
        }

        public Imap4Folder[] GetSubscribedFolders()
        {
            throw new Exception("MsGraphApi protocol doesn't support this method!");
        }

        public Mail GetMail(MailInfo oInfo)
        {
            string url = string.Format("{0}messages/{1}/$value", zserjuwh, oInfo.UIDL);
            zcyaioyn();
            zcyaioyl(url, "GET", null);
            byte[] buffer = zvpyqcpm.zuuhwrct(oInfo);
            var oMail = zvpyqcpn.ParseMail(buffer);
            // Size is taken from the downloaded bytes, which may differ from the size reported in
            // the listing.
            oInfo.Size = buffer.Length;
            return oMail;
        }

        /// <summary>
        /// Counts messages in the selected folder, not the whole mailbox.
        /// </summary>
        public int GetMailCount()
        {
            string url = String.Format("{0}mailFolders/{1}", zserjuwh, this.zvpyqcpp);
            zcyaioyn();
            zcyaioyl(url, "GET", null);
            int ic = GraphFolderParser.ParseTotalItemCount(zvpyqcpm.zuuhwrcp());
            return ic;

        }

        public byte[] GetMailHeader(MailInfo oInfo)
        {
            string url = String.Format("{0}messages/{1}/?$select=internetMessageHeaders,from,toRecipients,ccRecipients", zserjuwh, oInfo.UIDL);
            zcyaioyn();
            zcyaioyl(url, "GET", null);
            var m = zvpyqcpm.zuuhwrcp();
            return GraphApi.ParseHeaderFields(m);
        }

        public MailInfo[] GetMailInfos(GetMailInfosParamType param)
        {
            return zcyaioyk(param, false);
        }

        private MailInfo[] zcyaioyk(GetMailInfosParamType param, bool withDetails)
        {
            this.zcyaioyn();

            string selects = withDetails
                ? "id,isRead,receivedDateTime,subject,sender,from,replyTo,toRecipients,ccRecipients,internetMessageId"
                : "id,isRead";

            if ((param.GetMailInfosOptions & GetMailInfosOptionType.GetCategories) == GetMailInfosOptionType.GetCategories)
            {
                selects += ",categories";
            }

            if ((param.GetMailInfosOptions & GetMailInfosOptionType.GetFollowUpFlag) == GetMailInfosOptionType.GetFollowUpFlag)
            {
                selects += ",flag";
            }

            // With IncludeAllFolders the query runs against the whole mailbox root; otherwise it
            // is scoped to the folder whose id is currently selected.
            string folders = (param.GetMailInfosOptions & GetMailInfosOptionType.IncludeAllFolders) == GetMailInfosOptionType.IncludeAllFolders ?
                this.zserjuwh :
                String.Format("{0}mailFolders/{1}/", this.zserjuwh, this.zvpyqcpp);

            // The expand clause asks for the extended property 0x0E08 so each message's size
            // arrives with the listing; the detailed listing asks 100 per page, the short one 500.
            string url = string.Format("{0}messages?{1}{2}&$select={3}&{4}", 
                folders, 
                param.BuildGraphQuery(), 
                "$expand=singleValueExtendedProperties($filter=Id eq 'LONG 0x0E08')", // PR_MESSAGE_SIZE 0x0E08
                selects,
                withDetails ? "$top=100" : "$top=500");

            List<MailInfo> mailInfos = new List<MailInfo>();
            // Follows the next-page link returned with each response until none is left, so one
            // call collects every page; results accumulate in the shared list.
            while (!String.IsNullOrEmpty(url))
            {
                zcyaioyl(url, "GET", null);
                url = GraphApi.ParseList(zvpyqcpm.zuuhwrcp(), withDetails, ref mailInfos);
            }

            return mailInfos.ToArray();
        }

        public void Logout()
        {
            Close();
            zvpyqcpn.RaiseQuit();
        }

        /// <summary>
        /// Skips the request when the cached read state already matches; the cache is updated only
        /// after the server call returns.
        /// </summary>
        public void MarkAsRead(MailInfo oInfo, bool bValue)
        {
            if (oInfo.Read == bValue)
            {
                return;
            }

            string url = String.Format("{0}messages/{1}/", zserjuwh, oInfo.UIDL);
            zcyaioyn();
            zcyaioyl(url, "PATCH", "application/json");
            zvpyqcpm.zuuhwrcl(GraphMessageRequest.ReadFlagJson(bValue));
            zvpyqcpm.zuuhwrcp();
            oInfo.Read = bValue;
        }

        public void Move(MailInfo oInfo, Imap4Folder oFolder)
        {
            string url = String.Format("{0}messages/{1}/move", zserjuwh, oInfo.UIDL);
            zcyaioyn();
            zcyaioyl(url, "POST", "application/json");
            zvpyqcpm.zuuhwrcl(GraphMessageRequest.MoveJson(oFolder.UID));
            zvpyqcpm.zuuhwrcp();
        }

        public void Noop()
        {
        }

        public void Quit()
        {
            Close();
            zvpyqcpn.RaiseQuit();
        }

        public void RenameFolder(Imap4Folder oFolder, string newfolderName)
        {
            string url = String.Format("{0}mailFolders/{1}", zserjuwh, oFolder.UID);
            zcyaioyn();
            zcyaioyl(url, "PATCH", "application/json");
            zvpyqcpm.zuuhwrcl(GraphFolderRequest.RenameFolderJson(newfolderName));
            zvpyqcpm.zuuhwrcp();
            // The local folder name is changed only after the server accepts the rename.
            oFolder.Rename(newfolderName);
        }

        public void Reset()
        {
        }

        /// <summary>
        /// Only local state changes; no request checks that the folder still exists.
        /// </summary>
        public void SelectFolder(Imap4Folder oFolder)
        {
            zcyaioyn();
            zvpyqcpp = oFolder.UID;
            zvpyqcpq = oFolder.FullPath;
        }
    }
}
