namespace IxneVexMail
{
    /// <summary>
    /// For internal use
    /// </summary>
    public enum HeaderEncodingType
    {
        /// <summary>
        /// Members take implicit values from 0 to 3 in declaration order. Inserting or reordering a
        /// member would shift the numeric value of every member after it, so the stored or cast
        /// meaning of each value would change.
        /// </summary>
        EncodingAuto,
        EncodingQuotedPrintable,
        EncodingBase64,
        EncodingNone
    }

    /// <summary>
    /// Specifies the SSL connection mode
    /// </summary>
    public enum SSLConnectType
    {
        /// <summary>
        /// Connect to the server according to the port automatically.
        ///   993 for IMAP over SSL, 995 for POP3 over SSL,
        ///   465 for SMTP over SSL
        /// </summary>
        ConnectSSLAuto,

        /// <summary>
        /// Connect to the server with an SSL connection explicitly
        /// </summary>
        ConnectSSL,

        /// <summary>
        /// Send "STARTTLS" to the server and connect to the server with StartTLS on the current port
        /// </summary>
        ConnectTLS
    };
}
