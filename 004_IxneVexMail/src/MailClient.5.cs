/*
 * Builds the request URLs, XPath strings and percent-encoded text this mail client sends, and
 * wraps the async core operations in methods that take a CancellationToken. Only GetFoldersAsync2,
 * LogoutAsync2, CleanupAsync and ClientCallScope.RunAsync store their token in the shared
 * cancellationToken field before the core call starts. The other wrappers ignore their token, so
 * the field keeps whatever value was set before. OnResponseReceived prepares a shared
 * DownloadState when an HTTP response arrives, and it signals that state's wait handle only when
 * the response fails.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient : MailClientBase
    {
        /// <summary>
        /// Copies a byte through unchanged only if it is a digit, a letter or one of [ \ ] ^ _ `,
        /// and writes every other byte as %XX in uppercase hex. For example, 'A' stays "A", while
        /// space becomes "%20" and '@' becomes "%40".
        /// </summary>
        private string UrlEncodeBytes(byte[] s)
        {
            StringBuilder v = new StringBuilder();

            for (int count = 0; count < s.Length; count++)
            {
                byte i = s[count];
                bool escape = true;
                if (i >= '0' && i <= 'z')
                {
                    escape = false;
                    if (i >= ':' && i <= '@')
                        escape = true;
                }

                if (escape)
                {
                    v.Append('%');
                    v.Append(i.ToString("X2"));
                }
                else
                {
                    v.Append((char)i);
                }
            }
            return v.ToString();
        }

        private static string BuildXPath(string s, string v)
        {
            // For s="GetFolder", v="m:ResponseCode" this gives
            // "s:Body/m:GetFolderResponse/m:ResponseMessages/m:GetFolderResponseMessage/m:ResponseCode".
            // The s and m prefixes must be bound in whatever namespace context evaluates the path.
            return "s:Body/m:" + s + "Response/m:ResponseMessages/m:" + s + "ResponseMessage/" + v;
        }

        private static string BuildServiceUrl(ClientSettings s)
        {
            string v = s.Server;

            if (v.IndexOf("/") == -1)
                v = v + "/ews/exchange.asmx";

            // Checks only the first four characters without regard to case, so values starting
            // with "http" or "https" keep their scheme.
            if (string.Compare(v, 0, "http", 0, "http".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                if (s.SSLConnection)
                    v = "https://" + v;
                else
                    v = "http://" + v;
            }

            return v;
        }

        private static string BuildExchangeUrl(ClientSettings s)
        {
            string v = s.Server;
            int @as = v.IndexOf("/");
            if (@as == -1)
            {
                // When Server already contains '/', nothing is appended, so it must end with a
                // separator before the mailbox name is added.
                v = v + "/exchange/";
            }

            if (string.Compare(v, 0, "http", 0, "http".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                if (s.SSLConnection)
                    v = "https://" + v;
                else
                    v = "http://" + v;
            }

            string by = s.Alias;
            if (by.Length == 0)
                by = s.User;

            int @do = by.IndexOf("\\");
            if (@do != -1)
                by = by.Substring(@do + 1);

            v += by;

            return v;
        }

        /// <summary>
        /// Runs as the completion callback of BeginGetResponse, with the DownloadState passed as
        /// async state.
        /// </summary>
        private static void OnResponseReceived(IAsyncResult s)
        {
            DownloadState v = (DownloadState)s.AsyncState;
            try
            {
                v.response = (HttpWebResponse)v.request.EndGetResponse(s);
                // Buffer sizes below 8192 are raised to 9216. For example, 4096 becomes 9216,
                // while 8192 is kept as it is.
                if (v.m_BufferSize < 8192)
                    v.m_BufferSize = 9216;
                v.buffer = new byte[v.m_BufferSize];
                v.m_Offset = 0;
                v.m_ResStream = v.response.GetResponseStream();
            }
            catch (Exception e)
            {
                // Stores the exception and wakes the waiting thread. On success the handle is left
                // unset.
                v.m_exception = e;
                v.m_WaitHandle.Set();
            }
        }

        private Task<IList<MailFolder>> GetFoldersAsync2(CancellationToken s)
        {
            cancellationToken = s;
            return QueryPublicFoldersAsync();
        }

        private Task LogoutAsync2(CancellationToken v)
        {
            cancellationToken = v;
            return HandleErrorAsync(null, null);
        }

        private Task<IList<MailFolder>> GetFolderListAsync(CancellationToken s)
        {
            return GetFolderListAsync();
        }

        private Task<IList<MailInfo>> GetMessagesAsync(CancellationToken s)
        {
            return GetMailInfosCoreAsync();
        }

        private Task<int> GetMailCountAsync2(CancellationToken s)
        {
            // Any protocol not listed here falls through to DraftCountAsync.
            switch (mailServer.Protocol)
            {
                case Protocol.Pop3:
                    return ReadCountAsync();
                case Protocol.ExchangeEWS:
                    return UnreadCountAsync();
                case Protocol.ExchangeWebDAV:
                    return DeletedCountAsync();
                default:
                    return DraftCountAsync();
            }
        }

        private Task FlushAsync(CancellationToken s)
        {
            return ResetSessionAsync();
        }

        private Task CheckStatusAsync(CancellationToken s)
        {
            return ExpungeCoreAsync();
        }

        private Task CloseAsync(CancellationToken s)
        {
            return QuitCoreAsync();
        }

        private Task ResetAsync2(CancellationToken s)
        {
            return ResetCoreAsync();
        }

        private Task CleanupAsync(CancellationToken s)
        {
            cancellationToken = s;
            return NOOPCoreAsync();
        }

        private class CommandResponse
        {
            /// <summary>
            /// Both fields start empty rather than null.
            /// </summary>
            public string Name = "";
            public string Value = "";
        }

        private sealed class ClientCallScope
        {
            public MailClient Owner;
            public ClientSettings Server;

            internal Task RunAsync(CancellationToken s)
            {
                // The token goes on the owner first. Owner must be set before this runs, or the
                // call throws.
                Owner.cancellationToken = s;
                return Owner.ConnectInternalAsync(Server);
            }
        }
    }
}
