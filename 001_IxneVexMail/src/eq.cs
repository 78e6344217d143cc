/*
 * Defines the data types the mail client shares: exceptions with a fixed or caller-supplied
 * message, a state holder for one HTTP transfer, per-message metadata, fetch filters, and account
 * and connection settings. The filter types track edits: each setter compares against the stored
 * value and raises a change flag only on a real difference. FetchOptions folds its date range's
 * flag into its own. AccountSettings picks a default port from the protocol and SSL choice and
 * turns null strings into empty ones in most setters. It can also copy itself or render itself as
 * log text with passwords masked.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace IxneVexMail
{
    // Operations was cancelled exception.
internal sealed class OperationCancelledException : Exception
{
    /// <summary>
    /// This uses the base parameterless constructor, so the text comes only from the Message
    /// override.
    /// </summary>
    public OperationCancelledException()
    {
    }

    public override string Message
    {
        get
        {
            return "Operation was cancelled!";
        }
    }
}

/// <summary>
/// The message passed in becomes Message, and the first argument is kept as ErrorSource. The base
/// Exception is built with no arguments.
/// </summary>
internal sealed class MailException : Exception
{
    /// <summary>
    /// This field backs ErrorSource and holds the constructor's source argument.
    /// </summary>
    string m_ResponseStatusCode = "";
    string m_ErrorMessage = "";

    public MailException(string source, string message)
    {
        m_ResponseStatusCode = source;
        m_ErrorMessage = message;
    }

    public string ErrorSource
    {
        get
        {
            return m_ResponseStatusCode;
        }
        set
        {
            m_ResponseStatusCode = value;
        }
    }

    // Error message
    public override string Message
    {
        // This reads the same field as ErrorMessage, so setting ErrorMessage also changes what
        // Message returns.
        get
        {
            return m_ErrorMessage;
        }
    }

    // Error message
    public string ErrorMessage
    {
        get
        {
            return m_ErrorMessage;
        }
        set
        {
            m_ErrorMessage = value;
        }
    }

    /// <summary>
    /// ErrorDetail and ErrorContext start as empty strings, and only their setters change them.
    /// </summary>
    private string m_ErrorDetail = "";
    public string ErrorDetail
    {
        get
        {
            return m_ErrorDetail;
        }
        set
        {
            m_ErrorDetail = value;
        }
    }

    /// <summary>
    /// The constructor does not set this, so it stays null until a caller assigns it.
    /// </summary>
    private AccountSettings m_ServerInfo;
    public AccountSettings ServerInfo
    {
        get
        {
            return m_ServerInfo;
        }
        set
        {
            m_ServerInfo = value;
        }
    }

    private string m_ErrorContext = "";
    public string ErrorContext
    {
        get
        {
            return m_ErrorContext;
        }
        set
        {
            m_ErrorContext = value;
        }
    }

}

// Transfer state object
class WebRequestState
{
    public HttpWebResponse Response;
    public HttpWebRequest Request;
    public byte[] RequestBody;
    public Stream RequestStream = null;
    public Stream ResponseStream = null;
    /// <summary>
    /// It is created unsignaled and exposed only as a WaitHandle through CompletionWaitHandle.
    /// </summary>
    protected internal ManualResetEvent CompletedEvent = new ManualResetEvent(false);
    public const int BufferSize = 8192;
    /// <summary>
    /// The buffer starts empty and must be replaced or grown before BytesRead is raised, because
    /// both response views read BytesRead bytes from it.
    /// </summary>
    public byte[] Buffer = new byte[0];
    public int InitialBufferSize = 16384;
    public int BytesRead = 0;
    protected internal Exception Failure = null;
    public MailClient2 Client;
    public int Status;
    public int Attempts;
    public MailInfo Item;
    public bool Finished;
    public bool Cancelled;

    /// <summary>
    /// The constructor sets only the request, the body and the owning client; the response,
    /// streams, counters and flags keep their defaults.
    /// </summary>
    public WebRequestState(MailClient2 client, HttpWebRequest req, byte[] block)
    {
        Request = req;
        RequestBody = block;
        Client = client;
    }
    public WaitHandle CompletionWaitHandle
    {
        get
        {
            return CompletedEvent;
        }
    }

    public string ResponseText
    {
        get
        {
            // Only the first BytesRead bytes are decoded as UTF-8, and a null buffer yields an
            // empty string.
            if (Buffer != null)
            {
                return System.Text.Encoding.UTF8.GetString(Buffer, 0, BytesRead);
            }

            return "";
        }
    }

    public byte[] ResponseBytes
    {
        get
        {
            // This returns a copy trimmed to exactly BytesRead bytes: a 16384-byte buffer with
            // BytesRead 500 yields a 500-byte array. Buffer must be non-null and hold at least
            // BytesRead bytes, or BlockCopy throws.
            byte[] result = new byte[BytesRead];
            System.Buffer.BlockCopy(Buffer, 0, result, 0, BytesRead);
            return result;
        }
    }
}

// Represents email message information on server,
// This information does not include the email content.
internal sealed class MailInfo : MailInfoBase
{
    /// <summary>
    /// The fields are internal so code in the assembly can write them directly; the properties
    /// below read and write the same storage.
    /// </summary>
    internal int m_Index;
    internal int m_Size;
    internal string Uidl = ""; // UID
    /// <summary>
    /// It defaults to an empty parenthesised flag list. The public IMAP4MailFlags view has no
    /// setter, so only code in the assembly changes it.
    /// </summary>
    internal string Imap4Flags = "()";
    internal string m_EWSChangeKey = "";
    internal bool m_Read = false;
    internal bool m_Deleted = false;
    internal bool m_PostItem = false;
    internal bool m_EWSPublicFolder = false;
    /// <summary>
    /// It stays null until assigned and is exposed as PR_ENTRYID.
    /// </summary>
    internal byte[] EntryId = null;
    internal string m_Envelope = "";

    public MailInfo()
    {
    }

    // The modified identifier of the item.
    public string ChangeKey
    {
        get
        {
            return m_EWSChangeKey;
        }
        set
        {
            m_EWSChangeKey = value;
        }
    }

    // The email message has been read?
    public bool Read
    {
        get
        {
            return m_Read;
        }
        set
        {
            m_Read = value;
        }
    }

    public bool PostItem
    {
        get
        {
            return m_PostItem;
        }
        set
        {
            m_PostItem = value;
        }
    }

    // The email message is located in EWS Public Folder?
    public bool EWSPublicFolder
    {
        get
        {
            return m_EWSPublicFolder;
        }
        set
        {
            m_EWSPublicFolder = value;
        }
    }

    // The flag to indicates wether the email item is deleted from the mailbox?
    public bool Deleted
    {
        get
        {
            return m_Deleted;
        }
        set
        {
            m_Deleted = value;
        }
    }

    // The unique identifier of the email message.
    public string UIDL
    {
        get
        {
            return Uidl;
        }
        set
        {
            Uidl = value;
        }
    }

    // Index of email message.
    public int Index
    {
        get
        {
            return m_Index;
        }
        set
        {
            m_Index = value;
        }
    }

    // Size of email message
    public int Size
    {
        get
        {
            return m_Size;
        }
        set
        {
            m_Size = value;
        }
    }

    // The mail flags of the email on the IMAP server.
    public string IMAP4MailFlags
    {
        get
        {
            return Imap4Flags;
        }
    }

    // The ENVELOPE of the IMAP email message.
    public string Envelope
    {
        get
        {
            return m_Envelope;
        }
        set
        {
            m_Envelope = value;
        }
    }

    public byte[] PR_ENTRYID
    {
        get
        {
            return EntryId;
        }
        set
        {
            EntryId = value;
        }
    }
}

internal sealed class DateRangeFilter : DateRangeBase
{
    /// <summary>
    /// Either setter raises this when the value really changes. Nothing in this class clears it;
    /// FetchOptions.ValueChanged can.
    /// </summary>
    internal bool Changed;
    /// <summary>
    /// The defaults are the extreme DateTimeOffset values, so an untouched filter has the widest
    /// possible range.
    /// </summary>
    private DateTimeOffset m_Since = DateTimeOffset.MinValue;
    private DateTimeOffset m_Before = DateTimeOffset.MaxValue;

    public DateRangeFilter()
    {
    }

    public DateTimeOffset SINCE
    {
        get
        {
            return m_Since;
        }
        set
        {
            // Assigning the current value leaves Changed untouched.
            if (m_Since != value)
            {
                m_Since = value;
                Changed = true;
            }
        }
    }

    public DateTimeOffset BEFORE
    {
        get
        {
            return m_Before;
        }
        set
        {
            if (m_Before != value)
            {
                m_Before = value;
                Changed = true;
            }
        }
    }
}

// Server fetch options
internal sealed class FetchOptions : IGetMailInfosParamType
{
    /// <summary>
    /// By default every message is fetched, with no subject or sender filter, over the IMAP-style
    /// set "1:*", which runs from the first message to the last.
    /// </summary>
    internal FetchFilter m_GetMailInfosOption = FetchFilter.All;
    internal string m_SeqRange = "1:*";
    internal string m_UIDRange = "1:*";
    internal string m_SubjectContains = "";
    internal string m_SenderContains = "";
    internal DateRangeFilter m_DateRange = new DateRangeFilter();
    /// <summary>
    /// ValueChanged reads this flag, and the getter also reports an edit made directly on
    /// DateRange.
    /// </summary>
    internal bool m_ValueChanged;

    public FetchOptions()
    {
    }

    /// <summary>
    /// Reset restores every default and marks the options as changed. The date range is replaced by
    /// a new object, so a DateRange reference taken before Reset no longer affects these options.
    /// </summary>
    public void Reset()
    {
        m_GetMailInfosOption = FetchFilter.All;
        m_SeqRange = "1:*";
        m_UIDRange = "1:*";
        m_SubjectContains = "";
        m_SenderContains = "";
        m_DateRange = new DateRangeFilter();
        m_ValueChanged = true;
    }

    public bool ValueChanged
    {
        get
        {
            // A change to the date range counts as a change of the options even when
            // m_ValueChanged is false.
            if (m_DateRange.Changed)
            {
                return true;
            }

            return m_ValueChanged;
        }
        // Setting false clears both flags, and setting true raises both.
        set
        {
            this.m_ValueChanged = value;
            this.m_DateRange.Changed = value;
        }
    }

    public DateRangeFilter DateRange
    {
        get
        {
            return m_DateRange;
        }
    }

    public string SeqRange
    {
        get
        {
            return this.m_SeqRange;
        }
        set
        {
            // All four string filters compare ordinally and ignore case before they store a new
            // value and mark a change.
            if (String.Compare(m_SeqRange, value, StringComparison.OrdinalIgnoreCase) != 0)
            {
                m_SeqRange = value;
                m_ValueChanged = true;
            }
        }
    }

    public string UIDRange
    {
        get
        {
            return this.m_UIDRange;
        }
        set
        {
            if (String.Compare(m_UIDRange, value, StringComparison.OrdinalIgnoreCase) != 0)
            {
                m_UIDRange = value;
                m_ValueChanged = true;
            }
        }
    }

    // Specify the subject filter of email message.
    public string SubjectContains
    {
        get
        {
            return this.m_SubjectContains;
        }
        set
        {
            // Because case is ignored, changing "Invoice" to "INVOICE" keeps the old text and does
            // not mark a change.
            if (String.Compare(m_SubjectContains, value, StringComparison.OrdinalIgnoreCase) != 0)
            {
                m_SubjectContains = value;
                m_ValueChanged = true;
            }
        }
    }

    // Specify the sender filter of email message.
    public string SenderContains
    {
        get
        {
            return this.m_SenderContains;
        }
        set
        {
            if (String.Compare(m_SenderContains, value, StringComparison.OrdinalIgnoreCase) != 0)
            {
                m_SenderContains = value;
                m_ValueChanged = true;
            }
        }
    }

    // Set the option to get email message infomration.
    public FetchFilter GetMailInfosOptions
    {
        get
        {
            return m_GetMailInfosOption;
        }
        set
        {
            if (m_GetMailInfosOption != value)
            {
                m_GetMailInfosOption = value;
                m_ValueChanged = true;
            }
        }
    }
}

// Represents mail server information.
internal sealed class AccountSettings : IMailServer
{
    internal string m_Server = "";
    /// <summary>
    /// It starts at the POP3 port, and both constructors overwrite it from the protocol.
    /// </summary>
    internal int m_Port = 110;
    internal bool m_SSLConnection = false;
    internal AuthType m_authType;
    internal string m_User = "";
    internal string m_Password = "";
    internal string m_SocksProxyServer = "";
    /// <summary>
    /// SOCKS defaults are port 1080 and the Socks5 protocol, with an empty server name.
    /// </summary>
    internal int m_SocksProxyPort = 1080;
    internal string m_SocksProxyUser = "";
    internal string m_SocksProxyPassword = "";
    /// <summary>
    /// Neither constructor sets this, so it holds the enum's default value until assigned.
    /// </summary>
    internal SslConnectionType m_SSLType;
    internal ProxyType m_ProxyProtocol = ProxyType.Socks5;
    internal string m_alias = "";
    internal ServerProtocol2 m_protocol;
    internal string m_EWSImpersonatedUser = "";

    // Specifies the mail server protocol.
    public AccountSettings(string Server, string User, string Password, ServerProtocol2 Protocol)
    {
        this.m_Server = Server;
        this.m_User = User;
        this.m_Password = Password;
        this.m_protocol = Protocol;

        // POP3 gets 110 and any other protocol gets 143. This constructor has no SSL argument, so
        // SSL ports must be set through Port.
        if (m_protocol == ServerProtocol2.POP3)
        {
            m_Port = 110;
        }
        else
        {
            m_Port = 143;
        }
    }

    // Specifies the mail server protocol and the authentication type.
    public AccountSettings(string Server, string User, string Password, bool SSL, AuthType type, ServerProtocol2 Protocol)
    {
        this.m_Server = Server;
        this.m_User = User;
        this.m_Password = Password;
        this.m_SSLConnection = SSL;
        this.m_authType = type;
        this.m_protocol = Protocol;
        // Default ports are 110 for POP3, or 995 with SSL. Any other protocol is treated as IMAP4
        // with 143, or 993 with SSL.
        if (m_protocol == ServerProtocol2.POP3)
        {
            m_Port = 110;
            if (m_SSLConnection)
            {
                m_Port = 995;
            }
        }
        else // IMAP-4
        {
            m_Port = 143;

            if (m_SSLConnection)
            {
                m_Port = 993;
            }
        }
    }
    // The SOCKS Proxy server used to connect mail server.
    public string SocksProxyServer
    {
        get
        {
            return this.m_SocksProxyServer;
        }
        set
        {
            // A null assignment is stored as an empty string. The other string setters here follow
            // the same rule, except EWSImpersonatedUser, which stores the value as given.
            if (value == null)
            {
                m_SocksProxyServer = "";
            }
            else
            {
                m_SocksProxyServer = value;
            }
        }
    }

    // The user credential of the SOCKS Proxy server.
    public string SocksProxyUser
    {
        get
        {
            return m_SocksProxyUser;
        }
        set
        {
            if (value == null)
            {
                m_SocksProxyUser = "";
            }
            else
            {
                m_SocksProxyUser = value;
            }
        }
    }

    // The user password of the SOCKS Proxy server.
    public string SocksProxyPassword
    {
        get
        {
            return m_SocksProxyPassword;
        }
        set
        {
            if (value == null)
            {
                m_SocksProxyPassword = "";
            }
            else
            {
                m_SocksProxyPassword = value;
            }
        }
    }

    // Set and get the SSL connection type.
    public SslConnectionType SSLType
    {
        get
        {
            return this.m_SSLType;
        }
        set
        {
            this.m_SSLType = value;
        }
    }

    // Set and get the ProxyProtocol.
    public ProxyType ProxyProtocol
    {
        get
        {
            return m_ProxyProtocol;
        }
        set
        {
            m_ProxyProtocol = value;
        }
    }

    // The port number of the SOCKS Proxy server.
    public int SocksProxyPort
    {
        get
        {
            return m_SocksProxyPort;
        }
        set
        {
            m_SocksProxyPort = value;
        }
    }

    // The mail server address
    public string Server
    {
        get
        {
            return this.m_Server;
        }
        set
        {
            if (value == null)
            {
                m_Server = "";
            }
            else
            {
                m_Server = value;
            }
        }
    }

    // The login user of mail server
    public string User
    {
        get
        {
            return this.m_User;
        }
        set
        {
            if (value == null)
            {
                m_User = "";
            }
            else
            {
                m_User = value;
            }
        }
    }

    // The alias of the sender.
    public string Alias
    {
        get
        {
            return this.m_alias;
        }
        set
        {
            if (value == null)
            {
                m_alias = "";
            }
            else
            {
                m_alias = value;
            }
        }
    }

    public string EWSImpersonatedUser
    {
        get
        {
            return this.m_EWSImpersonatedUser;
        }
        set
        {
            this.m_EWSImpersonatedUser = value;
        }
    }

    // The password of mail server. If you are using OAuth for authentication, please specify the access token.
    public string Password
    {
        get
        {
            return this.m_Password;
        }
        set
        {
            if (value == null)
            {
                m_Password = "";
            }
            else
            {
                m_Password = value;
            }
        }
    }

    // The port number of the mail server.
    public int Port
    {
        get
        {
            return this.m_Port;
        }
        set
        {
            // Zero is taken as 110 whatever the protocol, so setting Port to 0 on an IMAP account
            // yields 110, not 143.
            if (value == 0)
            {
                m_Port = 110;
            }
            else
            {
                m_Port = value;
            }
        }
    }

    // The flag indicates whether use SSL connection to connect the mail server.
    public bool SSLConnection
    {
        get
        {
            return this.m_SSLConnection;
        }
        set
        {
            this.m_SSLConnection = value;
        }
    }

    // The authentication type.
    public AuthType AuthType
    {
        get
        {
            return this.m_authType;
        }
        set
        {
            this.m_authType = value;
        }
    }

	public ServerProtocol2 Protocol
	{
		get
		{
			return m_protocol;
		}
		set
		{
			m_protocol = value;
		}
	}

	// Clone mail server information
    public AccountSettings Copy()
    {
        // The four-argument constructor chooses a port without regard to SSL, so Port is copied
        // right after it to keep the original value, such as 993.
        AccountSettings oServer = new AccountSettings(this.Server, this.User, this.Password, this.Protocol);
        oServer.Port = this.Port;
        oServer.SSLConnection = this.SSLConnection;
        oServer.AuthType = this.AuthType;
        oServer.SocksProxyServer = this.SocksProxyServer;
        oServer.SocksProxyPort = this.SocksProxyPort;
        oServer.SocksProxyUser = this.SocksProxyUser;
        oServer.SocksProxyPassword = this.SocksProxyPassword;
        oServer.ProxyProtocol = this.ProxyProtocol;
        oServer.SSLType = this.SSLType;
        oServer.Alias = this.Alias;

        return oServer;
    }

    /// <summary>
    /// Writes one "Name: value" line per setting, each ending in CRLF, for the conversation log.
    /// Both passwords appear as asterisks instead of their values.
    /// </summary>
    public string ToConversationString()
    {
        StringBuilder sb = new StringBuilder();
        sb.Append(String.Format("Server: {0}\r\n", this.Server));
        sb.Append(String.Format("Port: {0}\r\n", this.Port));
        sb.Append(String.Format("AuthType: {0}\r\n", this.AuthType));
        sb.Append(String.Format("User: {0}\r\n", this.User));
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
}
}
