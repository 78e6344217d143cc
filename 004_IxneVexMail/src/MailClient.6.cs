/*
 * Connects and logs the client in to a mail server, choosing the path by protocol. Exchange EWS
 * and WebDAV skip the socket and just load the folder list into publicFolders, and WebDAV retries
 * once after a 440 response. Other protocols open a socket and may upgrade it to TLS 1.2, either
 * at once or after two calls made on the plain connection. They then authenticate with USER/PASS
 * for POP3 or a tagged LOGIN otherwise, and non-POP3 sessions end by sending LIST "" "" to learn
 * the folder separator. The methods share instance state: status flags, mailServer,
 * previousCommand (the latest command text) and the tag counter.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Networking.Sockets;

namespace IxneVexMail
{
    internal sealed partial class MailClient : MailClientBase
    {
        /// <summary>
        /// Every flag is cleared before any network step, so a login that throws part-way leaves
        /// the client marked as not connected, logged in or selected. The later socket code reads
        /// mailServer rather than the server argument.
        /// </summary>
        private async Task LoginAsync(ClientSettings server)
        {
            isActive = false;
            mailServer = server.Copy();
            isLoggedIn = false;
            isSelected = false;
            connected = false;
            cookies = null;

            if (server.Protocol == Protocol.ExchangeEWS)
            {
                // folderRefreshPending is false while the folder list loads and turns true only
                // after publicFolders holds the new list.
                folderRefreshPending = false;
                List<MailFolder> folders = await SearchMailItemsCoreAsync(server, "", null, MailFilter.All);
                publicFolders = folders;
                folderRefreshPending = true;
                connected = true;
                return;
            }

            if (server.Protocol == Protocol.ExchangeWebDAV)
            {
                bool sessionExpired = false;
                try
                {
                    folderRefreshPending = false;
                    List<MailFolder> folders = await ListMailItemsCoreAsync(server, "", null, MailFilter.All);
                    publicFolders = folders;
                    folderRefreshPending = true;
                    connected = true;
                }
                catch (WebException ex)
                {
                    // A WebException with no response, or with any status other than 440, is
                    // rethrown with its original stack by the bare throw.
                    HttpWebResponse response = (HttpWebResponse)ex.Response;
                    if (response == null)
                    {
                        throw;
                    }
                    if ((int)response.StatusCode != 440)
                    {
                        throw;
                    }
                    sessionExpired = true;
                }

                // After a 440 the code calls ConnectAsync2 and then retries the folder listing
                // exactly once. A second failure propagates to the caller.
                if (sessionExpired)
                {
                    await ConnectAsync2(server);
                    folderRefreshPending = false;
                    List<MailFolder> folders = await ListMailItemsCoreAsync(server, "", null, MailFilter.All);
                    publicFolders = folders;
                    folderRefreshPending = true;
                    connected = true;
                }
                return;
            }

            await ConnectToServerAsync(server);

            if (server.SSLConnection)
            {
                // TLS starts at once unless the settings defer it. ConnectTLS always defers.
                // ConnectSSLAuto defers only for POP3 on port 110 or IMAP4 on port 143, so IMAP4
                // on 993 upgrades immediately.
                bool upgradeNow = true;
                if (server.SSLType == SslType.ConnectTLS)
                {
                    upgradeNow = false;
                }
                else if (server.SSLType == SslType.ConnectSSLAuto)
                {
                    if ((server.Protocol == Protocol.Pop3 && server.Port == 110) || (server.Protocol == Protocol.Imap4 && server.Port == 143))
                    {
                        upgradeNow = false;
                    }
                }

                // InvocationList is null when no handler is registered. "Securing" is raised
                // before either upgrade path runs.
                EventHandler<DeliveryStatus> securingHandler = EventRegistrationTokenTable<EventHandler<DeliveryStatus>>.GetOrCreateEventRegistrationTokenTable(ref securingTokens).InvocationList;
                if (securingHandler != null)
                {
                    securingHandler.Invoke(this, new DeliveryStatus
                    {
                        Status = "Securing"
                    });
                }

                if (upgradeNow)
                {
                    CancellationTokenSource timeoutSource = new CancellationTokenSource();
                    try
                    {
                        // timeout is in seconds, so a value of 30 cancels the upgrade after 30000
                        // ms.
                        timeoutSource.CancelAfter(timeout * 1000);
                        // A caller token is linked with the timeout only when one was supplied.
                        // Either source firing cancels the upgrade.
                        if (cancellationToken == CancellationToken.None)
                        {
                            await socket.UpgradeToSslAsync(SocketProtectionLevel.Tls12, new HostName(mailServer.Server)).AsTask(timeoutSource.Token);
                        }
                        else
                        {
                            CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
                            await socket.UpgradeToSslAsync(SocketProtectionLevel.Tls12, new HostName(mailServer.Server)).AsTask(linkedSource.Token);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        // Checking timeoutSource tells the two kinds of cancellation apart: the
                        // timeout gets the connection-failure message and any other cancellation
                        // gets "Operation was cancelled!".
                        if (timeoutSource.IsCancellationRequested)
                        {
                            throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                        }
                        throw new Exception("Operation was cancelled!");
                    }

                    await ReportErrorAsync(null, "", null);
                }
                else
                {
                    // In the deferred case these two calls run on the still-unencrypted socket,
                    // before UpgradeToSslAsync.
                    await ReportErrorAsync(null, "", null);
                    await ReportFailureAsync(null, null, null, "");

                    CancellationTokenSource timeoutSource = new CancellationTokenSource();
                    try
                    {
                        timeoutSource.CancelAfter(timeout * 1000);
                        if (cancellationToken == CancellationToken.None)
                        {
                            await socket.UpgradeToSslAsync(SocketProtectionLevel.Tls12, new HostName(mailServer.Server)).AsTask(timeoutSource.Token);
                        }
                        else
                        {
                            CancellationTokenSource linkedSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutSource.Token);
                            await socket.UpgradeToSslAsync(SocketProtectionLevel.Tls12, new HostName(mailServer.Server)).AsTask(linkedSource.Token);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        if (timeoutSource.IsCancellationRequested)
                        {
                            throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                        }
                        throw new Exception("Operation was cancelled!");
                    }
                }
            }
            else
            {
                await ReportErrorAsync(null, "", null);
            }

            // Authentication runs only after any TLS upgrade has finished, so credentials are sent
            // on the upgraded socket when SSLConnection is set.
            await AuthenticateAsync(server, null);

            EventHandler<DeliveryStatus> authorizedHandler = EventRegistrationTokenTable<EventHandler<DeliveryStatus>>.GetOrCreateEventRegistrationTokenTable(ref authorizedTokens).InvocationList;
            if (authorizedHandler != null)
            {
                authorizedHandler.Invoke(this, new DeliveryStatus
                {
                    Status = "Authorized"
                });
            }

            // POP3 has no folder hierarchy to query, so its login ends after authentication and
            // "Authorized".
            if (mailServer.Protocol == Protocol.Pop3)
            {
                return;
            }

            await CloseAsync(null, null, null, null);
        }

        /// <summary>
        /// Despite its name, this method sends a tagged LIST "" "" request and reads the hierarchy
        /// separator from the first reply line into folderSeparator. It also sets isSecure when
        /// that separator begins with two backslash characters.
        /// </summary>
        private async Task CloseAsync(object unusedState, Exception unusedError1, Exception unusedError2, Exception unusedError3)
        {
            isSecure = false;
            CommandResponse response = null;
            // Each tag is "A" plus a four-digit zero-padded counter, so a counter value of 7 gives
            // "A0007". The same tag is passed to SendCommandAsync to pick up the tagged reply.
            string tag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            previousCommand = string.Format("{0} LIST \"\" \"\"\r\n", new object[]
            {
                tag
            });
            await ConnectAsync3(previousCommand);

            response = await SendCommandAsync(tag);
            // Only the first two characters of response.Name are compared, case-insensitively,
            // against "OK". Any other status throws with the reply value.
            if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.Value);
            }

            ByteCursor cursor = (ByteCursor)response.Value;
            string line = "";
            TryReadLine(cursor, ref line);
            string[] tokens = SplitTokens(line);
            // The fourth token holds the separator. A reply line with fewer than four tokens
            // throws rather than guessing.
            if (tokens.Length < 4)
            {
                throw new MailException("0", response.Value);
            }

            string separator = tokens[3];
            // Trim removes only leading and trailing quotes, spaces and tabs. For example, a token
            // of "\"/\"" becomes "/" and folderSeparator becomes '/'. An empty result, as for
            // NIL-free "" tokens, throws.
            separator = separator.Trim("\" \t".ToCharArray());
            if (separator.Length == 0)
            {
                throw new MailException("0", response.Value);
            }

            folderSeparator = separator[0];
            // isSecure was cleared at the start of the method, so it is true only for a separator
            // token that starts with two backslashes.
            if (separator.Length > 1 && separator[0] == '\\' && separator[1] == '\\')
            {
                isSecure = true;
            }
        }

        private async Task AuthenticateAsync(ClientSettings server, Exception unusedError)
        {
            // With AuthCRAM5 the work goes to ReceiveResponseAsync. Every other auth type uses the
            // plain USER/PASS or LOGIN exchange below.
            if (server.AuthType == SendOptions.AuthCRAM5)
            {
                await ReceiveResponseAsync(server, null, null);
            }
            else
            {
                await SendCommandAsync(server, null, false);
            }
        }

        private async Task SendCommandAsync(ClientSettings server, Exception unusedError, bool unusedFlag)
        {
            CommandResponse response = null;
            if (server.Protocol == Protocol.Pop3)
            {
                previousCommand = string.Format("USER {0}\r\n", new object[]
                {
                    RemoveLineBreaks(server.User)
                });
                await ConnectAsync3(previousCommand);

                // A POP3 reply is accepted when its Name starts with '+'. USER must succeed before
                // PASS is sent, and an empty Name would throw IndexOutOfRangeException here.
                response = await SendCommandAsync("");
                if (response.Name[0] != '+')
                {
                    throw new MailException("0", response.Value);
                }

                previousCommand = string.Format("PASS {0}\r\n", new object[]
                {
                    RemoveLineBreaks(server.Password)
                });
                await ConnectAsync3(previousCommand);

                response = await SendCommandAsync("");
                if (response.Name[0] != '+')
                {
                    throw new MailException("0", response.Value);
                }
                return;
            }

            // IMAP credentials go in one tagged LOGIN line, each quoted by QuoteImapString, so
            // values containing spaces or quotes stay single arguments.
            string tag = string.Format("A{0}", NextCommandTag().ToString("d4"));
            previousCommand = string.Format("{0} LOGIN {1} {2}\r\n", new object[]
            {
                tag,
                QuoteImapString(server.User),
                QuoteImapString(server.Password)
            });
            await ConnectAsync3(previousCommand);

            response = await SendCommandAsync(tag);
            if (string.Compare(response.Name, 0, "OK", 0, "OK".Length, StringComparison.OrdinalIgnoreCase) != 0)
            {
                throw new MailException("0", response.Value);
            }
        }

        /// <summary>
        /// Commands end at CRLF, so stripping every CR and LF keeps a user name or password from
        /// splitting one command into several lines. A null value is returned unchanged.
        /// </summary>
        private static string RemoveLineBreaks(string value)
        {
            if (value == null)
            {
                return value;
            }
            return value.Replace("\r", "").Replace("\n", "");
        }

        private static string QuoteImapString(string value)
        {
            if (value == null)
            {
                value = "";
            }
            // Backslashes are doubled before quotes are escaped, so the backslashes added for
            // quotes are not doubled again. For example, a"b\c becomes "a\"b\\c". A null value
            // becomes "" (two quote characters).
            return "\"" + RemoveLineBreaks(value).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
