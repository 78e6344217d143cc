/*
 * Implements folder operations over WebDAV-style requests. move builds a sibling URL from the
 * folder's UID, sends a MOVE request to that destination, then updates the folder. updatecache
 * stores the folder's UID and path in shared fields. Operations that WebDAV does not support
 * throw.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using IxneVexMail;

internal partial class zwjmhpwj : zwjmhpxt
{
	public override async Task move(Imap4Folder folder, string newName)
	{
		zssihxje();
		string destination = folder.UID;
		// Example: a UID of "h/a/b/" trims to "h/a/b", and the cut keeps "h/a/", so the new name
		// replaces only the last segment; with no slash, the name is appended to the whole UID.
		destination = destination.TrimEnd("/".ToCharArray());
		int index = destination.LastIndexOf("/");
		if (index != -1)
		{
			destination = destination.Substring(0, index + 1);
		}
		// The new name's UTF-8 bytes go through zssihxja before they become part of the URL.
		string encodedName = zssihxja(Encoding.UTF8.GetBytes(newName));
		destination += string.Format("{0}/", encodedName);
		zssihxjb(folder.UID, "MOVE", "text/xml");
		zssihxjc(destination);
		await zemhxkaq.zuuhwrdk();
		// The folder is updated only after the await, so if the request throws, the old UID and
		// name remain.
		folder.UID = destination;
		folder.zwicaeeg(newName);
	}

	public override async Task refreshfolders()
	{
		await Task.Delay(0);
	}

	public override async Task<MailInfo[]> doCheckMail()
	{
		await Task.Delay(0);
		throw new Exception("WebDav protocol doesn't support this method!");
	}

	public override async Task updatecache(Imap4Folder folder)
	{
		zssihxje();
		await Task.Delay(0);
		zemhxkat = folder.UID;
		zemhxkau = folder.FullPath;
	}

	public override async Task cancel()
	{
		await Task.Delay(0);
		throw new Exception("WebDAV protocol doesn't support this method!");
	}

	public override async Task compact()
	{
		await Task.Delay(0);
		throw new Exception("WebDav protocol doesn't support this method!");
	}

	public override async Task expunge()
	{
		await Task.Delay(0);
		throw new Exception("WebDav protocol doesn't support this method!");
	}

	public override async Task noop()
	{
		await Task.Delay(0);
		throw new Exception("WebDav protocol doesn't support this method!");
	}

	public override async Task close(bool quit)
	{
		await Task.Delay(0);
		throw new Exception("WebDAV protocol doesn't support this method!");
	}

	public override Task retrieveexpand(int index, MailInfo info)
	{
		zqurecth zqurecth = default(zqurecth);
		zqurecth.zpnamtwk = this;
		zqurecth.zpnamtwj = info;
		zqurecth.zpnamtwi = AsyncTaskMethodBuilder.Create();
		zqurecth.zpnamtwh = -1;
		// State -1 marks a fresh run; the caller gets the builder's task.
		zqurecth.zpnamtwi.Start<zwjmhpwj.zqurecth>(ref zqurecth);
		return zqurecth.zpnamtwi.Task;
	}

	[StructLayout(LayoutKind.Auto)]
	private partial struct zqurecth : IAsyncStateMachine
	{
		public int zpnamtwh;

		public AsyncTaskMethodBuilder zpnamtwi;

		public MailInfo zpnamtwj;

		public zwjmhpwj zpnamtwk;

		private TaskAwaiter zpnamtwl;
	}
}
