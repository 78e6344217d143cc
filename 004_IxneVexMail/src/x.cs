/*
 * Defines what a mail client needs around its transport: its error types, state for one HTTP
 * request, options and date limits for listing messages, a record for each message, and connection
 * settings. MailClient.sendHttpData builds an authenticated POST, writes the body in chunks that
 * each have a time limit, reads the reply through ReadStreamAsync and returns it as UTF-8 text. At
 * each stage it appends a note to conversationBuffer and passes the same text to
 * AuthenticateAsync. MailInfosParam and DateRangeFilter share a change flag, so a caller can tell
 * whether the listing options moved since it last cleared ValueChanged. ClientSettings picks a
 * default port from protocol and SSL, hides passwords in its text dump and can be copied.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxneVexMail
{
    #region WinRT Typedefs
    /// <summary>
    /// Carries the reason and message given to the constructor. Response and Command start as empty
    /// strings and Server starts null; callers fill these in later through their setters.
    /// </summary>
    sealed class MailException : Exception
    {
        private ClientSettings _server;
        private string _reason = "";
        private string _message = "";
        private string _sResponse = "";
        private string _command = "";

        public MailException(string reason, string sMsg)
        {
            _reason = reason;
            _message = sMsg;
        }

        public string Reason
        {
            get
            {
                return _reason;
            }
            set
            {
                _reason = value;
            }
        }

        /// <summary>
        /// Overrides Exception.Message to return the stored text, so Message reports the sMsg
        /// string passed in, or whatever was later set through ErrorMessage.
        /// </summary>
        public override string Message
        {
            get
            {
                return _message;
            }
        }

        /// <summary>
        /// Reads and writes the same field as Message, so setting it changes what Message returns
        /// from then on.
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
            }
        }

        public string Response
        {
            get
            {
                return _sResponse;
            }
            set
            {
                _sResponse = value;
            }
        }

        public ClientSettings Server
        {
            get
            {
                return _server;
            }
            set
            {
                _server = value;
            }
        }

        public string Command
        {
            get
            {
                return _command;
            }
            set
            {
                _command = value;
            }
        }
    };

    /// <summary>
    /// Takes no arguments and always reports the same fixed message text.
    /// </summary>
    sealed class CancelledOperationException : Exception
    {
        public CancelledOperationException()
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

    // state information for each http request
    class AsyncRequestState
    {
        public HttpWebResponse HttpResponse;
        public HttpWebRequest HttpRequest;
        public byte[] RequestBody;
        public Stream ResponseStream;
        public Stream RequestStream;
        /// <summary>
        /// Fixed chunk length that sendHttpData also uses: it writes request bodies in pieces of at
        /// most ChunkSize + 2 bytes.
        /// </summary>
        public const int ChunkSize = 8192;
        /// <summary>
        /// Number of valid bytes at the start of Buffer; ResponseText and ResponseBytes read only
        /// this many and ignore the rest.
        /// </summary>
        public int ReceivedLength;
        protected internal Exception Error;
        public MailClient Client;
        public int Offset;
        public int Count;
        public MailInfo Item;
        public bool IsFinished;
        public bool IsFailed;
        /// <summary>
        /// Starts unsignaled. CompletionHandle exposes it as a WaitHandle, so a caller can block
        /// until it is set.
        /// </summary>
        protected internal ManualResetEvent Done = new ManualResetEvent(false);
        /// <summary>
        /// Buffer starts as an empty array, while BufferSize separately holds 16384 (8192 * 2).
        /// </summary>
        public byte[] Buffer = new byte[0];
        public int BufferSize = 8192 * 2;

        /// <summary>
        /// Stores only the client, the request and the body. The response, the streams and the
        /// counters keep their defaults until the code driving the request assigns them.
        /// </summary>
        public AsyncRequestState(MailClient client, HttpWebRequest request, byte[] body)
        {
            HttpRequest = request;
            RequestBody = body;
            Client = client;
        }

        public WaitHandle CompletionHandle
        {
            get
            {
                return Done;
            }
        }

        public string ResponseText
        {
            get
            {
                // A null Buffer yields an empty string. Otherwise only the first ReceivedLength
                // bytes are decoded as UTF-8: with ReceivedLength 5 and a 16384-byte buffer, just
                // 5 bytes are decoded.
                if (Buffer != null)
                {
                    return Encoding.UTF8.GetString(Buffer, 0, ReceivedLength);
                }

                return "";
            }
        }

        public byte[] ResponseBytes
        {
            get
            {
                // Returns a new array of exactly ReceivedLength bytes, so the unused tail of
                // Buffer is dropped and later changes to the result do not reach Buffer.
                byte[] newBuffer = new byte[ReceivedLength];
                System.Buffer.BlockCopy(Buffer, 0, newBuffer, 0, ReceivedLength);
                return newBuffer;
            }
        }
    };

    #endregion // WinRT Typedefs

    #region WinRT Runtimeclasses

    sealed partial class MailClient
    {
        /// <summary>
        /// The values are distinct bits (1, 2, 4), so they can be combined with bitwise OR, and
        /// None stands for no bits set.
        /// </summary>
        private enum MailFilter
        {
            None = 0,
            Primary = 1,
            Secondary = 2,
            Tertiary = 4
        }

        #region Private Methods

        /// <summary>
        /// Posts databuf to the URL in strCommand and returns the reply body decoded as UTF-8. The
        /// order is fixed: credentials and headers, then the request stream, the chunked writes,
        /// the response, and finally ReadStreamAsync, which receives item. Each stage note goes
        /// both to conversationBuffer and to AuthenticateAsync. Any exception is appended to
        /// conversationBuffer as text and then rethrown.
        /// </summary>
        async private Task<string> sendHttpData(string strCommand, SendOptions authType, string strPassword, string strUser, string anchorMailbox, byte[] databuf, MailInfo item)
        {
            try
            {
                HttpWebRequest request = HttpWebRequest.Create(strCommand) as HttpWebRequest;

                // With XOAUTH2 the password argument holds the access token, which is sent as a
                // Bearer Authorization header. No NetworkCredential is set on this path.
                if (authType == SendOptions.AuthXOAUTH2)
                {
                    request.Headers["Authorization"] = string.Format("Bearer {0}", strPassword);
                }
                else
                {
                    string userName = strUser;
                    string password = strPassword;
                    string userDomain = "";
                    // A name of the form DOMAIN\name is split at the first backslash into domain
                    // DOMAIN and user name. A name with no backslash leaves the domain empty, and
                    // the two-argument credential is used.
                    int index = userName.IndexOf("\\");
                    if (index != -1)
                    {
                        userDomain = userName.Substring(0, index);
                        userName = userName.Substring(index + 1);
                    }

                    if (userDomain.Length == 0)
                        request.Credentials = new NetworkCredential(userName, password);
                    else
                        request.Credentials = new NetworkCredential(userName, password, userDomain);
                }
                
                // An empty anchorMailbox adds no X-AnchorMailbox header. Its Length is read, so
                // the argument must not be null.
                if (anchorMailbox.Length > 0)
                    request.Headers["X-AnchorMailbox"] = anchorMailbox; 

                request.Method = "POST";
                request.ContentType = "text/xml";

                conversationBuffer.Append("Ready to post data\r\n");
                await AuthenticateAsync("Ready to post data\r\n");

                Stream requestStream = await request.GetRequestStreamAsync();

                int offset = 0;
                int remaindLen = databuf.Length - offset;
                // Each write carries at most ChunkSize + 2 = 8194 bytes. A 20000-byte body goes
                // out as 8194, 8194 and 3612 bytes. An empty body skips the loop, but the request
                // stream is still opened.
                int maxChunkSize = AsyncRequestState.ChunkSize + 2;
                int dataLen = 0;

                while (remaindLen > 0)
                {
                    if (remaindLen > maxChunkSize)
                        dataLen = maxChunkSize;
                    else
                        dataLen = remaindLen;

                    // A new source for each chunk gives every write its own limit of timeout
                    // seconds, since CancelAfter takes milliseconds. The limit therefore does not
                    // cover the whole body.
                    CancellationTokenSource cts = new CancellationTokenSource();

                    try
                    {
                        cts.CancelAfter(this.timeout * 1000);
                        // With no caller token, only the timer can stop the write. Otherwise the
                        // two tokens are linked, so either one cancels it.
                        if (this.cancellationToken == CancellationToken.None)
                        {
                            await requestStream.WriteAsync(databuf, offset, dataLen, cts.Token);
                        }
                        else
                        {
                            CancellationTokenSource cs2 = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationToken, cts.Token);
                            await requestStream.WriteAsync(databuf, offset, dataLen, cs2.Token);
                        }
                    }
                    catch (System.Threading.Tasks.TaskCanceledException)
                    {
                        // The timer source tells the two cases apart. If it fired, the write timed
                        // out and the timeout message is thrown; otherwise the caller's token
                        // cancelled it and the cancellation message is thrown. Both surface as
                        // plain System.Exception.
                        if (cts.IsCancellationRequested)
                        {
                            throw new System.Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                        }
                        throw new System.Exception("Operation was cancelled!");
                    }

                
                    // Advancing both counters together keeps offset + remaindLen equal to
                    // databuf.Length, so the loop ends exactly when every byte has been written.
                    offset += dataLen;
                    remaindLen -= dataLen;
                }


                conversationBuffer.Append("End to post data\r\n");
                await AuthenticateAsync("End to post data\r\n");

                conversationBuffer.Append("Ready to get data\r\n");
                await AuthenticateAsync("Ready to get data\r\n");

                // The response is requested only after the whole body has been written and the two
                // stage notes have been logged.
                WebResponse response = await request.GetResponseAsync();
                conversationBuffer.Append("End to get data\r\n");
                await AuthenticateAsync("End to get data\r\n");

                // The request stream is released here, and the same variable is then reused to
                // hold the response stream.
                requestStream.Dispose();

                requestStream = response.GetResponseStream();

                byte[] buf = await ReadStreamAsync(requestStream, 0, item);

                // The bytes from ReadStreamAsync are decoded over their full length, logged, and
                // returned unchanged.
                string retMsg = Encoding.UTF8.GetString(buf, 0, buf.Length);

                conversationBuffer.Append(retMsg);
                await AuthenticateAsync(retMsg);

                return retMsg;
            }
            catch (Exception ep)
            {
                // Logs the full exception text, including its stack trace, before passing the
                // exception on to the caller.
                conversationBuffer.Append(ep.ToString());
                throw ep;
            }
        }
        // end to Send Http Request

        #endregion // Private Methods
    };

    /// <summary>
    /// Holds a since/before pair that starts at DateTimeOffset.MinValue and MaxValue. A setter
    /// raises IsChanged only when it receives a value different from the current one, and nothing
    /// in this class lowers the flag again.
    /// </summary>
    sealed class DateRangeFilter
    {
        /// <summary>
        /// Lowered only from outside this class: the MailInfosParam.ValueChanged setter writes the
        /// same value here.
        /// </summary>
        internal bool IsChanged;
        private DateTimeOffset _since = DateTimeOffset.MinValue;
        private DateTimeOffset _before = DateTimeOffset.MaxValue;

        public DateRangeFilter()
        {
        }

        public DateTimeOffset SINCE
        {
            get
            {
                return _since;
            }
            set
            {
                if (_since != value)
                {
                    _since = value;
                    IsChanged = true;
                }
            }
        }

        public DateTimeOffset BEFORE
        {
            get
            {
                return _before;
            }
            set
            {
                if (_before != value)
                {
                    _before = value;
                    IsChanged = true;
                }
            }
        }
    }

    /// <summary>
    /// Listing options with a change flag. Each setter marks the object changed only when the new
    /// value differs, so assigning the current value again leaves ValueChanged as it was.
    /// </summary>
    sealed class MailInfosParam
    {
        bool _bValueChanged = false;
        private MailInfoOptions _iGetInfoBy = MailInfoOptions.All;
        private string _strSeqRange = "1:*";
        private string _strUidRange = "1:*";
        private string _strSubjectContains = "";
        private string _strSenderContains = "";
        private DateRangeFilter _oDatePopFilter = new DateRangeFilter();
        public MailInfosParam()
        {
        }

        /// <summary>
        /// Restores every default and then marks the options changed, even when nothing differed.
        /// It replaces the date filter with a new instance, so a DateRangeFilter taken earlier from
        /// DateRange no longer affects this object.
        /// </summary>
        public void Reset()
        {
            _iGetInfoBy = MailInfoOptions.All;
            _strSeqRange = "1:*";
            _strUidRange = "1:*";
            _strSubjectContains = "";
            _strSenderContains = "";
            _oDatePopFilter = new DateRangeFilter();
            _bValueChanged = true;
        }
        /// <summary>
        /// True when this object's flag or the date filter's flag is set. Setting it writes both,
        /// so assigning false clears the whole change state in one step.
        /// </summary>
        public bool ValueChanged
        {
            get
            {
                if(_oDatePopFilter.IsChanged)
                    return true;

                return _bValueChanged;
            }
            set
            {
                _bValueChanged = value;
                _oDatePopFilter.IsChanged = value;
            }
        }

        public MailInfoOptions GetMailInfosOptions
        {
            get
            {
                return this._iGetInfoBy;
            }
            set
            {
                if (this._iGetInfoBy != value)
                {
                    this._iGetInfoBy = value;
                    _bValueChanged = true;
                }
            }
        }

        public DateRangeFilter DateRange
        {
            get
            {
                return _oDatePopFilter;
            }
        }
        public string SeqRange
        {
            get
            {
                return this._strSeqRange;
            }
            set
            {
                // Ordinal case-insensitive comparison treats values that match apart from letter
                // case as equal, so neither the field nor the flag changes for them.
                if (String.Compare(this._strSeqRange, value, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    this._strSeqRange = value;
                    _bValueChanged = true;
                }
            }
        }
        public string UIDRange
        {
            get
            {
                return this._strUidRange;
            }
            set
            {
                if (String.Compare(this._strUidRange, value, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    this._strUidRange = value;
                    _bValueChanged = true;
                }
            }
        }
        public string SubjectContains
        {
            get
            {
                return this._strSubjectContains;
            }
            set
            {
                // Changing "Report" to "report" stores nothing and raises no flag, and the old
                // spelling remains.
                if (String.Compare(this._strSubjectContains, value, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    this._strSubjectContains = value;
                    _bValueChanged = true;
                }
            }
        }

        public string SenderContains
        {
            get
            {
                return this._strSenderContains;
            }
            set
            {
                if (String.Compare(this._strSenderContains, value, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    this._strSenderContains = value;
                    _bValueChanged = true;
                }
            }
        }
    }


    /// <summary>
    /// Record for one message. Its public properties are plain wrappers over internal fields, which
    /// code in the same assembly may also set directly.
    /// </summary>
    sealed class MailInfo
    {
        internal int ItemIndex;
        internal int ItemSize;
        internal bool IsRead;
        internal bool IsDeleted;
        internal bool IsPostItem;
        internal bool IsPublicFolder;
        /// <summary>
        /// Stays null until assigned. PR_ENTRYID returns and stores this same array without copying
        /// it.
        /// </summary>
        internal byte[] EntryId;
        internal string UniqueId = "";
        /// <summary>
        /// Defaults to "()", an empty parenthesized list. Publicly it can only be read, through
        /// IMAP4MailFlags, so only code in the assembly can change it.
        /// </summary>
        internal string ImapFlags = "()";
        internal string ChangeKeyText = "";
        internal string EnvelopeText = "";

        public MailInfo()
        {
        }

        public string ChangeKey
        {
            get
            {
                return ChangeKeyText;
            }
            set
            {
                ChangeKeyText = value;
            }
        }

        public Boolean Read
        {
            get
            {
                return IsRead;
            }
            set
            {
                IsRead = value;
            }
        }

        public Boolean PostItem
        {
            get
            {
                return IsPostItem;
            }
            set
            {
                IsPostItem = value;
            }
        }

        public Boolean EWSPublicFolder
        {
            get
            {
                return IsPublicFolder;
            }
            set
            {
                IsPublicFolder = value;
            }
        }

        public bool Deleted
        {
            get
            {
                return IsDeleted;
            }
            set
            {
                IsDeleted = value;
            }
        }

        public string UIDL
        {
            get
            {
                return UniqueId;
            }
            set
            {
                UniqueId = value;
            }
        }

        public int Index
        {
            get
            {
                return ItemIndex;
            }
            set
            {
                ItemIndex = value;
            }
        }
        public int Size
        {
            get
            {
                return ItemSize;
            }
            set
            {
                ItemSize = value;
            }
        }
        public string IMAP4MailFlags
        {
            get
            {
                return ImapFlags;
            }
        }

        public string Envelope
        {
            get
            {
                return EnvelopeText;
            }
            set
            {
                EnvelopeText = value;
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
    };

    /// <summary>
    /// Connection settings for a mail server and an optional SOCKS proxy. Most string setters turn
    /// null into an empty string, so those properties never return null after assignment.
    /// EWSImpersonatedUser stores its value as given.
    /// </summary>
    sealed class ClientSettings
    {
        private SendOptions _authType;
        private Protocol _protocol;

        private string _strServer = "";
        /// <summary>
        /// Starts at 110, but both constructors overwrite it based on the protocol.
        /// </summary>
        private int _iPort = 110;
        private string _strUser = "";
        private string _strPassword = "";
        private string _strImpersonatedEWSUser = "";
        private string _strExchAlias = "";

        // whether using SSL connection
        private bool _bSSLConnection;
        private SslType _sslType;
        private string _strSocksProxyServer = "";
        /// <summary>
        /// The proxy defaults to port 1080 with Socks5; the proxy server name stays empty until one
        /// is assigned.
        /// </summary>
        private int _iSocksProxyPort = 1080;
        private string _strSocksProxyUser = "";
        private string _strSocksProxyPassword = "";
        private ProxyType _proxyProtocol = ProxyType.Socks5;
        /// <summary>
        /// Without an SSL flag the port is 110 for POP3 and 143 for any other protocol. SSL stays
        /// false and AuthType keeps the enum's default value.
        /// </summary>
        public ClientSettings(String strServer, String strUser, String strPassword, Protocol protocol)
        {
            _strServer = strServer;
            _strUser = strUser;
            _strPassword = strPassword;
            _protocol = protocol;
            if (_protocol == Protocol.POP3)
                _iPort = 110;
            else
                _iPort = 143;

        }

        public ClientSettings(String strServer, String strUser, String strPassword, Boolean bSSLConnection, SendOptions authType, Protocol protocol)
        {
            _strServer = strServer;
            _strUser = strUser;
            _strPassword = strPassword;
            _bSSLConnection = bSSLConnection;
            _authType = authType;
            _protocol = protocol;
            // The port follows protocol and SSL together. POP3 gets 995 with SSL or 110 without;
            // every other protocol gets 993 or 143.
            if (_protocol == Protocol.POP3)
            {
                if (_bSSLConnection)
                    _iPort = 995;
                else
                    _iPort = 110;
            }
            else
            {
                if (_bSSLConnection)
                    _iPort = 993;
                else
                    _iPort = 143;
            }
        }

        public String SocksProxyServer
        {
            get
            {
                return _strSocksProxyServer;
            }
            set
            {
                _strSocksProxyServer = (value==null)?"":value;
            }
        }

        public String SocksProxyUser
        {
            get
            {
                return _strSocksProxyUser;
            }
            set
            {
                _strSocksProxyUser = (value==null)?"":value;
            }
        }

        public String SocksProxyPassword
        {
            get
            {
                return _strSocksProxyPassword;
            }
            set
            {
                _strSocksProxyPassword = (value == null) ? "" : value;
            }
        }

        public SslType SSLType
        {
            get
            {
                return _sslType;
            }
            set
            {
                _sslType = value;
            }
        }

        public ProxyType ProxyProtocol
        {
            get
            {
                return _proxyProtocol;
            }
            set
            {
                _proxyProtocol = value;
            }
        }

        public int SocksProxyPort
        {
            get
            {
                return _iSocksProxyPort;
            }
            set
            {
                _iSocksProxyPort = value;
            }
        }

        public String Server
        {
            get
            {
                return _strServer;
            }
            set
            {
                _strServer = (value==null)?"":value;
            }
        }

        public String User
        {
            get
            {
                return _strUser;
            }
            set
            {
                _strUser = (value == null) ? "" : value;
            }
        }

        public String Alias
        {
            get
            {
                return _strExchAlias;
            }
            set
            {
                _strExchAlias = (value == null) ? "" : value;
            }
        }

        public string EWSImpersonatedUser
        {
            get
            {
                return _strImpersonatedEWSUser;
            }
            set
            {
                _strImpersonatedEWSUser = value;
            }
        }

        public String Password
        {
            get
            {
                return _strPassword;
            }
            set
            {
                _strPassword = (value == null) ? "" : value;
            }
        }

        public int Port
        {
            get
            {
                return _iPort;
            }
            set
            {
                // A port of 0 becomes 110 whatever the protocol, so an IMAP setting given 0 reads
                // back as 110.
                _iPort = (value == 0) ? 110 : value;
            }
        }

        public Boolean SSLConnection
        {
            get
            {
                return _bSSLConnection;
            }
            set
            {
                _bSSLConnection = value;
            }
        }

        public SendOptions AuthType
        {
            get
            {
                return _authType;
            }
            set
            {
                _authType = value;
            }
        }

        public Protocol Protocol
        {
            get
            {
                return _protocol;
            }
            set
            {
                _protocol = value;
            }
        }

        /// <summary>
        /// Builds the copy through the four-argument constructor, then assigns Port so this
        /// object's port replaces the default the constructor chose. The other values listed below
        /// go through the setters, which apply their usual null handling.
        /// </summary>
        public ClientSettings Copy()
        {
            ClientSettings newServer = new ClientSettings(Server, User, Password, Protocol);
            newServer.Port = Port;
            newServer.SSLConnection = SSLConnection;
            newServer.AuthType = AuthType;

            newServer.SocksProxyServer = SocksProxyServer;
            newServer.SocksProxyPort = SocksProxyPort;
            newServer.SocksProxyUser = SocksProxyUser;
            newServer.SocksProxyPassword = SocksProxyPassword;
            newServer.ProxyProtocol = ProxyProtocol;
            newServer.SSLType = SSLType;
            newServer.Alias = Alias;

            return newServer;
        }

        /// <summary>
        /// Produces one "Name: value" line per setting, each ending in CRLF. Passwords appear as
        /// ****** when set and as empty text otherwise, so the password itself is never written
        /// out.
        /// </summary>
        public string ToConversationString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(String.Format("Server: {0}\r\n", Server));
            sb.Append(String.Format("Port: {0}\r\n", Port));
            sb.Append(String.Format("AuthType: {0}\r\n", AuthType));

            sb.Append(String.Format("User: {0}\r\n", User));
            sb.Append(String.Format("Password: {0}\r\n", String.IsNullOrEmpty(Password) ? "" : "******"));
            sb.Append(String.Format("Alias: {0}\r\n", Alias));
            sb.Append(String.Format("SSLConnection: {0}\r\n", SSLConnection));


            sb.Append(String.Format("SSLType: {0}\r\n", SSLType));
            sb.Append(String.Format("Protocol: {0}\r\n", Protocol));


            sb.Append(String.Format("SocksProxyServer: {0}\r\n", SocksProxyServer));
            sb.Append(String.Format("SocksProxyPort: {0}\r\n", SocksProxyPort));
            sb.Append(String.Format("SocksProxyUser: {0}\r\n", SocksProxyUser));
            sb.Append(String.Format("SocksProxyPassword: {0}\r\n", String.IsNullOrEmpty(SocksProxyPassword) ? "" : "******"));
            sb.Append(String.Format("ProxyProtocol: {0}\r\n", ProxyProtocol));

            return sb.ToString();
        }
    };
    #endregion // WinRT Runtimeclasses
}
