using System;
using System.IO;
using System.Text;
using IxneVexMail;
using Xunit;

namespace IxneVexMail.Tests
{
    // The message features through the public Mail and MailReport. Every Mail here is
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
            "Subject: =?iso-8859-1?Q?Gr=FC=DFe_aus_?=\n" +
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

            // The line break before a boundary is the boundary's (RFC 2046 5.1.1), in a quoted-printable
            // part as in a 7bit one; plain RFC 2231 pieces of a name are taken as they stand.
            Mail parts = Parse("MIME-Version: 1.0\nContent-Type: multipart/mixed; boundary=\"b\"\n\n--b\n" +
                "Content-Type: application/octet-stream\nContent-Disposition: attachment; filename=\"q.txt\"\n" +
                "Content-Transfer-Encoding: quoted-printable\n\nGr=FC=DFe a=3Db=\n weiter\n--b\n" +
                "Content-Type: text/plain\nContent-Disposition: attachment; filename*0=\"Bob's_and_Al's_\"; filename*1=\"notes.txt\"\n" +
                "Content-Transfer-Encoding: 7bit\n\nGanz normal\n--b--\n");
            Assert.Equal(Encoding.Latin1.GetBytes("Grüße a=b weiter"), parts.Attachments[0].Content);
            Assert.Equal("Ganz normal", Encoding.ASCII.GetString(parts.Attachments[1].Content));
            Assert.Equal("Bob's_and_Al's_notes.txt", parts.Attachments[1].Name);
            // After a leading attachment, a text part followed by a group whose first part is a named HTML part.
            Mail after = Parse("MIME-Version: 1.0\nContent-Type: multipart/mixed; boundary=\"o\"\n\n--o\n" +
                "Content-Type: application/pdf\nContent-Disposition: attachment; filename=\"a.pdf\"\n\n%PDF\n--o\n" +
                "Content-Type: text/plain\n\nHello\n--o\nContent-Type: multipart/alternative; boundary=\"i\"\n\n--i\n" +
                "Content-Type: text/html; name=\"p.html\"\n\n<b>Hi</b>\n--i--\n--o--\n");
            Assert.StartsWith("Hello", after.TextBody);
            Assert.Equal(2, after.Attachments.Length);
            Assert.Equal("a.pdf", after.Attachments[0].Name);
            // White space between two encoded words on one line is dropped, as across a fold (RFC 2047 6.2).
            Assert.StartsWith("Grüße", Parse("Subject: =?utf-8?Q?Gr=C3=BC?= =?utf-8?Q?=C3=9Fe?=\n\nx\n").Subject);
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
                // A mail that is one attachment loses its Content- headers with its body.
                Mail single = Parse("MIME-Version: 1.0\nContent-Type: application/pdf; name=\"d.pdf\"\n" +
                    "Content-Disposition: attachment; filename=\"d.pdf\"\nContent-Transfer-Encoding: base64\n\nJVBERg==\n");
                single.RemoveAttachment(single.Attachments[0]);
                Assert.Equal(0, single.Attachments.Length);
                // Update rebuilds the mail from its parts; From was not read before.
                mail.Update();

