/*
 * Manages one HttpWebRequest at a time for the mail client. Callers open a GET or POST request to
 * a URL, optionally write a body, then read the whole response body back as bytes or UTF-8 text.
 * Each Open call or login replaces the current request and applies stored cookies, the client
 * timeout, an HTTP proxy from the server settings, and either a bearer token or user credentials.
 * Synchronous methods poll begin/end operations in 100 ms steps, while the Async counterparts race
 * each operation against Task.Delay. HTTP protocol errors become MailServerException, except on
 * the silent reads.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using IxneVexMail;

internal class HttpTransport
{
    private MailClient client;

    private MailServer server;

    /// <summary>
    /// Seconds, copied from client.Timeout once when the transport is built.
    /// </summary>
    private int timeout;

    /// <summary>
    /// Starts as OK, so reading StatusCode before any response returns OK. It is overwritten by
    /// every successful response and by protocol-error responses handled in HandleWebException.
    /// </summary>
    private HttpStatusCode statusCode = HttpStatusCode.OK;

    /// <summary>
    /// The current request. It is null until OpenGet, OpenPost or a login creates one, and null
    /// again after Close; every send and read method uses it directly, so one of those must be
    /// called first.
    /// </summary>
    private HttpWebRequest request;

    /// <summary>
    /// Writes are split into chunks of at most this many bytes. For example, a 20000-byte body goes
    /// out as 8191, 8191 and 3618 bytes.
    /// </summary>
    private const int BlockSize = 8191;

    /// <summary>
    /// Set only by a successful forms login and copied onto each later request by ApplyCookies;
    /// cleared by ClearCookies, Close and the start of each login.
    /// </summary>
    private CookieCollection cookies;

    /// <summary>
    /// Null before the first Open call and after Close.
    /// </summary>
    public HttpWebRequest Request
    {
        get
        {
            return this.request;
        }
    }

    public HttpStatusCode StatusCode
    {
        get
        {
            return this.statusCode;
        }
        private set
        {
            this.statusCode = value;
        }
    }

    /// <summary>
    /// Passes server.ToConversationString() to client.zecnelxo.znwdtwht and then sets the
    /// process-wide TLS protocol list, so building any transport affects every
    /// ServicePointManager-based connection in the process.
    /// </summary>
    public HttpTransport(MailClient client, MailServer server)
    {
        this.client = client;
        this.server = server;
        this.timeout = this.client.Timeout;
        this.client.zecnelxo.znwdtwht(server.ToConversationString());
        this.InitializeSecurity();
    }

    /// <summary>
    /// Only prepares the request; nothing goes over the network until a Send or Read call. Method
    /// stays at the default GET, and client.Timeout is in seconds, so 30 becomes 30000 ms for both
    /// the connect and read/write timeouts.
    /// </summary>
    public void OpenGet(string url)
    {
        this.client.zecnelxo.znwdtwhq(string.Format("Requesting {0} ...", url));
        this.request = (WebRequest.Create(url) as HttpWebRequest);
        this.ApplyCookies();
        this.request.Timeout = this.client.Timeout * 1000;
        this.request.ReadWriteTimeout = this.client.Timeout * 1000;
        this.ApplyProxy();
        this.ApplyCredentials();
    }

    /// <summary>
    /// Prepares a text/xml POST whose body must then be written with SendCommand or SendData before
    /// a Read call fetches the response.
    /// </summary>
    public void OpenPost(string url)
    {
        this.client.zecnelxo.znwdtwhq(string.Format("Requesting {0} ...", url));
        this.request = (WebRequest.Create(url) as HttpWebRequest);
        this.request.Timeout = this.client.Timeout * 1000;
        this.request.ReadWriteTimeout = this.client.Timeout * 1000;
        this.request.Method = "POST";
        this.request.ContentType = "text/xml";
        this.ApplyCookies();
        this.ApplyProxy();
        this.ApplyCredentials();
    }

    public void Connect()
    {
    }

    /// <summary>
    /// The bytes given to client.zytyldub get a trailing CRLF when it is missing, but the request
    /// body is the command exactly as passed. For example, "&lt;a/&gt;" gives zytyldub
    /// "&lt;a/&gt;\r\n" while the body is 4 bytes. The write runs without progress callbacks.
    /// </summary>
    public void SendCommand(string command)
    {
        string data = (!command.EndsWith("\r\n")) ? string.Format("{0}\r\n", command) : command;
        this.client.zytyldub(Encoding.UTF8.GetBytes(data));
        this.WriteRequest(Encoding.UTF8.GetBytes(command), false);
    }

    /// <summary>
    /// Writes the body with progress callbacks through client.zytyldua and a "[Data Stream Sent N]"
    /// summary instead of the raw bytes.
    /// </summary>
    public void SendData(byte[] data)
    {
        this.WriteRequest(data, true);
    }

    /// <summary>
    /// Same as the byte overload after UTF-8 encoding the string.
    /// </summary>
    public void SendData(string data)
    {
        this.WriteRequest(Encoding.UTF8.GetBytes(data), true);
    }

    /// <summary>
    /// Only later requests lose the cookies; a request already created keeps its container.
    /// </summary>
    public void ClearCookies()
    {
        this.cookies = null;
    }

    /// <summary>
    /// Decodes the whole body as UTF-8 and passes it to client.zytylduc, with CRLF appended if
    /// missing; the returned string has no added CRLF. An empty body returns "" and skips zytylduc.
    /// A protocol error may surface as MailServerException through HandleWebException.
    /// </summary>
    public string ReadResponse()
    {
        byte[] array = this.GetResponseData(false, null, false);
        string @string = Encoding.UTF8.GetString(array, 0, array.Length);
        if (!string.IsNullOrEmpty(@string))
        {
            string text = (!@string.EndsWith("\r\n")) ? string.Format("{0}\r\n", @string) : @string;
            this.client.zytylduc(Encoding.UTF8.GetBytes(text));
        }
        return @string;
    }

    /// <summary>
    /// Differs from ReadResponse only in skipping HandleWebException, so a WebException is rethrown
    /// as is and StatusCode is not updated from an error response.
    /// </summary>
    public string ReadResponseSilently()
    {
        byte[] array = this.GetResponseData(false, null, true);
        string @string = Encoding.UTF8.GetString(array, 0, array.Length);
        if (!string.IsNullOrEmpty(@string))
        {
            string text = (!@string.EndsWith("\r\n")) ? string.Format("{0}\r\n", @string) : @string;
            this.client.zytylduc(Encoding.UTF8.GetBytes(text));
        }
        return @string;
    }

    /// <summary>
    /// Reads with progress reported against info, and decodes the body as UTF-8 without the CRLF
    /// handling or the zytylduc call of ReadResponse.
    /// </summary>
    public string ReadMailText(MailInfo info)
    {
        byte[] bytes = this.GetResponseData(true, info, false);
        return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
    }

    public byte[] ReadMailData(MailInfo info)
    {
        return this.GetResponseData(true, info, false);
    }

    /// <summary>
    /// Drops the request reference without aborting it and forgets the cookies; a new Open call is
    /// needed before further use.
    /// </summary>
    public void Close()
    {
        this.request = null;
        this.cookies = null;
    }

    /// <summary>
    /// Polls the wait handle every 100 ms, calling client.zytyldud on each idle tick. Once more
    /// than client.Timeout seconds have passed since the call began, it throws a WebException with
    /// Timeout status. With a 30-second timeout that is about 300 ticks, and the current
    /// client.Timeout is read on each tick.
    /// </summary>
    private void WaitForCompletion(IAsyncResult result)
    {
        DateTime dt = DateTime.Now;
        while (!result.AsyncWaitHandle.WaitOne(100, false))
        {
            if (dt.AddSeconds((double)this.client.Timeout) < DateTime.Now)
            {
                throw new WebException("No response was received during the time-out period for a request.", WebExceptionStatus.Timeout);
            }
            this.client.zytyldud();
        }
    }

    /// <summary>
    /// ContentLength must be set before the request stream is obtained. Disposing the stream after
    /// writing completes the body.
    /// </summary>
    private void WriteRequest(byte[] data, bool showProgress)
    {
        this.request.ContentLength = (long)data.Length;
        IAsyncResult ar = this.request.BeginGetRequestStream(null, null);
        this.WaitForCompletion(ar);
        using (Stream requestStream = this.request.EndGetRequestStream(ar))
        {
            this.WriteStream(data, requestStream, showProgress);
        }
    }

    /// <summary>
    /// The wait for the response runs before the try, so a timeout there escapes as a plain
    /// WebException without HandleWebException. Inside the try, the response and its stream are
    /// disposed even when reading fails.
    /// </summary>
    private byte[] GetResponseData(bool showProgress, MailInfo info, bool skipErrorDetails)
    {
        IAsyncResult ar = this.request.BeginGetResponse(null, null);
        this.WaitForCompletion(ar);
        byte[] result;
        try
        {
            HttpWebResponse httpWebResponse = (HttpWebResponse)this.request.EndGetResponse(ar);
            try
            {
                this.StatusCode = httpWebResponse.StatusCode;
                Stream responseStream = httpWebResponse.GetResponseStream();
                try
                {
                    result = this.ReadStream(responseStream, showProgress, info);
                }
                finally
                {
                    if (responseStream != null)
                    {
                        responseStream.Dispose();
                    }
                }
            }
            finally
            {
                if (httpWebResponse != null)
                {
                    httpWebResponse.Dispose();
                }
            }
        }
        catch (ClientTerminatedException)
        {
            if (this.request != null)
            {
                this.request.Abort();
            }
            throw;
        }
        catch (WebException ex)
        {
            if (!skipErrorDetails)
            {
                this.HandleWebException(ref ex);
            }
            throw;
        }
        return result;
    }

    /// <summary>
    /// Reads chunks of up to 8192 bytes into a fresh 8193-byte buffer each time until a read
    /// returns 0. With progress, expected is info.Size + 1300, so Size 50000 gives 51300. If the
    /// stream ends at 50500, a final callback of (50500, 50500) is made. Without progress the raw
    /// bytes go to znwdtwhw; with progress only the "[Data Stream Received N]" summary goes to
    /// znwdtwhx.
    /// </summary>
    private byte[] ReadStream(Stream stream, bool showProgress, MailInfo info)
    {
        MemoryStream memoryStream = new MemoryStream();
        int read = 0;
        int total = 0;
        int expected = 0;
        if (showProgress && info != null)
        {
            expected = info.Size + 1300;
            this.client.zytyldtz(info, total, expected);
        }
        do
        {
            byte[] buffer = new byte[8193];
            IAsyncResult ar = stream.BeginRead(buffer, 0, 8192, null, null);
            this.WaitForCompletion(ar);
            read = stream.EndRead(ar);
            if (read > 0)
            {
                memoryStream.Write(buffer, 0, read);
                total += read;
                if (showProgress && info != null)
                {
                    this.client.zytyldtz(info, total, expected);
                }
            }
        }
        while (read > 0);
        if (showProgress && info != null && total < expected)
        {
            this.client.zytyldtz(info, total, total);
        }
        if (!showProgress)
        {
            this.client.zecnelxo.znwdtwhw(memoryStream.ToArray());
        }
        else
        {
            this.client.zecnelxo.znwdtwhx(string.Format("[Data Stream Received {0}]\r\n", total));
        }
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Each chunk waits through WaitForCompletion, so the client timeout applies per chunk.
    /// Progress is reported once before the first chunk as (0, total) and after each one. An empty
    /// array sends nothing but still reports (0, 0) when progress is on.
    /// </summary>
    private void WriteStream(byte[] data, Stream stream, bool showProgress)
    {
        int offset = 0;
        int remaining = data.Length;
        int total = remaining;
        int blockSize = BlockSize;
        int sent = 0;
        if (showProgress)
        {
            this.client.zytyldua(sent, total);
        }
        while (remaining > 0)
        {
            int count = (remaining > blockSize) ? blockSize : remaining;
            IAsyncResult ar = stream.BeginWrite(data, offset, count, null, null);
            this.WaitForCompletion(ar);
            stream.EndWrite(ar);
            sent += count;
            if (showProgress)
            {
                this.client.zytyldua(sent, total);
            }
            offset += count;
            remaining -= count;
        }
        if (!showProgress)
        {
            this.client.zecnelxo.znwdtwhu(data);
            return;
        }
        this.client.zecnelxo.znwdtwhv(string.Format("[Data Stream Sent {0}]\r\n", data.Length));
    }

    /// <summary>
    /// Overwrites the process-wide protocol setting with TLS 1.0, 1.1 and 1.2 each time a transport
    /// is constructed.
    /// </summary>
    private void InitializeSecurity()
    {
        ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12);
    }

    private void CreateRequest(string url)
    {
        this.request = (WebRequest.Create(url) as HttpWebRequest);
        // Stored cookies are applied to every new request.
        this.ApplyCookies();
        this.request.Timeout = this.client.Timeout * 1000;
        this.request.ReadWriteTimeout = this.client.Timeout * 1000;
        this.ApplyProxy();
        this.ApplyCredentials();
    }

    /// <summary>
    /// A proxy is set only when ProxyProtocol is Http and a host is given; for any other protocol
    /// value, the request keeps its default proxy. Credentials are attached only when both user and
    /// password are non-empty.
    /// </summary>
    private void ApplyProxy()
    {
        if (this.server.ProxyProtocol != SocksProxyProtocol.Http || this.server.SocksProxyServer.Length == 0)
        {
            return;
        }
        WebProxy webProxy = new WebProxy(this.server.SocksProxyServer, this.server.SocksProxyPort);
        if (this.server.SocksProxyUser.Length > 0 && this.server.SocksProxyPassword.Length > 0)
        {
            webProxy.UseDefaultCredentials = false;
            webProxy.Credentials = new NetworkCredential(this.server.SocksProxyUser, this.server.SocksProxyPassword);
        }
        this.request.Proxy = webProxy;
    }

    /// <summary>
    /// MsGraphApi always uses XOAUTH2, whose token is server.Password sent as "Bearer
    /// &lt;Password&gt;". Otherwise the user is split at the first backslash, so "CORP\\alice"
    /// gives domain "CORP" and user "alice", and a name without a backslash gets no domain. For
    /// ExchangeEWS, a non-empty server.zrpehgvh() value is also sent as X-AnchorMailbox.
    /// </summary>
    private void ApplyCredentials()
    {
        ServerAuthType authType = this.server.AuthType;
        if (this.server.Protocol == ServerProtocol.MsGraphApi)
        {
            authType = ServerAuthType.AuthXOAUTH2;
        }
        if (authType == ServerAuthType.AuthXOAUTH2)
        {
            this.request.Headers.Add("Authorization", string.Format("Bearer {0}", this.server.Password));
            this.request.PreAuthenticate = true;
        }
        else
        {
            string domain = "";
            string user = this.server.User;
            int index = user.IndexOf("\\");
            if (index != -1)
            {
                domain = user.Substring(0, index);
                user = user.Substring(index + 1);
            }
            this.request.Credentials = (domain.Length == 0)
                ? new NetworkCredential(user, this.server.Password)
                : new NetworkCredential(user, this.server.Password, domain);
        }
        if (this.server.Protocol == ServerProtocol.ExchangeEWS)
        {
            string anchorMailbox = this.server.zrpehgvh();
            if (anchorMailbox.Length > 0)
            {
                this.request.Headers.Add("X-AnchorMailbox", anchorMailbox);
            }
        }
    }

    /// <summary>
    /// Always passes the message to znwdtwhr. For ProtocolError it reads the response body, passes
    /// a non-empty body to znwdtwht, and throws MailServerException with the numeric status as
    /// code. For example, 401 gives "401" and "&lt;message&gt; &lt;body&gt;". Other statuses, or a
    /// null response stream, return normally so the caller rethrows.
    /// </summary>
    private void HandleWebException(ref WebException exception)
    {
        this.client.zecnelxo.znwdtwhr(exception.Message);
        if (exception.Status == WebExceptionStatus.ProtocolError)
        {
            HttpWebResponse httpWebResponse = (HttpWebResponse)exception.Response;
            this.StatusCode = httpWebResponse.StatusCode;
            Stream responseStream = httpWebResponse.GetResponseStream();
            try
            {
                if (responseStream != null)
                {
                    string text = new StreamReader(responseStream, Encoding.UTF8).ReadToEnd();
                    responseStream.Close();
                    if (!string.IsNullOrEmpty(text))
                    {
                        this.client.zecnelxo.znwdtwht(text);
                    }
                    if (text == null)
                    {
                        text = "";
                    }
                    throw new MailServerException(string.Format("{0}", (int)httpWebResponse.StatusCode), string.Format("{0} {1}", exception.Message, text));
                }
            }
            finally
            {
                if (responseStream != null)
                {
                    responseStream.Dispose();
                }
            }
        }
    }

    /// <summary>
    /// Null becomes an empty string; otherwise the value is percent-encoded, so "a&amp;b c" becomes
    /// "a%26b%20c".
    /// </summary>
    private static string EncodeFormValue(string value)
    {
        return (value == null) ? "" : Uri.EscapeDataString(value);
    }

    /// <summary>
    /// The login URL keeps everything before the first "/" found from index 8 on, which is the
    /// scheme and host for absolute URLs, then appends the login path. A URL with no such slash
    /// makes Substring throw ArgumentOutOfRangeException. Cookies are cleared first so
    /// CreateRequest attaches none.
    /// </summary>
    public void LoginFormsAuthentication(string url)
    {
        this.cookies = null;
        string loginUrl = url.Substring(0, url.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";
        this.CreateRequest(loginUrl);
        this.request.Method = "POST";
        // A fresh container is required for the response cookies to be collected into
        // httpWebResponse.Cookies.
        this.request.CookieContainer = new CookieContainer();
        this.request.ContentType = "application/x-www-form-urlencoded";
        // Posts the original URL as destination together with the server's user and password, each
        // form-encoded.
        byte[] bytes = Encoding.UTF8.GetBytes(string.Format("destination={0}&username={1}&password={2}", EncodeFormValue(url), EncodeFormValue(this.server.User), EncodeFormValue(this.server.Password)));
        this.request.ContentLength = (long)bytes.Length;
        IAsyncResult ar = this.request.BeginGetRequestStream(null, null);
        this.WaitForCompletion(ar);
        using (Stream stream = this.request.EndGetRequestStream(ar))
        {
            this.WriteStream(bytes, stream, false);
        }
        ar = this.request.BeginGetResponse(null, null);
        this.WaitForCompletion(ar);
        using (HttpWebResponse httpWebResponse = (HttpWebResponse)this.request.EndGetResponse(ar))
        {
            this.StatusCode = httpWebResponse.StatusCode;
            // Fewer than two cookies counts as a failed login; on success they are kept for every
            // later request.
            if (httpWebResponse.Cookies.Count < 2)
            {
                throw new Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");
            }
            this.cookies = httpWebResponse.Cookies;
        }
    }

    /// <summary>
    /// Builds a new container per request and copies each stored cookie into it; with no stored
    /// cookies the request's CookieContainer is left untouched.
    /// </summary>
    private void ApplyCookies()
    {
        if (this.cookies != null)
        {
            this.request.CookieContainer = new CookieContainer();
            foreach (Cookie cookie in this.cookies)
            {
                this.request.CookieContainer.Add(cookie);
            }
        }
    }

    /// <summary>
    /// Same logging and body rules as SendCommand, writing through the async path.
    /// </summary>
    public async Task SendCommandAsync(string command)
    {
        string data = (!command.EndsWith("\r\n")) ? string.Format("{0}\r\n", command) : command;
        this.client.zytyldub(Encoding.UTF8.GetBytes(data));
        await this.WriteRequestAsync(Encoding.UTF8.GetBytes(command), false);
    }

    /// <summary>
    /// Async form of SendData, with the same progress callbacks.
    /// </summary>
    public async Task SendDataAsync(byte[] data)
    {
        await this.WriteRequestAsync(data, true);
    }

    public async Task SendDataAsync(string data)
    {
        await this.WriteRequestAsync(Encoding.UTF8.GetBytes(data), true);
    }

    /// <summary>
    /// Async form of ReadResponse, with the same CRLF handling and zytylduc call.
    /// </summary>
    public async Task<string> ReadResponseAsync()
    {
        byte[] array = await this.GetResponseDataAsync(false, null, false);
        string @string = Encoding.UTF8.GetString(array, 0, array.Length);
        if (!string.IsNullOrEmpty(@string))
        {
            string text = (!@string.EndsWith("\r\n")) ? string.Format("{0}\r\n", @string) : @string;
            this.client.zytylduc(Encoding.UTF8.GetBytes(text));
        }
        return @string;
    }

    /// <summary>
    /// Async form of ReadResponseSilently; WebExceptions bypass HandleWebException.
    /// </summary>
    public async Task<string> ReadResponseSilentlyAsync()
    {
        byte[] array = await this.GetResponseDataAsync(false, null, true);
        string @string = Encoding.UTF8.GetString(array, 0, array.Length);
        if (!string.IsNullOrEmpty(@string))
        {
            string text = (!@string.EndsWith("\r\n")) ? string.Format("{0}\r\n", @string) : @string;
            this.client.zytylduc(Encoding.UTF8.GetBytes(text));
        }
        return @string;
    }

    /// <summary>
    /// Async form of ReadMailText.
    /// </summary>
    public async Task<string> ReadMailTextAsync(MailInfo info)
    {
        byte[] bytes = await this.GetResponseDataAsync(true, info, false);
        return Encoding.UTF8.GetString(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Async form of ReadMailData, returning the raw body bytes.
    /// </summary>
    public async Task<byte[]> ReadMailDataAsync(MailInfo info)
    {
        return await this.GetResponseDataAsync(true, info, false);
    }

    /// <summary>
    /// Getting the request stream is bounded by the captured timeout; the writes themselves are
    /// not.
    /// </summary>
    private async Task WriteRequestAsync(byte[] data, bool showProgress)
    {
        this.request.ContentLength = (long)data.Length;
        using (Stream requestStream = await this.GetRequestStreamAsync())
        {
            await this.WriteStreamAsync(data, requestStream, showProgress);
        }
    }

    /// <summary>
    /// Chunking and progress match WriteStream, but each chunk is awaited directly with no timeout
    /// check.
    /// </summary>
    private async Task WriteStreamAsync(byte[] data, Stream stream, bool showProgress)
    {
        int offset = 0;
        int remaining = data.Length;
        int total = remaining;
        int blockSize = BlockSize;
        int sent = 0;
        if (showProgress)
        {
            this.client.zytyldua(sent, total);
        }
        while (remaining > 0)
        {
            int count = (remaining > blockSize) ? blockSize : remaining;
            await stream.WriteAsync(data, offset, count);
            sent += count;
            if (showProgress)
            {
                this.client.zytyldua(sent, total);
            }
            offset += count;
            remaining -= count;
        }
        if (!showProgress)
        {
            this.client.zecnelxo.znwdtwhu(data);
        }
        else
        {
            this.client.zecnelxo.znwdtwhv(string.Format("[Data Stream Sent {0}]\r\n", data.Length));
        }
    }

    /// <summary>
    /// Unlike the synchronous path, a timeout while waiting for the response is thrown inside the
    /// try, so it reaches HandleWebException. Its Timeout status means only the message goes to
    /// znwdtwhr before the rethrow.
    /// </summary>
    private async Task<byte[]> GetResponseDataAsync(bool showProgress, MailInfo info, bool skipErrorDetails)
    {
        try
        {
            using (HttpWebResponse httpWebResponse = await this.GetResponseAsync())
            {
                this.StatusCode = httpWebResponse.StatusCode;
                using (Stream responseStream = httpWebResponse.GetResponseStream())
                {
                    return await this.ReadStreamAsync(responseStream, showProgress, info);
                }
            }
        }
        catch (ClientTerminatedException)
        {
            if (this.request != null)
            {
                this.request.Abort();
            }
            throw;
        }
        catch (WebException ex)
        {
            if (!skipErrorDetails)
            {
                this.HandleWebException(ref ex);
            }
            throw;
        }
    }

    /// <summary>
    /// The continuation returns true only when the delay finishes first; with a 30-second timeout
    /// the delay is 30000 ms. A faulted stream task rethrows its inner exception, not the
    /// AggregateException.
    /// </summary>
    private async Task<Stream> GetRequestStreamAsync()
    {
        // The async paths race the operation against Task.Delay, using the timeout captured in the
        // constructor rather than the current client.Timeout. Only a timed-out response request is
        // aborted; other losing operations are not cancelled.
        Task delay = Task.Delay(this.timeout * 1000);
        Task<Stream> streamTask = this.request.GetRequestStreamAsync();
        bool timedOut = await Task.Factory.ContinueWhenAny(new Task[] { streamTask, delay }, task => task == delay);
        if (timedOut)
        {
            throw new WebException("No response was received during the time-out period for a request stream.", WebExceptionStatus.Timeout);
        }
        if (streamTask.Exception != null)
        {
            throw streamTask.Exception.InnerException;
        }
        return streamTask.Result;
    }

    /// <summary>
    /// On timeout it attaches a continuation that disposes a response arriving later, then aborts
    /// the request before throwing.
    /// </summary>
    private async Task<HttpWebResponse> GetResponseAsync()
    {
        Task delay = Task.Delay(this.timeout * 1000);
        Task<WebResponse> responseTask = this.request.GetResponseAsync();
        bool timedOut = await Task.Factory.ContinueWhenAny(new Task[] { responseTask, delay }, task => task == delay);
        if (timedOut)
        {
            responseTask.ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
            this.request.Abort();
            throw new WebException("No response was received during the time-out period for a requested response.", WebExceptionStatus.Timeout);
        }
        if (responseTask.Exception != null)
        {
            throw responseTask.Exception.InnerException;
        }
        return (HttpWebResponse)responseTask.Result;
    }

    /// <summary>
    /// Reads up to count bytes into the start of buffer, racing the read against the captured
    /// timeout.
    /// </summary>
    private async Task<int> ReadBlockAsync(Stream stream, byte[] buffer, int offset, int count)
    {
        Task delay = Task.Delay(this.timeout * 1000);
        Task<int> readTask = stream.ReadAsync(buffer, 0, count);
        bool timedOut = await Task.Factory.ContinueWhenAny(new Task[] { readTask, delay }, task => task == delay);
        if (timedOut)
        {
            throw new WebException("No response was received during the time-out period for a response stream.", WebExceptionStatus.Timeout);
        }
        if (readTask.Exception != null)
        {
            throw readTask.Exception.InnerException;
        }
        return readTask.Result;
    }

    /// <summary>
    /// Same chunking, progress and logging as ReadStream, with each read bounded by ReadBlockAsync.
    /// </summary>
    private async Task<byte[]> ReadStreamAsync(Stream stream, bool showProgress, MailInfo info)
    {
        MemoryStream memoryStream = new MemoryStream();
        int read = 0;
        int total = 0;
        int expected = 0;
        if (showProgress && info != null)
        {
            expected = info.Size + 1300;
            this.client.zytyldtz(info, total, expected);
        }
        do
        {
            byte[] buffer = new byte[8193];
            read = await this.ReadBlockAsync(stream, buffer, 0, 8192);
            if (read > 0)
            {
                await memoryStream.WriteAsync(buffer, 0, read);
                total += read;
                if (showProgress && info != null)
                {
                    this.client.zytyldtz(info, total, expected);
                }
            }
        }
        while (read > 0);
        if (showProgress && info != null && total < expected)
        {
            this.client.zytyldtz(info, total, total);
        }
        if (!showProgress)
        {
            this.client.zecnelxo.znwdtwhw(memoryStream.ToArray());
        }
        else
        {
            this.client.zecnelxo.znwdtwhx(string.Format("[Data Stream Received {0}]\r\n", total));
        }
        return memoryStream.ToArray();
    }

    /// <summary>
    /// Follows the same URL, form and cookie rules as LoginFormsAuthentication. Getting the stream
    /// and the response is bounded by the captured timeout; the body write is not.
    /// </summary>
    public async Task LoginFormsAuthenticationAsync(string url)
    {
        this.cookies = null;
        string loginUrl = url.Substring(0, url.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";
        this.CreateRequest(loginUrl);
        this.request.Method = "POST";
        this.request.CookieContainer = new CookieContainer();
        this.request.ContentType = "application/x-www-form-urlencoded";
        byte[] bytes = Encoding.UTF8.GetBytes(string.Format("destination={0}&username={1}&password={2}", EncodeFormValue(url), EncodeFormValue(this.server.User), EncodeFormValue(this.server.Password)));
        this.request.ContentLength = (long)bytes.Length;
        using (Stream stream = await this.GetRequestStreamAsync())
        {
            await this.WriteStreamAsync(bytes, stream, false);
        }
        using (HttpWebResponse httpWebResponse = await this.GetResponseAsync())
        {
            this.StatusCode = httpWebResponse.StatusCode;
            if (httpWebResponse.Cookies.Count < 2)
            {
                throw new Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");
            }
            this.cookies = httpWebResponse.Cookies;
        }
    }
}
