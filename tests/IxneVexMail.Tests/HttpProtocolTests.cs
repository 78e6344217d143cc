// Tests of the mailbox features over the HTTP protocols through the public MailClient,
// MailServer and Mail (and the engines' ClearMailFlags, which no public member calls), against the
// stand-in servers of stubs/HttpMailServers, started in process on 127.0.0.1. Each test fills its own
// stand-in and checks what the server holds afterwards. MailClient and Mail start behind their licence
// checks (no key: a downloaded mail's subject carries the trial notice, so the tests look for the sent
// subject at its start).
using System;
using System.Linq;
using System.Threading.Tasks;
using HttpMailServers;
using IxneVexMail;
using Xunit;

namespace IxneVexMail.Tests
{
    public class HttpProtocolTests
    {
        private static string Message(string subject, string from = "alice@example.org")
        {
            return "From: " + from + "\r\nTo: user@example.org\r\nSubject: " + subject
                + "\r\nDate: Mon, 14 Dec 2026 08:00:00 +0000\r\nMessage-ID: <" + Guid.NewGuid().ToString("N") + "@example.org>"
                + "\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n\r\nBody of " + subject + "\r\n";
        }

        private static async Task<MailClient> Connect(ServerProtocol protocol, string url, string user, string password)
        {
            MailClient client = new MailClient("TryIt");
            MailServer server = new MailServer(url, 0, user, password, protocol);
            // Gmail takes the access token as the password with XOAUTH2 (MS Graph always does).
            if (protocol == ServerProtocol.GmailRestApi)
                server.AuthType = ServerAuthType.AuthXOAUTH2;
            await client.ConnectAsync(server);
            return client;
        }

        // ---- Exchange EWS

        [Fact]
        public async Task Ews_Login_List_Count_Download_Read_Categories_Delete()
        {
            using EwsServer ews = new EwsServer();
            ews.Mailbox.AddMail(ews.Mailbox.Inbox, Message("First"));
            ews.Mailbox.AddMail(ews.Mailbox.Inbox, Message("Second"), read: true);
            ews.Mailbox.AddMail(ews.Mailbox.Inbox, Message("Third"));

            MailClient client = await Connect(ServerProtocol.ExchangeEWS, ews.ServiceUrl, ews.User, ews.Password);
            Assert.Equal(3, await client.GetMailBoxCountAsync());

            MailInfo[] infos = await client.GetMailInfosAsync();
            Assert.Equal(3, infos.Length);
            Assert.Equal(new[] { false, true, false }, infos.Select(i => i.Read));

            Mail mail = await client.GetMailAsync(infos[0]);
            Assert.StartsWith("First", mail.Subject);
            Assert.Equal("alice@example.org", mail.From.Address);

            await client.MarkAsReadAsync(infos[2], true);
            Assert.True(ews.Mailbox.Inbox.Mails[2].Read);

            CategoryCollection categories = new CategoryCollection();
            categories.Add("Work");
            await client.SetCategoriesAsync(infos[0], categories);
            Assert.Equal(new[] { "Work" }, ews.Mailbox.Inbox.Mails[0].Categories);
            CategoryCollection read = await client.GetCategoriesAsync(infos[0]);
            Assert.Equal("Work", read[0]);

            await client.DeleteAsync(infos[1]);
            Assert.Equal(2, ews.Mailbox.Inbox.Mails.Count);
            Assert.DoesNotContain(ews.Mailbox.Inbox.Mails, m => m.Header("Subject") == "Second");

            GetMailInfosParamType newOnly = new GetMailInfosParamType();
            newOnly.GetMailInfosOptions = GetMailInfosOptionType.NewOnly;
            MailInfo[] unread = await client.GetMailInfosAsync(newOnly);
            Assert.Single(unread);
            Assert.Equal(ews.Mailbox.Inbox.Mails[0].Id, unread[0].UIDL);
            Mail[] newMails = await client.GetNewMailsAsync();
            Assert.Single(newMails);
            Assert.StartsWith("First", newMails[0].Subject);
            await client.QuitAsync();
        }

