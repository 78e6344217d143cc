namespace IxneVexMail
{
    /// <summary>
    /// Specifies the criteria for fetching mail from IMAP4 servers.
    /// </summary>
    public enum GetMailInfosOptionType
    {
        /// <summary>
        /// Fetch all messages
        /// </summary>
        All               = ((int)(0x0001)),
                          
        /// <summary>       
        /// Fetch all new messages (mailbox status: NEW or UNSEEN)
        /// </summary>    
        NewOnly           = ((int)(0x0002)),
                          
        /// <summary>     
        /// Fetch all messages with the mailbox status: SEEN
        /// </summary>
        ReadOnly          = ((int)(0x0004)),
                          
        /// <summary>      
        /// Fetch all messages in sequence range
        /// </summary>      
        SeqRange          = ((int)(0x0008)),
                          
        /// <summary>       
        /// Fetch all messages in UID range
        /// </summary>      
        UIDRange          = ((int)(0x0010)),
                          
        /// <summary>       
        /// Fetch messages with PR_ENTRYID greater than specified value
        /// </summary>      
        PR_ENTRYID        = ((int)(0x0020)),
                          
        /// <summary>       
        /// Fetch messages with the internal date in the specified date range. 
        /// </summary>     
        DateRange         = ((int)(0x0040)),

        /// <summary>       
        /// Sort messages by date/time stamp
        /// </summary>     
        OrderByDateTime   = ((int)(0x0080)),

        /// <summary>       
        /// Fetch message categories for Microsoft Exchange Server via IMAP4, this option requires installation of EWSGetMailPatch on the Microsoft Exchange Server.
        /// </summary> 
        GetCategories     = ((int)(0x0100)),

        /// <summary>
        /// Get mail with Deleted flag
        /// </summary>
        ImapDeleted       = ((int)(0x0200)),

        /// <summary>
        /// Get mail without Deleted flag
        /// </summary>
        ImapUndeleted     = ((int)(0x0400)),

        /// <summary>
        /// Fetch message followup flags for Microsoft Exchange Server via IMAP4, this option requires installation of EWSGetMailPatch on the Microsoft Exchange Server.
        /// </summary>
        GetFollowUpFlag   = ((int)(0x0800)),

        /// <summary>
        /// Include all folders in searching
        /// </summary>
        IncludeAllFolders = ((int)(0x1000)),

    }
}
