/*
 * Carries out mailbox operations against a WebDAV mail server by mapping them onto HTTP verbs such
 * as PUT, COPY, MOVE, MKCOL, DELETE, PROPFIND, PROPPATCH, SEARCH and GET. Most operations call
 * CheckConnected, start a request on a target URL with DoWebDavRequest, may write an XML body
 * through m_protocol.zuyfhmmx, and then read the response with zuyfhmnb or a related reader. Open
 * must run first: it builds the protocol handler and loads the folder tree, which also picks the
 * current folder that GetCount and GetMailInfos search. Close, Quit and Logout drop the handler
 * and session state.
 */
using System;
using System.Net;
using System.Xml.XPath;
using System.Text;
using System.Collections.Generic;

#pragma warning disable CS3021

namespace IxneVexMail  
{
    /// <summary>
    /// This class is used to receive e-mail from WebDAV server 
    /// </summary>
    internal partial class WebDavClient: WebDavBase
    {
        /// <summary>
        /// HTTP status that SlowZenInto treats as a reason to call zuyfhmnr on the root and retry
        /// the folder search once.
        /// </summary>
        const int LoginTimeoutStatus = 440;

        MailClient client;
        bool m_Connected;
        public bool IsConnected
        {
            get
            {
                return m_Connected;
            }
            private set
            {
                m_Connected = value;
            }
        }

        /// <summary>
        /// Folder list loaded by Open; GetSubFoldersInternal hands it out once and then clears it,
        /// so only the first request after Open skips a server round trip.
        /// </summary>
        Imap4Folder[] m_cachedFolders;
        string m_sessionId;
        /// <summary>
        /// Default target of the SEARCH requests in GetCount and GetMailInfos; ZenInto replaces it
        /// when a top-level folder has zgbvkmup set.
        /// </summary>
        string m_currentFolderUrl = "Inbox";
        public string CurrentSubFolder
        {
            get 
            {
                return m_currentFolderPath;
            }
        }
        
        /// <summary>
        /// Display path kept in step with m_currentFolderUrl and exposed through CurrentSubFolder.
        /// </summary>
        string m_currentFolderPath = "Inbox";

        string m_QSearch = "";
        int m_TimeOut = 60;

        public WebDavClient(MailClient client)
        {
            this.client = client;
        }

        MailServer m_server;
        WebDavProtocolHandler m_protocol;
        /// <summary>
        /// Open mail server
        /// </summary>
        /// <param name="oServer">POP3/IMAP4/WebDAV server information</param>
        public void Open(MailServer oServer)
        {   
            // Drops any previous handler and session before a new one is built, so Open can be
            // called again on the same client.
            Close();            
            m_server = oServer;            
            m_protocol = new WebDavProtocolHandler(this.client, oServer);
            client.zytylduf();
            client.zytyldue();
            // IsConnected is still false here because Close cleared it, so SubFolders takes the
            // SlowZenInto path with its one retry.
            m_cachedFolders = SubFolders();
            // Set only after the folder list loads; if loading throws, the client stays
            // disconnected.
            IsConnected = true;
        }

        private string GetRandomMailName()
        {
            // A fresh GUID per call keeps appended or copied messages from overwriting each other
            // in the target folder.
            return String.Format("{0}.eml", Guid.NewGuid().ToString());
        }

        public void Append(Imap4Folder oFolder, byte[] data)
        {
            CheckConnected();
            // The folder UID is joined to the file name without a separator, so it is expected to
            // end with a slash, as the UIDs built by Rename do.
            string sPath = String.Format("{0}{1}", oFolder.UID, GetRandomMailName());
            DoWebDavRequest(sPath, "PUT", "message/rfc822");
            m_protocol.zuyfhmmy(data);
            m_protocol.zuyfhmnb();
        }

        /// <summary>
        /// Flags are accepted but only the data is passed on.
        /// </summary>
        public void Append(Imap4Folder oFolder, byte[] data, string flags)
        {
            Append(oFolder, data);
        }

        /// <summary>
        /// Flags and internal date are accepted but only the data is passed on.
        /// </summary>
        public void Append(Imap4Folder oFolder, byte[] data, string flags, DateTime internalDate)
        {
            Append(oFolder, data);
        }

        public void Close()
        {
            m_sessionId = null;
            IsConnected = false;
            // The null check lets Close run before Open or more than once.
            if (m_protocol != null)
            {
                m_protocol.zuyfhmng();
                m_protocol = null;
            }
        }

        public void CopyTo(MailInfo oaInfo, Imap4Folder oFolder)
        {
            CheckConnected();
            string sDestination = String.Format("{0}{1}", oFolder.UID, GetRandomMailName());
            // The request is started on the source message; the destination URL is then passed to
            // zncxqgvw before the response is read.
            DoWebDavRequest(oaInfo.UIDL, "COPY", null);
            zncxqgvw(sDestination);
            m_protocol.zuyfhmnb();
        }