        [Fact]
        public async Task Ews_Folders_PublicFolders_Append_Copy_Move()
        {
            using EwsServer ews = new EwsServer();
            StandInFolder archive = ews.Mailbox.AddFolder(ews.Mailbox.Root, "Archive");
            ews.Mailbox.AddFolder(archive, "2025");
            StandInFolder news = ews.Mailbox.AddFolder(ews.Mailbox.PublicRoot, "News");
            ews.Mailbox.AddMail(news, Message("Public notice"));
            ews.Mailbox.AddMail(ews.Mailbox.Inbox, Message("Keep"));
            ews.Mailbox.AddMail(ews.Mailbox.Inbox, Message("Move me"));

            MailClient client = await Connect(ServerProtocol.ExchangeEWS, ews.ServiceUrl, ews.User, ews.Password);

            // The mailbox tree (a deep FindFolder from the message root, linked by parent id).
            Imap4Folder[] mailbox = await client.GetFoldersAsync();
            Assert.Equal(new[] { "Inbox", "Archive" }, mailbox.Select(f => f.Name));
            Imap4Folder archiveFolder = mailbox[1];
            Assert.Equal("Archive/2025", Assert.Single(archiveFolder.SubFolders).FullPath);
            Assert.Equal(archiveFolder.UID, (await client.GetFolderAsync(null, "Archive")).UID);
            // A sub-folder by its path: created under the parent's folder id.
            Assert.True(await client.CreateFolderAsync(new Imap4Folder("Archive/2026")));
            Assert.Equal(new[] { "2025", "2026" }, archive.Children.Select(f => f.Name));

            // The public folders (FindFolder from publicfoldersroot).
            Imap4Folder publicNews = Assert.Single(await client.GetSubscribedFoldersAsync());
            Assert.Equal("News", publicNews.Name);
            Assert.True(publicNews.EWSPublicFolder);
            MailInfo[] publicInfos = await client.GetMailInfosAsync(publicNews);
            Assert.True(Assert.Single(publicInfos).EWSPublicFolder);
            Assert.StartsWith("Public notice", (await client.GetMailAsync(publicInfos[0])).Subject);

            Imap4Folder projects = await client.CreateFolderAsync("Projects");
            Assert.Contains(ews.Mailbox.Root.Children, f => f.Name == "Projects" && f.Id == projects.UID);
            await client.RenameFolderAsync(projects, "Plans");
            Assert.Equal("Plans", projects.Name);
            Assert.Contains(ews.Mailbox.Root.Children, f => f.Name == "Plans");

            await client.AppendMailAsync(projects, System.Text.Encoding.UTF8.GetBytes(Message("Appended")));
            StandInFolder plans = ews.Mailbox.FindFolder(projects.UID);
            Assert.Equal("Appended", Assert.Single(plans.Mails).Header("Subject"));

            MailInfo[] inbox = await client.GetMailInfosAsync(mailbox[0]);
            await client.CopyMailAsync(inbox[0], archiveFolder);
            await client.MoveMailAsync(inbox[1], projects);
            Assert.Equal("Keep", Assert.Single(archive.Mails).Header("Subject"));
            Assert.Equal(new[] { "Appended", "Move me" }, plans.Mails.Select(m => m.Header("Subject")));
            Assert.Equal("Keep", Assert.Single(ews.Mailbox.Inbox.Mails).Header("Subject"));

            await client.DeleteFolderAsync(projects);
            Assert.DoesNotContain(ews.Mailbox.Root.Children, f => f.Name == "Plans");
        }

