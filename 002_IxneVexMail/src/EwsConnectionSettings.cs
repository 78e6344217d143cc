/*
 * Holds the settings for reaching a mail server: host, port, credentials, protocol, the SSL or
 * STARTTLS choice, a SOCKS proxy and an EWS impersonated user. The constructors work out a default
 * port from the protocol and the SSL flag, and later setters change only their own field, so the
 * port is not worked out again. The string setters store null as an empty string. Copy builds a
 * new instance from these settings, and ToConversationString writes them out as log text with both
 * passwords masked.
 */
using System;

using System.Text;

namespace IxneVexMail
{
    public sealed class MailServer
    {
#region Internal use data
        private string m_Server = "";

        private string m_User = "";

        private string m_Password = "";

        private string m_Alias = "";

        /// <summary>
        /// SSL connection
        /// </summary>
        private bool m_bSSL = false;

        /// <summary>
        /// For POP3 default port is 110. For POP3 SSL server, the port should be 995.
        /// </summary>
        private int m_nPort = 110;

        /// <summary>
        /// Incoming server protocol.
        /// </summary>
        private ServerProtocol m_Protocol;

        /// <summary>
        /// Authentication type.
        /// </summary>
        private ServerAuthType m_AuthType;

        /// <summary>
        /// Keeps the enum's default until SSLType or StartTLS assigns it. StartTLS reads and writes
        /// this same field rather than a flag of its own.
        /// </summary>
        private SSLConnectType m_SSLType;

        /// <summary>
        /// Proxy defaults are SOCKS5 on port 1080 with no server, user or password set.
        /// </summary>
        private SocksProxyProtocol m_Proxy_Protocol = SocksProxyProtocol.Socks5;

        private string m_SocksProxyServer = "";

        private int m_SocksProxyPort = 1080;

        private string m_SocksProxyUser = "";

        private string m_SocksProxyPassword = "";

        /// <summary>
        /// An empty string means EWS requests carry no impersonated mailbox.
        /// </summary>
        private string m_EWSImpersonatedUser = "";
#endregion

        /// <summary>
        /// Create a POP3/IMAP client.
        /// </summary>
        public MailServer(
        [System.Runtime.InteropServices.In] string server, 
        [System.Runtime.InteropServices.In] string user, 
        [System.Runtime.InteropServices.In] string password, 
        [System.Runtime.InteropServices.In] ServerProtocol protocol
        )
        {            
            // SSL stays false and AuthType keeps the enum default. Pop3 gets port 110, and every
            // other protocol gets 143.
            this.m_Server = server;
            this.m_User = user;
            this.m_Password = password;
            this.m_Protocol = protocol;

            if (m_Protocol == ServerProtocol.Pop3)
            {
                this.m_nPort = 110;
            }
            else
            {
                this.m_nPort = 143;
            }
        }
        
        /// <summary>
        /// Create a POP3/IMAP client.
        /// </summary>
        public MailServer(
        [System.Runtime.InteropServices.In] string server,
        [System.Runtime.InteropServices.In] string user,
        [System.Runtime.InteropServices.In] string password,
        [System.Runtime.InteropServices.In] bool ssl_Connection,
        [System.Runtime.InteropServices.In] ServerAuthType authType,
        [System.Runtime.InteropServices.In] ServerProtocol protocol
        )
        {
            this.m_Server = server;
            this.m_User = user;
            this.m_Password = password;
            this.m_Protocol = protocol;

            this.m_bSSL = ssl_Connection;
            this.m_AuthType = authType;

            // The port follows the protocol and SSL: Pop3 gives 110, or 995 with SSL, and any
            // other protocol gives 143, or 993 with SSL.
            if (m_Protocol == ServerProtocol.Pop3)
            {
                this.m_nPort = 110;

                if (m_bSSL)
                {
                    this.m_nPort = 995;
                }
            }
            else
            {
                this.m_nPort = 143;

                if (m_bSSL)
                {
                    this.m_nPort = 993;
                }
            }
        }

