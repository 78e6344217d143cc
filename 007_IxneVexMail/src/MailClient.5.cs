/*
 * Connects the client to a mail server and signs in. The two Exchange protocols go over HTTP, so
 * connecting means listing the mailbox and keeping the result in subscribedFolders. Every other
 * protocol goes through SwitchServerAsync and then, if SSL is on, a TLS upgrade of the socket with
 * a time limit, either at once or after the plain-text steps. It then authenticates with POP3
 * USER/PASS, IMAP LOGIN or the CRAM branch, raises the Securing and Authorized events, and for
 * non-POP3 servers sends a LIST to learn the folder delimiter. The methods share the fields
 * lastCommand, socket, currentServer, timeout and cancelToken.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Networking;
using Windows.Networking.Sockets;

namespace IxneVexMail
{
    public sealed partial class MailClient : ClientBase
    {
        #region Public methods

        // connect POP3/IMAP4/Exchange server
        public async Task ConnectAsync(MailServer server)
        {
            // Connection state is reset before any branch runs, so if a step throws,
            // connectedState stays false and cookies stay cleared.
            isOpen = false;
            // The TLS upgrades below take their host name from currentServer, not from the server
            // parameter.
            currentServer = server.Copy();
            useSsl = false;
            useStartTls = false;
            connectedState = false;
            cookies = null;

            if (server.Protocol == ProtocolType.ExchangeEWS)
            {
                // EWS use HTTP POST/HTTPS GET to access email
                foldersRefreshed = false;
                // foldersRefreshed is false only while the listing runs, and connectedState is set
                // only after the listing returns without throwing.
                subscribedFolders = await ListMailsFilteredAsync(server, "", null, MailFilter.Auto);
                foldersRefreshed = true;
                connectedState = true;
            }
            else if (server.Protocol == ProtocolType.ExchangeWebDAV)
            {
                bool bKerberosAuthFailed = false;
                try
                {
                    foldersRefreshed = false;
                    subscribedFolders = await ListMailsAsync(server, "", null, MailFilter.Auto);
                    foldersRefreshed = true;
                    connectedState = true;
                }
                catch (WebException wex)
                {
                    HttpWebResponse response = (HttpWebResponse)wex.Response;
                    // Only HTTP status 440 leads to the ConnectAsync2 retry; any other
                    // WebException, or one with no response, is rethrown.
                    if (response != null && response.StatusCode == (HttpStatusCode)440)
                    {
                        bKerberosAuthFailed = true;
                    }
                    else
                    {
                        throw wex;
                    }

                }

                if (bKerberosAuthFailed)
                {
                    // Runs ConnectAsync2 first, then repeats the same listing with the same flag
                    // order as the first try.
                    await ConnectAsync2(server);
                    foldersRefreshed = false;
                    subscribedFolders = await ListMailsAsync(server, "", null, MailFilter.Auto);
                    foldersRefreshed = true;
                    connectedState = true;
                }
            }
            else
            {
                await SwitchServerAsync(server);

                // bStartTLS true means the socket is upgraded at once, before LogoutAsync2. False
                // means LogoutAsync2 and ReportErrorAsync run in plain text and the upgrade comes
                // afterwards.
                if (server.SSLConnection)
                {
                    bool bStartTLS = true;
                    if (server.SSLType == SslMode.ConnectTLS)
                        bStartTLS = false;
                    else if (server.SSLType == SslMode.Auto)
                    {
                        // Since && binds tighter than ||, this reads as (POP3 on 110) or (IMAP4 on
                        // 143). For example, Auto with IMAP4 on 993 keeps bStartTLS true and
                        // upgrades at once, while IMAP4 on 143 upgrades after the plain exchange.
                        if (server.Protocol == ProtocolType.Pop3 && server.Port == 110
                            || server.Protocol == ProtocolType.Imap4 && server.Port == 143)
                            bStartTLS = false;
                    }

                    // InvocationList is null when no handler is registered, hence the check before
                    // raising Securing.
                    var securingArgs = EventRegistrationTokenTable<EventHandler<ConnectedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref securingTokens).InvocationList;
                    if (securingArgs != null)
                    {
                        securingArgs(this, new ConnectedEventArgs() { Status = "Securing" });
                    }

                    if (bStartTLS)
                    {
                        // secure the connection at once
                        CancellationTokenSource timeoutCts = new CancellationTokenSource();
                        try
                        {
                            // timeout is in seconds and CancelAfter takes milliseconds, so a
                            // timeout of 30 gives 30000 ms.
                            timeoutCts.CancelAfter(timeout * 1000);
                            if (cancelToken == CancellationToken.None)
                                await socket.UpgradeToSslAsync(SocketProtectionLevel.Ssl, new HostName(currentServer.Server)).AsTask(timeoutCts.Token);
                            else
                            {
                                // The linked source cancels the upgrade when either the caller's
                                // token or the timeout fires.
                                var cts = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutCts.Token);
                                await socket.UpgradeToSslAsync(SocketProtectionLevel.Ssl, new HostName(currentServer.Server)).AsTask(cts.Token);
                            }
                        }
                        catch (TaskCanceledException taskCancelledEx)
                        {
                            // Checking timeoutCts tells a timeout apart from a caller
                            // cancellation: a timeout gives the connection-failure message,
                            // anything else gives the cancelled message.
                            if (timeoutCts.IsCancellationRequested)
                            {
                                throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                            }
                            else
                            {
                                throw new Exception("Operation was cancelled!");
                            }
                        }

                        // In this branch LogoutAsync2 runs over the already secured socket.
                        await LogoutAsync2(null, "", null);
                    }
                    else
                    {
                        // secure the connection after the plain text exchange
                        await LogoutAsync2(null, "", null);
                        // Both plain-text calls must finish before the upgrade, because the socket
                        // is switched to SSL only after them.
                        await ReportErrorAsync(null, null, null, "");

                        CancellationTokenSource timeoutCts = new CancellationTokenSource();
                        try
                        {
                            timeoutCts.CancelAfter(timeout * 1000);
                            if (cancelToken == CancellationToken.None)
                                await socket.UpgradeToSslAsync(SocketProtectionLevel.Ssl, new HostName(currentServer.Server)).AsTask(timeoutCts.Token);
                            else
                            {
                                var cts = CancellationTokenSource.CreateLinkedTokenSource(cancelToken, timeoutCts.Token);
                                await socket.UpgradeToSslAsync(SocketProtectionLevel.Ssl, new HostName(currentServer.Server)).AsTask(cts.Token);
                            }
                        }
                        catch (TaskCanceledException taskCancelledEx)
                        {
                            if (timeoutCts.IsCancellationRequested)
                            {
                                throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                            }
                            else
                            {
                                throw new Exception("Operation was cancelled!");
                            }
                        }
                    }
                }
                else
                {
                    await LogoutAsync2(null, "", null);
                }

                // Authentication runs after any TLS upgrade, so credentials go over the secured
                // socket when SSL is on.
                await SecureConnectionAsync(server, null);

                var args = EventRegistrationTokenTable<EventHandler<ConnectedEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref authorizedTokens).InvocationList;
                if (args != null)
                {
                    args(this, new ConnectedEventArgs() { Status = "Authorized" });
                }
                // The delimiter query uses IMAP tagged syntax, so POP3 skips it.
                if (currentServer.Protocol != ProtocolType.Pop3)
                {
                    await DisconnectAsync(null, null, null, null);
                }
            }
        }
        #endregion

        // query the folder hierarchy delimiter of the IMAP4 server
        private async Task DisconnectAsync(object state, Exception error1, Exception error2, Exception error3)
        {
            // isCancelled is cleared first and is set again only when the delimiter turns out to
            // be an escaped backslash.
            isCancelled = false;
            ImapResponse response = null;
            // NextCommandTag is padded to four digits, so tag 7 becomes "A0007", and the same tag
            // is passed to ExecuteCommandAsync.
            string tag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            lastCommand = string.Format("{0} LIST \"\" \"\"\r\n", tag);
            await LoginAsync(lastCommand);
            response = await ExecuteCommandAsync(tag);
            // Only the first two characters of response.Name are compared, ignoring case, so "ok"
            // also passes.
            if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new ServerException("0", response.Value);
            }

            BufferCursor cursor = (BufferCursor)response.Value;
            string line = "";
            TryReadQuotedString(cursor, ref line);
            // The delimiter is the fourth argument of the returned line, so a reply with fewer
            // than four parts is rejected.
            string[] parts = SplitArguments(line);
            if (parts.Length < 4)
            {
                throw new ServerException("0", response.Value);
            }

            string delimiter = parts[3];
            // Quotes, spaces and tabs are trimmed from both ends, so "\"/\"" becomes "/" and
            // folderDelimiter becomes '/'.
            delimiter = delimiter.Trim("\" \t".ToCharArray());
            if (delimiter.Length == 0)
            {
                throw new ServerException("0", response.Value);
            }

            folderDelimiter = delimiter[0];
            // A delimiter given as two backslashes, the quoted form of one backslash, still stores
            // '\\' but also sets isCancelled.
            if (delimiter.Length > 1 && delimiter[0] == '\\' && delimiter[1] == '\\')
            {
                isCancelled = true;
            }
        }

        // authenticate with the method of the server settings
        private async Task SecureConnectionAsync(MailServer server, Exception error)
        {
            // Only AuthCRAM5 takes the LoginAsync branch; every other AuthType falls through to
            // USER/PASS or LOGIN.
            AuthType authType = server.AuthType;
            if (authType == AuthType.AuthCRAM5)
            {
                await LoginAsync(server, null, null);
            }
            else
            {
                await SelectFolderAsync2(server, null, false);
            }
        }

        // plain text authentication
        private async Task SelectFolderAsync2(MailServer server, Exception error, bool flag)
        {
            ImapResponse response = null;
            if (server.Protocol == ProtocolType.Pop3)
            {
                // Each POP3 step must get a reply whose name starts with '+', or a ServerException
                // stops the sequence before the password is sent.
                lastCommand = string.Format("USER {0}\r\n", StripLineBreaks(server.User));
                await LoginAsync(lastCommand);
                response = await ExecuteCommandAsync("");
                if (response.Name[0] != '+')
                {
                    throw new ServerException("0", response.Value);
                }

                lastCommand = string.Format("PASS {0}\r\n", StripLineBreaks(server.Password));
                await LoginAsync(lastCommand);
                response = await ExecuteCommandAsync("");
                if (response.Name[0] != '+')
                {
                    throw new ServerException("0", response.Value);
                }
            }
            else
            {
                // IMAP needs a single tagged LOGIN, and success is judged by the OK prefix as in
                // the delimiter query.
                string tag = string.Format("A{0}", NextCommandTag().ToString("d4"));
                lastCommand = string.Format("{0} LOGIN {1} {2}\r\n", tag, QuoteImapString(server.User), QuoteImapString(server.Password));
                await LoginAsync(lastCommand);
                response = await ExecuteCommandAsync(tag);
                if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
                {
                    throw new ServerException("0", response.Value);
                }
            }
        }

        private static string StripLineBreaks(string value)
        {
            // Null passes through unchanged, and callers either format it as empty text or replace
            // it with "".
            if (value == null)
                return value;
            // Removing CR and LF keeps a user name or password from ending the command line early
            // and starting a second command.
            return value.Replace("\r", "").Replace("\n", "");
        }

        private static string QuoteImapString(string value)
        {
            // A null value becomes "", which gives the quoted empty string "\"\"".
            string text = StripLineBreaks(value) ?? "";
            // Backslashes are escaped before quotes, so the backslashes added for quotes are not
            // doubled again. For example, a"b\c becomes "a\"b\\c".
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