        [Fact]
        public async Task Ews_ErrorPaths_WrongPassword_SoapFault_ItemNotFound_EmptyMailbox()
        {
            using EwsServer ews = new EwsServer();

            MailServerException denied = await Assert.ThrowsAsync<MailServerException>(() => Connect(ServerProtocol.ExchangeEWS, ews.ServiceUrl, ews.User, "wrong"));
            Assert.Equal("401", denied.Source);

            MailClient client = await Connect(ServerProtocol.ExchangeEWS, ews.ServiceUrl, ews.User, ews.Password);
            Assert.Empty(await client.GetMailInfosAsync());
            Assert.Equal(0, await client.GetMailBoxCountAsync());

            // The engine writes item ids into the request as given: a quote breaks the XML, and the
            // server answers with a SOAP fault (HTTP 500).
            MailInfo broken = new MailInfo();
            broken.UIDL = "bad\"id";
            MailServerException fault = await Assert.ThrowsAsync<MailServerException>(() => client.GetMailAsync(broken));
            Assert.Equal("500", fault.Source);
            Assert.Contains("ErrorSchemaValidation", fault.Message);

            MailInfo gone = new MailInfo();
            gone.UIDL = "mail9999";
            MailServerException notFound = await Assert.ThrowsAsync<MailServerException>(() => client.GetMailAsync(gone));
            Assert.Equal("ErrorItemNotFound", notFound.Source);
        }

        // ---- Exchange WebDAV

        [Fact]
        public async Task WebDav_Login_List_Download_Read_Delete_Folders_Append_Copy_Move()
        {
            using WebDavServer dav = new WebDavServer();
            StandInFolder archive = dav.Mailbox.AddFolder(dav.Mailbox.Root, "Archive");
            dav.Mailbox.AddFolder(archive, "2025");
            dav.Mailbox.AddMail(dav.Mailbox.Inbox, Message("Dav one"));
            dav.Mailbox.AddMail(dav.Mailbox.Inbox, Message("Dav two"), read: true);
            dav.Mailbox.AddMail(dav.Mailbox.Inbox, Message("Dav three"));

            MailClient client = await Connect(ServerProtocol.ExchangeWebDAV, dav.ExchangeUrl, dav.User, dav.Password);
            Assert.Equal(3, await client.GetMailBoxCountAsync());
            MailInfo[] infos = await client.GetMailInfosAsync();
            Assert.Equal(new[] { false, true, false }, infos.Select(i => i.Read));
            Assert.StartsWith("Dav one", (await client.GetMailAsync(infos[0])).Subject);

            await client.MarkAsReadAsync(infos[0], true);
            Assert.True(dav.Mailbox.Inbox.Mails[0].Read);
            // ClearMailFlags (the engine's, which no public member calls) writes the read state that
            // Flags holds, as the IMAP4 and EWS engines do: a mail without Seen is left or set unread.
            IMailProtocolHandler engine = new ExchangeWebDAVProtocol(client);
            await engine.ConnectAsync(new MailServer(dav.ExchangeUrl, 0, dav.User, dav.Password, ServerProtocol.ExchangeWebDAV));
            await engine.ClearMailFlagsAsync(infos[2]);
            Assert.False(dav.Mailbox.Inbox.Mails[2].Read);
            await engine.ClearMailFlagsAsync(infos[1]);
            Assert.False(dav.Mailbox.Inbox.Mails[1].Read);
            await client.DeleteAsync(infos[1]);
            Assert.Equal(new[] { "Dav one", "Dav three" }, dav.Mailbox.Inbox.Mails.Select(m => m.Header("Subject")));

            GetMailInfosParamType newOnly = new GetMailInfosParamType();
            newOnly.GetMailInfosOptions = GetMailInfosOptionType.NewOnly;
            Assert.EndsWith(dav.Mailbox.Inbox.Mails[1].Id, Assert.Single(await client.GetMailInfosAsync(newOnly)).UIDL);

            Imap4Folder[] folders = await client.GetFoldersAsync();
            Assert.Equal(new[] { "Inbox", "Archive" }, folders.Select(f => f.Name));
            Assert.Equal("Archive/2025", Assert.Single(folders[1].SubFolders).FullPath);
            Assert.Equal(folders[1].UID, (await client.GetFolderAsync(null, "Archive")).UID);

            Imap4Folder projects = await client.CreateFolderAsync("Projects");
            await client.RenameFolderAsync(projects, "Plans");
            StandInFolder plans = Assert.Single(dav.Mailbox.Root.Children, f => f.Name == "Plans");
            await client.AppendMailAsync(projects, System.Text.Encoding.UTF8.GetBytes(Message("Appended")));
            Assert.Equal("Appended", Assert.Single(plans.Mails).Header("Subject"));

            MailInfo[] inbox = await client.GetMailInfosAsync(folders[0]);
            await client.CopyMailAsync(inbox[0], folders[1]);
            await client.MoveMailAsync(inbox[1], projects);
            Assert.Equal("Dav one", Assert.Single(archive.Mails).Header("Subject"));
            Assert.Equal(new[] { "Appended", "Dav three" }, plans.Mails.Select(m => m.Header("Subject")));

            await client.DeleteFolderAsync(projects);
            Assert.DoesNotContain(dav.Mailbox.Root.Children, f => f.Name == "Plans");
        }

