/*
 * Implements the mail protocol handler over Exchange Web Services. Most operations check the
 * connected flag, open a fresh POST to the service URL, send a request built by EwsRequestBuilder,
 * and pass the response to EwsItemHandler or EwsResponseHandler for parsing. Connect must run
 * first: it creates the HTTP transport, stores the server, preloads the root folders and raises
 * the client's authorized and connected events. SelectFolder records the folder id, path and
 * public flag that GetMailCount and GetMailInfos use later. Close drops the transport and the
 * cached URL, so the next Connect rebuilds both.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

namespace IxneVexMail
{
    internal partial class ExchangeEWSProtocol : IMailProtocolHandler
    {
        private bool _isConnected;
        private MailServer _server;
        private HttpTransport _transport;
        private MailClient _client;
        /// <summary>
        /// Filled during Connect and handed out once by GetRootFolders, which then clears it so
        /// later calls query the server again.
        /// </summary>
        private Imap4Folder[] _rootFolders;
        /// <summary>
        /// Copied into every MailInfo that GetMailInfos returns.
        /// </summary>
        private bool _selectedFolderIsPublic;
        /// <summary>
        /// Service URL cached by BuildUrl on the first request; Close resets it to null so a new
        /// server gets a new URL.
        /// </summary>
        private string _url;

        public bool IsConnected
        {
            get { return _isConnected; }
            private set { _isConnected = value; }
        }

        public string SelectedFolder
        {
            get { return _selectedFolderPath; }
        }

        /// <summary>
        /// Defaults to Inbox, so mail counts and listings work before any SelectFolder call.
        /// </summary>
        private string _selectedFolderId = "Inbox";
        private string _selectedFolderPath = "Inbox";
        private string _subscriptionId = "";
        private string _watermark = "";

        public ExchangeEWSProtocol(MailClient client)
        {
            _client = client;
        }

        public void Append(Imap4Folder folder, byte[] mimeData)
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildCreateItem(_server, folder, mimeData, false));
            EwsItemHandler.CreateItem(_transport.ReadResponse());
        }

        public void Append(Imap4Folder folder, byte[] mimeData, string flags)
        {
            EnsureConnected();
            PrepareRequest();
            // Only the \Seen flag is used, matched case-insensitively anywhere in the string; for
            // example "(\Seen \Flagged)" gives true, and null flags give false.
            bool seen = flags != null && flags.ToLower().IndexOf("\\seen") != -1;
            _transport.SendCommand(EwsRequestBuilder.BuildCreateItem(_server, folder, mimeData, seen));
            EwsItemHandler.CreateItem(_transport.ReadResponse());
        }

        public void Append(Imap4Folder folder, byte[] mimeData, string flags, DateTime internalDate)
        {
            // The internal date is not sent; the item is created exactly as in the flags overload.
            Append(folder, mimeData, flags);
        }

        public void Close()
        {
            _url = null;
            IsConnected = false;
            // The null check lets Close run when nothing is open, as it does at the start of
            // Connect.
            if (_transport != null)
            {
                _transport.Close();
                _transport = null;
            }
        }

        public void Connect(MailServer server)
        {
            // The server and transport must be set before LoadRootFolders, because BuildUrl reads
            // the server address and PrepareRequest uses the transport. IsConnected is set only
            // after the load, so LoadRootFolders skips EnsureConnected, and a failed load leaves
            // the handler disconnected with no events raised.
            Close();
            _transport = new HttpTransport(_client, server);
            _server = server;
            _rootFolders = LoadRootFolders();
            IsConnected = true;
            _client.RaiseAuthorized();
            _client.RaiseConnected();
        }

        public void Copy(MailInfo info, Imap4Folder destFolder)
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildCopyItem(_server, info, destFolder));
            EwsItemHandler.CopyItem(_transport.ReadResponse());
        }

        public Imap4Folder CreateFolder(Imap4Folder parentFolder, string folderName)
        {
            EnsureConnected();
            PrepareRequest();
            // A null parent means the message root, used both for the request and for parsing the
            // created folder.
            _transport.SendCommand(EwsRequestBuilder.BuildCreateFolder(_server, parentFolder == null ? Imap4Folder.EWSMsgRoot : parentFolder, folderName));
            return EwsResponseHandler.ParseCreateFolder(parentFolder == null ? Imap4Folder.EWSMsgRoot : parentFolder, folderName, _transport.ReadResponse());
        }

        public void Delete(MailInfo info)
        {
            // Items already marked deleted cause no request; the flag is set only after the
            // response is handled without an exception.
            if (info.Deleted)
            {
                return;
            }

            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildDeleteItem(_server, info));
            EwsItemHandler.DeleteItem(_transport.ReadResponse());
            info.Deleted = true;
        }

        public void DeleteFolder(Imap4Folder folder)
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildDeleteFolder(_server, folder));
            EwsResponseHandler.ParseDeleteFolder(_transport.ReadResponse());
        }

        public bool ExamineFolder(Imap4Folder folder)
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildGetFolder(_server, folder.ServerPath));
            // The parser fills in the passed folder through the ref argument and returns its
            // result.
            return EwsResponseHandler.ParseGetFolder(_transport.ReadResponse(), ref folder);
        }

        public void Expunge()
        {
        }

        public Imap4Folder[] GetSubscribedFolders()
        {
            EnsureConnected();
            // Walks the whole folder hierarchy from the top level down.
            return LoadFolderTree(null).ToArray();
        }

        /// <summary>
        /// A null parentId asks for the top level. Each folder reporting children costs one more
        /// recursive request using its UID, and the subfolder list is assigned before
        /// RefreshSubFolders runs.
        /// </summary>
        private List<Imap4Folder> LoadFolderTree(string parentId)
        {
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildFindChildFolders(_server, parentId));
            List<Imap4Folder> folders = EwsResponseHandler.ParseFindPublicFolders(_transport.ReadResponse());
            for (int i = 0; i < folders.Count; i++)
            {
                Imap4Folder folder = folders[i];
                if (folder.HasChildren)
                {
                    folder.SubFolderList = LoadFolderTree(folder.UID);
                }
                folder.RefreshSubFolders();
            }
            return folders;
        }

        public Imap4Folder[] GetRootFolders()
        {
            // The first call after Connect returns the preloaded list without a request or a
            // connection check.
            if (_rootFolders != null)
            {
                Imap4Folder[] folders = _rootFolders;
                _rootFolders = null;
                return folders;
            }

            EnsureConnected();
            return LoadRootFolders();
        }

        private Imap4Folder[] LoadRootFolders()
        {
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildFindAllFolders(_server));
            return EwsResponseHandler.ParseFindFolders(_transport.ReadResponse()).ToArray();
        }

        public Mail GetMail(MailInfo info)
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildGetMimeContent(_server, info));
            byte[] content = EwsItemHandler.GetMimeContent(_transport.ReadMailText(info));
            Mail mail = _client.ParseMail(content);
            // Size is the byte length of the downloaded MIME content.
            info.Size = content.Length;
            // Copied only when known, so a null id never overwrites what the parsed mail holds.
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
            _transport.SendCommand(EwsRequestBuilder.BuildGetFolder(_server, _selectedFolderId));
            return EwsResponseHandler.ParseFolderTotalCount(_transport.ReadResponse());
        }

        public byte[] GetMailHeader(MailInfo info)
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildGetItemSummary(_server, info));
            return EwsItemHandler.GetHeaders(_transport.ReadResponse());
        }

        public MailInfo[] GetMailInfos(GetMailInfosParamType param)
        {
            EnsureConnected();
            // Without a range, count is -1, so remaining stays negative and the loop ends only
            // when FindItems returns false. With a range of start 0 and count 1200, pages of 500,
            // 500 and 200 are requested, and remaining goes 1200, 700, 200, 0. A range count of 0
            // sends no request.
            int offset = param.HasRange ? param.GetStartIndex() : 0;
            int count = param.HasRange ? param.GetCount() : -1;

            int remaining = count;
            int pageSize = 500;
            List<MailInfo> infos = new List<MailInfo>();
            while (remaining != 0)
            {
                // A positive remaining below 500 asks for exactly that many; otherwise, including
                // -1, the page is 500.
                int size = remaining > 0 && remaining < pageSize ? remaining : pageSize;
                PrepareRequest();
                _transport.SendCommand(EwsRequestBuilder.BuildFindItems(_server, _selectedFolderId, param, offset, size));
                int before = infos.Count;
                if (!EwsItemHandler.FindItems(_transport.ReadResponse(), ref infos))
                {
                    break;
                }

                int received = infos.Count - before;
                // The offset moves by the items actually received, not by the requested page size.
                offset += received;
                // Reached only for unbounded listing, since the loop exits when remaining is 0 and
                // bounded counts start positive.
                if (remaining <= 0)
                {
                    continue;
                }
                if (count <= 0)
                {
                    continue;
                }
                remaining -= received;
            }

            for (int i = 0; i < infos.Count; i++)
            {
                infos[i].EWSPublicFolder = _selectedFolderIsPublic;
            }
            return infos.ToArray();
        }

        public void Logout()
        {
            Close();
            _client.RaiseQuit();
        }

        public void MarkAsRead(MailInfo info, bool read)
        {
            // No request is sent when the state already matches; the local flag changes only after
            // the server update is handled.
            if (info.Read == read)
            {
                return;
            }

            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildSetReadFlag(_server, info, read));
            EwsItemHandler.UpdateItem(_transport.ReadResponse());
            info.Read = read;
        }

        public void Move(MailInfo info, Imap4Folder destFolder)
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildMoveItem(_server, info, destFolder));
            EwsItemHandler.MoveItem(_transport.ReadResponse());
        }

        public void RenameFolder(Imap4Folder folder, string newName)
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildRenameFolder(_server, folder, newName));
            EwsResponseHandler.ParseUpdateFolder(_transport.ReadResponse(), ref folder);
            // The local name changes only after the server response has been parsed without an
            // exception.
            folder.Rename(newName);
        }

        public void Noop()
        {
        }

        public void Quit()
        {
            Close();
            _client.RaiseQuit();
        }

        public void Reset()
        {
        }

        /// <summary>
        /// Sends no request; it only records the folder that later listings and counts query.
        /// </summary>
        public void SelectFolder(Imap4Folder folder)
        {
            EnsureConnected();
            _selectedFolderId = folder.UID;
            _selectedFolderPath = folder.FullPath;
            _selectedFolderIsPublic = folder.EWSPublicFolder;
        }

        private string Url
        {
            get
            {
                if (_url != null)
                {
                    return _url;
                }
                return BuildUrl();
            }
        }

        private string BuildUrl()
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
        /// Reports a missing connection as a SocketException with the NotConnected code.
        /// </summary>
        private void EnsureConnected()
        {
            if (!IsConnected)
            {
                throw new SocketException((int)SocketError.NotConnected);
            }
        }

        /// <summary>
        /// Every request opens a new POST and connects; this must come before SendCommand.
        /// </summary>
        private void PrepareRequest()
        {
            _transport.OpenPost(Url);
            _transport.Connect();
        }

        public CategoryCollection GetCategories(MailInfo info)
        {
            EnsureConnected();
            PrepareRequest();
            _transport.SendCommand(EwsRequestBuilder.BuildGetCategories(_server, info));
            // The categories are read from the response, and the ref argument also passes the item
            // to the parser.
            return EwsItemHandler.GetCategories(_transport.ReadResponse(), ref info);
        }
    }
}
