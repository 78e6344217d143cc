namespace IxneVexMail
{
    /// <summary>
    /// Specifies the mail priority for an email message
    /// </summary>
    public enum MailPriority
    {
        /// <summary>
        /// Normal mail
        /// </summary>
        Normal,
        /// <summary>
        /// Urgent mail
        /// </summary>
        High,
        /// <summary>
        /// Not urgent mail
        /// </summary>
        Low
    }
}
