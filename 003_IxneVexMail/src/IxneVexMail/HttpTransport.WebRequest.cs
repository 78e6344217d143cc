using System;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
namespace IxneVexMail {
    /// <summary>
    /// Wraps one HttpWebRequest at a time for a MailClient. Each OpenGet/OpenPost/CreateRequest
    /// call replaces the previous request, so a send must be followed by its receive before the
    /// next request is built. Cookies from a form login live here and go with the requests built
    /// through OpenGet and CreateRequest.
    /// </summary>
    class HttpTransport {

        private MailClient client;
        private MailServer server;
        private int timeout;
        private HttpWebRequest request;
        private HttpStatusCode statusCode = HttpStatusCode.OK;
        /// <summary>
        /// Requests are written in slices of at most 8191 bytes. Replies are read 8192 bytes at a
        /// time (MaxChunkSize + 1).
        /// </summary>
        private const int MaxChunkSize = 8191;
        private CookieCollection cookies;

        public HttpWebRequest Request {
            get {
                return request;
            }
        }

        public HttpStatusCode StatusCode {
            get { return statusCode; }
            private set { statusCode = value; }
        }

        /// <summary>
        /// Timeout is copied once here and drives the async waits below. The sync paths read
        /// client.Timeout afresh on every call.
        /// </summary>
        public HttpTransport(MailClient mailClient, MailServer mailServer) {
            client = mailClient;
            server = mailServer;
            timeout = client.Timeout;
            client.Logger.WriteSection(mailServer.ToConversationString());
            InitSecurity();
        }

        /// <summary>
        /// Builds a request with the default method (GET), no body type and the forms-login cookies. Proxy and
        /// credentials are applied after the time-outs are set.
        /// </summary>
        public void OpenGet(String url) {
            this.client.Logger.WriteVerbose(String.Format("Requesting {0} ...", url));
            request = System.Net.WebRequest.Create(url) as HttpWebRequest;
            // client.Timeout is in seconds and HttpWebRequest wants milliseconds, so 30 becomes
            // 30000.
            request.Timeout = this.client.Timeout * 1000;
            request.ReadWriteTimeout = this.client.Timeout * 1000;

            // The session cookies of a forms login go with every request built here.
            ApplyCookies();
            ApplyProxy();
            ApplyCredentials();
        }

        /// <summary>
        /// Same as OpenGet but a POST with a text/xml body, ready for SendRequest.
        /// </summary>
        public void OpenPost(String url) {
            this.client.Logger.WriteVerbose(String.Format("Requesting {0} ...", url));
            request = System.Net.WebRequest.Create(url) as HttpWebRequest;

            request.Method = "POST";
            request.ContentType = "text/xml";
            request.Timeout = this.client.Timeout * 1000;
            request.ReadWriteTimeout = this.client.Timeout * 1000;

            ApplyProxy();
            ApplyCredentials();
        }

        public void Connect() {

        }

        /// <summary>
        /// The CRLF is added only to the copy passed to LogClientBytes. The body sent to the server is
        /// the command exactly as given.
        /// </summary>
        public void SendCommand(String command) {
            String line = (command.EndsWith("\r\n") ? command : String.Format("{0}\r\n", command));

            client.LogClientBytes(Encoding.UTF8.GetBytes(line));

            SendRequest(Encoding.UTF8.GetBytes(command), false);
        }

        public void SendData(byte[] data) {
            SendRequest(data, true);
        }

        public void SendData(String data) {
            SendRequest(Encoding.UTF8.GetBytes(data), true);
        }
        public void ClearCookies() {
            cookies = null;
        }

        /// <summary>
        /// Throws on HTTP errors through HandleWebException. ReadResponseWithoutServerError is the variant that rethrows
        /// the raw WebException instead.
        /// </summary>
        public string ReadResponse() {
            byte[] data = ReceiveResponse(false, null, false);
            String text = Encoding.UTF8.GetString(data, 0, data.Length);

            if (!String.IsNullOrEmpty(text)) {
                String line = (text.EndsWith("\r\n") ? text : String.Format("{0}\r\n", text));
                client.LogServerBytes(Encoding.UTF8.GetBytes(line));
            }

            return text;
        }

