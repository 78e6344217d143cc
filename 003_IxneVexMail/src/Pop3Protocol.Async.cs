/*
 * Implements POP3 operations for the mail protocol handler: connecting, folder queries and listing
 * message sizes and unique IDs. POP3 has a single mailbox, so the folder list is a fixed INBOX and
 * every other folder operation throws. ConnectAsync must run first, because it sets the connection
 * and mailServer that the rest use. GetMailInfosAsync sends LIST and then UIDL over that
 * connection, filling one list in two passes.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using IxneVexMail;

namespace IxneVexMail;

internal partial class Pop3Protocol : IMailProtocolHandler
{
	public async Task ConnectAsync(MailServer server)
	{
		// Closing first lets a reconnect drop any earlier connection before the fields are
		// replaced.
		this.Close();
		this.mailServer = server;
		this.connection = await ProxyConnector.OpenConnectionAsync(this.client, server);
		this.client.RaiseConnected();
		await this.DoConnectAsync();
		// Set only after DoConnectAsync returns, so if the handshake throws, this method leaves it
		// unset.
		this.IsConnected = true;
	}

	public async Task<Imap4Folder[]> GetFoldersAsync()
	{
		this.EnsureConnected();
		// The zero delay only gives the method an await; the mailbox is always reported as one
		// INBOX.
		await Task.Delay(0);
		return new Imap4Folder[]
		{
			new Imap4Folder("INBOX")
			{
				IsInbox = true
			}
		};
	}

	public async Task<Imap4Folder[]> GetSubscribedFoldersAsync()
	{
		await Task.Delay(0);
		throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
	}

	private async Task<Imap4Folder> CreateFolderAsync(string folderName)
	{
		await Task.Delay(0);
		throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
	}

	public async Task ExpungeAsync()
	{
		await Task.Delay(0);
		throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
	}

	private async Task<bool> RenameFolderAsync(string oldName, string newName)
	{
		await Task.Delay(0);
		throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
	}

	public async Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType param)
	{
		this.EnsureConnected();
		List<MailInfo> mailInfos = new List<MailInfo>();
		this.command = "LIST\r\n";
		await this.connection.WriteAsync(this.command);
		bool toEnd = false;
		// Reads the status line of the LIST reply before its listing lines.
		await this.connection.ReadLineAsync(true);
		for (; ;)
		{
			ByteString[] array = await this.connection.ReadMultiLinesAsync(8192);
			for (int j = 0; j < array.Length; j++)
			{
				ByteString line = array[j];
				this.client.LogServerBytes(line.Bytes);
				// A line starting with 46 ('.') ends the multi-line reply.
				if (line[0] == 46)
				{
					toEnd = true;
					break;
				}
				int num = line.IndexOf(32);
				if (num == -1)
				{
					throw new MailServerException("-ERR", line.ToString());
				}
				// Index is the message number the server sent (mails deleted in this session are
				// not listed, so it can differ from the position). Size is the text after the first
				// space and must parse as an int.
				MailInfo item = new MailInfo
				{
					Index = int.Parse(line.Substring(0, num).ToString().Trim()),
					Size = int.Parse(line.Substring(num + 1).ToString().Trim())
				};
				mailInfos.Add(item);
			}
			if (toEnd)
			{
				break;
			}
		}
		// An empty mailbox returns without sending UIDL.
		if (mailInfos.Count == 0)
		{
			return mailInfos.ToArray();
		}
		this.command = "UIDL\r\n";
		await this.connection.WriteAsync(this.command);
		await this.connection.ReadLineAsync(true);
		toEnd = false;
		int i = 0;
		for (; ;)
		{
			ByteString[] array = await this.connection.ReadMultiLinesAsync(8192);
			for (int k = 0; k < array.Length; k++)
			{
				ByteString line2 = array[k];
				this.client.LogServerBytes(line2.Bytes);
				// UIDL lines are taken in order; the loop stops at '.' or once every listed mail
				// has an ID.
				if (line2[0] == 46 || i == mailInfos.Count)
				{
					toEnd = true;
					break;
				}
				int num2 = line2.IndexOf(32);
				if (num2 == -1)
				{
					throw new MailServerException("-ERR", line2.ToString());
				}
				// For "3 abc", "abc" goes to mailInfos[i] by position, not to the mail numbered 3.
				mailInfos[i].UIDL = line2.Substring(num2 + 1).ToString().Trim();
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
