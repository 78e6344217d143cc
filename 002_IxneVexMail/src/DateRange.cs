using System;

namespace IxneVexMail
{
    /// <summary>
    /// Date range used to filter mails.
    /// </summary>
    public sealed class DateRange
    {
        // Confirm SINCE, BEFORE date are changed or not.
        internal bool IsChanged;

        /// <summary>
        /// Assigning the current value leaves IsChanged untouched. Only a different value marks the
        /// range as changed.
        /// </summary>
        public System.DateTimeOffset SINCE
        {
            get
            {
                return this.m_SINCE;
            }
            set
            {
                if (this.m_SINCE != value)
                {
                    this.m_SINCE = value;
                    this.IsChanged = true;
                }
            }
        }

        /// <summary>
        /// Nothing here checks that BEFORE is later than SINCE.
        /// </summary>
        public System.DateTimeOffset BEFORE
        {
            get
            {
                return this.m_BEFORE;
            }
            set
            {
                if (this.m_BEFORE != value)
                {
                    this.m_BEFORE = value;
                    this.IsChanged = true;
                }
            }
        }

        // start time to get mail
        private System.DateTimeOffset m_SINCE = System.DateTimeOffset.MinValue; 
        
        // end time to get mail
        private System.DateTimeOffset m_BEFORE = System.DateTimeOffset.MaxValue;

        /// <summary>
        /// The defaults span the full DateTimeOffset range, from MinValue to MaxValue.
        /// </summary>
        public DateRange()
        {
        }
    }

    /// <summary>
    /// GetMail operation's arguments
    /// </summary>
    public sealed partial class GetMailInfosParamType
    {
        /// <summary>
        /// This tracks changes to the option, ranges and text filters. Date changes are tracked
        /// separately in DateRange.IsChanged, and ValueChanged merges the two.
        /// </summary>
        private bool m_ValueChanged = false; 

        public GetMailInfosOptionType GetMailInfosOptions 
        { 
            get
            {
                return this.m_option;
            }
            set
            {
                if (m_option != value)
                {
                    m_option = value;
                    m_ValueChanged = true;
                }
            }
        }

        /// <summary>
        /// Reset filters, reset mails range from start.
        /// </summary>
        public void Reset()
        {
            // This restores every default and always marks the filter as changed, even if the
            // values were already at their defaults. DateRange is replaced with a new object, so a
            // reference fetched earlier no longer affects this filter.
            this.m_option = GetMailInfosOptionType.All;
            // "1:*" means from sequence 1 up to the highest one.
            this.m_SeqRange = "1:*"; 
            this.m_UIDRange = "1:*";
            this.m_SubjectContains = "";
            this.m_SenderContains = "";
            this.m_DateRange = new DateRange();
            this.m_ValueChanged = true;
        }

        /// <summary>
        /// Indicate filters changed or not
        /// </summary>
        public bool ValueChanged
        {
            get
            {
                // A change to the date range counts as a filter change even when m_ValueChanged is
                // false.
                if (this.m_DateRange.IsChanged)
                    return true;

                return this.m_ValueChanged;
            }
            set
            {
                // Both flags are written, so setting false also clears the date range's flag.
                this.m_ValueChanged = value;
                this.m_DateRange.IsChanged = value;
            }
        }

        public DateRange DateRange
        {
            get
            {
                return this.m_DateRange;
            }
        }

