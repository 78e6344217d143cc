/*
 * Deletes one message in a way that depends on the server protocol. Exchange EWS and WebDAV hand
 * off to PurgeMailAsync or ExtractMailAsync. POP3 sends DELE by message index. Other protocols
 * select the default folder once, then set the \Deleted flag by UID. Each path marks the MailInfo
 * as deleted only after its server step completes, and a rejected reply throws ServerException
 * with the response value.
 */
using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient : ClientBase
    {
		private async global::System.Threading.Tasks.Task DeleteCoreAsync(global::IxneVexMail.MailInfo mailInfo)
		{
			if (this.currentServer.Protocol == global::IxneVexMail.ProtocolType.ExchangeEWS)
            {
				await this.PurgeMailAsync(mailInfo);
				mailInfo.Deleted = true;
				return;
			}

			if (this.currentServer.Protocol == global::IxneVexMail.ProtocolType.ExchangeWebDAV)
			{
				await this.ExtractMailAsync(mailInfo);
				mailInfo.Deleted = true;
				return;
			}

			global::IxneVexMail.MailClient.ImapResponse aa = null;
			if (this.currentServer.Protocol == global::IxneVexMail.ProtocolType.Pop3)
			{
				// POP3 addresses messages by their session index rather than UID; for example,
				// index 3 gives "DELE 3\r\n".
				this.lastCommand = string.Format("DELE {0}\r\n", mailInfo.Index);
				await this.LoginAsync(this.lastCommand);
				aa = await this.ExecuteCommandAsync("");
				// 43 is the character code of '+', so any reply not starting with '+' is treated
				// as failure.
				if ((int)aa.Name[0] != 43)
				{
					throw new global::IxneVexMail.ServerException("0", aa.Value);
				}
				mailInfo.Deleted = true;
			}
			else
			{
				string text = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
				// SELECT runs only while isClosing is false; setting isClosing afterwards lets
				// later deletions skip reselecting the folder.
				if (!this.autoLogin && !this.isClosing)
				{
					string releaseToken = this.defaultFolder;
					if (this.isCancelled)
					{
						// When isCancelled is set, backslashes in the folder name are doubled
						// inside the quoted string.
						this.lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", text, releaseToken.Replace("\\", "\\\\"));
					}
					else
					{
						this.lastCommand = string.Format("{0} SELECT \"{1}\"\r\n", text, releaseToken);
					}
					await this.LoginAsync(this.lastCommand);
					aa = await this.ExecuteCommandAsync(text);
					if (string.Compare(aa.Name, 0, "OK", 0, "OK".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0)
					{
						throw new global::IxneVexMail.ServerException("0", aa.Value);
					}
					this.isClosing = true;
				}
				text = string.Format("A{0}", this.NextCommandTag().ToString("d4"));
				// +FLAGS.SILENT adds the flag without asking the server to echo back the updated
				// flags.
				this.lastCommand = string.Format("{0} UID STORE {1} +FLAGS.SILENT (\\Deleted)\r\n", text, mailInfo.UIDL);
				await this.LoginAsync(this.lastCommand);
				aa = await this.ExecuteCommandAsync(text);
				if (string.Compare(aa.Name, 0, "OK", 0, "OK".Length, global::System.StringComparison.OrdinalIgnoreCase) != 0)
				{
					throw new global::IxneVexMail.ServerException("0", aa.Value);
				}
				// Mirrors the server-side flag change in the locally cached flag list.
				mailInfo.imap4Flags = global::IxneVexMail.MailClient.ParenthesizeList(mailInfo.imap4Flags, "\\Deleted", null, null);
				mailInfo.Deleted = true;
			}
		}
	}
}
