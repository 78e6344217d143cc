// Tests of the UIDL store of IxneVexMail (remembers which POP3 mails were downloaded)
// through the public UIDLManager: load, add, find, sync, save, and a missing or corrupt file.
using System;
using System.IO;
using System.Threading.Tasks;
using IxneVexMail;
using Xunit;

namespace IxneVexMail.Tests
{
    public class UidlStoreTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ixm-uidl-" + Guid.NewGuid().ToString("N"));
        private readonly MailServer _server = new MailServer("POP.Example.com", "User", "secret", ServerProtocol.Pop3);

        public UidlStoreTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        private static MailInfo Info(string uidl)
        {
            MailInfo info = new MailInfo();
            info.UIDL = uidl;
            return info;
        }

        [Fact]
        public async Task UidlStore_LoadAddFindSyncSave()
        {
            string file = Path.Combine(_dir, "uidl.txt");
            File.WriteAllText(file,
                "\"pop.example.com#user#0\",\"AAA1\",\"C:\\Mail\\a.eml\",\"2024-01-02 03:04:05\",0\r\n" +
                "\"pop.example.com#user#0\",\"AAA2\",\"b.eml\",\"2024-01-02 03:04:06\",1\r\n" +
                "\"other.example.com#user#0\",\"AAA2\",\"c.eml\",\"2024-01-02 03:04:07\",0\r\n");

            UIDLManager store = new UIDLManager();
            await store.LoadAsync(file);
            Assert.Equal(3, store.Count);
            UIDLItem found = store.FindUIDL(_server, "AAA1");
            Assert.NotNull(found);
            Assert.Equal("c:\\mail\\a.eml", found.LocalFileName);
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5), found.DownloadTime.DateTime);
            Assert.Same(found, store.FindLocalFile("C:\\MAIL\\A.EML"));

            UIDLItem added = store.AddUIDL(_server, "AAA3", "d.eml", 2);
            Assert.Same(added, store.FindUIDL(_server, "AAA3"));
            Assert.Null(store.FindUIDL(_server, "aaa3"));

            // The server now holds AAA1 and AAA3 only: AAA2 of this account is forgotten, the
            // other account's AAA2 stays.
            store.SyncUIDL(_server, new MailInfo[] { Info("AAA1"), Info("AAA3") });
            Assert.Null(store.FindUIDL(_server, "AAA2"));
            Assert.Null(store.FindLocalFile("b.eml"));
            Assert.NotNull(store.FindLocalFile("c.eml"));
            Assert.Equal(3, store.Count);

            await store.UpdateAync();
            UIDLManager reloaded = new UIDLManager();
            await reloaded.LoadAsync(file);
            Assert.Equal(3, reloaded.Count);
            Assert.Equal("d.eml", reloaded.FindUIDL(_server, "AAA3").LocalFileName);
            Assert.Equal(2, reloaded.FindUIDL(_server, "AAA3").Flags);
            Assert.Null(reloaded.FindUIDL(_server, "AAA2"));
            Assert.NotNull(reloaded.FindLocalFile("c.eml"));
        }

        [Fact]
        public async Task UidlStore_MissingFileLoadsEmptyAndIsCreatedOnSave()
        {
            string file = Path.Combine(_dir, "none.txt");
            UIDLManager store = new UIDLManager();
            await store.LoadAsync(file);
            Assert.Equal(0, store.Count);

            store.AddUIDL(_server, "X1", "x1.eml");
            await store.UpdateAync();
            Assert.True(File.Exists(file));
            UIDLManager reloaded = new UIDLManager();
            await reloaded.LoadAsync(file);
            Assert.NotNull(reloaded.FindUIDL(_server, "X1"));
        }

        [Fact]
        public async Task UidlStore_CorruptLinesAreSkipped()
        {
            string file = Path.Combine(_dir, "corrupt.txt");
            File.WriteAllBytes(file, new byte[] { 0x41, 0xC3, 0x28, 0x00, 0x0A });
            File.AppendAllText(file,
                "garbage without separators\n" +
                "\"pop.example.com#user#0\",\"Q1\",\"q.eml\"\n" +
                "\"pop.example.com#user#0\",\"Q2\",\"semi;colon,name.eml\",\"not a date\",\"x\"\n");

            UIDLManager store = new UIDLManager();
            await store.LoadAsync(file);

            Assert.Equal(1, store.Count);
            Assert.Null(store.FindUIDL(_server, "Q1"));
            UIDLItem item = store.FindUIDL(_server, "Q2");
            Assert.Equal("semi;colon,name.eml", item.LocalFileName);
            Assert.Equal(0, item.Flags);
        }
    }
}
