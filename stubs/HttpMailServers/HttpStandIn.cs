// Stand-in (stubs/HttpMailServers): the HTTP side shared by the mail-server stand-ins: an HttpListener
// on 127.0.0.1 at a free port, the account check the real servers make (HTTP Basic for Exchange,
// a Bearer token for MS Graph and Gmail), and one handler call per request. Each server below holds a
// StandInMailbox and answers from it.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace HttpMailServers
{
    public abstract class HttpStandIn : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        public readonly StandInMailbox Mailbox = new StandInMailbox();
        public string User = "user";
        public string Password = "secret";
        // The OAuth access token the Bearer servers accept.
        public string AccessToken = "token";
        public int Port { get; private set; }
        public int Requests { get; private set; }

        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }

        protected HttpStandIn()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            Task.Run(Loop);
        }

        private async Task Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(context));
            }
        }

        private void Serve(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                byte[] body;
                using (MemoryStream ms = new MemoryStream())
                {
                    context.Request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                lock (Mailbox.Sync)
                {
                    Requests++;
                    Handle(context.Request, body, response);
                }
            }
            catch (Exception ex)
            {
                Reply(response, 500, "text/plain", ex.ToString());
            }
        }

        protected abstract void Handle(HttpListenerRequest request, byte[] body, HttpListenerResponse response);

        // HTTP Basic with the account's user and password; anything else is challenged with 401.
        protected bool CheckBasic(HttpListenerRequest request, HttpListenerResponse response, string realm)
        {
            string auth = request.Headers["Authorization"] ?? "";
            if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                string pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim()));
                if (pair == User + ":" + Password)
                    return true;
            }
            response.AddHeader("WWW-Authenticate", "Basic realm=\"" + realm + "\"");
            Reply(response, 401, "text/html", "<html><body>401 Unauthorized</body></html>");
            return false;
        }

        // An OAuth Bearer token; a wrong or missing one gets 401 with the body the service sends.
        protected bool CheckBearer(HttpListenerRequest request, HttpListenerResponse response, string errorJson)
        {
            string auth = request.Headers["Authorization"] ?? "";
            if (auth == "Bearer " + AccessToken)
                return true;
            response.AddHeader("WWW-Authenticate", "Bearer");
            Reply(response, 401, "application/json", errorJson);
            return false;
        }

        protected static void Reply(HttpListenerResponse response, int status, string contentType, string text)
        {
            Reply(response, status, contentType, Encoding.UTF8.GetBytes(text ?? ""));
        }

        protected static void Reply(HttpListenerResponse response, int status, string contentType, byte[] data)
        {
            response.StatusCode = status;
            if (contentType != null)
                response.ContentType = contentType;
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
            response.OutputStream.Close();
        }

        public void Dispose()
        {
            listener.Stop();
            listener.Close();
        }
    }
}
