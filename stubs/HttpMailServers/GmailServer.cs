// Stand-in (stubs/HttpMailServers) for the Gmail REST API (https://gmail.googleapis.com/gmail/v1/
// users/{user}/...): JSON with an OAuth Bearer token. Gmail files mail under labels, not folders: each
// message carries label ids (INBOX, UNREAD and the user's own labels). It answers the calls the
// IxneVexMail Gmail engine makes: labels (list, get with counts, create, rename, delete), messages.list
// with labelIds, the search words q (is:unread, is:read, after:, before:, subject:(), from:()) and
// nextPageToken paging, messages.get in the minimal, metadata and raw formats, messages.insert (raw
// base64url), messages.modify (add and remove label ids) and messages.delete, from the messages it
// holds. Errors come back as Google sends them: {"error": {"code", "message", "status"}}.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace HttpMailServers
{
    public sealed class GmailServer : HttpStandIn
    {
        public sealed class Label
        {
            public string Id;
            public string Name;
            public bool System;
        }

        public sealed class Message
        {
            public StandInMail Mail;
            public HashSet<string> LabelIds = new HashSet<string>();
        }

        private int nextLabel = 1;
        public readonly List<Label> Labels = new List<Label>();
        public readonly List<Message> Messages = new List<Message>();

        public GmailServer()
        {
            foreach (string id in new[] { "INBOX", "SENT", "DRAFT", "SPAM", "TRASH", "UNREAD", "STARRED", "IMPORTANT" })
                Labels.Add(new Label { Id = id, Name = id, System = true });
        }

        // The Server string a MailServer takes to reach this stand-in (a value with a slash is used
        // as the per-user base address, which must end in "/").
        public string UserUrl { get { return BaseUrl + "/gmail/v1/users/" + User + "/"; } }

        public Label AddLabel(string name)
        {
            Label label = new Label { Id = "Label_" + nextLabel++, Name = name };
            Labels.Add(label);
            return label;
        }

        public Message AddMessage(string mime, params string[] labelIds)
        {
            Message message = new Message { Mail = Mailbox.AddMail(Mailbox.Inbox, mime) };
            message.LabelIds.UnionWith(labelIds);
            Messages.Add(message);
            return message;
        }

        public IEnumerable<Message> Labelled(string labelId)
        {
            return Messages.Where(m => m.LabelIds.Contains(labelId));
        }

        private sealed class GmailError : Exception
        {
            public readonly int Status;
            public GmailError(int status, string message) : base(message) { Status = status; }
        }

        protected override void Handle(HttpListenerRequest request, byte[] body, HttpListenerResponse response)
        {
            if (!CheckBearer(request, response, ErrorJson(401, "Request had invalid authentication credentials. Expected OAuth 2 access token.", "UNAUTHENTICATED")))
                return;
            string prefix = "/gmail/v1/users/" + User + "/";
            string path = Regex.Replace(WebUtility.UrlDecode(request.Url.AbsolutePath), "/+", "/");
            try
            {
                if (!path.StartsWith(prefix, StringComparison.Ordinal))
                    throw new GmailError(404, "Requested entity was not found.");
                string[] p = path.Substring(prefix.Length).TrimEnd('/').Split('/');
                JsonNode result = Route(request.HttpMethod, p, request, body, out int status);
                if (result == null)
                {
                    response.StatusCode = status;
                    response.OutputStream.Close();
                }
                else
                    Reply(response, status, "application/json; charset=UTF-8", result.ToJsonString());
            }
            catch (GmailError error)
            {
                Reply(response, error.Status, "application/json; charset=UTF-8", ErrorJson(error.Status, error.Message, error.Status == 404 ? "NOT_FOUND" : "INVALID_ARGUMENT"));
            }
            catch (Exception ex) when (ex is FormatException || ex is System.Text.Json.JsonException)
            {
                Reply(response, 400, "application/json; charset=UTF-8", ErrorJson(400, "Invalid JSON payload received. " + ex.Message, "INVALID_ARGUMENT"));
            }
        }

        private static string ErrorJson(int code, string message, string status)
        {
            return new JsonObject { ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["status"] = status } }.ToJsonString();
        }

        private JsonNode Route(string method, string[] p, HttpListenerRequest request, byte[] body, out int status)
        {
            status = 200;
            if (p[0] == "labels")
            {
                if (p.Length == 1 && method == "GET")
                    return new JsonObject { ["labels"] = new JsonArray(Labels.Select(l => (JsonNode)LabelJson(l, false)).ToArray()) };
                if (p.Length == 1 && method == "POST")
                {
                    string name = (string)JsonNode.Parse(body)["name"];
                    if (Labels.Any(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase)))
                        throw new GmailError(409, "Label name exists or conflicts");
                    return LabelJson(AddLabel(name), false);
                }
                Label label = FindLabel(p[1]);
                if (p.Length == 2 && method == "GET")
                    return LabelJson(label, true);
                if (p.Length == 2 && (method == "PATCH" || method == "PUT") && !label.System)
                {
                    label.Name = (string)JsonNode.Parse(body)["name"];
                    return LabelJson(label, false);
                }
                if (p.Length == 2 && method == "DELETE" && !label.System)
                {
                    Labels.Remove(label);
                    foreach (Message m in Messages)
                        m.LabelIds.Remove(label.Id);
                    status = 204;
                    return null;
                }
                throw new GmailError(400, "Invalid label operation");
            }
            if (p[0] == "messages")
            {
                var query = request.QueryString;
                if (p.Length == 1 && method == "GET")
                    return List(query);
                if (p.Length == 1 && method == "POST")
                {
                    JsonNode insert = JsonNode.Parse(body);
                    byte[] mime = FromBase64Url((string)insert["raw"]);
                    Message message = new Message { Mail = Mailbox.AddMail(Mailbox.Inbox, mime, false) };
                    foreach (JsonNode id in insert["labelIds"]?.AsArray() ?? new JsonArray())
                        message.LabelIds.Add(FindLabel((string)id).Id);
                    Messages.Add(message);
                    return MessageJson(message, "minimal");
                }
                Message found = Messages.FirstOrDefault(m => m.Mail.Id == p[1]) ?? throw new GmailError(404, "Requested entity was not found.");
                if (p.Length == 2 && method == "GET")
                    return MessageJson(found, query["format"] ?? "full");
                if (p.Length == 2 && method == "DELETE")
                {
                    Messages.Remove(found);
                    status = 204;
                    return null;
                }
                if (p.Length == 3 && p[2] == "modify" && method == "POST")
                {
                    JsonNode modify = JsonNode.Parse(body);
                    List<string> add = (modify["addLabelIds"]?.AsArray() ?? new JsonArray()).Select(n => FindLabel((string)n).Id).ToList();
                    List<string> remove = (modify["removeLabelIds"]?.AsArray() ?? new JsonArray()).Select(n => FindLabel((string)n).Id).ToList();
                    found.LabelIds.ExceptWith(remove);
                    found.LabelIds.UnionWith(add);
                    return MessageJson(found, "minimal");
                }
            }
            throw new GmailError(404, "Requested entity was not found.");
        }

        private Label FindLabel(string id)
        {
            return Labels.FirstOrDefault(l => l.Id == id) ?? throw new GmailError(400, "Invalid label: " + id);
        }

        private JsonObject LabelJson(Label label, bool counts)
        {
            JsonObject json = new JsonObject { ["id"] = label.Id, ["name"] = label.Name, ["type"] = label.System ? "system" : "user" };
            if (counts)
            {
                json["messagesTotal"] = Labelled(label.Id).Count();
                json["messagesUnread"] = Labelled(label.Id).Count(m => m.LabelIds.Contains("UNREAD"));
            }
            return json;
        }

        private JsonObject MessageJson(Message message, string format)
        {
            JsonObject json = new JsonObject
            {
                ["id"] = message.Mail.Id,
                ["threadId"] = message.Mail.Id,
                ["labelIds"] = new JsonArray(message.LabelIds.Select(l => (JsonNode)JsonValue.Create(l)).ToArray()),
                ["snippet"] = "",
                ["sizeEstimate"] = message.Mail.Mime.Length,
                ["internalDate"] = new DateTimeOffset(message.Mail.Received).ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
            };
            if (format == "raw")
                json["raw"] = Convert.ToBase64String(message.Mail.Mime).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            else if (format == "metadata" || format == "full")
            {
                JsonArray headers = new JsonArray();
                foreach (string line in message.Mail.HeaderBlock().Replace("\r\n ", " ").Replace("\r\n\t", " ").Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                {
                    int colon = line.IndexOf(':');
                    if (colon > 0)
                        headers.Add(new JsonObject { ["name"] = line.Substring(0, colon), ["value"] = line.Substring(colon + 1).Trim() });
                }
                json["payload"] = new JsonObject { ["mimeType"] = "text/plain", ["headers"] = headers };
            }
            return json;
        }

        private JsonObject List(System.Collections.Specialized.NameValueCollection query)
        {
            IEnumerable<Message> messages = Messages;
            foreach (string labelId in (query["labelIds"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                string id = FindLabel(labelId).Id;
                messages = messages.Where(m => m.LabelIds.Contains(id));
            }
            foreach (Match word in Regex.Matches(query["q"] ?? "", @"(\w+):(\([^)]*\)|\S+)"))
            {
                string key = word.Groups[1].Value;
                string value = word.Groups[2].Value.Trim('(', ')');
                messages = key switch
                {
                    "is" when value == "unread" => messages.Where(m => m.LabelIds.Contains("UNREAD")),
                    "is" when value == "read" => messages.Where(m => !m.LabelIds.Contains("UNREAD")),
                    "after" => messages.Where(m => new DateTimeOffset(m.Mail.Received).ToUnixTimeSeconds() > long.Parse(value, CultureInfo.InvariantCulture)),
                    "before" => messages.Where(m => new DateTimeOffset(m.Mail.Received).ToUnixTimeSeconds() < long.Parse(value, CultureInfo.InvariantCulture)),
                    "subject" => messages.Where(m => m.Mail.Header("Subject").IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0),
                    "from" => messages.Where(m => m.Mail.Header("From").IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0),
                    _ => throw new GmailError(400, "Invalid search operator: " + key),
                };
            }
            List<Message> all = messages.ToList();
            int max = int.TryParse(query["maxResults"], out int n) ? n : 100;
            int start = int.TryParse(query["pageToken"], out int t) ? t : 0;
            List<Message> page = all.Skip(start).Take(max).ToList();
            JsonObject json = new JsonObject { ["resultSizeEstimate"] = all.Count };
            if (page.Count > 0)
                json["messages"] = new JsonArray(page.Select(m => (JsonNode)new JsonObject { ["id"] = m.Mail.Id, ["threadId"] = m.Mail.Id }).ToArray());
            if (start + page.Count < all.Count)
                json["nextPageToken"] = (start + page.Count).ToString(CultureInfo.InvariantCulture);
            return json;
        }

        private static byte[] FromBase64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
