// New file (written for the one IxneVexMail build): the mail folder, which the first commit names
// everywhere (Imap4Folder in 003, MailFolder in 001/004/007, MailFolder2 in 002) and defines nowhere.
// Written from its callers: the IMAP4 engine (Imap4Protocol.Sync.cs: the (path, delimiter) constructor,
// ServerPath, ParentPath, SubFolderList, NoSelect, HasChildren, IMAP4FolderFlags, IsInbox, Subscribed,
// Rename), the EWS, WebDAV and MS Graph parsers (the one-argument constructor, Name, FullPath, UID,
// ChangeKey, EWSPublicFolder) and the public MailClient (SubFolders).
using System;
using System.Collections.Generic;

namespace IxneVexMail
{
    public sealed partial class Imap4Folder
    {
        private string m_ServerPath = "";
        private char m_Delimiter = '/';
        private string m_Name = "";
        private string m_FullPath = "";
        private string m_UID = "";
        private string m_ChangeKey = "";
        private string m_Flags = "";
        private bool m_Subscribed = false;
        private bool m_NoSelect = false;
        private bool m_HasChildren = false;
        private bool m_EWSPublicFolder = false;
        private bool m_IsInbox = false;
        // The engines add the child folders here while they list the folder tree.
        internal List<Imap4Folder> SubFolderList = new List<Imap4Folder>();

        /// <summary>
        /// A folder whose path uses '/' between its levels (EWS, WebDAV, MS Graph, Gmail).
        /// </summary>
        public Imap4Folder(string serverPath)
            : this(serverPath, '/')
        {
        }

        /// <summary>
        /// A folder with the path on the server and the hierarchy delimiter of that server.
        /// Name is the last level of the path and FullPath the whole path.
        /// </summary>
        public Imap4Folder(string serverPath, char delimiter)
        {
            m_Delimiter = delimiter;
            ServerPath = serverPath;
            m_FullPath = m_ServerPath;
            int pos = m_ServerPath.LastIndexOf(delimiter);
            m_Name = (pos == -1) ? m_ServerPath : m_ServerPath.Substring(pos + 1);
        }

        // The folder name (the last level of the path).
        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = (value == null) ? "" : value;
            }
        }

        // The full path of the folder as it is shown, e.g. "Inbox/Work".
        public string FullPath
        {
            get
            {
                return m_FullPath;
            }
            set
            {
                m_FullPath = (value == null) ? "" : value;
            }
        }

        // The path of the folder on the server, as the server names it in its commands.
        public string ServerPath
        {
            get
            {
                return m_ServerPath;
            }
            set
            {
                m_ServerPath = (value == null) ? "" : value;
            }
        }

        // The server path of the parent folder; empty for a top-level folder.
        public string ParentPath
        {
            get
            {
                int pos = m_ServerPath.LastIndexOf(m_Delimiter);
                return (pos == -1) ? "" : m_ServerPath.Substring(0, pos);
            }
        }

        // The folder id on the server (EWS FolderId, WebDAV href, MS Graph / Gmail id).
        public string UID
        {
            get
            {
                return m_UID;
            }
            set
            {
                m_UID = (value == null) ? "" : value;
            }
        }

        // The EWS change key of the folder.
        public string ChangeKey
        {
            get
            {
                return m_ChangeKey;
            }
            set
            {
                m_ChangeKey = (value == null) ? "" : value;
            }
        }

        // The folder attributes of the IMAP4 LIST response, e.g. "\HasNoChildren".
        public string IMAP4FolderFlags
        {
            get
            {
                return m_Flags;
            }
            set
            {
                m_Flags = (value == null) ? "" : value;
            }
        }

        public bool Subscribed
        {
            get
            {
                return m_Subscribed;
            }
            set
            {
                m_Subscribed = value;
            }
        }

        // The folder can't be selected (IMAP4 \Noselect).
        public bool NoSelect
        {
            get
            {
                return m_NoSelect;
            }
            set
            {
                m_NoSelect = value;
            }
        }

        public bool HasChildren
        {
            get
            {
                return m_HasChildren;
            }
            set
            {
                m_HasChildren = value;
            }
        }

        // The folder is an Exchange public folder.
        public bool EWSPublicFolder
        {
            get
            {
                return m_EWSPublicFolder;
            }
            set
            {
                m_EWSPublicFolder = value;
            }
        }

        public bool IsInbox
        {
            get
            {
                return m_IsInbox;
            }
            set
            {
                m_IsInbox = value;
            }
        }

        public Imap4Folder[] SubFolders
        {
            get
            {
                return SubFolderList.ToArray();
            }
        }

        /// <summary>
        /// Gives the folder a new last level after the server renamed it: Name, ServerPath and FullPath.
        /// </summary>
        public void Rename(string newName)
        {
            string parent = ParentPath;
            m_Name = newName;
            m_ServerPath = (parent.Length > 0) ? parent + m_Delimiter + newName : newName;
            int pos = m_FullPath.LastIndexOf(m_Delimiter);
            m_FullPath = (pos == -1) ? newName : m_FullPath.Substring(0, pos + 1) + newName;
        }
    }
}
