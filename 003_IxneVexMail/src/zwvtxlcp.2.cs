/*
 * Runs mail operations as WebDAV requests. Each request method calls zncxqgvy, then zncxqgvv with
 * a target (a message UIDL, zgsxtddn, or a folder-based URL), an HTTP verb and a content type, and
 * then sends any body and reads the reply through zgsxtddk. Delete and mark-as-read make no
 * request when the MailInfo already has the wanted state.
 */
using System;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwvtxlcp : zwvtxldz
{
	internal async Task<Mail> GetMailAsync(MailInfo info)
	{
		zncxqgvy();
		zncxqgvv(info.UIDL, "GET", null);
		byte[] data = await zgsxtddk.zuyfhmnz(info);
		Mail mail = zgsxtddl.zytylduq(data);
		// Size is taken from the downloaded byte count and set only after parsing returns, so a
		// parse failure leaves info unchanged.
		info.Size = data.Length;
		return mail;
	}

	internal async Task<byte[]> QueryMailPropertiesAsync(MailInfo info)
	{
		zncxqgvy();
		zncxqgvv(info.UIDL, "PROPFIND", "text/xml");
		await zgsxtddk.zuyfhmnt(zwvtxlcs.zebkjhjh());
		string response = await zgsxtddk.zuyfhmnw();
		return zwvtxlct.zvsxmdmq(response);
	}

	internal async Task<int> GetMailCountAsync()
	{
		zncxqgvy();
		zncxqgvv(zgsxtddn, "SEARCH", "text/xml");
		await zgsxtddk.zuyfhmnt(zwvtxlcq.zmkqwonk(zgsxtddn));
		string response = await zgsxtddk.zuyfhmnw();
		return zwvtxlcr.zctphcjl(response);
	}

	internal async Task DeleteAsync(MailInfo info)
	{
		// An already-deleted message returns without sending a request, so repeated calls do
		// nothing.
		if (info.Deleted)
		{
			return;
		}
		zncxqgvy();
		zncxqgvv(info.UIDL, "DELETE", "text/xml");
		await zgsxtddk.zuyfhmnw();
		// This is set only after the reply is read, so a failed request leaves Deleted false.
		info.Deleted = true;
	}

	internal async Task UnsupportedMethodAsync()
	{
		await Task.Delay(0);
		throw new Exception("WebDav protocol doesn't support this method!");
	}

	internal async Task MarkAsReadAsync(MailInfo info, bool read)
	{
		// No request is made when the flag already matches, for example read true on an
		// already-read message.
		if (info.Read == read)
		{
			return;
		}
		zncxqgvy();
		zncxqgvv(info.UIDL, "PROPPATCH", "text/xml");
		await zgsxtddk.zuyfhmnt(zwvtxlcs.zebkjhji(read));
		await zgsxtddk.zuyfhmnw();
		info.Read = read;
	}

	internal async Task AppendMailAsync(Imap4Folder folder, byte[] data)
	{
		zncxqgvy();
		// The folder UID and the result of zncxqgvq are joined with no separator added between
		// them.
		string url = string.Format("{0}{1}", folder.UID, zncxqgvq());
		zncxqgvv(url, "PUT", "message/rfc822");
		await zgsxtddk.zuyfhmnu(data);
		await zgsxtddk.zuyfhmnw();
	}

	internal async Task AppendAsync(Imap4Folder folder, byte[] data)
	{
		await zssvwaza(folder, data);
	}
}