                string output = Path.Combine(folder, "out.eml");
                await mail.SaveAsAsync(output, true);
                Mail again = Parse(Encoding.Latin1.GetString(File.ReadAllBytes(output)));
                Assert.Equal(1, again.Attachments.Length);
                Assert.Equal(new byte[] { 9, 8, 7 }, again.Attachments[0].Content);
                Assert.Equal("<b>Hallo</b>", again.HtmlBody);
                Assert.Equal("juergen@example.org", again.From.Address);
                // A second file loaded into the same Mail gives its own Reply-To.
                Assert.Equal("juergen@example.org", mail.ReplyTo.Address);
                File.WriteAllBytes(output, Bytes("From: a@example.org\nReply-To: r@example.org\n\nx\n"));
                await mail.LoadAsync(output);
                Assert.Equal("r@example.org", mail.ReplyTo.Address);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }
            // A TNEF stream written from the format: signature, key, then level/attribute/length/data/
        // checksum records; the MAPI properties hold a compressed RTF body whose first item is a
        // back reference into the LZFu dictionary ("{\rtf1").
        private static byte[] Tnef(int signature, string uncompressedRtf = null, bool multiValued = false, string messageClass = "IPM.Note")
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            void Attribute(byte level, int id, byte[] data)
            {
                w.Write(level);
                w.Write(id);
                w.Write(data.Length);
                w.Write(data);
                w.Write((short)0);
            }
            w.Write(signature);
            w.Write((short)1);
            Attribute(1, 0x00078008, Encoding.ASCII.GetBytes(messageClass + "\0"));
            // attDateSent: year, month, day, hour, minute, second, day of week.
            Attribute(1, 0x00038005, new byte[] { 0xDB, 0x07, 6, 0, 15, 0, 12, 0, 30, 0, 0, 0, 3, 0 });

            byte[] literals = Encoding.ASCII.GetBytes(@"\ansi{\fonttbl{\f0 Arial;}}\f0 Hello \b bold\b0\par}");
            MemoryStream lz = new MemoryStream();
            for (int i = 0; i < literals.Length + 1; i += 8)
            {
                lz.WriteByte((byte)(i == 0 ? 1 : 0));
                int start = i == 0 ? 0 : i - 1;
                if (i == 0)
                {
                    lz.WriteByte(0x00);
                    lz.WriteByte(0x04);
                }
                for (int k = start; k < Math.Min(literals.Length, i + 7); k++)
                    lz.WriteByte(literals[k]);
            }
            MemoryStream rtf = new MemoryStream();
            BinaryWriter r = new BinaryWriter(rtf);
            r.Write((int)lz.Length + 12);
            r.Write(literals.Length + 6);
            r.Write(0x75465A4C);
            r.Write(0);
            r.Write(lz.ToArray());
            byte[] compressed = rtf.ToArray();
            if (uncompressedRtf != null)
            {
                // The uncompressed form: the same 16-byte header with the "MELA" magic, then the RTF as is.
                rtf = new MemoryStream();
                r = new BinaryWriter(rtf);
                r.Write(uncompressedRtf.Length + 12);
                r.Write(uncompressedRtf.Length);
                r.Write(0x414C454D);
                r.Write(0);
                r.Write(Encoding.ASCII.GetBytes(uncompressedRtf));
                compressed = rtf.ToArray();
            }

            MemoryStream props = new MemoryStream();
            BinaryWriter p = new BinaryWriter(props);
            p.Write(multiValued ? 2 : 1);
            if (multiValued)
            {
                // PT_MV_LONG: a value count, then the values.
                p.Write((short)0x1003);
                p.Write((short)0x3A54);
                p.Write(2);
                p.Write(7);
                p.Write(8);
            }
            p.Write((short)0x0102);
            p.Write((short)0x1009);
            p.Write(1);
            p.Write(compressed.Length);
            p.Write(compressed);
            p.Write(new byte[(4 - compressed.Length % 4) % 4]);
            Attribute(1, 0x00069003, props.ToArray());

            Attribute(2, 0x00069002, new byte[14]);
            Attribute(2, 0x00018010, Encoding.ASCII.GetBytes("a.txt\0"));
            Attribute(2, 0x0006800F, Encoding.ASCII.GetBytes("hello"));
            Attribute(2, 0x00069005, new byte[4]);
            return ms.ToArray();
        }

        [Fact]
        public void DecodesTnefPartsAndCompressedRtfThenConvertsRtfAndHtml()
        {
            Mail carrier = Parse("From: a@example.org\nSubject: tnef\nMIME-Version: 1.0\n" +
                "Content-Type: multipart/mixed; boundary=\"b\"\n\n--b\nContent-Type: text/plain\n\nsee attachment\n" +
                "--b\nContent-Type: application/ms-tnef; name=\"winmail.dat\"\nContent-Disposition: attachment; filename=\"winmail.dat\"\n" +
                "Content-Transfer-Encoding: base64\n\n" + Convert.ToBase64String(Tnef(0x223E9F78), Base64FormattingOptions.InsertLineBreaks) + "\n--b--\n");
            carrier.DecodeTNEF();
            Assert.Equal(1, carrier.Attachments.Length);
            Assert.Equal("a.txt", carrier.Attachments[0].Name);
            Assert.Equal("hello", Encoding.ASCII.GetString(carrier.Attachments[0].Content));
            Assert.StartsWith("Hello bold", carrier.TextBody);
            Assert.Matches("font-weight: bold;[^>]*>bold</span>", carrier.HtmlBody);

            Attachment[] parts = Mail.ParseTNEF(Tnef(0x223E9F78), true);

            Assert.Equal("a.txt", parts[0].Name);
            Assert.Equal("hello", Encoding.ASCII.GetString(parts[0].Content));
            Assert.Equal("BODY000.RTF", parts[1].Name);
            string rtf = Encoding.ASCII.GetString(parts[1].Content);
            Assert.StartsWith(@"{\rtf1\ansi{\fonttbl", rtf);

            Assert.Equal(carrier.HtmlBody, Mail.RTFToHTML(parts[1].Content));
            // The space after a hex escape (\'hh) is text, not the end of a control word.
            Assert.Contains("K&#246;ln ist", Mail.RTFToHTML(Encoding.ASCII.GetBytes(@"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 K\'f6ln ist}")));
            // A negative parameter is part of the control word, not text.
            Assert.DoesNotContain("360", Mail.RTFToHTML(Encoding.ASCII.GetBytes(@"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0\fi-360 Hello}")));
            // After a group the enclosing style comes back.
            Assert.Matches("font-weight: bold;[^>]*>C", Mail.RTFToHTML(Encoding.ASCII.GetBytes(@"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0\b A{\i B}\fs24 C}")));
            // \uN with a negative N (above U+7FFF) and its fallback byte: the character once.
            string fromHtml = Mail.RTFToHTML(Encoding.ASCII.GetBytes(@"{\rtf1\ansi\ansicpg1252\fromhtml1 {\fonttbl{\f0 Arial;}}x\u-21504\'3fy\u8364\'80z}"));
            Assert.Contains("x\uAC00y\u20ACz", fromHtml);

            string text = Mail.Html2Text("<html><head><style>p{}</style></head><body><p>One &amp; two</p><br>three</body></html>");
            Assert.Contains("One & two", text);
            Assert.Contains("three", text);
            Assert.DoesNotContain("<", text);
            Assert.DoesNotContain("p{}", text);
            // Closing div and pre tags end a line, as closing p tags do.
            Assert.Equal("One\r\ntwo\r\nthree\r\nfour", Mail.Html2Text("<div>One</div><div>two</div><pre>three</pre>four"));
        }

        [Fact]
        public void DecodesTnefWithUncompressedRtfOrAMultiValuedProperty()
        {
            string body = @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}\f0 Hello\par}";
            Attachment[] parts = Mail.ParseTNEF(Tnef(0x223E9F78, body), true);
            Assert.Equal("BODY000.RTF", parts[1].Name);
            Assert.Equal(body, Encoding.ASCII.GetString(parts[1].Content));
            // A multi-valued property (a count, then the values) before the RTF body.
            parts = Mail.ParseTNEF(Tnef(0x223E9F78, multiValued: true), true);
            Assert.StartsWith(@"{\rtf1\ansi{\fonttbl", Encoding.ASCII.GetString(parts[1].Content));
            // A read receipt tells the time the message was read, its date sent (15 June 2011).
            parts = Mail.ParseTNEF(Tnef(0x223E9F78, messageClass: "IPM.Microsoft Mail.Read Receipt"), true);
            Assert.Contains("2011", Encoding.UTF8.GetString(Array.Find(parts, a => a.Name == "read receipt.txt").Content));
        }

        [Fact]
        public void RejectsTnefWithoutSignature()
        {
            Exception e = Assert.ThrowsAny<Exception>(() => Mail.ParseTNEF(Tnef(0x12345678), true));
            Assert.Contains("signature", e.Message);
        }
            private static string Report(string reportType, string status, string original)
        {
            return "From: MAILER-DAEMON@mx.example.org\n" +
                "To: sender@example.org\n" +
                "Subject: Report\n" +
                "MIME-Version: 1.0\n" +
                "Content-Type: multipart/report; report-type=" + reportType + "; boundary=\"r\"\n" +
                "\n" +
                "--r\n" +
                "Content-Type: text/plain\n" +
                "\n" +
                "About your mail to nobody@example.net.\n" +
                "--r\n" +
                "Content-Type: message/" + reportType + "\n" +
                "\n" +
                status +
                "--r\n" +
                "Content-Type: text/rfc822-headers\n" +
                "\n" +
                original +
                "--r--\n";
        }

        [Fact]
        public void ReadsDeliveryAndReadReports()
        {
            string original = "From: sender@example.org\nTo: nobody@example.net\nSubject: Hello there\nMessage-ID: <abc@example.org>\n";
            Mail failure = Parse(Report("delivery-status",
                "Reporting-MTA: dns; mx.example.org\n\nFinal-Recipient: rfc822; nobody@example.net\n" +
                "Original-Recipient: rfc822;nobody@example.net\nAction: failed\nStatus: 5.1.1\n" +
                "Diagnostic-Code: smtp; 550 5.1.1 User unknown\n", original));
            Assert.True(failure.IsReport);
            MailReport report = failure.GetReport();
            Assert.Equal(DeliveryReportType.FailureReport, report.ReportType);
            Assert.Equal("sender@example.org", report.Recipient);
            Assert.Equal("nobody@example.net", report.Description);
            Assert.Equal("<abc@example.org>", report.MessageID);
            Assert.Equal("dns; mx.example.org", report.ReportingMTA);
            Assert.Equal("Hello there", report.Subject);
            Assert.Contains("550 5.1.1 User unknown", report.ErrorDetail);
            Assert.Equal("nobody@example.net", report.OriginalHeaders.GetValueOfKey("To"));
            // A failure report with only a text body: the code and the detail come from the text.
            MailReport bounce = Parse("From: MAILER-DAEMON@mx.example.org\nTo: sender@example.org\nSubject: failure notice\n\n" +
                "Your mail to nobody@example.net could not be delivered.\n\nThe server said:\n550 5.1.1 User unknown\n\n").GetReport();
            Assert.Equal(DeliveryReportType.FailureReport, bounce.ReportType);
            Assert.Equal("550", bounce.Code);
            Assert.Equal("550 5.1.1 User unknown", bounce.ErrorDetail);

            Mail read = Parse(Report("disposition-notification",
                "Reporting-UA: client.example.net\nOriginal-Message-ID: <abc@example.org>\n" +
                "Final-Recipient: rfc822; nobody@example.net\nDisposition: manual-action/MDN-sent-manually; displayed\n", original));
            MailReport receipt = read.GetReport();
            Assert.Equal(DeliveryReportType.ReadReceipt, receipt.ReportType);
            Assert.Equal("client.example.net", receipt.ReportingMTA);
            Assert.Equal("<abc@example.org>", receipt.MessageID);
        }
            [Fact]
        public void TruncatedMailKeepsWhatArrivedAndUnlicensedSubjectIsMarked()
        {
            string cut = Multipart.Substring(0, Multipart.IndexOf("AAECAwQF") + 4);
            Mail mail = Parse(cut);

            Assert.Equal("juergen@example.org", mail.From.Address);
            Assert.StartsWith("<b>Hallo</b>", mail.HtmlBody);
            Assert.Equal(1, mail.Attachments.Length);
            Assert.Equal(new byte[] { 0, 1, 2 }, mail.Attachments[0].Content);
            // Behind the licence check: a code that is no key leaves the subject marked.
            Assert.NotEqual("Grüße aus Köln €", mail.Subject);

            Mail headerOnly = Parse("Subject: only a header line");
            Assert.StartsWith("only a header line", headerOnly.Subject);
            Assert.Equal("", headerOnly.TextBody);
            Assert.Equal(0, headerOnly.Attachments.Length);
        }
    }
}
