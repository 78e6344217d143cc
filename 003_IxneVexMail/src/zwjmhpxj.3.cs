/*
 * Performs IMAP operations asynchronously. Each public method first calls zlajxwum, and most then
 * send a command string through zlajxwvj and await zlajxwvl before updating local state such as
 * MailInfo flags or folder names.
 */
using System;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwjmhpxj : zwjmhpxt
{
	public async Task LogoutAsync()
	{
		this.zlajxwum();
		await this.zlajxwvj("LOGOUT");
		await this.zlajxwvl();
		this.zkygkugs.zqajbycu();
	}

	public async Task SetReadFlagAsync(MailInfo info, bool read)
	{
		this.zlajxwum();
		// The command is skipped when the local Read value already matches, unless _IMAP4UIDOnly
		// forces it to be sent anyway.
		if (info.Read != read || this.zkygkugs._IMAP4UIDOnly)
		{
			await this.zlajxwur();
			// For example, UIDL 42 with read true gives "UID STORE 42 +FLAGS.SILENT (\Seen)".
			string text = $"UID STORE {info.UIDL} {((read ? "+" : "-"))}FLAGS.SILENT (\\Seen)";
			await this.zlajxwvj(text);
			await this.zlajxwvl();
			// Local flags change only after both awaits finish, so a throw leaves info unchanged.
			info.Read = read;
			if (read)
			{
				info.Flags |= MailFlagsType.Seen;
				info.IMAP4MailFlags = zwjmhpxj.zlajxwuk(info.IMAP4MailFlags, "\\Seen", true);
			}
			else
			{
				info.Flags &= ~MailFlagsType.Seen;
				info.IMAP4MailFlags = zwjmhpxj.zlajxwuk(info.IMAP4MailFlags, "\\Seen", false);
			}
		}
	}

	public async Task MoveMailAsync(MailInfo info, Imap4Folder folder)
	{
		this.zlajxwum();
		await this.zssihxlp(info, folder);
		await this.zssihxlj(info);
	}

	public async Task NoopAsync()
	{
		this.zlajxwum();
		await this.zlajxwvj("NOOP");
		await this.zlajxwvl();
	}

	public async Task CloseAsync()
	{
		this.zlajxwum();
		// zssihxlv runs only when zkygkugy is set, but zssihxlw always runs.
		if (this.zkygkugy)
		{
			await this.zssihxlv();
		}
		await this.zssihxlw();
	}

	public async Task RenameFolderAsync(Imap4Folder folder, string newName)
	{
		this.zlajxwum();
		string serverPath = folder.ServerPath;
		// Only the last separator counts. With "/", the path "A/B/Old" and the new name "New", the
		// result is "A/B/" plus the encoded "New". Without a separator, the new name is a
		// top-level path.
		int index = serverPath.LastIndexOf(this.zkygkugv);
		string newPath;
		if (index == -1)
		{
			newPath = zwjmhpxo.zdmejxbj(newName);
		}
		else
		{
			newPath = string.Format("{0}{1}{2}", serverPath.Substring(0, index), this.zkygkugv, zwjmhpxo.zdmejxbj(newName));
		}
		string command = "RENAME \"" + zwjmhpxo.zdmejxbi(serverPath) + "\" \"" + zwjmhpxo.zdmejxbi(newPath) + "\"";
		await this.zlajxwvj(command);
		await this.zlajxwvl();
		folder.zwicaeeg(newName);
	}

	public async Task UndeleteAllAsync()
	{
		this.zlajxwum();
		await this.zlajxwur();
		// The set "1:*" covers every message sequence number.
		string command = "STORE 1:* -FLAGS.SILENT (\\Deleted)";
		await this.zlajxwvj(command);
		await this.zlajxwvl();
	}
}