        [Fact]
        public async Task WebDav_FormsLogin_SessionTimeout440_WrongPasswords_EmptyFolder_Queries()
        {
            using WebDavServer dav = new WebDavServer { FormsLogin = true };

            // The first folder query gets 440; the engine logs in through the OWA form and goes on
            // with the session cookies.
            MailClient client = await Connect(ServerProtocol.ExchangeWebDAV, dav.ExchangeUrl, dav.User, dav.Password);
            Assert.Empty(await client.GetMailInfosAsync());

            // Four mails received January to April: the SEARCH condition goes XML-escaped, a SeqRange
            // as a Range: rows header.
            for (int month = 1; month <= 4; month++)
                dav.Mailbox.AddMail(dav.Mailbox.Inbox, Message(month == 3 ? "R&D plan" : "Month " + month)).Received = new DateTime(2026, month, 15, 0, 0, 0, DateTimeKind.Utc);
            GetMailInfosParamType query = new GetMailInfosParamType { GetMailInfosOptions = GetMailInfosOptionType.DateRange };
            query.DateRange.BEFORE = new DateTimeOffset(2026, 3, 1, 0, 0, 0, TimeSpan.Zero);
            Assert.Equal(2, (await client.GetMailInfosAsync(query)).Length);
            Assert.EndsWith(dav.Mailbox.Inbox.Mails[2].Id, Assert.Single(await client.GetMailInfosAsync(new GetMailInfosParamType { SubjectContains = "R&D" })).UIDL);
            query = new GetMailInfosParamType { GetMailInfosOptions = GetMailInfosOptionType.SeqRange, SeqRange = "2:3" };
            Assert.Equal(2, (await client.GetMailInfosAsync(query)).Length);
            query.SeqRange = "4:4";
            Assert.EndsWith(dav.Mailbox.Inbox.Mails[3].Id, Assert.Single(await client.GetMailInfosAsync(query)).UIDL);

            dav.ExpireSessions();
            MailServerException timeout = await Assert.ThrowsAsync<MailServerException>(() => client.GetMailBoxCountAsync());
            Assert.Equal("440", timeout.Source);

            Exception formRefused = await Assert.ThrowsAnyAsync<Exception>(() => Connect(ServerProtocol.ExchangeWebDAV, dav.ExchangeUrl, dav.User, "wrong"));
            Assert.Contains("Failed to login to OWA FBA", formRefused.Message);

            using WebDavServer basic = new WebDavServer();
            System.Net.WebException denied = await Assert.ThrowsAsync<System.Net.WebException>(() => Connect(ServerProtocol.ExchangeWebDAV, basic.ExchangeUrl, basic.User, "wrong"));
            Assert.Equal(System.Net.HttpStatusCode.Unauthorized, ((System.Net.HttpWebResponse)denied.Response).StatusCode);
        }