        /// <summary>
        /// Create a client for a server at a given port (MailClient.LoginAsync).
        /// </summary>
        public MailServer(string server, int port, string user, string password, ServerProtocol protocol)
            : this(server, user, password, protocol)
        {
            // Set after the chained constructor, so it replaces the protocol default. It goes
            // through the Port setter, so 0 becomes 110 even for IMAP.
            this.Port = port;
        }
#region Properties
        /// <summary>
        /// STARTTLS is the ConnectTLS kind of SSLType, which the protocol engines read.
        /// </summary>
        public bool StartTLS
        {
            get
            {
                return this.m_SSLType == SSLConnectType.ConnectTLS;
            }
            set
            {
                // True switches to ConnectTLS. False changes the type only when it is ConnectTLS,
                // falling back to ConnectSSLAuto, so any other SSL type chosen earlier is left as
                // it was.
                if (value)
                {
                    this.m_SSLType = SSLConnectType.ConnectTLS;
                }
                else if (this.m_SSLType == SSLConnectType.ConnectTLS)
                {
                    this.m_SSLType = SSLConnectType.ConnectSSLAuto;
                }
            }
        }

        /// <summary>
        /// The mailbox that EWS requests act for (ExchangeImpersonation); empty for none.
        /// </summary>
        public string EWSImpersonatedUser
        {
            get
            {
                return this.m_EWSImpersonatedUser;
            }
            set
            {
                // Stored as empty instead of null, so readers can test Length without checking for
                // null.
                this.m_EWSImpersonatedUser = (value == null) ? "" : value;
            }
        }

        /// <summary>
        /// The EWS request builders pass this as the impersonated user of the SOAP header.
        /// </summary>
        public string GetEWSVersion()
        {
            // Returns the impersonated user, the same value that GetServerVersionString and
            // GetEwsVersion return.
            return this.m_EWSImpersonatedUser;
        }

        public string GetServerVersionString()
        {
            return this.m_EWSImpersonatedUser;
        }

        public string GetEwsVersion()
        {
            return this.m_EWSImpersonatedUser;
        }
        public string SocksProxyServer { 
            get
            {
                 return this.m_SocksProxyServer;
            }
            set
            {
                // This and the other string setters store null as an empty string.
                this.m_SocksProxyServer = (value == null)?"":value; 
            }
        }
        
        public string SocksProxyUser { 
            get
            {
                return this.m_SocksProxyUser;
            }
            set
            {
                this.m_SocksProxyUser = (value == null)?"":value; 
            }
        }

        /// <summary>
        /// Proxy server password
        /// </summary>
        public string SocksProxyPassword { 
            get
            {
                return this.m_SocksProxyPassword;
            }
            set
            {
                this.m_SocksProxyPassword = (value == null) ? "" : value; 
            }
        }

        /// <summary>
        /// SSL connection type
        /// </summary>
        public SSLConnectType SSLType
        {
            get
            {
                return this.m_SSLType;
            }
            set
            {
                // Assigned without a check, and it also changes what StartTLS reports, since both
                // use m_SSLType.
                this.m_SSLType = value;
            }
        }

        public SocksProxyProtocol ProxyProtocol
        {
            get
            {
                return this.m_Proxy_Protocol;
            }
            set
            {
                this.m_Proxy_Protocol = value;
            }
        }

        public int SocksProxyPort
        {
            get
            {
                return this.m_SocksProxyPort;
            }
            set
            {
                // No range check; any integer is stored.
                this.m_SocksProxyPort = value;
            }
        }

        public string Server
        {
            get
            {
                return this.m_Server;
            }
            set
            {
                this.m_Server = (value == null) ? "" : value;
            }
        }

        /// <summary>
        /// username 
        /// </summary>
        public string User
        {
            get
            {
                return this.m_User;
            }
            set
            {
                this.m_User = (value == null) ? "" : value;
            }
        }

