/*
 * Turns WebDAV multistatus XML from the mail server into folder objects, visible counts and a
 * subscription check. Each public static entry point loads the text through DavResponse.Load,
 * wraps the result in a short-lived parser instance and calls one private reader, so an instance
 * serves exactly one document. The readers query properties with the prefixes DavResponse
 * registers and expect each property they read to be present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace IxneVexMail
{
    class DavFolderParser
    {
        /// <summary>
        /// Parsed document and its prefix table, set by the constructor and shared by every reader
        /// method.
        /// </summary>
        DavResponse response = null;

        /// <summary>
        /// True when any response element reports an HTTP 200 status and carries a subscription ID
        /// equal to the argument, ignoring case.
        /// </summary>
        public static bool IsSubscriptionOk(string xml, string subscriptionId)
        {
            DavResponse davResponse = DavResponse.Load(xml);
            DavFolderParser parser = new DavFolderParser(davResponse);

            return parser.HasSubscription(subscriptionId);
        }

        public static List<Imap4Folder> ParseFolders(string xml, bool markInbox)
        {
            DavResponse davResponse = DavResponse.Load(xml);
            DavFolderParser parser = new DavFolderParser(davResponse);

            return parser.GetFolders(markInbox);
        }

        /// <summary>
        /// Reads the visible count of the first response only; a document without a response
        /// element yields 0.
        /// </summary>
        public static int ParseVisibleCount(string xml)
        {
            DavResponse davResponse = DavResponse.Load(xml);
            DavFolderParser parser = new DavFolderParser(davResponse);

            return parser.GetVisibleCount(davResponse.FirstResponse());
        }

        public static Imap4Folder ParseFolder(string xml, Imap4Folder parent)
        {
            DavResponse davResponse = DavResponse.Load(xml);
            DavFolderParser parser = new DavFolderParser(davResponse);

            Imap4Folder folder = parser.CreateFolder(davResponse.FirstResponse());

            // The folder name is appended to the parent's path, so parent path "Inbox" and folder
            // name "Work" give "Inbox/Work".
            if (parent != null)
            {
                folder.ServerPath = string.Format("{0}/{1}",
        parent.ServerPath, folder.Name);
            }

            return folder;
        }

        DavFolderParser(DavResponse davResponse)
        {
            response = davResponse;
        }

        int GetVisibleCount(XmlNode node)
        {
            if (node == null)
            {
                return 0;
            }

            return int.Parse(node.SelectSingleNode("a:propstat/a:prop/a:visiblecount", response.Namespaces).InnerText);
        }

        bool HasSubscription(string subscriptionId)
        {
            int index = 0;
            XmlNode node = null;

            XmlNodeList nodes = response.Responses();

            while (index < nodes.Count)
            {
                node = nodes[index];

                // Looks for " 200" anywhere in the trimmed status text, so "HTTP/1.1 200 OK"
                // passes and other codes are skipped.
                if (node.SelectSingleNode("a:status",
      response.Namespaces).InnerText.Trim().IndexOf(" 200") != -1)
                {
                    if (string.Compare(node.SelectSingleNode("c:subscriptionID",
        response.Namespaces).InnerText.Trim(), subscriptionId, true) == 0)
                    {
                        return true;
                    }
                }

                index++;
            }

            return false;
        }

        List<Imap4Folder> GetFolders(bool markInbox)
        {
            int index = 0;
            XmlNode node = null;

            XmlNodeList nodes = response.Responses();
            List<Imap4Folder> folders = new List<Imap4Folder>();

            if (nodes == null)
            {
                return folders;
            }

            string inboxUrl = "";

            while (index < nodes.Count)
            {
                node = nodes[index];

                if (markInbox == true)
                {
                    // GetInboxUrl returns at least "/", so the inbox URL comes from the first
                    // response only and is never looked up again.
                    if (inboxUrl.Length == 0)
                    {
                        inboxUrl = GetInboxUrl(node);
                    }
                }

                Imap4Folder folder = CreateFolder(node);

                if (markInbox == true)
                {
                    // The case-insensitive match only succeeds when the folder href also ends in
                    // exactly one slash, since the inbox URL is normalised that way.
                    folder.IsInbox = string.Compare(folder.UID,
      inboxUrl, true) == 0;
                }
                else
                {
                    folder.IsInbox = false;
                }

                folders.Add(folder);

                index++;
            }

            return folders;
        }

        string GetInboxUrl(XmlNode node)
        {
            // Trailing slashes are stripped and one is added back, so "x/Inbox" and "x/Inbox//"
            // both become "x/Inbox/".
            return node.SelectSingleNode("a:propstat/a:prop/d:inbox",
        response.Namespaces).InnerText.TrimEnd("/".ToCharArray()) + "/";
        }

        Imap4Folder CreateFolder(XmlNode node)
        {
            string name = node.SelectSingleNode("a:propstat/a:prop/a:displayname",
        response.Namespaces).InnerText;

            string uid = node.SelectSingleNode("a:propstat/a:prop/a:href",
      response.Namespaces).InnerText;

            // Any positive subfolder count marks the folder as having children; the count itself
            // is not kept.
            bool hasChildren = int.Parse(node.SelectSingleNode("a:propstat/a:prop/a:hassubs",
      response.Namespaces).InnerText) > 0;

            return new Imap4Folder(name)
            {
                Name = name,
                UID = uid,
                HasChildren = hasChildren
            };
        }
    }
}
