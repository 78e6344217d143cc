namespace IxneVexMail
{
    /// <summary>
    /// Specifies the content that you want to fetch (only for POP3 server)
    /// </summary>
    public enum BodyTextFormat
    {
        /// <summary>
        /// No body text at all
        /// </summary>
        NoBodyText      = 0,
        /// <summary>
        /// Return TextBody only 
        /// </summary>
        TextBodyOnly    = 1,
        /// <summary>
        /// Return HtmlBody only
        /// </summary>
        HtmlBodyOnly    = 2,
        /// <summary>
        /// Return TextBody and HtmlBody
        /// </summary>
        TextAndHtmlBody = 3
    }
}
