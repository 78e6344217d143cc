using System;

namespace IxneVexMail
{
    /// <summary>
    /// Holds per-message details. The internal fields back the public properties directly, so
    /// library code can set them without going through a property.
    /// </summary>
    public sealed class MailInfo
    {
        internal int MailIndex;
        internal int MailSize;
        internal bool IsRead;
        internal bool IsDeleted;
        internal bool IsPostItem;
        internal bool IsEwsPublicFolder;
        /// <summary>
        /// This stays null until it is set. PR_ENTRYID returns this same array rather than a copy.
        /// </summary>
        internal byte[] EntryId;
        /// <summary>
        /// The strings start as "". The setters do not map null, so assigning null makes the
        /// getters return null.
        /// </summary>
        internal string Uidl = "";
        /// <summary>
        /// This starts as "()", an empty IMAP flag list. IMAP4MailFlags has no setter, so only
        /// library code can change it through this field.
        /// </summary>
        internal string Imap4Flags = "()";
        internal string ChangeKeyValue = "";
        internal string EnvelopeText = "";

        public MailInfo()
        {
        }

        public string ChangeKey
        {
            get
            {
                return ChangeKeyValue;
            }
            set
            {
                ChangeKeyValue = value;
            }
        }

        public bool Read
        {
            get
            {
                return IsRead;
            }
            set
            {
                IsRead = value;
            }
        }

        public bool PostItem
        {
            get
            {
                return IsPostItem;
            }
            set
            {
                IsPostItem = value;
            }
        }

        public bool EWSPublicFolder
        {
            get
            {
                return IsEwsPublicFolder;
            }
            set
            {
                IsEwsPublicFolder = value;
            }
        }

        public bool Deleted
        {
            get
            {
                return IsDeleted;
            }
            set
            {
                IsDeleted = value;
            }
        }

        public string UIDL
        {
            get
            {
                return Uidl;
            }
            set
            {
                Uidl = value;
            }
        }

        public int Index
        {
            get
            {
                return MailIndex;
            }
            set
            {
                MailIndex = value;
            }
        }

        public int Size
        {
            get
            {
                return MailSize;
            }
            set
            {
                MailSize = value;
            }
        }

        public string IMAP4MailFlags
        {
            get
            {
                return Imap4Flags;
            }
            // The protocol engines of this library rewrite the flag list; callers only read it.
            internal set
            {
                Imap4Flags = value;
            }
        }

        public string Envelope
        {
            get
            {
                return EnvelopeText;
            }
            set
            {
                EnvelopeText = value;
            }
        }

        public byte[] PR_ENTRYID
        {
            get
            {
                return EntryId;
            }
            set
            {
                EntryId = value;
            }
        }

        // The members below are read and written by the protocol engines (IMAP4, EWS, MS Graph).
        internal MailFlagsType MailFlags;
        internal CategoryCollection CategoryList = new CategoryCollection();
        internal string FollowUpFlagStatus = "";
        internal byte[] ConversationId;

        // The flags of the email message (seen, answered, flagged, draft, deleted, forwarded).
        public MailFlagsType Flags
        {
            get
            {
                return MailFlags;
            }
            set
            {
                MailFlags = value;
            }
        }

        // The categories of the email message (EWS, MS Graph).
        public CategoryCollection Categories
        {
            get
            {
                return CategoryList;
            }
            set
            {
                CategoryList = value;
            }
        }

        // The follow-up flag status of the email message ("notFlagged", "flagged", "complete").
        public string FollowUpFlag
        {
            get
            {
                return FollowUpFlagStatus;
            }
            set
            {
                FollowUpFlagStatus = value;
            }
        }

        // The MAPI conversation id (PR_CONVERSATION_ID) of the EWS item.
        public byte[] MAPIConversationId
        {
            get
            {
                return ConversationId;
            }
            set
            {
                ConversationId = value;
            }
        }

        // The EWS change key under the name the EWS request builders read; the same value as ChangeKey.
        public string EWSChangeKey
        {
            get
            {
                return ChangeKeyValue;
            }
            set
            {
                ChangeKeyValue = value;
            }
        }

    } // end class MailInfo

} // end namespace IxneVexMail
