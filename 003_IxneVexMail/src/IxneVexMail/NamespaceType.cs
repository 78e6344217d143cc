namespace IxneVexMail
{
    /// <summary>
    /// Which IMAP4 namespaces MailClient.GetFoldersAsync lists. Written from its callers
    /// (MailClient.Async.cs); the first commit uses it but holds no definition.
    /// </summary>
    public enum NamespaceType
    {
        AllNamespace
    }
}
