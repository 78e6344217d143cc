/*
 * Holds one downloaded-message record (server key, UIDL, local file name, download time and flags)
 * and turns it into one CSV line for the store file. GlobalIdentifier is the server key and the
 * UIDL joined by a space, and only the five-argument constructor builds it. The parameterless
 * constructor leaves every string empty. The store sets isDeleted to mark a record as removed.
 */
using System;

namespace IxneVexMail
{
    public sealed class UIDLItem
    {
        /// <summary>
        /// Soft-delete marker: the store leaves a flagged record in its list but skips it when
        /// saving and in lookups.
        /// </summary>
        internal bool isDeleted = false;
        private int m_nFlags;
        private string m_strUIDL = "";
        private string m_strServerIdentifier = "";
        private string m_strGlobalIdentifier = "";
        private string m_strLocalFileName = "";
        /// <summary>
        /// DateTime.Now converts implicitly to a DateTimeOffset with the local offset.
        /// </summary>
        private DateTimeOffset m_DownloadTime = DateTime.Now;

        public UIDLItem()
        {

        }

        public UIDLItem(string serverIdentifier, string uidl, string localFileName, DateTimeOffset dt, int nFlags)
        {
            m_strServerIdentifier = serverIdentifier;
            m_strUIDL = uidl;
            // The name is lowercased so that file-name lookups ignore case; a null name throws
            // here.
            m_strLocalFileName = localFileName.ToLower();
            m_DownloadTime = dt;
            m_nFlags = nFlags;
            // For example, key "pop.host#user1#1" and UIDL "ABC123" give "pop.host#user1#1
            // ABC123".
            m_strGlobalIdentifier = string.Format("{0} {1}", serverIdentifier, uidl);
        }

        public string UIDL
        {
            get
            {
                return m_strUIDL;
            }
        }

        public string ServerIdentifier
        {
            get
            {
                return m_strServerIdentifier;
            }
        }

        public string GlobalIdentifier
        {
            get
            {
                return m_strGlobalIdentifier;
            }
        }

        /// <summary>
        /// Same field as LocalFileName.
        /// </summary>
        public string FileName
        {
            get
            {
                return m_strLocalFileName;
            }
        }

        public string LocalFileName
        {
            get
            {
                return m_strLocalFileName;
            }
        }

        public DateTimeOffset DownloadTime
        {
            get
            {
                return m_DownloadTime;
            }
            set
            {
                m_DownloadTime = value;
            }
        }

        public int Flags
        {
            get
            {
                return m_nFlags;
            }
            set
            {
                m_nFlags = value;
            }
        }

        /// <summary>
        /// Produces the line format the store parses back: four quoted fields, then the flags
        /// unquoted, with the time written without its offset.
        /// </summary>
        public override string ToString()
        {
            return string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",{4}",
                ServerIdentifier,
                UIDL,
                LocalFileName,
                DownloadTime.ToString("yyyy-MM-dd HH:mm:ss"),
                Flags);
        }
    }
}
