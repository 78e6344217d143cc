// New file: the reader of the Gmail REST API replies that the Gmail engine (GmailApiProtocol,
// and its copies zwjmhpxb and zqwrltnl) calls as GmailApiResponse and no file defines. Written from
// those calls and the Gmail API's reply shapes: users.labels (list, get, create), users.messages.list
// (ids and nextPageToken), users.messages.get in the minimal, metadata and raw formats. It reads them
// with SimpleJsonParser, as the MS Graph reader (GraphApi.cs) does.
using System;
using System.Collections.Generic;
using System.Text;

namespace IxneVexMail
{
    internal class GmailApiResponse
    {
        // The labels the service keeps itself; the others are the user's labels (the categories).
        private static readonly string[] SystemLabels = { "INBOX", "UNREAD", "STARRED", "IMPORTANT", "SENT", "DRAFT", "SPAM", "TRASH", "CHAT" };

        /// <summary>
        /// A label as a folder: the label id is the UID and the label name, with "/" between its
        /// levels, the server path.
        /// </summary>
        public static Imap4Folder ParseFolder(string json)
        {
            string name = SimpleJsonParser.GetJsonString(json, "name");
            Imap4Folder folder = new Imap4Folder(name);
            folder.UID = SimpleJsonParser.GetJsonString(json, "id");
            folder.IsInbox = string.Compare(folder.UID, "INBOX", true) == 0;
            return folder;
        }

        public static List<Imap4Folder> ParseFolders(string json)
        {
            List<Imap4Folder> folders = new List<Imap4Folder>();
            foreach (string label in SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(json, "labels")))
            {
                folders.Add(ParseFolder(label));
            }
            return folders;
        }

        public static int ParseGetMailCount(string json)
        {
            return SimpleJsonParser.GetJsonInt(json, "messagesTotal");
        }

        /// <summary>
        /// The MIME source of a message read in the raw format (base64url in "raw").
        /// </summary>
        public static byte[] ParseGetMail(string json)
        {
            return FromBase64Url(SimpleJsonParser.GetJsonString(json, "raw"));
        }

        /// <summary>
        /// The header block of a message read in the metadata format: payload.headers as
        /// "Name: value" lines and the blank line that ends them.
        /// </summary>
        public static byte[] ParseGetMailHeader(string json)
        {
            StringBuilder headers = new StringBuilder();
            foreach (string header in SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(json, "payload:headers")))
            {
                headers.AppendFormat("{0}: {1}\r\n", SimpleJsonParser.GetJsonString(header, "name"), SimpleJsonParser.GetJsonString(header, "value"));
            }
            headers.Append("\r\n");
            return Encoding.UTF8.GetBytes(headers.ToString());
        }

        /// <summary>
        /// A message read in the minimal format: id, read state (no UNREAD label) and size.
        /// </summary>
        public static MailInfo ParseMailInfo(string json, bool withEnvelope)
        {
            MailInfo info = new MailInfo();
            info.UIDL = SimpleJsonParser.GetJsonString(json, "id");
            info.Read = Array.IndexOf(Labels(json), "UNREAD") == -1;
            info.Size = SimpleJsonParser.GetJsonInt(json, "sizeEstimate");
            return info;
        }

        /// <summary>
        /// One page of users.messages.list: the ids (read until the engine's unread query says
        /// otherwise) added to mails; returns the next page token, "" on the last page.
        /// </summary>
        public static string ParseMailInfos(string json, bool withEnvelope, ref List<MailInfo> mails)
        {
            foreach (string message in SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(json, "messages")))
            {
                MailInfo info = new MailInfo();
                info.UIDL = SimpleJsonParser.GetJsonString(message, "id");
                info.Read = true;
                mails.Add(info);
            }
            return SimpleJsonParser.GetJsonString(json, "nextPageToken");
        }

        /// <summary>
        /// The user's labels on a message (read in the minimal format).
        /// </summary>
        public static CategoryCollection ParseCategories(string json)
        {
            CategoryCollection categories = new CategoryCollection();
            foreach (string label in Labels(json))
            {
                if (Array.IndexOf(SystemLabels, label) == -1 && !label.StartsWith("CATEGORY_", StringComparison.Ordinal))
                    categories.Add(label);
            }
            return categories;
        }

        private static string[] Labels(string json)
        {
            string[] labels = SimpleJsonParser.ParseArray(SimpleJsonParser.GetJsonValue(json, "labelIds"));
            for (int i = 0; i < labels.Length; i++)
                labels[i] = labels[i].Trim("\" \t\r\n".ToCharArray());
            return labels;
        }

        private static byte[] FromBase64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
