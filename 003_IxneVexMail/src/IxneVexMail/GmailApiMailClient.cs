/*
 * Async Gmail API client operations: connecting creates the HTTP client and begins the session,
 * then each operation builds a request, sends it through that client and reads the response, so
 * ConnectAsync must run first.
 */
using System;
using System.Threading.Tasks;

namespace IxneVexMail
{
	/// <summary>
	/// Mail client that works through the Gmail API protocol.
	/// </summary>
	internal partial class GmailApiMailClient : MailClientBase
	{
		#region Async Method
		public async Task ConnectAsync(MailServer oServer)
		{
			Reset();

			m_Client = new GmailApiHttpClient(m_Session, oServer);
			m_Server = oServer;
			await InitializeAsync();

			// Set only after InitializeAsync completes; if it throws, the flag stays unset and the
			// session is not begun.
			m_bConnected = true;
			m_Session.Begin();
			m_Session.Commit();
		}

		public async Task AppendAsync(Imap4Folder oFolder, byte[] pContent)
		{
			// Defaults to no flags and the current local time as the internal date.
			await AppendAsync(oFolder, pContent, string.Empty, DateTime.Now);
		}

		public async Task AppendAsync(Imap4Folder oFolder, byte[] pContent, string sFlags)
		{
			await AppendAsync(oFolder, pContent, sFlags, DateTime.Now);
		}

		public async Task AppendAsync(Imap4Folder oFolder, byte[] pContent, string sFlags, DateTime dtInternalDate)
		{
			string sRequest = BuildAppendRequest(oFolder, pContent, sFlags, dtInternalDate);
			// Appends use the upload call instead of SendRequestAsync.
			await m_Client.SendUploadRequestAsync(sRequest);
			await m_Client.ReadResponseAsync();
		}

		public async Task CopyAsync(MailInfo oInfo, Imap4Folder oFolder)
		{
			string sRequest = BuildCopyRequest(oInfo, oFolder);
			await m_Client.SendRequestAsync(sRequest);
			await m_Client.ReadResponseAsync();
		}

		public async Task<Imap4Folder> CreateFolderAsync(Imap4Folder oParent, string sName)
		{
			string sRequest = BuildCreateFolderRequest(oParent, sName);
			await m_Client.SendRequestAsync(sRequest);
			string sResult = await m_Client.ReadResponseAsync();
			return GmailApiResponse.ParseFolder(sResult);
		}

		public async Task DeleteAsync(MailInfo oInfo)
		{
			// The send is not awaited here; only the response read is.
			SendDeleteRequest(oInfo);
			await m_Client.ReadResponseAsync();
		}

		public async Task NotSupportedAsync()
		{
			// Any exception still surfaces through the returned task.
			await Task.Delay(0);
			// This operation has no counterpart in the Gmail API.
			throw new Exception("GmailApi protocol doesn't support this method!");
		}
		#endregion Async Method
	}
}