        // ---- MS Graph (the server string points the engine at the stand-in instead of graph.microsoft.com)

        [Fact]
        public async Task Graph_Login_List_Download_Read_Categories_Delete_NewOnly()
        {
            using GraphServer graph = new GraphServer();
            graph.Mailbox.AddMail(graph.Mailbox.Inbox, Message("Hello Graph"));
            graph.Mailbox.AddMail(graph.Mailbox.Inbox, Message("Seen before"), read: true);
            graph.Mailbox.AddMail(graph.Mailbox.Inbox, Message("Drop me"));

            MailClient client = await Connect(ServerProtocol.MsGraphApi, graph.UserUrl, graph.User, graph.AccessToken);
            Assert.Equal(3, await client.GetMailBoxCountAsync());

            MailInfo[] infos = await client.GetMailInfosAsync();
            Assert.Equal(new[] { false, true, false }, infos.Select(i => i.Read));
            Assert.Equal(new[] { 1, 2, 3 }, infos.Select(i => i.Index));
            Assert.Equal(graph.Mailbox.Inbox.Mails[0].Mime.Length, infos[0].Size);

            Mail mail = await client.GetMailAsync(infos[0]);
            Assert.StartsWith("Hello Graph", mail.Subject);

            await client.MarkAsReadAsync(infos[0], true);
            Assert.True(graph.Mailbox.Inbox.Mails[0].Read);
            // ClearMailFlags (the engine's) writes the read state that Flags holds: without Seen, unread.
            IMailProtocolHandler engine = new MsGraphProtocol(client);
            await engine.ConnectAsync(new MailServer(graph.UserUrl, 0, graph.User, graph.AccessToken, ServerProtocol.MsGraphApi));
            await engine.ClearMailFlagsAsync(infos[2]);
            Assert.False(graph.Mailbox.Inbox.Mails[2].Read);

            CategoryCollection categories = new CategoryCollection();
            categories.Add("Blue");
            categories.Add("Red");
            await client.SetCategoriesAsync(infos[1], categories);
            Assert.Equal(new[] { "Blue", "Red" }, graph.Mailbox.Inbox.Mails[1].Categories);
            Assert.Equal(2, (await client.GetCategoriesAsync(infos[1])).Count);

            await client.DeleteAsync(infos[2]);
            Assert.Equal(2, graph.Mailbox.Inbox.Mails.Count);

            graph.Mailbox.Inbox.Mails[1].Read = false;
            GetMailInfosParamType newOnly = new GetMailInfosParamType();
            newOnly.GetMailInfosOptions = GetMailInfosOptionType.NewOnly;
            Assert.Equal(graph.Mailbox.Inbox.Mails[1].Id, Assert.Single(await client.GetMailInfosAsync(newOnly)).UIDL);
            await client.QuitAsync();
        }