        public Imap4Folder CreateFolder(Imap4Folder oParentFolder, string sFolderName)
        {
            CheckConnected();
            // With no parent the new folder goes under zxbqnetx plus a slash; a parent UID such as
            // "a/Inbox/" gives "a/Inbox/Work" for the name "Work".
            string sPath = (oParentFolder == null) ? String.Format("{0}/", zxbqnetx) : oParentFolder.UID;
            sPath += sFolderName;

            DoWebDavRequest(sPath, "MKCOL", "text/xml");
            m_protocol.zuyfhmnb();

            // The trailing slash addresses the new collection for the PROPFIND whose response
            // zctphcjm turns into the returned folder.
            sPath += "/";
            DoWebDavRequest(sPath, "PROPFIND", "text/xml");

            m_protocol.zuyfhmmx(zwvtxlcq.zmkqwonl());

            return zwvtxlcr.zctphcjm(m_protocol.zuyfhmnb(), oParentFolder);
        }

        public void Delete(MailInfo info)
        {
            // An already deleted message causes no request, so repeated calls do nothing.
            if (info.Deleted)
                return;

            CheckConnected();
            DoWebDavRequest(info.UIDL, "DELETE", "text/xml");
            m_protocol.zuyfhmnb();
            // Marked only after the response is read, so a failed request leaves the flag false.
            info.Deleted = true;
        }

        public void DeleteFolder(Imap4Folder oFolder)
        {            
            CheckConnected();
            DoWebDavRequest(oFolder.UID, "DELETE", "text/xml");
            m_protocol.zuyfhmnb();
        }

