namespace IxneVexMail
{
    /// <summary>
    /// What a storage of an Outlook .msg file holds, from its name: the top-level message
    /// (Storage), an attached message (EmbeddedMessage), an attachment, a recipient, the
    /// named-property map. The streams of a storage take its type, which sets the header size of
    /// its properties stream (MsgStream.GetHeaderSize). MsgStorage names it MsgStorageType,
    /// MsgStream MsgStorageKind and MsgReadProcessor MAPIDataType; written from those callers.
    /// </summary>
    internal enum MsgStorageType
    {
        Storage,
        Message,
        EmbeddedMessage,
        Attachment,
        Recipient,
        NameId
    }
}
