using System;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace IxneVexMail
{
	/// <summary>
	/// Represents a class which is used to receive email from a POP3, IMAP4 server.
	/// </summary>
	public sealed partial class MailClient
	{
		/// <summary>
		/// Receives all emails from the current folder of POP3/IMAP4 email account.
		/// </summary>
		/// <param name="headerOnly">true to receive only the headers of the emails.</param>
		/// <returns>Returns a Mail array, which is list of Mail object</returns>
		public async Task<Mail[]> GetMailsAsync(bool headerOnly)
		{
			// The folder comes from m_strFolder, so the result reflects whichever folder is
			// current when this call starts.
			MailInfo[] mails = await GetMailInfosAsync(this.m_strFolder);

			return await FetchMailsAsync(mails, headerOnly);
		}

		/// <summary>
		/// Returns the mail messages of the given MailInfo objects.
		/// </summary>
		/// <param name="mailInfo">The MailInfo objects.</param>
		/// <param name="headerOnly">true to return only the header content.</param>
		/// <returns>Returns a Mail array, which is list of Mail object</returns>
		async Task<Mail[]> FetchMailsAsync(MailInfo[] mailInfo, bool headerOnly)
        {
			// The result has one slot per MailInfo, in the same order, so callers can pair
			// mails[i] with mailInfo[i]. An empty input gives an empty array with no server calls.
			Mail[] mails = new Mail[mailInfo.Length];
			// Messages are fetched one after another, never concurrently, so only one request is
			// outstanding on the connection at a time.
			for (int i = 0; i < mailInfo.Length; i++)
			{
				MailInfo info = mailInfo[i];

				if (headerOnly)
				{
					// Only the raw header bytes are fetched, and ParseHeaderInfo turns them into a
					// Mail.
					byte[] buffer = await GetMailHeaderAsync(info);
					mails[i] = ParseHeaderInfo(buffer);
				}
				else
				{
					// Full messages go through GetMail instead of the header path.
					Mail mail = GetMail(info);
					mails[i] = mail;
				}
			}

			return mails;
		}

		/// <summary>
		/// Gets header of the specified email from the server.
		/// </summary>
		/// <param name="oInfo">The MailInfo object.</param>
		/// <returns>Returns email header as byte array</returns>
		async Task<byte[]> GetMailHeaderAsync(MailInfo oInfo)
		{
			// Every server operation in this class goes through SimpleIMAP4Resolver; these
			// wrappers add no checks or state of their own.
			return await SimpleIMAP4Resolver.GetMailHeader(oInfo);
		}

		/// <summary>
		/// Returns all folders list.
		/// </summary>
		/// <returns>The folders, which is an Imap4Folder array.</returns>
		public async Task<Imap4Folder[]> GetFoldersAsync()
		{
			return await SimpleIMAP4Resolver.ListFolders();
		}

		async Task<int> GetCapaStateAsync()
		{
			return await SimpleIMAP4Resolver.Capability();
		}

		/// <summary>
		/// Select a folder from imap4 server
		/// </summary>
		/// <param name="folder">the folder</param>
		async Task<string> SelectFolderAsync(Imap4Folder folder)
		{
			// Returns the resolver's string result unchanged.
			return await SimpleIMAP4Resolver.SelectFolder(folder);
		}

		/// <summary>
		/// Gets message/body structure of a mail with MailInfo object 
		/// </summary>
		/// <param name="mailInfo">The MailInfo object</param>
		/// <returns>The CategoryCollection</returns>
		public async Task<CategoryCollection> GetMailStructureAsync(MailInfo mailInfo)
		{
			return await SimpleIMAP4Resolver.GetBodyStructure(mailInfo);
		}

		/// <summary>
		/// Gets a message with MailInfo object from the server.
		/// </summary>
		/// <param name="oInfo">The MailInfo object.</param>
		/// <returns>Returns mail's content as string</returns>
		public async Task<string> GetMailAsMimeAsync(MailInfo oInfo)
		{
			return await SimpleIMAP4Resolver.GetMailAsMime(oInfo);
		}

		/// <summary>
		/// Gets a message with MailInfo object from the server.
		/// </summary>
		/// <param name="oInfo">The MailInfo object.</param>
		/// <returns>Returns the Mail object</returns>
		public async Task<Mail> GetMailAsync(MailInfo oInfo)
		{
			return await SimpleIMAP4Resolver.GetMail(oInfo);
		}
	}
}
