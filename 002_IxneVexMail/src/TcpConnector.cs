using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        /// <summary>
        /// The values are separate bits, so modes can be combined with | and tested with &amp;.
        /// </summary>
        private enum FetchMode
        {
            None = 0,

            Retry = 1,

            Redirect = 2,

            Fallback = 4
        } // end enum

        private async Task<string> PostDataAsync(string url, string user, string password, byte[] lpData, MailFolder mail)
        {
            try
            {
                //Connect to the remote http end point
                HttpWebRequest webRequest = System.Net.WebRequest.Create(url) as HttpWebRequest;

                string domain = "";
                int separator = user.IndexOf("\\");

                if (separator != -1)
                {
                    domain = user.Substring(0, separator);
                    user = user.Substring(separator + 1);
                }

                if (domain == "")
                    webRequest.Credentials = new System.Net.NetworkCredential(user, password);
                else
                    webRequest.Credentials = new System.Net.NetworkCredential(user, password, domain);

                if (domain == "")
                    webRequest.Credentials = new System.Net.NetworkCredential(user, password);
                else
                    webRequest.Credentials = new System.Net.NetworkCredential(user, password, domain);

                webRequest.Method = "POST";
                webRequest.ContentType = "text/xml";

                this.conversationBuffer.Append("Ready to post data\r\n");

                await this.SendRawAsync("Ready to post data\r\n");
                // Opening the request stream fixes the request, so Method, ContentType and
                // Credentials must be set before this call.
                System.IO.Stream outputStream = await webRequest.GetRequestStreamAsync();//write post data

                int nStartPos = 0;
                int nTotalLength = lpData.Length - nStartPos;
                // The body goes out in chunks of at most 8194 bytes; for example, 20000 bytes are
                // written as 8194, 8194 and 3612.
                int nWriteLength = 8194;
                int nReadLength = 0;

                while (nTotalLength > 0)
                {
                    if (nTotalLength > nWriteLength)
                        nReadLength = nWriteLength;
                    else
                        nReadLength = nTotalLength;

                    CancellationTokenSource tokenSource = null;

                    try
                    {
                        tokenSource = new CancellationTokenSource();
                        // Each chunk gets its own timeout source, so the limit applies to a single
                        // write and not to the whole upload.
                        tokenSource.CancelAfter(this.timeoutMs * 1000);

                        // With no caller token, only the timeout can cancel the write. Otherwise
                        // the linked token cancels when either the timeout or the caller's token
                        // fires.
                        if (this.cancellation == CancellationToken.None)
                        {
                            await outputStream.WriteAsync(lpData, nStartPos, nReadLength, tokenSource.Token);
                        }
                        else
                        {
                            CancellationTokenSource linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.cancellation, tokenSource.Token);
                            await outputStream.WriteAsync(lpData, nStartPos, nReadLength, linkedTokenSource.Token);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // If the timeout source fired, the cancellation is reported as a timeout.
                        // Otherwise it came from the caller's token.
                        if (tokenSource.IsCancellationRequested)
                        {
                            throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                        }
                        // A real cancellation, triggered by the caller.
                        throw new Exception("Operation was cancelled!");
                        
                    }

                    nStartPos += nReadLength;
                    nTotalLength -= nReadLength;
                }

                this.conversationBuffer.Append("End to post data\r\n");
                await this.SendRawAsync("End to post data\r\n");

                //Wait request completed.
                this.conversationBuffer.Append("Ready to get data\r\n");
                await this.SendRawAsync("Ready to get data\r\n");
                
                // This runs only after the whole body has been written. The outer catch logs any
                // failure here as well.
                System.Net.WebResponse response = await webRequest.GetResponseAsync();
                byte[] bytes;

                try
                {
                    this.conversationBuffer.Append("End to get data\r\n");

                    await this.SendRawAsync("End to get data\r\n");

                    // The request stream is closed before the variable is reused for the response
                    // stream, which the finally block then closes together with the response.
                    outputStream.Dispose();

                    //Get response stream.
                    outputStream = response.GetResponseStream();

                    bytes = await this.ReadStreamAsync(outputStream, 0, mail);
                }
                finally
                {
                    outputStream.Dispose();
                    response.Dispose();
                }
                
                // The bytes are always decoded as UTF-8, whatever charset the response declares.
                string data = Encoding.UTF8.GetString(bytes, 0, bytes.Length);

                this.conversationBuffer.Append(data);

                await this.SendRawAsync(data);

                return data;
            }
            catch (Exception e)
            {
                // The exception text goes into the conversation log before it is rethrown, so the
                // transcript records the failure.
                this.conversationBuffer.Append(e.ToString());
                throw e;
            }

        }

    } // end class MailClient2

    internal sealed class OperationCancelledException : Exception
    {
        public OperationCancelledException()
            : base()
        {

        }

        /// <summary>
        /// Always returns the same fixed text, whatever caused the cancellation.
        /// </summary>
        public override string Message
        {
            get
            {
                return "Operation was cancelled!";
            }
        }
    }

} // end namespace IxneVexMail