        /// <summary>
        /// IMAP4 sequence range format, e.g. 1:* = from 1 to max seq
        /// </summary>
        public string SeqRange
        {
            get
            {
                return this.m_SeqRange;
            }
            set
            {
                // The comparison ignores case, so a change in case alone is neither stored nor
                // marked as changed. For example, setting "1:*" again in a different case keeps
                // the old string. The same rule applies to UIDRange, SubjectContains and
                // SenderContains.
                if (String.Compare(this.m_SeqRange, value, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    this.m_SeqRange = value;
                    m_ValueChanged = true;
                }
            }
        }

        /// <summary>
        /// IMAP4 UID range format, e.g 1:* = from 1 to max uid
        /// </summary>
        public string UIDRange
        {
            get
            {
                return this.m_UIDRange;
            }
            set
            {
                if (String.Compare(this.m_UIDRange, value, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    this.m_UIDRange = value;
                    m_ValueChanged = true;
                }
            }
        }

        /// <summary>
        /// mails contain specified subject
        /// </summary>
        public string SubjectContains
        {
            get
            {
                return this.m_SubjectContains;
            }
            set
            {
                if (String.Compare(this.m_SubjectContains, value, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    this.m_SubjectContains = value;
                    m_ValueChanged = true;
                }
            }
        }

        /// <summary>
        /// Only mails sent by specified sender will be retrieved
        /// </summary>
        public string SenderContains
        {
            get
            {
                return this.m_SenderContains;
            }
            set
            {
                if (String.Compare(this.m_SenderContains, value, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    this.m_SenderContains = value;
                    m_ValueChanged = true;
                }
            }
        }

        private GetMailInfosOptionType m_option = GetMailInfosOptionType.All;

        private string m_SeqRange = "1:*";
        private string m_UIDRange = "1:*";
        private string m_SubjectContains = "";        

        private string m_SenderContains = "";

        private DateRange m_DateRange = new DateRange();

        public GetMailInfosParamType()
        {
        }

        // The members below are read by the protocol engines to turn the filters into requests.

        // The SeqRange filter is on (IMAP4 FETCH by sequence numbers, EWS/WebDAV paging).
        internal bool HasSeqRange
        {
            get
            {
                return (m_option & GetMailInfosOptionType.SeqRange) == GetMailInfosOptionType.SeqRange;
            }
        }

        internal bool HasUIDRange
        {
            get
            {
                return (m_option & GetMailInfosOptionType.UIDRange) == GetMailInfosOptionType.UIDRange;
            }
        }

        // EWS pages by the SeqRange filter.
        internal bool HasRange
        {
            get
            {
                return HasSeqRange;
            }
        }

        /// <summary>
        /// The zero-based offset of the first mail of SeqRange, e.g. 4 for "5:10"; 0 if it isn't a number.
        /// </summary>
        internal int GetStartIndex()
        {
            int first = 0;
            int.TryParse(m_SeqRange.Split(':')[0].Trim(), out first);
            return (first > 0) ? first - 1 : 0;
        }

        /// <summary>
        /// The number of mails in SeqRange, e.g. 6 for "5:10"; -1 (no limit) for an open end such as "5:*".
        /// </summary>
        internal int GetCount()
        {
            string[] bounds = m_SeqRange.Split(':');
            int first = 0;
            int last = 0;
            if (!int.TryParse(bounds[0].Trim(), out first))
            {
                return -1;
            }

            if (bounds.Length == 1)
            {
                return 1;
            }

            if (!int.TryParse(bounds[1].Trim(), out last) || last < first)
            {
                return -1;
            }

            return last - first + 1;
        }

        /// <summary>
        /// The IMAP4 SEARCH keys of the filters, e.g. NewOnly with sender "bob" gives: ALL UNSEEN FROM "bob".
        /// Empty when no filter needs a search (all mails, or a sequence or UID range alone).
        /// </summary>
        internal string BuildSearchCriteria()
        {
            string strSearch = "";

            // NewOnly wins over ReadOnly, because UNSEEN and SEEN together would match nothing.
            if ((m_option & GetMailInfosOptionType.NewOnly) == GetMailInfosOptionType.NewOnly)
            {
                strSearch += "UNSEEN ";
            }
            else if ((m_option & GetMailInfosOptionType.ReadOnly) == GetMailInfosOptionType.ReadOnly)
            {
                strSearch += "SEEN ";
            }

            if (m_SenderContains.Length > 0)
            {
                strSearch += string.Format("FROM \"{0}\" ", QuoteImapString(m_SenderContains));
            }

            if (m_SubjectContains.Length > 0)
            {
                strSearch += string.Format("SUBJECT \"{0}\" ", QuoteImapString(m_SubjectContains));
            }

            if ((m_option & GetMailInfosOptionType.DateRange) == GetMailInfosOptionType.DateRange)
            {
                // MinValue and MaxValue mean the bound is open, so that bound adds no key.
                if (m_DateRange.SINCE > DateTimeOffset.MinValue)
                {
                    strSearch += string.Format("SINCE {0} ", FormatImapDate(m_DateRange.SINCE));
                }

                if (m_DateRange.BEFORE < DateTimeOffset.MaxValue)
                {
                    strSearch += string.Format("BEFORE {0} ", FormatImapDate(m_DateRange.BEFORE));
                }
            }

            if (strSearch.Length == 0)
            {
                return "";
            }

            string strRange = "";
            if (HasSeqRange)
            {
                strRange = m_SeqRange + " ";
            }
            else if (HasUIDRange)
            {
                strRange = string.Format("UID {0} ", m_UIDRange);
            }

            return ("ALL " + strRange + strSearch).TrimEnd();
        }

        // Escapes the value for a quoted IMAP string and strips CR and LF, so that user text can't end the command line.
        private static string QuoteImapString(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "");
        }

        // An IMAP search date, e.g. 5-MAR-2021: the date's own day, month and year, no time zone conversion.
        private static string FormatImapDate(DateTimeOffset date)
        {
            string[] month = new string[] { "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC" };
            return String.Format("{0}-{1}-{2}", date.Day, month[date.Month - 1], date.Year.ToString("d4"));
        }
    }

} // end namespace IxneVexMail
