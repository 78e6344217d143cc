namespace IxneVexMail
{
    /// <summary>
    /// Specifies the mail flags for a message on a IMAP4 server
    /// </summary>
    public enum MailFlagsType
    {
        /// <summary>
        ///  No flags
        /// </summary>
        None = ((int)(0x0001)),
        /// <summary>
        /// Seen (read) by a user. This flag is set when GET retrieves the message, unless peek is TRUE
        /// </summary>
        Seen = ((int)(0x0002)),
        /// <summary>
        /// Marked for special urgent or specially followup (the mail client will display in a special way)
        /// </summary>
        Flagged = ((int)(0x0004)),
        /// <summary>
        ///  Incomplete message (the mail client will open it for re-editing)
        /// </summary>  
        Draft = ((int)(0x0008)),
        /// <summary>
        /// Message has been answered
        /// </summary>
        Answered = ((int)(0x0010)),
        /// <summary>
        ///  Message has been forwarded
        /// </summary>
        Forwarded = ((int)(0x0020)),
        /// <summary>
        ///  Message is "deleted" for removal by later EXPUNGE; it may be hidden (the mail client won't show it)
        /// </summary>
        Deleted = ((int)(0x0040)),

    }
}
