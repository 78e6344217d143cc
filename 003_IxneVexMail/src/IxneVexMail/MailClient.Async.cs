using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Authentication;
using System.Net.Sockets;
using System.Net.Security;

namespace IxneVexMail
{
    public sealed partial class MailClient
    {
        /// <summary>
        /// Connect to a mail server (POP3 or Exchange EWS server) For IMAP4 server, please use 'LoginAsync'.
        /// </summary>
        /// <param name="server">A mail server, the protocol can not be 'Imap4'. The protocol must match the one of 'LoginAsync' method.</param>
        public async System.Threading.Tasks.Task ConnectAsync(MailServer server)
        {
            // Any earlier protocol and connection are closed first, so a client can be reconnected
            // without leaking the previous session.
            Close();

            // The SSL protocol from a previous session is cleared, so it can't be reported for the
            // new connection before a handshake sets it.
            m_sslProtocols = SslProtocols.None;

            // A new protocol object is made on every connect, so no command state carries over
            // from an earlier server. An unsupported value throws here, after Close, which leaves
            // the client closed and the stored server unchanged.
            switch (server.Protocol)
            {
                case ServerProtocol.Pop3:
                    m_oProtocol = new Pop3Protocol(this);
                    break;
                case ServerProtocol.Imap4:
                    m_oProtocol = new Imap4Protocol(this);
                    break;
                case ServerProtocol.ExchangeEWS:
                    m_oProtocol = new ExchangeEWSProtocol(this);
                    break;
                case ServerProtocol.ExchangeWebDAV:
                    m_oProtocol = new ExchangeWebDAVProtocol(this);
                    break;
                case ServerProtocol.MsGraphApi:
                    m_oProtocol = new MsGraphProtocol(this);
                    break;
                case ServerProtocol.GmailRestApi:
                    m_oProtocol = new GmailApiProtocol(this);
                    break;
                default:
                    throw new Exception("Invalid protocol!");
            }

            // The session is reset only after a valid protocol is chosen and before the server is
            // stored, so the new connection starts from a fresh session.
            Logger.BeginLog();

            // The server is stored before connecting, so the parameterless ConnectAsync can retry
            // it even if this connect throws.
            m_oServer = server;

            await m_oProtocol.ConnectAsync(server);
        }
        /// <summary>
        /// This reconnects to the server stored by a previous ConnectAsync or LoginAsync call. It
        /// throws if no server was ever set. Unlike the overload that takes a server, it does not
        /// clear the stored SSL protocol.
        /// </summary>
        public async System.Threading.Tasks.Task ConnectAsync()
        {
            Close();

            // This check comes after Close, so a failed reconnect still leaves the client closed.
            if (m_oServer == null)
                throw new Exception("server is null");

            switch (m_oServer.Protocol)
            {
                case ServerProtocol.Pop3:
                    m_oProtocol = new Pop3Protocol(this);
                    break;
                case ServerProtocol.Imap4:
                    m_oProtocol = new Imap4Protocol(this);
                    break;
                case ServerProtocol.ExchangeEWS:
                    m_oProtocol = new ExchangeEWSProtocol(this);
                    break;
                case ServerProtocol.ExchangeWebDAV:
                    m_oProtocol = new ExchangeWebDAVProtocol(this);
                    break;
                case ServerProtocol.MsGraphApi:
                    m_oProtocol = new MsGraphProtocol(this);
                    break;
                case ServerProtocol.GmailRestApi:
                    m_oProtocol = new GmailApiProtocol(this);
                    break;
                default:
                    throw new Exception("Invalid protocol!");
            }

            Logger.BeginLog();

            await m_oProtocol.ConnectAsync(m_oServer);
        }

        /// <summary>
        /// Close mail server connection gracefully (Exclusive to POP3 or Exchange EWS server, don't use it in IMAP4 protocol).
        /// </summary>
        public async System.Threading.Tasks.Task QuitAsync()
        {
            // QUIT is sent through the engine, so the server keeps the session's changes; then the local Close.
            await m_oProtocol.QuitAsync();
            this.Close();
        }

        /// <summary>
        /// Abort connection to mail server (Exclusive to POP3 or Exchange EWS server, don't use it in IMAP4 protocol).
        /// </summary>
        public async System.Threading.Tasks.Task AbortAsync()
        {
            this.Close();
        }

