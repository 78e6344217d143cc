/*
 * Maps mail operations onto Microsoft Graph REST calls sent through an HttpTransport. Most
 * operations follow one pattern: build a URL from BaseUrl, call EnsureConnected, call SendRequest
 * with a method and content type, send an optional JSON or Base64 body, then read and parse the
 * response. _http is created only in Connect, so request methods depend on a prior Connect, and
 * Close discards the transport. GetMailCount and ListMailInfos read the selected folder id;
 * GetFolders and SelectFolder set it.
 */
#pragma warning disable 1591, 0168

using System;
using System.Collections.Generic;


namespace IxneVexMail
{
    internal partial class MsGraphProtocol : IMailProtocolHandler
    {
        /// <summary>
        /// Set to true only at the end of Connect, after VerifyInbox returns, and reset to false by
        /// Close.
        /// </summary>
        private bool _connected = false;
        public bool IsConnected
        {
            get { return _connected; }
            private set { _connected = value; }
        }
        private MailServer _server = null;
        private HttpTransport _http = null;

        private MailClient _client = null;

        private Imap4Folder[] _folders = null;
        /// <summary>
        /// Used as the folder segment in mailFolders/{id} URLs, so it targets the folder named
        /// inbox until GetFolders or SelectFolder replaces it with a folder UID.
        /// </summary>
        private string _selectedFolderId = "inbox";
        /// <summary>
        /// Full path of the selected folder, reported through DefaultFolderName; kept in step with _selectedFolderId.
        /// </summary>
        private string _selectedFolderPath = "inbox";
        public string DefaultFolderName
        {
            get
            {
                return _selectedFolderPath;
            }
        }

        private string _baseUrl = null;

        public MsGraphProtocol(MailClient oClient)
        {
            _client = oClient;
        }

        /// <summary>
        /// The response to the POST describes the newly created message, and its UIDL is what Move
        /// needs to relocate the message into oFolder. SendRequest must precede SendData, and
        /// SendData must precede ReadResponse.
        /// </summary>
        public void Append(Imap4Folder oFolder, byte[] oBuffer)
        {
            string body = null;
            MailInfo info = null;
            string url = String.Format("{0}messages", BaseUrl);
            EnsureConnected();

            SendRequest(url, "POST", "text/plain");
            body = Convert.ToBase64String(oBuffer);
            _http.SendData(body);
            info = GraphApi.ParseMailInfo(_http.ReadResponse(), false);
            Move(info, oFolder);
        }


        /// <summary>
        /// Both overloads delegate to the two-argument Append, which receives neither flags nor dt.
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
        /// The null check on _http lets Close run repeatedly, which Connect relies on when it
        /// starts a fresh session.
        /// </summary>
        public void Close()
        {
            _baseUrl = null;
            IsConnected = false;

            if (_http != null)
            {
                _http.Close();
                _http = null;
            }
        }

        /// <summary>
        /// Any earlier session is closed first. A GET on the inbox is made before the session is
        /// marked connected, so a failed request leaves IsConnected false.
        /// </summary>
        public void Connect(MailServer oServer)
        {
            Close();
            _http = new HttpTransport(_client, oServer);
            _server = oServer;
            VerifyInbox();
            IsConnected = true;
            _client.RaiseConnected();
            _client.RaiseAuthorized();
        }

        /// <summary>
        /// Besides returning the full folder tree, this resets the selected folder to the top-level
        /// folder named inbox, if one is found.
        /// </summary>
        public Imap4Folder[] GetFolders()
        {
            EnsureConnected();
            return ListChildFolders(null, true).ToArray();
        }

        private void VerifyInbox()
        {
            string url = String.Format("{0}mailFolders/inbox", BaseUrl);
            SendRequest(url, "GET", null);
            _http.ReadResponse();
        }

        /// <summary>
        /// A null or empty pFolderUid lists root folders; otherwise it lists the children of that
        /// folder. Each call makes one request of up to 128 entries. It recurses into any folder
        /// whose HasChildren is set, so SubFolderList is filled before RefreshSubFolders runs.
        /// </summary>
        private List<Imap4Folder> ListChildFolders(string pFolderUid, bool topLevel)
        {
            string url = 
                !String.IsNullOrEmpty(pFolderUid) ? 
                String.Format("{0}mailFolders/{1}/childFolders?$top=128", BaseUrl, pFolderUid) : 
                String.Format("{0}mailFolders?$top=128", BaseUrl);

            SendRequest(url, "GET", null);
            List<Imap4Folder> folders = GraphFolderParser.ParseFolders(_http.ReadResponse());
            for (int i = 0; i < folders.Count; i++)
            {
                Imap4Folder f = folders[i];
                if (f.HasChildren)
                {
                    f.SubFolderList = ListChildFolders(f.UID, false);
                }

                f.RefreshSubFolders();

                if (topLevel)
                {
                    // The comparison ignores case, so a top-level folder named "Inbox" matches.
                    // Nested folders are never checked because topLevel is false in recursive
                    // calls.
                    if (String.Compare(f.Name, "inbox", true) == 0)
                    {
                        this._selectedFolderPath = f.FullPath;
                        this._selectedFolderId = f.UID;
                    }
                }
            }

            return folders;
        }

