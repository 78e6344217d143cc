// Tests of IMAP4 through the public MailClient, MailServer and Mail, against
// Debian's dovecot started by dovecot/start.sh on 127.0.0.1. Each test has its own mailbox, which it fills
// itself. MailClient and Mail start behind their licence checks (no key: a downloaded mail's subject carries
// the trial notice, so the tests look for the sent subject at its start).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using IxneVexMail;
using Xunit;

namespace IxneVexMail.Tests
{
    public class Imap4Tests
    {
        private static MailServer Server(string user)
        {
            return new MailServer(TestServer.Host, TestServer.ImapPort, user, TestServer.Password, ServerProtocol.Imap4);
        }

        private static async Task<MailClient> Connect(MailServer server)
        {
            MailClient client = new MailClient("TryIt");
            await client.ConnectAsync(server);
            return client;
        }

        [Fact]
        public void TokenizerEndsAfterQuotedStringAtEndOfLine()
        {
            // A quoted string that closes as the last byte of the line is followed by the end of
            // the data, not by a second, empty quoted string.
            ImapTokenizer tokenizer = new ImapTokenizer(new ByteString("* LIST () \"/\" \"INBOX\"", System.Text.Encoding.ASCII));
            List<ImapToken> tokens = new List<ImapToken>();
            for (ImapToken token = tokenizer.NextToken(); token.Type != ImapTokenType.EndOfData && tokens.Count < 10; token = tokenizer.NextToken())
                tokens.Add(token);
            Assert.Equal(ImapTokenType.QuotedString, tokens[tokens.Count - 1].Type);
            Assert.Equal("INBOX", tokens[tokens.Count - 1].Value);
            Assert.Equal(6, tokens.Count);
        }

        private static Imap4Folder Inbox(Imap4Folder[] folders)
        {
            return folders.First(f => string.Compare(f.ServerPath, "INBOX", true) == 0);
        }

        [Fact]
        public async Task Imap4_Login_Plain_Ssl_StartTls_CramMd5_Noop_Logout()
        {
            TestServer.Fill("imap1", TestServer.Message("One"));
            List<string> events = new List<string>();
            MailClient client = new MailClient("TryIt");
            client.Connected += (s, e) => events.Add(e.Status);
            client.Authorized += (s, e) => events.Add(e.Status);
            client.Disconnecting += (s, e) => events.Add(e.Status);
            await client.LoginAsync(ServerProtocol.Imap4, TestServer.Host, TestServer.ImapPort, ConnectionSecurity.Plain, "imap1", TestServer.Password);
            await client.NOOPAsync();
            await client.CloseAsync();
            Assert.Equal(new[] { "Connected", "Authorized", "Disconnecting ..." }, events);
            Assert.Contains("LOGOUT", client.Conversation);

            client = new MailClient("TryIt");
            await client.LoginAsync(ServerProtocol.Imap4, TestServer.Host, TestServer.ImapsPort, ConnectionSecurity.Ssl, "imap1", TestServer.Password);
            Assert.Equal(1, await client.GetMailBoxCountAsync());
            await client.CloseAsync();

            client = new MailClient("TryIt");
            await client.LoginAsync(ServerProtocol.Imap4, TestServer.Host, TestServer.ImapPort, ConnectionSecurity.StartTLS, "imap1", TestServer.Password);
            Assert.Contains("STARTTLS", client.Conversation);
            Assert.NotEqual(System.Security.Authentication.SslProtocols.None, client.LastUsedSslProtocol);
            await client.CloseAsync();

            MailServer cram = Server("imap1");
            cram.AuthType = ServerAuthType.AuthCRAM5;
            client = await Connect(cram);
            Assert.Contains("AUTHENTICATE CRAM-MD5", client.Conversation);
            Assert.Equal(1, await client.GetMailBoxCountAsync());
            await client.CloseAsync();
        }