        /// <summary>
        /// Tell server to undo all changes made in the current session, Syncronously (Exclusive to POP3 or Exchange EWS server, don't use it in IMAP4 protocol).
        /// </summary>
        public async System.Threading.Tasks.Task ResetAsync()
        {
            // No command is sent to the server here; only the local connection is closed.
            this.Close();
        }

        /// <summary>
        /// Fetch emails infomation only from mail server (Exclusive to POP3 or Exchange EWS server, don't use it in IMAP4 protocol).
        /// Using this method with GetMailAsync you can download emails in high speed of POP3 protocol.
        /// </summary>
        public async System.Threading.Tasks.Task<MailInfo[]> GetMailInfosAsync()
        {
            return await m_oProtocol.GetMailInfosAsync(mailInfosParam);
        }

        /// <summary>
        /// Fetch emails only from mail server (Exclusive to POP3 or Exchange EWS server, don't use it in IMAP4 protocol).
        /// For POP3 server, we use 'TOP' command to fetch emails, the number of emails download per time is related to LineFeed value you set.
        /// </summary>
        public async System.Threading.Tasks.Task<Mail[]> GetMailsAsync()
        {
            return await this.GetMailsAsync(false);
        }

        /// <summary>
        /// Fetch emails only from mail server (Exclusive to POP3 or Exchange EWS server, don't use it in IMAP4 protocol).
        /// For POP3 server, we use 'TOP' command to fetch emails, the number of emails download per time is related to LineFeed value you set.
        /// </summary>
        public async System.Threading.Tasks.Task<Mail[]> GetMailsAsync(bool bParseEml)
        {
            // Messages are downloaded one at a time, in the order the infos are returned. Each
            // Mail lands at the same index as its MailInfo. An empty mailbox gives an empty array,
            // not null. If one download throws, the mails already fetched are lost to the caller.
            MailInfo[] infos = await this.GetMailInfosAsync();

            Mail[] arMail = new Mail[infos.Length];

            for (int i = 0; i < infos.Length; i++)
            {
                MailInfo info = infos[i];
                arMail[i] = await this.m_oProtocol.GetMailAsync(info);
            }

            return arMail;
        }

        /// <summary>
        /// Fetch new emails only from mail server. (Exclusive to Exchange EWS server)
        /// </summary>
        public async System.Threading.Tasks.Task<Mail[]> GetNewMailsAsync()
        {
            return await this.GetNewMailsAsync(false);
        }

        /// <summary>
        /// Fetch new emails only from mail server. (Exclusive to Exchange EWS server)
        /// </summary>
        public async System.Threading.Tasks.Task<Mail[]> GetNewMailsAsync(bool bParseEml)
        {
            // The new-mail list is the protocol's listing of unread mails (NewOnly), not
            // GetMailInfosAsync's, so only those messages are downloaded. The order, index pairing
            // and empty-result rules are the same as in GetMailsAsync.
            MailInfo[] infos = await this.m_oProtocol.GetMailInfosAsync(new GetMailInfosParamType { GetMailInfosOptions = GetMailInfosOptionType.NewOnly });

            Mail[] arMail = new Mail[infos.Length];

            for (int i = 0; i < infos.Length; i++)
            {
                MailInfo info = infos[i];
                arMail[i] = await this.m_oProtocol.GetMailAsync(info);
            }

            return arMail;
        }

        /// <summary>
        /// Mark the email as read. Every protocol is ok.
        /// </summary>
        public async System.Threading.Tasks.Task MarkAsReadAsync(MailInfo info, bool value)
        {
            await this.m_oProtocol.MarkAsReadAsync(info, value);
        }

        /// <summary>
        /// Change the flags of the email.
        /// </summary>
        public async System.Threading.Tasks.Task ChangeMailFlagsAsync(MailInfo info, string flags)
        {
            await this.m_oProtocol.ChangeMailFlagsAsync(info, flags);
        }

        /// <summary>
        /// Mark the email as deleted. Every protocol is ok.
        /// For IMAP4 protocol, the email will be removed from mail server immediately.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteAsync(MailInfo info)
        {
            await this.m_oProtocol.DeleteAsync(info);
        }


