/*
 * Builds Exchange endpoint URLs and SOAP response paths, percent-encodes raw bytes, completes
 * asynchronous HTTP response callbacks and routes token-taking async entry points to internal task
 * routines. The URL builders read the server, SSL flag, alias and user from a MailServer, adding a
 * default path and scheme only when they are missing. The response callback shares an
 * AsyncRequestState with whoever started the request, filling in its response, buffer and stream
 * or recording the error. Some entry points store their token in the shared cancelToken field
 * before delegating, and others ignore it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation.Metadata;

#pragma warning disable 1591

namespace IxneVexMail
{
    #region IxneVexMail_BEGIN
    #endregion IxneVexMail_BEGIN
    #region common.cs
    #endregion common.cs
    #region EWSProtocol.cs
    #endregion EWSProtocol.cs
    #region EventWaitHandleEx.cs
    #endregion EventWaitHandleEx.cs
    #region ExchangeWebDAV.cs
    #endregion ExchangeWebDAV.cs
    #region ExchangeWebDAVProtocol.cs
    #endregion ExchangeWebDAVProtocol.cs
    #region HttpConnection.cs
    #endregion HttpConnection.cs
    #region IHTTPMail.cs
    #endregion IHTTPMail.cs
    #region IMail.cs
    #endregion IMail.cs
    #region IMail_Trans.cs
    #endregion IMail_Trans.cs
    #region LimitedStream.cs
    #endregion LimitedStream.cs
    #region MailClient.cs
    #endregion MailClient.cs
    #region MailClient_Async.cs
    internal sealed partial class MailClient : ClientBase
    {
        /// <summary>
        /// Bytes 48 to 122 are copied as characters, except 58 to 64, which are escaped. The 91 to
        /// 96 branch keeps those bytes literal. Every other byte becomes '%' plus two uppercase hex
        /// digits, so space (32) gives "%20", ':' (58) gives "%3A" and '_' (95) stays. An empty
        /// array gives an empty string.
        /// </summary>
        private string PercentEncode(byte[] data)
        {
            StringBuilder builder = new StringBuilder();
            int count = data.Length;
            for (int i = 0; i < count; i++)
            {
                byte value = data[i];
                bool encode = true;
                if (value >= 48 && value <= 122)
                {
                    encode = false;
                    if (value >= 58 && value <= 64)
                    {
                        encode = true;
                    }
                    else if (value >= 91 && value <= 96)
                    {
                        encode = false;
                    }
                }

                if (encode)
                {
                    builder.Append('%');
                    builder.Append(value.ToString("X2"));
                }
                else
                {
                    builder.Append(Convert.ToChar(value));
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// For operation "X" and element "m:Y" this gives
        /// "s:Body/m:XResponse/m:ResponseMessages/m:XResponseMessage/m:Y".
        /// </summary>
        private static string BuildSoapResponsePath(string operation, string element)
        {
            return "s:Body/m:" + operation + "Response/m:ResponseMessages/m:" + operation + "ResponseMessage/" + element;
        }

        private static string BuildServiceUrl(MailServer server)
        {
            string url = server.Server;
            if (url.IndexOf("/") == -1)
            {
                url = string.Concat(url, "/ews/exchange.asmx");
            }

            if (string.Compare(url, 0, "http", 0, "http".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                if (server.SSLConnection)
                {
                    url = string.Concat("https://", url);
                }
                else
                {
                    url = string.Concat("http://", url);
                }
            }
            return url;
        }

        /// <summary>
        /// Same defaulting as the service URL but with "/exchange/", then the account name is
        /// appended. The alias is used when non-empty, otherwise the user.
        /// </summary>
        private static string BuildMailboxUrl(MailServer server)
        {
            string url = server.Server;
            if (url.IndexOf("/") == -1)
            {
                url = string.Concat(url, "/exchange/");
            }

            if (string.Compare(url, 0, "http", 0, "http".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                if (server.SSLConnection)
                {
                    url = string.Concat("https://", url);
                }
                else
                {
                    url = string.Concat("http://", url);
                }
            }

            string user = server.Alias;
            if (user.Length == 0)
            {
                user = server.User;
            }

            int pos = user.IndexOf("\\");
            if (pos != -1)
            {
                user = user.Substring(pos + 1);
            }

            // The name is appended with no separator added, so a server value that already
            // contains a slash must end with one itself.
            url += user;
            return url;
        }

        private static void OnResponseReceived(IAsyncResult result)
        {
            AsyncRequestState state = (AsyncRequestState)result.AsyncState;
            try
            {
                state.Response = (HttpWebResponse)((WebRequest)state.Request).EndGetResponse(result);
                // Buffers under 8192 bytes are raised to 9216, and larger sizes are kept. A fresh
                // buffer with a zero read count is allocated for each response.
                if (state.BufferSize < 8192)
                {
                    state.BufferSize = 9216;
                }
                state.Buffer = new byte[state.BufferSize];
                state.BytesRead = 0;
                state.ResponseStream = ((WebResponse)state.Response).GetResponseStream();
            }
            catch (Exception ex)
            {
                // A failure from EndGetResponse or GetResponseStream is stored in Error and the
                // done event is set so the waiter wakes and can inspect it. On success the event
                // is not set here.
                state.Error = ex;
                ((EventWaitHandle)state.DoneEvent).Set();
            }
        }

        private Task<IList<MailFolder>> GetFoldersAsync2(CancellationToken token)
        {
            cancelToken = token;
            return GetPublicFoldersAsync();
        }

        private Task LogonAsync(CancellationToken token)
        {
            cancelToken = token;
            return LogErrorAsync(null, null);
        }

        /// <summary>
        /// Unlike the entry points that assign cancelToken, this one leaves the field holding its
        /// previous token.
        /// </summary>
        private Task<IList<MailFolder>> GetMessagesAsync(CancellationToken token)
        {
            return GetFoldersInternalAsync();
        }

        private Task<IList<MailInfo>> GetAttachmentsAsync(CancellationToken token)
        {
            return StartGetMailInfos();
        }

        /// <summary>
        /// POP3, EWS and WebDAV each get their own counting routine, and any other protocol falls
        /// to the default one.
        /// </summary>
        private Task<int> DispatchByProtocolAsync(CancellationToken token)
        {
            switch (currentServer.Protocol)
            {
                case ProtocolType.Pop3:
                    return StartMailCount();
                case ProtocolType.ExchangeEWS:
                    return StartMailCountAlt();
                case ProtocolType.ExchangeWebDAV:
                    return StartMailCountSecondary();
                default:
                    return StartMailCountTertiary();
            }
        }

        private Task DisconnectAsync(CancellationToken token)
        {
            return StartLogoutCore();
        }

        private Task MarkAsReadAsync2(CancellationToken token)
        {
            return ExpungeCoreAsync();
        }

        private Task MoveMessagesAsync(CancellationToken token)
        {
            return QuitCoreAsync();
        }

        private Task CopyMessagesAsync(CancellationToken token)
        {
            return ResetCoreAsync();
        }

        private Task CleanupAsync(CancellationToken token)
        {
            cancelToken = token;
            return NoopCoreAsync();
        }

        /// <summary>
        /// Both fields start as empty strings, not null.
        /// </summary>
        private class ImapResponse
        {
            public string Name = "";
            public string Value = "";
        }
    }
    #endregion MailClient_Async.cs
    #region MailProcess.cs
    #endregion MailProcess.cs
    #region MimeReader.cs
    #endregion MimeReader.cs
    #region OfflineMail.cs
    #endregion OfflineMail.cs
    #region POP3Connector.cs
    #endregion POP3Connector.cs
    #region POP3Protocol.cs
    #endregion POP3Protocol.cs
    #region SMTPMail.cs
    #endregion SMTPMail.cs
    #region SMTPServer.cs
    #endregion SMTPServer.cs
    #region SmtpConnection.cs
    #endregion SmtpConnection.cs
    #region TNEFReader.cs
    #endregion TNEFReader.cs
    #region WebDAVMail.cs
    #endregion WebDAVMail.cs
    #region WebDAVProtocol.cs
    #endregion WebDAVProtocol.cs
    #region Win8App.cs
    #endregion Win8App.cs
    #region XmlHelper.cs
    #endregion XmlHelper.cs
    #region IxneVexMail_END
    #endregion IxneVexMail_END
}
#pragma warning restore 1591
