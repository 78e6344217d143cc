using System;
using System.Threading.Tasks;
namespace IxneVexMail
{
	public sealed partial class MailClient
	{
#if SECOND_COPY // GetMailInfosAsync() and GetMailInfosAsync(param): second copies of MailClient.Async.cs's and MailClient.cs's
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
#endif

		public async Task<MailInfo[]> GetMailInfosExAsync()
		{
			return await m_oProtocol.GetMailInfosExAsync(mailInfosParam);
		}

		public async Task<MailInfo[]> GetMailInfosExAsync(GetMailInfosParamType param)
		{
			return await m_oProtocol.GetMailInfosExAsync(param);
		}

#if SECOND_COPY // CloseAsync and MarkAsReadAsync: second copies of MailClient.cs's and MailClient.Async.cs's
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
#endif

		public async Task MoveAsync(MailInfo info, Imap4Folder folder)
		{
			await m_oProtocol.MoveAsync(info, folder);
		}

		public async Task ExpungeAsync()
		{
			await m_oProtocol.ExpungeAsync();
		}

#if SECOND_COPY // GetFoldersAsync: second copy of MailClient.Async.cs's
		public async Task<Imap4Folder[]> GetFoldersAsync()
		{
			return await _protocol.GetFoldersAsync();
		}
#endif
	}
}