        /// <summary>
        /// Connect to a mail server (IMAP4 server) with a protocol and user/password. It also can be uesed with POP3.
        /// </summary>
        public async System.Threading.Tasks.Task LoginAsync(
            ServerProtocol protocol,
            string strServer,
            int nPort,
            ConnectionSecurity connSecurity,
            string strUser,
            string strPassword)
        {
            // The user name and password are stored in the server object, which ConnectAsync keeps
            // for later reconnects.
            MailServer server = new MailServer(
                strServer,
                nPort,
                strUser,
                strPassword,
                protocol);
            // SSLConnection is true for every setting except Plain and Auto, so StartTLS sets both
            // SSLConnection and StartTLS. Auto leaves both false.
            server.SSLConnection = !(connSecurity == ConnectionSecurity.Plain || connSecurity == ConnectionSecurity.Auto);
            server.StartTLS = (connSecurity == ConnectionSecurity.StartTLS);
            // This overload always uses AuthLogin. To use any other authentication type, build a
            // MailServer and call LoginAsync(MailServer).
            server.AuthType = ServerAuthType.AuthLogin;

            await this.LoginAsync(server);
        }

        /// <summary>
        /// Connect to a mail server (IMAP4 server) with a protocol and user/password. It also can be uesed with POP3.
        /// </summary>
        public async System.Threading.Tasks.Task LoginAsync(ServerProtocol protocol, string strServer, int nPort, bool bSSLConnection, string strUser, string strPassword)
        {
            // true maps to ConnectionSecurity.Ssl and false to Plain. Auto and StartTLS can't be
            // reached through this overload.
            if (bSSLConnection)
                await this.LoginAsync(protocol, strServer, nPort, ConnectionSecurity.Ssl, strUser, strPassword);
            else
                await this.LoginAsync(protocol, strServer, nPort, ConnectionSecurity.Plain, strUser, strPassword);
        }

        /// <summary>
        /// Connect to a mail server (IMAP4 server).
        /// </summary>
        public async System.Threading.Tasks.Task LoginAsync(MailServer server)
        {
            // ConnectAsync calls Close again, so this extra close has no further effect but keeps
            // the login path self-contained.
            this.Close();

            await this.ConnectAsync(server);
        }

        /// <summary>
        /// Get a specified folder in the server.
        /// </summary>
        public async System.Threading.Tasks.Task<Imap4Folder> GetFolderAsync(Imap4Folder parent, string strName)
        {
            // The folder named strName under parent (a top-level folder when parent is null), as
            // the server lists it; null when the server has no such folder.
            Imap4Folder[] folders = await this.m_oProtocol.GetAllFoldersAsync();
            for (int i = 0; i < folders.Length; i++)
            {
                if (folders[i].Name == strName && folders[i].ParentPath == (parent == null ? "" : parent.ServerPath))
                    return folders[i];
            }
            return null;
        }

        /// <summary>
        /// Get folders in the server.
        /// </summary>
        public async System.Threading.Tasks.Task<Imap4Folder[]> GetFoldersAsync()
        {
            // The default lists folders from all namespaces, with no parent and no reference name.
            return await this.GetFoldersAsync(NamespaceType.AllNamespace);
        }

        /// <summary>
        /// Get folders in the server.
        /// </summary>
        public async System.Threading.Tasks.Task<Imap4Folder[]> GetFoldersAsync(NamespaceType nsType, Imap4Folder parent = null, string refName = null)
        {
            return await this.m_oProtocol.GetFoldersAsync();
        }

        /// <summary>
        /// Get subscribed folders in the server.
        /// </summary>
        public async System.Threading.Tasks.Task<Imap4Folder[]> GetSubscribedFoldersAsync()
        {
            // The default lists subscribed folders from all namespaces, with no parent and no
            // reference name.
            return await this.GetSubscribedFoldersAsync(NamespaceType.AllNamespace);
        }

        /// <summary>
        /// Get subscribed folders in the server.
        /// </summary>
        public async System.Threading.Tasks.Task<Imap4Folder[]> GetSubscribedFoldersAsync(NamespaceType nsType, Imap4Folder parent = null, string refName = null)
        {
            return await this.m_oProtocol.GetSubscribedFoldersAsync();
        }

        /// <summary>
        /// Subscribe folder by its name
        /// </summary>
        public async System.Threading.Tasks.Task SubscribeFolderAsync(string strName)
        {
            await this.m_oProtocol.SubscribeFolderAsync(new Imap4Folder(ImapUtf7.EncodeFolderName(strName)));
        }

