/*
 * Changes message state on a mail server and ends the session. Each IMAP command gets a tag of "A"
 * plus a four-digit number from NextCommandId; the command is sent with SendLineAsync, the tagged
 * reply is read with ReadResponseAsync, and a MailException is thrown unless the status starts
 * with OK. The current folder is SELECTed first if neither folderOpened nor folderSelected is set.
 * ExpungeAsync clears both of those flags, so the next flag change selects the folder again. The
 * local MailInfo fields are updated only after the server accepts the change.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
namespace IxneVexMail
{
	internal sealed partial class MailClient2 : IMailClient
	{
		/// <summary>
		/// Fails for POP3. Returns at once if the message already has the requested state. Exchange
		/// servers are handed to their own update methods, and Read is set only after those calls
		/// return.
		/// </summary>
		private async Task SetReadAsync(MailInfo info, bool bRead)
		{
			if (this.mailServer.Protocol == ServerProtocol2.Pop3)
			{
				throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
			}
			if (info.Read == bRead)
			{
				return;
			}
			if (this.mailServer.Protocol == ServerProtocol2.ExchangeEWS)
			{
				await this.UpdateReadStateEwsAsync(info, bRead);
				info.Read = bRead;
				return;
			}
			if (this.mailServer.Protocol == ServerProtocol2.ExchangeWebDAV)
			{
				await this.UpdateReadStateWebDavAsync(info, bRead);
				info.Read = bRead;
				return;
			}
			CommandResponse response = null;
			// For example, if NextCommandId returns 7, the tag is "A0007". This tag is used only
			// by the SELECT below.
			string commandTag = string.Format("A{0}", this.NextCommandId().ToString("d4"));
			if (!this.folderOpened && !this.folderSelected)
			{
				string folderPath = this.currentFolderPath;
				// When escapeFolderPath is set, backslashes are doubled inside the quoted name, so
				// a\b is sent as "a\\b".
				if (this.escapeFolderPath)
				{
					this.currentCommand = string.Format("{0} SELECT \"{1}\"\r\n", commandTag, folderPath.Replace("\\", "\\\\"));
				}
				else
				{
					this.currentCommand = string.Format("{0} SELECT \"{1}\"\r\n", commandTag, folderPath);
				}
				await this.SendLineAsync(this.currentCommand);
				response = await this.ReadResponseAsync(commandTag);
				// Only the first two characters of Status are compared, ignoring case, so "ok"
				// also passes.
				if (string.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
				{
					throw new MailException("0", response.Message);
				}
				this.folderSelected = true;
			}
			// STORE takes a fresh tag so its tagged reply can't be confused with the SELECT reply.
			commandTag = string.Format("A{0}", this.NextCommandId().ToString("d4"));
			if (bRead)
			{
				// The .SILENT form adds or removes only \Seen and asks the server not to send the
				// new flags back. UIDL is used as the message UID.
				this.currentCommand = string.Format("{0} UID STORE {1} +FLAGS.SILENT (\\Seen)\r\n", commandTag, info.UIDL);
			}
			else
			{
				this.currentCommand = string.Format("{0} UID STORE {1} -FLAGS.SILENT (\\Seen)\r\n", commandTag, info.UIDL);
			}
			await this.SendLineAsync(this.currentCommand);
			response = await this.ReadResponseAsync(commandTag);
			if (string.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
			{
				throw new MailException("0", response.Message);
			}
			// rawFlags is edited only after the server returns OK, so the cached flags match the
			// server.
			if (!bRead)
			{
				info.rawFlags = MailClient2.RemoveFlag(info.rawFlags, "\\Seen", null, null);
			}
			else
			{
				info.rawFlags = MailClient2.AddFlag(info.rawFlags, "\\Seen", null, null);
			}
			info.Read = bRead;
		}

		private async Task SetFlagsAsync(MailInfo info, string sFlags)
		{
			if (this.mailServer.Protocol == ServerProtocol2.Pop3)
			{
				throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
			}
			if (this.mailServer.Protocol == ServerProtocol2.ExchangeEWS || this.mailServer.Protocol == ServerProtocol2.ExchangeWebDAV)
			{
				throw new MailException("0", "500 Exchange Web Service or WebDAV protocol doesn't support the operation!");
			}
			CommandResponse response = null;
			string commandTag = string.Format("A{0}", this.NextCommandId().ToString("d4"));
			if (!this.folderOpened && !this.folderSelected)
			{
				string folderPath = this.currentFolderPath;
				if (this.escapeFolderPath)
				{
					this.currentCommand = string.Format("{0} SELECT \"{1}\"\r\n", commandTag, folderPath.Replace("\\", "\\\\"));
				}
				else
				{
					this.currentCommand = string.Format("{0} SELECT \"{1}\"\r\n", commandTag, folderPath);
				}
				await this.SendLineAsync(this.currentCommand);
				response = await this.ReadResponseAsync(commandTag);
				if (string.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
				{
					throw new MailException("0", response.Message);
				}
				this.folderSelected = true;
			}
			commandTag = string.Format("A{0}", this.NextCommandId().ToString("d4"));
			// FLAGS.SILENT replaces the whole flag set. Parentheses, spaces and tabs are trimmed
			// from both ends, so "(\Seen \Flagged)" and "\Seen \Flagged" both become a single
			// parenthesised list.
			this.currentCommand = string.Format("{0} UID STORE {1} FLAGS.SILENT ({2})\r\n", commandTag, info.UIDL, sFlags.Trim("() \t".ToCharArray()));
			await this.SendLineAsync(this.currentCommand);
			response = await this.ReadResponseAsync(commandTag);
			if (string.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
			{
				throw new MailException("0", response.Message);
			}
			info.rawFlags = sFlags.Trim("() \t".ToCharArray());
			// Read and Deleted come from a case-insensitive search of the new flags, so "\seen"
			// also sets Read.
			string upperFlags = sFlags.ToUpper();
			if (upperFlags.IndexOf("\\SEEN") != -1)
			{
				info.Read = true;
			}
			else
			{
				info.Read = false;
			}
			if (upperFlags.IndexOf("\\DELETED") != -1)
			{
				info.Deleted = true;
			}
			else
			{
				info.Deleted = false;
			}
		}

		/// <summary>
		/// POP3 sends QUIT without a tag and expects a reply that starts with '+'. IMAP expunges
		/// first if deletions are pending or a folder is selected, then sends LOGOUT. Any other
		/// protocol only marks the client as disconnected.
		/// </summary>
		private async Task QuitAsync()
		{
			CommandResponse response = null;
			if (this.mailServer.Protocol == ServerProtocol2.Pop3)
			{
				this.currentCommand = "QUIT\r\n";
				await this.SendLineAsync(this.currentCommand);
				response = await this.ReadResponseAsync("");
				if (response.Status[0] != '+')
				{
					throw new MailException("0", response.Message);
				}
			}
			else if (this.mailServer.Protocol == ServerProtocol2.Imap4)
			{
				if (this.deletedMessages.Count > 0 || this.folderSelected)
				{
					await this.ExpungeAsync();
				}
				string logoutTag = string.Format("A{0}", this.NextCommandId().ToString("d4"));
				this.currentCommand = string.Format("{0} LOGOUT\r\n", logoutTag);
				await this.SendLineAsync(this.currentCommand);
				response = await this.ReadResponseAsync(logoutTag);
				if (string.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
				{
					throw new MailException("0", response.Message);
				}
			}
			else
			{
				this.connected = false;
			}
			// The handlers are taken from the WinRT event token table. The invocation list is null
			// when nobody has subscribed, and then no event is raised.
			EventHandler<SendStatus> handler = EventRegistrationTokenTable<EventHandler<SendStatus>>.GetOrCreateEventRegistrationTokenTable(ref this.statusEventTable).InvocationList;
			if (handler != null)
			{
				SendStatus status = new SendStatus();
				status.Status = "Disconnecting ...";
				handler(this, status);
			}
			// Close runs only if no earlier step threw.
			this.Close();
		}

		private async Task ExpungeAsync()
		{
			if (this.mailServer.Protocol == ServerProtocol2.Pop3)
			{
				throw new MailException("0", "-ERR POP3 protocol doesn't support the operation!");
			}
			if (this.mailServer.Protocol == ServerProtocol2.ExchangeEWS || this.mailServer.Protocol == ServerProtocol2.ExchangeWebDAV)
			{
				throw new MailException("0", "-ERR Exchange EWS/WebDAV protocol doesn't support the operation!");
			}
			// The flags are cleared before EXPUNGE is sent, so even a failed EXPUNGE makes the
			// next flag change SELECT the folder again.
			this.folderOpened = false;
			this.folderSelected = false;
			string commandTag = string.Format("A{0}", this.NextCommandId().ToString("d4"));
			this.currentCommand = string.Format("{0} EXPUNGE\r\n", commandTag);
			await this.SendLineAsync(this.currentCommand);
			CommandResponse response = await this.ReadResponseAsync(commandTag);
			if (string.Compare(response.Status, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
			{
				throw new MailException("0", response.Message);
			}
		}
	}
}
