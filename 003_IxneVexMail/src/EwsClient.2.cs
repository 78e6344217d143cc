/*
 * Sends Exchange Web Services requests over the shared _transport to update flags, categories and
 * mail, and to look up the folder tree. Each call builds a request with _account, sends it, then
 * reads one response before anything else is sent. The message operations check that a folder is
 * selected and that the client is connected; the folder lookup checks only the connection. Expunge
 * and idle requests are refused with an exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class EwsClient : MailProtocolClient
{
	internal async Task SetFollowUpFlagAsync(MailInfo info, string followUpFlag)
	{
		EnsureFolderSelected();
		EnsureConnected();
		string flag = followUpFlag;
		// Only the first character is raised, so "flagged" becomes "Flagged"; null or empty flags
		// pass through unchanged.
		if (!string.IsNullOrEmpty(flag) && char.IsLower(flag[0]))
		{
			flag = char.ToUpper(flag[0]) + flag.Substring(1);
		}

		await _transport.SendCommandAsync(EwsMailRequest.BuildFollowUpFlagRequest(_account, info, flag));
		string response = await _transport.ReadResponseAsync();
		EwsMailResponse.ParseFollowUpFlag(response, ref info);
		// Assigned after parsing, so the normalized flag replaces whatever parsing left in
		// FollowUpFlag.
		info.FollowUpFlag = flag;
	}

	internal async Task ExpungeAsync()
	{
		await Task.Delay(0);
		// In an async method this exception is stored on the returned Task and surfaces when the
		// caller awaits it.
		throw new Exception("EWS protocol doesn't support this method!");
	}

	internal async Task IdleAsync()
	{
		await Task.Delay(0);
		throw new Exception("EWS protocol doesn't support this method!");
	}

	internal async Task StopIdleAsync()
	{
		await Task.Delay(0);
		throw new Exception("EWS protocol doesn't support this method!");
	}

	internal async Task SetCategoriesAsync(MailInfo info, CategoryCollection categories)
	{
		EnsureFolderSelected();
		EnsureConnected();
		await _transport.SendCommandAsync(EwsMailRequest.BuildCategoriesRequest(_account, info, categories));
		string response = await _transport.ReadResponseAsync();
		EwsMailResponse.ParseCategories(response, ref categories, ref info);
	}

	internal async Task UpdateMailAsync(MailInfo info)
	{
		EnsureFolderSelected();
		EnsureConnected();
		await _transport.SendCommandAsync(EwsMailRequest.BuildUpdateMailRequest(_account, info));
		string response = await _transport.ReadResponseAsync();
		EwsMailResponse.CheckResponse(response);
	}

	internal async Task<List<Imap4Folder>> GetSubFoldersAsync(string folderId)
	{
		EnsureConnected();
		await _transport.SendCommandAsync(EwsFolderRequest.BuildFindFolderRequest(_account, folderId));
		string response = await _transport.ReadResponseAsync();
		List<Imap4Folder> folders = EwsFolderResponse.ParseFolders(response);
		for (int i = 0; i < folders.Count; i++)
		{
			Imap4Folder folder = folders[i];
			if (folder.HasSubFolders)
			{
				// Depth-first recursion: children are fetched only after this level's response has
				// been fully read, and before UpdateSubFolders runs for this folder.
				folder.SubFolderList = await GetSubFoldersAsync(folder.UID);
			}
			folder.UpdateSubFolders();
		}
		return folders;
	}
}