        /// <summary>
        /// Unsubscribe folder by its name
        /// </summary>
        public async System.Threading.Tasks.Task UnSubscribeFolderAsync(string strName)
        {
            await this.m_oProtocol.UnsubscribeFolderAsync(new Imap4Folder(ImapUtf7.EncodeFolderName(strName)));
        }
        /// <summary>
        /// Create a folder on the server.
        /// </summary>
        public async System.Threading.Tasks.Task<Imap4Folder> CreateFolderAsync(string strName)
        {
            return await this.m_oProtocol.CreateFolderAsync(null, strName);
        }

        /// <summary>
        /// Rename folder's name
        /// </summary>
        public async System.Threading.Tasks.Task RenameFolderAsync(Imap4Folder folder, string strNewName)
        {
            await this.m_oProtocol.RenameFolderAsync(folder, strNewName);
        }

        /// <summary>
        /// Remove a specified folder from the server.
        /// </summary>
        public async System.Threading.Tasks.Task DeleteFolderAsync(Imap4Folder folder)
        {
            await this.m_oProtocol.DeleteFolderAsync(folder);
        }

        /// <summary>
        /// Select a specified folder. All sequencial operations will apply on this folder.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> SelectFolderAsync(Imap4Folder folder)
        {
            await this.m_oProtocol.SelectFolderAsync(folder); selectedFolder = folder.FullPath; return true;
        }

        /// <summary>
        /// Get information of selected folder by search commond.
        /// </summary>
        public async System.Threading.Tasks.Task<Imap4Folder> GetFolderStatusAsync(Imap4Folder folder, string strKeyWord)
        {
            // The key word is searched among the names of the folder's sub-folders: the one found,
            // as the server lists it, or null.
            return await this.GetFolderAsync(folder, strKeyWord);
        }

        /// <summary>
        /// Append a Mail to the server. IMAP4 protocol is only supported.
        /// </summary>
        public async System.Threading.Tasks.Task AppendMailAsync(Imap4Folder folder, string strMailFile)
        {
            await this.m_oProtocol.AppendAsync(folder, System.IO.File.ReadAllBytes(strMailFile));
        }
        /// <summary>
        /// Append a Mail to the server. IMAP4 protocol is only supported.
        /// </summary>
        public async System.Threading.Tasks.Task AppendMailAsync(Imap4Folder folder, byte[] bytes)
        {
            // A null encoding is passed on, so the protocol applies its own default handling to
            // the raw bytes.
            await this.AppendMailAsync(folder, bytes, null);
        }
        /// <summary>
        /// Append a Mail to the server. IMAP4 protocol is only supported.
        /// </summary>
        public async System.Threading.Tasks.Task AppendMailAsync(Imap4Folder folder, byte[] bytes, string enc)
        {
            // enc names the text encoding of the bytes (e.g. "utf-16"); the mail goes to the server
            // in UTF-8. With no encoding the bytes go as they are.
            if (enc != null)
                bytes = System.Text.Encoding.Convert(System.Text.Encoding.GetEncoding(enc), System.Text.Encoding.UTF8, bytes);
            await this.m_oProtocol.AppendAsync(folder, bytes);
        }

        /// <summary>
        /// Fetch emails only from mail server. IMAP4 protocol is only supported.
        /// </summary>
        public async System.Threading.Tasks.Task<MailInfo[]> GetMailInfosAsync(Imap4Folder folder)
        {
            await this.m_oProtocol.SelectFolderAsync(folder); return await this.m_oProtocol.GetMailInfosAsync(mailInfosParam);
        }

        /// <summary>
        /// Fetch new emails only from mail server. IMAP4 protocol is only supported.
        /// </summary>
        public async System.Threading.Tasks.Task<MailInfo[]> GetNewMailInfosAsync(Imap4Folder folder)
        {
            await this.m_oProtocol.SelectFolderAsync(folder); return await this.m_oProtocol.GetMailInfosAsync(new GetMailInfosParamType { GetMailInfosOptions = GetMailInfosOptionType.NewOnly });
        }

