using System.Collections.Generic;

namespace IxneVexMail
{
    // The state fields that the message-model partial classes use and that no file declares
    // (their copies read them from a base class that no file holds).
    public sealed partial class HeaderCollection
    {
        private List<HeaderItem> m_headerList;
    }

    public sealed partial class AddressCollection
    {
        private List<MailAddress> m_AddressList;
        private string __Seperator;
    }

    public sealed partial class AttachmentCollection
    {
        private List<Attachment> m_AttachList = new List<Attachment>();

        // The 003 callers take a mail's attachments as an array (Attachment[] atts = mail.Attachments).
        public static implicit operator Attachment[](AttachmentCollection attachments)
        {
            return attachments.m_AttachList.ToArray();
        }
    }

    internal sealed partial class MimePartCollection
    {
        private List<MimePart2> m_EntryList = new List<MimePart2>();
    }

    internal sealed partial class MimePart2
    {
        private HeaderCollection headers;
        private MimePartCollection mimeParts;

        internal HeaderCollection HeaderFields
        {
            get { return headers; }
            set { headers = value; }
        }

        internal MimePartCollection SubParts
        {
            get { return mimeParts; }
            set { mimeParts = value; }
        }
    }

    public sealed partial class Attachment
    {
        private HeaderCollection _relation;

        internal HeaderCollection HeaderFields
        {
            get { return _relation; }
            set { _relation = value; }
        }
    }
}
