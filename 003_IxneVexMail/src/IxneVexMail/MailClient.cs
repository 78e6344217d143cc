using System;
using System.IO.Compression;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
#pragma warning disable 1591

#region ns_IxneVexMail

namespace IxneVexMail
{
	public sealed partial class MailClient
	{
		/// <summary>
		/// Get the specified mails from server. This method is async version.
		/// </summary>
		/// <param name="infos">The emails you want to get</param>
		/// <param name="headerOnly">Retrieve only the header of each email</param>
		/// <returns>Return the email objects in the order of the infos parameter</returns>
		public async Task<Mail[]> GetMailsAsync(MailInfo[] infos, bool headerOnly)
		{
			// A null infos throws here, before any server call. An empty array returns an empty
			// result with no server traffic.
			Mail[] mails = new Mail[infos.Length];

			int i;

			// Messages are fetched one at a time, in input order, so result index i always matches
			// infos[i]. If any fetch throws, the task faults and mails already fetched are not
			// returned.
			for (i = 0; i < infos.Length; i++)
			{
				MailInfo info = infos[i];

				if (headerOnly)
				{
					byte[] header = await this.m_oProtocol.GetMailHeaderAsync(info);

					// In header-only mode the Mail is built from the header bytes alone.
					mails[i] = ParseMail(header);
				}
				else
				{
					mails[i] = await this.m_oProtocol.GetMailAsync(info);
				}
			}

			return mails;
		}

		/// <summary>
		/// Get mail information list from server. This method is async version.
		/// </summary>
		/// <param name="param"></param>
		/// <returns>Return the email information list of the default inbox folder.</returns>
		public async Task<MailInfo[]> GetMailInfosAsync(GetMailInfosParamType param)
		{
			return await this.m_oProtocol.GetMailInfosAsync(param);
		}

		/// <summary>
		/// Get simple mail information list from server. This method is async version.
		/// </summary>
		/// <param name="param"></param>
		/// <returns>Return the email information list of the default inbox folder.</returns>
		public async Task<MailInfo[]> GetMailInfosSimpleAsync(GetMailInfosParamType param)
		{
			// The engines' plain listing (no envelope, unlike GetMailInfosExAsync).
			return await this.m_oProtocol.GetMailInfosAsync(param);
		}

#if SECOND_COPY // GetMailInfosAsync(): second copy of MailClient.Async.cs's
		/// <summary>
		/// Get mail information list from server. This method is async version.
		/// </summary>
		/// <returns>Return the email information list of the default inbox folder.</returns>
		public async Task<MailInfo[]> GetMailInfosAsync()
		{
			// Uses the client's stored default parameters instead of a caller-supplied set.
			return await this.protocolClient.GetMailInfosAsync(this.defaultInfosParam);
		}

#endif
		/// <summary>
		/// Get simple mail information list from server. This method is async version.
		/// </summary>
		/// <returns>Return the email information list of the default inbox folder.</returns>
		public async Task<MailInfo[]> GetMailInfosSimpleAsync()
		{
			return await this.GetMailInfosSimpleAsync(this.mailInfosParam);
		}

		public async Task<CategoryCollection> GetCategoriesAsync(MailInfo info)
		{
			return await this.m_oProtocol.GetMailCategoriesAsync(info);
		}

		public async Task SetCategoriesAsync(MailInfo info, CategoryCollection categories)
		{
			await this.m_oProtocol.SetMailCategoriesAsync(info, categories);
		}

		/// <summary>
		/// Quit the session. This method is async version.
		/// </summary>
		/// <returns>None</returns>
		public async Task CloseAsync()
		{
			// QUIT is sent before the local Close. If QuitAsync throws, Close is not reached.
			await this.m_oProtocol.QuitAsync();
			this.Close();
		}

		/// <summary>
		/// Get the mailbox count from server. This method is async version.
		/// </summary>
		/// <returns>The mailbox count.</returns>
		public async Task<int> GetMailBoxCountAsync()
		{
			return await m_oProtocol.GetMailCountAsync();
		}
	}
}
#endregion
