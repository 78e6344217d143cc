using System;
using System.IO;
using System.Text;
using IxneVexMail;
using Xunit;

namespace IxneVexMail.Tests
{
    // The message jobs (PLAN 10 to 13) through the public Mail and MailReport. Every Mail here is
    // made with a code that is no licence key, so the tests run behind the licence check: the parse
    // marks the subject the way the code does for an unlicensed copy, and the tests allow for it.
    public class MessageTests
    {
        private const string NoKey = "no-licence";

        private static byte[] Bytes(string text)
        {
            return Encoding.Latin1.GetBytes(text.Replace("\r\n", "\n").Replace("\n", "\r\n"));
        }

        private static Mail Parse(string text)
        {
            Mail mail = new Mail(NoKey);
            mail.Load(Bytes(text));
            return mail;
        }

        private const string Multipart =
            "From: =?utf-8?B?SsO8cmdlbiBNw7xsbGVy?= <juergen@example.org>\n" +
            "To: \"Ann\" <ann@example.org>, bob@example.org\n" +
            "Cc: carl@example.org\n" +
            "Subject: =?iso-8859-1?Q?Gr=FC=DFe?= aus\n" +
            " =?windows-1252?Q?K=F6ln_=80?=\n" +
            "Date: Tue, 1 Dec 2026 10:00:00 +0100\n" +
            "MIME-Version: 1.0\n" +
            "Content-Type: multipart/mixed; boundary=\"outer\"\n" +
            "\n" +
            "--outer\n" +
            "Content-Type: multipart/alternative; boundary=\"inner\"\n" +
            "\n" +
            "--inner\n" +
            "Content-Type: text/plain; charset=iso-8859-1\n" +
            "Content-Transfer-Encoding: quoted-printable\n" +
            "\n" +
            "Sch=F6ne Gr=FC=DFe, a long line that is =\n" +
            "joined\n" +
            "--inner\n" +
            "Content-Type: text/html; charset=utf-8\n" +
            "Content-Transfer-Encoding: base64\n" +
            "\n" +
            "PGI+SGFsbG88L2I+\n" +
            "--inner--\n" +
            "--outer\n" +
            "Content-Type: application/octet-stream; name=\"data.bin\"\n" +
            "Content-Disposition: attachment; filename=\"data.bin\"\n" +
            "Content-Transfer-Encoding: base64\n" +
            "\n" +
            "AAECAwQF\n" +
            "--outer\n" +
            "Content-Type: text/plain; name=\"note.txt\"\n" +
            "Content-Disposition: attachment; filename=\"note.txt\"\n" +
            "Content-Transfer-Encoding: x-uuencode\n" +
            "\n" +
            "begin 644 note.txt\n" +
            "#:&D*\n" +
            "`\n" +
            "end\n" +
            "--outer--\n";

        [Fact]
        public void ParsesHeadersAddressesBodiesAndAttachments()
        {
            Mail mail = Parse(Multipart);

            Assert.StartsWith("Grüße aus Köln €", mail.Subject);
            Assert.Equal("Jürgen Müller", mail.From.Name);
            Assert.Equal("juergen@example.org", mail.From.Address);
            Assert.Equal(2, mail.To.Length);
            Assert.Equal("Ann", mail.To[0].Name);
            Assert.Equal("bob@example.org", mail.To[1].Address);
            Assert.Equal("carl@example.org", mail.Cc[0].Address);
            Assert.StartsWith("Schöne Grüße, a long line that is joined", mail.TextBody);
            Assert.Equal("<b>Hallo</b>", mail.HtmlBody);
            Assert.Equal(2, mail.Attachments.Length);
            Assert.Equal("data.bin", mail.Attachments[0].Name);
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5 }, mail.Attachments[0].Content);
            Assert.Equal("hi\n", Encoding.ASCII.GetString(mail.Attachments[1].Content));
        }
            [Fact]
        public async System.Threading.Tasks.Task LoadsAndSavesFilesAndEditsAttachments()
        {
            string folder = Path.Combine(Path.GetTempPath(), "ixm-msg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string eml = Path.Combine(folder, "in.eml");
                File.WriteAllBytes(eml, Bytes(Multipart));
                Mail mail = new Mail(NoKey);
                await mail.LoadAsync(eml);
                Assert.Equal(2, mail.Attachments.Length);

                string saved = Path.Combine(folder, "data.bin");
                await mail.Attachments[0].SaveAsAsync(saved, false);
                Assert.Equal(new byte[] { 0, 1, 2, 3, 4, 5 }, File.ReadAllBytes(saved));
                await Assert.ThrowsAsync<IOException>(() => mail.Attachments[0].SaveAsAsync(saved, false));

                mail._ReplaceAttachmentContent(mail.Attachments[0], new byte[] { 9, 8, 7 });
                Assert.Equal(new byte[] { 9, 8, 7 }, mail.Attachments[0].Content);
                mail.RemoveAttachment(mail.Attachments[1]);
                Assert.Equal(1, mail.Attachments.Length);

                string output = Path.Combine(folder, "out.eml");
                await mail.SaveAsAsync(output, true);
                Mail again = Parse(Encoding.Latin1.GetString(File.ReadAllBytes(output)));
                Assert.Equal(1, again.Attachments.Length);
                Assert.Equal(new byte[] { 9, 8, 7 }, again.Attachments[0].Content);
                Assert.Equal("<b>Hallo</b>", again.HtmlBody);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
    }
}
