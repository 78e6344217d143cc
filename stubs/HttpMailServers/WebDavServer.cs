// Stand-in (stubs/HttpMailServers) for an Exchange 2000/2003 mailbox over WebDAV (/exchange/{user}/):
// each folder is a collection and each mail a message/rfc822 resource under it. It answers the methods
// the IxneVexMail WebDAV engine sends: SEARCH (Exchange SQL: the child folders of a folder with
// "hierarchical traversal", a folder's visible count, a folder's mails with their read state and size,
// filtered by the WHERE terms the engine writes, a page of them by its Range: rows header), PROPFIND
// (a folder's href, name and sub-folder flag; a mail's header properties), PROPPATCH
// (urn:schemas:httpmail:read), GET (the MIME source), PUT, COPY and MOVE (Destination header; MOVE of
// a folder renames it), DELETE and MKCOL, from its StandInMailbox, answering 207 Multi-Status (206
// for a page) in the DAV: XML the Exchange server writes.
// Authentication is HTTP Basic, or, with FormsLogin on, Outlook Web Access forms login: a POST to
// /exchweb/bin/auth/owaauth.dll sets the sessionid and cadata cookies, and any request without a live
// session gets 440 Login Timeout (ExpireSessions ends the live ones).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace HttpMailServers
{
    public sealed class WebDavServer : HttpStandIn
    {
        private readonly HashSet<string> sessions = new HashSet<string>();

        // Outlook Web Access forms login instead of HTTP Basic.
        public bool FormsLogin;

        // The Server string a MailServer takes to reach this stand-in (the engine appends the user).
        public string ExchangeUrl { get { return BaseUrl + "/exchange/"; } }

        public void ExpireSessions()
        {
            lock (Mailbox.Sync)
                sessions.Clear();
        }

        protected override void Handle(HttpListenerRequest request, byte[] body, HttpListenerResponse response)
        {
            string path = request.Url.AbsolutePath;
            if (FormsLogin)
            {
                if (path.Equals("/exchweb/bin/auth/owaauth.dll", StringComparison.OrdinalIgnoreCase) && request.HttpMethod == "POST")
                {
                    OwaLogin(body, response);
                    return;
                }
                Cookie session = request.Cookies["sessionid"];
                if (session == null || !sessions.Contains(session.Value))
                {
                    Reply(response, 440, "text/html", "<html><body>440 Login Timeout</body></html>");
                    return;
                }
            }
            else if (!CheckBasic(request, response, "Exchange"))
                return;

            string root = "/exchange/" + User;
            string relative = WebUtility.UrlDecode(path);
            if (!relative.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                Reply(response, 404, "text/html", "<html><body>404 Not Found</body></html>");
                return;
            }
            string[] segments = relative.Substring(root.Length).Split('/', StringSplitOptions.RemoveEmptyEntries);
            string xml = Encoding.UTF8.GetString(body);

            // A path names a folder, or a mail in the folder named by all but its last segment.
            StandInFolder folder = Resolve(segments);
            StandInMail mail = null;
            StandInFolder home = null;
            if (folder == null && segments.Length > 0)
            {
                home = Resolve(segments.Take(segments.Length - 1).ToArray());
                if (home != null)
                    mail = home.Mails.FirstOrDefault(m => m.Id == segments[segments.Length - 1]);
            }

            switch (request.HttpMethod)
            {
                case "SEARCH" when folder != null:
                    Search(folder, xml, request.Headers["Range"], response);
                    return;
                case "PROPFIND" when folder != null:
                    MultiStatus(response, new[] { FolderResponse(folder, false) });
                    return;
                case "PROPFIND" when mail != null:
                    MultiStatus(response, new[] { MailHeaderResponse(home, mail) });
                    return;
                case "PROPPATCH" when mail != null:
                    Match read = Regex.Match(xml, @"<\w+:read>(\d)</\w+:read>");
                    if (read.Success)
                        mail.Read = read.Groups[1].Value != "0";
                    MultiStatus(response, new[] { "<a:response><a:href>" + Href(home, mail) + "</a:href><a:propstat><a:status>HTTP/1.1 200 OK</a:status><a:prop><d:read/></a:prop></a:propstat></a:response>" });
                    return;
                case "GET" when mail != null:
                    Reply(response, 200, "message/rfc822", mail.Mime);
                    return;
                case "PUT" when home != null && mail == null:
                    Mailbox.AddMail(home, body, false).Id = segments[segments.Length - 1];
                    Reply(response, 201, "text/html", "<body><h1>Resource created</h1></body>");
                    return;
                case "COPY" when mail != null:
                case "MOVE" when mail != null:
                    if (!Destination(request, out StandInFolder to, out string name) || to == null)
                    {
                        Reply(response, 409, "text/html", "<body>409 Conflict</body>");
                        return;
                    }
                    Mailbox.CopyMail(mail, to).Id = name;
                    if (request.HttpMethod == "MOVE")
                        home.Mails.Remove(mail);
                    Reply(response, 201, "text/html", "<body><h1>Resource created</h1></body>");
                    return;
                case "MOVE" when folder != null && folder.Parent != null:
                    if (!Destination(request, out StandInFolder parent, out string newName) || parent == null)
                    {
                        Reply(response, 409, "text/html", "<body>409 Conflict</body>");
                        return;
                    }
                    folder.Parent.Children.Remove(folder);
                    folder.Parent = parent;
                    folder.Name = newName;
                    parent.Children.Add(folder);
                    Reply(response, 201, "text/html", "<body><h1>Resource created</h1></body>");
                    return;
                case "DELETE" when mail != null:
                    home.Mails.Remove(mail);
                    Reply(response, 200, "text/html", "");
                    return;
                case "DELETE" when folder != null && folder.Parent != null:
                    Mailbox.RemoveFolder(folder);
                    Reply(response, 200, "text/html", "");
                    return;
                case "MKCOL" when folder == null && home != null:
                    Mailbox.AddFolder(home, segments[segments.Length - 1]);
                    Reply(response, 201, "text/html", "<body><h1>Resource created</h1></body>");
                    return;
                case "MKCOL" when folder != null:
                    Reply(response, 405, "text/html", "<body>405 Method Not Allowed: the collection exists</body>");
                    return;
            }
            Reply(response, 404, "text/html", "<html><body>404 Resource Not Found</body></html>");
        }

        private void OwaLogin(byte[] body, HttpListenerResponse response)
        {
            Dictionary<string, string> form = Encoding.UTF8.GetString(body).Split('&')
                .Select(p => p.Split('=', 2)).ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
            if (form.GetValueOrDefault("username") == User && form.GetValueOrDefault("password") == Password)
            {
                string id = Guid.NewGuid().ToString("N");
                sessions.Add(id);
                response.AppendHeader("Set-Cookie", "sessionid=" + id + "; path=/");
                response.AppendHeader("Set-Cookie", "cadata=" + Convert.ToBase64String(Encoding.UTF8.GetBytes(User)) + "; path=/");
            }
            // A failed login gets the login page again, without cookies.
            Reply(response, 200, "text/html", "<html><body>Outlook Web Access</body></html>");
        }

        private StandInFolder Resolve(string[] segments)
        {
            StandInFolder folder = Mailbox.Root;
            foreach (string segment in segments)
            {
                folder = folder.Children.FirstOrDefault(f => string.Equals(f.Name, segment, StringComparison.OrdinalIgnoreCase));
                if (folder == null)
                    return null;
            }
            return folder;
        }

        private bool Destination(HttpListenerRequest request, out StandInFolder folder, out string name)
        {
            folder = null;
            name = null;
            string destination = request.Headers["Destination"];
            if (string.IsNullOrEmpty(destination))
                return false;
            string[] segments = WebUtility.UrlDecode(new Uri(destination).AbsolutePath).Substring(("/exchange/" + User).Length).Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length == 0)
                return false;
            folder = Resolve(segments.Take(segments.Length - 1).ToArray());
            name = segments[segments.Length - 1];
            return true;
        }

        private string FolderUrl(StandInFolder folder)
        {
            List<string> names = new List<string>();
            for (StandInFolder f = folder; f.Parent != null; f = f.Parent)
                names.Insert(0, Uri.EscapeDataString(f.Name));
            return ExchangeUrl + User + "/" + string.Concat(names.Select(n => n + "/"));
        }

        private string Href(StandInFolder folder, StandInMail mail)
        {
            return FolderUrl(folder) + Uri.EscapeDataString(mail.Id);
        }

        private string FolderResponse(StandInFolder folder, bool withInbox)
        {
            return "<a:response><a:href>" + FolderUrl(folder) + "</a:href><a:propstat><a:status>HTTP/1.1 200 OK</a:status><a:prop>"
                + (withInbox ? "<d:inbox>" + FolderUrl(Mailbox.Inbox) + "</d:inbox>" : "")
                + "<a:href>" + FolderUrl(folder) + "</a:href><a:displayname>" + SecurityElement.Escape(folder.Name) + "</a:displayname>"
                + "<a:hassubs b:dt=\"boolean\">" + (folder.Children.Count > 0 ? "1" : "0") + "</a:hassubs></a:prop></a:propstat></a:response>";
        }

        private string MailHeaderResponse(StandInFolder folder, StandInMail mail)
        {
            return "<a:response><a:href>" + Href(folder, mail) + "</a:href><a:propstat><a:status>HTTP/1.1 200 OK</a:status><a:prop>"
                + "<e:x007d001e>" + SecurityElement.Escape(mail.HeaderBlock()) + "</e:x007d001e>"
                + "<d:subject>" + SecurityElement.Escape(mail.Header("Subject")) + "</d:subject>"
                + "</a:prop></a:propstat></a:response>";
        }

        private void Search(StandInFolder folder, string xml, string range, HttpListenerResponse response)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);
            string sql = doc.GetElementsByTagName("sql", "DAV:")[0].InnerText;

            if (sql.Contains("hierarchical traversal"))
            {
                bool withInbox = sql.Contains("urn:schemas:httpmail:inbox");
                MultiStatus(response, folder.Children.Select(f => FolderResponse(f, withInbox)));
            }
            else if (sql.Contains("\"DAV:visiblecount\""))
            {
                MultiStatus(response, new[] { "<a:response><a:href>" + FolderUrl(folder) + "</a:href><a:propstat><a:status>HTTP/1.1 200 OK</a:status><a:prop><a:visiblecount b:dt=\"int\">"
                    + folder.Mails.Count + "</a:visiblecount></a:prop></a:propstat></a:response>" });
            }
            else
            {
                List<StandInMail> mails = folder.Mails.Where(m => Where(sql, m)).ToList();
                // "Range: rows=a-b" (zero-based, b inclusive; "a-" to the end) asks for a page of the
                // rows: 206 with Content-Range "rows a-b; total=n".
                Match rows = Regex.Match(range ?? "", @"^rows=(\d+)-(\d*)$");
                int status = 207;
                if (rows.Success)
                {
                    int first = int.Parse(rows.Groups[1].Value), last = Math.Min(rows.Groups[2].Value == "" ? int.MaxValue : int.Parse(rows.Groups[2].Value), mails.Count - 1);
                    response.AddHeader("Content-Range", "rows " + first + "-" + last + "; total=" + mails.Count);
                    mails = mails.Skip(first).Take(last - first + 1).ToList();
                    status = 206;
                }
                MultiStatus(response, mails.Select(m => "<a:response><a:href>" + Href(folder, m) + "</a:href><a:propstat><a:status>HTTP/1.1 200 OK</a:status><a:prop>"
                    + "<a:href>" + Href(folder, m) + "</a:href><a:displayname>" + SecurityElement.Escape(m.Id) + "</a:displayname>"
                    + "<d:read b:dt=\"boolean\">" + (m.Read ? "1" : "0") + "</d:read>"
                    + "<e:x0e080003 b:dt=\"int\">" + m.Mime.Length + "</e:x0e080003></a:prop></a:propstat></a:response>"), status);
            }
        }

        // The WHERE terms the engine writes after its fixed ones: the read state, the received
        // date, and LIKE on subject and sender.
        private static bool Where(string sql, StandInMail mail)
        {
            foreach (Match m in Regex.Matches(sql, "\"urn:schemas:httpmail:read\" = (true|false)"))
                if (mail.Read != (m.Groups[1].Value == "true")) return false;
            foreach (Match m in Regex.Matches(sql, "\"urn:schemas:httpmail:datereceived\" (>=|<) CAST\\(\"([^\"]+)\" as 'dateTime'\\)"))
            {
                DateTime at = DateTime.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                if (m.Groups[1].Value == ">=" ? mail.Received < at : mail.Received >= at) return false;
            }
            foreach (Match m in Regex.Matches(sql, "\"urn:schemas:httpmail:(subject|from)\" LIKE '%((?:[^']|'')*)%'"))
                if (mail.Header(m.Groups[1].Value).IndexOf(m.Groups[2].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase) < 0) return false;
            return true;
        }

        private static void MultiStatus(HttpListenerResponse response, IEnumerable<string> responses, int status = 207)
        {
            Reply(response, status, "text/xml", "<?xml version=\"1.0\"?><a:multistatus xmlns:b=\"urn:uuid:c2f41010-65b3-11d1-a29f-00aa00c14882/\" xmlns:a=\"DAV:\" "
                + "xmlns:d=\"urn:schemas:httpmail:\" xmlns:e=\"http://schemas.microsoft.com/mapi/proptag/\">" + string.Concat(responses) + "</a:multistatus>");
        }
    }
}