        [Fact]
        public async Task Imap4_Folders_Create_Rename_Subscribe_Select_Delete()
        {
            TestServer.Fill("imap2", TestServer.Message("One"));
            MailClient client = await Connect(Server("imap2"));

            Imap4Folder created = await client.CreateFolderAsync("Projects");
            Assert.Equal("Projects", created.ServerPath);
            Imap4Folder[] folders = await client.GetFoldersAsync();
            Assert.Contains(folders, f => f.ServerPath == "Projects");

            await client.RenameFolderAsync(created, "Archive");
            folders = await client.GetFoldersAsync();
            Imap4Folder archive = folders.First(f => f.ServerPath == "Archive");
            Assert.DoesNotContain(folders, f => f.ServerPath == "Projects");

            await client.SubscribeFolderAsync("Archive");
            Assert.True((await client.GetFoldersAsync()).First(f => f.ServerPath == "Archive").Subscribed);
            await client.UnSubscribeFolderAsync("Archive");
            Assert.False((await client.GetFoldersAsync()).First(f => f.ServerPath == "Archive").Subscribed);

            // dovecot's maildir hierarchy delimiter; a sub-folder is found by name (null for a name
            // that doesn't exist) and listed by GetAllFoldersAsync, not at the top of GetFoldersAsync.
            Assert.Equal(".", await client.GetDelimiterAsync("imap2"));
            Assert.True(await client.CreateFolderAsync(new Imap4Folder("Archive.Sub", '.')));
            Assert.Equal("Archive.Sub", (await client.GetFolderAsync(archive, "Sub")).ServerPath);
            Assert.Null(await client.GetFolderAsync(null, "NoSuchFolder"));
            Assert.Contains(await client.GetAllFoldersAsync(), f => f.ServerPath == "Archive.Sub");
            Assert.DoesNotContain(await client.GetFoldersAsync(), f => f.ServerPath == "Archive.Sub");
            await client.DeleteFolderAsync(new Imap4Folder("Archive.Sub", '.'));

            Assert.True(await client.SelectFolderAsync(archive));
            Assert.Equal("Archive", client.SelectedFolder);
            string archiveUid = await client.GetImap4FolderUIDAsync(archive);
            Assert.Matches("^[0-9]+$", archiveUid);
            Assert.Empty(await client.GetMailInfosAsync(archive));
            Assert.Single(await client.GetMailInfosAsync(Inbox(folders)));
            // Another folder's UID is that folder's own, and asking for it leaves the selected folder selected.
            Assert.True(await client.SelectFolderAsync(Inbox(folders)));
            Assert.NotEqual(archiveUid, await client.GetImap4FolderUIDAsync(Inbox(folders)));
            Assert.Equal(archiveUid, await client.GetImap4FolderUIDAsync(archive));
            Assert.Equal(1, await client.GetMailBoxCountAsync());

            // A non-ASCII name goes to the server in modified UTF-7 through the library's own codec.
            // The listed folder keeps that path for the server and shows the name decoded.
            await client.CreateFolderAsync("Entw\u00fcrfe");
            // Subscribing by that name sends the encoded path as well.
            await client.SubscribeFolderAsync("Entw\u00fcrfe");
            folders = await client.GetFoldersAsync();
            Assert.Contains(folders, f => f.ServerPath == "Entw&APw-rfe" && f.Name == "Entw\u00fcrfe" && f.FullPath == "Entw\u00fcrfe" && f.Subscribed);
            // Only the leading shift becomes '&'; a '+' inside the base64 stays (RFC 3501 5.1.3).
            await client.CreateFolderAsync("\u4e0b\u66f8\u304d");
            Assert.Contains(await client.GetFoldersAsync(), f => f.ServerPath == "&Tgtm+DBN-" && f.Name == "\u4e0b\u66f8\u304d");
            // A name with more than four quotes comes back from dovecot's LIST as a literal ({n}, then the name).
            await client.CreateFolderAsync("Say \"a\" \"b\" \"c\"");
            Assert.Contains(await client.GetFoldersAsync(), f => f.ServerPath == "Say \"a\" \"b\" \"c\"");

            await client.DeleteFolderAsync(archive);
            Assert.DoesNotContain(await client.GetFoldersAsync(), f => f.ServerPath == "Archive");
            await client.CloseAsync();
        }

