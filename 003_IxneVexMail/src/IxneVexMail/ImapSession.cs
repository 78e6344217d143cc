/*
 * Adds IMAP commands to the session; each method checks the connection, sends one command or
 * chains other session calls, then reads the reply. Moving a message is a copy followed by a
 * delete.
 */
using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
	internal partial class ImapSession : ProtocolSession
	{
		internal async Task MoveMailAsync(IxneVexMail.MailInfo info, IxneVexMail.Imap4Folder destFolder)
		{
			this.EnsureConnected();

			await this.CopyMailAsync(info, destFolder);

			// If the copy throws, the delete is never reached, so the original message stays.
			await this.DeleteMailAsync(info);
		}

		private async Task NoopAsync()
		{
			this.EnsureConnected();

			await this.SendCommandAsync("NOOP");

			await this.ReadResponseAsync();
		}

		internal async Task UndeleteAllAsync()
		{
			this.EnsureConnected();

			await this.EnsureSelectedAsync();

			// Clears the Deleted flag on every message in the selected folder; SILENT asks the
			// server not to echo the flags.
			await this.SendCommandAsync("STORE 1:* -FLAGS.SILENT (\\Deleted)");

			await this.ReadResponseAsync();
		}

		internal async Task RenameFolderAsync(IxneVexMail.Imap4Folder folder, string newName)
		{
			this.EnsureConnected();

			string oldPath = folder.ServerPath;
			// Only the last segment changes: "Work/Old" with delimiter '/' and name "New" becomes
			// "Work/New"; a path without the delimiter becomes just the encoded name.
			int index = oldPath.LastIndexOf(this.folderDelimiter);
			string newPath = (index != -1)
				? string.Format("{0}{1}{2}", oldPath.Substring(0, index), this.folderDelimiter, ImapText.EncodeFolderName(newName))
				: ImapText.EncodeFolderName(newName);

			string command = string.Format("RENAME \"{0}\" \"{1}\"", ImapText.Quote(oldPath), ImapText.Quote(newPath));
			await this.SendCommandAsync(command);

			await this.ReadResponseAsync();

			// The local folder is renamed only after the server's reply has been read.
			folder.ApplyRename(newName);
		}

		internal async Task ExpungeAsync()
		{
			this.EnsureConnected();

			await this.EnsureSelectedAsync();

			await this.SendCommandAsync("EXPUNGE");

			await this.ReadResponseAsync();
		}

		internal async Task LogoutAsync()
		{
			this.EnsureConnected();

			await this.SendCommandAsync("LOGOUT");

			await this.ReadResponseAsync();

			this.connection.Close();
		}

		internal async Task QuitAsync()
		{
			this.EnsureConnected();

			if (this.folderSelected)
			{
				await this.CloseFolderAsync();
			}

			await this.EndSessionAsync();
		}
	}
}
