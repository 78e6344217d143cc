using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Networking;
using Windows.Networking.Sockets;

namespace IxneVexMail
{
        internal sealed partial class MailClient2 : IMailClient
        {
                private static void OnResponseReceived(IAsyncResult asynchronousResult)
                {
                    WebRequestState requestState = (WebRequestState)asynchronousResult.AsyncState;
                    try
                    {
                        requestState.Response = (HttpWebResponse)requestState.Request.EndGetResponse(asynchronousResult);
                        if (requestState.InitialBufferSize < 8192)
                        {
                            requestState.InitialBufferSize = 8192 + 1024;
                        }
                        requestState.Buffer = new byte[requestState.InitialBufferSize];
                        requestState.BytesRead = 0;

                        requestState.RequestStream = requestState.Response.GetResponseStream();
                    }
                    catch (Exception ex)
                    {
                        requestState.Failure = ex;
                        requestState.CompletedEvent.Set();
                    }
                }

        private async Task<IList<MailFolder>> GetHeadersAsync(CancellationToken token)
        {
            this.cancellationToken = token;
            return await GetPublicFoldersAsync();
        }

        private async Task DisconnectAsync(CancellationToken token)
        {
            this.cancellationToken = token;
            await HandleErrorAsync(null, null);
        }

        private async Task<IList<MailFolder>> ListHeadersAsync(CancellationToken token)
        {
            return await LoadFoldersAsync();
        }

        private async Task<IList<MailInfo>> GetMailItemsAsync(CancellationToken token)
        {
            return await GetMailInfosInternalAsync();
        }

        private async Task<int> GetCountAsync(CancellationToken token)
        {
            switch (connectionSettings.Protocol)
            {
                case ServerProtocol2.Pop3:
                    return await LoadMailCountAsync();
                case ServerProtocol2.ExchangeEWS:
                    return await LoadUnreadCountAsync();
                case ServerProtocol2.ExchangeWebDAV:
                    return await LoadDeletedCountAsync();
                default:
                    return await LoadFlaggedCountAsync();
            }
        }

        private async Task OpenAsync(CancellationToken token)
        {
            await LogoutInternalAsync();
        }

        private async Task StartSessionAsync(CancellationToken token)
        {
            await ExpungeInternalAsync();
        }

        private async Task PrepareAsync(CancellationToken token)
        {
            await QuitInternalAsync();
        }

        private async Task FinishAsync(CancellationToken token)
        {
            await ResetInternalAsync();
        }

        private async Task StoreAsync(CancellationToken token)
        {
            this.cancellationToken = token;
            await NoOperationAsync();
        }
        private class CommandResponse
        {
            public string UserName = "";
            public string Password = "";
        }