        /// <summary>
        /// Fetch emails only from mail server (IMAP4 protocol is exclusive).
        /// It also can be uesed with POP3.
        /// For IMAP4 server, we use 'UID FETCH' command to fetch the email.
        /// </summary>
        public async System.Threading.Tasks.Task<Mail[]> GetMailsAsync(Imap4Folder folder)
        {
            return await this.GetMailsAsync(folder, false);
        }

        /// <summary>
        /// Fetch emails only from mail server (IMAP4 protocol is exclusive).
        /// It also can be uesed with POP3.
        /// For IMAP4 server, we use 'UID FETCH' command to fetch the email.
        /// </summary>
        public async System.Threading.Tasks.Task<Mail[]> GetMailsAsync(Imap4Folder folder, bool bParseEml)
        {
            // Folder infos are fetched here, and each message is then downloaded from the same
            // folder. The results keep the info order, and an empty folder gives an empty array.
            await this.m_oProtocol.SelectFolderAsync(folder); MailInfo[] infos = await this.m_oProtocol.GetMailInfosAsync(mailInfosParam);
            Mail[] arMail = new Mail[infos.Length];

            for (int i = 0; i < infos.Length; i++)
            {
                MailInfo info = infos[i];
                // The folder is passed again with each info, so the download uses the folder the
                // list came from.
                arMail[i] = await this.m_oProtocol.GetMailAsync(info);
            }

            return arMail;
        }

        /// <summary>
        /// Fetch new emails only from mail server (IMAP4 protocol is exclusive).
        /// It also can be uesed with POP3.
        /// For IMAP4 server, we use 'UID FETCH' command to fetch the email.
        /// </summary>
        public async System.Threading.Tasks.Task<Mail[]> GetNewMailsAsync(Imap4Folder folder)
        {
            return await this.GetNewMailsAsync(folder, false);
        }

        /// <summary>
        /// Fetch new emails only from mail server (IMAP4 protocol is exclusive).
        /// It also can be uesed with POP3.
        /// For IMAP4 server, we use 'UID FETCH' command to fetch the email.
        /// </summary>
        public async System.Threading.Tasks.Task<Mail[]> GetNewMailsAsync(Imap4Folder folder, bool bParseEml)
        {
            // Only messages the protocol reports as new in this folder are downloaded. The order
            // is kept, and no new mail gives an empty array.
            MailInfo[] infos = await this.GetNewMailInfosAsync(folder);
            Mail[] arMail = new Mail[infos.Length];

            for (int i = 0; i < infos.Length; i++)
            {
                MailInfo info = infos[i];
                arMail[i] = await this.m_oProtocol.GetMailAsync(info);
            }

            return arMail;
        }

        /// <summary>
        /// Delete all emails in the specified folder.
        /// </summary>
        public async System.Threading.Tasks.Task EmptyFolderAsync(Imap4Folder folder)
        {
            await this.m_oProtocol.EmptyFolderAsync(folder);
        }

        /// <summary>
        /// Copy email to another folder
        /// </summary>
        public async System.Threading.Tasks.Task CopyMailAsync(MailInfo info, Imap4Folder target)
        {
            await this.m_oProtocol.CopyAsync(info, target);
        }

        /// <summary>
        /// Copy email to another folder with specified folder
        /// </summary>
        public async System.Threading.Tasks.Task CopyMailAsync(Imap4Folder source, MailInfo info, Imap4Folder target)
        {
            // The source folder is given explicitly, so the copy doesn't rely on the folder
            // currently selected.
            await this.m_oProtocol.SelectFolderAsync(source); await this.m_oProtocol.CopyAsync(info, target);
        }

        /// <summary>
        /// Move email to another folder. IMAP4 protocol is only supported.
        /// </summary>
        public async System.Threading.Tasks.Task MoveMailAsync(MailInfo info, Imap4Folder target)
        {
            await this.m_oProtocol.MoveAsync(info, target);
        }
        /// <summary>
        /// Move email to another folder. IMAP4 protocol is only supported.
        /// </summary>
        public async System.Threading.Tasks.Task MoveMailAsync(Imap4Folder source, MailInfo info, Imap4Folder target)
        {
            // The source folder is given explicitly, so the move doesn't rely on the folder
            // currently selected.
            await this.m_oProtocol.SelectFolderAsync(source); await this.m_oProtocol.MoveAsync(info, target);
        }
    }
}
