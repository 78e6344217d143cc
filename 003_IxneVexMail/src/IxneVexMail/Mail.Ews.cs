// New file: the conversation id that the EWS
// engine (EwsProtocolClient.cs GetMail) copies from the listed MailInfo onto the downloaded mail.
namespace IxneVexMail
{
    public sealed partial class Mail
    {
        public byte[] MAPIConversationId { get; set; }
    }
}
