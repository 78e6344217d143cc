/*
 * Sends IMAP folder and message commands over the inherited connection: folder subscription
 * changes, folder selection, and removal of a message's deleted flag. Each of these sends one
 * command, reads the response, and only then updates local state. SearchMailAsync logs in before
 * delegating to the internal search. Two block and raw-command methods always throw, because IMAP
 * has no counterpart for them.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace IxneVexMail
{
    partial class Imap : Pop3
    {
        async Task<MailInfo[]> SearchMailAsync(string sFilter)
        {
            await Login();

            return await SearchMailInternalAsync(sFilter, false);
        }

        public async Task SubscribeAsync(Imap4Folder folder)
        {
            CheckConnectionStatus();

            string sCommand;

            // The path is escaped and wrapped in quotes so that a folder name containing spaces is
            // sent as one string argument.
            sCommand = string.Format("SUBSCRIBE \"{0}\"", IMAP4Util.EscapeString(folder.ServerPath));

            await SendCommandAsync(sCommand);

            await ReadResponseAsync();

            folder.Subscribed = true;
        }

        public async Task UnsubscribeAsync(Imap4Folder folder)
        {
            CheckConnectionStatus();

            string sCommand;

            sCommand = string.Format("UNSUBSCRIBE \"{0}\"", IMAP4Util.EscapeString(folder.ServerPath));

            await SendCommandAsync(sCommand);

            await ReadResponseAsync();

            folder.Subscribed = false;
        }

        public async Task SelectFolderByPathAsync(Imap4Folder folder)
        {
            CheckConnectionStatus();

            // Cleared before SELECT so the previous folder is not reported as accessed while the
            // new selection is pending; the path and flag are set only after the response is read.
            this.m_bFolderAccessed = false;

            string sCommand = string.Format("SELECT \"{0}\"", IMAP4Util.EscapeString(folder.ServerPath));

            await SendCommandAsync(sCommand);

            await ReadResponseAsync();

            this.m_sCurrentPath = folder.ServerPath;

            this.m_bFolderAccessed = true;

            return;
        }
        
        async Task ReadResponseBlockAsync(StringBuilder sSplit, bool bSingleLine)
        {
            await Task.Delay(0);
            // Always throws; Task.Delay(0) only gives the async method an await.
            throw new Exception("IMAP protocol doesn't support this method!");
        }

 

        public async Task DeleteMailAsync(MailInfo info)
        {
            CheckConnectionStatus();

            // Returns without a server call when the message is not marked deleted, unless the
            // UID-only option is set.
            if(!info.Deleted && !m_Options._IMAP4UIDOnly)
                return;

            await Login();

            // The minus form removes \Deleted by UID, and .SILENT asks the server not to echo the
            // resulting flags.
            string cmd = string.Format("UID STORE {0} -FLAGS.SILENT (\\Deleted)", info.UIDL);

            await SendCommandAsync(cmd);

            await ReadResponseAsync();

            info.IMAP4MailFlags = ChangeFlags(info.IMAP4MailFlags, @"\Deleted", false);
            info.Flags &= ~MailFlagsType.Flagged;
            info.Deleted = false;
        }

    
        async Task SendRawCommandAsync(string sBuf)
        {
            await Task.Delay(0);
            throw new MailServerException("BAD", "BAD IMAP protocol doesn't support the operation!");
        }
    }
}