        [Fact]
        public async Task Graph_Folders_Append_Copy_Move()
        {
            using GraphServer graph = new GraphServer();
            StandInFolder archive = graph.Mailbox.AddFolder(graph.Mailbox.Root, "Archive");
            graph.Mailbox.AddFolder(archive, "2025");
            graph.Mailbox.AddMail(graph.Mailbox.Inbox, Message("Keep"));
            graph.Mailbox.AddMail(graph.Mailbox.Inbox, Message("Move me"));

            MailClient client = await Connect(ServerProtocol.MsGraphApi, graph.UserUrl, graph.User, graph.AccessToken);
            Imap4Folder[] folders = await client.GetFoldersAsync();
            Assert.Equal(new[] { "Inbox", "Drafts", "Archive" }, folders.Select(f => f.Name));
            Assert.Equal("Archive/2025", Assert.Single(folders[2].SubFolders).FullPath);
            Assert.Equal(folders[2].UID, (await client.GetFolderAsync(null, "Archive")).UID);

            // Quotes and backslashes go escaped in the JSON body.
            Imap4Folder projects = await client.CreateFolderAsync("\"Projects\"");
            await client.RenameFolderAsync(projects, "Plans\\2026");
            StandInFolder plans = graph.Mailbox.FindFolder(projects.UID);
            Assert.Equal("Plans\\2026", plans.Name);

            // Append posts the MIME message (a draft) and moves it into the folder.
            await client.AppendMailAsync(projects, System.Text.Encoding.UTF8.GetBytes(Message("Appended")));
            Assert.Equal("Appended", Assert.Single(plans.Mails).Header("Subject"));
            Assert.Empty(graph.Drafts.Mails);

            MailInfo[] inbox = await client.GetMailInfosAsync(folders[0]);
            await client.CopyMailAsync(inbox[0], folders[2]);
            await client.MoveMailAsync(inbox[1], projects);
            Assert.Equal("Keep", Assert.Single(archive.Mails).Header("Subject"));
            Assert.Equal(new[] { "Appended", "Move me" }, plans.Mails.Select(m => m.Header("Subject")));
            Assert.Single(graph.Mailbox.Inbox.Mails);

            await client.DeleteFolderAsync(projects);
            Assert.Null(graph.Mailbox.FindFolder(projects.UID));
        }

        // ---- Gmail REST (the server string points the engine at the stand-in instead of gmail.googleapis.com)

        [Fact]
        public async Task Gmail_Login_List_Download_Read_Labels_Delete_NewOnly()
        {
            using GmailServer gmail = new GmailServer();
            GmailServer.Label work = gmail.AddLabel("Work");
            GmailServer.Message first = gmail.AddMessage(Message("Gmail one"), "INBOX", "UNREAD");
            GmailServer.Message second = gmail.AddMessage(Message("Gmail two"), "INBOX");
            gmail.AddMessage(Message("Gmail three"), "INBOX", "UNREAD");

            MailClient client = await Connect(ServerProtocol.GmailRestApi, gmail.UserUrl, gmail.User, gmail.AccessToken);
            Assert.Equal(3, await client.GetMailBoxCountAsync());

            // The read state comes from a second, unread-only listing.
            MailInfo[] infos = await client.GetMailInfosAsync();
            Assert.Equal(new[] { false, true, false }, infos.Select(i => i.Read));
            Assert.Equal(new[] { false, true, false }, (await client.GetMailInfosExAsync()).Select(i => i.Read));
            Assert.StartsWith("Gmail one", (await client.GetMailAsync(infos[0])).Subject);

            await client.MarkAsReadAsync(infos[0], true);
            Assert.DoesNotContain("UNREAD", first.LabelIds);
            // ClearMailFlags (the engine's) writes the read state that Flags holds: without Seen, unread.
            IMailProtocolHandler engine = new GmailApiProtocol(client);
            await engine.ConnectAsync(new MailServer(gmail.UserUrl, 0, gmail.User, gmail.AccessToken, ServerProtocol.GmailRestApi) { AuthType = ServerAuthType.AuthXOAUTH2 });
            await engine.ClearMailFlagsAsync(infos[2]);
            Assert.Contains("UNREAD", gmail.Messages[2].LabelIds);

            CategoryCollection labels = new CategoryCollection();
            labels.Add(work.Id);
            await client.SetCategoriesAsync(infos[1], labels);
            Assert.Contains(work.Id, second.LabelIds);
            Assert.Equal(work.Id, Assert.Single(await client.GetCategoriesAsync(infos[1])));

            await client.DeleteAsync(infos[0]);
            Assert.Equal(2, gmail.Messages.Count);

            GetMailInfosParamType newOnly = new GetMailInfosParamType();
            newOnly.GetMailInfosOptions = GetMailInfosOptionType.NewOnly;
            Assert.Equal(gmail.Messages[1].Mail.Id, Assert.Single(await client.GetMailInfosAsync(newOnly)).UIDL);
        }