        public string ReadResponseWithoutServerError() {
            byte[] data = ReceiveResponse(false, null, true);
            String text = Encoding.UTF8.GetString(data, 0, data.Length);

            if (!String.IsNullOrEmpty(text)) {
                String line = (text.EndsWith("\r\n") ? text : String.Format("{0}\r\n", text));
                client.LogServerBytes(Encoding.UTF8.GetBytes(line));
            }

            return text;
        }

        /// <summary>
        /// Data replies raise download progress against info and are logged only as a byte count,
        /// not as content.
        /// </summary>
        public string ReadMailText(MailInfo info) {
            byte[] data = ReceiveResponse(true, info, false);
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }

        public byte[] ReadMailData(MailInfo info) {
            return ReceiveResponse(true, info, false);
        }

        public void Close() {
            // Release reference for GC collection
            request = null;
            cookies = null;
        }

        /// <summary>
        /// Polls every 100 ms so CheckTerminated runs between waits. The limit is counted from the first
        /// call, not from the last progress, so a 30-second Timeout ends the wait after about 30 s
        /// in total.
        /// </summary>
        private void WaitForCompletion(IAsyncResult result) {
            DateTime start = DateTime.Now;

            while (!result.AsyncWaitHandle.WaitOne(100, false)) {
                if (start.AddSeconds(client.Timeout) < DateTime.Now) {
                    throw new WebException("No response was received during the time-out period for a request.", WebExceptionStatus.Timeout);
                }
                client.CheckTerminated();
            }
        }

        private void SendRequest(byte[] data, Boolean isData) {
            // ContentLength has to be set before the request stream is opened, because the body
            // length is fixed from then on.
            request.ContentLength = data.Length;

            IAsyncResult result = request.BeginGetRequestStream(null, null);
            WaitForCompletion(result);

            using (Stream stream = request.EndGetRequestStream(result)) {
                WriteRequestStream(data, stream, isData);
            }
        }

