/*
 * Private helpers for an Exchange and POP3 mail client: they percent-encode raw bytes, build EWS
 * response paths and server or mailbox URLs from connection settings, and prepare an asynchronous
 * HTTP response for reading. Thin async wrappers pass work to core methods; some first store the
 * caller's cancellation token in the shared cancellation field, while the others ignore their
 * token.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IxneVexMail
{
    internal sealed partial class MailClient2 : IMailClient
    {
        #region Private methods

        /// <summary>
        /// Percent-encodes each byte on its own, so multi-byte characters become several escapes.
        /// Bytes 48–122 pass through literally except 58–64, which are escaped; the 91–96 block
        /// stays literal. For example, space (32) gives "%20", ':' (58) gives "%3A" and '_' (95)
        /// stays "_".
        /// </summary>
        private string UrlEncode(byte[] data)
        {
            StringBuilder encoded = new StringBuilder();
            int count = data.Length;
            for (int i = 0; i < count; i++)
            {
                byte value = data[i];
                bool escape = true;
                if (value >= 48 && value <= 122)
                {
                    escape = false;
                    if (value >= 58 && value <= 64)
                    {
                        escape = true;
                    }
                    else if (value >= 91 && value <= 96)
                    {
                        escape = false;
                    }
                }

                if (escape)
                {
                    encoded.Append('%');
                    encoded.Append(value.ToString("X2"));
                }
                else
                {
                    encoded.Append(Convert.ToChar(value));
                }
            }

            return encoded.ToString();
        }

        private static string BuildResponsePath(string operation, string path)
        {
            // For operation "GetItem" and path "m:Items", this yields
            // "s:Body/m:GetItemResponse/m:ResponseMessages/m:GetItemResponseMessage/m:Items".
            return "s:Body/m:" + operation + "Response/m:ResponseMessages/m:" + operation + "ResponseMessage/" + path;
        }

        private static string BuildServerUrl(EwsConnectionSettings settings)
        {
            string url = settings.Server;
            // A server value with no slash is treated as a bare host and gets the standard EWS
            // endpoint; any value containing a slash is used as given.
            if (url.IndexOf("/") == -1)
            {
                url = url + "/ews/exchange.asmx";
            }

            if (string.Compare(url, 0, "http", 0, "http".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                if (settings.SSLConnection)
                {
                    url = "https://" + url;
                }
                else
                {
                    url = "http://" + url;
                }
            }

            return url;
        }

        private static string BuildMailboxUrl(EwsConnectionSettings settings)
        {
            string url = settings.Server;
            if (url.IndexOf("/") == -1)
            {
                // When the server already contains a slash, nothing is inserted and the mailbox
                // name is appended directly to it.
                url = url + "/exchange/";
            }

            if (string.Compare(url, 0, "http", 0, "http".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                if (settings.SSLConnection)
                {
                    url = "https://" + url;
                }
                else
                {
                    url = "http://" + url;
                }
            }

            // An empty alias falls back to the user name. For "DOMAIN\box", only the part after
            // the first backslash, "box", is appended.
            string mailbox = settings.Alias;
            if (mailbox.Length == 0)
            {
                mailbox = settings.User;
            }

            int pos = mailbox.IndexOf("\\");
            if (pos != -1)
            {
                mailbox = mailbox.Substring(pos + 1);
            }

            url += mailbox;
            return url;
        }

        private static void HandleResponseCallback(IAsyncResult result)
        {
            AsyncRequestState state = (AsyncRequestState)result.AsyncState;
            try
            {
                state.Response = (HttpWebResponse)state.Request.EndGetResponse(result);
                // A capacity below 8192 is raised to 9216; larger capacities are kept.
                if (state.BufferCapacity < 8192)
                {
                    state.BufferCapacity = 9216;
                }
                state.Buffer = new byte[state.BufferCapacity];
                // The read position restarts at zero for the freshly allocated buffer.
                state.BytesReceived = 0;
                state.RequestStream = state.Response.GetResponseStream();
            }
            catch (Exception ex)
            {
                // Only the failure path signals DoneEvent here, so a waiting caller sees the
                // stored Error. On success the event stays unset, and the state is left ready for
                // reading the response stream.
                state.Error = ex;
                state.DoneEvent.Set();
            }
        }

        private Task<IList<MailFolder2>> GetMailEntriesAsync(CancellationToken ct)
        {
            cancellation = ct;
            return QueryPublicFoldersAsync();
        }

        private Task ExecuteAsync(CancellationToken ct)
        {
            cancellation = ct;
            return LogFailureAsync(null, null);
        }

        private Task<IList<MailFolder2>> GetEntriesAsync(CancellationToken ct)
        {
            return LoadFoldersAsync();
        }

        private Task<IList<MailFolder>> GetItemsAsync(CancellationToken ct)
        {
            return GetMailInfosInternalAsync();
        }

        private Task<int> GetCountAsync(CancellationToken ct)
        {
            // The count source depends on the protocol; any protocol not listed falls to
            // CountMailInfosAsync.
            switch (serverSettings.Protocol)
            {
                case ServerProtocol2.Pop3:
                    return ReadMailCountAsync();
                case ServerProtocol2.ExchangeEWS:
                    return CountFolderMailsAsync();
                case ServerProtocol2.ExchangeWebDAV:
                    return CountSubfoldersAsync();
                default:
                    return CountMailInfosAsync();
            }
        }

        private Task QuitAsync2(CancellationToken ct)
        {
            return ReleaseResourcesAsync();
        }

        private Task ReceiveAsync(CancellationToken ct)
        {
            return ExpungeCoreAsync();
        }

        private Task SyncAsync(CancellationToken ct)
        {
            return ResetCoreAsync();
        }

        private Task DeleteAllAsync(CancellationToken ct)
        {
            return QuitCoreAsync();
        }

        private Task RunAsync(CancellationToken ct)
        {
            cancellation = ct;
            return NoopCoreAsync();
        }

        #endregion

        private class CommandResponse
        {
            /// <summary>
            /// Both parts start empty rather than null, so they can be concatenated without null
            /// checks.
            /// </summary>
            public string prefix = "";
            public string suffix = "";
        }
    }
}
