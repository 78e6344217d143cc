/*
 * Sends HTTP requests for the mail client and reads their replies, including a form-based OWA
 * logon that captures session cookies. LogonOWA posts the credentials to the server's owaauth.dll
 * form and keeps the returned cookies in this.cookies. ExecuteHttpPostSend attaches those cookies
 * and Windows credentials to a request, streams the body in timed chunks, then collects the
 * response body and headers. ReadStreamAsync drains a response stream into a growing buffer and
 * reports progress. Each step writes progress and errors to conversationBuilder, and each read or
 * write is bounded by this.timeout seconds and can also be stopped by this.cancelToken.
 */
#pragma warning disable 108, 114, 1591, 419

namespace IxneVexMail {
    internal sealed partial class MailClient : ClientBase
    {
        /// <summary>
        /// Sends mHeaderBytes to URL p0 with method mHeaderRequestMethod and returns the whole
        /// response body. When pHeaders is not null, the response headers are appended to it. mUser
        /// and mHeaderContentType must not be null, because their members are read directly.
        /// </summary>
        private async global::System.Threading.Tasks.Task<byte[]> ExecuteHttpPostSend(string p0, string mUser, string mPass, string mHeaderRequestMethod, string mHeaderContentType, byte[] mHeaderBytes, global::System.Collections.Generic.List<global::IxneVexMail.HeaderField> mHeaderParams, global::System.Collections.Specialized.NameValueCollection pHeaders, global::IxneVexMail.MailInfo pResult)
        {
            try
            {
                var objHttpWebRequest = global::System.Net.WebRequest.Create(p0) as global::System.Net.HttpWebRequest;
                var port_info = p0.Substring(0, p0.IndexOf("/", 8));
                // Cookies left by a successful LogonOWA are replayed here, each scoped to the
                // server root URI.
                if ((this.cookies) != null)
                {
                    objHttpWebRequest.CookieContainer = new global::System.Net.CookieContainer();
                    foreach (global::System.Net.Cookie pCookie in this.cookies)
                    {
                        objHttpWebRequest.CookieContainer.Add(new global::System.Uri(port_info), pCookie);
                    }

                }

                var fUser = mUser;
                string fPass = mPass;
                var fDomain = "";
                var i = fUser.IndexOf("\\");
                if (i != -1)
                {
                    fDomain = fUser.Substring(0, i);
                    fUser = fUser.Substring(i + 1);
                }

                if (fDomain.Length == 0)
                {
                    objHttpWebRequest.Credentials = new global::System.Net.NetworkCredential(fUser, fPass);
                }
                else
                {
                    objHttpWebRequest.Credentials = new global::System.Net.NetworkCredential(fUser, fPass, fDomain);
                }

                objHttpWebRequest.Method = mHeaderRequestMethod;
                // The content type is set only when there is a body to describe.
                if (mHeaderContentType.Length > 0 && mHeaderBytes != null)
                {
                    objHttpWebRequest.ContentType = mHeaderContentType;
                }

                if (mHeaderParams != null)
                {
                    int nCount = mHeaderParams.Count;
                    for (int nIndex = 0; nIndex < nCount; nIndex++)
                    {
                        global::IxneVexMail.HeaderField header = mHeaderParams[nIndex];
                        // The indexer replaces any header of the same name, so a later duplicate
                        // key in mHeaderParams wins.
                        objHttpWebRequest.Headers[header.HeaderKey] = header.HeaderValue;
                    }

                }

                this.conversationBuilder.Append("Ready to PUT data\r\n");
                await this.SendLineAsync("Ready to PUT data\r\n");
                // A request with no body never opens a request stream, so the write loop below is
                // skipped (sWriteRemain is 0).
                var objHttpRequestStream = mHeaderBytes != null ? await objHttpWebRequest.GetRequestStreamAsync() : null;
                var sWrittenCount = 0;
                var sWriteRemain = (mHeaderBytes != null ? mHeaderBytes.Length : 0) - sWrittenCount;
                // The body goes out in chunks of 8194 bytes. For example, 20000 bytes are written
                // as 8194, 8194 and 3612.
                var nChunkBytes = 1024 * 8 + 2;
                int nWriteBytes = 0;
                // Subscribers hear "Authorized" once the request stream is open (a request with no
                // body opens none) and before any body byte is written.
                var arr = global::System.Runtime.InteropServices.WindowsRuntime.EventRegistrationTokenTable<global::System.EventHandler<global::IxneVexMail.ConnectedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.authorizedTokens).InvocationList;
                if ((arr) != null)
                {
                    var args = new global::IxneVexMail.ConnectedEventArgs();
                    args.Status = "Authorized";
                    arr(this, args);
                }

                while (sWriteRemain > 0)
                {
                    if (sWriteRemain > nChunkBytes)
                    {
                        nWriteBytes = nChunkBytes;
                    }
                    else
                    {
                        nWriteBytes = sWriteRemain;
                    }

                    // Each chunk gets a fresh timer, so the timeout limits one write, not the
                    // whole upload.
                    System.Threading.CancellationTokenSource cts = new global::System.Threading.CancellationTokenSource();
                    try
                    {
                        cts.CancelAfter(this.timeout * 1000);
                        // When the caller supplied a token, it is linked with the timer so that
                        // either one can stop the write.
                        if (this.cancelToken == global::System.Threading.CancellationToken.None)
                        {
                            await objHttpRequestStream.WriteAsync(mHeaderBytes, sWrittenCount, nWriteBytes, cts.Token);
                        }
                        else
                        {
                            var cts1 = global::System.Threading.CancellationTokenSource.CreateLinkedTokenSource(this.cancelToken, cts.Token);
                            await objHttpRequestStream.WriteAsync(mHeaderBytes, sWrittenCount, nWriteBytes, cts1.Token);
                        }
                    }
                    catch (global::System.Threading.Tasks.TaskCanceledException)
                    {
                        // The local timer having fired means a timeout. Otherwise the cancellation
                        // came from this.cancelToken and is reported as a user cancel.
                        if (cts.IsCancellationRequested)
                        {
                            throw new global::System.Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                        }

                        throw new global::System.Exception("Operation was cancelled!");
                    }

                    sWrittenCount += nWriteBytes;
                    sWriteRemain -= nWriteBytes;
                    cts = null;
                }

                this.conversationBuilder.Append("End to PUT data\r\n");
                await this.SendLineAsync("End to PUT data\r\n");
                // The response is awaited before the request stream is disposed. Its body is read
                // with ReadStreamAsync's default buffer size and reported against pResult.
                var objHttpResponse = await objHttpWebRequest.GetResponseAsync();
                if (objHttpRequestStream != null) objHttpRequestStream.Dispose();
                var objResponseStream = objHttpResponse.GetResponseStream();
                var bDataByte = await this.ReadStreamAsync(objResponseStream, 0, pResult);
                if ((pHeaders) != null)
                {
                    // NameValueCollection.Add appends a value to an existing key rather than
                    // replacing it, so headers already in pHeaders are kept.
                    var header_names = objHttpResponse.Headers.AllKeys;
                    for (int index1 = 0; index1 < header_names.Length; index1++)
                    {
                        pHeaders.Add(header_names[index1], objHttpResponse.Headers[header_names[index1]]);
                    }

                }

                return bDataByte;
            }
            catch (global::System.Exception ex)
            {
                // The full exception text goes into the conversation log before the exception is
                // rethrown to the caller.
                this.conversationBuilder.Append(ex.ToString());
                throw ex;
            }

        }

