using System;
using System.Threading.Tasks;
namespace IxneVexMail
{
	public sealed partial class MailClient
	{
		/// <summary>
		/// Uses the client's default listing parameters; the overload taking a param passes the
		/// caller's value through unchanged.
		/// </summary>
		public async Task<MailInfo[]> GetMailInfosAsync()
		{
			return await _protocol.GetMailInfosAsync(_defaultGetMailInfosParam);
		}

		public async Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType param)
		{
			return await _protocol.GetMailInfosAsync(param);
		}

		public async Task<MailInfo[]> GetMailInfosExAsync()
		{
			return await _protocol.GetMailInfosExAsync(_defaultGetMailInfosParam);
		}

		public async Task<MailInfo[]> GetMailInfosExAsync(GetMailInfosParamType param)
		{
			return await _protocol.GetMailInfosExAsync(param);
		}

		/// <summary>
		/// Closes the protocol session first and only then calls Close, so local cleanup runs after
		/// the server side has finished; if the protocol close throws, Close is skipped.
		/// </summary>
		public async Task CloseAsync()
		{
			await _protocol.CloseAsync();
			Close();
		}

		public async Task MarkAsReadAsync(MailInfo info, bool read)
		{
			await _protocol.MarkAsReadAsync(info, read);
		}

		public async Task MoveAsync(MailInfo info, Imap4Folder folder)
		{
			await _protocol.MoveAsync(info, folder);
		}

		public async Task ExpungeAsync()
		{
			await _protocol.ExpungeAsync();
		}

		public async Task<Imap4Folder[]> GetFoldersAsync()
		{
			return await _protocol.GetFoldersAsync();
		}
	}
}
