// Stand-in (stubs/HttpMailServers) for the Microsoft Graph mail API (https://graph.microsoft.com/v1.0/
// users/{mailbox}/...): JSON over HTTPS with an OAuth Bearer token. It answers the calls the IxneVexMail
// MS Graph engine makes: mailFolders (list, childFolders, get, create, rename, delete), messages of a
// folder or of the mailbox with $filter, $select, $expand of the size property, $top and @odata.nextLink
// paging, a message's MIME ($value), its properties, PATCH of isRead/flag/categories, POST of a MIME
// message (created in Drafts), copy, move and delete, from its StandInMailbox. Errors come back as Graph
// sends them: {"error": {"code", "message"}} with 401, 404 or 400.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace HttpMailServers
{
    public sealed class GraphServer : HttpStandIn
    {
        public readonly StandInFolder Drafts;

        public GraphServer()
        {
            Drafts = Mailbox.AddFolder(Mailbox.Root, "Drafts");
        }

        // The Server string a MailServer takes to reach this stand-in (a value with a slash is used
        // as the per-user base address, which must end in "/").
        public string UserUrl { get { return BaseUrl + "/v1.0/users/" + User + "/"; } }

        private sealed class GraphError : Exception
        {
            public readonly int Status;
            public readonly string Code;
            public GraphError(int status, string code, string message) : base(message) { Status = status; Code = code; }
        }

        protected override void Handle(HttpListenerRequest request, byte[] body, HttpListenerResponse response)
        {
            if (!CheckBearer(request, response, ErrorJson("InvalidAuthenticationToken", "Access token validation failure. Invalid audience.")))
                return;
            string prefix = "/v1.0/users/" + User + "/";
            string path = Regex.Replace(WebUtility.UrlDecode(request.Url.AbsolutePath), "/+", "/");
            try
            {
                if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    throw new GraphError(404, "ErrorInvalidUser", "The requested user '" + path + "' is invalid.");
                string[] parts = path.Substring(prefix.Length).TrimEnd('/').Split('/');
                JsonNode result = Route(request.HttpMethod, parts, request, body, out int status);
                if (result == null)
                {
                    response.StatusCode = status;
                    response.OutputStream.Close();
                }
                else if (result is JsonValue raw && raw.TryGetValue(out string mime))
                    Reply(response, status, "text/plain", mime);
                else
                    Reply(response, status, "application/json", result.ToJsonString());
            }
            catch (GraphError error)
            {
                Reply(response, error.Status, "application/json", ErrorJson(error.Code, error.Message));
            }
            catch (JsonException ex)
            {
                Reply(response, 400, "application/json", ErrorJson("RequestBodyRead", ex.Message));
            }
        }

        private static string ErrorJson(string code, string message)
        {
            return new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message } }.ToJsonString();
        }

        private JsonNode Route(string method, string[] p, HttpListenerRequest request, byte[] body, out int status)
        {
            status = 200;
            var query = request.QueryString;
            if (p[0] == "mailFolders")
            {
                if (p.Length == 1 && method == "GET")
                    return List(Mailbox.Root.Children.Select(FolderJson), query, request);
                if (p.Length == 1 && method == "POST")
                {
                    status = 201;
                    return FolderJson(CreateFolder(Mailbox.Root, body));
                }
                StandInFolder folder = Folder(p[1]);
                if (p.Length == 2 && method == "GET")
                    return FolderJson(folder);
                if (p.Length == 2 && method == "PATCH")
                {
                    folder.Name = (string)Body(body)["displayName"];
                    return FolderJson(folder);
                }
                if (p.Length == 2 && method == "DELETE")
                {
                    Mailbox.RemoveFolder(folder);
                    status = 204;
                    return null;
                }
                if (p.Length == 3 && p[2] == "childFolders" && method == "GET")
                    return List(folder.Children.Select(FolderJson), query, request);
                if (p.Length == 3 && p[2] == "childFolders" && method == "POST")
                {
                    status = 201;
                    return FolderJson(CreateFolder(folder, body));
                }
                if (p.Length == 3 && p[2] == "messages" && method == "GET")
                    return Messages(folder.Mails, query, request);
            }
            else if (p[0] == "messages")
            {
                if (p.Length == 1 && method == "GET")
                    return Messages(Mailbox.AllFolders().Where(f => !f.Public).SelectMany(f => f.Mails), query, request);
                if (p.Length == 1 && method == "POST")
                {
                    // A MIME message, base64 in a text/plain body, becomes a draft.
                    StandInMail created = Mailbox.AddMail(Drafts, Convert.FromBase64String(Encoding.ASCII.GetString(body).Trim()), false);
                    status = 201;
                    return MessageJson(created, null, false);
                }
                StandInMail mail = Mail(p[1], out StandInFolder home);
                if (p.Length == 2 && method == "GET")
                    return MessageJson(mail, query["$select"], false);
                if (p.Length == 2 && method == "PATCH")
                {
                    Patch(mail, Body(body));
                    return MessageJson(mail, null, false);
                }
                if (p.Length == 2 && method == "DELETE")
                {
                    home.Mails.Remove(mail);
                    status = 204;
                    return null;
                }
                if (p.Length == 3 && p[2] == "$value" && method == "GET")
                    return JsonValue.Create(Encoding.UTF8.GetString(mail.Mime));
                if (p.Length == 3 && (p[2] == "copy" || p[2] == "move") && method == "POST")
                {
                    StandInFolder to = Folder((string)Body(body)["destinationId"]);
                    StandInMail result = Mailbox.CopyMail(mail, to);
                    if (p[2] == "move")
                        home.Mails.Remove(mail);
                    status = 201;
                    return MessageJson(result, null, false);
                }
            }
            throw new GraphError(400, "BadRequest", "Unsupported segment type. ODataQuery: " + string.Join("/", p));
        }

        // Property names may come without quotes ({"flag": {flagStatus: "..."}}), as the
        // service's JSON reader accepts them.
        private static JsonObject Body(byte[] body)
        {
            string text = Regex.Replace(Encoding.UTF8.GetString(body), @"([{,]\s*)([A-Za-z_]\w*)\s*:", "$1\"$2\":");
            return JsonNode.Parse(text).AsObject();
        }

        private StandInFolder CreateFolder(StandInFolder parent, byte[] body)
        {
            string name = (string)Body(body)["displayName"];
            if (parent.Children.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new GraphError(409, "ErrorFolderExists", "A folder with the specified name already exists.");
            return Mailbox.AddFolder(parent, name);
        }

        private StandInFolder Folder(string id)
        {
            StandInFolder folder = id.ToLowerInvariant() switch
            {
                "inbox" => Mailbox.Inbox,
                "drafts" => Drafts,
                "msgfolderroot" => Mailbox.Root,
                _ => Mailbox.FindFolder(id),
            };
            if (folder == null || folder.Public)
                throw new GraphError(404, "ErrorItemNotFound", "The specified object was not found in the store.");
            return folder;
        }

        private StandInMail Mail(string id, out StandInFolder folder)
        {
            StandInMail mail = Mailbox.FindMail(id, out folder);
            if (mail == null)
                throw new GraphError(404, "ErrorItemNotFound", "The specified object was not found in the store.");
            return mail;
        }

        private static void Patch(StandInMail mail, JsonObject changes)
        {
            foreach (var change in changes)
            {
                switch (change.Key)
                {
                    case "isRead": mail.Read = change.Value.GetValue<bool>(); break;
                    case "flag": mail.FlagStatus = (string)change.Value["flagStatus"]; break;
                    case "categories": mail.Categories = change.Value.AsArray().Select(c => (string)c).ToList(); break;
                    default: throw new GraphError(400, "ErrorInvalidProperty", "The property '" + change.Key + "' can't be updated.");
                }
                mail.Version++;
            }
        }

        private JsonObject FolderJson(StandInFolder f)
        {
            return new JsonObject
            {
                ["id"] = f.Id,
                ["displayName"] = f.Name,
                ["parentFolderId"] = f.Parent.Id,
                ["childFolderCount"] = f.Children.Count,
                ["unreadItemCount"] = f.Mails.Count(m => !m.Read),
                ["totalItemCount"] = f.Mails.Count,
            };
        }

        private static JsonObject Address(string header)
        {
            Match m = Regex.Match(header, "^\\s*\"?([^\"<]*?)\"?\\s*<([^>]+)>\\s*$");
            string name = m.Success ? m.Groups[1].Value : "";
            string address = m.Success ? m.Groups[2].Value : header.Trim();
            return new JsonObject { ["emailAddress"] = new JsonObject { ["name"] = name, ["address"] = address } };
        }

        private static JsonArray Addresses(string header)
        {
            return new JsonArray(header.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(a => (JsonNode)Address(a)).ToArray());
        }

        private static JsonObject MessageJson(StandInMail mail, string select, bool size)
        {
            JsonObject all = new JsonObject
            {
                ["id"] = mail.Id,
                ["isRead"] = mail.Read,
                ["receivedDateTime"] = mail.Received.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
                ["subject"] = mail.Header("Subject"),
                ["internetMessageId"] = mail.Header("Message-ID"),
                ["from"] = Address(mail.Header("From")),
                ["sender"] = Address(mail.Header("From")),
                ["replyTo"] = new JsonArray(),
                ["toRecipients"] = Addresses(mail.Header("To")),
                ["ccRecipients"] = Addresses(mail.Header("Cc")),
                ["categories"] = new JsonArray(mail.Categories.Select(c => (JsonNode)JsonValue.Create(c)).ToArray()),
                ["flag"] = new JsonObject { ["flagStatus"] = mail.FlagStatus },
                ["internetMessageHeaders"] = new JsonArray(mail.HeaderBlock().Replace("\r\n ", " ").Split("\r\n", StringSplitOptions.RemoveEmptyEntries)
                    .Where(l => l.Contains(':')).Select(l => (JsonNode)new JsonObject { ["name"] = l.Substring(0, l.IndexOf(':')), ["value"] = l.Substring(l.IndexOf(':') + 1).Trim() }).ToArray()),
            };
            JsonObject json = all;
            if (!string.IsNullOrEmpty(select))
            {
                json = new JsonObject { ["id"] = mail.Id };
                foreach (string name in select.Split(','))
                {
                    if (name != "id" && all.ContainsKey(name))
                        json[name] = all[name].DeepClone();
                }
            }
            if (size)
                json["singleValueExtendedProperties"] = new JsonArray(new JsonObject { ["id"] = "Long 0xe08", ["value"] = mail.Mime.Length.ToString(CultureInfo.InvariantCulture) });
            return json;
        }

        private JsonObject List(IEnumerable<JsonNode> items, System.Collections.Specialized.NameValueCollection query, HttpListenerRequest request)
        {
            return Page(items.ToList(), query, request);
        }

        private JsonObject Messages(IEnumerable<StandInMail> mails, System.Collections.Specialized.NameValueCollection query, HttpListenerRequest request)
        {
            string filter = query["$filter"];
            string expand = query["$expand"] ?? "";
            bool size = expand.Contains("singleValueExtendedProperties") && expand.Contains("0x0E08");
            List<JsonNode> items = mails.Where(m => Filter(filter, m)).Select(m => (JsonNode)MessageJson(m, query["$select"], size)).ToList();
            return Page(items, query, request);
        }

        private static JsonObject Page(List<JsonNode> items, System.Collections.Specialized.NameValueCollection query, HttpListenerRequest request)
        {
            int top = int.TryParse(query["$top"], out int t) ? t : 10;
            int skip = int.TryParse(query["$skip"], out int s) ? s : 0;
            JsonObject page = new JsonObject { ["value"] = new JsonArray(items.Skip(skip).Take(top).Select(i => i.DeepClone()).ToArray()) };
            if (skip + top < items.Count)
            {
                string url = request.Url.GetLeftPart(UriPartial.Path) + "?" + string.Join("&", query.AllKeys.Where(k => k != "$skip")
                    .Select(k => k + "=" + Uri.EscapeDataString(query[k]))) + "&$skip=" + (skip + top);
                page["@odata.nextLink"] = url;
            }
            return page;
        }

        // The OData conditions the engine writes, joined with "and": isRead eq true|false,
        // receivedDateTime ge|lt <time>, contains(subject|from/emailAddress/address,'text').
        private static bool Filter(string filter, StandInMail mail)
        {
            if (string.IsNullOrEmpty(filter))
                return true;
            foreach (string condition in Regex.Split(filter, " and "))
            {
                Match m;
                if ((m = Regex.Match(condition, "^isRead eq (true|false)$")).Success)
                {
                    if (mail.Read != (m.Groups[1].Value == "true")) return false;
                }
                else if ((m = Regex.Match(condition, "^receivedDateTime (ge|lt) (\\S+)$")).Success)
                {
                    DateTime at = DateTime.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                    if (m.Groups[1].Value == "ge" ? mail.Received < at : mail.Received >= at) return false;
                }
                else if ((m = Regex.Match(condition, "^contains\\((subject|from/emailAddress/address),'(.*)'\\)$")).Success)
                {
                    string value = m.Groups[1].Value == "subject" ? mail.Header("Subject") : mail.Header("From");
                    if (value.IndexOf(m.Groups[2].Value.Replace("''", "'"), StringComparison.OrdinalIgnoreCase) < 0) return false;
                }
                else
                    throw new GraphError(400, "BadRequest", "Invalid filter clause: " + condition);
            }
            return true;
        }
    }
}
