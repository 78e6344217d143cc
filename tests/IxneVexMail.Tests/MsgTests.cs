using System;
using System.IO;
using System.Text;
using IxneVexMail;
using OpenMcdf;
using Xunit;

namespace IxneVexMail.Tests
{
    // Reads an Outlook .msg through the code's reader (MsgReadProcessor) over SStorage,
    // whose compound-storage work OpenMcdf does. The .msg is written here with OpenMcdf, under the
    // MAPI stream names the reader reads. No Mail is made here, so no licence check is passed.
    public class MsgTests
    {
        private static void WriteStream(Storage storage, string name, byte[] data)
        {
            using (CfbStream stream = storage.CreateStream(name))
            {
                stream.Write(data, 0, data.Length);
            }
        }

        private static void WriteText(Storage storage, int id, string text)
        {
            WriteStream(storage, string.Format("__substg1.0_{0:X4}001F", id), Encoding.Unicode.GetBytes(text));
        }

        // __properties_version1.0: a header (32 bytes at the top, 8 in a recipient or attachment),
        // then 16-byte entries: type, id, flags, 8-byte value.
        private static byte[] Properties(int headerSize, params (int Type, int Id, long Value)[] entries)
        {
            byte[] data = new byte[headerSize + 16 * entries.Length];
            for (int i = 0; i < entries.Length; i++)
            {
                int at = headerSize + 16 * i;
                BitConverter.GetBytes((ushort)entries[i].Type).CopyTo(data, at);
                BitConverter.GetBytes((ushort)entries[i].Id).CopyTo(data, at + 2);
                BitConverter.GetBytes(entries[i].Value).CopyTo(data, at + 8);
            }
            return data;
        }

        private static byte[] MakeMsg(DateTime sent)
        {
            using (MemoryStream file = new MemoryStream())
            {
                using (RootStorage root = RootStorage.Create(file, OpenMcdf.Version.V3, StorageModeFlags.LeaveOpen))
                {
                    WriteText(root, 0x001A, "IPM.Note");
                    WriteText(root, 0x0037, "Quarterly figures");
                    WriteText(root, 0x0C1A, "Ann Archer");
                    WriteText(root, 0x0C1E, "SMTP");
                    WriteText(root, 0x0C1F, "ann@example.org");
                    WriteText(root, 0x1000, "The figures are attached.");
                    WriteText(root, 0x1035, "<q1@example.org>");
                    // Sent, then delivered a minute later.
                    WriteStream(root, "__properties_version1.0", Properties(32, (0x0040, 0x0039, sent.ToFileTimeUtc()), (0x0040, 0x0E06, sent.AddMinutes(1).ToFileTimeUtc())));

                    Storage recipient = root.CreateStorage("__recip_version1.0_#00000000");
                    WriteText(recipient, 0x3001, "Bob Baker");
                    WriteText(recipient, 0x3002, "SMTP");
                    WriteText(recipient, 0x3003, "bob@example.org");
                    WriteStream(recipient, "__properties_version1.0", Properties(8, (0x0003, 0x0C15, 1)));

                    Storage cc = root.CreateStorage("__recip_version1.0_#00000001");
                    WriteText(cc, 0x3001, "Carl");
                    WriteText(cc, 0x3002, "EX");
                    WriteText(cc, 0x3003, "/o=org/cn=carl");
                    WriteText(cc, 0x39FE, "carl@example.org");
                    WriteStream(cc, "__properties_version1.0", Properties(8, (0x0003, 0x0C15, 2)));

                    Storage attach = root.CreateStorage("__attach_version1.0_#00000000");
                    WriteText(attach, 0x3707, "figures.csv");
                    WriteStream(attach, "__substg1.0_37010102", Encoding.ASCII.GetBytes("q1;q2\r\n10;20\r\n"));
                    WriteStream(attach, "__properties_version1.0", Properties(8, (0x0003, 0x3705, 1)));
                    root.Flush();
                }
                return file.ToArray();
            }
        }

        [Fact]
        public void ReadsAMsgFile()
        {
            DateTime sent = new DateTime(2026, 12, 1, 9, 30, 0, DateTimeKind.Utc);
            string path = Path.Combine(Path.GetTempPath(), "ixm-msg-" + Guid.NewGuid().ToString("N") + ".msg");
            File.WriteAllBytes(path, MakeMsg(sent));
            try
            {
                using (MsgReadProcessor msg = new MsgReadProcessor(0))
                {
                    msg.Init(path);

                    Assert.Equal("IPM.Note", msg.mMessageClass);
                    Assert.Equal("Quarterly figures", msg.mSubject);
                    Assert.Equal("Ann Archer", msg.mSender.Name);
                    Assert.Equal("ann@example.org", msg.mSender.Address);
                    Assert.Equal("The figures are attached.", msg.mBodyText);
                    Assert.Equal("<q1@example.org>", msg.mMessageId);
                    Assert.Equal(sent.ToFileTimeUtc(), msg.mDateSent);
                    Assert.Equal(sent.AddMinutes(1).ToFileTimeUtc(), msg.mDateReceived);
                    Assert.Equal("bob@example.org", msg.mTo[0].Address);
                    Assert.Equal("Bob Baker", msg.mTo[0].Name);
                    // A non-SMTP recipient takes its SMTP address.
                    Assert.Equal("carl@example.org", msg.mCC[0].Address);

                    Attachment attachment = Assert.IsType<Attachment>(Assert.Single(msg.mAttachments));
                    Assert.Equal("figures.csv", attachment.Name);
                    Assert.Equal("q1;q2\r\n10;20\r\n", Encoding.ASCII.GetString(attachment.Content));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RejectsBytesThatAreNoCompoundFile()
        {
            byte[] bytes = MakeMsg(DateTime.UtcNow);
            using (MsgReadProcessor good = new MsgReadProcessor(0))
            {
                good.Init(bytes);
                Assert.Equal("Quarterly figures", good.mSubject);
            }

            bytes[0] ^= 0xFF;
            Assert.Throws<ArgumentException>(() => new MsgReadProcessor(0).Init(bytes));
        }
    }
}
