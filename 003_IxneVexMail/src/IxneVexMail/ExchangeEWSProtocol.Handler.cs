namespace IxneVexMail
{
    /// <summary>
    /// The members of IMailProtocolHandler that the EWS engine (ExchangeEWSProtocol) holds in no
    /// first-commit file: the default folder name, and the interface's names for GetCategories and
    /// GetRootFolders. The rest are the bodies of EwsProtocolClient.cs and of EwsClient.cs (the second
    /// copy of this engine, its members that the first holds left out in #if SECOND_COPY); the async
    /// forms are the interface's, which run the engine's sync bodies, as the first commit's async
    /// state machines for this engine are lost.
    /// </summary>
    internal partial class ExchangeEWSProtocol
    {
        public string DefaultFolderName
        {
            get { return "Inbox"; }
        }

        public CategoryCollection GetMailCategories(MailInfo info)
        {
            return GetCategories(info);
        }

        /// <summary>
        /// The mailbox folders (a deep FindFolder from the message root).
        /// </summary>
        public Imap4Folder[] GetFolders()
        {
            return GetRootFolders();
        }
    }
}
