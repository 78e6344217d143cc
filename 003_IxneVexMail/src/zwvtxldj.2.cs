/*
 * Carries out message operations over the MsGraphApi protocol as HTTP requests. Each request
 * builds a URL under the zowicuuj prefix, calls zssvwawr and then zssvwawp with the verb and
 * content type, writes any body through zntndcgd, and awaits zuyfhmnw. Selecting a folder sends
 * nothing.
 */
using System;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwvtxldj : zwvtxldz
{
	private async Task ThrowNotSupportedAsync(MailInfo info, bool flag)
	{
		await Task.Delay(0);
		throw new Exception("MsGraphApi protocol doesn't support this method!");
	}

	private async Task SetReadAsync(MailInfo info, bool read)
	{
		// Returns early when the flag already matches, so no PATCH is sent; info.Read is set only
		// after the response is awaited, so a failed request leaves it unchanged.
		if (info.Read == read)
		{
			return;
		}
		string url = string.Format("{0}messages/{1}/", zowicuuj, info.UIDL);
		zssvwawr();
		zssvwawp(url, "PATCH", "application/json");
		await zntndcgd.zuyfhmnt(zwvtxldm.zgjhmokm(read));
		await zntndcgd.zuyfhmnw();
		info.Read = read;
	}

	private async Task AppendAsync(Imap4Folder folder, byte[] data)
	{
		string url = string.Format("{0}messages", zowicuuj);
		zssvwawr();
		zssvwawp(url, "POST", "text/plain");
		// The raw message bytes go out as one Base64 string under a text/plain content type.
		string encoded = Convert.ToBase64String(data);
		await zntndcgd.zuyfhmnv(encoded);
		MailInfo info = zwvtxldn.zfifhnht(await zntndcgd.zuyfhmnw(), false);
		zssvwaxs(info, folder);
	}

	private async Task UploadAsync(Imap4Folder folder, byte[] data)
	{
		await zssvwaza(folder, data);
	}

	private async Task UploadToFolderAsync(Imap4Folder folder, byte[] data)
	{
		await zssvwaza(folder, data);
	}

	private async Task SelectFolderAsync(Imap4Folder folder)
	{
		zssvwawr();
		await Task.Delay(0);
		zntndcgg = folder.UID;
		zntndcgh = folder.FullPath;
	}

	private async Task CopyAsync(MailInfo info, Imap4Folder folder)
	{
		string url = string.Format("{0}messages/{1}/copy", zowicuuj, info.UIDL);
		zssvwawr();
		zssvwawp(url, "POST", "application/json");
		await zntndcgd.zuyfhmnt(zwvtxldm.zgjhmokk(folder.UID));
		await zntndcgd.zuyfhmnw();
	}

	private async Task MoveAsync(MailInfo info, Imap4Folder folder)
	{
		string url = string.Format("{0}messages/{1}/move", zowicuuj, info.UIDL);
		zssvwawr();
		zssvwawp(url, "POST", "application/json");
		// Move differs from copy only in its URL suffix and body builder, and neither method
		// updates info afterwards.
		await zntndcgd.zuyfhmnt(zwvtxldm.zgjhmokl(folder.UID));
		await zntndcgd.zuyfhmnw();
	}
}
