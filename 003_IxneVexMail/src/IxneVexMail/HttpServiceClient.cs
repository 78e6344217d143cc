/*
 * Wraps HttpWebRequest so that a MailClient can talk to a MailServer over HTTP, with cookies,
 * proxy and credentials applied to each request. Callers first build a request with CreateRequest,
 * CreateXmlPostRequest or LoginOwaForms, optionally write a body with SendCommand or SendData,
 * then read the reply with one of the Read methods. All waits go through WaitForCompletion, which
 * polls the async result and enforces the client timeout. Traffic and progress are reported to
 * mailClient as it flows, and the last HTTP status is kept in StatusCode. The request field is
 * shared state, so a body write and a read both act on the request most recently created.
 */
using System;


using System.IO;

using System.IO.Compression;
using System.Net;
using System.Net.Security;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
namespace IxneVexMail
{
	internal class HttpServiceClient
	{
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
		/// StatusCode starts as OK until a response or protocol error replaces it.
		/// </summary>
		public HttpServiceClient(MailClient client, MailServer server)
		{
			this.statusCode = HttpStatusCode.OK;
			this.mailClient = client;
			this.mailServer = server;
			this.timeout = this.mailClient.Timeout;
			this.mailClient.zlasxvtq.zubfxmtk(server.ToConversationString());
			// ServicePointManager.SecurityProtocol is static, so this setting applies to every
			// HTTP connection in the process, not only this client.
			this.ConfigureSecurityProtocol();
		}


		public void CreateRequest(string url)
		{
			this.mailClient.zlasxvtq.zubfxmth(string.Format("Requesting {0} ...", url));
			this.request = (WebRequest.Create(url) as HttpWebRequest);
			this.ApplyCookies();
			// Timeout is in seconds and HttpWebRequest expects milliseconds, so 30 becomes 30000.
			this.request.Timeout = this.mailClient.Timeout * 1000;
			this.request.ReadWriteTimeout = this.mailClient.Timeout * 1000;
			this.ApplyProxy();
			this.ApplyCredentials();
		}

		public void CreateXmlPostRequest(string url)
		{
			this.mailClient.zlasxvtq.zubfxmth(string.Format("Requesting {0} ...", url));
			this.request = (WebRequest.Create(url) as HttpWebRequest);
			this.request.Timeout = this.mailClient.Timeout * 1000;
			this.request.ReadWriteTimeout = this.mailClient.Timeout * 1000;
			this.request.Method = "POST";
			this.request.ContentType = "text/xml";
			this.ApplyCookies();
			this.ApplyProxy();
			this.ApplyCredentials();
		}

		public void EndRequest()
		{
		}

		/// <summary>
		/// The CRLF-terminated copy is only passed to mailClient.zcxciicg; the bytes written to the
		/// request body are the command exactly as given.
		/// </summary>
		public void SendCommand(string command)
		{
			string line = command.EndsWith("\r\n") ? command : string.Format("{0}\r\n", command);
			this.mailClient.zcxciicg(Encoding.UTF8.GetBytes(line));
			this.WriteRequestBody(Encoding.UTF8.GetBytes(command), false);
		}

		public void SendData(byte[] data)
		{
			this.WriteRequestBody(data, true);
		}

		public void SendData(string data)
		{
			this.WriteRequestBody(Encoding.UTF8.GetBytes(data), true);
		}

		public void ClearCookies()
		{
			this.cookies = null;
		}

		/// <summary>
		/// Reads in command mode, so no progress is reported and the whole reply body is logged; a
		/// WebException is first passed to HandleWebException, which may turn it into a
		/// MailServerException.
		/// </summary>
		public string ReadResponse()
		{
			byte[] data = this.GetResponseData(false, null, false);
			string text = Encoding.UTF8.GetString(data, 0, data.Length);
			if (!string.IsNullOrEmpty(text))
			{
				string line = text.EndsWith("\r\n") ? text : string.Format("{0}\r\n", text);
				this.mailClient.zcxciich(Encoding.UTF8.GetBytes(line));
			}
			return text;
		}

