using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Authentication;

namespace IxneVexMail
{
    /// <summary>
    /// The members of MailClient that its public face (MailClient.Async.cs), the transport
    /// (TcpConnection, ProxyConnector) and the protocol engines call, and that no first-commit file of the
    /// kept client holds: the protocol engine of the session, the protocol log, the SSL settings, and
    /// NOOP, and the callbacks that raise the events of 004's MailClient.cs (Connected, Authorized, Securing,
    /// Disconnecting, ReceivingDataStream, SendingDataStream) and fill its Conversation.
    /// Written from their callers.
    /// </summary>
    public sealed partial class MailClient
    {
        IMailProtocolHandler m_oProtocol = new DisconnectedMailProtocol();

        MailServer m_oServer;

        SslProtocols m_sslProtocols = SslProtocols.None;

        SslProtocols enabledSslProtocols = SslProtocols.None;

        bool nativeSSLMode = false;

        Logger logger = new Logger();

        /// <summary>
        /// The protocol log; it writes to LogFileName when one is set.
        /// </summary>
        internal Logger Logger
        {
            get
            {
                logger.LogFile = logFileName;
                return logger;
            }
        }

        /// <summary>
        /// The order in which the connector tries the IPv6 and IPv4 addresses of a host.
        /// </summary>
        internal IPv6PolicyOptions Ipv6Policy = IPv6PolicyOptions.Default;

        /// <summary>
        /// Network timeout in seconds.
        /// </summary>
        public int Timeout
        {
            get { return timeout; }
            set { timeout = value; }
        }

        /// <summary>
        /// The SSL/TLS protocol of the last secured connection.
        /// </summary>
        public SslProtocols LastUsedSslProtocol
        {
            get { return m_sslProtocols; }
            internal set { m_sslProtocols = value; }
        }

        /// <summary>
        /// The SSL/TLS protocols the client may use; None lets the system choose.
        /// </summary>
        public SslProtocols EnabledSslProtocols
        {
            get { return enabledSslProtocols; }
            set { enabledSslProtocols = value; }
        }

        /// <summary>
        /// Use the Windows SChannel path instead of SslStream for SSL/TLS.
        /// </summary>
        public bool NativeSSLMode
        {
            get { return nativeSSLMode; }
            set { nativeSSLMode = value; }
        }

        /// <summary>
        /// Sends NOOP to keep the session alive (the name 004's WinRT face gives it; its body there
        /// runs 004's own protocol code, which is left out).
        /// </summary>
        public async System.Threading.Tasks.Task NOOPAsync()
        {
            await m_oProtocol.NoopAsync();
        }

        /// <summary>
        /// Closes the connection of the current protocol without a command to the server.
        /// </summary>
        public void Close()
        {
            m_oProtocol.Close();
            m_oProtocol = new DisconnectedMailProtocol();
        }

        internal void RaiseReceivingDataStream(MailInfo info, int received, int total)
        {
            EventHandler<TransferProgress> handler = EventRegistrationTokenTable<EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref receivingDataStreamTokens).InvocationList;
            if (handler != null)
            {
                handler(this, new TransferProgress { DataTransfer = received, Total = total, Info = info });
            }
        }

        internal void RaiseSendingDataStream(int sent, int total)
        {
            EventHandler<TransferProgress> handler = EventRegistrationTokenTable<EventHandler<TransferProgress>>.GetOrCreateEventRegistrationTokenTable(ref sendingDataStreamTokens).InvocationList;
            if (handler != null)
            {
                handler(this, new TransferProgress { DataTransfer = sent, Total = total });
            }
        }

        /// <summary>
        /// Bytes sent to the server, for the protocol log and Conversation.
        /// </summary>
        internal void LogClientBytes(byte[] data)
        {
            Logger.WriteClientBytes(data);
            conversationBuffer.Append(System.Text.Encoding.UTF8.GetString(data, 0, data.Length));
        }

        /// <summary>
        /// Bytes received from the server, for the protocol log and Conversation.
        /// </summary>
        internal void LogServerBytes(byte[] data)
        {
            Logger.WriteServerBytes(data);
            conversationBuffer.Append(System.Text.Encoding.UTF8.GetString(data, 0, data.Length));
        }

        /// <summary>
        /// Called between the polls of a socket wait: a cancelled session stops there.
        /// </summary>
        internal void CheckTerminated()
        {
            if (cancellationToken.IsCancellationRequested)
            {
                throw new ClientTerminatedException();
            }
        }

        internal void RaiseConnected()
        {
            RaiseStatus(connectedTokens, "Connected");
        }

        internal void RaiseAuthorized()
        {
            RaiseStatus(authorizedTokens, "Authorized");
        }

        internal void RaiseSecuring()
        {
            RaiseStatus(securingTokens, "Securing");
        }

        internal void RaiseQuit()
        {
            RaiseStatus(disconnectingTokens, "Disconnecting ...");
        }

        void RaiseStatus(EventRegistrationTokenTable<EventHandler<DeliveryStatus>> tokens, string status)
        {
            EventHandler<DeliveryStatus> handler = EventRegistrationTokenTable<EventHandler<DeliveryStatus>>.GetOrCreateEventRegistrationTokenTable(ref tokens).InvocationList;
            if (handler != null)
            {
                handler(this, new DeliveryStatus { Status = status });
            }
        }

        /// <summary>
        /// A downloaded mail as a Mail, through the message's own licence check.
        /// </summary>
        internal Mail ParseMail(byte[] data)
        {
            Mail mail = new Mail(this.hostName);
            mail.Load(data);
            return mail;
        }

        /// <summary>
        /// Takes the deleted mark off a mail (IMAP4: the \Deleted flag; the other engines refuse it),
        /// the member 004's and MailClient2's faces offered.
        /// </summary>
        public async System.Threading.Tasks.Task UndeleteAsync(MailInfo info)
        {
            await this.m_oProtocol.UndeleteAsync(info);
        }

        /// <summary>
        /// The folder's UID: its UIDVALIDITY on IMAP4, as MailClient2.GetImap4FolderUIDAsync (001)
        /// gives it. The selected folder stays as it is.
        /// </summary>
        public async System.Threading.Tasks.Task<string> GetImap4FolderUIDAsync(Imap4Folder folder)
        {
            return await this.m_oProtocol.GetFolderStatusAsync(folder);
        }
    }
}