        /// <summary>
        /// The destination folder's UID goes in the JSON body, and the source message's UIDL goes
        /// in the URL.
        /// </summary>
        public void Copy(MailInfo oInfo, Imap4Folder oNewFolder)
        {
            string url = String.Format("{0}messages/{1}/copy", BaseUrl, oInfo.UIDL);
            EnsureConnected();
            SendRequest(url, "POST", "application/json");
            _http.SendCommand(GraphMessageRequest.CopyJson(oNewFolder.UID));
            _http.ReadResponse();
        }

        public Imap4Folder CreateFolder(Imap4Folder oFolder, string folderName)
        {
            string url = null;
            // A null parent creates a root-level folder; otherwise the folder is created under
            // oFolder's UID.
            if (oFolder == null)
            {
                url = String.Format("{0}mailFolders", BaseUrl);
            }
            else
            {
                url = String.Format("{0}mailFolders/{1}/childFolders", BaseUrl, oFolder.UID);
            }

            EnsureConnected();
            SendRequest(url, "POST", "application/json");
            _http.SendCommand(GraphFolderRequest.CreateFolderJson(folderName));
            return GraphFolderParser.ParseFolder(_http.ReadResponse());
        }

        public void Delete(MailInfo oInfo)
        {
            string url = String.Format("{0}messages/{1}", BaseUrl, oInfo.UIDL);
            EnsureConnected();
            SendRequest(url, "DELETE", null);
            _http.ReadResponse();
        }

        public void DeleteFolder(Imap4Folder folder)
        {
            string url = String.Format("{0}mailFolders/{1}", BaseUrl, folder.UID);
            EnsureConnected();
            SendRequest(url, "DELETE", null);
            _http.ReadResponse();

        }