        public bool CheckFolder(Imap4Folder oFolder)
        {
            CheckConnected();
            // The request is started outside the try, so only failures while writing the body or
            // reading the response turn into false.
            DoWebDavRequest(oFolder.UID, "PROPFIND", "text/xml");
            try
            {
                m_protocol.zuyfhmmx(zwvtxlcq.zmkqwonl());
                m_protocol.zuyfhmnb();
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

        public CategoryCollection GetTagList(MailInfo oMailInfo)
        {
            // Unsupported over WebDAV; any call throws.
            throw new Exception("WebDav protocol doesn't support this method!");
        }

        public Imap4Folder[] GetFolders()
        {
            throw new Exception("WebDAV protocol doesn't support this method!");
        }

        public Imap4Folder[] GetSubFolders()
        {
            // Returns the list cached by Open on the first call and queries the server afterwards.
            Imap4Folder[] folders = GetSubFoldersInternal();
            return folders;
        }

        Imap4Folder[] GetSubFoldersInternal()
        {
            if (m_cachedFolders != null)
            {
                Imap4Folder[] subfolders = m_cachedFolders;
                m_cachedFolders = null;
                return subfolders;
            }
            CheckConnected();
            return SubFolders();
        }

        Imap4Folder[] SubFolders()
        {
            // After Open completes, folders are read with the normal response reader; before that,
            // SlowZenInto is used.
            if (IsConnected)
                return ZenInto(zxbqnetx, true, false).ToArray();
            return SlowZenInto().ToArray();
        }

        List<Imap4Folder> SlowZenInto()
        {
            List<Imap4Folder> folders = null;
            try
            {
                folders = ZenInto(zxbqnetx, true, true);
            }
            catch (System.Net.WebException ep)
            {
                // Only a protocol error carrying LoginTimeoutStatus is retried; every other web
                // error is rethrown unchanged.
                if (ep.Status == WebExceptionStatus.ProtocolError && (int)((HttpWebResponse)ep.Response).StatusCode == LoginTimeoutStatus)
                {
                    m_protocol.zuyfhmnr(zxbqnetx);
                    // The retry reads the response with the normal reader rather than the
                    // alternate one.
                    folders = ZenInto(zxbqnetx, true, false);
                }
                else
                {
                    throw;
                }
            }
            return folders;
        }

        /// <summary>
        /// Lists folders under baseFolder with a SEARCH, recursing into each folder whose zgbvkmun
        /// is set with allLevel false, so only the top-level call can change the current folder.
        /// </summary>
        List<Imap4Folder> ZenInto(string baseFolder, bool allLevel, bool alternateResponse)
        {
            string sCurrentBase = baseFolder;
            DoWebDavRequest(baseFolder, "SEARCH", "text/xml");

            m_protocol.zuyfhmmx(zwvtxlcq.zmkqwonm(sCurrentBase, allLevel));
            // alternateResponse chooses zuyfhmnc instead of zuyfhmnb for reading the reply.
            List<Imap4Folder> folders = zwvtxlcr.zctphcjk(alternateResponse ? m_protocol.zuyfhmnc() : m_protocol.zuyfhmnb(), allLevel);
            
            for (int i = 0; i < folders.Count; i++)
            {
                Imap4Folder folder = folders[i];

                if (folder.zgbvkmun)
                {
                    folder.zgbvkmul = ZenInto(folder.UID, false, false);
                }
                folder.zpgkuwva();
                if (allLevel)
                {
                    if (folder.zgbvkmup)
                    {
                        // If several top-level folders have zgbvkmup set, the last one in the list
                        // wins.
                        m_currentFolderPath = folder.FullPath;
                        m_currentFolderUrl = folder.UID;
                    }
                }                
            }
            return folders;
        }


        /// <summary>
        /// Gets a custom mail from mail server
        /// </summary>
        /// <param name="info">MailInfo</param>        
        /// <returns>Mail component instance</returns>
        public Mail GetMail(MailInfo info)
        {
            CheckConnected();
            DoWebDavRequest(info.UIDL, "GET", null);
            byte[] mailBuf = m_protocol.zuyfhmnf(info);
            Mail oMail = client.zytylduq(mailBuf);
            // Size is overwritten with the byte count actually downloaded.
            info.Size = mailBuf.Length;
            return oMail;
        }
        
        /// <summary>
        /// Gets message count of current folder
        /// </summary>
        /// <returns></returns>
        public int GetCount()
        {
            CheckConnected();
            DoWebDavRequest(m_currentFolderUrl, "SEARCH", "text/xml");
            
            m_protocol.zuyfhmmx(zwvtxlcq.zmkqwonk(m_currentFolderUrl));
            // The count is parsed from the SEARCH response for the current folder only.
            return zwvtxlcr.zctphcjl(m_protocol.zuyfhmnb());
        }
                
        /// <summary>
        /// Get a mail message headers
        /// </summary>
        /// <param name="oaMailInfo">Mail Information</param>
        /// <returns>Returns mail headers (subject, from, to, cc and the other fields)</returns>
        public byte[] GetMailHeaders(MailInfo oaMailInfo)
        {
            CheckConnected();
            
            DoWebDavRequest(oaMailInfo.UIDL, "PROPFIND", "text/xml");

            m_protocol.zuyfhmmx(zwvtxlcs.zebkjhjh());            
            
            return zwvtxlct.zvsxmdmq(m_protocol.zuyfhmnb());
        }

        /// <summary>
        /// This method retrieves mail information from current mail folder. 
        /// </summary>
        /// <param name="param">Paging retrieving parameter</param>
        /// <returns></returns>
        public MailInfo[] GetMailInfos(GetMailInfosParamType param)
        {
            CheckConnected();
            
            DoWebDavRequest(m_currentFolderUrl, "SEARCH", "text/xml");

            // Without paging (zwtcnlbx false) limit is 0 and count is -1, so no range is added.
            int limit = param.zwtcnlbx ? param.ziowgjce() : 0;
            int count = param.zwtcnlbx ? param.ziowgjcf() : -1;

            // For example limit 10 and count 20 gives AddRange("rows", 10, 20); limit 10 and count
            // 0 gives AddRange("rows", 10).
            if (count > 0)
            {
                m_protocol.zlcoocxg.AddRange("rows", limit, count);
            }
            else if (limit > 0)
            {
                m_protocol.zlcoocxg.AddRange("rows", limit);
            }

            m_protocol.zuyfhmmx(zwvtxlcs.zebkjhjg(m_currentFolderUrl, param));

            return zwvtxlct.zvsxmdmr(m_protocol.zuyfhmnb()).ToArray();
        }

        public void Quit()
        {
            Close();
            client.zytylduh();
        }

        public void SetRead(MailInfo oMailInfo, bool value)
        {
            // No request is sent when the flag already has the wanted value; it is updated only
            // after the response.
            if (oMailInfo.Read == value)
                return;

            CheckConnected();
            DoWebDavRequest(oMailInfo.UIDL, "PROPPATCH", "text/xml");

            m_protocol.zuyfhmmx(zwvtxlcs.zebkjhji(value));

            m_protocol.zuyfhmnb();
            oMailInfo.Read = value;
        }

        public void MoveTo(MailInfo mailInfo, Imap4Folder destFolder)
        {
            CheckConnected();
            string sDestination = String.Format("{0}{1}", destFolder.UID, GetRandomMailName());
            DoWebDavRequest(mailInfo.UIDL, "MOVE", null);
            zncxqgvw(sDestination);
            
            m_protocol.zuyfhmnb();
        }

        public void Idle()
        {
        }

        /// <summary>
        /// Identical to Quit.
        /// </summary>
        public void Logout()
        {
            Close();
            client.zytylduh();
        }

        public void Rename(Imap4Folder folder, string sNewName)
        {
            CheckConnected();
            string sPath = folder.UID;
            // For a UID "a/b/Old/" trimming gives "a/b/Old", cutting after the last slash gives
            // "a/b/", and the encoded new name plus a slash gives "a/b/New/".
            sPath = sPath.TrimEnd("/".ToCharArray());
            //remove last part
            int index = sPath.LastIndexOf("/");
            // With no slash the whole trimmed UID is kept and the new name is appended to it.
            if (index != -1)
            {
                sPath = sPath.Substring(0, index + 1);
            }
            string sEncodedName = zncxqgvu(Encoding.UTF8.GetBytes(sNewName));
            sPath += string.Format("{0}/", sEncodedName);                
            DoWebDavRequest(folder.UID, "MOVE", "text/xml");
            zncxqgvw(sPath);
            m_protocol.zuyfhmnb();
            // The local folder is updated only after the server answers the MOVE on the old UID.
            folder.zpgkuwuz(sNewName);
            folder.UID = sPath;
        }
    }
}