        /// <summary>
        /// Delegates to ReadResponseAsync with a false flag and a null last argument, returning its
        /// string result.
        /// </summary>
        private async global::System.Threading.Tasks.Task<string> Logon(string mUrl, string mUser, string mPass, byte[] mBody)
        {
            return await this.ReadResponseAsync(mUrl, mUser, mPass, mBody, false, null);
        }

        /// <summary>
        /// Logs on to Outlook Web Access through its forms-based authentication page. On success
        /// the session cookies are stored for later requests; on failure it throws.
        /// </summary>
        private async System.Threading.Tasks.Task LogonOWA(global::IxneVexMail.MailServer server)
        {
            try
            {
                var p0 = BuildMailboxUrl(server);
                // Reduces the mailbox URL to its server root, using the same index-8 slash search
                // as ExecuteHttpPostSend.
                var server_info = p0.Substring(0, p0.IndexOf("/", 8));
                var owaAuthdllPath = server_info + "/exchweb/bin/auth/owaauth.dll";
                var alias = this.currentServer.Alias;
                if (alias.Length == 0)
                {
                    alias = this.currentServer.User;
                }

                var j = alias.IndexOf("\\");
                if (j != -1)
                {
                    alias = alias.Substring(j + 1);
                }

                var destination = server_info + "/exchange/" + alias;
                var objHttpWebRequest = global::System.Net.WebRequest.Create(owaAuthdllPath) as global::System.Net.HttpWebRequest;
                var username = server.User;
                var password = server.Password;
                objHttpWebRequest.Method = "POST";
                // An empty container must be attached so that the response's Cookies collection is
                // filled with the cookies the server sets.
                objHttpWebRequest.CookieContainer = new global::System.Net.CookieContainer();
                objHttpWebRequest.ContentType = "application/x-www-form-urlencoded";
                // Each form value is percent-escaped and the form is encoded as UTF-8, so
                // characters such as & or = in a password cannot break the field layout.
                byte[] bPostData = global::System.Text.Encoding.UTF8.GetBytes(string.Format("destination={0}&username={1}&password={2}", global::System.Uri.EscapeDataString(destination), global::System.Uri.EscapeDataString(username), global::System.Uri.EscapeDataString(password)));
                this.conversationBuilder.Append("Try Form-Based Authentication\r\n");
                await this.SendLineAsync("Try Form-Based Authentication\r\n");
                var objHttpRequestStream = await objHttpWebRequest.GetRequestStreamAsync();
                await objHttpRequestStream.WriteAsync(bPostData, 0, bPostData.Length);
                var objHttpResponse = await objHttpWebRequest.GetResponseAsync();
                objHttpRequestStream.Dispose();
                var http_res = (global::System.Net.HttpWebResponse)objHttpResponse;
                // Fewer than two cookies in the reply is treated as a failed logon, even when the
                // HTTP request itself succeeded.
                if (http_res.Cookies.Count < 2)
                {
                    throw new global::System.Exception("Failed to login to OWA FBA. Be sure your domain and password are correct.");
                }

                this.cookies = http_res.Cookies;
            }
            catch (global::System.Exception ex)
            {
                var eMsg = ex.ToString();
                eMsg += "\r\n";
                this.conversationBuilder.Append(eMsg);
                throw ex;
            }

        }