        /// <summary>
        /// ignoreError true skips HandleWebException, so protocol errors reach the caller as the
        /// original WebException rather than MailServerException.
        /// </summary>
        private byte[] ReceiveResponse(Boolean isData, MailInfo info, Boolean ignoreError) {
            try {
                IAsyncResult result = request.BeginGetResponse(null, null);
                WaitForCompletion(result);

                using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result)) {
                    StatusCode = response.StatusCode;

                    using (Stream stream = response.GetResponseStream()) {
                        return ReadResponseStream(stream, isData, info);
                    }
                }
            }
            catch (ClientTerminatedException) {
                // Aborting releases the pending connection before the termination propagates.
                if (request != null)
                    request.Abort();
                throw;
            }
            catch (WebException ex) {
                // HandleWebException throws MailServerException only for protocol errors with a
                // readable body. Every other WebException falls through to the rethrow.
                if (ex.Status == WebExceptionStatus.Timeout && request != null)
                    request.Abort();
                if (!ignoreError)
                    HandleWebException(ref ex);
                throw;
            }
        }

        private byte[] ReadResponseStream(Stream stream, Boolean isData, MailInfo info) {
            Int32 read = -1;
            Int32 received = 0;
            Int32 total = 0;
            IAsyncResult result;

            using (MemoryStream buffer = new MemoryStream()) {
                if (isData) {

                    if (info != null) {
                        // The estimate pads the message size by 1300 bytes, so a 5000-byte message
                        // reports a total of 6300.
                        total = info.Size + 1300;
                        // raise MailClientDownloadProgress Event
                        client.RaiseReceivingDataStream(info, received, total);
                    }
                }

                do {
                    // The buffer is two bytes larger than the read request, so a read can never
                    // overrun it.
                    byte[] chunk = new byte[MaxChunkSize + 2];

                    result = stream.BeginRead(chunk, 0, MaxChunkSize + 1, null, null);
                    WaitForCompletion(result);
                    read = stream.EndRead(result);

                    if (read > 0) {
                        buffer.Write(chunk, 0, read);

                        // increase download size
                        received = received + read;

                        if (isData) {

                            if (info != null) {
                                // raise MailClientDownloadProgress Event
                                client.RaiseReceivingDataStream(info, received, total);
                            }
                        }
                    }

                } while (read > 0);

                if (isData) {

                    if (info != null) {
                        // Replies shorter than the padded estimate get a final event with received
                        // as the total, so progress ends at 100%. For 5000 of 6300 bytes it
                        // reports 5000/5000.
                        if (received < total) {
                            // raise MailClientDownloadProgress Event
                            client.RaiseReceivingDataStream(info, received, received);
                        }
                    }
                }

                // Command replies are logged in full, while data replies are logged only by size
                // to keep message bodies out of the log.
                if (!isData) {
                    client.Logger.WriteServerBytes(buffer.ToArray());
                }
                else {
                    client.Logger.WriteServer(String.Format("[Data Stream Received {0}]\r\n", received));
                }

                return buffer.ToArray();
            }
        }

        private void WriteRequestStream(byte[] data, Stream stream, Boolean isData) {
            Int32 offset = 0;
            Int32 sent = 0;

            Int32 remaining = data.Length;
            Int32 total = remaining;

            if (isData) {
                client.RaiseSendingDataStream(sent, total);
            }

            while (remaining > 0) {
                // A 20000-byte body goes out as 8191, 8191 and 3618. An empty body writes nothing
                // but still logs.
                Int32 count = (remaining > MaxChunkSize ? MaxChunkSize : remaining);

                IAsyncResult result = stream.BeginWrite(data, offset, count, null, null);
                WaitForCompletion(result);
                stream.EndWrite(result);

                sent += count;

                if (isData) {
                    client.RaiseSendingDataStream(sent, total);
                }

                offset = offset + count;
                remaining = remaining - count;
            }

            if (!isData) {
                client.Logger.WriteClientBytes(data);
            }
            else {
                client.Logger.WriteClient(String.Format("[Data Stream Sent {0}]\r\n", data.Length));
            }
        }

        private void InitSecurity() {
            // ServicePointManager settings are process-wide, so this affects every HttpWebRequest
            // in the process. Each constructor call adds another validation handler.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;

            // Callback for https request validation
            System.Net.ServicePointManager.ServerCertificateValidationCallback +=
                delegate (Object sender,
                    X509Certificate certificate,
                    X509Chain chain,
                    System.Net.Security.SslPolicyErrors errors) { return errors == System.Net.Security.SslPolicyErrors.None; };
        }

        private void CreateRequest(String url) {
            request = System.Net.WebRequest.Create(url) as HttpWebRequest;

            // Cookies must be applied before the proxy and credentials. Only this builder sends
            // the cookies kept from LoginFormsAuthentication/LoginFormsAuthenticationAsync.
            ApplyCookies();

            // (connection timeout + inactivity timeout), in millisecond
            request.Timeout = this.client.Timeout * 1000;
            request.ReadWriteTimeout = this.client.Timeout * 1000;

            ApplyProxy();
            ApplyCredentials();
        }

        private void ApplyProxy() {

            // Only an HTTP proxy with a host name is applied here. Any other proxy type leaves the
            // request's default proxy in place.
            if (server.ProxyProtocol != SocksProxyProtocol.Http ||
                server.SocksProxyServer.Length == 0) {
                return;
            }

            WebProxy proxy = new WebProxy(server.SocksProxyServer, server.SocksProxyPort);

            proxy.UseDefaultCredentials = false;
            // Proxy credentials are set only when both user and password are non-empty. Otherwise
            // the proxy gets none, since default credentials are switched off.
            if (server.SocksProxyUser.Length > 0 && server.SocksProxyPassword.Length > 0) {
                proxy.Credentials = new NetworkCredential(server.SocksProxyUser, server.SocksProxyPassword);
            }

            request.Proxy = proxy;
        }

        private void ApplyCredentials() {
            // Retrieve user and domain

            String domain = "";
            String user = server.User;
            int index;

            ServerAuthType authType = server.AuthType;

            // For this protocol the password field is always sent as a bearer token, whatever
            // AuthType says.
            if (server.Protocol == ServerProtocol.MsGraphApi) {
                authType = ServerAuthType.AuthXOAUTH2;
            }

            if (authType == ServerAuthType.AuthXOAUTH2) {
                request.Headers.Add("Authorization", String.Format("Bearer {0}", server.Password));
                request.PreAuthenticate = true;
            }
            else {

                // parse Windows NT domain

                if ((index = user.IndexOf("\\")) != -1) {
                    domain = user.Substring(0, index);
                    user = user.Substring(index + 1);
                }

                request.Credentials = (domain.Length == 0 ? new NetworkCredential(user, server.Password) : new NetworkCredential(user, server.Password, domain));
            }

            if (server.Protocol == ServerProtocol.ExchangeEWS) {

                // Add the X-AnchorMailbox Header, refer to 
                // http://msdn.microsoft.com/en-us/library/office/bb408523%28v=exchg.150%29.aspx#sectionSection4

                String anchorMailbox = server.GetEwsVersion();
                // The header is added only when GetEwsVersion returns a non-empty value.
                if (anchorMailbox.Length > 0) {
                    request.Headers.Add("X-AnchorMailbox", anchorMailbox);
                }
            }
        }

        private void HandleWebException(ref WebException ex) {
            // Try to construct the exception string from server response if there is
            client.Logger.WriteException(ex.Message);

            if (ex.Status == WebExceptionStatus.ProtocolError) {
                HttpWebResponse response = (HttpWebResponse)ex.Response;

                // The status code is stored before the exception is thrown, so callers can still
                // inspect StatusCode afterwards.
                StatusCode = response.StatusCode;

                using (Stream stream = response.GetResponseStream()) {
                    if (stream != null) {
                        String text = new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                        stream.Close();
                        if (!string.IsNullOrEmpty(text)) {
                            client.Logger.WriteSection(text);
                        }

                        if (text == null) {
                            text = "";
                        }

                        // The error code is the numeric HTTP status, for example "401". The
                        // message joins the WebException text with the server's reply body.
                        throw new MailServerException(String.Format("{0}", (int)response.StatusCode), String.Format("{0} {1}", ex.Message, text));
                    }
                }
            }
        }

        /// <summary>
        /// Posts a form login and keeps the returned cookies for later requests built by
        /// CreateRequest. Earlier cookies are dropped first, so a failed login leaves none.
        /// </summary>
        public void LoginFormsAuthentication(String destination) {
            cookies = null;
            String loginUrl = destination.Substring(0, destination.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";
            byte[] body = Encoding.UTF8.GetBytes(String.Format("destination={0}&username={1}&password={2}", WebUtility.UrlEncode(destination), WebUtility.UrlEncode(server.User), WebUtility.UrlEncode(server.Password)));

            IAsyncResult result;

            CreateRequest(loginUrl);

            // A CookieContainer must be set on the request, or HttpWebRequest leaves
            // response.Cookies empty and the check below always fails.
            request.CookieContainer = new CookieContainer();
            request.Method = "POST";

            request.ContentType = "application/x-www-form-urlencoded";

            // Write the whole buffer
            request.ContentLength = body.Length;
            result = request.BeginGetRequestStream(null, null);
            WaitForCompletion(result);
            using (Stream stream = request.EndGetRequestStream(result)) {
                // The form body is written as data, so upload progress events fire for the login
                // post as well.
                WriteRequestStream(body, stream, true);
            }

            // Receive response
            result = request.BeginGetResponse(null, null);
            WaitForCompletion(result);
            using (HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(result)) {
                StatusCode = response.StatusCode;

                // 2 cookies for successfull Forms Based Authentication
                if (response.Cookies.Count < 2)
                    throw new Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");

                cookies = response.Cookies;
            }
        }

        private void ApplyCookies() {
            if (cookies != null) {
                request.CookieContainer = new CookieContainer();
                foreach (Cookie cookie in cookies)
                    request.CookieContainer.Add(cookie);
            }
        }

        public async Task SendCommandAsync(String command) {
            String line = (command.EndsWith("\r\n") ? command : String.Format("{0}\r\n", command));

            client.LogClientBytes(Encoding.UTF8.GetBytes(line));

            await SendRequestAsync(Encoding.UTF8.GetBytes(command), false);
        }

        public async Task LoginFormsAuthenticationAsync(String destination) {
            cookies = null;
            // Same login as LoginFormsAuthentication, with the same host-extraction rule and the same failure when
            // there is no path after the host.
            String loginUrl = destination.Substring(0, destination.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";
            byte[] body = Encoding.UTF8.GetBytes(String.Format("destination={0}&username={1}&password={2}", WebUtility.UrlEncode(destination), WebUtility.UrlEncode(server.User), WebUtility.UrlEncode(server.Password)));

            CreateRequest(loginUrl);

            request.CookieContainer = new CookieContainer();
            request.Method = "POST";

            request.ContentType = "application/x-www-form-urlencoded";

            // Write the whole buffer
            request.ContentLength = body.Length;
            using (Stream stream = await WaitRequestStreamAsync()) {
                await WriteRequestStreamAsync(body, stream, true);
            }

            // Receive response

            using (HttpWebResponse response = await WaitResponseAsync()) {
                StatusCode = response.StatusCode;

                // 2 cookies for successfull Forms Based Authentication
                if (response.Cookies.Count < 2)
                    throw new Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");

                cookies = response.Cookies;
            }
        }

        public async Task SendDataAsync(byte[] data) {
            await SendRequestAsync(data, true);
        }

        public async Task SendDataAsync(String data) {
            await SendRequestAsync(Encoding.UTF8.GetBytes(data), true);
        }

        public async Task<String> ReadResponseAsync() {
            byte[] data = await ReceiveResponseAsync(false, null, false);
            String text = Encoding.UTF8.GetString(data, 0, data.Length);

            if (!String.IsNullOrEmpty(text)) {
                String line = (text.EndsWith("\r\n") ? text : String.Format("{0}\r\n", text));
                client.LogServerBytes(Encoding.UTF8.GetBytes(line));
            }

            return text;
        }

        public async Task<String> ReadResponseWithoutServerErrorAsync() {
            byte[] data = await ReceiveResponseAsync(false, null, true);
            String text = Encoding.UTF8.GetString(data, 0, data.Length);

            if (!String.IsNullOrEmpty(text)) {
                String line = (text.EndsWith("\r\n") ? text : String.Format("{0}\r\n", text));
                client.LogServerBytes(Encoding.UTF8.GetBytes(line));
            }

            return text;
        }
        public async Task<String> ReadMailTextAsync(MailInfo info) {
            byte[] data = await ReceiveResponseAsync(true, info, false);
            return Encoding.UTF8.GetString(data, 0, data.Length);
        }

        public async Task<byte[]> ReadMailDataAsync(MailInfo info) {
            return await ReceiveResponseAsync(true, info, false);
        }

        private async Task SendRequestAsync(byte[] data, Boolean isData) {
            request.ContentLength = data.Length;

            using (Stream stream = await WaitRequestStreamAsync()) {
                await WriteRequestStreamAsync(data, stream, isData);
            }
        }

        private async Task WriteRequestStreamAsync(byte[] data, Stream stream, Boolean isData) {
            Int32 offset = 0;
            Int32 sent = 0;

            Int32 remaining = data.Length;
            Int32 total = remaining;

            if (isData) {
                client.RaiseSendingDataStream(sent, total);
            }

            while (remaining > 0) {
                Int32 count = (remaining > MaxChunkSize ? MaxChunkSize : remaining);

                await stream.WriteAsync(data, offset, count);

                sent += count;

                if (isData) {
                    client.RaiseSendingDataStream(sent, total);
                }

                offset = offset + count;
                remaining = remaining - count;
            }

            if (!isData) {
                client.Logger.WriteClientBytes(data);
            }
            else {
                client.Logger.WriteClient(String.Format("[Data Stream Sent {0}]\r\n", data.Length));
            }
        }



        private async Task<Byte[]> ReceiveResponseAsync(Boolean isData, MailInfo info, Boolean ignoreError) {

            try {
                using (HttpWebResponse response = await WaitResponseAsync()) {
                    StatusCode = response.StatusCode;

                    using (Stream stream = response.GetResponseStream()) {
                        return await ReadResponseStreamAsync(stream, isData, info);
                    }
                }
            }
            catch (ClientTerminatedException) {
                if (request != null)
                    request.Abort();
                throw;
            }
            catch (WebException ex) {
                if (!ignoreError)
                    HandleWebException(ref ex);

                throw;
            }
        }

        /// <summary>
        /// The delay is not cancelled, and the stream task keeps running after a time-out; only the
        /// wait stops.
        /// </summary>
        private async Task<Stream> WaitRequestStreamAsync() {
            Task delay = Task.Delay(timeout * 1000);

            Task<Stream> streamTask = request.GetRequestStreamAsync();

            // ContinueWhenAny yields true only when the delay finished first, which means the
            // operation took longer than timeout seconds.
            Task<bool> timedOut = Task.Factory.ContinueWhenAny(new[] { streamTask, delay }, (completedTask) => completedTask == delay);

            if (await timedOut) {
                throw new WebException("No response was received during the time-out period for a request stream.", WebExceptionStatus.Timeout);
            }

            if (streamTask.Exception != null) {
                // The inner exception is rethrown so callers see a WebException rather than an
                // AggregateException.
                throw streamTask.Exception.InnerException;
            }

            return streamTask.Result;
        }

        private async Task<HttpWebResponse> WaitResponseAsync() {
            Task delay = Task.Delay(timeout * 1000);

            Task<WebResponse> responseTask = request.GetResponseAsync();

            Task<bool> timedOut = Task.Factory.ContinueWhenAny(new[] { responseTask, delay }, (completedTask) => completedTask == delay);

            if (await timedOut) {
                request.Abort();
                _ = responseTask.ContinueWith(t => { if (t.Status == TaskStatus.RanToCompletion) t.Result.Dispose(); });
                throw new WebException("No response was received during the time-out period for a requested response.", WebExceptionStatus.Timeout);
            }

            if (responseTask.Exception != null) {
                throw responseTask.Exception.InnerException;
            }

            return (HttpWebResponse)responseTask.Result;
        }

        /// <summary>
        /// Each read gets its own full timeout window, so a slow but steady reply never times out
        /// as a whole.
        /// </summary>
        private async Task<int> WaitReadAsync(Stream stream, byte[] buffer, int offset, int count) {
            Task delay = Task.Delay(timeout * 1000);

            Task<int> readTask = stream.ReadAsync(buffer, offset, count);

            Task<bool> timedOut = Task.Factory.ContinueWhenAny(new[] { readTask, delay }, (completedTask) => completedTask == delay);

            if (await timedOut) {
                throw new WebException("No response was received during the time-out period for a response stream.", WebExceptionStatus.Timeout);
            }

            if (readTask.Exception != null) {
                throw readTask.Exception.InnerException;
            }

            return readTask.Result;
        }

        private async Task<Byte[]> ReadResponseStreamAsync(Stream stream, Boolean isData, MailInfo info) {
            Int32 read = -1;
            Int32 received = 0;
            Int32 total = 0;
            using (MemoryStream buffer = new MemoryStream()) {
                if (isData) {

                    if (info != null) {
                        // Same padded estimate as the sync path: a 5000-byte message gives a total
                        // of 6300.
                        total = info.Size + 1300;
                        // raise MailClientDownloadProgress Event
                        client.RaiseReceivingDataStream(info, received, total);
                    }
                }

                do {
                    byte[] chunk = new byte[MaxChunkSize + 2];

                    read = await WaitReadAsync(stream, chunk, 0, MaxChunkSize + 1);

                    if (read > 0) {
                        await buffer.WriteAsync(chunk, 0, read);

                        // increase download size
                        received = received + read;

                        if (isData) {

                            if (info != null) {
                                // raise MailClientDownloadProgress Event
                                client.RaiseReceivingDataStream(info, received, total);
                            }
                        }
                    }

                } while (read > 0);

                if (isData) {

                    if (info != null) {
                        // A final event reports received/received, so progress ends at 100% when
                        // the reply is shorter than estimated.
                        if (received < total) {
                            // raise MailClientDownloadProgress Event
                            client.RaiseReceivingDataStream(info, received, received);
                        }
                    }
                }

                if (!isData) {
                    client.Logger.WriteServerBytes(buffer.ToArray());
                }
                else {
                    client.Logger.WriteServer(String.Format("[Data Stream Received {0}]\r\n", received));
                }

                return buffer.ToArray();
            }
        }
    }
}
