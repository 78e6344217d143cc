namespace IxneVexMail
{
    /// <summary>
    /// Specifies the server protocol type
    /// </summary>
    public enum ServerProtocol
    {
        /// <summary>
        /// Connect to a POP3 server
        /// </summary>
        Pop3,
        /// <summary>
        /// Connect to an IMAP4 server
        /// </summary>
        Imap4,
        /// <summary>
        /// Connect to a Microsoft Exchange Server by Exchange Web Services
        /// </summary>
        ExchangeEWS,
        /// <summary>
        /// Connect to a Microsoft Exchange Server by WebDAV
        /// </summary>
        ExchangeWebDAV,
        /// <summary>
        /// Connect to a Microsoft Exchange Online by Microsoft Graph API
        /// </summary>
        MsGraphApi,
        /// <summary>
        /// Connect to a Gmail account by Gmail RESTful API
        /// </summary>
        GmailRestApi

    }

    /// <summary>
    /// Specifies the authentication type for the server
    /// </summary>
    public enum ServerAuthType
    {
        /// <summary>
        /// Authenticate with user name and password (LOGIN)
        /// </summary>
        AuthLogin,
        /// <summary>
        /// Authenticate with CRAM-MD5
        /// </summary>
        AuthCRAM5,
        /// <summary>
        /// Authenticate with NTLM
        /// </summary>
        AuthNTLM,
        /// <summary>
        /// Authenticate with an OAUTH2 access token
        /// </summary>
        AuthXOAUTH2
    }
}
