/*
 * Builds IMAP command text for setting a message's flags and for logging in, and exchanges it
 * through zlajxwvj, zlajxwvk, zlajxwvl and zlajxwvm. AuthenticateAsync picks one login routine
 * from zkygkugt.AuthType and calls zkygkugs.zqajbycs once that routine returns. The
 * challenge-based logins read a server line between each step.
 */
using System;
using System.Text;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwjmhpxj : zwjmhpxt
{
	internal async Task StoreFlagsAsync(MailInfo info)
	{
		zlajxwum();
		// Each set flag adds its name plus a space; Trim at the STORE step drops the last space,
		// so Seen and Flagged give "(\Seen \Flagged)" and no flags give "()", which under IMAP
		// FLAGS clears every flag.
		StringBuilder flags = new StringBuilder();
		if ((info.Flags & MailFlagsType.Seen) == MailFlagsType.Seen)
		{
			flags.Append("\\Seen ");
			// Read and Deleted follow the flag bits before the command is issued.
			info.Read = true;
		}
		else
		{
			info.Read = false;
		}
		if ((info.Flags & MailFlagsType.Answered) == MailFlagsType.Answered)
		{
			flags.Append("\\Answered ");
		}
		if ((info.Flags & MailFlagsType.Flagged) == MailFlagsType.Flagged)
		{
			flags.Append("\\Flagged ");
		}
		if ((info.Flags & MailFlagsType.Deleted) == MailFlagsType.Deleted)
		{
			flags.Append("\\Deleted ");
			info.Deleted = true;
		}
		else
		{
			info.Deleted = false;
		}
		if ((info.Flags & MailFlagsType.Draft) == MailFlagsType.Draft)
		{
			flags.Append("\\Draft ");
		}
		// FLAGS replaces the message's whole flag set, and .SILENT asks the server not to echo the
		// new flags.
		await zlajxwvj(string.Format("UID STORE {0} FLAGS.SILENT ({1})", info.UIDL, flags.ToString().Trim()));
		await zlajxwvl();
	}

	internal async Task AuthenticateAsync()
	{
		switch (zkygkugt.AuthType)
		{
		case ServerAuthType.AuthNTLM:
			await zlajxwuz();
			break;
		case ServerAuthType.AuthXOAUTH2:
			await zlajxwva();
			break;
		case ServerAuthType.AuthCRAM5:
			await zlajxwuy();
			break;
		default:
			await zlajxwvb();
			break;
		}
		zkygkugs.zqajbycs();
	}

	internal async Task AuthenticateCramMd5Async()
	{
		string command = "AUTHENTICATE CRAM-MD5";
		await zlajxwvj(command);
		// Substring(1) drops the leading "+" of the IMAP continuation line, and Trim removes the
		// space before the base64 challenge.
		byte[] challenge = Convert.FromBase64String((await zlajxwvm()).Substring(1).Trim());
		string digest = zwjmhpwi.zmxvqtqp(Encoding.Default.GetBytes(zkygkugt.Password), challenge);
		string response = string.Format("{0} {1}", zkygkugt.User, digest);
		byte[] bytes = Encoding.Default.GetBytes(response);
		await zlajxwvk(Convert.ToBase64String(bytes));
		await zlajxwvl();
	}

	internal async Task LoginAsync()
	{
		string password = zkygkugt.Password;
		// A non-empty password not starting with a quote has backslashes and quotes escaped and is
		// wrapped in quotes, so a"b becomes "a\"b". Otherwise it is sent unchanged.
		string command = (password.Length > 0 && password[0] != '"') ? string.Format("LOGIN {0} \"{1}\"", zkygkugt.User, password.Replace("\\", "\\\\").Replace("\"", "\\\"")) : string.Format("LOGIN {0} {1}", zkygkugt.User, password);
		await zlajxwvj(command);
		await zlajxwvl();
	}

	internal async Task AuthenticateNtlmAsync()
	{
		await zlajxwvj("AUTHENTICATE NTLM");
		await zlajxwvm();
		zwjmhpwe ntlm = new zwjmhpwe();
		ntlm.zoeoxlsk("NTLM", zkygkugt.User, zkygkugt.Password);
		// The same ntlm object is called first with null, then with the server's decoded
		// challenge.
		byte[] bytes = ntlm.zoeoxlsn(null);
		await zlajxwvk(Convert.ToBase64String(bytes));
		byte[] challenge = Convert.FromBase64String((await zlajxwvm()).Substring(1).Trim());
		bytes = ntlm.zoeoxlsn(challenge);
		await zlajxwvk(Convert.ToBase64String(bytes));
		await zlajxwvl();
	}
}
