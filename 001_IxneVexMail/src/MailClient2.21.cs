using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;

#pragma warning restore 1591


namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// Returns the response body as a byte array read by ReadStreamAsync. When respHeaders is
        /// given, it is filled with the response headers, so it acts as an output parameter.
        /// </summary>
        private async Task<byte[]> SendWebDavRequestAsync(string strUrl, string strUser, string strPassword, string strMethod, byte[] data = null, string strContentType = "", WebHeaderCollection respHeaders = null, MailInfo message = null, List<HeaderField> extraHeaders = null)
        {
            byte[] result;
            try
            {
                HttpWebRequest httpRequest = WebRequest.Create(strUrl) as HttpWebRequest;

                string strProtocol = strUrl.Substring(0, strUrl.IndexOf("/", 8));

                // The cookies come from DoFormLogin. Each request gets a fresh container, and
                // every cookie is scoped to the server root.
                if (cookies != null)
                {
                    httpRequest.CookieContainer = new CookieContainer();

                    foreach (System.Net.Cookie cookie in cookies)
                    {
                        httpRequest.CookieContainer.Add(new Uri(strProtocol), cookie);
                    }
                }

                {
                    string strAlias = strUser;
                    string strSubDomain = "";
                    // For "CORP\ann" the domain is "CORP" and the user is "ann". Without a
                    // backslash, the two-argument credential with no domain is used.
                    int index = strAlias.IndexOf("\\");

                    if (index != -1)
                    {
                        strSubDomain = strAlias.Substring(0, index);
                        strAlias = strAlias.Substring(index + 1);
                    }

                    if (strSubDomain.Length == 0)
                        httpRequest.Credentials = new NetworkCredential(strAlias, strPassword);
                    else
                        httpRequest.Credentials = new NetworkCredential(strAlias, strPassword, strSubDomain);
                }

                httpRequest.Method = strMethod;

                // The content type is set only when there is both a type and a body.
                if (strContentType.Length > 0 && data != null)
                {
                    httpRequest.ContentType = strContentType;
                }

                if (extraHeaders != null)
                {
                    int nAdd = extraHeaders.Count;
                    for (int i = 0; i < nAdd; i++)
                    {
                        HeaderField header = extraHeaders[i];
                        // The indexer overwrites, so for duplicate keys the later list entry wins.
                        httpRequest.Headers[header.HeaderKey] = header.HeaderValue;
                    }
                }

                conversationBuilder.Append("Ready to PUT data\r\n");
                await SetCurrentFolderAsync("Ready to PUT data\r\n");

                // The request stream is opened only for a body. With no data, length is 0 and the
                // write loop is skipped.
                Stream reqStream = data != null ? await httpRequest.GetRequestStreamAsync() : null;

                {
                    int i = 0;

                    // i is the write offset and length is the number of bytes still to send.
                    int length = (data != null ? data.Length : 0) - i;

                    // The body is sent in chunks of 8194 bytes. A 20000-byte body goes out as
                    // 8194, 8194 and 3612.
                    int write_len = 8192 + 2;

                    int cur_len = 0;

                    // Authorized is raised once before the body is written, even when there is no
                    // body.
                    EventHandler<ConnectionEventArgs> authorizedHandler = EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref authorizedTokens).InvocationList;
                    if (null != authorizedHandler)
                    {
                        authorizedHandler(this, new ConnectionEventArgs { Status = "Authorized" });
                    }

                    while (length > 0)
                    {
                        if (length > write_len)
                        {
                            cur_len = write_len;
                        }
                        else
                        {
                            cur_len = length;
                        }

                        CancellationTokenSource cts = null;

                        try
                        {
                            cts = new CancellationTokenSource();

                            // Every chunk gets a fresh timeout. When the caller set a token, it is
                            // linked with that timeout so either one cancels the write.
                            cts.CancelAfter(connectTimeout * 1000);

                            if (cancellationToken == CancellationToken.None)
                            {
                                await reqStream.WriteAsync(data, i, cur_len, cts.Token);
                            }
                            else
                            {
                                CancellationTokenSource utcs = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cts.Token);
                                await reqStream.WriteAsync(data, i, cur_len, utcs.Token);
                            }
                        }
                        catch (TaskCanceledException)
                        {
                            // If the timeout source fired, the error is a timeout. Otherwise the
                            // caller's token caused the cancellation, and a cancellation error is
                            // thrown instead.
                            if (cts.IsCancellationRequested)
                            {
                                throw new System.Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                            }
                            else
                            {
                                throw new System.Exception("Operation was cancelled!");
                            }
                        }

                        i += cur_len;
                        length -= cur_len;
                        cts = null;
                    }

                    conversationBuilder.Append("End to PUT data\r\n");
                    await SetCurrentFolderAsync("End to PUT data\r\n");
                }

                // The response is awaited only after the whole body is written. The request stream
                // is disposed after that.
                WebResponse webResponse = await httpRequest.GetResponseAsync();

                if (reqStream != null) reqStream.Dispose();

                Stream sm = webResponse.GetResponseStream();

                // Passing 0 lets ReadStreamAsync choose its default starting size. The message is
                // passed so progress events can report against its size.
                byte[] buf = await ReadStreamAsync(sm, 0, message);

                if (respHeaders != null)
                {
                    foreach (string hk in webResponse.Headers.AllKeys)
                    {
                        respHeaders.Add(hk, webResponse.Headers[hk]);
                    }
                }

                result = buf;
            }
            catch (Exception ep)
            {
                // Any failure is added to the conversation log and then rethrown to the caller.
                this.conversationBuilder.Append(ep.ToString());
                throw ep;
            }

            return result;
        }
        /// <summary>
        /// Logs in by posting the account credentials as a form to the server's owaauth.dll path.
        /// Login counts as successful only if at least two cookies come back, and those cookies are
        /// then stored for SendWebDavRequestAsync to attach.
        /// </summary>
        private async Task DoFormLogin(
            AccountSettings oServerInfo
            )
        {
            try
            {
                string strBaseUrl = BuildMailboxUrl(oServerInfo);

                string strUrlServerName = strBaseUrl.Substring(0, strBaseUrl.IndexOf("/", 8));
                string strAuthUrl = String.Format("{0}/exchweb/bin/auth/owaauth.dll", strUrlServerName);

                // The alias is taken from connectionSettings and falls back to its User when
                // empty. The credentials, by contrast, come from oServerInfo.
                string strAlias = connectionSettings.Alias;
                if (strAlias.Length == 0)
                {
                    strAlias = connectionSettings.User;
                }

                int index = strAlias.IndexOf("\\");
                if (index != -1)
                {
                    strAlias = strAlias.Substring(index + 1);
                }

                string strDestinationUrl = String.Format("{0}/exchange/{1}", strUrlServerName, strAlias);

                HttpWebRequest httpRequest = WebRequest.Create(strAuthUrl) as HttpWebRequest;

                string strUserName = oServerInfo.User;
                string strPassword = oServerInfo.Password;

                httpRequest.Method = "POST";
                // A container must be set for the response Cookies collection to be filled.
                httpRequest.CookieContainer = new CookieContainer();

                httpRequest.ContentType = "application/x-www-form-urlencoded";

                // The user name and password are URL-escaped, and null values become empty
                // strings.
                byte[] data = Encoding.UTF8.GetBytes(
                    String.Format("destination={0}&username={1}&password={2}",
                    strDestinationUrl, Uri.EscapeDataString(strUserName ?? ""), Uri.EscapeDataString(strPassword ?? ""))
                    );

                conversationBuilder.Append("Try Form-Based Authentication\r\n");
                await SetCurrentFolderAsync("Try Form-Based Authentication\r\n");

                Stream reqStream = await httpRequest.GetRequestStreamAsync();

                await reqStream.WriteAsync(data, 0, data.Length);

                WebResponse response = await httpRequest.GetResponseAsync();

                reqStream.Dispose();

                HttpWebResponse webResponse = (HttpWebResponse)response;

                // Fewer than two cookies is treated as a failed login.
                if (webResponse.Cookies.Count < 2)
                {
                    throw new System.Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");
                }

                // The stored cookies replace any cookies from a previous login.
                this.cookies = webResponse.Cookies;
            }
            catch (Exception ep)
            {
                string strError = ep.ToString();
                strError += "\r\n";
                conversationBuilder.Append(strError);
                throw ep;
            }
        }
        /// <summary>
        /// Reads the stream until a read returns 0, enlarging the buffer as it fills. It returns a
        /// copy trimmed to exactly the bytes read.
        /// </summary>
        private async Task<byte[]> ReadStreamAsync(Stream source, int initialSize, MailInfo info)
        {
            int chunkSize = 8192;
            if (initialSize <= 0)
            {
                // With the default size, initialSize is 16384 and bufferSize is 24576, and the
                // first array holds 24577 bytes.
                initialSize = chunkSize * 2;
            }

            int bufferSize = initialSize + chunkSize;
            byte[] buffer = new byte[bufferSize + 1];
            int read = 0;
            int totalRead = 0;

            while (true)
            {
                CancellationTokenSource timeoutSource = new CancellationTokenSource();

                try
                {
                    timeoutSource.CancelAfter(connectTimeout * 1000);

                    if (cancellationToken == CancellationToken.None)
                    {
                        // Each read asks for up to chunkSize bytes at offset totalRead. The growth
                        // step below keeps at least chunkSize free bytes past that offset.
                        read = await source.ReadAsync(buffer, totalRead, chunkSize, timeoutSource.Token);
                    }
                    else
                    {
                        CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
                        read = await source.ReadAsync(buffer, totalRead, chunkSize, linkedSource.Token);
                    }
                }
                catch (TaskCanceledException)
                {
                    if (timeoutSource.IsCancellationRequested)
                    {
                        throw new System.Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                    }
                    else
                    {
                        throw new System.Exception("Operation was cancelled!");
                    }
                }

                if (read <= 0)
                {
                    break;
                }

                totalRead += read;

                EventHandler<DataStreamEventArgs> receivingHandler = EventRegistrationTokenTable<EventHandler<DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref receivingDataStreamTokens).InvocationList;
                // Progress is reported only when a handler and info both exist and totalRead is
                // still below info.Size, so reaching the full size raises no event here.
                if (receivingHandler != null && info != null)
                {
                    int total = info.Size;
                    if (totalRead < total)
                    {
                        receivingHandler(this, new DataStreamEventArgs { DataTransfer = totalRead, Total = total, Info = info });
                    }
                }

                // Example: once totalRead reaches 16384, 24576 <= 8192 + 16384, so the buffer
                // grows to 57344.
                if (bufferSize <= chunkSize + totalRead)
                {
                    // Below 1048576 bytes the size roughly doubles. From there it grows by 1048576
                    // + chunkSize each time.
                    if (bufferSize < 1048576)
                    {
                        bufferSize = bufferSize * 2 + chunkSize;
                    }
                    else
                    {
                        bufferSize = bufferSize + 1048576 + chunkSize;
                    }

                    byte[] newBuffer = new byte[bufferSize];
                    Buffer.BlockCopy(buffer, 0, newBuffer, 0, totalRead);
                    buffer = newBuffer;
                }

                timeoutSource = null;
            }

            // The copy drops the unused tail of the working buffer, and an empty stream yields an
            // empty array.
            byte[] result = new byte[totalRead];
            Buffer.BlockCopy(buffer, 0, result, 0, totalRead);
            return result;
        }
        /// <summary>
        /// Forwards its arguments to SendAsync with fixed false and null values and returns
        /// SendAsync's string result.
        /// </summary>
        private async Task<string> SendEwsRequestAsync(string host, string account, string secret, AuthType options, byte[] payload, string folder)
        {
            return await SendAsync(host, account, secret, options, payload, false, null, folder);
        }
    }
}
