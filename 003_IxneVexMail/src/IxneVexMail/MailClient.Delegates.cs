using System.Threading.Tasks;

namespace IxneVexMail
{
    public sealed partial class MailClient
    {
#if SECOND_COPY // DeleteAsync: second copy of MailClient.Async.cs's
        // Mark the email as deleted on the mailbox server
        public async Task DeleteAsync(MailInfo info)
        {
            // Forwarded to the session's protocol object; any exception it raises reaches the
            // caller through the awaited task.
            await _mailProtocol.DeleteAsync(info);
        }

#endif
        // Download the email from the mailbox server
        public async Task<Mail> GetMailAsync(MailInfo info)
        {
            return await m_oProtocol.GetMailAsync(info);
        }

#if SECOND_COPY // QuitAsync: second copy of MailClient.Async.cs's
        // Quit the session with the mailbox server
        public async Task QuitAsync()
        {
            await _mailProtocol.QuitAsync();
        }

#endif
        // Download the email as raw data from the mailbox server
        public async Task<byte[]> GetRawMailAsync(MailInfo info)
        {
            // The engines' download, as the bytes the mail was loaded from.
            return (await m_oProtocol.GetMailAsync(info)).Content;
        }

        /// <summary>
        /// cancel is passed by reference, so a value the handler assigns can be read by the client
        /// after the call returns; every handler below that takes cancel works the same way.
        /// </summary>
        public delegate void OnAuthorizedEventHandler(object sender, ref bool cancel);

        public delegate void OnConnectedEventHandler(object sender, ref bool cancel);

        public delegate void OnIdleEventHandler(object sender, ref bool cancel);

        public delegate void OnQuitEventHandler(object sender, ref bool cancel);

        public delegate void OnReceiveResponseEventHandler(object sender, byte[] data, bool dataStream, ref bool cancel);

        public delegate void OnReceivingDataStreamEventHandler(object sender, MailInfo info, int received, int total, ref bool cancel);

        public delegate void OnSecuringEventHandler(object sender, ref bool cancel);

        public delegate void OnSendCommandEventHandler(object sender, byte[] data, bool dataStream, ref bool cancel);

        public delegate void OnSendingDataStreamEventHandler(object sender, int sent, int total, ref bool cancel);

        /// <summary>
        /// This handler has no cancel parameter, so a log handler cannot signal anything back to
        /// the client.
        /// </summary>
        public delegate void OnWriteLogEventHandler(object sender, string content);
    }
}
