/*
 * Speaks to an Exchange mailbox over WebDAV through an HttpTransport, mapping mail-client
 * operations onto HTTP verbs such as PROPFIND, SEARCH, MKCOL, MOVE, COPY, PROPPATCH and POLL. Each
 * server call first opens a request through PutMail, may then add headers or send an XML body, and
 * finally reads the response. The mailbox root URL, the current folder id and path, and the folder
 * list fetched at connect time are kept in fields and shared by the folder and message calls.
 * Connect must run first, since nearly every public operation goes through CheckDisconnected.
 * New-mail waiting subscribes to the current folder, polls it every few seconds and unsubscribes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Security.Authentication;

namespace IxneVexMail
{
	internal partial class ExchangeWebDAVProtocol : IMailProtocolHandler
	{
		private bool m_bConnected;
		private MailServer m_oServer;
		private HttpTransport m_oTransport;
		/// <summary>
		/// Owns the events raised on connect, authorize and quit, parses downloaded mail, and is
		/// asked for termination while waiting.
		/// </summary>
		private MailClient m_oMailClient;
		/// <summary>
		/// Folder list built during Connect; GetFolders hands it out once and then clears it.
		/// </summary>
		private Imap4Folder[] m_cachedFolders;		
		/// <summary>
		/// Mailbox root URL built lazily by GetAllFolderUrl; Close resets it so a new server gets a
		/// new root.
		/// </summary>
		private string m_AllFolderUrl;

		public bool Connected
		{
			get
			{
				return m_bConnected;
			}
			private set
			{
				m_bConnected = value;
			}
		}

		public string FolderPath
		{
			get
			{
				return m_folderPath;
			}
		}

		/// <summary>
		/// Current folder used by GetMailCount, GetMailInfos and the notification calls; replaced
		/// by the inbox found at the root or by SelectFolder.
		/// </summary>
		private string m_FolderID = "Inbox";
		private string m_folderPath = "Inbox";
		/// <summary>
		/// Set from the SUBSCRIBE response and echoed in the POLL and UNSUBSCRIBE headers.
		/// </summary>
		private string m_SubscriptionId = "";
		private int m_LifeTime = 60;

		public ExchangeWebDAVProtocol(MailClient clt)
		{
			m_oMailClient = clt;
		}

		/// <summary>
		/// Close runs first so a reconnect drops the old transport and cached root URL. The folder
		/// listing runs while Connected is still false, so GetAllFolders takes the GetMyFolders
		/// path that can fall back to forms login.
		/// </summary>
		public void Connect(MailServer srv)
		{
            Close();

            m_oTransport = new HttpTransport(m_oMailClient, srv);
            m_oServer = srv;
            m_cachedFolders = GetAllFolders();       
            Connected = true;

            m_oMailClient.RaiseConnected();
            m_oMailClient.RaiseAuthorized();
        }

        string GetName()
        {
            return Guid.NewGuid().ToString() + ".eml";
        }

        public void Append(Imap4Folder toFolder, byte[] buffer)
		{
			string mailPath;

            CheckDisconnected();

			// The folder UID is used as a URL prefix, so the new message becomes a child resource
			// of that folder.
			mailPath = string.Format("{0}{1}", toFolder.UID, GetName());

            PutMail(mailPath, "PUT", "message/rfc822");

            // The body is written only after PutMail has opened the PUT request.
            m_oTransport.SendData(buffer);

            m_oTransport.ReadResponse();
		}

        public void Append(Imap4Folder toFolder, byte[] buffer, string destUid)
		{
            Append(toFolder, buffer);
		}

        public void Append(Imap4Folder toFolder, byte[] buffer, string destUid, DateTime destTime)
        {
            Append(toFolder, buffer);
        }

        public void Close()
		{
			m_AllFolderUrl = null;

			Connected = false;

			if(m_oTransport != null)
			{
				m_oTransport.Close();
				m_oTransport = null;
			}
		}

        public void Copy(MailInfo emailInfo, Imap4Folder toFolder)
		{
			string mailPath;
			
			CheckDisconnected();

			// COPY needs a Destination header, which SetDestination adds to the request that
			// PutMail has just opened.
			PutMail(emailInfo.UIDL, "COPY", null);

			mailPath = string.Format("{0}{1}", toFolder.UID, GetName());

            SetDestination(mailPath);

            m_oTransport.ReadResponse();
		}

		/// <summary>
		/// Creates the folder.
		/// </summary>
		/// <param name="folder">Create the folder under this folder. If null, create the folder under the root.</param>
		/// <param name="subFolderName">The name of the folder which you want to create.</param>
        /// <returns>The Imap4Folder data object</returns>
        public Imap4Folder CreateFolder(Imap4Folder folder, string subFolderName)
		{			
			CheckDisconnected();

			string url = (folder == null) ? string.Format("{0}/", AllFolderUrl) : folder.UID;

			url += subFolderName;
			url += "/";

			PutMail(url, "MKCOL", "text/xml");

			m_oTransport.ReadResponse();

			// A second request reads back the folder just created so the returned Imap4Folder
			// holds its server properties.
			PutMail(url, "PROPFIND", "text/xml");

			m_oTransport.SendCommand(WebDavQueryBuilder.BuildPropFindQuery());

			return DavFolderParser.ParseFolder(m_oTransport.ReadResponse(), folder);
		}

		/// <summary>
		/// Deletes the mail temporary.
		/// </summary>
		/// <param name="ei">Email info.</param>
		public void Delete(MailInfo ei)
		{
			// An item already marked deleted is skipped without a server round trip.
			if (ei.Deleted == true) //Already deleted
				return;

			CheckDisconnected();
			
			string mailUrl;
			
			mailUrl = ei.UIDL;
			PutMail(mailUrl, "DELETE", "text/xml");

            m_oTransport.ReadResponse();
			
			// Set only after the response is read, so if ReadResponse throws the item keeps its
			// earlier state.
			ei.Deleted = true;
			
		}

        public void DeleteFolder(Imap4Folder folder)
		{
			CheckDisconnected();
			
			PutMail(folder.UID, "DELETE", "text/xml");

            m_oTransport.ReadResponse();
		}
				
		public bool ExamineFolder(Imap4Folder folder)
		{
			CheckDisconnected();
						
			PutMail(folder.UID, "PROPFIND", "text/xml"); 

			// Only failures while sending the query or reading the reply become false; errors
			// raised by PutMail still propagate.
			try
			{
				m_oTransport.SendCommand(WebDavQueryBuilder.BuildPropFindQuery());

                m_oTransport.ReadResponse();
			}
			catch
			{
				return false;
			}

			return true;

		}

        public void Noop()
		{
		}

        public IxneVexMail.CategoryCollection GetMailCategories(MailInfo mail)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public Imap4Folder[] GetSubscribedFolders()
		{
            throw new Exception("WebDAV protocol doesn't support this method!");
		}

        public Imap4Folder[] GetFolders()
		{
			// Returns the list fetched by Connect on the first call only; later calls query the
			// server again.
			if (m_cachedFolders != null)
			{
				Imap4Folder[] ret = m_cachedFolders;
				m_cachedFolders = null;

				return ret;
			}
			else
            {
                CheckDisconnected();

                return GetAllFolders();
			}
		}
				
		private Imap4Folder[] GetAllFolders()
		{
			// When connected the folders are searched directly; before Connected is set, as in
			// Connect, the GetMyFolders path is used instead.
			if (Connected)
			{
				List<Imap4Folder> folders = GetFoldersFrom(AllFolderUrl, true, false);

				return folders.ToArray();
			}
			else
			{
				List<Imap4Folder> folders = GetMyFolders();

				return folders.ToArray();
			}
		}
		
		private List<Imap4Folder> GetMyFolders()
		{
			try
			{					
				return GetFoldersFrom(AllFolderUrl, true, true);
			}
            catch (WebException ex)
            {
                // Status 440 from the server leads to a forms-based login on the root URL and one
                // retry of the search; any other web error is rethrown.
                if (ex.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex.Response).StatusCode == (HttpStatusCode)440)
                {
                    m_oTransport.LoginFormsAuthentication(AllFolderUrl);
                    return GetFoldersFrom(AllFolderUrl, true, false);
                }
                else
                {
                    throw;
                }
            }			
		}

		/// <summary>
		/// Create a folder list
		/// </summary>
		/// <param name="uri">The parent folder url.</param>
		/// <param name="isRoot">Is the parent folder root folder?</param>
		/// <returns>A list of folders.</returns>
		private List<Imap4Folder> GetFoldersFrom(string uri, bool isRoot, bool hasChildren)
		{		
			// Recurses depth-first: one SEARCH per folder level, and each child with HasChildren
			// triggers another call on its own UID.
			PutMail(uri, "SEARCH", "text/xml");			

			m_oTransport.SendCommand(WebDavQueryBuilder.BuildFolderSearchQuery(uri, isRoot));

			// hasChildren chooses ReadResponseWithoutServerError, which GetMyFolders uses on its
			// first attempt so that its 440 check can run.
			string response = hasChildren ? m_oTransport.ReadResponseWithoutServerError() : m_oTransport.ReadResponse();

            List<Imap4Folder> folders = DavFolderParser.ParseFolders(response, isRoot);

			foreach(Imap4Folder folder in folders)
			{
				if (folder.HasChildren)
				{
					//Get child folders					
					folder.SubFolderList = GetFoldersFrom(folder.UID, false, false);
				}
				
				folder.RefreshSubFolders();

				// Only root-level folders are checked, so the folder that the mail calls work on
				// becomes the inbox found at the top of the mailbox.
				if (isRoot)
				{
					if (folder.IsInbox)
					{
						m_folderPath = folder.FullPath;
						m_FolderID = folder.UID;
					}
				}
			}

			return folders;
		}
		
		public Mail GetMail(MailInfo ei)
		{
			CheckDisconnected();

			PutMail(ei.UIDL, "GET", null);

			byte[] data = m_oTransport.ReadMailData(ei);

			Mail mail = m_oMailClient.ParseMail(data);
			// Size is taken from the downloaded byte count rather than any value reported earlier.
			ei.Size = data.Length;

			return mail;
		}

		public int GetMailCount()
		{
			CheckDisconnected();

			PutMail(m_FolderID, "SEARCH", "text/xml");
			
			m_oTransport.SendCommand(WebDavQueryBuilder.BuildCountQuery(m_FolderID));

			string strXml = m_oTransport.ReadResponse();

			return DavFolderParser.ParseVisibleCount(strXml);
		}

		public byte[] GetMailHeader(MailInfo ei)
		{
			CheckDisconnected();

			PutMail(ei.UIDL, "PROPFIND", "text/xml");

			m_oTransport.SendCommand(DavRequestBuilder.BuildHeaderPropfind());

			return DavMailParser.ParseHeaders(m_oTransport.ReadResponse());
		}

		public MailInfo[] GetMailInfos(GetMailInfosParamType infoParamType)
		{
			CheckDisconnected();
			
			PutMail(m_FolderID, "SEARCH", "text/xml");

			// Without a range the whole folder is requested, since pagecount -1 adds no Range
			// header.
			int startIndex = (infoParamType.HasRange) ? infoParamType.GetStartIndex() : 0;
			int pagecount = (infoParamType.HasRange) ? infoParamType.GetCount() : -1;

			if (pagecount > 0)
			{
				// Rows are inclusive, e.g. start 10 with count 5 asks for rows 10 to 14.
				m_oTransport.Request.AddRange("rows", startIndex, startIndex + pagecount - 1);
			}
			else if (startIndex > 0)
			{
				// A start index without a positive count asks for every row from that index
				// onward.
				m_oTransport.Request.AddRange("rows", startIndex);
			}

			m_oTransport.SendCommand(DavRequestBuilder.BuildSearchRequest(m_FolderID, infoParamType));

			return DavMailParser.ParseMailInfos(m_oTransport.ReadResponse()).ToArray();
		}

		public void Reset()
		{
			Close();
            m_oMailClient.RaiseQuit();
		}

		public void MarkAsRead(MailInfo emailInfo, bool toRead)
		{
			// No request is sent when the local flag already matches the wanted state; the flag is
			// updated only after the server answers.
			if(emailInfo.Read == toRead)
				return;

			CheckDisconnected();

			PutMail(emailInfo.UIDL, "PROPPATCH", "text/xml");

			StringBuilder sb = new StringBuilder(DavRequestBuilder.BuildReadFlagUpdate(toRead));

			m_oTransport.SendCommand(sb.ToString());

			m_oTransport.ReadResponse();

			emailInfo.Read = toRead;			
		}

		public void Move(MailInfo emailInfo, Imap4Folder toFolder)
		{			
			CheckDisconnected();

			string newMailUrl;

			// The moved message gets a fresh name under the target folder's URL.
			newMailUrl = string.Format("{0}{1}", toFolder.UID, GetName());

			PutMail(emailInfo.UIDL, "MOVE", null);
			SetDestination(newMailUrl);

			m_oTransport.ReadResponse();
		}

		public void Expunge()
		{			
		}

		public void Quit()
		{
			Close();
			m_oMailClient.RaiseQuit();
		}

		public void RenameFolder(Imap4Folder folder, string newName)
		{
			CheckDisconnected();

			string uridst = folder.UID;

			// Strips the trailing slash and the last path segment to reach the parent URL, e.g.
			// ".../Inbox/Old/" becomes ".../Inbox/" and then ".../Inbox/New%20Name/".
			uridst = uridst.TrimEnd("/".ToCharArray());
			int bkPoint = uridst.LastIndexOf("/");

			if (bkPoint != -1)
			{
				uridst = uridst.Substring(0, bkPoint + 1);
			}
										
			string newSubFolderName;

			newSubFolderName = UrlEncode(Encoding.UTF8.GetBytes(newName));

			uridst += string.Format("{0}/", newSubFolderName);

			PutMail(folder.UID, "MOVE", "text/xml");
			SetDestination(uridst);

			m_oTransport.ReadResponse();

			// Local UID and name change only after the server accepted the MOVE.
			folder.UID = uridst;
			folder.Rename(newName);
		}

		/// <summary>
		/// Percent-encodes every byte except ASCII letters and digits, e.g. "A b" gives "A%20b" and
		/// the UTF-8 bytes C3 A9 give "%C3%A9".
		/// </summary>
		private string UrlEncode(byte[] utf8Bytes)
		{
			StringBuilder sb = new StringBuilder();

			int i = 0;
			while (i < utf8Bytes.Length) 
			{
				char ch = Convert.ToChar(utf8Bytes[i]);
					
				if ((ch >= 'a' && ch <= 'z') || (ch >= 'A' && ch <= 'Z') || (ch >= '0' && ch <= '9'))
				{
					sb.Append(ch);
				}
				else 
				{
					sb.Append('%');
					sb.Append((utf8Bytes[i]).ToString("X2"));  // => %3C								
				}

				i++;
			}

			return sb.ToString();
		}			

		public void CloseFolder()
		{
		}

		/// <summary>
		/// Every request starts here: it opens a request for the URI, sets the verb, sets the
		/// content type only when one is given, adds the Translate: f header and connects. Headers
		/// and bodies for the same request must be added after this call.
		/// </summary>
		private void PutMail(string uri, string methodContent, string contentType)
		{
            m_oTransport.OpenGet(uri);
            m_oTransport.Request.Method = methodContent;

            if (!string.IsNullOrEmpty(contentType))
                m_oTransport.Request.ContentType = contentType;

            m_oTransport.Request.Headers.Add("Translate", "f");
            m_oTransport.Connect();
		}

		/// <summary>
		/// Adds to the request that PutMail last opened, so it must be called after PutMail and
		/// before the response is read.
		/// </summary>
		void SetDestination(string uri)
		{
			m_oTransport.Request.Headers.Add("Destination", uri);
		}

		public void SelectFolder(Imap4Folder selectedFolder)
		{
			CheckDisconnected();

			m_folderPath = selectedFolder.FullPath;
			m_FolderID = selectedFolder.UID;
		}

        public void SetMailCategories(MailInfo emailInfo, CategoryCollection categories)
        {
            throw new Exception("WebDAV protocol doesn't support this method!");
        }

        public void SetMailFlags(MailInfo mail, string flags)
        {
            throw new Exception("WebDAV protocol doesn't support this method!");
        }

        public string GetMailFlags(MailInfo ei)
        {
            throw new Exception("WebDAV protocol doesn't support this method!");
        }

        public void ClearMailFlags(MailInfo mail)
        {
            // Passes toRead as true if the Seen flag is set and false if it is clear, then hands
            // off to MarkMailAsReaded.
            bool toRead = (mail.Flags & MailFlagsType.Seen) == MailFlagsType.Seen;

            MarkAsRead(mail, toRead);
        }

        private string AllFolderUrl
        {
            get
            {
                if (m_AllFolderUrl != null)
                    return m_AllFolderUrl;

                return GetAllFolderUrl();
            }
        }

        private string GetAllFolderUrl()
        {
            string server = m_oServer.Server;

            // A bare host name gets the default "/exchange/" path; a server value that already
            // holds a slash is used as given.
            if (server.IndexOf("/") == -1)
            {
                server += "/exchange/";
            }

            // A scheme is added only when the value does not start with "http", choosing https
            // when SSLConnection is set.
            if (String.Compare(server, 0, "http", 0, "http".Length) != 0)
            {
                server = (m_oServer.SSLConnection) ? "https://" + server : "http://" + server;
            }

            string mbUserName = (string.IsNullOrEmpty(m_oServer.Alias)) ? m_oServer.User : m_oServer.Alias;

            int domainNamePos = mbUserName.IndexOf("\\");

            if (domainNamePos != -1)
            {
                mbUserName = mbUserName.Substring(domainNamePos + 1);
            }

            m_AllFolderUrl = server + mbUserName;

            return m_AllFolderUrl;
        }

        private void CheckDisconnected()
        {
            if (Connected == false)
                throw new SocketException((int)SocketError.NotConnected);
        }

        public void Undelete(MailInfo emailInfo)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public void ChangeMailFlags(MailInfo mail, string flags)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public void SubscribeFolder(Imap4Folder folder)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public void UnsubscribeFolder(Imap4Folder folder)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public MailInfo[] SearchMail(string condition)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public string SendCommand(string command)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public string GetFolderStatus(Imap4Folder folder)
        {
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public MailInfo[] GetMailInfosEx(GetMailInfosParamType infoParamType)
        {
            // Issues one PROPFIND per message after the search, so a list of N messages costs N+1
            // requests.
            MailInfo[] msgList = GetMailInfos(infoParamType);

            for (int i = 0; i < msgList.Length; i++)
            {
                MailInfo msg = msgList[i];

                byte[] buffer = GetMailHeader(msg);

                // Header bytes are decoded as UTF-8 into Envelope.
                msg.Envelope = System.Text.Encoding.UTF8.GetString(buffer, 0, buffer.Length);
            }

            return msgList;
        }

        #region +Notification APIs
        /// <summary>
        /// Splits the wait into rounds of at most 60 seconds, e.g. 150 seconds runs rounds of 60,
        /// 60 and 30, and stops at the first round that reports new mail.
        /// </summary>
        public bool WaitNewMail(int lifeTimeInSeconds)
        {
            int remaining = lifeTimeInSeconds;
            int maxLifeTime = 60;

            while (remaining > 0)
            {
                int lifeTime = (remaining <= maxLifeTime) ? remaining : maxLifeTime;

                if (SubscribleOnce(lifeTime))
                    return true;

                remaining -= lifeTime;
            }

            return false;
        }

        private bool SubscribleOnce(int lifeTimeInSeconds)
        {
            // The subscription is requested 60 seconds longer than the round so it stays valid
            // until the round ends.
            SubscribleRequest(lifeTimeInSeconds + 60);

            bool newMailReceived = false;
            bool isTimeout = false;
            DateTime lastSendTime = DateTime.Now;
            DateTime cancelTime = lastSendTime.AddSeconds(lifeTimeInSeconds);
            lastSendTime = DateTime.Now;
            // Starting 30 seconds in the past makes the first loop pass poll at once; after that
            // the folder is polled every 3 seconds.
            DateTime resubscribleTime = lastSendTime.AddSeconds(-30);

            while (true)
            {
                if (DateTime.Now > resubscribleTime)
                {
                    newMailReceived = PollMail();

                    lastSendTime = DateTime.Now;
                    resubscribleTime = lastSendTime.AddSeconds(3);
                }

                // Sleeps in 100 ms steps and asks the client for termination on each pass, so a
                // stop request is honoured while waiting.
                m_oMailClient.CheckTerminated();
                Thread.Sleep(100);

                isTimeout = (DateTime.Now >= cancelTime);

                if (newMailReceived || isTimeout)
                    break;
            }

            // Runs whether the round ended with new mail or by timeout, using the id stored by
            // SubscribleRequest.
            Unsubscrible();

            return newMailReceived;
        }

        // Poll mail via poll method
		private bool PollMail()
		{
            CheckDisconnected();
            
			string resp;
			HttpStatusCode code;

            PutMail(m_FolderID, "POLL", "text/xml");
            m_oTransport.Request.Headers.Add("Subscription-id", m_SubscriptionId);

            resp = m_oTransport.ReadResponse();
			code = m_oTransport.StatusCode;

			// 412 and 204 both count as no new mail, and 200 counts as new mail.
			if (code == HttpStatusCode.PreconditionFailed)
			{
				return false;
			}

			if (code == HttpStatusCode.NoContent)
			{
				return false;
			}
			
			if ( code == HttpStatusCode.OK)
			{
				 return true;
			}
			else if (code == (HttpStatusCode)207)
			{
                // A 207 multi-status reply is checked by the parser against the current
                // subscription id.
                return DavFolderParser.IsSubscriptionOk(resp, m_SubscriptionId);				
			}
			else
			{
			    return false;
			}
		}
        
        // Subscrible for polling
		private void SubscribleRequest(int LifeTimeInSeconds) 
		{
		    System.IAsyncResult result = null;

            CheckDisconnected();

            PutMail(m_FolderID, "SUBSCRIBE", "text/xml");

            // Asks for new-mail notifications on the current folder, with the lifetime in seconds
            // as a header.
            m_oTransport.Request.Headers.Add("Notification-type", "pragma/<http://schemas.microsoft.com/exchange/newmail>");
            m_oTransport.Request.Headers.Add("Subscription-lifetime", string.Format("{0}", LifeTimeInSeconds));

            // The response is awaited asynchronously in 100 ms slices so termination checks can
            // run between waits.
            result = m_oTransport.Request.BeginGetResponse(null, null);

            while (true)
            {
                if (result.AsyncWaitHandle.WaitOne(100, false))
                    break;

                m_oMailClient.CheckTerminated();
            }

            using (WebResponse response = m_oTransport.Request.EndGetResponse(result))
            {
                // The id and lifetime granted by the server replace the stored values and are used
                // by later POLL and UNSUBSCRIBE requests.
                m_SubscriptionId = response.Headers["Subscription-ID"];
                m_LifeTime = int.Parse(response.Headers["Subscription-lifetime"]);
            }
		}

		private void Unsubscrible()
		{
            CheckDisconnected();

            PutMail(m_FolderID, "UNSUBSCRIBE", "text/xml");

            m_oTransport.Request.Headers.Add("Subscription-id", m_SubscriptionId);

            m_oTransport.ReadResponse();
		}
        #endregion
    }
}
