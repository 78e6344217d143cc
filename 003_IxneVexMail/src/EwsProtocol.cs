/*
 * Runs Exchange Web Services folder and mail operations over the shared m_transport. Each public
 * method checks the connection, sends one request built by EwsFolderRequest or EwsItemRequest,
 * reads the reply and passes it to the matching response parser. The folder methods list, create,
 * delete and refresh folders. The mail methods page item summaries from m_currentFolder and fetch
 * MIME content, which is either parsed into a Mail or returned as bytes.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class EwsProtocol : ProtocolBase
{
	public async Task<Imap4Folder[]> EWSGetMailFoldersAsync()
	{
		CheckConnected();
		List<Imap4Folder> folderList = await GetFolderListAsync(null);

		return folderList.ToArray();
	}

	/// <summary>
	/// Create a folder (EWS)
	/// </summary>
	/// <param name="parent">Parent folder, the message root when null</param>
	/// <param name="folderName">Name of the new folder</param>
	/// <returns>The created folder</returns>
	public async Task<Imap4Folder> EWSCreateFolderAsync(Imap4Folder parent, string folderName)
	{
		CheckConnected();
		ClearState();

		await m_transport.SendRequestAsync(
			EwsFolderRequest.CreateFolder(
				this.m_server,
				(parent == null) ? Imap4Folder.EWSMsgRoot : parent,
				folderName));

		// The same fallback as in the request, so the parser resolves the new folder under the
		// parent the server was actually given.
		Imap4Folder baseFolder = (parent == null) ? Imap4Folder.EWSMsgRoot : parent;
		string response = await m_transport.ReadResponseAsync();

		return EwsFolderResponse.ParseCreateFolder(baseFolder, folderName, response);
	}

	/// <summary>
	/// Delete folder (EWS)
	/// </summary>
	/// <param name="folder">Folder</param>
	public async Task EWSDeleteFolderAsync(Imap4Folder folder)
	{
		CheckConnected();
		ClearState();

		await m_transport.SendRequestAsync(EwsFolderRequest.DeleteFolder(this.m_server, folder));

		string response = await m_transport.ReadResponseAsync();
		EwsFolderResponse.CheckDeleteFolder(response);
	}

	/// <summary>
	/// Update folder (EWS)
	/// </summary>
	/// <param name="parent">Folder</param>
	public async Task<bool> EWSUpdateFolderAsync(Imap4Folder parent)
	{
		CheckConnected();
		ClearState();

		await m_transport.SendRequestAsync(
			EwsFolderRequest.GetFolder(
				this.m_server,
				parent.ServerPath));

		string response = await m_transport.ReadResponseAsync();

		// The parser reads the GetFolder reply into the folder and reports the result as a bool.
		return EwsFolderResponse.ParseFolder(response, ref parent);
	}

	/// <summary>
	/// Get email (EWS)
	/// </summary>
	/// <param name="param">Parameters to retrieve emails</param>
	public async Task<MailInfo[]> EWSGetMailInfosParamAsync(GetMailInfosParamType param)
	{
		CheckConnected();

		// Without POP3 behaviour, offset 0 and count -1 mean all items from the start. A negative
		// countWanted is never reduced, so only the parser returning false ends that loop.
		int offset = (param.Pop3Behavior) ? param.Pop3Start() : 0;
		int count = (param.Pop3Behavior) ? param.Pop3Count() : -1;
		int countWanted = count;
		int limit = 500;

		List<MailInfo> mailInfoList = new List<MailInfo>();

		while (countWanted != 0)
		{
			// Pages are capped at 500. For example, countWanted 1200 fetches 500, 500, then 200,
			// and reaches 0.
			int fetchCount = (countWanted > 0
				&& countWanted < limit) ? countWanted : limit;

				ClearState();

				m_transport.WriteRequest(
					EwsItemRequest.FindItems(
						this.m_server,
						this.m_currentFolder,
						param,
						offset,
						fetchCount));

				int oldCount = mailInfoList.Count;

				string response = await m_transport.ReadResponseAsync();

				if (!EwsItemResponse.ParseFindItems(
					response,
					ref mailInfoList))
				{
					break;	// no more items
				}

				// The offset advances by the items actually parsed, so a short page does not skip
				// items.
				int received = mailInfoList.Count - oldCount;

				offset += received;

				if (countWanted > 0)
				{
					countWanted -= received;
				}
		}

		for (int i = 0; i < mailInfoList.Count; i++)
		{
			// Every summary is tagged with whether the current folder is public.
			mailInfoList[i].IsInEWSPublicFolder = m_isPublicFolder;
		}

		return mailInfoList.ToArray();
	}

	/// <summary>
	/// Get email (EWS)
	/// </summary>
	/// <param name="mail">Mail info</param>
	/// <returns>Mail object</returns>
	public async Task<Mail> EWSGetMailAsync(MailInfo mail)
	{
		Mail rmail;

		CheckConnected();
		ClearState();

		await m_transport.SendRequestAsync(
			EwsItemRequest.GetItem(this.m_server, mail));

		string mimeBase64 = await m_transport.ReadMimeContentAsync(mail);

		byte[] mimeBytes = EwsItemResponse.ParseMimeContent(mimeBase64);

		rmail = m_mailParser.Parse(mimeBytes);
		// Size on the caller's MailInfo becomes the decoded MIME length.
		mail.Size = mimeBytes.Length;

		// The conversation id carries over only when the summary has one.
		if (mail.MAPIConversationId != null)
		{
			rmail.MAPIConversationId = mail.MAPIConversationId;
		}

		return rmail;
	}

	/// <summary>
	/// Get email header (EWS)
	/// </summary>
	/// <param name="mail">Email</param>
	/// <returns>Email header</returns>
	public async Task<byte[]> EWSGetMailHeaderAsync(MailInfo mail)
	{
		CheckConnected();

		await m_transport.SendRequestAsync(
			EwsItemRequest.GetItem(this.m_server, mail));

		byte[] headerBytes = EwsItemResponse.ParseMimeContent(
			await m_transport.ReadMimeContentAsync(mail));

		// Unlike the other methods, this one clears state after the reply is read, not before the
		// request is sent.
		ClearState();
		return headerBytes;
	}
}
