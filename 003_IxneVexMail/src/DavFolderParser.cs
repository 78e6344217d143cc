/*
 * Turns WebDAV XML responses into folder objects, visible counts and subscription checks. Each
 * public static entry passes the response text to zwjmhpwo.zpkpdnpo, wraps the result in a parser
 * instance and runs one private reader on its nodes. Every XPath query resolves its a:, c: and d:
 * prefixes through the document's zabquvns namespace manager. ReadFolders and ParseFolder both
 * build folders through ReadFolder, so each node they read needs displayname, href and hassubs
 * properties.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using IxneVexMail;

internal class DavFolderParser
{
    private zwjmhpwo document;

    public static bool IsSubscribed(string response, string subscriptionId)
    {
        zwjmhpwo doc = zwjmhpwo.zpkpdnpo(response);
        return new DavFolderParser(doc).HasSubscription(subscriptionId);
    }

    public static List<Imap4Folder> ParseFolders(string response, bool findInbox)
    {
        zwjmhpwo doc = zwjmhpwo.zpkpdnpo(response);
        return new DavFolderParser(doc).ReadFolders(findInbox);
    }

    public static int ParseVisibleCount(string response)
    {
        zwjmhpwo doc = zwjmhpwo.zpkpdnpo(response);
        return new DavFolderParser(doc).ReadVisibleCount(doc.zpkpdnpp());
    }

    public static Imap4Folder ParseFolder(string response, Imap4Folder parent)
    {
        zwjmhpwo doc = zwjmhpwo.zpkpdnpo(response);
        Imap4Folder result = new DavFolderParser(doc).ReadFolder(doc.zpkpdnpp());
        // Without a parent, ServerPath is not set here; with parent path "Inbox" and name "Work"
        // it becomes "Inbox/Work".
        if ((parent == null ? 0 : 1) != 0)
        {
            result.ServerPath = string.Format("{0}/{1}", parent.ServerPath, result.Name);
        }

        return result;
    }

    private DavFolderParser(zwjmhpwo doc)
    {
        this.document = doc;
    }

    private int ReadVisibleCount(XmlNode node)
    {
        // An absent node yields a count of 0, while a present node with non-numeric text makes
        // int.Parse throw.
        if ((node == null ? 0 : 1) == 0)
        {
            return 0;
        }

        return int.Parse(node.SelectSingleNode("a:propstat/a:prop/a:visiblecount", this.document.zabquvns).InnerText);
    }

    private bool HasSubscription(string subscriptionId)
    {
        XmlNodeList nodes = this.document.zpkpdnpq();
        for (int index = 0; index < nodes.Count; index++)
        {
            XmlNode node = nodes[index];
            // Entries whose status text lacks " 200" are skipped.
            if (node.SelectSingleNode("a:status", this.document.zabquvns).InnerText.Trim().IndexOf(" 200") == -1)
            {
                continue;
            }

            // The match ignores case, and the first matching entry ends the search.
            if (string.Compare(node.SelectSingleNode("c:subscriptionID", this.document.zabquvns).InnerText.Trim(), subscriptionId, true) == 0)
            {
                return true;
            }
        }

        return false;
    }

    private List<Imap4Folder> ReadFolders(bool findInbox)
    {
        XmlNodeList nodes = this.document.zpkpdnpq();
        List<Imap4Folder> result = new List<Imap4Folder>();
        // A null node list gives an empty list rather than an error.
        if ((nodes == null ? 0 : 1) == 0)
        {
            return result;
        }
        string inboxUrl = "";
        for (int index = 0; index < nodes.Count; index++)
        {
            XmlNode node = nodes[index];
            if (findInbox)
            {
                // ReadInboxUrl always returns a string ending in "/", so the inbox URL comes from
                // the first node only and is reused for every later node.
                if (inboxUrl.Length == 0)
                {
                    inboxUrl = this.ReadInboxUrl(node);
                }
            }

            Imap4Folder imap4Folder = this.ReadFolder(node);
            if (findInbox)
            {
                // The href must equal the inbox URL, ignoring case but including the trailing
                // slash, so ".../Inbox" would not match ".../Inbox/".
                imap4Folder.zcxihlai = (string.Compare(imap4Folder.UID, inboxUrl, true) == 0);
            }
            else
            {
                imap4Folder.zcxihlai = false;
            }

            result.Add(imap4Folder);
        }

        return result;
    }

    private string ReadInboxUrl(XmlNode node)
    {
        // Trailing slashes collapse to exactly one, so ".../Inbox" and ".../Inbox//" both become
        // ".../Inbox/".
        return node.SelectSingleNode("a:propstat/a:prop/d:inbox", this.document.zabquvns).InnerText.TrimEnd("/".ToCharArray()) + "/";
    }

    private Imap4Folder ReadFolder(XmlNode node)
    {
        string innerText = node.SelectSingleNode("a:propstat/a:prop/a:displayname", this.document.zabquvns).InnerText;
        string href = node.SelectSingleNode("a:propstat/a:prop/a:href", this.document.zabquvns).InnerText;
        // hassubs must parse as an integer, and any value above 0 marks the folder as having
        // subfolders.
        bool hasSubfolders = (int.Parse(node.SelectSingleNode("a:propstat/a:prop/a:hassubs", this.document.zabquvns).InnerText) > 0);
        return new Imap4Folder(innerText)
        {
            Name = innerText,
            UID = href,
            zcxihlag = hasSubfolders
        };
    }
}
