using System;


using System.Threading.Tasks;
using System.Security.Cryptography;

namespace IxneVexMail
{
    /// <summary>
    /// This class is for handling mailbox(Folder) for POP3 protocol
    /// </summary>
	internal partial class zwjmhpyq : zwjmhpxt
	{
		/// <summary>
		/// Open specified folder.
		/// Because POP3 protocol doesn't support the operation, the function is useless for POP3 mail server.
		/// </summary>
		public async Task SelectFolderAsync()
		{
		    await Task.Delay(0);
		    // The exception is stored in the returned task, so callers see it only when they await
		    // it; Task.Delay(0) completes at once and only gives the method an await.
		    throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		/// <summary>
		/// Create a sub-folder
		/// Because POP3 protocol doesn't support the operation, the function is useless for POP3 mail server.
		/// </summary>
		/// <param name="folder">Sub folder name</param>
		public async Task CreateFolderAsync(string folder)
		{
		    await Task.Delay(0);
		    throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}
		/// <summary>
		/// Delete a subfolder
		/// Because POP3 protocol doesn't support the operation, the function is useless for POP3 mail server.
		/// </summary>
		/// <param name="folder">Name of the folder which you want to delete</param>
		public async Task DeleteFolderAsync(string folder)
		{
		    await Task.Delay(0);
		    throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}
		/// <summary>
		/// Rename a subfolder
		/// Because POP3 protocol doesn't support the operation, the function is useless for POP3 mail server.
		/// </summary>
		/// <param name="folder">Name of the folder to rename</param>
		/// <param name="newFolder">New folder name</param>
		public async Task RenameFolderAsync(string folder, string newFolder)
		{
		    await Task.Delay(0);
		    throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		/// <summary>
		/// Open a subfolder
		/// Because POP3 protocol doesn't support the operation, the function is useless for POP3 mail server.
		/// </summary>
		/// <param name="folder">Folder name without backslash</param>
		public async Task<Imap4Folder> OpenSubFolderAsync(string folder)
		{
		    await Task.Delay(0);
		    throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		/// <summary>
		/// Add an IMAP message to Draft subfolder 
		/// Because POP3 protocol doesn't support the operation, the function is useless for POP3 mail server.
		/// </summary>
		/// <param name="mail">MailInfo object</param>
		public async Task AppendDraft(zwjmhqdb mail)
		{
		    await Task.Delay(0);
		    throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}
		/// <summary>
		/// Add an IMAP message to Draft subfolder asynchronously.
		/// Because POP3 protocol doesn't support the operation, the function is useless for POP3 mail server.
		/// </summary>
		/// <param name="mail">MailInfo object</param>
		public async Task AppendDraftAsync(zwjmhqdb mail)
		{
		    await Task.Delay(0);
		    throw new MailServerException("-ERR", "-ERR POP3 protocol doesn't support the operation!");
		}

		/// <summary>
		/// Connect to the POP3 mail server.
		/// </summary>
		/// <param name="server">Mail server</param>
		public async Task ConnectAsync(MailServer server)
		{
		    zssihxjq();
		    zvgvqdne = server;
		    TcpConnection connection = await ProxyConnector.OpenConnectionAsync(zvgvqdnd, server);
		    zvgvqdnf = connection;
		    zvgvqdnd.zqajbycr();
		    // The server and connection fields are assigned before this call, so it can use the
		    // new connection.
		    await zgxduyjs();
		    // This flag is set last, so if connecting or the step above throws, it keeps its
		    // earlier value.
		    zuhmunec = true;
		}

		/// <summary>
		/// Mark a message as deleted on the POP3 mail server.
		/// </summary>
		/// <param name="info">MailInfo object</param>
		public async Task DeleteAsync(MailInfo info)
		{
		    SelectFolderAsync();
		    // POP3 commands end with CRLF; for Index 3 this sends "DELE 3\r\n". The index is the
		    // message number within the current session.
		    zvgvqdng = string.Format("DELE {0}\r\n", info.Index);
		    await zvgvqdnf.WriteAsync(zvgvqdng);
		    // The server reply is read before the message is flagged, so no reply is left unread
		    // before the next command.
		    await zvgvqdnf.ReadLineAsync(true);
		    // Set only after the command is sent and its reply read; if either step throws,
		    // Deleted keeps its previous value.
		    info.Deleted = true;
		}
	}
}
