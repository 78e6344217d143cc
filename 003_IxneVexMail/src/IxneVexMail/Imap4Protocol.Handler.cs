using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    /// <summary>
    /// The members of IMailProtocolHandler that the IMAP4 engine (Imap4Protocol, S/Imap4Protocol.2.cs,
    /// written sync only) holds in no first-commit file: the mailbox name POP3 and IMAP4 start in, and
    /// the Task form of its explicitly implemented SendCommand; its other Task forms are the
    /// interface's, which run its sync bodies.
    /// </summary>
    internal partial class Imap4Protocol
    {
        public string DefaultFolderName
        {
            get { return "INBOX"; }
        }

        public async Task<string> SendCommandAsync(string command)
        {
            return ((IMailProtocolHandler)this).SendCommand(command);
        }
    }
}
