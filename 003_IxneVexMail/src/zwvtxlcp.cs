/*
 * Implements folder and message-listing operations as WebDAV-style HTTP requests. Each operation
 * sets up a request from a URL, a method name and a content type through zncxqgvv, may write a
 * body with zuyfhmnt, and then awaits zuyfhmnw for the response text, which helper classes parse.
 * ConnectAsync has to run first: it creates the zgsxtddk channel, stores the server and caches an
 * initial folder list.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwvtxlcp : zwvtxldz
{
	internal async Task ConnectAsync(MailServer server)
	{
		zssvwaxc();
		zgsxtddk = new zwvtxldy(zgsxtddl, server);
		zgsxtddj = server;
		zgsxtddm = await zncxqgwd();
		zxbqnety = true;
		zgsxtddl.zytyldue();
		zgsxtddl.zytylduf();
	}

	internal async Task<Imap4Folder[]> GetFoldersAsync()
	{
		if (zgsxtddm != null)
		{
			Imap4Folder[] cachedFolders = zgsxtddm;
			// Clearing the cache means only the first call after connecting reuses that list;
			// later calls fetch it again.
			zgsxtddm = null;
			return cachedFolders;
		}
		zncxqgvy();
		return await zncxqgwd();
	}

	internal async Task<Imap4Folder[]> GetSubscribedFoldersAsync()
	{
		await Task.Delay(0);
		throw new Exception("WebDAV protocol doesn't support this method!");
	}

	internal async Task<Imap4Folder> CreateFolderAsync(Imap4Folder parentFolder, string folderName)
	{
		zncxqgvy();
		// With no parent, a base of "x" and a name of "b" give the URL "x/b/".
		string folderUrl = (parentFolder != null) ? parentFolder.UID : string.Format("{0}/", zxbqnetx);
		folderUrl += folderName;
		folderUrl += "/";
		zncxqgvv(folderUrl, "MKCOL", "text/xml");
		await zgsxtddk.zuyfhmnw();
		// The new folder is read back with PROPFIND, so the returned Imap4Folder is built from the
		// server's response.
		zncxqgvv(folderUrl, "PROPFIND", "text/xml");
		await zgsxtddk.zuyfhmnt(zwvtxlcq.zmkqwonl());
		string response = await zgsxtddk.zuyfhmnw();
		return zwvtxlcr.zctphcjm(response, parentFolder);
	}

	internal async Task DeleteFolderAsync(Imap4Folder folder)
	{
		zncxqgvy();
		zncxqgvv(folder.UID, "DELETE", "text/xml");
		await zgsxtddk.zuyfhmnw();
	}

	internal async Task<bool> SelectFolderAsync(Imap4Folder folder)
	{
		zncxqgvy();
		zncxqgvv(folder.UID, "PROPFIND", "text/xml");
		try
		{
			await zgsxtddk.zuyfhmnt(zwvtxlcq.zmkqwonl());
			await zgsxtddk.zuyfhmnw();
			return true;
		}
		catch
		{
			return false;
		}
	}

	internal async Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType parameters)
	{
		zncxqgvy();
		zncxqgvv(zgsxtddn, "SEARCH", "text/xml");
		int firstRow = parameters.zwtcnlbx ? parameters.ziowgjce() : 0;
		int lastRow = parameters.zwtcnlbx ? parameters.ziowgjcf() : (-1);
		// When zwtcnlbx is false, the values are 0 and -1, so no rows range is added; a lastRow of
		// 0 or less with a positive firstRow gives an open-ended range.
		if (lastRow > 0)
		{
			zgsxtddk.zlcoocxg.AddRange("rows", firstRow, lastRow);
		}
		else if (firstRow > 0)
		{
			zgsxtddk.zlcoocxg.AddRange("rows", firstRow);
		}
		await zgsxtddk.zuyfhmnt(zwvtxlcs.zebkjhjg(zgsxtddn, parameters));
		string response = await zgsxtddk.zuyfhmnw();
		return zwvtxlct.zvsxmdmr(response).ToArray();
	}
}
