// Stand-in (stubs/HttpMailServers) for an Exchange server's Web Services endpoint (EWS,
// /ews/exchange.asmx): SOAP 1.1 over HTTP POST with Basic authentication. It answers the operations
// the IxneVexMail EWS engine sends (FindFolder, GetFolder, CreateFolder, DeleteFolder, UpdateFolder,
// FindItem with paging and restrictions, GetItem, CreateItem, CopyItem, MoveItem, DeleteItem,
// UpdateItem) from its StandInMailbox, mailbox and public folders alike, in the response shapes of the
// EWS messages/types schemas. An unknown id gets the EWS error response (ErrorItemNotFound /
// ErrorFolderNotFound); a request it cannot read or an operation it does not hold gets a SOAP fault
// (HTTP 500), as Exchange answers them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace HttpMailServers
{
    public sealed class EwsServer : HttpStandIn
    {
        private const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";

        // The Server string a MailServer takes to reach this stand-in (the engine adds nothing to a
        // value that holds a slash and starts with http).
        public string ServiceUrl { get { return BaseUrl + "/ews/exchange.asmx"; } }

        private sealed class EwsError : Exception
        {
            public readonly string Code;
            public EwsError(string code, string text) : base(text) { Code = code; }
        }

        protected override void Handle(HttpListenerRequest request, byte[] body, HttpListenerResponse response)
        {
            if (!CheckBasic(request, response, "EWS"))
                return;
            if (request.HttpMethod != "POST" || !request.Url.AbsolutePath.Equals("/ews/exchange.asmx", StringComparison.OrdinalIgnoreCase))
            {
                Reply(response, 404, "text/html", "<html><body>404 Not Found</body></html>");
                return;
            }

            XmlElement operation;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(Encoding.UTF8.GetString(body));
                XmlElement soapBody = Child(doc.DocumentElement, "Body");
                operation = soapBody == null ? null : soapBody.ChildNodes.OfType<XmlElement>().FirstOrDefault();
                if (operation == null)
                    throw new XmlException("The request has no SOAP body.");
            }
            catch (XmlException ex)
            {
                Fault(response, "a:ErrorSchemaValidation", "The request failed schema validation: " + ex.Message);
                return;
            }

            string name = operation.LocalName;
            string payload;
            try
            {
                switch (name)
                {
                    case "FindFolder": payload = FindFolder(operation); break;
                    case "GetFolder": payload = GetFolder(operation); break;
                    case "CreateFolder": payload = CreateFolder(operation); break;
                    case "DeleteFolder": payload = DeleteFolder(operation); break;
                    case "UpdateFolder": payload = UpdateFolder(operation); break;
                    case "FindItem": payload = FindItem(operation); break;
                    case "GetItem": payload = GetItem(operation); break;
                    case "CreateItem": payload = CreateItem(operation); break;
                    case "CopyItem": payload = CopyOrMove(operation, false); break;
                    case "MoveItem": payload = CopyOrMove(operation, true); break;
                    case "DeleteItem": payload = DeleteItem(operation); break;
                    case "UpdateItem": payload = UpdateItem(operation); break;
                    default:
                        Fault(response, "a:ErrorInvalidRequest", "The request is invalid: operation " + name + " is not served.");
                        return;
                }
            }
            catch (EwsError error)
            {
                Reply(response, 200, "text/xml; charset=utf-8", Envelope(name, "Error",
                    "<m:MessageText>" + SecurityElement.Escape(error.Message) + "</m:MessageText><m:ResponseCode>" + error.Code + "</m:ResponseCode><m:DescriptiveLinkKey>0</m:DescriptiveLinkKey>"));
                return;
            }

            Reply(response, 200, "text/xml; charset=utf-8", Envelope(name, "Success", "<m:ResponseCode>NoError</m:ResponseCode>" + payload));
        }

        private static string Envelope(string operation, string responseClass, string inner)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Header><h:ServerVersionInfo MajorVersion=\"15\" MinorVersion=\"0\" xmlns:h=\"" + Types + "\"/></s:Header>"
                + "<s:Body><m:" + operation + "Response xmlns:m=\"" + Messages + "\" xmlns:t=\"" + Types + "\"><m:ResponseMessages>"
                + "<m:" + operation + "ResponseMessage ResponseClass=\"" + responseClass + "\">" + inner + "</m:" + operation + "ResponseMessage>"
                + "</m:ResponseMessages></m:" + operation + "Response></s:Body></s:Envelope>";
        }

        private static void Fault(HttpListenerResponse response, string code, string text)
        {
            Reply(response, 500, "text/xml; charset=utf-8", "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault>"
                + "<faultcode xmlns:a=\"" + Types + "\">" + code + "</faultcode><faultstring xml:lang=\"en-US\">" + SecurityElement.Escape(text) + "</faultstring>"
                + "</s:Fault></s:Body></s:Envelope>");
        }

        // ---- folders

        private StandInFolder ResolveFolder(XmlElement idElement)
        {
            if (idElement == null)
                throw new EwsError("ErrorInvalidIdEmpty", "The folder id is missing.");
            string id = idElement.GetAttribute("Id");
            StandInFolder folder;
            if (idElement.LocalName == "DistinguishedFolderId")
            {
                switch (id.ToLowerInvariant())
                {
                    case "msgfolderroot": folder = Mailbox.Root; break;
                    case "publicfoldersroot": folder = Mailbox.PublicRoot; break;
                    case "inbox": folder = Mailbox.Inbox; break;
                    default: folder = Mailbox.Root.Children.FirstOrDefault(f => string.Equals(f.Name, id, StringComparison.OrdinalIgnoreCase)); break;
                }
            }
            else
            {
                folder = Mailbox.FindFolder(id);
            }
            if (folder == null)
                throw new EwsError("ErrorFolderNotFound", "The specified folder could not be found in the store.");
            return folder;
        }

        private static XmlElement FolderIdIn(XmlElement parent)
        {
            return parent == null ? null : parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "FolderId" || e.LocalName == "DistinguishedFolderId");
        }

        private string FolderXml(StandInFolder f)
        {
            string parentId = f.Parent == null ? "" : f.Parent.Id;
            return "<t:Folder><t:FolderId Id=\"" + f.Id + "\" ChangeKey=\"" + f.Id + "-ck\"/>"
                + "<t:ParentFolderId Id=\"" + parentId + "\" ChangeKey=\"" + parentId + "-ck\"/>"
                + "<t:FolderClass>IPF.Note</t:FolderClass>"
                + "<t:DisplayName>" + SecurityElement.Escape(f.Name) + "</t:DisplayName>"
                + "<t:TotalCount>" + f.Mails.Count + "</t:TotalCount>"
                + "<t:ChildFolderCount>" + f.Children.Count + "</t:ChildFolderCount>"
                + "<t:UnreadCount>" + f.Mails.Count(m => !m.Read) + "</t:UnreadCount></t:Folder>";
        }

        private string FindFolder(XmlElement op)
        {
            StandInFolder parent = ResolveFolder(FolderIdIn(Child(op, "ParentFolderIds")));
            bool deep = op.GetAttribute("Traversal") == "Deep";
            List<StandInFolder> found = deep ? parent.Descendants().ToList() : parent.Children.ToList();
            return "<m:RootFolder TotalItemsInView=\"" + found.Count + "\" IncludesLastItemInRange=\"true\"><t:Folders>"
                + string.Concat(found.Select(FolderXml)) + "</t:Folders></m:RootFolder>";
        }

        private string GetFolder(XmlElement op)
        {
            XmlElement ids = Child(op, "FolderIds");
            StringBuilder sb = new StringBuilder("<m:Folders>");
            foreach (XmlElement id in ids.ChildNodes.OfType<XmlElement>())
                sb.Append(FolderXml(ResolveFolder(id)));
            return sb.Append("</m:Folders>").ToString();
        }

        private string CreateFolder(XmlElement op)
        {
            StandInFolder parent = ResolveFolder(FolderIdIn(Child(op, "ParentFolderId")));
            string name = Descendant(Child(op, "Folders"), "DisplayName").InnerText;
            if (parent.Children.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
                throw new EwsError("ErrorFolderExists", "A folder with the specified name already exists.");
            StandInFolder folder = Mailbox.AddFolder(parent, name);
            return "<m:Folders><t:Folder><t:FolderId Id=\"" + folder.Id + "\" ChangeKey=\"" + folder.Id + "-ck\"/></t:Folder></m:Folders>";
        }

        private string DeleteFolder(XmlElement op)
        {
            foreach (XmlElement id in Child(op, "FolderIds").ChildNodes.OfType<XmlElement>())
            {
                StandInFolder folder = ResolveFolder(id);
                if (folder.Parent == null || folder == Mailbox.Inbox)
                    throw new EwsError("ErrorDeleteDistinguishedFolder", "Distinguished folders cannot be deleted.");
                Mailbox.RemoveFolder(folder);
            }
            return "";
        }

        private string UpdateFolder(XmlElement op)
        {
            StringBuilder sb = new StringBuilder("<m:Folders>");
            foreach (XmlElement change in Child(op, "FolderChanges").ChildNodes.OfType<XmlElement>())
            {
                StandInFolder folder = ResolveFolder(FolderIdIn(change));
                XmlElement name = Descendant(Child(change, "Updates"), "DisplayName");
                if (name != null)
                    folder.Name = name.InnerText;
                sb.Append("<t:Folder><t:FolderId Id=\"" + folder.Id + "\" ChangeKey=\"" + folder.Id + "-ck\"/></t:Folder>");
            }
            return sb.Append("</m:Folders>").ToString();
        }

        // ---- items

        private StandInMail ResolveMail(XmlElement itemId, out StandInFolder folder)
        {
            StandInMail mail = itemId == null ? null : Mailbox.FindMail(itemId.GetAttribute("Id"), out folder);
            if (mail == null)
                throw new EwsError("ErrorItemNotFound", "The specified object was not found in the store.");
            Mailbox.FindMail(mail.Id, out folder);
            return mail;
        }

        private IEnumerable<StandInMail> MailsOf(XmlElement op, string container)
        {
            foreach (XmlElement id in Child(op, container).ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "ItemId"))
                yield return ResolveMail(id, out _);
        }

        private string ItemXml(StandInMail mail, bool mime, bool headers)
        {
            StringBuilder sb = new StringBuilder("<t:Message>");
            if (mime)
                sb.Append("<t:MimeContent CharacterSet=\"UTF-8\">" + Convert.ToBase64String(mail.Mime) + "</t:MimeContent>");
            sb.Append("<t:ItemId Id=\"" + mail.Id + "\" ChangeKey=\"" + mail.ChangeKey + "\"/>");
            sb.Append("<t:Subject>" + SecurityElement.Escape(mail.Header("Subject")) + "</t:Subject>");
            sb.Append("<t:Size>" + mail.Mime.Length + "</t:Size>");
            sb.Append("<t:DateTimeReceived>" + mail.Received.ToString("yyyy-MM-ddTHH:mm:ssZ") + "</t:DateTimeReceived>");
            if (headers)
            {
                sb.Append("<t:InternetMessageHeaders>");
                foreach (string name in new[] { "From", "To", "Cc", "Subject", "Date", "Message-ID", "MIME-Version", "Content-Type" })
                {
                    string value = mail.Header(name);
                    if (value.Length > 0)
                        sb.Append("<t:InternetMessageHeader HeaderName=\"" + name + "\">" + SecurityElement.Escape(value) + "</t:InternetMessageHeader>");
                }
                sb.Append("</t:InternetMessageHeaders>");
            }
            if (mail.Categories.Count > 0)
                sb.Append("<t:Categories>" + string.Concat(mail.Categories.Select(c => "<t:String>" + SecurityElement.Escape(c) + "</t:String>")) + "</t:Categories>");
            sb.Append("<t:Flag><t:FlagStatus>" + mail.FlagStatus + "</t:FlagStatus></t:Flag>");
            sb.Append("<t:IsRead>" + (mail.Read ? "true" : "false") + "</t:IsRead>");
            return sb.Append("</t:Message>").ToString();
        }

        private string FindItem(XmlElement op)
        {
            StandInFolder folder = ResolveFolder(FolderIdIn(Child(op, "ParentFolderIds")));
            XmlElement restriction = Child(op, "Restriction");
            List<StandInMail> matching = folder.Mails.Where(m => restriction == null || Matches(restriction.ChildNodes.OfType<XmlElement>().First(), m)).ToList();

            int offset = 0, max = int.MaxValue;
            XmlElement view = Child(op, "IndexedPageItemView");
            if (view != null)
            {
                offset = int.Parse(view.GetAttribute("Offset"), CultureInfo.InvariantCulture);
                if (view.HasAttribute("MaxEntriesReturned"))
                    max = int.Parse(view.GetAttribute("MaxEntriesReturned"), CultureInfo.InvariantCulture);
            }
            List<StandInMail> page = matching.Skip(offset).Take(max).ToList();
            bool last = offset + page.Count >= matching.Count;
            return "<m:RootFolder IndexedPagingOffset=\"" + (offset + page.Count) + "\" TotalItemsInView=\"" + matching.Count + "\" IncludesLastItemInRange=\"" + (last ? "true" : "false") + "\"><t:Items>"
                + string.Concat(page.Select(m => ItemXml(m, false, false))) + "</t:Items></m:RootFolder>";
        }

        // The restriction elements the engine writes: And, IsEqualTo, IsGreaterThanOrEqualTo,
        // IsLessThan over message:IsRead and item:DateTimeReceived, Contains over item:Subject and message:From.
        private static bool Matches(XmlElement condition, StandInMail mail)
        {
            if (condition.LocalName == "And")
                return condition.ChildNodes.OfType<XmlElement>().All(c => Matches(c, mail));
            if (condition.LocalName == "Or")
                return condition.ChildNodes.OfType<XmlElement>().Any(c => Matches(c, mail));
            if (condition.LocalName == "Not")
                return !Matches(condition.ChildNodes.OfType<XmlElement>().First(), mail);

            string field = Descendant(condition, "FieldURI").GetAttribute("FieldURI");
            string constant = Descendant(condition, "Constant").GetAttribute("Value");
            switch (condition.LocalName + " " + field)
            {
                case "IsEqualTo message:IsRead":
                    return mail.Read == bool.Parse(constant);
                case "IsGreaterThanOrEqualTo item:DateTimeReceived":
                    return mail.Received >= DateTime.Parse(constant, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                case "IsLessThan item:DateTimeReceived":
                    return mail.Received < DateTime.Parse(constant, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                case "Contains item:Subject":
                    return mail.Header("Subject").IndexOf(constant, StringComparison.OrdinalIgnoreCase) >= 0;
                case "Contains message:From":
                    return mail.Header("From").IndexOf(constant, StringComparison.OrdinalIgnoreCase) >= 0;
                default:
                    throw new EwsError("ErrorUnsupportedPathForQuery", "The property " + field + " can't be used in " + condition.LocalName + ".");
            }
        }

        private string GetItem(XmlElement op)
        {
            XmlElement shape = Child(op, "ItemShape");
            XmlElement includeMime = Descendant(shape, "IncludeMimeContent");
            bool mime = includeMime != null && includeMime.InnerText.Trim() == "true";
            bool headers = shape.OuterXml.Contains("item:InternetMessageHeaders");
            return "<m:Items>" + string.Concat(MailsOf(op, "ItemIds").ToList().Select(m => ItemXml(m, mime, headers))) + "</m:Items>";
        }

        private string CreateItem(XmlElement op)
        {
            StandInFolder folder = ResolveFolder(FolderIdIn(Child(op, "SavedItemFolderId")));
            StringBuilder sb = new StringBuilder("<m:Items>");
            foreach (XmlElement message in Child(op, "Items").ChildNodes.OfType<XmlElement>())
            {
                XmlElement read = Descendant(message, "IsRead");
                StandInMail mail = Mailbox.AddMail(folder, Convert.FromBase64String(Descendant(message, "MimeContent").InnerText.Trim()), read != null && read.InnerText == "true");
                sb.Append("<t:Message><t:ItemId Id=\"" + mail.Id + "\" ChangeKey=\"" + mail.ChangeKey + "\"/></t:Message>");
            }
            return sb.Append("</m:Items>").ToString();
        }

        private string CopyOrMove(XmlElement op, bool move)
        {
            StandInFolder to = ResolveFolder(FolderIdIn(Child(op, "ToFolderId")));
            StringBuilder sb = new StringBuilder("<m:Items>");
            foreach (StandInMail mail in MailsOf(op, "ItemIds").ToList())
            {
                StandInMail result = Mailbox.CopyMail(mail, to);
                if (move)
                {
                    Mailbox.FindMail(mail.Id, out StandInFolder from);
                    from.Mails.Remove(mail);
                }
                sb.Append("<t:Message><t:ItemId Id=\"" + result.Id + "\" ChangeKey=\"" + result.ChangeKey + "\"/></t:Message>");
            }
            return sb.Append("</m:Items>").ToString();
        }

        private string DeleteItem(XmlElement op)
        {
            foreach (StandInMail mail in MailsOf(op, "ItemIds").ToList())
            {
                Mailbox.FindMail(mail.Id, out StandInFolder folder);
                folder.Mails.Remove(mail);
            }
            return "";
        }

        private string UpdateItem(XmlElement op)
        {
            StringBuilder sb = new StringBuilder("<m:Items>");
            foreach (XmlElement change in Child(op, "ItemChanges").ChildNodes.OfType<XmlElement>())
            {
                StandInMail mail = ResolveMail(Child(change, "ItemId"), out _);
                foreach (XmlElement set in Child(change, "Updates").ChildNodes.OfType<XmlElement>())
                {
                    XmlElement uri = Child(set, "FieldURI");
                    string field = uri == null ? "" : uri.GetAttribute("FieldURI");
                    XmlElement item = set.ChildNodes.OfType<XmlElement>().Last();
                    switch (field)
                    {
                        case "message:IsRead":
                            mail.Read = Descendant(item, "IsRead").InnerText.Trim() == "true";
                            break;
                        case "item:Flag":
                            mail.FlagStatus = Descendant(item, "FlagStatus").InnerText.Trim();
                            break;
                        case "item:Categories":
                            mail.Categories = item.GetElementsByTagName("String", Types).OfType<XmlElement>().Select(e => e.InnerText).ToList();
                            break;
                        case "":
                            // Extended MAPI properties (0x1081 last verb, 0x1090 flag status): the
                            // flag status is kept; the last verb has no place in this store.
                            XmlElement ext = Child(set, "ExtendedFieldURI");
                            if (ext != null && ext.GetAttribute("PropertyTag") == "0x1090")
                                mail.FlagStatus = Descendant(item, "Value").InnerText.Trim() == "2" ? "Flagged" : "NotFlagged";
                            break;
                        default:
                            throw new EwsError("ErrorInvalidPropertySet", "The property " + field + " can't be set.");
                    }
                }
                mail.Version++;
                sb.Append("<t:Message><t:ItemId Id=\"" + mail.Id + "\" ChangeKey=\"" + mail.ChangeKey + "\"/></t:Message>");
            }
            return sb.Append("</m:Items><m:ConflictResults><t:Count>0</t:Count></m:ConflictResults>").ToString();
        }

        // ---- XML helpers (namespace prefixes vary in the requests, local names don't)

        private static XmlElement Child(XmlElement parent, string localName)
        {
            return parent == null ? null : parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == localName);
        }

        private static XmlElement Descendant(XmlElement parent, string localName)
        {
            return parent == null ? null : parent.GetElementsByTagName("*").OfType<XmlElement>().FirstOrDefault(e => e.LocalName == localName);
        }
    }
}