        [Fact]
        public async Task Imap4_List_Download_HeaderOnly_Flags()
        {
            TestServer.Fill("imap3", TestServer.Message("Alpha", "First body"), TestServer.Message("Beta", "Second body"));
            MailClient client = await Connect(Server("imap3"));
            Imap4Folder inbox = Inbox(await client.GetFoldersAsync());

            MailInfo[] infos = await client.GetMailInfosAsync(inbox);
            Assert.Equal(2, infos.Length);
            Assert.All(infos, i => Assert.False(string.IsNullOrEmpty(i.UIDL)));
            Assert.Equal(2, await client.GetMailBoxCountAsync());

            Mail[] mails = await client.GetMailsAsync(inbox);
            Assert.StartsWith("Alpha", mails[0].Subject);
            Assert.Contains("First body", mails[0].TextBody);
            Assert.Equal("note.txt", mails[0].Attachments[0].Name);

            Mail[] headers = await client.GetMailsAsync(infos, true);
            Assert.StartsWith("Beta", headers[1].Subject);
            Assert.DoesNotContain("Second body", headers[1].TextBody);

            await client.MarkAsReadAsync(infos[0], true);
            await client.ChangeMailFlagsAsync(infos[1], "\\Flagged");
            Assert.Equal("\\Flagged", infos[1].IMAP4MailFlags);
            MailInfo[] again = await client.GetMailInfosAsync(inbox);
            Assert.True(again[0].Read);
            Assert.False(again[1].Read);
            Assert.Contains("\\Flagged", again[1].IMAP4MailFlags);

            // New mails are the unread ones; the simple list and the raw mail of the selected folder.
            Assert.Equal(new[] { infos[1].UIDL }, (await client.GetNewMailInfosAsync(inbox)).Select(i => i.UIDL));
            Assert.StartsWith("Beta", Assert.Single(await client.GetNewMailsAsync(inbox)).Subject);
            Assert.Equal(infos.Select(i => i.UIDL), (await client.GetMailInfosSimpleAsync()).Select(i => i.UIDL));
            Assert.Contains("Subject: Alpha\r\n", System.Text.Encoding.UTF8.GetString(await client.GetRawMailAsync(infos[0])));

            // Dovecot sends an 8-bit subject and one with many quotes as literals in mid-line of the FETCH reply.
            await client.AppendMailAsync(inbox, System.Text.Encoding.UTF8.GetBytes(TestServer.Message("Gr\u00fc\u00dfe aus K\u00f6ln")));
            await client.AppendMailAsync(inbox, System.Text.Encoding.UTF8.GetBytes(TestServer.Message("say \"hi\" \"there\" \"a\" \"b\" \"c\"")));
            MailInfo[] envelopes = await client.GetMailInfosExAsync();
            Assert.Contains("Subject: =?utf-8?B?R3LDvMOfZSBhdXMgS8O2bG4=?=\r\nFrom: \"Sender\" <sender@example.com>\r\n", envelopes[2].Envelope);
            Assert.Contains("Subject: say \"hi\" \"there\" \"a\" \"b\" \"c\"\r\nFrom: \"Sender\" <sender@example.com>\r\n", envelopes[3].Envelope);
            await client.CloseAsync();
        }

