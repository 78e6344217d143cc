/*
 * Implements the POP3 read commands RETR, STAT, TOP, LIST and UIDL. Each method first calls
 * zgxduyjo, stores the command text in zvgvqdng, sends it with zvgvqdnf.zaqhpipf and reads the
 * status reply with zaqhpiph. Multi-line replies are then read in batches of up to 8192 through
 * zaqhpipn or zaqhpipo until a terminator line ends the loop.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwjmhpyq : zwjmhpxt
{
	/// <summary>
	/// Downloads a whole message with RETR and reports the progress while reading it.
	/// </summary>
	internal async Task<Mail> RetrieveMailAsync(MailInfo info)
	{
		zgxduyjo();
		int received = 0;
		// Progress is reported once before the command is sent, with zero bytes received against
		// the listed size.
		zvgvqdnd.zqajbycm(info, received, info.Size);
		zvgvqdng = string.Format("RETR {0}\r\n", info.Index);
		await zvgvqdnf.zaqhpipf(zvgvqdng);
		await zvgvqdnf.zaqhpiph(true);
		using (MemoryStream stream = new MemoryStream())
		{
			bool finished = false;
			while (!finished)
			{
				zwjmhpwc[] lines = await zvgvqdnf.zaqhpipn(8192);
				for (int i = 0; i < lines.Length; i++)
				{
					zwjmhpwc line = lines[i];
					if (zgxduyjn(line))
					{
						finished = true;
						break;
					}
					int offset = 0;
					int count = line.zbfehenj;
					// A leading dot is dropped from a content line, so "..x" is stored as ".x" and
					// counts one byte less.
					if (line[0] == '.')
					{
						offset++;
						count--;
					}
					received += count;
					stream.Write(line.zlxbovjf(), offset, count);
				}
				// Progress is reported after each batch, not after each line.
				zvgvqdnd.zqajbycm(info, received, info.Size);
			}
			byte[] data = stream.ToArray();
			stream.Close();
			Mail mail = zvgvqdnd.zqajbydd(data);
			// The listed size is replaced by the number of bytes actually kept after dots were
			// dropped.
			info.Size = data.Length;
			return mail;
		}
	}

	/// <summary>
	/// Returns the number of messages reported by STAT.
	/// </summary>
	internal async Task<int> GetMailCountAsync()
	{
		zgxduyjo();
		zvgvqdng = "STAT\r\n";
		await zvgvqdnf.zaqhpipf(zvgvqdng);
		string response = await zvgvqdnf.zaqhpiph(true);
		// For "+OK 3 1200", the first space sits at 3, so rest is "3 1200" and the count is 3. A
		// reply with no second space is rejected.
		int pos = response.IndexOf(' ');
		if (pos == -1)
		{
			throw new MailServerException("-ERR", response);
		}
		string rest = response.Substring(pos + 1).Trim();
		pos = rest.IndexOf(' ');
		if (pos == -1)
		{
			throw new MailServerException("-ERR", response);
		}
		return int.Parse(rest.Substring(0, pos).Trim());
	}

	/// <summary>
	/// Downloads the headers of a message with TOP.
	/// </summary>
	internal async Task<byte[]> GetMailHeaderAsync(MailInfo info)
	{
		zgxduyjo();
		zvgvqdng = string.Format("TOP {0} 0\r\n", info.Index);
		await zvgvqdnf.zaqhpipf(zvgvqdng);
		await zvgvqdnf.zaqhpiph(true);
		using (MemoryStream stream = new MemoryStream())
		{
			bool finished = false;
			while (!finished)
			{
				zwjmhpwc[] lines = await zvgvqdnf.zaqhpipn(8192);
				for (int i = 0; i < lines.Length; i++)
				{
					zwjmhpwc line = lines[i];
					if (zgxduyjn(line))
					{
						finished = true;
						break;
					}
					stream.Write(line.zlxbovjf(), 0, line.zbfehenj);
				}
			}
			return stream.ToArray();
		}
	}

	/// <summary>
	/// Lists the messages with their sizes (LIST) and unique ids (UIDL).
	/// </summary>
	internal async Task<MailInfo[]> GetMailInfosAsync()
	{
		zgxduyjo();
		List<MailInfo> infos = new List<MailInfo>();
		zvgvqdng = "LIST\r\n";
		await zvgvqdnf.zaqhpipf(zvgvqdng);
		await zvgvqdnf.zaqhpiph(true);
		bool finished = false;
		while (!finished)
		{
			zwjmhpwc[] lines = await zvgvqdnf.zaqhpipo(8192);
			for (int i = 0; i < lines.Length; i++)
			{
				zwjmhpwc line = lines[i];
				zvgvqdnd.zqajbycp(line.zbfehenk);
				// Every line, including the terminator, is first passed to zvgvqdnd.zqajbycp.
				if (line[0] == '.')
				{
					finished = true;
					break;
				}
				int pos = line.zlxbovis(32);
				if (pos == -1)
				{
					throw new MailServerException("-ERR", line.ToString());
				}
				MailInfo info = new MailInfo();
				// For "2 3400", pos is 1, so the size is 3400 and the index is 2.
				info.Size = int.Parse(line.zlxbovjd(pos + 1).ToString().Trim());
				// Index is taken from the message number that starts the line.
				info.Index = int.Parse(line.ToString().Substring(0, pos).Trim());
				infos.Add(info);
			}
		}
		// With no messages listed, UIDL is never sent.
		if (infos.Count == 0)
		{
			return infos.ToArray();
		}
		zvgvqdng = "UIDL\r\n";
		await zvgvqdnf.zaqhpipf(zvgvqdng);
		await zvgvqdnf.zaqhpiph(true);
		finished = false;
		int index = 0;
		while (!finished)
		{
			zwjmhpwc[] lines = await zvgvqdnf.zaqhpipo(8192);
			for (int i = 0; i < lines.Length; i++)
			{
				zwjmhpwc line = lines[i];
				zvgvqdnd.zqajbycp(line.zbfehenk);
				// Ids are matched by position in the list, not by message number. Any lines after
				// the last listed message are ignored.
				if (line[0] == '.' || index == infos.Count)
				{
					finished = true;
					break;
				}
				int pos = line.zlxbovis(32);
				if (pos == -1)
				{
					throw new MailServerException("-ERR", line.ToString());
				}
				infos[index].UIDL = line.zlxbovjd(pos + 1).ToString().Trim();
				index++;
			}
		}
		return infos.ToArray();
	}
}