        public string Alias
        {
            get
            {
                return m_Alias;
            }
            set
            {
                m_Alias = (value == null) ? "" : value;
            }
        }

        /// <summary>
        ///  password
        /// </summary>
        public string Password
        {
            get
            {
                return this.m_Password;
            }
            set
            {
                this.m_Password = (value == null) ? "" : value;
            }
        }

        /// <summary>
        /// POP3/IMAP server port.
        /// </summary>
        public int Port
        {
            get
            {
                return this.m_nPort;
            }
            set
            {
                // A port of 0 becomes 110 whatever the protocol is. Negative values are stored as
                // given.
                this.m_nPort = (value == 0)?110:value;
            }
        }

        /// <summary>
        /// SSL connection
        /// </summary>
        public bool SSLConnection
        {
            get
            {
                return this.m_bSSL;
            }
            set
            {
                // Changing this after construction does not move the port. Only the constructors
                // pick 995 or 993.
                this.m_bSSL = value;
            }
        }

        /// <summary>
        /// Authentication type
        /// </summary>
        public ServerAuthType AuthType
        {
            get
            {
                return this.m_AuthType;
            }
            set
            {
                this.m_AuthType = value;
            }
        }

        /// <summary>
        /// incoming server protocol
        /// </summary>
        public ServerProtocol Protocol
        {
            get
            {
                return this.m_Protocol;
            }
            set
            {
                // Changing the protocol does not change Port either. For example, switching an
                // IMAP server on 143 to Pop3 keeps 143.
                this.m_Protocol = value;
            }
        }
#endregion

        public MailServer Copy()
        {
            // The constructor sets a default port, and the Port assignment below replaces it with
            // this instance's port.
            MailServer copy = new MailServer(this.Server, this.User, this.Password, this.Protocol);

            copy.Port = this.Port;
            copy.SSLConnection = this.SSLConnection;
            copy.AuthType = this.AuthType;
            copy.SocksProxyServer = this.SocksProxyServer;
            copy.SocksProxyPort = this.SocksProxyPort;
            copy.SocksProxyUser = this.SocksProxyUser;
            copy.SocksProxyPassword = this.SocksProxyPassword;
            copy.ProxyProtocol = this.ProxyProtocol;
            copy.SSLType = this.SSLType;
            // EWSImpersonatedUser is not assigned here, so the copy keeps its empty default.
            copy.Alias = this.Alias;

            return copy;
        }

        public string ToConversationString()
        {
            // Writes one "Name: value" line per setting, each ending in CRLF; for example, "Port:
            // 993\r\n".
            StringBuilder sb = new StringBuilder();
            sb.Append(String.Format("Server: {0}\r\n", this.Server));
            sb.Append(String.Format("Port: {0}\r\n", this.Port));
            sb.Append(String.Format("AuthType: {0}\r\n", this.AuthType));
            sb.Append(String.Format("User: {0}\r\n", this.User));
            // Both passwords are written as a fixed mask, so the log shows neither the value nor
            // its length.
            sb.Append(String.Format("Password: {0}\r\n", "******"));
            sb.Append(String.Format("Alias: {0}\r\n", this.Alias));
            sb.Append(String.Format("SSLConnection: {0}\r\n", this.SSLConnection));
            sb.Append(String.Format("SSLType: {0}\r\n", this.SSLType));
            sb.Append(String.Format("Protocol: {0}\r\n", this.Protocol));
            sb.Append(String.Format("SocksProxyServer: {0}\r\n", this.SocksProxyServer));
            sb.Append(String.Format("SocksProxyPort: {0}\r\n", this.SocksProxyPort));
            sb.Append(String.Format("SocksProxyUser: {0}\r\n", this.SocksProxyUser));
            sb.Append(String.Format("SocksProxyPassword: {0}\r\n", "******"));
            sb.Append(String.Format("ProxyProtocol: {0}\r\n", this.ProxyProtocol));
            
            return sb.ToString();
        }
    } // end class MailServer

} // end namespace IxneVexMail
