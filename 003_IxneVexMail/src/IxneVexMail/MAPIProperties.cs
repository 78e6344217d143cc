namespace IxneVexMail
{
    /// <summary>
    /// The MAPI property identifiers (the upper 16 bits of a property tag, as in the stream names
    /// __substg1.0_IIIITTTT and the entries of __properties_version1.0) that the Outlook .msg code
    /// reads and writes, under the names MsgReadProcessor uses. Values are the MAPI property
    /// numbers. PR_RECIPIENT_TYPE_EX, PR_RECIPIENT_SMTP_ADDRESS, PR_DELEGATOR_ID and
    /// PR_DELEGATOR_ID_ALT have no standard number; they take the numbers that S/Encryption.cs
    /// (MapiPropertyId, the same list with its names stripped) holds beyond the standard ones.
    /// </summary>
    internal enum MAPIProperties
    {
        PR_MESSAGE_CLASS = 0x001A,
        PR_SUBJECT = 0x0037,
        PR_CLIENT_SUBMIT_TIME = 0x0039,
        PR_SENT_REPRESENTING_SEARCH_KEY = 0x003B,
        PR_RECEIVED_BY_NAME = 0x0040,
        PR_SENT_REPRESENTING_ENTRYID = 0x0041,
        PR_SENT_REPRESENTING_NAME = 0x0042,
        PR_SENT_REPRESENTING_EMAIL_ADDRESS = 0x0065,
        PR_CONVERSATION_TOPIC = 0x0070,
        PR_RECEIVED_BY_EMAIL_ADDRESS = 0x0076,
        PR_TRANSPORT_MESSAGE_HEADERS = 0x007D,
        PR_RECIPIENT_TYPE = 0x0C15,
        PR_SENDER_ENTRYID = 0x0C19,
        PR_SENDER_NAME = 0x0C1A,
        PR_SENDER_SEARCH_KEY = 0x0C1D,
        PR_SENDER_ADDRTYPE = 0x0C1E,
        PR_SENDER_EMAIL_ADDRESS = 0x0C1F,
        PR_DISPLAY_TO = 0x0E04,
        PR_MESSAGE_DELIVERY_TIME = 0x0E06,
        PR_MESSAGE_FLAGS = 0x0E07,
        PR_NORMALIZED_SUBJECT = 0x0E1D,
        PR_ATTACH_NUM = 0x0E21,
        PR_ENTRYID = 0x0FFF,
        PR_BODY = 0x1000,
        PR_RTF_COMPRESSED = 0x1009,
        PR_HTML = 0x1013,
        PR_INTERNET_MESSAGE_ID = 0x1035,
        PR_INTERNET_REFERENCES = 0x1039,
        PR_IN_REPLY_TO_ID = 0x1042,
        PR_ROWID = 0x3000,
        PR_DISPLAY_NAME = 0x3001,
        PR_ADDRTYPE = 0x3002,
        PR_EMAIL_ADDRESS = 0x3003,
        PR_CREATION_TIME = 0x3007,
        PR_LAST_MODIFICATION_TIME = 0x3008,
        PR_SEARCH_KEY = 0x300B,
        PR_CONVERSATION_ID = 0x3013,
        PR_ATTACH_DATA_BIN = 0x3701,
        PR_ATTACH_FILENAME = 0x3704,
        PR_ATTACH_METHOD = 0x3705,
        PR_ATTACH_LONG_FILENAME = 0x3707,
        PR_ATTACH_MIME_TAG = 0x370E,
        PR_ATTACH_CONTENT_ID = 0x3712,
        PR_SMTP_ADDRESS = 0x39FE,
        PR_TRANSMITABLE_DISPLAY_NAME = 0x3A20,
        PR_INTERNET_CPID = 0x3FDE,
        PR_MESSAGE_CODEPAGE = 0x3FFD,
        PR_SENT_REPRESENTING_FLAGS = 0x401A,
        PR_SENDER_SMTP_ADDRESS = 0x5D01,
        PR_RECIPIENT_DISPLAY_NAME = 0x5FF6,
        PR_RECIPIENT_TYPE_EX = 0x5FFD,
        PR_RECIPIENT_SMTP_ADDRESS = 0x6001,
        PR_DELEGATOR_ID = 0x67F0,
        PR_DELEGATOR_ID_ALT = 0x67FF
    }
}
