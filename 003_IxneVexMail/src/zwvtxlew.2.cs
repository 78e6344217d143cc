using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using IxneVexMail;
using zwvtxlcj;

internal partial class zwvtxlew : zwvtxldz
{
	private async Task zempjpqc(MailServer server)
	{
		this.zssvwaxc();
		this.zkipdccm = server;
		this.zkipdccn = await zwvtxleb.zqmjacqh(this.zkipdccl, server);
		this.zkipdccl.zytyldue();
		await this.zempjqig();
		// This is set last, so a failure in any earlier step leaves it unset.
		this.zxbqnety = true;
	}

	private async Task<Imap4Folder[]> zempjqjs()
	{
		this.zempjqic();
		await Task.Delay(0);
		// POP3 always reports exactly one folder, INBOX.
		return new Imap4Folder[]
		{
			new Imap4Folder("INBOX")
			{
				zgbvkmup = true
			}
		};
	}

	private async Task<Imap4Folder[]> GetSubFolders()
	{
		await Task.Delay(0);
		throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
	}

	private async Task<Imap4Folder> zempjctq(string folderName)
	{
		await Task.Delay(0);
		throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
	}

	private async Task Expunge()
	{
		await Task.Delay(0);
		throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
	}

	private async Task<bool> zempjqzb(string oldName, string newName)
	{
		await Task.Delay(0);
		throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
	}

	private async Task<MailInfo[]> zempjqej(string folderName, string filter, zwvtxlek settings)
	{
		this.zempjqic();
		List<MailInfo> mailInfos = new List<MailInfo>();
		this.zkipdcco = "LIST\r\n";
		await this.zkipdccn.zsmepmeq(this.zkipdcco);
		bool toEnd = false;
		await this.zkipdccn.zsmepmes(true);
		toEnd = false;
		for (; ;)
		{
			zwvtxlci[] array = await this.zkipdccn.zsmepmez(8192);
			for (int j = 0; j < array.Length; j++)
			{
				zwvtxlci line = array[j];
				this.zkipdccl.zytylduc(line.zweukbiy);
				// A line starting with '.' (46) ends the POP3 multi-line reply. It is not a
				// message entry.
				if (line[0] == 46)
				{
					toEnd = true;
					break;
				}
				int num = line.zlhakrxn(32);
				if (num == -1)
				{
					throw new MailServerException("-ERR", line.ToString());
				}
				// Index is the 1-based position in the LIST reply, not the message number the
				// server sent. Size is the text after the first space and must parse as an int.
				MailInfo item = new MailInfo
				{
					Index = mailInfos.Count + 1,
					Size = int.Parse(line.zlhakrxy(num + 1).ToString().Trim())
				};
				mailInfos.Add(item);
			}
			if (toEnd)
			{
				break;
			}
		}
		// With no messages, UIDL is never sent.
		if (mailInfos.Count == 0)
		{
			return mailInfos.ToArray();
		}
		this.zkipdcco = "UIDL\r\n";
		await this.zkipdccn.zsmepmeq(this.zkipdcco);
		await this.zkipdccn.zsmepmes(true);
		toEnd = false;
		int i = 0;
		for (; ;)
		{
			zwvtxlci[] array = await this.zkipdccn.zsmepmez(8192);
			for (int k = 0; k < array.Length; k++)
			{
				zwvtxlci line2 = array[k];
				this.zkipdccl.zytylduc(line2.zweukbiy);
				// UIDL lines are matched to LIST entries by position. Reading stops at '.' or once
				// every entry has a UIDL.
				if (line2[0] == 46 || i == mailInfos.Count)
				{
					toEnd = true;
					break;
				}
				int num2 = line2.zlhakrxn(32);
				if (num2 == -1)
				{
					throw new MailServerException("-ERR", line2.ToString());
				}
				mailInfos[i].UIDL = line2.zlhakrxy(num2 + 1).ToString().Trim();
				i = i + 1;
			}
			if (toEnd)
			{
				break;
			}
		}
		return mailInfos.ToArray();
	}
}
