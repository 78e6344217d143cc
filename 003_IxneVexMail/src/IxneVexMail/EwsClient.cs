namespace IxneVexMail
{
    using System;
    using System.Collections.Generic;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    /// <summary>
    /// Exchange Web Services protocol client.
    /// </summary>
    internal partial class ExchangeEWSProtocol
    {
#if SECOND_COPY // the state and members EwsProtocolClient.cs builds, some under other names (Connected = IsConnected, AppendMail = Append, RefreshFolder = ExamineFolder, GetFolderTree = GetSubscribedFolders, GetFolders = GetRootFolders), over the EwsHttpClient session it holds as HttpTransport
        private bool _connected;
        private MailServer _server;
        private EwsHttpClient _session;
        private MailClient _client;
        private Imap4Folder[] _cachedFolders;
        private bool _publicFolder;
        private string _url;
        private string _folderId = "Inbox";
        private string _folderPath = "Inbox";
        private string _subscriptionId = "";
        private string _watermark = "";

        public EwsClient(MailClient client)
        {
            _client = client;
        }

        public bool Connected
        {
            get
            {
                return _connected;
            }
            private set
            {
                _connected = value;
            }
        }

        public string SelectedFolderPath
        {
            get
            {
                return _folderPath;
            }
        }

        public void AppendMail(Imap4Folder folder, byte[] data)
        {
            EnsureConnected();
            PrepareRequest();
            _session.SendRawRequest(EwsItemRequest.CreateItem(_server, folder, data, false));
            EwsItemResponse.CheckCreateItem(_session.ReadResponse());
        }

        public void AppendMail(Imap4Folder folder, byte[] data, string flags)
        {
            EnsureConnected();
            PrepareRequest();
            // The \Seen test ignores case. Any other flags are not sent, and null flags mean
            // unread.
            bool seen = flags != null && flags.ToLower().IndexOf("\\seen") != -1;
            _session.SendRawRequest(EwsItemRequest.CreateItem(_server, folder, data, seen));
            EwsItemResponse.CheckCreateItem(_session.ReadResponse());
        }

        public void AppendMail(Imap4Folder folder, byte[] data, string flags, DateTime sentTime)
        {
            AppendMail(folder, data, flags);
        }

        /// <summary>
        /// Safe to call repeatedly. It also clears the cached URL so the next Connect rebuilds it.
        /// </summary>
        public void Close()
        {
            _url = null;
            Connected = false;
            if (_session != null)
            {
                _session.Close();
                _session = null;
            }
        }

        public void Connect(MailServer server)
        {
            Close();
            _server = server;
            _session = new EwsHttpClient(_client, server);
            _client.RaiseConnected();
            // Folders load before Connected is set. This works because LoadFolders does not call
            // EnsureConnected. A failure here leaves the client disconnected, and RaiseAuthorized
            // is not raised.
            _cachedFolders = LoadFolders();
            Connected = true;
            _client.RaiseAuthorized();
        }

        public void CopyMail(MailInfo info, Imap4Folder destFolder)
        {
            EnsureConnected();
            PrepareRequest();
            _session.SendRequest(EwsItemRequest.CopyItem(_server, info, destFolder));
            EwsItemResponse.CheckCopyItem(_session.ReadResponse());
        }

        public Imap4Folder CreateFolder(Imap4Folder parentFolder, string name)
        {
            EnsureConnected();
            PrepareRequest();
            // A null parent creates the folder under the EWS message root, and the same root is
            // passed to the parser.
            _session.SendRequest(EwsFolderRequest.CreateFolder(_server, parentFolder == null ? Imap4Folder.EWSMsgRoot : parentFolder, name));
            return EwsFolderResponse.ParseCreatedFolder(parentFolder == null ? Imap4Folder.EWSMsgRoot : parentFolder, name, _session.ReadResponse());
        }

        public void DeleteMail(MailInfo info)
        {
            // A message already marked deleted sends no request. The flag is set only after the
            // server confirms the delete.
            if (info.Deleted)
            {
                return;
            }

            EnsureConnected();
            PrepareRequest();
            _session.SendRequest(EwsItemRequest.DeleteItem(_server, info));
            EwsItemResponse.CheckDeleteItem(_session.ReadResponse());
            info.Deleted = true;
        }

        public void DeleteFolder(Imap4Folder folder)
        {
            EnsureConnected();
            PrepareRequest();
            _session.SendRequest(EwsFolderRequest.DeleteFolder(_server, folder));
            EwsFolderResponse.CheckDeleteFolder(_session.ReadResponse());
        }

        public bool RefreshFolder(Imap4Folder folder)
        {
            EnsureConnected();
            PrepareRequest();
            _session.SendRequest(EwsFolderRequest.GetFolder(_server, folder.ServerPath));
            return EwsFolderResponse.ParseFolder(_session.ReadResponse(), ref folder);
        }

        public void Expunge()
        {
        }

        public Imap4Folder[] GetFolderTree()
        {
            EnsureConnected();
            return FindFolders(null).ToArray();
        }

        private List<Imap4Folder> FindFolders(string parentId)
        {
            PrepareRequest();
            _session.SendRequest(EwsFolderRequest.FindFolders(_server, parentId));
            List<Imap4Folder> folders = EwsFolderResponse.ParseFindFolders(_session.ReadResponse());
            for (int i = 0; i < folders.Count; i++)
            {
                Imap4Folder folder = folders[i];
                if (folder.HasSubFolders)
                {
                    folder.SubFolderList = FindFolders(folder.UID);
                }
                folder.RefreshSubFolders();
            }

            return folders;
        }

        /// <summary>
        /// The first call after Connect returns the list loaded during Connect and drops it. Later
        /// calls send a fresh request.
        /// </summary>
        public Imap4Folder[] GetFolders()
        {
            if (_cachedFolders != null)
            {
                Imap4Folder[] folders = _cachedFolders;
                _cachedFolders = null;
                return folders;
            }

            EnsureConnected();
            return LoadFolders();
        }

        private Imap4Folder[] LoadFolders()
        {
            PrepareRequest();
            _session.SendRequest(EwsFolderRequest.GetFolders(_server));
            return EwsFolderResponse.ParseFolders(_session.ReadResponse()).ToArray();
        }

        public Mail GetMail(MailInfo info)
        {
            EnsureConnected();
            PrepareRequest();
            _session.SendRequest(EwsItemRequest.GetItem(_server, info));
            byte[] data = EwsItemResponse.GetMimeContent(_session.ReadMailResponse(info));
            // Size is replaced with the length of the downloaded MIME content.
            info.Size = data.Length;
            Mail mail = _client.ParseMail(data);
            // The conversation id comes from the listing, not from the parsed MIME, and is kept
            // only when present.
            if (info.MAPIConversationId != null)
            {
                mail.MAPIConversationId = info.MAPIConversationId;
            }

            return mail;
        }

        public int GetMailCount()
        {
            EnsureConnected();
            PrepareRequest();
            _session.SendRequest(EwsFolderRequest.GetFolder(_server, _folderId));
            return EwsFolderResponse.ParseMessageCount(_session.ReadResponse());
        }

        public byte[] GetMailHeader(MailInfo info)
        {
            EnsureConnected();
            PrepareRequest();
            _session.SendRequest(EwsItemRequest.GetItemHeader(_server, info));
            return EwsItemResponse.GetMimeHeader(_session.ReadResponse());
        }

        /// <summary>
        /// A request without a range gets a count of -1, meaning no limit. It is then fetched in
        /// pages of 500 until ParseFindItems returns false.
        /// </summary>
        public MailInfo[] GetMailInfos(GetMailInfosParamType param)
        {
            EnsureConnected();
            int offset = param.HasRange ? param.GetStartIndex() : 0;
            int count = param.HasRange ? param.GetCount() : -1;

            int remaining = count;
            int pageSize = 500;
            List<MailInfo> infos = new List<MailInfo>();

            while (remaining != 0)
            {
                int size = (remaining > 0 && remaining < pageSize) ? remaining : pageSize;

                PrepareRequest();
                _session.SendRequest(EwsItemRequest.FindItems(_server, _folderId, param, offset, size));
                int before = infos.Count;
                if (!EwsItemResponse.ParseFindItems(_session.ReadResponse(), ref infos))
                {
                    break;
                }

                int added = infos.Count - before;
                offset += added;
                // For an unlimited request, remaining stays negative, so only a false parse result
                // ends the loop.
                if (remaining <= 0)
                {
                    continue;
                }

                if (count <= 0)
                {
                    continue;
                }

                remaining -= added;
            }

            for (int i = 0; i < infos.Count; i++)
            {
                infos[i].IsInEWSPublicFolder = _publicFolder;
            }

            return infos.ToArray();
        }

        public void Quit()
        {
            Close();
            _client.RaiseQuit();
        }

        public void MarkAsRead(MailInfo info, bool read)
        {
            // Sends nothing when the local read state already matches. The local state changes
            // only after the update succeeds.
            if (info.Read == read)
            {
                return;
            }

            EnsureConnected();
            PrepareRequest();
            _session.SendRequest(EwsItemRequest.MarkAsRead(_server, info, read));
            EwsItemResponse.CheckUpdateItem(_session.ReadResponse());
            info.Read = read;
        }

        public void MoveMail(MailInfo info, Imap4Folder destFolder)
        {
            EnsureConnected();
            PrepareRequest();
            _session.SendRequest(EwsItemRequest.MoveItem(_server, info, destFolder));
            EwsItemResponse.CheckMoveItem(_session.ReadResponse());
        }

        public void RenameFolder(Imap4Folder folder, string newName)
        {
            EnsureConnected();
            PrepareRequest();
            _session.SendRequest(EwsFolderRequest.RenameFolder(_server, folder, newName));
            EwsFolderResponse.CheckRenameFolder(_session.ReadResponse(), ref folder);
            // The local name changes only after the server accepts the rename.
            folder.ApplyNewName(newName);
        }

        public void Reset()
        {
        }

        public void Logout()
        {
            Close();
            _client.RaiseQuit();
        }

        public void Noop()
        {
        }

        /// <summary>
        /// Later listing, counting and subscribing use the folder's UID rather than its path.
        /// </summary>
        public void SelectFolder(Imap4Folder folder)
        {
            EnsureConnected();
            _folderId = folder.UID;
            _folderPath = folder.FullPath;
            _publicFolder = folder.EWSPublicFolder;
        }

        private string ServiceUrl
        {
            get
            {
                if (_url != null)
                {
                    return _url;
                }

                return BuildServiceUrl();
            }
        }

        private string BuildServiceUrl()
        {
            string url = _server.Server;
            if (url.IndexOf("/") == -1)
            {
                url += "/ews/exchange.asmx";
            }

            if (string.Compare(url, 0, "http", 0, "http".Length) != 0)
            {
                url = _server.SSLConnection ? "https://" + url : "http://" + url;
            }

            _url = url;
            return _url;
        }

        /// <summary>
        /// Throws SocketException with NotConnected when Connect has not completed or after Close,
        /// Quit or Logout.
        /// </summary>
        private void EnsureConnected()
        {
            if (!Connected)
            {
                throw new SocketException((int)SocketError.NotConnected);
            }
        }

        /// <summary>
        /// Runs before every request: it points the session at the service URL and opens the
        /// connection.
        /// </summary>
        private void PrepareRequest()
        {
            _session.SetUrl(ServiceUrl);
            _session.Connect();
        }

        public CategoryCollection GetCategories(MailInfo info)
        {
            EnsureConnected();
            PrepareRequest();
            _session.SendRequest(EwsItemRequest.GetCategories(_server, info));
            return EwsItemResponse.ParseCategories(_session.ReadResponse(), ref info);
        }
#endif

        public void SetMailCategories(MailInfo info, CategoryCollection categories)
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildSetCategories(_server, info, categories));
            EwsItemHandler.SetCategories(_transport.ReadResponse(), ref categories, ref info);
        }

        public void SetMailFlags(MailInfo info, string flag)
        {
            EnsureConnected();
            PrepareRequest();
            string flagText = flag;
            // The first letter is upper-cased before sending, so "complete" is sent and stored as
            // "Complete". The rest of the text is left as is.
            if (!string.IsNullOrEmpty(flagText) && char.IsLower(flagText[0]))
            {
                char first = char.ToUpper(flagText[0]);
                flagText = string.Concat(first.ToString(), flagText.Substring(1));
            }

            _transport.SendCommand(EwsRequestBuilder.BuildSetFollowUpFlag(_server, info, flagText));
            EwsItemHandler.SetFollowUpFlag(_transport.ReadResponse(), ref info);
            info.FollowUpFlag = flagText;
        }

        public string GetMailFlags(MailInfo info)
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildGetFollowUpFlag(_server, info));
            return EwsItemHandler.GetFollowUpFlag(_transport.ReadResponse(), ref info);
        }

        public void ClearMailFlags(MailInfo info)
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildUpdateFlags(_server, info));
            EwsItemHandler.SetItemProperties(_transport.ReadResponse());
        }

        public void Undelete(MailInfo info)
        {
            throw new Exception("EWS protocol doesn't support this method!");
        }

        public void ChangeMailFlags(MailInfo info, string flags)
        {
            throw new Exception("EWS protocol doesn't support this method!");
        }

        public void SubscribeFolder(Imap4Folder folder)
        {
            throw new Exception("EWS protocol doesn't support this method!");
        }

        public void UnsubscribeFolder(Imap4Folder folder)
        {
            throw new Exception("EWS protocol doesn't support this method!");
        }

        public MailInfo[] SearchMail(string condition)
        {
            throw new Exception("EWS protocol doesn't support this method!");
        }

        public string SendCommand(string command)
        {
            throw new Exception("EWS protocol doesn't support this method!");
        }

        public string GetFolderStatus(Imap4Folder folder)
        {
            throw new Exception("EWS protocol doesn't support this method!");
        }

        public MailInfo[] GetMailInfosEx(GetMailInfosParamType param)
        {
            MailInfo[] infos = GetMailInfos(param);
            for (int i = 0; i < infos.Length; i++)
            {
                MailInfo info = infos[i];
                byte[] header = GetMailHeader(info);
                info.Envelope = Encoding.UTF8.GetString(header, 0, header.Length);
            }

            return infos;
        }

        public bool WaitNewMail(int timeoutSeconds)
        {
            int remaining = timeoutSeconds;
            int maxSlice = 60;
            while (remaining > 0)
            {
                int slice = remaining <= maxSlice ? remaining : maxSlice;
                if (WaitForEvents(slice))
                {
                    return true;
                }

                remaining -= slice;
            }

            return false;
        }

        private bool WaitForEvents(int seconds)
        {
            Subscribe(seconds);

            DateTime now = DateTime.Now;
            DateTime deadline = now.AddSeconds((double)seconds);
            now = DateTime.Now;
            // The first poll time is set 30 seconds in the past so the first GetEvents goes out at
            // once. After that it polls every 3 seconds, while RaiseIdle fires about every 100 ms.
            DateTime nextPoll = now.AddSeconds(-30d);
            bool found = false;
            bool timedOut = false;

            while (!found && !timedOut)
            {
                if (DateTime.Now > nextPoll)
                {
                    found = PollEvents();
                    now = DateTime.Now;
                    nextPoll = now.AddSeconds(3d);
                }

                _client.CheckTerminated();
                Thread.Sleep(100);
                timedOut = DateTime.Now >= deadline;
            }

            Unsubscribe();
            return found;
        }

        private bool PollEvents()
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildGetEvents(_server, _subscriptionId, _watermark));
            return EwsResponseHandler.ParseGetEvents(_transport.ReadResponse(), ref _watermark);
        }

        private void Subscribe(int seconds)
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildSubscribe(_server, _selectedFolderId, seconds / 60 + 5));
            // Stores the subscription id and starting watermark for PollEvents. ParseEvents
            // advances the watermark on each poll, so later polls only see newer events.
            EwsResponseHandler.ParseSubscribe(_transport.ReadResponse(), ref _subscriptionId, ref _watermark);
        }

        private void Unsubscribe()
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildUnsubscribe(_server, _subscriptionId));
            EwsResponseHandler.ParseUnsubscribe(_transport.ReadResponse());
        }
    }
}