        /// <summary>
        /// Any exception, whether from EnsureConnected, the request or the response, is turned into
        /// false.
        /// </summary>
        public bool ExamineFolder(Imap4Folder folder)
        {
            try
            {
                string url = String.Format("{0}mailFolders/{1}", BaseUrl, folder.UID);
                EnsureConnected();
                SendRequest(url, "GET", null);
                _http.ReadResponse();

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

        /// <summary>
        /// oInfo.Categories is replaced with a new collection holding the same items as the
        /// returned one, so earlier categories on oInfo are dropped.
        /// </summary>
        public CategoryCollection GetMailCategories(MailInfo oInfo)
        {
            string url = String.Format("{0}messages/{1}/?$select=categories", BaseUrl, oInfo.UIDL);
            EnsureConnected();
            SendRequest(url, "GET", null);
            CategoryCollection cs = GraphFolderParser.ParseCategories(_http.ReadResponse());
            oInfo.Categories = new CategoryCollection();
            for (int i = 0; i < cs.Count; i++)
            {
                oInfo.Categories.Add(cs[i]);
            }
            return cs;
        }

        /// <summary>
        /// Always throws; this handler offers no subscription list.
        /// </summary>
        public Imap4Folder[] GetSubscribedFolders()
        {
            throw new Exception("MsGraphApi protocol doesn't support this method!");
        }

        public Mail GetMail(MailInfo oInfo)
        {
            // The $value endpoint returns the raw message. oInfo.Size is then set from the byte
            // count of that download.
            string url = string.Format("{0}messages/{1}/$value", BaseUrl, oInfo.UIDL);
            EnsureConnected();
            SendRequest(url, "GET", null);
            byte[] buffer = _http.ReadMailData(oInfo);
            var oMail = _client.ParseMail(buffer);
            oInfo.Size = buffer.Length;
            return oMail;
        }

        /// <summary>
        /// Counts only the selected folder, not the whole mailbox.
        /// </summary>
        public int GetMailCount()
        {
            string url = String.Format("{0}mailFolders/{1}", BaseUrl, this._selectedFolderId);
            EnsureConnected();
            SendRequest(url, "GET", null);
            return GraphFolderParser.ParseTotalItemCount(_http.ReadResponse());

        }

        public byte[] GetMailHeader(MailInfo oInfo)
        {
            string url = String.Format("{0}messages/{1}/?$select=internetMessageHeaders,from,toRecipients,ccRecipients", BaseUrl, oInfo.UIDL);
            EnsureConnected();
            SendRequest(url, "GET", null);
            return GraphApi.ParseHeaderFields(_http.ReadResponse());
        }

        public MailInfo[] GetMailInfos(GetMailInfosParamType param)
        {
            return ListMailInfos(param, false);
        }

        /// <summary>
        /// GetMailInfos calls this with withDetails false, giving the short field list and pages of
        /// 500. With true, the pages hold 100.
        /// </summary>
        private MailInfo[] ListMailInfos(GetMailInfosParamType param, bool withDetails)
        {
            this.EnsureConnected();

            string selects = withDetails
                ? "id,isRead,receivedDateTime,subject,sender,from,replyTo,toRecipients,ccRecipients,internetMessageId"
                : "id,isRead";

            // Option flags extend the field list. For example, GetCategories plus GetFollowUpFlag
            // without details gives "id,isRead,categories,flag".
            if ((param.GetMailInfosOptions & GetMailInfosOptionType.GetCategories) == GetMailInfosOptionType.GetCategories)
            {
                selects += ",categories";
            }

            if ((param.GetMailInfosOptions & GetMailInfosOptionType.GetFollowUpFlag) == GetMailInfosOptionType.GetFollowUpFlag)
            {
                selects += ",flag";
            }

            // IncludeAllFolders queries messages directly under BaseUrl, across all folders.
            // Otherwise the query is scoped to mailFolders/{selected id}/.
            string folders = (param.GetMailInfosOptions & GetMailInfosOptionType.IncludeAllFolders) == GetMailInfosOptionType.IncludeAllFolders ?
                this.BaseUrl :
                String.Format("{0}mailFolders/{1}/", this.BaseUrl, this._selectedFolderId);

            string url = string.Format("{0}messages?{1}{2}&$select={3}&{4}", 
                folders, 
                param.BuildGraphQuery(), 
                "$expand=singleValueExtendedProperties($filter=Id eq 'LONG 0x0E08')", // PR_MESSAGE_SIZE 0x0E08
                selects,
                withDetails ? "$top=100" : "$top=500");

            List<MailInfo> mailInfos = new List<MailInfo>();
            // ParseList appends each page to mailInfos and returns the next page URL. A null or
            // empty result ends the loop.
            while (!String.IsNullOrEmpty(url))
            {
                SendRequest(url, "GET", null);
                url = GraphApi.ParseList(_http.ReadResponse(), withDetails, ref mailInfos);
            }

            return mailInfos.ToArray();
        }

        /// <summary>
        /// Same as Quit: closes the session, then raises the quit event.
        /// </summary>
        public void Logout()
        {
            Close();
            _client.RaiseQuit();
        }

        /// <summary>
        /// No request is sent when the local flag already matches. oInfo.Read is updated only after
        /// the server response has been read, so a failed request leaves it unchanged.
        /// </summary>
        public void MarkAsRead(MailInfo oInfo, bool bValue)
        {
            if (oInfo.Read == bValue)
            {
                return;
            }

            string url = String.Format("{0}messages/{1}/", BaseUrl, oInfo.UIDL);
            EnsureConnected();
            SendRequest(url, "PATCH", "application/json");
            _http.SendCommand(GraphMessageRequest.ReadFlagJson(bValue));
            _http.ReadResponse();
            oInfo.Read = bValue;
        }

        /// <summary>
        /// The target folder's UID goes in the JSON body. Append also uses this to place newly
        /// created messages.
        /// </summary>
        public void Move(MailInfo oInfo, Imap4Folder oFolder)
        {
            string url = String.Format("{0}messages/{1}/move", BaseUrl, oInfo.UIDL);
            EnsureConnected();
            SendRequest(url, "POST", "application/json");
            _http.SendCommand(GraphMessageRequest.MoveJson(oFolder.UID));
            _http.ReadResponse();
        }

        public void Noop()
        {
        }

        public void Quit()
        {
            Close();
            _client.RaiseQuit();
        }

        /// <summary>
        /// The local folder object is renamed only after the server response has been read.
        /// </summary>
        public void RenameFolder(Imap4Folder oFolder, string newfolderName)
        {
            string url = String.Format("{0}mailFolders/{1}", BaseUrl, oFolder.UID);
            EnsureConnected();
            SendRequest(url, "PATCH", "application/json");
            _http.SendCommand(GraphFolderRequest.RenameFolderJson(newfolderName));
            _http.ReadResponse();
            oFolder.Rename(newfolderName);
        }

        public void Reset()
        {
        }

        /// <summary>
        /// No request is made; only the local selection used by GetMailCount and ListMailInfos
        /// changes.
        /// </summary>
        public void SelectFolder(Imap4Folder oFolder)
        {
            EnsureConnected();
            _selectedFolderId = oFolder.UID;
            _selectedFolderPath = oFolder.FullPath;
        }
    }
}
