/*
 * Sends HTTP requests for a mail session and reads back their responses. DoOwaFba posts a form
 * login and stores the returned cookies in the shared cookies field. DoHttpRequest then attaches
 * those cookies to each request it builds, along with credentials and extra headers. It writes any
 * body in timed chunks and reads the reply through ReadStreamAsync, which grows a buffer until the
 * stream ends. Progress text and exception text go to conversationBuffer, and each progress text
 * is also handed to AuthenticateAsync.
 */
using IxneVexMail;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient : MailClientBase
    {
        /// <summary>
        /// Returns the whole response body as bytes, optionally filling retHeaders with the
        /// response headers; any exception is logged to conversationBuffer and rethrown.
        /// </summary>
        async private Task<byte[]> DoHttpRequest(
            string url,
            string user,
            string password,
            string method,
            string contentType,
            byte[] body,
            List<HttpHeader> headers,
            MailInfo info,
            Dictionary<string, string> retHeaders)
        {
            try
            {
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                string host = url.Substring(0, url.IndexOf("/", 8));
                if (cookies != null)
                {
                    request.CookieContainer = new CookieContainer();
                    foreach (Cookie cookie in cookies)
                    {
                        request.CookieContainer.Add(new Uri(host), cookie);
                    }
                }

                string userName = user;
                string domain = "";
                // Only the first backslash splits the name: "CORP\alice" gives domain "CORP" and
                // user "alice", and a name without one gets the two-argument credential.
                int pos = userName.IndexOf("\\");
                if (pos != -1)
                {
                    domain = userName.Substring(0, pos);
                    userName = userName.Substring(pos + 1);
                }

                if (domain.Length == 0)
                {
                    request.Credentials = new NetworkCredential(userName, password);
                }
                else
                {
                    request.Credentials = new NetworkCredential(userName, password, domain);
                }

                request.Method = method;
                // The content type is set only when there is a body to send.
                if (contentType.Length > 0 && body != null)
                {
                    request.ContentType = contentType;
                }

                if (headers != null)
                {
                    int count = headers.Count;
                    for (int i = 0; i < count; i++)
                    {
                        HttpHeader header = headers[i];
                        // Assigning through the indexer replaces an earlier value, so for a
                        // repeated key the last entry in the list wins.
                        request.Headers[header.HeaderKey] = header.HeaderValue;
                    }
                }

                conversationBuffer.Append("Ready to PUT data\r\n");
                await AuthenticateAsync("Ready to PUT data\r\n");

                // A request stream is opened only for a non-null body; with no body remaining is 0
                // and the write loop never runs.
                Stream stream = body != null ? await request.GetRequestStreamAsync() : null;
                int offset = 0;
                int remaining = body == null ? 0 : body.Length - offset;
                // A 20000-byte body is written as 8194, 8194 and 3612 bytes, advancing offset each
                // time.
                int chunkSize = 8194;
                int length = 0;

                // GetOrCreateEventRegistrationTokenTable creates the table on first use;
                // InvocationList is null when no handler is registered.
                EventHandler<DeliveryStatus> authorized = EventRegistrationTokenTable<EventHandler<DeliveryStatus>>
                    .GetOrCreateEventRegistrationTokenTable(ref authorizedTokens).InvocationList;
                // Authorized fires once, after the request stream is open (a request with no body
                // opens none) and before any body byte is written.
                if (authorized != null)
                {
                    DeliveryStatus status = new DeliveryStatus();
                    status.Status = "Authorized";
                    authorized(this, status);
                }

                while (remaining > 0)
                {
                    if (remaining > chunkSize)
                    {
                        length = chunkSize;
                    }
                    else
                    {
                        length = remaining;
                    }

                    // Each chunk gets its own timer, with timeout taken in seconds and converted
                    // to milliseconds; when the class-level cancellationToken is set, it is linked
                    // with the timer so either one stops the write.
                    CancellationTokenSource cancellation = new CancellationTokenSource();
                    try
                    {
                        cancellation.CancelAfter(timeout * 1000);
                        if (cancellationToken == CancellationToken.None)
                        {
                            await stream.WriteAsync(body, offset, length, cancellation.Token);
                        }
                        else
                        {
                            CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancellation.Token);
                            await stream.WriteAsync(body, offset, length, linked.Token);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // The timer's own source tells a timeout apart from an outside
                        // cancellation, so the two cases raise different messages.
                        if (cancellation.IsCancellationRequested)
                        {
                            throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                        }
                        throw new Exception("Operation was cancelled!");
                    }

                    offset += length;
                    remaining -= length;
                }

                conversationBuffer.Append("End to PUT data\r\n");
                await AuthenticateAsync("End to PUT data\r\n");

                // The response is awaited only after the whole body is written; the request stream
                // is disposed afterwards, and the variable is reused for the response stream.
                WebResponse response = await request.GetResponseAsync();
                if (stream != null) stream.Dispose();
                stream = response.GetResponseStream();
                // Size 0 makes ReadStreamAsync start with its default buffer.
                byte[] data = await ReadStreamAsync(stream, 0, info);

                if (retHeaders != null)
                {
                    string[] keys = response.Headers.AllKeys;
                    for (int i = 0; i < keys.Length; i++)
                    {
                        // Dictionary.Add throws on a key already present, so retHeaders must not
                        // already hold any of the response header names.
                        retHeaders.Add(keys[i], response.Headers[keys[i]]);
                    }
                }

                return data;
            }
            catch (Exception ep)
            {
                conversationBuffer.Append(ep.ToString());
                throw ep;
            }
        }

        /// <summary>
        /// Logs in through a form post and keeps the session cookies; the mailbox name comes from
        /// the mailServer field, while the credentials come from the server argument.
        /// </summary>
        async private Task DoOwaFba(ClientSettings server)
        {
            try
            {
                string url = BuildExchangeUrl(server);
                string authUrl = url.Substring(0, url.IndexOf("/", 8)) + "/exchweb/bin/auth/owaauth.dll";

                string mailbox = mailServer.Alias;
                if (mailbox.Length == 0)
                {
                    mailbox = mailServer.User;
                }

                int pos = mailbox.IndexOf("\\");
                if (pos != -1)
                {
                    mailbox = mailbox.Substring(pos + 1);
                }

                string destination = url.Substring(0, url.IndexOf("/", 8)) + "/exchange/" + mailbox;

                HttpWebRequest request = WebRequest.Create(authUrl) as HttpWebRequest;
                string user = server.User;
                string password = server.Password;
                request.Method = "POST";
                request.CookieContainer = new CookieContainer();
                request.ContentType = "application/x-www-form-urlencoded";

                // Each field is percent-escaped, and a null value is sent as an empty string.
                byte[] data = Encoding.UTF8.GetBytes(string.Format("destination={0}&username={1}&password={2}",
                    Uri.EscapeDataString(destination ?? ""),
                    Uri.EscapeDataString(user ?? ""),
                    Uri.EscapeDataString(password ?? "")));

                conversationBuffer.Append("Try Form-Based Authentication\r\n");
                await AuthenticateAsync("Try Form-Based Authentication\r\n");

                Stream stream = await request.GetRequestStreamAsync();
                await stream.WriteAsync(data, 0, data.Length);

                WebResponse response = await request.GetResponseAsync();
                stream.Dispose();

                HttpWebResponse httpResponse = (HttpWebResponse)response;
                // A reply carrying fewer than two cookies counts as a failed login; otherwise the
                // cookies replace whatever the cookies field held before.
                if (httpResponse.Cookies.Count < 2)
                {
                    throw new Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");
                }

                cookies = httpResponse.Cookies;
            }
            catch (Exception ep)
            {
                string error = ep.ToString();
                error += "\r\n";
                conversationBuffer.Append(error);
                throw ep;
            }
        }

        /// <summary>
        /// Reads until the stream reports zero bytes and returns exactly the bytes read; size is
        /// only an initial capacity hint.
        /// </summary>
        async private Task<byte[]> ReadStreamAsync(
            Stream stream,
            int size,
            MailInfo info)
        {
            int chunkSize = 8192;
            // With the default, size becomes 16384 and bufferSize 24576, and the array is
            // allocated one byte larger than bufferSize.
            if (size <= 0)
            {
                size = chunkSize * 2;
            }

            int bufferSize = size + chunkSize;
            byte[] buffer = new byte[bufferSize + 1];
            int count = 0;
            int totalRead = 0;

            while (true)
            {
                CancellationTokenSource cancelSource = new CancellationTokenSource();
                try
                {
                    cancelSource.CancelAfter(timeout * 1000);
                    if (cancellationToken == CancellationToken.None)
                    {
                        // Each read asks for up to chunkSize bytes at totalRead; the growth step
                        // below keeps bufferSize above totalRead plus chunkSize, so the read
                        // always fits.
                        count = await stream.ReadAsync(buffer, totalRead, chunkSize, cancelSource.Token);
                    }
                    else
                    {
                        CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, cancelSource.Token);
                        count = await stream.ReadAsync(buffer, totalRead, chunkSize, linked.Token);
                    }
                }
                catch (TaskCanceledException)
                {
                    if (cancelSource.IsCancellationRequested)
                    {
                        throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                    }
                    throw new Exception("Operation was cancelled!");
                }

                // A read of zero bytes marks the end of the stream and is the only normal exit
                // from the loop.
                if (count <= 0)
                {
                    break;
                }

                totalRead += count;

                EventHandler<TransferProgress> receiving = EventRegistrationTokenTable<EventHandler<TransferProgress>>
                    .GetOrCreateEventRegistrationTokenTable(ref receivingDataStreamTokens).InvocationList;
                // Progress is raised only when a handler is registered and info is given, and only
                // while totalRead is below info.Size; no event fires once the expected size is
                // reached.
                if (receiving != null && info != null)
                {
                    int total = info.Size;
                    if (totalRead < total)
                    {
                        TransferProgress progress = new TransferProgress();
                        progress.DataTransfer = totalRead;
                        progress.Total = total;
                        progress.Info = info;
                        receiving(this, progress);
                    }
                }

                // The buffer doubles plus a chunk while under 1 MiB, then grows by 1 MiB plus a
                // chunk. For example, 24576 becomes 57344 once totalRead reaches 16384.
                if (bufferSize <= chunkSize + totalRead)
                {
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
            }

            // Copying into an exact-size array trims the unused tail of the working buffer.
            byte[] result = new byte[totalRead];
            Buffer.BlockCopy(buffer, 0, result, 0, totalRead);
            return result;
        }

        /// <summary>
        /// Forwards to SendCommandAsync with false and null for its two extra arguments and returns
        /// its string result unchanged.
        /// </summary>
        async private Task<string> PostRequestAsync(
            string url,
            string user,
            string password,
            SendOptions options,
            byte[] data,
            string mailbox)
        {
            return await SendCommandAsync(url, user, password, options, data, false, null, mailbox);
        }
    }
}
