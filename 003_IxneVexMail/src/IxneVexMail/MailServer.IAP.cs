/*
 * Carries out the IMAP side of mail operations for the partial MailServerImpl. Flag changes go
 * through UID STORE, and folder subscriptions go through SUBSCRIBE or UNSUBSCRIBE. Each of these
 * checks the connection, sends one command with t4Execute and reads the reply with t4ReadResponse
 * before it updates the local MailInfo or Imap4Folder. Listing categories, marking read, and
 * creating or deleting folders are reported as unsupported by throwing exceptions.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;

namespace IxneVexMail
{
	internal partial class MailServerImpl : MailProtocolClient
	{
        #region IMAP4

        #region ListCategories

        private async Task<CategoryCollection> t4ListCategories()
        {
            // Because the method is async, the exception below reaches the caller through the
            // returned task, not at the call itself.
            await Task.Delay(0);

            throw new MailServerException("BAD", "BAD IMAP protocol doesn't support the operation!");
        }
        #endregion

        #region MarkRead

        private async Task t4MarkRead(MailInfo info)
        {
            await Task.Delay(0);

            throw new MailServerException("BAD", "BAD IMAP protocol doesn't support the operation!");
        }

        private async Task t4SetSeenStatus(MailInfo info, string flags)
        {
            t4CheckConnection();
            await t4Prepare();

            // FLAGS.SILENT replaces the message's whole flag set without an untagged FETCH reply.
            // For example, UIDL 42 and flags "(\Seen \Deleted)" are trimmed of parentheses, spaces
            // and tabs, which gives "UID STORE 42 FLAGS.SILENT (\Seen \Deleted)".
            await t4Execute(string.Format("UID STORE {0} FLAGS.SILENT ({1})",
                info.UIDL, flags.Trim("() \t".ToCharArray())));
            await t4ReadResponse();

            // Upper-casing makes the \Seen and \Deleted checks case-insensitive. Only these two
            // bits of info.Flags are changed here, and other bits such as Answered keep their old
            // values.
            string szFlags = flags.ToUpper();

            // Parse Email flags
            info.Read = szFlags.IndexOf("\\SEEN") == -1 ? false : true;
            info.Deleted = szFlags.IndexOf("\\DELETED") == -1 ? false : true;

            if (info.Read)
                info.Flags |= MailFlagsType.Seen;
            else
                info.Flags &= ~MailFlagsType.Seen;

            if (info.Deleted)
                info.Flags |= MailFlagsType.Deleted;
            else
                info.Flags &= ~MailFlagsType.Deleted;
        }

        private async Task t4SetFlags(MailInfo info, MailFlagsType flags)
        {
            t4CheckConnection();

            // The flag list is built from the bits already set in info.Flags, and Read and Deleted
            // are kept in step with them. If no bits are set, it sends "()", which clears every
            // flag on the server.
            StringBuilder szFlags = new StringBuilder();

            if ((info.Flags & MailFlagsType.Seen) == MailFlagsType.Seen)
            {
                szFlags.Append("\\Seen ");
                info.Read = true;
            }
            else
            {
                info.Read = false;
            }

            if ((info.Flags & MailFlagsType.Answered) == MailFlagsType.Answered)
            {
                szFlags.Append("\\Answered ");
            }

            if ((info.Flags & MailFlagsType.Flagged) == MailFlagsType.Flagged)
            {
                szFlags.Append("\\Flagged ");
            }

            if ((info.Flags & MailFlagsType.Deleted) == MailFlagsType.Deleted)
            {
                szFlags.Append("\\Deleted ");
                info.Deleted = true;
            }
            else
            {
                info.Deleted = false;
            }

            if ((info.Flags & MailFlagsType.Draft) == MailFlagsType.Draft)
            {
                szFlags.Append("\\Draft ");
            }

			await t4Execute(string.Format("UID STORE {0} FLAGS.SILENT ({1})",
				info.UIDL, szFlags.ToString().Trim()));
            await t4ReadResponse();
        }

        #endregion

        private async Task t4Subscribe(Imap4Folder folder)
        {
            t4CheckConnection();

            await t4Execute("SUBSCRIBE \"" + ImapHelper.EncodeFolderName(folder.ServerPath) + "\"");
            await t4ReadResponse();

            // Subscribed changes only after the server reply has been read.
            folder.Subscribed = true;
        }

        private async Task t4Unsubscribe(Imap4Folder folder)
        {
            t4CheckConnection();

            await t4Execute("UNSUBSCRIBE \"" + ImapHelper.EncodeFolderName(folder.ServerPath) + "\"");
            await t4ReadResponse();

            folder.Subscribed = false;
        }

        private async Task t4DeleteFolder(Imap4Folder folder)
        {
            await Task.Delay(0);

            throw new Exception("IMAP protocol doesn't support this method!");
        }

        private async Task<string> t4CreateFolder(Imap4Folder folder)
        {
            await Task.Delay(0);

			throw new Exception("IMAP protocol doesn't support this method!");
        }

        #endregion
    }
}