        private async Task<IList<MailFolder>> GetPublicFoldersAsync()
        {
            int y;
            int EmailCount;

            List<MailFolder> lstMails;

            lstMails = await GetFoldersAsync2(connectionSettings, "", null);

            EmailCount = lstMails.Count;

            List<MailFolder> copiedEMails = new List<MailFolder>();

            for (y = 0; y < EmailCount; y++)
            {
                copiedEMails.Add(lstMails[y]);
            }

            return copiedEMails;
        }
        private sealed class ConnectOperation
        {
            public MailClient2 owner;
            public AccountSettings config;
            public async Task RunAsync(CancellationToken token)
            {
                owner.cancellationToken = token;
                await owner.ConnectCoreAsync(config);
            }
        }
        private async Task ConnectCoreAsync(AccountSettings settings)
        {
            bool upgradeFirst;
            CancellationTokenSource ConnectCancel;

            this.isReady = false;
            this.connectionSettings = settings.Copy();
            this.isSecure = false;
            this.isBusy = false;
            this.isAuthenticated = false;

            this.cookies = null;

            if (settings.Protocol == ServerProtocol2.ExchangeEWS)
            {
                this.isCommandPending = false;
                this.mailInfoCache = await GetItemsAsync(settings, "", null, SearchFilter.All);

                this.isCommandPending = true;

                this.isAuthenticated = true;
                return;
            }

            if (settings.Protocol == ServerProtocol2.ExchangeWebDAV)
            {
                bool reAuth = false;

                try
                {
                    this.isCommandPending = false;

                    this.mailInfoCache = await GetMailItemsAsync(settings, "", null, SearchFilter.All);

                    this.isCommandPending = true;

                    this.isAuthenticated = true;
                }
                catch (WebException ex)
                {
                    HttpWebResponse response = (HttpWebResponse)ex.Response;
                    if (response == null || (int)response.StatusCode != 440)
                    {
                        throw;
                    }
                    reAuth = true;
                }

                if (reAuth == true)
                {
                    await ConfigureAsync(settings);

                    this.isCommandPending = false;
                    this.mailInfoCache = await GetMailItemsAsync(settings, "", null, SearchFilter.All);

                    this.isCommandPending = true;

                    this.isAuthenticated = true;
                }

                return;
            }

            await SetServerAsync(settings);

            if (settings.SSLConnection == false)
            {
                await SendCommandAsync(null, "", null);
            }
            else
            {
                upgradeFirst = true;
                if (settings.SSLType == SslConnectionType.ConnectTLS)
                {
                    upgradeFirst = false;
                }
                else if (settings.SSLType == SslConnectionType.ConnectAUTO)
                {
                    if ((settings.Protocol == ServerProtocol2.Pop3 && settings.Port == 110) ||
                        (settings.Protocol == ServerProtocol2.Imap4 && settings.Port == 143))
                    {
                        upgradeFirst = false;
                    }
                }

                var ssl = EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.securingTokens).InvocationList;

                ssl?.Invoke(this, new ConnectionEventArgs() { Status = "Securing" });

                if (upgradeFirst)
                {
                    ConnectCancel = new CancellationTokenSource();
                    try
                    {
                        ConnectCancel.CancelAfter(this.connectTimeout * 1000);
                        if (this.cancellationToken == CancellationToken.None)
                        {
                            await this.socket.UpgradeToSslAsync(SocketProtectionLevel.Tls12, new HostName(connectionSettings.Server)).AsTask(ConnectCancel.Token);
                        }
                        else
                        {
                            var all = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationToken, ConnectCancel.Token);
                            await this.socket.UpgradeToSslAsync(SocketProtectionLevel.Tls12, new HostName(connectionSettings.Server)).AsTask(all.Token);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        if (ConnectCancel.IsCancellationRequested)
                        {
                            throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                        }
                        else
                        {
                            throw new Exception("Operation was cancelled!");
                        }
                    }

                    await SendCommandAsync(null, "", null);

                    ConnectCancel = null;
                }
                else
                {
                    await SendCommandAsync(null, "", null);

                    await ReportErrorAsync(null, null, null, "");

                    ConnectCancel = new CancellationTokenSource();

                    try
                    {
                        ConnectCancel.CancelAfter(this.connectTimeout * 1000);
                        if (this.cancellationToken == CancellationToken.None)
                        {
                            await this.socket.UpgradeToSslAsync(SocketProtectionLevel.Tls12, new HostName(connectionSettings.Server)).AsTask(ConnectCancel.Token);
                        }
                        else
                        {
                            var all = CancellationTokenSource.CreateLinkedTokenSource(this.cancellationToken, ConnectCancel.Token);
                            await this.socket.UpgradeToSslAsync(SocketProtectionLevel.Tls12, new HostName(connectionSettings.Server)).AsTask(all.Token);
                        }
                    }
                    catch (TaskCanceledException)
                    {
                        if (ConnectCancel.IsCancellationRequested)
                        {
                            throw new Exception("A connection attempt failed because the connected party did not properly respond after a period of time, or established connection failed because connected host has failed to respond. (Exception from HRESULT: 0x8007274c)");
                        }
                        else
                        {
                            throw new Exception("Operation was cancelled!");
                        }
                    }

                    ConnectCancel = null;
                }
            }

            await LoginAsync(settings, null);
            var authorized = EventRegistrationTokenTable<EventHandler<ConnectionEventArgs>>.GetOrCreateEventRegistrationTokenTable(ref this.authorizedTokens).InvocationList;

            authorized?.Invoke(this, new ConnectionEventArgs() { Status = "Authorized" });

            if (connectionSettings.Protocol != ServerProtocol2.Pop3)
            {
                await DisconnectAsync(null, null, null, null);
            }
        }
    }
}