        [Fact]
        public async Task Imap4_Delete_Expunge_Copy_Move_Append()
        {
            TestServer.Fill("imap4", TestServer.Message("One"), TestServer.Message("Two"), TestServer.Message("Three"));
            MailClient client = await Connect(Server("imap4"));
            Imap4Folder inbox = Inbox(await client.GetFoldersAsync());
            Imap4Folder target = await client.CreateFolderAsync("Target");

            MailInfo[] infos = await client.GetMailInfosAsync(inbox);
            await client.CopyMailAsync(inbox, infos[0], target);
            await client.MoveMailAsync(inbox, infos[1], target);
            await client.DeleteAsync(infos[2]);

            // Deleted mails stay listed, flagged, until they are expunged.
            MailInfo[] flagged = await client.GetMailInfosAsync(inbox);
            Assert.Equal(3, flagged.Length);
            Assert.Contains("\\Deleted", flagged[2].IMAP4MailFlags);
            // Undelete takes the flag off again; deleted once more, the mail goes with the expunge.
            await client.UndeleteAsync(flagged[2]);
            Assert.DoesNotContain("\\Deleted", (await client.GetMailInfosAsync(inbox))[2].IMAP4MailFlags);
            await client.DeleteAsync(flagged[2]);
            await client.ExpungeAsync();
            Assert.Single(await client.GetMailInfosAsync(inbox));
            // A mail that another session expunged comes back with no body literal: the fetch fails
            // (it does not loop) and the session goes on.
            MailClient other = await Connect(Server("imap4"));
            await other.DeleteAsync(Assert.Single(await other.GetMailInfosAsync(inbox)));
            await other.ExpungeAsync();
            await other.CloseAsync();
            await Assert.ThrowsAsync<MailServerException>(() => client.GetMailAsync(infos[0]).WaitAsync(TimeSpan.FromSeconds(30)));
            Mail[] moved = await client.GetMailsAsync(target);
            Assert.Equal(2, moved.Length);
            Assert.Contains(moved, m => m.Subject.StartsWith("One"));
            Assert.Contains(moved, m => m.Subject.StartsWith("Two"));

            await client.AppendMailAsync(target, System.Text.Encoding.UTF8.GetBytes(TestServer.Message("Appended")));
            await client.AppendAsync(target, System.Text.Encoding.UTF8.GetBytes(TestServer.Message("Seen one")), "\\Seen");
            Mail[] all = await client.GetMailsAsync(target);
            Assert.Equal(4, all.Length);
            Assert.StartsWith("Appended", all[2].Subject);
            Assert.StartsWith("Seen one", all[3].Subject);
            MailInfo[] targetInfos = await client.GetMailInfosAsync(target);
            Assert.False(targetInfos[2].Read);
            Assert.True(targetInfos[3].Read);

            // A mail given in UTF-16 goes to the server as UTF-8; emptying removes all, and an empty
            // folder empties without error.
            await client.AppendMailAsync(target, System.Text.Encoding.Unicode.GetBytes(TestServer.Message("Wide")), "utf-16");
            Assert.StartsWith("Wide", (await client.GetMailsAsync(target))[4].Subject);
            // A date given without flags goes with the APPEND: dovecot keeps it as the internal date,
            // the time of the stored file.
            DateTime dated = new DateTime(2020, 5, 6, 12, 34, 56, DateTimeKind.Local);
            await client.AppendAsync(target, System.Text.Encoding.UTF8.GetBytes(TestServer.Message("Dated")), null, dated);
            string box = System.IO.Path.Combine(TestServer.Dir, "mail", "imap4", ".Target");
            string stored = System.IO.Directory.GetFiles(System.IO.Path.Combine(box, "cur")).Concat(System.IO.Directory.GetFiles(System.IO.Path.Combine(box, "new")))
                .Single(f => System.IO.File.ReadAllText(f).Contains("Subject: Dated"));
            Assert.Equal(dated, System.IO.File.GetLastWriteTime(stored));
            await client.EmptyFolderAsync(target);
            Assert.Empty(await client.GetMailInfosAsync(target));
            await client.EmptyFolderAsync(target);
            await client.CloseAsync();
        }

        [Fact]
        public async Task Imap4_XOAuth2_ValidAndWrongToken()
        {
            TestServer.Fill("imap6", TestServer.Message("One"));
            MailServer server = Server("imap6");
            server.AuthType = ServerAuthType.AuthXOAUTH2;
            server.Password = TestServer.IssueToken("imap6");
            MailClient client = await Connect(server);
            Assert.Contains("AUTHENTICATE XOAUTH2", client.Conversation);
            Assert.Equal(1, await client.GetMailBoxCountAsync());
            await client.CloseAsync();

            server.Password = "not-a-token";
            await Assert.ThrowsAsync<MailServerException>(() => Connect(server));
        }

        [Fact]
        public async Task Imap4_WrongPassword_And_MissingFolder()
        {
            TestServer.Fill("imap5", TestServer.Message("One"));
            MailServer wrong = Server("imap5");
            wrong.Password = "not-the-password";
            await Assert.ThrowsAsync<MailServerException>(() => Connect(wrong));

            MailClient client = await Connect(Server("imap5"));
            await Assert.ThrowsAsync<MailServerException>(() => client.SelectFolderAsync(new Imap4Folder("NoSuchFolder")));
            Assert.Equal(1, await client.GetMailBoxCountAsync());
            await client.CloseAsync();
        }
    }
}
