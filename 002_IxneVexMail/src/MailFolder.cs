using System;
using Windows.Foundation.Metadata;

namespace IxneVexMail
{
    /// <summary>
    /// Holds per-message details. The internal fields back the public properties directly, so
    /// library code can set them without going through a property.
    /// </summary>
    [MarshalingBehavior(MarshalingType.Agile)]
    [Threading(ThreadingModel.Both)]
    [Version(83886082u)]
    [Activatable(83886082u)]
    internal sealed class MailFolder : MailItemBase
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

        public MailFolder()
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

    } // end class MailFolder

} // end namespace IxneVexMail
