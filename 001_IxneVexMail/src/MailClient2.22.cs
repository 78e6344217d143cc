/*
 * Posts a prepared EWS request body over HTTP and returns the server's reply as text.
 * Authentication is either a bearer token or network credentials built from the user name, which
 * may carry a domain prefix. The body is written in fixed-size chunks, and each chunk runs under
 * its own timeout combined with the client's cancellation token. Only after the whole body is
 * written is the response awaited, read and decoded as UTF-8. Each stage, the response text and
 * any exception are appended to the shared conversation log.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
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
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// The values are distinct powers of two, so they can be combined with bitwise OR, and None
        /// is zero.
        /// </summary>
        private enum SearchFilter
        {
            None = 0,
            Primary = 1,
            Secondary = 2,
            Extended = 4
        }

        /// <summary>
        /// With XOAUTH2 the password argument is sent as the bearer token, and item is only passed
        /// on to ReadStreamAsync.
        /// </summary>
        private async Task<string> SendEwsRequestAsync(string url, AuthType authType, string password, string user, string anchorMailbox, byte[] payload, MailInfo item)
        {
            try
            {
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                if (authType == AuthType.AuthXOAUTH2)
                {
                    request.Headers["Authorization"] = string.Format("Bearer {0}", password);
                }
                else
                {
                    string userName = user;
                    string domain = "";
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
                }

                if (anchorMailbox.Length > 0)
                {
                    request.Headers["X-AnchorMailbox"] = anchorMailbox;
                }

                request.Method = "POST";
                request.ContentType = "text/xml";

                conversationBuilder.Append("Ready to post data\r\n");
                await SetCurrentFolderAsync("Ready to post data\r\n");

                Stream stream = await request.GetRequestStreamAsync();
                int offset = 0;
                int remaining = payload.Length - offset;
                // For example, a 20000-byte payload is written as 8194, 8194 and 3612 bytes, and
                // an empty payload skips the loop and writes nothing.
                int chunkSize = 8194;
                int chunkLength = 0;

                while (remaining > 0)
                {
                    if (remaining > chunkSize)
                    {
                        chunkLength = chunkSize;
                    }
                    else
                    {
                        chunkLength = remaining;
                    }

                    // Each chunk gets a fresh timeout of connectTimeout seconds, so the limit
                    // applies to each chunk rather than to the whole upload.
                    CancellationTokenSource timeoutSource = new CancellationTokenSource();
                    try
                    {
                        timeoutSource.CancelAfter(connectTimeout * 1000);
                        // When the client holds a real cancellation token, it is linked with the
                        // timeout so that either one stops the write.
                        if (cancellationToken == CancellationToken.None)
                        {
                            await stream.WriteAsync(payload, offset, chunkLength, timeoutSource.Token);
                        }
                        else
                        {
                            CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
                            await stream.WriteAsync(payload, offset, chunkLength, linkedSource.Token);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // The timeout source tells the two causes apart: if it fired, the write is
                        // reported as a timed-out connection; otherwise the cancellation came from
                        // the client token.
                        if (timeoutSource.IsCancellationRequested)
                        {
                            throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                        }
                        throw new Exception("Operation was cancelled!");
                    }

                    offset += chunkLength;
                    remaining -= chunkLength;
                }

                conversationBuilder.Append("End to post data\r\n");
                await SetCurrentFolderAsync("End to post data\r\n");

                conversationBuilder.Append("Ready to get data\r\n");
                await SetCurrentFolderAsync("Ready to get data\r\n");

                // This is awaited only after every chunk of the body has been written.
                WebResponse response = await request.GetResponseAsync();
                try
                {
                    conversationBuilder.Append("End to get data\r\n");
                    await SetCurrentFolderAsync("End to get data\r\n");

                    // The request stream is closed here, and the variable is reused for the
                    // response stream, so the finally block disposes that stream together with the
                    // response.
                    stream.Dispose();
                    stream = response.GetResponseStream();
                    byte[] data = await ReadStreamAsync(stream, 0, item);
                    string responseText = Encoding.UTF8.GetString(data, 0, data.Length);

                    conversationBuilder.Append(responseText);
                    await SetCurrentFolderAsync(responseText);

                    return responseText;
                }
                finally
                {
                    stream.Dispose();
                    response.Dispose();
                }
            }
            catch (Exception ex)
            {
                // The full exception text goes into the log before the exception reaches the
                // caller.
                conversationBuilder.Append(ex.ToString());
                throw ex;
            }
        }
    }
}
