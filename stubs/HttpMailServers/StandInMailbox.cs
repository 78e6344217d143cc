// Stand-in (stubs/HttpMailServers): the mail store every HTTP mail-server stand-in serves: a tree of
// folders, each holding mails (raw MIME with read state, follow-up flag and categories). The servers
// change it as the requests ask (create, move, copy, delete, update), so what a client reads back is
// what it wrote before.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace HttpMailServers
{
    public sealed class StandInMail
    {
        public string Id;
        public int Version = 1;
        public byte[] Mime;
        public bool Read;
        public string FlagStatus = "NotFlagged";
        public List<string> Categories = new List<string>();
        public DateTime Received = DateTime.UtcNow;

        public string ChangeKey { get { return Id + "-v" + Version; } }

        // A header of the mail's own header block ("" when absent), unfolded.
        public string Header(string name)
        {
            string text = Encoding.UTF8.GetString(Mime);
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            string head = (end < 0 ? text : text.Substring(0, end)).Replace("\r\n ", " ").Replace("\r\n\t", " ");
            foreach (string line in head.Split("\r\n"))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), name, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1).Trim();
            }
            return "";
        }

        public string HeaderBlock()
        {
            string text = Encoding.UTF8.GetString(Mime);
            int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            return end < 0 ? text : text.Substring(0, end + 2);
        }
    }

    public sealed class StandInFolder
    {
        public string Id;
        public string Name;
        public StandInFolder Parent;
        public bool Public;
        public List<StandInFolder> Children = new List<StandInFolder>();
        public List<StandInMail> Mails = new List<StandInMail>();

        public string Path { get { return Parent == null || Parent.Parent == null ? Name : Parent.Path + "/" + Name; } }

        public IEnumerable<StandInFolder> Descendants()
        {
            foreach (StandInFolder child in Children)
            {
                yield return child;
                foreach (StandInFolder d in child.Descendants())
                    yield return d;
            }
        }
    }

    public sealed class StandInMailbox
    {
        private int nextId = 1;
        private readonly object sync = new object();

        // The root of the mailbox folders; its children are the top-level folders (Inbox first).
        public readonly StandInFolder Root;
        // The root of the public folders (Exchange).
        public readonly StandInFolder PublicRoot;
        public readonly StandInFolder Inbox;

        public StandInMailbox()
        {
            Root = new StandInFolder { Id = NewId("folder"), Name = "" };
            PublicRoot = new StandInFolder { Id = NewId("folder"), Name = "", Public = true };
            Inbox = AddFolder(Root, "Inbox");
        }

        public object Sync { get { return sync; } }

        public string NewId(string kind)
        {
            return kind + (nextId++).ToString("D4");
        }

        public StandInFolder AddFolder(StandInFolder parent, string name)
        {
            StandInFolder folder = new StandInFolder { Id = NewId("folder"), Name = name, Parent = parent, Public = parent.Public };
            parent.Children.Add(folder);
            return folder;
        }

        public StandInMail AddMail(StandInFolder folder, string mime, bool read = false)
        {
            return AddMail(folder, Encoding.UTF8.GetBytes(mime), read);
        }

        public StandInMail AddMail(StandInFolder folder, byte[] mime, bool read)
        {
            StandInMail mail = new StandInMail { Id = NewId("mail"), Mime = mime, Read = read };
            folder.Mails.Add(mail);
            return mail;
        }

        public StandInMail CopyMail(StandInMail mail, StandInFolder to)
        {
            StandInMail copy = AddMail(to, (byte[])mail.Mime.Clone(), mail.Read);
            copy.FlagStatus = mail.FlagStatus;
            copy.Categories.AddRange(mail.Categories);
            return copy;
        }

        public IEnumerable<StandInFolder> AllFolders()
        {
            return Root.Descendants().Concat(PublicRoot.Descendants());
        }

        public StandInFolder FindFolder(string id)
        {
            if (id == Root.Id) return Root;
            if (id == PublicRoot.Id) return PublicRoot;
            return AllFolders().FirstOrDefault(f => f.Id == id);
        }

        public StandInFolder FindFolderByPath(string path)
        {
            return Root.Descendants().FirstOrDefault(f => string.Equals(f.Path, path.Trim('/'), StringComparison.OrdinalIgnoreCase));
        }

        public StandInMail FindMail(string id, out StandInFolder folder)
        {
            foreach (StandInFolder f in AllFolders())
            {
                StandInMail mail = f.Mails.FirstOrDefault(m => m.Id == id);
                if (mail != null)
                {
                    folder = f;
                    return mail;
                }
            }
            folder = null;
            return null;
        }

        public void RemoveFolder(StandInFolder folder)
        {
            folder.Parent.Children.Remove(folder);
        }
    }
}
