namespace IxneVexMail
{
    /// <summary>
    /// How MailClient.LoginAsync secures the connection: Plain and Auto leave SSL off, Ssl connects
    /// with SSL/TLS at once, StartTLS upgrades a plain connection. Written from its callers
    /// (MailClient.Async.cs); the first commit uses it but holds no definition.
    /// </summary>
    public enum ConnectionSecurity
    {
        Plain,
        Auto,
        Ssl,
        StartTLS
    }
}
