/*
 * Sends HTTP requests with network credentials and any cookies held in rc, writes the request body
 * in chunks that each have a timeout, and reads the whole response into a byte array. Login posts
 * a form-encoded user name and password to the server's authentication path. If at least two
 * cookies come back, it stores them in rc, so RequestBytes calls made afterwards carry them. Each
 * chunk write and each read gets its own timeout of ph seconds, optionally linked with the token
 * in rd, and a cancellation becomes one of two exception messages. Any failure is appended to pm
 * and rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxneVexMail
{
	internal sealed partial class MailClient2 : IMailClient
	{
		/// <summary>
		/// Builds one request, writes the body, then returns the full response body and, if a
		/// dictionary is given, copies the response headers into it.
		/// </summary>
		public async Task<byte[]> RequestBytes(string url, string user, string password, string method, string contentType, byte[] body, MailInfo info, List<HeaderPair> requestHeaders, IDictionary<string, string> responseHeaders)
		{
			try
			{
				HttpWebRequest webRequest = WebRequest.Create(url) as HttpWebRequest;
				string baseUrl = url.Substring(0, url.IndexOf("/", 8));
				if (rc != null)
				{
					webRequest.CookieContainer = new CookieContainer();
					foreach (Cookie cookie in rc)
						webRequest.CookieContainer.Add(new Uri(baseUrl), cookie);
				}

				string username = user;
				string userPassword = password;
				string domain = "";
				// A "CORP\alice" user is split into domain "CORP" and user name "alice". Without a
				// backslash, no domain is passed.
				int slash = username.IndexOf("\\");
				if (slash != -1)
				{
					domain = username.Substring(0, slash);
					username = username.Substring(slash + 1);
				}
				if (domain.Length == 0)
				{
					webRequest.Credentials = new NetworkCredential(username, userPassword);
				}
				else
				{
					webRequest.Credentials = new NetworkCredential(username, userPassword, domain);
				}

				webRequest.Method = method;

				// A content type is set only when there is a body to describe.
				if (contentType.Length > 0 && body != null)
					webRequest.ContentType = contentType;

				if (requestHeaders != null)
				{
					int headerCount = requestHeaders.Count;
					for (int i = 0; i < headerCount; i++)
					{
						HeaderPair header = requestHeaders[i];
						webRequest.Headers[header.HeaderKey] = header.HeaderValue;
					}
				}

				this.pm.Append("Ready to PUT data\r\n");
				await sp("Ready to PUT data\r\n");

				Stream stream = body != null ? await webRequest.GetRequestStreamAsync() : null;
				int offset = 0;
				// A null body (a GET) opens no request stream and writes nothing, as GET may send no
				// body.
				int remaining = (body != null ? body.Length : 0) - offset;
				// 8194-byte chunks: a 20000-byte body is written as 8194, 8194 and 3612 bytes.
				int chunkSize = 8 * 1024 + 2;
				int count = 0;

				// Reads the handler into a local once, so the null check and the call use the same
				// value.
				EventHandler<SendStatus> statusHandler = this.pd;
				if (statusHandler != null)
					statusHandler(this, new SendStatus() { Status = "Authorized" });

				CancellationTokenSource timeoutSource;
				while (remaining > 0)
				{
					if (remaining > chunkSize)
						count = chunkSize;
					else
						count = remaining;

					timeoutSource = new CancellationTokenSource();
					try
					{
						// CancelAfter takes milliseconds, so ph counts seconds, and the clock
						// restarts for each chunk.
						timeoutSource.CancelAfter(this.ph * 1000);

						if (this.rd == CancellationToken.None)
						{
							await stream.WriteAsync(body, offset, count, timeoutSource.Token);
						}
						else
						{
							// Links the caller's token with the timeout, so either of them stops
							// the write.
							CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(this.rd, timeoutSource.Token);
							await stream.WriteAsync(body, offset, count, linkedSource.Token);
						}
					}
					catch (TaskCanceledException)
					{
						// If the timeout source fired, the timeout message is thrown. Otherwise
						// the cancellation came from rd.
						if (timeoutSource.IsCancellationRequested)
							throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
						else
							throw new Exception("Operation was cancelled!");
					}

					offset += count;
					remaining -= count;
					timeoutSource = null;
				}

				this.pm.Append("End to PUT data\r\n");
				await sp("End to PUT data\r\n");

				WebResponse response = await webRequest.GetResponseAsync();

				// The request stream is closed only after the response arrives. For a bodyless
				// request it was never opened.
				if (stream != null) stream.Dispose();
				stream = response.GetResponseStream();

				// Passing 0 lets ReadAllBytes choose its default starting buffer.
				byte[] result = await ReadAllBytes(stream, 0, info);
				if (responseHeaders != null)
				{
					string[] keys = response.Headers.AllKeys;
					for (int i = 0; i < keys.Length; i++)
						responseHeaders.Add(keys[i], response.Headers[keys[i]]);
				}
				return result;
			}
			catch (System.Exception ex)
			{
				this.pm.Append(ex.ToString());
				throw ex;
			}
		}

		/// <summary>
		/// Reads until the stream returns zero bytes, growing one buffer as needed, then copies
		/// exactly totalRead bytes out.
		/// </summary>
		private async Task<byte[]> ReadAllBytes(Stream source, int bufferSize, MailInfo info)
		{
			int readSize = 8 * 1024;
			if (bufferSize <= 0)
				bufferSize = readSize * 2;

			// With the default, bufferSize is 16384 and capacity is 24576.
			int capacity = bufferSize + readSize;
			byte[] buffer = new byte[capacity + 1];

			int bytesRead = 0;

			int totalRead = 0;
			CancellationTokenSource timeoutSource;
			while (true)
			{
				timeoutSource = new CancellationTokenSource();
				try
				{
					timeoutSource.CancelAfter(this.ph * 1000);

					if (this.rd == CancellationToken.None)
					{
						// The growth check below keeps at least readSize bytes of room after
						// totalRead, so this read never overruns the buffer.
						bytesRead = await source.ReadAsync(buffer, totalRead, readSize, timeoutSource.Token);
					}
					else
					{
						CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(this.rd, timeoutSource.Token);
						bytesRead = await source.ReadAsync(buffer, totalRead, readSize, linkedSource.Token);
					}
				}
				catch (TaskCanceledException)
				{
					if (timeoutSource.IsCancellationRequested)
						throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
					else
						throw new Exception("Operation was cancelled!");
				}

				if (bytesRead <= 0)
					break;

				totalRead += bytesRead;

				EventHandler<TransferProgress> progressHandler = this.pe;
				if (this.pe != null)
				{
					if (info != null)
					{
						int total = info.Size;
						// Progress is raised only while totalRead is below info.Size, so no event
						// reports the final byte count.
						if (totalRead < total)
						{
							progressHandler(this, new TransferProgress() { DataTransfer = totalRead, Total = total, Info = info });
						}
					}
				}

				// Grows once fewer than readSize bytes remain: under 1 MiB it doubles plus 8192
				// (24576 to 57344), otherwise it adds 1 MiB plus 8192.
				if (capacity <= readSize + totalRead)
				{
					if (capacity < 1024 * 1024)
						capacity = capacity * 2 + readSize;
					else
						capacity = capacity + 1024 * 1024 + readSize;

					byte[] larger = new byte[capacity];
					Buffer.BlockCopy(buffer, 0, larger, 0, totalRead);
					buffer = larger;
				}
				timeoutSource = null;
			}

			// Trims to the bytes actually read, so an empty stream yields an empty array.
			byte[] data = new byte[totalRead];
			Buffer.BlockCopy(buffer, 0, data, 0, totalRead);
			return data;
		}

		/// <summary>
		/// Returns what vx gives for these arguments, with false and null as its last two.
		/// </summary>
		public async Task<string> PostData(string url, string user, string password, byte[] data)
		{
			return await vx(url, user, password, data, false, null);
		}

		/// <summary>
		/// Posts form-based credentials and keeps the returned cookies in rc for later RequestBytes
		/// calls.
		/// </summary>
		public async Task Login(ServerConfig settings)
		{
			try
			{
				string serverUrl = vp(settings);
				// Both URLs keep only the scheme and host of the configured URL, then append a
				// fixed path.
				string authUrl = serverUrl.Substring(0, serverUrl.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";

				string alias = this.qb.Alias;
				if (alias.Length == 0)
					alias = this.qb.User;

				// A "DOMAIN\name" alias keeps only the name, and qb.User stands in when Alias is
				// empty.
				int slash = alias.IndexOf("\\");
				if (slash != -1)
					alias = alias.Substring(slash + 1);
				string destination = serverUrl.Substring(0, serverUrl.IndexOf("/", 8)) + "/exchange/" + alias;
				HttpWebRequest webRequest = WebRequest.Create(authUrl) as HttpWebRequest;

				string user = settings.User;
				string password = settings.Password;

				webRequest.Method = "POST";
				webRequest.CookieContainer = new CookieContainer();
				webRequest.ContentType = "application/x-www-form-urlencoded";
				// Each value is escaped for the form body, and a null user or password is sent as
				// empty.
				byte[] body = Encoding.UTF8.GetBytes(String.Format("destination={0}&username={1}&password={2}", new object[] { Uri.EscapeDataString(destination), Uri.EscapeDataString(user ?? ""), Uri.EscapeDataString(password ?? "") }));
				this.pm.Append("Try Form-Based Authentication\r\n");
				await sp("Try Form-Based Authentication\r\n");

				Stream stream = await webRequest.GetRequestStreamAsync();
				await stream.WriteAsync(body, 0, body.Length);

				WebResponse response = await webRequest.GetResponseAsync();
				stream.Dispose();
				HttpWebResponse httpResponse = (HttpWebResponse)response;
				// Fewer than two returned cookies counts as a failed login, and rc is left
				// unchanged.
				if (httpResponse.Cookies.Count < 2)
				{
					throw new Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");
				}

				this.rc = httpResponse.Cookies;
			}
			catch (System.Exception ex)
			{
				string log = ex.ToString();
				log += "\r\n";
				this.pm.Append(log);
				throw ex;
			}
		}
	}
}
