/*
 * Connects a Graph-based mail session and lists its folders, while rejecting any request for
 * subscribed folders.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class GraphApiProtocol : MailProtocol
{
	public async Task ConnectAsync(MailServer server)
	{
		ResetState();
		session = new GraphSession(connection, server);
		mailServer = server;
		await AuthorizeAsync();
		// The connected flag is set only after authorization completes, and the connection starts
		// afterward.
		connected = true;
		connection.Initialize();
		connection.Start();
	}

	public async Task<Imap4Folder[]> GetFoldersAsync()
	{
		CheckConnected();
		List<Imap4Folder> folders = await ListFoldersAsync(null, true);
		return folders.ToArray();
	}

	public async Task<Imap4Folder[]> GetSubscribedFoldersAsync()
	{
		await Task.Delay(0);
		// Because the method is async, callers get this as a faulted task rather than a
		// synchronous throw.
		throw new Exception("MsGraphApi protocol doesn't support this method!");
	}
}
