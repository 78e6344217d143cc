/*
 * Sends IMAP commands for one session and interprets the replies. Each method passes a command
 * string to zlajxwvj and then awaits the reply array from zlajxwvl. The folder listing is built
 * into a tree of top-level folders that carry their subscription flags. The UIDVALIDITY value is
 * read from the reply to a SELECT of the folder named by zuhmuned.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal partial class zwjmhpxj : zwjmhpxt
{
	public async Task ExpungeAsync()
	{
		zlajxwum();
		await zlajxwur();
		await zlajxwvj("EXPUNGE");
		await zlajxwvl();
	}
	public async Task<string> GetNotSupportedTextAsync()
	{
		await System.Threading.Tasks.Task.Delay(0);
		// Because the method is async, the exception reaches the caller through the returned task.
		throw new System.Exception("IMAP protocol doesn't support this method!");
	}
	public async Task<IxneVexMail.Imap4Folder[]> GetFoldersAsync()
	{
		zlajxwum();
		// Keys match case, so paths differing only in case stay distinct folders.
		Dictionary<string, IxneVexMail.Imap4Folder> folders = new Dictionary<string, IxneVexMail.Imap4Folder>(StringComparer.Ordinal);
		await zlajxwvj("LIST \"\" \"*\"");
		zwjmhpwc[] array = await zlajxwvl();
		for (int i = 0; i < array.Length; i++)
		{
			IxneVexMail.Imap4Folder folder = zlajxwty(array[i]);
			// When a path repeats, the first folder parsed for it is kept.
			if (!folders.ContainsKey(folder.ServerPath))
			{
				folders.Add(folder.ServerPath, folder);
			}
		}
		array = await zlajxwuv();
		for (int i = 0; i < array.Length; i++)
		{
			string text = zlajxwtz(array[i]);
			// Subscription entries whose path was not in the LIST reply are ignored.
			if (folders.ContainsKey(text))
			{
				folders[text].Subscribed = true;
			}
		}
		List<IxneVexMail.Imap4Folder> list = new List<IxneVexMail.Imap4Folder>();
		foreach (string key in folders.Keys)
		{
			IxneVexMail.Imap4Folder folder = folders[key];
			// An empty zcxihlah makes a top-level folder. A folder whose zcxihlah is not a listed
			// path is neither returned nor attached.
			if (string.IsNullOrEmpty(folder.zcxihlah))
			{
				// The comparison ignores case, so "INBOX" also sets zcxihlai.
				if (string.Compare(folder.ServerPath, "Inbox", true) == 0)
				{
					folder.zcxihlai = true;
				}
				list.Add(folder);
			}
			else if (folders.ContainsKey(folder.zcxihlah))
			{
				folders[folder.zcxihlah].zcxihlae.Add(folder);
			}
		}
		return list.ToArray();
	}
	public async Task<IxneVexMail.Imap4Folder[]> GetFoldersNotSupportedAsync()
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new IxneVexMail.MailServerException("BAD", "BAD IMAP protocol doesn't support the operation!");
	}
	public async Task<IxneVexMail.CategoryCollection> GetCategoriesAsync()
	{
		await System.Threading.Tasks.Task.Delay(0);
		throw new IxneVexMail.MailServerException("BAD", "BAD IMAP protocol doesn't support the operation!");
	}
	public async Task<string> GetUidValidityAsync()
	{
		zlajxwum();
		string text = string.Format("SELECT \"{0}\"", zwjmhpxo.zdmejxbi(zuhmuned));
		await zlajxwvj(text);
		zwjmhpwc[] array = await zlajxwvl();
		zkygkugy = true;
		foreach (zwjmhpwc line in array)
		{
			// Upper-casing lets the keyword match in any case. For example, "* OK [UIDVALIDITY
			// 3857529045] UIDs valid" leaves "3857529045] UIDS VALID" after the trim, and the cut
			// at "]" gives "3857529045".
			string text3 = line.ToString().ToUpper();
			int num = text3.IndexOf("UIDVALIDITY");
			if (num != -1)
			{
				string text4 = text3.Substring(num + "UIDVALIDITY".Length).Trim(" \t\r\n".ToCharArray());
				num = text4.IndexOfAny("])\r\n\t ".ToCharArray());
				if (num != -1)
				{
					text4 = text4.Substring(0, num).Trim(" \t\r\n])".ToCharArray());
				}
				else
				{
					// If no delimiter follows the value, an empty string is returned.
					text4 = "";
				}
				return text4;
			}
		}
		// An empty string is returned when no reply line mentions UIDVALIDITY.
		return "";
	}
}