        [Fact]
        public async Task Gmail_LabelFolders_Append_Copy_Move_ErrorPaths()
        {
            using GmailServer gmail = new GmailServer();
            GmailServer.Label archive = gmail.AddLabel("Archive");
            gmail.AddLabel("Archive/2025");
            gmail.AddMessage(Message("Keep"), "INBOX");
            gmail.AddMessage(Message("Move me"), "INBOX");

            MailClient client = await Connect(ServerProtocol.GmailRestApi, gmail.UserUrl, gmail.User, gmail.AccessToken);
            Imap4Folder[] folders = await client.GetFoldersAsync();
            Imap4Folder inbox = Assert.Single(folders, f => f.UID == "INBOX");
            Imap4Folder archiveFolder = Assert.Single(folders, f => f.Name == "Archive");
            Assert.Equal("Archive/2025", Assert.Single(archiveFolder.SubFolders).FullPath);

            // Quotes and backslashes go escaped in the JSON body.
            Imap4Folder projects = await client.CreateFolderAsync("\"Projects\"");
            await client.RenameFolderAsync(projects, "Plans\\2026");
            Assert.Equal("Plans\\2026", Assert.Single(gmail.Labels, l => l.Id == projects.UID).Name);

            await client.AppendMailAsync(projects, System.Text.Encoding.UTF8.GetBytes(Message("Appended")));
            Assert.Equal("Appended", Assert.Single(gmail.Labelled(projects.UID)).Mail.Header("Subject"));

            // Copy adds the target label; move also takes the label of the selected folder away.
            MailInfo[] inInbox = await client.GetMailInfosAsync(inbox);
            await client.CopyMailAsync(inInbox[0], archiveFolder);
            await client.MoveMailAsync(inInbox[1], projects);
            Assert.Equal("Keep", Assert.Single(gmail.Labelled(archive.Id)).Mail.Header("Subject"));
            Assert.Equal("Keep", Assert.Single(gmail.Labelled("INBOX")).Mail.Header("Subject"));
            Assert.Equal(2, gmail.Labelled(projects.UID).Count());

            await client.DeleteFolderAsync(projects);
            Assert.DoesNotContain(gmail.Labels, l => l.Id == projects.UID);

            Assert.Empty(await client.GetMailInfosAsync(archiveFolder.SubFolders[0]));
            MailInfo gone = new MailInfo();
            gone.UIDL = "mail9999";
            MailServerException notFound = await Assert.ThrowsAsync<MailServerException>(() => client.GetMailAsync(gone));
            Assert.Equal("404", notFound.Source);

            MailServerException denied = await Assert.ThrowsAsync<MailServerException>(() => Connect(ServerProtocol.GmailRestApi, gmail.UserUrl, gmail.User, "expired"));
            Assert.Equal("401", denied.Source);
            Assert.Contains("UNAUTHENTICATED", denied.Message);
        }

        [Fact]
        public async Task Graph_ErrorPaths_BadToken_NotFound_EmptyFolder()
        {
            using GraphServer graph = new GraphServer();

            MailServerException denied = await Assert.ThrowsAsync<MailServerException>(() => Connect(ServerProtocol.MsGraphApi, graph.UserUrl, graph.User, "expired"));
            Assert.Equal("401", denied.Source);
            Assert.Contains("InvalidAuthenticationToken", denied.Message);

            MailClient client = await Connect(ServerProtocol.MsGraphApi, graph.UserUrl, graph.User, graph.AccessToken);
            Assert.Empty(await client.GetMailInfosAsync());

            MailInfo gone = new MailInfo();
            gone.UIDL = "mail9999";
            MailServerException notFound = await Assert.ThrowsAsync<MailServerException>(() => client.GetMailAsync(gone));
            Assert.Equal("404", notFound.Source);
            Assert.Contains("ErrorItemNotFound", notFound.Message);
        }
    }
}