        /// <summary>
        /// Reads inStream to its end and returns exactly the bytes read. While reading, it raises
        /// the receiving-data event with progress against pResult.Size. A non-positive
        /// nInitBuffSize selects 16384.
        /// </summary>
        private async global::System.Threading.Tasks.Task<byte[]> ReadStreamAsync(global::System.IO.Stream inStream, int nInitBuffSize, global::IxneVexMail.MailInfo pResult)
        {
            int nStepSize = 8192;
            if (nInitBuffSize <= 0)
            {
                nInitBuffSize = nStepSize * 2;
            }

            // Starting room is the initial size plus one read step. With the default this is 16384
            // + 8192 = 24576, and the array holds one extra byte.
            int nBuffSize = nInitBuffSize + nStepSize;

            var arr = new byte[nBuffSize + 1];

            int nGetBytes = 0;
            int nCurrentSize = 0;

            while (true)
            {
                var cts = new global::System.Threading.CancellationTokenSource();
                try
                {
                    cts.CancelAfter(this.timeout * 1000);
                    if (this.cancelToken == global::System.Threading.CancellationToken.None)
                    {
                        // Each read asks for up to 8192 bytes at the current end of the data. The
                        // growth rule below always leaves at least that much room.
                        nGetBytes = await inStream.ReadAsync(arr, nCurrentSize, nStepSize, cts.Token);
                    }
                    else
                    {
                        var cts1 = global::System.Threading.CancellationTokenSource.CreateLinkedTokenSource(this.cancelToken, cts.Token);
                        nGetBytes = await inStream.ReadAsync(arr, nCurrentSize, nStepSize, cts1.Token);
                    }
                }
                catch (global::System.Threading.Tasks.TaskCanceledException)
                {
                    if (cts.IsCancellationRequested)
                    {
                        throw new global::System.Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                    }

                    throw new global::System.Exception("Operation was cancelled!");
                }

                // A read returning 0 means end of stream, which ends the loop.
                if (nGetBytes > 0)
                {
                    nCurrentSize += nGetBytes;
                    var arr1 = global::System.Runtime.InteropServices.WindowsRuntime.EventRegistrationTokenTable<global::System.EventHandler<global::IxneVexMail.DataStreamEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.receivingDataStreamTokens).InvocationList;
                    // Progress is raised only when there are subscribers and pResult is given, and
                    // only while the count is below pResult.Size. The read that reaches or passes
                    // the expected size raises no event.
                    if ((arr1) != null && pResult != null)
                    {
                        int item_size = pResult.Size;
                        if (nCurrentSize < item_size)
                        {
                            var args = new global::IxneVexMail.DataStreamEventArgs();
                            args.DataTransfer = nCurrentSize;
                            args.Total = item_size;
                            args.Info = pResult;
                            arr1(this, args);
                        }

                    }

                    // The buffer grows once fewer than a full step of free bytes would remain.
                    // With the defaults, 16384 bytes read gives 24576 <= 8192 + 16384, so it
                    // grows.
                    if (nBuffSize <= nStepSize + nCurrentSize)
                    {
                        // Below 1 MiB the size doubles plus one step (24576 becomes 57344). From 1
                        // MiB upward it grows linearly by 1 MiB plus one step, which avoids
                        // doubling very large buffers.
                        if (nBuffSize < 1024 * 1024)
                        {
                            nBuffSize = nBuffSize * 2 + nStepSize;
                        }
                        else
                        {
                            nBuffSize = nBuffSize + 1024 * 1024 + nStepSize;
                        }

                        byte[] narr = new byte[nBuffSize];
                        global::System.Buffer.BlockCopy(arr, 0, narr, 0, nCurrentSize);
                        arr = narr;
                    }

                    cts = null;
                }
                else
                {
                    break;
                }

            }

            // The result is copied into an array of exactly the bytes read, dropping unused
            // capacity. An empty stream yields an empty array.
            byte[] rarr = new byte[nCurrentSize];
            global::System.Buffer.BlockCopy(arr, 0, rarr, 0, nCurrentSize);
            return rarr;
        }
    }
}