		/// <summary>
		/// Same as ReadResponse, but a WebException is rethrown unchanged, leaving the caller to
		/// inspect it and StatusCode.
		/// </summary>
		public string ReadResponseWithoutServerError()
		{
			byte[] data = this.GetResponseData(false, null, true);
			string text = Encoding.UTF8.GetString(data, 0, data.Length);
			if (!string.IsNullOrEmpty(text))
			{
				string line = text.EndsWith("\r\n") ? text : string.Format("{0}\r\n", text);
				this.mailClient.zcxciich(Encoding.UTF8.GetBytes(line));
			}
			return text;
		}

		/// <summary>
		/// Data-stream mode reports progress against info.Size and logs only the byte count, not
		/// the content.
		/// </summary>
		public string ReadMailText(MailInfo info)
		{
			byte[] data = this.GetResponseData(true, info, false);
			return Encoding.UTF8.GetString(data, 0, data.Length);
		}

		public byte[] ReadMailData(MailInfo info)
		{
			return this.GetResponseData(true, info, false);
		}

		public void Reset()
		{
			this.request = null;
			this.cookies = null;
		}

		/// <summary>
		/// Polls every 100 ms and calls mailClient.zcxciici on each poll. The deadline runs from
		/// the start of this wait, so with Timeout 30 a stalled read throws after about 30 seconds,
		/// and each chunk gets its own 30 seconds.
		/// </summary>
		private void WaitForCompletion(IAsyncResult asyncResult)
		{
			DateTime now = DateTime.Now;
			while (!asyncResult.AsyncWaitHandle.WaitOne(100, false))
			{
				if (now.AddSeconds((double)this.mailClient.Timeout) < DateTime.Now)
				{
					throw new WebException("No response was received during the time-out period for a request.", WebExceptionStatus.Timeout);
				}
				this.mailClient.zcxciici();
			}
		}

		private void WriteRequestBody(byte[] data, bool isDataStream)
		{
			// ContentLength must be set before the request stream is obtained.
			this.request.ContentLength = (long)data.Length;
			IAsyncResult asyncResult = this.request.BeginGetRequestStream(null, null);
			this.WaitForCompletion(asyncResult);
			using (Stream stream = this.request.EndGetRequestStream(asyncResult))
			{
				this.WriteStream(data, stream, isDataStream);
			}
		}

