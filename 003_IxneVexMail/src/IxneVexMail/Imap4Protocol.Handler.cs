using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    /// <summary>
    /// The members of IMailProtocolHandler that the IMAP4 engine (Imap4Protocol, S/Imap4Protocol.Sync.cs,
    /// written sync only) holds in no first-commit file: the mailbox name POP3 and IMAP4 start in,
    /// the Task form of its explicitly implemented SendCommand, and MailClient's EmptyFolderAsync and
    /// GetDelimiterAsync over the commands the engine sends; its other Task forms are the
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

        /// <summary>
        /// Marks every mail of the folder \Deleted and expunges them. An empty folder gets no STORE,
        /// as the server refuses the range 1:* there.
        /// </summary>
        public void EmptyFolder(Imap4Folder folder)
        {
            SelectFolder(folder);
            if (GetMailCount() == 0)
            {
                return;
            }
            SendCommand("STORE 1:* +FLAGS.SILENT (\\Deleted)");
            ReadResponses();
            Expunge();
        }

        /// <summary>
        /// The delimiter the server gave at login (LIST "" "").
        /// </summary>
        public string GetDelimiter()
        {
            EnsureConnected();
            return delimiter.ToString();
        }
    }
}