		private byte[] GetResponseData(bool isDataStream, MailInfo info, bool skipServerError)
		{
			IAsyncResult asyncResult = this.request.BeginGetResponse(null, null);
			this.WaitForCompletion(asyncResult);
			byte[] result;
			try
			{
				using (HttpWebResponse httpWebResponse = (HttpWebResponse)this.request.EndGetResponse(asyncResult))
				{
					this.StatusCode = httpWebResponse.StatusCode;
					using (Stream responseStream = httpWebResponse.GetResponseStream())
					{
						result = this.ReadStream(responseStream, isDataStream, info);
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
				if (!skipServerError)
				{
					// HandleWebException either throws its own MailServerException or returns, in
					// which case the original WebException is rethrown here.
					this.HandleWebException(ref ex);
				}
				throw;
			}
			return result;
		}

		private byte[] ReadStream(Stream stream, bool isDataStream, MailInfo info)
		{
			MemoryStream memoryStream = new MemoryStream();
			int received = 0;
			int expected = 0;
			if (isDataStream && info != null)
			{
				// The expected total pads the mail size by 1300 bytes; for Size 5000 progress is
				// reported against 6300.
				expected = info.Size + 1300;
				this.mailClient.zcxciice(info, received, expected);
			}
			for (;;)
			{
				byte[] buffer = new byte[8193];
				// Reads at most 8192 bytes per call; a read of zero bytes marks the end of the
				// stream.
				IAsyncResult asyncResult = stream.BeginRead(buffer, 0, 8192, null, null);
				this.WaitForCompletion(asyncResult);
				int bytesRead = stream.EndRead(asyncResult);
				if (bytesRead <= 0)
				{
					break;
				}
				memoryStream.Write(buffer, 0, bytesRead);
				received += bytesRead;
				if (isDataStream && info != null)
				{
					this.mailClient.zcxciice(info, received, expected);
				}
			}
			// If fewer bytes arrived than expected, a final report with received as the total lets
			// progress reach completion; for 5200 of 6300 it reports 5200/5200. Overshooting the
			// estimate is left as is.
			if (isDataStream && info != null && received < expected)
			{
				this.mailClient.zcxciice(info, received, received);
			}
			if (!isDataStream)
			{
				this.mailClient.zlasxvtq.zubfxmtn(memoryStream.ToArray());
			}
			else
			{
				this.mailClient.zlasxvtq.zubfxmto(string.Format("[Data Stream Received {0}]\r\n", received));
			}
			return memoryStream.ToArray();
		}

		/// <summary>
		/// Writes in chunks of at most MaxWriteChunkSize bytes; 20000 bytes go out as 8191, 8191
		/// and 3618, with a progress report before the first chunk and after each one.
		/// </summary>
		private void WriteStream(byte[] data, Stream stream, bool isDataStream)
		{
			int offset = 0;
			int remaining = data.Length;
			int total = remaining;
			int chunkSize = HttpServiceClient.MaxWriteChunkSize;
			int sent = 0;
			if (isDataStream)
			{
				this.mailClient.zcxciicf(sent, total);
			}
			while (remaining > 0)
			{
				int count = (remaining > chunkSize) ? chunkSize : remaining;
				IAsyncResult asyncResult = stream.BeginWrite(data, offset, count, null, null);
				this.WaitForCompletion(asyncResult);
				stream.EndWrite(asyncResult);
				sent += count;
				if (isDataStream)
				{
					this.mailClient.zcxciicf(sent, total);
				}
				offset += count;
				remaining -= count;
			}
			if (!isDataStream)
			{
				this.mailClient.zlasxvtq.zubfxmtl(data);
				return;
			}
			this.mailClient.zlasxvtq.zubfxmtm(string.Format("[Data Stream Sent {0}]\r\n", data.Length));
		}

		private void ConfigureSecurityProtocol()
		{
			// Adds the two numeric protocol constants to Tls; they are cast values rather than
			// named enum members.
			ServicePointManager.SecurityProtocol = (SecurityProtocolType.Tls | HttpServiceClient.Tls11Protocol | HttpServiceClient.Tls12Protocol);
		}

		/// <summary>
		/// Same as CreateRequest without the log line; used by the OWA login.
		/// </summary>
		private void CreateRequestWithCookies(string url)
		{
			this.request = (WebRequest.Create(url) as HttpWebRequest);
			this.ApplyCookies();
			this.request.Timeout = this.mailClient.Timeout * 1000;
			this.request.ReadWriteTimeout = this.mailClient.Timeout * 1000;
			this.ApplyProxy();
			this.ApplyCredentials();
		}

		private void ApplyProxy()
		{
			// A proxy is set only for the Http proxy protocol with a non-empty host. Credentials
			// are attached only when both user and password are non-empty; otherwise the proxy
			// keeps its default credential settings.
			if (this.mailServer.ProxyProtocol != SocksProxyProtocol.Http || this.mailServer.SocksProxyServer.Length <= 0)
			{
				return;
			}
			WebProxy webProxy = new WebProxy(this.mailServer.SocksProxyServer, this.mailServer.SocksProxyPort);
			if (this.mailServer.SocksProxyUser.Length > 0 && this.mailServer.SocksProxyPassword.Length > 0)
			{
				webProxy.UseDefaultCredentials = false;
				webProxy.Credentials = new NetworkCredential(this.mailServer.SocksProxyUser, this.mailServer.SocksProxyPassword);
			}
			this.request.Proxy = webProxy;
		}

		private void ApplyCredentials()
		{
			ServerAuthType serverAuthType = this.mailServer.AuthType;
			// Graph API requests always use a bearer token, whatever AuthType says, and the token
			// is taken from the Password field.
			if (this.mailServer.Protocol == ServerProtocol.MsGraphApi)
			{
				serverAuthType = ServerAuthType.AuthXOAUTH2;
			}
			if (serverAuthType == ServerAuthType.AuthXOAUTH2)
			{
				this.request.Headers.Add("Authorization", string.Format("Bearer {0}", this.mailServer.Password));
				this.request.PreAuthenticate = true;
			}
			else
			{
				string user = this.mailServer.User;
				string domain = "";
				int index = user.IndexOf("\\");
				if (index != -1)
				{
					domain = user.Substring(0, index);
					user = user.Substring(index + 1);
				}
				this.request.Credentials = ((domain.Length == 0) ? new NetworkCredential(user, this.mailServer.Password) : new NetworkCredential(user, this.mailServer.Password, domain));
			}
			if (this.mailServer.Protocol == ServerProtocol.ExchangeEWS)
			{
				// The anchor mailbox header is added only when zkrrfshv returns a non-empty
				// string.
				string anchorMailbox = this.mailServer.zkrrfshv();
				if (anchorMailbox.Length > 0)
				{
					this.request.Headers.Add("X-AnchorMailbox", anchorMailbox);
				}
			}
		}

		private void HandleWebException(ref WebException exception)
		{
			this.mailClient.zlasxvtq.zubfxmti(exception.Message);
			// Only protocol errors carry an HTTP response. For these the status and body are
			// logged, and a MailServerException is thrown whose code is the numeric status text,
			// such as "401". Other statuses, or a null response stream, return to the caller.
			if (exception.Status == WebExceptionStatus.ProtocolError)
			{
				HttpWebResponse httpWebResponse = (HttpWebResponse)exception.Response;
				this.StatusCode = httpWebResponse.StatusCode;
				using (Stream responseStream = httpWebResponse.GetResponseStream())
				{
					if (responseStream != null)
					{
						string text = new StreamReader(responseStream, Encoding.UTF8).ReadToEnd();
						responseStream.Close();
						if (!string.IsNullOrEmpty(text))
						{
							this.mailClient.zlasxvtq.zubfxmtk(text);
						}
						if (text == null)
						{
							text = "";
						}
						throw new MailServerException(string.Format("{0}", (int)httpWebResponse.StatusCode), string.Format("{0} {1}", exception.Message, text));
					}
				}
			}
		}

		public void LoginOwaForms(string url)
		{
			// Saved cookies are dropped first, so the login request carries none from an earlier
			// session.
			this.cookies = null;
			string loginUrl = url.Substring(0, url.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";
			this.CreateRequestWithCookies(loginUrl);
			this.request.Method = "POST";
			// A fresh container lets the response cookies be captured in httpWebResponse.Cookies.
			this.request.CookieContainer = new CookieContainer();
			this.request.ContentType = "application/x-www-form-urlencoded";
			byte[] body = Encoding.UTF8.GetBytes(string.Format("destination={0}&username={1}&password={2}", Uri.EscapeDataString(url ?? ""), Uri.EscapeDataString(this.mailServer.User ?? ""), Uri.EscapeDataString(this.mailServer.Password ?? "")));
			this.request.ContentLength = (long)body.Length;
			IAsyncResult requestResult = this.request.BeginGetRequestStream(null, null);
			this.WaitForCompletion(requestResult);
			using (Stream stream = this.request.EndGetRequestStream(requestResult))
			{
				this.WriteStream(body, stream, true);
			}
			IAsyncResult responseResult = this.request.BeginGetResponse(null, null);
			this.WaitForCompletion(responseResult);
			using (HttpWebResponse httpWebResponse = (HttpWebResponse)this.request.EndGetResponse(responseResult))
			{
				this.StatusCode = httpWebResponse.StatusCode;
				// A login is treated as failed unless the response sets at least two cookies.
				if (httpWebResponse.Cookies.Count < 2)
				{
					throw new Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");
				}
				// The saved cookies are attached to requests built by CreateRequest,
				// CreateXmlPostRequest and CreateRequestWithCookies.
				this.cookies = httpWebResponse.Cookies;
			}
		}

		private void ApplyCookies()
		{
			if (this.cookies != null)
			{
				// Each request gets its own container filled from the saved collection, so cookies
				// set by one response are not carried into later requests.
				this.request.CookieContainer = new CookieContainer();
				foreach (Cookie cookie in this.cookies)
				{
					this.request.CookieContainer.Add(cookie);
				}
			}
		}

		private const SecurityProtocolType Tls11Protocol = (SecurityProtocolType)768;

		private const SecurityProtocolType Tls12Protocol = (SecurityProtocolType)3072;

		private MailClient mailClient;

		private MailServer mailServer;

		private int timeout;

		private HttpWebRequest request;

		/// <summary>
		/// Upper bound for each write passed to BeginWrite in WriteStream.
		/// </summary>
		private const int MaxWriteChunkSize = 8191;

		private CookieCollection cookies;

		/// <summary>
		/// The HTTP status code.
		/// </summary>
		private HttpStatusCode statusCode;
	}
}
